using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Data;
using System.Text.Json;
using System.Text.RegularExpressions;
using GalvoFen.Services;
using GalvoFen.ViewModels;

namespace GalvoFen.Anim4D;

public sealed class AnimChoice
{
    public string Code { get; }
    public string Label { get; }
    public AnimChoice(string code, string label) { Code = code; Label = label; }
    public override string ToString() => Label;
}

/// <summary>
/// ViewModel của màn hình Thư viện BeltarixAnim. Một rig được mở để soạn: thông tin,
/// bảng bộ phận và danh sách lỗi.
/// </summary>
public sealed class AnimLibraryVM : BaseViewModel
{
    internal static readonly CultureInfo Vn = CultureInfo.GetCultureInfo("vi-VN");
    static readonly Regex NoteRx = new(
        @"\s*\((?:Lần\s*\d+\w*|(?:BeltarixAnim\s+)?Rule\s+mục[^)]*)\)",
        RegexOptions.Compiled);

    /// <summary>
    /// Thư viện hệ thống chỉ sửa thẳng và xoá được với người có quyền quản lý.
    /// </summary>
    public bool CanManageSystem { get; } = AnimLibraryService.CanManageSystem;

    public ObservableCollection<AnimLibraryItem> LibraryItems { get; } = new();
    /// <summary>Các nhóm đang có trong thư viện, cho người soạn chọn hoặc viết thêm.</summary>
    public ObservableCollection<string> CategoryChoices { get; } = new();
    public ObservableCollection<AnimPartRow> Parts { get; } = new();
    public ObservableCollection<AnimIssueRow> Issues { get; } = new();

    bool _isDirty;
    public string ImportKind { get => _importKind; set => SetProperty(ref _importKind, value); }
    string _importKind = "auto";

    public AnimLibraryVM()
    {
        // Nhóm hai tầng (nhóm / nhóm con), sắp theo thứ tự nhóm rồi theo tên.
        var view = CollectionViewSource.GetDefaultView(LibraryItems);
        view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(AnimLibraryItem.Group)));
        view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(AnimLibraryItem.SubGroup)));
        view.SortDescriptions.Add(new SortDescription(nameof(AnimLibraryItem.GroupOrder), ListSortDirection.Ascending));
        view.SortDescriptions.Add(new SortDescription(nameof(AnimLibraryItem.Group), ListSortDirection.Ascending));
        view.SortDescriptions.Add(new SortDescription(nameof(AnimLibraryItem.SubGroupOrder), ListSortDirection.Ascending));
        view.SortDescriptions.Add(new SortDescription(nameof(AnimLibraryItem.SubGroup), ListSortDirection.Ascending));
        view.SortDescriptions.Add(new SortDescription(nameof(AnimLibraryItem.Name), ListSortDirection.Ascending));
    }

    public RigDocument? Rig { get; private set; }
    public string? RigDir { get; private set; }
    public bool IsStaged { get; private set; }
    /// <summary>Id thư mục thư viện nếu đang soạn đúng mục đó (không phải bản nhập mới).</summary>
    public string? OpenedId { get; private set; }

    public bool IsDirty
    {
        get => _isDirty;
        set { if (SetProperty(ref _isDirty, value)) OnPropertyChanged(nameof(StatusText)); }
    }

    public bool HasRig => Rig is not null;

    // Ba ô chính của thư viện: tên hiển thị, mã (làm tên thư mục) và nhóm.
    string _editName = "", _editId = "", _editCategory = "";
    bool _loading;

    public string EditName
    {
        get => _editName;
        set { if (SetProperty(ref _editName, value) && !_loading) IsDirty = true; }
    }
    public string EditId
    {
        get => _editId;
        // IdError is raised on every assignment, even when the value is unchanged, so the error
        // message follows HasRig after Open and Close.
        set { if (SetProperty(ref _editId, value) && !_loading) IsDirty = true; OnPropertyChanged(nameof(IdError)); }
    }
    public string? IdError
        => HasRig && !AnimLibraryService.IsValidId(EditId)
            ? "Mã chỉ gồm chữ thường không dấu, số và _ (vd may_dao_08)." : null;
    public string EditCategory
    {
        get => _editCategory;
        set { if (SetProperty(ref _editCategory, value ?? "") && !_loading) IsDirty = true; }
    }

    // Mục thư viện hệ thống: là bản gốc của bộ cài, chỉ người được mở dữ liệu mới sửa thẳng.
    // Người thường chỉnh được, lưu lên thành bản ghi đè có dấu vết, không xoá được và có nút
    // trả lại bản gốc.
    public bool IsSystem { get; private set; }
    public bool HasUserEdits { get; private set; }
    bool _editSystem;
    /// <summary>
    /// Nếu bỏ tích thì mục sẽ không còn là hệ thống khi lưu. Chỉ đổi được khi thư viện
    /// hệ thống sửa thẳng được.
    /// </summary>
    public bool EditSystem { get => _editSystem; set { if (SetProperty(ref _editSystem, value) && !_loading) IsDirty = true; } }
    /// <summary>Lưu xuống sẽ thành bản ghi đè chứ không phải bản gốc.</summary>
    public bool SavesAsUserEdits => IsSystem && !IsStaged && !CanManageSystem;
    public bool ShowSystemInfo => HasRig && IsSystem && !IsStaged;
    public string SystemInfoText
    {
        get
        {
            if (!ShowSystemInfo) return "";
            if (CanManageSystem) return "Thư viện hệ thống: bấm Lưu sẽ sửa bản gốc.";
            return HasUserEdits
                ? "Thư viện hệ thống, bạn đã chỉnh thông số. Bấm Mặc định để về như ban đầu."
                : "Thư viện hệ thống: chỉnh được thông số, không xoá được.";
        }
    }
    public void RefreshLibrary(string? selectId = null)
    {
        var keep = selectId ?? SelectedItem?.Id;
        LibraryItems.Clear();
        foreach (var it in AnimLibraryService.ListItems()) LibraryItems.Add(it);
        // Sets the field directly and raises the events by hand, so reselecting after a refresh
        // does not run the SelectedItem setter. If the kept id is no longer listed, the selection
        // becomes null.
        _selectedItem = keep is null ? null : LibraryItems.FirstOrDefault(i => i.Id == keep);
        OnPropertyChanged(nameof(SelectedItem));
        RaiseSelectionState();
        // Ô chọn nhóm bám theo thư viện, để nhập lần đầu thì có ngay nhóm mặc định.
        var fresh = AnimLibraryService.CategoryChoices(LibraryItems);
        // Returning early leaves CategoryChoices untouched when the list is unchanged, so the
        // bound combo box keeps its selection and nothing is flagged.
        if (fresh.SequenceEqual(CategoryChoices)) return;
        var keepEdit = _editCategory;
        // Saves _loading and the dirty flag first, because clearing CategoryChoices can push a
        // changed value back through the EditCategory setter; this code must restore both
        // afterwards.
        var wasLoading = _loading;
        var dirty = _isDirty;
        // With _loading set, the EditCategory setter still stores the value but does not mark the
        // entry dirty.
        _loading = true;
        try
        {
            CategoryChoices.Clear();
            foreach (var c in fresh) CategoryChoices.Add(c);
            // ObservableCollection tụt giá trị đang chọn khi danh sách thay đổi.
            if (_editCategory != keepEdit) { _editCategory = keepEdit; OnPropertyChanged(nameof(EditCategory)); }
        }
        finally { _loading = wasLoading; }
        // Làm danh sách đổi không phải là người soạn vừa sửa: đừng để bật dấu chưa lưu.
        if (_isDirty != dirty) IsDirty = dirty;
    }
    /// <summary>
    /// A system entry can be deleted only by someone who manages system entries. Reset needs a
    /// system entry that already has user edits.
    /// </summary>
    public bool CanDeleteSelected => _selectedItem is not null && (!_selectedItem.IsSystem || CanManageSystem);
    public bool CanResetSelected => _selectedItem is { IsSystem: true, HasUserEdits: true };

    public string DeleteToolTip => _selectedItem is { IsSystem: true } && !CanManageSystem
        ? "Thư viện hệ thống không xoá được. Muốn bỏ phần đã chỉnh thì bấm Mặc định."
        : "Xoá mục đang chọn khỏi thư viện";

    void RaiseSystemState()
    {
        OnPropertyChanged(nameof(IsSystem));
        OnPropertyChanged(nameof(HasUserEdits));
        OnPropertyChanged(nameof(SavesAsUserEdits));
        OnPropertyChanged(nameof(ShowSystemInfo));
        OnPropertyChanged(nameof(SystemInfoText));
    }

    void RaiseSelectionState()
    {
        OnPropertyChanged(nameof(CanDeleteSelected));
        OnPropertyChanged(nameof(CanResetSelected));
        OnPropertyChanged(nameof(DeleteToolTip));
    }

    /// <summary>
    /// "cluster" is matched first. Any other kind counts as a plant when IsPlant is set, and
    /// otherwise as jointed equipment.
    /// </summary>
    public string KindText => Rig is null ? "" : Rig.Kind switch
    {
        "cluster" => "Cụm chi tiết thi công",
        _ when Rig.IsPlant => "Cây xanh",
        _ => "Thiết bị có khớp",
    };
    public string SourceText
    {
        get
        {
            if (Rig is null) return "";
            var f = CleanNote(Rig.Source?.File).Trim();
            return f.Length > 0 ? $"File gốc: {f}" : "";
        }
    }

    static readonly IReadOnlyList<AnimChoice> _jointChoices = new[]
    {
        new AnimChoice("fixed", "Cố định"), new AnimChoice("rot", "Xoay"),
        new AnimChoice("slide", "Trượt"), new AnimChoice("spin", "Quay liên tục"),
        new AnimChoice("wheel", "Bánh"), new AnimChoice("steerWheel", "Bánh lái"),
        new AnimChoice("track", "Xích"), new AnimChoice("cyl", "Xi lanh"),
        new AnimChoice("link", "Thanh nối"), new AnimChoice("mast", "Đốt lặp (thân cẩu tháp)"),
        new AnimChoice("jib", "Đoạn cần lặp (tay cần)"),
        new AnimChoice("height", "Chiều cao (cây xanh)"),
    };

    public static IReadOnlyList<AnimChoice> JointChoices => _jointChoices;

    static readonly IReadOnlyList<AnimChoice> _kindChoices = new[]
    {
        new AnimChoice("auto", "Tự nhận loại"),
        new AnimChoice("equipment", "Thiết bị có khớp"),
        new AnimChoice("cluster", "Cụm chi tiết thi công"),
    };

    /// <summary>Loại khi nhập mô hình: tự nhận, hoặc ép ra thiết bị / cụm chi tiết.</summary>
    public static IReadOnlyList<AnimChoice> KindChoices => _kindChoices;

    public string StatsText
    {
        get
        {
            if (Rig is null) return "";
            var tris = (Rig.Stats?.Triangles ?? 0).ToString("N0", Vn);
            return $"{Rig.Parts.Count} bộ phận · {Rig.Points.Count} điểm · {tris} tam giác";
        }
    }

    public string StatusText
    {
        get
        {
            if (Rig is null) return "Chọn 1 mục trong thư viện, hoặc bấm Nhập để nhập mô hình mới.";
            // Only "error" and "warn" are counted. Issues at any other level do not affect the
            // count in the status line.
            var err = Issues.Count(i => i.Level == "error");
            var warn = Issues.Count(i => i.Level == "warn");
            var what = IsStaged ? "Bản vừa nhập, chưa lưu vào thư viện."
                : IsDirty ? "Có thay đổi chưa lưu." : "Đã lưu trong thư viện.";
            return err + warn == 0 ? $"{what} Không có lỗi." : $"{what} {err} lỗi, {warn} cảnh báo.";
        }
    }

    /// <summary>
    /// Unknown levels rank 2, after errors and warnings. AnimIssueRow shows them as a note.
    /// </summary>
    internal static int LevelRank(string l) => l switch { "error" => 0, "warn" => 1, _ => 2 };

    AnimPartRow? _selectedPart;
    public AnimPartRow? SelectedPart
    {
        get => _selectedPart;
        set { if (SetProperty(ref _selectedPart, value)) SelectionChanged?.Invoke(value?.Id); }
    }

    public AnimLibraryItem? SelectedItem
    {
        get => _selectedItem;
        set { if (SetProperty(ref _selectedItem, value)) RaiseSelectionState(); }
    }
    AnimLibraryItem? _selectedItem;

    public event Action? RigChanged;      // tên / loại / poster / lỗi thay đổi, cần refresh trên lưới
    public event Action? PoseChanged;     // chỉ giá trị thay đổi, xem trước nhanh
    public event Action<string?>? SelectionChanged;

    internal static string CleanNote(string? s)
        => string.IsNullOrEmpty(s) ? "" : NoteRx.Replace(s, "");

    public void Open(RigDocument rig, string dir, bool staged, string? libraryId)
    {
        // Everything between here and finally runs with _loading set, so filling the edit fields
        // does not mark the entry dirty.
        _loading = true;
        try
        {
            Rig = rig; RigDir = dir; IsStaged = staged; OpenedId = libraryId;
            EditName = string.IsNullOrWhiteSpace(rig.Name) ? rig.Id : rig.Name;
            var wantId = libraryId ?? rig.Id;
            // Tên thư mục phải là mã hợp lệ, không dùng được thì tự tạo từ tiếng Việt có dấu.
            EditId = AnimLibraryService.IsValidId(wantId) ? wantId! : AnimLibraryService.ToId(wantId);
            if (string.IsNullOrEmpty(EditId)) EditId = "mo_hinh";
            EditCategory = AnimLibraryService.CategoryOf(rig);
            // Bản vừa nhập không bao giờ là mục hệ thống.
            IsSystem = !staged && rig.IsSystem == true;
            HasUserEdits = IsSystem && libraryId != null && AnimLibraryService.HasUserEdits(libraryId);
            EditSystem = IsSystem;
            Parts.Clear();
            foreach (var p in rig.Parts) Parts.Add(new AnimPartRow(this, p, rig));
            _selectedPart = null; OnPropertyChanged(nameof(SelectedPart));
            RebuildIssues();
            // A freshly imported entry starts dirty because it has not been saved to the library
            // yet.
            IsDirty = staged;
        }
        finally { _loading = false; }
        // These notifications are raised after _loading is cleared, once all the state is
        // consistent.
        OnPropertyChanged(nameof(HasRig)); OnPropertyChanged(nameof(KindText));
        OnPropertyChanged(nameof(SourceText)); OnPropertyChanged(nameof(StatsText));
        OnPropertyChanged(nameof(IdError));
        OnPropertyChanged(nameof(StatusText));
        RaiseSystemState();
    }

    public void Close()
    {
        _loading = true;
        try
        {
            Rig = null; RigDir = null; IsStaged = false; OpenedId = null;
            EditName = ""; EditId = ""; EditCategory = "";
            // Cleared together so that SavesAsUserEdits and SystemInfoText cannot show
            // system-entry text once nothing is open.
            IsSystem = HasUserEdits = false; EditSystem = false;
            Parts.Clear(); Issues.Clear(); _selectedPart = null;
            IsDirty = false;
        }
        finally { _loading = false; }
        RaiseSystemState();
        OnPropertyChanged(nameof(SelectedPart)); OnPropertyChanged(nameof(HasRig));
        OnPropertyChanged(nameof(KindText)); OnPropertyChanged(nameof(SourceText));
        OnPropertyChanged(nameof(StatsText)); OnPropertyChanged(nameof(IdError));
        OnPropertyChanged(nameof(StatusText));
    }

    // ---- phát pose ra viewport ----

    /// <summary>Giá trị (đơn vị rig: m hoặc °) cho mọi bộ phận có tick "Di chuyển được".</summary>
    public Dictionary<string, double> PoseValues()
    {
        var d = new Dictionary<string, double>();
        foreach (var p in Parts)
            if (p.CanMove && Math.Abs(p.Value) > 1e-12) d[p.Id] = p.RigValue;
        return d;
    }

    public void ResetPose()
    {
        _loading = true;
        // ResetValue would otherwise fire a preview for every row. With _loading set,
        // OnPartValueChanged stays silent and PoseChanged is raised once at the end.
        try { foreach (var p in Parts) p.ResetValue(); }
        finally { _loading = false; }
        PoseChanged?.Invoke();
    }

    // ---- chỉnh tham số bộ phận ----

    internal void OnPartParamChanged(AnimPartRow row)
    {
        // Opening the entry rebuilds the rows and fills in their parameters; none of that should
        // mark the entry as edited.
        if (_loading) return;   // trong lúc mở thì không tính là người dùng sửa
        IsDirty = true;
        // Each row's ShowJoint choices depend on the joints of the other parts, so every row is
        // refreshed, not just the one that changed.
        foreach (var p in Parts) p.RefreshShowChoices();   // đổi Khớp của một bộ phận thì lựa chọn của các bộ phận khác phải theo
        RebuildIssues();
        RigChanged?.Invoke();
    }

    internal void OnPartValueChanged() { if (!_loading) PoseChanged?.Invoke(); }

    // ---- nhận diện lại lỗi sau khi sửa tham số ----

    public void RebuildIssues()
    {
        Issues.Clear();
        if (Rig is null) return;

        // Ba mã có ô sửa được trong bảng: xoá đi rồi ghi lại bên dưới cho một nguồn duy nhất.
        var editable = new HashSet<string> { "MISSING_AXIS", "GLB_NO_AXIS", "AXIS_EDIT_MISSING" };
        var cand = new List<RigIssue>();
        foreach (var i in Rig.Issues)
        {
            // Hai mã này được dò lại từ bảng ở dưới, bỏ bản cũ để không báo trùng.
            if (i.Code is "MINMAX_EDIT_SWAP" or "DRIVEN_NO_CONSTRAINT") continue;
            // Bộ phận không có khớp, hoặc đã có trục, thì mấy mã trục này hết nghĩa;
            // AXIS_EDIT_MISSING luôn được dò lại bên dưới.
            if (editable.Contains(i.Code) &&
                (i.Code == "AXIS_EDIT_MISSING" ||
                 (Parts.FirstOrDefault(p => p.Id == i.Part) is { } pp &&
                  (!pp.HasJointAxis ||
                   (pp.HasAxis && pp.AxisMode != "file" && i.Code == "GLB_NO_AXIS") ||
                   (pp.HasAxis && i.Code == "MISSING_AXIS")))))
                continue;
            cand.Add(i);
        }

        // Bộ phận có khớp mà còn thiếu trục thì gọi tên. Bộ phận không có khớp không bắt
        // chọn trục.
        foreach (var p in Parts)
        {
            // Xi lanh hoặc thanh nối chưa được ghép cơ cấu lúc nhập thì đứng yên theo cha.
            bool driven = p.IsDriven && !InConstraint(p.Id);

            if (p.HasJointAxis && !p.HasAxis && !driven &&
                !cand.Any(i => i.Part == p.Id && i.Code == "MISSING_AXIS"))
                cand.Add(new RigIssue
                {
                    Level = "error", Code = "AXIS_EDIT_MISSING", Part = p.Id,
                    Msg = $"Bộ phận \"{p.Id}\" có khớp {p.JointLabel} nhưng chưa có trục. Chọn trục X/Y/Z trong bảng."
                });

            // The driven-part warning is suppressed when import already reported a more specific
            // problem for that part.
            if (driven && !cand.Any(i => i.Part == p.Id &&
                    i.Code is "MISSING_AXIS" or "LINK_OPEN" or "CYL_HALF" or "CYL_NAME"))
                cand.Add(new RigIssue
                {
                    Level = "warn", Code = "DRIVEN_NO_CONSTRAINT", Part = p.Id,
                    Msg = $"\"{p.Id}\" là {p.JointLabel.ToLowerInvariant()} nhưng chưa được ghép cơ cấu khi nhập, sẽ đứng yên theo cha. "
                        + "Cần cây trục tại chốt của cả ống và ty (hoặc 2 thanh nối) trong Revit, đặt tên xl_<tên>_ong, xl_<tên>_ty, tn_<tên>, rồi nhập lại."
                });

            // Hiện theo mà đặt trên bộ phận không phải khớp Đoạn cần lặp / Đốt lặp thì điều
            // kiện không bao giờ có tác dụng, nên đừng im lặng.
            if (!string.IsNullOrEmpty(p.ShowJoint) &&
                !Parts.Any(q => q.Id == p.ShowJoint && q.Joint is "jib" or "mast"))
                cand.Add(new RigIssue
                {
                    Level = "warn", Code = "SHOW_JOINT_MISSING", Part = p.Id,
                    Msg = $"\"{p.Id}\" hiện theo \"{p.ShowJoint}\" nhưng bộ phận đó không phải khớp Đoạn cần lặp hay Đốt lặp: điều kiện không có tác dụng."
                });

            // Only parts that need an axis are checked. Equal Min and Max do not trigger the
            // warning; only Min greater than Max does.
            if (p.NeedsAxis && p.Min is { } mn && p.Max is { } mx && mn > mx)
                cand.Add(new RigIssue
                {
                    Level = "warn", Code = "MINMAX_EDIT_SWAP", Part = p.Id,
                    Msg = $"Min lớn hơn Max ở \"{p.Id}\", khi lưu sẽ đổi chỗ cho nhau."
                });
        }

        // OrderBy is a stable sort, so errors come first, then warnings, then anything else.
        // Within each level the issues keep the order they were gathered in.
        foreach (var i in cand.OrderBy(i => LevelRank(i.Level)))
            Issues.Add(new AnimIssueRow(i));
        OnPropertyChanged(nameof(StatusText));
    }

    public bool InConstraint(string id)
    {
        // A missing Extra, no "constraints" key, or a value that is not an array all mean no part
        // is constrained.
        if (Rig?.Extra is null || !Rig.Extra.TryGetValue("constraints", out var arr) || arr.ValueKind != JsonValueKind.Array)
            return false;
        foreach (var c in arr.EnumerateArray())
        {
            if (c.ValueKind != JsonValueKind.Object) continue;
            // A part counts as constrained when any of these four string fields equals its id.
            // Entries that are not objects, and fields that are not strings, are ignored.
            foreach (var k in new[] { "part", "target", "a", "b" })
                if (c.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String && v.GetString() == id)
                    return true;
        }
        return false;
    }

    // ---- ghi ngược vào RigDocument để lưu ----

    public RigDocument? BuildRig()
    {
        if (Rig is null) return null;
        foreach (var p in Parts) p.WriteBack();
        // A blank name falls back to the id, and any other name is trimmed before saving.
        Rig.Name = string.IsNullOrWhiteSpace(EditName) ? EditId : EditName.Trim();
        Rig.Id = EditId;
        Rig.Issues = Issues.Select(i => i.Issue).ToList();
        // A category that normalizes to null is replaced by the default category for the rig's
        // kind.
        Rig.Category = AnimLibraryService.NormalizeCategory(EditCategory) ?? AnimLibraryService.DefaultCategory(Rig.Kind);
        // Chỉ người quản lý thư viện hệ thống mới đổi được dấu hệ thống; bỏ tích thì không ghi dấu.
        if (CanManageSystem) Rig.IsSystem = EditSystem ? true : null;
        return Rig;
    }

    public void MarkSaved(string dir, string id, bool? isSystem = null, bool? hasUserEdits = null)
    {
        RigDir = dir; IsStaged = false; OpenedId = id;
        // A null argument leaves the current value in place, so the caller only passes the flags
        // that the save actually changed.
        if (isSystem is { } s) IsSystem = s;
        if (hasUserEdits is { } h) HasUserEdits = h;
        IsDirty = false;
        OnPropertyChanged(nameof(StatusText));
        RaiseSystemState();
    }
}

public sealed class AnimIssueRow
{
    public RigIssue Issue { get; }
    public AnimIssueRow(RigIssue i) { Issue = i; }
    public string Level => Issue.Level;
    public string Part => Issue.Part;
    /// <summary>
    /// Strips the notes matched by NoteRx from the message before it is displayed. The stored
    /// RigIssue text is not changed.
    /// </summary>
    public string Message => AnimLibraryVM.CleanNote(Issue.Msg);
    public string LevelText => Issue.Level switch { "error" => "Lỗi", "warn" => "Cảnh báo", _ => "Ghi chú" };
    public string LevelColor => Issue.Level switch { "error" => "#E53935", "warn" => "#FB8C00", _ => "#1E88E5" };
}
