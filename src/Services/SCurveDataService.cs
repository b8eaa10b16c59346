/*
 * Turns an estimate project and a Gantt project into S-curve data. It takes the daily cash flow
 * from the bridge and may clip it to a whole-day range. It then builds a running total with
 * percentages, counts linked and unlinked estimate items, and makes one segment per task that
 * items link to. Results whose TotalDays exceeds 1000 are rebinned into Monday-based weeks. The
 * static helpers map between dates and chart pixels, find the segment covering a date and
 * interpolate the cumulative value, using the StartDate, EndDate, TotalDays and point lists of a
 * computed result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalvoFen.Models;

namespace GalvoFen.Services
{
    /// <summary>S-Curve 数据计算服务，将工程量链表与甘特任务表连接并汇总。
    /// v7.5.0: 按工程总价计算 S-Curve（而非按工程量实例汇总）。</summary>
    public class SCurveDataService
    {
        /// <summary>
        /// Lazy creates the single shared instance on first access, and the private constructor
        /// stops other code from making more.
        /// </summary>
        private static readonly Lazy<SCurveDataService> _instance = new(() => new SCurveDataService());
        public static SCurveDataService Instance => _instance.Value;

        private SCurveDataService() { }

        /// <summary>计算完整的 S-Curve 数据。按工程总价计算每日成本分配。</summary>
        public SCurveData? Compute(EstimateProject? estProject, GanttProject? ganttProject,
            DateTime? startDateOverride = null, DateTime? endDateOverride = null)
        {
            // Returns null when either project or the active version is missing, and also when the
            // cash flow has no days.
            if (estProject?.ActiveVersion == null || ganttProject == null)
                return null;

            var dailyCosts = EstimateTimeLinerBridge.Instance.ComputeDailyCashflow(ganttProject, estProject);

            if (dailyCosts.Count == 0)
                return null;

            // v7.15.0: 支持用户自定义可视化时间范围（滑块选定）。
            // 默认行为：StartDate = 最早成本日, EndDate = 最晚成本日。
            // 自定义时只保留 [start, end] 区间内的每日成本。
            bool hasOverride = startDateOverride.HasValue && endDateOverride.HasValue
                && endDateOverride.Value.Date >= startDateOverride.Value.Date;
            // The override applies only when both ends are given and the end is not before the
            // start. For example, a start on day 10 and an end on day 5 is ignored, and the range
            // comes from the cost dates.
            DateTime? clipStart = hasOverride ? startDateOverride!.Value.Date : (DateTime?)null;
            DateTime? clipEnd = hasOverride ? endDateOverride!.Value.Date : (DateTime?)null;

            var result = new SCurveData();
            if (hasOverride)
            {
                // With an override, the bounds are the requested days even if no cost falls inside
                // them, so the point lists can be empty while the dates are set.
                result.StartDate = clipStart!.Value;
                result.EndDate = clipEnd!.Value;
            }
            else
            {
                var allDates = dailyCosts.Keys.OrderBy(d => d).ToList();
                result.StartDate = allDates.First();
                result.EndDate = allDates.Last();
            }

            // v7.15.0: 用户自定义范围下，把区间外的 daily costs 整体丢弃；累计从 0 开始重算。
            var filtered = hasOverride
                ? dailyCosts.Where(kv => kv.Key >= clipStart!.Value && kv.Key <= clipEnd!.Value).OrderBy(kv => kv.Key).ToList()
                : dailyCosts.OrderBy(kv => kv.Key).ToList();

            // Falls back to 0 when nothing survives the clip, since Max would throw on an empty
            // list.
            result.MaxDailyCost = filtered.Count > 0 ? filtered.Max(kv => kv.Value) : 0;

            // 填充每日点
            foreach (var kv in filtered)
            {
                result.DailyPoints.Add(new SCurvePoint { Date = kv.Key, Value = kv.Value });
            }

            // 累计曲线
            double cumulative = 0;
            foreach (var dp in result.DailyPoints)
            {
                cumulative += dp.Value;
                result.CumulativePoints.Add(new SCurvePoint { Date = dp.Date, Value = cumulative });
            }
            // TotalCost is only the sum of the kept points, so percentages are relative to the
            // clipped range.
            result.TotalCost = cumulative;

            // 计算累计占比（基于 TotalCost）
            if (result.TotalCost > 0)
            {
                foreach (var cp in result.CumulativePoints)
                {
                    cp.PercentOfTotal = cp.Value / result.TotalCost * 100;
                }
            }

            // 计算链接统计
            ComputeLinkStats(estProject, ganttProject, result);

            // v7.5.0: 构建链接段列表（用于 S-Curve 上按工程量链接渲染标记）
            ComputeSegments(estProject, ganttProject, result);

            // 大项目（>1000 天）按周分箱，周粒度点替换日粒度点
            if (result.TotalDays > 1000)
            {
                // Weekly binning keeps the totals, counts and segments but rebuilds the points,
                // the maximum and the cumulative curve.
                result = BinByWeek(result);
            }

            return result;
        }

        /// <summary>计算已链接/未链接工程量项统计。</summary>
        private static void ComputeLinkStats(EstimateProject estProject, GanttProject ganttProject, SCurveData result)
        {
            // v7.15.0: Id 归一化（尾空白）。
            var taskIds = new HashSet<string>(
                ganttProject.Tasks.Select(t => (t.Id ?? "").Trim()).Where(id => !string.IsNullOrEmpty(id)),
                StringComparer.Ordinal);

            int linked = 0, unlinked = 0;
            double unlinkedCost = 0;

            foreach (var item in estProject.ActiveVersion.Items)
            {
                var itemTid = (item.LinkedTaskId ?? "").Trim();
                bool hasTid = !string.IsNullOrEmpty(itemTid);
                // An item with a blank link, or a link to no existing task, counts as unlinked and
                // adds its AdjustedDirectCost to UnlinkedCost.
                if (hasTid && taskIds.Contains(itemTid))
                {
                    linked++;
                }
                else
                {
                    unlinked++;
                    unlinkedCost += item.AdjustedDirectCost;
                }
            }

            result.LinkedItemCount = linked;
            result.UnlinkedItemCount = unlinked;
            result.UnlinkedCost = unlinkedCost;
        }

        /// <summary>
        /// 构建 Segments 列表：按任务分组，每个链接任务产出一个 SCurveSegment，
        /// 包含名字列表，以支持 S-Curve 图按项目分色渲染。
        /// </summary>
        private static void ComputeSegments(EstimateProject estProject, GanttProject ganttProject, SCurveData result)
        {
            // Unlike the link counts, ids are not trimmed here, so an item linked through "T1 " is
            // counted as linked but gets no segment. Tasks without an id are skipped, and for a
            // duplicate task id the first task is used.
            var taskById = ganttProject.Tasks
                .Where(t => t.Id != null)
                .GroupBy(t => t.Id)
                .ToDictionary(g => g.Key!, g => g.First());

            // Items are grouped by their exact LinkedTaskId, so each task gets one segment that
            // sums all of its items.
            foreach (var grp in estProject.ActiveVersion.Items
                .Where(i => !string.IsNullOrEmpty(i.LinkedTaskId) && taskById.ContainsKey(i.LinkedTaskId))
                .GroupBy(i => i.LinkedTaskId)
                .ToList())
            {
                var task = taskById[grp.Key];
                var items = grp.ToList();

                var segment = new SCurveSegment
                {
                    TaskId = task.Id,
                    TaskName = task.Name,
                    SegmentStart = task.Start,
                    SegmentEnd = task.Finish,
                    TaskTotalCost = items.Sum(i => i.AdjustedDirectCost),
                    LinkedItemIds = items.Select(i => i.Id).ToList(),
                    LinkedItemNames = items.Select(i => $"{i.NormCode} {i.Name}").ToList()
                };
                result.Segments.Add(segment);
            }

            // Sorting by start means FindSegmentAt returns the earliest-starting segment when task
            // spans overlap.
            result.Segments = result.Segments.OrderBy(s => s.SegmentStart).ToList();
        }

        /// <summary>将日粒度成本按周（周一至周日）分箱为周粒度成本。</summary>
        private static SCurveData BinByWeek(SCurveData input)
        {
            // StartDate is copied unchanged, so the first week key can fall before it when the
            // range starts mid-week.
            var result = new SCurveData
            {
                StartDate = input.StartDate,
                EndDate = input.EndDate,
                TotalCost = input.TotalCost,
                LinkedItemCount = input.LinkedItemCount,
                UnlinkedItemCount = input.UnlinkedItemCount,
                UnlinkedCost = input.UnlinkedCost,
                Segments = input.Segments
            };

            // 按周一为锚点将每日成本分箱
            var weekly = input.DailyPoints
                .GroupBy(p => GetWeekStart(p.Date))
                .OrderBy(g => g.Key);

            // Weeks with no cost points get no entry, so the weekly series can have gaps.
            foreach (var group in weekly)
            {
                result.DailyPoints.Add(new SCurvePoint
                {
                    Date = group.Key, // 周一日期作为周聚合键
                    Value = group.Sum(p => p.Value)
                });
            }

            result.MaxDailyCost = result.DailyPoints.Count > 0 ? result.DailyPoints.Max(p => p.Value) : 0;

            // 重新计算累计曲线
            double cumulative = 0;
            foreach (var dp in result.DailyPoints)
            {
                cumulative += dp.Value;
                result.CumulativePoints.Add(new SCurvePoint
                {
                    Date = dp.Date,
                    Value = cumulative,
                    PercentOfTotal = result.TotalCost > 0 ? cumulative / result.TotalCost * 100 : 0
                });
            }

            return result;
        }

        /// <summary>获取日期所在自然周的周一（ISO 周从周一开始）。</summary>
        private static DateTime GetWeekStart(DateTime date)
        {
            int w = (int)date.DayOfWeek; // Sun=0, Mon=1, ..., Sat=6
            // Example: Sunday gives w=0, so r=6 and the date moves back to the preceding Monday.
            // Wednesday gives w=3, so r=2.
            int r = (7 + (w - 1)) % 7;   // Sun→6, Mon→0, Tue→1, ..., Sat→5
            // Dropping the time part makes every day of one week share the same key.
            return date.AddDays(-1 * r).Date;
        }

        /// <summary>查找包含指定日期的链接段（如果存在）。未链接段返回 null。</summary>
        public static SCurveSegment? FindSegmentAt(SCurveData data, DateTime date)
        {
            foreach (var seg in data.Segments)
            {
                // Both ends are inclusive, and the first matching segment in list order wins.
                if (date >= seg.SegmentStart && date <= seg.SegmentEnd)
                    return seg;
            }
            return null;
        }

        /// <summary>像素转日期（用于叠加层定位）。</summary>
        public static DateTime PixelToDate(SCurveData data, double pixelX, double chartWidth)
        {
            // A zero chart width or an empty range maps every pixel to StartDate.
            if (chartWidth <= 0 || data.TotalDays <= 0)
                return data.StartDate;
            double ratio = Math.Clamp(pixelX / chartWidth, 0, 1);
            // Example: with width 800, pixel 200 and a TotalDays of 40, the ratio is 0.25, which
            // gives 10 days after StartDate. A fractional result carries a time of day.
            return data.StartDate.AddDays(data.TotalDays * ratio);
        }

        /// <summary>日期转像素。</summary>
        public static double DateToPixel(SCurveData data, DateTime date, double chartWidth)
        {
            if (data.TotalDays <= 0) return 0;
            // Whole days only and no clamping, so dates outside the range give negative pixels or
            // pixels past the width. Example: day 10 of 40 at width 800 gives 200.
            int dayOffset = (date - data.StartDate).Days;
            return chartWidth * dayOffset / data.TotalDays;
        }

        /// <summary>获取指定日期的累计值（线性插值）。</summary>
        public static double GetCumulativeAt(SCurveData data, DateTime date)
        {
            if (data.CumulativePoints.Count == 0) return 0;
            if (date <= data.StartDate) return 0;
            if (date >= data.EndDate) return data.TotalCost;

            SCurvePoint? prev = null;
            foreach (var cp in data.CumulativePoints)
            {
                if (cp.Date >= date)
                {
                    // When the first point is already at or after the date, its value is returned
                    // without interpolating up from 0.
                    if (prev == null) return cp.Value;
                    int daysBetween = (cp.Date - prev.Date).Days;
                    if (daysBetween == 0) return cp.Value;
                    // Example: a point on day 3 worth 100 and a point on day 7 worth 300 give
                    // t=0.5 for day 5, and so 200.
                    double t = (double)(date - prev.Date).Days / daysBetween;
                    return prev.Value + (cp.Value - prev.Value) * t;
                }
                prev = cp;
            }
            // Reached when the date lies after the last point but before EndDate, as happens when
            // a clip extends past the last cost day.
            return data.TotalCost;
        }
    }
}
