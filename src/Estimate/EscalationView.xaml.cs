/*
 * Exports the price escalation provision table to Excel or PDF, opens its PDF settings, and
 * triggers recalculation after a grid cell edit. The three request events of the EstimateVM in
 * DataContext are subscribed again on every DataContext change. Unlike the summary views, both
 * exporters receive only the project and no row collection from the view model. TryGetReadyVm here
 * checks only that a project exists.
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
    public partial class EscalationView : UserControl
    {
        /// <summary>
        /// Holds the subscribed view model so its events can be detached when the DataContext
        /// changes.
        /// </summary>
        private EstimateVM? _hookedVm;

        // ═══════════ CẤU HÌNH BẢNG DỰ PHÒNG TRƯỢT GIÁ ═══════════
        private const PdfReportKey REPORT_KEY = PdfReportKey.Escalation;
        private const string REPORT_DISPLAY_NAME = "Dự phòng trượt giá";
        private const string FILENAME_PREFIX = "DuPhongTruotGia";
        private const string PDF_DIALOG_TITLE = "Lưu bảng Dự phòng trượt giá (PDF)";
        private const string EXCEL_DIALOG_TITLE = "Lưu bảng Dự phòng trượt giá";
        private const string EXCEL_SUCCESS_TITLE = "Xuất Excel thành công";
        private const string EXCEL_SUCCESS_LABEL = "bảng Dự phòng trượt giá";
        // ═════════════════════════════════════════════════════════

        public EscalationView()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
        }

        #region Plumbing

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Unsubscribe before subscribing. A replaced view model then stops invoking this view,
            // and a reassigned one ends up with a single handler per event.
            if (_hookedVm != null)
            {
                _hookedVm.EscalationExportRequested -= OnExcelExportRequested;
                _hookedVm.EscalationPdfExportRequested -= OnPdfExportRequested;
                _hookedVm.EscalationPdfSettingsRequested -= OnPdfSettingsRequested;
                _hookedVm = null;
            }

            if (DataContext is EstimateVM vm)
            {
                vm.EscalationExportRequested += OnExcelExportRequested;
                vm.EscalationPdfExportRequested += OnPdfExportRequested;
                vm.EscalationPdfSettingsRequested += OnPdfSettingsRequested;
                _hookedVm = vm;
            }
        }

        #endregion

        #region Excel handler

        private void OnExcelExportRequested(object? sender, EventArgs e)
        {
            if (!TryGetReadyVm(out var vm)) return;

            // The suggested name ends in a yyyyMMdd_HHmm stamp, so two exports within the same
            // minute propose the same name.
            var dlg = new SaveFileDialog
            {
                Filter = "Excel files (*.xlsx)|*.xlsx",
                Title = EXCEL_DIALOG_TITLE,
                FileName = $"{FILENAME_PREFIX}_{ReportPdfHelper.Sanitize(vm.Project.Name)}_{DateTime.Now:yyyyMMdd_HHmm}.xlsx",
                InitialDirectory = ReportPdfHelper.EnsureReportDir(),
            };
            // A result of false or null means no file was chosen, so nothing is written.
            if (dlg.ShowDialog() != true) return;

            try
            {
                Cursor = Cursors.Wait;
                var svc = new EscalationReportService();

                var sw = Stopwatch.StartNew();
                // Only the project and the path are passed; no view-model rows reach this service.
                svc.ExportEscalation(vm.Project, dlg.FileName);
                sw.Stop();

                var result = BTMessage.Show(
                    $"✓ Đã xuất {EXCEL_SUCCESS_LABEL}!\n\n" +
                    $"📁 File: {dlg.FileName}\n" +
                    $"⏱ Thời gian: {sw.ElapsedMilliseconds:N0} ms\n\n" +
                    $"Mở file ngay?",
                    EXCEL_SUCCESS_TITLE,
                    MessageButtons.YesNo,
                    MessageInfo.Success);

                if (result == MessageResult.Yes)
                    ReportPdfHelper.OpenFile(dlg.FileName);
            }
            catch (Exception ex)
            {
                BTMessage.ShowError("Lỗi khi xuất Excel:\n\n" + ex.Message, ex);
            }
            finally
            {
                // The cursor always ends as Arrow, even after an exception.
                Cursor = Cursors.Arrow;
            }
        }

        #endregion

        #region PDF handler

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
                    // Runs when ReportPdfHelper invokes it with the chosen path and settings. Like
                    // the Excel export, it receives only the project.
                    svc.ExportEscalation(vm.Project, filePath, settings);
                });
        }

        #endregion

        #region PDF SETTINGS HANDLER

        /// <summary>
        /// Mở dialog config PDF. KHÔNG export file.
        /// </summary>
        private void OnPdfSettingsRequested(object? sender, EventArgs e)
        {
            // Needs only an EstimateVM; a null Project passes through to the settings dialog
            // without any message.
            if (!(DataContext is EstimateVM vm)) return;
            ReportPdfHelper.ShowSettingsDialog(
                Window.GetWindow(this),
                vm.Project,
                REPORT_KEY,
                REPORT_DISPLAY_NAME);
        }

        #endregion

        #region Helper

        private bool TryGetReadyVm(out EstimateVM vm)
        {
            vm = DataContext as EstimateVM;
            // This is the only gate for exports, so a project whose active version is empty or
            // absent is still exported.
            if (vm == null || vm.Project == null)
            {
                BTMessage.Show(
                    "Chưa có dự án để xuất báo cáo.",
                    "Thông báo",
                    MessageButtons.OK,
                    MessageInfo.Information);
                return false;
            }
            return true;
        }

        #endregion

        // ═══════════ HANDLER RECOMPUTE (bind CellEditEnding) ═══════════
        private void DgEscalation_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Cancelled edits are ignored; only committed edits trigger recalculation.
            if (e.EditAction != DataGridEditAction.Commit) return;

            // CellEditEnding fires before the edited value reaches the bound source. Queuing at
            // Background priority lets that update finish first, so the recompute sees the new
            // value.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // DataContext is read again when the queued action runs, because it may have
                // changed in the meantime.
                if (DataContext is EstimateVM vm)
                    vm.OnEscalationCellEdited();
            }), DispatcherPriority.Background);
        }
    }
}
