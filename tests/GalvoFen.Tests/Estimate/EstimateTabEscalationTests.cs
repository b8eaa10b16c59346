/*
 * Tests how estimate items linked to Gantt tasks become yearly capital disbursements with
 * escalation rates from a price index. It also tests how one item's cost is spread over its task's
 * work days. A stub index logs every query, so the test can check the province and dates that were
 * asked for.
 */
using GalvoFen.Models;
using GalvoFen.Services;
using Xunit;

namespace GalvoFen.Tests.Estimate;

/// <summary>
/// The contingency tab's "fill from schedule" job (EstimateUC → EstimateTimeLinerBridge): items
/// linked to Gantt tasks give the yearly capital disbursement, the price index its rate.
/// </summary>
public sealed class EstimateTabEscalationTests
{
    /// <summary>Index catalogue with a 3 % rise per year after the pricing year.</summary>
    private sealed class StepIndex : IPriceIndexCatalog
    {
        /// <summary>
        /// Each call is logged as province, base date and target date.
        /// </summary>
        public readonly List<(string? Province, DateTime Base, DateTime Target)> Asked = new();
        public PriceIndexEntry? GetIndexAt(string? provinceCode, string? workType, PriceIndexCategory category, DateTime date) => null;
        public double GetEscalationRate(string? provinceCode, string? workType, DateTime baseDate, DateTime targetDate,
            PriceIndexCategory category = PriceIndexCategory.Combined)
        {
            Asked.Add((provinceCode, baseDate, targetDate));
            // Gives 0.03 per calendar year between the dates, so a 2025 base yields 0.03 for 2026
            // and 0.06 for 2027.
            return (targetDate.Year - baseDate.Year) * 0.03;
        }
    }

    private static GanttTask Task(string id, DateTime start, int days) => new() { Id = id, Start = start, Duration = days };

    [Fact]
    public void Yearly_escalations_come_from_linked_task_years_and_the_price_index()
    {
        var p = EstimateProjectTotalsTests.TwoItemProject();
        p.ProvinceCode = "79";
        var items = p.ActiveVersion!.Items;
        items[0].LinkedTaskId = "T1";      // 7,000,000 of direct cost
        items[1].LinkedTaskId = " T2 ";    // 1,000,000, id matched after trimming
        var gantt = new GanttProject();
        gantt.Tasks.Add(Task("T1", new DateTime(2026, 6, 1), 5));
        gantt.Tasks.Add(Task("T2", new DateTime(2027, 3, 2), 3));
        // The fill replaces existing rows, so this 2030 row must be gone afterwards.
        p.YearlyEscalations.Add(new YearlyEscalation { Year = 2030, CapitalDisbursement = 1, EscalationRate = 1 });   // replaced

        var index = new StepIndex();
        var pricing = new DateTime(2025, 12, 31);
        EstimateTimeLinerBridge.Instance.AutoFillYearlyEscalations(gantt, p, index, pricing);

        // Each item's disbursement lands in the year its task starts: T1 in 2026, T2 in 2027.
        Assert.Equal(new[] { 2026, 2027 }, p.YearlyEscalations.Select(y => y.Year));
        Assert.Equal(items[0].AdjustedDirectCost, p.YearlyEscalations[0].CapitalDisbursement, 3);
        Assert.Equal(items[1].AdjustedDirectCost, p.YearlyEscalations[1].CapitalDisbursement, 3);
        Assert.Equal(new[] { 0.03, 0.06 }, p.YearlyEscalations.Select(y => Math.Round(y.EscalationRate, 9)));
        Assert.All(index.Asked, a => Assert.Equal(("79", pricing), (a.Province, a.Base)));
        // The base is always the pricing date, while the target is July 1 of the disbursement
        // year.
        Assert.Equal(new DateTime(2027, 7, 1), index.Asked[1].Target);          // mid-year of the disbursement
        // IsForecasted follows the machine clock: it is true only for years after the current one.
        Assert.All(p.YearlyEscalations, y => Assert.Equal(y.Year > DateTime.Today.Year, y.IsForecasted));

        p.RecomputeTotals();
        // Contingency is the sum of disbursement × rate: 210,000 + 60,000 = 270,000.
        Assert.Equal(7_000_000 * 0.03 + 1_000_000 * 0.06, p.PriceContingency, 3);
    }

    [Fact]
    public void Daily_cash_flow_spreads_an_item_over_its_task_work_days()
    {
        var p = EstimateProjectTotalsTests.TwoItemProject();
        p.ActiveVersion!.Items[0].LinkedTaskId = "T1";
        var gantt = new GanttProject();
        var t = Task("T1", new DateTime(2026, 6, 1), 5);
        gantt.Tasks.Add(t);

        // Only linked items are spread. Each work day of T1 under the project calendar gets an
        // equal share, 7,000,000 / N.
        var daily = EstimateTimeLinerBridge.Instance.ComputeDailyCashflow(gantt, p);

        var days = gantt.Calendar.WorkDayList(t.Start, t.Finish);
        Assert.Equal(days.Count, daily.Count);
        Assert.All(daily.Values, v => Assert.Equal(7_000_000.0 / days.Count, v, 3));
        Assert.Equal(7_000_000, daily.Values.Sum(), 3);                          // unlinked item 2 left out
    }
}
