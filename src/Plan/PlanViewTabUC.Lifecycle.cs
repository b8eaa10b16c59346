using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using GalvoFen.Panels;
using GalvoFen.Phasing;
using GalvoFen.Services;
using GalvoFen.ViewModels;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace GalvoFen.Plan;

public partial class PlanViewTabUC : UserControl, IEditorTabHeaderProvider, ILiveTab, IQuickAccessHost, ITabUndo, ITabViewCmds
{
    // Thả chiếm luôn, KHÔNG xét composition claim: view độc lập (chung khoá view mặt bằng,
    // phase = follow view chính) mà không trả thì subView3D mãi trong chế độ Composition ->
    // 3D View chính cũng bung phase view này dù view chính không gắn phase
    private void ReleaseViewPhase()
    {
        // Only a tab without its own live viewer clears the shared phase borrow, and only when the
        // borrowed key is still this view's key. If another view has borrowed since, its claim is
        // left alone.
        try { if (_live == null && PhaseView3D.Instance.BorrowedViewKey == Def.Key) PhaseView3D.Instance.SetBorrowedView(null); }
        catch (Exception) { }
    }

    // Tab cập nhật tên tại chỗ (đổi tên/đổi số trang — không cần đóng-mở lại): bám view mới theo
    // Key, đổi tiêu đề hiển thị + dòng info.
    internal void OnRenamed(PlanViewDef nd)
    {
        if (nd == null || IsClosed || nd.Key != Def.Key) return;
        Def = nd;
        TabTitle = nd.TabTitle;
        try { if (EditorTab != null) EditorTab.Title = nd.TabTitle; } catch { }
        if (nd.IsSheet) return;
        try
        {
            TxtInfo.Text = nd.IsChild
                ? nd.Name + (nd.Independent ? "   (bản sao độc lập của " : "   (view phụ thuộc của ")
                  + nd.ParentName + ")"
                : nd.IsElevation ? nd.Name
                  : nd.IsSection ? "Mặt cắt " + nd.Name
                  : nd.IsCallout ? nd.Name + (nd.Scale > 0
                        ? "   (tỉ lệ 1:" + nd.Scale + ", chi tiết của " + nd.ParentName + ")" : "")
                  : nd.Name;
        }
        catch { }
    }

    // —— sleep gọi từ LiveViewService: tab không-active giữ ảnh chụp khung xem + nhãn Ngủ,
    //    WebView2 giải phóng -> framework xả đồ hoạ. Thức = lên dần như lúc mở, tab để ngủ
    //    chỉ thức khi mở. Tab KHÔNG phải sống (gán-lần-đầu) thì không có gì để ngủ/thức.
    internal bool IsAsleep => LiveViewService.IsAsleep(this);
    /// <summary>Khung xem sống đã lên hình (tab đang hiện). Không tính khi chờ khung xem chung
    ///  hay khi đang dựng — cập nhật thông số lúc đó chỉ làm nhoè vạch cũ trước khi dựng xong.</summary>
    internal bool IsLiveShown => _live != null && _entered
                                && LoadingPanel.Visibility != Visibility.Visible
                                && !_overlay.Active;
    /// <summary>Tab live: dính tới viewer nào?</summary>
    internal bool IsLive => _live != null;
    // Khi mở mặt bằng/mặt cắt đang sửa dở: 3D ngoài view chỉ phase bị sửa tới (no-op) -> nhắc,
    // và dán trả phase ở 3D ngoài được phép mở khoá ở đây (Shell.ApplyComposition).
    internal bool IsEditingView { get; private set; }
    private static Brush MakeWakeChip()
    {
        var b = new SolidColorBrush(Color.FromArgb(0xEE, 0xFF, 0xFF, 0xFF));
        b.Freeze();
        return b;
    }
    // Khi xả: giữ ảnh chụp khung xem (nếu có) làm nền, chỉ đổi nhãn thành "Ngủ"
    internal void OnSleep(ImageSource img)
    {
        if (IsClosed) return;
        // The sleep flag marks the thumbnail as the sleep snapshot. ClearWake then drops it rather
        // than restoring the normal thumbnail.
        if (img != null) { _sleepThumb = true; SetThumb(img); }
        ShowNotice(NoticeShow);
    }
    internal void OnWaking(ImageSource img)
    {
        if (IsClosed) return;
        // With no fresh image, the wake backdrop reuses the sleep snapshot. If neither exists,
        // waking shows the plain white loading panel.
        var src = img ?? (_sleepThumb ? _thumb : null);
        if (src != null)
        {
            // Lớp nền lấy CHÍNH ẢNH: trùng hình ảnh nhãn Ngủ -> lúc thức vẫn là cùng ảnh chụp
            var mask = new ImageBrush(src) { Stretch = Stretch.Uniform };
            mask.Freeze();
            _wakeBrush = mask;
            _overlay.SetBackdrop(src);
            LoadingCard.Background = WakeChip;
            LoadingCard.Padding = new Thickness(24, 18, 24, 0);
        }
        ShowLoading(BuildStep);
    }
    internal void ClearWake()
    {
        // Nothing is restored when there was no wake backdrop and no sleep snapshot, so normal
        // loads are left untouched.
        if (_wakeBrush == null && !_sleepThumb) return;
        _wakeBrush = null;
        LoadingCard.Background = null;
        LoadingCard.Padding = new Thickness(0);
        // A sleep snapshot is cleared outright. Otherwise UpdateThumb restores the regular
        // thumbnail.
        if (_sleepThumb) { _sleepThumb = false; SetThumb(null); return; }
        UpdateThumb(); // hết đêm: nền trở về ảnh chụp thường (nếu có)
    }

    /// <summary>Trạng thái xem (view đang ở đâu/phase nào) đổi.</summary>
    internal event Action PlanStateChanged;
    private void RaisePlanStateChanged()
    {
        try { PlanStateChanged?.Invoke(); }
        catch (Exception) { }
    }

    /// <summary>Chạy JS trên trang viewer đang giữ khung xem, null nếu không giữ.</summary>
    internal async Task<string> EvalPageAsync(string js)
    {
        if (IsClosed || _viewer == null) return null;
        if (_live != null)
            return _live.Ready ? await _live.EvalAsync(js) : null;
        if (!ReferenceEquals(PlanViewService.Holder, this) || !_entered) return null;
        var core = PlanViewService.Core;
        if (core == null) return null;
        return await core.ExecuteScriptAsync(js);
    }

    /// <summary>Danh sách phase dùng cho bộ lọc nhìn đang giữ: combobox đã dựng thì dùng luôn,
    ///  chưa thì dựng riêng.</summary>
    internal List<PhaseView3D.Item> ViewPhaseItems()
    {
        // The combobox list is reused only when non-empty, so a list built before phases existed
        // is not treated as final.
        if (CbPhase.ItemsSource is List<PhaseView3D.Item> l && l.Count > 0) return l;
        var items = PhaseView3D.Instance.PhaseItems();
        // Slot 0 becomes the "follow" entry with an empty id, matching ViewPhaseId's empty default
        // meaning no own phase.
        if (items.Count > 0) items[0] = new PhaseView3D.Item { Id = "", Label = FollowLabel };
        return items;
    }

    internal string ViewPhaseId => PhaseViews2D.GetOwn(Def.Key)?.PhaseId ?? "";
    /// <summary>
    /// With no own setting, the filter defaults to "bptc" and the phase to "", which is the follow
    /// entry.
    /// </summary>
    internal string ViewFilterId => PhaseViews2D.GetOwn(Def.Key)?.FilterId ?? "bptc";
    /// <summary>Chọn phase cho chính tab này.</summary>
    internal void SetViewPhase(string id)
    {
        try
        {
            // The phase bar is built on demand in sleeping mode so a tab that has never been shown
            // can still receive a selection.
            if (CbPhase.ItemsSource == null) SyncPhaseBar(reload: true);
            // Setting an equal value is skipped so no redundant selection-changed work fires. Null
            // and "" count as the same.
            if ((CbPhase.SelectedValue as string ?? "") == (id ?? "")) return;
            CbPhase.SelectedValue = id ?? "";
        }
        catch (Exception) { }
    }
    internal void SetViewFilter(string id)
    {
        try
        {
            if (CbPhaseFilter.ItemsSource == null) SyncPhaseBar(reload: true);
            CbPhaseFilter.SelectedValue = id;
        }
        catch (Exception) { }
    }

    /// <summary>Nội dung header của tab.</summary>
    public UIElement HeaderContent => HeaderHost;
    public PlanViewDef Def { get; private set; }
    public string TabTitle { get; set; }
    public EditorTab EditorTab { get; set; }
    public bool IsClosed { get; private set; }

    private static Brush MakeActiveBrush()
    {
        var b = new SolidColorBrush(Color.FromArgb(56, 78, 165, 219));
        b.Freeze();
        return b;
    }

    // —— xem trực tiếp: ILiveTab theo mặt bằng nào
    public string LiveTitle => Def.IsSheet ? "Đang mở bản vẽ " + Def.Display
        : Def.IsChild ? "Đang mở " + Def.Name
        : Def.IsElevation ? "Đang mở " + LowerFirst(Def.Name)
        : Def.IsSection ? "Đang mở mặt cắt " + Def.Name
        : Def.IsCallout ? "Đang mở " + LowerFirst(Def.Name)
        : Def.IsTop ? "Đang mở " + LowerFirst(Def.Name) : "Đang mở mặt bằng " + Def.Name;
    private string BuildStep => Def.IsElevationLike && !Def.IsCallout ? "Dựng mặt đứng"
                              : Def.IsSectionLike ? "Dựng mặt cắt"
                              : Def.IsSheet ? "Dựng bản vẽ"
                              : Def.IsCallout ? "Dựng chi tiết" : "Dựng mặt bằng";
    string ILiveTab.LiveKey => Def.Key;
    string ILiveTab.LiveFirstStep => "Chuẩn bị khung xem";
    // Viết thường chữ đầu — không đổi phần còn lại của tên
    private static string LowerFirst(string s) => string.IsNullOrEmpty(s) ? s
        : char.ToLower(s[0], System.Globalization.CultureInfo.GetCultureInfo("vi-VN")) + s.Substring(1);
    internal void ShowLoading(string step, double? frac = null)
    {
        TxtLoading.Visibility = Visibility.Collapsed;
        LoadingCard.Visibility = Visibility.Visible;
        LoadingCard.Set(LiveTitle, step, frac);
        // While waking, the snapshot brush replaces white so the loading panel keeps showing the
        // last image.
        LoadingPanel.Background = _wakeBrush ?? Brushes.White;
        LoadingPanel.Visibility = Visibility.Visible;
    }
    void ILiveTab.OnLiveProgress(string step, double? frac)
    {
        if (IsClosed) return;
        _overlay.Step(step, frac);
        // Progress reaches the card only while it is visible, because the card is reserved for
        // build steps and notices hide it.
        if (LoadingCard.Visibility == Visibility.Visible) LoadingCard.Set(null, step, frac);
    }
    void ILiveTab.HostLiveViewer(WebView2 v) => HostLiveViewer(v);
    void ILiveTab.ReleaseLiveViewer(WebView2 v) => ReleaseLiveViewer(v);
    void ILiveTab.OnLiveLoading() => OnLiveLoading();
    void ILiveTab.DetachLive() => DetachLive();
    void ILiveTab.ShowNotice(string text) => ShowNotice(text);

    private readonly List<Button> _createButtons = new();
    private GridLength _wCreate = GridLength.Auto;

    // Chiều rộng phần Create theo từng tab
    private readonly Dictionary<string, double> _createTabW = new(StringComparer.Ordinal);
    private List<string> _createTabsShown = new();

    private readonly Dictionary<Button, (CreateCmd cmd, bool annotate)> _createBtnCmd = new();

    private readonly Dictionary<string, Border> _bldCells = new();
    private double _availLast = -1;
    private string _ctxSig = "";

    private readonly Dictionary<string, Border> _toolBorders = new();
    private readonly Dictionary<string, Button> _toolButtons = new();
    private string _tool = "select";

    private int _selN = -1, _selP = -1;
    private readonly Dictionary<Button, object> _tipBase = new();

    private string _dimKind = "ali";

    private readonly List<(string id, string name)> _frTypes = new();
    private List<string> _hu = new(), _hr = new();
    #region Khởi tạo

    public PlanViewTabUC(PlanViewDef def)
    {
        Def = def;
        TabTitle = def.TabTitle;
        InitializeComponent();
        _overlay = new Plan.LiveLoadingOverlay(WebHost, () => LiveTitle);
        // Header nằm ở shell, tách khỏi nội dung
        if (HeaderHost.Parent is Panel pnl) pnl.Children.Remove(HeaderHost);

        // —— nút công cụ: tên control (Bd*/Bt*) -> mã lệnh
        foreach (var (name, tag) in new[] {
            ("Select", "select"),("Line", "line"),("Rect", "rect"),("Circle", "circle"),
            ("Arc3", "arc3"),("ArcC", "arcc"),("Pick", "pick"),
            ("PolyIn", "polyi"),("PolyOut", "polyc"),("Offset", "offset"),
            ("TrimC", "trimc"),("Fillet", "fillet"),("TrimT", "trimt"),("Split", "split"),
            ("Move", "move"),("Copy", "copy"),("Rotate", "rotate"),("Align", "align"),("Del", "del"),
            ("Measure", "measure"), ("MirrorP", "mirrorp"), ("MirrorD", "mirrord"), ("Array", "array"),
            ("DimWl", "dimwl"), ("EsEdit", "esedit"), ("EsOk", "esok"), ("EsCancel", "escancel"),
            ("Text", "text"), ("Dim", "dim"), ("Tag", "tag"), ("Section", "section"),
            ("Elevation", "elev"), ("Callout", "callout"), ("Region", "region")})
        {
            // A tool missing from a given layout is simply not registered. Lookups by tag must
            // then tolerate absence.
            if (FindName("Bd" + name) is Border b) _toolBorders[tag] = b;
            if (FindName("Bt" + name) is Button t) _toolButtons[tag] = t;
        }

        // —— thông số vẽ mặc định
        _syncing = true;
        FillScales();
        CkGrid.IsChecked = true; TbStep.Text = "300"; // bước lưới mặc định 300 mm
        CkGridSnap.IsChecked = true; CkAng.IsChecked = true; TbOff.Text = "1200"; CkUnder.IsChecked = true;
        TbDepth.Text = "1800";
        _syncing = false;
        if (def.IsTopLike)
        {
            LbOff.Visibility = TbOff.Visibility = LbOffMm.Visibility = Visibility.Collapsed; // canh tầng: mặt bằng
        }
        if (def.IsSection || (def.IsChild && def.IsSectionLike))
        {
            LbOff.Visibility = TbOff.Visibility = LbOffMm.Visibility = CkUnder.Visibility = Visibility.Collapsed;
            BdSection.Visibility = BdElevation.Visibility = Visibility.Collapsed;
        }
        if (def.IsCallout)
        {
            // Chi tiết: cha là mặt bằng thì như mặt bằng; cha là mặt cắt thì như mặt cắt
            if (PlanViewService.RootOf(def.Parent) == "top")
                LbOff.Visibility = TbOff.Visibility = LbOffMm.Visibility = Visibility.Collapsed;
            if (def.ParentIsSection)
            {
                LbOff.Visibility = TbOff.Visibility = LbOffMm.Visibility = CkUnder.Visibility = Visibility.Collapsed;
                BdSection.Visibility = BdElevation.Visibility = Visibility.Collapsed;
            }
            BdCallout.Visibility = Visibility.Collapsed; // chi tiết: KHÔNG có nút vẽ chi tiết tiếp
        }

        // Dòng info theo loại view
        TxtInfo.Text = !def.IsChild ? (def.IsTop ? "Mặt bằng tổng: nhìn từ trên"
                      : def.IsElevation ? def.Name
                      : def.IsSection ? "Mặt cắt " + def.Name
                      : def.IsCallout ? def.Name + (def.Scale > 0
                            ? "   (tỉ lệ 1:" + def.Scale + ", chi tiết của " + def.ParentName + ")" : "")
                      : (def.Name ?? ""))
                     : def.Name + (def.Independent ? "   (bản sao độc lập của " : "   (view phụ thuộc của ") + def.ParentName + ")";
        if (def.IsSheet)
        {
            // BẢN VẼ: ẩn nhóm vẽ/sửa/chú thích/chế độ/view, chỉ hiện nhóm bản vẽ
            ColDraw.Width = ColModify.Width = ColAnno.Width = ColMode.Width = new GridLength(0);
            GbDraw.Visibility = GbModify.Visibility = GbAnno.Visibility = GbMode.Visibility = Visibility.Collapsed;
            ColView.Width = new GridLength(0); GbView.Visibility = Visibility.Collapsed;
            BdSection.Visibility = BdElevation.Visibility = Visibility.Collapsed;
            BdCallout.Visibility = Visibility.Collapsed;
            ColSheet.Width = GridLength.Auto; GbSheet.Visibility = Visibility.Visible;
            RowOpt.Height = new GridLength(0); OptBar.Visibility = Visibility.Collapsed;
            BtSide.Visibility = Visibility.Collapsed;
            TxtLoading.Text = "Đang mở bản vẽ...";
        }
        BuildCreate();

        LoadingCard.Set(LiveTitle, "Chuẩn bị khung xem");
        HighlightTool("select");
        // Editing stays disabled until OnEntered confirms the viewer page has loaded this view.
        SetEnabled(false);

        // On close: detect tab leaving EditorTabs -> void viewer
        _closeCheck = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
        // The timer runs once per schedule. If the tab is closed or no longer loaded when it
        // fires, the shared viewer is released. A tab that is briefly unloaded and reloaded (moved
        // between windows, re-templated) stops the timer in OnLoaded and keeps its viewer.
        _closeCheck.Tick += (_, _) => { if (IsClosed || !IsLoaded) SharedClose(); };
        // Gom các lần đổi kích thước liên tiếp
        _sizeSettle = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(60) };
        // Resizes within 60 ms collapse into a single ApplyWebSize with the last pending size.
        _sizeSettle.Tick += (_, _) =>
        {
            _sizeSettle.Stop();
            ApplyWebSize(_pendingSize);
        };

        Loaded += OnLoaded;
        Unloaded += (_, _) => { ScheduleCloseCheck(); UnhookWindow(); };
        // This subscription lets removal from EditorTabs trigger the close check even if Unloaded
        // never fires.
        try { if (MainVM.Instance != null) MainVM.Instance.EditorTabs.CollectionChanged += OnTabsChanged; } catch { }
    }

    /// <summary>EditorTabs list changed: if this tab was removed → release the viewer for others.</summary>
    private void OnTabsChanged(object sender, NotifyCollectionChangedEventArgs e)
        => ScheduleCloseCheck();

    private void ScheduleCloseCheck()
    {
        if (IsClosed) return;
        _closeCheck.Stop();
        // Stop then Start restarts the 1.5 s interval, so a burst of unload and collection-change
        // events gives one check, measured from the last event.
        _closeCheck.Start();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _closeCheck.Stop();
        if (IsClosed) return;
        var w = Window.GetWindow(this);
        // The main window is skipped, because only tabs in a separate host window borrow on
        // activation. Tabs docked in the main window rely on other paths to get the viewer.
        if (w == null || w is MainWindow) { UnhookWindow(); return; }
        if (!ReferenceEquals(w, _hostWindow))
        {
            UnhookWindow();
            _hostWindow = w;
            // The handler is attached once per window. Reloading in the same window does not stack
            // a second subscription, and moving to a new window first unhooks the old one.
            w.Activated += HostWindow_Activated;
        }
        // Cửa sổ đang active lúc nạp: mượn viewer ngay (không chờ Activated)
        if (w.IsActive) PlanViewService.NoteActivePlan(this);
        // The borrow is deferred to Background priority so layout finishes first. The state is
        // checked again inside the callback because the tab may have closed or received a viewer
        // in the meantime.
        if (w.IsActive && _viewer == null && _live == null)
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!IsClosed && IsLoaded && _viewer == null) PlanViewService.BorrowViewer(this);
            }), DispatcherPriority.Background);
    }

    // Cửa sổ chứa tab được kích hoạt: mượn viewer chung
    private void HostWindow_Activated(object sender, EventArgs e)
    {
        if (IsClosed || !IsLoaded) return;
        PlanViewService.NoteActivePlan(this);
        if (_viewer != null || _live != null) return; // đang giữ (mình hoặc một tab sống)
        PlanViewService.BorrowViewer(this);
    }

    private void UnhookWindow()
    {
        if (_hostWindow == null) return;
        try { _hostWindow.Activated -= HostWindow_Activated; } catch { }
        _hostWindow = null;
    }

    /// <summary>PlanViewService giao viewer chung: WebView2 gắn trực tiếp trong WebHost + nhãn
    /// “Đang mở…”.</summary>
    internal void HostViewer(WebView2 v)
    {
        if (v == null) return;
        // Re-hosting the same viewer that is already in WebHost is a no-op. This avoids resetting
        // _entered and flashing the loading card again.
        if (ReferenceEquals(_viewer, v) && v.Parent == WebHost) return;
        // Gỡ khỏi CHA hiện có trước (WebView2 chỉ nhận một Parent ->
        //  A WebView2 cannot have multiple parents)
        try
        {
            if (v.Parent is Panel pnl && pnl != WebHost) pnl.Children.Remove(v);
            else if (v.Parent is Decorator dec) dec.Child = null;
            else if (v.Parent is ContentControl cc) cc.Content = null;
        }
        catch (Exception) { }
        // The viewer goes in at index 0 with ZIndex 1. It sits first in the child list but still
        // draws above same-Z siblings, while the loading panel and overlay are expected to carry
        // higher Z.
        if (!WebHost.Children.Contains(v)) WebHost.Children.Insert(0, v);
        Panel.SetZIndex(v, 1);
        // Left/Top alignment lets ApplyWebSize set an explicit size. A stretched viewer would
        // follow every intermediate resize instead of the settled one.
        v.HorizontalAlignment = HorizontalAlignment.Left; v.VerticalAlignment = VerticalAlignment.Top;
        _viewer = v;
        // A newly hosted viewer has not been sized or entered for this tab yet. Commands stay
        // blocked until OnEntered sets _entered again.
        _sizedOnce = _entered = false;
        ShowLoading(BuildStep);
        UpdateThumb();
        var sz = new Size(WebHost.ActualWidth, WebHost.ActualHeight);
        // A zero size means the host has not been laid out. Sizing is then left to the later
        // size-changed path, since a 0×0 WebView2 cannot show anything.
        if (sz.Width > 0 && sz.Height > 0) ApplyWebSize(sz);
    }

    /// <summary>Tab SỐNG: gắn với khung xem riêng (Plan.LiveViewHost).</summary>
    internal void AttachLive(Plan.LiveViewHost h)
    {
        _live = h;
        _viewPhaseOn = true; // a recycled frame may still show another view's 4D filter
        ShowLoading("Chuẩn bị khung xem", 0.04);
    }
    internal void DetachLive()
    {
        if (_live == null) return;
        _live = null;
        _entered = false;
        SetEnabled(false);
        if (!IsClosed) ShowNotice(NoticeShow);
        UpdateThumb();
    }
    internal void HostLiveViewer(WebView2 v)
    {
        if (v == null) return;
        if (!WebHost.Children.Contains(v)) WebHost.Children.Insert(0, v);
        Panel.SetZIndex(v, 1);
        v.HorizontalAlignment = HorizontalAlignment.Left; v.VerticalAlignment = VerticalAlignment.Top;
        _viewer = v;
        _sizedOnce = _entered = false;
        ShowLoading("Mở trang khung xem", 0.08);
        _overlay.Show("Mở trang khung xem", 0.08);
        UpdateThumb();
        var sz = new Size(WebHost.ActualWidth, WebHost.ActualHeight);
        if (sz.Width > 0 && sz.Height > 0) ApplyWebSize(sz);
    }
    internal void ReleaseLiveViewer(WebView2 v)
    {
        // The viewer may already belong to another tab. Only our own reference is cleared, and the
        // pending resize is cancelled so it cannot size a viewer this tab no longer owns.
        if (ReferenceEquals(_viewer, v)) { _viewer = null; _sizeSettle.Stop(); }
        try { if (v.Parent == WebHost) WebHost.Children.Remove(v); }
        catch (Exception) { }
    }

    /// <summary>Mô hình ở 3D View đổi: khung xem riêng nạp lại.</summary>
    internal void OnLiveLoading()
    {
        if (IsClosed) return;
        _entered = false;
        SetEnabled(false);
        TxtInfo.Text = "Đang nạp lại mô hình vào khung xem riêng...";
        _overlay.Show("Mô hình ở 3D View vừa đổi");
    }

    /// <summary>Nhả khung xem: gỡ WebView2 khỏi WebHost + hiện nhãn mở lại.</summary>
    internal void ReleaseViewer()
    {
        // Live tabs own their viewer through LiveViewHost. Releasing the shared viewer must not
        // touch them, and that includes the phase borrow.
        if (_live != null) return;
        ReleaseViewPhase();
        var v = _viewer; _viewer = null; _sizeSettle.Stop();
        EndDragSnapshot();
        if (v != null)
        {
            // Chỉ gỡ nếu v VẪN là con của WebHost
            try { if (v.Parent == WebHost) WebHost.Children.Remove(v); }
            catch (Exception) { }
        }
        SetEnabled(false); _entered = false;
        if (!IsClosed) ShowNotice(NoticeShow);
        UpdateThumb();
    }

    internal void OnEntered(bool ok, string reason)
    {
        if (IsClosed) return;
        // On failure the tab stays not-entered and disabled. The notice text tells the user to
        // click to retry, and an empty reason falls back to a generic message.
        if (!ok) { ShowNotice((string.IsNullOrWhiteSpace(reason) ? "Không mở được mặt bằng." : reason.Trim()) + "\nBấm vào đây để thử lại."); return; }
        LoadingPanel.Visibility = Visibility.Collapsed;
        _overlay.HideAsync(true);
        _entered = true;
        UpdateThumb();
        SetEnabled(true);
        // Phase riêng của tab: đặt ngay
        _ = ApplyViewPhaseAsync();
    }

    internal void ShowNotice(string text)
    {
        // When a snapshot exists, the generic "show" notice is swapped for the thumbnail variant
        // so the text matches what is visible behind it.
        TxtLoading.Text = _thumb != null && text == NoticeShow ? NoticeThumb : text;
        LoadingCard.Visibility = Visibility.Collapsed; // card chỉ dành cho lúc dựng
        _overlay.HideAsync(hideSnapshotNow: false);
        TxtLoading.Visibility = Visibility.Visible;
        LoadingPanel.Visibility = Visibility.Visible;
        UpdateThumb();
    }

    /// <summary>
    /// The 20 px threshold treats a collapsed or barely laid out host as not showing.
    /// </summary>
    internal bool IsShowing => !IsClosed && IsVisible && WebHost.ActualWidth > 20 && WebHost.ActualHeight > 20;
    /// <summary>Kích thước khung xem hiện tại.</summary>
    internal Size ThumbSize => new(WebHost.ActualWidth, WebHost.ActualHeight);

    internal bool HoldsViewer => _viewer != null;
    internal bool IsEntered => _viewer != null && _entered;
    internal bool IsReadyForCmd => !IsClosed && _ready && _viewer != null;

    internal void SendPlanCommand(string name, object value) => Send(name, value, true);
    #endregion
}
