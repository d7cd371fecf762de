using System;

namespace DesktopCoreLib.Services.PluginsDownloader.Models
{
    /// <summary>
    /// Модель версии плагина и версии приложения
    /// </summary>
    internal class PluginVersions
    {
        /// <summary>
        /// Версия плагина
        /// </summary>
        public Version PVersion { get; set; }

        /// <summary>
        /// Версия приложения
        /// </summary>
        public Version AppVersion { get; set; }
    }
}
