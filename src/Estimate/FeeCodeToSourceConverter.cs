using System;
using System.Globalization;
using System.Windows.Data;
using GalvoFen.Models;

namespace GalvoFen.Estimate
{
    /// <summary>
    /// Convert fee code ("TV.20") → căn cứ pháp lý.
    /// </summary>
    public class FeeCodeToSourceConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => ConsultingFeeRegistry.GetSource(value as string);

        /// <summary>
        /// Conversion is one-way; the display never writes a value back to the fee code.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => Binding.DoNothing;
    }

    /// <summary>
    /// Convert fee code → note. Returns null if empty (XAML displays nothing).
    /// </summary>
    public class FeeCodeToSourceNoteConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var note = ConsultingFeeRegistry.GetSourceNote(value as string);
            // Blank or whitespace notes become null so the bound element shows nothing.
            return string.IsNullOrWhiteSpace(note) ? null : note;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => Binding.DoNothing;
    }
}
