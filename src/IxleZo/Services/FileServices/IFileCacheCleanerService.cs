/*
 * Declares starting and stopping cache cleaning for a folder; Start also takes a size as a double.
 */
namespace IxleZo.Services.FileServices
{
    internal interface IFileCacheCleanerService
    {
        void Start(string cacheFolder, double cacheSize);
        void Stop(string cacheFolder);
    }
}
