using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GalvoFen.Models;

/// <summary>
/// Model hiển thị một dòng bảng tổng hợp chi phí: dòng chi tiết, dòng mục,
/// dòng phần, dòng tổng hoặc dòng tổng cộng.
/// </summary>
public sealed class MucSummaryRow : INotifyPropertyChanged
{
    public string Stt { get; init; } = "";
    public string Content { get; init; } = "";
    public string Formula { get; init; } = "";
    public string Symbol { get; init; } = "";
    public SummaryRowStyle RowStyle { get; init; } = SummaryRowStyle.Detail;

    /// <summary>
    /// Unlike the init-only fields, Value can change after creation, so it raises both Value and
    /// HasValue, on which it depends.
    /// </summary>
    public double Value
    {
        get => _value;
        set { if (_value == value) return; _value = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasValue)); }
    }
    private double _value;

    /// <summary>False khi dòng chi tiết có Value = 0 (XAML ẩn ô tiền).</summary>
    public bool HasValue => RowStyle != SummaryRowStyle.Detail || _value != 0;

    public bool IsSection => RowStyle == SummaryRowStyle.Section;
    public bool IsItem => RowStyle == SummaryRowStyle.Item;
    public bool IsTotal => RowStyle == SummaryRowStyle.Total;
    public bool IsGrandTotal => RowStyle == SummaryRowStyle.GrandTotal;

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? n = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}
