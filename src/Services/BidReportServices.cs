/*
 * Writes three Excel report workbooks with ClosedXML from an estimate project. SummarySheet holds
 * the shared pieces: Header lays out the title block and column headings, Row writes one
 * five-column line and moves the caller's row counter forward, Rows maps view-prepared rows onto
 * Row, and Widths and Check finish and guard each export. Each export first calls Check, then
 * writes either the rows the caller passes or rows it computes itself from ReportTotals or
 * BidCalc. Finally it sets the column widths and saves to filePath. The coefficient shown in the
 * subtitle is computed from the project even when the caller supplies the rows.
 */
using ClosedXML.Excel;
using GalvoFen.Models;

namespace GalvoFen.Services;

/// <summary>Five-column summary sheet (STT | content | formula | value | symbol) shared by the package and bid reports.</summary>
internal static class SummarySheet
{
    /// <summary>
    /// Rows 1–3 hold title, project and subtitle, each merged across as many columns as there are
    /// headers; row 4 stays blank as a spacer and row 5 holds the headings. The returned 6 is the
    /// first data row, which callers pass on by ref to Row or their own loop.
    /// </summary>
    public static int Header(IXLWorksheet ws, string title, string projectName, string subtitle, string[] headers)
    {
        int last = headers.Length;
        void Line(int r, string text) { ws.Cell(r, 1).Value = text; ws.Range(r, 1, r, last).Merge(); ws.Cell(r, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center; }
        Line(1, title);
        ws.Cell(1, 1).Style.Font.Bold = true;
        ws.Cell(1, 1).Style.Font.FontSize = 14;
        Line(2, $"Công trình: {projectName}");
        Line(3, subtitle);
        ws.Cell(3, 1).Style.Font.Italic = true;
        for (int i = 0; i < headers.Length; i++) ws.Cell(5, i + 1).Value = headers[i];
        var h = ws.Range(5, 1, 5, last);
        h.Style.Font.Bold = true;
        h.Style.Fill.BackgroundColor = XLColor.LightGray;
        h.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        h.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        return 6;
    }

    public static readonly string[] SummaryHeaders = { "STT", "Nội dung chi phí", "Cách tính", "Giá trị (đồng)", "Ký hiệu" };

    /// <summary>
    /// A null value leaves column 4 empty, so heading rows show no number. Bold, fill and border
    /// always span columns 1–5 whatever the header count. The final increment lets consecutive
    /// calls stack without the caller counting rows.
    /// </summary>
    public static void Row(IXLWorksheet ws, ref int row, string stt, string content, string formula, double? value, string symbol, bool bold, XLColor? bg)
    {
        ws.Cell(row, 1).Value = stt;
        ws.Cell(row, 2).Value = content;
        ws.Cell(row, 3).Value = formula;
        if (value.HasValue) { ws.Cell(row, 4).Value = value.Value; ws.Cell(row, 4).Style.NumberFormat.Format = "#,##0"; }
        ws.Cell(row, 5).Value = symbol;
        if (bold) ws.Range(row, 1, row, 5).Style.Font.Bold = true;
        if (bg != null) ws.Range(row, 1, row, 5).Style.Fill.BackgroundColor = bg;
        ws.Range(row, 1, row, 5).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        row++;
    }

    /// <summary>Rows prepared by the view (same styling as CtSummaryReportService).</summary>
    public static void Rows(IXLWorksheet ws, ref int row, IEnumerable<MucSummaryRow> rows)
    {
        // Every style other than Detail is bold. Section rows get steel blue, Total rows yellow
        // and GrandTotal rows green; Detail rows have no fill. A row whose HasValue is false
        // passes null, so its value cell stays blank.
        foreach (var rq in rows)
            Row(ws, ref row, rq.Stt, rq.Content, rq.Formula, rq.HasValue ? rq.Value : null, rq.Symbol, rq.RowStyle != SummaryRowStyle.Detail,
                rq.RowStyle switch
                {
                    SummaryRowStyle.Section => XLColor.LightSteelBlue,
                    SummaryRowStyle.Total => XLColor.LightYellow,
                    SummaryRowStyle.GrandTotal => XLColor.LightGreen,
                    _ => null
                });
    }

    /// <summary>
    /// Column i+1 takes widths[i]; columns beyond the array keep their default width.
    /// </summary>
    public static void Widths(IXLWorksheet ws, params double[] widths)
    {
        for (int i = 0; i < widths.Length; i++) ws.Column(i + 1).Width = widths[i];
    }

    /// <summary>
    /// Throws before any workbook is created, so no file is written. Later code relies on this:
    /// BuildRows dereferences ActiveVersion without a check.
    /// </summary>
    public static void Check(EstimateProject project)
    {
        if (project == null) throw new ArgumentNullException(nameof(project));
        if (project.ActiveVersion == null) throw new InvalidOperationException("Project chưa có ActiveVersion.");
    }
}

/// <summary>Excel "Bảng dự toán gói thầu xây dựng": G_XD in full, the other costs allocated by k_XD.</summary>
public class ConstructionPackageReportService
{
    public void ExportConstructionPackage(EstimateProject project, string filePath, IEnumerable<MucSummaryRow>? rows = null)
    {
        SummarySheet.Check(project);
        var t = ReportTotals.From(project);
        // The allocation share is construction over the sum of the five cost totals. Equipment
        // enters only this denominator and gets no line of its own. Example: 800 construction, 100
        // equipment, 50 management, 30 consulting and 20 other give all = 1000 and k = 0.8, shown
        // as 80.00%. When all is at or below 1e-9, k is 0, which avoids a division by zero.
        double all = t.Construction + t.Equipment + t.ProjectMgmt + t.Consulting + t.Other;
        double k = all > 1e-9 ? t.Construction / all : 0;
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("Gói thầu xây dựng");
        int row = SummarySheet.Header(ws, "BẢNG DỰ TOÁN GÓI THẦU XÂY DỰNG", project.Name,
            $"Tỉ lệ phân bổ k_XD = {k:P2}. Theo Phụ lục {GeneralCostRegulationCatalog.CostMethodDocumentFor(project.GeneralCostRegulationCode)} - đơn vị: đồng",
            SummarySheet.SummaryHeaders);
        if (rows != null) SummarySheet.Rows(ws, ref row, rows);
        else
        {
            // Each share is multiplied by k and then passed through ReportMoney.R; with the
            // numbers above, management gives 50 × 0.8 = 40.
            double gQlda = ReportMoney.R(t.ProjectMgmt * k), gTv = ReportMoney.R(t.Consulting * k),
                   gK = ReportMoney.R(t.Other * k), gDp = ReportMoney.R(t.GxdctContingency * k);
            // The subtotal leaves out contingency. The grand-total line adds the allocated
            // contingency afterwards, matching the two formula texts.
            double sumI = t.Construction + gQlda + gTv + gK;
            SummarySheet.Row(ws, ref row, "1", "Chi phí xây dựng", "Lấy 100% G_XD công trình", t.Construction, "G_XD", true, null);
            SummarySheet.Row(ws, ref row, "2", "Chi phí quản lý dự án phân bổ", $"G_QLDA × k = {t.ProjectMgmt:N0} × {k:P2}", gQlda, "G_QLDA_pb", true, null);
            SummarySheet.Row(ws, ref row, "3", "Chi phí tư vấn ĐTXD phân bổ", $"G_TV × k = {t.Consulting:N0} × {k:P2}", gTv, "G_TV_pb", true, null);
            SummarySheet.Row(ws, ref row, "4", "Chi phí khác phân bổ", $"G_K × k = {t.Other:N0} × {k:P2}", gK, "G_K_pb", true, null);
            SummarySheet.Row(ws, ref row, "", "Cộng (chưa gồm dự phòng)", "G_XD + (G_QLDA + G_TV + G_K) × k", sumI, "ΣI", true, XLColor.LightYellow);
            SummarySheet.Row(ws, ref row, "5", "Chi phí dự phòng phân bổ", $"G_DP × k = {t.GxdctContingency:N0} × {k:P2}", gDp, "G_DP_pb", true, null);
            SummarySheet.Row(ws, ref row, "", "GIÁ DỰ TOÁN GÓI THẦU XÂY DỰNG", "G_XD + (G_QLDA + G_TV + G_K + G_DP) × k", sumI + gDp, "G_GTXD", true, XLColor.LightGreen);
        }
        SummarySheet.Widths(ws, 6, 42, 44, 18, 13);
        wb.SaveAs(filePath);
    }
}

/// <summary>Excel "Tổng hợp giá dự thầu" (TT 09/2024) from <see cref="BidCalc"/>.</summary>
public class BidSummaryReportService
{
    public void ExportBidSummary(EstimateProject project, string filePath, IEnumerable<MucSummaryRow>? rows = null)
    {
        SummarySheet.Check(project);
        // Compute supplies the coefficient for the subtitle even when caller rows replace the
        // computed lines.
        var r = BidCalc.Compute(project);
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("Tổng hợp dự thầu");
        int row = SummarySheet.Header(ws, "TỔNG HỢP GIÁ DỰ THẦU", project.Name,
            $"Hệ số dự thầu k = {r.Coefficient:N4}. Đơn vị: đồng", SummarySheet.SummaryHeaders);
        if (rows != null) SummarySheet.Rows(ws, ref row, rows);
        else
            foreach (var l in BidCalc.Lines(project, r))
                SummarySheet.Row(ws, ref row, l.Stt, l.Content, l.Formula, l.Value, l.Symbol, l.Kind != ConstructionLineKind.Item,
                    l.Kind == ConstructionLineKind.GrandTotal ? XLColor.LightGreen : l.Kind == ConstructionLineKind.Total ? XLColor.LightYellow : null);
        SummarySheet.Widths(ws, 6, 46, 40, 18, 10);
        wb.SaveAs(filePath);
    }
}

/// <summary>Excel "Bảng dự thầu chi tiết": each work item at its estimate and bid unit price (× k).</summary>
public class BidTableReportService
{
    public void ExportBidTable(EstimateProject project, string filePath, IEnumerable<BidTableRow>? rows = null)
    {
        SummarySheet.Check(project);
        double k = BidCalc.Coefficient(project);
        // Caller rows are enumerated once into a list; without them the rows come from the active
        // version's items at coefficient k.
        var list = rows?.ToList() ?? BuildRows(project, k);
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("Bảng dự thầu");
        int row = SummarySheet.Header(ws, "BẢNG DỰ THẦU CHI TIẾT", project.Name, $"Hệ số dự thầu k = {k:N4}. Đơn vị: đồng",
            new[] { "Mã hiệu", "Nội dung công việc", "Đơn vị", "Khối lượng", "ĐG dự toán", "ĐG dự thầu", "Thành tiền" });
        foreach (var r in list)
        {
            ws.Cell(row, 1).Value = r.Code;
            ws.Cell(row, 2).Value = r.Content;
            // Rows without unit columns, such as the grand total, leave columns 3–6 empty and fill
            // only code, content and amount.
            if (r.HasUnitColumns)
            {
                ws.Cell(row, 3).Value = r.Unit;
                ws.Cell(row, 4).Value = r.Quantity;
                ws.Cell(row, 5).Value = r.EstimateUnitPrice;
                ws.Cell(row, 6).Value = r.BidUnitPrice;
            }
            ws.Cell(row, 7).Value = r.BidAmount;
            // The number format covers columns 4–7 even where those cells were left empty.
            ws.Range(row, 4, row, 7).Style.NumberFormat.Format = "#,##0.###";
            if (r.IsGrandTotal) ws.Range(row, 1, row, 7).Style.Font.Bold = true;
            ws.Range(row, 1, row, 7).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            row++;
        }
        SummarySheet.Widths(ws, 12, 50, 8, 12, 16, 16, 18);
        wb.SaveAs(filePath);
    }

    private static List<BidTableRow> BuildRows(EstimateProject p, double k)
    {
        var list = p.ActiveVersion!.Items.Select(it => new BidTableRow
        {
            Code = it.NormCode, Content = it.Name, Unit = it.Unit, Quantity = it.Quantity, RowKind = BidRowKind.Work,
            EstimateUnitPrice = BidCalc.EstimateUnitPrice(it), BidUnitPrice = BidCalc.BidUnitPrice(it, k), BidAmount = BidCalc.BidAmount(it, k)
        }).ToList();
        // The total row is appended after every work row and sums their BidAmount, so it is always
        // the last row of the sheet.
        list.Add(new BidTableRow { Content = "TỔNG CỘNG (T)", BidAmount = list.Sum(r => r.BidAmount), RowKind = BidRowKind.GrandTotal });
        return list;
    }
}
