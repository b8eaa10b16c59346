using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GalvoFen.Models;

/// <summary>
/// Lớp cơ sở cho các dòng báo cáo tổng hợp tài nguyên (thuần mô hình, hỗ trợ binding).
/// </summary>
public abstract class AggregateBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([CallerMemberName] string? n = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    /// <summary>
    /// Returns true only when the value actually changed, so callers can raise change notifications
    /// for dependent properties only on a real change.
    /// </summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? n = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value; OnPropertyChanged(n); return true;
    }
}

/// <summary>Dòng bóc tách vật liệu (hạng mục / nhóm / vật liệu).</summary>
public sealed class MaterialBreakdownRow : AggregateBase
{
    public BreakdownRowKind Kind { get; init; }
    public string Stt { get; init; } = "";
    public string Code { get; init; } = "";
    public string Name { get; init; } = "";
    public string Unit { get; init; } = "";
    public double? Quantity { get; init; }       // khối lượng hạng mục
    public double? Norm { get; init; }           // hao phí định mức
    public double? UnitPrice { get; init; }
    public double? TotalConsumption { get; init; }
    public double? Amount { get; init; }
    /// <summary>
    /// Indent depth: work item 0, group header 1, resource 2.
    /// </summary>
    public int Level => Kind == BreakdownRowKind.WorkItem ? 0 : (Kind == BreakdownRowKind.GroupHeader ? 1 : 2);
    public bool IsWorkItem => Kind == BreakdownRowKind.WorkItem;
    public bool IsGroup => Kind == BreakdownRowKind.GroupHeader;
    public bool IsResource => Kind == BreakdownRowKind.Resource;
    public ResourceType? ResType { get; init; }
    public string TechnicalTooltip { get; init; } = "";
    public string PriceTooltip { get; init; } = "";
}

/// <summary>Dòng so sánh giá (vật liệu / nhân công / máy); giá công bố chỉnh được.</summary>
public sealed class PriceCompareRow : AggregateBase
{
    private double _announcedPrice;
    public int Stt { get; set; }
    public ResourceType Type { get; init; }
    public string Code { get; init; } = "";
    public string Name { get; init; } = "";
    public string Unit { get; init; } = "";
    public double Quantity { get; init; }
    public double BasePrice { get; init; }
    public string SourceDocument { get; init; } = "";   // tài liệu nguồn của giá gốc
    public string PriceSourceLocation { get; init; } = ""; // nguồn tham khảo điều chỉnh (VD: mã TTG)
    public bool IsPercentRow { get; init; }              // dòng "Vật liệu khác/ Máy khác (%)" — giá CỐ ĐỊNH, chỉ xem
    public bool HasPriceSourceLocation => !string.IsNullOrWhiteSpace(PriceSourceLocation);
    public string PriceSourceLocationDisplay => HasPriceSourceLocation ? PriceSourceLocation : "Định mức gốc (mặc định)";
    public double AnnouncedPrice
    {
        get => _announcedPrice;
        // Percent rows ignore input and snap back to BasePrice; the dependent UnitDiff, TotalDiff
        // and AnnouncedAmount are notified only when the stored value changes.
        set { if (IsPercentRow) value = BasePrice; if (Set(ref _announcedPrice, value)) { OnPropertyChanged(nameof(UnitDiff)); OnPropertyChanged(nameof(TotalDiff)); OnPropertyChanged(nameof(AnnouncedAmount)); } }
    }
    public double UnitDiff => AnnouncedPrice - BasePrice;
    /// <summary>
    /// The difference is taken on rounded amounts, so it can differ from UnitDiff * Quantity by the
    /// rounding step.
    /// </summary>
    public double TotalDiff => AnnouncedAmount - BaseAmount;
    public double BaseAmount => ReportMoney.R(BasePrice * Quantity);
    public double AnnouncedAmount => ReportMoney.R(AnnouncedPrice * Quantity);
}

/// <summary>
/// Căn cứ pháp lý — dữ liệu tĩnh, chỉ đọc; hiển thị một lần ở phụ lục.
/// </summary>
public sealed class LegalReference
{
    public string DocCode { get; init; } = "";        // Số hiệu văn bản
    public string Title { get; init; } = "";          // Tên văn bản
    public string Issuer { get; init; } = "";         // Cơ quan ban hành
    public string EffectiveDate { get; init; } = "";  // Ngày hiệu lực
    public string Relevance { get; init; } = "";      // Nội dung liên quan
    public string Url { get; init; } = "";            // Đường dẫn văn bản
}

/// <summary>Danh mục căn cứ pháp lý cho phụ lục (một lần, không lặp từng dòng).</summary>
public static class LegalReferenceCatalog
{
    /// <summary>
    /// Shared static collection; any edit made through it is visible to every consumer.
    /// </summary>
    public static System.Collections.ObjectModel.ObservableCollection<LegalReference> All { get; } =
        new System.Collections.ObjectModel.ObservableCollection<LegalReference>
        {
            new() { DocCode = "Luật Xây dựng 50/2014/QH13", Title = "Luật Xây dựng (sửa đổi, bổ sung bởi Luật 62/2020/QH14)",
                    Issuer = "Quốc hội", EffectiveDate = "01/01/2015 (sửa đổi hiệu lực 01/01/2021)",
                    Relevance = "Khung pháp lý gốc về quản lý chi phí đầu tư xây dựng." },
            new() { DocCode = "NĐ 10/2021/NĐ-CP", Title = "Nghị định về quản lý chi phí đầu tư xây dựng",
                    Issuer = "Chính phủ", EffectiveDate = "09/02/2021",
                    Relevance = "Nguyên tắc xác định, quản lý chi phí; cơ cấu tổng mức đầu tư & dự toán xây dựng." },
            new() { DocCode = "TT 11/2021/TT-BXD", Title = "Thông tư hướng dẫn xác định và quản lý chi phí đầu tư xây dựng",
                    Issuer = "Bộ Xây dựng", EffectiveDate = "15/10/2021",
                    Relevance = "Phương pháp lập dự toán; bảng tổng hợp chi phí; xử lý chênh lệch giá vật liệu, nhân công, máy." },
            new() { DocCode = "TT 12/2021/TT-BXD", Title = "Thông tư ban hành định mức xây dựng",
                    Issuer = "Bộ Xây dựng", EffectiveDate = "15/10/2021",
                    Relevance = "Định mức hao phí vật liệu, nhân công, máy thi công cho từng công tác (mã hiệu AF, AB…)." },
            new() { DocCode = "TT 13/2021/TT-BXD", Title = "Thông tư hướng dẫn xác định các chỉ tiêu kinh tế kỹ thuật và đo bóc khối lượng công trình",
                    Issuer = "Bộ Xây dựng", EffectiveDate = "15/10/2021",
                    Relevance = "Xác định giá vật liệu, đơn giá nhân công, giá ca máy & thiết bị thi công làm cơ sở tính chênh lệch." }
        };
}
