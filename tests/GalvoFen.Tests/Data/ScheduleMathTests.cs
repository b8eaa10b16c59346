using GalvoFen.Models;
using Xunit;

namespace GalvoFen.Tests.Data;

/// <summary>CPM link rules (ScheduleMath) on the working-time calendar.</summary>
public class ScheduleMathTests
{
    // Default calendar: Saturday worked, Sunday off, 08:00–17:00.
    static readonly WorkCalendar Cal = WorkCalendar.Default;
    static readonly DateTime Fri = new(2026, 12, 4);

    static TaskDependency Dep(string type, int lag, bool elapsed = false) =>
        new() { Type = TaskDependency.ParseType(type), LagDays = lag, LagElapsed = elapsed };

    [Fact]
    public void Forward_pass_places_the_successor_by_link_type_and_lag()
    {
        var predStart = Fri.AddDays(-4).AddHours(8);   // Mon 08:00
        var predFinish = Fri.AddHours(17);              // Fri 17:00
        // FS: the next working start; a lag of 2 work days skips Saturday and Monday (Sunday is off)
        Assert.Equal(Fri.AddDays(1).AddHours(8), ScheduleMath.EarliestStart(Cal, Dep("FS", 0), predStart, predFinish, 3, false));
        Assert.Equal(Fri.AddDays(4).AddHours(8), ScheduleMath.EarliestStart(Cal, Dep("FS", 2), predStart, predFinish, 3, false));
        // an elapsed lag counts calendar days: Sunday 17:00, so Monday 08:00
        Assert.Equal(Fri.AddDays(3).AddHours(8), ScheduleMath.EarliestStart(Cal, Dep("fs", 2, elapsed: true), predStart, predFinish, 3, false));
        // SS +3 from Monday 08:00
        Assert.Equal(Fri.AddDays(-1).AddHours(8), ScheduleMath.EarliestStart(Cal, Dep("SS", 3), predStart, predFinish, 3, false));
        // FF: a 3-day successor must finish with the predecessor, so it starts on Wednesday
        Assert.Equal(Fri.AddDays(-2).AddHours(8), ScheduleMath.EarliestStart(Cal, Dep("FF", 0), predStart, predFinish, 3, false));
        // a milestone successor stays on the predecessor's finish instant
        Assert.Equal(predFinish, ScheduleMath.EarliestStart(Cal, Dep("FS", 0), predStart, predFinish, 0, true));
    }

    [Fact]
    public void Backward_pass_mirrors_the_forward_pass()
    {
        var succLateStart = Fri.AddDays(4).AddHours(8);  // Tue 08:00
        // FS +2: the predecessor must finish by Friday 17:00 (Saturday and Monday are the lag)
        Assert.Equal(Fri.AddHours(17), ScheduleMath.LatestFinish(Cal, Dep("FS", 2), succLateStart, succLateStart.AddDays(2), 3, false));
        // SS 0: a 2-day predecessor starting Tuesday finishes Wednesday evening
        Assert.Equal(Fri.AddDays(5).AddHours(17), ScheduleMath.LatestFinish(Cal, Dep("SS", 0), succLateStart, succLateStart.AddDays(2), 2, false));
    }

    [Fact]
    public void Calendar_durations_snap_to_the_shift()
    {
        // 3 work days from Friday 10:00 with Saturday worked end on Monday evening
        Assert.Equal(Fri.AddDays(3).AddHours(17), Cal.FinishFrom(Fri.AddHours(10), 3));
        // a start after the shift end begins the next work day
        Assert.Equal(Fri.AddDays(1).AddHours(8), Cal.SnapStart(Fri.AddHours(18)));
        Assert.Equal(3, Cal.WorkDays(Fri.AddHours(8), Fri.AddDays(3).AddHours(17)));
        // half a shift on Friday plus Saturday = 1.5 work days to Monday 08:00
        Assert.Equal(1.5, Cal.WorkSpan(Fri.AddHours(12.5), Fri.AddDays(3).AddHours(8)), 9);
        Assert.Equal(Fri.AddDays(3).AddHours(12.5), Cal.AddWorkSpan(Fri.AddHours(12.5), 2));
    }
}
