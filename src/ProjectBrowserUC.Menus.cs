/*
 * Builds the right-click menus for the project browser's Link Models branch and for its
 * documentation tree, and runs the commands those menus start. The Link menus are built fresh for
 * a single item, a multi-selection or the empty background: they gather global element IDs, count
 * how many are hidden and pass the IDs to MainWindow's viewer commands. Every Link item goes
 * through AddItem, so its async action runs inside RunMenuActionAsync and errors appear as a
 * warning instead of being lost. The documentation-tree menu is a fixed set of items that are
 * shown or hidden each time it opens. Its handlers set one of two pending reveal targets, and
 * RevealPending later expands the tree to that target and selects it.
 */
using GalvoFen.Browsers;
using GalvoFen.Plan;
using GalvoFen.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;


namespace GalvoFen
{
    public partial class ProjectBrowserUC : UserControl
    {
        /// <summary>Pop-up cho một tầng, nhóm hoặc cấu kiện của mô hình.</summary>
        private void BuildElementMenu(ContextMenu menu, MainWindow mw, BrowserItem item)
        {
            // Level, family and element items all turn into one flat ID list, so every command
            // below works on the same set whatever the item's depth.
            var ids = CollectAllElementIds(item);
            int total = ids.Count;
            // Hidden versus total decides which of Hide and Unhide appear. For total 5 and hidden
            // 2, both appear. For hidden 0, only Hide appears. For hidden 5, only Unhide appears.
            // For total 0, neither appears.
            int hidden = mw.CountHiddenGlobalIds(ids);
            string name = item.Name ?? "";
            // Any group other than Level or Family, including Element, gets the single-element
            // label.
            string who = item.Group == Group.Level ? "tầng" : item.Group == Group.Family ? "nhóm" : "cấu kiện";

            // The zoom tooltip is only given when there is more than one element, because a count
            // of 1 adds nothing. Zoom is disabled when the item has no elements.
            AddItem(menu, "Zoom tới cấu kiện chọn", "GeoZoomFit",
                () => mw.ZoomToGlobalIdsPublic(ids), total > 0,
                total > 1 ? $"Zoom sát vào {total:N0} cấu kiện của {who} này (giữ hướng nhìn hiện tại)" : null, bold: true);

            AddSeparator(menu);

            if (hidden < total)
                AddItem(menu, total == 1 ? "Ẩn cấu kiện" : $"Ẩn {who} ({total:N0} cấu kiện)", "GeoHide",
                    () => mw.HideGlobalIdsPublic(ids, "Ẩn " + name));
            if (hidden > 0)
                AddItem(menu, total == 1 ? "Hiện lại cấu kiện" : $"Hiện lại ({hidden:N0} cấu kiện đang ẩn)", "GeoUnhide",
                    () => mw.ShowGlobalIdsPublic(ids, "Hiện lại " + name));
            AddItem(menu, "Chỉ hiện phần chọn (ẩn phần còn lại)", "GeoView",
                () => mw.HideAllExceptPublic(ids, "Chỉ hiện " + name, false), total > 0,
                "Ẩn mọi cấu kiện khác của tất cả mô hình (Ctrl+Z để hoàn tác)");
            AddItem(menu, "Cô lập (làm mờ phần còn lại)", "GeoFilter",
                () => mw.IsolateGlobalIdsPublic(ids, false), total > 0);
            AddItem(menu, "Hiện tất cả, đặt lại màu", "GeoReset",
                () => mw.ShowAllAndResetColorsPublic());

            AddSeparator(menu);

            // Selecting the whole type across every level needs a family row whose Type holds the
            // type key. An element uses the row found by Lk.FindParent, and that row still has to
            // pass the Family and non-empty Type check.
            if (item.Group == Group.Family || item.Group == Group.Element)
            {
                var family = item.Group == Group.Family ? item : Lk.FindParent(item);
                if (family != null && family.Group == Group.Family && !string.IsNullOrEmpty(family.Type))
                {
                    // The raw family Type is kept for matching in SelectSameTypeInModel. Only the
                    // prettified form is used in the menu text.
                    string t = ProjectBrowserLogic.PrettyType(family.Type);
                    AddItem(menu, $"Chọn tất cả {t} trong mô hình", "GeoSelectAll",
                        () => this.SelectSameTypeInModel(family), true,
                        $"Chọn mọi cấu kiện loại {t} ở tất cả các tầng của mô hình này");
                }
            }
            if (item.Group == Group.Element)
            {
                // The "project" and "view" scopes differ only in the string passed to
                // SelectSameTypeAsync. The view variant's tooltip says it leaves out hidden or cut
                // elements.
                AddItem(menu, "Chọn cùng Type trong mô hình (SA)", "GeoSelectAll",
                    () => SelectSameTypeAsync(ids, "project"), true,
                    "Chọn mọi cấu kiện cùng Type (Họ:Kiểu khi xuất từ Revit) với cấu kiện này, trong mô hình của nó");
                AddItem(menu, "Chọn cùng Type đang hiện (SV)", "GeoSelectAll",
                    () => SelectSameTypeAsync(ids, "view"), true,
                    "Như trên nhưng bỏ các cấu kiện đang ẩn hoặc bị mặt cắt, hộp cắt cắt mất");
            }

            // For an element row, Type is parsed as an integer ID. If it does not parse, the
            // properties item is simply left out.
            if (item.Group == Group.Element && int.TryParse(item.Type, out int gid))
                AddItem(menu, "Xem thuộc tính", "GeoProperty",
                    () => mw.ShowElementPropertiesPublic(gid));

            AddSeparator(menu);
            // CopyText is synchronous, so the lambda returns a completed Task to fit AddItem's
            // Func<Task> signature.
            AddItem(menu, "Sao chép tên", "GeoCopy", () =>
            {
                CopyText(name);
                return Task.CompletedTask;
            });
        }

        /// <summary>Pop-up cho đa chọn: gộp ID cấu kiện của mọi mục đang chọn.</summary>
        private void BuildMultiSelectionMenu(ContextMenu menu, MainWindow mw)
        {
            // The IDs of all selected items are merged. The label counts selected tree items, not
            // elements, so 3 rows holding 40 elements read "3" in the text and "40" in the counts.
            var ids = CollectMultiSelectionIds();
            int total = ids.Count;
            int hidden = mw.CountHiddenGlobalIds(ids);
            string what = $"{Lk.MultiSelectedItems.Count} mục đang chọn";

            AddItem(menu, "Zoom tới cấu kiện chọn", "GeoZoomFit",
                () => mw.ZoomToGlobalIdsPublic(ids), total > 0,
                $"Zoom sát vào {total:N0} cấu kiện của {what} (giữ hướng nhìn hiện tại)", bold: true);

            AddSeparator(menu);
            if (hidden < total)
                AddItem(menu, $"Ẩn phần chọn ({total:N0} cấu kiện)", "GeoHide",
                    () => mw.HideGlobalIdsPublic(ids, "Ẩn " + what));
            if (hidden > 0)
                AddItem(menu, $"Hiện lại ({hidden:N0} cấu kiện đang ẩn)", "GeoUnhide",
                    () => mw.ShowGlobalIdsPublic(ids, "Hiện lại " + what));
            AddItem(menu, "Chỉ hiện phần chọn (ẩn phần còn lại)", "GeoView",
                () => mw.HideAllExceptPublic(ids, "Chỉ hiện " + what, false), total > 0,
                "Ẩn mọi cấu kiện khác của tất cả mô hình (Ctrl+Z để hoàn tác)");
            AddItem(menu, "Cô lập (làm mờ phần còn lại)", "GeoFilter",
                () => mw.IsolateGlobalIdsPublic(ids, false), total > 0);
            AddItem(menu, "Hiện tất cả, đặt lại màu", "GeoReset",
                () => mw.ShowAllAndResetColorsPublic());

            AddSeparator(menu);
            // Unlike the single-element menu, these two items are disabled when the merged
            // selection has no elements. There is no family-wide select, properties or copy item
            // here.
            AddItem(menu, "Chọn cùng Type trong mô hình (SA)", "GeoSelectAll",
                () => SelectSameTypeAsync(ids, "project"), total > 0,
                "Chọn mọi cấu kiện cùng Type (Họ:Kiểu khi xuất từ Revit) với các cấu kiện đang chọn");
            AddItem(menu, "Chọn cùng Type đang hiện (SV)", "GeoSelectAll",
                () => SelectSameTypeAsync(ids, "view"), total > 0,
                "Như trên nhưng bỏ các cấu kiện đang ẩn hoặc bị mặt cắt, hộp cắt cắt mất");
        }

        /// <summary>Pop-up nền trống của Link Models: thêm mô hình, hiện tất cả, zoom toàn bộ, làm mới.</summary>
        private void BuildLinkRootMenu(ContextMenu menu, MainWindow mw)
        {
            bool hasLink = Lk.BrowserItems.Count > 0;

            // Append is disabled while a model operation is running. It is the only item on this
            // menu that passes a null tooltip and the bold flag explicitly.
            AddItem(menu, "Thêm mô hình (Append)...", "GeoAdd",
                () => mw.AppendIfcWithDialogAsync(), !mw.IsModelOperationBusy, null, false, true);
            // Show-all and fit-all are only offered when at least one model is loaded. Refresh is
            // always present but disabled while loading.
            if (hasLink)
            {
                AddItem(menu, "Hiện tất cả, đặt lại màu", "GeoReset",
                    () => mw.ShowAllAndResetColorsPublic());
                // fitAll is sent with an empty anonymous object as its payload.
                AddItem(menu, "Zoom toàn bộ", "GeoZoomFit", () => mw.SendToViewerPublic("fitAll", new { }));
            }
            AddItem(menu, "Làm mới", "GeoRefresh", () => Lk.BuildTreeFromModelTree(), !Lk.IsLoading,
                "Dựng lại cây mô hình của nhánh Link");
        }

        /// <summary>Chọn mọi cấu kiện cùng Type ở mọi tầng của mô hình ấy: thu ID, chọn trên cây và viewer rồi tô sáng.</summary>
        private Task SelectSameTypeInModel(BrowserItem family)
        {
            var model = Lk.FindModelNode(family.ModelId);
            if (model == null) return Task.CompletedTask;
            var ids = new List<int>();
            int levels = 0;
            // Walks model → level → family and collects the elements of every family whose Type
            // equals the source family's Type. A level is counted once even if several of its
            // families match. With 4 levels where 3 contain the type, levels ends at 3.
            foreach (var level in model.Browers)
            {
                bool hit = false;
                foreach (var f in level.Browers)
                    if (f.Group == Group.Family && f.Type == family.Type)
                    {
                        ids.AddRange(CollectAllElementIds(f));
                        hit = true;
                    }
                if (hit) levels++;
            }
            // With no matches, nothing is selected and no message is reported.
            if (ids.Count == 0) return Task.CompletedTask;
            // The tree selection is set first. If MainWindow.Instance is null the method stops
            // there, so the tree can end up selected while the viewer is not.
            Lk.SetSelectedElements(ids);
            var mw = MainWindow.Instance;
            if (mw == null) return Task.CompletedTask;
            mw.SetSelectedElementsFromGlobalIds(ids);
            Services.Bim3dUndoService.Report(
                $"Đã chọn {ids.Count:N0} cấu kiện {ProjectBrowserLogic.PrettyType(family.Type)} ở {levels} tầng của mô hình {model.Name}. " +
                "Dùng nút Hide trên thanh công cụ 3D để ẩn nhóm này.");
            // The highlight Task is returned to the caller, so AddItem's wrapper can catch a
            // viewer failure.
            return mw.SendIdsToViewerPublic("highlightIds", ids);
        }

        /// <summary>Hiện thông tin mô hình: file gốc, số tầng, số nhóm và số cấu kiện.</summary>
        private void ShowModelInfo(BrowserItem model, int elementCount, int hiddenCount)
        {
            var id = model.ModelId ?? "";
            // A model with no stored ID gets no source lookup and is treated like an unsaved
            // model.
            string source = id.Length > 0 ? IfcStorageService.GetModelSourcePath(id) : null;
            string where;
            // Three outcomes. A null source gives the "not saved, Reload will ask for a file"
            // note. An existing file shows its path, last write time and size. Otherwise the path
            // is shown with a not-found warning.
            if (source == null)
                where = "(chưa lưu, mô hình thêm từ phiên bản cũ; Reload sẽ hỏi chọn file)";
            else if (File.Exists(source))
            {
                var fi = new FileInfo(source);
                where = $"{source}\n      Sửa lần cuối: {fi.LastWriteTime:dd/MM/yyyy HH:mm}, {fi.Length / 1024.0 / 1024.0:N1} MB";
            }
            else
                where = source + "\n      ⚠ Không còn tìm thấy file này trên máy";
            int levels = model.Browers.Count;
            // Counts the children of every level, which are the per-level type groups, so a type
            // present on 3 levels counts 3 times.
            int subGroups = model.Browers.Sum(l => l.Browers.Count);
            string info =
                $"Tên: {model.Name}\n" +
                $"Mã mô hình: {id}\n\n" +
                $"File gốc: {where}\n\n" +
                $"Số tầng: {levels:N0}\n" +
                $"Số nhóm cấu kiện (theo tầng và loại): {subGroups:N0}\n" +
                $"Số cấu kiện: {elementCount:N0}" +
                (hiddenCount > 0 ? $"\nĐang ẩn: {hiddenCount:N0}" : "");
            // When the control sits in a window, the message box is owned by that window.
            // Otherwise the ownerless overload is used.
            var window = Window.GetWindow(this);
            if (window != null)
                BTMessage.Show(window, info, "Thông tin mô hình", MessageButtons.OK, MessageInfo.Information, MessageResult.None);
            else
                BTMessage.Show(info, "Thông tin mô hình", MessageButtons.OK, MessageInfo.Information, MessageResult.None);
        }

        private static void OpenContainingFolder(string path)
        {
            try
            {
                // explorer.exe with /select opens the folder that holds the file and highlights
                // the file. The path is wrapped in quotes so spaces survive.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true });
            }
            catch (Exception)
            {
                Services.Bim3dUndoService.Report("Không mở được thư mục chứa file gốc.");
            }
        }

        private static void CopyText(string text)
        {
            // An empty or null name copies nothing and reports nothing.
            if (string.IsNullOrEmpty(text)) return;
            try
            {
                // Clipboard.SetText can throw when another process holds the clipboard. The catch
                // turns that into a retry hint instead of an error.
                Clipboard.SetText(text);
                Services.Bim3dUndoService.Report("Đã sao chép: " + text);
            }
            catch (Exception)
            {
                Services.Bim3dUndoService.Report("Không sao chép được (bộ nhớ tạm đang bận), thử lại sau.");
            }
        }

        /// <summary>Thu hết nhánh Link về, chỉ chừa dòng mô hình.</summary>
        private void CollapseLink()
        {
            // Only the three levels of model, level and group are collapsed. Any deeper nodes keep
            // their own expanded state until reopened.
            foreach (var model in Lk.BrowserItems)
            {
                model.IsExpanded = false;
                foreach (var level in model.Browers)
                {
                    level.IsExpanded = false;
                    foreach (var group in level.Browers)
                        group.IsExpanded = false;
                }
            }
        }

        /// <summary>
        /// Một mục có icon: action trả Task là action async của MainWindow; đa số thao tác viewer vốn bất đồng bộ,
        /// không bắt Task là trở thành async void làm sập cả app khi viewer trả lỗi.
        /// </summary>
        private void AddItem(ContextMenu menu, string header, string iconKey, Func<Task> action, bool enabled = true, string? tooltip = null, bool danger = false, bool bold = false)
        {
            // Every option of a menu item is decided here at build time; nothing updates it after
            // the menu is shown.
            var mi = new MenuItem { Header = header, IsEnabled = enabled };
            object? icon = MakeIcon(iconKey, danger);
            if (icon != null) mi.Icon = icon;
            if (danger) mi.Foreground = DangerBrush;
            if (bold) mi.FontWeight = FontWeights.SemiBold;
            // Disabled items are also faded to 45% opacity, and ShowOnDisabled keeps their tooltip
            // visible so the reason for the disabled state can still be read.
            if (!enabled) mi.Opacity = 0.45;
            if (!string.IsNullOrEmpty(tooltip))
            {
                mi.ToolTip = tooltip;
                ToolTipService.SetShowOnDisabled(mi, true);
            }
            // The async handler awaits RunMenuActionAsync, which catches exceptions. The header is
            // passed along so the error message names the command that failed.
            mi.Click += async (_, _) => await RunMenuActionAsync(header, action);
            menu.Items.Add(mi);
        }

        private static void AddSeparator(ContextMenu menu)
        {
            // A separator is only added after a real item. This prevents a leading separator and
            // two in a row, but a trailing one can still remain.
            if (menu.Items.Count > 0 && menu.Items[menu.Items.Count - 1] is not Separator)
                menu.Items.Add(new Separator());
        }

        /// <summary>
        /// Removes separators from both ends, repeatedly, so several trailing ones are all cleared.
        /// </summary>
        private static void TrimSeparators(ContextMenu menu)
        {
            while (menu.Items.Count > 0 && menu.Items[menu.Items.Count - 1] is Separator)
                menu.Items.RemoveAt(menu.Items.Count - 1);
            while (menu.Items.Count > 0 && menu.Items[0] is Separator)
                menu.Items.RemoveAt(0);
        }

        private object? MakeIcon(string? key, bool danger)
        {
            // Returns no icon when the key is empty or the resource is missing or not a Geometry,
            // so a bad key only loses the icon.
            if (string.IsNullOrEmpty(key) || TryFindResource(key) is not Geometry g) return null;
            return new System.Windows.Shapes.Path
            {
                Data = g,
                Stretch = Stretch.Uniform,
                Width = 14,
                Height = 14,
                Fill = danger ? DangerBrush : TryFindResource("BeltarixDarkBlueBrush") as Brush ?? Brushes.SteelBlue,
                SnapsToDevicePixels = true,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
        }

        private static async Task RunMenuActionAsync(string header, Func<Task> action)
        {
            try { await action(); }
            catch (Exception ex)
            {
                BTMessage.Show("Không thực hiện được \"" + header + "\":\n" + ex.Message, "Browser", MessageButtons.OK, MessageInfo.Warning, MessageResult.None);
            }
        }

        /// <summary>Các mục pop-up riêng của cây hồ sơ: Set thống kê, loại sử dụng, tiền tố tên, xổ/thu nhánh.</summary>
        private System.Windows.Controls.Control[] OrgMenuItems() => new System.Windows.Controls.Control[]
        {
            SepSets, MenuSetSite, MenuSetShore, MenuSetDig, MenuSetRemove, SepUse, MenuUseDoc, MenuUseWork, MenuStripPrefix, SepExpand,
            MenuExpandSel, MenuCollapseSel, MenuExpandAll, MenuCollapseAll
        };

        /// <summary>
        /// Maps the three Set nodes to their IDs. Any other selection gives null, which later code
        /// reads as "not a Set node".
        /// </summary>
        private string SetIdOfNode(object n)
        {
            if (n == NodeSiteTables) return "site";
            if (n == NodeShoreTables) return "shore";
            if (n == NodeDigTables) return "dig";
            return null;
        }

        /// <summary>
        /// Any ID other than "shore" or "dig" falls back to the site node.
        /// </summary>
        private TreeViewItem NodeOfSet(string id)
            => id == "shore" ? NodeShoreTables : id == "dig" ? NodeDigTables : NodeSiteTables;

        /// <summary>
        /// Only "rc" gets the ceiling prefix. Every other value, including "ar", gets the
        /// architecture prefix.
        /// </summary>
        private static string PrefixOf(string vt) => vt == "rc" ? "Trần - " : "Kiến trúc - ";

        private void ViewsContextMenuOpening(System.Windows.Controls.ContextMenuEventArgs e)
        {
            // Mỗi nhánh menu hiện đúng mục của nó, phân tách chỉ hiện giữa nhóm có mục thật.
            static Visibility V(bool p) => p ? Visibility.Visible : Visibility.Collapsed;

            // Every documentation-tree item is collapsed first, so if the base handler takes over
            // and sets Handled, none of them stay visible.
            foreach (var c in OrgMenuItems()) c.Visibility = Visibility.Collapsed;
            this.ViewsContextMenuOpeningBase(e);
            if (e.Handled) return;
            object sel = Tree.SelectedItem;

            string set = SetIdOfNode(sel);
            // Create-Set items appear on the quantities root, on the IFC quantities node or on any
            // Set node, and each is hidden once that Set is already on.
            bool setContext = sel == NodeQuantities || sel == NodeIfcQty || set != null;
            MenuSetSite.Visibility = V(setContext && !TableSets.IsOn("site"));
            MenuSetShore.Visibility = V(setContext && !TableSets.IsOn("shore"));
            MenuSetDig.Visibility = V(setContext && !TableSets.IsOn("dig"));
            MenuSetRemove.Visibility = V(set != null);
            // The remove item is visible only on a Set node. CanRemove decides whether it is
            // enabled and which of the two explanations its tooltip shows.
            if (set != null)
            {
                bool canRemove = TableSets.CanRemove(set);
                MenuSetRemove.IsEnabled = canRemove;
                MenuSetRemove.Header = "✖  Gỡ Set thống kê " + TableSets.Title(set) + " (Delete)";
                MenuSetRemove.ToolTip = canRemove
                    ? "Ẩn Set khỏi cây. Bảng và dữ liệu của dự án không bị xoá; chuột phải nhánh Bảng thống kê để tạo lại."
                    : "Set đang có tờ bản vẽ, bảng đã sửa hoặc bảng tự tạo của dự án nên chưa gỡ được. Xoá tờ bản vẽ của Set (khôi phục bảng đã sửa) rồi gỡ lại.";
                ToolTipService.SetShowOnDisabled(MenuSetRemove, true);
            }
            else MenuSetRemove.IsEnabled = true;

            var plan = sel as PlanViewDef;
            // Exactly one of doc and work is offered: the one the plan is not currently using. A
            // non-plan selection gets neither.
            bool user = ViewUse.CanClassify(plan);
            bool docNow = user && ViewUse.IsDoc(plan);
            MenuUseDoc.Visibility = V(user && !docNow);
            MenuUseWork.Visibility = V(user && docNow);

            // The plan kind comes either from a root node or from the selected plan's flags. For
            // example, an arch plan gives "ar", a ceiling root gives "rc" and anything else gives
            // null.
            string vt = sel == NodeArchPlans || plan?.IsArchPlan == true ? "ar"
                      : sel == NodeCeilPlans || plan?.IsCeilPlan == true ? "rc" : null;
            // Strip-prefix is offered only when at least one independent child plan of that kind
            // has a name starting with the prefix, compared without regard to case.
            bool canStrip = vt != null && PlanViewService.Children.Any(c =>
                c.ViewType == vt && c.Independent
                && c.Name.StartsWith(PrefixOf(vt), StringComparison.CurrentCultureIgnoreCase));
            MenuStripPrefix.Visibility = V(canStrip);
            if (canStrip)
            {
                // Tag carries "ar" or "rc" to the click handler, so the handler does not need to
                // work out the kind again.
                MenuStripPrefix.Tag = vt;
                MenuStripPrefix.Header = "🏷  Bỏ tiền tố \"" + PrefixOf(vt).TrimEnd() + " \" trong tên mặt bằng " + (vt == "rc" ? "trần" : "kiến trúc");
                MenuStripPrefix.ToolTip = "Đổi \"" + PrefixOf(vt) + "Tầng 1\" thành \"Tầng 1\" cho mọi mặt bằng " + (vt == "rc" ? "trần" : "kiến trúc")
                    + " đã tạo. Loại mặt bằng nhận ra bằng ký hiệu " + (vt == "rc" ? "CEIL" : "ARC")
                    + " ở Browser. Khung nhìn của chúng trên tờ đổi tên theo.";
            }

            // Expand and collapse of the selection need a container: a tree node, or a plan that
            // has child views.
            bool hasContainer = (sel is TreeViewItem) || (sel is PlanViewDef pl && pl.Kids.Count > 0);
            MenuExpandSel.Visibility = MenuCollapseSel.Visibility = V(hasContainer);
            MenuExpandAll.Visibility = MenuCollapseAll.Visibility = Visibility.Visible; // cây hồ sơ luôn có, chuột phải cũng là lối mở mọi nhánh ngay dưới tay

            // Separators are worked out last, because they depend on the final visibility of every
            // item set above.
            OrgMenuSeparators();
        }

        /// <summary>Vạch phân tách sets/sử dụng/thu gọn: chỉ nằm giữa hai mục thật đang hiện.</summary>
        private void OrgMenuSeparators()
        {
            // Walks the live items of the tree's context menu in order. A separator is visible
            // only if some visible non-separator comes anywhere before it and a visible item comes
            // before the next separator.
            var list = Tree.ContextMenu.Items.OfType<Control>().ToList();
            var seps = new[] { SepSets, SepUse, SepExpand };
            for (int i = 0; i < list.Count; i++)
            {
                if (!seps.Contains(list[i])) continue;
                bool hasAbove = list.Take(i).Any(c => !(c is Separator) && c.Visibility == Visibility.Visible);
                bool hasBelow = false;
                for (int j = i + 1; j < list.Count && !(list[j] is Separator); j++)
                    if (list[j].Visibility == Visibility.Visible) { hasBelow = true; break; }
                // Example: [SepSets, A visible, SepUse, B hidden, SepExpand, C visible]. SepSets
                // has nothing above and is hidden. SepUse has nothing visible below before
                // SepExpand and is hidden. SepExpand is shown.
                list[i].Visibility = hasAbove && hasBelow ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void SetCreate_Click(object sender, RoutedEventArgs e)
        {
            // The Set ID comes from the clicked element's Tag. A missing or non-string Tag does
            // nothing, and so does a failed Create.
            if (!(sender is FrameworkElement fe) || !(fe.Tag is string set)) return;
            if (!TableSets.Create(set)) return;
            // The two pending reveal targets exclude each other. Setting one clears the other,
            // because RevealPending checks the node before the key.
            _revealKey = null;
            // Khi đang lọc thì không lia cây tới nhánh Set vừa tạo.
            _revealNode = _vm != null && _vm.FilterActive ? null : NodeOfSet(set);
        }

        private void SetRemove_Click(object sender, RoutedEventArgs e) => RemoveSet(SetIdOfNode(Tree.SelectedItem));

        /// <summary>Gỡ Set thống kê khỏi cây sau khi hỏi xác nhận; Set còn tờ bản vẽ, bảng đã sửa hoặc bảng tự tạo thì chỉ báo và không gỡ.</summary>
        private bool RemoveSet(string? id)
        {
            // A null ID, such as a selection that is not a Set node, returns false without any
            // prompt.
            if (id == null) return false;
            string title = TableSets.Title(id);
            // A blocked Set only gets an explanation, and the confirmation prompt is not shown.
            // The method's result is TableSets.Remove's result, or false when blocked or
            // cancelled.
            if (!TableSets.CanRemove(id))
            {
                BTMessage.Show("Set thống kê \"" + title + "\" đang có tờ bản vẽ, bảng đã sửa hoặc bảng tự tạo của dự án nên chưa gỡ được.\n\nXoá các tờ bản vẽ của Set này (và khôi phục bảng đã sửa) rồi gỡ lại.",
                               MessageInfo.Information, MessageButtons.OK, "Gỡ Set thống kê");
                return false;
            }
            if (!BTMessage.Confirm("Gỡ Set thống kê \"" + title + "\" khỏi cây Browser?\n\nBảng và dữ liệu của dự án không bị xoá. Chuột phải nhánh Bảng thống kê để tạo lại Set bất cứ lúc nào.", "Gỡ Set thống kê"))
                return false;
            return TableSets.Remove(id);
        }

        private void UseDoc_Click(object sender, RoutedEventArgs e) => this.SetUse(_vm.SelectedPlan, true);
        private void UseWork_Click(object sender, RoutedEventArgs e) => this.SetUse(_vm.SelectedPlan, false);
        /// <summary>Đổi loại sử dụng của mặt bằng; khi không lọc thì sau đó lia cây tới chính mặt bằng ấy ở nhóm mới.</summary>
        private void SetUse(PlanViewDef d, bool doc)
        {
            // Returns early for a null plan, a plan that cannot be classified or a plan already in
            // the requested use, so no reveal is queued for a no-op.
            if (d == null || !ViewUse.CanClassify(d) || ViewUse.IsDoc(d) == doc) return;
            _revealNode = null;
            // The plan is remembered by Key rather than by reference, so RevealPending looks it up
            // again under whichever root now holds it.
            _revealKey = _vm.FilterActive ? null : d.Key;
            ViewUse.Set(d, doc);
        }

        /// <summary>Các nhánh gốc của cây hồ sơ chứa mặt bằng, mặt cắt, mặt đứng và chi tiết.</summary>
        private TreeViewItem[] ViewRootNodes() => new[] { NodeDocViews, NodeSitePlans, NodePlans, NodeArchPlans, NodeCeilPlans, NodeSections, NodeElevations, NodeCallouts };

        /// <summary>Xổ cây tới nhánh Set hoặc mặt bằng đang chờ, rồi chọn và cuộn tới nó. Lỗi gì cũng bị bỏ qua.</summary>
        private void RevealPending()
        {
            // Both pending targets are read and cleared before anything else, so a failure below
            // does not leave a target to be retried on the next call.
            string key = _revealKey;
            var node = _revealNode;
            _revealKey = null;
            _revealNode = null;
            try
            {
                if (node != null)  // nhánh Set thống kê
                {
                    // A Set node that is not visible is skipped silently. Otherwise the quantities
                    // root is expanded first so the Set node has an expanded parent.
                    if (node.Visibility != Visibility.Visible) return;
                    NodeQuantities.IsExpanded = true;
                    node.IsExpanded = true;
                    node.IsSelected = true;
                    node.BringIntoView();
                    return;
                }
                if (key == null) return;
                // Roots that are not visible are skipped. The first visible root that directly
                // holds a plan with the key wins, and the search ends there even if no container
                // can be obtained.
                foreach (var root in ViewRootNodes())
                {
                    if (root.Visibility != Visibility.Visible) continue;
                    var p = root.Items.OfType<PlanViewDef>().FirstOrDefault(x => x.Key == key);
                    if (p == null) continue;
                    root.IsExpanded = true;
                    // UpdateLayout forces the newly expanded root to generate its item containers.
                    // Without it, ContainerFromItem can return null and nothing would be selected.
                    root.UpdateLayout();
                    if (root.ItemContainerGenerator.ContainerFromItem(p) is TreeViewItem vi)
                    {
                        vi.IsSelected = true;
                        vi.BringIntoView();
                    }
                    return;
                }
            }
            catch (Exception) { }
        }
    }
}
