/*
 * Writes the detailed unit-price table to a one-sheet Excel workbook with ClosedXML, laid out in
 * seven columns. Like the total-investment export, it writes a fixed title block and header, then
 * either writes the caller's rows or rebuilds them from the project. When rebuilding, each
 * estimate item becomes a block: a work row, then material, labour and machine groups, each
 * followed by an optional adjustment-factor row, then a closing total row. All rows go through
 * WriteRow, which advances a shared row cursor.
 */
using System;
using ClosedXML.Excel;
using GalvoFen.Models;

namespace GalvoFen.Services;

/// <summary>
/// BM-03-ĐG — Bảng đơn giá chi tiết, theo đúng cấu trúc mẫu Excel:
///   Cột: Mã | Nội dung | ĐVT | Hao phí | Đơn giá | Thành tiền | Nguồn giá
/// </summary>
public class UnitPriceDetailReportService
{
    /// <summary>
    /// Truyền rows trực tiếp → export đúng bảng hiển thị.
    /// Truyền null → tự tổng hợp lại từ project (fallback).
    /// </summary>
    public void ExportUnitPriceDetail(EstimateProject project, string filePath)
        => ExportUnitPriceDetail(project, filePath, rows: null);

    /// <summary>
    /// ActiveVersion is required on both paths, even when rows are supplied.
    /// </summary>
    public void ExportUnitPriceDetail(
        EstimateProject project, string filePath,
        System.Collections.Generic.IEnumerable<UnitPriceDetailRow>? rows)
    {
        if (project == null) throw new ArgumentNullException(nameof(project));
        if (project.ActiveVersion == null) throw new InvalidOperationException("Project chưa có ActiveVersion.");

        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("Đơn giá chi tiết");

        // Three merged title lines and one blank row put the header on row 5.
        int row = 1;
        ws.Cell(row, 1).Value = "BẢNG ĐƠN GIÁ CHI TIẾT";
        ws.Range(row, 1, row, 7).Merge();
        ws.Cell(row, 1).Style.Font.Bold = true;
        ws.Cell(row, 1).Style.Font.FontSize = 14;
        ws.Cell(row, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        row++;
        ws.Cell(row, 1).Value = $"Công trình: {project.Name}";
        ws.Range(row, 1, row, 7).Merge();
        ws.Cell(row, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        row++;
        ws.Cell(row, 1).Value = $"Đơn giá tính cho 1 đơn vị công tác - Theo Phụ lục {GeneralCostRegulationCatalog.CostMethodDocumentFor(project?.GeneralCostRegulationCode)} - đơn vị: đồng";
        ws.Range(row, 1, row, 7).Merge();
        ws.Cell(row, 1).Style.Font.Italic = true;
        ws.Cell(row, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        row += 2;

        string[] header = { "Mã", "Nội dung", "ĐVT", "Hao phí", "Đơn giá", "Thành tiền", "Nguồn giá" };
        for (int i = 0; i < header.Length; i++)
            ws.Cell(row, i + 1).Value = header[i];

        var headerRange = ws.Range(row, 1, row, 7);
        headerRange.Style.Font.Bold = true;
        headerRange.Style.Fill.BackgroundColor = XLColor.LightGray;
        headerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        headerRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        headerRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        row++;

        // The supplied rows are written as given. The Has* flags decide which numeric cells stay
        // blank.
        if (rows != null)
        {
            foreach (var r in rows)
            {
                // Summary, WorkTotal and ResourceGroup rows are bold. Only Work, ResourceGroup and
                // WorkTotal get a fill.
                bool bold = r.RowKind == UnitPriceRowKind.Summary
                         || r.RowKind == UnitPriceRowKind.WorkTotal
                         || r.RowKind == UnitPriceRowKind.ResourceGroup;

                var bg = r.RowKind == UnitPriceRowKind.Work          ? XLColor.LightSteelBlue
                       : r.RowKind == UnitPriceRowKind.ResourceGroup ? XLColor.WhiteSmoke
                       : r.RowKind == UnitPriceRowKind.WorkTotal     ? XLColor.LightYellow
                       : (XLColor?)null;

                // A false Has* flag passes null, so that cell gets no value and no number format.
                WriteRow(ws, ref row,
                    r.Code, r.Content, r.Unit,
                    r.HasConsumption ? r.Consumption : (double?)null,
                    r.HasUnitPrice   ? r.UnitPrice   : (double?)null,
                    r.HasAmount      ? r.Amount      : (double?)null,
                    r.SourceDocument, bold, bg);
            }
        }
        else
        {
            // Fallback: tự tổng hợp từ project (hành vi cũ)
            BuildRowsFromProject(project, (code, content, unit, cons, price, amount, src, bold, bg) =>
                WriteRow(ws, ref row, code, content, unit, cons, price, amount, src, bold, bg));
        }

        // Widths are applied after the body is written.
        ws.Column(1).Width = 12;
        ws.Column(2).Width = 44;
        ws.Column(3).Width = 8;
        ws.Column(4).Width = 12;
        ws.Column(5).Width = 14;
        ws.Column(6).Width = 16;
        ws.Column(7).Width = 22;

        wb.SaveAs(filePath);
    }

    /// <summary>
    /// Each numeric column gets a value and a format only when it has a value, and alignment is set
    /// regardless. Bold covers the whole worksheet row, while fill and border cover columns 1–7.
    /// The cursor moves down one row at the end.
    /// </summary>
    private static void WriteRow(
        IXLWorksheet ws, ref int row,
        string code, string content, string unit,
        double? consumption, double? unitPrice, double? amount,
        string src, bool bold, XLColor? bg)
    {
        ws.Cell(row, 1).Value = code;
        ws.Cell(row, 2).Value = content;
        ws.Cell(row, 3).Value = unit;
        // Consumption keeps four decimals; for example, 0.0525 is shown as 0.0525. Price and
        // amount are rounded to whole units in the display.
        if (consumption.HasValue)
        {
            ws.Cell(row, 4).Value = consumption.Value;
            ws.Cell(row, 4).Style.NumberFormat.Format = "#,##0.0000";
        }
        if (unitPrice.HasValue)
        {
            ws.Cell(row, 5).Value = unitPrice.Value;
            ws.Cell(row, 5).Style.NumberFormat.Format = "#,##0";
        }
        if (amount.HasValue)
        {
            ws.Cell(row, 6).Value = amount.Value;
            ws.Cell(row, 6).Style.NumberFormat.Format = "#,##0";
        }
        ws.Cell(row, 7).Value = src;
        ws.Cell(row, 3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        ws.Cell(row, 4).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
        ws.Cell(row, 5).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
        ws.Cell(row, 6).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
        if (bold)
            ws.Row(row).Style.Font.Bold = true;
        if (bg != null)
            ws.Range(row, 1, row, 7).Style.Fill.BackgroundColor = bg;
        ws.Range(row, 1, row, 7).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        row++;
    }

    // ─────────────────────────────────────────────────────────────
    // Fallback: tính từ project khi không có rows (giữ logic cũ)
    // ─────────────────────────────────────────────────────────────
    private static void BuildRowsFromProject(
        EstimateProject project,
        Action<string, string, string, double?, double?, double?, string, bool, XLColor?> W)
    {
        // With no active version or no items, nothing is written below the header.
        var items = project.ActiveVersion?.Items;
        if (items == null) return;

        foreach (var it in items)
        {
            // LineAmounts gives per-resource amounts, and GroupAdjustments gives one adjustment
            // per group from those amounts.
            var amounts = GalvoFen.Models.UnitPriceRounding.LineAmounts(it);
            var adj = GalvoFen.Models.UnitPriceRounding.GroupAdjustments(it, amounts);
            // The item's unit price is the sum of the adjusted group totals. It is written on both
            // the opening work row and the closing total row.
            double summary = 0;
            foreach (var g in adj) summary += g.Adjusted;

            // The work row leaves consumption and price empty and shows only the summed amount.
            W(it.NormCode, it.Name, it.Unit, null, null, summary, "", true, XLColor.LightSteelBlue);

            // Each factor row is paired by index: adj[0] with material, adj[1] with labour and
            // adj[2] with machine. So the order of the list returned by GroupAdjustments has to
            // match.
            WriteGroup(amounts, ResourceType.Material, "Vật liệu", W);
            WriteFactorRow(it, adj[0], "vật liệu", W);
            WriteGroup(amounts, ResourceType.Labor,    "Nhân công", W);
            WriteFactorRow(it, adj[1], "nhân công", W);
            WriteGroup(amounts, ResourceType.Machine,  "Máy thi công", W);
            WriteFactorRow(it, adj[2], "máy thi công", W);

            // The closing row repeats the same summary value, labelled with the norm code.
            W("", "Cộng đơn giá: " + it.NormCode, it.Unit, null, null, summary, "", true, XLColor.LightYellow);
        }
    }

    /// <summary>
    /// Writes the adjustment as an extra line. The consumption column holds Factor − 1 (for
    /// example, a factor of 1.05 shows 0.0500), the price column holds Base, the amount column
    /// holds Delta, and the source column holds the item's FactorNote.
    /// </summary>
    private static void WriteFactorRow(EstimateItem it, GalvoFen.Models.UnitPriceRounding.GroupAdjust g, string groupName,
        Action<string, string, string, double?, double?, double?, string, bool, XLColor?> W)
    {
        // Skipped when the group has no factor or its base is effectively zero, so empty groups
        // get no adjustment line.
        if (!g.HasFactor || Math.Abs(g.Base) < 1e-9) return;
        W("", $"Hệ số điều chỉnh {groupName} x {g.Factor:0.###}", "",
          g.Factor - 1, g.Base, g.Delta, it.FactorNote ?? "", false, null);
    }

    /// <summary>
    /// Writes the resources of one type in their list order. The bold group heading is written only
    /// before the first match, so a type with no resources produces no rows at all.
    /// </summary>
    private static void WriteGroup(
        System.Collections.Generic.List<(ResourceSnapshot res, double amt)> amounts,
        ResourceType type, string groupName,
        Action<string, string, string, double?, double?, double?, string, bool, XLColor?> W)
    {
        bool any = false;
        foreach (var (r, amt) in amounts)
        {
            if (r.Type != type) continue;
            // The flag makes sure the heading is written once per group, not once per resource.
            if (!any)
            {
                W("", groupName, "", null, null, null, "", true, XLColor.WhiteSmoke);
                any = true;
            }
            W(r.ResourceId, r.Name, r.Unit, r.Consumption, r.UnitPriceSnapshot, amt, r.SourceDocument, false, null);
        }
    }
}
