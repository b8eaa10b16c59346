using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GalvoFen.Models;

/// <summary>
/// Hạng mục con trong một <see cref="OtherCostItem"/>. Mỗi sub-item có tên
/// hạng mục, đơn vị tính, khối lượng, đơn giá và ghi chú. <see cref="Amount"/> chỉ đọc = KL × ĐG.
/// </summary>
public class OtherCostSubItem : INotifyPropertyChanged
{
    private string _workName = "";
    private string _unit = "";
    private double _quantity;
    private double _unitPrice;
    private string _notes = "";

    /// <summary>Tên hạng mục (VD "Giám sát khảo sát địa hình").</summary>
    public string WorkName { get => _workName; set { _workName = value ?? ""; OnPropertyChanged(); } }

    /// <summary>Đơn vị tính (VD "tháng", "lần", "điểm", "m2").</summary>
    public string Unit { get => _unit; set { _unit = value ?? ""; OnPropertyChanged(); } }

    /// <summary>Khối lượng >= 0, tác động vào <see cref="Amount"/>.</summary>
    public double Quantity
    {
        get => _quantity;
        // Changes under 0.0001 are ignored and raise no notification. Negative input is clamped to
        // 0, so setting -5 stores 0 and Amount is re-notified.
        set { if (Math.Abs(_quantity - value) < 0.0001) return; _quantity = Math.Max(0, value); OnPropertyChanged(); OnPropertyChanged(nameof(Amount)); }
    }

    /// <summary>Đơn giá (VNĐ) >= 0, tác động vào <see cref="Amount"/>.</summary>
    public double UnitPrice
    {
        get => _unitPrice;
        // Changes under 0.01 are ignored and raise no notification. Negative prices are clamped to
        // 0, so Amount stays at or above 0.
        set { if (Math.Abs(_unitPrice - value) < 0.01) return; _unitPrice = Math.Max(0, value); OnPropertyChanged(); OnPropertyChanged(nameof(Amount)); }
    }

    /// <summary>Thành tiền = Khối lượng × Đơn giá. Chỉ đọc, tự tính.</summary>
    public double Amount => _quantity * _unitPrice;

    public string Notes { get => _notes; set { _notes = value ?? ""; OnPropertyChanged(); } }

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
