/*
 * Maps a boxed true to Visible and anything else, including false or null, to Collapsed;
 * converting back does nothing, so the binding works one way only.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace GalvoFen.Estimate;

public class BtBoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is bool flag && flag ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
