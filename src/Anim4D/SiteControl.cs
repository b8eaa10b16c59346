using System.Globalization;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Media3D;
using GalvoFen.Coord;
using Point = System.Windows.Point;
using GalvoFen.ViewModels;
using Cursors = System.Windows.Input.Cursors;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Key = System.Windows.Input.Key;
using ModelVisual3D = System.Windows.Media.Media3D.ModelVisual3D;

namespace GalvoFen.Anim4D;

/// <summary>Một dòng thông số tư thế, sửa bằng ô chữ và thanh kéo; tên, đơn vị và giới hạn nhận từ ngoài.</summary>
public sealed class SitePoseRow : BaseViewModel
{
    private readonly SiteLayoutVM _owner;
    private readonly double _lo, _hi;
    private double _value;
    private bool _raising;

    /// <summary>Chữ giải thích giới hạn của thông số này, khi có.</summary>
    public string ToolTipText { get; set; } = "";

    public SitePoseRow(SiteLayoutVM owner, string key, string label, string unit, double min, double max, string format, double value)
    {
        _owner = owner; Key = key; Label = label; Unit = unit;
        _lo = min; _hi = max;
        Format = format;
        _value = double.IsFinite(value) ? value : 0;
    }

    public string Key { get; }
    public string Label { get; }
    public string Unit { get; }
    public string Format { get; }
    public string? DependsOn { get; set; }

    /// <summary>Hàm giới hạn thêm cho giá trị nhập; <c>null</c> là không có.</summary>
    public Func<double, double>? Limit { get; set; }

    /// <summary>Khoảng của thanh kéo luôn chứa giá trị hiện tại.</summary>
    public double SliderMin => Math.Min(_lo, _value);
    public double SliderMax => Math.Max(_hi, _value);

    /// <summary>Khoảng nhập được, hiện bên ô nhập.</summary>
    public string RangeText => $"{_lo.ToString(Format, SiteLayoutVM.Vn)} đến {_hi.ToString(Format, SiteLayoutVM.Vn)} {Unit}";

    public double Value
    {
        get => _value;
        set
        {
            if (_raising || !double.IsFinite(value)) return;
            double raw = value;
            // Sections never go below 0; metres keep 3 decimals and other units 2.
            value = Unit == "đốt" ? Math.Max(0, Math.Round(value))
                  : Unit == "đoạn" ? Math.Round(value) // số nguyên
                  : Math.Round(value, Unit == "m" ? 3 : 2);
            if (Unit == "%") value = Math.Clamp(Math.Round(value, 1), 0, 100);
            // Segment counts stay inside the whole numbers of the range; if that range is empty
            // the lower bound wins.
            if (Unit == "đoạn") { var lo = Math.Ceiling(_lo); value = Math.Clamp(value, lo, Math.Max(lo, Math.Floor(_hi))); }
            // The extra limit runs last, so it can override the unit clamps above.
            if (Limit != null) value = Math.Round(Limit(value), 3);
            if (_value == value)
            { // không đổi khi điều chỉnh — vẫn phải trả số gõ quá tay về để chữ trong ô không nói «17,6» trong khi giá trị dùng vẫn «17»
                // The guard stops the binding's write-back during this notification from
                // re-entering the setter.
                if (raw != value) { _raising = true; try { OnPropertyChanged(nameof(Value)); } finally { _raising = false; } }
                return;
            }
            // Storing -0 as 0 keeps equality checks and the displayed text free of "-0".
            _value = value == 0 ? 0 : value; // bỏ dấu -0
            _raising = true;
            try { OnPropertyChanged(nameof(SliderMin)); OnPropertyChanged(nameof(SliderMax)); OnPropertyChanged(nameof(Value)); }
            finally { _raising = false; }
            // The owner is told only after the slider bounds and value have been raised.
            _owner.OnPoseEdited(this);
        }
    }

    /// <summary>Áp lại giới hạn lên giá trị hiện tại, khi giới hạn đã đổi.</summary>
    public void Reclamp()
    {
        if (Limit == null) return;
        var v = Math.Round(Limit(_value), 3);
        // Goes through the setter so unit rounding and the owner notification also apply.
        if (v != _value) Value = v;
    }
}

/// <summary><c>true</c> → ẩn, còn lại → hiện.</summary>
public sealed class SiteBoolVisInvConverter : System.Windows.Data.IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is true ? Visibility.Collapsed : Visibility.Visible;
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => System.Windows.Data.Binding.DoNothing;
}

/// <summary>Số có thể trống: ô trống ↔ <c>null</c>.</summary>
public sealed class SiteNullNumConverter : System.Windows.Data.IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => value is double d ? AnimNumConverter.Format(d, parameter as string) : "";
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        var t = (value as string ?? "").Trim();
        if (t.Length == 0) return null!; // ô trống là xóa giá trị: null, không phải 0
        // UnsetValue makes the binding treat unreadable text as a conversion failure and leave the
        // source unchanged.
        return AnimNumConverter.TryParse(t, out var r) ? r : DependencyProperty.UnsetValue; // không đọc được số
    }
}
