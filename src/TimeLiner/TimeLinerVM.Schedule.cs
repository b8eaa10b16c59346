using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using GalvoFen.Anim4D;
using GalvoFen.Commands;
using GalvoFen.Models;
using GalvoFen.Services;

namespace GalvoFen.TimeLiner;

/// <summary>
/// Scheduling context (index, links, outline parents), effective links, summary rollup, the 4D
/// lifecycle fill, baselines and schedule backups.
/// </summary>
public partial class TimeLinerVM
{
    /// <summary>One snapshot of the outline and links for a scheduling pass.</summary>
    private ScheduleCtx BuildScheduleCtx()
    {
        var tasks = Project.Tasks.ToList();
        var parent = new int[tasks.Count];
        // The outline parent is the nearest row above with a lower level; roots get -1.
        var stack = new List<int>();
        for (int i = 0; i < tasks.Count; i++)
        {
            while (stack.Count > 0 && tasks[stack[^1]].Level >= tasks[i].Level) stack.RemoveAt(stack.Count - 1);
            parent[i] = stack.Count > 0 ? stack[^1] : -1;
            stack.Add(i);
        }
        return new ScheduleCtx
        {
            Tasks = tasks,
            TaskById = BuildTaskByIdDict(),
            DepsBySucc = BuildDepsBySuccessorDict(),
            IndexById = BuildIndexByIdDict(),
            Parent = parent,
        };
    }

    /// <summary>The task's own incoming links; links between a group and its own members are left out.</summary>
    private List<TaskDependency> OwnDeps(GanttTask task, ScheduleCtx ctx)
    {
        if (task == null || !ctx.DepsBySucc.TryGetValue(task.Id, out var deps)) return new List<TaskDependency>();
        return deps.Where(d => ctx.TaskById.TryGetValue(d.PredecessorId, out var p)
                               && !IsFamilyLink(p, task, ctx.IndexById)).ToList();
    }

    /// <summary>The links of the nearest outline ancestor that has links of its own.</summary>
    private List<TaskDependency> InheritedDeps(GanttTask task, ScheduleCtx ctx)
    {
        if (task == null || !ctx.IndexById.TryGetValue(task.Id, out int i)) return new List<TaskDependency>();
        // OwnDeps leaves out links from inside the ancestor's block, so a member never waits on itself.
        for (int p = ctx.Parent[i]; p >= 0; p = ctx.Parent[p])
        {
            var own = OwnDeps(ctx.Tasks[p], ctx);
            if (own.Count > 0) return own;
        }
        return new List<TaskDependency>();
    }

    /// <summary>The links that drive the task: its own, else the nearest ancestor's.</summary>
    private List<TaskDependency> EffectiveDeps(GanttTask task, ScheduleCtx ctx)
    {
        var own = OwnDeps(task, ctx);
        return own.Count > 0 ? own : InheritedDeps(task, ctx);
    }

    /// <summary>Derives one summary's span and percent from its leaf descendants.</summary>
    private void RollupSummaryAt(int index, ScheduleCtx ctx)
    {
        var summary = ctx.Tasks[index];
        if (summary.TaskType != TaskType.Summary || summary.Id == ManualEditTaskId) return;
        DateTime min = DateTime.MaxValue, max = DateTime.MinValue;
        double sumPctDur = 0, sumDur = 0, sumPct = 0;
        int cnt = 0;
        foreach (var t in ctx.Descendants(index))
        {
            if (t.TaskType == TaskType.Summary) continue;
            if (t.Start < min) min = t.Start;
            if (t.Finish > max) max = t.Finish;
            AccumulatePercent(t, ref sumPctDur, ref sumDur, ref sumPct);
            cnt++;
        }
        if (cnt == 0) return;
        if (summary.Start != min || summary.Finish != max) summary.SetDates(min, max);
        double pct = RollupPercent(sumPctDur, sumDur, sumPct, cnt);
        if (Math.Abs(summary.PercentComplete - pct) > 1e-9) summary.PercentComplete = pct;
    }

    /// <summary>
    /// Fills the 4D state at the sim date from each element's lifecycle spans and the appearance
    /// profile of each span's task type: hidden elements go to FutureIds, the others are shown
    /// (ActiveIds while a span is under way, else CompletedIds, also when a later span is still
    /// before its phase and its look keeps the element); coloured ones go to the active (during),
    /// completed (after) or tinted (before) lists.
    /// </summary>
    private void Fill4dStateByLifecycle(Bim4dState state, AppearanceProfileSet profiles, HashSet<string>? hiddenTaskIds)
    {
        var index = GetLifecycle(out var tasks);
        var cal = Project.Calendar;
        var t = _simDate;
        foreach (var (id, spans) in index.Elements)
        {
            bool hide = false, during = false, after = true;
            Bim4dElementColor? color = null;
            foreach (var sp in spans)
            {
                if (hiddenTaskIds != null && sp.Tasks.Any(i => hiddenTaskIds.Contains(tasks[i].Id))) { hide = true; break; }
                Sim4DPhase phase;
                float rel = 0f;
                if (t < sp.Start) { phase = Sim4DPhase.Before; after = false; }
                else if (t > sp.Finish) { phase = Sim4DPhase.After; rel = 1f; }
                else { phase = Sim4DPhase.During; during = true; after = false; rel = (float)Math.Clamp(cal.Fraction(sp.Start, sp.Finish, t), 0d, 1d); }
                // The task shaping the span at this moment: the latest one already started, else the first.
                var focus = sp.Tasks.Select(i => tasks[i]).Where(x => x.Start <= t).OrderBy(x => x.Start).LastOrDefault()
                            ?? tasks[sp.Tasks[0]];
                var look = profiles.For(sp.Type).Get(phase);
                if (look.Look == Sim4DLook.Hide) { hide = true; break; }
                if (look.Look == Sim4DLook.Color && color == null)
                {
                    var (r, g, b) = look.ResolveColor(focus);
                    color = new Bim4dElementColor
                    {
                        Id = id, WbsCode = focus.WbsCode ?? "", R = r, G = g, B = b,
                        A = (float)look.OpacityAt(rel), TaskName = focus.Name ?? "", Percent = rel * 100f,
                    };
                }
            }
            if (hide) { state.FutureIds.Add(id); continue; }
            if (during) state.ActiveIds.Add(id);
            else state.CompletedIds.Add(id);
            if (color == null) continue;
            if (during) state.ActiveElements.Add(color);
            else if (after) state.CompletedElements.Add(color);
            else state.TintedElements.Add(color);
        }
    }

    /// <summary>Replaces the schedule with the built-in sample (after a confirm and a backup when tasks exist).</summary>
    private void LoadSampleFromButton()
    {
        if (Project.Tasks.Count > 0)
        {
            if (BTMessage.Show("Thay tiến độ hiện tại bằng dự án mẫu? Bản hiện tại được lưu thành bản sao, khôi phục bằng nút Restore.",
                    "Dự án mẫu", MessageButtons.YesNo, MessageInfo.Question) != MessageResult.Yes)
                return;
            BackupCurrentSchedule("Trước dự án mẫu");
        }
        LoadSampleProject();
        ResetUndoRedoStacks();
        ManualEditTaskId = "";
        RebuildWbs(true);
        RefreshVisible();
        RefreshBaselineState();
    }

    /// <summary>Calendar summary shown in the toolbar, e.g. "T2–T6 · 08:00–17:00 · 3 ngày lễ".</summary>
    public string WorkCalendarInfo
    {
        get
        {
            var c = Project.Calendar;
            string days = c.WorkSunday ? "T2–CN" : c.WorkSaturday ? "T2–T7" : "T2–T6";
            string info = string.Create(CultureInfo.InvariantCulture, $"{days} · {c.ShiftStart:hh\\:mm}–{c.ShiftEnd:hh\\:mm}");
            return c.Holidays.Count > 0 ? $"{info} · {c.Holidays.Count} ngày lễ" : info;
        }
    }

    // ── Baseline & schedule backup ──

    /// <summary>Stores the current dates and costs as the baseline of every task.</summary>
    public RelayCommand SetBaselineCommand => _setBaselineCommand ??= new RelayCommand(SetBaseline, () => Project.Tasks.Count > 0);

    /// <summary>Puts back the schedule saved before the last replace.</summary>
    public RelayCommand RestoreScheduleBackupCommand => _restoreScheduleBackupCommand ??=
        new RelayCommand(RestoreScheduleBackup, () => HasScheduleBackup);

    public bool HasScheduleBackup => _hasScheduleBackup ??= !string.IsNullOrEmpty(DefinitionId)
                                                            && ScheduleBackupStore.Load(DefinitionId, false) != null;

    public bool HasBaseline => Project.Tasks.Any(t => t.HasBaseline);

    private void SetBaseline()
    {
        if (HasBaseline && BTMessage.Show("Ghi đè đường cơ sở (baseline) hiện có bằng tiến độ hiện tại?",
                "Baseline", MessageButtons.YesNo, MessageInfo.Question) != MessageResult.Yes)
            return;
        foreach (var t in Project.Tasks)
        {
            t.BaselineStart = t.Start;
            t.BaselineFinish = t.Finish;
            t.BaselineCost = t.TotalCost;
        }
        Project.BaselineDirty = true;
        DebounceSave();
        RefreshBaselineState();
        RecomputeEvm();
        RequestRedraw();
    }

    /// <summary>Re-reads whether a baseline and a backup exist and refreshes the buttons.</summary>
    public void RefreshBaselineState()
    {
        _hasScheduleBackup = null;
        OnPropertyChanged(nameof(HasScheduleBackup));
        OnPropertyChanged(nameof(HasBaseline));
        _restoreScheduleBackupCommand?.RaiseCanExecuteChanged();
        _setBaselineCommand?.RaiseCanExecuteChanged();
    }

    /// <summary>Saves the schedule and its attach links as the backup of this definition.</summary>
    public bool BackupCurrentSchedule(string label)
    {
        if (string.IsNullOrEmpty(DefinitionId)) return false;
        try
        {
            var links = TaskAttachLinkStore.Load(DefinitionId).Values.ToList();
            bool ok = ScheduleBackupStore.Save(new ScheduleBackup
            {
                TimeLinerId = DefinitionId,
                Label = label ?? "",
                CreatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                ProjectJson = TimeLinerService.SerializeForBackup(Project),
                AttachLinksJson = JsonSerializer.Serialize(links),
                TaskCount = Project.Tasks.Count,
            });
            RefreshBaselineState();
            return ok;
        }
        catch (Exception) { return false; }
    }

    private void RestoreScheduleBackup()
    {
        var b = string.IsNullOrEmpty(DefinitionId) ? null : ScheduleBackupStore.Load(DefinitionId);
        if (b == null) { RefreshBaselineState(); return; }
        if (BTMessage.Show($"Khôi phục bản sao \"{b.Label}\" ({b.CreatedAt}, {b.TaskCount} công tác)? Tiến độ hiện tại sẽ bị thay.",
                "Khôi phục tiến độ", MessageButtons.YesNo, MessageInfo.Question) != MessageResult.Yes)
            return;
        using (BeginBulkUpdate())
        {
            if (!TimeLinerService.TryApplyBackup(b.ProjectJson, Project))
            {
                BTMessage.Show("Bản sao không đọc được.", "Khôi phục tiến độ", MessageButtons.OK, MessageInfo.Warning);
                return;
            }
            try
            {
                var links = string.IsNullOrWhiteSpace(b.AttachLinksJson) ? null
                    : JsonSerializer.Deserialize<List<TaskAttachLink>>(b.AttachLinksJson);
                foreach (var l in links ?? new List<TaskAttachLink>()) TaskAttachLinkStore.Upsert(l);
            }
            catch (Exception) { /* liên kết đính kèm hỏng: giữ tiến độ đã khôi phục */ }
        }
        ScheduleBackupStore.Delete(DefinitionId);
        ResetUndoRedoStacks();
        ManualEditTaskId = "";
        RebuildWbs(true);
        RefreshVisible();
        RefreshBaselineState();
    }

    /// <summary>Estimate items linked to any task (each counted once).</summary>
    public int CountEstimateItemsLinkedToTasks() =>
        Project.Tasks.SelectMany(t => t.LinkedEstimateItemIds ?? new List<string>()).Distinct().Count();
}

/// <summary>4D simulation options shared by every schedule view.</summary>
public static class Sim4DOptions
{
    /// <summary>Hide elements linked to no task while simulating.</summary>
    public static bool HideUnattached { get; set; }
}

/// <summary>The models loaded in the viewer, sent with a 4D state so it is applied model by model.</summary>
public static class Sim4DModels
{
    public static List<object> Payload() =>
        PsetsDataService.Instance.GetLoadedModels().Select(m => (object)new { id = m.ModelId, name = m.DisplayName }).ToList();
}
