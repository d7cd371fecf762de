/*
 * Runs a lowest-priority background thread for each started cache folder. Once an hour, the thread
 * sums the folder's file sizes in megabytes. When the total reaches the limit, it deletes the
 * oldest files by creation time, skipping any path containing "department_files". Start and Stop
 * share a per-folder running flag with the worker, which checks the flag through IsRunning before
 * each pass and each deletion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

using Microsoft.Extensions.Logging;

/// <summary>
/// Очищает кэш.
/// </summary>
namespace IxleZo.Services.FileServices {
    internal class FileCacheCleanerService : IFileCacheCleanerService {
        /// <summary>
        /// Limit in megabytes. Every Start call overwrites it, and all worker threads read it.
        /// </summary>
        private double _cacheSize;
        private ILogger<FileCacheCleanerService> _logger;
        /// <summary>
        /// Running flag per cache folder. It is read and written only under _lock, because Start,
        /// Stop and the workers touch it from different threads.
        /// </summary>
        private Dictionary<string, bool> _threads;
        private readonly object _lock = new object();

        public FileCacheCleanerService(ILogger<FileCacheCleanerService> logger) {
            _logger = logger;
            _threads = new Dictionary<string, bool>();
        }

        public void Start(string cacheFolder, double cacheSize) {
            _cacheSize = cacheSize;
            var th = new Thread(StartFileCacheService);
            th.IsBackground = true;
            th.Priority = ThreadPriority.Lowest;

            lock (_lock) {
                if(!_threads.ContainsKey(cacheFolder)) {
                    _threads.Add(cacheFolder, true);
                } else _threads[cacheFolder] = true;
            }

            th.Start(cacheFolder);
        }

        /// <summary>
        /// Only clears the flag. A worker sleeping in its hourly wait notices the flag only after
        /// the wait ends.
        /// </summary>
        public void Stop(string cacheFolder) {
            lock (_lock) {
                if (_threads.ContainsKey(cacheFolder)) _threads[cacheFolder] = false;
            }
        }

        private bool IsRunning(string folder) {
            lock (_lock) {
                return _threads.TryGetValue(folder, out var run) && run;
            }
        }

        private void StartFileCacheService(object cacheFolder) {
            var strCacheFolder = cacheFolder.ToString();
            try {
                while (IsRunning(strCacheFolder)) {
                    try {
                        double cacheCurSize = GetTotalCacheSize(strCacheFolder);
                        if (cacheCurSize >= _cacheSize) {
                            var directory = new DirectoryInfo(strCacheFolder);
                            var deleteInfos = new List<FileInfo>();
                            // Worked example, with a 100 MB limit and 130 MB in use. The oldest
                            // file is 20 MB, which leaves 110, so it is queued. The next is 15 MB,
                            // which would leave 95, so the scan stops and only the first file is
                            // deleted.
                            foreach (FileInfo fi in directory.EnumerateFiles("*.*", SearchOption.AllDirectories).OrderBy(p => p.CreationTime).ToList()) {
                                if (!fi.FullName.Contains("department_files")) {
                                    cacheCurSize = cacheCurSize - (fi.Length / 1024d / 1024d);
                                    if (cacheCurSize >= _cacheSize) {
                                        deleteInfos.Add(fi);
                                    } else break;
                                }
                            }

                            foreach (FileInfo deleteF in deleteInfos) {
                                try {
                                    if (!IsRunning(strCacheFolder)) return;
                                    // Files marked read-only, as TaskFileCacheService does, cannot
                                    // be deleted until this flag is cleared.
                                    deleteF.IsReadOnly = false;
                                    deleteF.Delete();
                                } catch (Exception e) {
                                    _logger.LogWarning("CacheOverflowCheck Error: " + e.Message);
                                }
                            }
                        }
                    } catch (Exception e) {
                        _logger.LogWarning("CacheOverflowCheck Error: " + e.Message);
                    }
                    
                    // The first check runs right after Start; later checks come an hour apart.
                    Thread.Sleep(60 * 60 * 1000);
                }
            } finally {
                lock (_lock) {
                    // The entry is removed only when its flag is false, so a folder restarted in
                    // the meantime keeps its entry.
                    if (_threads.TryGetValue(strCacheFolder, out var run) && !run) _threads.Remove(strCacheFolder);
                }
            }
        }

        private double GetTotalCacheSize(string cacheFolderStr) {
            var filesInCache = Directory.EnumerateFiles(cacheFolderStr, "*.*", SearchOption.AllDirectories);
            return filesInCache.Sum(x => new FileInfo(x).Length) / 1024d / 1024d;
        }
    }
}
