/*
 * Dialog that collects copy options either for duplicating the selected tasks or for pasting a
 * copied cluster at one or more target tasks. It shows a name preview and task counts, and it
 * checks the input before closing. Each constructor fills the controls from TaskCopyOptions.Last,
 * sets _ready and calls Refresh. After that, every option change goes through Opt_Changed to
 * Refresh, which rebuilds the options from the controls, enables the dependent controls and asks
 * the view model for the source tasks. OK reads the options again, checks them, and on success
 * stores them in Options and TaskCopyOptions.Last before setting DialogResult.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GalvoFen.Models;

namespace GalvoFen.TimeLiner;

/// <summary>
/// Nhân bản / dán công tác: chọn số bản, cách đặt tên, ngày và các thuộc tính sao chép,
/// kèm xem trước tên.
/// </summary>
public partial class TaskCopyWIN : Window
{
    private readonly TimeLinerVM _vm;
    private readonly IReadOnlyList<GanttTask> _selected;
    /// <summary>
    /// Set only after LoadOptions has filled every control, so change events raised while loading
    /// do not run Refresh against half-set controls.
    /// </summary>
    private readonly bool _ready;

    // non-null khi dùng để dán vào cây công tác
    private readonly IReadOnlyList<GanttTask>? _targets;

    /// <summary>
    /// Holds the checked options only after OK succeeds; otherwise it keeps its default instance.
    /// </summary>
    public TaskCopyOptions Options { get; private set; } = new();

    // Tiêu đề hộp thông báo theo chế độ.
    private string Ttl => _targets != null ? "Dán công tác" : "Nhân bản công tác";

    /// <summary>Cấu hình dán: hiển thị vị trí dán và dựng nhãn theo chế độ Paste.</summary>
    public TaskCopyWIN(TimeLinerVM vm, IReadOnlyList<GanttTask> clipboard, IReadOnlyList<GanttTask> targets)
    {
        InitializeComponent();
        _vm = vm;
        _selected = clipboard;
        _targets = targets;
        // Paste setup runs before LoadOptions. It hides the insert-position radios, so their
        // loaded values have no visible effect in this mode.
        ApplyPasteMode();
        LoadOptions(TaskCopyOptions.Last);
        _ready = true;
        Refresh();
    }

    private void ApplyPasteMode()
    {
        Title = "Dán công tác";
        TxtTitle.Text = "Dán công tác";
        TxtHint.Text = "Mỗi bản dán tạo lại cả cụm công tác đã sao chép (giữ cấp và thứ tự). Không sao chép: gắn cấu kiện 3D (Attach), cảnh diễn hoạt, Baseline.";
        LblCopies.Text = "Số bản dán:";
        TxtCopies.ToolTip = "Số lần dán cả cụm đã sao chép vào mỗi vị trí (1 đến 200). Bản k tăng số k lần bước.";
        RdAfter.Visibility = Visibility.Collapsed;
        RdEnd.Visibility = Visibility.Collapsed;
        TxtWhere.Visibility = Visibility.Visible;
        ChkNameFromTarget.Visibility = Visibility.Visible;
        RdDateFollow.Content = "Nối tiếp sau khối công tác đích (tự tăng), cách";
        BtnOk.Content = "Dán";
        BtnOk.ToolTip = "Dán công tác (Enter)";
    }

    /// <summary>
    /// This constructor leaves _targets null, which switches Ttl, Refresh and BtnOk_Click to
    /// duplicate behaviour.
    /// </summary>
    public TaskCopyWIN(TimeLinerVM vm, IReadOnlyList<GanttTask> selected)
    {
        InitializeComponent();
        _vm = vm;
        _selected = selected;
        LoadOptions(TaskCopyOptions.Last);
        _ready = true;
        Refresh();
    }

    private void LoadOptions(TaskCopyOptions o)
    {
        TxtCopies.Text = o.Copies.ToString(CultureInfo.InvariantCulture);
        RdAfter.IsChecked = !o.InsertAtEnd;
        RdEnd.IsChecked = o.InsertAtEnd;
        ChkChildren.IsChecked = o.IncludeChildren;
        RdNameAuto.IsChecked = o.NameMode == TaskCopyTextMode.AutoIncrement;
        RdNameKeep.IsChecked = o.NameMode == TaskCopyTextMode.Keep;
        TxtStep.Text = o.IncrementStep.ToString(CultureInfo.InvariantCulture);
        TxtKeywords.Text = o.IncrementKeywords;
        ChkFallback.IsChecked = o.IncrementFallbackLastNumber;
        ChkNameFromTarget.IsChecked = o.NameFromTarget;
        ChkDuration.IsChecked = o.CopyDuration;
        ChkStart.IsChecked = o.CopyStart;
        ChkFinish.IsChecked = o.CopyFinish;
        RdDateKeep.IsChecked = o.DateMode == TaskCopyDateMode.Keep;
        RdDateFollow.IsChecked = o.DateMode == TaskCopyDateMode.Follow;
        RdDateShift.IsChecked = o.DateMode == TaskCopyDateMode.Shift;
        TxtGap.Text = o.GapDays.ToString(CultureInfo.InvariantCulture);
        TxtShift.Text = o.ShiftDays.ToString(CultureInfo.InvariantCulture);
        ChkPred.IsChecked = o.CopyPredecessors;
        RdPredAuto.IsChecked = o.PredMode == TaskCopyTextMode.AutoIncrement;
        RdPredKeep.IsChecked = o.PredMode == TaskCopyTextMode.Keep;
        ChkLabor.IsChecked = o.CopyLabor;
        ChkCost.IsChecked = o.CopyCost;
        ChkEstimate.IsChecked = o.CopyEstimateLinks;
        ChkActual.IsChecked = o.CopyActualDates;
        ChkProgress.IsChecked = o.CopyProgress;
        ChkNotes.IsChecked = o.CopyNotes;
        ChkAppearance.IsChecked = o.CopyAppearance;
    }

    /// <summary>
    /// Trims first because AllowLeadingSign accepts no surrounding whitespace. " -2 " gives -2,
    /// while "1.5", "1,000" or null give the fallback.
    /// </summary>
    private static int ParseInt(string? s, int fallback)
        => int.TryParse((s ?? "").Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var v) ? v : fallback;

    /// <summary>
    /// Applies no checks: unparsable text silently becomes 1 copy, step 1, gap 0 or shift 7. Finish
    /// is honoured only together with Start. DateMode falls to Follow and PredMode to AutoIncrement
    /// when their other radios are unchecked.
    /// </summary>
    private TaskCopyOptions ReadOptions() => new()
    {
        Copies = ParseInt(TxtCopies.Text, 1),
        InsertAtEnd = RdEnd.IsChecked == true,
        IncludeChildren = ChkChildren.IsChecked == true,
        NameMode = RdNameAuto.IsChecked == true ? TaskCopyTextMode.AutoIncrement : TaskCopyTextMode.Keep,
        IncrementStep = ParseInt(TxtStep.Text, 1),
        IncrementKeywords = TxtKeywords.Text ?? "",
        IncrementFallbackLastNumber = ChkFallback.IsChecked == true,
        NameFromTarget = ChkNameFromTarget.IsChecked == true,
        CopyDuration = ChkDuration.IsChecked == true,
        CopyStart = ChkStart.IsChecked == true,
        CopyFinish = ChkStart.IsChecked == true && ChkFinish.IsChecked == true,
        DateMode = RdDateKeep.IsChecked == true ? TaskCopyDateMode.Keep
                 : RdDateShift.IsChecked == true ? TaskCopyDateMode.Shift : TaskCopyDateMode.Follow,
        GapDays = ParseInt(TxtGap.Text, 0),
        ShiftDays = ParseInt(TxtShift.Text, 7),
        CopyPredecessors = ChkPred.IsChecked == true,
        PredMode = RdPredKeep.IsChecked == true ? TaskCopyTextMode.Keep : TaskCopyTextMode.AutoIncrement,
        CopyLabor = ChkLabor.IsChecked == true,
        CopyCost = ChkCost.IsChecked == true,
        CopyEstimateLinks = ChkEstimate.IsChecked == true,
        CopyActualDates = ChkActual.IsChecked == true,
        CopyProgress = ChkProgress.IsChecked == true,
        CopyNotes = ChkNotes.IsChecked == true,
        CopyAppearance = ChkAppearance.IsChecked == true
    };

    private void Opt_Changed(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        Refresh();
    }

    private void Refresh()
    {
        var o = ReadOptions();

        bool auto = o.NameMode == TaskCopyTextMode.AutoIncrement;
        TxtStep.IsEnabled = auto;
        TxtKeywords.IsEnabled = auto;
        ChkFallback.IsEnabled = auto;
        ChkNameFromTarget.IsEnabled = auto;
        // Finish is enabled only with Start, which matches ReadOptions ignoring Finish without
        // Start. Duration is disabled once both Start and Finish are checked.
        ChkFinish.IsEnabled = ChkStart.IsChecked == true;
        ChkDuration.IsEnabled = !(ChkStart.IsChecked == true && ChkFinish.IsChecked == true);
        TxtGap.IsEnabled = o.DateMode == TaskCopyDateMode.Follow;
        TxtShift.IsEnabled = o.DateMode == TaskCopyDateMode.Shift;
        RdPredAuto.IsEnabled = o.CopyPredecessors;
        RdPredKeep.IsEnabled = o.CopyPredecessors;

        List<GanttTask> sources;
        int offset = 0;
        string planError = "";
        if (_targets != null)
        {
            // The preview plans against the first target only. On failure it falls back to the
            // unplanned sources with name offset 0 and shows the plan's error.
            var plan = _vm.PlanPaste(_selected, _targets[0], o);
            sources = plan.Ok ? plan.Sources : _vm.ResolveCopySources(_selected, o.IncludeChildren);
            offset = plan.Ok ? plan.NameOffset : 0;
            planError = plan.Ok ? "" : plan.Error;
            TxtWhere.Text = BuildWhereText(o);
        }
        else
        {
            sources = _vm.ResolveCopySources(_selected, o.IncludeChildren);
        }

        // The clamp keeps the preview counts in range even when the text is invalid, and long
        // avoids overflow. For example, 200 copies x 30 sources gives a cluster of 6,000, which is
        // over the 5,000 limit; with 3 targets the total is 18,000. The limit is checked per
        // cluster, not on the total.
        int copies = Math.Clamp(o.Copies, 1, 200);
        long cluster = (long)copies * sources.Count;
        long total = cluster * (_targets?.Count ?? 1);

        int selCount = _selected.Count;
        // Sources differ from the selection in count when IncludeChildren adds group children, so
        // the longer message explains the difference.
        TxtInfo.Text = (sources.Count != selCount
            ? $"{(_targets != null ? "Đã sao chép" : "Đang chọn")} {selCount:N0} công tác, {(_targets != null ? "cụm" : "cụm sao chép")} gồm {sources.Count:N0} công tác (kèm công tác con của nhóm)."
            : $"{(_targets != null ? "Đã sao chép" : "Đang chọn")} {selCount:N0} công tác.");
        TxtTotal.Text = (_targets?.Count ?? 1) > 1
            ? $"sẽ tạo {total:N0} công tác ({_targets!.Count:N0} vị trí x {copies:N0} x {sources.Count:N0})"
            : $"sẽ tạo {total:N0} công tác ({copies:N0} x {sources.Count:N0})";
        TxtStatus.Text = planError.Length > 0 ? planError
            : cluster > 5000 ? "Quá 5.000 công tác mỗi lần: giảm số bản." : "";

        // xem trước tên của bản thứ nhất
        var kws = TaskCopyText.ParseKeywords(o.IncrementKeywords);
        var rows = new List<string>();
        foreach (var src in sources.Take(10))
        {
            string indent = new string(' ', Math.Max(0, src.Level) * 2);
            // Previews only the first copy, which uses offset + IncrementStep. The paste plan's
            // NameOffset shifts where numbering starts.
            string name = auto ? TaskCopyText.IncrementName(src.Name, offset + o.IncrementStep, kws, o.IncrementFallbackLastNumber) : src.Name;
            // Ordinal comparison: a name whose case or spacing changed still counts as changed.
            rows.Add(string.Equals(name, src.Name, StringComparison.Ordinal) ? indent + src.Name + "   (không đổi)"
                                                                       : indent + src.Name + "   →   " + name);
        }
        if (sources.Count > 10) rows.Add($"... và {sources.Count - 10:N0} công tác nữa");
        LstPreview.ItemsSource = rows;
    }

    /// <summary>
    /// Plans each of the first three targets separately and lists either the paste location or that
    /// target's own error.
    /// </summary>
    private string BuildWhereText(TaskCopyOptions o)
    {
        var lines = new List<string>();
        foreach (var tg in _targets!.Take(3))
        {
            var p = _vm.PlanPaste(_selected, tg, o);
            lines.Add(p.Ok ? "Dán " + p.Where : $"{tg.WbsCode} {tg.Name}: {p.Error}");
        }
        if (_targets.Count > 3) lines.Add($"... và {_targets.Count - 3:N0} vị trí nữa");
        return string.Join("\n", lines);
    }

    private void BtnOk_Click(object sender, RoutedEventArgs e)
    {
        var o = ReadOptions();
        if (_targets != null)
        {
            // Pasting goes ahead when at least one target plan succeeds. Only when every plan
            // fails is the first error shown and the dialog kept open.
            var plans = _targets.Select(tg => _vm.PlanPaste(_selected, tg, o)).ToList();
            if (plans.All(p => !p.Ok))
            {
                BTMessage.Show(plans[0].Error, Ttl, MessageButtons.OK, MessageInfo.Warning);
                return;
            }
        }
        // Sources are resolved again from the selection rather than taken from any plan, so an
        // empty selection is caught here in both modes.
        var sources = _vm.ResolveCopySources(_selected, o.IncludeChildren);
        if (sources.Count == 0)
        { BTMessage.Show("Không có công tác nào để sao chép.", Ttl, MessageButtons.OK, MessageInfo.Warning); return; }
        // Stricter than ReadOptions: NumberStyles.None rejects "+3" and "-1", and values outside 1
        // to 200 are refused instead of clamped or replaced by a fallback.
        if (!int.TryParse((TxtCopies.Text ?? "").Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int copies) || copies < 1 || copies > 200)
        {
            BTMessage.Show("Số bản sao là số nguyên từ 1 đến 200.", Ttl, MessageButtons.OK, MessageInfo.Warning);
            TxtCopies.Focus();
            return;
        }
        // The same per-cluster limit as the preview, checked with the real copy count; the number
        // of targets is not multiplied in.
        if ((long)copies * sources.Count > 5000)
        {
            BTMessage.Show($"Mỗi lần chỉ sao chép tối đa 5.000 công tác (đang là {(long)copies * sources.Count:N0}). Giảm số bản sao.", Ttl, MessageButtons.OK, MessageInfo.Warning);
            TxtCopies.Focus();
            return;
        }
        // Step, gap and shift are checked only when the chosen mode uses them; otherwise the
        // ReadOptions fallbacks are accepted as they are.
        if (o.NameMode == TaskCopyTextMode.AutoIncrement && !int.TryParse((TxtStep.Text ?? "").Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out _))
        {
            BTMessage.Show("Bước tăng là số nguyên (vd 1, 2, -1).", Ttl, MessageButtons.OK, MessageInfo.Warning);
            TxtStep.Focus();
            return;
        }
        if (o.DateMode == TaskCopyDateMode.Follow && !int.TryParse((TxtGap.Text ?? "").Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out _))
        {
            BTMessage.Show("Số ngày cách là số nguyên (0 là liền ngay sau cụm gốc).", Ttl, MessageButtons.OK, MessageInfo.Warning);
            TxtGap.Focus();
            return;
        }
        if (o.DateMode == TaskCopyDateMode.Shift && !int.TryParse((TxtShift.Text ?? "").Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out _))
        {
            BTMessage.Show("Số ngày dời là số nguyên.", Ttl, MessageButtons.OK, MessageInfo.Warning);
            TxtShift.Focus();
            return;
        }
        // Stored only here, so only confirmed settings become the defaults the next dialog loads.
        Options = o;
        TaskCopyOptions.Last = o;
        DialogResult = true;
    }

    /// <summary>
    /// Cancel leaves both Options and TaskCopyOptions.Last untouched.
    /// </summary>
    private void BtnCancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
