using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GalvoFen.Models;

/// <summary>
/// Model cho bảng Gói thầu (Mẫu số 11). Dòng công việc thì Mã hiệu / Danh mục /
/// ĐVT / Khối lượng / Đơn giá dự thầu có giá trị; dòng Tổng cộng + GRAND TOTAL
/// chỉ có tên + Thành tiền (ô công việc để trống).
/// </summary>
public sealed class BidTableRow : INotifyPropertyChanged
{
    /// <summary>
    /// Only work rows fill Code, Unit, Quantity and the two unit prices; total rows leave them at
    /// their defaults and carry just a name and BidAmount.
    /// </summary>
    public string Code { get; init; } = "";
    public string Content { get; init; } = "";
    public string Unit { get; init; } = "";
    public double Quantity { get; init; }
    /// <summary>Đơn giá dự toán tương ứng (KHÔNG XUẤT, chỉ dùng để tính).</summary>
    public double EstimateUnitPrice { get; init; }
    public double BidUnitPrice { get; init; }
    /// <summary>
    /// Stored as given, not recomputed from Quantity × BidUnitPrice, so totals and work lines print
    /// the same field.
    /// </summary>
    public double BidAmount { get; init; }
    public BidRowKind RowKind { get; init; }

    /// <summary>
    /// True chỉ ở dòng Công việc — Khối lượng/Đơn giá/Thành tiền đều có giá trị.
    /// </summary>
    public bool HasUnitColumns => RowKind == BidRowKind.Work;

    public bool IsWork => RowKind == BidRowKind.Work;
    public bool IsGrandTotal => RowKind == BidRowKind.GrandTotal;

    /// <summary>
    /// All properties are init-only, so nothing raises this event; it exists so WPF binding does
    /// not fall back to property descriptors.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? n = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}
