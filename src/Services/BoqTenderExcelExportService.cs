using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using GalvoFen.Models;

namespace GalvoFen.Services
{
    /// <summary>
    /// Xuất BoQ ra Excel để NHÀ THẦU mang đi báo giá offline rồi trả lại.
    ///
    /// Dùng ClosedXML. Toàn bộ công thức ghi ra ô là CÔNG THỨC THẬT
    /// (FormulaA1). Token trong Formula của BoqColumnDefinition được dịch từ
    /// "khoá logic" thành "tham chiếu ô A1" (BoqExcelFormulaTranslator).
    /// </summary>
    public class BoqTenderExcelExportService
    {
        /// <summary>
        /// Marker nhận diện định dạng BoQ tender do ta sinh ra — ghi vào
        /// sheet ẩn _GalvoFen_Meta (Key "FormatVersion"), KHÔNG phải header/
        /// dòng hiển thị trên sheet BoQ chính (giữ sạch sheet mà nhà thầu
        /// nhìn thấy).
        /// </summary>
        public const int MetaFormatVersion = 2;

        /// <summary>
        /// The sheet name is also the key a reader of the returned workbook must look up, so
        /// renaming it here breaks matching against files already issued.
        /// </summary>
        private const string MetaSheetName = "_GalvoFen_Meta";
        private const string MainSheetName = "BoQ";
        /// <summary>
        /// Only rows 1 to 4 are written as title rows; row 5 stays empty as a spacer before the
        /// header row.
        /// </summary>
        private const int TitleRows = 4;    // hàng 1-4: tiêu đề
        /// <summary>
        /// HeaderRow is written into the meta sheet and data rows start at HeaderRow + 1, so
        /// changing it shifts every row recorded in LineItemRowMapJson.
        /// </summary>
        private const int HeaderRow = 6;    // hàng 6: tên cột

        /// <summary>
        /// Ghi file Excel cho TỪNG nhà thầu trong <paramref name="package"/>.
        /// Try/catch từng file — 1 file lỗi không chặn file của nhà thầu khác.
        /// </summary>
        public BoqTenderExportResult ExportBidPackage(BoqInstance instance, BoqBidPackage package, string outputDirectory)
        {
            if (instance == null) throw new ArgumentNullException(nameof(instance));
            if (package == null) throw new ArgumentNullException(nameof(package));
            if (string.IsNullOrWhiteSpace(outputDirectory))
                throw new ArgumentException("Thiếu thư mục xuất file.", nameof(outputDirectory));

            var result = new BoqTenderExportResult();

            // With no bidders, nothing is written and package status is left untouched, since
            // AllSucceeded is never reached.
            if (package.Bidders.Count == 0)
            {
                result.Warnings.Add("Gói thầu chưa có nhà thầu nào - không xuất file nào.");
                return result;
            }

            if (instance.ColumnDefinitions.Count == 0)
                result.Warnings.Add("BoqInstance chưa có cột nào (ColumnDefinitions rỗng) - kiểm tra lại template.");

            // Counts lines that have quantity sources, are not manually overridden, and still show
            // a quantity under 0.0001; this only warns and never blocks the export.
            int suspectQtyCount = instance.LineItems.Count(li =>
                li.QuantitySourceRefs.Count > 0 && !li.IsManuallyOverridden && Math.Abs(li.Quantity) < 0.0001);
            if (suspectQtyCount > 0)
            {
                result.Warnings.Add($"{suspectQtyCount} dòng có nguồn khối lượng nhưng Quantity=0 - " +
                                    "có thể CHƯA \"Tính lại\" trước khi phát hành. Vẫn xuất file, " +
                                    "nhưng nên kiểm tra lại.");
            }

            // Blank lines are dropped by BuildRowPlan, so a BoQ made only of blank lines still
            // produces files, each with headers and no priced rows.
            if (!instance.LineItems.Any(li => !IsBlankLineItem(li)))
            {
                result.Warnings.Add("BoQ chưa có dòng khối lượng nào có dữ liệu (chỉ có dòng trống) - " +
                                    "file xuất ra sẽ không có dòng nào để nhà thầu báo giá.");
            }

            Directory.CreateDirectory(outputDirectory);

            var usedFileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var bidder in package.Bidders)
            {
                var bidderResult = new BoqBidderExportResult { BidderId = bidder.Id, BidderName = bidder.Name };
                try
                {
                    string fileName = BuildFileName(instance, bidder);
                    string baseFileName = Path.GetFileNameWithoutExtension(fileName);
                    for (int n = 2; !usedFileNames.Add(fileName); n++)
                        fileName = $"{baseFileName}_{n}.xlsx";
                    string filePath = Path.Combine(outputDirectory, fileName);
                    // Warnings from every bidder's file go into one shared list, so a bad formula
                    // key is reported once per formula cell per bidder.
                    ExportSingleBidderFile(instance, package, bidder, filePath, result.Warnings);

                    // The bidder is stamped only after SaveAs returns, so a failed file leaves the
                    // previous ExportedFilePath and ExportedAtUtc in place.
                    bidder.ExportedFilePath = filePath;
                    bidder.ExportedAtUtc = DateTime.UtcNow;
                    bidderResult.Success = true;
                    bidderResult.FilePath = filePath;
                }
                catch (Exception ex)
                {
                    bidderResult.Success = false;
                    bidderResult.Error = ex.Message;
                }
                result.BidderResults.Add(bidderResult);
            }

            // The package is marked Issued only when every bidder file succeeded; a partial
            // failure leaves the status and dates unchanged.
            if (result.AllSucceeded)
            {
                // GIỮ NGUYÊN ngày phát hành của BoQ nếu đã phát hành trước đó —
                // phát hành bổ sung không được xoá ngày phát hành gốc.
                DateTime now = DateTime.UtcNow;
                // ??= keeps the first issue date when the package is reissued, while the package
                // date is always moved to now.
                instance.IssuedAtUtc ??= now;
                package.IssuedAtUtc = now;
                package.Status = BoqBidPackageStatus.Issued;
            }

            return result;
        }

        /// <summary>Tên file: BoQ_[tên BoQ]_[tên nhà thầu].xlsx (tên file an toàn).</summary>
        private static string BuildFileName(BoqInstance instance, BoqBidder bidder)
        {
            // Two bidders whose names sanitize to the same text get the same name here; the caller
            // adds a numeric suffix to the later one.
            static string Sanitize(string s)
            {
                var invalid = Path.GetInvalidFileNameChars();
                // Thay ký tự cấm trên hệ thống tệp bằng '_'.
                string cleaned = new string(s.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
                // A name that is empty or only invalid characters becomes "BoQ", for example
                // "BoQ_BoQ_BoQ.xlsx".
                return string.IsNullOrWhiteSpace(cleaned) ? "BoQ" : cleaned.Trim();
            }

            return $"BoQ_{Sanitize(instance.Name)}_{Sanitize(bidder.Name)}.xlsx";
        }

        public static bool IsBlankLineItem(BoqLineItem item)
        {
            if (item == null) return true;
            // A line counts as blank only when every listed field is empty and the quantity is
            // within 1e-9 of zero; any one filled value keeps it.
            return string.IsNullOrWhiteSpace(item.Code)
                   && string.IsNullOrWhiteSpace(item.Description)
                   && string.IsNullOrWhiteSpace(item.Unit)
                   && Math.Abs(item.Quantity) < 1e-9
                   && (item.QuantitySourceRefs == null || item.QuantitySourceRefs.Count == 0)
                   && (item.CustomFieldValues == null
                       || item.CustomFieldValues.Values.All(string.IsNullOrWhiteSpace));
        }

        #region Ghi 1 file

        private void ExportSingleBidderFile(
            BoqInstance instance,
            BoqBidPackage package,
            BoqBidder bidder,
            string filePath,
            List<string> warnings)
        {
            using var wb = new XLWorkbook();

            var ws = wb.AddWorksheet(MainSheetName);

            // 1. Cột hiển thị, theo Order (ColumnDefinition.Order).
            var cols = instance.ColumnDefinitions
                .OrderBy(c => c.Order)
                .ToList();

            // The value is at least 1 so title and node rows still get a width to merge over when
            // the template has no columns.
            int colCount = Math.Max(cols.Count, 1);

            // 2. Tiêu đề 4 dòng (merge nếu có ≥2 cột).
            WriteTitleRow(ws, 1, colCount, $"HỒ SƠ MỜI THẦU - {instance.Name}", bold: true, fontSize: 14);
            WriteTitleRow(ws, 2, colCount, $"Gói thầu: {package.Name}");
            WriteTitleRow(ws, 3, colCount, $"Nhà thầu: {bidder.Name}");
            // This uses local time for the visible date, while ExportedAtUtc in the meta sheet is
            // UTC.
            WriteTitleRow(ws, 4, colCount, $"Ngày phát hành: {DateTime.Now:dd/MM/yyyy}");

            // 3. Cột GalvoFen_Id (ẩn đi sau) + header (hàng HeaderRow).
            int idColumn = cols.Count + 1;
            var idHeaderCell = ws.Cell(HeaderRow, idColumn);
            idHeaderCell.Value = "GalvoFen_Id";
            idHeaderCell.Style.Protection.Locked = true;

            var colIndexByKey = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int c = 0; c < cols.Count; c++)
            {
                var cdef = cols[c];
                int colIdx = c + 1;
                // Keys are compared ordinally, so a duplicate key overwrites the earlier index and
                // both columns then write to the later position.
                colIndexByKey[cdef.Key] = colIdx;
                var hc = ws.Cell(HeaderRow, colIdx);
                hc.Value = cdef.Label;
                hc.Style.Font.Bold = true;
                hc.Style.Fill.BackgroundColor = XLColor.FromHtml("#DCE6F1");
                hc.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                hc.Style.Protection.Locked = true;
            }

            // 4. Dòng dữ liệu + dòng cây phân loại (phẳng hoá + cây đúng thứ tự).
            var rowPlan = BuildRowPlan(instance);
            int currentRow = HeaderRow + 1;
            var lineItemRowMap = new List<BoqExportedLineItemRowRef>();

            foreach (var entry in rowPlan)
            {
                if (entry.IsNodeHeader)
                {
                    WriteNodeHeaderRow(ws, currentRow, colCount, entry.Node!, entry.Depth);
                    currentRow++;
                    continue;
                }

                var item = entry.Item!;
                // Only line item rows are recorded here; node header rows are left out of the map.
                lineItemRowMap.Add(new BoqExportedLineItemRowRef { Id = item.Id, Row = currentRow });

                var idCell = ws.Cell(currentRow, idColumn);
                idCell.Value = item.Id;
                idCell.Style.Protection.Locked = true;

                foreach (var cdef in cols)
                {
                    // This looks up the cell's column by key, so with a duplicate key the cell
                    // comes from the dictionary and not from the loop position.
                    int colIdx = colIndexByKey[cdef.Key];
                    var cell = ws.Cell(currentRow, colIdx);

                    if (cdef.DataType == BoqColumnDataType.Formula)
                    {
                        var translated = BoqExcelFormulaTranslator.Translate(
                            cdef.Formula, colIndexByKey, currentRow, warnings, cdef.Label);
                        // A null translation leaves the formula cell empty but still styled and
                        // bordered, and the warning has already been added.
                        if (translated != null)
                        {
                            cell.FormulaA1 = translated;
                            cell.Style.NumberFormat.Format = "#,##0.00";
                        }
                    }
                    else
                    {
                        // entry.Node is null for line item entries, so the code fallback to a node
                        // code in WriteLineItemCell never applies from here.
                        WriteLineItemCell(cell, cdef, item, entry.Node);
                    }

                    // Protection: FixedAtIssue → khoá; các cột khác mở để nhà
                    // thầu / người báo giá nhập tiếp.
                    cell.Style.Protection.Locked = cdef.Lifecycle == BoqColumnLifecycle.FixedAtIssue;
                    cell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                }

                currentRow++;
            }

            // 5. Độ rộng cột gợi ý theo kiểu dữ liệu.
            for (int c = 0; c < cols.Count; c++)
            {
                var colDef = ws.Column(c + 1);
                colDef.Width = cols[c].DataType switch
                {
                    BoqColumnDataType.Text         => 30,
                    BoqColumnDataType.Unit         => 10,
                    BoqColumnDataType.Number       => 14,
                    BoqColumnDataType.Formula      => 16,
                    BoqColumnDataType.ChoiceList   => 18,
                    _                              => 16
                };
            }

            // The id column is hidden but still travels with the file, so re-import can match rows
            // by id even when a bidder reorders them.
            ws.Column(idColumn).Hide();
            ws.SheetView.FreezeRows(HeaderRow);

            // 6. Protection: bảo vệ CẢ SHEET — các ô đã mở khoá ở bước 4
            // vẫn nhập được. Không dùng mật khẩu — mục tiêu là chống sửa
            // nhầm các cột thuộc người phát hành, không phải bảo mật cấp cao.
            ws.Protect();

            // 7. Meta sheet ẩn: marker "FormatVersion"=2 (BoqInstanceId,
            // BidPackageId, BidderId, StandardCode, ExportedAtUtc, HeaderRow,
            // ColumnKeysOrderedJson, LineItemRowMapJson, IdColumn).
            WriteMetaSheet(wb, instance, package, bidder, colIndexByKey, lineItemRowMap, HeaderRow, idColumn);

            var dir = Path.GetDirectoryName(filePath);
            // Creates the directory again so this method also works when called with a path
            // outside outputDirectory.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            wb.SaveAs(filePath);
        }

        private static void WriteTitleRow(IXLWorksheet ws, int row, int colCount, string text,
            bool bold = false, double fontSize = 11)
        {
            var cell = ws.Cell(row, 1);
            cell.Value = text;
            if (colCount > 1)
                ws.Range(row, 1, row, colCount).Merge();
            cell.Style.Font.Bold = bold;
            cell.Style.Font.FontSize = fontSize;
            cell.Style.Protection.Locked = true;
        }

        private static void WriteNodeHeaderRow(IXLWorksheet ws, int row, int colCount,
            BoqClassificationNode node, int depth)
        {
            // Indents two spaces per depth level, for example depth 2 gives four spaces before the
            // label.
            string indent = new string(' ', depth * 2);
            string label = string.IsNullOrEmpty(node.Code) ? node.Name : $"{node.Code} - {node.Name}";
            var cell = ws.Cell(row, 1);
            cell.Value = indent + label;
            if (colCount > 1)
                ws.Range(row, 1, row, colCount).Merge();
            cell.Style.Font.Bold = true;
            cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#F2F2F2");
            cell.Style.Protection.Locked = true;
        }

        /// <summary>
        /// Ghi 1 ô giá trị khác công thức — ánh xạ từng cột hệ thống ra
        /// BoqLineItem (Code/Description/Unit/Quantity), cột khác lấy từ
        /// CustomFieldValues[key]. Formula đã xử lý ở caller.
        /// </summary>
        private static void WriteLineItemCell(IXLCell cell, BoqColumnDefinition col, BoqLineItem item, BoqClassificationNode? node)
        {
            if (col.DataType == BoqColumnDataType.Formula)
                return; // caller đã ghi công thức — bỏ

            if (col.IsSystemColumn)
            {
                switch (col.Key)
                {
                    case "code":
                        // When the code is empty this falls back to the node code, and otherwise
                        // writes an empty string.
                        cell.Value = !string.IsNullOrEmpty(item.Code) ? item.Code : (node?.Code ?? "");
                        return;
                    case "description":
                        cell.Value = item.Description ?? "";
                        return;
                    case "unit":
                        cell.Value = item.Unit ?? "";
                        return;
                    case "quantity":
                        cell.Value = item.Quantity;
                        // A quantity within 0.0005 of a whole number is shown with no decimals,
                        // for example 12.0003 as "12", but the cell keeps the exact value.
                        cell.Style.NumberFormat.Format = IsWholeNumber(item.Quantity) ? "#,##0" : "#,##0.###";
                        return;
                }
            }

            bool hasValue = item.CustomFieldValues.TryGetValue(col.Key, out var raw);
            if (col.DataType == BoqColumnDataType.Number)
            {
                cell.Style.NumberFormat.Format = "#,##0.00";
                // Invariant culture is tried first, then the current culture; a value that parses
                // under neither is kept as text.
                if (hasValue && TryParseStoredNumber(raw ?? "", out double num))
                    cell.Value = num;
                else if (hasValue && !string.IsNullOrWhiteSpace(raw))
                    cell.Value = raw;
            }
            else
            {
                cell.Value = hasValue ? raw : "";
            }
        }

        /// <summary>
        /// Tolerance is 0.0005, half of the last decimal place that "#,##0.###" shows.
        /// </summary>
        private static bool IsWholeNumber(double v) => Math.Abs(v - Math.Round(v)) < 0.0005;

        private static bool TryParseStoredNumber(string raw, out double value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(raw)) return false;
            return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ||
                   double.TryParse(raw, out value);
        }

        /// <summary>
        /// Sheet _GalvoFen_Meta (ẩn hẳn): Key/Value cho BoqInstanceId, BidPackageId,
        /// BidderId, StandardCode, ExportedAtUtc, HeaderRow, ColumnKeysOrderedJson,
        /// LineItemRowMapJson, IdColumn. ColumnKeysOrderedJson + HeaderRow +
        /// LineItemRowMapJson cho phép đối chiếu ngược lại đúng ô của từng
        /// BoqLineItem đã phát hành.
        /// </summary>
        private static void WriteMetaSheet(
            XLWorkbook wb,
            BoqInstance instance,
            BoqBidPackage package,
            BoqBidder bidder,
            Dictionary<string, int> colIndexByKey,
            List<BoqExportedLineItemRowRef> lineItemRowMap,
            int headerRow,
            int idColumn)
        {
            var wsMeta = wb.AddWorksheet(MetaSheetName);
            wsMeta.Cell(1, 1).Value = "Key";
            wsMeta.Cell(1, 2).Value = "Value";

            // Keys are sorted by their 1-based column index, so list position plus 1 gives the
            // column number on re-import.
            var orderedCols = colIndexByKey.OrderBy(kv => kv.Value).Select(kv => kv.Key).ToList();

            var pairs = new (string k, string v)[]
            {
                ("FormatVersion", MetaFormatVersion.ToString()),
                ("BoqInstanceId", instance.Id),
                ("BidPackageId", package.Id),
                ("BidderId", bidder.Id),
                ("StandardCode", instance.StandardCode.ToString()),
                ("ExportedAtUtc", DateTime.UtcNow.ToString("O")),
                ("HeaderRow", headerRow.ToString()),
                ("ColumnKeysOrderedJson", JsonSerializer.Serialize(orderedCols)),
                ("LineItemRowMapJson", JsonSerializer.Serialize(lineItemRowMap)),
                ("IdColumn", idColumn.ToString()),
            };

            for (int i = 0; i < pairs.Length; i++)
            {
                wsMeta.Cell(i + 2, 1).Value = pairs[i].k;
                wsMeta.Cell(i + 2, 2).Value = pairs[i].v;
            }

            // VeryHidden can't be unhidden from Excel's normal Unhide menu, which keeps bidders
            // from editing the mapping by accident.
            wsMeta.Visibility = XLWorksheetVisibility.VeryHidden;
        }

        #endregion

        #region Row plan (cây phân loại + dòng khối lượng mồ côi)

        private sealed class RowPlanEntry
        {
            public bool IsNodeHeader;
            public BoqClassificationNode? Node;
            public int Depth;
            public BoqLineItem? Item;
        }

        /// <summary>
        /// Phẳng hoá cây phân loại theo đúng thứ tự (ClassificationNode.Order)
        /// thành danh sách hàng: header node + các LineItem thuộc node đó,
        /// + nhóm mồ côi (không có node / node không còn trong cây) gom dưới
        /// "Chưa phân loại".
        /// </summary>
        private static List<RowPlanEntry> BuildRowPlan(BoqInstance instance)
        {
            // Blank lines are excluded here, so they get no row and no entry in the row map.
            var usableItems = instance.LineItems.Where(li => !IsBlankLineItem(li)).ToList();
            var itemsByNode = usableItems
                .GroupBy(li => li.ClassificationNodeId ?? "")
                .ToDictionary(g => g.Key, g => g.OrderBy(li => li.Order).ToList());

            var childrenByParent = instance.ClassificationTree
                .GroupBy(n => n.ParentId ?? "")
                .ToDictionary(g => g.Key, g => g.OrderBy(n => n.Order).ToList());

            var visitedNodeIds = new HashSet<string>(StringComparer.Ordinal);
            var plan = new List<RowPlanEntry>();

            // Only nodes reachable from the roots, those with a null or empty ParentId, are
            // visited; nodes in a cycle or with a missing parent never get a header.
            void Walk(string parentKey, int depth)
            {
                if (!childrenByParent.TryGetValue(parentKey, out var nodes)) return;
                foreach (var node in nodes)
                {
                    // Items whose node was never visited fall into the "Chưa phân loại" group
                    // below.
                    visitedNodeIds.Add(node.Id);
                    plan.Add(new RowPlanEntry { IsNodeHeader = true, Node = node, Depth = depth });

                    if (itemsByNode.TryGetValue(node.Id, out var items))
                        foreach (var it in items)
                            plan.Add(new RowPlanEntry { Item = it, Depth = depth + 1 });

                    Walk(node.Id, depth + 1);
                }
            }

            Walk("", 0);

            var orphans = usableItems
                .Where(li => string.IsNullOrEmpty(li.ClassificationNodeId) ||
                             !visitedNodeIds.Contains(li.ClassificationNodeId))
                .OrderBy(li => li.Order)
                .ToList();

            if (orphans.Count > 0)
            {
                // This node exists only for the sheet; it has no Id and is never recorded in the
                // row map.
                var phantom = new BoqClassificationNode { Code = "", Name = "Chưa phân loại" };
                plan.Add(new RowPlanEntry { IsNodeHeader = true, Node = phantom, Depth = 0 });
                foreach (var it in orphans)
                    plan.Add(new RowPlanEntry { Item = it, Depth = 1 });
            }

            return plan;
        }

        #endregion
    }

    #region Formula translator (logic C# key -> A1)

    /// <summary>
    /// Dịch biểu thức tham chiếu cột theo "khoá logic" (BoqColumnDefinition.Key)
    /// sang biểu thức Excel A1 trên cùng hàng (chèn trực tiếp vào ô — ô này
    /// là công thức THẬT).
    ///
    /// Mỗi token khớp [A-Za-z_][A-Za-z0-9_]* phải là một khoá cột có trong
    /// template. Khoá không tồn tại → trả null + cảnh báo (để ô trống thay
    /// vì xuất công thức sai).
    /// </summary>
    internal static class BoqExcelFormulaTranslator
    {
        /// <summary>
        /// Every identifier-like token must be a column key, so an Excel function name such as SUM
        /// fails the lookup and the whole formula is dropped.
        /// </summary>
        private static readonly Regex TokenPattern = new(@"[A-Za-z_][A-Za-z0-9_]*", RegexOptions.Compiled);

        /// <summary>
        /// Trả biểu thức Excel (không có dấu '='), hoặc null nếu thiếu
        /// Formula hoặc có khoá không rõ ở ô này (khi đó đã thêm warning).
        /// </summary>
        public static string? Translate(string? formula, Dictionary<string, int> colIndexByKey,
            int row, List<string> warnings, string columnLabelForWarning)
        {
            if (string.IsNullOrWhiteSpace(formula))
                return null;

            bool ok = true;
            string unknownToken = "";

            // The reference is on the same row, for example key "qty" in column C on row 9 becomes
            // C9.
            string translated = TokenPattern.Replace(formula, m =>
            {
                string token = m.Value;
                if (colIndexByKey.TryGetValue(token, out int colIdx))
                    return ColumnLetter(colIdx) + row;

                ok = false;
                // Only the last unknown token is kept for the warning when there are several.
                unknownToken = token;
                return token; // giữ nguyên; kết quả sẽ bị bỏ (trả null)
            });

            if (!ok)
            {
                warnings.Add(
                    $"Cột '{columnLabelForWarning}': công thức '{formula}' tham chiếu khoá cột '{unknownToken}' " +
                    $"không tồn tại trong template - để trống ô thay vì ghi công thức sai.");
                return null;
            }

            return translated;
        }

        /// <summary>1 → A, 27 → AA (đúng chuẩn tên cột của Excel).</summary>
        private static string ColumnLetter(int colIndex1Based)
        {
            var sb = new StringBuilder();
            int n = colIndex1Based;
            while (n > 0)
            {
                // Subtracting 1 first makes this bijective base 26 with no zero digit, for example
                // 27 gives rem 0 → "A" then n = 1 → "AA".
                int rem = (n - 1) % 26;
                sb.Insert(0, (char)('A' + rem));
                n = (n - 1) / 26;
            }
            return sb.ToString();
        }
    }

    #endregion
}
