/*
 * Finds the runners of one club in an online race's start lists and shows their names grouped by
 * distance. Clicking the button or pressing Enter captures the page address and club text, then
 * starts a BackgroundWorker. Its DoWork reads the distance menu from the race page, works out how
 * many pages each distance's start list has, and scans every page for rows whose club cell
 * matches. Results build up in the shared participants string while progress events drive the bar
 * and status text. The completion handler then shows the list, a no-match message or an error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Input;
using HtmlAgilityPack;
using System.ComponentModel;
using System.Windows.Media.Imaging;

namespace RRRace {
    /// <summary>
    /// Логика взаимодействия для MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window {

        /// <summary>
        /// Created once by initBW in the constructor and reused for every run, so a new run may
        /// only start when it is idle.
        /// </summary>
        private BackgroundWorker bw;
        private string source_url;
        private string club_str;
        /// <summary>
        /// Output text built on the worker thread: each distance name followed by a colon, then one
        /// matching runner per line, then a blank line.
        /// </summary>
        private string participants;
        /// <summary>
        /// Page count of the distance being scanned. The progress handler divides by it, so it is
        /// set before the first ReportProgress of each distance.
        /// </summary>
        private int lastpage;
        private string distance;
        /// <summary>
        /// Set true by any match on any page and reset at the start of each run.
        /// </summary>
        private bool clubFound;

        public MainWindow() {
            InitializeComponent();
            Uri iconUri = new Uri("rr.ico", UriKind.RelativeOrAbsolute);
            this.Icon = BitmapFrame.Create(iconUri);
            url_tb.Focus();
            initBW();
        }
        
        private void initBW() {
            bw = new BackgroundWorker();
            bw.ProgressChanged += Bw_ProgressChanged;
            bw.DoWork += Bw_DoWork;
            bw.RunWorkerCompleted += Bw_RunWorkerCompleted;
            // Both flags must be on, since DoWork calls ReportProgress and sets e.Cancel.
            bw.WorkerReportsProgress = true;
            bw.WorkerSupportsCancellation = true;
        }

        private void Bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {
            // e.Cancelled comes from an unreadable race page or a missing distance menu. e.Error
            // carries any exception thrown inside DoWork, such as a start list page that could not
            // be loaded or parsed.
            if (e.Cancelled || e.Error != null) {
                status.Content = "Ошибка! Проверьте ссылку!";
            } else {
                if(clubFound) {
                    status.Content = "Готово!";
                    partc_pnl.Visibility = Visibility.Visible;
                    // Strips the trailing blank line, so "5 km:\nA B\n\n" becomes "5 km:\nA B".
                    // This is reached only after a match, so participants is not null here.
                    participants = participants.Remove(participants.LastIndexOf("\n\n"));
                    partc_tb.Text = participants;
                } else {
                    status.Content = $"В пробеге нет участников клуба \"{club_str}\"";
                }
            }
            parse_btn.IsEnabled = true;
        }

        private void Bw_ProgressChanged(object sender, ProgressChangedEventArgs e) {
            // ProgressPercentage carries the page number, not a percentage, so page 3 of 4 gives
            // 75. The 0 reported after each distance resets the bar.
            pb.Value = (((double)e.ProgressPercentage/lastpage)*100);
            status.Content = distance + " " + e.ProgressPercentage.ToString() + " / " + lastpage.ToString() + " страниц";
        }

        /// <summary>
        /// Returns one {url, name} pair per link in the first navigation button group. It returns
        /// null when the page could not be loaded or has no such group.
        /// </summary>
        private List<string[]> getDistanceURLs() {
            HtmlDocument htmldoc = getHtmlDoc(source_url);
            try {
                var htmlNode = htmldoc.DocumentNode;

                List<string[]> dist_list = new List<string[]>();
                var links =
                    (from x in htmlNode.Descendants("div")
                     where x.GetAttributeValue("class", "").Equals("nav-menu btn-group btn-group-sm")
                     select x).ElementAt(0).Descendants("a");
                foreach (var link in links) {
                    string url = link.GetAttributeValue("href", "");
                    // Menu hrefs are treated as site-relative and prefixed with the host.
                    url = url.Insert(0, "http://russiarunning.com");
                    string dist_name = link.InnerText;

                    string[] dist_url = { url, dist_name };
                    dist_list.Add(dist_url);
                }
                return dist_list;
            } catch (NullReferenceException) {
                return null;
            } catch (ArgumentOutOfRangeException) {
                return null;
            }
        }

        private void Bw_DoWork(object sender, DoWorkEventArgs e) {
            clubFound = false;
            List<string[]> dist_list;
            // A null list marks the run as cancelled, so the completion handler shows the error
            // message.
            if ((dist_list = getDistanceURLs()) == null) {
                e.Cancel = true;
                return;
            }
            foreach (var dist in dist_list) {
                participants = participants + dist[1] + ":\n";
                distance = dist[1];
                
                // If this page cannot be downloaded, startlist is null and the exception that
                // follows ends the run through e.Error.
                HtmlDocument startlist = getHtmlDoc(dist[0]);
                var page_links = (from x in startlist.DocumentNode.Descendants("span")
                            where x.GetAttributeValue("class","").Equals("page-numbers")
                            select x).FirstOrDefault()?.Descendants("a");
                // Стартовый список из одной страницы выводится без нумерации страниц
                lastpage = page_links == null ? 1 : Convert.ToInt32(page_links.Last().InnerText);

                for(int i=1; i<=lastpage; i++) {
                    // The "&" relies on the distance URL already carrying a query string.
                    string page_url = dist[0] + "&pageNumber=" + i.ToString();
                    parseStartListPage(page_url);
                    bw.ReportProgress(i); 
                }
                bw.ReportProgress(0);
                participants = participants + "\n";
            }
        }

        /// <summary>
        /// Rows without a cell of class "cell cell-race-club", such as header rows, make
        /// ElementAt(0) throw and are skipped by the empty catch. The match compares the whole cell
        /// text exactly and is case-sensitive.
        /// </summary>
        private void parseStartListPage(string url_string) {
            HtmlDocument page = getHtmlDoc(url_string);
            foreach (HtmlNode row in page.DocumentNode.Descendants("tr")) {
                try {
                    HtmlNode runnerClub = (from x in row.Descendants()
                                           where x.GetAttributeValue("class", "").Equals("cell cell-race-club")
                                           select x).ElementAt(0);
                    // Проверка соответствия названия клуба переданному
                    if (runnerClub.InnerText.Equals(club_str)) {
                        // The runner's name is taken from the row's first cell.
                        HtmlNode runnerName = row.Descendants("td").ElementAt(0);
                        string name_and_surname = getNameAndSurname(runnerName.InnerText);

                        participants = participants + name_and_surname + "\n";
                        clubFound = true;
                    }
                } catch (ArgumentOutOfRangeException) { }
            }
        }

        // Получение фамилии и имени как отдельных строк
        private string getNameAndSurname(string innerText) {
            // Records the positions of the first two spaces, and a zero in indexes[1] means fewer
            // than two were found. For example, "Surname Name Patronymic" gives {7, 12} and
            // returns "Surname Name".
            int[] indexes = new int[2];
            int ind = 0;
            for(int i=0; i<innerText.Length && ind < indexes.Length; i++) {
                if (innerText[i] == ' ') {
                    indexes[ind] = i;
                    ind++;
                }
            }

            // Если, например, участник введет не фамилия и имя, а фамилия, отчество и имя
            if(indexes[1] == 0) {
                return innerText;
            }

            string name_and_surname = innerText.Substring(0, indexes[1]);
            return name_and_surname;
        } 

        // Получение html кода страниц
        private static string getHTMLcode(string url) {
            string htmlCode = null;

            if (!url.Contains("http")) {
                url = url.Insert(0, "http://");
            }

            using (WebClient client = new WebClient()) {
                try {
                    client.Encoding = Encoding.UTF8;
                    htmlCode = client.DownloadString(url);

                } catch (WebException) {
                    htmlCode = null;
                } catch (ArgumentException) {
                    htmlCode = null;
                }
            }

            return htmlCode;
        }

        // Получение html разметки
        private static HtmlDocument getHtmlDoc(string url) {
            string htmlCode = getHTMLcode(url);
            if (htmlCode != null) {
                var doc = new HtmlDocument();
                doc.LoadHtml(htmlCode);
                return doc;
            } else {
                return null;
            }
        }

        // Нажатие кнопки разбора
        private void parse_btn_Click(object sender, RoutedEventArgs e) {
            // The button stays disabled until RunWorkerCompleted re-enables it, which stops a
            // second click from calling RunWorkerAsync while the worker is busy.
            parse_btn.IsEnabled = false;
            // Starts the output empty again, because string concatenation treats null as an empty
            // string.
            participants = null;
            source_url = url_tb.Text;
            club_str = club_tb.Text;
            partc_pnl.Visibility = Visibility.Collapsed;
            bw.RunWorkerAsync();
        }

        // Разбор страниц при нажатии в каком либо из текстовых полей клавиши Enter
        private void url_club_tb_PreviewKeyUp(object sender, KeyEventArgs e) {
            // Same setup as the button handler. The IsBusy check is needed here because the
            // disabled button does not block Enter.
            if (e.Key == Key.Return && !bw.IsBusy) {
                parse_btn.IsEnabled = false;
                participants = null;
                source_url = url_tb.Text;
                club_str = club_tb.Text;
                partc_pnl.Visibility = Visibility.Collapsed;
                bw.RunWorkerAsync();
            }
        }

        // Копирование распарсенных фамилий и имен в буфер обмена системы для вставки в другие программы
        private void copy_btn_Click(object sender, RoutedEventArgs e) {
            // Copies whatever is in the text box, including any edits made by hand.
            Clipboard.SetData(DataFormats.Text, partc_tb.Text);
        }
    }
}
