using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;

namespace IxleZo.Tools;

/// <summary>
/// The clipboard calls of ClipboardService in the shape it was written for, over Avalonia 12's
/// data transfer API: data objects by format name, files, bitmaps and raw platform formats.
/// </summary>
public class ClipboardData
{
    /// <summary>The format name of a file list.</summary>
    public const string Files = "Files";

    private readonly List<DataTransferItem> _items = new();
    private readonly DataTransferItem _item = new();

    /// <summary>Adds a value: a list of files, a bitmap, a stream or bytes under a platform format.</summary>
    public void Set(string format, object value)
    {
        switch (value)
        {
            case IEnumerable<IStorageItem> files when format == Files:
                _items.AddRange(files.Select(DataTransferItem.CreateFile));
                break;
            case Bitmap bitmap:
                _item.SetBitmap(bitmap);
                break;
            case Stream stream:
                using (var memory = new MemoryStream())
                {
                    stream.CopyTo(memory);
                    _item.Set(DataFormat.CreateBytesPlatformFormat(format), memory.ToArray());
                }
                break;
            case byte[] bytes:
                _item.Set(DataFormat.CreateBytesPlatformFormat(format), bytes);
                break;
        }
    }

    internal DataTransfer ToDataTransfer()
    {
        var transfer = new DataTransfer();
        foreach (var item in _items)
            transfer.Add(item);
        if (_item.Formats.Any())
            transfer.Add(_item);
        return transfer;
    }
}

public static class ClipboardDataExtensions
{
    public static Task SetDataObjectAsync(this IClipboard clipboard, ClipboardData data) =>
        clipboard.SetDataAsync(data.ToDataTransfer());

    public static Task<string> GetTextAsync(this IClipboard clipboard) => clipboard.TryGetTextAsync();

    /// <summary>The files for ClipboardData.Files, else the bytes of the named platform format.</summary>
    public static async Task<object> GetDataAsync(this IClipboard clipboard, string format)
    {
        if (format == ClipboardData.Files)
            return await clipboard.TryGetFilesAsync();
        using var transfer = await clipboard.TryGetDataAsync();
        return transfer == null ? null : await transfer.TryGetValueAsync(DataFormat.CreateBytesPlatformFormat(format));
    }

    /// <summary>The names of the formats on the clipboard.</summary>
    public static async Task<string[]> GetFormatsAsync(this IClipboard clipboard) =>
        (await clipboard.GetDataFormatsAsync()).Select(w => w.Identifier).ToArray();
}
