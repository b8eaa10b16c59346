using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using GalvoFen.Phasing;

namespace GalvoFen.Anim4D;

/// <summary>Một dòng trên bảng chọn tờ: được chọn hay không, mã và tên.</summary>
public sealed class SiteSheetPick : INotifyPropertyChanged
{
    /// <summary>
    /// Code and Title start from the sheet type's own code and name, so an unedited row keeps the
    /// type's defaults.
    /// </summary>
    public SiteSheetPick(SiteSheetType t) { Type = t; _code = t.Code; _title = t.Name; }

    public SiteSheetType Type { get; }
    public string Group => Type.Group;
    public string Hint => Type.Hint;

    private bool _on;
    public bool On
    {
        get => _on;
        set { if (_on != value) { _on = value; Raise(); } }
    }

    private string _code;
    public string Code
    {
        get => _code;
        // Null becomes empty and spaces are trimmed before comparing, so typing only spaces around
        // the same text raises no change.
        set { value = (value ?? "").Trim(); if (_code != value) { _code = value; Raise(); } }
    }

    private string _title;
    public string Title
    {
        get => _title;
        set { value = (value ?? "").Trim(); if (_title != value) { _title = value; Raise(); } }
    }

    /// <summary>Ngày của tờ, chỉ giữ phần ngày; null là không có.</summary>
    private DateTime? _date;
    public DateTime? Date
    {
        get => _date;
        set
        {
            // The check compares the raw value, so a new time on the same day still stores the
            // same date and raises a change.
            if (_date == value) return;
            // Only the day part is kept; 14:30 on a given day is stored as midnight of that day.
            _date = value is null ? null : value.Value.Date;
            Raise();
        }
    }

    public System.Collections.Generic.List<Phasing.PhaseView3D.Item> PhaseOptions { get; set; } = [];
    private string _phaseChoice = "";
    public string PhaseChoice
    {
        get => _phaseChoice;
        // Null is stored as empty, so bindings never see null and empty means no phase chosen.
        set { value ??= ""; if (_phaseChoice != value) { _phaseChoice = value; Raise(); } }
    }
    public string PhaseTip { get; set; } = "";

    /// <summary>Tờ này đã có trong model: mã, tên và ngày không sửa được.</summary>
    public bool Exists { get; init; }

    /// <summary>Số cổng, số hố và số tầng chống, dùng cho dòng trạng thái.</summary>
    public int Gates { get; init; }
    public int Pits { get; init; }
    public int Levels { get; init; }

    public bool CanPick => true;
    public bool CanEdit => !Exists;
    /// <summary>Chỉ sửa ngày được với tờ theo giai đoạn chưa có.</summary>
    public bool CanDate => !Exists && Type.IsPhase;
    public Visibility DateVisibility => Type.IsPhase ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// The first matching flag decides the text, so PerGate wins over PerStage, and a PerPit type
    /// with Set "dig" is caught before PerLevel and plain PerPit.
    /// </summary>
    public string StateText => Type.PerGate
        ? (Exists ? "Đã có tờ, tick để thêm tờ cổng mới" : Gates > 0 ? $"Mỗi cổng 1 tờ ({Gates} cổng)" : "Chưa có cổng công trình")
        : Type.PerStage ? (Exists ? "Đã có tờ, tick để thêm đợt mới" : Pits > 0 ? $"Mỗi đợt đào 1 tờ ({Levels} đợt)" : "Chưa có hố có kế hoạch đào")
        : Type.PerPit && Type.Set == "dig" ? (Exists ? "Đã có tờ, tick để cập nhật, thêm hố mới" : Pits > 0 ? $"Mỗi hố 1 tờ ({Pits} hố)" : "Chưa có hố có kế hoạch đào")
        : Type.PerLevel ? (Exists ? "Đã có tờ, tick để cập nhật, thêm tầng mới" : Pits > 0 ? $"Mỗi tầng chống 1 tờ ({Levels} tầng)" : "Chưa có hố có hệ chống")
        : Type.PerPit ? (Exists ? "Đã có tờ, tick để cập nhật, thêm hố mới" : Pits > 0 ? $"Mỗi hố 1 tờ ({Pits} hố)" : "Chưa có hố có hệ chống")
        : Exists ? "Đã có tờ, tick để cập nhật" : "";
    public string TablesText => Type.TablesText;

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Raise([CallerMemberName] string? p = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
}
