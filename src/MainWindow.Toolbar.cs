/*
 * Connects the main window's fixed toolbar to whichever editor tab is in front. It builds project
 * thumbnails from a render of the window with a cached 3D viewport image laid on top. It also
 * rebuilds the WebView2-hosted 3D viewer after its processes fail or its page reports lost WebGL.
 * Toolbar clicks go through TopRun, which resolves the target with TopActive, runs the action and
 * raises TabCommands.Changed so TopToolsRefresh re-applies button states. Failure handlers funnel
 * into RequestViewerRebuild, which debounces with a dispatcher timer before OnViewerRebuildTick
 * starts the rebuild. Opening a project resets tabs and shared state, reloads the viewer page,
 * then restores stored models or sends only the coordinate frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GalvoFen.Controls;
using GalvoFen.Coord;
using GalvoFen.Plan;
using GalvoFen.Anim4D;
using GalvoFen.Services;
using GalvoFen.Services.Hardware;
using GalvoFen.ViewModels;
using GalvoFen.Views;
using GalvoFen.Panels;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace GalvoFen
{
    public partial class MainWindow : System.Windows.Window
    {
        private void FixedTools_Loaded(object sender, RoutedEventArgs e)
        {
            // The _topReady flag makes this body run once, so the subscriptions below are not
            // added a second time if Loaded fires again.
            if (_topReady) return;
            _topReady = true;
            try
            {
                // Icon đường thẳng/liền — giống hệ TabCommands / ThumbnailToolbar.
                ButtonTopDim.Tag = TabCommands.Geo("F1 M10.03,4.5 9.85,4.8 10.15,4.73 10.48,6.17 10.18,6.24 19.31,11.94 20.05,10.76 21.16,11.46 20.98,11.75 21.27,11.68 21.61,13.12 21.23,13.21 20.56,14.27 19.73,13.75 16.38,19.11 15.27,18.41 18.06,13.94 17.76,14.01 17.43,12.57 17.73,12.5 8.6,6.8 5.25,12.15 4.14,11.46 6.94,6.99 6.64,7.06 6.31,5.62 6.69,5.53 7.35,4.47 8.18,4.99 8.92,3.81ZM14.91,21.77 2.4,13.94 3.44,12.27 15.96,20.1Z");
                ButtonTopTile.Tag = TabCommands.Geo("F0 M21.75,2.25 2.25,2.25 2.25,21.75 21.75,21.75ZM15.6,8.4 15.6,3.75 20.25,3.75 20.25,8.4ZM9.6,8.4 9.6,3.75 14.4,3.75 14.4,8.4ZM8.4,8.4 3.75,8.4 3.75,3.75 8.4,3.75ZM8.4,9.6 8.4,14.4 3.75,14.4 3.75,9.6ZM8.4,20.25 3.75,20.25 3.75,15.6 8.4,15.6ZM9.6,15.6 14.4,15.6 14.4,20.25 9.6,20.25ZM9.6,9.6 14.4,9.6 14.4,14.4 9.6,14.4ZM20.25,9.6 20.25,14.4 15.6,14.4 15.6,9.6ZM15.6,20.25 15.6,15.6 20.25,15.6 20.25,20.25Z");
                ButtonTopTile.ToolTip = "Tile (WT): xếp 3D View và các mặt bằng, bản vẽ đang mở cạnh nhau. Khung đang làm việc là khung thật, khung khác là ảnh tự cập nhật. Bấm lại để thôi xếp.";

                // Dõi tab đang hiển thị ngay khi nó đổi.
                if (_editorPanel != null)
                {
                    // The viewer panel is the initial target, so the buttons act on the 3D view
                    // until the first tab change is reported.
                    _topActive = _editorPanel.ViewerPanel;
                    // The handler stores the tab item's Content, or null when the item is null,
                    // and then re-applies button states.
                    _editorPanel.ActiveTabChanged += item => { _topActive = item?.Content; TopToolsRefresh(); };
                }
                TabCommands.Changed += TopToolsRefresh;
                TabCommands.Hook();
                // The refresh runs after Hook so the first button state reflects the command
                // source as soon as it is hooked.
                TopToolsRefresh();

                GalvoFen.Services.BeltarixModelService.Instance.Hook();
            }
            catch (Exception ex) { try { App.WriteErrorLog("MainWindow.FixedTools_Loaded", ex); } catch { } }
        }

        // Tab đang đứng; rỗng khi đó là tab mặt bằng đã đóng.
        object TopActive()
        {
            // A closed plan tab can stay in _topActive until the next tab change; returning null
            // here keeps commands from acting on it.
            var p = _topActive as GalvoFen.Plan.PlanViewTabUC;
            if (p != null && p.IsClosed) return null;
            return _topActive;
        }

        void TopToolsRefresh()
        {
            // Exceptions are swallowed because this runs from event handlers, where a throw would
            // escape into the raiser.
            try { TabCommands.Apply(ButtonTopUndo, ButtonTopUndoHist, ButtonTopRedo,
                  ButtonTopRedoHist, ButtonTopRefresh, ButtonTopDim, TopActive()); }
            catch (Exception) { }
        }

        // Một đường chạy chung cho các nút trên thanh: lỗi thì ghi log, xong thì báo trạng thái đổi.
        void TopRun(Action<object> run, string what)
        {
            // The action receives TopActive's result, which may be null, so each caller's lambda
            // uses null-conditional access.
            try { run(TopActive()); }
            catch (Exception ex) { try { App.WriteErrorLog("MainWindow.TopRun " + what, ex); } catch { } }
            // RaiseChanged is outside the try, so button states are re-synced even when the action
            // threw.
            TabCommands.RaiseChanged();
        }

        /// <summary>
        /// When UndoOf returns null for the target, the null-conditional call makes the click do
        /// nothing.
        /// </summary>
        void ButtonTopUndo_Click(object sender, RoutedEventArgs e)
            => TopRun(c => { TabCommands.UndoOf(c)?.Undo(); }, "Undo");
        void ButtonTopRedo_Click(object sender, RoutedEventArgs e)
            => TopRun(c => { TabCommands.UndoOf(c)?.Redo(); }, "Redo");
        void ButtonTopUndoHist_Click(object sender, RoutedEventArgs e)
            => TopRun(c => TabCommands.ShowHistory(ButtonTopUndoHist, c, undo: true), "Lịch sử hoàn tác");
        void ButtonTopRedoHist_Click(object sender, RoutedEventArgs e)
            => TopRun(c => TabCommands.ShowHistory(ButtonTopRedoHist, c, undo: false), "Lịch sử làm lại");
        void ButtonTopRefresh_Click(object sender, RoutedEventArgs e)
            => TopRun(c => { var cm = TabCommands.CmdsOf(c); cm?.RunRefresh(); }, "Refresh");
        void ButtonTopDim_Click(object sender, RoutedEventArgs e)
            => TopRun(c => { var cm = TabCommands.CmdsOf(c); cm?.RunDim(); }, "Dim");
        /// <summary>
        /// Tile ignores the resolved target and toggles the shared tile layout.
        /// </summary>
        void ButtonTopTile_Click(object sender, RoutedEventArgs e)
            => TopRun(_ => GalvoFen.Plan.PlanViewService.ToggleTile(), "Tile");

        /// <summary>
        /// Called from the constructor, so the hooks exist before any save asks for a thumbnail.
        /// </summary>
        void InitThumbnailHooks()
        {
            // Thumbnail .galvofen: dùng cửa sổ WPF chính, không chụp WinForms form.
            GalvoFen.Services.ProjectFileService.Instance.ThumbnailCapture = CaptureMainWindowThumbnail;
            GalvoFen.Services.ProjectFileService.Instance.ThumbnailPrepare = PrepareThumbnailViewportAsync;

            // Mở dự án mới là đổi khung chụp — ảnh 3D View cũ không được đi cùng nó.
            GalvoFen.Services.ProjectFileService.Instance.ProjectOpened += (_, _) => _thumbViewportImage = null;
        }

        // Đang chụp dở thì dùng lại tác vụ đó, không chụp chồng.
        Task PrepareThumbnailViewportAsync()
        {
            // If a capture is still running, every caller shares that same task instead of
            // starting a second one.
            var t = _thumbViewportTask;
            if (t != null && !t.IsCompleted) return _thumbViewportTask;
            _thumbViewportTask = CaptureThumbnailViewportCoreAsync();
            return _thumbViewportTask;
        }

        /// <summary>
        /// Each early return and each swallowed exception leaves the previous _thumbViewportImage
        /// as it was, and the returned task never faults.
        /// </summary>
        async Task CaptureThumbnailViewportCoreAsync()
        {
            try
            {
                // A minimized window is skipped, and so is a viewer with no usable rectangle.
                if (WindowState == WindowState.Minimized) return;
                var viewer = _editorPanel?.ViewerPanel;
                if (viewer == null || GetThumbnailViewerRect() == null) return;

                var png = await viewer.CaptureViewportPngAsync();
                if (png == null || png.Length == 0) return;
                _thumbViewportImage = DecodeThumbnailViewport(png);
            }
            catch (Exception) { }
        }

        // Giải mã + giảm cỡ + Freeze: ảnh phải dùng được trên luồng render khác.
        static BitmapSource DecodeThumbnailViewport(byte[] png)
        {
            // With BitmapCacheOption.OnLoad the stream is read fully during EndInit, so disposing
            // the MemoryStream on return does not break the bitmap.
            using var ms = new MemoryStream(png);
            var bi = new BitmapImage();
            bi.BeginInit();
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.StreamSource = ms;
            bi.EndInit();

            BitmapSource src = bi;
            // Only the width is checked; for example a 1920 px wide capture gets s = 0.5 on both
            // axes and becomes 960 px wide, while a 900 px wide capture is kept at its size.
            const double maxW = 960;
            if (bi.PixelWidth > maxW)
            {
                double s = maxW / bi.PixelWidth;
                src = new TransformedBitmap(bi, new ScaleTransform(s, s));
            }
            src.Freeze();
            return src;
        }

        // Vùng 3D trên toạ độ MainWindow.
        Rect? GetThumbnailViewerRect()
        {
            // Returns null when the viewer is missing, hidden or under 2 px on a side. The
            // IsDescendantOf check comes before TransformToAncestor, which needs that ancestor
            // relation.
            var wv = WebViewer;
            if (wv == null || !wv.IsVisible || wv.ActualWidth < 2 || wv.ActualHeight < 2) return null;
            if (!wv.IsDescendantOf(this)) return null;
            return wv.TransformToAncestor(this)
                .TransformBounds(new Rect(0, 0, wv.ActualWidth, wv.ActualHeight));
        }

        /// <summary>
        /// Accepts a relative aspect difference of at most 5 percent. For example, a 960x540 image
        /// (1.778) against an 800x460 target (1.739) gives about 0.022 and is drawn. An 800x600
        /// target (1.333) gives about 0.33 and is skipped, so the image is never stretched
        /// noticeably.
        /// </summary>
        static bool ThumbnailAspectMatches(BitmapSource img, Rect target)
        {
            if (img.PixelWidth <= 0 || img.PixelHeight <= 0) return false;
            if (target.Width <= 0 || target.Height <= 0) return false;
            double imgAspect = (double)img.PixelWidth / img.PixelHeight;
            double tgtAspect = target.Width / target.Height;
            return Math.Abs(imgAspect - tgtAspect) / tgtAspect <= 0.05;
        }

        /// <summary>
        /// Renders the window at 96 DPI, scales it to fit ThumbnailMaxSize on both axes, and
        /// overlays the cached viewport image on the viewer rectangle. It returns null on an empty
        /// window or any failure.
        /// </summary>
        BitmapSource CaptureMainWindowThumbnail()
        {
            try
            {
                var bounds = VisualTreeHelper.GetDescendantBounds(this);
                if (bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0) return null;

                // Bounds are truncated to whole pixels, and a size that truncates to zero also
                // returns null.
                int w = (int)bounds.Width, h = (int)bounds.Height;
                if (w <= 0 || h <= 0) return null;

                var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
                rtb.Render(this);

                // Min picks the tighter axis. A 1600x900 window gets ThumbnailMaxSize / 1600, so
                // its width reaches the limit and its height is 0.5625 of it. The Max(1, …) guards
                // keep each side at least one pixel.
                double scale = System.Math.Min(ThumbnailMaxSize / w, ThumbnailMaxSize / h);
                int tw = System.Math.Max(1, (int)System.Math.Round(w * scale));
                int th = System.Math.Max(1, (int)System.Math.Round(h * scale));

                var vr = GetThumbnailViewerRect();
                var vImg = _thumbViewportImage;

                var group = new DrawingVisual();
                RenderOptions.SetBitmapScalingMode(group, BitmapScalingMode.HighQuality);
                using (var dc = group.RenderOpen())
                {
                    // The scale is pushed before both draws because the viewer rectangle is in
                    // window coordinates. Under the same transform it lands where the viewer
                    // appears in the scaled window render.
                    dc.PushTransform(new ScaleTransform(scale, scale));
                    dc.DrawImage(rtb, new Rect(0, 0, w, h));

                    if (vr.HasValue)
                    {
                        var target = vr.GetValueOrDefault();
                        // Without a cached image, or with a mismatched aspect, the window render's
                        // own pixels stay in that rectangle.
                        if (vImg != null && ThumbnailAspectMatches(vImg, target))
                            dc.DrawImage(vImg, target);
                    }
                    // Pop balances the pushed transform before the drawing context closes.
                    dc.Pop();
                }

                // The frozen small bitmap is the only result returned; the full-size render is not
                // kept.
                var rtbSmall = new RenderTargetBitmap(tw, th, 96, 96, PixelFormats.Pbgra32);
                rtbSmall.Render(group);
                rtbSmall.Freeze();
                return rtbSmall;
            }
            catch (Exception) { return null; }
        }

        void HookViewerRecovery(CoreWebView2 core)
        {
            try
            {
                // Both handlers feed RequestViewerRebuild, which queues the rebuild.
                core.ProcessFailed += OnViewerProcessFailed;
                core.WebMessageReceived += OnViewerRecoveryMessage;
            }
            catch (Exception) { }
        }

        static void RecoveryLog(string s)
        {
            // Each sink has its own try, so a failure in the first does not stop the second.
            try { PlanViewService.Trace("[Khung 3D] " + s); } catch { }
            try { HardwareCheckService.Log("Khung 3D: " + s); } catch { }
        }

        void OnViewerProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
        {
            CoreWebView2ProcessFailedKind kind;
            // If the failure kind cannot be read, the event is ignored. The reason and exit code
            // are appended on a best-effort basis and left empty if they throw.
            try { kind = e.ProcessFailedKind; } catch { return; }
            string reason = "";
            try { reason = " " + e.Reason + " " + e.ExitCode; } catch { }
            RecoveryLog("Tiến trình trình xem lỗi: " + kind + reason);
            switch (kind)
            {
                case CoreWebView2ProcessFailedKind.RenderProcessExited:
                    // A render process exit rebuilds after 300 ms.
                    RequestViewerRebuild("Vùng 3D dừng đột ngột (có thể thiếu RAM)", 300);
                    break;
                case CoreWebView2ProcessFailedKind.BrowserProcessExited:
                    // A browser process exit triggers no rebuild. The user is told to save and
                    // restart, and the message box is queued so it opens after this handler
                    // returns.
                    Dispatcher.BeginInvoke(() =>
                    {
                        try
                        {
                            BTMessage.Show(
                                "Bộ xem 3D (WebView2) vừa dừng đột ngột nên vùng 3D, mặt bằng, tờ bản vẽ " +
                                "không vẽ được nữa trong phiên này.\n\n" +
                                "Hãy lưu dự án rồi mở lại GalvoFen. Dự toán, tiến độ vẫn dùng bình thường.",
                                "GalvoFen - Bộ xem 3D", MessageButtons.OK, MessageInfo.Warning, MessageResult.None);
                        }
                        catch { }
                    });
                    break;
                case CoreWebView2ProcessFailedKind.GpuProcessExited:
                    // A GPU process exit is noted first and then waits 1500 ms, which is longer
                    // than a render exit waits. Other kinds are only logged.
                    try { LiveViewService.NoteGpuRestart(); } catch { }
                    RequestViewerRebuild("Card đồ họa vừa khởi động lại (thường do hết bộ nhớ card đồ họa)", 1500);
                    break;
                default:
                    break;
            }
        }

        void OnViewerRecoveryMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string raw;
            // The substring test skips JSON parsing for the ordinary messages that do not mention
            // glLost.
            try { raw = e.WebMessageAsJson; } catch { return; }
            // Tin nhắn rất hiếm; chỉ chấp nhận bản có trường type rõ ràng, rồi mới đọc sâu.
            if (raw == null || raw.IndexOf("glLost", StringComparison.Ordinal) < 0) return;
            try
            {
                // If the page posted a string, WebMessageAsJson is a quoted JSON string, and the
                // outer parse unwraps it into the inner JSON text. A posted object is used as it
                // is.
                var payload = raw;
                using (var outer = JsonDocument.Parse(raw))
                    if (outer.RootElement.ValueKind == JsonValueKind.String)
                        payload = outer.RootElement.GetString() ?? "";
                using (var doc = JsonDocument.Parse(payload))
                {
                    // A root that is not an object makes TryGetProperty throw, and the catch below
                    // discards the message.
                    if (!doc.RootElement.TryGetProperty("type", out var tp) ||
                        tp.GetString() != "glLost") return;
                    RecoveryLog("Trang 3D báo mất WebGL");
                    // Lost WebGL waits 2500 ms, the longest of the three rebuild delays.
                    RequestViewerRebuild("Vùng 3D mất kết nối card đồ họa", 2500);
                }
            }
            catch (Exception) { }
        }

        void RequestViewerRebuild(string reason, int delayMs)
        {
            // The work runs on the dispatcher, so the timer and reason fields are touched only
            // from the UI thread.
            Dispatcher.BeginInvoke(() =>
            {
                // Requests that arrive while a rebuild is running are dropped.
                if (_viewerRebuilding) return;
                // The first pending reason is kept. For example, a GPU restart followed within 1.5
                // s by glLost keeps the GPU text, but the timer restarts with 2500 ms, so the last
                // request's delay wins.
                _viewerRebuildReason = string.IsNullOrEmpty(_viewerRebuildReason)
                    ? reason : _viewerRebuildReason;
                try { _editorPanel?.ViewerPanel?.NotifyModelLoading(_viewerRebuildReason + ". Đang dựng lại vùng 3D..."); }
                catch { }
                if (_viewerRebuildTimer == null)
                    _viewerRebuildTimer = new DispatcherTimer(DispatcherPriority.Background);
                _viewerRebuildTimer.Stop();
                // Delays below 100 ms are raised to 100 ms.
                _viewerRebuildTimer.Interval = TimeSpan.FromMilliseconds(Math.Max(100, delayMs));
                // Removing the handler before adding it keeps exactly one subscription, however
                // many requests have arrived.
                _viewerRebuildTimer.Tick -= OnViewerRebuildTick;
                _viewerRebuildTimer.Tick += OnViewerRebuildTick;
                _viewerRebuildTimer.Start();
            });
        }

        void OnViewerRebuildTick(object sender, EventArgs e)
        {
            // Stopping first makes the timer fire once per request burst.
            _viewerRebuildTimer?.Stop();
            var reason = _viewerRebuildReason;
            // The reason is cleared before the rebuild starts, so a later request records its own
            // text; the rebuild task is not awaited.
            _viewerRebuildReason = "";
            _ = RebuildViewerAsync(reason);
        }

public static MainWindow Instance { get; private set; }

        /// <summary>
        /// The completion source is built with RunContinuationsAsynchronously, so awaiting code
        /// never runs inline on whoever completes it.
        /// </summary>
        public Task<bool> ViewerFirstReadyTask => _viewerFirstReady.Task;

/// <summary>
/// Null when either the editor panel or its viewer panel is missing.
/// </summary>
Microsoft.Web.WebView2.Wpf.WebView2 WebViewer => _editorPanel?.ViewerPanel?.Viewer;

        /// <summary>
        /// Waiters keyed by string, each pairing a model id with a completion source for a bool and
        /// a string.
        /// </summary>
        readonly Dictionary<string, (string ModelId, TaskCompletionSource<(bool, string)> Tcs)> _modelOpWaiters =
            new Dictionary<string, (string ModelId, TaskCompletionSource<(bool, string)> Tcs)>();
        /// <summary>
        /// Ordinal comparison means keys must match exactly, including case.
        /// </summary>
        readonly Dictionary<string, GuidLookupWaiter> _guidLookupWaiters =
            new Dictionary<string, GuidLookupWaiter>(StringComparer.Ordinal);
        List<QuickAccessItem> _qat = new List<QuickAccessItem>();
        readonly Dictionary<System.Windows.Controls.Button, QuickAccessItem> _qatButtons =
            new Dictionary<System.Windows.Controls.Button, QuickAccessItem>();
        readonly List<(System.Windows.Controls.Button, DependencyPropertyChangedEventHandler)> _qatWatch =
            new List<(System.Windows.Controls.Button, DependencyPropertyChangedEventHandler)>();
        string _viewerRebuildReason = "";
        DateTime _viewerRebuildWindow = DateTime.MinValue;
        readonly Dictionary<string, List<int>> _selectedGroups = new Dictionary<string, List<int>>();
        /// <summary>
        /// Cleared on every project change, so no model's hidden set outlives its project.
        /// </summary>
        readonly Dictionary<string, HashSet<int>> _hiddenByModel = new Dictionary<string, HashSet<int>>();
        readonly TaskCompletionSource<bool> _viewerFirstReady =
            new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        readonly Dictionary<int, TaskCompletionSource<bool>> _clashFocusWaiters =
            new Dictionary<int, TaskCompletionSource<bool>>();

        public MainWindow()
        {
            // Instance is assigned before InitializeComponent, so anything reached during
            // construction can already see the window.
            Instance = this;
            InitializeComponent();

            GalvoFen.Services.NotificationCenterService.EnsureWired();
            GalvoFen.Services.NotificationCenterService.NotificationChanged += RefreshNotifyState;
            RefreshNotifyState();
            // The price check is started and not awaited.
            GalvoFen.Services.PriceUpdateService.CheckInBackgroundAsync();

            InitThumbnailHooks();
            // This is subscribed after InitThumbnailHooks, so the thumbnail cache is cleared
            // before OnProjectOpened runs for the same event.
            ProjectFileService.Instance.ProjectOpened += OnProjectOpened;
            RecentFilesService.Instance.PruneNonExistent();

            // Khởi tạo ViewModel và gán làm DataContext
            _vm = new MainVM();
            DataContext = _vm;

            RestoreWindowGeometry();
            // As the existing note says, the docking layout must exist before Loaded; the Loaded
            // handler is attached only afterwards.
            BuildDockingLayout();        // Dựng DockingManager — gọi TRƯỚC Loaded
            Loaded += Window_Loaded;
            // ContentRendered: chạy SAU khi WPF đã vẽ xong lần đầu.
            ContentRendered += OnContentRendered;
            Closing += OnClosingSaveLayout;
        }

        /// <summary>
        /// Khi dự án thay đổi — reset tab, reload WebView, đồng bộ UI.
        /// </summary>
        async void OnProjectOpened(object sender, ProjectOpenedEventArgs e)
        {
            // Every await is inside the try because an exception escaping an async void handler
            // would not be observed by any caller.
            try
            {
                await Dispatcher.InvokeAsync(() => { ResetUiStateForProjectChange(); });

                // Xóa cache để IfcStorageService.HasIfc() đọc lại theo dự án mới
                IfcStorageService.ClearCache();
                // The storage cache is cleared first so HasIfc answers for the new project, not
                // the previous one.
                bool hasIfcInNewProject = IfcStorageService.HasIfc();

                // The page reload comes before any model or frame message, so those messages reach
                // the new page.
                await ReloadViewerAsync();

                if (hasIfcInNewProject)
                {
                    await RestoreCurrentProjectModelsAsync();
                }
                else
                {
                    // Dự án chưa có model: vẫn gửi khung tọa độ cho viewer.
                    await SendCoordFrameAsync();
                }

                // Đồng bộ mặt bằng công trường, địa hình, công trình
                try { SiteLayoutService.Instance.OnProjectOpened(hasIfcInNewProject); } catch (Exception) { }
                // Each service call has its own try, so one failing does not skip the others.
                try { GalvoFen.Terrain.TerrainService.Instance.OnProjectOpened(); } catch (Exception) { }
                try { GalvoFen.Building.BuildingService.Instance.OnProjectOpened(); } catch (Exception) { }
            }
            catch (Exception) { }
        }

        async Task RestoreCurrentProjectModelsAsync()
        {
            // The coordinate frame is sent before any model, so models arrive after it.
            await SendCoordFrameAsync();

            var restored = await IfcStorageService.RestoreAllModelsFromCanonicalAsync();
            if (restored.Count == 0) return;

            // Models are restored one at a time; each one's property-set mirror is loaded, if the
            // file exists, before its loadFrag message.
            foreach (var (modelId, displayName) in restored)
            {
                var psetsMirror = IfcStorageService.GetViewerCachePsetsPath(modelId);
                if (File.Exists(psetsMirror))
                {
                    await PsetsDataService.Instance.LoadAsync(psetsMirror, modelId, displayName);
                }

                _editorPanel?.ViewerPanel?.NotifyModelLoading(displayName);
                await SendToViewer("loadFrag", new
                {
                    fileName = modelId + ".frag",
                    displayName = displayName,
                    modelId = modelId,
                    thisIsIfc = true
                });
            }
        }

        async Task SendCoordFrameAsync()
        {
            try
            {
                // Failures are swallowed, so a project still opens when the frame cannot be sent.
                await SendToViewer("coordFrame", CoordFrameService.Instance.ViewerPayload());
            }
            catch (Exception) { }
        }

        /// <summary>Cùng tùy chọn nạp canonical như mở dự án từ launcher.</summary>
        async Task RestoreModelsForCommandLineProjectAsync()
        {
            // Same path as OnProjectOpened without the UI reset and page reload. Here the service
            // calls share one try, so a failure skips the ones after it.
            try
            {
                IfcStorageService.ClearCache();
                await RestoreCurrentProjectModelsAsync();
                SiteLayoutService.Instance.OnProjectOpened(IfcStorageService.HasIfc());
                GalvoFen.Terrain.TerrainService.Instance.OnProjectOpened();
                GalvoFen.Building.BuildingService.Instance.OnProjectOpened();
            }
            catch (Exception) { }
        }

        async Task ReloadViewerAsync()
        {
            // Before the first ready signal, no navigation happens; this only waits for the
            // initial viewer.
            if (!_viewerFirstReady.Task.IsCompleted)
            {
                await WaitForInitialViewerAsync();
                return;
            }
            if (WebViewer?.CoreWebView2 == null) return;

            try
            {
                // _viewerReady is cleared before navigating, so the loop below waits for the new
                // page, not the old one.
                _viewerReady = false;
                _editorPanel?.ViewerPanel?.NotifyModelLoading("");
                await Dispatcher.InvokeAsync(() =>
                {
                    WebViewer.CoreWebView2.Navigate("https://myapp.local/index.html");
                });
                // Chờ viewer sẵn sàng nhận tin nhắn (tối đa 10s)
                int waited = 0;
                // Polls every 100 ms until _viewerReady is true or 10 s pass. A timeout is not
                // reported, and callers go on sending messages.
                while (!_viewerReady && waited < 10000)
                {
                    await Task.Delay(100);
                    waited += 100;
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Trả lại toàn bộ trạng thái UI về ban đầu — dùng khi mở/tạo dự án mới:
        /// gỡ và dọn các tab, xóa dữ liệu dùng chung, đặt lại các VM con.
        /// </summary>
        void ResetUiStateForProjectChange()
        {
            try
            {
                // Lấy MainVM.Instance (nếu có) để so với _vm
                var vmInstance = TryGetMainVmInstance();
                // True only when MainVM.Instance is the same object as _vm, in which case the
                // reflection clean-up below is skipped.
                bool sameInstance = vmInstance != null && object.ReferenceEquals(_vm, vmInstance);

                // ── PHASE 1: gỡ tab và UC trong tab ──
                if (_vm != null)
                {
                    // ActiveTab is cleared first so nothing selects a tab while the tabs are
                    // removed.
                    _vm.ActiveTab = null;

                    // A snapshot is iterated because removing items from the collection while
                    // enumerating it directly would throw.
                    var tabsCopy = _vm.EditorTabs.ToList();
                    foreach (var tab in tabsCopy)
                    {
                        try
                        {
                            // The tab's content is read by reflection from a property named
                            // CustomContent; tabs without it give null, which DisposeUcSafely
                            // ignores.
                            var ucProp = tab?.GetType().GetProperty("CustomContent");
                            var uc = ucProp?.GetValue(tab);
                            DisposeUcSafely(uc);
                            _vm.EditorTabs.Remove(tab);
                        }
                        catch (Exception) { /* Tab có thể đã bị dereferenced — không sao */ }
                    }

                    // Còn sót thì clear cứng EditorTabs
                    if (_vm.EditorTabs.Count > 0)
                    {
                        // Catches tabs whose removal threw above.
                        _vm.EditorTabs.Clear();
                    }
                }

                // Nếu MainVM.Instance khác _vm thì dọn thêm qua reflection
                if (vmInstance != null && !sameInstance)
                {
                    TryClearTabsViaReflection(vmInstance);
                }

                // Both tree sweeps run after the view-model clean-up to empty any controls still
                // showing the old tabs.
                ForceClearAllTabControls(this);
                ForceClearAllItemsControls(this);

                // ── PHASE 2: RESET external singletons ──
                try {
                    GalvoFen.Services.Bim5dIntegrationHub.Instance.SetGanttProject(null);
                    GalvoFen.Services.Bim5dIntegrationHub.Instance.SetEstimateProject(null);
                }
                catch (Exception) { }

                try {
                    GalvoFen.Services.PsetsDataService.Instance.Clear();
                }
                catch (Exception) { }

                try {
                    TimeLinerUC_Bridge.LastModelTree = null;
                }
                catch (Exception) { }

                // ── PHASE 3: Reset MainVM mirror state ──
                _hiddenByModel.Clear();

                // Đặt lại các VM con để không trỏ dữ liệu của model cũ
                if (_vm != null)
                {
                    // Each child view-model is reset so none keeps pointing at the old model's
                    // data.
                    TryResetVm(_vm.propertyVM, "PropertyVM");
                    TryResetVm(_vm.findVM, "FindVM");
                    TryResetVm(_vm.setVM, "SetVM");
                    TryResetVm(_vm.browserVM, "BrowserVM");
                }

                // ── PHASE 4: Force UI update ──
                _editorPanel?.UpdateLayout();
                _dockManager?.UpdateLayout();
                UpdateLayout();

                // Về lại tab 3D View
                try { _vm?.RequestShowViewerTab(); } catch (Exception) { }
                // These references are dropped so later requests open fresh tabs for the new
                // project.
                _currentTimeLinerTab = null;
                _currentEstimateTab = null;
                _currentBoqTab = null;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Duyệt cây giao diện, xóa Items của các ItemsControl có ItemsSource bind tới EditorTabs.
        /// </summary>
        static void ForceClearAllItemsControls(DependencyObject root)
        {
            // Only controls whose ItemsSource binding path is exactly "EditorTabs" are touched.
            var items = new List<ItemsControl>();
            CollectItemsControlsRecursive(root, items, new HashSet<DependencyObject>());
            foreach (var ic in items)
            {
                try
                {
                    bool isEditorTabsBinding = false;

                    // Kiểm tra binding ItemsSource có tham chiếu EditorTabs không
                    var binding = BindingOperations.GetBinding(ic, ItemsControl.ItemsSourceProperty);
                    if (binding?.Path?.Path == "EditorTabs")
                    {
                        isEditorTabsBinding = true;
                    }

                    if (!isEditorTabsBinding) continue;

                    // Clear items: wrap toàn bộ trong try để không crash tiếp
                    var list = ic.ItemsSource as System.Collections.IList;
                    // A writable bound list is cleared in place, which also empties the source
                    // collection. Otherwise ItemsSource is detached first, since Items can only be
                    // cleared once no ItemsSource is set.
                    if (list != null && !list.IsReadOnly)
                    {
                        list.Clear();
                    }
                    else
                    {
                        ic.ItemsSource = null;
                        ic.Items.Clear();
                    }
                }
                catch (Exception) { /* ItemsControl đã dispose — không sao, tiếp tục next */ }
            }
        }

        static void CollectItemsControlsRecursive(DependencyObject node,
            List<ItemsControl> result, HashSet<DependencyObject> visited)
        {
            // The visited set stops a node reachable through both the visual and logical trees
            // from being walked twice.
            if (node == null || visited.Contains(node)) return;
            visited.Add(node);

            if (node is ItemsControl ic && !result.Contains(ic)) result.Add(ic);

            // VisualTreeHelper accepts only Visual or Visual3D nodes, so other nodes get just the
            // logical walk.
            if (node is System.Windows.Media.Visual || node is System.Windows.Media.Media3D.Visual3D)
            {
                try
                {
                    int childCount = VisualTreeHelper.GetChildrenCount(node);
                    for (int i = 0; i < childCount; i++)
                        CollectItemsControlsRecursive(VisualTreeHelper.GetChild(node, i), result, visited);
                }
                catch { }
            }

            try
            {
                foreach (var child in LogicalTreeHelper.GetChildren(node))
                {
                    if (child is DependencyObject dobj)
                        CollectItemsControlsRecursive(dobj, result, visited);
                }
            }
            catch (Exception) { /* Defensive - ignore */ }
        }

        /// <summary>Call Dispose/Close lên UC nếu tồn tại, — an toàn cho cả WPF UC &amp; IDisposable.</summary>
        static void DisposeUcSafely(object uc)
        {
            // DataContext is cleared first. An IDisposable is disposed and nothing else is called;
            // otherwise the first public parameterless Close, Cleanup or Shutdown found is
            // invoked.
            if (uc == null) return;
            try
            {
                // Gỡ DataContext trước khi dispose để binding thôi bám vào UC.
                if (uc is FrameworkElement fe) fe.DataContext = null;

                if (uc is IDisposable disposable) { disposable.Dispose(); return; }
                var type = uc.GetType();
                var method = type.GetMethod("Close", Type.EmptyTypes)
                          ?? type.GetMethod("Cleanup", Type.EmptyTypes)
                          ?? type.GetMethod("Shutdown", Type.EmptyTypes);
                method?.Invoke(uc, null);
            }
            catch (Exception) { }
        }

        /// <summary>Đọc property tĩnh MainVM.Instance qua Reflection (nếu có).</summary>
        object TryGetMainVmInstance()
        {
            try
            {
                // Looks up a public static Instance property on _vm's runtime type; it returns
                // null when _vm is null or the property is absent.
                var t = _vm?.GetType();
                if (t == null) return null;
                var prop = t.GetProperty("Instance", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                return prop?.GetValue(null);
            }
            catch { return null; }
        }

        /// <summary>Dọn ActiveTab và EditorTabs của một instance MainVM khác qua reflection.</summary>
        static void TryClearTabsViaReflection(object vm)
        {
            try
            {
                // ActiveTab is set to null only if the property exists, and EditorTabs is cleared
                // only when it is a writable IList.
                var vmType = vm.GetType();
                vmType.GetProperty("ActiveTab")?.SetValue(vm, null);
                var tabsProp = vmType.GetProperty("EditorTabs");
                var tabsCollection = tabsProp?.GetValue(vm) as System.Collections.IList;
                if (tabsCollection != null && !tabsCollection.IsReadOnly)
                {
                    tabsCollection.Clear();
                }
            }
            catch (Exception) { }
        }
    }
}
