/*
 * Holds a non-photo file attached to a layer object together with an icon for its type. FileIcon
 * stays null until LoadIcon opens the bundled asset named after FileType and decodes it.
 */
using ActiveMapLayersRestAPI.Models.Rest;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using DesktopCoreLib.Domain.Layers.Models;
using System;
using System.IO;

namespace IxleZo.LayersDataEdit.Models
{
    internal class FileLayerItemFileM : LayerItemFileM
    {
        public FileLayerItemFileM(LayerObjectFile layerObjectFile, FileInfo fileInfo) : base(layerObjectFile, fileInfo)
        {
        }

        private Bitmap _fileIcon;

        public Bitmap FileIcon => _fileIcon;

        #region Class methods

        public void LoadIcon()
        {
            _fileIcon = GetIcon();
        }

        private Bitmap GetIcon()
        {
            Bitmap icon = null;

            using (Stream stream = AssetLoader.Open(new Uri($"avares://IxleZo/Assets/{FileType}.png")))
            {
                // Scales to 95 pixels high while keeping the aspect ratio.
                icon = Bitmap.DecodeToHeight(stream, 95);
                stream.Close();
            }

            return icon;
        }

        #endregion
    }
}
