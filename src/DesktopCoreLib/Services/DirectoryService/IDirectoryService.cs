using System.IO;

namespace DesktopCoreLib.Services.DirectoryService
{
    public interface IDirectoryService
    {
        /// <summary>
        /// Determines whether the given path refers to an existing directory on disk.
        /// </summary>
        /// <param name="path">The path to test.</param>
        /// <returns><c>True</c> if the path refers to an existing directory; <c>False</c> if the directory does not exist or an error occurs when trying to determine if the specified directory exists.</returns>
        bool Exists(string path);
        /// <summary>
        /// Returns the DirectoryInfo for the directory, so callers need not build one from the
        /// path.
        /// </summary>
        DirectoryInfo CreateDirectory(string path);
    }
}
