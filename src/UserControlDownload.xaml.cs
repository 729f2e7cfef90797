/*
 * Wizard page that checks two prerequisites, downloads missing ones through the owner window's
 * proxy, runs each downloaded installer, and shows Next once both are detected. On load it
 * registers one MainWindow.Component per prerequisite in win.componentList and starts a 500 ms
 * timer that calls CheckComponents until both report installed. A download button queues the
 * component's token in _queryInstall and starts an asynchronous download. Completion starts a
 * background thread running StartInstall, which installs one component at a time, dequeues the
 * token and marshals CheckComponents back to the UI thread. While tokens are queued,
 * CheckComponents leaves the screen untouched and Back stays hidden.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using WEBSetupKB;

namespace WEBSetupKB
{
    public partial class UserControlDownload : UserControl
    {
        /// <summary>
        /// Owning window, set in UserControl_Loaded. It supplies the component list, the proxy and
        /// navigation.
        /// </summary>
        private MainWindow win;
        /// <summary>
        /// Installer name chosen by OS bitness. It is also the temp file name and the UserToken
        /// used to find the component.
        /// </summary>
        private readonly string _crystalReportsName = Environment.Is64BitOperatingSystem ? @"crruntime_64bit_13_0_13.msi" : @"crruntime_32bit_13_0_13.msi";
        private readonly string _rutokenName = @"rtdrivers.exe";
        /// <summary>
        /// Set once both prerequisites are detected, which makes TimerTick stop the timer.
        /// </summary>
        private bool _isVisibleNext;
        /// <summary>
        /// Polled by background install threads, which wait while another installer runs.
        /// </summary>
        private bool isInstalling = false;
        private readonly object _locker = new object();

        /// <summary>
        /// Tokens of components being downloaded or installed. CheckComponents does nothing while
        /// this list has entries.
        /// </summary>
        private readonly List<string> _queryInstall = new List<string>();

        public UserControlDownload()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Resolved on Loaded because the control has no parent window before it is placed in
            // the tree.
            win = (MainWindow)Window.GetWindow(this);

            progressBarCrystalReports.Minimum = 0;
            progressBarCrystalReports.Maximum = 100;

            progressBarRutoken.Minimum = 0;
            progressBarRutoken.Maximum = 100;

            btnNext.Visibility = Visibility.Hidden;

            // Clearing first keeps one entry per token if Loaded runs again, since Find returns
            // only the first match.
            win.componentList.Clear();
            // The download goes to the user temp folder under the same name. The progress controls
            // travel with the component as UserState into the download callbacks.
            win.componentList.Add(new MainWindow.Component
            {
                Address = new Uri(@"https://www.bank.example/files/misc/" + _crystalReportsName),
                Filename = Path.Combine(Path.GetTempPath(), _crystalReportsName),
                UserToken = _crystalReportsName,
                progressBar = progressBarCrystalReports,
                tbPercent = tbPercentCrystalReports
            });
            win.componentList.Add(new MainWindow.Component
            {
                Address = new Uri(@"https://www.bank.example/media/tmynwhkl/" + _rutokenName),
                Filename = Path.Combine(Path.GetTempPath(), _rutokenName),
                UserToken = _rutokenName,
                progressBar = progressBarRutoken,
                tbPercent = tbPercentRutoken
            });

            // Checks immediately, then the timer keeps re-checking, so prerequisites installed
            // outside this page are also picked up.
            CheckComponents();
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            timer.Tick += TimerTick;
            timer.Start();
        }

        private void CheckComponents()
        {
            // Back is restored only when nothing is pending. With pending tokens, the method
            // returns before touching any status.
            if (_queryInstall.Count == 0)
            {
                btnBack.Visibility = Visibility.Visible;
            }
            else
                return;

            // Progress widgets are hidden on every refresh; LoadComponentAsync shows them again
            // for an active download.
            progressBarCrystalReports.Visibility = Visibility.Hidden;
            tbPercentCrystalReports.Visibility = Visibility.Hidden;
            progressBarRutoken.Visibility = Visibility.Hidden;
            tbPercentRutoken.Visibility = Visibility.Hidden;

            if (IsCrystalReports())
            {
                tbStatusCrystalReports.Text = "Установлен";
                btnDownloadCrystalReports.Visibility = Visibility.Hidden;
            }
            else
            {
                tbStatusCrystalReports.Text = "Не установлен";
                btnDownloadCrystalReports.Visibility = Visibility.Visible;
            }

            if (IsRutoken())
            {
                tbStatusRutoken.Text = "Установлен";
                btnDownloadRutoken.Visibility = Visibility.Hidden;
            }
            else
            {
                tbStatusRutoken.Text = "Не установлен";
                btnDownloadRutoken.Visibility = Visibility.Visible;
            }

            // Next depends on the status texts just set, so both checks must pass in the same
            // call.
            if (tbStatusCrystalReports.Text == "Установлен" && tbStatusRutoken.Text == "Установлен")
            {
                btnNext.Visibility = Visibility.Visible;
                _isVisibleNext = true;
            }

            UpdateLayout();
            InvalidateVisual();
            win.StackPanelInvalidate();
        }

        private void BtnDownloadCrystalReports_Click(object sender, RoutedEventArgs e)
        {
            // Queued before the download starts, so timer ticks skip the refresh during both
            // download and install.
            lock (_queryInstall) _queryInstall.Add(_crystalReportsName);
            btnDownloadCrystalReports.Visibility = Visibility.Hidden;
            btnBack.Visibility = Visibility.Hidden;

            // Matches the entry created in UserControl_Loaded by its UserToken.
            var comp = win.componentList.Find(x => x.UserToken == _crystalReportsName);
            LoadComponentAsync(comp);
        }

        private void BtnDownloadRutoken_Click(object sender, RoutedEventArgs e)
        {
            lock (_queryInstall) _queryInstall.Add(_rutokenName);
            btnDownloadRutoken.Visibility = Visibility.Hidden;
            btnBack.Visibility = Visibility.Hidden;

            var comp = win.componentList.Find(x => x.UserToken == _rutokenName);
            LoadComponentAsync(comp);
        }

        /// <summary>
        /// загрузка компонента
        /// </summary>
        /// <param name="comp"></param>
        private void LoadComponentAsync(MainWindow.Component comp)
        {
            //progressbox
            comp.progressBar.Visibility = Visibility.Visible;
            comp.tbPercent.Visibility = Visibility.Visible;

            //delete
            if (File.Exists(comp.Filename))
            {
                // A file left by an earlier run is removed, so a failed download cannot leave an
                // old installer behind to run.
                File.Delete(comp.Filename);
            }

            //DownloadFile
            using (var wc = new WebClientEx(win.proxy))
            {
                // DownloadFileAsync returns at once. The progress and completion events arrive
                // later, carrying comp as UserState.
                wc.DownloadProgressChanged += Wc_DownloadProgressChanged;
                wc.DownloadFileCompleted += Wc_DownloadFileCompleted;
                wc.DownloadFileAsync(comp.Address, comp.Filename, comp);
            }
        }

        private void Wc_DownloadProgressChanged(object sender, System.Net.DownloadProgressChangedEventArgs e)
        {
            var component = (MainWindow.Component)e.UserState;
            // ProgressPercentage runs from 0 to 100, matching the bar range set in
            // UserControl_Loaded.
            component.progressBar.Value = e.ProgressPercentage;
            component.tbPercent.Text = e.ProgressPercentage.ToString() + @"%";
        }

        private void Wc_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            var component = (MainWindow.Component)e.UserState;
            component.progressBar.Value = 0;
            var filename = component.Filename;
            var usertoken = component.UserToken;
            // After an error the partial file is deleted. StartInstall then finds no file, runs
            // nothing, and only dequeues the token and refreshes.
            if (e.Error != null)
            {
                //недокачанный файл не запускаем
                File.Delete(filename);
                MessageBox.Show("Произошла ошибка при связи с банком: " + Environment.NewLine + e.Error.Message, "Внимание!", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            //exe
            var th = new Thread(() =>
            {
                StartInstall(filename, usertoken);
            });
            // A separate thread is used because StartInstall blocks on the installer process and
            // on sleeps, which would freeze the UI thread.
            th.Start();
        }

        /// <summary>
        /// Установка загруженного компонента
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="usertoken"></param>
        private void StartInstall(string filename, string usertoken)
        {
            //ожидание пока идет установка
            while (isInstalling)
            {
                // Polls once a second while another installer runs, so two downloads finishing
                // close together install one after the other.
                Thread.Sleep(1000);
            }

            isInstalling = true;
            // One installer runs under this lock at a time; the token removal is done inside it
            // too.
            lock (_locker)
            {
                //update
                if (File.Exists(filename))
                {
                    try
                    {
                        using (var proc = Process.Start(filename))
                        {
                            // Blocks this background thread until the installer exits, then pauses
                            // one more second before the refresh.
                            proc.WaitForExit();
                        }
                        Thread.Sleep(1000);
                    }
                    catch (Win32Exception ex)
                    {
                        //отказ от повышения прав или файл не запускается
                        Dispatcher.Invoke(new Action(() => MessageBox.Show("Не удалось запустить установку " + usertoken + ": " + ex.Message, "Внимание!", MessageBoxButton.OK, MessageBoxImage.Error)));
                    }
                }
                // Cleared whether the installer ran, failed to start or the file was missing, so
                // waiting threads can proceed.
                isInstalling = false;

                lock (_queryInstall) _queryInstall.Remove(usertoken);
            }

            //обновление главного окна
            Dispatcher.Invoke(new Action(CheckComponents));
        }

        /// <summary>
        /// таймер в потоке просмотра
        /// </summary>
        private void TimerTick(object sender, EventArgs e)
        {
            // Once Next is shown, the timer stops and unsubscribes. Until then each tick re-runs
            // CheckComponents.
            if (_isVisibleNext)
            {
                var timer = (DispatcherTimer)sender;
                timer.Stop();
                timer.Tick -= TimerTick;
            }
            else
            {
                CheckComponents();
            }
        }

        /// <summary>
        /// проверка установки CrystalReport 13
        /// </summary>
        /// <returns></returns>
        private bool IsCrystalReports()
        {
            try
            {
                // Requires that exact strong name, version 13.0.2000.0, and returns true only when
                // the assembly comes from the GAC. Any load failure counts as not installed.
                return Assembly.ReflectionOnlyLoad("CrystalDecisions.CrystalReports.Engine, Version=13.0.2000.0, Culture=neutral, PublicKeyToken=692fbea5521e1304").GlobalAssemblyCache;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// проверка установки rTSystem
        /// </summary>
        /// <returns></returns>
        private bool IsRutoken()
        {
            // The only test is whether this DLL exists in the system directory.
            if (File.Exists(Path.Combine(Environment.SystemDirectory, "rtPKCS11ECP.dll")))
            {
                return true;
            }

            return false;
        }

        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            string proxySetServer;
            // Back goes to the proxy settings page when CheckNeedProxy reports a proxy is needed,
            // otherwise to the welcome page. Pages are looked up by Name in win.ucList.
            if (!WebClientEx.CheckNeedProxy(out proxySetServer, win.IsManualProxy))
            {
                win.StackPanelLoadUC(win.ucList.Find(x => x.Name == @"ucWelcome"), MainWindow.Navigate.LeftToRight);
            }
            else
            {
                win.StackPanelLoadUC(win.ucList.Find(x => x.Name == @"ucProxySettings"), MainWindow.Navigate.LeftToRight);
            }
        }

        /// <summary>
        /// Reachable only after both prerequisites were detected; it moves on to the ucKBInstall
        /// page.
        /// </summary>
        private void BtnNext_Click(object sender, RoutedEventArgs e)
        {
            //main
            win.StackPanelLoadUC(win.ucList.Find(x => x.Name == @"ucKBInstall"), MainWindow.Navigate.RightToLeft);
        }
    }
}
