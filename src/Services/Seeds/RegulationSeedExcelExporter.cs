/*
 * Builds an .xlsx workbook with ClosedXML from one regulation record and its rate rows in
 * MasterDbContext, then saves it to the given path. Each of the three public exports finds the
 * regulation by code and throws if it is missing. It then loads that regulation's rate rows and
 * writes a _Meta sheet in first position, then one or more matrix sheets, and appends a _Guide
 * sheet last before saving. Matrix sheets share one layout: a merged title in row 1, labels in row
 * 2, raw threshold numbers in row 3 and one work-type row per rate row from row 4. Sheets with no
 * thresholds fall back to a blank template with a fixed threshold set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using GalvoFen.Models;

namespace GalvoFen.Services.Seeds
{
    /// <summary>
    /// Export một chế độ (G_TV / G_QLDA / G_K) từ master.db ra file .xlsx
    /// theo schema 1.0.
    ///
    /// ▷ Dùng cho:
    ///   • Backup regulation hiện hữu trước khi sửa tay
    ///   • Tạo seed mới (xuất baseline → sửa → import lại)
    /// </summary>
    public sealed class RegulationSeedExcelExporter
    {
        /// <summary>
        /// Held for the lifetime of the exporter; the constructor rejects null so every export can
        /// query it without checks.
        /// </summary>
        private readonly MasterDbContext _db;
        public RegulationSeedExcelExporter(MasterDbContext db)
            => _db = db ?? throw new ArgumentNullException(nameof(db));

        public void ExportConsulting(string regulationCode, string outputPath)
        {
            var reg = _db.ConsultingRegulations.FirstOrDefault(r => r.Code == regulationCode)
                ?? throw new InvalidOperationException($"Không tìm thấy ConsultingRegulation '{regulationCode}'.");

            // All fee definitions are loaded, not only those used by this regulation, so each
            // definition gets its own sheet, ordered by SortOrder.
            var feeDefs = _db.ConsultingFeeDefinitions.OrderBy(d => d.SortOrder).ToList();
            // Materialised once so the per-fee filter below runs in memory instead of issuing one
            // query per definition.
            var tables = _db.ConsultingRateTables
                .Where(t => t.RegulationCode == regulationCode)
                .ToList();

            // Disposed when the method returns, which is after SaveAs has written the file.
            using var wb = new XLWorkbook();
            WriteMetaSheet(wb, reg.Code, reg.DisplayName, reg.EffectiveDate, reg.SortOrder, reg.IsActive, reg.Notes);

            foreach (var def in feeDefs)
            {
                // A definition with no BasisType is labelled and named as G_XD; an empty string is
                // kept and then drops the suffix in MakeSheetName.
                var basis = def.BasisType ?? "G_XD";
                // Names must differ across definitions, since a workbook cannot hold two sheets
                // with one name: G_TV.01 and G_TV01 both give G_TV01_G_XD.
                var sheetName = MakeSheetName(def.Code, basis);
                var cellsForFee = tables.Where(c => c.FeeCode == def.Code).ToList();

                // Fees with no rate rows still get a template sheet, with the source column
                // prefilled as "RegulationCode (FeeCode)".
                if (cellsForFee.Count == 0)
                {
                    WriteEmptyMatrixSheet(wb, sheetName,
                        $"{def.Code} - {def.Name}  ·  Basis: {basis}",
                        $"{reg.Code} ({def.Code})");
                    continue;
                }

                WriteMatrixSheet(wb, sheetName,
                    $"{def.Code} - {def.Name}  ·  Basis: {basis}",
                    cellsForFee.Select(c => new RowForExport
                    {
                        WorkType = c.WorkTypeKey,
                        InterpolationMode = c.InterpolationMode,
                        SourceDocument = c.SourceDocument,
                        Brackets = c.GetBrackets().Select(b => (b.Threshold, b.Rate)).ToList()
                    }).ToList());
            }

            WriteGuideSheet(wb, $"Ma trận Tư vấn (G_TV) - {reg.DisplayName}");
            wb.SaveAs(outputPath);
        }

        public void ExportProjectMgmt(string regulationCode, string outputPath)
        {
            // Same lookup contract as ExportConsulting: an unknown code throws before any workbook
            // is created.
            var reg = _db.ProjectMgmtRegulations.FirstOrDefault(r => r.Code == regulationCode)
                ?? throw new InvalidOperationException($"Không tìm thấy ProjectMgmtRegulation '{regulationCode}'.");
            var tables = _db.ProjectMgmtRateTables.Where(t => t.RegulationCode == regulationCode).ToList();

            using var wb = new XLWorkbook();
            WriteMetaSheet(wb, reg.Code, reg.DisplayName, reg.EffectiveDate, reg.SortOrder, reg.IsActive, reg.Notes);
            // Everything goes on one fixed "QLDA" sheet; with no rows the matrix writer produces
            // the blank template instead.
            WriteMatrixSheet(wb, "QLDA", $"Quản lý dự án (G_QLDA) - {reg.DisplayName}",
                tables.Select(c => new RowForExport
                {
                    WorkType = c.WorkTypeKey,
                    InterpolationMode = c.InterpolationMode,
                    SourceDocument = c.SourceDocument,
                    Brackets = c.GetBrackets().Select(b => (b.Threshold, b.Rate)).ToList()
                }).ToList());
            WriteGuideSheet(wb, $"Ma trận Quản lý dự án (G_QLDA) - {reg.DisplayName}");

            wb.SaveAs(outputPath);
        }

        public void ExportOtherCost(string regulationCode, string outputPath)
        {
            var reg = _db.OtherCostRegulations.FirstOrDefault(r => r.Code == regulationCode)
                ?? throw new InvalidOperationException($"Không tìm thấy OtherCostRegulation '{regulationCode}'.");
            // If this list is empty no grouping happens, so the workbook holds only _Meta and
            // _Guide.
            var tables = _db.OtherCostRateTables.Where(t => t.RegulationCode == regulationCode).ToList();

            using var wb = new XLWorkbook();
            WriteMetaSheet(wb, reg.Code, reg.DisplayName, reg.EffectiveDate, reg.SortOrder, reg.IsActive, reg.Notes);

            // Schema: 1 sheet/khoản G_K.
            var perCode = tables.GroupBy(c => c.OtherCostCode).OrderBy(g => g.Key);
            foreach (var g in perCode)
            {
                var sheetName = MakeOtherCostSheetName(g.Key);
                WriteMatrixSheet(wb, sheetName,
                    $"{g.Key} - Other Cost",
                    g.Select(c => new RowForExport
                    {
                        WorkType = c.WorkTypeKey,
                        InterpolationMode = c.InterpolationMode,
                        SourceDocument = c.SourceDocument,
                        Brackets = c.GetBrackets().Select(b => (b.Threshold, b.Rate)).ToList()
                    }).ToList());
            }

            WriteGuideSheet(wb, $"Ma trận Chi phí khác (G_K) - {reg.DisplayName}");

            wb.SaveAs(outputPath);
        }

        // ── Sheet writers ────────────────────────────────────────────────

        private static void WriteMetaSheet(IXLWorkbook wb,
            string code, string displayName, DateTime effDate, int sortOrder, bool isActive, string? notes)
        {
            // Inserted at position 1 so _Meta stays the first tab even though the matrix sheets
            // are added after it.
            var ws = wb.Worksheets.Add("_Meta", 1);
            ws.Cell(1, 1).Value = "Key";
            ws.Cell(1, 2).Value = "Value";
            ws.Cell(1, 3).Value = "Mô tả (chỉ đọc)";
            var headerRange = ws.Range(1, 1, 1, 3);
            headerRange.Style.Font.Bold = true;
            headerRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#DEEBF7");
            headerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

            // Nine key/value/description rows, written to rows 2 to 10 under the header; SourceUrl
            // and Checksum are always exported empty.
            var rows = new (string, object, string)[]
            {
                ("RegulationCode",   code,        "Mã ngắn không dấu - khóa neo trong DB"),
                ("DisplayName",      displayName, "Tên hiển thị đầy đủ"),
                ("EffectiveDate",    effDate == DateTime.MinValue ? "" : effDate.ToString("yyyy-MM-dd"), "ISO yyyy-MM-dd"),
                ("SortOrder",        sortOrder,   "Càng lớn càng mới"),
                ("IsActive",         isActive,    "true = còn hiệu lực"),
                ("SourceUrl",        "",          "Link văn bản gốc"),
                ("Notes",            notes ?? "", "Ghi chú tự do"),
                ("ImporterVersion",  "1.0",       "Version schema file Excel"),
                ("Checksum",         "",          "(Auto-fill khi commit)")
            };

            for (int i = 0; i < rows.Length; i++)
            {
                int r = i + 2;
                ws.Cell(r, 1).Value = rows[i].Item1;
                ws.Cell(r, 1).Style.Font.Bold = true;
                ws.Cell(r, 1).Style.Fill.BackgroundColor = XLColor.FromHtml("#F2F2F2");
                // Typed cases keep booleans and integers as native Excel values; a null string
                // matches no type pattern and lands in default, becoming an empty cell.
                switch (rows[i].Item2)
                {
                    case bool bv:        ws.Cell(r, 2).Value = bv; break;
                    case int iv:         ws.Cell(r, 2).Value = iv; break;
                    case string sv:      ws.Cell(r, 2).Value = sv; break;
                    default:             ws.Cell(r, 2).Value = rows[i].Item2?.ToString() ?? ""; break;
                }
                ws.Cell(r, 3).Value = rows[i].Item3;
                ws.Cell(r, 3).Style.Font.Italic = true;
                ws.Cell(r, 3).Style.Font.FontColor = XLColor.FromHtml("#666666");
            }

            ws.Column(1).Width = 22;
            ws.Column(2).Width = 35;
            ws.Column(3).Width = 55;

            // Row count plus one covers the header, so the border spans rows 1 to 10.
            ws.Range(1, 1, rows.Length + 1, 3).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            ws.Range(1, 1, rows.Length + 1, 3).Style.Border.InsideBorder  = XLBorderStyleValues.Thin;

            ws.SheetView.FreezeRows(1);
        }

        private static void WriteMatrixSheet(
            IXLWorkbook wb, string sheetName, string titleHint, List<RowForExport> cellsForSheet)
        {
            // Threshold union across all rows in this sheet
            var thresholds = cellsForSheet.SelectMany(c => c.Brackets.Select(b => b.Threshold))
                                          .Distinct().OrderBy(t => t).ToList();

            // Happens when no row has any bracket, including when the row list itself is empty.
            if (thresholds.Count == 0)
            {
                // No thresholds -> still export a blank styled sheet
                WriteEmptyMatrixSheet(wb, sheetName, titleHint, "");
                return;
            }

            var ws = wb.Worksheets.Add(sheetName);

            // Title / hint row (rows 2-3 will be the header)
            ws.Cell(1, 1).Value = $"💡 {titleHint}";
            ws.Cell(1, 1).Style.Font.Italic = true;
            ws.Cell(1, 1).Style.Fill.BackgroundColor = XLColor.FromHtml("#FFF4E5");
            // Two leading columns (code, name), one per threshold, and two trailing (mode,
            // source): three thresholds give 7 columns for the merged title.
            int usedCols = 2 + thresholds.Count + 2;
            ws.Range(1, 1, 1, usedCols).Merge();

            // Header row (row 2)
            ws.Cell(2, 1).Value = "WorkType";
            ws.Cell(2, 2).Value = "WorkTypeName";
            for (int i = 0; i < thresholds.Count; i++)
                ws.Cell(2, 3 + i).Value = FormatThresholdLabel(thresholds[i]);
            ws.Cell(2, 3 + thresholds.Count).Value = "InterpolationMode";
            ws.Cell(2, 3 + thresholds.Count + 1).Value = "SourceDocument";

            var hdrRange = ws.Range(2, 1, 2, 3 + thresholds.Count + 1);
            hdrRange.Style.Font.Bold = true;
            hdrRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#DEEBF7");
            hdrRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

            // Units row (row 3)
            ws.Cell(3, 1).Value = "(VND)";
            ws.Cell(3, 1).Style.Font.Italic = true;
            for (int i = 0; i < thresholds.Count; i++)
            {
                // Exact threshold values are written here because labels can round (1.2e9 and
                // 1.4e9 both read "1 tỷ").
                ws.Cell(3, 3 + i).Value = thresholds[i];
                ws.Cell(3, 3 + i).Style.NumberFormat.Format = "#,##0";
                ws.Cell(3, 3 + i).Style.Font.Italic = true;
            }

            // Data rows (starting at row 4)
            // Thứ tự hiển thị ưu tiên DD → CN → GT → NN → HT → *.
            string[] workTypeOrder = ["DD", "CN", "GT", "NN", "HT", "*"];
            // Known codes sort by their position in workTypeOrder, any other code after them,
            // alphabetically. HT, XX, DD, AB come out as DD, HT, AB, XX.
            var sortedCells = cellsForSheet
                .OrderBy(c =>
                {
                    int idx = Array.IndexOf(workTypeOrder, c.WorkType);
                    return idx < 0 ? 999 : idx;
                })
                .ThenBy(c => c.WorkType).ToList();
            for (int i = 0; i < sortedCells.Count; i++)
            {
                int r = 4 + i;
                var c = sortedCells[i];
                ws.Cell(r, 1).Value = c.WorkType;
                ws.Cell(r, 1).Style.Font.Bold = true;
                ws.Cell(r, 2).Value = GetWorkTypeName(c.WorkType);

                // Thresholds within one row must be unique; ToDictionary throws on a duplicate
                // key.
                var byThreshold = c.Brackets.ToDictionary(b => b.Threshold, b => b.Rate);
                for (int j = 0; j < thresholds.Count; j++)
                {
                    int cc = 3 + j;
                    // A threshold that this row lacks but another row has leaves the cell blank.
                    if (byThreshold.TryGetValue(thresholds[j], out var rate))
                    {
                        ws.Cell(r, cc).Value = rate;
                        // Excel's percent format multiplies by 100 for display, so a stored rate
                        // of 0.0125 shows as 1.250% while the cell keeps 0.0125.
                        ws.Cell(r, cc).Style.NumberFormat.Format = "0.000%";
                    }
                }

                // A null mode is exported as Linear, matching the RowForExport default.
                ws.Cell(r, 3 + thresholds.Count).Value     = c.InterpolationMode ?? "Linear";
                ws.Cell(r, 3 + thresholds.Count + 1).Value = c.SourceDocument ?? "";
            }

            // Formatting
            ws.Column(1).Width = 12;
            ws.Column(2).Width = 22;
            for (int j = 0; j < thresholds.Count; j++) ws.Column(3 + j).Width = 12;
            ws.Column(3 + thresholds.Count).Width     = 16;
            ws.Column(3 + thresholds.Count + 1).Width = 40;

            // Add borders to the data block (rows 2..3 + data)
            var dataRange = ws.Range(2, 1, 4 + sortedCells.Count - 1, 3 + thresholds.Count + 1);
            dataRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            dataRange.Style.Border.InsideBorder  = XLBorderStyleValues.Thin;
            // Keeps the code and name columns plus the title, header and units rows visible while
            // scrolling.
            ws.SheetView.FreezeColumns(2);
            ws.SheetView.FreezeRows(3);
        }

        private static void WriteEmptyMatrixSheet(IXLWorkbook wb, string sheetName, string titleHint, string sourceDocDefault)
        {
            // Fallback when a sheet has no data — create header only so user knows it's there.
            var commonThresh = new double[] { 1.5e10, 2e10, 5e10, 1e11, 2e11, 5e11, 1e12, 2e12, 5e12, 1e13, 2e13, 3e13 };
            // The catch-all "*" row is not included in the template, only the five named work
            // types.
            var workTypes = new[] { "DD", "CN", "GT", "NN", "HT" };
            // Only WorkType is read from these rows below; the other fields are written from the
            // parameters directly.
            var rowsForExport = workTypes.Select(g => new RowForExport
            {
                WorkType = g,
                InterpolationMode = "Linear",
                SourceDocument = sourceDocDefault,
                Brackets = new List<(double, double)>()
            }).ToList();
            var ws = wb.Worksheets.Add(sheetName);
            ws.Cell(1, 1).Value = $"💡 {titleHint}";
            ws.Cell(1, 1).Style.Font.Italic = true;
            ws.Cell(1, 1).Style.Fill.BackgroundColor = XLColor.FromHtml("#FFF4E5");
            // Twelve thresholds give 2 + 12 + 2 = 16 columns for the merged title.
            int usedCols = 2 + commonThresh.Length + 2;
            ws.Range(1, 1, 1, usedCols).Merge();
            ws.Cell(2, 1).Value = "WorkType";
            ws.Cell(2, 2).Value = "WorkTypeName";
            for (int i = 0; i < commonThresh.Length; i++)
                ws.Cell(2, 3 + i).Value = FormatThresholdLabel(commonThresh[i]);
            ws.Cell(2, 3 + commonThresh.Length).Value = "InterpolationMode";
            ws.Cell(2, 3 + commonThresh.Length + 1).Value = "SourceDocument";
            var h = ws.Range(2, 1, 2, 3 + commonThresh.Length + 1);
            h.Style.Font.Bold = true;
            h.Style.Fill.BackgroundColor = XLColor.FromHtml("#DEEBF7");
            ws.Cell(3, 1).Value = "(VND)";
            ws.Cell(3, 1).Style.Font.Italic = true;
            for (int i = 0; i < commonThresh.Length; i++)
            {
                ws.Cell(3, 3 + i).Value = commonThresh[i];
                ws.Cell(3, 3 + i).Style.NumberFormat.Format = "#,##0";
                ws.Cell(3, 3 + i).Style.Font.Italic = true;
            }
            for (int i = 0; i < rowsForExport.Count; i++)
            {
                int r = 4 + i;
                ws.Cell(r, 1).Value = rowsForExport[i].WorkType;
                ws.Cell(r, 1).Style.Font.Bold = true;
                ws.Cell(r, 2).Value = GetWorkTypeName(rowsForExport[i].WorkType);
                for (int j = 0; j < commonThresh.Length; j++)
                {
                    var cell = ws.Cell(r, 3 + j);
                    // The cell is left empty but formatted, so a rate typed as 0.0125 shows as a
                    // percentage.
                    cell.Style.NumberFormat.Format = "0.000%";
                    // Leave blank so user can fill
                }
                ws.Cell(r, 3 + commonThresh.Length).Value     = "Linear";
                ws.Cell(r, 3 + commonThresh.Length + 1).Value = sourceDocDefault;
            }
            ws.Column(1).Width = 12;
            ws.Column(2).Width = 22;
            for (int j = 0; j < commonThresh.Length; j++) ws.Column(3 + j).Width = 12;
            ws.Column(3 + commonThresh.Length).Width = 16;
            ws.Column(3 + commonThresh.Length + 1).Width = 40;
            // Rows 2 to 8: header, units and the five work-type rows.
            var dr = ws.Range(2, 1, 3 + rowsForExport.Count, 3 + commonThresh.Length + 1);
            dr.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            dr.Style.Border.InsideBorder  = XLBorderStyleValues.Thin;
            ws.SheetView.FreezeColumns(2);
            ws.SheetView.FreezeRows(3);
        }

        private static void WriteGuideSheet(IXLWorkbook wb, string kindLabel)
        {
            // Appended after all matrix sheets, so it is the last tab.
            var ws = wb.Worksheets.Add("_Guide");
            string[] lines = {
                "📖  HƯỚNG DẪN",
                "",
                "File này được xuất tự động từ master.db.",
                "Để re-import vào máy khác: bỏ file vào /Resources/Seeds/ và khởi động app.",
                "",
                "🔒  ĐỪNG SỬA THỦ CÔNG TRỪ KHI BIẾT MÌNH ĐANG LÀM GÌ",
                "",
                "• Đổi tên file sẽ thay đổi RegulationCode mà importer nhận diện.",
                "• Đổi giá trị ô → mất sync với văn bản pháp lý gốc.",
                "• Convention sheet: _Meta, _Guide là reserved.",
                "",
                $"📦  {kindLabel}"
            };
            for (int i = 0; i < lines.Length; i++)
            {
                ws.Cell(i + 1, 1).Value = lines[i];
                // Only the heading lines that start with one of these three emoji are bolded.
                if (lines[i].StartsWith("📖") || lines[i].StartsWith("🔒") || lines[i].StartsWith("📦"))
                    ws.Cell(i + 1, 1).Style.Font.Bold = true;
            }
            ws.Column(1).Width = 90;
        }

        // ── Helpers ──────────────────────────────────────────────────────

        private static string FormatThresholdLabel(double vnd)
        {
            // Values of at least one billion are shown in tỷ rounded to whole units: 1.5e10 gives
            // "15 tỷ", 3e13 gives "30,000 tỷ". Smaller values keep full VND digits, e.g. 5e8 gives
            // "500,000,000". Group separators follow the current culture.
            double tyVnd = vnd / 1_000_000_000.0;
            if (tyVnd >= 1) return $"{tyVnd:#,##0} tỷ";
            return $"{vnd:#,##0}";
        }

        private static string MakeSheetName(string feeCode, string? basisType)
        {
            // "G_TV.01" + "G_XD" -> "G_TV01_G_XD"
            var prefix = (feeCode ?? "").Replace(".", "");
            // With no basis the sheet is named from the fee code alone, e.g. "G_TV.02" gives
            // "G_TV02".
            return !string.IsNullOrEmpty(basisType) ? prefix + "_" + basisType : prefix;
        }

        private static string MakeOtherCostSheetName(string? code)
        {
            // "G_K.01" -> "G_K_01"
            return (code ?? "").Replace(".", "_");
        }

        /// <summary>
        /// Any code outside the six listed ones gets an empty name cell.
        /// </summary>
        private static string GetWorkTypeName(string code) => code switch
        {
            "DD" => "Dân dụng",
            "CN" => "Công nghiệp",
            "GT" => "Giao thông",
            "NN" => "Nông nghiệp & PTNT",
            "HT" => "Hạ tầng kỹ thuật",
            "*"  => "(Mọi loại CT)",
            _    => ""
        };

        /// <summary>
        /// Carries one rate row to the sheet writers in one shape, whichever of the three
        /// regulation kinds it came from.
        /// </summary>
        private sealed class RowForExport
        {
            public string WorkType { get; set; } = "";
            public string InterpolationMode { get; set; } = "Linear";
            public string SourceDocument { get; set; } = "";
            /// <summary>
            /// Threshold and rate pairs as read from the stored brackets; WriteMatrixSheet builds
            /// its columns from the thresholds.
            /// </summary>
            public List<(double Threshold, double Rate)> Brackets { get; set; } = new();
        }
    }
}
