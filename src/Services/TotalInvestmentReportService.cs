/*
 * Writes the total-investment table (the V breakdown) to a one-sheet Excel workbook with
 * ClosedXML. Both public overloads build the same title block and five-column header, then fill
 * the body in one of two ways. If the caller passes rows, each row is written as given and its
 * style is mapped to bold and a fill colour. If rows is null, the values come from ReportTotals
 * and fixed labels. Every body row goes through WriteRow, which advances a shared row cursor.
 */
using System;
using System.Collections.Generic;
using ClosedXML.Excel;
using GalvoFen.Models;

namespace GalvoFen.Services;

/// <summary>
/// BM-03-TMĐT — Bảng Tổng mức đầu tư, theo đúng cấu trúc mẫu Excel:
///   V = G_BT + G_XD + G_TB + G_QLDA + G_TV + G_K + G_DP
///   Trong đó:
///     G_BT  Chi phí bồi thường, hỗ trợ và tái định cư
///     G_XD  Chi phí xây dựng
///     G_TB  Chi phí thiết bị
///     G_QLDA Chi phí quản lý dự án
///     G_TV  Chi phí tư vấn đầu tư xây dựng
///     G_K   Chi phí khác
///     G_DP  Chi phí dự phòng = G_DP1 + G_DP2
/// </summary>
public class TotalInvestmentReportService
{
    /// <summary>
    /// Truyền rows trực tiếp → export đúng bảng hiển thị.
    /// Truyền null → tự tổng hợp lại từ project (fallback).
    /// </summary>
    public void ExportTotalInvestment(EstimateProject project, string filePath)
        => ExportTotalInvestment(project, filePath, rows: null);

    /// <summary>
    /// The project and its ActiveVersion are checked even when rows are passed, so a project
    /// without an active version cannot be exported by either path.
    /// </summary>
    public void ExportTotalInvestment(
        EstimateProject project, string filePath,
        IEnumerable<MucSummaryRow>? rows)
    {
        if (project == null) throw new ArgumentNullException(nameof(project));
        if (project.ActiveVersion == null) throw new InvalidOperationException("Project chưa có ActiveVersion.");

        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("Tổng mức đầu tư");

        // One-based row cursor. Three title lines are merged across columns 1–5, and the later row
        // += 2 leaves row 4 blank, so the header always lands on row 5.
        int row = 1;
        ws.Cell(row, 1).Value = "BẢNG TỔNG MỨC ĐẦU TƯ (V)";
        ws.Range(row, 1, row, 5).Merge();
        ws.Cell(row, 1).Style.Font.Bold = true;
        ws.Cell(row, 1).Style.Font.FontSize = 14;
        ws.Cell(row, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        row++;
        ws.Cell(row, 1).Value = $"Công trình: {project.Name}";
        ws.Range(row, 1, row, 5).Merge();
        ws.Cell(row, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        row++;
        // The appendix reference in the subtitle comes from the project's regulation code through
        // GeneralCostRegulationCatalog.
        ws.Cell(row, 1).Value = "V = G_BT + G_XD + G_TB + G_QLDA + G_TV + G_K + G_DP  " +
            $"- Theo Phụ lục {GeneralCostRegulationCatalog.CostMethodDocumentFor(project?.GeneralCostRegulationCode)} - đơn vị: đồng";
        ws.Range(row, 1, row, 5).Merge();
        ws.Cell(row, 1).Style.Font.Italic = true;
        ws.Cell(row, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        row += 2;

        string[] header = { "STT", "Nội dung chi phí", "Cách tính", "Giá trị (đồng)", "Cơ cấu (%)" };
        for (int i = 0; i < header.Length; i++)
            ws.Cell(row, i + 1).Value = header[i];

        var headerRange = ws.Range(row, 1, row, 5);
        headerRange.Style.Font.Bold = true;
        headerRange.Style.Fill.BackgroundColor = XLColor.LightGray;
        headerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        headerRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        headerRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        row++;

        // The caller's rows are written in the order given. No totals are recomputed here, so the
        // sheet matches the on-screen table exactly.
        if (rows != null)
        {
            foreach (var r in rows)
            {
                // Every style except Detail is bold. Section, Total and GrandTotal each get their
                // own fill, and any other style gets no fill.
                bool bold    = r.RowStyle != SummaryRowStyle.Detail;
                var  bgColor = r.RowStyle == SummaryRowStyle.Section    ? XLColor.LightSteelBlue
                             : r.RowStyle == SummaryRowStyle.Total      ? XLColor.LightYellow
                             : r.RowStyle == SummaryRowStyle.GrandTotal ? XLColor.LightGreen
                             : (XLColor?)null;

                // When HasValue is false, both the value cell and the last column stay blank.
                // Otherwise the last column holds the row's Symbol, not a computed percentage.
                WriteRow(ws, ref row, r.Stt, r.Content, r.Formula,
                         r.HasValue ? r.Value : (double?)null,
                         r.HasValue ? r.Symbol : "", bold, bgColor);
            }
        }
        else
        {
            // The lambda captures the local row, so each ref row inside it moves the same cursor,
            // and the fallback rows follow the header without gaps.
            BuildRowsFromProject(project, (s, c, f, v, p, b, bg) =>
                WriteRow(ws, ref row, s, c, f, v, p, b, bg));
        }

        // Widths are set after all writing, so they apply to the header and body alike.
        ws.Column(1).Width = 6;
        ws.Column(2).Width = 44;
        ws.Column(3).Width = 38;
        ws.Column(4).Width = 18;
        ws.Column(5).Width = 12;

        // The workbook is disposed by the using declaration once SaveAs returns or throws.
        wb.SaveAs(filePath);
    }

    /// <summary>
    /// Alignment is set on columns 3–5 even when they are empty. Bold applies to the whole
    /// worksheet row, while fill and border cover only columns 1–5. Each call ends by moving the
    /// cursor down one row.
    /// </summary>
    private static void WriteRow(
        IXLWorksheet ws, ref int row,
        string stt, string content, string formula,
        double? value, string percent, bool bold, XLColor? bg)
    {
        ws.Cell(row, 1).Value = stt;
        ws.Cell(row, 2).Value = content;
        ws.Cell(row, 3).Value = formula;
        // A null value leaves column 4 empty, which separates rows with no amount from rows whose
        // amount is 0.
        if (value.HasValue)
        {
            ws.Cell(row, 4).Value = value.Value;
            ws.Cell(row, 4).Style.NumberFormat.Format = "#,##0";
        }
        ws.Cell(row, 5).Value = percent;
        ws.Cell(row, 4).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
        ws.Cell(row, 3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        ws.Cell(row, 5).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
        if (bold)
            ws.Row(row).Style.Font.Bold = true;
        if (bg != null)
            ws.Range(row, 1, row, 5).Style.Fill.BackgroundColor = bg;
        ws.Range(row, 1, row, 5).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        row++;
    }

    // ─────────────────────────────────────────────────────────────
    // Fallback: tính từ project khi không có rows (giữ logic cũ)
    // ─────────────────────────────────────────────────────────────
    private static void BuildRowsFromProject(
        EstimateProject p,
        Action<string, string, string, double?, string, bool, XLColor?> W)
    {
        // All amounts and the flags used below come from ReportTotals. V is the denominator for
        // every share.
        var t = ReportTotals.From(p);
        double V = t.TotalInvestment;

        // Gives each amount's share of V. For example, x = 25,000,000 and V = 100,000,000 gives
        // 25.00% (the separator depends on the current culture). If V is zero or negative, the
        // column shows "-" instead of dividing.
        string Pct(double x) => V > 1e-9 ? $"{x / V:P2}" : "-";

        W("1", "Chi phí bồi thường, hỗ trợ và tái định cư",
            "Theo phương án GPMB", t.Compensation, Pct(t.Compensation), true, null);
        W("2", "Chi phí xây dựng",
            "Theo TH dự toán hạng mục (đã gồm thuế + nhà tạm)", t.Construction, Pct(t.Construction), true, null);
        W("3", "Chi phí thiết bị",
            "Theo dự toán gói thầu thiết bị", t.Equipment, Pct(t.Equipment), true, null);
        W("4", "Chi phí quản lý dự án",
            t.ProjectMgmtHasVat
                ? "Theo định mức tỉ lệ %, cộng thuế GTGT (thuê tư vấn QLDA)"
                : "Theo định mức tỉ lệ % (TT 12/2021)",
            t.ProjectMgmt, Pct(t.ProjectMgmt), true, null);
        // The before-VAT and VAT sub-rows for project management appear only when
        // ProjectMgmtHasVat is set. Consulting always shows both sub-rows.
        if (t.ProjectMgmtHasVat)
        {
            W("", "- Trước thuế", "N_QLDA × k × (G_XD + G_TB) trước thuế",
                t.ProjectMgmtBeforeVat, Pct(t.ProjectMgmtBeforeVat), false, null);
            W("", "- Thuế GTGT", $"× {p.ProjectMgmtVatRate:P0}",
                t.ProjectMgmtVat, Pct(t.ProjectMgmtVat), false, null);
        }
        W("5", "Chi phí tư vấn đầu tư xây dựng",
            "Σ các đầu mục tư vấn (đã gồm thuế GTGT)", t.Consulting, Pct(t.Consulting), true, null);
        W("", "- Trước thuế", "Σ các đầu mục trước thuế",
            t.ConsultingBeforeVat, Pct(t.ConsultingBeforeVat), false, null);
        W("", "- Thuế GTGT", "Σ thuế GTGT từng đầu mục",
            t.ConsultingVat, Pct(t.ConsultingVat), false, null);
        W("6", "Chi phí khác", "Σ các khoản chi phí khác", t.Other, Pct(t.Other), true, null);

        // The pre-contingency subtotal takes its value from InvestmentBeforeContingency rather
        // than adding up the rows above.
        double pre = t.InvestmentBeforeContingency;
        W("", "Cộng (chưa gồm dự phòng)", "G_BT + G_XD + G_TB + G_QLDA + G_TV + G_K",
            pre, Pct(pre), true, XLColor.LightYellow);

        W("7", "Chi phí dự phòng", "G_DP1 + G_DP2", t.Contingency, Pct(t.Contingency), true, null);
        W("", "- Dự phòng khối lượng phát sinh", $"({t.ContingencyBaseSymbols}) × {t.QuantityContingencyRate:P1}",
            t.QuantityContingency, Pct(t.QuantityContingency), false, null);
        W("", "- Dự phòng trượt giá", "Σ theo năm",
            t.PriceContingency, Pct(t.PriceContingency), false, null);

        // The grand-total share is the fixed text "100,00%", so it shows even when V is zero.
        W("", "TỔNG MỨC ĐẦU TƯ", "G_BT + G_XD + G_TB + G_QLDA + G_TV + G_K + G_DP",
            V, "100,00%", true, XLColor.LightGreen);
    }
}
