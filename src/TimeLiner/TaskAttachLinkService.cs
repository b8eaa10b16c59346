using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using GalvoFen.Find;
using GalvoFen.Models;
using GalvoFen.Services;
using GalvoFen.Sets;

namespace GalvoFen.TimeLiner;

/// <summary>Điểm vào Attach nâng cao (Tự động theo Find / Set) + đồng bộ live + giữ Label trên chữ mặc định.</summary>
public static class TaskAttachLinkService
{
    /// <summary>
    /// Mode names are stored in link records and task AttachMode, so renaming any of them strands
    /// links that were already saved.
    /// </summary>
    public const string ModeSelect = "Select";
    public const string ModeAuto   = "Auto";
    public const string ModeFind   = "Find";
    public const string ModeSet    = "Set";

    // ── Wire-up toàn cục (FindEngine/SetVM là static) ─────────────────────
    private static bool _wired;
    private static DispatcherTimer? _resyncTimer;

    /// <summary>
    /// FindEngine.EnsureWired runs before the _wired guard, so it runs on every call. Only the two
    /// event subscriptions below are one-time.
    /// </summary>
    private static void EnsureWired()
    {
        FindEngine.EnsureWired();                       // gián tiếp giữ snapshot Find luôn sẵn
        if (_wired) return;
        _wired = true;
        // Model data changes wait 1.5 s before a resync; set updates wait 300 ms. Both share one
        // timer, so the most recent event's delay wins.
        FindEngine.DataChanged += () => ScheduleResyncAll(TimeSpan.FromSeconds(1.5));
        SetVM.SearchSetUpdated += _ => ScheduleResyncAll(TimeSpan.FromMilliseconds(300));
    }

    /// <summary>
    /// Gọi MỘT lần cho MỌI TimeLinerVM: dán Label vào các task còn Attach mặc định,
    /// rồi đồng bộ Attach động 1 lần (nếu mô hình đang có — task Find/Query vẫn
    /// được tính lại cho phiên mô hình hiện tại).
    /// </summary>
    private static readonly ConditionalWeakTable<TimeLinerVM, object> _applied = new();
    private static readonly HashSet<TimeLinerVM> _running = new();

    public static void EnsureApplied(TimeLinerVM vm)
    {
        EnsureWired();
        if (vm == null) return;
        if (string.IsNullOrEmpty(vm.DefinitionId)) return;
        // The VM is marked as applied before any work starts. If labelling or the first resync
        // fails, it is not retried for this VM instance.
        if (_applied.TryGetValue(vm, out _)) return;
        _applied.Add(vm, new object());

        try { ApplyLabels(vm); } catch (Exception) { }

        // Lần đầu mở tiến độ phải tự bắt kịp mô hình đã nạp trong phiên Revit
        // (detector/finder thường raise trước khi TimeLiner tạo VM). Query cũ lại
        // với mô hình hiện tại; truy vấn đã đúng thì giữ nguyên thời điểm cập nhật.
        _ = Application.Current?.Dispatcher.BeginInvoke(new Action(async () =>
        {
            try
            {
                int changed = await ResyncAsync(vm, auto: true);
                if (changed > 0)
                    GalvoFen.Services.Bim3dUndoService.Report(
                        $"TimeLiner: đã cập nhật Attach động cho {changed:N0} công tác theo mô hình hiện tại.");
            }
            catch (Exception) { }
        }), DispatcherPriority.ApplicationIdle);
    }

    private static Dictionary<string, GanttTask> TaskMap(TimeLinerVM vm)
    {
        // Tasks without an Id are skipped. When several tasks share an Id, the first one wins.
        return vm.Project.Tasks
            .Where(t => !string.IsNullOrEmpty(t.Id))
            .GroupBy(t => t.Id)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
    }

    private static void ApplyLabels(TimeLinerVM vm)
    {
        var links = TaskAttachLinkStore.Load(vm.DefinitionId);
        if (links.Count == 0) return;
        var map = TaskMap(vm);
        foreach (var link in links.Values)
        {
            // The stored hash no longer matches the task's current ids, which means they were
            // changed outside this service. The dynamic record is dropped and the task keeps its
            // ids as they are.
            if (!map.TryGetValue(link.TaskId, out var task) || link.IdsHash != HashIds(task.LinkedIfcIds))
            {
                TaskAttachLinkStore.Delete(vm.DefinitionId, link.TaskId);
                continue;
            }

            task.AttachMode = link.Kind;
            task.AttachLabel = DisplayLabel(link);
        }
    }

    /// <summary>
    /// Nhãn hiển thị: Set lấy tên HIỆN TẠI từ SetVM (đổi tên Set → nhãn theo —
    /// yêu cầu (4)); thiếu Set → ghi chú trên nhãn cũ.
    /// </summary>
    private static string DisplayLabel(TaskAttachLink link)
    {
        if (link.Kind == ModeSet)
        {
            var set = SetVM.FindSetById(link.SetId);
            if (set != null) return set.Name ?? link.Label;
            // The deleted-set suffix is added only for display. It is not written back to the
            // stored label.
            return link.Label + " (Set đã bị xoá)";
        }
        return link.Label;
    }

    // ── Coalesce đồng bộ live ──

    private static void ScheduleResyncAll(TimeSpan delay)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null) return;
        _resyncTimer ??= new DispatcherTimer(DispatcherPriority.Background, dispatcher);
        // Removing the handler before adding it keeps exactly one subscription across repeated
        // schedules.
        _resyncTimer.Tick -= OnResyncTick;
        _resyncTimer.Tick += OnResyncTick;
        // Stop followed by Start restarts the countdown, so a burst of events produces a single
        // resync after the last one.
        _resyncTimer.Stop();
        _resyncTimer.Interval = delay;
        _resyncTimer.Start();
    }

    private static async void OnResyncTick(object? sender, EventArgs e)
    {
        // The timer is stopped first so it fires once per schedule instead of repeating.
        _resyncTimer!.Stop();
        await ResyncAllLiveAsync();
    }

    /// <summary>Đồng bộ mọi TimeLiner đang mở.</summary>
    private static async Task ResyncAllLiveAsync()
    {
        int total = 0;
        try
        {
            foreach (var def in GalvoFen.Services.TimeLinerService.Instance.Definitions.ToList())
            {
                var vm = TimeLinerVM.TryGetLive(def.Id);
                // Only VMs that have already passed EnsureApplied are resynced.
                if (vm == null || !_applied.TryGetValue(vm, out _)) continue;
                total += await ResyncAsync(vm, auto: true);
            }
        }
        catch (Exception) { }

        if (total > 0)
            GalvoFen.Services.Bim3dUndoService.Report(
                $"TimeLiner: đã cập nhật Attach động cho {total:N0} công tác theo mô hình/điều kiện mới.");
    }

    // ── Đồng bộ 1 TimeLiner (re-evaluate Find/Set, giữ Label) ─────────────

    /// <summary>
    /// Tính lại các task Attach nâng cao. <paramref name="auto"/> = true:
    /// giữ liên kết cũ khi kết quả rỗng bất thường.
    /// Trả về số task đổi.
    /// </summary>
    public static async Task<int> ResyncAsync(TimeLinerVM vm, bool auto, GanttTask? onlyTask = null)
    {
        if (vm == null || string.IsNullOrEmpty(vm.DefinitionId)) return 0;
        if (!FindEngine.HasModelData) return 0;
        // This is a per-VM reentrancy guard. An overlapping call returns 0 rather than waiting;
        // the finally block releases the guard.
        if (!_running.Add(vm)) return 0;
        int changed = 0;
        try
        {
            var links = TaskAttachLinkStore.Load(vm.DefinitionId);
            if (links.Count == 0) return 0;
            var tasks = TaskMap(vm);

            foreach (var link in links.Values)
            {
                if (!tasks.TryGetValue(link.TaskId, out var task)) { TaskAttachLinkStore.Delete(vm.DefinitionId, link.TaskId); continue; }
                if (onlyTask != null && !ReferenceEquals(task, onlyTask)) continue;
                // The ids were edited since the link was recorded, so the dynamic link is
                // dissolved and the current ids are left in place.
                if (link.IdsHash != HashIds(task.LinkedIfcIds))
                {
                    TaskAttachLinkStore.Delete(vm.DefinitionId, link.TaskId);
                    if (task.IsDynamicAttach) task.AttachMode = ModeSelect;
                    task.AttachLabel = "";
                    continue;
                }

                List<int>? ids = null;
                string label = link.Label;
                if (link.Kind == ModeFind)
                {
                    var query = FindQuery.FromJson(link.QueryJson);
                    // Queries that are invalid or empty, and failed evaluations below, leave both
                    // the task and its record untouched.
                    if (query == null || query.IsEmpty) continue;
                    var result = await FindEngine.EvaluateAsync(query);
                    if (result.Error != null || result.NoModel) continue;
                    ids = result.Ids;
                }
                else if (link.Kind == ModeSet)
                {
                    var set = SetVM.FindSetById(link.SetId);
                    if (set == null) { task.AttachMode = ModeSet; task.AttachLabel = link.Label + " (Set đã bị xoá)"; continue; }
                    label = string.IsNullOrEmpty(set.Name) ? link.Label : set.Name;
                    ids = await SetVM.ResolveSetIdsAsync(set);   // chỉ ids
                    if (ids == null) continue;
                }
                else continue;

                // Trong lúc chờ, Task có thể đã được gán lại; nếu danh sách Id hiện tại
                // không còn khớp hồ sơ động thì bỏ qua.
                if (link.IdsHash != HashIds(task.LinkedIfcIds)) continue;

                task.AttachMode = link.Kind;
                task.AttachLabel = label;

                // Giữ liên kết cũ nếu kết quả rỗng bất thường (mô hình chưa tải xong)
                if (auto && ids.Count == 0 && task.LinkedIfcIds.Count > 0) continue;
                var newIds = ToIdStrings(ids, null);
                // Both lists come from ToIdStrings and have no duplicates, so equal counts plus
                // containment means the sets are equal.
                bool idsSame = SameSet(task.LinkedIfcIds, newIds);
                if (!idsSame)
                {
                    task.LinkedIfcIds.Clear();
                    task.LinkedIfcIds.AddRange(newIds);
                    task.NotifyAttachChanged();
                    IfcGuidLinkService.OnLinksReplaced(vm, task, true);
                    changed++;
                }
                if (!idsSame || label != link.Label)
                {
                    // Cả kết quả lẫn nhãn đều thuộc hồ sơ, không tạo mutation phụ.
                    link.Label = label;
                    // The hash is taken from the task's actual ids so the next mismatch check
                    // compares against what was written.
                    link.IdsHash = HashIds(task.LinkedIfcIds);
                    TaskAttachLinkStore.Upsert(link);
                }
            }

            // The project is saved only when ids changed. Label-only changes are persisted in the
            // link store alone.
            if (changed > 0) SaveVm(vm);
        }
        catch (Exception) { }
        finally { _running.Remove(vm); }
        return changed;
    }

    // ── Attach từ GanttWindow (tĩnh/động) ─────────────────────────────────

    /// <summary>Gán danh sách Id tĩnh (Select) và gỡ Attach động của Task.</summary>
    public static int AttachStatic(TimeLinerVM vm, GanttTask task, IEnumerable<int> ids, bool append)
    {
        if (vm == null || task == null) return 0;
        // In append mode the existing ids come first and the new ones follow, with duplicates
        // dropped.
        var nids = ToIdStrings(ids, append ? task.LinkedIfcIds : null);
        task.LinkedIfcIds.Clear();
        task.LinkedIfcIds.AddRange(nids);
        task.AttachMode = ModeSelect;
        task.AttachLabel = "";
        task.NotifyAttachChanged();
        IfcGuidLinkService.OnLinksReplaced(vm, task, append);   // append: giữ GUID→Id khớp LinkedIfcIds
        // Any dynamic record is removed, so later resyncs leave this static list alone.
        TaskAttachLinkStore.Delete(vm.DefinitionId, task.Id);
        SaveVm(vm);
        return nids.Count;
    }

    /// <summary>Gán dynamic (Find/Set) + đăng ký live.</summary>
    public static int AttachDynamic(TimeLinerVM vm, GanttTask task, string kind, IEnumerable<int> ids,
                                    string setId, string? queryJson, string label)
    {
        if (vm == null || task == null) return 0;
        var nids = ToIdStrings(ids, null);
        task.LinkedIfcIds.Clear();
        task.LinkedIfcIds.AddRange(nids);
        task.AttachMode = kind;
        task.AttachLabel = label ?? "";
        task.NotifyAttachChanged();
        IfcGuidLinkService.OnLinksReplaced(vm, task, false);
        SaveVm(vm);
        // The record is written after the ids are set, so its hash matches the stored list.
        TaskAttachLinkStore.Upsert(new TaskAttachLink
        {
            TimeLinerId = vm.DefinitionId, TaskId = task.Id, Kind = kind,
            SetId = setId ?? "", QueryJson = queryJson ?? "", Label = label ?? "",
            IdsHash = HashIds(task.LinkedIfcIds),
        });
        return nids.Count;
    }

    /// <summary>Tháo liên kết IFC khỏi Task (xoá Label + dynamic registry).</summary>
    public static void Clear(TimeLinerVM vm, GanttTask task)
    {
        if (vm == null || task == null) return;
        task.LinkedIfcIds.Clear();
        task.AttachMode = ModeSelect;
        task.AttachLabel = "";
        task.NotifyAttachChanged();
        IfcGuidLinkService.OnLinksReplaced(vm, task, false);
        TaskAttachLinkStore.Delete(vm.DefinitionId, task.Id);
        SaveVm(vm);
    }

    /// <summary>Query đang gắn (cho mở lại hộp Find khi đổi Task).</summary>
    public static FindQuery? GetFindQuery(TimeLinerVM vm, GanttTask task)
    {
        if (vm == null || task == null) return null;
        var links = TaskAttachLinkStore.Load(vm.DefinitionId);
        return links.TryGetValue(task.Id, out var link) && link.Kind == ModeFind
            ? FindQuery.FromJson(link.QueryJson) : null;
    }

    // ── Helpers ──────────────────────────────────────────────────────────

    private static void SaveVm(TimeLinerVM vm)
    {
        try { if (!string.IsNullOrEmpty(vm.DefinitionId)) TimeLinerService.Instance.SaveProject(vm.DefinitionId, vm.Project); }
        catch (Exception) { }
    }

    /// <summary>
    /// The result keeps first-seen order, drops duplicates and empty existing entries, and formats
    /// ints culture-invariant so hashes stay stable across locales.
    /// </summary>
    private static List<string> ToIdStrings(IEnumerable<int> ids, IEnumerable<string>? existing)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var list = new List<string>();
        if (existing != null)
            foreach (var s in existing)
                if (!string.IsNullOrEmpty(s) && seen.Add(s)) list.Add(s);
        if (ids != null)
            foreach (var id in ids)
            {
                var s = id.ToString(System.Globalization.CultureInfo.InvariantCulture);
                if (seen.Add(s)) list.Add(s);
            }
        return list;
    }

    private static bool SameSet(List<string> a, List<string> b)
    {
        if (a.Count != b.Count) return false;
        var set = new HashSet<string>(a, StringComparer.Ordinal);
        return b.All(set.Contains);
    }

    /// <summary>Dấu vân tay tập Id (không phụ thuộc thứ tự, nhanh, bền)</summary>
    public static string HashIds(IEnumerable<string> ids)
    {
        // Sorting and de-duplicating make the hash order-independent: {"12","5"} and
        // {"5","12","5"} hash identically.
        var ordered = (ids ?? Enumerable.Empty<string>())
            .Where(s => !string.IsNullOrEmpty(s)).Distinct(StringComparer.Ordinal)
            .OrderBy(s => s, StringComparer.Ordinal).ToList();
        // This is 64-bit FNV-1a over UTF-16 chars. A fixed separator is mixed in after each id so
        // that "1","23" and "12","3" hash differently.
        ulong h = 14695981039346656037UL;
        foreach (var s in ordered)
        {
            foreach (var c in s) { h ^= c; h *= 1099511628211UL; }
            h ^= 44; h *= 1099511628211UL;
        }
        // The format is count:16-hex-digits, e.g. "2:" followed by the hash. An empty or null
        // input gives "0:" followed by the FNV offset basis.
        return ordered.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + h.ToString("x16");
    }
}
