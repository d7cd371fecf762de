/*
 * Pairs a display title with a file type value, both fixed at construction.
 */
using CerebellumRestLib.Models.Enums;

namespace DesktopCoreLib.Models.Files
{
    public class FileTypeM
    {
        private readonly string _title;
        private readonly FileType _fileType;

        public FileTypeM(string title, FileType fileType)
        {
            _title = title;
            _fileType = fileType;
        }

        public string Title => _title;
        public FileType FileType => _fileType;
    }
}
