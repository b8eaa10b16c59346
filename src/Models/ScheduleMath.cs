namespace GalvoFen.Models;

/// <summary>
/// Công thức CPM cho một liên kết: ngày bắt đầu sớm (forward pass) và ngày kết thúc muộn
/// (backward pass), tính trên <see cref="WorkCalendar"/>.
/// </summary>
public static class ScheduleMath
{
    /// <summary>
    /// Ngày bắt đầu sớm nhất của công việc sau theo liên kết <paramref name="dep"/>
    /// (forward pass).
    /// </summary>
    public static DateTime EarliestStart(
        WorkCalendar cal, TaskDependency dep,
        DateTime predStart, DateTime predFinish,
        int succDuration, bool succIsMilestone)
    {
        // Non-milestone successors snap to a shift start, or are placed back from the date their
        // finish must reach.
        return dep.Type switch
        {
            DependencyType.StartToStart =>
                Shaped(cal.Shift(predStart, dep.LagDays, dep.LagElapsed),
                       succIsMilestone, cal, succDuration),
            DependencyType.FinishToFinish =>
                // Reaching predFinish → start must allow duration.
                succIsMilestone
                    ? cal.SnapPoint(cal.Shift(predFinish, dep.LagDays, dep.LagElapsed))
                    : cal.StartFrom(cal.Shift(predFinish, dep.LagDays, dep.LagElapsed),
                                    Math.Max(1, succDuration)),
            DependencyType.StartToFinish =>
                // Finish of the successor ≥ start of the predecessor + lag → start must allow duration.
                succIsMilestone
                    ? cal.SnapPoint(cal.Shift(predStart, dep.LagDays, dep.LagElapsed))
                    : cal.StartFrom(cal.Shift(predStart, dep.LagDays, dep.LagElapsed),
                                    Math.Max(1, succDuration)),
            _ => Shaped(cal.Shift(predFinish, dep.LagDays, dep.LagElapsed),
                        succIsMilestone, cal, succDuration), // FinishToStart
        };
    }

    /// <summary>
    /// Ngày kết thúc muộn nhất của công việc trước để công việc sau không bị trễ
    /// (backward pass).
    /// </summary>
    public static DateTime LatestFinish(
        WorkCalendar cal, TaskDependency dep,
        DateTime succLateStart, DateTime succLateFinish,
        int predDuration, bool predIsMilestone)
    {
        // The lag is negated so that the successor's late date is carried back to the predecessor.
        return dep.Type switch
        {
            DependencyType.StartToStart =>
                predIsMilestone
                    ? cal.SnapPoint(cal.Shift(succLateStart, -dep.LagDays, dep.LagElapsed))
                    : cal.FinishFrom(cal.SnapStart(cal.Shift(succLateStart, -dep.LagDays,
                                                           dep.LagElapsed)),
                                     Math.Max(1, predDuration)),
            DependencyType.FinishToFinish =>
                Snap(cal.Shift(succLateFinish, -dep.LagDays, dep.LagElapsed),
                     predIsMilestone, cal, predDuration),
            DependencyType.StartToFinish =>
                // Start of pred ≤ Finish of succ − lag ⇒ take from succ's late finish.
                predIsMilestone
                    ? cal.SnapPoint(cal.Shift(succLateFinish, -dep.LagDays, dep.LagElapsed))
                    : cal.FinishFrom(cal.SnapStart(cal.Shift(succLateFinish, -dep.LagDays,
                                                           dep.LagElapsed)),
                                     Math.Max(1, predDuration)),
            _ => Snap(                                      // FinishToStart
                cal.Shift(succLateStart, -dep.LagDays, dep.LagElapsed),
                predIsMilestone, cal, predDuration),
        };
    }

    /// <summary>
    /// dur is not used; the shape depends only on the milestone flag.
    /// </summary>
    private static DateTime Shaped(DateTime t, bool milestone, WorkCalendar cal, int dur)
        => milestone ? cal.SnapPoint(t)
                     : cal.SnapStart(t);

    /// <summary>
    /// dur is not used; a non-milestone gets its late finish snapped to a shift end.
    /// </summary>
    private static DateTime Snap(DateTime t, bool milestone, WorkCalendar cal, int dur)
        => milestone ? cal.SnapPoint(t)
                     : cal.SnapFinish(t);
}
