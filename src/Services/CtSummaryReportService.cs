/*
 * Builds a one-sheet Excel summary of a project's construction cost estimate with ClosedXML and
 * saves it to the given path. Both public overloads end in the same method. It writes a three-line
 * title block and a five-column header, then fills the body from a caller-supplied row list or
 * derives it from ReportTotals. Every body row goes through WriteRow, which advances one shared
 * row cursor, so rows appear in the order they are produced; column widths are set and the file is
 * saved last.
 */
using ClosedXML.Excel;
using GalvoFen.Models;

namespace GalvoFen.Services;

/// <summary>
/// Ghi file Excel "Bảng tổng hợp dự toán xây dựng công trình".
/// Hai chế độ:
///  * Mặc định (rows == null): tự dựng lại các dòng từ ReportTotals.
///  * Có rows: in đúng bảng preview được đưa sang
///    (gồm thuế GTGT, nhà tạm LT và dự phòng trượt giá).
/// </summary>
public class CtSummaryReportService
{
    public void ExportCtEstimateSummary(EstimateProject project, string filePath)
        => ExportCtEstimateSummary(project, filePath, null);

    public void ExportCtEstimateSummary(EstimateProject project, string filePath,
        IEnumerable<MucSummaryRow>? rows)
    {
        // Both checks run before any workbook is created, so a null project or a project without
        // an active version produces no file.
        if (project == null) throw new ArgumentNullException(nameof(project));
        if (project.ActiveVersion == null)
            throw new InvalidOperationException("Project chưa có ActiveVersion.");

        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("TH dự toán công trình");

        // This is a one-based sheet row cursor: rows 1 to 3 hold the title, name and note, and row
        // += 2 skips row 4, so the header lands on row 5 and the body starts on row 6.
        int row = 1;

        ws.Cell(row, 1).Value = "BẢNG TỔNG HỢP DỰ TOÁN XÂY DỰNG CÔNG TRÌNH";
        ws.Range(row, 1, row, 5).Merge();
        ws.Cell(row, 1).Style.Font.Bold = true;
        ws.Cell(row, 1).Style.Font.FontSize = 14;
        ws.Cell(row, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        row++;

        ws.Cell(row, 1).Value = $"Công trình: {project.Name}";
        ws.Range(row, 1, row, 5).Merge();
        ws.Cell(row, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        row++;

        ws.Cell(row, 1).Value = $"Theo Phụ lục {GeneralCostRegulationCatalog.CostMethodDocumentFor(project?.GeneralCostRegulationCode)} - đơn vị: đồng";
        ws.Range(row, 1, row, 5).Merge();
        ws.Cell(row, 1).Style.Font.Italic = true;
        ws.Cell(row, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        row += 2;

        string[] headers = { "STT", "Nội dung chi phí", "Cách tính", "Giá trị (đồng)", "Ký hiệu" };
        for (int i = 0; i < headers.Length; i++)
            ws.Cell(row, i + 1).Value = headers[i];

        var headerRange = ws.Range(row, 1, row, 5);
        headerRange.Style.Font.Bold = true;
        headerRange.Style.Fill.BackgroundColor = XLColor.LightGray;
        headerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        headerRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        headerRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        row++;

        // Any non-null sequence, even an empty one, replaces the derived rows; an empty sequence
        // leaves a table with only its header.
        if (rows != null)
        {
            foreach (var rq in rows)
            {
                // Every style other than Detail is bold; Section, Total and GrandTotal also get
                // steel-blue, yellow and green fill, and any other style gets none.
                bool bold = rq.RowStyle != SummaryRowStyle.Detail;
                XLColor? bg = rq.RowStyle switch
                {
                    SummaryRowStyle.Section => XLColor.LightSteelBlue,
                    SummaryRowStyle.Total => XLColor.LightYellow,
                    SummaryRowStyle.GrandTotal => XLColor.LightGreen,
                    _ => null
                };
                // When HasValue is false, null is passed, which leaves the value cell blank
                // instead of printing the stored number.
                WriteRow(ws, ref row, rq.Stt, rq.Content, rq.Formula, rq.HasValue ? rq.Value : null, rq.Symbol, bold, bg);
            }
        }
        else
        {
            // The lambda captures the local row, so each ref increment inside WriteRow moves the
            // same cursor this method uses.
            BuildCtRowsFromProject(project, (stt, content, formula, value, symbol, bold, bg) =>
                WriteRow(ws, ref row, stt, content, formula, value, symbol, bold, bg));
        }

        ws.Column(1).Width = 6;
        ws.Column(2).Width = 42;
        ws.Column(3).Width = 40;
        ws.Column(4).Width = 18;
        ws.Column(5).Width = 12;

        // The using declaration disposes the workbook when the method returns, including when
        // SaveAs throws.
        wb.SaveAs(filePath);
    }

    /// <summary>
    /// Emits the default rows in a fixed order through the callback w, taking every amount from
    /// ReportTotals.From(p) without further arithmetic. The formula column holds display text, not
    /// Excel formulas.
    /// </summary>
    private static void BuildCtRowsFromProject(
        EstimateProject p,
        Action<string, string, string, double?, string, bool, XLColor?> w)
    {
        var r = ReportTotals.From(p);

        w("1", "Chi phí xây dựng", "Theo bảng TH dự toán hạng mục", r.Construction, "G_XD", true, null);
        // TempWorksSeparate chooses the construction breakdown. In the separate layout, G excludes
        // LT and the LT text reads G × rate × (1 + VAT), e.g. about "G × 1.00% × (1 + 10%)" for
        // rates 0.01 and 0.1. Otherwise LT is listed inside G, based on T.
        if (r.TempWorksSeparate)
        {
            // Hệ CP mới: L là dòng riêng ngoài G, không gộp vào G.
            w("", "- Chi phí xây dựng trước thuế", "T + C + TT + TL",
                r.ConstructionBeforeVat, "G", false, null);
            w("", "- Thuế GTGT xây dựng", $"G × {p.VatRate:P0}",
                r.ConstructionVat, "GTGT", false, null);
            w("", "- Chi phí nhà tạm để ở và điều hành thi công",
                $"G × {p.TempWorksRate:P2} × (1 + {p.VatRate:P0})",
                r.TempWorks, "LT", false, null);
        }
        else
        {
            w("", "- Chi phí xây dựng trước thuế", "T + C + LT + TT + TL",
                r.ConstructionBeforeVat, "G", false, null);
            w("", "- Thuế GTGT xây dựng", $"G × {p.VatRate:P0}",
                r.ConstructionVat, "GTGT", false, null);
            w("", "  (trong G: nhà tạm tại hiện trường)", $"T × {p.TempWorksRate:P2}",
                r.TempWorks, "LT", false, null);
        }

        w("2", "Chi phí thiết bị", "Theo bảng dự toán gói thầu thiết bị",
            r.Equipment, "G_TB", true, null);

        // ProjectMgmtHasVat picks the formula text and decides whether the two sub-rows follow;
        // without it only the total row is written.
        w("3", "Chi phí quản lý dự án",
            r.ProjectMgmtHasVat ? "Theo định mức tỉ lệ %, cộng thuế GTGT (thuê tư vấn QLDA)" : "Theo định mức tỉ lệ % (TT 12/2021)",
            r.ProjectMgmt, "G_QLDA", true, null);
        if (r.ProjectMgmtHasVat)
        {
            w("", "- Trước thuế", "N_QLDA × k × (G_XD + G_TB) trước thuế", r.ProjectMgmtBeforeVat, "", false, null);
            w("", "- Thuế GTGT", $"× {p.ProjectMgmtVatRate:P0}", r.ProjectMgmtVat, "", false, null);
        }

        w("4", "Chi phí tư vấn đầu tư xây dựng",
            "Σ các đầu mục tư vấn (đã gồm thuế GTGT)",
            r.Consulting, "G_TV", true, null);
        w("", "- Trước thuế", "Σ các đầu mục trước thuế", r.ConsultingBeforeVat, "", false, null);
        w("", "- Thuế GTGT", "Σ thuế GTGT từng đầu mục", r.ConsultingVat, "", false, null);

        w("5", "Chi phí khác", "Σ các khoản chi phí khác", r.Other, "G_K", true, null);

        double beforeDp = r.EstimateBeforeContingency;
        w("", "Cộng (chưa gồm dự phòng)",
            "G_XD + G_TB + G_QLDA + G_TV + G_K", beforeDp, "ΣI", true, XLColor.LightYellow);

        w("6", "Chi phí dự phòng",
            "G_DP1 + G_DP2",
            r.GxdctContingency, "G_DP", true, null);
        // The base symbols from ReportTotals are inserted verbatim, and P1 keeps one decimal, so a
        // rate of 0.05 prints as about 5.0%.
        w("", "- Dự phòng khối lượng phát sinh",
            $"({r.GxdctContingencyBaseSymbols}) × {r.QuantityContingencyRate:P1}",
            r.GxdctQuantityContingency, "G_DP1", false, null);
        w("", "- Dự phòng trượt giá", "Theo bảng dự phòng trượt giá (Σ theo năm)",
            r.PriceContingency, "G_DP2", false, null);

        w("", "CHI PHÍ DỰ TOÁN XÂY DỰNG CÔNG TRÌNH",
            "G_XD + G_TB + G_QLDA + G_TV + G_K + G_DP",
            r.ConstructionEstimate, "Gxdct", true, XLColor.LightGreen);
    }

    /// <summary>
    /// Writes one row at the cursor and advances it by one. The text cells are written even when
    /// empty. The value cell gets the "#,##0" whole-number format only when a value exists, but it
    /// is right-aligned either way. Bold applies to the whole sheet row, fill only to columns A to
    /// E, and every row gets a thin outside border.
    /// </summary>
    private static void WriteRow(
        IXLWorksheet ws, ref int row,
        string stt, string content, string formula, double? value, string symbol,
        bool bold, XLColor? bg)
    {
        ws.Cell(row, 1).Value = stt;
        ws.Cell(row, 2).Value = content;
        ws.Cell(row, 3).Value = formula;
        if (value.HasValue)
        {
            ws.Cell(row, 4).Value = value.Value;
            ws.Cell(row, 4).Style.NumberFormat.Format = "#,##0";
        }
        ws.Cell(row, 5).Value = symbol;

        ws.Cell(row, 4).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
        ws.Cell(row, 3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        ws.Cell(row, 5).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

        if (bold) ws.Row(row).Style.Font.Bold = true;
        if (bg != null)
            ws.Range(row, 1, row, 5).Style.Fill.BackgroundColor = bg;
        ws.Range(row, 1, row, 5).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        row++;
    }
}
