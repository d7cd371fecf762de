/*
 * Reads GPS position, date and other tags from the EXIF block of photos through ExifLib, taking
 * either a file path or an open FileStream. Every method returns null instead of throwing when the
 * tag is missing or the file cannot be read. All of them except GetCreateDate also reject files
 * whose extension is not .jpg or .jpeg. GPS tags are degree, minute and second arrays, which
 * ConvertToDouble folds into decimal degrees.
 */
using System;
using System.Globalization;
using System.IO;
using ExifLib;

namespace IxleZo.Tools;

/// <summary>
/// Работа с Exif в изображении
/// </summary>
public static class ExifHelper
{
    public static ExifPoint GetCoordinate(string filePath)
    {
        try
        {
            var ext = Path.GetExtension(filePath);
            // The extension check ignores case, so "photo.JPG" and "photo.jpeg" both pass.
            if (ext.ToUpper() != ".JPG" && ext.ToUpper() != ".JPEG")
                return null;
            using var reader = new ExifReader(filePath);
            if (reader.GetTagValue<double[]>(ExifTags.GPSLongitude, out var lon) &&
                reader.GetTagValue<double[]>(ExifTags.GPSLatitude, out var lat))
            {
                // An empty array or a NaN first component is treated as no position.
                if (lon.Length == 0 || double.IsNaN(lon[0]) || lat.Length == 0 || double.IsNaN(lat[0]))
                    return null;

                reader.GetTagValue<string>(ExifTags.GPSLatitudeRef, out var latRef);
                reader.GetTagValue<string>(ExifTags.GPSLongitudeRef, out var lonRef);
                return new ExifPoint
                {
                    Lat = latRef?.Trim('\0', ' ').ToUpper() == "S" ? -ConvertToDouble(lat) : ConvertToDouble(lat),
                    Lon = lonRef?.Trim('\0', ' ').ToUpper() == "W" ? -ConvertToDouble(lon) : ConvertToDouble(lon)
                };
            }
        }
        catch (Exception e)
        {
        }

        return null;
    }

    public static ExifPoint GetCoordinate(FileStream fileStream)
    {
        try
        {
            // Rewinding lets the same stream be read again after earlier reads. The extension is
            // taken from the stream's file name.
            fileStream.Position = 0;
            var ext = Path.GetExtension(fileStream.Name);
            if (ext.ToUpper() != ".JPG" && ext.ToUpper() != ".JPEG")
                return null;
            using var reader = new ExifReader(fileStream);
            if (reader.GetTagValue<double[]>(ExifTags.GPSLongitude, out var lon) &&
                reader.GetTagValue<double[]>(ExifTags.GPSLatitude, out var lat))
            {
                reader.GetTagValue<string>(ExifTags.GPSLatitudeRef, out var latRef);
                reader.GetTagValue<string>(ExifTags.GPSLongitudeRef, out var lonRef);
                return new ExifPoint
                {
                    Lat = latRef?.Trim('\0', ' ').ToUpper() == "S" ? -ConvertToDouble(lat) : ConvertToDouble(lat),
                    Lon = lonRef?.Trim('\0', ' ').ToUpper() == "W" ? -ConvertToDouble(lon) : ConvertToDouble(lon)
                };
            }
        }
        catch (Exception e)
        {
        }

        return null;
    }

    public static T GetValue<T>(FileStream fileStream, ExifTags exifTag) where T : class
    {
        try
        {
            fileStream.Position = 0;
            var ext = Path.GetExtension(fileStream.Name);
            if (ext.ToUpper() != ".JPG" && ext.ToUpper() != ".JPEG")
                return null;
            using var reader = new ExifReader(fileStream);
            // The class constraint lets null stand for a missing tag or an unreadable file.
            if (reader.GetTagValue<T>(exifTag, out var value))
            {
                return value;
            }
        }
        catch (Exception e)
        {
        }

        return null;
    }

    public static T GetValue<T>(string filePath, ExifTags exifTag) where T : class
    {
        try
        {
            var ext = Path.GetExtension(filePath);
            if (ext.ToUpper() != ".JPG" && ext.ToUpper() != ".JPEG")
                return null;
            using var reader = new ExifReader(filePath);
            if (reader.GetTagValue<T>(exifTag, out var value))
            {
                return value;
            }
        }
        catch (Exception e)
        {
        }

        return null;
    }

    public static DateTime? GetCreateDate(string filePath)
    {
        try
        {
            using var reader = new ExifReader(filePath);
            if (reader.GetTagValue<string>(ExifTags.DateTime, out var value))
            {
                // EXIF stores the date with colons between year, month and day, which is why this
                // exact pattern is used. A value in any other shape throws and ends as null.
                return DateTime.ParseExact(value, "yyyy:MM:dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
        }
        catch (Exception e)
        {
        }

        return null;
    }

    public static double ConvertToDouble(double[] coords)
    {
        // Expects at least three components. For example, 55, 45, 36 gives 55 + 0.75 + 0.01 =
        // 55.76.
        return coords[0] + coords[1] / 60 + coords[2] / 3600;
    }
}

public class ExifPoint
{
    public double Lon { get; set; }

    public double Lat { get; set; }
}
