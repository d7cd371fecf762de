using CerebellumRestLib.Models.JSON.Entities;
using DesktopCoreLib.Models.TaskModels;
using System.Collections.Generic;

namespace DesktopCoreLib.Models.Files
{
    /// <summary>
    /// Описывает фабрику для производства файлов
    /// </summary>
    public interface IFileMFabric
    {
        /// <summary>
        /// Создание нового файла на основе существующего
        /// </summary>
        IFileM CreateFileM(FileEntry fileEntry, IEnumerable<FileGroupM> fileGroups, ITaskM task);
    }
}
