/*
 * Builds and edits sloped slabs and linear members. A spiral ramp is checked, then cut into equal
 * angular segments, and each segment becomes a sketch with its own arc slope. A single slope can
 * also be derived from a sketch edge or removed. Beams and walls can be trimmed or extended along
 * their own line or circle, or split in two, with hosted openings moved so they keep their place.
 * ClearSlopes, TrimEnds and SplitLine edit a clone of the current element document and pass before
 * and after to CommitStep as one undo step, returning before the commit when any check fails.
 * Lengths are in metres, and bulges are the tangent of a quarter of an arc's included angle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalvoFen.Building;

namespace GalvoFen.Evnovik;

public static partial class ElementEdit
{
    #region Slopes

    /// <summary>Số đoạn của ram và góc quay của mỗi đoạn.</summary>
    public static (int, double) RampSegments(RampReq r)
    {
        // Clamping keeps the segments per turn between 2 and 72, so a zero or huge request still
        // gives a usable angular step.
        var segPer = Math.Clamp(r.SegPerTurn, 2, 72);
        // Each segment covers at most 360/segPer degrees, and the 1e-9 stops an exact multiple
        // from rounding up. Example: a 100-degree sweep at 12 per turn gives a 30-degree step, and
        // 3.33 rounds up to 4 segments.
        int n = Math.Max(1, (int)Math.Ceiling(Math.Abs(r.SweepDeg) / (360.0 / segPer) - 1e-9));
        // The per-segment angle keeps the sweep's sign, so a negative sweep gives negative steps;
        // in the example each segment turns 25 degrees.
        return (n, r.SweepDeg / n);
    }

    /// <summary>Kiểm tra thông số ram; độ dốc xét ở mép trong, nơi dốc nhất.
    /// Trả về null khi hợp lệ.</summary>
    public static string? CheckRamp(RampReq r)
    {
        // All eight inputs must be finite first, since a NaN would pass every range comparison
        // below.
        if (!new[] { r.CX, r.CY, r.R1, r.R2, r.StartDeg, r.SweepDeg, r.RisePerTurn, r.Z0 }
                .All(double.IsFinite))
            return "Số liệu ram không hợp lệ.";
        if (r.R1 < 0.1)
            return "Bán kính trong phải từ 100 mm.";
        if (r.R2 - r.R1 < 0.1)
            return "Bán kính ngoài phải lớn hơn bán kính trong ít nhất 100 mm.";
        if (r.R2 > 500) return "Bán kính ngoài quá lớn (tới 500 m).";
        if (Math.Abs(r.SweepDeg) < 1) return "Tổng góc quay phải từ 1 độ.";
        if (Math.Abs(r.SweepDeg) > 10 * 360) return "Tổng góc quay tới 10 vòng.";
        // Inner-edge grade is rise per turn over that edge's circumference, the steepest line on
        // the ramp; for example, 3 m per turn at R1 = 2 m gives about 0.239.
        if (Math.Abs(r.RisePerTurn) / (2 * Math.PI * r.R1) > SlopeMaxGrade)
            return "Mép trong dốc quá 84 độ: tăng bán kính trong hoặc giảm chênh cao mỗi vòng.";
        return null;
    }

    /// <summary>Đường dốc theo một cạnh của sketch: cạnh thẳng thì dốc vuông góc với cạnh,
    /// hướng vào trong tới điểm xa nhất; cạnh cung thì dốc chạy dọc cung.</summary>
    public static SlabSlope? SlopeByEdge(BimElement e, int edge, double za, double grade)
    {
        // Only the first loop of the sketch is used; edge k runs from vertex k to vertex k+1,
        // wrapping to vertex 0 after the last.
        if (e == null || !e.IsSketch) return null;
        var v = e.Sketch[0];
        int n = v.Count;
        if (edge < 0 || edge >= n) return null;
        var (vx, vy) = v[edge];
        var (wx, wy) = v[(edge + 1) % n];
        double dx = wx - vx, dy = wy - vy, len = Math.Sqrt(dx * dx + dy * dy);
        if (len < 0.01) return null;
        // Cạnh cung: dốc giữ dọc cung, ZB = ZA + dốc × dài cung.
        var bulge = e.BulgeAt(0, edge);
        if (Math.Abs(bulge) > 1e-9)
        {
            var si = new SlabSlope
            {
                AX = vx, AY = vy, BX = wx, BY = wy,
                Bulge = bulge, ZA = za,
            };
            // Length comes from the SlabSlope built just above, so the arc's length, not its
            // chord, sets the rise.
            return si with { ZB = Math.Round(za + grade * si.Length, 9) };
        }
        // This is the left-hand unit normal of the edge; it is flipped below by the loop's winding
        // so that it points into the sketch.
        double lx = -dy / len, ly = dx / len;
        // A positive signed area means a counter-clockwise loop, where the left normal already
        // points inward; otherwise the normal is reversed.
        var bz = SignedAreaB(v, e.BulgesOf(0)) >= 0 ? 1.0 : -1.0;
        lx *= bz; ly *= bz;
        double mx = (vx + wx) / 2, my = (vy + wy) / 2, far = 0;
        for (int k = 0; k < n; k++)
        {
            // far is the deepest reach of the outline along the inward normal from the edge
            // midpoint; because it starts at 0, points behind the edge are ignored.
            far = Math.Max(far, (v[k].X - mx) * lx + (v[k].Y - my) * ly);
            // Cạnh cung phồng ra: điểm giữa cung cũng có thể là điểm xa nhất.
            if (Math.Abs(e.BulgeAt(0, k)) > 1e-9)
            {
                var (cx, cy) = v[k];
                var (nx, ny) = v[(k + 1) % n];
                double ex = nx - cx, ey = ny - cy;
                // The arc's midpoint is the chord midpoint shifted perpendicular to the chord by
                // chord length times bulge over two, which is the sagitta.
                double ccx = (cx + nx) / 2 + ey * e.BulgeAt(0, k) / 2;
                double ccy = (cy + ny) / 2 - ex * e.BulgeAt(0, k) / 2;
                far = Math.Max(far, (ccx - mx) * lx + (ccy - my) * ly);
            }
        }
        if (far < 0.01) return null;
        // The slope runs from the edge midpoint straight inward by far and rises grade times far;
        // for example, grade 0.05 over 6 m adds 0.3 m.
        return new SlabSlope
        {
            AX = R6(mx), AY = R6(my), BX = R6(mx + lx * far), BY = R6(my + ly * far),
            ZA = Math.Round(za, 9), ZB = Math.Round(za + grade * far, 9),
        };
    }

    /// <summary>
    /// Cuts a ramp into the RampSegments count of annular-sector sketches, each with its own slope
    /// along the centre radius; neighbouring pieces share Z values at their joints.
    /// </summary>
    public static List<SketchReq> RampSketches(RampReq r)
    {
        var (n, seg) = RampSegments(r);
        var result = new List<SketchReq>();
        double rm = (r.R1 + r.R2) / 2;
        // Rise per segment is a share of the rise per turn; with 3.6 m per turn and 30-degree
        // segments, each piece climbs 0.3 m.
        double rise = r.RisePerTurn * Math.Abs(seg) / 360.0;
        for (int s = 0; s < n; s++)
        {
            double t0 = (r.StartDeg + seg * s) * Math.PI / 180;
            double t1 = (r.StartDeg + seg * (s + 1)) * Math.PI / 180;
            // Góc nhỏ trước, góc lớn sau: hồ sơ luôn cùng chiều dù ram quay âm.
            double a0 = Math.Min(t0, t1), a1 = Math.Max(t0, t1);
            // Hồ sơ gồm hai cạnh hướng tâm và hai cạnh cung, toạ độ tương đối so với đỉnh đầu.
            double tanh = Math.Tan((a1 - a0) / 4);
            // The inner point at the smaller angle becomes the sketch origin, and every loop and
            // slope coordinate is stored relative to it.
            var (cx, cy) = RampPoint(r.R1, a0, r);
            var loop = new[] { (cx, cy), RampPoint(r.R2, a0, r), RampPoint(r.R2, a1, r), RampPoint(r.R1, a1, r) }
                .Select(q => (R6(q.Item1 - cx), R6(q.Item2 - cy))).ToList();
            // Bulges follow the loop edges in order: inner-to-outer radial (straight), outer arc
            // forward, outer-to-inner radial (straight), then the inner arc run backwards, hence
            // the negative last bulge.
            var seg0 = new List<double> { 0, Math.Round(tanh, 12), 0, Math.Round(-tanh, 12) };
            // The slope line uses the unsorted t0 and t1, so it climbs in the sweep direction and
            // its bulge hk keeps the sweep's sign.
            var pm = RampPoint(rm, t0, r);
            var pe = RampPoint(rm, t1, r);
            double hk = Math.Tan((t1 - t0) / 4);
            result.Add(new SketchReq
            {
                Fam = r.Fam, Type = r.Type, X = R6(cx), Y = R6(cy), Base = r.Base, BaseOff = 0,
                Loops = new List<IReadOnlyList<(double X, double Y)>> { loop },
                Bulges = new List<IReadOnlyList<double>> { seg0 },
                Slope = new SlabSlope
                {
                    // AX/AY, BX/BY là toạ độ tương đối so với đỉnh đầu của sketch.
                    AX = R6(pm.Item1 - cx), AY = R6(pm.Item2 - cy),
                    BX = R6(pe.Item1 - cx), BY = R6(pe.Item2 - cy),
                    Bulge = Math.Round(hk, 12),
                    ZA = Math.Round(r.Z0 + rise * s, 9),
                    ZB = Math.Round(r.Z0 + rise * (s + 1), 9),
                },
            });
        }
        return result;
    }

    /// <summary>
    /// Validates, builds and places the segments; a validation failure, or a placement result with
    /// an error or not done, is returned without a report.
    /// </summary>
    public static Result PlaceRamp(RampReq r)
    {
        var bad = CheckRamp(r);
        if (bad != null) return Result.Fail(bad);
        var parts = RampSketches(r);
        var placed = PlaceSketches(parts);
        if (placed.Error != null || !placed.Done) return placed;
        double turns = Math.Abs(r.SweepDeg) / 360;
        double total = r.RisePerTurn * turns;
        // The report gives the grade at the centre radius, which is gentler than the inner edge
        // checked in CheckRamp; for example, R1 2 m, R2 4 m and 3 m per turn give about 15.9 %.
        double midGrade = Math.Abs(r.RisePerTurn) / (2 * Math.PI * (r.R1 + r.R2) / 2);
        return new Result
        {
            Done = true, Ids = placed.Ids,
            Report = "Đã đặt ram xoắn " + N(parts.Count) + " đoạn, " + turns.ToString("0.##", Vn) + " vòng, lên " + (total * 1000).ToString("0", Vn)
                + " mm (dốc ở tim ram " + (midGrade * 100).ToString("0.##", Vn) + " %). Ctrl+Z để hoàn tác.",
        };
    }

    /// <summary>
    /// Removes slopes from the chosen sloped sketches in one undo step; missing ids, duplicates and
    /// elements without a slope are dropped first.
    /// </summary>
    public static Result ClearSlopes(IEnumerable<string> ids)
    {
        EnsureHooked();
        var svc = ElementService.Instance;
        var hit = (ids ?? Enumerable.Empty<string>()).Distinct(StringComparer.Ordinal).Select(svc.Doc.Get)
            .Where(e => e != null && e.IsSketch && e.Slope != null).ToList();
        if (hit.Count == 0)
            return Result.None("Không có sàn dốc nào trong các cấu kiện đang chọn.");

        // The family word in the label and report comes from the first hit only, even when several
        // families are selected.
        var word = WordOf(hit[0]!.Fam);
        var before = svc.Doc; var after = before.Clone();
        foreach (var e in hit) after.Set(e with { Slope = null });
        var err = CommitStep(before, after, "Bỏ đường dốc " + N(hit.Count) + " " + word);
        if (err != null) return Result.Fail(err);
        return new Result { Done = true, Ids = hit.Select(e => e.Id).ToList(), Report = "Đã bỏ đường dốc của " + N(hit.Count) + " " + word + ". Ctrl+Z để hoàn tác." };
    }

    /// <summary>
    /// Describes a slope as arc (with its radius) or straight, followed by its grade in percent and
    /// its height difference in millimetres.
    /// </summary>
    public static string SlopeText(SlabSlope s)
    {
        var shape = s.IsArc
            ? "cung bán kính " + s.Radius.ToString("0.###", Vn) + " m (mặt xoắn)"
            : "thẳng";
        return shape + ", dốc " + (s.Grade * 100).ToString("0.##", Vn) + " %, chênh cao " + ((s.ZB - s.ZA) * 1000).ToString("0", Vn) + " mm";
    }

    #endregion

    #region Cắt, kéo, tách

    /// <summary>Tâm và bán kính đường tròn của cung từ A tới B với độ cong <c>bu</c>.</summary>
    private static (double X, double Y, double R) ArcCircle(double ax, double ay, double bx, double by, double bu)
    {
        // The centre lies k chord lengths off the chord midpoint along the chord's left normal,
        // and bu must be non-zero. Example: bu = 1 is a half circle, k = 0, so the centre is the
        // chord midpoint.
        double k = (1 - bu * bu) / (4 * bu);
        double cx = (ax + bx) / 2 - (by - ay) * k;
        double cy = (ay + by) / 2 + (bx - ax) * k;
        return (cx, cy, Dist(cx, cy, ax, ay));
    }

    /// <summary>Hai cấu kiện cùng đường định vị: thẳng thì cùng đường thẳng và cùng chiều,
    /// cung thì cùng đường tròn và cùng chiều cong.</summary>
    private static bool SameCurve(BimElement e, BimElement n)
    {
        // Both elements are read with X2 and Y2 present, as the ! accesses here assume.
        double ax = e.X, ay = e.Y, bx = e.X2!.Value, by = e.Y2!.Value;
        if (!e.IsArc)
        {
            if (n.IsArc) return false;
            double dx = bx - ax, dy = by - ay;
            double L = Math.Sqrt(dx * dx + dy * dy);
            if (L < 1e-9) return false;
            // Gives the perpendicular distance of a point from the old infinite line, as a cross
            // product over the old length.
            double Off(double x, double y) => Math.Abs((x - ax) * dy - (y - ay) * dx) / L;
            // Cả hai đầu mới phải còn nằm trên đường thẳng cũ, và cùng chiều.
            if (Off(n.X, n.Y) >= TrimTol || Off(n.X2!.Value, n.Y2!.Value) >= TrimTol)
                return false;
            double ux = n.X2!.Value - n.X, uy = n.Y2!.Value - n.Y;
            // A positive dot product rejects a trim that would flip the member's direction.
            return ux * dx + uy * dy > 0;
        }
        // For arcs, an equal bulge sign plus a centre and radius matching within TrimTol puts the
        // new arc on the old circle, turning the same way.
        if (!n.IsArc || Math.Sign(n.Bulge) != Math.Sign(e.Bulge)) return false;
        var (ocx, ocy, ro) = ArcCircle(ax, ay, bx, by, e.Bulge);
        var (ncx, ncy, rn) = ArcCircle(n.X, n.Y, n.X2!.Value, n.Y2!.Value, n.Bulge);
        return Dist(ocx, ocy, ncx, ncy) < TrimTol && Math.Abs(ro - rn) < TrimTol;
    }

    /// <summary>Cắt, kéo đầu dầm, tường theo đường định vị của chúng: mỗi cấu kiện đổi
    /// một đầu, cả lệnh là một bước Hoàn tác.</summary>
    public static Result TrimEnds(IReadOnlyList<EndMove> list)
    {
        EnsureHooked();
        if (list == null || list.Count == 0) return Result.None("");
        var before = ElementService.Instance.Doc;
        var after = before.Clone();
        var lib = BuildingService.Instance.Doc;
        // Each entry keeps the original element, its trimmed version and which end moved, for the
        // hosted-opening pass below.
        var done = new List<(BimElement Old, BimElement Nn, bool EndA)>();
        foreach (var m in list)
        {
            var e = m == null ? null : before.Get(m.Id);
            // Any bad entry fails the whole command; nothing is committed, because the clone only
            // reaches CommitStep at the end.
            if (e == null) return Result.Fail("Cấu kiện không còn trong dự án.");
            var word = WordOf(e.Fam);
            if (!e.IsLine) return Result.Fail("Chỉ dầm, tường (đặt bằng 2 điểm) mới cắt, kéo được.");
            if (m.End != "a" && m.End != "b")
                return Result.Fail("Đầu cần cắt, kéo không rõ: " + m.End + ".");
            // An element may appear once, since a second move would overwrite the first.
            if (done.Any(c => c.Old.Id == e.Id))
                return Result.Fail("Mỗi " + word + " chỉ đổi 1 đầu trong 1 lệnh.");
            if (!double.IsFinite(m.X) || !double.IsFinite(m.Y))
                return Result.Fail("Toạ độ đầu mới không hợp lệ.");
            // Straight members keep bulge 0; arc members need a finite, non-zero bulge, and NaN
            // stands for a missing one.
            var bulge = e.IsArc ? (m.Bulge ?? double.NaN) : 0;
            if (e.IsArc && (!double.IsFinite(bulge) || Math.Abs(bulge) <= 1e-9))
                return Result.Fail("Thiếu độ cong mới của " + word + " cong.");
            if (!e.IsArc && m.Bulge is double kb && Math.Abs(kb) > 1e-9)
                return Result.Fail(Cap(word) + " thẳng không cắt, kéo thành cung được.");
            // Đầu không đổi (cả toạ độ lẫn độ cong) thì bỏ qua, cấu kiện giữ nguyên.
            bool endA = m.End == "a";
            double fx = endA ? e.X : e.X2!.Value, fy = endA ? e.Y : e.Y2!.Value;
            // An end that moves less than 1e-6 with the same bulge is skipped and does not count
            // in done.
            if (Dist(fx, fy, m.X, m.Y) < 1e-6 && Math.Abs(bulge - e.Bulge) < 1e-12) continue;
            var snapXY = SnapEnd(lib, null, m.X, m.Y);
            // WithEnd returns null, with the reason in no, when the new end is not accepted.
            var nn = WithEnd(e with { Bulge = NormBulge(bulge) }, endA, snapXY.X, snapXY.Y, snapXY.Grid, out string? no);
            if (nn == null) return Result.Fail(no!);
            // The trimmed member is compared with the original, so a trim may shorten or lengthen
            // a member but never move it off its line or circle.
            if (!SameCurve(e, nn))
                return Result.Fail(Cap(word) + " chỉ cắt, kéo theo đường định vị của nó (thẳng theo phương cũ, cung theo đường tròn cũ).");
            done.Add((e, nn, endA));
        }
        if (done.Count == 0) return Result.None("");
        foreach (var c in done) after.Set(c.Nn);

        // Cửa trên dầm, tường giữ khoảng cách tới đầu không đổi; ra ngoài đoạn mới thì từ chối.
        int hosted = 0;
        foreach (var c in done)
        {
            double begin = c.Old.PathLength, grew = c.Nn.PathLength;
            foreach (var h in before.All.Where(q => q.IsHosted && q.Host == c.Old.Id).ToList())
            {
                // HostT is measured from end A. Moving end B leaves it as is, while moving end A
                // shifts it so the distance to end B stays. Example: for a 6 m wall with a door at
                // 2 m, trimming end A to leave 5 m gives 5 − (6 − 2) = 1 m.
                double pos2 = c.EndA ? grew - (begin - h.HostT) : h.HostT;
                double half2 = HostedWidth(h) / 2;
                // The whole opening width must fit inside the new length, within 1e-6.
                if (pos2 < half2 - 1e-6 || pos2 > grew - half2 + 1e-6)
                    return Result.Fail(Cap(WordOf(h.Fam)) + " trên " + WordOf(c.Old.Fam) + " sẽ ra ngoài " + WordOf(c.Old.Fam) + " (" + (grew * 1000).ToString("N0", Vn) + " mm còn lại): cắt ngắn ít hơn, hoặc dời, xoá " + WordOf(h.Fam) + " trước.");
                var pt2 = HostPoint(c.Nn, pos2);
                after.Set(h with { HostT = Math.Round(pos2, 9), X = pt2.X, Y = pt2.Y, Rot = c.Nn.Rot });
                hosted++;
            }
        }
        var words = done.Select(c => WordOf(c.Old.Fam)).Distinct(StringComparer.Ordinal).ToList();
        var word1 = words.Count == 1 ? words[0] : "cấu kiện";
        var label = done.Count > 1 ? "Cắt, kéo về góc " + N(done.Count) + " " + word1 : "Cắt, kéo " + word1;
        var err = CommitStep(before, after, label);
        if (err != null) return Result.Fail(err);
        var lens = string.Join(", ", done.Select(c => (c.Nn.PathLength * 1000).ToString("N0", Vn) + " mm"));
        var ids = done.Select(c => c.Nn.Id).ToList();
        return new Result { Done = true, Ids = ids,
            Report = "Đã " + (done.Count > 1 ? "cắt, kéo " + N(done.Count) + " " + word1 + " về góc chung" : "cắt, kéo " + word1) + ": dài " + lens + (hosted > 0 ? ", " + N(hosted) + " cửa giữ chỗ" : "") + ". Ctrl+Z để hoàn tác." };
    }

    /// <summary>Tách dầm, tường tại một điểm trên đường định vị: nửa đầu giữ Id cũ, nửa sau
    /// mang Id mới cùng thuộc tính. Cửa phía sau điểm tách sang nửa sau, cửa nằm ngay
    /// điểm tách thì từ chối.</summary>
    public static Result SplitLine(string id, double x, double y)
    {
        EnsureHooked();
        var before = ElementService.Instance.Doc;
        var e = before.Get(id);
        if (e == null) return Result.Fail("Cấu kiện không còn trong dự án.");
        var word = WordOf(e.Fam);
        if (!e.IsLine) return Result.Fail("Chỉ dầm, tường (đặt bằng 2 điểm) mới tách được.");
        if (!double.IsFinite(x) || !double.IsFinite(y)) return Result.Fail("Điểm tách không hợp lệ.");
        double ax = e.X, ay = e.Y, bx = e.X2!.Value, by = e.Y2!.Value;
        double L = e.PathLength, bulgeAll = 0;
        double at, cu, cx, cy;
        if (!e.IsArc)
        {
            double dx = bx - ax, dy = by - ay, len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1e-9) return Result.Fail(Cap(word) + " quá ngắn.");
            // at is the signed distance of the projected click along the chord from A; a click
            // before A gives a negative value that the MinLength test rejects.
            at = ((x - ax) * dx + (y - ay) * dy) / len;
            if (Math.Abs((x - ax) * dy - (y - ay) * dx) / len > TrimTol)
                return Result.Fail("Điểm tách không nằm trên đường định vị của " + word + ".");
            // The split point is the foot of the perpendicular from the click, not the click
            // itself.
            cu = len; cx = ax + dx / len * at; cy = ay + dy / len * at;
        }
        else
        {
            var (mcx, mcy, r) = ArcCircle(ax, ay, bx, by, e.Bulge);
            // This is the arc's total included angle, signed like its bulge.
            bulgeAll = 4 * Math.Atan(e.Bulge);
            if (Math.Abs(Dist(x, y, mcx, mcy) - r) > TrimTol)
                return Result.Fail("Điểm tách không nằm trên đường định vị của " + word + ".");
            double a0 = Math.Atan2(ay - mcy, ax - mcx);
            double da = Math.Atan2(y - mcy, x - mcx) - a0;
            double twoPi = 2 * Math.PI;
            // cu is the angle from A to the click in the arc's turning direction, reduced to
            // 0..2π, or to −2π..0 for a negative bulge, so it can be compared with bulgeAll.
            cu = bulgeAll > 0 ? (da % twoPi + twoPi) % twoPi : -(((-da) % twoPi + twoPi) % twoPi);
            if (Math.Abs(cu) > Math.Abs(bulgeAll) + 1e-9)
                return Result.Fail("Điểm tách không nằm trên " + word + ".");
            // at becomes the arc length from A, and the split point is placed back onto the
            // circle.
            at = r * Math.Abs(cu); cx = mcx + r * Math.Cos(a0 + cu); cy = mcy + r * Math.Sin(a0 + cu);
        }
        // Both pieces must be at least MinLength along the path.
        if (at < MinLength || L - at < MinLength)
            return Result.Fail("Điểm tách cách đầu " + word + " dưới 50 mm: bấm xa đầu hơn.");

        var snap = SnapEnd(BuildingService.Instance.Doc, null, cx, cy);
        // Z is interpolated linearly by path length; for example, ZA 0 and ZB 0.6 split 2 m along
        // a 6 m member give 0.2.
        double zMid = Math.Round(e.ZA + (e.ZB - e.ZA) * at / L, 9);
        // Each half's bulge is the tangent of a quarter of its share of the included angle; a half
        // circle split at 60 degrees gives tan 15° and tan 30°.
        double bHead = e.IsArc ? Math.Tan(cu / 4) : 0, bTail = e.IsArc ? Math.Tan((bulgeAll - cu) / 4) : 0;
        string newId;
        do { newId = BimElement.NewId(); } while (before.Get(newId) != null);
        // The first half keeps the original id and start point; its end moves to the snapped
        // point, and its end offset resets.
        var a1 = e with
        {
            X2 = R6(snap.X), Y2 = R6(snap.Y), Grid2 = snap.Grid == null ? null : new List<string>(snap.Grid),
            Bulge = NormBulge(bHead), EndOff = 0, ZB = zMid, Rot = Deg(snap.X - ax, snap.Y - ay),
        };
        // The second half starts at the snapped point and keeps the original end; its start offset
        // resets and Jo is cleared.
        var a2 = e with
        {
            Id = newId, X = R6(snap.X), Y = R6(snap.Y), Grid = snap.Grid == null ? null : new List<string>(snap.Grid),
            Bulge = NormBulge(bTail), StartOff = 0, ZA = zMid,
            Rot = Deg(bx - snap.X, by - snap.Y), Jo = null,
        };
        // Mỗi nửa cung vẫn phải qua kiểm tra cung.
        var pre = CheckArc(a1.Span, a1.Bulge, word) ?? CheckArc(a2.Span, a2.Bulge, word);
        if (pre != null) return Result.Fail(pre);
        // Openings are placed against the first half's length after snapping, not against the raw
        // split distance.
        double len1 = a1.PathLength;
        var hostedCopies = new List<BimElement>();
        foreach (var h in before.All.Where(q => q.IsHosted && q.Host == e.Id).ToList())
        {
            double pos = h.HostT, half = HostedWidth(h) / 2;
            // Openings wholly in the first half stay put. Those wholly in the second half move to
            // the new id, with HostT measured from its start. Any opening across the split fails
            // the command.
            if (pos + half <= len1 + 1e-6) continue;
            if (pos - half >= len1 - 1e-6)
            {
                var pt = HostPoint(a2, pos - len1);
                hostedCopies.Add(h with { Host = newId, HostT = Math.Round(pos - len1, 9), X = pt.X, Y = pt.Y, Rot = a2.Rot });
                continue;
            }
            return Result.Fail(Cap(WordOf(h.Fam)) + " nằm ngay chỗ tách: tách chỗ khác, hoặc dời " + WordOf(h.Fam) + " trước.");
        }
        var after = before.Clone();
        after.Set(a1);
        after.Set(a2);
        foreach (var c in hostedCopies) after.Set(c);
        var err = CommitStep(before, after, "Tách " + word);
        if (err != null) return Result.Fail(err);
        // Phases and task links are copied to the new half after the commit; their counts only
        // change the report.
        int phases = CopyPhases(new List<(string Src, string Dst)> { (e.Key, a2.Key) });
        int linked = ElementTaskLinks.CopyLinks(new List<(string Src, string Dst)> { (e.Id, newId) });
        return new Result
        {
            Done = true, Ids = new List<string> { e.Id, newId },
            Report = "Đã tách " + word + " thành 2 đoạn: " + (len1 * 1000).ToString("N0", Vn) + " mm và " + (a2.PathLength * 1000).ToString("N0", Vn) + " mm"
                + (snap.Grid != null ? ", chỗ tách bám giao trục" : "") + (hostedCopies.Count > 0 ? ", " + N(hostedCopies.Count) + " cửa sang đoạn sau" : "")
                + (phases > 0 ? ", đoạn sau giữ giai đoạn" : "") + (linked > 0 ? ", đoạn sau giữ liên kết tiến độ" : "")
                + ". Ctrl+Z để hoàn tác.",
        };
    }

    #endregion

    private static string FlipJust(string yj) => FlipYJust(yj);

    /// <summary>
    /// Mirrors a loop across the X axis by negating Y. The first vertex stays first and the rest
    /// are reversed, so the loop keeps its winding. Example: (0,0),(1,0),(1,1) becomes
    /// (0,0),(1,−1),(1,0).
    /// </summary>
    private static IReadOnlyList<(double X, double Y)> FlipLoop(IReadOnlyList<(double X, double Y)> L)
    {
        var list = new List<(double X, double Y)>(L.Count);
        if (L.Count == 0) return list;
        list.Add((L[0].X, R6(-L[0].Y)));
        for (int i = L.Count - 1; i >= 1; i--) list.Add((L[i].X, R6(-L[i].Y)));
        return list;
    }

    /// <summary>Dời, xoay trên mặt bằng rồi cộng dời đứng <c>Tz</c> vào cao độ đáy, và vào
    /// cao độ đỉnh khi cấu kiện có đỉnh.</summary>
    private static BimElement ApplyXf(GridSnap g, BimElement e, Xf f, bool fresh)
    {
        var b = ApplyXy(g, e, f, fresh);
        // A vertical move below 1e-9 is ignored, and the plan-only result is returned.
        if (Math.Abs(f.Tz) < 1e-9) return b;
        return b with
        {
            BaseOff = Math.Round(b.BaseOff + f.Tz, 9),
            TopOff = b.Top.Length > 0 ? Math.Round(b.TopOff + f.Tz, 9) : b.TopOff,
        };
    }
}
