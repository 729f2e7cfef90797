/*
 * Checks InstallerHelper against real state: CreateDir against a new temporary folder, and
 * IsInstalled with GetIntallLocation against an uninstall entry written into HKLM. Each test
 * cleans up in finally, so a failed assertion still removes its folder or registry key.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace WEBSetupKB.Tests
{
    public class InstallerHelperTests
    {
        /// <summary>
        /// Runs once, before any test of this class.
        /// </summary>
        static InstallerHelperTests()
        {
            // Mono keeps HKLM in files: a folder of the tests' own leaves the machine's registry as found
            if (Type.GetType("Mono.Runtime") != null)
            {
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
            }
        }

        [Fact]
        public void CreateDirAcceptsOnlyANewOrEmptyFolder()
        {
            string error;
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            try
            {
                // The first call creates the missing folder; once a file is put in it, the same
                // call must fail and name the folder in its error.
                Assert.True(InstallerHelper.CreateDir(dir, out error));
                Assert.True(Directory.Exists(dir));

                File.WriteAllText(Path.Combine(dir, "Lorreren.exe"), "");
                Assert.False(InstallerHelper.CreateDir(dir, out error));
                Assert.Contains(dir, error);

                // An empty path must come back as false with a non-empty error, not as an
                // exception.
                Assert.False(InstallerHelper.CreateDir("", out error));
                Assert.NotEmpty(error);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void InstalledOnlyWithInstallLocationAndOlderEntryIsRemoved()
        {
            // On a 64-bit system the key goes under Wow6432Node, the 32-bit registry view.
            string key = (Environment.Is64BitOperatingSystem ? @"SOFTWARE\Wow6432Node\" : @"SOFTWARE\")
                + @"Microsoft\Windows\CurrentVersion\Uninstall\{D92C46BF-AAFB-40D8-9FDF-24A93FC26CD4}";
            string dir = Path.Combine(Path.GetTempPath(), "KB");
            try
            {
                using (var entry = Registry.LocalMachine.CreateSubKey(key))
                {
                    entry.SetValue("InstallLocation", dir);
                }
                Assert.True(InstallerHelper.IsInstalled);
                Assert.Equal(dir, InstallerHelper.GetIntallLocation());

                using (var entry = Registry.LocalMachine.CreateSubKey(key))
                {
                    entry.DeleteValue("InstallLocation");
                }
                // Without InstallLocation the product counts as not installed, and reading
                // IsInstalled is expected to delete the whole key, after which the location reads
                // as an empty string.
                Assert.False(InstallerHelper.IsInstalled);
                Assert.Null(Registry.LocalMachine.OpenSubKey(key));
                Assert.Equal("", InstallerHelper.GetIntallLocation());
            }
            finally
            {
                // false allows for IsInstalled having already removed the key.
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
            }
        }
    }
}
