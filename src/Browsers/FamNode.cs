using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace GalvoFen.Browsers;

public enum FamKind { Group, Family, Type }

/// <summary>
/// Một nút của cây Thư viện trong trình duyệt dự án: nhóm → họ → loại (hoặc gói thư viện).
/// Nút dựng lại mỗi lần làm mới; FamilyTree.Merge giữ nút cũ theo Key rồi chép giá trị mới vào (CopyFrom),
/// nên trạng thái mở rộng còn nguyên. Ảnh loại giải mã lười theo khoá (SetImage).
/// </summary>
public sealed class FamNode : INotifyPropertyChanged
{
    public string Key { get; set; } = "";
    public FamKind Kind { get; set; }
    /// Nguồn loại: ret, lib, param, site...
    public string Src { get; set; } = "";
    public string FamilyId { get; set; } = "";
    public string TypeId { get; set; } = "";
    public string Glyph { get; set; } = "";
    /// 0 = loại của dự án, 1 = loại có sẵn, 2 = loại có sẵn đã sửa.
    public int Lock { get; set; }
    public bool ReadOnly { get; set; }
    public bool Broken { get; set; }
    /// Gói thư viện chưa dùng.
    public bool Free { get; set; }
    public FamNode? Parent { get; set; }
    public ObservableCollection<FamNode> Kids { get; } = new();

    string _name = "", _tip = "";
    int _count;
    bool _expanded, _shown = true;
    public string Name { get => _name; set => Set(ref _name, value); }
    public string Tip { get => _tip; set => Set(ref _tip, value); }
    /// Số đối tượng đang dùng.
    public int Count { get => _count; set { if (Set(ref _count, value)) On(nameof(CountText)); } }
    public string CountText => _count > 0 ? _count.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("vi-VN")) : "";
    public bool IsExpanded { get => _expanded; set => Set(ref _expanded, value); }
    /// Còn hiện sau khi lọc.
    public bool IsShown { get => _shown; set => Set(ref _shown, value); }

    string? _imageKey;
    System.Func<ImageSource?>? _make;
    ImageSource? _image;
    bool _made;

    /// Ảnh của nút, giải mã lần đầu khi cần.
    public ImageSource? Image
    {
        get
        {
            if (!_made && _make != null) { _made = true; try { _image = _make(); } catch { _image = null; } }
            return _image;
        }
    }

    /// Đặt nguồn ảnh theo khoá; khoá không đổi thì giữ ảnh đã giải mã.
    public void SetImage(string key, System.Func<ImageSource?>? make)
    {
        if (key == _imageKey && _made) return;
        _imageKey = key; _make = make; _made = false; _image = null;
        On(nameof(Image));
    }

    /// Chép giá trị của nút dựng mới vào nút đang hiện (giữ Kids, IsExpanded, IsShown).
    public void CopyFrom(FamNode s)
    {
        Kind = s.Kind; Src = s.Src; FamilyId = s.FamilyId; TypeId = s.TypeId; Glyph = s.Glyph;
        Lock = s.Lock; ReadOnly = s.ReadOnly; Broken = s.Broken; Free = s.Free;
        Name = s.Name; Tip = s.Tip; Count = s.Count;
        if (s._imageKey != null) SetImage(s._imageKey, s._make);
        On(null);
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    void On(string? n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    bool Set<T>(ref T f, T v, [CallerMemberName] string? n = null)
    {
        if (EqualityComparer<T>.Default.Equals(f, v)) return false;
        f = v; On(n); return true;
    }
}
