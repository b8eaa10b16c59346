/*
 * Code-behind for an estimate's equipment tab. Each handler reads the EstimateProject from the
 * EstimateVM in DataContext and edits one of its collections. For equipment rows it then selects
 * the affected row and asks the view model to save. Equipment rows can be added with defaults,
 * duplicated, deleted after a Yes/No prompt, or opened in a price-breakdown dialog, after which
 * project totals are recomputed. Licensing and training cost lines sit in two separate
 * collections, each shown in its own grid. PDF export hands the project and a writing callback to
 * ReportPdfHelper.
 */
using System.Windows;
using System.Windows.Controls;
using GalvoFen.Models;
using GalvoFen.Services;

namespace GalvoFen.Estimate
{
    public partial class EquipmentTabUC : UserControl
    {
        public EquipmentTabUC()
        {
            InitializeComponent();
        }

        // ══════════════════════════════════════════════════════════════════
        //  Helpers
        // ══════════════════════════════════════════════════════════════════
        private EstimateProject? GetProject()
            => (DataContext as EstimateVM)?.Project;

        /// <summary>
        /// Does nothing when DataContext is not an EstimateVM, in the same way GetProject yields
        /// null there.
        /// </summary>
        private void RequestSave()
            => (DataContext as EstimateVM)?.RequestSave();

        // ══════════════════════════════════════════════════════════════════
        //  Thêm thiết bị
        // ══════════════════════════════════════════════════════════════════
        private void BtnAddPurchase_Click(object sender, RoutedEventArgs e)
            => AddEquipment(EquipmentCategory.Purchase);

        private void BtnAddFabrication_Click(object sender, RoutedEventArgs e)
            => AddEquipment(EquipmentCategory.Fabrication);

        private void BtnAddInstallation_Click(object sender, RoutedEventArgs e)
            => AddEquipment(EquipmentCategory.Installation);

        /// <summary>
        /// Shared by the three add buttons, which differ only in category. The new row starts with
        /// quantity 1 and both unit prices at 0 for the user to fill in.
        /// </summary>
        private void AddEquipment(EquipmentCategory category)
        {
            var project = GetProject();
            if (project == null) return;

            var item = new EquipmentSubItem
            {
                Category = category,
                Name = "Thiết bị mới",
                Unit = "bộ",
                Quantity = 1,
                UnitPrice = 0,
                LaborUnitPrice = 0
            };

            // The item is added before it is selected, since DgItems can only select and scroll to
            // an item that is among its rows.
            project.EquipmentItems.Add(item);
            DgItems.SelectedItem = item;
            DgItems.ScrollIntoView(item);
            RequestSave();
        }

        // ══════════════════════════════════════════════════════════════════
        //  Sao chép / Xóa
        // ══════════════════════════════════════════════════════════════════
        private void BtnDuplicate_Click(object sender, RoutedEventArgs e)
        {
            var project = GetProject();
            if (project == null) return;

            // With no row selected, or a selection that is not an EquipmentSubItem, nothing is
            // copied.
            if (DgItems.SelectedItem is not EquipmentSubItem src) return;

            // A new object is built rather than reusing src, so edits to the copy leave the source
            // row unchanged. The name suffix lets the two rows be told apart in the grid.
            var copy = new EquipmentSubItem
            {
                Category        = src.Category,
                Code            = src.Code,
                Name            = src.Name + " (sao chép)",
                Unit            = src.Unit,
                Specification   = src.Specification,
                Manufacturer    = src.Manufacturer,
                CountryOfOrigin = src.CountryOfOrigin,
                ModelCode       = src.ModelCode,
                Quantity        = src.Quantity,
                UnitPrice       = src.UnitPrice,
                LaborUnitPrice  = src.LaborUnitPrice,
                PriceSource     = src.PriceSource,
                Notes           = src.Notes
            };

            project.EquipmentItems.Add(copy);
            DgItems.SelectedItem = copy;
            DgItems.ScrollIntoView(copy);
            RequestSave();
        }

        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            var project = GetProject();
            if (project == null) return;

            if (DgItems.SelectedItem is not EquipmentSubItem item) return;

            // The prompt includes the item's name. Any answer other than Yes leaves the project
            // untouched.
            var confirm = BTMessage.Show(
                $"Xóa \"{item.Name}\"?",
                "Xác nhận",
                MessageButtons.YesNo,
                MessageInfo.Question);

            if (confirm == MessageResult.Yes)
            {
                project.EquipmentItems.Remove(item);
                RequestSave();
            }
        }

        /// <summary>Chi tiết giá của thiết bị đang chọn (giá gốc, thuế nhập khẩu, GTGT, vận chuyển...).</summary>
        private void BtnPriceBreakdown_Click(object sender, RoutedEventArgs e)
        {
            // Totals are recomputed and a save requested after the dialog closes, whichever way it
            // was closed.
            if (DgItems.SelectedItem is not EquipmentSubItem item) return;
            new EquipmentPriceBreakdownDialog(item) { Owner = Window.GetWindow(this) }.ShowDialog();
            GetProject()?.RecomputeTotals();
            RequestSave();
        }

        // ══════════════════════════════════════════════════════════════════
        //  PDF — Chi tiết Chi phí Thiết bị (BOQ G_TB)
        // ══════════════════════════════════════════════════════════════════
        private void BtnExportPdf_Click(object sender, RoutedEventArgs e)
        {
            // Export needs both the view model and a project. The callback reads vm.Project again
            // when the helper invokes it.
            if (DataContext is not EstimateVM vm || vm.Project == null) return;

            // The helper gets the owner window, the project, a report key and three strings. It
            // calls the lambda with a file path and settings, and the lambda does the writing
            // through EstimateReportPdfService.
            ReportPdfHelper.ExportPdfWithDialog(
                Window.GetWindow(this),
                vm.Project,
                PdfReportKey.EquipmentDetail,
                "Chi phí Thiết bị (G_TB) chi tiết",
                "ChiPhiThietBi",
                "Lưu báo cáo PDF - Chi phí Thiết bị chi tiết",
                (filePath, settings) =>
                {
                    var svc = new EstimateReportPdfService();
                    svc.ExportEquipmentDetail(vm.Project, filePath, settings);
                });
        }

        // ── Chi phí bản quyền chi tiết ────────────────────────────────────
        private void BtnAddLicensingDetail_Click(object sender, RoutedEventArgs e)
        {
            var proj = GetProject();
            if (proj == null) return;
            // Each licensing line starts with a default name and unit, quantity 1 and unit price
            // 0. Like an equipment row, it is selected and scrolled into view.
            var item = new EquipmentCostDetailItem { Name = "Khoản mục bản quyền", Unit = "gói", Quantity = 1, UnitPrice = 0 };
            proj.LicensingDetailItems.Add(item);
            DgLicensingDetail.SelectedItem = item;
            DgLicensingDetail.ScrollIntoView(item);
        }

        private void BtnDelLicensingDetail_Click(object sender, RoutedEventArgs e)
        {
            var proj = GetProject();
            if (proj == null) return;
            // Removal here has no confirmation prompt and only happens when the selected row is an
            // EquipmentCostDetailItem.
            if (DgLicensingDetail.SelectedItem is EquipmentCostDetailItem item)
                proj.LicensingDetailItems.Remove(item);
        }

        // ── Chi phí đào tạo chi tiết ──────────────────────────────────────
        private void BtnAddTrainingDetail_Click(object sender, RoutedEventArgs e)
        {
            var proj = GetProject();
            if (proj == null) return;
            // Same pattern as licensing lines, but it targets TrainingDetailItems and its own
            // grid.
            var item = new EquipmentCostDetailItem { Name = "Khoản mục đào tạo", Unit = "khóa", Quantity = 1, UnitPrice = 0 };
            proj.TrainingDetailItems.Add(item);
            DgTrainingDetail.SelectedItem = item;
            DgTrainingDetail.ScrollIntoView(item);
        }

        private void BtnDelTrainingDetail_Click(object sender, RoutedEventArgs e)
        {
            var proj = GetProject();
            if (proj == null) return;
            if (DgTrainingDetail.SelectedItem is EquipmentCostDetailItem item)
                proj.TrainingDetailItems.Remove(item);
        }
    }
}
