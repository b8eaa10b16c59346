/*
 * Shows a list of GlobalId change rows in a grid, fills a summary by counting rows per status
 * text, and lets the user copy the rows as tab-separated text or save them as CSV. Both export
 * buttons go through BuildText, which formats each field according to the separator it is given.
 * Clipboard or file errors are caught and shown in an error dialog owned by this window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using GalvoFen.Services;

namespace GalvoFen.TimeLiner;

/// <summary>
/// Hiển thị danh sách thay đổi GlobalId sau khi nạp mô hình mới thành công.
/// </summary>
public partial class IfcGuidChangeWIN : Window
{
    private readonly List<IfcGuidLinkService.ChangeRow> _rows;

    public IfcGuidChangeWIN(List<IfcGuidLinkService.ChangeRow> rows, string scheduleName, bool undoReset)
    {
        InitializeComponent();
        // A null list becomes empty, so every count is zero and exports hold only the header line.
        _rows = rows ?? new List<IfcGuidLinkService.ChangeRow>();
        DgRows.ItemsSource = _rows;

        int renamed = _rows.Count(r => r.Status == "Đổi số hiệu");
        int missing = _rows.Count(r => r.Status == "Không còn trong mô hình");
        int healed = _rows.Count(r => r.Status == "Đã gắn lại");
        // Tasks are counted by the distinct WBS and name pair, joined with a control character so
        // that WBS "1" with name "2A" stays apart from WBS "12" with name "A".
        int tasks = _rows.Select(r => r.TaskWbs + "\u0001" + r.TaskName).Distinct().Count();

        // With no schedule name the summary reads just "Tiến độ:"; otherwise the name is quoted
        // after a space.
        string header = string.IsNullOrWhiteSpace(scheduleName) ? "" : " \"" + scheduleName + "\"";
        TxtSummary.Text = $"Tiến độ{header}: {tasks:N0} công tác có cấu kiện thay đổi. {renamed:N0} cấu kiện đổi số hiệu (đã tự gắn lại), {missing:N0} cấu kiện không còn trong mô hình, {healed:N0} cấu kiện đã gắn lại.";
        var note = new StringBuilder("Số hiệu (expressID) đổi khi xuất lại file IFC; GlobalId IFC thì giữ nguyên nên GalvoFen dò lại theo GlobalId. Cấu kiện không còn trong mô hình đã được bỏ khỏi công tác, GlobalId vẫn được giữ: nạp lại đúng mô hình có cấu kiện đó thì tự gắn lại.");
        if (undoReset) note.Append(" Lịch sử Hoàn tác (Undo) của TimeLiner đã được làm mới.");
        TxtNote.Text = note.ToString();
    }

    private string BuildText(char sep)
    {
        // For commas, a field holding a comma, quote or newline is wrapped in quotes with inner
        // quotes doubled: a"b becomes "a""b". For tabs, inner tabs turn into spaces and newlines
        // are left unchanged.
        string Q(string? s)
        {
            s = s ?? "";
            if (sep == ',' && (s.Contains(',') || s.Contains('"') || s.Contains('\n')))
                return "\"" + s.Replace("\"", "\"\"") + "\"";
            return sep == '\t' ? s.Replace('\t', ' ') : s;
        }

        var sb = new StringBuilder();
        sb.Append(string.Join(sep, "WBS", "Công tác", "GlobalId", "Mô hình", "Số hiệu cũ", "Số hiệu mới", "Kết quả"));
        sb.Append("\r\n");
        foreach (var r in _rows)
        {
            sb.Append(string.Join(sep, Q(r.TaskWbs), Q(r.TaskName), Q(r.GlobalId), Q(r.ModelName), Q(r.OldId), Q(r.NewId), Q(r.Status)));
            sb.Append("\r\n");
        }
        return sb.ToString();
    }

    private void BtnCopy_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Clipboard.SetText(BuildText('\t'));
            Bim3dUndoService.Report($"Đã sao chép {_rows.Count:N0} dòng.");
        }
        catch (Exception ex)
        {
            BTMessage.ShowError("Không sao chép được vào Clipboard.", ex, "Liên kết 3D theo GlobalId", this);
        }
    }

    private void BtnSaveCsv_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new SaveFileDialog
        {
            Title = "Lưu danh sách GlobalId",
            Filter = "CSV (*.csv)|*.csv",
            FileName = $"LienKet3D_GlobalId_{DateTime.Now:yyyyMMdd_HHmm}.csv"
        };
        // Cancelling the dialog returns without writing anything.
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            // UTF8Encoding(true) writes a byte-order mark ahead of the Vietnamese header text.
            File.WriteAllText(dlg.FileName, BuildText(','), new UTF8Encoding(true));
            Bim3dUndoService.Report($"Đã lưu {Path.GetFileName(dlg.FileName)}");
        }
        catch (Exception ex)
        {
            BTMessage.ShowError("Không lưu được file CSV.", ex, "Liên kết 3D theo GlobalId", this);
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
}
