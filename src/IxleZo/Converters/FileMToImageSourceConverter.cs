using System;
using System.Globalization;
using System.IO;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using DesktopCoreLib.Models.Files;

namespace IxleZo.Converters
{
    /// <summary>
    /// The picture of a file in a list: the photo itself when it is on disk, else the icon of its type.
    /// </summary>
    public class FileMToImageSourceConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is not IFileM file)
                return null;
            try
            {
                if (!string.IsNullOrEmpty(file.FilePath) && File.Exists(file.FilePath) && file.Type.ToString() is "Photo" or "Image")
                {
                    using var stream = File.OpenRead(file.FilePath);
                    return Bitmap.DecodeToWidth(stream, 200);
                }
                var icon = new Uri($"avares://IxleZo/Assets/{file.Type}.png");
                return AssetLoader.Exists(icon) ? new Bitmap(AssetLoader.Open(icon)) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
