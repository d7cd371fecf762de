/*
 * Wraps the static System.IO.File calls for copying, setting attributes, checking existence,
 * deleting and writing bytes behind an instance interface, passing every argument through
 * unchanged.
 */
using System.IO;

namespace DesktopCoreLib.Services.FileService
{
    public class FileService : IFileService
    {
        public void Copy(string sourceFileName, string destFileName, bool overwrite)
        {
            File.Copy(sourceFileName, destFileName, overwrite);
        }

        public void SetAttributes(string path, System.IO.FileAttributes fileAttributes)
        {
            File.SetAttributes(path, fileAttributes);
        }

        public bool Exists(string path)
        {
            return File.Exists(path);
        }

        public void Delete(string path)
        {
            File.Delete(path);
        }

        public void WriteAllBytes(string path, byte[] bytes)
        {
            File.WriteAllBytes(path, bytes);
        }
    }
}
