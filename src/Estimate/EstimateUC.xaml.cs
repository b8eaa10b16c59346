using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using ClosedXML.Excel;
using GalvoFen.Estimate;
using GalvoFen.Estimate.Charts;
using GalvoFen.Models;
using GalvoFen.Services;
using GalvoFen.Services.Estimates;
using Microsoft.Win32;
using Microsoft.EntityFrameworkCore;
using System.Windows.Media;

namespace GalvoFen.Estimate;

public partial class EstimateUC : UserControl
{
    /// <summary>
    /// Khung hiển thị ngày được lưu riêng (không đẩy vào Project).
    /// Khi pick date trong Bảng Dự toán → _activeRangeStart/End set → BieuDo + Histogram
    /// cùng lọc theo.
    /// </summary>
    private DateTime? _activeRangeStart;
    /// <summary>
    /// Together with _activeRangeStart this holds the last range applied with the Apply button,
    /// with dates only. Both are null until then and again after Reset, which lets
    /// UpdateDateRangeBounds fill picker defaults.
    /// </summary>
    private DateTime? _activeRangeEnd;
    /// <summary>
    /// Set around every programmatic SelectedDate assignment so DpRange_SelectedDateChanged ignores
    /// it. Each setter restores it in a finally block, so an exception cannot leave the picker
    /// handler muted for good.
    /// </summary>
    private bool _suppressDpRangeChanged;

    /// <summary>
    /// Gantt schedule used by escalation auto-fill and by the S-curve and histogram export sheets.
    /// It is set by Initialize, SetGanttProject or the hub's change event, and the export sheets
    /// fall back to the hub's loaded project when it is null.
    /// </summary>
    private GanttProject? _ganttProject;
    // T-AUTO-YEAR (sem-3 P1): catalog CSGXD để đối chiếu yearly escalations.
    private IPriceIndexCatalog? _priceIndexCatalog;

    /// <summary>
    /// Cập nhật DatePicker bounds từ ProjectStart/End của Gantt.
    /// </summary>
    private void UpdateDateRangeBounds()
    {
        // Bounds come from the hub's active Gantt project, not from _ganttProject. A null project,
        // a start or end still at default(DateTime), or an end before the start leaves the pickers
        // untouched.
        var gp = Bim5dIntegrationHub.Instance.ActiveGanttProject;
        if (gp is null || gp.ProjectStart == default || gp.ProjectEnd == default)
            return;

        // Only the date part is kept, so the bounds and default selections fall on midnight and
        // agree with the .Date comparisons in BtnApplyRange_Click.
        var min = gp.ProjectStart.Date;
        var max = gp.ProjectEnd.Date;
        if (max < min) return;

        // Muted while bounds and defaults are written, so filling SelectedDate here does not
        // trigger the start/end auto-correction in DpRange_SelectedDateChanged.
        _suppressDpRangeChanged = true;
        try
        {
            // Both pickers get the same display window, so neither calendar can be browsed outside
            // the project span.
            DpRangeStart.DisplayDateStart = min;
            DpRangeStart.DisplayDateEnd = max;
            DpRangeEnd.DisplayDateStart = min;
            DpRangeEnd.DisplayDateEnd = max;

            // Set default = full project range nếu chưa có giá trị
            if (!_activeRangeStart.HasValue && DpRangeStart.SelectedDate is null)
                DpRangeStart.SelectedDate = min;
            // Each picker is checked on its own, so one picker can receive its default while the
            // other keeps an earlier selection. Nothing is overwritten once a range has been
            // applied, so repeated S-curve updates leave the user's choice alone.
            if (!_activeRangeEnd.HasValue && DpRangeEnd.SelectedDate is null)
                DpRangeEnd.SelectedDate = max;
        }
        finally
        {
            _suppressDpRangeChanged = false;
        }
    }

    private void DpRange_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
    {
        // Programmatic changes from UpdateDateRangeBounds, BtnResetRange_Click and the correction
        // below return here, which also stops the correction from triggering itself again.
        if (_suppressDpRangeChanged) return;
        // Chỉ validate khi cả 2 picker đã có giá trị
        if (DpRangeStart.SelectedDate is not null && DpRangeEnd.SelectedDate is not null
            && DpRangeStart.SelectedDate.Value > DpRangeEnd.SelectedDate.Value)
        {
            // Auto-correct: nếu Start > End, bump End lên Start
            _suppressDpRangeChanged = true;
            // Only the end picker moves. For example, start 10/03 with end 05/03 becomes 10/03 to
            // 10/03. This just edits the pickers; the charts see nothing until Apply is clicked.
            try { DpRangeEnd.SelectedDate = DpRangeStart.SelectedDate; }
            finally { _suppressDpRangeChanged = false; }
        }
    }

    private void BtnApplyRange_Click(object sender, RoutedEventArgs e)
    {
        // The picker values are only read when Apply is clicked, so picking dates alone never
        // filters the charts.
        var start = DpRangeStart.SelectedDate;
        var end = DpRangeEnd.SelectedDate;
        if (start is null || end is null)
        {
            BTMessage.Show("Vui lòng chọn cả ngày bắt đầu và ngày kết thúc.",
                "Khoảng thời gian chưa đủ",
                MessageButtons.OK, MessageInfo.Information);
            return;
        }
        // The comparison is on dates only, so a start equal to the end, meaning a one-day range,
        // is accepted.
        if (end.Value.Date < start.Value.Date)
        {
            BTMessage.Show("Ngày kết thúc phải ≥ ngày bắt đầu.",
                "Khoảng thời gian không hợp lệ",
                MessageButtons.OK, MessageInfo.Warning);
            return;
        }
        // Times are dropped before storing, so the override always runs from midnight to midnight
        // of the chosen days.
        ApplyDateRange(start.Value.Date, end.Value.Date);
    }

    private void BtnResetRange_Click(object sender, RoutedEventArgs e)
    {
        // Clearing the stored range lets UpdateDateRangeBounds supply full-project defaults again
        // on later S-curve updates.
        _activeRangeStart = null;
        _activeRangeEnd = null;
        // Reset picker về full project range từ Gantt
        var gp = Bim5dIntegrationHub.Instance.ActiveGanttProject;
        _suppressDpRangeChanged = true;
        try
        {
            // Without a usable Gantt project the pickers keep their current selections, even
            // though the stored range is cleared.
            if (gp is not null && gp.ProjectStart != default && gp.ProjectEnd != default)
            {
                DpRangeStart.SelectedDate = gp.ProjectStart.Date;
                DpRangeEnd.SelectedDate = gp.ProjectEnd.Date;
            }
        }
        finally
        {
            _suppressDpRangeChanged = false;
        }
        // Detach override trên charts
        _sCurveCoordinator?.SetTimeRangeOverride(null, null);
    }

    private void ApplyDateRange(DateTime start, DateTime end)
    {
        // Stores the range and gives both coordinators the same bounds. Before the charts are
        // initialized either coordinator may be null, and then only the stored fields change.
        _activeRangeStart = start;
        _activeRangeEnd = end;
        _sCurveCoordinator?.SetTimeRangeOverride(start, end);
        _histogramCoordinator?.SetTimeRangeOverride(start, end);
    }

    /// <summary>
    /// A direct cast of DataContext: it throws if DataContext holds another type and yields null
    /// before Initialize sets it. That is why callers use ViewModel?.
    /// </summary>
    public EstimateVM ViewModel => (EstimateVM)DataContext;

    public EstimateUC()
    {
        InitializeComponent();
    }

    public void Initialize(
        EstimateDbContext ctx,
        PriceCatalogService priceService,
        ItemResourceService itemResourceService,
        NormLibraryService normLibrary,
        GanttProject? ganttProject = null,
        IPriceIndexCatalog? priceIndexCatalog = null)
    {
        // A new view model is created on every call, so calling Initialize again replaces
        // DataContext and everything the old view model held.
        DataContext = new EstimateVM(ctx, priceService, itemResourceService, normLibrary);
        _ganttProject = ganttProject;
        // Without a catalogue from the caller, the construction price index of master.db is used.
        _priceIndexCatalog = priceIndexCatalog ?? (App.SharedMasterDb is { } master ? new PriceIndexService(master) : null);

        // Hub: ưu tiên Gantt đã load từ caller (vd. tab 💰 LOAD tiến độ từ TimeLiner).
        var hub = Bim5dIntegrationHub.Instance;
        // A caller-supplied Gantt project is published to the hub so other views share it.
        // Otherwise the hub's own loaded project is adopted, and it may be null.
        if (_ganttProject is not null)
            hub.SetGanttProject(_ganttProject);
        else
            _ganttProject = hub.GetOrLoadGanttProject();

        // Keeps _ganttProject in step with later hub changes. OnUcLoadedInitCharts removes and
        // re-adds this handler, and the Unloaded handler removes it.
        hub.GanttProjectChanged += OnHubGanttProjectChanged;

        // Must run after DataContext is set, because it subscribes to the view model's
        // PropertyChanged through DataContext and reads ViewModel for the first selection.
        WireResourceEditor(itemResourceService);

        // W4-FIX-2026-05-21: nếu Estimate tab được mount SAU khi MainWindow đã Loaded
        // (e.g. user mở File «Biên→Estimate) thì UC.Loaded đã fire trước khi gán
        // handler → chart không bao giờ init → canvas trống. Schedule Initialize
        // deferred qua Dispatcher để chart opened trên cả 2 scenario (mount-before
        // Loaded lẫn mount-after-Loaded).
        if (IsLoaded)
        {
            // Queued at Loaded priority so it runs after the current layout pass. The Once guards
            // make it harmless if the Loaded event below also runs for this mount.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
            {
                InitSCurveOnce();
                InitHistogramOnce();
            });
        }

        // Covers the usual case where the control loads after Initialize, and also every reload
        // after an Unloaded teardown, because the flags are reset there.
        Loaded += OnUcLoadedInitCharts;

        Unloaded += (_, _) =>
        {
            // The canvas handler is attached in InitSCurveOnce and removed here, so a later
            // rebuild does not add a second subscription.
            if (ChartCanvas is not null)
                ChartCanvas.IsVisibleChanged -= OnChartCanvasVisibleChanged;

            Bim5dIntegrationHub.Instance.GanttProjectChanged -= OnHubGanttProjectChanged;
            // Coordinators are disposed and nulled, renderers dropped and both flags reset, so the
            // next Loaded runs InitSCurveOnce and InitHistogramOnce from scratch.
            _sCurveCoordinator?.Dispose();
            _sCurveCoordinator = null;
            _histogramCoordinator?.Dispose();
            _histogramCoordinator = null;
            _sCurveInitialized = false;
            _histogramInitialized = false;
            _sCurveRenderer = null;
            _histogramRenderer = null;
        };
    }

    private void OnHubGanttProjectChanged(object? sender, GanttProject p)
    {
        // Only the reference is swapped; nothing is recomputed or redrawn here.
        _ganttProject = p;
    }

    /// <summary>
    /// Each renderer draws on its XAML canvas, and its coordinator recomputes data and feeds the
    /// renderer. All four are null before initialization and after Unloaded, which is why every
    /// handler checks them first.
    /// </summary>
    private SCurveRenderer? _sCurveRenderer;
    private SCurveCoordinator? _sCurveCoordinator;
    private ResourceHistogramRenderer? _histogramRenderer;
    private ResourceHistogramCoordinator? _histogramCoordinator;
    /// <summary>
    /// Like _sCurveInitialized, this flag is set at the very start of its Init method, before
    /// anything is built, and is cleared only by the Unloaded handler.
    /// </summary>
    private bool _histogramInitialized;
    /// <summary>
    /// Canvas size at the last histogram redraw, compared in HistogramCanvas_SizeChanged to ignore
    /// resizes under 5 px.
    /// </summary>
    private double _lastHistogramW, _lastHistogramH;
    private bool _sCurveInitialized;

    private void InitSCurveOnce()
    {
        // Because the flag is set before construction, later calls from the deferred dispatcher
        // call, the Loaded event or the sync button return here.
        if (_sCurveInitialized) return;
        _sCurveInitialized = true;

        var options = new SCurveOptions
        {
            ShowSCurve = true,
            ShowHistogram = true,
            ShowCurrentDateMarker = true,
            ShowGridLines = true,
            ShowLegend = true,
            ShowAxisLabels = true,
            EnableHoverTooltip = true,
            EnableClickHighlight = true,
            AnimateOnDataChange = true
        };

        // Its options are read later by InitHistogramOnce to copy margins, so this renderer must
        // exist before the histogram is built if the two charts are to align.
        _sCurveRenderer = new SCurveRenderer(ChartCanvas, options);
        _sCurveRenderer.SegmentClicked += OnSCurveSegmentClicked;

        _sCurveCoordinator = new SCurveCoordinator(_sCurveRenderer, 500);
        // OnSCurveDataUpdated fills the summary text, passes the S-curve's range to the histogram
        // and updates the picker bounds.
        _sCurveCoordinator.DataUpdated += OnSCurveDataUpdated;

        ChartCanvas.IsVisibleChanged += OnChartCanvasVisibleChanged;

        // RefreshNow computes data right away. The extra Render is queued at Background priority
        // so it runs after layout has given the canvas its real size.
        _sCurveCoordinator.RefreshNow();
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () => _sCurveRenderer?.Render());
    }

    private void OnUcLoadedInitCharts(object? sender, RoutedEventArgs e)
    {
        // Removing before adding keeps exactly one hub subscription, even though Initialize
        // already subscribed, and restores it after Unloaded removed it.
        Bim5dIntegrationHub.Instance.GanttProjectChanged -= OnHubGanttProjectChanged;
        Bim5dIntegrationHub.Instance.GanttProjectChanged += OnHubGanttProjectChanged;
        // The S-curve is built first so InitHistogramOnce can copy its margins.
        InitSCurveOnce();
        InitHistogramOnce();
    }

    private void InitHistogramOnce()
    {
        // Same guard pattern as InitSCurveOnce: the flag is set before any construction.
        if (_histogramInitialized) return;
        _histogramInitialized = true;

        // Initial histogram state: labor shown as manpower, weekly bins, estimate data, and peaks
        // chosen only as the top three. BuildHistogramSheet builds its own options with the same
        // filter, unit, bin size and source.
        var options = new ResourceHistogramOptions
        {
            ResourceFilter = ResourceType.Labor,
            DisplayUnit = HistogramDisplayUnit.Manpower,
            BinSize = HistogramBinSize.Week,
            DataSource = HistogramDataSource.Estimate,
            WorkHoursPerDay = 8,
            ShowGridLines = true,
            ShowAxisLabels = true,
            ShowLegend = true,
            ShowCurrentDateMarker = true,
            ShowPeakMarkers = true,
            EnableHoverTooltip = true,
            EnableClickHighlight = true,
            AnimateOnDataChange = true,
            PeakOptions = new PeakDetectionOptions
            {
                UseTopN = true,
                TopN = 3,
                UseThreshold = false,
                UseStatOutlier = false
            }
        };

        // Sync margins với S-Curve for time-axis alignment
        var scOpts = _sCurveRenderer?.Options;
        // If the S-curve renderer does not exist yet, the histogram keeps its own default margins
        // and the two time axes may not line up.
        if (scOpts is not null)
        {
            options.LeftMargin = scOpts.LeftMargin;
            options.RightMargin = scOpts.RightMargin;
            options.TopMargin = scOpts.TopMargin;
            options.BottomMargin = scOpts.BottomMargin;
        }

        // BinClicked only reveals the clear-highlight button; the renderer handles the highlight
        // itself.
        _histogramRenderer = new ResourceHistogramRenderer(HistogramCanvas, options);
        _histogramRenderer.BinClicked += OnHistogramBinClicked;

        _histogramCoordinator = new ResourceHistogramCoordinator(_histogramRenderer, 500);
        _histogramCoordinator.DataUpdated += OnHistogramDataUpdated;

        // Toolbar highlighting reads the coordinator's CurrentOptions, so it can only run after
        // the coordinator is created.
        UpdateHistogramToolbarState();
        _histogramCoordinator.RefreshNow();
        // Same deferred second render as the S-curve, queued after layout.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () => _histogramRenderer?.Render());
    }

    private void OnChartCanvasVisibleChanged(object? sender, DependencyPropertyChangedEventArgs e)
    {
        // Nothing happens when the canvas is being hidden, or before the S-curve is initialized.
        if (!ChartCanvas.IsVisible || _sCurveCoordinator == null)
            return;

        // BUG-FIX-HIGH-3 (Sprint-1): pass-1 + pass-2 render đều trên UI thread → user thấy giật 2 lần khi
        // tab re-activate. Giữ nguyên ngữ nghĩa (pass-1 = render với data cũ để canvas không trống, pass-2 =
        // refresh sau khi layout settle 100ms) nhưng pass-2 rút về Background priority (~idle) để nếu
        // user interact thì Input priority hoàn thành ngay, không bị 2 lần Render() chen.
        if (_sCurveRenderer?.Data != null && ChartCanvas.ActualWidth >= 100 && ChartCanvas.ActualHeight >= 100)
            _sCurveRenderer.Render();

        // The refresh is nested: first queued at Loaded priority, then queued again from there at
        // Background priority. After the data refresh, a one-shot 100 ms timer renders again if
        // the canvas is still visible and at least 100 px wide.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
            {
                _sCurveCoordinator?.RefreshNow();
                // A new timer is created on every visibility change, and it stops itself on its
                // first tick, so each one fires only once.
                var timer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(100)
                };
                timer.Tick += (_, _) =>
                {
                    timer.Stop();
                    // Visibility and width are checked again because the tab may have been hidden
                    // or collapsed during the 100 ms wait.
                    if (ChartCanvas.IsVisible && ChartCanvas.ActualWidth >= 100)
                        _sCurveRenderer?.Render();
                };
                timer.Start();
            });
        });
    }

    private void WireResourceEditor(ItemResourceService itemResourceService)
    {
        // The editor is wired only when the shared context has a resource master service.
        // Otherwise the early return also skips the PropertyChanged subscription, so selection
        // changes never reach the editor.
        var ctx = EstimateContext.Instance;
        if (ctx.ResourceMasterService is null) return;
        // The first callback asks the view model to save and tells the hub that costs were
        // recomputed. The second asks the view model to refresh after repricing done outside it.
        ResourceEditor.Initialize(itemResourceService, ctx.ResourceMasterService,
            () => { ViewModel?.RequestSave(); Bim5dIntegrationHub.Instance.NotifyCostsRecomputed(); },
            () => ViewModel?.RefreshAfterExternalReprice());  // TD-A (2026-05-18)
        // Closing from inside the editor collapses the row through the same hide path as
        // ToggleResourcePanel(false).
        ResourceEditor.CloseRequested += (_, _) => ToggleResourcePanel(false);

        // Subscribe to SelectedItem changes — TASK C
        if (DataContext is INotifyPropertyChanged npc)
            npc.PropertyChanged += OnVmPropertyChanged;

        // Initial sync (EstimateUC có thể mount sau khi VM đã có selection)
        ResourceEditor.SetSelectedItem(ViewModel?.SelectedItem);
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only SelectedItem changes matter; every other property change is ignored.
        if (e.PropertyName != nameof(EstimateVM.SelectedItem))
            return;
        // The editor receives the new selection, which may be null. The panel is then opened only
        // for a non-null selection while it is collapsed, so an open panel is never resized here.
        ResourceEditor?.SetSelectedItem(ViewModel?.SelectedItem);

        // Auto-show panel khi có selection mới (TASK C).
        if (ViewModel?.SelectedItem is not null && IsResourcePanelHidden())
            ToggleResourcePanel(true);
    }

    private bool IsResourcePanelHidden()
    {
        // The panel counts as hidden only when its row has a fixed pixel height under 1. A star
        // height from ToggleResourcePanel(true), or any pixel height of 1 or more, counts as
        // shown.
        var h = RowResourcePanel.Height;
        return h.IsAbsolute && h.Value < 1.0;
    }

    /// <summary>
    /// Show/hide bottom resource panel bằng cách toggle row height.
    /// State persist via Grid design (khi show, expand qua GridSplitter capacity to user range).
    /// </summary>
    private void ToggleResourcePanel(bool visible)
    {
        if (visible)
        {
            // While shown, the row cannot be squeezed below 180 px. The 3-star height shares the
            // remaining space with the grid's other star rows in proportion.
            RowResourcePanel.MinHeight = 180;  // Day 3: panel mới cao hơn vì add TabControl tabs
            RowResourcePanel.Height = new GridLength(3, GridUnitType.Star);
        }
        else
        {
            // MinHeight is cleared as well, because a leftover 180 px minimum would keep the row
            // open even with a zero height.
            RowResourcePanel.MinHeight = 0;
            RowResourcePanel.Height = new GridLength(0);
        }
    }

    /// <summary>
    /// Set Gantt project cho TimeLiner Bridge (G3).
    /// Inject từ ShellPage khi có sẵn GanttProject đã load.
    /// </summary>
    public void SetGanttProject(GanttProject? project)
    {
        // Only stores the reference; unlike Initialize, it does not publish the project to the
        // hub.
        _ganttProject = project;
    }

    private void BtnSyncTimeLiner_Click(object sender, RoutedEventArgs e)
    {
        // Charts that were never built are built here, so the button still works if the Loaded
        // path never ran. The Once guards prevent a second build.
        if (_sCurveCoordinator == null || _histogramCoordinator == null)
        {
            if (_sCurveCoordinator == null) InitSCurveOnce();
            if (_histogramCoordinator == null) InitHistogramOnce();
        }
        _sCurveCoordinator?.RefreshNow();
        _histogramCoordinator?.RefreshNow();
    }

    /// <summary>
    /// Tự động điền dự phòng trượt giá cho từng năm dựa trên CSGXD + tiến độ Gantt
    /// (EstimateTimeLinerBridge.AutoFillYearlyEscalations).
    /// </summary>
    private void BtnAutoFillEscalation_Click(object sender, RoutedEventArgs e)
    {
        // Both an estimate and a schedule are required. The schedule is _ganttProject, which
        // follows the hub's changes.
        if (ViewModel?.Project is null || _ganttProject is null)
        {
            BTMessage.Show("Cần có cả dự toán và tiến độ trước khi tính trượt giá.",
                "Thiếu dữ liệu", MessageButtons.OK, MessageInfo.Information);
            return;
        }
        // The catalog comes from Initialize, either from the caller or built from the shared
        // master database, and stays null when neither is available.
        if (_priceIndexCatalog is null)
        {
            BTMessage.Show(
                "Chưa có Catalog chỉ số giá XD.\nBước 4 sẽ thêm tính năng nhập CSGXD từ Sở XD.",
                "Chưa có dữ liệu", MessageButtons.OK, MessageInfo.Information);
            return;
        }

        try
        {
            // The active version's pricing date is the base for the yearly entries. When the
            // project has no active version, today's date is used instead.
            EstimateTimeLinerBridge.Instance.AutoFillYearlyEscalations(
                _ganttProject,
                ViewModel.Project,
                _priceIndexCatalog,
                ViewModel.Project.ActiveVersion?.PricingDate ?? DateTime.Today);
            // Called after the bridge has written the entries, so the view model reacts as it does
            // when an escalation cell is edited by hand.
            ViewModel.OnEscalationCellEdited();
            BTMessage.Show("Đã tự động điền dự phòng trượt giá theo từng năm.",
                "Hoàn tất", MessageButtons.OK, MessageInfo.Success);
        }
        catch (Exception ex)
        {
            // Any exception from the bridge or the view model is shown with its message, and the
            // success message is skipped.
            BTMessage.ShowError("Lỗi: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Mở dialog nhập G_DP2 thủ công. Nếu user OK → cập nhật project.YearlyEscalations.
    /// </summary>
    private void BtnEditEscalation_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel?.Project is null)
        {
            BTMessage.Show("Chưa có dự toán để nhập trượt giá.",
                "Thiếu dữ liệu", MessageButtons.OK, MessageInfo.Information);
            return;
        }

        var project = ViewModel.Project;
        // The dialog receives the project's current entries. The project itself changes only after
        // OK, from dlg.Result.
        var dlg = new ContingencyEscalationDialog(project.YearlyEscalations)
        {
            Owner = Application.Current?.MainWindow
        };

        // Cancel, or OK with a null result, leaves YearlyEscalations untouched and only sets a
        // status message.
        if (dlg.ShowDialog() != true || dlg.Result is null)
        {
            ViewModel.StatusMessage = "Đã hủy chỉnh trượt giá - không thay đổi.";
            return;
        }

        // The contents are replaced in place, so the project keeps the same collection instance.
        // Every entry from the dialog is added in the dialog's order.
        project.YearlyEscalations.Clear();
        foreach (var entry in dlg.Result)
            project.YearlyEscalations.Add(entry);

        // Tính lại tổng sau khi đổi trượt giá
        project.RecomputeTotals();

        // Totals are recomputed just before this, so they already reflect the new entries when the
        // save is requested. The status message reports how many yearly entries were stored.
        ViewModel.RequestSave();
        ViewModel.StatusMessage = $"Đã cập nhật G_DP2 - {project.YearlyEscalations.Count} năm trượt giá.";
    }

    /// <summary>
    /// ChartCanvas size at the last redraw triggered by a resize.
    /// </summary>
    private double _lastRenderedW, _lastRenderedH;

    private void ChartCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (_sCurveRenderer == null) return;

        // Bỏ qua thay đổi kích thước < 5px để tránh spam Render().
        var w = ChartCanvas.ActualWidth;
        var h = ChartCanvas.ActualHeight;
        // A resize counts only if width or height moved by 5 px or more. For example, 800x400 to
        // 803x402 is skipped, while 800x400 to 806x400 redraws and becomes the new reference size.
        if (Math.Abs(w - _lastRenderedW) < 5 && Math.Abs(h - _lastRenderedH) < 5)
            return;
        _lastRenderedW = w;
        _lastRenderedH = h;

        // Existing data is just redrawn at the new size. With no data yet, the coordinator is
        // asked to compute it instead.
        if (_sCurveRenderer.Data != null)
        {
            _sCurveRenderer.Render();
            return;
        }

        if (_sCurveCoordinator != null)
            _sCurveCoordinator.RefreshNow();
    }

    private void BtnProjectManager_Click(object sender, RoutedEventArgs e)
    {
        var ctx = EstimateContext.Instance;
        // The project manager works on the shared context's database, not on the view model's
        // context.
        if (!ctx.IsInitialized || ctx.Db is null)
        {
            BTMessage.Show("EstimateContext chưa sẵn sàng.", "Lỗi",
                MessageButtons.OK, MessageInfo.Error);
            return;
        }
        var dlg = new ProjectManagerDialog(ctx.Db)
        {
            Owner = Window.GetWindow(this)
        };
        // Cancel leaves the current project loaded.
        if (dlg.ShowDialog() != true)
        {
            return;
        }

        // In new mode, a spec returned by the dialog builds the project from it. Otherwise a blank
        // project is named from SelectedProjectId, or gets a default name when that is null.
        if (dlg.IsNewProject)
        {
            // T-W3C: nếu có CreatedSpec → build từ Excel template (multi-Gxd)
            if (dlg.CreatedSpec is { } spec)
                ViewModel?.NewProjectFromSpec(spec);
            else
                ViewModel?.NewProject(dlg.SelectedProjectId ?? "Dự toán mới");
            return;
        }

        // Open mode
        if (!string.IsNullOrEmpty(dlg.SelectedProjectId))
        {
            // Open mode loads by id only when the dialog returned a non-empty one; otherwise
            // nothing changes.
            ViewModel?.LoadProject(dlg.SelectedProjectId);
        }
    }

    private void BtnLocalPrice_Click(object sender, RoutedEventArgs e)
    {
        var ctx = EstimateContext.Instance;
        var svc = ctx.PriceService;
        if (svc is null)
        {
            BTMessage.Show("Dịch vụ giá (PriceService) chưa sẵn sàng.",
                "Giá", MessageButtons.OK, MessageInfo.Warning);
            return;
        }
        // T-PROV-CA F3: lọc theo địa phương của project
        var prov = ViewModel?.Project?.ProvinceCode;
        // Province and ward come from the current project and are null when no project is loaded;
        // the viewer receives them as they are.
        var ward = ViewModel?.Project?.WardCode;
        var dlg = new LocalPriceViewerDialog(svc, prov, ward)
        {
            Owner = Window.GetWindow(this)
        };
        dlg.ShowDialog();
    }

    private void BtnLaborPricing_Click(object sender, RoutedEventArgs e)
    {
        var catalog = LaborPricingCatalog.Instance;
        // The singleton is only checked for null here; the dialog is not given it and is built
        // with a null argument.
        if (catalog is null)
        {
            BTMessage.Show("Danh mục đơn giá nhân công (LaborPricingCatalog) chưa sẵn sàng.\nKiểm tra seed TT13/2021 Phụ lục IV lúc khởi động.",
                "Đơn giá NC", MessageButtons.OK, MessageInfo.Warning);
            return;
        }
        var dlg = new LaborPricingDialog(null)
        {
            Owner = Window.GetWindow(this)
        };
        dlg.ShowDialog();
    }

    private void BtnMachineShiftSpec_Click(object sender, RoutedEventArgs e)
    {
        var catalog = MachineShiftSpecCatalog.Instance;
        if (catalog is null)
        {
            BTMessage.Show("Danh mục định mức ca máy (MachineShiftSpecCatalog) chưa sẵn sàng.\nKiểm tra seed TT13/2021 Phụ lục V lúc khởi động.",
                "Ca máy", MessageButtons.OK, MessageInfo.Warning);
            return;
        }
        // The project's regulation code is the third argument and is null when no project is
        // loaded.
        var dlg = new MachineShiftSpecDialog(null, null, ViewModel?.Project?.MachineShiftRegulationCode)
        {
            Owner = Window.GetWindow(this)
        };
        dlg.ShowDialog();
    }

    private void ShowDebugWindow(string text)
    {
        // Shows the text in a read-only monospace box with both scrollbars and no wrapping, so
        // long aligned lines keep their columns. ShowDialog blocks until the window is closed.
        var w = new Window
        {
            Title = "Debug giá VL/NC/MTC",
            Width = 700,
            Height = 700,
            Owner = Window.GetWindow(this)
        };
        var tb = new TextBox
        {
            Text = text,
            FontFamily = new System.Windows.Media.FontFamily("Consolas"),
            FontSize = 12,
            IsReadOnly = true,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            TextWrapping = TextWrapping.NoWrap
        };
        w.Content = tb;
        w.ShowDialog();
    }

    /// <summary>
    /// Auto-link cost items with Gantt tasks by WBS code + name similarity.
    /// Opens a preview dialog, displays per-row confidence + method, user can
    /// approve / skip / manual-pick. Applied links are persisted to DB.
    /// </summary>
    private void BtnAutoLink_Click(object sender, RoutedEventArgs e)
    {
        var hub = Bim5dIntegrationHub.Instance;

        // BUG-FIX-ALINK-SILENT-20260523: báo rõ lý do khi hub chưa sẵn sàng thay vì return im lặng.
        if (!hub.IsReadyForLink)
        {
            // The hub's readiness report sits between the heading and the hint, so the user can
            // see which side is not ready yet.
            var diag = hub.GetReadinessReport();
            BTMessage.Show(
                "Chưa sẵn sàng để auto-link.\n\n" +
                diag +
                "\n\nCần mở cả TimeLiner (📅) và Estimate (💰) trước.",
                "Auto-link",
                MessageButtons.OK, MessageInfo.Information);
            return;
        }

        var ganttProject = hub.ActiveGanttProject!;
        var estimateProject = hub.ActiveEstimateProject!;

        // An empty schedule or an estimate with no active version or no items is rejected before
        // the dialog opens, each with its own message.
        if (ganttProject.Tasks.Count == 0)
        {
            BTMessage.Show("Dự án tiến độ chưa có task nào. Vui lòng thêm task trước.",
                "Auto-link", MessageButtons.OK, MessageInfo.Information);
            return;
        }
        if (estimateProject.ActiveVersion is null
            || estimateProject.ActiveVersion.Items.Count == 0)
        {
            BTMessage.Show("Dự toán chưa có dòng nào. Vui lòng thêm dòng dự toán trước.",
                "Auto-link", MessageButtons.OK, MessageInfo.Information);
            return;
        }

        // The dialog receives the hub as well as both projects; its result is read only after it
        // closes.
        var dialog = new AutoLinkPreviewDialog(estimateProject, ganttProject, hub)
        {
            Owner = Window.GetWindow(this)
        };

        var result = dialog.ShowDialog();
        // Nothing changes on cancel, or when the dialog closed with OK but AppliedResult is null.
        if (result == true && dialog.AppliedResult is not null)
        {
            // Mark dirty so VM auto-save picks up new LinkedTaskIds
            var vm = DataContext as EstimateVM;
            // A save is requested because the dialog has changed the items' links.
            vm?.RequestSave();

            // Update status bar via VM (using internal setter)
            if (vm is not null)
            {
                // StatusMessage is set by looking the property up by name. If no public property
                // of that name exists, the ?. skips the update.
                var statusProp = vm.GetType().GetProperty("StatusMessage");
                statusProp?.SetValue(vm,
                    $"✓ Auto-link: {dialog.AppliedResult.Summary}");
            }
        }
    }

    // ========== Bước 1: Event handlers cho S-Curve events ==========

    private void OnSCurveDataUpdated(object? sender, SCurveData? data)
    {
        // With no data the summary shows a placeholder, and the histogram's range override is
        // cleared so it does not stay on an old range.
        if (data is null)
        {
            TxtCashflowSummary.Text = "Chưa có dữ liệu";
            _histogramCoordinator?.SetTimeRangeOverride(null, null);
            return;
        }

        // One is added to TotalDays before display, so for example a TotalDays of 9 is shown as 10
        // days.
        var days = (data.TotalDays + 1);
        var summary = $"{days} ngày · {data.LinkedItemCount} dòng linked";
        // The unlinked warning is appended only when at least one item has no link; the total uses
        // the short currency format.
        if (data.UnlinkedItemCount > 0)
            summary += $" · ⚠ {data.UnlinkedItemCount} chưa link";
        summary += $" · Tổng: {FormatVndShort(data.TotalCost)}";

        // Order matters: summary text first, then the histogram range from the data's start and
        // end, then the picker bounds, which read the hub's Gantt project rather than these dates.
        TxtCashflowSummary.Text = summary;

        // G-CHART-RANGE: khi S-Curve cập nhật (Gantt đổi, estimate items đổi) →
        // Histogram đồng bộ date range theo S-Curve.
        _histogramCoordinator?.SetTimeRangeOverride(data.StartDate, data.EndDate);

        // G-2026-05-21: Update DatePicker bounds; picker chưa có giá trị thì mặc định = ProjectStart/End.
        UpdateDateRangeBounds();
    }

    private void OnSCurveSegmentClicked(object? sender, SCurveSegment segment)
    {
        // The info panel and the clear button are shown together here and hidden together in
        // BtnClearHighlight_Click.
        SegmentInfoPanel.Visibility = Visibility.Visible;
        BtnClearHighlight.Visibility = Visibility.Visible;

        TxtSegmentTitle.Text = $"🔗 {segment.TaskName}";
        // At most three linked item names are listed and the rest are counted. For example, five
        // names give the first three plus " và 2 dòng khác". The count in parentheses comes from
        // LinkedItemIds.
        var details = $"Thời gian: {segment.SegmentStart:dd/MM/yyyy} → {segment.SegmentEnd:dd/MM/yyyy}\n" +
                      $"Tổng chi phí task: {FormatVndShort(segment.TaskTotalCost)} VND\n" +
                      $"Linked items ({segment.LinkedItemIds.Count}): " +
                      string.Join(", ", segment.LinkedItemNames.Take(3));
        if (segment.LinkedItemNames.Count > 3)
            details += $" và {segment.LinkedItemNames.Count - 3} dòng khác";

        TxtSegmentDetail.Text = details;
    }

    private void BtnClearHighlight_Click(object sender, RoutedEventArgs e)
    {
        // Clears the renderer's highlight and hides the panel and button opened by
        // OnSCurveSegmentClicked.
        _sCurveRenderer?.ClearHighlight();
        SegmentInfoPanel.Visibility = Visibility.Collapsed;
        BtnClearHighlight.Visibility = Visibility.Collapsed;
    }

    private void BtnToggleHistogram_Click(object sender, RoutedEventArgs e)
    {
        if (_sCurveRenderer == null) return;
        // The renderer's options are read, ShowHistogram is flipped, the options are written back
        // with SetOptions and the chart is redrawn without refreshing data.
        var opts = _sCurveRenderer.Options;
        opts.ShowHistogram = !opts.ShowHistogram;
        _sCurveRenderer.SetOptions(opts);
        _sCurveRenderer.Render();
    }

    private void RealtimeIndicator_Click(object sender, MouseButtonEventArgs e)
    {
        if (_sCurveCoordinator == null) return;
        // Flips the coordinator's realtime flag, then repaints the indicator to match; nothing
        // happens before the S-curve exists.
        _sCurveCoordinator.IsRealtimeEnabled = !_sCurveCoordinator.IsRealtimeEnabled;
        UpdateRealtimeIndicator();
    }

    private void UpdateRealtimeIndicator()
    {
        if (_sCurveCoordinator == null) return;
        // Brushes are converted from hex strings on every call. Each state sets the background,
        // border, dot, label text and label colour together.
        bool enabled = _sCurveCoordinator.IsRealtimeEnabled;
        RealtimeIndicator.Background = enabled
            ? (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#E8F5E9")!
            : (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#EEEEEE")!;
        RealtimeIndicator.BorderBrush = enabled
            ? (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#4CAF50")!
            : (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#9E9E9E")!;
        RealtimeDot.Fill = enabled
            ? (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#4CAF50")!
            : (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#9E9E9E")!;
        TxtRealtimeStatus.Text = enabled ? "Realtime" : "Tạm dừng";
        TxtRealtimeStatus.Foreground = enabled
            ? (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#2E7D32")!
            : (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#616161")!;
    }

    /// <summary>
    /// Uses the largest unit the value reaches, with its own decimals: 1,250,000,000 gives "1.25
    /// tỷ", 3,400,000 gives "3.4 tr", 12,345 gives "12 K", 950 gives "950". Separators follow the
    /// current culture. Rounding can carry a value up, so 999,999 shows as "1,000 K", and negative
    /// values fall through to the plain format.
    /// </summary>
    private static string FormatVndShort(double value)
    {
        if (value >= 1_000_000_000) return $"{value / 1_000_000_000:N2} tỷ";
        if (value >= 1_000_000) return $"{value / 1_000_000:N1} tr";
        if (value >= 1_000) return $"{value / 1_000:N0} K";
        return $"{value:N0}";
    }

    private static string SanitizeFileName(string name)
    {
        // Null or empty names become "Estimate". Every character invalid in file names, and every
        // space, becomes an underscore, so "Nhà A/B" becomes "Nhà_A_B".
        if (string.IsNullOrEmpty(name)) return "Estimate";
        foreach (var c in System.IO.Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        return name.Replace(' ', '_');
    }

    private void BtnDebugHub_Click(object sender, RoutedEventArgs e)
    {
        // Builds a diagnostic text: the readiness report, then (only when the hub has both a Gantt
        // project and an estimate version) up to five trimmed task ids with their lengths, and up
        // to five linked items showing whether their trimmed link id matches a task id.
        var hub = Bim5dIntegrationHub.Instance;
        var report = hub.GetReadinessReport();
        var sb = new System.Text.StringBuilder();
        sb.AppendLine(report);
        sb.AppendLine();

        if (hub.ActiveGanttProject is not null)
        {
            if (hub.ActiveEstimateProject?.ActiveVersion is not null)
            {
                // Ids are trimmed and null ids become empty strings, so the set and the lookups
                // below compare trimmed text. Duplicates collapse, which is why the heading says
                // unique.
                var taskIds = new System.Collections.Generic.HashSet<string>(
                    hub.ActiveGanttProject.Tasks.Select(t => (t.Id ?? "").Trim()));
                sb.AppendLine($"Gantt task IDs ({taskIds.Count} unique):");
                foreach (var tid in taskIds.Take(5))
                    sb.AppendLine($"  '{tid}' (len={tid.Length})");

                sb.AppendLine();
                sb.AppendLine($"Linked items detail:");
                int shown = 0;
                foreach (var item in hub.ActiveEstimateProject.ActiveVersion.Items)
                {
                    if (string.IsNullOrEmpty(item.LinkedTaskId)) continue;
                    // shown is counted only for items that have a link. The sixth linked item sees
                    // 5 and breaks, so at most five are listed.
                    if (shown++ >= 5) break;
                    var raw = item.LinkedTaskId!;
                    var trimmed = raw.Trim();
                    var match = taskIds.Contains(trimmed);
                    sb.AppendLine($"  Item '{item.NormCode}' → LinkedTaskId='{trimmed}' (len={trimmed.Length}) → match={match}");
                }
            }
        }

        BTMessage.Show(sb.ToString(), "Hub Debug",
            MessageButtons.OK, MessageInfo.Information);
    }

    // ========== Bước 2: Histogram event handlers ==========

    private void BtnFilterLabor_Click(object sender, RoutedEventArgs e)
        => ApplyHistogramFilter(ResourceType.Labor);

    private void BtnFilterMaterial_Click(object sender, RoutedEventArgs e)
        => ApplyHistogramFilter(ResourceType.Material);

    private void BtnFilterMachine_Click(object sender, RoutedEventArgs e)
        => ApplyHistogramFilter(ResourceType.Machine);

    private void ApplyHistogramFilter(ResourceType type)
    {
        if (_histogramCoordinator == null) return;
        // Each change is made on a clone of CurrentOptions and passed to ApplyOptions, so the
        // coordinator's current options object is never edited in place.
        var opts = _histogramCoordinator.CurrentOptions.Clone();
        opts.ResourceFilter = type;
        // Material/Machine: DisplayUnit không áp dụng → reset sang Quantity để tránh nhầm
        if (type != ResourceType.Labor)
            opts.DisplayUnit = HistogramDisplayUnit.Quantity;
        // Choosing material or machine always switches the unit to Quantity. Switching back to
        // labor keeps Quantity, and no unit button shows as active until ManDay or Manpower is
        // pressed.
        _histogramCoordinator.ApplyOptions(opts);
        // Every toolbar change ends with UpdateHistogramToolbarState so the highlighted buttons
        // match the options just applied.
        UpdateHistogramToolbarState();
    }

    private void BtnUnitManDay_Click(object sender, RoutedEventArgs e)
        => ApplyHistogramDisplayUnit(HistogramDisplayUnit.ManDay);

    private void BtnUnitManpower_Click(object sender, RoutedEventArgs e)
        => ApplyHistogramDisplayUnit(HistogramDisplayUnit.Manpower);

    private void ApplyHistogramDisplayUnit(HistogramDisplayUnit unit)
    {
        if (_histogramCoordinator == null) return;
        // Chỉ áp dụng khi filter đang Labor
        var opts = _histogramCoordinator.CurrentOptions.Clone();
        // Unit clicks are ignored unless the filter is labor, matching the disabled state
        // UpdateHistogramToolbarState gives these buttons.
        if (opts.ResourceFilter != ResourceType.Labor) return;
        opts.DisplayUnit = unit;
        _histogramCoordinator.ApplyOptions(opts);
        UpdateHistogramToolbarState();
    }

    private void BtnBinDay_Click(object sender, RoutedEventArgs e)
        => ApplyHistogramBinSize(HistogramBinSize.Day);

    private void BtnBinWeek_Click(object sender, RoutedEventArgs e)
        => ApplyHistogramBinSize(HistogramBinSize.Week);

    private void BtnBinMonth_Click(object sender, RoutedEventArgs e)
        => ApplyHistogramBinSize(HistogramBinSize.Month);

    private void ApplyHistogramBinSize(HistogramBinSize bin)
    {
        if (_histogramCoordinator == null) return;
        var opts = _histogramCoordinator.CurrentOptions.Clone();
        // Bin size applies to any resource type, so this group is never disabled.
        opts.BinSize = bin;
        _histogramCoordinator.ApplyOptions(opts);
        UpdateHistogramToolbarState();
    }

    // ========== W4: Data Source handlers ==========

    private void BtnSourceEstimate_Click(object sender, RoutedEventArgs e)
        => ApplyHistogramDataSource(HistogramDataSource.Estimate);

    private void BtnSourceSchedule_Click(object sender, RoutedEventArgs e)
        => ApplyHistogramDataSource(HistogramDataSource.Schedule);

    private void BtnSourceCompare_Click(object sender, RoutedEventArgs e)
        => ApplyHistogramDataSource(HistogramDataSource.Compare);

    private void ApplyHistogramDataSource(HistogramDataSource src)
    {
        if (_histogramCoordinator == null) return;
        var opts = _histogramCoordinator.CurrentOptions.Clone();
        // The data source goes through the same clone-and-apply path as the other toolbar groups.
        opts.DataSource = src;
        _histogramCoordinator.ApplyOptions(opts);
        UpdateHistogramToolbarState();
    }

    private void BtnPeakRules_Click(object sender, RoutedEventArgs e)
    {
        _ = Bim5dIntegrationHub.Instance;
        if (_histogramCoordinator == null) return;

        // The dialog receives the current peak rules and the current data. On OK only PeakOptions
        // changes on a clone, and the toolbar is not refreshed because no toolbar button reflects
        // peak rules.
        var currentPeak = _histogramCoordinator.CurrentOptions.PeakOptions;
        var currentData = _histogramCoordinator.CurrentData;
        var dlg = new PeakRulesDialog(currentPeak, currentData)
        {
            Owner = Window.GetWindow(this)
        };
        if (dlg.ShowDialog() == true && dlg.ResultOptions != null)
        {
            var opts = _histogramCoordinator.CurrentOptions.Clone();
            opts.PeakOptions = dlg.ResultOptions;
            _histogramCoordinator.ApplyOptions(opts);
        }
    }

    private void BtnClearBinHighlight_Click(object sender, RoutedEventArgs e)
    {
        // Clears the bin highlight and hides the button that OnHistogramBinClicked revealed.
        _histogramRenderer?.ClearHighlight();
        BtnClearBinHighlight.Visibility = Visibility.Collapsed;
    }

    // ========== AA-B3: Toàn cảnh tabs nav buttons ==========

    private void BtnOpenConstructionTab_Click(object sender, RoutedEventArgs e)
    {
        // These buttons select fixed tab indices in the view model (6, 7, 8, 9, 11 and 12), so
        // reordering the tabs means updating these numbers too.
        if (DataContext is EstimateVM vm)
        {
            vm.SelectedTabIndex = 7; // G_XD toàn cảnh
            vm.StatusMessage = "Đã mở tab Chi phí xây dựng (G_XD) toàn cảnh";
        }
    }

    // Bồi thường, GPMB (G_BT) nav button — Charts dashboard
    private void BtnOpenCompensationTab_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is EstimateVM vm)
        {
            vm.SelectedTabIndex = 6; // G_BT tại index 6
            vm.StatusMessage = "Đã mở tab Bồi thường, GPMB (G_BT)";
        }
    }

    private void BtnOpenEquipmentTab_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is EstimateVM vm)
        {
            vm.SelectedTabIndex = 8; // G_TB toàn cảnh
            vm.StatusMessage = "Đã mở tab Thiết bị (G_TB) toàn cảnh";
        }
    }

    private void BtnOpenProjectMgmtTab_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is EstimateVM vm)
        {
            vm.SelectedTabIndex = 9; // G_QLDA toàn cảnh
            vm.StatusMessage = "Đã mở tab Quản lý dự án (G_QLDA) toàn cảnh";
        }
    }

    private void BtnOpenOtherCostTab_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is EstimateVM vm)
        {
            vm.SelectedTabIndex = 11; // G_K Chi phí khác
            vm.StatusMessage = "Đã mở tab Chi phí khác (G_K) toàn cảnh";
        }
    }

    private void BtnOpenContingencyTab_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is EstimateVM vm)
        {
            vm.SelectedTabIndex = 12; // G_DP Chi phí dự phòng
            vm.StatusMessage = "Đã mở tab Chi phí dự phòng (G_DP) toàn cảnh";
        }
    }

    /// <summary>
    /// The clicked bin is not used here; this handler only reveals the clear button.
    /// </summary>
    private void OnHistogramBinClicked(object? sender, ResourceBin bin)
    {
        // Show "Clear highlight" button khi có bin selected (renderer auto-shows popup)
        BtnClearBinHighlight.Visibility = Visibility.Visible;
    }

    private void HistogramCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (_histogramRenderer == null) return;
        var w = HistogramCanvas.ActualWidth;
        var h = HistogramCanvas.ActualHeight;
        // Bỏ qua thay đổi kích thước < 5px (giống S-Curve).
        if (Math.Abs(w - _lastHistogramW) < 5 && Math.Abs(h - _lastHistogramH) < 5)
            return;
        _lastHistogramW = w;
        _lastHistogramH = h;

        if (_histogramRenderer.Data != null)
        {
            _histogramRenderer.Render();
            return;
        }
        // With no data yet, the coordinator computes it instead of the renderer redrawing an empty
        // chart.
        _histogramCoordinator?.RefreshNow();
    }

    private void OnHistogramDataUpdated(object? sender, ResourceHistogramData? data)
    {
        if (data == null)
        {
            TxtHistogramSummary.Text = "Chưa có dữ liệu";
            return;
        }
        // T-G1 (2026-05-23): format theo ValueFormat từ data (e.g. "N0", "N2").
        var fmt = data.ValueFormat;
        // Totals use the data's own format string with invariant culture, unlike FormatVndShort,
        // so separators do not depend on the user's locale.
        var ci = System.Globalization.CultureInfo.InvariantCulture;
        string summary;
        if (data.DataSource == HistogramDataSource.Compare && data.ScheduleBins != null)
        {
            // Compare: show Est + Sched + diff %
            var est = ((double)data.TotalValue).ToString(fmt, ci);
            var sched = ((double)data.TotalScheduleValue).ToString(fmt, ci);
            var diff = (data.TotalScheduleValue) - (data.TotalValue);
            // The percentage is the schedule's difference over the estimate total. For example,
            // estimate 200 and schedule 230 give "+15%". A zero or negative estimate total shows
            // 0%, and a negative difference carries its own minus sign.
            var pct = data.TotalValue > 0 ? diff / data.TotalValue * 100 : 0;
            var signDiff = diff >= 0 ? "+" : "";
            summary = $"DT: {est} | TĐ: {sched} {data.YAxisLabel} (chênh {signDiff}{pct:F0}%)";
        }
        else
        {
            var src = data.DataSource switch
            {
                HistogramDataSource.Estimate => " (Dự toán)",
                HistogramDataSource.Schedule => " (Tiến độ)",
                _ => ""
            };
            summary = ((double)data.TotalValue).ToString(fmt, ci) + " " + data.YAxisLabel + src;
        }
        // The count label depends on the source: tasks with labor for Schedule, estimate lines for
        // Compare, and contributing lines otherwise.
        var unit = data.DataSource switch
        {
            HistogramDataSource.Schedule => "task có nhân công",
            HistogramDataSource.Compare => "dòng dự toán",
            _ => "dòng đóng góp"
        };
        summary += $" · {data.ContributingItemCount} {unit}";
        // The unlinked warning is left out for Schedule, since that count is labelled by tasks
        // rather than estimate lines.
        if (data.UnlinkedItemCount > 0 && data.DataSource != HistogramDataSource.Schedule)
            summary += $" · ⚠ {data.UnlinkedItemCount} chưa link";

        if (data.PeakResult != null && data.PeakResult.TotalPeaks > 0)
            summary += $" · ⭐ {data.PeakResult.TotalPeaks} peaks";

        // Auto-switch hint
        if (_histogramCoordinator != null && _histogramCoordinator.CurrentOptions.BinSize != data.BinSize)
        {
            // When the data's bin size differs from the one requested in the options, the summary
            // names the size actually used.
            var binLabel = data.BinSize switch
            {
                HistogramBinSize.Day => "Ngày",
                HistogramBinSize.Week => "Tuần",
                HistogramBinSize.Month => "Tháng",
                _ => data.BinSize.ToString()
            };
            summary += $" · auto {binLabel}";
        }

        // A fallback reason, when present, goes first so it is read before the totals.
        if (!string.IsNullOrEmpty(data.FallbackReason))
            summary = $"⚠ {data.FallbackReason} · " + summary;

        TxtHistogramSummary.Text = summary;
    }

    /// <summary>
    /// Màu cho nút đang active trên toolbar Histogram (Filter, đơn vị, BinSize, nguồn dữ liệu).
    /// Active button: màu accent + bold; các nút còn lại về style mặc định.
    /// </summary>
    private static readonly Brush ActiveBrush = new SolidColorBrush(Color.FromRgb(0x19, 0x76, 0xD2));
    /// <summary>
    /// Paired with ActiveBrush as the text colour of the highlighted button; both are static and
    /// shared by every instance.
    /// </summary>
    private static readonly Brush ActiveForeground = Brushes.White;

    private void UpdateHistogramToolbarState()
    {
        // Recomputes every toolbar group from CurrentOptions on each call, so it must run after
        // each ApplyOptions to keep the highlighting correct.
        if (_histogramCoordinator == null) return;
        var opts = _histogramCoordinator.CurrentOptions;

        // Filter group (mutually exclusive)
        SetButtonActive(BtnFilterLabor, opts.ResourceFilter == ResourceType.Labor);
        SetButtonActive(BtnFilterMaterial, opts.ResourceFilter == ResourceType.Material);
        SetButtonActive(BtnFilterMachine, opts.ResourceFilter == ResourceType.Machine);

        // T-RENAME-1 (2026-05-23): DisplayUnit chỉ apply Labor → disable khi filter khác Labor
        bool laborActive = opts.ResourceFilter == ResourceType.Labor;
        // With a non-labor filter the unit buttons are disabled, their group is dimmed to half
        // opacity and neither is shown as active.
        BtnUnitManDay.IsEnabled = laborActive;
        BtnUnitManpower.IsEnabled = laborActive;
        UnitGroupBorder.Opacity = laborActive ? 1.0 : 0.5;
        SetButtonActive(BtnUnitManDay, laborActive && opts.DisplayUnit == HistogramDisplayUnit.ManDay);
        SetButtonActive(BtnUnitManpower, laborActive && opts.DisplayUnit == HistogramDisplayUnit.Manpower);

        // BinSize group
        SetButtonActive(BtnBinDay, opts.BinSize == HistogramBinSize.Day);
        SetButtonActive(BtnBinWeek, opts.BinSize == HistogramBinSize.Week);
        SetButtonActive(BtnBinMonth, opts.BinSize == HistogramBinSize.Month);

        // T-RENAME-2 (2026-05-23): DataSource chỉ apply Labor → disable khi filter khác Labor
        bool laborActive2 = opts.ResourceFilter == ResourceType.Labor;
        BtnSourceEstimate.IsEnabled = laborActive2;
        BtnSourceSchedule.IsEnabled = laborActive2;
        BtnSourceCompare.IsEnabled = laborActive2;
        SourceGroupBorder.Opacity = laborActive2 ? 1.0 : 0.5;
        // With a non-labor filter, Estimate is shown as active whatever source is stored in the
        // options.
        var activeSource = laborActive2 ? opts.DataSource : HistogramDataSource.Estimate;
        SetButtonActive(BtnSourceEstimate, activeSource == HistogramDataSource.Estimate);
        SetButtonActive(BtnSourceSchedule, activeSource == HistogramDataSource.Schedule);
        SetButtonActive(BtnSourceCompare, activeSource == HistogramDataSource.Compare);
    }

    private static void SetButtonActive(Button btn, bool active)
    {
        // Null buttons are ignored.
        if (btn is null) return;
        if (active)
        {
            btn.Background = ActiveBrush;
            btn.Foreground = ActiveForeground;
            btn.FontWeight = FontWeights.SemiBold;
        }
        else
        {
            // Reset về style mặc định (ToolBtn implicit style)
            btn.ClearValue(Control.BackgroundProperty);
            btn.ClearValue(Control.ForegroundProperty);
            btn.ClearValue(Control.FontWeightProperty);
        }
    }

    // ===================================================================
    // DAY 6: EXPORT REPORT — gom các báo cáo đã chọn vào 1 workbook
    // ===================================================================

    private void BtnExportReport_Click(object sender, RoutedEventArgs e)
    {
        var vm = ViewModel;
        // Export requires a project with an active version holding at least one item; otherwise a
        // message is shown and nothing is written.
        if (vm?.Project is null)
        {
            BTMessage.Show("Chưa có dự án để xuất báo cáo.",
                "Thông báo", MessageButtons.OK, MessageInfo.Information);
            return;
        }

        // Fix 3: Warn if project has no line items — tránh xuất các sheet rỗng vô nghĩa.
        if (vm.Project.ActiveVersion is null || vm.Project.ActiveVersion.Items.Count == 0)
        {
            BTMessage.Show("Dự án chưa có dòng dự toán nào.",
                "Thông báo", MessageButtons.OK, MessageInfo.Information);
            return;
        }

        // The user picks report ids from the dialog's default catalog, and ExportOrder later puts
        // them in a fixed order.
        var selectionDlg = new ExportSelectionDialog(ExportSelectionDialog.DefaultCatalog())
        {
            Owner = Window.GetWindow(this)
        };
        if (selectionDlg.ShowDialog() != true)
            return;
        var selectedIds = selectionDlg.SelectedIds;

        var defaultDir = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "GalvoFen_Reports");
        // CreateDirectory does nothing if the folder already exists, so the default folder is
        // always there for the save dialog.
        Directory.CreateDirectory(defaultDir);

        // The suggested name joins the sanitized project name with a minute-resolution timestamp,
        // so a project "Nhà A" exported at 14:05 gets BaoCao_Nhà_A_, the yyyyMMdd date, then
        // _1405.xlsx.
        var saveDlg = new SaveFileDialog
        {
            Filter = "Excel files (*.xlsx)|*.xlsx",
            Title = "Lưu báo cáo dự toán",
            FileName = $"BaoCao_{SanitizeFileName(vm.Project.Name)}_{DateTime.Now:yyyyMMdd_HHmm}.xlsx",
            InitialDirectory = defaultDir
        };
        if (saveDlg.ShowDialog() != true)
            return;

        // BUG-FIX-IMPROVE-11 (Sprint-3): Save As + wait cursor trong lúc xuất để user biết đang xử lý.
        Cursor = Cursors.Wait;
        // Temporary files from CopyFromService are collected here and deleted in finally whatever
        // happens. Errors from individual reports go to skipped instead of stopping the export.
        var sw = Stopwatch.StartNew();
        var tempFiles = new List<string>();
        var skipped = new List<string>();
        int sheetCount = 0;
        try
        {
            using (var master = new XLWorkbook())
            {
                var project = vm.Project;
                foreach (var id in ExportOrder(selectedIds))
                {
                    try
                    {
                        // Each report adds the number of sheets it produced; a report with no data
                        // adds 0 and simply does not appear in the workbook.
                        sheetCount += ExportOne(id, project, vm, master, tempFiles);
                    }
                    catch (Exception ex)
                    {
                        // A failing report is recorded with its id and message, and the loop
                        // continues with the next report.
                        skipped.Add($"• {id}: {ex.Message}");
                    }
                }

                // If no sheet was produced, no file is written and the collected reasons are
                // shown. An empty reason list means every selected report simply had no data.
                if (sheetCount == 0)
                {
                    BTMessage.Show("Không có sheet nào được tạo. Có thể các mục đã chọn chưa có dữ liệu.\n\n" +
                                   string.Join("\n", skipped),
                        "Xuất báo cáo", MessageButtons.OK, MessageInfo.Warning);
                    return;
                }

                master.SaveAs(saveDlg.FileName);
                sw.Stop();

                var msg = $"✓ Đã xuất {sheetCount} sheet!\n\n" +
                          $"📁 File: {saveDlg.FileName}\n" +
                          $"⏱ Thời gian: {sw.ElapsedMilliseconds:N0} ms";
                if (skipped.Count > 0)
                    msg += "\n\n⚠ Một số mục bị bỏ qua:\n" + string.Join("\n", skipped);

                // With OpenAfter, the file opens in its associated application through the shell
                // and the summary message, including any skipped reports, is not shown.
                if (selectionDlg.OpenAfter)
                    Process.Start(new ProcessStartInfo { FileName = saveDlg.FileName, UseShellExecute = true });
                else
                    BTMessage.Show(msg, "Xuất báo cáo thành công", MessageButtons.OK, MessageInfo.Success);
            }
        }
        catch (Exception ex)
        {
            // Errors from creating or saving the workbook or starting the viewer land here;
            // per-report errors were already caught inside the loop.
            BTMessage.ShowError("Lỗi xuất báo cáo:\n\n" + ex.Message, ex);
        }
        finally
        {
            Cursor = Cursors.Arrow;
            // Delete errors are swallowed, so one locked temporary file cannot stop cleanup of the
            // others or raise an error after the export.
            foreach (var tmp in tempFiles)
            {
                try
                {
                    if (File.Exists(tmp))
                        File.Delete(tmp);
                }
                catch
                {
                }
            }
        }
    }

    private static IEnumerable<string> ExportOrder(HashSet<string> ids)
    {
        // Only selected ids are yielded, in this fixed order. Ids not in the list are never
        // exported, and none repeats because the input is a set.
        var order = new[]
        {
            "duToan", "haoPhi", "vatLieu", "nhanCong", "may", "phanTichVatTu", "muc", "ct", "dgct",
            "duthau", "thduthau", "truotgia", "goithauxd", "goithautb", "tmdt", "scurve", "histogram"
        };
        foreach (var id in order)
        {
            if (ids.Contains(id))
                yield return id;
        }
    }

    private int ExportOne(string id, EstimateProject project, EstimateVM vm, XLWorkbook master, List<string> tempFiles)
    {
        // Returns the number of sheets added to master; unknown ids return 0.
        switch (id)
        {
            // duToan and phanTichVatTu both run the full report export and keep a different sheet
            // by name, so selecting both runs that export twice into two temporary files.
            case "duToan":
            case "phanTichVatTu":
                return CopyFromService(master, tempFiles,
                    tmp => new EstimateReportService().ExportFullReport(project, tmp),
                    id == "duToan" ? new[] { "Tổng hợp dự toán" } : new[] { "Phân tích vật tư" });
            // Service reports without a name filter copy every sheet of the file they produce.
            case "muc":
                return CopyFromService(master, tempFiles,
                    tmp => new EstimateReportService().ExportMucEstimateSummary(project, tmp));
            case "ct":
                return CopyFromService(master, tempFiles,
                    tmp => new CtSummaryReportService().ExportCtEstimateSummary(project, tmp));
            case "dgct":
                return CopyFromService(master, tempFiles,
                    tmp => new UnitPriceDetailReportService().ExportUnitPriceDetail(project, tmp));
            case "duthau":
                return CopyFromService(master, tempFiles,
                    tmp => new BidTableReportService().ExportBidTable(project, tmp));
            case "thduthau":
                return CopyFromService(master, tempFiles,
                    tmp => new BidSummaryReportService().ExportBidSummary(project, tmp));
            case "truotgia":
                return CopyFromService(master, tempFiles,
                    tmp => new EscalationReportService().ExportEscalation(project, tmp));
            case "goithauxd":
                return CopyFromService(master, tempFiles,
                    tmp => new ConstructionPackageReportService().ExportConstructionPackage(project, tmp));
            case "goithautb":
                return CopyFromService(master, tempFiles,
                    tmp => new EquipmentPackageReportService().ExportEquipmentPackage(project, tmp));
            case "tmdt":
                return CopyFromService(master, tempFiles,
                    tmp => new TotalInvestmentReportService().ExportTotalInvestment(project, tmp));
            case "haoPhi":
                // These cases build sheets directly from view model collections or freshly
                // computed chart data, without temporary files.
                return BuildMaterialBreakdownSheet(master, vm);
            case "vatLieu":
                return BuildPriceCompareSheet(master, "Tổng hợp Vật liệu", vm.MaterialSummaryRows);
            case "nhanCong":
                return BuildPriceCompareSheet(master, "Tổng hợp Nhân công", vm.LaborSummaryRows);
            case "may":
                return BuildPriceCompareSheet(master, "Tổng hợp Máy thi công", vm.MachineSummaryRows);
            case "scurve":
                return BuildSCurveSheet(master, project);
            case "histogram":
                return BuildHistogramSheet(master, project);
            default:
                return 0;
        }
    }

    /// <summary>
    /// Gọi service xuất ra file tạm rồi copy các sheet (lọc theo <paramref name="wanted"/> nếu có) vào workbook chính.
    /// </summary>
    private static int CopyFromService(XLWorkbook master, List<string> tempFiles, Action<string> exportToTemp, string[]? wanted = null)
    {
        // Each call uses a new GUID-named file in the temp folder and registers it in tempFiles
        // before exporting, so it is deleted even if the export throws.
        var tmp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"inb_{Guid.NewGuid():N}.xlsx");
        tempFiles.Add(tmp);
        exportToTemp(tmp);
        // A service that writes no file contributes no sheets.
        if (!File.Exists(tmp))
            return 0;

        int copied = 0;
        // The temporary workbook is opened and disposed here, which releases it before the
        // caller's finally block deletes it.
        using (var src = new XLWorkbook(tmp))
        {
            foreach (var ws in src.Worksheets)
            {
                // Sheets are matched by exact name against wanted. With no list every sheet is
                // copied, each under a name made unique within master.
                if (wanted is null || wanted.Contains(ws.Name))
                {
                    ws.CopyTo(master, UniqueSheetName(master, ws.Name));
                    copied++;
                }
            }
        }
        return copied;
    }

    private static string UniqueSheetName(XLWorkbook wb, string baseName)
    {
        // Sheet names may not contain \ / : * ? [ ] or exceed 31 characters, so those characters
        // become spaces, the result is trimmed and cut to 31, and an empty result becomes "Sheet".
        var clean = new string(baseName.Select(c => "\\/:*?[]".IndexOf(c) >= 0 ? ' ' : c).ToArray()).Trim();
        if (clean.Length > 31)
            clean = clean.Substring(0, 31);
        if (clean.Length == 0)
            clean = "Sheet";

        var name = clean;
        int n = 2;
        // Collisions are checked case-insensitively, and suffixes count up from 2. A second
        // "S-Curve" becomes "S-Curve (2)" and a third "S-Curve (3)".
        while (wb.Worksheets.Any(w => string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            var suffix = $" ({n++})";
            // The base is shortened so base plus suffix still fits in 31 characters; a
            // 31-character base with the 4-character suffix " (2)" keeps its first 27 characters.
            var head = clean.Length + suffix.Length > 31 ? clean.Substring(0, 31 - suffix.Length) : clean;
            name = head + suffix;
        }
        return name;
    }

    private static int BuildMaterialBreakdownSheet(XLWorkbook master, EstimateVM vm)
    {
        // Rows come from the view model's computed breakdown; null or empty means no sheet and a
        // return of 0.
        var rows = vm.MaterialBreakdownRows;
        if (rows == null || rows.Count == 0)
            return 0;

        var ws = master.AddWorksheet(UniqueSheetName(master, "Hao phí vật tư"));
        int r = 1;
        // Title on row 1, merged across the eight columns, then headers on row 3 and data from row
        // 4.
        ws.Cell(r, 1).Value = "BẢNG HAO PHÍ VẬT TƯ";
        ws.Range(r, 1, r, 8).Merge();
        ws.Cell(r, 1).Style.Font.Bold = true;
        ws.Cell(r, 1).Style.Font.FontSize = 14;
        ws.Cell(r, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        r += 2;

        WriteHeaderRow(ws, r, new[] { "STT", "Mã hiệu", "Nội dung", "ĐVT", "Định mức", "Khối lượng", "Đơn giá", "Thành tiền" });
        r++;
        int firstDataRow = r;

        foreach (var row in rows)
        {
            ws.Cell(r, 1).Value = row.Stt;
            ws.Cell(r, 2).Value = row.Code;
            ws.Cell(r, 3).Value = row.Name;
            ws.Cell(r, 4).Value = row.Unit;
            // Optional numbers are written only when present, leaving empty cells rather than
            // zeros.
            if (row.Norm.HasValue)
                ws.Cell(r, 5).Value = row.Norm.Value;
            if (row.TotalConsumption.HasValue)
                ws.Cell(r, 6).Value = row.TotalConsumption.Value;
            if (row.UnitPrice.HasValue)
                ws.Cell(r, 7).Value = row.UnitPrice.Value;
            if (row.Amount.HasValue)
                ws.Cell(r, 8).Value = row.Amount.Value;
            // Work item rows are bolded across all eight columns.
            if (row.IsWorkItem)
                ws.Range(r, 1, r, 8).Style.Font.Bold = true;
            r++;
        }

        // Columns 5 to 8 of the data rows get a thousands format with up to four decimals.
        ws.Range(firstDataRow, 5, r - 1, 8).Style.NumberFormat.Format = "#,##0.####";
        ws.Columns().AdjustToContents();
        return 1;
    }

    private static int BuildPriceCompareSheet(XLWorkbook master, string title, IEnumerable<PriceCompareRow>? source)
    {
        // The source is materialized once; null gives an empty list and therefore no sheet.
        var rows = source?.ToList() ?? new List<PriceCompareRow>();
        if (rows.Count == 0)
            return 0;

        var ws = master.AddWorksheet(UniqueSheetName(master, title));
        int r = 1;
        ws.Cell(r, 1).Value = title.ToUpperInvariant();
        ws.Range(r, 1, r, 10).Merge();
        ws.Cell(r, 1).Style.Font.Bold = true;
        ws.Cell(r, 1).Style.Font.FontSize = 14;
        ws.Cell(r, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        r += 2;

        WriteHeaderRow(ws, r, new[]
        {
            "STT", "Mã hiệu", "Tên", "ĐVT", "Khối lượng", "Giá gốc", "Giá thông báo", "Chênh đơn giá", "Tổng chênh", "Nguồn giá"
        });
        r++;
        int firstDataRow = r;

        foreach (var row in rows)
        {
            ws.Cell(r, 1).Value = row.Stt;
            ws.Cell(r, 2).Value = row.Code;
            ws.Cell(r, 3).Value = row.Name;
            ws.Cell(r, 4).Value = row.Unit;
            ws.Cell(r, 5).Value = row.Quantity;
            ws.Cell(r, 6).Value = row.BasePrice;
            ws.Cell(r, 7).Value = row.AnnouncedPrice;
            ws.Cell(r, 8).Value = row.UnitDiff;
            ws.Cell(r, 9).Value = row.TotalDiff;
            // Column 10 combines the row's source document and price location into one italic
            // label.
            ws.Cell(r, 10).Value = PriceSourceLabeler.Combine(row.SourceDocument, row.PriceSourceLocation);
            ws.Cell(r, 10).Style.Font.Italic = true;
            r++;
        }

        // The total row goes directly below the last data row, with a SUM over column I: data in
        // rows 4 to 10 gives SUM(I4:I10) in row 11.
        if (r > firstDataRow)
        {
            ws.Cell(r, 3).Value = "TỔNG CỘNG";
            ws.Cell(r, 9).FormulaA1 = $"SUM(I{firstDataRow}:I{r - 1})";
            ws.Range(r, 1, r, 9).Style.Font.Bold = true;
        }

        // The range runs to r, so the total row also gets the thousands format.
        ws.Range(firstDataRow, 5, r, 9).Style.NumberFormat.Format = "#,##0";
        ws.Columns().AdjustToContents();
        return 1;
    }

    private int BuildSCurveSheet(XLWorkbook master, EstimateProject project)
    {
        // Uses the tracked Gantt project or the hub's loaded one, and computes new S-curve data
        // with both trailing arguments null instead of reusing the chart's data.
        var gantt = _ganttProject ?? Bim5dIntegrationHub.Instance.GetOrLoadGanttProject();
        var data = SCurveDataService.Instance.Compute(project, gantt, null, null);
        // Null data or no cumulative points means no sheet.
        if (data == null || data.CumulativePoints.Count == 0)
            return 0;

        var ws = master.AddWorksheet(UniqueSheetName(master, "S-Curve"));
        int r = 1;
        ws.Cell(r, 1).Value = "S-CURVE CASHFLOW (dòng tiền tích lũy)";
        ws.Range(r, 1, r, 4).Merge();
        ws.Cell(r, 1).Style.Font.Bold = true;
        ws.Cell(r, 1).Style.Font.FontSize = 14;
        ws.Cell(r, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        r++;

        ws.Cell(r, 1).Value = $"Tổng chi phí: {data.TotalCost:#,##0} đồng  •  {data.StartDate:dd/MM/yyyy} → {data.EndDate:dd/MM/yyyy}";
        ws.Range(r, 1, r, 4).Merge();
        ws.Cell(r, 1).Style.Font.Italic = true;
        r += 2;

        WriteHeaderRow(ws, r, new[] { "Ngày", "Chi phí ngày", "Lũy kế", "% Hoàn thành" });
        r++;
        int firstDataRow = r;

        // Daily values are summed per calendar date, so several points on one day give a single
        // figure. A cumulative date with no daily entry leaves column 2 empty.
        var dailyByDate = data.DailyPoints
            .GroupBy(p => p.Date.Date)
            .ToDictionary(g => g.Key, g => g.Sum(p => p.Value));

        foreach (var point in data.CumulativePoints)
        {
            ws.Cell(r, 1).Value = point.Date;
            ws.Cell(r, 1).Style.DateFormat.Format = "dd/MM/yyyy";
            if (dailyByDate.TryGetValue(point.Date.Date, out var daily))
                ws.Cell(r, 2).Value = daily;
            ws.Cell(r, 3).Value = point.Value;
            // PercentOfTotal is divided by 100 because the percent cell format multiplies by 100:
            // 45.2 is stored as 0.452 and shown as 45.2%.
            ws.Cell(r, 4).Value = point.PercentOfTotal / 100;
            r++;
        }

        ws.Range(firstDataRow, 2, r - 1, 3).Style.NumberFormat.Format = "#,##0";
        ws.Range(firstDataRow, 4, r - 1, 4).Style.NumberFormat.Format = "0.0%";
        ws.Columns().AdjustToContents();
        return 1;
    }

    private int BuildHistogramSheet(XLWorkbook master, EstimateProject project)
    {
        // Builds fixed options instead of using the toolbar's current ones, so this sheet is
        // always weekly labor manpower from estimate data, whatever the chart shows.
        var gantt = _ganttProject ?? Bim5dIntegrationHub.Instance.GetOrLoadGanttProject();
        var options = new ResourceHistogramOptions
        {
            ResourceFilter = ResourceType.Labor,
            DisplayUnit = HistogramDisplayUnit.Manpower,
            BinSize = HistogramBinSize.Week,
            DataSource = HistogramDataSource.Estimate,
            WorkHoursPerDay = 8,
            PeakOptions = new PeakDetectionOptions
            {
                UseTopN = true,
                TopN = 3
            }
        };
        var data = ResourceHistogramDataService.Instance.Compute(project, gantt, options, null, null);
        // Null data, null bins or an empty bin list means no sheet.
        if (data == null || data.Bins == null || data.Bins.Count == 0)
            return 0;

        var ws = master.AddWorksheet(UniqueSheetName(master, "Biểu đồ Tài nguyên"));
        int r = 1;
        ws.Cell(r, 1).Value = "BIỂU ĐỒ TÀI NGUYÊN (nhân lực theo tuần)";
        ws.Range(r, 1, r, 5).Merge();
        ws.Cell(r, 1).Style.Font.Bold = true;
        ws.Cell(r, 1).Style.Font.FontSize = 14;
        ws.Cell(r, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        r += 2;

        WriteHeaderRow(ws, r, new[] { "Kỳ", "Từ ngày", "Đến ngày", "Giá trị", "Đỉnh (peak)?" });
        r++;
        int firstDataRow = r;

        foreach (var bin in data.Bins)
        {
            ws.Cell(r, 1).Value = bin.Label;
            ws.Cell(r, 2).Value = bin.BinStart;
            ws.Cell(r, 2).Style.DateFormat.Format = "dd/MM/yyyy";
            ws.Cell(r, 3).Value = bin.BinEnd;
            ws.Cell(r, 3).Style.DateFormat.Format = "dd/MM/yyyy";
            ws.Cell(r, 4).Value = bin.Value;
            ws.Cell(r, 5).Value = bin.IsPeak ? "★" : "";
            // Peak bins get a star in column 5 and a filled background across all five columns.
            if (bin.IsPeak)
                ws.Range(r, 1, r, 5).Style.Fill.BackgroundColor = XLColor.FromArgb(255, 242, 204);
            r++;
        }

        ws.Range(firstDataRow, 4, r - 1, 4).Style.NumberFormat.Format = "#,##0.##";
        ws.Columns().AdjustToContents();
        return 1;
    }

    private static void WriteHeaderRow(IXLWorksheet ws, int row, string[] headers)
    {
        // Headers start at column 1 of the given row; each cell is bold, filled, centered and
        // outlined.
        for (int i = 0; i < headers.Length; i++)
        {
            var cell = ws.Cell(row, i + 1);
            cell.Value = headers[i];
            cell.Style.Font.Bold = true;
            cell.Style.Fill.BackgroundColor = XLColor.FromArgb(217, 225, 242);
            cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            cell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        }
    }

    // ========== Undo/Redo history menu ==========

    private void BtnUndoHistory_Click(object sender, RoutedEventArgs e)
        => ShowHistoryMenu(sender, true);

    private void BtnRedoHistory_Click(object sender, RoutedEventArgs e)
        => ShowHistoryMenu(sender, false);

    private void ShowHistoryMenu(object sender, bool isUndo)
    {
        var vm = ViewModel;
        if (vm?.Project is null)
            return;

        // Builds the undo or redo list from the view model; an empty list sets a status message
        // instead of opening a menu.
        var entries = isUndo ? vm.BuildUndoOnlyHistoryEntries() : vm.BuildRedoOnlyHistoryEntries();
        if (entries.Count == 0)
        {
            vm.StatusMessage = isUndo ? "Chưa có lịch sử để Undo." : "Chưa có lịch sử để Redo.";
            return;
        }

        // The style is looked up by key with TryFindResource, which returns null when no such
        // resource exists, leaving the default menu style.
        var menu = new ContextMenu
        {
            Style = TryFindResource("BeltarixContextMenu") as Style
        };
        foreach (var entry in entries)
        {
            menu.Items.Add(new MenuItem
            {
                Header = entry.Label,
                Command = vm.JumpToUndoHistoryCommand,
                CommandParameter = entry
            });
        }
        // The menu is placed against the clicked button; the cast gives null for a sender that is
        // not a UIElement.
        menu.PlacementTarget = sender as UIElement;
        menu.IsOpen = true;
    }

    // ========== Theo dõi sửa ô trong bảng dự toán ==========

    private void EditableCell_GotFocus(object sender, RoutedEventArgs e)
    {
        // Edits are tracked only for elements whose Tag holds the field name and whose DataContext
        // is an estimate item; anything else is ignored.
        if (sender is not FrameworkElement fe) return;
        if (fe.Tag is not string field) return;
        if (fe.DataContext is not EstimateItem item) return;
        ViewModel?.BeginCellEdit(item, field);
    }

    private void EditableCell_LostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe) return;
        if (fe.Tag is not string field) return;
        if (fe.DataContext is not EstimateItem item) return;

        // A TextBox pushes its text to the source before EndCellEdit, so the view model sees the
        // final value even if the binding has not updated yet.
        if (sender is TextBox tb)
            tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();

        ViewModel?.EndCellEdit(item, field);
    }
}
