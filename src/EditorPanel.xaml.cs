using System.Collections.Specialized;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using GalvoFen.Controls;
using GalvoFen.Panels;
using GalvoFen.ViewModels;

namespace GalvoFen;

/// <summary>
/// Khu vực tab editor: thanh tab phía trên, nội dung tab hiện tại nằm trong ContentHost.
/// Hỗ trợ tách tab ra cửa sổ riêng, xếp nhiều view cạnh nhau và menu danh sách tab khi tràn.
/// </summary>
public partial class EditorPanel : UserControl
{
    private MainVM? _vm;
    private EditorTabItem? _activeItem;
    private readonly List<EditorTabHeader> _headers = new();
    private readonly GalvoFen.Views.IfcViewerPanel _viewerPanel = new();
    private EditorTabItem? _viewerTabItem;
    private readonly System.Collections.Generic.Dictionary<EditorTab, FloatingEditorWindow> _floatingByEditorTab = new();
    private FloatingEditorWindow? _floatingViewerWindow;

    /// <summary>Viewer panel — tồn tại suốt vòng đời app.</summary>
    public GalvoFen.Views.IfcViewerPanel ViewerPanel => _viewerPanel;

    /// <summary>Tab nào đang hiển thị.</summary>
    public event Action<EditorTabItem>? ActiveTabChanged;

    public DockingManager? FloatingViewerDock => _floatingViewerWindow?.Dock;

    /// <summary>Khu vực nội dung tab — để nối sự kiện bổ sung.</summary>
    public ContentControl ContentHost { get; } = new();

    /// <summary>True khi đang xếp nhiều tab cạnh nhau.</summary>
    public bool IsTiled => _tiled;

    /// <summary>Gọi khi bật/tắt chế độ xếp tab.</summary>
    public event Action<bool>? TileChanged;

    /// <summary>Các tab đang được xếp cạnh nhau (rỗng nếu không tiled).</summary>
    public IReadOnlyCollection<EditorTabItem> TiledItems => _tileCells.Keys;

    /// <summary>Thông tin chẩn đoán của lần xếp tab gần nhất.</summary>
    public string TileInfo { get; private set; } = "";

    public EditorPanel()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            _vm = DataContext as MainVM;
            // The view model is wired only once the control is loaded and the viewer tab exists.
            // Before that, the Loaded handler does the wiring.
            if (_vm != null && IsLoaded) WireViewModel();
        };
        TabBarClip.SizeChanged += (_, _) => QueueTabOverflow();
        Loaded += (_, _) =>
        {
            // Tạo tab 3D View khi nạp control
            _viewerTabItem = new EditorTabItem("📐 3D View", _viewerPanel, canTearOff: true);
            // The viewer tab is added first, so it takes the first position on the strip and
            // becomes active when there is no other tab.
            AddTabItem(_viewerTabItem);
            if (_vm != null) WireViewModel();
        };
    }

    private void WireViewModel()
    {
        if (_vm == null) return;
        foreach (var tab in _vm.EditorTabs) EnsureHeader(tab);
        _vm.EditorTabs.CollectionChanged += OnEditorTabsChanged;
        // Nối tab đang active từ ViewModel khi người dùng click tab khác
        _vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainVM.ActiveTab) && _vm.ActiveTab != null)
                ActivateEditorTab(_vm.ActiveTab);
        };
        if (_vm.ActiveTab != null)
            ActivateEditorTab(_vm.ActiveTab);
        else if (_vm.EditorTabs.Count > 0)
            ActivateEditorTab(_vm.EditorTabs[0]);

        // Sự kiện show viewer tab khi mở IFC — chỉ focus tab có sẵn, KHÔNG tạo mới.
        // Tab này được tạo lúc khởi động (Loaded event).
        _vm.ShowViewerTabRequested += () => TryShowViewerTab();
    }

    private void OnEditorTabsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (e.NewItems != null)
        {
            foreach (EditorTab tab in e.NewItems)
            {
                EnsureHeader(tab);
                // A tab added after ActiveTab was already set to it must be activated here,
                // because the PropertyChanged event for it fired before the header existed.
                if (_vm != null && ReferenceEquals(_vm.ActiveTab, tab))
                    ActivateEditorTab(tab);
            }
        }

        if (e.OldItems == null) return;
        foreach (EditorTab tab in e.OldItems)
            RemoveHeader(tab);
    }

    private void AddTabItem(EditorTabItem item)
    {
        var header = new EditorTabHeader(item);
        header.Clicked += () => Activate(item);
        header.CloseClicked += () => CloseTabItem(item);
        header.DragArmed += OnDragArmed;
        header.SizeChanged += (_, _) => QueueTabOverflow();
        _headers.Add(header);
        TabBar.Children.Add(header);
        // A tileable tab opened while tiled rebuilds the grid so that it appears there as well.
        if (_tiled && IsTileable(item)) RebuildTile();   // view mới tạo giữa lúc xếp cũng vào lưới
        // The first tab ever added becomes active. Later additions do not steal the selection.
        if (_activeItem == null) Activate(item);
    }

    private void EnsureHeader(EditorTab tab)
    {
        // Headers are matched by reference, so the same EditorTab is never given two headers.
        foreach (EditorTabHeader header in _headers)
            if (ReferenceEquals(header.TabItem.EditorTab, tab)) return;

        UIElement content;
        if (tab.Type == TabType.UserControl && tab.CustomContent != null)
            content = tab.CustomContent;
        else
            content = BuildEditorContent(tab);

        var item = new EditorTabItem(tab.DisplayTitle, content, canTearOff: true, editorTab: tab);
        AddTabItem(item);

        // CustomContent có thể được tạo SAU lúc EnsureHeader: cập nhật
        // nội dung tab và refresh vùng hiển thị nếu tab đó đang active
        tab.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(EditorTab.CustomContent)) return;
            if (tab.CustomContent == null) return;
            // The item's content is updated even when the tab is not active, so a later Activate
            // mounts the new content.
            item.Content = tab.CustomContent;
            // The content swap is deferred, so ContentHost is replaced outside the current
            // property-change notification.
            if (ReferenceEquals(_activeItem, item))
                Dispatcher.BeginInvoke(() =>
                {
                    ContentHost.Content = tab.CustomContent;
                    TabHeaderArea.Content = (tab.CustomContent as IEditorTabHeaderProvider)?.HeaderContent;
                });
        };
    }

    private void RemoveHeader(EditorTab tab)
    {
        EditorTabHeader? header = null;
        foreach (EditorTabHeader h in _headers)
            if (ReferenceEquals(h.TabItem.EditorTab, tab)) { header = h; break; }
        if (header == null) return;

        TabBar.Children.Remove(header);
        QueueTabOverflow();
        _headers.Remove(header);
        // TileRemoved runs after the header list is updated, because it recounts tileable items
        // from _headers.
        TileRemoved(header.TabItem);

        if (ReferenceEquals(_activeItem, header.TabItem))
        {
            _activeItem = null;
            // Falls back to the first remaining header. With no headers left, both hosts are
            // cleared.
            if (_headers.Count > 0) Activate(_headers[0].TabItem);
            else
            {
                ContentHost.Content = null;
                TabHeaderArea.Content = null;
            }
        }
    }

    private void Activate(EditorTabItem item)
    {
        if (item == null) return;
        // Items that are not on the main strip, such as floating or removed ones, are ignored.
        if (!_headers.Any(h => h.TabItem == item)) return;

        // Đang xếp tab, bấm vào tab ngoài lưới → tháo lưới ra rồi chuyển đúng tab
        // (trên lưới thì chỉ đổi view đang được chọn, không tháo)
        if (_tiled)
        {
            // A click on a view already in the grid only moves the selection. A click on any other
            // tab leaves tiling and then shows that tab in the normal way.
            if (_tileCells.ContainsKey(item)) { ActivateTiled(item); return; }
            ExitTile(item);
        }

        _activeItem = item;

        foreach (EditorTabHeader h in _headers) h.SetActive(h.TabItem == item);
        EnsureTabVisible(item);
        // Content may still be inside a grid cell or an old Border host. A WPF element can have
        // only one parent, so it is detached before being wrapped in a new Border.
        DetachFromParent(item.Content);
        var host = new Border { Child = item.Content };
        ContentHost.Content = host;
        TabHeaderArea.Content = (item.Content as IEditorTabHeaderProvider)?.HeaderContent;
        if (_vm != null && item.EditorTab != null)
            _vm.ActiveTab = item.EditorTab;

        if (item == _viewerTabItem)
        {
            _viewerPanel.OnTabActivated();
            _viewerPanel.RefreshViewerSize();
        }
        ActiveTabChanged?.Invoke(item);
    }

    private void ActivateEditorTab(EditorTab tab)
    {
        foreach (EditorTabHeader header in _headers)
            if (ReferenceEquals(header.TabItem.EditorTab, tab)) { Activate(header.TabItem); return; }
    }

    /// <summary>Hiện tab 3D View. Trả true nếu có viewer tab — KHÔNG tạo mới.
    /// Nếu tab có sẵn: focus nó. Nếu ẩn (đã remove): add lại và focus.</summary>
    public bool TryShowViewerTab()
    {
        if (_viewerTabItem == null) return false;
        // Đang hiển thị trên thanh tab chính → focus luôn.
        if (_headers.Any(h => h.TabItem == _viewerTabItem)) { Activate(_viewerTabItem); return true; }
        // Đang mở dạng floating window riêng → focus cửa sổ đó, KHÔNG tạo instance mới
        if (TryFocusFloatingViewer()) return true;
        // Tab đã bị remove khỏi thanh tab lẫn floating → add lại (cùng instance, viewer state giữ)
        AddTabItem(_viewerTabItem);
        Activate(_viewerTabItem);
        return true;
    }

    public bool FloatEditorTab(EditorTab tab)
    {
        if (_floatingByEditorTab.TryGetValue(tab, out var existing))
        {
            FocusFloatingWindow(existing);
            return true;
        }

        EditorTabHeader? header = _headers.FirstOrDefault(h => ReferenceEquals(h.TabItem.EditorTab, tab));
        // Refused for tabs that cannot be torn off, and when this is the only header, which
        // matches the rule inside TearOff.
        if (header == null || !header.TabItem.CanTearOff || _headers.Count <= 1) return false;

        var point = GetCursorPos();
        // The window opens offset from the cursor, because this path is used when there is no drag
        // in progress.
        TearOff(header, new Point(point.X + 140, point.Y + 80));
        // The result reflects whether TearOff actually registered a window. It may return early
        // without doing so.
        return _floatingByEditorTab.ContainsKey(tab);
    }

    /// <summary>Hiện tab có sẵn: đang trên thanh chính thì focus tab, đang float thì focus cửa sổ float.
    /// Không tạo trùng.</summary>
    public bool TryShowExistingEditorTab(EditorTab tab)
    {
        // Tab đang hiện trên thanh chính → focus thường
        if (_vm != null && _vm.EditorTabs.Contains(tab))
        {
            _vm.ActiveTab = tab;
            ActivateEditorTab(tab);
            return true;
        }
        // Tab đang float → chỉ focus floating, KHÔNG push lại vào thanh chính.
        return TryFocusFloatingEditorTab(tab);
    }

    private bool TryFocusFloatingViewer()
    {
        if (_floatingViewerWindow == null) return false;
        FocusFloatingWindow(_floatingViewerWindow);
        return true;
    }

    private bool TryFocusFloatingEditorTab(EditorTab tab)
    {
        if (_floatingByEditorTab.TryGetValue(tab, out var window))
        {
            FocusFloatingWindow(window);
            return true;
        }
        return false;
    }

    private static void FocusFloatingWindow(Window window)
    {
        if (window.WindowState == WindowState.Minimized)
            window.WindowState = WindowState.Normal;
        // Đưa cửa sổ lên trên cùng rồi bỏ Topmost ngay
        window.Topmost = true;
        window.Topmost = false;
        window.Activate();
    }

    private void CloseTabItem(EditorTabItem item)
    {
        // Model tabs are closed through the view model command. Their header goes away through the
        // EditorTabs change notification, not here.
        if (item.EditorTab != null && _vm != null)
        {
            _vm.CloseTabCommand.Execute(item.EditorTab);
            return;
        }

        var header = _headers.FirstOrDefault(h => h.TabItem == item);
        if (header == null) return;

        TabBar.Children.Remove(header);
        _headers.Remove(header);
        QueueTabOverflow();
        TileRemoved(item);

        if (_activeItem == item)
        {
            _activeItem = null;
            if (_headers.Count > 0) Activate(_headers[0].TabItem);
            else
            {
                ContentHost.Content = null;
                TabHeaderArea.Content = null;
            }
        }
    }

    // ---- Tear-off / drag ra cửa sổ riêng ----
    //
    // Khi người dùng nhấn giữ header tab và kéo ra ngoài ngưỡng,
    // tab được tách khỏi thanh tab hiện tại và mở thành cửa sổ con độc lập.

    private EditorTabHeader? _draggingHeader;
    private Point _dragStartScreen;
    private bool _dragArmed;
    /// <summary>Ngưỡng kích hoạt kéo-ra (đơn vị pixel màn hình).</summary>
    private const double Threshold = 10;

    private void OnDragArmed(EditorTabHeader header)
    {
        // Chỉ cho tear-off với tab cho phép tách
        if (!header.TabItem.CanTearOff) return;
        _draggingHeader = header;
        _dragArmed = true;
        _dragStartScreen = GetCursorPos();

        // Gắn handler vào Window chủ thay vì panel (handle ngay cả khi chuột ra ngoài)
        var win = Window.GetWindow(this);
        if (win == null) return;
        win.PreviewMouseMove += OnGlobalMouseMove;
        win.PreviewMouseLeftButtonUp += OnGlobalMouseUp;
    }

    private void OnGlobalMouseMove(object sender, MouseEventArgs e)
    {
        if (!_dragArmed || _draggingHeader == null) return;
        // A release that happened outside the window's mouse-up routing is caught here, ending the
        // drag instead of tearing off later.
        if (e.LeftButton != MouseButtonState.Pressed) { EndDrag(); return; }

        var pos = GetCursorPos();
        var delta = pos - _dragStartScreen;
        // Tear-off starts once the cursor moves 10 or more screen pixels on either axis. Smaller
        // movements are treated as a click.
        if (Math.Abs(delta.X) < Threshold && Math.Abs(delta.Y) < Threshold) return;

        // Đủ ngưỡng → tear off
        var headerToTear = _draggingHeader;
        // The drag ends before TearOff so the window handlers are removed before a new window
        // takes the mouse via DragMove.
        EndDrag();
        TearOff(headerToTear, pos);
    }

    private void OnGlobalMouseUp(object sender, MouseButtonEventArgs e) => EndDrag();

    private void EndDrag()
    {
        _dragArmed = false;
        _draggingHeader = null;
        var win = Window.GetWindow(this);
        if (win == null) return;
        win.PreviewMouseMove -= OnGlobalMouseMove;
        win.PreviewMouseLeftButtonUp -= OnGlobalMouseUp;
    }

    /// <summary>Tháo content khỏi cha hiện tại TRƯỚC khi mount vào chỗ khác (floating/lưới).
    /// Một element WPF chỉ có một cha — không tháo trước thì gán vào cha mới sẽ lỗi.</summary>
    private static void DetachFromParent(UIElement? el)
    {
        if (el is not FrameworkElement fe) return;

        var fel = fe.Parent;
        switch (fel)
        {
            case Border border:     border.Child = null; return;
            case ContentControl cc: cc.Content = null; return;
            case Panel panel:       panel.Children.Remove(fe); return;
            case Decorator dec:     dec.Child = null; return;
        }
    }

    private void TearOff(EditorTabHeader header, Point screenPos)
    {
        var vm = _vm ?? MainVM.Instance;
        if (vm == null) return;

        // Chỉ detach khi còn >1 header
        if (_headers.Count <= 1) return;

        var item = header.TabItem;

        // Đang xếp tab → tháo lưới trước
        if (_tiled) ExitTile(null);

        // Unmount khỏi panel hiện tại
        DetachFromParent(item.Content);
        TabBar.Children.Remove(header);
        _headers.Remove(header);
        QueueTabOverflow();
        // The active item moves to the first remaining header. If none is left, _activeItem is
        // kept pointing at the torn-off item.
        if (ReferenceEquals(_activeItem, item))
        {
            if (_headers.Count > 0) Activate(_headers[0].TabItem);
            // (không reset _activeItem = null ở đây — nếu không còn tab nào, để nguyên,
            // vì item vẫn đang nhúng trong floating window)
        }

        if (item.EditorTab != null)
        {
            // Tách EditorTab khỏi collection model TRƯỚC khi tạo floating,
            // tạm gỡ OnEditorTabsChanged để header không bị xử lý thêm lần nữa.
            vm.EditorTabs.CollectionChanged -= OnEditorTabsChanged;
            vm.EditorTabs.Remove(item.EditorTab);
            vm.EditorTabs.CollectionChanged += OnEditorTabsChanged;
        }

        var fw = new FloatingEditorWindow(item.EditorTab, item.Title, item.Content,
                                          screenPos.X - 60, screenPos.Y - 20, vm);
        if (item.EditorTab != null)
            _floatingByEditorTab[item.EditorTab] = fw;
        else
            _floatingViewerWindow = fw;

        // Each entry is removed only if the map still points to this window. A newer floating
        // window for the same tab is therefore left registered.
        fw.Closed += (_, __) =>
        {
            // Chỉ gỡ khỏi map/floating ref, KHÔNG tạo lại header tab.
            if (item.EditorTab != null)
            {
                if (_floatingByEditorTab.TryGetValue(item.EditorTab, out var win) && ReferenceEquals(win, fw))
                    _floatingByEditorTab.Remove(item.EditorTab);
            }
            else if (ReferenceEquals(_floatingViewerWindow, fw))
                _floatingViewerWindow = null;
        };

        // A model tab is docked back by re-adding it to EditorTabs. The collection handler then
        // recreates its header, and setting ActiveTab activates it. The viewer, with a null tab,
        // is re-added directly as the same item instance.
        fw.RequestDockBack += tab =>
        {
            if (tab != null)
            {
                if (!vm.EditorTabs.Contains(tab))
                    vm.EditorTabs.Add(tab);
                vm.ActiveTab = tab;
            }
            else
            {
                AddTabItem(item);
                Activate(item);
            }
        };

        fw.Show();

        // Đặt cửa sổ đúng vị trí con trỏ (tọa độ màn hình) rồi cho kéo tiếp
        var hwnd = new System.Windows.Interop.WindowInteropHelper(fw).Handle;
        // The window is placed in physical screen pixels taken from GetCursorPos. The same 60/20
        // offset is used as in the constructor, so the cursor lands near the window's title area.
        if (hwnd != IntPtr.Zero)
            SetWindowPos(hwnd, IntPtr.Zero, (int)(screenPos.X - 60), (int)(screenPos.Y - 20), 0, 0, SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE);
        // DragMove lets the user keep dragging the new window with the still-held button. It
        // throws InvalidOperationException when the left button is no longer down, and that case
        // is ignored.
        try { fw.DragMove(); } catch (InvalidOperationException) { }
    }

    [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT p);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

    private const uint SWP_NOSIZE     = 0x0001;
    private const uint SWP_NOZORDER   = 0x0004;
    private const uint SWP_NOACTIVATE = 0x0010;

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X, Y; }

    private static Point GetCursorPos()
    {
        GetCursorPos(out var p);
        return new Point(p.X, p.Y);
    }

    private static readonly SolidColorBrush TileActive = MakeBrush(21, 101, 192);
    private static readonly SolidColorBrush TileIdle = MakeBrush(176, 190, 197);
    private static readonly SolidColorBrush TileBarActive = MakeBrush(220, 234, 251);
    private static readonly SolidColorBrush TileBarIdle = MakeBrush(243, 245, 247);
    private static readonly SolidColorBrush TileCloseFg = MakeBrush(107, 122, 137);
    private static readonly SolidColorBrush TileCloseHoverBg = MakeBrush(232, 17, 35);
    private const string TileCloseTag = "tile-close";
    private bool _tiled;
    private Grid? _tileGrid;
    private readonly Dictionary<EditorTabItem, Border> _tileCells = new();

    private static SolidColorBrush MakeBrush(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    private static bool IsTileable(EditorTabItem it) =>
        it.Content is GalvoFen.Views.IfcViewerPanel || it.Content is GalvoFen.Plan.PlanViewTabUC || it.Content is GalvoFen.Plan.Persp3DTabUC;

    /// <summary>Bật/tắt chế độ xếp mọi view cạnh nhau.
    /// Tab xếp được mở thêm lúc đang xếp cũng tham gia vào lưới. Trả trạng thái mới.</summary>
    public bool ToggleTile()
    {
        if (_tiled) { ExitTile(null); return false; }
        return EnterTile();
    }

    /// <summary>Bật chế độ xếp cạnh nhau. False nếu có dưới 2 view xếp được.</summary>
    public bool EnterTile()
    {
        if (_tiled) return true;
        // Only the viewer, plan and perspective views take part in tiling. Text editor tabs stay
        // out of the grid.
        var items = _headers.Select(h => h.TabItem).Where(IsTileable).ToList();
        // Thông tin chẩn đoán: số tab, số view xếp được và kiểu nội dung từng tab
        TileInfo = "tab " + _headers.Count + ", xếp được " + items.Count + ": "
            + string.Join(" | ", _headers.Select(h => h.TabItem.Title + "="
                + (h.TabItem.Content?.GetType().Name ?? "null")));
        if (items.Count < 2) return false;
        // Ưu tiên tab đang active nếu xếp được; không thì lấy tab đầu tiên
        var keep = _activeItem != null && items.Contains(_activeItem) ? _activeItem : items[0];

        try
        {
            _tiled = true;
            // Tháo view đang gắn ở ContentHost TRƯỚC — nó sẽ đi thẳng vào lưới
            if (_activeItem != null) DetachFromParent(_activeItem.Content);
            ContentHost.Content = null;

            BuildTileGrid(items);
            ActivateTiled(keep);
        }
        catch (Exception ex)
        {
            // Dựng lưới lỗi: quay về layout thường, ghi lỗi vào TileInfo
            TileInfo += " | lỗi: " + ex;
            // On failure, the flag and the grid are reset, and _activeItem is cleared so Activate
            // fully remounts the kept view.
            _tiled = false;
            try { ClearTileCells(); } catch { }
            ContentHost.Content = null;
            _activeItem = null;
            Activate(keep);
            return false;
        }

        TileChanged?.Invoke(true);
        return true;
    }

    /// <summary>Tắt chế độ xếp tab. Nếu không chỉ định next thì hiện lại tab đang active
    /// (hoặc tab đầu); có next thì người gọi tự kích hoạt tab đó.</summary>
    public void ExitTile(EditorTabItem? next)
    {
        if (!_tiled) return;
        // The flag is cleared before Activate runs, so Activate does not route back into
        // ActivateTiled or ExitTile.
        _tiled = false;
        ClearTileCells();
        ContentHost.Content = null;

        EditorTabItem? target = next ?? _activeItem;
        _activeItem = null;
        TileChanged?.Invoke(false);
        // When next is given, nothing is activated here. The caller (Activate) continues and
        // mounts that item itself.
        if (next == null)
        {
            if (target != null && _headers.Any(h => h.TabItem == target)) Activate(target);
            else if (_headers.Count > 0) Activate(_headers[0].TabItem);
        }
    }

    /// <summary>Gỡ nội dung khỏi từng ô lưới để có thể gắn lại chỗ khác, rồi xóa lưới.</summary>
    private void ClearTileCells()
    {
        foreach (Border cell in _tileCells.Values)
        {
            // Gỡ nội dung khỏi viewport của ô (con thứ hai của DockPanel)
            if (cell.Child is DockPanel dp && dp.Children.Count > 1 && dp.Children[1] is Border vp) vp.Child = null;
            cell.Child = null;
        }
        _tileCells.Clear();
        _tileGrid = null;
    }

    /// <summary>View mới mở trong lúc đang xếp: dựng lại lưới với đủ các view.
    /// Gọi sau khi _headers đã cập nhật.</summary>
    private void RebuildTile()
    {
        if (!_tiled) return;
        var items = _headers.Select(h => h.TabItem).Where(IsTileable).ToList();
        // Fewer than two tileable views leaves tiling instead of showing a one-cell grid.
        if (items.Count < 2) { ExitTile(null); return; }
        var keep = _activeItem;
        ClearTileCells();
        BuildTileGrid(items);
        if (keep != null && _tileCells.ContainsKey(keep)) ActivateTiled(keep);
    }

    /// <summary>Đóng 1 view trong lưới: dựng lại lưới với phần còn lại;
    /// còn dưới 2 → tháo lưới.</summary>
    private void TileRemoved(EditorTabItem item)
    {
        if (!_tiled || !_tileCells.ContainsKey(item)) return;
        // The closed view is dropped as active so that selection falls back to the first remaining
        // grid item.
        if (ReferenceEquals(_activeItem, item)) _activeItem = null;   // view đã đóng không còn active
        var items = _headers.Select(h => h.TabItem).Where(IsTileable).ToList();
        if (items.Count < 2) { ExitTile(null); return; }
        ClearTileCells();
        BuildTileGrid(items);
        ActivateTiled(_activeItem != null && _tileCells.ContainsKey(_activeItem) ? _activeItem : items[0]);
    }

    private void BuildTileGrid(List<EditorTabItem> items)
    {
        int n = items.Count;
        // Builds a near-square grid. With n = 5: cols = ceil(sqrt 5) = 3 and rows = ceil(5/3) = 2.
        // With n = 2: 2 columns and 1 row.
        int cols = (int)Math.Ceiling(Math.Sqrt(n));
        int rows = (int)Math.Ceiling(n / (double)cols);

        var grid = new Grid { Background = MakeBrush(144, 156, 166) }; // màu khe giữa các ô
        for (int c = 0; c < cols; c++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        for (int r = 0; r < rows; r++) grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        for (int i = 0; i < n; i++)
        {
            EditorTabItem it = items[i];
            // Tháo khỏi cha cũ TRƯỚC — một element không thể có 2 cha
            DetachFromParent(it.Content);
            var viewport = new Border { Child = it.Content, ClipToBounds = true };
            // Thanh tiêu đề của ô: tên view
            var title = new TextBlock
            {
                Text = it.Title, Margin = new Thickness(8, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center,
                FontSize = 11.5, FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = MakeBrush(30, 42, 54), TextTrimming = TextTrimming.CharacterEllipsis,
            };
            // Close x nằm bên phải
            Border closeBtn = MakeTileClose(it);
            DockPanel.SetDock(closeBtn, Dock.Right);
            // The close button is added before the title, so the last-child fill goes to the
            // title. When the cell shrinks, the title is trimmed and the X stays visible.
            var titleRow = new DockPanel { LastChildFill = true };  // X trước tên → giữ nổi khi dồn nhỏ
            titleRow.Children.Add(closeBtn);
            titleRow.Children.Add(title);
            var bar = new Border { Height = 22, Child = titleRow, Background = TileBarIdle, Cursor = Cursors.Hand };
            DockPanel.SetDock(bar, Dock.Top);
            var stack = new DockPanel { LastChildFill = true };
            stack.Children.Add(bar);
            stack.Children.Add(viewport);

            // Khung viền của ô; Tag giữ tab để click chọn view
            var cell = new Border { Margin = new Thickness(1.5), BorderThickness = new Thickness(2),
                                    BorderBrush = TileIdle, Background = Brushes.White, Child = stack, Tag = it };
            // Click vào ô → chọn view đó
            cell.PreviewMouseLeftButtonDown += TileCell_PreviewMouseLeftButtonDown;
            Grid.SetColumn(cell, i % cols);
            Grid.SetRow(cell, i / cols);
            // Hàng cuối thiếu thì kéo giãn ra, không chừa khoảng trống
            if (i == n - 1 && n % cols != 0) Grid.SetColumnSpan(cell, cols - i % cols);
            grid.Children.Add(cell);
            _tileCells[it] = cell;
        }

        _tileGrid = grid;
        ContentHost.Content = grid;
        // Viewer vừa đổi chỗ gắn → cập nhật kích thước
        if (_tileCells.Keys.Any(it => ReferenceEquals(it, _viewerTabItem)))
            _viewerPanel.RefreshViewerSize();
    }

    // ---- Tab tràn: nút danh sách view đang mở ([N] tab khuất) ----
    private bool _tabOverflowQueued;

    /// <summary>Gom các lần đổi kích thước, tính lại tràn tab một lần sau khi layout xong.</summary>
    private void QueueTabOverflow()
    {
        if (_tabOverflowQueued) return;
        _tabOverflowQueued = true;
        // Several size changes in one layout pass cause a single recalculation, run at Loaded
        // priority after measuring, when header widths are known.
        Dispatcher.BeginInvoke(new Action(() => { _tabOverflowQueued = false; UpdateTabOverflow(); }), DispatcherPriority.Loaded);
    }

    private const double TabListButtonWidth = 44;           // khớp bề ngang nút danh sách

    /// <summary>Bề ngang dành cho tab (gồm cả chỗ của nút danh sách nếu đang hiện).</summary>
    private double TabBarFullWidth() => TabBarClip.ActualWidth
        + (BtnTabList.Visibility == Visibility.Visible ? BtnTabList.ActualWidth : 0);

    private static double HeaderWidth(EditorTabHeader h) =>
        h.ActualWidth > 0 ? h.ActualWidth : h.DesiredSize.Width;

    /// <summary>Số tab không vừa trong bề ngang `avail`.</summary>
    private int HiddenTabCount(double avail)
    {
        double acc = 0; int hidden = 0;
        foreach (var h in _headers)
        {
            double w = HeaderWidth(h);
            // A header counts as hidden if its right edge passes the available width. The extra
            // 0.5 absorbs rounding.
            if (acc + w > avail + 0.5) hidden++;
            acc += w;
        }
        return hidden;
    }

    private void UpdateTabOverflow()
    {
        double full = TabBarFullWidth();
        // A zero width means layout has not run yet. A later size change queues another pass.
        if (full <= 0) return;                              // chưa đo được — lần sau
        bool overflow = _headers.Sum(HeaderWidth) > full + 0.5;
        // When overflowing, the button will take 44 of the full width, so the hidden count is
        // measured against the width left after it.
        int hidden = overflow ? HiddenTabCount(full - TabListButtonWidth) : 0;
        BtnTabList.Visibility = overflow ? Visibility.Visible : Visibility.Collapsed;
        TxtTabMore.Text = hidden > 0 ? hidden.ToString() : "";
        BtnTabList.ToolTip = hidden > 0
            ? $"Danh sách view đang mở ({_headers.Count} view, {hidden} view đang khuất)"
            : "Danh sách view đang mở";
    }

    /// <summary>Tab có bị khuất do tràn thanh tab không.</summary>
    private bool IsTabHidden(EditorTabHeader header)
    {
        if (BtnTabList.Visibility != Visibility.Visible) return false;   // không tràn — mọi tab đều nhìn thấy
        double avail = TabBarClip.ActualWidth;
        double acc = 0;
        foreach (var h in _headers)
        {
            double w = HeaderWidth(h);
            if (ReferenceEquals(h, header)) return acc + w > avail + 0.5;
            acc += w;
        }
        return false;
    }

    /// <summary>Tab đang khuất thì đưa lên đầu thanh tab.</summary>
    private void EnsureTabVisible(EditorTabItem item)
    {
        EditorTabHeader? header = _headers.FirstOrDefault(h => h.TabItem == item);
        if (header == null || !IsTabHidden(header)) return;

        // Xếp ngay sau tab 3D View nếu tab đó đang đứng đầu
        int idx = _headers.Count > 0 && ReferenceEquals(_headers[0].TabItem, _viewerTabItem) && !ReferenceEquals(item, _viewerTabItem)
            ? 1 : 0;
        // The header list and the panel children are reordered together, so the width sums keep
        // matching what is drawn.
        _headers.Remove(header); _headers.Insert(Math.Min(idx, _headers.Count), header);
        TabBar.Children.Remove(header); TabBar.Children.Insert(Math.Min(idx, TabBar.Children.Count), header);
        QueueTabOverflow();
    }

    /// <summary>Hiệu ứng hover cho nút danh sách.</summary>
    private void BtnTabList_MouseEnter(object sender, MouseEventArgs e) => BtnTabList.Background = TileBarActive;
    private void BtnTabList_MouseLeave(object sender, MouseEventArgs e) => BtnTabList.Background = Brushes.White;

    /// <summary>Mở menu danh sách view đang mở, chia hai nhóm: trên thanh tab và đang khuất.</summary>
    private void BtnTabList_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        // The menu is rebuilt on every click, so it reflects the current header order and overflow
        // state.
        var menu = new ContextMenu { PlacementTarget = BtnTabList, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        var style = TryFindResource("BeltarixContextMenu") as Style;
        if (style != null) menu.Style = style;
        var rows = _headers.Select(h => (Header: h, Overflow: IsTabHidden(h))).ToList();
        AppendTabMenuSection(menu, "TRÊN THANH TAB", rows.Where(r => !r.Overflow));
        AppendTabMenuSection(menu, "ĐANG KHUẤT", rows.Where(r => r.Overflow));
        menu.IsOpen = true;
    }

    /// <summary>Tên tab, bỏ các ký tự biểu tượng ở đầu.</summary>
    private static string TabName(EditorTabItem it)
    {
        string name = it.EditorTab?.Title ?? it.Title ?? "";
        // Leading characters that are neither letters nor digits, such as the emoji prefix on "📐
        // 3D View", are stripped.
        return System.Text.RegularExpressions.Regex.Replace(name, @"^[^\p{L}\p{N}]+", "").Trim();
    }

    /// <summary>Icon cho mục menu theo loại view; geometry lấy từ resource
    /// (view mặt bằng tìm trước trong resource của chính nó).</summary>
    private System.Windows.Shapes.Path? TabMenuIcon(EditorTabItem it, bool on)
    {
        FrameworkElement scope = this;
        if (it.Content is GalvoFen.Plan.PlanViewTabUC plan) scope = plan;
        string n = TabName(it);
        string key = it.Content switch
        {
            GalvoFen.Views.IfcViewerPanel => "Geo3D",
            GalvoFen.Plan.PlanViewTabUC { Def.IsSheet: true } => "GeoNewFile",
            GalvoFen.Plan.PlanViewTabUC { Def.IsSection: true } => "PlanGeoSection",
            GalvoFen.Plan.PlanViewTabUC => "PlanGeoPlan",
            GalvoFen.Plan.Persp3DTabUC => "GeoCamera",
            _ => n.Contains("4D") || n.Contains("TimeLiner", StringComparison.OrdinalIgnoreCase) || n.Contains("tiến độ", StringComparison.OrdinalIgnoreCase) ? "Geo4D"
               : n.Contains("5D") || n.Contains("dự toán", StringComparison.OrdinalIgnoreCase) || n.Contains("Estimate", StringComparison.OrdinalIgnoreCase) ? "Geo5D"
               : "GeoSchedule",
        };
        // Plan views look up the icon in their own resources first, then in this panel's, and fall
        // back to GeoView.
        var data = (scope.TryFindResource(key) ?? TryFindResource(key)) as Geometry
                   ?? TryFindResource("GeoView") as Geometry;   // không có thì dùng icon view chung
        if (data == null) return null;
        return new System.Windows.Shapes.Path
        {
            Data = data, Stretch = Stretch.Uniform, Width = 16, Height = 16,
            SnapsToDevicePixels = true,
            Fill = new SolidColorBrush(on ? Color.FromRgb(21, 101, 192) : Color.FromRgb(55, 71, 79)),
        };
    }

    /// <summary>Nội dung mục menu: tên view bên trái, ghi chú bên phải.</summary>
    private static FrameworkElement TabMenuHeader(string name, string right, bool on)
    {
        var p = new DockPanel { LastChildFill = true, MinWidth = 260 };
        var rt = new TextBlock
        {
            Text = right,
            Foreground = new SolidColorBrush(Color.FromRgb(138, 150, 163)),
            Margin = new Thickness(18, 0, 0, 0), FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center,
        };
        DockPanel.SetDock(rt, Dock.Right);
        p.Children.Add(rt);
        p.Children.Add(new TextBlock
        {
            Text = name, VerticalAlignment = VerticalAlignment.Center, MaxWidth = 560,
            TextTrimming = TextTrimming.CharacterEllipsis,
            FontWeight = on ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal,
            Foreground = new SolidColorBrush(on ? Color.FromRgb(15, 72, 126) : Color.FromRgb(51, 51, 51)),
        });
        return p;
    }

    /// <summary>Separator thường, hoặc tiêu đề nhóm khi có head (Tag = tiêu đề).</summary>
    private Separator TabMenuSep(string? head)
    {
        var s = new Separator { Focusable = false };
        if (head != null)
        {
            s.Tag = head;
            if (TryFindResource("TabMenuHead") is Style hs) s.Style = hs;
        }
        else if (TryFindResource("TabMenuSep") is Style ss) s.Style = ss;
        return s;
    }

    /// <summary>Thêm một nhóm mục vào menu danh sách; bỏ qua nếu nhóm rỗng.</summary>
    private void AppendTabMenuSection(ContextMenu menu, string head, IEnumerable<(EditorTabHeader Header, bool Overflow)> rows)
    {
        var list = rows.ToList();
        if (list.Count == 0) return;
        if (menu.Items.Count > 0) menu.Items.Add(TabMenuSep(null));
        menu.Items.Add(TabMenuSep(head));
        foreach (var (h, overflow) in list)
        {
            var item = h.TabItem;
            bool on = ReferenceEquals(item, _activeItem);
            var mi = new MenuItem
            {
                Header = TabMenuHeader(TabName(item), on ? "đang xem" : "", on),
                Icon = TabMenuIcon(item, on),
                ToolTip = overflow ? "Chọn để xem, đưa lên đầu thanh tab" : null,
            };
            mi.Click += (_, _) =>
            {
                // The menu may be stale by the time it is clicked. A tab removed since then is
                // ignored.
                if (!_headers.Any(x => ReferenceEquals(x.TabItem, item))) return;
                if (ReferenceEquals(item, _activeItem)) EnsureTabVisible(item);   // đã mở → đưa lên đầu thanh tab
                else Activate(item);
            };
            menu.Items.Add(mi);
        }
    }

    /// <summary>Nút X đóng view trên thanh tiêu đề của ô lưới.</summary>
    private Border MakeTileClose(EditorTabItem item)
    {
        var glyph = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse("M0,0 L8,8 M8,0 L0,8"),
            Stroke = TileCloseFg, StrokeThickness = 1.3,
            Width = 8, Height = 8,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            SnapsToDevicePixels = true,
        };
        var btn = new Border
        {
            Width = 26, Height = 20, Margin = new Thickness(0, 1, 2, 1), CornerRadius = new CornerRadius(3),
            Background = Brushes.Transparent, Cursor = Cursors.Hand, Child = glyph,
            Tag = TileCloseTag, // để click vào nút không kích hoạt ô
            ToolTip = "Đóng " + item.Title,
        };
        btn.MouseEnter += (_, _) => { btn.Background = TileCloseHoverBg; glyph.Stroke = Brushes.White; };
        btn.MouseLeave += (_, _) => { btn.Background = Brushes.Transparent; glyph.Stroke = TileCloseFg; };
        // Đóng được hoãn qua Dispatcher: không sửa cây giao diện khi sự kiện chuột còn đang định tuyến
        btn.MouseLeftButtonDown += (_, e) => e.Handled = true;
        btn.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            // The close is deferred at Background priority, so the grid is not rebuilt while the
            // mouse event is still being routed through it.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // The tab may already be gone by the time this runs, so it is checked again.
                try { if (_headers.Any(h => ReferenceEquals(h.TabItem, item))) CloseTabItem(item); }
                catch (Exception) { }
            }), DispatcherPriority.Background);
        };
        return btn;
    }

    /// <summary>Nguồn click có nằm trong nút đóng của ô lưới không.</summary>
    private static bool IsTileClose(object src)
    {
        // Walks up the visual tree for Visual and Visual3D nodes, and up the logical tree for
        // anything else (such as a Run in text). So a click on any descendant of the close button
        // is found, even one that is not a Visual.
        for (var cur = src as DependencyObject; cur != null; cur = cur is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
             ? VisualTreeHelper.GetParent(cur) : LogicalTreeHelper.GetParent(cur))
            if (cur is FrameworkElement { Tag: string t } && t == TileCloseTag) return true;
        return false;
    }

    /// <summary>Click vào ô lưới → chọn view đó.</summary>
    private void TileCell_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (IsTileClose(e.OriginalSource)) return;
        // Clicking the view that is already selected passes through to its content. Only the first
        // click on a different cell is swallowed to select it.
        if (sender is Border { Tag: EditorTabItem item } && !ReferenceEquals(item, _activeItem))
        {
            e.Handled = true;     // click đầu chỉ để chọn view, không truyền xuống nội dung
            Activate(item);
        }
    }

    /// <summary>Đánh dấu view đang chọn trong lưới: đổi màu viền và thanh tiêu đề, không dựng lại lưới.</summary>
    private void ActivateTiled(EditorTabItem item)
    {
        _activeItem = item;
        foreach (EditorTabHeader h in _headers) h.SetActive(h.TabItem == item);
        EnsureTabVisible(item);
        foreach (var (it, cell) in _tileCells)
        {
            bool on = ReferenceEquals(it, item);
            cell.BorderBrush = on ? TileActive : TileIdle;
            // Thanh tiêu đề là con đầu tiên của DockPanel
            if (cell.Child is DockPanel { Children.Count: > 0 } dp && dp.Children[0] is Border bar)
                bar.Background = on ? TileBarActive : TileBarIdle;
        }
        // Unlike Activate, the grid is not remounted here. Only the selection colors and the
        // header area change.
        TabHeaderArea.Content = (item.Content as IEditorTabHeaderProvider)?.HeaderContent;
        if (_vm != null && item.EditorTab != null) _vm.ActiveTab = item.EditorTab;
        if (ReferenceEquals(item, _viewerTabItem)) _viewerPanel.OnTabActivated();
        ActiveTabChanged?.Invoke(item);
    }

    /// <summary>Nội dung mặc định cho tab văn bản: cột số dòng bên trái, ô soạn thảo bên phải.</summary>
    private static UIElement BuildEditorContent(EditorTab tab)
    {
        var grid = new Grid { Background = new SolidColorBrush(Color.FromRgb(30, 30, 30)) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var gutter = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(30, 30, 30)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(45, 45, 48)),
            BorderThickness = new Thickness(0, 0, 1, 0),
            MinWidth = 44,
            Padding = new Thickness(4, 8, 4, 8),
            Child = new TextBlock
            {
                Foreground = new SolidColorBrush(Color.FromRgb(88, 88, 88)),
                FontFamily = new FontFamily("Consolas"),
                FontSize = 13,
                TextAlignment = TextAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Text = string.Join("\n", Enumerable.Range(1, 200)),
            },
        };
        Grid.SetColumn(gutter, 0);
        grid.Children.Add(gutter);

        var scroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        var editor = new TextBox
        {
            Background = new SolidColorBrush(Color.FromRgb(30, 30, 30)),
            Foreground = new SolidColorBrush(Color.FromRgb(212, 212, 212)),
            BorderThickness = new Thickness(0),
            FontFamily = new FontFamily("Consolas"),
            FontSize = 13.5,
            Padding = new Thickness(8),
            AcceptsReturn = true,
            AcceptsTab = true,
            TextWrapping = TextWrapping.NoWrap,
            CaretBrush = new SolidColorBrush(Color.FromRgb(174, 175, 173)),
            SelectionBrush = new SolidColorBrush(Color.FromArgb(255, 38, 79, 120)),
        };
        // The text is bound two-way to the tab's Content on every keystroke, so the model always
        // holds the current text.
        editor.SetBinding(TextBox.TextProperty, new Binding("Content")
        {
            Source = tab,
            Mode = BindingMode.TwoWay,
            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
        });
        scroll.Content = editor;
        Grid.SetColumn(scroll, 1);
        grid.Children.Add(scroll);
        return grid;
    }
}
