using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GalvoFen.Models;

namespace GalvoFen.Services;

/// <summary>
/// Xuất một công bố giá tỉnh thành gói giá để chuyển cho người dùng khác — bản đảo ngược của
/// <see cref="ProvincePriceCsvImporter"/>.
///
/// Quy tắc đóng gói:
///   - Chỉ xuất dòng gắn được về một Mã V trong định mức, hoặc một AliasId có trong bảng ánh xạ.
///   - Mọi dòng còn lại bị chặn và ghi vào báo cáo kèm lý do, không bao giờ để lọt vào gói.
///   - Dòng được đóng gói giữ nguyên các trường giá thô (TechnicalStandard, Specification, Origin,
///     CommercialTerms, Transport, PriceNote) — không gộp thành một con số duy nhất.
///   - Xuất theo ĐÚNG một tháng + một tỉnh. Giá của tháng khác không lẫn vào.
/// </summary>
public sealed class ProvincePriceExporter
{
    private readonly PriceCatalogService _prices;
    private readonly ResourceMasterService _rms;
    private readonly VCodeAliasMapService? _aliasMap;

    public ProvincePriceExporter(PriceCatalogService prices, ResourceMasterService rms,
        VCodeAliasMapService? aliasMap = null)
    {
        _prices = prices ?? throw new ArgumentNullException(nameof(prices));
        _rms = rms ?? throw new ArgumentNullException(nameof(rms));
        _aliasMap = aliasMap;
    }

    public sealed class ExportSpec
    {
        public string ProvinceCode { get; set; } = "";
        public string ProvinceName { get; set; } = "";
        /// <summary>Bất kỳ ngày nào trong tháng công bố — Export chuẩn hóa về ngày 1 của tháng đó.</summary>
        public DateTime Period { get; set; }
        public int Revision { get; set; } = 1;
        /// <summary>Tên đầy đủ của công bố (vd "Công bố giá vật liệu xây dựng tháng 09/2025, Bắc Ninh").
        /// Để trống thì dùng DefaultSourceDocument.</summary>
        public string SourceDocument { get; set; } = "";
        public string ExportedBy { get; set; } = "";
    }

    public static string DefaultSourceDocument(string provinceName, DateTime period) =>
        $"Công bố giá vật liệu xây dựng tháng {period:MM/yyyy}, {provinceName}";

    /// <summary>Các tháng công bố đã có cho tỉnh — cho dropdown "chọn tháng để xuất".</summary>
    public IReadOnlyList<MonthOption> GetAvailableMonths(string provinceCode) =>
        _prices.GetProvinceMonths(provinceCode)
            .Select(m => new MonthOption { Month = m.Item1, Rows = m.Item2 })
            .ToList();

    /// <summary>
    /// Dựng gói nhưng chưa ghi file — để màn xuất bản xem trước báo cáo và gỡ dòng bị chặn trước khi lưu.
    /// </summary>
    public ExportResult BuildPackage(ExportSpec spec)
    {
        if (spec == null) throw new ArgumentNullException(nameof(spec));
        if (string.IsNullOrWhiteSpace(spec.ProvinceCode))
            throw new ArgumentException("Thiếu mã tỉnh.", nameof(spec));
        if (spec.Period == default)
            throw new ArgumentException("Thiếu tháng công bố.", nameof(spec));

        _rms.EnsureCacheLoaded();
        _aliasMap?.EnsureCacheLoaded();

        string province = spec.ProvinceCode.Trim();
        // Any day in the month is normalized to the first of that month, so 2025-09-17 becomes
        // 2025-09-01. Rows, package id and EffectiveFrom all use that date.
        DateTime month = PricePackageNaming.MonthStart(spec.Period);
        // Revisions of 0 or below are clamped to 1.
        int revision = Math.Max(1, spec.Revision);
        string provinceName = string.IsNullOrWhiteSpace(spec.ProvinceName)
            ? ProvinceRegistry.DisplayName(province)
            : spec.ProvinceName.Trim();

        var rows = _prices.GetProvinceMonthRows(province, month);

        var entries = new List<InbPriceEntry>();
        var blocked = new List<BlockedRow>();

        foreach (var p in rows)
        {
            var rm = string.IsNullOrEmpty(p.ResourceId) ? null : _rms.GetById(p.ResourceId);
            // An AliasId stored on the row takes priority. Otherwise it is looked up from
            // ResourceId, and it is null when there is no alias map.
            var aliasId = !string.IsNullOrWhiteSpace(p.AliasId)
                ? p.AliasId.Trim()
                : string.IsNullOrEmpty(p.ResourceId)
                    ? null
                    : _aliasMap?.GetAliasId(p.ResourceId);

            var block = Classify(p, rm, aliasId);
            if (block != null)
            {
                blocked.Add(new BlockedRow
                {
                    ResourceKey = !string.IsNullOrEmpty(aliasId)
                        ? aliasId
                        : string.IsNullOrEmpty(p.ResourceId) ? p.ResourceName : p.ResourceId,
                    ResourceName = string.IsNullOrEmpty(p.ResourceName) ? (rm?.Name ?? "") : p.ResourceName,
                    WardCode = p.WardCode,
                    Reason = block,
                });
                continue;
            }

            entries.Add(new InbPriceEntry
            {
                ResourceId = p.ResourceId,
                AliasId = string.IsNullOrEmpty(aliasId) ? null : aliasId,
                ResourceName = string.IsNullOrEmpty(p.ResourceName) ? (rm?.Name ?? "") : p.ResourceName,
                Type = p.Type,
                Unit = string.IsNullOrEmpty(p.Unit) ? (rm?.Unit ?? "") : p.Unit,
                WardCode = p.WardCode,
                Region = p.Region,
                SupplierKey = p.SupplierKey,
                SupplierName = p.SupplierName,
                UnitPriceExVat = p.UnitPriceExVat,
                UnitPriceIncVat = p.UnitPriceIncVat,
                TechnicalStandard = p.TechnicalStandard,
                Specification = p.Specification,
                Origin = p.Origin,
                CommercialTerms = p.CommercialTerms,
                Transport = p.Transport,
                PriceNote = p.PriceNote,
            });
        }

        // Dù sạch hay không, luôn trả đủ Manifest + Entries + Blocked; Export quyết định
        // ghi file hay không dựa vào IsClean.
        var manifest = new InbPriceManifest
        {
            PackageId = PricePackageNaming.PackageId(province, month),
            ProvinceCode = province,
            ProvinceName = provinceName,
            Period = PricePackageNaming.PeriodKey(month),
            Revision = revision,
            PriceKy = PricePackageNaming.PeriodLabel(month),
            SourceDocument = string.IsNullOrWhiteSpace(spec.SourceDocument)
                ? DefaultSourceDocument(provinceName, month)
                : spec.SourceDocument.Trim(),
            EffectiveFrom = month,
            EffectiveTo = null,
            ExportedBy = (spec.ExportedBy ?? "").Trim(),
            AppVersion = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "",
        };

        return new ExportResult
        {
            Manifest = manifest,
            Entries = entries,
            Blocked = blocked,
            SuggestedFileName = PricePackageNaming.PackageFileName(province, month, revision),
        };
    }

    public void WriteToFile(string path, ExportResult result)
    {
        if (result == null) throw new ArgumentNullException(nameof(result));
        // This writes Entries whatever IsClean is. The clean-only rule is enforced only by Export.
        InbPriceFile.Save(path, result.Manifest, result.Entries);
    }

    /// <summary>
    /// Đóng gói và ghi file. Mặc định <paramref name="allowPartial"/> = false: bất kỳ dòng bị chặn nào
    /// cũng từ chối ghi file (<see cref="PackageNotCleanException"/>).
    /// </summary>
    public ExportResult Export(string path, ExportSpec spec, bool allowPartial = false)
    {
        var result = BuildPackage(spec);
        // BuildPackage always runs in full first. The file is written only when the package is
        // clean or allowPartial is true, and in that case blocked rows are still left out of the
        // file.
        if (!result.IsClean && !allowPartial)
            throw new PackageNotCleanException(result.BlockedCount, result.Blocked);
        WriteToFile(path, result);
        return result;
    }

    /// <summary>Lý do chặn (null = đóng gói được). Một dòng hợp lệ phải có giá > 0 và gắn được
    /// Mã V định mức hoặc AliasId có trong bảng ánh xạ.</summary>
    private string? Classify(PriceEntry p, ResourceMaster? rm, string? aliasId)
    {
        // A zero or negative price blocks the row before any code check, so even a valid Mã V with
        // no price never reaches the package.
        if (p.UnitPriceExVat <= 0) return "Giá bằng 0";

        // Mã V định mức (không phải mặt hàng nhập từ nguồn ngoài) → hợp lệ.
        if (rm != null && !ResourceCatalogMerger.IsImported(rm) && ResourceCatalogMerger.IsDefinitionResource(rm))
            return null;

        // AliasId có ánh xạ tới ít nhất một Mã V định mức → hợp lệ.
        if (!string.IsNullOrEmpty(aliasId) && _aliasMap != null && _aliasMap.GetVCodes(aliasId).Count > 0)
            return null;

        // Mặt hàng nhập từ nguồn ngoài mà chưa khớp định mức.
        if (rm != null && ResourceCatalogMerger.IsImported(rm))
            return "Mặt hàng AUTO chưa khớp định mức";

        // AliasId có mặt nhưng không có trong bảng ánh xạ.
        if (!string.IsNullOrEmpty(aliasId))
            return "AliasId chưa có trong danh mục";

        return "Không gắn được Mã V định mức hoặc AliasId";
    }

    /// <summary>Một dòng giá KHÔNG được xuất ra gói, kèm lý do.</summary>
    public sealed class BlockedRow
    {
        public string ResourceKey { get; set; } = "";
        public string ResourceName { get; set; } = "";
        public string? WardCode { get; set; }
        public string Reason { get; set; } = "";
    }

    public sealed class ExportResult
    {
        public InbPriceManifest Manifest { get; set; } = new();
        public List<InbPriceEntry> Entries { get; set; } = new();
        public List<BlockedRow> Blocked { get; set; } = new();
        /// <summary>Tên file gợi ý theo quy ước của PricePackageNaming.</summary>
        public string SuggestedFileName { get; set; } = "";

        public int CleanCount => Entries.Count;
        public int BlockedCount => Blocked.Count;

        /// <summary>True khi không có dòng nào bị chặn.</summary>
        public bool IsClean => Blocked.Count == 0;
    }

    public sealed class MonthOption
    {
        public DateTime Month { get; init; }
        public int Rows { get; init; }
        public string Display => $"{PricePackageNaming.PeriodLabel(Month)} ({Rows:N0} dòng)";
    }
}

/// <summary>
/// Báo lỗi khi từ chối ghi gói vì còn dòng không đáp ứng điều kiện đóng gói
/// (xem <see cref="ProvincePriceExporter.Export"/>).
/// </summary>
public sealed class PackageNotCleanException : Exception
{
    public int BlockedCount { get; }
    public IReadOnlyList<ProvincePriceExporter.BlockedRow> Blocked { get; }

    public PackageNotCleanException(int blockedCount, IReadOnlyList<ProvincePriceExporter.BlockedRow> blocked)
        : base($"Gói chưa sạch: còn {blockedCount} dòng không gắn được Mã V định mức hoặc AliasId.")
    {
        BlockedCount = blockedCount;
        Blocked = blocked;
    }
}
