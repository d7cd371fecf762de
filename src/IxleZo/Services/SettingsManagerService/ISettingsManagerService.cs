/*
 * Contract for reading the SettingsM object and writing an updated one back.
 */
using IxleZo.Models.Settings;

namespace IxleZo.Services.SettingsManagerService
{
    interface ISettingsManagerService
    {
        SettingsM GetSettings();
        void UpdateSettings(SettingsM settings);
    }
}
