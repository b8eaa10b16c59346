/*
 * Presents the outcome of reseeding the database from a report: a colored summary banner, counts
 * of files, imported and expanded cells and warnings, the deleted file names, and a detail list
 * with one row per file plus one per global warning. The constructor rejects a null report and
 * replaces a null deleted-file list with an empty one. It then fills every control once through
 * PopulateUI. The copy button puts the report text and a local timestamp on the clipboard.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using GalvoFen.Services.Seeds;

namespace GalvoFen.Estimate;

/// <summary>
/// Dialog hiển thị kết quả reseed DB. Liệt kê: file đọc, ô import, warnings,
/// và final DB state để xác nhận.
/// </summary>
public partial class SeedImportResultDialog : Window
{
    /// <summary>
    /// Set once in the constructor; PopulateUI and the copy-log handler both read it.
    /// </summary>
    private readonly SeedImportReport _report;

    /// <summary>
    /// Hàng item chi tiết trong danh sách file. Tách biệt khỏi
    /// SeedFileReport để có thể flatten warnings inline.
    /// </summary>
    public sealed class DetailItem
    {
        /// <summary>
        /// PopulateUI always sets this to ✓, ⚠, ✗ or ℹ; the bullet is only the fallback.
        /// </summary>
        public string Icon { get; set; } = "•";
        /// <summary>Dòng chính (tên file + đủ thông tin)</summary>
        public string Title { get; set; } = "";
        /// <summary>Dòng phụ (error/warnings - collapse khi không có)</summary>
        public string SubText { get; set; } = "";
        /// <summary>Visibility cho SubText - "" → Collapsed</summary>
        public Visibility SubTextVisible =>
            string.IsNullOrEmpty(SubText) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// InitializeComponent must run first so the named controls exist before PopulateUI writes to
    /// them.
    /// </summary>
    public SeedImportResultDialog(SeedImportReport report, System.Collections.Generic.List<string> deletedFiles = null)
    {
        InitializeComponent();
        _report = report ?? throw new ArgumentNullException(nameof(report));
        PopulateUI(deletedFiles ?? new System.Collections.Generic.List<string>());
    }

    /// <summary>
    /// Fill toàn bộ UI từ report.
    /// </summary>
    private void PopulateUI(System.Collections.Generic.List<string> deletedFiles)
    {
        // ---- Màu banner: xanh=OK, đỏ=lỗi ----
        bool hasErrors = _report.TotalFilesFailed > 0;
        // Warnings can come from any single file or from the report-wide list.
        bool hasWarnings = _report.Files.Any(f => f.Warnings.Count > 0)
                            || _report.GlobalWarnings.Count > 0;

        // The banner cases are checked in priority order: failed files, then an empty file list,
        // then warnings. For example, one failed file that also has warnings shows only the red
        // error text.
        if (hasErrors)
        {
            SummaryBanner.Background = new SolidColorBrush(Color.FromRgb(0xFF, 0xEB, 0xEE));
            SummaryBanner.BorderBrush = new SolidColorBrush(Color.FromRgb(0xEF, 0x53, 0x50));
            TxtSummary.Foreground = new SolidColorBrush(Color.FromRgb(0xC6, 0x28, 0x28));
            TxtSummary.Text = $"⚠ Có {_report.TotalFilesFailed} file lỗi - " +
                              $"DB có thể đang ở trạng thái không đầy đủ";
        }
        else if (_report.Files.Count == 0)
        {
            // An empty file list uses the same amber colors as the warning case but has its own
            // text.
            SummaryBanner.Background = new SolidColorBrush(Color.FromRgb(0xFF, 0xF8, 0xE1));
            SummaryBanner.BorderBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0x98, 0x00));
            TxtSummary.Foreground = new SolidColorBrush(Color.FromRgb(0xE6, 0x51, 0x00));
            TxtSummary.Text = "Không tìm thấy file Excel seed nào - DB rỗng";
        }
        else if (hasWarnings)
        {
            SummaryBanner.Background = new SolidColorBrush(Color.FromRgb(0xFF, 0xF8, 0xE1));
            SummaryBanner.BorderBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0x98, 0x00));
            TxtSummary.Foreground = new SolidColorBrush(Color.FromRgb(0xE6, 0x51, 0x00));
            TxtSummary.Text = "✓ Reseed xong với một vài cảnh báo - check chi tiết bên dưới";
        }
        else
        {
            // Giữ màu gốc (xanh lá)
            TxtSummary.Text = "✓ Reseed thành công: " + _report.Summary;
        }

        // ---- Stats ----
        if (deletedFiles.Count > 0)
        {
            // File names are joined with commas on one line.
            TxtDeletedFiles.Text = "Đã xóa: " + string.Join(", ", deletedFiles);
        }
        else
        {
            TxtDeletedFiles.Visibility = Visibility.Collapsed;
        }

        // Shows processed over found, e.g. 7 processed out of 8 files reads 7/8.
        TxtFileCount.Text = $"{_report.TotalFilesProcessed}/{_report.Files.Count}";
        // N0 shows no decimals and uses the current culture's thousands separator.
        TxtCellsImported.Text = $"{_report.TotalCellsImported:N0}";
        int totalExpanded = _report.Files.Sum(f => f.CellsExpanded);
        // The plus sign is added only when something was expanded, so zero reads 0 rather than +0.
        TxtCellsExpanded.Text = totalExpanded > 0
            ? $"+{totalExpanded:N0}"
            : "0";
        // Counts per-file and global warnings together; e.g. files with 1 and 2 warnings plus 1
        // global warning give 4.
        int totalWarnings = _report.Files.Sum(f => f.Warnings.Count)
                          + _report.GlobalWarnings.Count;
        TxtWarningCount.Text = totalWarnings.ToString();

        // ---- Detail list ----
        var details = new System.Collections.Generic.List<DetailItem>();
        foreach (var f in _report.Files)
        {
            // A failed file shows ✗ whatever its warnings; a successful one shows ⚠ if it has
            // warnings, else ✓.
            string icon = f.Success
                ? (f.Warnings.Count > 0 ? "⚠" : "✓")
                : "✗";

            // The expand and skip parts appear only when their counts are above zero; e.g. 120
            // imported, 0 expanded and 5 skipped give "→ 120 ô, 5 ô skip".
            string mainLine =
                $"{f.FileName} [{f.Kind}/{f.RegulationCode}] " +
                $"→ {f.CellsImported} ô" +
                (f.CellsExpanded > 0 ? $" (+{f.CellsExpanded} ô expand)" : "") +
                (f.CellsSkippedEmpty > 0 ? $", {f.CellsSkippedEmpty} ô skip" : "");

            var sub = new System.Collections.Generic.List<string>();
            // The error line comes before the warning lines. With neither, the joined SubText is
            // empty, which collapses the second line.
            if (!string.IsNullOrEmpty(f.Error))
                sub.Add("Lỗi: " + f.Error);
            foreach (var w in f.Warnings)
                sub.Add("⚠ " + w);

            details.Add(new DetailItem
            {
                Icon = icon,
                Title = mainLine,
                SubText = string.Join("\n", sub)
            });
        }

        // Global warnings (sheet NhaThau, ChuDonVi không tìm thấy...)
        foreach (var w in _report.GlobalWarnings)
        {
            // Global warnings get their own rows with no second line, after all the file rows.
            details.Add(new DetailItem
            {
                Icon = "⚠",
                Title = w,
                SubText = ""
            });
        }

        // Nếu không có gì (edge case)
        if (details.Count == 0)
        {
            // Added only when there are no files and no global warnings, so the list never shows
            // up blank.
            details.Add(new DetailItem
            {
                Icon = "ℹ",
                Title = "Không có file nào được xử lý.",
                SubText = "Kiểm tra thư mục Resources/Seeds/ có file .xlsx không."
            });
        }

        // The list is built fully before it is assigned. A plain List raises no change
        // notifications, so later edits to it would not appear.
        DetailList.ItemsSource = details;
    }

    /// <summary>
    /// Copy full log vào clipboard - admin có thể paste vào issue report.
    /// </summary>
    private void BtnCopyLog_Click(object sender, RoutedEventArgs e)
    {
        // Any failure while building the text or setting the clipboard is shown in an error
        // message instead of leaving the handler.
        try
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("=== Seed Import Log ===");
            sb.AppendLine(_report.ToString());
            sb.AppendLine();
            // Local time in a fixed, sortable format.
            sb.AppendLine($"Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            Clipboard.SetText(sb.ToString());
            BTMessage.Show(this, "Đã copy log vào clipboard.", "Copy log",
                MessageButtons.OK, MessageInfo.Information);
        }
        catch (Exception ex)
        {
            BTMessage.ShowError("Không copy được: " + ex.Message, ex, "Copy log", this);
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        // A true DialogResult reports a normal close to a caller that opened the window with
        // ShowDialog.
        DialogResult = true;
        Close();
    }
}
