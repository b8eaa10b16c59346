/*
 * Code-behind for a tab that edits yearly price escalation rows and the contingency cost of the
 * estimate bound as DataContext. Each handler reads the EstimateVM from DataContext and, for most
 * actions, stops with a warning when no project is loaded. Otherwise it forwards to a view-model
 * command, switches the estimate window's selected tab index, or hands the project to the PDF
 * helper. The control keeps no state of its own besides the two tab index constants, so everything
 * goes through the view model.
 */
using System.Windows;
using System.Windows.Controls;
using GalvoFen.Models;
using GalvoFen.Services;

namespace GalvoFen.Estimate
{
    public partial class ContingencyTabUC : UserControl
    {
        // Chỉ số TabItem trong cửa sổ dự toán: 5=TMĐT, 14=S-Curve & Tài nguyên.
        private const int TAB_INDEX_TMDT   = 5;
        /// <summary>
        /// Both values must match the order of TabItems in the estimate window; if the tabs are
        /// reordered, these handlers open the wrong tab.
        /// </summary>
        private const int TAB_INDEX_SCURVE = 14;

        public ContingencyTabUC()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Null whenever DataContext is unset or is not an EstimateVM, which is why each handler
        /// checks vm before using it.
        /// </summary>
        private EstimateVM? ViewModel => DataContext as EstimateVM;
        private EstimateProject? GetProject() => ViewModel?.Project;

        // ===== Năm trượt giá =====
        private void BtnAddYear_Click(object sender, RoutedEventArgs e)
        {
            var vm = ViewModel;
            if (vm?.Project == null) { WarnNoProject(); return; }
            // CanExecute is checked first, so a command that is disabled is skipped silently
            // rather than run.
            if (vm.AddEscalationYearCommand.CanExecute(null)) vm.AddEscalationYearCommand.Execute(null);
            // After the command runs, the grid's last row is selected and scrolled into view; the
            // count check avoids indexing an empty grid when nothing was added.
            if (DgEscalations.Items.Count > 0)
            {
                var last = DgEscalations.Items[DgEscalations.Items.Count - 1];
                DgEscalations.SelectedItem = last;
                DgEscalations.ScrollIntoView(last);
            }
        }

        private void BtnDeleteYear_Click(object sender, RoutedEventArgs e)
        {
            var vm = ViewModel;
            if (vm?.Project == null) { WarnNoProject(); return; }
            // The pattern match rejects both an empty selection and any selected item that is not
            // a YearlyEscalation.
            if (DgEscalations.SelectedItem is not YearlyEscalation row)
            {
                BTMessage.Show("Chọn 1 dòng năm để xóa.", "Chưa chọn");
                return;
            }
            if (vm.RemoveEscalationYearCommand.CanExecute(row))
                vm.RemoveEscalationYearCommand.Execute(row);
        }

        private void BtnSeedYears_Click(object sender, RoutedEventArgs e)
        {
            var vm = ViewModel;
            if (vm?.Project == null) { WarnNoProject(); return; }
            // Seeding is only allowed on an empty table, so default years never mix with existing
            // rows; the user has to delete every row first.
            if (vm.Project.YearlyEscalations.Count > 0)
            {
                BTMessage.Show("Bảng trượt giá đã có dữ liệu. Xóa hết trước khi tạo nhanh.",
                               "Đã có dữ liệu");
                return;
            }
            if (vm.SeedDefaultYearsCommand.CanExecute(null))
                vm.SeedDefaultYearsCommand.Execute(null);
        }

        // Khi người dùng nhập ở cột Pct/Index -> recompute ngay (chạy 1 vòng Dispatcher để
        // chắc chắn binding đã ghi nguồn xuống YearlyEscalation).
        private void DgEscalations_CellEditEnding(object sender,
                                                  DataGridCellEditEndingEventArgs e)
        {
            // Cancelled edits are ignored, so only committed values trigger a recompute.
            if (e.EditAction != DataGridEditAction.Commit) return;
            Dispatcher.BeginInvoke(new System.Action(() =>
            {
                // The view model is read again inside the queued callback, and the
                // null-conditional call skips the recompute if DataContext no longer holds an
                // EstimateVM by then.
                var vm = ViewModel;
                vm?.OnEscalationCellEdited();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        // ===== Action: Auto-fill từ tiến độ =====
        private void BtnAutoFill_Click(object sender, RoutedEventArgs e)
        {
            var vm = ViewModel;
            if (vm?.Project == null) { WarnNoProject(); return; }
            // Nút "Tự fill Trượt giá" nằm ở tab S-Curve & Tài nguyên.
            vm.SelectedTabIndex = TAB_INDEX_SCURVE;
            vm.StatusMessage = "Mở tab S-Curve & Tài nguyên - dùng nút \"Tự fill Trượt giá\" để điền vốn giải ngân từng năm từ tiến độ TimeLiner.";
        }

        private void BtnOpenTmdtTab_Click(object sender, RoutedEventArgs e)
        {
            var vm = ViewModel;
            // Unlike the other handlers, only a view model is required, with no project check and
            // no warning when it is missing.
            if (vm == null) return;
            vm.SelectedTabIndex = TAB_INDEX_TMDT;
            vm.StatusMessage = "Đã mở tab TMĐT - xem G_DP trong tổng mức đầu tư.";
        }

        // ===== PDF =====
        private void BtnExportPdf_Click(object sender, RoutedEventArgs e)
        {
            var vm = ViewModel;
            if (vm?.Project == null) { WarnNoProject(); return; }
            // The lambda passed as exportAction takes a file path and settings and builds a new
            // EstimateReportPdfService to write the contingency detail for this project.
            ReportPdfHelper.ExportPdfWithDialog(
                System.Windows.Window.GetWindow(this),
                vm.Project,
                PdfReportKey.ContingencyDetail,
                "Chi phí dự phòng (G_DP) chi tiết",
                filenamePrefix: "ChiPhiDuPhong",
                dialogTitle: "Lưu báo cáo PDF - Chi phí dự phòng chi tiết",
                exportAction: (filePath, settings) =>
                {
                    var pdfSvc = new EstimateReportPdfService();
                    pdfSvc.ExportContingencyDetail(vm.Project, filePath, settings);
                });
        }

        private void BtnPdfSettings_Click(object sender, RoutedEventArgs e)
        {
            var vm = ViewModel;
            if (vm?.Project == null) { WarnNoProject(); return; }
            // Uses the same PdfReportKey and title as the export handler, so both buttons refer to
            // the ContingencyDetail report.
            ReportPdfHelper.ShowSettingsDialog(System.Windows.Window.GetWindow(this), vm.Project,
                PdfReportKey.ContingencyDetail, "Chi phí dự phòng (G_DP) chi tiết");
        }

        private static void WarnNoProject()
            => BTMessage.Show("Chưa có dự toán để nhập chi phí dự phòng.", "Thiếu dữ liệu");
    }
}
