using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Threading;
using GalvoFen.Models;
using GalvoFen.Services;

namespace GalvoFen.TimeLiner;

public partial class TimeLinerVM : ViewModels.BaseViewModel, IDisposable
{
    private void LinkSelected()
    {
        if (SelectedTask == null) return;
        int idx = Project.Tasks.IndexOf(SelectedTask);
        // The last row has no next row to link to.
        if (idx < 0 || idx >= Project.Tasks.Count - 1) return;
        var next = Project.Tasks[idx + 1];
        // An existing identical link is not added again, yet WBS and view are still refreshed.
        if (!Project.Dependencies.Any(d => d.PredecessorId == SelectedTask.Id && d.SuccessorId == next.Id))
        {
            if (IsFamilyLink(SelectedTask, next))
            {
                BTMessage.Show(
                    $"Không nối được: \"{next.Name}\" nằm trong nhóm \"{SelectedTask.Name}\". " +
                    "Nhóm tự tính ngày theo công tác con nên không nối nhóm với công tác con của nó.",
                    "Nối công tác", MessageButtons.OK, MessageInfo.Warning);
                return;
            }
            if (CreatesCycle(SelectedTask.Id, next.Id))
            {
                BTMessage.Show(
                    $"Không nối được: \"{next.Name}\" đang nằm trước \"{SelectedTask.Name}\", nối thêm sẽ tạo vòng lặp.",
                    "Nối công tác", MessageButtons.OK, MessageInfo.Warning);
                return;
            }
            // AddDep may return null; undo is pushed only for a link that was created.
            var dep = AddDep(SelectedTask.Id, next.Id, DependencyType.FinishToStart);
            if (dep != null)
                PushUndoCommand(new LinkUndoCommand(this, dep, SelectedTask.Name, next.Name));
        }
        RebuildWbs();
        RefreshVisible();
    }

    private void UnlinkSelected()
    {
        if (SelectedTask == null) return;
        var removed = Project.Dependencies
            .Where(d => d.PredecessorId == SelectedTask.Id || d.SuccessorId == SelectedTask.Id)
            .ToList();
        if (removed.Count == 0) return;
        // Every link in or out of the task is removed, and all of them go into one undo step.
        foreach (var d in removed) Project.Dependencies.Remove(d);
        PushUndoCommand(new UnlinkUndoCommand(this, removed, SelectedTask.Name));
        RebuildWbs();
        RefreshVisible();
    }

    public void RebuildWbs(bool triggerSave = true)
    {
        // Skipped while a bulk update is open; the caller must call this again once the depth
        // returns to zero.
        if (_bulkUpdateDepth > 0) return; // tối ưu cày số lượng công tác lớn
        int[] counters = new int[10];
        var sb = new StringBuilder(16); // dựng "1.2.3" (tránh Join ra chuỗi tạm mỗi công tác)
        foreach (var task in Project.Tasks)
        {
            // Levels are clamped to 0..9, so deeper rows share level-9 numbering. Example: levels
            // 0,1,1,0 give 1, 1.1, 1.2, 2.
            int lvl = Math.Clamp(task.Level, 0, 9);
            counters[lvl]++;
            // Deeper counters reset so a new parent restarts child numbering at 1.
            for (int i = lvl + 1; i <= 9; i++) counters[i] = 0;
            sb.Clear();
            for (int i = 0; i <= lvl; i++) { if (i > 0) sb.Append('.'); sb.Append(counters[i]); }
            string code = sb.ToString();
            // The code is written only when it changes, to avoid change notifications on every
            // row.
            if (task.WbsCode != code) task.WbsCode = code;
        }
        // Summaries are rolled up both before and after the constraints, because constraints can
        // move child dates.
        RecalcSummaries();
        ApplyAllConstraints();        // snet/snlt/fnet/fnlt là ràng buộc CỨNG
        RecalcSummaries();            // ngày công tác con vừa đổi → lăn lại cha
        SettleSummaryLinks();         // nối nhóm kéo cả nhóm (chỉ dịch chuyển, không kẹp)
        // Predecessor strings must follow the WBS renumbering, because they are built from WBS
        // codes.
        UpdatePredecessorStrings();

        // Tính lại timeline
        var leaf = Project.Tasks.Where(t => t.TaskType != TaskType.Summary).ToList();
        if (leaf.Any())
        {
            var minStart = leaf.Min(t => t.Start).Date;
            var maxFinish = leaf.Max(t => t.Finish).Date;
            // The project end sits seven days after the latest leaf finish; the start only moves
            // earlier, never later.
            var newEnd = maxFinish.AddDays(7);

            if (minStart < Project.ProjectStart)
                Project.ProjectStart = minStart;

            Project.ProjectEnd = newEnd;
        }
        else
        {
            // With no leaves, the end is set six months after the start.
            Project.ProjectEnd = Project.ProjectStart.AddMonths(6);
        }

        UpdateProjectSummary();

        if (_statusDate == DateTime.MinValue) _statusDate = DateTime.Today;
        if (ShowCriticalPath)
        {
            CalculateCriticalPath();
        }

        // Callers that save in another way pass false, so no second debounced save is queued.
        if(triggerSave) DebounceSave();
        NotifyHubGanttChanged();
        RecomputeEvm();       // PV/EV/CPI/SPI là hàm của lịch + % hoàn thành
        OnPropertyChanged(nameof(WorkCalendarInfo));
        RequestRedraw();       // 1 lần cho cả chuỗi dirty lồng nhau
    }

    /// <summary>True if writing to disk must be refused.</summary>
    private bool CheckSaveBlocked()
    {
        if (!_saveBlocked) return false;
        if (!_saveBlockedWarned)
        {
            // The warning is shown once; later blocked saves are refused without a dialog.
            _saveBlockedWarned = true;
            BTMessage.Show(
                "Tiến độ này không đọc được từ dự án (xem nhật ký lỗi), nên đang hiện RỖNG.\n\n" +
                "Để không ghi đè làm mất dữ liệu cũ, mọi thay đổi ở đây sẽ KHÔNG được lưu. " +
                "Hãy đóng tab rồi mở lại dự án; nếu vẫn lỗi, gửi file dự án và nhật ký lỗi cho bộ phận hỗ trợ.",
                "Tiến độ không lưu được",
                MessageButtons.OK, MessageInfo.Warning);
        }
        return true;
    }

    private void DebounceSave()
    {
        if (string.IsNullOrEmpty(DefinitionId)) return;
        if (CheckSaveBlocked()) return;
        // The repeat check follows the warning dialog, which can run while DefinitionId changes.
        if (string.IsNullOrEmpty(DefinitionId)) return;
        if (_saveDebounce == null)
        {
            _saveDebounce = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(500),
            };
            _saveDebounce.Tick += (_, _) =>
            {
                _saveDebounce.Stop();
                // The Id is read again when the timer fires, not when it was armed.
                if (!string.IsNullOrEmpty(DefinitionId))
                    TimeLinerService.Instance.SaveProject(DefinitionId, Project);
            };
        }
        // Restarting the timer pushes the save back 500 ms after every call, so quick edits give
        // one write.
        _saveDebounce.Stop();   // gõ dồn dập thì đẩy mốc ghi ra sau, tránh ghi giữa lúc gõ
        _saveDebounce.Start();
    }

    /// <summary>Ghi ngay nếu còn chờ (đóng tab / đóng dự án).</summary>
    public void FlushSave()
    {
        if (_disposed) return;
        // The pending timer is stopped first, so a flush is never followed by a second save of the
        // same data.
        _saveDebounce?.Stop();
        if (_saveBlocked) return;
        if (string.IsNullOrEmpty(DefinitionId)) return;
        TimeLinerService.Instance.SaveProject(DefinitionId, Project);
    }

    /// <summary>
    /// Thanh tóm tắt toàn dự án: nhận diện THEO GIAO DIỆN (mục không lồng ai) chứ
    /// không tin cờ TaskType cũ — file cũ có nhóm phẳng (level 0 chẳng ai lồng).
    /// </summary>
    private void UpdateProjectSummary()
    {
        var units = RollupUnits();
        if (units.Count == 0)
        {
            ProjectSummaryTask = null;
            return;
        }

        var start = units.Min(t => t.Start);
        var finish = units.Max(t => t.Finish);
        double pct = 0d;
        double wIn = 0d;
        double wOut = 0d;
        foreach (var t in units) AccumulatePercent(t, ref pct, ref wIn, ref wOut);
        // The percentage uses the same weighting helpers as group rollups, over the units only.
        double pct0 = RollupPercent(pct, wIn, wOut, units.Count);

        // The project bar is created once with Level -1 and reused; later calls only update its
        // name, calendar, dates and percent.
        ProjectSummaryTask ??= new GanttTask
        {
            TaskType = TaskType.Summary,
            Level = -1,
            BimColor = "#1565C0",
        };
        ProjectSummaryTask.Name = Project.Name;
        ProjectSummaryTask.Calendar = Project.Calendar; // ngày rolup phải theo đúng lịch dự án
        ProjectSummaryTask.SetDates(start, finish);
        ProjectSummaryTask.PercentComplete = pct0;
    }

    /// <summary>Công tác thực sự: là mục mà KHÔNG mục nào lồng bên trong
    /// (cờ TaskType không đáng tin trên file cũ — xem <see cref="UpdateProjectSummary"/>).</summary>
    private List<GanttTask> RollupUnits()
    {
        var tasks = Project.Tasks;
        var units = new List<GanttTask>(tasks.Count);
        for (int i = 0; i < tasks.Count; i++)
        {
            var t = tasks[i];
            // A summary row with no non-summary rows nested below counts as a unit itself, so flat
            // groups from old files still reach the project bar.
            if (t.TaskType != TaskType.Summary) { units.Add(t); continue; }
            bool nested = false;
            for (int j = i + 1; j < tasks.Count && tasks[j].Level > t.Level; j++)
                if (tasks[j].TaskType != TaskType.Summary) { nested = true; break; }
            if (!nested) units.Add(t); // nhóm phẳng trên file cũ = 1 nhóm, vẫn chạy
        }
        return units;
    }

    /// <summary>Tên tiến độ, lấy từ tên dự án Gantt.</summary>
    public string ScheduleName => Project.Name;

    /// <summary>Đổi tên tiến độ (ghi vào file để lần nạp sau ra đúng tên). Trả
    /// false khi trùng tên/rỗng hoặc không ghi được.</summary>
    public bool RenameSchedule(string newName)
    {
        newName = (newName ?? "").Trim();
        if (newName.Length == 0 || newName == Project.Name) return false;
        // A blocked schedule is not renamed, so its name stays as on disk.
        if (CheckSaveBlocked()) return false; // đừng đổi tên trên file vừa bị bỏ qua
        Project.Name = newName;
        if (ProjectSummaryTask is not null) ProjectSummaryTask.Name = newName;
        // The rename is sent to the service at once, and the debounced save writes the rest of the
        // data.
        if (!string.IsNullOrEmpty(DefinitionId))
            GalvoFen.Services.TimeLinerService.Instance.Rename(DefinitionId, newName);
        OnPropertyChanged(nameof(ScheduleName));
        DebounceSave(); // kèm data khác, tránh lần Save khác ghi file cũ
        return true;
    }

    /// <summary>
    /// Quan hệ CPM giữa công tác LÁ. Nối từ một nhóm (có con) được thay bằng nối
    /// từ các công tác lá của nhóm đó; nối tới chính nó thì bỏ qua.
    /// </summary>
    private List<TaskDependency> CpmLeafDeps(List<GanttTask> leaves)
    {
        var ctx = BuildScheduleCtx();
        var deps = new List<TaskDependency>();
        foreach (var task in leaves)
        {
            foreach (var dep in EffectiveDeps(task, ctx))
            {
                if (!ctx.TaskById.TryGetValue(dep.PredecessorId, out var predecessor)) continue;

                IEnumerable<GanttTask> preds;
                int predIdx;
                // A group with children is expanded into its leaf tasks; a summary without
                // children is used as it is.
                if (predecessor.TaskType == TaskType.Summary && ctx.IndexById.TryGetValue(predecessor.Id, out predIdx) && ctx.HasChildren(predIdx))
                {
                    var leafPreds = ctx.Descendants(predIdx)
                        .Where(t => t.TaskType != TaskType.Summary).ToList();
                    // Nhóm kéo con nó nằm CẢ NHÓM (SettleSummaryLinks dời nhóm nguyên khối),
                    // nên SS/SF chỉ neo theo công tác con SỚM NHẤT: neo theo con muộn
                    // sẽ buộc cả nhóm phải chờ con muộn đó. FF/FS giữ nguyên mọi con.
                    if ((dep.Type == DependencyType.StartToStart || dep.Type == DependencyType.StartToFinish)
                        && leafPreds.Count > 0)
                    {
                        // Example: leaves start on days 3, 3 and 8; an SS link keeps only the two
                        // starting on day 3.
                        var minS = leafPreds.Min(c => c.Start);
                        leafPreds = leafPreds.Where(c => c.Start == minS).ToList();
                    }
                    preds = leafPreds;
                }
                else
                {
                    preds = new[] { predecessor };
                }

                foreach (var pred in preds)
                {
                    // Expanding a group can yield the successor itself; that self-link is dropped.
                    if (pred.Id == task.Id) continue;
                    deps.Add(new TaskDependency
                    {
                        PredecessorId = pred.Id, SuccessorId = task.Id,
                        Type = dep.Type, LagDays = dep.LagDays, LagElapsed = dep.LagElapsed,
                    });
                }
            }
        }
        return deps;
    }

    public void CalculateCriticalPath()
    {
        // Critical path ignores summary bars: only leaves are scheduled here,
        // and leaving them in would flag every task.
        var tasks = Project.Tasks.Where(t =>
            t.TaskType != TaskType.Summary).ToList();
        if (tasks.Count == 0) return;

        var byId = new Dictionary<string, GanttTask>(tasks.Count);
        foreach (var t in tasks) byId[t.Id] = t;
        var predsByTask = new Dictionary<string, List<TaskDependency>>();
        var succsByTask = new Dictionary<string, List<TaskDependency>>();
        foreach (var d in CpmLeafDeps(tasks))
        {
            if (!predsByTask.TryGetValue(d.SuccessorId, out var plist))
                predsByTask[d.SuccessorId] = plist = new List<TaskDependency>();
            plist.Add(d);
            if (!succsByTask.TryGetValue(d.PredecessorId, out var slist))
                succsByTask[d.PredecessorId] = slist = new List<TaskDependency>();
            slist.Add(d);
        }
        var cal = Project.Calendar;

        // Baseline EF/EL = the dates as currently scheduled.
        foreach (var t in tasks)
        {
            t.EarlyStart = t.Start;
            t.EarlyFinish = t.Finish;
        }

        // Forward pass: EarlyStart = latest start allowed by the incoming
        // links (never earlier than the scheduled start), EF from it.
        var visited = new HashSet<string>();
        // Forward visits predecessors first through recursion; the visited set stops repeat work
        // and ends recursion on a cycle without an error.
        void Forward(GanttTask task)
        {
            if (!visited.Add(task.Id)) return;
            if (predsByTask.TryGetValue(task.Id, out var ds))
            {
                foreach (var d in ds)
                    if (byId.TryGetValue(d.PredecessorId, out var p)) Forward(p);
                int dur = task.Duration;
                // The scheduled start is the floor: links can only push EarlyStart later, never
                // earlier.
                var es = task.Start;
                foreach (var d in ds)
                {
                    if (!byId.TryGetValue(d.PredecessorId, out var p)) continue;
                    var cand = ScheduleMath.EarliestStart(cal, d, p.EarlyStart, p.EarlyFinish, dur, task.IsMilestone);
                    if (cand > es) es = cand;
                }
                task.EarlyStart = es;
                // Non-milestones count at least one work day, so a zero duration still takes a
                // day.
                task.EarlyFinish = task.IsMilestone ? es : cal.FinishFrom(es, Math.Max(1, dur));
            }
        }
        foreach (var t in tasks) Forward(t);

        var projectFinish = tasks.Max(t => t.EarlyFinish);

        // Backward pass: LF = earliest finish allowed by the outgoing links,
        // starting from the project finish.
        var revVisited = new HashSet<string>();
        void Backward(GanttTask task)
        {
            if (!revVisited.Add(task.Id)) return;
            if (succsByTask.TryGetValue(task.Id, out var ds))
            {
                foreach (var d in ds)
                    if (byId.TryGetValue(d.SuccessorId, out var s)) Backward(s);
                int dur = task.Duration;
                // LateFinish was seeded with the project finish before this pass; that is the
                // default for tasks with no successors.
                var lf = task.LateFinish;  // sink mặc định = kết thúc dự án
                foreach (var d in ds)
                {
                    if (!byId.TryGetValue(d.SuccessorId, out var s)) continue;
                    var cand = ScheduleMath.LatestFinish(cal, d, s.LateStart, s.LateFinish, dur, task.IsMilestone);
                    if (cand < lf) lf = cand;
                }
                task.LateFinish = lf;
                task.LateStart = task.IsMilestone ? lf : cal.StartFrom(lf, Math.Max(1, dur));
            }
        }
        // The seed must run before Backward, which reads successors' LateStart and LateFinish.
        foreach (var t in tasks)
        {
            if (t.IsMilestone)
            {
                t.LateFinish = projectFinish;
                t.LateStart = projectFinish;
            }
            else
            {
                // Milestones take the raw project finish; other tasks snap it onto the calendar
                // first.
                t.LateFinish = cal.SnapFinish(projectFinish);
                t.LateStart = cal.StartFrom(t.LateFinish, Math.Max(1, t.Duration));
            }
        }
        foreach (var t in tasks) Backward(t);

        // Float and critical path are a PAIR: a task with no slack is critical.
        foreach (var t in tasks)
        {
            // Zero or negative total float means the task is critical.
            var crit = t.TotalFloat <= 0;
            if (t.IsCritical != crit) t.IsCritical = crit;
        }

        // Nhóm critical khi công tác con của nó critical (mọi tầng), kể cả lồng.
        var allTasks = Project.Tasks;
        for (int i = 0; i < allTasks.Count; i++)
        {
            var t = allTasks[i];
            if (t.TaskType != TaskType.Summary) continue;
            bool anyCrit = false;
            // Descendants are the following rows with a deeper Level; only leaves decide, so a
            // nested group counts through its own leaves.
            for (int j = i + 1; j < allTasks.Count && allTasks[j].Level > t.Level; j++)
                if (allTasks[j].TaskType != TaskType.Summary && allTasks[j].IsCritical)
                {
                    anyCrit = true;
                    break;
                }
            if (t.IsCritical != anyCrit) t.IsCritical = anyCrit;
        }
    }

    /// <summary>Refresh each task's <c>"3SS+2, 1.2FF"</c> display
    /// string from the dependency graph. WBS codes of both endpoints come from
    /// <c>task.WbsCode</c>, which must therefore be current: this runs
    /// after <see cref="RebuildWbs"/> assigns codes.</summary>
    public void UpdatePredecessorStrings()
    {
        var wbsById = new Dictionary<string, string>(Project.Tasks.Count);
        foreach (var t in Project.Tasks) wbsById[t.Id] = t.WbsCode;
        var depsBySucc = BuildDepsBySuccessorDict();
        foreach (var task in Project.Tasks)
        {
            string display = "";
            if (depsBySucc.TryGetValue(task.Id, out var deps) && deps.Count > 0)
                display = string.Join(", ", deps.Select(d =>
                    (wbsById.TryGetValue(d.PredecessorId, out var w) ? w : "?") +
                    d.TypeStr + d.LagStr));
            // The property is written only when the text changes; unknown predecessors show as
            // "?".
            if (task.PredecessorStr != display) task.PredecessorStr = display;
        }
    }

    /// <summary>
    /// Parse predecessor strings like <c>"2FS, 3SS+2, 1.2FF-1, 4FS+7nl"</c> into
    /// <see cref="TaskDependency"/> records. Each entry is validated for format,
    /// existence, the self-link, links into the task's own group and duplicates;
    /// anything rejected is reported back through <paramref name="errors"/>
    /// instead of silently disappearing. An entry that would close a cycle
    /// (checked against the graph expanded through groups) is dropped and
    /// reported, not stored.
    /// </summary>
    public List<TaskDependency> ParsePredecessors(GanttTask task, string input, out List<string> errors)
    {
        errors = new List<string>();
        var result = new List<TaskDependency>();
        if (task == null || string.IsNullOrWhiteSpace(input)) return result;

        // Dựng đồ thị kề đã mở rộng qua nhóm 1 lần cho cả lượt nhập.
        var ctx = BuildScheduleCtx();
        var outgoing = BuildExpandedOutgoing(ctx, task.Id);
        foreach (var raw in input.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var trimmed = raw.Trim();
            if (trimmed.Length == 0) continue;
            var m = PredEntryRegex.Match(trimmed);
            if (!m.Success)
            {
                errors.Add($"'{trimmed}': không đúng dạng (vd 2FS, 3SS+2, 1.2FF-1, 4FS+7nl)");
                continue;
            }
            var pWbs = m.Groups["wbs"].Value;
            var pred = Project.Tasks.FirstOrDefault(t => t.WbsCode == pWbs);
            if (pred == null) { errors.Add($"'{trimmed}': không có công tác WBS {pWbs}"); continue; }
            if (pred.Id == task.Id) { errors.Add($"'{trimmed}': công tác không thể đi sau chính nó"); continue; }
            if (IsFamilyLink(pred, task)) { errors.Add($"'{trimmed}': không nối nhóm với công tác nằm trong chính nhóm đó"); continue; }
            // Only one entry per predecessor is accepted per input; the later duplicate is
            // reported, the first one is kept.
            if (result.Any(d => d.PredecessorId == pred.Id)) { errors.Add($"'{trimmed}': trùng công tác trước {pWbs}"); continue; }

            int lag = 0;
            bool elapsed = false;
            if (m.Groups["unit"].Success)
            {
                var u = m.Groups["unit"].Value.ToUpperInvariant().Replace(" ", "");
                // The unit is upper-cased with spaces removed, so both accented and unaccented
                // spellings count as elapsed (calendar-day) lags.
                elapsed = u == "NL" || u.StartsWith("ED") || u == "NGÀYLỊCH" || u == "NGAYLICH";
            }
            if (m.Groups["lag"].Success)
            {
                // A lag above 36500 is rejected; the sign is applied afterwards, so the same bound
                // holds for negative lags.
                if (!int.TryParse(m.Groups["lag"].Value, out lag) || lag > 36500) // ~100 năm, giống ô bảng Lag
                {
                    errors.Add($"'{trimmed}': số ngày trễ không hợp lệ");
                    continue;
                }
                if (m.Groups["sign"].Value == "-") lag = -lag;
            }

            // The cycle check runs last, after format, existence and lag checks, against the
            // adjacency graph expanded through groups, built once for the whole input.
            if (CreatesCycleWithGroups(pred, task, ctx, outgoing))
            {
                errors.Add($"'{trimmed}': tạo vòng lặp (công tác {pWbs} đang nằm sau công tác này)");
                continue;
            }
            result.Add(new TaskDependency
            {
                PredecessorId = pred.Id,
                SuccessorId = task.Id,
                Type = TaskDependency.ParseType((m.Groups["type"].Success ? m.Groups["type"].Value : "FS").ToUpperInvariant()),
                LagDays = lag, // có thể âm (gối đầu), không bị ép thành số dương.
                LagElapsed = elapsed,
            });
        }
        return result;
    }

    /// <summary>True nếu đi theo đồ thị kề <paramref name="outgoing"/> từ
    /// <paramref name="fromId"/> tới được <paramref name="targetId"/>.</summary>
    private static bool Reaches(string fromId, string targetId,
        Dictionary<string, List<string>> outgoing)
    {
        // A node reaches itself, so a link from a task to itself counts as a cycle.
        if (fromId == targetId) return true;
        var visited = new HashSet<string>(StringComparer.Ordinal) { fromId };
        var stack = new Stack<string>();
        stack.Push(fromId);
        while (stack.Count > 0)
        {
            var cur = stack.Pop();
            if (outgoing.TryGetValue(cur, out var next))
                foreach (var s in next)
                {
                    if (s == targetId) return true;
                    if (visited.Add(s)) stack.Push(s);
                }
        }
        return false;
    }

    /// <summary>
    /// Replace <paramref name="task"/>'s predecessor list with the entries parsed
    /// from a predecessor string, then refresh the display strings. Entries that
    /// are rejected (bad format, unknown WBS, self-link, duplicate, cycle) are
    /// left out and returned; with <paramref name="warn"/> they are shown to the user.
    /// </summary>
    public List<string> SetPredecessorsFromString(GanttTask task, string input,
        bool rebuild = true, bool warn = true) // i586: paste gọi 1 lần
    {
        var t = task;
        var parsed = ParsePredecessors(t, input, out var errors);
        // ToList trước: không xoá trong lúc đang duyệt Project.Dependencies.
        foreach (var old in Project.Dependencies.Where(d => d.SuccessorId == t.Id).ToList())
            Project.Dependencies.Remove(old);
        foreach (var d in parsed) Project.Dependencies.Add(d);
        UpdatePredecessorStrings();
        if (warn && errors.Count > 0)
            BTMessage.Show(
                $"Công tác trước của \"{t.Name}\": {errors.Count} mục bị bỏ qua:\n- " +
                string.Join("\n- ", errors.Take(10)) + (errors.Count > 10 ? "\n- ..." : ""),
                "Công tác trước",
                MessageButtons.OK, MessageInfo.Warning);
        if (rebuild) { RebuildWbs(); RefreshVisible(); }
        return errors;
    }

    /// <summary>
    /// Keeps a manual Start-date edit as written, by converting the difference
    /// between the start the binding predecessors allow and the date the user
    /// just typed onto the task's dependency lags (work days, or calendar days
    /// for elapsed lags). A task with no predecessors gets its inherited links
    /// materialized instead.
    /// </summary>
    public void KeepManualStartByLag(GanttTask task)
    {
        if (task == null) return;
        var deps = Project.Dependencies.Where(d => d.SuccessorId == task.Id).ToList();
        if (deps.Count == 0) { MaterializeInheritedLinks(task); return; } // sửa ngày MỐC của hàng thuộc lá: chốt thành lịch ĐANG thấy
        var byId = BuildTaskByIdDict();
        var cal = Project.Calendar;
        int dur = task.Duration;

        // A direct family link (child ← its own group) is deliberately excluded
        // from the binding rule.
        DateTime? earliest = null;
        foreach (var d in deps)
        {
            if (!byId.TryGetValue(d.PredecessorId, out var pred)) continue;
            // A link from the task's own group is skipped here, so it never decides the binding
            // start.
            if (IsFamilyLink(pred, task)) continue;
            var cand = ScheduleMath.EarliestStart(cal, d, pred.Start, pred.Finish, dur, task.IsMilestone);
            if (!earliest.HasValue || cand > earliest.Value) earliest = cand;
        }
        // Nothing to do when only family links exist or the typed start already equals the binding
        // start.
        if (!earliest.HasValue || task.Start == earliest.Value) return;

        int startGap = cal.WorkDaysBetween(earliest.Value, task.Start);
        // finishGap counts calendar days and is applied to elapsed lags; startGap counts work days
        // and goes to every other lag. Each lag is shifted by the gap, so the binding link lands
        // on the typed date. Example: earliest Friday, typed Monday, no weekend work: startGap 1,
        // finishGap 3.
        int finishGap = (task.Start.Date - earliest.Value.Date).Days;
        if (startGap == 0 && finishGap == 0) return;
        // Every incoming link shifts by the same gap, not just the binding one, so the relative
        // slack of non-binding links is kept.
        foreach (var d in deps) d.LagDays += d.LagElapsed ? finishGap : startGap;
    }
}
