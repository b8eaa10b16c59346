/*
 * Exports the MucSummaryRows of the EstimateVM in DataContext to Excel or PDF, or opens the PDF
 * settings, when the view model raises the matching request event. On every DataContext change,
 * the subscriptions are dropped from the previous view model and added to the new one. Exports run
 * only after TryGetReadyVm confirms a project with items in its active version. Excel output goes
 * through EstimateReportService; PDF output goes through EstimateReportPdfService, called back by
 * ReportPdfHelper.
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
    public partial class MucEstimateSummaryView : UserControl
    {
        /// <summary>
        /// The last view model subscribed to, and the only reference used for unsubscribing.
        /// </summary>
        private EstimateVM? _hookedVm;

        // ═══════════ CẤU HÌNH MUC RIÊNG ═══════════
        private const PdfReportKey REPORT_KEY = PdfReportKey.MucSummary;
        private const string REPORT_DISPLAY_NAME = "TH dự toán hạng mục";
        /// <summary>
        /// Prefix of the suggested Excel and PDF file names.
        /// </summary>
        private const string FILENAME_PREFIX = "THDuToanHangMuc";
        private const string PDF_DIALOG_TITLE = "Lưu bảng TH dự toán hạng mục (PDF)";
        private const string EXCEL_DIALOG_TITLE = "Lưu bảng TH dự toán hạng mục";
        private const string EXCEL_SUCCESS_TITLE = "Xuất Excel thành công";
        private const string EXCEL_SUCCESS_LABEL = "bảng TH dự toán hạng mục";
        // ══════════════════════════════════════

        public MucEstimateSummaryView()
        {
            InitializeComponent();

            // One hook handles both a DataContext set directly and one inherited from a parent
            // element.
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Removing the handlers first keeps at most one subscription per event, even when the
            // same view model is assigned again.
            if (_hookedVm != null)
            {
                _hookedVm.MucSummaryExportRequested -= OnExcelExportRequested;
                _hookedVm.MucSummaryPdfExportRequested -= OnPdfExportRequested;
                _hookedVm.MucSummaryPdfSettingsRequested -= OnPdfSettingsRequested;
                _hookedVm = null;
            }

            if (DataContext is EstimateVM vm)
            {
                vm.MucSummaryExportRequested += OnExcelExportRequested;
                vm.MucSummaryPdfExportRequested += OnPdfExportRequested;
                vm.MucSummaryPdfSettingsRequested += OnPdfSettingsRequested;
                _hookedVm = vm;
            }
        }

        // ═══════════ EXCEL HANDLER ═══════════
        private void OnExcelExportRequested(object? sender, EventArgs e)
        {
            if (!TryGetReadyVm(out var vm)) return;

            // The dialog starts in the directory returned by EnsureReportDir, which is called
            // before the user has a chance to cancel.
            var dlg = new SaveFileDialog
            {
                Filter = "Excel files (*.xlsx)|*.xlsx",
                Title = EXCEL_DIALOG_TITLE,
                FileName = $"{FILENAME_PREFIX}_{ReportPdfHelper.Sanitize(vm.Project.Name)}_{DateTime.Now:yyyyMMdd_HHmm}.xlsx",
                InitialDirectory = ReportPdfHelper.EnsureReportDir(),
            };
            // A cancel or a null result leaves before the cursor is changed.
            if (dlg.ShowDialog() != true) return;

            try
            {
                Cursor = Cursors.Wait;
                var svc = new EstimateReportService();

                // Measures only the write. N0 formatting groups digits according to the current
                // culture, e.g. 2500 ms appears as 2,500 in en-US.
                var sw = Stopwatch.StartNew();
                svc.ExportMucEstimateSummary(vm.Project, dlg.FileName, vm.MucSummaryRows);
                sw.Stop();

                var result = BTMessage.Show(
                    $"✓ Đã xuất {EXCEL_SUCCESS_LABEL}!\n\n" +
                    $"📁 File: {dlg.FileName}\n" +
                    $"⏱ Thời gian: {sw.ElapsedMilliseconds:N0} ms\n\n" +
                    $"Mở file ngay?",
                    EXCEL_SUCCESS_TITLE, MessageButtons.YesNo, MessageInfo.Success);

                // Any answer other than Yes leaves the file unopened.
                if (result == MessageResult.Yes)
                    ReportPdfHelper.OpenFile(dlg.FileName);
            }
            catch (Exception ex)
            {
                // Exceptions are shown with their message and exception object instead of being
                // passed back to the event raiser.
                BTMessage.ShowError("Lỗi khi xuất Excel:\n\n" + ex.Message, ex);
            }
            finally
            {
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
                    // The rows are read when the callback runs, so they reflect the view model at
                    // write time.
                    svc.ExportMucSummary(vm.Project, filePath, vm.MucSummaryRows, settings);
                });
        }

        // ═══════════ PDF SETTINGS HANDLER ═══════════
        private void OnPdfSettingsRequested(object? sender, EventArgs e)
        {
            // Mở dialog config KHÔNG export
            if (!(DataContext is EstimateVM vm)) return;
            // Opens the settings for REPORT_KEY without the readiness checks, so it is reached
            // even when there are no estimate items.
            ReportPdfHelper.ShowSettingsDialog(
                Window.GetWindow(this),
                vm.Project,
                REPORT_KEY,
                REPORT_DISPLAY_NAME);
        }

        // ═══════════ HELPER ═══════════
        private bool TryGetReadyVm(out EstimateVM vm)
        {
            // A DataContext of another type becomes null here and is reported like a missing
            // project.
            vm = DataContext as EstimateVM;
            if (vm == null || vm.Project == null)
            {
                BTMessage.Show("Chưa có dự án để xuất báo cáo.",
                    "Thông báo", MessageButtons.OK, MessageInfo.Information);
                return false;
            }
            // Second gate: the active version must exist and hold at least one item. The rows that
            // are later exported are not checked.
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
