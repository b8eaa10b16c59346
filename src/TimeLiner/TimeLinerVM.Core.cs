using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using GalvoFen.ViewModels;
using GalvoFen.Models;
using GalvoFen.Commands;
using GalvoFen.Anim4D;

namespace GalvoFen.TimeLiner
{
    public partial class TimeLinerVM : BaseViewModel, IDisposable
    {
        // ════════ Dependency-link constraint resolver (forward propagation) ════════
        /// <summary>
        /// Propagate successor constraints forward through the dependency graph (predecessor → successor), vs. <see cref="EnforceLinkedSchedule"/> which
        /// applies constraints only from edited milestones/tasks. Both terminate at the solution every task start/finish satisfies with its
        /// predecessors; forward propagation computes that directly, without ending at a one-day residual iteration.
        /// Propagates only to the successor and decoupled from the WBS outline (Summary/hammock tasks get rollups, not constraints). Cyclic links are skipped naturally (at most one pass per task).
        /// Updates single dates only, without writing undo or touching wbsId.
        /// </summary>
        public void ApplyAllConstraints()
        {
            var ctx = BuildScheduleCtx();
            var visited = new HashSet<string>();

            // Resolve a predecessor's dates BEFORE ApplyConstraintsToTask reads them (label-set pattern).
            // A Summary (hammock) is NOT propagated by iterating its outline descendants anymore — that trusted
            // the outline range and was session-dependent. Instead an incoming link is resolved through the
            // hammock's MEMBERS (the real Solid children): each member is propagated (which recurses into nested
            // hammocks by the same rule) and the hammock's span is then rolled up from the members, so a hammock
            // whose stored outline range didn't refresh now still yields downstream successors the correct start.
            void ProcessTask(GanttTask task)
            {
                // A task reached through several successors or hammocks is resolved once per call;
                // this is also what stops a dependency cycle from recursing forever.
                if (!visited.Add(task.Id)) return; // already applied this loop
                if (ctx.IndexById.TryGetValue(task.Id, out int p) && task.TaskType == TaskType.Summary && ctx.HasChildren(p))
                {
                    // The descendant list is copied first because processing members changes their
                    // dates; every member is resolved before the hammock's span is rolled up from
                    // them.
                    foreach (var d in ctx.Descendants(p).ToList())
                        ProcessTask(d);
                    // The rollup runs only after all members are resolved, so a successor of this
                    // hammock reads its final span rather than a partial one.
                    RollupSummaryAt(p, ctx); // parent derives from children: fixed point, not recursion
                    return;
                }
                // Propagate on the EFFECTIVE links (the task's own, else the nearest ancestor's) — inherited links
                // now apply to members too, so link+propagation mirror the draw arrow.
                foreach (var d in EffectiveDeps(task, ctx))
                    if (ctx.TaskById.TryGetValue(d.PredecessorId, out var pt)) ProcessTask(pt);
                // Runs after every predecessor above has been resolved, so the constraint reads
                // settled predecessor dates; if a cycle cut recursion short, it reads whatever
                // those dates are at this moment.
                ApplyConstraintsToTask(task, ctx);
            }

            // Every task is a root, so tasks with no links and tasks only reachable through cycles
            // are still visited exactly once.
            foreach (var task in ctx.Tasks)
                ProcessTask(task);
        }

        /// <summary>
        /// Set the successor's Start from its predecessors (criticality rules: FS=pred.Finish, SS=pred.Start, FF=pred.Finish−D, SF=pred.Start−D, minus lag).
        /// X-axis order: take the latest constraint date (Navisworks-style). Duration is kept (preserve manual Duration edits and Permit Gap).
        /// Summary = hammock (range auto-derived from children, not a direct constraint target).
        /// </summary>
        private void ApplyConstraintsToTask(GanttTask task, ScheduleCtx ctx)
        {
            // The task under manual edit keeps the user's dates; constraints must not pull it back
            // while it is being dragged.
            if (!string.IsNullOrEmpty(ManualEditTaskId) && task.Id == ManualEditTaskId) return;
            // A summary with children gets its range from the rollup, so it is never a constraint
            // target, even when it has links of its own.
            if (ctx.IndexById.TryGetValue(task.Id, out int p) && task.TaskType == TaskType.Summary && ctx.HasChildren(p)) return;
            var preds = EffectiveDeps(task, ctx); // effective links (inherited-aware), mirroring the draw arrow
            // A task without effective links keeps its dates unchanged.
            if (preds.Count == 0) return;

            var cal = Project.Calendar;
            int dur = task.Duration;                 // Instant/kind-aware duration
            // Timepoint lane (mirrors ApplyLinkedSchedule): zero-width, strict successor-half endpoints, one snap,
            // never forced onto the 17:00 DayEnd boundary.
            var tpLane = task.IsMilestone || (task.TaskType == TaskType.Summary && dur <= 0);

            // Successor start is the maximum over all predecessor constraints; for example FS to a
            // task finishing day 10 and SS to one starting day 12 gives day 12.
            DateTime? latest = null;
            foreach (var d in preds)
            {
                // A link whose predecessor no longer exists is ignored rather than treated as an
                // error.
                if (!ctx.TaskById.TryGetValue(d.PredecessorId, out var pred)) continue;
                // Single calendar-aware transform (pred dates treated as naive wall-clock): FS→pred.Finish,
                // SS→pred.Start, FF→Finish−D, SF→Start−D, −lag, snapped to a valid work moment.
                DateTime es = ScheduleMath.EarliestStart(
                    cal, d, pred.Start, pred.Finish, dur, tpLane);
                if (latest == null || es > latest.Value) latest = es;
            }
            // Reached when every link pointed at a missing predecessor.
            if (latest == null) return;

            // A milestone only has Start set, so the setter is left to derive Finish.
            if (task.IsMilestone) { task.Start = latest.Value; return; } // SetDates → the task's Finish too
            // A timepoint lane stays zero-width: start and finish are the same moment.
            if (tpLane) { task.SetDates(latest.Value, latest.Value); return; }
            // Duration is at least one work day, so a zero-duration non-milestone still gets a
            // visible bar.
            task.SetDates(latest.Value, cal.FinishFrom(latest.Value, Math.Max(1, dur)));
        }

        /// <summary>
        /// Settle links whose predecessor is a summary: propagate the link constraints, roll the summaries up from
        /// their members and repeat until a pass moves nothing, so a summary predecessor that is resolved a pass late
        /// leaves no residual.
        /// </summary>
        private void SettleSummaryLinks()
        {
            var tasks = Project.Tasks;
            // With no tasks or no links there is nothing to settle.
            if (tasks.Count == 0 || Project.Dependencies.Count == 0) return;
            var summaryIds = new HashSet<string>(tasks.Where(t => t.TaskType == TaskType.Summary).Select(t => t.Id), StringComparer.Ordinal);
            // The loop is only needed when some link has a summary as predecessor; otherwise one
            // constraint pass elsewhere is enough.
            if (summaryIds.Count == 0 || !Project.Dependencies.Any(d => summaryIds.Contains(d.PredecessorId))) return;

            // Termination: derive each summary from its children, then push the leaf constraints once. Iterate the
            // readthrough to a fixed point (re-rollup + re-derive until a pass moves nothing) rather than a fixed 2:
            // a calc-driven summary chained off another calc span (e.g. 제품설치공사 ← 타일공사 ← 양중장비(tp)) leaves a
            // one-link residual after the double pass, which then settles the gantt-start arrow a frame late (and
            // strands the bar on a prior topology in the static report). Bounded so a propagate-cycle can't spin.
            for (int _pass = 0; _pass < 8; _pass++)
            {
                // Snapshot by index is valid because neither constraints nor rollup adds, removes
                // or reorders tasks.
                var before = new (DateTime, DateTime)[tasks.Count];      // Value tuples avoid one Tuple alloc per task per pass.
                for (int i = 0; i < tasks.Count; i++) before[i] = (tasks[i].Start, tasks[i].Finish);
                // Constraints are applied first and summaries rolled up afterwards, so the next
                // pass sees summary spans refreshed by this pass's leaf moves.
                ApplyAllConstraints();
                RecalcSummaries();
                bool moved = false;
                // The scan stops at the first changed task; any change means another pass.
                for (int i = 0; i < tasks.Count && !moved; i++)
                    if (tasks[i].Start != before[i].Item1 || tasks[i].Finish != before[i].Item2) moved = true;
                // A pass that moved nothing is the fixed point; otherwise at most 8 passes run, so
                // a link cycle cannot loop forever.
                if (!moved) break;
            }
        }

        // ════════ Hot-path helper: O(1) index / deps dictionaries ════════
        private Dictionary<string, int> BuildIndexByIdDict()
        {
            var dict = new Dictionary<string, int>(Project.Tasks.Count);
            // For duplicate Ids the last index wins.
            for (int i = 0; i < Project.Tasks.Count; i++) dict[Project.Tasks[i].Id] = i;
            return dict;
        }

        /// <summary>
        /// True when <paramref name="t"/> is an ordered member of the summary/task-group <paramref name="group"/> (immediately following,
        /// with deeper outline level, until the outline returns to the group level or above). Such a link is a task-group ↔ member relation
        /// and must not be persisted. Precise outline-containment based (instead of start/finish date range, where sibling on-site·off-site groups'
        /// ranges intersect and falsely delete the cross-sibling (on-site↔off-site) link).
        /// </summary>
        private bool IsInsideGroup(GanttTask t, GanttTask group, Dictionary<string, int>? indexById = null)
        {
            if (t == null || group == null || group.TaskType != TaskType.Summary) return false;
            int gi, ti;
            if (indexById != null) { if (!indexById.TryGetValue(group.Id, out gi) || !indexById.TryGetValue(t.Id, out ti)) return false; }
            else { gi = Project.Tasks.IndexOf(group); ti = Project.Tasks.IndexOf(t); if (gi < 0 || ti < 0) return false; }
            // A member always follows its group in outline order.
            if (ti <= gi) return false;
            // Any row at or above the group level between the two ends the group's range, so a
            // later sibling subtree is not treated as inside.
            for (int k = gi + 1; k <= ti; k++) { if (Project.Tasks[k].Level <= group.Level) return false; }
            return true;
        }
        private bool IsFamilyLink(GanttTask a, GanttTask b, Dictionary<string, int>? indexById = null)
        {
            // Containment is checked both ways because either end of a link can be the group.
            return IsInsideGroup(a, b, indexById) || IsInsideGroup(b, a, indexById);
        }

        private Dictionary<string, GanttTask> BuildTaskByIdDict()
        {
            var dict = new Dictionary<string, GanttTask>(Project.Tasks.Count);
            // For duplicate Ids the last task wins.
            foreach (var t in Project.Tasks) dict[t.Id] = t;
            return dict;
        }

        private Dictionary<string, List<TaskDependency>> BuildDepsBySuccessorDict()
        {
            var dict = new Dictionary<string, List<TaskDependency>>();
            foreach (var d in Project.Dependencies)
            {
                // Lists are created on first use, so a task with no incoming links has no key at
                // all.
                if (!dict.TryGetValue(d.SuccessorId, out var list))
                    dict[d.SuccessorId] = list = new List<TaskDependency>();
                list.Add(d);
            }
            return dict;
        }

        private Dictionary<string, List<TaskDependency>> BuildDepsByPredecessorDict()
        {
            var dict = new Dictionary<string, List<TaskDependency>>();
            foreach (var d in Project.Dependencies)
            {
                // Lists are created on first use, so a task with no outgoing links has no key.
                if (!dict.TryGetValue(d.PredecessorId, out var list))
                    dict[d.PredecessorId] = list = new List<TaskDependency>();
                list.Add(d);
            }
            return dict;
        }

        // ════════════ Weighted-average rollup helpers (shared by RecalcSummaries / RollupSummaryAt / RecalcEvm) ════════════
        // %complete is duration-weighted: Σ(%·dur)/Σdur.
        //   The unweighted (direct) average makes a 500-day and a 2-day task contribute the same — bears no relation to the physical progress.
        // Milestones are duration 0 → effectively excluded from weighting; fall back to direct (unweighted) average when the range's total duration is 0.
        private static void AccumulatePercent(GanttTask t, ref double sumPctDur, ref double sumDur, ref double sumPct)
        {
            // Milestones and negative durations weigh zero; for example 50% over 10 days and 100%
            // over 30 days gives (500+3000)/40 = 87.5%.
            double w = t.IsMilestone ? 0 : Math.Max(0, t.Duration);
            sumPctDur += t.PercentComplete * w;
            sumDur += w;
            sumPct += t.PercentComplete;
        }
        private static double RollupPercent(double sumPctDur, double sumDur, double sumPct, int count)
        {
            // The result is clamped to 0..100 so out-of-range inputs cannot push a summary past
            // full.
            if (sumDur > 0) return Math.Clamp(sumPctDur / sumDur, 0, 100);
            // For example two milestones at 0% and 100% give 50%; an empty range gives 0.
            return count > 0 ? Math.Clamp(sumPct / count, 0, 100) : 0; // When range total work=0 (all milestones): direct average
        }

        // ════════════ Summary start/end auto-derivation (up to project root) ════════════
        private void RecalcSummaries()
        {
            // Guard MSPDI idempotency: the task currently being manually edited must not have its dates overwritten by the parent's recalc.
            //   Even manually-resize the child's end date → SetDates → this method re-propagates upward → parent Finish changes → readback drift.
            //   Exclude the edited task and its ancestor summary chain from recalculation.
            HashSet<string> skipIds = new HashSet<string>();
            if (!string.IsNullOrEmpty(ManualEditTaskId))
            {
                var edited = Project.Tasks.FirstOrDefault(t => t.Id == ManualEditTaskId);
                // Only a summary under manual edit protects its ancestor chain; an edited leaf
                // task leaves all summaries to recalculate.
                if (edited != null && edited.TaskType == TaskType.Summary)
                {
                    skipIds.Add(edited.Id);
                    int ei = Project.Tasks.IndexOf(edited);
                    int parentLevel = edited.Level;
                    // Walking upward, each row with a lower level than the last one found is the
                    // next ancestor, up to level 0.
                    for (int j = ei - 1; j >= 0 && parentLevel > 0; j--)
                    {
                        var anc = Project.Tasks[j];
                        if (anc.Level < parentLevel)
                        {
                            if (anc.TaskType == TaskType.Summary) skipIds.Add(anc.Id);
                            parentLevel = anc.Level;
                        }
                    }
                }
            }

            // Running bottom-up means nested summaries are done before their parents, although
            // each parent reads leaves directly and does not depend on that.
            for (int i = Project.Tasks.Count - 1; i >= 0; i--)
            {
                var summary = Project.Tasks[i];
                if (summary.TaskType != TaskType.Summary) continue;
                if (skipIds.Contains(summary.Id)) continue;

                // Iterate the dense MSPDI/ICalendar WBS range: [i+1, next sibling) contains both direct children and
                // all descendants. Using outline range avoids incorrect grouping by WbsParentKey.
                DateTime min = DateTime.MaxValue, max = DateTime.MinValue;
                double sumPctDur = 0, sumDur = 0, sumPct = 0;
                int cnt = 0;
                for (int j = i + 1; j < Project.Tasks.Count; j++)
                {
                    var t = Project.Tasks[j];
                    // The outline range ends at the first row at or above the summary's level.
                    if (t.Level <= summary.Level) break; // Outside range reached (sibling or upper level)

                    if (t.TaskType != TaskType.Summary) // Exclude child summaries (their rollup leaves already compute; including them double counts)
                    {
                        if (t.Start < min) min = t.Start;
                        if (t.Finish > max) max = t.Finish;
                        AccumulatePercent(t, ref sumPctDur, ref sumDur, ref sumPct);
                        cnt++;
                    }
                }
                // A summary with no leaf descendants keeps its stored dates and percent.
                if (cnt > 0)
                {
                    // Dates are written only when they change, to avoid change notifications and
                    // redraws.
                    if (summary.Start != min || summary.Finish != max) summary.SetDates(min, max);
                    // Attribute the %complete from the same single pass (avoid a second O(N×M) scan of RollupPercentComplete) + only reflect on actual change.
                    double pct = RollupPercent(sumPctDur, sumDur, sumPct, cnt);
                    // The tolerance keeps floating-point noise from raising change notifications.
                    if (Math.Abs(summary.PercentComplete - pct) > 1e-9) summary.PercentComplete = pct;
                }
            }
        }

        public void RefreshVisible()
        {
            // OutlineStructure-based dense range traversal (O(1) check per row).
            //   - Outside active range (descendants of a collapsed summary) → Skip row and its descendants.
            //   - Enter outline scope when summary encountered → apply IsExpanded.
            //   Remove GetDescendants per-summary O(N*M) → O(N) single pass.
            // Incremental reconciliation into the existing ObservableCollection (instead of Clear+add-back).
            // Clear() notifies WPF of Reset → DataGrid regenerates all rows + full GanttOverlay.Draw.
            //   Patch a few rows (remove+insert) per toggle to keep incremental notifications.
            var newVisible = new List<GanttTask>(Project.Tasks.Count + 1);
            // Summary-task row at the very top (dashed bar only / no arrow), range = overall project.
            if (ProjectSummaryTask != null) newVisible.Add(ProjectSummaryTask);
            // -1 means no collapsed scope is open; otherwise it holds the level of the collapsed
            // summary whose rows are hidden.
            int collapsedLevel = -1;
            foreach (var t in Project.Tasks)
            {
                // A row at or above the collapsed level ends the hidden scope and is shown itself.
                bool active = collapsedLevel < 0 || t.Level <= collapsedLevel;
                if (t.Level <= collapsedLevel) collapsedLevel = -1;
                if (active)
                {
                    newVisible.Add(t);
                    // A collapsed summary is shown but opens a scope that hides its deeper rows.
                    if (t.IsSummary && !t.IsExpanded)
                        collapsedLevel = t.Level;
                }
            }
            SyncVisibleList(_visibleTasks, newVisible);
            RequestRedraw();
        }

        public void ToggleExpand(GanttTask task)
        {
            task.IsExpanded = !task.IsExpanded;
            RefreshVisible();
        }

        private void ZoomFit()
        {
            if (!Project.Tasks.Any()) return;
            // Pixel-accurate fit across BOTH panels, other-date tips and a wheel-zoom–aligned target are resolved by the
            // host (GanttPanelController.ZoomFit + the window's composite canvas); this only triggers it.
            ZoomFitRequested?.Invoke();
        }

        public event Action? ZoomFitRequested;
        /// <summary>"Go to today" requested — the host scrolls the wide canvas so the Today line sits a
        /// quarter of the viewport from the left (TimeLinerUC handles it; avoids a VM→View type reference).</summary>
        public event Action? ScrollToTodayRequested;
        private void ScrollToToday() => ScrollToTodayRequested?.Invoke();

        private void SimTimer_Tick(object? sender, EventArgs e)
        {
            // Presentation-scoped hold (another facet's step / the isolated panel's baked replay): the clock takes
            // no turn, and a freshly loaded insert's baked visuals get its first paint — no synth flash.
            var anim = AnimShowcaseController.Instance;
            // While held, the simulation date does not advance at all.
            if (anim.IsHolding(this)) return;

            // Each tick advances 0.05 × speed days; for example speed 20 moves one day per tick.
            var targetDate = SimDate + System.TimeSpan.FromDays(_simSpeed * 0.05);
            if (targetDate > Project.ProjectEnd) targetDate = Project.ProjectEnd;
            // Insert-video markers in (SimDate, targetDate]: stop exactly at the first one, hand over to the real
            // footage for as long as it holds the banner, then resume (queued / deduped on the controller).
            var next = anim.FindNext(this, SimDate, targetDate, _simFirstTick);
            _simFirstTick = false;
            // At a marker the date is not advanced this tick; the controller takes over and the
            // clock resumes later.
            if (next != null) { anim.Begin(this, next); return; }
            SimDate += System.TimeSpan.FromDays(_simSpeed * 0.05);
            // The end is clamped to ProjectEnd and playback stops there.
            if (SimDate >= Project.ProjectEnd)
            {
                SimDate = Project.ProjectEnd;
                IsSimPlaying = false;
            }
            // Scene inserts (Scale/Match/Loop) and build effects follow the same clock.
            AnimationService.Instance.OnSimClock(SimDate, _simSpeed, IsSimPlaying, vm: this);
        }

        // ════════ Apply per-task appearance by lifecycle + animation director ════════
        /// <summary>
        /// 4D frame push, throttled to one push per 80ms (≈12.5Hz). A frame that arrives within 80ms of the last
        /// push schedules one trailing send of the *latest* state (via `_trail4d`) instead of being dropped — so the
        /// 4D view is never left frozen at a stale time. Nothing is pushed while the simulation is being reset.
        /// </summary>
        private void Compute4dState()
        {
            if (_isResetting) return;
            long now = Environment.TickCount64;
            // Throttling applies only after the first push.
            if (_lastSent4D != DateTime.MinValue)
            {
                // For example a frame 30ms after the last push waits 50ms as a trailing send.
                long wait = 80 - (now - _last4dTick);
                if (wait > 0) { ScheduleTrailing4D(wait); return; }
            }
            // A push now makes any pending trailing send unnecessary.
            _trail4d?.Stop();
            _last4dTick = now;
            _lastSent4D = DateTime.Now;
            var state = new Bim4dState { SimDate = _simDate };
            var profiles = AppearanceProfileService.Current;
            var hiddenTaskIds = AnimShowcaseController.Instance.HiddenTaskIds(this, _simDate);
            Fill4dStateByLifecycle(state, profiles, hiddenTaskIds);
            Sim4dUpdated?.Invoke(state);
        }

        private static float Lerp(float a, float b, float t) => a + (b - a) * t;

        /// <summary>"#RRGGBB" → normalized RGB; anything else falls back to the default blue.</summary>
        private static (float R, float G, float B) ParseHexColor(string? hex, string fallback = "#2196F3")
        {
            hex = string.IsNullOrWhiteSpace(hex) ? fallback : hex.Trim();
            // Values without a leading # use the fallback instead.
            if (!hex.StartsWith("#")) hex = fallback;
            try
            {
                hex = hex.TrimStart('#');
                // Only 6 digits are accepted; other lengths and bad hex digits fall through to the
                // fixed default colour.
                if (hex.Length == 6)
                {
                    float r = Convert.ToInt32(hex.Substring(0, 2), 16) / 255f;
                    float g = Convert.ToInt32(hex.Substring(2, 2), 16) / 255f;
                    float b = Convert.ToInt32(hex.Substring(4, 2), 16) / 255f;
                    return (r, g, b);
                }
            }
            catch { }
            // This is the default blue, 0x21/0x96/0xF3 over 255.
            return (0.13f, 0.59f, 0.95f);
        }

        private void ResetSim()
        {
            _trail4d?.Stop();
            IsSimPlaying = false;
            // The flag is set around the date reset so Compute4dState pushes nothing while
            // SimReset listeners clear their state.
            _isResetting = true;
            SimReset?.Invoke();
            SimDate = Project.ProjectStart;
            _isResetting = false;
            AnimationService.Instance.OnSimClock(_simDate, _simSpeed, false, vm: this);
        }

        private void OpenAutoSchedule()
        {
            var modelTree = TimeLinerUC_Bridge.LastModelTree;
            AutoTaskWIN.ShowAndGenerate(this, modelTree);
        }

        // ════════ Date ↔ pixel mapping ════════
        public double DateToX(DateTime date) => (date - Project.ProjectStart).TotalDays * DayWidth;

        public DateTime XToDate(double x) => Project.ProjectStart.AddDays(x / DayWidth);

        /// <summary>
        /// The day column plus the calendar's fraction of that day, so times inside a day land
        /// within its cell.
        /// </summary>
        public double TimeToX(DateTime t) => DateToX(t.Date) + Project.Calendar.DayCellFraction(t) * DayWidth;

        /// <summary>
        /// Width is at least 100 pixels plus right padding, even for an empty or inverted project
        /// range.
        /// </summary>
        public double FullProjectWidth => Math.Max((Project.ProjectEnd - Project.ProjectStart).TotalDays * DayWidth, 100) + GANTT_RIGHT_PAD;

        public double TotalWidth => FullProjectWidth;

        private void RequestRedraw() => RedrawRequested?.Invoke();

        public void TriggerRedraw() => RedrawRequested?.Invoke();

        public void NotifyEvmSummaryChanged() => RecomputeEvm();

        private void CommandManager_RequerySuggested()
        {
            DeleteTaskCommand.RaiseCanExecuteChanged();
            IndentTaskCommand.RaiseCanExecuteChanged();
            OutdentTaskCommand.RaiseCanExecuteChanged();
            MoveUpCommand.RaiseCanExecuteChanged();
            MoveDownCommand.RaiseCanExecuteChanged();
            PlaySimCommand.RaiseCanExecuteChanged();
            PauseSimCommand.RaiseCanExecuteChanged();
        }

        public void Dispose()
        {
            if (_disposed) return;
            // A pending debounced save is written out before the timers go.
            if (_saveDebounce?.IsEnabled == true) FlushSave();
            _disposed = true;
            _trail4d?.Stop();
            _simTimer?.Stop();
            _simTimer.Tick -= SimTimer_Tick;
            _saveDebounce?.Stop();
            _saveDebounce = null;
            // The registry entry is removed only if it still points at this instance, so a newer
            // instance with the same definition stays registered.
            if (!string.IsNullOrEmpty(DefinitionId) && _liveInstances.TryGetValue(DefinitionId, out var live) && ReferenceEquals(live, this))
                _liveInstances.Remove(DefinitionId);
        }

        // ════════ Pixel-delta move / resize ════════
        public void MoveTaskByDelta(GanttTask task, double deltaX)
        {
            // Deltas round to whole days; under half a day does nothing.
            int days = (int)Math.Round(deltaX / DayWidth);
            if (days == 0) return;
            task.Start = task.Start.AddDays(days);
            RecalcSummaries();
            RequestRedraw();
        }

        public void ResizeTaskByDelta(GanttTask task, double deltaX)
        {
            int days = (int)Math.Round(deltaX / DayWidth);
            if (days == 0) return;
            var newFinish = task.Finish.AddDays(days);
            // A resize that would put Finish at or before Start is ignored.
            if (newFinish <= task.Start) return;
            task.Finish = newFinish;
            RecalcSummaries();
            RequestRedraw();
        }

        public void CommitDrag()
        {
            RebuildWbs(true);
            RefreshVisible();
        }

        // ════════ Bulk update scope (rebuild once when the outermost scope ends) ════════
        public IDisposable BeginBulkUpdate()
        {
            _bulkUpdateDepth++;
            return new BulkUpdateScope(this);
        }

        private void EndBulkUpdate()
        {
            _bulkUpdateDepth--;
            // Only the outermost scope rebuilds, so nested bulk updates cost one rebuild.
            if (_bulkUpdateDepth == 0)
            {
                RebuildWbs(true);
                RefreshVisible();
            }
        }

        public bool GanttColorByStatus
        {
            get => _ganttColorByStatus;
            set
            {
                if (SetProperty(ref _ganttColorByStatus, value, nameof(GanttColorByStatus)))
                    RequestRedraw();
            }
        }

        /// <summary>Status date (date part); today when none is set.</summary>
        public DateTime EffectiveStatusDate => _statusDate == DateTime.MinValue ? DateTime.Today : _statusDate.Date;

        public DateTime EffectiveStatusTime => Project.Calendar.AsOf(EffectiveStatusDate);

        // ════════ Bar drag (preview → commit / cancel) ════════
        public bool IsBarDragging => _barDragTask != null;
        public GanttTask? BarDragTask => _barDragTask;
        public DateTime BarDragOrigStart => _barDragOrigStart;
        public DateTime BarDragOrigFinish => _barDragOrigFinish;
        public bool BarDragIsResize => _barDragIsResize;
        public int BarDragDays => _barDragDays;
        public int BarDragLagDays => _barDragLagDays;

        public bool CanDragTask(GanttTask? t)
        {
            // Summaries, negative levels and tasks not in the project cannot be dragged, and only
            // one drag runs at a time.
            return t != null && !t.IsSummary && t.Level >= 0 && !IsBarDragging && Project.Tasks.Contains(t);
        }

        public bool HasPredecessors(GanttTask t)
        {
            foreach (var d in Project.Dependencies)
                if (d.SuccessorId == t.Id) return true;
            return false;
        }

        public bool BeginBarDrag(GanttTask task, bool isResize)
        {
            if (!CanDragTask(task)) return false;
            if (isResize && task.IsMilestone) isResize = false; // a milestone has no finish edge to resize
            _barDragTask = task;
            _barDragOrigStart = task.Start;
            _barDragOrigFinish = task.Finish;
            _barDragIsResize = isResize;
            _barDragDays = 0;
            _barDragLagDays = 0;
            // Duration is held at least one so a moved bar keeps a width.
            _barDragOrigDuration = Math.Max(1, task.Duration);
            // The previous manual-edit id is saved and restored when the drag ends.
            _barDragSavedManualId = ManualEditTaskId ?? "";
            return true;
        }

        public void PreviewBarDrag(int dayDelta)
        {
            var task = _barDragTask;
            if (task == null) return;
            // The same day delta as last preview causes no recalculation.
            if (dayDelta == _barDragDays) return;
            _barDragDays = dayDelta;
            var cal = Project.Calendar;

            // Shift by whole days and land on a work day in the drag direction.
            DateTime DragDay(DateTime orig)
            {
                var day = orig.Date.AddDays(dayDelta);
                // Moving left snaps to the previous work day and moving right to the next, so the
                // bar does not jump against the drag.
                return dayDelta < 0 ? cal.PrevWorkDay(day) : cal.NextWorkDay(day);
            }

            DateTime start, finish;
            if (_barDragIsResize)
            {
                start = _barDragOrigStart;
                finish = cal.EndOfDay(DragDay(_barDragOrigFinish));
                var minFinish = cal.EndOfDay(start.Date);
                // A resize cannot end before the end of the start day.
                if (finish < minFinish) finish = minFinish;
            }
            else if (task.IsMilestone)
            {
                // A milestone keeps its original time of day before snapping.
                start = cal.SnapPoint(DragDay(_barDragOrigStart) + _barDragOrigStart.TimeOfDay);
                finish = start;
            }
            else
            {
                start = cal.StartOfDay(DragDay(_barDragOrigStart));
                finish = cal.FinishFrom(start, _barDragOrigDuration);
            }
            task.SetDates(start, finish);
            _barDragLagDays = _barDragIsResize
                ? cal.WorkDaysBetween(_barDragOrigFinish, task.Finish)
                : cal.WorkDaysBetween(_barDragOrigStart, task.Start);

            // The dragged task is marked as manually edited so rollup and constraints do not
            // overwrite it; the id is cleared even if they throw.
            ManualEditTaskId = task.Id;
            try
            {
                RecalcSummaries();
                ApplyAllConstraints();
            }
            finally
            {
                ManualEditTaskId = "";
            }
            // A second rollup after the guard is lifted lets summaries reflect the constrained
            // successors.
            RecalcSummaries();
            UpdateProjectSummary();

            // Grow the project end so the dragged chain stays on the canvas (a week of headroom).
            var lastFinish = DateTime.MinValue;
            foreach (var t in Project.Tasks)
                if (!t.IsSummary && t.Finish > lastFinish) lastFinish = t.Finish;
            if (lastFinish != DateTime.MinValue)
            {
                // The end only grows, to the last leaf finish plus 7 days; it never shrinks during
                // drag.
                var end = lastFinish.Date.AddDays(7);
                if (end > Project.ProjectEnd) Project.ProjectEnd = end;
            }
            RequestRedraw();
        }

        public void CommitBarDrag()
        {
            var task = _barDragTask;
            if (task == null) return;
            bool isResize = _barDragIsResize;
            var origStart = _barDragOrigStart;
            var origFinish = _barDragOrigFinish;
            // Drag state is cleared first so ManualEditTaskId is back to its saved value before
            // rebuilding.
            EndBarDragState();

            // An unchanged drag still resets the dates and rebuilds without recording undo.
            if (task.Start == origStart && task.Finish == origFinish)
            {
                task.SetDates(origStart, origFinish);
                RebuildWbs(false);
                return;
            }

            if (!isResize && !HasPredecessors(task))
            {
                var draggedStart = task.Start;
                var draggedFinish = task.Finish;
                // Dates are put back briefly so the undo snapshot holds the pre-drag state.
                task.SetDates(origStart, origFinish);
                var before = CaptureTaskSnapshot(task);
                task.SetDates(draggedStart, draggedFinish);
                // A moved task with no own links may turn inherited links into its own; if so,
                // this path records undo and ends.
                if (MaterializeInheritedLinks(task))
                {
                    var savedManualId = ManualEditTaskId;
                    ManualEditTaskId = task.Id;
                    try
                    {
                        RebuildWbs(true);
                    }
                    finally
                    {
                        ManualEditTaskId = savedManualId;
                    }
                    RefreshVisible();
                    CommitTaskEditUndo(task, before);
                    return;
                }
            }

            // The drag is kept as lag on the incoming links (a resize only on the finish-driven ones).
            var cal = Project.Calendar;
            int workDelta = isResize ? cal.WorkDaysBetween(origFinish, task.Finish) : cal.WorkDaysBetween(origStart, task.Start);
            int elapsedDelta = isResize ? (task.Finish.Date - origFinish.Date).Days : (task.Start.Date - origStart.Date).Days;
            var lagChanges = new List<LagChange>();
            foreach (var d in Project.Dependencies)
            {
                if (d.SuccessorId != task.Id) continue;
                // A move changes lag on every incoming link; a resize only on FF and SF, which
                // constrain the finish.
                if (!isResize || d.Type == DependencyType.FinishToFinish || d.Type == DependencyType.StartToFinish)
                {
                    int oldLag = d.LagDays;
                    // Elapsed lags take calendar days and work lags take work days; for example a
                    // move from Friday to Monday is 3 elapsed but 1 work day.
                    d.LagDays = oldLag + (d.LagElapsed ? elapsedDelta : workDelta);
                    if (d.LagDays != oldLag) lagChanges.Add(new LagChange(d, oldLag, d.LagDays));
                }
            }
            var committedStart = task.Start;
            var committedFinish = task.Finish;
            RebuildWbs(true);
            if (lagChanges.Count > 0)
            {
                // Lag changes get an undo that restores both dates and lags; without them a plain
                // drag undo is used.
                PushUndoCommand(new DragLinkedTaskUndoCommand(this, task, origStart, origFinish, committedStart, committedFinish, lagChanges, isResize));
                return;
            }
            PushDragUndo(task, origStart, origFinish, isResize);
        }

        public void CancelBarDrag()
        {
            var task = _barDragTask;
            if (task == null) return;
            var origStart = _barDragOrigStart;
            var origFinish = _barDragOrigFinish;
            // An unmoved cancel needs only a redraw; a moved one restores dates and rebuilds.
            bool moved = _barDragDays != 0;
            EndBarDragState();
            if (!moved)
            {
                RequestRedraw();
                return;
            }
            task.SetDates(origStart, origFinish);
            RebuildWbs(false);
        }

        private void EndBarDragState()
        {
            _barDragTask = null;
            _barDragDays = 0;
            _barDragLagDays = 0;
            ManualEditTaskId = _barDragSavedManualId;
            _barDragSavedManualId = "";
        }

        private static void SetTaskDatesSafe(GanttTask t, DateTime start, DateTime finish)
        {
            t.SetDates(start, finish);
        }

        /// <summary>Reconcile <paramref name="current"/> to <paramref name="target"/> with as few collection notifications as possible.</summary>
        private static void SyncVisibleList(ObservableCollection<GanttTask> current, List<GanttTask> target)
        {
            // Same length and same rows in order means no notification at all.
            if (current.Count == target.Count)
            {
                bool same = true;
                for (int i = 0; i < target.Count; i++)
                {
                    if (!ReferenceEquals(current[i], target[i])) { same = false; break; }
                }
                if (same) return;
            }

            var targetSet = new HashSet<GanttTask>(target);
            int removedCount = 0;
            for (int i = 0; i < current.Count; i++)
                if (!targetSet.Contains(current[i])) removedCount++;

            // Mostly replaced: one Reset is cheaper than many single notifications.
            if (removedCount > 64 && removedCount * 2 > current.Count)
            {
                current.Clear();
                foreach (var t in target) current.Add(t);
                return;
            }

            // Removal runs backwards so indices still to be visited stay valid.
            for (int i = current.Count - 1; i >= 0; i--)
                if (!targetSet.Contains(current[i])) current.RemoveAt(i);

            var present = new HashSet<GanttTask>(current);
            // After this loop the first target.Count rows match the target, moved where possible
            // rather than removed and reinserted.
            for (int i = 0; i < target.Count; i++)
            {
                var t = target[i];
                if (i < current.Count && ReferenceEquals(current[i], t)) continue;
                if (present.Contains(t))
                {
                    int from = -1;
                    for (int k = i + 1; k < current.Count; k++)
                    {
                        if (ReferenceEquals(current[k], t)) { from = k; break; }
                    }
                    if (from >= 0)
                    {
                        current.Move(from, i);
                        continue;
                    }
                }
                current.Insert(i, t);
                present.Add(t);
            }

            // Any rows left past the target length are dropped.
            while (current.Count > target.Count)
                current.RemoveAt(current.Count - 1);
        }

        /// <summary>Only leaf tasks linked to model elements take part in the 4D lifecycle.</summary>
        private static bool LifeUsable(GanttTask t)
        {
            return t.TaskType != TaskType.Summary && t.LinkedIfcIds != null && t.LinkedIfcIds.Count > 0;
        }

        private long LifeSignature()
        {
            // Signature includes stage/kind and identity+date signature per task (replaced via MSPDI merge → new instance + revised dates).
            // Before, a same-day weekly re-push could preserve the index by keeping only LinkedIfcIds signature.
            var hc = new System.HashCode();
            foreach (var t in Project.Tasks)
            {
                if (!LifeUsable(t)) continue;
                hc.Add(t.Id);
                hc.Add(t.Start.Ticks);
                hc.Add(t.Finish.Ticks);
                hc.Add((int)t.Sim4DType);
                hc.Add(t.LinkedIfcIds!.Count);
                foreach (var id in t.LinkedIfcIds!) hc.Add(id);
            }
            // The task count in the high bits separates signatures of projects with different
            // numbers of unusable tasks.
            return hc.ToHashCode() ^ ((long)Project.Tasks.Count << 32);
        }

        /// <summary>Filter + parse + index the schedule. Returns both the source tasks and the index
        /// (to prevent mapping skew). Rebuild only on first call and when <see cref="LifeSignature"/> differs.</summary>
        internal ElementLifecycleIndex GetLifecycle(out System.Collections.Generic.IReadOnlyList<GanttTask> tasks)
        {
            var sig = LifeSignature();
            // The index is rebuilt only when the signature changes; a hash collision would keep a
            // stale index.
            if (_life4d == null || sig != _life4dSig)
            {
                _life4dTasks = new System.Collections.Generic.List<GanttTask>();
                var inputs = new System.Collections.Generic.List<LifeTaskInput>();
                foreach (var t in Project.Tasks)
                {
                    if (!LifeUsable(t)) continue;
                    // The input index is the position in _life4dTasks, so index entries map back
                    // to the returned task list.
                    inputs.Add(new LifeTaskInput(_life4dTasks.Count, t.Sim4DType, t.Start, t.Finish, t.LinkedIfcIds!));
                    _life4dTasks.Add(t);
                }
                _life4d = ElementLifecycleIndex.Build(inputs);
                _life4dSig = sig;
            }
            tasks = _life4dTasks!;
            return _life4d;
        }
    }
}
