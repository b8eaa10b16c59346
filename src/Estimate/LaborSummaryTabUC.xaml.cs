using GalvoFen.Models;
using System.Windows.Controls;

namespace GalvoFen.Estimate;

public partial class LaborSummaryTabUC : UserControl
{
    public LaborSummaryTabUC()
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
    /// Bắt CellEditEnding với EditAction.Commit - mỗi lần user xác nhận giá
    /// mới thì gọi RememberAnnouncedPrice để ghi nhớ giá công bố cho dự án.
    /// Defer một tick (Background) để binding TwoWay đã đẩy giá trị xuống
    /// trước khi RememberAnnouncedPrice đọc row.
    /// </summary>
    private void DgSummary_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        // A cancelled edit (Esc) must not store an announced price.
        if (e.EditAction != DataGridEditAction.Commit) return;
        if (e.Row?.Item is not PriceCompareRow row) return;
        if (DataContext is not EstimateVM vm) return;

        // Runs at Background priority so the TwoWay binding has pushed the new value into the row
        // before it is read.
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
            PdfReportKey.LaborSummary,
            "Bảng tổng hợp nhân công",
            "TongHopNhanCong",
            "Lưu báo cáo PDF - Tổng hợp nhân công",
            (filePath, settings) =>
            {
                // Runs inside the helper's callback, so the rows and totals are read when the file
                // is written, not when the button is clicked.
                var pdf = new Services.EstimateReportPdfService();
                pdf.ExportLaborSummary(
                    vm.Project, vm.LaborSummaryRows, vm.LaborSummaryBaseTotal,
                    vm.LaborSummaryAnnouncedTotal, vm.LaborSummaryDiffTotal,
                    filePath, settings);
            });
    }
}
