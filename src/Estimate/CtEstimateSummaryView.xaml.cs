/*
 * Exports the project-level estimate summary to Excel or PDF, or opens its PDF settings, when the
 * EstimateVM in DataContext raises the matching request event. The subscriptions follow the
 * DataContext, so only the current view model drives this view. Both exports first pass
 * TryGetReadyVm. The Excel path builds its own save dialog and calls the service itself. The PDF
 * path leaves the dialog and settings to ReportPdfHelper and supplies only the callback that
 * writes the file.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using GalvoFen.Commands;
using GalvoFen.Models;
using GalvoFen.Services;

namespace GalvoFen.Estimate
{
    public partial class CtEstimateSummaryView : UserControl
    {
        /// <summary>
        /// View model whose three request events are currently subscribed; it is null when the
        /// DataContext is not an EstimateVM.
        /// </summary>
        private EstimateVM? _hookedVm;

        // ═══════════ CẤU HÌNH CT RIÊNG ═══════════
        private const PdfReportKey REPORT_KEY = PdfReportKey.CtSummary;
        private const string REPORT_DISPLAY_NAME = "TH dự toán công trình";
        /// <summary>
        /// Also passed to ReportPdfHelper, so the suggested Excel and PDF file names start with the
        /// same prefix.
        /// </summary>
        private const string FILENAME_PREFIX = "THDuToanCongTrinh";
        private const string PDF_DIALOG_TITLE = "Lưu bảng TH dự toán công trình (PDF)";
        private const string EXCEL_DIALOG_TITLE = "Lưu bảng TH dự toán công trình";
        private const string EXCEL_SUCCESS_TITLE = "Xuất Excel thành công";
        private const string EXCEL_SUCCESS_LABEL = "bảng TH dự toán công trình";
        // ══════════════════════════════════════

        public CtEstimateSummaryView()
        {
            InitializeComponent();

            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Detach from the old view model first. Otherwise it would keep calling into this view
            // and holding it in memory, and reassigning the same instance would run each request
            // twice.
            if (_hookedVm != null)
            {
                _hookedVm.CtSummaryExportRequested -= OnExcelExportRequested;
                _hookedVm.CtSummaryPdfExportRequested -= OnPdfExportRequested;
                _hookedVm.CtEstimatePdfSettingsRequested -= OnPdfSettingsRequested;
                _hookedVm = null;
            }

            if (DataContext is EstimateVM vm)
            {
                vm.CtSummaryExportRequested += OnExcelExportRequested;
                vm.CtSummaryPdfExportRequested += OnPdfExportRequested;
                vm.CtEstimatePdfSettingsRequested += OnPdfSettingsRequested;
                _hookedVm = vm;
            }
        }

        // ═══════════ EXCEL HANDLER ═══════════
        private void OnExcelExportRequested(object? sender, EventArgs e)
        {
            if (!TryGetReadyVm(out var vm)) return;

            // The default name has minute precision (prefix_name_yyyyMMdd_HHmm.xlsx), so two
            // exports within one minute propose the same file name.
            var dlg = new SaveFileDialog
            {
                Filter = "Excel files (*.xlsx)|*.xlsx",
                Title = EXCEL_DIALOG_TITLE,
                FileName = $"{FILENAME_PREFIX}_{ReportPdfHelper.Sanitize(vm.Project.Name)}_{DateTime.Now:yyyyMMdd_HHmm}.xlsx",
                InitialDirectory = ReportPdfHelper.EnsureReportDir(),
            };
            // ShowDialog returns bool?, so a cancel (false) and a null result both end here
            // without writing anything.
            if (dlg.ShowDialog() != true) return;

            try
            {
                Cursor = Cursors.Wait;
                var svc = new CtSummaryReportService();

                // The stopwatch times only the service call. The message shows it with N0
                // grouping, e.g. 1234 ms appears as 1,234 under an en-US culture.
                var sw = Stopwatch.StartNew();
                svc.ExportCtEstimateSummary(vm.Project, dlg.FileName, vm.CtSummaryRows);
                sw.Stop();

                var result = BTMessage.Show(
                    $"✓ Đã xuất {EXCEL_SUCCESS_LABEL}!\n\n" +
                    $"📁 File: {dlg.FileName}\n" +
                    $"⏱ Thời gian: {sw.ElapsedMilliseconds:N0} ms\n\n" +
                    $"Mở file ngay?",
                    EXCEL_SUCCESS_TITLE, MessageButtons.YesNo, MessageInfo.Success);

                if (result == MessageResult.Yes)
                    ReportPdfHelper.OpenFile(dlg.FileName);
            }
            catch (Exception ex)
            {
                // Failures from the service or from opening the file end here instead of
                // propagating to the view model that raised the event.
                BTMessage.ShowError("Lỗi khi xuất Excel:\n\n" + ex.Message, ex);
            }
            finally
            {
                // Resets the cursor to Arrow rather than to the earlier cursor, whether the export
                // succeeded, the user declined to open the file, or an exception occurred.
                Cursor = Cursors.Arrow;
            }
        }

        // ═══════════ PDF HANDLER ═══════════
        private void OnPdfExportRequested(object? sender, EventArgs e)
        {
            if (!TryGetReadyVm(out var vm)) return;

            ReportPdfHelper.ExportPdfWithDialog(
                Window.GetWindow(this),
                vm.Project,
                REPORT_KEY,
                REPORT_DISPLAY_NAME,
                FILENAME_PREFIX,
                PDF_DIALOG_TITLE,
                exportAction: (filePath, settings) =>
                {
                    var svc = new EstimateReportPdfService();
                    // The rows are read when ReportPdfHelper invokes the callback, not when the
                    // request was raised.
                    svc.ExportCtSummary(vm.Project, filePath, vm.CtSummaryRows, settings);
                });
        }

        // ═══════════ PDF SETTINGS HANDLER ═══════════
        private void OnPdfSettingsRequested(object? sender, EventArgs e)
        {
            // Mở dialog config KHÔNG export
            if (!(DataContext is EstimateVM vm)) return;
            // This handler skips TryGetReadyVm: it shows no message, and a null Project or an
            // empty active version still reaches the helper.
            ReportPdfHelper.ShowSettingsDialog(
                Window.GetWindow(this),
                vm.Project,
                REPORT_KEY,
                REPORT_DISPLAY_NAME);
        }

        // ═══════════ HELPER ═══════════
        private bool TryGetReadyVm(out EstimateVM vm)
        {
            vm = DataContext as EstimateVM;
            if (vm == null || vm.Project == null)
            {
                BTMessage.Show("Chưa có dự án để xuất báo cáo.",
                    "Thông báo", MessageButtons.OK, MessageInfo.Information);
                return false;
            }
            // The gate checks the active version's item count, not the summary rows that the
            // exporters receive.
            if (vm.Project.ActiveVersion == null || vm.Project.ActiveVersion.Items.Count == 0)
            {
                BTMessage.Show("Dự án chưa có dòng dự toán nào.",
                    "Thông báo", MessageButtons.OK, MessageInfo.Information);
                return false;
            }
            return true;
        }
    }
}
