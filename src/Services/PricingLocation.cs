using System.Collections.Generic;
using GalvoFen.Models;

namespace GalvoFen.Services;

/// <summary>
/// Vị trí áp dụng đơn giá cho dự toán, chọn MỘT LẦN cho cả dự toán: lấy từ tỉnh/phường/vùng của dự toán
/// (EstimateProject), kèm các lựa chọn nguồn giá riêng của dự toán.
/// </summary>
public readonly struct PricingLocation
{
    public string ProvinceCode { get; }
    public string? WardCode { get; }
    public string? Region { get; }

    /// <summary>Nguồn giá chọn riêng theo tài nguyên cho dự toán hiện tại; null = dự toán chưa chọn.</summary>
    public IReadOnlyDictionary<string, ResourcePriceBinding>? Bindings { get; }
    public LaborPriceLevel? Level { get; }                         // mức giá nhân công; null = mặc định
    public string? MachineRegulationCode { get; }                  // mã quy định ca máy; null = mặc định
    public IReadOnlyList<AliasSupplierChoice>? AliasSupplierChoices { get; }   // lựa chọn NCC theo alias

    public PricingLocation(string? provinceCode, string? wardCode, string? region,
        IReadOnlyDictionary<string, ResourcePriceBinding>? bindings = null,
        LaborPriceLevel? level = null, string? machineRegulationCode = null,
        IReadOnlyList<AliasSupplierChoice>? aliasSupplierChoices = null)
    {
        // Province is never null: a blank code becomes "" so HasProvince can test length alone.
        ProvinceCode = string.IsNullOrWhiteSpace(provinceCode) ? "" : provinceCode!.Trim();
        // Ward, region and machine code become null when blank, so callers only need a null check
        // for "not set".
        WardCode = string.IsNullOrWhiteSpace(wardCode) ? null : wardCode!.Trim();
        Region = string.IsNullOrWhiteSpace(region) ? null : region!.Trim();
        Bindings = bindings;
        Level = level;
        MachineRegulationCode = string.IsNullOrWhiteSpace(machineRegulationCode) ? null : machineRegulationCode!.Trim();
        AliasSupplierChoices = aliasSupplierChoices;
    }

    public bool HasProvince => !string.IsNullOrEmpty(ProvinceCode);

    /// <summary>Tạo từ dự toán đang mở — vị trí + nguồn giá chọn riêng + mức nhân công + quy định máy + lựa chọn NCC; default nếu null.</summary>
    public static PricingLocation From(EstimateProject? p) =>
        p != null ? new PricingLocation(p.ProvinceCode, p.WardCode, p.LaborRegion, p.BuildBindingMap(),
            p.LaborPriceLevel, p.MachineShiftRegulationCode, p.AliasSupplierChoices) : default;
}
