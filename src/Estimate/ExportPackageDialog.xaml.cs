/*
 * Lets the user package one province's prices for one month into an .inbprice file through
 * ProvincePriceExporter. After the window loads, InitForm fills the province list and revision
 * choices 1 to 9. Choosing a province reloads its available months, and choosing a month pre-fills
 * the source document. The check and export buttons both go through BuildSpec and then
 * BuildPackage, so they report the same clean and blocked counts. Only export asks for
 * confirmation and a file name, then writes the result it already built.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GalvoFen.Models;
using GalvoFen.Services;
using Microsoft.Win32;

namespace GalvoFen.Estimate;

/// <summary>
/// Combo item for a province; when the registry has no name, Name holds the code, so Display shows
/// "AB (AB)" for code "AB".
/// </summary>
public sealed class ProvinceItem
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string Display => $"{Name} ({Code})";
}

/// <summary>
/// Xuất gói đơn giá tỉnh (.inbprice) - ký QUAN HỆ: tỉnh -> tháng -> lần phát hành -> gói.
/// Thao tác một lần, làm lại nhiều lần mượt: tỉnh đổi -> quét lại danh sách tháng theo tỉnh.
/// </summary>
public partial class ExportPackageDialog : Window
{
    private readonly ProvincePriceExporter _exporter;
    private readonly PriceCatalogService _prices;
    /// <summary>
    /// Last automatic source suggestion, kept so the month handler can tell an untouched source box
    /// from one the user edited.
    /// </summary>
    private string _autoSource = "";

    /// <summary>
    /// Both services are required; when no alias map is passed, the one held by EstimateContext is
    /// used.
    /// </summary>
    public ExportPackageDialog(PriceCatalogService prices, ResourceMasterService rms, VCodeAliasMapService? aliasMap = null)
    {
        InitializeComponent();
        _prices = prices ?? throw new ArgumentNullException(nameof(prices));
        if (rms == null)
            throw new ArgumentNullException(nameof(rms));
        _exporter = new ProvincePriceExporter(prices, rms, aliasMap ?? EstimateContext.Instance.AliasMapService);
        Loaded += (_, _) => InitForm();
    }

    private void InitForm()
    {
        // Blank codes are dropped, and the list is sorted by display name, not by code.
        var list = _prices.GetProvinces()
            .Where(code => !string.IsNullOrWhiteSpace(code))
            .Select(code => new ProvinceItem
            {
                Code = code,
                Name = ProvinceRegistry.GetByCode(code)?.Name ?? code
            })
            .OrderBy(p => p.Name)
            .ToList();

        // Revision can only be 1 to 9 and starts at 1.
        CbRevision.ItemsSource = Enumerable.Range(1, 9).ToList();
        CbRevision.SelectedIndex = 0;
        TxtExportedBy.Text = Environment.UserName;

        CbProvince.ItemsSource = list;
        // Selecting the first province lets the province handler load its months; with no
        // provinces, only the hint is shown.
        if (list.Count > 0)
            CbProvince.SelectedIndex = 0;
        else
            TxtSummary.Text = "Chưa có giá tỉnh nào trong DB, hãy nhập giá Excel trước.";
    }

    private void CbProvince_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Any previous check result is cleared, since its blocked rows belong to the old
        // selection.
        DgBlocked.ItemsSource = null;
        if (CbProvince.SelectedItem is not ProvinceItem p)
        {
            CbMonth.ItemsSource = null;
            return;
        }
        var months = _exporter.GetAvailableMonths(p.Code);
        CbMonth.ItemsSource = months;
        // With no months, index -1 leaves the month box empty, so BuildSpec will stop on "choose a
        // month".
        CbMonth.SelectedIndex = months.Count > 0 ? 0 : -1;
        TxtSummary.Text = months.Count > 0 ? "" : $"{p.Name} chưa có giá tháng nào.";
    }

    private void CbMonth_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        DgBlocked.ItemsSource = null;
        if (CbProvince.SelectedItem is not ProvinceItem p
            || CbMonth.SelectedItem is not ProvincePriceExporter.MonthOption m)
            return;

        // Tự điền nguồn; giữ nguyên nếu người dùng đã sửa tay.
        var suggested = ProvincePriceExporter.DefaultSourceDocument(p.Name, m.Month);
        var cur = TxtSource.Text?.Trim() ?? "";
        // The box is overwritten only if it is empty or still holds the previous suggestion, so
        // text the user typed survives a month change. _autoSource is updated either way, so the
        // next change compares against the newest suggestion.
        if (cur.Length == 0 || cur == _autoSource)
            TxtSource.Text = suggested;
        _autoSource = suggested;
        TxtSummary.Text = "";
    }

    /// <summary>
    /// Builds the package without writing it, to show how many rows would be exported and which are
    /// blocked.
    /// </summary>
    private void BtnCheck_Click(object sender, RoutedEventArgs e)
    {
        var spec = BuildSpec();
        if (spec == null)
            return;
        try { ShowResult(_exporter.BuildPackage(spec)); }
        catch (Exception ex) { BTMessage.ShowError(ex.Message, ex, "Lỗi kiểm tra", this); }
    }

    private void BtnExport_Click(object sender, RoutedEventArgs e)
    {
        var spec = BuildSpec();
        if (spec == null)
            return;
        ProvincePriceExporter.ExportResult res;
        try { res = _exporter.BuildPackage(spec); }
        catch (Exception ex) { BTMessage.ShowError(ex.Message, ex, "Lỗi dựng gói", this); return; }

        // The result is shown before any prompt, so the blocked grid is visible while the user
        // decides.
        ShowResult(res);
        if (res.CleanCount == 0)
        {
            BTMessage.Show(this, "Tháng này không có dòng giá nào đóng gói được.",
                "Không có dữ liệu", MessageButtons.OK, MessageInfo.Warning);
            return;
        }
        // The question defaults to No, and any answer but Yes cancels: with 3 blocked and 120
        // clean rows, only an explicit Yes exports the 120.
        if (res.BlockedCount > 0 && BTMessage.Show(this,
                $"Có {res.BlockedCount:N0} dòng bị loại khỏi gói (xem danh sách).\n\n" +
                $"Vẫn xuất {res.CleanCount:N0} dòng còn lại?", "Có dòng bị loại",
                MessageButtons.YesNo, MessageInfo.Warning, MessageResult.No) != MessageResult.Yes)
            return;

        var dlg = new SaveFileDialog
        {
            Title = "Lưu gói đơn giá tỉnh",
            Filter = "Gói đơn giá GalvoFen (*.inbprice)|*.inbprice",
            FileName = res.SuggestedFileName,
            AddExtension = true,
            DefaultExt = ".inbprice"
        };
        // ShowDialog returns bool?, so both Cancel and null end the export.
        if (dlg.ShowDialog(this) != true)
            return;
        try
        {
            // The result already built and shown is written, so the file matches the counts the
            // user confirmed.
            _exporter.WriteToFile(dlg.FileName, res);
            TxtSummary.Text = $"Đã xuất {res.CleanCount:N0} dòng: {System.IO.Path.GetFileName(dlg.FileName)}";
            BTMessage.Show(this,
                $"Đã xuất gói {res.Manifest.ProvinceName}, {res.Manifest.PriceKy.ToLowerInvariant()} " +
                $"(lần phát hành {res.Manifest.Revision}).\n\n" +
                $"{res.CleanCount:N0} dòng giá" + (res.BlockedCount > 0 ? $", loại {res.BlockedCount:N0} dòng." : "."),
                "Xuất gói thành công", MessageButtons.OK, MessageInfo.Success);
        }
        catch (Exception ex) { BTMessage.ShowError(ex.Message, ex, "Lỗi ghi file", this); }
    }

    /// <summary>
    /// Returns null after telling the user what is missing; callers then stop without building
    /// anything.
    /// </summary>
    private ProvincePriceExporter.ExportSpec? BuildSpec()
    {
        if (CbProvince.SelectedItem is not ProvinceItem p)
        {
            BTMessage.Show(this, "Hãy chọn tỉnh.", "Thiếu thông tin", MessageButtons.OK, MessageInfo.Information);
            return null;
        }
        if (CbMonth.SelectedItem is not ProvincePriceExporter.MonthOption m)
        {
            BTMessage.Show(this, "Hãy chọn tháng.", "Thiếu thông tin", MessageButtons.OK, MessageInfo.Information);
            return null;
        }
        return new ProvincePriceExporter.ExportSpec
        {
            ProvinceCode = p.Code,
            ProvinceName = p.Name,
            Period = m.Month,
            Revision = CbRevision.SelectedItem is int rv ? rv : 1,
            SourceDocument = TxtSource.Text?.Trim() ?? "",
            ExportedBy = TxtExportedBy.Text?.Trim() ?? ""
        };
    }

    private void ShowResult(ProvincePriceExporter.ExportResult res)
    {
        // The grid lists only blocked rows; the summary wording depends on whether any row was
        // blocked.
        DgBlocked.ItemsSource = res.Blocked;
        TxtSummary.Text = res.IsClean
            ? $"{res.CleanCount:N0} dòng, gói sạch, sẵn sàng xuất."
            : $"{res.CleanCount:N0} dòng vào gói, {res.BlockedCount:N0} dòng bị loại.";
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
}
