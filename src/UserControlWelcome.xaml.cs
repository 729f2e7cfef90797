/*
 * Welcome page of a wizard hosted in MainWindow. Next stores the manual-proxy checkbox on the
 * window and asks WebClientEx whether a proxy is needed, then opens either the download page or
 * the proxy-settings page with the detected address. Cancel slides back to the exit page.
 */
using System.Windows;
using System.Windows.Controls;

namespace WEBSetupKB
{
    /// <summary>
    /// Interaction logic for UserControlWelcome.xaml
    /// </summary>
    public partial class UserControlWelcome : UserControl
    {
        private MainWindow win;
        public UserControlWelcome()
        {
            InitializeComponent();
        }
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Both click handlers rely on this running first.
            win = (MainWindow)Window.GetWindow(this);
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            win.StackPanelLoadUC(win.ucList.Find(x => x.Name == "ucExit"), MainWindow.Navigate.LeftToRight);
        }

        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            string addressProxy = "";
            win.IsManualProxy = (bool)chbManualProxy.IsChecked;
            // A false result means the download page can go ahead without asking for proxy
            // settings.
            if (!WebClientEx.CheckNeedProxy(out addressProxy, win.IsManualProxy))
            {
                using (var wc = new WebClientEx("https://update.bank.example/Update4/Setup.exe", WebClientEx.TypeAuth.WindowsAuth, "", ""))
                {
                    // The client's proxy is kept on the window for the download step before the
                    // client is disposed.
                    win.proxy = wc.proxy;
                }
                win.StackPanelLoadUC(win.ucList.Find(x => x.Name == "ucDownload"), MainWindow.Navigate.RightToLeft);
            }
            else
            {
                UserControlProxySettings ucProxySettings = (UserControlProxySettings)win.ucList.Find(x => x.Name == "ucProxySettings");
                // The detected address is handed to the settings page before it is shown.
                ucProxySettings.addressProxy = addressProxy;
                win.StackPanelLoadUC(ucProxySettings, MainWindow.Navigate.RightToLeft);
            }
        }
    }
}
