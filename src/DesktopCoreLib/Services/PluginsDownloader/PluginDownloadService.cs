/*
 * Keeps local plugin folders under folder/serverHost/name in step with a remote repository laid
 * out as url/name/version/name+extension. A null plugin array removes the whole server folder. A
 * disabled plugin loses its folder. An enabled plugin with a fixed version is downloaded when its
 * folder is missing or its "version" file differs. An enabled plugin without a version gets the
 * newest build whose required application version is not above appVersion, found by scraping the
 * repository's listing page. Each download is unpacked into the plugin folder, and the archive
 * file is deleted afterwards even on failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using CerebellumRestLib.Models.JSON.Entities.Configurations;
using DesktopCoreLib.Services.PluginsDownloader.Models;
using DesktopCoreLib.Services.PluginsDownloader.Services;
using HtmlAgilityPack;

namespace DesktopCoreLib.Services.PluginsDownloader
{
    /// <summary>
    /// Сервис для загрузки файлов плагинов
    /// </summary>
    internal class PluginDownloadService : IPluginDownloadService
    {
        private readonly IFileServices _fileServices;
        private readonly IArchiveServices _archiveServices;
        private readonly IDownloadServices _downloadServices;

        /// <summary>
        /// Passed to HtmlWeb when listing pages are loaded. File and string downloads go through
        /// IDownloadServices.
        /// </summary>
        private readonly NetworkCredential _networkCredential;
        private readonly string _url;
        private readonly string _folder;


        /// <summary>
        /// Конструктор
        /// </summary>
        public PluginDownloadService(IFileServices fileServices, IArchiveServices archiveServices,
            IDownloadServices downloadServices, NetworkCredential networkCredential,
            string url, string folder)
        {
            _fileServices = fileServices;
            _archiveServices = archiveServices;
            _networkCredential = networkCredential;
            _downloadServices = downloadServices;

            _url = url;
            _folder = folder;
        }

        /// <summary>
        /// Скачивание списка плагинов
        /// </summary>
        /// <param name="plugins">Список плагинов</param>
        /// <param name="appVersion">Версия приложения</param>
        /// <param name="serverHost">Хост сервера</param>
        /// <param name="extension">Тип файла</param>
        public async Task DownloadPluginsAsync(Plugin[] plugins, Version appVersion, string serverHost, string extension)
        {
            if (plugins != null)
            {
                foreach (var item in plugins)
                {
                    // Null or unnamed entries are skipped. Plugins are processed one at a time,
                    // and an exception from one stops the rest.
                    if (string.IsNullOrWhiteSpace(item?.Name)) continue;

                    await LoadPlugin(appVersion, serverHost, item, extension);
                }
            }
            else
            {
                // A null list means no plugins for this server, so everything under its folder is
                // removed.
                _fileServices.DeleteAllFiles(System.IO.Path.Combine(_folder, serverHost));
            }
        }

        private async Task<string> GetLastVersion(string currentPluginName, Version appVersion)
        {
            // Loads the repository's listing page for the plugin, e.g. url/myplugin/.
            var htmlPage = await new HtmlWeb()
                .LoadFromWebAsync(_url + "/" + currentPluginName + "/", _networkCredential);

            var versions = new List<PluginVersions>();
            const string charsVersion = "0123456789.";

            // SelectNodes returns null when no link matches, so an empty sequence is used instead.
            foreach (var link in htmlPage.DocumentNode.SelectNodes("//a[@href]") ?? Enumerable.Empty<HtmlNode>())
            {
                var hrefValue = link.Attributes["href"];
                string version = null;

                // Keeps only the digits and dots of the href. For example, "1.2.0/" becomes
                // "1.2.0".
                foreach (var ch in hrefValue.Value)
                {
                    if (charsVersion.Contains(ch))
                    {
                        version += ch.ToString();
                    }
                }

                if (!string.IsNullOrWhiteSpace(version))
                {
                    try
                    {
                        // The "mapmessageversion" text of each version is parsed as the minimum
                        // application version it needs. A version whose file cannot be fetched or
                        // parsed, or whose name is not a valid Version, is dropped by the catch.
                        var mapMessageVersion = await _downloadServices
                            .DownloadString(_url + "/" + currentPluginName + "/" + version + "/mapmessageversion");

                        versions.Add(new PluginVersions
                        {
                            PVersion = new Version(version),
                            AppVersion = new Version(mapMessageVersion)
                        });
                    }
                    catch
                    {
                        // Версия без корректного файла совместимости не учитывается
                    }
                    finally
                    {
                        version = null;
                    }
                }
            }

            // Picks the highest plugin version that the application supports. For example, 1.0
            // needs 2.0 and 1.1 needs 3.0, so with appVersion 2.5 the result is "1.0". Returns
            // null when nothing fits.
            return versions
                .Where(x => x.AppVersion <= appVersion)
                .OrderBy(x => x.PVersion)
                .LastOrDefault()
                ?.PVersion.ToString();
        }

        /// <summary>
        /// Загрузка плагина
        /// </summary>
        /// <param name="appVersion">Версия приложения для загрузки определненной версии плагина если не определена версия плагина</param>
        /// <param name="serverHost">Имя сервера</param>
        /// <param name="plugin">Плагин</param>
        /// <param name="extension">Расширение плагина</param>
        /// <returns>Task на загрузку плагина</returns>
        private async Task LoadPlugin(Version appVersion, string serverHost, Plugin plugin, string extension)
        {
            // The trimmed, lower-cased name is used for the folder, the archive file name and the
            // repository path.
            var currentPluginName = plugin.Name.Trim().ToLower();
            var serverPluginsFolder = System.IO.Path.GetFullPath(System.IO.Path.Combine(".", _folder, serverHost));
            var currentPluginDirectory = System.IO.Path.Combine(_folder, serverHost, currentPluginName);
            var filePath = System.IO.Path.Combine(currentPluginDirectory, currentPluginName + extension);

            // Does nothing when the name would resolve outside the server's folder, for example
            // "../x".
            if (!IsInsideFolder(serverPluginsFolder, currentPluginDirectory) || !IsInsideFolder(serverPluginsFolder, filePath))
            {
                return;
            }

            // Any value other than true deletes the plugin's folder.
            if (plugin.EnabledPlugin == true)
            {
                try
                {
                    if (!string.IsNullOrWhiteSpace(plugin.Version))
                    {
                        if (System.IO.Directory.Exists(currentPluginDirectory))
                        {
                            var fileInfo = new System.IO.FileInfo(System.IO.Path.Combine(currentPluginDirectory, "version"));

                            // Exact string comparison with the stored "version" file. An
                            // unreadable or missing file gives null, which never equals the
                            // version, so the plugin is downloaded again. A match downloads
                            // nothing.
                            if (!plugin.Version.Equals(_fileServices.OpenFileAsync(fileInfo.FullName)))
                            {
                                await DownloadPluginFromRepo(currentPluginName, currentPluginDirectory, filePath, plugin.Version, extension);
                                return;
                            }
                        }
                        else
                        {
                            System.IO.Directory.CreateDirectory(currentPluginDirectory);

                            await DownloadPluginFromRepo(currentPluginName, currentPluginDirectory, filePath, plugin.Version, extension);
                            return;
                        }
                    }
                    else
                    {
                        if (!System.IO.Directory.Exists(currentPluginDirectory))
                        {
                            System.IO.Directory.CreateDirectory(currentPluginDirectory);
                        }

                        // The folder is created first so the archive can be saved into it before
                        // unpacking.
                        var version = await GetLastVersion(currentPluginName, appVersion);
                        if (version == null) return;
                        await DownloadPluginFromRepo(currentPluginName, currentPluginDirectory, filePath, version, extension);
                    }
                }
                finally
                {
                    // The downloaded archive is removed whether the unpack succeeded or not. Only
                    // the unpacked contents remain.
                    if (System.IO.File.Exists(filePath))
                    {
                        System.IO.File.Delete(filePath);
                    }
                }
            }
            else
            {
                _fileServices.DeleteAllFiles(currentPluginDirectory);
            }
        }

        private static bool IsInsideFolder(string baseFolder, string path)
        {
            // A trailing separator is added so that a sibling such as "plugins/host2" does not
            // count as inside "plugins/host".
            var root = baseFolder.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar)
                       + System.IO.Path.DirectorySeparatorChar;
            // Relative paths are resolved against the current directory, the same way
            // serverPluginsFolder is built, so the two can be compared.
            var fullPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(".", path));

            // The comparison is ordinal and therefore case-sensitive.
            return fullPath.StartsWith(root, StringComparison.Ordinal);
        }

        private async Task DownloadPluginFromRepo(string currentPluginName, string currentPluginDirectory, string filePath, string version, string extension)
        {
            // For example, plugin "abc" at version "1.0" with extension ".zip" is fetched from
            // url/abc/1.0/abc.zip into filePath.
            await _downloadServices.DownloadFile(_url + "/" + currentPluginName + "/" + version + "/" + currentPluginName + extension, filePath);
            
            // Extracts into the plugin's own folder. Only ".tar" and ".zip" archives are unpacked.
            _archiveServices.UnPack(filePath, currentPluginDirectory);
        }
    }
}
