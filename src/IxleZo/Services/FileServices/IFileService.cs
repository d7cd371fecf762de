/*
 * Declares file system calls behind an interface: setting attributes, copying with an overwrite
 * flag, checking existence, deleting, and writing a byte array to a path.
 */
namespace IxleZo.Services.FileServices
{
    internal interface IFileService
    {
        void SetAttributes(string path, System.IO.FileAttributes fileAttributes);
        void Copy(string sourceFileName, string destFileName, bool overwrite);
        bool Exists(string path);
        void Delete(string path);
        void WriteAllBytes(string path, byte[] bytes);
    }
}
