/*
 * Exports a bid comparison to an Excel workbook with ClosedXML, with one sheet ranking bidders,
 * one comparing unit prices per bill-of-quantities line, and, only when dumping warnings exist, a
 * third listing them. Export first asks BoqBidComparisonService for each submission's corrected
 * line values, then sorts the bidders once and passes that same order to the sheet writers, so
 * every sheet lists bidders alike. The sheet writers share no state except the workbook, and a
 * failure anywhere inside the try block becomes a failed result instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalvoFen.Models;
using ClosedXML.Excel;

namespace GalvoFen.Services;

/// <summary>
/// Result of one export: FilePath is set only when Success is true, and Error holds the exception
/// message only when it is false.
/// </summary>
public sealed class BoqComparisonExportResult
{
    public bool Success { get; set; }
    public string? FilePath { get; set; }
    public string? Error { get; set; }
}

/// <summary>
/// Xuất bảng so sánh giá dự thầu (bid leveling sheet) ra file Excel.
/// </summary>
public class BoqComparisonExcelExportService
{
    /// <summary>
    /// Display names for the evaluation methods; a method missing from this map is shown by its
    /// enum name through GetValueOrDefault.
    /// </summary>
    private static readonly Dictionary<BoqEvaluationMethod, string> MethodLabels = new()
    {
        [BoqEvaluationMethod.LowestPrice] = "Giá thấp nhất",
        [BoqEvaluationMethod.OfficialEvaluatedPrice] = "Giá đánh giá (GĐG)",
        [BoqEvaluationMethod.AverageRankAcrossLines] = "Xếp hạng rank trung bình (Borda)",
        [BoqEvaluationMethod.ClosestToMedian] = "Gần giá trung vị nhất",
    };

    public BoqComparisonExportResult Export(
        BoqInstance instance, BoqBidPackage package, List<BoqBidSubmission> submissions,
        BoqBidComparisonResult result, string filePath)
    {
        // Argument checks run outside the try block, so these throw to the caller instead of
        // becoming a failed result.
        if (instance is null) throw new ArgumentNullException(nameof(instance));
        if (package is null) throw new ArgumentNullException(nameof(package));
        if (result is null) throw new ArgumentNullException(nameof(result));
        if (string.IsNullOrWhiteSpace(filePath)) throw new ArgumentException("Thiếu đường dẫn file xuất.", nameof(filePath));

        try
        {
            var compSvc = new BoqBidComparisonService();

            // Tính trước giá đã chuẩn hóa (có hiệu chỉnh) theo từng nhà thầu để xuất ở sheet chi tiết.
            var correctedByBidder = new Dictionary<string, Dictionary<string, (double BidderUnit, double Total, double Unit)>>();
            // Each entry maps a line item id to the bidder's unit price, total and normalized unit
            // price for that line.
            foreach (var sub in submissions)
            {
                // A bidder whose values cannot be computed simply has no entry, which later shows
                // as "-" cells and a zero total in the detail sheet.
                try { correctedByBidder[sub.BidderId] = compSvc.GetCorrectedLineValues(instance, sub); }
                catch { /* bỏ qua nhà thầu có lỗi dữ liệu, vẫn xuất phần còn lại */ }
            }

            // OrderBy on !HasSubmission puts bidders with a submission first, since false sorts
            // before true; within each group a missing or non-positive rank maps to int.MaxValue,
            // pushing unranked bidders to the end.
            var orderedBidders = result.Bidders
                .OrderBy(b => !b.HasSubmission)
                .ThenBy(b => b.RankByMethod.TryGetValue(package.PrimaryEvaluationMethod, out var r) && r > 0 ? r : int.MaxValue)
                .ToList();

            // The workbook is disposed when the method returns, after SaveAs or after an
            // exception.
            using var wb = new XLWorkbook();

            WriteRankingSheet(wb, package, orderedBidders);
            WriteDetailSheet(wb, instance, orderedBidders, submissions, correctedByBidder);

            if (result.DumpingWarnings.Count > 0)
                WriteDumpingSheet(wb, instance, result);

            wb.SaveAs(filePath);
            return new BoqComparisonExportResult { Success = true, FilePath = filePath };
        }
        catch (Exception ex)
        {
            // Any failure, including a write error in SaveAs, is reported only through the message
            // text.
            return new BoqComparisonExportResult { Success = false, Error = ex.Message };
        }
    }

    private static void WriteRankingSheet(XLWorkbook wb, BoqBidPackage package, List<BoqBidderComparisonRow> orderedBidders)
    {
        var ws = wb.AddWorksheet("Xếp hạng");
        // The title and subtitle are merged across the nine header columns.
        SetTitle(ws, 1, 9, $"BẢNG XẾP HẠNG SO SÁNH GIÁ DỰ THẦU - {package.Name}", 14);
        SetSubtitle(ws, 2, 9, $"Phương pháp so sánh chính: {MethodLabels.GetValueOrDefault(package.PrimaryEvaluationMethod, package.PrimaryEvaluationMethod.ToString())}");

        var headers = new[] { "STT", "Nhà thầu", "Trạng thái", "Giá thấp nhất", "Giá đánh giá (GĐG)", "Rank TB (Borda)", "% Lệch trung vị", "Hạng (PP chính)", "Số cảnh báo phá giá" };
        for (var i = 0; i < headers.Length; i++)
        {
            var c = ws.Cell(4, i + 1);
            c.Value = headers[i];
            c.Style.Font.Bold = true;
            c.Style.Fill.BackgroundColor = XLColor.FromHtml("#DCE6F1");
            c.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        }

        var row = 5;
        var stt = 1;
        foreach (var b in orderedBidders)
        {
            var bd = b.Breakdown;
            // A missing rank becomes 0, which is written below as an empty cell instead of a
            // number.
            var rank = b.RankByMethod.TryGetValue(package.PrimaryEvaluationMethod, out var r) ? r : 0;

            ws.Cell(row, 1).Value = stt++;
            ws.Cell(row, 2).Value = b.BidderName;
            // A non-empty status text from the comparison wins over the default submitted / not
            // submitted label.
            ws.Cell(row, 3).Value = !string.IsNullOrEmpty(b.StatusText) ? b.StatusText : (b.HasSubmission ? "Đã báo giá" : "Chưa báo giá");
            ws.Cell(row, 4).Value = bd?.BasePriceG;
            ws.Cell(row, 5).Value = bd?.EvaluatedPriceGDG;
            ws.Cell(row, 6).Value = b.AverageRank;
            // The deviation is kept in percent, but the "0.0%" format multiplies by 100, so it is
            // divided first: -12.5 becomes -0.125 and shows as -12.5%.
            ws.Cell(row, 7).Value = b.MedianDeviationPercent.HasValue ? (double?)(b.MedianDeviationPercent.Value / 100.0) : null;
            ws.Cell(row, 8).Value = rank > 0 ? (int?)rank : null;
            ws.Cell(row, 9).Value = 0;

            ws.Cell(row, 4).Style.NumberFormat.Format = "#,##0";
            ws.Cell(row, 5).Style.NumberFormat.Format = "#,##0";
            ws.Cell(row, 6).Style.NumberFormat.Format = "0.00";
            ws.Cell(row, 7).Style.NumberFormat.Format = "0.0%";

            for (var c = 1; c <= headers.Length; c++)
                ws.Cell(row, c).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;

            if (!b.HasSubmission)
            {
                // Bidders without a submission are greyed out across the whole row.
                ws.Row(row).Style.Font.FontColor = XLColor.FromHtml("#999999");
            }

            row++;
        }

        ws.Columns().AdjustToContents();
    }

    private static void WriteDetailSheet(
        XLWorkbook wb, BoqInstance instance, List<BoqBidderComparisonRow> orderedBidders,
        List<BoqBidSubmission> submissions,
        Dictionary<string, Dictionary<string, (double BidderUnit, double Total, double Unit)>> correctedByBidder)
    {
        var ws = wb.AddWorksheet("Chi tiết đơn giá");

        // Four fixed columns, then three per bidder (unit price, amount, note): with 3 bidders the
        // sheet spans 4 + 9 = 13 columns, and bidder i (from 0) starts at column 5 + 3i.
        var totalColumns = 4 + (orderedBidders.Count * 3);
        SetTitle(ws, 1, totalColumns, "BẢNG SO SÁNH ĐƠN GIÁ THEO DÒNG KHỐI LƯỢNG (Bid Leveling Sheet)", 14);

        // Header theo nhà thầu bắt đầu ở cột 5.
        ws.Cell(3, 1).Value = "Mã hiệu";
        ws.Cell(3, 2).Value = "Mô tả công việc";
        ws.Cell(3, 3).Value = "ĐVT";
        ws.Cell(3, 4).Value = "Khối lượng";

        var col = 5;
        foreach (var b in orderedBidders)
        {
            // The bidder name is merged over its three sub-columns, and row 4 holds their labels.
            ws.Range(3, col, 3, col + 2).Merge();
            ws.Cell(3, col).Value = b.BidderName;
            ws.Cell(3, col).Style.Font.Bold = true;
            ws.Cell(4, col).Value = "Đơn giá";
            ws.Cell(4, col + 1).Value = "Thành tiền";
            ws.Cell(4, col + 2).Value = "Ghi chú";
            col += 3;
        }

        // Styles both header rows over every column, including the fixed ones left blank in row 4.
        for (var c = 1; c <= totalColumns; c++)
        {
            for (var r = 3; r <= 4; r++)
            {
                var cell = ws.Cell(r, c);
                cell.Style.Font.Bold = true;
                cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#DCE6F1");
                cell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            }
        }

        // Tổng tiền từng nhà thầu
        var totals = orderedBidders.ToDictionary(b => b.BidderId, _ => 0d);
        var dataRowStart = 5;
        var dataRow = dataRowStart;

        foreach (var line in instance.LineItems)
        {
            ws.Cell(dataRow, 1).Value = line.Code;
            ws.Cell(dataRow, 2).Value = line.Description;
            ws.Cell(dataRow, 3).Value = line.Unit;
            ws.Cell(dataRow, 4).Value = line.Quantity;
            ws.Cell(dataRow, 4).Style.NumberFormat.Format = "#,##0.00";

            // The minimum and maximum are found over all bidders with a value on this line before
            // any cell is written, so each bidder's price can then be compared against them.
            double? minBidderUnit = null;
            double? maxBidderUnit = null;
            foreach (var b in orderedBidders)
            {
                if (!correctedByBidder.TryGetValue(b.BidderId, out var lines) || !lines.TryGetValue(line.Id, out var v)) continue;
                if (minBidderUnit is null || v.BidderUnit < minBidderUnit.Value) minBidderUnit = v.BidderUnit;
                if (maxBidderUnit is null || v.BidderUnit > maxBidderUnit.Value) maxBidderUnit = v.BidderUnit;
            }

            col = 5;
            foreach (var b in orderedBidders)
            {
                var submission = submissions.FirstOrDefault(s => s.BidderId == b.BidderId);
                // A price is written only when the bidder has a submission and a corrected value
                // for this line; otherwise the price and amount cells show "-".
                if (submission is not null && correctedByBidder.TryGetValue(b.BidderId, out var lines) && lines.TryGetValue(line.Id, out var v))
                {
                    ws.Cell(dataRow, col).Value = v.BidderUnit;
                    ws.Cell(dataRow, col + 1).Value = v.Total;
                    ws.Cell(dataRow, col + 2).Value = submission.GetValue(line.Id, "bidderNote") ?? "";
                    ws.Cell(dataRow, col).Style.NumberFormat.Format = "#,##0";
                    ws.Cell(dataRow, col + 1).Style.NumberFormat.Format = "#,##0";
                    // Only written amounts feed the total, so a bidder with missing lines gets a
                    // partial sum.
                    totals[b.BidderId] += v.Total;

                    var lowest = minBidderUnit.HasValue && IsClose(v.BidderUnit, minBidderUnit.Value);
                    // Highest is flagged only when the minimum and maximum differ; if every
                    // bidder's price is the same, all of them are marked lowest and none highest.
                    var highest = maxBidderUnit.HasValue && minBidderUnit.HasValue && !IsClose(minBidderUnit.Value, maxBidderUnit.Value) && IsClose(v.BidderUnit, maxBidderUnit.Value);
                    // Lowest is checked first, so a price close to both the minimum and maximum is
                    // shaded green.
                    if (lowest)
                    {
                        ws.Cell(dataRow, col).Style.Fill.BackgroundColor = XLColor.FromHtml("#E7F5E7"); // xanh nhạt
                        ws.Cell(dataRow, col + 1).Style.Fill.BackgroundColor = XLColor.FromHtml("#E7F5E7");
                    }
                    else if (highest)
                    {
                        ws.Cell(dataRow, col).Style.Fill.BackgroundColor = XLColor.FromHtml("#FCE7E7"); // đỏ nhạt
                        ws.Cell(dataRow, col + 1).Style.Fill.BackgroundColor = XLColor.FromHtml("#FCE7E7");
                    }
                }
                else
                {
                    ws.Cell(dataRow, col).Value = "-";
                    ws.Cell(dataRow, col + 1).Value = "-";
                }
                col += 3;
            }

            for (var c = 1; c <= totalColumns; c++)
                ws.Cell(dataRow, c).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;

            dataRow++;
        }

        // Hàng tổng cộng
        ws.Cell(dataRow, 1).Value = "TỔNG CỘNG";
        ws.Range(dataRow, 1, dataRow, 4).Merge();
        ws.Cell(dataRow, 1).Style.Font.Bold = true;
        ws.Cell(dataRow, 1).Style.Fill.BackgroundColor = XLColor.FromHtml("#F2F2F2");
        col = 5;
        foreach (var b in orderedBidders)
        {
            // Totals go in the amount sub-column of each bidder, matching the amounts above.
            ws.Cell(dataRow, col + 1).Value = totals[b.BidderId];
            ws.Cell(dataRow, col + 1).Style.NumberFormat.Format = "#,##0";
            ws.Cell(dataRow, col).Style.Font.Bold = true;
            ws.Cell(dataRow, col + 1).Style.Font.Bold = true;
            ws.Cell(dataRow, col).Style.Fill.BackgroundColor = XLColor.FromHtml("#F2F2F2");
            ws.Cell(dataRow, col+1).Style.Fill.BackgroundColor = XLColor.FromHtml("#F2F2F2");
            ws.Cell(dataRow, col + 2).Style.Fill.BackgroundColor = XLColor.FromHtml("#F2F2F2");
            col += 3;
        }

        // Freezing four rows and four columns keeps the headers and the line code, description,
        // unit and quantity visible while scrolling across bidders.
        ws.SheetView.FreezeRows(4);
        ws.SheetView.FreezeColumns(4);
        ws.Columns().AdjustToContents();
    }

    private static void WriteDumpingSheet(XLWorkbook wb, BoqInstance instance, BoqBidComparisonResult result)
    {
        var ws = wb.AddWorksheet("Cảnh báo phá giá");
        // The title text is fixed; the warnings listed are whatever the comparison result holds.
        SetTitle(ws, 1, 4, "CẢNH BÁO NGHI NGỜ BỎ GIÁ THẤP BẤT THƯỜNG (≤ -30% so với trung vị)", 13);

        var headers = new[] { "Nhà thầu", "Mã hiệu dòng", "Mô tả", "% Lệch trung vị" };
        for (var i = 0; i < headers.Length; i++)
        {
            var h = ws.Cell(3, i + 1);
            h.Value = headers[i];
            h.Style.Font.Bold = true;
            h.Style.Fill.BackgroundColor = XLColor.FromHtml("#FFF3CD");
            h.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        }

        var row = 4;
        foreach (var w in result.DumpingWarnings)
        {
            // Falls back to the raw bidder id when no bidder row matches the warning.
            var bidderName = result.Bidders.FirstOrDefault(b => b.BidderId == w.BidderId)?.BidderName ?? w.BidderId;
            var line = instance.LineItems.FirstOrDefault(li => li.Id == w.LineItemId);

            ws.Cell(row, 1).Value = bidderName;
            // Without a matching line item, the line id is shown in place of the code and the
            // description is left blank.
            ws.Cell(row, 2).Value = line?.Code ?? w.LineItemId;
            ws.Cell(row, 3).Value = line?.Description ?? "";
            // Divided by 100 for the percent format, as in the ranking sheet.
            ws.Cell(row, 4).Value = w.DeviationPercent / 100.0;
            ws.Cell(row, 4).Style.NumberFormat.Format = "0.0%";

            for (var c = 1; c <= headers.Length; c++)
                ws.Cell(row, c).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            row++;
        }

        ws.Columns().AdjustToContents();
    }

    /// <summary>
    /// The text and font are set on the first cell, which becomes the visible cell of the merged
    /// range; colCount of 1 skips the merge.
    /// </summary>
    private static void SetTitle(IXLWorksheet ws, int row, int colCount, string text, double fontSize)
    {
        var c = ws.Cell(row, 1);
        c.Value = text;
        if (colCount > 1) ws.Range(row, 1, row, colCount).Merge();
        c.Style.Font.Bold = true;
        c.Style.Font.FontSize = fontSize;
    }

    private static void SetSubtitle(IXLWorksheet ws, int row, int colCount, string text)
    {
        var c = ws.Cell(row, 1);
        c.Value = text;
        if (colCount > 1) ws.Range(row, 1, row, colCount).Merge();
        c.Style.Font.Italic = true;
    }

    /// <summary>
    /// Two prices are close when they differ by under 0.01 absolutely or by at most 0.01% of b:
    /// 1,000,000 vs 1,000,050 differ by 50, under 0.0001 × 1,000,050 ≈ 100, so they count as equal.
    /// </summary>
    private static bool IsClose(double a, double b) => Math.Abs(a - b) < 0.01 || Math.Abs(a - b) <= Math.Abs(b) * 0.0001;
}
