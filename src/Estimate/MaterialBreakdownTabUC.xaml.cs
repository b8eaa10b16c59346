/*
 * Shows the material breakdown grid with buttons to expand it, collapse it and export it as PDF.
 * Collapsing sets a filter on the grid's items view that keeps only work-item rows, so their
 * detail rows are hidden; expanding removes the filter. Export passes the view model's breakdown
 * rows and total to the PDF service through the shared export dialog helper.
 */
using GalvoFen.Models;
using System.Windows.Controls;

namespace GalvoFen.Estimate;

public partial class MaterialBreakdownTabUC : UserControl
{
    // Trạng thái Collapse/Expand hiện tại - reset về false mỗi UserControl
    // mới được tạo. ApplyFilter đọc cờ này + IsWorkItem để ẩn dòng chi tiết.
    private bool _collapsed = false;

    public MaterialBreakdownTabUC()
    {
        InitializeComponent();
    }

    private void BtnExpandAll_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        _collapsed = false;
        ApplyFilter();
    }

    private void BtnCollapseAll_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        _collapsed = true;
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        var view = DgBreakdown.Items;
        if (view == null) return;
        // The filter acts on the grid's item view, so the bound row collection itself is left
        // unchanged.
        if (_collapsed)
            view.Filter = o => o is MaterialBreakdownRow r && r.IsWorkItem;
        else
            view.Filter = null;
        // Refresh applies the new filter at once, so the row set changes on this click.
        view.Refresh();
    }

    private void BtnExportPdf_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Nothing is exported unless the data context is an EstimateVM with a project loaded.
        if (DataContext is not EstimateVM vm || vm.Project == null) return;

        ReportPdfHelper.ExportPdfWithDialog(
            System.Windows.Window.GetWindow(this),
            vm.Project,
            PdfReportKey.MaterialBreakdown,
            "Bảng hao phí vật tư",
            "HaoPhiVatTu",
            "Lưu báo cáo PDF - Hao phí vật tư",
            (filePath, settings) =>
            {
                var pdf = new Services.EstimateReportPdfService();
                pdf.ExportMaterialBreakdown(
                    vm.Project, vm.MaterialBreakdownRows, vm.MaterialBreakdownTotal, filePath, settings);
            });
    }
}
