/*
 * Builds printable PDF reports for a construction cost estimate with QuestPDF, with one public
 * Export method per report that writes the finished document to the given path. Each export ends
 * in one of two page builders. RenderMucStyleDocument makes the five-column cost summaries and
 * adds a closing grand-total band. RenderPageShell takes a callback that adds a report-specific
 * table. Both builders share the same A4 page setup, optional faded logo watermark, default or
 * user-defined header, and footer with page numbers, all driven by PdfExportSettings. Tables are
 * filled one cell at a time through CellText, so every row must emit exactly as many cells as its
 * table defines columns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GalvoFen.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace GalvoFen.Services
{
    /// <summary>
    /// Xuất báo cáo dự toán ra PDF bản cứng (dùng QuestPDF Fluent API, in-process, không process ngoài).
    /// Hai kiểu dáng:
    ///  - Bảng tổng hợp mục (MucSummaryRow): Mục 1/2/3/4/5.
    ///  - Bảng đơn giá chi tiết (UnitPriceDetailRow): từng công tác + 3 nhóm VL/NC/MTC.
    /// </summary>
    public class EstimateReportPdfService
    {
        // ── Bảng mã màu (#RRGGBB) ──────────────────────────────────────────
        private const string COLOR_SECTION_BG = "#E8EEF7";
        /// <summary>
        /// Subtotal-level shading, used for resource-group rows, the consulting pre-tax and VAT
        /// lines, the QLDA and contingency base rows, group rows in the material breakdown and
        /// Total-style summary rows.
        /// </summary>
        private const string COLOR_TOTAL_BG   = "#FFF8E1";
        /// <summary>
        /// Shading for closing total rows and for the grand-total band under the summaries; these
        /// rows pair it with COLOR_GRAND_FG text.
        /// </summary>
        private const string COLOR_GRAND_BG   = "#E8F5E9";
        /// <summary>
        /// Also used on its own as the colour for negative price differences and for work-item
        /// amounts in the material breakdown.
        /// </summary>
        private const string COLOR_GRAND_FG   = "#2E7D32";
        /// <summary>
        /// Every table header in the class uses this background with COLOR_HEADER_FG bold text at
        /// FONT_BODY, so all reports share one header look.
        /// </summary>
        private const string COLOR_HEADER_BG  = "#1E70BB";
        private const string COLOR_HEADER_FG  = "#FFFFFF";
        /// <summary>
        /// Colour of the 0.4-point rule under each cell and of the 0.5-point lines under the header
        /// and above the footer.
        /// </summary>
        private const string COLOR_BORDER     = "#D0D8E0";
        /// <summary>
        /// Grey for secondary text: calculation hints, source notes, sub-item rows, symbols in the
        /// detail tables and the footer page counter.
        /// </summary>
        private const string COLOR_MUTED      = "#888888";
        /// <summary>
        /// Colour of the report title, the section headings in the contingency report and the first
        /// line of each custom header column.
        /// </summary>
        private const string COLOR_TITLE      = "#1E3A5F";
        /// <summary>
        /// Highlight for symbols in the summary tables, announced prices, escalation amounts and
        /// the effective QLDA rate.
        /// </summary>
        private const string COLOR_SYMBOL     = "#1976D2";

        // ── Bảng kích cỡ chữ (pt) ──────────────────────────────────────────
        private const float FONT_BODY      = 9f;
        /// <summary>
        /// Totals are sized from this value: the summary band and the contingency grand rows use 11
        /// pt, while most closing table rows use FONT_GRAND - 1, which is 10 pt.
        /// </summary>
        private const float FONT_GRAND     = 11f;
        /// <summary>
        /// Only the default header uses this size. When a custom header is set, the title moves
        /// into the content at a fixed 14 pt.
        /// </summary>
        private const float FONT_TITLE     = 16f;
        /// <summary>
        /// Small size for the project/time line, subtitles, custom header second lines, footer text
        /// and the page counter.
        /// </summary>
        private const float FONT_META      = 8f;
        /// <summary>
        /// Size of the first line in each custom header column.
        /// </summary>
        private const float FONT_HF_USER   = 9f;

        // ── Font families (cross-platform) ─────────────────────────────────
        private const string FONT_FAMILY = "Arial";
        /// <summary>
        /// Monospace family applied to code and symbol cells through CellText's mono flag.
        /// FONT_FAMILY is the default text style for every page.
        /// </summary>
        private const string FONT_MONO   = "Consolas";

        // ════════════════════════════════════════════════════════════════════
        // PUBLIC API — Bảng tổng hợp mục
        // ════════════════════════════════════════════════════════════════════

        public void ExportMucSummary(
            EstimateProject project,
            string filePath,
            IEnumerable<MucSummaryRow> rows,
            PdfExportSettings? settings = null)
        {
            // The total is the Value of the last grand-total row in rows. Only when rows has no
            // such row does it fall back to project.ConstructionCost passed through ReportMoney.R,
            // or 0 with no project. A null project still renders, with the "(không có)"
            // placeholder name and a null regulation code handed to the catalog lookup for the
            // subtitle.
            RenderMucStyleDocument(
                filePath,
                reportTitle: "TH DỰ TOÁN CÔNG TRÌNH",
                projectName: project?.Name ?? "(không có)",
                subtitle: "Theo Phụ lục " + GeneralCostRegulationCatalog.CostMethodDocumentFor(project?.GeneralCostRegulationCode) + " - đơn vị: đồng",
                rows: rows,
                landscape: false,
                grandTotalLabel: "CHI PHÍ XÂY DỰNG HẠNG MỤC (Gxd)",
                grandTotalValue: GrandTotalOr(rows, project?.ConstructionCost ?? 0),
                settings: settings);
        }

        /// <summary>
        /// Same layout and total rule as the section summary. Only the title, the total label and
        /// the fallback figure (ConstructionEstimateCost) differ.
        /// </summary>
        public void ExportCtSummary(
            EstimateProject project,
            string filePath,
            IEnumerable<MucSummaryRow> rows,
            PdfExportSettings? settings = null)
        {
            RenderMucStyleDocument(
                filePath,
                reportTitle: "TỔNG HỢP DỰ TOÁN XÂY DỰNG CÔNG TRÌNH",
                projectName: project?.Name ?? "(không có)",
                subtitle: "Theo Phụ lục " + GeneralCostRegulationCatalog.CostMethodDocumentFor(project?.GeneralCostRegulationCode) + " - đơn vị: đồng",
                rows: rows,
                landscape: false,
                grandTotalLabel: "CHI PHÍ DỰ TOÁN XÂY DỰNG CÔNG TRÌNH (Gxdct)",
                grandTotalValue: GrandTotalOr(rows, project?.ConstructionEstimateCost ?? 0),
                settings: settings);
        }

        /// <summary>
        /// Unlike the summaries above, the total goes through GetGrandTotal, which has no project
        /// fallback, so rows without a grand-total row print 0. The coefficient is shown with three
        /// decimals, so 0.95 appears as 0.950 with the current culture's separator.
        /// </summary>
        public void ExportBidSummary(
            EstimateProject project,
            string filePath,
            IEnumerable<MucSummaryRow> rows,
            double bidCoefficient,
            PdfExportSettings? settings = null)
        {
            RenderMucStyleDocument(
                filePath,
                reportTitle: "TỔNG HỢP GIÁ DỰ THẦU",
                projectName: project?.Name ?? "(không có)",
                subtitle: $"Hệ số dự thầu k = {bidCoefficient:N3}. Đơn vị: đồng",
                rows: rows,
                landscape: false,
                grandTotalLabel: "GIÁ DỰ THẦU (sau thuế, có nhà tạm)",
                grandTotalValue: GetGrandTotal(rows),
                settings: settings);
        }

        /// <summary>
        /// The subtitle only states the allocation share. The allocated amounts must already be in
        /// rows, and the band shows their last grand-total row or 0.
        /// </summary>
        public void ExportConstructionPackage(
            EstimateProject project,
            string filePath,
            IEnumerable<MucSummaryRow> rows,
            PdfExportSettings? settings = null)
        {
            RenderMucStyleDocument(
                filePath,
                reportTitle: "DỰ TOÁN GÓI THẦU XÂY DỰNG",
                projectName: project?.Name ?? "(không có)",
                subtitle: "Gói XD phân bổ theo tỉ trọng G_XD / (G_XD + G_TB + G_QLDA + G_TV + G_K)",
                rows: rows,
                landscape: false,
                grandTotalLabel: "GIÁ DỰ TOÁN GÓI THẦU XÂY DỰNG (G_GTXD)",
                grandTotalValue: GetGrandTotal(rows),
                settings: settings);
        }

        /// <summary>
        /// Mirrors the construction package with the equipment share. The total again comes only
        /// from rows, with no project fallback.
        /// </summary>
        public void ExportEquipmentPackage(
            EstimateProject project,
            string filePath,
            IEnumerable<MucSummaryRow> rows,
            PdfExportSettings? settings = null)
        {
            RenderMucStyleDocument(
                filePath,
                reportTitle: "DỰ TOÁN GÓI THẦU THIẾT BỊ",
                projectName: project?.Name ?? "(không có)",
                subtitle: "Gói TB phân bổ theo tỉ trọng G_TB / (G_XD + G_TB + G_QLDA + G_TV + G_K)",
                rows: rows,
                landscape: false,
                grandTotalLabel: "GIÁ DỰ TOÁN GÓI THẦU THIẾT BỊ (G_GTTB)",
                grandTotalValue: GetGrandTotal(rows),
                settings: settings);
        }

        /// <summary>
        /// This is the only summary that sets lastColumnIsPercent, so RenderMucStyleTable heads the
        /// fifth column as a structure percentage and right-aligns whatever Symbol text each row
        /// carries there. The fallback total is TotalInvestmentCost.
        /// </summary>
        public void ExportTotalInvestment(
            EstimateProject project,
            string filePath,
            IEnumerable<MucSummaryRow> rows,
            PdfExportSettings? settings = null)
        {
            RenderMucStyleDocument(
                filePath,
                reportTitle: "TỔNG MỨC ĐẦU TƯ (V)",
                projectName: project?.Name ?? "(không có)",
                subtitle: "V = G_BT + G_XD + G_TB + G_QLDA + G_TV + G_K + G_DP. Đơn vị: đồng",
                rows: rows,
                landscape: false,
                grandTotalLabel: "TỔNG MỨC ĐẦU TƯ (V)",
                grandTotalValue: GrandTotalOr(rows, project?.TotalInvestmentCost ?? 0),
                settings: settings,
                lastColumnIsPercent: true);
        }

        public void ExportBidTable(
            EstimateProject project,
            string filePath,
            IEnumerable<BidTableRow> rows,
            double bidCoefficient,
            PdfExportSettings? settings = null)
        {
            // The rows are materialised once so the render callback walks a fixed list. A null
            // rows argument gives a table with only its header.
            var rowList = rows?.ToList() ?? new List<BidTableRow>();

            // Landscape page, because the bid table is seven columns wide.
            RenderPageShell(
                filePath,
                reportTitle: "BẢNG DỰ THẦU CHI TIẾT",
                projectName: project?.Name ?? "(không có)",
                subtitle: $"Hệ số dự thầu k = {bidCoefficient:N3}. Đơn vị: đồng",
                landscape: true,
                settings: settings,
                buildContent: col => col.Item().Element(c => RenderBidTable(c, rowList)));
        }

        /// <summary>
        /// QuestPDF places table cells left to right and wraps after the last defined column, so
        /// every branch below must emit exactly seven cells per row. One cell more or fewer would
        /// shift every later row out of its columns.
        /// </summary>
        private void RenderBidTable(IContainer container, List<BidTableRow> rows) =>
            container.Table(tbl =>
            {
                tbl.ColumnsDefinition(cd =>
                {
                    cd.RelativeColumn(0.9f);   // Mã
                    cd.RelativeColumn(3.5f);   // Nội dung
                    cd.RelativeColumn(0.7f);   // ĐVT
                    cd.RelativeColumn(1.0f);   // KL
                    cd.RelativeColumn(1.4f);   // ĐG dự toán
                    cd.RelativeColumn(1.4f);   // ĐG dự thầu
                    cd.RelativeColumn(1.6f);   // Thành tiền
                });

                tbl.Header(hdr =>
                {
                    string[] cols = { "Mã", "Tên công tác", "ĐVT", "Khối lượng",
                                      "ĐG dự toán", "ĐG dự thầu", "Thành tiền" };
                    foreach (var c in cols)
                        hdr.Cell().Background(COLOR_HEADER_BG).Padding(5)
                            .AlignCenter().AlignMiddle()
                            .Text(c).Bold().FontColor(COLOR_HEADER_FG)
                            .FontSize(FONT_BODY);
                });

                foreach (var r in rows)
                {
                    // Grand-total row chiếm toàn bộ cột (chỉ hiện bidTotal ở cột cuối).
                    if (r.IsGrandTotal)
                    {
                        // Grand-total row: only the label (column 2) and the bid amount (column 7)
                        // carry text. The five empty cells are still drawn so the shading spans
                        // the full width, at FONT_BODY + 1, which is 10 pt.
                        CellText(tbl, "",  COLOR_GRAND_BG, false, "",               FONT_BODY + 1,
                                 TextAlign.Center, mono: false);
                        CellText(tbl, r.Content, COLOR_GRAND_BG, true,  COLOR_GRAND_FG, FONT_BODY + 1, TextAlign.Left);
                        CellText(tbl, "",      COLOR_GRAND_BG, false, "",               FONT_BODY + 1, TextAlign.Center);
                        CellText(tbl, "",      COLOR_GRAND_BG, false, "",               FONT_BODY + 1, TextAlign.Right);
                        CellText(tbl, "",      COLOR_GRAND_BG, false, "",               FONT_BODY + 1, TextAlign.Right);
                        CellText(tbl, "",      COLOR_GRAND_BG, false, "",               FONT_BODY + 1, TextAlign.Right);
                        CellText(tbl, r.BidAmount.ToString("N0"),
                                 COLOR_GRAND_BG, true, COLOR_GRAND_FG, FONT_BODY + 1, TextAlign.Right);
                        // Jumps past the regular-row code, so a grand-total row is emitted once,
                        // with its own layout.
                        continue;
                    }

                    string bg = r.IsGrandTotal ? COLOR_GRAND_BG : "";
                    bool bold = r.IsGrandTotal;
                    string fg = r.IsGrandTotal ? COLOR_GRAND_FG : "";
                    float size = r.IsGrandTotal ? FONT_BODY + 1 : FONT_BODY;

                    // Code, content and unit are printed for every regular row. Only the next
                    // three numeric cells depend on HasUnitColumns.
                    CellText(tbl, r.Code,           bg, bold, fg, size, TextAlign.Center, mono: true);
                    CellText(tbl, r.Content,        bg, bold, fg, size);
                    CellText(tbl, r.Unit,           bg, bold, fg, size, TextAlign.Center);

                    // Quantity shows three decimals and both unit prices are whole numbers.
                    // Without unit columns, three empty cells are emitted instead so the bid
                    // amount still lands in column 7.
                    if (r.HasUnitColumns)
                    {
                        CellText(tbl, r.Quantity.ToString("N3"),          bg, bold, fg, size, TextAlign.Right);
                        CellText(tbl, r.EstimateUnitPrice.ToString("N0"), bg, bold, fg, size, TextAlign.Right);
                        CellText(tbl, r.BidUnitPrice.ToString("N0"),      bg, bold, fg, size, TextAlign.Right);
                    }
                    else
                    {
                        CellText(tbl, "", bg, false, "", size, TextAlign.Right);
                        CellText(tbl, "", bg, false, "", size, TextAlign.Right);
                        CellText(tbl, "", bg, false, "", size, TextAlign.Right);
                    }

                    // The bid amount fills the seventh cell of every regular row, whether or not
                    // unit columns were printed.
                    CellText(tbl, r.BidAmount.ToString("N0"), bg, bold, fg, size, TextAlign.Right);
                }
            });

        // ════════════════════════════════════════════════════════════════════
        // PUBLIC API — Bảng đơn giá chi tiết (Mục 1)
        // ════════════════════════════════════════════════════════════════════

        public void ExportUnitPriceDetail(
            EstimateProject project,
            string filePath,
            IEnumerable<UnitPriceDetailRow> rows,
            PdfExportSettings? settings = null)
        {
            // The rows are materialised once, and a null argument yields an empty table under the
            // header.
            var rowList = rows?.ToList() ?? new List<UnitPriceDetailRow>();

            // Landscape layout shared with the other detail reports. The title and project line
            // come from the page header, or from the top of the content when a custom header is
            // set.
            RenderPageShell(
                filePath,
                reportTitle: "BẢNG ĐƠN GIÁ CHI TIẾT",
                projectName: project?.Name ?? "(không có)",
                subtitle: "Chi tiết hao phí Vật liệu - Nhân công - Máy thi công",
                landscape: true,
                settings: settings,
                buildContent: col => col.Item().Element(c => RenderUnitPriceTable(c, rowList)));
        }

        /// <summary>
        /// Six columns. Each row emits six cells, except that the content cell may be the
        /// hand-built two-line cell below instead of a CellText call.
        /// </summary>
        private void RenderUnitPriceTable(IContainer container, List<UnitPriceDetailRow> rows) =>
            container.Table(tbl =>
            {
                tbl.ColumnsDefinition(cd =>
                {
                    cd.RelativeColumn(0.9f);   // Mã (hẹp)
                    cd.RelativeColumn(3.5f);
                    cd.RelativeColumn(0.7f);
                    cd.RelativeColumn(1.1f);
                    cd.RelativeColumn(1.4f);
                    cd.RelativeColumn(1.6f);
                });

                tbl.Header(hdr =>
                {
                    string[] cols = { "Mã", "Nội dung", "ĐVT", "Hao phí",
                                      "Đơn giá", "Thành tiền" };
                    foreach (var c in cols)
                        hdr.Cell().Background(COLOR_HEADER_BG).Padding(5)
                            .AlignCenter().AlignMiddle()
                            .Text(c).Bold().FontColor(COLOR_HEADER_FG)
                            .FontSize(FONT_BODY);
                });

                foreach (var r in rows)
                {
                    // A row starts plain. The if-chain below picks the first flag that matches, so
                    // a row flagged both IsWork and IsWorkTotal gets the work-row style.
                    string bg   = "";
                    bool   bold = false;
                    string fg   = "";
                    float  size = FONT_BODY;

                    // Style theo hàng
                    if (r.IsWork)            { bg = COLOR_SECTION_BG; bold = true; }
                    else if (r.IsResourceGroup) { bg = COLOR_TOTAL_BG; bold = true; }
                    else if (r.IsWorkTotal)  { bg = COLOR_GRAND_BG; bold = true; fg = COLOR_GRAND_FG; }

                    // Mã: chung một cell
                    CellText(tbl, r.Code, bg, bold, fg, size, TextAlign.Center, mono: true);

                    // Nội dung + sourceDocument (italic, muted, dòng dưới)
                    if (r.IsResource && !string.IsNullOrWhiteSpace(r.SourceDocument))
                    {
                        // Cell custom để có 2 dòng (main text + italic muted)
                        IContainer cell = tbl.Cell();
                        // Repeats CellText's background, bottom border, padding and vertical
                        // centring by hand so this cell lines up with its neighbours. Only the
                        // background is taken from the row style here.
                        if (!string.IsNullOrEmpty(bg)) cell = cell.Background(bg);
                        cell = cell
                            .BorderBottom(0.4f)
                            .BorderColor(COLOR_BORDER)
                            .PaddingVertical(3)
                            .PaddingHorizontal(5)
                            .AlignLeft()
                            .AlignMiddle();

                        // Two stacked lines: the content (an empty string when null) at the row
                        // size, then the source document 1.5 pt smaller (9 to 7.5 pt) in grey
                        // italic.
                        cell.Column(c =>
                        {
                            c.Item().Text(r.Content ?? "").FontSize(size);
                            c.Item().Text(r.SourceDocument)
                                .FontSize(size - 1.5f)
                                .FontColor(COLOR_MUTED)
                                .Italic();
                        });
                    }
                    else
                    {
                        // Any other row, including a resource row with a blank source, gets a
                        // single-line content cell in the row style.
                        CellText(tbl, r.Content, bg, bold, fg, size, TextAlign.Left);
                    }

                    CellText(tbl, r.Unit, bg, bold, fg, size, TextAlign.Center);

                    // Hao phí + ĐG + TT: để trống khi không có
                    CellText(tbl, r.HasConsumption ? r.Consumption.ToString("N4") : "",
                             bg, bold, fg, size, TextAlign.Right);
                    // Each numeric cell is printed only when its Has flag is set, so heading rows
                    // stay blank. Unit price and amount are whole numbers, while consumption above
                    // keeps four decimals, so 0.0125 stays 0.0125.
                    CellText(tbl, r.HasUnitPrice ? r.UnitPrice.ToString("N0") : "",
                             bg, bold, fg, size, TextAlign.Right);
                    CellText(tbl, r.HasAmount ? r.Amount.ToString("N0") : "",
                             bg, bold, fg, size, TextAlign.Right);
                }
            });

        // ════════════════════════════════════════════════════════════════════
        // CHI PHÍ TƯ VẤN ĐẦU TƯ — CHI TIẾT
        // ════════════════════════════════════════════════════════════════════

        public void ExportConsultingDetail(
            EstimateProject project,
            string filePath,
            PdfExportSettings? settings = null)
        {
            // Unlike the summaries, this report has no rows argument and reads everything from the
            // project inside RenderConsultingDetailTable.
            RenderPageShell(
                filePath,
                reportTitle: "CHI PHÍ TƯ VẤN ĐẦU TƯ XÂY DỰNG (G_TV) - CHI TIẾT",
                projectName: project?.Name ?? "(không có)",
                subtitle: "Các đầu mục tư vấn đang áp dụng + dự toán chi tiết - đơn vị: đồng",
                landscape: true,
                settings: settings,
                buildContent: col => col.Item().Element(c => RenderConsultingDetailTable(c, project)));
        }

        /// <summary>
        /// Six columns. Each fee produces one highlighted title row, optionally followed by its
        /// sub-items, and the table ends with pre-tax, VAT and after-tax total lines.
        /// </summary>
        private void RenderConsultingDetailTable(IContainer container, EstimateProject project)
        {
            // Lists only active fees with a positive amount that the project counts as in scope.
            // Inside the lambda the project is non-null, because ConsultingFees was reached
            // through it. With no project or no fee list, the table still shows its header and
            // three total rows of 0.
            var fees = project?.ConsultingFees?
                .Where(f => f.IsActive && f.Amount > 0 && project.IsConsultingFeeInScope(f.Code))
                .ToList() ?? new List<ConsultingFeeItem>();

            container.Table(tbl =>
            {
                tbl.ColumnsDefinition(cd =>
                {
                    cd.RelativeColumn(1.0f);   // Mã
                    cd.RelativeColumn(3.8f);   // Tên đầu mục
                    cd.RelativeColumn(0.8f);   // ĐVT
                    cd.RelativeColumn(1.2f);   // Khối lượng
                    cd.RelativeColumn(1.6f);   // Đơn giá
                    cd.RelativeColumn(1.8f);   // Thành tiền
                });

                tbl.Header(hdr =>
                {
                    string[] cols = { "Mã", "Tên đầu mục", "ĐVT", "Khối lượng", "Đơn giá", "Thành tiền" };
                    foreach (var c in cols)
                        hdr.Cell().Background(COLOR_HEADER_BG).Padding(5)
                            .AlignCenter().AlignMiddle()
                            .Text(c).Bold().FontColor(COLOR_HEADER_FG)
                            .FontSize(FONT_BODY);
                });

                // n numbers only the fees that passed the filter, starting at 1. The two sums are
                // built from the same per-row figures that are printed, so the total lines add up
                // to the rows shown.
                int n = 1;
                double totalBeforeVat = 0, totalVat = 0;
                foreach (var f in fees)
                {
                    // Each fee's amount and VAT pass through ReportMoney.R before being added. For
                    // example, fees of 1,000,000 with 80,000 VAT and 500,000 with 40,000 VAT give
                    // totals of 1,500,000, 120,000 and 1,620,000.
                    double before = ReportMoney.R(f.Amount);
                    totalBeforeVat += before;
                    totalVat += ReportMoney.R(f.VatAmount);
                    string bg = COLOR_SECTION_BG;
                    // When the registry returns a source for the code, it is appended to the name
                    // after a middle dot. An empty or null source leaves the bare name.
                    string source = ConsultingFeeRegistry.GetSource(f.Code);
                    string name = string.IsNullOrEmpty(source) ? f.Name : $"{f.Name}  ·  {source}";

                    // Dòng tiêu đề cha (đậm, highlight xanh)
                    CellText(tbl, f.Code, bg, true, "", FONT_BODY, TextAlign.Center, mono: true);
                    // The title cell starts with the running number, so the second listed fee
                    // reads "2. " followed by its name.
                    CellText(tbl, $"{n}. {name}", bg, true, "", FONT_BODY);
                    CellText(tbl, "", bg, true, "", FONT_BODY, TextAlign.Center);     // ĐVT rỗng
                    // Cách tính (italic muted) ở cột khối lượng:
                    string calcText = f.Method switch
                    {
                        ConsultingFeeMethod.PercentRate      => $"{f.BasisValue:N0} × {f.Rate:P3}",
                        ConsultingFeeMethod.PercentOfOtherFee => $"{f.Rate:P0} × {f.BaseFeeDisplay}",
                        _                                     => ""
                    };
                    // The calculation hint goes in the quantity column. PercentRate shows basis ×
                    // rate, and the P format multiplies by 100, so 2,000,000,000 and 0.0125 print
                    // as about 2,000,000,000 × 1.250%. PercentOfOtherFee shows the rate with no
                    // decimals before BaseFeeDisplay. Other methods leave the cell blank.
                    CellText(tbl, calcText, bg, false, COLOR_MUTED, FONT_BODY - 0.5f, TextAlign.Right, italic: true);
                    CellText(tbl, "", bg, true, "", FONT_BODY, TextAlign.Right);      // đơn giá rỗng
                    // The amount printed here is the ReportMoney.R value that was just added to
                    // totalBeforeVat.
                    CellText(tbl, before.ToString("N0"), bg, true, "", FONT_BODY, TextAlign.Right);

                    // Sub-items (chỉ khi Method = SubEstimate)
                    if (f.Method == ConsultingFeeMethod.SubEstimate && f.ShowSubItemsInReport && f.SubItems.Count > 0)
                    {
                        // Sub-items appear only for SubEstimate fees whose ShowSubItemsInReport
                        // flag is set. Their codes are the fee code plus a running index from 1,
                        // such as code + ".1" and code + ".2". Their amounts are printed as stored
                        // and never enter the totals, which use only the fee amount.
                        int ii = 1;
                        foreach (var si in f.SubItems)
                        {
                            string subCode = $"{f.Code}.{ii}";
                            CellText(tbl, subCode, "", false, COLOR_MUTED, FONT_BODY - 0.5f, TextAlign.Center, italic: true, mono: true);
                            // Five leading spaces indent the sub-item name under its fee. The
                            // whole row is grey italic at 8.5 pt.
                            CellText(tbl, $"     {si.WorkName}", "", false, COLOR_MUTED, FONT_BODY - 0.5f, TextAlign.Left, italic: true);
                            CellText(tbl, si.Unit, "", false, COLOR_MUTED, FONT_BODY - 0.5f, TextAlign.Center, italic: true);
                            CellText(tbl, si.Quantity.ToString("N3"), "", false, COLOR_MUTED, FONT_BODY - 0.5f, TextAlign.Right, italic: true);
                            CellText(tbl, si.UnitPrice.ToString("N0"), "", false, COLOR_MUTED, FONT_BODY - 0.5f, TextAlign.Right, italic: true);
                            CellText(tbl, si.Amount.ToString("N0"), "", false, COLOR_MUTED, FONT_BODY - 0.5f, TextAlign.Right, italic: true);
                            ii++;
                        }
                    }

                    // Advances the fee number only after the fee's sub-items, so sub-items never
                    // take a number of their own.
                    n++;
                }

                // Cộng trước thuế + thuế + Tổng — 3 dòng tổng rõ ràng.
                void AddTotalRow(string label, double value)
                {
                    // Local helper for the two subtotal lines. It emits six shaded cells, with the
                    // label in column 2 and the value in column 6.
                    CellText(tbl, "",             COLOR_TOTAL_BG, true, "", FONT_BODY, TextAlign.Center);
                    CellText(tbl, label,          COLOR_TOTAL_BG, true, "", FONT_BODY, TextAlign.Left);
                    CellText(tbl, "",             COLOR_TOTAL_BG, true, "", FONT_BODY, TextAlign.Center);
                    CellText(tbl, "",             COLOR_TOTAL_BG, true, "", FONT_BODY, TextAlign.Right);
                    CellText(tbl, "",             COLOR_TOTAL_BG, true, "", FONT_BODY, TextAlign.Right);
                    CellText(tbl, value.ToString("N0"), COLOR_TOTAL_BG, true, "", FONT_BODY, TextAlign.Right);
                }

                // Pre-tax sum first, then the VAT sum, matching the order in which the after-tax
                // total below adds them.
                AddTotalRow("Cộng trước thuế", totalBeforeVat);
                AddTotalRow("Thuế GTGT (theo thuế suất từng đầu mục)", totalVat);

                // Tổng G_TV sau thuế — nền xanh nhạt, chữ xanh đậm.
                CellText(tbl, "",                 COLOR_GRAND_BG, true, COLOR_GRAND_FG, FONT_GRAND - 1,
                         TextAlign.Center);
                CellText(tbl, "TỔNG CỘNG CHI PHÍ TƯ VẤN (G_TV) - SAU THUẾ", COLOR_GRAND_BG, true, COLOR_GRAND_FG,
                         FONT_GRAND - 1, TextAlign.Left);
                CellText(tbl, "",                 COLOR_GRAND_BG, true, COLOR_GRAND_FG, FONT_GRAND - 1,
                         TextAlign.Center);
                CellText(tbl, "",                 COLOR_GRAND_BG, true, COLOR_GRAND_FG, FONT_GRAND - 1,
                         TextAlign.Right);
                CellText(tbl, "",                 COLOR_GRAND_BG, true, COLOR_GRAND_FG, FONT_GRAND - 1,
                         TextAlign.Right);
                // The after-tax total is computed here from the two running sums rather than read
                // from the project.
                CellText(tbl, (totalBeforeVat + totalVat).ToString("N0"),
                         COLOR_GRAND_BG, true, COLOR_GRAND_FG, FONT_GRAND - 1, TextAlign.Right);
            });
        }

        // ════════════════════════════════════════════════════════════════════
        // G_QLDA — CHI TIẾT
        // ════════════════════════════════════════════════════════════════════

        public void ExportProjectMgmtDetail(
            EstimateProject project,
            string filePath,
            PdfExportSettings? settings = null)
        {
            // Landscape detail of the project-management cost. All figures come from the project,
            // and rows 6 and 7 are added only for a hired consultant.
            RenderPageShell(
                filePath,
                reportTitle: "CHI PHÍ QUẢN LÝ DỰ ÁN (G_QLDA) - CHI TIẾT",
                projectName: project?.Name ?? "(không có)",
                subtitle: "Cơ sở tính (XD + TB) trước thuế × định mức × hệ số. Đơn vị: đồng",
                landscape: true,
                settings: settings,
                buildContent: col => col.Item().Element(c => RenderProjectMgmtDetailTable(c, project)));
        }

        private void RenderProjectMgmtDetailTable(IContainer container, EstimateProject project)
        {
            // With no project every amount becomes 0, while the two factors become 1 so they leave
            // products unchanged.
            double gxd       = project?.ConstructionCostBeforeVatInTmdt ?? 0;
            double gtb       = project?.EquipmentCostBeforeVat ?? 0;
            double basis     = project?.ProjectMgmtBasis ?? 0;
            double ratio     = project?.EquipmentRatioInBasis ?? 0;
            double kTb       = project?.ProjectMgmtHeavyEquipmentFactor ?? 1;
            double kBim      = project?.ProjectMgmtBimFactor ?? 1;
            double gQlda     = project?.ProjectMgmtCost ?? 0;
            // Tỉ lệ phí hiệu lực (đã nhân hệ số) = GQLDA / Basis.
            double effRate   = basis > 0.01 ? gQlda / basis : 0;
            // Tỉ lệ gốc (chưa nhân hệ số) — dùng trong "cách tính" để khỏi bị double-apply:
            //   nQlda = GQLDA / (basis × kTb × kBim), form "gốc × TB × BIM" sẽ tái tạo đúng GQLDA.
            double combined  = kTb * kBim;
            // Example: a basis of 10,000,000,000 and G_QLDA of 240,000,000 give effRate 0.024.
            // With k_TB 1.2 and k_BIM 1, combined is 1.2 and nQlda is 0.02, so the row reads
            // 2.000% × 1.2 × 1, and multiplying back returns 0.024. Both guards turn a near-zero
            // basis or factor product into a rate of 0 instead of dividing by it.
            double nQlda     = combined > 1e-7 ? effRate / combined : 0;
            // The work-type name is shown only as an italic note on the first row. It takes no
            // part in the figures.
            string workType  = project?.WorkTypeDisplayName ?? "";

            // Five columns. Every row below, including the optional rows 6 and 7, emits exactly
            // five cells.
            container.Table(tbl =>
            {
                tbl.ColumnsDefinition(cd =>
                {
                    cd.RelativeColumn(0.5f);   // STT
                    cd.RelativeColumn(3.4f);   // Nội dung
                    cd.RelativeColumn(2.8f);   // Công thức
                    cd.RelativeColumn(1.8f);   // Giá trị
                    cd.RelativeColumn(1.2f);   // Ký hiệu
                });

                tbl.Header(hdr =>
                {
                    string[] cols = { "STT", "Nội dung", "Cách tính", "Giá trị (đ)", "Ký hiệu" };
                    foreach (var c in cols)
                        hdr.Cell().Background(COLOR_HEADER_BG).Padding(5)
                            .AlignCenter().AlignMiddle()
                            .Text(c).Bold().FontColor(COLOR_HEADER_FG)
                            .FontSize(FONT_BODY);
                });

                // ── Loại công trình (tra ma trận theo nhóm × nhóm) ──
                CellText(tbl, "-", COLOR_SECTION_BG, false, COLOR_MUTED, FONT_BODY, TextAlign.Center);
                // Informational row marked "-" rather than numbered. The work type sits in the
                // value column, and the formula and symbol cells are empty.
                CellText(tbl, "Loại công trình (chiều tra ma trận)", COLOR_SECTION_BG, false, "", FONT_BODY);
                CellText(tbl, "", COLOR_SECTION_BG, false, "", FONT_BODY, TextAlign.Right);
                CellText(tbl, workType, COLOR_SECTION_BG, false, COLOR_MUTED, FONT_BODY, TextAlign.Right, italic: true);
                CellText(tbl, "", COLOR_SECTION_BG, false, "", FONT_BODY, TextAlign.Right);

                // ── 1, 2: thành phần cơ sở ──
                CellText(tbl, "1", "", false, "", FONT_BODY, TextAlign.Center);
                CellText(tbl, "Chi phí xây dựng trước thuế", "", false, "", FONT_BODY);
                CellText(tbl, "", "", false, "", FONT_BODY, TextAlign.Right);
                // Rows 1 and 2 show the two pre-tax components with an empty formula cell. Their
                // symbols are referenced as (1)+(2) in row 3.
                CellText(tbl, gxd.ToString("N0"), "", false, "", FONT_BODY, TextAlign.Right);
                CellText(tbl, "G_XD", "", false, COLOR_MUTED, FONT_BODY, TextAlign.Right, italic: true);

                CellText(tbl, "2", "", false, "", FONT_BODY, TextAlign.Center);
                CellText(tbl, "Chi phí thiết bị trước thuế", "", false, "", FONT_BODY);
                CellText(tbl, "", "", false, "", FONT_BODY, TextAlign.Right);
                CellText(tbl, gtb.ToString("N0"), "", false, "", FONT_BODY, TextAlign.Right);
                CellText(tbl, "G_TB", "", false, COLOR_MUTED, FONT_BODY, TextAlign.Right, italic: true);

                // ── 3: Cơ sở tính QLDA ──
                CellText(tbl, "3", COLOR_TOTAL_BG, true, "", FONT_BODY, TextAlign.Center);
                // The equipment share uses one decimal place, so 0.25 reads 25.0%. The value in
                // row 3 is ProjectMgmtBasis as stored, and the formula cell only lists the two
                // addends.
                CellText(tbl, $"Cơ sở tính QLDA (XD + TB, trước thuế); tỉ trọng TB: {ratio:P1}",
                         COLOR_TOTAL_BG, true, "", FONT_BODY);
                CellText(tbl, $"{gxd:N0} + {gtb:N0}", COLOR_TOTAL_BG, false, COLOR_MUTED, FONT_BODY,
                         TextAlign.Right, italic: true);
                CellText(tbl, basis.ToString("N0"), COLOR_TOTAL_BG, true, "", FONT_BODY, TextAlign.Right);
                CellText(tbl, "(1)+(2)", COLOR_TOTAL_BG, false, COLOR_MUTED, FONT_BODY, TextAlign.Right, italic: true);

                // ── 4: Tỉ lệ phí (đã nhân hệ số) ──
                CellText(tbl, "4", "", false, "", FONT_BODY, TextAlign.Center);
                CellText(tbl, "Tỉ lệ QLDA hiệu lực (đã gồm hệ số)", "", false, "", FONT_BODY);
                // {kTb:0.##} prints at most two decimals and drops trailing zeros, so 1.20 shows
                // as 1.2 and 1 as 1. The value cell shows effRate with four decimals in the symbol
                // colour.
                CellText(tbl, $"{nQlda:P3} × {kTb:0.##} × {kBim:0.##}", "", false, COLOR_MUTED, FONT_BODY,
                         TextAlign.Right, italic: true);
                CellText(tbl, effRate.ToString("P4"), "", true, COLOR_SYMBOL, FONT_BODY, TextAlign.Right);
                CellText(tbl, "N×k_TB×k_BIM", "", false, COLOR_MUTED, FONT_BODY, TextAlign.Right, italic: true);

                // ── 5: Tổng G_QLDA ──
                CellText(tbl, "5", COLOR_GRAND_BG, true, COLOR_GRAND_FG, FONT_GRAND - 1, TextAlign.Center);
                CellText(tbl, "CHI PHÍ QUẢN LÝ DỰ ÁN (G_QLDA)", COLOR_GRAND_BG, true, COLOR_GRAND_FG, FONT_GRAND - 1);
                // The formula cell rebuilds the full product from the base rate and both factors.
                // The value is G_QLDA passed through ReportMoney.R rather than the product
                // recomputed.
                CellText(tbl, $"({gxd:N0} + {gtb:N0}) × {nQlda:P3} × {kTb:0.##} × {kBim:0.##}",
                         COLOR_GRAND_BG, false, COLOR_GRAND_FG, FONT_BODY, TextAlign.Right, italic: true);
                CellText(tbl, ReportMoney.R(gQlda).ToString("N0"), COLOR_GRAND_BG, true, COLOR_GRAND_FG,
                         FONT_GRAND - 1, TextAlign.Right);
                CellText(tbl, "G_QLDA", COLOR_GRAND_BG, true, COLOR_GRAND_FG, FONT_GRAND - 1, TextAlign.Right);

                // ── 6, 7: thuê ngoài — thêm GTGT + G_QLDA (sau thuế) ──
                if (project != null && project.ProjectMgmtHiredConsultant)
                {
                    // The VAT shown is project.ProjectMgmtVat as stored. The formula cell only
                    // displays the R-processed G_QLDA times the rate with no decimals. Row 7 adds
                    // the two R-processed values, so a VAT of 19,200,000 on 240,000,000 gives
                    // 259,200,000.
                    double gQldaR = ReportMoney.R(gQlda);
                    double vatR = ReportMoney.R(project.ProjectMgmtVat);
                    CellText(tbl, "6", "", false, "", FONT_BODY, TextAlign.Center);
                    CellText(tbl, "Thuế GTGT (thuê tư vấn quản lý dự án)", "", false, "", FONT_BODY);
                    CellText(tbl, $"{gQldaR:N0} × {project.ProjectMgmtVatRate:P0}", "", false, COLOR_MUTED,
                             FONT_BODY, TextAlign.Right, italic: true);
                    CellText(tbl, vatR.ToString("N0"), "", false, "", FONT_BODY, TextAlign.Right);
                    CellText(tbl, "GTGT", "", false, COLOR_MUTED, FONT_BODY, TextAlign.Right, italic: true);

                    CellText(tbl, "7", COLOR_GRAND_BG, true, COLOR_GRAND_FG, FONT_GRAND - 1, TextAlign.Center);
                    CellText(tbl, "G_QLDA SAU THUẾ (đưa vào tổng mức đầu tư)", COLOR_GRAND_BG, true, COLOR_GRAND_FG, FONT_GRAND - 1);
                    CellText(tbl, "(5)+(6)", COLOR_GRAND_BG, false, COLOR_GRAND_FG, FONT_BODY, TextAlign.Right, italic: true);
                    CellText(tbl, (gQldaR + vatR).ToString("N0"), COLOR_GRAND_BG, true, COLOR_GRAND_FG,
                             FONT_GRAND - 1, TextAlign.Right);
                    // Row 7 reuses the G_QLDA symbol because its after-tax figure is the one
                    // labelled as feeding the total investment.
                    CellText(tbl, "G_QLDA", COLOR_GRAND_BG, true, COLOR_GRAND_FG, FONT_GRAND - 1, TextAlign.Right);
                }
            });
        }

        // ════════════════════════════════════════════════════════════════════
        // CHI PHÍ THIẾT BỊ — CHI TIẾT (tổng hợp 9 khoản)
        // ════════════════════════════════════════════════════════════════════

        public void ExportEquipmentDetail(
            EstimateProject project,
            string filePath,
            PdfExportSettings? settings = null)
        {
            // The subtitle quotes the cost method document for the project's regulation code. The
            // table lists the nine equipment components with their sub-rows.
            RenderPageShell(
                filePath,
                reportTitle: $"CHI PHÍ THIẾT BỊ (G_TB) - CHI TIẾT",
                projectName: project?.Name ?? "(không có)",
                subtitle: "9 thành phần chi phí thiết bị (" +
                          GeneralCostRegulationCatalog.CostMethodDocumentFor(project?.GeneralCostRegulationCode) + ") - đơn vị: đồng",
                landscape: true,
                settings: settings,
                buildContent: col => col.Item().Element(c => RenderEquipmentSummaryTable(c, project)));
        }

        /// <summary>
        /// Four columns. Main component rows and their grey sub-rows are emitted in a fixed order,
        /// followed by one grand-total row.
        /// </summary>
        private void RenderEquipmentSummaryTable(IContainer container, EstimateProject project)
        {
            // baseMsGc (purchase + fabrication) feeds the management and transport hints, and
            // baseTestRun adds installation for the test-run hint. For example, 800,000,000 +
            // 200,000,000 + 100,000,000 gives 1,000,000,000 and 1,100,000,000.
            double baseMsGc = (project?.EquipmentPurchaseTotal ?? 0) + (project?.EquipmentFabricationTotal ?? 0);
            double baseTestRun = baseMsGc + (project?.EquipmentInstallationTotal ?? 0);

            // Each helper below emits exactly four cells per row to match these columns.
            container.Table(tbl =>
            {
                tbl.ColumnsDefinition(cd =>
                {
                    cd.RelativeColumn(1.0f);   // Mã
                    cd.RelativeColumn(3.8f);   // Nội dung (rộng hơn)
                    cd.RelativeColumn(2.6f);   // Cách tính
                    cd.RelativeColumn(2.0f);   // Giá trị
                });

                tbl.Header(hdr =>
                {
                    string[] cols = { "Ký hiệu", "Thành phần chi phí", "Cách tính", "Giá trị" };
                    foreach (var c in cols)
                        hdr.Cell().Background(COLOR_HEADER_BG).Padding(5)
                            .AlignCenter().AlignMiddle()
                            .Text(c).Bold().FontColor(COLOR_HEADER_FG)
                            .FontSize(FONT_BODY);
                });

                // Main component row: bold monospace code, plain name, calculation hint in grey
                // italic at 8.5 pt, and the value as a whole number.
                void AddRow(string code, string name, string calc, double value)
                {
                    CellText(tbl, code,  "", true,  "", FONT_BODY, TextAlign.Center, mono: true);
                    CellText(tbl, name,  "", false, "", FONT_BODY);
                    CellText(tbl, calc,  "", false, COLOR_MUTED, FONT_BODY - 0.5f, TextAlign.Left, italic: true);
                    CellText(tbl, value.ToString("N0"), "", false, "", FONT_BODY, TextAlign.Right);
                }

                // Sub-row: every cell grey italic at 8.5 pt, with the name indented by five spaces
                // so it reads as belonging to the row above.
                void AddSubRow(string code, string name, string formula, double value)
                {
                    CellText(tbl, code,  "", false, COLOR_MUTED, FONT_BODY - 0.5f, TextAlign.Center, italic: true, mono: true);
                    CellText(tbl, $"     {name}", "", false, COLOR_MUTED, FONT_BODY - 0.5f, TextAlign.Left, italic: true);
                    CellText(tbl, formula, "", false, COLOR_MUTED, FONT_BODY - 0.5f, TextAlign.Left, italic: true);
                    CellText(tbl, value.ToString("N0"), "", false, COLOR_MUTED, FONT_BODY - 0.5f, TextAlign.Right, italic: true);
                }

                // Các đầu mục của bảng dự toán riêng (bản quyền / đào tạo) → dòng con.
                void AddDetailRows(string code, IEnumerable<EquipmentCostDetailItem> details)
                {
                    // Detail rows are coded with the parent code plus a running index from 1.
                    // Their formula shows quantity with two decimals, the unit and a whole-number
                    // unit price, such as "3.00 set × 1,200,000".
                    int k = 1;
                    foreach (var d in details)
                    {
                        AddSubRow($"{code}.{k}", d.Name, $"{d.Quantity:N2} {d.Unit} × {d.UnitPrice:N0}", d.Amount);
                        k++;
                    }
                }

                // Các dòng con thuộc một danh mục thiết bị.
                void AddCategoryRow(string code, EquipmentCategory cat)
                {
                    // Picks the project's equipment items of one category, in list order. No
                    // project or no items means no sub-rows, and the main row still stands alone.
                    var items = (project?.EquipmentItems ?? Enumerable.Empty<EquipmentSubItem>())
                        .Where(i => i.Category == cat)
                        .ToList();
                    int k = 1;
                    foreach (var it in items)
                    {
                        string itCode = $"{code}.{k}";
                        // When a labour unit price is set, the formula splits the price into
                        // material and labour parts, such as "2.00 set × (VT 5,000,000 + NC
                        // 300,000)". Either way, the value shown is the item's stored Total.
                        string formula = it.LaborUnitPrice > 0
                            ? $"{it.Quantity:N2} {it.Unit} × (VT {it.UnitPrice:N0} + NC {it.LaborUnitPrice:N0})"
                            : $"{it.Quantity:N2} {it.Unit} × {it.UnitPrice:N0}";
                        AddSubRow(itCode, it.Name, formula, it.Total);
                        k++;
                    }
                }

                string CalcMs()
                {
                    // The hint only describes how the value was obtained. Any override, even 0,
                    // prints "Nhập tay"; otherwise the hint is base × rate with a two-decimal
                    // percent, such as 1,000,000,000 × 2.00%. The row's value is always
                    // EquipmentMgmtCost.
                    double? o = project?.EquipmentMgmtCostOverride;
                    return o.HasValue
                        ? "Nhập tay"
                        : $"{baseMsGc:N0} × {project?.EquipmentMgmtRate ?? 0:P2} (G_MS+G_GC)";
                }

                string CalcTestRun()
                {
                    // Same pattern as the management hint, but with the larger base that includes
                    // installation, such as 1,100,000,000 × 1.50%.
                    double? o = project?.EquipmentTestRunCostOverride;
                    return o.HasValue
                        ? "Nhập tay"
                        : $"{baseTestRun:N0} × {project?.EquipmentTestRunRate ?? 0:P2} (G_MS+G_GC+G_LĐ)";
                }

                string CalcVc()
                {
                    // Transport shares the purchase + fabrication base with the management hint,
                    // and has its own override and rate.
                    double? o = project?.EquipmentTransportCostOverride;
                    return o.HasValue
                        ? "Nhập tay"
                        : $"{baseMsGc:N0} × {project?.EquipmentTransportRate ?? 0:P2} (G_MS+G_GC)";
                }

                string CalcCn()
                {
                    // Khi bật chế độ chi tiết → có bảng con bên dưới; ngược lại là nhập tay.
                    bool detailed = project?.UseDetailedLicensing ?? false;
                    // The label follows UseDetailedLicensing, the same flag that decides below
                    // whether licensing detail rows are listed.
                    return detailed ? "Lập dự toán riêng (Σ đầu mục)" : "Nhập tay";
                }

                string CalcDt()
                {
                    bool detailed = project?.UseDetailedTraining ?? false;
                    // Training mirrors licensing, using UseDetailedTraining for both the label and
                    // the detail rows.
                    return detailed ? "Lập dự toán riêng (Σ đầu mục)" : "Nhập tay";
                }

                // Purchase, fabrication and installation are each followed directly by their
                // category items. The other components are single rows.
                AddRow("G_MS", "Chi phí mua sắm thiết bị", "Σ danh mục", project?.EquipmentPurchaseTotal ?? 0);
                AddCategoryRow("G_MS", EquipmentCategory.Purchase);

                AddRow("G_GC", "Chi phí gia công, chế tạo thiết bị", "Σ danh mục", project?.EquipmentFabricationTotal ?? 0);
                AddCategoryRow("G_GC", EquipmentCategory.Fabrication);

                AddRow("G_QLMSTB", "Chi phí quản lý mua sắm thiết bị", CalcMs(), project?.EquipmentMgmtCost ?? 0);

                AddRow("G_CN", "Chi phí mua bản quyền công nghệ", CalcCn(), project?.EquipmentLicensingCost ?? 0);
                if (project?.UseDetailedLicensing ?? false)
                    AddDetailRows("G_CN", project.LicensingDetailItems);

                AddRow("G_ĐT", "Chi phí đào tạo, chuyển giao công nghệ", CalcDt(), project?.EquipmentTrainingCost ?? 0);
                if (project?.UseDetailedTraining ?? false)
                    AddDetailRows("G_ĐT", project.TrainingDetailItems);

                AddRow("G_LĐ", "Chi phí lắp đặt, thí nghiệm, hiệu chỉnh", "Σ danh mục", project?.EquipmentInstallationTotal ?? 0);
                AddCategoryRow("G_LĐ", EquipmentCategory.Installation);

                AddRow("G_CT", "Chi phí chạy thử thiết bị", CalcTestRun(), project?.EquipmentTestRunCost ?? 0);
                AddRow("G_VC", "Chi phí vận chuyển thiết bị", CalcVc(), project?.EquipmentTransportCost ?? 0);
                // Miscellaneous equipment cost always carries the manual-entry hint, with no
                // formula.
                AddRow("G_K",  "Chi phí khác liên quan thiết bị", "Nhập tay", project?.EquipmentMiscCost ?? 0);

                // Tổng cộng
                CellText(tbl, "G_TB", COLOR_GRAND_BG, true, COLOR_GRAND_FG, FONT_GRAND - 1, TextAlign.Center, mono: true);
                CellText(tbl, "TỔNG CỘNG CHI PHÍ THIẾT BỊ (G_TB)", COLOR_GRAND_BG, true, COLOR_GRAND_FG, FONT_GRAND - 1);
                CellText(tbl, "", COLOR_GRAND_BG, true, COLOR_GRAND_FG, FONT_GRAND - 1, TextAlign.Center);
                // The total prints project.EquipmentCost rather than adding up the rows above.
                CellText(tbl, (project?.EquipmentCost ?? 0).ToString("N0"),
                         COLOR_GRAND_BG, true, COLOR_GRAND_FG, FONT_GRAND - 1, TextAlign.Right);
            });
        }

        // ════════════════════════════════════════════════════════════════════
        // CHI PHÍ KHÁC — CHI TIẾT (templated registry + sub-item Phụ lục VI)
        // ════════════════════════════════════════════════════════════════════

        public void ExportOtherCostDetail(
            EstimateProject project,
            string filePath,
            PdfExportSettings? settings = null)
        {
            // Landscape detail of other costs. Its figures are after VAT, with the pre-VAT amount
            // and rate in separate columns.
            RenderPageShell(
                filePath,
                reportTitle: "CHI PHÍ KHÁC (G_K) - CHI TIẾT",
                projectName: project?.Name ?? "(không có)",
                subtitle: "Các khoản chi phí khác đang áp dụng + dự toán chi tiết - đã gồm VAT từng khoản - đơn vị: đồng",
                landscape: true,
                settings: settings,
                buildContent: col => col.Item().Element(c => RenderOtherCostDetailTable(c, project)));
        }

        private void RenderOtherCostDetailTable(IContainer container, EstimateProject project)
        {
            // Keeps only active items with a positive after-VAT amount. With no project or no
            // list, only the header and the total row appear.
            var items = project?.OtherCostItems
                ?.Where(it => it.IsActive && it.Amount > 0)
                .ToList() ?? new List<OtherCostItem>();

            container.Table(tbl =>
            {
                tbl.ColumnsDefinition(cd =>
                {
                    cd.RelativeColumn(1.0f);   // Mã
                    cd.RelativeColumn(3.4f);   // Tên khoản
                    cd.RelativeColumn(2.4f);   // Cách tính
                    cd.RelativeColumn(1.8f);   // Trước VAT
                    cd.RelativeColumn(0.8f);   // VAT %
                    cd.RelativeColumn(1.8f);   // Sau VAT
                });

                tbl.Header(hdr =>
                {
                    string[] cols = { "Mã", "Tên khoản", "Cách tính", "Trước VAT", "VAT %", "Sau VAT" };
                    foreach (var c in cols)
                        hdr.Cell().Background(COLOR_HEADER_BG).Padding(5)
                            .AlignCenter().AlignMiddle()
                            .Text(c).Bold().FontColor(COLOR_HEADER_FG)
                            .FontSize(FONT_BODY);
                });

                int n = 1;
                // A running sum of after-VAT amounts. It is printed only when there is no project
                // to supply TotalOtherCost.
                double totalAmount = 0;
                foreach (var it in items)
                {
                    totalAmount += it.Amount;
                    string bg = COLOR_SECTION_BG;
                    // When the registry has a source for the item code, it is appended after a
                    // middle dot, as in the consulting table.
                    string source = OtherCostRegistry.GetSource(it.Code);
                    string name = string.IsNullOrEmpty(source) ? it.Name : $"{it.Name}  ·  {source}";

                    // Dòng tiêu đề (đậm, highlight xanh) — đã gồm VAT
                    string calcLabel = it.Method switch
                    {
                        OtherCostMethod.PercentRate  => $"{it.BasisValue:N0} × {it.Rate:P3}",
                        OtherCostMethod.SubEstimate  => "Dự toán riêng",
                        OtherCostMethod.Direct       => "Nhập trực tiếp",
                        _                             => ""
                    };
                    // VatRate is stored as a fraction and shown multiplied by 100 with no
                    // decimals, so 0.1 prints "10%".
                    string vatLabel = $"{it.VatRate * 100:N0}%";
                    // Title row order: code, numbered name, calculation hint, before-VAT amount,
                    // VAT percent, after-VAT amount, giving six cells to match the columns.
                    CellText(tbl, it.Code, bg, true, "", FONT_BODY, TextAlign.Center, mono: true);
                    CellText(tbl, $"{n}. {name}", bg, true, "", FONT_BODY);
                    CellText(tbl, calcLabel, bg, false, COLOR_MUTED, FONT_BODY - 0.5f, TextAlign.Right, italic: true);
                    CellText(tbl, it.AmountBeforeVat.ToString("N0"), bg, true, "", FONT_BODY, TextAlign.Right);
                    CellText(tbl, vatLabel, bg, false, COLOR_MUTED, FONT_BODY - 0.5f, TextAlign.Center);
                    CellText(tbl, it.Amount.ToString("N0"), bg, true, "", FONT_BODY, TextAlign.Right);

                    // Sub-items (chỉ khi Method = SubEstimate) — chữ nghiêng, màu nhạt
                    if (it.Method == OtherCostMethod.SubEstimate && it.SubItems.Count > 0)
                    {
                        // Each sub-item takes a code such as it.Code + ".1". Its quantity, unit
                        // and price are folded into the name cell, its amount sits in the
                        // before-VAT column, and the VAT and after-VAT cells stay empty.
                        int ii = 1;
                        foreach (var si in it.SubItems)
                        {
                            string subCode = $"{it.Code}.{ii}";
                            string detail = $"     {si.WorkName}  ({si.Quantity:N3} {si.Unit} × {si.UnitPrice:N0})";
                            CellText(tbl, subCode, "", false, COLOR_MUTED, FONT_BODY - 0.5f, TextAlign.Center, italic: true, mono: true);
                            CellText(tbl, detail, "", false, COLOR_MUTED, FONT_BODY - 0.5f, TextAlign.Left, italic: true);
                            CellText(tbl, "", "", false, COLOR_MUTED, FONT_BODY - 0.5f, TextAlign.Center, italic: true);
                            CellText(tbl, si.Amount.ToString("N0"), "", false, COLOR_MUTED, FONT_BODY - 0.5f, TextAlign.Right, italic: true);
                            CellText(tbl, "", "", false, COLOR_MUTED, FONT_BODY - 0.5f, TextAlign.Center, italic: true);
                            CellText(tbl, "", "", false, COLOR_MUTED, FONT_BODY - 0.5f, TextAlign.Right, italic: true);
                            ii++;
                        }
                    }

                    n++;
                }

                // Tổng cộng
                CellText(tbl, "", COLOR_GRAND_BG, true, COLOR_GRAND_FG, FONT_GRAND - 1, TextAlign.Center);
                CellText(tbl, "TỔNG CỘNG CHI PHÍ KHÁC (G_K)", COLOR_GRAND_BG, true, COLOR_GRAND_FG, FONT_GRAND - 1);
                CellText(tbl, "", COLOR_GRAND_BG, true, COLOR_GRAND_FG, FONT_GRAND - 1, TextAlign.Center);
                CellText(tbl, "", COLOR_GRAND_BG, true, COLOR_GRAND_FG, FONT_GRAND - 1, TextAlign.Right);
                CellText(tbl, "", COLOR_GRAND_BG, true, COLOR_GRAND_FG, FONT_GRAND - 1, TextAlign.Center);
                // The grand total is project.TotalOtherCost. The running sum is used only when
                // there is no project.
                CellText(tbl, (project?.TotalOtherCost ?? totalAmount).ToString("N0"),
                         COLOR_GRAND_BG, true, COLOR_GRAND_FG, FONT_GRAND - 1, TextAlign.Right);
            });
        }

        // ════════════════════════════════════════════════════════════════════
        // BỒI THƯỜNG, GPMB — CHI TIẾT (tree-item Phụ lục TT 11)
        // ════════════════════════════════════════════════════════════════════

        public void ExportCompensationDetail(
            EstimateProject project,
            string filePath,
            PdfExportSettings? settings = null)
        {
            // Landscape detail of compensation items. Parent rows group the child rows that follow
            // them in list order.
            RenderPageShell(
                filePath,
                reportTitle: "BỒI THƯỜNG, GPMB (G_BT) - CHI TIẾT",
                projectName: project?.Name ?? "(không có)",
                subtitle: "Chi phí bồi thường, hỗ trợ, tái định cư theo Luật Đất đai + NĐ 47/2014/NĐ-CP - không chịu VAT - đơn vị: đồng",
                landscape: true,
                settings: settings,
                buildContent: col => col.Item().Element(c => RenderCompensationDetailTable(c, project)));
        }

        private void RenderCompensationDetailTable(IContainer container, EstimateProject project)
        {
            // Cây bồi thường: lọc chỉ cha + con có trị > 0
            var items = project?.CompensationItems
                ?.Where(it => it.IsParent || (it.IsActive && it.Amount > 0))
                .ToList() ?? new List<CompensationItem>();

            // Six columns. Parent and child branches below each emit six cells.
            container.Table(tbl =>
            {
                tbl.ColumnsDefinition(cd =>
                {
                    cd.RelativeColumn(1.2f);   // Mã
                    cd.RelativeColumn(3.8f);   // Tên khoản
                    cd.RelativeColumn(0.8f);   // ĐVT
                    cd.RelativeColumn(1.6f);   // Khối lượng
                    cd.RelativeColumn(1.8f);   // Đơn giá
                    cd.RelativeColumn(1.8f);   // Thành tiền
                });

                tbl.Header(hdr =>
                {
                    string[] cols = { "Mã", "Tên khoản", "ĐVT", "Khối lượng", "Đơn giá", "Thành tiền" };
                    foreach (var c in cols)
                        hdr.Cell().Background(COLOR_HEADER_BG).Padding(5)
                            .AlignCenter().AlignMiddle()
                            .Text(c).Bold().FontColor(COLOR_HEADER_FG)
                            .FontSize(FONT_BODY);
                });

                // n numbers parent rows only, 1, 2, … in list order. Rows are rendered in stored
                // order, so each child appears under whichever parent precedes it.
                int n = 0;
                int childN = 0;
                foreach (var it in items)
                {
                    if (it.IsParent)
                    {
                        // Parent rows are always listed, even when none of their children pass the
                        // filter. They show only the stored parent amount, with no unit, quantity
                        // or price.
                        n++;
                        childN = 0;
                        // Hạng mục cha — đậm, nền xanh nhạt, mã đậm
                        CellText(tbl, it.Code, COLOR_SECTION_BG, true, "", FONT_BODY, TextAlign.Center, mono: true);
                        CellText(tbl, $"{n}. {it.Name}", COLOR_SECTION_BG, true, "", FONT_BODY);
                        CellText(tbl, "", COLOR_SECTION_BG, true, "", FONT_BODY, TextAlign.Center);
                        CellText(tbl, "", COLOR_SECTION_BG, true, "", FONT_BODY, TextAlign.Right);
                        CellText(tbl, "", COLOR_SECTION_BG, true, "", FONT_BODY, TextAlign.Right);
                        CellText(tbl, it.Amount.ToString("N0"),
                                 COLOR_SECTION_BG, true, "", FONT_BODY, TextAlign.Right);
                    }
                    else
                    {
                        childN++;
                        // Dòng con có mã cha → thụt lề, in nghiêng, mã màu nhạt
                        bool isIdentityMachine = !string.IsNullOrEmpty(it.ParentCode);
                        string indent = isIdentityMachine ? "     " : "";
                        string display = $"{indent}{it.Name}";
                        // The positional isIdentityMachine argument fills CellText's italic
                        // parameter, so codes of rows with a parent code are both grey and italic.
                        CellText(tbl, it.Code, "", false, isIdentityMachine ? COLOR_MUTED : "",
                                 FONT_BODY, TextAlign.Center, isIdentityMachine, mono: true);
                        CellText(tbl, display, "", false, "", FONT_BODY, TextAlign.Left,
                                 italic: isIdentityMachine);
                        CellText(tbl, it.Unit, "", false, COLOR_MUTED, FONT_BODY,
                                 TextAlign.Center);
                        CellText(tbl, it.Quantity.ToString("N3"), "", false, "",
                                 FONT_BODY, TextAlign.Right);
                        CellText(tbl, it.UnitPrice.ToString("N0"), "", false, "",
                                 FONT_BODY, TextAlign.Right);
                        // The child amount is bold so it stands out from the quantity and
                        // unit-price cells beside it.
                        CellText(tbl, it.Amount.ToString("N0"), "", true, "",
                                 FONT_BODY, TextAlign.Right);
                    }
                }

                // Tổng cộng G_BT
                CellText(tbl, "", COLOR_GRAND_BG, true, COLOR_GRAND_FG, FONT_GRAND - 1, TextAlign.Center);
                CellText(tbl, "TỔNG CỘNG BỒI THƯỜNG, GPMB (G_BT)", COLOR_GRAND_BG, true, COLOR_GRAND_FG, FONT_GRAND - 1);
                CellText(tbl, "", COLOR_GRAND_BG, true, COLOR_GRAND_FG, FONT_GRAND - 1, TextAlign.Center);
                CellText(tbl, "", COLOR_GRAND_BG, true, COLOR_GRAND_FG, FONT_GRAND - 1, TextAlign.Right);
                CellText(tbl, "", COLOR_GRAND_BG, true, COLOR_GRAND_FG, FONT_GRAND - 1, TextAlign.Right);
                // The total shows project.TotalCompensationCost, not a sum of the rows listed
                // above.
                CellText(tbl, (project?.TotalCompensationCost ?? 0).ToString("N0"),
                         COLOR_GRAND_BG, true, COLOR_GRAND_FG, FONT_GRAND - 1, TextAlign.Right);
            });
        }

        // ════════════════════════════════════════════════════════════════════
        // CHI PHÍ TRƯỢT GIÁ — CHI TIẾT (Phụ lục VII)
        // ════════════════════════════════════════════════════════════════════

        public void ExportEscalation(
            EstimateProject project,
            string filePath,
            PdfExportSettings? settings = null)
        {
            // totalDeltaG adds the raw escalation amounts without ReportMoney.R. The same figure
            // appears in the subtitle and in the table's total row.
            var yearList = project?.YearlyEscalations?.ToList() ?? new List<YearlyEscalation>();
            double totalDeltaG = yearList.Sum(y => y.EscalationAmount);

            RenderPageShell(
                filePath,
                reportTitle: "DỰ PHÒNG TRƯỢT GIÁ (G_DP2)",
                projectName: project?.Name ?? "(không có)",
                subtitle: $"Theo {GeneralCostRegulationCatalog.CostMethodDocumentFor(project?.GeneralCostRegulationCode)} - tổng ΔG_t = {totalDeltaG:N0} đồng",
                landscape: false,
                settings: settings,
                buildContent: col => col.Item().Element(c => RenderEscalationTable(c, yearList, totalDeltaG)));
        }

        /// <summary>
        /// Shared with the contingency report. The total is passed in rather than summed from rows,
        /// so that report can show its own G_DP2 figure under the same year rows.
        /// </summary>
        private void RenderEscalationTable(IContainer container, List<YearlyEscalation> rows, double totalDeltaG) =>
            container.Table(tbl =>
            {
                tbl.ColumnsDefinition(cd =>
                {
                    cd.RelativeColumn(0.6f);   // Năm
                    cd.RelativeColumn(2.0f);   // V_t
                    cd.RelativeColumn(1.2f);   // I_t
                    cd.RelativeColumn(1.6f);   // ΔG_t
                    cd.RelativeColumn(1.8f);   // Nguồn I
                    cd.RelativeColumn(0.7f);   // Dự báo?
                });

                tbl.Header(hdr =>
                {
                    string[] cols = { "Năm", "Vốn V_t (đồng)", "Tỉ lệ I_t", "ΔG_t (đồng)", "Nguồn", "Dự báo?" };
                    foreach (var c in cols)
                        hdr.Cell().Background(COLOR_HEADER_BG).Padding(5)
                            .AlignCenter().AlignMiddle()
                            .Text(c).Bold().FontColor(COLOR_HEADER_FG)
                            .FontSize(FONT_BODY);
                });

                foreach (var y in rows)
                {
                    float size = FONT_BODY;
                    // One row per year in list order, with six cells matching the columns.
                    CellText(tbl, y.Year.ToString(), "", false, "",
                             size, TextAlign.Center);
                    CellText(tbl, y.CapitalDisbursement.ToString("N0"), "", false, "",
                             size, TextAlign.Right);
                    // The rate shows two decimals after the P format's ×100, so 0.0345 reads
                    // 3.45%. It uses a fixed hex colour.
                    CellText(tbl, y.EscalationRate.ToString("P2"), "", false, "#E65100",
                             size, TextAlign.Right);
                    CellText(tbl, y.EscalationAmount.ToString("N0"), "", true, COLOR_SYMBOL,
                             size, TextAlign.Right);
                    // The source note is one point smaller (8 pt) in grey italic. A null source
                    // prints empty.
                    CellText(tbl, y.Source ?? "", "", false, COLOR_MUTED,
                             size - 1, TextAlign.Left, italic: true);
                    // Forecast years get a check mark, and the others leave the cell blank.
                    CellText(tbl, y.IsForecasted ? "✓" : "", "", false, "",
                             size, TextAlign.Center);
                }

                // Tổng G_DP2
                string bg = COLOR_GRAND_BG;
                string fg = COLOR_GRAND_FG;
                float totalSize = FONT_GRAND - 1;
                // Total row: "Tổng" in the year column, the passed-in total in the ΔG_t column,
                // and the symbol in the source column.
                CellText(tbl, "Tổng", bg, true, fg, totalSize, TextAlign.Center);
                CellText(tbl, "", bg, true, fg, totalSize, TextAlign.Right);
                CellText(tbl, "", bg, true, fg, totalSize, TextAlign.Right);
                CellText(tbl, totalDeltaG.ToString("N0"), bg, true, fg, totalSize, TextAlign.Right);
                CellText(tbl, "G_DP2", bg, true, fg, totalSize, TextAlign.Left, italic: true);
                CellText(tbl, "", bg, true, fg, totalSize, TextAlign.Center);
            });

        // ════════════════════════════════════════════════════════════════════
        // CHI PHÍ DỰ PHÒNG — CHI TIẾT (G_DP = G_DP1 + G_DP2)
        //   G_DP1 = cơ sở dự phòng × tỉ lệ; thành phần cơ sở theo văn bản đang áp dụng.
        //   G_QLDA và G_TV dùng giá trị SAU thuế GTGT.
        // ════════════════════════════════════════════════════════════════════

        public void ExportContingencyDetail(
            EstimateProject project,
            string filePath,
            PdfExportSettings? settings = null)
        {
            // Without a project the list is empty, so the escalation section shows only its header
            // and total.
            var yearList = project?.YearlyEscalations?.ToList() ?? new List<YearlyEscalation>();
            // Snapshot nhóm làm cơ sở dự phòng (đã làm tròn) — dùng cho cả G_DP1 lẫn G_DP2.
            var totals = project != null ? ReportTotals.From(project) : null;
            // With a project, G_DP2 comes from the ReportTotals snapshot. Without one, the
            // fallback sums the escalation amounts after ReportMoney.R.
            double gDp2 = totals?.PriceContingency ?? yearList.Sum(y => (double)ReportMoney.R(y.EscalationAmount));
            // The overall G_DP is read from the snapshot, not added here from G_DP1 and G_DP2. It
            // is 0 without a project.
            double gDp  = totals?.Contingency ?? 0;
            var rule = project?.ContingencyRuleInEffect ?? ContingencyRegulation.Default;
            // A blank DisplayName is replaced by a generic phrase, so the subtitle and the formula
            // note never start with an empty name.
            string regName = string.IsNullOrWhiteSpace(rule.DisplayName) ? "văn bản đang áp dụng" : rule.DisplayName;

            // Portrait page stacking three parts: the G_DP1 heading, formula note and base table;
            // the G_DP2 heading, note and escalation table; then the closing table that combines
            // both.
            RenderPageShell(
                filePath,
                reportTitle: "CHI PHÍ DỰ PHÒNG (G_DP) - CHI TIẾT",
                projectName: project?.Name ?? "(không có)",
                subtitle: $"Theo {regName}: G_DP = G_DP1 + G_DP2. Đơn vị: đồng",
                landscape: false,
                settings: settings,
                buildContent: col =>
                {
                    // ── Phần 1: G_DP1 — khối lượng công việc phát sinh ──
                    col.Item().Text("① Dự phòng cho khối lượng, công việc phát sinh (G_DP1)")
                        .FontColor(COLOR_TITLE).FontSize(FONT_GRAND).Bold();
                    // The formula text comes from the regulation in effect, so the note matches
                    // whichever base components the table below includes.
                    col.Item().PaddingTop(2).PaddingBottom(6)
                        .Text($"{regName}: {rule.FormulaText}. G_QLDA, G_TV là số sau thuế.")
                        .FontColor(COLOR_MUTED).FontSize(FONT_META).Italic();
                    // Bảng cơ sở tính G_DP1.
                    col.Item().Element(c => RenderContingencyQtyTable(c, project, totals, rule));

                    // ── Phần 2: G_DP2 — yếu tố trượt giá ──
                    col.Item().PaddingTop(14).Text("② Dự phòng cho yếu tố trượt giá (G_DP2)")
                        .FontColor(COLOR_TITLE).FontSize(FONT_GRAND).Bold();
                    col.Item().PaddingTop(2).PaddingBottom(6)
                        .Text("G_DP2 = Σ (V_t × I_XDCT,t) theo tiến độ quý/năm và chỉ số giá xây dựng.")
                        .FontColor(COLOR_MUTED).FontSize(FONT_META).Italic();
                    // Reuses the escalation table with gDp2 as its total, so the total row agrees
                    // with the figure carried into the closing table.
                    col.Item().Element(c => RenderEscalationTable(c, yearList, gDp2));

                    // ── Tổng dự phòng ──
                    col.Item().PaddingTop(14).Element(c =>
                        RenderContingencyGrandTable(c, totals?.QuantityContingency ?? 0, gDp2, gDp));
                });
        }

        /// <summary>
        /// Five columns. The component rows, the base row and the G_DP1 row each emit five cells.
        /// </summary>
        private void RenderContingencyQtyTable(IContainer container, EstimateProject project,
            ReportTotals? t, ContingencyRegulation rule) =>
            container.Table(tbl =>
            {
                tbl.ColumnsDefinition(cd =>
                {
                    cd.RelativeColumn(0.5f);
                    cd.RelativeColumn(3.6f);
                    cd.RelativeColumn(2.6f);
                    cd.RelativeColumn(2.0f);
                    cd.RelativeColumn(1.2f);
                });
                tbl.Header(hdr =>
                {
                    string[] cols = { "STT", "Nội dung", "Cách tính", "Giá trị (đ)", "Ký hiệu" };
                    foreach (var c in cols)
                        hdr.Cell().Background(COLOR_HEADER_BG).Padding(5)
                            .AlignCenter().AlignMiddle()
                            .Text(c).Bold().FontColor(COLOR_HEADER_FG)
                            .FontSize(FONT_BODY);
                });

                // Every figure is read from the snapshot and is 0 when none is given. Nothing is
                // recomputed here.
                double gbt  = t?.Compensation ?? 0;
                double gxd  = t?.Construction ?? 0;
                double gtb  = t?.Equipment ?? 0;
                double gqlda = t?.ProjectMgmt ?? 0;
                double gtv  = t?.Consulting ?? 0;
                double gk   = t?.Other ?? 0;
                double basis = t?.ContingencyBase ?? 0;
                double rate = t?.QuantityContingencyRate ?? 0;
                double gDp1 = t?.QuantityContingency ?? 0;

                int n = 0;
                // Collects "(n)" markers for the components actually shown, which later form the
                // base row's formula.
                var used = new List<string>();
                // Mỗi thành phần chỉ hiện khi văn bản áp dụng tính nó vào cơ sở dự phòng.
                void AddComponent(bool include, string name, double val, string sym)
                {
                    // Excluded components take no number, so numbering stays consecutive. With
                    // only compensation and equipment added to construction, the rows are (1)
                    // G_BT, (2) G_XD, (3) G_TB, and the base formula reads (1)+(2)+(3).
                    // Construction is passed true, so it always appears.
                    if (!include) return;
                    n++;
                    used.Add($"({n})");
                    AddPrRow(n.ToString(), name, val, sym);
                }
                AddComponent(rule.BaseIncludesCompensation, "Chi phí bồi thường, hỗ trợ và tái định cư", gbt, "G_BT");
                AddComponent(true, "Chi phí xây dựng", gxd, "G_XD");
                AddComponent(rule.BaseIncludesEquipment, "Chi phí thiết bị", gtb, "G_TB");
                AddComponent(rule.BaseIncludesProjectMgmt, "Chi phí quản lý dự án (sau thuế)", gqlda, "G_QLDA");
                AddComponent(rule.BaseIncludesConsulting, "Chi phí tư vấn đầu tư xây dựng (sau thuế)", gtv, "G_TV");
                AddComponent(rule.BaseIncludesOtherCosts, "Chi phí khác", gk, "G_K");

                // Cộng cơ sở dự phòng (ΣI)
                CellText(tbl, "", COLOR_TOTAL_BG, true, "", FONT_BODY, TextAlign.Center);
                CellText(tbl, "Cộng cơ sở tính dự phòng", COLOR_TOTAL_BG, true, "", FONT_BODY);
                // The formula joins the shown markers with "+". The value is ContingencyBase from
                // the snapshot, not the sum of the component rows.
                CellText(tbl, string.Join("+", used), COLOR_TOTAL_BG, false, COLOR_MUTED, FONT_BODY,
                         TextAlign.Right, italic: true);
                CellText(tbl, basis.ToString("N0"), COLOR_TOTAL_BG, true, "", FONT_BODY, TextAlign.Right);
                CellText(tbl, "ΣI", COLOR_TOTAL_BG, true, COLOR_MUTED, FONT_BODY, TextAlign.Right, italic: true);

                // Final highlighted row — G_DP1
                CellText(tbl, "", COLOR_GRAND_BG, true, COLOR_GRAND_FG, FONT_GRAND - 1, TextAlign.Center);
                CellText(tbl, "DỰ PHÒNG KHỐI LƯỢNG PHÁT SINH (G_DP1)", COLOR_GRAND_BG, true, COLOR_GRAND_FG,
                         FONT_GRAND - 1);
                // The formula shows the rate with one decimal, such as 5,000,000,000 × 10.0%. The
                // value is the snapshot's G_DP1, not that product recomputed.
                CellText(tbl, $"{basis:N0} × {rate:P1}", COLOR_GRAND_BG, false, COLOR_GRAND_FG, FONT_BODY,
                         TextAlign.Right, italic: true);
                CellText(tbl, gDp1.ToString("N0"), COLOR_GRAND_BG, true, COLOR_GRAND_FG, FONT_GRAND - 1,
                         TextAlign.Right);
                CellText(tbl, "G_DP1", COLOR_GRAND_BG, true, COLOR_GRAND_FG, FONT_GRAND - 1, TextAlign.Right);

                // Declared after its first use. C# allows a local function to be called anywhere
                // in its enclosing block. The formula cell of component rows stays blank.
                void AddPrRow(string stt, string name, double val, string sym)
                {
                    CellText(tbl, stt,    "", false, "",                FONT_BODY, TextAlign.Center);
                    CellText(tbl, name,   "", false, "",                FONT_BODY);
                    CellText(tbl, "",     "", false, "",                FONT_BODY, TextAlign.Right);
                    CellText(tbl, val.ToString("N0"), "", false, "",   FONT_BODY, TextAlign.Right);
                    CellText(tbl, sym,    "", false, COLOR_MUTED,       FONT_BODY, TextAlign.Right, italic: true);
                }
            });

        // Tổng dự phòng G_DP = G_DP1 + G_DP2 (2 dòng cơ sở liên kết từ 2 bảng trên).
        private void RenderContingencyGrandTable(IContainer container, double gDp1, double gDp2, double gDp) =>
            container.Table(tbl =>
            {
                // Four columns: two base rows linking the tables above, then the G_DP total at the
                // full 11 pt.
                tbl.ColumnsDefinition(cd =>
                {
                    cd.RelativeColumn(0.5f);
                    cd.RelativeColumn(5.0f);
                    cd.RelativeColumn(2.5f);
                    cd.RelativeColumn(1.3f);
                });
                tbl.Header(hdr =>
                {
                    string[] cols = { "STT", "Nội dung", "Giá trị (đ)", "Ký hiệu" };
                    foreach (var c in cols)
                        hdr.Cell().Background(COLOR_HEADER_BG).Padding(5)
                            .AlignCenter().AlignMiddle()
                            .Text(c).Bold().FontColor(COLOR_HEADER_FG)
                            .FontSize(FONT_BODY);
                });
                CellText(tbl, "1", "", false, "", FONT_BODY, TextAlign.Center);
                CellText(tbl, "Dự phòng cho khối lượng, công việc phát sinh", "", false, "", FONT_BODY);
                CellText(tbl, gDp1.ToString("N0"), "", false, "", FONT_BODY, TextAlign.Right);
                CellText(tbl, "G_DP1", "", false, COLOR_MUTED, FONT_BODY, TextAlign.Right, italic: true);

                CellText(tbl, "2", "", false, "", FONT_BODY, TextAlign.Center);
                CellText(tbl, "Dự phòng cho yếu tố trượt giá", "", false, "", FONT_BODY);
                CellText(tbl, gDp2.ToString("N0"), "", false, "", FONT_BODY, TextAlign.Right);
                CellText(tbl, "G_DP2", "", false, COLOR_MUTED, FONT_BODY, TextAlign.Right, italic: true);

                CellText(tbl, "", COLOR_GRAND_BG, true, COLOR_GRAND_FG, FONT_GRAND, TextAlign.Center);
                CellText(tbl, "CHI PHÍ DỰ PHÒNG (G_DP) = G_DP1 + G_DP2", COLOR_GRAND_BG, true, COLOR_GRAND_FG, FONT_GRAND);
                // Prints the gDp passed in, which comes from the snapshot and is not computed from
                // the two rows above it.
                CellText(tbl, gDp.ToString("N0"), COLOR_GRAND_BG, true, COLOR_GRAND_FG, FONT_GRAND, TextAlign.Right);
                CellText(tbl, "G_DP", COLOR_GRAND_BG, true, COLOR_GRAND_FG, FONT_GRAND, TextAlign.Right);
            });

        /// <summary>
        /// Lấy giá trị dòng Grand-Total cuối cùng trong rows; trả về 0 nếu rows là null
        /// hoặc không có dòng đó.
        /// </summary>
        private static double GetGrandTotal(IEnumerable<MucSummaryRow>? rows)
        {
            // A null sequence gives 0. With several grand-total rows the last one wins, so values
            // 100 then 250 return 250. A sequence without any grand-total row also gives 0.
            if (rows == null) return 0;
            var last = rows.LastOrDefault(r => r.IsGrandTotal);
            return last?.Value ?? 0;
        }

        /// <summary>
        /// Lấy giá trị dòng Grand-Total trong bảng; nếu không có dòng đó, dùng giá trị fallback
        /// trên project (đã làm tròn tiền).
        /// </summary>
        private static double GrandTotalOr(IEnumerable<MucSummaryRow>? rows, double fallback)
        {
            // The fallback is used only when rows is null or has no grand-total row. It goes
            // through ReportMoney.R and is cast back to double, while a found row's Value is
            // returned as is.
            var last = rows?.LastOrDefault(r => r.IsGrandTotal);
            if (last == null)
                return (double)ReportMoney.R(fallback);
            return last.Value;
        }

        // ════════════════════════════════════════════════════════════════════
        // BẢNG HAO PHÍ + TỔNG HỢP VẬT LIỆU / NHÂN CÔNG / MÁY THI CÔNG + CHÊNH LỆCH GIÁ
        // ════════════════════════════════════════════════════════════════════

        /// <summary>
        /// Xuất bảng hao phí vật tư theo từng công tác — landscape A4 (9 cột: STT, Mã hiệu, Tên,
        /// ĐV, Khối lượng, Mức hao phí, Đơn giá, KL hao phí, Thành tiền).
        /// </summary>
        public void ExportMaterialBreakdown(
            EstimateProject project,
            IEnumerable<MaterialBreakdownRow> rows,
            double grandTotal,
            string filePath,
            PdfExportSettings? settings = null)
        {
            // The rows are materialised once for the callback. grandTotal is the caller's figure
            // and is not derived from these rows.
            var rowList = rows?.ToList() ?? new List<MaterialBreakdownRow>();

            // Landscape, because the breakdown table has nine columns.
            RenderPageShell(
                filePath,
                reportTitle: "BẢNG HAO PHÍ VẬT TƯ - CHI TIẾT",
                projectName: project?.Name ?? "(không có)",
                subtitle: "Hao phí VL/NC/MTC theo từng công tác - đơn vị: đồng",
                landscape: true,
                settings: settings,
                buildContent: col => col.Item().Element(
                    c => RenderMaterialBreakdownTable(c, rowList, grandTotal)));
        }

        /// <summary>
        /// Nine columns. Every row, including the closing total, emits nine cells.
        /// </summary>
        private void RenderMaterialBreakdownTable(
            IContainer container, List<MaterialBreakdownRow> rows, double grandTotal)
        {
            container.Table(tbl =>
            {
                tbl.ColumnsDefinition(cd =>
                {
                    cd.RelativeColumn(0.6f);
                    cd.RelativeColumn(1.4f);
                    cd.RelativeColumn(3.6f);
                    cd.RelativeColumn(0.7f);
                    cd.RelativeColumn(1.2f);
                    cd.RelativeColumn(1.2f);
                    cd.RelativeColumn(1.4f);
                    cd.RelativeColumn(1.3f);
                    cd.RelativeColumn(1.6f);
                });

                tbl.Header(hdr =>
                {
                    string[] cols = { "STT", "Mã hiệu", "Tên công tác / Hao phí",
                                      "ĐV", "Khối lượng", "Mức hao phí", "Đơn giá",
                                      "KL hao phí", "Thành tiền" };
                    foreach (var c in cols)
                        hdr.Cell().Background(COLOR_HEADER_BG).Padding(5)
                            .AlignCenter().AlignMiddle()
                            .Text(c).Bold().FontColor(COLOR_HEADER_FG)
                            .FontSize(FONT_BODY);
                });

                foreach (var r in rows)
                {
                    // Work items get section shading, groups get subtotal shading, and other rows
                    // stay plain. Only work items are bold.
                    string bg = r.IsWorkItem ? COLOR_SECTION_BG
                              : (r.IsGroup ? COLOR_TOTAL_BG : "");
                    bool bold = r.IsWorkItem;
                    // Four spaces per level, so Level 2 puts eight spaces before the name. A
                    // negative Level makes the string constructor throw
                    // ArgumentOutOfRangeException.
                    string indent = new string(' ', r.Level * 4);
                    string name = indent + r.Name;

                    CellText(tbl, r.Stt,  bg, bold, "", FONT_BODY, TextAlign.Center);
                    CellText(tbl, r.Code, bg, bold, "", FONT_BODY, TextAlign.Center, mono: true);
                    CellText(tbl, name,   bg, bold, "", FONT_BODY, TextAlign.Left);
                    CellText(tbl, r.Unit, bg, false, "", FONT_BODY, TextAlign.Center);
                    // Each nullable figure prints blank when missing. Quantity keeps three
                    // decimals, norm and total consumption four, and price and amount none.
                    CellText(tbl, r.Quantity.HasValue ? r.Quantity.Value.ToString("N3") : "",
                             bg, false, "", FONT_BODY, TextAlign.Right);
                    CellText(tbl, r.Norm.HasValue ? r.Norm.Value.ToString("N4") : "",
                             bg, false, "", FONT_BODY, TextAlign.Right);
                    CellText(tbl, r.UnitPrice.HasValue ? r.UnitPrice.Value.ToString("N0") : "",
                             bg, false, "", FONT_BODY, TextAlign.Right);
                    CellText(tbl, r.TotalConsumption.HasValue ? r.TotalConsumption.Value.ToString("N4") : "",
                             bg, false, "", FONT_BODY, TextAlign.Right);
                    // Work-item amounts are bold and green, so each work's total stands out from
                    // its resource lines.
                    CellText(tbl, r.Amount.HasValue ? r.Amount.Value.ToString("N0") : "",
                             bg, bold, r.IsWorkItem ? COLOR_GRAND_FG : "", FONT_BODY, TextAlign.Right);
                }

                // Row tổng cộng
                CellText(tbl, "", COLOR_GRAND_BG, true, COLOR_GRAND_FG, FONT_GRAND - 1, TextAlign.Center);
                CellText(tbl, "", COLOR_GRAND_BG, true, COLOR_GRAND_FG, FONT_GRAND - 1, TextAlign.Center);
                CellText(tbl, "TỔNG THÀNH TIỀN", COLOR_GRAND_BG, true, COLOR_GRAND_FG, FONT_GRAND - 1,
                         TextAlign.Left);
                CellText(tbl, "", COLOR_GRAND_BG, true, COLOR_GRAND_FG, FONT_GRAND - 1, TextAlign.Center);
                CellText(tbl, "", COLOR_GRAND_BG, true, COLOR_GRAND_FG, FONT_GRAND - 1, TextAlign.Center);
                CellText(tbl, "", COLOR_GRAND_BG, true, COLOR_GRAND_FG, FONT_GRAND - 1, TextAlign.Center);
                CellText(tbl, "", COLOR_GRAND_BG, true, COLOR_GRAND_FG, FONT_GRAND - 1, TextAlign.Center);
                CellText(tbl, "", COLOR_GRAND_BG, true, COLOR_GRAND_FG, FONT_GRAND - 1, TextAlign.Center);
                // The caller's grandTotal goes in the ninth column. The eight cells before it are
                // shaded blanks apart from the label in column 3.
                CellText(tbl, grandTotal.ToString("N0"),
                         COLOR_GRAND_BG, true, COLOR_GRAND_FG, FONT_GRAND - 1, TextAlign.Right);
            });
        }

        /// <summary>
        /// Bảng tổng hợp vật liệu — tóm tắt từng VL với giá gốc + giá thông báo + chênh lệch.
        /// </summary>
        public void ExportMaterialSummary(
            EstimateProject project,
            IEnumerable<PriceCompareRow> rows,
            double baseTotal,
            double announcedTotal,
            double diffTotal,
            string filePath,
            PdfExportSettings? settings = null)
        {
            // The material, labour and machine summaries differ only in title and two header
            // labels, and all three go through ExportPriceCompare. The named arguments sit in
            // their own parameter positions, so filePath and settings can still follow
            // positionally.
            ExportPriceCompare(project, rows, baseTotal, announcedTotal, diffTotal,
                reportTitle: "BẢNG TỔNG HỢP VẬT LIỆU VÀ CHÊNH LỆCH GIÁ",
                nameHeader: "Tên vật tư",
                announcedHeader: "Giá thông báo",
                filePath, settings);
        }

        public void ExportLaborSummary(
            EstimateProject project,
            IEnumerable<PriceCompareRow> rows,
            double baseTotal,
            double announcedTotal,
            double diffTotal,
            string filePath,
            PdfExportSettings? settings = null)
        {
            // Labour variant: same table, with "Giá hiện tại" heading the announced-price column.
            ExportPriceCompare(project, rows, baseTotal, announcedTotal, diffTotal,
                reportTitle: "BẢNG TỔNG HỢP NHÂN CÔNG VÀ CHÊNH LỆCH GIÁ",
                nameHeader: "Tên nhân công",
                announcedHeader: "Giá hiện tại",
                filePath, settings);
        }

        public void ExportMachineSummary(
            EstimateProject project,
            IEnumerable<PriceCompareRow> rows,
            double baseTotal,
            double announcedTotal,
            double diffTotal,
            string filePath,
            PdfExportSettings? settings = null)
        {
            // Machine variant, with the same column wording as labour.
            ExportPriceCompare(project, rows, baseTotal, announcedTotal, diffTotal,
                reportTitle: "BẢNG TỔNG HỢP MÁY THI CÔNG VÀ CHÊNH LỆCH GIÁ",
                nameHeader: "Tên máy thi công",
                announcedHeader: "Giá hiện tại",
                filePath, settings);
        }

        private void ExportPriceCompare(
            EstimateProject project,
            IEnumerable<PriceCompareRow> rows,
            double baseTotal,
            double announcedTotal,
            double diffTotal,
            string reportTitle,
            string nameHeader,
            string announcedHeader,
            string filePath,
            PdfExportSettings? settings)
        {
            // The three totals come from the caller and are printed as given. The list is only
            // walked for the rows.
            var rowList = rows?.ToList() ?? new List<PriceCompareRow>();
            RenderPageShell(
                filePath,
                reportTitle: reportTitle,
                projectName: project?.Name ?? "(không có)",
                subtitle: "Chênh lệch = Giá thông báo - Giá gốc (theo " +
                          GeneralCostRegulationCatalog.CostMethodDocumentFor(project?.GeneralCostRegulationCode) + "). Đơn vị: đồng",
                landscape: true,
                settings: settings,
                buildContent: col => col.Item().Element(c => RenderPriceCompareTable(
                    c, rowList, nameHeader, announcedHeader,
                    baseTotal, announcedTotal, diffTotal)));
        }

        /// <summary>
        /// Ten columns. Every data row and the closing total emit ten cells.
        /// </summary>
        private void RenderPriceCompareTable(
            IContainer container,
            List<PriceCompareRow> rows,
            string nameHeader,
            string announcedHeader,
            double baseTotal,
            double announcedTotal,
            double diffTotal)
        {
            container.Table(tbl =>
            {
                tbl.ColumnsDefinition(cd =>
                {
                    cd.RelativeColumn(0.6f);   // STT
                    cd.RelativeColumn(1.4f);   // Mã hiệu
                    cd.RelativeColumn(3.0f);   // Tên
                    cd.RelativeColumn(0.7f);   // ĐV
                    cd.RelativeColumn(1.2f);   // Khối lượng
                    cd.RelativeColumn(1.4f);   // Giá gốc
                    cd.RelativeColumn(1.4f);   // Giá thông báo
                    cd.RelativeColumn(1.4f);   // Chênh lệch đơn giá
                    cd.RelativeColumn(1.5f);   // Tổng chênh lệch
                    cd.RelativeColumn(2.0f);   // Nguồn giá
                });

                tbl.Header(hdr =>
                {
                    string[] cols = { "STT", "Mã hiệu", nameHeader, "ĐV", "Khối lượng",
                                      "Giá gốc", announcedHeader, "Chênh lệch ĐG", "Tổng chênh",
                                      "Nguồn giá" };
                    foreach (var c in cols)
                        hdr.Cell().Background(COLOR_HEADER_BG).Padding(5)
                            .AlignCenter().AlignMiddle()
                            .Text(c).Bold().FontColor(COLOR_HEADER_FG)
                            .FontSize(FONT_BODY);
                });

                foreach (var r in rows)
                {
                    // The colour follows the sign of TotalDiff: a fixed red hex when positive,
                    // COLOR_GRAND_FG when negative, grey at zero. The unit-difference cell reuses
                    // the same colour, so both cells agree even if the two values had different
                    // signs.
                    var diffColor = r.TotalDiff > 0 ? "#C62828"   // đỏ tăng
                                  : r.TotalDiff < 0 ? COLOR_GRAND_FG   // xanh giảm
                                  : COLOR_MUTED;

                    CellText(tbl, r.Stt.ToString(), "", false, "",
                             FONT_BODY, TextAlign.Center);
                    CellText(tbl, r.Code, "", false, "", FONT_BODY, TextAlign.Center, mono: true);
                    CellText(tbl, r.Name, "", false, "", FONT_BODY, TextAlign.Left);
                    CellText(tbl, r.Unit, "", false, "", FONT_BODY, TextAlign.Center);
                    CellText(tbl, r.Quantity.ToString("N3"), "", false, "",
                             FONT_BODY, TextAlign.Right);
                    CellText(tbl, r.BasePrice.ToString("N0"), "", false, "",
                             FONT_BODY, TextAlign.Right);
                    CellText(tbl, r.AnnouncedPrice.ToString("N0"), "", false, COLOR_SYMBOL,
                             FONT_BODY, TextAlign.Right);
                    CellText(tbl, r.UnitDiff.ToString("N0"), "", false, diffColor,
                             FONT_BODY, TextAlign.Right);
                    CellText(tbl, r.TotalDiff.ToString("N0"), "", true, diffColor,
                             FONT_BODY, TextAlign.Right);
                    // The source document and price location are merged by PriceSourceLabeler into
                    // one grey italic cell, half a point smaller.
                    CellText(tbl,
                             PriceSourceLabeler.Combine(r.SourceDocument, r.PriceSourceLocation),
                             "", false, COLOR_MUTED, FONT_BODY - 0.5f, TextAlign.Left, italic: true);
                }

                // Tổng cộng
                CellText(tbl, "", COLOR_GRAND_BG, true, COLOR_GRAND_FG, FONT_GRAND - 1,
                         TextAlign.Center);
                CellText(tbl, "", COLOR_GRAND_BG, true, COLOR_GRAND_FG, FONT_GRAND - 1,
                         TextAlign.Center);
                CellText(tbl, "TỔNG CỘNG", COLOR_GRAND_BG, true, COLOR_GRAND_FG, FONT_GRAND - 1,
                         TextAlign.Left);
                CellText(tbl, "", COLOR_GRAND_BG, true, COLOR_GRAND_FG, FONT_GRAND - 1,
                         TextAlign.Center);
                CellText(tbl, "", COLOR_GRAND_BG, true, COLOR_GRAND_FG, FONT_GRAND - 1,
                         TextAlign.Center);
                // Totals sit under the base price (column 6), announced price (column 7) and total
                // difference (column 9). The per-unit difference column stays blank.
                CellText(tbl, baseTotal.ToString("N0"), COLOR_GRAND_BG, true, COLOR_GRAND_FG,
                         FONT_GRAND - 1, TextAlign.Right);
                CellText(tbl, announcedTotal.ToString("N0"), COLOR_GRAND_BG, true, COLOR_GRAND_FG,
                         FONT_GRAND - 1, TextAlign.Right);
                CellText(tbl, "", COLOR_GRAND_BG, true, COLOR_GRAND_FG, FONT_GRAND - 1,
                         TextAlign.Center);
                CellText(tbl, diffTotal.ToString("N0"), COLOR_GRAND_BG, true, COLOR_GRAND_FG,
                         FONT_GRAND - 1, TextAlign.Right);
                CellText(tbl, "", COLOR_GRAND_BG, true, COLOR_GRAND_FG, FONT_GRAND - 1,
                         TextAlign.Center);
            });
        }

        // ════════════════════════════════════════════════════════════════════
        // INTERNAL — QuestPDF rendering helpers
        // ════════════════════════════════════════════════════════════════════

        private void RenderMucStyleDocument(
            string filePath,
            string reportTitle,
            string projectName,
            string? subtitle,
            IEnumerable<MucSummaryRow> rows,
            bool landscape,
            string? grandTotalLabel,
            double? grandTotalValue,
            PdfExportSettings? settings,
            bool lastColumnIsPercent = false)
        {
            // Sets QuestPDF's process-wide license type before each document is built. The setting
            // is global, so it also applies to any other QuestPDF use in the process.
            QuestPDF.Settings.License = LicenseType.Professional;

            // Materialised so the table is built from a fixed list. Null rows give an empty table,
            // with the grand-total band still shown.
            var rowList = rows?.ToList() ?? new List<MucSummaryRow>();

            // Resolve user settings
            bool hasCustomHeader = settings != null && HasCustomHeader(settings);
            // A header or footer counts as custom as soon as any one of its text fields is
            // non-blank. A null settings object means both are defaults.
            bool hasCustomFooter = settings != null && HasCustomFooter(settings);

            byte[]? logoBytes = null;
            // The logo is read only when UseLogo is set and the path exists. A failed read leaves
            // logoBytes null, and the pages simply have no watermark.
            if (settings?.UseLogo == true && !string.IsNullOrWhiteSpace(settings.LogoFilePath)
                && File.Exists(settings.LogoFilePath))
            {
                try { logoBytes = File.ReadAllBytes(settings.LogoFilePath); }
                catch { logoBytes = null; } // load-fail → fallback default
            }

            // GeneratePdf builds the whole document and writes it to filePath. Exceptions from
            // layout or writing are not caught here and reach the caller.
            Document.Create(container =>
            {
                container.Page(page =>
                {
                    // A4 in the chosen orientation, with a 25-point margin on every side and the
                    // body font as the default text style.
                    page.Size(landscape ? PageSizes.A4.Landscape() : PageSizes.A4.Portrait());
                    page.Margin(25);
                    page.DefaultTextStyle(x => x.FontSize(FONT_BODY).FontFamily(FONT_FAMILY));

                    // Watermark (logo) ở lớp foreground
                    if (logoBytes != null && settings != null)
                    {
                        // The foreground layer is drawn above the content on every page. This is
                        // why the logo is faded beforehand rather than placed behind the tables.
                        page.Foreground().Element(bg => RenderLogoWatermark(bg, logoBytes, settings));
                    }

                    // Custom or default header
                    if (hasCustomHeader)
                    {
                        // The header repeats on every page. A custom header shows only the user's
                        // lines, so the title is added to the content below.
                        page.Header().Element(h => RenderCustomHeader(h, settings!));
                    }
                    else
                    {
                        page.Header().Element(h => RenderDefaultHeader(h, reportTitle, projectName, subtitle));
                    }

                    // Custom or default footer
                    page.Footer().Element(f => RenderFooter(f, settings, hasCustomFooter));

                    // Six points of padding separate the table from the header rule.
                    page.Content().PaddingTop(6).Column(col =>
                    {
                        // With a custom header the title and project name are written once, at the
                        // start of the content, at a fixed 14 pt. Unlike the default header they
                        // do not repeat on later pages.
                        if (hasCustomHeader)
                        {
                            // Khi có header tùy chỉnh, vẫn render Reporttitle + Project bên trong content
                            // (vì Header chỉ chứa Line1/Line2 người dùng, không có TITLE)
                            col.Item().PaddingBottom(8).Text(text =>
                            {
                                text.Span(reportTitle).FontColor(COLOR_TITLE).FontSize(14).Bold();
                                text.Span("   •   Công trình: " + projectName).FontColor(COLOR_MUTED).FontSize(FONT_META);
                            });
                        }
                        // Bảng tổng hợp
                        col.Item().Element(c => RenderMucStyleTable(c, rowList, lastColumnIsPercent));
                        // Grand-total row
                        if (grandTotalLabel != null && grandTotalValue.HasValue)
                        {
                            // The grand-total band sits outside the table. The label takes the
                            // remaining width and the amount sits in a fixed 180-point
                            // right-aligned slot with the "đồng" suffix, both at 11 pt. It appears
                            // only when both label and value are given.
                            col.Item().PaddingTop(6).Background(COLOR_GRAND_BG).Padding(8).Row(row =>
                            {
                                row.RelativeItem(1)
                                    .Text(grandTotalLabel).FontColor(COLOR_GRAND_FG).FontSize(FONT_GRAND)
                                    .Bold();
                                row.ConstantItem(180)
                                    .AlignRight()
                                    .Text($"{grandTotalValue.Value:N0} đồng")
                                    .FontColor(COLOR_GRAND_FG).FontSize(FONT_GRAND)
                                    .Bold();
                            });
                        }
                    });
                });
            }).GeneratePdf(filePath);
        }

        /// <summary>
        /// Render Page shell chung: watermark logo (foreground) + Header (Default hoặc Custom)
        /// + Footer (Default: page num; Custom: 3 cột + page num). Content do callback fill.
        /// </summary>
        private void RenderPageShell(
            string filePath,
            string reportTitle,
            string projectName,
            string? subtitle,
            bool landscape,
            PdfExportSettings? settings,
            Action<ColumnDescriptor> buildContent)
        {
            // Mirrors the page setup of RenderMucStyleDocument, including the global license,
            // header and footer choice and logo loading, but leaves the content to the callback.
            QuestPDF.Settings.License = LicenseType.Professional;

            bool hasCustomHeader = settings != null && HasCustomHeader(settings);
            bool hasCustomFooter = settings != null && HasCustomFooter(settings);

            byte[]? logoBytes = null;
            if (settings?.UseLogo == true && !string.IsNullOrWhiteSpace(settings.LogoFilePath)
                && File.Exists(settings.LogoFilePath))
            {
                try { logoBytes = File.ReadAllBytes(settings.LogoFilePath); }
                catch { logoBytes = null; }
            }

            Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(landscape ? PageSizes.A4.Landscape() : PageSizes.A4.Portrait());
                    page.Margin(25);
                    page.DefaultTextStyle(x => x.FontSize(FONT_BODY).FontFamily(FONT_FAMILY));

                    if (logoBytes != null && settings != null)
                    {
                        page.Foreground().Element(bg => RenderLogoWatermark(bg, logoBytes, settings));
                    }

                    if (hasCustomHeader)
                        page.Header().Element(h => RenderCustomHeader(h, settings!));
                    else
                        page.Header().Element(h => RenderDefaultHeader(h, reportTitle, projectName, subtitle));

                    page.Footer().Element(f => RenderFooter(f, settings, hasCustomFooter));

                    page.Content().PaddingTop(6).Column(col =>
                    {
                        if (hasCustomHeader)
                        {
                            col.Item().PaddingBottom(8).Text(text =>
                            {
                                text.Span(reportTitle).FontColor(COLOR_TITLE).FontSize(14).Bold();
                                text.Span("   •   Công trình: " + projectName).FontColor(COLOR_MUTED).FontSize(FONT_META);
                            });
                        }
                        // The callback adds its own items to the content column after the optional
                        // title line, so a report can stack several headings and tables.
                        buildContent(col);
                    });
                });
            }).GeneratePdf(filePath);
        }

        /// <summary>
        /// Default header: the title at 16 pt, a line with project name and export time, the
        /// subtitle only when non-empty, and a 0.5-point rule.
        /// </summary>
        private void RenderDefaultHeader(IContainer container, string reportTitle, string projectName, string? subtitle)
        {
            container.Column(col =>
            {
                col.Item().Text(reportTitle).FontColor(COLOR_TITLE).FontSize(FONT_TITLE).Bold();
                col.Item().Text(text =>
                {
                    text.Span("Công trình: ").FontColor(COLOR_MUTED).FontSize(FONT_META);
                    text.Span(projectName).SemiBold().FontSize(FONT_META);
                    // The export time uses the local machine clock, formatted as day/month/year
                    // and 24-hour time.
                    text.Span($"   •   Xuất lúc: {DateTime.Now:dd/MM/yyyy HH:mm}").FontColor(COLOR_MUTED).FontSize(FONT_META);
                });
                if (!string.IsNullOrEmpty(subtitle))
                {
                    col.Item().PaddingTop(2)
                        .Text(subtitle).FontColor(COLOR_MUTED).FontSize(FONT_META).Italic();
                }
                col.Item().PaddingTop(6).LineHorizontal(0.5f).LineColor(COLOR_BORDER);
            });
        }

        private void RenderCustomHeader(IContainer container, PdfExportSettings s)
        {
            // Each weight has a floor of 0.05. Weights of 0, 2 and 1 become 0.05, 2 and 1, so the
            // left column keeps about 1.6% of the width instead of vanishing.
            float wL = (float)Math.Max(0.05, s.HeaderColLeftWeight);
            float wC = (float)Math.Max(0.05, s.HeaderColCenterWeight);
            float wR = (float)Math.Max(0.05, s.HeaderColRightWeight);

            container.Column(col =>
            {
                col.Item().Row(row =>
                {
                    // Each column prints its first line semi-bold at 9 pt and its second line in
                    // dark grey at 8 pt, skipping blank lines. The three columns align left,
                    // centre and right.
                    row.RelativeItem(wL).Column(c =>
                    {
                        if (!string.IsNullOrWhiteSpace(s.HeaderLeftLine1))
                            c.Item().Text(s.HeaderLeftLine1).FontColor(COLOR_TITLE).SemiBold().FontSize(FONT_HF_USER);
                        if (!string.IsNullOrWhiteSpace(s.HeaderLeftLine2))
                            c.Item().Text(s.HeaderLeftLine2).FontColor("#444").FontSize(FONT_META);
                    });
                    row.RelativeItem(wC).Column(c =>
                    {
                        if (!string.IsNullOrWhiteSpace(s.HeaderCenterLine1))
                            c.Item().AlignCenter().Text(s.HeaderCenterLine1).FontColor(COLOR_TITLE).SemiBold().FontSize(FONT_HF_USER);
                        if (!string.IsNullOrWhiteSpace(s.HeaderCenterLine2))
                            c.Item().AlignCenter().Text(s.HeaderCenterLine2).FontColor("#444").FontSize(FONT_META);
                    });
                    row.RelativeItem(wR).Column(c =>
                    {
                        if (!string.IsNullOrWhiteSpace(s.HeaderRightLine1))
                            c.Item().AlignRight().Text(s.HeaderRightLine1).FontColor(COLOR_TITLE).SemiBold().FontSize(FONT_HF_USER);
                        if (!string.IsNullOrWhiteSpace(s.HeaderRightLine2))
                            c.Item().AlignRight().Text(s.HeaderRightLine2).FontColor("#444").FontSize(FONT_META);
                    });
                });
                col.Item().PaddingTop(6).LineHorizontal(0.5f).LineColor(COLOR_BORDER);
            });
        }

        private void RenderFooter(IContainer container, PdfExportSettings? s, bool hasCustomFooter)
        {
            // Custom footer weights get the same 0.05 floor, and the default footer uses three
            // equal columns. s! is dereferenced only when hasCustomFooter is true, and callers set
            // that flag only for a non-null settings object.
            float wL = hasCustomFooter ? (float)Math.Max(0.05, s!.FooterColLeftWeight) : 1f;
            float wC = hasCustomFooter ? (float)Math.Max(0.05, s!.FooterColCenterWeight) : 1f;
            float wR = hasCustomFooter ? (float)Math.Max(0.05, s!.FooterColRightWeight) : 1f;

            container.Column(col =>
            {
                col.Item().PaddingBottom(4).LineHorizontal(0.5f).LineColor(COLOR_BORDER);
                col.Item().Row(row =>
                {
                    row.RelativeItem(wL).Text(text =>
                    {
                        if (hasCustomFooter && !string.IsNullOrWhiteSpace(s!.FooterLeft))
                            text.Span(s.FooterLeft).FontColor("#444").FontSize(FONT_META);
                    });
                    row.RelativeItem(wC).AlignCenter().Text(text =>
                    {
                        if (hasCustomFooter && !string.IsNullOrWhiteSpace(s!.FooterCenter))
                            text.Span(s.FooterCenter).FontColor("#444").FontSize(FONT_META);
                    });
                    // The right column always ends with the page counter, "Trang 2 / 5" for the
                    // second of five pages. When user text is set for this column, it comes first,
                    // followed by a bullet separator.
                    row.RelativeItem(wR).AlignRight().Text(text =>
                    {
                        if (hasCustomFooter && !string.IsNullOrWhiteSpace(s!.FooterRight))
                        {
                            text.Span(s.FooterRight).FontColor("#444").FontSize(FONT_META);
                            text.Span("   •   ").FontColor(COLOR_MUTED).FontSize(FONT_META);
                        }
                        text.Span("Trang ").FontColor(COLOR_MUTED).FontSize(FONT_META);
                        text.CurrentPageNumber().FontColor(COLOR_MUTED).FontSize(FONT_META);
                        text.Span(" / ").FontColor(COLOR_MUTED).FontSize(FONT_META);
                        text.TotalPages().FontColor(COLOR_MUTED).FontSize(FONT_META);
                    });
                });
            });
        }

        /// <summary>
        /// Cache ảnh logo đã làm mờ theo (originalLength, opacity-rounded) tránh decode/encode mỗi page.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, byte[]> _fadedLogoCache
            = new System.Collections.Generic.Dictionary<string, byte[]>();

        /// <summary>
        /// Render watermark logo (lớp foreground): góc trên phải, góc dưới phải hoặc giữa trang.
        /// Logo opacity [0..1] — fade bằng SkiaSharp ColorMatrix (alpha channel × opacity).
        /// </summary>
        private void RenderLogoWatermark(IContainer container, byte[] logoBytes, PdfExportSettings s)
        {
            // LogoWidthPercent is held between 0.15 and 0.85, and opacity between 0.05 and 1, so
            // an opacity of 0 still leaves a faint logo.
            double scale = Math.Clamp(s.LogoWidthPercent, 0.15, 0.85);
            float opacity = (float)Math.Clamp(s.LogoOpacity, 0.05, 1.0);

            // Áp opacity bằng cách làm mờ sẵn bytes PNG.
            var fadedBytes = GetFadedLogoBytes(logoBytes, opacity);
            // The image is built from the pre-faded bytes. When fading fails, these are the
            // original bytes, shown at full opacity.
            var image = Image.FromBinaryData(fadedBytes);

            IContainer positioned;
            switch (s.LogoPosition)
            {
                case LogoPosition.TopRight:
                    // The corner positions are pushed 60 points from the top or bottom edge of the
                    // layer and 40 from its right edge.
                    positioned = container.AlignRight().AlignTop().PaddingTop(60).PaddingRight(40);
                    break;
                case LogoPosition.BottomRight:
                    positioned = container.AlignRight().AlignBottom().PaddingBottom(60).PaddingRight(40);
                    break;
                case LogoPosition.Center:
                default:
                    // Center is also the fallback for any LogoPosition value not listed.
                    positioned = container.AlignCenter().AlignMiddle();
                    break;
            }
            // 545 equals the A4 portrait width of about 595 points minus the two 25-point margins.
            // A width of 0.5 therefore gives 272.5 points, and landscape pages use the same base.
            positioned.Width((float)(scale * 545)).Image(image);
        }

        /// <summary>
        /// Pre-fade PNG bytes một lần (cache) — apply ColorMatrix scale alpha channel.
        /// Lỗi decode/encode → trả về ảnh gốc.
        /// </summary>
        private static byte[] GetFadedLogoBytes(byte[] original, float opacity)
        {
            // The key combines the byte length with the opacity rounded to two decimals. Opacities
            // 0.301 and 0.304 therefore share one entry, and a stored result is reused across
            // pages and exports for the life of the process.
            string key = original.Length + ":" + Math.Round(opacity, 2);
            if (_fadedLogoCache.TryGetValue(key, out var cached))
                return cached;

            byte[]? result = null;
            try
            {
                using var bmp = SkiaSharp.SKBitmap.Decode(original);
                // An image that does not decode, or has no size, returns the original bytes before
                // anything is stored. That case is retried on every call.
                if (bmp == null || bmp.Width <= 0 || bmp.Height <= 0)
                    return original;
                // A same-size RGBA surface with premultiplied alpha, cleared to transparent, so
                // only the faded logo pixels end up in the output.
                using var dstSurface = SkiaSharp.SKSurface.Create(
                    new SkiaSharp.SKImageInfo(bmp.Width, bmp.Height,
                        SkiaSharp.SKColorType.Rgba8888, SkiaSharp.SKAlphaType.Premul));
                var dst = dstSurface.Canvas;
                dst.Clear(SkiaSharp.SKColors.Transparent);
                // A 4×5 colour matrix. The first three rows copy red, green and blue unchanged,
                // and the fourth multiplies alpha by the opacity, so at 0.3 a fully opaque pixel
                // ends at 30% alpha. The fifth column adds no offset.
                using var matrix = SkiaSharp.SKColorFilter.CreateColorMatrix(new float[]
                {
                    1, 0, 0, 0, 0,
                    0, 1, 0, 0, 0,
                    0, 0, 1, 0, 0,
                    0, 0, 0, opacity, 0
                });
                using var paint = new SkiaSharp.SKPaint { ColorFilter = matrix, IsAntialias = true };
                dst.DrawBitmap(bmp, 0, 0, paint);
                dst.Flush();
                using var img = dstSurface.Snapshot();
                // The result is re-encoded as PNG so the reduced alpha survives. An empty encode
                // result falls back to the original bytes.
                using var data = img.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
                result = data.ToArray();
                if (result == null || result.Length == 0) result = original;
            }
            catch
            {
                // Any exception during fading falls back to the original bytes. That result is
                // stored under the key, so the same failure is not retried.
                result = original;
            }
            _fadedLogoCache[key] = result!;
            return result!;
        }

        /// <summary>
        /// Five columns, shared by every summary export. The row style comes from StyleFor, with
        /// extra emphasis on grand-total values.
        /// </summary>
        private void RenderMucStyleTable(
            IContainer container,
            List<MucSummaryRow> rows,
            bool lastColumnIsPercent = false)
        {
            container.Table(tbl =>
            {
                tbl.ColumnsDefinition(cd =>
                {
                    cd.RelativeColumn(0.5f);   // STT
                    cd.RelativeColumn(3.0f);   // Content
                    cd.RelativeColumn(2.5f);   // Formula
                    cd.RelativeColumn(1.4f);   // Value
                    // The fifth column widens from 0.8 to 1.0 when it holds percentages, with a
                    // matching header label.
                    cd.RelativeColumn(lastColumnIsPercent ? 1.0f : 0.8f);   // Symbol / %
                });

                string lastHead = lastColumnIsPercent ? "Cơ cấu (%)" : "Ký hiệu";
                tbl.Header(hdr =>
                {
                    string[] cols = { "STT", "Nội dung chi phí", "Cách tính", "Giá trị", lastHead };
                    foreach (var c in cols)
                        hdr.Cell().Background(COLOR_HEADER_BG).Padding(5)
                            .AlignCenter().AlignMiddle()
                            .Text(c).Bold().FontColor(COLOR_HEADER_FG)
                            .FontSize(FONT_BODY);
                });

                foreach (var r in rows)
                {
                    // The row's RowStyle sets background, weight, text colour and size for all
                    // five cells, except for the tweaks to the formula, value and last cells
                    // below.
                    var (bg, bold, fg, size) = StyleFor(r.RowStyle);

                    CellText(tbl, r.Stt, bg, bold, fg, size, TextAlign.Center);
                    CellText(tbl, r.Content, bg, bold, fg, size);
                    // The formula cell is never bold, whatever the row style, and is always
                    // italic.
                    CellText(tbl, r.Formula, bg, false, fg, size, TextAlign.Left, italic: true);

                    // A row without a value shows a blank cell. On grand-total rows the value is
                    // bold, green and one point larger, so the GrandTotal style's 10 pt becomes 11
                    // pt.
                    string valueStr = r.HasValue ? r.Value.ToString("N0") : "";
                    CellText(tbl, valueStr,
                             bg, bold || r.IsGrandTotal,
                             r.IsGrandTotal ? COLOR_GRAND_FG : fg,
                             r.IsGrandTotal ? size + 1 : size,
                             TextAlign.Right);

                    // Percent mode right-aligns the last cell in the row colour. Otherwise symbols
                    // are centred in monospace, and rows with no text colour of their own get the
                    // symbol blue.
                    if (lastColumnIsPercent)
                        CellText(tbl, r.Symbol, bg, bold, fg, size, TextAlign.Right);
                    else
                        CellText(tbl, r.Symbol, bg, bold,
                                 string.IsNullOrEmpty(fg) ? COLOR_SYMBOL : fg,
                                 size, TextAlign.Center, mono: true);
                }
            });
        }

        // ── HELPERS ───────────────────────────────────────────────────────

        private static bool HasCustomHeader(PdfExportSettings s) =>
            !string.IsNullOrWhiteSpace(s.HeaderLeftLine1)
            || !string.IsNullOrWhiteSpace(s.HeaderLeftLine2)
            || !string.IsNullOrWhiteSpace(s.HeaderCenterLine1)
            || !string.IsNullOrWhiteSpace(s.HeaderCenterLine2)
            || !string.IsNullOrWhiteSpace(s.HeaderRightLine1)
            || !string.IsNullOrWhiteSpace(s.HeaderRightLine2);

        /// <summary>
        /// The footer counts as custom when any of its three text fields is non-blank. The page
        /// counter is printed either way.
        /// </summary>
        private static bool HasCustomFooter(PdfExportSettings s) =>
            !string.IsNullOrWhiteSpace(s.FooterLeft)
            || !string.IsNullOrWhiteSpace(s.FooterCenter)
            || !string.IsNullOrWhiteSpace(s.FooterRight);

        /// <summary>
        /// Section rows are shaded and bold, Item rows bold, Detail rows plain, Total rows bold on
        /// the subtotal shade, and GrandTotal rows green on green at 10 pt. Any other value gets
        /// the plain Detail look.
        /// </summary>
        private (string bg, bool bold, string fg, float size) StyleFor(SummaryRowStyle st)
        {
            switch (st)
            {
                case SummaryRowStyle.Section:
                    return (COLOR_SECTION_BG, true, "", FONT_BODY);
                case SummaryRowStyle.Item:
                    return ("", true, "", FONT_BODY);
                case SummaryRowStyle.Detail:
                    return ("", false, "", FONT_BODY);
                case SummaryRowStyle.Total:
                    return (COLOR_TOTAL_BG, true, "", FONT_BODY);
                case SummaryRowStyle.GrandTotal:
                    return (COLOR_GRAND_BG, true, COLOR_GRAND_FG, FONT_GRAND - 1);
                default:
                    return ("", false, "", FONT_BODY);
            }
        }

        /// <summary>
        /// Vẽ một ô text có border, padding sẵn, với style tùy chọn.
        /// </summary>
        private void CellText(
            TableDescriptor tbl,
            string text,
            string bg,
            bool bold,
            string fg,
            float size,
            TextAlign align = TextAlign.Left,
            bool italic = false,
            bool mono = false)
        {
            // Each call claims the next free cell of the table in row order. The order of calls
            // alone decides which column a value lands in.
            IContainer cell = tbl.Cell();

            // An empty bg leaves the cell without a background, which is how plain rows are drawn.
            if (!string.IsNullOrEmpty(bg))
                cell = cell.Background(bg);

            cell = cell
                .BorderBottom(0.4f)
                .BorderColor(COLOR_BORDER)
                .PaddingVertical(3)
                .PaddingHorizontal(5);

            // The horizontal alignment follows the argument, and the text is always vertically
            // centred. Unlisted values fall back to left alignment.
            IContainer container = align switch
            {
                TextAlign.Center => cell.AlignCenter().AlignMiddle(),
                TextAlign.Right  => cell.AlignRight().AlignMiddle(),
                _                => cell.AlignLeft().AlignMiddle()
            };

            // Null text becomes an empty string, so the cell is still drawn and the row keeps its
            // column count.
            var t = container.Text(text ?? "").FontSize(size);
            if (bold) t.Bold();
            if (italic) t.Italic();
            if (mono) t.FontFamily(FONT_MONO);

            // Màu chữ từ mã hex; mã không hợp lệ thì giữ màu mặc định.
            if (!string.IsNullOrEmpty(fg))
            {
                // The colour is converted separately for each cell, so an unusable colour string
                // affects only the cell it was passed to.
                try { t.FontColor((QuestPDF.Infrastructure.Color)fg); }
                catch { } // bad color string → giữ giá trị mặc định
            }
        }

        /// <summary>
        /// Alignment trong ô bảng — không dùng QuestPDF.TextAlignment vì nó chỉ dành
        /// cho alignment trong text-paragraph, không dùng được cho cell positioning.
        /// </summary>
        private enum TextAlign { Left, Center, Right }
    }
}
