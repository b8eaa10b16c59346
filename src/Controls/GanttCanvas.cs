/*
 * Draws an interactive Gantt chart from a TimeLinerVM onto five stacked DrawingVisual layers:
 * grid, dependency links, bars, date markers and overlay. It also turns mouse and keyboard input
 * into selection, bar drags and zoom. View-model changes, scroll events and the static anim-mark
 * notifier only OR flags into a dirty mask, and a single Render-priority dispatcher callback then
 * redraws just those layers. Content layers are clipped to a padded window around the viewport. A
 * drag moves from press, past a threshold, to BeginBarDrag and PreviewBarDrag, then ends in
 * CommitBarDrag or CancelBarDrag; the overlay shows a ghost of the original bar and a live card.
 * Frozen brushes, pens and caches are static and shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using GalvoFen.Models;
using GalvoFen.Services;
using GalvoFen.TimeLiner;

namespace GalvoFen.Controls
{
    /// <summary>
    /// Canvas Gantt vẽ trực tiếp bằng DrawingVisual: lưới ngày, ngày không làm việc, thanh công tác,
    /// thanh tổng, mốc hình thoi, baseline/thực tế, liên kết, đường găng, đường hôm nay / ngày cập nhật /
    /// ngày mô phỏng 4D, thẻ hover và kéo thanh. VM là <see cref="TimeLinerVM"/>.
    /// </summary>
    public class GanttCanvas : FrameworkElement
    {
        /// <summary>Chiều cao dải tiêu đề trên canvas. 0 = không vẽ tiêu đề trên thanh Gantt.</summary>
        public const double HEADER_H = 0;
        /// <summary>
        /// HitTestBar treats the band from X2 − 6 to X2 + 3 as the resize edge, but only for bars
        /// at least 8 px wide, so a short bar keeps a body that can still be grabbed to move it.
        /// </summary>
        const double RESIZE_ZONE = 6;       // vùng mép phải thanh có thể kéo để đổi thời lượng (px màn hình)
        /// <summary>
        /// Only the horizontal distance from the press point is compared, so vertical motion alone
        /// never starts a drag.
        /// </summary>
        const double DRAG_THRESHOLD = 3;    // kéo < 3 px = click thường (không coi là dời thanh)
        const double LABEL_GAP = 6;         // khoảng cách thanh → chữ tên công tác
        /// <summary>
        /// The timer restarts whenever the hovered task changes, so the card appears only after the
        /// pointer has rested on one bar for this long.
        /// </summary>
        const double TIP_DELAY_MS = 350;    // trễ hiện thẻ hover

        // ---------- palette ----------
        internal static readonly Color CBlue    = Color.FromRgb(37, 99, 235);   // #2563EB
        internal static readonly Color CGreen   = Color.FromRgb(22, 163, 74);   // #16A34A
        internal static readonly Color CAmber   = Color.FromRgb(245, 158, 11);  // #F59E0B
        internal static readonly Color CRed     = Color.FromRgb(220, 38, 38);   // #DC2626
        internal static readonly Color CSlate   = Color.FromRgb(148, 163, 184); // #94A3B8
        internal static readonly Color CBeltarix    = Color.FromRgb(15, 72, 126);   // #0F487E
        internal static readonly Color CCyan    = Color.FromRgb(8, 145, 178);   // #0891B2
        internal static readonly Color CMilestone = Color.FromRgb(255, 152, 0); // #FF9800
        internal static readonly Color CText    = Color.FromRgb(31, 41, 55);    // #1F2937
        internal static readonly Color CMuted   = Color.FromRgb(100, 116, 139); // #64748B

        // Pen/Brush bất biến dùng lại giữa các lần vẽ, Freeze() để tránh khoá cross-thread.
        static readonly Brush BgBrush = Frozen(Colors.White);
        static readonly Brush NonWorkBrush = Frozen(Color.FromRgb(243, 245, 248));       // #F3F5F8
        /// <summary>
        /// These row tints are semi-transparent so the non-working day bands painted earlier in
        /// RenderGrid still show through project, summary, selected and hovered rows.
        /// </summary>
        static readonly Brush SummaryRowBrush = Frozen(Color.FromArgb(128, 227, 233, 239));
        static readonly Brush ProjectRowBrush = Frozen(Color.FromArgb(176, 227, 233, 239));
        static readonly Brush SelRowBrush = Frozen(Color.FromArgb(28, 15, 72, 126));
        static readonly Brush HoverRowBrush = Frozen(Color.FromArgb(12, 15, 72, 126));
        static readonly Brush SummaryBase = Frozen(Color.FromArgb(102, 15, 72, 126));
        static readonly Brush SummaryDone = Frozen(CBeltarix);
        static readonly Brush BaselineBrush = Frozen(CSlate);
        static readonly Brush ActualBrush = Frozen(Color.FromRgb(51, 65, 85));          // #334155 slate-700
        static readonly Brush TextBrush = Frozen(CText);
        static readonly Brush MutedBrush = Frozen(CMuted);
        static readonly Brush BeltarixBrush = Frozen(CBeltarix);
        static readonly Brush RedBrush = Frozen(CRed);
        static readonly Brush GreenBrush = Frozen(CGreen);
        static readonly Brush WhiteBrush = Frozen(Colors.White);
        static readonly Brush TipBg = Frozen(Colors.White);
        static readonly Brush ShadowBr = Frozen(Color.FromArgb(26, 0, 0, 0));
        static readonly Brush GhostBrush = Frozen(Color.FromArgb(34, 15, 72, 126));
        internal static readonly Color CAnim = Color.FromRgb(124, 58, 237);              // #7C3AED violet

        static readonly Brush AnimBrush = Frozen(CAnim);
        static readonly Brush AnimWarnBrush = Frozen(CAmber);
        /// <summary>Vệt mờ dưới thanh công tác khi nó có cảnh diễn hoạt.</summary>
        static readonly Brush AnimBandBrush = Frozen(Color.FromArgb(176, 124, 58, 237));

        /// <summary>
        /// Grid pens are 1 px wide and always drawn at coordinates passed through Snap, so each
        /// line lands on a single device pixel row or column.
        /// </summary>
        static readonly Pen RowLinePen = FrozenPen(Color.FromRgb(235, 239, 243), 1);     // #EBEFF3
        static readonly Pen DayLinePen = FrozenPen(Color.FromRgb(241, 243, 246), 1);     // #F1F3F6
        static readonly Pen WeekLinePen = FrozenPen(Color.FromRgb(227, 231, 236), 1);    // #E3E7EC
        static readonly Pen MonthLinePen = FrozenPen(Color.FromRgb(203, 210, 219), 1);   // #CBD2DB
        static readonly Pen SelEdgePen = FrozenPen(Color.FromArgb(85, 15, 72, 126), 1);
        static readonly Pen SelBarPen = FrozenPen(CBeltarix, 1.6);                            // viền thanh chọn
        static readonly Pen CritPen = FrozenPen(CRed, 1.6);
        static readonly Pen LinkPen = FrozenPen(Color.FromRgb(148, 163, 184), 1);
        static readonly Pen LinkCritPen = FrozenPen(CRed, 1.3);
        static readonly Pen LinkSelPen = FrozenPen(CBeltarix, 1.6);
        static readonly Pen StatusPen = FrozenPen(CRed, 1.25);                            // ngày cập nhật đỏ
        /// <summary>
        /// FrozenPen turns the 4 px dash and 3 px gap into multiples of the pen thickness, which is
        /// the unit DashStyle expects.
        /// </summary>
        static readonly Pen TodayPen = FrozenPen(Color.FromRgb(100, 116, 139), 1, 4, 3);  // #64748B slate đứt đoạn
        /// <summary>Đường 4D tại ngày mô phỏng khi đang phát.</summary>
        static readonly Pen SimPen = FrozenPen(CCyan, 1.6);
        /// <summary>Đường 4D tại ngày mô phỏng khi đang dừng (nét đứt).</summary>
        static readonly Pen SimIdlePen = FrozenPen(Color.FromArgb(176, 8, 145, 178), 1.2, 5, 3);
        static readonly Pen GhostPen = FrozenPen(Color.FromArgb(170, 15, 72, 126), 1, 3, 2);
        static readonly Pen TipPen = FrozenPen(Color.FromRgb(216, 220, 226), 1);
        static readonly Pen WhitePen = FrozenPen(Colors.White, 1);

        /// <summary>
        /// Regular weight is used for body text and tip values; the semibold face is used for
        /// summary labels, milestone names and the first line of a card.
        /// </summary>
        static readonly Typeface Tf = new Typeface(
            new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
        static readonly Typeface TfSemi = new Typeface(
            new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
        /// <summary>
        /// Culture used for shaping every FormattedText built by MakeText.
        /// </summary>
        static readonly CultureInfo Vi = CultureInfo.GetCultureInfo("vi-VN");

        /// <summary>
        /// These static caches are shared by every canvas instance. They map hex strings to parsed
        /// colors and colors to frozen brushes and 1 px pens, and each one is locked while it is
        /// read or filled.
        /// </summary>
        static readonly Dictionary<string, Color> _hexCache = new();
        static readonly Dictionary<Color, Brush> _brushCache = new();
        static readonly Dictionary<Color, Pen> _penCache = new();

        // =================================================================
        // Cảnh diễn hoạt gắn lên công tác: canvas nhận qua static provider.
        /// <summary>Cung cấp toàn bộ cảnh diễn hoạt hiện có; mỗi lần vẽ tra lại (không cache).</summary>
        public static Func<TimeLinerVM, IReadOnlyList<GanttAnimMark>> AnimMarksProvider { get; set; }

        /// <summary>Cảnh diễn hoạt bị gỡ/thêm → vẽ lại.</summary>
        private static event Action AnimMarksChangedStatic;

        /// <summary>
        /// Raises the static event so every loaded canvas redraws its bars and overlay; each canvas
        /// subscribes in OnLoaded. Handler exceptions are swallowed so the caller never sees them,
        /// and handlers re-post themselves to their own dispatcher, so this can be called from any
        /// thread.
        /// </summary>
        public static void NotifyAnimMarksChanged()
        {
            try { AnimMarksChangedStatic?.Invoke(); }
            catch { }
        }

        /// <summary>Bấm ô cảnh diễn hoạt trên thanh công tác — <see cref="TaskClicked"/> đã bắn trước đó.</summary>
        public event Action<GanttTask> AnimMarkClicked;

        /// <summary>
        /// Nearest ScrollViewer ancestor, found on load. Viewport, zoom anchoring, auto-scroll and
        /// desired size all read it and fall back to the canvas's own area when it is null.
        /// </summary>
        ScrollViewer _scroller;
        /// <summary>
        /// Guards against subscribing twice, because both SetViewModel and OnLoaded call HookVm.
        /// </summary>
        bool _vmHooked;

        public TimeLinerVM ViewModel { get; private set; }

        public event Action<GanttTask> TaskClicked;
        public event Action<GanttTask> TaskDoubleClicked;
        /// <summary>
        /// _renderQueued keeps at most one RenderPending callback pending; _dirty collects every
        /// layer requested until that callback runs.
        /// </summary>
        bool _renderQueued;
        Layer _dirty;

        /// <summary>
        /// GetVisualChild returns the visuals in this order, so later layers paint over earlier
        /// ones and the overlay is always topmost.
        /// </summary>
        private readonly DrawingVisual _gridVisual = new();
        private readonly DrawingVisual _linkVisual = new();
        private readonly DrawingVisual _barsVisual = new();
        private readonly DrawingVisual _markerVisual = new();
        private readonly DrawingVisual _overlayVisual = new();

        /// <summary>Cảnh diễn hoạt theo Id công tác — dựng lại mỗi lần vẽ thanh.</summary>
        private Dictionary<string, List<GanttAnimMark>> _animMarks;
        /// <summary>Mỗi ô đã vẽ (hình, công tác) — bắt bấm trong OnMouseLeftButtonDown.</summary>
        private readonly List<(Rect Rect, GanttTask Task)> _animHits = new();

        // ---------- trạng thái tầm nhìn ----------
        Rect _window = Rect.Empty;   // phạm vi đã vẽ (≥ khung nhìn)
        /// <summary>
        /// Captured at the start of each render pass; the hover band and card placement read it
        /// instead of querying the scroller again.
        /// </summary>
        Rect _viewport = Rect.Empty; // khung nhìn cuộn hiện tại (toạ độ trong canvas)
        /// <summary>
        /// Zoom width before the latest change, needed to keep the date under the zoom anchor
        /// fixed; _lastProjectStart lets OnVmRedrawRequested compensate scrolling when the project
        /// start moves.
        /// </summary>
        double _lastDayWidth;
        DateTime _lastProjectStart;
        /// <summary>
        /// Pixels-per-dip for text shaping and horizontal DPI scale for Snap; both are refreshed at
        /// every render pass.
        /// </summary>
        double _ppd = 1;
        double _dpiScale = 1;
        /// <summary>
        /// Last size returned by MeasureOverride; CheckDesiredSize compares new sizes against it to
        /// avoid needless remeasures.
        /// </summary>
        Size _lastDesired = Size.Empty;
        bool _trackingLayout;        // hàng có dòng baseline/thực tế => thanh thấp
        /// <summary>
        /// Visible row index under the pointer, or −1 when there is none.
        /// </summary>
        int _hoverRow = -1;

        // ---------- tooltip ----------
        GanttTask _tipTask;
        /// <summary>
        /// Last pointer position in canvas coordinates; cards are anchored to it.
        /// </summary>
        Point _mouse;
        bool _tipVisible;
        readonly DispatcherTimer _tipTimer;

        // ---------- kéo thanh (dời / giãn) ----------
        GanttTask _pressTask;
        bool _pressIsResize;
        Point _pressPoint;
        bool _dragging;

        public GanttCanvas()
        {
            // Each visual must be registered with AddVisualChild to join the visual tree;
            // VisualChildrenCount and GetVisualChild then expose the same five in a fixed order.
            AddVisualChild(_gridVisual);
            AddVisualChild(_linkVisual);
            AddVisualChild(_barsVisual);
            AddVisualChild(_markerVisual);
            AddVisualChild(_overlayVisual);

            // Focusable is needed so Escape reaches OnKeyDown during a drag, since a click on a
            // bar calls Focus.
            ClipToBounds = true;
            Focusable = true;
            FocusVisualStyle = null;
            SnapsToDevicePixels = true;
            Cursor = Cursors.Arrow;

            // The tick shows the card only if a task is still hovered and no drag has started
            // during the delay; the timer stops itself so it fires once per hover.
            _tipTimer = new DispatcherTimer(DispatcherPriority.Input) { Interval = TimeSpan.FromMilliseconds(TIP_DELAY_MS) };
            _tipTimer.Tick += (_, _) =>
            {
                _tipTimer.Stop();
                if (_tipTask != null && !_dragging) { _tipVisible = true; Invalidate(Layer.Overlay); }
            };

            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            // Khi hiện lại mà còn lớp chờ vẽ thì vẽ tiếp
            IsVisibleChanged += (_, e) => { if ((bool)e.NewValue && _dirty != Layer.None) QueueRender(); };
        }

        // ---------- DrawingVisual ----------
        protected override int VisualChildrenCount => 5;
        /// <summary>
        /// Any index above 3 maps to the overlay; VisualChildrenCount stops WPF from asking for
        /// more than five.
        /// </summary>
        protected override Visual GetVisualChild(int index) => index switch
        {
            0 => _gridVisual,
            1 => _linkVisual,
            2 => _barsVisual,
            3 => _markerVisual,
            _ => _overlayVisual,
        };

        /// <summary>
        /// Reports a hit at every point, so the whole surface receives mouse input even where the
        /// DrawingVisual children have nothing drawn.
        /// </summary>
        protected override HitTestResult HitTestCore(PointHitTestParameters p)
            => new PointHitTestResult(this, p.HitPoint);

        // ---------- ViewModel ----------
        public void SetViewModel(TimeLinerVM vm)
        {
            // Passing the same instance only requests a full redraw. Otherwise the old view model
            // is unsubscribed before being replaced. The zoom and project-start baselines are then
            // seeded, so the first change is not mistaken for a jump, and the canvas remeasures.
            if (ReferenceEquals(ViewModel, vm)) { Redraw(); return; }
            UnhookVm();
            ViewModel = vm;
            _lastDayWidth = vm.DayWidth;
            _lastProjectStart = vm.Project.ProjectStart;
            HookVm();
            InvalidateMeasure();
            Invalidate(Layer.All);
        }

        public void Redraw()
        {
            // Size is checked first, so a changed row count or project width triggers a remeasure
            // before the layers redraw.
            CheckDesiredSize();
            Invalidate(Layer.All);
        }

        void HookVm()
        {
            var vm = ViewModel;
            if (vm == null || _vmHooked) return;
            vm.RedrawRequested += OnVmRedrawRequested;
            vm.PropertyChanged += OnVmPropertyChanged;
            _vmHooked = true;
        }

        void UnhookVm()
        {
            var vm = ViewModel;
            if (vm == null || !_vmHooked) return;
            vm.RedrawRequested -= OnVmRedrawRequested;
            vm.PropertyChanged -= OnVmPropertyChanged;
            _vmHooked = false;
        }

        void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Removing before adding keeps exactly one subscription across repeated Loaded events;
            // the static event keeps a reference to this canvas until OnUnloaded removes it.
            AnimMarksChangedStatic -= OnAnimMarksChanged;
            AnimMarksChangedStatic += OnAnimMarksChanged;
            HookVm();
            AttachScroller();
            // Re-seeds the baselines because the view model may have changed zoom or project start
            // while the canvas was unloaded and unhooked.
            if (ViewModel != null) { _lastDayWidth = ViewModel.DayWidth; _lastProjectStart = ViewModel.Project.ProjectStart; }
            InvalidateMeasure();
            Invalidate(Layer.All);
        }

        void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // An active drag is cancelled in the view model before the press state and mouse
            // capture are released, so unloading never leaves a drag half finished.
            if (_dragging) ViewModel?.CancelBarDrag();
            ResetPress();
            UnhookVm();
            DetachScroller();
            _tipTimer.Stop();
            AnimMarksChangedStatic -= OnAnimMarksChanged;
        }

        void OnAnimMarksChanged()
        {
            // The static event may fire on another thread; the handler re-posts itself to this
            // canvas's dispatcher before it touches any state.
            if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(new Action(OnAnimMarksChanged)); return; }
            Invalidate(Layer.Bars | Layer.Overlay);
        }

        void AttachScroller()
        {
            DetachScroller();
            // Walks up the visual tree to the nearest ScrollViewer; without one, the canvas
            // behaves as unscrolled and its own render size acts as the viewport.
            DependencyObject node = VisualTreeHelper.GetParent(this);
            while (node != null && node is not ScrollViewer) node = VisualTreeHelper.GetParent(node);
            _scroller = node as ScrollViewer;
            if (_scroller != null) _scroller.ScrollChanged += OnScrollChanged;
        }

        void DetachScroller()
        {
            if (_scroller != null) _scroller.ScrollChanged -= OnScrollChanged;
            _scroller = null;
        }

        void OnVmRedrawRequested()
        {
            var vm = ViewModel;
            if (vm == null) return;

            // Ngày bắt đầu dự án đổi => dịch cuộn bù phần lệch, tránh thanh "nhảy" khỏi vùng nhìn
            DateTime ps = vm.Project.ProjectStart;
            // An earlier project start moves every bar right in canvas coordinates, so the offset
            // moves by the same amount. Example: start 3 days earlier at DayWidth 20 → shift = 3 ×
            // 20 = 60 px added. Skipped during a drag, when no previous start is known, or when
            // the shift is under half a pixel.
            if (_lastProjectStart != default && ps != _lastProjectStart && _scroller != null && !_dragging)
            {
                double shift = (_lastProjectStart - ps).TotalDays * vm.DayWidth;
                if (Math.Abs(shift) > 0.5)
                    _scroller.ScrollToHorizontalOffset(Math.Max(0, _scroller.HorizontalOffset + shift));
            }
            _lastProjectStart = ps;

            CheckDesiredSize();
            Invalidate(Layer.All);
        }

        void OnVmPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Each property maps to just the layers it affects; unlisted properties are ignored
            // here and rely on RedrawRequested.
            switch (e.PropertyName)
            {
                case nameof(TimeLinerVM.DayWidth):
                    OnDayWidthChanged();
                    break;
                case nameof(TimeLinerVM.SelectedTask):
                    // Content is grid, links and bars, because selection tints the row, lifts the
                    // links of the selected task and outlines its bar.
                    Invalidate(Layer.Content);
                    break;
                case nameof(TimeLinerVM.StatusDate):
                case nameof(TimeLinerVM.EvmSummary):
                    // The status date changes status colouring and overdue labels on bars, the red
                    // status line, and the tip contents.
                    Invalidate(Layer.Bars | Layer.Markers | Layer.Overlay);
                    break;
                case nameof(TimeLinerVM.SimDate):
                    // The simulation line is drawn only after a simulation property has changed at
                    // least once; while playing, the view also scrolls to follow it.
                    _simSeen = true;
                    Invalidate(Layer.Markers);
                    if (ViewModel?.IsSimPlaying ?? false) FollowSimDate();
                    break;
                case nameof(TimeLinerVM.IsSimPlaying):
                    _simSeen = true;
                    Invalidate(Layer.Markers);  // nét liền (đang phát) ↔ nét đứt (dừng)
                    break;
                case nameof(TimeLinerVM.ShowBaseline):
                case nameof(TimeLinerVM.GanttColorByStatus):
                case nameof(TimeLinerVM.ShowCriticalPath):
                    // These toggles change bar height, through the tracking layout, as well as
                    // link colouring and row drawing, so all content layers and the overlay
                    // redraw; the markers stay as they are.
                    Invalidate(Layer.Grid | Layer.Links | Layer.Bars | Layer.Overlay);
                    break;
            }
        }

        void OnDayWidthChanged()
        {
            var vm = ViewModel;
            if (vm == null) return;
            double newW = vm.DayWidth;
            // With no known previous width, the old width equals the new one, and the anchoring
            // step below then returns early.
            double oldW = _lastDayWidth > 0 ? _lastDayWidth : newW;
            _lastDayWidth = newW;
            // The anchor is consumed once; a zoom that does not come from the mouse wheel anchors
            // on the viewport centre instead.
            double? anchor = _zoomAnchorViewportX;
            _zoomAnchorViewportX = null;

            InvalidateMeasure();
            Invalidate(Layer.All);

            // Giữ ngày dưới điểm neo cố định khi zoom
            if (_scroller == null || Math.Abs(oldW - newW) < 1e-9 || _dragging) return;
            // Keeps the position under the anchor fixed. Example: offset 400, anchor 100 px into
            // the viewport, width 10 → 20: anchorDocX = (400 + 100) / 10 = 50, new offset = 50 ×
            // 20 − 100 = 900.
            double anchorX = anchor ?? _scroller.ViewportWidth / 2;
            double anchorDocX = (_scroller.HorizontalOffset + anchorX) / oldW;
            _scroller.ScrollToHorizontalOffset(Math.Max(0, anchorDocX * newW - anchorX));
        }

        /// <summary>Điểm neo trên trục X (toạ độ khung nhìn) khi zoom bằng chuột.</summary>
        double? _zoomAnchorViewportX;

        /// <summary>Ngày mô phỏng đã từng được đặt hay chưa — chưa thì không vẽ đường 4D.</summary>
        bool _simSeen;

        /// <summary>Cuộn tới ngày mô phỏng khi nó ra khỏi vùng nhìn (chỉ khi đang phát).</summary>
        void FollowSimDate()
        {
            var vm = ViewModel;
            if (vm == null || _scroller == null || _scroller.ViewportWidth <= 0) return;
            double x = vm.DateToX(vm.SimDate);
            double left = _scroller.HorizontalOffset, right = left + _scroller.ViewportWidth;
            // Scrolls when the line enters the right 15% of the viewport or is within 4 px of its
            // left edge, then places it a quarter of the way in. Example: viewport 1000 at offset
            // 0, line at 900 (past 850) → new offset 650.
            if (x > right - _scroller.ViewportWidth * 0.15 || x < left + 4)
                _scroller.ScrollToHorizontalOffset(Math.Max(0, x - _scroller.ViewportWidth * 0.25));
        }

        void OnScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // The desired size is never smaller than the viewport, so a viewport resize can change
            // it.
            if (e.ViewportWidthChange != 0 || e.ViewportHeightChange != 0) CheckDesiredSize();
            // cuộn làm chuột nằm lên thanh khác — bỏ thẻ
            if (_tipVisible || _hoverRow >= 0) { HideTip(); _hoverRow = -1; Invalidate(Layer.Overlay); }
            // Content layers redraw only when the viewport leaves the padded window drawn last
            // time; small scrolls inside the padding redraw nothing.
            Rect vp = CurrentViewport();
            if (_window.IsEmpty || !Contains(_window, vp))
                Invalidate(Layer.Grid | Layer.Links | Layer.Bars | Layer.Overlay);
        }

        // ---------- kích thước / layout ----------
        protected override Size MeasureOverride(Size availableSize)
        {
            // Stored so CheckDesiredSize can later tell whether a remeasure is needed.
            _lastDesired = ComputeDesiredSize();
            return _lastDesired;
        }

        protected override Size ArrangeOverride(Size finalSize) => finalSize;

        /// <summary>
        /// Width is the full project width and height is the row count times the row height. Any
        /// horizontal scrollbar height under 40 px, the gap between ActualHeight and
        /// ViewportHeight, is subtracted first. Each is then raised to at least the viewport so the
        /// background fills it. NaN, infinite or non-positive results fall back to 800 × 200, and
        /// both are rounded up.
        /// </summary>
        Size ComputeDesiredSize()
        {
            var vm = ViewModel;
            if (vm == null) return new Size(0, 0);
            double w = vm.FullProjectWidth;
            double h = vm.VisibleTasks.Count * vm.RowHeight;
            if (_scroller != null)
            {
                // Trừ chiều cao thanh cuộn ngang để không sinh cuộn dọc thừa
                double sbH = Math.Max(0, _scroller.ActualHeight - _scroller.ViewportHeight);
                if (sbH > 0 && sbH < 40) h -= sbH;
                if (_scroller.ViewportWidth > 0) w = Math.Max(w, _scroller.ViewportWidth);
                if (_scroller.ViewportHeight > 0) h = Math.Max(h, _scroller.ViewportHeight);
            }
            if (double.IsNaN(w) || double.IsInfinity(w) || w <= 0) w = 800;
            if (double.IsNaN(h) || double.IsInfinity(h) || h <= 0) h = 200;
            return new Size(Math.Ceiling(w), Math.Ceiling(h));
        }

        void CheckDesiredSize()
        {
            Size d = ComputeDesiredSize();
            // A half-unit tolerance avoids remeasuring over rounding noise; with no previous size,
            // it always remeasures.
            if (_lastDesired.IsEmpty || Math.Abs(d.Width - _lastDesired.Width) > 0.5 || Math.Abs(d.Height - _lastDesired.Height) > 0.5)
                InvalidateMeasure();
        }

        /// <summary>
        /// Uses the scroller's offset and viewport when both sizes are positive. Otherwise it
        /// returns the canvas area from the origin, using the last desired size before the first
        /// layout.
        /// </summary>
        Rect CurrentViewport()
        {
            Size rs = RenderSize;
            if (rs.Width <= 0 || rs.Height <= 0) rs = _lastDesired.IsEmpty ? new Size(0, 0) : _lastDesired;
            if (_scroller != null && _scroller.ViewportWidth > 0 && _scroller.ViewportHeight > 0)
                return new Rect(_scroller.HorizontalOffset, _scroller.VerticalOffset, _scroller.ViewportWidth, _scroller.ViewportHeight);
            return new Rect(0, 0, rs.Width, rs.Height);
        }

        /// <summary>
        /// Allows half a unit of slack on each side, so sub-pixel scroll offsets don't force a
        /// content redraw.
        /// </summary>
        static bool Contains(Rect outer, Rect inner)
            => inner.Left >= outer.Left - 0.5 && inner.Top >= outer.Top - 0.5
               && inner.Right <= outer.Right + 0.5 && inner.Bottom <= outer.Bottom + 0.5;

        // ---------- render pipeline ----------
        [Flags]
        enum Layer { None = 0, Grid = 1, Links = 2, Bars = 4, Markers = 8, Overlay = 16, Content = 7, All = 31 }

        /// <summary>
        /// Content (7) is Grid | Links | Bars and All (31) is every layer. Requests only OR into
        /// the mask, so many requests before the callback merge into one pass.
        /// </summary>
        void Invalidate(Layer layers)
        {
            _dirty |= layers;
            QueueRender();
        }

        void QueueRender()
        {
            if (_renderQueued) return;
            _renderQueued = true;
            // Posting at Render priority batches all requests made during the current dispatcher
            // cycle into a single pass drawn before the next frame.
            Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(RenderPending));
        }

        void RenderPending()
        {
            _renderQueued = false;
            var vm = ViewModel;
            // Without a view model, every visual is emptied and pending work is dropped.
            if (vm == null) { ClearVisuals(); _dirty = Layer.None; return; }
            // Đang ẩn: giữ lớp "dirty" để vẽ khi hiện lại
            if (!IsVisible) return;
            Layer layers = _dirty;
            _dirty = Layer.None;
            if (layers == Layer.None) return;

            var sw = Stopwatch.StartNew();
            DpiScale dpi = VisualTreeHelper.GetDpi(this);
            _ppd = dpi.PixelsPerDip;
            _dpiScale = dpi.DpiScaleX;      // snap đường kẻ 1px vào pixel thực tế
            _viewport = CurrentViewport();

            // Vùng vẽ đệm rộng hơn khung nhìn để cuộn nhẹ không phải vẽ lại các lớp nội dung
            if ((layers & Layer.Content) != 0)
            {
                // The tracking layout is recomputed first because GetBarGeo depends on it. The
                // window then grows by 80% of the viewport on each side, at least 200 px wide and
                // 120 px tall, and is clipped to the canvas. Example: viewport 1000 × 500 at
                // (3000, 0) → X 2200–4800, Y −400–900 clipped at 0.
                UpdateTrackingLayout(vm);
                Rect win = _viewport;
                win.Inflate(Math.Max(200, _viewport.Width * 0.8), Math.Max(120, _viewport.Height * 0.8));
                Size desired = ComputeDesiredSize();
                Rect full = new(0, 0, Math.Max(RenderSize.Width, desired.Width), Math.Max(RenderSize.Height, desired.Height));
                win.Intersect(full);
                if (win.IsEmpty) win = full;
                _window = win;
                // Any content layer forces all three, because they share the new window and would
                // otherwise cover different extents.
                layers |= Layer.Content;
            }

            if ((layers & Layer.Grid) != 0) RenderGrid(vm);
            if ((layers & Layer.Links) != 0) RenderLinks(vm);
            if ((layers & Layer.Bars) != 0) RenderBars(vm);
            if ((layers & Layer.Markers) != 0) RenderMarkers(vm);
            if ((layers & Layer.Overlay) != 0) RenderOverlay(vm);
            sw.Stop();
        }

        void ClearVisuals()
        {
            // Opening and immediately closing a context replaces the visual's drawing with an
            // empty one.
            using (_gridVisual.RenderOpen()) { }
            using (_linkVisual.RenderOpen()) { }
            using (_barsVisual.RenderOpen()) { }
            using (_markerVisual.RenderOpen()) { }
            using (_overlayVisual.RenderOpen()) { }
        }

        // ---------- lưới ----------
        void RenderGrid(TimeLinerVM vm)
        {
            using (DrawingContext dc = _gridVisual.RenderOpen())
            {
                Rect win = _window;
                if (win.IsEmpty) return;
                dc.DrawRectangle(BgBrush, null, win);

                double dayW = vm.DayWidth, rowH = vm.RowHeight;
                ObservableCollection<GanttTask> rows = vm.VisibleTasks;
                GanttProject proj = vm.Project;

                // The range covers every date inside the window plus one extra day, so a partly
                // shown last day still gets its band and line.
                DateTime d0 = vm.XToDate(win.Left).Date, d1 = vm.XToDate(win.Right).Date.AddDays(1);

                // 1) dải ngày không làm việc
                if (dayW >= 3)
                    for (DateTime d = d0; d < d1; d = d.AddDays(1))
                        if (IsNonWorking(proj, d))
                        {
                            // Bands are skipped below 3 px per day; IsNonWorking asks the project
                            // calendar.
                            double x = vm.DateToX(d);
                            dc.DrawRectangle(NonWorkBrush, null, new Rect(x, win.Top, dayW, win.Height));
                        }

                // 2) tô dòng cha / dòng chọn
                GetRowRange(vm, win, out int r0, out int r1);
                for (int r = r0; r <= r1; r++)
                {
                    GanttTask t = rows[r];
                    double top = r * rowH;
                    var rr = new Rect(win.Left, top, win.Width, rowH);
                    // A negative Level marks the project row, which takes precedence over the
                    // summary tint; the selection tint is layered on top of either.
                    if (t.Level < 0) dc.DrawRectangle(ProjectRowBrush, null, rr);
                    else if (t.IsSummary) dc.DrawRectangle(SummaryRowBrush, null, rr);
                    if (t.IsSelected)
                    {
                        dc.DrawRectangle(SelRowBrush, null, rr);
                        // Both selection edges go through Snap so they stay a crisp single pixel.
                        dc.DrawLine(SelEdgePen, new Point(win.Left, Snap(top)), new Point(win.Right, Snap(top)));
                        dc.DrawLine(SelEdgePen, new Point(win.Left, Snap(top + rowH - 1)), new Point(win.Right, Snap(top + rowH - 1)));
                    }
                }

                // 3) đường kẻ dọc: đầu tháng luôn / đầu tuần khi ngày ≥3px / mỗi ngày khi ngày ≥14px
                for (DateTime d = d0; d <= d1; d = d.AddDays(1))
                {
                    Pen pen = null;
                    // Each date gets at most one line. A month start wins over a Monday, and a
                    // Monday wins over a plain day.
                    if (d.Day == 1) pen = MonthLinePen;
                    else if (d.DayOfWeek == DayOfWeek.Monday && dayW >= 3) pen = WeekLinePen;
                    else if (dayW >= 14) pen = DayLinePen;
                    if (pen != null)
                    {
                        double x = Snap(vm.DateToX(d));
                        dc.DrawLine(pen, new Point(x, win.Top), new Point(x, win.Bottom));
                    }
                }

                // 4) đường kẻ ngang dưới cùng mỗi dòng
                for (int r = r0; r <= r1; r++)
                {
                    // Each row's separator sits on the last pixel row inside it, one unit above
                    // the next row's top.
                    double b = Snap((r + 1) * rowH - 1);
                    dc.DrawLine(RowLinePen, new Point(win.Left, b), new Point(win.Right, b));
                }
            }
        }

        /// <summary>
        /// Weekends and holidays come from the project calendar, not from a fixed weekday rule.
        /// </summary>
        internal static bool IsNonWorking(GanttProject p, DateTime d) => !p.Calendar.IsWorkDay(d);

        /// <summary>Có dòng baseline/thực tế ⇒ thanh gọn (12px) sát đầu dòng.</summary>
        void UpdateTrackingLayout(TimeLinerVM vm)
        {
            // Scans every task in the project, not only visible rows, so collapsing groups never
            // changes bar height. It is always off when ShowBaseline is false.
            _trackingLayout = false;
            if (!vm.ShowBaseline) return;
            foreach (GanttTask t in vm.Project.Tasks)
                if (!t.IsSummary && (t.HasBaseline || t.HasActualStart)) { _trackingLayout = true; return; }
        }

        static void GetRowRange(TimeLinerVM vm, Rect win, out int r0, out int r1)
        {
            int n = vm.VisibleTasks.Count;
            double rowH = vm.RowHeight;
            // Example: row height 24, window 100–500 → r0 = floor(4.17) = 4, r1 = ceil(20.8) = 21,
            // capped at the last row. With no rows r1 is −1, so loops using the range do nothing.
            r0 = Math.Max(0, (int)Math.Floor(win.Top / rowH));
            r1 = Math.Min(n - 1, (int)Math.Ceiling(win.Bottom / rowH));
        }

        // ---------- hình học thanh ----------
        struct BarGeo
        {
            /// <summary>
            /// Bar rectangle in canvas coordinates; Width never goes negative even if X2 is left of
            /// X1.
            /// </summary>
            public double X1, X2, Top, Height;
            public double Mid => Top + Height / 2;
            public double Bottom => Top + Height;
            public double Width => Math.Max(X2 - X1, 0);
        }

        /// <summary>
        /// A milestone becomes a square of side 2s centred on its start, with s the smaller of 7
        /// and 28% of the row. Other bars span Start to Finish, at least 2 px wide. Heights: 9 for
        /// the project, 7 for summaries, both 2 px above centre; 12, 3 px below the row top, in
        /// tracking layout; else 14 centred. Example: row 24 → top = rowTop + 5.
        /// </summary>
        BarGeo GetBarGeo(TimeLinerVM vm, GanttTask t, double rowTop)
        {
            double rowH = vm.RowHeight;
            if (t.IsMilestone)
            {
                double x = vm.TimeToX(t.Start);
                double s = Math.Min(7, rowH * 0.28);
                return new BarGeo { X1 = x - s, X2 = x + s, Top = rowTop + (_trackingLayout ? 3 : (rowH - s * 2) / 2), Height = s * 2 };
            }
            double x1 = vm.TimeToX(t.Start);
            double x2 = Math.Max(vm.TimeToX(t.Finish), x1 + 2);
            double h, top;
            if (t.Level < 0) { h = 9; top = rowTop + (rowH - h) / 2 - 2; }     // thanh dự án
            else if (t.IsSummary) { h = 7; top = rowTop + (rowH - h) / 2 - 2; }
            else if (_trackingLayout) { h = 12; top = rowTop + 3; }
            else { h = 14; top = rowTop + (rowH - h) / 2; }
            return new BarGeo { X1 = x1, X2 = x2, Top = top, Height = h };
        }

        // ---------- liên kết ----------
        void RenderLinks(TimeLinerVM vm)
        {
            // Draws every dependency between two visible non-project rows as an orthogonal
            // polyline with a filled arrowhead.
            using (DrawingContext dc = _linkVisual.RenderOpen())
            {
                ObservableCollection<TaskDependency> deps = vm.Project.Dependencies;
                if (deps.Count == 0 || _window.IsEmpty) return;
                ObservableCollection<GanttTask> rows = vm.VisibleTasks;
                // Maps task Id to visible row and skips the project row, so links touching it or a
                // collapsed task are not drawn. A duplicate Id keeps its last row.
                var rowOf = new Dictionary<string, int>(rows.Count);
                for (int i = 0; i < rows.Count; i++)
                    if (rows[i].Level >= 0) rowOf[rows[i].Id] = i;

                double rowH = vm.RowHeight;
                GanttTask selTask = vm.SelectedTask;
                bool showCrit = vm.ShowCriticalPath;
                Rect win = _window;
                // Padded by 24 px and one row, so links whose ends sit just outside the window
                // still draw their approach segments.
                win.Inflate(24, rowH);

                // Liên kết thường trước, rồi liên kết găng (đỏ), liên kết của công tác chọn nổi lên trên.
                var pLinks = new StreamGeometry();
                // Three line groups and three head groups, each one geometry, so all links draw in
                // six calls. Draw order puts critical over normal and selected over both.
                var pCrit = new StreamGeometry();
                var pSel = new StreamGeometry();
                var pHeads = new StreamGeometry();
                var pHeadsCrit = new StreamGeometry();
                var pHeadsSel = new StreamGeometry();
                var pts = new List<Point>(8);
                using (StreamGeometryContext cl = pLinks.Open())
                using (StreamGeometryContext cc = pCrit.Open())
                using (StreamGeometryContext cs = pSel.Open())
                using (StreamGeometryContext hl = pHeads.Open())
                using (StreamGeometryContext hc = pHeadsCrit.Open())
                using (StreamGeometryContext hs = pHeadsSel.Open())
                {
                    foreach (TaskDependency dep in deps)
                    {
                        if (!rowOf.TryGetValue(dep.PredecessorId, out int pr) || !rowOf.TryGetValue(dep.SuccessorId, out int sr)) continue;
                        if (pr == sr) continue;
                        GanttTask p = rows[pr], s = rows[sr];
                        // Vertical cull covers every row between both ends, since the path crosses
                        // them.
                        double bt = Math.Min(pr, sr) * rowH, bb = (Math.Max(pr, sr) + 1) * rowH;
                        if (bb < win.Top || bt > win.Bottom) continue;

                        BarGeo pg = GetBarGeo(vm, p, pr * rowH), sg = GetBarGeo(vm, s, sr * rowH);
                        // Horizontal cull allows 16 px for the elbows drawn beyond bar ends.
                        double minX = Math.Min(Math.Min(pg.X1, pg.X2), Math.Min(sg.X1, sg.X2)) - 16;
                        double maxX = Math.Max(Math.Max(pg.X1, pg.X2), Math.Max(sg.X1, sg.X2)) + 16;
                        if (maxX < win.Left || minX > win.Right) continue;

                        pts.Clear();
                        Point tip = BuildLinkPath(dep.Type, pr, sr, pg, sg, rowH, s, pts, out Dir headDir);
                        // Selection wins over critical, and a critical link needs both ends
                        // critical while ShowCriticalPath is on.
                        bool sel = selTask != null && (selTask == p || selTask == s);
                        bool crit = showCrit && p.IsCritical && s.IsCritical;
                        StreamGeometryContext cpath = sel ? cs : crit ? cc : cl;
                        // Figures are open and unfilled, so only the pen strokes them.
                        cpath.BeginFigure(pts[0], false, false);
                        for (int i = 1; i < pts.Count; i++) cpath.LineTo(pts[i], true, false);
                        StreamGeometryContext chead = sel ? hs : crit ? hc : hl;
                        AddArrowHead(chead, tip, headDir);
                    }
                }
                pLinks.Freeze();
                pCrit.Freeze();
                pSel.Freeze();
                pHeads.Freeze();
                pHeadsCrit.Freeze();
                pHeadsSel.Freeze();
                dc.DrawGeometry(null, LinkPen, pLinks);
                dc.DrawGeometry(LinkPen.Brush, null, pHeads);
                dc.DrawGeometry(null, LinkCritPen, pCrit);
                dc.DrawGeometry(RedBrush, null, pHeadsCrit);
                dc.DrawGeometry(null, LinkSelPen, pSel);
                dc.DrawGeometry(BeltarixBrush, null, pHeadsSel);
            }
        }

        enum Dir { Right, Left, Down, Up }

        /// <summary>
        /// Fills pts with the polyline and returns the arrow tip, giving its direction through dir.
        /// SS runs from both starts through a column 8 px left of the earlier one. FF runs through
        /// 8 px right of the later finish. SF leaves the predecessor start leftwards, follows the
        /// lane, and enters the successor finish from the right.
        /// </summary>
        static Point BuildLinkPath(DependencyType type, int pr, int sr, BarGeo p, BarGeo s, double rowH, GanttTask succ, List<Point> pts, out Dir dir)
        {
            bool down = sr > pr;
            // laneY is the edge of the successor row that faces the predecessor: the top edge when
            // going down, the bottom when going up.
            double laneY = down ? sr * rowH + 0.5 : (sr + 1) * rowH - 1.5;   // mép hàng chứa thanh successor
            switch (type)
            {
                case DependencyType.StartToStart:
                {
                    double cx = Math.Min(p.X1, s.X1) - 8;
                    pts.Add(new Point(p.X1, p.Mid));
                    pts.Add(new Point(cx, p.Mid)); pts.Add(new Point(cx, s.Mid));
                    pts.Add(new Point(s.X1 - 1, s.Mid));
                    dir = Dir.Right; return new Point(s.X1, s.Mid);
                }
                case DependencyType.FinishToFinish:
                {
                    double cx = Math.Max(p.X2, s.X2) + 8;
                    pts.Add(new Point(p.X2, p.Mid));
                    pts.Add(new Point(cx, p.Mid)); pts.Add(new Point(cx, s.Mid));
                    pts.Add(new Point(s.X2 + 1, s.Mid));
                    dir = Dir.Left; return new Point(s.X2, s.Mid);
                }
                case DependencyType.StartToFinish:
                {
                    double l1 = p.X1 - 8, l2 = s.X2 + 8;
                    pts.Add(new Point(p.X1, p.Mid));
                    pts.Add(new Point(l1, p.Mid)); pts.Add(new Point(l1, laneY));
                    pts.Add(new Point(l2, laneY));
                    pts.Add(new Point(l2, s.Mid));
                    pts.Add(new Point(s.X2 + 1, s.Mid));
                    dir = Dir.Left; return new Point(s.X2, s.Mid);
                }
                // Finish-to-start and any other type take this route.
                default:
                {
                    // Mốc: trỏ vào tâm hình thoi; thanh thường: trỏ gần đầu thanh từ trên/dưới
                    double tong_X = succ.IsMilestone ? (s.X1 + s.X2) / 2 : s.X1 + Math.Min(6, Math.Max(2, s.Width / 2));
                    double minX = p.X2 + (succ.IsMilestone ? -0.5 : 3);
                    // An entry at least 3 px right of the predecessor finish, or half a pixel left
                    // for milestones, gives an L onto the successor's top or bottom. Example: p.X2
                    // = 100, successor at 120, 40 wide → entry 126 ≥ 103. Otherwise the path
                    // detours 8 px right, along the lane, and enters 8 px before the start.
                    if (tong_X >= minX)
                    {
                        double y = down ? s.Top : s.Bottom;
                        pts.Add(new Point(p.X2, p.Mid));
                        pts.Add(new Point(tong_X, p.Mid)); pts.Add(new Point(tong_X, down ? y - 1 : y + 1));
                        dir = down ? Dir.Down : Dir.Up; return new Point(tong_X, y);
                    }
                    double hbX = p.X2 + 8, toX = s.X1 - 8;
                    pts.Add(new Point(p.X2, p.Mid));
                    pts.Add(new Point(hbX, p.Mid)); pts.Add(new Point(hbX, laneY));
                    pts.Add(new Point(toX, laneY));
                    pts.Add(new Point(toX, s.Mid));
                    pts.Add(new Point(s.X1 - 1, s.Mid));
                    dir = Dir.Right; return new Point(s.X1, s.Mid);
                }
            }
        }

        /// <summary>
        /// Adds a closed, filled triangle 5.5 px long and 7 px wide with its point at tip; the
        /// segments are unstroked, so only the fill shows.
        /// </summary>
        static void AddArrowHead(StreamGeometryContext ctx, Point tip, Dir dir)
        {
            Point a, b;
            switch (dir)
            {
                case Dir.Left:
                    a = new Point(tip.X + 5.5, tip.Y - 3.5); b = new Point(tip.X + 5.5, tip.Y + 3.5); break;
                case Dir.Down:
                    a = new Point(tip.X - 3.5, tip.Y - 5.5); b = new Point(tip.X + 3.5, tip.Y - 5.5); break;
                case Dir.Up:
                    a = new Point(tip.X - 3.5, tip.Y + 5.5); b = new Point(tip.X + 3.5, tip.Y + 5.5); break;
                default:
                    a = new Point(tip.X - 5.5, tip.Y - 3.5); b = new Point(tip.X - 5.5, tip.Y + 3.5); break;
            }
            ctx.BeginFigure(tip, true, true);
            ctx.LineTo(a, false, false);
            ctx.LineTo(b, false, false);
        }

        // ---------- thanh ----------
        void RenderBars(TimeLinerVM vm)
        {
            // Draws one shape per row in the window and then its anim marks, which also rebuilds
            // the mark hit list.
            using (DrawingContext dc = _barsVisual.RenderOpen())
            {
                if (_window.IsEmpty) return;
                ObservableCollection<GanttTask> rows = vm.VisibleTasks;
                double rowH = vm.RowHeight;
                DateTime status = vm.EffectiveStatusTime;
                bool byStatus = vm.GanttColorByStatus;
                // Marks and their hit rectangles are rebuilt on every bars pass, so clicks only
                // hit marks currently drawn inside the window.
                _animMarks = BuildAnimMarks(vm);
                _animHits.Clear();
                GetRowRange(vm, _window, out int r0, out int r1);

                for (int r = r0; r <= r1; r++)
                {
                    GanttTask t = rows[r];
                    double top = r * rowH;
                    // Project rows and summaries share the summary shape; every draw call also
                    // draws its own label.
                    BarGeo g = GetBarGeo(vm, t, top);
                    if (t.Level < 0)
                        DrawSummary(dc, vm, t, g, top, true);
                    else if (t.IsSummary)
                        DrawSummary(dc, vm, t, g, top, false);
                    else if (t.IsMilestone)
                        DrawMilestone(dc, vm, t, g, top, status, byStatus);
                    else
                        DrawTask(dc, vm, t, g, top, status, byStatus);
                    // Only ordinary tasks and milestones with an Id carry marks; project and
                    // summary rows never show them.
                    if (_animMarks != null && !t.IsSummary && t.Level >= 0 && !string.IsNullOrEmpty(t.Id)
                        && _animMarks.TryGetValue(t.Id, out var marks))
                        DrawAnimMarks(dc, vm, t, g, marks);
                }
            }
        }

        /// <summary>Nhóm cảnh diễn hoạt theo Id công tác.
        /// Trả null khi không có provider, không có cảnh hoặc provider lỗi.</summary>
        private static Dictionary<string, List<GanttAnimMark>> BuildAnimMarks(TimeLinerVM vm)
        {
            // Marks with an empty TaskId are dropped; each list keeps the provider's order.
            var provider = AnimMarksProvider;
            if (provider == null) return null;
            try
            {
                IReadOnlyList<GanttAnimMark> all = provider(vm);
                if (all == null || all.Count == 0) return null;
                var map = new Dictionary<string, List<GanttAnimMark>>();
                foreach (GanttAnimMark m in all)
                    if (!string.IsNullOrEmpty(m.TaskId))
                    {
                        if (!map.TryGetValue(m.TaskId, out var list)) map[m.TaskId] = list = new();
                        list.Add(m);
                    }
                return map;
            }
            catch (Exception) { return null; }
        }

        /// <summary>Vẽ ô cảnh diễn hoạt: trên thanh thì đặt theo ngày của cảnh (kẹp trong thanh, không chồng nhau);
        /// trên mốc thì xếp sang trái hình thoi. Ghi lại vùng bấm của mỗi ô.</summary>
        void DrawAnimMarks(DrawingContext dc, TimeLinerVM vm, GanttTask t, BarGeo g, List<GanttAnimMark> marks)
        {
            // A band under the bar appears when at least one mark is not Showcase; milestones
            // never get the band.
            if (!t.IsMilestone && marks.Any(m => !m.Showcase))
                dc.DrawRectangle(AnimBandBrush, null, new Rect(g.X1, g.Bottom + 1, g.Width, 2));
            double lastX = double.NegativeInfinity; int n = 0;
            // Milestone marks stack leftwards 13 px apart. Bar marks sit at their date, clamped
            // within 1 px of each bar end, and stay at least 12 px after the previous mark.
            // Example: bar 100–200, marks at x 90, 95, 300 → centres 104.5, 116.5, 195.5.
            foreach (GanttAnimMark m in marks.OrderBy(m => m.At))
            {
                double x;
                if (t.IsMilestone)
                {
                    x = g.X1 - 3 - 5.5 - n * 13;
                }
                else
                {
                    double edgeMid = g.X1 + 5.5 - 1, clampR = Math.Max(edgeMid, g.X2 - 5.5 + 1);
                    x = Math.Clamp(vm.DateToX(m.At), edgeMid, clampR);
                    if (x - lastX < 12) x = lastX + 11 + 1;
                    lastX = x;
                }
                n++;
                var body = new Rect(x - 5.5, g.Mid - 5.5, 11, 11);
                dc.DrawRoundedRectangle(m.Warn ? AnimWarnBrush : AnimBrush, WhitePen, body, 2.5, 2.5);
                // biểu tượng tam giác "phát"
                var glyph = new StreamGeometry();
                using (StreamGeometryContext cx = glyph.Open())
                {
                    cx.BeginFigure(new Point(x - 1.8, g.Mid - 3), true, true);
                    cx.LineTo(new Point(x + 2.8, g.Mid), true, false);
                    cx.LineTo(new Point(x - 1.8, g.Mid + 3), true, false);
                }
                glyph.Freeze();
                dc.DrawGeometry(WhiteBrush, null, glyph);
                // Hit rectangles grow the 11 px box by 2 px on every side to make the small target
                // easier to click.
                var hr = body; hr.Inflate(2, 2);
                _animHits.Add((hr, t));
            }
        }

        /// <summary>Công tác có ô cảnh diễn hoạt dưới điểm, hoặc null.</summary>
        GanttTask HitAnimMark(Point p)
        {
            // Searches from the end, so the mark drawn last, which is on top, wins where boxes
            // overlap.
            for (int i = _animHits.Count - 1; i >= 0; i--)
                if (_animHits[i].Rect.Contains(p)) return _animHits[i].Task;
            return null;
        }

        void DrawTask(DrawingContext dc, TimeLinerVM vm, GanttTask t, BarGeo g, double rowTop, DateTime statusDate, bool byStatus)
        {
            // Base colour is the status colour or the task's own colour. Fill mixes it 70% toward
            // white, outline 18% toward black. Example: base (15, 55, 255) → fill (183, 195, 255),
            // outline (12, 45, 209).
            GanttBarState state = GanttStatus.Classify(t, statusDate);
            Color baseC = byStatus ? GanttStatus.ColorOf(state) : ParseColor(t.BimColor);
            Color fillC = Blend(baseC, Colors.White, 0.70);
            Color strokeC = Blend(baseC, Colors.Black, 0.18);
            var body = new Rect(g.X1, g.Top, g.Width, g.Height);

            // The baseline strip and the actual-progress strip go in the space the tracking layout
            // leaves under the bar.
            if (_trackingLayout)
            {
                // Dòng baseline và dòng thực tế dưới thanh
                double tr = g.Bottom + 2;
                if (t.HasBaseline)
                {
                    DateTime bs = t.BaselineStart;
                    // A missing baseline finish collapses to the baseline start, drawn at the 2 px
                    // minimum width.
                    DateTime bf = t.BaselineFinish == DateTime.MinValue ? bs : t.BaselineFinish;
                    double x1 = vm.TimeToX(bs), x2 = Math.Max(vm.TimeToX(bf), x1 + 2);
                    dc.DrawRectangle(BaselineBrush, null, new Rect(x1, tr, x2 - x1, 3));
                }
                // Actual progress appears only once its start is on or before the status date.
                // Without an actual finish it runs to the status date and ends in a small upright
                // tick.
                if (t.HasActualStart && t.ActualStart <= statusDate)
                {
                    double x1 = vm.TimeToX(t.ActualStart);
                    DateTime end = t.HasActualFinish ? t.ActualFinish : (statusDate > t.ActualStart ? statusDate : t.ActualStart);
                    double x2 = Math.Max(vm.TimeToX(end), x1 + 2);
                    dc.DrawRectangle(ActualBrush, null, new Rect(x1, tr + 4, x2 - x1, 2.5));
                    if (!t.HasActualFinish) dc.DrawRectangle(ActualBrush, null, new Rect(x2 - 1, tr + 3, 1.5, 4.5));
                }
            }

            bool crit = vm.ShowCriticalPath && t.IsCritical;
            // The critical pen replaces the outline, and is stroked again after the progress fill
            // so the fill never covers it.
            dc.DrawRoundedRectangle(GetBrush(fillC), crit ? CritPen : GetPen(strokeC), body, 3, 3);
            double pct = Math.Clamp(t.PercentComplete, 0, 100);
            if (pct > 0)
            {
                // Example: an 80 px bar at 25% gets 20 px of base colour, clipped by the rounded
                // outline so its left corners follow the bar.
                double fillW = g.Width * pct / 100;
                // 100%: tô kín thân thanh; còn lại: cắt theo góc bo của thanh
                if (pct >= 99.95)
                    dc.DrawRoundedRectangle(GetBrush(baseC), null, body, 3, 3);
                else
                {
                    dc.PushClip(new RectangleGeometry(body, 3, 3));
                    dc.DrawRectangle(GetBrush(baseC), null, new Rect(g.X1, g.Top, fillW, g.Height));
                    dc.Pop();
                }
            }
            if (crit) dc.DrawRoundedRectangle(null, CritPen, body, 3, 3);
            if (t.IsSelected)
            {
                var sel = body; sel.Inflate(2, 2);
                dc.DrawRoundedRectangle(null, SelBarPen, sel, 4, 4);
            }

            // Tên công tác + % hoàn thành; quá hạn ghi đỏ
            if (g.X2 + 6 > _window.Right) return;
            // Labels start 6 px right of the bar and are skipped when that point lies beyond the
            // drawn window. Percent text is green at completion and muted otherwise; overdue days
            // come from GanttStatus and show red.
            string name = t.Name ?? "";
            string pctTxt = pct > 0 ? $"  {pct:0}%" : "";
            int od = state == GanttBarState.Overdue ? GanttStatus.OverdueDays(t, statusDate) : 0;
            string odTxt = od > 0 ? $"  · quá hạn {od} ngày" : "";
            string txt = name + pctTxt + odTxt;
            FormattedText ft = MakeText(txt, 11, Tf, TextBrush);
            // Brush ranges are character offsets into the joined string, so the order name,
            // percent, overdue must match the concatenation above.
            if (pctTxt.Length > 0) ft.SetForegroundBrush(pct >= 99.95 ? GreenBrush : MutedBrush, name.Length, pctTxt.Length);
            if (odTxt.Length > 0) ft.SetForegroundBrush(RedBrush, name.Length + pctTxt.Length, odTxt.Length);
            dc.DrawText(ft, new Point(g.X2 + 6, g.Mid - ft.Height / 2));
        }

        /// <summary>
        /// Draws a translucent bar with the done part opaque, then two end flaps slanting down by
        /// drop to a point at each outer edge. notch is half the width clamped to 3–6 px, so a 4 px
        /// summary gets two 3 px flaps that overlap.
        /// </summary>
        void DrawSummary(DrawingContext dc, TimeLinerVM vm, GanttTask t, BarGeo g, double rowTop, bool isProject)
        {
            double x1 = g.X1, x2 = g.X2, w = g.Width, top = g.Top, h = g.Height;
            dc.DrawRectangle(SummaryBase, null, new Rect(x1, top, w, h));
            double pct = Math.Clamp(t.PercentComplete, 0, 100);
            if (pct > 0) dc.DrawRectangle(SummaryDone, null, new Rect(x1, top, w * pct / 100, h));
            double notch = Math.Min(6, Math.Max(3, w / 2));
            double drop = isProject ? 6 : 5;     // mép gấp hai đầu
            var glyph = new StreamGeometry();
            using (StreamGeometryContext cx = glyph.Open())
            {
                cx.BeginFigure(new Point(x1, top), true, true);
                cx.LineTo(new Point(x1 + notch, top), false, false);
                cx.LineTo(new Point(x1 + notch, top + h), false, false);
                cx.LineTo(new Point(x1, top + h + drop), false, false);
                cx.BeginFigure(new Point(x2, top), true, true);
                cx.LineTo(new Point(x2 - notch, top), false, false);
                cx.LineTo(new Point(x2 - notch, top + h), false, false);
                cx.LineTo(new Point(x2, top + h + drop), false, false);
            }
            glyph.Freeze();
            dc.DrawGeometry(SummaryDone, null, glyph);

            if (vm.ShowCriticalPath && t.IsCritical) dc.DrawRectangle(null, CritPen, new Rect(x1, top, w, h));
            if (t.IsSelected) { var sel = new Rect(x1, top, w, h); sel.Inflate(2, 2); dc.DrawRectangle(null, SelBarPen, sel); }

            if (x2 + 6 > _window.Right) return;
            // The project label adds its date range; both forms end with the rounded percent.
            string txt = isProject
                ? $"{t.Name}   {t.Start:dd/MM/yyyy} → {t.Finish:dd/MM/yyyy}  ·  {pct:0}%"
                : $"{t.Name}  {pct:0}%";
            FormattedText ft = MakeText(txt, isProject ? 11.5 : 11, TfSemi, BeltarixBrush);
            int nameLen = (t.Name ?? "").Length;
            // Everything after the name is muted; a null name counts as empty, matching how
            // interpolation renders null.
            if (txt.Length > nameLen) ft.SetForegroundBrush(MutedBrush, nameLen, txt.Length - nameLen);
            dc.DrawText(ft, new Point(x2 + 6 + 2, g.Mid + (isProject ? 1 : 0) - ft.Height / 2));
        }

        /// <summary>
        /// Without status colouring, completed milestones are shown in the green palette colour and
        /// all others in the milestone colour.
        /// </summary>
        void DrawMilestone(DrawingContext dc, TimeLinerVM vm, GanttTask t, BarGeo g, double rowTop, DateTime statusDate, bool byStatus)
        {
            GanttBarState state = GanttStatus.Classify(t, statusDate);
            Color c = byStatus ? GanttStatus.ColorOf(state)
                                : (state == GanttBarState.Completed ? CGreen : CMilestone);
            // Diamond vertices lie at the top, right, bottom and left midpoints of the square from
            // GetBarGeo.
            double cx = (g.X1 + g.X2) / 2, my = g.Mid, s = g.Height / 2;
            var glyph = new StreamGeometry();
            using (StreamGeometryContext cx2 = glyph.Open())
            {
                cx2.BeginFigure(new Point(cx, my - s), true, true);
                cx2.LineTo(new Point(cx + s, my), true, false);
                cx2.LineTo(new Point(cx, my + s), true, false);
                cx2.LineTo(new Point(cx - s, my), true, false);
            }
            glyph.Freeze();
            bool crit = vm.ShowCriticalPath && t.IsCritical;
            dc.DrawGeometry(GetBrush(c), crit ? CritPen : GetPen(Blend(c, Colors.Black, 0.20)), glyph);
            if (t.IsSelected) dc.DrawEllipse(null, SelBarPen, new Point(cx, my), s + 3, s + 3);

            if (g.X2 + 6 > _window.Right) return;
            // Tên mốc + ngày (dd/MM) + số ngày quá hạn
            string name = t.Name ?? "";
            string dateTxt = $"  {t.Start:dd/MM}";
            int od = state == GanttBarState.Overdue ? GanttStatus.OverdueDays(t, statusDate) : 0;
            string odTxt = od > 0 ? $"  · quá hạn {od} ngày" : "";
            FormattedText ft = MakeText(name + dateTxt + odTxt, 11, TfSemi, TextBrush);
            ft.SetForegroundBrush(MutedBrush, name.Length, dateTxt.Length);
            // The name stays semibold, while the date and overdue text drop to normal weight.
            ft.SetFontWeight(FontWeights.Normal, name.Length, dateTxt.Length + odTxt.Length);
            if (odTxt.Length > 0) ft.SetForegroundBrush(RedBrush, name.Length + dateTxt.Length, odTxt.Length);
            dc.DrawText(ft, new Point(g.X2 + 6, my - ft.Height / 2));
        }

        // ---------- markers: hôm nay + ngày cập nhật + ngày mô phỏng ----------
        void RenderMarkers(TimeLinerVM vm)
        {
            // Lines span the full canvas height rather than the window, so scrolling never redraws
            // this layer; it changes only with the dates and the simulation state.
            using (DrawingContext dc = _markerVisual.RenderOpen())
            {
                double full = Math.Max(RenderSize.Height, ComputeDesiredSize().Height);
                if (full <= 0) return;
                DateTime status = vm.EffectiveStatusDate;
                DateTime today = DateTime.Today;
                // The dashed today line is omitted when it equals the status date, which draws
                // there instead, or falls before the project start.
                if (today != status && today >= vm.Project.ProjectStart)
                {
                    double x = Snap(vm.DateToX(today));
                    dc.DrawLine(TodayPen, new Point(x, 0), new Point(x, full));
                }
                // Ngày cập nhật: nét liền đỏ
                if (status >= vm.Project.ProjectStart)
                {
                    // The status line is placed by time of day, using EffectiveStatusTime, while
                    // the start check uses the date.
                    double x = Snap(vm.TimeToX(vm.EffectiveStatusTime));
                    dc.DrawLine(StatusPen, new Point(x, 0), new Point(x, full));
                }
                // Ngày mô phỏng 4D: nét liền khi đang phát, nét đứt khi dừng
                if (_simSeen && vm.SimDate >= vm.Project.ProjectStart && vm.SimDate <= vm.Project.ProjectEnd)
                {
                    // The simulation line is only drawn inside the project's start and end dates,
                    // and it is not snapped.
                    double x = vm.DateToX(vm.SimDate);
                    dc.DrawLine(vm.IsSimPlaying ? SimPen : SimIdlePen, new Point(x, 0), new Point(x, full));
                }
            }
        }

        // =================================================================
        // Phần phủ phía trên: thẻ hover + bóng ma thanh đang kéo
        // =================================================================
        void RenderOverlay(TimeLinerVM vm)
        {
            // Draws the hover band, then either the drag ghost with its card or the hover card,
            // but never both.
            using (DrawingContext dc = _overlayVisual.RenderOpen())
            {
                double rowH = vm.RowHeight;
                ObservableCollection<GanttTask> rows = vm.VisibleTasks;
                // Dải sáng theo dòng dưới con chuột (chỉ khi không kéo)
                if (_hoverRow >= 0 && _hoverRow < rows.Count && !_dragging)
                {
                    Rect vp = _viewport;
                    dc.DrawRectangle(HoverRowBrush, null, new Rect(vp.Left, _hoverRow * rowH, vp.Width, rowH - 1));
                }

                // The ghost outlines the original dates from BarDragOrigStart and
                // BarDragOrigFinish; a milestone's ghost widens by the diamond's half height on
                // each side.
                if (_dragging && vm.IsBarDragging && vm.BarDragTask is { } dt)
                {
                    int row = rows.IndexOf(dt);
                    if (row >= 0)
                    {
                        BarGeo og = GetBarGeo(vm, dt, row * rowH);
                        double gx1 = vm.TimeToX(vm.BarDragOrigStart);
                        double gx2 = dt.IsMilestone ? gx1 : Math.Max(vm.TimeToX(vm.BarDragOrigFinish), gx1 + 2);
                        if (dt.IsMilestone) { gx1 -= og.Height / 2; gx2 += og.Height / 2; }
                        dc.DrawRoundedRectangle(GhostBrush, GhostPen, new Rect(gx1, og.Top, gx2 - gx1, og.Height), 3, 3);
                        DrawCard(dc, BuildDragLines(vm, dt), _mouse);
                    }
                    return; // không vẽ hover tip lẫn với phiếu kéo
                }

                if (_tipVisible && _tipTask != null)
                    DrawCard(dc, BuildTipLines(vm, _tipTask), _mouse);
            }
        }

        /// <summary>
        /// The first line is the head (WBS code plus name, or just the name for the project), the
        /// second the kind. Later rows depend on task type; rows with an empty label span the whole
        /// card.
        /// </summary>
        List<TipLine> BuildTipLines(TimeLinerVM vm, GanttTask t)
        {
            var lines = new List<TipLine>(10);
            DateTime status = vm.EffectiveStatusDate;
            DateTime effStatus = vm.EffectiveStatusTime;
            bool isProj = t.Level < 0;
            string kind = isProj ? "Dự án"
                          : t.IsSummary ? "Nhóm công tác"
                          : t.IsMilestone ? "Mốc tiến độ" : "Công tác";
            string head = string.IsNullOrEmpty(t.WbsCode) || isProj ? t.Name : t.WbsCode + "  " + t.Name;
            lines.Add(new TipLine("", head ?? ""));
            lines.Add(new TipLine("", kind, MutedBrush));
            {
                if (t.IsMilestone)
                    lines.Add(new TipLine($"Ngày", $"{t.Start:dd/MM/yyyy}"));
                else
                    lines.Add(new TipLine("Kế hoạch", $"{t.Start:dd/MM/yyyy} → {t.Finish:dd/MM/yyyy} · {Math.Max(0, t.Duration)} ngày làm việc"));
            }
            if (!isProj && t.HasBaseline)
            {
                DateTime blFin = t.BaselineFinish == DateTime.MinValue ? t.BaselineStart : t.BaselineFinish;
                // Positive means the plan finishes after the baseline: two days later → varD = 2,
                // shown red as late.
                int varD = (t.Finish.Date - blFin.Date).Days;
                string varTxt = varD > 0 ? $" · trễ {varD} ngày" : varD < 0 ? $" · sớm {-varD} ngày" : " · đúng hạn";
                lines.Add(new TipLine("Baseline", $"{t.BaselineStart:dd/MM} → {blFin:dd/MM}{varTxt}", varD > 0 ? RedBrush : varD < 0 ? GreenBrush : TextBrush));
            }
            if (!isProj && !t.IsSummary && t.HasActualStart)
            {
                string actEnd = t.HasActualFinish ? $"{t.ActualFinish:dd/MM/yyyy}" : "đang làm";
                lines.Add(new TipLine("Thực tế", $"{t.ActualStart:dd/MM/yyyy} → {actEnd}"));
            }
            // % hoàn thành so với % kế hoạch tại ngày cập nhật
            double pct = Math.Clamp(t.PercentComplete, 0, 100);
            if (!t.IsSummary && !t.IsMilestone)
            {
                // Green when actual is ahead of plan or under 0.5 points behind, plain when under
                // 10 behind, red otherwise. Example: plan 60%, actual 52% → 52 + 10 = 62 > 60 →
                // plain; actual 45% → red.
                double plan = GanttStatus.PlannedPercentAt(t, effStatus);
                lines.Add(new TipLine("Hoàn thành", $"{pct:0}% · kế hoạch tới {status:dd/MM}: {plan:0}%",
                    pct + 0.5 >= plan ? GreenBrush : pct + 10 > plan ? TextBrush : RedBrush));
            }
            else
                lines.Add(new TipLine("Hoàn thành", $"{pct:0}%"));
            if (!t.IsSummary)
            {
                GanttBarState st = GanttStatus.Classify(t, effStatus);
                string stTxt = GanttStatus.LabelOf(st);
                if (st == GanttBarState.Overdue) stTxt += $" {GanttStatus.OverdueDays(t, effStatus)} ngày";
                lines.Add(new TipLine($"Tại {status:dd/MM}", stTxt, GetBrush(GanttStatus.TextColorOf(st))));
            }
            if (vm.ShowCriticalPath && !t.IsSummary && !isProj)
            {
                // Total float is shown in working days; a critical task always reads zero.
                int tf = t.TotalFloat;
                lines.Add(new TipLine("Dự trữ", t.IsCritical ? "0 ngày · thuộc đường găng" : $"{tf} ngày làm việc",
                    t.IsCritical ? RedBrush : TextBrush));
            }
            if (!t.IsSummary && !isProj && !string.IsNullOrEmpty(t.PredecessorStr))
                lines.Add(new TipLine("Công tác trước", t.PredecessorStr));
            // Ngân sách (BAC), giá trị đã làm và chi phí thực tế
            if (!t.IsSummary && !isProj && (t.BAC > 0 || t.ActualCost > 0))
            {
                string v = EvmService.FormatMoneyShort(t.BAC, false) + " · đã làm " + EvmService.FormatMoneyShort(t.EarnedValue, false);
                if (t.ActualCost > 0) v += " · đã chi " + EvmService.FormatMoneyShort(t.ActualCost, false);
                lines.Add(new TipLine("Ngân sách", v));
            }
            if (t.LinkedIfcIds.Count > 0)
                lines.Add(new TipLine("Mô hình 3D", $"{t.LinkedIfcIds.Count:N0} cấu kiện", MutedBrush));
            // Cảnh diễn hoạt gắn lên công tác (tối đa 3 dòng)
            bool hasScenes = false;
            // Uses the marks from the last bars pass, so the card matches what is drawn; at most
            // three scene lines are listed, then a count.
            if (_animMarks != null && !string.IsNullOrEmpty(t.Id) && _animMarks.TryGetValue(t.Id, out var ms) && ms.Count > 0)
            {
                hasScenes = true;
                for (int i = 0; i < ms.Count && i < 3; i++)
                    lines.Add(new TipLine(i == 0 ? "Cảnh diễn hoạt" : " ", ms[i].Text, ms[i].Warn ? GetBrush(CAmber) : AnimBrush));
                if (ms.Count > 3) lines.Add(new TipLine(" ", $"và {ms.Count - 3} cảnh khác", MutedBrush));
            }
            if (!isProj)
                lines.Add(new TipLine("", t.IsSummary ? "Bấm đúp để sửa" : "Kéo để dời · kéo mép phải để đổi thời lượng · bấm đúp để sửa", MutedBrush));
            if (hasScenes)
                lines.Add(new TipLine("", "Bấm ô tím để sửa điểm chèn cảnh diễn hoạt", MutedBrush));
            return lines;
        }

        /// <summary>
        /// Day delta sign is + forward, − back and ± for zero. A move shows the shift on Start, a
        /// resize on Finish.
        /// </summary>
        List<TipLine> BuildDragLines(TimeLinerVM vm, GanttTask t)
        {
            var lines = new List<TipLine>(6);
            int days = vm.BarDragDays;
            string sign = days > 0 ? "+" : days < 0 ? "-" : "±";
            string dStr = $"{sign}{Math.Abs(days)} ngày";
            int lag = vm.BarDragLagDays;
            string lagSign = lag > 0 ? "+" : lag < 0 ? "-" : "±";
            lines.Add(new TipLine("", vm.BarDragIsResize ? "Đổi thời lượng: " + t.Name : "Dời: " + t.Name));
            if (t.IsMilestone)
                lines.Add(new TipLine($"Ngày", $"{t.Start:dd/MM/yyyy}  ({dStr})", BeltarixBrush));
            else
            {
                lines.Add(new TipLine("Bắt đầu", $"{t.Start:dd/MM/yyyy}" + (vm.BarDragIsResize ? "" : "  (" + dStr + ")"), vm.BarDragIsResize ? TextBrush : BeltarixBrush));
                lines.Add(new TipLine("Kết thúc", $"{t.Finish:dd/MM/yyyy}" + (vm.BarDragIsResize ? "  (" + dStr + ")" : ""), BeltarixBrush));
                lines.Add(new TipLine("Thời lượng", $"{Math.Max(0, t.Duration)} ngày làm việc"));
            }
            // Dời công tác có công tác trước: độ lệch được lưu thành Lag của liên kết
            if (!vm.BarDragIsResize && lag != 0 && vm.HasPredecessors(t))
                lines.Add(new TipLine("Liên kết", $"lưu thành Lag {lagSign}{Math.Abs(lag)} ngày làm việc", MutedBrush));
            lines.Add(new TipLine("", "Thả chuột để áp dụng · Esc để huỷ", MutedBrush));
            return lines;
        }

        /// <summary>
        /// Measures every line first to find the widest label, widest value and total height, then
        /// lays them out. Labelled values align 10 px after the widest label. The card sits 16 px
        /// right of and 18 px below the anchor, flips left or up if it would cross the viewport
        /// edge minus 4 px, then is clamped.
        /// </summary>
        void DrawCard(DrawingContext dc, List<TipLine> lines, Point anchor)
        {
            if (lines.Count == 0) return;
            var label = new FormattedText[lines.Count];
            var value = new FormattedText[lines.Count];
            double labelW = 0, valueW = 0, valuesOnlyW = 0, h = 0;
            for (int i = 0; i < lines.Count; i++)
            {
                TipLine l = lines[i];
                bool head = i == 0;
                value[i] = MakeText(l.Value, head ? 12 : 11, head ? TfSemi : Tf, l.ValueBrush);
                if (!string.IsNullOrEmpty(l.Label))
                {
                    label[i] = MakeText(l.Label, 11, Tf, MutedBrush);
                    labelW = Math.Max(labelW, label[i].Width);
                    valueW = Math.Max(valueW, value[i].Width);
                }
                else valuesOnlyW = Math.Max(valuesOnlyW, value[i].Width);
                // The head row is followed by 3 px of space, every other row by 2; label[i] is
                // null for unlabelled rows.
                h += Math.Max(value[i].Height, label[i]?.Height ?? 0) + (head ? 3 : 2);
            }
            double innerW = Math.Max(valuesOnlyW, labelW > 0 ? labelW + 10 + valueW : valueW);
            // 10 px padding each side horizontally; vertically 7 px top and bottom, minus the last
            // row's 2 px gap.
            double w = innerW + 20, hh = h + 14 - 2;
            Rect vp = _viewport.IsEmpty ? new Rect(RenderSize) : _viewport;
            double x = anchor.X + 16, y = anchor.Y + 18;
            if (x + w > vp.Right - 4) x = anchor.X - 16 - w;       // tràn phải → lật sang trái con trỏ
            if (x < vp.Left + 4) x = vp.Left + 4;
            if (y + hh > vp.Bottom - 4) y = anchor.Y - 12 - hh;
            if (y < vp.Top + 4) y = vp.Top + 4;

            // Position is rounded and size rounded up to whole units so the card edges align.
            var card = new Rect(Math.Round(x), Math.Round(y), Math.Ceiling(w), Math.Ceiling(hh));
            var shadow = card; shadow.Offset(0, 2);
            dc.DrawRoundedRectangle(ShadowBr, null, shadow, 7, 7);
            dc.DrawRoundedRectangle(TipBg, TipPen, card, 6, 6);
            double ty = card.Top + 7;
            for (int i = 0; i < lines.Count; i++)
            {
                double rowH2 = Math.Max(value[i].Height, label[i]?.Height ?? 0);
                FormattedText lab = label[i];
                if (lab != null)
                {
                    dc.DrawText(lab, new Point(card.Left + 10, ty + (rowH2 - lab.Height) / 2));
                    dc.DrawText(value[i], new Point(card.Left + 10 + labelW + 10, ty + (rowH2 - value[i].Height) / 2));
                }
                else dc.DrawText(value[i], new Point(card.Left + 10, ty));
                ty += rowH2 + (i == 0 ? 3 : 2);
            }
        }

        // =================================================================
        // Hit-test & interaction
        // =================================================================
        enum HitPart { None, Row, Body, ResizeEdge }

        /// <summary>
        /// Row is y divided by row height; within 1 px of a row edge only the row is hit. The
        /// resize edge is tested before the body, so the right end of a wide, draggable task
        /// resizes. The body allows 3 px slack on each side. Example: row height 24, y = 50 → row
        /// 2.
        /// </summary>
        HitPart HitTestBar(TimeLinerVM vm, Point pos, out int row, out GanttTask task)
        {
            row = -1; task = null;
            double rowH = vm.RowHeight;
            if (pos.Y < 0) return HitPart.None;
            int r = (int)(pos.Y / rowH);
            if (r < 0 || r >= vm.VisibleTasks.Count) return HitPart.None;
            row = r; task = vm.VisibleTasks[r];
            BarGeo g = GetBarGeo(vm, task, r * rowH);
            double ctop = r * rowH + 1, cbot = (r + 1) * rowH - 1;
            if (pos.Y < ctop || pos.Y > cbot) return HitPart.Row;
            if (!task.IsSummary && task.Level >= 0 && !task.IsMilestone && g.Width >= 8 && pos.X >= g.X2 - RESIZE_ZONE && pos.X <= g.X2 + 3)
                return HitPart.ResizeEdge;
            if (pos.X >= g.X1 - 3 && pos.X <= g.X2 + 3) return HitPart.Body;
            return HitPart.Row;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            var vm = ViewModel;
            if (vm == null) return;
            Point pos = e.GetPosition(this);
            _mouse = pos;
            HideTip();

            // Marks are tested before bars and only when a handler exists; the task is selected
            // and TaskClicked fires before AnimMarkClicked.
            if (HitAnimMark(pos) is { } clickedTask && AnimMarkClicked != null)
            {
                ResetPress();
                if (!ReferenceEquals(vm.SelectedTask, clickedTask)) vm.SelectedTask = clickedTask;
                TaskClicked?.Invoke(clickedTask);
                AnimMarkClicked(clickedTask);
                e.Handled = true;
                return;
            }

            HitPart part = HitTestBar(vm, pos, out _, out GanttTask task);
            if (task == null) return;
            // A double click never starts a press; the project row raises no double-click event.
            if (e.ClickCount >= 2)
            {
                ResetPress();
                if (task.Level >= 0) TaskDoubleClicked?.Invoke(task);
                e.Handled = true;
                return;
            }
            Focus();
            // Selection is assigned only when it changes, so reselecting the same task raises no
            // property change.
            if (!ReferenceEquals(vm.SelectedTask, task)) vm.SelectedTask = task;
            TaskClicked?.Invoke(task);
            if (part == HitPart.Body || part == HitPart.ResizeEdge)
            {
                // Thanh tổng / dự án không kéo được
                if (!task.IsSummary && task.Level >= 0)
                {
                    // Capture keeps move and release events coming even outside the canvas; the
                    // drag itself waits for OnMouseMove to pass the threshold.
                    _pressTask = task;
                    _pressIsResize = part == HitPart.ResizeEdge;
                    _pressPoint = pos;
                    CaptureMouse();
                }
            }
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            var vm = ViewModel;
            if (vm == null) return;
            Point pos = e.GetPosition(this);
            _mouse = pos;

            // Movement is measured from the press point; if BeginBarDrag refuses, the press is
            // dropped and the canvas goes back to hovering.
            if (_pressTask != null && e.LeftButton == MouseButtonState.Pressed)
            {
                double dx = pos.X - _pressPoint.X;
                if (!_dragging)
                {
                    if (Math.Abs(dx) < DRAG_THRESHOLD) return;
                    if (!vm.BeginBarDrag(_pressTask, _pressIsResize)) { ResetPress(); return; }
                    _dragging = true;
                    HideTip();
                    Cursor = _pressIsResize ? Cursors.SizeWE : Cursors.SizeAll;
                }
                AutoScrollWhileDragging(pos);
                // Rounded to whole days and always the total since the press: at 20 px per day, dx
                // = 47 → 2.35 → 2 days.
                int days = (int)Math.Round(dx / vm.DayWidth);
                vm.PreviewBarDrag(days);
                Invalidate(Layer.Overlay);
                e.Handled = true;
                return;
            }

            // Còn lại: cursor + dải sáng dòng + thẻ hover
            HitPart part = HitTestBar(vm, pos, out int row, out GanttTask task);
            // Hand on draggable bodies only; summary and project bars keep the arrow.
            Cursor = part switch
            {
                HitPart.ResizeEdge => Cursors.SizeWE,
                HitPart.Body when task is { IsSummary: false, Level: >= 0 } => Cursors.Hand,
                _ => Cursors.Arrow
            };
            // Ô cảnh diễn hoạt dưới con trỏ → Hand
            if (_animHits.Count > 0 && HitAnimMark(pos) != null) Cursor = Cursors.Hand;
            if (row != _hoverRow) { _hoverRow = row; Invalidate(Layer.Overlay); }

            // The card follows only bar bodies and resize edges; a new target restarts the delay,
            // while the same target just moves the card.
            GanttTask hoverTask = (part == HitPart.Body || part == HitPart.ResizeEdge) ? task : null;
            if (!ReferenceEquals(hoverTask, _tipTask))
            {
                _tipTask = hoverTask;
                _tipTimer.Stop();
                if (_tipVisible) { _tipVisible = false; Invalidate(Layer.Overlay); }
                if (_tipTask != null) _tipTimer.Start();
            }
            else if (_tipVisible) Invalidate(Layer.Overlay); // chỉ cập nhật vị trí thẻ
        }

        /// <summary>
        /// Reading _dragging before ResetPress matters: releasing capture raises
        /// OnLostMouseCapture, which then sees no drag and doesn't cancel, so the commit below
        /// applies.
        /// </summary>
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            var vm = ViewModel;
            bool wasDragging = _dragging;
            ResetPress();
            if (wasDragging && vm != null)
            {
                vm.CommitBarDrag();
                e.Handled = true;
            }
            Invalidate(Layer.Overlay);
        }

        /// <summary>
        /// Capture lost any other way during a drag cancels it in the view model.
        /// </summary>
        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            if (_dragging)
            {
                _dragging = false;
                ViewModel?.CancelBarDrag();
            }
            _pressTask = null;
            Cursor = Cursors.Arrow;
            Invalidate(Layer.Overlay);
        }

        /// <summary>
        /// Escape cancels only an active drag; any other key goes to the base handler.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Escape && _dragging)
            {
                _dragging = false;
                ViewModel?.CancelBarDrag();
                ResetPress();
                Invalidate(Layer.Overlay);
                e.Handled = true;
                return;
            }
            base.OnKeyDown(e);
        }

        /// <summary>
        /// While dragging, the pointer can leave a captured canvas, so hover state and cursor are
        /// kept.
        /// </summary>
        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            if (_dragging) return;
            HideTip();
            if (_hoverRow != -1) { _hoverRow = -1; Invalidate(Layer.Overlay); }
            Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// Ctrl zooms by a factor of 1.2 per notch. The anchor is set only around the DayWidth
        /// assignment, so OnDayWidthChanged, if it runs during that assignment, keeps the pointer's
        /// date fixed. Shift scrolls horizontally by the wheel delta.
        /// </summary>
        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            var vm = ViewModel;
            if (vm == null) { base.OnMouseWheel(e); return; }
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                _zoomAnchorViewportX = _scroller != null ? e.GetPosition(_scroller).X : null;
                vm.DayWidth *= e.Delta > 0 ? 1.2 : 1 / 1.2;
                _zoomAnchorViewportX = null;
                e.Handled = true;
            }
            else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) && _scroller != null)
            {
                _scroller.ScrollToHorizontalOffset(Math.Max(0, _scroller.HorizontalOffset - e.Delta));
                e.Handled = true;
            }
            else base.OnMouseWheel(e);
        }

        /// <summary>
        /// Scrolls 14 px per move event while the pointer is within 28 px of either viewport edge,
        /// never left of zero.
        /// </summary>
        void AutoScrollWhileDragging(Point pos)
        {
            if (_scroller == null) return;
            Rect vp = CurrentViewport();
            const double margin = 28, step = 14;
            if (pos.X > vp.Right - margin)
                _scroller.ScrollToHorizontalOffset(_scroller.HorizontalOffset + step);
            else if (pos.X < vp.Left + margin && _scroller.HorizontalOffset > 0)
                _scroller.ScrollToHorizontalOffset(Math.Max(0, _scroller.HorizontalOffset - step));
        }

        /// <summary>
        /// Clears the press and drag flags before releasing capture, so OnLostMouseCapture does not
        /// cancel again.
        /// </summary>
        void ResetPress()
        {
            _pressTask = null;
            _dragging = false;
            if (IsMouseCaptured) ReleaseMouseCapture();
            Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// Forgets the hovered task and redraws the overlay only if a card was showing.
        /// </summary>
        void HideTip()
        {
            _tipTimer.Stop();
            _tipTask = null;
            if (_tipVisible) { _tipVisible = false; Invalidate(Layer.Overlay); }
        }

        // =================================================================
        // utilities
        // =================================================================
        FormattedText MakeText(string text, double size, Typeface tf, Brush brush)
            => new(text, Vi, FlowDirection.LeftToRight, tf, size, brush, _ppd);

        /// <summary>Đặt đường kẻ 1px vào giữa pixel thiết bị.</summary>
        double Snap(double v)
        {
            // Example at 150% scale: v = 10.2 → floor(15.3) + 0.5 = 15.5 device pixels → 10.333
            // units, the centre of a device pixel.
            double d = _dpiScale <= 0 ? 1 : _dpiScale;
            return (Math.Floor(v * d) + 0.5) / d;
        }

        internal static Color ParseColor(string hex)
        {
            // Empty and unparseable strings both give the same default colour. Results, defaults
            // included, are cached, so each string is parsed once, and alpha is always forced
            // opaque.
            if (string.IsNullOrWhiteSpace(hex)) return Color.FromRgb(0x4C, 0xAF, 0x50);
            lock (_hexCache)
            {
                if (_hexCache.TryGetValue(hex, out Color c)) return c;
                try
                {
                    c = (Color)ColorConverter.ConvertFromString(hex);
                }
                catch
                {
                    c = Color.FromRgb(0x4C, 0xAF, 0x50);     // màu mặc định khi chuỗi màu không hợp lệ
                }
                c.A = 0xFF;
                _hexCache[hex] = c;
                return c;
            }
        }

        /// <summary>
        /// Per-channel linear mix where k = 0 gives a and k = 1 gives b; the result is always
        /// opaque.
        /// </summary>
        internal static Color Blend(Color a, Color b, double k) => Color.FromRgb(
            (byte)Math.Round(a.R + (b.R - a.R) * k),
            (byte)Math.Round(a.G + (b.G - a.G) * k),
            (byte)Math.Round(a.B + (b.B - a.B) * k));

        /// <summary>
        /// One frozen brush per colour is shared by every canvas; the lock guards the static cache.
        /// </summary>
        internal static Brush GetBrush(Color c)
        {
            lock (_brushCache)
            {
                if (_brushCache.TryGetValue(c, out Brush b)) return b;
                var br = new SolidColorBrush(c);
                br.Freeze();
                _brushCache[c] = br;
                return br;
            }
        }

        static Pen GetPen(Color c)
        {
            lock (_penCache)
            {
                if (_penCache.TryGetValue(c, out Pen p)) return p;
                var pen = new Pen(GetBrush(c), 1);
                pen.Freeze();
                _penCache[c] = pen;
                return pen;
            }
        }

        static Brush Frozen(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }

        static Pen FrozenPen(Color c, double thickness, double dash = 0, double gap = 0)
        {
            var p = new Pen(Frozen(c), thickness);
            // Dash lengths are in multiples of pen thickness, so pixel lengths are divided by it:
            // dash 5, gap 3 at thickness 1.2 → 4.17 and 2.5.
            if (dash > 0) p.DashStyle = new DashStyle(new double[] { dash / thickness, gap / thickness }, 0);
            p.Freeze();
            return p;
        }

        /// <summary>Một dòng của thẻ: nhãn (có thể rỗng) + giá trị.</summary>
        readonly struct TipLine
        {
            public readonly string Label;
            public readonly string Value;
            public readonly Brush ValueBrush;
            /// <summary>
            /// A null brush falls back to the default text brush.
            /// </summary>
            public TipLine(string label, string value, Brush brush = null)
            {
                Label = label;
                Value = value;
                ValueBrush = brush ?? TextBrush;
            }
        }
    }
}
