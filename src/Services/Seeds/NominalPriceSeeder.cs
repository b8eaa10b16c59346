/*
 * Seeds nominal material prices: for each Defaults tuple it finds or creates the material
 * resource, then imports one price entry through PriceCatalogService. A tuple is skipped when no
 * resource id comes back or an open-ended material price already exists. EnsureCacheLoaded runs
 * before any lookup, and the tallies are returned in a SeedResult.
 */
using Microsoft.EntityFrameworkCore;
using GalvoFen.Models;
using GalvoFen.Services;

namespace GalvoFen.Services.Seeds;

/// <summary>
/// Tạo <see cref="PriceEntry"/> DANH NGHĨA (EffectiveFrom sớm) khi thiếu —
/// VD. Nước: 10 đ/lít. Chỉ seed khi CHƯA có giá vật liệu còn hiệu lực
/// cho tài nguyên đó.
/// </summary>
public sealed class NominalPriceSeeder
{
    private readonly MasterDbContext _ctx;
    private readonly ResourceMasterService _resMaster;
    private readonly PriceCatalogService _prices;

    public NominalPriceSeeder(MasterDbContext ctx, ResourceMasterService resMaster,
        VCodeAliasMapService? aliasMap = null)
    {
        _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
        _resMaster = resMaster ?? throw new ArgumentNullException(nameof(resMaster));
        // The catalog service is built on the same context, so the existence check and the import
        // read and write the same database.
        _prices = new PriceCatalogService(ctx, aliasMap);
    }

    /// <summary>Chỉ insert khi chưa có PriceEntry còn hiệu lực cho resource này.</summary>
    public SeedResult SeedIfMissing()
    {
        var result = new SeedResult();
        _resMaster.EnsureCacheLoaded();

        foreach (var (name, unit, unitPrice) in Defaults)
        {
            var rm = _resMaster.FindOrCreateForLegacyCode("", name, unit, ResourceType.Material, "", "");
            if (rm == null || string.IsNullOrEmpty(rm.Id))
            {
                result.SkippedNoResource++;
                continue;
            }

            // Open-ended means EffectiveTo is null. Province is not filtered, so an open price for
            // any province or ward also blocks the seed.
            var hasAny = _ctx.PriceEntries.Any(p =>
                p.ResourceId == rm.Id && p.Type == ResourceType.Material && p.EffectiveTo == null);
            if (hasAny)
            {
                result.SkippedExisting++;
                continue;
            }

            _prices.BulkImport(new[]
            {
                new PriceEntry
                {
                    // Worked example for water: UnitPriceExVat 10 gives UnitPriceIncVat 10 × 1.05
                    // = 10.5, rounded to four decimals. Unit uses the resource's own unit and
                    // falls back to the tuple's unit only when that is blank.
                    Type = ResourceType.Material,
                    ResourceId = rm.Id,
                    ResourceName = rm.Name,
                    Unit = string.IsNullOrWhiteSpace(rm.Unit) ? unit : rm.Unit,
                    ProvinceCode = "",
                    WardCode = null,
                    Region = null,
                    EffectiveFrom = new DateTime(2000, 1, 1),
                    EffectiveTo = null,
                    UnitPriceExVat = unitPrice,
                    UnitPriceIncVat = Math.Round(unitPrice * 1.05, 4),
                    Currency = "VND",
                    SourceDocument = "Giá danh nghĩa",
                    PublishedDate = new DateTime(2000, 1, 1),
                    ImportedBy = "system/seed",
                },
            }, "system/seed");
            // This is counted only after BulkImport returns. An exception from the import leaves
            // the loop and the method without a result.
            result.Inserted++;
        }
        return result;
    }

    /// <summary>
    /// Each tuple is looked up by name and unit, so adding a tuple here seeds one more resource.
    /// </summary>
    private static readonly (string Name, string Unit, double Price)[] Defaults =
    {
        ("Nước", "lít", 10d),
    };

    public sealed class SeedResult
    {
        public int Inserted { get; set; }
        public int SkippedExisting { get; set; }
        public int SkippedNoResource { get; set; }
        public override string ToString() =>
            $"{Inserted} giá danh nghĩa mới · {SkippedExisting} đã có · {SkippedNoResource} chưa thấy VL.";
    }
}
