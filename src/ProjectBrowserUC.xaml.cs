/*
 * Expands and collapses the project browser tree, and handles the Family branch's keys,
 * double-clicks and right-click menus. Buttons, menu items and keys all call SetAllExpanded, which
 * picks a scope. ExpandBranch then routes each node by kind: Link data goes through LinkBranch on
 * BrowserItem.IsExpanded, Family data sets FamNode.IsExpanded over a subtree, and other nodes set
 * TreeViewItem.IsExpanded recursively through their containers. Family commands are deferred
 * through FamLater, and warnings from them are shown by FamWarn. Commands for .evnovik libraries
 * go through EvnovikRun, which reports their errors with FamNote and queues a family reload.
 */
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Brush = System.Windows.Media.Brush;
using Button = System.Windows.Controls.Button;
using Window = System.Windows.Window;
using GalvoFen.Browsers;
using GalvoFen.Types;


namespace GalvoFen
{
    public partial class ProjectBrowserUC : UserControl
    {
        /// <summary>
        /// A null scope makes SetAllExpanded walk every root node.
        /// </summary>
        private void BtnExpandAll_Click(object sender, RoutedEventArgs e)
            => SetAllExpanded(true, null);
        private void BtnCollapseAll_Click(object sender, RoutedEventArgs e)
            => SetAllExpanded(false, null);

        private void ExpandAll_Click(object sender, RoutedEventArgs e)
            => SetAllExpanded(true, null);
        private void CollapseAll_Click(object sender, RoutedEventArgs e)
            => SetAllExpanded(false, null);
        /// <summary>
        /// If ScopeItem finds no node, this behaves like Expand All, because a null scope means the
        /// whole tree.
        /// </summary>
        private void ExpandSel_Click(object sender, RoutedEventArgs e)
            => SetAllExpanded(true, ScopeItem());
        private void CollapseSel_Click(object sender, RoutedEventArgs e)
            => SetAllExpanded(false, ScopeItem());

        // Nhánh làm phạm vi: mục chuột phải bấm (_ctxTvi), thiếu thì node đang chọn trên cây,
        // rồi tới node chứa phần tử đang có tiêu điểm. Không có thì trả null = cả cây.
        private TreeViewItem ScopeItem() => _ctxTvi ?? Tree.SelectedItem as TreeViewItem
                                         ?? (Keyboard.FocusedElement is DependencyObject f ? FindItem(f) : null);

        // Một node trong cây có con hay không: Link lấy BrowserItem.Browers,
        // Family lấy Kids, còn lại thì HasItems.
        private bool HasChildNodes(TreeViewItem tvi)
        {
            // The Link root is excluded even though its DataContext may be a BrowserItem, so it is
            // judged by its own HasItems.
            if (tvi.DataContext is BrowserItem bi && !ReferenceEquals(tvi, NodeLink))
                return bi.Browers.Count > 0;
            if (tvi.DataContext is FamNode fam) return fam.Kids.Count > 0;
            return tvi.HasItems;
        }

        // scope = null: mọi nhánh gốc (Mở/Thu tất cả); != null: chính nó + mọi con (Mở/Thu nhánh này)
        private void SetAllExpanded(bool expand, TreeViewItem scope)
        {
            // ExpandBranch reads _vm.Link and _vm.FamilyRoots, so nothing is done without a view
            // model.
            if (_vm == null) return;
            // Exceptions from container generation or layout are swallowed, so a failed walk can
            // leave the tree partly expanded but never throws into the input handler.
            try
            {
                if (scope == null)
                {
                    // ToList snapshots the roots so that changes to Tree.Items during the walk do
                    // not break the enumeration.
                    foreach (TreeViewItem root in Tree.Items.OfType<TreeViewItem>().ToList())
                        ExpandBranch(root, expand, false);
                    return;
                }

                // With scoped true, expanding a Link node from its own menu also opens that node
                // when it is at the Family or Element level.
                ExpandBranch(scope, expand, true);
                // The branch is only scrolled into view when expanding.
                if (expand) scope.BringIntoView();
            }
            catch (Exception)
            {
            }
        }

        // scoped = mở từ một nhánh được chọn (Mở nhánh này): nhánh Link mở cả cấp Family/Element.
        private void ExpandBranch(TreeViewItem tvi, bool expand, bool scoped)
        {
            // Collapse still walks hidden nodes, so they are not left open out of sight.
            if (expand && tvi.Visibility != Visibility.Visible) return; // node không hiện: không mở

            // The Link root passes scoped false to its items whatever the caller's scope, so
            // expanding the root never opens the Family or Element levels.
            if (tvi == NodeLink)
            {
                foreach (BrowserItem bi in _vm.Link.BrowserItems)
                    LinkBranch(bi, expand, false);
                tvi.IsExpanded = expand;
            }
            else if (tvi.DataContext is BrowserItem src)
            {
                // The scoped flag applies only to src itself, because LinkBranch passes false to
                // its children. For example, expanding a parent from its menu opens the parent,
                // but its Element-level children stay closed.
                LinkBranch(src, expand, scoped);
            }
            else if (tvi == NodeFamily)
            {
                // The walk covers every FamNode under FamilyRoots and writes only the values that
                // differ.
                foreach (FamNode fam in FamilyTree.All(_vm.FamilyRoots))
                    if (fam.IsExpanded != expand) fam.IsExpanded = expand;
                tvi.IsExpanded = expand;
            }
            else if (tvi.DataContext is FamNode fn)
            {
                // The walk starts at fn itself, so the node and all its descendants get the same
                // state.
                foreach (FamNode fam in FamilyTree.All(new[] { fn }))
                    if (fam.IsExpanded != expand) fam.IsExpanded = expand;
            }
            else
            {
                if (tvi.IsExpanded != expand) tvi.IsExpanded = expand;
                if (!tvi.HasItems) return; // node lá: không có con, không đệ quy
                // Collapsing skips UpdateLayout, so children whose containers were never generated
                // give null below and are skipped.
                if (expand) tvi.UpdateLayout();   // tạo container cho các con trước khi duyệt
                foreach (object item in tvi.Items.Cast<object>().ToList())
                {
                    // Items can be TreeViewItems themselves or data items that need their
                    // generated container.
                    TreeViewItem ci = item as TreeViewItem ?? tvi.ItemContainerGenerator.ContainerFromItem(item) as TreeViewItem;
                    if (ci != null) ExpandBranch(ci, expand, scoped);
                }
            }
        }

        private static void LinkSet(BrowserItem b, bool v) { if (b.IsExpanded != v) b.IsExpanded = v; }

        // Nhánh Link: cấp Family/Element chỉ mở khi mở theo nhánh được chọn, còn thu thì luôn thu.
        private void LinkBranch(BrowserItem b, bool expand, bool scoped)
        {
            // Family and Element levels end the recursion, so their own children are never visited
            // here.
            if (b.Group == Browsers.Group.Family || b.Group == Browsers.Group.Element)
            {
                // Collapse always applies at these levels; expand applies only when scoped.
                if (scoped || !expand) LinkSet(b, expand);
                return;
            }
            LinkSet(b, expand);
            foreach (BrowserItem c in b.Browers)
                LinkBranch(c, expand, false);
        }

        private void Tree_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Marking Handled in the preview stops the TreeView's own key handling for these keys.
            if (ExpandKeyDown(e)) e.Handled = true;
        }

        // Phím * (bàn phím số): mở nhánh đang đứng; Ctrl + dấu cộng / dấu trừ: mở / thu tất cả
        private bool ExpandKeyDown(KeyEventArgs e)
        {
            if (_vm == null) return false;
            ModifierKeys mods = Keyboard.Modifiers;
            // The modifier checks are exact equality: Ctrl+Shift+Add matches none of these cases
            // and returns false.
            if (mods == ModifierKeys.None && e.Key == Key.Multiply)
            {
                // The node is found from the element that received the key, not from the tree's
                // selection.
                TreeViewItem tvi = FindItem(e.OriginalSource as DependencyObject);
                // On a leaf the key is left unhandled, so default processing continues.
                if (tvi == null || !HasChildNodes(tvi)) return false;
                SetAllExpanded(true, tvi);
                return true;
            }
            if (mods == ModifierKeys.Control && e.Key == Key.Add)
            {
                SetAllExpanded(true, null);
                return true;
            }
            if (mods == ModifierKeys.Control && e.Key == Key.Subtract)
            {
                SetAllExpanded(false, null);
                return true;
            }
            return false;
        }

        private void AddExpandItems(ContextMenu menu, TreeViewItem tvi)
        {
            // Expand items always come after a separator at the end of the menu; the branch-only
            // pair is added only when HasChildNodes is true.
            AddSeparator(menu);
            if (tvi != null && HasChildNodes(tvi))
            {
                AddItem(menu, "Mở nhánh này (Expand)", null, Run(() => SetAllExpanded(true, tvi)), true,
                    "Mở nhánh này và mọi nhánh con (phím * bàn phím số). Nhánh Link mở tới cấp tầng, loại cấu kiện.", false, false);
                AddItem(menu, "Thu nhánh này (Collapse)", "GeoMinus", Run(() => SetAllExpanded(false, tvi)), true, null, false, false);
            }
            AddItem(menu, "Mở tất cả (Expand All)", null, Run(() => SetAllExpanded(true, null)), true,
                "Mở mọi nhánh của Browser (Ctrl + dấu cộng bàn phím số). Nhánh Link chỉ mở tới cấp tầng, loại cấu kiện.", false, false);
            AddItem(menu, "Thu gọn tất cả (Collapse All)", "GeoMinus", Run(() => SetAllExpanded(false, null)), true,
                "Thu mọi nhánh của Browser về tên nhánh (Ctrl + dấu trừ bàn phím số).", false, false);
        }

        #region Family tree events

        /// <summary>
        /// Falls back to the application's main window when this control is not hosted in a window.
        /// </summary>
        private Window FamOwner => Window.GetWindow(this) ?? Application.Current?.MainWindow;

        // Chạy lệnh sau khi sự kiện hiện tại xong; lỗi thì báo bằng hộp thoại
        private void FamLater(Action a)
        {
            // Background priority lets the event and higher-priority dispatcher work finish first.
            // Exceptions are caught here because the caller has already returned.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try { a(); }
                catch (Exception ex) { FamWarn(ex.Message); }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void FamWarn(string text)
        {
            // A failure while showing the warning is ignored, so the deferred callback never
            // throws.
            try
            {
                BTMessage.Show(FamOwner, text, FamTitle, MessageButtons.OK, MessageInfo.Warning, MessageResult.None);
            }
            catch (Exception)
            {
            }
        }

        private static void FamNote(string text)
        {
            try
            {
                // Errors from .evnovik commands are sent to the undo service report instead of a
                // dialog; failures are ignored.
                Services.Bim3dUndoService.Report(text);
            }
            catch (Exception)
            {
            }
        }

        private void FamItem_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only a right-click on the row itself selects and focuses the node, so later keys and
            // menu commands act on it; the event is not marked handled.
            if (!(sender is TreeViewItem tvi) || !IsHitRow(tvi, e)) return;
            tvi.IsSelected = true;
            tvi.Focus();
        }

        // Phím trên cây Family (gọi từ xử lý phím của cây)
        private bool FamilyKeyDown(Key key, FamNode n)
        {
            switch (key)
            {
                case Key.Enter:
                    // Type nodes open deferred; Family and Group nodes toggle in place at once.
                    if (n.Kind == FamKind.Type) FamLater(() => FamOpen(n));
                    else n.IsExpanded = !n.IsExpanded;            // Family: bung/thu bằng một phím
                    return true;
                case Key.F2:
                    // .evnovik families are checked first: they are Family nodes, which the Type-only
                    // rename and delete below would reject.
                    if (IsEvnovikFam(n)) { FamLater(() => EvnovikRun(() => Evnovik.EvnovikUi.Rename(FamOwner, n.FamilyId))); return true; }
                    // Returning false for other kinds leaves the key to the tree's normal
                    // handling.
                    if (n.Kind != FamKind.Type) return false;
                    FamLater(() => FamRename(n));
                    return true;
                case Key.Delete:
                    if (IsEvnovikFam(n)) { FamLater(() => EvnovikRun(() => Evnovik.EvnovikUi.Unload(FamOwner, n.FamilyId))); return true; }
                    if (n.Kind != FamKind.Type) return false;
                    FamLater(() => FamDelete(n));
                    return true;
                default:
                    return false;
            }
        }

        private void FamilyDoubleClick(MouseButtonEventArgs e, FamNode n)
        {
            // Non-Type nodes leave e unhandled, so the TreeViewItem's default double-click still
            // runs.
            if (n.Kind != FamKind.Type) return;
            e.Handled = true;
            FamLater(() => FamOpen(n));
        }

        // Chỉ loại (Type) kéo được: loại của thư viện/tham số luôn kéo được, loại khác theo lệnh kéo của Family
        private static bool FamilyDraggable(FamNode n)
        {
            if (n.Kind != FamKind.Type) return false;
            // Other sources go to FamCmdsOf, which returns null for anything but "ret", making
            // them not draggable.
            if (n.Src == "lib" || n.Src == "param") return true;
            (FamilyDef Def, FamilyCmds Cmds)? cmds = FamCmdsOf(n);
            // A draggable "ret" type needs a registered FamilyDef and a Drag result other than
            // default.
            return cmds.HasValue && cmds.Value.Cmds.Drag(cmds.Value.Def) != default;
        }

        private static (FamilyDef Def, FamilyCmds Cmds)? FamCmdsOf(FamNode n)
        {
            // Only "ret" nodes map to a FamilyDef; an unknown FamilyId also gives null.
            if (n.Src != "ret") return null;
            FamilyDef def = TypeFamilies.Get(n.FamilyId);
            if (def == null) return null;
            // Uses FamilyCmds.Default when the family has no source or its source has no Browser
            // commands.
            return (def, TypeSources.OfFamily(def.Id)?.Browser ?? FamilyCmds.Default);
        }

        /// <summary>
        /// Non-Type nodes have no type id and give null.
        /// </summary>
        private static string FamTypeIdOf(FamNode n)
            => n.Kind != FamKind.Type ? null : n.TypeId;

        // ---- Right-click menu ----

        private FamilyUi FamUi => new FamilyUi
        {
            Owner = FamOwner,
            Warn = FamWarn,
            Note = FamNote
        };

        private void OpenFamilyMenu(TreeViewItem tvi)
        {
            ContextMenu menu = new ContextMenu();
            // The menu keeps the default style when the resource is not found.
            if (TryFindResource("BeltarixContextMenu") is Style cmStyle)
                menu.Style = cmStyle;

            FamNode fn = tvi.DataContext as FamNode;
            try
            {
                // A node without FamNode data is the Family root node.
                if (fn == null) BuildFamilyRootMenu(menu);
                else if (fn.Kind == FamKind.Group) BuildFamilyGroupMenu(menu, fn);
                else if (fn.Kind == FamKind.Family) BuildFamilyFamMenu(menu, fn);
                else BuildFamilyTypeMenu(menu, fn);
                // Expand items are appended after the kind-specific items, and the separators are
                // tidied last.
                AddExpandItems(menu, tvi);
                TrimSeparators(menu);
            }
            catch (Exception)
            {
                // If a builder throws, the menu is emptied and so never opens.
                menu.Items.Clear();
            }
            if (menu.Items.Count == 0) return;
            menu.PlacementTarget = tvi;
            // MousePoint opens the menu at the cursor instead of at the node's edge.
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            menu.IsOpen = true;
        }

        /// <summary>
        /// Adapts a synchronous action to the Func&lt;Task&gt; that AddItem takes; exceptions
        /// surface when the func is invoked.
        /// </summary>
        private static Func<Task> Run(Action a) => () => { a(); return Task.CompletedTask; };

        private void BuildFamilyRootMenu(ContextMenu menu)
        {
            AddItem(menu, "Mở thư viện (Bố trí mặt bằng)", null, Run(FamOpenLibrary), true,
                "Mở cửa sổ Bố trí mặt bằng: cột Thư viện có mọi gói thiết bị, cây xanh; kéo gói vào 3D View để đặt.");

            AddEvnovikLoadItems(menu, null);

            AddSeparator(menu);
            // The method group binds to the _vm present when the menu is built.
            AddItem(menu, "Làm mới", null, Run(_vm.ReloadFamilies), true,
                "Đọc lại thư viện, đếm lại số đối tượng của mỗi loại.");
        }

        private void BuildFamilyGroupMenu(ContextMenu menu, FamNode g)
        {
            // The label reflects the group's state when the menu is built.
            AddItem(menu, g.IsExpanded ? "Thu nhóm" : "Mở nhóm", null, Run(() => { g.IsExpanded = !g.IsExpanded; }), true, null, false, true);

            // Templates are matched by group name. With exactly one match the load item is named
            // after it; with two or more it falls back to the generic load item.
            List<Evnovik.EvnovikTemplate> tpls = Evnovik.EvnovikTemplates.All.Where(t => t.Group == g.Name).ToList();
            if (tpls.Count > 0)
            {
                AddSeparator(menu);
                AddEvnovikLoadItems(menu, tpls.Count == 1 ? tpls[0] : null);
            }
        }

        // Family là một thư viện .evnovik đã nạp vào dự án
        private static bool IsEvnovikFam(FamNode n)
            => n.Kind == FamKind.Family && n.Src == "ret" && Evnovik.EvnovikFamily.IsEvnovikFamily(n.FamilyId);

        // Chạy lệnh thư viện .evnovik: lỗi thì ghi vào báo cáo, rồi làm mới cây Family
        private void EvnovikRun(Func<string> cmd)
        {
            // An empty or null result means success; the family reload is queued even after an
            // error.
            string err = cmd();
            if (!string.IsNullOrEmpty(err)) FamNote(err);
            _vm.QueueFamilies();
        }

        // Nạp/quản lý thư viện .evnovik: dòng chung của menu gốc và menu nhóm
        private void AddEvnovikLoadItems(ContextMenu menu, Evnovik.EvnovikTemplate tpl)
        {
            // A null template gives the generic label, no dialog title and no template id.
            string w = tpl?.Word;
            // The click defers through FamLater, so the file dialog opens after the menu event
            // finishes.
            AddItem(menu, w == null ? "Nạp thư viện .evnovik..." : $"Nạp thư viện {w}...", null, Run(() => FamLater(() =>
                EvnovikRun(() => Evnovik.EvnovikUi.LoadNew(FamOwner, w == null ? null : $"Nạp thư viện {w}", tpl?.Id)))), true,
                "Chọn tệp thư viện .evnovik (chọn nhiều được) để nạp vào dự án.");
            AddItem(menu, "Quản lý thư viện (Công trình)", null, Run(() => Building.BuildingWIN.ShowLibrary(FamOwner, null)), true,
                "Cửa sổ Công trình, tab Thư viện: các thư viện .evnovik của dự án; nạp lại, đổi tên, gỡ.");
        }

        // Chuột phải trên thư viện .evnovik: nạp lại / nạp lại từ tệp khác / đổi tên / gỡ / quản lý
        private void AddEvnovikFamItems(ContextMenu menu, FamNode f)
        {
            Evnovik.EvnovikFamily fam = Evnovik.EvnovikLibrary.Instance.Get(f.FamilyId);
            // If the library has no entry for this id, no library items are added.
            if (fam == null) return;
            string src = fam.Row.SrcPath ?? "";
            // hasSrc and uses only change the tooltips; Reload and Unload are always offered.
            bool hasSrc = src.Length > 0 && File.Exists(src);
            int uses = Evnovik.EvnovikLibrary.Instance.Uses(f.FamilyId);

            AddSeparator(menu);
            AddItem(menu, "Nạp lại", null, Run(() => FamLater(() =>
                EvnovikRun(() => Evnovik.EvnovikUi.Reload(FamOwner, f.FamilyId)))), true,
                hasSrc ? $"Nạp lại từ {src} (hỏi giữ hay ghi đè giá trị loại)." : "Không còn tệp gốc: hỏi chọn tệp.");
            AddItem(menu, "Nạp lại từ tệp khác...", null, Run(() => FamLater(() =>
                EvnovikRun(() => Evnovik.EvnovikUi.ReloadFrom(FamOwner, f.FamilyId)))), true, "Chọn tệp .evnovik khác của cùng thư viện để nạp lại.");
            AddItem(menu, "Đổi tên (F2)", null, Run(() => FamLater(() =>
                EvnovikRun(() => Evnovik.EvnovikUi.Rename(FamOwner, f.FamilyId)))), true, "Đổi tên thư viện trong dự án. Tệp gốc không đổi.");
            AddItem(menu, "Gỡ khỏi dự án (Delete)", null, Run(() => FamLater(() =>
                EvnovikRun(() => Evnovik.EvnovikUi.Unload(FamOwner, f.FamilyId)))), true,
                uses > 0 ? $"Còn {uses.ToString(CultureInfo.InvariantCulture)} đối tượng dùng thư viện này: xoá các đối tượng trước."
                         : "Gỡ thư viện và các loại của nó (Ctrl+Z để lấy lại).", true);
            AddItem(menu, "Quản lý thư viện (Công trình)", null, Run(() => Building.BuildingWIN.ShowLibrary(FamOwner, f.FamilyId)), true,
                "Cửa sổ Công trình, tab Thư viện.");
        }
        #endregion
    }
}
