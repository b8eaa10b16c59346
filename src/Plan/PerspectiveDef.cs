using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GalvoFen.Plan;

/// <summary>
/// Một phối cảnh 3D: góc nhìn + môi trường riêng (giờ, nắng, mưa) + mặt cắt.
/// INotifyPropertyChanged để cột Tab hiển thị cập nhật ngay khi đổi tên.
/// </summary>
public sealed class PerspectiveDef : INotifyPropertyChanged
{
    /// <summary>
    /// A view whose Id equals this value is treated as the project's main 3D view.
    /// </summary>
    public const string MainId = "main";

    public string Id { get; init; } = "";
    private string _name = "";
    public string Name
    {
        get => _name;
        set
        {
            // The check runs before null is turned into "", so assigning null when the name is
            // already "" still raises change events.
            if (_name == value) return;
            _name = value ?? "";
            Raise();
            // Display and TabTitle are computed from Name, so bound columns and tabs only refresh
            // if their names are raised here too.
            Raise(nameof(Display));
            Raise(nameof(TabTitle));
        }
    }
    public string Camera { get; set; } = "";
    public string Env { get; set; } = "";
    public string Section { get; set; } = "";
    public string LockCamera { get; set; } = "";
    public string Crop { get; set; } = "";

    private bool _locked;
    /// <summary>Khoá góc nhìn của phối cảnh.</summary>
    public bool Locked
    {
        get => _locked;
        // ToolTip text includes the lock notice, so it must be raised alongside Locked.
        set { if (_locked == value) return; _locked = value; Raise(); Raise(nameof(ToolTip)); }
    }

    private string _summary = "";
    /// <summary>Tóm tắt nội dung phối cảnh, hiển thị trong ToolTip.</summary>
    public string Summary
    {
        get => _summary;
        set { if (_summary == value) return; _summary = value ?? ""; Raise(); Raise(nameof(ToolTip)); }
    }

    /// <summary>Khung 3D chính của dự án.</summary>
    public bool IsMain => Id == MainId;

    /// <summary>Khoá chung của phối cảnh trong bảng mục (không trùng với khoá tab model).</summary>
    public string Key => "persp:" + Id;
    /// <summary>Tên hiển thị trong cột tab.</summary>
    public string Display => Name;
    /// <summary>Tab mở được hiển thị phân biệt với tab model.</summary>
    public string TabTitle => "📷 " + Name;
    /// <summary>
    /// The main view gets a fixed text that ignores Name, Summary and Locked; an empty Summary
    /// drops the ": " part.
    /// </summary>
    public string ToolTip => IsMain
        ? "Khung 3D chính của dự án. Chuột phải, Nhân bản để tạo phối cảnh có góc nhìn, giờ, nắng, mưa riêng."
        : $"Phối cảnh {Name}{(string.IsNullOrEmpty(Summary) ? "" : ": " + Summary)}." +
          (Locked ? " Đã khoá góc nhìn." : "") + " Nhấp đúp để mở, góc nhìn và môi trường chỉnh trong tab được lưu lại.";

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Raise([CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    public override string ToString() => Display;
}
