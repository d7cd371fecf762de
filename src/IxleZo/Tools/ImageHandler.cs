/*
 * Produces a re-encoded JPEG copy of an image in a fresh temporary folder, optionally shrunk to
 * fit a maximum size, and returns the copy's path. The source file is never modified.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Processing;
using System;
using System.IO;
using System.Threading.Tasks;

namespace IxleZo.Tools
{
    class ImageHandler
    {
        public static async Task<string> BitmapHandle(string sourceFilePath, int maxWidth, int maxHeight, int quality, bool changeImageSize )
        {
            // With no resize and full quality the original path comes back, so the result is not
            // always a temporary copy.
            if (!changeImageSize && quality == 100)
                return sourceFilePath;

            using var image = Image.Load(sourceFilePath);
            if (changeImageSize)
            {
                // ResizeMode.Max keeps the aspect ratio within the box, so 4000×3000 fitted into
                // 1920×1080 becomes 1440×1080.
                image.Mutate(x => x.Resize(new ResizeOptions()
                {
                    Size = new Size(maxWidth, maxHeight),
                    Mode = ResizeMode.Max
                }));
            }

            var encoder = new JpegEncoder { Quality = quality };

            var distFilePath = GetTemporaryFilePath(Path.GetFileName(sourceFilePath));
            await using var stream = new FileStream(distFilePath, FileMode.Create);

            await image.SaveAsync(stream, encoder);

            return distFilePath;
        }

        private static string GetTemporaryFilePath(string fileName)
        {
            // A new GUID folder for each call keeps copies of files with the same name apart. The
            // extension is changed to jpg to match the encoder.
            var filePath = Path.Combine(Path.GetTempPath() + Guid.NewGuid().ToString() + @"\", Path.ChangeExtension(fileName, "jpg"));
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            return filePath;
        }
    }
}
