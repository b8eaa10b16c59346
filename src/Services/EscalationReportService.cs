/*
 * Lays out the price-escalation contingency on a single ClosedXML worksheet and saves it to
 * filePath. The sheet has a merged title, the project name and a formula caption, then a
 * six-column header. One bordered row follows for each entry of project.YearlyEscalations, in list
 * order, then a green totals row and a line quoting project.PriceContingency for comparison. The
 * running row counter is the only state between blocks: each block moves it on before the next one
 * writes. The V_t and ΔG_t totals are summed in the same loop that writes the year rows, so they
 * match the printed cells.
 */
using System;
using System.Windows;
using ClosedXML.Excel;
using GalvoFen.Models;

namespace GalvoFen.Services;

/// <summary>
/// G_DP2: Dự phòng trượt giá (Bảng tính dự phòng trượt giá).
/// </summary>
public class EscalationReportService
{
    /// <summary>
    /// Xuất bảng tính G_DP2 ra Excel với bảng kê năm + tổng.
    /// Mỗi hàng = 1 năm dự tính; format VND #,##0; 2 cột tổng (V_t + ΔG_t) và 1 dòng đối chiếu G_DP2 cuối.
    /// </summary>
    /// <param name="project">Project có YearlyEscalations sinh từ calc.AggregateYearlyEscalations().</param>
    /// <param name="filePath">Đường dẫn file .xlsx cần ghi.</param>
    public void ExportEscalation(EstimateProject project, string filePath)
    {
        // A null project throws here, before a workbook exists, so no file is written.
        if (project == null) throw new ArgumentNullException(nameof(project));

        // The using declaration disposes the workbook when the method exits, whether SaveAs
        // succeeds or throws.
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("Dự phòng trượt giá");

        // Rows and columns are 1-based, like ClosedXML cell addresses.
        int row = 1;
        // Tiêu đề
        ws.Cell(row, 1).Value = "BẢNG DỰ PHÒNG TRƯỢT GIÁ (G_DP2)";
        // The merge spans the same six columns as the table header, so the title stays centred
        // over the table.
        ws.Range(row, 1, row, 6).Merge();
        ws.Cell(row, 1).Style.Font.Bold = true;
        ws.Cell(row, 1).Style.Font.FontSize = 14;
        ws.Cell(row, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        row++;

        // Metadata
        ws.Cell(row, 1).Value = $"Công trình: {project.Name}";
        ws.Range(row, 1, row, 6).Merge();
        ws.Cell(row, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        row++;

        ws.Cell(row, 1).Value = $"Công thức: ΔG_t = V_t × I_XDCT,t (theo Phụ lục {GeneralCostRegulationCatalog.CostMethodDocumentFor(project?.GeneralCostRegulationCode)}, đơn vị: đồng)";
        ws.Range(row, 1, row, 6).Merge();
        ws.Cell(row, 1).Style.Font.Italic = true;
        ws.Cell(row, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        // Skipping two rows leaves a blank row: title on row 1, project name on 2, formula on 3,
        // and the header lands on row 5.
        row += 2; // skip 1 dòng cho gọn

        // Header bảng
        string[] headers = new[]
        {
            "Năm",
            "Vốn giải ngân V_t",
            "Tỉ lệ trượt giá I_t",
            "ΔG_t (đồng)",
            "Nguồn",
            "Dự báo?"
        };

        // c indexes the zero-based headers array, while cell columns are 1-based, hence c + 1.
        for (int c = 0; c < headers.Length; c++)
        {
            ws.Cell(row, c + 1).Value = headers[c];
        }
        // The range is fixed at six columns. A new header also needs the title merges, the row
        // borders and the column widths widened.
        var headerRange = ws.Range(row, 1, row, 6);
        headerRange.Style.Font.Bold = true;
        headerRange.Style.Fill.BackgroundColor = XLColor.LightGray;
        headerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        headerRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        headerRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        row++;

        // Data rows (mỗi year 1 hàng)
        double totalVt = 0;
        double totalEsc = 0;

        // With no yearly entries, the totals row follows the header directly and shows 0 in both
        // sums.
        foreach (var ye in project.YearlyEscalations)
        {
            ws.Cell(row, 1).Value = ye.Year;
            ws.Cell(row, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

            ws.Cell(row, 2).Value = ye.CapitalDisbursement;
            ws.Cell(row, 2).Style.NumberFormat.Format = "#,##0";
            ws.Cell(row, 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

            // The "0.00%" format multiplies the stored value by 100 for display, so a rate stored
            // as 0.035 shows as 3.50%.
            ws.Cell(row, 3).Value = ye.EscalationRate;
            ws.Cell(row, 3).Style.NumberFormat.Format = "0.00%";
            ws.Cell(row, 3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

            ws.Cell(row, 4).Value = ye.EscalationAmount;
            ws.Cell(row, 4).Style.NumberFormat.Format = "#,##0";
            ws.Cell(row, 4).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            ws.Cell(row, 4).Style.Font.Bold = true;

            ws.Cell(row, 5).Value = ye.Source;
            // The flag is written as text ("Có"/"Không"), not as a boolean cell.
            ws.Cell(row, 6).Value = ye.IsForecasted ? "Có" : "Không";
            ws.Cell(row, 6).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

            ws.Range(row, 1, row, 6).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;

            // For example, years disbursing 1,000,000 and 2,000,000 give totalVt = 3,000,000.
            totalVt += ye.CapitalDisbursement;
            totalEsc += ye.EscalationAmount;

            row++;
        }

        // Tổng
        ws.Cell(row, 1).Value = "TỔNG";
        ws.Range(row, 1, row, 1).Merge();
        ws.Cell(row, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

        // Only columns 2 and 4 get totals. Rate, source and forecast cells stay empty on this row.
        ws.Cell(row, 2).Value = totalVt;
        ws.Cell(row, 2).Style.NumberFormat.Format = "#,##0";
        ws.Cell(row, 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

        ws.Cell(row, 4).Value = totalEsc;
        ws.Cell(row, 4).Style.NumberFormat.Format = "#,##0";
        ws.Cell(row, 4).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

        ws.Range(row, 1, row, 6).Style.Font.Bold = true;
        ws.Range(row, 1, row, 6).Style.Fill.BackgroundColor = XLColor.LightGreen;
        ws.Range(row, 1, row, 6).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        // Leaves one blank row before the reconciliation line.
        row += 2;

        // Đối chiếu với G_DP2 do calculator trả ra
        ws.Cell(row, 1).Value = $"Đối chiếu: G_DP2 (project.PriceContingency) = {project.PriceContingency:N0} đồng";
        ws.Range(row, 1, row, 6).Merge();
        ws.Cell(row, 1).Style.Font.Italic = true;
        ws.Cell(row, 1).Style.Font.FontColor = XLColor.DarkGray;

        // Độ rộng cột
        ws.Column(1).Width = 8;
        ws.Column(2).Width = 22;
        ws.Column(3).Width = 18;
        ws.Column(4).Width = 22;
        ws.Column(5).Width = 24;
        ws.Column(6).Width = 10;

        // Any error while writing the file propagates to the caller.
        wb.SaveAs(filePath);
    }
}
