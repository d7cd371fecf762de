/*
 * Expands a mix of file and directory paths into a flat list of files, and rewinds streams so they
 * can be reused in a call chain.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace IxleZo.Tools;

/// <summary>
/// помощники работы с вводом / выводом
/// </summary>
static class IoHelpers
{

    /// <summary>
    /// Рекурсивно получаем список файлов
    /// </summary>
    /// <param name="list"></param>
    /// <returns></returns>
    public static List<string> GetAllFilesRecursively(IEnumerable<string> list)
    {
        var items = list as string[] ?? list.ToArray();

        var result = new List<string>();

        // Existing files come first, in input order. Paths that are neither a file nor a directory
        // are dropped, and duplicates are kept.
        result.AddRange(items.Where(File.Exists));

        foreach (var dir in items.Where(Directory.Exists))
        {
            result.AddRange(Directory.GetFiles(dir));
            // Each directory adds its own files before those of its subdirectories, which are
            // collected by recursing on them.
            result.AddRange(GetAllFilesRecursively(Directory.GetDirectories(dir)));
        }

        return result;
    }

    /// <summary>
    /// Возвращает начальную позицию потока
    /// </summary>
    /// <param name="stream"></param>
    /// <returns></returns>
    public static Stream ResetPosition(this Stream stream)
    {
        stream.Position = 0;
        return stream;
    }
}
