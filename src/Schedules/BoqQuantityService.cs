using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GalvoFen.Models;
using GalvoFen.Services;

namespace GalvoFen.Schedules
{
    /// <summary>Kết quả làm mới khối lượng BoQ từ QTO.</summary>
    public sealed class BoqRecalculateResult
    {
        public int UpdatedCount { get; set; }
        public int SkippedManualCount { get; set; }
        public int SkippedNoSourceCount { get; set; }
        public int FailedCount { get; set; }
        /// <summary>
        /// Số dòng BoQ có nguồn hợp lệ nhưng cấu kiện hiện không còn giá trị khối lượng
        /// (bởi loại member sai, lọc/nhóm thay đổi). Khối lượng đặt về 0 và báo cụ thể.
        /// </summary>
        public int ZeroedEmptySourceCount { get; set; }

        /// <summary>Số dòng BoQ chia sẻ cùng 1 nguồn QTO (bị trùng).</summary>
        public int DuplicateSourceLineCount { get; set; }
        public List<string> Warnings { get; } = new List<string>();
    }

    /// <summary>
    /// Làm mới khối lượng BoQ theo nguồn tham chiếu chiều mới (QtoSync):
    /// mỗi BoqLineItem giữ QuantitySourceRefs → ScheduleId + GroupKey + MappingId.
    /// Chạy thuần trên BoqLineItem (không đụng EstimateItem).
    /// </summary>
    public class BoqQuantityService
    {
        /// <summary>
        /// Lazy gives one shared instance, created on first use.
        /// </summary>
        private static readonly Lazy<BoqQuantityService> _instance =
            new Lazy<BoqQuantityService>(() => new BoqQuantityService());
        public static BoqQuantityService Instance => _instance.Value;

        private BoqQuantityService() { }

        /// <summary>
        /// Tính lại khối lượng BoQ cho các dòng có QuantitySourceRefs (nguồn QTO).
        /// Mỗi ref = (ScheduleId, GroupKey, MappingId): lấy recipe từ schedule, resolve
        /// quantity theo bộ lọc↔bảng thống kê, nhân multiplier, cộng dồn theo ref.
        /// Dòng IsManuallyOverridden hoặc không có nguồn thì bỏ qua.
        /// </summary>
        public async Task<BoqRecalculateResult> RecalculateAsync(IEnumerable<BoqLineItem> lineItems)
        {
            var result = new BoqRecalculateResult();
            // Keyed by ScheduleId so each schedule is loaded at most once per run, even when many
            // lines refer to it.
            var scheduleCache = new Dictionary<string, ScheduleUCVM>(StringComparer.Ordinal);
            // Materialises the sequence once because it is walked twice, first for duplicate
            // detection and then for recalculation.
            var items = lineItems as IList<BoqLineItem> ?? lineItems.ToList();
            // Duplicates are checked across all lines, including manually overridden ones, before
            // any quantity changes.
            WarnDuplicateSources(items, result);

            foreach (var item in items)
            {
                // A manual override always wins; the line keeps its quantity and is never
                // recalculated.
                if (item.IsManuallyOverridden)
                {
                    result.SkippedManualCount++;
                    continue;
                }

                if (item.QuantitySourceRefs == null || item.QuantitySourceRefs.Count == 0)
                {
                    result.SkippedNoSourceCount++;
                    continue;
                }

                double total = 0;
                bool anyResolved = false;
                bool anyNonEmpty = false;
                bool anyFailed = false;

                foreach (var refItem in item.QuantitySourceRefs)
                {
                    var scheduleKey = refItem.ScheduleId ?? "";
                    if (!scheduleCache.TryGetValue(scheduleKey, out var vm))
                    {
                        vm = await LoadScheduleVmAsync(refItem.ScheduleId, result, item.Code);
                        // A null result is cached too, so a schedule that is missing or timed out
                        // is tried only once and warned about once per run.
                        scheduleCache[scheduleKey] = vm; // cache cả null (đã báo warning)
                    }

                    // A ref whose schedule failed to load adds nothing and keeps the line's old
                    // quantity, since a sum of the other refs alone would understate it.
                    if (vm == null) { anyFailed = true; continue; }

                    var q = ResolveOneRef(vm, refItem, result, item.Code, out bool emptySource);
                    if (q.HasValue)
                    {
                        total += q.Value;
                        anyResolved = true;
                        // A ref that returned 0 only because its source was empty is still counted
                        // as resolved, so the line is set to 0, not skipped.
                        if (!emptySource) anyNonEmpty = true;
                    }
                    else anyFailed = true;
                }

                // Unless every ref resolved, the old quantity is kept and the line counts as
                // failed.
                if (anyResolved && !anyFailed)
                {
                    // Khối lượng của dòng BoQ là tính toán từ nguồn: chế độ nhập tay tạm nới,
                    // không đánh dấu IsManuallyEdited, không refresh lên QTO.
                    item.IsResolverContext = true;
                    item.Quantity = total;
                    item.IsResolverContext = false;
                    result.UpdatedCount++;
                    // A line is counted as zeroed only when every resolved ref was empty; one
                    // non-empty ref makes it a normal update.
                    if (!anyNonEmpty)
                        result.ZeroedEmptySourceCount++; // toàn bộ nguồn chỉ còn cấu kiện 0 khối lượng
                }
                else
                {
                    result.FailedCount++;
                }
            }

            return result;
        }

        /// <summary>
        /// Load ScheduleUCVM và đợi rows thực sự load xong (DataLoaded) trước khi trả về,
        /// giới hạn tối đa 20s. Trả về null + cộng Warning khi quá thời gian hoặc lỗi.
        /// </summary>
        static async Task<ScheduleUCVM> LoadScheduleVmAsync(string scheduleId, BoqRecalculateResult result, string lineCode)
        {
            if (string.IsNullOrWhiteSpace(scheduleId))
            {
                result.Warnings.Add($"[{lineCode}] Thiếu ScheduleId trong nguồn khối lượng.");
                return null;
            }

            // Làm mới dữ liệu model nếu có thể; lỗi ở đây không chặn việc tính lại.
            try { await BeltarixModelService.Instance.EnsureFreshAsync(); }
            catch { }

            // Either loaded property sets or model data is enough to continue.
            if (!PsetsDataService.Instance.IsLoaded && !PsetsDataService.Instance.HasBeltarixData)
            {
                result.Warnings.Add($"[{lineCode}] Chưa mở model IFC - không thể tính lại khối lượng từ Schedule '{scheduleId}'.");
                return null;
            }

            var def = ScheduleService.Instance.Get(scheduleId);
            if (def == null)
            {
                // Ref có thể sai → bỏ qua ref này + warning, KHÔNG dừng cả lượt.
                // Warning gắn ScheduleId để người dùng biết vì sao.
                result.Warnings.Add($"[{lineCode}] Không tìm thấy Schedule '{scheduleId}' - có thể đã bị xoá.");
                return null;
            }

            try
            {

                var vm = new ScheduleUCVM(def);
                var tcs = new TaskCompletionSource<bool>();
                // The handler removes itself on the first DataLoaded so the completion source is
                // set once.
                void handler()
                {
                    vm.DataLoaded -= handler;
                    tcs.TrySetResult(true);
                }
                // The handler is attached after the constructor runs, so a DataLoaded raised
                // during construction would be missed and would end in the timeout.
                vm.DataLoaded += handler;
                // Luôn gỡ handler (cả nhánh timeout) để UC đã bỏ không bị giữ ref.
                var winner = await Task.WhenAny(tcs.Task, Task.Delay(ScheduleLoadTimeout));
                vm.DataLoaded -= handler;

                // On timeout null is returned and cached, so this schedule's refs add nothing for
                // the rest of the run.
                if (winner != tcs.Task)
                {
                    result.Warnings.Add($"[{lineCode}] Tải Schedule '{def.Name}' quá thời gian chờ - giữ nguyên khối lượng cũ, hãy bấm Tính lại sau.");
                    return null;
                }

                return vm;
            }
            catch (Exception ex)
            {
                result.Warnings.Add($"[{lineCode}] Lỗi tải Schedule '{def.Name}': {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Upper bound on how long a schedule may take to load before its refs are given up.
        /// </summary>
        static readonly TimeSpan ScheduleLoadTimeout = TimeSpan.FromSeconds(20);

        /// <summary>
        /// Phát hiện nhiều dòng BoQ cùng trỏ về 1 nguồn QTO (ScheduleId+GroupKey+MappingId)
        /// → mỗi lượt recalculate sẽ CỘNG DỒN cùng lượng → khối lượng nhân đôi. Chỉ cảnh báo
        /// (không tự xoá ref để người dùng không mất dữ liệu). items là tập toàn BoQ.
        /// </summary>
        static void WarnDuplicateSources(IList<BoqLineItem> items, BoqRecalculateResult result)
        {
            var bySource = new Dictionary<string, List<BoqLineItem>>(StringComparer.Ordinal);
            foreach (var item in items)
            {
                if (item.QuantitySourceRefs == null) continue;
                foreach (var r in item.QuantitySourceRefs)
                {
                    // Refs without a ScheduleId are ignored here; they are reported later when the
                    // schedule is loaded.
                    if (string.IsNullOrEmpty(r.ScheduleId)) continue;
                    // The unit separator joins the three parts so that, for example, "A"+"BC" and
                    // "AB"+"C" give different keys.
                    var key = r.ScheduleId + "\u001F" + r.GroupKey + "\u001F" + r.MappingId;
                    if (!bySource.TryGetValue(key, out var list)) bySource[key] = list = new List<BoqLineItem>();
                    // A line that lists the same source twice is not counted as a duplicate of
                    // itself.
                    if (!list.Contains(item)) list.Add(item);
                }
            }

            var dupLines = new HashSet<BoqLineItem>();
            foreach (var group in bySource.Values.Where(l => l.Count > 1))
            {
                foreach (var li in group) dupLines.Add(li);
                // The hint comes from the first ref of the first line, which is not always the ref
                // that was duplicated.
                var norm = group[0].QuantitySourceRefs?.FirstOrDefault()?.NormCodeHint ?? "";
                result.Warnings.Add(
                    $"Nguồn trùng{(string.IsNullOrEmpty(norm) ? "" : $" (công tác {norm})")}: các dòng " +
                    $"{string.Join(", ", group.Take(6).Select(li => string.IsNullOrWhiteSpace(li.Code) ? li.Description : li.Code))} " +
                    "cùng lấy 1 nguồn - khối lượng bị tính nhiều lần.");
            }
            // Counts distinct lines: a line that shares several sources is counted once.
            result.DuplicateSourceLineCount = dupLines.Count;
        }

        /// <summary>
        /// Resolve quantity 1 BoqQuantitySourceRef trên ScheduleUCVM. Lấy recipe của
        /// GroupKey (rỗng = recipe mặc định), tìm NormMapping theo MappingId, duyệt
        /// Rows: giữ row có giá trị resolver (cùng ScheduleGroupingSyncHelper), nhân
        /// multiplier. Tất cả rows vẫn empty → trả 0 (POLICY 1).
        /// </summary>
        static double? ResolveOneRef(ScheduleUCVM vm, BoqQuantitySourceRef refItem,
                                     BoqRecalculateResult result, string lineCode, out bool emptySource)
        {
            emptySource = false;
            var schedule = vm.Definition;

            // 1. Resolve recipe list theo GroupKey
            List<NormMapping> recipes;
            if (string.IsNullOrEmpty(refItem.GroupKey))
            {
                // An empty GroupKey means the default recipes, even when that list is empty; the
                // mapping lookup below then reports it.
                recipes = schedule.DefaultRecipes;
            }
            else if (!schedule.RecipeGroups.TryGetValue(refItem.GroupKey, out recipes) || recipes.Count == 0)
            {
                result.Warnings.Add($"[{lineCode}] GroupKey '{refItem.GroupKey}' không còn recipe trong Schedule '{schedule.Name}'.");
                return null;
            }

            // 2. Tìm NormMapping theo MappingId
            var mapping = recipes.FirstOrDefault(r => r.Id == refItem.MappingId);
            if (mapping == null)
            {
                result.Warnings.Add($"[{lineCode}] Recipe '{refItem.MappingId}' ({refItem.NormCodeHint}) không còn trong Schedule '{schedule.Name}'.");
                return null;
            }

            // 3. Duyệt rows — cùng resolver + cùng helper grouping với Sync
            var levels = ScheduleViewSettings.GetGroupLevels(schedule);
            var resolver = QuantityResolver.Instance;
            double total = 0;
            bool anyResolved = false;
            int groupMatches = 0; // số row thuộc nhóm của ref
            foreach (var row in vm.Rows)
            {
                // Cách nhóm của Sync: group effective (rỗng / nhóm đã xoá → mặc định);
                // nhóm schedule = group đó có recipe; nhóm mặc định = recipe mặc định.
                var rowGroupKey = ScheduleViewSettings.GetGroupKey(levels, row);
                var effective = "";
                // This grouping must match BuildPlan: a row whose group has no recipes belongs to
                // the default group "".
                if (!string.IsNullOrEmpty(rowGroupKey) &&
                    schedule.RecipeGroups.TryGetValue(rowGroupKey, out var rOwn) && rOwn.Count > 0)
                    effective = rowGroupKey;
                // Ordinal match, so the ref's GroupKey must equal the effective key exactly, with
                // case kept.
                if (!string.Equals(effective, refItem.GroupKey ?? "", StringComparison.Ordinal)) continue;
                groupMatches++;

                // No unit scaling is applied here, unlike BuildPlan when AutoUnit is on, so for
                // the same rows the two can give different totals.
                var r = resolver.ResolveWithMultiplier(mapping, row, schedule);
                if (r.HasValue)
                {
                    total += r.Value; // đã nhân multiplier
                    anyResolved = true;
                }
            }

            // Fires both when no row matched the group and when matched rows all had no value; the
            // warning text tells the two cases apart.
            if (!anyResolved)
            {
                // Tất cả rows của ref đều empty (per POLICY 1) → 0 (set, không skip)
                // + warning cụ thể + cờ riêng để dòng có khối lượng = 0 được báo riêng.
                emptySource = true;
                var scheduleHint = $"Schedule '{schedule.Name}', nhóm '{(string.IsNullOrEmpty(refItem.GroupKey) ? "mặc định" : refItem.GroupKey)}', " +
                                   $"công tác '{mapping.NormCode}'";
                result.Warnings.Add(groupMatches == 0
                    ? $"[{lineCode}] Nguồn ({scheduleHint}) không còn cấu kiện nào - khối lượng đặt về 0. " +
                      $"Kiểm tra lại bộ lọc/nhóm của bảng thống kê."
                    : $"[{lineCode}] Nguồn ({scheduleHint}) có {groupMatches} cấu kiện nhưng không cấu kiện nào có giá trị khối lượng - khối lượng đặt về 0.");
                return 0;
            }

            return total;
        }

    }
}
