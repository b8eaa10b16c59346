/*
 * Supports task editing in the Gantt view model. It turns inherited dependency links into explicit
 * ones and detects cycles over a dependency graph where phases stand for all of their rows. It
 * also keeps a bounded undo/redo history of command objects. New commands enter through
 * PushUndoCommand, which empties the redo stack. UndoOnce and RedoOnce move a command between the
 * two stacks, and _isApplyingUndoRedo is set while the command replays so that replaying records
 * nothing new. Each command changes Project.Tasks, Project.Dependencies or task fields, then calls
 * RebuildWbs(true) and RefreshVisible to bring the view up to date.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using GalvoFen.Commands;
using GalvoFen.Models;
using GalvoFen.Services;

namespace GalvoFen.TimeLiner;

public partial class TimeLinerVM
{
    /// <summary>
    /// Acts only on a leaf task that has no links of its own but does inherit links. From each
    /// inherited link it computes the earliest start allowed by that predecessor and keeps the
    /// latest of these bounds. When the task starts later than that bound, it adds an explicit link
    /// for each inherited link that sets the bound. The added lag absorbs the gap, so the task's
    /// current start still satisfies the link. Returns true only when at least one link was added.
    /// </summary>
    private bool MaterializeInheritedLinks(GanttTask t)
    {
        if (t == null || t.TaskType == TaskType.Summary) return false;          // chỉ task lá
        var ctx = BuildScheduleCtx();
        if (OwnDeps(t, ctx).Count > 0) return false;                            // có link riêng → giữ logic cũ
        var inh = InheritedDeps(t, ctx);
        if (inh.Count == 0) return false;
        var cal = Project.Calendar;
        bool ms = t.IsMilestone;
        DateTime? bound = null;
        var bounds = new List<(TaskDependency d, DateTime bn)>();
        foreach (var d in inh)
        {
            // Uses the indexer, not TryGetValue, so a predecessor id that ctx does not hold throws
            // KeyNotFoundException.
            var p = ctx.TaskById[d.PredecessorId];
            var bn = ScheduleMath.EarliestStart(cal, d, p.Start, p.Finish, t.Duration, ms);
            bounds.Add((d, bn));
            // The binding constraint is the maximum bound, because the task must satisfy every
            // predecessor at once.
            if (!bound.HasValue || bn > bound.Value) bound = bn;
        }
        if (!bound.HasValue || t.Start <= bound.Value) return false;            // đã sát/vi phạm → không tạo link
        int wdLag = cal.WorkDaysBetween(bound.Value, t.Start);                   // lag theo lịch làm việc
        int elLag = (int)(t.Start.Date - bound.Value.Date).TotalDays;            // lag theo ngày lịch
        // Both lags are zero when the start is later than the bound only within the same calendar
        // day and WorkDaysBetween gives 0. In that case a new link would add nothing.
        if (wdLag == 0 && elLag == 0) return false;
        bool any = false;
        foreach (var (d, bn) in bounds)
        {
            // Only the links that tie for the latest bound become explicit; the others are looser
            // and stay implicit.
            if (bn != bound.Value) continue;
            // Any explicit link from the same predecessor to this task, of any type, blocks a
            // duplicate.
            if (Project.Dependencies.Any(x => x.PredecessorId == d.PredecessorId && x.SuccessorId == t.Id))
                continue;
            Project.Dependencies.Add(new TaskDependency
            {
                PredecessorId = d.PredecessorId,
                SuccessorId = t.Id,
                Type = d.Type,
                LagDays = d.LagDays + (d.LagElapsed ? elLag : wdLag),
                LagElapsed = d.LagElapsed,
            });
            any = true;
        }
        return any;
    }

    /// <summary>
    /// Builds an adjacency map from each task id to the successor ids it points to. A phase at
    /// either end of a link is replaced by itself plus all of its descendants, so a link into a
    /// phase counts as a link into every row under it. Links that end at skipSuccessorId are left
    /// out, as are links that IsFamilyLink matches. Self edges are dropped, and the lists can hold
    /// repeats.
    /// </summary>
    private Dictionary<string, List<string>> BuildExpandedOutgoing(ScheduleCtx ctx, string skipSuccessorId)
    {
        var map = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var d in Project.Dependencies)
        {
            if (skipSuccessorId != null && d.SuccessorId == skipSuccessorId) continue;
            if (!ctx.TaskById.TryGetValue(d.PredecessorId, out var p)) continue;
            if (!ctx.TaskById.TryGetValue(d.SuccessorId, out var s)) continue;
            if (IsFamilyLink(p, s, ctx.IndexById)) continue;          // nới lỏng: bỏ cạnh họ hàng
            var pg = ExpandGroup(p, ctx);
            var sg = ExpandGroup(s, ctx);
            foreach (var a in pg)
            {
                // The entry for a is created even when the inner loop adds nothing, so a can
                // appear with an empty list.
                if (!map.TryGetValue(a, out var lst)) map[a] = lst = new List<string>();
                foreach (var b in sg)
                    if (a != b) lst.Add(b);
            }
        }
        return map;
    }

    /// <summary>
    /// Returns the task's own id, plus every descendant id when it is a phase found in IndexById. A
    /// leaf, or a phase that is not indexed, yields only its own id.
    /// </summary>
    private static List<string> ExpandGroup(GanttTask t, ScheduleCtx ctx)
    {
        var ids = new List<string> { t.Id };
        if (t.TaskType == TaskType.Summary && ctx.IndexById.TryGetValue(t.Id, out int i))
            foreach (var x in ctx.Descendants(i))
                ids.Add(x.Id);
        return ids;
    }

    /// <summary>
    /// Tests whether a proposed pred → succ link would close a loop, with both ends expanded as in
    /// ExpandGroup. It returns true if the two groups share an id, such as a phase linked to one of
    /// its own children. It also returns true if Reaches(b, a, outgoing) holds for any pair. This
    /// makes |preds| × |succs| calls to Reaches.
    /// </summary>
    private bool CreatesCycleWithGroups(GanttTask pred, GanttTask succ, ScheduleCtx ctx,
        Dictionary<string, List<string>> outgoing)
    {
        var preds = ExpandGroup(pred, ctx);
        var succs = ExpandGroup(succ, ctx);
        foreach (var a in preds)
        {
            foreach (var b in succs)
            {
                if (a == b) return true;
                if (Reaches(b, a, outgoing)) return true;
            }
        }
        return false;
    }

    // ========================================================================
    // UNDO / REDO — History chung cho các thao tác chỉnh task.
    // ========================================================================
    public bool CanUndo => !_disposed && _undoStack.Count > 0;
    public bool CanRedo => !_disposed && _redoStack.Count > 0;

    /// <summary>
    /// Returns early while an undo or redo is being applied, so a command that calls back into
    /// editing code is not recorded twice. Past MaxUndoDepth the oldest entry at index 0 is
    /// dropped. A fresh action clears the redo stack, because the undone branch no longer follows
    /// from the current state.
    /// </summary>
    private void PushUndoCommand(IGanttUndoCommand cmd)
    {
        if (_isApplyingUndoRedo) return;
        _undoStack.Add(cmd);
        if (_undoStack.Count > MaxUndoDepth)
            _undoStack.RemoveAt(0);
        _redoStack.Clear();
        NotifyUndoRedoChanged();
    }

    /// <summary>
    /// Pops the newest command and runs its Undo with recording turned off, then moves it to the
    /// redo stack.
    /// </summary>
    private void UndoOnce()
    {
        if (_undoStack.Count == 0) return;
        var cmd = _undoStack[^1];
        _undoStack.RemoveAt(_undoStack.Count - 1);
        _isApplyingUndoRedo = true;
        try
        {
            cmd.Undo();
        }
        finally
        {
            // The flag is reset in finally, so recording is not left off if Undo throws.
            _isApplyingUndoRedo = false;
        }

        _redoStack.Add(cmd);
        NotifyUndoRedoChanged();
    }

    /// <summary>
    /// Mirrors UndoOnce. The command goes straight back onto _undoStack without PushUndoCommand, so
    /// the redo stack is kept and the depth limit is not applied here.
    /// </summary>
    private void RedoOnce()
    {
        if (_redoStack.Count == 0) return;
        var cmd = _redoStack[^1];
        _redoStack.RemoveAt(_redoStack.Count - 1);
        _isApplyingUndoRedo = true;
        try
        {
            cmd.Redo();
        }
        finally
        {
            _isApplyingUndoRedo = false;
        }

        _undoStack.Add(cmd);
        NotifyUndoRedoChanged();
    }

    public void Undo() => UndoOnce();
    public void Redo() => RedoOnce();

    /// <summary>Gọi khi mở một dự án khác.</summary>
    public void ResetUndoRedoStacks()
    {
        // Clears both stacks, so that no command keeps acting on tasks from the project that was
        // open before.
        _undoStack.Clear();
        _redoStack.Clear();
        NotifyUndoRedoChanged();
    }

    private void NotifyUndoRedoChanged()
    {
        // Makes bound buttons query CanUndo and CanRedo again after each stack change.
        UndoCommand.RaiseCanExecuteChanged();
        RedoCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Created lazily and cached in the backing field, so bindings always see the same instance.
    /// </summary>
    public RelayCommand UndoCommand => _undoCommand ??= new RelayCommand(Undo, () => CanUndo);
    public RelayCommand RedoCommand => _redoCommand ??= new RelayCommand(Redo, () => CanRedo);

    public RelayCommand JumpToUndoHistoryCommand => _jumpToUndoHistoryCommand ??= new RelayCommand(p =>
    {
        // Any parameter that is not an UndoHistoryEntry, including null, is ignored.
        if (p is UndoHistoryEntry entry) JumpHistory(entry);
    }, null);

    /// <summary>Chỉ các bước có thể Undo (phía trên trong menu History).</summary>
    public List<UndoHistoryEntry> BuildUndoOnlyHistoryEntries()
    {
        var list = new List<UndoHistoryEntry>();
        int steps = 1;
        // Runs from the top of the stack down, so the newest step comes first. For an undo stack
        // [A, B, C], the entries are C (1 step), B (2) and A (3); picking A undoes three times.
        for (int i = _undoStack.Count - 1; i >= 0; i--)
        {
            list.Add(new UndoHistoryEntry { Label = _undoStack[i].Description, IsUndo = true, StepsToApply = steps });
            steps++;
        }

        return list;
    }

    /// <summary>Chỉ các bước có thể Redo (phía dưới).</summary>
    public List<UndoHistoryEntry> BuildRedoOnlyHistoryEntries()
    {
        var list = new List<UndoHistoryEntry>();
        int steps = 1;
        // The top of the redo stack is the most recently undone step, so it lists first and needs
        // one redo.
        for (int k = _redoStack.Count - 1; k >= 0; k--)
        {
            list.Add(new UndoHistoryEntry { Label = _redoStack[k].Description, IsUndo = false, StepsToApply = steps });
            steps++;
        }

        return list;
    }

    /// <summary>Nhảy nhiều bước Undo/Redo theo mục đã chọn trong lịch sử.</summary>
    public void JumpHistory(UndoHistoryEntry entry)
    {
        // Applies one step at a time through UndoOnce or RedoOnce, and each step refreshes the
        // commands. If the stack empties early, the remaining calls return without effect.
        for (int s = 0; s < entry.StepsToApply; s++)
        {
            if (entry.IsUndo)
                UndoOnce();
            else
                RedoOnce();
        }
    }

    /// <summary>
    /// Anything other than Summary or Milestone is labelled as a plain task in history
    /// descriptions.
    /// </summary>
    private static string TaskTypeLabel(TaskType type) => type switch
    {
        TaskType.Summary => "Phase",
        TaskType.Milestone => "Milestone",
        _ => "Task",
    };

    /// <summary>Chụp trạng thái task trước khi sửa — ghi 1 mục undo sau khi thao tác kết thúc.</summary>
    public object CaptureTaskSnapshot(GanttTask task) => TaskFieldSnapshot.Capture(task, Project);

    /// <summary>
    /// Pairs with CaptureTaskSnapshot: the caller captures before editing and commits afterwards. A
    /// null or foreign object is ignored, and an edit that changed nothing records no entry.
    /// </summary>
    public void CommitTaskEditUndo(GanttTask task, object? beforeSnapshotObj)
    {
        if (beforeSnapshotObj is not TaskFieldSnapshot before) return;
        var after = TaskFieldSnapshot.Capture(task, Project);
        if (!before.HasChangesComparedTo(after)) return;
        PushUndoCommand(new EditTaskUndoCommand(this, task, before, after));
    }

    public void PushDragUndo(GanttTask task, DateTime oldStart, DateTime oldFinish, bool isResize)
    {
        // A drag that leaves both dates unchanged records no entry.
        if (task.Start == oldStart && task.Finish == oldFinish) return;
        PushUndoCommand(new DragTaskUndoCommand(this, task, oldStart, oldFinish, task.Start, task.Finish, isResize));
    }

    private static readonly Dictionary<string, TimeLinerVM> _liveInstances = new();

    /// <summary>
    /// Parses one predecessor entry in the form WBS number, optional link type, then an optional
    /// signed lag with an optional unit. For example, "2.1 SS -2 NL" gives wbs 2.1, type SS, sign
    /// "-", lag 2 and unit NL. The sign is required before a lag, and matching ignores case, so
    /// "fs" is accepted.
    /// </summary>
    private static readonly Regex PredEntryRegex = new(
        @"^(?<wbs>\d+(?:\.\d+)*)\s*(?<type>FS|SS|FF|SF)?\s*(?:(?<sign>[+-])\s*(?<lag>\d+)\s*(?<unit>NGÀY\s*LỊCH|NGAY\s*LICH|EDAYS|EDAY|ED|NL|DAYS|DAY|D|NGÀY|NGAY)?)?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Culture shared by all instances, resolved once.
    /// </summary>
    private static readonly CultureInfo ViCulture = CultureInfo.GetCultureInfo("vi-VN");


    /// <summary>
    /// Records a paste or copy of a block of tasks together with the links created for it. Undo
    /// removes the links first and then the tasks. It selects the earlier selection if that task
    /// still exists, otherwise the first task. Redo reinserts the tasks as one contiguous block in
    /// their original order, restores the links that are missing and selects the first copied task.
    /// </summary>
    private sealed class CopyTasksUndoCommand : IGanttUndoCommand
    {
        private readonly TimeLinerVM _vm;
        private readonly List<GanttTask> _tasks;
        private readonly int _insertIndex;
        private readonly List<TaskDependency> _deps;
        private readonly string _desc;
        private readonly GanttTask? _selectAfterUndo;

        public CopyTasksUndoCommand(
            TimeLinerVM vm,
            List<GanttTask> tasks,
            int insertIndex,
            List<TaskDependency> deps,
            string desc,
            GanttTask? selectAfterUndo)
        {
            _vm = vm;
            _tasks = tasks;
            _insertIndex = insertIndex;
            _deps = deps;
            _desc = desc;
            _selectAfterUndo = selectAfterUndo;
        }

        public string Description => _desc;

        public void Undo()
        {
            foreach (var d in _deps) _vm.Project.Dependencies.Remove(d);
            foreach (var t in _tasks) _vm.Project.Tasks.Remove(t);
            _vm.SelectedTask = _selectAfterUndo != null && _vm.Project.Tasks.Contains(_selectAfterUndo)
                ? _selectAfterUndo
                : _vm.Project.Tasks.FirstOrDefault();
            _vm.RebuildWbs(true);
            _vm.RefreshVisible();
        }

        public void Redo()
        {
            // The stored index is clamped to the current count, in case the list has since shrunk.
            var idx = Math.Min(_insertIndex, _vm.Project.Tasks.Count);
            foreach (var t in _tasks)
                _vm.Project.Tasks.Insert(idx++, t);
            foreach (var d in _deps)
                if (!_vm.Project.Dependencies.Contains(d))
                    _vm.Project.Dependencies.Add(d);
            _vm.SelectedTask = _tasks.Count > 0 ? _tasks[0] : null;
            _vm.RebuildWbs(true);
            _vm.RefreshVisible();
        }
    }

    /// <summary>
    /// Groups several commands into one history entry. Undo runs them newest to oldest, so later
    /// changes are unwound before the ones they were built on. Redo replays them in their original
    /// order.
    /// </summary>
    private sealed class CompositeCopyUndoCommand : IGanttUndoCommand
    {
        private readonly List<IGanttUndoCommand> _cmds;
        private readonly string _desc;

        public CompositeCopyUndoCommand(List<IGanttUndoCommand> cmds, string desc)
        {
            _cmds = cmds;
            _desc = desc;
        }

        public string Description => _desc;

        public void Undo()
        {
            for (int i = _cmds.Count - 1; i >= 0; i--)
                _cmds[i].Undo();
        }

        public void Redo()
        {
            foreach (var c in _cmds)
                c.Redo();
        }
    }

    /// <summary>
    /// Ends a bulk update when disposed. Later Dispose calls do nothing, so EndBulkUpdate runs at
    /// most once per scope.
    /// </summary>
    private sealed class BulkUpdateScope : IDisposable
    {
        private readonly TimeLinerVM _vm;
        private bool _disposed;
        public BulkUpdateScope(TimeLinerVM vm) => _vm = vm;
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _vm.EndBulkUpdate();
        }
    }

    private readonly record struct LagChange(TaskDependency Dep, int OldLag, int NewLag);

    /// <summary>
    /// Records a drag or resize that also rewrote link lags. Each direction restores the lags first
    /// and then the dates, and reselects the task.
    /// </summary>
    private sealed class DragLinkedTaskUndoCommand : IGanttUndoCommand
    {
        private readonly TimeLinerVM _vm;
        private readonly GanttTask _task;
        private readonly DateTime _oldStart, _oldFinish, _newStart, _newFinish;
        private readonly List<LagChange> _lags;
        private readonly bool _isResize;
        public DragLinkedTaskUndoCommand(TimeLinerVM vm, GanttTask task,
            DateTime oldStart, DateTime oldFinish, DateTime newStart, DateTime newFinish,
            List<LagChange> lags, bool isResize)
        {
            _vm = vm; _task = task;
            _oldStart = oldStart; _oldFinish = oldFinish;
            _newStart = newStart; _newFinish = newFinish;
            _lags = lags; _isResize = isResize;
        }
        public string Description => _isResize
            ? "Đổi thời lượng (kèm Lag): " + _task.Name
            : "Kéo di chuyển (kèm Lag): " + _task.Name;
        public void Undo()
        {
            foreach (var lc in _lags) lc.Dep.LagDays = lc.OldLag;
            SetTaskDatesSafe(_task, _oldStart, _oldFinish);
            _vm.SelectedTask = _task;
            _vm.RebuildWbs(true);
            _vm.RefreshVisible();
        }
        public void Redo()
        {
            foreach (var lc in _lags) lc.Dep.LagDays = lc.NewLag;
            SetTaskDatesSafe(_task, _newStart, _newFinish);
            _vm.SelectedTask = _task;
            _vm.RebuildWbs(true);
            _vm.RefreshVisible();
        }
    }

    // ---------- Ngữ cảnh lập lịch — build MỘT lần / thao tác ----------
    private sealed class ScheduleCtx
    {
        /// <summary>
        /// Rows in outline order; Level encodes nesting, and the helpers below depend on this
        /// ordering.
        /// </summary>
        public List<GanttTask> Tasks;
        public Dictionary<string, GanttTask> TaskById;
        public Dictionary<string, List<TaskDependency>> DepsBySucc;
        public Dictionary<string, int> IndexById;
        public int[] Parent;
        /// <summary>
        /// A row has children exactly when the next row is deeper. The last row, or a negative
        /// index, has none.
        /// </summary>
        public bool HasChildren(int i) =>
            i >= 0 && i + 1 < Tasks.Count && Tasks[i + 1].Level > Tasks[i].Level;
        /// <summary>
        /// Yields the contiguous rows after i that are deeper than row i, stopping at the first row
        /// at the same level or shallower. With levels [0, 1, 2, 1, 0], Descendants(0) yields rows
        /// 1 to 3.
        /// </summary>
        public IEnumerable<GanttTask> Descendants(int i)
        {
            if (i < 0) yield break;
            int lv = Tasks[i].Level;
            for (int k = i + 1; k < Tasks.Count && Tasks[k].Level > lv; k++)
                yield return Tasks[k];
        }
    }

    /// <summary>
    /// Undo removes the added task and selects the first task. Redo reinserts it at the stored
    /// index, clamped to the current count. No dependencies are touched.
    /// </summary>
    private sealed class AddTaskUndoCommand : IGanttUndoCommand
    {
        private readonly TimeLinerVM _vm;
        private readonly GanttTask _task;
        private readonly int _insertIndex;
        private readonly string _typeLabel;

        public AddTaskUndoCommand(TimeLinerVM vm, GanttTask task, int insertIndex, string typeLabel)
        {
            _vm = vm;
            _task = task;
            _insertIndex = insertIndex;
            _typeLabel = typeLabel;
        }

        public string Description => "Thêm " + _typeLabel + ": " + _task.Name;

        public void Undo()
        {
            _vm.Project.Tasks.Remove(_task);
            _vm.SelectedTask = _vm.Project.Tasks.FirstOrDefault();
            _vm.RebuildWbs(true);
            _vm.RefreshVisible();
        }

        public void Redo()
        {
            var idx = Math.Min(_insertIndex, _vm.Project.Tasks.Count);
            _vm.Project.Tasks.Insert(idx, _task);
            _vm.SelectedTask = _task;
            _vm.RebuildWbs(true);
            _vm.RefreshVisible();
        }
    }

    /// <summary>
    /// Undo reinserts the deleted task at its old index, clamped to the range 0 to Count. Redo
    /// removes it again. Only the task row is handled; dependency lists are not changed by this
    /// command.
    /// </summary>
    private sealed class DeleteTaskUndoCommand : IGanttUndoCommand
    {
        private readonly TimeLinerVM _vm;
        private readonly GanttTask _task;
        private readonly int _removedIndex;

        public DeleteTaskUndoCommand(TimeLinerVM vm, GanttTask task, int removedIndex)
        {
            _vm = vm;
            _task = task;
            _removedIndex = removedIndex;
        }

        public string Description => "Xóa " + TaskTypeLabel(_task.TaskType) + ": " + _task.Name;

        public void Undo()
        {
            var idx = Math.Min(_removedIndex, _vm.Project.Tasks.Count);
            if (idx < 0) idx = 0;
            _vm.Project.Tasks.Insert(idx, _task);
            _vm.SelectedTask = _task;
            _vm.RebuildWbs(true);
            _vm.RefreshVisible();
        }

        public void Redo()
        {
            _vm.Project.Tasks.Remove(_task);
            _vm.SelectedTask = _vm.Project.Tasks.FirstOrDefault();
            _vm.RebuildWbs(true);
            _vm.RefreshVisible();
        }
    }

    /// <summary>
    /// Sets Level directly. The outline numbering and parent/child structure come from RebuildWbs
    /// afterwards.
    /// </summary>
    private sealed class ChangeLevelUndoCommand : IGanttUndoCommand
    {
        private readonly TimeLinerVM _vm;
        private readonly GanttTask _task;
        private readonly int _oldLevel;
        private readonly int _newLevel;
        private readonly bool _isIndent;

        public ChangeLevelUndoCommand(TimeLinerVM vm, GanttTask task, int oldLevel, int newLevel, bool isIndent)
        {
            _vm = vm;
            _task = task;
            _oldLevel = oldLevel;
            _newLevel = newLevel;
            _isIndent = isIndent;
        }

        public string Description => _isIndent ? "Thụt vào: " + _task.Name : "Thụt ra: " + _task.Name;

        public void Undo()
        {
            _task.Level = _oldLevel;
            _vm.SelectedTask = _task;
            _vm.RebuildWbs(true);
            _vm.RefreshVisible();
        }

        public void Redo()
        {
            _task.Level = _newLevel;
            _vm.SelectedTask = _task;
            _vm.RebuildWbs(true);
            _vm.RefreshVisible();
        }
    }

    /// <summary>
    /// Moves the task from wherever it sits now to the stored index. When the task is missing or
    /// the index is out of range, it only reselects the task and refreshes.
    /// </summary>
    private sealed class MovePositionUndoCommand : IGanttUndoCommand
    {
        private readonly TimeLinerVM _vm;
        private readonly GanttTask _task;
        private readonly int _oldIndex;
        private readonly int _newIndex;
        private readonly bool _isMoveUp;

        public MovePositionUndoCommand(TimeLinerVM vm, GanttTask task, int oldIndex, int newIndex, bool isMoveUp)
        {
            _vm = vm;
            _task = task;
            _oldIndex = oldIndex;
            _newIndex = newIndex;
            _isMoveUp = isMoveUp;
        }

        public string Description => _isMoveUp ? "Di chuyển lên: " + _task.Name : "Di chuyển xuống: " + _task.Name;

        public void Undo()
        {
            var cur = _vm.Project.Tasks.IndexOf(_task);
            if (cur >= 0 && _oldIndex >= 0 && _oldIndex < _vm.Project.Tasks.Count)
                _vm.Project.Tasks.Move(cur, _oldIndex);
            _vm.SelectedTask = _task;
            _vm.RebuildWbs(true);
            _vm.RefreshVisible();
        }

        public void Redo()
        {
            var cur = _vm.Project.Tasks.IndexOf(_task);
            if (cur >= 0 && _newIndex >= 0 && _newIndex < _vm.Project.Tasks.Count)
                _vm.Project.Tasks.Move(cur, _newIndex);
            _vm.SelectedTask = _task;
            _vm.RebuildWbs(true);
            _vm.RefreshVisible();
        }
    }

    /// <summary>Undo cho LinkTasks — xóa dep khi undo, thêm lại khi redo.</summary>
    private sealed class LinkUndoCommand : IGanttUndoCommand
    {
        private readonly TimeLinerVM _vm;
        private readonly TaskDependency _dep;
        private readonly string _predName;
        private readonly string _succName;

        public LinkUndoCommand(TimeLinerVM vm, TaskDependency dep, string predName, string succName)
        {
            _vm = vm;
            _dep = dep;
            _predName = predName;
            _succName = succName;
        }

        public string Description => "Liên kết: " + _predName + " → " + _succName;

        public void Undo()
        {
            _vm.Project.Dependencies.Remove(_dep);
            _vm.RebuildWbs(true);
            _vm.RefreshVisible();
        }

        public void Redo()
        {
            // The Contains check keeps a redo after an external re-add from inserting the same
            // link twice.
            if (!_vm.Project.Dependencies.Contains(_dep))
                _vm.Project.Dependencies.Add(_dep);
            _vm.RebuildWbs(true);
            _vm.RefreshVisible();
        }
    }

    /// <summary>Undo cho UnlinkTasks — phục hồi các dep đã xóa.</summary>
    private sealed class UnlinkUndoCommand : IGanttUndoCommand
    {
        private readonly TimeLinerVM _vm;
        private readonly List<TaskDependency> _removed;
        private readonly string _taskName;

        public UnlinkUndoCommand(TimeLinerVM vm, List<TaskDependency> removed, string taskName)
        {
            _vm = vm;
            _removed = removed;
            _taskName = taskName;
        }

        public string Description => $"Hủy liên kết: {_taskName} ({_removed.Count})";

        public void Undo()
        {
            // Only links that are missing are re-added, so repeated undo does not duplicate them.
            foreach (var d in _removed)
                if (!_vm.Project.Dependencies.Contains(d))
                    _vm.Project.Dependencies.Add(d);
            _vm.RebuildWbs(true);
            _vm.RefreshVisible();
        }

        public void Redo()
        {
            foreach (var d in _removed)
                _vm.Project.Dependencies.Remove(d);
            _vm.RebuildWbs(true);
            _vm.RefreshVisible();
        }
    }

    /// <summary>
    /// Replays a field snapshot in either direction. ManualEditTaskId holds the task id only while
    /// RebuildWbs and RefreshVisible run, and is reset to an empty string afterwards.
    /// </summary>
    private sealed class EditTaskUndoCommand : IGanttUndoCommand
    {
        private readonly TimeLinerVM _vm;
        private readonly GanttTask _task;
        private readonly TaskFieldSnapshot _before;
        private readonly TaskFieldSnapshot _after;

        public EditTaskUndoCommand(TimeLinerVM vm, GanttTask task, TaskFieldSnapshot before, TaskFieldSnapshot after)
        {
            _vm = vm;
            _task = task;
            _before = before;
            _after = after;
        }

        public string Description => "Sửa: " + _task.Name;

        public void Undo()
        {
            _before.ApplyTo(_task, _vm.Project);
            _vm.ManualEditTaskId = _task.Id;
            _vm.SelectedTask = _task;
            _vm.RebuildWbs(true);
            _vm.RefreshVisible();
            _vm.ManualEditTaskId = "";
        }

        public void Redo()
        {
            _after.ApplyTo(_task, _vm.Project);
            _vm.ManualEditTaskId = _task.Id;
            _vm.SelectedTask = _task;
            _vm.RebuildWbs(true);
            _vm.RefreshVisible();
            _vm.ManualEditTaskId = "";
        }
    }
}
