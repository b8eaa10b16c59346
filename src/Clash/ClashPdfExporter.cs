/*
 * Builds a printable A4 PDF report of one clash test with QuestPDF and can ask the user where to
 * save it before opening the result. ExportWithDialog picks a path, calls Export, then opens the
 * file. Export lays out a repeating header and footer around a content column. In that column,
 * each result group gets a numbered table of clashing element pairs, followed by a two-column grid
 * of screenshot cards for the pairs that have a supported image. ElementCell, HeaderCell and
 * BodyCell are the shared cell styles the tables use.
 */
#nullable enable
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using Microsoft.Win32;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using GalvoFen.Models;

namespace GalvoFen.Clash;

/// <summary>
/// Xuất báo cáo Clash ra PDF (ID Revit / tên + ảnh chụp cho từng cặp xung đột). Thư viện QuestPDF.
/// </summary>
public static class ClashPdfExporter
{
    /// <summary>
    /// The static constructor runs before any member of this class is first used, so the QuestPDF
    /// license is set before Export can create a document.
    /// </summary>
    static ClashPdfExporter()
    {
        QuestPDF.Settings.License = LicenseType.Professional;
    }

    /// <summary>Hỏi nơi lưu rồi xuất PDF và mở file.</summary>
    public static void ExportWithDialog(ClashTestDefinition def, Window? owner)
    {
        // The suggested name is the test name, with invalid file-name characters replaced by
        // Sanitize, followed by a timestamp formatted yyyyMMdd_HHmm.
        var dlg = new SaveFileDialog
        {
            Title = "Xuất báo cáo Clash (PDF)",
            Filter = "PDF files|*.pdf",
            FileName = $"Clash_{Sanitize(def.Name)}_{DateTime.Now:yyyyMMdd_HHmm}.pdf",
        };
        // ShowDialog returns a nullable bool, so cancelling or closing the dialog (false or null)
        // returns without exporting; the owner overload is used only when a window was given.
        if (!(owner != null ? dlg.ShowDialog(owner) == true : dlg.ShowDialog() == true)) return;

        try
        {
            Export(def, dlg.FileName);
            // UseShellExecute makes the shell open the PDF with its associated viewer rather than
            // trying to start the file as an executable.
            Process.Start(new ProcessStartInfo(dlg.FileName) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Any exception from generating or opening the file is shown to the user with its
            // message instead of propagating out of the dialog flow.
            BTMessage.ShowError("Xuất PDF thất bại: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Only one page template is defined; QuestPDF flows the content column across as many pages as
    /// needed and repeats the header and footer on each.
    /// </summary>
    public static void Export(ClashTestDefinition def, string filePath)
    {
        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(30);
                page.DefaultTextStyle(x => x.FontSize(10));

                page.Header().Column(col =>
                {
                    col.Item().Text("BÁO CÁO KIỂM TRA XUNG ĐỘT (CLASH DETECTION)")
                        .FontSize(16).Bold();
                    col.Item().PaddingTop(4).Text("Test: " + def.Name).FontSize(11).SemiBold();
                    col.Item().Text($"Selection A: {def.SelectionA.Describe()}    |    Selection B: {def.SelectionB.Describe()}");
                    // LastRunAt is nullable, and a test that has never run shows the fallback
                    // text; the tolerance is printed with three decimals, so 0.01 becomes 0.010.
                    col.Item().Text(
                        $"Loại: {def.Type}    Tolerance: {def.Tolerance:0.000} m    " +
                        $"Chạy lúc: {def.LastRunAt?.ToString("dd/MM/yyyy HH:mm") ?? "chưa chạy"}    " +
                        $"Tổng số xung đột: {def.TotalClashCount}"
                    );
                    col.Item().Text($"Theo trạng thái:  New {def.CountNew}  ·  Active {def.CountActive}  ·  Reviewed {def.CountReviewed}  ·  Approved {def.CountApproved}  ·  Resolved {def.CountResolved}");
                    col.Item().PaddingTop(2)
                        .Text("ID Revit: trong Revit vào Manage, Select by ID, dán ID (nhiều ID cách nhau dấu ;) rồi bấm OK để chọn cấu kiện cần sửa.")
                        .FontSize(8.5f).Italic();
                    col.Item().PaddingTop(4).LineHorizontal(1).LineColor(Colors.Grey.Darken1);
                });

                page.Content().PaddingTop(10).Column(col =>
                {
                    // With no result groups, a placeholder line is added and the lambda returns
                    // early, so neither tables nor image grids are built.
                    if (def.ResultGroups.Count == 0)
                    {
                        col.Item().PaddingTop(20).AlignCenter()
                            .Text("Chưa có kết quả - Test chưa chạy hoặc không phát hiện xung đột nào.")
                            .Italic();
                        return;
                    }

                    foreach (var group in def.ResultGroups)
                    {
                        col.Item().PaddingTop(12)
                            .Text($"{group.ModelPairLabel} - {group.Items.Count} cặp xung đột - Trạng thái: {group.Status}")
                            .Bold().FontSize(11);

                        // Each table row is filled cell by cell, so the seven cells added per item
                        // must match the seven columns and the header order exactly, or values
                        // shift into the wrong columns.
                        col.Item().PaddingTop(4).Table(table =>
                        {
                            // # | Cấu kiện A | Cấu kiện B | m | Trạng thái | Phụ trách | Ghi chú
                            table.ColumnsDefinition(c =>
                            {
                                // The constant columns are fixed widths in points, and the
                                // relative columns share the remaining width by weight; for
                                // example, each 1.7 column is just over twice as wide as the 0.8
                                // status column.
                                c.ConstantColumn(22);
                                c.RelativeColumn(1.7f);
                                c.RelativeColumn(1.7f);
                                c.ConstantColumn(55);
                                c.RelativeColumn(0.8f);
                                c.RelativeColumn(1.1f);
                                c.RelativeColumn(1.4f);
                            });

                            table.Header(h =>
                            {
                                h.Cell().Element(HeaderCell).Text("#");
                                h.Cell().Element(HeaderCell).Text("Cấu kiện A");
                                h.Cell().Element(HeaderCell).Text("Cấu kiện B");
                                h.Cell().Element(HeaderCell).Text("Khoảng cách (m)");
                                h.Cell().Element(HeaderCell).Text("Trạng thái");
                                h.Cell().Element(HeaderCell).Text("Phụ trách");
                                h.Cell().Element(HeaderCell).Text("Ghi chú");
                            });

                            // n numbers rows from 1 in item order, matching the i + 1 numbering
                            // used for the image cards below, so a card's # refers to the same
                            // table row even when some items have no image.
                            int n = 1;
                            foreach (var item in group.Items)
                            {
                                table.Cell().Element(BodyCell).Text(n.ToString());
                                table.Cell().Element(BodyCell).Element(c => ElementCell(c, item.RevitIdA, item.NameA, item.IdTextA));
                                table.Cell().Element(BodyCell).Element(c => ElementCell(c, item.RevitIdB, item.NameB, item.IdTextB));
                                table.Cell().Element(BodyCell).Text(item.Distance.ToString("0.000"));
                                table.Cell().Element(BodyCell).Text(item.Status.ToString());
                                table.Cell().Element(BodyCell).Text(item.AssignedTo ?? "");
                                table.Cell().Element(BodyCell).Text(item.Notes ?? "");
                                n++;
                            }
                        });

                        // ── Hình ảnh xung đột (mỗi cặp 1 ảnh) ──
                        var withImages = group.Items
                            .Select((ci, i) => (Item: ci, No: i + 1))
                            .Where(x => ClashImageUtil.IsSupported(x.Item.Screenshot))
                            .ToList();

                        // withImages keeps each item's original 1-based position and only the
                        // items whose Screenshot passes ClashImageUtil.IsSupported; the image
                        // section is skipped entirely when none qualify.
                        if (withImages.Count > 0)
                        {
                            col.Item().PaddingTop(8)
                                .Text($"Hình ảnh xung đột ({withImages.Count}/{group.Items.Count} cặp có ảnh)")
                                .SemiBold().FontSize(10);

                            // Cards fill the two equal columns left to right, so an odd number of
                            // images leaves the last row with one empty slot.
                            col.Item().PaddingTop(4).Table(grid =>
                            {
                                grid.ColumnsDefinition(c =>
                                {
                                    c.RelativeColumn();
                                    c.RelativeColumn();
                                });

                                foreach (var (ci, no) in withImages)
                                {
                                    grid.Cell().Padding(3).Border(0.5f).BorderColor(Colors.Grey.Lighten2)
                                        .Padding(4)
                                        .Column(card =>
                                        {
                                            card.Item().Text($"#{no}   A: {ci.RevitLabelA}   |   B: {ci.RevitLabelB}   |   {ci.Distance:0.000} m")
                                                .SemiBold().FontSize(8);

                                            // The assignee is appended only when it is not blank,
                                            // so an unassigned item shows just its status.
                                            string statusLine = ci.Status.ToString()
                                                + (string.IsNullOrWhiteSpace(ci.AssignedTo) ? "" : "   ·   " + ci.AssignedTo);
                                            card.Item().Text(statusLine).FontSize(8).FontColor(Colors.Grey.Darken2);

                                            // Notes longer than 300 characters are cut to their
                                            // first 300 plus an ellipsis, so a 450-character note
                                            // prints 300 characters and the ellipsis.
                                            if (!string.IsNullOrWhiteSpace(ci.Notes))
                                                card.Item().Text(ci.Notes.Length > 300 ? ci.Notes[..300] + "…" : ci.Notes)
                                                    .FontSize(8).Italic();

                                            // Every image box is a fixed 150 points high, and
                                            // FitArea scales the screenshot to fit inside that
                                            // box; only items that passed IsSupported reach this
                                            // line.
                                            card.Item().PaddingTop(3)
                                                .Height(150)
                                                .AlignCenter().AlignMiddle()
                                                .Image(ci.Screenshot!)
                                                .FitArea();
                                        });
                                }
                            });
                        }
                    }
                });

                // The footer timestamp is taken when the footer is built, and QuestPDF fills in
                // the current page number and total page count while rendering.
                page.Footer().AlignCenter()
                    .Text(x =>
                    {
                        x.Span("GalvoFen - Clash Detection Report - ");
                        x.Span(DateTime.Now.ToString("dd/MM/yyyy HH:mm"));
                        x.Span(" - Trang ");
                        x.CurrentPageNumber();
                        x.Span(" / ");
                        x.TotalPages();
                    });
            });
        })
        .GeneratePdf(filePath);
    }

    /// <summary>1 ô của bảng: ID Revit (đậm) + tên + mã định danh.</summary>
    static void ElementCell(IContainer c, string revitId, string name, string idText)
    {
        // An empty revitId prints a dash placeholder, a blank name is omitted entirely, and idText
        // is always printed in small grey text.
        c.Column(col =>
        {
            col.Item().Text(string.IsNullOrEmpty(revitId) ? "ID Revit: -" : "ID Revit: " + revitId).SemiBold();
            if (!string.IsNullOrWhiteSpace(name))
                col.Item().Text(name).FontSize(7.5f);
            col.Item().Text(idText).FontSize(7).FontColor(Colors.Grey.Darken1);
        });
    }

    /// <summary>
    /// HeaderCell sets semi-bold as the default text style for the cell and adds a heavier bottom
    /// rule than BodyCell, so the header row stands apart from the data rows.
    /// </summary>
    static IContainer HeaderCell(IContainer c) =>
        c.DefaultTextStyle(x => x.SemiBold())
         .PaddingVertical(4).BorderBottom(1).BorderColor(Colors.Grey.Darken1);

    static IContainer BodyCell(IContainer c) =>
        c.PaddingVertical(3).BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2);

    /// <summary>
    /// Each character that Path.GetInvalidFileNameChars reports is replaced with an underscore, so
    /// a name such as A/B becomes A_B; the set of characters depends on the operating system.
    /// </summary>
    static string Sanitize(string s)
    {
        foreach (char c in Path.GetInvalidFileNameChars())
            s = s.Replace(c, '_');
        return s;
    }
}
