/*
 * Covers the 5D link between estimate items and schedule tasks. The shared hub links and unlinks
 * items and raises LinkChanged. The time-liner bridge totals each task's linked costs by resource
 * type and spreads them over work days; the histogram and S-curve services read the same projects.
 * The hub is a process-wide instance, so the test that sets projects on it clears them and removes
 * its handler in finally.
 */
using GalvoFen.Models;
using GalvoFen.Services;
using Xunit;

namespace GalvoFen.Tests.Data;

/// <summary>5D: estimate items linked to schedule tasks through the hub, and their costs on the schedule.</summary>
public class Bim5dLinkTests
{
    /// <summary>
    /// Resources are added first, then the quantity is set and the cached cost dropped, so the cost
    /// reflects both. Cost per resource is quantity × consumption × unit price.
    /// </summary>
    static EstimateItem Item(string id, double qty, params (ResourceType Type, double Cons, double Price)[] res)
    {
        var it = new EstimateItem { Id = id, Name = id };
        foreach (var r in res)
            it.Resources.Add(new ResourceSnapshot { Type = r.Type, Consumption = r.Cons, UnitPriceSnapshot = r.Price });
        it.Quantity = qty;
        it.InvalidateCostCache();
        return it;
    }

    [Fact]
    public void Linked_items_carry_their_costs_onto_the_task_and_spread_over_its_work_days()
    {
        var version = new EstimateVersion();
        version.Items.Add(Item("i1", 10, (ResourceType.Material, 2, 1_000), (ResourceType.Labor, 0.5, 400)));
        version.Items.Add(Item("i2", 1, (ResourceType.Machine, 1, 6_000)));
        var est = new EstimateProject();
        est.Versions.Add(version);
        est.ActiveVersion = version;
        var gantt = new GanttProject { IncludeSaturday = false };
        var t1 = new GanttTask { Id = "t1", Name = "Đổ bê tông" };
        gantt.Tasks.Add(t1);
        t1.SetDates(new DateTime(2026, 3, 6, 8, 0, 0), new DateTime(2026, 3, 11, 17, 0, 0)); // Fri..Wed: 4 work days

        var hub = Bim5dIntegrationHub.Instance;
        var seen = new List<LinkChangedEventArgs>();
        EventHandler<LinkChangedEventArgs> onLink = (_, e) => seen.Add(e);
        hub.LinkChanged += onLink;
        try
        {
            hub.SetEstimateProject(est);
            hub.SetGanttProject(gantt);
            Assert.True(hub.IsReadyForLink);
            // Linking needs both projects set on the hub. A link to an unknown task id returns
            // false.
            Assert.True(hub.LinkItemToTask("i1", "t1"));
            Assert.True(hub.LinkItemToTask("i2", "t1"));
            Assert.False(hub.LinkItemToTask("i2", "no-such-task"));
            Assert.Equal("t1", version.Items[0].LinkedTaskId);
            Assert.Equal(new[] { "i1", "i2" }, t1.LinkedEstimateItemIds);
            Assert.Equal(("i1", (string?)null, "t1"), (seen[0].ItemId, seen[0].OldTaskId, seen[0].NewTaskId));

            EstimateTimeLinerBridge.Instance.SyncTaskCosts(gantt, est);
            // i1 gives 10 × 2 × 1,000 = 20,000 material and 10 × 0.5 × 400 = 2,000 labour; i2
            // gives 1 × 1 × 6,000 = 6,000 machine.
            Assert.Equal((20_000, 2_000, 6_000), (t1.MaterialCost, t1.LaborCost, t1.MachineCost));

            var daily = EstimateTimeLinerBridge.Instance.ComputeDailyCashflow(gantt, est);
            // With Saturday not worked, the task covers days 6, 9, 10 and 11, and the 28,000 total
            // splits evenly as 7,000 per day.
            Assert.Equal(new[] { 6, 9, 10, 11 }, daily.Keys.OrderBy(d => d).Select(d => d.Day));
            Assert.All(daily.Values, v => Assert.Equal(7_000, v, 6));

            Assert.True(hub.UnlinkItem("i2"));
            Assert.Null(version.Items[1].LinkedTaskId);
            Assert.Equal(new[] { "i1" }, t1.LinkedEstimateItemIds);
            // After i2 is unlinked, only i1's 22,000 is spread.
            Assert.Equal(20_000 + 2_000, EstimateTimeLinerBridge.Instance.ComputeDailyCashflow(gantt, est).Values.Sum(), 6);
        }
        finally
        {
            hub.LinkChanged -= onLink;
            hub.SetGanttProject(null);
            hub.SetEstimateProject(null);
        }
    }

    [Fact]
    public void Histogram_places_unlinked_items_when_the_schedule_has_no_end_date()
    {
        var version = new EstimateVersion();
        version.Items.Add(Item("i1", 10, (ResourceType.Labor, 0.5, 400)));
        var est = new EstimateProject();
        est.Versions.Add(version);
        est.ActiveVersion = version;
        // ProjectEnd left at its default is a schedule without an end date. The unlinked item must
        // still be counted.
        var gantt = new GanttProject { ProjectStart = new DateTime(2026, 3, 9), ProjectEnd = default };

        var data = ResourceHistogramDataService.Instance.Compute(est, gantt,
            new GalvoFen.Estimate.Charts.ResourceHistogramOptions { DataSource = HistogramDataSource.Estimate });

        Assert.NotNull(data);
        Assert.Equal(1, data!.UnlinkedItemCount);
    }

    [Fact]
    public void S_curve_is_computed_when_two_tasks_share_an_id()
    {
        var version = new EstimateVersion();
        version.Items.Add(Item("i1", 1, (ResourceType.Material, 1, 5_000)));
        version.Items[0].LinkedTaskId = "t1";
        var est = new EstimateProject();
        est.Versions.Add(version);
        est.ActiveVersion = version;
        var gantt = new GanttProject { IncludeSaturday = false };
        foreach (var name in new[] { "Móng", "Móng (bản sao)" })
        {
            var t = new GanttTask { Id = "t1", Name = name };
            gantt.Tasks.Add(t);
            t.SetDates(new DateTime(2026, 3, 9, 8, 0, 0), new DateTime(2026, 3, 10, 17, 0, 0));
        }

        // Both tasks carry id t1. The S-curve is expected to keep one segment, named after the
        // first task, and to count the 5,000 item once.
        var data = SCurveDataService.Instance.Compute(est, gantt);

        Assert.NotNull(data);
        Assert.Equal("Móng", Assert.Single(data!.Segments).TaskName);
        Assert.Equal(5_000, data.TotalCost, 6);
    }
}
