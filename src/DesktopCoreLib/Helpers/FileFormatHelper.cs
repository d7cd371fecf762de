/*
 * Maps a file name or extension to a file type by a case-insensitive suffix match against fixed
 * image, video and audio extension lists, which the static constructor registers once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CerebellumRestLib.Models.Enums;

namespace DesktopCoreLib.Helpers
{
    public static class FileFormatHelper
    {
        private static string[] _imageExts = new[] {"jpg", "jpeg", "png"};
        private static string[] _videoExts = new[] {"3gp", "mp4", "flv", "avi", "mov"};
        private static string[] _audioExts = new[] {"mp3", "wma", "aac", "wav"};

        private static Dictionary<FileType, string[]> _typeExtensions = new Dictionary<FileType, string[]>();

        static FileFormatHelper()
        {
            RegisterExtensions(_imageExts, FileType.Image);
            RegisterExtensions(_videoExts, FileType.Video);
            RegisterExtensions(_audioExts, FileType.Audio);
        }

        /// <summary>
        /// Returns the first type with a matching suffix, so 'Clip.MP4' gives Video and 'notes.txt'
        /// falls back to Any; the suffix does not have to follow a dot.
        /// </summary>
        public static FileType GetType(string extension)
        {
            foreach (var pair in _typeExtensions)
            {
                if (pair.Value.Any(ext => extension.EndsWith(ext, StringComparison.OrdinalIgnoreCase)))
                {
                    return pair.Key;
                }
            }

            return FileType.Any;
        }

        private static void RegisterExtensions(string[] extensions, FileType forType)
        {
            // Registering the same type again replaces its list instead of merging the two.
            _typeExtensions[forType] = extensions;
        }
    }
}
