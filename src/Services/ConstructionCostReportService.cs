/*
 * Writes a project's already computed construction-cost figures into a single-sheet Excel workbook
 * with ClosedXML; no amounts are calculated here. ExportConstructionCost lays out a title,
 * headers, the cost sections and a note from top to bottom, and each cost line goes through the
 * local AddRow, which shares the running row counter with the outer method. Two project settings
 * shape the sheet: the Compensation direct-cost method fills the price-difference column, and
 * IsTempWorksSeparate moves temporary works out of indirect costs into a section after tax.
 */
using System;
using ClosedXML.Excel;
using GalvoFen.Models;
using QuestPDF.Fluent;

namespace GalvoFen.Services;

/// <summary>
/// Xuất Bảng tổng hợp chi phí xây dựng (G_XD) ra Excel.
/// Cấu trúc theo TT 36/2026 Phụ lục III Bảng 3.8 (đính chính bởi QĐ 1538/QĐ-BXD)
/// và TT 11/2021 (sửa đổi TT 60/2025).
/// </summary>
public class ConstructionCostReportService
{
    public void ExportConstructionCost(EstimateProject project, string filePath)
    {
        // Both checks run before any workbook is created, so no file is written for a project
        // without an ActiveVersion.
        if (project == null) throw new ArgumentNullException(nameof(project));
        if (project.ActiveVersion == null) throw new InvalidOperationException("Project chưa có ActiveVersion.");

        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("Chi phi xay dung");

        // row is the next free line; AddRow and each block advance it, so the sections must be
        // emitted in sheet order.
        int row = 1;
        bool compensation = project.DirectCostMethod == DirectCostMethod.Compensation;
        // The five columns match the five header titles. Every merge, border and fill spans
        // columns 1 to lastCol, so adding a column means changing both.
        int lastCol = 5;

        // ---- Title ----
        ws.Cell(row, 1).Value = "BẢNG TỔNG HỢP CHI PHÍ XÂY DỰNG (G_XD)";
        ws.Range(row, 1, row, lastCol).Merge();
        ws.Cell(row, 1).Style.Font.Bold = true;
        ws.Cell(row, 1).Style.Font.FontSize = 14;
        ws.Cell(row, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        row++;

        ws.Cell(row, 1).Value = $"Công trình: {project.Name}";
        ws.Range(row, 1, row, lastCol).Merge();
        ws.Cell(row, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        row++;

        // A blank regulation code shows a placeholder instead of an empty slot in the subtitle.
        var regCode = string.IsNullOrEmpty(project.GeneralCostRegulationCode)
            ? "(chưa neo)"
            : project.GeneralCostRegulationCode;
        var basisText = project.GeneralCostBasis == GeneralCostBasis.LaborCost
            ? "theo Chi phí nhân công"
            : "theo Chi phí trực tiếp";
        var directCostText = compensation ? "Bù chênh lệch (đơn giá gốc + CL)" : "Trực tiếp theo giá thị trường";

        ws.Cell(row, 1).Value = $"Văn bản: {regCode} - Cơ sở Chi phí chung: {basisText} - " +
                                $"Phương pháp: {directCostText} - đơn vị: đồng";
        ws.Range(row, 1, row, lastCol).Merge();
        ws.Cell(row, 1).Style.Font.Italic = true;
        ws.Cell(row, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        // Skipping two lines leaves one empty row before the headers.
        row += 2;

        // ---- Headers ----
        var hdr = new[] { "STT", "Nội dung chi phí", "Tỉ lệ", "Chênh lệch (CL)", "Thành tiền (đồng)" };
        for (int i = 0; i < hdr.Length; i++)
            ws.Cell(row, i + 1).Value = hdr[i];
        var hdrRange = ws.Range(row, 1, row, lastCol);
        hdrRange.Style.Font.Bold = true;
        hdrRange.Style.Fill.BackgroundColor = XLColor.LightGray;
        hdrRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        hdrRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        hdrRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        row++;

        // Rates are stored as fractions, and the Excel percent format scales them, so 0.065 shows
        // as 6.500%.
        const string pct3 = "0.000%";

        // ================== I. CHI PHÍ TRỰC TIẾP ==================
        double? matDiff = compensation ? project.MaterialPriceDiff : (double?)null;
        // Outside compensation mode the differences are null, which leaves column 4 empty on the
        // material, labour and machine rows.
        double? labDiff = compensation ? project.LaborPriceDiff : (double?)null;
        double? macDiff = compensation ? project.MachinePriceDiff : (double?)null;

        // Section heading rows pass no numbers, so only the item number, text, fill and border are
        // written.
        AddRow("I", "CHI PHÍ TRỰC TIẾP", null, null, null,
               bold: true, bg: XLColor.Gainsboro);
        AddRow("1", "Chi phí vật liệu (VL)", null, matDiff, project.MaterialDirectCost);
        AddRow("2", "Chi phí nhân công (NC)", null, labDiff, project.LaborDirectCost);
        AddRow("3", "Chi phí máy và thiết bị thi công (M)", null, macDiff, project.MachineDirectCost);
        AddRow("", "Chi phí trực tiếp  T = VL + NC + M",
               null, null, project.TotalDirectCost,
               bold: true, bg: XLColor.WhiteSmoke);

        // ================== II. CHI PHÍ GIÁN TIẾP ==================
        bool sep = project.IsTempWorksSeparate;
        // The base label in the general-cost line follows GeneralCostBasis: NC for a labour-cost
        // basis, T otherwise.
        string baseName = project.GeneralCostBasis == GeneralCostBasis.LaborCost ? "NC" : "T";
        AddRow("II", "CHI PHÍ GIÁN TIẾP", null, null, null,
               bold: true, bg: XLColor.Gainsboro);
        AddRow("1", $"Chi phí chung (C) = {baseName} × tỉ lệ",
               project.GeneralCostRate, null, project.GeneralCost,
               bg: XLColor.LightYellow);
        // When temporary works are not separate, they sit in indirect costs as item 2 and the
        // undefined-work item becomes 3. When they are separate, that item is 2 and LT moves to
        // section V.
        if (!sep)
        {
            AddRow("2", "Chi phí nhà tạm, lán trại (LT)",
                   project.TempWorksRate, null, project.TempWorksCost);
        }
        AddRow(sep ? "2" : "3",
               "CP một số công việc không xác định được khối lượng từ thiết kế (TT)",
               project.UndefinedWorkRate, null, project.UndefinedWorkCost);
        // The subtotal label changes with sep, but the amount shown is always project.IndirectCost
        // as stored.
        AddRow("", sep
                ? "Chi phí gián tiếp  GT = C + TT"
                : "Chi phí gián tiếp  GT = C + LT + TT",
               null, null, project.IndirectCost,
               bold: true, bg: XLColor.WhiteSmoke);

        // ================== III. THU NHẬP CHỊU THUẾ ==================
        AddRow("III", "Thu nhập chịu thuế tính trước (TL) = (T + GT) × tỉ lệ",
               project.TaxableProfitRate, null, project.TaxableProfit);
        AddRow("", "Chi phí xây dựng TRƯỚC thuế  G = T + GT + TL",
               null, null, project.ConstructionCostBeforeVat,
               bold: true, bg: XLColor.WhiteSmoke);

        // ================== IV. THUẾ GTGT + CHI PHÍ XÂY DỰNG ==================
        AddRow("IV", "Thuế giá trị gia tăng (GTGT) = G × tỉ lệ",
               project.VatRate, null, project.VatAmount);

        // Without separation the after-tax total is the final G_XD. With it, ConstructionWorkCost
        // is shown as GXD, and LT is added after tax to reach ConstructionCost.
        if (!sep)
        {
            AddRow("", "CHI PHÍ XÂY DỰNG SAU THUẾ  G_XD = G + GTGT",
                   null, null, project.ConstructionCost,
                   bold: true, bg: XLColor.LightGreen);
        }
        else
        {
            AddRow("", "Chi phí xây dựng sau thuế  GXD = G + GTGT",
                   null, null, project.ConstructionWorkCost,
                   bold: true, bg: XLColor.WhiteSmoke);
            AddRow("V", "Chi phí nhà tạm để ở và điều hành thi công (LT) = G × tỉ lệ × (1 + GTGT)",
                   project.TempWorksRate, null, project.TempWorksCost);
            AddRow("", "CHI PHÍ XÂY DỰNG  G_XD = GXD + LT",
                   null, null, project.ConstructionCost,
                   bold: true, bg: XLColor.LightGreen);
        }

        // One blank row separates the table from the note.
        row++;

        // ---- Ghi chu ----
        ws.Cell(row, 1).Value = sep
            ? "Ghi chú: Cấu trúc theo Bảng 3.8 Phụ lục III TT 36/2026/TT-BXD (đính chính QĐ 1538/QĐ-BXD). " +
              "Chi phí chung tính trên Chi phí trực tiếp T (Bảng 3.3) hoặc Chi phí nhân công NC (Bảng 3.4, công tác đặc thù); " +
              "chi phí gián tiếp GT = C + TT. Nhà tạm để ở và điều hành thi công là khoản mục riêng LT = G × tỉ lệ × (1 + thuế GTGT) (Bảng 3.7). " +
              "Công trình vùng núi, biên giới, trên biển, hải đảo: tỉ lệ Chi phí chung nhân hệ số 1,1."
            : "Ghi chú: Cấu trúc theo TT 11/2021/TT-BXD (sửa đổi TT 60/2025/TT-BXD). " +
              "Chi phí chung (Bảng 3.1) tính trên Chi phí trực tiếp T; Bảng 3.2 (TT 60/2025) tính trên Chi phí nhân công cho công tác đặc thù. " +
              "Nhà tạm (LT) và CV không xác định khối lượng (TT) thuộc Chi phí gián tiếp, tính trên T (trước thuế). " +
              "Công trình vùng núi, biên giới, biển đảo điều chỉnh hệ số 1,05 đến 1,1.";
        // The note is merged across all columns and wrapped, and row is not advanced after it
        // because nothing follows.
        ws.Range(row, 1, row, lastCol).Merge();
        ws.Cell(row, 1).Style.Font.Italic = true;
        ws.Cell(row, 1).Style.Font.FontSize = 9;
        ws.Cell(row, 1).Style.Alignment.WrapText = true;

        // ---- Column widths ----
        ws.Column(1).Width = 6;
        ws.Column(2).Width = 50;
        ws.Column(3).Width = 12;
        ws.Column(4).Width = 16;
        ws.Column(5).Width = 20;

        // The file is written only after every row is filled, and the using declaration disposes
        // the workbook when the method ends.
        wb.SaveAs(filePath);

        // Local helper captures ws, row and lastCol via closure.
        void AddRow(string stt, string content, double? rate, double? diff, double? value,
                    bool bold = false, XLColor? bg = null)
        {
            // Although AddRow is declared after SaveAs, a local function can be called earlier. It
            // reads and increments the captured row, so each call fills exactly one line and moves
            // to the next.
            ws.Cell(row, 1).Value = stt;
            ws.Cell(row, 2).Value = content;
            // Rate, difference and amount are each written only when they have a value, so null
            // leaves the cell blank rather than showing 0.
            if (rate.HasValue)
            {
                ws.Cell(row, 3).Value = rate.Value;
                ws.Cell(row, 3).Style.NumberFormat.Format = pct3;
                ws.Cell(row, 3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            }
            if (diff.HasValue)
            {
                ws.Cell(row, 4).Value = diff.Value;
                // The #,##0 format shows whole đồng with thousands separators, so 1234567.8
                // displays as 1,234,568 while the cell keeps the full value.
                ws.Cell(row, 4).Style.NumberFormat.Format = "#,##0";
                ws.Cell(row, 4).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            }
            if (value.HasValue)
            {
                ws.Cell(row, 5).Value = value.Value;
                ws.Cell(row, 5).Style.NumberFormat.Format = "#,##0";
                ws.Cell(row, 5).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            }
            if (bold)
            {
                // Bold applies to the whole sheet row, beyond lastCol, while fill and border stop
                // at lastCol.
                ws.Row(row).Style.Font.Bold = true;
            }
            if (bg != null)
            {
                ws.Range(row, 1, row, lastCol).Style.Fill.BackgroundColor = bg;
            }
            // Every row gets its own outside border, which gives the table a grid of boxed lines.
            ws.Range(row, 1, row, lastCol).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            row++;
        }
    }
}
