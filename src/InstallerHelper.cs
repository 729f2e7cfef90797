/*
 * Registers, detects and removes a per-machine install of the application through its entry under
 * the Windows Uninstall registry key, together with a desktop shortcut to Lorreren.exe.
 * GetKeyReestr builds the registry path that each registry-touching member opens, choosing the
 * Wow6432Node branch on 64-bit Windows. Setup is expected to call CreateDir to get an empty target
 * folder, then CreateUninstaller, which writes the shortcut and the registry values,
 * InstallLocation among them. IsInstalled, GetIntallLocation and Uninstall later read
 * InstallLocation back. Uninstall uses it to empty the folder except DB folders and Uninstall.exe,
 * which a hidden batch script deletes once Uninstall.exe has exited.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Microsoft.Win32;
using System.Windows;

namespace WEBSetupKB
{
    /// <summary>
    /// All members are static and share only the two fields below, so no instance is ever needed.
    /// </summary>
    public class InstallerHelper
    {
        /// <summary>
        /// GUID приложения в реестре
        /// </summary>
        static string GuidClientBank = "{D92C46BF-AAFB-40D8-9FDF-24A93FC26CD4}";
        /// <summary>
        /// File name of the shortcut, created on the common desktop and deleted from both the user
        /// and the common desktop in Uninstall.
        /// </summary>
        static string Shortcut = "Клиент-Банк TELROTO.lnk";

        /// <summary>
        /// With full true the application GUID is appended, addressing the application's own
        /// subkey. With false the bare Uninstall parent path is returned, so CreateUninstaller can
        /// open it and create the subkey.
        /// </summary>
        private static string GetKeyReestr(bool full)
        {
            string result = "";
            if (Environment.Is64BitOperatingSystem)
            {
                result = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\" + (full ? GuidClientBank : "");
            }
            else
            {
                result = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + (full ? GuidClientBank : "");
            }

            return result;
        }

        /// <summary>
        /// Проверка установлено ли приложение
        /// </summary>
        public static bool IsInstalled
        {
            get
            {
                // Opened read-only. A missing key yields null, and the property then reports
                // false.
                using (var key = Registry.LocalMachine.OpenSubKey(GetKeyReestr(true), false))
                {
                    if (key != null)
                    {
                        // Only entries written by CreateUninstaller carry InstallLocation, so the
                        // presence of that value is what counts as installed.
                        if (key.GetValue("InstallLocation") != null)
                        {
                            //с версии 4.3 (installer)
                            return true;
                        }
                        else
                        {
                            //wix установка 4.2
                            Registry.LocalMachine.DeleteSubKey(GetKeyReestr(true));
                            // The entry lacking InstallLocation has just been deleted, so reading
                            // this property changes HKLM and needs write access there. A second
                            // read finds no key and also returns false.
                            return false;
                        }
                    }

                    return false;
                }
            }
        }

        /// <summary>
        /// Returns the recorded InstallLocation, or an empty string when the key or the value is
        /// missing or its text is empty. Callers can therefore test the result with
        /// string.IsNullOrEmpty.
        /// </summary>
        public static string GetIntallLocation()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(GetKeyReestr(true), true))
            {
                if (key != null)
                {
                    var tmp = key.GetValue("InstallLocation");
                    if (tmp != null)
                    {
                        var strTmp = tmp.ToString();
                        if (!string.IsNullOrEmpty(strTmp))
                            return strTmp;
                    }
                }
            }

            return "";
        }

        /// <summary>
        /// Удаление установки 
        /// </summary>
        public static void Uninstall()
        {
            //закрытие
            var processes = Process.GetProcessesByName("Lorreren");
            // Processes named Repair are closed too, except the current one, so this method can
            // run inside a process of that name without killing itself.
            var processes2 = Process.GetProcessesByName("Repair");
            // Kill does not wait for the process to exit. A process still shutting down may keep
            // files locked, and the delete loops below tolerate that by skipping those items.
            foreach (var process in processes)
            {
                process.Kill();
            }
            foreach (var process in processes2)
            {
                if (process.Id != Process.GetCurrentProcess().Id)
                    process.Kill();
            }

            // Opened writable because the entry is deleted at the end. If the key is absent,
            // nothing at all is removed.
            using (var key = Registry.LocalMachine.OpenSubKey(GetKeyReestr(true), true))
            {
                if (key != null)
                {
                    // Convert.ToString turns a missing value into an empty string, which selects
                    // the msiexec branch.
                    var dirInstall = Convert.ToString(key.GetValue("InstallLocation"));
                    if (string.IsNullOrEmpty(dirInstall))
                    {
                        // An entry without InstallLocation is handed to Windows Installer by
                        // product code, and the method blocks until msiexec exits. The registry
                        // key is not deleted here.
                        Process.Start("msiexec.exe", "/x " + GuidClientBank).WaitForExit();
                    }
                    else
                    {
                        //осторожно - удаление началось!!
                        //удаление папок
                        var directories = Directory.GetDirectories(dirInstall);
                        // Only top-level subdirectories are visited, and each is deleted
                        // recursively.
                        foreach (string directory in directories)
                        {
                            //не удаляем папку базы
                            if (directory.Contains(@"\DB"))
                                continue;
                            // The DB test is a substring match on the full path, so C:\App\DBackup
                            // is kept just like C:\App\DB.
                            try
                            {
                                // A folder that cannot be removed, for example because it holds an
                                // open file, stays, and the loop goes on.
                                Directory.Delete(directory, true);
                            }
                            catch
                            {
                                //нельзя удалить по какой то причине
                            }
                        }

                        //удаление файлов
                        var files = Directory.GetFiles(dirInstall);
                        // Any file whose path contains Uninstall.exe is skipped here, because the
                        // batch script below deletes it after that process has exited.
                        foreach (string file in files)
                        {
                            //оставляем
                            if (file.Contains(@"Uninstall.exe"))
                                continue;
                            //удаляем
                            try
                            {
                                File.Delete(file);
                            }
                            catch
                            {
                                //фаил занят
                            }
                        }

                        //удаляем created Uninstall.exe
                        {
                            // Failures while writing or starting the script are swallowed, so
                            // uninstall still removes the shortcuts and the registry entry.
                            try
                            {
                                //ожидает завершения Uninstall.exe, затем удаляет его и себя
                                var bat = new StringBuilder();
                                bat.AppendLine("@ECHO OFF");
                                bat.AppendLine("SETLOCAL EnableExtensions");
                                bat.AppendLine("set EXE=Uninstall.exe");
                                // The folder is quoted so that paths with spaces survive cd /d.
                                bat.AppendLine("set DIR=\"" + dirInstall + "\"");
                                bat.AppendLine(":LOOP");
                                // tasklist /NH prints matching rows without a header. The first
                                // token of a row equals %EXE% only when Uninstall.exe is running,
                                // so a no-match message falls through to Not running.
                                bat.AppendLine("FOR /F %%x IN ('tasklist /NH /FI \"IMAGENAME eq %EXE%\"') DO IF %%x == %EXE% goto FOUND");
                                bat.AppendLine("echo Not running");
                                bat.AppendLine("goto FIN");
                                bat.AppendLine(":FOUND");
                                bat.AppendLine("echo Running");
                                // Polls every 5 seconds until no Uninstall.exe process remains,
                                // then deletes it.
                                bat.AppendLine("timeout /t 5");
                                bat.AppendLine("GOTO LOOP");
                                bat.AppendLine(":FIN");
                                bat.AppendLine("cd /d %DIR%");
                                // /S also matches Uninstall.exe in subfolders of the install
                                // directory, including a kept DB folder.
                                bat.AppendLine("DEL /F /S /Q /A %EXE%");
                                bat.AppendLine("del \"%~f0\"");//полностью себя удаляем (~f-Only drive and path)
                                // GetTempFileName creates an empty unique file. The .bat name is
                                // derived from it, and the placeholder is deleted so only the
                                // script remains in the temp folder.
                                var fileTmp = Path.GetTempFileName();
                                var fileBat = fileTmp + ".bat";
                                File.Delete(fileTmp);

                                File.WriteAllText(fileBat, bat.ToString());

                                // The script is started hidden and not awaited, so it keeps
                                // running after this method and the process have returned.
                                var processInfo = new Process
                                {
                                    StartInfo =
                                    {
                                        CreateNoWindow = true,
                                        FileName = fileBat,
                                        WindowStyle = ProcessWindowStyle.Hidden,
                                        UseShellExecute = false
                                    }
                                };
                                processInfo.Start();
                            }
                            catch
                            {
                            }
                        }
                        // удаление ярлыков
                        CreateShortcut(dirInstall, System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), Shortcut), false);
                        // Both desktops are cleared because the shortcut may sit on either. With
                        // false, CreateShortcut only deletes an existing file and ignores errors.
                        CreateShortcut(dirInstall, System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), Shortcut), false);

                        // Removing the entry last makes IsInstalled report false afterwards, even
                        // if some files could not be deleted.
                        Registry.LocalMachine.DeleteSubKey(GetKeyReestr(true));
                    }
                }
            }
        }

        /// <summary>
        /// Проверка папки
        /// </summary>
        /// <param name="dir"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        public static bool CreateDir(string dir, out string error)
        {
            // Returns true when dir was created, or already exists and is empty. A non-empty
            // folder or any exception returns false with a message in error; for example, an
            // existing folder holding one file gives false.
            error = "";
            try
            {
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                else
                {
                    var dirs = Directory.GetDirectories(dir);
                    var files = Directory.GetFiles(dir);
                    if ((dirs.Length > 0) || (files.Length > 0))
                    {
                        error = "Папка " + dir + " уже существует. Для продолжения переместите важные файлы и удалите папку " + dir;
                        return false;
                    }
                }

                return true;
            }
            catch (Exception exp)
            {
                // Exceptions such as access denied or an invalid path are reported through error
                // instead of being thrown.
                error = exp.Message;
                return false;
            }
        }

        /// <summary>
        /// Создание Ярлыка и записи в реестр
        /// </summary>
        /// <param name="dir"></param>
        public static void CreateUninstaller(string dir)
        {
            //создаем ярлык
            CreateShortcut(dir, System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), Shortcut), true);

            //записываем в реестр
            using (var keyParent = Registry.LocalMachine.OpenSubKey(GetKeyReestr(false), true))
            {
                // The shortcut has already been made at this point, so it remains even when the
                // registry write fails.
                if (keyParent == null)
                {
                    // Thrown outside the try below, so this message reaches the caller without the
                    // localized prefix.
                    throw new Exception(@"Uninstall registry key not found.");
                }
                try
                {
                    RegistryKey key = null;

                    try
                    {
                        // Reuses the subkey if it exists, so a reinstall overwrites the values in
                        // place.
                        key = keyParent.OpenSubKey(GuidClientBank, true) ?? keyParent.CreateSubKey(GuidClientBank);

                        //сборка mainWind 4.0, там проверка
                        Version version = new Version(4, 0);

                        // ToString gives "4.0" here, and ToString(2) below gives the same two-part
                        // "4.0" for DisplayVersion.
                        key.SetValue("ApplicationVersion", version.ToString());
                        key.SetValue("AuthorizedCDFPrefix", @"", RegistryValueKind.String);
                        key.SetValue("Comments", @"Клиент-Банк АО ""TELROTO""", RegistryValueKind.String);
                        key.SetValue("Contact", @"kb@bank.example", RegistryValueKind.String);
                        key.SetValue("DisplayName", @"Клиент-Банк АО ""TELROTO""", RegistryValueKind.String);
                        key.SetValue("DisplayVersion", version.ToString(2), RegistryValueKind.String);
                        // Windows reads EstimatedSize in kilobytes, so 25000 shows as roughly 25
                        // MB.
                        key.SetValue("EstimatedSize", 25000, RegistryValueKind.DWord);
                        key.SetValue("HelpLink", @"https://www.bank.example", RegistryValueKind.String);
                        key.SetValue("HelpTelephone", @"8 (000) 555-01-00", RegistryValueKind.String);
                        // yyyyMMdd is the form Windows expects for InstallDate.
                        key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"), RegistryValueKind.String);
                        // IsInstalled, GetIntallLocation and Uninstall all depend on this value.
                        key.SetValue("InstallLocation", dir, RegistryValueKind.String);
                        key.SetValue("InstallSource", @"", RegistryValueKind.String);
                        // 1049 is the Windows locale identifier for Russian.
                        key.SetValue("Language", 1049, RegistryValueKind.DWord);
                        key.SetValue("ModifyPath", Path.Combine(dir, "uninstall.exe"), RegistryValueKind.String);
                        key.SetValue("Publisher", @"АО ""TELROTO""", RegistryValueKind.String);
                        key.SetValue("Readme", @"", RegistryValueKind.String);
                        key.SetValue("Size", @"", RegistryValueKind.String);
                        key.SetValue("SystemComponent", 0, RegistryValueKind.DWord);
                        key.SetValue("URLInfoAbout", @"https://www.bank.example", RegistryValueKind.String);
                        key.SetValue("URLUpdateInfo", @"", RegistryValueKind.String);
                        key.SetValue("VersionMajor", version.Major, RegistryValueKind.DWord);
                        key.SetValue("VersionMinor", version.Minor, RegistryValueKind.DWord);
                        key.SetValue("DisplayIcon", Path.Combine(dir, "Lorreren.exe"));
                        key.SetValue("UninstallString", Path.Combine(dir, "uninstall.exe"));
                        // NoModify and NoRepair set to 1 leave only removal offered.
                        // WindowsInstaller 0 marks the entry as not managed by msiexec.
                        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                        key.SetValue("WindowsInstaller", 0, RegistryValueKind.DWord);
                    }
                    finally
                    {
                        // The subkey is closed even when a SetValue throws, while the parent is
                        // closed by the using block.
                        if (key != null)
                        {
                            key.Close();
                        }
                    }
                }
                catch (Exception exp)
                {
                    // Any write failure is rethrown with a localized prefix, keeping the original
                    // as the inner exception.
                    throw new Exception("Ошибка записи информации в реестр: " + exp.Message, exp);
                }
            }
        }

        /// <summary>
        /// создание или удаление ярлыка на рабочем столе
        /// </summary>
        /// <param name="dir"></param>
        private static void CreateShortcut(string dir, string shortcutPathName, bool create)
        {
            // With create true, a .lnk pointing to Lorreren.exe in dir is written through the
            // Windows Script Host COM object. With false, the shortcut file is deleted if it
            // exists.
            if (create)
            {
                try
                {
                    var pathLorreren = System.IO.Path.Combine(dir, "Lorreren.exe");
                    IWshRuntimeLibrary.WshShell wsh = new IWshRuntimeLibrary.WshShell();
                    // WshShell.CreateShortcut only builds the shortcut in memory; nothing reaches
                    // the disk until Save.
                    IWshRuntimeLibrary.WshShortcut shortcut = (IWshRuntimeLibrary.WshShortcut)wsh.CreateShortcut(shortcutPathName);
                    shortcut.TargetPath = pathLorreren;
                    // The suffix ,0 selects the first icon resource inside the executable.
                    shortcut.IconLocation = pathLorreren + ",0"; // расположение иконки
                    shortcut.WorkingDirectory = dir; // Рабочий каталог
                    shortcut.Arguments = "";
                    shortcut.Save();
                }
                catch (Exception exp)
                {
                    // Errors are shown to the user rather than thrown, so CreateUninstaller goes
                    // on to the registry write.
                    MessageBox.Show(exp.ToString());
                }
            }
            else
            {
                try
                {
                    // Deletion errors are ignored, so Uninstall continues when a shortcut is
                    // locked or access is denied.
                    if (File.Exists(shortcutPathName))
                    {
                        File.Delete(shortcutPathName);
                    }
                }
                catch { }
            }
        }
    }
}
