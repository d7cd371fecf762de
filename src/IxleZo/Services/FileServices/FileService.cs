/*
 * Forwards file copy, attribute setting, existence checks, deletion and byte writing straight to
 * System.IO.File. Callers can therefore depend on IFileService instead of the static calls.
 */
using System.IO;

namespace IxleZo.Services.FileServices {
    internal class FileService : IFileService {
        public void Copy(string sourceFileName, string destFileName, bool overwrite) => File.Copy(sourceFileName, destFileName, overwrite);
        public void SetAttributes(string path, FileAttributes fileAttributes) => File.SetAttributes(path, fileAttributes);
        public bool Exists(string path) => File.Exists(path);
        public void Delete(string path) => File.Delete(path);
        public void WriteAllBytes(string path, byte[] bytes) => File.WriteAllBytes(path, bytes);
    }
}
