/*
 * Checks an estimate project's cost roll-up against figures worked by hand. The helpers build a
 * project with one active version holding two priced items, and each test changes rates, methods
 * or cost lists and reads back the totals. It also covers bulk-update deferral, change
 * notification limited to changed totals, bracket-table interpolation, and agreement between
 * report totals and the project's own totals.
 */
using GalvoFen.Models;
using GalvoFen.Services.Estimates;
using Xunit;

namespace GalvoFen.Tests.Estimate;

public class EstimateProjectTotalsTests
{
    /// <summary>
    /// Each resource tuple becomes a snapshot whose cost is consumption × unit price × item
    /// quantity; for item "1" the material is 2 × 100,000 × 10 = 2,000,000.
    /// </summary>
    internal static EstimateItem Item(string id, double qty, params (ResourceType Type, double Cons, double Price)[] res)
    {
        var it = new EstimateItem { Id = id, NormCode = "AF." + id, Name = "Công tác " + id, Unit = "m3", Quantity = qty };
        foreach (var (t, c, p) in res)
            it.Resources.Add(new ResourceSnapshot { Type = t, ResourceId = id + t, Name = t.ToString(), Consumption = c, UnitPriceSnapshot = p });
        // Called once the resource list is filled, so the item's cost reflects every snapshot
        // added.
        it.InvalidateCostCache();
        return it;
    }

    /// <summary>Two priced items; T = 8,000,000 by hand, then C, TT, LT, TL, G, GTGT and the TMĐT.</summary>
    internal static EstimateProject TwoItemProject()
    {
        var v = new EstimateVersion { VersionName = "Dự toán gốc" };
        // Item 1 gives material 2,000,000, labor 3,000,000 and machine 2,000,000, and item 2 adds
        // material 1,000,000, so T = 8,000,000.
        v.Items.Add(Item("1", 10, (ResourceType.Material, 2, 100_000), (ResourceType.Labor, 1, 300_000), (ResourceType.Machine, 0.5, 400_000)));
        v.Items.Add(Item("2", 4, (ResourceType.Material, 1, 250_000)));
        var p = new EstimateProject
        {
            Name = "Nhà thử", GeneralCostRate = 0.065, UndefinedWorkRate = 0.02, TempWorksRate = 0.01,
            TaxableProfitRate = 0.055, VatRate = 0.08, QuantityContingencyRate = 0.05
        };
        p.Versions.Add(v);
        // Totals are read from the active version, so the version must be both added and selected.
        p.ActiveVersion = v;
        return p;
    }

    [Fact]
    public void Recompute_two_items_gives_the_hand_worked_totals()
    {
        var p = TwoItemProject();
        Assert.Equal(3_000_000, p.MaterialDirectCost, 3);
        Assert.Equal(3_000_000, p.LaborDirectCost, 3);
        Assert.Equal(8_000_000, p.TotalDirectCost, 3);
        Assert.Equal(520_000, p.GeneralCost, 3);             // T × 6.5 %
        Assert.Equal(760_000, p.IndirectCost, 3);            // C + LT 80,000 + TT 160,000
        Assert.Equal(481_800, p.TaxableProfit, 3);           // (T + GT) × 5.5 %
        Assert.Equal(9_241_800, p.ConstructionCostBeforeVat, 3);
        Assert.Equal(9_981_144, p.ConstructionCost, 3);      // G × 1.08
        Assert.Equal(10_480_201.2, p.TotalInvestmentCost, 3); // + 5 % quantity contingency

        // 3,000,000 labor × 6.5 % = 195,000.
        p.GeneralCostBasis = GeneralCostBasis.LaborCost;     // C on NC, recomputed by the setter
        Assert.Equal(195_000, p.GeneralCost, 3);
        Assert.Equal("LaborCost", p.GeneralCostBasisKey);
    }

    [Fact]
    public void Compensation_price_differences_and_separate_temp_works_follow_the_regulation()
    {
        var p = TwoItemProject();
        // Changes made inside this scope do not show in the totals until the scope is disposed.
        using (p.BeginBulkUpdate())
        {
            p.DirectCostMethod = DirectCostMethod.Compensation;
            p.MaterialPriceDiff = 500_000;
            Assert.Equal(8_000_000, p.TotalDirectCost, 3);    // held back inside the bulk scope
        }
        // After the scope closes, the 500,000 material price difference is added to T: 8,000,000 +
        // 500,000.
        Assert.Equal(8_500_000, p.TotalDirectCost, 3);

        p.GeneralCostRegulationCode = "TT36-2026";            // nhà tạm tính riêng sau thuế
        Assert.True(p.IsTempWorksSeparate);
        double g = p.ConstructionCostBeforeVat;
        // 1.085 = 1 + 6.5 % + 2 %, so the 1 % rate is left out of the indirect cost here.
        Assert.Equal(8_500_000 * 1.085 * 1.055, g, 3);        // GT = C + TT only
        // With that code, the 1 % rate is charged on G and then VAT is added, and the result sits
        // beside G instead of inside it.
        Assert.Equal(g * 0.01 * 1.08, p.TempWorksCost, 3);
        Assert.Equal(g * 1.08 + p.TempWorksCost, p.ConstructionCost, 3);
    }

    [Fact]
    public void Recompute_announces_only_totals_that_changed()
    {
        var p = TwoItemProject();
        var raised = new List<string?>();
        p.PropertyChanged += (_, e) => raised.Add(e.PropertyName);
        // Re-running with identical inputs raises no PropertyChanged at all.
        p.RecomputeTotals();                        // nothing changed: the tab's rate pass must not be retriggered
        Assert.Empty(raised);
        // Only VAT changes, so figures computed before VAT, such as EquipmentCost, are not
        // announced.
        p.VatRate = 0.1;
        Assert.Contains(nameof(EstimateProject.ConstructionCost), raised);
        Assert.DoesNotContain(nameof(EstimateProject.EquipmentCost), raised);
    }

    [Theory]
    [InlineData(InterpolationMode.Linear, 15, 0.04)]
    [InlineData(InterpolationMode.StepDown, 15, 0.03)]
    [InlineData(InterpolationMode.StepUp, 15, 0.05)]
    [InlineData(InterpolationMode.Linear, 5, 0.05)]   // clamped below the first threshold
    [InlineData(InterpolationMode.StepUp, 99, 0.02)]  // clamped above the last
    public void Bracket_lookup_interpolates_by_mode(InterpolationMode mode, double value, double expected)
    {
        // Thresholds 10, 20 and 40 map to rates 0.05, 0.03 and 0.02. At 15, linear mode gives the
        // midpoint 0.04. One step mode takes 0.03 from the next threshold and the other takes 0.05
        // from the previous one.
        var t = new BracketLookup("t", new[] { (10.0, 0.05), (20.0, 0.03), (40.0, 0.02) }, mode);
        Assert.Equal(expected, t.Lookup(value), 9);
    }

    [Fact]
    public void Report_totals_agree_with_the_tab_totals_to_the_rounding()
    {
        var p = TwoItemProject();
        p.GeneralCostRegulationCode = "TT36-2026";            // temporary works outside G, after VAT
        p.CompensationItems.Add(new CompensationItem { Code = "BT.1", Name = "Đất", Quantity = 3, UnitPrice = 123_456.7, IsActive = true });
        p.ConsultingFees.Add(new ConsultingFeeItem { Code = "TV.07", Method = ConsultingFeeMethod.PercentRate, BasisValue = 9_241_800, Rate = 0.0321, VatRate = 0.08, IsActive = true });
        p.OtherCostItems.Add(new OtherCostItem { Code = "OC.1", Name = "Rà phá bom mìn", Method = OtherCostMethod.Direct, DirectAmount = 700_000.4, VatRate = 0.08, IsActive = true });
        p.ProjectMgmtCost = 250_000.6;
        p.YearlyEscalations.Add(new YearlyEscalation { Year = 2027, CapitalDisbursement = 5_000_000, EscalationRate = 0.031 });
        p.YearlyEscalations.Add(new YearlyEscalation { Year = 2028, CapitalDisbursement = 4_000_000, EscalationRate = 0.062 });
        // Recomputed after filling the lists, so the totals include them before the report reads
        // the project.
        p.RecomputeTotals();

        var t = ReportTotals.From(p);
        Assert.Equal(p.ConstructionCost, t.Construction, 0);             // each report figure is the tab's, rounded
        Assert.True(p.TotalConsultingCost > 0 && p.TotalCompensationCost > 0 && p.TempWorksCost > 0);
        Assert.Equal(p.TotalConsultingCost, t.Consulting, 0);
        Assert.Equal(p.PriceContingency, t.PriceContingency, 0);
        // Report totals are built from figures that are already rounded, so they may drift a few
        // units from the exact sum. A gap of up to 10 is accepted.
        Assert.InRange(Math.Abs(t.TotalInvestment - p.TotalInvestmentCost), 0, 10);
        Assert.InRange(Math.Abs(t.ConstructionEstimate - p.ConstructionEstimateCost), 0, 10);
        Assert.True(p.TotalInvestmentCost > p.ConstructionEstimateCost);   // compensation is outside G_XDCT
    }
}
