namespace DesktopCoreLib.Localization.LayersDataEdit
{
    /// <summary>
    /// Keys of the layer-data texts in the client's language files (Localization/*.lang).
    /// </summary>
    internal static class LayersDataEditLocalize
    {
        public static string UploadFilesTitle => nameof(UploadFilesTitle);

        public static string Error => nameof(Error);
    }
}
