/*
 * Collects auto-scheduling parameters in a dialog, shows a preview of how many tasks will be
 * produced, and on OK writes generated tasks and links into a TimeLiner project. The view model
 * refreshes the preview whenever any watched parameter object raises PropertyChanged. With no
 * model tree it shows an approximate text at once; with a tree it runs the real generator after a
 * 300 ms debounce. ShowAndGenerate must set the static ModelTree before it builds the window,
 * because the view model constructor reads that tree. After OK it regenerates, asks whether to
 * replace or append, bulk-inserts the result, saves, and then requests GUID verification.
 */
using GalvoFen.Models;
using GalvoFen.Services;
using GalvoFen.TimeLiner;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;

namespace GalvoFen
{
    // ── ViewModel bound to the dialog ──────────────────────────────
    public class AutoTaskVM : ViewModels.BaseViewModel
    {
        /// <summary>
        /// Starting selection of the building-type radio buttons; the setter below is what copies a
        /// choice into Params.
        /// </summary>
        private BuildingType _buildingType = BuildingType.Skyscraper;
        private string _previewText = "";
        private int _detectedLevelCount = 0;
        private string _detectedLevelInfo = "Chưa load model";

        // ── Sub-params ──────────────────────────────────────────
        public AutoScheduleParams Params { get; } = new();
        /// <summary>
        /// Shortcuts into Params so XAML can bind nested parameter objects directly; the
        /// constructor subscribes to Common, Skyscraper, Rowhouse and Factory.
        /// </summary>
        public CommonParams Common => Params.Common;
        public TownhouseParams Townhouse => Params.Townhouse;
        public SkyscraperParams Skyscraper => Params.Skyscraper;
        public RowhouseParams Rowhouse => Params.Rowhouse;
        public FactoryParams Factory => Params.Factory;
        public CategoryRules Rules => Params.CategoryRules;

        /// <summary>
        /// Each enum value is paired with its display label, and list order is display order.
        /// </summary>
        public List<(ConstructionOrganization, string)> OrganizationOptions { get; } = new()
        {
            (ConstructionOrganization.Sequential,   "Nối tiếp - lần lượt từng căn"),
            (ConstructionOrganization.Parallel,      "Song song - cùng lúc tất cả"),
            (ConstructionOrganization.FlowLine,      "Dây chuyền - lag cố định"),
        };

        // ── Building type ───────────────────────────────────────
        public BuildingType SelectedBuildingType
        {
            get => _buildingType;
            set
            {
                // The SetProperty result is ignored, so the copy into Params, every flag
                // notification and the preview refresh run even when the value is unchanged.
                SetProperty(ref _buildingType, value);
                Params.BuildingType = value;
                OnPropertyChanged(nameof(IsTownhouse));
                OnPropertyChanged(nameof(IsSkyscraper));
                OnPropertyChanged(nameof(IsRowhouse));
                OnPropertyChanged(nameof(IsFactory));
                OnPropertyChanged(nameof(ShowOverlapPanel));
                OnPropertyChanged(nameof(ShowRowhousePanel));
                OnPropertyChanged(nameof(ShowFactoryPanel));
                UpdatePreview();
            }
        }

        /// <summary>
        /// Radio-button pattern: a setter acts only on true, so unchecking one button does nothing
        /// and the newly checked button's true sets the type.
        /// </summary>
        public bool IsTownhouse { get => SelectedBuildingType == BuildingType.Townhouse; set { if (value) SelectedBuildingType = BuildingType.Townhouse; } }
        public bool IsSkyscraper { get => SelectedBuildingType == BuildingType.Skyscraper; set { if (value) SelectedBuildingType = BuildingType.Skyscraper; } }
        public bool IsRowhouse { get => SelectedBuildingType == BuildingType.Rowhouse; set { if (value) SelectedBuildingType = BuildingType.Rowhouse; } }
        public bool IsFactory { get => SelectedBuildingType == BuildingType.Factory; set { if (value) SelectedBuildingType = BuildingType.Factory; } }

        /// <summary>
        /// Only these three types have an extra panel; Townhouse shows none.
        /// </summary>
        public bool ShowOverlapPanel => SelectedBuildingType == BuildingType.Skyscraper;
        public bool ShowRowhousePanel => SelectedBuildingType == BuildingType.Rowhouse;
        public bool ShowFactoryPanel => SelectedBuildingType == BuildingType.Factory;

        public string PreviewText
        {
            get => _previewText;
            private set => SetProperty(ref _previewText, value);
        }

        public int DetectedLevelCount
        {
            get => _detectedLevelCount;
            // The approximate preview depends on the level count, so every change re-runs
            // UpdatePreview.
            set { SetProperty(ref _detectedLevelCount, value); UpdatePreview(); }
        }

        public string DetectedLevelInfo
        {
            get => _detectedLevelInfo;
            set => SetProperty(ref _detectedLevelInfo, value);
        }

        /// <summary>
        /// Derived only from OverlapPercent and raised by hand from the Skyscraper handler; for
        /// example, 30 gives the label starting "30% - ...", and 0 gives the fixed no-overlap text.
        /// </summary>
        public string OverlapLabel => Skyscraper.OverlapPercent == 0
            ? "Không overlap (nối tiếp)"
            : $"{Skyscraper.OverlapPercent}% - tầng sau bắt đầu sớm {Skyscraper.OverlapPercent}%";

        /// <summary>
        /// No-op command, present so a Loaded binding has a target.
        /// </summary>
        public System.Windows.Input.ICommand LoadedWindowCommand { get; }
            = new Commands.RelayCommand<object>(_ => { });

        public AutoTaskVM()
        {
            Common.PropertyChanged += (_, _) => UpdatePreview();
            Skyscraper.PropertyChanged += (_, e) =>
            {
                // Only an OverlapPercent change refreshes the label, but any Skyscraper change
                // refreshes the preview.
                if (e.PropertyName == nameof(SkyscraperParams.OverlapPercent))
                    OnPropertyChanged(nameof(OverlapLabel));
                UpdatePreview();
            };
            Rowhouse.PropertyChanged += (_, _) => UpdatePreview();
            Factory.PropertyChanged += (_, _) => UpdatePreview();

            HelpCommand = new Commands.RelayCommand<object>(w =>
            {
                Process.Start(new ProcessStartInfo(HelpURL.HelpTimeLinerAutoTask) { UseShellExecute = true });
            });
            // DialogResult is what ShowAndGenerate checks; WPF allows setting it only on a window
            // opened with ShowDialog.
            CloseCommand = new Commands.RelayCommand<Window>(w => { w.DialogResult = false; w.Close(); });
            OKCommand = new Commands.RelayCommand<Window>(w => { w.DialogResult = true; w.Close(); });
            SelectBuildingTypeCommand = new Commands.RelayCommand<string>(t =>
            {
                // An unrecognised string is ignored and the current type stays.
                if (Enum.TryParse<BuildingType>(t, out var type))
                    SelectedBuildingType = type;
            });

            // Auto detect info
            LoadModelTreeInfo();
            // LoadModelTreeInfo already set DetectedLevelCount, which called UpdatePreview, so the
            // debounce timer may exist by now.
            UpdatePreview();  // initial preview (approximate)

            // When a model is loaded, compute the exact preview right away instead of waiting for the debounce.
            if (_previewTimer != null)
            {
                // The timer exists only when a tree is loaded; stopping it cancels the pending
                // tick so the exact count runs once, synchronously.
                _previewTimer.Stop();
                ComputeExactPreview();
            }
        }

        /// <summary>
        /// Static, so every dialog instance sees the same tree; it is assigned before construction
        /// in ShowAndGenerate.
        /// </summary>
        public static Dictionary<string, Dictionary<string, List<int>>>? ModelTree { get; set; }

        private void LoadModelTreeInfo()
        {
            if (ModelTree == null || ModelTree.Count == 0)
            {
                DetectedLevelInfo = "Chưa load model 3D";
                // With no tree, four levels are assumed so the approximate preview still has a
                // number.
                DetectedLevelCount = 4;  // default approximate
                return;
            }

            var levels = new List<string>();
            int totalComponents = 0;
            foreach (var (levelName, cats) in ModelTree)
            {
                // The "No Level" bucket is left out of both counts; for example, L1 with two
                // categories of 10 and 5 ids plus "No Level" with 3 ids gives 1 level and 15
                // components.
                if (levelName == "No Level") continue;
                levels.Add(levelName);
                totalComponents += cats.Values.Sum(ids => ids.Count);
            }

            DetectedLevelCount = levels.Count;
            DetectedLevelInfo = $"{levels.Count} tầng · {totalComponents:N0} cấu kiện từ IFC";
        }

        private System.Windows.Threading.DispatcherTimer? _previewTimer;

        private void UpdatePreview()
        {
            // Without a tree the approximate text is cheap, so it is set at once with no debounce.
            if (ModelTree == null || ModelTree.Count == 0)
            {
                PreviewText = Params.GetPreviewText(DetectedLevelCount);
                return;
            }

            // Debounce the heavy generator run so rapid slider drags cannot queue many
            // stacked passes on the UI thread.
            if (_previewTimer == null)
            {
                // Created lazily once and reused; the Tick handler stops the timer itself, so each
                // burst of changes fires it only once.
                _previewTimer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(300)
                };
                _previewTimer.Tick += (_, _) =>
                {
                    _previewTimer.Stop();
                    ComputeExactPreview();
                };
            }
            // Stop then Start restarts the 300 ms wait; changes at 0, 100 and 200 ms lead to a
            // single run at about 500 ms.
            _previewTimer.Stop();
            _previewTimer.Start();
        }

        private void ComputeExactPreview()
        {
            // The static is read once into a local so the null check and the Generate call see the
            // same tree.
            var tree = ModelTree;
            if (tree == null || tree.Count == 0) { PreviewText = Params.GetPreviewText(DetectedLevelCount); return; }
            try
            {
                // The preview passes no calendar; any exception falls back to the approximate text
                // instead of reaching the UI.
                var (tasks, deps) = AutoScheduleService.Instance.Generate(Params, tree, null);
                PreviewText = $"{tasks.Count} tasks, {deps.Count} liên kết (tính đúng theo mô hình 3D đang mở)";
            }
            catch { PreviewText = Params.GetPreviewText(DetectedLevelCount); }
        }

        public ICommand HelpCommand { get; }
        public ICommand CloseCommand { get; }
        public ICommand OKCommand { get; }
        public ICommand SelectBuildingTypeCommand { get; }
    }

    // ── Dialog Code-Behind ─────────────────────────────────────────
    public partial class AutoTaskWIN : Window
    {
        public AutoTaskVM VM { get; }

        public AutoTaskWIN()
        {
            // The view model is built after InitializeComponent, and DataContext is set last so
            // bindings attach to a ready instance.
            InitializeComponent();
            VM = new AutoTaskVM();
            DataContext = VM;
        }

        /// <summary>Opens dialog, generates tasks, merges into Project.</summary>
        public static void ShowAndGenerate(TimeLiner.TimeLinerVM timelinerVM,
            Dictionary<string, Dictionary<string, List<int>>>? modelTree = null)
        {
            // An explicit tree wins; otherwise the bridge's last tree is used, and null there
            // means approximate preview only.
            AutoTaskVM.ModelTree = modelTree ?? TimeLinerUC_Bridge.GetModelTree();

            var dlg = new AutoTaskWIN();
            var result = dlg.ShowDialog();

            if (result != true) return;

            // Generate tasks
            var p = dlg.VM.Params;
            var gen = AutoScheduleService.Instance;
            // If no tree is known, generation still gets a non-null empty dictionary, which is
            // expected to yield no tasks and trigger the warning below.
            var tree = AutoTaskVM.ModelTree
                ?? TimeLinerUC_Bridge.GetModelTree()
                ?? new Dictionary<string, Dictionary<string, List<int>>>();

            // Unlike the preview, the real run uses the project's calendar, so its counts may
            // differ from the previewed ones.
            var (tasks, deps) = gen.Generate(p, tree, timelinerVM.Project.Calendar);

            if (tasks.Count == 0)
            {
                BTMessage.Message("Không tạo được task nào.\nKiểm tra model đã được load và có dữ liệu tầng / cấu kiện.",
                    MessageInfo.Warning);
                return;
            }

            int existing = timelinerVM.Project.Tasks.Count;
            // Linked estimate items are counted only when there are tasks that could be replaced.
            int linkedEstimates = existing > 0 ? timelinerVM.CountEstimateItemsLinkedToTasks() : 0;
            var replaceNote = existing == 0
                ? "• Có: tạo tiến độ mới\n"
                : $"• Có: THAY tiến độ hiện tại ({existing} công tác"
                  + (linkedEstimates > 0 ? $", {linkedEstimates} công tác dự toán đang gắn sẽ thành chưa gắn" : "")
                  + "). Bản hiện tại được tự lưu thành bản sao, khôi phục bằng nút Restore\n";
            var choice = BTMessage.Show(
                $"Tạo được {tasks.Count} tasks và {deps.Count} liên kết.\n\n"
                + replaceNote
                + "• Không: THÊM VÀO tiến độ hiện tại\n"
                + "• Hủy: không tạo",
                "Xác nhận tạo tiến độ", MessageButtons.YesNoCancel, MessageInfo.Question);

            // Cancel, or closing the box, stops here; Yes means replace and No means append.
            if (choice != MessageResult.Yes && choice != MessageResult.No) return;

            // Yes on an empty project is treated as append, so no backup is attempted and undo
            // history is kept.
            bool replace = choice == MessageResult.Yes && existing > 0;
            bool backupSaved = replace && timelinerVM.BackupCurrentSchedule("Trước Auto Task");
            // If the backup failed, a second confirmation that defaults to No must return Yes
            // before anything is cleared.
            if (replace && !backupSaved &&
                BTMessage.Show("Không lưu được bản sao tiến độ hiện tại. Vẫn thay tiến độ (không khôi phục lại được)?",
                    "Xác nhận tạo tiến độ", MessageButtons.YesNo, MessageInfo.Warning, MessageResult.No) != MessageResult.Yes)
                return;

            // All collection edits happen inside one bulk-update scope, which ends when the using
            // block disposes it.
            using (timelinerVM.BeginBulkUpdate())
            {
                if (replace)
                {
                    timelinerVM.Project.Tasks.Clear();
                    timelinerVM.Project.Dependencies.Clear();
                }

                foreach (var t in tasks) timelinerVM.Project.Tasks.Add(t);
                foreach (var d in deps) timelinerVM.Project.Dependencies.Add(d);
                timelinerVM.Project.ProjectStart = p.Common.StartDate;
                // The manual-edit marker is cleared, and both dirty flags are raised so baseline
                // and IFC GUID state are rebuilt from the new tasks.
                timelinerVM.ManualEditTaskId = "";
                timelinerVM.Project.BaselineDirty = true;
                timelinerVM.Project.IfcGuidsDirty = true;
            }

            // Undo history is dropped only after a replace, where old entries would point at
            // removed tasks.
            if (replace)
                timelinerVM.ResetUndoRedoStacks();

            // Persist the new schedule under a wait cursor, then let pending idle work run.
            var prevAutoSaveCursor = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                timelinerVM.FlushSave();
                sw.Stop();
                // An empty Invoke at ContextIdle blocks until the dispatcher has drained
                // higher-priority work queued by the save; exceptions from either step are
                // swallowed and the cursor is restored in finally.
                Application.Current?.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ContextIdle);
            }
            catch { }
            finally { Mouse.OverrideCursor = prevAutoSaveCursor; }
            // Runs after saving so baseline state and GUID verification work on the persisted
            // schedule.
            timelinerVM.RefreshBaselineState();
            IfcGuidLinkService.RequestVerify(timelinerVM);

            BTMessage.Message(
                $"Đã tạo {tasks.Count} tasks · {deps.Count} liên kết\n" +
                $"Loại công trình: {p.BuildingType}\n" +
                "Bạn có thể điều chỉnh duration và ngày trong Gantt." +
                (backupSaved ? "\nTiến độ cũ đã được lưu bản sao, khôi phục bằng nút Restore." : ""),
                MessageInfo.Success);
        }
    }

    /// <summary>
    /// Cầu nối modeltree từ TimeLinerUC để Auto Task có thể đếm số cấu kiện.
    /// TimeLinerUC gán <see cref="LastModelTree"/> khi nạp model 3D.
    /// </summary>
    public static class TimeLinerUC_Bridge
    {
        /// <summary>
        /// Holds the most recently assigned tree; GetModelTree simply returns it and may return
        /// null.
        /// </summary>
        public static Dictionary<string, Dictionary<string, List<int>>>? LastModelTree { get; set; }
        public static Dictionary<string, Dictionary<string, List<int>>>? GetModelTree() => LastModelTree;
    }
}
