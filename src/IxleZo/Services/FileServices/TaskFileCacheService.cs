/*
 * Keeps a per-user local cache of task attachments and dictionary images. A file is downloaded
 * from the current user's server only when no cached copy exists. Paths sit under Data/filecache
 * in the application base directory, in a folder named after the user's server Uri, and each path
 * is checked with IsInsideFolder. Task files are fetched with WebClient, which offers progress,
 * completion and cancellation hooks, and are then marked read-only. Dictionary images are fetched
 * with HttpClient and decoded into Avalonia bitmaps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using Avalonia.Media.Imaging;

using CerebellumRestLib.Models.Enums;
using CerebellumRestLib.Queries.Providers.Abstract;

using IxleZo.Services.FileServices.Models;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace IxleZo.Services.FileServices {
    internal partial class TaskFileCacheService : ITaskFileCacheService {
        /// <summary>
        /// Maps each supported attachment type to its server subfolder under department_files. Any
        /// other type makes GetPathFromType throw NotSupportedException.
        /// </summary>
        private readonly Dictionary<FileType, string> _typePathMapping = new Dictionary<FileType, string>() {
            { FileType.Photo, "photos" },
            { FileType.Document, "dif_files" },
            { FileType.Voice, "sounds" },
            { FileType.Video, "video" }
        };
        private readonly ILogger<TaskFileCacheService> _logger;
        private readonly ICurrentUserProvider _currentUserProvider;

        public TaskFileCacheService(IServiceProvider serviceProvider) {
            _serviceProvider = serviceProvider;
            _logger = serviceProvider.GetRequiredService<ILogger<TaskFileCacheService>>();
            _currentUserProvider = serviceProvider.GetRequiredService<ICurrentUserProvider>();
        }

        public string TasksCacheFolder => Path.Combine(CacheFolder, "tasks");

        public string CacheFolder {
            get {
                string currentUserUri = _currentUserProvider.GetCurrentUser().Uri.ToString();
                currentUserUri = currentUserUri.Replace("http://", "").Replace("https://", "").Replace("/", "").Replace(":", "_");
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data/filecache", currentUserUri);
            }
        }

        public string AvatarFileCacheFolder => Path.Combine(CacheFolder, "avatars");

        public string LayerObjectFileCacheFolder => Path.Combine(CacheFolder, "layerObject");

        /// <summary>
        /// Returns the path without downloading. It still creates the file's folder, because
        /// GetCacheFileInfo does so.
        /// </summary>
        public string CalcTaskFilePath(TaskFileInfoM info) {
            var cacheFile = GetCacheFileInfo(info);
            return cacheFile.FullName;
        }

        /// <summary>
        /// Returns null for an empty cached file and for any exception, including a failed download
        /// or a path outside the cache. The URL is plain concatenation, so webSubPath has to end
        /// with a slash.
        /// </summary>
        public async Task<Bitmap> GetDictionarieImage(string webSubPath, string fileName) {
            _logger.LogDebug("GetDictionarieImage " + webSubPath + " | " + fileName);
            try {
                string cacheFolder = CacheFolder;
                string localPath = Path.Combine(cacheFolder, webSubPath);
                var localFile = new FileInfo(Path.Combine(localPath, fileName));
                // Rejects webSubPath or fileName values whose .. segments resolve outside the
                // user's cache folder.
                if (!IsInsideFolder(cacheFolder, localFile.FullName))
                    throw new ArgumentException("File path is outside of the cache folder.", nameof(fileName));
                if (!Directory.Exists(localPath)) Directory.CreateDirectory(localPath);
                if (localFile.Exists) {
                    using (FileStream fs = File.OpenRead(localFile.FullName)) {
                        if(fs.Length == 0) return null;
                        return new Bitmap(fs);
                    }
                }

                string downloadURI = _currentUserProvider.GetCurrentUser().Uri + webSubPath + fileName;
                await Download(new Uri(downloadURI), localFile.FullName);
                using (FileStream downloaded = localFile.OpenRead())
                    return new Bitmap(downloaded);
            } catch(Exception) {
                return null;
            }
        }

        /// <summary>
        /// For a cached file, completedCallBack gets true at once and progressChange is never
        /// called.
        /// </summary>
        public async Task<string> GetTaskFilePath(TaskFileInfoM info, Action<double> progressChange, Action<bool> completedCallBack, CancellationToken? cancellationToken = default) {
            _logger.LogDebug("GetTaskFilePath: " + info.SystemName);
            FileInfo cacheFile = GetCacheFileInfo(info);
            string uri = GetWebUrl(info);
            if (!cacheFile.Exists) {
                await DownloadFileAsync(cacheFile.FullName, uri, progressChange, completedCallBack, cancellationToken ?? CancellationToken.None);
            } else {
                completedCallBack?.Invoke(true);
            }
            // SetReadOnly returns early when the download left no file.
            SetReadOnly(cacheFile);
            return cacheFile.FullName;
        }

        public async Task<FileStream> GetTaskFileStream(TaskFileInfoM info, Action<double> progressChange, Action<bool> completedCallBack, CancellationToken? cancellationToken = default) {
            FileInfo cacheFile = GetCacheFileInfo(info);
            // A zero-length cached file counts as missing. The FileInfo is rebuilt because the old
            // object's Exists value would still read true after the delete.
            if (cacheFile.Exists && cacheFile.Length == 0) {
                File.Delete(cacheFile.FullName);
                cacheFile = GetCacheFileInfo(info);
            }
            string uri = GetWebUrl(info);
            if (!cacheFile.Exists) {
                await DownloadFileAsync(cacheFile.FullName, uri, progressChange, completedCallBack, cancellationToken ?? CancellationToken.None);
            } else {
                completedCallBack?.Invoke(true);
            }

            SetReadOnly(cacheFile);
            // The caller owns the returned stream and must dispose it.
            return new FileStream(cacheFile.FullName, FileMode.Open, FileAccess.Read);
        }

        private async Task DownloadFileAsync(string filePath, string requestUri, Action<double> progressChange, Action<bool> completedCallBack, CancellationToken cancellationToken) {
            using (var client = new WebClient()) {
                if (progressChange != null) {
                    client.DownloadProgressChanged += (sender, e) => {
                        // Reports a fraction; for example, 512 of 2048 bytes gives 0.25.
                        progressChange?.Invoke((double)e.BytesReceived / e.TotalBytesToReceive);
                    };
                }
                {
                    client.DownloadFileCompleted += (sender, e) => {
                        completedCallBack?.Invoke(e.Error == null);
                        // A failed or cancelled download leaves no partial file behind.
                        if ((e.Error != null || e.Cancelled) && File.Exists(filePath)) {
                            try {
                                File.Delete(filePath);
                            } catch (Exception ex) {
                                _logger.LogError(ex, $"Error in {nameof(DownloadFileAsync)} on File.Delete: {Environment.NewLine}{ex.StackTrace}");
                            }
                        }
                    };
                }
                // Cancelling the token aborts the transfer. The registration is disposed after the
                // download so that a later cancel leaves the disposed client alone.
                var registration = cancellationToken.Register(() => {
                    if (cancellationToken.IsCancellationRequested) {
                        client.CancelAsync();
                    }
                });
                try {
                    await client.DownloadFileTaskAsync(requestUri, filePath);
                } finally {
                    registration.Dispose();
                }
            }
        }

        private string GetWebUrl(TaskFileInfoM taskFile) {
            // For example, a Photo named abc.jpg maps to the user Uri followed by
            // department_files/photos/abc.jpg, so the Uri must end with a slash.
            return $"{_currentUserProvider.GetCurrentUser().Uri}department_files/{GetPathFromType(taskFile.FileType)}/{taskFile.SystemName}";
        }

        private string GetPathFromType(FileType fileType) {
            if (_typePathMapping.TryGetValue(fileType, out string webPath)) {
                return webPath;
            }
            throw new NotSupportedException(fileType.ToString());
        }

        /// <summary>
        /// Refresh is needed because the download happened after this FileInfo was created.
        /// SetAttributes replaces all attributes with ReadOnly alone.
        /// </summary>
        private void SetReadOnly(FileInfo fi) {
            fi.Refresh();
            if (!fi.Exists) return;
            fi.IsReadOnly = true;
            File.SetAttributes(fi.FullName, FileAttributes.ReadOnly);
        }

        private async Task Download(Uri requestUri, string filename) {
            _logger.LogInformation($"Download: {requestUri} to {filename}");
            if (filename == null) throw new ArgumentNullException(nameof(filename));

            HttpClient client = _serviceProvider.GetRequiredService<HttpClient>();

            // EnsureSuccessStatusCode throws before the local file is opened, so an HTTP error
            // creates no file. FileMode.Create overwrites any existing file.
            using (var request = new HttpRequestMessage(HttpMethod.Get, requestUri))
            using (HttpResponseMessage response = await client.SendAsync(request))
            using (Stream contentStream = await response.EnsureSuccessStatusCode().Content.ReadAsStreamAsync())
            using (Stream stream = new FileStream(filename, FileMode.Create, FileAccess.Write, FileShare.None, 4096, true))
                await contentStream.CopyToAsync(stream);
        }

        /// <summary>
        /// Underscores in the system name become folder separators, so a_b_c.jpg maps to
        /// tasks\a\b\c.jpg. The result must stay under the tasks folder, and a missing parent
        /// folder is created.
        /// </summary>
        private FileInfo GetCacheFileInfo(TaskFileInfoM info) {
            var convertToPath = info.SystemName.Replace("_", @"\");
            string tasksCacheFolder = TasksCacheFolder;
            var fileInfo = new FileInfo(Path.Combine(tasksCacheFolder, convertToPath));
            if (!IsInsideFolder(tasksCacheFolder, fileInfo.FullName))
                throw new ArgumentException("File path is outside of the cache folder.", nameof(info));
            if (fileInfo?.Directory != null && !fileInfo.Directory.Exists)
                fileInfo.Directory.Create();
            return fileInfo;
        }

        /// <summary>
        /// The trailing separator makes a sibling such as tasks2 fail the prefix test for tasks.
        /// Case is ignored.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path) {
            string basePath = Path.GetFullPath(baseFolder);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                basePath += Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }
    }
}
