/*
 * Declares two value converters whose Convert and ConvertBack bodies are identical: each returns
 * the incoming value wrapped in a BindingNotification, without transforming it. Neither class
 * reads targetType, parameter or culture.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;
using Avalonia.Data;
namespace IxleZo.Services.ImageViewer.Converters
{
    public class FileStickerCommandParametrConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The value is passed through as a notification, so what reaches the target is the
            // bound value itself.
            return new BindingNotification(value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return new BindingNotification(value);
        }
    }

    public class PhotoFileStickerVisibleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return new BindingNotification(value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return new BindingNotification(value);
        }

    }
}
