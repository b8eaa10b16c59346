/*
 * View model for editing one task's 4D build effect. Load copies a TaskEffectDef into fields,
 * property setters clamp values and raise change notifications, and Build turns the fields back
 * into a normalized def. _kind is the shared state that drives the most. It decides which
 * direction buttons DirChoices holds, which default Ease applies, which inputs are shown, and the
 * Hint text. Call Load before binding, and Build after editing.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System;
using GalvoFen.ViewModels;

namespace GalvoFen.Anim4D;

/// <summary>VM chỉnh hiệu ứng dựng 4D của hạng mục: kiểu, hướng, quãng, thứ tự, nhịp và khoảng mức hiển thị.</summary>
public sealed class TaskEffectVM : BaseViewModel
{
    /// <summary>
    /// Choosing "none" makes IsEffect false, and Build then returns null instead of a def.
    /// </summary>
    public static IReadOnlyList<AnimChoice> KindChoices { get; } = new[] {
        new AnimChoice("none", "Không có (theo hồ sơ 4D)"),
        new AnimChoice("grow", "Mọc lên"),
        new AnimChoice("drop", "Rơi xuống"),
        new AnimChoice("slide", "Trượt vào") };

    /// <summary>Hướng mọc: lên/xuống + 2 trục ngang — Grow có 6 hướng.</summary>
    private static readonly AnimChoice[] GrowDirs = new[] {
        new AnimChoice("up", "Từ dưới lên"),
        new AnimChoice("down", "Từ trên xuống"),
        new AnimChoice("+x", "Theo +X"),
        new AnimChoice("-x", "Theo -X"),
        new AnimChoice("+y", "Theo +Y"),
        new AnimChoice("-y", "Theo -Y") };
    /// <summary>
    /// Slide has no "up" or "down". RebuildDirs therefore moves a grow "up" direction to the first
    /// slide entry, "+x".
    /// </summary>
    private static readonly AnimChoice[] SlideDirs = new[] {
        new AnimChoice("+x", "Trượt theo +X"),
        new AnimChoice("-x", "Trượt theo -X"),
        new AnimChoice("+y", "Trượt theo +Y"),
        new AnimChoice("-y", "Trượt theo -Y") };

    public static IReadOnlyList<AnimChoice> OrderChoices { get; } = new[] {
        new AnimChoice("together", "Cả nhóm cùng lúc"),
        new AnimChoice("stagger", "Lần lượt từng cấu kiện") };

    /// <summary>
    /// Changing KindCode overwrites Ease with "linear" or "outCubic", so a chosen ease must be
    /// picked after the kind.
    /// </summary>
    public static IReadOnlyList<AnimChoice> EaseChoices { get; } = new[] {
        new AnimChoice("linear", "Đều"),
        new AnimChoice("outCubic", "Chậm dần khi về chỗ"),
        new AnimChoice("inOutCubic", "Nhanh dần rồi chậm dần"),
        new AnimChoice("outBack", "Nảy nhẹ khi về chỗ"),
        new AnimChoice("outBounce", "Nảy (rơi xuống)") };

    private string _kind = "none";
    public string KindCode
    {
        get => _kind;
        set
        {
            // A null or unchanged kind is ignored, so selecting the same kind again does not reset
            // a custom Ease.
            if (value == null || _kind == value) return;
            _kind = value;
            // Đổi kiểu → đặt nhịp mặc định hợp kiểu (Grow: đều; Drop/Slide: chậm dần khi về chỗ).
            if (value == "grow") Ease = "linear";
            else if (value == "drop" || value == "slide") Ease = "outCubic";
            // This must run after _kind is assigned, because RebuildDirs reads it to pick the
            // direction set.
            RebuildDirs();          // Grow (6 hướng) / Slide (4 hướng) khác bộ nút
            OnPropertyChanged(nameof(KindCode)); OnPropertyChanged(nameof(IsEffect)); OnPropertyChanged(nameof(HasDir));
            OnPropertyChanged(nameof(HasDist)); OnPropertyChanged(nameof(DistLabel)); OnPropertyChanged(nameof(EaseCode));
            OnPropertyChanged(nameof(Dist));
            RaiseHint();
        }
    }
    public bool IsEffect => _kind != "none";
    public bool HasDir => _kind == "grow" || _kind == "slide";
    public bool HasDist => _kind == "drop" || _kind == "slide";
    public string DistLabel => _kind == "slide" ? "Quãng trượt" : "Độ cao rơi";

    private string _dir = "up";
    public string DirCode
    {
        get => _dir;
        set { if (value != null && _dir != value) { _dir = value; OnPropertyChanged(nameof(DirCode)); RaiseHint(); } }
    }

    /// <summary>
    /// Refills DirChoices from the current kind and keeps _dir if that set contains it, otherwise
    /// uses the first code. For example, switching grow to slide keeps "-y", but "down" becomes
    /// "+x".
    /// </summary>
    private void RebuildDirs()
    {
        var src = _kind == "slide" ? SlideDirs : GrowDirs;
        DirChoices.Clear();
        foreach (var c in src) DirChoices.Add(c);
        if (!System.Linq.Enumerable.Any(src, c => c.Code == _dir)) _dir = src[0].Code;
        OnPropertyChanged(nameof(DirCode));    // nút bôi sáng đúng mã (Grow↔Slide cùng "+x")
    }
    /// <summary>Quãng rơi/trượt, kẹp trong 0.1–100.</summary>
    private double _dist = 3;
    public double Dist
    {
        get => _dist;
        // Non-finite input is dropped without notification. Finite input is clamped, so 0 becomes
        // 0.1 and 250 becomes 100.
        set { if (double.IsFinite(value)) { _dist = Math.Clamp(value, 0.1, 100); OnPropertyChanged(nameof(Dist)); } }
    }

    private string _order = "together";
    public string OrderCode
    {
        get => _order;
        set { if (value != null && _order != value) { _order = value; OnPropertyChanged(nameof(OrderCode)); OnPropertyChanged(nameof(IsStagger)); RaiseHint(); } }
    }
    /// <summary>Lần lượt từng cấu kiện.</summary>
    public bool IsStagger => _order == "stagger";
    private double _overlap = 50;
    public double OverlapPercent
    {
        get => _overlap;
        // Stored as a percent from 0 to 90. Build divides by 100, so the default 50 becomes an
        // overlap of 0.5.
        set { if (double.IsFinite(value)) { _overlap = Math.Clamp(value, 0, 90); OnPropertyChanged(nameof(OverlapPercent)); } }
    }
    /// <summary>
    /// The ease is kept in the private Ease property. Only this setter and KindCode, through its
    /// own EaseCode notification, tell bindings that it changed.
    /// </summary>
    public string EaseCode
    {
        get => Ease;
        set
        {
            if (value != null && Ease != value) { Ease = value; OnPropertyChanged(nameof(EaseCode)); }
        }
    }
    /// <summary>Mức đầu/cuối của hiệu ứng (%). Mặc định 0%→100%.</summary>
    private double _from = 0;
    public double FromPercent
    {
        get => _from;
        set { if (double.IsFinite(value)) { _from = Math.Clamp(value, 0, 100); OnPropertyChanged(nameof(FromPercent)); } }
    }

    private double _to = 100;
    public double ToPercent
    {
        get => _to;
        set { if (double.IsFinite(value)) { _to = Math.Clamp(value, 0, 100); OnPropertyChanged(nameof(ToPercent)); } }
    }

    /// <summary>Có hạng mục nào CÙNG TÊN (khác Id) — bật ô 'Áp dụng tất cả với mọi hạng mục cùng tên'.</summary>
    public bool HasSameName { get; set; }
    public bool HasExisting { get; set; }
    private bool _sameNameAll;
    public bool SameNameAll
    {
        get => _sameNameAll;
        set { if (_sameNameAll != value) { _sameNameAll = value; OnPropertyChanged(nameof(SameNameAll)); } }
    }
    public string TasksTitle { get; set; } = "";
    public string TasksInfo { get; set; } = "";
    public string SameNameText { get; set; } = "";
    /// <summary>Lời cảnh báo đặt trước chú thích khi đang chọn một hiệu ứng.</summary>
    public string BaseWarn { get; set; } = "";

    public ObservableCollection<AnimChoice> DirChoices { get; } = new();
    private string Ease { get; set; } = "linear";

    /// <summary>
    /// The warning prefix appears only while an effect is selected, so with kind "none" only the
    /// plain hint shows.
    /// </summary>
    public string Hint
    {
        get
        {
            if (BaseWarn is { Length: > 0 } w && IsEffect) return w + " " + KindHint;
            return KindHint;
        }
    }
    /// <summary>Chú thích đang mang lời cảnh báo.</summary>
    public bool HintWarn => BaseWarn is { Length: > 0 } && IsEffect;
    private string KindHint => _kind switch
    {
        "grow" => IsStagger
                ? "Mọc lên lần lượt: từng cấu kiện hiện dần theo hướng đã chọn, cấu kiện ở đầu hướng đi trước (vd cột 1 tầng lần lượt từ trục A)."
                : "Mọc lên: mặt cắt chạy qua cả nhóm cấu kiện theo hướng đã chọn trong thời gian thi công. Sàn đổ bê tông: chọn hướng đổ (Theo +X...).",
        "drop" => "Rơi xuống: cấu kiện từ trên cao hạ về đúng chỗ (tấm lắp ghép, dầm thép). Lần lượt: từng cấu kiện theo thứ tự dọc trục X.",
        "slide" => "Trượt vào: cấu kiện từ chỗ lệch trượt về đúng chỗ theo hướng đã chọn (tấm tường, cửa, vách kính).",
        _ => "Không có hiệu ứng: cấu kiện hiện theo hồ sơ hiển thị 4D (Thi công: tô màu xanh đậm dần, xong thì về màu gốc)."
    }
        + (IsEffect ? " Xong công tác, cấu kiện gốc hiện lại đúng chỗ, đúng màu." : "");
    private void RaiseHint() { OnPropertyChanged(nameof(Hint)); OnPropertyChanged(nameof(HintWarn)); }

    public void Load(TaskEffectDef? d)
    {
        // If _kind is already "none", the KindCode setter returns early. RebuildDirs is therefore
        // called directly so DirChoices is never left empty.
        if (d == null) { KindCode = "none"; RebuildDirs(); return; }
        // d đã Normalize — gán field thẳng
        _kind = d.Kind; _dir = d.Dir; _dist = d.Dist; _order = d.Order;
        // Overlap is stored as a fraction and shown as a whole percent, so 0.5 becomes 50. From
        // and To keep one decimal, so 0.1234 becomes 12.3.
        _overlap = Math.Round(d.Overlap * 100); Ease = d.Ease;
        _from = Math.Round(d.From * 100, 1); _to = Math.Round(d.To * 100, 1);
        RebuildDirs();
        // An empty property name tells bindings that every property changed, which covers all
        // fields written above in one notification.
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// Returns null when the kind is "none". From and To are ordered before dividing by 100, so
    /// from 80 and to 20 give From 0.2 and To 0.8.
    /// </summary>
    public TaskEffectDef? Build() => !IsEffect ? null : new TaskEffectDef
    {
        Kind = _kind, Dir = _dir, Dist = _dist, Order = _order,
        Overlap = _overlap / 100, Ease = Ease,
        From = Math.Min(_from, _to) / 100, To = Math.Max(_from, _to) / 100   // đảo = swap, giữ từ≤tới
    }.Normalize();

}
