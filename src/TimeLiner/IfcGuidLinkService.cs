/*
 * Keeps each schedule task's 3D links tied to IFC GlobalIds so they survive element renumbering. A
 * task's LinkedIfcIds hold numeric labels, IfcGuids maps each label to the GlobalId it pointed at,
 * and MissingIfcGuids holds GlobalIds no longer found. The public entry points queue a TimeLiner
 * view model, and one shared dispatcher timer debounces that queue before RunPendingAsync verifies
 * each live, registered model. VerifyAsync snapshots the tasks and resolves labels to GlobalIds,
 * then lost GlobalIds back to labels, through two lookups on the main window. It writes results
 * only for tasks unchanged during those awaits, then saves and reports the changes.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;
using GalvoFen.Find;
using GalvoFen.Models;
using GalvoFen.Services;

namespace GalvoFen.TimeLiner;

/// <summary>
/// Chuẩn hóa lớp GlobalId song song cho việc đồng bộ File tiến độ &lt;-&gt; Model 3D.
/// </summary>
public static class IfcGuidLinkService
{
    /// <summary>
    /// Set by model data changes so that the next timer run also verifies every live TimeLiner, not
    /// just the queued ones.
    /// </summary>
    private static bool _pendingAll;
    /// <summary>
    /// Guards the one-time subscription to FindEngine.DataChanged.
    /// </summary>
    private static bool _wired;
    /// <summary>
    /// A single debounce timer shared by all requests; each StartTimer call restarts it, so only
    /// the last requested delay counts.
    /// </summary>
    private static DispatcherTimer? _timer;

    /// <summary>Dò lần đầu mỗi TimeLiner (bỏ qua nếu TimeLiner đã được dò).</summary>
    public static void EnsureApplied(TimeLinerVM vm)
    {
        EnsureWired();
        if (vm == null || string.IsNullOrEmpty(vm.DefinitionId)) return;
        // The first call registers the view model and queues its first probe; later calls for the
        // same view model do nothing.
        if (_applied.TryGetValue(vm, out _)) return;
        _applied.Add(vm, new object());
        Schedule(vm, TimeSpan.FromSeconds(3));
    }

    /// <summary>Yêu cầu dò lại sau khi bổ sung liên kết 3D (pick GUID).</summary>
    public static void RequestVerify(TimeLinerVM vm)
    {
        if (vm == null) return;
        Schedule(vm, TimeSpan.FromSeconds(1));
    }

    /// <summary>Cập nhật bảng GlobalId của task sau khi liên kết 3D được thay thế hoặc bổ sung.</summary>
    public static void OnLinksReplaced(TimeLinerVM vm, GanttTask task, bool append)
    {
        if (task == null) return;
        // Replacing links discards all GlobalId bindings and missing entries, while appending
        // keeps bindings only for labels still in LinkedIfcIds.
        if (!append)
        {
            task.IfcGuids.Clear();
            task.MissingIfcGuids.Clear();
        }
        else
        {
            var keep = new HashSet<string>(task.LinkedIfcIds, StringComparer.Ordinal);
            foreach (var key in task.IfcGuids.Keys.Where(k => !keep.Contains(k)).ToList())
                task.IfcGuids.Remove(key);
        }
        task.NotifyAttachChanged();
        if (vm != null)
        {
            // Marks stored GlobalIds as needing a save and queues a verify after 1 second so the
            // new labels get their GlobalIds.
            vm.Project.IfcGuidsDirty = true;
            RequestVerify(vm);
        }
    }

    private static void EnsureWired()
    {
        FindEngine.EnsureWired();
        if (_wired) return;
        _wired = true;
        // Model data changes queue every live TimeLiner after 2.5 seconds, and repeated changes
        // within that window collapse into one run.
        FindEngine.DataChanged += () => ScheduleAll(TimeSpan.FromSeconds(2.5));
    }

    private static void Schedule(TimeLinerVM vm, TimeSpan delay)
    {
        // Weak references keep the queue from holding view models alive; duplicates are dropped
        // when the batch is built.
        _pending.Add(new WeakReference<TimeLinerVM>(vm));
        StartTimer(delay);
    }

    private static void ScheduleAll(TimeSpan delay)
    {
        _pendingAll = true;
        StartTimer(delay);
    }

    private static void StartTimer(TimeSpan delay)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // Without an application dispatcher no timer starts, and queued items wait for a later
        // call.
        if (dispatcher == null) return;
        if (_timer == null)
        {
            _timer = new DispatcherTimer(DispatcherPriority.Background, dispatcher);
            _timer.Tick += async (_, _) =>
            {
                // Stopped before awaiting so the running pass does not tick again; a Schedule
                // during the run restarts it for a follow-up pass.
                _timer.Stop();
                await RunPendingAsync();
            };
        }
        _timer.Stop();
        _timer.Interval = delay;
        _timer.Start();
    }

    private static async Task RunPendingAsync()
    {
        var batch = new List<TimeLinerVM>();
        foreach (var weak in _pending)
            if (weak.TryGetTarget(out var vm) && !batch.Contains(vm)) batch.Add(vm);
        // The queue is cleared before verifying, so requests made while verifying land in the next
        // batch.
        _pending.Clear();
        if (_pendingAll)
        {
            _pendingAll = false;
            foreach (var def in TimeLinerService.Instance.Definitions.ToList())
            {
                var live = TimeLinerVM.TryGetLive(def.Id);
                if (live != null && !batch.Contains(live)) batch.Add(live);
            }
        }
        foreach (var vm in batch)
        {
            if (!_applied.TryGetValue(vm, out _)) continue;   // TL chưa dò lần đầu -> lần dò đó lo
            // Skips view models that are no longer the live instance for their definition.
            if (!IsStillLive(vm)) continue;
            try { await VerifyAsync(vm, showReport: true); }
            catch (Exception ex) { App.WriteErrorLog("IfcGuidLinkService.VerifyAsync", ex); }
        }
    }

    private static bool IsStillLive(TimeLinerVM vm) =>
        !string.IsNullOrEmpty(vm.DefinitionId) &&
        ReferenceEquals(TimeLinerVM.TryGetLive(vm.DefinitionId), vm);

    /// <summary>
    /// Labels are non-negative integers in invariant culture; values such as "abc" or "-5" are kept
    /// as they are and never looked up.
    /// </summary>
    private static bool TryParseLabel(string s, out int n)
        => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) && n >= 0;

    /// <summary>
    /// Dò lại liên kết 3D theo GlobalId: cập nhật số hiệu đã đổi, ghi nhận GlobalId không còn trong mô hình và lưu lại.
    /// </summary>
    public static async Task<int> VerifyAsync(TimeLinerVM vm, bool showReport)
    {
        if (vm == null || string.IsNullOrEmpty(vm.DefinitionId)) return 0;
        if (!FindEngine.HasModelData) return 0;
        var mw = MainWindow.Instance;
        if (mw == null) return 0;
        // Only one verify runs per view model at a time; an overlapping call retries in 3 seconds
        // and returns 0.
        if (!_running.Add(vm))
        {
            Schedule(vm, TimeSpan.FromSeconds(3));
            return 0;
        }
        try
        {
            // Only tasks with labels or missing GlobalIds take part; tasks with neither are left
            // alone.
            var tasks = vm.Project.Tasks
                .Where(t => t.LinkedIfcIds.Count > 0 || t.MissingIfcGuids.Count > 0).ToList();
            if (tasks.Count == 0) return 0;
            var labels = new HashSet<int>();
            foreach (var t in tasks)
                foreach (var l in t.LinkedIfcIds)
                    if (TryParseLabel(l, out var n)) labels.Add(n);
            // First lookup: the model GlobalId for each label. A null result, or a view model
            // replaced during the await, abandons the run.
            var byLabel = await mw.LookupIfcGuidsAsync(labels, null);
            if (byLabel == null || !IsStillLive(vm)) return 0;

            // Each plan pairs a task with its entries and copies of its labels and missing list,
            // so edits made during the second await can be detected.
            var plans = new List<(GanttTask Task, List<Entry> Entries, bool Excluded,
                                  List<string> OldLabels, List<string> OldMissing)>();
            var lostGuids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var t in tasks)
            {
                var excluded = t.IsDynamicAttach;
                var entries = new List<Entry>();
                var seenOld = new HashSet<string>(StringComparer.Ordinal);
                foreach (var label in t.LinkedIfcIds)
                {
                    // Empty and duplicate labels get no entry, so they drop out of the rebuilt
                    // label list.
                    if (string.IsNullOrEmpty(label) || !seenOld.Add(label)) continue;
                    t.IfcGuids.TryGetValue(label, out var storedGuid);
                    // Labels that can't be parsed or aren't in the model keep their stored
                    // GlobalId, if any.
                    if (!TryParseLabel(label, out var n) ||
                        !byLabel.GuidByLabel.TryGetValue(n, out var boundGuid))
                    { entries.Add(new Entry { Kind = EntryKind.Keep, Label = label, Guid = storedGuid }); continue; }
                    // A label with no stored GlobalId adopts the one the model reports now.
                    if (string.IsNullOrEmpty(storedGuid))
                    { entries.Add(new Entry { Kind = EntryKind.Keep, Label = label, Guid = boundGuid }); continue; }
                    // Matching GlobalIds keep the label as is, and so do dynamic-attach tasks,
                    // which are never remapped.
                    if (string.Equals(boundGuid, storedGuid, StringComparison.Ordinal) || excluded)
                    { entries.Add(new Entry { Kind = EntryKind.Keep, Label = label, Guid = boundGuid ?? storedGuid }); continue; }
                    // The label now names a different element: for example, label 120 stored
                    // GlobalId A, but the model now binds 120 to B, so A must be found again.
                    entries.Add(new Entry { Kind = EntryKind.Remap, Label = label, Guid = storedGuid });
                    lostGuids.Add(storedGuid);
                }
                // Missing GlobalIds are retried only for non-dynamic tasks; dynamic tasks get no
                // retry entries, so their missing list is rebuilt empty.
                if (!excluded)
                    foreach (var guid in t.MissingIfcGuids.Distinct(StringComparer.Ordinal))
                    {
                        if (string.IsNullOrEmpty(guid)) continue;
                        entries.Add(new Entry { Kind = EntryKind.MissingRetry, Guid = guid });
                        lostGuids.Add(guid);
                    }
                plans.Add((t, entries, excluded, t.LinkedIfcIds.ToList(), t.MissingIfcGuids.ToList()));
            }

            IfcGuidLookupResult? byGuid = null;
            if (lostGuids.Count > 0)
            {
                // Second lookup: the current label for each lost GlobalId.
                byGuid = (await mw.LookupIfcGuidsAsync(null, lostGuids));
                if (byGuid == null || !IsStillLive(vm)) return 0;
            }

            var rows = new List<ChangeRow>();
            bool anyLabels = false, anySaveable = false, anyConflict = false;
            foreach (var (t, entries, excluded, oldL, oldM) in plans)
            {
                // If the task's labels, missing list or dynamic flag changed during the lookups,
                // its plan is stale; the task is skipped and the whole view model is re-queued
                // below.
                if (!t.LinkedIfcIds.SequenceEqual(oldL, StringComparer.Ordinal) ||
                    !t.MissingIfcGuids.SequenceEqual(oldM, StringComparer.Ordinal) ||
                    t.IsDynamicAttach != excluded)
                { anyConflict = true; continue; }

                var newLabels = new List<string>();
                var seenNew = new HashSet<string>(StringComparer.Ordinal);
                var newGuids = new Dictionary<string, string>(StringComparer.Ordinal);
                var newMissing = new List<string>();
                foreach (var e in entries)
                {
                    switch (e.Kind)
                    {
                        case EntryKind.Keep:
                            Accept(e.Label, e.Guid, ref newLabels, ref seenNew, ref newGuids);
                            break;
                        case EntryKind.Remap:
                            // Continuing the example: if A now sits at label 305, "305" replaces
                            // 120 and maps to A; if A is gone, A becomes missing and label 120 is
                            // dropped.
                            if (byGuid != null && byGuid.LabelByGuid.TryGetValue(e.Guid, out var newLabelOfGuid))
                            {
                                var newLabel = newLabelOfGuid.ToString(CultureInfo.InvariantCulture);
                                Accept(newLabel, e.Guid, ref newLabels, ref seenNew, ref newGuids);
                                rows.Add(MakeRow(t, e.Guid, e.Label, newLabel, "Đổi số hiệu"));
                            }
                            else
                            {
                                if (!newMissing.Contains(e.Guid)) newMissing.Add(e.Guid);
                                rows.Add(MakeRow(t, e.Guid, e.Label, "", "Không còn trong mô hình"));
                            }
                            break;
                        case EntryKind.MissingRetry:
                            if (byGuid != null && byGuid.LabelByGuid.TryGetValue(e.Guid, out var reLabelOfGuid))
                            {
                                var newLabel = reLabelOfGuid.ToString(CultureInfo.InvariantCulture);
                                Accept(newLabel, e.Guid, ref newLabels, ref seenNew, ref newGuids);
                                rows.Add(MakeRow(t, e.Guid, "", newLabel, "Đã gắn lại"));
                            }
                            else if (!newMissing.Contains(e.Guid)) newMissing.Add(e.Guid);
                            break;
                    }
                }

                // Labels on dynamic-attach tasks are never rewritten.
                bool labelsChanged = !excluded &&
                    !t.LinkedIfcIds.SequenceEqual(newLabels, StringComparer.Ordinal);
                // Both the count and every pair are compared, so any added, removed or rebound
                // label counts as a change.
                bool guidsChanged = t.IfcGuids.Count != newGuids.Count ||
                    newGuids.Any(kv => !t.IfcGuids.TryGetValue(kv.Key, out var cur) ||
                                       !string.Equals(cur, kv.Value, StringComparison.Ordinal));
                bool missingChanged = !t.MissingIfcGuids.SequenceEqual(newMissing, StringComparer.Ordinal);
                if (labelsChanged)
                {
                    t.LinkedIfcIds.Clear();
                    t.LinkedIfcIds.AddRange(newLabels);
                    anyLabels = true;
                }
                if (guidsChanged)
                {
                    t.IfcGuids.Clear();
                    foreach (var kv in newGuids) t.IfcGuids[kv.Key] = kv.Value;
                    anySaveable = true;
                }
                if (missingChanged)
                {
                    t.MissingIfcGuids.Clear();
                    t.MissingIfcGuids.AddRange(newMissing);
                    anySaveable = true;
                }
                // Only label or missing-list changes raise the notification; GlobalId map changes
                // alone do not.
                if (labelsChanged || missingChanged) t.NotifyAttachChanged();
            }

            if (anyLabels || anySaveable)
            {
                vm.Project.IfcGuidsDirty = true;
                // Rewritten labels reset undo/redo and flush the project save, while a
                // GlobalId-only change saves through IfcGuidLinkStore and clears the dirty flag
                // only when that save succeeds.
                if (anyLabels)
                {
                    vm.ResetUndoRedoStacks();
                    vm.FlushSave();
                }
                else if (IfcGuidLinkStore.SaveAll(vm.DefinitionId, vm.Project))
                {
                    vm.Project.IfcGuidsDirty = false;
                }
            }
            if (anyConflict) Schedule(vm, TimeSpan.FromSeconds(3));

            if (rows.Count > 0)
            {
                // The counts match the status strings passed to MakeRow, so those strings must
                // stay identical.
                var changed = rows.Count(r => r.Status == "Đổi số hiệu");
                var lost = rows.Count(r => r.Status == "Không còn trong mô hình");
                var back = rows.Count(r => r.Status == "Đã gắn lại");
                GalvoFen.Services.Bim3dUndoService.Report(
                    $"TimeLiner: dò lại liên kết theo GlobalId: {changed:N0} đổi số hiệu, {lost:N0} không còn trong mô hình, {back:N0} gắn lại.");
                if (showReport) ShowReport(vm, rows, anyLabels);
            }
            // Returns the number of report rows; 0 also covers every early exit.
            return rows.Count;
        }
        finally
        {
            // Released even on early returns or exceptions, so later verifies aren't locked out.
            _running.Remove(vm);
        }
    }

    /// <summary>
    /// Adds a label only once and records its non-empty GlobalId; a later GlobalId for the same
    /// label overwrites the earlier one.
    /// </summary>
    private static void Accept(string label, string? guid, ref List<string> labels,
        ref HashSet<string> seen, ref Dictionary<string, string> guids)
    {
        if (seen.Add(label)) labels.Add(label);
        if (!string.IsNullOrEmpty(guid)) guids[label] = guid;
    }

    /// <summary>
    /// Builds one report row. Labels that decode through PsetsDataService show as their local
    /// number, and the model name comes from the first decoded label, old before new.
    /// </summary>
    private static ChangeRow MakeRow(GanttTask t, string guid, string oldLabel, string newLabel, string status)
    {
        var modelName = "";
        string Display(string label)
        {
            if (string.IsNullOrEmpty(label)) return "";
            if (TryParseLabel(label, out var n) &&
                PsetsDataService.Instance.TryDecodeGlobalId(n, out var mod, out var local))
            {
                // If the display-name lookup throws, the raw model key is shown instead.
                if (modelName.Length == 0)
                    try { modelName = IfcStorageService.GetModelDisplayName(mod); }
                    catch { modelName = mod; }
                return local.ToString(CultureInfo.InvariantCulture);
            }
            return label;
        }

        var oldId = Display(oldLabel);
        var newId = Display(newLabel);
        return new ChangeRow
        {
            TaskWbs = t.WbsCode ?? "",
            TaskName = t.Name ?? "",
            GlobalId = guid,
            ModelName = modelName,
            OldId = oldId,
            NewId = newId,
            Status = status
        };
    }

    /// <summary>
    /// Opens the report non-modally, owned by the main window only when that window is visible;
    /// failures are logged rather than thrown.
    /// </summary>
    private static void ShowReport(TimeLinerVM vm, List<ChangeRow> rows, bool undoReset)
    {
        try
        {
            var win = new IfcGuidChangeWIN(rows, vm.Project?.Name ?? "", undoReset);
            var owner = Application.Current?.MainWindow;
            if (owner is { IsVisible: true }) win.Owner = owner;
            win.Show();
        }
        catch (Exception ex) { App.WriteErrorLog("IfcGuidLinkService.ShowReport", ex); }
    }

    /// <summary>
    /// Weak table of view models that have had their first probe; entries vanish when a view model
    /// is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<TimeLinerVM, object?> _applied = new();
    /// <summary>
    /// View models with a verify in progress.
    /// </summary>
    private static readonly HashSet<TimeLinerVM> _running = new();
    /// <summary>
    /// Queue of view models waiting for the next timer tick.
    /// </summary>
    private static readonly List<WeakReference<TimeLinerVM>> _pending = new();

    /// <summary>Một dòng trong bảng thông báo thay đổi số hiệu / liên kết mất.</summary>
    public sealed class ChangeRow
    {
        public string TaskWbs { get; init; } = "";
        public string TaskName { get; init; } = "";
        public string GlobalId { get; init; } = "";
        public string ModelName { get; init; } = "";
        public string OldId { get; init; } = "";
        public string NewId { get; init; } = "";
        public string Status { get; init; } = "";
    }

    /// <summary>
    /// The planned action for one label or missing GlobalId of a task, resolved after the second
    /// lookup.
    /// </summary>
    private sealed class Entry
    {
        public EntryKind Kind;
        public string Label = "";
        public string? Guid;
    }

    /// <summary>
    /// Keep reuses a label, Remap follows a stored GlobalId whose label changed, and MissingRetry
    /// looks for a missing GlobalId again.
    /// </summary>
    private enum EntryKind { Keep, Remap, MissingRetry }
}
