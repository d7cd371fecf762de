namespace IxleZo.Models.Settings
{
    /// <summary>
    /// The program's settings read at start from ./Configurations/AppSettings.json.
    /// </summary>
    public class AppSettings
    {
        /// <summary>Base address of the update server (the GsAppBuilderHttp client).</summary>
        public string UpdateServer { get; set; }

        /// <summary>Folder of the file and map-layer caches.</summary>
        public string DataPath { get; set; }

        /// <summary>Address the plug-ins are downloaded from.</summary>
        public string PluginsUrl { get; set; }

        /// <summary>Address of the log service that crash reports are sent to.</summary>
        public string StatsLogUrl { get; set; }

        public string HelpUrl { get; set; }
    }
}
