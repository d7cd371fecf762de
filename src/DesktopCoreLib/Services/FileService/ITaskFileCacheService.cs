/*
 * Resolves cached files for tasks and dictionary images and returns either a local path or an open
 * FileStream. It also exposes the cache folder locations.
 */
using System;
using DesktopCoreLib.Services.FileService.Models;
using System.Threading.Tasks;
using System.IO;
using System.Threading;

namespace DesktopCoreLib.Services.FileService
{
    public interface ITaskFileCacheService
    {
        Task<FileStream> GetDictionarieImage(string webSubPath, string fileName);

        /// <summary>
        /// Progress is reported through progressChange and completion through completedCallBack
        /// with a bool. cancellationToken is optional and defaults to null, not
        /// CancellationToken.None.
        /// </summary>
        Task<string> GetTaskFilePath(TaskFileInfoM info, Action<double> progressChange, Action<bool> completedCallBack, CancellationToken? cancellationToken = null);

        Task<FileStream> GetTaskFileStream(TaskFileInfoM info, Action<double> progressChange, Action<bool> completedCallBack, CancellationToken? cancellationToken = null);
        /// <summary>
        /// The synchronous counterpart: it returns a path string for the TaskFileInfoM without any
        /// Task.
        /// </summary>
        string CalcTaskFilePath(TaskFileInfoM info);

        string CacheFolder { get; }
        string TasksCacheFolder { get; }
        string AvatarFileCacheFolder { get; }
        string LayerObjectFileCacheFolder { get; }
        string GlobalCacheFolder { get; }
    }
}
