using GalvoFen.Models;

namespace GalvoFen.Services;

/// <summary>
/// Costs of the estimate carried onto the schedule through the item → task links
/// (EstimateItem.LinkedTaskId): task costs, the daily cash flow of the S-curve and the yearly
/// capital disbursement of the price-escalation contingency.
/// </summary>
public sealed class EstimateTimeLinerBridge
{
    public static EstimateTimeLinerBridge Instance { get; } = new();
    private EstimateTimeLinerBridge() { }

    private static IEnumerable<(EstimateItem Item, GanttTask Task)> Linked(GanttProject gantt, EstimateProject est)
    {
        var tasks = gantt.Tasks.Where(t => !string.IsNullOrEmpty(t.Id)).GroupBy(t => t.Id.Trim())
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        foreach (var item in est.ActiveVersion?.Items ?? Enumerable.Empty<EstimateItem>())
            if (tasks.TryGetValue((item.LinkedTaskId ?? "").Trim(), out var task))
                yield return (item, task);
    }

    /// <summary>Sets the material, labour and machine cost of each linked task to the sum of its items.</summary>
    public void SyncTaskCosts(GanttProject gantt, EstimateProject est)
    {
        if (gantt == null || est == null) return;
        foreach (var g in Linked(gantt, est).GroupBy(x => x.Task))
        {
            g.Key.MaterialCost = g.Sum(x => x.Item.AdjustedMaterialCost);
            g.Key.LaborCost = g.Sum(x => x.Item.AdjustedLaborCost);
            g.Key.MachineCost = g.Sum(x => x.Item.AdjustedMachineCost);
        }
    }

    /// <summary>
    /// Direct cost per day: each linked item's cost spread evenly over the work days of its
    /// task (a milestone or a task without work days puts it on its start date).
    /// </summary>
    public Dictionary<DateTime, double> ComputeDailyCashflow(GanttProject gantt, EstimateProject est)
    {
        var daily = new Dictionary<DateTime, double>();
        if (gantt == null || est == null) return daily;
        foreach (var (item, task) in Linked(gantt, est))
        {
            var cost = item.AdjustedDirectCost;
            if (cost == 0 || double.IsNaN(cost)) continue;
            var days = task.IsMilestone ? new List<DateTime>() : gantt.Calendar.WorkDayList(task.Start, task.Finish);
            if (days.Count == 0) days.Add(task.Start.Date);
            foreach (var d in days)
                daily[d.Date] = daily.GetValueOrDefault(d.Date) + cost / days.Count;
        }
        return daily;
    }

    /// <summary>
    /// Fills the yearly escalation table from the schedule: disbursement per calendar year from
    /// the daily cash flow, and the rate of that year's mid-point against the pricing date from
    /// the construction price index. Years outside the schedule are removed.
    /// </summary>
    public void AutoFillYearlyEscalations(GanttProject gantt, EstimateProject est, IPriceIndexCatalog indexCatalog, DateTime pricingDate)
    {
        var byYear = ComputeDailyCashflow(gantt, est).GroupBy(kv => kv.Key.Year)
            .OrderBy(g => g.Key).Select(g => (Year: g.Key, Amount: g.Sum(kv => kv.Value))).ToList();
        est.YearlyEscalations.Clear();
        foreach (var (year, amount) in byYear)
            est.YearlyEscalations.Add(new YearlyEscalation
            {
                Year = year,
                CapitalDisbursement = amount,
                EscalationRate = indexCatalog.GetEscalationRate(est.ProvinceCode, est.WorkType, pricingDate, new DateTime(year, 7, 1)),
                Source = "Tiến độ + chỉ số giá XD",
                IsForecasted = year > DateTime.Today.Year,
            });
    }
}
