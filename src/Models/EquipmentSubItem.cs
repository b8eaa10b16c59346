using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GalvoFen.Models;

/// <summary>
/// Breakdown line for one equipment item.
/// Total = Qty × (Unit price + Labor price).
/// </summary>
public class EquipmentSubItem : INotifyPropertyChanged
{
    public string Id { get; set; } = Guid.NewGuid().ToString();

    private EquipmentCategory _category;
    /// <summary>Loại thiết bị.</summary>
    public EquipmentCategory Category
    {
        get => _category;
        set => Set(ref _category, value);
    }

    private string _stt = string.Empty;
    public string Stt { get => _stt; set => Set(ref _stt, value); }

    /// <summary>Thứ tự sắp xếp dạng số.</summary>
    public long SortSeq { get; set; }

    private string _code = string.Empty;
    public string Code { get => _code; set => Set(ref _code, value); }

    private string _name = "Thiết bị mới";
    public string Name { get => _name; set => Set(ref _name, value); }

    private string _unit = "bộ";
    public string Unit { get => _unit; set => Set(ref _unit, value); }

    private string _specification = string.Empty;
    public string Specification { get => _specification; set => Set(ref _specification, value); }

    private string _manufacturer = string.Empty;
    public string Manufacturer { get => _manufacturer; set => Set(ref _manufacturer, value); }

    private string _countryOfOrigin = string.Empty;
    public string CountryOfOrigin { get => _countryOfOrigin; set => Set(ref _countryOfOrigin, value); }

    private string _modelCode = string.Empty;
    public string ModelCode { get => _modelCode; set => Set(ref _modelCode, value); }

    private double _quantity = 1.0;
    public double Quantity
    {
        get => _quantity;
        set
        {
            // Quantity feeds MaterialAmount, LaborAmount and Total, so all three are notified.
            // There is no clamp here, unlike the price fields further down.
            if (Set(ref _quantity, value))
            {
                OnPropertyChanged(nameof(MaterialAmount));
                OnPropertyChanged(nameof(LaborAmount));
                OnPropertyChanged(nameof(Total));
            }
        }
    }

    private double _unitPrice;
    public double UnitPrice
    {
        get => _unitPrice;
        set
        {
            if (Set(ref _unitPrice, value))
            {
                OnPropertyChanged(nameof(MaterialAmount));
                OnPropertyChanged(nameof(Total));
            }
        }
    }

    private double _laborUnitPrice;
    public double LaborUnitPrice
    {
        get => _laborUnitPrice;
        set
        {
            if (Set(ref _laborUnitPrice, value))
            {
                OnPropertyChanged(nameof(LaborAmount));
                OnPropertyChanged(nameof(Total));
            }
        }
    }

    public double MaterialAmount => Quantity * UnitPrice;
    public double LaborAmount => Quantity * LaborUnitPrice;
    public double Total => MaterialAmount + LaborAmount;

    private string _priceSource = string.Empty;
    public string PriceSource { get => _priceSource; set => Set(ref _priceSource, value); }

    private string _notes = string.Empty;
    public string Notes { get => _notes; set => Set(ref _notes, value); }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }

    // ─── Bảng tính đơn giá thiết bị ───
    // User nhập giá gốc + thuế NK, VAT và các khoản phí theo đơn vị;
    // UnitPrice được tính lại khi UsePriceBreakdown bật.
    // Tắt UsePriceBreakdown để nhập UnitPrice thủ công.

    private bool _usePriceBreakdown;
    /// <summary>Bật → tự tính UnitPrice từ Base × (1+duty) + VAT + các khoản đi kèm. Tắt → user nhập thủ công UnitPrice.</summary>
    public bool UsePriceBreakdown
    {
        get => _usePriceBreakdown;
        set
        {
            if (Set(ref _usePriceBreakdown, value))
            {
                // When breakdown is switched on with no base price, the current manual UnitPrice
                // becomes BasePrice, so the recalculation does not wipe the price to 0. This
                // assigns the field directly, skipping BasePrice's own recalculation and
                // notification.
                if (value && _basePrice <= 0 && UnitPrice > 0) _basePrice = UnitPrice;
                // This runs in both directions; turning breakdown off only raises notifications
                // and leaves UnitPrice at its last computed value.
                RecalcUnitPrice();
                OnPropertyChanged(nameof(ComputedUnitPrice));
                OnPropertyChanged(nameof(IsImported));
                OnPropertyChanged(nameof(ImportTaxAmount));
                OnPropertyChanged(nameof(VatAmount));
                OnPropertyChanged(nameof(TaxTotal));
            }
        }
    }

    private double _basePrice;
    /// <summary>Giá gốc thiết bị (chưa gồm thuế và các khoản phí).</summary>
    public double BasePrice
    {
        get => _basePrice;
        set { if (Set(ref _basePrice, Math.Max(0, value))) RecalcUnitPrice(); }
    }

    private double _importDutyRate;
    /// <summary>Thuế NK (decimal, vd 0.05 = 5%). 0 nếu hàng nội địa.</summary>
    public double ImportDutyRate
    {
        get => _importDutyRate;
        // IsImported and ImportTaxAmount depend directly on the duty rate, so they are notified
        // here as well as through RecalcUnitPrice.
        set { if (Set(ref _importDutyRate, Math.Max(0, value))) { RecalcUnitPrice(); OnPropertyChanged(nameof(IsImported)); OnPropertyChanged(nameof(ImportTaxAmount)); } }
    }

    private double _vatRate = 0.08; // 8% mặc định
    /// <summary>Thuế GTGT (decimal, vd 0.08).</summary>
    public double VatRate
    {
        get => _vatRate;
        // Negative rates are clamped to 0; a rate above 1 is accepted as it is.
        set { if (Set(ref _vatRate, Math.Max(0, value))) { RecalcUnitPrice(); OnPropertyChanged(nameof(VatAmount)); } }
    }

    private double _inlandTransportPerUnit;
    /// <summary>Chi phí vận chuyển nội địa (đến công trình, bốc dỡ) cho một đơn vị.</summary>
    public double InlandTransportPerUnit
    {
        get => _inlandTransportPerUnit;
        set { if (Set(ref _inlandTransportPerUnit, Math.Max(0, value))) RecalcUnitPrice(); }
    }

    private double _storagePerUnit;
    /// <summary>Phí lưu kho thiết bị.</summary>
    public double StoragePerUnit
    {
        get => _storagePerUnit;
        set { if (Set(ref _storagePerUnit, Math.Max(0, value))) RecalcUnitPrice(); }
    }

    private double _preservationPerUnit;
    /// <summary>Chi phí bảo quản.</summary>
    public double PreservationPerUnit
    {
        get => _preservationPerUnit;
        set { if (Set(ref _preservationPerUnit, Math.Max(0, value))) RecalcUnitPrice(); }
    }

    private double _otherImportFeePerUnit;
    /// <summary>Phí NK khác.</summary>
    public double OtherImportFeePerUnit
    {
        get => _otherImportFeePerUnit;
        // TaxTotal includes this fee, even though the fee is not a tax.
        set { if (Set(ref _otherImportFeePerUnit, Math.Max(0, value))) { RecalcUnitPrice(); OnPropertyChanged(nameof(TaxTotal)); } }
    }

    /// <summary>Thiết bị NK = có thuế NK > 0.</summary>
    public bool IsImported => _importDutyRate > 0;

    /// <summary>Số tiền thuế NK = BasePrice × ImportDutyRate.</summary>
    public double ImportTaxAmount => _basePrice * _importDutyRate;

    /// <summary>Số tiền thuế GTGT = (BasePrice + ImportTaxAmount) × VatRate.</summary>
    public double VatAmount => (_basePrice + ImportTaxAmount) * _vatRate;

    /// <summary>Tổng thuế + phí NK khác = ImportTaxAmount + VatAmount + OtherImportFeePerUnit.</summary>
    public double TaxTotal => ImportTaxAmount + VatAmount + _otherImportFeePerUnit;

    /// <summary>Đơn giá tính được = BasePrice + vận chuyển nội địa + lưu kho + bảo quản + TaxTotal (cho một đơn vị).
    /// Được gán vào UnitPrice khi UsePriceBreakdown = true.</summary>
    public double ComputedUnitPrice => _basePrice + _inlandTransportPerUnit + _storagePerUnit + _preservationPerUnit + TaxTotal;

    /// <summary>
    /// Worked example: Base 1,000, duty 0.05 gives ImportTax 50; VAT 0.08 × 1,050 gives 84; other
    /// fee 10 gives TaxTotal 144; adding transport 20, storage 5 and preservation 1 gives
    /// ComputedUnitPrice 1,170.
    /// </summary>
    private void RecalcUnitPrice()
    {
        OnPropertyChanged(nameof(ComputedUnitPrice));
        OnPropertyChanged(nameof(ImportTaxAmount));
        OnPropertyChanged(nameof(VatAmount));
        OnPropertyChanged(nameof(TaxTotal));
        // When breakdown is off, a manual UnitPrice is never overwritten by a change to any
        // breakdown field.
        if (_usePriceBreakdown)
        {
            // Push computed value back to UnitPrice; MaterialAmount/Total recompute via UnitPrice setter.
            UnitPrice = ComputedUnitPrice;
        }
    }
}
