using System;
using System.Linq;
using System.Windows;
using Microsoft.Win32;
using GalvoFen.Services;

namespace GalvoFen.Estimate
{
    /// <summary>
    /// Imports a price workbook (Cấp I ward / Cấp II province / Cấp III base prices, or a supplier
    /// quote sheet) through <see cref="ThreeTierPriceExcelImporter"/> into the master price tables.
    /// </summary>
    public partial class ExcelPriceImportDialog : Window
    {
        private readonly ThreeTierPriceExcelImporter _importer;

        /// <summary>True once a file was imported with at least one price row.</summary>
        public bool Imported { get; private set; }
        /// <summary>Distinct V-codes of the file that the catalogue does not know.</summary>
        public int UnknownVCodeCount { get; private set; }
        public string? ImportedProvinceCode { get; private set; }

        public ExcelPriceImportDialog(PriceCatalogService prices, ResourceMasterService rms, VCodeAliasMapService aliasMap)
        {
            InitializeComponent();
            _importer = new ThreeTierPriceExcelImporter(prices, rms, aliasMap);
        }

        private void BtnBrowse_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog { Filter = "Excel (*.xlsx)|*.xlsx", Title = "Chọn file giá Excel" };
            if (dlg.ShowDialog(this) != true) return;
            TxtPath.Text = dlg.FileName;
            BtnImport.IsEnabled = true;
        }

        private void BtnImport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var r = _importer.Import(TxtPath.Text);
                Imported |= r.TotalInserted > 0;
                UnknownVCodeCount = r.CapI.UnknownVCodes.Concat(r.CapII.UnknownVCodes).Distinct().Count();
                ImportedProvinceCode = r.DetectedProvinceCode ?? ImportedProvinceCode;
                TxtResult.Text = $"Đã nhập {r.TotalInserted:N0} dòng giá.\n\n{r.Summary}";
            }
            catch (Exception ex)
            {
                TxtResult.Text = "Lỗi nhập file: " + ex.Message;
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => DialogResult = Imported;
    }
}
