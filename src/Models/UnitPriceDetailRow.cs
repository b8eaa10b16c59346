using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GalvoFen.Models;

/// <summary>
/// Model cho DataGrid Bảng chiết tính VL-NC-M. Một row có thể là: dòng công việc,
/// group header VL/NC/M, resource row, hoặc dòng tổng của công việc.
/// </summary>
public sealed class UnitPriceDetailRow : INotifyPropertyChanged
{
    public string Code { get; init; } = "";
    public string Content { get; init; } = "";
    public string Unit { get; init; } = "";
    public double Consumption { get; init; }
    public double UnitPrice { get; init; }
    public double Amount { get; init; }
    /// <summary>Hồ sơ nguồn của đơn giá.</summary>
    public string SourceDocument { get; init; } = "";
    public UnitPriceRowKind RowKind { get; init; } = UnitPriceRowKind.Resource;
    /// <summary>Tooltip kỹ thuật.</summary>
    public string TechnicalTooltip { get; init; } = "";
    /// <summary>Tooltip giá: giá gốc + nguồn hồ sơ.</summary>
    public string PriceTooltip { get; init; } = "";

    // Visibility flags: cột Consumption/UnitPrice chỉ hiện ở resource row;
    // Amount hiện ở resource row và dòng tổng của công việc.
    public bool HasConsumption => RowKind == UnitPriceRowKind.Resource;
    /// <summary>
    /// Consumption and UnitPrice are blank on work, group header and work total rows.
    /// </summary>
    public bool HasUnitPrice => RowKind == UnitPriceRowKind.Resource;
    /// <summary>
    /// Group header rows show no amount; the work's total appears only on its WorkTotal row.
    /// </summary>
    public bool HasAmount => RowKind == UnitPriceRowKind.Resource || RowKind == UnitPriceRowKind.WorkTotal;
    public bool IsWork => RowKind == UnitPriceRowKind.Work;
    public bool IsResourceGroup => RowKind == UnitPriceRowKind.ResourceGroup;
    public bool IsResource => RowKind == UnitPriceRowKind.Resource;
    public bool IsWorkTotal => RowKind == UnitPriceRowKind.WorkTotal;

    /// <summary>
    /// Properties are init-only, so this event is never raised; it is kept for WPF binding.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? n = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}
