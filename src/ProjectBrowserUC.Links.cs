using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GalvoFen.Browsers;
using GalvoFen.Services;

namespace GalvoFen;

/// <summary>
/// Ctrl (thêm/bớt từng mục) / Shift (chọn liền từ mục neo tới mục bấm) = chọn nhiều hàng trong cây Link (có tô màu hàng), rồi đẩy lựa chọn sang 3D View.
/// </summary>
public partial class ProjectBrowserUC : UserControl
{
    /// <summary>
    /// Kéo đồ đạc trong Browser thả vào 3D View hoặc mặt bằng để đặt: đồng bộ (drag giữ luồng UI của WPF).
    /// Viewer tự chiếu theo tâm nên kéo cái nào là cái đó về đúng chỗ thả.
    /// </summary>
    private async void DragPlace(FamNode n)
    {
        // A broken item is refused before any placement starts, so there is nothing to cancel on
        // this path.
        if (n.Broken) { FamWarn($"\"{n.Name}\" còn lỗi: mở thư viện Anim để sửa trước khi đặt."); return; }
        if (Anim4D.AnimSceneStore.TryGetDb() == null) { FamWarn("Chưa mở dự án nên chưa đặt được. Mở hoặc tạo dự án trước."); return; }
        var lib = FamDragLib(n);
        // Placement starts before the drag so the viewer already holds the item when the drop
        // arrives. It is awaited only after DoDragDrop returns, and a failed start then ends the
        // gesture with its message.
        var pending = GalvoFen.Anim4D.SiteBridge.PlaceAsync(lib, 0, null, null, null); // bắt đầu sắm: viewer sẽ đăng ký con đang giữ + gửi số thanh tiến độ
        var eff = DragDropEffects.None; // kết quả SAU KHI thả (Copy = đã thả đúng chỗ); không thả được thì None
        _dragging = true; // drop vào viewer tự đặt, chớ đụng tới chiếu (viewer đã chiếu rồi)
        try
        {
            FamNote($"Kéo \"{n.Name}\" vào 3D View hoặc mặt bằng rồi thả để đặt. Esc để thôi.");
            // Payload phải do GalvoFen phát (tiền tố galvofen-lib:) — kéo từ ngoài (Explorer, Word) bị bộ lọc chặn
            // Cấp 2 định dạng cùng nghĩa (UnicodeText/Text) để viewer nhận cái nào cũng bắt được.
            var payload = "galvofen-lib:" + System.Text.Json.JsonSerializer.Serialize(new { rel = lib, name = n.Name });
            var dataObj = new DataObject(); dataObj.SetData(DataFormats.UnicodeText, payload); dataObj.SetData(DataFormats.Text, payload);
            // DoDragDrop blocks in its own message loop until the drop or Esc. If it throws, the
            // catch leaves eff at None, so the started placement is cancelled below instead of
            // being left pending.
            eff = DragDrop.DoDragDrop(Tree, dataObj, DragDropEffects.Copy); // drop vào viewer tự đặt; effect Copy = đã thả đúng chỗ
        }
        catch (Exception) { }
        finally { _dragging = false; }
        (bool ok, string msg) started;
        // A faulted start becomes (false, message), so one check below covers both failure kinds.
        try { started = await pending; } catch (Exception ex) { started = (false, ex.Message); }
        if (!started.ok) { FamNote(started.msg ?? "Không bắt đầu đặt được."); return; }
        // KHÔNG THẢ ĐÚNG CHỖ: hết kéo mà effect = None (buông ngoài viewer, Esc huỷ) → hủy sắm
        if (eff == DragDropEffects.None) { await GalvoFen.Anim4D.SiteBridge.CancelAsync(); FamNote("Đã thôi kéo thả (chưa thả vào 3D View hoặc mặt bằng)."); }
    }

    /// <summary>
    /// Kéo 'giả' theo loại: giữ chuột trong cây, thả trong 3D View hoặc mặt bằng = đặt; buông ngoài = thôi; Esc = thôi.
    /// </summary>
    private void BeginRetDrag(FamNode n, string verb)
    {
        _retDrag = n; _retVerb = verb;
        // The handlers are attached before capture is tried, so the failure branch can detach them
        // through the same EndRetDrag.
        Tree.PreviewMouseLeftButtonUp += RetDrag_Up;
        Tree.LostMouseCapture += RetDrag_Lost;
        Tree.PreviewKeyDown += RetDrag_Key;
        Mouse.OverrideCursor = Cursors.Cross;
        // _retDrag is cleared before EndRetDrag so RetDrag_Lost and RetDrag_Up, if they still
        // fire, see no active drag and do nothing.
        if (!Mouse.Capture(Tree, CaptureMode.SubTree)) { _retDrag = null; EndRetDrag(); return; } // mất capture vào tay cái khác (cửa thoại) — huỷ, không treo chế độ kéo
        FamNote($"Thả vào 3D View hoặc mặt bằng để {verb} theo loại \"{n.Name}\". Esc để thôi.");
    }

    private void EndRetDrag()
    {
        Tree.PreviewMouseLeftButtonUp -= RetDrag_Up;
        Tree.LostMouseCapture -= RetDrag_Lost;
        Tree.PreviewKeyDown -= RetDrag_Key;
        Mouse.OverrideCursor = null;
        if (Equals(Mouse.Captured, Tree)) Tree.ReleaseMouseCapture();
    }

    private void RetDrag_Up(object sender, MouseButtonEventArgs e)
    {
        // _retDrag is taken and cleared first: releasing capture in EndRetDrag raises
        // LostMouseCapture, and RetDrag_Lost must then find nothing left to end.
        var n = _retDrag; _retDrag = null;
        e.Handled = true;
        // The target is read before EndRetDrag, while the gesture is still the current one.
        var overViewer = IsViewerAt(CursorScreen());
        EndRetDrag();
        if (n == null) return;
        // Creation is deferred so it runs after this mouse-up has finished, not inside it.
        if (overViewer) { FamLater(() => { FamCreateAsync(n); }); return; }
        // Released outside a viewer: the gesture ends without creating, and the hint is shown
        // again.
        FamNote($"Thả vào 3D View hoặc mặt bằng để {_retVerb} theo loại \"{n.Name}\".");
    }

    private void RetDrag_Lost(object sender, MouseEventArgs e)
    {
        // If the tree still holds capture, the notification is not an end of the gesture.
        if (_retDrag == null || Equals(Mouse.Captured, Tree)) return;
        _retDrag = null; EndRetDrag();
    }

    private void RetDrag_Key(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape || _retDrag == null) return;
        e.Handled = true; _retDrag = null; EndRetDrag();
        FamNote("Đã thôi kéo loại.");
    }

    /// <summary>Where the cursor is right now, in screen pixels. NaN when it cannot be read — the caller then treats it as "not over a viewer".</summary>
    private static Point CursorScreen()
    {
        // If GetCursorPos reports failure or throws, the result falls through to the NaN point.
        try { if (GetCursorPos(out var p)) return new Point(p.X, p.Y); } catch { }
        return new Point(double.NaN, double.NaN);
    }

    /// <summary>
    /// True when the free-drag gesture ends over a drawing surface the user can throw items onto.
    /// That is the 3D viewers and the *live* plan: a plan PAGE (sheet) is a title block, nothing is placed with it, and section views are not acceptable places to furnish either.
    /// </summary>
    private static bool IsViewerAt(Point screen)
    {
        // X alone is checked because CursorScreen always sets both coordinates to NaN together.
        if (!double.IsFinite(screen.X)) return false; // không đọc được vị trí chuột → bỏ gesture, đừng nổ
        try
        {
            // Windows first: the plan surface lives in its own doc window, so its pixels are in none of
            // the main window's visual trees. MainWindow is checked last.
            foreach (System.Windows.Window w in System.Windows.Application.Current.Windows.Cast<System.Windows.Window>().OrderBy(v => v is MainWindow ? 1 : 0).ToList())
            {
                if (!w.IsVisible || w.WindowState == WindowState.Minimized) continue;
                Point pt; try { pt = w.PointFromScreen(screen); } catch { continue; } // cửa vừa đóng — bỏ qua cửa ấy
                // Points outside this window's client area are left for the next window.
                if (pt.X < 0 || pt.Y < 0 || pt.X > w.ActualWidth || pt.Y > w.ActualHeight) continue;
                var hit = w.InputHitTest(pt) as System.Windows.DependencyObject;
                for (var d = hit; d != null; d = ParentOf(d))
                {
                    // A plan tab is the answer as soon as it is found: sheets and section-like
                    // views return false.
                    if (d is GalvoFen.Plan.PlanViewTabUC pu) return !pu.Def.IsSheet && !pu.Def.IsSectionLike;
                    if (d is GalvoFen.Views.IfcViewerPanel) return true;
                    // A hit inside this browser means the button came up on the tree, which is not
                    // a drop target.
                    if (d is ProjectBrowserUC) return false; // gesture rời chính cây — không phải kéo-thả
                }
                // A hit anywhere else in a non-main window stops the search, so windows lying
                // behind it are not considered.
                if (hit != null && w is not MainWindow) return false; // thả trên chính cửa đó (tiêu đề, cây, góp ý) không phải 3D View
            }
            // Fallback: the shared viewer (IfcViewerPanel.Current) lives inside the main window, and an overlapping doc window
            // can make the hit-test above miss it — so it is checked directly by screen coordinates.
            var ifcP = GalvoFen.Views.IfcViewerPanel.Current;
            if (ifcP != null && ifcP.IsVisible && ifcP.ActualWidth > 0)
            {
                // Both corners are converted and compared with Min/Max, so the test holds
                // whichever corner maps to the smaller screen coordinate.
                var tl = ifcP.PointToScreen(new Point(0, 0));
                var br = ifcP.PointToScreen(new Point(ifcP.ActualWidth, ifcP.ActualHeight));
                if (screen.X >= Math.Min(tl.X, br.X) && screen.X <= Math.Max(tl.X, br.X)
                    && screen.Y >= Math.Min(tl.Y, br.Y) && screen.Y <= Math.Max(tl.Y, br.Y))
                    return true;
            }
        }
        catch (Exception) { } // không dò được → không tính là 3D view
        return false;
    }

    /// <summary>Đa chọn và thao tác của cây Link (Model).</summary>
    private BrowserVM Lk => _vm.Link;

    /// <summary>
    /// In the Link tree a plain left-click fires the group's normal selection behaviour (zoom to a level, highlight a whole family, highlight an element).
    /// Any earlier multi-selection ends first — a normal click always means a fresh single selection.
    /// </summary>
    private void LinkSelected(BrowserItem item)
    {
        // Any multi-selection is cleared first so a plain click always leaves exactly one selected
        // row.
        ExitMultiSelection();
        _anchorItem = item; // mục neo đa chọn
        Lk.SelectedItem = item;
        SelectSingleNode(item);
    }

    /// <summary>Bỏ đa chọn và dọn neo.</summary>
    private void LeaveLink()
    {
        ExitMultiSelection();
        _anchorItem = null;
    }

    /// <summary>
    ///  Thực hiện logic chọn theo cấp độ node duy nhất: là chọn Element lẻ, zoom tầng, làm nổi bật cả họ.
    /// </summary>
    private void SelectSingleNode(BrowserItem item)
    {     
        switch (item.Group)
        {
            case Group.Model: // mô hình: tô toàn bộ cấu kiện của nó
                // A model row can yield no ids. Nothing is then sent, and the previous viewer
                // highlight stays.
                var allIds = CollectAllElementIds(item);
                if (allIds.Count > 0)
                {
                    Lk.SetSelectedElements(allIds);
                    MainWindow.Instance?.SetSelectedElementsFromGlobalIds(allIds);
                    MainWindow.Instance?.SendIdsToViewerPublic("highlightIds", allIds);
                }
                break;
            case Group.Level:
                // Chuột phải (_selectingByRightClick) chỉ tô cả tầng, không zoom viewer.
                if (_selectingByRightClick) { HighlightFamily(item); break; }
                ZoomToLevel(item);
                break;
            case Group.Family:
                HighlightFamily(item);
                break;
            case Group.Element:
                // An element row whose Type is not an integer selects nothing.
                if (int.TryParse(item.Type, out int gid))
                    SelectElement(gid);
                break;
        }
    }

    /// <summary>
    /// Double-click is the ZOOM-3D gesture for the Link tree — a single click only highlights.
    /// </summary>
    private void LinkDoubleClick(MouseButtonEventArgs e, BrowserItem item)
    {
        // The double-click is consumed so the tree's own handling does not also act on it.
        e.Handled = true;
        if (Lk.IsMultiSelecting)
        {
            // During a multi-selection, the double-clicked row is ignored and the whole selection
            // is zoomed.
            var ids = CollectMultiSelectionIds(); // double-click trong đa chọn: zoom tới đồ đã chọn
            if (ids.Count > 0) { MainWindow.Instance?.ZoomToGlobalIdsPublic(ids); }
            return;
        }
        switch (item.Group)
        {
            case Group.Model:
                // double-click mô hình = zoom fit CHÍNH MÔ HÌNH đó (viewer gọi «fitCameraToOneModel», chỉ ModelId này); ModelId rỗng thì bỏ qua.
                if (!string.IsNullOrEmpty(item.ModelId)) { MainWindow.Instance?.SendToViewerPublic("fitCameraToOneModel", new { ModelId = item.ModelId }); }
                break;
            case Group.Level:
            case Group.Family:
            case Group.Element:
                var ids = CollectAllElementIds(item); // toàn bộ cấu kiện con
                if (ids.Count > 0) { MainWindow.Instance?.ZoomToGlobalIdsPublic(ids); }
                break;
        }
    }

    /// <summary>
    /// Right-click selects the row under the cursor and lets the ContextMenu open — except on a row that is part of the current multi-selection,
    /// which is kept so the context action applies to all of it.
    /// </summary>
    private void LinkItem_PreviewMouseRightButtonDown(object? sender, MouseButtonEventArgs e)
    {
        if (sender is not TreeViewItem tvi || !IsHitRow(tvi, e)) return;
        // IsInMultiSelection needs more than one member, so a lone multi-selected row is
        // reselected like any other row.
        if (IsInMultiSelection(tvi.DataContext as BrowserItem)) return; // giữ lựa chọn — đa chọn không bị cắt còn 1 mục
        _selectingByRightClick = true;
        // The flag is cleared in finally so a throwing selection handler cannot leave later
        // selections in highlight-only mode.
        try { tvi.IsSelected = true; tvi.Focus(); }
        finally { _selectingByRightClick = false; }
        // The event is left unhandled so the ContextMenu still opens.
        e.Handled = false; // để ContextMenu tự mở
    }

    /// <summary>
    /// Ctrl/Shift multi-select for the Link tree (Ctrl=toggle, Shift=range).
    /// Plain clicks stay single-selected and fire the normal label actions (zoom / highlight);
    /// a plain click on the item that already owns the selection releases the multi-selection.
    /// Ctrl/Shift clicks are marked handled so the default selection does not see them.
    /// </summary>
    private void LinkItem_PreviewMouseLeftButtonDown(object? sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is not TreeViewItem tvi || tvi.DataContext is not BrowserItem item) return;
        // Expander-glyph press: leave it to the framework (don't touch selection/flags/handled).
        var source = e.OriginalSource as System.Windows.DependencyObject;
        // Presses outside the row's own hit area, such as bubbling up from a child row, are
        // ignored.
        if (!IsHitRow(tvi, e)) return;
        if (IsOnExpander(source, tvi)) return;
        var mods = Keyboard.Modifiers;
        bool ctrl = (mods & ModifierKeys.Control) != 0;
        bool shift = (mods & ModifierKeys.Shift) != 0;
        if (!ctrl && !shift)
        {
            if (Lk.IsMultiSelecting && Tree.SelectedItem == item) // ordinary click on the selected row during multi-select = release it & fire the single-selection action
            {
                ExitMultiSelection();
                _anchorItem = item;
                Lk.SelectedItem = item;
                SelectSingleNode(item);
            }
            return;
        }
        e.Handled = true;
        // Only the first click of a Ctrl/Shift double-click acts. The second is swallowed so it
        // cannot toggle the same row back.
        if (e.ClickCount > 1) return;
        if (shift) SelectRange(tvi, item, ctrl);
        else ToggleMultiSelect(tvi, item);
    }

    /// <summary>Ctrl+click: add/remove this item from the multi-selection (anchor follows the click). Not in multi-select yet = the selected row joins as the first member.</summary>
    private void ToggleMultiSelect(TreeViewItem tvi, BrowserItem item)
    {
        if (!Lk.IsMultiSelecting)
        {
            // On the first Ctrl+click, the row that was already selected joins first, so it is not
            // lost from the new multi-selection.
            if (Tree.SelectedItem is BrowserItem cur) Lk.AddToMultiSelection(cur);
        }
        bool select = !item.IsMultiSelected;
        if (select) Lk.AddToMultiSelection(item); else Lk.RemoveFromMultiSelection(item);
        _anchorItem = item;
        _syncingTreeSelection = true;
        try
        {
            if (select) { tvi.IsSelected = true; tvi.Focus(); }
            else if (tvi.IsSelected) tvi.IsSelected = false; // the deselected row yields the tree-selected state
        }
        finally { _syncingTreeSelection = false; }
        // After removing the last member, LastOrDefault returns null and no row stays as
        // SelectedItem.
        Lk.SelectedItem = select ? item : Lk.MultiSelectedItems.LastOrDefault();
        ClearViewSelection();
        ApplyMultiSelection();
    }

    /// <summary>
    /// Shift+click: every row the tree currently SHOWS, from the anchor to this item, becomes selected (Ctrl+Shift = keep the rest). Collapsed branches stay out;
    /// ancestors of the two endpoints are skipped.
    /// </summary>
    private void SelectRange(TreeViewItem tvi, BrowserItem item, bool keep)
    {
        var rows = VisibleLinkRows();
        int clickIdx = rows.FindIndex(p => p.Item == item);
        // A clicked row that is not shown (for example inside a collapsed Link root) does nothing.
        if (clickIdx < 0) return;
        int anchorIdx = _anchorItem == null ? -1 : rows.FindIndex(p => p.Item == _anchorItem);
        // With no anchor, or an anchor that is no longer shown, the range is just the clicked row,
        // and that row becomes the anchor.
        if (anchorIdx < 0) { anchorIdx = clickIdx; _anchorItem = item; } // no visible anchor: this item anchors alone
        var anchor = rows[anchorIdx].Item;
        var parents = new Dictionary<BrowserItem, BrowserItem?>();
        foreach (var (it, par) in rows) parents[it] = par;
        var skip = new HashSet<BrowserItem>(); // ancestors of the anchor/clicked items never join
        // The walk runs up through the parents of shown rows. It stops when skip.Add meets a node
        // already added or when TryGetValue finds no parent and sets x to null.
        void Chain(BrowserItem? start) { for (var x = start; x != null && skip.Add(x); parents.TryGetValue(x, out x)) { } }
        Chain(anchor); Chain(item);
        skip.Remove(anchor); skip.Remove(item); // the two endpoints always join
        if (!keep) Lk.ClearMultiSelection(); // plain Shift+click = fresh range
        // Rows are walked in display order either way. Example: anchor at index 5 and click at
        // index 2 add rows 2 to 5, minus any ancestors of the two ends.
        for (int i = Math.Min(anchorIdx, clickIdx), n = Math.Max(anchorIdx, clickIdx); i <= n; i++)
        {
            if (!skip.Contains(rows[i].Item)) Lk.AddToMultiSelection(rows[i].Item);
        }
        _syncingTreeSelection = true;
        try { tvi.IsSelected = true; tvi.Focus(); } // clicked row = the selected one
        finally { _syncingTreeSelection = false; }
        Lk.SelectedItem = item;
        ClearViewSelection();
        ApplyMultiSelection();
    }

    /// <summary>Clears the leftover selections of the other browser trees.</summary>
    private void ClearViewSelection()
    {
        // _vm can be null here, so it is checked before the other trees' selections are cleared.
        if (_vm == null) return;
        _vm.SelectedItem = null; _vm.SelectedPlan = null; _vm.SelectedPersp = null; _vm.SelectedTable = null;
    }

    /// <summary>All Link-tree rows the tree currently SHOWS, depth-first, with their parents — a collapsed (or hidden) branch contributes nothing.</summary>
    private List<(BrowserItem Item, BrowserItem? Parent)> VisibleLinkRows()
    {
        var rows = new List<(BrowserItem, BrowserItem?)>();
        // A collapsed or hidden Link root yields no rows, which makes SelectRange return without
        // changing the selection.
        if (!NodeLink.IsExpanded || NodeLink.Visibility != Visibility.Visible) return rows;
        void Walk(TreeViewItem node, BrowserItem? par)
        {
            // The root itself is the first row and has a null parent.
            if (node.DataContext is BrowserItem bi) rows.Add((bi, par));
            if (!node.IsExpanded) return;
            foreach (var child in node.Items)
                if (child is TreeViewItem t && t.Visibility == Visibility.Visible) Walk(t, node.DataContext as BrowserItem);
        }
        Walk(NodeLink, null);
        return rows;
    }

    /// <summary>
    /// Sends the given elements, grouped by model, to the viewer's «selectSameType» command with the given mode.
    /// </summary>
    private static Task SelectSameTypeAsync(List<int> ids, string mode)
    {
        var mw = MainWindow.Instance;
        if (mw == null || ids.Count == 0) return Task.CompletedTask;
        var byModel = new Dictionary<string, List<int>>();
        // Ids that cannot be decoded into a model and a local id are dropped without notice.
        foreach (var id in ids) if (PsetsDataService.Instance.TryDecodeGlobalId(id, out var mid, out var local))
        {
            if (!byModel.TryGetValue(mid, out var locals)) byModel[mid] = locals = [];
            locals.Add(local);
        }
        // If no id decodes, nothing is sent to the viewer.
        if (byModel.Count == 0) return Task.CompletedTask;
        return mw.SendToViewerPublic("selectSameType", new { mode, groups = byModel.Select(kv => new { modelId = kv.Key, localIds = kv.Value }).ToArray() });
    }

    /// <summary>
    /// Pushes the Link tree's multi-selection to the viewer (highlight) and reports the count in the status bar.
    /// </summary>
    private void ApplyMultiSelection()
    {
        var ids = CollectMultiSelectionIds();
        Lk.SetSelectedElements(ids);
        var mw = MainWindow.Instance;
        if (mw == null) return;
        mw.SetSelectedElementsFromGlobalIds(ids); // bottom «Element Selected: N» counter
        int itemCount = Lk.MultiSelectedItems.Count;
        // No element ids means the viewer selection is cleared. The message tells a real
        // deselection (no items) apart from items that hold no elements.
        if (ids.Count == 0)
        {
            mw.ClearSelectionPublic();
            Bim3dUndoService.Report(itemCount == 0 ? "Đã bỏ chọn." : "Các mục đang chọn không có cấu kiện nào.");
            return;
        }
        mw.SendIdsToViewerPublic("highlightIds", ids);
        Bim3dUndoService.Report($"Đang chọn {ids.Count:N0} cấu kiện ({itemCount} mục). Ctrl+nhấp: thêm, bớt từng mục; Shift+nhấp: chọn liền 1 dải.");
    }

    /// <summary>Gom globalId từ toàn bộ mục đang chọn (bỏ trùng giữa các mục chồng lấn) theo thứ tự thêm vào.</summary>
    private List<int> CollectMultiSelectionIds()
    {
        var seen = new HashSet<int>(); var all = new List<int>();
        foreach (var item in Lk.MultiSelectedItems)
            foreach (var id in CollectAllElementIds(item))
                if (seen.Add(id)) all.Add(id);
        return all;
    }

    /// <summary>Bỏ đa chọn + xoá thông báo trên status bar.</summary>
    private void ExitMultiSelection()
    {
        // The _vm check comes first because Lk reads _vm.Link.
        if (_vm == null || !Lk.IsMultiSelecting) return;
        Lk.ClearMultiSelection();
        Bim3dUndoService.Report("");
    }

    /// <summary>
    /// It is true only when the item belongs to a selection of more than one row.
    /// </summary>
    private bool IsInMultiSelection(BrowserItem? item) => item != null && item.IsMultiSelected && Lk.MultiSelectedItems.Count > 1;

    /// <summary>True when the press started on the row's expander glyph (a ToggleButton inside the row). The caller hands those to the framework so that glyph still expands and collapses.</summary>
    private static bool IsOnExpander(System.Windows.DependencyObject? source, TreeViewItem tvi)
    {
        // The walk stops at the row itself, so a ToggleButton in an ancestor row is not counted.
        for (var d = source; d != null && d != tvi; d = ParentOf(d))
            if (d is System.Windows.Controls.Primitives.ToggleButton) return true;
        return false;
    }

    /// <summary>
    /// Recursive collection of all element globalIds within the subtree of a node — for highlight & zoom on Level / Family / Model. All returned as a flat list.
    /// <para>A Family that carries its own <c>ElementIds</c> contributes those and is not walked further.</para>
    /// </summary>
    private static List<int> CollectAllElementIds(BrowserItem item)
    {
        var result = new List<int>();
        void Walk(BrowserItem node)
        {
            if (node.Group == Group.Element)
            {
                if (int.TryParse(node.Type, out int gid))
                    result.Add(gid);
                return;
            }
            // A family whose ElementIds is set contributes that list as-is. Its child rows are not
            // walked, and no deduplication is done here.
            if (node.Group == Group.Family && node.ElementIds != null) { result.AddRange(node.ElementIds); return; }
            foreach (var child in node.Browers)
                Walk(child);
        }
        Walk(item);
        return result;
    }

    private void ZoomToLevel(BrowserItem levelItem)
    {
        var ids = CollectAllElementIds(levelItem);
        // A level with no elements changes neither the selection nor the camera.
        if (ids.Count == 0) return;
        Lk.SetSelectedElements(ids);
        var mw = MainWindow.Instance;
        if (mw == null) return;
        mw.SetSelectedElementsFromGlobalIds(ids);
        // The viewer zooms first and then highlights the same ids.
        mw.SendIdsToViewerPublic("zoomToIds", ids);
        mw.SendIdsToViewerPublic("highlightIds", ids);
    }

    private void HighlightFamily(BrowserItem familyItem)
    {
        var ids = CollectAllElementIds(familyItem);
        if (ids.Count == 0) return;
        Lk.SetSelectedElements(ids);
        MainWindow.Instance?.SetSelectedElementsFromGlobalIds(ids);
        MainWindow.Instance?.SendIdsToViewerPublic("highlightIds", ids);
    }

    private void SelectElement(int globalId)
    {
        Lk.SetSelectedElements(new List<int> { globalId });
        MainWindow.Instance?.SetSelectedElementsFromGlobalIds([globalId]);
        MainWindow.Instance?.SendIdsToViewerPublic("highlightIds", [globalId]);
    }

    // Tạo brush màu đã Freeze() để dùng lại cho menu ngữ cảnh.
    private static Brush CreateFrozenBrush(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        // A frozen brush is read-only and can be shared across threads and menus without copying.
        brush.Freeze();
        return brush;
    }

    private void OpenLinkMenu(TreeViewItem? tvi)
    {
        var mw = MainWindow.Instance;
        if (mw == null || _vm == null) return;
        var menu = new ContextMenu();
        if (TryFindResource("BeltarixContextMenu") is Style ms) menu.Style = ms;
        var item = tvi?.DataContext as BrowserItem;
        try
        {
        // Menu theo ngữ cảnh: gốc cây / đa chọn / mô hình / mục khác
        if (item == null)
            BuildLinkRootMenu(menu, mw);
        else if (IsInMultiSelection(item))
            BuildMultiSelectionMenu(menu, mw);
        else if (item.Group == Group.Model)
            BuildModelMenu(menu, mw, item);
        else
            BuildElementMenu(menu, mw, item);
        AddExpandItems(menu, tvi);
        // Separators are trimmed only after every item, including the expand entries, has been
        // added.
        TrimSeparators(menu);
        }
        catch (System.Exception) { menu.Items.Clear(); } // lỗi khi dựng menu — không mở menu, không giết panel
        // A menu can also end up empty without an error, and an empty menu is never opened.
        if (menu.Items.Count == 0) return; // menu trống thì không mở
        menu.PlacementTarget = tvi ?? (UIElement)Tree; menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
        menu.IsOpen = true;
    }

    /// <summary>Menu ngữ cảnh cho 1 mô hình (Link): zoom tới mô hình, ẩn/cô lập trên viewer 3D, reload từ file gốc (thay IFC giữ nguyên vị trí), mở folder chứa file, thông tin mô hình, remove khỏi dự án.</summary>
    private void BuildModelMenu(ContextMenu menu, MainWindow mw, BrowserItem item)
    {
        // A null ModelId becomes an empty string, which turns off every per-model action.
        string modelId = item.ModelId ?? "";
        bool loaded = modelId.Length > 0; // modelId rỗng: các thao tác theo mô hình bị tắt
        string name = item.Name ?? modelId;
        var ids = CollectAllElementIds(item); // CẢ MÔ HÌNH = mọi cấu kiện của nó, gom từ các node con
        // Hidden is counted over the same ids that the hide and show actions use. Example: 100 ids
        // with 30 hidden shows both Hide and "Hiện lại mô hình (30 cấu kiện đang ẩn)".
        int hidden = mw.CountHiddenGlobalIds(ids);
        // The busy state is read once, when the menu opens, and is not checked again when an
        // action is clicked.
        bool busy = mw.IsModelOperationBusy;
        string? src = loaded ? IfcStorageService.GetModelSourcePath(modelId) : null;
        // The file is checked when the menu is built. The reload tooltip and the folder action
        // depend on this result.
        bool srcFound = src != null && System.IO.File.Exists(src);
        AddItem(menu, "Zoom tới mô hình", "GeoZoomFit", () => mw.SendToViewerPublic("fitCameraToOneModel", new { ModelId = modelId }), loaded, null, false, true);
        AddSeparator(menu);
        if (hidden < ids.Count) AddItem(menu, "Ẩn mô hình", "GeoHide", () => mw.HideGlobalIdsPublic(ids, "Ẩn mô hình " + name), enabled: true);
        if (hidden > 0) AddItem(menu, hidden < ids.Count ? $"Hiện lại mô hình ({hidden:N0} cấu kiện đang ẩn)" : "Hiện lại mô hình", "GeoUnhide", () => mw.ShowGlobalIdsPublic(ids, "Hiện lại mô hình " + name), enabled: true);
        // "Show only this model" needs at least one other model in the tree.
        AddItem(menu, "Chỉ hiện mô hình này", "GeoView", () => mw.HideAllExceptPublic(ids, "Chỉ hiện mô hình " + name, false), enabled: ids.Count > 0 && Lk.BrowserItems.Count > 1, tooltip: "Ẩn tất cả các mô hình khác (Ctrl+Z để hoàn tác)");
        AddItem(menu, "Cô lập mô hình", "GeoFilter", () => mw.IsolateGlobalIdsPublic(ids, true), enabled: ids.Count > 0, tooltip: "Làm mờ các mô hình khác, tô nổi mô hình này");
        AddItem(menu, "Hiện tất cả, đặt lại màu", "GeoReset", () => mw.ShowAllAndResetColorsPublic(), enabled: true);
        AddSeparator(menu);
        // Reload stays enabled without a known source path. The tooltip says the user will then be
        // asked for a file.
        AddItem(menu, "Reload mô hình", "GeoRefresh", () => mw.ReloadModelAsync(modelId, false), loaded && !busy,
            src == null ? "Chưa lưu đường dẫn file gốc (mô hình thêm từ phiên bản cũ), sẽ hỏi chọn file"
            : srcFound ? "Nạp lại từ file gốc:\n" + src + "\n(tự chuyển đổi lại nếu file IFC đã thay đổi)"
            : "Không tìm thấy file gốc:\n" + src + "\nSẽ hỏi chọn file");
        AddItem(menu, "Reload từ file IFC khác...", "GeoChange", () => mw.ReloadModelAsync(modelId, true), loaded && !busy,
            "Thay mô hình này bằng file khác (vd bản xuất tuần sau đã đổi tên), mô hình giữ nguyên vị trí trong dự án");
        AddItem(menu, "Mở thư mục chứa file gốc", "GeoFolder", () => { OpenContainingFolder(src); return Task.CompletedTask; }, srcFound, src ?? "Chưa lưu đường dẫn file gốc");
        AddItem(menu, "Thông tin mô hình...", "GeoInfo", () => { ShowModelInfo(item, ids.Count, hidden); return Task.CompletedTask; }, enabled: true);
        AddSeparator(menu);
        AddItem(menu, "Sao chép tên mô hình", "GeoCopy", () => { CopyText(name); return Task.CompletedTask; }, enabled: true, tooltip: "Mô hình lấy tên theo file IFC (như Revit Links) nên không đổi tên ở đây");
        AddSeparator(menu);
        AddItem(menu, "Remove mô hình khỏi dự án", "GeoDelete", () => mw.RemoveModelAsync(modelId), loaded && !busy, danger: true);
    }
}
