/*
 * Builds a one-entry zip in memory and checks that UnzipFromStream recreates the entry's folder
 * path under a new temporary directory.
 */
using System;
using System.IO;
using System.IO.Compression;
using Xunit;

namespace WEBSetupKB.Tests
{
    public class ZipHelperTests
    {
        [Fact]
        public void UnzipFromStreamExtractsEntriesInSubfolders()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            try
            {
                using (var zip = new MemoryStream())
                {
                    // leaveOpen keeps the MemoryStream usable after the archive is disposed, which
                    // finishes writing the zip.
                    using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
                    using (var writer = new StreamWriter(archive.CreateEntry("Data/bank.fdb").Open()))
                    {
                        writer.Write("empty database");
                    }
                    // Rewind, or reading would start at the end of the written data.
                    zip.Position = 0;
                    ZipHelper.UnzipFromStream(zip, dir);
                }
                Assert.Equal("empty database", File.ReadAllText(Path.Combine(dir, "Data", "bank.fdb")));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
