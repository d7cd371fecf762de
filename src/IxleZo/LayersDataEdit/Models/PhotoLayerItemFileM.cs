/*
 * Holds a photo attached to a layer object with a small preview. PreviewImage stays null until
 * SetPreviewIcon decodes the given stream to a bitmap 95 pixels high; the stream is not disposed
 * here.
 */
using ActiveMapLayersRestAPI.Models.Rest;
using Avalonia.Media.Imaging;
using DesktopCoreLib.Domain.Layers.Models;
using System.IO;

namespace IxleZo.LayersDataEdit.Models
{
    internal class PhotoLayerItemFileM : LayerItemFileM
    {
        public PhotoLayerItemFileM(LayerObjectFile layerObjectFile, FileInfo fileInfo) : base(layerObjectFile, fileInfo)
        {
        }

        private Bitmap _previewImage;

        public Bitmap PreviewImage => _previewImage;

        #region Class methods

        public void SetPreviewIcon(Stream stream)
        {
            _previewImage = Bitmap.DecodeToHeight(stream, 95);
        }

        #endregion
    }
}
