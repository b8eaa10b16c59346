/*
 * Writes construction cost estimates for an EstimateProject into Excel workbooks with ClosedXML.
 * ExportFullReport builds three sheets in sequence (an investment summary, a per-item detail table
 * and a resource analysis) and then saves. ExportMucEstimateSummary writes one five-column sheet,
 * either from rows the caller supplies or from figures recomputed from the project. Each sheet
 * builder keeps its own running row counter, writes a centered title block, a gray header via
 * WriteHeader and then data rows, so every row's position depends on how many rows came before it.
 * Both entry points check ActiveVersion before any builder dereferences it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClosedXML.Excel;
using GalvoFen.Models;

namespace GalvoFen.Services
{
    /// <summary>
    /// Has no fields, so each export call builds and disposes its own workbook and one instance can
    /// be reused.
    /// </summary>
    public class EstimateReportService
    {
        /// <summary>
        /// Sheets are added in the order they should appear as workbook tabs. The workbook is
        /// disposed when the using block exits, so SaveAs must run inside it. If a builder throws,
        /// SaveAs is never reached and this call writes no file.
        /// </summary>
        public void ExportFullReport(EstimateProject project, string filePath)
        {
            if (project == null) throw new ArgumentNullException(nameof(project));
            // Checked here because SumBase, the detail sheet and the analysis sheet read
            // ActiveVersion!.Items without a null check of their own.
            if (project.ActiveVersion == null) throw new InvalidOperationException("Project chưa có ActiveVersion.");

            using (var wb = new XLWorkbook())
            {
                BuildSummarySheet(wb, project);
                BuildDetailSheet(wb, project);
                BuildMaterialAnalysisSheet(wb, project);
                wb.SaveAs(filePath);
            }
        }


        /// <summary>
        /// Passing null rows makes the other overload derive the rows from the project itself.
        /// </summary>
        public void ExportMucEstimateSummary(EstimateProject project, string filePath)
            => ExportMucEstimateSummary(project, filePath, rows: null);

        /// <summary>
        /// When rows is non-null, its order and styles are written as given. An empty sequence
        /// yields only the title block and header, because only null selects the project-derived
        /// fallback.
        /// </summary>
        public void ExportMucEstimateSummary(EstimateProject project, string filePath,
            IEnumerable<MucSummaryRow>? rows)
        {
            if (project == null) throw new ArgumentNullException(nameof(project));
            if (project.ActiveVersion == null) throw new InvalidOperationException("Project chưa có ActiveVersion.");

            using (var wb = new XLWorkbook())
            {
                var ws = wb.AddWorksheet("TH dự toán hạng mục");
                int row = 1;
                ws.Cell(row, 1).Value = "BẢNG TỔNG HỢP DỰ TOÁN HẠNG MỤC";
                ws.Range(row, 1, row, 5).Merge();
                ws.Cell(row, 1).Style.Font.Bold = true;
                ws.Cell(row, 1).Style.Font.FontSize = 14;
                ws.Cell(row, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                row++;
                ws.Cell(row, 1).Value = "Công trình: " + project.Name;
                ws.Range(row, 1, row, 5).Merge();
                ws.Cell(row, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                row++;
                // The cited appendix is looked up from the project's GeneralCostRegulationCode, so
                // it follows whichever regulation the project uses.
                ws.Cell(row, 1).Value = $"Theo Phụ lục {GeneralCostRegulationCatalog.CostMethodDocumentFor(project.GeneralCostRegulationCode)} - đơn vị: đồng";
                ws.Range(row, 1, row, 5).Merge();
                ws.Cell(row, 1).Style.Font.Italic = true;
                ws.Cell(row, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                // Skipping one blank row puts the header on row 5 and the first data row on row 6.
                row += 2;

                WriteHeader(ws, row, new[] { "STT", "Nội dung chi phí", "Cách tính", "Giá trị (đồng)", "Ký hiệu" });
                row++;

                // Local function that captures ws and the enclosing row variable. Each call writes
                // columns A to E at the current row and then advances row, so callers never pass a
                // position. The same closure is handed to BuildMucRowsFromProject, which therefore
                // keeps writing below the header. A null value leaves column D empty while borders
                // and alignment are still applied.
                void AddRow(string stt, string content, string formula, double? value, string symbol, bool bold,
                    XLColor? bg = null)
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
                    // bg is null for plain rows, so only highlighted rows get a fill.
                    if (bg != null) ws.Range(row, 1, row, 5).Style.Fill.BackgroundColor = bg;
                    ws.Range(row, 1, row, 5).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                    row++;
                }

                if (rows != null)
                {
                    // Đồng bộ với bảng xem trước trên UI.
                    foreach (var r in rows)
                    {
                        // Every style other than Detail is bold. The switch maps the remaining
                        // styles to the same fill colors the project-derived path uses, so both
                        // paths look alike.
                        bool bold = r.RowStyle != SummaryRowStyle.Detail;
                        XLColor? bg = r.RowStyle switch
                        {
                            SummaryRowStyle.Section => XLColor.LightSteelBlue,
                            SummaryRowStyle.Total => XLColor.LightYellow,
                            SummaryRowStyle.GrandTotal => XLColor.LightGreen,
                            _ => null,
                        };
                        // HasValue gates Value, so rows without a figure show an empty cell
                        // instead of 0.
                        AddRow(r.Stt, r.Content, r.Formula, r.HasValue ? r.Value : null, r.Symbol, bold, bg);
                    }
                }
                else
                {
                    // Rows go through AddRow so the shared row counter keeps advancing.
                    BuildMucRowsFromProject(project, AddRow);
                }

                ws.Column(1).Width = 6;
                ws.Column(2).Width = 42;
                ws.Column(3).Width = 38;
                ws.Column(4).Width = 18;
                ws.Column(5).Width = 10;

                wb.SaveAs(filePath);
            }
        }

        /// <summary>
        /// Builds the direct-cost block, then appends the lines from indirect cost up to the total.
        /// Rows are written strictly in call order, so addRow must advance its own position. Base
        /// values are SumBase totals over the items. Adjusted values come from the project's
        /// direct-cost properties. Each displayed price difference is adjusted minus base.
        /// </summary>
        private static void BuildMucRowsFromProject(EstimateProject project,
            Action<string, string, string, double?, string, bool, XLColor?> addRow)
        {
            var baseMat = SumBase(project, ResourceType.Material);
            var baseLab = SumBase(project, ResourceType.Labor);
            var baseMac = SumBase(project, ResourceType.Machine);
            var adjMat = project.MaterialDirectCost;
            var adjLab = project.LaborDirectCost;
            var adjMac = project.MachineDirectCost;
            // For example, a MaterialDirectCost of 1,250,000 against a material base of 1,200,000
            // gives a CLVL of 50,000.
            var clvl = adjMat - baseMat;
            var clnc = adjLab - baseLab;
            var clm = adjMac - baseMac;
            // Differences under half a unit in absolute value are forced to 0, so residue such as
            // 0.3 or -0.2 prints as 0. A difference of 0.5 or more is kept as computed.
            if (Math.Abs(clvl) < 0.5) clvl = 0;
            if (Math.Abs(clnc) < 0.5) clnc = 0;
            if (Math.Abs(clm) < 0.5) clm = 0;

            // Section heading with a null value, so column D stays empty.
            addRow("I", "CHI PHÍ TRỰC TIẾP", "", null, "", true, XLColor.LightSteelBlue);
            addRow("1", "Chi phí vật liệu", "(VLG + CLVL)", adjMat, "VL", true, null);
            addRow("", "- Đơn giá vật liệu gốc", "Theo bảng tính toán, đo bóc khối lượng (đã nhân hệ số)", baseMat, "VLG", false, null);
            addRow("", "- Chênh lệch giá vật liệu", "Theo bảng tổng hợp vật liệu và chênh lệch giá", clvl, "CLVL", false, null);
            addRow("2", "Chi phí nhân công", "(NCG + CLNC)", adjLab, "NC", true, null);
            addRow("", "- Đơn giá nhân công gốc", "Theo bảng tính toán, đo bóc khối lượng (đã nhân hệ số)", baseLab, "NCG", false, null);
            addRow("", "- Chênh lệch giá nhân công", "Theo bảng tổng hợp nhân công và chênh lệch giá", clnc, "CLNC", false, null);
            addRow("3", "Chi phí máy thi công", "(MG + CLM)", adjMac, "M", true, null);
            addRow("", "- Đơn giá máy thi công gốc", "Theo bảng tính toán, đo bóc khối lượng (đã nhân hệ số)", baseMac, "MG", false, null);
            addRow("", "- Chênh lệch giá máy thi công", "Theo bảng tổng hợp máy thi công và chênh lệch giá", clm, "CLM", false, null);
            // Reads project.TotalDirectCost directly rather than summing the three adjusted values
            // written above.
            addRow("", "Chi phí trực tiếp", "VL + NC + M", project.TotalDirectCost, "T", true, XLColor.LightYellow);

            // The lines after direct cost come from ConstructionSummaryLines, fed the same
            // ReportTotals the summary sheet uses. All of them are written bold, and only their
            // Kind decides the fill.
            var totals = ReportTotals.From(project);
            foreach (var line in ConstructionSummaryLines.IndirectToTotal(project, totals))
                addRow(line.Stt, line.Content, line.Formula, line.Value, line.Symbol, true, line.Kind switch
                {
                    ConstructionLineKind.Section => XLColor.LightSteelBlue,
                    ConstructionLineKind.Total => XLColor.LightYellow,
                    ConstructionLineKind.GrandTotal => XLColor.LightGreen,
                    _ => null,
                });
        }

        /// <summary>
        /// Sums AdjustedCostFor(type) over every item of the active version and returns 0 when
        /// there are no items. The null-forgiving operator performs no runtime check, so callers
        /// must have verified ActiveVersion.
        /// </summary>
        private static double SumBase(EstimateProject project, ResourceType type)
        {
            double sum = 0;
            foreach (var item in project.ActiveVersion!.Items)
                sum += item.AdjustedCostFor(type);
            return sum;
        }

        // ===========================================
        // Sheet 1: Tổng hợp TMĐT
        // ===========================================
        private void BuildSummarySheet(IXLWorkbook wb, EstimateProject project)
        {
            // Rows 1 to 3 hold the title, project name and regulation, the header sits on row 5
            // and data starts on row 6. firstRow records 6 so the border range can begin one row
            // above it, at the header.
            var ws = wb.AddWorksheet("Tổng hợp TMĐT");
            int row = 1;

            ws.Cell(row, 1).Value = "BẢNG TỔNG HỢP TỔNG MỨC ĐẦU TƯ";
            ws.Range(row, 1, row, 4).Merge();
            ws.Cell(row, 1).Style.Font.Bold = true;
            ws.Cell(row, 1).Style.Font.FontSize = 14;
            ws.Cell(row, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            row++;

            ws.Cell(row, 1).Value = $"Dự án: {project.Name}";
            ws.Range(row, 1, row, 4).Merge();
            ws.Cell(row, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            row++;
            ws.Cell(row, 1).Value = "Theo " + GeneralCostRegulationCatalog.CostMethodDocumentFor(project.GeneralCostRegulationCode);
            ws.Range(row, 1, row, 4).Merge();
            ws.Cell(row, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            ws.Cell(row, 1).Style.Font.Italic = true;
            row += 2;

            WriteHeader(ws, row, new[] { "STT", "Khoản mục chi phí", "Tỉ lệ (%)", "Thành tiền (VND)" });
            row++;

            int firstRow = row;
            // Every amount on this sheet comes from ReportTotals. Only the rate column reads
            // percentages straight from the project.
            var totals = ReportTotals.From(project);

            WriteRow(ws, row++, "1", "Chi phí bồi thường, hỗ trợ và tái định cư (G_BT)", "", totals.Compensation);
            // Rows that get extra styling pass row rather than row++, so the styling targets the
            // same row before the counter advances.
            WriteRow(ws, row, "2", "Chi phí xây dựng (G_XD)", "", totals.Construction);
            ws.Row(row).Style.Font.Bold = true;
            ws.Row(row).Style.Fill.BackgroundColor = XLColor.LightGreen;
            row++;
            WriteRow(ws, row++, "  2.1", "  Chi phí trực tiếp (VL+NC+M)", "", totals.DirectCost);
            // The P specifiers render the stored fraction as a percentage in the current culture;
            // for example, 0.065 with P3 shows 6.500 with a percent sign.
            WriteRow(ws, row++, "  2.2", "  Chi phí chung (C)", $"{project.GeneralCostRate:P3}", totals.GeneralCost);
            // When TempWorksSeparate is set, temporary works moves from 2.3 to 2.6 (after VAT,
            // with a label saying tax is included) and the other three rows move up one number.
            // Either way the sub-items run 2.1 to 2.6.
            if (!totals.TempWorksSeparate)
            {
                WriteRow(ws, row++, "  2.3", "  Nhà tạm, lán trại (LT)", $"{project.TempWorksRate:P2}", totals.TempWorks);
                WriteRow(ws, row++, "  2.4", "  CV không xác định được khối lượng (TT)", $"{project.UndefinedWorkRate:P2}", totals.UndefinedWork);
                WriteRow(ws, row++, "  2.5", "  Thu nhập chịu thuế tính trước (TL)", $"{project.TaxableProfitRate:P3}", totals.TaxableProfit);
                WriteRow(ws, row++, "  2.6", "  Thuế giá trị gia tăng (GTGT)", $"{project.VatRate:P1}", totals.ConstructionVat);
            }
            else
            {
                WriteRow(ws, row++, "  2.3", "  CV không xác định được khối lượng (TT)", $"{project.UndefinedWorkRate:P2}", totals.UndefinedWork);
                WriteRow(ws, row++, "  2.4", "  Thu nhập chịu thuế tính trước (TL)", $"{project.TaxableProfitRate:P3}", totals.TaxableProfit);
                WriteRow(ws, row++, "  2.5", "  Thuế giá trị gia tăng (GTGT)", $"{project.VatRate:P1}", totals.ConstructionVat);
                WriteRow(ws, row++, "  2.6", "  Nhà tạm để ở và điều hành thi công (LT, gồm thuế)", $"{project.TempWorksRate:P2}", totals.TempWorks);
            }
            WriteRow(ws, row++, "3", "Chi phí thiết bị (G_TB)", "", totals.Equipment);
            WriteRow(ws, row++, "4", "Chi phí quản lý dự án (G_QLDA) - tự động tra TT12", "", totals.ProjectMgmt);
            // The before-VAT and VAT breakdown rows appear only when ProjectMgmtHasVat is set;
            // otherwise item 4 stands alone.
            if (totals.ProjectMgmtHasVat)
            {
                WriteRow(ws, row++, "  4.1", "  Trước thuế", "", totals.ProjectMgmtBeforeVat);
                WriteRow(ws, row++, "  4.2", "  Thuế GTGT (thuê tư vấn QLDA)", $"{project.ProjectMgmtVatRate:P0}", totals.ProjectMgmtVat);
            }
            WriteRow(ws, row, "5", "Chi phí tư vấn ĐTXD (G_TV) - đã gồm thuế GTGT", "", totals.Consulting);
            ws.Row(row).Style.Font.Bold = true;
            ws.Row(row).Style.Fill.BackgroundColor = XLColor.LightYellow;
            row++;

            // Hiển thị từng đầu mục tư vấn đã bật
            int consultIdx = 1;
            // A fee is listed only when it is active, has a positive amount and is in the
            // project's scope. Numbering 5.1, 5.2 and so on therefore counts printed fees only,
            // with no gaps. Each Amount goes through ReportMoney.R before it is written.
            foreach (var f in project.ConsultingFees.Where(f => f.IsActive && f.Amount > 0 && project.IsConsultingFeeInScope(f.Code)))
            {
                var src = ConsultingFeeRegistry.GetSource(f.Code);
                // A registry source, when present, is appended after a middle dot. An empty or
                // null source leaves just the code and name.
                string label = string.IsNullOrEmpty(src) ? $"  {f.Code} - {f.Name}" : $"  {f.Code} - {f.Name}  ·  {src}";
                // idx is taken before the increment, so the sub-items below reuse the parent's
                // number, e.g. 5.2.1 and 5.2.2 under 5.2.
                int idx = consultIdx++;
                WriteRow(ws, row++, $"  5.{idx}", label, $"{f.Rate:P3}", ReportMoney.R(f.Amount));

                // Nếu đầu mục này có bảng dự toán riêng & ShowSubItemsInReport → in chi tiết bên dưới
                if (f.Method == ConsultingFeeMethod.SubEstimate
                    && f.ShowSubItemsInReport
                    && f.SubItems.Count > 0)
                {
                    int subIdx = 1;
                    foreach (var sub in f.SubItems)
                    {
                        // Each sub-item gets a hierarchical STT plus a code built from the fee
                        // code and a 1-based index. For example, the second sub-item of fee X
                        // under 5.3 is numbered 5.3.2 and coded X.2.
                        WriteConsultingSubItemRow(ws, row++, $"    5.{idx}.{subIdx}",
                            $"{f.Code}.{subIdx}", sub.WorkName, sub.Unit, sub.Quantity, sub.UnitPrice, sub.Amount);
                        subIdx++;
                    }
                }
            }

            // Nếu tổng có thuế ngoài dòng 5 (tiện kiểm tra)
            if (totals.ConsultingVat != 0)
            {
                // Shown only when nonzero. It has no STT, so it reads as a note under item 5
                // rather than a numbered line.
                WriteRow(ws, row++, "", "  Thuế GTGT các đầu mục tư vấn", "", totals.ConsultingVat);
            }
            WriteRow(ws, row++, "6", "Chi phí khác (G_K)", "", totals.Other);
            WriteRow(ws, row, "7", "Chi phí dự phòng (G_DP)", "", totals.Contingency);
            ws.Row(row).Style.Font.Bold = true;
            ws.Row(row).Style.Fill.BackgroundColor = XLColor.LightSalmon;
            row++;
            // The label embeds ContingencyBaseSymbols from the totals, so the text shows which
            // cost items the quantity contingency is based on.
            WriteRow(ws, row++, "  7.1",
                $"  Dự phòng cho khối lượng phát sinh ({totals.ContingencyBaseSymbols}) × k_ps",
                $"{project.QuantityContingencyRate:P1}", totals.QuantityContingency);
            WriteRow(ws, row++, "  7.2", "  Dự phòng cho yếu tố trượt giá", "", totals.PriceContingency);
            // Writes one row per entry in YearlyEscalations, in list order. Each amount goes
            // through ReportMoney.R, as the consulting fees do.
            if (project.YearlyEscalations.Count > 0)
            {
                foreach (var esc in project.YearlyEscalations)
                    WriteRow(ws, row++, "      ", $"      Năm {esc.Year} (V_t × IXDCT)", $"{esc.EscalationRate:P2}", ReportMoney.R(esc.EscalationAmount));
            }

            // Leaves one empty row between the last line and the total. That blank row still falls
            // inside the bordered range below.
            row++;
            // Total row
            ws.Cell(row, 1).Value = "";
            ws.Cell(row, 2).Value = "TỔNG MỨC ĐẦU TƯ";
            // Total investment is taken from ReportTotals, not summed from the cells above, so it
            // does not depend on which optional rows were printed.
            ws.Cell(row, 4).Value = totals.TotalInvestment;

            ws.Range(row, 1, row, 4).Style.Font.Bold = true;
            ws.Range(row, 1, row, 4).Style.Font.FontSize = 13;
            ws.Range(row, 1, row, 4).Style.Fill.BackgroundColor = XLColor.LightSteelBlue;
            ws.Cell(row, 4).Style.NumberFormat.Format = "#,##0";
            ws.Cell(row, 4).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            row++;

            ws.Column(1).Width = 8;
            ws.Column(2).Width = 55;
            ws.Column(3).Width = 12;
            ws.Column(4).Width = 18;

            // row was advanced past the total, so row - 1 is the total row and firstRow - 1 is the
            // header. The range frames header, data, blank row and total with a medium outer
            // border and a thin inner grid.
            var dataRange = ws.Range(firstRow - 1, 1, row - 1, 4);
            dataRange.Style.Border.OutsideBorder = XLBorderStyleValues.Medium;
            dataRange.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
        }

        private void BuildDetailSheet(IXLWorkbook wb, EstimateProject project)
        {
            // Writes one row per item with its material, labor and machine amounts and their sum,
            // then a total row of SUM formulas. Only one title line precedes the blank row, so the
            // header is row 4 and data starts on row 5.
            var ws = wb.AddWorksheet("Tổng hợp dự toán");
            int row = 1;

            ws.Cell(row, 1).Value = "BẢNG TỔNG HỢP DỰ TOÁN CHI TIẾT";
            ws.Range(row, 1, row, 9).Merge();
            ws.Cell(row, 1).Style.Font.Bold = true;
            ws.Cell(row, 1).Style.Font.FontSize = 14;
            ws.Cell(row, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            row++;

            ws.Cell(row, 1).Value = $"Dự án: {project.Name}";
            ws.Range(row, 1, row, 9).Merge();
            ws.Cell(row, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            row += 2;

            WriteHeader(ws, row, new[] { "STT", "Mã hiệu", "Tên công tác", "ĐV", "Khối lượng", "Vật liệu", "Nhân công", "Máy", "Thành tiền" });
            row++;

            int firstRow = row;
            int stt = 1;

            foreach (var item in project.ActiveVersion!.Items)
            {
                // STT is a running 1-based counter, independent of any item field.
                ws.Cell(row, 1).Value = stt++;
                ws.Cell(row, 2).Value = item.NormCode;
                ws.Cell(row, 3).Value = item.Name;
                ws.Cell(row, 4).Value = item.Unit;
                ws.Cell(row, 5).Value = item.Quantity; // KL hiển thị raw

                // Giá trị riêng từng thành phần (theo chính sách per-resource) — làm TRÒN,
                // rồi SUM các ô đã tròn để cột trước thuế luôn cộng ra bằng Σ dòng.
                var matDisplay = ReportMoney.R(item.AdjustedMaterialCost);
                var labDisplay = ReportMoney.R(item.AdjustedLaborCost);
                var macDisplay = ReportMoney.R(item.AdjustedMachineCost);

                ws.Cell(row, 6).Value = matDisplay;
                ws.Cell(row, 7).Value = labDisplay;
                ws.Cell(row, 8).Value = macDisplay;
                ws.Cell(row, 9).Value = matDisplay + labDisplay + macDisplay;

                // Định dạng số
                ws.Cell(row, 5).Style.NumberFormat.Format = "#,##0.000";
                // Money columns show whole units, while quantity keeps three decimals.
                ws.Range(row, 6, row, 9).Style.NumberFormat.Format = "#,##0";

                ws.Range(row, 5, row, 9).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                row++;
            }

            // Total row
            int lastDataRow = row;
            ws.Cell(row, 3).Value = "TỔNG CỘNG";
            // lastDataRow is the row after the last item and becomes the total row, so each SUM
            // stops one row above it. For example, items on rows 5 to 14 give SUM(F5:F14) on row
            // 15. The totals are live formulas, so they follow later edits to the cells.
            ws.Cell(row, 6).FormulaA1 = $"SUM(F{firstRow}:F{lastDataRow - 1})";
            ws.Cell(row, 7).FormulaA1 = $"SUM(G{firstRow}:G{lastDataRow - 1})";
            ws.Cell(row, 8).FormulaA1 = $"SUM(H{firstRow}:H{lastDataRow - 1})";
            ws.Cell(row, 9).FormulaA1 = $"SUM(I{firstRow}:I{lastDataRow - 1})";

            ws.Range(row, 1, row, 9).Style.Font.Bold = true;
            ws.Range(row, 1, row, 9).Style.Fill.BackgroundColor = XLColor.LightGreen;
            ws.Range(row, 5, row, 9).Style.NumberFormat.Format = "#,##0";
            ws.Range(row, 5, row, 9).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            row++;

            ws.Column(1).Width = 6;
            ws.Column(2).Width = 12;
            ws.Column(3).Width = 45;
            ws.Column(4).Width = 8;
            ws.Column(5).Width = 12;
            ws.Column(6).Width = 14;
            ws.Column(7).Width = 14;
            ws.Column(8).Width = 14;
            ws.Column(9).Width = 16;

            // The border range spans from the header row through the total row.
            var dataRange = ws.Range(firstRow - 1, 1, lastDataRow, 9);
            dataRange.Style.Border.OutsideBorder = XLBorderStyleValues.Medium;
            dataRange.Style.Border.InsideBorder = XLBorderStyleValues.Thin;

            // Freezes rows 1 to 4, through the header, so the column titles stay visible while
            // scrolling.
            ws.SheetView.FreezeRows(firstRow - 1);
        }

        // ===========================================
        // Sheet 3: Phân tích vật tư (Material Analysis)
        // ===========================================
        private void BuildMaterialAnalysisSheet(IXLWorkbook wb, EstimateProject project)
        {
            // Aggregates every resource of every item into one line per resource, then prints
            // material, labor and machine sections. Each section is sorted by name with its own
            // subtotal, followed by a grand total of the three.
            var ws = wb.AddWorksheet("Phân tích vật tư");
            int row = 1;

            ws.Cell(row, 1).Value = "BẢNG PHÂN TÍCH VẬT TƯ - NHÂN CÔNG - MÁY THI CÔNG";
            ws.Range(row, 1, row, 6).Merge();
            ws.Cell(row, 1).Style.Font.Bold = true;
            ws.Cell(row, 1).Style.Font.FontSize = 14;
            ws.Cell(row, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            row++;

            ws.Cell(row, 1).Value = $"Dự án: {project.Name}";
            ws.Range(row, 1, row, 6).Merge();
            ws.Cell(row, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            row += 2;

            // Aggregate resources across all items.
            var resourceMap = new Dictionary<(ResourceType, string), AggregatedResource>();

            // Ordinary resources are keyed by (type, ResourceId), so one ResourceId under two
            // types stays separate. Percentage resources are keyed by (type, "%"), so all of them
            // for one type collapse into a single row.
            foreach (var item in project.ActiveVersion!.Items)
            {
                // Scales a per-unit consumption to the whole item: the item quantity times the
                // item's factor for that type. For example, quantity 10 with factor 1.2 gives 12.
                double QtyOf(ResourceType t) => item.Quantity * item.FactorFor(t);

                // Pre-steps: tính base costs trước, để resolve tỷ lệ (%) bên dưới
                double matBase = 0, labBase = 0, macBase = 0;
                // First pass: the per-unit base cost of each type, from fixed resources only
                // (consumption × snapshot price). Percentage resources are defined against these
                // sums, so they must be left out of them.
                foreach (var r in item.Resources)
                {
                    if (r.IsPercentOfGroup) continue;
                    double cost = r.Consumption * r.UnitPriceSnapshot;
                    if (r.Type == ResourceType.Material) matBase += cost;
                    else if (r.Type == ResourceType.Labor) labBase += cost;
                    else if (r.Type == ResourceType.Machine) macBase += cost;
                }

                // Second pass adds each resource's contribution to the map, using the bases
                // computed above.
                foreach (var res in item.Resources)
                {
                    if (res.IsPercentOfGroup)
                    {
                        // Gộp vào 1 dòng "Chi phí % khác" per type
                        var pctKey = (res.Type, "%");
                        if (!resourceMap.TryGetValue(pctKey, out var pctAgg))
                        {
                            // The percentage row uses unit price 1 and the currency as its unit,
                            // so TotalQuantity accumulates money and TotalAmount equals it. Its
                            // ResourceId is empty. Any type other than machine or labor gets the
                            // material label.
                            pctAgg = new AggregatedResource
                            {
                                Type = res.Type,
                                ResourceId = "",
                                Name = res.Type == ResourceType.Machine ? "Máy khác (tính theo %)" :
                                       res.Type == ResourceType.Labor   ? "Nhân công khác (tính theo %)" :
                                                                          "Vật liệu khác (tính theo %)",
                                Unit = "đồng",
                                UnitPrice = 1
                            };
                            resourceMap[pctKey] = pctAgg;
                        }
                        // The reference is the per-unit base of the same type, multiplied by
                        // GroupPercent and the scaled quantity. For example, a material base of
                        // 100,000 with GroupPercent 0.02, quantity 10 and factor 1 adds 20,000.
                        // Any other type gets a reference of 0 and adds nothing.
                        double refCost = res.Type == ResourceType.Material ? matBase :
                                         res.Type == ResourceType.Labor ? labBase :
                                         res.Type == ResourceType.Machine ? macBase : 0;
                        // Vẫn phải nhân item.Quantity (khối lượng công tác) hài tầm vào
                        pctAgg.TotalQuantity += res.GroupPercent * refCost * QtyOf(res.Type);
                    }
                    else
                    {
                        var key = (res.Type, res.ResourceId);
                        // The first occurrence of a key fixes its name, unit and unit price
                        // snapshot. Later occurrences only add to TotalQuantity and are priced at
                        // that first snapshot.
                        if (!resourceMap.TryGetValue(key, out var agg))
                        {
                            agg = new AggregatedResource
                            {
                                Type = res.Type,
                                ResourceId = res.ResourceId,
                                Name = res.Name,
                                Unit = res.Unit,
                                UnitPrice = res.UnitPriceSnapshot
                            };
                            resourceMap[key] = agg;
                        }
                        // Per-unit consumption times the scaled quantity; for example, 0.5 per
                        // unit on an item of 12 scaled units adds 6.
                        agg.TotalQuantity += res.Consumption * QtyOf(res.Type);
                    }
                }
            }

            // Material Section
            WriteSectionHeader(ws, row, "I. VẬT LIỆU");
            row++;
            WriteHeader(ws, row, new[] { "STT", "Mã VL", "Tên vật liệu", "ĐV", "Khối lượng", "Đơn giá", "Thành tiền" });
            row++;

            int stt = 1;
            decimal totalMat = 0;
            // Sorting by Name places the percentage row among ordinary materials by its label. The
            // subtotal is accumulated in decimal from each row's double TotalAmount.
            foreach (var mat in resourceMap.Values.Where(a => a.Type == ResourceType.Material).OrderBy(a => a.Name))
            {
                ws.Cell(row, 1).Value = stt++;
                ws.Cell(row, 2).Value = mat.ResourceId;
                ws.Cell(row, 3).Value = mat.Name;
                ws.Cell(row, 4).Value = mat.Unit;
                ws.Cell(row, 5).Value = mat.TotalQuantity;
                ws.Cell(row, 6).Value = mat.UnitPrice;
                ws.Cell(row, 7).Value = mat.TotalAmount;

                // Quantity, price and amount show two decimals here, unlike the whole-unit
                // subtotal.
                ws.Range(row, 5, row, 7).Style.NumberFormat.Format = "#,##0.00";
                totalMat += (decimal)mat.TotalAmount;
                row++;
            }

            ws.Cell(row, 3).Value = "Tổng vật liệu:";
            ws.Cell(row, 7).Value = totalMat;
            ws.Range(row, 1, row, 7).Style.Font.Bold = true;
            ws.Range(row, 1, row, 7).Style.Fill.BackgroundColor = XLColor.LightBlue;
            ws.Cell(row, 7).Style.NumberFormat.Format = "#,##0";
            // Advancing by two leaves one blank row between sections.
            row += 2;

            // Labor Section
            WriteSectionHeader(ws, row, "II. NHÂN CÔNG");
            row++;
            WriteHeader(ws, row, new[] { "STT", "Mã NC", "Tên nhân công", "Bậc thợ", "Số công", "Đơn giá", "Thành tiền" });
            row++;

            stt = 1;
            decimal totalLab = 0;
            foreach (var lab in resourceMap.Values.Where(a => a.Type == ResourceType.Labor).OrderBy(a => a.Name))
            {
                ws.Cell(row, 1).Value = stt++;
                ws.Cell(row, 2).Value = lab.ResourceId;
                ws.Cell(row, 3).Value = lab.Name;
                // Column 4 is headed for worker grade but is always written empty; the labor unit
                // is not output.
                ws.Cell(row, 4).Value = "";
                ws.Cell(row, 5).Value = lab.TotalQuantity;
                ws.Cell(row, 6).Value = lab.UnitPrice;
                ws.Cell(row, 7).Value = lab.TotalAmount;

                ws.Range(row, 5, row, 7).Style.NumberFormat.Format = "#,##0.00";
                totalLab += (decimal)lab.TotalAmount;
                row++;
            }

            ws.Cell(row, 3).Value = "Tổng nhân công:";
            ws.Cell(row, 7).Value = totalLab;
            ws.Range(row, 1, row, 7).Style.Font.Bold = true;
            ws.Range(row, 1, row, 7).Style.Fill.BackgroundColor = XLColor.LightYellow;
            ws.Cell(row, 7).Style.NumberFormat.Format = "#,##0";
            row += 2;

            // Machine Section
            WriteSectionHeader(ws, row, "III. MÁY THI CÔNG");
            row++;
            WriteHeader(ws, row, new[] { "STT", "Mã MTC", "Tên máy", "ĐV", "Số ca", "Đơn giá", "Thành tiền" });
            row++;

            stt = 1;
            decimal totalMac = 0;
            foreach (var mac in resourceMap.Values.Where(a => a.Type == ResourceType.Machine).OrderBy(a => a.Name))
            {
                ws.Cell(row, 1).Value = stt++;
                ws.Cell(row, 2).Value = mac.ResourceId;
                ws.Cell(row, 3).Value = mac.Name;
                ws.Cell(row, 4).Value = mac.Unit;
                ws.Cell(row, 5).Value = mac.TotalQuantity;
                ws.Cell(row, 6).Value = mac.UnitPrice;
                ws.Cell(row, 7).Value = mac.TotalAmount;

                ws.Range(row, 5, row, 7).Style.NumberFormat.Format = "#,##0.00";
                totalMac += (decimal)mac.TotalAmount;
                row++;
            }

            ws.Cell(row, 3).Value = "Tổng máy thi công:";
            ws.Cell(row, 7).Value = totalMac;
            ws.Range(row, 1, row, 7).Style.Font.Bold = true;
            ws.Range(row, 1, row, 7).Style.Fill.BackgroundColor = XLColor.LightPink;
            ws.Cell(row, 7).Style.NumberFormat.Format = "#,##0";
            row += 2;

            // Grand Total
            ws.Cell(row, 3).Value = "TỔNG CHI PHÍ TRỰC TIẾP:";
            // The grand total adds the three decimal subtotals. Resources of any other type are
            // never printed and never counted.
            ws.Cell(row, 7).Value = totalMat + totalLab + totalMac;
            ws.Range(row, 1, row, 7).Style.Font.Bold = true;
            ws.Range(row, 1, row, 7).Style.Font.FontSize = 13;
            ws.Range(row, 1, row, 7).Style.Fill.BackgroundColor = XLColor.LightSteelBlue;
            ws.Cell(row, 7).Style.NumberFormat.Format = "#,##0";

            // Column widths
            ws.Column(1).Width = 6;
            ws.Column(2).Width = 12;
            ws.Column(3).Width = 35;
            ws.Column(4).Width = 12;
            ws.Column(5).Width = 14;
            ws.Column(6).Width = 14;
            ws.Column(7).Width = 16;
        }

        // ===========================================
        // Helper Methods
        // ===========================================
        private static void WriteHeader(IXLWorksheet ws, int row, string[] headers)
        {
            // Writes one bold, gray, centered cell per header starting at column A. The styled
            // range is exactly as wide as the array, so the summary sheet's header spans 4 columns
            // and the detail sheet's 9.
            for (int i = 0; i < headers.Length; i++)
            {
                ws.Cell(row, i + 1).Value = headers[i];
            }
            var headerRange = ws.Range(row, 1, row, headers.Length);
            headerRange.Style.Font.Bold = true;
            headerRange.Style.Fill.BackgroundColor = XLColor.LightGray;
            headerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            headerRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            headerRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        }

        /// <summary>
        /// Banner for a resource section, merged across A to G to match the seven-column tables
        /// below. Styles are set on the first cell, whose formatting the merged area displays.
        /// </summary>
        private static void WriteSectionHeader(IXLWorksheet ws, int row, string text)
        {
            ws.Cell(row, 1).Value = text;
            ws.Range(row, 1, row, 7).Merge();
            ws.Cell(row, 1).Style.Font.Bold = true;
            ws.Cell(row, 1).Style.Font.FontSize = 12;
            ws.Cell(row, 1).Style.Fill.BackgroundColor = XLColor.DarkBlue;
            ws.Cell(row, 1).Style.Font.FontColor = XLColor.White;
        }

        /// <summary>
        /// Rate arrives as already formatted text, or empty, and is written as text. Amount is
        /// written as a number with thousands separators, so only column D holds values Excel can
        /// sum.
        /// </summary>
        private static void WriteRow(IXLWorksheet ws, int row, string stt, string name, string rate, double amount)
        {
            ws.Cell(row, 1).Value = stt;
            ws.Cell(row, 2).Value = name;
            ws.Cell(row, 3).Value = rate;
            ws.Cell(row, 4).Value = amount;
            ws.Cell(row, 4).Style.NumberFormat.Format = "#,##0";
            ws.Cell(row, 4).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            ws.Cell(row, 3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        }

        // Phụ lục đầu mục tư vấn — in màu xám nghiêng để phân biệt với dòng cha
        private static void WriteConsultingSubItemRow(IXLWorksheet ws, int row, string stt,
            string subCode, string workName, string unit, double quantity, double unitPrice, double amount)
        {
            // Quantity gets up to three decimals and price none, both in the current culture; for
            // example, 1234.5 and 85000 become 1,234.5 and 85,000 where a comma groups thousands.
            // The amount itself goes into column D as a number.
            string qtyStr = quantity.ToString("#,##0.###");
            string priceStr = unitPrice.ToString("#,##0");
            // A blank or null unit is dropped, so no extra space appears before the multiplication
            // sign.
            string unitDisplay = string.IsNullOrWhiteSpace(unit) ? "" : " " + unit;
            string desc = $"      {subCode} · {workName} " +
                          $"({qtyStr}{unitDisplay} × {priceStr} đ)";

            ws.Cell(row, 1).Value = stt;
            ws.Cell(row, 2).Value = desc;
            ws.Cell(row, 3).Value = "";
            ws.Cell(row, 4).Value = amount;
            ws.Cell(row, 4).Style.NumberFormat.Format = "#,##0";
            ws.Cell(row, 4).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            // The italic gray styling covers the whole row, not just the written cells.
            ws.Row(row).Style.Font.Italic = true;
            ws.Row(row).Style.Font.FontColor = XLColor.FromArgb(90, 90, 90);
        }

        /// <summary>
        /// Accumulator for one line of the analysis sheet. TotalAmount is computed on each read, so
        /// it always reflects the quantity added so far at the stored unit price.
        /// </summary>
        private class AggregatedResource
        {
            public ResourceType Type { get; set; }
            public string ResourceId { get; set; } = "";
            public string Name { get; set; } = "";
            public string Unit { get; set; } = "";
            public double TotalQuantity { get; set; }
            public double UnitPrice { get; set; }
            public double TotalAmount => TotalQuantity * UnitPrice;
        }
    }
}
