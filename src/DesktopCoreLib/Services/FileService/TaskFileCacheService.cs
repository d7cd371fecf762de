/*
 * Keeps a per-user local copy of task files and dictionary images, and fetches them from the
 * current user's server only when the copy is missing. Every path is rebuilt on each access from
 * the current user's URI, so a different user gets a different cache root. Task files go through
 * GetCacheFileInfo, which maps SystemName to a path under TasksCacheFolder and rejects names that
 * escape it, and then through DownloadFileAsync, a WebClient download with progress, completion
 * and cancellation. Dictionary images are fetched by Download through the injected HttpClient.
 * Callers get back a path or an open read stream, and they own any stream returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using CerebellumRestLib.Models.Enums;
using CerebellumRestLib.Queries.Providers.Abstract;
using DesktopCoreLib.Services.FileService.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace DesktopCoreLib.Services.FileService
{
    public class TaskFileCacheService : ITaskFileCacheService
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly ILogger<TaskFileCacheService> _logger;
        private readonly ICurrentUserProvider _currentUserProvider;
        private readonly string _initDir;

        public TaskFileCacheService(IServiceProvider serviceProvider, string initDir)
        {
            _serviceProvider = serviceProvider;
            _logger = _serviceProvider.GetRequiredService<ILogger<TaskFileCacheService>>();
            _currentUserProvider = _serviceProvider.GetRequiredService<ICurrentUserProvider>();
            _initDir = initDir;
        }

        public string TasksCacheFolder => Path.Combine(CacheFolder, "tasks");

        /// <summary>
        /// Builds the per-user folder name from the current user's URI: the scheme prefix and every
        /// slash are removed and colons become underscores, so an authority host:8443 with path
        /// /api/ gives host_8443api. It is recomputed on every read, and every other cache folder
        /// is built on top of it.
        /// </summary>
        public string CacheFolder
        {
            get
            {
                string userFolderName = _currentUserProvider.GetCurrentUser().Uri.ToString()
                    .Replace("http://", "")
                    .Replace("https://", "")
                    .Replace("/", "")
                    .Replace(":", "_");
                return Path.Combine(GlobalCacheFolder, userFolderName);
            }
        }

        public string AvatarFileCacheFolder => Path.Combine(CacheFolder, "avatars");
        public string LayerObjectFileCacheFolder => Path.Combine(CacheFolder, "layerObject");
        /// <summary>
        /// With _initDir set to data, the root is &lt;base&gt;/data/filecache; a null or whitespace
        /// _initDir gives &lt;base&gt;/filecache.
        /// </summary>
        public string GlobalCacheFolder => Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            (!String.IsNullOrWhiteSpace(_initDir) ? _initDir + "/" : "") + "filecache");

        /// <summary>
        /// Maps each file type to a server subfolder that is used only in the download URL; the
        /// local layout ignores the type. A type with no entry makes GetPathFromType throw
        /// NotSupportedException.
        /// </summary>
        private readonly Dictionary<FileType, string> _typePathMapping = new Dictionary<FileType, string>
        {
            {FileType.Image, "photos"},
            {FileType.Other, "dif_files"},
            {FileType.Sound, "sounds"},
            {FileType.Video, "video"}
        };

        /// <summary>
        /// Resolves the cache path without downloading anything. Like every GetCacheFileInfo call,
        /// it also creates the parent directory and throws ArgumentException for a SystemName that
        /// leads outside the tasks folder.
        /// </summary>
        public string CalcTaskFilePath(TaskFileInfoM info)
        {
            return GetCacheFileInfo(info).FullName;
        }

        /// <summary>
        /// Every failure ends in null rather than an exception, including a path outside
        /// CacheFolder, a failed download or an I/O error.
        /// </summary>
        public async Task<FileStream> GetDictionarieImage(string webSubPath, string fileName)
        {
            _logger.LogDebug("GetDictionarieImage " + webSubPath + " | " +  fileName);
            try
            {
                var localPath = Path.Combine(CacheFolder, webSubPath);
                var localFile = new FileInfo(Path.Combine(localPath, fileName));

                // The check runs before any directory is created, so a webSubPath or fileName
                // containing .. cannot make the method write outside the user's cache.
                if (!IsInsideFolder(CacheFolder, localFile.FullName))
                    return null;

                if (!Directory.Exists(localPath))
                    Directory.CreateDirectory(localPath);

                if (localFile.Exists)
                {
                    var cachedImage = File.OpenRead(localFile.FullName);
                    // A zero-length cached file is treated as unusable and yields null; the file
                    // is left in place.
                    if (cachedImage.Length == 0)
                    {
                        cachedImage.Dispose();
                        return null;
                    }
                    return cachedImage;
                }

                // The URL is plain concatenation with no separators added, so both the user URI
                // and webSubPath must end with a slash, as in base + img/ + a.png.
                var requestUri = $"{_currentUserProvider.GetCurrentUser().Uri}{webSubPath}{fileName}";

                await Download(new Uri(requestUri), localFile.FullName);

                return localFile.OpenRead();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// When the file is already cached, the completion callback fires with true at once and no
        /// progress is reported; otherwise the download drives both callbacks. A failed download
        /// throws from the await instead of returning a path.
        /// </summary>
        public async Task<string> GetTaskFilePath(
            TaskFileInfoM info,
            Action<double> progressChange,
            Action<bool> completedCallBack,
            CancellationToken? cancellationToken = default)
        {
            _logger.LogDebug("GetTaskFilePath: " + info.SystemName);

            FileInfo fileInfo = GetCacheFileInfo(info);
            var url = GetWebUrl(info);

            if (!fileInfo.Exists)
            {
                await DownloadFileAsync(fileInfo.FullName, url, progressChange, completedCallBack, cancellationToken ?? CancellationToken.None);
            }
            else
                completedCallBack?.Invoke(true);

            fileInfo.Refresh();
            SetReadOnly(fileInfo);
            return fileInfo.FullName;
        }

        public async Task<FileStream> GetTaskFileStream(
            TaskFileInfoM info,
            Action<double> progressChange,
            Action<bool> completedCallBack,
            CancellationToken? cancellationToken = default)
        {
            FileInfo fileInfo = GetCacheFileInfo(info);

            if (fileInfo.Exists && fileInfo.Length == 0)
            {
                // Cторонний процесс успел создать файл в кэше, но т.к не было закачки, то в файле еще 0 байт информации.
                // Тут запустим закачку которая тоже создает файл (и после закачку в фоне, второй файл уже будет скачиваться,
                // не спрашивая нас ни о чем.
                File.Delete(fileInfo.FullName);
                // A fresh FileInfo is needed because FileInfo caches Exists and Length from its
                // first read, and the old instance would still report the deleted file.
                fileInfo = GetCacheFileInfo(info);
            }

            var url = GetWebUrl(info);

            if (!fileInfo.Exists)
            {
                await DownloadFileAsync(fileInfo.FullName, url, progressChange, completedCallBack, cancellationToken ?? CancellationToken.None);
            }
            else
                completedCallBack?.Invoke(true);

            fileInfo.Refresh();
            SetReadOnly(fileInfo);

            // The stream is opened read-only and the caller must dispose it; until then, other
            // handles cannot write to or delete the cached file.
            return new FileStream(fileInfo.FullName, FileMode.Open, FileAccess.Read);
        }

        /// <summary>
        /// Uses a new WebClient for each download and attaches handlers only for the callbacks that
        /// are given, so with both callbacks null only cancellation and the awaited task report the
        /// outcome.
        /// </summary>
        private async Task DownloadFileAsync(
            string filePath,
            string requestUri,
            Action<double> progressChange,
            Action<bool> completedCallBack,
            CancellationToken cancellationToken = default)
        {
            using (var client = new WebClient())
            {
                if (progressChange != null)
                {
                    client.DownloadProgressChanged += (sender, e) =>
                    {
                        // Reports the fraction completed; for example, 512 of 2048 bytes gives
                        // 0.25.
                        progressChange?.Invoke((double)e.BytesReceived / e.TotalBytesToReceive);
                    };
                }

                if (completedCallBack != null)
                {
                    client.DownloadFileCompleted += (sender, e) =>
                    {
                        completedCallBack?.Invoke(e.Error == null);
                        // Both public methods treat an existing file as a complete cache hit, so
                        // removing the partial file on error lets the next call download it again.
                        // Without a completion callback, the same cleanup runs where the download is awaited.
                        if (e.Error != null && File.Exists(filePath))
                        {
                            try
                            {
                                File.Delete(filePath);
                            }
                            catch (Exception ex)
                            {
                                _logger.LogError(ex,
                                    "Error in DownloadFileAsync on File.Delete: " + Environment.NewLine + ex.StackTrace);
                            }
                        }
                    };
                }

                // The registration is disposed as soon as the download ends, so a later
                // cancellation cannot reach the disposed client.
                using (cancellationToken.Register(() =>
                {
                    if (cancellationToken.IsCancellationRequested)
                        client.CancelAsync();
                }))
                {
                    try
                    {
                        await client.DownloadFileTaskAsync(requestUri, filePath);
                    }
                    catch
                    {
                        try
                        {
                            if (File.Exists(filePath))
                                File.Delete(filePath);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex,
                                "Error in DownloadFileAsync on File.Delete: " + Environment.NewLine + ex.StackTrace);
                        }
                        throw;
                    }
                }
            }
        }

        private string GetWebUrl(TaskFileInfoM taskFile)
        {
            // For example, FileType.Image with SystemName a_b.jpg gives <user
            // URI>department_files/photos/a_b.jpg. The server name keeps its underscores, while
            // the local path splits on them.
            return
                $"{_currentUserProvider.GetCurrentUser().Uri}department_files/{GetPathFromType(taskFile.FileType)}/{taskFile.SystemName}";
        }

        private string GetPathFromType(FileType fileType)
        {
            if (_typePathMapping.TryGetValue(fileType, out var path))
                return path;
            throw new NotSupportedException(fileType.ToString());
        }

        /// <summary>
        /// Replaces all attributes with ReadOnly alone, through both the FileInfo and
        /// File.SetAttributes. It does nothing when fi reports the file as missing.
        /// </summary>
        private void SetReadOnly(FileInfo fi)
        {
            if (!fi.Exists) return;

            fi.IsReadOnly = true;
            File.SetAttributes(fi.FullName, FileAttributes.ReadOnly);
        }

        /// <summary>
        /// Downloads with the HttpClient taken from the service provider. EnsureSuccessStatusCode
        /// throws on a non-success status before the target file is opened, so no file is created
        /// in that case. FileMode.Create overwrites any existing file.
        /// </summary>
        private async Task Download(Uri requestUri, string filename)
        {
            _logger.LogInformation($"Download: {requestUri} to {filename}");

            if (filename == null)
                throw new ArgumentNullException(nameof(filename));

            var client = _serviceProvider.GetRequiredService<HttpClient>();

            using (var request = new HttpRequestMessage(HttpMethod.Get, requestUri))
            {
                var contentResponse = await client.SendAsync(request);

                contentResponse.EnsureSuccessStatusCode();
                using (var contentStream = await contentResponse.Content.ReadAsStreamAsync())
                {
                    try
                    {
                        using (var stream = new FileStream(filename, FileMode.Create, FileAccess.Write, FileShare.None,
                            4096, true))
                        {
                            await contentStream.CopyToAsync(stream);
                        }
                    }
                    catch
                    {
                        if (File.Exists(filename))
                            File.Delete(filename);
                        throw;
                    }
                }
            }
        }

        private FileInfo GetCacheFileInfo(TaskFileInfoM info)
        {
            // Every underscore becomes a directory level; for example, 12_34_photo.jpg maps to
            // tasks/12/34/photo.jpg under the user's cache.
            var relativePath = info.SystemName.Replace("_", "/");
            var tasksCacheFolder = TasksCacheFolder;
            FileInfo fi = new FileInfo(Path.Combine(tasksCacheFolder, relativePath));

            // The name is rejected before its parent directory is created, so a name such as
            // .._.._x, which becomes ../../x, cannot create folders outside the tasks cache.
            if (!IsInsideFolder(tasksCacheFolder, fi.FullName))
                throw new ArgumentException("Invalid file name: " + info.SystemName, nameof(info));

            // ReSharper disable once PossibleNullReferenceException
            if (fi?.Directory != null && !fi.Directory.Exists)
                fi.Directory.Create();

            return fi;
        }

        /// <summary>
        /// Normalises both paths and appends a separator to the root, so a sibling such as tasks2
        /// does not count as inside tasks. The folder itself, with no name after it, also fails the
        /// check, and the comparison ignores case.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            var root = Path.GetFullPath(folder)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
    }
}
