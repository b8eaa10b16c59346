/*
 * Backs a Gantt timeline editor. It holds the project, the visible rows, the selection, the zoom
 * and view range, the 4D simulation playback state, the EVM summary and the task-editing commands.
 * The constructor wires the commands and a 50 ms simulation timer, then loads the saved project
 * for its definition ID, or a sample project when there is no ID. When an ID is given it records
 * the instance in a static registry and hands the project to the integration hub. Property setters
 * trigger redraws, 4D state recomputation or EVM recomputation. Each task edit changes
 * Project.Tasks, pushes an undo command, then rebuilds the WBS and refreshes the visible list, in
 * that order.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using System.Text.Json;
using System.Diagnostics;
using GalvoFen.Models;
using GalvoFen.Commands;
using GalvoFen.Services;
using GalvoFen.ViewModels;
using GalvoFen.Anim4D;

namespace GalvoFen.TimeLiner
{
    public partial class TimeLinerVM : BaseViewModel, IDisposable
    {
        // ── Properties ──
        public GanttProject Project { get; } = new GanttProject();

        private ObservableCollection<GanttTask> _visibleTasks = new();
        public ObservableCollection<GanttTask> VisibleTasks
        {
            get => _visibleTasks;
            set => SetProperty(ref _visibleTasks, value);
        }

        public GanttTask? SelectedTask
        {
            get => _selectedTask;
            set
            {
                // Đồng bộ cờ IsSelected của task cũ/mới.
                if (_selectedTask != null) _selectedTask.IsSelected = false;
                // The old task's flag is cleared before the field changes. Assigning the same task
                // again therefore clears the flag and then sets it back.
                SetProperty(ref _selectedTask, value);
                if (_selectedTask != null) _selectedTask.IsSelected = true;
                // HasSelectedTask is computed from the field, so its change is raised by hand. The
                // requery makes Delete, Indent, Outdent, Move and Link re-check their
                // HasSelectedTask guards.
                OnPropertyChanged(nameof(HasSelectedTask));
                CommandManager_RequerySuggested();
            }
        }
        public bool HasSelectedTask => _selectedTask != null;

        public DateTime ViewStart 
        { 
            get => _viewStart; 
            // A redraw is requested even when SetProperty reports no change, because its result is
            // ignored here.
            set { SetProperty(ref _viewStart, value); RequestRedraw(); }
        }

        public DateTime ViewEnd 
        { 
            get => _viewEnd; 
            set { SetProperty(ref _viewEnd, value); RequestRedraw(); }
        }

        private double _dayWidth = 28;
        public double DayWidth 
        { 
            get => _dayWidth; 
            set 
            { 
                // Out-of-range zoom is clamped rather than rejected, so a value of 0.5 becomes 1.
                // ZoomLabel and the redraw only fire when the stored width actually changes.
                value = Math.Clamp(value, 1, MAX_DAY_WIDTH);
                if (SetProperty(ref _dayWidth, value)) 
                { 
                    OnPropertyChanged(nameof(ZoomLabel));
                    RequestRedraw(); 
                }
            }
        }

        /// <summary>
        /// Row height is fixed, so it never raises change notifications.
        /// </summary>
        public double RowHeight => 26;

        public bool ShowCriticalPath
        {
            get => _showCriticalPath;
            set
            {
                SetProperty(ref _showCriticalPath, value);
                // The critical path is recalculated only when the option is switched on. Switching
                // it off just redraws.
                if (value) CalculateCriticalPath();
                RequestRedraw();
            }
        }

        private bool _showBaseline = true;
        public bool ShowBaseline
        {
            get => _showBaseline;
            set { SetProperty(ref _showBaseline, value); RequestRedraw(); }
        }

        public GanttTask? ProjectSummaryTask { get; private set; }

        /// <summary>
        /// The label follows the width thresholds 20, 6 and 2. The default width of 28 gets the
        /// first label, and a width of 3 gets the third.
        /// </summary>
        public string ZoomLabel => _dayWidth switch
        {
            >= 20 => "Ngày",
            >= 6 => "Tuần",
            >= 2 => "Tháng",
            _ => "Quý",
        };

        // ── Mô phỏng 4D ──
        public DateTime SimDate
        {
            get => _simDate;
            set
            {
                // Every assignment, including each timer step during playback, recomputes the 4D
                // state and refreshes the derived date text and percentage.
                SetProperty(ref _simDate, value);
                OnPropertyChanged(nameof(SimDateStr));
                OnPropertyChanged(nameof(SimProgress));
                Compute4dState();
            }
        }
        public string SimDateStr => _simDate.ToString("dd/MM/yyyy");

        // ── EVM ──
        private DateTime _statusDate = DateTime.MinValue;
        /// <summary>
        /// DateTime.MinValue works as an "unset" marker that RecomputeEvm replaces with today's
        /// date.
        /// </summary>
        public DateTime StatusDate
        {
            get => _statusDate;
            // Any set reruns the EVM evaluation, even when the value did not change.
            set { SetProperty(ref _statusDate, value); RecomputeEvm(); }
        }

        private EvmSummary _evmSummary = EvmSummary.Empty;
        public EvmSummary EvmSummary => _evmSummary;

        public event Action? EvmChanged;

        public void RecomputeEvm()
        {
            // While no status date has been chosen, EVM is evaluated against today's date at the
            // time of the call.
            DateTime statusDate = _statusDate == DateTime.MinValue ? DateTime.Today : _statusDate;
            // The summary is stored before the notification and the EvmChanged event, so listeners
            // read the new values.
            _evmSummary = EvmService.Instance.Evaluate(Project, statusDate, ProjectSummaryTask);
            OnPropertyChanged(nameof(EvmSummary));
            EvmChanged?.Invoke();
        }

        public double SimProgress
        {
            get
            {
                // This gives a percentage of the project span. With a 100-day project and a sim
                // date 25 days after the start it returns 25. A date before the start clamps to 0,
                // and a zero or negative span returns 0.
                double totalDays = (Project.ProjectEnd - Project.ProjectStart).TotalDays;
                if (totalDays <= 0) return 0;
                return Math.Clamp((_simDate - Project.ProjectStart).TotalDays / totalDays, 0, 1) * 100;
            }
        }

        /// <summary>
        /// Set back to MinValue whenever playback stops.
        /// </summary>
        private DateTime _lastSent4D = DateTime.MinValue;

        public bool IsSimPlaying
        {
            get => _isSimPlaying;
            set
            {
                // The camera service hears the new playing state before the timer starts or stops.
                SetProperty(ref _isSimPlaying, value);
                // An armed 4D video recording starts on Play and saves on Pause or at the end.
                Sets.CameraAnimationService.Instance.OnSimPlayingChanged(_isSimPlaying);
                if (_isSimPlaying)
                {
                    // Starting sets the first-tick flag and the timer, then returns early so none
                    // of the pause steps below run.
                    _simFirstTick = true;
                    _simTimer.Start();
                    return;
                }
                // The timer is stopped first so no tick can change the sim date after the final 4D
                // state is computed and sent.
                _simTimer.Stop();
                AnimShowcaseController.Instance.Cancel(this);
                _lastSent4D = DateTime.MinValue;
                Compute4dState();
                // The clock is sent with the current speed and a false flag when paused. SimPaused
                // is raised last, after the state is final.
                AnimationService.Instance.OnSimClock(_simDate, _simSpeed, false, vm: this);
                SimPaused?.Invoke();
            }
        }

        /// <summary>
        /// The speed defaults to 7 and is passed to the animation service with the sim clock.
        /// </summary>
        private double _simSpeed = 7;
        public double SimSpeed
        {
            get => _simSpeed;
            set => SetProperty(ref _simSpeed, value);
        }

        /// <summary>Hẹn tính lại trạng thái 4D sau <paramref name="waitMs"/> ms (giới hạn 1–80 ms).</summary>
        private void ScheduleTrailing4D(long waitMs)
        {
            // Does nothing once the instance is disposed, so no timer is created or restarted
            // after teardown.
            if (_disposed) return;
            if (_trail4d == null)
            {
                // A single Background-priority timer is created lazily and reused by every later
                // call.
                _trail4d = new DispatcherTimer(DispatcherPriority.Background);
                // The handler stops the timer first, making each start a one-shot. It skips the
                // recompute while disposed or during a reset.
                _trail4d.Tick += (_, _) =>
                {
                    _trail4d.Stop();
                    if (!_disposed && !_isResetting) Compute4dState();
                };
            }
            // Restarting on each call collapses a burst of requests into one Compute4dState after
            // the last of them.
            _trail4d.Stop();
            // The wait is clamped, so 0 becomes 1 ms and 200 becomes 80 ms.
            _trail4d.Interval = TimeSpan.FromMilliseconds(Math.Clamp(waitMs, 1, 80));
            _trail4d.Start();
        }

        // ── Events ──
        public event Action? RedrawRequested;
        public event Action<Bim4dState>? Sim4dUpdated;
        public event Action? SimPaused;
        public event Action? SimReset;

        // ── Commands ──
        public RelayCommand AddTaskCommand { get; }
        public RelayCommand AddMilestoneCommand { get; }
        public RelayCommand AddSummaryCommand { get; }
        public RelayCommand DeleteTaskCommand { get; }
        public RelayCommand IndentTaskCommand { get; }
        public RelayCommand OutdentTaskCommand { get; }
        public RelayCommand MoveUpCommand { get; }
        public RelayCommand MoveDownCommand { get; }
        public RelayCommand LinkTasksCommand { get; }
        public RelayCommand UnlinkTasksCommand { get; }
        public RelayCommand ZoomInCommand { get; }
        public RelayCommand ZoomOutCommand { get; }
        public RelayCommand ZoomFitCommand { get; }
        public RelayCommand ScrollTodayCommand { get; }
        public RelayCommand PlaySimCommand { get; }
        public RelayCommand PauseSimCommand { get; }
        public RelayCommand AutoScheduleCommand { get; }
        public RelayCommand ResetSimCommand { get; }
        public RelayCommand LoadSampleCommand { get; }
        public RelayCommand RecalcCommand { get; }

        public TimeLinerVM(string definitionId = "")
        {
            DefinitionId = definitionId;
            AddTaskCommand = new RelayCommand(AddTask);
            AddMilestoneCommand = new RelayCommand(AddMilestone);
            AddSummaryCommand = new RelayCommand(AddSummary);
            // Commands that act on the selection are enabled only while a task is selected. The
            // SelectedTask setter forces them to be re-checked.
            DeleteTaskCommand = new RelayCommand(DeleteTask, () => HasSelectedTask);
            IndentTaskCommand = new RelayCommand(IndentTask, () => HasSelectedTask);
            OutdentTaskCommand = new RelayCommand(OutdentTask, () => HasSelectedTask);
            MoveUpCommand = new RelayCommand(MoveUp, () => HasSelectedTask);
            MoveDownCommand = new RelayCommand(MoveDown, () => HasSelectedTask);
            LinkTasksCommand = new RelayCommand(LinkSelected, () => HasSelectedTask);
            UnlinkTasksCommand = new RelayCommand(UnlinkSelected);
            // Each zoom step multiplies the width by 1.5, so 28 becomes 42, and the cap still
            // applies. Zoom out divides by 1.5, so 28 becomes about 18.7.
            ZoomInCommand = new RelayCommand(() => DayWidth = Math.Min(MAX_DAY_WIDTH, DayWidth * 1.5));
            ZoomOutCommand = new RelayCommand(() => DayWidth = Math.Max(1, DayWidth / 1.5));
            ZoomFitCommand = new RelayCommand(ZoomFit);
            ScrollTodayCommand = new RelayCommand(ScrollToToday);
            // Play and Pause are enabled only in opposite playback states.
            PlaySimCommand = new RelayCommand(() => IsSimPlaying = true, () => !IsSimPlaying);
            PauseSimCommand = new RelayCommand(() => IsSimPlaying = false, () => IsSimPlaying);
            AutoScheduleCommand = new RelayCommand(OpenAutoSchedule);
            ResetSimCommand = new RelayCommand(ResetSim);
            LoadSampleCommand = new RelayCommand(LoadSampleFromButton);
            // Người dùng bấm tính lại → dựng lại WBS đầy đủ rồi làm mới danh sách hiển thị.
            RecalcCommand = new RelayCommand(
                () => { ManualEditTaskId = ""; RebuildWbs(true); RefreshVisible(); },
                () => Project.Tasks.Any());

            // The simulation timer ticks every 50 ms while playing.
            _simTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
            _simTimer.Tick += SimTimer_Tick;

            // The fields are set directly, so construction does not trigger redraws or a 4D
            // recompute. The default view runs from one week before today to 90 days after.
            _viewStart = DateTime.Today.AddDays(-7);
            _viewEnd = DateTime.Today.AddDays(90);
            _simDate = DateTime.Today;

            bool hasId = !string.IsNullOrEmpty(DefinitionId);
            var swLoad = Stopwatch.StartNew();
            // A load is attempted only when a definition ID exists.
            bool loadedPersisted = hasId && TimeLinerService.Instance.TryLoadProject(DefinitionId, Project);
            swLoad.Stop();
            // Nạp lỗi → chặn lưu để không ghi đè dữ liệu cũ bằng bản rỗng.
            _saveBlocked = hasId && !loadedPersisted && TimeLinerService.Instance.IsLoadFailed(DefinitionId);
            if (loadedPersisted)
            {
                // Project đã lưu: dựng lại WBS và danh sách hiển thị.
                var swRebuild = Stopwatch.StartNew();
                // The rebuild on load passes false, while the edit paths and the sample loader
                // pass true.
                RebuildWbs(false);
                RefreshVisible();
                swRebuild.Stop();
            }
            else if (!hasId) LoadSampleProject();

            // Đăng ký instance theo ID; chỉ instance chính (hoặc không có ID) mới đẩy project lên hub.
            if (hasId) _liveInstances[DefinitionId] = this;
            // An instance with no ID always pushes its project to the hub. One with an ID pushes
            // only when the service marks it as primary.
            if (!hasId || TimeLinerService.Instance.IsPrimary(DefinitionId))
                Bim5dIntegrationHub.Instance.SetGanttProject(Project);
            // Scene inserts of this schedule: Gantt markers (AnimGanttMarks) and the viewer's insert list.
            AnimationService.Instance.LoadInserts(this);
        }

        private void NotifyHubGanttChanged()
        {
            // Exceptions from the hub are swallowed so a failing listener cannot break the edit
            // that triggered the notification.
            try { Bim5dIntegrationHub.Instance.NotifyCostsRecomputed(); }
            catch (Exception) { }
        }

        // ── Instance registry theo DefinitionId ──
        public static TimeLinerVM? TryGetLive(string definitionId)
            => string.IsNullOrEmpty(definitionId) ? null
                : _liveInstances.TryGetValue(definitionId, out var vm) ? vm : null;

        /// <summary>Dừng timer mô phỏng của mọi instance rồi xóa registry.</summary>
        internal static void ClearLiveRegistry()
        {
            // Each timer stop sits in its own try, so a failure on one instance does not stop the
            // rest. The registry is cleared only afterwards.
            foreach (var vm in _liveInstances.Values)
            {
                try { vm._simTimer.Stop(); } catch { }
            }
            _liveInstances.Clear();
        }

        /// <summary>Đẩy mọi thay đổi đang chờ (cảnh diễn hoạt + lưu debounce của từng instance)
        /// vào project trước khi project được lưu.</summary>
        public static void FlushAllPendingSaves()
        {
            try { AnimSceneWIN.FlushForProjectSave(); } catch { /* viewer chưa mở / đóng dở → bỏ qua */ }
            // The loop runs over a copy of the values, so the iteration is not affected if the
            // registry changes while saves are flushed.
            foreach (var vm in _liveInstances.Values.ToList())
            {
                if (vm._disposed) continue;
                // An instance is flushed only while its save debounce timer is running, which
                // means a save is pending. Disposed instances are skipped.
                if (vm._saveDebounce?.IsEnabled == true) vm.FlushSave();
            }
        }

        // ── Variables ──
        public string DefinitionId { get; private set; } = "";
        /// <summary>
        /// The Recalculate command clears this before it runs a full WBS rebuild.
        /// </summary>
        public string ManualEditTaskId { get; set; } = "";

        private string _barDragSavedManualId = "";

        private List<GanttTask> _life4dTasks = new();
        private long _life4dSig = long.MinValue;

        // ── History (undo/redo) cho Timeline ──
        private readonly List<IGanttUndoCommand> _undoStack = new();
        private readonly List<IGanttUndoCommand> _redoStack = new();

        // ── Methods ──
        
        private void LoadSampleProject()
        {
            // The tasks and dependencies are cleared first, so loading the sample replaces any
            // existing content instead of appending to it.
            Project.Tasks.Clear();
            Project.Dependencies.Clear();

            DateTime today = DateTime.Today;
            Project.Name = "Dự án Tòa nhà Văn phòng Hòa Bình";
            Project.ProjectStart = today;
            // The project span is twelve months from today, while the last sample task ends at day
            // 200.
            Project.ProjectEnd = today.AddMonths(12);

            // Hierarchical structure
            var tasks = new GanttTask[]
            {
                MakeTask("1", "1", "PHẦN THÔ", 0, today, today.AddDays(120), 0, TaskType.Summary),
                MakeTask("2", "1.1", "Tầng hầm", 1, today, today.AddDays(30), 0, TaskType.Summary),
                MakeTask("3", "1.1.1", "Đào đất & cừ thép", 2, today, today.AddDays(10), 0),
                MakeTask("4", "1.1.2", "Bê tông đài móng", 2, today.AddDays(10), today.AddDays(20), 0),
                MakeTask("5", "1.1.3", "Sàn tầng hầm", 2, today.AddDays(20), today.AddDays(30), 0),
                MakeTask("6", "1.2", "Tầng 1-5", 1, today.AddDays(30), today.AddDays(80), 0, TaskType.Summary),
                MakeTask("7", "1.2.1", "Cột & vách lõi", 2, today.AddDays(30), today.AddDays(60), 0),
                MakeTask("8", "1.2.2", "Sàn bê tông", 2, today.AddDays(45), today.AddDays(80), 0),
                MakeTask("9", "1.3", "Tầng 6-15", 1, today.AddDays(80), today.AddDays(120), 0, TaskType.Summary),
                MakeTask("10", "1.3.1", "Cột & vách lõi T6-15", 2, today.AddDays(80), today.AddDays(110), 0),
                MakeTask("11", "1.3.2", "Sàn T6-15", 2, today.AddDays(95), today.AddDays(120), 0),
                MakeTask("12", "M1", "⬦ Hoàn thành phần thô", 0, today.AddDays(120), today.AddDays(120), 100, TaskType.Milestone),
                MakeTask("13", "2", "HOÀN THIỆN & MEP", 0, today.AddDays(100), today.AddDays(200), 0, TaskType.Summary),
                MakeTask("14", "2.1", "Hệ thống điện", 1, today.AddDays(100), today.AddDays(150), 0),
                MakeTask("15", "2.2", "Hệ thống nước", 1, today.AddDays(110), today.AddDays(160), 0),
                MakeTask("16", "2.3", "HVAC", 1, today.AddDays(120), today.AddDays(170), 0),
                MakeTask("17", "2.4", "Hoàn thiện nội thất", 1, today.AddDays(150), today.AddDays(200), 0),
                MakeTask("18", "M2", "⬦ Bàn giao dự án", 0, today.AddDays(200), today.AddDays(200), 0, TaskType.Milestone),
            };

            // Array order becomes list order, and the Level values define the hierarchy that the
            // WBS rebuild works from.
            foreach (var t in tasks) Project.Tasks.Add(t);

            // The links use the short sample IDs, so they must be added before the IDs are
            // replaced with GUIDs below. Each AddDep call also runs the cycle check against the
            // tasks added so far.
            AddDep("3", "4", DependencyType.FinishToStart);
            AddDep("4", "5", DependencyType.FinishToStart);
            AddDep("5", "7", DependencyType.FinishToStart);
            AddDep("7", "8", DependencyType.FinishToStart);
            AddDep("8", "10", DependencyType.FinishToStart);
            AddDep("10", "11", DependencyType.FinishToStart);
            AddDep("11", "12", DependencyType.FinishToStart);
            AddDep("11", "14", DependencyType.FinishToStart);
            AddDep("14", "15", DependencyType.FinishToStart);
            AddDep("16", "17", DependencyType.FinishToStart);
            AddDep("17", "18", DependencyType.FinishToStart);

            // Thay Id mẫu bằng GUID và cập nhật các liên kết theo Id mới.
            var remap = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var t in Project.Tasks)
            {
                // The "N" format gives 32 hex digits without hyphens.
                string fresh = Guid.NewGuid().ToString("N");
                remap[t.Id] = fresh;
                t.Id = fresh;
            }
            foreach (var d in Project.Dependencies)
            {
                // Only endpoints that appear in the remap table are rewritten, and any other ID is
                // left as it is.
                if (remap.TryGetValue(d.PredecessorId, out var np)) d.PredecessorId = np;
                if (remap.TryGetValue(d.SuccessorId, out var ns)) d.SuccessorId = ns;
            }

            // Show some progress
            tasks[2].PercentComplete = 100;
            tasks[3].PercentComplete = 80;
            tasks[4].PercentComplete = 30;

            // Ghi nhận baseline = lịch hiện tại.
            foreach (var t in Project.Tasks)
            {
                // The baseline is taken from the sample dates before the WBS rebuild runs.
                t.BaselineStart = t.Start;
                t.BaselineFinish = t.Finish;
            }

            // After the rebuild and refresh the view scrolls to today, and then a redraw is
            // requested explicitly.
            RebuildWbs(true);
            RefreshVisible();
            ScrollToToday();
            RequestRedraw();
        }

        /// <summary>
        /// Builds a task with all fields given explicitly and applies a default BimColor by task
        /// type; plain tasks get none.
        /// </summary>
        private GanttTask MakeTask(string id, string wbs, string name, int level, DateTime start, DateTime finish, double pct, TaskType type = TaskType.Task)
        {
            var t = new GanttTask
            {
                Id = id,
                WbsCode = wbs,
                Name = name,
                Level = level,
                Start = start,
                Finish = finish,
                PercentComplete = pct,
                TaskType = type,
            };
            // Mặc định theo loại: Summary ⇒ BimColor xanh, Milestone ⇒ BimColor cam.
            if (type == TaskType.Summary) t.BimColor = "#2196F3";
            else if (type == TaskType.Milestone) t.BimColor = "#FF9800";
            return t;
        }

        /// <summary>
        /// Returns null when either ID is empty, when the link points to itself, when the same
        /// predecessor and successor pair already exists (whatever its type), or when it would form
        /// a cycle. Otherwise it adds the link and returns it.
        /// </summary>
        private TaskDependency? AddDep(string predId, string succId, DependencyType dtype = DependencyType.FinishToStart)
        {
            if (string.IsNullOrEmpty(predId) || string.IsNullOrEmpty(succId)) return null;
            if (predId == succId) return null;
            foreach (var d in Project.Dependencies)
                if (d.PredecessorId == predId && d.SuccessorId == succId) return null;
            if (CreatesCycle(predId, succId)) return null;
            var dep = new TaskDependency { PredecessorId = predId, SuccessorId = succId, Type = dtype };
            Project.Dependencies.Add(dep);
            return dep;
        }

        /// <summary>
        /// Link <paramref name="predId"/>→<paramref name="succId"/> có tạo chu trình không — xét cả ràng
        /// buộc giữa Summary và các task con. Task không tồn tại ⇒ false.
        /// </summary>
        private bool CreatesCycle(string predId, string succId)
        {
            // A fresh schedule context is built on every call, so each AddDep pays for a full
            // rebuild of the lookup.
            var ctx = BuildScheduleCtx();
            // An ID that is not in the project counts as no cycle, so AddDep still adds that link.
            if (!ctx.TaskById.TryGetValue(predId, out var pred) || !ctx.TaskById.TryGetValue(succId, out var succ)) return false;
            return CreatesCycleWithGroups(pred, succ, ctx, BuildExpandedOutgoing(ctx, null));
        }

        // ── Task Operations ──

        /// <summary>
        /// Chèn task mới ngay sau task đang chọn, bắt đầu từ Finish của task đó; summary thì chèn ngay
        /// trước task đang chọn, cùng cấp và bắt đầu từ Start của nó. Không có selection → cuối danh sách.
        /// </summary>
        private GanttTask InsertTaskAfterSelected(string name, TaskType type, int durationDays)
        {
            // A selected task that is no longer in the list is treated as no selection, so the new
            // task goes to the end.
            var sel = SelectedTask;
            if (sel != null && Project.Tasks.IndexOf(sel) < 0) sel = null; // SelectedTask đã mồ côi
            // With the selection at index 4, a task or milestone goes to index 5, while a summary
            // goes to index 4, ahead of the selection.
            int insertIdx = sel != null ? Project.Tasks.IndexOf(sel) + 1 : Project.Tasks.Count;
            if (type == TaskType.Summary && sel != null) insertIdx = Project.Tasks.IndexOf(sel);

            // With no selection, every type starts today at level 0.
            DateTime start = type == TaskType.Summary
                ? (sel?.Start ?? DateTime.Today)
                : (sel?.Finish ?? DateTime.Today);
            int level = sel?.Level ?? 0;
            // Đang chọn Summary ⇒ task mới bắt đầu từ Start của nó; nếu Summary có con thì task mới là con.
            if (type != TaskType.Summary && sel != null && sel.TaskType == TaskType.Summary)
            {
                start = sel.Start;
                int si = Project.Tasks.IndexOf(sel);
                if (si >= 0 && si + 1 < Project.Tasks.Count && Project.Tasks[si + 1].Level > sel.Level)
                    level = Math.Min(sel.Level + 1, 9);
            }
            var newTask = new GanttTask
            {
                Calendar = Project.Calendar,
                Name = name,
                Level = level,
                TaskType = type,
                Start = start,
            };
            // A milestone gets no duration, while other types get at least one day. AddMilestone
            // passes 0 for that reason.
            if (type != TaskType.Milestone)
                newTask.Duration = Math.Max(1, durationDays);

            // The index stored in the undo command is the one used for the insert, so undo can
            // remove the task from the same position.
            Project.Tasks.Insert(insertIdx, newTask);
            PushUndoCommand(new AddTaskUndoCommand(this, newTask, insertIdx, TaskTypeLabel(type)));
            RebuildWbs(true); RefreshVisible();
            // The new task is selected only after the rebuild and refresh, so the selection refers
            // to a row that is already in the visible list.
            SelectedTask = newTask;
            return newTask;
        }

        /// <summary>
        /// The default name uses the count before the insert, so a project with 18 tasks gets "Task
        /// 19".
        /// </summary>
        private void AddTask() => InsertTaskAfterSelected($"Task {Project.Tasks.Count + 1}", TaskType.Task, 5);
        private void AddMilestone() => InsertTaskAfterSelected($"Milestone {Project.Tasks.Count + 1}", TaskType.Milestone, 0);
        private void AddSummary() => InsertTaskAfterSelected($"Phase {Project.Tasks.Count + 1}", TaskType.Summary, 30);

        private void DeleteTask()
        {
            if (SelectedTask == null) return;
            var task = SelectedTask;
            // The index is read before removal so the undo command can put the task back in the
            // same position.
            int taskIndex = Project.Tasks.IndexOf(task);

            Project.Tasks.Remove(task);

            // Undo is recorded only if the task was actually in the list.
            if (taskIndex >= 0)
            {
                PushUndoCommand(new DeleteTaskUndoCommand(this, task, taskIndex));
            }

            RebuildWbs(true); RefreshVisible();
            // Selection moves to the first remaining task, or to null when the list is now empty.
            SelectedTask = Project.Tasks.FirstOrDefault();
        }

        private void IndentTask()
        {
            if (SelectedTask == null) return;
            int oldLevel = SelectedTask.Level;
            // Nesting is capped at level 9.
            int newLevel = Math.Min(SelectedTask.Level + 1, 9);
            if (newLevel == oldLevel) return; // đã ở tầng tối đa — không ghi history no-op
            SelectedTask.Level = newLevel;

            PushUndoCommand(new ChangeLevelUndoCommand(this, SelectedTask, oldLevel, newLevel, true));
            RebuildWbs(true); RefreshVisible();
        }

        private void OutdentTask()
        {
            if (SelectedTask == null) return;
            int oldLevel = SelectedTask.Level;
            // Level 0 is the floor, and a no-op leaves the history unchanged.
            int newLevel = Math.Max(SelectedTask.Level - 1, 0);
            if (newLevel == oldLevel) return; // đã ở tầng gốc — không ghi history no-op
            SelectedTask.Level = newLevel;

            PushUndoCommand(new ChangeLevelUndoCommand(this, SelectedTask, oldLevel, newLevel, false));
            RebuildWbs(true); RefreshVisible();
        }

        private void MoveUp()
        {
            if (SelectedTask == null) return;
            int idx = Project.Tasks.IndexOf(SelectedTask);
            // The first row cannot move up, and an index of -1 also stops here.
            if (idx <= 0) return;
            Project.Tasks.Move(idx, idx - 1);

            // The undo command records both positions, and the rebuild runs after each reorder.
            PushUndoCommand(new MovePositionUndoCommand(this, SelectedTask, idx, idx - 1, true));
            RebuildWbs(true); RefreshVisible();
        }

        private void MoveDown()
        {
            if (SelectedTask == null) return;
            int idx = Project.Tasks.IndexOf(SelectedTask);
            // The last row cannot move down, and a task missing from the list is ignored.
            if (idx < 0 || idx >= Project.Tasks.Count - 1) return;
            Project.Tasks.Move(idx, idx + 1);

            PushUndoCommand(new MovePositionUndoCommand(this, SelectedTask, idx, idx + 1, false));
            RebuildWbs(true); RefreshVisible();
        }

        /// <summary>
        /// Tạo bản sao thứ <paramref name="copyIndex"/> của <paramref name="source"/> theo tùy chọn sao chép;
        /// ngày dời theo <paramref name="shift"/>, cấp dời theo <paramref name="levelShift"/> (giới hạn 0–9).
        /// </summary>
        private GanttTask CloneTaskForCopy(GanttTask source, int copyIndex, TimeSpan shift, DateTime blockStart,
            TaskCopyOptions options, IReadOnlyList<string> keywords, int levelShift, int nameOffset)
        {
            // The shifted level is clamped to the range 0 to 9, so level 8 shifted by 3 becomes 9.
            var copy = new GanttTask
            {
                Calendar = Project.Calendar,
                Level = Math.Clamp(source.Level + levelShift, 0, 9),
                IsExpanded = source.IsExpanded,
                TaskType = source.TaskType,
                Name = options.NameMode == TaskCopyTextMode.AutoIncrement
                    ? TaskCopyText.IncrementName(source.Name, nameOffset + options.IncrementStep * copyIndex,
                        keywords, options.IncrementFallbackLastNumber)
                    : source.Name,
            };

            // Without CopyStart every copy starts at the block start plus the shift. For example,
            // a block starting on the 1st with a 7-day shift gives the 8th.
            DateTime start = options.CopyStart ? source.Start + shift : blockStart + shift;
            if (source.TaskType == TaskType.Milestone)
            {
                // A milestone gets only a start date.
                copy.Start = start;
            }
            else if (source.TaskType == TaskType.Summary)
            {
                copy.Start = start;
                // A summary keeps the source's calendar span, whatever the copy options say.
                copy.Finish = start + (source.Finish - source.Start);
            }
            else
            {
                copy.Start = start;
                // When both Start and Finish are copied, the finish is shifted too. Otherwise the
                // duration is copied with a minimum of 1, or set to 1 day.
                if (options.CopyStart && options.CopyFinish)
                    copy.SetDates(start, source.Finish + shift);
                else
                    copy.Duration = options.CopyDuration ? Math.Max(1, source.Duration) : 1;
            }

            if (options.CopyNotes)
            {
                copy.Notes = source.Notes;
                // Resources are copied together with the notes under the same option.
                copy.Resources = source.Resources;
            }
            if (options.CopyAppearance)
            {
                copy.Sim4DType = source.Sim4DType;
                copy.AttachColor = source.AttachColor;
                copy.EndColor = source.EndColor;
                copy.BimColor = source.BimColor;
            }

            // Summary chỉ mang cấu trúc — nhân công, chi phí, tiến độ chỉ chép cho task thường/milestone.
            if (source.TaskType != TaskType.Summary)
            {
                if (options.CopyLabor)
                {
                    copy.AvgSkillLevel = source.AvgSkillLevel;
                    copy.TotalManDays = source.TotalManDays;
                    copy.PeoplePerDayOverride = source.PeoplePerDayOverride;
                    copy.IsLaborDetailed = source.IsLaborDetailed;
                    foreach (var labor in source.LaborAssignments)
                    {
                        // New assignment objects are created, each pointing at the copy's Id as it
                        // is at this point. The estimate item link is kept only when estimate
                        // links are copied.
                        copy.LaborAssignments.Add(new LaborAssignment
                        {
                            Role = labor.Role,
                            SkillLevel = labor.SkillLevel,
                            Count = labor.Count,
                            TaskId = copy.Id,
                            EstimateItemId = options.CopyEstimateLinks ? labor.EstimateItemId : null,
                        });
                    }
                }
                if (options.CopyCost)
                {
                    copy.MaterialCost = source.MaterialCost;
                    copy.LaborCost = source.LaborCost;
                    copy.MachineCost = source.MachineCost;
                    copy.SubCost = source.SubCost;
                }
                if (options.CopyEstimateLinks)
                    copy.LinkedEstimateItemIds = new List<string>(source.LinkedEstimateItemIds);
                if (options.CopyProgress)
                {
                    copy.PercentComplete = source.PercentComplete;
                    copy.ActualCost = source.ActualCost;
                }
                if (options.CopyActualDates)
                {
                    // Actual dates are copied only when the source has them, and they move by the
                    // same shift as the planned dates.
                    if (source.HasActualStart) copy.ActualStart = source.ActualStart + shift;
                    if (source.HasActualFinish) copy.ActualFinish = source.ActualFinish + shift;
                }
            }
            return copy;
        }
    }
}
