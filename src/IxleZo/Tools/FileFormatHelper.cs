/*
 * Classifies a file by the end of its name into one of two file-type enums, one for each REST
 * library. Each constructor registers the image, video and audio suffix lists under their type.
 * GetType returns the first type whose list holds a suffix of the given string, and falls back to
 * Other or Unknown.
 */
using System.Collections.Generic;
using System.Linq;
using ActiveMapLayersRestAPI.Models.Rest;
using CerebellumRestLib.Models.Enums;

namespace IxleZo.Tools {
    class FileFormatHelper {

        /// <summary>
        /// Holds one suffix array per file type. Registering the same type again replaces its
        /// array.
        /// </summary>
        readonly Dictionary<CerebellumRestLib.Models.Enums.FileType, string[]> _typeExtensions = new Dictionary<CerebellumRestLib.Models.Enums.FileType, string[]>();
        readonly string[] _imageExts = { "jpg", "jpeg", "png" };
        readonly string[] _videoExts = { "3gp", "mp4", "flv", "avi", "mov" };
        readonly string[] _audioExts = { "mp3", "wma", "aac", "wav" };

        public FileFormatHelper() {
            RegisterExtensions(_imageExts, CerebellumRestLib.Models.Enums.FileType.Image);
            RegisterExtensions(_videoExts, CerebellumRestLib.Models.Enums.FileType.Video);
            RegisterExtensions(_audioExts, CerebellumRestLib.Models.Enums.FileType.Record);
        }

        public CerebellumRestLib.Models.Enums.FileType GetType(string extension) {
            foreach (KeyValuePair<CerebellumRestLib.Models.Enums.FileType, string[]> typeWithExtensions in _typeExtensions) {
                // Matching uses EndsWith, so a full file name works as well as a bare extension:
                // "clip.mp4" and "mp4" both give Video. The check is case-sensitive, so
                // "PHOTO.JPG" matches no list.
                if (typeWithExtensions.Value.Any(extension.EndsWith)) {
                    return typeWithExtensions.Key;
                }
            }

            // Any string with no listed suffix ends here, for example "doc.pdf".
            return CerebellumRestLib.Models.Enums.FileType.Other;
        }

        private void RegisterExtensions(string[] extensions, CerebellumRestLib.Models.Enums.FileType forType) {
            _typeExtensions[forType] = extensions;
        }
    }

    /// <summary>
    /// Uses the same suffix lists and matching as FileFormatHelper, mapped to the layers API enum,
    /// whose fallback is Unknown.
    /// </summary>
    class MapSurferFileFormatHelper {

        readonly Dictionary<ActiveMapLayersRestAPI.Models.Rest.FileType, string[]> _typeExtensions = new Dictionary<ActiveMapLayersRestAPI.Models.Rest.FileType, string[]>();
        readonly string[] _imageExts = { "jpg", "jpeg", "png" };
        readonly string[] _videoExts = { "3gp", "mp4", "flv", "avi", "mov" };
        readonly string[] _audioExts = { "mp3", "wma", "aac", "wav" };

        public MapSurferFileFormatHelper() {
            RegisterExtensions(_imageExts, ActiveMapLayersRestAPI.Models.Rest.FileType.Image);
            RegisterExtensions(_videoExts, ActiveMapLayersRestAPI.Models.Rest.FileType.Video);
            RegisterExtensions(_audioExts, ActiveMapLayersRestAPI.Models.Rest.FileType.Record);
        }

        public ActiveMapLayersRestAPI.Models.Rest.FileType GetType(string extension) {
            foreach (KeyValuePair<ActiveMapLayersRestAPI.Models.Rest.FileType, string[]> typeWithExtensions in _typeExtensions) {
                if (typeWithExtensions.Value.Any(extension.EndsWith)) {
                    return typeWithExtensions.Key;
                }
            }

            return ActiveMapLayersRestAPI.Models.Rest.FileType.Unknown;
        }

        private void RegisterExtensions(string[] extensions, ActiveMapLayersRestAPI.Models.Rest.FileType forType) {
            _typeExtensions[forType] = extensions;
        }
    }
}
