using System;
using System.IO;
using Avalonia.Media.Imaging;

namespace IxleZo.Extensions
{
    public static class BitmapExtensions
    {
        /// <summary>
        /// Saves the image (a pasted one) into a new file in the temp folder and returns its path.
        /// </summary>
        public static string SaveFileInTemp(this Bitmap bitmap, string extension)
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + extension);
            bitmap.Save(path);
            return path;
        }
    }
}
