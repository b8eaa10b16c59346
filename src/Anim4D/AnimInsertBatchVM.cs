/*
 * Holds a checkable tree of schedule tasks for inserting one scene template into many tasks at
 * once. Build turns a parent-first task list into rows, giving each row its ancestor summaries and
 * each summary its leaves. Ticks are always changed through the owner's SetChecked, which updates
 * leaves directly and then refreshes each affected summary once. Changes to the template and the
 * scene are pushed into the rows. Each row caches its level resolution until RaiseLevel clears it.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using GalvoFen.Models;
using GalvoFen.ViewModels;

namespace GalvoFen.Anim4D;

/// <summary>Một hàng trong danh sách chèn cảnh.</summary>
public sealed class AnimBatchTaskRow : BaseViewModel
{
    /// <summary>
    /// The owning view-model supplies level resolution and the batched tick update used by
    /// IsChecked.
    /// </summary>
    private readonly AnimInsertBatchVM _owner;
    private bool _checked;
    private double _offsetZ;
    private int _existing;
    private AnimLevelResolution _res;

    public AnimBatchTaskRow(AnimInsertBatchVM owner, GanttTask task, bool excluded)
    {
        _owner = owner;
        Task = task;
        // Only leaves can be excluded; a summary row over the excluded task stays selectable
        // through its other leaves.
        Excluded = excluded && !task.IsSummary;
    }

    public GanttTask Task { get; }

    /// <summary>Các lá nằm dưới hàng này.</summary>
    public List<AnimBatchTaskRow> Leaves { get; } = new();
    /// <summary>Các hàng tổng kết tổ tiên của hàng này.</summary>
    public List<AnimBatchTaskRow> Ancestors { get; } = new();

    private string _anchorLevel = "";

    public string Id => Task.Id ?? "";
    public string Wbs => Task.WbsCode ?? "";
    public string Name => Task.Name ?? "";
    public bool IsSummary => Task.IsSummary;
    public bool IsLeaf => !Task.IsSummary;
    /// <summary>Thụt lề theo cấp, mỗi cấp 12px.</summary>
    public Thickness Indent => new(4 + Math.Max(0, Task.Level) * 12, 0, 4, 0);
    public string StartText => Task.Start.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
    public string FinishText => Task.Finish.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);

    /// <summary>Công tác đang sửa trong hộp thoại Chèn cảnh — không chèn lặp.</summary>
    public bool Excluded { get; }

    public bool Checked => _checked && !Excluded;

    /// <summary>Lá trả True/False; hàng tổng kết tổng hợp trạng thái các lá (null = chọn một phần). Gán lên hàng tổng kết là áp cho mọi lá bên dưới.</summary>
    public bool? IsChecked
    {
        get
        {
            // For a summary, excluded leaves are left out of the count. With 3 leaves, one
            // excluded, 0 ticked gives false, 2 gives true and 1 gives null. A summary with no
            // selectable leaves reads false.
            if (IsLeaf) return Checked;
            int active = 0, on = 0;
            foreach (var l in Leaves)
            {
                if (l.Excluded) continue;
                active++;
                if (l._checked) on++;
            }
            return on == 0 ? false : on == active ? true : (bool?)null;
        }
        set
        {
            // A three-state checkbox that cycles to null is treated as untick.
            var v = value ?? false;
            if (IsLeaf) _owner.SetChecked(new[] { this }, v);
            else _owner.SetChecked(Leaves, v);
        }
    }

    /// <summary>Chỉ sửa <c>_checked</c>, không báo cho hàng tổ tiên. Trả về true khi giá trị thực sự đổi.</summary>
    internal bool SetCheckedRaw(bool v)
    {
        // Summaries and excluded rows are forced unticked, so a batch can never set their flag.
        if (Excluded || IsSummary) v = false;
        if (_checked == v) return false;
        _checked = v;
        // Ancestors are left to SetChecked, which raises each of them once per batch rather than
        // once per leaf.
        OnPropertyChanged(nameof(IsChecked));
        return true;
    }
    internal void RaiseChecked() => OnPropertyChanged(nameof(IsChecked));

    /// <summary>
    /// A summary can be ticked only when at least one leaf under it is not excluded.
    /// </summary>
    public bool CanCheck => IsLeaf ? !Excluded : Leaves.Any(l => !l.Excluded);

    public string AnchorLevel
    {
        get => _anchorLevel;
        set
        {
            value ??= "";
            if (_anchorLevel == value) return;
            _anchorLevel = value;
            OnPropertyChanged(nameof(AnchorLevel));
            // Resolution depends on AnchorLevel, so the cached result must be dropped.
            RaiseLevel();
        }
    }

    public double OffsetZ
    {
        get => _offsetZ;
        set
        {
            // Non-finite values are ignored. OffsetZ is not part of the level resolution, so no
            // RaiseLevel is needed.
            if (!double.IsFinite(value) || _offsetZ == value) return;
            _offsetZ = value;
            OnPropertyChanged();
        }
    }

    public int ExistingCount
    {
        get => _existing;
        set
        {
            if (_existing == value) return;
            _existing = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(NoteText));
        }
    }

    public AnimLevelResolution Resolution
    {
        get
        {
            // Computed lazily and kept until RaiseLevel clears it, so the text and warning
            // bindings share one resolution per change.
            if (_res != null) return _res;
            // defensive: a pure function fed row/base-level; should not throw, but must not wedge binding
            try { _res = _owner.Resolve(this); }
            catch (Exception ex) { _res = new AnimLevelResolution { Active = true, Problem = ex.Message }; }
            return _res;
        }
    }

    public void RaiseLevel()
    {
        // Clearing the cache first makes the bindings re-read below recompute from current inputs.
        _res = null;
        OnPropertyChanged(nameof(LevelText));
        OnPropertyChanged(nameof(DzText));
        OnPropertyChanged(nameof(LevelWarn));
        OnPropertyChanged(nameof(NoteText));
    }

    public string LevelText
    {
        get
        {
            if (IsSummary) return "";
            var r = Resolution;
            if (!r.Active) return "Không neo tầng";
            if (!r.Ok) return "Chưa neo được";
            // For example, "Tầng 2   (…)", with the anchor level name followed by its formatted
            // elevation; a missing elevation is formatted as 0.
            return r.AnchorLevel + "   (" + AnimLevelService.FormatElevation(r.AnchorElevation ?? 0) + ")";
        }
    }

    public string DzText
    {
        get
        {
            if (IsSummary) return "";
            var r = Resolution;
            if (!r.Active) return "0";
            if (!r.Ok) return "";
            // Zero is shown with "+". A negative Dz gets "-" followed by its absolute value at two
            // decimals in the shared Vietnamese culture, then " m".
            return (r.Dz >= 0 ? "+" : "-") + Math.Abs(r.Dz).ToString("N2", AnimLevelService.Vn) + " m";
        }
    }

    public bool LevelWarn => IsLeaf && Resolution is { Active: true, Ok: false };

    public string NoteText
    {
        get
        {
            if (IsSummary)
            {
                int subtasks = Leaves.Count;
                return subtasks <= 0
                    ? ""
                    : $"{subtasks} công tác con. Tick ô đầu dòng để chọn hoặc bỏ hết.";
            }

            var notes = new List<string>();
            if (Excluded) notes.Add("Đang sửa trong hộp thoại Chèn cảnh");
            if (_existing > 0) notes.Add(_existing == 1
                ? "Đã có điểm chèn của cảnh này"
                : $"Đã có {_existing} điểm chèn của cảnh này");
            var resolution = Resolution;
            if (resolution.Active && !resolution.Ok) notes.Add("Chưa neo được tầng: " + resolution.Problem);
            // Notes are joined with ". ", so a row with no note shows an empty string.
            return string.Join(". ", notes);
        }
    }
}

/// <summary>View-model cho cửa sổ chèn cảnh vào nhiều công tác cùng lúc.</summary>
public sealed class AnimInsertBatchVM : BaseViewModel
{
    /// <summary>
    /// Nesting depth of SetChecked; CheckedChanged fires only when the outermost call finishes.
    /// </summary>
    private int _suspend;
    private int _existingTasks;
    private int _existingInserts;
    private bool _onlyChecked;
    private bool _statusWarn;

    public ICollectionView View { get; }

    /// <summary>Mẫu điểm chèn dùng chung cho mọi hàng.</summary>
    public AnimInsertRow Tpl { get; }

    public Action CheckedChanged { get; set; }
    public Action SceneChanged { get; set; }

    public List<AnimChoice> Scenes { get; } = new();
    /// <summary>
    /// Per scene id: its base level (possibly empty) and its duration in seconds, both used by
    /// SceneInfo and SceneBaseLevel.
    /// </summary>
    public Dictionary<string, (string baseLevel, double duration)> SceneInfoById { get; } = new();
    public List<AnimChoice> AnchorLevelChoices { get; } = new();

    public ObservableCollection<AnimBatchTaskRow> Rows { get; } = new();

    private string _sceneId = "";
    private string _existingCode = "0";
    private string _filter = "";
    private string _status = "";

    public AnimInsertBatchVM(Bim4dAnimInsertEntity tpl)
    {
        Tpl = new AnimInsertRow(tpl);
        Tpl.PropertyChanged += Tpl_PropertyChanged;
        View = CollectionViewSource.GetDefaultView(Rows);
        // The filter reads the current filter text and only-checked flag, so changing either needs
        // a View refresh.
        View.Filter = o => o is AnimBatchTaskRow r && Pass(r);
    }

    private void Tpl_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            // A change of anchor mode alters every row's resolution, including rows whose level
            // did not change.
            case nameof(AnimInsertRow.AnchorCode):
                foreach (var x in Rows) x.RaiseLevel();
                OnPropertyChanged(nameof(SceneInfo));
                OnPropertyChanged(nameof(SceneWarn));
                CheckedChanged?.Invoke();
                break;
            case nameof(AnimInsertRow.AnchorLevel):
                foreach (var x in Rows)
                    if (x.IsLeaf) x.AnchorLevel = Tpl.AnchorLevel;
                CheckedChanged?.Invoke();
                break;
            case nameof(AnimInsertRow.OffsetZ):
                foreach (var x in Rows)
                    if (x.IsLeaf) x.OffsetZ = Tpl.OffsetZ;
                break;
        }
    }

    public string SceneId
    {
        get => _sceneId;
        set
        {
            value ??= "";
            if (_sceneId == value) return;
            _sceneId = value;
            // The chosen scene is also written into the template entity, so the inserts carry it.
            Tpl.E.SceneId = value;
            OnPropertyChanged(nameof(SceneId));
            OnPropertyChanged(nameof(SceneInfo));
            OnPropertyChanged(nameof(SceneWarn));
            // Rows re-resolve because the scene's base level feeds Resolve.
            foreach (var x in Rows) x.RaiseLevel();
            SceneChanged?.Invoke();
            CheckedChanged?.Invoke();
        }
    }

    /// <summary>
    /// Null when no scene is chosen or the id is unknown.
    /// </summary>
    public string SceneBaseLevel => SceneInfoById.TryGetValue(_sceneId, out var i) ? i.baseLevel : null;

    public void SetExistingTotals(int tasks, int inserts)
    {
        _existingTasks = tasks;
        _existingInserts = inserts;
        OnPropertyChanged(nameof(SceneInfo));
    }

    public string SceneInfo
    {
        get
        {
            // The text has three sentences: duration, base-level advice that depends on level
            // anchoring, and how many tasks and inserts already exist.
            if (string.IsNullOrEmpty(_sceneId) || !SceneInfoById.TryGetValue(_sceneId, out var i))
                return "Chưa chọn cảnh.";
            var dur = i.duration.ToString("0.#", AnimLevelService.Vn) + " giây";
            var baseLevel = string.IsNullOrWhiteSpace(i.baseLevel)
                ? (Tpl.IsAnchorLevel
                    ? "Cảnh chưa chọn Tầng dựng cảnh (cửa sổ Soạn cảnh) nên chưa neo theo tầng được."
                    : "Cảnh chưa chọn Tầng dựng cảnh.")
                : (Tpl.IsAnchorLevel
                    ? "Tầng dựng cảnh: " + i.baseLevel + "."
                    : "Tầng dựng cảnh: " + i.baseLevel
                      + " (chọn Neo Theo tầng để cảnh tự lên đúng tầng của từng công tác).");
            var done = _existingTasks == 0
                ? "Chưa chèn vào công tác nào của tiến độ này."
                : $"Đã chèn vào {_existingTasks} công tác của tiến độ này ({_existingInserts} điểm chèn).";
            return $"Thời lượng {dur}. {baseLevel} {done}";
        }
    }

    /// <summary>
    /// Warns only when a scene is chosen, anchoring is by level, and that scene has no base level.
    /// </summary>
    public bool SceneWarn => Tpl.IsAnchorLevel
                             && string.IsNullOrWhiteSpace(SceneBaseLevel)
                             && !string.IsNullOrEmpty(_sceneId);

    public string ExistingCode
    {
        get => _existingCode;
        // Null is ignored; the codes are the ones listed in ExistingChoices.
        set { if (value != null && SetProperty(ref _existingCode, value)) CheckedChanged?.Invoke(); }
    }

    public string FilterText
    {
        get => _filter;
        set { if (SetProperty(ref _filter, value ?? "")) SafeRefresh(); }
    }

    public bool OnlyChecked
    {
        get => _onlyChecked;
        set { if (SetProperty(ref _onlyChecked, value)) SafeRefresh(); }
    }

    private void SafeRefresh()
    {
        // A refresh rejected by the view is retried once at background priority, and a second
        // failure is ignored.
        try { View.Refresh(); }
        catch (InvalidOperationException)
        {
            // defensive: WPF filter refresh raised while the view mutates — retry deferred
            Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() => { try { View.Refresh(); } catch { } }),
                DispatcherPriority.Background);
        }
    }

    private bool Pass(AnimBatchTaskRow r)
    {
        // Only a definite false is hidden, so a partly ticked summary (null) stays visible with
        // its ticked leaves.
        if (_onlyChecked && r.IsChecked == false) return false;
        var q = _filter.Trim();
        if (q.Length == 0) return true;
        // Name matching follows the current culture; WBS codes are compared ordinally, both
        // case-insensitive.
        return r.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)
               || r.Wbs.Contains(q, StringComparison.OrdinalIgnoreCase);
    }

    public string Status
    {
        get => _status;
        set => SetProperty(ref _status, value ?? "");
    }

    public bool StatusWarn
    {
        get => _statusWarn;
        set => SetProperty(ref _statusWarn, value);
    }

    public AnimLevelResolution Resolve(AnimBatchTaskRow row)
        => AnimLevelService.Resolve(Tpl.E.AnchorType, row.AnchorLevel, SceneBaseLevel, row.Task);

    public IEnumerable<AnimBatchTaskRow> CheckedLeaves => Rows.Where(r => r.IsLeaf && r.Checked);

    /// <summary>Đặt trạng thái tick cho các lá, rồi báo lại cho các hàng tổ tiên bị ảnh hưởng.</summary>
    public void SetChecked(IEnumerable<AnimBatchTaskRow> rows, bool v)
    {
        // The set removes duplicates: ten ticked leaves under one summary still raise that summary
        // once.
        var mixed = new HashSet<AnimBatchTaskRow>();
        _suspend++;
        try
        {
            foreach (var r in rows)
                if (r.IsLeaf && r.SetCheckedRaw(v))
                    foreach (var a in r.Ancestors) mixed.Add(a);
            foreach (var a in mixed) a.RaiseChecked();
        }
        finally { _suspend--; }
        // With only-checked on, rows must appear or disappear as their tick changes.
        if (_onlyChecked) SafeRefresh();
        if (_suspend == 0) CheckedChanged?.Invoke();
    }

    /// <summary>Dựng cây hàng từ danh sách công tác theo thứ tự cha trước con.</summary>
    public void Build(IEnumerable<GanttTask> tasks, string excludeTaskId)
    {
        Rows.Clear();
        var stack = new List<AnimBatchTaskRow>();
        foreach (var t in tasks)
        {
            if (t == null || string.IsNullOrEmpty(t.Id)) continue;
            var r = new AnimBatchTaskRow(this, t, t.Id == excludeTaskId);
            r.AnchorLevel = Tpl.AnchorLevel;
            r.OffsetZ = Tpl.OffsetZ;
            while (stack.Count > 0 && stack[stack.Count - 1].Task.Level >= t.Level) stack.RemoveAt(stack.Count - 1);
            r.Ancestors.AddRange(stack);
            if (r.IsLeaf)
                foreach (var a in stack) a.Leaves.Add(r);
            // Only summaries go on the stack, so only they can be ancestors.
            if (r.IsSummary) stack.Add(r);
            Rows.Add(r);
        }
    }

    /// <summary>
    /// "0" updates existing inserts, "1" adds new ones and "2" skips tasks that already have one.
    /// </summary>
    public static IReadOnlyList<AnimChoice> ExistingChoices { get; } = new[]
    {
        new AnimChoice("0", "Cập nhật điểm chèn đã có"),
        new AnimChoice("1", "Thêm điểm chèn mới"),
        new AnimChoice("2", "Bỏ qua công tác đó"),
    };

}
