/*
 * Reads and writes the system clipboard for text, file lists and images through the top-level
 * window that IViewsService returns. It also keeps an in-app map of copied file entries keyed by
 * path, and polls the clipboard about once a second to keep CanPaste current. File lists are
 * written as storage-file items, and on Linux also as a "text/uri-list" payload. GetFileDropList
 * reads that payload back when no storage items are present. Start must be called once so the
 * polling thread begins; until then CanPaste stays false.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CerebellumRestLib.Models.JSON.Entities;
using IxleZo.Services.ViewsService;
using IxleZo.Tools;
using IxleZo.ViewModels;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace IxleZo.Services.ClipboardService;

internal class ClipboardService : IClipboardService
{
    #region Интерфейс


    /// <summary>
    /// The polling thread is only created here. It is started by Start, so no clipboard access
    /// happens during construction.
    /// </summary>
    public ClipboardService(
        ILogger<ClipboardService> logger,
        IViewsService viewsService)
    {
        _logger = logger;
        _viewsService = viewsService;
        // The map is created empty. SetInsideFileList replaces its contents, and GetInsideFile
        // reads from it.
        _insideCopyFiles = new();
        _thread = new Thread(CanFilePasteUpdater)
        {
            IsBackground = true
        };
    }

    /// <summary>
    /// Written only by the poller. It becomes true when the clipboard offers storage files, an
    /// image format or "text/uri-list", and false when no clipboard is reachable or none of these
    /// formats is found.
    /// </summary>
    public bool CanPaste { get; private set; }
    #endregion

    #region Публичные методы
    /// <summary>
    /// Thread.Start can run only once on a thread object, so a second call throws instead of
    /// starting a second poller.
    /// </summary>
    public void Start()
    {
        _logger.LogInformation("Start");
        _thread.Start();
    }
    public async Task<string> GetText()
    {
        var w = _viewsService.GetCurrentOwner(true);
        return await w!.Clipboard!.GetTextAsync();
    }

    public async Task SetText(string text)
    {
        var w = _viewsService.GetCurrentOwner(true);
        await w!.Clipboard!.SetTextAsync(text);
    }

    public async Task<StringCollection> GetFileDropList()
    {
        _logger.LogInformation("GetFileDropList");
        try
        {
            Window w = _viewsService.GetCurrentOwner(true);
            StringCollection collection = new StringCollection();

            var clipboard = TopLevel.GetTopLevel(w)?
                        .Clipboard;
            if (clipboard is not null)
            {

                // Storage items win over the uri-list fallback. Each item is reported by its local
                // path when one exists, or by its name otherwise.
                if (await clipboard.GetDataAsync(ClipboardData.Files) is IEnumerable<IStorageItem> files)
                {
                    foreach (var i in files)
                    {
                        collection.Add(i.TryGetLocalPath() ?? i.Name);
                    }
                }
                else
                {
                    var data = await clipboard.GetDataAsync("text/uri-list");
                    if (data != null)
                    {
                        if (data is byte[] bytes)
                        {
                            string str = Encoding.UTF8.GetString(bytes);
                            str = Uri.UnescapeDataString(str.Replace("file://", ""));
                            _logger.LogInformation("GetFileDropList:" + str);
                            foreach (var r in str.Split(Environment.NewLine))
                            {
                                if (!string.IsNullOrWhiteSpace(r.Trim()))
                                {
                                    // Each listed path is expanded to the files found beneath it,
                                    // so a folder holding three files gives those three paths.
                                    var all = IoHelpers.GetAllFilesRecursively(new List<string> { r.Trim() });
                                    foreach (var a in all)
                                    {
                                        collection.Add(a);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return collection;

        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Error in {nameof(GetFileDropList)}");
            // Any failure yields an empty collection instead of an exception, so callers cannot
            // tell an error from an empty clipboard.
            return new StringCollection();
        }
    }

    public async Task SetFileDropList(StringCollection fileDropList)
    {
        _logger.LogInformation($"SetFileDropList: {fileDropList?.Count}");
        try
        {
            var w = _viewsService.GetCurrentOwner(true);
            var clipboard = TopLevel.GetTopLevel(w)?
                        .Clipboard;

            if (clipboard is not null)
            {
                var storageProvider = TopLevel.GetTopLevel(w)!.StorageProvider;
                // An empty list returns before the clipboard is touched, so its previous contents
                // stay in place.
                if (fileDropList.Count == 0)
                {
                    _logger.LogWarning("FileDropList: 0");
                    return;
                }
                var files = new List<IStorageFile>(fileDropList.Count);
                for (int i = 0; i < fileDropList.Count; i++)
                {
                    // Paths that the storage provider cannot resolve are skipped. If none resolve,
                    // the clipboard is left unchanged.
                    var file = await storageProvider.TryGetFileFromPathAsync(fileDropList[i]);
                    _logger.LogTrace("TryGetFileFromPathAsync:'" + fileDropList[i] + "'");
                    if (file is not null)
                    {
                        _logger.LogTrace($"Add to List<IStorageFile> file [{file.Name}]:'{file.Path}'");
                        files.Add(file);
                    }
                }
                if (files.Any())
                {
                    var dataObject = new ClipboardData();
                    dataObject.Set(ClipboardData.Files, files);
                    await clipboard.SetDataObjectAsync(dataObject);
                    _logger.LogTrace("SetDataObjectAsync is Ok");
                    // On Linux the same data object is set a second time, now also carrying each
                    // file's URI joined by newlines under "text/uri-list". That is the payload
                    // GetFileDropList falls back to.
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    {
                        var urls = files.Select(w => w.Path.ToString() ?? "");
                        var result = string.Join(Environment.NewLine, urls);
                        _logger.LogTrace("SetDataObjectAsync 'text/uri-list':" + result);
                        dataObject.Set("text/uri-list", Encoding.UTF8.GetBytes(result));
                        await clipboard.SetDataObjectAsync(dataObject);
                        _logger.LogTrace("SetDataObjectAsync is Ok For Linux");
                    }
                }

            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Error in {nameof(SetFileDropList)}");
        }

    }

    public async Task<Bitmap?> GetImage()
    {
        _logger.LogInformation("GetImage");
        try
        {
            var w = _viewsService.GetCurrentOwner(true);
            var clipboard = TopLevel.GetTopLevel(w)?.Clipboard;
            if (clipboard is null)
            {
                return null;
            }

            // Formats are tried in the order the clipboard lists them. The first image format
            // whose data converts to a Bitmap is returned.
            foreach (var format in await clipboard.GetFormatsAsync())
            {
                try
                {
                    // The per-format catch lets a format that fails to read or decode fall through
                    // to the next one. If every format fails, null is returned.
                    if (format.StartsWith("image/") || format == "PNG" || format == "JFIF")
                    {
                        var data = await clipboard.GetDataAsync(format);
                        if (data is Bitmap b)
                        {
                            return b;
                        }

                        if (data is Stream stream)
                        {
                            return new Bitmap(stream);
                        }
                        if (data is byte[] bytes)
                        {
                            return new Bitmap(new MemoryStream(bytes));
                        }
                        if (data is string base64String)
                        {
                            // A value such as "data:image/png;base64,iVBOR..." is decoded from the
                            // text after the comma.
                            if (base64String.StartsWith("data:image/") && base64String.Contains(","))
                            {
                                // Extract Base64 part after the comma
                                var base64Data = GetBase64DataPart(base64String);
                                return new Bitmap(new MemoryStream(Convert.FromBase64String(base64Data)));
                            }
                        }
                    }
                }
                catch
                {
                    // Игнорируем ошибку, сча буд следующий формат пробовать
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
        }
        return null;
    }

    public async Task SetImage(Bitmap image)
    {
        var w = _viewsService.GetCurrentOwner(true);
        var dataObject = new ClipboardData();

        // The bitmap is encoded into memory so that it can be offered as a stream under
        // "image/png".
        var stream = new MemoryStream();
        image.Save(stream);
        // Without rewinding, a reader would start at the end of the stream and see no bytes.
        stream.Position = 0; // Сбросить позицию потока

        // Установить формат "image/png" (или "image/jpeg" в зависимости от формата изображения)
        dataObject.Set("image/png", stream);
        // Дополнительные форматы могут быть добавлены по необходимости
        dataObject.Set("Bitmap", image);

        // Установить DataObject для буфера обмена
        await w.Clipboard.SetDataObjectAsync(dataObject);
    }

    public async Task Clear()
    {
        var w = _viewsService.GetCurrentOwner(true);
        await w.Clipboard.ClearAsync();
    }

    /// <summary>
    /// Replaces the whole map. Null or an empty dictionary just leaves it cleared.
    /// </summary>
    public void SetInsideFileList(Dictionary<string, FileEntry>? files)
    {
        _insideCopyFiles.Clear();
        if (files == null || !files.Any())
        {
            return;
        }
        foreach (var q in files)
        {
            _insideCopyFiles.Add(q.Key, q.Value);
        }
    }

    /// <summary>
    /// The lookup matches the exact path string used as the key in SetInsideFileList, and returns
    /// null when there is no entry.
    /// </summary>
    public FileEntry? GetInsideFile(string path)
    {
        _logger.LogInformation("GetInsideFile: " + path);
        if (_insideCopyFiles.ContainsKey(path))
        {
            return _insideCopyFiles[path];
        }
        return null;
    }

    #endregion

    #region Реализация

    /// <summary>
    /// Set to 1 while a check posted to the UI thread is still running, and back to 0 in that
    /// check's finally block. This keeps checks from overlapping.
    /// </summary>
    int _isRunning;
    /// <summary>
    /// Loops forever on the background thread. Each tick either skips, because the previous
    /// UI-thread check has not finished, or posts a new check to the UI thread, then waits one
    /// second.
    /// </summary>
    private async void CanFilePasteUpdater(object? obj)
    {
        while (true)
        {
            try
            {
                // Exchange returns the old value, so 1 means a check is still running. The flag
                // was already 1, so writing 1 again leaves it unchanged.
                if (Interlocked.Exchange(ref _isRunning, 1) == 1)
                {
                    _logger.LogTrace("clipboard Пропускаю");
                    await Task.Delay(1000);
                    continue;
                }
                // Clipboard calls run on the Avalonia UI thread. Post queues the check and returns
                // without waiting, so the one-second delay starts at once.
                Dispatcher.UIThread.Post(async () =>
                {
                    try
                    {
                        _logger.LogTrace($"clipboard Занял");
                        int rnd = Random.Shared.Next(1, 1000);
                        var w = _viewsService.GetCurrentOwner(false);
                        var clipboard = TopLevel.GetTopLevel(w)?.Clipboard;
                        _logger.LogTrace($"{rnd} clipboard is NULL:{clipboard == null}");
                        if (clipboard == null)
                        {
                            CanPaste = false;
                        }
                        else
                        {
                            // A non-empty storage-item list sets CanPaste to true without reading
                            // the format list.
                            if (await clipboard.GetDataAsync(ClipboardData.Files) is IEnumerable<IStorageItem> files && files.Any())
                            {
                                CanPaste = true;
                            }
                            else
                            {
                                var formats = await clipboard.GetFormatsAsync();
                                if (formats != null)
                                {
                                    foreach (var format in formats)
                                    {
                                        _logger.LogTrace("{rnd} format:{format}", rnd, format);
                                        // "TARGETS" is skipped. Any format starting with "image/",
                                        // "PNG", "JFIF" or "text/uri-list" makes pasting possible.
                                        if (format != "TARGETS")
                                        {
                                            try
                                            {
                                                if (format.StartsWith("image/") || format == "PNG" || format == "JFIF" || format == "text/uri-list")
                                                {
                                                    CanPaste = true;
                                                    // This return leaves only the posted lambda, and its
                                                    // finally block still clears _isRunning.
                                                    return;
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                _logger.LogWarning("{rnd} format Error:{ex.Message}", rnd, ex.Message);
                                            }
                                        }
                                    }
                                    // Reached only when no listed format matched. If
                                    // GetFormatsAsync returns null, CanPaste keeps its previous
                                    // value.
                                    CanPaste = false;
                                }
                            }
                            clipboard = null;
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error in {proc} in UIThread", nameof(CanFilePasteUpdater));
                        CanPaste = false;

                    }
                    finally
                    {
                        _logger.LogTrace("clipboard Освободил");
                        // Resetting here, even after an exception, lets the next tick post a fresh
                        // check.
                        Interlocked.Exchange(ref _isRunning, 0);
                    }
                });



                await Task.Delay(1000);
                continue;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error in {nameof(CanFilePasteUpdater)}");
                CanPaste = false;
            }
            await Task.Delay(1000);
        }
    }


    /// <summary>
    /// Returns the text between the first and second comma, or the whole string when there is no
    /// comma. "data:image/png;base64,AAAA" gives "AAAA".
    /// </summary>
    string GetBase64DataPart(string base64String)
    {
        string[] base64Parts = base64String.Split(',');
        if (base64Parts.Length > 1)
        {
            return base64Parts[1];
        }
        return base64String;
    }


    private readonly ILogger<ClipboardService> _logger;
    private readonly IViewsService _viewsService;
    readonly Dictionary<string, FileEntry> _insideCopyFiles;
    private readonly Thread _thread;
    #endregion
}
