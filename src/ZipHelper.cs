using System.IO;
using System.IO.Compression;

namespace WEBSetupKB
{
    public static class ZipHelper
    {
        /// <summary>
        /// Распаковка архива из потока в папку, вместе с вложенными папками
        /// </summary>
        public static void UnzipFromStream(Stream zipStream, string outFolder)
        {
            using (var archive = new ZipArchive(zipStream, ZipArchiveMode.Read))
            {
                archive.ExtractToDirectory(outFolder);
            }
        }
    }
}
