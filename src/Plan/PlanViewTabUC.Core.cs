using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using GalvoFen.Anim4D;
using GalvoFen.Evnovik;
using GalvoFen.ViewModels;

namespace GalvoFen.Plan;

// Phần lõi của tab mặt bằng: gửi lệnh, nhận trạng thái trang, bật tắt nút, ảnh chụp,
// menu, dải Create (ô nút, tab, thu gọn theo bề rộng), truy cập nhanh.
public partial class PlanViewTabUC : UserControl, IEditorTabHeaderProvider, ILiveTab, IQuickAccessHost, ITabUndo, ITabViewCmds
{
    private static readonly string CreateTabFile = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalvoFen", "plan-create-tab.txt");

    // ------------------------------------------------------------------ lệnh tới trang

    /// <summary>Gửi lệnh tới mặt bằng của tab (khung riêng hoặc khung 3D chung đang mượn).
    /// explicitApply: người dùng vừa bấm áp dụng (Enter, chọn lệnh) thì trả tiêu điểm cho trang.</summary>
    internal void Send(string name, object? value = null, bool explicitApply = false)
    {
        if (IsClosed || _viewer == null) return;
        if (_live != null) { LiveViewService.SendCommand(this, name, value, explicitApply); return; }
        if (ReferenceEquals(PlanViewService.Holder, this)) PlanViewService.SendCommand(name, value, explicitApply);
    }

    /// <summary>Báo việc đang làm (xuất PDF, đặt tiến độ) ở dòng info; null = xong.</summary>
    internal void ShowBusy(string? text)
    {
        if (IsClosed) return;
        if (text != null)
        {
            _busyKeep ??= TxtInfo.Text;
            TxtInfo.Text = text;
            Cursor = Cursors.Wait;
            SetEnabled(false);
            return;
        }
        if (_busyKeep != null) { TxtInfo.Text = _busyKeep; _busyKeep = null; }
        Cursor = null;
        SetEnabled(_entered);
    }
    private string? _busyKeep;

    /// <summary>Bật/tắt mọi nút lệnh của tab (dải lệnh, thanh tuỳ chọn, dải Create).</summary>
    private void SetEnabled(bool on)
    {
        _ready = on;
        foreach (var b in FindButtons(HeaderHost)) b.IsEnabled = on;
        foreach (var b in _createButtons) b.IsEnabled = on;
        OptBar.IsEnabled = on;
        CbScale.IsEnabled = on;
        CommandManager.InvalidateRequerySuggested();
    }

    private static IEnumerable<ButtonBase> FindButtons(DependencyObject root)
    {
        foreach (var c in LogicalTreeHelper.GetChildren(root))
        {
            if (c is ButtonBase b) yield return b;
            if (c is DependencyObject d)
                foreach (var x in FindButtons(d)) yield return x;
        }
    }

    // ------------------------------------------------------------------ ảnh chụp

    internal void SetThumb(ImageSource? img)
    {
        _thumb = img;
        UpdateThumb();
    }

    /// <summary>Nền của nhãn "bấm để xem": ảnh chụp gần nhất khi tab không giữ khung xem.</summary>
    private void UpdateThumb()
    {
        if (IsClosed || _wakeBrush != null) return;
        bool notice = LoadingPanel.Visibility == Visibility.Visible && LoadingCard.Visibility != Visibility.Visible;
        if (notice && _thumb != null && !HoldsViewer)
        {
            var b = new ImageBrush(_thumb) { Stretch = Stretch.Uniform };
            b.Freeze();
            LoadingPanel.Background = b;
            if (TxtLoading.Text == NoticeShow) TxtLoading.Text = NoticeThumb;
        }
        else if (notice)
        {
            LoadingPanel.Background = Brushes.White;
            if (TxtLoading.Text == NoticeThumb) TxtLoading.Text = NoticeShow;
        }
    }

    // ------------------------------------------------------------------ đóng tab

    /// <summary>Tab rời khỏi cửa sổ: trả khung 3D chung; tab đã bị gỡ khỏi danh sách thì đóng hẳn.</summary>
    private void SharedClose()
    {
        bool gone = MainVM.Instance?.EditorTabs.Any(t => t.CustomContent == this) != true
                    && Window.GetWindow(this) == null;
        if (ReferenceEquals(PlanViewService.Holder, this)) PlanViewService.ReturnViewer();
        if (gone) MarkClosed();
    }

    /// <summary>Đóng tab: dừng đồng hồ, nhả khung xem, bỏ khỏi danh sách của PlanViewService.</summary>
    internal void MarkClosed()
    {
        if (IsClosed) return;
        if (ReferenceEquals(PlanViewService.Holder, this)) PlanViewService.ReturnViewer();
        IsClosed = true;
        _closeCheck.Stop();
        _sizeSettle.Stop();
        try { if (MainVM.Instance != null) MainVM.Instance.EditorTabs.CollectionChanged -= OnTabsChanged; } catch { }
        UnhookWindow();
        _unhookPlacing?.Invoke();
        ReleaseViewPhase();
        PlanViewService.Forget(this);
        _ = _overlay.HideAsync(false);
        if (_live != null) LiveViewService.Detach(this);
        LiveViewService.Forget(this);
    }

    /// <summary>Bấm vào nhãn: tab ngủ thì đánh thức, không thì mượn khung 3D chung.</summary>
    private void LoadingPanel_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (IsClosed || (_live != null && !IsAsleep) || LoadingCard.Visibility == Visibility.Visible) return;
        e.Handled = true;
        if (IsAsleep) { LiveViewService.Wake(this); return; }
        PlanViewService.BorrowViewer(this);
    }

    // ------------------------------------------------------------------ trạng thái của trang

    /// <summary>Trạng thái mặt bằng từ trang (tin planState): công cụ, kiểu kích thước, lưới, tỉ lệ,
    /// hoàn tác, kiểu vùng tô, hệ chống, dải Format.</summary>
    internal void OnPlanState(string json)
    {
        if (IsClosed || string.IsNullOrEmpty(json) || json == _lastState) return;
        _lastState = json;
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(new Action(() => ApplyPlanState(json))); return; }
        ApplyPlanState(json);
    }

    private void ApplyPlanState(string json)
    {
        if (IsClosed) return;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var r = doc.RootElement;
            if (r.ValueKind != JsonValueKind.Object) return;
            string? S(string k) => r.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            bool? B(string k) => r.TryGetProperty(k, out var v) && (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False) ? v.GetBoolean() : null;
            string? N(string k) => r.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetRawText()
                                  : r.TryGetProperty(k, out var w) && w.ValueKind == JsonValueKind.String ? w.GetString() : null;
            bool was = _syncing;
            _syncing = true;
            try
            {
                if (S("tool") is { } tool) HighlightTool(tool);
                if (S("dimKind") is { } dk && Array.Exists(DimKinds, d => d.kind == dk)) { _dimKind = dk; ShowDimKind(dk); }
                if (B("grid") is bool g) CkGrid.IsChecked = g;
                if (B("gridSnap") is bool gs) CkGridSnap.IsChecked = gs;
                if (B("angSnap") is bool a) CkAng.IsChecked = a;
                if (B("under") is bool u) CkUnder.IsChecked = u;
                if (N("gridStep") is { } st && !TbStep.IsKeyboardFocusWithin) { TbStep.Text = st; _lastStep = st; }
                if (N("off") is { } of && !TbOff.IsKeyboardFocusWithin) { TbOff.Text = of; _lastOff = of; }
                if (N("underDepth") is { } ud && !TbDepth.IsKeyboardFocusWithin) { TbDepth.Text = ud; _lastDepth = ud; }
            }
            finally { _syncing = was; }
            if (r.TryGetProperty("scale", out var sc) && sc.ValueKind == JsonValueKind.Number) ShowScale((int)Math.Round(sc.GetDouble()));
            _canUndo = B("canUndo") ?? _canUndo;
            _canRedo = B("canRedo") ?? _canRedo;
            if (r.TryGetProperty("hu", out _)) _hu = Strs(r, "hu");
            if (r.TryGetProperty("hr", out _)) _hr = Strs(r, "hr");
            if (r.TryGetProperty("frTypes", out var ft) && ft.ValueKind == JsonValueKind.Array)
            {
                _frTypes.Clear();
                foreach (var t in ft.EnumerateArray())
                    if (t.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String)
                        _frTypes.Add((id.GetString()!, t.TryGetProperty("name", out var nm) && nm.ValueKind == JsonValueKind.String ? nm.GetString()! : id.GetString()!));
            }
            if (S("frType") is { } fr) _frTy = fr;
            if (B("editing") is bool ed) IsEditingView = ed;
            if (B("shore") is bool sh && sh != _shoreOn) SetShoreMode(sh);
            ApplyCtx(r);
            CommandManager.InvalidateRequerySuggested();
        }
        catch (Exception) { }
        RaisePlanStateChanged();
    }

    /// <summary>Thiết kế hệ chống: ẩn nhóm vẽ, sửa, chú thích, chế độ, Create; tắt thì trả bề rộng cũ.</summary>
    private void SetShoreMode(bool on)
    {
        _shoreOn = on;
        if (on)
        {
            _wDraw = ColDraw.Width; _wModify = ColModify.Width; _wAnno = ColAnno.Width; _wMode = ColMode.Width;
            ColDraw.Width = ColModify.Width = ColAnno.Width = ColMode.Width = new GridLength(0);
            GbDraw.Visibility = GbModify.Visibility = GbAnno.Visibility = GbMode.Visibility = Visibility.Collapsed;
            ClearCtx();
        }
        else
        {
            ColDraw.Width = _wDraw; ColModify.Width = _wModify; ColAnno.Width = _wAnno; ColMode.Width = _wMode;
            GbDraw.Visibility = GbModify.Visibility = GbAnno.Visibility = GbMode.Visibility = Visibility.Visible;
        }
        ColCreate.Width = _createOn && !_shoreOn ? _wCreate : new GridLength(0);
        GbCreate.Visibility = _createOn && !_shoreOn ? Visibility.Visible : Visibility.Collapsed;
    }

    // ------------------------------------------------------------------ nút công cụ

    /// <summary>Nút công cụ của dải lệnh (tên Bt* đã ghi ở _toolButtons).</summary>
    private void Tool_Click(object sender, RoutedEventArgs e)
    {
        var tag = _toolButtons.FirstOrDefault(kv => ReferenceEquals(kv.Value, sender)).Key;
        if (tag == null) return;
        HighlightTool(tag);
        Send("tool", tag, true);
    }

    /// <summary>Tô nền nút của công cụ đang chọn.</summary>
    private void HighlightTool(string tool)
    {
        _tool = tool;
        foreach (var kv in _toolBorders)
            kv.Value.Background = kv.Key == tool ? ActiveBrush : Brushes.Transparent;
    }

    /// <summary>Nút Dim hiện kiểu kích thước đang chọn.</summary>
    private void ShowDimKind(string kind)
    {
        foreach (var d in DimKinds)
        {
            if (d.kind != kind) continue;
            BtDim.Content = "Dim " + d.Txt;
            BtDim.ToolTip = d.label + " (" + d.key + "). Bấm để chọn kiểu kích thước, cao độ, toạ độ.";
            if (TryFindResource(d.tag) is Geometry g) BtDim.Tag = g;
            return;
        }
    }

    // ------------------------------------------------------------------ menu

    /// <summary>Đường phân cách, hoặc hàng tiêu đề nhóm khi có chữ.</summary>
    private static Control MenuSep(string? title = null)
        => title == null ? new Separator()
            : new MenuItem { Header = new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, Foreground = Brushes.Gray }, IsEnabled = false };

    /// <summary>Nhãn mục menu kèm phím tắt; mục đang chọn in đậm.</summary>
    private static object MenuHeader(string label, string key, bool on = false)
    {
        var p = new DockPanel { LastChildFill = true, MinWidth = 220 };
        if (!string.IsNullOrEmpty(key))
        {
            var k = new TextBlock { Text = key, Foreground = Brushes.Gray, Margin = new Thickness(16, 0, 0, 0) };
            DockPanel.SetDock(k, Dock.Right);
            p.Children.Add(k);
        }
        p.Children.Add(new TextBlock { Text = label, FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal });
        return p;
    }

    /// <summary>Biểu tượng mục menu từ tài nguyên hình; không có hình thì không có biểu tượng.</summary>
    private object? MenuIcon(string geo, bool on = false)
    {
        if (TryFindResource(geo) is not Geometry g) return null;
        return new Path { Data = g, Stretch = Stretch.Uniform, Width = 16, Height = 16, Fill = on ? Brushes.SteelBlue : Brushes.DimGray };
    }

    // ------------------------------------------------------------------ dải Create

    private static string LoadCreateTab()
    {
        try { var s = System.IO.File.ReadAllText(CreateTabFile).Trim(); return s.Length > 0 ? s : "building"; }
        catch { return "building"; }
    }

    private void SwitchCreateTab(string tab)
    {
        _createTab = tab;
        try
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(CreateTabFile)!);
            System.IO.File.WriteAllText(CreateTabFile, tab);
        }
        catch { }
        BuildCreate();
    }

    private static Brush MakeCaptionBrush()
    {
        var b = new SolidColorBrush(Color.FromRgb(0x6B, 0x77, 0x85));
        b.Freeze();
        return b;
    }

    /// <summary>Nhãn tiếng Anh của mẫu thư viện công trình trên nút lớn.</summary>
    private static string BldEn(string tplId) => tplId switch
    {
        "footing" => "Footing", "column" => "Column", "beam" => "Beam", "wall" => "Wall", "floor" => "Floor",
        "ceiling" => "Ceiling", "roof" => "Roof", "door" => "Door", "window" => "Window", "opening" => "Opening",
        _ => "",
    };

    private static void BigBtnW(Button bt)
    {
        bt.MinWidth = 48;
        bt.MinHeight = 46;
        bt.Padding = new Thickness(4, 2, 4, 2);
        bt.Margin = new Thickness(1, 0, 1, 0);
    }

    /// <summary>Ô nút nhỏ (hai nút một cột).</summary>
    private FrameworkElement SmallCell(CreateCmd it, string nk, bool live)
    {
        var bt = new Button
        {
            Content = it.Short.Length > 0 ? it.Short : it.Name,
            Name = "BtCreate_" + SafeName(nk),
            ToolTip = Tip2(it),
            Padding = new Thickness(4, 0, 4, 0),
            Margin = new Thickness(1),
            HorizontalContentAlignment = HorizontalAlignment.Left,
        };
        if (TryFindResource(it.Geo) is Geometry g) bt.Tag = g;
        System.Windows.Automation.AutomationProperties.SetName(bt, it.Name);
        var host = new Border { CornerRadius = new CornerRadius(3), Child = bt };
        if (live)
        {
            Track(bt, it, it.Subs != null);
            bt.Click += (_, _) => { if (it.Subs != null) OpenSubs(it, bt); else RunCreate(it); };
            if (it.Cmd == "tool" && it.Arg is string sk) { _toolBorders[sk] = host; _toolButtons[sk] = bt; }
        }
        return host;
    }

    /// <summary>Nút lớn kèm danh sách chọn (loại, mục thư viện, lệnh phụ).</summary>
    private FrameworkElement SplitCell(CreateCmd it, string nk, bool live)
    {
        var bt = new Button
        {
            Content = (it.Short.Length > 0 ? it.Short : it.Name) + " ▾",
            Name = "BtCreate_" + SafeName(nk),
            ToolTip = Tip2(it),
        };
        if (TryFindResource(it.Geo) is Geometry g) bt.Tag = g;
        BigBtnW(bt);
        System.Windows.Automation.AutomationProperties.SetName(bt, it.Name);
        var host = new Border { CornerRadius = new CornerRadius(5), Child = bt };
        if (live)
        {
            Track(bt, it, true);
            bt.Click += (_, _) =>
            {
                // Lệnh nhắc lại: bấm thẳng chạy lại mục đã chọn lần trước.
                if (it.QuickFirst && _quickLast.TryGetValue(it.Key, out var last) && FindSub(it.Subs!(this), last) is { Run: not null } s)
                    RunSub(it, s);
                else OpenSubs(it, bt);
            };
            bt.MouseRightButtonUp += (_, e) => { e.Handled = true; OpenSubs(it, bt); };
        }
        return host;
    }

    private static CreateSub? FindSub(IReadOnlyList<CreateSub> subs, string name)
    {
        foreach (var s in subs)
        {
            if (s.Name == name && s.Run != null) return s;
            if (s.Items != null && FindSub(s.Items, name) is { } x) return x;
        }
        return null;
    }

    /// <summary>Mở danh sách lệnh phụ của lệnh tạo dưới nút.</summary>
    private void OpenSubs(CreateCmd it, FrameworkElement at)
    {
        if (it.Subs == null) return;
        var menu = new ContextMenu { PlacementTarget = at, Placement = PlacementMode.Bottom };
        if (TryFindResource("BeltarixContextMenu") is Style cm) menu.Style = cm;
        IReadOnlyList<CreateSub> subs;
        try { subs = it.Subs(this); }
        catch (Exception ex) { subs = new[] { new CreateSub("Không đọc được danh sách: " + ex.Message) }; }
        foreach (var s in subs) menu.Items.Add(SubItem(it, s));
        menu.IsOpen = true;
    }

    private Control SubItem(CreateCmd it, CreateSub s)
    {
        if (s.Head) return MenuSep(s.Name);
        var mi = new MenuItem { Header = MenuHeader(s.Name, "", s.On), ToolTip = s.Tip, IsEnabled = s.Run != null || s.Items != null };
        if (s.Items != null) foreach (var k in s.Items) mi.Items.Add(SubItem(it, k));
        else if (s.Run != null) mi.Click += (_, _) => RunSub(it, s);
        return mi;
    }

    /// <summary>Chạy một lệnh phụ; lời báo lỗi hiện lên mặt bằng.</summary>
    private async void RunSub(CreateCmd it, CreateSub s)
    {
        if (s.Run == null) return;
        if (s.Pick) _quickLast[it.Key] = s.Name;
        _createLast = it.Key;
        string? why;
        try { why = await s.Run(); }
        catch (Exception ex) { why = "Lệnh không chạy được: " + ex.Message; }
        if (!string.IsNullOrEmpty(why)) Send("info", why);
        RefreshPlacing();
    }

    /// <summary>Chạy một lệnh tạo: lệnh riêng, công cụ của trang, lệnh trang có đối số, hoặc mở danh sách.</summary>
    private void RunCreate(CreateCmd it)
    {
        if (!_ready && !it.Manage) return;
        _createLast = it.Key;
        if (it.Run != null) { it.Run(this); return; }
        if (it.Cmd == "tool" && it.Arg is string tool) { HighlightTool(tool); Send("tool", tool, true); return; }
        if (it.Cmd != null) { Send(it.Cmd, it.Arg, true); RefreshPlacing(); return; }
        var bt = _createBtnCmd.FirstOrDefault(kv => kv.Value.cmd == it).Key;
        if (it.Subs != null) OpenSubs(it, (FrameworkElement?)bt ?? GbCreate);
    }

    /// <summary>Nút nhóm ở dải Create thu gọn: một lệnh thì chạy, nhiều lệnh thì menu.</summary>
    private void CreateClick(CreateCat c, Button bt)
    {
        var due = c.Items.Where(CreateUsable).ToList();
        if (due.Count == 1 && due[0].Subs == null) { RunCreate(due[0]); return; }
        if (due.Count == 1) { OpenSubs(due[0], bt); return; }
        var menu = new ContextMenu { PlacementTarget = bt, Placement = PlacementMode.Bottom };
        if (TryFindResource("BeltarixContextMenu") is Style cm) menu.Style = cm;
        menu.Items.Add(MenuSep(c.Head));
        foreach (var it in due)
        {
            if (it.SepBefore && menu.Items.Count > 1) menu.Items.Add(MenuSep());
            var mi = new MenuItem { Header = MenuHeader(it.Name, ""), ToolTip = it.Tip, Icon = MenuIcon(it.Geo) };
            if (it.Subs != null)
            {
                var cmd = it;
                mi.SubmenuOpened += (_, _) =>
                {
                    if (mi.Items.Count != 1 || mi.Items[0] is not MenuItem { Tag: "stub" }) return;
                    mi.Items.Clear();
                    foreach (var s in cmd.Subs!(this)) mi.Items.Add(SubItem(cmd, s));
                };
                mi.Items.Add(new MenuItem { Header = "...", Tag = "stub" });
            }
            else { var cmd = it; mi.Click += (_, _) => RunCreate(cmd); }
            menu.Items.Add(mi);
        }
        menu.IsOpen = true;
    }

    /// <summary>Bề rộng dải Create khi hiện một tab (đo ngoài cây hiển thị).</summary>
    private double MeasureTab(List<CreateCat> cats, List<string> tabs, string tab)
    {
        var inf = new Size(double.PositiveInfinity, double.PositiveInfinity);
        var panel = BuildTabPanel(cats, tab, live: false);
        panel.Measure(inf);
        var head = CreateHeader(cats, tabs, tab, live: false) as UIElement;
        head?.Measure(inf);
        return Math.Max(panel.DesiredSize.Width, head?.DesiredSize.Width ?? 0) + 16;
    }

    /// <summary>Bề rộng có thể dùng của dải lệnh.</summary>
    private double RibbonAvail() => HeaderHost.ActualWidth;

    /// <summary>Bề rộng các nhóm đang hiện ngoài Format (và Create nếu withCreate).</summary>
    private double RibbonOthers(bool withCreate)
    {
        double w = 0;
        foreach (var g in new FrameworkElement[] { GbDraw, GbModify, GbAnno, GbMode, GbView, GbSheet })
            if (g.Visibility == Visibility.Visible) w += g.ActualWidth + g.Margin.Left + g.Margin.Right;
        if (withCreate && GbCreate.Visibility == Visibility.Visible) w += GbCreate.ActualWidth;
        return w;
    }

    private void HookRibbonLayout()
    {
        if (_layoutHooked) return;
        _layoutHooked = true;
        HeaderHost.SizeChanged += (_, e) =>
        {
            if (Math.Abs(e.NewSize.Width - _availLast) < 1) return;
            _availLast = e.NewSize.Width;
            FitCreateSoon();
            ApplyCtxNow();
        };
    }

    /// <summary>Xét lại dải Create (đủ chỗ hiện tab hay phải thu gọn) sau khi bố cục xong.</summary>
    private void FitCreateSoon()
    {
        if (_fitPending) return;
        _fitPending = true;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            _fitPending = false;
            if (IsClosed || !_createOn) return;
            double avail = RibbonAvail();
            if (avail <= 1 || _createNeed <= 0) return;
            bool compact = RibbonOthers(false) + _createNeed + _createDelta > avail;
            if (compact == _createCompact) return;
            _createCompact = compact;
            BuildCreate();
        }), DispatcherPriority.Background);
    }

    /// <summary>Theo dõi lệnh đặt cấu kiện đang chạy để tô nút của nó.</summary>
    private void HookPlacing()
    {
        if (_placingHooked) return;
        _placingHooked = true;
        try
        {
            var ev = ElementView.Instance;
            Action on = () => { if (!IsClosed) Dispatcher.BeginInvoke(new Action(RefreshPlacing)); };
            ev.SelectionChanged += on;
            ev.MainCtxChanged += on;
            _unhookPlacing = () => { ev.SelectionChanged -= on; ev.MainCtxChanged -= on; };
        }
        catch (Exception) { }
    }
    private Action? _unhookPlacing;

    /// <summary>Nút của lệnh tạo vừa chạy được tô khi còn đang đặt cấu kiện.</summary>
    private void RefreshPlacing()
    {
        bool placing;
        try { placing = ElementView.Instance.Placing; } catch { placing = false; }
        foreach (var kv in _createBtnCmd)
        {
            if (kv.Key.Parent is not Border host || _toolBorders.ContainsValue(host)) continue;
            host.Background = placing && kv.Value.cmd.Key == _createLast ? ActiveBrush : Brushes.Transparent;
        }
    }

    // ------------------------------------------------------------------ truy cập nhanh

    private QuickAccessItem? CreateQuickItem(Button b)
    {
        if (!_createBtnCmd.TryGetValue(b, out var v)) return null;
        var it = v.cmd;
        string? geo = null;
        try { if (TryFindResource(it.Geo) is Geometry g) geo = g.ToString(System.Globalization.CultureInfo.InvariantCulture); } catch { }
        return new QuickAccessItem
        {
            Owner = Def.IsSheet ? "sheet" : "plan",
            Button = b.Name,
            Cmd = "create:" + it.Key,
            Label = it.Short.Length > 0 ? it.Short : it.Name,
            Tip = Tip2(it),
            Geo = geo
        };
    }

    private bool RunCreateQuick(string cmd)
    {
        if (!cmd.StartsWith("create:", StringComparison.Ordinal)) return false;
        var key = cmd.Substring(7);
        var it = CreateCats.SelectMany(c => c.Items).FirstOrDefault(i => i.Key == key);
        // Lệnh không còn, hoặc không dùng được ở view này: vẫn coi là của tab, không làm gì.
        if (it == null || !CreateUsable(it) || !_ready) return true;
        if (it.Subs == null) { RunCreate(it); return true; }
        if (_quickLast.TryGetValue(it.Key, out var last) && FindSub(it.Subs(this), last) is { } s) { RunSub(it, s); return true; }
        var bt = _createBtnCmd.FirstOrDefault(kv => kv.Value.cmd.Key == key).Key;
        OpenSubs(it, (FrameworkElement?)bt ?? GbCreate);
        return true;
    }

    // ------------------------------------------------------------------ Site: thư viện

    private static bool SiteLibFits(SiteCreate.LibChoice l, bool plants) => l.IsPlant == plants;

    /// <summary>Nhánh một nhóm thư viện.</summary>
    private static CreateSub SiteLibGroup(IGrouping<string, SiteCreate.LibChoice> g, Func<string, Task<(bool, string)>> run, StringComparer byName)
        => new(g.Key + " (" + g.Count() + ")", null, null, false, false, SiteLibGroupItems(g, run, byName));

    /// <summary>Các mục của một nhóm, chia theo nhóm con (hàng tiêu đề) nếu có.</summary>
    private static IReadOnlyList<CreateSub> SiteLibGroupItems(IGrouping<string, SiteCreate.LibChoice> g, Func<string, Task<(bool, string)>> run, StringComparer byName)
    {
        var list = new List<CreateSub>();
        var subs = g.GroupBy(l => l.Sub).OrderBy(s => s.Min(l => l.SubOrder)).ThenBy(s => s.Key, byName).ToList();
        foreach (var s in subs)
        {
            if (subs.Count > 1 && s.Key.Length > 0) list.Add(new CreateSub(s.Key.ToUpper(SiteVn), null, null, false, true));
            foreach (var l in s.OrderBy(l => l.Name, byName))
            {
                var id = l.Id;
                list.Add(new CreateSub(l.Name, l.Tip.Length > 0 ? l.Tip : null, () => SiteWhy(run(id)), false, false, null, true, false));
            }
        }
        return list;
    }

    // ------------------------------------------------------------------ Building: vẽ phác

    private static ElementEdit.Result StartRedrawSketch(string tplId, IReadOnlyList<string> ids)
    {
        if (ids.Count != 1) return ElementEdit.Result.Fail("Chọn đúng 1 cấu kiện vẽ phác.");
        return PageStart(ElementView.Instance.StartRedoAsync());
    }

    private static ElementEdit.Result StartSketchVoid(string tplId, IReadOnlyList<string> ids)
    {
        if (ids.Count != 1) return ElementEdit.Result.Fail("Chọn đúng 1 cấu kiện vẽ phác.");
        return PageStart(ElementView.Instance.StartHoleAsync());
    }

    /// <summary>Lời từ chối của trang 3D: có ngay thì lệnh hỏng; đến sau thì thay lời hướng dẫn vẽ trên tab
    /// của khung đang giữ lựa chọn (hoặc tab đang mượn 3D View).</summary>
    private static ElementEdit.Result PageStart(Task<string?> start)
    {
        if (start.IsCompleted) return start.IsCompletedSuccessfully && start.Result is { } err ? ElementEdit.Result.Fail(err) : ElementEdit.Result.None();
        var tab = ElementView.Instance.SelectionSource?.Tab as PlanViewTabUC ?? PlanViewService.Holder;
        _ = start.ContinueWith(t =>
        {
            if (t.IsCompletedSuccessfully && t.Result is { } err && tab is { IsClosed: false }) tab.Send("info", err, false);
        }, TaskScheduler.FromCurrentSynchronizationContext());
        return ElementEdit.Result.None();
    }

    /// <summary>Bỏ mọi lỗ của các cấu kiện phác đang chọn (giữ biên dạng ngoài).</summary>
    private static string ClearSketchOpenings(string tplId, IReadOnlyList<string> ids)
    {
        var notes = new List<string>();
        foreach (var id in ids)
        {
            var e = ElementService.Instance.Doc.Get(id);
            if (e == null || !e.IsSketch || e.Sketch.Count < 2) continue;
            double r = e.Rot * Math.PI / 180.0, c = Math.Cos(r), s = Math.Sin(r);
            var outer = e.Sketch![0].Select(p => (e.X + p.X * c - p.Y * s, e.Y + p.X * s + p.Y * c)).ToList();
            var res = ElementEdit.ReplaceOuter(id, e.X, e.Y, e.Grid ?? Array.Empty<string>(), outer, e.BulgesOf(0),
                Array.Empty<(IReadOnlyList<(double x, double y)> pts, IReadOnlyList<double> bulges)>());
            notes.Add(res.Error ?? "Đã bỏ " + (e.Sketch.Count - 1) + " lỗ.");
        }
        return notes.Count == 0 ? "Không có lỗ nào để bỏ." : string.Join(" ", notes) + " Ctrl+Z để hoàn tác.";
    }
}
