/*
 * Lets the user pick proxy authentication and tests it by opening a fixed file on the update
 * server through a WebClientEx built with that mode and credentials. The test client's proxy is
 * stored on the window, so all later downloads use it. After a successful test the wizard moves to
 * the download page for a new install. For an existing install it goes to the modify page and runs
 * Repair. addressProxy is filled in by other pages and copied into the text box whenever this page
 * loads.
 */
using System;
using System.Net;
using System.Windows;
using System.Windows.Controls;


using MessageBox = System.Windows.MessageBox;

namespace WEBSetupKB
{
    /// <summary>
    /// Логика взаимодействия для UserControlProxySettings.xaml
    /// </summary>
    public partial class UserControlProxySettings : UserControl
    {
        MainWindow win;
        /// <summary>
        /// Set by UserControlModify before navigating here; it reaches the text box only in
        /// UserControl_Loaded.
        /// </summary>
        public string addressProxy = "";

        /// <summary>
        /// Auth mode from whichever radio button was last checked; the handlers change it only on
        /// check, never on uncheck.
        /// </summary>
        WebClientEx.TypeAuth ta;

        public UserControlProxySettings()
        {
            InitializeComponent();

            // Login fields stay hidden until login-and-password authentication is chosen.
            this.lLogin.Visibility = Visibility.Hidden;
            this.lPassword.Visibility = Visibility.Hidden;
            this.tbLogin.Visibility = Visibility.Hidden;
            this.tbPassword.Visibility = Visibility.Hidden;
        }

        void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            win = (MainWindow)Window.GetWindow(this);
            this.tbAddressProxy.Text = addressProxy;
        }

        private void rWindowsAuth_Checked(object sender, RoutedEventArgs e)
        {
            if(this.rWindowsAuth.IsChecked.Value)
            {
                this.lLogin.Visibility = Visibility.Hidden;
                this.lPassword.Visibility = Visibility.Hidden;
                this.tbLogin.Visibility = Visibility.Hidden;
                this.tbPassword.Visibility = Visibility.Hidden;
                ta = WebClientEx.TypeAuth.WindowsAuth;
            }
        }

        private void rLoginPassAuth_Checked(object sender, RoutedEventArgs e)
        {
            if (this.rLoginPassAuth.IsChecked.Value)
            {
                this.lLogin.Visibility = Visibility.Visible;
                this.lPassword.Visibility = Visibility.Visible;
                this.tbLogin.Visibility = Visibility.Visible;
                this.tbPassword.Visibility = Visibility.Visible;
                ta = WebClientEx.TypeAuth.LoginPassAuth;
            }
        }

        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            try
            {
               // The proxy is stored before the test read, so it stays set on the window even when
               // OpenRead throws.
               using (WebClientEx client = new WebClientEx("https://update.calnonex.example/Update4/Lorreren.exe", ta, tbLogin.Text, tbPassword.Password))
               {
                    win.proxy = client.proxy;

                    // Opening the stream is the connection test itself; nothing is read before it
                    // is closed.
                    using (var stream = client.OpenRead("https://update.calnonex.example/Update4/Lorreren.exe"))
                    {
                        stream.Close();
                        client.Dispose();

                        // An existing install decides the next step: download for a new install,
                        // repair otherwise.
                        if (!InstallerHelper.IsInstalled)
                        {
                            win.StackPanelLoadUC(win.ucList.Find(x => x.Name == "ucDownload"), MainWindow.Navigate.RightToLeft);
                        }
                        else
                        {
                            UserControlModify uctrlModify = (UserControlModify)win.ucList.Find(x => x.Name == "ucModify");
                            win.StackPanelLoadUC(uctrlModify, MainWindow.Navigate.RightToLeft);
                            // Repair runs after the modify page is shown, so it may move on to the
                            // finish page or, when a proxy is still needed, back here.
                            uctrlModify.Repair();
                        }
                    }
                }
            }
            catch (WebException wex)
            {
                // On failure the page stays, so the user can change settings and try again.
                MessageBox.Show("Произошла ошибка при подключении к адресу https://update.calnonex.example" + Environment.NewLine + "Лог ошибки прокси-сервера:" + Environment.NewLine + WebClientEx.LogError(wex), "Внимание!", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            // Back returns to the page that leads here, which depends on whether an install
            // exists.
            if(!InstallerHelper.IsInstalled)
            {
                win.StackPanelLoadUC(win.ucList.Find(x => x.Name == "ucWelcome"), MainWindow.Navigate.LeftToRight);
            }
            else
            {
                win.StackPanelLoadUC(win.ucList.Find(x => x.Name == "ucModify"), MainWindow.Navigate.LeftToRight);
            }
        }
    }
}
