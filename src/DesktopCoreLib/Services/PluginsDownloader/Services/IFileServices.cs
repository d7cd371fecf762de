/*
 * Internal contract to delete all files under a path and open a file by name, returning a string.
 */
namespace DesktopCoreLib.Services.PluginsDownloader.Services
{
    interface IFileServices
    {
        void DeleteAllFiles(string path);
        string OpenFileAsync(string fileName);        
    }
}
