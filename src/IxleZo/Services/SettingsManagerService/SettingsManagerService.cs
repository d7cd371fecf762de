using System;
using System.IO;
using IxleZo.Models.Settings;
using Newtonsoft.Json;

namespace IxleZo.Services.SettingsManagerService
{
    /// <summary>
    /// Keeps the user's settings in a JSON file in the user's data folder.
    /// </summary>
    class SettingsManagerService : ISettingsManagerService
    {
        public static string SettingsPath { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "IxleZo", "settings.json");

        private SettingsM _settings;

        public SettingsM GetSettings()
        {
            return _settings ??= GeSettingsModel();
        }

        public void UpdateSettings(SettingsM settings)
        {
            _settings = settings;
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
            File.WriteAllText(SettingsPath, JsonConvert.SerializeObject(settings, Formatting.Indented));
        }

        /// <summary>
        /// Reads the saved settings; a missing or unreadable file gives the defaults.
        /// </summary>
        public static SettingsM GeSettingsModel()
        {
            try
            {
                if (File.Exists(SettingsPath))
                {
                    return JsonConvert.DeserializeObject<SettingsM>(File.ReadAllText(SettingsPath)) ?? new SettingsM();
                }
            }
            catch (Exception)
            {
            }
            return new SettingsM();
        }
    }
}
