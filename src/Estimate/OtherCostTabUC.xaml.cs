/*
 * Code-behind for a tab that edits the project's list of other-cost items, reaching the project
 * through an EstimateVM data context. Button handlers add, duplicate and delete rows, open the
 * sub-estimate and insurance-lookup dialogs, open the cost matrix and export a PDF. Every handler
 * that changes an item ends with RequestSave, so the view model recalculates and persists after
 * each change. Rows with IsRateLocked set are refused duplication and deletion, and the user gets
 * a status message instead. A small converter inverts booleans so locked rows can be shown as not
 * editable.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using GalvoFen.Models;
using GalvoFen.Services;

namespace GalvoFen.Estimate
{
    /// <summary>
    /// Tab "Chi phí khác" — bám form BTC BIM. Các khoản tỉ lệ % theo quy định là cố định,
    /// chỉ được bỏ tích. Khoản thêm mới (vd. dự toán riêng) có thể xóa/nhân đôi.
    /// </summary>
    public partial class OtherCostTabUC : UserControl
    {
        public OtherCostTabUC() { InitializeComponent(); }

        /// <summary>
        /// Returns null when the data context is not an EstimateVM, and each handler that touches
        /// the item list stops in that case.
        /// </summary>
        private EstimateProject? GetProject()
            => (DataContext as EstimateVM)?.Project;

        /// <summary>
        /// Silently does nothing without an EstimateVM; otherwise asks the view model to recompute
        /// rates and then save.
        /// </summary>
        private void RequestSave()
            => (DataContext as EstimateVM)?.RequestRatesAndSave();

        private void DgItems_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Only committed cell edits trigger a save; a cancelled edit (for example Escape)
            // leaves the project untouched.
            if (e.EditAction != DataGridEditAction.Commit) return;
            RequestSave();
        }

        private void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            var project = GetProject();
            if (project == null) return;
            // The suffix comes from the current row count, not from the existing codes: with 4
            // items the new code is OC.NEW5.
            var n = project.OtherCostItems.Count + 1;
            var item = new OtherCostItem
            {
                Code        = $"OC.NEW{n}",
                Name        = "Khoản chi phí mới",
                Category    = "Khác",
                Method      = OtherCostMethod.Direct,
                VatRate     = 0,
                IsActive    = true,
                IsRateLocked = false, // khoản mới được phép xóa
            };
            project.OtherCostItems.Add(item);
            // Selecting and scrolling to the new row lets the user start editing it at once.
            DgItems.SelectedItem = item;
            DgItems.ScrollIntoView(item);
            RequestSave();
        }

        private void BtnDuplicate_Click(object sender, RoutedEventArgs e)
        {
            var project = GetProject();
            if (project == null) return;
            if (DgItems.SelectedItem is not OtherCostItem src) return;

            // Locked items are refused so that a copy cannot count the same percentage cost twice.
            if (src.IsRateLocked)
            {
                // Khoản theo quy định không cho phép nhân đôi (tránh ghi đúp chi phí theo tỉ lệ)
                if (DataContext is EstimateVM vmLocked)
                    vmLocked.StatusMessage = "Khoản tỉ lệ % theo quy định không thể nhân đôi. Thêm khoản 'Dự toán riêng' / 'Nhập trực tiếp' nếu cần.";
                return;
            }

            // The copy is always unlocked, so it can later be deleted; a source code "X" becomes
            // "X_2". InsuranceConfigJson is not among the copied fields.
            var copy = new OtherCostItem
            {
                Code          = src.Code + "_2",
                Name          = src.Name + " (sao chép)",
                Category      = src.Category,
                Method        = src.Method,
                BasisType     = src.BasisType,
                Rate          = src.Rate,
                DirectAmount  = src.DirectAmount,
                VatRate       = src.VatRate,
                IsActive      = src.IsActive,
                ManualOverride = src.ManualOverride,
                Notes         = src.Notes,
                IsRateLocked  = false,
            };
            // Copy nested SubItems
            foreach (var s in src.SubItems)
                copy.SubItems.Add(new OtherCostSubItem
                {
                    WorkName  = s.WorkName,
                    Unit      = s.Unit,
                    Quantity  = s.Quantity,
                    UnitPrice = s.UnitPrice,
                    Notes     = s.Notes,
                });

            project.OtherCostItems.Add(copy);
            DgItems.SelectedItem = copy;
            DgItems.ScrollIntoView(copy);
            RequestSave();
        }

        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            var project = GetProject();
            if (project == null) return;
            if (DgItems.SelectedItem is not OtherCostItem item) return;

            if (item.IsRateLocked)
            {
                if (DataContext is EstimateVM vmLocked)
                    vmLocked.StatusMessage = "Khoản tỉ lệ % theo quy định là khoản cố định, không xóa. Bỏ tích ✓ nếu dự án không áp dụng khoản này.";
                return;
            }

            // The item is removed only when the user answers Yes; any other answer leaves the list
            // and saved data unchanged.
            if (BTMessage.Show($"Xóa khoản \"{item.Name}\"?", "Xác nhận", MessageButtons.YesNo, MessageInfo.Question) == MessageResult.Yes)
            {
                project.OtherCostItems.Remove(item);
                RequestSave();
            }
        }

        private void BtnSubEstimate_Click(object sender, RoutedEventArgs e)
        {
            // The row item reaches this handler through the button's Tag; a missing or wrong Tag
            // is ignored.
            if (sender is not Button btn) return;
            if (btn.Tag is not OtherCostItem item) return;

            // The sub-estimate dialog only applies to items whose calculation method is
            // SubEstimate.
            if (item.Method != OtherCostMethod.SubEstimate)
            {
                if (DataContext is EstimateVM vm)
                    vm.StatusMessage = "Khoản này không ở chế độ 'Dự toán riêng'. Đổi cột 'Cách tính' sang 'Dự toán riêng' trước.";
                return;
            }

            var dlg = new OtherCostSubEstimateDialog(item)
            {
                Owner = Window.GetWindow(this)
            };
            // The dialog is modal, and the save runs however it was closed. The status then
            // reports the row count and the before-VAT amount with no decimals.
            dlg.ShowDialog();
            RequestSave();

            if (DataContext is EstimateVM vmAfter)
                vmAfter.StatusMessage = $"Dự toán riêng '{item.Name}': {item.SubItems.Count} dòng, " +
                    $"trước VAT {item.AmountBeforeVat:N0} đ.";
        }

        /// <summary>
        /// Mở dialog tra biểu phí bảo hiểm công trình NĐ67/2023 PL III từ CSDL master,
        /// ghi phí tra được vào ManualOverride của khoản.
        /// </summary>
        private void BtnInsurance_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn) return;
            if (btn.Tag is not OtherCostItem item) return;

            var vm = DataContext as EstimateVM;
            var project = GetProject();
            // Without the shared master database there are no premium tables to look up, so the
            // handler stops here.
            var db = App.SharedMasterDb;
            if (db == null)
            {
                if (vm != null) vm.StatusMessage = "Chưa mở được CSDL master để tra biểu phí bảo hiểm.";
                return;
            }

            // Khôi phục cấu hình đã lưu trong InsuranceConfigJson nếu user đã từng mở dialog.
            var config = new InsuranceConstructionConfig();
            // Any deserialization failure falls back to a default config, so a corrupt saved
            // string never blocks opening the dialog.
            try
            {
                if (!string.IsNullOrWhiteSpace(item.InsuranceConfigJson))
                {
                    config = System.Text.Json.JsonSerializer.Deserialize<InsuranceConstructionConfig>(
                        item.InsuranceConfigJson) ?? new InsuranceConstructionConfig();
                }
            }
            catch { /* giữ config rỗng nếu parse lỗi */ }

            // Pre-fill project context trước khi mở dialog
            if (config.InsuredValue <= 0 && project != null)
            {
                // Giá trị bảo hiểm thường bằng giá trị dự toán công trình (chưa VAT trong TMDT)
                double constructionPart = project.ConstructionCostBeforeVatInTmdt;
                double equipmentPart    = project.EquipmentCost;
                config.InsuredValue     = constructionPart + equipmentPart;
                config.InstallationValue = equipmentPart;
            }

            var dlg = new InsuranceConstructionDialog(new InsuranceFeeService(db), config)
            {
                Owner = Window.GetWindow(this)
            };
            dlg.ShowDialog();

            // Nothing is written unless the dialog was applied with a positive premium. When it
            // is, the premium replaces the computed amount through ManualOverride, and any
            // existing Notes are overwritten.
            if (dlg.Applied && dlg.ResultPremium > 0)
            {
                // Ghi vào item.ManualOverride (force amount = premium tra cứu)
                item.ManualOverride = dlg.ResultPremium;
                item.Notes = $"Bảo hiểm công trình NĐ67/2023 PL III · {dlg.ResultNote}";
                // Lưu config vào InsuranceConfigJson để tái dùng lần sau
                try
                {
                    // Storing the dialog's final config lets the next opening restore the user's
                    // inputs instead of prefilling again.
                    item.InsuranceConfigJson = System.Text.Json.JsonSerializer.Serialize(dlg.Config);
                }
                catch { /* serialize fail không fatal */ }
                // The save happens only in the applied branch; closing the dialog without applying
                // leaves the item unchanged.
                RequestSave();

                if (vm != null)
                    vm.StatusMessage = $"Bảo hiểm công trình: {dlg.ResultRatePerMille:N3}‰ → " +
                        $"phí trước VAT {dlg.ResultPremium:N0} đ.";
            }
        }

        private void BtnOpenMatrix_Click(object sender, RoutedEventArgs e)
        {
            var vm = DataContext as EstimateVM;
            // The command runs only when its CanExecute allows it, and nothing happens without an
            // EstimateVM.
            if (vm != null && vm.OpenOtherCostMatrixCommand.CanExecute(null))
                vm.OpenOtherCostMatrixCommand.Execute(null);
        }

        private void BtnExportPdf_Click(object sender, RoutedEventArgs e)
        {
            var vm = DataContext as EstimateVM;
            if (vm?.Project == null) return;
            // The export lambda reads vm.Project when the dialog calls it back, so it exports the
            // project current at that moment.
            ReportPdfHelper.ExportPdfWithDialog(
                Window.GetWindow(this),
                vm.Project,
                PdfReportKey.OtherCostDetail,
                "Chi phí khác (G_K) chi tiết",
                "ChiPhiKhac",
                "Lưu báo cáo PDF - Chi phí khác chi tiết",
                (filePath, settings) =>
                {
                    var svc = new Services.EstimateReportPdfService();
                    svc.ExportOtherCostDetail(vm.Project, filePath, settings);
                });
        }
    }

    /// <summary>Converter: bool → !bool (CanEdit khi !IsRateLocked).</summary>
    public class OcInverseBoolConverter : IValueConverter
    {
        /// <summary>
        /// Anything that is not a bool converts to true, so a missing lock flag leaves the row
        /// editable.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => value is bool b ? !b : true;

        /// <summary>
        /// Returns true only for a false bool input; every other input gives false.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => value is bool b && !b;
    }
}
