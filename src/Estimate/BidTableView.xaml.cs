/*
 * Code-behind for the detailed bid table view. It turns EstimateVM export requests into Excel or
 * PDF files built from the view model's bid table rows. The view subscribes to the view model's
 * three BidTable events each time its DataContext changes, and remembers the subscribed instance
 * in _hookedVm so it can detach later. Export requests are refused with a notice unless
 * TryGetReadyVm finds a project with estimate lines. Excel output goes through a save dialog and
 * BidTableReportService. PDF output goes through ReportPdfHelper with a callback into
 * EstimateReportPdfService.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using GalvoFen.Models;
using GalvoFen.Services;
using Microsoft.Win32;

namespace GalvoFen.Estimate
{
    public partial class BidTableView : UserControl
    {
        /// <summary>
        /// Holds the EstimateVM whose BidTable events are attached, so the matching instance can be
        /// detached when the DataContext changes; null when none is attached.
        /// </summary>
        private EstimateVM? _hookedVm;

        // Key identifying this report in per-project PDF settings.
        private const PdfReportKey REPORT_KEY = PdfReportKey.BidTable;

        // Display name passed to the PDF settings dialog and export.
        private const string REPORT_DISPLAY_NAME = "Bảng dự thầu chi tiết";

        // File-name prefix for both Excel and PDF exports of this report.
        private const string FILENAME_PREFIX = "BangDuThau";

        // PDF save-dialog title.
        private const string PDF_DIALOG_TITLE = "Lưu bảng TH dự toán hạng mục (PDF)";

        // Excel save-dialog title (per report).
        private const string EXCEL_DIALOG_TITLE = "Lưu bảng dự thầu chi tiết";

        // Shared Excel-success caption — same across all report views.
        private const string EXCEL_SUCCESS_TITLE = "Xuất Excel thành công";
        private const string EXCEL_SUCCESS_LABEL = "bảng dự thầu chi tiết";

        public BidTableView()
        {
            InitializeComponent();
            // The view model is bound after construction and may change, so hooking happens in the
            // DataContextChanged handler instead of here.
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Detaching the old view model before attaching the new one keeps exactly one set of
            // handlers on exactly one view model.
            if (_hookedVm != null)
            {
                _hookedVm.BidTableExportRequested -= OnExcelExportRequested;
                _hookedVm.BidTablePdfExportRequested -= OnPdfExportRequested;
                _hookedVm.BidTablePdfSettingsRequested -= OnPdfSettingsRequested;
                _hookedVm = null;
            }

            // If the new DataContext is null or another type, the view stays unsubscribed.
            if (DataContext is EstimateVM vm)
            {
                vm.BidTableExportRequested += OnExcelExportRequested;
                vm.BidTablePdfExportRequested += OnPdfExportRequested;
                vm.BidTablePdfSettingsRequested += OnPdfSettingsRequested;
                _hookedVm = vm;
            }
        }

        // ========== Excel Export ==========

        private void OnExcelExportRequested(object? sender, EventArgs e)
        {
            // A false result means a notice was already shown.
            if (!TryGetReadyVm(out var vm))
                return;

            // The default file name combines the prefix, the sanitized project name and a
            // minute-precision timestamp, inside the folder from EnsureReportDir.
            var dialog = new SaveFileDialog
            {
                Filter = "Excel files (*.xlsx)|*.xlsx",
                Title = EXCEL_DIALOG_TITLE,
                FileName = $"{FILENAME_PREFIX}_{ReportPdfHelper.Sanitize(vm.Project!.Name)}_{DateTime.Now:yyyyMMdd_HHmm}.xlsx",
                InitialDirectory = ReportPdfHelper.EnsureReportDir()
            };
            // Returning here on cancel happens before the cursor changes.
            if (dialog.ShowDialog() != true) return;

            try
            {
                Cursor = System.Windows.Input.Cursors.Wait;
                var svc = new BidTableReportService();
                // Only the service call is timed; the milliseconds are reported to the user.
                var sw = Stopwatch.StartNew();
                svc.ExportBidTable(vm.Project!, dialog.FileName, vm.BidTableRows);
                sw.Stop();

                var open = BTMessage.Show(
                    $"✓ Đã xuất {EXCEL_SUCCESS_LABEL}!\n\n" +
                    $"📁 File: {dialog.FileName}\n" +
                    $"⏱ Thời gian: {sw.ElapsedMilliseconds:N0} ms\n\n" +
                    $"Mở file ngay?",
                    EXCEL_SUCCESS_TITLE, MessageButtons.YesNo, MessageInfo.Success);

                // The file opens only on an explicit Yes.
                if (open == MessageResult.Yes)
                    ReportPdfHelper.OpenFile(dialog.FileName);
            }
            catch (Exception ex)
            {
                // Any exception from exporting or opening is shown here rather than rethrown to
                // the event source.
                BTMessage.ShowError("Lỗi khi xuất Excel:\n\n" + ex.Message, ex);
            }
            finally
            {
                // Runs on every path through the try, so the wait cursor never stays on.
                Cursor = System.Windows.Input.Cursors.Arrow;
            }
        }

        // ========== PDF Export ==========

        private void OnPdfExportRequested(object? sender, EventArgs e)
        {
            if (!TryGetReadyVm(out var vm))
                return;

            // ReportPdfHelper shows the dialog and chooses the path and settings; this view
            // supplies only the export callback.
            ReportPdfHelper.ExportPdfWithDialog(
                owner: Window.GetWindow(this),
                project: vm.Project!,
                reportKey: PdfReportKey.BidTable,
                reportDisplayName: REPORT_DISPLAY_NAME,
                filenamePrefix: FILENAME_PREFIX,
                dialogTitle: PDF_DIALOG_TITLE,
                exportAction: (filePath, settings) =>
                {
                    // The callback reads Project, BidTableRows and the project's bid coefficient
                    // from vm at the time it runs.
                    var svc = new EstimateReportPdfService();
                    svc.ExportBidTable(
                        vm.Project!,
                        filePath,
                        vm.BidTableRows,
                        vm.Project!.BidCoefficient,
                        settings);
                });
        }

        private void OnPdfSettingsRequested(object? sender, EventArgs e)
        {
            // Only an EstimateVM is required here, not estimate lines, so settings remain
            // reachable for an empty project.
            var vm = DataContext as EstimateVM;
            if (vm == null) return;

            ReportPdfHelper.ShowSettingsDialog(
                owner: Window.GetWindow(this),
                project: vm.Project!,
                reportKey: PdfReportKey.BidTable,
                reportDisplayName: REPORT_DISPLAY_NAME);
        }

        // ========== Helpers ==========

        private bool TryGetReadyVm(out EstimateVM? vm)
        {
            // Returns false after a notice when there is no project, or when the active version is
            // missing or has 0 items. On true, vm and vm.Project are guaranteed non-null for the
            // caller.
            vm = DataContext as EstimateVM;
            if (vm == null || vm.Project == null)
            {
                BTMessage.Show(
                    "Chưa có dự án để xuất báo cáo.",
                    "Thông báo", MessageButtons.OK, MessageInfo.Information);
                return false;
            }
            if (vm.Project.ActiveVersion == null || vm.Project.ActiveVersion.Items.Count == 0)
            {
                BTMessage.Show(
                    "Dự án chưa có dòng dự toán nào.",
                    "Thông báo", MessageButtons.OK, MessageInfo.Information);
                return false;
            }
            return true;
        }
    }
}
