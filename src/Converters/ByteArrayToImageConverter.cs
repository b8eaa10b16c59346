/*
 * Turns a non-empty byte array of encoded image data into a frozen BitmapImage for binding,
 * returning null when the array is missing, empty or fails to decode.
 */
using System.Globalization;
using System.IO;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace GalvoFen.Converters;

/// <summary>
/// Converter: byte[] (PNG data) → BitmapImage
/// </summary>
public class ByteArrayToImageConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not byte[] bytes || bytes.Length == 0)
            return null;

        try
        {
            using var ms = new MemoryStream(bytes);
            var img = new BitmapImage();
            img.BeginInit();
            // OnLoad decodes the whole stream during EndInit, so the finished image does not need
            // the MemoryStream that the using declaration disposes on return.
            img.CacheOption      = BitmapCacheOption.OnLoad;
            // DecodePixelWidth: pass ConverterParameter (a positive int) to decode
            // at that width; without it the image keeps its own size.
            if (parameter != null &&
                int.TryParse(parameter.ToString(),
                    System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out int decodeWidth) &&
                decodeWidth > 0)
            {
                img.DecodePixelWidth = decodeWidth;
            }
            img.StreamSource     = ms;
            img.EndInit();
            // Freezing makes the bitmap read-only so it can be shared across threads.
            img.Freeze();
            return img;
        }
        catch
        {
            // Any decode failure shows as no image instead of a binding error.
            return null;
        }
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
