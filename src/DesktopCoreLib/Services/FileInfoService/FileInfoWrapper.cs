/*
 * Wraps a single FileInfo behind IFileInfoWrapper. CreateFileInfo must run first, because every
 * member dereferences _fileInfo. FileExist and Length reflect whatever FileInfo has cached, so
 * call Refresh after the file changes on disk.
 */
using System.IO;

namespace DesktopCoreLib.Services.FileInfoService
{
    public class FileInfoWrapper : IFileInfoWrapper
    {
        private FileInfo _fileInfo;
        public bool FileExist => _fileInfo.Exists;
        public string FullName => _fileInfo.FullName;

        public bool IsReadOnly
        {
            get { return _fileInfo.IsReadOnly; }
            set { _fileInfo.IsReadOnly = value; }
        }

        public string Name => _fileInfo.Name;

        public long Length
        {
            get
            {
                // Returns 0 for a missing file instead of letting FileInfo.Length throw
                // FileNotFoundException.
                if (!_fileInfo.Exists) return 0;
                return _fileInfo.Length;
            }
        }

        public void CreateFileInfo(string filePath)
        {
            _fileInfo = new FileInfo(filePath);
        }

        public void Delete()
        {
            _fileInfo.Delete();
        }

        public void Refresh()
        {
            _fileInfo.Refresh();
        }
    }
}
