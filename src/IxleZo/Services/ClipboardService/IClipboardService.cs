using CerebellumRestLib.Models.JSON.Entities;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Threading.Tasks;

namespace IxleZo.Services.ClipboardService;

/// <summary>
/// Сервис для работы с буфером обмена
/// </summary>
internal interface IClipboardService
{
    /// <summary>
    /// Установить текст
    /// </summary>
    /// <param name="text">Текст</param>
    Task SetText(string text);

    /// <summary>
    /// Получить текст
    /// </summary>
    /// <returns>Текст</returns>
    Task<string?> GetText();
    
    /// <summary>
    /// Получить список путей на файлы
    /// </summary>
    /// <returns>Список путей</returns>
    Task<StringCollection?> GetFileDropList();

    /// <summary>
    /// Установить пути на файлы
    /// </summary>
    Task SetFileDropList(StringCollection fileDropList);
    
    /// <summary>
    /// Получить картинку
    /// </summary>
    Task<Avalonia.Media.Imaging.Bitmap?> GetImage();

    /// <summary>
    /// Установить картинку
    /// </summary>
    /// <param name="image">Картинка</param>
    Task SetImage(Avalonia.Media.Imaging.Bitmap image);

    /// <summary>
    /// Удалить все из буфера обмена
    /// </summary>
    Task Clear();

    /// <summary>
    /// Установить пути на файлы сервера из буфера
    /// </summary>
    /// <param name="files">Пути на файлы</param>
    void SetInsideFileList(Dictionary<string, FileEntry>?  files);

    /// <summary>
    /// Получить файлы сервера их буфера
    /// </summary>
    /// <param name="path">Путь по которому они объявлены в буфере</param>
    /// <returns>Файл из буфера</returns>
    FileEntry? GetInsideFile(string path);

    /// <summary>
    /// Запуск
    /// </summary>
    void Start();

    /// <summary>
    /// Есть что-то в буфере, которое можно вставить
    /// </summary>
    bool CanPaste { get; }
}
