using System;
using System.Linq;
using GalvoFen.Models;

namespace GalvoFen.Services;

/// <summary>
/// Tooltip khoảng giá cho một dòng tài nguyên.
/// Gọi GetSupplierCandidates để lấy danh sách nhà cung cấp cho tài nguyên (loại + vị trí) của dòng đó,
/// đếm SupplierKey khác nhau, rồi format:
///   • ≥2 NCC cùng giá           → "X đ/ĐVT (N NCC cùng giá) · mức khớp"
///   • ≥2 NCC giá khác nhau      → "A-B đ/ĐVT (N NCC) · mức khớp"
///   • dưới 2 NCC hoặc không có alias → PriceNote của dòng (nếu có), không thì chuỗi rỗng
///   • PriceNote của dòng (nếu có) được thêm ở dòng cuối.
/// </summary>
public static class PriceRangeTooltipBuilder
{
    /// <param name="priceService">null khi máy chưa cài gói giá nào — trả về PriceNote của dòng.</param>
    public static Result Build(PriceCatalogService? priceService, string? resourceId, ResourceType type,
        DateTime date, PricingLocation loc, PriceEntry? resolvedPrice)
    {
        var fallbackNote = resolvedPrice?.PriceNote ?? "";
        var fallbackAlias = resolvedPrice?.AliasId ?? "";

        // Without a catalog, province or resource id, the line falls back to its own note and
        // alias.
        if (priceService == null || !loc.HasProvince || string.IsNullOrEmpty(resourceId))
            return new Result { AliasId = fallbackAlias, PriceTooltip = fallbackNote };

        var snap = priceService.GetSupplierCandidates(
            resourceId,
            type,
            date,
            loc.ProvinceCode,
            wardCode: type == ResourceType.Material ? loc.WardCode : null,
            region: type == ResourceType.Material || type == ResourceType.Labor ? loc.Region : null);

        // The alias from the candidate set wins; the resolved price's alias is used only when the
        // set has none.
        var lineAlias = string.IsNullOrEmpty(snap.AliasId) ? fallbackAlias : snap.AliasId;

        // Số NCC khác nhau (không phân biệt hoa-thường).
        var distinctSuppliers = snap.Candidates
            .Select(c => string.IsNullOrWhiteSpace(c.SupplierKey) ? "" : c.SupplierKey.Trim())
            .Distinct(System.StringComparer.OrdinalIgnoreCase)
            .Count();

        // A range is shown only when the resource has an alias and at least two distinct
        // suppliers.
        if (string.IsNullOrEmpty(snap.AliasId) || distinctSuppliers < 2)
            return new Result { AliasId = lineAlias, PriceTooltip = fallbackNote };

        var minP = snap.MinPrice;
        var maxP = snap.MaxPrice;

        // Đơn vị: ưu tiên đơn vị chuẩn của bộ ứng viên, không có thì lấy của giá đã resolve.
        var unit = string.IsNullOrWhiteSpace(snap.CanonicalUnit) ? (resolvedPrice?.Unit ?? "") : snap.CanonicalUnit;
        var unitSuffix = string.IsNullOrEmpty(unit) ? "" : "/" + unit;

        // Prices within 1e-6 are treated as equal, e.g. 85,000 and 85,000 show "85.000 đ/m3 (3 NCC
        // cùng giá)" instead of a range.
        var core = System.Math.Abs(maxP - minP) < 1e-6
            ? $"{minP:N0} đ{unitSuffix} ({distinctSuppliers} NCC cùng giá)"
            : $"{minP:N0}-{maxP:N0} đ{unitSuffix} ({distinctSuppliers} NCC)";
        var tooltip = core + " · " + snap.MatchLevel;
        if (!string.IsNullOrWhiteSpace(fallbackNote))
        {
            // The line's own note is kept on a new line below the range rather than replacing it.
            tooltip += System.Environment.NewLine + fallbackNote;
        }

        return new Result { AliasId = lineAlias, PriceTooltip = tooltip };
    }

    public readonly struct Result
    {
        public string AliasId { get; init; }
        public string PriceTooltip { get; init; }
    }
}
