/*
 * Lets the user edit a project's list of compensation items. Each item is a parent group
 * (IsParent), a child tied to a group by ParentCode, or a loose item with an empty ParentCode. The
 * control subscribes to the project's CompensationItems collection so that the five "add child"
 * buttons are enabled only while their parent code is present in that list. Add, duplicate, delete
 * and template actions all change that one shared collection and then call RequestSave. New
 * children are numbered by NextChildCode and inserted by InsertChildAfterGroup so they sit after
 * their group. The file also holds a converter that turns a category into the registry's colour
 * brush.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using GalvoFen.Models;
using GalvoFen.Services;

namespace GalvoFen.Estimate
{
    /// <summary>
    /// Looks up the category's hex colour in CompensationRegistry and parses it into a Brush. If
    /// the parse throws for any reason, the cell falls back to gray.
    /// </summary>
    public class BtCategoryToColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string hex = CompensationRegistry.GetColorByCategory(value as string);
            try { return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(hex); }
            catch { return System.Windows.Media.Brushes.Gray; }
        }
        /// <summary>
        /// One-way only: a value edited on the target side is never written back.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
    }

    public partial class CompensationTabUC : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Holds the collection that currently has OnItemsCollectionChanged attached. This lets the
        /// handler be detached when the project or its list is replaced.
        /// </summary>
        private INotifyCollectionChanged _hookedCol;

        public CompensationTabUC()
        {
            InitializeComponent();
            // Hook CollectionChanged ngay từ Loaded (gọi sớm, không phụ thuộc
            // IsVisibleChanged đôi khi không fire khi user chuyển tab — gây nút
            // "+ DAT" / "+ TS" / "+ HT" mờ vĩnh viễn dù user đã có MÃ BT trong bảng).
            Loaded += (_, __) => HookCollection();
            // Several triggers can call HookCollection for the same list. The reference check
            // inside it keeps the handler from being attached twice.
            IsVisibleChanged += (_, __) => { if (IsVisible) HookCollection(); };
            DataContextChanged += (_, __) => HookCollection();
        }

        /// <summary>
        /// Returns null when the DataContext is not an EstimateVM or it has no project. Every
        /// caller treats null as "nothing to do".
        /// </summary>
        private EstimateProject GetProject() => (DataContext as EstimateVM)?.Project;

        // G_BT: khi add/remove trong list → recompute IsEnabled của 5 nút "+ Đầu mục X".
        private void HookCollection()
        {
            var project = GetProject();
            // Even without a project the buttons are refreshed, so they end up disabled because
            // ParentExists returns false for a null project.
            if (project == null) { RefreshChildButtonsState(); return; }

            var current = project.CompensationItems;
            // Resubscribes only when the list instance has changed. Detaching first stops an old,
            // replaced list from still refreshing the buttons.
            if (!ReferenceEquals(current, _hookedCol))
            {
                if (_hookedCol != null) _hookedCol.CollectionChanged -= OnItemsCollectionChanged;
                _hookedCol = current;
                if (_hookedCol != null) _hookedCol.CollectionChanged += OnItemsCollectionChanged;
            }
            RefreshChildButtonsState();
        }

        private void OnItemsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            RefreshChildButtonsState();
        }

        private void RequestSave() => (DataContext as EstimateVM)?.RequestRatesAndSave();

        private void DgItems_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Cancelled edits are ignored; only a committed cell edit triggers a save.
            if (e.EditAction != DataGridEditAction.Commit) return;
            RequestSave();
        }

        // G_BT: nút "+ Đầu mục X" disabled khi MÃ cha tương ứng chưa tồn tại trong project.
        // User phải bấm "Thêm 5 nhóm mẫu" trước khi có thể thêm đầu mục con.
        private void RefreshChildButtonsState()
        {
            var project = GetProject();
            // Each button is tied to one fixed parent code. Only rows with IsParent count, so a
            // loose item that happens to have code "BT.DAT" does not enable the button. Codes are
            // matched ignoring case.
            if (BtnAddChildDat != null) BtnAddChildDat.IsEnabled = ParentExists(project, "BT.DAT");
            if (BtnAddChildTs  != null) BtnAddChildTs .IsEnabled = ParentExists(project, "BT.TS");
            if (BtnAddChildHt  != null) BtnAddChildHt .IsEnabled = ParentExists(project, "BT.HT");
            if (BtnAddChildTdc != null) BtnAddChildTdc.IsEnabled = ParentExists(project, "BT.TDC");
            if (BtnAddChildTcth!= null) BtnAddChildTcth.IsEnabled= ParentExists(project, "BT.TCTH");
        }

        /// <summary>
        /// Linear scan of the whole list. It returns false for a null project.
        /// </summary>
        private static bool ParentExists(EstimateProject project, string code)
        {
            if (project == null) return false;
            foreach (var it in project.CompensationItems)
                if (it.IsParent && string.Equals(it.Code, code, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // ===================== đầu mục tự do (backward-compat) =====================
        private void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            var project = GetProject(); if (project == null) return;
            int n = 1;
            // The number is 1 plus the count of existing loose items, moved on past any code
            // already in use, e.g. deleting BT.01 out of BT.01 and BT.02 gives BT.03.
            foreach (var it in project.CompensationItems) if (!it.IsParent && string.IsNullOrEmpty(it.ParentCode)) n++;
            while (project.CompensationItems.Any(it => string.Equals(it.Code, $"BT.{n:D2}", StringComparison.OrdinalIgnoreCase))) n++;
            // The new item is loose (not a parent, empty ParentCode), so the counting loop above
            // will count it next time. It is appended at the end of the list, not placed inside a
            // group.
            var item = new CompensationItem { Code = $"BT.{n:D2}", Name = "Khoản bồi thường mới", Category = "Khác",
                                              Unit = "m²", Quantity = 0, UnitPrice = 0, IsParent = false, ParentCode = "", IsActive = true };
            project.CompensationItems.Add(item);
            DgItems.SelectedItem = item; DgItems.ScrollIntoView(item); DgItems.Focus();
            RequestSave();
        }

        private void BtnDuplicate_Click(object sender, RoutedEventArgs e)
        {
            var project = GetProject(); if (project == null) return;
            if (!(DgItems.SelectedItem is CompensationItem src)) return;
            // Parent groups cannot be duplicated. The user gets a status message instead.
            if (src.IsParent) { if (DataContext is EstimateVM vmDupe) vmDupe.StatusMessage = "Không nhân đôi nhóm MẸ. Dùng nút '+ ...' để thêm đầu mục con."; return; }

            string newCode; string parentForChild;
            // parentForChild ends up equal to src.ParentCode in both branches. For a child, the
            // code comes from NextChildCode. For example, with BT.TS-01 and BT.TS-03 present, the
            // copy becomes BT.TS-04. For a loose item, "_2" is appended, so BT.03 becomes BT.03_2.
            if (!string.IsNullOrEmpty(src.ParentCode)) { newCode = NextChildCode(project, src.ParentCode); parentForChild = src.ParentCode; }
            else { newCode = src.Code + "_2"; parentForChild = src.ParentCode; }

            var dup = new CompensationItem { Code = newCode, Name = src.Name + " (sao chép)", Category = src.Category,
                                              Unit = src.Unit, Quantity = src.Quantity, UnitPrice = src.UnitPrice,
                                              IsParent = false, ParentCode = parentForChild, IsActive = src.IsActive, Notes = src.Notes };
            // For a loose source, parentForChild is "". The insert then matches non-parent rows
            // whose ParentCode is "", so the copy lands right after the last loose item.
            InsertChildAfterGroup(project, dup, parentForChild);
            DgItems.SelectedItem = dup; DgItems.ScrollIntoView(dup);
            RequestSave();
        }

        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            var project = GetProject(); if (project == null) return;
            if (!(DgItems.SelectedItem is CompensationItem victim)) return;
            // Deleting a parent also deletes its children. The confirmation text states how many
            // children will go.
            if (victim.IsParent)
            {
                // Children are collected into a separate list first. Removing rows while
                // enumerating the ObservableCollection itself would throw.
                var children = new List<CompensationItem>();
                foreach (var it in project.CompensationItems)
                    if (!it.IsParent && string.Equals(it.ParentCode, victim.Code, StringComparison.OrdinalIgnoreCase)) children.Add(it);
                string msg = children.Count > 0 ? $"Xóa nhóm \"{victim.Name}\" sẽ xóa cả {children.Count} đầu mục con. Tiếp tục?"
                                                : $"Xóa nhóm \"{victim.Name}\"?";
                if (BTMessage.Show(msg, "Xác nhận", MessageButtons.YesNo, MessageInfo.Warning) != MessageResult.Yes) return;
                // Each Remove raises CollectionChanged. Once the parent row is gone, its "add
                // child" button becomes disabled.
                foreach (var c in children) project.CompensationItems.Remove(c);
                project.CompensationItems.Remove(victim);
            }
            else
            {
                if (BTMessage.Show($"Xóa khoản \"{victim.Name}\"?", "Xác nhận", MessageButtons.YesNo, MessageInfo.Question) != MessageResult.Yes) return;
                project.CompensationItems.Remove(victim);
            }
            RequestSave();
        }

        // ===================== OPT-IN: thêm 5 template nhóm MẸ =====================
        private void BtnAddTemplate_Click(object sender, RoutedEventArgs e)
        {
            var project = GetProject(); if (project == null) return;
            int added = 0;
            // Safe to run more than once: only registry parents whose code is not already present
            // (ignoring case) are appended, at the end of the list.
            foreach (var entry in CompensationRegistry.DefaultEntries)
            {
                bool exists = false;
                foreach (var it in project.CompensationItems) if (it.IsParent && string.Equals(it.Code, entry.Code, StringComparison.OrdinalIgnoreCase)) { exists = true; break; }
                if (exists) continue;
                project.CompensationItems.Add(new CompensationItem
                {
                    Code = entry.Code, Name = entry.Name, Category = entry.Category,
                    Unit = entry.Unit, IsParent = true, ParentCode = "", IsActive = true, Notes = entry.Notes,
                });
                added++;
            }
            RefreshChildButtonsState(); // G_BT: enable nút "+ ..." ngay khi user vừa thêm MÃ CHA
            // Saves only if at least one group was actually added.
            if (added > 0) RequestSave();
            if (DataContext is EstimateVM vm) vm.StatusMessage = added > 0
                ? $"Đã thêm {added} nhóm MẸ. Bấm các nút '+ ...' bên dưới để thêm đầu mục con."
                : $"5 nhóm MẸ chuẩn đã có sẵn - bấm các nút '+ ...' để thêm con.";
        }

        // ===================== OPT-IN: thêm đầu mục con =====================
        private void BtnAddChild_Click(object sender, RoutedEventArgs e)
        {
            var project = GetProject(); if (project == null) return;
            // All five buttons share this handler, and each carries its parent code in Tag.
            if (!(sender is Button btn)) return;
            string parentCode = btn.Tag as string;
            if (parentCode == null) return;

            CompensationItem parent = null;
            foreach (var it in project.CompensationItems) if (it.IsParent && string.Equals(it.Code, parentCode, StringComparison.OrdinalIgnoreCase)) { parent = it; break; }
            if (parent == null)
            {
                if (DataContext is EstimateVM vm) vm.StatusMessage = "Chưa có nhóm MẸ. Bấm 'Thêm 5 nhóm mẫu' trước.";
                return;
            }
            // The registry entry may be null. In that case Name is just "đầu mục mới", because a
            // null prefix concatenates as empty, and Unit falls back to the parent's unit.
            var entry = CompensationRegistry.FindByCode(parentCode);

            var child = new CompensationItem
            {
                Code        = NextChildCode(project, parentCode),
                Name        = entry?.ChildNamePrefix + "đầu mục mới",
                Category    = parent.Category,            // kế thừa Loại
                Unit        = entry?.ChildUnit ?? parent.Unit,
                Quantity    = 0,
                UnitPrice   = 0,
                IsParent    = false,
                ParentCode  = parentCode,
                IsActive    = true,
            };
            InsertChildAfterGroup(project, child, parentCode);
            DgItems.SelectedItem = child;
            DgItems.ScrollIntoView(child);
            RequestSave();
            if (DataContext is EstimateVM vm2) vm2.StatusMessage = "Đã thêm đầu mục con " + child.Code + " - nhập khối lượng × đơn giá.";
        }

        /// <summary>
        /// Finds the largest numeric suffix among non-parent codes that start with "parentCode-",
        /// then adds one. Children are matched by code prefix, not by their ParentCode field, and
        /// non-numeric suffixes are skipped. For example, BT.DAT-02, BT.DAT-x and BT.DAT-07 give
        /// BT.DAT-08; with no match the result is BT.DAT-01. D2 pads to two digits, so a 100th
        /// child prints three digits.
        /// </summary>
        private static string NextChildCode(EstimateProject project, string parentCode)
        {
            int max = 0;
            string prefix = parentCode + "-";
            foreach (var it in project.CompensationItems)
            {
                if (it.IsParent) continue;
                if (it.Code == null) continue;
                if (!it.Code.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                string suffix = it.Code.Substring(prefix.Length);
                if (int.TryParse(suffix, out int n) && n > max) max = n;
            }
            return $"{parentCode}-{(max + 1):D2}";
        }

        // Chèn con NGAY SAU block của cha (cha + tất cả con cùng cha) trong ObservableCollection.
        private static void InsertChildAfterGroup(EstimateProject project, CompensationItem child, string parentCode)
        {
            var col = project.CompensationItems;
            int lastIdxOfGroup = -1;
            // Scans the whole list and keeps the index of the last row belonging to the group (the
            // parent itself or any of its children). If those rows are scattered, the new child
            // goes after the last one.
            for (int i = 0; i < col.Count; i++)
            {
                var x = col[i];
                if ((x.IsParent && string.Equals(x.Code, parentCode, StringComparison.OrdinalIgnoreCase))
                    || (!x.IsParent && string.Equals(x.ParentCode, parentCode, StringComparison.OrdinalIgnoreCase)))
                    lastIdxOfGroup = i;
            }
            // If the group is not found at all, the child is appended at the end.
            if (lastIdxOfGroup < 0 || lastIdxOfGroup >= col.Count) col.Add(child);
            else col.Insert(lastIdxOfGroup + 1, child);
        }

        private void BtnExportPdf_Click(object sender, RoutedEventArgs e)
        {
            var vm = DataContext as EstimateVM;
            if (vm == null || vm.Project == null) return;

            var owner = Window.GetWindow(this);
            // The helper runs the save dialog and then calls the callback with the chosen path and
            // PDF settings. The callback writes the compensation detail report.
            ReportPdfHelper.ExportPdfWithDialog(owner, vm.Project,
                PdfReportKey.CompensationDetail,
                "Bồi thường, GPMB (G_BT) chi tiết",
                "BoiThuongGPMB",
                "Lưu báo cáo PDF - Bồi thường, GPMB chi tiết",
                (filePath, settings) =>
                {
                    var service = new EstimateReportPdfService();
                    service.ExportCompensationDetail(vm.Project, filePath, settings);
                });
        }
    }
}
