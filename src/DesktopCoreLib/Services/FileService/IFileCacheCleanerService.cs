/*
 * Starts or stops cache cleanup for a cache folder with a size value, or clears one layer's cached
 * tiles.
 */
namespace DesktopCoreLib.Services.FileService
{
    public interface IFileCacheCleanerService
    {
        void ClearLayerCacheTiles(string layerName, string tempCacheFolder = null);

        void Start(string cacheFolder, double cacheSize);

        void Stop(string cacheFolder);
    }
}
