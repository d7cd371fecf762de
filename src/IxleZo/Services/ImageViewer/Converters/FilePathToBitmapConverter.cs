/*
 * Turns a bound PhotoFileM into an Avalonia Bitmap loaded from its FilePath. Any other value, or
 * any exception while loading the file, yields null, so the binding shows no image instead of
 * failing. Converting back only wraps the incoming value in a BindingNotification.
 */
using System;
using System.Globalization;

using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using IxleZo.Models.TaskModels;

namespace IxleZo.Services.ImageViewer.Converters
{
    public class FilePathToBitmapConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                if (value is PhotoFileM path)
                {
                    return new Bitmap(path.FilePath);
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return new BindingNotification(value);
        }
    }
}
