/*
 * Checks schedule rules through public calls and their results: a work calendar that skips
 * weekends and holidays, renaming and WBS shifting when tasks are copied, merging of element life
 * spans, and auto-scheduling from a tree of level, IFC class and element ids. Each test builds its
 * own inputs and reads only returned values, so the tests share no state and can run in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalvoFen.Models;
using GalvoFen.Services;
using GalvoFen.TimeLiner;
using Xunit;

namespace GalvoFen.Tests.Schedules;

public class TimeLinerRulesTests
{
    [Fact]
    public void Work_calendar_skips_the_weekend_and_holidays()
    {
        // 4 December 2026 is a Friday, so one work day later is Monday the 7th in a five-day
        // calendar and Saturday the 5th in the default one.
        var friday = new DateTime(2026, 12, 4);
        // With both flags false, the assertions below show Saturday and Sunday are not work days;
        // null gives no holidays.
        var fiveDay = new WorkCalendar(false, false, WorkCalendar.DefaultShiftStart, WorkCalendar.DefaultShiftEnd, null);
        Assert.Equal(new DateTime(2026, 12, 7), fiveDay.AddWorkDays(friday, 1));
        // Friday the 4th to Thursday the 10th holds Fri, Mon, Tue, Wed and Thu, so the count of 5
        // includes both end dates.
        Assert.Equal(5, fiveDay.CountWorkDays(friday, new DateTime(2026, 12, 10)));
        // the default calendar works Saturdays
        Assert.Equal(new DateTime(2026, 12, 5), WorkCalendar.Default.AddWorkDays(friday, 1));
        // Making Monday the 7th a holiday pushes the next work day after Friday to Tuesday the
        // 8th.
        var holiday = new WorkCalendar(false, false, WorkCalendar.DefaultShiftStart, WorkCalendar.DefaultShiftEnd,
            new[] { new DateTime(2026, 12, 7) });
        Assert.Equal(new DateTime(2026, 12, 8), holiday.AddWorkDays(friday, 1));
        // 6 December 2026 is a Sunday, which this calendar does not work.
        Assert.False(holiday.IsWorkDay(new DateTime(2026, 12, 6)));
    }

    /// <summary>
    /// The number after a keyword moves by the amount and keeps its width (09 + 2 gives 11). With
    /// no keywords the trailing number moves, and a name without digits comes back unchanged.
    /// </summary>
    [Theory]
    [InlineData("Cột tầng 09", 2, "tầng", "Cột tầng 11")]
    [InlineData("Sàn T3 khối A", 1, "T", "Sàn T4 khối A")]
    [InlineData("Xây tường 3", 1, "", "Xây tường 4")]
    [InlineData("Không số", 1, "", "Không số")]
    public void Task_copy_increments_the_keyword_number_keeping_padding(string name, int add, string keywords, string expected)
    {
        Assert.Equal(expected, TaskCopyText.IncrementName(name, add, TaskCopyText.ParseKeywords(keywords), true));
    }

    [Fact]
    public void Task_copy_shifts_wbs_only_under_the_same_parent()
    {
        // A code under parent "1" has its next segment shifted by one (1.3.2 gives 1.4.2). A code
        // under another parent gives null and is left out of the shift.
        Assert.Equal("1.4.2", TaskCopyText.IncrementWbs("1.3.2", 1, "1", 1));
        Assert.Null(TaskCopyText.IncrementWbs("2.3.2", 1, "1", 1));
    }

    [Fact]
    public void Lifecycle_index_merges_spans_per_type()
    {
        var d = new DateTime(2026, 1, 1);
        // Task 3 links no elements, task 2 finishes before it starts, and task 0 lists element 7
        // twice.
        var idx = ElementLifecycleIndex.Build(new[]
        {
            new LifeTaskInput(0, Sim4DTaskType.Construct, d, d.AddDays(5), new[] { "7", "8", "7" }),
            new LifeTaskInput(1, Sim4DTaskType.Construct, d.AddDays(8), d.AddDays(10), new[] { "7" }),
            new LifeTaskInput(2, Sim4DTaskType.Demolish, d.AddDays(20), d.AddDays(19), new[] { "7" }),
            new LifeTaskInput(3, Sim4DTaskType.Construct, d, d, Array.Empty<string>()),
        });
        // Only the three tasks that link elements are counted, and a link counts once per task and
        // element: 2 + 1 + 1 = 4.
        Assert.Equal(3, idx.TaskCount);
        Assert.Equal(4, idx.LinkCount);
        var spans = idx.Elements["7"];
        // Construct tasks 0 (d to d+5) and 1 (d+8 to d+10) merge into one span for element 7 from
        // d to d+10, despite the gap between them.
        var build = spans.Single(s => s.Type == Sim4DTaskType.Construct);
        Assert.Equal((d, d.AddDays(10)), (build.Start, build.Finish));
        Assert.Equal(new[] { 0, 1 }, build.Tasks);
        var demo = spans.Single(s => s.Type == Sim4DTaskType.Demolish);
        // The demolish task's reversed dates collapse to a span of zero length.
        Assert.Equal(demo.Start, demo.Finish);
    }

    [Fact]
    public void Auto_schedule_for_a_townhouse_links_every_element_in_order()
    {
        var p = new AutoScheduleParams { BuildingType = BuildingType.Townhouse };
        p.Common.StartDate = new DateTime(2026, 3, 2);
        // Keys are level names, then IFC classes, then element ids.
        var tree = new Dictionary<string, Dictionary<string, List<int>>>
        {
            ["Level 1"] = new() { ["IFCCOLUMN"] = new() { 1, 2 }, ["IFCSLAB"] = new() { 3 }, ["IFCWALL"] = new() { 4 } },
            ["Level 2"] = new() { ["IFCCOLUMN"] = new() { 5 }, ["IFCSLAB"] = new() { 6 } },
        };
        var (tasks, deps) = AutoScheduleService.Instance.Generate(p, tree, WorkCalendar.Default);

        Assert.NotEmpty(tasks);
        Assert.True(tasks.All(t => t.Start >= p.Common.StartDate && t.Finish >= t.Start));
        // Linked ids come back as strings; once parsed, they show every element of both levels is
        // linked at least once.
        Assert.Equal(new[] { 1, 2, 3, 4, 5, 6 }, tasks.SelectMany(t => t.LinkedIfcIds).Select(int.Parse).Distinct().OrderBy(i => i));
        var ids = tasks.Select(t => t.Id).ToHashSet();
        // Every dependency must point at tasks that exist in the generated list.
        Assert.All(deps, d => Assert.True(ids.Contains(d.PredecessorId) && ids.Contains(d.SuccessorId)));
        // level 2 structure starts after level 1 structure
        var l1 = tasks.First(t => t.LinkedIfcIds.Contains("1"));
        var l2 = tasks.First(t => t.LinkedIfcIds.Contains("5"));
        Assert.True(l2.Start >= l1.Finish);
    }

    [Fact]
    public void Auto_schedule_orders_levels_named_with_their_elevation_by_level_number()
    {
        var p = new AutoScheduleParams { BuildingType = BuildingType.Townhouse };
        p.Common.StartDate = new DateTime(2026, 3, 2);
        // The levels are inserted in reverse order and carry elevations in brackets, yet level 1
        // must still come first, so the order comes from the level name and not from insertion.
        var tree = new Dictionary<string, Dictionary<string, List<int>>>
        {
            ["Level 2 (+7.000)"] = new() { ["IFCCOLUMN"] = new() { 5 } },
            ["Level 1 (+3.500)"] = new() { ["IFCCOLUMN"] = new() { 1 } },
        };
        var (tasks, _) = AutoScheduleService.Instance.Generate(p, tree, WorkCalendar.Default);

        var l1 = tasks.First(t => t.LinkedIfcIds.Contains("1"));
        var l2 = tasks.First(t => t.LinkedIfcIds.Contains("5"));
        Assert.True(l2.Start >= l1.Finish);
    }

    [Fact]
    public void Auto_schedule_for_a_rowhouse_links_each_shared_wall_once()
    {
        var p = new AutoScheduleParams { BuildingType = BuildingType.Rowhouse };
        p.Rowhouse.UnitCount = 2;
        p.Rowhouse.SharedWallFirst = true;
        p.Common.StartDate = new DateTime(2026, 3, 2);
        var tree = new Dictionary<string, Dictionary<string, List<int>>>
        {
            ["Level 1"] = new() { ["IFCCOLUMN"] = new() { 1, 2 }, ["IFCWALL"] = new() { 3, 4, 5, 6 } },
        };
        var (tasks, _) = AutoScheduleService.Instance.Generate(p, tree, WorkCalendar.Default);

        var links = tasks.SelectMany(t => t.LinkedIfcIds).ToList();
        // Each element id may be linked by at most one task, and this includes shared walls.
        Assert.Equal(links.Distinct().Count(), links.Count);
    }
}
