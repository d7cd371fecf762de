/*
 * Registers the plugin downloader and its helpers as singletons. PluginDownloadService is built
 * through a factory because it needs the url and pluginsFolder strings, which the container cannot
 * supply. The other services are resolved from the same provider.
 */
using System.Net;
using DesktopCoreLib.Services.PluginsDownloader.Services;
using Microsoft.Extensions.DependencyInjection;

namespace DesktopCoreLib.Services.PluginsDownloader.Extensions
{
    /// <summary>
    /// Расширение для IServiceCollection
    /// </summary>
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// Подключение новых сервисов
        /// </summary>
        /// <param name="services">Сервисы</param>
        /// <param name="url">Путь для загрузки файлов</param>
        /// <param name="pluginsFolder">Места загрузки файлов</param>
        public static void AddPluginDownloader(this IServiceCollection services, string url, string pluginsFolder)
        {
            // One fixed credential instance is shared by every consumer that requests
            // NetworkCredential, including the download helper and the listing-page loads in
            // PluginDownloadService.
            services.AddSingleton<NetworkCredential>(provider => new NetworkCredential("mm_updater", "<password>"));
            services.AddSingleton<IFileServices, FileServices>();
            services.AddSingleton<IArchiveServices, ArchiveServices>();
            services.AddSingleton<IDownloadServices, DownloadServices>();
            // url and pluginsFolder are captured here and fixed for the lifetime of the singleton.
            services.AddSingleton<IPluginDownloadService>(provider =>
            {
                var fileServices = provider.GetService<IFileServices>();
                var archiveServices = provider.GetService<IArchiveServices>();
                var downloadServices = provider.GetService<IDownloadServices>();
                var credential = provider.GetService<NetworkCredential>();

                return new PluginDownloadService(fileServices, archiveServices, downloadServices, credential,
                    url, pluginsFolder);
            });
        }
    }
}
