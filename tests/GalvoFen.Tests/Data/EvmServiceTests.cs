using GalvoFen.Models;
using GalvoFen.Services;
using Xunit;

namespace GalvoFen.Tests.Data;

/// <summary>Earned value of a small schedule at a status date (EvmService.Evaluate).</summary>
public class EvmServiceTests
{
    static readonly DateTime Mon = new(2026, 3, 2);

    static GanttProject TwoTasks(out GanttTask a, out GanttTask b)
    {
        var p = new GanttProject { IncludeSaturday = false };
        a = new GanttTask { Name = "Móng", MaterialCost = 1_000_000 };
        b = new GanttTask { Name = "Cột", MaterialCost = 1_000_000 };
        p.Tasks.Add(a);
        p.Tasks.Add(b);
        a.SetDates(Mon.AddHours(8), Mon.AddDays(4).AddHours(17));            // Mon–Fri, 5 work days
        b.SetDates(Mon.AddDays(7).AddHours(8), Mon.AddDays(11).AddHours(17)); // the next week
        return p;
    }

    [Fact]
    public void Evaluate_gives_pv_ev_ac_and_indices_at_the_status_date()
    {
        var p = TwoTasks(out var a, out _);
        a.PercentComplete = 40;
        a.ActualStart = Mon.AddHours(8);
        a.ActualCost = 500_000;

        // Wednesday as a bare date counts to the end of its shift: 3 of 5 work days of task A
        var s = EvmService.Instance.Evaluate(p, Mon.AddDays(2));

        Assert.Equal(2_000_000, s.BAC, 3);
        Assert.Equal(600_000, s.PV, 3);
        Assert.Equal(400_000, s.EV, 3);
        Assert.Equal(500_000, s.AC, 3);
        Assert.Equal(-200_000, s.SV, 3);
        Assert.Equal(-100_000, s.CV, 3);
        Assert.Equal(2.0 / 3, s.SPI, 6);
        Assert.Equal(0.8, s.CPI, 6);
        Assert.Equal(2_500_000, s.EAC, 3);       // BAC / CPI
        Assert.Equal((2, 1, 0), (s.TaskCount, s.InProgressTaskCount, s.CompletedTaskCount));
        Assert.Equal(EvmStatus.Critical, s.ProjectStatus); // worst index below 0.9
        Assert.Equal(EvmTone.Bad, s.SpiTone);
        Assert.Equal(600_000, a.PlannedValue, 3); // PV is written back onto the task
    }

    [Fact]
    public void Baseline_window_and_cost_replace_the_plan_and_no_spending_leaves_cpi_unset()
    {
        var p = TwoTasks(out var a, out var b);
        // A was planned one week earlier and cheaper: by Wednesday it is all due
        a.BaselineStart = Mon.AddDays(-7).AddHours(8);
        a.BaselineFinish = Mon.AddDays(-3).AddHours(17);
        a.BaselineCost = 800_000;
        a.PercentComplete = 50;

        var s = EvmService.Instance.Evaluate(p, Mon.AddDays(2));

        Assert.Equal(1_800_000, s.BAC, 3);
        Assert.Equal(800_000, s.PV, 3);
        Assert.Equal(400_000, s.EV, 3);
        Assert.Equal(0, b.PlannedValue, 3);
        Assert.Equal(0.5, s.SPI, 6);
        Assert.False(s.HasCPI);                  // nothing spent: no CPI, EAC stays at BAC
        Assert.Equal(s.BAC, s.EAC, 3);
        Assert.Equal(EvmTone.Neutral, s.CpiTone);
    }
}
