using System.Windows;

namespace RRRace {
    /// <summary>
    /// Логика взаимодействия для App.xaml
    /// </summary>
    public partial class App : Application {
    }
}
