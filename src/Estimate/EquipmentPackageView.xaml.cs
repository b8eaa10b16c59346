/*
 * Exports the equipment package estimate to Excel or PDF, or opens its PDF settings, in response
 * to three request events of the EstimateVM held in DataContext. Each time the DataContext
 * changes, the handlers are moved from the old view model to the new one. Both exports need
 * TryGetReadyVm to find a project whose active version has items. Excel output goes through
 * EquipmentPackageReportService; PDF output goes through EstimateReportPdfService inside a
 * ReportPdfHelper callback.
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
    public partial class EquipmentPackageView : UserControl
    {
        /// <summary>
        /// Tracks the one view model that is currently subscribed, so its handlers can be removed
        /// before another view model is attached.
        /// </summary>
        private EstimateVM? _hookedVm;

        // ═══════════ CẤU HÌNH BẢNG DỰ TOÁN GÓI THẦU THIẾT BỊ ═══════════
        private const PdfReportKey REPORT_KEY = PdfReportKey.EquipmentPackage;
        /// <summary>
        /// Paired with REPORT_KEY when calling ReportPdfHelper, for both the PDF export and the
        /// settings dialog.
        /// </summary>
        private const string REPORT_DISPLAY_NAME = "Dự toán gói thầu thiết bị";
        private const string FILENAME_PREFIX = "DuToanGoiThauTB";
        private const string PDF_DIALOG_TITLE = "Lưu bảng Dự toán gói thầu thiết bị (PDF)";
        private const string EXCEL_DIALOG_TITLE = "Lưu bảng Dự toán gói thầu thiết bị";
        private const string EXCEL_SUCCESS_TITLE = "Xuất Excel thành công";
        private const string EXCEL_SUCCESS_LABEL = "bảng Dự toán gói thầu thiết bị";
        // ══════════════════════════════════════════════════════════════


        public EquipmentPackageView()
        {
            InitializeComponent();
            // DataContextChanged also fires for an inherited DataContext, so this one hook covers
            // both direct assignment and inheritance.
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (_hookedVm != null)
            {
                _hookedVm.EquipmentPackageExportRequested -= OnExcelExportRequested;
                _hookedVm.EquipmentPackagePdfExportRequested -= OnPdfExportRequested;
                _hookedVm.EquipmentPackagePdfSettingsRequested -= OnPdfSettingsRequested;
                _hookedVm = null;
            }

            if (DataContext is EstimateVM vm)
            {
                vm.EquipmentPackageExportRequested += OnExcelExportRequested;
                vm.EquipmentPackagePdfExportRequested += OnPdfExportRequested;
                vm.EquipmentPackagePdfSettingsRequested += OnPdfSettingsRequested;
                _hookedVm = vm;
            }
        }

        // ═══════════ EXCEL HANDLER ═══════════
        private void OnExcelExportRequested(object? sender, EventArgs e)
        {
            if (!TryGetReadyVm(out var vm)) return;

            // EnsureReportDir runs while the dialog is being built, so it is called even if the
            // user then cancels.
            var dlg = new SaveFileDialog
            {
                Filter = "Excel files (*.xlsx)|*.xlsx",
                Title = EXCEL_DIALOG_TITLE,
                FileName = $"{FILENAME_PREFIX}_{ReportPdfHelper.Sanitize(vm.Project.Name)}_{DateTime.Now:yyyyMMdd_HHmm}.xlsx",
                InitialDirectory = ReportPdfHelper.EnsureReportDir(),
            };
            if (dlg.ShowDialog() != true) return;

            try
            {
                // The export runs synchronously on the UI thread, and the wait cursor applies to
                // this control only.
                Cursor = Cursors.Wait;
                var svc = new EquipmentPackageReportService();

                var sw = Stopwatch.StartNew();
                svc.ExportEquipmentPackage(vm.Project, dlg.FileName, vm.EquipmentPackageRows);
                sw.Stop();

                var result = BTMessage.Show(
                    $"✓ Đã xuất {EXCEL_SUCCESS_LABEL}!\n\n" +
                    $"📁 File: {dlg.FileName}\n" +
                    $"⏱ Thời gian: {sw.ElapsedMilliseconds:N0} ms\n\n" +
                    $"Mở file ngay?",
                    EXCEL_SUCCESS_TITLE, MessageButtons.YesNo, MessageInfo.Success);

                // Only an explicit Yes opens the file. Opening happens inside the try block, so
                // its failures are caught below as well.
                if (result == MessageResult.Yes)
                    ReportPdfHelper.OpenFile(dlg.FileName);
            }
            catch (Exception ex)
            {
                BTMessage.ShowError("Lỗi khi xuất Excel:\n\n" + ex.Message, ex);
            }
            finally
            {
                // Runs on every exit from the try block and leaves the cursor as Arrow, whatever
                // it was before.
                Cursor = Cursors.Arrow;
            }
        }

        // ═══════════ PDF HANDLER ═══════════
        private void OnPdfExportRequested(object? sender, EventArgs e)
        {
            if (!TryGetReadyVm(out var vm)) return;

            // ReportPdfHelper handles the dialog and the settings for REPORT_KEY; the lambda only
            // writes to the path and settings it receives.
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
                    svc.ExportEquipmentPackage(vm.Project, filePath, vm.EquipmentPackageRows, settings);
                });
        }

        // ═══════════ PDF SETTINGS HANDLER ═══════════
        private void OnPdfSettingsRequested(object? sender, EventArgs e)
        {
            // There is no readiness check here. Without an EstimateVM the handler returns
            // silently; with one, it opens the settings even before any estimate item exists.
            if (!(DataContext is EstimateVM vm)) return;
            ReportPdfHelper.ShowSettingsDialog(
                Window.GetWindow(this),
                vm.Project,
                REPORT_KEY,
                REPORT_DISPLAY_NAME);
        }

        // ═══════════ HELPER ═══════════
        private bool TryGetReadyVm(out EstimateVM vm)
        {
            // A DataContext that is not an EstimateVM becomes null here and gets the same message
            // as a missing project.
            vm = DataContext as EstimateVM;
            if (vm == null || vm.Project == null)
            {
                BTMessage.Show("Chưa có dự án để xuất báo cáo.",
                    "Thông báo", MessageButtons.OK, MessageInfo.Information);
                return false;
            }
            // Both exports are blocked when the active version is absent or holds zero items.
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
