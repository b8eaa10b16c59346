/*
 * Applies rigid transforms (move, rotate, mirror, copy, array) and wall flips to elements of the
 * ElementService document. Each command edits a clone and commits it as one undoable step through
 * CommitStep. Transform handles unhosted elements first (ApplyXf) and hosted ones second
 * (HostedXf), so a hosted element can follow its moved or newly copied host. For copies it then
 * carries phase overrides across through CopyPhases. ApplyXy maps points through an Xf and
 * re-snaps them to grids, and SameGeo decides whether a move changed anything.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using GalvoFen.Building;

namespace GalvoFen.Evnovik;

public static partial class ElementEdit
{
    static readonly CultureInfo Vn = CultureInfo.GetCultureInfo("vi-VN");
    /// <summary>
    /// Matches two signed integers of up to six digits, separated by a comma, then a colon and one
    /// of L, S, R or O.
    /// </summary>
    static readonly Regex GridCellRe = new(@"^(-?\d{1,6}),(-?\d{1,6}):([LSRO])$", RegexOptions.CultureInvariant);
    /// <summary>
    /// CopyId accepts a requested id only if it matches this: "el" followed by 4 to 40 lowercase
    /// letters or digits.
    /// </summary>
    static readonly Regex IdRx = new("^el[0-9a-z]{4,40}$");

    public sealed record Crossing(double X, double Y, string A, string B);

    /// <summary>
    /// Done is true only after a committed change; Fail carries an error text, and None is a
    /// no-change result with an optional report.
    /// </summary>
    public sealed class Result
    {
        public bool Done { get; init; }
        public string Error { get; init; }
        public string Report { get; init; } = "";
        public List<string> Ids { get; init; } = new();
        public int Skipped { get; init; }

        public static Result Fail(string err) => new() { Error = err };
        public static Result None(string report = "") => new() { Report = report };
    }

    public sealed class PlaceReq
    {
        public string Fam { get; init; } = "";
        public string Type { get; init; } = "";
        public double X { get; init; }
        public double Y { get; init; }
        public double Rot { get; init; }
        public double BaseOff { get; init; }
        public double TopOff { get; init; }
        public IReadOnlyList<string> Grid { get; init; }
        public string Base { get; init; } = "";
        public string Top { get; init; } = "";
        public bool Split { get; init; } = true;
        public PlaceReq() { }
    }

    public sealed class GridPlaceReq
    {
        public string Fam { get; init; } = "";
        public string Type { get; init; } = "";
        public IReadOnlyCollection<string> Grids { get; init; }
        public double Rot { get; init; }
        public double BaseOff { get; init; }
        public double TopOff { get; init; }
        public string Base { get; init; } = "";
        public string Top { get; init; } = "";
        public bool Split { get; init; } = true;
        public GridPlaceReq() { }
    }

    public sealed partial record Segment(string Base, double BaseOff, string Top, double TopOff);

    /// <summary>
    /// When fresh is true, Snap gets null instead of the element's stored grid reference. The
    /// caller passes true for copies and false for moves.
    /// </summary>
    static BimElement ApplyXy(GridSnap g, BimElement e, Xf f, bool fresh)
    {
        bool flip = f.Reflect;
        double ang = f.AngDeg;
        // Both endpoints of a line are mapped and snapped separately, and Rot is recomputed from
        // the snapped endpoints so it always agrees with them. A reflection flips YJust, toggles
        // Mirror and negates Bulge, so the line's side and arc direction turn with the mirror
        // image.
        if (e.IsLine)
        {
            var (x1, y1) = f.Apply(e.X, e.Y);
            var (x2, y2) = f.Apply(e.X2.Value, e.Y2.Value);
            var (sx1, sy1, sg1) = g.Snap(fresh ? null : e.Grid, x1, y1);
            var (sx2, sy2, sg2) = g.Snap(fresh ? null : e.Grid2, x2, y2);
            return e with
            {
                X = sx1, Y = sy1, X2 = sx2, Y2 = sy2,
                Rot = Deg(sx2 - sx1, sy2 - sy1),
                Grid = sg1, Grid2 = sg2,
                YJust = flip ? FlipJust(e.YJust) : e.YJust,
                Mirror = e.Mirror ^ flip,
                Bulge = flip ? -e.Bulge : e.Bulge,
            };
        }
        var (px, py) = f.Apply(e.X, e.Y);
        var (sx, sy, sg) = g.Snap(fresh ? null : e.Grid, px, py);
        // Without a reflection a sketch element only moves and adds the transform angle to Rot;
        // Mirror is always cleared for sketches.
        if (e.IsSketch)
        {
            if (!flip)
                return e with { X = sx, Y = sy, Rot = NormDeg(e.Rot + ang), Grid = sg, Mirror = false };
            var loops = e.Sketch.Select(FlipLoop).ToList();
            var bulges = Enumerable.Range(0, e.Sketch.Count).Select(k =>
            {
                var orig = e.BulgesOf(k);
                int n = orig.Count;
                // Reverses each loop's bulge list to match the reversed loop order from FlipLoop:
                // for n = 3, j = 0, 1, 2 read orig[2], orig[1], orig[0].
                return Enumerable.Range(0, n).Select(j => orig[(n - 1 - j + n) % n]).ToList();
            });
            // Under reflection the rotation becomes ang minus Rot. The second component of every
            // Slope and Shape entry is negated and rounded with R6, and GridO is dropped.
            return e with
            {
                X = sx, Y = sy, Rot = NormDeg(ang - e.Rot), Grid = sg,
                Sketch = loops, SketchB = BimElement.PackBulges(bulges), Mirror = false,
                Slope = e.Slope?.Map(p => (p.Item1, R6(-p.Item2)), true),
                Shape = e.Shape?.Map(p => (p.Item1, R6(-p.Item2))),
                RoofE = RoofMirrored(e), EdgeIds = EdgeIdsMirrored(e), GridO = null,
            };
        }
        // Point elements, e.g. Rot 30 with ang 90: without a reflection 30 + 90 = 120; with one 90
        // - 30 = 60; NormDeg then normalises the result.
        return e with { X = sx, Y = sy, Rot = NormDeg(flip ? ang - e.Rot : e.Rot + ang), Grid = sg, Mirror = e.Mirror ^ flip };
    }

    /// <summary>
    /// All numbers are compared with a 1e-9 tolerance, and rotations are normalised first. EqShape
    /// runs before the bulge check, so when a.Sketch is non-null b.Sketch has the same loop count
    /// and BulgesOf(k) on b is in range.
    /// </summary>
    static bool SameGeo(BimElement a, BimElement b)
    {
        bool Eqn(double? x, double? y) => x.HasValue == y.HasValue && (!x.HasValue || Eq(x.Value, y.Value));
        return Eq(a.X, b.X) && Eq(a.Y, b.Y) && Eq(a.BaseOff, b.BaseOff) && Eq(a.TopOff, b.TopOff)
            && Eqn(a.X2, b.X2) && Eqn(a.Y2, b.Y2) && Eq(NormDeg(a.Rot), NormDeg(b.Rot))
            && EqList(a.Grid, b.Grid) && EqList(a.Grid2, b.Grid2) && a.YJust == b.YJust && a.Mirror == b.Mirror
            && EqShape(a.Sketch, b.Sketch) && Eq(a.Bulge, b.Bulge)
            && Equals(a.Slope, b.Slope) && Equals(a.Shape, b.Shape)
            && (a.Sketch == null || Enumerable.Range(0, a.Sketch.Count).All(k => a.BulgesOf(k).SequenceEqual(b.BulgesOf(k))));
    }

    // ========================================================= dời / quay / đối xứng / chép / mảng

    static string CopyId(IReadOnlyList<string> want, int k, ElementDoc work, HashSet<string> used)
    {
        // A requested id at slot k is used only if it matches IdRx, is absent from work and has
        // not been handed out earlier in this command. Otherwise NewId is drawn until both of
        // those hold.
        if (want != null && k < want.Count)
        {
            var id = want[k] ?? "";
            if (IdRx.IsMatch(id) && work.Get(id) == null && used.Add(id)) return id;
        }
        string fresh;
        do { fresh = BimElement.NewId(); } while (work.Get(fresh) != null || !used.Add(fresh));
        return fresh;
    }

    /// <summary>
    /// Gives the Vietnamese verb used in captions and messages; an unknown op is returned
    /// unchanged.
    /// </summary>
    static string XfVerb(string op) => op switch { "move" => "dời", "rotate" => "xoay", "mirror" => "đối xứng", "copy" => "chép", "array" => "tạo mảng", _ => op };

    /// <summary>
    /// Dời / xoay / đối xứng (op move|rotate|mirror, xfs đúng 1 phép) hoặc chép / tạo mảng
    /// (op copy|array, mỗi phép sinh THÊM một bản — bản gốc không động).
    /// </summary>
    public static Result Transform(string op, IReadOnlyCollection<string> ids, IReadOnlyList<Xf> xfs,
                                   IReadOnlyList<string> newIds = null)
    {
        EnsureHooked();
        op ??= "";
        var copying = op is "copy" or "array";
        if (!copying && op is not ("move" or "rotate" or "mirror")) return Result.Fail("Lệnh sửa cấu kiện không rõ: " + op + ".");
        if (xfs == null || xfs.Count == 0) return Result.None();
        // Move, rotate and mirror need exactly one transform. Copy and array make one extra copy
        // per transform.
        if (!copying && xfs.Count != 1) return Result.Fail("Lệnh " + XfVerb(op) + " cần đúng 1 phép biến đổi.");
        if (xfs.Any(f => !f.Valid)) return Result.Fail("Phép biến đổi không hợp lệ: chỉ dời, xoay, đối xứng (không co giãn).");

        var svc = ElementService.Instance;
        var before = svc.Doc;
        // Duplicate ids collapse under ordinal comparison, and ids no longer in the document are
        // dropped without error.
        var src = (ids ?? Array.Empty<string>()).Distinct(StringComparer.Ordinal)
            .Select(i => before.Get(i)).Where(e => e != null).ToList();
        if (src.Count == 0) return Result.Fail("Cấu kiện đang chọn không còn trong dự án.");
        // The product is taken in long before comparing. For example, 500 elements with 41
        // transforms gives 20500 copies and fails.
        if (copying && (long)src.Count * xfs.Count > 20000)
            return Result.Fail("Quá nhiều bản chép (" + N(src.Count * xfs.Count) + "), tối đa " + N(20000) + " mỗi lệnh.");
        // An identity move, rotate or mirror returns before anything is cloned.
        if (!copying && xfs[0].IsIdentity) return Result.None();

        var snap = new GridSnap(BuildingService.Instance.Doc);
        // All edits go to a clone, so before stays intact for CommitStep to diff against.
        var work = before.Clone();
        var outIds = new List<string>();
        var pairs = new List<(string from, string to)>();
        // Counts hosted elements for which HostedXf returned null.
        int miss = 0;

        if (copying)
        {
            // Spans every transform, so ids stay unique across the whole array.
            var taken = new HashSet<string>(StringComparer.Ordinal);
            for (int k = 0; k < xfs.Count; k++)
            {
                var f = xfs[k];
                // Maps source id to copy id for this transform only. Pass 0 fills it with unhosted
                // copies, and pass 1 uses it to find the copy of a hosted element's host, or null
                // if the host was not copied.
                var map = new Dictionary<string, string>(StringComparer.Ordinal);
                for (int pass = 0; pass < 2; pass++)
                for (int z = 0; z < src.Count; z++)
                {
                    var src0 = src[z];
                    if (src0.IsHosted != (pass == 1)) continue;
                    var ne = pass == 0 ? ApplyXf(snap, src0, f, fresh: true)
                                       : HostedXf(work, src0, f, map.TryGetValue(src0.Host, out var nh) ? nh : null);
                    if (ne == null) { miss++; continue; }
                    // The requested-id slot is k * src.Count + z. With 3 sources, transform 2 and
                    // source 1 it is slot 7; a skipped hosted element leaves its slot unused.
                    var id = CopyId(newIds, k * src.Count + z, work, taken);
                    var e = ne with { Id = id, Jo = null };
                    work.Set(e); outIds.Add(id); pairs.Add((src0.Key, e.Key));
                    if (pass == 0) map[src0.Id] = id;
                }
                // After each transform, copies with attachments are re-pointed through AttRemap
                // with this map. The element is rewritten when the result is null or differs from
                // AttTop, and a null result also clears AttFace.
                foreach (var g in map.Values)
                {
                    var o = work.Get(g);
                    if (o == null || !o.IsAttached) continue;
                    var kept = AttRemap(o, map);
                    if (kept == null || !kept.SequenceEqual(o.AttTop, StringComparer.Ordinal))
                        work.Set(o with{ AttTop = kept, AttFace = kept == null ? "" : o.AttFace });
                }
            }
        }
        else
        {
            // Holds the ids of unhosted sources. A hosted element whose host is in this set gets
            // the host id passed to HostedXf.
            var moved = new HashSet<string>(StringComparer.Ordinal);
            foreach (var src0 in src) if (!src0.IsHosted)
            {
                moved.Add(src0.Id);
                var ne = ApplyXf(snap, src0, xfs[0], fresh: false);
                // Results identical to the source are neither written nor reported as changed.
                if (!SameGeo(ne, src0)) { work.Set(ne); outIds.Add(src0.Id); }
            }
            foreach (var src0 in src) if (src0.IsHosted)
            {
                if (HostedXf(work, src0, xfs[0], moved.Contains(src0.Host) ? src0.Host : null) is not { } nf)
                    { miss++; continue; }
                // A hosted element also counts as changed when HostT or Facing differ, which
                // SameGeo does not compare.
                if (!SameGeo(nf, src0) || Math.Abs(nf.HostT - src0.HostT) >= 1e-9 || Math.Abs(nf.BaseOff - src0.BaseOff) >= 1e-9 || nf.Facing != src0.Facing)
                { work.Set(nf); outIds.Add(src0.Id); }
            }
        }
        // When nothing changed but some hosted elements were skipped, the failure tells the user
        // that openings only move or copy along their host wall, and that the host wall must be
        // selected to rotate or mirror them.
        if (outIds.Count == 0) return miss > 0
            ? Result.Fail("Cửa đi, cửa sổ, lỗ mở trên tường chỉ dời, chép dọc tường chủ; muốn xoay, đối xứng thì chọn cả tường chủ.")
            : Result.None();

        // The caption uses one noun when every Fam maps through WordOf to the same word, and a
        // generic word otherwise.
        var fams = src.Select(e => e.Fam).Distinct(StringComparer.Ordinal).Select(WordOf).Distinct(StringComparer.Ordinal).ToList();
        var what = fams.Count == 1 ? fams[0] : "cấu kiện";
        var verb = XfVerb(op);
        // A non-null return from CommitStep is an error message; on failure the phases are not
        // copied.
        var err = CommitStep(before, work, Cap(verb) + " " + (outIds.Count > 1 ? N(outIds.Count) + " " : "") + what);
        if (err != null) return Result.Fail(err);
        // Giữ giai đoạn của bản gốc sang bản chép (nếu có quản lý pha)
        int phasesCopied = pairs.Count > 0 ? CopyPhases(pairs) : 0;
        // The lượt count appears only for an array with more than one transform. The mirror note
        // depends on xfs[0] alone and on at least one non-sketch source.
        var msg = "Đã " + verb + " " + N(outIds.Count) + " " + what + (op == "array" && xfs.Count > 1 ? " (" + N(xfs.Count) + " lượt)" : "") +
            (xfs[0].Reflect && src.Any(e => !e.IsSketch) ? ", hình lật như soi gương" : "") +
            (phasesCopied > 0 ? ", giữ giai đoạn của " + N(phasesCopied) + " bản gốc" : "") +
            (miss > 0 ? ", bỏ qua " + N(miss) + " cửa, lỗ mở (riêng cửa chỉ dời, chép dọc tường chủ)" : "") + ". Ctrl+Z để hoàn tác.";
        return new Result { Done = true, Ids = outIds, Report = msg };
    }

    /// <summary>
    /// Uses the first override found for each non-empty key. A copy gets an override only if its
    /// source has a created or demolished phase id and the copy has none yet. Save runs once when
    /// at least one was added, and any exception makes the method return 0.
    /// </summary>
    internal static int CopyPhases(List<(string from, string to)> pairs)
    {
        try
        {
            var svc = Phasing.PhaseService.Instance;
            if (!svc.HasProject) return 0;
            var phases = svc.Store.Overrides;
            var map = new Dictionary<string, Phasing.PhaseElementOverride>(StringComparer.Ordinal);
            foreach (var p in phases)
                if (!string.IsNullOrEmpty(p.Key) && !map.ContainsKey(p.Key)) map[p.Key] = p;

            int count = 0;
            foreach (var (fromKey, toKey) in pairs)
            {
                if (map.TryGetValue(fromKey, out var orig) && (!string.IsNullOrEmpty(orig.CreatedPhaseId) || !string.IsNullOrEmpty(orig.DemolishedPhaseId)))
                {
                    if (!map.ContainsKey(toKey))
                    {
                        var newP = new Phasing.PhaseElementOverride
                        {
                            Key = toKey,
                            CreatedPhaseId = orig.CreatedPhaseId,
                            DemolishedPhaseId = orig.DemolishedPhaseId,
                            Temporary = orig.Temporary
                        };
                        phases.Add(newP);
                        map[toKey] = newP;
                        count++;
                    }
                }
            }
            if (count > 0) svc.Save();
            return count;
        }
        catch (Exception) { }
        return 0;
    }

    /// <summary>
    /// t is the unclamped projection along a to b (0 at a, 1 at b). The result is the distance to
    /// the infinite line. For example, p = (1,1), a = (0,0), b = (2,0) gives t = 0.5 and distance
    /// 1. A zero-length segment gives t = 0 and the distance to a.
    /// </summary>
    internal static double SegDist((double X, double Y) p, (double X, double Y) a, (double X, double Y) b, out double t)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y, l2 = dx * dx + dy * dy;
        t = l2 > 0 ? ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / l2 : 0;
        return l2 > 0 ? Math.Abs((p.X - a.X) * dy - (p.Y - a.Y) * dx) / Math.Sqrt(l2) : Dist(p.X, p.Y, a.X, a.Y);
    }

    /// <summary>
    /// Each edge runs from its own start point to the next edge's start, wrapping at the end, and
    /// is shaped by its bulge Bu. The last point of each edge is dropped because it repeats the
    /// next edge's first point.
    /// </summary>
    static List<(double X, double Y)> LoopPts(List<SplitEdge> L)
    {
        var v = new List<(double, double)>();
        for (int e = 0; e < L.Count; e++)
        {
            var pp = SplitEdgePts(L[e].A, L[(e + 1) % L.Count].A, L[e].Bu);
            v.AddRange(pp.Take(pp.Count - 1));
        }
        return v;
    }

    /// <summary>
    /// Twice the signed area of triangle o, p, q. For example, o = (0,0), p = (1,0), q = (0,1)
    /// gives 1, which is positive for a counter-clockwise turn.
    /// </summary>
    internal static double Orient((double X, double Y) o, (double X, double Y) p, (double X, double Y) q) => (p.X - o.X) * (q.Y - o.Y) - (p.Y - o.Y) * (q.X - o.X);

    internal static bool Eq(double x, double y) => Math.Abs(x - y) < 1e-9;

    /// <summary>
    /// A null list and an empty list count as equal; otherwise the strings must match in order
    /// under ordinal comparison.
    /// </summary>
    internal static bool EqList(IReadOnlyList<string> x, IReadOnlyList<string> y)
    {
        if (x != null && x.Count != 0) return y != null && x.SequenceEqual(y, StringComparer.Ordinal);
        return y == null || y.Count == 0;
    }

    /// <summary>
    /// Two null shapes are equal and a single null is not. Loops and points are compared in order
    /// with the Eq tolerance.
    /// </summary>
    internal static bool EqShape(IReadOnlyList<IReadOnlyList<(double X, double Y)>> x, IReadOnlyList<IReadOnlyList<(double X, double Y)>> y)
    {
        if (x == null || y == null) return x == null && y == null;
        if (x.Count != y.Count) return false;
        for (int i = 0; i < x.Count; i++)
        {
            if (x[i].Count != y[i].Count) return false;
            for (int j = 0; j < x[i].Count; j++) if (!Eq(x[i][j].X, y[i][j].X) || !Eq(x[i][j].Y, y[i][j].Y)) return false;
        }
        return true;
    }

    /// <summary>
    /// Only line elements whose template has ExtLeft set to true are flipped; other and missing ids
    /// are skipped. Mirror is toggled and YJust flipped, then normalised. The caption word comes
    /// from the first flipped element's Fam, and the command fails when nothing was flipped.
    /// </summary>
    public static Result FlipWalls(IReadOnlyCollection<string> ids)
    {
        EnsureHooked();
        var before = ElementService.Instance.Doc;
        var work = before.Clone();
        var changed = new List<string>();
        string fam = null;
        foreach (var id in ids)
        {
            var e = work.Get(id);
            if (e == null || !e.IsLine) continue;
            if (EvnovikTemplates.Get(e.Tpl)?.ExtLeft != true) continue;
            fam ??= e.Fam;
            work.Set(e with
            {
                Mirror = !e.Mirror,
                YJust = NormYJust(FlipYJust(e.YJust)),
            });
            changed.Add(id);
        }
        if (changed.Count == 0) return Result.Fail("Chọn tường để lật (lệnh Lật đổi Mặt ngoài, Mặt trong của tường).");
        var word = WordOf(fam);
        var err = CommitStep(before, work, "Lật " + (changed.Count > 1 ? N(changed.Count) + " " : "") + word);
        if (err != null) return Result.Fail(err);
        return new Result { Done = true, Ids = changed, Report = "Đã lật " + N(changed.Count) + " " + word + ": Mặt ngoài sang phía bên kia đường định vị. Ctrl+Z để hoàn tác." };
    }
}
