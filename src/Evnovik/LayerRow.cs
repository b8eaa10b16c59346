using System;
using System.Windows;
using System.Windows.Controls;
using GalvoFen.Panels;
using WinBrushes = System.Windows.Media.Brushes;
using WinColor = System.Windows.Media.Color;

namespace GalvoFen.Evnovik;

/// <summary>
/// Một dòng lớp vật liệu: lớp Lõi kết cấu (Core) hoặc một lớp thường.
/// </summary>
public sealed class LayerRow : System.ComponentModel.INotifyPropertyChanged
{
    public bool Core { get; init; }

    /// <summary>
    /// Starts as "finish". Assigning null to Fn stores "finish", not null.
    /// </summary>
    string _fn = "finish";
    /// <summary>Chức năng của lớp.</summary>
    public string Fn
    {
        get => _fn;
        // Change is tested before null is replaced, so setting null when the value is already the
        // default still fires both notifications.
        set { if (_fn != value) { _fn = value ?? "finish"; On(); Changed?.Invoke(); } }
    }

    string _mat = "";
    public string Mat
    {
        get => _mat;
        set { if (_mat != value) { _mat = value ?? ""; On(); Changed?.Invoke(); } }
    }

    string _thick = "";
    public string Thick
    {
        get => _thick;
        set { if (_thick != value) { _thick = value ?? ""; On(); Changed?.Invoke(); } }
    }

    /// <summary>Mã vật liệu chuẩn (có thể bỏ trống).</summary>
    public string MatId { get; set; } = "";
    /// <summary>Vật liệu của Lõi kết cấu.</summary>
    public string CoreMat { get; init; } = "";
    /// <summary>Bề dày của Lõi kết cấu (chữ).</summary>
    public string CoreThick { get; init; } = "";
    /// <summary>Tên hiển thị lớp Lõi kết cấu.</summary>
    public string CoreName { get; init; } = "Lõi kết cấu";

    /// <summary>
    /// No raises only PropertyChanged and not Changed, so renumbering does not mark the layers as
    /// edited.
    /// </summary>
    int _no;
    /// <summary>Số thứ tự của lớp.</summary>
    public int No
    {
        get => _no;
        set { if (_no != value) { _no = value; On(); } }
    }

    bool _var;
    public bool Var
    {
        get => _var;
        set { if (_var != value) { _var = value; On(); Changed?.Invoke(); } }
    }
    public bool CoreEdit { get; init; }

    /// <summary>
    /// The Core row shows a read-only thickness unless CoreEdit allows editing; this and
    /// ThickLockVis are always opposite.
    /// </summary>
    public Visibility ThickEditVis =>
        Core && !CoreEdit ? Visibility.Collapsed : Visibility.Visible;

    public Visibility ThickLockVis =>
        Core && !CoreEdit ? Visibility.Visible : Visibility.Collapsed;

    public string ThickTip =>
        !Core ? "Bề dày lớp (mm, đo vuông góc mặt lớp). Lớp Chống thấm, Sơn bả, Khung xương để 0 được (chỉ tính diện tích)"
              : $"Bề dày {CoreName.ToLowerInvariant()} (mm). Bề dày của loại là tổng bề dày {CoreName.ToLowerInvariant()} và các lớp";

    /// <summary>Vật liệu bị khoá, không sửa được ở dòng này.</summary>
    public bool MatLocked { get; init; }

    public Visibility EditVis => Core ? Visibility.Collapsed : Visibility.Visible;
    public Visibility CoreVis => Core ? Visibility.Visible : Visibility.Collapsed;
    public Visibility MatEditVis => MatLocked ? Visibility.Collapsed : Visibility.Visible;
    public Visibility MatLockVis => MatLocked ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Only the Core row shows a hint when it has no material.
    /// </summary>
    public string MatHint => Core ? "Chưa gán (màu mặc định)" : "";

    /// <summary>
    /// Changed fires only for content edits (Fn, Mat, Thick, Var). PropertyChanged also covers No.
    /// </summary>
    public event Action? Changed;
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    void On([System.Runtime.CompilerServices.CallerMemberName] string? n = null)
        => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));
}
