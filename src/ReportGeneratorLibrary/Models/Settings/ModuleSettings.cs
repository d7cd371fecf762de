/*
 * Module settings that hold the folder path used for temporary files.
 */
namespace ReportGeneratorLibrary.Models.Settings
{
    public class ModuleSettings
    {
        public string TempFolderPath { get; set; }

        public ModuleSettings()
        { }
    }
}
