/*
 * Builds the WPF view model behind a quantity schedule. LoadDataAsync reads rows from
 * PsetsDataService on a background task. ApplyRulesAndView narrows those rows by phase and filter
 * rules into _allRows and wraps them in a new collection whose default ICollectionView carries
 * grouping, custom sort and a quick-search predicate. ApplyViewOnly and ApplyQuickSearch only
 * reconfigure the current view, and all of these paths end in UpdateCountsAndTotals, which totals
 * the visible rows and rescans for suspicious quantities. Settings are written into Definition at
 * once and persisted after a debounce. Static hooks reach live instances through weak references.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using Microsoft.Win32;
using GalvoFen.Commands;
using GalvoFen.Services;
using GalvoFen.ViewModels;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;

namespace GalvoFen.Schedules;

/// <summary>
/// ViewModel cho UserControl hiển thị Quantity Schedule.
/// Hoạt động giống Schedule trong Revit/Tekla: tự view thuần (ICollectionView + Grouping + Sorting),
/// có filter rules (điều kiện AND), grouping nhiều cấp, số cấp hiển thị, nút Filter/Lọc/Xoá,
/// và lưu toàn bộ cấu hình vào <see cref="QuantityScheduleDefinition"/> để tái dùng lần sau.
/// </summary>
public class ScheduleUCVM : BaseViewModel
{
    private ObservableCollection<QuantityRow> _rows = new();
    private bool _isLoading;
    private string _statusText = "";

    private string _filterText = "";
    private string[] _quickTerms = Array.Empty<string>();
    private QuantityRow? _selectedRow;

    private List<ScheduleSortLevel> _groupLevels = new();
    private List<ScheduleSortLevel> _sortLevels = new();
    private ScheduleFilterSettings _filter = new();
    /// <summary>
    /// Requested number of group levels shown expanded. int.MaxValue means "all"; ExpandedDepth
    /// clamps it to the current group count, so the value stays valid when levels are removed.
    /// </summary>
    private int _expandedDepth = int.MaxValue;

    /// <summary>
    /// Rows exactly as built from the model, before phase or rule filtering; ApplyRulesAndView
    /// derives _allRows from it, and the quick search later hides rows only inside the view.
    /// </summary>
    private List<QuantityRow> _loadedRows = new();
    private List<QuantityRow> _allRows = new();

    private int _loadedCount;
    private int _visibleCount;

    private string _infoText = "";
    private string _grandTotalText = "Σ -";
    private string _grandTotalTooltip = "Chọn cột ở ô Sum để cộng tổng.";
    private string? _sumByDisplayText;
    /// <summary>
    /// Stays false until the first BuildSumFields run. SaveSettings checks it so the initially
    /// empty SumFields collection never overwrites Definition.SumByFields with an empty list.
    /// </summary>
    private ObservableCollection<SumFieldItem> _SumFields = new();
    private bool _sumFieldsReady;
    private ICollectionView? _view;
    /// <summary>
    /// Three debounce timers share the UI dispatcher: saving waits 800 ms after the last change,
    /// quick search waits 250 ms after the last keystroke, and info messages revert to the count
    /// text after 5 s.
    /// </summary>
    private readonly DispatcherTimer _saveTimer;
    private readonly DispatcherTimer _quickSearchTimer;
    private readonly DispatcherTimer _infoTimer;
    /// <summary>
    /// Set by RequestAutoSave and cleared by PersistNow or DiscardPendingSave; PersistNow writes
    /// nothing unless this is set.
    /// </summary>
    private bool _pendingSave;

    // Ghim giai doan: null = lay theo Definition; khac null = cua so Schedule(phase) - loc mem, khong sua Definition
    private readonly SchedulePhaseSel? _phaseOverride;
    /// <summary>
    /// Phase filter built from EffPhaseId and EffPhaseFilterId; a null value means rows are not
    /// filtered by phase. It is rebuilt lazily in ApplyRulesAndView only when _phaseDirty is set.
    /// </summary>
    private SchedulePhaseFilter? _phaseKeep;
    /// <summary>
    /// Starts true so the first ApplyRulesAndView builds the phase filter; set again after a
    /// reload, a SetPhase call or a phase-service change.
    /// </summary>
    private bool _phaseDirty = true;
    /// <summary>
    /// Static flag so the phase-service Changed event is subscribed once for the whole process,
    /// however many instances are created; OnPhaseDataChanged then fans out to every live instance.
    /// </summary>
    private static bool _phaseHooked;

    /// <summary>
    /// Flushes every live schedule at once. Any quick search still waiting on its timer is applied
    /// and saved first, so text typed in the last 250 ms is not lost. Then PersistNow writes
    /// whatever is pending. Exceptions from one instance are swallowed so the rest still get
    /// flushed.
    /// </summary>
    public static void FlushAllPendingSaves()
    {
        List<ScheduleUCVM> live;
        lock (_liveInstances)
        {
            // Dead weak references are pruned while the lock is held; the strong references are
            // copied out so the flushing below runs outside the lock.
            _liveInstances.RemoveAll(w => !w.TryGetTarget(out _));
            live = _liveInstances.Select(w => w.TryGetTarget(out var vm) ? vm : null)
                .Where(vm => vm != null).Cast<ScheduleUCVM>().ToList();
        }
        foreach (var vm in live)
        {
            try
            {
                if (vm._quickSearchTimer.IsEnabled)
                {
                    vm._quickSearchTimer.Stop();
                    vm.ApplyQuickSearch();
                    vm.RequestAutoSave();
                }
                vm.PersistNow();
            }
            catch (Exception) { }
        }
    }
    /// <summary>
    /// Registry of constructed instances held weakly, so registration alone does not keep a closed
    /// schedule alive; all access goes through a lock on the list itself.
    /// </summary>
    private static readonly List<WeakReference<ScheduleUCVM>> _liveInstances = new();

    /// <summary>
    /// While true, the FilterText setter applies the search immediately instead of arming the
    /// timer, and RequestAutoSave does nothing, so restoring settings does not schedule a save.
    /// </summary>
    private bool _restoringSettings;
    /// <summary>
    /// Incremented by each LoadDataAsync call; a load whose captured number no longer matches when
    /// its background build finishes throws its result away.
    /// </summary>
    private int _loadVersion;

    private bool _showOnlyQtoIssues;
    private static CultureInfo Vn => ScheduleViewSettings.VnCulture;

    public QuantityScheduleDefinition Definition { get; }

    public event Action? DataLoaded;
    public event Action? ViewSettingsChanged;

    /// <summary>
    /// <paramref name="phase"/> != null: cửa sổ Schedule(phase) đã đóng băng giai đoạn - lọc ra khỏi Definition
    /// (KHÔNG ghi/lưu lại Definition, KHÔNG tự bám Changed); mặc định null giữ luồng lịch bảng trong luồng hiện tại.
    /// </summary>
    public ScheduleUCVM(QuantityScheduleDefinition definition, SchedulePhaseSel? phase = null)
    {
        Definition = definition;
        _phaseOverride = phase;
        // Subscribes to phase changes once per process; instances pinned to a phase are skipped
        // later by OnPhaseDataChanged, not here.
        HookPhase();
        // Application.Current can be null, for example when no WPF application object exists; the
        // timers then bind to the constructing thread's dispatcher.
        var dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
        _saveTimer = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
            { Interval = TimeSpan.FromMilliseconds(800) };
        _saveTimer.Tick += (_, _) => PersistNow();
        // Typing restarts this timer through the FilterText setter, so the search runs 250 ms
        // after the last keystroke, followed by an auto-save of the quick text.
        _quickSearchTimer = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
            { Interval = TimeSpan.FromMilliseconds(250) };
        _quickSearchTimer.Tick += (_, _) =>
        {
            _quickSearchTimer.Stop();
            ApplyQuickSearch();
            RequestAutoSave();
        };
        _infoTimer = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
            { Interval = TimeSpan.FromSeconds(5) };
        _infoTimer.Tick += (_, _) =>
        {
            _infoTimer.Stop();
            InfoText = CountText;
        };

        // Both export commands are enabled only while the filtered set _allRows has rows;
        // AfterViewChanged and LoadDataAsync raise CanExecuteChanged so the buttons follow it.
        RefreshCommand = new RelayCommand(async () => await LoadDataAsync());
        ExportCsvCommand = new RelayCommand(ExportCsv, () => _allRows.Count > 0);
        ExportPdfCommand = new RelayCommand(ExportPdf, () => _allRows.Count > 0);
        ClearFilterCommand = new RelayCommand(() => FilterText = "", () => !string.IsNullOrEmpty(_filterText));
        ClearAllFiltersCommand = new RelayCommand(ClearAllFilters, () => HasAnyFilter);
        EditScheduleCommand = new RelayCommand(OnEditSchedule);
        // Clears the ComboBox selection after each pick; the checked state of each SumFieldItem is
        // tracked separately.
        SumSelectionChanged = new RelayCommand<ComboBox>(p => p.SelectedItem = null);
        HelpCommand = new RelayCommand(p => Process.Start(new ProcessStartInfo(HelpURL.HelpSchedule) { UseShellExecute = true }));
        // Expand and collapse step ExpandedDepth by one inside 0..group count; SetExpandedDepth
        // clamps again as well.
        ExpandLevelCommand = new RelayCommand(() => SetExpandedDepth(ExpandedDepth + 1),
            () => HasGrouping && ExpandedDepth < _groupLevels.Count);
        CollapseLevelCommand = new RelayCommand(() => SetExpandedDepth(ExpandedDepth - 1),
            () => HasGrouping && ExpandedDepth > 0);
        // Enabled while there are flagged rows, or while the issues-only mode is on so the user
        // can switch it off.
        ToggleQtoIssueFilterCommand = new RelayCommand(ToggleQtoIssueFilter,
            () => _qtoIssueRows.Count > 0 || _showOnlyQtoIssues);

        // Registration comes before the first load so FlushAllPendingSaves and phase notifications
        // can reach this instance from the start.
        lock (_liveInstances)
        {
            _liveInstances.RemoveAll(w => !w.TryGetTarget(out _));
            _liveInstances.Add(new WeakReference<ScheduleUCVM>(this));
        }

        // Settings are read before the view exists; View first points at the empty Rows collection
        // and is replaced once LoadDataAsync finishes. The load is started without awaiting, so
        // the constructor returns immediately.
        ReadSettingsFromDefinition();
        View = CollectionViewSource.GetDefaultView(Rows);
        InfoText = CountText;
        _ = LoadDataAsync();
    }

    /// <summary>Gọi khi giai đoạn (IFC) đổi: lịch bảng mở mặc định lọc lại + làm mới; instance ghim giai đoạn chỉ lọc lại.</summary>
    private static void OnPhaseDataChanged()
    {
        var disp = Application.Current?.Dispatcher;
        // The event may be raised from any thread; the handler re-posts itself to the UI
        // dispatcher because it touches views and bound properties.
        if (disp != null && !disp.CheckAccess()) { disp.BeginInvoke(OnPhaseDataChanged); return; }
        List<ScheduleUCVM> live;
        lock (_liveInstances)
        {
            // Only instances that follow the Definition's phase are collected; instances pinned to
            // a phase keep their frozen selection.
            _liveInstances.RemoveAll(w => !w.TryGetTarget(out _));
            live = _liveInstances.Select(w => w.TryGetTarget(out var vm) ? vm : null)
                .Where(vm => vm != null && vm._phaseOverride == null).Cast<ScheduleUCVM>().ToList();
        }
        foreach (var vm in live)
        {
            // An instance with no effective phase and no built filter has nothing to re-filter;
            // rebuilding it would give the same rows.
            if (vm.EffPhaseId.Length == 0 && vm._phaseKeep == null) continue;   // "Tất cả": không lọc giai đoạn, bỏ qua
            try
            {
                vm._phaseDirty = true;
                vm.ApplyRulesAndView();
            }
            catch (Exception) { }
        }
    }

    private static void HookPhase()
    {
        // The try/catch keeps a failure to reach the phase service from breaking construction; the
        // flag is already set, so it is not retried.
        if (_phaseHooked) return; _phaseHooked = true;
        try { GalvoFen.Phasing.PhaseService.Instance.Changed += OnPhaseDataChanged; } catch (Exception) { }
    }

    /// <summary>Giai đoạn hiệu lực: ghim (instance giai đoạn) hoặc Definition. "" = không lọc.</summary>
    public string EffPhaseId => _phaseOverride != null ? _phaseOverride.PhaseId ?? "" : Definition.PhaseId ?? "";
    // EffPhaseFilterId: ghim giai đoạn (instance) hoặc bộ lọc giai đoạn của Definition
    public string? EffPhaseFilterId => _phaseOverride != null ? _phaseOverride.FilterId : Definition.PhaseFilterId;
    /// <summary>
    /// True only after ApplyRulesAndView has built a phase filter, which may lag a SetPhase call
    /// until the view is rebuilt.
    /// </summary>
    public bool HasPhase => _phaseKeep != null;
    public string PhaseSummaryText => _phaseKeep?.Describe() ?? "";

    /// <summary>Gán giai đoạn + bộ lọc giai đoạn IFC từ lịch bảng; bỏ qua nếu instance ghim giai đoạn. Tự lưu.</summary>
    public void SetPhase(string? phaseId, string? filterId)
    {
        // Empty strings become null, and a filter id is kept only when a phase id is set. For
        // example, ("", "F1") stores (null, null), and ("P1", "") stores ("P1", null).
        var pid = string.IsNullOrEmpty(phaseId) ? null : phaseId;
        var fid = (pid == null || string.IsNullOrEmpty(filterId)) ? null : filterId;
        // Returns early when nothing changed, which avoids a rebuild and an auto-save. Values are
        // written to Definition even on a pinned instance, but there EffPhaseId still comes from
        // the pinned selection.
        if (Definition.PhaseId == pid && Definition.PhaseFilterId == fid) return;
        Definition.PhaseId = pid; Definition.PhaseFilterId = fid; _phaseDirty = true;
        ApplyRulesAndView();
        RequestAutoSave();
    }

    // ---------------- Danh dau nkhop Qto ----------------

    private HashSet<QuantityRow> _qtoIssueRows = new();
    /// <summary>
    /// Signature of the inputs the last issue scan used; RefreshQtoIssues rescans only when it
    /// differs, and ToggleQtoIssueFilter clears it to force a rescan.
    /// </summary>
    private string _qtoIssueSig = "";
    private string _qtoIssueShort = "";
    private string _qtoIssueTooltip = "";
    /// <summary>
    /// Field keys fetched by the last BuildRows, including extra filter, group and sort fields;
    /// NeedsFields compares against it to decide whether a reload is required.
    /// </summary>
    private HashSet<string> _loadedFields = new(StringComparer.Ordinal);

    /// <summary>Ngưỡng coi là "bất thường" (nghi ghi theo mm) theo loại số đo.</summary>
    private static double UnitThreshold(QtoMeasureKind k) => k switch
    {
        QtoMeasureKind.Volume => 10_000,
        QtoMeasureKind.Area => 100_000,
        QtoMeasureKind.Length => 1000,
        QtoMeasureKind.Dimension => 100,
        _ => double.MaxValue,
    };

    /// <summary>
    /// Unit suggested in the issue tooltip when a unitless value exceeds its threshold: mm3 for
    /// volume, mm2 for area, otherwise mm.
    /// </summary>
    private static string UnitHint(QtoMeasureKind k) => k == QtoMeasureKind.Volume ? "mm3"
        : k == QtoMeasureKind.Area ? "mm2" : "mm";

    /// <summary>
    /// Kind of quantity a column holds, guessed from its key; None excludes the column from unit
    /// and zero checks.
    /// </summary>
    private enum QtoMeasureKind { None, Volume, Area, Length, Dimension }

    /// <summary>Cột nào là đại lượng đo - đoán từ tên cột.</summary>
    private static QtoMeasureKind MeasureKindOf(string col)
    {
        // Text fields and the computed prefixes fx_, cb_ and cp_ are never treated as
        // measurements.
        if (string.IsNullOrEmpty(col) || QtoCommonFields.IsTextField(col)) return QtoMeasureKind.None;
        if (col.StartsWith("fx_") || col.StartsWith("cb_") || col.StartsWith("cp_")) return QtoMeasureKind.None;
        var c = col.ToLowerInvariant();
        // Exclusions are checked before the positive words, so a key containing both "weight" and
        // "area" gives None. Examples: "Qty_NetVolume" gives Volume, "Prop_Height" gives
        // Dimension, "Qty_Count" gives None.
        if (c.Contains("level") || c.Contains("count") || c.Contains("weight")) return QtoMeasureKind.None;
        if (c.Contains("volume")) return QtoMeasureKind.Volume;
        if (c.Contains("area")) return QtoMeasureKind.Area;
        if (c.Contains("length") || c.Contains("perimeter") || c.Contains("span")) return QtoMeasureKind.Length;
        if (c.Contains("width") || c.Contains("height") || c.Contains("thickness")
            || c.Contains("depth") || c.Contains("diameter")) return QtoMeasureKind.Dimension;
        return QtoMeasureKind.None;
    }

    /// <summary>
    /// Quét lại Qto theo đúng bộ lọc/tìm nhanh hiện tại - chỉ tính trên DỮ LIỆU, không đụng đến render nên
    /// ngồi trên bảng 5000+ dòng vẫn là số tức thì. Cache theo chữ ký, chỉ quét lại khi NGUỒN DỮ LIỆU đổi.
    /// </summary>
    private bool RefreshQtoIssues()
    {
        // The scan checks the columns currently summed; with none checked it falls back to every
        // column whose key looks like a measurement.
        var sums = ActiveSumFields.Select(f => f.FieldName).ToList();
        // List<T> does not override GetHashCode, so this part changes only when _allRows is
        // replaced by a new list, as ApplyRulesAndView does. Checking or unchecking a sum field
        // changes the joined names.
        var sig = _allRows.GetHashCode() + "|" + string.Join("\u001F", sums);
        if (sig == _qtoIssueSig) return false;
        _qtoIssueSig = sig;

        var issues = new HashSet<QuantityRow>();
        int nMissing = 0, nZero = 0, nNegative = 0, nUnitless = 0, nUnitMismatch = 0;
        var unitlessCols = new Dictionary<string, (int n, double max, QtoMeasureKind kind)>(StringComparer.Ordinal);
        try
        {
            // Column keys with their guessed kind; for example "Qty_Length" becomes (Qty_Length,
            // Length), and text columns drop out.
            var measureCols = ScheduleViewSettings.GetColumnKeys(Definition)
                .Select(c => (col: c, kind: MeasureKindOf(c))).Where(x => x.kind != QtoMeasureKind.None).ToList();
            var sumHasRows = sums.Count > 0;
            // Columns whose loaded rows carry more than one unit, paired with the unit used by the
            // most rows. For example, {m: 40, cm: 3} gives main "m".
            var multiUnitCols = measureCols.Where(x => _columnUnitCounts.TryGetValue(x.col, out var cc) && cc.Count > 1)
                .Select(x => (x.col, main: _columnUnitCounts[x.col].OrderByDescending(kv => kv.Value).First().Key)).ToList();

            foreach (var row in _allRows)
            {
                var missing = false; var zero = false; var neg = false; var unitless = false; var mismatch = false;
                // With sum fields, each summed value is checked separately: an empty value marks
                // the row missing, and a parsed value below zero or equal to zero marks it
                // negative or zero. Values that do not parse are ignored.
                if (sumHasRows)
                {
                    foreach (var key in sums)
                    {
                        var raw = row.GetRaw(key);
                        if (ScheduleViewSettings.IsEmptyValue(raw)) { missing = true; continue; }
                        if (!ScheduleViewSettings.TryParseNumber(raw, out var v)) continue;
                        if (v < 0) neg = true; else if (v == 0) zero = true;
                    }
                }
                else if (measureCols.Count > 0)
                {
                    // Khong co tong nao: dung cot do luong chinh (Volume/Area/Length...) de doi chieu
                    var any = false; var anyNeg = false; var anyPos = false; var anyZero = false;
                    // Without sum fields, the row is missing only when no measurement column
                    // parses. It is zero only when every parsed value is 0; for example, Area 0
                    // with Volume 2.5 is not flagged as zero.
                    foreach (var mc in measureCols)
                    {
                        var raw = row.GetRaw(mc.col);
                        if (ScheduleViewSettings.IsEmptyValue(raw)) continue;
                        if (!ScheduleViewSettings.TryParseNumber(raw, out var mv)) continue;
                        any = true;
                        if (mv < 0) anyNeg = true; else if (mv > 0) anyPos = true; else anyZero = true;
                    }
                    missing = !any;
                    neg = anyNeg;
                    zero = anyZero && !anyPos && !anyNeg;
                }
                // Qto nghi sai don vi: gia tri khong co don vi vuot nguong cua loai so do
                foreach (var col in measureCols)
                {
                    // Values that carry a unit are skipped; only unitless numbers above the kind's
                    // threshold are flagged. For example, a unitless Length of 2500 exceeds 1000
                    // and is counted.
                    var raw = row.GetRaw(col.col);
                    if (!ScheduleViewSettings.TryParseNumber(raw, out var v) || row.GetUnit(col.col).Length > 0) continue;
                    if (Math.Abs(v) <= UnitThreshold(col.kind)) continue;
                    unitless = true;
                    // A missing key yields the default tuple (0, 0, None), so the first hit
                    // records count 1 and its own magnitude as the maximum.
                    unitlessCols.TryGetValue(col.col, out var s);
                    unitlessCols[col.col] = (s.n + 1, Math.Max(s.max, Math.Abs(v)), col.kind);
                }
                // Lech don vi: cot co nhieu don vi (m vs cm trong cung bang)
                foreach (var mu in multiUnitCols)
                {
                    // One unit that differs from the column's main unit is enough to flag the row;
                    // rows with no unit are not compared.
                    var u = row.GetUnit(mu.col);
                    if (u.Length > 0 && u != mu.main) { mismatch = true; break; }
                }
                // A row can add to several counters but is added to issues only once, so the
                // counters may sum to more than the issue count.
                if (missing) nMissing++; if (zero) nZero++; if (neg) nNegative++;
                if (unitless) nUnitless++; if (mismatch) nUnitMismatch++;
                if (missing || zero || neg || unitless || mismatch) issues.Add(row);
            }
        }
        catch (Exception) { }
        _qtoIssueRows = issues;
        // Issues-only mode switches itself off when nothing is flagged any more, so the view
        // cannot end up showing nothing.
        if (_showOnlyQtoIssues && issues.Count == 0) _showOnlyQtoIssues = false;

        var issueLines = new List<string>(); var qtoShortParts = new List<string>();
        // Describes which columns were checked, so the tooltip names the summed columns, or the
        // generic measurement columns when nothing is summed.
        var sumScope = sums.Count > 0 ? "cột đang cộng tổng (" + string.Join(", ", sums.Select(ColumnDisplayName)) + ")" : "các cột đo lường (Volume, Area, Length...)";
        if (nMissing > 0) { issueLines.Add($"- {nMissing:N0} cấu kiện THIẾU Qto ở {sumScope} (không được cộng vào tổng)"); qtoShortParts.Add($"{nMissing:N0} thiếu Qto"); }
        if (nZero > 0) { issueLines.Add($"- {nZero:N0} cấu kiện có Qto BẰNG 0"); qtoShortParts.Add($"{nZero:N0} bằng 0"); }
        if (nNegative > 0) { issueLines.Add($"- {nNegative:N0} cấu kiện có Qto ÂM (bị TRỪ vào tổng)"); qtoShortParts.Add($"{nNegative:N0} âm"); }
        if (nUnitless > 0)
        {
            qtoShortParts.Add($"{nUnitless:N0} nghi sai đơn vị");
            issueLines.Add($"- {nUnitless:N0} cấu kiện có giá trị lớn bất thường, nghi file IFC ghi theo mm:");
            // At most four suspect columns are listed, those with the most flagged rows first,
            // each with its largest magnitude.
            foreach (var top in unitlessCols.OrderByDescending(k => k.Value.n).Take(4))
                issueLines.Add($"    {ColumnDisplayName(top.Key)}: {top.Value.n:N0} cấu kiện, lớn nhất {top.Value.max:N0} (có thể là {UnitHint(top.Value.kind)})");
        }
        if (nUnitMismatch > 0) { issueLines.Add($"- {nUnitMismatch:N0} cấu kiện có đơn vị khác phần lớn cấu kiện trong cột (cộng tổng sẽ sai):"); qtoShortParts.Add($"{nUnitMismatch:N0} khác đơn vị"); foreach (var col in _columnUnitCounts.Where(kv => kv.Value.Count > 1)) issueLines.Add($"    {ColumnDisplayName(col.Key)}: " + string.Join(", ", col.Value.OrderByDescending(kv => kv.Value).Select(kv => $"{kv.Key} ({kv.Value})"))); }
        _qtoIssueShort = string.Join(", ", qtoShortParts);
        // The tooltip is empty when no rows are flagged; otherwise its last line tells the user
        // what a click on the button will do next.
        _qtoIssueTooltip = issues.Count == 0 ? "" :
            $"Kiểm tra Qto trên {_allRows.Count:N0} cấu kiện:\n" + string.Join("\n", issueLines) + "\n\n" +
            (_showOnlyQtoIssues ? "Bấm để hiện lại tất cả cấu kiện." : "Bấm để chỉ hiện các cấu kiện này.");
        OnPropertyChanged(nameof(HasQtoIssues)); OnPropertyChanged(nameof(QtoIssueButtonText));
        OnPropertyChanged(nameof(QtoIssueTooltip));
        ToggleQtoIssueFilterCommand?.RaiseCanExecuteChanged();
        return true;
    }

    /// <summary>Bật/tắt chỉ-hiện-dòng-bất-thường; tắt thì hiện lại đúng bộ lọc Rule/tìm nhanh đang có.</summary>
    private void ToggleQtoIssueFilter()
    {
        // The mode can only be turned on while there are flagged rows; turning it on with none
        // leaves it off.
        _showOnlyQtoIssues = !_showOnlyQtoIssues && _qtoIssueRows.Count > 0;
        if (View != null) View.Filter = BuildViewFilter(_quickTerms);
        // Clearing the signature makes the next UpdateCountsAndTotals rescan, so the counts and
        // tooltip text match the new mode.
        _qtoIssueSig = "";   // bắt RefreshQtoIssues quét lại, tránh đếm ẩn dòng trùng
        UpdateCountsAndTotals();
        OnPropertyChanged(nameof(HasQtoIssues)); OnPropertyChanged(nameof(QtoIssueButtonText));
    }

    public bool HasQtoIssues => _qtoIssueRows.Count > 0 || _showOnlyQtoIssues;
    /// <summary>
    /// Formats the count with the schedule's culture, for example "⚠ Qto 1.234" for 1234 flagged
    /// rows.
    /// </summary>
    public string QtoIssueButtonText => _showOnlyQtoIssues ? "Hiện tất cả" : string.Create(Vn, $"⚠ Qto {_qtoIssueRows.Count:N0}");
    public string QtoIssueTooltip => _qtoIssueTooltip;

    public ObservableCollection<QuantityRow> Rows { get => _rows; private set => SetProperty(ref _rows, value); }
    public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }
    public string StatusText { get => _statusText; set => SetProperty(ref _statusText, value); }

    /// <summary>Chữ đang gõ vào ô Filter = Tìm nhanh. Lọc theo điều kiện (AND/OR) hiệu lực khi nhấn Enter.</summary>
    public string FilterText
    {
        get => _filterText;
        set
        {
            // Null from a binding is treated as an empty search.
            if (value == null) value = "";
            if (_filterText == value) return;
            _filterText = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasAnyFilter));
            ClearFilterCommand?.RaiseCanExecuteChanged();
            ClearAllFiltersCommand?.RaiseCanExecuteChanged();

            // During a settings restore the search is applied at once without a save; otherwise
            // each change restarts the 250 ms timer, so only the final text is applied.
            if (_restoringSettings) { ApplyQuickSearch(); return; }
            _quickSearchTimer.Stop();
            _quickSearchTimer.Start();
        }
    }

    public QuantityRow? SelectedRow { get => _selectedRow; set => SetProperty(ref _selectedRow, value); }

    public IReadOnlyList<ScheduleSortLevel> GroupLevels => _groupLevels;
    public IReadOnlyList<ScheduleSortLevel> SortLevels => _sortLevels;
    /// <summary>
    /// The quick text lives in _filterText, not in _filter, so the copy gets it put back before
    /// leaving the view model.
    /// </summary>
    public ScheduleFilterSettings GetFilterCopy() { var f = _filter.Clone(); f.QuickText = _filterText; return f; }
    public bool HasGrouping => _groupLevels.Count > 0;

    public string GroupSummaryText => HasGrouping
        ? ScheduleViewSettings.DescribeLevels(Definition, _groupLevels, false)
        : "Không nhóm";

    public string SortSummaryText => _sortLevels.Count > 0
        ? ScheduleViewSettings.DescribeLevels(Definition, _sortLevels, true)
        : "Mặc định";

    public bool HasActiveRules => _filter.HasRules;

    public string FilterButtonText => HasActiveRules ? $"Filter ({_filter.ValidRules.Count})" : "Filter";

    public string FilterSummaryText => HasActiveRules
        ? (_filter.MatchAny ? "Thoả MỘT TRONG: " : "Thoả TẤT CẢ: ") + ScheduleViewSettings.DescribeFilter(Definition, _filter)
        : "Chưa có điều kiện lọc - bấm để thêm (tối đa 6 điều kiện, giống Filter của Revit).";

    public bool HasAnyFilter => HasActiveRules || !string.IsNullOrWhiteSpace(_filterText);

    /// <summary>Số cấp nhóm đang hiển thị mở sẵn, 0..n (nút ▸/▾ cạnh Nhóm).</summary>
    public int ExpandedDepth => Math.Min(_expandedDepth, _groupLevels.Count);

    /// <summary>
    /// Shows expanded levels over total levels, for example "2/3"; "-" when there is no grouping.
    /// </summary>
    public string DepthText => HasGrouping ? $"{ExpandedDepth}/{_groupLevels.Count}" : "-";

    /// <summary>
    /// Several cases are checked in order. With 500 rows loaded, rules leaving 120 and a quick
    /// search showing 30, the text is "Hiện 30 / 120 cấu kiện". With no search it is "120 / 500 cấu
    /// kiện (đã lọc)". In issues-only mode the visible count is labelled as unusual Qto.
    /// </summary>
    public string CountText
    {
        get
        {
            int total = _allRows.Count;
            if (_loadedCount == 0 && total == 0) return "0 cấu kiện";
            if (_showOnlyQtoIssues) return string.Create(Vn, $"Hiện {_visibleCount:N0} / {total:N0} cấu kiện (Qto bất thường)");
            if (!string.IsNullOrWhiteSpace(_filterText) && _visibleCount != total)
                return string.Create(Vn, $"Hiện {_visibleCount:N0} / {total:N0} cấu kiện");
            if ((HasActiveRules || _phaseKeep != null) && total != _loadedCount)
                return string.Create(Vn, $"{total:N0} / {_loadedCount:N0} cấu kiện (đã lọc)");
            return string.Create(Vn, $"{total:N0} cấu kiện");
        }
    }

    /// <summary>Dòng thông tin ở viền dưới - sinh ra khi có thao tác, tự xoá sau vài giây.</summary>
    public string InfoText { get => _infoText; private set => SetProperty(ref _infoText, value); }

    /// <summary>Tổng các cột phép Sum của các dòng đang hiện - hiển thị ngay ở toolbar (không nhấn gì).</summary>
    public string GrandTotalText { get => _grandTotalText; private set => SetProperty(ref _grandTotalText, value); }

    /// <summary>Chi tiết tổng từng cột phép Sum + đơn vị, hiện khi hover vào ô tổng.</summary>
    public string GrandTotalTooltip { get => _grandTotalTooltip; private set => SetProperty(ref _grandTotalTooltip, value); }

    /// <summary>Tập các cột được phép chọn để Sum (cột số / khối lượng).</summary>
    public ObservableCollection<SumFieldItem> SumFields { get => _SumFields; set => SetProperty(ref _SumFields, value); }
    public IEnumerable<SumFieldItem> ActiveSumFields => SumFields?.Where(f => f.IsChecked) ?? Enumerable.Empty<SumFieldItem>();
    public string? SumByDisplayText
    {
        get
        {
            // Shows "Sum by..." for none, the field's name for one, and for example "3 fields" for
            // three.
            var checkedItems = ActiveSumFields.ToList();
            if (checkedItems.Count == 0) return "Sum by...";
            if (checkedItems.Count == 1) return checkedItems[0].DisplayName;
            return $"{checkedItems.Count} fields";
        }
        set { _sumByDisplayText = value; OnPropertyChanged(); }
    }

    /// <summary>View đang hiển thị (grouping + sorting + search) - phân tích trên view, đúng phần người dùng thấy.</summary>
    public ICollectionView? View { get => _view; private set => SetProperty(ref _view, value); }

    public RelayCommand RefreshCommand { get; }
    public RelayCommand ExportCsvCommand { get; }
    public RelayCommand ExportPdfCommand { get; }
    public RelayCommand ClearFilterCommand { get; }
    public RelayCommand ClearAllFiltersCommand { get; }
    public RelayCommand EditScheduleCommand { get; }
    public RelayCommand<ComboBox> SumSelectionChanged { get; }
    public RelayCommand HelpCommand { get; }

    public RelayCommand ExpandLevelCommand { get; }
    public RelayCommand CollapseLevelCommand { get; }
    public RelayCommand ToggleQtoIssueFilterCommand { get; }

    /// <summary>Ghi giá trị tham số tùy chỉnh của một cấu kiện vào Definition rồi tự lưu.</summary>
    public void SetCustomParamValue(string entityLabel, string paramName, string value)
    {
        if (!Definition.CustomParamValues.TryGetValue(entityLabel, out var vals))
        {
            vals = new Dictionary<string, string>();
            Definition.CustomParamValues[entityLabel] = vals;
        }
        vals[paramName] = value;
        RequestAutoSave();
    }

    // ---------------- Lưu cấu hình ----------------

    public void SaveSettings()
    {
        // Writes group levels, sort levels, the filter and the sum fields into Definition only;
        // saving to storage is done by PersistNow.
        ScheduleViewSettings.SetGroupLevels(Definition, _groupLevels);
        ScheduleViewSettings.SetSortLevels(Definition, _sortLevels);
        var f = _filter.Clone();
        f.QuickText = _filterText;
        ScheduleViewSettings.SetFilter(Definition, f);
        // Skipped until BuildSumFields has run; before that SumFields is empty and would erase the
        // stored selection.
        if (_sumFieldsReady)
            Definition.SumByFields = SumFields.Where(x => x.IsChecked).Select(x => x.FieldName).ToList();
    }

    private void ReadSettingsFromDefinition()
    {
        // The restore flag keeps the FilterText setter and auto-save from reacting while fields
        // are assigned directly.
        _restoringSettings = true;
        try
        {
            _groupLevels = ScheduleViewSettings.GetGroupLevels(Definition);
            _sortLevels = ScheduleViewSettings.GetSortLevels(Definition);
            _filter = ScheduleViewSettings.GetFilter(Definition);
            // The stored quick text is moved out of the filter into _filterText, and the filter's
            // copy is blanked so rule matching never sees it; SaveSettings and GetFilterCopy put
            // it back.
            _filterText = _filter.QuickText ?? "";
            _filter.QuickText = "";
            _quickTerms = ScheduleFilterEvaluator.ParseQuickTerms(_filterText);
            // The initial expansion depends on Definition.ItemizeEff; see ItemizeDepth.
            _expandedDepth = ItemizeDepth();
        }
        finally { _restoringSettings = false; }
        RaiseViewSettingProperties();
    }

    /// <summary>Ghi cấu hình vào Definition ngay, lưu xuống kho sau một nhịp ngắn.</summary>
    public void RequestAutoSave()
    {
        // Ignored during a settings restore, so reading settings never writes them back.
        if (_restoringSettings) return;
        SaveSettings();
        // Restarting the timer debounces bursts of changes: the store is updated 800 ms after the
        // last request.
        _pendingSave = true;
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    public void PersistNow()
    {
        // Also called by the timer tick, so stopping it first keeps one pending save from being
        // written twice.
        _saveTimer.Stop();
        if (!_pendingSave) return;
        _pendingSave = false;
        try
        {
            // If the definition has been removed from the service meanwhile, nothing is written
            // back.
            if (!ScheduleService.Instance.Definitions.Contains(Definition)) return;
            SaveSettings();
            ScheduleService.Instance.Update(Definition);
            SheetScheduleBridge.NotifyChanged(Definition.Id);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Drops a pending save without writing it; Definition keeps any values SaveSettings already
    /// put into it.
    /// </summary>
    public void DiscardPendingSave()
    {
        _pendingSave = false;
        _saveTimer.Stop();
    }

    /// <summary>
    /// Sets the status and the bottom info line; the info line returns to CountText 5 s after the
    /// last message.
    /// </summary>
    public void ShowInfo(string message)
    {
        StatusText = message;
        InfoText = message;
        _infoTimer.Stop();
        _infoTimer.Start();
    }

    /// <summary>
    /// Raises change notifications for every property derived from groups, sorts, filter and depth,
    /// and refreshes the dependent commands' enabled state.
    /// </summary>
    private void RaiseViewSettingProperties()
    {
        OnPropertyChanged(nameof(GroupLevels));
        OnPropertyChanged(nameof(SortLevels));
        OnPropertyChanged(nameof(HasGrouping));
        OnPropertyChanged(nameof(GroupSummaryText));
        OnPropertyChanged(nameof(SortSummaryText));
        OnPropertyChanged(nameof(HasActiveRules));
        OnPropertyChanged(nameof(FilterButtonText));
        OnPropertyChanged(nameof(FilterSummaryText));
        OnPropertyChanged(nameof(HasAnyFilter));
        OnPropertyChanged(nameof(ExpandedDepth));
        OnPropertyChanged(nameof(DepthText));
        OnPropertyChanged(nameof(FilterText));
        ClearFilterCommand?.RaiseCanExecuteChanged();
        ClearAllFiltersCommand?.RaiseCanExecuteChanged();
        ExpandLevelCommand?.RaiseCanExecuteChanged();
        CollapseLevelCommand?.RaiseCanExecuteChanged();
    }

    /// <summary>Dựng danh sách cột có thể chọn để Sum, giữ lựa chọn đang có.</summary>
    private void BuildSumFields()
    {
        // On rebuilds the current checks are kept; on the first build they come from
        // Definition.SumByFields. For example, a checked column that disappears from the schedule
        // is dropped from the list.
        var prev = _sumFieldsReady
            ? SumFields.Where(f => f.IsChecked).Select(f => f.FieldName).ToHashSet()
            : new HashSet<string>(Definition.SumByFields ?? new List<string>());

        var list = new ObservableCollection<SumFieldItem>();
        foreach (var col in ScheduleViewSettings.GetColumnKeys(Definition))
        {
            // Combine columns are skipped because they hold joined text, not numbers.
            if (col.StartsWith("cb_")) continue;
            if (!IsNumericColumn(col)) continue;
            var item = new SumFieldItem(col, GetColumnHeader(col)) { IsChecked = prev.Contains(col) };
            // Every check or uncheck refreshes the label and totals and schedules a save.
            item.PropertyChanged += (_, _) =>
            {
                OnPropertyChanged(nameof(SumByDisplayText));
                OnPropertyChanged(nameof(ActiveSumFields));
                UpdateCountsAndTotals();
                RequestAutoSave();
            };
            list.Add(item);
        }
        SumFields = list;
        _sumFieldsReady = true;
        OnPropertyChanged(nameof(SumByDisplayText));
        OnPropertyChanged(nameof(ActiveSumFields));
    }

    private bool IsNumericColumn(string col)
    {
        // "Khối lượng theo loại": đo được nhưng là CHUỖI (vd Dài 7545 + Rộng 62 = "7545x62") - nhập được nhưng Sum/tổng hằng KHÔNG tính
        // (trước đây cột Dài/Rộng bị coi là số → "1 cấu kiện bỏ qua" oan cho cột Dài đã nhập đủ).
        if (QtoCommonFields.IsNumericField(col)) return true;   // có thể làm sum / tổng
        if (QtoCommonFields.IsTextField(col)) return false;
        // Qty_ keys count as numeric; Prop_ keys are matched by name after the prefix is removed,
        // so "Prop_Height" is treated like "Height".
        if (col.StartsWith("Qty_")) return true;
        var name = col.StartsWith("Prop_") ? col.Substring(5) : col;
        switch (name.ToLower())
        {
            case "area": case "span": case "volume": case "length": case "height":
            case "weight": case "width": case "count": case "depth": case "thickness":
            case "perimeter": case "grossarea": case "netvolume": case "netarea":
            case "grossvolume": case "unconnectedheight":
                return true;
        }
        // Unknown columns are judged from the first 20 loaded rows, ignoring empty values. At
        // least 80% must parse as a measure: 16 of 20 gives 0.8 and counts as numeric, 15 of 20
        // gives 0.75 and does not.
        if (_loadedRows.Count == 0) return false;
        int numeric = 0, nonEmpty = 0;
        foreach (var row in _loadedRows.Take(20))
        {
            var raw = row.GetRaw(col);
            if (ScheduleViewSettings.IsEmptyValue(raw)) continue;
            nonEmpty++;
            if (ScheduleViewSettings.TryParseMeasure(raw, out _)) numeric++;
        }
        return nonEmpty > 0 && (double)numeric / nonEmpty >= 0.8;
    }

    private int ItemizeDepth()
    {
        // Without itemizing, every level except the last is expanded; for example, 3 group levels
        // give depth 2. With itemizing, int.MaxValue expands all levels.
        if (!Definition.ItemizeEff) return Math.Max(0, _groupLevels.Count - 1);
        return int.MaxValue;
    }

    // ---------------- Thao tác từ ribbon ----------------

    /// <summary>Áp nhóm + sắp xếp; báo nếu đổi Nhóm làm định mức đã gán cho nhóm không còn khớp.</summary>
    public void ApplyGroupSort(IEnumerable<ScheduleSortLevel> groups, IEnumerable<ScheduleSortLevel> sorts)
    {
        // Recipe group keys that were already orphaned before the change are recorded, so the
        // warning below names only the newly orphaned ones.
        var orphansBefore = new HashSet<string>(GetOrphanRecipeGroupKeys(), StringComparer.Ordinal);
        // At most 6 group levels and 3 sort levels are kept, and a sort level on a field that is
        // also grouped is dropped, since grouping already orders by it.
        _groupLevels = ScheduleViewSettings.CleanLevels(groups, 6).ToList();
        _sortLevels = ScheduleViewSettings.CleanLevels(sorts, 3)
            .Where(s => _groupLevels.All(g => g.Field != s.Field)).ToList();
        _expandedDepth = ItemizeDepth();
        // A group or sort field that was not fetched in the last load triggers a full reload;
        // otherwise only the current view is reconfigured.
        if (NeedsFields(_groupLevels.Select(g => g.Field).Concat(_sortLevels.Select(x => x.Field))))
            _ = LoadDataAsync();
        else
            ApplyViewOnly();
        RequestAutoSave();
        // The orphan check reads Rows, which may still be the old rows while a reload started
        // above is running.
        var after = GetOrphanRecipeGroupKeys().Where(k => !orphansBefore.Contains(k)).ToList();
        if (after.Count > 0)
            BTMessage.Show("Đổi Nhóm làm " + after.Count + " nhóm đã gán định mức riêng không còn khớp cấu kiện nào:\n"
                + string.Join("\n", after.Take(8).Select(k => "- " + k.Replace("|", " > ")))
                + (after.Count > 8 ? "\n- ..." : "")
                + "\n\nĐịnh mức của các nhóm này VẪN ĐƯỢC GIỮ nhưng tạm thời không áp dụng "
                  + "(khối lượng Sync/BoQ của chúng = 0). Đổi Nhóm về như cũ, hoặc mở Định mức để gán lại "
                  + "cho nhóm mới (mục \"mất khớp\" ở cuối danh sách).",
                "Định mức mất khớp", MessageButtons.OK, MessageInfo.Warning, MessageResult.None);
    }

    public List<string> GetOrphanRecipeGroupKeys()
    {
        var orphans = new List<string>();
        try
        {
            // A key counts as orphaned when it has at least one recipe but no row in the current
            // Rows produces it. Rows already reflects phase and rule filtering.
            if (Definition.RecipeGroups == null || Definition.RecipeGroups.Count == 0) return orphans;
            var levels = ScheduleViewSettings.GetGroupLevels(Definition);
            // Levels being applied in this view take precedence over those stored in Definition.
            if (_groupLevels != null && _groupLevels.Count > 0) levels = _groupLevels.ToList();
            var liveKeys = new HashSet<string>(StringComparer.Ordinal);
            if (levels.Count > 0)
                foreach (var row in Rows)
                    liveKeys.Add(ScheduleViewSettings.GetGroupKey(levels, row));
            foreach (var (key, recipes) in Definition.RecipeGroups)
                if (recipes != null && recipes.Count > 0 && !liveKeys.Contains(key))
                    orphans.Add(key);
        }
        catch (Exception) { }
        return orphans;
    }

    public void SortByColumn(string key)
    {
        // The first click on a column sorts ascending and each further click on it toggles
        // direction. Clicking a grouped column flips that group's direction and clears column
        // sorting instead.
        if (string.IsNullOrEmpty(key)) return;
        var cur = _sortLevels.FirstOrDefault();
        var desc = cur != null && cur.Field == key && !cur.Descending;
        _sortLevels = new List<ScheduleSortLevel> { new(key, desc) };
        var inGroup = _groupLevels.FirstOrDefault(x => x.Field == key);
        if (inGroup != null)
        {
            inGroup.Descending = !inGroup.Descending;
            _sortLevels.Clear();
        }
        ApplyViewOnly();
        RequestAutoSave();
    }

    /// <summary>Áp bộ điều kiện filter - giới hạn 6 rule như Revit.</summary>
    public void ApplyFilterRules(ScheduleFilterSettings settings)
    {
        // At most 6 valid rules are kept and each is cloned, so later edits to the caller's object
        // do not leak in.
        _filter = new ScheduleFilterSettings
        {
            MatchAny = settings?.MatchAny ?? false,
            Rules = (settings?.ValidRules ?? new()).Take(6).Select(r => r.Clone()).ToList(),
        };
        // Rules on fields not loaded yet need a reload, which applies the rules itself once it
        // finishes.
        if (NeedsFields(_filter.Rules.Select(r => r.Field))) _ = LoadDataAsync();
        else ApplyRulesAndView();
        RequestAutoSave();
    }

    private void ClearAllFilters()
    {
        // FilterText is cleared under the restore flag, so the search is removed at once without
        // arming the timer.
        _filter = new ScheduleFilterSettings();
        _restoringSettings = true;
        try { FilterText = ""; } finally { _restoringSettings = false; }
        _quickSearchTimer.Stop();
        ApplyRulesAndView();
        RequestAutoSave();
    }

    private void SetExpandedDepth(int depth)
    {
        // Clamps to 0..group count; for example, asking for 5 with 3 levels stores 3.
        _expandedDepth = Math.Max(0, Math.Min(depth, _groupLevels.Count));
        RaiseViewSettingProperties();
        ViewSettingsChanged?.Invoke();
    }

    // ---------------- Các đường lọc/hiển thị ----------------

    /// <summary>
    /// Tính lại <see cref="_allRows"/> = dữ liệu − giai đoạn − bộ lọc giai đoạn − điều kiện filter,
    /// đóng băng lại collection cho view. Là đường duy nhất khởi tạo collection mới:
    /// các thay đổi TIẾP THEO chỉ chạy `View.Filter = ...` + `Refresh()` trên đúng `_allRows` này,
    /// giống Revit áp filter lên element set có sẵn.
    /// </summary>
    private void ApplyRulesAndView()
    {
        // The phase filter is rebuilt only when flagged dirty, because building it depends on the
        // phase data.
        if (_phaseDirty)
        {
            _phaseDirty = false;
            _phaseKeep = SchedulePhaseFilter.Build(EffPhaseId, EffPhaseFilterId);
            OnPropertyChanged(nameof(HasPhase));
            OnPropertyChanged(nameof(PhaseSummaryText));
        }
        var phase = _phaseKeep;
        // Phase filtering runs before the rules; only rows kept by both end up in _allRows.
        IEnumerable<QuantityRow> pSource = phase == null ? _loadedRows : _loadedRows.Where(phase.Keep);
        var source = _filter.HasRules
            ? pSource.Where(r => ScheduleFilterEvaluator.MatchesRules(r, _filter)).ToList()
            : pSource.ToList();

        // Replacing the list also changes the hash part of the issue signature, so the next call
        // to RefreshQtoIssues rescans.
        _allRows = source;
        RefreshQtoIssues();

        // A new collection gets its own default view; it is fully configured before Rows and View
        // are raised, so bindings never see an unconfigured view.
        var rows = new ObservableCollection<QuantityRow>(source);
        var newView = CollectionViewSource.GetDefaultView(rows);

        ConfigureView(newView);

        Rows = rows;
        View = newView;
        AfterViewChanged();
    }

    /// <summary>Chỉ đổi cấu hình cho view hiện tại, KHÔNG phát sinh collection mới (giống sort/group của Revit).</summary>
    private void ApplyViewOnly()
    {
        // Reuses the current collection and only updates groups, sort and filter on the existing
        // view.
        if (View != null) ConfigureView(View);
        AfterViewChanged();
    }

    /// <summary>Chỉ đổi từ khoá tìm nhanh: một predicate thuần, view còn lại được giữ nguyên.</summary>
    private void ApplyQuickSearch()
    {
        // Only the filter predicate is swapped; grouping and sort on the view stay as they are.
        _quickTerms = ScheduleFilterEvaluator.ParseQuickTerms(_filterText);
        if (View != null) View.Filter = BuildViewFilter(_quickTerms);
        UpdateCountsAndTotals();
    }

    private void ConfigureView(ICollectionView view)
    {
        // Quick terms are captured before the deferred refresh, so the predicate set below uses
        // the terms current at entry.
        var terms = _quickTerms;   // đóng băng trước khi thoát lock của DeferRefresh
        // WPF collection views refuse to defer or change sorting, grouping or filtering while an
        // add or edit transaction is open, so any pending one is committed first.
        if (view is System.ComponentModel.IEditableCollectionView editable)
        {
            if (editable.IsAddingNew) editable.CommitNew();
            if (editable.IsEditingItem) editable.CommitEdit();
        }
        // DeferRefresh batches the clears and adds into a single refresh when the block ends.
        using (view.DeferRefresh())
        {
            view.GroupDescriptions.Clear();
            // Mỗi LevelKey phải xuất hiện ĐÚNG 1 lần. Lặp Nhóm = nhóm lặp = với expander Revit thì
            // DataTrigger trên header con của GroupStyle sẽ text-match nhầm lên header của nhóm cha.
            foreach (var lv in _groupLevels)
                view.GroupDescriptions.Add(new ScheduleGroupDescription(lv.Field));

            view.SortDescriptions.Clear();
            // Group fields sort first, then the extra sort levels that are not already grouped,
            // through one comparer; with no keys, CustomSort is reset to the natural order.
            var sortKey = _groupLevels.Concat(_sortLevels.Where(s => _groupLevels.All(g => g.Field != s.Field))).ToList();
            if (view is ListCollectionView lcv)
                lcv.CustomSort = sortKey.Count > 0 ? new ScheduleRowComparer(sortKey) : null;
            view.Filter = BuildViewFilter(terms);
        }
    }

    /// <summary>
    /// Một filter duy nhất cho view: predicate thuần, không sinh collection mới.
    /// Chữ gõ ở ô Tìm nhanh và cờ chỉ-hiện-dòng-bất-thường ăn vào đây luôn.
    /// </summary>
    private Predicate<object>? BuildViewFilter(string[] terms)
    {
        var issues = _showOnlyQtoIssues ? _qtoIssueRows : null;
        // Returning null removes the filter entirely, so the view skips predicate calls when
        // nothing narrows it.
        if (terms.Length == 0 && issues == null) return null;
        return o => o is QuantityRow r && (issues == null || issues.Contains(r))
                    && (terms.Length == 0 || ScheduleFilterEvaluator.MatchesQuick(r, terms));
    }

    private void AfterViewChanged()
    {
        // Runs after any view change: refreshes derived properties, counts and totals, export
        // buttons, then tells listeners the view settings changed.
        RaiseViewSettingProperties();

        UpdateCountsAndTotals();

        ExportCsvCommand.RaiseCanExecuteChanged();
        ExportPdfCommand.RaiseCanExecuteChanged();
        ViewSettingsChanged?.Invoke();
    }

    /// <summary>
    /// Reads the view, so rows come in displayed order and already passed through the quick search
    /// and issues filter; with no view, the list is a copy of _allRows.
    /// </summary>
    public List<QuantityRow> GetVisibleRows() => View?.Cast<object>().OfType<QuantityRow>().ToList() ?? _allRows.ToList();

    private void UpdateCountsAndTotals()
    {
        // A rescan may have produced a new issue set, and an issues-only predicate still holds the
        // old set, so it is rebuilt.
        if (RefreshQtoIssues() && _showOnlyQtoIssues && View != null)
            View.Filter = BuildViewFilter(_quickTerms);
        var visible = GetVisibleRows();
        _visibleCount = visible.Count;
        _loadedCount = _loadedRows.Count;

        var sums = ActiveSumFields.ToList();
        if (sums.Count == 0)
        {
            GrandTotalText = "Σ -";
            GrandTotalTooltip = "Chọn cột ở ô Sum để cộng tổng (theo nhóm và toàn bảng).";
        }
        else
        {
            var parts = new List<string>();
            foreach (var f in sums)
            {
                double total = 0; bool any = false;
                foreach (var r in visible)
                    if (ScheduleViewSettings.TryParseNumber(r.GetRaw(f.FieldName), out var v)) { total += v; any = true; }
                // Each total adds only values that parse; the unit shown comes from the column
                // format, not from the rows' own units.
                string u = Definition.ColumnFormats.TryGetValue(f.FieldName, out var cf) ? cf.Unit : "";
                string num = any ? ScheduleViewSettings.FormatNumber(total) : "0";
                parts.Add(f.DisplayName + " = " + num + (string.IsNullOrEmpty(u) ? "" : " " + u));
            }
            // The toolbar shows at most two totals and ends with an ellipsis when there are more;
            // the tooltip lists all of them.
            GrandTotalText = "Σ " + string.Join("   ", parts.Take(2)) + (parts.Count > 2 ? "   …" : "");
            GrandTotalTooltip = "Tổng các dòng đang hiện (sau lọc + tìm nhanh):\n" + string.Join("\n", parts.Select(p => "  • " + p));
        }

        // Status combines the count, the category and the phase description when a phase filter is
        // active.
        StatusText = $"{CountText}  •  {Definition.CategoryDisplay}{(_phaseKeep != null ? "  •  " + _phaseKeep.Describe() : "")}";
        OnPropertyChanged(nameof(CountText));

        // While an info message is counting down, it is left in place instead of being replaced by
        // the count.
        if (!_infoTimer.IsEnabled) InfoText = CountText;
    }

    /// <summary>Giá trị khác nhau của một cột (toàn bộ dữ liệu) - dùng cho dropdown của cửa sổ Filter.</summary>
    public List<string> GetDistinctValues(string field, int max = 300)
    {
        // Values are deduplicated by display text and ordered by their raw value with the row
        // comparer, so numbers sort by value rather than as text. At most max values, 300 by
        // default, are returned.
        return _loadedRows
            .Select(r => (Display: ScheduleViewSettings.GetDisplayValue(r, field), Raw: ScheduleViewSettings.GetRawValue(r, field)))
            .Where(v => !ScheduleViewSettings.IsEmptyValue(v.Display))
            .GroupBy(v => v.Display)
            .Select(g => g.First())
            .OrderBy(v => v.Raw, Comparer<string>.Create(ScheduleRowComparer.CompareValues))
            .Take(max)
            .Select(v => v.Display)
            .ToList();
    }

    // ---------------- Load dữ liệu ----------------

    public async Task LoadDataAsync()
    {
        // Each call takes a new version number; see the check after the background build.
        int version = ++_loadVersion;
        IsLoading = true;
        StatusText = "Đang tải dữ liệu...";

        var service = PsetsDataService.Instance;

        // Model refresh failures are ignored; the load continues with whatever data the service
        // holds.
        try { await BeltarixModelService.Instance.EnsureFreshAsync(); } catch (Exception) { }

        // Without loaded data the schedule is emptied and the user is told to open an IFC file,
        // and DataLoaded still fires.
        if (!service.IsLoaded && !service.HasBeltarixData)
        {
            _loadedRows = new();
            ApplyRulesAndView();
            IsLoading = false;
            StatusText = "Chưa có dữ liệu - vui lòng mở file IFC trước";
            ShowInfo(StatusText);
            DataLoaded?.Invoke();
            return;
        }

        // The user field map is reloaded before rows are built, so the column values use the
        // current mapping.
        QtoCommonFields.ReloadUserMap();
        // BuildRows runs on the thread pool; the await resumes on the calling context, so the
        // steps below run on the UI thread when the load started there.
        var newRows = await Task.Run(() => BuildRows(service));
        // A newer load has started meanwhile, so this result is dropped and that load takes over.
        if (version != _loadVersion) return;   // đã có lần tải mới - bỏ kết quả cũ

        _loadedRows = newRows;
        _phaseDirty = true;
        // Units are counted before sum fields are built, because sum field names come from
        // GetColumnHeader, which appends the unit label.
        BuildColumnUnits();
        BuildSumFields();
        ApplyRulesAndView();

        // Đụng tới CommandManager (OnPropertyChanged → QueryCommands) phải ra Dispatcher
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            OnPropertyChanged(nameof(SumByDisplayText));
            OnPropertyChanged(nameof(ActiveSumFields));
            OnPropertyChanged(nameof(FilterText));
        }, DispatcherPriority.Render);

        // Loading ends with totals, export buttons and, when there are flagged rows, a short
        // warning in the info line.
        IsLoading = false;
        UpdateCountsAndTotals();
        ExportCsvCommand.RaiseCanExecuteChanged();
        ExportPdfCommand.RaiseCanExecuteChanged();
        if (_qtoIssueRows.Count > 0) ShowInfo($"Cảnh báo Qto: {_qtoIssueShort}");
        DataLoaded?.Invoke();
    }

    /// <summary>Số cấu kiện theo từng đơn vị (m, m2, m3, kg, cái...) của mỗi cột số - phát hiện cột cộng lẫn đơn vị.</summary>
    private Dictionary<string, Dictionary<string, int>> _columnUnitCounts = new(StringComparer.Ordinal);

    /// <summary>
    /// Counts, for each numeric common column in the schedule, how many loaded rows carry each
    /// unit. Rows without a unit are not counted, and columns with no unit at all are left out.
    /// </summary>
    private void BuildColumnUnits()
    {
        var counts = new Dictionary<string, Dictionary<string, int>>(StringComparer.Ordinal);
        foreach (var col in Definition.Columns)
        {
            if (!QtoCommonFields.IsNumericField(col)) continue;
            var c = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var row in _loadedRows)
            {
                var u = row.GetUnit(col);
                // Adds one to this unit's count; for example, 40 rows in "m" and 3 in "cm" give
                // {m: 40, cm: 3}.
                if (u.Length > 0) c[u] = c.TryGetValue(u, out var n) ? n + 1 : 1;
            }
            if (c.Count > 0) counts[col] = c;
        }
        _columnUnitCounts = counts;
    }

    /// <summary>"m" hoặc "m, m2" - đơn vị của cột, xếp theo số cấu kiện; từ 3 đơn vị trở lên thì báo "nhiều đơn vị".</summary>
    public string GetColumnUnitLabel(string key)
    {
        // Units are listed most common first, for example "m, cm"; three or more distinct units
        // collapse into a single warning label.
        if (!_columnUnitCounts.TryGetValue(key, out var c) || c.Count == 0) return "";
        if (c.Count >= 3) return "nhiều đơn vị";
        return string.Join(", ", c.OrderByDescending(kv => kv.Value).Select(kv => kv.Key));
    }

    /// <summary>Tiêu đề cột để hiển thị: tên + đơn vị hình học (nếu có).</summary>
    public string GetColumnHeader(string key)
    {
        var name = ScheduleViewSettings.GetFieldDisplayName(Definition, key);
        var unit = GetColumnUnitLabel(key);
        if (unit.Length == 0) return name;
        // The unit is not appended again when the display name already contains it in parentheses,
        // so "Length (m)" does not become "Length (m) (m)".
        if (name.Contains("(" + unit + ")", StringComparison.Ordinal)) return name;
        return name + " (" + unit + ")";
    }

    private List<QuantityRow> BuildRows(PsetsDataService service)
    {
        var result = new List<QuantityRow>();
        // A single-category schedule reads its own category; a multi-category one reads the
        // categories resolved from the service's category list.
        var catPrimary = Definition.Category ?? "";
        // Multi-category (Building/Structure/MEP): tộng hợp đủ nhánh được phép khảo sát, khử trùng LocalId.
        List<string> cats;
        if (!Definition.IsMultiCategory) cats = new() { catPrimary };
        else cats = QtoCommonFields.ResolveIncludedCategories(catPrimary, service.GetCategories());

        var localIds = new List<int>();
        var rowCats = new List<string>();
        var seenIds = new HashSet<int>();
        // An id found in several categories is kept once, under the first category listed.
        // localIds and rowCats stay index-aligned.
        foreach (var catName in cats)
            foreach (var lid in service.GetIdsByCategory(catName))
                if (seenIds.Add(lid)) { localIds.Add(lid); rowCats.Add(catName); }

        // ExpressId thực - dùng THỐNG NHẤT cho PropertySets/Quantities, mã định mức & chi tiết định mức.
        var localToExpr = service.GetLocalToExprMap();
        // Local ids are mapped to ExpressIds where a mapping exists, otherwise the local id is
        // used. entIds stays aligned with localIds and rowCats by index.
        var entIds = localIds.Select(lid => localToExpr.TryGetValue(lid, out var e) ? e : lid).ToList(); // song song
        // Levels are keyed by ExpressId, the same id used for each row's EntityLabel and field
        // lookups.
        var levelByEntity = BuildLevelMapByExprId(localIds, localToExpr, service);

        var selected = Definition.Columns;
        // Fields needed only by filter rules, grouping or sorting are fetched too, so they can be
        // filtered on without being shown as columns.
        var extra = ExtraFields(selected);
        var keys = selected.Concat(extra).ToList();
        // Records every fetched key so NeedsFields can tell whether a later group, sort or filter
        // needs a reload.
        _loadedFields = new HashSet<string>(keys, StringComparer.Ordinal);

        for (int i = 0; i < entIds.Count; i++)
        {
            int id = entIds[i];
            var level = levelByEntity.TryGetValue(id, out var lv) ? lv : "";
            var catName = rowCats[i];
            var name = service.GetFieldValue(id, "Name", null, level);
            var row = new QuantityRow
            {
                EntityLabel = id.ToString(),
                Category = catName,
                SpatialLevel = level,
            };

            foreach (var field in keys)
            {
                string value;
                string unit = "";
                // Numeric common fields are read together with their unit; other fields are read
                // as plain values with the element's name and level as context.
                if (QtoCommonFields.IsNumericField(field))
                {
                    // Cột số - lấy giá trị đo kèm đơn vị
                    value = service.GetCommonFieldValue(id, field, catName, level, out unit);
                }
                else
                {
                    value = service.GetFieldValue(id, field, name, level, catName);
                }
                string display, leg;
                // Each cell keeps three forms: the formatted display text, the unformatted raw
                // value used for parsing and totals, and a legacy-formatted text used by CSV
                // export and combine columns.
                if (Definition.ColumnFormats.TryGetValue(field, out var fmt))
                {
                    display = ApplyFormat(value, fmt);
                    leg = ApplyFormatLegacy(value, fmt);
                }
                else
                {
                    display = value;
                    leg = value;
                }
                row.Set(field, display, value, leg);
                if (unit.Length > 0) row.SetUnit(field, unit);
            }

            // Cột công thức
            foreach (var ff in Definition.FormulaFields)
            {
                // Formula variables come only from the schedule's own columns whose raw value
                // parses. Each is also added under its short name when free: Qty_Volume = 2.5
                // gives both "Qty_Volume" and "Volume".
                var vars = new Dictionary<string, double>();
                foreach (var key in selected)
                {
                    if (ScheduleViewSettings.TryParseMeasure(row.GetRaw(key), out var d))
                    {
                        vars[key] = d;
                        var sk = key.StartsWith("Prop_") ? key.Substring(5)
                               : key.StartsWith("Qty_") ? key.Substring(4) : null;
                        if (sk != null && !vars.ContainsKey(sk)) vars[sk] = d;
                    }
                }
                var fkey = "fx_" + ff.Name;
                // A result is stored formatted under "fx_" plus the formula name, with the
                // invariant string as raw value; a formula that yields no value leaves the cell
                // empty.
                var res = ExpressionEvaluator.Evaluate(ff.Expression, vars);
                if (res.HasValue)
                {
                    var fmt2 = Definition.ColumnFormats.TryGetValue(fkey, out var f2) ? f2 : new ColumnFormat();
                    var raw = res.Value.ToString(CultureInfo.InvariantCulture);
                    row.Set(fkey, ApplyFormat(raw, fmt2), raw, ApplyFormatLegacy(raw, fmt2));
                }
                else row[fkey] = "";
            }

            // Cột tổ hợp
            foreach (var cf in Definition.CombineFields)
            {
                // Segments are joined in order, each with its before and after text. A segment
                // whose value is empty or "-" drops out with its surrounding text: Length "7545"
                // with after text "x" plus Width "62" gives "7545x62", and with Width "-" gives
                // "7545x".
                var fkey = "cb_" + cf.Name;
                var displayParts = cf.Segments.Select(s =>
                {
                    var v = row[s.Value];
                    return string.IsNullOrEmpty(v) || v == "-" ? "" : s.Before + v + s.After;
                });
                var legacyParts = cf.Segments.Select(s =>
                {
                    var v = row.TryGetLegacy(s.Value, out var l) ? l : row[s.Value];
                    return string.IsNullOrEmpty(v) || v == "-" ? "" : s.Before + v + s.After;
                });
                // The combined text built from legacy values is stored as both raw and legacy
                // form, while the display form uses the rows' display values.
                var legacyJoined = string.Join("", legacyParts);
                row.Set(fkey, string.Join("", displayParts), legacyJoined, legacyJoined);
            }

            // Cột tham số tùy chỉnh - mỗi dòng giữ giá trị người dùng nhập
            foreach (var cp in Definition.CustomParameters)
            {
                // Values the user entered for this entity win; otherwise the parameter's default
                // fills the cell.
                var fkey = "cp_" + cp.Name;
                if (Definition.CustomParamValues.TryGetValue(row.EntityLabel, out var vals)
                    && vals.TryGetValue(cp.Name, out var v))
                    row[fkey] = v;
                else
                    row[fkey] = cp.DefaultValue;
            }

            result.Add(row);
        }
        return result;
    }

    /// <summary>Thuộc tính lọc/nhóm/sắp xếp mà bảng hiện tại không có thì phải tải thêm ở lần tải sau.</summary>
    private List<string> ExtraFields(IEnumerable<string> columns)
    {
        // Keys already present as columns are skipped, and the set also stops a field used by
        // several rules or levels from being added twice.
        var have = new HashSet<string>(columns, StringComparer.Ordinal);
        var list = new List<string>();
        foreach (var f in new[] { (_filter?.Rules ?? new List<ScheduleFilterRule>()).Select(r => r?.Field),
                 _groupLevels.Select(g => g?.Field), _sortLevels.Select(x => x?.Field) }.SelectMany(x => x.ToList()))
        {
            if (string.IsNullOrWhiteSpace(f) || have.Contains(f)) continue;
            // ExpressType, Level and computed prefixes are never fetched as extra fields.
            if (f == "ExpressType" || f == "Level") continue;
            if (f.StartsWith("fx_", StringComparison.Ordinal) || f.StartsWith("cb_", StringComparison.Ordinal) || f.StartsWith("cp_", StringComparison.Ordinal)) continue;
            have.Add(f); list.Add(f);
        }
        return list;
    }

    /// <summary>
    /// Returns false when nothing is loaded yet; the next load will include the fields through
    /// ExtraFields.
    /// </summary>
    private bool NeedsFields(IEnumerable<string> fields)
    {
        if (_loadedRows.Count == 0) return false;
        var have = _loadedFields;
        return fields.Any(f => !string.IsNullOrWhiteSpace(f) && !have.Contains(f)
            && !Definition.Columns.Contains(f) && f != "ExpressType" && f != "Level"
            && !f.StartsWith("fx_", StringComparison.Ordinal) && !f.StartsWith("cb_", StringComparison.Ordinal) && !f.StartsWith("cp_", StringComparison.Ordinal));
    }

    /// <summary>
    /// Entity → tầng THEO ExpressId (định danh của PropertySets/Quantities). PsetsDataService.GetLevelMapForSchedule
    /// trả LocalId (khớp group nguồn), nên phải đổi sang ExpressId trước khi đi cùng bảng thuộc tính.
    /// </summary>
    private static Dictionary<int, string> BuildLevelMapByExprId(List<int> localIds, Dictionary<int, int> localToExpr,
                                                                 PsetsDataService service)
    {
        // When an entity appears under several levels, the first level seen is kept.
        var result = new Dictionary<int, string>();
        foreach (var (levelName, perType) in service.GetLevelMapForSchedule())
        {
            foreach (var list in perType.Values)
                foreach (var lid in list)
                {
                    int ex = localToExpr.TryGetValue(lid, out var e) ? e : lid;
                    if (!result.ContainsKey(ex)) result[ex] = levelName;
                }
        }
        return result;
    }

    // ---------------- Export ----------------

    private void ExportCsv()
    {
        // Exports only the visible rows, in displayed order, with headers that include unit
        // labels.
        var dlg = new SaveFileDialog { Title = "Export " + Definition.Name, Filter = "CSV (*.csv)|*.csv", FileName = Definition.Name + ".csv" };
        if (!dlg.ShowDialog().GetValueOrDefault()) return;

        var keys = ScheduleViewSettings.GetColumnKeys(Definition);
        var sb = new StringBuilder();
        // Cells use the legacy-formatted value where the row has one, otherwise the indexer value;
        // Q adds quoting where needed.
        sb.AppendLine(string.Join(",", keys.Select(k => Q(GetColumnHeader(k)))));
        var rows = GetVisibleRows();
        foreach (var r in rows)
            sb.AppendLine(string.Join(",", keys.Select(k => Q(r.TryGetLegacy(k, out var l) ? l : r[k]))));
        try
        {
            // Encoding.UTF8 writes a byte-order mark before the text.
            File.WriteAllText(dlg.FileName, sb.ToString(), Encoding.UTF8);
            ShowInfo($"Đã xuất {rows.Count:N0} dòng → {Path.GetFileName(dlg.FileName)}");
        }
        catch (Exception ex) { BTMessage.ShowError("Lỗi xuất CSV:\n" + ex.Message, ex, "Export CSV"); }
    }

    private void ExportPdf()
    {
        // The PDF mirrors the view: groups in view order, expanded to the current depth, each with
        // counts and sum subtotals, then a grand total row.
        var dlg = new SaveFileDialog { Title = "Export PDF - " + Definition.Name, Filter = "PDF (*.pdf)|*.pdf", FileName = Definition.Name + ".pdf" };
        if (!dlg.ShowDialog().GetValueOrDefault()) return;

        try
        {
            var keys = ScheduleViewSettings.GetColumnKeys(Definition);
            var headers = keys.Select(GetColumnHeader).ToList();
            var flatRows = GetVisibleRows();

            // Danh sách phẳng theo thứ tự GroupDescriptions hiện tại - đúng thứ tự view, có dòng tiêu đề nhóm
            var entries = new List<PdfEntry>();
            // Groups deeper than this depth appear only as header lines, without their rows or
            // subgroups.
            var depth = ExpandedDepth;

            if (HasGrouping && View!.Groups != null && View.Groups.Count > 0)
            {
                // Each group becomes a header entry whose GroupRows holds every row beneath it, at
                // any depth, so its count and subtotals cover the whole group even when it is
                // collapsed.
                void FlattenGroups(CollectionViewGroup g, int level)
                {
                    var glist = new List<QuantityRow>();
                    FlattenGroup(g, glist);
                    entries.Add(new PdfEntry {
                        Level = level, GroupField = level < _groupLevels.Count ? ScheduleViewSettings.GetFieldDisplayName(Definition, _groupLevels[level].Field) : "",
                        GroupName = g.Name?.ToString() ?? "", GroupRows = glist });
                    // For example, with depth 1 the top-level headers and their direct children
                    // are emitted; subgroups below are listed only as headers.
                    if (level >= depth) return;
                    foreach (var item in g.Items)
                    {
                        if (item is CollectionViewGroup sub) FlattenGroups(sub, level + 1);
                        else if (item is QuantityRow row) entries.Add(new PdfEntry { Level = level + 1, Row = row });
                    }
                }
                foreach (var g in View.Groups.OfType<CollectionViewGroup>()) FlattenGroups(g, 0);
            }
            else
            {
                foreach (var row in flatRows) entries.Add(new PdfEntry { Row = row });
            }

            var activeSums = ActiveSumFields.ToList();
            var activeSumKeys = activeSums.Select(f => f.FieldName).ToHashSet();

            {
                // Header colours per level; levels beyond the sixth reuse the last colour.
                string[] groupBg = { "#2C3E50", "#3D5A73", "#4E6D88", "#62809B", "#7A94AC", "#90A7BC" };
                // Relative column widths taken from the column formats, 120 when no positive width
                // is set.
                var safeW = keys.Select(GetColWidth).ToList();

                // QuestPDF requires a license type to be set before generating a document.
                QuestPDF.Settings.License = LicenseType.Community;
                Document.Create(container =>
                {
                    container.Page(page =>
                    {
                        page.Size(PageSizes.A4.Landscape());
                        page.Margin(30);
                        page.DefaultTextStyle(x => x.FontSize(9).FontFamily("Arial"));

                        page.Header().Column(col =>
                        {
                            col.Item().Text(Definition.Name).FontSize(16).Bold().FontColor("#1E3A5F");
                            // The header counts all visible rows, not only the rows shown under
                            // expanded groups.
                            string inf = $"{Definition.CategoryDisplay}  •  {flatRows.Count} cấu kiện  •  {DateTime.Now:dd/MM/yyyy HH:mm}";
                            if (HasGrouping) inf += "  •  Nhóm: " + GroupSummaryText;
                            if (_phaseKeep != null) inf += "  •  " + _phaseKeep.Describe();
                            col.Item().Text(inf).FontSize(8).FontColor("#888888");
                            if (HasActiveRules) col.Item().Text("Lọc: " + ScheduleViewSettings.DescribeFilter(Definition, _filter)).FontSize(8).FontColor("#888888");
                            col.Item().Height(10);
                        });

                        page.Footer().AlignRight().Text(t =>
                        {
                            t.Span("Trang ").FontSize(8).FontColor("#888888");
                            t.CurrentPageNumber().FontSize(8).FontColor("#888888");
                            t.Span(" / ").FontSize(8).FontColor("#888888");
                            t.TotalPages().FontSize(8).FontColor("#888888");
                        });

                        page.Content().Table(tbl =>
                        {
                            // Relative columns share the page width in proportion to their widths.
                            tbl.ColumnsDefinition(cd => { foreach (var w in safeW) cd.RelativeColumn(w); });

                            tbl.Header(hdr =>
                            {
                                for (int i = 0; i < keys.Count; i++)
                                    hdr.Cell().Background("#1E70BB").Padding(5).AlignMiddle().Text(headers[i]).FontSize(9).Bold().FontColor("#FFFFFF");
                            });

                            bool zebra = false;
                            foreach (var entry in entries)
                            {
                                // A non-null GroupName marks a header entry; data rows leave it
                                // null.
                                if (entry.GroupName != null)
                                {
                                    var bg = groupBg[Math.Min(entry.Level, groupBg.Length - 1)];
                                    var indent = new string(' ', entry.Level * 4);
                                    var sumParts = new System.Text.StringBuilder();
                                    foreach (var sf in activeSums)
                                        sumParts.Append($"   {sf.DisplayName}: {GetGroupSumDisplay(entry.GroupRows!, sf.FieldName)}");

                                    tbl.Cell().ColumnSpan((uint)keys.Count).Background(bg).PaddingVertical(4).PaddingHorizontal(8)
                                        .Text(text =>
                                        {
                                            text.Span(indent + "▸ ").FontSize(9).FontColor("#FFFFFF");
                                            if (!string.IsNullOrEmpty(entry.GroupField))
                                                text.Span(entry.GroupField + ": ").FontSize(8).FontColor("#C9D6E3");
                                            text.Span(entry.GroupName).FontSize(9).FontColor("#FFFFFF").Bold();
                                            text.Span($"   ({entry.GroupRows!.Count} cấu kiện)").FontSize(8).FontColor("#C9D6E3");
                                            if (sumParts.Length > 0)
                                                text.Span(sumParts.ToString()).FontSize(8.5f).FontColor("#8FE3CF").Bold();
                                        });
                                    // Zebra striping restarts after each group header, so every
                                    // group's first row is white.
                                    zebra = false;
                                }
                                else
                                {
                                    var r = entry.Row!;
                                    // Data cells print the rows' display values and follow each
                                    // column's alignment and text style.
                                    var bg = zebra ? "#F0F4F8" : "#FFFFFF";
                                    zebra = !zebra;
                                    for (int i = 0; i < keys.Count; i++)
                                    {
                                        var colKey = keys[i];
                                        var fmt2 = Definition.ColumnFormats.TryGetValue(colKey, out var fmt) ? fmt : new ColumnFormat();
                                        var val = r[colKey] ?? "";
                                        var cell = tbl.Cell().Background(bg).BorderBottom(0.5f).BorderColor("#D0D8E0").PaddingVertical(3).PaddingHorizontal(5);
                                        QuestPDF.Infrastructure.IContainer c = fmt2.Alignment switch { "Center" => cell.AlignCenter(), "Right" => cell.AlignRight(), _ => cell.AlignLeft() };
                                        var x = c.Text(val).FontSize(9);
                                        if (fmt2.Bold) x.Bold();
                                        if (fmt2.Italic) x.Italic();
                                        if (fmt2.Underline) x.Underline();
                                        // A colour string that QuestPDF rejects is ignored and the
                                        // cell keeps the default colour.
                                        if (!string.IsNullOrEmpty(fmt2.ForeColor)) try { x.FontColor(fmt2.ForeColor); } catch { }
                                    }
                                }
                            }

                            // Tổng phép Sum của TẤT CẢ dòng đang hiện (đã lọc) - cột không cộng thì để trống
                            if (activeSumKeys.Count > 0)
                            {
                                for (int i = 0; i < keys.Count; i++)
                                {
                                    var colKey = keys[i];
                                    var cell = tbl.Cell().Background("#1E70BB").PaddingVertical(4).PaddingHorizontal(5);
                                    // The first cell always holds the label, so a sum on the first
                                    // column is not printed in this row.
                                    if (i == 0)
                                        cell.AlignLeft().Text("TỔNG").FontSize(9).Bold().FontColor("#FFFFFF");
                                    else if (activeSumKeys.Contains(colKey))
                                        cell.AlignRight().Text(GetGroupSumDisplay(flatRows, colKey)).FontSize(9).Bold().FontColor("#FFFFFF");
                                    else
                                        cell.Text("").FontSize(9);
                                }
                            }
                        });
                    });
                }).GeneratePdf(dlg.FileName);

                // After saving, the file is opened with the shell's default handler; failure to
                // open is ignored.
                ShowInfo($"Đã xuất PDF {flatRows.Count:N0} dòng → {Path.GetFileName(dlg.FileName)}");
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dlg.FileName) { UseShellExecute = true }); } catch { }
            }
        }
        catch (Exception ex) { BTMessage.ShowError("Lỗi export PDF:\n" + ex.Message, ex, "Export PDF"); }
    }

    /// <summary>
    /// Collects rows from a group and all its subgroups, depth-first in view order.
    /// </summary>
    private static void FlattenGroup(CollectionViewGroup g, List<QuantityRow> result)
    {
        foreach (var item in g.Items)
        {
            if (item is QuantityRow r) result.Add(r);
            else if (item is CollectionViewGroup sub) FlattenGroup(sub, result);
        }
    }

    /// <summary>
    /// One PDF line: either a group header (GroupName set, with Level, GroupField and GroupRows) or
    /// a data row (Row set).
    /// </summary>
    private sealed class PdfEntry
    {
        public int Level;
        public string? GroupField;   // tên cột của cấp nhóm này
        public string? GroupName;    // giá trị của nhóm; null = dòng dữ liệu
        public List<QuantityRow>? GroupRows;
        public QuantityRow? Row;
    }

    /// <summary>
    /// Adds every value that parses; with none, the total is 0. The unit comes from the column
    /// format.
    /// </summary>
    private string GetGroupSumDisplay(IEnumerable<QuantityRow> rows, string field)
    {
        double total = 0;
        foreach (var r in rows)
            if (ScheduleViewSettings.TryParseNumber(r.GetRaw(field), out var v)) total += v;
        var unit = Definition.ColumnFormats.TryGetValue(field, out var f) ? f.Unit : "";
        var num = ScheduleViewSettings.FormatNumber(total);
        return string.IsNullOrEmpty(unit) ? num : num + " " + unit;
    }

    /// <summary>
    /// Falls back to 120 when the column has no format or a non-positive width.
    /// </summary>
    private float GetColWidth(string k) =>
        Definition.ColumnFormats.TryGetValue(k, out var f) && f.Width > 0 ? f.Width : 120f;

    private string ColumnDisplayName(string c) => ScheduleViewSettings.GetFieldDisplayName(Definition, c);

    /// <summary>
    /// Định dạng giá trị hiển thị theo <see cref="ColumnFormat"/>: số kiểu vi-VN + đơn vị.
    /// <b>GỌI ĐÚNG MỘT LẦN MỖI GIÁ TRỊ.</b> Gọi lần hai sẽ nối đơn vị lặp ("12,34 m m").
    /// </summary>
    private static string ApplyFormat(string raw, ColumnFormat fmt)
    {
        // Empty and "-" values pass through unchanged. Otherwise the raw text is parsed with the
        // invariant culture, then written with the schedule's number format.
        if (string.IsNullOrEmpty(raw) || raw == "-") return raw;
        if (double.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out var num))
        {
            string s;
            if (!string.IsNullOrEmpty(fmt.NumberFormat))
            {
                // An invalid custom format string throws; the default formatting is used instead.
                try { s = num.ToString(fmt.NumberFormat, Vn); }
                catch { s = FormatNumber(num); }
            }
            else
            {
                s = FormatNumber(num);
            }
            // For example, 1234.5 with unit "m" and no number format gives "1.234,5 m".
            return string.IsNullOrEmpty(fmt.Unit) ? s : s + " " + fmt.Unit;
        }
        // Non-numeric text still gets the unit appended.
        return string.IsNullOrEmpty(fmt.Unit) ? raw : raw + " " + fmt.Unit;
    }

    /// <summary>Số kiểu vi-VN: 1234 → 1.234, 12.5 → 12,5</summary>
    private static string FormatNumber(double num)
    {
        // Whole numbers below 1e10 use thousand separators only: 1234 gives "1.234".
        if (num == Math.Floor(num) && Math.Abs(num) < 1e10)
            return ((long)num).ToString("N0", Vn);
        // Other values are rounded to 4 decimals: 12.345678 gives "12,3457".
        var r = Math.Round(num, 4);
        // Rounding -0.00004 yields negative zero; assigning 0 drops the minus sign from the
        // output.
        if (r == 0) r = 0;                       // nuốt dấu âm của 0 (-0.00004)
        return r.ToString("#,##0.####", Vn);     // tách NGHÌN (1.234,57), không phải thập phân
    }

    /// <summary>
    /// Giống ApplyFormat nhưng định dạng số theo kiểu cũ (văn hoá hiện tại / InvariantCulture), không dùng vi-VN.
    /// </summary>
    private static string ApplyFormatLegacy(string raw, ColumnFormat fmt)
    {
        // Same flow as ApplyFormat, but custom formats and whole numbers use the current culture.
        if (string.IsNullOrEmpty(raw) || raw == "-") return raw;
        if (double.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out var num))
        {
            string s;
            if (!string.IsNullOrEmpty(fmt.NumberFormat))
            {
                try { s = num.ToString(fmt.NumberFormat); }
                catch { s = FormatNumberLegacy(num); }
            }
            else
            {
                s = FormatNumberLegacy(num);
            }
            return string.IsNullOrEmpty(fmt.Unit) ? s : s + " " + fmt.Unit;
        }
        return string.IsNullOrEmpty(fmt.Unit) ? raw : raw + " " + fmt.Unit;
    }

    private static string FormatNumberLegacy(double num)
    {
        // Whole numbers use N0 in the current culture.
        if (num == Math.Floor(num) && Math.Abs(num) < 1e10)
            return ((long)num).ToString("N0");
        var r = Math.Round(num, 4);
        // Decimals use the invariant culture with trailing zeros trimmed: 12.5 becomes "12.5000",
        // then "12.5".
        var s = r.ToString("F4", CultureInfo.InvariantCulture);
        if (s.Contains('.')) s = s.TrimEnd('0').TrimEnd('.');
        return s;
    }

    /// <summary>
    /// Quotes a field only when it contains a comma, a double quote or a newline, doubling inner
    /// quotes: a"b,c becomes "a""b,c".
    /// </summary>
    private static string Q(string s) => (!s.Contains(',') && !s.Contains('"') && !s.Contains('\n')) ? s : "\"" + s.Replace("\"", "\"\"") + "\"";

    /// <summary>Mở cửa sổ sửa lịch bảng; giữ cấu hình xem (nhóm/sắp xếp/sum/lọc, định mức, độ rộng cột) rồi làm mới tab.</summary>
    public void OnEditSchedule()
    {
        // Current view settings are written into Definition first, so the definition read back
        // from the service carries them.
        SaveSettings();
        var current = ScheduleService.Instance.Get(Definition.Id);
        if (current == null) return;
        var win = new ScheduleWIN(current) { Owner = Application.Current.MainWindow };
        if (win.ShowDialog() != true || win.Result == null) return;

        // The edit window does not carry view state, so grouping, sorting, sums, quick text,
        // column order and user-entered values are copied from the current definition.
        var result = win.Result;
        result.GroupByField = current.GroupByField;
        result.SortByField = current.SortByField;
        result.SumByFields = current.SumByFields;
        result.FilterText = current.FilterText;
        // See MergeColumnOrder: surviving columns keep their old order and new ones are appended.
        result.ColumnOrder = MergeColumnOrder(current.ColumnOrder, result);
        result.CustomParamValues = current.CustomParamValues;
        // Recipes are carried over only when the edited result has none of its own.
        if (result.DefaultRecipes.Count == 0 && current.DefaultRecipes.Count > 0)
            result.DefaultRecipes = current.DefaultRecipes;
        if (result.RecipeGroups.Count == 0 && current.RecipeGroups.Count > 0)
            result.RecipeGroups = current.RecipeGroups;
        // Column widths are carried over for columns kept in the new definition, when a positive
        // old width exists.
        foreach (var (key, oldFmt) in current.ColumnFormats)
            if (result.ColumnFormats.TryGetValue(key, out var newFmt) && oldFmt.Width > 0)
                newFmt.Width = oldFmt.Width;

        // A pending save is cancelled, since its timer would call PersistNow and write this
        // instance's Definition through ScheduleService after the edited result is stored.
        _pendingSave = false;
        _saveTimer.Stop();
        // Settings the edit window left unset fall back to this view's current values.
        result.Itemize ??= Definition.Itemize;
        result.GrandTotals ??= Definition.GrandTotals;
        result.PhaseId ??= Definition.PhaseId;
        result.PhaseFilterId ??= Definition.PhaseFilterId;
        result.TplRev ??= Definition.TplRev;
        ScheduleService.Instance.Update(result);
        SheetScheduleBridge.NotifyChanged(result.Id);

        var main = MainVM.Instance;
        if (main == null) return;
        var oldTitle = "📊 " + current.Name;
        var newTitle = "📊 " + result.Name;
        // The tab is found by its old or new title and gets a new control for the edited
        // definition. When the name is unchanged the loop just stops. After a rename the QTO view
        // is refreshed and the method returns after the first matching tab.
        foreach (var tab in main.EditorTabs.ToList())
        {
            if (tab.Title != oldTitle && tab.Title != newTitle) continue;
            tab.CustomContent = new ScheduleUC(result);
            tab.Title = newTitle;
            main.ActiveTab = tab;
            if (oldTitle == newTitle) break;
            main.qtoVM.Refresh();
            return;
        }
    }

    /// <summary>Giữ thứ tự cột cũ cho các cột còn tồn tại, nối thêm cột mới ở cuối; không có thứ tự cũ thì trả rỗng.</summary>
    private static List<string> MergeColumnOrder(List<string>? oldOrder, QuantityScheduleDefinition newDef)
    {
        // Every key the new definition can show, in definition order: columns, then fx_, cb_ and
        // cp_ keys, without blanks or duplicates.
        var allKeys = newDef.Columns
            .Concat(newDef.FormulaFields.Select(f => "fx_" + f.Name))
            .Concat(newDef.CombineFields.Select(c => "cb_" + c.Name))
            .Concat(newDef.CustomParameters.Select(p => "cp_" + p.Name))
            .Where(k => !string.IsNullOrWhiteSpace(k))
            .Distinct()
            .ToList();
        // With no old order an empty list is returned.
        if (oldOrder == null || oldOrder.Count == 0) return new List<string>();
        var valid = new HashSet<string>(allKeys);
        // Old keys still present keep their order, and new keys follow: old [B, A, X] with keys
        // [A, B, C] gives [B, A, C].
        var merged = oldOrder.Where(valid.Contains).Distinct().ToList();
        foreach (var k in allKeys)
            if (!merged.Contains(k)) merged.Add(k);
        return merged;
    }
}
