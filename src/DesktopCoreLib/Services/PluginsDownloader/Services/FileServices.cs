using System.IO;

namespace DesktopCoreLib.Services.PluginsDownloader.Services
{
    /// <summary>
    /// Сервис для работы с файлами на диске
    /// </summary>
    internal class FileServices : IFileServices
    {
        /// <summary>
        /// Удаление файлов по определенному пути
        /// </summary>
        /// <param name="path">Путь</param>
        public void DeleteAllFiles(string path)
        {
            var info = new DirectoryInfo(path);

            if (info.Exists)
            {
                foreach (var file in info.EnumerateFiles())
                {
                    file.Delete();
                }
                foreach (var directory in info.EnumerateDirectories())
                {
                    directory.Delete(true);
                }
                info.Delete(true);
            }
        }

        /// <summary>
        /// Открытие файла по определенному пути
        /// </summary>
        /// <param name="fileName">Путь к файлу</param>
        /// <returns>Содержимое файла</returns>
        public string OpenFileAsync(string fileName)
        {
            try
            {
                return File.ReadAllText(fileName);
            }
            catch
            {
                return null;
            }
        }
    }
}
