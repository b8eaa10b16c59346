using GalvoFen.Models;
using System.Windows.Controls;

namespace GalvoFen.Estimate;

public partial class MaterialSummaryTabUC : UserControl
{
    public MaterialSummaryTabUC()
    {
        InitializeComponent();

        // Chặn edit hàng "Tỷ lệ %" (S, IsPercentRow = true) - read-only.
        DgSummary.BeginningEdit += (_, e) =>
        {
            // Cancelling at BeginningEdit keeps the percent row read-only while other rows stay
            // editable.
            if (e.Row?.Item is PriceCompareRow r && r.IsPercentRow) e.Cancel = true;
        };
    }

    /// <summary>
    /// Bắt CellEditEnding với EditAction.Commit - sau khi user xác nhận giá
    /// mới, gọi RememberAnnouncedPrice (xem EstimateVM.RememberAnnouncedPrice).
    /// Defer một tick vì binding TwoWay có thể vẫn chưa đẩy giá trị xuống
    /// trong lúc chạy handler.
    /// </summary>
    private void DgSummary_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        // A cancelled edit (Esc) must not store an announced price.
        if (e.EditAction != DataGridEditAction.Commit) return;
        if (e.Row?.Item is not PriceCompareRow row) return;
        if (DataContext is not EstimateVM vm) return;

        // Background priority lets the TwoWay binding write the committed value into the row
        // before RememberAnnouncedPrice reads it.
        Dispatcher.BeginInvoke(() => vm.RememberAnnouncedPrice(row),
            System.Windows.Threading.DispatcherPriority.Background);
    }

    private void BtnExportPdf_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Without a project there is nothing to export, so the click does nothing.
        if (DataContext is not EstimateVM vm || vm.Project == null) return;

        ReportPdfHelper.ExportPdfWithDialog(
            System.Windows.Window.GetWindow(this),
            vm.Project,
            PdfReportKey.MaterialSummary,
            "Bảng tổng hợp vật liệu",
            "TongHopVatLieu",
            "Lưu báo cáo PDF - Tổng hợp vật liệu",
            (filePath, settings) =>
            {
                // The rows and totals are read when the callback runs inside the helper.
                var pdf = new Services.EstimateReportPdfService();
                pdf.ExportMaterialSummary(
                    vm.Project, vm.MaterialSummaryRows, vm.MaterialSummaryBaseTotal,
                    vm.MaterialSummaryAnnouncedTotal, vm.MaterialSummaryDiffTotal,
                    filePath, settings);
            });
    }
}
