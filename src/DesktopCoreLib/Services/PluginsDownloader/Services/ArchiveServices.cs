/*
 * Unpacks an archive with SharpZipLib, chosen by the file extension. Only ".tar" and ".zip" are
 * handled, compared case-sensitively. Any other extension, including ".ZIP", silently does
 * nothing. The parent directory of the destination is created first when it is missing.
 */
using System.IO;
using ICSharpCode.SharpZipLib.Tar;
using ICSharpCode.SharpZipLib.Zip;

namespace DesktopCoreLib.Services.PluginsDownloader.Services
{
    /// <summary>
    /// Сервис для упаковки и распаковки архивов
    /// </summary>
    internal class ArchiveServices : IArchiveServices
    {
        /// <summary>
        /// Распаковка архива
        /// </summary>
        /// <param name="path">Путь к архиву</param>
        /// <param name="destPath">Путь сохранения содержимого архива</param>
        public void UnPack(string path, string destPath)
        {
            // Creates the destination's parent, not the destination itself.
            var directoryCreatePath = Path.GetDirectoryName(destPath);

            if (!string.IsNullOrEmpty(directoryCreatePath) && !Directory.Exists(directoryCreatePath))
            {
                Directory.CreateDirectory(directoryCreatePath);
            }

            var extension = Path.GetExtension(path);

            if (extension == ".tar")
            {
                using (var inStream = File.OpenRead(path))
                using (var tarArchive = TarArchive.CreateInputTarArchive(inStream, null))
                {
                    // Every tar entry is written under destPath.
                    tarArchive.ExtractContents(destPath);
                }
            }
            else if (extension == ".zip")
            {
                var fastZip = new FastZip();
                // A null file filter lets FastZip extract every entry into destPath.
                fastZip.ExtractZip(path, destPath, null);
            }
        }
    }
}
