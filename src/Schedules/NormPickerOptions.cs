using System.Windows;
using GalvoFen.ViewModels;
using GalvoFen.Models;
using GalvoFen.Services;

namespace GalvoFen.Schedules;

/// <summary>Combobox nguồn định mức.</summary>
public class NormSourceOption
{
    public NormPickerSource Value { get; set; }
    public string Label { get; set; } = "";
}

/// <summary>Một chương/nhóm trong danh sách lọc nhanh bên trái dialog định mức.</summary>
public class NormChapterOption
{
    /// <summary>Mã chương (VD "HA.BT", "SXLD") — click vào để lọc theo chương này.</summary>
    public string Code { get; set; } = "";
    /// <summary>Tên chương (VD "Bê tông", "Sản xuất lắp dựng cấu kiện BT đúc sẵn")</summary>
    public string Name { get; set; } = "";
    /// <summary>Số mã định mức thuộc chương/nhóm này.</summary>
    public int Count { get; set; }
    /// <summary>Hiển thị trong tooltip — VD "Bê tông (12461 mã)".</summary>
    public string Tooltip => string.IsNullOrWhiteSpace(Name) ? $"{Count} mã" : $"{Name} ({Count} mã)";
}
