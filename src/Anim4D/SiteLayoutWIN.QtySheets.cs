/*
 * Builds two Excel worksheets of construction quantities from the layout document: one for routes
 * whose kind is buried (pipes and ditches), and one for power routes plus electrical cabinets.
 * AddUtilQtySheet calls AddPowerQtySheet first, so the power sheet is always attempted and comes
 * before the buried-route sheet in the workbook. Each sheet follows the same pattern: a title and
 * a note, a bold shaded header row, and one row per item with quantities from SiteRouteQty.Of. It
 * ends with a total row of SUM formulas, thin borders and number formats. A sheet is not added at
 * all when there is nothing to list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ClosedXML.Excel;
using Microsoft.Win32;

namespace GalvoFen.Anim4D;

public partial class SiteLayoutWIN : Window
{
    /// <summary>Sheet khoi luong tuyen cap thoat nuoc, muong (tuyen chon), tach rieng.</summary>
    private void AddUtilQtySheet(XLWorkbook wb)
    {
        // Runs before the buried-route check, so the power sheet can still be added when there are
        // no buried routes.
        AddPowerQtySheet(wb);
        var r = _vm.Doc.Routes?.Where(x => x.Kind.IsBuried).ToList();
        // A null route collection or no buried routes returns here, and no buried-route sheet is
        // created.
        if (r == null || r.Count == 0) return;
        IXLWorksheet ws = wb.Worksheets.Add("Cap thoat nuoc");
        ws.Cell(1, 1).Value = "KHỐI LƯỢNG ĐƯỜNG ỐNG CẤP NƯỚC, THOÁT NƯỚC, MƯƠNG THI CÔNG";
        ws.Cell(1, 1).Style.Font.Bold = true;
        ws.Cell(1, 1).Style.Font.FontSize = 14;
        ws.Cell(2, 1).Value = "Chiều dài theo mặt bằng. Hộp van, hố ga, hố thu ở 2 đầu, mọi góc và theo khoảng cách. Đào rãnh sơ bộ: rộng đường kính + 0,4 m (mương: lòng + 0,4 m), sâu tới đáy ống, đáy mương + lót 0,1 m.";
        ws.Cell(2, 1).Style.Font.Italic = true;
        string[] head = { "STT", "Tuyến", "Loại", "Sâu (m)", "Dài (m)", "Hộp van, hố ga, hố thu", "Số lượng",
                          "Cách nhau tối đa (m)", "Rãnh rộng (m)", "Rãnh sâu (m)", "Đào rãnh (m³)", "Có mặt", "Ghi chú" };
        for (int c = 0; c < head.Length; c++) ws.Cell(4, c + 1).Value = head[c];
        var hr = ws.Range(4, 1, 4, head.Length);
        hr.Style.Font.Bold = true;
        hr.Style.Fill.BackgroundColor = XLColor.FromHtml("#DDEBF7");
        hr.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        hr.Style.Alignment.WrapText = true;
        // Header is on row 4 and row 3 stays blank, so data starts at row 5, which the SUM
        // formulas below rely on.
        int row = 5, stt = 1;
        foreach (var rt in r)
        {
            // Passes null as the route list, whereas the power sheet passes the document's full
            // route list.
            var q = SiteRouteQty.Of(rt, null);
            var kind = rt.Kind;
            ws.Cell(row, 1).Value = stt++;
            ws.Cell(row, 2).Value = rt.Name;
            ws.Cell(row, 3).Value = kind.UtilName(rt.DnEff, null);
            ws.Cell(row, 4).Value = rt.H;
            ws.Cell(row, 5).Value = q.Len;
            ws.Cell(row, 6).Value = kind.PostName;
            ws.Cell(row, 7).Value = q.Posts;
            ws.Cell(row, 8).Value = rt.S;
            ws.Cell(row, 9).Value = q.TrenchW;
            ws.Cell(row, 10).Value = q.TrenchD;
            ws.Cell(row, 11).Value = q.Trench;
            // Hidden routes are still listed and counted in the totals; only the presence column
            // shows that they are hidden.
            ws.Cell(row, 12).Value = rt.Hidden ? "Đang ẩn" : rt.PresenceText;
            ws.Cell(row, 13).Value = rt.Note ?? "";
            row++;
        }
        ws.Cell(row, 2).Value = "Tổng";
        ws.Cell(row, 2).Style.Font.Bold = true;
        foreach (int col in new[] { 5, 7, 11 })
        {
            string L = XLHelper.GetColumnLetterFromNumber(col);
            // Totals sit directly under the last data row, covering length, post count and trench
            // volume; e.g. three routes fill rows 5–7, the totals go on row 8, and column E gets
            // SUM(E5:E7).
            ws.Cell(row, col).FormulaA1 = $"SUM({L}{5}:{L}{row - 1})";
            ws.Cell(row, col).Style.Font.Bold = true;
        }
        var all = ws.Range(4, 1, row, head.Length);
        all.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        all.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
        ws.Range(5, 4, row, 5).Style.NumberFormat.Format = "#,##0.00";
        // The count column G is left out of the two-decimal format.
        ws.Range(5, 8, row, 11).Style.NumberFormat.Format = "#,##0.00";
        // Sizes columns from the header row to the total row only, so the long title and note in
        // rows 1–2 do not widen column A.
        ws.Columns(1, head.Length).AdjustToContents(4, row);
    }

    /// <summary>Sheet khoi luong tuyen cap dien va tu dien, tach rieng.</summary>
    private void AddPowerQtySheet(XLWorkbook wb)
    {
        // A null route collection becomes an empty list, so cabinets alone can still produce the
        // sheet.
        var routes = _vm.Doc.Routes?.Where(r => r.Kind.IsPower).ToList() ?? new List<SiteRoute>();
        // Only items with parameter kind "elec" and a non-null Elec block count as cabinets; they
        // are sorted by name, case-insensitively, in the current culture.
        var elec = _vm.Doc.Items
            .Where(i => i.Param?.Kind == "elec" && i.Param.Elec != null)
            .OrderBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        if (routes.Count == 0 && elec.Count == 0) return;
        IXLWorksheet ws = wb.Worksheets.Add("Cap dien");
        ws.Cell(1, 1).Value = "KHỐI LƯỢNG CẤP ĐIỆN THI CÔNG";
        ws.Cell(1, 1).Style.Font.Bold = true;
        ws.Cell(1, 1).Style.Font.FontSize = 14;
        ws.Cell(2, 1).Value = "Dài tuyến theo mặt bằng. Cáp = dài tuyến x " + 1.05.ToString("0.00", SiteLayoutVM.Vn) +
            " (võng, đấu nối). Cột đỡ dây ở 2 đầu, mọi góc và theo khoảng cách; đầu tuyến nối vào cột tuyến khác dùng chung cột đó (không tính thêm).";
        ws.Cell(2, 1).Style.Font.Italic = true;
        int row = 4;
        // Writes the header at the current value of the captured row without advancing it, so each
        // caller increments row afterwards.
        void Head(string[] head)
        {
            for (int c = 0; c < head.Length; c++) ws.Cell(row, c + 1).Value = head[c];
            var hr = ws.Range(row, 1, row, head.Length);
            hr.Style.Font.Bold = true;
            hr.Style.Fill.BackgroundColor = XLColor.FromHtml("#DDEBF7");
            hr.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            hr.Style.Alignment.WrapText = true;
        }
        if (routes.Count > 0)
        {
            ws.Cell(row, 1).Value = "1. TUYẾN CÁP";
            ws.Cell(row, 1).Style.Font.Bold = true;
            row++;
            Head(new[] { "STT", "Tuyến", "Kiểu", "Loại cáp", "Cao treo (m)", "Dài tuyến (m)", "Cáp (m)",
                          "Số cột", "Cột cách tối đa (m)", "Tủ điện trên tuyến" });
            // r1 remembers the header row; data rows start at r1 + 1, and the borders and SUM
            // ranges are based on it.
            int r1 = row, st = 1;
            row++;
            foreach (var rt in routes)
            {
                var q = SiteRouteQty.Of(rt, _vm.Doc.Routes);
                ws.Cell(row, 1).Value = st++;
                ws.Cell(row, 2).Value = rt.Name;
                ws.Cell(row, 3).Value = rt.Kind.Name;
                ws.Cell(row, 4).Value = rt.CableEff;
                ws.Cell(row, 5).Value = rt.H;
                ws.Cell(row, 6).Value = q.Len;
                ws.Cell(row, 7).Value = q.Cable;
                ws.Cell(row, 8).Value = q.Posts;
                ws.Cell(row, 9).Value = rt.S;
                // Counts the cabinets whose Route matches this route's Id.
                ws.Cell(row, 10).Value = elec.Count(b => b.Route == rt.Id);
                row++;
            }
            ws.Cell(row, 2).Value = "Tổng";
            ws.Cell(row, 2).Style.Font.Bold = true;
            foreach (int col in new[] { 6, 7, 8, 10 })
            {
                string L = XLHelper.GetColumnLetterFromNumber(col);
                ws.Cell(row, col).FormulaA1 = $"SUM({L}{r1 + 1}:{L}{row - 1})";
                ws.Cell(row, col).Style.Font.Bold = true;
            }
            var tr = ws.Range(r1, 1, row, 10);
            tr.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            tr.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
            // Two-decimal format covers height, length and cable only; the post count and the
            // spacing column keep default formatting.
            ws.Range(r1 + 1, 5, row, 7).Style.NumberFormat.Format = "#,##0.00";
            // Skips two rows so a blank row separates the route table from the cabinet table.
            row += 2;
        }
        if (elec.Count > 0)
        {
            // The cabinet section is numbered 2 only when the route section was written above it.
            ws.Cell(row, 1).Value = (routes.Count > 0 ? "2" : "1") + ". TỦ ĐIỆN";
            ws.Cell(row, 1).Style.Font.Bold = true;
            row++;
            Head(new[] { "STT", "Tên", "Loại tủ", "Rộng x cao x sâu (mm)", "Cách lắp", "Đáy tủ cao (m)",
                          "Phụ tải (kW)", "Quy cách", "Thuộc tuyến", "Có mặt" });
            int r1 = row, st = 1;
            row++;
            foreach (var b in elec)
            {
                var e = b.Param.Elec;
                ws.Cell(row, 1).Value = st++;
                ws.Cell(row, 2).Value = b.Name;
                ws.Cell(row, 3).Value = SiteElecParam.TypeName(e.Type);
                // Width, height and depth are multiplied by 1000 and rounded to whole numbers to
                // match the mm header; e.g. 0.6 becomes 600.
                ws.Cell(row, 4).Value = $"{Math.Round(e.W * 1000):0} x {Math.Round(e.H * 1000):0} x {Math.Round(e.D * 1000):0}";
                ws.Cell(row, 5).Value = SiteElecParam.MountName(e.Mount);
                ws.Cell(row, 6).Value = e.Elev;
                ws.Cell(row, 7).Value = e.Kw;
                ws.Cell(row, 8).Value = e.Model;
                // Cabinets with no route are marked standalone; a route id that matches no power
                // route gives an empty cell.
                ws.Cell(row, 9).Value = b.Route == null ? "Đặt lẻ" : routes.FirstOrDefault(x => x.Id == b.Route)?.Name ?? "";
                // Presence is the hidden label, the whole-schedule label when both From and To are
                // empty, or a "from … to …" span with a null end replaced by the start or end
                // word.
                ws.Cell(row, 10).Value = b.Hidden ? "Đang ẩn" : (string.IsNullOrEmpty(b.From) && string.IsNullOrEmpty(b.To) ? "Suốt tiến độ"
                    : (b.From ?? "đầu") + " đến " + (b.To ?? "cuối"));
                row++;
            }
            ws.Cell(row, 2).Value = "Tổng";
            ws.Cell(row, 2).Style.Font.Bold = true;
            // The cabinet count is written as text; only the load column G gets a SUM formula.
            ws.Cell(row, 3).Value = elec.Count + " tủ";
            ws.Cell(row, 7).FormulaA1 = $"SUM(G{r1 + 1}:G{row - 1})";
            ws.Cell(row, 7).Style.Font.Bold = true;
            var tr = ws.Range(r1, 1, row, 10);
            tr.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            tr.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
            ws.Range(r1 + 1, 6, row, 7).Style.NumberFormat.Format = "#,##0.00";
        }
        // Unlike the buried-route sheet, this sizing covers every used row, including the title
        // and note.
        ws.Columns(1, 10).AdjustToContents();
    }
}
