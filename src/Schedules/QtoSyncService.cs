using System;
using System.Collections.Generic;
using System.Linq;
using GalvoFen.Models;
using GalvoFen.Services;

namespace GalvoFen.Schedules
{
    /// <summary>
    /// Service include:
    /// - BuildPlan: phân tích schedule + project → list operations
    /// - ApplyPlan: thực sự apply vào project
    /// </summary>
    public class QtoSyncService
    {
        private static readonly Lazy<QtoSyncService> _instance =
            new Lazy<QtoSyncService>(() => new QtoSyncService());
        public static QtoSyncService Instance => _instance.Value;

        private QtoSyncService() { }

        // ═══════════════════════════════════════════════════════════════════
        // BUILD PLAN
        // ═══════════════════════════════════════════════════════════════════

        /// <summary>
        /// Analyze plan. No side effect vào project.
        /// </summary>
        public SyncPlan BuildPlan(ScheduleUCVM scheduleVM, EstimateProject targetProject)
        {
            // Only builds the plan from a snapshot of the schedule rows and project items; it
            // never changes the project.
            var plan = new SyncPlan
            {
                ScheduleId = scheduleVM.Definition.Id,
                ScheduleName = scheduleVM.Definition.Name,
                ProjectId = targetProject.Id,
                ProjectName = targetProject.Name
            };

            var schedule = scheduleVM.Definition;
            var rows = scheduleVM.Rows;

            // An empty row list is treated as "not loaded yet": the plan comes back with no
            // operations and one warning.
            if (rows.Count == 0)
            {
                plan.GeneralWarnings.Add("Schedule chưa load rows. Hãy mở schedule và đợi data load xong.");
                return plan;
            }

            // Build lookup existing items in target project (same schedule only)
            var existingItems = targetProject.ActiveVersion?.Items
                                ?? Enumerable.Empty<EstimateItem>();
            var existingByKey = new Dictionary<string, EstimateItem>(StringComparer.Ordinal);
            foreach (var it in existingItems)
            {
                // Only items created from this same schedule can be matched; items from other
                // schedules never become Update targets.
                if (it.SourceScheduleId != schedule.Id) continue;
                // Composite key "groupKey|normCode" — fast O(1) lookup
                var key = MakeIndexKey(it.SourceGroupKey ?? "", it.NormCode);
                // If two items share a key, the later one wins and the earlier one is never
                // updated.
                existingByKey[key] = it;
            }

            // Track ops by (groupKey + normCode)
            var opByKey = new Dictionary<string, SyncOperation>(StringComparer.Ordinal);
            var resolver = QuantityResolver.Instance;

            // Phân loại từng row theo GroupKey → chọn recipe list tương ứng
            // rồi resolve qty × multiplier × convFactor → accumulate vào op tương ứng.
            var levels = ScheduleViewSettings.GetGroupLevels(schedule);
            foreach (var row in rows)
            {
                var groupKey = ScheduleViewSettings.GetGroupKey(levels, row);

                // Resolve target mapping list
                List<NormMapping> targetMappings;
                // Rows whose group has no recipes fall back to the default recipes and are filed
                // under groupKey "".
                if (!string.IsNullOrEmpty(groupKey) &&
                    schedule.RecipeGroups.TryGetValue(groupKey, out var groupRecipes) &&
                    groupRecipes.Count > 0)
                {
                    targetMappings = groupRecipes;
                }
                else
                {
                    targetMappings = schedule.DefaultRecipes;
                    if (targetMappings.Count == 0)
                        continue; // skip — không có recipe nào cho row này
                    // The key is cleared so all fallback rows gather into one default operation
                    // for each norm code.
                    groupKey = "";
                }

                foreach (var mapping in targetMappings)
                {
                    // Recipes with no norm code are ignored; they cannot form a key or an estimate
                    // item.
                    if (string.IsNullOrWhiteSpace(mapping.NormCode))
                        continue;

                    var compKey = MakeIndexKey(groupKey, mapping.NormCode);
                    // When two recipes in one group share a norm code, both add to one operation,
                    // which keeps the first recipe's MappingId.
                    if (!opByKey.TryGetValue(compKey, out var op))
                    {
                        op = new SyncOperation
                        {
                            ScheduleId = schedule.Id,
                            GroupKey = groupKey,
                            MappingId = mapping.Id,
                            NormCode = mapping.NormCode,
                            TaskName = mapping.TaskName,
                            Unit = ResolveNormUnit(mapping.NormCode),
                            ComputedQuantity = 0,
                            RowCount = 0
                        };
                        opByKey[compKey] = op;
                    }

                    var result = resolver.ResolveWithMultiplier(mapping, row, schedule);
                    // An unresolved row does not change the operation, but its warning is kept for
                    // the summary below.
                    if (!result.HasValue)
                    {
                        op.RowWarnings.Add($"Row {row.EntityLabel}: {result.Warning}");
                        continue;
                    }

                    // Convert về đơn vị công tác (vd norm "m²/md" mà qty m² → /1,7)
                    var unitScale = mapping.AutoUnit
                        ? NormUnitScale.Divisor(op.Unit, mapping.QuantitySource)
                        : 1;
                    op.ComputedQuantity += result.Value / unitScale;
                    op.RowCount++;
                    op.ContributingExpressIds.Add(row.EntityLabel);
                }
            }

            // Decide action per op
            foreach (var op in opByKey.Values)
            {
                var compKey = MakeIndexKey(op.GroupKey, op.NormCode);
                if (existingByKey.TryGetValue(compKey, out var existing))
                {
                    op.ExistingItemId = existing.Id;
                    op.ExistingQuantity = existing.Quantity;

                    if (existing.IsManuallyEdited)
                    {
                        op.Action = SyncAction.SkipManualEdit;
                        op.Warning = "User đã edit thủ công - bảo vệ khỏi overwrite";
                    }
                    else if (Math.Abs(existing.Quantity - op.ComputedQuantity) < 0.0001)
                    {
                        op.Action = SyncAction.NoChange;
                    }
                    else
                    {
                        op.Action = SyncAction.Update;
                    }
                }
                else
                {
                    op.Action = SyncAction.Create;
                }

                // Không row nào resolve được → skip + warning
                if (op.RowCount == 0)
                {
                    op.Action = SyncAction.SkipResolverFailed;
                    op.Warning = $"Không resolve được quantity cho bất kỳ row nào ({op.RowWarnings.Count} warnings)";
                }

                plan.Operations.Add(op);
            }

            // Sort for stable display: action priority + group/norm
            plan.Operations = plan.Operations
                .OrderBy(o => o.Action)
                .ThenBy(o => o.GroupKey)
                .ThenBy(o => o.NormCode)
                .ToList();

            return plan;
        }

        // ═══════════════════════════════════════════════════════════════════
        // APPLY PLAN
        // ═══════════════════════════════════════════════════════════════════

        /// <summary>Apply plan. Return SyncResult.</summary>
        public SyncResult ApplyPlan(SyncPlan plan, EstimateProject targetProject)
        {
            var result = new SyncResult();

            // Without an active version nothing is applied, and every operation, including ones
            // that would be skipped, counts as failed.
            if (targetProject?.ActiveVersion == null)
            {
                result.Errors.Add("Project chưa có ActiveVersion");
                result.Failed = plan.Operations.Count;
                return result;
            }

            var version = targetProject.ActiveVersion;
            var allItems = version.Items;
            foreach (var op in plan.Operations)
            {
                try
                {
                    // Only Create and Update apply by default.
                    // (SkipManualEdit / SkipResolverFailed / NoChange bỏ qua — UI sẽ
                    //  cho phép user force-apply bằng cách tick checkbox.)
                    if (op.Action != SyncAction.Create
                        && op.Action != SyncAction.Update
                        && !op.ForceApply)
                    {
                        result.Skipped++;
                        continue;
                    }

                    // A forced operation with no existing item is created new; this covers forced
                    // SkipResolverFailed operations, which create an item with quantity 0.
                    if (op.Action == SyncAction.Create ||
                        (op.ForceApply && op.ExistingItemId == null))
                    {
                        // ── CREATE ──
                        var newItem = new EstimateItem
                        {
                            IsSyncContext = true,
                            NormCode = op.NormCode,
                            Name = string.IsNullOrWhiteSpace(op.TaskName) ? op.NormCode : op.TaskName,
                            Unit = op.Unit,
                            Quantity = op.ComputedQuantity,
                            SourceScheduleId = plan.ScheduleId,
                            SourceGroupKey = string.IsNullOrEmpty(op.GroupKey) ? null : op.GroupKey,
                            IsManuallyEdited = false,
                            LinkedIfcIds = new List<string>(op.ContributingExpressIds)
                        };
                        try
                        {
                            allItems.Add(newItem);
                            result.Created++;
                            // Created counts as soon as the item is added; a failure to assign a
                            // norm is only noted in Errors.
                            TryAssignNorm(newItem, op.NormCode, result);
                        }
                        finally { newItem.IsSyncContext = false; }
                    }
                    else
                    {
                        // ── UPDATE: overwrite quantity + refresh LinkedIfcIds ──
                        var item = allItems.FirstOrDefault(i => i.Id == op.ExistingItemId);
                        if (item == null)
                        {
                            result.Errors.Add($"Item id={op.ExistingItemId} không tìm thấy để update");
                            result.Failed++;
                            continue;
                        }

                        item.IsSyncContext = true;   // Quantity = ... sẽ trigger WriteBack — suppress

                        try
                        {
                            item.Quantity = op.ComputedQuantity;
                            // Refresh IFC ids (cover case schedule criteria thay đổi → different rows)
                            item.LinkedIfcIds = new List<string>(op.ContributingExpressIds);
                            // Reset IsManuallyEdited flag — đã override bằng sync
                            item.IsManuallyEdited = false;
                        }
                        finally
                        {
                            item.IsSyncContext = false;
                        }
                        result.Updated++;
                    }
                }
                catch (Exception ex)
                {
                    result.Errors.Add($"Lỗi apply op {op.NormCode}@{op.GroupKey}: {ex.Message}");
                    result.Failed++;
                }
            }

            return result;
        }

        // ═══════════════════════════════════════════════════════════════════
        // HELPERS
        // ═══════════════════════════════════════════════════════════════════

        /// <summary>Composite key cho dictionary lookup: "groupKey|normCode".</summary>
        static string MakeIndexKey(string groupKey, string normCode)
            => groupKey + "|" + normCode;

        /// <summary>
        /// Lookup unit phổ biến từ NormLibrary. Empty string nếu norm không tồn tại
        /// (CTDT chưa import hoặc norm hợp pháp ngoài CTDT).
        /// </summary>
        static string ResolveNormUnit(string normCode)
        {
            try
            {
                var ctx = EstimateContext.Instance;
                // Returns "" when there is no context, no library or no such norm; any exception
                // also gives "".
                return ctx?.NormLibrary?.Resolve(normCode)?.Unit ?? "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Best-effort: lookup catalog price → assign vào item. Lỗi chỉ ghi vào Errors
        /// (vẫn là new item, chỉ thiếu price — user có thể assign manual sau).
        /// </summary>
        static void TryAssignNorm(EstimateItem newItem, string normCode, SyncResult result)
        {
            try
            {
                var ctx = EstimateContext.Instance;
                // Without a context the item is left unpriced and nothing is reported.
                if (ctx == null) return;

                var norm = ctx.NormLibrary?.Resolve(normCode);
                if (norm == null)
                {
                    result.Errors.Add($"Norm '{normCode}' không tìm thấy → giá = 0");
                    return;
                }
                var priceService = ctx.PriceService;
                if (priceService == null)
                {
                    result.Errors.Add($"PriceService chưa setup → giá '{normCode}' = 0");
                    return;
                }
                // Sync nền sau thao tác user — dùng giá theo ngày hiện tại.
                EstimateService.Instance.AssignNorm(newItem, norm, System.DateTime.Today, priceService);
            }
            catch (Exception ex)
            {
                result.Errors.Add($"AssignNorm '{normCode}' fail: {ex.Message}");
            }
        }
    }
}
