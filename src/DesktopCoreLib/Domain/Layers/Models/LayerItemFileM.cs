/*
 * Base view model for a file attached to a layer object. Id, name, URL and type come from the
 * server record. Existence, extension and full path come from an optional local FileInfo and are
 * null without one. RefreshFileInfo rereads the file-system state and then notifies Exists so
 * bound views update.
 */
using ActiveMapLayersRestAPI.Models.Rest;
using DesktopCoreLib.Helpers;
using System;
using System.IO;

namespace DesktopCoreLib.Domain.Layers.Models
{
    public abstract class LayerItemFileM : VMBase
    {
        private readonly LayerObjectFile _layerObjectFile;
        private readonly FileInfo _fileInfo;

        public LayerItemFileM(LayerObjectFile layerObjectFile, FileInfo fileInfo)
        {
            _layerObjectFile = layerObjectFile;
            _fileInfo = fileInfo;
        }

        protected LayerObjectFile LayerObjectFile => _layerObjectFile;

        public int Id => _layerObjectFile.Id;

        public string Name => _layerObjectFile.FileName;

        public string Url => _layerObjectFile.Url;

        public bool? Exists => _fileInfo?.Exists;

        public FileInfo FileInfo => _fileInfo;

        public FileType FileType => _layerObjectFile.Type.Name;

        public string Extension => _fileInfo?.Extension;

        public string FullName => _fileInfo?.FullName;

        public void RefreshFileInfo()
        {
            _fileInfo.Refresh();

            OnPropertyChanged(() => Exists);
        }
    }
}
