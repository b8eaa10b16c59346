/*
 * Hosts one schedule's view model and keeps the Gantt canvas, task grid, EVM curve and labour
 * panel in step with it. The constructor binds the canvas and labour panel. Loaded subscribes to
 * the view model's simulation, EVM, zoom and scroll events and restores the saved layout; Unloaded
 * saves the layout and drops those subscriptions. Each 4D update is merged with the
 * library-element and terrain links for the same date and sent to the viewer as one "apply4DState"
 * payload. Toolbar handlers open a dialog or read the 3D selection, hand the result to the view
 * model, refresh it and report the outcome in TxtStatus.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalvoFen.Evnovik;
using GalvoFen.Find;
using GalvoFen.Models;
using GalvoFen.Services;
using GalvoFen.Sets;
using GalvoFen.Terrain;
using GalvoFen.TimeLiner;

namespace GalvoFen
{
    /// <summary>
    /// The 4D Gantt tab (and the mini panel of the 3D view): task grid, Gantt canvas, EVM S-curve and
    /// labour histogram over one TimeLinerVM; opens the task, copy/paste, calendar, rename and video
    /// dialogs, and pushes the simulated 4D state to the viewer.
    /// </summary>
    public partial class TimeLinerUC : UserControl
    {
        /// <summary>Tasks copied with "Sao chép", shared by every open schedule tab.</summary>
        private static List<GanttTask> _clipboard = new();

        public TimeLinerVM ViewModel { get; }
        public string DefinitionId => ViewModel.DefinitionId;

        /// <summary>
        /// When TryGetLive returns a view model for this definition, it is reused; otherwise a new
        /// one is built for the id.
        /// </summary>
        public TimeLinerUC(string definitionId) : this(TimeLinerVM.TryGetLive(definitionId) ?? new TimeLinerVM(definitionId)) { }

        public TimeLinerUC(TimeLinerVM vm)
        {
            // A null view model throws here, before DataContext or any panel is bound to it.
            ViewModel = vm ?? throw new ArgumentNullException(nameof(vm));
            DataContext = vm;
            // Gantt and Labor are XAML-named elements, so they can only be wired after
            // InitializeComponent has created them.
            InitializeComponent();
            Gantt.SetViewModel(vm);
            // A single click on a bar selects the task in the view model; a double click opens the
            // same editor as the grid.
            Gantt.TaskClicked += t => vm.SelectedTask = t;
            Gantt.TaskDoubleClicked += EditTask;
            Labor.ViewModel = vm;
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Each handler is removed before it is added, so a control that is loaded again holds
            // one subscription per event; removing a handler that is not attached does nothing.
            ViewModel.Sim4dUpdated -= OnSim4dUpdated;
            ViewModel.Sim4dUpdated += OnSim4dUpdated;
            ViewModel.SimReset -= OnSimReset;
            ViewModel.SimReset += OnSimReset;
            ViewModel.EvmChanged -= RefreshEvm;
            ViewModel.EvmChanged += RefreshEvm;
            ViewModel.ZoomFitRequested -= OnZoomFit;
            ViewModel.ZoomFitRequested += OnZoomFit;
            ViewModel.ScrollToTodayRequested -= OnScrollToToday;
            ViewModel.ScrollToTodayRequested += OnScrollToToday;
            // Auto 4D counts elements per level from the model open in the viewer.
            var tree = PsetsDataService.Instance.GetLevelMapForSchedule();
            // An empty level map leaves the previously stored tree in place.
            if (tree.Count > 0) TimeLinerUC_Bridge.LastModelTree = tree;
            RestoreViewState();
            ViewModel.RefreshBaselineState();
            // First pass of each schedule: dynamic attach links and the IFC GlobalId check.
            TaskAttachLinkService.EnsureApplied(ViewModel);
            IfcGuidLinkService.EnsureApplied(ViewModel);
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // The layout is saved before the handlers are detached, while the columns still report
            // their sizes.
            FlushViewState();
            ViewModel.Sim4dUpdated -= OnSim4dUpdated;
            ViewModel.SimReset -= OnSimReset;
            ViewModel.EvmChanged -= RefreshEvm;
            ViewModel.ZoomFitRequested -= OnZoomFit;
            ViewModel.ScrollToTodayRequested -= OnScrollToToday;
        }

        /// <summary>Fits the project span into the visible Gantt width.</summary>
        private void OnZoomFit()
        {
            // The +1 counts both end days: a project from 1 to 10 January gives 9 + 1 = 10 days,
            // so an 800 px viewport gives 80 px per day.
            double days = (ViewModel.Project.ProjectEnd - ViewModel.Project.ProjectStart).TotalDays + 1;
            // ViewportWidth is 0 before layout, and dividing by it would give a zero day width, so
            // the zoom is left unchanged then.
            if (GanttScroll.ViewportWidth > 0) ViewModel.DayWidth = GanttScroll.ViewportWidth / days;
            GanttScroll.ScrollToHorizontalOffset(0);
        }

        /// <summary>Puts the Today line a quarter of the viewport from the left.</summary>
        private void OnScrollToToday() =>
            GanttScroll.ScrollToHorizontalOffset(Math.Max(0, ViewModel.DateToX(DateTime.Today) - GanttScroll.ViewportWidth / 4));

        // ── View state ──

        private void RestoreViewState()
        {
            if (string.IsNullOrEmpty(DefinitionId)) return;
            var s = TimeLinerService.Instance.GetViewState(DefinitionId);
            if (s == null) return;
            // A zero or negative saved zoom is ignored and the current day width is kept.
            if (s.DayWidth > 0) ViewModel.DayWidth = s.DayWidth;
            // Widths of 50 px or less, and a labour height of 30 px or less, are treated as
            // unusable and the XAML size is kept.
            if (s.TaskGridWidth > 50) ColGrid.Width = new GridLength(s.TaskGridWidth);
            // The toggles are set before the panel sizes, so the saved sizes are applied after the
            // fixed 360 and 180 that TglEvm_Changed and TglLabor_Changed set.
            TglEvm.IsChecked = s.IsEvmPanelOpen;
            TglLabor.IsChecked = s.IsLaborPanelOpen;
            if (s.IsEvmPanelOpen && s.EvmPanelWidth > 50) ColEvm.Width = new GridLength(s.EvmPanelWidth);
            if (s.IsLaborPanelOpen && s.LaborPanelHeight > 30) RowLabor.Height = new GridLength(s.LaborPanelHeight);
            GanttScroll.ScrollToHorizontalOffset(s.ScrollOffset);
        }

        /// <summary>Saves zoom, column and panel sizes and the scroll position of this schedule.</summary>
        public void FlushViewState()
        {
            if (string.IsNullOrEmpty(DefinitionId)) return;
            // The stored state object is reused when there is one, so fields this method does not
            // write keep their values.
            var s = TimeLinerService.Instance.GetViewState(DefinitionId) ?? new TimeLinerViewState();
            s.DayWidth = ViewModel.DayWidth;
            // ActualWidth is 0 before the column is laid out, so the declared width is saved
            // instead.
            s.TaskGridWidth = ColGrid.ActualWidth > 0 ? ColGrid.ActualWidth : ColGrid.Width.Value;
            s.IsEvmPanelOpen = TglEvm.IsChecked == true;
            s.IsLaborPanelOpen = TglLabor.IsChecked == true;
            // Panel sizes are only saved while the panel is open, so a closed panel's zero size
            // never overwrites its last open size.
            if (s.IsEvmPanelOpen) s.EvmPanelWidth = ColEvm.ActualWidth;
            if (s.IsLaborPanelOpen) s.LaborPanelHeight = RowLabor.ActualHeight;
            s.ScrollOffset = GanttScroll.HorizontalOffset;
            TimeLinerService.Instance.SaveViewState(DefinitionId, s);
        }

        // ── 4D simulation → viewer ──

        private async void OnSim4dUpdated(Bim4dState state)
        {
            var main = MainWindow.Instance;
            if (main == null) return;
            var vm = ViewModel;
            // Library elements and terrain parts linked to tasks follow the same clock.
            var (elTint, elHide) = ElementTaskLinks.Sim4D(vm.Project, vm.DefinitionId, state.SimDate, Sim4DOptions.HideUnattached);
            // Terrain tints are copied into the element tint map, so for a key present in both the
            // terrain colour wins.
            var (tTint, tHide, tShow) = TerrainTaskLinks.Sim4D(vm.Project, vm.DefinitionId, state.SimDate);
            foreach (var (k, v) in tTint) elTint[k] = v;
            // Completed and active elements are both shown; only colours whose Id parses as an
            // integer are sent, and the others are dropped.
            var payload = new
            {
                phase = false,
                hide = Ids(state.FutureIds),
                ghost = Array.Empty<object>(),
                show = Ids(state.CompletedIds.Concat(state.ActiveIds)),
                tint = state.ActiveElements.Concat(state.TintedElements).Concat(state.CompletedElements)
                    .Where(c => int.TryParse(c.Id, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
                    .Select(c => new { id = int.Parse(c.Id, CultureInfo.InvariantCulture), r = c.R, g = c.G, b = c.B, a = c.A })
                    .ToList(),
                label = "4D " + state.SimDate.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
                date = state.SimDate.ToOADate(),
                hideUnattached = Sim4DOptions.HideUnattached,
                unattached = Array.Empty<int>(),
                tintUnattached = (object?)null,
                beltarixHide = elHide.Concat(tHide).ToList(),
                beltarixTint = elTint,
                beltarixShow = tShow,
                soil = (object?)null,
                models = Sim4DModels.Payload(),
            };
            // Send failures are swallowed; in an async void handler an escaping exception would
            // reach the dispatcher instead of a caller.
            try { await main.SendToViewerPublic("apply4DState", payload); } catch (Exception) { }
        }

        /// <summary>
        /// Ids that are not integers become -1 and are then removed together with any negative
        /// numbers: "12", "abc" and "-3" give [12].
        /// </summary>
        private static List<int> Ids(IEnumerable<string> ids) =>
            ids.Select(s => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : -1)
               .Where(i => i >= 0).ToList();

        private async void OnSimReset()
        {
            // A missing main window skips the reset, and send errors are swallowed as in
            // OnSim4dUpdated.
            try { if (MainWindow.Instance is { } main) await main.SendToViewerPublic("resetColors", new { all = true }); }
            catch (Exception) { }
        }

        // ── Scroll sync between the grid and the Gantt ──

        private void TaskGrid_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // The grid's vertical offset is taken as a row count and the Gantt scrolls in pixels:
            // 5 rows at a RowHeight of 24 become 120 px.
            if (e.VerticalChange != 0) GanttScroll.ScrollToVerticalOffset(e.VerticalOffset * ViewModel.RowHeight);
        }

        // ── Dialogs ──

        private void TaskGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // The project summary row cannot be edited from the grid.
            if (TaskGrid.SelectedItem is GanttTask t && !ReferenceEquals(t, ViewModel.ProjectSummaryTask)) EditTask(t);
        }

        private void BtnEdit_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel.SelectedTask is { } t && !ReferenceEquals(t, ViewModel.ProjectSummaryTask)) EditTask(t);
        }

        private void EditTask(GanttTask task)
        {
            if (task == null) return;
            // The dialog is modal; the view is refreshed and redrawn after it closes, whether it
            // was confirmed or not.
            new TaskEditWindow(task, ViewModel) { Owner = Window.GetWindow(this) }.ShowDialog();
            ViewModel.RefreshVisible();
            ViewModel.TriggerRedraw();
        }

        /// <summary>
        /// The project summary row is always removed, so copy, paste, duplicate and effects never
        /// act on it.
        /// </summary>
        private List<GanttTask> SelectedTasks() =>
            TaskGrid.SelectedItems.OfType<GanttTask>().Where(t => !ReferenceEquals(t, ViewModel.ProjectSummaryTask)).ToList();

        private void BtnCopy_Click(object sender, RoutedEventArgs e)
        {
            var sel = ViewModel.ResolveCopySources(SelectedTasks(), false);
            if (sel.Count == 0) return;
            // The clipboard is only replaced when something resolves, so an empty selection keeps
            // the previous copy.
            _clipboard = sel;
            TxtStatus.Text = $"Đã sao chép {sel.Count} công tác.";
        }

        private void BtnPaste_Click(object sender, RoutedEventArgs e)
        {
            var targets = SelectedTasks();
            if (_clipboard.Count == 0 || targets.Count == 0)
            {
                // When both are empty, the missing clipboard is reported first.
                TxtStatus.Text = _clipboard.Count == 0 ? "Chưa sao chép công tác nào." : "Chọn công tác làm vị trí dán.";
                return;
            }
            var dlg = new TaskCopyWIN(ViewModel, _clipboard, targets) { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() != true) return;
            var res = ViewModel.PasteTasks(_clipboard, targets, dlg.Options, out var error);
            // A non-empty error is shown as is; otherwise the Created counts of all paste results
            // are summed.
            TxtStatus.Text = error.Length > 0 ? error : $"Đã dán {res.Sum(r => r.Created)} công tác.";
        }

        private void BtnDuplicate_Click(object sender, RoutedEventArgs e)
        {
            var sel = SelectedTasks();
            if (sel.Count == 0) return;
            var dlg = new TaskCopyWIN(ViewModel, sel) { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() != true) return;
            var res = ViewModel.CopyTasks(sel, dlg.Options);
            // A null result clears the status line.
            TxtStatus.Text = res == null ? "" : $"Đã tạo {res.Created} công tác.";
        }

        // ── Attach model elements to the selected task ──

        private void BtnAttach_Click(object sender, RoutedEventArgs e) => AttachSelection(append: false);
        private void BtnAttachAdd_Click(object sender, RoutedEventArgs e) => AttachSelection(append: true);

        private void AttachSelection(bool append)
        {
            if (ViewModel.SelectedTask is not { } t || ReferenceEquals(t, ViewModel.ProjectSummaryTask)) return;
            // Without a main window the list is empty and the user is prompted to select in 3D.
            var ids = MainWindow.Instance?.GetCurrentSelectionGlobalIds() ?? new List<int>();
            if (ids.Count == 0) { TxtStatus.Text = "Chọn cấu kiện trong 3D trước."; return; }
            // The append flag is passed to AttachStatic unchanged, and the returned count is shown
            // in the status line.
            int n = TaskAttachLinkService.AttachStatic(ViewModel, t, ids, append);
            TxtStatus.Text = $"\"{t.Name}\": {n} cấu kiện.";
            // The viewer is refreshed at once so the new links show in the current 4D state.
            ViewModel.Refresh4dNow();
        }

        // Dynamic attach: the link is kept and re-evaluated when the model, the query or the set changes.

        private async void BtnAttachFind_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel.SelectedTask is not { } t || ReferenceEquals(t, ViewModel.ProjectSummaryTask)) return;
            var q = FindVM.Current?.BuildQuery();
            if (q == null || q.IsEmpty) { TxtStatus.Text = "Panel Find chưa có điều kiện nào."; return; }
            var res = await FindEngine.EvaluateAsync(q);
            // Error takes precedence in the message; NoModel without an error shows the fallback
            // text.
            if (res.Error != null || res.NoModel) { TxtStatus.Text = res.Error ?? "Chưa có mô hình."; return; }
            // Find links store the query JSON, its suggested name as the label and an empty set
            // id.
            AttachDynamic(t, TaskAttachLinkService.ModeFind, res.Ids, "", q.ToJson(), q.SuggestName());
        }

        /// <summary>
        /// The list is rebuilt on every open, so sets created since the last open appear.
        /// </summary>
        private void CbAttachSet_DropDownOpened(object sender, EventArgs e) => CbAttachSet.ItemsSource = SetVM.GetQuerySets();

        private async void BtnAttachSet_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel.SelectedTask is not { } t || ReferenceEquals(t, ViewModel.ProjectSummaryTask)) return;
            if (CbAttachSet.SelectedItem is not SetItem set) { TxtStatus.Text = "Chọn Set trước."; return; }
            var ids = await SetVM.ResolveSetIdsAsync(set);
            // Only null means the set could not be read; an empty list is still attached.
            if (ids == null) { TxtStatus.Text = "Không đọc được cấu kiện của Set."; return; }
            // Set links store the set id and no query JSON.
            AttachDynamic(t, TaskAttachLinkService.ModeSet, ids, set.Id, null, set.Name ?? "");
        }

        private void AttachDynamic(GanttTask t, string kind, List<int> ids, string setId, string? queryJson, string label)
        {
            int n = TaskAttachLinkService.AttachDynamic(ViewModel, t, kind, ids, setId, queryJson, label);
            TxtStatus.Text = $"\"{t.Name}\": {n} cấu kiện ({label}).";
            ViewModel.Refresh4dNow();
        }

        private void BtnDetach_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel.SelectedTask is not { } t || ReferenceEquals(t, ViewModel.ProjectSummaryTask)) return;
            TaskAttachLinkService.Clear(ViewModel, t);
            ViewModel.Refresh4dNow();
        }

        /// <summary>Build effects (anim.fx) of the tasks selected in the grid.</summary>
        private void BtnEffects_Click(object sender, RoutedEventArgs e)
        {
            // Summary tasks are dropped as well as the project summary row.
            var tasks = SelectedTasks().Where(t => !t.IsSummary).ToList();
            if (tasks.Count == 0) { TxtStatus.Text = "Chọn công tác trong bảng trước."; return; }
            if (Anim4D.TaskEffectWIN.ShowFor(Window.GetWindow(this), ViewModel, tasks)) TxtStatus.Text = "Đã lưu hiệu ứng dựng của công tác.";
        }

        private void BtnCalendar_Click(object sender, RoutedEventArgs e)
        {
            var p = ViewModel.Project;
            var dlg = new WorkCalendarWIN(p, ViewModel.ScheduleName) { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() != true) return;
            // The calendar is applied with durations kept, then the outline and the visible rows
            // are rebuilt.
            p.ApplyCalendar(dlg.IncludeSaturday, dlg.IncludeSunday, dlg.ShiftStart, dlg.ShiftEnd, dlg.Holidays, keepDurations: true);
            ViewModel.RebuildWbs(true);
            ViewModel.RefreshVisible();
        }

        private void BtnRename_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new RenameDialog("Đổi tên tiến độ", "Tên mới:", ViewModel.ScheduleName) { Owner = Window.GetWindow(this) };
            // A cancelled dialog shows nothing; a rename the view model rejects sets the failure
            // message.
            if (dlg.ShowDialog() == true && !ViewModel.RenameSchedule(dlg.ResultText))
                TxtStatus.Text = "Không đổi được tên (trùng, rỗng hoặc không ghi được).";
        }

        private async void BtnVideo_Click(object sender, RoutedEventArgs e)
        {
            // While an export runs, a second one is not started; its current status is shown
            // instead.
            if (Video4DExportService.Instance.IsBusy) { TxtStatus.Text = Video4DExportService.Instance.StatusText; return; }
            var dlg = new Video4DExportWIN(ViewModel, MainWindow.Instance != null) { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() != true) return;
            // The status line is updated only after the export task finishes.
            await Video4DExportService.Instance.ExportAsync(ViewModel, dlg.Options);
            TxtStatus.Text = Video4DExportService.Instance.StatusText;
        }

        // ── Panels ──

        private void TglEvm_Changed(object sender, RoutedEventArgs e)
        {
            // A width of 0 collapses the EVM column; opening it always starts at 360 px.
            ColEvm.Width = new GridLength(TglEvm.IsChecked == true ? 360 : 0);
            RefreshEvm();
        }

        private void TglLabor_Changed(object sender, RoutedEventArgs e)
        {
            RowLabor.Height = new GridLength(TglLabor.IsChecked == true ? 180 : 0);
            // The histogram is only refreshed when the panel is shown.
            if (TglLabor.IsChecked == true) Labor.Refresh();
        }

        private void RefreshEvm()
        {
            // A hidden EVM panel is not redrawn; TglEvm_Changed calls this again when it opens, so
            // the curve catches up then.
            if (TglEvm.IsChecked == true) EvmCurve.Refresh(ViewModel.Project, ViewModel.EffectiveStatusDate);
        }
    }
}
