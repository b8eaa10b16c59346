using GalvoFen.Anim4D;
using GalvoFen.Browsers;
using GalvoFen.Panels;
using GalvoFen.Plan;
using GalvoFen.Schedules;
using GalvoFen.Services;
using GalvoFen.ViewModels;
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Threading;

namespace GalvoFen
{
    public partial class ProjectBrowserUC : UserControl
    {
        /// <summary>Bỏ tiền tố tự sinh ("Trần - " / "Kiến trúc - ") khỏi tên các mặt bằng độc lập
        /// của loại trong Tag của mục menu, rồi báo số tên đã đổi.</summary>
        private async void StripPrefix_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is not string vt) return;
            var (done, failed) = await PlanViewService.StripAutoPrefixAsync(vt);
            // No name carried the prefix: the user is told and nothing is renamed.
            if (done == 0 && failed == 0) { BTMessage.Warn("Không có mặt bằng nào còn tiền tố \"" + PrefixOf(vt).TrimEnd() + "\"."); return; }
            BTMessage.Show("Đã bỏ tiền tố ở " + done + " mặt bằng" + (failed > 0 ? ", " + failed + " mặt bằng chưa đổi được." : "."),
                failed > 0 ? MessageInfo.Warning : MessageInfo.Information);
        }

        // ===== Bảng thống kê (Quantity Schedule) — §9.10 ==========================
        private static IEnumerable<QuantityScheduleDefinition> UserQtos()
            => ScheduleService.Instance.Definitions
                .Where(d => !d.Id.StartsWith("galvofen-", StringComparison.Ordinal));  // bỏ các bảng có sẵn

        /// <summary>Mở BẢNG THỐNG KÊ trong tab riêng (ScheduleUC), tiêu đề "📊 " + tên bảng.</summary>
        public static void OpenQuantitySchedule(QuantityScheduleDefinition def)
        {
            var vm = MainVM.Instance;
            if (vm is null || def is null) return;
            var title = "📊 " + def.Name;
            vm.OpenUserControlTab(title, () => new ScheduleUC(def));
            // Tab của bảng vừa mở → đưa sang nhóm 3D.
            if (vm.ActiveTab is { } tb && tb.Title == title) tb.Group = "3D";
        }

        /// <summary>TAB mở sẵn của đúng bảng: so theo Id; so cả tiêu đề cho tab không mở
        /// qua OpenQuantitySchedule.</summary>
        private static EditorTab? TabOf(QuantityScheduleDefinition def)
        {
            var vm = MainVM.Instance;
            if (vm is null) return null;
            // Matches by Id first, because the title goes stale after a rename. The title match
            // covers tabs whose content is not a ScheduleUC. It finds only the first match of each
            // kind.
            return vm.EditorTabs.FirstOrDefault(t =>
                       t.CustomContent is ScheduleUC u && u.Definition.Id == def.Id)
                   ?? vm.EditorTabs.FirstOrDefault(t => t.Title == "📊 " + def.Name);
        }

        /// <summary>Mở panel Dự án (nhánh bảng thống kê) rồi chọn bảng trên cây của
        /// từng Project Browser đang hiện.</summary>
        public static void RevealSchedule(QuantityScheduleDefinition? def)
        {
            if (def is null) return;
            // Failing to show the dock panel is ignored; the tree selection below still runs on
            // every browser that is shown.
            try { MainWindow.Instance?.ShowDockPanelPublic("qto"); } catch { }
            // Chọn trên CHÍNH CÂY của từng Project Browser đang mở, sau khi panel đã mở.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null) return;   // chỉ chạy trong app
            dispatcher.BeginInvoke(() =>
            {
                foreach (var browser in LiveShown())
                    browser.SelectSchedule(def, retry: true);
            }, DispatcherPriority.Loaded);
        }

        /// <summary>Chọn bảng trên CÂY của CHÍNH đối tượng này. Nhánh ẩn bởi bộ lọc → xóa
        /// lọc rồi chọn. Chưa có container của bảng thì thử lại một nhịp.</summary>
        private void SelectSchedule(QuantityScheduleDefinition def, bool retry)
        {
            if (_vm is null) return;
            try
            {
                // If an active filter hides this schedule, the filter is cleared first, because
                // the hidden branch has no container to select.
                if (_vm.FilterActive && !_vm.QtoShown.Contains(def)) ClearFilter();
                NodeQuantities.IsExpanded = true;
                NodeIfcQty.IsExpanded = true;
                // Forces layout so the expanded branch generates its item containers before
                // ContainerFromItem is called; without it the lookup usually returns null.
                NodeIfcQty.UpdateLayout();
                if (NodeIfcQty.ItemContainerGenerator
                        .ContainerFromItem(def) is TreeViewItem tvi)
                {
                    tvi.IsSelected = true;
                    tvi.BringIntoView();
                }
                else if (retry)
                    Dispatcher.BeginInvoke(() => SelectSchedule(def, retry: false),
                                           DispatcherPriority.Background);
            }
            catch (Exception) { /* chọn là phần phụ */ }
        }

        /// <summary>Hộp tạo mới: tên + nguồn trống/mẫu + vật mẫu (nhóm/chỉ phần tử đơn,
        /// xem ScheduleWIN.Result) → lưu → mở tab soạn bảng.</summary>
        private void ShowNewScheduleDialog()
        {
            var w = new ScheduleWIN { Owner = Window.GetWindow(this) };
            // A result is stored only when the dialog returns true and gives a definition.
            // Cancelling stores nothing.
            if (w.ShowDialog() != true || w.Result is null) return;
            ScheduleService.Instance.Add(w.Result);
            OpenQuantitySchedule(w.Result);
            RevealSchedule(w.Result);
        }

        private void NewSchedule_Click(object sender, RoutedEventArgs e) => ShowNewScheduleDialog();

        private void NewScheduleTpl_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is string id) NewScheduleFromTemplate(id);
        }

        /// <summary>Tạo bảng mẫu: dựng từ BeltarixScheduleCatalog, đặt tên chống trùng, mở tab.
        /// Trả null nếu lỗi (đã báo).</summary>
        public static GalvoFen.Schedules.QuantityScheduleDefinition? NewScheduleFromTemplate(string id)
        {
            try
            {
                var def = GalvoFen.Schedules.BeltarixScheduleCatalog.NewFromTemplate(
                    id, UserQtos().Select(d => d.Name));
                // A null result means no schedule was built, so nothing is opened or reported.
                if (def is null) return null;
                OpenQuantitySchedule(def);
                RevealSchedule(def);
                GalvoFen.Services.Bim3dUndoService.Report(
                    $"Đã tạo \"{def.Name}\". F2 để đổi tên; Sửa bảng thống kê để đổi cột, nhóm.");
                return def;
            }
            catch (Exception ex)
            {
                BTMessage.ShowError("Không tạo được bảng thống kê.\n\n" + ex.Message, ex);
                return null;
            }
        }

        private void QtoOpen_Click(object sender, RoutedEventArgs e)
        {
            if (_vm.SelectedItem is { } def) OpenQuantitySchedule(def);
        }
        /// <summary>Các phím tắt nhánh BẢNG THỐNG KÊ (Enter mở bảng, F2 đổi tên,
        /// Delete xóa). Trả true nếu đã xử lý.</summary>
        private bool QtoKeyDown(Key key, QuantityScheduleDefinition def)
        {
            switch (key)
            {
                case Key.Enter: OpenQuantitySchedule(def); return true;
                case Key.F2: RenameQto(def); return true;
                case Key.Delete: DeleteQto(def); return true;
            }
            return false;
        }

        /// <summary>SỬA BẢNG: mở bảng đã lưu, rồi sau khi tab dựng xong thì bung hộp soạn ⚙
        /// của bảng đó.</summary>
        private void EditSchedule_Click(object sender, RoutedEventArgs e)
        {
            if (_vm.SelectedItem is not { } def) return;
            // Edits the stored instance, not the tree item, so the tab and the editor box work on
            // what is saved.
            var stored = ScheduleService.Instance.Get(def.Id);
            if (stored is null) return;
            OpenQuantitySchedule(stored);
            // The editor box needs the tab's ScheduleUC and its view model, which exist only after
            // the tab is built, so the lookup is posted at Background priority.
            Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    var tab = TabOf(stored);
                    if (tab?.CustomContent is ScheduleUC uc && uc.DataContext is ScheduleUCVM ucv)
                        ucv.OnEditSchedule();
                }
                catch (Exception ex) { BTMessage.ShowError("Không mở được hộp sửa bảng thống kê.\n\n" + ex.Message, ex); }
            }, DispatcherPriority.Background);
        }

        private void QtoRename_Click(object sender, RoutedEventArgs e)
        {
            if (_vm.SelectedItem is { } def) RenameQto(def);
        }

        private void RenameQto(QuantityScheduleDefinition def)
        {
            var dlg = new GalvoFen.Panels.SimpleTextInputDialog(
                "Đổi tên bảng thống kê", "Tên bảng thống kê:", def.Name) { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() != true) return;
            var name = (dlg.InputText ?? "").Trim();
            // An empty name or an unchanged name is ignored without a message.
            if (name.Length == 0 || name == def.Name) return;
            // Pairs carry the Id so CheckName can skip this schedule's own entry and not report
            // its current name as taken.
            var taken = UserQtos().Select(d => (d.Id, d.Name));
            if (ProjectBrowserLogic.CheckName(name, def.Id, taken) is { } err)
            {
                BTMessage.Show(err, MessageInfo.Information, MessageButtons.OK, "Đổi tên bảng thống kê", null, MessageResult.None);
                return;
            }
            // Selects the stored instance when there is one, since the tree items are the stored
            // objects and a different copy would find no container.
            try { RenameSchedule(def, name); SelectSchedule(ScheduleService.Instance.Get(def.Id) ?? def, retry: true); }
            catch (Exception ex) { BTMessage.ShowError("Không đổi được tên.\n\n" + ex.Message, ex); }
        }

        /// <summary>Đổi tên bảng đồng bộ khắp nơi: bản đã lưu + bản đang mở trong tab
        /// (UC soạn giữ bản sao riêng — sửa cả hai, tránh auto-save ghi đè tên cũ) + tiêu
        /// đề tab + cây (refresh bind lại). Mọi đường đổi tên (F2 / Đổi tên từ menu / 🗂️
        /// Duyệt dự án) dùng chung ↔ sheet tham chiếu qua ID nên tên đổi không mất.</summary>
        public static void RenameSchedule(QuantityScheduleDefinition def, string name)
        {
            var stored = ScheduleService.Instance.Get(def.Id) ?? def;
            // Looks the tab up before the title changes, because the fallback match in TabOf
            // compares against the old "📊 " + name title.
            var tab = TabOf(stored);   // lần TRƯỚC khi đổi tiêu đề (so sánh title)
            // The open tab's editor can hold its own copy of the definition, so both copies get
            // the new name; otherwise its auto-save could write the old name back over the stored
            // one.
            if (tab?.CustomContent is ScheduleUC uc && !ReferenceEquals(uc.Definition, stored))
                uc.Definition.Name = name;
            stored.Name = name;
            ScheduleService.Instance.Update(stored);
            // Sheets refer to the schedule by Id, so they keep the link after a rename; this only
            // tells open sheets to redraw their table data with the new name.
            SheetScheduleBridge.NotifyChanged(stored.Id);  // TableData tờ mở phản ánh tên mới
            if (tab is not null)
                tab.Title = "📊 " + name;
            MainVM.Instance?.qtoVM.Refresh();
            Bim3dUndoService.Report($"Đã đổi tên bảng thống kê thành \"{name}\".");
        }

        private void QtoDuplicate_Click(object sender, RoutedEventArgs e)
        {
            if (_vm.SelectedItem is { } def) DuplicateQto(def);
        }

        /// <summary>Nhân bản một bảng (dùng chung cho menu và phím tắt) rồi chọn bản sao
        /// trên cây.</summary>
        private void DuplicateQto(QuantityScheduleDefinition def)
        {
            try
            {
                var dup = DuplicateSchedule(def);
                if (dup is null) return;
                SelectSchedule(dup, retry: true);   // chọn bản sao ngay
                Bim3dUndoService.Report($"Đã nhân bản thành \"{dup.Name}\". F2 để đổi tên.");
            }
            catch (Exception ex) { BTMessage.ShowError("Không nhân bản được bảng thống kê.\n\n" + ex.Message, ex); }
        }

        /// <summary>Lõi nhân bản: ghi các bản đang chờ lưu, lấy bản ĐANG LƯU, deep-copy qua
        /// JSON, Id mới, tên chống trùng, ngày tạo mới, rồi lưu.</summary>
        public static QuantityScheduleDefinition? DuplicateSchedule(QuantityScheduleDefinition def)
        {
            // Pending edits in open schedule editors are written first, so the copy is made from
            // the latest stored state. A failure here is ignored and the copy uses whatever is
            // stored.
            try { ScheduleUCVM.FlushAllPendingSaves(); } catch { }   // nguồn cũng phải mới nhất
            var src0 = ScheduleService.Instance.Get(def.Id) ?? def;
            // A JSON round trip gives a deep copy, so the copy shares no columns, groups or other
            // nested objects with the source. Members the serializer skips do not carry over.
            var json = System.Text.Json.JsonSerializer.Serialize(src0);
            var dup = System.Text.Json.JsonSerializer.Deserialize<QuantityScheduleDefinition>(json);
            if (dup is null) return null;
            // A fresh Id is required because sheets, tabs and the store all match schedules by Id;
            // keeping the source Id would make the two schedules collide.
            dup.Id = Guid.NewGuid().ToString();
            // The name is checked only against user schedules, because built-in ones are filtered
            // out by their "galvofen-" Id prefix.
            dup.Name = ProjectBrowserLogic.CopyName(src0.Name, UserQtos().Select(d => d.Name));
            dup.CreateAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
            ScheduleService.Instance.Add(dup);   // tự lưu kho
            return dup;
        }

        private void DeleteSchedule_Click(object sender, RoutedEventArgs e)
        {
            if (_vm.SelectedItem is { } def) DeleteQto(def);
        }

        private void DeleteQto(QuantityScheduleDefinition def)
        {
            if (!BTMessage.Confirm(
                    $"Xóa bảng thống kê \"{def.Name}\"?\n\nTab đang mở của bảng đóng lại; bảng đã đặt trên tờ sẽ báo bảng không còn (xoá khung đó trên tờ). Không hoàn tác được.",
                    "Xác nhận xóa")) return;
            var vm = MainVM.Instance;
            var t = TabOf(def);
            // The tab is closed before the schedule is removed, so it cannot save the deleted
            // schedule back to the store.
            if (vm is not null && t is not null) vm.EditorTabs.Remove(t);
            ScheduleService.Instance.Remove(def.Id);
            // Open sheets that embed this Id will show the table as deleted; sheet frames are not
            // removed here.
            SheetScheduleBridge.NotifyChanged(def.Id);  // tờ mở đang nhúng bảng → "(Bảng đã xoá)"
        }

        private void QtoPlace_Click(object sender, RoutedEventArgs e)
        {
            if (_vm.SelectedItem is { } d) PlaceTableKind(SheetScheduleBridge.DragKind(d), false);
        }

        // ---- Right-click: chọn nhánh hit TRƯỚC khi menu mở -------

        private void ViewItem_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only a click on the row itself counts, so a right click bubbling up from a child row
            // does not select the parent.
            if (sender is not TreeViewItem item || !IsHitRow(item, e)) return;
            item.IsSelected = true;
            item.Focus();
            // Leaves the event unhandled so the tree's default right-click handling, and with it
            // the context menu, still runs. The row is selected first so the menu opens for the
            // node under the pointer.
            e.Handled = false;   // không chặn bubbling hành vi mặc định
        }

        // ---- Context menu động cho cây -------------------------------------

        /// <summary>Tính hiện/ẩn và tiêu đề các mục menu chuột phải theo nhánh đang chọn
        /// (dùng chung).</summary>
        private void ViewsContextMenuOpeningBase(ContextMenuEventArgs e)
        {
            Visibility Vi(bool on) => on ? Visibility.Visible : Visibility.Collapsed;
            // Every item's visibility is recomputed on each opening, because the same menu serves
            // every kind of node and keeps whatever state the last opening left.
            var item = Tree.SelectedItem;

            MenuVgPersp.Visibility = Vi(item is PerspectiveDef);

            // Hidden up front; the quantity schedule items become visible again only at the end
            // for a schedule node.
            HideQtoMenu();
            var plan = item as PlanViewDef;
            bool isElevNode = item == (object)NodeElevations;
            MenuElevReset.Visibility = Vi(isElevNode || (plan?.IsElevation ?? false));
            MenuDeleteSec.Visibility = Vi(plan?.IsSection ?? false);
            MenuElevAxes.Visibility = Vi(plan?.IsElevation ?? false);
            if (plan?.IsSection == true)
                MenuDeleteSec.Header = plan.IsElevation ? "🗑  Xóa mặt đứng (Delete)" : "🗑  Xóa mặt cắt (Delete)";

            // The Elevations root shows only the reset item, so everything else is collapsed and
            // the method returns early.
            if (isElevNode)
            {
                foreach (var mi in Tree.ContextMenu.Items.OfType<Control>())
                    if (mi != MenuElevReset) mi.Visibility = Visibility.Collapsed;
                return;
            }

            bool isPerspRoot = item is PerspectiveDef || item == (object)NodePersp;
            var persp = item as PerspectiveDef;
            var tab = item as SiteTableInfo;
            bool onKind = tab is not null;   // dòng bảng / chú thích mặt bằng
            bool onKindNode = item == (object)NodeSiteTables || item == (object)NodeLegends
                              || item == (object)NodeShoreTables || item == (object)NodeDigTables;

            // === MENU BẢNG THỐNG KÊ MẶT BẰNG (nhánh bảng + dòng bảng) ===
            MenuPlaceTable.Visibility = MenuSchedEdit.Visibility = MenuSchedCopy.Visibility = Vi(onKind);
            MenuSchedOpen.Visibility = Vi(tab is not null && !tab.IsLegend
                                          && GalvoFen.Schedules.BeltarixScheduleCatalog.Has(tab.Id));
            MenuSchedReset.Visibility = MenuSchedOpen.Visibility;
            // The "(Enter)" hint is left off when the Open item is shown, because then Enter is
            // not the action that opens the editor box.
            MenuSchedEdit.Header = MenuSchedOpen.Visibility == Visibility.Visible ? "✏  Mở hộp soạn..." : "✏  Mở hộp soạn... (Enter)";
            MenuSchedNew.Visibility = Vi(onKind || onKindNode);
            // With no table row selected, the legend choice comes from whether the Legends root
            // itself is selected.
            bool isLegend = tab?.IsLegend ?? item == (object)NodeLegends;
            MenuSchedNew.Header = isLegend ? "➕  Tạo chú thích mới..." : "➕  Tạo bảng thống kê mặt bằng mới...";
            MenuSchedNew.Tag = isLegend ? "legend" : "table";
            // Only user templates or edited built-in ones can be removed or reset; an unedited
            // built-in has nothing to undo.
            bool removable = tab is not null && (tab.IsUser || tab.IsEdited);
            MenuSchedRemove.Visibility = SepSched.Visibility = Vi(removable);
            MenuSchedRemove.Header = tab?.IsUser == true ? "🗑  Xoá mẫu này" : "↺  Khôi phục mặc định";
            MenuSchedRemove.ToolTip = tab?.IsUser == true
                ? "Xoá mẫu khỏi dự án (bảng đã đặt trên tờ sẽ báo mẫu không còn, xoá khung đó trên tờ)."
                : "Bỏ phần đã sửa, về chú thích, bảng có sẵn của GalvoFen (mọi tờ đang đặt đổi theo).";
            // Table and legend nodes have their own menu group, so every view, sheet, perspective
            // and schedule item is collapsed here.
            if (onKind || onKindNode)
            {
                foreach (var c in new Control[] { MenuOpenPersp, MenuOpenPerspWindow, MenuDupPersp, MenuRenamePersp, MenuDeletePersp, SepPersp, MenuDupView, MenuDupDetail, MenuDupDep, MenuRenameView, MenuDeleteView,
                    MenuOpenPlan, MenuOpenPlanWindow, MenuNewPlans, MenuRefreshPlans, SepPlan,
                    MenuNewSheet, MenuSiteSheets, MenuShoreSheets, MenuDigSheets, MenuRenameSheet, MenuDeleteSheet, SepSheet,
                    MenuNewSchedule, MenuNewDoorSchedule, MenuNewWindowSchedule, MenuEditSchedule, MenuDeleteSchedule, SepSchedule })
                    c.Visibility = Visibility.Collapsed;
                return;
            }
            HideSchedMenu();

            // === PHỐI CẢNH + VIEW: mở, nhân bản, đổi tên, xóa ===
            MenuOpenPersp.Visibility = Vi(persp is not null);
            MenuOpenPersp.Header = persp?.IsMain == true
                ? "◈  Mở 3D View (Enter)" : "📷  Mở phối cảnh (Enter)";
            MenuOpenPerspWindow.Visibility = Vi(persp is not null && !persp.IsMain);
            MenuDupPersp.Visibility = Vi(isPerspRoot);
            MenuDupPersp.Header = persp is null
                ? "⧉  Tạo phối cảnh từ 3D View" : "⧉  Nhân bản (Duplicate)";
            MenuRenamePersp.Visibility = MenuDeletePersp.Visibility =
                Vi(persp is not null && !persp.IsMain);
            SepPersp.Visibility = Visibility.Collapsed;
            MenuDupView.Visibility = MenuDupDetail.Visibility = MenuDupDep.Visibility =
                Vi(!isPerspRoot && plan is not null && !plan.IsSheet && !plan.IsCallout);
            MenuDupDep.Header = plan is not null && plan.IsDependent
                ? "↳  Tạo view phụ thuộc khác (cùng view gốc)" : "↳  Tạo view phụ thuộc (as Dependent)";
            MenuRenameView.Visibility = Vi(!isPerspRoot && plan is not null && !plan.IsSheet);
            MenuRenameView.Header = plan is null ? "✏  Đổi tên (F2)"
                : plan.IsCallout ? "✏  Đổi tên chi tiết (F2)"
                : plan.IsElevation ? "✏  Đổi tên mặt đứng (F2)"
                : plan.IsSection ? "✏  Đổi tên mặt cắt (F2)"
                : (plan.IsChild && plan.IsSectionLike) ? "✏  Đổi tên view (F2)"
                : (plan.IsChild && !plan.IsArchPlan && !plan.IsCeilPlan) ? "✏  Đổi tên view (F2)"
                : "✏  Đổi tên mặt bằng (F2)";
            MenuDeleteView.Visibility = Vi(!isPerspRoot && plan is not null && plan.IsChild);

            // Perspective nodes use only the perspective items above; the plan, sheet and schedule
            // groups are collapsed.
            if (isPerspRoot)
            {
                MenuOpenPlan.Visibility = MenuOpenPlanWindow.Visibility = MenuRefreshPlans.Visibility =
                    SepPlan.Visibility = MenuNewPlans.Visibility = Visibility.Collapsed;
                MenuNewSheet.Visibility = MenuRenameSheet.Visibility = MenuDeleteSheet.Visibility =
                    SepSheet.Visibility = Visibility.Collapsed;
                MenuSiteSheets.Visibility = MenuShoreSheets.Visibility = MenuDigSheets.Visibility = Visibility.Collapsed;
                MenuNewSchedule.Visibility = MenuEditSchedule.Visibility = MenuDeleteSchedule.Visibility =
                    SepSchedule.Visibility = Visibility.Collapsed;
                MenuNewDoorSchedule.Visibility = MenuNewWindowSchedule.Visibility = Visibility.Collapsed;
                return;
            }

            bool onSheet = plan is not null && plan.IsSheet;
            bool onPlansNode = onSheet || item == (object)NodeSheets;
            // The Sections, Callouts and DocViews roots get no menu items at all.
            if (item == (object)NodeSections || item == (object)NodeCallouts || item == (object)NodeDocViews)
            {
                foreach (var mi in Tree.ContextMenu.Items.OfType<Control>())
                    mi.Visibility = Visibility.Collapsed;
                return;
            }

            // === NHÓM MẶT BẰNG ===
            bool onPlanView = !onPlansNode && (item is PlanViewDef || IsPlanRoot(item));
            Visibility planVis = Vi(onPlanView);
            // Schedule items show on any node that is neither a plan view nor part of the sheet
            // branch.
            Visibility schedVis = onPlanView || onPlansNode ? Visibility.Collapsed : Visibility.Visible;
            Visibility sheetVis = Vi(onPlansNode);
            MenuOpenPlan.Visibility = MenuOpenPlanWindow.Visibility = Vi(item is PlanViewDef);
            MenuOpenPlan.Header = onSheet ? "📄  Mở bản vẽ (Enter)"
                : plan?.IsCallout == true ? "🔎  Mở chi tiết (Enter)"
                : plan?.IsElevationLike == true ? "⌂  Mở mặt đứng (Enter)"
                : plan?.IsSectionLike == true ? "✂  Mở mặt cắt (Enter)"
                : plan?.IsChild == true ? "🗺  Mở view (Enter)"
                : "🗺  Mở mặt bằng (Enter)";
            MenuRefreshPlans.Visibility = planVis;
            MenuNewPlans.Visibility = Vi(onPlanView
                && (plan is null || (!plan.IsSectionLike && !plan.IsCallout)));  // mặt cắt / chi tiết không tạo mặt bằng mới
            SepPlan.Visibility = Vi(onSheet);

            // === NHÓM TỜ ===
            MenuNewSheet.Visibility = sheetVis;
            MenuSiteSheets.Visibility = sheetVis;
            MenuShoreSheets.Visibility = sheetVis;
            MenuDigSheets.Visibility = sheetVis;
            MenuRenameSheet.Visibility = MenuDeleteSheet.Visibility = Vi(onSheet);
            SepSheet.Visibility = Visibility.Collapsed;

            // === NHÓM BẢNG THỐNG KÊ ===
            bool onQto = schedVis == Visibility.Visible && item is QuantityScheduleDefinition;
            MenuQtoOpen.Visibility = MenuQtoRename.Visibility = MenuQtoDup.Visibility = MenuQtoPlace.Visibility = Vi(onQto);
            MenuEditSchedule.Visibility = MenuDeleteSchedule.Visibility = SepSchedule.Visibility = Vi(onQto);
            MenuEditSchedule.IsEnabled = MenuDeleteSchedule.IsEnabled = onQto;
            MenuNewSchedule.Visibility = schedVis;
            MenuNewDoorSchedule.Visibility =
                MenuNewWindowSchedule.Visibility = schedVis;
        }

        /// <summary>Ẩn cụm menu "Bảng thống kê mặt bằng" (chỉ nhánh bảng mặt bằng mới có).</summary>
        private void HideSchedMenu() {
            foreach (var c in new Control[] { MenuSchedOpen, MenuSchedReset, MenuPlaceTable, MenuSchedEdit, MenuSchedNew, MenuSchedCopy, SepSched, MenuSchedRemove })
                c.Visibility = Visibility.Collapsed;
        }
    }
}
