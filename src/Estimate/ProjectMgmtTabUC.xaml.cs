/*
 * Code-behind for a tab whose only logic is exporting the detailed project management cost report
 * to PDF, using the EstimateVM found in its DataContext.
 */
using System.Windows;
using System.Windows.Controls;
using GalvoFen.Models;
using GalvoFen.Services;

namespace GalvoFen.Estimate
{
    /// <summary>
    /// Tab hiển thị chi phí Quản lý dự án (G_QLDA) chi tiết, cho phép xuất báo cáo PDF.
    /// </summary>
    public partial class ProjectMgmtTabUC : UserControl
    {
        public ProjectMgmtTabUC()
        {
            InitializeComponent();
        }

        private void BtnExportPdf_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens if the DataContext is not an EstimateVM or it has no project loaded.
            var vm = DataContext as EstimateVM;
            if (vm?.Project == null) return;
            ReportPdfHelper.ExportPdfWithDialog(
                Window.GetWindow(this),
                vm.Project,
                PdfReportKey.ProjectMgmtDetail,
                "Chi phí Quản lý dự án (G_QLDA) chi tiết",
                "ChiPhiQuanLyDuAn",
                "Lưu báo cáo PDF - Chi phí Quản lý dự án chi tiết",
                (path, pdfSettings) =>
                {
                    // The export runs in this callback with the path and PDF settings passed back
                    // by the helper. A new report service is created for each export.
                    var service = new EstimateReportPdfService();
                    service.ExportProjectMgmtDetail(vm.Project, path, pdfSettings);
                });
        }
    }
}
