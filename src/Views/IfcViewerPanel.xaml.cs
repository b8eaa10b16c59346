/*
 * Hosts a WebView2 3D viewer under a ribbon header and turns ribbon clicks into script messages,
 * raised events or separate windows. ApplyElemCtx parses the element context JSON from
 * ElementView, FitRibbon measures the space left and picks compact modes, SetSmallCompact shrinks
 * the small buttons to icons, and RibbonCtx.Apply rebuilds the context group. The viewer can be
 * lent out: LendViewer takes WebViewer out of ViewerHost and shows a clickable notice, and
 * ReclaimViewer puts it back. Viewer sizes are debounced by a timer and snapped to device pixels.
 * A phase bar mirrors PhaseView3D, and a 4D row hosts at most one TimeLinerUC for the primary
 * timeline definition.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using GalvoFen.Anim4D;
using GalvoFen.Evnovik;
using GalvoFen.SceneEnv;
using GalvoFen.Services;
using GalvoFen.TimeLiner;
using GalvoFen.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GalvoFen.Views
{
    public partial class IfcViewerPanel : UserControl, IEditorTabHeaderProvider
    {
        /// <summary>
        /// _ctxHooked makes HeaderHost_CtxLoaded subscribe only once; _ctxCompact holds the compact
        /// decision FitRibbon made for the context group on its last run.
        /// </summary>
        bool _ctxHooked, _ctxCompact;
        /// <summary>
        /// True while the small ribbon buttons show only their icon at SmallIconW width.
        /// </summary>
        bool _smallCompact;
        /// <summary>
        /// Width in DIPs of each small button in compact mode; FitRibbon subtracts it to work out
        /// how much width full-size buttons would take back.
        /// </summary>
        const double SmallIconW = 30;
        /// <summary>
        /// _fitPending is true while a deferred refit is queued; _fitDeferred is true only during
        /// that queued run, so FitRibbon measures then instead of deferring again.
        /// </summary>
        bool _fitPending, _fitDeferred;
        /// <summary>
        /// Value returned by RibbonCtx.Apply and handed back to it on the next call; reset to empty
        /// whenever parsing or applying fails.
        /// </summary>
        string _ctxSig = "";
        /// <summary>
        /// Original content and width of each small button, captured once by RememberSmall and
        /// written back when compact mode is turned off.
        /// </summary>
        readonly Dictionary<Button, (object content, double width)> _smallFull = new();

        /// <summary>
        /// Opens the building window owned by the window that contains this panel; any exception is
        /// shown as an error with its message appended.
        /// </summary>
        void BtnBuilding_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                GalvoFen.Building.BuildingWIN.ShowFor(System.Windows.Window.GetWindow(this));
            }
            catch (Exception ex)
            {
                GalvoFen.BTMessage.ShowError(
                    "Không mở được cửa sổ Công trình.\n\n" + ex.Message, ex);
            }
        }

        /// <summary>
        /// Exposes the compact decision from the last ApplyElemCtx run.
        /// </summary>
        internal bool CtxCompact => _ctxCompact;

        /// <summary>
        /// Loaded can fire more than once in WPF, so subscriptions are guarded by _ctxHooked; the
        /// ribbon is still refit on every load.
        /// </summary>
        void HeaderHost_CtxLoaded(object sender, RoutedEventArgs e)
        {
            if (!_ctxHooked)
            {
                _ctxHooked = true;
                // MainCtxChanged may be raised off the UI thread: on the dispatcher thread the
                // refit runs at once, otherwise it is queued at Background priority.
                ElementView.Instance.MainCtxChanged += () =>
                {
                    var d = Dispatcher;
                    if (d.CheckAccess()) { ApplyElemCtx(); return; }
                    d.BeginInvoke(new Action(ApplyElemCtx), System.Windows.Threading.DispatcherPriority.Background);
                };
                // Only width changes matter to fitting, so height-only resizes are ignored.
                RibbonRow.SizeChanged += (_, ev) =>
                {
                    if (ev.WidthChanged) ApplyElemCtx();
                };
            }
            ApplyElemCtx();
        }

        /// <summary>
        /// Fits the ribbon to the current context, then rebuilds the context group. Any failure,
        /// including malformed JSON, clears the group and resets _ctxSig so the next call starts
        /// fresh.
        /// </summary>
        internal void ApplyElemCtx()
        {
            try
            {
                string ctx = ElementView.Instance.MainCtx;
                // A blank context is parsed as the literal null, so RibbonCtx receives a Null root
                // rather than the parser throwing on an empty string.
                using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(ctx) ? "null" : ctx);
                var root = doc.RootElement;
                // Fitting must come first so Apply receives the compact flag decided for this same
                // context.
                FitRibbon(RibbonCtx.Cols(root), out bool ctxCompact, out bool small);
                _ctxCompact = ctxCompact;
                SetSmallCompact(small);
                _ctxSig = RibbonCtx.Apply(this, GbCtx, CtxHost, ColCtx, root, _ctxSig, CtxClick, null, _ctxCompact);
            }
            catch (Exception)
            {
                _ctxSig = "";
                RibbonCtx.Clear(GbCtx, CtxHost, ColCtx);
            }
        }

        /// <summary>
        /// Walks from RibbonRow up to the Window and keeps the smallest layout slot width above 1
        /// DIP, which is the tightest width any ancestor gives. Example: slots of 1200, 900 and
        /// 1400 give 900. If no slot qualifies, RibbonRow.ActualWidth is used.
        /// </summary>
        double RibbonAvail()
        {
            double best = double.PositiveInfinity;
            for (DependencyObject n = RibbonRow; n != null; n = System.Windows.Media.VisualTreeHelper.GetParent(n))
            {
                if (n is not FrameworkElement fe) continue;
                double w = System.Windows.Controls.Primitives.LayoutInformation.GetLayoutSlot(fe).Width;
                // Slots of 1 DIP or less are treated as not yet laid out and skipped.
                if (w > 1 && w < best) best = w;
                // The Window's own slot is included before the walk stops.
                if (n is Window) break;
            }
            return double.IsInfinity(best) ? RibbonRow.ActualWidth : best;
        }
        /// <summary>
        /// The buttons that can shrink to icon-only; they are stored in a dictionary, so their
        /// order here has no effect.
        /// </summary>
        Button[] SmallButtons() => new[] { btHide, btUnhide, btBrowser, btProperties,
                                           btPlan2D, btSection, btSet, btCamera, btSchedule, btBoq };
        /// <summary>
        /// Returns both flags false when no width is known. If layout is unsettled it keeps the
        /// current state and queues one re-run. Otherwise it shrinks in steps: full context group
        /// first, then compact group, then small buttons too. Example: avail 1000, others 600, full
        /// group 450 gives 1050, so ctxCompact; compact group 350 gives 950, which fits, so
        /// smallCompact stays false.
        /// </summary>
        void FitRibbon(int cols, out bool ctxCompact, out bool smallCompact)
        {
            ctxCompact = false; smallCompact = false;
            RememberSmall();
            double avail = RibbonAvail();
            // Before the row has a real width, both outputs stay false.
            if (avail <= 1 || RibbonRow.ActualWidth <= 0) return;
            // A child with an invalid measure still holds a stale DesiredSize, so the sums below
            // would be wrong; the fit is deferred instead.
            if (!_fitDeferred
                && RibbonRow.Children.Cast<UIElement>().Any(el => el.Visibility == Visibility.Visible && !el.IsMeasureValid))
            {
                // Compact is kept only when the context actually has columns.
                ctxCompact = _ctxCompact && cols > 0;
                smallCompact = _smallCompact;       // giữ nguyên trạng thái hiện tại
                // Only one deferred refit is queued at a time, however many changes arrive
                // meanwhile.
                if (!_fitPending)
                {
                    _fitPending = true;
                    // Loaded priority runs after the pending layout pass. _fitDeferred forces the
                    // re-run to measure even if some child is still invalid, which stops endless
                    // requeuing; finally clears it even if the re-run throws.
                    Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
                    {
                        _fitPending = false;
                        _fitDeferred = true;
                        try { ApplyElemCtx(); }
                        finally { _fitDeferred = false; }
                    }));
                }
                return;
            }
            // Width taken by every other visible child of the row.
            double others = 0;
            foreach (UIElement el in RibbonRow.Children)
                if (!ReferenceEquals(el, GbCtx) && el.Visibility == Visibility.Visible)
                    others += el.DesiredSize.Width;
            // Width the small buttons would take back at full size. Buttons are grouped by parent
            // and grid column, and only the widest per column counts. Example: buttons of 70 and
            // 55 in one column add 70 - 30 = 40 once.
            double iconInc = _smallFull
                .GroupBy(kv => (kv.Key.Parent, Grid.GetColumn(kv.Key)))
                .Sum(g => g.Max(kv => kv.Value.width) - SmallIconW);
            // While the buttons are compact, their DesiredSize is the icon width, so the regained
            // width is added back and the decision is always made against full-size buttons.
            double baseW = others + (_smallCompact ? iconInc : 0);

            // Everything fits at full size: both flags stay false.
            if (baseW + RibbonCtx.GroupWidth(cols, false) <= avail) return;
            ctxCompact = cols > 0;
            // Compacting the context group is enough; the small buttons keep their text.
            if (baseW + RibbonCtx.GroupWidth(cols, true) <= avail) return;
            smallCompact = true;
        }

        /// <summary>
        /// Captures originals only on the first call. A string caption is copied to
        /// AutomationProperties.Name so the button keeps an accessible name after compact mode
        /// clears its content.
        /// </summary>
        void RememberSmall()
        {
            if (_smallFull.Count > 0) return;
            foreach (var b in SmallButtons())
            {
                _smallFull[b] = (b.Content, b.Width);
                if (b.Content is string s) AutomationProperties.SetName(b, s);
            }
        }

        /// <summary>
        /// Does nothing when the state is unchanged. On sets content to null and width to
        /// SmallIconW; off restores both from _smallFull.
        /// </summary>
        void SetSmallCompact(bool on)
        {
            if (on == _smallCompact) return;
            _smallCompact = on;
            foreach (var kv in _smallFull)
            {
                var b = kv.Key; var (c, w) = kv.Value;
                b.Content = on ? null : c;
                b.Width = on ? SmallIconW : w;
            }
        }

        /// <summary>
        /// Fire-and-forget: CtxRunAsync catches its own exceptions, so the discarded task cannot
        /// fault unobserved.
        /// </summary>
        void CtxClick(string id) => _ = CtxRunAsync(id);

        /// <summary>
        /// Runs the page's ctxRun for the given id through SiteBridge. The id is JSON-serialised so
        /// quotes and backslashes form a valid script string literal. A result that arrives as a
        /// quoted JSON string is unwrapped once, e.g. "\"{\\\"msg\\\":\\\"Done\\\"}\"" becomes
        /// {"msg":"Done"}. A non-empty msg property is passed to Bim3dUndoService.Report.
        /// </summary>
        static async System.Threading.Tasks.Task CtxRunAsync(string id)
        {
            try
            {
                var r = await SiteBridge.EvalAsync(
                    "(function(){ var e = window.bim4d && window.bim4d.element; return e && e.ctxRun ? e.ctxRun(" +
                    System.Text.Json.JsonSerializer.Serialize(id) + ") : null; })()");
                // A null or empty result means the page had no handler or returned nothing to
                // report.
                if (string.IsNullOrEmpty(r)) return;
                string json = r.StartsWith("\"", StringComparison.Ordinal) ? System.Text.Json.JsonSerializer.Deserialize<string>(r) ?? "" : r;
                using var doc = JsonDocument.Parse(json);
                string msg = doc.RootElement.TryGetProperty("msg", out var m) && m.ValueKind == JsonValueKind.String
                    ? m.GetString() ?? "" : "";
                if (msg.Length > 0) Bim3dUndoService.Report(msg);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// One frozen brush shared by both style borders; frozen Freezables are immutable and can
        /// be shared across threads. Alpha 56 of 255 keeps the highlight translucent.
        /// </summary>
        static readonly Brush StyleActiveBrush = MakeStyleActiveBrush();

        static Brush MakeStyleActiveBrush()
        {
            var b = new SolidColorBrush(System.Windows.Media.Color.FromArgb(56, 78, 165, 219));
            b.Freeze();
            return b;
        }

        /// <summary>
        /// The listener is hooked before sending so replies such as matOpen from the page are not
        /// missed.
        /// </summary>
        void BtnMaterial_Click(object sender, RoutedEventArgs e)
        {
            HookMaterialMessages();
            MainWindow.Instance?.SendToViewerPublic("matToggle", new { });
        }

        /// <summary>
        /// Both buttons go through SetVisualStyle, which highlights the chosen button before the
        /// viewer confirms.
        /// </summary>
        void BtnShaded_Click(object sender, RoutedEventArgs e) => SetVisualStyle("shaded");
        void BtnRealistic_Click(object sender, RoutedEventArgs e) => SetVisualStyle("realistic");

        /// <summary>
        /// Updates the local highlight at once, then tells the viewer which style to use.
        /// </summary>
        void SetVisualStyle(string style)
        {
            HookMaterialMessages();
            ShowVisualStyle(style);
            MainWindow.Instance?.SendToViewerPublic("visualStyle", new { v = style });
        }

        /// <summary>
        /// Any value other than "realistic" is normalised to "shaded", so _visualStyle holds only
        /// these two values.
        /// </summary>
        void ShowVisualStyle(string style)
        {
            _visualStyle = style == "realistic" ? "realistic" : "shaded";
            try
            {
                BdShaded.Background = _visualStyle == "shaded" ? StyleActiveBrush : System.Windows.Media.Brushes.Transparent;
                BdRealistic.Background = _visualStyle == "realistic" ? StyleActiveBrush : System.Windows.Media.Brushes.Transparent;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The CoreWebView2 that currently has OnMaterialMessage attached; used to avoid attaching
        /// twice.
        /// </summary>
        CoreWebView2 _matHooked;

        /// <summary>
        /// Called on click, on WebView2 initialisation and on Loaded. Reading CoreWebView2 can
        /// throw before the control is ready, which is treated as not ready. When the core object
        /// changed, the old subscription is removed before the new one is added.
        /// </summary>
        void HookMaterialMessages()
        {
            CoreWebView2 core;
            try { core = WebViewer.CoreWebView2; } catch { core = null; }
            if (core == null || ReferenceEquals(core, _matHooked)) return;
            try { if (_matHooked != null) _matHooked.WebMessageReceived -= OnMaterialMessage; } catch { }
            core.WebMessageReceived += OnMaterialMessage;
            _matHooked = core;
        }

        /// <summary>
        /// Sees every web message, so a cheap text check runs before JSON parsing: the message must
        /// start with '{' and contain "matStyle" or "matOpen" in quotes. matOpen opens MatWIN for
        /// the sending core; matStyle updates the style highlight. Both are queued to the
        /// dispatcher, and parse errors are ignored.
        /// </summary>
        void OnMaterialMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string json;
            try { json = e.TryGetWebMessageAsString(); } catch { json = null; }
            if (string.IsNullOrEmpty(json) || json[0] != '{' ||
                (json.IndexOf("\"matStyle\"", StringComparison.Ordinal) < 0
                 && json.IndexOf("\"matOpen\"", StringComparison.Ordinal) < 0)) return;
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("type", out var t)) return;
                if (t.GetString() == "matOpen")
                {
                    // toggle is true only for a JSON true value; a missing or non-boolean property
                    // counts as false.
                    bool toggle = root.TryGetProperty("toggle", out var tg) && tg.ValueKind == JsonValueKind.True;
                    CoreWebView2 core = sender as CoreWebView2;
                    Dispatcher.BeginInvoke(new Action(() => MatWIN.Open(core, toggle)));
                    return;
                }
                if (t.GetString() != "matStyle") return;
                string style = root.TryGetProperty("style", out var s) && s.ValueKind == JsonValueKind.String
                    ? (s.GetString() ?? "shaded") : "shaded";
                // Only the highlight changes here; nothing is sent back to the viewer, so the
                // page's report does not echo.
                Dispatcher.BeginInvoke(new Action(() => ShowVisualStyle(style)));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Opens the phasing window owned by the containing window, reporting any failure as an
        /// error.
        /// </summary>
        void BtnPhase_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                GalvoFen.Phasing.PhaseWIN.ShowFor(System.Windows.Window.GetWindow(this));
            }
            catch (Exception ex)
            {
                GalvoFen.BTMessage.ShowError(
                    "Không mở được cửa sổ giai đoạn.\n\n" + ex.Message, ex);
            }
        }

        /// <summary>
        /// Removing before adding keeps exactly one subscription when Loaded fires repeatedly;
        /// Unloaded removes both.
        /// </summary>
        void PhaseBar_Loaded(object sender, RoutedEventArgs e)
        {
            var v = GalvoFen.Phasing.PhaseView3D.Instance;
            v.Changed -= OnPhaseViewChanged;
            v.Changed += OnPhaseViewChanged;
            GalvoFen.Phasing.PhaseService.Instance.Changed -= OnPhaseDataChanged;
            GalvoFen.Phasing.PhaseService.Instance.Changed += OnPhaseDataChanged;
            SyncPhaseBar(reloadPhases: false);
        }

        void PhaseBar_Unloaded(object sender, RoutedEventArgs e)
        {
            GalvoFen.Phasing.PhaseView3D.Instance.Changed -= OnPhaseViewChanged;
            GalvoFen.Phasing.PhaseService.Instance.Changed -= OnPhaseDataChanged;
        }

        /// <summary>
        /// View changes keep the phase list unless the current phase is missing; data changes
        /// always rebuild it.
        /// </summary>
        void OnPhaseViewChanged() => SyncPhaseBar(reloadPhases: false);

        void OnPhaseDataChanged() => SyncPhaseBar(reloadPhases: true);

        /// <summary>
        /// Runs on the UI thread, re-queuing itself otherwise. _phaseBarSync makes the selection
        /// handlers ignore the programmatic changes made here. The phase list is rebuilt when asked
        /// or when the current PhaseId is not in it; if the view is inactive, the list holds only
        /// SimItem. The filter list is built once unless reloading. Errors are swallowed, and the
        /// flag is reset in finally.
        /// </summary>
        void SyncPhaseBar(bool reloadPhases)
        {
            if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(new Action(() => SyncPhaseBar(reloadPhases))); return; }
            var v = GalvoFen.Phasing.PhaseView3D.Instance;
            _phaseBarSync = true;
            try
            {
                if (reloadPhases)
                    CbbPhase.ItemsSource = v.PhaseItems();
                else if (!HasItem(CbbPhase, v.PhaseId))
                    CbbPhase.ItemsSource = v.IsActive ? v.PhaseItems()
                                                      : new List<GalvoFen.Phasing.PhaseView3D.Item> { GalvoFen.Phasing.PhaseView3D.SimItem() };
                if (reloadPhases || CbbPhaseFilter.ItemsSource == null)
                    CbbPhaseFilter.ItemsSource = GalvoFen.Phasing.PhaseView3D.FilterItems();
                CbbPhase.SelectedValue = v.PhaseId;
                CbbPhaseFilter.SelectedValue = v.FilterId;
                CbbPhaseFilter.IsEnabled = v.IsActive;
            }
            catch (Exception) { }
            finally { _phaseBarSync = false; }
        }

        /// <summary>
        /// True only while SyncPhaseBar is writing the combo boxes.
        /// </summary>
        bool _phaseBarSync;

        /// <summary>
        /// False when ItemsSource is null or of another item type, which makes SyncPhaseBar rebuild
        /// the list.
        /// </summary>
        static bool HasItem(ComboBox cb, string id)
            => cb.ItemsSource is IEnumerable<GalvoFen.Phasing.PhaseView3D.Item> items
               && items.Any(i => i.Id == id);

        /// <summary>
        /// Rebuilds the list on opening so the dropdown shows current phases.
        /// </summary>
        void CbbPhase_DropDownOpened(object sender, EventArgs e) => SyncPhaseBar(reloadPhases: true);

        /// <summary>
        /// Only user selections with a string value reach PhaseView3D; failures are shown to the
        /// user.
        /// </summary>
        void CbbPhase_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_phaseBarSync || CbbPhase.SelectedValue is not string id) return;
            try { GalvoFen.Phasing.PhaseView3D.Instance.SetPhase(id); }
            catch (Exception ex)
            {
                GalvoFen.BTMessage.ShowError(
                    "Không áp được giai đoạn lên 3D.\n\n" + ex.Message, ex);
            }
        }

        void CbbPhaseFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_phaseBarSync || CbbPhaseFilter.SelectedValue is not string id) return;
            try { GalvoFen.Phasing.PhaseView3D.Instance.SetFilter(id); }
            catch (Exception ex)
            {
                GalvoFen.BTMessage.ShowError(
                    "Không áp được bộ lọc giai đoạn.\n\n" + ex.Message, ex);
            }
        }

        /// <summary>
        /// Opens the plan creation window with an empty string argument, owned by the containing
        /// window.
        /// </summary>
        void BtnPlan2D_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                GalvoFen.Plan.PlanCreateWIN.ShowFor(System.Windows.Window.GetWindow(this), "");
            }
            catch (Exception ex)
            {
                GalvoFen.BTMessage.ShowError(
                    "Không mở được mặt bằng.\n\n" + ex.Message, ex);
            }
        }
        /// <summary>
        /// Size of the viewer area in DIPs, available even while the viewer is lent out.
        /// </summary>
        public Size LentSize => new Size(ViewerHost.ActualWidth, ViewerHost.ActualHeight);

        /// <summary>
        /// Fills the lent notice. The notice is built only when the viewer is lent, so otherwise
        /// nothing happens. With an image, the text sits at the bottom on a translucent dark band;
        /// with null, the image is hidden and the plain message is centred.
        /// </summary>
        public void SetLentThumb(ImageSource img)
        {
            if (_lentImage == null) ShowLentNotice(_viewerLent);
            if (_lentImage == null || _lentText == null || _lentNotice == null) return;
            _lentImage.Source = img;
            _lentImage.Visibility = img != null ? Visibility.Visible : Visibility.Collapsed;
            _lentText.Text = img != null ? "Bấm để làm việc trên 3D"
                                        : "Khung 3D đang hiển thị mặt bằng.\nBấm vào đây để xem 3D.";
            _lentText.VerticalAlignment = img != null ? VerticalAlignment.Bottom : VerticalAlignment.Center;
            _lentText.Background = img != null
                ? new SolidColorBrush(System.Windows.Media.Color.FromArgb(176, 30, 30, 30))
                : System.Windows.Media.Brushes.Transparent;
            _lentText.Padding = img != null ? new Thickness(8, 3, 8, 3) : new Thickness(0);
            _lentText.Margin = img != null ? new Thickness(0, 0, 0, 8) : new Thickness(0);
        }

        /// <summary>
        /// While true, resize requests are skipped and drag snapshots leave the viewer hidden.
        /// </summary>
        bool _viewerLent;
        Border _lentNotice;
        Image _lentImage;
        TextBlock _lentText;

        public bool IsViewerLent => _viewerLent;

        /// <summary>
        /// Drops any pending settle resize and detaches WebViewer only if ViewerHost is still its
        /// parent. The notice then covers the empty area.
        /// </summary>
        public void LendViewer()
        {
            _viewerResizeSettleTimer.Stop();
            _viewerLent = true;
            try
            {
                if (ReferenceEquals(WebViewer.Parent, ViewerHost))
                    ViewerHost.Children.Remove(WebViewer);
            }
            catch (Exception) { }
            ShowLentNotice(true);
        }

        /// <summary>
        /// The flag is cleared first, because ApplyWebViewerSize skips while lent. WebViewer is
        /// taken from any other panel and inserted at index 0, with z-index 1 below the notice's
        /// 20. Size is applied now and again after layout at Loaded priority, when ActualWidth is
        /// current, unless the viewer was lent again meanwhile.
        /// </summary>
        public void ReclaimViewer()
        {
            _viewerLent = false;
            ShowLentNotice(false);
            try
            {
                if (WebViewer.Parent is Panel p && !ReferenceEquals(p, ViewerHost))
                    p.Children.Remove(WebViewer);
                if (!ViewerHost.Children.Contains(WebViewer))
                    ViewerHost.Children.Insert(0, WebViewer);
            }
            catch (Exception) { }
            Panel.SetZIndex(WebViewer, 1);
            // Left and top alignment let the explicit pixel-snapped Width and Height set by
            // ApplyWebViewerSize decide the size.
            WebViewer.HorizontalAlignment = HorizontalAlignment.Left;
            WebViewer.VerticalAlignment = VerticalAlignment.Top;
            WebViewer.Visibility = Visibility.Visible;
            ApplyWebViewerSize(new Size(ViewerHost.ActualWidth, ViewerHost.ActualHeight));
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_viewerLent) return;
                ApplyWebViewerSize(new Size(ViewerHost.ActualWidth, ViewerHost.ActualHeight));
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Deferred to Background so layout settles first; then the page's resize hook is called if
        /// the page defines one.
        /// </summary>
        public void RefreshViewerSize()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_viewerLent) return;
                ApplyWebViewerSize(new Size(ViewerHost.ActualWidth, ViewerHost.ActualHeight));
                try { WebViewer.CoreWebView2?.ExecuteScriptAsync("window.__beltarixResize ? window.__beltarixResize() : null"); }
                catch (Exception) { }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Builds the notice lazily on first show and reuses it; hiding only collapses it. The
        /// Border sits at z-index 20 above the viewer, and a click on it calls
        /// PlanViewService.ReturnViewer.
        /// </summary>
        void ShowLentNotice(bool on)
        {
            if (!on)
            {
                if (_lentNotice != null) _lentNotice.Visibility = Visibility.Collapsed;
                return;
            }
            if (_lentNotice == null)
            {
                var plead = new TextBlock
                {
                    Text = "Khung 3D đang hiển thị mặt bằng.\nBấm vào đây để xem 3D.",
                    Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(176, 176, 176)),
                    FontSize = 14,
                    TextAlignment = TextAlignment.Center,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                var img = new Image
                {
                    Stretch = Stretch.Uniform,
                    Visibility = Visibility.Collapsed,
                    IsHitTestVisible = false
                };
                // The thumbnail is scaled to fit, so high-quality scaling is used.
                RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
                var card = new Grid();
                card.Children.Add(img);
                card.Children.Add(plead);
                _lentImage = img;
                _lentText = plead;

                _lentNotice = new Border
                {
                    Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 30, 30)),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Child = card
                };
                _lentNotice.MouseLeftButtonUp += (_, e) =>
                {
                    // Marked handled so the click does not reach elements beneath the notice.
                    e.Handled = true;
                    try { GalvoFen.Plan.PlanViewService.ReturnViewer(); } catch (Exception) { }
                };
                Panel.SetZIndex(_lentNotice, 20);
                ViewerHost.Children.Add(_lentNotice);
            }
            _lentNotice.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Failures to open the visibility dialog are ignored silently.
        /// </summary>
        void BtnVG_Click(object sender, RoutedEventArgs e)
        {
            try { GalvoFen.Plan.PlanViewService.OpenVisibilityGraphics("3d"); }
            catch (Exception) { }
        }

        /// <summary>
        /// Holds only "shaded" or "realistic"; ShowVisualStyle normalises every write.
        /// </summary>
        string _visualStyle = "shaded";

        internal string VisualStyleNow => _visualStyle;
        internal void SetVisualStyleFromProps(string style) =>
            SetVisualStyle(style == "realistic" ? "realistic" : "shaded");
        /// <summary>
        /// These entry points reuse the ribbon click handlers with placeholder event args.
        /// </summary>
        internal void ToggleSectionFromProps() => BtnSection_Click(this, new RoutedEventArgs());
        internal void OpenEnvFromProps()
        {
            // Reading the instance runs its getter, and any set-up it does, before the page is
            // asked to open the panel; exceptions are ignored.
            try { _ = SceneEnvService.Instance; } catch (Exception) { }
            // The script checks each level exists, so it evaluates to false instead of throwing
            // when the environment module is absent.
            try { _ = WebViewer.CoreWebView2?.ExecuteScriptAsync("window.bim4d && window.bim4d.env && window.bim4d.env.togglePanel(true)"); }
            catch (Exception) { }
        }
        internal void OpenMaterialFromProps() => BtnMaterial_Click(this, new RoutedEventArgs());

        public WebView2 Viewer => WebViewer;
        /// <summary>
        /// Set to the most recently constructed panel.
        /// </summary>
        public static IfcViewerPanel Current { get; private set; }

        /// <summary>
        /// HeaderHost is detached from its parent in the constructor so a tab header can host it.
        /// </summary>
        public UIElement HeaderContent => HeaderHost;

        /// <summary>
        /// The panel does not open side panels itself; it raises these events for its owner to
        /// handle.
        /// </summary>
        public event EventHandler AppendIfcRequested;
        public event EventHandler FindPanelRequested;
        public event EventHandler BrowserPanelRequested;
        public event EventHandler SetPanelRequested;
        public event EventHandler PropertiesPanelRequested;
        public event EventHandler BoqPanelRequested;
        public event EventHandler ClashPanelRequested;

        private void BtnAppendIfc_Click(object sender, RoutedEventArgs e)
            => AppendIfcRequested?.Invoke(this, EventArgs.Empty);

        private void BtnFindPanel_Click(object sender, RoutedEventArgs e)
            => FindPanelRequested?.Invoke(this, EventArgs.Empty);

        private void BtnBrowserPanel_Click(object sender, RoutedEventArgs e)
            => BrowserPanelRequested?.Invoke(this, EventArgs.Empty);

        private void BtnSetPanel_Click(object sender, RoutedEventArgs e)
            => SetPanelRequested?.Invoke(this, EventArgs.Empty);

        private void BtnPropertiesPanel_Click(object sender, RoutedEventArgs e)
            => PropertiesPanelRequested?.Invoke(this, EventArgs.Empty);

        private void BtnBoqPanel_Click(object sender, RoutedEventArgs e)
            => BoqPanelRequested?.Invoke(this, EventArgs.Empty);

        private void BtnClashPanel_Click(object sender, RoutedEventArgs e)
            => ClashPanelRequested?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// The button is disabled during the save so it cannot be re-entered. A null result means
        /// nothing was saved and the panel is not shown. Exceptions are swallowed, and finally
        /// re-enables the button.
        /// </summary>
        private async void BtnCamera_Click(object sender, RoutedEventArgs e)
        {
            var vm = MainVM.Instance?.setVM;
            if (vm == null) return;
            btCamera.IsEnabled = false;
            try
            {
                if (await vm.SaveViewpointAsync() != null) ShowSetPanel();
            }
            catch (Exception) { }
            finally { btCamera.IsEnabled = true; }
        }

        /// <summary>
        /// Climbs at most 200 parents looking for a DockingManager, using the visual parent for
        /// visuals and the logical parent otherwise or when the visual parent is null. If found, it
        /// shows the "set" panel only when that panel exists and is hidden.
        /// </summary>
        void ShowSetPanel()
        {
            DependencyObject d = this;
            for (int i = 0; d != null && d is not GalvoFen.Controls.DockingManager && i++ < 200;
                 d = d is Visual || d is System.Windows.Media.Media3D.Visual3D
                     ? (VisualTreeHelper.GetParent(d) ?? LogicalTreeHelper.GetParent(d))
                     : LogicalTreeHelper.GetParent(d)) { }
            if (d is not GalvoFen.Controls.DockingManager dm) return;
            var panel = dm.GetPanel("set");
            if (panel != null && !panel.IsVisible) dm.ShowPanel("set");
        }

        /// <summary>
        /// Sets Current and detaches HeaderHost for tab headers. Undo key bindings are attached to
        /// both this control and HeaderHost, because the detached header is no longer inside this
        /// control's tree. The settle timer stops on Unloaded.
        /// </summary>
        public IfcViewerPanel()
        {
            InitializeComponent();
            Current = this;
            if (HeaderHost.Parent is Panel hp)
                hp.Children.Remove(HeaderHost);
            _viewerResizeSettleTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Render);
            _viewerResizeSettleTimer.Interval = ViewerResizeSettleDelay;
            _viewerResizeSettleTimer.Tick += ViewerResizeSettleTimer_Tick;
            Unloaded += (_, _) => _viewerResizeSettleTimer.Stop();
            Bim3dUndoService.AttachKeyBindings(this);
            Bim3dUndoService.AttachKeyBindings(HeaderHost);
            // Phím tắt phim Hoạt 4D trực tiếp (Anim3) gắn vào cả vùng viewer 3D.
            this.PreviewKeyDown += AnimDirect_KeyDown;
            // Both subscriptions call the same handler; its e.Handled check stops a second run
            // once the first has handled the key.
            this.WebViewer.KeyDown += AnimDirect_KeyDown;
            // The hook is attempted both at initialisation and on Loaded, whichever comes later;
            // HookMaterialMessages ignores the second call for the same core.
            WebViewer.CoreWebView2InitializationCompleted += (_, _) => HookMaterialMessages();
            Loaded += (_, _) => { HookMaterialMessages(); ShowVisualStyle(_visualStyle); };
        }

        /// <summary>
        /// Acts only while AnimDirectKeys is engaged, the event is unhandled, and the key came from
        /// or focus is inside WebViewer.
        /// </summary>
        void AnimDirect_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Handled || !AnimDirectKeys.Engaged) return;
            // Chỉ bắt khi đang làm việc với vùng viewer 3D (hoặc focus còn ở WebView).
            if (!ReferenceEquals(e.OriginalSource, WebViewer) && !WebViewer.IsKeyboardFocusWithin) return;
            // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            try { if (AnimDirectKeys.TryHandle(key, Keyboard.Modifiers)) e.Handled = true; }
            catch (Exception) { }
        }

        /// <summary>
        /// The first size is applied at once so the viewer is not left unsized. Later sizes are
        /// stored, and the timer restarts on each change. Example: during a drag firing every 16
        /// ms, the size is written once, 60 ms after the last change.
        /// </summary>
        private void ViewerHost_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            _pendingViewerSize = e.NewSize;

            if (!_viewerSizeAppliedOnce)
            {
                ApplyWebViewerSize(_pendingViewerSize);
            }
            _viewerResizeSettleTimer.Stop();
            _viewerResizeSettleTimer.Start();
        }

        /// <summary>
        /// Stopping first makes the timer one-shot per burst of resizes.
        /// </summary>
        private void ViewerResizeSettleTimer_Tick(object sender, EventArgs e)
        {
            _viewerResizeSettleTimer.Stop();
            ApplyWebViewerSize(_pendingViewerSize);
        }

        // WebView2 là HwndHost: snap vào pixel thiết bị theo DPI màn hình để không nội suy mờ.
        private void ApplyWebViewerSize(Size s)
        {
            // Zero or negative sizes are ignored. Example of snapping: 333.3 DIP at scale 1.5 is
            // 499.95 px, rounded to 500 px, giving 333.333 DIP. Unchanged sizes return early, so
            // no extra layout runs.
            if (s.Width <= 0 || s.Height <= 0) return;
            if (_viewerLent) return;
            var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this);
            // A non-positive DPI scale falls back to 1.0, which also prevents division by zero.
            double dpiX = dpi.DpiScaleX > 0 ? dpi.DpiScaleX : 1.0;
            double dpiY = dpi.DpiScaleY > 0 ? dpi.DpiScaleY : 1.0;
            double pxW = System.Math.Round(s.Width * dpiX);
            double pxH = System.Math.Round(s.Height * dpiY);
            double dipW = pxW / dpiX;
            double dipH = pxH / dpiY;
            if (WebViewer.Width == dipW && WebViewer.Height == dipH) return;
            WebViewer.Width = dipW;
            WebViewer.Height = dipH;
            // Set only after a size is actually written; until then SizeChanged applies sizes
            // immediately.
            _viewerSizeAppliedOnce = true;
        }

        /// <summary>
        /// The placeholder is shown only when no model is loaded or ready. The hosted timeline is
        /// then checked for staleness.
        /// </summary>
        public void OnTabActivated()
        {
            if (!_geometryLoaded && !_geometryReady)
            {
                PlaceholderPanel.Visibility = Visibility.Visible;
                LoadingPanel.Visibility = Visibility.Collapsed;
            }
            EnsureMiniTimeLinerIsLive();
        }

        /// <summary>
        /// Dispatcher.Invoke is synchronous, so the UI is updated before the call returns, even
        /// from a worker thread. With several models, a negative totalCount falls back to count.
        /// SiteLayoutService is told afterwards, outside the dispatcher, and its errors are
        /// ignored.
        /// </summary>
        public void NotifyModelLoaded(string fileName, int count, int totalModels = 1, int totalCount = -1)
        {
            Dispatcher.Invoke(() =>
            {
                LoadingPanel.Visibility = Visibility.Collapsed;
                PlaceholderPanel.Visibility = Visibility.Collapsed;
                _geometryLoaded = true;
                _geometryReady = true;
                TxtInfo.Text = totalModels <= 1
                    ? $"{fileName}  ({count:N0} elements)"
                    : $"{totalModels} models  ({(totalCount >= 0 ? totalCount : count):N0} elements) - vừa thêm: {fileName}";
            });
            try { GalvoFen.Anim4D.SiteLayoutService.Instance.OnModelLoaded(); } catch (Exception) { }
        }

        /// <summary>
        /// Clears both geometry flags, so OnTabActivated will not show the placeholder over the
        /// loading overlay.
        /// </summary>
        public void NotifyModelLoading(string fileName)
        {
            Dispatcher.Invoke(() =>
            {
                _geometryLoaded = false;
                _geometryReady = false;
                TxtInfo.Text = fileName;
                ShowLoading("Đang tải " + fileName + "...");
                PlaceholderPanel.Visibility = Visibility.Collapsed;
            });
        }

        /// <summary>
        /// Zero or negative totalModels returns to the empty state with the placeholder visible;
        /// otherwise the optional note is appended after " - ".
        /// </summary>
        public void NotifyModelsChanged(int totalModels, int totalCount, string note = null)
        {
            Dispatcher.Invoke(() =>
            {
                LoadingPanel.Visibility = Visibility.Collapsed;
                if (totalModels <= 0)
                {
                    _geometryLoaded = false;
                    _geometryReady = false;
                    TxtInfo.Text = "";
                    PlaceholderPanel.Visibility = Visibility.Visible;
                    return;
                }
                _geometryLoaded = true;
                _geometryReady = true;
                PlaceholderPanel.Visibility = Visibility.Collapsed;
                string basis = totalModels > 1
                    ? $"{totalModels} models  ({totalCount:N0} elements)"
                    : $"{totalCount:N0} elements";
                TxtInfo.Text = string.IsNullOrEmpty(note) ? basis : basis + " - " + note;
            });
        }

        /// <summary>
        /// True from BeginDragSnapshotAsync until EndDragSnapshot.
        /// </summary>
        bool _dragSnapshotActive;

        /// <summary>
        /// Replaces the live viewer with a still PNG capture. It does nothing when already active
        /// or lent. If the capture fails, the viewer is still hidden, just without an image.
        /// </summary>
        public async Task BeginDragSnapshotAsync()
        {
            if (_dragSnapshotActive || _viewerLent) return;
            _dragSnapshotActive = true;
            BitmapSource snap = null;
            try
            {
                if (WebViewer.CoreWebView2 != null
                    && WebViewer.ActualWidth > 0 && WebViewer.ActualHeight > 0)
                {
                    using var ms = new MemoryStream();
                    await WebViewer.CoreWebView2.CapturePreviewAsync(
                        CoreWebView2CapturePreviewImageFormat.Png, ms);
                    ms.Position = 0;
                    var bi = new BitmapImage();
                    bi.BeginInit();
                    // OnLoad decodes the pixels during EndInit, so the stream can be disposed when
                    // the using block ends; Freeze then makes the bitmap immutable.
                    bi.CacheOption = BitmapCacheOption.OnLoad;
                    bi.StreamSource = ms;
                    bi.EndInit();
                    bi.Freeze();
                    snap = bi;
                }
            }
            catch { }

            // Without this check, a drag that ended during the await would leave the viewer
            // hidden.
            if (!_dragSnapshotActive) return;   // thả ngay trong lúc chụp
            if (snap != null)
            {
                DragSnapshotImage.Source = snap;
                DragSnapshotImage.Visibility = Visibility.Visible;
            }
            // Hidden keeps the viewer's layout space, unlike Collapsed.
            WebViewer.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Always clears the snapshot, but leaves the viewer hidden while it is lent out.
        /// </summary>
        public void EndDragSnapshot()
        {
            _dragSnapshotActive = false;
            DragSnapshotImage.Visibility = Visibility.Collapsed;
            DragSnapshotImage.Source = null;
            if (!_viewerLent) WebViewer.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Returns PNG bytes, or null when WebView2 is not initialised, has zero size, or the
        /// capture throws.
        /// </summary>
        public async System.Threading.Tasks.Task<byte[]> CaptureViewportPngAsync()
        {
            try
            {
                if (WebViewer.CoreWebView2 == null)
                    return null;

                if (WebViewer.ActualWidth <= 0 || WebViewer.ActualHeight <= 0)
                    return null;

                using var ms = new System.IO.MemoryStream();
                await WebViewer.CoreWebView2.CapturePreviewAsync(
                    CoreWebView2CapturePreviewImageFormat.Png,
                    ms);
                return ms.ToArray();
            }
            catch (Exception)
            {
                return null;
            }
        }

        // ── 4D Panel ─────────────────────────────────────────
        bool _is4DOpen = false;
        /// <summary>
        /// The single hosted timeline control; null when the panel is closed or no definition
        /// exists.
        /// </summary>
        TimeLinerUC _currentTimeLiner = null;
        /// <summary>
        /// Row height in DIPs while the 4D panel is open.
        /// </summary>
        const double Panel4DHeight = 280;

        private void BtnTimeLiner_Click(object sender, RoutedEventArgs e)
        {
            if (_is4DOpen) Close4DPanel();
            else Open4DPanel();
        }

        private void BtnClose4D_Click(object sender, RoutedEventArgs e)
        {
            Close4DPanel();
        }

        /// <summary>
        /// The definitions subscription is made once and stays attached after Close4DPanel; its
        /// handler returns early while the panel is closed.
        /// </summary>
        bool _defsHooked;

        /// <summary>
        /// Only the primary definition is offered, so a non-primary id becomes the primary's id,
        /// which may be null. Example: "B" is requested and the primary is "A", so "A" loads.
        /// Selection events are suppressed while the list is rebuilt, and the timeline is loaded
        /// once afterwards. With no id, the first item is chosen.
        /// </summary>
        public void Open4DPanel(string definitionId = null)
        {
            _is4DOpen = true;

            if (!_defsHooked)
            {
                TimeLinerService.Instance.DefinitionsChanged += OnTimeLinerDefinitionsChanged;
                _defsHooked = true;
            }

            Row4D.Height = new GridLength(Panel4DHeight);
            Panel4D.Visibility = Visibility.Visible;
            Splitter4D.Visibility = Visibility.Visible;
            // The teal foreground marks the panel as open; Close4DPanel restores grey.
            BtnTimeLiner.Foreground = new SolidColorBrush(
                System.Windows.Media.Color.FromRgb(78, 201, 176));

            if (!string.IsNullOrEmpty(definitionId)
                && !TimeLinerService.Instance.IsPrimary(definitionId))
                definitionId = TimeLinerService.Instance.PrimaryDefinition?.Id;

            string target = definitionId;
            _suppressCbbSelection = true;
            try
            {
                RefreshTimeLinerList();
                if (!string.IsNullOrEmpty(definitionId))
                {
                    CbbTimeLiner.SelectedValue = definitionId;
                }
                else if (CbbTimeLiner.Items.Count > 0)
                {
                    CbbTimeLiner.SelectedIndex = 0;
                    target = CbbTimeLiner.SelectedValue as string;
                }
            }
            finally { _suppressCbbSelection = false; }

            if (!string.IsNullOrEmpty(target))
                LoadTimeLiner(target);
        }

        /// <summary>
        /// Collapses the row, resets element colours in the viewer, and drops the hosted control.
        /// </summary>
        public void Close4DPanel()
        {
            _is4DOpen = false;
            Row4D.Height = new GridLength(0);
            Panel4D.Visibility = Visibility.Collapsed;
            Splitter4D.Visibility = Visibility.Collapsed;
            BtnTimeLiner.Foreground = new SolidColorBrush(
                System.Windows.Media.Color.FromRgb(212, 212, 212));
            MainWindow.Instance?.SendToViewerPublic("resetColors", new { });
            UnloadTimeLiner();
        }

        /// <summary>
        /// The list holds zero or one items: the primary definition, if any.
        /// </summary>
        void RefreshTimeLinerList()
        {
            var primary = TimeLinerService.Instance.PrimaryDefinition;
            var list = primary == null
                ? new List<GalvoFen.Services.TimeLinerDefinition>()
                : new List<GalvoFen.Services.TimeLinerDefinition> { primary };
            CbbTimeLiner.ItemsSource = list;
            CbbTimeLiner.DisplayMemberPath = "Name";
            CbbTimeLiner.SelectedValuePath = "Id";
        }

        /// <summary>
        /// Ignored while lists are rebuilt programmatically, so each rebuild loads at most once.
        /// </summary>
        private void CbbTimeLiner_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressCbbSelection) return;
            if (CbbTimeLiner.SelectedValue is not string defId) return;
            LoadTimeLiner(defId);
        }

        /// <summary>
        /// May be raised from any thread, so the work is queued at Background priority. The list is
        /// refreshed and the primary is selected; with no primary, the control is unloaded, and
        /// otherwise it is reloaded only when stale.
        /// </summary>
        void OnTimeLinerDefinitionsChanged()
        {
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                if (!_is4DOpen) return;
                string target = null;
                _suppressCbbSelection = true;
                try
                {
                    RefreshTimeLinerList();
                    target = TimeLinerService.Instance.PrimaryDefinition?.Id;
                    CbbTimeLiner.SelectedValue = target;
                }
                finally { _suppressCbbSelection = false; }

                if (string.IsNullOrEmpty(target))
                {
                    UnloadTimeLiner();
                    return;
                }
                if (NeedsReload(_currentTimeLiner, target))
                    LoadTimeLiner(target);
            }));
        }

        /// <summary>
        /// True when there is no control, it shows another definition, or its view model is not the
        /// live one now registered. Example: a live view model was replaced after a reload, so the
        /// reference check fails and a reload is needed. A control without a view model for the
        /// same id counts as current.
        /// </summary>
        static bool NeedsReload(TimeLinerUC uc, string definitionId)
        {
            if (uc is null) return true;
            if (uc.DefinitionId != definitionId) return true;
            return uc.ViewModel != null
                   && !ReferenceEquals(uc.ViewModel, TimeLinerVM.TryGetLive(definitionId));
        }

        /// <summary>
        /// If the shown definition is no longer primary, the definitions-changed path runs instead,
        /// which is deferred.
        /// </summary>
        void EnsureMiniTimeLinerIsLive()
        {
            if (!_is4DOpen || _currentTimeLiner is null) return;
            string did = _currentTimeLiner.DefinitionId;
            if (string.IsNullOrEmpty(did)) return;
            if (!TimeLinerService.Instance.IsPrimary(did))
            {
                OnTimeLinerDefinitionsChanged();
                return;
            }
            if (NeedsReload(_currentTimeLiner, did))
                LoadTimeLiner(did);
        }

        /// <summary>
        /// Always unloads first. It prefers the live view model, so it shares state with other
        /// views, and otherwise builds the control from the id.
        /// </summary>
        void LoadTimeLiner(string definitionId)
        {
            UnloadTimeLiner();
            var live = TimeLinerVM.TryGetLive(definitionId);
            _currentTimeLiner = live != null
                ? new TimeLinerUC(live)
                : new TimeLinerUC(definitionId);
            TimeLinerHost.Content = _currentTimeLiner;
        }

        /// <summary>
        /// Only detaches the control from the host; nothing is disposed.
        /// </summary>
        void UnloadTimeLiner()
        {
            if (_currentTimeLiner is not null)
            {
                TimeLinerHost.Content = null;
                _currentTimeLiner = null;
            }
        }

        /// <summary>
        /// Sends a parameterless message to the viewer page.
        /// </summary>
        private void BtnFitAll_Click(object sender, RoutedEventArgs e)
            => MainWindow.Instance?.SendToViewerPublic("fitAll", new { });

        private void BtnSection_Click(object sender, RoutedEventArgs e)
            => MainWindow.Instance?.SendToViewerPublic("sectionToggle", new { });

        private void BtnSky_Click(object sender, RoutedEventArgs e)
        {
            // The environment service is read before toggling, as in OpenEnvFromProps.
            try { _ = SceneEnvService.Instance; } catch (Exception) { }
            MainWindow.Instance?.SendToViewerPublic("envToggle", new { });
        }

        /// <summary>
        /// Each window opener reports failure with a message specific to its window and the
        /// exception text.
        /// </summary>
        private void BtnAnim_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                GalvoFen.Anim4D.AnimLibraryWIN.ShowFor(System.Windows.Window.GetWindow(this));
            }
            catch (Exception ex)
            {
                GalvoFen.BTMessage.ShowError(
                    "Không mở được cửa sổ Nhập mô hình diễn hoạt.\n\n" + ex.Message, ex);
            }
        }

        private void BtnAnimScene_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                AnimSceneWIN.ShowFor(System.Windows.Window.GetWindow(this));
            }
            catch (Exception ex)
            {
                GalvoFen.BTMessage.ShowError(
                    "Không mở được cửa sổ Soạn cảnh diễn hoạt.\n\n" + ex.Message, ex);
            }
        }
        private void BtnCoord_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                GalvoFen.Coord.CoordFrameWIN.ShowFor(System.Windows.Window.GetWindow(this));
            }
            catch (Exception ex)
            {
                GalvoFen.BTMessage.ShowError(
                    "Không mở được cửa sổ Hệ toạ độ dự án.\n\n" + ex.Message, ex);
            }
        }

        private void BtnTerrain_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                GalvoFen.Terrain.TerrainWIN.ShowFor(System.Windows.Window.GetWindow(this));
            }
            catch (Exception ex)
            {
                GalvoFen.BTMessage.ShowError(
                    "Không mở được cửa sổ Địa hình.\n\n" + ex.Message, ex);
            }
        }

        private void BtnSite_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SiteLayoutWIN.ShowFor(System.Windows.Window.GetWindow(this));
            }
            catch (Exception ex)
            {
                GalvoFen.BTMessage.ShowError(
                    "Không mở được cửa sổ Bố trí mặt bằng thi công.\n\n" + ex.Message, ex);
            }
        }

        private void BtnUndoHistory_Click(object sender, RoutedEventArgs e)
            => ShowUndoHistoryMenu(sender, isUndo: true);

        private void BtnRedoHistory_Click(object sender, RoutedEventArgs e)
            => ShowUndoHistoryMenu(sender, isUndo: false);

        /// <summary>
        /// Builds the undo or redo entries. When there are none, a short message is reported
        /// instead of showing an empty menu. The menu style is looked up from the clicked button
        /// first, then from the panel, and stays null if neither has it. Each item runs
        /// JumpToHistoryCommand with its entry as parameter, and the menu opens below the button.
        /// </summary>
        private void ShowUndoHistoryMenu(object sender, bool isUndo)
        {
            var svc = Bim3dUndoService.Instance;
            var entries = isUndo
                ? svc.BuildUndoHistoryEntries()
                : svc.BuildRedoHistoryEntries();
            if (entries.Count == 0)
            {
                Bim3dUndoService.Report(isUndo
                    ? "Chưa có thao tác 3D nào để Undo."
                    : "Chưa có thao tác 3D nào để Redo.");
                return;
            }
            var owner = sender as FrameworkElement;
            var menu = new ContextMenu
            {
                Style = owner?.TryFindResource("BeltarixContextMenu") as Style
                        ?? TryFindResource("BeltarixContextMenu") as Style
            };
            foreach (var entry in entries)
            {
                var item = new MenuItem
                {
                    Header = entry.Label,
                    Command = svc.JumpToHistoryCommand,
                    CommandParameter = entry
                };
                menu.Items.Add(item);
            }
            menu.PlacementTarget = owner;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }

        /// <summary>
        /// The indeterminate bar is used because no percentage is reported here; the old percent
        /// text is cleared.
        /// </summary>
        private void ShowLoading(string message)
        {
            TxtLoadStatus.Text = message;
            PbGeometry.IsIndeterminate = true;
            PbGeometry.Value = 0;
            TxtPercent.Text = "";
            LoadingPanel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Both flags are always set together in this class; the placeholder logic checks both.
        /// </summary>
        private bool _geometryLoaded = false;
        private bool _geometryReady = false;
        /// <summary>
        /// True while CbbTimeLiner is repopulated or selected programmatically.
        /// </summary>
        private bool _suppressCbbSelection;

        /// <summary>
        /// Created in the constructor at Render priority and restarted by every SizeChanged.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _viewerResizeSettleTimer;
        /// <summary>
        /// Latest host size waiting for the settle timer.
        /// </summary>
        private Size _pendingViewerSize;
        private bool _viewerSizeAppliedOnce;
        /// <summary>
        /// Quiet period after the last resize before the viewer size is written.
        /// </summary>
        private static readonly TimeSpan ViewerResizeSettleDelay = TimeSpan.FromMilliseconds(60);
    }
}
