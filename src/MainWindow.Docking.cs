/*
 * Wires the main window's docking layout, appends model files to the project and viewer, opens the
 * single-instance 4D, 5D and BoQ editor tabs, animates the notification bell and guards window
 * close. A model goes through AppendIfcFileAsync: the extension is checked, a project is ensured,
 * IFC input is converted to a cached .frag through IfcFragCacheService and ConvertIfc, the result
 * is imported into storage with its property sets, and a loadFrag message goes to the viewer.
 * TogglePanel and the Open* methods rely on _dockManager and _editorPanel, which
 * BuildDockingLayout assigns. On close, a SessionEnding handler set up in OnInitialized decides
 * through _closeGuardSessionEnding whether OnClosing prompts to save and closes child windows, and
 * OnClosed then shuts the application down.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace GalvoFen;

public partial class MainWindow
{
    /// <summary>
    /// Returns without loading anything on an unsupported extension, when no project is open and
    /// creating one is declined, on a failed conversion the user doesn't override, or when the
    /// import throws. The extension is lowercased first, so ".IFC" is accepted.
    /// </summary>
    public async Task AppendIfcFileAsync(string filePath)
    {
        var ext = Path.GetExtension(filePath).ToLower();
        var fileName = Path.GetFileName(filePath);
        // Only .ifc, .ifczip and .frag pass; a .frag skips conversion and is imported as given.
        if (ext != ".ifc" && ext != ".ifczip" && ext != ".frag")
        {
            BTMessage.Show(
                $"\"{fileName}\" không phải file mô hình.\n\nGalvoFen nhận file .ifc, .ifczip hoặc .frag.",
                "Append mô hình", MessageButtons.OK, MessageInfo.Warning);
            return;
        }

        // CreateNewProject is called only when no project is open; if it returns false the append
        // stops.
        if (Services.ProjectContext.Current == null && !Services.FileMenuCommands.CreateNewProject())
            return;

        string transferPath = filePath;
        if (ext == ".ifc" || ext == ".ifczip")
        {
            // EnsureUpToDateAsync gets a callback that runs ConvertIfc for this IFC and its
            // resolved .frag path, with the reason string supplied by the service.
            var fragPath = await Services.IfcFragCacheService.ResolveFragPathAsync(filePath);
            var ifcPath = filePath;
            var prepared = await Services.IfcFragCacheService.EnsureUpToDateAsync(ifcPath, fragPath, reason =>
                ConvertIfc(ifcPath, fragPath, reason));

            // FailedOldAvailable means this conversion failed but an earlier .frag exists; any
            // answer but Yes stops. The text depends on _lastConvertCancelled and adds a summary
            // of _lastConvertError only when that summary is non-empty.
            if (prepared == Services.IfcFragCacheService.PrepareResult.FailedOldAvailable)
            {
                var failDetail = ConvertErrorSummary(_lastConvertError);
                if (BTMessage.Show(
                        (_lastConvertCancelled
                            ? "Bạn đã dừng convert — file IFC chưa được tạo lại .frag.\n\n"
                            : $"Không convert lại được file IFC.{(failDetail.Length > 0 ? "\nLý do: " + failDetail : "")}\n\n")
                        + "Vẫn còn bản .frag của lần convert trước, nhưng bản này có thể KHÔNG khớp với nội dung IFC hiện tại (mô hình/thông số của lần xuất trước).\n\nMở tạm bản .frag cũ?",
                        _lastConvertCancelled ? "Đã dừng convert" : "Convert thất bại",
                        MessageButtons.YesNo, MessageInfo.Warning) != MessageResult.Yes)
                    return;
            }
            else if (prepared == Services.IfcFragCacheService.PrepareResult.Failed)
            {
                // A cancelled or already reported failure needs no further message.
                // Only fall back to our own dialog when nothing reported it yet.
                if (_lastConvertCancelled || _lastConvertReported)
                    return;

                // With error text, the detailed error dialog is shown with the raw text wrapped in
                // an Exception; without it, a generic error box.
                if (!string.IsNullOrEmpty(_lastConvertError))
                {
                    var detail = ConvertErrorSummary(_lastConvertError);
                    BTMessage.ShowError(
                        $"Convert thất bại — không tạo được .frag từ file IFC:\n{Path.GetFileName(ifcPath)}{(detail.Length > 0 ? "\n\nLý do: " + detail : "")}\n\nBấm \"Copy chi tiết lỗi\" để gửi cho bộ phận hỗ trợ nếu cần.",
                        new Exception(_lastConvertError), "Convert thất bại", this);
                }
                else
                {
                    BTMessage.Show("Convert thất bại!", "Lỗi", MessageButtons.OK, MessageInfo.Error);
                }
                return;
            }

            // From here on the .frag, not the IFC, is imported, and its file name is used for the
            // library entry and the viewer.
            transferPath = fragPath;
            fileName = Path.GetFileName(fragPath);
        }

        // Persist into the project library.
        string modelId;
        try
        {
            // The returned model id keys both the viewer cache lookup and the path sent to the
            // viewer. Property sets load only when a cached psets file already exists for that id;
            // any exception from import or property load aborts before the viewer hears of the
            // model.
            modelId = await Services.IfcStorageService.ImportAsync(transferPath, fileName);
            var psetsJson = Services.IfcStorageService.GetViewerCachePsetsPath(modelId);
            if (File.Exists(psetsJson))
                await Services.PsetsDataService.Instance.LoadAsync(psetsJson, modelId, fileName);
        }
        catch (Exception saveEx)
        {
            BTMessage.ShowError($"Không lưu được file IFC vào project: {saveEx.Message}", saveEx, "Lỗi");
            return;
        }

        // The viewer panel is told a load is starting, then loadFrag is sent with an id-based
        // path: model id "abc" gives "abc.frag", with showModel true.
        _editorPanel?.ViewerPanel?.NotifyModelLoading(fileName);
        await SendToViewer("loadFrag", new
        {
            path = modelId + ".frag",
            fileName = fileName,
            modelId = modelId,
            showModel = true
        });
    }

    private void ButtonLicenseInfo_Click(object sender, RoutedEventArgs e)
    {
        // When activation is needed, the activation dialog takes the place of the info window;
        // both are modal and owned by this window.
        var svc = License.LicenseService.Current;

        // No license => open the activation window directly.
        if (svc.NeedsActivation)
        {
            new License.ActivationDialog { Owner = this }.ShowDialog();
            return;
        }

        var win = new License.LicenseInfoWindow { Owner = this };
        win.ShowDialog();
    }

    private void ButtonHelp_Click(object sender, RoutedEventArgs e)
    {
        var win = new HelpInfoWindow { Owner = this };
        win.ShowDialog();
    }

    private void ButtonNotify_Click(object sender, RoutedEventArgs e)
    {
        var win = new NotifyWindow { Owner = this };
        win.ShowDialog();
    }

    /// <summary>
    /// Sync the top-bar notification bell from the notification center. The bell shakes
    /// while there is a notification and stops otherwise.
    /// </summary>
    private void RefreshNotifyState()
    {
        bool any = Services.NotificationCenterService.HasNotification;
        // Tag carries the icon resource: GeoNotify2 while notifications exist, GeoNotify1
        // otherwise.
        ButtonNotify.Tag = Application.Current.Resources[any ? "GeoNotify2" : "GeoNotify1"];
        ButtonNotify.ToolTip = any
            ? "Có thông báo mới - bấm để xem"
            : "Không có thông báo mới";
        if (any)
            StartBellShake();
        else
            StopBellShake();
    }

    private void StartBellShake()
    {
        // A live timer means the bell is already shaking; returning keeps a second timer from
        // being created.
        if (_bellShakeTimer != null) return;

        // A new RotateTransform about the button centre (0.5, 0.5) is installed on each start, and
        // PingBell closes over it.
        var rotate = new RotateTransform();
        ButtonNotify.RenderTransformOrigin = new Point(0.5, 0.5);
        ButtonNotify.RenderTransform = rotate;

        void PingBell()
        {
            // Each ping jumps to 16 degrees and eases back to 0 over 900 ms with an elastic ease
            // of 3 oscillations, which ends well within the 4-second timer interval.
            rotate.Angle = 16;
            System.Windows.Media.Animation.DoubleAnimation anim = new(16, 0, TimeSpan.FromMilliseconds(900))
            {
                EasingFunction = new System.Windows.Media.Animation.ElasticEase { Oscillations = 3, Springiness = 6, EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
            };
            rotate.BeginAnimation(RotateTransform.AngleProperty, anim);
        }

        // One ping right away, then one per timer tick until StopBellShake.
        PingBell();
        _bellShakeTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        _bellShakeTimer.Tick += (_, _) => PingBell();
        _bellShakeTimer.Start();
    }

    private void StopBellShake()
    {
        // Clearing the field lets the next StartBellShake build a new timer; switching to
        // Transform.Identity stops any leftover angle from being drawn.
        _bellShakeTimer?.Stop();
        _bellShakeTimer = null;
        ButtonNotify.RenderTransform = Transform.Identity;
    }

    /// <summary>
    /// The ids registered here with AddPanel ("property", "find", "set", "qto", "clash") are the
    /// ids TogglePanel looks up; the group names assigned to tabs elsewhere in this class are "3D",
    /// "4D", "5D" and "BOQ".
    /// </summary>
    private void BuildDockingLayout()
    {
        // Create the docking manager and put it inside the DockingHost grid
        _dockManager = new Controls.DockingManager();
        DockingHost.Children.Add(_dockManager);

        // EditorPanel hosts the header area (viewer); its ContentHost is the document area.
        _editorPanel = new EditorPanel { DataContext = _vm };
        _dockManager.HeaderArea.Content = _editorPanel;
        _dockManager.EditorArea.Content = _editorPanel.ContentHost;
        // A dock drag starts a viewer snapshot and the drop ends it; the async begin call is not
        // awaited, and the null-conditionals cover a missing viewer panel.
        _dockManager.DragStarted += () => _editorPanel?.ViewerPanel?.BeginDragSnapshotAsync();
        _dockManager.DragEnded += () => _editorPanel?.ViewerPanel?.EndDragSnapshot();

        // Wire ViewerPanel command events
        _editorPanel.ViewerPanel.AppendIfcRequested += (s, _) => BtnOpenIfc_Click(s, new RoutedEventArgs());

        _editorPanel.ViewerPanel.FindPanelRequested += (_, _) => TogglePanel("find");
        _editorPanel.ViewerPanel.BrowserPanelRequested += (_, _) => TogglePanel("qto");
        _editorPanel.ViewerPanel.SetPanelRequested += (_, _) => TogglePanel("set");
        _editorPanel.ViewerPanel.PropertiesPanelRequested += (_, _) => TogglePanel("property");
        _editorPanel.ViewerPanel.ClashPanelRequested += (_, _) => TogglePanel("clash");
        // BoQ opens as an editor tab, so its request goes to OpenBoqUC rather than TogglePanel.
        _editorPanel.ViewerPanel.BoqPanelRequested += (_, _) => OpenBoqUC();

        // Create UserControl panels and inject ViewModels from host
        var propertyPanelUC = new PropertyUC();
        propertyPanelUC.SetViewModel(_vm.propertyVM);
        var findPanelUC = new FindUC();
        findPanelUC.SetViewModel(_vm.findVM);
        var setPanelUC = new SetUC();
        setPanelUC.SetViewModel(_vm.setVM);
        var qtoPanelUC = new ProjectBrowserUC();
        // Only the browser and clash panels are set up with wireDialogEvents true.
        qtoPanelUC.SetViewModel(_vm.qtoVM, wireDialogEvents: true);
        var clashPanelUC = new ClashPanelUC();
        clashPanelUC.SetViewModel(_vm.clashVM, wireDialogEvents: true);

        // Attach the undo key bindings to every panel so focus inside the panel
        // subtree carries the binding.
        foreach (var panel in new UIElement[] { propertyPanelUC, findPanelUC, setPanelUC, qtoPanelUC, clashPanelUC })
            Services.Bim3dUndoService.AttachKeyBindings(panel);

        _dockManager.AddPanel("property", "Properties", "⚙", propertyPanelUC, Models.DockPosition.Right, "3D|PLAN");
        _dockManager.AddPanel("find", "Find", "🔍", findPanelUC, Models.DockPosition.Left, "3D");
        _dockManager.AddPanel("set", "Set", "🛠", setPanelUC, Models.DockPosition.Right, "3D");
        _dockManager.AddPanel("qto", "Browser", "🗂", qtoPanelUC, Models.DockPosition.Left, "3D|PLAN");
        // Closing the clash panel calls ResetViewerIfTouched, as hiding it through TogglePanel
        // does.
        _dockManager.AddPanel("clash", "Clash", "⚠", clashPanelUC, Models.DockPosition.Bottom, "3D").CloseRequested +=
            () => _vm.clashVM.ResetViewerIfTouched();

        // Group switching: EditorPanel tells us when the group changes after a tab navigation.
        _editorPanel.ActiveTabChanged += item =>
        {
            // A tab with no group, or with a null or empty group, activates the "3D" group.
            _dockManager.SetActiveGroup(string.IsNullOrEmpty(item.EditorTab?.Group) ? "3D" : item.EditorTab!.Group);
        };

        _vm.NewScheduleRequested += () =>
        {
            var dlg = new ScheduleWIN { Owner = this };
            // Only a confirmed dialog with a non-null Result is acted on; the schedule is added to
            // ScheduleService before its tab is opened and revealed in the browser.
            if (dlg.ShowDialog() == true && dlg.Result != null)
            {
                Services.ScheduleService.Instance.Add(dlg.Result);
                ProjectBrowserUC.OpenQuantitySchedule(dlg.Result);
                ProjectBrowserUC.RevealSchedule(dlg.Result);
            }
        };
        _vm.TimeLinerRequested += OpenTimeLinerUC;
        _vm.EstimateRequested += OpenEstimateUC;
        _vm.HomeRequested += () =>
        {
            // Home returns to the main Viewer tab.
            CloseAppMenu(false);
            _vm.RequestShowViewerTab();
        };
    }

    /// <summary>
    /// The dock manager that owns the viewer panels: the floating viewer's own dock manager
    /// while a detached viewer floats, otherwise the main window's manager.
    /// </summary>
    private GalvoFen.Controls.DockingManager ViewerDockTarget =>
        _editorPanel.FloatingViewerDock ?? _dockManager;

    /// <summary>Toggle a known panel's visibility.</summary>
    private void TogglePanel(string id)
    {
        var target = ViewerDockTarget;
        var panel = target.GetPanel(id);
        if (panel == null) return;   // panel may not be registered
        // Hiding the clash panel also resets the viewer; showing any panel does nothing extra.
        if (panel.IsVisible)
        {
            target.HidePanel(id);
            if (id == "clash")
                _vm.clashVM.ResetViewerIfTouched();
        }
        else target.ShowPanel(id);
    }

    /// <summary>
    /// Re-open the quantity schedule tabs recorded in the project file, so a reopened
    /// project comes back with its schedule tabs.
    /// </summary>
    private void RestoreOpenScheduleTabs(System.Collections.Generic.List<string>? ids)
    {
        // Null or empty does nothing; ids that no longer resolve in ScheduleService are skipped
        // without notice.
        if (ids == null || ids.Count == 0) return;
        foreach (var id in ids)
        {
            var def = Services.ScheduleService.Instance.Get(id);
            if (def != null)
                ProjectBrowserUC.OpenQuantitySchedule(def);
        }
    }

    private void OpenTimeLinerUC()
    {
        // If the remembered tab can still be shown it is re-selected and the mode entered;
        // otherwise the first definition is opened, or a "New progress" definition is added when
        // none exist.
        if (_currentTimeLinerTab != null && _editorPanel.TryShowExistingEditorTab(_currentTimeLinerTab))
        {
            _vm.EnterMode();
            return;
        }
        // Reopen the first timeline definition if any, else start a new one.
        var defs = Services.TimeLinerService.Instance.Definitions;
        var def = defs.Count > 0 ? defs[0] : Services.TimeLinerService.Instance.Add("New progress", "");
        string title = "📅 " + def.Name;
        string defId = def.Id;
        // The control is built by the factory; on Loaded its Gantt project is read by reflection
        // and handed to the integration hub. WPF can raise Loaded again when the control is
        // re-attached, which sets the hub again.
        _vm.OpenUserControlTab(title, () =>
        {
            var tlUC = new TimeLinerUC(defId);
            tlUC.Loaded += (_, _) =>
            {
                var g = TryGetGanttProjectFromTimeLinerUC(tlUC);
                if (g != null) Services.Bim5dIntegrationHub.Instance.SetGanttProject(g);
            };
            return tlUC;
        });
        // ActiveTab read right after OpenUserControlTab is taken as the tab just opened; tagging
        // it "4D" makes later ActiveTabChanged navigation switch to the 4D group.
        _currentTimeLinerTab = _vm.ActiveTab;
        if (_currentTimeLinerTab != null) _currentTimeLinerTab.Group = "4D";
        _dockManager.SetActiveGroup("4D");
        _vm.EnterMode();
    }

    private void OpenEstimateUC()
    {
        // Same reuse check as the time liner: an open estimate tab is re-selected instead of
        // creating a second one.
        if (_currentEstimateTab != null && _editorPanel.TryShowExistingEditorTab(_currentEstimateTab))
        {
            _vm.EnterMode();
            return;
        }
        var ctx = Services.EstimateContext.Instance;
        var estUC = new GalvoFen.Estimate.EstimateUC();
        // The fifth Initialize argument is passed as null; the others come from the shared
        // EstimateContext.
        estUC.Initialize(ctx.Db, ctx.PriceService, ctx.ItemResourceService, ctx.NormLibrary, null, ctx.PriceIndexService);
        estUC.Loaded += (_, _) =>
        {
            var p = TryGetEstimateProjectFromEstimateUC(estUC);
            if (p != null) Services.Bim5dIntegrationHub.Instance.SetEstimateProject(p);
            // The resource editor panel is found by visual-tree search once loaded; its request
            // routes to OpenTimeLinerUC, which reuses an open time liner tab.
            var resPanel = FindVisualChild<Estimate.ResourceEditorPanel>(estUC);
            if (resPanel != null)
                resPanel.OpenTimeLinerRequested += (_, _) => OpenTimeLinerUC();
        };
        _vm.OpenUserControlTab("💰 Dự toán", () => estUC);
        _currentEstimateTab = _vm.ActiveTab;
        if (_currentEstimateTab != null) _currentEstimateTab.Group = "5D";
        _dockManager.SetActiveGroup("5D");
        _vm.EnterMode();
    }

    /// <summary>BoQ: a single instance opened as an editor tab, re-selected on repeat opens.</summary>
    private void OpenBoqUC()
    {
        if (_currentBoqTab != null && _editorPanel.TryShowExistingEditorTab(_currentBoqTab))
        {
            _vm.EnterMode();
            return;
        }
        // A new BoQ panel is built only when no existing BoQ tab could be shown, and bound to the
        // shared boqVM.
        var boqPanel = new GalvoFen.Panels.BoqPanelUC();
        boqPanel.SetViewModel(_vm.boqVM, true);
        _vm.OpenUserControlTab("📋 BoQ", () => boqPanel);
        _currentBoqTab = _vm.ActiveTab;
        if (_currentBoqTab != null) _currentBoqTab.Group = "BOQ";
        _dockManager.SetActiveGroup("BOQ");
        _vm.EnterMode();
    }

    // Resolve the Gantt project from the TimeLinerUC's ViewModel (or DataContext) "Project" property.
    private static GalvoFen.Models.GanttProject? TryGetGanttProjectFromTimeLinerUC(System.Windows.Controls.UserControl tlUC)
    {
        // A public "ViewModel" property is tried first, falling back to DataContext, then a
        // "Project" property on that object; any exception, such as an ambiguous match or a
        // throwing getter, yields null.
        try
        {
            var prop = tlUC.GetType().GetProperty("ViewModel");
            object? inner = prop?.GetValue(tlUC) ?? tlUC.DataContext;
            if (inner == null) return null;
            var innerType = inner.GetType();
            var projProp = innerType.GetProperty("Project");
            return projProp?.GetValue(inner) as GalvoFen.Models.GanttProject;
        }
        catch { return null; }
    }

    // Resolve the estimate project from the EstimateUC's DataContext "Project" property.
    private static GalvoFen.Models.EstimateProject? TryGetEstimateProjectFromEstimateUC(System.Windows.Controls.UserControl estUC)
    {
        try
        {
            // Only DataContext is consulted here, unlike the time liner lookup, which tries a
            // ViewModel property first.
            var dc = estUC.DataContext;
            if (dc == null) return null;
            var dcType = dc.GetType();
            var projProp = dcType.GetProperty("Project");
            return projProp?.GetValue(dc) as GalvoFen.Models.EstimateProject;
        }
        catch { return null; }
    }

    /// <summary>
    /// Depth-first search in pre-order: each child is tested before its descendants, the first
    /// match in that order is returned, and null when nothing matches.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            DependencyObject child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            if (child is T match) return match;
            var found = FindVisualChild<T>(child);
            if (found != null) return found;
        }
        return default;
    }

    #region Window close guard (prompt to save)

    protected override void OnInitialized(EventArgs e)
    {
        base.OnInitialized(e);
        // When Windows logs off/shuts down we must not prompt — the session is ending anyway.
        if (Application.Current != null)
        {
            Application.Current.SessionEnding += (_, args) =>
            {
                // The flag is set only when no other handler cancelled the session end, and it is
                // cleared again if a later handler vetoes it, so a vetoed logoff still prompts on
                // a later close.
                if (!args.Cancel) _closeGuardSessionEnding = true;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (args.Cancel) _closeGuardSessionEnding = false;
                }));
            };
        }
    }

    /// <summary>
    /// Both stages are skipped when the close is already cancelled or the session is ending: first
    /// the save prompt, then closing child windows. A save check that throws cancels the close.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        if (!e.Cancel && !_closeGuardSessionEnding)
        {
            bool proceed;
            try { proceed = Services.FileMenuCommands.PromptSaveBeforeExit(); }
            catch (Exception ex)
            {
                // The save check failed — keep the (possibly unsaved) work open.
                BTMessage.Show(
                    $"Không kiểm tra/lưu được project trước khi đóng:\n{ex.Message}\n\nỨng dụng chưa đóng - bạn có thể thử lưu lại (Ctrl+S) rồi đóng.",
                    "Lưu thay đổi?", MessageButtons.OK, MessageInfo.Warning);
                proceed = false;
            }
            if (!proceed)
            {
                e.Cancel = true;
                return;
            }
        }

        // base.OnClosing raises Closing after the save prompt, so its handlers see only a close
        // the user allowed; if one cancels, the child windows are left alone.
        base.OnClosing(e);

        // Cascade guard: only confirm-close the main window if every child
        // window actually closed.
        if (!e.Cancel && !_closeGuardSessionEnding)
        {
            // Child windows are closed only after the save prompt and Closing handlers have
            // passed; on a refusal, windows closed before it stay closed and those after it are
            // not tried.
            bool allClosed = CloseChildWindows();
            if (!allClosed)
            {
                e.Cancel = true; // a child refused to close — keep parent alive
            }
        }
    }

    /// <summary>
    /// Shut the application down once the main window has closed.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);

        try
        {
            // Shutdown ends the application here even if other windows remain open.
            Application.Current?.Shutdown();
        }
        catch (Exception)
        {
            // Ignore shutdown failures.
        }
    }

    /// <summary>
    /// Close every visible top-level WPF window except self.
    /// Returns true only if all children close cleanly.
    /// </summary>
    private bool CloseChildWindows()
    {
        // With no Application there are no windows to close, which counts as success.
        var app = Application.Current;
        if (app == null) return true;
        // The list is copied first because closing windows changes app.Windows during the loop.
        var children = app.Windows.OfType<Window>()
            .Where(w => w != this)
            .ToList();
        foreach (var win in children)
        {
            try
            {
                // Windows not loaded or not visible are skipped and left as they are.
                if (win.IsLoaded && win.IsVisible)
                {
                    win.Close();
                    // A window still visible and still listed after Close() is taken as having
                    // cancelled; it is restored from minimized and activated, then false stops the
                    // loop.
                    if (win.IsVisible && app.Windows.OfType<Window>().Contains(win))
                    {
                        try
                        {
                            if (win.WindowState == WindowState.Minimized)
                                win.WindowState = WindowState.Normal;
                            win.Activate();
                        }
                        catch { }
                        return false;
                    }
                }
            }
            catch (Exception)
            {
                // Do not let a child close exception kill the whole app.
            }
        }
        return true;
    }

    #endregion
}
