// Stand-in for ExifLib (not served by any registry): reads the EXIF tags the client asks for
// (GPS position as degrees/minutes/seconds and its N/S, E/W references, date taken) through
// MetadataExtractor.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;

namespace ExifLib
{
    public enum ExifTags
    {
        GPSLatitude,
        GPSLongitude,
        GPSLatitudeRef,
        GPSLongitudeRef,
        DateTime,
    }

    public sealed class ExifReader : IDisposable
    {
        private readonly IReadOnlyList<MetadataExtractor.Directory> _directories;

        public ExifReader(string fileName)
        {
            using var stream = File.OpenRead(fileName);
            _directories = ImageMetadataReader.ReadMetadata(stream);
        }

        public ExifReader(Stream stream)
        {
            _directories = ImageMetadataReader.ReadMetadata(stream);
        }

        /// <summary>Reads a tag; false when the picture has no such tag or it is not of type T.</summary>
        public bool GetTagValue<T>(ExifTags tag, out T result)
        {
            result = default;
            object value = tag switch
            {
                ExifTags.GPSLatitude => Rationals<GpsDirectory>(GpsDirectory.TagLatitude),
                ExifTags.GPSLongitude => Rationals<GpsDirectory>(GpsDirectory.TagLongitude),
                ExifTags.GPSLatitudeRef => _directories.OfType<GpsDirectory>().FirstOrDefault()?.GetString(GpsDirectory.TagLatitudeRef),
                ExifTags.GPSLongitudeRef => _directories.OfType<GpsDirectory>().FirstOrDefault()?.GetString(GpsDirectory.TagLongitudeRef),
                ExifTags.DateTime => _directories.OfType<ExifIfd0Directory>().FirstOrDefault()?.GetString(ExifDirectoryBase.TagDateTime)
                                     ?? _directories.OfType<ExifSubIfdDirectory>().FirstOrDefault()?.GetString(ExifDirectoryBase.TagDateTimeOriginal),
                _ => null,
            };
            if (value is not T typed)
                return false;
            result = typed;
            return true;
        }

        private double[] Rationals<TDirectory>(int tagType) where TDirectory : MetadataExtractor.Directory
        {
            var directory = _directories.OfType<TDirectory>().FirstOrDefault();
            var rationals = directory?.GetRationalArray(tagType);
            return rationals?.Select(r => r.ToDouble()).ToArray();
        }

        public void Dispose()
        {
        }
    }
}
