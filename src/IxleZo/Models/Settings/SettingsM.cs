namespace IxleZo.Models.Settings
{
    /// <summary>
    /// The user's settings, kept by SettingsManagerService between starts.
    /// </summary>
    public class SettingsM
    {
        public int SortType { get; set; }

        public int SortDirection { get; set; }

        /// <summary>Two-letter language name; null or blank keeps the system language.</summary>
        public string SelectedCulture { get; set; }

        /// <summary>Size photos are scaled down to before upload; null leaves them as they are.</summary>
        public ImageSize ImageSize { get; set; }

        public int ImageSizeSelectedIndex { get; set; }

        public int ImageQuality { get; set; } = 100;

        /// <summary>Size of the task file cache in megabytes.</summary>
        public int TaskCache { get; set; } = 1000;

        public int? SelectBaselayerId { get; set; }

        /// <summary>Property the task files are sorted by (Id, Name, CreationDateTime or Group).</summary>
        public string FileMemberSort { get; set; } = "Id";
    }
}
