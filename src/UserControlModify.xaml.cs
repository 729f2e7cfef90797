/*
 * Shown when an install exists, and offers repair, removal or exit. Repair takes the install
 * folder from InstallerHelper. If repair.exe is missing, it first makes sure a proxy is known, or
 * hands over to the proxy settings page, which calls Repair again after a successful test. It then
 * downloads the missing helper files. Finally it runs repair.exe, waits for it to exit and shows
 * the finish page. Removal calls InstallerHelper.Uninstall and shows the finish page.
 */
using System;
using System.IO;

using System.Windows;
using System.Windows.Controls;

using MessageBox = System.Windows.MessageBox;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using Microsoft.Win32;

namespace WEBSetupKB
{
    /// <summary>
    /// Логика взаимодействия для UserControlModify.xaml
    /// </summary>
    public partial class UserControlModify : UserControl
    {
        MainWindow win;

        public UserControlModify()
        {
            InitializeComponent();
            // Repair is offered only when an install location is recorded.
            if (String.IsNullOrEmpty(InstallerHelper.GetIntallLocation()))
            {
                this.btnRepair.Visibility = Visibility.Hidden;
                this.tbRepair.Visibility = Visibility.Hidden;
            }
        }

        void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            win = (MainWindow)Window.GetWindow(this);
        }

        private void btnRepair_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Repair runs entirely on the UI thread, so the window stops responding during
                // downloads and while repair.exe runs; only a WebException is reported here.
                Repair();
            }
            catch (WebException ex)
            {
                MessageBox.Show("Произошла ошибка при связи с банком: " + Environment.NewLine + WebClientEx.LogError(ex), "Внимание!", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        public void Repair()
        {
            string pathKB = InstallerHelper.GetIntallLocation();
            if (String.IsNullOrEmpty(pathKB))
            {
                MessageBox.Show("Не обнаружена информация о пути установки Системы Клиент-Банк. Переустановите Клиент-Банк.");
                return;
            }

            string pathRestore = System.IO.Path.Combine(pathKB, "repair.exe");

            if (!File.Exists(pathRestore))
            {
                // The proxy is resolved once per session; later repairs reuse win.proxy.
                if (win.proxy == null)
                {
                    string addressProxy = "";
                    // When CheckNeedProxy returns false, a client with Windows auth and empty
                    // credentials is built only to take its proxy. When it returns true, the
                    // detected address is passed to the settings page and Repair stops; that
                    // page's Next button calls Repair again.
                    if (!WebClientEx.CheckNeedProxy(out addressProxy, win.IsManualProxy))
                    {
                        using (WebClientEx client = new WebClientEx("https://update.calnonex.example", WebClientEx.TypeAuth.WindowsAuth, "", ""))
                        {
                           win.proxy = client.proxy;
                        }
                    }
                    else
                    {
                        UserControlProxySettings ucProxySettings = (UserControlProxySettings)win.ucList.Find(x => x.Name == "ucProxySettings");
                        ucProxySettings.addressProxy = addressProxy;
                        win.StackPanelLoadUC(ucProxySettings, MainWindow.Navigate.RightToLeft);
                        return;
                    }
                }

                // Each of the three files is fetched only if absent, keeping existing copies;
                // repair.exe is always listed at this point because the outer check already found
                // it missing.
                List<string> fileList = new List<string>();
                if(!File.Exists(System.IO.Path.Combine(pathKB, "repair.exe")))
                {
                    fileList.Add("repair.exe");
                }
                if (!File.Exists(System.IO.Path.Combine(pathKB, "psc.dll")))
                {
                    fileList.Add("psc.dll");
                }
                if (!File.Exists(System.IO.Path.Combine(pathKB, "ptd.dll")))
                {
                    fileList.Add("ptd.dll");
                }

                using (WebClientEx client = new WebClientEx(win.proxy))
                {
                    foreach (string fileName in fileList)
                    {
                        var outerAddress = new Uri("https://update.calnonex.example/Update4/" + fileName);
                        var currentData = client.DownloadData(outerAddress.ToString());
                        if (currentData != null)
                        {
                            // Written into the install folder under the same name, replacing
                            // nothing since only absent files are listed.
                            File.WriteAllBytes(System.IO.Path.Combine(pathKB, fileName), currentData);
                        }
                    }
                }
            }

            Process pr = new Process();
            pr.StartInfo.FileName = pathRestore;
            // WaitForExit keeps the finish page from appearing until the repair tool has ended.
            pr.StartInfo.Arguments = "silens";
            pr.StartInfo.WorkingDirectory = pathKB;
            pr.Start();
            pr.WaitForExit();
            pr.Dispose();

            UserControlFinish uc = (UserControlFinish)win.ucList.Find(x => x.Name == "ucFinish");
            uc.tbInfo.Text = "Система Клиент-Банк АО \"TELROTO\" успешно восстановлена.";
            win.StackPanelLoadUC(uc, MainWindow.Navigate.RightToLeft);
        }

        private void btnRemove_Click(object sender, RoutedEventArgs e)
        {
            // The finish page is shown after Uninstall returns, with a removal message.
            InstallerHelper.Uninstall();

            UserControlFinish uc = (UserControlFinish)win.ucList.Find(x => x.Name == "ucFinish");
            uc.tbInfo.Text = "Система Клиент-Банк АО \"TELROTO\" успешно удалена.";
            win.StackPanelLoadUC(uc, MainWindow.Navigate.RightToLeft);
        }
        
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
           win.StackPanelLoadUC(win.ucList.Find(x => x.Name == "ucExit"), MainWindow.Navigate.LeftToRight);
        }
    }
}
