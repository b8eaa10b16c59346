using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using GalvoFen.Services;
using Microsoft.Win32;

namespace GalvoFen.Estimate;

/// <summary>
/// Nhập bảng giá Excel (Cấp I phường/xã, Cấp II tỉnh, Cấp III giá nền, báo giá NCC) vào master.db
/// qua <see cref="ThreeTierPriceExcelImporter"/>.
/// </summary>
public partial class ExcelPriceImportDialog : Window
{
    private readonly ThreeTierPriceExcelImporter _importer;
    private ThreeTierPriceExcelImporter.SupplierQuotePreview? _preview;

    /// <summary>Có dòng giá đã ghi vào DB.</summary>
    public bool Imported { get; private set; }
    /// <summary>Số Mã V lạ (không có trong danh mục) ở các sheet Cấp I / Cấp II.</summary>
    public int UnknownVCodeCount { get; private set; }
    /// <summary>Tỉnh của bảng giá vừa nhập (null nếu file không cho biết).</summary>
    public string? ImportedProvinceCode { get; private set; }

    public ExcelPriceImportDialog(PriceCatalogService prices, ResourceMasterService rms, VCodeAliasMapService aliasMap)
    {
        InitializeComponent();
        _importer = new ThreeTierPriceExcelImporter(prices, rms, aliasMap);
    }

    private void BtnBrowse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Title = "Chọn file Excel bảng giá", Filter = "Excel (*.xlsx)|*.xlsx" };
        if (dlg.ShowDialog(this) != true) return;
        TxtPath.Text = dlg.FileName;
        try
        {
            _preview = ThreeTierPriceExcelImporter.PeekSupplierQuote(dlg.FileName);
            TxtResult.Text = _preview.IsSupplierQuoteFile
                ? $"Báo giá NCC: {_preview.Province?.Name ?? "(chưa rõ tỉnh)"}, kỳ {_preview.Period:MM/yyyy}, lần {_preview.Revision}, {_preview.DataRows} dòng."
                  + (_preview.MissingColumns.Count > 0 ? "\n⚠ Thiếu cột: " + string.Join(", ", _preview.MissingColumns) : "")
                : "Sẵn sàng nhập. Bấm \"Nhập giá\".";
            BtnImport.IsEnabled = true;
        }
        catch (Exception ex)
        {
            _preview = null;
            BtnImport.IsEnabled = false;
            TxtResult.Text = "Không đọc được file: " + ex.Message;
        }
    }

    private void BtnImport_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(TxtPath.Text)) return;
        var options = _preview?.IsSupplierQuoteFile == true
            ? new ThreeTierPriceExcelImporter.SupplierQuoteOptions { Province = _preview.Province, Period = _preview.Period }
            : null;
        try
        {
            Cursor = Cursors.Wait;
            var result = _importer.Import(TxtPath.Text, options);
            Imported |= result.TotalInserted > 0;
            UnknownVCodeCount = result.CapI.UnknownVCodes.Concat(result.CapII.UnknownVCodes).Distinct().Count();
            ImportedProvinceCode = result.DetectedProvinceCode ?? result.CapIII.ProvinceCode ?? _preview?.Province?.Code;
            TxtResult.Text = $"Đã nạp {result.TotalInserted:N0} dòng giá.\n\n" + result.Summary;
        }
        catch (Exception ex)
        {
            TxtResult.Text = "Lỗi khi nhập: " + ex.Message;
        }
        finally
        {
            Cursor = null;
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = Imported;
        Close();
    }
}
