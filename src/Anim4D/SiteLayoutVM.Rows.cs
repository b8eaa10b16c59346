using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows.Media;
using GalvoFen.Phasing;
using GalvoFen.ViewModels;

namespace GalvoFen.Anim4D;

/// <summary>A cut the plan can be shown with, for the stage card's combo.</summary>
public sealed record SiteCutChoice(string Code, string Label);

/// <summary>One stage of the plan, as a row of the stage list.</summary>
public sealed class SitePlanStageRow : BaseViewModel
{
    readonly SiteLayoutVM _owner;

    public SitePlanStageRow(SiteLayoutVM owner, SitePlanStage s) { _owner = owner; S = s; }

    public SitePlanStage S { get; }

    public string Id => S.Id;

    // One place for "this stage changed", so every bound control re-reads.
    public void RaiseAll() => OnPropertyChanged(string.Empty);

    // Each edit goes through the owner's stage list, keyed by stage and property.
    private void Set(string prop, Action change)
    {
        // While the owner is loading, the row drops writes from the bound controls instead of
        // recording them as undo steps.
        if (_owner.Loading) return;
        // The key is made from stage id and property, for example "stage:A1:Name". Only the
        // setters pass a bool guard, and Normalize runs inside the same step, so its effects are
        // undone along with the edit.
        _owner.EditStageList("stage:" + S.Id + ":" + prop, () =>
        { change(); S.Normalize(); });
        RaiseAll();
    }

    public bool On
    {
        get => S.On;
        set { if (value == S.On) return; Set(nameof(On), () => S.On = value); }
    }

    public string Name
    {
        get => S.Name;
        // An empty or blank name is refused, so a stage always keeps a name. Title and Code may be
        // cleared.
        set { value = (value ?? "").Trim(); if (value.Length == 0 || value == S.Name) return;
              Set(nameof(Name), () => S.Name = value); }
    }

    public string Title
    {
        get => S.Title ?? "";
        set { value = (value ?? "").Trim(); if (value == (S.Title ?? "")) return;
              Set(nameof(Title), () => S.Title = value); }
    }

    public string Code
    {
        get => S.Code ?? "";
        set { value = (value ?? "").Trim(); if (value == (S.Code ?? "")) return;
              Set(nameof(Code), () => S.Code = value); }
    }

    /// <summary>0 = Now, 1 = a date, 2 = All, 3 = a construction phase.</summary>
    public int DayIndex
    {
        get => S.Day switch { "date" => 1, "all" => 2, "phase" => 3, _ => 0 };
        set
        {
            // Any index outside 1 to 3 maps to "now", which mirrors the getter's fallback to 0.
            string v = value switch { 3 => "phase", 2 => "all", 1 => "date", _ => "now" };
            if (v == S.Day) return;
            Set(nameof(DayIndex), () =>
            {
                S.Day = v;
                // Switching to a date stage with no date yet starts it at today, so the date
                // picker never shows an empty value for a date stage.
                if (v == "date" && S.DateValue is null) S.DateValue = DateTime.Today;
                // A phase the stage does not name is no stage at all: take the first
                // that exists, so the picker can never draw an empty choice.
                if (v == "phase" && string.IsNullOrEmpty(S.PhaseId))
                    S.PhaseId = PhaseChoices.FirstOrDefault()?.Id;
            });
        }
    }

    public bool IsDate  => S.Day == "date";
    public bool IsPhase => S.Day == "phase";

    /// <summary>The phase a phase-stage shows (<see cref="SitePlanStage.PhaseId"/>).</summary>
    public string PhaseId
    {
        get => S.PhaseId;
        set { if (value == S.PhaseId) return;
              Set(nameof(PhaseId), () => { S.PhaseId = value;
                  // Picking a real phase also turns the stage into a phase stage. Clearing the
                  // phase leaves the day mode as it was.
                  if (!string.IsNullOrEmpty(value)) S.Day = "phase"; }); }
    }

    // The project's construction phases the stage may name, read again at most every
    // five seconds: the table may be edited in another view, and the combo must not
    // walk the documents on every read.
    static List<PhaseView3D.Item>? _phaseCache;
    static DateTime _phaseAt;

    public List<PhaseView3D.Item> PhaseChoices
    {
        get
        {
            // The cache is static, so all rows share one read of the phases. Every stage card sees
            // the same list in any five-second window.
            if (_phaseCache is null || (DateTime.UtcNow - _phaseAt).TotalSeconds > 5)
            {
                try { _phaseCache = PhaseView3D.Instance.PhaseItems()
                          .Where(i => i.Id.Length > 0).ToList(); }
                catch { _phaseCache = new(); }     // no view of the phases: empty, not stale
                _phaseAt = DateTime.UtcNow;
            }
            return _phaseCache;
        }
    }

    public DateTime? Date
    {
        get => S.DateValue;
        set
        {
            var v = value?.Date;
            if (v == S.DateValue) return;
            // Setting a date by hand drops the task link, so the "Theo công tác" text no longer
            // names a task the date was not taken from. A null date clears the value but leaves
            // the day mode unchanged.
            Set(nameof(Date), () => { S.DateValue = value?.Date; S.TaskRef = null; S.TaskName = null;
                                      if (value is not null) S.Day = "date"; });
        }
    }

    /// <summary>The construction task the date was copied from, "" if none.</summary>
    public string TaskText => S.TaskName is null ? "" : "Theo công tác: " + S.TaskName;

    /// <summary>The cut as ONE combo value: "level:" and the level, "z", or "" = no cut.</summary>
    public string CutCode
    {
        // A level cut that has no level reads as "" here, the same as no cut, even though IsLevel
        // and IsCut stay true.
        get => S.Cut == "level" && S.CutLevel != null ? "level:" + S.CutLevel
             : S.Cut == "z" ? "z" : "";
        set
        {
            if (value == null || value == CutCode) return;
            Set(nameof(CutCode), () =>
            {
                // "level:" is 6 characters, so "level:L02" stores "L02" as the level. Any other
                // value besides "z" turns the cut off.
                if (value.StartsWith("level:", StringComparison.Ordinal))
                { S.Cut = "level"; S.CutLevel = value[6..]; return; }
                // Switching to a Z cut keeps an earlier height. Only a stage that has none gets
                // 1.2.
                if (value == "z") { S.Cut = "z"; S.CutZ ??= 1.2; return; }
                S.Cut = "";
            });
        }
    }

    public bool IsLevel => S.Cut == "level";
    public bool IsZ => S.Cut == "z";
    public bool IsCut => S.Cut != "";

    public double CutOffset
    {
        // Non-finite values are ignored.
        get => S.CutOffset;
        // Differences below 1e-9 count as no change, so rounding noise from the control adds no
        // undo step.
        set { if (!double.IsFinite(value) || Math.Abs(value - S.CutOffset) < 1e-9) return; Set(nameof(CutOffset), () => S.CutOffset = value); }
    }

    public double CutZ
    {
        get => S.CutZ ?? 0;
        set { if (double.IsFinite(value) && !(Math.Abs(value - (S.CutZ ?? double.NaN)) < 1e-9))
                  Set(nameof(CutZ), () => S.CutZ = value); }
    }
}

/// <summary>One row of the plan's quantity summary.</summary>
public sealed class SitePlanStatRow
{
    public string Name { get; set; } = "";
    public string Category { get; set; } = "";
    public string PostWord { get; set; } = "trụ";
    public int No { get; set; }
    public int Count { get; set; }
    public double Length { get; set; }
    public int Runs { get; set; }
    public int Hidden { get; set; }
    public bool IsRoute { get; set; }
    public int Gates { get; set; }
    public int Gaps { get; set; }
    public string CategoryText => Category.Replace("/", " › ");
    /// <summary>
    /// A route counts posts using PostWord. Other rows with a length count panels, and rows with
    /// neither show a bare number.
    /// </summary>
    public string CountText => Count.ToString("N0", SiteLayoutVM.Vn) + (IsRoute ? " " + PostWord : Length > 0 ? " tấm" : "");
    public string LengthText => Length > 0 ? Length.ToString("N1", SiteLayoutVM.Vn) : "";
    public string NoteText
    {
        get
        {
            var p = new List<string>();
            // Runs are called routes when the row has a length, and batches when it does not.
            if (Runs > 0) p.Add(Runs + (Length > 0 ? " tuyến" : " đợt"));
            if (Gates > 0) p.Add(Gates + " cổng");
            if (Gaps > 0) p.Add(Gaps + " khoảng hở");
            if (Hidden > 0) p.Add(Hidden + " đang ẩn");
            return string.Join(", ", p);
        }
    }
}

/// <summary>One planted asset: library item, world position, spin and pose.</summary>
public sealed class SitePlantSpot
{
    public string Lib { get; set; } = "";
    public double[]? Pos { get; set; }
    public double Yaw { get; set; }
    public Dictionary<string, double>? Pose { get; set; }
}

/// <summary>
/// What the page sends back when the planting is placed: the assets each with its
/// world position and spin.
/// </summary>
public sealed class SitePlantCommit
{
    public bool Ok { get; set; }
    // Why nothing is planted.
    public string? Reason { get; set; }
    public string? Kind { get; set; }
    public JsonElement? Src { get; set; }
    public List<SitePlantSpot> Items { get; set; } = new();
}

/// <summary>One row of the asset picker list.</summary>
public sealed class SiteLibRow
{
    public SiteLibRow(AnimLibraryItem item) { Item = item; }

    public AnimLibraryItem Item { get; }
    public string Id => Item.Id;
    public string Name => Item.Name;
    public string Summary => Item.HasErrors
        ? $"{Item.KindText} · còn {Item.Errors} lỗi"
        : Item.Summary;
    public ImageSource? Thumb => Item.Thumb;
    public bool HasErrors => Item.HasErrors;
    public string ToolTipText => Item.HasErrors
        ? $"{Name}: còn {Item.Errors} lỗi, mở nút Anim để sửa trước khi đặt."
        : Name + ". Bấm đúp hoặc bấm Đặt (P) rồi bấm vào vùng 3D để đặt."
          + (Item.IsSystem ? "\nThư viện hệ thống" + (Item.HasUserEdits ? " (bạn đã chỉnh thông số)." : ".") : "");

    // The library's list order.
    public string Group       => Item.Group;
    public string SubGroup    => Item.SubGroup;
    public int    GroupOrder  => Item.GroupOrder;
    public int    SubGroupOrder => Item.SubGroupOrder;

    /// <summary>
    /// Clusters sort after single assets within a group.
    /// </summary>
    public int    KindOrder   => Item.Rig.Kind == "cluster" ? 1 : 0;
    public bool   HasBadge    => Item.HasBadge;
    public bool   HasUserEdits => Item.HasUserEdits;
    public string BadgeToolTip => Item.BadgeToolTip;

    public bool Match(string filter)
    {
        // A blank filter matches every row. Otherwise the filter is trimmed, and the id is
        // compared ordinally while the text fields follow the current culture.
        if (string.IsNullOrWhiteSpace(filter)) return true;
        var q = filter.Trim();
        return Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)
            || Id.Contains(q, StringComparison.OrdinalIgnoreCase)
            || Item.KindText.Contains(q, StringComparison.CurrentCultureIgnoreCase)
            || Item.Category.Contains(q, StringComparison.CurrentCultureIgnoreCase);
    }
}

public sealed partial class SiteLayoutVM : BaseViewModel
{
    public sealed record MoveReq(string Id, double[] Pos, double Yaw, int? Stage, int PosStage, int YawStage);

    private sealed class SheetSettings
    {
        public string Title = "TỔNG MẶT BẰNG THI CÔNG";
    }

    private sealed class PlantSettings
    {
        public double Spacing = 6, Max, Jitter;
        public int Pattern, Mix;
        public double HeightVar = 15;
        public bool Even = true, Stagger, RandYaw = true, Avoid = true, SpacingAuto = true;
        public double RowWidth;
    }
}
