/*
 * Builds a single-sheet .xlsx clash report from a ClashTestDefinition. The sheet has six merged
 * metadata rows and a blank row, then for each result group a merged title, a 13-column header row
 * and one bordered row per clash item, with an optional scaled thumbnail in the last column.
 * ExportWithDialog asks for a path, calls Export, then opens the saved file through the shell; any
 * failure shows a message box instead of throwing. Export threads a plain int row cursor through
 * every write and holds each thumbnail MemoryStream in a list that is disposed only after SaveAs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using ClosedXML.Excel.Drawings;
using GalvoFen.Models;
using Microsoft.Win32;

namespace GalvoFen.Clash
{
    /// <summary>
    /// Xuất báo cáo xung đột ra Excel (.xlsx) cho 1 <see cref="ClashTestDefinition"/>: mỗi nhóm kết quả
    /// là một bảng, mỗi cặp xung đột là 1 dòng (ID Revit/GlobalId/Tên cả 2 phía, khoảng cách, trạng
    /// thái, phụ trách, ghi chú) và 1 ô ảnh thumbnail. Data nguồn = <c>definition.ResultGroups</c>.
    /// </summary>
    public static class ClashExcelExporter
    {
        private const string SheetName = "Clash Report";

        /// <summary>
        /// Width of every merged title row, group title and data table; it matches the 13 header
        /// labels and the thumbnail column index.
        /// </summary>
        private const int ColumnCount = 13;

        /// <summary>
        /// Thumbnails are anchored in the last table column (column M), the same column whose width
        /// is fixed after auto-fit.
        /// </summary>
        private const int ThumbColumnIndex = 13;

        /// <summary>
        /// Together with the height limit below, this is the pixel box thumbnails are shrunk into
        /// while keeping aspect ratio; smaller images are never enlarged.
        /// </summary>
        private const int ThumbMaxWidthPx = 320;

        private const int ThumbMaxHeightPx = 180;

        /// <summary>
        /// Rows 1 to 6 are exactly the six rows written by WriteTitleRow, so freezing this many
        /// keeps all the metadata visible while scrolling.
        /// </summary>
        private const int HeaderDataStartRow = 6;

        /// <summary>SaveFileDialog → xuất → mở file luôn. Thất bại → messagebox lỗi (không throw).</summary>
        public static void ExportWithDialog(ClashTestDefinition def, System.Windows.Window owner)
        {
            // The suggested name joins the sanitized test name with the local time, e.g. a test
            // named "A/B" saved at 14:05 gives Clash_A_B_yyyyMMdd_1405.xlsx.
            var dlg = new SaveFileDialog
            {
                Title = "Xuất báo cáo Clash (Excel)",
                Filter = "Excel files|*.xlsx",
                FileName = $"Clash_{Sanitize(def.Name)}_{DateTime.Now:yyyyMMdd_HHmm}.xlsx",
            };

            // ShowDialog returns bool?, so comparing with true treats both false and null as a
            // cancel; the owner overload is used only when a window is supplied.
            if (owner != null ? dlg.ShowDialog(owner) != true : dlg.ShowDialog() != true)
            {
                return;
            }

            try
            {
                // Export runs inside the try, so a failed write skips opening the file and goes
                // straight to the message box.
                Export(def, dlg.FileName);
                ProcessStartInfo psi = new ProcessStartInfo(dlg.FileName);
                // UseShellExecute makes the OS open the .xlsx with its associated program rather
                // than trying to run the file as an executable.
                psi.UseShellExecute = true;
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                BTMessage.ShowError("Xuất Excel thất bại: " + ex.Message, ex, "Lỗi", null);
            }
        }

        /// <summary>Xuất thực sự — tách riêng để có thể test/gọi không qua dialog.</summary>
        public static void Export(ClashTestDefinition def, string filePath)
        {
            using (XLWorkbook workbook = new XLWorkbook())
            {
                IXLWorksheet ws = workbook.AddWorksheet(SheetName);
                // Each stream handed to AddPicture is collected here and disposed in the finally
                // block, so all of them stay open until SaveAs has written the workbook.
                List<MemoryStream> pictureStreams = new List<MemoryStream>();

                try
                {
                    // === Tiêu đề + metadata tổng ===
                    int row = 1;
                    // Row trace: the six title calls fill rows 1 to 6 and leave row at 7, and the
                    // increment after them makes row 8 the first content row.
                    row = WriteTitleRow(ws, row, ColumnCount, "BÁO CÁO KIỂM TRA XUNG ĐỘT (CLASH DETECTION)", bold: true, fontSize: 14);
                    row = WriteTitleRow(ws, row, ColumnCount, "Test: " + def.Name, bold: true, fontSize: 11);
                    row = WriteTitleRow(ws, row, ColumnCount, "Selection A: " + def.SelectionA.Describe() + "    |    Selection B: " + def.SelectionB.Describe());
                    row = WriteTitleRow(ws, row, ColumnCount,
                        $"Loại: {def.Type}    Tolerance: {def.Tolerance:0.000} m    " +
                        $"Chạy lúc: {(def.LastRunAt.HasValue ? def.LastRunAt.Value.ToString("dd/MM/yyyy HH:mm") : "chưa chạy")}    " +
                        $"Tổng số xung đột: {def.TotalClashCount}");
                    row = WriteTitleRow(ws, row, ColumnCount,
                        $"Theo trạng thái:  New {def.CountNew}  ·  Active {def.CountActive}  ·  Reviewed {def.CountReviewed}  ·  " +
                        $"Approved {def.CountApproved}  ·  Resolved {def.CountResolved}");
                    row = WriteTitleRow(ws, row, ColumnCount,
                        "ID Revit: trong Revit vào Manage, Select by ID, dán ID rồi bấm OK để chọn cấu kiện cần sửa (cột ID Revit A;B chọn được cả 2 cấu kiện).");
                    row++; // dòng trống phân tách metadata / nội dung

                    // With no groups, only an italic notice in row 8 is written; freezing, column
                    // sizing and saving still run.
                    if (def.ResultGroups.Count == 0)
                    {
                        IXLCell empty = ws.Cell(row, 1);
                        empty.Value = "Chưa có kết quả - Test chưa chạy hoặc không phát hiện xung đột nào.";
                        empty.Style.Font.Italic = true;
                    }
                    else
                    {
                        foreach (ClashResultGroup group in def.ResultGroups)
                        {
                            // === Tiêu đề nhóm ===
                            IXLCell groupTitle = ws.Cell(row, 1);
                            groupTitle.Value = $"{group.ModelPairLabel} - {group.Items.Count} cặp xung đột - Trạng thái: {group.Status}";
                            // The merge spans all 13 columns, and value and style go on the first
                            // cell, which is the one the merged range displays.
                            ws.Range(row, 1, row, ColumnCount).Merge();
                            groupTitle.Style.Font.Bold = true;
                            groupTitle.Style.Fill.BackgroundColor = XLColor.FromHtml("#F2F2F2");
                            row++;

                            // === Header bảng ===
                            int headerRow = row;
                            string[] headers = {
                                "#", "ID Revit A", "ID Revit B", "ID Revit A;B",
                                "Tên cấu kiện A", "Tên cấu kiện B", "GlobalId A", "GlobalId B",
                                "Khoảng cách (m)", "Trạng thái", "Phụ trách", "Ghi chú", "Ảnh",
                            };
                            // Labels map one-to-one to columns 1 to 13, so the per-item writes
                            // below must keep the same column numbers.
                            for (int i = 0; i < headers.Length; i++)
                            {
                                IXLCell headerCell = ws.Cell(headerRow, i + 1);
                                headerCell.Value = headers[i];
                                headerCell.Style.Font.Bold = true;
                                headerCell.Style.Fill.BackgroundColor = XLColor.FromHtml("#DCE6F1");
                                headerCell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                            }

                            row++;
                            // Sequence numbers restart at 1 in each group.
                            int stt = 1;
                            foreach (ClashItem item in group.Items)
                            {
                                ws.Cell(row, 1).Value = stt;

                                // ID Revit: số nguyên + định dạng "0".
                                SetRevitId(ws.Cell(row, 2), item.RevitIdA);
                                SetRevitId(ws.Cell(row, 3), item.RevitIdB);
                                ws.Cell(row, 4).Value = item.RevitPair; // "A;B" – dán vào Select-by-ID phía Revit khi sửa cả 2 cấu kiện.

                                ws.Cell(row, 5).Value = item.NameA ?? "";
                                ws.Cell(row, 6).Value = item.NameB ?? "";
                                ws.Cell(row, 7).Value = item.IdTextA;
                                ws.Cell(row, 8).Value = item.IdTextB;

                                IXLCell distanceCell = ws.Cell(row, 9);
                                // Distance is stored as a number, not text, so it stays sortable
                                // and filterable, and it is shown with three decimals.
                                distanceCell.Value = item.Distance;
                                distanceCell.Style.NumberFormat.Format = "0.000";

                                ws.Cell(row, 10).Value = item.Status.ToString();
                                ws.Cell(row, 11).Value = item.AssignedTo ?? "";
                                ws.Cell(row, 12).Value = item.Notes ?? "";

                                // Ảnh thumbnail: anchor vào cột M của dòng này, giới hạn 320x180 px (giữ tỉ lệ).
                                if (ClashImageUtil.IsSupported(item.Screenshot) && ClashImageUtil.TryGetPixelSize(item.Screenshot, out int imgW, out int imgH))
                                {
                                    // The scale is the tighter of the width and height ratios,
                                    // capped at 1: 1280x720 gives 0.25 and draws at 320x180,
                                    // 640x640 gives 0.28125 and draws at 180x180, and 200x100
                                    // stays 200x100.
                                    double fit = Math.Min(1.0, Math.Min((double)ThumbMaxWidthPx / imgW, (double)ThumbMaxHeightPx / imgH));
                                    // Rounding can reach zero for very thin images; for example,
                                    // 10000x1 scales by 0.032, so its height would round to 0.
                                    // Each side is therefore held to at least 1 pixel.
                                    int drawW = Math.Max(1, (int)Math.Round(imgW * fit));
                                    int drawH = Math.Max(1, (int)Math.Round(imgH * fit));

                                    Stream imageStream = new MemoryStream(item.Screenshot);
                                    pictureStreams.Add((MemoryStream)imageStream);

                                    // IsSupported has already excluded unknown data, so anything
                                    // not detected as JPEG here is PNG.
                                    XLPictureFormat format = ClashImageUtil.Detect(item.Screenshot) == ClashImageUtil.ImageKind.Jpeg
                                        ? XLPictureFormat.Jpeg
                                        : XLPictureFormat.Png;

                                    ws.AddPicture(imageStream, format)
                                        .MoveTo(ws.Cell(row, ThumbColumnIndex))
                                        .WithSize(drawW, drawH);

                                    // ~0.75 pt/px + padding → ô có độ cao riêng cho thumbnail.
                                    ws.Row(row).Height = (drawH * 0.75) + 6.0;
                                    // Only rows that carry a picture get a custom height and
                                    // vertical centring, so their text lines up with the
                                    // thumbnail; a 180 px drawing gives 141 pt. Rows without a
                                    // picture keep the default height.
                                    ws.Range(row, 1, row, ColumnCount).Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                                }

                                // Viền mỏng mọi ô của hàng dữ liệu — trang trí, KHÔNG phụ thuộc ảnh.
                                for (int c = 1; c <= ColumnCount; c++)
                                {
                                    ws.Cell(row, c).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                                }

                                row++;
                                stt++;
                            }

                            row++; // dòng trống giữa các nhóm
                        }
                    }

                    // Freeze vùng tiêu đề: giữ metadata khi cuộn.
                    ws.SheetView.FreezeRows(HeaderDataStartRow);
                    // Auto-fit runs after all values are written, then the two name columns are
                    // capped at 45 characters with wrapping, so long names grow the row height
                    // instead of the width.
                    ws.Columns().AdjustToContents();
                    foreach (int col in new[] { 5, 6 }) // Tên cấu kiện A, Tên cấu kiện B
                    {
                        if (ws.Column(col).Width > 45.0)
                        {
                            ws.Column(col).Width = 45.0;
                        }
                        ws.Column(col).Style.Alignment.WrapText = true;
                    }
                    // 320 px divided by 7 plus 2 gives about 47.7 character units, enough for the
                    // widest thumbnail.
                    ws.Column(13).Width = ThumbMaxWidthPx / 7.0 + 2.0; // cột ảnh cố định, AdjustToContents bỏ qua ảnh

                    // A bare file name has no directory part, so GetDirectoryName returns empty
                    // and folder creation is skipped; otherwise any missing folders are created
                    // before saving.
                    string dir = Path.GetDirectoryName(filePath);
                    if (!string.IsNullOrEmpty(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }

                    workbook.SaveAs(filePath);
                }
                finally
                {
                    foreach (MemoryStream ms in pictureStreams)
                    {
                        ms.Dispose();
                    }
                }
            }
        }

        /// <summary>Ghi ID Revit dạng số nguyên (định dạng "0"); không phải số → ghi nguyên chuỗi.</summary>
        private static void SetRevitId(IXLCell cell, string id)
        {
            // Null or empty IDs give an empty cell.
            if (string.IsNullOrEmpty(id))
            {
                cell.Value = "";
                return;
            }
            // IDs that parse as a long are stored as numbers with format "0", so Excel shows every
            // digit without decimals or an exponent. For example, "123456" becomes the number
            // 123456, while "12a" or a value beyond the long range stays as text.
            if (long.TryParse(id, out long n))
            {
                cell.Value = n;
                cell.Style.NumberFormat.Format = "0";
            }
            else
            {
                cell.Value = id;
            }
        }

        /// <summary>Ghi dòng tiêu đề: merge ngang colCount ô, in đậm/cỡ chữ theo tham số. Trả về row tiếp theo.</summary>
        private static int WriteTitleRow(IXLWorksheet ws, int row, int colCount, string text, bool bold = false, double fontSize = 11)
        {
            IXLCell cell = ws.Cell(row, 1);
            cell.Value = text;
            // A single column has nothing to merge, so merging is skipped; the font settings apply
            // to the first cell either way.
            if (colCount > 1)
            {
                ws.Range(row, 1, row, colCount).Merge();
            }
            cell.Style.Font.Bold = bold;
            cell.Style.Font.FontSize = fontSize;
            // Returning the next row lets callers chain calls as row = WriteTitleRow(...).
            return row + 1;
        }

        /// <summary>Tên file an toàn (bỏ ký tự cấm trong tên file của Windows).</summary>
        private static string Sanitize(string s)
        {
            // Each character that is invalid in file names becomes an underscore, so the length is
            // unchanged, e.g. "A:B" becomes "A_B".
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                s = s.Replace(c, '_');
            }
            return s;
        }
    }
}
