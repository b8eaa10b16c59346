/*
 * Shows one saved perspective in its own editor tab, using a live WebView2 viewer slot that
 * LiveViewHost/LiveViewService lend to it, with a toolbar moved into the tab header. The host
 * calls AttachLive, then HostLiveViewer hands over the WebView2, then ApplyOnLoadAsync sets
 * camera, environment, section and frame by script, and then OnLiveReady enables the buttons,
 * starts camera polling and pushes this perspective's own 4D phase filter. Sleep, wake,
 * wake-failure and demotion callbacks switch the loading panel between a sleep image, a progress
 * card and a clickable notice. The fields _live, _ready and IsClosed gate almost every action.
 * Closing is detected by a delayed timer check, and MarkClosed stops all four timers and releases
 * the slot.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GalvoFen.Panels;
using GalvoFen.ViewModels;
using GalvoFen.Views;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using GalvoFen.Phasing;

namespace GalvoFen.Plan
{
    /// <summary>
    /// Một phối cảnh mở trong tab (mỗi tab một khung xem + toolbar riêng, song song với 3D View).
    /// Khung xem lấy từ LiveViewHost/LiveViewService.
    /// </summary>
    public partial class Persp3DTabUC : UserControl, IEditorTabHeaderProvider, ILiveTab
    {
        #region Giai đoạn cho phối cảnh (per-perspective 4D)

        /// <summary>
        /// Set while SyncPerspPhaseBar writes the combo boxes, so their SelectionChanged handlers
        /// ignore those changes and do not write them back to PhaseViews2D.
        /// </summary>
        bool _perspPhaseSync;
        /// <summary>
        /// Loaded fires again each time the tab is re-shown, so this flag keeps the Pushed
        /// subscription to a single one.
        /// </summary>
        bool _perspPhaseHooked;
        bool _perspPhaseOn;   // đã đẩy filter 4D vào viewer này

        /// <summary>
        /// Subscribes once, then rebuilds both item lists on every load; any failure is only logged
        /// to the debug output.
        /// </summary>
        private void PerspPhaseBar_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!_perspPhaseHooked)
                {
                    _perspPhaseHooked = true;
                    PhaseViews2D.EnsureHooked();
                    // MarkClosed does not remove this handler; OnPerspPhaseDataPushed unsubscribes
                    // itself on the first push after the tab has closed.
                    PhaseViews2D.Pushed += OnPerspPhaseDataPushed;
                }
                SyncPerspPhaseBar(reload: true);
            }
            catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[PerspPhase] Loaded:{ex.Message}"); }
        }

        /// <summary>
        /// Runs when new phase data is pushed. A closed tab detaches the handler and stops;
        /// otherwise the filter is re-sent fire-and-forget.
        /// </summary>
        void OnPerspPhaseDataPushed()
        {
            if (IsClosed)
            {
                PhaseViews2D.Pushed -= OnPerspPhaseDataPushed;
                return;
            }
            _ = ApplyPerspPhaseAsync();
        }

        /// <summary>
        /// Fills both combo boxes and selects the state stored under Def.Key. With reload false, a
        /// list is only built when its ItemsSource is still null. A null state means "no phase":
        /// the empty id is selected, the filter box shows "bptc" and is disabled.
        /// </summary>
        void SyncPerspPhaseBar(bool reload)
        {
            _perspPhaseSync = true;
            try
            {
                var s = PhaseViews2D.Get(Def.Key);
                if (reload || CbPerspPhase.ItemsSource == null)
                {
                    var items = PhaseView3D.Instance.PhaseItems();
                    // The first entry of the list is replaced by an entry with an empty id, which
                    // is the value written back when the user picks "not by phase".
                    if (items.Count > 0) items[0] = new PhaseView3D.Item { Id = "", Label = "Không theo giai đoạn" };
                    CbPerspPhase.ItemsSource = items;
                }
                if (reload || CbPerspPhaseFilter.ItemsSource == null)
                    CbPerspPhaseFilter.ItemsSource = PhaseView3D.FilterItems();
                // An empty string selects that replaced first entry when this perspective has no
                // stored state.
                CbPerspPhase.SelectedValue = s?.PhaseId ?? "";
                CbPerspPhaseFilter.SelectedValue = s?.FilterId ?? "bptc";
                // The filter can only be changed once a phase state exists for this perspective.
                CbPerspPhaseFilter.IsEnabled = s != null;
            }
            catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[PerspPhase] SyncBar:{ex.Message}"); }
            finally { _perspPhaseSync = false; }
        }

        /// <summary>
        /// Reloading when the dropdown opens picks up phases that changed since the last load.
        /// </summary>
        private void CbPerspPhase_DropDownOpened(object sender, EventArgs e) => SyncPerspPhaseBar(reload: true);

        private void CbPerspPhase_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_perspPhaseSync) return;
            // An empty id is passed when nothing is selected. The bar is then re-synced without
            // reload, so the filter box follows whatever state Get now returns.
            PhaseViews2D.Set(Def.Key, CbPerspPhase.SelectedValue as string ?? "", CbPerspPhaseFilter.SelectedValue as string);
            SyncPerspPhaseBar(reload: false);
            _ = ApplyPerspPhaseAsync();
        }

        private void CbPerspPhaseFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_perspPhaseSync) return;
            // With no stored phase state, a filter change is ignored; otherwise only the filter is
            // replaced and the phase id is kept.
            var s = PhaseViews2D.Get(Def.Key);
            if (s == null) return;
            PhaseViews2D.Set(Def.Key, s.PhaseId, CbPerspPhaseFilter.SelectedValue as string);
            _ = ApplyPerspPhaseAsync();
        }

        /// <summary>Đẩy/tắt filter 4D cho riêng phối cảnh này (qua IPC ở slot đang giữ viewer hiện tại).</summary>
        internal async Task ApplyPerspPhaseAsync()
        {
            // The host is copied to a local so that a DetachLive during the awaits below cannot
            // swap it mid-call.
            var h = _live;
            if (h == null || !_ready || IsClosed) return;
            try
            {
                // The state is read again on each call, so rapid successive calls all send the
                // latest choice.
                var s = PhaseViews2D.Get(Def.Key);
                if (s == null)
                {
                    // Colors are reset only when this viewer may still carry a filter, pushed by
                    // this tab or left by another perspective that held the same slot.
                    if (_perspPhaseOn)
                    {
                        _perspPhaseOn = false;
                        await h.ReceiveAsync("resetColors", "{\"phaseOff\":true}").ConfigureAwait(true);
                    }
                    return;
                }
                // When no payload can be built, nothing is sent and _perspPhaseOn keeps its
                // previous value.
                var payload = PhaseView3D.Instance.BuildPayloadFor(s.PhaseId, s.FilterId);
                if (payload == null) return;
                await h.ReceiveAsync("apply4DState", JsonSerializer.Serialize(payload)).ConfigureAwait(true);
                // The flag is set only after the send returns; if ReceiveAsync throws, the catch
                // leaves it unchanged.
                _perspPhaseOn = true;
            }
            catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[PerspPhase] Apply:{ex.Message}"); }
        }

        #endregion

        /// <summary>
        /// Loading overlay laid over WebHost; its title comes from LiveTitle each time it is read.
        /// </summary>
        readonly LiveLoadingOverlay _overlay;
        WebView2 _viewer;
        /// <summary>
        /// True from OnLiveReady until OnLiveLoading or DetachLive; gates camera polling, slider
        /// sends and the navigation buttons.
        /// </summary>
        bool _ready;
        /// <summary>
        /// Reset for each newly hosted viewer, so its first size is applied at once and later
        /// changes go through the 60 ms debounce.
        /// </summary>
        bool _sizedOnce;
        /// <summary>
        /// Set while ShowEnv moves the hour slider, so SlHour_ValueChanged does not send that value
        /// back to the viewer.
        /// </summary>
        bool _syncing;
        /// <summary>
        /// Latest WebHost size, applied by the _sizeSettle tick.
        /// </summary>
        Size _pendingSize;
        /// <summary>
        /// Latest slider hour, sent when the _hourSend debounce fires.
        /// </summary>
        double _pendingHour;
        /// <summary>
        /// One-shot 1.5 s check that decides whether the tab was really closed.
        /// </summary>
        readonly DispatcherTimer _closeCheck;
        /// <summary>
        /// 60 ms debounce for resizing the WebView2 while WebHost is being resized.
        /// </summary>
        readonly DispatcherTimer _sizeSettle;
        /// <summary>
        /// Repeating 1.5 s poll that saves the viewer camera into the perspective.
        /// </summary>
        readonly DispatcherTimer _camPoll;
        /// <summary>
        /// 120 ms debounce so dragging the hour slider sends one env update after it settles.
        /// </summary>
        readonly DispatcherTimer _hourSend;
        /// <summary>
        /// Invariant culture keeps a dot as the decimal separator in the JSON and script text built
        /// below.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public PerspectiveDef Def { get; }
        public string TabTitle { get; set; }

        /// <summary>Tab trong ngăn kéo (host gán lúc mở; đổi tiêu đề tab lúc đổi tên).</summary>
        public EditorTab EditorTab { get; set; }

        public bool IsClosed { get; private set; }
        public UIElement HeaderContent => HeaderHost;

        /// <summary>
        /// Asleep is decided by LiveViewService for this tab, not by a local flag.
        /// </summary>
        internal bool IsAsleep => LiveViewService.IsAsleep(this);

        /// <summary>
        /// True only with a slot, after ready, with the loading panel hidden and the overlay
        /// inactive.
        /// </summary>
        internal bool IsLiveShown => _live != null && _ready && LoadingPanel.Visibility != Visibility.Visible && !_overlay.Active;

        /// <summary>
        /// Maps the interface member to UIElement.IsVisible.
        /// </summary>
        bool ILiveTab.IsVisible => IsVisible;

        /// <summary>
        /// The constructor only builds UI and timers; no viewer exists until the host calls
        /// AttachLive and HostLiveViewer.
        /// </summary>
        public Persp3DTabUC(PerspectiveDef def)
        {
            Def = def;
            TabTitle = def.TabTitle;
            InitializeComponent();

            // Thanh công cụ chuyển lên thanh tiêu đề (giống tab ortho/section).
            _overlay = new LiveLoadingOverlay(WebHost, () => LiveTitle);
            // A WPF element can have only one logical parent, so HeaderHost is taken out of its
            // XAML panel before HeaderContent hands it to the tab header.
            if (HeaderHost.Parent is System.Windows.Controls.Panel pp) pp.Children.Remove(HeaderHost);
            LoadingCard.Set(LiveTitle, "Chuẩn bị khung xem", null);
            TxtInfo.Text = def.Name;
            // Every header button and the slider stay disabled until OnLiveReady.
            SetEnabled(false);

            // Đóng tab = không còn trong collection được render. Trễ 1.5 giây rồi mới xác nhận:
            // bắt cả trường hợp tab bị gỡ KHÔNG qua UI (dọn tab theo dự án, đóng cửa sổ).
            _closeCheck = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
            // The tick stops itself, so each start makes one check. The tab counts as closed only
            // if it is not loaded, not already closed, and no editor tab holds it as
            // CustomContent; when MainVM.Instance is null, Any falls back to false and the tab is
            // closed.
            _closeCheck.Tick += (_, _) =>
            {
                _closeCheck.Stop();
                if (!IsLoaded && !IsClosed && !(MainVM.Instance?.EditorTabs.Any(t => t.CustomContent == this) ?? false))
                    MarkClosed();
            };
            // Each SizeChanged restarts this timer, so only the size present 60 ms after the last
            // change is applied.
            _sizeSettle = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(60) };
            _sizeSettle.Tick += (_, _) => { _sizeSettle.Stop(); ApplyWebSize(_pendingSize); };
            // Background priority keeps the poll behind input and rendering on the dispatcher.
            _camPoll = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(1.5) };
            _camPoll.Tick += async (_, _) => await PollCameraAsync();
            _hourSend = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
            // The hour is written with at most two decimals: 13.25 gives "13.25", 7.5 gives "7.5"
            // and 6.0 gives "6".
            _hourSend.Tick += (_, _) => { _hourSend.Stop(); _ = SetEnvAsync($"{{\"on\":true,\"hour\":{_pendingHour.ToString("0.##", Inv)}}}"); };
            // A tab that is loaded again within 1.5 s, as when switching tabs, cancels the pending
            // close check.
            Loaded += (_, _) => _closeCheck.Stop();
            Unloaded += (_, _) => ScheduleCloseCheck();
            // Any change to the editor tab collection restarts the close check.
            try
            {
                if (MainVM.Instance != null)
                    MainVM.Instance.EditorTabs.CollectionChanged += OnTabsChanged;
            }
            catch { /* an toàn */ }
        }

        void OnTabsChanged(object sender, NotifyCollectionChangedEventArgs e) => ScheduleCloseCheck();

        void ScheduleCloseCheck()
        {
            if (IsClosed) return;
            // Stop then Start restarts the 1.5 s delay, so a burst of changes leads to a single
            // check.
            _closeCheck.Stop();
            _closeCheck.Start();
        }

        /// <summary>Đóng tab: dừng bộ đếm, nhả slot/worker.</summary>
        internal void MarkClosed()
        {
            // Safe to call twice. The timers are stopped first so that no tick runs against a
            // closed tab.
            if (IsClosed) return;
            IsClosed = true;
            _closeCheck.Stop();
            _sizeSettle.Stop();
            _camPoll.Stop();
            _hourSend.Stop();
            try
            {
                if (MainVM.Instance != null)
                    MainVM.Instance.EditorTabs.CollectionChanged -= OnTabsChanged;
            }
            catch { /* an toàn */ }
            // After the service registrations are dropped, the slot is detached only if this tab
            // still holds one.
            PerspectiveService.Forget(this);
            _ = _overlay.HideAsync(false);
            if (_live != null) LiveViewService.Detach(this);
            LiveViewService.Forget(this);
        }

        #region ILiveTab

        /// <summary>
        /// Title shown on the loading card and the overlay.
        /// </summary>
        public string LiveTitle => "Đang mở phối cảnh " + Def.Name;
        string ILiveTab.LiveKey => Def.Key;
        string ILiveTab.LiveFirstStep => "Chuẩn bị khung xem";
        /// <summary>
        /// Slot host set by AttachLive and cleared by DetachLive; null means the tab has no live
        /// viewer.
        /// </summary>
        LiveViewHost _live;

        /// <summary>
        /// Shows the progress card in the loading panel and hides the notice text.
        /// </summary>
        void ShowLoading(string step, double? frac)
        {
            TxtNotice.Visibility = Visibility.Collapsed;
            LoadingCard.Visibility = Visibility.Visible;
            LoadingCard.Set(LiveTitle, step, frac);
            LoadingPanel.Visibility = Visibility.Visible;
        }

        // Nền sáng mờ cho thẻ chờ khi nền là ảnh ngủ.
        private static readonly Brush WakeChip = MakeBrush(238);
        // Thanh nền trắng mờ dưới trạng thái khi nền là ảnh ngủ: chữ trên ảnh không đọc được.
        private static readonly Brush SleepCaption = MakeBrush(216);
        /// <summary>
        /// Builds white at the given alpha out of 255 (238 for the chip, 216 for the caption). The
        /// brush is frozen so one static instance can be shared.
        /// </summary>
        static Brush MakeBrush(byte a)
        {
            var b = new SolidColorBrush(Color.FromArgb(a, 255, 255, 255));
            b.Freeze();
            return b;
        }
        /// <summary>
        /// Tells ClearWake whether there is a sleep look to undo; when false, ClearWake does
        /// nothing.
        /// </summary>
        bool _sleepLook;   // khung đang mang nền ảnh ngủ

        /// <summary>Trước khi ngủ: lưu góc nhìn hiện tại của phối cảnh (trừ khi đang khoá).</summary>
        internal async Task SaveBeforeSleepAsync(LiveViewHost h)
        {
            // Reads the camera state through script and stores it in the perspective. Locked
            // perspectives are skipped, so their stored camera is not changed here.
            if (IsClosed || h == null || !h.Ready || Def.Locked) return;
            try
            {
                var j = PerspectiveService.Unwrap(await h.EvalAsync("(window.bim4d && window.bim4d.cam) ? window.bim4d.cam.state() : null"));
                if (!string.IsNullOrEmpty(j)) PerspectiveService.OnCameraChanged(Def, j);
            }
            catch (Exception ex) { System.Diagnostics.Debug.WriteLine(ex); }
        }

        /// <summary>Đang chợp mắt: nền là ảnh ngủ, giữ dòng yêu cầu (bấm là dậy).</summary>
        internal void OnSleep(ImageSource img)
        {
            // A null image keeps the current panel background and only switches to the notice.
            if (IsClosed) return;
            _sleepLook = true;
            if (img != null)
            {
                // The brush is frozen because it is created once and not changed afterwards.
                var brush = new ImageBrush(img) { Stretch = Stretch.Uniform };
                brush.Freeze();
                LoadingPanel.Background = brush;
            }
            ShowNotice("Bấm để làm việc trên khung này");
            CaptionLook(true);
            TxtInfo.Text = Def.Name;
        }

        /// <summary>Đang dậy: ảnh ngủ làm nền cho lớp chờ.</summary>
        internal void OnWaking(ImageSource img)
        {
            // The sleep image goes under the overlay as a backdrop; the translucent chip and
            // padding are only added when an image exists.
            if (IsClosed) return;
            if (img != null)
            {
                _overlay.SetBackdrop(img);
                LoadingCard.Background = WakeChip;
                LoadingCard.Padding = new Thickness(24, 18, 24, 0);
            }
            CaptionLook(false);
            ShowLoading("Chuẩn bị khung xem", null);
        }

        /// <summary>Dậy thất bại: hiện lý do, để người dùng bấm thử lại.</summary>
        internal void OnWakeFailed(string why)
        {
            if (IsClosed) return;
            // The chip background and padding from OnWaking are removed so the notice text appears
            // on its own.
            LoadingCard.Background = null;
            LoadingCard.Padding = new Thickness(0);
            ShowNotice(why + "\nBấm vào đây để thử lại.");
            CaptionLook(true);
        }

        /// <summary>Khung chạy thật: trả nền trắng.</summary>
        internal void ClearWake()
        {
            // Only undoes the sleep look once; later calls return early until OnSleep sets the
            // flag again.
            if (!_sleepLook) return;
            _sleepLook = false;
            LoadingPanel.Background = Brushes.White;
            LoadingCard.Background = null;
            LoadingCard.Padding = new Thickness(0);
            CaptionLook(false);
        }

        /// <summary>Nền sáng mờ cho dòng trạng thái: khi ngủ, chỉ chữ thì không đọc được trên ảnh.</summary>
        void CaptionLook(bool on)
        {
            // On: caption docked at the bottom on a translucent strip. Off: centered with a 20
            // margin and no background.
            TxtNotice.VerticalAlignment = on ? VerticalAlignment.Bottom : VerticalAlignment.Center;
            TxtNotice.Background = on ? SleepCaption : null;
            TxtNotice.Padding = on ? new Thickness(8, 3, 8, 3) : new Thickness(0);
            TxtNotice.Margin = on ? new Thickness(0, 0, 0, 8) : new Thickness(20);
        }

        /// <summary>Host gán slot cho tab này.</summary>
        internal void AttachLive(LiveViewHost h)
        {
            // _perspPhaseOn is set to true so that, if this perspective has no phase, the next
            // ApplyPerspPhaseAsync still sends resetColors to the shared viewer.
            _live = h;
            // The slot's viewer may still show another perspective's 4D filter.
            _perspPhaseOn = true;
            ShowLoading("Chuẩn bị khung xem", 0.04);
        }

        void ILiveTab.HostLiveViewer(WebView2 v)
        {
            if (v == null) return;
            // Inserted at index 0 with ZIndex 1 so the viewer sits above the panel's base and the
            // loading elements can still cover it.
            if (!WebHost.Children.Contains(v)) WebHost.Children.Insert(0, v);
            Panel.SetZIndex(v, 1);
            // Top-left alignment lets the explicit Width and Height set by ApplyWebSize decide the
            // viewer's size.
            v.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            v.VerticalAlignment = System.Windows.VerticalAlignment.Top;
            _viewer = v;
            // A new viewer gets its first size immediately instead of waiting for the debounce.
            _sizedOnce = false;
            ShowLoading("Mở trang khung xem", 0.08);
            _overlay.Show("Mở trang khung xem", 0.08);
            // If WebHost already has a size, SizeChanged may not fire again, so the size is
            // applied here.
            var sz = new Size(WebHost.ActualWidth, WebHost.ActualHeight);
            if (sz.Width > 0 && sz.Height > 0) ApplyWebSize(sz);
        }

        void ILiveTab.ReleaseLiveViewer(WebView2 v)
        {
            // _viewer is cleared only when the released viewer is the one this tab holds; the
            // viewer is removed only if WebHost is its parent.
            if (_viewer == v) { _viewer = null; _sizeSettle.Stop(); }
            try { if (Equals(v.Parent, WebHost)) WebHost.Children.Remove(v); }
            catch (Exception ex) { System.Diagnostics.Debug.WriteLine(ex); }
        }

        void ILiveTab.OnLiveLoading()
        {
            // The model in the 3D View changed and the slot is reloading. The tab becomes not
            // ready and camera polling stops until OnLiveReady.
            if (IsClosed) return;
            _ready = false;
            _camPoll.Stop();
            SetEnabled(false);
            TxtInfo.Text = "Đang nạp lại mô hình vào phối cảnh...";
            _overlay.Show("Mô hình ở 3D View vừa đổi", null);
        }

        void ILiveTab.OnLiveProgress(string step, double? frac)
        {
            // Progress goes to the overlay, and also to the card when the card is showing.
            if (IsClosed) return;
            _overlay.Step(step, frac);
            // Null is passed as the title, so only the step and fraction are updated.
            if (LoadingCard.Visibility == Visibility.Visible) LoadingCard.Set(null, step, frac);
        }

        void ILiveTab.DetachLive()
        {
            // Calling it again has no effect. Clearing _ready also stops hour and camera traffic
            // to the released slot.
            if (_live == null) return;
            _live = null;
            _ready = false;
            _camPoll.Stop();
            SetEnabled(false);
            _ = _overlay.HideAsync(false);
        }

        void ILiveTab.ShowNotice(string text) => ShowNotice(text);

        void ShowNotice(string text)
        {
            // Hides the overlay and the progress card and shows only the text, on a visible panel
            // that takes the retry click.
            TxtNotice.Text = text;
            _ = _overlay.HideAsync(false);
            LoadingCard.Visibility = Visibility.Collapsed;
            TxtNotice.Visibility = Visibility.Visible;
            LoadingPanel.Visibility = Visibility.Visible;
        }

        /// <summary>Bị thu khỏi slot: hiện lời nhắc, bấm để mở lại.</summary>
        internal void OnDemoted(string reason)
        {
            // The reason is followed by a hint that clicking opens the perspective in the 3D View.
            if (IsClosed) return;
            ShowNotice(reason + "\nBấm vào đây để xem phối cảnh trên 3D View.");
        }

        #endregion

        private void LoadingPanel_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Clicks do nothing while the tab still holds a slot; e.Handled is only set when the
            // click acts.
            if (IsClosed || _live != null) return;
            e.Handled = true;
            // Đang ngủ: bấm vào khung = gọi dậy.
            if (IsAsleep) { LiveViewService.Wake(this); return; }
            // Without a slot and not asleep, the perspective is applied to the primary 3D View;
            // the returned task is not awaited.
            PerspectiveService.ApplyOnPrimaryAsync(Def);
        }

        /// <summary>
        /// Sau khi slot nạp xong cho tab này: vào khung, đặt góc nhìn (hoặc vừa khung), nạp môi trường
        /// (riêng của phối cảnh hoặc lấy từ 3D View), lát cắt đã lưu và khung hình.
        /// </summary>
        internal async Task<(bool ok, string error)> ApplyOnLoadAsync(LiveViewHost h)
        {
            // The steps run in this order: enter the view, choose the env, set the camera or fit,
            // load the env, load the section, set the frame, then wait 450 ms. Any exception
            // returns false with a message.
            try
            {
                await PerspectiveService.VgEnterAsync(h, Def);
                var env = Def.Env;
                // A perspective with no env of its own takes the current env of the main 3D View,
                // or an empty string when that viewer has none.
                if (string.IsNullOrWhiteSpace(env))
                {
                    var cc = IfcViewerPanel.Current?.Viewer?.CoreWebView2;
                    if (cc != null)
                        env = PerspectiveService.Unwrap(await cc.ExecuteScriptAsync(
                            "(window.bim4d && window.bim4d.env) ? window.bim4d.env.get() : null")) ?? "";
                }
                // The stored camera JSON is placed directly into the script as an object literal;
                // goTo gets false here and true in BtnFrom3D.
                if (!string.IsNullOrWhiteSpace(Def.Camera))
                    await h.EvalAsync("(window.bim4d && window.bim4d.cam) ? (window.bim4d.cam.goTo("
                        + Def.Camera + ", false), true) : null").ConfigureAwait(true);
                else
                    await h.ReceiveAsync("fitAll", "{}").ConfigureAwait(true);
                // The env is passed as a JSON string literal, with -1 as the second argument.
                if (!string.IsNullOrWhiteSpace(env))
                    await h.EvalAsync("(window.bim4d && window.bim4d.env) ? window.bim4d.env.load("
                        + JsonSerializer.Serialize(env) + ", -1) : null").ConfigureAwait(true);
                // The section call runs even without a saved section; SectionArg builds its
                // argument.
                await h.EvalAsync("(window.bim4d && window.bim4d.section && window.bim4d.section.load) ? (window.bim4d.section.load("
                    + PerspectiveService.SectionArg(Def.Section) + "), true) : null").ConfigureAwait(true);
                await h.EvalAsync(PerspectiveService.ViewFrameCall(Def)).ConfigureAwait(true);
                // Fixed wait before reporting success to the host.
                await Task.Delay(450).ConfigureAwait(true);
                return (true, null);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine(ex);
                return (false, "Không đặt được góc nhìn của phối cảnh.");
            }
        }

        /// <summary>Slot đã sẵn sàng: ẩn lớp chờ, bật nút, bắt đầu theo dõi camera.</summary>
        internal void OnLiveReady()
        {
            if (IsClosed) return;
            // _ready is set before SetEnabled, because SetEnabled calls UpdateViewStateUi, which
            // reads it.
            _ready = true;
            LoadingPanel.Visibility = Visibility.Collapsed;
            _ = _overlay.HideAsync(true);
            SetEnabled(true);
            _camPoll.Start();
            // The env refresh is not awaited. The 4D filter is pushed afterwards, last of the
            // start-up steps.
            RefreshEnvAsync();
            // Đẩy filter 4D (nếu phối cảnh có giai đoạn) sau mọi dữ liệu mở đầu.
            _ = ApplyPerspPhaseAsync();
        }

        internal void OnEnvChanged(string json)
        {
            // The env is stored in the perspective first, then the toolbar and info line are
            // refreshed from it.
            if (IsClosed) return;
            PerspectiveService.OnEnvChanged(Def, json);
            ShowEnv(json);
        }

        internal void OnRenamed()
        {
            // The editor tab title is set inside a try, so a failure there does not stop the info
            // line update.
            TabTitle = Def.TabTitle;
            try { if (EditorTab != null) EditorTab.Title = Def.TabTitle; } catch { }
            // When ready, the info line is rebuilt from the viewer's env so it shows the new name
            // with the env description.
            if (_ready) _ = RefreshEnvAsync(); else TxtInfo.Text = Def.Name;
        }

        // --- thanh môi trường ---

        async Task RefreshEnvAsync()
        {
            // Does nothing without a ready slot. An empty result shows the name with the
            // private-view label only.
            var h = _live;
            if (h == null || !h.Ready) return;
            var j = PerspectiveService.Unwrap(await h.EvalAsync(
                "(window.bim4d && window.bim4d.env) ? window.bim4d.env.get() : null"));
            if (!string.IsNullOrEmpty(j)) ShowEnv(j);
            else TxtInfo.Text = Def.Name + "   |   Khung xem riêng";
        }

        void ShowEnv(string json)
        {
            try
            {
                // Parse errors drop to the catch, which clears _syncing; the info line below is
                // still rebuilt.
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                if (root.TryGetProperty("hour", out var h) && h.ValueKind == JsonValueKind.Number)
                {
                    _syncing = true;
                    // The slider snaps to quarter hours: 13.4 × 4 = 53.6, rounded to 54, gives
                    // 13.5.
                    SlHour.Value = System.Math.Round(h.GetDouble() * 4) / 4;   // bội 15 phút
                    _syncing = false;
                    // The text uses the unrounded hour, so 13.4 shows 13:24 while the slider sits
                    // at 13.5.
                    TxtHour.Text = HourText(h.GetDouble());
                }
            }
            catch { _syncing = false; }
            var desc = PerspectiveService.Describe(json);
            TxtInfo.Text = Def.Name + (string.IsNullOrEmpty(desc) ? "" : "   |   " + desc) + "   |   Khung xem riêng";
        }

        static string HourText(double h)
        {
            // Hours become whole hours plus rounded minutes: 9.75 gives 9 and 45.
            int hh = (int)System.Math.Floor(h);
            int mm = (int)System.Math.Round((h - hh) * 60);
            // Rounding can reach 60 minutes: 7.999 gives 7 and round(59.94) = 60, which becomes
            // 08:00.
            if (mm == 60) { hh++; mm = 0; }
            // Hours wrap at 24, so 24.5 shows 00:30.
            return (hh % 24).ToString("00", Inv) + ":" + mm.ToString("00", Inv);
        }

        async Task PollCameraAsync()
        {
            var h = _live;
            // Polls only when ready, open, visible and unlocked; the state is handed to
            // OnCameraChanged only when it is not empty.
            if (!_ready || IsClosed || h == null || !h.Ready || !IsVisible || Def.Locked) return;
            var j = PerspectiveService.Unwrap(await h.EvalAsync(
                "(window.bim4d && window.bim4d.cam) ? window.bim4d.cam.state() : null"));
            if (!string.IsNullOrEmpty(j)) PerspectiveService.OnCameraChanged(Def, j);
        }

        async Task SetEnvAsync(string patchJson)
        {
            // The patch JSON is placed straight into env.set, and the env JSON it returns
            // refreshes the slider and info line.
            var h = _live;
            if (h == null || !h.Ready) return;
            var j = PerspectiveService.Unwrap(await h.EvalAsync(
                "(window.bim4d && window.bim4d.env) ? window.bim4d.env.set(" + patchJson + ") : null"));
            if (!string.IsNullOrEmpty(j)) ShowEnv(j);
        }

        /// <summary>Đưa focus vào khung xem để phím tắt và lăn chuột tác dụng ngay.</summary>
        void FocusView()
        {
            // Focus errors are ignored.
            try { _viewer?.Focus(); } catch { }
        }

        private async void BtnDup_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Polling first stores the current camera in Def, so the duplicate starts from the
                // view now on screen.
                await PollCameraAsync();
                var copy = await PerspectiveService.DuplicateAsync(Def, null);
                if (copy != null)
                {
                    // The copy is opened with false as the second argument. A failure message is
                    // shown only when one is returned.
                    var (ok, err) = await PerspectiveService.OpenAsync(copy, false);
                    if (!ok && !string.IsNullOrEmpty(err))
                        BTMessage.Show(err, MessageInfo.Information, MessageButtons.OK, "Phối cảnh", null, MessageResult.None);
                }
            }
            catch (Exception ex) { System.Diagnostics.Debug.WriteLine(ex); }
        }

        /// <summary>Lấy góc nhìn hiện tại của 3D View cho phối cảnh này.</summary>
        private async void BtnFrom3D_Click(object sender, RoutedEventArgs e)
        {
            // Needs a ready slot and a main 3D View viewer; an empty camera state from the main
            // viewer stops here.
            var h = _live;
            if (h == null || !h.Ready) return;
            try
            {
                var src = IfcViewerPanel.Current?.Viewer?.CoreWebView2;
                if (src == null) return;
                var raw = PerspectiveService.Unwrap(await src.ExecuteScriptAsync(
                    "(window.bim4d && window.bim4d.cam) ? window.bim4d.cam.state() : null"));
                if (string.IsNullOrEmpty(raw)) return;
                // The main viewer's camera JSON is passed as a literal to goTo, with true as the
                // second argument.
                await h.EvalAsync("(window.bim4d && window.bim4d.cam) ? (window.bim4d.cam.goTo("
                    + raw + ", true), true) : null");
                FocusView();
            }
            catch (Exception ex) { System.Diagnostics.Debug.WriteLine(ex); }
        }

        private void View_Click(object sender, RoutedEventArgs e)
        {
            // None of the script calls below are awaited.
            var h = _live;
            if (h == null || !h.Ready) return;
            if (sender is not Button b) return;
            // A missing CommandParameter falls back to the "iso" view.
            var view = b.CommandParameter as string ?? "iso";
            // When locked, fit only uses viewFrame.fit, which keeps the orientation; when unlocked
            // it sends fitAll. Any other value goes to setCamView as a JSON string.
            if (view == "fit" && Def.Locked)
                h.EvalAsync("(window.bim4d && window.bim4d.viewFrame && window.bim4d.viewFrame.fit) ? (window.bim4d.viewFrame.fit(), true) : null");
            else if (view == "fit")
                h.ReceiveAsync("fitAll", "{}");
            else
                h.EvalAsync("window.setCamView ? (window.setCamView("
                    + JsonSerializer.Serialize(view) + "), true) : null");
            FocusView();
        }

        private void Hour_Click(object sender, RoutedEventArgs e)
        {
            // The hour in CommandParameter is parsed with the invariant culture; text that does
            // not parse is ignored.
            if (sender is not Button b || !double.TryParse(b.CommandParameter as string, NumberStyles.Float, Inv, out var v)) return;
            _ = SetEnvAsync($"{{\"on\":true,\"hour\":{v.ToString("0.##", Inv)}}}");
            FocusView();
        }

        private void Weather_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button b) return;
            // Each weather preset sets cloud, rain and fog visibility together; any unknown
            // parameter falls back to the lightly clouded clear preset.
            var w = (b.CommandParameter as string) switch
            {
                "cloud" => "{\"cloud\":0.8,\"rain\":0,\"fogVis\":0}",
                "rain" => "{\"cloud\":0.95,\"rain\":0.65,\"fogVis\":0}",
                "fog" => "{\"cloud\":0.5,\"rain\":0,\"fogVis\":300}",
                _ => "{\"cloud\":0.1,\"rain\":0,\"fogVis\":0}"
            };
            // The preset is wrapped as the weather member of an env patch that also sets on to
            // true.
            _ = SetEnvAsync($"{{\"on\":true,\"weather\":{w}}}");
            FocusView();
        }

        private void BtnEnv_Click(object sender, RoutedEventArgs e)
        {
            // The environment toggle is sent as a message to the slot and is not awaited.
            var h = _live;
            if (h == null || !h.Ready) return;
            h.ReceiveAsync("envToggle", "{}");
            FocusView();
        }

        private void BtnSection_Click(object sender, RoutedEventArgs e)
        {
            // The section toggle is sent the same way as the environment toggle.
            var h = _live;
            if (h == null || !h.Ready) return;
            h.ReceiveAsync("sectionToggle", "{}");
            FocusView();
        }

        private void BtnProps_Click(object sender, RoutedEventArgs e)
        {
            // Toggles the main window's properties panel; errors are only logged.
            try { MainWindow.Instance?.TogglePropertiesPanel(); }
            catch (Exception ex) { System.Diagnostics.Debug.WriteLine(ex); }
        }

        private void BtnTile_Click(object sender, RoutedEventArgs e)
        {
            // Toggles tiling through PlanViewService; errors are only logged.
            try { PlanViewService.ToggleTile(); }
            catch (Exception ex) { System.Diagnostics.Debug.WriteLine(ex); }
        }

        // --- Crop View / Crop Region Visible / Lock View ---

        /// <summary>Tỉ lệ W/H khung xem (WebHost).</summary>
        internal double ViewAspect
            => WebHost.ActualHeight > 10 && WebHost.ActualWidth > 10 ? WebHost.ActualWidth / WebHost.ActualHeight : 1.6;

        /// <summary>Trạng thái khoá/cắt đổi: làm mới các nút.</summary>
        internal void OnViewStateChanged()
        {
            // Ignored once the tab is closed.
            if (IsClosed) return;
            UpdateViewStateUi();
        }

        /// <summary>
        /// Rebuilds the icons, tooltips and enabled state of the lock, crop, region and navigation
        /// buttons from Def and CropInfo.
        /// </summary>
        void UpdateViewStateUi()
        {
            try
            {
                // Locked comes from Def. CropInfo returns whether a crop exists, plus the on flag,
                // the region flag and the size in mm.
                bool locked = Def.Locked;
                bool crop = PerspectiveService.CropInfo(Def, out var cropOn, out var region, out var cw, out var ch);
                // The size is rounded to whole millimetres, for example "420 x 297 mm"; it is
                // empty when there is no crop.
                string kich = crop ? System.Math.Round(cw).ToString("0", Inv) + " x " + System.Math.Round(ch).ToString("0", Inv) + " mm" : "";
                BtLock.Tag = TryFindResource(locked ? "GeoLock" : "GeoUnLock");
                BtLock.ToolTip = locked
                    ? "Góc nhìn đang khoá (Lock View): không xoay, kéo, lại gần được, khung nhìn trên tờ bản vẽ đứng yên. Lăn chuột vẫn phóng to, thu nhỏ khung xem như tờ bản vẽ (giữ chuột giữa để dời, bấm đúp chuột giữa để vừa khung). Bấm để mở khoá (Unlock View)."
                    : "Khoá góc nhìn như Revit: lưu góc nhìn đang có và khoá (Save Orientation and Lock View), hoặc về góc nhìn đã lưu và khoá.";
                BtCrop.Tag = TryFindResource(crop && cropOn ? "PGeoCrop" : "PGeoCropOff");
                BtCrop.ToolTip = crop && cropOn
                    ? $"Crop View đang bật: chỉ vẽ, chỉ nạp phần trong vùng cắt ({kich} trên giấy), mô hình lớn nhẹ hơn. Bấm để tắt, thấy cả khung hình gốc."
                    : "Bật Crop View: chỉ thấy phần trong vùng cắt; khung nhìn trên tờ bản vẽ thấy đúng khung này.";
                BtRegion.Tag = TryFindResource(crop && region ? "PGeoRegion" : "PGeoRegionOff");
                BtRegion.ToolTip = !crop ? "Crop Region Visible: bật Crop View trước (nút Crop)."
                    : region ? "Đang hiện khung vùng cắt: kéo cạnh, góc để thu, nới. Bấm để ẩn."
                    : "Hiện khung vùng cắt để kéo cạnh, góc thu, nới.";

                // Khoá thì vô hiệu hoá nút xoay 3D (Isometric/Top/Front/Right) và lấy góc từ 3D View.
                bool canNav = _ready && !locked;
                // Top, Front, Right, Iso and From3D all need an unlocked, ready view.
                foreach (var b in new[] { BtTop, BtFront, BtRight, BtIso, BtFrom3D })
                    b.IsEnabled = canNav;
                // Fit stays usable while locked, because the locked path only fits the frame.
                BtFit.IsEnabled = _ready;   // Zoom to Fit vẫn dùng cả khi khoá (vừa khung, góc nhìn không đổi)
                BtFit.ToolTip = locked
                    ? "Góc nhìn đang khoá: về vừa khung (Zoom to Fit), bỏ phóng to, thu nhỏ; góc nhìn không đổi."
                    : "Thu toàn bộ mô hình vào khung.";
                // Lock and Crop need only readiness. Region also needs an existing crop, since its
                // toggle returns early without one.
                BtLock.IsEnabled = BtCrop.IsEnabled = _ready;
                BtRegion.IsEnabled = _ready && crop;
            }
            catch (Exception ex) { System.Diagnostics.Debug.WriteLine(ex); }
        }

        /// <summary>Menu khoá: Save Orientation and Lock View / Restore Orientation and Lock View / Unlock View.</summary>
        private void BtnLock_Click(object sender, RoutedEventArgs e)
        {
            // A new menu is built on each click, so the enabled states always follow the current
            // Def.
            var cm = new ContextMenu { PlacementTarget = BtLock, Placement = PlacementMode.Bottom };
            if (TryFindResource("BeltarixContextMenu") is Style menuStyle) cm.Style = menuStyle;
            var itemStyle = TryFindResource("BeltarixMenuItem") as Style;

            bool locked = Def.Locked;
            // Restore is offered only when unlocked and a lock camera has been saved.
            bool hasSaved = !string.IsNullOrWhiteSpace(Def.LockCamera);
            cm.Items.Add(Item("Lưu góc nhìn và khoá (Save Orientation and Lock View)",
                "Lưu góc nhìn đang thấy rồi khoá: không xoay, kéo, lại gần được; khung nhìn trên tờ bản vẽ đứng yên.",
                enabled: !locked,
                run: async () =>
                {
                    // A false result means nothing could be locked, and the user is asked to retry
                    // after the view has opened.
                    if (!await PerspectiveService.SaveOrientationAndLockAsync(Def))
                        BTMessage.Show("Chưa khoá được: phối cảnh chưa có góc nhìn (mở xong khung xem rồi thử lại).", MessageInfo.Information, MessageButtons.OK, "Phối cảnh", null, MessageResult.None);
                }));
            cm.Items.Add(Item("Về góc nhìn đã lưu và khoá (Restore Orientation and Lock View)",
                "Về góc nhìn đã lưu lúc khoá lần trước rồi khoá lại.",
                enabled: !locked && hasSaved,
                run: () => PerspectiveService.RestoreOrientationAndLockAsync(Def)));
            cm.Items.Add(Item("Mở khoá (Unlock View)",
                "Mở khoá để xoay, kéo, lại gần (góc nhìn đã lưu vẫn giữ để về lại).",
                enabled: locked,
                run: () => PerspectiveService.UnlockAsync(Def)));

            // Each item awaits its action, logs any failure, and then returns focus to the viewer.
            MenuItem Item(string header, string tip, bool enabled, Func<Task> run)
            {
                var mi = new MenuItem { Header = header, ToolTip = tip, IsEnabled = enabled };
                if (itemStyle != null) mi.Style = itemStyle;
                mi.Click += async (_, _) =>
                {
                    try { await run(); } catch (Exception ex) { System.Diagnostics.Debug.WriteLine(ex); }
                    FocusView();
                };
                return mi;
            }

            // The menu opens under BtLock.
            cm.IsOpen = true;
        }

        private void BtnCrop_Click(object sender, RoutedEventArgs e)
        {
            // Crop turns off when it exists and is on; otherwise it turns on.
            var crop = PerspectiveService.CropInfo(Def, out var cropOn, out _, out _, out _);
            // The region flag is true when no crop exists yet, and null otherwise. ViewAspect is
            // the WebHost width-to-height ratio, or 1.6 when either side is 10 or less.
            PerspectiveService.SetCropFlags(Def, !(crop && cropOn), crop ? (bool?)null : true, ViewAspect);
            FocusView();
        }

        private void BtnRegion_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing without a crop; otherwise only the region flag is flipped and the crop
            // flag is passed as null.
            if (!PerspectiveService.CropInfo(Def, out _, out var region, out _, out _)) return;
            PerspectiveService.SetCropFlags(Def, null, !region, ViewAspect);
            FocusView();
        }

        private void SlHour_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // InitializeComponent sets the slider value before TxtHour exists.
            if (TxtHour == null) return;   // InitializeComponent tạo Slider trước TextBlock
            TxtHour.Text = HourText(e.NewValue);
            // The text always follows the slider, but values set by ShowEnv, or set before ready,
            // are not sent.
            if (_syncing || !_ready) return;
            _pendingHour = e.NewValue;
            // Restarting the timer means only the last value within 120 ms is sent.
            _hourSend.Stop(); _hourSend.Start();
        }

        /// <summary>Bật/tắt các nút khi sẵn sàng; không nút nào bị gỡ.</summary>
        void SetEnabled(bool on)
        {
            // Only buttons inside the header bar are toggled, with the slider handled separately.
            // When enabling, UpdateViewStateUi then re-disables those the lock or crop state
            // forbids.
            foreach (var b in FindButtons(HeaderHost))
                b.IsEnabled = on;
            SlHour.IsEnabled = on;
            if (on) UpdateViewStateUi();
        }

        /// <summary>
        /// Walks the logical tree depth-first and yields each Button, including buttons nested
        /// inside other controls.
        /// </summary>
        static IEnumerable<Button> FindButtons(DependencyObject root)
        {
            foreach (var c in LogicalTreeHelper.GetChildren(root))
            {
                if (c is Button b) yield return b;
                if (c is DependencyObject d)
                    foreach (var x in FindButtons(d)) yield return x;
            }
        }

        private void WebHost_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The size is always recorded, so ApplyWebSize in HostLiveViewer can use it later.
            _pendingSize = e.NewSize;
            if (_viewer == null) return;              // viewer chưa đến: ApplyWebSize sẽ áp khi HostLiveViewer
            if (!_sizedOnce) ApplyWebSize(_pendingSize);   // lần đầu: áp ngay, khung không đợi debounce
            // Each change restarts the 60 ms settle timer, which applies the final size.
            _sizeSettle.Stop(); _sizeSettle.Start();
        }

        void ApplyWebSize(Size s)
        {
            // Ignores a missing viewer, a zero size or a closed tab. _sizedOnce is set before the
            // early exit for an unchanged size.
            var v = _viewer;
            if (v == null || s.Width <= 0 || s.Height <= 0 || IsClosed) return;
            _sizedOnce = true;
            // Làm tròn theo pixel thiết bị.
            var dpi = VisualTreeHelper.GetDpi(this);
            // A DPI scale of zero or less is treated as 1.
            double dx = dpi.DpiScaleX > 0 ? dpi.DpiScaleX : 1, dy = dpi.DpiScaleY > 0 ? dpi.DpiScaleY : 1;
            // Sizes snap to whole device pixels: a width of 801.3 at scale 1.25 is 1001.6 px,
            // rounded to 1002, which gives 801.6.
            double w = System.Math.Round(s.Width * dx) / dx, h = System.Math.Round(s.Height * dy) / dy;
            // An unchanged size is not written again.
            if (v.Width == w && v.Height == h) return;     // không đổi: đừng đánh thức renderer
            v.Width = w; v.Height = h;
        }

        // Khi kéo đổi kích thước: chụp khung xem, ẩn WebView bên dưới, hiện hình chụp.
        bool _dragSnap;
        /// <summary>
        /// Runs once per drag. The viewer is captured as PNG and shown as a still image while the
        /// live WebView2 is hidden.
        /// </summary>
        public async Task BeginDragSnapshotAsync()
        {
            // The viewer is kept locally, so the check after the await can tell whether it was
            // replaced.
            var viewer = _viewer;
            if (_dragSnap || IsClosed || viewer == null) return;
            _dragSnap = true;
            BitmapSource snap = null;
            try
            {
                if (viewer.CoreWebView2 != null && viewer.ActualWidth > 0 && viewer.ActualHeight > 0)
                {
                    using var ms = new MemoryStream();
                    await viewer.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, ms);
                    ms.Position = 0;
                    var bi = new BitmapImage();
                    bi.BeginInit();
                    // OnLoad caching reads the whole stream before the using block disposes it;
                    // the frozen bitmap can then be shown.
                    bi.CacheOption = BitmapCacheOption.OnLoad;
                    bi.StreamSource = ms;
                    bi.EndInit();
                    bi.Freeze();
                    snap = bi;
                }
            }
            catch { /* chụp lỗi: giữ WebView như cũ, kéo sẽ dãn như hiện tại */ }
            // If EndDragSnapshot ran or the viewer changed during the capture, nothing is shown or
            // hidden.
            if (!_dragSnap || _viewer != viewer) return;        // kéo đã kết thúc trong lúc chờ chụp
            if (snap != null)
            {
                DragSnapshotImage.Source = snap;
                DragSnapshotImage.Visibility = Visibility.Visible;
            }
            // The WebView2 is hidden after the image is in place.
            viewer.Visibility = Visibility.Hidden;
        }

        public void EndDragSnapshot()
        {
            // Undoes BeginDragSnapshotAsync only if a drag snapshot is active.
            if (!_dragSnap) return;
            _dragSnap = false;
            DragSnapshotImage.Visibility = Visibility.Collapsed;
            DragSnapshotImage.Source = null;
            // The viewer is made visible again only when the tab is open and still holds one.
            if (!IsClosed && _viewer != null) _viewer.Visibility = Visibility.Visible;
        }
    }
}
