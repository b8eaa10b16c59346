/*
 * Checks how a Gantt bar's state is judged at a status date against a straight-line plan from
 * start to finish: not started before the start, behind or on track by percent complete, overdue
 * after the finish, and completed at 100 percent whatever the date.
 */
using GalvoFen.Controls;
using GalvoFen.Models;
using Xunit;

namespace GalvoFen.Tests.Shell;

/// <summary>Status of a Gantt bar at the status date (colour by status, overdue text, tooltip).</summary>
public class GanttStatusTests
{
    [Fact]
    public void A_task_is_behind_on_track_overdue_or_done_against_its_linear_plan()
    {
        // Only Start is set, so Finish comes from the task's defaults.
        var t = new GanttTask { Start = new DateTime(2026, 3, 2, 8, 0, 0) };   // a Monday, 5 work days
        var mid = t.Start + (t.Finish - t.Start) / 2;
        double planned = GanttStatus.PlannedPercentAt(t, mid);
        Assert.InRange(planned, 30, 70);

        Assert.Equal(GanttBarState.NotStarted, GanttStatus.Classify(t, t.Start.AddDays(-1)));
        t.PercentComplete = planned - 10;
        Assert.Equal(GanttBarState.Behind, GanttStatus.Classify(t, mid));
        t.PercentComplete = planned;
        Assert.Equal(GanttBarState.OnTrack, GanttStatus.Classify(t, mid));

        var late = t.Finish.AddDays(7);
        // A week past the finish with work still left, the bar is overdue; OverdueDays is then
        // between 4 and 7, and it is 0 before the finish.
        Assert.Equal(GanttBarState.Overdue, GanttStatus.Classify(t, late));
        Assert.InRange(GanttStatus.OverdueDays(t, late), 4, 7);
        Assert.Equal(0, GanttStatus.OverdueDays(t, mid));
        t.PercentComplete = 100;
        // Full completion counts for more than lateness.
        Assert.Equal(GanttBarState.Completed, GanttStatus.Classify(t, late));
    }
}
