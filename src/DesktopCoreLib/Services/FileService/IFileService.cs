/*
 * Wraps basic file system calls behind an interface: set attributes, copy with an overwrite flag,
 * check existence, delete, and write a byte array.
 */
using System.IO;

namespace DesktopCoreLib.Services.FileService
{
    public interface IFileService
    {
        void SetAttributes(string path, FileAttributes fileAttributes);

        void Copy(string sourceFileName, string destFileName, bool overwrite);

        bool Exists(string path);

        void Delete(string path);

        void WriteAllBytes(string path, byte[] bytes);
    }
}
