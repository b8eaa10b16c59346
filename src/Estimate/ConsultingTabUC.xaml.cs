/*
 * Tab control for consulting fees. It works against an EstimateVM taken from DataContext, and each
 * handler tolerates that being absent. A row button whose Tag holds a fee item opens the
 * sub-estimate dialog, but only for items in SubEstimate mode; any other item gets a status
 * message instead. Committed cell edits ask the view model to save. The export button hands the
 * PDF helper a callback that builds the consulting detail report.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using GalvoFen.Models;
using GalvoFen.Services;

namespace GalvoFen.Estimate
{
    public partial class ConsultingTabUC : UserControl
    {
        public ConsultingTabUC()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Mở dialog Dự toán chi tiết cho 1 đầu mục phí Tư vấn.
        /// Áp dụng: các đầu mục Khảo sát (TV.04..06) và các đầu mục đặc thù khác.
        /// </summary>
        private void BtnSubEstimate_Click(object sender, RoutedEventArgs e)
        {
            // The row's fee item travels in the button's Tag; any other sender or Tag is ignored.
            if (sender is not Button btn) return;
            if (btn.Tag is not ConsultingFeeItem item) return;
            var vm = DataContext as EstimateVM;

            // The dialog is meant only for items using the SubEstimate method, so other items are
            // turned away with an explanation.
            if (item.Method != ConsultingFeeMethod.SubEstimate)
            {
                if (vm != null)
                    vm.StatusMessage = "Đầu mục này không ở chế độ 'DT chi tiết'. " +
                                       "Chỉ các đầu mục Khảo sát (TV.04..06) và một số đầu mục đặc thù mới cần lập dự toán riêng.";
                return;
            }

            // Setting Owner ties the modal dialog to the window that hosts this tab.
            var dlg = new ConsultingSubEstimateDialog(item) { Owner = Window.GetWindow(this) };
            // The result is ignored because the dialog edits the item in place.
            dlg.ShowDialog();

            if (vm != null)
            {
                // These values are read after the dialog closes, so they reflect its edits. For
                // example: 3 rows, Σ 1,000,000 đ × HS 1.100 = the item's Amount.
                vm.StatusMessage = $"DT chi tiết '{item.Name}': {item.SubItems.Count} dòng, " +
                                   $"Σ {item.SubEstimateTotal:N0} đ × HS {item.AdjustmentFactor:N3} " +
                                   $"= {item.Amount:N0} đ.";
            }
        }

        private void DgFees_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Cancelled edits return early and do not trigger a save.
            if (e.EditAction != DataGridEditAction.Commit) return;
            (DataContext as EstimateVM)?.RequestSave();
        }

        /// <summary>
        /// Xuất PDF bảng chi tiết chi phí Tư vấn riêng biệt.
        /// </summary>
        private void BtnExportPdf_Click(object sender, RoutedEventArgs e)
        {
            var vm = DataContext as EstimateVM;
            // There is nothing to export without a loaded project.
            if (vm?.Project == null) return;

            ReportPdfHelper.ExportPdfWithDialog(
                Window.GetWindow(this),
                vm.Project,
                PdfReportKey.ConsultingDetail,
                reportDisplayName: "Chi phí Tư vấn (G_TV) chi tiết",
                filenamePrefix:  "ChiPhiTuVan",
                dialogTitle:     "Lưu báo cáo PDF - Chi phí Tư vấn chi tiết",
                exportAction: (filePath, settings) =>
                {
                    // The helper calls this lambda with the file path and settings it collected;
                    // each export uses a fresh service.
                    var pdfSvc = new EstimateReportPdfService();
                    pdfSvc.ExportConsultingDetail(vm.Project, filePath, settings);
                });
        }
    }
}
