/*
 * Registers four attached Brush properties (hover and press, background and foreground) that any
 * DependencyObject can carry, each with a static Get/Set pair over the WPF property system.
 * Nothing here watches mouse state, so whatever applies these brushes must read them.
 */
using System.Windows;
using System.Windows.Media;

namespace GalvoFen;

/// <summary>
/// 按钮悬停/按下背景色
/// </summary>
public static class ButtonHelper
{
    /// <summary>
    /// Defaults to black at alpha 0x15 (21 of 255, about 8% opacity), a faint darkening; this one
    /// brush instance is the default for every object that sets no value of its own.
    /// </summary>
    public static readonly DependencyProperty HoverBackgroundProperty =
        DependencyProperty.RegisterAttached(
            "HoverBackground",
            typeof(Brush),
            typeof(ButtonHelper),
            new PropertyMetadata(new SolidColorBrush(Color.FromArgb(0x15, 0x00, 0x00, 0x00))));

    /// <summary>
    /// Defaults to Transparent, unlike the tinted hover default.
    /// </summary>
    public static readonly DependencyProperty PressBackgroundProperty =
        DependencyProperty.RegisterAttached(
            "PressBackground",
            typeof(Brush),
            typeof(ButtonHelper),
            new PropertyMetadata(Brushes.Transparent));

    public static readonly DependencyProperty HoverForegroundProperty =
        DependencyProperty.RegisterAttached(
            "HoverForeground",
            typeof(Brush),
            typeof(ButtonHelper),
            new PropertyMetadata(Brushes.White));

    public static readonly DependencyProperty PressForegroundProperty =
        DependencyProperty.RegisterAttached(
            "PressForeground",
            typeof(Brush),
            typeof(ButtonHelper),
            new PropertyMetadata(Brushes.White));

    /// <summary>
    /// Returns the object's own value if set, otherwise the metadata default; obj must not be null
    /// because GetValue is called on it.
    /// </summary>
    public static Brush GetHoverBackground(DependencyObject obj) => (Brush)obj.GetValue(HoverBackgroundProperty);
    public static void SetHoverBackground(DependencyObject obj, Brush value) => obj.SetValue(HoverBackgroundProperty, value);

    public static Brush GetPressBackground(DependencyObject obj) => (Brush)obj.GetValue(PressBackgroundProperty);
    public static void SetPressBackground(DependencyObject obj, Brush value) => obj.SetValue(PressBackgroundProperty, value);

    public static Brush GetHoverForeground(DependencyObject obj) => (Brush)obj.GetValue(HoverForegroundProperty);
    public static void SetHoverForeground(DependencyObject obj, Brush value) => obj.SetValue(HoverForegroundProperty, value);

    public static Brush GetPressForeground(DependencyObject obj) => (Brush)obj.GetValue(PressForegroundProperty);
    public static void SetPressForeground(DependencyObject obj, Brush value) => obj.SetValue(PressForegroundProperty, value);
}
