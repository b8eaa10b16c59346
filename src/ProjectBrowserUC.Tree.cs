using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalvoFen.Anim4D;
using GalvoFen.Browsers;
using GalvoFen.Plan;
using GalvoFen.Schedules;
using GalvoFen.ViewModels;
using BrowserItem = GalvoFen.Browsers.BrowserItem;

namespace GalvoFen;

public partial class ProjectBrowserUC : UserControl
{
    public void SetViewModel(ProjectBrowserVM vm, bool wireDialogEvents = true)
    {
        // The old VM's handlers are removed before _vm is replaced, so a control that is handed a
        // new VM is not left subscribed to the old one.
        if (_vm != null && _wiredDialog) { _vm.NewScheduleRequested -= ShowNewScheduleDialog; _wiredDialog = false; }
        if (_vm != null && _hookedFilter) { _vm.FilterApplied -= OnFilterApplied; _hookedFilter = false; }
        if (_vm != null && _hookedOrg)    { _vm.OrgChanged   -= OnOrgChanged;    _hookedOrg = false; }
        _vm = vm;
        // trỏ bộ lọc dòng con của Link vào VM
        if (Resources["LinkKids"] is LinkKidsConverter lk) lk.Accept = vm.AcceptLinkChild;
        DataContext = vm;
        if (wireDialogEvents) { vm.NewScheduleRequested += ShowNewScheduleDialog; _wiredDialog = true; }
        // When the control is not loaded yet, filter hooks wait for OnLoaded, which calls
        // HookFilter.
        if (IsLoaded) HookFilter();
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // Chưa có VM nào được trao → dùng VM bảng thống kê chung của MainVM.
        if (_vm == null && MainVM.Instance != null)
            SetViewModel(MainVM.Instance.qtoVM, wireDialogEvents: false);
        // Watcher start-up errors are swallowed so the browser still loads.
        try { PlanViewService.EnsureWatching(); } catch { }
        try { PerspectiveService.EnsureWatching(); } catch { }
        if (_vm == null) return;
        _vm.EnsureHooked();
        HookFilter();
    }

    /// <summary>Gỡ sự kiện VM khỏi UI đang rời.</summary>
    private void OnUnloaded(object? sender, RoutedEventArgs e)
    {
        if (_vm != null && _hookedFilter) { _vm.FilterApplied -= OnFilterApplied; _hookedFilter = false; }
        if (_vm != null && _hookedOrg)    { _vm.OrgChanged   -= OnOrgChanged;    _hookedOrg = false; }
    }

    private void HookFilter()
    {
        if (_vm == null) return;
        if (!_hookedFilter) { _vm.FilterApplied += OnFilterApplied; _hookedFilter = true; }
        if (!_hookedOrg) { _vm.OrgChanged += OnOrgChanged; _hookedOrg = true; }
        // Text is assigned only when it differs, so TextChanged is not raised again for the same
        // value.
        if (TxtFilter.Text != _vm.FilterText) TxtFilter.Text = _vm.FilterText;
        // Running the filter once at hook time makes node visibility match the VM's current filter
        // state right away.
        OnFilterApplied();
    }

    /// <summary>Các nút gốc (kèm ô lọc) và nhóm bản ghi dưới nó.</summary>
    private IEnumerable<(TreeViewItem node, string[] roots, ICollectionView local)> FilterRoots()
    {
        yield return (NodePersp,
            new[] { "📷 Phối cảnh" }, _vm!.PerspView);
        yield return (NodeSitePlans,
            new[] { "◰ Mặt bằng tổng" }, _vm.SitePlanView);
        yield return (NodePlans,
            new[] { "🗺 Mặt bằng kết cấu" }, _vm.StrPlanView);
        yield return (NodeArchPlans,
            new[] { "🏛 Mặt bằng kiến trúc" }, _vm.ArchPlanView);
        yield return (NodeCeilPlans,
            new[] { "💡 Mặt bằng trần" }, _vm.CeilPlanView);
        yield return (NodeSections, new[] { "✂ Mặt cắt" }, _vm.SectionView);
        yield return (NodeElevations, new[] { "⌂ Mặt đứng" }, _vm.ElevationView);
        yield return (NodeCallouts, new[] { "🔎 Chi tiết (Callout)" }, _vm.CalloutView);
        yield return (NodeDocViews, new[] { "🗂 View triển khai bản vẽ" }, _vm.DocView);
        yield return (NodeLegends, new[] { "🗒 Chú thích" }, _vm.LegendView);
        // Các tập bảng nằm dưới nút cha "Bảng thống kê": khớp nhãn tập hoặc nhãn cha.
        yield return (NodeSiteTables,
            new[] { "🏗 Mặt bằng thi công", "📊 Bảng thống kê" }, _vm.SiteTableView);
        yield return (NodeShoreTables,
            new[] { "🧱 Hệ chống Shoring Kingpost", "📊 Bảng thống kê" }, _vm.ShoreTableView);
        yield return (NodeDigTables,
            new[] { "⛏ Biện pháp đào đất", "📊 Bảng thống kê" }, _vm.DigTableView);
        yield return (NodeIfcQty,
            new[] { "📈 Bảng khối lượng tự tạo (QTO)", "📊 Bảng thống kê" }, _vm.QtoView);
        yield return (NodeSheets, new[] { "📐 Bản vẽ" }, _vm.SheetView);
        yield return (NodeFamily, new[] { "🧩 Family" }, _vm.FamilyView);
        yield return (NodeLink, new[] { "🔗 Link" }, _vm.LinkView);
    }

    /// <summary>Tất cả nút GỐC của cây (kể cả nút cha "Bảng thống kê").</summary>
    private IEnumerable<TreeViewItem> AllRootNodes() =>
        FilterRoots().Select(r => r.node).Append(NodeQuantities);

    /// <summary>Có ô lọc → CHỈ hiện nhóm chứa kết quả;
    /// bỏ lọc → hiện lại hết + trả về trạng thái mở rộng ban đầu.</summary>
    private void OnFilterApplied()
    {
        if (_vm == null) return;
        try
        {
            if (Resources["LinkKids"] is LinkKidsConverter lk) lk.RefreshAll();
            bool filtering = _vm.FilterActive;
            // The expansion snapshot is taken only on the switch from not filtering to filtering,
            // so the state from before the search is what gets restored, not a state the filter
            // forced open.
            if (filtering && !_wasFiltering)
            {
                // vừa bắt đầu lọc: chụp trạng thái mở rộng của các nút gốc
                _rootExpandSnap.Clear();
                foreach (var r in AllRootNodes()) _rootExpandSnap[r] = r.IsExpanded;
            }
            if (filtering)
            {
                foreach (var (node, roots, local) in FilterRoots())
                {
                    // A root shows when its own label matches, or one of its group labels matches,
                    // or its filtered collection still has rows; a node disabled by NodeAllowed
                    // stays hidden even when it matches.
                    bool hit = (roots.Any(r => _vm.RootHit(r)) || !local.IsEmpty) && NodeAllowed(node);
                    node.Visibility = hit ? Visibility.Visible : Visibility.Collapsed;
                    if (hit) node.IsExpanded = true;
                }
                // Bảng thống kê (cha): hiện khi nhãn khớp HOẶC một TẬP con có kết quả
                bool qHit = _vm.RootHit("📊 Bảng thống kê")
                    || new[] { NodeSiteTables, NodeShoreTables, NodeDigTables, NodeIfcQty }
                        .Any(n => n.Visibility == Visibility.Visible);
                NodeQuantities.Visibility = qHit ? Visibility.Visible : Visibility.Collapsed;
                if (qHit) NodeQuantities.IsExpanded = true;
            }
            else if (_wasFiltering)
            {
                foreach (var r in AllRootNodes())
                {
                    r.Visibility = NodeAllowed(r) ? Visibility.Visible : Visibility.Collapsed;
                    // Nodes missing from the snapshot keep their current expansion.
                    if (_rootExpandSnap.TryGetValue(r, out bool was)) r.IsExpanded = was;
                }
                _rootExpandSnap.Clear();
            }
            _wasFiltering = filtering;
            ApplyOrgVisibility();
            BtnClearFilter.Visibility = TxtFilter.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception) { }
    }

    /// <summary>Tập bảng bị tắt trong cài đặt thì nút của tập đó bị ẩn;
    /// nút View triển khai bản vẽ chỉ hiện khi có ít nhất một view.</summary>
    private bool NodeAllowed(TreeViewItem node)
    {
        if (_vm == null) return true;
        if (node == NodeSiteTables)  return TableSets.IsOn("site");
        if (node == NodeShoreTables) return TableSets.IsOn("shore");
        if (node == NodeDigTables)   return TableSets.IsOn("dig");
        if (node == NodeDocViews)    return _vm.DocViewCount > 0;
        return true;
    }

    /// <summary>Ẩn/hiện các nút tập bảng và nút View triển khai theo <see cref="NodeAllowed"/>.</summary>
    private void ApplyOrgVisibility()
    {
        // While a filter is active, visibility belongs to OnFilterApplied; changing it here would
        // undo the filter's choice of nodes.
        if (_vm == null || _vm.FilterActive) return;   // đang lọc → không động vào
        foreach (var n in new[] { NodeSiteTables, NodeShoreTables, NodeDigTables, NodeDocViews })
        {
            var want = NodeAllowed(n) ? Visibility.Visible : Visibility.Collapsed;
            if (n.Visibility != want) n.Visibility = want;
        }
    }

    /// <summary>Cấu trúc cây đổi → cập nhật ẩn/hiện các nút tập bảng;
    /// nếu đang chờ nhảy tới một phần tử thì nhảy tới sau khi cây dựng lại.</summary>
    private void OnOrgChanged()
    {
        if (_vm == null) return;
        try
        {
            ApplyOrgVisibility();
            // The reveal is deferred to ContextIdle so it runs after the tree has rebuilt its
            // items from the new structure.
            if (_revealKey != null || _revealNode != null)
                Dispatcher.BeginInvoke(new Action(RevealPending), System.Windows.Threading.DispatcherPriority.ContextIdle);
        }
        catch (Exception) { }
    }

    private void ClearFilter()
    {
        TxtFilter.Text = "";
        if (_vm != null) _vm.FilterText = "";
    }

    private void TxtFilter_TextChanged(object sender, TextChangedEventArgs e)
        => BtnClearFilter.Visibility = TxtFilter.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Esc: 1 = xoá lọc giữ focus; 2 = về cây. Enter/↓: 3 = xuống nút đầu.</summary>
    private void TxtFilter_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            if (TxtFilter.Text.Length > 0) ClearFilter();   // kiểu 1
            else Tree.Focus();                              // kiểu 2
            return;
        }
        if (e.Key is Key.Down or Key.Enter)
        {
            e.Handled = true;
            // Down/Enter push the typed text to the VM right away, so the filter is applied before
            // focus moves.
            if (_vm != null) _vm.FilterText = TxtFilter.Text;
            FocusFirstVisible();                            // kiểu 3
        }
    }

    private void BtnClearFilter_Click(object sender, RoutedEventArgs e)
    {
        ClearFilter();
        TxtFilter.Focus();
    }

    /// <summary>Kiểu 3: về nút con đang chọn, không thì nút gốc hiển thị đầu tiên.</summary>
    private void FocusFirstVisible()
    {
        // If a row is already selected, focusing the tree keeps that selection instead of jumping
        // to a root.
        if (Tree.SelectedItem != null) { Tree.Focus(); return; }
        foreach (var r in AllRootNodes())
            if (r.Visibility == Visibility.Visible) { r.Focus(); return; }
        Tree.Focus();
    }

    // ---------------------------------------------------------------- chọn dòng

    private void TreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // Setting the selection from the VM raises this event again; without this guard the two
        // would update each other in a loop.
        if (_syncingTreeSelection) return;       // đang đồng bộ từ VM → không lặp vòng
        if (_vm == null) return;
        var o = e.NewValue;
        // Every Selected* property is assigned on each change, so the ones whose type does not
        // match the new item are set to null.
        _vm.SelectedItem  = o as QuantityScheduleDefinition;
        _vm.SelectedPlan  = o as PlanViewDef;
        _vm.SelectedPersp = o as PerspectiveDef;
        _vm.SelectedTable = o as SiteTableInfo;
        if (o is BrowserItem li) LinkSelected(li);
        else LeaveLink();
    }

    private void Tree_KeyDown(object sender, KeyEventArgs e)
    {
        // Keys pressed with any modifier are left to other handlers.
        if (Keyboard.Modifiers != ModifierKeys.None) return;
        var o = Tree.SelectedItem;
        if (o is BrowserItem) return;
        if (o is FamNode fn)
        {
            if (FamilyKeyDown(e.Key, fn)) e.Handled = true;
            return;
        }
        if (o is QuantityScheduleDefinition qs)
        {
            if (QtoKeyDown(e.Key, qs)) e.Handled = true;
            return;
        }
        ViewsKeyDown(sender, e);
    }

    private void TreeView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        var tvi = FindItem(e.OriginalSource as DependencyObject);
        if (tvi == null) return;
        if (tvi.DataContext is BrowserItem bi) { LinkDoubleClick(e, bi); return; }
        if (tvi.DataContext is FamNode fn) { FamilyDoubleClick(e, fn); return; }
        ViewsDoubleClick(e, tvi);
    }

    // ---------------------------------------------------------------- chuột phải trên cây

    /// <summary>Chuột phải: dòng Family hoặc nút Family → menu Family;
    /// ô trống, dòng Link hoặc nút Link → menu Link; còn lại → menu các View.</summary>
    private void TreeView_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        var tvi = FindItem(e.OriginalSource as DependencyObject);
        _ctxTvi = tvi;
        if (tvi != null && (tvi.DataContext is FamNode || tvi == NodeFamily))
        { e.Handled = true; OpenFamilyMenu(tvi); return; }
        if (tvi == null || tvi.DataContext is BrowserItem || tvi == NodeLink)
        { e.Handled = true; OpenLinkMenu(tvi); return; }
        ViewsContextMenuOpening(e);
    }

    // ---------------------------------------------------------------- kéo-thả

    private void Tree_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _dragItem = null;
        // A second click is left to the double-click handler, so it never starts a drag.
        if (e.ClickCount > 1) return;                       // để double-click xử lý
                                                            // click vào mũi tên mở rộng/thu gọn nhánh → không kéo
        for (var down = e.OriginalSource as DependencyObject; down != null && !(down is TreeViewItem); down = ParentOf(down))
            if (down is System.Windows.Controls.Primitives.ToggleButton) return;

        var tvi = FindItem(e.OriginalSource as DependencyObject);
        if (tvi == null || IsRootNode(tvi)) return;

        // Sheets are excluded; DragText also returns null for them.
        if (tvi.DataContext is PlanViewDef pv && !pv.IsSheet) _dragItem = pv;   // mặt bằng (không phải bản vẽ)
        else if (tvi.DataContext is PerspectiveDef dp) _dragItem = dp;          // phối cảnh
        else if (tvi.DataContext is SiteTableInfo st) _dragItem = st;           // Mặt bằng thi công/Hệ chống Shoring Kingpost — dòng con
        else if (tvi.DataContext is QuantityScheduleDefinition qs) _dragItem = qs;   // bảng thống kê
        else if (tvi.DataContext is FamNode fn && FamilyDraggable(fn)) _dragItem = fn;   // Family

        if (_dragItem != null)
            _dragStart = e.GetPosition(Tree);
    }

    private void Tree_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (_dragging || _dragItem == null) return;
        if (e.LeftButton != MouseButtonState.Pressed) { _dragItem = null; return; }
        var pos = e.GetPosition(Tree);
        // Dragging starts only after the pointer moves twice the system minimum drag distance on
        // either axis, so small jitter during a click does not start a drag.
        if (Math.Abs(pos.X - _dragStart.X) < SystemParameters.MinimumHorizontalDragDistance * 2 &&
            Math.Abs(pos.Y - _dragStart.Y) < SystemParameters.MinimumVerticalDragDistance * 2) return;

        // The pending item is cleared before the drag begins, so later mouse moves in the same
        // press cannot start a second drag.
        var it = _dragItem; _dragItem = null;
        if (it is FamNode fn) { FamilyDragStart(fn); return; }
        string? text = DragText(it);
        if (string.IsNullOrEmpty(text)) return;
        // DoDragDrop blocks until the drop ends; the _dragging flag keeps mouse-move events raised
        // during that time from re-entering.
        _dragging = true;
        try
        {
            var data = new DataObject();
            data.SetData(DataFormats.UnicodeText, text);
            data.SetData(DataFormats.Text, text);
            DragDrop.DoDragDrop(Tree, data, DragDropEffects.Copy);
        }
        catch (Exception) { } finally { _dragging = false; }
    }

    /// <summary>3 loại kéo-thả mang JSON theo tiền tố: galvofen-tab &lt;kind,name&gt; (bảng) /
    /// galvofen-plan &lt;key,name&gt; (mặt bằng) / galvofen-view (phối cảnh).</summary>
    private static string? DragText(object? item)
    {
        if (item is SiteTableInfo st)
        {
            var tab = new System.Text.Json.Nodes.JsonObject { ["kind"] = st.Id, ["name"] = st.Name };
            return "galvofen-tab:" + tab.ToJsonString();
        }
        else if (item is QuantityScheduleDefinition qs)
        {
            var key = SheetScheduleBridge.DragKind(qs);
            var tab = new System.Text.Json.Nodes.JsonObject { ["kind"] = key, ["name"] = qs.Name };
            return "galvofen-tab:" + tab.ToJsonString();
        }
        else if (item is PlanViewDef pv)
        {
            if (pv.IsSheet) return null;
            var node = new System.Text.Json.Nodes.JsonObject
            {
                ["key"] = pv.Key,
                ["name"] = pv.Name
            };
            return "galvofen-plan:" + node.ToJsonString();
        }
        else if (item is PerspectiveDef pd)
        {
            System.Text.Json.Nodes.JsonObject? view = null;
            // A camera string that is empty or not valid JSON counts as no camera; parse errors
            // are swallowed.
            try { view = string.IsNullOrWhiteSpace(pd.Camera) ? null :
                          System.Text.Json.Nodes.JsonNode.Parse(pd.Camera) as System.Text.Json.Nodes.JsonObject; } catch { view = null; }
            // The main view, or a camera with no "px" field, sends a "now" payload. Example: the
            // main view becomes {"now":true,"name":"3D VIEW","sec":""}, with the name upper-cased.
            if (pd.IsMain || view == null || view["px"] == null)
                return "galvofen-view:" + new System.Text.Json.Nodes.JsonObject
                    {
                        ["now"] = true, ["name"] = (pd.IsMain ? "3D VIEW" : pd.Name).ToUpperInvariant(), ["sec"] = pd.Section ?? ""
                    }.ToJsonString();
            System.Text.Json.Nodes.JsonObject node = new()
            {
                ["id"] = pd.Key, ["name"] = pd.Name, ["view"] = view,
                ["env"] = pd.Env ?? "",
                ["persp"] = pd.Id, ["sec"] = pd.Section ?? "",
                ["crop"] = pd.Crop ?? "", ["lock"] = pd.Locked
            };
            // A saved camera is sent inside a one-element "views" array.
            return "galvofen-view:" + new System.Text.Json.Nodes.JsonObject { ["views"] = new System.Text.Json.Nodes.JsonArray(node) }.ToJsonString();
        }
        return null;
    }

    // ---------------------------------------------------------------- tiện ích cây

    private static DependencyObject? ParentOf(DependencyObject d)
        => d is System.Windows.Media.Visual || d is System.Windows.Media.Media3D.Visual3D
            ? System.Windows.Media.VisualTreeHelper.GetParent(d)
            : System.Windows.LogicalTreeHelper.GetParent(d);

    /// <summary>Từ bất kỳ nút phần tử → TreeViewItem chứa nó (leo cây trực quan).</summary>
    private static TreeViewItem? FindItem(DependencyObject? d)
    {
        while (d != null && !(d is TreeViewItem)) d = ParentOf(d);
        return d as TreeViewItem;
    }

    /// <summary>Sự kiện có rơi đúng vào dòng <paramref name="tvi"/> (hoặc không vào dòng nào) hay không.</summary>
    private static bool IsHitRow(TreeViewItem tvi, System.Windows.RoutedEventArgs e)
    {
        var row = FindItem(e.OriginalSource as DependencyObject);
        // A null row also counts as a hit, so events on empty tree space apply to any row.
        return row == null || row == tvi;
    }

    /// <summary>Các cây đang còn sống và đang hiển thị.</summary>
    private static List<ProjectBrowserUC> LiveShown()
    {
        var list = new List<ProjectBrowserUC>();
        // A snapshot of _live is enumerated, and entries whose control has been collected or
        // unloaded are skipped.
        foreach (var w in _live.ToList())
            if (w.TryGetTarget(out var uc) && uc.IsLoaded) list.Add(uc);
        return list;
    }
}
