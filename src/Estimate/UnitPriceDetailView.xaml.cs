/*
 * Code-behind that connects the unit price detail report to its exports. It listens to three
 * EstimateVM events, writes Excel with UnitPriceDetailReportService and PDF with
 * EstimateReportPdfService via ReportPdfHelper, and opens the per-report PDF settings dialog. Both
 * export handlers check TryGetReadyVm first. Subscriptions follow DataContext, so at most one view
 * model drives the view at a time.
 */
using ClosedXML.Excel;
using GalvoFen.Models;
using GalvoFen.Services;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GalvoFen.Estimate
{
    public partial class UnitPriceDetailView : UserControl
    {
        /// <summary>
        /// The view model subscribed to in OnDataContextChanged. It is null while DataContext is
        /// not an EstimateVM.
        /// </summary>
        private EstimateVM _hookedVm;

        /// <summary>
        /// Selects this report's entry when PDF settings are resolved and saved. The constants
        /// below supply the dialog titles, file names and success message.
        /// </summary>
        private const PdfReportKey REPORT_KEY = PdfReportKey.UnitPriceDetail;
        private const string REPORT_DISPLAY_NAME = "Đơn giá chi tiết";
        private const string FILENAME_PREFIX = "DonGiaChiTiet";
        private const string PDF_DIALOG_TITLE = "Lưu bảng Đơn giá chi tiết (PDF)";
        private const string EXCEL_DIALOG_TITLE = "Lưu bảng Đơn giá chi tiết";
        private const string EXCEL_SUCCESS_TITLE = "Xuất Excel thành công";
        private const string EXCEL_SUCCESS_LABEL = "bảng Đơn giá chi tiết";

        public UnitPriceDetailView()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Handlers are removed from the previous view model before a new one is hooked. The
            // settings event here is named UnitPricePdfSettingsRequested, so any rename must
            // change both the add and the remove line.
            if (_hookedVm != null)
            {
                _hookedVm.UnitPriceDetailExportRequested -= OnExcelExportRequested;
                _hookedVm.UnitPriceDetailPdfExportRequested -= OnPdfExportRequested;
                _hookedVm.UnitPricePdfSettingsRequested -= OnPdfSettingsRequested;
                _hookedVm = null;
            }

            if (DataContext is EstimateVM vm)
            {
                vm.UnitPriceDetailExportRequested += OnExcelExportRequested;
                vm.UnitPriceDetailPdfExportRequested += OnPdfExportRequested;
                vm.UnitPricePdfSettingsRequested += OnPdfSettingsRequested;
                _hookedVm = vm;
            }
        }

        private void OnExcelExportRequested(object sender, EventArgs e)
        {
            if (!TryGetReadyVm(out var vm)) return;

            // For a project named "X/Y", the name becomes DonGiaChiTiet_X_Y_ followed by the
            // current date and time and .xlsx. EnsureReportDir creates the folder if it does not
            // exist.
            var dlg = new SaveFileDialog
            {
                Filter = "Excel files (*.xlsx)|*.xlsx",
                Title = EXCEL_DIALOG_TITLE,
                FileName = $"{FILENAME_PREFIX}_{ReportPdfHelper.Sanitize(vm.Project.Name)}_{DateTime.Now:yyyyMMdd_HHmm}.xlsx",
                InitialDirectory = ReportPdfHelper.EnsureReportDir()
            };

            if (dlg.ShowDialog() != true) return;

            try
            {
                Cursor = Cursors.Wait;

                var service = new UnitPriceDetailReportService();
                var sw = Stopwatch.StartNew();
                // If the service throws, the open prompt is skipped and the catch below shows the
                // error. The cursor is reset in finally either way.
                service.ExportUnitPriceDetail(vm.Project, dlg.FileName, vm.UnitPriceDetailRows);

                sw.Stop();

                if (BTMessage.Show(
                    $"✓ Đã xuất {EXCEL_SUCCESS_LABEL}!\n\n" +
                    $"📁 File: {dlg.FileName}\n" +
                    $"⏱ Thời gian: {sw.ElapsedMilliseconds:N0} ms\n\n" +
                    $"Mở file ngay?",
                    EXCEL_SUCCESS_TITLE,
                    MessageButtons.YesNo, MessageInfo.Success, MessageResult.None)
                    == MessageResult.Yes)
                {
                    // The file is opened only when the user answers Yes. Launch failures are
                    // ignored inside OpenFile.
                    ReportPdfHelper.OpenFile(dlg.FileName);
                }
            }
            catch (Exception ex)
            {
                BTMessage.ShowError("Lỗi khi xuất Excel:\n\n" + ex.Message, ex, "Lỗi");
            }
            finally
            {
                Cursor = Cursors.Arrow;
            }
        }

        private void OnPdfExportRequested(object sender, EventArgs e)
        {
            if (!TryGetReadyVm(out var vm)) return;

            var owner = Window.GetWindow(this);
            // The helper handles settings resolution, the save dialog, the wait cursor and error
            // display. This handler only supplies what to write.
            ReportPdfHelper.ExportPdfWithDialog(
                owner, vm.Project, REPORT_KEY, REPORT_DISPLAY_NAME,
                FILENAME_PREFIX, PDF_DIALOG_TITLE,
                (filePath, settings) =>
                {
                    var pdfService = new EstimateReportPdfService();
                    pdfService.ExportUnitPriceDetail(
                        vm.Project, filePath, vm.UnitPriceDetailRows, settings);
                });
        }

        private void OnPdfSettingsRequested(object sender, EventArgs e)
        {
            // There is no line-count check here, so settings can be changed before any estimate
            // lines exist.
            if (!(DataContext is EstimateVM vm)) return;

            var owner = Window.GetWindow(this);
            ReportPdfHelper.ShowSettingsDialog(owner, vm.Project, REPORT_KEY, REPORT_DISPLAY_NAME);
        }

        private bool TryGetReadyVm(out EstimateVM vm)
        {
            vm = DataContext as EstimateVM;

            if (vm == null || vm.Project == null)
            {
                BTMessage.Show("Chưa có dự án để xuất báo cáo.", "Thông báo",
                    MessageButtons.OK, MessageInfo.Information, MessageResult.None);
                return false;
            }

            // A project with no active version, or with an active version that has zero items,
            // gets a notice. The export is then cancelled before any dialog appears.
            if (vm.Project.ActiveVersion == null || vm.Project.ActiveVersion.Items.Count == 0)
            {
                BTMessage.Show("Dự án chưa có dòng dự toán nào.", "Thông báo",
                    MessageButtons.OK, MessageInfo.Information, MessageResult.None);
                return false;
            }

            return true;
        }
    }
}
