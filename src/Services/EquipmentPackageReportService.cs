/*
 * Builds a one-sheet Excel estimate for the equipment package and saves it to the given path. One
 * method serves both overloads: it writes a title block, computes the allocation share k from
 * ReportTotals for the note line and writes the header. It then fills rows from a caller-supplied
 * list or through BuildRowsFromProject, which takes equipment cost in full and scales the other
 * cost groups and contingency by k. All rows pass through WriteRow, which advances one shared row
 * cursor.
 */
using ClosedXML.Excel;
using GalvoFen.Models;

namespace GalvoFen.Services;

/// <summary>
/// Ghi file Excel "Bảng dự toán gói thầu thiết bị".
/// Hai chế độ:
///  * Mặc định (rows == null): tự dựng lại từ ReportTotals.
///  * Có rows: in đúng bảng được đưa sang.
/// </summary>
public class EquipmentPackageReportService
{
    public void ExportEquipmentPackage(EstimateProject project, string filePath)
        => ExportEquipmentPackage(project, filePath, null);

    public void ExportEquipmentPackage(EstimateProject project, string filePath,
        IEnumerable<MucSummaryRow>? rows)
    {
        if (project == null) throw new ArgumentNullException(nameof(project));
        if (project.ActiveVersion == null)
            throw new InvalidOperationException("Project chưa có ActiveVersion.");

        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("Gói thầu thiết bị");

        int row = 1;

        ws.Cell(row, 1).Value = "BẢNG DỰ TOÁN GÓI THẦU THIẾT BỊ";
        ws.Range(row, 1, row, 5).Merge();
        ws.Cell(row, 1).Style.Font.Bold = true;
        ws.Cell(row, 1).Style.Font.FontSize = 14;
        ws.Cell(row, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        row++;

        ws.Cell(row, 1).Value = $"Công trình: {project.Name}";
        ws.Range(row, 1, row, 5).Merge();
        ws.Cell(row, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        row++;

        // k is equipment cost over the sum of five cost groups, contingency excluded. Example:
        // Construction 800, Equipment 100, ProjectMgmt 20, Consulting 50 and Other 30 give a
        // totalAll of 1000 and k = 0.1, shown as about 10.00%. A total of 1e-9 or less, zero
        // included, gives k = 0 instead of dividing.
        var totals = ReportTotals.From(project);
        double totalAll = totals.Construction + totals.Equipment + totals.ProjectMgmt
                         + totals.Consulting + totals.Other;
        double kShow = totalAll > 1e-9 ? totals.Equipment / totalAll : 0;
        ws.Cell(row, 1).Value =
            $"Tỉ lệ phân bổ k_TB = {kShow:P2}. " +
            $"Theo Phụ lục {GeneralCostRegulationCatalog.CostMethodDocumentFor(project?.GeneralCostRegulationCode)} - đơn vị: đồng";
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

        // Any non-null sequence, even an empty one, replaces the derived rows; in that mode k
        // appears only in the note line.
        if (rows != null)
        {
            foreach (var rq in rows)
            {
                bool bold = rq.RowStyle != SummaryRowStyle.Detail;
                XLColor? bg = rq.RowStyle switch
                {
                    SummaryRowStyle.Section => XLColor.LightSteelBlue,
                    SummaryRowStyle.Total => XLColor.LightYellow,
                    SummaryRowStyle.GrandTotal => XLColor.LightGreen,
                    _ => null
                };
                WriteRow(ws, ref row, rq.Stt, rq.Content, rq.Formula, rq.HasValue ? rq.Value : null, rq.Symbol, bold, bg);
            }
        }
        else
        {
            // Passing kShow makes the derived rows use the same share printed in the note. The
            // lambda captures row, so WriteRow's ref increments move this method's cursor.
            BuildRowsFromProject(project, kShow,
                (stt, content, formula, value, symbol, bold, bg) =>
                    WriteRow(ws, ref row, stt, content, formula, value, symbol, bold, bg));
        }

        ws.Column(1).Width = 6;
        ws.Column(2).Width = 42;
        ws.Column(3).Width = 44;
        ws.Column(4).Width = 18;
        ws.Column(5).Width = 13;

        wb.SaveAs(filePath);
    }

    /// <summary>
    /// Calls ReportTotals.From(p) again for the amounts, while k comes from the caller. The first
    /// row has no value, so its value cell stays blank, and k is written as text in the symbol
    /// column.
    /// </summary>
    private static void BuildRowsFromProject(
        EstimateProject p,
        double k,
        Action<string, string, string, double?, string, bool, XLColor?> w)
    {
        var r = ReportTotals.From(p);

        // G_TB đưa vào gói thầu 100%, các khoản còn lại phân bổ theo tỉ lệ k.

        w("", "Tỉ lệ phân bổ (G_TB / Σ chắc chắn)", "G_TB / (G_XD + G_TB + G_QLDA + G_TV + G_K)", null,
            $"{k:P2}", true, XLColor.LightSteelBlue);

        double gtb = r.Equipment;
        w("1", "Chi phí thiết bị", "Lấy 100% G_TB công trình",
            gtb, "G_TB", true, null);

        // Each allocated amount is its total times k, passed through ReportMoney.R, while
        // equipment cost is used unchanged. With the example above, k = 0.1 and ProjectMgmt 20
        // give ReportMoney.R(2.0).
        double gQlda = ReportMoney.R(r.ProjectMgmt * k);
        double gTv = ReportMoney.R(r.Consulting * k);
        double gK = ReportMoney.R(r.Other * k);
        double gDp = ReportMoney.R(r.GxdctContingency * k);
        // Sums the values after ReportMoney.R, so the subtotal equals the sum of the rows as
        // written rather than (G_QLDA + G_TV + G_K) × k taken in one step.
        double sumI = gtb + gQlda + gTv + gK;

        w("2", "Chi phí quản lý dự án phân bổ", $"G_QLDA × k = {r.ProjectMgmt:N0} × {k:P2}",
            gQlda, "G_QLDA_pb", true, null);
        w("3", "Chi phí tư vấn ĐTXD phân bổ", $"G_TV × k = {r.Consulting:N0} × {k:P2}",
            gTv, "G_TV_pb", true, null);
        w("4", "Chi phí khác phân bổ", $"G_K × k = {r.Other:N0} × {k:P2}",
            gK, "G_K_pb", true, null);
        w("", "Cộng (chưa gồm dự phòng)", "G_TB + (G_QLDA + G_TV + G_K) × k", sumI, "ΣI",
            true, XLColor.LightYellow);

        w("5", "Chi phí dự phòng phân bổ", $"G_DP × k = {r.GxdctContingency:N0} × {k:P2}",
            gDp, "G_DP_pb", true, null);

        // The package total is the subtotal plus the allocated contingency, that is, equipment
        // cost plus the four allocated amounts.
        double totalGtb = sumI + gDp;

        w("", "GIÁ DỰ TOÁN GÓI THẦU THIẾT BỊ", "G_TB + (G_QLDA + G_TV + G_K + G_DP) × k",
            totalGtb, "G_GTTB", true, XLColor.LightGreen);
    }

    /// <summary>
    /// Writes five cells at the cursor and sets the "#,##0" format only when a value exists. It
    /// bolds the whole sheet row, fills and borders columns A to E, and advances the cursor by one.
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
