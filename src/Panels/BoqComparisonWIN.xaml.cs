/*
 * Code-behind for a modal window that compares bid prices for one BoQ instance and one bid
 * package. The constructor creates the view model and subscribes to its column-change event before
 * calling Load. Buttons forward to the view model, and export shows its outcome in a message box.
 * Whenever the bidder list changes, RebuildDetailColumns recreates the whole grid: four fixed item
 * columns, then three columns per visible bidder that index into each row's Cells by bidder id,
 * with unit-price cells tinted by per-bidder triggers.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using GalvoFen.Models;
using GalvoFen.Services;

namespace GalvoFen.Panels
{
    /// <summary>
    /// Cửa sổ hiển thị bảng so sánh giá dự thầu — file code-behind.
    /// Logic xếp hạng/so sánh nằm ở BoqComparisonVM.
    ///
    /// Nhóm cột nhà thầu tạo bằng code-behind ở đây (rebuild mỗi lần danh
    /// sách nhà thầu thay đổi).
    /// </summary>
    public partial class BoqComparisonWIN : Window
    {
        private readonly BoqComparisonVM _vm;

        public BoqComparisonWIN(BoqInstance instance, BoqBidPackage package)
        {
            InitializeComponent();

            _vm = new BoqComparisonVM(instance, package);
            DataContext = _vm;
            // Subscribing before Load means any column change raised while loading still reaches
            // the grid.
            _vm.DetailColumnsChanged += RebuildDetailColumns;
            _vm.Load();

            // PreviewKeyDown tunnels from the window down, so Escape closes the window even when a
            // child control has focus; Handled stops further routing.
            PreviewKeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    e.Handled = true;
                    Close();
                }
            };
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        private void BtnSaveMethod_Click(object sender, RoutedEventArgs e)
        {
            _vm.SavePrimaryMethod();
        }

        private void BtnRecalculate_Click(object sender, RoutedEventArgs e)
        {
            _vm.Recalculate();
        }

        private void BtnExportReport_Click(object sender, RoutedEventArgs e)
        {
            // Splitting on invalid file-name characters and joining with underscores replaces each
            // such character, e.g. "A/B:C" becomes "A_B_C"; a null package name falls back to
            // "GoiThau".
            var safePackageName = string.Join("_",
                (_vm.Package.Name ?? "GoiThau").Split(System.IO.Path.GetInvalidFileNameChars()));
            var dlg = new SaveFileDialog
            {
                Title = "Xuất báo cáo so sánh giá dự thầu",
                Filter = "Excel files (*.xlsx)|*.xlsx",
                FileName = $"SoSanhGia_{safePackageName}.xlsx"
            };
            // ShowDialog returns bool?, so cancelling or closing the dialog (false or null) aborts
            // the export.
            if (dlg.ShowDialog() != true) return;

            // Export failures come back inside the result rather than as an exception, and the
            // same message box reports either the saved path or the error text.
            BoqComparisonExportResult result = _vm.ExportReport(dlg.FileName);
            BTMessage.Show(this,
                result.Success
                    ? $"Đã xuất báo cáo:\n{result.FilePath}"
                    : $"Xuất báo cáo thất bại:\n{result.Error}",
                "Xuất báo cáo so sánh",
                MessageButtons.OK,
                result.Success ? MessageInfo.Information : MessageInfo.Error);
        }

        // =====================================================================
        // CỘT ĐỘNG — sinh theo danh sách nhà thầu, rebuild bằng code-behind.
        // =====================================================================
        private void RebuildDetailColumns()
        {
            // Clearing every column first makes each rebuild start from scratch, so repeated
            // change events never duplicate columns.
            DetailGrid.Columns.Clear();

            DetailGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "Mã hiệu",
                Binding = new System.Windows.Data.Binding(nameof(BoqComparisonRowVM.Code)),
                Width = 90,
                IsReadOnly = true
            });
            // The star width gives the description column whatever space the fixed-width columns
            // leave.
            DetailGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "Mô tả công việc",
                Binding = new System.Windows.Data.Binding(nameof(BoqComparisonRowVM.Description)),
                Width = new System.Windows.Controls.DataGridLength(1, System.Windows.Controls.DataGridLengthUnitType.Star),
                IsReadOnly = true
            });
            DetailGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "ĐVT",
                Binding = new System.Windows.Data.Binding(nameof(BoqComparisonRowVM.Unit)),
                Width = 55,
                IsReadOnly = true
            });
            // N2 shows the quantity with two decimals and group separators from the current
            // culture.
            DetailGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "Khối lượng",
                Binding = new System.Windows.Data.Binding(nameof(BoqComparisonRowVM.Quantity)) { StringFormat = "N2" },
                Width = 90,
                IsReadOnly = true
            });

            // Each visible bidder adds three columns, so three bidders give 4 + 9 = 13 columns.
            foreach (BoqBidderComparisonRow bidder in _vm.VisibleBidderMeta)
            {
                var bidderId = bidder.BidderId;
                // A blank or whitespace bidder name falls back to the bidder id for the header
                // text.
                var bidderLabel = string.IsNullOrWhiteSpace(bidder.BidderName) ? bidderId : bidder.BidderName;

                // The path Cells[id] goes through the Cells indexer with the raw id. Only this
                // unit-price column gets the highlight style.
                DetailGrid.Columns.Add(new DataGridTextColumn
                {
                    Header = $"{bidderLabel} - Đơn giá",
                    Binding = new System.Windows.Data.Binding($"Cells[{bidderId}].UnitPriceDisplay"),
                    Width = 100,
                    IsReadOnly = true,
                    CellStyle = BuildPriceCellStyle(bidderId)
                });
                DetailGrid.Columns.Add(new DataGridTextColumn
                {
                    Header = $"{bidderLabel} - Thành tiền",
                    Binding = new System.Windows.Data.Binding($"Cells[{bidderId}].AmountDisplay"),
                    Width = 135,
                    IsReadOnly = true
                });
                DetailGrid.Columns.Add(new DataGridTextColumn
                {
                    Header = $"{bidderLabel} - Ghi chú",
                    Binding = new System.Windows.Data.Binding($"Cells[{bidderId}].Note"),
                    Width = 130,
                    IsReadOnly = true
                });
            }
        }

        /// <summary>
        /// Cell style theo từng nhà thầu: DataGridCell mặc định + DataTrigger gắn vào
        /// IsCheapest / IsMostExpensive của đúng nhà thầu đó (binding
        /// kiểu Cells[bidderId].IsCheapest).
        /// </summary>
        private static Style BuildPriceCellStyle(string bidderId)
        {
            // Looking up the implicit style keyed by the DataGridCell type keeps the application's
            // default cell look; if none is found, the new style simply has no base.
            var baseStyle = Application.Current.TryFindResource(typeof(DataGridCell)) as Style;
            // A fresh style is built for each bidder because each one's triggers bind to that
            // bidder's own cell flags.
            var style = new Style(typeof(DataGridCell), baseStyle);

            var cheapestTrigger = new DataTrigger
            {
                Binding = new System.Windows.Data.Binding($"Cells[{bidderId}].IsCheapest"),
                Value = true
            };
            // Cells whose bidder's IsCheapest flag is true get a light background tint.
            cheapestTrigger.Setters.Add(new Setter(BackgroundProperty,
                new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(231, 245, 231))));
            style.Triggers.Add(cheapestTrigger);

            // When both flags are true, the trigger added later (this one) sets the background,
            // because the last matching trigger wins.
            var expensiveTrigger = new DataTrigger
            {
                Binding = new System.Windows.Data.Binding($"Cells[{bidderId}].IsMostExpensive"),
                Value = true
            };
            expensiveTrigger.Setters.Add(new Setter(BackgroundProperty,
                new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(252, 231, 231))));
            style.Triggers.Add(expensiveTrigger);

            return style;
        }
    }
}
