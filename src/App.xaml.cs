using System.Windows;

namespace WEBSetupKB
{
    /// <summary>
    /// Логика взаимодействия для App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Показ главного окна после заставки
        /// </summary>
        public static void SetVisible()
        {
            Current.MainWindow = new MainWindow();
            Current.MainWindow.Show();
        }
    }
}
