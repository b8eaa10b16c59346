namespace GalvoFen.Models;

// =============================================================================
// DOMAIN TYPES
// =============================================================================
public class ClashSelectionSpec
{
    public ClashSelectionMode Mode { get; set; } = ClashSelectionMode.Manual;
    public List<int> GlobalIds { get; set; } = new();
    public List<string> IfcGuids { get; set; } = new();
    public List<string> MissingIfcGuids { get; set; } = new();
    public string? ModelId { get; set; }
    public string? LevelName { get; set; }
    public string? Category { get; set; }
    public string? SetId { get; set; }
    public string? SetName { get; set; }

    public ClashSelectionSpec Clone() => new ClashSelectionSpec
    {
        Mode = this.Mode,
        GlobalIds = new List<int>(this.GlobalIds),
        IfcGuids = new List<string>(this.IfcGuids ?? new List<string>()),
        MissingIfcGuids = new List<string>(this.MissingIfcGuids ?? new List<string>()),
        ModelId = this.ModelId,
        LevelName = this.LevelName,
        Category = this.Category,
        SetId = this.SetId,
        SetName = this.SetName
    };

    /// <summary>
    /// Manual and any unlisted mode fall through to a plain element count; Model, Level, Category
    /// and Set show an empty value when their field is null.
    /// </summary>
    public string Describe() => Mode switch
    {
        ClashSelectionMode.Model => $"Model: {ModelId}",
        ClashSelectionMode.Level => $"Level: {LevelName}",
        ClashSelectionMode.Category => $"Category: {Category}",
        ClashSelectionMode.CurrentSelection => $"{GlobalIds.Count} elements (lựa chọn 3D)",
        ClashSelectionMode.Set => $"Set: {SetName}",
        _ => $"{GlobalIds.Count} elements"
    };
}

public class ClashTestDefinition
{
    /// <summary>
    /// Only the first 8 hex characters of a GUID, so this Id is far shorter than the 32-character
    /// Ids used elsewhere.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    public string Name { get; set; } = "New clash test";
    public ClashSelectionSpec SelectionA { get; set; } = new();
    public ClashSelectionSpec SelectionB { get; set; } = new();
    public ClashType Type { get; set; } = ClashType.Hard;
    /// <summary>
    /// Defaults to 0.010 in the unit used by the clash engine.
    /// </summary>
    public double Tolerance { get; set; } = 0.010;
    /// <summary>
    /// Local time here, while the BOQ types use UTC.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime? LastRunAt { get; set; }
    public List<ClashResultGroup> ResultGroups { get; set; } = new();

    /// <summary>
    /// Tổng nhanh số hàng va chạm của test này. Ưu tiên đếm thẳng ResultGroups;
    /// chỉ rơi vào dữ liệu đếm cache khi danh sách nhóm đang rỗng.
    /// </summary>
    public int TotalClashCount
    {
        get
        {
            // Once any group is loaded, the cache is ignored, even if the loaded groups hold zero
            // items.
            if (ResultGroups.Count > 0)
                return ResultGroups.Sum(g => g.Items.Count);
            if (_cachedStatusCounts != null)
                return _cachedStatusCounts.Sum();
            return 0;
        }
    }

    /// <summary>
    /// Counts groups whose own status is New, unlike CountNew, which counts items.
    /// </summary>
    public int NewCount => ResultGroups.Count(g => g.Status == ClashStatus.New);

    /// <summary>
    /// true khi test đã từng chạy (<see cref="LastRunAt"/> có giá trị).
    /// </summary>
    public bool HasRun => LastRunAt != null;

    // --- Đếm theo trạng thái (ưu tiên ResultGroups nếu có, fallback cached counts) ---
    // Cache đếm theo trạng thái, dùng khi chưa load ResultGroups; gọi
    // SetCachedStatusCounts(null) để xóa cache.
    private int[]? _cachedStatusCounts;

    /// <summary>
    /// Array index is the ClashStatus int value, e.g. {3,1,0,0,0} means 3 New and 1 Active when New
    /// is 0 and Active is 1. The array is kept by reference, not copied.
    /// </summary>
    public void SetCachedStatusCounts(int[]? countsByStatus) => _cachedStatusCounts = countsByStatus;

    public int CountByStatus(ClashStatus status)
    {
        if (ResultGroups.Count > 0)
            return ResultGroups.Sum(g => g.Items.Count(i => i.Status == status));
        // A status beyond the array length counts as 0 instead of throwing.
        if (_cachedStatusCounts != null && (int)status < _cachedStatusCounts.Length)
            return _cachedStatusCounts[(int)status];
        return 0;
    }
    public int CountNew => CountByStatus(ClashStatus.New);
    public int CountActive => CountByStatus(ClashStatus.Active);
    public int CountReviewed => CountByStatus(ClashStatus.Reviewed);
    public int CountApproved => CountByStatus(ClashStatus.Approved);
    public int CountResolved => CountByStatus(ClashStatus.Resolved);

    public ClashTestDefinition Clone()
    {
        // ResultGroups and the cached counts are not copied, so a clone starts with no results and
        // counts 0 until it is run or loaded. The Id is kept, so the clone names the same test.
        return new ClashTestDefinition
        {
            Id = Id,
            Name = Name,
            SelectionA = SelectionA.Clone(),
            SelectionB = SelectionB.Clone(),
            Type = Type,
            Tolerance = Tolerance,
            CreatedAt = CreatedAt,
            LastRunAt = LastRunAt
        };
    }
}

public class ClashResultGroup : System.ComponentModel.INotifyPropertyChanged
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string TestId { get; set; } = "";
    public string ModelPairLabel { get; set; } = "";
    public List<ClashItem> Items { get; set; } = new();

    private ClashStatus _status;
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public ClashStatus Status
    {
        get => _status;
        set
        {
            // Raises only on a real change, unlike BoqInstance.Name.
            if (_status == value)
                return;

            _status = value;
            PropertyChanged?.Invoke(
                this,
                new System.ComponentModel.PropertyChangedEventArgs(nameof(Status)));
        }
    }
    public string? AssignedTo { get; set; }
    public string? ApprovedBy { get; set; }
    public DateTime? ApprovedAt { get; set; }
    public string? Description { get; set; }
}

public class ClashItem : System.ComponentModel.INotifyPropertyChanged
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string GroupId { get; set; } = "";

    public int GlobalIdA { get; set; }
    public int GlobalIdB { get; set; }
    public string? IfcGuidA { get; set; }
    public string? IfcGuidB { get; set; }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// GlobalId hiển thị trên UI: ưu tiên IFC GUID khi có; rơi về GlobalId dạng số
    /// khi clash không có IFC GUID.
    /// </summary>
    public string IdTextA => !string.IsNullOrEmpty(IfcGuidA) ? IfcGuidA : GlobalIdA.ToString();
    public string IdTextB => !string.IsNullOrEmpty(IfcGuidB) ? IfcGuidB : GlobalIdB.ToString();

    private string? _revitIdA;
    private string? _revitIdB;
    /// <summary>Tên đối tượng va chạm, hiển thị cột "Tên đối tượng".</summary>
    private string? _nameA;
    private string? _nameB;
    /// <summary>
    /// ElementId của Revit (vd "447542"), xem <see cref="RevitIdFrom"/>.
    /// </summary>
    public string? RevitIdA
    {
        get => _revitIdA;
        // RevitTextA is derived, so it is raised too; otherwise bound labels would keep old text.
        set { if (_revitIdA != value) { _revitIdA = value; Raise(nameof(RevitIdA)); Raise(nameof(RevitTextA)); } }
    }
    public string? RevitIdB
    {
        get => _revitIdB;
        set { if (_revitIdB != value) { _revitIdB = value; Raise(nameof(RevitIdB)); Raise(nameof(RevitTextB)); } }
    }
    public string? NameA
    {
        get => _nameA;
        // TipA depends on NameA and is raised with it. IfcGuidA has no notification, so TipA and
        // IdTextA do not refresh when it changes.
        set { if (_nameA != value) { _nameA = value; Raise(nameof(NameA)); Raise(nameof(TipA)); } }
    }
    public string? NameB
    {
        get => _nameB;
        set { if (_nameB != value) { _nameB = value; Raise(nameof(NameB)); Raise(nameof(TipB)); } }
    }
    public string RevitTextA => !string.IsNullOrEmpty(RevitIdA) ? RevitIdA : "-";
    public string RevitTextB => !string.IsNullOrEmpty(RevitIdB) ? RevitIdB : "-";

    /// <summary>ToolTip cột "Tên đối tượng": tên + luôn kèm GlobalId (để phân biệt đối tượng trùng tên cùng loại).</summary>
    public string TipA => (string.IsNullOrEmpty(NameA) ? "" : NameA + "\n") + "GlobalId: " + IdTextA;
    public string TipB => (string.IsNullOrEmpty(NameB) ? "" : NameB + "\n") + "GlobalId: " + IdTextB;

    /// <summary>
    /// Nhãn cột "ID" trong bảng theo dõi: "ID Revit" + ElementId khi biết RevitId;
    /// nếu không có RevitId thì fallback về IdTextA/IdTextB.
    /// </summary>
    public string RevitLabelA => !string.IsNullOrEmpty(RevitIdA) ? "ID Revit " + RevitIdA : IdTextA;
    public string RevitLabelB => !string.IsNullOrEmpty(RevitIdB) ? "ID Revit " + RevitIdB : IdTextB;

    /// <summary>
    /// Empty ids are dropped, so one known id gives "447542" with no separator, and none gives "".
    /// </summary>
    public string RevitPair => string.Join(";",
        new[] { RevitIdA, RevitIdB }.Where(x => !string.IsNullOrEmpty(x)));

    /// <summary>
    /// Trích ElementId của Revit: ưu tiên <paramref name="tag"/> nếu là chuỗi số,
    /// nếu không thì lấy phần số sau dấu ":" cuối cùng của <paramref name="name"/>.
    /// </summary>
    public static string? RevitIdFrom(string? tag, string? name)
    {
        // Ưu tiên Tag trước, fallback về phần đuôi ":<số>" của Name.
        string t = (tag ?? "").Trim();
        // The tag wins only if it is all digits, e.g. tag "447542" returns it whatever the name
        // says.
        if (IsNum(t)) return t;
        string n = (name ?? "").Trim();
        int c = n.LastIndexOf(':');
        // Uses text after the last colon, e.g. "Wall: Basic 200: 447542" gives "447542"; a
        // trailing colon or non-digit tail gives null.
        if (c >= 0 && c < n.Length - 1 && IsNum(n.Substring(c + 1).Trim()))
            return n.Substring(c + 1).Trim();
        return null;
    }

    internal static bool IsNum(string s) =>
        s.Length > 0 && s.Length <= 12 && s.All(ch => ch >= '0' && ch <= '9');

    public double PointX { get; set; }
    public double PointY { get; set; }
    public double PointZ { get; set; }
    public double Distance { get; set; }

    public string? LevelA { get; set; }
    public string? LevelB { get; set; }

    private ClashStatus _status;
    private string? _assignedTo;
    private string? _notes;
    private byte[]? _screenshot;
    private string? _viewpointJson;

    public ClashStatus Status
    {
        get => _status;
        set { if (_status != value) { _status = value; Raise(nameof(Status)); } }
    }

    public string? AssignedTo
    {
        get => _assignedTo;
        set { if (_assignedTo != value) { _assignedTo = value; Raise(nameof(AssignedTo)); } }
    }

    public string? Notes
    {
        get => _notes;
        set { if (_notes != value) { _notes = value; Raise(nameof(Notes)); } }
    }

    /// <summary>
    /// Ảnh chụp màn hình lúc clash (PNG bytes).
    /// Lưu nội bộ DB, KHÔNG cần file ngoài.
    /// </summary>
    public byte[]? Screenshot
    {
        get => _screenshot;
        set
        {
            // Luôn gán + luôn Raise, kể cả khi cùng tham chiếu hoặc cùng null.
            _screenshot = value;
            Raise(nameof(Screenshot));
            Raise(nameof(HasScreenshot));
        }
    }

    /// <summary>
    /// An empty array counts as no screenshot, the same as null.
    /// </summary>
    public bool HasScreenshot => Screenshot != null && Screenshot.Length > 0;

    /// <summary>
    /// View 3D đã chụp (JSON viewpoint) — dùng để khôi phục đúng vị trí camera & cô lập
    /// cấu kiện khi nhấn đúp dòng clash. Nội bộ DB, KHÔNG cần file ngoài.
    /// </summary>
    public string? ViewpointJson
    {
        get => _viewpointJson;
        set { if (_viewpointJson != value) { _viewpointJson = value; Raise(nameof(ViewpointJson)); Raise(nameof(HasViewpoint)); } }
    }
    /// <summary>
    /// Whitespace-only JSON counts as no viewpoint.
    /// </summary>
    public bool HasViewpoint => !string.IsNullOrWhiteSpace(ViewpointJson);

    private void Raise(string name) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
}
