/*
 * Turns a Gantt project's task labour into a histogram of workers per time bucket and derives load
 * statistics from it. GetBarData picks a bucket length from the zoom width, cuts the span at the
 * day after the latest task finish, and adds each overlapping task's per-role head count to each
 * bucket. GetAverageDaily and GetStats both rebuild those bars and weight each bucket's total by
 * its length in days. GetStats also averages skill level, weighted by head count, straight from
 * the tasks. The private constructor leaves Instance as the only instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalvoFen.Models;

namespace GalvoFen.Services;

/// <summary>
/// Max and Min cover non-empty buckets only. K1 is Max/Avg. K2 is the share of worker-days above
/// Avg. TotalManDays is the day-weighted sum of bucket totals.
/// </summary>
public class LaborStats
{
    public double Avg { get; set; }
    public int Max { get; set; }
    public int Min { get; set; }
    public double K1 { get; set; }
    public double K2 { get; set; }
    public double TotalManDays { get; set; }
    public int DaysAboveAvg { get; set; }
    public double Hbq { get; set; }
}

public class LaborBarData
{
    public DateTime Date { get; set; }
    public DateTime DateEnd { get; set; }
    /// <summary>
    /// Recomputed from ByRole on every read.
    /// </summary>
    public int Total
    {
        get
        {
            var t = 0;
            foreach (var v in ByRole.Values) t += v;
            return t;
        }
    }
    public Dictionary<string, int> ByRole { get; set; } = new();
}

public class LaborService
{
    private LaborService() { }

    public List<LaborBarData> GetBarData(GanttProject project, double dayWidth)
    {
        var bars = new List<LaborBarData>();
        var projStart = project.ProjectStart.Date;
        var projEnd = project.ProjectEnd.Date;
        // A width of 20 or more gives daily buckets, 8 up to 20 gives weekly ones, and below 8
        // gives 14-day ones. For example, dayWidth 10 gives 7.
        var resDays = dayWidth >= 20 ? 1 : dayWidth >= 8 ? 7 : 14;

        // A task counts if it has assignments or more than half a man-day. Summary and milestone
        // tasks are excluded.
        var tasks = project.Tasks
            .Where(t => !t.IsSummary && !t.IsMilestone &&
                   ((t.LaborAssignments?.Count ?? 0) > 0 || t.TotalManDays > 0.5))
            .ToList();

        if (tasks.Count == 0) return bars;

        // The end only ever moves earlier, to the day after the last finish, so no trailing empty
        // buckets are produced.
        var maxFinish = tasks.Max(t => t.Finish.Date).AddDays(1);
        if (maxFinish < projEnd) projEnd = maxFinish;

        var calendar = project.Calendar;
        if (projEnd <= projStart) return bars;

        for (var p = projStart; p < projEnd; p = p.AddDays(resDays))
        {
            var pEnd = p.AddDays(resDays);
            // The last bucket is cut short: 14-day buckets over 30 days give 14, 14 and 2 days.
            if (pEnd > projEnd) pEnd = projEnd;
            var bar = new LaborBarData { Date = p, DateEnd = pEnd, ByRole = new() };

            foreach (var t in tasks)
            {
                // Finish is inclusive. A task adds its full head count to every bucket it touches;
                // the count is not prorated by overlap.
                if (t.Start.Date >= pEnd || t.Finish.Date < p) continue;
                // Only daily buckets skip non-working days. Such a bucket stays empty but is still
                // added to the list.
                if (resDays == 1 && !calendar.IsWorkDay(p)) continue;

                foreach (var (role, count) in GetEffectiveLaborCounts(t))
                {
                    if (count <= 0) continue;
                    if (!bar.ByRole.ContainsKey(role)) bar.ByRole[role] = 0;
                    bar.ByRole[role] += count;
                }
            }

            bars.Add(bar);
        }

        return bars;
    }

    private static IEnumerable<(string Role, int Count)> GetEffectiveLaborCounts(GanttTask task)
    {
        if (task.LaborAssignments != null && task.LaborAssignments.Count > 0)
        {
            foreach (var la in task.LaborAssignments)
            {
                // A blank or generic "Lao động" role is merged into "Lao động phổ thông".
                var role = string.IsNullOrWhiteSpace(la.Role) || la.Role == "Lao động" ? "Lao động phổ thông" : la.Role;
                yield return (role, la.Count);
            }
        }
        else if (task.TotalManDays > 0.5)
        {
            // With no assignments, head count is PeoplePerDay rounded up, with a minimum of 1: 2.3
            // gives 3 and 0.4 gives 1.
            var count = (int)Math.Ceiling(task.PeoplePerDay);
            if (count < 1) count = 1;
            yield return ("Lao động phổ thông", count);
        }
    }

    public double GetAverageDaily(GanttProject project, double dayWidth)
    {
        var bars = GetBarData(project, dayWidth);
        if (bars.Count == 0) return 0;

        double totalWeighted = 0;
        double totalDays = 0;
        foreach (var bar in bars)
        {
            // Empty buckets are left out, so the average covers staffed days only. Buckets of 10
            // workers for 7 days and 4 for 2 days give (70+8)/9 ≈ 8.67.
            if (bar.Total <= 0) continue;
            var days = (bar.DateEnd - bar.Date).TotalDays;
            totalWeighted += bar.Total * days;
            totalDays += days;
        }
        return totalDays > 0 ? totalWeighted / totalDays : 0;
    }

    /// <summary>
    /// A width of 20 forces daily buckets.
    /// </summary>
    public double GetAverageDaily(GanttProject project) => GetAverageDaily(project, 20);

    public LaborStats GetStats(GanttProject project, double dayWidth)
    {
        var stats = new LaborStats();
        var bars = GetBarData(project, dayWidth);
        if (bars.Count == 0) return stats;

        var nonZeroBars = bars.Where(b => b.Total > 0).ToList();
        if (nonZeroBars.Count == 0) return stats;

        double totalWeighted = 0;
        double totalDays = 0;
        foreach (var bar in nonZeroBars)
        {
            var days = (bar.DateEnd - bar.Date).TotalDays;
            totalWeighted += bar.Total * days;
            totalDays += days;
        }

        stats.Avg = totalDays > 0 ? totalWeighted / totalDays : 0;
        stats.Max = nonZeroBars.Max(b => b.Total);
        stats.Min = nonZeroBars.Min(b => b.Total);
        stats.K1 = stats.Avg > 0 ? (double)stats.Max / stats.Avg : 0;

        double peakWeighted = 0;
        double peakDays = 0;
        foreach (var bar in nonZeroBars)
        {
            var days = (bar.DateEnd - bar.Date).TotalDays;
            if (bar.Total > stats.Avg)
            {
                peakWeighted += (bar.Total - stats.Avg) * days;
                peakDays += days;
            }
        }
        // Continuing the example: Avg ≈ 8.67, and the 10-worker bucket adds (10−8.67)×7 ≈ 9.33. K2
        // is then 9.33/78 ≈ 0.12.
        stats.K2 = totalWeighted > 0 ? peakWeighted / totalWeighted : 0;
        stats.DaysAboveAvg = (int)Math.Round(peakDays);
        // Every bucket a task touches counts its full crew, so this can exceed the tasks' own
        // man-days.
        stats.TotalManDays = totalWeighted;

        // HBQ
        double totalMM = 0;
        double totalSL = 0;
        foreach (var t in project.Tasks)
        {
            if (t.IsSummary || t.IsMilestone) continue;
            if ((t.LaborAssignments?.Count ?? 0) > 0)
            {
                foreach (var la in t.LaborAssignments)
                {
                    if (la.Count <= 0 || la.SkillLevel <= 0) continue;
                    // Skill is weighted by head count only. Assignments with zero count or zero
                    // skill are skipped.
                    totalSL += la.SkillLevel * la.Count;   // skill level × count (không nhân workday)
                    totalMM += la.Count;
                }
            }
            else if (t.TotalManDays > 0.5 && t.AvgSkillLevel > 0)
            {
                // The fallback crew size matches GetEffectiveLaborCounts. Hbq scans all tasks, not
                // just those inside the bar span.
                var manPower = Math.Max(1, (int)Math.Ceiling(t.PeoplePerDay));
                totalSL += t.AvgSkillLevel * manPower;
                totalMM += manPower;
            }
        }
        stats.Hbq = totalMM > 0 ? totalSL / totalMM : 0;

        return stats;
    }

    public List<string> GetAllRoles(GanttProject project)
    {
        // Defaults come first, in registry order. Project roles are appended in first-seen order,
        // deduplicated ignoring case, and taken as written without the "Lao động" merge.
        var roles = new List<string>(Models.LaborRoleRegistry.DefaultRoles);
        var seen = new HashSet<string>(roles, StringComparer.OrdinalIgnoreCase);

        foreach (var role in project.Tasks
            .Where(t => !t.IsSummary && !t.IsMilestone)
            .SelectMany(t => t.LaborAssignments ?? Enumerable.Empty<LaborAssignment>())
            .Select(la => la.Role)
            .Where(r => !string.IsNullOrWhiteSpace(r)))
        {
            if (seen.Add(role)) roles.Add(role);
        }

        return roles;
    }

    public static readonly LaborService Instance = new();
}
