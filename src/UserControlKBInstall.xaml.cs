/*
 * Installs the client into a chosen folder. btnReady checks the path and creates the folder, then
 * DownloadKBFiles runs three steps in order. It reads the file list from the update server, with
 * the OS bitness in the query. It unpacks a database zip into DB. It starts a worker thread for
 * the listed files. That thread downloads one file at a time: after each DownloadFileAsync it
 * waits on the file's FileKB until the completion handler pulses it. The progress and completion
 * handlers update controls through Dispatcher.Invoke. When every file has been counted, the
 * uninstaller is registered and the finish page is shown.
 */
using System;
using System.Net;
using System.Text;
using System.Security.Cryptography;

using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.IO.Compression;
using System.Windows.Media;
using System.Windows.Shapes;

using MessageBox = System.Windows.MessageBox;
using System.Collections.Generic;
using System.Threading;
using System.ComponentModel;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using System.Linq;

namespace WEBSetupKB
{
    /// <summary>
    /// Логика взаимодействия для UserControlKBInstall.xaml
    /// </summary>
    public partial class UserControlKBInstall : UserControl
    {
        /// <summary>
        /// One parsed line of the server's file list: relative name, hash and size, in that field
        /// order.
        /// </summary>
        private class FileKB
        {
            public string Filename { get; set; }
            public string Hash { get; set; }
            public int Size { get; set; }
        }

        /// <summary>
        /// Host window, resolved on Loaded; every handler that navigates or reads the proxy depends
        /// on it being set.
        /// </summary>
        MainWindow win;

        public UserControlKBInstall()
        {
            InitializeComponent();
            // The status text and both progress bars stay hidden until a non-empty file list has
            // been parsed.
            tbStatus.Visibility = Visibility.Hidden;
            progressKB.Visibility = Visibility.Hidden;
            progressKBTotal.Visibility = Visibility.Hidden;
            tbPercent.Visibility = Visibility.Hidden;
            tbPercentTotal.Visibility = Visibility.Hidden;
        }

        void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            win = (MainWindow)Window.GetWindow(this);
        }

        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            win.StackPanelLoadUC(win.ucList.Find(x => x.Name == "ucDownload"), MainWindow.Navigate.LeftToRight);
        }

        private void btnDir_Click(object sender, RoutedEventArgs e)
        {
            using(System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    tbInstallDir.Text = dialog.SelectedPath;
                }    
            }
        }

        private void tbInstallDir_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Any edit resets the indicator to its neutral colour and clears the tooltip left by a
            // failed path check.
            SolidColorBrush scb = new BrushConverter().ConvertFrom("#FF247868") as SolidColorBrush;
            signal.Fill = scb;
            signal.ToolTip = "";   
        }

        private void btnReady_Click(object sender, RoutedEventArgs e)
        {
            // A path with characters from Path.GetInvalidPathChars is rejected by turning the
            // indicator red with a tooltip, before any folder is created.
            if (tbInstallDir.Text.IndexOfAny(System.IO.Path.GetInvalidPathChars()) >= 0)
            {
                signal.Fill = System.Windows.Media.Brushes.Tomato;
                signal.ToolTip = "Путь установки содержит запрещенные символы.";
                return;
            }

            string error = "";
            if (!InstallerHelper.CreateDir(tbInstallDir.Text, out error))
            {
                MessageBox.Show(error, "Внимание!", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // Navigation and path editing are locked during installation because CreateEmptyDB and
            // the completion handler read tbInstallDir.Text again later.
            this.btnBack.Visibility = Visibility.Hidden;
            this.btnReady.Visibility = Visibility.Hidden;
            this.btnDir.Visibility = Visibility.Hidden;
            this.tbInstallDir.IsReadOnly = true;

            // False means the list or database step failed before the worker thread started, so
            // the controls are unlocked for a retry; errors raised inside the worker thread never
            // come back here.
            if (!DownloadKBFiles(tbInstallDir.Text, out error))
            {
                MessageBox.Show(error, "Внимание!", MessageBoxButton.OK, MessageBoxImage.Error);
                this.btnBack.Visibility = Visibility.Visible;
                this.btnReady.Visibility = Visibility.Visible;
                this.btnDir.Visibility = Visibility.Visible;
                this.tbInstallDir.IsReadOnly = false;
                return;
            }
        }

        string GetOSBit()
        {
            // Produces the query appended to the list request, choosing 64 or 32 from
            // Environment.Is64BitOperatingSystem.
            string os = "?winbit=32";
            if (Environment.Is64BitOperatingSystem)
            {
                os = "?winbit=64";
            }
            return os;
        }

        bool DownloadKBFiles(string dir, out string error)
        {
            error = "";
            string strResult = GetFileInfoFromWeb(out error);
            if (!string.IsNullOrEmpty(error))
            {
                return false;
            }
            // Empty list text with no error is reported as the server being unavailable.
            if (string.IsNullOrEmpty(strResult))
            {
                error = "Сервер установки Клиент-Банка в данное время недоступен.";
                return false;
            }

            // The database zip is fetched and unpacked synchronously on the UI thread, before any
            // file download; its failure aborts the install.
            CreateEmptyDB(out error);
            if (!string.IsNullOrEmpty(error))
            {
                return false;
            }

            List<FileKB> fileKBList = ParseStringFromWeb(strResult);
            // With an empty list no thread is started, yet true is still returned and the page
            // stays as it is.
            if(fileKBList.Count > 0)
            {
                this.tbStatus.Visibility = Visibility.Visible;
                this.progressKB.Visibility = Visibility.Visible;
                this.progressKBTotal.Visibility = Visibility.Visible;
                this.tbPercent.Visibility = Visibility.Visible;
                this.tbPercentTotal.Visibility = Visibility.Visible;

                progressKBTotal.Minimum = 0;
                // The total bar counts files, not bytes: with 40 files Maximum is 40, and each
                // completed download adds 1.
                progressKBTotal.Maximum = fileKBList.Count;
                
                // Runs on a separate thread because the loop blocks in Monitor.Wait between files;
                // on the UI thread it would stall the dispatcher the handlers Invoke onto.
                Thread t = new Thread(() => { ThreadSoloDownloadFile(dir, fileKBList); });
                t.Start();
                
            }
            return true;
        }

        void ThreadSoloDownloadFile(string dir, List<FileKB> fileKBList)
        {
             try
            {
                // One client serves every file, so the two handlers are subscribed only once.
                using (WebClientEx client = new WebClientEx(win.proxy))
                {
                    client.DownloadProgressChanged += new System.Net.DownloadProgressChangedEventHandler(client_DownloadProgressChanged);
                    client.DownloadFileCompleted += new AsyncCompletedEventHandler(client_DownloadFileCompleted);

                    foreach (FileKB fkb in fileKBList)
                    {
                        // Locking and waiting on this FileKB pairs with the Pulse in
                        // client_DownloadFileCompleted, which gets the same object as UserState.
                        // Monitor.Wait releases the lock so the handler can enter it, and the loop
                        // moves on only after that pulse.
                        lock (fkb)
                        {
                            var outerAddress = new Uri("https://update.calnonex.example/Update4/" + fkb.Filename);
                            // Names containing ".rpt" go to the Reports subfolder; otherwise
                            // combining with "" leaves dir unchanged.
                            string subfolder = System.IO.Path.Combine(dir, fkb.Filename.Contains(".rpt") ? "Reports" : "");
                            // A name such as "Sub\a.dll" is saved as a.dll inside dir\Sub. Only
                            // the first two backslash segments are used, and Filename is
                            // overwritten with the bare file name.
                            if(fkb.Filename.Contains('\\'))
                            {
                                subfolder = System.IO.Path.Combine(subfolder, fkb.Filename.Split('\\')[0]);
                                fkb.Filename = fkb.Filename.Split('\\')[1];
                            }

                            string localFilename = System.IO.Path.Combine(subfolder, fkb.Filename);

                            // CreateDirectory also creates any missing parent folders.
                            if (!Directory.Exists(subfolder))
                            {
                                Directory.CreateDirectory(subfolder);
                            }

                            // The FileKB goes in as user state so both handlers know the current
                            // file and the completion handler can pulse the object this thread
                            // waits on.
                            client.DownloadFileAsync(outerAddress, localFilename, fkb);
                            System.Threading.Monitor.Wait(fkb);
                        }
                    }
                }
            }
            catch (WebException ex)
            {
                // Only a WebException is caught on this thread, and its message box is shown from
                // the worker thread.
                MessageBox.Show("Произошла ошибка при связи с банком: " + Environment.NewLine + WebClientEx.LogError(ex), "Внимание!", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            
        }

        private void client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // Wakes the worker waiting in ThreadSoloDownloadFile so it can start the next file;
            // this runs on every completion, whatever its outcome.
            lock (e.UserState)
            {
                System.Threading.Monitor.Pulse(e.UserState);
            }

            this.Dispatcher.Invoke(new Action(() =>
            {
                progressKBTotal.Value += 1;
                // Completed files over total, rounded to whole percent: 3 of 8 gives 37.5, and
                // Math.Round's default to-even rule gives 38.
                tbPercentTotal.Text = Math.Round((progressKBTotal.Value * 100) / (progressKBTotal.Maximum), 0).ToString() + "%";

                // Once the last completion is counted, the uninstaller is created for the chosen
                // folder and the finish page is shown with a success text.
                if(progressKBTotal.Value == progressKBTotal.Maximum)
                {
                    InstallerHelper.CreateUninstaller(tbInstallDir.Text);
                    UserControlFinish ucf = (UserControlFinish)win.ucList.Find(x => x.Name == "ucFinish");
                    ucf.tbInfo.Text = "Система Клиент-Банк АО \"TELROTO\" успешно установлен.";
                    win.StackPanelLoadUC(ucf, MainWindow.Navigate.RightToLeft);
                }
            }));

           

        }

        private void client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                // For backslash paths this shows the bare name, because the worker thread
                // shortened Filename before starting the transfer.
                tbStatus.Text = ((FileKB)e.UserState).Filename;
                progressKB.Value = e.ProgressPercentage;
                tbPercent.Text = e.ProgressPercentage.ToString() + "%";
            }));
        }

        /// <summary>
        /// Returns the list body decoded with code page 1251. On a WebException or an empty body it
        /// returns "" and sets error.
        /// </summary>
        string GetFileInfoFromWeb(out string error)
        {
            error = "";
            try
            {
                using (WebClientEx client = new WebClientEx(win.proxy))
                {
                    string uri = @"https://update.calnonex.example/Handler4.ashx" + GetOSBit();
                    byte[] response = client.DownloadData(uri);
                    if (response == null || response.Length == 0)
                    {
                        error = "Нет доступа к сайту https://update.calnonex.example";
                        return "";
                    }
                    return Encoding.GetEncoding(1251).GetString(response);
                }
            }
            catch (WebException ex)
            {
                error = "Произошла ошибка при связи с банком: " + Environment.NewLine + WebClientEx.LogError(ex);
                return "";
            }
        }

        /// <summary>
        /// Downloads the database zip into memory and unpacks it into a DB subfolder of the install
        /// folder, creating the folder if needed. Only a WebException becomes an error string;
        /// other exceptions reach the caller.
        /// </summary>
        void CreateEmptyDB(out string error)
        {
            error = "";
            try
            {
                using (WebClientEx client = new WebClientEx(win.proxy))
                {
                    string uri = @"https://www.calnonex.example/media/1w3kgw15/bank.zip";
                    byte[] response = client.DownloadData(uri);
                    if (response == null || response.Length  == 0)
                    {
                        error = "Нет доступа к сайту https://www.calnonex.example";
                        return;
                    }
                    string dbDir = System.IO.Path.Combine(tbInstallDir.Text, "DB");
                    if (!Directory.Exists(dbDir))
                    {
                        Directory.CreateDirectory(dbDir);
                    }

                    using (MemoryStream str = new MemoryStream(response))
                    {
                        ZipHelper.UnzipFromStream(str, dbDir);
                    }
                }
            }
            catch (WebException ex)
            {
                error = "Произошла ошибка при связи с банком: " + Environment.NewLine + WebClientEx.LogError(ex);
            }
        }

        /// <summary>
        /// Each non-blank line must hold exactly three single-space-separated fields, such as
        /// "name.dll HASH 1024". Lines with other counts are ignored. A trailing '\r' from CRLF
        /// ends up on the size field, where Int32.Parse accepts it as trailing white space. A
        /// non-numeric size throws.
        /// </summary>
        List<FileKB> ParseStringFromWeb(string textData)
        {
            List<FileKB> result = new List<FileKB>();
            foreach(string s in textData.Split('\n'))
            {
                if (s.Trim() == "")
                    continue;

                string[] items = s.Split(' ');

                //файлы ".sql" исключили из установки
                if (items.Length == 3 && !items[0].ToLower().Contains(".sql"))
                {
                    FileKB kd = new FileKB();
                    kd.Filename = items[0];
                    kd.Hash = items[1];
                    kd.Size = Int32.Parse(items[2]);

                    result.Add(kd);
                }
            }
            return result;
        }
    }
}
