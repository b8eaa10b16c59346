/*
 * Checks a bidder's priced tender workbook against the current BoQ and bid package, then reads the
 * bidder's prices into a BoqBidSubmission. ImportBidSubmission reads key/value pairs from a hidden
 * metadata sheet and verifies the BoQ, package and bidder ids. It then rebuilds the issued column
 * order and line-item row map and finds each item's row on the main sheet. Rows are found by a
 * hidden id column when there is one, or by issued row number checked through
 * FindLegacyMisalignedRows. For each current line item it compares locked columns with values from
 * TryComputeExpectedFixedValue and reads editable cells through TryReadNumber and ReadCellRaw.
 * Fatal problems return a Failed result, and otherwise the collected warnings set the outcome.
 */
using System.Globalization;
using System.IO;
using ClosedXML.Excel;
using GalvoFen.Models;

namespace GalvoFen.Services;

/// <summary>
/// Nhập bảng báo giá của một nhà thầu từ file Excel mời thầu đã phát hành: đối chiếu sheet định danh ẩn
/// (BoQ, gói thầu, nhà thầu), dựng bản đồ cột/dòng, kiểm tra các cột đã khoá và đọc giá nhà thầu điền.
/// </summary>
public class BoqTenderExcelImportService
{
    /// <summary>
    /// The metadata sheet holds a key in column A and its value in column B, starting at row 2 (see
    /// ReadMetaKeyValue).
    /// </summary>
    private const string MetaSheetName = "_GalvoFen_Meta";
    private const string MainSheetName = "BoQ";
    /// <summary>
    /// These two editable column keys drive the missing-price test: a line counts as priced only
    /// through a non-zero unit price or amount.
    /// </summary>
    private const string KeyUnitPrice = "unitPrice";
    private const string KeyAmount = "amount";

    /// <summary>
    /// Null arguments throw, but every problem found in the file itself comes back as a Failed
    /// result rather than an exception.
    /// </summary>
    public BoqBidImportResult ImportBidSubmission(BoqInstance instance, BoqBidPackage package, string filePath)
    {
        if (instance == null) throw new ArgumentNullException(nameof(instance));
        if (package == null) throw new ArgumentNullException(nameof(package));

        // A blank path and a path that does not exist both give the same Failed message.
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return Failed("Không tìm thấy file: " + filePath);
        }

        XLWorkbook workbook;
        try
        {
            // Opening throws for a corrupt or non-.xlsx file; the catch turns that into a Failed
            // result, and the using block below disposes the workbook only once it has opened.
            workbook = new XLWorkbook(filePath);
        }
        catch (Exception ex)
        {
            return Failed("Không mở được file Excel (file có thể hỏng hoặc không đúng định dạng .xlsx): " + ex.Message);
        }

        using (workbook)
        {
            // Sheet names are matched exactly, so a renamed or differently cased sheet counts as
            // missing.
            var metaSheet = workbook.Worksheets.FirstOrDefault(w => w.Name == MetaSheetName);
            if (metaSheet == null)
            {
                return Failed("File không có sheet định danh ẩn (" + MetaSheetName + ") - có thể đây không phải file do GalvoFen phát hành, hoặc sheet đã bị xoá thủ công. Không thể đối chiếu an toàn, từ chối import.");
            }

            var meta = ReadMetaKeyValue(metaSheet);

            // A missing BoqInstanceId key is handled the same as a different id, so the import
            // stops before any cell is read.
            if (!meta.TryGetValue("BoqInstanceId", out var metaInstanceId) || metaInstanceId != instance.Id)
            {
                return Failed("File này được phát hành cho một BoQ KHÁC (BoqInstanceId không khớp) - kiểm tra lại đã chọn đúng file/đúng dự án chưa.");
            }

            if (!meta.TryGetValue("BidPackageId", out var metaPackageId) || metaPackageId != package.Id)
            {
                return Failed("File này thuộc một GÓI THẦU KHÁC (BidPackageId không khớp) - kiểm tra lại đã import đúng gói thầu chưa.");
            }

            // The bidder comes from the file, not from the caller, and must be one of
            // package.Bidders; a blank id is rejected before that lookup.
            if (!meta.TryGetValue("BidderId", out var metaBidderId) || string.IsNullOrWhiteSpace(metaBidderId))
            {
                return Failed("Không đọc được mã định danh nhà thầu trong file.");
            }

            var bidder = package.Bidders.FirstOrDefault(b => b.Id == metaBidderId);
            if (bidder == null)
            {
                return Failed($"Mã định danh nhà thầu trong file không khớp bất kỳ nhà thầu nào trong gói thầu hiện tại (BidderId={metaBidderId}).");
            }

            // All three map keys must be present and HeaderRow must parse as an int; data rows are
            // taken to start right below that row.
            if (!meta.TryGetValue("ColumnKeysOrderedJson", out var columnKeysJson) ||
                !meta.TryGetValue("LineItemRowMapJson", out var rowMapJson) ||
                !meta.TryGetValue("HeaderRow", out var headerRowStr) ||
                !int.TryParse(headerRowStr, out var headerRow))
            {
                return Failed("Sheet định danh thiếu dữ liệu bản đồ cột/dòng (file có thể được phát hành bởi phiên bản GalvoFen cũ hơn, hoặc sheet Meta đã bị chỉnh sửa) - không thể đối chiếu an toàn, từ chối import. Vui lòng phát hành lại hồ sơ mời thầu bằng phiên bản hiện tại rồi gửi lại nhà thầu.");
            }

            List<string>? columnKeysOrdered;
            List<BoqExportedLineItemRowRef>? lineItemRowMap;
            try
            {
                // The null-forgiving operators rely on TryGetValue having succeeded above. A JSON
                // literal null deserializes to null and is caught by the emptiness checks that
                // follow.
                columnKeysOrdered = System.Text.Json.JsonSerializer.Deserialize<List<string>>(columnKeysJson!);
                lineItemRowMap = System.Text.Json.JsonSerializer.Deserialize<List<BoqExportedLineItemRowRef>>(rowMapJson!);
            }
            catch (Exception ex)
            {
                return Failed("Dữ liệu bản đồ cột/dòng trong sheet định danh bị hỏng (không parse được JSON): " + ex.Message);
            }

            if (columnKeysOrdered == null || columnKeysOrdered.Count == 0)
            {
                return Failed("Bản đồ cột (ColumnKeysOrderedJson) rỗng - không thể đối chiếu an toàn, từ chối import.");
            }
            if (lineItemRowMap == null || lineItemRowMap.Count == 0)
            {
                return Failed("Bản đồ dòng khối lượng (LineItemRowMapJson) rỗng - không thể đối chiếu an toàn, từ chối import.");
            }

            var mainSheet = workbook.Worksheets.FirstOrDefault(w => w.Name == MainSheetName);
            if (mainSheet == null)
            {
                return Failed($"Không tìm thấy sheet dữ liệu chính ('{MainSheetName}') trong file.");
            }

            // Map ColumnDefinition.Key -> cột Excel (1-based, theo thứ tự đã phát hành)
            var columnIndexByKey = new Dictionary<string, int>(StringComparer.Ordinal);
            // List position i maps to Excel column i + 1: for ["code", "description", "quantity"],
            // quantity is read from column 3. If a key repeats, the later position wins.
            for (int i = 0; i < columnKeysOrdered.Count; i++)
            {
                columnIndexByKey[columnKeysOrdered[i]] = i + 1;
            }

            // Duplicate row ids must be rejected here because ToDictionary below would throw on
            // them.
            if (lineItemRowMap.Select(r => r.Id).Distinct(StringComparer.Ordinal).Count() != lineItemRowMap.Count)
            {
                return Failed("Bản đồ dòng trong sheet định danh có mã dòng bị trùng - file có thể đã bị chỉnh sửa, từ chối import.");
            }

            // Dòng Excel lúc phát hành của từng dòng khối lượng
            var expectedRowByItemId = lineItemRowMap.ToDictionary(r => r.Id, r => r.Row);

            // IdColumn is optional. When it is missing or not a number, idCol stays 0, and that
            // selects the row-number path below.
            var idCol = 0;
            if (meta.TryGetValue("IdColumn", out var idColStr)) int.TryParse(idColStr, out idCol);

            // Dòng Excel thực tế trên file nhận về của từng dòng khối lượng
            var actualRowByItemId = new Dictionary<string, int>(StringComparer.Ordinal);
            var tamperingWarnings = new List<BoqBidValidationWarning>();

            if (idCol > 0)
            {
                // File có cột mã dòng ẩn: định vị dòng theo mã, không phụ thuộc số dòng Excel
                int lastRow = mainSheet.LastRowUsed()?.RowNumber() ?? headerRow;
                var duplicateRows = new List<string>();
                for (int r = headerRow + 1; r <= lastRow; r++)
                {
                    var rowId = mainSheet.Cell(r, idCol).GetString().Trim();
                    // Blank ids and ids absent from the issued map, such as rows the bidder added,
                    // are skipped without a warning.
                    if (string.IsNullOrEmpty(rowId) || !expectedRowByItemId.ContainsKey(rowId)) continue;

                    // The first row carrying an id is kept and each later one is listed. For
                    // example, an id found on rows 12 and 30 lists "dòng Excel 30", because there
                    // is no way to tell which copy's price counts.
                    if (actualRowByItemId.ContainsKey(rowId))
                    {
                        duplicateRows.Add($"dòng Excel {r}");
                    }
                    else
                    {
                        actualRowByItemId[rowId] = r;
                    }
                }

                if (duplicateRows.Count > 0)
                {
                    // At most ten duplicate row references are shown, followed by an ellipsis when
                    // there are more.
                    return Failed("File có dòng khối lượng bị NHÂN BẢN (cùng mã dòng ẩn xuất hiện nhiều lần: " +
                                  string.Join(", ", duplicateRows.Take(10)) + (duplicateRows.Count > 10 ? ", ..." : "") +
                                  "). Có thể nhà thầu đã chép dán nguyên dòng. Không xác định được giá nào là đúng, từ chối import.");
                }
            }
            else
            {
                // File phát hành bởi phiên bản cũ: ghép giá theo số dòng Excel lúc phát hành
                foreach (var kvp in expectedRowByItemId)
                {
                    // Without an id column, each issued item is assumed to still sit on its issued
                    // row, so every issued id gets a row here.
                    actualRowByItemId[kvp.Key] = kvp.Value;
                }

                // Any misaligned row fails the whole import. When neither code nor description can
                // be compared, the import goes on with a single general warning instead.
                var misaligned = FindLegacyMisalignedRows(instance, mainSheet, columnIndexByKey, expectedRowByItemId, out var canVerify);
                if (misaligned.Count > 0)
                {
                    return Failed("File được phát hành từ phiên bản GalvoFen cũ (ghép giá theo số dòng Excel) và có " +
                                  $"{misaligned.Count} dòng không còn khớp Mã hiệu/Mô tả với BoQ:\n" +
                                  string.Join("\n", misaligned.Take(10)) +
                                  (misaligned.Count > 10 ? "\n..." : "") +
                                  "\n\nNhà thầu có thể đã chèn, xoá hoặc đổi chỗ dòng (giá sẽ bị ghép lệch), hoặc BoQ đã sửa Mã hiệu/Mô tả sau khi phát hành. Từ chối import để không tính sai tiền. Hãy xuất lại file mời thầu bằng phiên bản hiện tại (có mã dòng ẩn) rồi gửi lại nhà thầu.");
                }

                if (!canVerify)
                {
                    tamperingWarnings.Add(new BoqBidValidationWarning
                    {
                        Severity = BoqBidValidationSeverity.Warning,
                        Message = "File phát hành từ phiên bản cũ và BoQ không có cột Mã hiệu/Mô tả để đối chiếu vị trí dòng - kiểm tra kỹ giá từng dòng, hoặc xuất lại file mời thầu bằng phiên bản hiện tại."
                    });
                }
            }

            // The submission records the package and the bidder taken from the file, with the
            // import time in UTC.
            var submission = new BoqBidSubmission
            {
                BidPackageId = package.Id,
                BidderId = bidder.Id,
                SourceFilePath = filePath,
                ImportedAtUtc = DateTime.UtcNow
            };

            var missingPriceLines = new List<string>();
            int receivedLineCount = 0;

            // Dòng khối lượng đã phát hành nhưng không còn trong BoQ hiện tại (bị xoá/sửa SAU khi phát
            // hành): không có gì để đối chiếu, chỉ báo nhẹ 1 dòng tổng, không tính là "thiếu giá".
            var currentItemIds = new HashSet<string>(instance.LineItems.Select(li => li.Id), StringComparer.Ordinal);
            var idsRemovedSinceIssue = expectedRowByItemId.Keys.Where(id => !currentItemIds.Contains(id)).ToList();
            if (idsRemovedSinceIssue.Count > 0)
            {
                tamperingWarnings.Add(new BoqBidValidationWarning
                {
                    Severity = BoqBidValidationSeverity.Info,
                    Message = $"{idsRemovedSinceIssue.Count} dòng khối lượng có trong hồ sơ đã phát hành nhưng không còn " +
                              "trong BoQ hiện tại (đã bị xoá/sửa sau khi phát hành) - bỏ qua giá trị nhà thầu điền cho các dòng này."
                });
            }

            // Formula columns are left out of the locked-column check. Editable Formula columns
            // are still read below, as numbers.
            var fixedColumns = instance.ColumnDefinitions.Where(c => c.Lifecycle == BoqColumnLifecycle.Fixed && c.DataType != BoqColumnDataType.Formula).ToList();
            var editableColumns = instance.ColumnDefinitions.Where(c => c.Lifecycle == BoqColumnLifecycle.OpenForBidder).ToList();
            // Có cột "Đơn giá" cho phép điền không: bắt buộc có giá > 0 mới coi dòng đã báo giá.
            bool hasUnitPriceColumn = editableColumns.Any(c => c.Key == KeyUnitPrice);

            foreach (var lineItem in instance.LineItems)
            {
                // An item added to the BoQ after the file was issued gets an Info warning unless
                // the export service treats it as blank. In both cases it gets no line value.
                if (!expectedRowByItemId.ContainsKey(lineItem.Id))
                {
                    if (!BoqTenderExcelExportService.IsBlankLineItem(lineItem))
                    {
                        tamperingWarnings.Add(new BoqBidValidationWarning
                        {
                            Severity = BoqBidValidationSeverity.Info,
                            LineItemId = lineItem.Id,
                            Message = "Dòng '" + lineItem.Code + "' được thêm vào BoQ SAU khi phát hành file này - nhà thầu chưa báo giá dòng này."
                        });
                    }
                    continue;
                }

                // Only the id-column path can leave an issued item without a row, since the legacy
                // path pre-fills every issued id.
                if (!actualRowByItemId.TryGetValue(lineItem.Id, out var excelRowIndex))
                {
                    tamperingWarnings.Add(new BoqBidValidationWarning
                    {
                        Severity = BoqBidValidationSeverity.Error,
                        LineItemId = lineItem.Id,
                        Message = "Dòng '" + DisplayCode(lineItem) + "': có trong hồ sơ mời thầu nhưng KHÔNG còn trong file nhà thầu gửi (đã bị xoá dòng) - coi như chưa báo giá."
                    });
                    // An item whose quantity is within 1e-9 of zero is not counted as a missing
                    // price, though its Error warning is still raised.
                    if (Math.Abs(lineItem.Quantity) > 1e-9) missingPriceLines.Add(DisplayCode(lineItem));
                    continue;
                }

                // Counts issued items that were found in the file, whether or not they carry a
                // valid price.
                receivedLineCount++;

                // FIXED columns: verify bidder did not tamper, record expect-vs-actual
                foreach (var col in fixedColumns)
                {
                    // The key is missing from the issued column order, for example when the column
                    // was added to the BoQ after issue.
                    if (!columnIndexByKey.TryGetValue(col.Key, out var colIdx))
                    {
                        tamperingWarnings.Add(new BoqBidValidationWarning
                        {
                            Severity = BoqBidValidationSeverity.Warning,
                            LineItemId = lineItem.Id,
                            ColumnKey = col.Key,
                            Message = $"Không xác định được vị trí cột '{col.Label}' trong file - bỏ qua kiểm tra cột này."
                        });
                        continue;
                    }

                    // Returns false for a non-system column with no stored value on the item; such
                    // columns are skipped without a warning.
                    var expectedValue = TryComputeExpectedFixedValue(col, lineItem, instance, out var expectedText, out var expectedNumeric, out var altExpectedText);
                    if (!expectedValue) continue; // không tính ra giá trị kỳ vọng (cột tuỳ chỉnh lạ)

                    var actualCell = mainSheet.Cell(excelRowIndex, colIdx);
                    var actualRaw = ReadCellRaw(actualCell);

                    bool mismatch;
                    // Numbers must agree within 0.0005. For example, an expected 12.5 accepts
                    // 12.5004 but flags 12.501, and a cell that cannot be read as a number always
                    // counts as a mismatch.
                    if (expectedNumeric.HasValue)
                    {
                        mismatch = !TryReadNumber(actualCell, out var actualNum, out _) ||
                                   !(Math.Abs(actualNum - expectedNumeric.Value) < 0.0005);
                    }
                    else
                    {
                        // Text is compared after whitespace collapsing, NFC normalization and case
                        // folding. The alternative text lets an item with no own code match when
                        // the code cell shows its classification node code.
                        mismatch = !TextEquals(actualRaw, expectedText) &&
                                   (altExpectedText == null || !TextEquals(actualRaw, altExpectedText));
                    }

                    if (mismatch)
                    {
                        tamperingWarnings.Add(new BoqBidValidationWarning
                        {
                            Severity = col.Key == "quantity" ? BoqBidValidationSeverity.Error : BoqBidValidationSeverity.Warning,
                            LineItemId = lineItem.Id,
                            ColumnKey = col.Key,
                            Message = $"Dòng '{lineItem.Code}': cột '{col.Label}' (đã khoá) - bản gốc '{expectedText}', " +
                                      $"file nhận về '{actualRaw}'. Nhà thầu có thể đã sửa cột đã khoá, hoặc BoQ đã " +
                                      "thay đổi sau khi phát hành - kiểm tra kỹ trước khi chấp nhận báo giá này."
                        });
                    }
                }

                var lineValue = new BoqBidLineValue { BoqLineItemId = lineItem.Id };

                // Khối lượng trên file nhận về, lưu lại để đối chiếu khi so sánh giá
                if (columnIndexByKey.TryGetValue("quantity", out var qtyIdx) &&
                    TryReadNumber(mainSheet.Cell(excelRowIndex, qtyIdx), out var qty, out _))
                {
                    lineValue.Values["_issuedQuantity"] = qty.ToString("R", CultureInfo.InvariantCulture);
                }

                // OPEN FOR BIDDER columns: đọc cells (currently empty in template, bidder fills these)
                double? unitPrice = null;
                double? amount = null;
                bool priceUnparsable = false;
                string priceRawText = "";

                foreach (var col in editableColumns)
                {
                    if (!columnIndexByKey.TryGetValue(col.Key, out var colIdx))
                    {
                        tamperingWarnings.Add(new BoqBidValidationWarning
                        {
                            Severity = BoqBidValidationSeverity.Warning,
                            LineItemId = lineItem.Id,
                            ColumnKey = col.Key,
                            Message = $"Không xác định được vị trí cột '{col.Label}' trong file - bỏ qua, để trống."
                        });
                        continue;
                    }

                    var cell = mainSheet.Cell(excelRowIndex, colIdx);

                    if (col.DataType == BoqColumnDataType.Number || col.DataType == BoqColumnDataType.Formula)
                    {
                        // An empty numeric cell is stored as an empty string and leaves unitPrice
                        // or amount null.
                        if (cell.IsEmpty())
                        {
                            lineValue.Values[col.Key] = "";
                            continue;
                        }
                        if (TryReadNumber(cell, out var parsed, out var rawNum))
                        {
                            // Parsed numbers are stored with the "R" round-trip format and
                            // invariant culture, so they read back to the same double.
                            lineValue.Values[col.Key] = parsed.ToString("R", CultureInfo.InvariantCulture);
                            if (col.Key == KeyUnitPrice) unitPrice = parsed;
                            else if (col.Key == KeyAmount) amount = parsed;
                        }
                        else
                        {
                            // For unitPrice, non-blank text that does not parse marks the price as
                            // unreadable. For other Number columns it raises a Warning, and a
                            // Formula column is blanked without one.
                            lineValue.Values[col.Key] = ""; // không đọc được số -> coi như không hợp lệ
                            if (col.Key == KeyUnitPrice)
                            {
                                priceUnparsable = !string.IsNullOrWhiteSpace(rawNum);
                                priceRawText = rawNum;
                            }
                            else if (col.DataType == BoqColumnDataType.Number && !string.IsNullOrWhiteSpace(rawNum))
                            {
                                tamperingWarnings.Add(new BoqBidValidationWarning
                                {
                                    Severity = BoqBidValidationSeverity.Warning,
                                    LineItemId = lineItem.Id,
                                    ColumnKey = col.Key,
                                    Message = $"Dòng '{DisplayCode(lineItem)}': cột '{col.Label}' không phải số ('{rawNum}') - bỏ qua."
                                });
                            }
                        }
                    }
                    else
                    {
                        // Cells that are neither Number nor Formula are stored as raw text,
                        // trimmed when the cell holds a string.
                        lineValue.Values[col.Key] = ReadCellRaw(cell);
                    }
                }

                // Xác định có báo giá không: đơn giá không đọc được, âm, hoặc cả đơn giá lẫn thành tiền bằng 0
                if (hasUnitPriceColumn && Math.Abs(lineItem.Quantity) > 1e-9)
                {
                    string dispCode = DisplayCode(lineItem);
                    string? reason = null;
                    if (priceUnparsable)
                    {
                        reason = "không đọc được đơn giá '" + priceRawText + "'";
                    }
                    else if ((unitPrice.HasValue && unitPrice.Value < 0d) || (amount.HasValue && amount.Value < 0d))
                    {
                        reason = "giá ÂM - không dùng giá này";
                        // A negative price is cleared from the stored values, so later steps do
                        // not use it.
                        lineValue.Values[KeyUnitPrice] = "";
                        if (lineValue.Values.ContainsKey(KeyAmount)) lineValue.Values[KeyAmount] = "";
                    }
                    else if (unitPrice.GetValueOrDefault() == 0d && amount.GetValueOrDefault() == 0d)
                    {
                        reason = unitPrice.HasValue ? "đơn giá bằng 0" : "chưa điền đơn giá";
                    }

                    if (reason != null)
                    {
                        // A line without a price still joins the submission below, but it is
                        // listed as missing and raises an Error.
                        missingPriceLines.Add(dispCode);
                        tamperingWarnings.Add(new BoqBidValidationWarning { Severity = BoqBidValidationSeverity.Error, LineItemId = lineItem.Id, ColumnKey = KeyUnitPrice, Message = $"Dòng '{dispCode}': {reason} - coi như CHƯA BÁO GIÁ dòng này." });
                    }
                }

                submission.LineValues.Add(lineValue);
            }

            if (missingPriceLines.Count > 0)
            {
                // The summary goes in at index 0 so that it is the first warning shown.
                tamperingWarnings.Insert(0, new BoqBidValidationWarning
                {
                    Severity = BoqBidValidationSeverity.Error,
                    Message = $"Báo giá thiếu {missingPriceLines.Count} dòng (để trống, bằng 0, âm, không đọc được " +
                              "hoặc bị xoá khỏi file). So sánh giá sẽ cộng thêm phần thiếu theo giá cao nhất của nhà thầu khác."
                });
            }

            submission.ValidationWarnings = tamperingWarnings;

            // Any Error makes the outcome NeedsReview; otherwise any warning at all, Info
            // included, gives SuccessWithWarnings.
            var outcome = tamperingWarnings.Any(w => w.Severity == BoqBidValidationSeverity.Error)
                ? BoqBidImportOutcome.NeedsReview
                : tamperingWarnings.Count > 0 ? BoqBidImportOutcome.SuccessWithWarnings : BoqBidImportOutcome.Success;

            return new BoqBidImportResult
            {
                Outcome = outcome,
                Submission = submission,
                ReceivedLineCount = receivedLineCount,
                MissingPriceLineCodes = missingPriceLines
            };
        }
    }

    /// <summary>
    /// A failed result carries only the outcome and the message, with no submission.
    /// </summary>
    private static BoqBidImportResult Failed(string reason) => new BoqBidImportResult
    {
        Outcome = BoqBidImportOutcome.Failed,
        FatalError = reason
    };

    /// <summary>
    /// Row 1 is skipped as a header. Keys are trimmed but values are not, rows with a blank key are
    /// ignored, and a repeated key keeps its last value. A sheet with no used rows gives lastRow 1,
    /// so nothing is read.
    /// </summary>
    private static Dictionary<string, string> ReadMetaKeyValue(IXLWorksheet metaSheet)
    {
        var meta = new Dictionary<string, string>(StringComparer.Ordinal);
        var lastRow = metaSheet.LastRowUsed()?.RowNumber() ?? 1;
        for (int r = 2; r <= lastRow; r++)
        {
            var key = metaSheet.Cell(r, 1).GetString().Trim();
            if (string.IsNullOrEmpty(key)) continue;
            meta[key] = metaSheet.Cell(r, 2).GetString();
        }
        return meta;
    }

    /// <summary>
    /// Đọc giá trị thô của ô, tránh bẫy "đa chuẩn ngôn ngữ Windows": dùng GetString()/GetDouble()
    /// của ClosedXML (OOXML chuẩn, luôn invariant, không bao giờ theo regional settings).
    /// </summary>
    private static string ReadCellRaw(IXLCell cell)
    {
        // Empty cells give an empty string. Numbers use invariant culture, dates use the
        // round-trip "O" format, and text is trimmed.
        if (cell.IsEmpty()) return "";
        return cell.DataType switch
        {
            XLDataType.Number => cell.GetDouble().ToString(CultureInfo.InvariantCulture),
            XLDataType.Boolean => cell.GetBoolean().ToString(),
            XLDataType.DateTime => cell.GetDateTime().ToString("O"),
            _ => cell.GetString().Trim()
        };
    }

    /// <summary>
    /// System columns named code, description, unit or quantity take their expected value from item
    /// properties. Any other key falls back to the item's CustomFieldValues. A numeric expectation
    /// is set only for quantity and for Number custom fields that
    /// VndNumberParser.TryParseStoredOrVn can parse; everything else is compared as text.
    /// </summary>
    private static bool TryComputeExpectedFixedValue(BoqColumnDefinition col, BoqLineItem item, BoqInstance instance, out string expectedText, out double? expectedNumeric, out string? altExpectedText)
    {
        expectedNumeric = null;
        altExpectedText = null;

        if (col.IsSystemColumn)
        {
            switch (col.Key)
            {
                case "code":
                    expectedText = item.Code ?? "";
                    // The classification node code is accepted as an alternative only when the
                    // item has no code of its own.
                    altExpectedText = string.IsNullOrEmpty(item.Code) ? NodeCodeOf(instance, item) : null;
                    return true;
                case "description":
                    expectedText = item.Description ?? "";
                    return true;
                case "unit":
                    expectedText = item.Unit ?? "";
                    return true;
                case "quantity":
                    expectedNumeric = item.Quantity;
                    expectedText = item.Quantity.ToString(CultureInfo.InvariantCulture);
                    return true;
                default:
                    break;
            }
        }

        if (item.CustomFieldValues.TryGetValue(col.Key, out var stored))
        {
            expectedText = stored ?? "";
            if (col.DataType == BoqColumnDataType.Number && VndNumberParser.TryParseStoredOrVn(stored, out var num))
            {
                expectedNumeric = num;
            }
            return true;
        }

        expectedText = "";
        return false;
    }

    /// <summary>
    /// Returns an empty string when the item has no node id or the node is not in the
    /// classification tree.
    /// </summary>
    private static string NodeCodeOf(BoqInstance instance, BoqLineItem item)
    {
        if (string.IsNullOrEmpty(item.ClassificationNodeId)) return "";
        return instance.ClassificationTree.FirstOrDefault(n => n.Id == item.ClassificationNodeId)?.Code ?? "";
    }

    /// <summary>
    /// Returns the trimmed code if there is one. Otherwise it returns the description cut to 40
    /// characters plus "..." (a 55-character description shows its first 40), or a placeholder when
    /// both are blank.
    /// </summary>
    private static string DisplayCode(BoqLineItem item)
    {
        if (!string.IsNullOrWhiteSpace(item.Code)) return item.Code.Trim();
        var desc = (item.Description ?? "").Trim();
        if (desc.Length > 40) desc = desc.Substring(0, 40) + "...";
        return desc.Length > 0 ? desc : "(dòng không mã)";
    }

    private static bool TextEquals(string a, string b) =>
        string.Equals(NormalizeForCompare(a), NormalizeForCompare(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Splitting with a null separator breaks on any whitespace, so "  Bê tông\tM250 " becomes "Bê
    /// tông M250"; null is treated as empty.
    /// </summary>
    internal static string NormalizeForCompare(string? s) =>
        string.Join(" ", (s ?? "").Normalize(System.Text.NormalizationForm.FormC)
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Đọc số từ ô Excel: giá trị thật (Number) luôn invariant; giá trị dạng Text là nhập tay
    /// của nhà thầu → parse theo chuẩn VN (VndNumberParser). Tránh đọc nhầm text "50.000.000".
    /// </summary>
    private static bool TryReadNumber(IXLCell cell, out double value, out string rawText)
    {
        // A Number cell is read directly, and NaN or infinity is rejected. Any other type, or an
        // exception while reading, falls back to parsing the cell's raw text with VndNumberParser.
        // rawText is always set so callers can quote it in messages.
        value = 0d;
        rawText = "";
        if (cell.IsEmpty()) return false;
        try
        {
            if (cell.DataType == XLDataType.Number)
            {
                value = cell.GetDouble();
                rawText = value.ToString(CultureInfo.InvariantCulture);
                return !double.IsNaN(value) && !double.IsInfinity(value);
            }
        }
        catch
        {
        }

        rawText = ReadCellRaw(cell);
        return VndNumberParser.TryParse(rawText, out value);
    }

    /// <summary>
    /// File mời thầu phát hành bởi phiên bản cũ không có cột mã dòng ẩn — giá được ghép theo số dòng Excel,
    /// nên nếu nhà thầu chèn/xoá/đổi chỗ dòng thì giá bị ghép lệch im lặng. Phát hiện bằng cách so
    /// Mã hiệu/Mô tả trên từng dòng của file với dòng BoQ tương ứng.
    /// canVerify=false (BoQ không có cột Mã hiệu lẫn Mô tả): không thể xác nhận, bỏ qua kiểm tra —
    /// khi đó vẫn phát 1 Warning chung ở nơi gọi.
    /// </summary>
    private static List<string> FindLegacyMisalignedRows(
        BoqInstance instance,
        IXLWorksheet sheet,
        Dictionary<string, int> colIndexByKey,
        Dictionary<string, int> expectedRowByItemId,
        out bool canVerify)
    {
        var misaligned = new List<string>();
        bool hasCodeCol = colIndexByKey.TryGetValue("code", out var codeCol);
        bool hasDescCol = colIndexByKey.TryGetValue("description", out var descCol);
        // The check can run if at least one of the code or description columns is in the issued
        // column order.
        canVerify = hasCodeCol | hasDescCol;
        if (!canVerify)
        {
            return misaligned;
        }

        foreach (var item in instance.LineItems)
        {
            // Items missing from the issued row map are skipped here; the caller deals with them
            // separately.
            if (!expectedRowByItemId.TryGetValue(item.Id, out var row)) continue;

            // Each match flag starts true, so only a column that exists in the file can mark a row
            // as misaligned.
            bool codeMatches = true;
            bool descMatches = true;
            string excelCode = "";
            string excelDesc = "";

            if (hasCodeCol)
            {
                excelCode = ReadCellRaw(sheet.Cell(row, codeCol));
                var itemCode = item.Code ?? "";
                codeMatches = TextEquals(excelCode, itemCode) ||
                              (string.IsNullOrEmpty(item.Code) && TextEquals(excelCode, NodeCodeOf(instance, item)));
            }
            if (hasDescCol)
            {
                excelDesc = ReadCellRaw(sheet.Cell(row, descCol));
                descMatches = TextEquals(excelDesc, item.Description ?? "");
            }

            if (!codeMatches || !descMatches)
            {
                // Shows the file's code, or its description when the code is blank, cut to 40
                // characters, next to the BoQ's display code for that row.
                var shown = !string.IsNullOrWhiteSpace(excelCode) ? excelCode : excelDesc;
                if (shown.Length > 40) shown = shown.Substring(0, 40) + "...";
                misaligned.Add($"- Dòng Excel {row}: BoQ là '{DisplayCode(item)}', file ghi '{shown}'");
            }
        }
        return misaligned;
    }
}
