namespace DesktopCoreLib.Models.Files
{
    /// <summary>
    /// Описывает публичное представление фотографии
    /// </summary>
    public interface IPhotoFileM
    {
        /// <summary>
        /// Вычисление координат фотографии
        /// </summary>
        void CalculateDistance();
    }
}
