/*
 * Holds two row models for terrain grids. TerrainDigStageRow deep-copies a TerrainDigStage and
 * keeps name, kind, bottom Z and fill Z as editable text. ToStage checks that text and writes it
 * back into the same Stage copy. The dig and fill phase choices are static lists shared by every
 * row. RefreshPhaseOpts rebuilds them from PhaseService, and when it returns true, callers are
 * expected to call RaisePhaseOpts on each row; phase edits are reported through the static
 * PhaseEdited event. TerrainShoreRow wraps a pit and shows its shoring state from the info passed
 * to Apply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalvoFen.Coord;
using GalvoFen.Terrain;

namespace GalvoFen.Terrain;

/// <summary>Dòng bảng đợt đào của hố.</summary>
public sealed class TerrainDigStageRow : TerrainRowBase
{
    // ─── Giai đoạn đào & lấp ────────────────────────────
    static List<TerrainPhaseOption> s_phaseOpts = new() { new("", "Theo hố", 0) };
    /// <summary>
    /// The fill list never holds the existing-state window, so a fill cannot be placed in it.
    /// </summary>
    static List<TerrainPhaseOption> s_fillPhaseOpts = new() { new("", "Không", 0) };
    /// <summary>
    /// Starts empty, so the first RefreshPhaseOpts always reports a change: its signature always
    /// includes at least the default "=Theo hố" entry.
    /// </summary>
    static string s_phaseSig = "";

    /// <summary>Panel vừa sửa giai đoạn của 1 dòng (true = giai đoạn lấp)</summary>
    public static event Action<TerrainDigStageRow, bool>? PhaseEdited;

    /// <summary>Kéo danh mục giai đoạn theo công trình đang chọn. Trả false khi không
    /// đổi.</summary>
    public static bool RefreshPhaseOpts()
    {
        // New lists are built and swapped in only on change, so lists already bound to combos are
        // never altered in place.
        var dig = new List<TerrainPhaseOption> { new("", "Theo hố", 0) };
        var fill = new List<TerrainPhaseOption> { new("", "Không", 0) };
        try
        {
            var ps = GalvoFen.Phasing.PhaseService.Instance;
            if (ps.HasProject)
            {
                // If MasterProject yields null, an empty GanttProject is passed to Windows
                // instead.
                var proj = ps.MasterProject(out _) ?? new GalvoFen.Models.GanttProject();
                foreach (var wd in ps.Windows(proj))
                {
                    // The existing window shows "Hiện trạng"; other windows show "Code Name", or
                    // just Name when Code is blank.
                    string txt = wd.IsExisting ? "Hiện trạng"
                        : string.IsNullOrWhiteSpace(wd.Code) ? wd.Name : wd.Code + " " + wd.Name;
                    // The existing window is forced to level 0 whatever its stored level.
                    int lvl = wd.IsExisting ? 0 : wd.Level;
                    dig.Add(new TerrainPhaseOption(wd.Id, txt, lvl));
                    if (!wd.IsExisting) fill.Add(new TerrainPhaseOption(wd.Id, txt, lvl));
                }
            }
        }
        catch (Exception) { /* không có công trình/giai đoạn — combo chỉ có "Theo hố/Không" */ }
        // Only the dig list's keys and texts are compared. Level changes, or a fill-only
        // difference, give the same signature. Example: windows a and b give "=Theo hố|a=…|b=…".
        string sig = string.Join("|", dig.Select(o => o.Key + "=" + o.Text));
        if (sig == s_phaseSig) return false;
        s_phaseSig = sig;
        s_phaseOpts = dig;
        s_fillPhaseOpts = fill;
        return true;
    }

    /// <summary>Tên giai đoạn theo id</summary>
    public static string PhaseName(string? id)
        => id == null ? "" : (s_phaseOpts.FirstOrDefault(o => o.Key == id)?.Text ?? id).Trim();

    /// <summary>
    /// Instance wrappers let each row's bindings reach the shared static lists.
    /// </summary>
    public List<TerrainPhaseOption> PhaseOpts => s_phaseOpts;
    public List<TerrainPhaseOption> FillPhaseOpts => s_fillPhaseOpts;

    /// <summary>Danh mục đổi → đẩy lại nguồn cả 2 combo + ép lại giá trị đang chọn</summary>
    public void RaisePhaseOpts()
    {
        // Sources are raised before the selected values, so the combos pick up the new items and
        // then reselect their value.
        Raise(nameof(PhaseOpts)); Raise(nameof(FillPhaseOpts));
        Raise(nameof(DigPhase)); Raise(nameof(FillPhase));
    }

    /// <summary>Giai đoạn phá đất ("" = Theo hố)</summary>
    public string DigPhase
    {
        get => Stage.PhaseId ?? "";
        set
        {
            // Null is ignored and the current phase is kept; an empty string means "none" and is
            // stored as null.
            if (value == null) return;
            string? id = value.Length == 0 ? null : value;
            // Setting the same phase again raises nothing and fires no event.
            if (id == Stage.PhaseId) return;
            Stage.PhaseId = id;
            Raise(nameof(DigPhase));
            Raise(nameof(TaskText));
            // The false flag marks a dig-phase edit.
            PhaseEdited?.Invoke(this, false);
        }
    }

    /// <summary>Giai đoạn lấp ("" = Không)</summary>
    public string FillPhase
    {
        get => Stage.FillPhaseId ?? "";
        set
        {
            if (value == null) return;
            string? id = value.Length == 0 ? null : value;
            if (id == Stage.FillPhaseId) return;
            Stage.FillPhaseId = id;
            Raise(nameof(FillPhase));
            Raise(nameof(FillTaskText));
            PhaseEdited?.Invoke(this, true);
        }
    }

    /// <summary>
    /// A phase can only be picked when no dig task is linked, since a linked task overrides the
    /// phase in TaskText.
    /// </summary>
    public bool PhaseFree => Stage.TaskRef == null;
    /// <summary>
    /// A fill phase needs a fill Z typed in and no fill task linked.
    /// </summary>
    public bool FillPhaseFree => Stage.FillTaskRef == null
        && !string.IsNullOrWhiteSpace(_fill);

    public TerrainDigStageRow(TerrainDigStage s, int no)
    {
        // Polygon point arrays and lanes are copied, so edits touch only this copy until ToStage
        // returns it.
        Stage = new TerrainDigStage
        {
            Id = s.Id,
            Name = s.Name,
            Kind = s.Kind,
            Bottom = s.Bottom,
            Poly = s.Poly?.Select(q => q.ToArray()).ToList(),
            Dir = s.Dir,
            LaneW = s.LaneW,
            Lanes = s.Lanes?.Select(l => new TerrainDigLane
            {
                Poly = l.Poly.Select(q => q.ToArray()).ToList(),
                Dir = l.Dir
            }).ToList(),
            TaskRef = s.TaskRef,
            TaskName = s.TaskName,
            TaskStart = s.TaskStart,
            TaskFinish = s.TaskFinish,
            FillLevel = s.FillLevel,
            FillK = s.FillK,
            FillTaskRef = s.FillTaskRef,
            FillTaskName = s.FillTaskName,
            FillStart = s.FillStart,
            FillFinish = s.FillFinish,
            PhaseId = s.PhaseId,
            FillPhaseId = s.FillPhaseId
        };
        _no = no;
        _name = s.Name;
        _kind = s.Kind;
        // Null bottom or fill levels become empty text; set values are shortened by NumShort.
        _bottom = s.Bottom is double b ? TerrainWIN.NumShort(b) : "";
        _fill = s.FillLevel is double f ? TerrainWIN.NumShort(f) : "";
    }

    public TerrainDigStage Stage { get; }
    /// <summary>Số liệu đợt (hố con tính) — null trước lần tính đầu</summary>
    public TerrainDigStageInfo? Info { get; private set; }

    public string Id => Stage.Id;

    int _no;
    /// <summary>Số thứ tự 1..n</summary>
    public int No => _no;
    /// <summary>
    /// Renumbering changes the default name ToStage gives to an unnamed stage.
    /// </summary>
    public void SetNo(int n)
    {
        _no = n;
        Raise(nameof(No));
    }

    string _name;
    public string Name
    {
        get => _name;
        set => Set(ref _name, value ?? "", nameof(Name));
    }

    string _kind;
    public string Kind
    {
        get => _kind;
        set
        {
            if (_kind == value) return;
            // Null becomes "free"; only "local" enables IsLocal.
            _kind = value ?? "free";
            Raise(nameof(Kind));
            Raise(nameof(IsLocal));
        }
    }
    /// <summary>
    /// A local stage (sub-pit) may leave its bottom blank, and it then uses the pit bottom.
    /// </summary>
    public bool IsLocal => _kind == "local";

    string _bottom;
    public string BottomText
    {
        get => _bottom;
        set => Set(ref _bottom, value ?? "", nameof(BottomText));
    }

    string _fill;
    public string FillText
    {
        get => _fill;
        set
        {
            // Null and "" count as equal, so clearing twice raises nothing.
            if (_fill == (value ?? "")) return;
            _fill = value ?? "";
            Raise(nameof(FillText));
            Raise(nameof(FillTaskText));
            Raise(nameof(FillPhaseFree));   // đổi Z lấp ⇒ bỏ/trả gắn giai đoạn lấp
        }
    }

    /// <summary>Cột phạm vi: vùng vẽ hay cả hố, kèm số luống</summary>
    public string LanesText
    {
        get
        {
            string pref = Stage.Poly != null ? "Vùng vẽ" : "Cả hố";
            // The count uses manual lanes first, then computed Info lanes, else 0. Example: no
            // Poly, no manual lanes, Info.Lanes 4 gives "Cả hố, 4 luống".
            int n = Stage.Lanes?.Count ?? Info?.Lanes ?? 0;
            string mid = Stage.Lanes != null ? n + " luống tay" : n > 0 ? n + " luống" : "tự chia";
            return pref + ", " + mid;
        }
    }

    /// <summary>Cột tiến độ: tên công tác đào — hoặc theo giai đoạn</summary>
    public string TaskText
    {
        get
        {
            // A linked task takes priority over a phase.
            if (Stage.TaskRef != null) return Stage.TaskName ?? "";
            if (Stage.PhaseId != null) return "Theo giai đoạn";
            return "Theo hố";
        }
    }

    /// <summary>Cột tiến độ lấp: tên công tác lấp — hoặc theo giai đoạn</summary>
    public string FillTaskText
    {
        get
        {
            if (Stage.FillTaskRef != null) return Stage.FillTaskName ?? "";
            // A fill Z without a task shows its phase, or "Chưa gắn" if no phase is set.
            if (!string.IsNullOrWhiteSpace(_fill))
                return Stage.FillPhaseId != null ? "Theo giai đoạn" : "Chưa gắn";
            return "Không lấp";
        }
    }

    public string TaskTip
    {
        get
        {
            // Builds the dig line and then an optional fill line; the fill-phase line shows only
            // when fill Z text exists.
            string a = Stage.TaskRef != null
                ? "Đào: " + Stage.TaskName + " " + TerrainTasks.Span(Stage.TaskStart, Stage.TaskFinish)
                : Stage.PhaseId != null ? "Đào (phá đất): dần trong giai đoạn " + PhaseName(Stage.PhaseId)
                : "Đào: chia theo công tác đào (hoặc giai đoạn) của hố; hố không gắn thì làm ngay sau đợt trước";
            string b = Stage.FillTaskRef != null
                ? "\nLấp: " + Stage.FillTaskName + " " + TerrainTasks.Span(Stage.FillStart, Stage.FillFinish)
                : (Stage.FillPhaseId != null && !string.IsNullOrWhiteSpace(_fill))
                    ? "\nLấp: dần trong giai đoạn " + PhaseName(Stage.FillPhaseId) : "";
            return a + b;
        }
    }

    /// <summary>
    /// Of the computed columns, only LanesText reads Info, so only it is raised here.
    /// </summary>
    public void Apply(TerrainDigStageInfo info)
    {
        Info = info;
        Raise(nameof(LanesText));
    }

    /// <summary>Tô lại các cột tính của dòng</summary>
    public void Refresh()
    {
        Raise(nameof(LanesText));
        Raise(nameof(TaskText));
        Raise(nameof(TaskTip));
        Raise(nameof(FillTaskText));
        Raise(nameof(PhaseFree));
        Raise(nameof(FillPhaseFree));
    }

    /// <summary>
    /// Returns the row's own Stage object, not a copy. On a failed check it returns null with err
    /// set, but fields assigned before that check stay assigned.
    /// </summary>
    public TerrainDigStage? ToStage(out string? err)
    {
        err = null;
        var s = Stage;
        // A blank name defaults to "Đợt " plus the number, for example "Đợt 3".
        s.Name = string.IsNullOrWhiteSpace(_name) ? "Đợt " + _no : _name.Trim();
        s.Kind = _kind;
        if (string.IsNullOrWhiteSpace(_bottom))
        {
            // Every kind except "local" needs a bottom Z.
            if (_kind != "local")
            {
                err = "Nhập đáy Z cho " + s.Name + ".";
                return null;
            }
            s.Bottom = null;   // hố con: đáy = đáy hố
        }
        else if (CoordText.TryNum(_bottom, out double b)) s.Bottom = Math.Round(b, 3);
        else
        {
            err = "Đáy Z của " + s.Name + " chưa đúng số (dấu phẩy thập phân).";
            return null;
        }
        // Clearing the fill Z also drops the fill phase. A value parsed as 12.34567 is stored as
        // 12.346.
        if (string.IsNullOrWhiteSpace(_fill)) { s.FillLevel = null; s.FillPhaseId = null; }
        else if (CoordText.TryNum(_fill, out double f)) s.FillLevel = Math.Round(f, 3);
        else
        {
            err = "Lấp tới Z của " + s.Name + " chưa đúng số.";
            return null;
        }
        return s;
    }
}

/// <summary>Dòng danh sách hố có chống</summary>
public sealed class TerrainShoreRow : TerrainRowBase
{
    /// <summary>
    /// Info stays null until the first Apply.
    /// </summary>
    public TerrainShoreRow(TerrainPit p)
    {
        Pit = p;
    }

    public TerrainPit Pit { get; }
    public TerrainPitInfo? Info { get; private set; }

    /// <summary>Tên + cờ ⚠ khi phương án chống lỗi, không khả thi hoặc va chạm</summary>
    public string Name
    {
        get
        {
            string s = Pit.Name;
            // Shoring results are checked only when shoring exists and is switched on.
            var sh = Pit.Shoring != null && Pit.Shoring.On ? Info?.Shoring : null;
            // The flag is set when the result is not Ok, or auto mode has no feasible option (an
            // empty option list counts), or manual mode is explicitly infeasible, or any clash
            // exists.
            bool bad = sh != null && (!sh.Ok ||
                (!sh.Manual ? sh.Options.All(o => !o.Feasible) : sh.Feasible == false)
                || sh.Clashes.Count > 0);
            return s + (bad ? "  ⚠" : "");
        }
    }

    /// <summary>Phương án chống đang dùng</summary>
    public string ModeText
    {
        get
        {
            if (Pit.Shoring == null) return "";   // không chống
            if (!Pit.Shoring.On) return "Tắt";
            var sh = Info?.Shoring;
            // A missing Info means it is still being built; an Info with no or failed shoring
            // shows an error.
            if (sh == null || !sh.Ok) return Info == null ? "đang dựng" : "lỗi";
            return sh.Manual ? "Sửa tay" : TerrainShoreUi.ModeShort(sh.Mode);
        }
    }

    /// <summary>
    /// Name and ModeText both read Info, so both are raised.
    /// </summary>
    public void Apply(TerrainPitInfo info)
    {
        Info = info;
        Raise(nameof(Name));
        Raise(nameof(ModeText));
    }
}
