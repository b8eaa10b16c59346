/*
 * Tests line-level cost rules on model objects and static helpers: the BIM fee cap, other-cost
 * amounts, the imported equipment price build-up, price-index escalation over a temporary SQLite
 * master.db, norm assignment and repricing against an in-memory price list, and price package file
 * names. Only the norm test goes through EstimateService.Instance.
 */
using GalvoFen.Models;
using GalvoFen.Services;
using Xunit;

namespace GalvoFen.Tests.Estimate;

/// <summary>
/// Line-level cost rules that do not go through the engine singleton: the TT09/2024 BIM ceiling,
/// other-cost methods, the equipment price breakdown and price-index escalation.
/// </summary>
public sealed class EstimateRulesTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("gf-rules-").FullName;
    private readonly List<IDisposable> _open = new();

    public void Dispose()
    {
        foreach (var d in _open) d.Dispose();
        // Clearing the SQLite pools releases the pooled handles on master.db so the folder can be
        // deleted. An IOException from the delete is swallowed, so cleanup never fails a test.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>
    /// Builds an active percent-rate fee whose amount is basis × rate, for example 1,000,000,000 ×
    /// 0.02 = 20,000,000.
    /// </summary>
    private static ConsultingFeeItem Fee(string code, double basis, double rate) =>
        new() { Code = code, Method = ConsultingFeeMethod.PercentRate, BasisValue = basis, Rate = rate, IsActive = true };

    [Fact]
    public void Bim_fee_is_capped_at_half_the_design_fees()
    {
        var p = new EstimateProject();
        p.ConsultingFees.Add(Fee("TV.07", 1_000_000_000, 0.02));      // 20,000,000
        p.ConsultingFees.Add(Fee("TV.08", 1_000_000_000, 0.02));      // 20,000,000
        var bim = new ConsultingFeeItem { Code = "TV.30", Method = ConsultingFeeMethod.SubEstimate, IsActive = true };
        bim.SubItems.Add(new ConsultingSubItem { WorkName = "Mô hình BIM", Quantity = 1, UnitPrice = 50_000_000 });
        p.ConsultingFees.Add(bim);

        // The return value tells whether the BIM line was changed. The cap is 50 % of the
        // 40,000,000 of design fees, which is 20,000,000, so the 50,000,000 sub-estimate is scaled
        // by 0.4.
        Assert.True(EstimateService.ApplyBimCeiling(p));
        Assert.Equal(0.4, bim.AdjustmentFactor, 6);                   // 50 % × 40,000,000 / 50,000,000
        Assert.Equal(20_000_000, bim.Amount, 3);
        Assert.False(EstimateService.ApplyBimCeiling(p));             // already within the cap

        // With every fee but TV.30 switched off, the design total is 0. The cap and the BIM amount
        // therefore drop to 0, and the call again reports a change.
        foreach (var f in p.ConsultingFees.Where(f => f.Code != "TV.30")) f.IsActive = false;
        Assert.True(EstimateService.ApplyBimCeiling(p));              // no design fee: no BIM
        Assert.Equal(0, bim.Amount);
    }

    [Fact]
    public void Other_cost_amount_follows_its_method_override_and_vat()
    {
        // 2,000,000,000 × 0.005 gives 10,000,000 before VAT, and 10 % VAT makes 11,000,000. A
        // direct amount of 3,000,000 likewise becomes 3,300,000.
        var item = new OtherCostItem { Code = "K.01", Method = OtherCostMethod.PercentRate, BasisValue = 2_000_000_000, Rate = 0.005, VatRate = 0.1, IsActive = true };
        Assert.Equal(10_000_000, item.AmountBeforeVat, 3);
        Assert.Equal(11_000_000, item.Amount, 3);

        item.Method = OtherCostMethod.Direct;
        item.DirectAmount = 3_000_000;
        Assert.Equal(3_300_000, item.Amount, 3);

        // TableLookup shows the same name as the percent method. Writing that name back must not
        // switch the method, and with this basis and rate the amount stays 10,000,000.
        item.Method = OtherCostMethod.TableLookup;                     // rate from the regulation table
        Assert.Equal("Tỉ lệ %", item.MethodName);
        item.MethodName = "Tỉ lệ %";                                   // written back by the grid: unchanged
        Assert.Equal(OtherCostMethod.TableLookup, item.Method);
        Assert.Equal(10_000_000, item.AmountBeforeVat, 3);

        item.ManualOverride = 1_000_000;                               // override beats the method
        Assert.Equal(1_000_000, item.AmountBeforeVat, 3);
        item.IsActive = false;                                         // inactive beats the override
        Assert.Equal(0, item.Amount);
    }

    [Fact]
    public void Imported_equipment_unit_price_adds_duty_vat_on_duty_and_per_unit_costs()
    {
        // Per unit, duty is 5 % × 1,000 = 50 and VAT is 8 % × 1,050 = 84. The tax total is 50 + 84
        // + 10 = 144, and the unit price is 1,000 + 144 + 20 + 5 + 1 = 1,170. Two units make
        // 2,340.
        var e = new EquipmentSubItem { Quantity = 2, UsePriceBreakdown = true };
        e.BasePrice = 1_000;
        e.ImportDutyRate = 0.05;
        e.VatRate = 0.08;
        e.OtherImportFeePerUnit = 10;
        e.InlandTransportPerUnit = 20;
        e.StoragePerUnit = 5;
        e.PreservationPerUnit = 1;

        Assert.True(e.IsImported);
        Assert.Equal(84, e.VatAmount, 6);                              // 8 % × (1,000 + 50)
        Assert.Equal(144, e.TaxTotal, 6);
        Assert.Equal(1_170, e.UnitPrice, 6);
        Assert.Equal(2_340, e.MaterialAmount, 6);

        // With the breakdown off, the last unit price is kept and base price edits no longer
        // change it.
        e.UsePriceBreakdown = false;
        e.BasePrice = 2_000;                                           // manual price is kept
        Assert.Equal(1_170, e.UnitPrice, 6);
    }

    [Fact]
    public void Price_index_escalation_is_target_over_base_minus_one()
    {
        var db = MasterDbContext.OpenOrCreate(Path.Combine(_dir, "master.db"));
        _open.Add(db);
        var svc = new PriceIndexService(db);
        // Quarter q runs from the first day of month 3q − 2 to the last day of month 3q. That end
        // is found as the first of month 3q plus one month minus one day.
        PriceIndexEntry Q(int year, int quarter, double value) => new()
        {
            ProvinceCode = "79", WorkType = "DD", Category = PriceIndexCategory.Combined, IndexValue = value,
            PeriodStart = new DateTime(year, quarter * 3 - 2, 1),
            PeriodEnd = new DateTime(year, quarter * 3, 1).AddMonths(1).AddDays(-1),
        };
        svc.AddIndex(Q(2025, 1, 120));
        svc.AddIndex(Q(2026, 2, 138));

        // The base falls in the quarter indexed 120 and the target in the one indexed 138, so the
        // rate is 138 / 120 − 1 = 0.15. No covering index, or another province, gives 0 rather
        // than an error.
        Assert.Equal(0.15, svc.GetEscalationRate("79", "DD", new DateTime(2025, 2, 10), new DateTime(2026, 5, 31)), 9);
        Assert.Equal(0, svc.GetEscalationRate("79", "DD", new DateTime(2024, 2, 10), new DateTime(2026, 5, 31)));   // no base index
        Assert.Equal(0, svc.GetEscalationRate("01", "DD", new DateTime(2025, 2, 10), new DateTime(2026, 5, 31)));   // other province
    }

    /// <summary>Price list by resource; prices from 2027 on are 10 % higher.</summary>
    private sealed class ListPrices : IPriceCatalog
    {
        private readonly Dictionary<string, (double Price, string Unit)> _p = new()
        {
            ["VL.XM"] = (1_500, "kg"), ["NC.35"] = (400_000, "công"), ["M.TRON"] = (800_000, "ca"),
        };
        /// <summary>
        /// Unknown keys such as VL.CAT return null. From 2027 on, prices carry a 1.1 factor so
        /// repricing gives different numbers.
        /// </summary>
        public PriceEntry? GetPriceAt(string resourceKey, ResourceType type, DateTime date) =>
            _p.TryGetValue(resourceKey, out var v)
                ? new PriceEntry { ResourceId = resourceKey, Type = type, Unit = v.Unit, UnitPriceExVat = v.Price * (date.Year >= 2027 ? 1.1 : 1) }
                : null;
    }

    /// <summary>
    /// The third row has no ResourceId; it is a 2 % share of the material group. The labour row
    /// carries its grade in its name, and the mixer is counted in hours while the price list quotes
    /// it per shift.
    /// </summary>
    private static NormItem MortarNorm() => new()
    {
        Code = "AK.21124", Name = "Trát tường", Unit = "m2",
        Resources =
        {
            new NormResource { Type = ResourceType.Material, ResourceId = "VL.XM", Name = "Xi măng PCB40", Unit = "kg", Consumption = 300 },
            new NormResource { Type = ResourceType.Material, ResourceId = "VL.CAT", Name = "Cát vàng", Unit = "m3", Consumption = 0.1 },
            new NormResource { Type = ResourceType.Material, Name = "Vật liệu khác", Unit = "%", Consumption = 2, IsPercentOfGroup = true, GroupPercent = 0.02 },
            new NormResource { Type = ResourceType.Labor, ResourceId = "NC.35", Name = "Nhân công 3,5/7", Unit = "công", Consumption = 1.5 },
            new NormResource { Type = ResourceType.Machine, ResourceId = "M.TRON", Name = "Máy trộn vữa 80l", Unit = "giờ", Consumption = 4 },
        },
    };

    [Fact]
    public void Assigned_norm_prices_its_lines_with_grade_unit_conversion_and_the_percent_row()
    {
        var item = new EstimateItem { Id = "1", Quantity = 10 };
        // Amounts are per unit of the item, so cement is 300 × 1,500 = 450,000 even though
        // Quantity is 10. The percent row takes 2 % of the priced materials only, 9,000, because
        // the sand has price 0.
        EstimateService.Instance.AssignNorm(item, MortarNorm(), new DateTime(2026, 6, 1), new ListPrices());

        var r = item.Resources;
        Assert.Equal(450_000, r[0].Amount, 3);                          // 300 kg × 1,500
        Assert.Equal(0, r[1].UnitPriceSnapshot);                         // no price for the sand
        Assert.Equal(450_000, r[2].GroupBaseAmount, 3);                  // 2 % of the priced materials
        Assert.Equal(9_000, r[2].Amount, 3);
        Assert.Equal("3,5/7", r[3].LaborGrade);                          // grade read from the name
        Assert.Equal(100_000, r[4].UnitPriceSnapshot, 3);                // 800,000 a shift / 8 h, used by the hour
        Assert.Equal("Trát tường", item.Name);

        var p = new EstimateProject();
        var v = new EstimateVersion();
        v.Items.Add(item);
        p.Versions.Add(v);
        p.ActiveVersion = v;
        var missing = EstimateService.FindMissingPrices(p);
        var m = Assert.Single(missing.Items);                            // the % row is not a missing price
        Assert.Equal("VL.CAT", m.ResourceId);

        // r is the list read before repricing, so these checks expect RePriceItem to update it in
        // place. The new figures are cement 495,000, the percent row 2 % of that, 9,900, and the
        // mixer 880,000 / 8 = 110,000 an hour.
        EstimateService.Instance.RePriceItem(item, new DateTime(2027, 2, 1), new ListPrices());
        Assert.Equal(new DateTime(2027, 2, 1), item.PricingDate);
        Assert.Equal(495_000, r[0].Amount, 3);
        Assert.Equal(9_900, r[2].Amount, 3);                             // base re-stamped
        Assert.Equal(110_000, r[4].UnitPriceSnapshot, 3);
    }

    [Fact]
    public void Price_package_names_round_trip_and_former_provinces_resolve_to_their_merged_one()
    {
        // The period keeps only year and month, so a mid-month date parses back as the first of
        // its month.
        var name = PricePackageNaming.PackageFileName("96", new DateTime(2026, 5, 17), revision: 2);
        Assert.Equal("CaMau_202605_v2.inbprice", name);
        Assert.True(PricePackageNaming.TryParseFileName(name, out var prov, out var period, out var rev));
        Assert.Equal(("96", new DateTime(2026, 5, 1), 2), (prov!.Code, period!.Value, rev));

        Assert.Equal("HoChiMinh", PricePackageNaming.FileSlug("79"));
        // Former-province slugs, matched here in lower case, resolve to the province they merged
        // into.
        Assert.True(PricePackageNaming.TryParseFileName("daknong_202604_BangGiaVLXD.xlsx", out prov, out period, out _));
        Assert.Equal("Lâm Đồng", prov!.Name);                          // Đắk Nông merged into Lâm Đồng
        Assert.Equal("79", PricePackageNaming.FindBySlug("BaRiaVungTau")!.Code);
        Assert.Equal(34, ProvinceRegistry.All.Length);
        // Every former-province entry must name a code in the 34-province registry, and an unknown
        // slug gives null.
        Assert.All(ProvinceRegistry.FormerProvinces.Values, c => Assert.NotNull(ProvinceRegistry.GetByCode(c)));
        Assert.Null(PricePackageNaming.FindBySlug("Atlantis"));
    }
}
