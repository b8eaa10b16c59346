/*
 * Registers three attached layout settings, each with a static Get/Set pair: an auto-orientation
 * threshold, an optional forced Orientation and an icon spacing. Only the values and their
 * defaults live here.
 */
using System.Windows;
using System.Windows.Controls;

namespace GalvoFen;

/// <summary>
/// 按钮自动方向布局
/// </summary>
public static class ButtonLayoutHelper
{
    /// <summary>
    /// The NaN default marks the threshold as unset; every numeric comparison with NaN is false, so
    /// a test like width &lt; threshold never holds until a number is set.
    /// </summary>
    public static readonly DependencyProperty AutoOrientationThresholdProperty =
        DependencyProperty.RegisterAttached(
            "AutoOrientationThreshold",
            typeof(double),
            typeof(ButtonLayoutHelper),
            new PropertyMetadata(double.NaN));

    /// <summary>
    /// Nullable, so null means no forced orientation.
    /// </summary>
    public static readonly DependencyProperty ForceOrientationProperty =
        DependencyProperty.RegisterAttached(
            "ForceOrientation",
            typeof(Orientation?),
            typeof(ButtonLayoutHelper),
            new PropertyMetadata(null));

    /// <summary>
    /// Written as 4.0 because the default must exactly match the registered double type; an int
    /// literal would make registration throw.
    /// </summary>
    public static readonly DependencyProperty IconSpacingProperty =
        DependencyProperty.RegisterAttached(
            "IconSpacing",
            typeof(double),
            typeof(ButtonLayoutHelper),
            new PropertyMetadata(4.0));

    public static double GetAutoOrientationThreshold(DependencyObject obj) => (double)obj.GetValue(AutoOrientationThresholdProperty);
    public static void SetAutoOrientationThreshold(DependencyObject obj, double value) => obj.SetValue(AutoOrientationThresholdProperty, value);

    public static Orientation? GetForceOrientation(DependencyObject obj) => (Orientation?)obj.GetValue(ForceOrientationProperty);
    public static void SetForceOrientation(DependencyObject obj, Orientation? value) => obj.SetValue(ForceOrientationProperty, value);

    public static double GetIconSpacing(DependencyObject obj) => (double)obj.GetValue(IconSpacingProperty);
    public static void SetIconSpacing(DependencyObject obj, double value) => obj.SetValue(IconSpacingProperty, value);
}
