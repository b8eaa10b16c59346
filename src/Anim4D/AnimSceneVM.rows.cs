using System;
using System.Collections.Generic;
using System.Linq;
using GalvoFen.ViewModels;

namespace GalvoFen.Anim4D;

/// <summary>Một thanh tư thế. Gõ <c>@x</c>, <c>@y</c>, <c>@z</c> hay <c>@yaw</c> là đẩy cả xe, gõ tên đốt là xoay đốt đó;
/// số tính cộng sau giá trị trên hiện trường.</summary>
public sealed class AnimPoseRow : BaseViewModel
{
    /// <summary>
    /// Keys starting with "@" move the whole vehicle rather than a joint, so IsJoint is false for
    /// all four.
    /// </summary>
    public const string MoveX = "@x", MoveY = "@y", MoveZ = "@z", MoveYaw = "@yaw";
    private readonly AnimSceneVM _owner;
    private readonly double _lo, _hi;
    private double _value;
    private bool _raising;

    /// <summary>Dòng chú giải.</summary>
    public string ToolTipText { get; set; } = "";

    public AnimPoseRow(AnimSceneVM owner, string key, string label, string unit, double min, double max,
        double factor, string format)
    {
        _owner = owner;
        Key = key;
        Label = label;
        Unit = unit;
        _lo = min;
        _hi = max;
        Factor = factor;
        Format = format;
    }

    public string Key { get; }
    public string Label { get; }
    /// <summary>Đơn vị hiển thị: mm, m, °, đoạn, đốt.</summary>
    public string Unit { get; }

    /// <summary>
    /// The slider range widens to include the current value, so a value typed outside min and max
    /// still sits on the slider instead of being pulled back by the control.
    /// </summary>
    public double SliderMin => Math.Min(_lo, _value);
    public double SliderMax => Math.Max(_hi, _value);
    /// <summary>Nhân số hiển thị ở thanh trượt ra số lưu trong JSON: mm nhân 0,001, độ nhân 1.</summary>
    public double Factor { get; }
    public string Format { get; }
    /// <summary>Đúng với khớp thường. Cặp @x, @y, @z, @yaw có khóa bắt đầu bằng <c>@</c>, không bao giờ là khớp thường.</summary>
    public bool IsJoint => !Key.StartsWith("@", StringComparison.Ordinal);
    /// <summary>Khóa dòng mà giới hạn của dòng này phụ thuộc. Gán <see cref="Limit"/> cùng chỗ.</summary>
    public string? DependsOn { get; set; }
    /// <summary>Kẹp giá trị mới; null là không kẹp.</summary>
    public Func<double, double>? Limit { get; set; }

    /// <summary>Ô chỉ hiển thị.</summary>
    public bool ReadOnly { get; set; }
    /// <summary>True khi còn sửa được.</summary>
    public bool Editable => !ReadOnly;

    /// <summary>Giá trị hiển thị theo <see cref="Unit"/>.</summary>
    public double Value
    {
        get => _value;
        set
        {
            // _raising blocks the binding from writing Value back while change notices are being
            // sent; a NaN or infinite input is dropped without any notice.
            if (_raising || !double.IsFinite(value)) return;
            // A read-only row ignores the edit but still raises, so the box shows the stored value
            // again.
            if (ReadOnly) { RaiseValue(); return; }
            double raw = value;
            // Section counts are whole numbers kept in [ceil(lo), floor(hi)], for example lo -1.5
            // and hi 8.7 give -1..8, and 3.6 becomes 4. If the range holds no whole number, the
            // upper bound falls back to the lower one.
            if (Unit == "đoạn")
            {
                double min = Math.Ceiling(_lo);
                value = AnimSceneVM.Nz(Math.Clamp(Math.Round(value), min, Math.Max(min, Math.Floor(_hi))));
            }
            if (Limit != null) value = AnimSceneVM.Nz(Limit(value));
            // Both the snapped value and the stored value have gone through Nz, so comparing them
            // is not thrown off by negative zero.
            if (_value == value)
            {
                // Giá trị đã bị kẹp khác số vừa nhập: báo lại để ô hiển thị đúng.
                if (raw != value) RaiseValue();
                return;
            }
            _value = value;
            RaiseValue();
            // During a load only the box is updated; the owner is not told of an edit.
            if (_owner.Loading) return;
            // Mast and jib counts are the rows other limits depend on, so their dependents are
            // clamped again before the owner is told of the edit.
            if (Unit is "đốt" or "đoạn") _owner.ReclampDependents(Key);
            _owner.OnPoseEdited();
        }
    }
    /// <summary>Kẹp lại giá trị theo <see cref="Limit"/> mà không gọi <see cref="AnimSceneVM.OnPoseEdited"/>.</summary>
    public void ReclampSilently()
    {
        // A row with no Limit has no bound of its own beyond the slider.
        if (Limit == null) return;
        double v = AnimSceneVM.Nz(Limit(_value));
        if (v != _value) SetSilently(v);
    }
    /// <summary>Giá trị đã định dạng theo <see cref="Format"/>.</summary>
    public string ValueText => Value.ToString(Format, AnimSceneVM.Vn);
    /// <summary>Đổi giá trị mà không gọi <see cref="AnimSceneVM.OnPoseEdited"/>.</summary>
    public void SetSilently(double v) { _value = AnimSceneVM.Nz(v); RaiseValue(); }
    private void RaiseValue()
    {
        // The flag is cleared in finally, so a handler that throws cannot leave Value locked
        // against all later edits.
        _raising = true;
        try
        {
            OnPropertyChanged(nameof(SliderMin));
            OnPropertyChanged(nameof(SliderMax));
            OnPropertyChanged(nameof(Value));
            OnPropertyChanged(nameof(ValueText));
        }
        finally { _raising = false; }
    }

    /// <summary>Chiều cao một đốt thân (m) lấy từ <c>extra.pitch</c>. Null khi không có hoặc không hợp lệ.</summary>
    public static double? MastPitch(RigPart p)
    {
        if (p.Extra == null || !p.Extra.TryGetValue("pitch", out var e) || e.ValueKind != System.Text.Json.JsonValueKind.Number) return null;
        double v = e.GetDouble();
        // Pitches of 0.01 m or less count as invalid, so nothing can divide by a near-zero height.
        return double.IsFinite(v) && v > 0.01 ? v : null;
    }

    /// <summary>Chu vi xích lấy từ <c>extra.track.perimeter</c>. 0 khi không có.</summary>
    public static double TrackPerimeter(RigPart p)
        => p.Extra != null && p.Extra.TryGetValue("track", out var e) && e.ValueKind == System.Text.Json.JsonValueKind.Object
            && e.TryGetProperty("perimeter", out var pe) && pe.ValueKind == System.Text.Json.JsonValueKind.Number ? pe.GetDouble() : 0;

    /// <summary>Khớp → dòng giá trị tư thế. Khớp tự chạy được ghi thêm vào nhãn và chú giải.</summary>
    public static AnimPoseRow ForPart(AnimSceneVM owner, AnimObjectRow row, RigPart p)
    {
        // The "(+ tự chạy)" mark appears only when auto-drive is on and this part is one the drive
        // moves.
        bool drive = row.DriveAuto && AnimObjectRow.IsDrivePart(p);
        var r = ForPartCore(owner, row, p, row.DisplayPart(p) + (drive ? " (+ tự chạy)" : ""));
        if (drive) r.ToolTipText += ". Đang bật \"Xích, bánh tự chạy theo đường đi\": số này cộng thêm vào phần tự tính, thường để 0.";
        return r;
    }
    private static AnimPoseRow ForPartCore(AnimSceneVM owner, AnimObjectRow row, RigPart p, string name)
    {
        switch (p.Joint)
        {
            case "slide":
            {
                // Ô giá trị tính bằng mm.
                double span = Math.Max(100, Math.Round((p.Bbox?.MaxSize() ?? row.Rig?.Bbox?.MaxSize() ?? 1) * 1000));
                double lo = p.Min.HasValue ? p.Min.Value * 1000 : -span, hi = p.Max.HasValue ? p.Max.Value * 1000 : span;
                var (extLo, extHi) = p.ExtendSpan(row.Rig);
                // The extendable reach in metres widens the slider, for example lo 0, hi 2000 and
                // reach (0, 3.5) give 0..5500 mm, while min and max given in either order still
                // produce lo ≤ hi.
                double sliderLo = Math.Min(lo, hi) + extLo * 1000, sliderHi = Math.Max(lo, hi) + extHi * 1000;
                var r = new AnimPoseRow(owner, p.Id, name, "mm", sliderLo, sliderHi, 0.001, "N0")
                {
                    ToolTipText = name + ": trượt (mm)"
                    + (p.ExtendRef is var ext && ext.HasValue && ext.Value.Item1 != null
                        ? (p.ExtendByMast(row.Rig)
                            ? ". Lồng chạy cao thêm theo số đốt thân (" + ext.Value.Item1 + "): quá đỉnh thân thì dừng ở đỉnh thân"
                            : ". Chạy xa thêm theo số đoạn tay cần (" + ext.Value.Item1 + "): quá đầu cần thì dừng ở đầu cần")
                        : "")
                };
                if (p.ExtendRef is var er && er.HasValue && er.Value.Item1 is { } extId)
                {
                    // lo0 and hi0 are the base range back in metres, because RangeAt works in
                    // metres and its result is scaled to mm below.
                    double lo0 = Math.Min(lo, hi) / 1000, hi0 = Math.Max(lo, hi) / 1000;
                    var rig = row.Rig;
                    r.DependsOn = extId;
                    r.Limit = x =>
                    {
                        // The range is worked out again on every call from the current value of
                        // the row it depends on, so it follows mast or jib edits; when that row
                        // cannot be found, null is passed.
                        var (a, b) = p.RangeAt(rig!, lo0, hi0, owner.PoseRows.FirstOrDefault(q => q.Key == extId)?.Value);
                        // An upper bound below the lower one collapses to the lower one, so Clamp
                        // never throws; the result is rounded to whole mm.
                        return Math.Round(Math.Clamp(x, a * 1000, Math.Max(a, b) * 1000));
                    };
                }
                return r;
            }
            case "track":
            {
                // Tính bằng m; âm là chạy ngược chiều.
                double perim = TrackPerimeter(p);
                // The slider covers three track laps each way, for example a 4.2 m perimeter gives
                // ±12.6 m; with no perimeter the slider is 0..0, though the value can still be
                // typed beyond it.
                return new AnimPoseRow(owner, p.Id, name, "m", -Math.Round(perim * 3, 2), Math.Round(perim * 3, 2), 1, "N2")
                {
                    ToolTipText = name + ": quãng đường xích chạy (m), dương là tiến. Nhập số lớn hơn thanh trượt được."
                };
            }
            case "mast":
            {
                // Sàn không âm; Max không nhỏ hơn Min.
                double min = Math.Max(0, p.Min ?? 0), max = Math.Max(min, p.Max ?? 20);
                return new AnimPoseRow(owner, p.Id, name, "đốt", min, max, 1, "N0")
                {
                    ToolTipText = name + ": số đốt thân chèn thêm"
                        + (MastPitch(p) is double pitch ? " (mỗi đốt " + pitch.ToString("0.##", AnimSceneVM.Vn) + " m)" : "")
                        + ", thân và phần trên nâng theo"
                };
            }
            case "jib":
            {
                // The jib default allows taking off one section and adding up to eight.
                double min = p.Min ?? -1, max = Math.Max(min, p.Max ?? 8);
                return new AnimPoseRow(owner, p.Id, name, "đoạn", min, max, 1, "N0")
                {
                    ToolTipText = name + ": số đoạn tay cần thêm (âm là bớt)"
                        + (p.RepeatPitch is double pitch && p.JibLength0 is double len0
                            ? $" (mỗi đoạn {pitch.ToString("0.##", AnimSceneVM.Vn)} m, tay cần lúc dựng {len0.ToString("0.##", AnimSceneVM.Vn)} m)" : "")
                        + ", đầu cần và xe con ra theo"
                };
            }
            case "height":
            {
                double build = p.TreeHeightOrBox();
                // Defaults run from 30% to 150% of the built height, for example 10 m gives 3..15
                // m.
                double min = p.Min ?? Math.Round(build * 0.3, 2), max = Math.Max(min, p.Max ?? Math.Round(build * 1.5, 2));
                return new AnimPoseRow(owner, p.Id, "Chiều cao cây", "m", min, max, 1, "N2")
                {
                    ToolTipText = "Chiều cao cây (m), lúc dựng " + build.ToString("0.##", AnimSceneVM.Vn) + " m. Cả tán, thân co giãn đều quanh gốc"
                };
            }
            case "wheel":
            case "spin":
            case "steerWheel":
            {
                // Wheels default to two full turns each way.
                double min = p.Min ?? -720, max = p.Max ?? 720;
                return new AnimPoseRow(owner, p.Id, name, "°", Math.Min(min, max), Math.Max(min, max), 1, "N0")
                {
                    ToolTipText = name + ": góc quay (độ)"
                };
            }
            default:
            {
                double min = p.Min ?? -180, max = p.Max ?? 180;
                return new AnimPoseRow(owner, p.Id, name, "°", Math.Min(min, max), Math.Max(min, max), 1, "N1")
                {
                    ToolTipText = name + ": góc xoay (độ)"
                };
            }
        }
    }

}

/// <summary>Một dòng trên timeline: các mốc khóa (giây) và các khoảng kèm theo.</summary>
public sealed class AnimTimelineRow
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public IReadOnlyList<double> Keys { get; init; } = Array.Empty<double>();
    /// <summary>Các khoảng (giây) kèm cờ vừa hay không.</summary>
    public IReadOnlyList<(double From, double To, bool Fits)>? Spans { get; init; }
    /// <summary>Dòng của camera.</summary>
    public bool IsCamera { get; init; }
    /// <summary>Các lần gắn: giây thả ra và giây gắn lại.</summary>
    public IReadOnlyList<(double Free, double Reattach)>? Attaches { get; init; }
    /// <summary>Khoảng hiệu ứng (giây); null là không có.</summary>
    public (double From, double To)? Fx { get; init; }
}
