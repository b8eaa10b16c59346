/*
 * Handles the views part of the project browser tree: keyboard, double-click and context-menu
 * commands that open, create, duplicate, rename and delete plans, sections, elevations,
 * perspectives, sheets and legend/schedule tables. Key and double-click handlers read the tree
 * item (Tree.SelectedItem or the clicked item's DataContext), while menu handlers read the view
 * model's SelectedPlan, SelectedPersp or SelectedTable. Key handling forwards to the same click
 * handlers, so the view model's selection decides what they act on. Most commands ask for
 * confirmation or input through BTMessage or a text dialog, then await PlanViewService,
 * PerspectiveService or BeltarixScheduleCatalog. Failures come back as an (ok, error) result or as
 * an exception, and are shown in a message box. The constructor adds the instance to the
 * weak-reference list _live.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using GalvoFen.Anim4D;
using GalvoFen.Panels;
using GalvoFen.Browsers;
using GalvoFen.Plan;
using GalvoFen.Schedules;

namespace GalvoFen
{
    /// <summary>
    /// Cây Project Browser: mở mặt bằng/khung nhìn, tạo tờ bản vẽ, đổi tên bản vẽ,
    /// xóa bản vẽ, đặt bảng vào bản vẽ đang mở.
    /// </summary>
    public partial class ProjectBrowserUC : UserControl
    {
        private string _retVerb = "";

        private readonly Dictionary<TreeViewItem, bool> _rootExpandSnap = new Dictionary<TreeViewItem, bool>();

        /// <summary>Ẩn các mục menu khối lượng.</summary>
        private void HideQtoMenu()
        {
            // Collapsed, unlike Hidden, makes the four items take no space in the menu.
            foreach (System.Windows.Controls.Control c in new System.Windows.Controls.Control[] { MenuQtoOpen, MenuQtoRename, MenuQtoDup, MenuQtoPlace })
                c.Visibility = Visibility.Collapsed;
        }

        private void ViewsKeyDown(object sender, KeyEventArgs e)
        {
            // Enter opens and Delete removes. This branch always returns, so F2 handling below is
            // reached only for other keys.
            if (e.Key == Key.Enter || e.Key == Key.Delete)
            {
                object selected = Tree.SelectedItem;

                // Enter tries a plan, then a perspective, then a table; the first type that
                // matches is opened and the method returns.
                if (e.Key == Key.Enter) { var plan = selected as PlanViewDef; if (plan != null && !IsPlanRoot(selected)) { e.Handled = true; OpenPlan(plan, false); return; } }
                if (e.Key == Key.Enter) { var persp = selected as PerspectiveDef; if (persp != null) { e.Handled = true; OpenPersp(persp, false); return; } }
                if (e.Key == Key.Enter) { var st = selected as SiteTableInfo; if (st != null) { e.Handled = true; OpenTable(st); return; } }

                // Xóa: mặt cắt hoặc view phụ thuộc
                if (e.Key == Key.Delete)
                {
                    // For a plan item, section is checked before child and child before sheet. A
                    // plan item that is none of these returns unhandled, and the set check below
                    // is skipped.
                    if (selected is PlanViewDef pvd)
                    {
                        // The delete handlers re-read _vm.SelectedPlan or _vm.SelectedPersp rather
                        // than this tree item, and each repeats its own type check.
                        if (pvd.IsSection) { e.Handled = true; DeleteSection_Click(sender, e); return; }
                        if (pvd.IsChild) { e.Handled = true; DeleteView_Click(sender, e); return; }
                        if (pvd.IsSheet) { e.Handled = true; DeleteSheet_Click(sender, e); }
                        return;
                    }
                    // The main perspective is never deleted by this key.
                    if (selected is PerspectiveDef pd && !pd.IsMain) { e.Handled = true; DeletePersp_Click(sender, e); }
                    // Any selected node for which SetIdOfNode gives an id is removed with
                    // RemoveSet, without a confirmation in this method.
                    string setId = SetIdOfNode(selected);
                    if (setId != null) { e.Handled = true; RemoveSet(setId); }
                }
                return;
            }

            if (e.Key != Key.F2) return;
            object s = Tree.SelectedItem;
            // F2 on the main perspective is marked handled but does nothing, because it cannot be
            // renamed.
            if (s is PerspectiveDef p) { e.Handled = true; if (!p.IsMain) RenamePersp_Click(sender, e); return; }
            if (s is PlanViewDef pv)
            {
                e.Handled = true;
                // Sheets are renamed through two prompts (number, then title); every other plan
                // view gets a single name prompt.
                if (pv.IsSheet) RenameSheet_Click(sender, e);
                else RenameView_Click(sender, e);
            }
        }

        /// <summary>
        /// Dispatches on the clicked item's DataContext. Group root items are skipped and the event
        /// is left unhandled, so a root is never opened as if it were a view.
        /// </summary>
        private void ViewsDoubleClick(MouseButtonEventArgs e, TreeViewItem tvi)
        {
            // Mở view
            if (tvi.DataContext is PerspectiveDef p && !ReferenceEquals(tvi, NodePersp)) { e.Handled = true; OpenPersp(p, false); return; }
            if (tvi.DataContext is SiteTableInfo tb && !IsRootNode(tvi)) { e.Handled = true; OpenTable(tb); return; }
            if (tvi.DataContext is PlanViewDef pl && !IsPlanRoot(tvi)) { e.Handled = true; OpenPlan(pl, false); return; }
            // Quantity schedules have no root check; any item whose DataContext is a
            // QuantityScheduleDefinition is opened.
            if (!(tvi.DataContext is QuantityScheduleDefinition q)) return;
            e.Handled = true;
            OpenQuantitySchedule(q);
        }

        private bool IsPlanRoot(object t)
        {
            // The casts to object make each == a reference comparison against the four plan group
            // nodes.
            return t == (object)NodePlans || t == (object)NodeSitePlans || t == (object)NodeArchPlans || t == (object)NodeCeilPlans;
        }

        private bool IsRootNode(TreeViewItem t)
        {
            // True when the item is one of the fixed group nodes, including the four plan groups
            // through IsPlanRoot.
            return ReferenceEquals(t, NodePersp) || ReferenceEquals(t, NodeQuantities) || IsPlanRoot(t) || ReferenceEquals(t, NodeCallouts) ||
                   ReferenceEquals(t, NodeSections) || ReferenceEquals(t, NodeElevations) || ReferenceEquals(t, NodeSheets) || ReferenceEquals(t, NodeDocViews) ||
                   ReferenceEquals(t, NodeSiteTables) || ReferenceEquals(t, NodeIfcQty) || ReferenceEquals(t, NodeLegends) || ReferenceEquals(t, NodeShoreTables) ||
                   ReferenceEquals(t, NodeDigTables) || ReferenceEquals(t, NodeLink);
        }

        // Bảng thống kê có mẫu trong catalog thì mở ngay; còn lại mở hộp soạn.
        private static void OpenTable(SiteTableInfo tb)
        {
            // Legends never go through the catalog. For a table, a true result from TryOpen means
            // the catalog opened it; otherwise, or for any legend, the editor dialog opens on the
            // same id.
            if (!tb.IsLegend && BeltarixScheduleCatalog.TryOpen(tb.Id)) return;
            SchedEdit(tb.Id);
        }

        /// <summary>
        /// Đặt chú thích (legend) hoặc bảng thống kê (schedule) lên bản vẽ đang mở.
        /// </summary>
        public static async void PlaceTableKind(string kind, bool legend)
        {
            try
            {
                // kind is the table id sent to the active sheet. The legend flag only chooses the
                // dialog title and fallback text, not the service call.
                var (ok, error) = await PlanViewService.SheetAddTabAsync(kind);
                string title = legend ? "Chú thích" : "Bảng thống kê";
                if (!ok) BTMessage.Show(error ?? (legend ? "Không đặt được chú thích." : "Không đặt được bảng thống kê."), MessageInfo.Information, MessageButtons.OK, title, null);
            }
            catch (Exception ex)
            {
                BTMessage.ShowError("Không đặt được bảng thống kê.\n\n" + ex.Message, ex);
            }
        }

        /// <summary>Đặt bảng thống kê lên bản vẽ đang mở.</summary>
        public static void PlaceTable(SiteTableInfo t) => PlaceTableKind(t.Id, t.IsLegend);

        private void PlaceTable_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing when no table is selected.
            if (_vm.SelectedTable is SiteTableInfo t) PlaceTable(t);
        }

        /// <summary>Mở hộp soạn chú thích/bảng thống kê.</summary>
        public static async void SchedEdit(string kind, string? create = null)
        {
            try
            {
                // The argument order is create, then kind. Editing passes create as null with an
                // existing id, while SchedNew_Click passes a null kind with create set to "legend"
                // or "table".
                var (ok, error) = await PlanViewService.CreateLegendOrTableAsync(create, kind);
                if (!ok) BTMessage.Show(error ?? "Chưa mở được hộp soạn.", MessageInfo.Information, MessageButtons.OK, "Chú thích, bảng thống kê", null);
            }
            catch (Exception ex)
            {
                BTMessage.ShowError("Chưa mở được hộp soạn chú thích, bảng thống kê.\n\n" + ex.Message, ex);
            }
        }

        private void SchedReset_Click(object sender, RoutedEventArgs e)
        {
            // Reset is offered only for tables that have a catalog template. Other tables return
            // without a prompt.
            if (_vm.SelectedTable is not SiteTableInfo t || !BeltarixScheduleCatalog.Has(t.Id)) return;
            if (!BTMessage.Confirm("Đặt lại bảng thống kê \"" + t.Name + "\" theo mẫu của GalvoFen?\n\nCột, nhóm, Filter, định mức đã gán của bảng này sẽ bỏ. Bảng trên các tờ đổi theo.\nNếu bảng đang mở ở 1 tab thì đóng tab đó rồi nhấp đúp để mở lại.", "Bảng thống kê", Window.GetWindow(this), MessageInfo.Question, true)) return;
            // Runs only after the user confirms that columns, groups, filters and assigned norms
            // are dropped.
            BeltarixScheduleCatalog.Reset(t.Id);
        }

        private void SchedOpen_Click(object sender, RoutedEventArgs e)
        {
            if (_vm.SelectedTable is SiteTableInfo t) BeltarixScheduleCatalog.TryOpen(t.Id);
        }

        private void SchedEdit_Click(object sender, RoutedEventArgs e)
        {
            if (_vm.SelectedTable is SiteTableInfo t) SchedEdit(t.Id);
        }

        private void SchedNew_Click(object sender, RoutedEventArgs e)
        {
            // Any Tag other than "legend", including a missing one, creates a table.
            SchedEdit(null, ((FrameworkElement)MenuSchedNew).Tag as string == "legend" ? "legend" : "table");
        }

        private async void SchedCopy_Click(object sender, RoutedEventArgs e)
        {
            if (_vm.SelectedTable is not SiteTableInfo t) return;
            try
            {
                // On success the copy's id is returned; if the id is null or empty, nothing is
                // opened.
                var (ok, error, id) = await PlanViewService.SchedCopyAsync(t.Id);
                if (!ok) { BTMessage.Show(error ?? "Chưa nhân bản được.", MessageInfo.Information, MessageButtons.OK, "Chú thích, bảng thống kê", null); return; }
                if (!string.IsNullOrEmpty(id)) SchedEdit(id);
            }
            catch (Exception ex)
            {
                BTMessage.ShowError("Chưa nhân bản được.\n\n" + ex.Message, ex);
            }
        }

        private async void SchedRemove_Click(object sender, RoutedEventArgs e)
        {
            // Only user-made or edited entries can be removed; built-in unedited ones return
            // silently.
            if (_vm.SelectedTable is not SiteTableInfo t || (!t.IsUser && !t.IsEdited)) return;
            string kind = t.IsLegend ? "chú thích" : "bảng";
            // A user entry is deleted as a template. An edited built-in one is reverted to the
            // default, and every sheet showing it changes.
            string msg = t.IsUser
                ? "Xoá mẫu \"" + t.Name + "\" khỏi dự án?\n\nKhung " + kind + " đã đặt trên tờ (nếu có) sẽ báo mẫu không còn, xoá khung đó trên tờ."
                : "Bỏ phần đã sửa của " + kind + " \"" + t.Name + "\", về mặc định của GalvoFen?\n\nMọi tờ đang đặt " + kind + " này đổi theo.";
            // Any answer but Yes, including closing the box, cancels.
            if (BTMessage.Show(msg, "Chú thích, bảng thống kê", MessageButtons.YesNo, MessageInfo.Question, MessageResult.None) != MessageResult.Yes) return;
            try
            {
                var (ok, error) = await PlanViewService.SchedRemoveAsync(t.Id);
                if (!ok) BTMessage.Show(error ?? "Chưa thực hiện được.", MessageInfo.Information, MessageButtons.OK, "Chú thích, bảng thống kê", null);
            }
            catch (Exception ex)
            {
                BTMessage.ShowError("Chưa thực hiện được.\n\n" + ex.Message, ex);
            }
        }

        /// <summary>
        /// window is passed through unchanged; the menu offers false for opening in place and true
        /// for a separate window.
        /// </summary>
        public static async void OpenPersp(PerspectiveDef def, bool window)
        {
            try
            {
                var (ok, error) = await PerspectiveService.OpenAsync(def, window);
                // A failure with an empty error stays silent here. OpenPlan instead falls back to
                // a generic message.
                if (!ok && !string.IsNullOrEmpty(error))
                    BTMessage.Show(error, MessageInfo.Information, MessageButtons.OK, "Phối cảnh", null);
            }
            catch (Exception ex) { BTMessage.ShowError("Không mở được phối cảnh.\n\n" + ex.Message, ex); }
        }

        private void OpenPersp_Click(object sender, RoutedEventArgs e)
        {
            if (_vm.SelectedPersp is PerspectiveDef p) OpenPersp(p, false);
        }

        private void OpenPerspWindow_Click(object sender, RoutedEventArgs e)
        {
            if (_vm.SelectedPersp is PerspectiveDef p) OpenPersp(p, true);
        }

        private async void DupPersp_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // With no perspective selected, the main perspective is duplicated; when there is
                // no main one either, nothing happens.
                var src = _vm.SelectedPersp ?? PerspectiveService.Views.FirstOrDefault(v => v.IsMain);
                if (src == null) return;
                var copy = await PerspectiveService.DuplicateAsync(src);
                if (copy != null) OpenPersp(copy, false);
            }
            catch (Exception ex) { BTMessage.ShowError("Không nhân bản được phối cảnh.\n\n" + ex.Message, ex); }
        }

        private void VgPersp_Click(object sender, RoutedEventArgs e)
        {
            if (_vm.SelectedPersp is PerspectiveDef p) PerspectiveService.OpenVg(p);
        }

        private void RenamePersp_Click(object sender, RoutedEventArgs e)
        {
            // The main perspective keeps its name. Cancel or blank input leaves the name
            // unchanged, and the new name is trimmed.
            if (_vm.SelectedPersp is not PerspectiveDef p || p.IsMain) return;
            var dlg = new GalvoFen.Panels.SimpleTextInputDialog("Đổi tên phối cảnh", "Tên phối cảnh:", p.Name) { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() != true || string.IsNullOrWhiteSpace(dlg.InputText)) return;
            PerspectiveService.Rename(p, dlg.InputText.Trim());
        }

        private void DeletePersp_Click(object sender, RoutedEventArgs e)
        {
            // The main perspective cannot be deleted; the confirmation warns that its viewports on
            // sheets go too.
            if (_vm.SelectedPersp is not PerspectiveDef p || p.IsMain) return;
            if (!BTMessage.Confirm("Xóa phối cảnh \"" + p.Name + "\"?\n\nKhung nhìn của phối cảnh này trên tờ bản vẽ (nếu có) cũng xoá theo.", "Xác nhận xóa", null, MessageInfo.Warning, true))
                return;
            PerspectiveService.Delete(p);
        }

        public static async void OpenPlan(PlanViewDef def, bool window)
        {
            try
            {
                var (ok, error) = await PlanViewService.OpenAsync(def, window);
                // A null error is replaced by a generic message, so every failure is reported.
                if (!ok) BTMessage.Show(error ?? "Không mở được mặt bằng.", MessageInfo.Information, MessageButtons.OK, "Mặt bằng 2D", null);
            }
            catch (Exception ex) { BTMessage.ShowError("Không mở được mặt bằng.\n\n" + ex.Message, ex); }
        }

        private void OpenPlan_Click(object sender, RoutedEventArgs e)
        {
            if (_vm.SelectedPlan is PlanViewDef p) OpenPlan(p, false);
        }

        private void OpenPlanWindow_Click(object sender, RoutedEventArgs e)
        {
            if (_vm.SelectedPlan is PlanViewDef p) OpenPlan(p, true);
        }

        private void NewPlans_Click(object sender, RoutedEventArgs e)
        {
            object sel = Tree.SelectedItem;
            // The plan kind code comes from the selection. A selected plan gives "ar" for
            // architectural and "rc" for ceiling, and the matching group node gives the same
            // codes. Anything else gives "". Example: selecting the ceiling plans group passes
            // "rc".
            string arch = sel is PlanViewDef sp ? (sp.IsArchPlan ? "ar" : sp.IsCeilPlan ? "rc" : "") : sel == (object)NodeArchPlans ? "ar" : sel == (object)NodeCeilPlans ? "rc" : "";
            PlanCreateWIN.ShowFor(Window.GetWindow(this), arch);
        }

        /// <summary>Nhân bản view đang chọn theo chế độ trong Tag của mục menu ("dup", "detail", "dep");
        /// cây lia tới view mới khi không lọc.</summary>
        private async void DupView_Click(object sender, RoutedEventArgs e)
        {
            // Sheets are excluded. The sender must carry a string Tag naming the mode, otherwise
            // the click is ignored.
            if (_vm.SelectedPlan is not PlanViewDef p || p.IsSheet || (sender as FrameworkElement)?.Tag is not string mode) return;
            try
            {
                var (made, error) = await PlanViewService.DuplicateViewAsync(p, mode);
                if (made == null) { BTMessage.Show(error ?? "Không nhân bản được view.", MessageInfo.Information, MessageButtons.OK, "Nhân bản view", null); return; }
                // The new view's key is stored before the refresh. With a filter active it is
                // null, so no view is revealed.
                _revealKey = _vm.FilterActive ? null : made.Key;
                _vm.Refresh();
            }
            catch (Exception ex) { BTMessage.ShowError("Không nhân bản được view.\n\n" + ex.Message, ex); }
        }

        private async void RenameView_Click(object sender, RoutedEventArgs e)
        {
            if (_vm.SelectedPlan is not PlanViewDef p || p.IsSheet) return;
            // The label chain is callout, elevation, section, then "view" for a child that is
            // section-like or neither architectural nor ceiling, else plan. Example: a duplicated
            // ceiling plan that is not section-like is labelled as a plan.
            string what = p.IsCallout ? "chi tiết" : p.IsElevation ? "mặt đứng" : p.IsSection ? "mặt cắt" : (p.IsChild && (p.IsSectionLike || (!p.IsArchPlan && !p.IsCeilPlan))) ? "view" : "mặt bằng";
            var dlg = new GalvoFen.Panels.SimpleTextInputDialog("Đổi tên " + what, "Tên " + what + ":", p.Name) { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() != true || string.IsNullOrWhiteSpace(dlg.InputText)) return;
            try
            {
                var (ok, error) = await PlanViewService.RenameViewAsync(p, dlg.InputText.Trim());
                // An empty error leaves a failed rename silent.
                if (!ok && !string.IsNullOrEmpty(error))
                    BTMessage.Show(error, MessageInfo.Information, MessageButtons.OK, "Đổi tên " + what, null);
            }
            catch (Exception ex) { BTMessage.ShowError("Không đổi được tên.\n\n" + ex.Message, ex); }
        }

        private async void DeleteSection_Click(object sender, RoutedEventArgs e)
        {
            // Elevations pass this check when IsSection is set; they are then named by their bare
            // name, while sections get a "Mặt cắt" prefix.
            if (_vm.SelectedPlan is not PlanViewDef p || !p.IsSection) return;
            string what = p.IsElevation ? "mặt đứng" : "mặt cắt";
            string label = p.IsElevation ? p.Name : "Mặt cắt " + p.Name;
            string msg = "Xóa " + label + "?";
            if (p.SheetRef.Length > 0) msg += "\n\nView đang đặt ở tờ " + p.SheetRef + ": khung nhìn trên tờ cũng bị bỏ.";
            // The counts only build the warning. Duplicates whose root key is this view and
            // callouts whose parent's root is this view are counted. Example: 2 duplicates and 1
            // callout add two extra paragraphs.
            int subCount = PlanViewService.Children.Count(c => PlanViewService.RootOf(c.Key) == p.Key);
            int calOut = PlanViewService.Callouts.Count(c => PlanViewService.RootOf(c.Parent) == p.Key);
            if (subCount > 0) msg += $"\n\n{subCount} view nhân bản của {what} này cũng bị xóa.";
            if (calOut > 0) msg += $"\n\n{calOut} chi tiết vẽ trên {what} này cũng bị xóa.";
            // The warning always ends by saying the view's own text, dimensions and sketch lines
            // cannot be restored.
            msg += "\n\nChữ, kích thước, nét phác riêng của view cũng bị xóa (không hoàn tác được).";
            if (!BTMessage.Confirm(msg, "Xác nhận xóa", null, MessageInfo.Warning, true))
                return;
            try
            {
                var (ok, error) = await PlanViewService.DeleteSectionAsync(p);
                if (!ok && !string.IsNullOrEmpty(error))
                    BTMessage.Show(error, MessageInfo.Information, MessageButtons.OK, "Xóa " + what, null);
            }
            catch (Exception ex) { BTMessage.ShowError("Không xóa được.\n\n" + ex.Message, ex); }
        }

        private async void ElevAxesName_Click(object sender, RoutedEventArgs e)
        {
            // Acts only on elevations; the name comes from the service, which uses the grid axes.
            if (_vm.SelectedPlan is not PlanViewDef p || !p.IsElevation) return;
            try
            {
                var (ok, error) = await PlanViewService.NameElevationByAxesAsync(p);
                if (!ok && !string.IsNullOrEmpty(error))
                    BTMessage.Show(error, MessageInfo.Information, MessageButtons.OK, "Đặt tên theo trục", null);
            }
            catch (Exception ex) { BTMessage.ShowError("Không đặt được tên.\n\n" + ex.Message, ex); }
        }

        private async void ElevReset_Click(object sender, RoutedEventArgs e)
        {
            // The confirmation is asked only when at least one elevation exists. With none, they
            // are recreated without a prompt.
            if (PlanViewService.Elevations.Any(p => p.IsElevation))
                if (!BTMessage.Confirm("Đặt lại 4 mặt đứng Bắc, Nam, Đông, Tây theo mô hình và Bắc dự án hiện tại?\n\nĐường mặt đứng, sâu nhìn, vùng cắt của 4 mặt đứng tự tạo đặt lại theo công trình. Tên, tờ đang đặt giữ nguyên; chữ, kích thước đã ghi trên mặt đứng có thể lệch nếu công trình đã đổi chỗ. Hướng nào đã xóa thì tạo lại. Mặt đứng nhân bản không đổi.", "Tạo lại 4 mặt đứng", null, MessageInfo.Question, true))
                    return;
            try
            {
                // Only the message part of the result is used, and it is shown whenever it is
                // non-empty, on success or failure.
                var (_, _, msg) = await PlanViewService.RecreateElevationsAsync();
                if (!string.IsNullOrEmpty(msg))
                    BTMessage.Show(msg, MessageInfo.Information, MessageButtons.OK, "Mặt đứng", null);
            }
            catch (Exception ex) { BTMessage.ShowError("Không tạo được mặt đứng.\n\n" + ex.Message, ex); }
        }

        private async void DeleteView_Click(object sender, RoutedEventArgs e)
        {
            // Only child views are removed here; sections and sheets have their own handlers.
            if (_vm.SelectedPlan is not PlanViewDef p || !p.IsChild) return;
            string msg = "Xóa view \"" + p.Name + "\"?";
            if (p.SheetRef.Length > 0) msg += "\n\nView đang đặt ở tờ " + p.SheetRef + ": khung nhìn trên tờ cũng bị bỏ.";
            // Dependents are mentioned only when the view is independent and has kids.
            if (p.Independent && p.Kids.Count > 0)
                msg += $"\n\n{p.Kids.Count} view phụ thuộc của nó cũng bị xóa.";
            msg += "\n\nChữ, kích thước, tag, nét phác riêng của view này cũng bị xóa (không hoàn tác được).";
            if (!BTMessage.Confirm(msg, "Xác nhận xóa", null, MessageInfo.Warning, true))
                return;
            // No result is checked, so only an exception reports a failure.
            try { await PlanViewService.DeleteChildAsync(p); }
            catch (Exception ex) { BTMessage.ShowError("Không xóa được view.\n\n" + ex.Message, ex); }
        }

        private void RefreshPlans_Click(object sender, RoutedEventArgs e)
        {
            // Level data is invalidated before the plans are refreshed. Any exception is
            // swallowed, so a failed refresh shows nothing.
            try { AnimLevelService.Invalidate(); PlanViewService.RefreshPlans(); }
            catch (Exception) { }
        }

        private async void NewSheet_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The number comes from the sheet count. Example: with 4 sheets, n is 5 and the
                // number is "KT-105". The title prompt defaults to "MẶT BẰNG".
                int n = PlanViewService.Sheets.Count + 1;
                var dlg = new GalvoFen.Panels.SimpleTextInputDialog("Tạo bản vẽ mới", "Tên bản vẽ:", "MẶT BẰNG") { Owner = Window.GetWindow(this) };
                if (dlg.ShowDialog() != true || string.IsNullOrWhiteSpace(dlg.InputText)) return;
                string num = "KT-" + (100 + n);
                string title = dlg.InputText.Trim();
                // A null result means no sheet was made, and the message asks the user to wait for
                // the model to finish loading.
                if (await PlanViewService.CreateSheetAsync(num, title) == null)
                    BTMessage.Show("Không tạo được bản vẽ. Hãy đợi mô hình nạp xong rồi thử lại.", MessageInfo.Information, MessageButtons.OK, "Bản vẽ", null);
            }
            catch (Exception ex) { BTMessage.ShowError("Không tạo được bản vẽ.\n\n" + ex.Message, ex); }
        }

        private void NewSiteSheets_Click(object sender, RoutedEventArgs e)
        {
            // The site, excavation and shoring sheet commands each open their own
            // SiteSheetCreateWIN variant and report only failures to open it.
            try { SiteSheetCreateWIN.ShowFor(Window.GetWindow(this)); }
            catch (Exception ex) { BTMessage.ShowError("Không mở được cửa sổ Tạo bản vẽ công trường.\n\n" + ex.Message, ex); }
        }

        private void NewDigSheets_Click(object sender, RoutedEventArgs e)
        {
            try { SiteSheetCreateWIN.ShowDigFor(Window.GetWindow(this)); }
            catch (Exception ex) { BTMessage.ShowError("Không mở được cửa sổ Tạo bản vẽ biện pháp đào đất.\n\n" + ex.Message, ex); }
        }

        private void NewShoreSheets_Click(object sender, RoutedEventArgs e)
        {
            try { SiteSheetCreateWIN.ShowShoreFor(Window.GetWindow(this)); }
            catch (Exception ex) { BTMessage.ShowError("Không mở được cửa sổ Tạo bản vẽ hệ chống.\n\n" + ex.Message, ex); }
        }

        private async void RenameSheet_Click(object sender, RoutedEventArgs e)
        {
            if (_vm.SelectedPlan is not PlanViewDef p || !p.IsSheet) return;
            try
            {
                // Cancelling either prompt aborts the rename. Blank input is not rejected, and a
                // null InputText falls back to the current number or title.
                var dlgNum = new GalvoFen.Panels.SimpleTextInputDialog("Đổi tên bản vẽ", "Ký hiệu bản vẽ:", p.Number) { Owner = Window.GetWindow(this) };
                if (dlgNum.ShowDialog() != true) return;
                var dlgTitle = new GalvoFen.Panels.SimpleTextInputDialog("Đổi tên bản vẽ", "Tên bản vẽ:", p.Name) { Owner = Window.GetWindow(this) };
                if (dlgTitle.ShowDialog() != true) return;
                await PlanViewService.RenameSheetAsync(p, (dlgNum.InputText ?? p.Number).Trim(), (dlgTitle.InputText ?? p.Name).Trim());
            }
            catch (Exception) { }
        }

        private async void DeleteSheet_Click(object sender, RoutedEventArgs e)
        {
            if (_vm.SelectedPlan is not PlanViewDef p || !p.IsSheet) return;
            // The confirmation shows the sheet's Display text.
            if (!BTMessage.Confirm("Xóa bản vẽ \"" + p.Display + "\"?", "Xác nhận xóa", null, MessageInfo.Warning, true))
                return;
            // Like the rename, a failed delete is swallowed without a message.
            try { await PlanViewService.DeleteSheetAsync(p); }
            catch (Exception) { }
        }

        public ProjectBrowserUC()
        {
            InitializeComponent();
            // Entries whose control has been collected are pruned before this instance is added,
            // so the list holds only live browsers.
            _live.RemoveAll(w => !w.TryGetTarget(out _));
            _live.Add(new WeakReference<ProjectBrowserUC>(this));
            // Load and unload handlers are attached after the component tree is built.
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }
    }
}
