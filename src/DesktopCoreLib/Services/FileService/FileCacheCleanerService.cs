/*
 * Keeps disk cache folders under a size limit and deletes a layer's cached tiles on request. Start
 * records a running flag for a folder in a shared, locked dictionary and launches a low-priority
 * background thread. Once an hour, that thread deletes the oldest files until the total drops
 * below the folder's limit. Stop clears the flag, and the thread checks it before each pass and
 * before each deletion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Extensions.Logging;

namespace DesktopCoreLib.Services.FileService
{
    public class FileCacheCleanerService : IFileCacheCleanerService
    {
        private readonly ILogger<FileCacheCleanerService> _logger;
        /// <summary>
        /// Maps each cache folder to whether its cleaner thread should keep running; Start, Stop
        /// and the worker threads all use it from different threads, so every access takes a lock
        /// on it.
        /// </summary>
        private readonly Dictionary<string, bool> _threads;
        private double _cacheSize;
        /// <summary>
        /// ThreadStatic gives each cleaner thread its own copy, set inside the thread, so each
        /// folder keeps the megabyte limit passed to its own Start call.
        /// </summary>
        [ThreadStatic] private static double _threadCacheSize;
        private readonly string _mapLayersCacheFolder;

        public FileCacheCleanerService(ILogger<FileCacheCleanerService> logger, string mapLayersCacheFolder)
        {
            _logger = logger;
            _mapLayersCacheFolder = mapLayersCacheFolder;


            _threads = new Dictionary<string, bool>();
        }

        /// <summary>
        /// Deletes only top-level files in the map layer cache folder, or in tempCacheFolder
        /// beneath it, whose names start with the layer name with colons turned into underscores;
        /// for example, "ws:roads" matches "ws_roads*".
        /// </summary>
        public void ClearLayerCacheTiles(string layerName, string tempCacheFolder = null)
        {
            var mapLayersCacheFolder = _mapLayersCacheFolder;
            if (!String.IsNullOrWhiteSpace(tempCacheFolder))
            {
                mapLayersCacheFolder = $"{_mapLayersCacheFolder}/{tempCacheFolder}";
            }

            if (Directory.Exists(mapLayersCacheFolder))
            {
                var cachePrefix = $"{layerName.Replace(":", "_")}*";
                var d = new DirectoryInfo(mapLayersCacheFolder);

                foreach (var file in d.EnumerateFiles(cachePrefix))
                {
                    file.Delete();
                }
            }
        }

        public void Start(string cacheFolder, double cacheSize)
        {
            _logger.LogInformation($"Start: {cacheFolder} {cacheSize}");
            _cacheSize = cacheSize;
            var th = new Thread(o =>
            {
                _threadCacheSize = cacheSize;
                StartFileCacheService(o);
            });
            th.IsBackground = true;
            th.Priority = ThreadPriority.Lowest;
            // The flag is set before the thread starts so its first IsRunning check sees true, and
            // a Start after Stop sets an existing entry back to true.
            lock (_threads)
            {
                if (!_threads.ContainsKey(cacheFolder))
                {
                    _threads.Add(cacheFolder, true);
                }
                else
                {
                    _threads[cacheFolder] = true;
                }
            }

            th.Start(cacheFolder);
        }

        public void Stop(string cacheFolder)
        {
            _logger.LogInformation($"Stop: {cacheFolder}");
            lock (_threads)
            {
                if (_threads.ContainsKey(cacheFolder))
                {
                    _threads[cacheFolder] = false;
                }
            }
        }

        private void StartFileCacheService(object cacheFolder)
        {
            var cacheFolderStr = cacheFolder.ToString();
            try
            {
                // Each thread first removes the layerdata folder under the map layers cache folder
                // with its contents, ignoring any failure.
                var layerDataFolder = _mapLayersCacheFolder + "/layerdata";

                if (Directory.Exists(layerDataFolder))
                {
                    try
                    {
                        Directory.Delete(layerDataFolder, true);
                    }
                    catch
                    {
                    }
                }

                while (IsRunning(cacheFolderStr))
                {
                    try
                    {
                        var cacheSizeMBytes = GetTotalCacheSize(cacheFolderStr);

                        // For a 100 MB limit with 130 MB cached, oldest files of 20, 5 and 10 MB
                        // bring the count to 110, 105, then 95, so those three files are deleted.
                        if (cacheSizeMBytes >= _threadCacheSize)
                        {
                            var d = new DirectoryInfo(cacheFolderStr);
                            var filesList = new List<FileInfo>();
                            // Files are taken oldest creation time first across all subfolders,
                            // and any file whose path contains department_files is neither counted
                            // nor deleted.
                            foreach (var file in d.EnumerateFiles("*.*", SearchOption.AllDirectories)
                                .OrderBy(p => p.CreationTime).ToList())
                            {
                                if (file.FullName.Contains("department_files"))
                                {
                                    continue;
                                }

                                // The file that brings the total below the limit is also added, so
                                // the total ends below the limit.
                                cacheSizeMBytes -= file.Length / 1024.0 / 1024.0;
                                filesList.Add(file);
                                if (cacheSizeMBytes < _threadCacheSize)
                                {
                                    break;
                                }
                            }

                            foreach (var file in filesList)
                            {
                                try
                                {
                                    // The flag is read again before each deletion so that Stop
                                    // takes effect here.
                                    if (!IsRunning(cacheFolderStr))
                                    {
                                        return;
                                    }

                                    // Read-only is cleared so Delete can remove such files; a
                                    // failure on one file is logged and the remaining files are
                                    // still tried.
                                    file.IsReadOnly = false;
                                    file.Delete();
                                }
                                catch (Exception e)
                                {
                                    _logger.LogWarning($"CacheOverflowCheck Error: {e.Message}");
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.LogWarning($"CacheOverflowCheck Error: {e.Message}");
                    }


                    // One-hour pause between passes, so a Stop is only noticed when the sleep ends
                    // or before a deletion.
                    Thread.Sleep(3600000);
                }
            }
            finally
            {
                lock (_threads)
                {
                    // The entry is removed only while its flag is false, so a Start for the same
                    // folder made in the meantime keeps its entry.
                    if (_threads.TryGetValue(cacheFolderStr, out var running) && !running)
                    {
                        _threads.Remove(cacheFolderStr);
                    }
                }
            }
        }

        private bool IsRunning(string cacheFolderStr)
        {
            lock (_threads)
            {
                return _threads.TryGetValue(cacheFolderStr, out var running) && running;
            }
        }

        private double GetTotalCacheSize(string cacheFolderStr)
        {
            // Divides the byte total by 1024 twice in integer arithmetic, so the size is whole
            // megabytes rounded down; for example, 1,572,864 bytes gives 1.
            return Directory.EnumerateFiles(cacheFolderStr, "*.*", SearchOption.AllDirectories)
                .Sum(x => new FileInfo(x).Length) / 1024 / 1024;
        }
    }
}
