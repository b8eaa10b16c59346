/*
 * Shared export plumbing for the estimate report views. It resolves per-report PDF settings
 * through PdfExportSettingsStore and lets the user edit them, asks for a target path, runs an
 * export delegate supplied by the caller, and then opens the result. The views also call
 * EnsureReportDir, Sanitize and OpenFile directly for their Excel exports, so both formats share
 * the same naming and output folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using GalvoFen.Models;
using GalvoFen.Services;
using ClosedXML.Excel;
using System.Windows;
using Microsoft.Win32;
using System.Windows.Input;

namespace GalvoFen.Estimate
{
    public static class ReportPdfHelper
    {
        /// <summary>
        /// Lets the user edit PDF settings without exporting. The dialog starts from the settings
        /// resolved for reportKey, and the result is saved only when the dialog returns true, so
        /// cancelling leaves the store unchanged.
        /// </summary>
        public static void ShowSettingsDialog(
            Window owner,
            EstimateProject project,
            PdfReportKey reportKey,
            string reportDisplayName)
        {
            if (project == null)
            {
                BTMessage.Show("Chưa có dự án để cấu hình.", "Thông báo",
                    MessageButtons.OK, MessageInfo.Information, MessageResult.None);
                return;
            }

            var (settings, _) = PdfExportSettingsStore.Resolve(project, reportKey);
            var dialog = new PdfExportSettingsDialog(settings, reportDisplayName) { Owner = owner };
            if (dialog.ShowDialog() != true) return;

            PdfExportSettingsStore.Save(project, reportKey, dialog.Result);
            BTMessage.Show(
                "Đã lưu cấu hình PDF.\n\n" + (dialog.Result.IsAppliedToAll
                    ? "✓ Cấu hình này được áp dụng cho cả 9 báo cáo."
                    : "Cấu hình chỉ áp dụng cho báo cáo hiện tại."),
                "Lưu cấu hình PDF",
                MessageButtons.OK, MessageInfo.Information, MessageResult.None);
        }

        /// <summary>
        /// Xuất PDF theo pattern: hỏi settings → SaveFileDialog → export → mở file.
        /// </summary>
        public static void ExportPdfWithDialog(
            Window owner,
            EstimateProject project,
            PdfReportKey reportKey,
            string reportDisplayName,
            string filenamePrefix,
            string dialogTitle,
            Action<string, PdfExportSettings> exportAction)
        {
            // If the resolved settings are marked as applied to all reports, the settings dialog
            // is skipped. Otherwise the user confirms the settings, and they are saved before the
            // save-file dialog, so they persist even if that dialog is cancelled. project is used
            // here without a null check, so callers must pass a non-null project.
            var (settings, appliedToAll) = PdfExportSettingsStore.Resolve(project, reportKey);

            if (!appliedToAll)
            {
                var settingsDlg = new PdfExportSettingsDialog(settings, reportDisplayName) { Owner = owner };
                if (settingsDlg.ShowDialog() != true) return;
                settings = settingsDlg.Result;
                PdfExportSettingsStore.Save(project, reportKey, settings);
            }

            var dialog = new SaveFileDialog
            {
                Filter = "PDF files (*.pdf)|*.pdf",
                Title = dialogTitle,
                FileName = $"{filenamePrefix}_{Sanitize(project.Name)}_{DateTime.Now:yyyyMMdd_HHmm}.pdf",
                InitialDirectory = EnsureReportDir()
            };

            if (dialog.ShowDialog() != true) return;

            // owner can be null because callers pass Window.GetWindow. The previous cursor is
            // restored in finally. The file is opened only if exportAction returns without
            // throwing.
            var prevCursor = owner?.Cursor;
            try
            {
                if (owner != null) owner.Cursor = Cursors.Wait;
                exportAction(dialog.FileName, settings);
                OpenFile(dialog.FileName);
            }
            catch (Exception ex)
            {
                BTMessage.ShowError("Lỗi khi xuất PDF:\n\n" + ex.Message, ex, "Lỗi");
            }
            finally
            {
                if (owner != null) owner.Cursor = prevCursor;
            }
        }

        public static string EnsureReportDir()
        {
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "GalvoFen_Reports");
            Directory.CreateDirectory(dir);

            return dir;
        }

        public static void OpenFile(string path)
        {
            // Hands the path to the shell, which opens it in the default app for its extension.
            // Any launch failure is ignored.
            try { Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true }); } catch { }
        }

        public static string Sanitize(string name)
        {
            // Replaces each character that is invalid in a file name with '_', so "A/B:C" becomes
            // "A_B_C". name must be non-null.
            foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');

            return name;
        }
    }
}
