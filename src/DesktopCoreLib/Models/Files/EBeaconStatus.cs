namespace DesktopCoreLib.Models.Files
{
    /// <summary>
    /// Статус BEACON метки
    /// </summary>
    public enum EBeaconStatus
    {
        /// <summary>
        /// Новая BEACON метка
        /// </summary>
        NewBeacon,

        /// <summary>
        /// Найдена BEACON метка
        /// </summary>
        Find,

        /// <summary>
        /// Не найдена BEACON метка
        /// </summary>
        NotFind
    }
}
