/*
 * Defines the serializable state for excavation pits, standalone retaining walls, per-part task
 * links and a pit's shoring system with its levels, piles, obstacles and lock. Most members are
 * plain settable properties. Derived flags are marked JsonIgnore, so they are computed on read
 * rather than stored. TerrainPit.SetPoly carries per-edge wall overrides across an outline change
 * by matching edges geometrically. TerrainShoring.Normalize repairs a shoring: it clamps numbers
 * into ranges, replaces unknown codes with defaults, drops invalid entries, sorts levels and
 * cleans task links through TerrainTasks.
 */
namespace GalvoFen.Terrain;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using GalvoFen.Types;

/// <summary>
/// A pit with a polygon outline, a wall type, fill settings and sheet, pile-wall and diaphragm
/// parameters, plus optional parts, shoring, ramp, dig data and task links.
/// </summary>
public sealed class TerrainPit : ITerrainSheetHost, ITerrainTypeHost, ITypeHost
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Note { get; set; }
    /// <summary>
    /// SetPoly reads each vertex as [0] = x and [1] = y. Assigning Poly directly does not remap
    /// EdgeWalls, so outline changes should go through SetPoly.
    /// </summary>
    public List<double[]> Poly { get; set; } = new();
    public string Wall { get; set; } = "auto";
    public double M { get; set; } = 1d;
    public List<double> Stages { get; set; } = new();
    public double FillK { get; set; } = 0.95;
    public double? FillLevel { get; set; }
    public double FillStruct { get; set; }
    public double? FillCoef { get; set; }
    public double Bottom { get; set; }
    public double? Embed { get; set; }
    public string? Sheet { get; set; }
    public double? SheetLen { get; set; }
    public double? SheetUp { get; set; }
    public string? SheetLod { get; set; }
    public string? SheetMode { get; set; }
    public string? SheetBack { get; set; }
    /// <summary>
    /// SetPoly treats entry i as the wall of the edge from vertex i to vertex i+1, wrapping to
    /// vertex 0. A null entry means that edge has no override.
    /// </summary>
    public List<string?>? EdgeWalls { get; set; }
    public string? SheetTypeId { get; set; }
    public string? PwTypeId { get; set; }
    public string? DwTypeId { get; set; }
    public string? PwKind { get; set; }
    public double? PwD { get; set; }
    public string? PwLayout { get; set; }
    public double? PwGap { get; set; }
    public double? PwRow { get; set; }
    public double? PwLen { get; set; }
    public double? PwSeg { get; set; }
    public bool? PwCap { get; set; }
    public double? PwCapB { get; set; }
    public double? PwCapH { get; set; }
    public double? DwGrab { get; set; }
    public double? DwT { get; set; }
    public int? DwBites { get; set; }
    public double? DwLen { get; set; }
    public double? DwArm { get; set; }
    public double? DwMax { get; set; }
    public string? DwOrder { get; set; }
    public int? DwLead { get; set; }
    public int? DwStart { get; set; }
    public bool? DwRev { get; set; }
    public string? DwSeq { get; set; }
    public string? DwJoint { get; set; }
    public int? DwRigs { get; set; }
    public bool? DwGuide { get; set; }
    public double? DwGuideH { get; set; }
    public double? DwGuideB { get; set; }

    // Replaces the outline; when the vertex count changes, each new edge takes the wall
    // of the old edge that is parallel to it and lies under its midpoint.
    public void SetPoly(List<double[]> pts)
    {
        var old = Poly;
        var walls = EdgeWalls;
        Poly = pts;
        // Leaves EdgeWalls untouched when there are no overrides or either outline has fewer than
        // 3 vertices.
        if (walls == null || old == null || old.Count < 3 || pts.Count < 3) return;
        // With an unchanged vertex count, the old list is kept index for index, even if vertices
        // moved.
        if (pts.Count == old.Count) return;
        var next = new List<string?>();
        for (int i = 0; i < pts.Count; i++)
        {
            var a = pts[i];
            var b = pts[(i + 1) % pts.Count];
            // Midpoint and direction vector of the new edge, used to find the matching old edge.
            double mx = (a[0] + b[0]) / 2d, my = (a[1] + b[1]) / 2d;
            double dx = b[0] - a[0], dy = b[1] - a[1];
            double len = Math.Sqrt(dx * dx + dy * dy);
            string? best = null;
            // Only old edges closer than 0.02 to the midpoint can match. Each closer match lowers
            // the bound, so the nearest edge wins.
            double bestDist = 0.02;
            // A zero-length new edge matches nothing and gets null.
            if (len > 1e-6)
            {
                // Bounded by walls.Count too, so a list shorter than the old outline leaves the
                // trailing old edges out of matching.
                for (int j = 0; j < old.Count && j < walls.Count; j++)
                {
                    var p = old[j];
                    var q = old[(j + 1) % old.Count];
                    double ex = q[0] - p[0], ey = q[1] - p[1];
                    double el = Math.Sqrt(ex * ex + ey * ey);
                    // Skips old edges whose direction differs by more than about 2.6 degrees
                    // (|cos| below 0.999). Reversed edges still count as parallel because of the
                    // absolute value.
                    if (el < 1e-6 || Math.Abs((dx * ex + dy * ey) / (len * el)) < 0.999) continue;
                    // t projects the midpoint onto the old edge and is clamped to 0..1, so dist is
                    // measured to the segment, not the infinite line. Example: old edge
                    // (0,0)-(10,0) and new edge (2,0.01)-(6,0.01) give midpoint (4,0.01), t = 0.4
                    // and dist = 0.01, so the new edge inherits walls[0].
                    double t = Math.Clamp(((mx - p[0]) * ex + (my - p[1]) * ey) / (el * el), 0d, 1d);
                    double dist = Math.Sqrt(Math.Pow(mx - p[0] - ex * t, 2) + Math.Pow(my - p[1] - ey * t, 2));
                    // Strict comparison, so on equal distances the earlier old edge is kept.
                    if (dist < bestDist)
                    {
                        bestDist = dist;
                        best = walls[j];
                    }
                }
            }
            next.Add(best);
        }
        // If no new edge inherited a wall, the override list is cleared entirely.
        EdgeWalls = next.Any(x => x != null) ? next : null;
    }

    public List<TerrainPitPart>? Parts { get; set; }
    public double? PartClear { get; set; }
    public double? PartLean { get; set; }
    public List<string>? PartKinds { get; set; }
    [JsonIgnore] public bool IsStruct => Parts is { Count: > 0 };
    public TerrainShoring? Shoring { get; set; }
    /// <summary>
    /// Shoring needs both a pit without a Host and one of the three sheet-style walls.
    /// HasSheetParts below checks only the wall.
    /// </summary>
    [JsonIgnore] public bool CanShore => Host == null && Wall is "larsen" or "diaphragm" or "pilewall";
    public string? Host { set; get; }
    public TerrainRamp? Ramp { get; set; }
    /// <summary>
    /// True only when Host is non-empty and a Ramp object is present.
    /// </summary>
    [JsonIgnore] public bool IsRamp => !string.IsNullOrEmpty(Host) && Ramp != null;

    [JsonIgnore] public bool HasSheetParts => Wall is "larsen" or "pilewall" or "diaphragm";
    public TerrainDig? Dig { get; set; }
    [JsonIgnore] public bool CanDig => Host == null;

    /// <summary>
    /// Each group of four fields below is a task reference, a name and a start and finish value for
    /// one stage of the pit.
    /// </summary>
    public string? TaskRef { get; set; }
    public string? TaskName { get; set; }
    public double? TaskStart { get; set; }
    public double? TaskFinish { get; set; }
    public string? FillTaskRef { get; set; }
    public string? FillTaskName { get; set; }
    public double? FillStart { get; set; }
    public double? FillFinish { get; set; }
    public string? SheetTaskRef { get; set; }
    public string? SheetTaskName { get; set; }
    public double? SheetStart { get; set; }
    public double? SheetFinish { get; set; }
    public string? SheetOutRef { get; set; }
    public string? SheetOutName { get; set; }
    public double? SheetOutStart { get; set; }
    public double? SheetOutFinish { get; set; }
    public string? KpTaskRef { get; set; }
    public string? KpTaskName { get; set; }
    public double? KpStart { get; set; }
    public double? KpFinish { get; set; }
    public string? KpOutRef { get; set; }
    public string? KpOutName { get; set; }
    public double? KpOutStart { get; set; }
    public double? KpOutFinish { get; set; }
    /// <summary>
    /// Per-part task links, each identified by TerrainPartLink.Key.
    /// </summary>
    public List<TerrainPartLink>? PartLinks { get; set; }
}

/// <summary>
/// A standalone wall along a polyline that can be open or closed, with sheet, pile-wall and
/// diaphragm parameters and task links.
/// </summary>
public sealed class TerrainWall : ITerrainSheetHost, ITerrainTypeHost, ITypeHost
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Note { get; set; }
    public List<double[]> Pts { get; set; } = new();
    public bool Closed { get; set; }
    public string Kind { get; set; } = "larsen";
    public bool Flip { get; set; }
    public string? Sheet { get; set; }
    public double? SheetLen { get; set; }
    public double? SheetUp { get; set; }
    public string? SheetLod { get; set; }
    public string? SheetBack { get; set; }
    public string? PwKind { get; set; }
    public double? PwD { get; set; }
    public double? PwGap { get; set; }
    public double? PwRow { get; set; }
    public double? PwLen { get; set; }
    public double? PwSeg { get; set; }
    public bool? PwCap { get; set; }
    public double? PwCapB { get; set; }
    public double? PwCapH { get; set; }
    public double? DwGrab { get; set; }
    public double? DwT { get; set; }
    public int? DwBites { get; set; }
    public double? DwLen { get; set; }
    public double? DwArm { get; set; }
    public double? DwMax { get; set; }
    public string? DwOrder { get; set; }
    public int? DwLead { get; set; }
    public int? DwStart { get; set; }
    public bool? DwRev { get; set; }
    public string? DwSeq { get; set; }
    public string? DwJoint { get; set; }
    public int? DwRigs { get; set; }
    public bool? DwGuide { get; set; }
    public double? DwGuideH { get; set; }
    public double? DwGuideB { get; set; }
    public double? DwDepth { get; set; }
    public string? SheetTypeId { get; set; }
    public string? PwTypeId { get; set; }
    public string? DwTypeId { get; set; }
    public string? SheetTaskRef { get; set; }
    public string? SheetTaskName { get; set; }
    public double? SheetStart { get; set; }
    public double? SheetFinish { get; set; }
    public string? SheetOutRef { get; set; }
    public string? SheetOutName { get; set; }
    public double? SheetOutStart { get; set; }
    public double? SheetOutFinish { get; set; }
    public List<TerrainPartLink>? PartLinks { get; set; }
    /// <summary>
    /// Kinds other than larsen, larsenC and dw use the pile-wall length in PartLen.
    /// </summary>
    [JsonIgnore] public bool IsSheet => Kind is "larsen" or "larsenC";
    [JsonIgnore] public bool IsDw => Kind == "dw";
    /// <summary>
    /// Sums segment lengths and adds the closing edge only when Closed and there are at least 3
    /// points. For the square (0,0),(1,0),(1,1),(0,1), this gives 3 open and 4 closed. With 0 or 1
    /// points the loop does not run and the result is 0.
    /// </summary>
    [JsonIgnore] public double Length { get { double s = 0; var n = Pts.Count; int cnt = Closed && n >= 3 ? n : n - 1; for (int i = 0; i < cnt; i++) { var a = Pts[i]; var b = Pts[(i + 1) % n]; s += Math.Sqrt(Math.Pow(b[0] - a[0], 2) + Math.Pow(b[1] - a[1], 2)); } return s; } }
    /// <summary>
    /// Uses the stored length for the kind when it is set; otherwise 20 for dw and 6 for the sheet
    /// and pile-wall kinds.
    /// </summary>
    [JsonIgnore] public double PartLen => IsDw ? (DwDepth ?? 20.0) : (IsSheet ? SheetLen ?? 6.0 : PwLen ?? 6.0);
    /// <summary>
    /// Unlike TerrainPit, every wall reports sheet parts whatever its Kind.
    /// </summary>
    [JsonIgnore] public bool HasSheetParts => true;
}

/// <summary>
/// Incoming and outgoing task link for one part. HasLinks is true when either reference is set.
/// </summary>
public sealed class TerrainPartLink
{
    public string Key { get; set; } = "";
    public string? InRef { get; set; }
    public string? InName { get; set; }
    public double? InStart { get; set; }
    public double? InFinish { get; set; }
    public string? OutRef { get; set; }
    public string? OutName { get; set; }
    public double? OutStart { get; set; }
    public double? OutFinish { get; set; }
    [JsonIgnore] public bool HasLinks => InRef != null || OutRef != null;
}

/// <summary>
/// Shoring settings for a pit. The initializers give the defaults, and Normalize enforces the
/// ranges.
/// </summary>
public sealed class TerrainShoring
{
    public bool On { get; set; } = true;
    public string Mode { get; set; } = "auto";
    public List<TerrainShoreLevel> Levels { get; set; } = new();
    public double A { get; set; } = 6;
    public double? Angle { get; set; }
    public double AMin { get; set; } = 3;
    public double Kp { get; set; } = 6;
    public string KpSec { get; set; } = "H400";
    public string? KpTypeId { get; set; }
    public double KpEmbed { get; set; } = 2;
    public double KpReach { get; set; } = 0.5;
    public bool? Fill { get; set; }
    public TerrainShoreLock? Lock { get; set; }
    public TerrainShoreManual? Manual { get; set; }
    public double Clr { get; set; } = 0.1;
    public double TempD { get; set; } = 0.6;
    public double TempLen { get; set; } = 15;
    public double Seg { get; set; } = 6;
    public double SegStep { get; set; } = 0.5;
    public double SegMin { get; set; } = 1;
    public double Gap { get; set; } = 0.1;
    public bool Knee { get; set; } = true;
    public double KneeLeg { get; set; } = 1.5;
    public double DigBelow { get; set; } = 0.5;
    public double CornerFirst { get; set; } = 3;
    public double CornerStep { get; set; } = 3;
    public int CornerMax { get; set; } = 3;
    public double CornerJack { get; set; } = 4.5;
    public double CornerPiece { get; set; } = 6;
    public double PileEq { get; set; } = 1.5;
    public string Lod { get; set; } = "high";
    public List<TerrainShorePile> Piles { get; set; } = new();
    public List<TerrainShoreObs> Obs { get; set; } = new();
    /// <summary>
    /// Starts 1 below top and steps down by 3 while at least 2 above bottom (with 1e-6 tolerance),
    /// rounding to 2 decimals. For top 0 and bottom -10, this gives -1, -4 and -7. If that yields
    /// nothing and the depth exceeds 1.5, one level is placed at top - min(1, depth/2): top 0 and
    /// bottom -2.5 give -1. Depths of 1.5 or less return an empty list.
    /// </summary>
    public static List<double> DefaultLevels(double top, double bottom)
    {
        var r = new List<double>();
        for (var z = top - 1; z >= bottom + 2 - 1e-6; z -= 3) r.Add(Math.Round(z, 2));
        if (r.Count == 0 && top - bottom > 1.5) r.Add(Math.Round(top - Math.Min(1, (top - bottom) / 2), 2));
        return r;
    }
    public void Normalize()
    {
        // A NaN or infinite value is replaced by the default d unclamped; a finite value is
        // clamped to lo..hi.
        double C(double v, double d, double lo, double hi) => double.IsFinite(v) ? Math.Clamp(v, lo, hi) : d;
        // A mode that is not a key in TerrainShoreUi.Modes falls back to auto.
        Mode = TerrainShoreUi.Modes.Any(m => m.Key == Mode) ? Mode : "auto";
        if (Angle is { } an && !double.IsFinite(an)) Angle = null;
        A = C(A, 6, 2, 15);
        // Runs after A is clamped, so the upper bound is the repaired A.
        AMin = C(AMin, 3, 1, A);
        Kp = C(Kp, 6, 2, 15);
        if (!TerrainShoreUi.Secs.Contains(KpSec)) KpSec = "H400";
        KpTypeId = TerrainSoils.CleanId(KpTypeId);
        KpEmbed = C(KpEmbed, 2, 0, 10);
        KpReach = C(KpReach, 0.5, 0, 2);
        Clr = C(Clr, 0.1, 0, 0.5);
        TempD = C(TempD, 0.6, 0.3, 2.5);
        TempLen = C(TempLen, 15, 1, 80);
        Seg = C(Seg, 6, 1, 12);
        SegStep = C(SegStep, 0.5, 0.05, 1);
        Gap = C(Gap, 0.1, 0, 1);
        // The upper bound depends on the already clamped Seg; Seg = 1 gives max(0.3, 0.5) = 0.5.
        SegMin = C(SegMin, 1, 0.3, Math.Max(0.3, Seg / 2));
        KneeLeg = C(KneeLeg, 1.5, 0.5, 4);
        CornerFirst = C(CornerFirst, 3, 0.5, 10);
        CornerStep = C(CornerStep, 3, 0.5, 10);
        CornerMax = Math.Clamp(CornerMax, 0, 6);
        CornerJack = C(CornerJack, 4.5, 0, 30);
        CornerPiece = C(CornerPiece, 6, 1, 12);
        DigBelow = C(DigBelow, 0.5, 0, 3);
        PileEq = C(PileEq, 1.5, 0, 50);
        Lod = Lod == "low" ? "low" : "high";
        // Null levels and levels with a non-finite Z are removed first, so the loop below never
        // meets a null.
        Levels = (Levels ?? new()).Where(l => l != null && double.IsFinite(l.Z)).ToList();
        foreach (var l in Levels)
        {
            if (!TerrainShoreUi.Secs.Contains(l.Sec)) l.Sec = "H400";
            // Falls back to the level's Sec, which the previous line has already validated, so
            // these two lines must stay in this order.
            if (!TerrainShoreUi.Secs.Contains(l.Wsec)) l.Wsec = l.Sec;
            { var s = l; s.Wdbl = l.Wdbl ?? l.Dbl; }
            l.StrutTypeId = TerrainSoils.CleanId(l.StrutTypeId);
            l.WalerTypeId = TerrainSoils.CleanId(l.WalerTypeId);
            l.BrkTypeId = TerrainSoils.CleanId(l.BrkTypeId);
            { var s2 = l; s2.BrkKind = l.BrkKind is "plate" or "v" ? l.BrkKind : null; }
            l.BrkSeat = l.BrkSeat != null && TerrainShoreUi.BrkAngles.Contains(l.BrkSeat) ? l.BrkSeat : null;
            l.BrkBrace = l.BrkBrace != null && TerrainShoreUi.BrkAngles.Contains(l.BrkBrace) ? l.BrkBrace : null;
            if (l.Corner is { } cv) l.Corner = Math.Clamp(cv, 0, 6);
            // Install and remove links are each passed through TerrainTasks.NormalizeLink and
            // written back as returned.
            TerrainTasks.NormalizeLink(l.InstallTaskRef, l.InstallTaskName, l.InstallStart, l.InstallFinish,
                out var ir, out var inm, out var is_, out var ifin);
            l.InstallTaskRef = ir;
            l.InstallTaskName = inm;
            l.InstallStart = is_;
            l.InstallFinish = ifin;
            TerrainTasks.NormalizeLink(l.RemoveTaskRef, l.RemoveTaskName, l.RemoveStart, l.RemoveFinish,
                out var rr, out var rnm, out var rs, out var rfin);
            l.RemoveTaskRef = rr;
            l.RemoveTaskName = rnm;
            l.RemoveStart = rs;
            l.RemoveFinish = rfin;
        }

        // Sorted highest Z first, after invalid levels have been removed.
        Levels = Levels.OrderByDescending(l => l.Z).ToList();
        // Drops piles without a finite X and Y, then fills a missing Id, clamps D to 0.2..5
        // (default 1) and clears a non-finite Top.
        Piles = (Piles ?? new()).Where(p => p != null && double.IsFinite(p.X) && double.IsFinite(p.Y)).ToList();
        foreach (var p in Piles)
        {
            p.Id ??= "";
            p.D = C(p.D, 1, 0.2, 5);
            if (p.Top is { } t && !double.IsFinite(t)) p.Top = null;
        }

        // Drops obstacles that are null or have no point list. Unknown kinds become col, and only
        // points with finite x and y are kept.
        Obs = (Obs ?? new()).Where(o => o != null && o.P != null).ToList();
        foreach (var o in Obs)
        {
            o.Id ??= "";
            if (o.K is not ("col" or "wall" or "beam")) o.K = "col";
            o.P = o.P.Where(q => q != null && q.Length >= 2 && double.IsFinite(q[0]) && double.IsFinite(q[1])).ToList();
            // Non-finite bounds become ±1e6, so the obstacle spans effectively any height.
            // Reversed bounds are swapped.
            if (!double.IsFinite(o.Z0)) o.Z0 = -1e6;
            if (!double.IsFinite(o.Z1)) o.Z1 = 1e6;
            if (o.Z1 < o.Z0) (o.Z0, o.Z1) = (o.Z1, o.Z0);
        }

        // Must follow the loop, because point filtering there can leave an obstacle with fewer
        // than 2 points.
        Obs = Obs.Where(o => o.P.Count >= 2).ToList();
        if (Lock != null)
        {
            // The lock is discarded unless its mode is 1s, 1l or 2 and its angle is finite;
            // otherwise only finite U and V values are kept.
            if (Lock.Mode is not ("1s" or "1l" or "2") || !double.IsFinite(Lock.Ang))
                Lock = null;
            else
            {
                Lock.U = (Lock.U ?? new()).Where(double.IsFinite).ToList();
                Lock.V = (Lock.V ?? new()).Where(double.IsFinite).ToList();
            }
        }

        // Runs last so Manual is normalized against the final count of levels, after filtering.
        Manual?.Normalize(Levels.Count);
    }
}

/// <summary>
/// One strut level at elevation Z, with strut and waler sections, bracket settings and install and
/// remove task links.
/// </summary>
public sealed class TerrainShoreLevel
{
    public double Z { get; set; }
    public bool Dbl { get; set; }
    public bool? Wdbl { get; set; }
    public string? StrutTypeId { get; set; }
    public string Sec { get; set; } = "H400";
    public string Wsec { get; set; } = "H400";
    public string? WalerTypeId { get; set; }
    public bool Knee { get; set; } = true;
    public string? BrkTypeId { get; set; }
    public string? BrkKind { get; set; }
    public string? BrkSeat { get; set; }
    public string? BrkBrace { get; set; }
    public int? Corner { get; set; }
    public string? InstallTaskRef { get; set; }
    public string? InstallTaskName { get; set; }
    public double? InstallStart { get; set; }
    public double? InstallFinish { get; set; }
    public string? RemoveTaskRef { get; set; }
    public string? RemoveTaskName { get; set; }
    public double? RemoveStart { get; set; }
    public double? RemoveFinish { get; set; }
    [JsonIgnore] public bool HasLinks => InstallTaskRef != null || RemoveTaskRef != null;
    /// <summary>
    /// Copies only the eight task-link fields from o; Z, sections and bracket settings stay as they
    /// are. o must not be null.
    /// </summary>
    public void CopyLinks(TerrainShoreLevel o)
    {
        InstallTaskRef = o.InstallTaskRef;
        InstallTaskName = o.InstallTaskName;
        InstallStart = o.InstallStart;
        InstallFinish = o.InstallFinish;
        RemoveTaskRef = o.RemoveTaskRef;
        RemoveTaskName = o.RemoveTaskName;
        RemoveStart = o.RemoveStart;
        RemoveFinish = o.RemoveFinish;
    }
}

/// <summary>
/// A shoring pile at X,Y with diameter D and an optional Top. Normalize clamps D and clears a
/// non-finite Top.
/// </summary>
public sealed class TerrainShorePile
{
    public string? Name { get; set; }
    public string Id { get; set; } = "";
    public double X { get; set; }
    public double Y { get; set; }
    public double? Top { get; set; }
    public double D { get; set; } = 1;
}

/// <summary>
/// An obstacle given as a point list P spanning Z0 to Z1. After Normalize, it has at least 2 finite
/// points and Z0 &lt;= Z1.
/// </summary>
public sealed class TerrainShoreObs
{
    public string Id { get; set; } = "";
    public string K { get; set; } = "col"; // col|wall|beam
    public List<double[]> P { get; set; } = new();
    public double Z0 { get; set; }
    public double Z1 { get; set; }
    public bool? Edge { get; set; }
}

/// <summary>
/// A lock with a mode code, an angle and U and V value lists. Normalize keeps it only for modes 1s,
/// 1l or 2 with a finite angle.
/// </summary>
public sealed class TerrainShoreLock
{
    public string Mode { get; set; } = "1s";
    public double Ang { get; set; }
    public List<double> U { get; set; } = new();
    public List<double> V { get; set; } = new();
}
