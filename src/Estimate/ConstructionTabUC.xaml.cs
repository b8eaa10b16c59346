/*
 * Hosts the construction cost tab; its code-behind exports the project's construction cost section
 * to Excel. The handler reads the EstimateVM from the data context, asks for a target path, runs
 * the export under a wait cursor and offers to open the file.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalvoFen.Models;
using GalvoFen.Services;
using GalvoFen.ViewModels;
using Microsoft.Win32;

namespace GalvoFen.Estimate;

public partial class ConstructionTabUC : UserControl
{
    public ConstructionTabUC()
    {
        InitializeComponent();
    }

    // Xuất Excel: chỉ phần G_XD (Chi phí xây dựng).
        private void BtnExportExcel_Click(object sender, RoutedEventArgs e)
        {
            var vm = DataContext as EstimateVM;
            // Nothing happens when the data context is not an EstimateVM or has no project.
            if (vm?.Project == null) return;

            var dlg = new SaveFileDialog
            {
                Filter = "Excel files (*.xlsx)|*.xlsx",
                Title = "Lưu báo cáo Excel - Chi phí xây dựng (G_XD)",
                FileName = $"ChiPhiXayDung_{ReportPdfHelper.Sanitize(vm.Project.Name)}_{DateTime.Now:yyyyMMdd_HHmm}.xlsx",
                InitialDirectory = ReportPdfHelper.EnsureReportDir()
            };
            // Cancelling the save dialog exits before any export.
            if (dlg.ShowDialog() != true) return;

            try
            {
                Cursor = Cursors.Wait;
                var svc = new ConstructionCostReportService();
                svc.ExportConstructionCost(vm.Project, dlg.FileName);
                vm.StatusMessage = "✓ Đã xuất Chi phí xây dựng (G_XD): " + dlg.FileName;

                var open2 = BTMessage.Show(
                    $"✓ Đã xuất Chi phí xây dựng (G_XD)!\n\n📁 File: {dlg.FileName}\n\nMở file ngay?",
                    "Xuất Excel thành công", MessageButtons.YesNo, MessageInfo.Success);
                if (open2 == MessageResult.Yes) ReportPdfHelper.OpenFile(dlg.FileName);
            }
            catch (Exception ex)
            {
                // Any export error is shown with its exception, and the finally block restores the
                // arrow cursor in both cases.
                BTMessage.ShowError($"Lỗi khi xuất Excel:\n\n{ex.Message}",
                    ex, "Lỗi", null);
            }
            finally
            {
                Cursor = Cursors.Arrow;
            }
        }

}
