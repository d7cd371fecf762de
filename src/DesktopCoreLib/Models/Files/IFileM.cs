using DesktopCoreLib.Models.TaskModels;
using System.IO;
using CerebellumRestLib.Models.Enums;

namespace DesktopCoreLib.Models.Files
{
    /// <summary>
    /// Описывает публичное представление любого файла
    /// </summary>
    public interface IFileM
    {
        /// <summary>
        /// Путь до файла
        /// </summary>
        string FilePath { get; set; }

        /// <summary>
        /// Файловый поток
        /// </summary>
        Stream File { get; set; }

        /// <summary>
        /// Тип файла
        /// </summary>
        FileType Type { get; }

        /// <summary>
        /// Имя файла которое вернул сервер
        /// </summary>
        string RemoteFileName { get; }

        /// <summary>
        /// Название файла
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Метка фотографии
        /// </summary>
        FileGroupM Group { get; set; }

        /// <summary>
        /// Стикер фотографии
        /// </summary>
        string StickerName { get; }
    }
}
