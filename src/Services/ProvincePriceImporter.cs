using System;
using System.Collections.Generic;
using System.Linq;
using GalvoFen.Models;
using Microsoft.EntityFrameworkCore;

namespace GalvoFen.Services;

/// <summary>
/// Nạp gói bảng giá tỉnh (.inbprice) vào danh mục chung của phiên hiện tại.
///
/// Idempotent: khóa theo packageId = &lt;tỉnh&gt;@&lt;ngày hiệu lực&gt; (từ manifest). Nạp lại
/// cùng gói thì dọn gói cũ rồi nạp mới - KHÔNG bao giờ tạo trùng. Gói bảng giá KHÔNG
/// sở hữu phiên hồ sơ, nên ghi thẳng vào active.db, không cần ghim phiên.
/// </summary>
public sealed class ProvincePriceImporter
{
    private readonly MasterDbContext _ctx;
    private readonly PriceCatalogService _prices;

    public ProvincePriceImporter(MasterDbContext ctx, PriceCatalogService prices)
    {
        _ctx    = ctx    ?? throw new ArgumentNullException(nameof(ctx));
        _prices = prices ?? throw new ArgumentNullException(nameof(prices));
    }

    public sealed class ImportResult
    {
        public string PackageId { get; set; } = "";
        public string ProvinceCode { get; set; } = "";
        public string ProvinceName { get; set; } = "";
        public string PriceKy { get; set; } = "";
        public int Inserted { get; set; }
        public int Removed { get; set; }
        public bool ReplacedProvince { get; set; }
    }

    /// <param name="replaceProvince">
    /// true: dọn SẠCH mọi gói của tỉnh đó trước khi nạp (thay thế một gói cũ, vd bảng
    /// giá cơ sở Quyết định 1599 -> bảng giá loại trừ thuế GTGT của Sở Xây dựng). Mặc
    /// định false: chỉ dọn gói trùng ngày, nhờ đó có thể giữ nhiều kỳ công bố.
    /// </param>
    public ImportResult Import(string path, bool replaceProvince = false)
    {
        InbPricePackageData pkg = InbPriceFile.Load(path);
        InbPriceManifest m = pkg.Manifest;
        if (string.IsNullOrWhiteSpace(m.ProvinceCode))
            throw new InvalidInbPriceFormatException(
                "Gói thiếu mã tỉnh trong manifest - không xác định nạp vào đâu.");

        // Trimmed province code is the key for both deletes and the new rows, so a manifest with
        // stray spaces still replaces its earlier copy instead of leaving a twin.
        string prov = m.ProvinceCode.Trim();
        // A manifest without its own id falls back to province plus effective date, e.g. "HN"
        // effective 1 March 2025 gives "HN@2025-03-01"; two packages of one province and day
        // therefore overwrite each other.
        string pkgId = string.IsNullOrWhiteSpace(m.PackageId)
            ? $"{prov}@{m.EffectiveFrom:yyyy-MM-dd}" : m.PackageId.Trim();

        int removed = 0;
        // Change detection is switched off for the bulk add and restored in finally, so the
        // context returns to its prior mode even when the import throws.
        bool prevDetect = _ctx.ChangeTracker.AutoDetectChangesEnabled;
        _ctx.ChangeTracker.AutoDetectChangesEnabled = false;
        using (var tx = _ctx.Database.BeginTransaction()) {
        try
        {
            // Province-wide replace only takes rows that carry a PackageId, so prices entered
            // outside any package for that province survive the reload.
            List<PriceEntry> old = replaceProvince
                ? _ctx.PriceEntries.Where(p => p.ProvinceCode == prov && p.PackageId != null).ToList()
                : _ctx.PriceEntries.Where(p => p.PackageId == pkgId).ToList();
            removed = old.Count;
            if (removed > 0) _ctx.PriceEntries.RemoveRange(old);

            List<ProvincePricePackage> oldPkgs = replaceProvince
                ? _ctx.ProvincePricePackages.Where(g => g.ProvinceCode == prov).ToList()
                : _ctx.ProvincePricePackages.Where(g => g.Id == pkgId).ToList();
            if (oldPkgs.Count > 0) _ctx.ProvincePricePackages.RemoveRange(oldPkgs);
            // Old rows are saved before the new ones are added, so a reload of the same pkgId
            // never has the old and new package row with one key tracked at once.
            _ctx.SaveChanges();

            // One timestamp for the whole batch, so every row of a package shares the same
            // RecordedAt.
            DateTime now = DateTime.Now;
            var entries = pkg.Entries.Select(e => new PriceEntry
            {
                ResourceId = e.ResourceId ?? "", ResourceName = e.ResourceName ?? "",
                Type = e.Type, Unit = e.Unit ?? "",
                ProvinceCode = prov, WardCode = e.WardCode, Region = e.Region,
                SupplierKey = e.SupplierKey, SupplierName = e.SupplierName,
                AliasId = string.IsNullOrWhiteSpace(e.AliasId) ? null : e.AliasId.Trim(),
                TechnicalStandard = e.TechnicalStandard, Specification = e.Specification,
                Origin = e.Origin, CommercialTerms = e.CommercialTerms,
                Transport = e.Transport, PriceNote = e.PriceNote,
                EffectiveFrom = m.EffectiveFrom, EffectiveTo = m.EffectiveTo,
                RecordedAt = now,
                UnitPriceExVat = e.UnitPriceExVat, UnitPriceIncVat = e.UnitPriceIncVat,
                Currency = "VND", SourceDocument = m.SourceDocument ?? "",
                PublishedDate = m.EffectiveFrom, ImportedBy = "inbprice",
                PackageId = pkgId
            }).ToList();
            _ctx.PriceEntries.AddRange(entries);

            _ctx.ProvincePricePackages.Add(new ProvincePricePackage
            {
                Id = pkgId, ProvinceCode = prov, ProvinceName = m.ProvinceName ?? "",
                PriceKy = m.PriceKy ?? "", SourceDocument = m.SourceDocument ?? "",
                EffectiveFrom = m.EffectiveFrom, EffectiveTo = m.EffectiveTo,
                EntryCount = entries.Count, SchemaVersion = m.SchemaVersion,
                InstalledAtUtc = DateTime.UtcNow, PackageHash = m.ContentHash ?? ""
            });
            // Nothing is committed until both entries and the package row are saved; any failure
            // rolls back the deletes too, leaving the previous package in place.
            _ctx.SaveChanges();
            tx.Commit();

            var result = new ImportResult
            {
                PackageId = pkgId, ProvinceCode = prov,
                ProvinceName = m.ProvinceName ?? "", PriceKy = m.PriceKy ?? "",
                Inserted = entries.Count, Removed = removed,
                ReplacedProvince = replaceProvince
            };

            // Checkpoint and cache clear run only after commit, so readers never see a cached
            // catalog from a rolled-back import.
            _ctx.Checkpoint();
            _prices.ClearCache();
            return result;
        } catch { tx.Rollback(); throw; } finally { _ctx.ChangeTracker.AutoDetectChangesEnabled = prevDetect; }
        }
    }

    /// <summary>Gói bảng giá tỉnh đã cài, sắp theo tỉnh rồi ngày hiệu lực giảm dần.</summary>
    public IReadOnlyList<ProvincePricePackage> GetInstalledPackages()
        => _ctx.ProvincePricePackages
            .OrderBy(g => g.ProvinceCode)
            .ThenByDescending(g => g.EffectiveFrom)
            .ToList();

    /// <summary>Gỡ toàn bộ bảng giá của một tỉnh (trả về số dòng đã xóa).</summary>
    public int RemoveProvince(string provinceCode)
    {
        if (string.IsNullOrWhiteSpace(provinceCode)) return 0;
        string prov = provinceCode.Trim();
        int removed = 0;
        bool prevDetect = _ctx.ChangeTracker.AutoDetectChangesEnabled;
        _ctx.ChangeTracker.AutoDetectChangesEnabled = false;
        using (var tx = _ctx.Database.BeginTransaction()) {
        try
        {
            // Same filter as the province replace in Import: rows without a PackageId are kept.
            List<PriceEntry> old = _ctx.PriceEntries
                .Where(p => p.ProvinceCode == prov && p.PackageId != null).ToList();
            removed = old.Count;
            if (removed > 0) _ctx.PriceEntries.RemoveRange(old);
            List<ProvincePricePackage> pkgs = _ctx.ProvincePricePackages
                .Where(g => g.ProvinceCode == prov).ToList();
            if (pkgs.Count > 0) _ctx.ProvincePricePackages.RemoveRange(pkgs);
            _ctx.SaveChanges();
            tx.Commit();
        } catch { tx.Rollback(); throw; } finally { _ctx.ChangeTracker.AutoDetectChangesEnabled = prevDetect; }
        }
        // Runs outside the transaction block, after commit; an exception above skips it and the
        // cache stays as it was.
        _ctx.Checkpoint();
        _prices.ClearCache();
        return removed;
    }
}
