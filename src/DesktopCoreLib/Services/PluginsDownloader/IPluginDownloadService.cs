/*
 * Downloads the given plugins asynchronously, using the app version, a server host and a file
 * extension.
 */
using System;
using CerebellumRestLib.Models.JSON.Entities.Configurations;
using System.Threading.Tasks;

namespace DesktopCoreLib.Services.PluginsDownloader
{
    public interface IPluginDownloadService
    {
        Task DownloadPluginsAsync(Plugin[] plugins, Version appVersion, string serverHost, string extension);
    }
}
