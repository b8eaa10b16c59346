/*
 * Runs the start screen, which lists recent projects, offers the new-project, open-project and
 * IFC-model entry points, shows whether the 3D viewer is ready, and links to support. The
 * constructor sizes the window and reads the saved show-on-startup choice. Loaded then plays the
 * entry animation, fills the recent list and starts watching the viewer. Every project action
 * first passes ConfirmLeaveCurrentProject, then runs through RunBusyAsync, which uses _busy to
 * block other work, shows the overlay, calls a FileMenuCommands method and closes the window when
 * it returns true. The IFC route does not load the model; it stores PendingIfcPath and closes.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using GalvoFen.Services;

namespace GalvoFen
{
    public partial class StartWindow : Window
    {
        /// <summary>
        /// Support links opened by the button handlers further down through OpenUrl.
        /// </summary>
        public const string UrlIntro        = "https://www.vendor.example/san-pham/galvofen";
        public const string UrlHelp         = "https://www.vendor.example/san-pham/help/galvofen";
        public const string UrlTutorial     = "https://www.vendor.example/tutorial/galvofen";
        public const string UrlZalo         = "https://zalo.me/g/examplegroup";
        /// <summary>
        /// Copied to the clipboard by BtnHotline_Click; no dialing happens.
        /// </summary>
        public const string Hotline         = "0300000000";
        public const string SupportEmail    = "support@vendor.example";

        /// <summary>
        /// Bộ lọc FileDialog cho IFC: mở cả IFC lẫn container <c>.frag</c>.
        /// </summary>
        public const string IfcFileFilter =
            "BIM Files|*.ifc;*.frag|IFC Files|*.ifc|Fragment Files|*.frag";

        /// <summary>True = cửa sổ được mở lúc phần mềm khởi động.</summary>
        public bool IsStartupMode { get; init; }

        /// <summary>File IFC/frag mà người dùng chọn từ thẻ "Mô hình IFC mới".</summary>
        public string PendingIfcPath { get; private set; }

        /// <summary>
        /// Bound to RecentList in the constructor, so every Add, Remove or Clear updates the list
        /// on screen. Call UpdateRecentState after any change in count so the empty state and the
        /// counter stay in step.
        /// </summary>
        readonly ObservableCollection<RecentProjectItem> _items = new ObservableCollection<RecentProjectItem>();

        /// <summary>
        /// Set only while RunBusyAsync is running an action. The start actions, OpenRecentAsync and
        /// the key handler return early while it is set, so no second operation can start during
        /// the await.
        /// </summary>
        bool _busy;

        /// <summary>
        /// Set while the constructor assigns the checkbox from saved settings, so
        /// ChkShowOnStartup_Changed does not save back the value it just read.
        /// </summary>
        bool _loadingSettings;

        // ── "Buồng chờ" – visual states (animation only, không đụng logic file/import) ──
        // Storyboard resource keys: "DotPulse" (chip gần đây), "BusySweep" (thanh indeterminate).
        Storyboard _dotPulse;
        /// <summary>
        /// Fetched on first use in ShowBusy and reused after that. _dotPulse is only fetched in
        /// WatchViewerStatus, and only when the viewer is not ready yet.
        /// </summary>
        Storyboard _busySweep;

        // Ephemeral "đã copy hotline" label reset (see BtnHotline_Click).
        DispatcherTimer _hotlineResetTimer;

        public StartWindow()
        {
            // Must run first because every following line touches elements named in the XAML.
            InitializeComponent();
            RecentList.ItemsSource = _items;
            FitToWorkArea();
            TxtGreeting.Text = BuildGreeting(DateTime.Now);
            // The flag surrounds only the assignment that raises the checkbox event.
            _loadingSettings = true;
            ChkShowOnStartup.IsChecked = StartScreenSettings.Load().ShowOnStartup;
            _loadingSettings = false;

            Loaded  += StartWindow_Loaded;
            // After the first render the window is brought to the front through
            // WindowFront.Ensure.
            ContentRendered += (_, _) => GalvoFen.Services.WindowFront.Ensure(this);
            PreviewKeyDown += StartWindow_PreviewKeyDown;
            Closed += (_, _) =>
            {
                // Dừng mọi storyboard loop trước khi tài nguyên bị thu hồi (đề phòng handler
                // Completed/animation vẫn chạy sau Close() trong frame kế).
                try { _dotPulse?.Stop(this); } catch { }
                // Each Stop is wrapped on its own, so a failure on one storyboard does not skip
                // the other or the timer stop.
                try { _busySweep?.Stop(this); } catch { }
                _hotlineResetTimer?.Stop();
            };
        }

        /// <summary>Tự co kích thước cửa sổ theo màn hình làm việc (ultrawide 2K↔57").</summary>
        void FitToWorkArea()
        {
            try
            {
                Rect wa = SystemParameters.WorkArea;
                // Each size is the work area minus 48, held between a minimum and a maximum. A
                // 1920-wide area gives 1872, capped to 1080; a 700-wide area gives 652, raised to
                // 760 even though that is wider than the area. Height stays between 520 and 680.
                // If reading the work area throws, the sizes from the XAML are kept.
                Width  = Math.Min(1080, Math.Max(760, wa.Width  - 48));
                Height = Math.Min(680,  Math.Max(520, wa.Height - 48));
            }
            catch { }
        }

        static string BuildGreeting(DateTime now)
        {
            // The hour ranges are 5–10 morning, 11–12 noon and 13–17 afternoon; every other hour,
            // including 0–4, gets the evening greeting. For example, 12:59 gives the noon greeting
            // and 04:30 gives the evening one.
            int h = now.Hour;
            if (h >= 5  && h < 11) return "Chào buổi sáng";
            if (h >= 11 && h < 13) return "Chào buổi trưa";
            if (h >= 13 && h < 18) return "Chào buổi chiều";
            return "Chào buổi tối";
        }

        // ==============================================================
        // LOADED
        // ==============================================================
        void StartWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // If EnterAnim is missing or fails to start, the fallback sets RootContent to full
            // opacity so the content still shows without the animation.
            try { ((Storyboard)FindResource("EnterAnim")).Begin(this); }
            catch { RootContent.Opacity = 1; }

            LoadRecentProjects();
            // The viewer watch is async void, so Loaded does not wait for it; the focus request
            // below is queued at Input priority so it runs after this handler returns.
            WatchViewerStatus();

            // Focus mặc định vào "Dự án BIM mới".
            Dispatcher.BeginInvoke(
                new Action(() => { try { BtnNew.Focus(); } catch { } }),
                DispatcherPriority.Input);
        }

        // ==============================================================
        // RECENT
        // ==============================================================
        void LoadRecentProjects()
        {
            // Clearing first lets the list be reloaded without duplicate entries.
            _items.Clear();

            try
            {
                // Iterates a snapshot of the service's list and skips blank entries. If anything
                // throws, the items already added are kept and the rest are dropped without a
                // message.
                foreach (string path in RecentFilesService.Instance.RecentPaths.ToList())
                {
                    if (string.IsNullOrWhiteSpace(path)) continue;
                    _items.Add(new RecentProjectItem(path));
                }
            }
            catch (Exception) { }

            // The counter and visibility are updated right away. Each item's LoadDetailsAsync then
            // starts without being awaited, so details fill in on their own after the list is
            // shown.
            UpdateRecentState();

            // Đọc chi tiết ở nền
            foreach (RecentProjectItem item in _items.ToList())
                _ = item.LoadDetailsAsync();
        }

        void UpdateRecentState()
        {
            // EmptyState and RecentScroll are never visible together. With 3 items the counter
            // reads "(3)"; with none it is blank.
            EmptyState.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            RecentScroll.Visibility = _items.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

            TxtRecentCount.Text = _items.Count > 0 ? $"({_items.Count})" : "";
        }

        async void RecentCard_Click(object sender, RoutedEventArgs e)
        {
            // The card and the context-menu entries find their item through DataContext; a sender
            // without a RecentProjectItem is ignored.
            if ((sender as FrameworkElement)?.DataContext is not RecentProjectItem item) return;
            await OpenRecentAsync(item);
        }

        async void CtxOpen_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not RecentProjectItem item) return;
            await OpenRecentAsync(item);
        }

        void CtxOpenFolder_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not RecentProjectItem item) return;

            try
            {
                // For an existing file, explorer's /select argument opens the folder with the file
                // highlighted. If only the folder exists, it is opened through the shell; if
                // neither exists, a warning is shown. Errors from starting the process are
                // swallowed.
                if (File.Exists(item.FullPath))
                {
                    Process.Start(new ProcessStartInfo(
                        "explorer.exe", $"/select,\"{item.FullPath}\"") { UseShellExecute = true });
                }
                else if (Directory.Exists(item.Folder))
                {
                    Process.Start(new ProcessStartInfo(item.Folder) { UseShellExecute = true });
                }
                else
                {
                    BTMessage.Show(this, "Không tìm thấy thư mục:\n" + item.Folder,
                        "GalvoFen", MessageButtons.OK, MessageInfo.Warning);
                }
            }
            catch (Exception) { }
        }

        void CtxRemove_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not RecentProjectItem item) return;
            RemoveItem(item);
        }

        void RemoveItem(RecentProjectItem item)
        {
            // A failure in the persisted list is swallowed, and the item is still taken off the
            // screen.
            try { RecentFilesService.Instance.Remove(item.FullPath); }
            catch (Exception) { }

            _items.Remove(item);
            UpdateRecentState();
        }

        async Task OpenRecentAsync(RecentProjectItem item)
        {
            // The order is: busy guard, file-existence check with an offer to drop the entry,
            // confirmation to leave the current project, then the busy run. The window closes only
            // if OpenProjectFile returns true.
            if (_busy) return;

            if (!File.Exists(item.FullPath))
            {
                if (BTMessage.Show(this,
                    "Không tìm thấy file:\n" + item.FullPath + "\n\n" +
                    "File có thể đã bị đổi tên, di chuyển, xoá - hoặc nằm trên ổ mạng/USB đang không kết nối.\n\n" +
                    "Xoá dự án này khỏi danh sách gần đây?",
                    "Không tìm thấy dự án", MessageButtons.YesNo, MessageInfo.Warning) == MessageResult.Yes)
                {
                    RemoveItem(item);
                }
                return;
            }

            if (!ConfirmLeaveCurrentProject()) return;
            await RunBusyAsync("Đang mở " + item.Name + "…",
                () => FileMenuCommands.OpenProjectFile(item.FullPath));
        }

        // ==============================================================
        // START ACTIONS
        // ==============================================================
        async void BtnNew_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;

            // A null result means the dialog was cancelled.
            var pick = NewProjectWIN.ShowFor(this);
            if (pick == null) return;

            // "Bắt đầu trống" mà dự án hiện tại chưa đụng đến → đóng
            // ngay Start Page cho nhanh, không cần tạo lại y chang.
            if (pick.TemplatePath == null && !pick.AsTemplate
                && ProjectContext.Current != null
                && IsUntouchedProject()
                && ProjectFileService.Instance.CurrentTemplatePath == null
                && !ProjectFileService.Instance.IsUnsavedTemplate)
            {
                // All six conditions must hold: a blank pick, not saving as a template, a current
                // project that is untouched, and a project not based on a saved or unsaved
                // template. Only then is the existing project reused by simply closing the window.
                CloseStart();
                return;
            }

            if (!ConfirmLeaveCurrentProject()) return;
            // The busy message names the template when one was picked.
            await RunBusyAsync(
                pick.TemplatePath == null ? "Đang tạo dự án mới..." : "Đang tạo dự án mới từ mẫu " + pick.TemplateName + "...",
                () => FileMenuCommands.CreateNewProject(pick));
        }

        async void BtnOpen_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;

            // An empty or null path means the picker was cancelled.
            string path = FileMenuCommands.PickProjectFile(this);
            if (string.IsNullOrEmpty(path)) return;

            if (!ConfirmLeaveCurrentProject()) return;
            await RunBusyAsync("Đang mở " + Path.GetFileNameWithoutExtension(path) + "…",
                () => FileMenuCommands.OpenProjectFile(path));
        }

        async void BtnIfc_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;

            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = IfcFileFilter,
                Title  = "Chọn mô hình IFC hoặc .frag cho dự án mới"
            };
            // ShowDialog returns a nullable bool; only true continues.
            if (dlg.ShowDialog(this) != true) return;

            // The current project is reused only when it exists, is untouched and comes from the
            // default template. Otherwise a new project is created first, with closeOnSuccess
            // false so the window stays open until PendingIfcPath is set.
            if (ProjectContext.Current == null || !IsUntouchedProject()
                || !FileMenuCommands.IsFromDefaultTemplate())
            {
                // CreateNewProjectForModel() trả false → dừng hẳn, không đặt PendingIfcPath
                // và không đóng cửa sổ.
                if (!ConfirmLeaveCurrentProject()) return;
                bool created = false;
                // The lambda writes to the captured flag; it stays false if the action throws,
                // because RunBusyAsync catches the exception.
                await RunBusyAsync("Đang tạo dự án mới...", () => created = FileMenuCommands.CreateNewProjectForModel(), false);
                if (!created) return;
            }

            // Set before CloseStart, so the path is already available when the window closes.
            PendingIfcPath = dlg.FileName;
            CloseStart();
        }

        void BtnClose_Click(object sender, RoutedEventArgs e) => CloseStart();

        /// <summary>
        /// Bàn phím: Esc = đóng cửa sổ; Ctrl+N / Ctrl+O / Ctrl+I = chọn nhanh từng lối.
        /// </summary>
        void StartWindow_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Every key is swallowed while busy, so neither Esc nor a shortcut can act behind the
            // overlay.
            if (_busy) { e.Handled = true; return; }

            // True when Control is held, even if other modifiers are held with it.
            bool ctrl = (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control)
                        == System.Windows.Input.ModifierKeys.Control;

            if (e.Key == System.Windows.Input.Key.Escape)
            {
                e.Handled = true;
                CloseStart();
                return;
            }
            // The click handlers are called directly with made-up arguments; they are async void,
            // so this handler does not wait for them.
            if (ctrl && e.Key == System.Windows.Input.Key.N) { e.Handled = true; BtnNew_Click(BtnNew, new RoutedEventArgs()); return; }
            if (ctrl && e.Key == System.Windows.Input.Key.O) { e.Handled = true; BtnOpen_Click(BtnOpen, new RoutedEventArgs()); return; }
            if (ctrl && e.Key == System.Windows.Input.Key.I) { e.Handled = true; BtnIfc_Click(BtnIfc, new RoutedEventArgs()); return; }
        }

        void DragArea_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // DragMove needs the left button to be down; the state check and the try both guard
            // that case.
            if (e.ButtonState != System.Windows.Input.MouseButtonState.Pressed) return;
            try { this.DragMove(); }
            catch { }
        }

        void CloseStart()
        {
            // Any exception from Close is swallowed, so the callers can always call this as their
            // last step.
            try { Close(); }
            catch { }
        }

        // ==============================================================
        // BUSY
        // ==============================================================
        async Task RunBusyAsync(string message, Func<bool> action, bool closeOnSuccess = true)
        {
            // A second call while one is running returns without running its action.
            if (_busy) return;
            _busy = true;
            ShowBusy(message);

            bool ok = false;
            try
            {
                // Yields to the dispatcher so the overlay and message are drawn before the action
                // runs on the UI thread and holds it.
                await Task.Delay(60);
                ok = action();
            }
            catch (Exception ex)
            {
                // After an error, ok stays false, so the window stays open for the user to try
                // again.
                BTMessage.ShowError(ex.Message, ex, "GalvoFen", this);
            }
            finally
            {
                // The finally block always hides the overlay and clears the flag, even when the
                // action throws.
                HideBusy();
                _busy = false;
            }

            // Closing happens only after the busy state is cleared.
            if (ok && closeOnSuccess) CloseStart();
        }

        void ShowBusy(string message)
        {
            TxtBusy.Text = message;
            BusyOverlay.Visibility = Visibility.Visible;

            try
            {
                _busySweep ??= (Storyboard)FindResource("BusySweep");
                // The storyboard is started as controllable so that Stop(this) in HideBusy and
                // Closed can halt it.
                _busySweep.Begin(this, isControllable: true);
            }
            catch { }
        }

        void HideBusy()
        {
            BusyOverlay.Visibility = Visibility.Collapsed;
            try { _busySweep?.Stop(this); } catch { }
        }

        bool IsUntouchedProject()
        {
            // No context counts as untouched. A set SourceInbPath or stored IFC data counts as
            // touched, and an exception from HasIfc counts as no IFC. After those checks, startup
            // mode counts as untouched whatever IsDirty says; otherwise the project is untouched
            // only when it is not dirty.
            ProjectContext ctx = ProjectContext.Current;
            if (ctx == null) return true;
            if (!string.IsNullOrEmpty(ctx.SourceInbPath)) return false;

            bool hasIfc = false;
            try { hasIfc = IfcStorageService.HasIfc(); }
            catch { }
            if (hasIfc) return false;

            return IsStartupMode || !ctx.IsDirty;
        }

        /// <summary>
        /// The close prompt appears only when the project is touched, because of the short-circuit.
        /// </summary>
        bool ConfirmLeaveCurrentProject()
            => IsUntouchedProject() || FileMenuCommands.ConfirmCloseCurrentProject();

        // ==============================================================
        // TRẠNG THÁI BỘ XEM 3D
        // ==============================================================
        /// <summary>
        /// Hiển thị đèn trạng thái nhỏ cho bộ xem 3D, theo dõi
        /// <see cref="MainWindow.ViewerFirstReadyTask"/>.
        /// </summary>
        async void WatchViewerStatus()
        {
            // Without a main window there is no viewer to watch, so the pill is hidden.
            MainWindow mw = MainWindow.Instance;
            if (mw == null) { ViewerPill.Visibility = Visibility.Collapsed; return; }

            Task<bool> cold = mw.ViewerFirstReadyTask;
            // A task that has already finished counts as ready only if it ran to completion with
            // true; a faulted or cancelled task gives the red state.
            if (cold.IsCompleted) { SetViewerStatus(cold.Status == TaskStatus.RanToCompletion && cold.Result); return; }

            try
            {
                // The pulse runs only while waiting for the task.
                _dotPulse = (Storyboard)FindResource("DotPulse");
                _dotPulse.Begin(this, isControllable: true);
            }
            catch { }

            bool ok = false;
            // An exception from the awaited task is treated as not ready.
            try { ok = await cold; } catch { ok = false; }
            SetViewerStatus(ok);
        }

        void SetViewerStatus(bool ready)
        {
            // Stopping the pulse can leave the dot part-faded, so its opacity is reset to 1 before
            // the colour is set.
            try { _dotPulse?.Stop(this); } catch { }
            ViewerDot.Opacity = 1;

            if (ready)
            {
                ViewerDot.Fill = new SolidColorBrush(Color.FromRgb(0x54, 0xD9, 0x7B));   // teal xanh – sẵn sàng
                TxtViewerStatus.Text = "Bộ xem 3D sẵn sàng";
                ViewerPill.ToolTip = "Bộ xem mô hình 3D đã khởi động xong.";
            }
            else
            {
                ViewerDot.Fill = new SolidColorBrush(Color.FromRgb(0xE5, 0x5B, 0x4F));   // đỏ – thông báo khác thường
                TxtViewerStatus.Text = "Bộ xem 3D chưa khởi động được";
                ViewerPill.ToolTip =
                    "Bộ xem 3D (WebView2) gặp lỗi khi khởi động. Dự toán/tiến độ vẫn dùng bình thường; " +
                    "hãy thử khởi động lại GalvoFen hoặc liên hệ hỗ trợ nếu lỗi lặp lại.";
            }
        }

        // ==============================================================
        // GIỚI THIỆU / HUẤN LUYỆN / HỖ TRỢ
        // ==============================================================
        void BtnIntro_Click(object sender, RoutedEventArgs e)    => OpenUrl(UrlIntro);
        void BtnHelp_Click(object sender, RoutedEventArgs e)     => OpenUrl(UrlHelp);
        void BtnTutorial_Click(object sender, RoutedEventArgs e) => OpenUrl(UrlTutorial);
        void BtnZalo_Click(object sender, RoutedEventArgs e)     => OpenUrl(UrlZalo);
        void BtnEmail_Click(object sender, RoutedEventArgs e)    => OpenUrl("mailto:" + SupportEmail);

        void BtnHotline_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // If copying fails, the exception is swallowed and the label stays unchanged.
                Clipboard.SetText(Hotline);
                TxtHotline.Text = "✓ Đã copy số hotline";

                _hotlineResetTimer?.Stop();
                // Each click stops the previous timer and starts a new one, so quick repeat clicks
                // restart the 1.5 s countdown. The tick stops its own timer, so the label is reset
                // once.
                _hotlineResetTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
                _hotlineResetTimer.Tick += (_, _) =>
                {
                    _hotlineResetTimer?.Stop();
                    TxtHotline.Text = "Hotline " + "0300 000 000";
                };
                _hotlineResetTimer.Start();
            }
            catch (Exception) { }
        }

        void OpenUrl(string url)
        {
            // UseShellExecute lets the shell pass a web address or mailto link to the default
            // handler. On failure the address is shown so the user can open it by hand.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception)
            {
                BTMessage.Show(this, "Không mở được trình duyệt. Bạn có thể tự mở địa chỉ sau:\n" + url,
                    "GalvoFen", MessageButtons.OK, MessageInfo.Information);
            }
        }

        void ChkShowOnStartup_Changed(object sender, RoutedEventArgs e)
        {
            if (_loadingSettings) return;
            // Fresh settings are loaded and only ShowOnStartup is changed before saving, so other
            // stored fields are kept. A null IsChecked is saved as false.
            var s = StartScreenSettings.Load();
            s.ShowOnStartup = ChkShowOnStartup.IsChecked == true;
            s.Save();
        }
    }
}
