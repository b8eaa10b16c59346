using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GalvoFen.Estimate.Charts;
using GalvoFen.Models;

namespace GalvoFen.Services
{
    /// <summary>
    /// Tính toán dữ liệu cho biểu đồ Histogram tài nguyên (Phase 4.1).
    /// Cơ chế:
    ///   - Daily-distribution: consumption/task được trải đều trên từng ngày làm việc
    ///     của task. Daily map giữ độ phân giải 1 ngày → load theo tháng/tuần cộng dồn
    ///     an toàn, không bị chia sót.
    ///   - Bin theo kích thước tùy chọn (ngày/tuần/tháng), tự điều chỉnh theo phạm vi.
    ///   - Phát hiện đỉnh: Top-N + ngưỡng tuyệt đối + ngoại lai thống kê (μ+kσ).
    /// </summary>
    public class ResourceHistogramDataService
    {
        private static readonly Lazy<ResourceHistogramDataService> _instance =
            new(() => new ResourceHistogramDataService());
        public static ResourceHistogramDataService Instance => _instance.Value;
        private ResourceHistogramDataService() { }

        /// <summary>
        /// Compute histogram data. If <paramref name="startDateOverride"/> and
        /// <paramref name="endDateOverride"/> are both provided, they are AUTHORITATIVE —
        /// the histogram period is clamped to exactly this range (used by link-mode-from-Gantt
        /// so the histogram matches the Gantt timeline the user actually sees). Without
        /// overrides we use union(estimate, gantt).
        /// </summary>
        public ResourceHistogramData? Compute(
            EstimateProject estProject,
            GanttProject ganttProject,
            ResourceHistogramOptions options,
            DateTime? startDateOverride = null,
            DateTime? endDateOverride = null)
        {
            if (estProject?.ActiveVersion == null || ganttProject == null) return null;
            if (options == null) return null;

            // ═══════════════════════════════════════════════════════════════
            //  Adaptive source selection:
            //   - Manpower (Người) requires Gantt schedule (days)         → Schedule
            //   - MAT/MAC have no schedule concept                         → Estimate
            //   - Labor + user said DataSource=Schedule but empty → Estimate (fallback)
            // ═══════════════════════════════════════════════════════════════
            var effectiveSource = options.DataSource;
            string? fallbackReason = null;

            // Estimate-only resources can never use the Schedule path
            if (options.ResourceFilter != ResourceType.Labor &&
                effectiveSource != HistogramDataSource.Estimate)
            {
                effectiveSource = HistogramDataSource.Estimate;
                fallbackReason = "VL/M không có Tiến độ → Dự toán";
            }

            var dailyEstimate = ComputeDailyContributions(estProject, ganttProject,
                                                          options.ResourceFilter,
                                                          out var contributingItems,
                                                          out var unlinkedItems);

            Dictionary<DateTime, List<ResourceContribution>>? dailySchedule = null;
            int scheduleCount = 0;
            int realScheduleCount = 0;
            int estimateDerivedCount = 0;
            if (effectiveSource != HistogramDataSource.Estimate &&
                options.ResourceFilter == ResourceType.Labor)
            {
                dailySchedule = ComputeDailyScheduleContributions(ganttProject, estProject,
                                                                  out scheduleCount, out realScheduleCount,
                                                                  out estimateDerivedCount);
                // Schedule has no entered manpower at all — only estimate-derived values.
                if (scheduleCount > 0 && realScheduleCount == 0 && estimateDerivedCount > 0 && fallbackReason == null)
                    fallbackReason = $"Tiến độ chưa nhập số người - dùng định mức làm tham khảo ({estimateDerivedCount} task)";
            }

            bool hasEstimate = dailyEstimate.Count > 0;
            bool hasSchedule = dailySchedule != null && dailySchedule.Count > 0;

            if (!hasEstimate && !hasSchedule)
                return null;

            // ── Compute union of dates from both sources ───────────────────
            var allDates = new List<DateTime>();
            if (hasEstimate) allDates.AddRange(dailyEstimate.Keys);
            if (hasSchedule) allDates.AddRange(dailySchedule!.Keys);
            allDates.Sort();
            var firstEstimate = allDates.First();
            var lastEstimate  = allDates.Last();

            DateTime startDate, endDate, endExclusive;
            // The override is used only when both dates are set and they are not reversed.
            // Otherwise the range is the union of the project dates and the data dates.
            if (startDateOverride.HasValue && endDateOverride.HasValue
                && endDateOverride.Value.Date >= startDateOverride.Value.Date)
            {
                // AUTHORITATIVE — use exactly the Gantt visible window.
                startDate    = startDateOverride.Value.Date;
                endDate      = endDateOverride.Value.Date;
            }
            else
            {
                // A default ProjectStart or ProjectEnd is treated as unset and replaced by the
                // data's own first or last date.
                var ganttStart = ganttProject.ProjectStart != default ? ganttProject.ProjectStart.Date : firstEstimate;
                var ganttEnd   = ganttProject.ProjectEnd   != default ? ganttProject.ProjectEnd.Date   : lastEstimate;
                startDate = ganttStart <= firstEstimate ? ganttStart : firstEstimate;
                endDate   = ganttEnd > lastEstimate ? ganttEnd : lastEstimate;
            }
            // All binning uses a half-open range, so endDate itself stays inside the range.
            endExclusive = endDate.AddDays(1);

            // Adaptive bin size: nếu range quá nhỏ → Day; quá lớn + chọn Week → Month
            int totalDays = Math.Max(1, (endExclusive - startDate).Days);
            var effectiveBinSize = options.BinSize;
            // These thresholds apply only when Week is requested. A range of 30 days or less
            // switches to Day, and more than 90 switches to Month. Day and Month requests are
            // never changed.
            if (effectiveBinSize == HistogramBinSize.Week && totalDays <= 30)
                effectiveBinSize = HistogramBinSize.Day;
            else if (effectiveBinSize == HistogramBinSize.Week && totalDays > 90)
                effectiveBinSize = HistogramBinSize.Month;

            // ── Bin both sources separately ────────────────────────────────
            var estimateBins = BuildBins(hasEstimate ? dailyEstimate : null,
                                         startDate, endExclusive, effectiveBinSize);

            List<ResourceBin>? scheduleBins = dailySchedule != null
                ? BuildBins(dailySchedule, startDate, endExclusive, effectiveBinSize)
                : null;

            // ── Map raw man-day → display unit (Labor) and store raw on each bin ──
            var displayUnit = options.ResourceFilter == ResourceType.Labor
                ? options.DisplayUnit
                : HistogramDisplayUnit.Quantity;
            // Zero or negative hours fall back to 8, which keeps the factor finite and positive.
            double workHoursPerDay = options.WorkHoursPerDay > 0 ? options.WorkHoursPerDay : 8.0;
            // Convention: factor = 8 / hoursPerDay. For Manpower the bin's raw man-day × factor
            // is later divided by the number of active days in the bin (avg workers).
            double manpowerFactor = 8.0 / workHoursPerDay;

            ApplyDisplayUnit(estimateBins, hasEstimate ? dailyEstimate : null,
                             options.ResourceFilter, displayUnit, manpowerFactor);
            if (scheduleBins != null)
                ApplyDisplayUnit(scheduleBins, dailySchedule, options.ResourceFilter, displayUnit, manpowerFactor);

            // ── Stats per source — used to pick the final source ───────────
            double mEst   = estimateBins.Count > 0 ? estimateBins.Max(b => b.Value) : 0;
            double tEst   = estimateBins.Sum(b => b.Value);
            double mSched = scheduleBins != null && scheduleBins.Count > 0 ? scheduleBins.Max(b => b.Value) : 0;
            double tSched = scheduleBins?.Sum(b => b.Value) ?? 0;

            // ── Adaptive default: if user picked Schedule but no schedule data
            //    is available, fall back to Estimate so the chart still renders ──
            List<ResourceBin> primaryBins;
            double maxPrimary, totalPrimary;
            List<ResourceBin>? secondaryBins = null;
            double maxSecondary = 0, totalSecondary = 0;

            switch (effectiveSource)
            {
                case HistogramDataSource.Schedule:
                    // A schedule made only of zero bins counts as empty, so the chart falls back
                    // to Estimate instead of drawing a flat line.
                    if (scheduleBins == null || scheduleBins.Count == 0 ||
                        scheduleBins.All(b => b.Value <= 0))
                    {
                        effectiveSource = HistogramDataSource.Estimate;
                        // An earlier reason, such as the one for VL/M or for estimate-derived
                        // manpower, is kept and not overwritten.
                        if (fallbackReason == null)
                            fallbackReason = "Tiến độ rỗng (chưa nhập số người vào task) → Dự toán";
                        primaryBins   = estimateBins;
                        maxPrimary    = mEst;
                        totalPrimary  = tEst;
                    }
                    else
                    {
                        primaryBins   = scheduleBins;
                        maxPrimary    = mSched;
                        totalPrimary  = tSched;
                    }
                    break;

                case HistogramDataSource.Compare:
                    primaryBins   = estimateBins;
                    maxPrimary    = mEst;
                    totalPrimary  = tEst;
                    if (scheduleBins != null && scheduleBins.Count > 0
                        && scheduleBins.Any(b => b.Value > 0))
                    {
                        secondaryBins   = scheduleBins;
                        maxSecondary    = mSched;
                        totalSecondary  = tSched;
                    }
                    else
                    {
                        // Compare with empty schedule → just show estimate overlay note
                        effectiveSource = HistogramDataSource.Estimate;
                        if (fallbackReason == null)
                            fallbackReason = "So sánh: Tiến độ rỗng → chỉ hiển thị Dự toán";
                    }
                    break;

                case HistogramDataSource.Estimate:
                default:
                    primaryBins   = estimateBins;
                    maxPrimary    = mEst;
                    totalPrimary  = tEst;
                    break;
            }

            // MaxBinValue covers both series, so Compare mode draws them on one shared axis.
            // TotalValue, however, covers the primary series only.
            double rawMaxAcross = Math.Max(maxPrimary, maxSecondary);

            var data = new ResourceHistogramData
            {
                StartDate            = startDate,
                EndDate              = endDate,
                Bins                 = primaryBins,
                MaxBinValue          = rawMaxAcross,
                TotalValue           = totalPrimary,
                ScheduleBins         = secondaryBins,
                MaxScheduleBinValue  = maxSecondary,
                TotalScheduleValue   = totalSecondary,
                ResourceFilter       = options.ResourceFilter,
                DisplayUnit          = displayUnit,
                BinSize              = effectiveBinSize,
                DataSource           = effectiveSource,
                RequestedDataSource  = options.DataSource,
                FallbackReason       = fallbackReason,
                ContributingItemCount = effectiveSource == HistogramDataSource.Schedule
                    ? scheduleCount : contributingItems,
                UnlinkedItemCount    = unlinkedItems,
                YAxisLabel           = GetYAxisLabel(options.ResourceFilter, displayUnit),
                ValueFormat          = GetValueFormat(displayUnit),
            };

            // ── Detect peaks ───────────────────────────────────────────────
            data.PeakResult = DetectPeaks(primaryBins, options.PeakOptions);
            // Peaks are found and flagged on the primary series only. The secondary bins never get
            // IsPeak set.
            ApplyPeakFlags(primaryBins, data.PeakResult, options.PeakOptions);

            return data;
        }

        // ═════════════════════════════════════════════════════════════════
        //  Step 1: Daily distribution
        //    Estimate path: each task's man-day spreads across task's work days
        //    Schedule path: each task's people-per-day placed on each of its work days
        // ═════════════════════════════════════════════════════════════════

        /// <summary>
        /// Daily contributions keyed by date. PRIMARY path — when LinkedTaskId is set,
        /// uses the Gantt task's work-day list so the histogram seamlessly mirrors the
        /// schedule (e.g. only work days appear, not Sundays).
        /// Falls back to project-wide distribution only for orphan items (LinkedTaskId
        /// is empty, or points to a task that no longer exists).
        /// </summary>
        private static Dictionary<DateTime, List<ResourceContribution>> ComputeDailyContributions(
            EstimateProject estProject, GanttProject ganttProject,
            ResourceType filter, out int contributingItems, out int unlinkedItems)
        {
            var result = new Dictionary<DateTime, List<ResourceContribution>>();
            contributingItems = 0;
            unlinkedItems = 0;

            // Index Gantt tasks once for O(1) lookup
            var ganttById = ganttProject.Tasks
                .Where(t => !string.IsNullOrWhiteSpace(t.Id))
                .GroupBy(t => t.Id!.Trim())
                .ToDictionary(g => g.Key, g => g.First());

            foreach (var item in estProject.ActiveVersion!.Items)
            {
                if (item.Quantity <= 0) continue;
                if (item.Resources == null || item.Resources.Count == 0) continue;

                // Sum filtered consumption (factor-adjusted)
                double itemResourceTotal = 0;
                foreach (var r in item.Resources)
                {
                    if (r.Type != filter) continue;
                    if (r.Consumption <= 0) continue;
                    // Only positive consumption of the selected type counts, scaled by the item's
                    // factor for that type. Items whose total is not positive are skipped entirely
                    // and not counted.
                    itemResourceTotal += r.Consumption * item.Quantity
                                         * item.FactorFor(r.Type);
                }
                if (itemResourceTotal <= 0) continue;
                contributingItems++;

                DateTime itemStart, itemEnd;
                string srcTaskId, srcTaskName;

                // ── PRIMARY: link-driven placement onto Gantt task work-days ──
                if (!string.IsNullOrEmpty(item.LinkedTaskId)
                    && ganttById.TryGetValue(item.LinkedTaskId!.Trim(), out var task))
                {
                    itemStart    = task.Start;
                    itemEnd      = task.Finish;
                    srcTaskId    = task.Id;
                    srcTaskName  = task.Name;
                }
                else
                {
                    // ── Orphan: spread across project range as last resort ──
                    itemStart    = ganttProject.ProjectStart;
                    // ProjectEnd is treated as exclusive here. Linked tasks, by contrast, pass
                    // task.Finish unchanged, so the two paths may differ by one day at the end.
                    itemEnd      = ganttProject.ProjectEnd != default ? ganttProject.ProjectEnd.AddDays(-1) : itemStart;
                    srcTaskId    = "";
                    srcTaskName  = "(Chưa link tiến độ)";
                    unlinkedItems++;
                }

                var workDays = ganttProject.Calendar.WorkDayList(itemStart, itemEnd);
                // When the calendar gives no working days, the whole amount goes on the start
                // date. This stops the item's load from being dropped or divided by zero.
                if (workDays.Count == 0) workDays.Add(itemStart.Date);

                // Example: 12 man-days over 4 working days puts 3 on each day. Because every day
                // gets an equal share, any later grouping by week or month adds back to the exact
                // item total.
                double perDay = itemResourceTotal / workDays.Count;
                foreach (var day in workDays)
                {
                    if (!result.TryGetValue(day, out var list))
                    {
                        list = new List<ResourceContribution>();
                        result[day] = list;
                    }
                    list.Add(new ResourceContribution
                    {
                        ItemId       = item.Id,
                        ItemNormCode = item.NormCode,
                        ItemName     = item.Name,
                        TaskId       = srcTaskId,
                        TaskName     = srcTaskName,
                        Value        = perDay,
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// Daily Schedule contributions. Looks for man-power in priority order:
        ///   1. task.PeoplePerDayOverride > 0      (explicit user override)
        ///   2. sum(task.LaborAssignments[*].Count)
        ///   3. task.TotalManDays > 0              (spread over the task's work days)
        ///   4. estimate-derived — sum LaborConsumption × Quantity
        ///      × LaborFactor across EstimateItems whose LinkedTaskId == task.Id.
        /// The resulting people-per-day is placed on each of the task's work days
        /// (weekends excluded) so the histogram uses calendar time correctly.
        /// Summary tasks, milestones and tasks without a valid date range are skipped.
        /// </summary>
        private static Dictionary<DateTime, List<ResourceContribution>> ComputeDailyScheduleContributions(
            GanttProject ganttProject, EstimateProject? estProject,
            out int contributingTasks, out int realScheduleTasks, out int estimateDerivedTasks)
        {
            var result = new Dictionary<DateTime, List<ResourceContribution>>();
            contributingTasks    = 0;
            realScheduleTasks    = 0;
            estimateDerivedTasks = 0;

            // Estimate man-days per linked task id (fallback source)
            var estimateManDaysByTask = new Dictionary<string, double>(StringComparer.Ordinal);
            if (estProject?.ActiveVersion?.Items != null)
            {
                foreach (var item in estProject.ActiveVersion.Items)
                {
                    if (item.Quantity <= 0) continue;
                    if (item.Resources == null || item.Resources.Count == 0) continue;

                    var linkedId = (item.LinkedTaskId ?? "").Trim();
                    if (string.IsNullOrEmpty(linkedId)) continue;

                    double laborTotal = 0;
                    foreach (var r in item.Resources)
                    {
                        if (r.Type != ResourceType.Labor) continue;
                        if (r.Consumption <= 0) continue;
                        // This path always uses LaborFactor, whereas the estimate path uses
                        // FactorFor(r.Type). The two sources agree only when those factors match
                        // for Labor.
                        laborTotal += r.Consumption * item.Quantity * item.LaborFactor;
                    }
                    if (laborTotal <= 0) continue;

                    if (!estimateManDaysByTask.ContainsKey(linkedId))
                        estimateManDaysByTask[linkedId] = 0;
                    estimateManDaysByTask[linkedId] += laborTotal;
                }
            }

            foreach (var task in ganttProject.Tasks)
            {
                if (task.IsSummary || task.IsMilestone) continue;
                if (task.Start == default || task.Finish == default) continue;
                // A zero-length task, where Finish equals Start, is skipped here. On the estimate
                // path, by contrast, an equal start and finish still puts the load on one day.
                if (task.Finish <= task.Start) continue;

                var workDays = ganttProject.Calendar.WorkDayList(task.Start, task.Finish);
                if (workDays.Count == 0) continue;
                int dayCount = workDays.Count;

                double peoplePerDay = 0;
                string source = "";

                if (task.PeoplePerDayOverride.HasValue && task.PeoplePerDayOverride.Value > 0)
                {
                    peoplePerDay = task.PeoplePerDayOverride.Value;
                    source = "override";
                }
                else if (task.LaborAssignments != null && task.LaborAssignments.Count > 0)
                {
                    foreach (var assignment in task.LaborAssignments)
                    {
                        if (assignment.Count > 0) peoplePerDay += assignment.Count;
                    }
                    if (peoplePerDay > 0) source = "labor-assignments";
                }

                // This runs even when an override or assignments were present, but only if they
                // summed to zero. Non-positive assignment counts are ignored, so all of them being
                // zero or negative falls through to TotalManDays.
                if (peoplePerDay <= 0 && task.TotalManDays > 0)
                {
                    // Example: 20 TotalManDays over 5 working days gives 4 people per day. Unlike
                    // the override, this value is the same on every day of the task.
                    peoplePerDay = task.TotalManDays / dayCount;
                    source = "total-mandays";
                }

                // The estimate fallback matches on the trimmed task Id against trimmed
                // LinkedTaskId keys, using an ordinal, case-sensitive comparison.
                if (peoplePerDay <= 0 && !string.IsNullOrEmpty(task.Id)
                    && estimateManDaysByTask.TryGetValue(task.Id.Trim(), out var estManDays)
                    && estManDays > 0)
                {
                    peoplePerDay = estManDays / dayCount;
                    source = "estimate-derived";
                }

                if (peoplePerDay <= 0) continue;

                contributingTasks++;
                // Only the estimate-derived source counts toward estimateDerivedTasks. Override,
                // assignments and TotalManDays all count as real schedule data, and Compute reads
                // these counts to decide on the fallback note.
                if (source == "estimate-derived") estimateDerivedTasks++;
                else realScheduleTasks++;

                foreach (var day in workDays)
                {
                    if (!result.TryGetValue(day, out var list))
                    {
                        list = new List<ResourceContribution>();
                        result[day] = list;
                    }
                    list.Add(new ResourceContribution
                    {
                        ItemId       = task.Id,
                        ItemNormCode = task.WbsCode ?? "",
                        ItemName     = task.Name,
                        TaskId       = task.Id,
                        TaskName     = task.Name,
                        Value        = peoplePerDay,
                    });
                }
            }
            return result;
        }

        // ═════════════════════════════════════════════════════════════════
        //  Binning — day → bin theo size, pure data per bin (no display conversion yet)
        // ═════════════════════════════════════════════════════════════════

        private static List<ResourceBin> BinByDay(
            Dictionary<DateTime, List<ResourceContribution>> daily,
            DateTime start, DateTime end)
        {
            var bins = new List<ResourceBin>();
            // Dates are normalized with .Date, so any time of day on start or end is ignored and
            // each bin spans exactly one calendar day.
            for (var d = start.Date; d < end.Date; d = d.AddDays(1))
            {
                var bin = new ResourceBin
                {
                    BinStart = d,
                    BinEnd = d.AddDays(1),
                    Label = d.ToString("dd/MM", CultureInfo.InvariantCulture),
                };
                if (daily.TryGetValue(d, out var contribs))
                    AggregateContributions(contribs, bin);
                bins.Add(bin);
            }
            return bins;
        }

        private static List<ResourceBin> BinByWeek(
            Dictionary<DateTime, List<ResourceContribution>> daily,
            DateTime start, DateTime end)
        {
            var bins = new List<ResourceBin>();
            // Weeks are aligned to Monday, while the label uses the ISO week number, which is also
            // Monday-based.
            var weekStart = GetWeekStart(start);
            for (var w = weekStart; w < end; w = w.AddDays(7))
            {
                var wEnd = w.AddDays(7);
                var bin = new ResourceBin
                {
                    BinStart = w,
                    BinEnd = wEnd,
                    Label = $"T{System.Globalization.ISOWeek.GetWeekOfYear(w):D2}/{w:yy}",
                };
                var allContribs = new List<ResourceContribution>();
                for (var d = w; d < wEnd; d = d.AddDays(1))
                {
                    if (daily.TryGetValue(d, out var contribs))
                        allContribs.AddRange(contribs);
                }
                if (allContribs.Count > 0) AggregateContributions(allContribs, bin);
                bins.Add(bin);
            }
            return bins;
        }

        private static List<ResourceBin> BinByMonth(
            Dictionary<DateTime, List<ResourceContribution>> daily,
            DateTime start, DateTime end)
        {
            var bins = new List<ResourceBin>();
            var monthStart = new DateTime(start.Year, start.Month, 1);
            for (var m = monthStart; m < end; m = m.AddMonths(1))
            {
                var mEnd = m.AddMonths(1);
                var bin = new ResourceBin
                {
                    BinStart = m,
                    BinEnd = mEnd,
                    Label = m.ToString("MM/yyyy", CultureInfo.InvariantCulture),
                };
                var allContribs = new List<ResourceContribution>();
                for (var d = m; d < mEnd; d = d.AddDays(1))
                {
                    if (daily.TryGetValue(d, out var contribs))
                        allContribs.AddRange(contribs);
                }
                if (allContribs.Count > 0) AggregateContributions(allContribs, bin);
                bins.Add(bin);
            }
            return bins;
        }

        /// <summary>Aggregate per-item (dedupe same ItemId rollups).</summary>
        private static void AggregateContributions(List<ResourceContribution> contribs, ResourceBin bin)
        {
            // Contributions are merged by ItemId so that an item appearing on several days of a
            // bin shows once, with its values summed. Name and task details come from the first
            // entry in the group.
            var grouped = contribs
                .GroupBy(c => c.ItemId)
                .Select(g =>
                {
                    var first = g.First();
                    return new ResourceContribution
                    {
                        ItemId = first.ItemId,
                        ItemNormCode = first.ItemNormCode,
                        ItemName = first.ItemName,
                        TaskId = first.TaskId,
                        TaskName = first.TaskName,
                        Value = g.Sum(c => c.Value),
                    };
                })
                .OrderByDescending(c => c.Value)
                .ToList();

            // Raw man-day remains for compare overlay; the bin's Value is converted to the
            // display unit by ApplyDisplayUnit (called after BuildBins).
            double totalForBin = grouped.Sum(c => c.Value);
            // RawManDay holds the sum before conversion. ApplyDisplayUnit must run after this
            // step, because it overwrites Value from RawManDay.
            bin.RawManDay = totalForBin;
            if (totalForBin > 0)
                foreach (var c in grouped)
                    c.PercentOfBin = c.Value / totalForBin * 100;
            bin.Contributions = grouped;
        }

        // ═════════════════════════════════════════════════════════════════
        //  Display-unit conversion + helper bucketing
        // ═════════════════════════════════════════════════════════════════

        /// <summary>
        /// Bucket daily map into bins, dispatching on the EFFECTIVE bin size. Returns
        /// an empty bin list (one per time slot) when daily is empty so Compare overlay
        /// can render even when only the estimate source has data.
        /// </summary>
        private static List<ResourceBin> BuildBins(
            Dictionary<DateTime, List<ResourceContribution>>? daily,
            DateTime startDate, DateTime endExclusive,
            HistogramBinSize effectiveBinSize)
        {
            // Empty dict → still generate empty bins for the requested period so
            // an empty source can be displayed as a flat zero overlay (rather than vanish).
            if (daily == null || daily.Count == 0)
            {
                var emptyDaily = new Dictionary<DateTime, List<ResourceContribution>>();
                return effectiveBinSize switch
                {
                    HistogramBinSize.Day   => BinByDay(emptyDaily, startDate, endExclusive),
                    HistogramBinSize.Week  => BinByWeek(emptyDaily, startDate, endExclusive),
                    HistogramBinSize.Month => BinByMonth(emptyDaily, startDate, endExclusive),
                    _                      => BinByWeek(emptyDaily, startDate, endExclusive),
                };
            }

            return effectiveBinSize switch
            {
                HistogramBinSize.Day   => BinByDay(daily, startDate, endExclusive),
                HistogramBinSize.Week  => BinByWeek(daily, startDate, endExclusive),
                HistogramBinSize.Month => BinByMonth(daily, startDate, endExclusive),
                _                      => BinByWeek(daily, startDate, endExclusive),
            };
        }

        /// <summary>
        /// Convert raw man-day stored on each bin (RawManDay) into the display value:
        ///   • Labor + Manpower = RawManDay × factor ÷ active days in the bin (at least 1).
        ///   • Otherwise        = RawManDay.
        /// </summary>
        private static void ApplyDisplayUnit(
            List<ResourceBin> binList,
            Dictionary<DateTime, List<ResourceContribution>>? sourceDaily,
            ResourceType filter,
            HistogramDisplayUnit unit, double manpowerFactor)
        {
            foreach (var b in binList)
            {
                if (filter == ResourceType.Labor && unit == HistogramDisplayUnit.Manpower)
                {
                    // Manpower is averaged over days that carry load, not over calendar days. A
                    // week with 10 man-days on 5 working days shows 10 × factor / 5 = 2 workers
                    // when hoursPerDay is 8. Idle days therefore do not dilute the average.
                    int denom = sourceDaily != null ? CountActiveDaysInBin(sourceDaily, b) : 0;
                    // A bin with no active days has RawManDay 0, so a divisor of 1 only avoids
                    // dividing by zero and still yields 0.
                    if (denom <= 0) denom = 1;
                    b.Value = b.RawManDay * manpowerFactor / denom;
                }
                else
                {
                    // ManDay and Quantity both display the raw bin total.
                    b.Value = b.RawManDay;
                }
            }
        }

        private static DateTime GetWeekStart(DateTime date)
        {
            // Monday-based week
            int diff = ((int)date.DayOfWeek - (int)DayOfWeek.Monday + 7) % 7;
            return date.AddDays(-1 * diff).Date;
        }

        /// <summary>Count days inside a given bin range that have any contributing item — used for Manpower normalization.</summary>
        private static int CountActiveDaysInBin(
            Dictionary<DateTime, List<ResourceContribution>> daily, ResourceBin bin)
        {
            int count = 0;
            for (var d = bin.BinStart.Date; d < bin.BinEnd.Date; d = d.AddDays(1))
            {
                if (daily.TryGetValue(d, out var list) && list.Count > 0)
                    count++;
            }
            return count;
        }

        // ═════════════════════════════════════════════════════════════════
        //  Step 3: Peak detection
        // ═════════════════════════════════════════════════════════════════

        private static PeakDetectionResult DetectPeaks(List<ResourceBin> bins, PeakDetectionOptions opts)
        {
            var result = new PeakDetectionResult();
            if (bins.Count == 0) return result;

            var values = bins.Select(b => b.Value).ToList();
            result.Max = values.Max();
            result.Min = values.Min();
            result.Mean = values.Average();
            if (values.Count > 1)
            {
                // This is the population variance, dividing by n. With a single bin StdDev stays
                // 0, so the outlier check is skipped.
                var variance = values.Sum(v => (v - result.Mean) * (v - result.Mean)) / values.Count;
                result.StdDev = Math.Sqrt(variance);
            }

            var peakIndices = new HashSet<int>();

            // Method 1: Top-N
            if (opts.UseTopN && opts.TopN > 0)
            {
                var topN = bins.Select((b, i) => new { b.Value, Index = i })
                              .Where(x => x.Value > 0)
                              .OrderByDescending(x => x.Value)
                              .Take(opts.TopN)
                              .Select(x => x.Index);
                foreach (var idx in topN) peakIndices.Add(idx);
            }

            // Method 2: Threshold
            if (opts.UseThreshold && opts.Threshold > 0)
            {
                for (int i = 0; i < bins.Count; i++)
                    if (bins[i].Value > opts.Threshold) peakIndices.Add(i);
            }

            // Method 3: Statistical (μ + kσ)
            if (opts.UseStatOutlier && result.StdDev > 0 && opts.KSigma > 0)
            {
                double cutoff = result.Mean + opts.KSigma * result.StdDev;
                for (int i = 0; i < bins.Count; i++)
                    if (bins[i].Value > cutoff) peakIndices.Add(i);
            }

            result.PeakBinIndices = peakIndices.OrderBy(i => i).ToList();
            return result;
        }

        private static void ApplyPeakFlags(List<ResourceBin> bins, PeakDetectionResult result, PeakDetectionOptions opts)
        {
            foreach (var b in bins)
            {
                // All flags are cleared first because the bin lists may already carry flags from
                // an earlier pass.
                b.IsPeak = false;
                b.PeakReason = "";
            }

            // Compute which bins qualify under Top-N specifically (for reason text)
            var topNSet = new HashSet<int>();
            // This repeats the Top-N selection from DetectPeaks so the reason text can be built.
            // Both selections must stay identical, or a bin could be flagged with no reason.
            if (opts.UseTopN && opts.TopN > 0)
            {
                topNSet = bins.Select((b, i) => new { b.Value, Index = i })
                              .Where(x => x.Value > 0)
                              .OrderByDescending(x => x.Value)
                              .Take(opts.TopN)
                              .Select(x => x.Index)
                              .ToHashSet();
            }

            double outlierCutoff = result.Mean + opts.KSigma * result.StdDev;

            foreach (var idx in result.PeakBinIndices)
            {
                // This guards against indices that do not fit the current bin list.
                if (idx < 0 || idx >= bins.Count) continue;
                var bin = bins[idx];
                bin.IsPeak = true;
                var reasons = new List<string>();
                if (opts.UseTopN && topNSet.Contains(idx))
                    reasons.Add($"Top {opts.TopN}");
                if (opts.UseThreshold && bin.Value > opts.Threshold)
                    reasons.Add($"Vượt {opts.Threshold:N0}");
                if (opts.UseStatOutlier && result.StdDev > 0 && bin.Value > outlierCutoff)
                    reasons.Add($"Outlier ±{opts.KSigma}σ");
                bin.PeakReason = string.Join(" + ", reasons);
            }
        }

        // ═════════════════════════════════════════════════════════════════
        //  Helpers
        // ═════════════════════════════════════════════════════════════════

        private static string GetYAxisLabel(ResourceType filter, HistogramDisplayUnit unit) => filter switch
        {
            ResourceType.Labor => unit switch
            {
                HistogramDisplayUnit.ManDay     => "Công",
                HistogramDisplayUnit.Manpower   => "Người",
                _                                => "Giá trị",
            },
            ResourceType.Material => "Khối lượng",
            ResourceType.Machine  => "Ca máy",
            _ => "Giá trị",
        };

        private static string GetValueFormat(HistogramDisplayUnit unit) => unit switch
        {
            HistogramDisplayUnit.ManDay   => "N1",
            HistogramDisplayUnit.Manpower => "N1",
            HistogramDisplayUnit.Quantity => "N2",
            _ => "N1",
        };

        /// <summary>
        /// Phase 4.1 — hit-test helper cho chart renderer.
        /// Trả về index của bin chứa pixel X, hoặc -1.
        /// </summary>
        public static int FindBinIndexAt(ResourceHistogramData data, double pixelX, double chartWidth)
        {
            // The search runs over the primary Bins only. A pixel outside every bin, or a zero
            // width, returns -1.
            if (data.Bins.Count == 0 || chartWidth <= 0) return -1;

            var date = ResourceHistogramDataExtensions.PixelToDate(data, pixelX, chartWidth);
            for (int i = 0; i < data.Bins.Count; i++)
            {
                var bin = data.Bins[i];
                if (date >= bin.BinStart && date < bin.BinEnd)
                    return i;
            }
            return -1;
        }
    }
}
