/*
 * Turns a layer object's file records into view models and keeps their contents in a cache folder
 * split by layer id and object id. DownloadLayerObjectFiles hands each record to
 * GetLayerItemFileM, which picks the model type from the file type's name. It then builds the
 * cache path and may call DownloadFileInCache. That method creates the folder and calls the
 * model-based DownloadFile, which calls the url-based overload. HTML pages get neither a cache
 * path nor a download.
 */
using ActiveMapLayersRestAPI.Models.Rest;
using ActiveMapLayersRestAPI.Services.Abstract;
using IxleZo.LayersDataEdit.Abstract;
using IxleZo.LayersDataEdit.Models;
using DesktopCoreLib.Domain.Layers.Models;
using DesktopCoreLib.Services.FileService;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace IxleZo.LayersDataEdit.ViewModels
{
    
    /// <summary>
    /// Builds view models for files attached to a layer object and keeps their contents under a
    /// per-layer, per-object cache folder; cache download errors are logged, not thrown.
    /// </summary>
    class LayerObjectFilesService : ILayerObjectFilesService
    {
        private readonly ILogger<LayerObjectFilesService> _logger;
        private readonly IServiceObjectFileService _serviceObjectFileService;
        private readonly string _layerObjectFileCacheFolder;
        public LayerObjectFilesService(
            ILogger<LayerObjectFilesService> logger,
            IServiceObjectFileService serviceObjectFileService,
            ITaskFileCacheService fileCacheService
        )
        {
            _logger = logger;
            _serviceObjectFileService = serviceObjectFileService;
            // The folder is read once here and reused for every cache path this instance builds.
            _layerObjectFileCacheFolder = fileCacheService.LayerObjectFileCacheFolder;
        }

        /// <summary>
        /// Files are awaited one at a time, so output order matches input order and an empty input
        /// gives an empty list. A failed download is logged inside DownloadFile and does not stop
        /// the loop, but a folder-creation error does.
        /// </summary>
        public async Task<IEnumerable<LayerItemFileM>> DownloadLayerObjectFiles(IEnumerable<LayerObjectFile> files, int layerId, int layerObjectId, bool needDownloadFile = false)
        {
            List<LayerItemFileM> downloadFiles = new List<LayerItemFileM>();
            foreach (var file in files)
            {
                var layerObjectFile = await GetLayerItemFileM(file, layerId, layerObjectId, needDownloadFile);
                downloadFiles.Add(layerObjectFile);
            }
            return downloadFiles;
        }

        public async Task DownloadFileInCache(string fileName, LayerItemFileM layerObjectFile)
        {
            // For a path like cache\5\12\7-plan.jpg this yields cache\5\12, and CreateDirectory
            // also creates any missing parent folders.
            string directory = Path.GetDirectoryName(fileName);
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            await DownloadFile(fileName, layerObjectFile);
        }

        public async Task DownloadFile(string fileName, string url)
        {
            try
            {
                using var downloadStream = await _serviceObjectFileService.DownloadFile(url);
                // FileMode.Create overwrites any file already at that path.
                using (var fileStream = new FileStream(fileName, FileMode.Create, FileAccess.Write))
                {
                    downloadStream.CopyTo(fileStream);
                    downloadStream.Close();
                }
                downloadStream.Dispose();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in DownloadFile");
                // Deleting the partial file keeps the model-based overload's File.Exists check
                // from treating it as a complete cached copy.
                if (File.Exists(fileName))
                {
                    File.Delete(fileName);
                }
                // The rethrow lets the model-based overload skip the preview and the refresh.
                throw;
            }
        }

        public async Task DownloadFile(string fileName, LayerItemFileM layerObjectFile)
        {
            try
            {
                // An existing cached file is reused as is; a failed download removes its partial
                // file, so it is fetched again on a later call.
                if (File.Exists(fileName))
                {
                    // On this early-return path RefreshFileInfo is not called; only a fresh
                    // download triggers it.
                    if (layerObjectFile is PhotoLayerItemFileM photoFile)
                    {
                        photoFile.SetPreviewIcon(File.OpenRead(fileName));
                    }
                    return;
                }
                // Errors here are logged inside the inner overload and passed on to the catch below,
                // so no preview is attempted.
                await DownloadFile(fileName, layerObjectFile.Url);
                if (layerObjectFile is PhotoLayerItemFileM photoLayerObjectFileM)
                {
                    photoLayerObjectFileM.SetPreviewIcon(File.OpenRead(fileName));
                }
                // Runs only after a successful download, since the FileInfo was built before the
                // file existed.
                layerObjectFile.RefreshFileInfo();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in DownloadFile");
            }
        }

        public async Task<LayerItemFileM> GetLayerItemFileM(LayerObjectFile layerObjectFile, int layerId, int layerObjectId, bool needDownloadFile = false)
        {
            // C# matches the case labels whatever their order, so default catches only names other
            // than the four listed.
            switch (layerObjectFile.Type.Name)
            {
                default:
                    {
                        // With cache folder C:\cache, layer 5, object 12, file Id 7 and FileName
                        // docs/plan.jpg, this gives C:\cache\5\12\7-plan.jpg. GetFileName drops
                        // the docs/ part, and the Id prefix keeps same-named files apart.
                        string fileName = Path.Combine(_layerObjectFileCacheFolder, layerId.ToString(), layerObjectId.ToString(), $"{layerObjectFile.Id}-{Path.GetFileName(layerObjectFile.FileName)}");
                        var photoLayerObjectFileM = new PhotoLayerItemFileM(layerObjectFile, new FileInfo(fileName));
                        // Unlike the file cases below, this branch downloads whatever
                        // needDownloadFile says.
                        await DownloadFileInCache(fileName, photoLayerObjectFileM);
                        return photoLayerObjectFileM;
                    }
                case FileType.SHAPEFILE:
                case FileType.QGSFILE:
                case FileType.FILE:
                    {
                        string fileName = Path.Combine(_layerObjectFileCacheFolder, layerId.ToString(), layerObjectId.ToString(), $"{layerObjectFile.Id}-{Path.GetFileName(layerObjectFile.FileName)}");
                        var fileLayerObjectFileM = new FileLayerItemFileM(layerObjectFile, new FileInfo(fileName));
                        if (needDownloadFile)
                        {
                            await DownloadFileInCache(fileName, fileLayerObjectFileM);
                        }
                        // The icon is loaded whether or not the file was downloaded.
                        fileLayerObjectFileM.LoadIcon();
                        return fileLayerObjectFileM;
                    }
                case FileType.HTML:
                    {
                        // HTML pages get no cache path and no download.
                        return new PageFileLayerItemFileM(layerObjectFile);
                    }
            }
        }
    }
}
