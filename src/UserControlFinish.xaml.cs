using System.Windows;
using System.Windows.Controls;

namespace WEBSetupKB
{
    /// <summary>
    /// Interaction logic for UserControlFinish.xaml
    /// </summary>
    public partial class UserControlFinish : UserControl
    {
        private MainWindow win;

        public UserControlFinish()
        {
            this.InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // This reference will be used in programm when is necessary to throw back to previous UserControl
            win = (MainWindow)Window.GetWindow(this);
        }

        /// <summary>
        /// Finish closes the application through the main window; win is assigned in
        /// UserControl_Loaded, so the page must be loaded into MainWindow first.
        /// </summary>
        private void btnFinish_Click(object sender, RoutedEventArgs e)
        {
            win.CloseApplication();
        }
    }
}
