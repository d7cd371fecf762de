/*
 * Forwards directory existence checks and directory creation straight to System.IO.Directory,
 * exposing them through the IDirectoryService interface.
 */
using System.IO;

namespace DesktopCoreLib.Services.DirectoryService
{
    public class DirectoryService : IDirectoryService
    {
        public bool Exists(string path)
        {
            return Directory.Exists(path);
        }

        public DirectoryInfo CreateDirectory(string path)
        {
            return Directory.CreateDirectory(path);
        }
    }
}
