/*
 * Maps a file extension or file name to an image, video or sound FileType using fixed extension
 * lists. The lists are registered once in the static constructor. Anything unmatched is
 * FileType.Unknow.
 */
using ActiveMapLayersRestAPI.Models.Rest;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DesktopCoreLib.Helpers
{
    public static class MapSurferFileFormatHelper
    {
        static string[] _imageExts = new string[] { "jpg", "jpeg", "png" };
        static string[] _videoExts = new string[] { "3gp", "mp4", "flv", "avi", "mov" };
        static string[] _audioExts = new string[] { "mp3", "wma", "aac", "wav" };

        static Dictionary<FileType, string[]> _typeExtensions = new Dictionary<FileType, string[]>();

        static MapSurferFileFormatHelper()
        {
            RegisterExtensions(_imageExts, FileType.Image);
            RegisterExtensions(_videoExts, FileType.Video);
            RegisterExtensions(_audioExts, FileType.Sound);
        }

        public static FileType GetType(string extension)
        {
            foreach (var kvp in _typeExtensions)
            {
                // Matching is a case-insensitive suffix test, so "clip.MP4" and "mp4" both give
                // Video. Because no dot is required, "navi" also counts as Video. A null argument
                // throws.
                if (kvp.Value.Any(ext => extension.EndsWith(ext, StringComparison.OrdinalIgnoreCase)))
                {
                    return kvp.Key;
                }
            }
            return FileType.Unknow;
        }

        static void RegisterExtensions(string[] extensions, FileType forType)
        {
            // The indexer replaces any earlier list for the same type instead of throwing.
            _typeExtensions[forType] = extensions;
        }
    }
}
