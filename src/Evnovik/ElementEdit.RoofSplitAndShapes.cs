using System;
using System.Collections.Generic;
using System.Linq;

namespace GalvoFen.Evnovik;

public static partial class ElementEdit
{
    /// <summary>Tách mái tại một góc lõm thành 2 mái theo đường kéo dài của cạnh <paramref name="edge"/> (0-dựa); ghi lùi được.</summary>
    public static Result SplitRoofAtReentrant(string id, int edge, IReadOnlyList<IReadOnlyList<RoofEdge>>? re = null)
    {
        EnsureHooked();
        var doc = ElementService.Instance.Doc;
        var e = doc.Get(id);
        if (e == null || !IsRoof(e)) return Result.Fail("Chọn đúng 1 mái.");
        var word = WordOf(e.Fam);
        if (re != null && CheckRoof(e, re) is { } reErr) return Result.Fail(reErr);
        // Edge settings passed in re replace the stored ones only after CheckRoof has passed;
        // EdgeIds are refreshed so every later index lines up with the current sketch.
        e = e with { RoofE = re is not null ? BimElement.PackRoof(re) : e.RoofE, EdgeIds = EdgeIdsOf(e) };
        var ids = e.EdgeIds;
        var line = RoofSplitLine(e, edge);
        if (!line.OK) return Result.Fail(line.Err);
        var P = e.Sketch[0];
        int n = P.Count;
        var B = e.BulgesOf(0);
        var E = Enumerable.Range(0, n).Select(k => new SplitEdge(P[k], B[k], ids[0][k], e.RoofOf(0)[k])).ToList();
        // The re-entrant vertex is the corner of the gable on this edge; RoofSplitLine has already
        // failed when there is none.
        int vx = RoofReentrantGables(e).First(q => q.Edge == edge).Vertex;
        int g = line.Start, h = line.End;
        // Các cạnh gốc từ đỉnh a tới trước đỉnh b, đi theo chiều vòng.
        List<SplitEdge> ChordOf(int a, int b) { var r = new List<SplitEdge>(); for (int k = a; k != b; k = (k + 1) % n) r.Add(E[k]); return r; }
        // The cut edge gets an id one above the largest existing id, so it cannot collide with any
        // edge id already in use.
        int newEdge = MaxEdgeId(ids) + 1;
        var Rs = new RoofEdge { Defines = false, Overhang = 0.0 };
        List<SplitEdge> B1, B2;
        var p = line.Q;
        // Re-entrant case where the split line lands on a vertex h: each piece is the chord
        // between vx and h, closed by a new edge carrying id newEdge with Defines false and zero
        // overhang, so the cut does not become an eave.
        if (h >= 0) { B1 = ChordOf(vx, h); B1.Add(new SplitEdge(P[h], 0, newEdge, Rs)); B2 = ChordOf(h, vx); B2.Add(new SplitEdge(P[vx], 0, newEdge, Rs)); }
        else
        {
            // A split point on an arc edge would need the bulge recomputed for each half, so arc
            // edges are refused here instead of being cut straight.
            if (Math.Abs(E[g].Bu) > 1e-9) return Result.Fail("Đường chia gặp cạnh cung: chưa chia mái được.");
            B1 = ChordOf(vx, g); B1.Add(E[g] with { Bu = 0 }); B1.Add(new SplitEdge(p, 0, newEdge, Rs));
            B2 = new List<SplitEdge> { E[g] with { A = p, Bu = 0 } };
            B2.AddRange(ChordOf((g + 1) % n, vx));
            B2.Add(new SplitEdge(P[vx], 0, newEdge, Rs));
        }
        // MergeChord runs before the count check, so collinear runs along the new edge are merged
        // before deciding whether a piece has at least 3 edges.
        MergeChord(B1, newEdge); MergeChord(B2, newEdge);
        if (B1.Count < 3 || B2.Count < 3) return Result.Fail("Đường chia theo cạnh " + (edge + 1) + " tạo mảnh mái quá nhỏ.");
        var L1 = Tess(B1); var L2 = Tess(B2);
        double a1 = Math.Abs(SignedArea(L1)), a2 = Math.Abs(SignedArea(L2));
        // The area check runs on the tessellated loops, so arcs count: a piece under 1e-4 m² is
        // refused even when it has 3 or more edges.
        if (a1 < 1e-4 || a2 < 1e-4) return Result.Fail("Đường chia theo cạnh " + (edge + 1) + " tạo mảnh mái quá nhỏ.");
        var back1 = new List<int>(); var back2 = new List<int>();
        for (int c = 1; c < e.Sketch.Count; c++)
        {
            var hole = e.Sketch[c];
            if (hole.Count < 3) continue;
            var hc = (hole.Average(q => q.X), hole.Average(q => q.Y));
            (InLoop(L1, hole[0]) || InLoop(L1, hc) ? back1 : back2).Add(c);
        }
        // The larger piece keeps the original id, so links to the roof stay with the bigger part;
        // on equal areas B1 is kept.
        bool keepA = a1 >= a2;
        var Lk = keepA ? B1 : B2; var ns = keepA ? B2 : B1;
        var backK = keepA ? back1 : back2; var backN = keepA ? back2 : back1;
        var docN = doc.Clone();
        var nid = BimElement.NewId();
        while (docN.Get(nid) != null) nid = BimElement.NewId();
        var self = RoofPiece(e, Lk, backK, e.Id, true);
        // The new piece gets Jo cleared; only the kept piece keeps the original Jo value.
        var other = RoofPiece(e, ns, backN, nid, false) with { Jo = null };
        docN.Set(self); docN.Set(other);
        // Elements that are not roofs and attach their top to the old roof now also attach to the
        // new roof, so walls under either half stay attached.
        foreach (var a in docN.All.Where(x => x.Fam != "roof" && x.IsAttached && x.AttTop.Contains(e.Id)).ToList())
            docN.Set(a with { AttTop = BimElement.PackAtt(a.AttTop.Concat(new[] { nid }), a.Id) });
        var rc = CommitStep(doc, docN, "Chia " + word + " tại góc lõm");
        if (rc != null) return Result.Fail(rc);
        // Phases are copied only after the commit succeeds; a failed commit leaves phases
        // unchanged.
        int nph = CopyPhases(new List<(string, string)> { (e.Key, other.Key) });
        return new Result
        {
            Done = true, Ids = new List<string> { e.Id, nid },
            Report = "Đã chia " + word + " thành 2 " + word + " theo đường kéo dài của cạnh " + (edge + 1) + " (đầu hồi ở góc lõm); 2 " + word + " nối giao như cấu kiện kề"
                + (nph > 0 ? ", " + word + " mới giữ giai đoạn của " + word + " cũ" : "") + ". Ctrl+Z để hoàn tác.",
        };
    }

    /// <summary>Một nhánh của mái đã chia: cạnh của nó lấy từ bản gốc (bulge, defines, overhang) và giữ danh tính của cạnh đấy; gốc local dời về đỉnh đầu của nhánh.</summary>
    private static BimElement RoofPiece(BimElement e, List<SplitEdge> L, List<int> hs, string id, bool keep)
    {
        // Only the kept piece looks for the edge starting at the local origin and starts its loop
        // there; this keeps X, Y and Grid unchanged when that vertex survives.
        int st = keep ? L.FindIndex(x => Math.Abs(x.A.X) < 1e-9 && Math.Abs(x.A.Y) < 1e-9) : -1;
        if (st < 0) st = 0;
        var r = L.Skip(st).Concat(L.Take(st)).ToList();
        var q0 = r[0].A;
        var loops = new List<IReadOnlyList<(double, double)>> { r.Select(x => Rd((x.A.X - q0.X, x.A.Y - q0.Y))).ToList() };
        var bulges = new List<IReadOnlyList<double>> { r.Select(x => x.Bu).ToList() };
        var res = new List<IReadOnlyList<RoofEdge>> { r.Select(x => x.R).ToList() };
        var cids = new List<IReadOnlyList<int>> { r.Select(x => x.Id).ToList() };
        var ids = EdgeIdsOf(e);
        foreach (int k in hs) { loops.Add(e.Sketch[k].Select(q => Rd((q.X - q0.X, q.Y - q0.Y))).ToList()); bulges.Add(e.BulgesOf(k)); res.Add(e.RoofOf(k)); cids.Add(ids[k].ToList()); }
        // When the start point moves off the origin, the element position moves to that point in
        // world space and Grid is cleared, since the old grid anchor no longer matches.
        var w0 = RoofWorld(e.X, e.Y, e.Rot, q0); bool same = Math.Abs(q0.X) < 1e-9 && Math.Abs(q0.Y) < 1e-9;
        return e with
        {
            Id = id, X = same ? e.X : R6(w0.X), Y = same ? e.Y : R6(w0.Y),
            Grid = same ? e.Grid : null,
            Sketch = loops, SketchB = BimElement.PackBulges(bulges), RoofE = BimElement.PackRoof(res), EdgeIds = cids,
        };
    }

    /// <summary>Kiểm hồ sơ sửa điểm trước khi ghi: null là ổn, còn chuỗi là lỗi.</summary>
    public static string? CheckShape(SlabShape? s)
    {
        if (s is null) return null;
        if (s.Points.Count > ShapeMaxPoints) return "Quá nhiều điểm sửa (tối đa " + N(ShapeMaxPoints) + ").";
        if (s.Points.Any(p => !double.IsFinite(p.X) || !double.IsFinite(p.Y) || !double.IsFinite(p.Z))) return "Điểm sửa không hợp lệ.";
        if (s.Points.Any(p => Math.Abs(p.Z) > 100)) return "Cao độ điểm sửa phải trong khoảng cộng trừ 100 m.";
        // Each line must join two different existing points; indices are zero-based, in the range
        // [0, Points.Count).
        if (s.Lines.Any(l => l.From == l.To || l.From < 0 || l.To < 0 || l.From >= s.Points.Count || l.To >= s.Points.Count)) return "Đường chia không hợp lệ.";
        // The pairwise check is O(n²); ShapeMaxPoints above limits how much work it does.
        for (int i = 0; i < s.Points.Count; i++)
            for (int j = i + 1; j < s.Points.Count; j++)
                if (Dist(s.Points[i].X, s.Points[i].Y, s.Points[j].X, s.Points[j].Y) < 0.005) return "Có 2 điểm sửa trùng nhau (cách dưới 5 mm).";
        return null;
    }

    /// <summary>Dán hồ sơ sửa điểm vào một sàn đã đặt: tự kiểm, ghi lùi được.</summary>
    public static Result SetShape(string id, SlabShape? s)
    {
        EnsureHooked();
        var svc = ElementService.Instance;
        var e = svc.Doc.Get(id);
        if (e == null) return Result.Fail("Sàn không còn trong dự án.");
        var word = WordOf(e.Fam);
        if (!e.IsSketch) return Result.Fail("Chỉ cấu kiện đặt bằng phác (sàn) mới sửa điểm được.");
        // A flat shape is stored as null, so flat and cleared mean the same thing.
        if (s is { IsFlat: true }) s = null;
        if (s is not null && IsGridCeilingEl(e)) return Result.Fail(GridShapeMsg);
        var err = CheckShape(s);
        if (err != null) return Result.Fail(err);
        // If nothing changed, no step is written. When a slope is still present, setting the same
        // shape still writes a step, because a non-null shape clears the slope.
        if (Equals(e.Shape, s) && (s is null || e.Slope is null)) return Result.None(""); // giữ nguyên: khỏi ghi
        var before = svc.Doc;
        var doc = before.Clone();
        // Shape and slope are exclusive: setting a shape drops the slope, while clearing the shape
        // keeps the slope as it was.
        doc.Set(e with { Shape = s, Slope = s is not null ? null : e.Slope });
        var rc = CommitStep(before, doc, s == null ? "Bỏ sửa điểm " + word : "Sửa điểm " + word);
        if (rc != null) return Result.Fail(rc);
        // Points on an existing sketch vertex are not counted as added.
        int added = s == null ? 0 : s.Points.Count(p => !IsVertex(e, p.X, p.Y));
        return new Result
        {
            Done = true, Ids = new List<string> { id },
            Report = s == null ? "Đã bỏ điểm sửa, " + word + " phẳng lại. Ctrl+Z để hoàn tác."
                : "Đã sửa điểm " + word + " (" + N(added) + " điểm thêm, " + N(s.Lines.Count) + " đường chia, cao độ từ " + (s.ZMin * 1000).ToString("0", Vn) + " tới " + (s.ZMax * 1000).ToString("0", Vn) + " mm). Ctrl+Z để hoàn tác."
        };
    }

    /// <summary>Bỏ điểm sửa của một loạt sàn, gộp một bước ghi lùi được.</summary>
    public static Result ClearShapes(IEnumerable<string> ids)
    {
        EnsureHooked();
        var svc = ElementService.Instance;
        // Duplicate ids are removed with ordinal comparison; missing elements, elements that are
        // not sketches, and sketches without a shape are skipped.
        var hits = (ids ?? Enumerable.Empty<string>()).Distinct(StringComparer.Ordinal).Select(svc.Doc.Get).Where(e => e != null && e.IsSketch && e.Shape != null).ToList()!;
        if (hits.Count == 0) return Result.None("Không có sàn sửa điểm nào trong các cấu kiện đang chọn.");
        var word = WordOf(hits[0]!.Fam);
        var before = svc.Doc;
        var doc = before.Clone();
        foreach (var h in hits) doc.Set(h! with { Shape = null });
        var rc = CommitStep(before, doc, "Bỏ sửa điểm " + N(hits.Count) + " " + word);
        if (rc != null) return Result.Fail(rc);
        return new Result { Done = true, Ids = hits.Select(e => e!.Id).ToList(), Report = "Đã bỏ điểm sửa của " + N(hits.Count) + " " + word + ". Ctrl+Z để hoàn tác." };
    }

    /// <summary>Điểm (x, y) có trùng một đỉnh phác của cấu kiện không.</summary>
    public static bool IsVertex(BimElement e, double x, double y) => e.Sketch != null && e.Sketch.Any(L => L.Any(q => Dist(q.X, q.Y, x, y) < 1e-6));

    /// <summary>Độ dốc (SlabSlope) thành dạng điểm sửa: mỗi đỉnh phác là một điểm sửa tại chính cao độ mặt dốc ở đó.</summary>
    public static SlabShape? ShapeFromSlope(BimElement? e)
    {
        if (e is null || e.Slope is null || !e.IsSketch) return null;
        var pts = new List<(double X, double Y, double Z)>();
        foreach (var L in e.Sketch)
            foreach (var q in L) pts.Add((q.X, q.Y, Math.Round(e.Slope.HeightAt(q.X, q.Y), 9)));
        return new SlabShape { Points = pts };
    }

    /// <summary>Hồ sơ sửa điểm đưa về gốc mới (ax, ay) sau khi đỉnh (loop, index) của phác được dời tới (x, y) ("move") hoặc bị xoá; "insert" chỉ đưa về gốc mới. null nếu không còn điểm sửa hoặc hồ sơ phẳng.</summary>
    private static SlabShape? ShapeAfterVertex(BimElement e, string op, int loop, int index, double ax, double ay, double x, double y)
    {
        // Points are first moved to the new origin (ax, ay), so the vertex lookup below uses that
        // same frame.
        var sh = e.ShapeRebased(ax, ay, e.Rot);
        if (sh is null || op == "insert") return sh;
        double rad = e.Rot * Math.PI / 180.0, c = Math.Cos(rad), sn = Math.Sin(rad);
        (double X, double Y) ToLocal(double px, double py)
        {
            double dx = px - ax, dy = py - ay;
            return (Rd(dx * c + dy * sn), Rd(-dx * sn + dy * c));
        }
        var a = e.Sketch[loop][index];
        // The old vertex goes to world space through the element's own origin and rotation, then
        // to the new frame.
        double wx = e.X + a.X * c - a.Y * sn, wy = e.Y + a.X * sn + a.Y * c;
        var ta = ToLocal(wx, wy);
        int k = -1;
        for (int i = 0; i < sh.Points.Count; i++) if (Dist(sh.Points[i].X, sh.Points[i].Y, ta.X, ta.Y) < 1e-6) { k = i; break; }
        // If no shape point sits on the vertex, the rebased shape is returned unchanged.
        if (k < 0) return sh;
        var P = sh.Points.ToList();
        if (op == "move")
        {
            // Vertex 0 of loop 0 is the local origin after the move, so it is pinned to (0, 0) to
            // avoid rounding drift.
            var tx = (loop == 0 && index == 0) ? (0.0, 0.0) : ToLocal(x, y);
            P[k] = (tx.Item1, tx.Item2, P[k].Z);
            return sh with { Points = P };
        }
        P.RemoveAt(k);
        // Lines that touch the removed point are dropped, and indices above k shift down by one to
        // keep the remaining lines valid.
        var Ls = sh.Lines!.Where(l => l.From != k && l.To != k).Select(l => (l.From > k ? l.From - 1 : l.From, l.To > k ? l.To - 1 : l.To)).ToList();
        var ns = new SlabShape { Points = P, Lines = Ls };
        return ns.Points.Count == 0 || ns.IsFlat ? null : ns;
    }

    /// <summary>Diện tích có dấu của đa giác (dương khi đỉnh đi ngược chiều kim đồng hồ).</summary>
    public static double SignedArea(IReadOnlyList<(double X, double Y)> P)
    {
        double s = 0;
        // Shoelace sum; for example the unit square (0,0),(1,0),(1,1),(0,1) gives 2, so the area
        // is 1.
        for (int i = 0; i < P.Count; i++) { var a = P[i]; var b = P[(i + 1) % P.Count]; s += a.X * b.Y - b.X * a.Y; }
        return s / 2.0;
    }

    private static bool SegCross((double X, double Y) a, (double X, double Y) b, (double X, double Y) c, (double X, double Y) d)
    {
        double d1 = Cross(c, d, a), d2 = Cross(c, d, b), d3 = Cross(a, b, c), d4 = Cross(a, b, d);
        // This is a strict crossing test with a 1e-12 tolerance: touching at an endpoint or
        // collinear overlap does not count.
        return (d1 > 1e-12 && d2 < -1e-12 || d1 < -1e-12 && d2 > 1e-12) && (d3 > 1e-12 && d4 < -1e-12 || d3 < -1e-12 && d4 > 1e-12);
    }

    /// <summary>Tự cắt tức là ít nhất 2 cạnh không kề cắt nhau (cạnh kề cắt ở đầu mút nên không tính).</summary>
    private static bool SelfCross(IReadOnlyList<(double X, double Y)> P)
    {
        int n = P.Count;
        for (int i = 0; i < n; i++)
            for (int j = i + 1; j < n; j++)
                if (j != i + 1 && !(i == 0 && j == n - 1) && SegCross(P[i], P[(i + 1) % n], P[j], P[(j + 1) % n])) return true;
        return false;
    }

    /// <summary>Điểm có nằm trong đa giác không (tia ngang xuyên số lần).</summary>
    private static bool Inside((double X, double Y) p, IReadOnlyList<(double X, double Y)> P)
    {
        bool inside = false;
        for (int i = 0, j = P.Count - 1; i < P.Count; j = i++)
            if (P[i].Y > p.Y != P[j].Y > p.Y && p.X < (P[j].X - P[i].X) * (p.Y - P[i].Y) / (P[j].Y - P[i].Y) + P[i].X) inside = !inside;
        return inside;
    }

    /// <summary>Hai đa giác có cắt cạnh nhau không (đặt lỗ chồng lên lỗ).</summary>
    private static bool LoopsCross(IReadOnlyList<(double X, double Y)> A, IReadOnlyList<(double X, double Y)> B)
    {
        for (int i = 0; i < A.Count; i++)
            for (int j = 0; j < B.Count; j++)
                if (SegCross(A[i], A[(i + 1) % A.Count], B[j], B[(j + 1) % B.Count])) return true;
        return false;
    }

    /// <summary>Kiểm một biên dạng (các vòng trong mặt local): vòng 0 là mép ngoài phải có ít nhất 3 đỉnh, đủ diện tích và không tự cắt; các vòng sau là lỗ phải nằm hẳn trong mép, không tự cắt, không cắt cạnh, không chồng nhau. Null là ổn, còn chuỗi là lỗi; <c>word</c> là tên cấu kiện để báo lỗi.</summary>
    public static string? CheckSketch(IReadOnlyList<IReadOnlyList<(double X, double Y)>> loops, string word)
        => CheckSketchB(loops, null, word);

    /// <summary>CheckSketch có cung (bulges null = toàn cạnh thẳng): gập mỗi vòng thành đa giác rồi mới kiểm.</summary>
    public static string? CheckSketchB(IReadOnlyList<IReadOnlyList<(double X, double Y)>> loops, IReadOnlyList<IReadOnlyList<double>>? bulges, string word)
    {
        if (loops == null || loops.Count == 0 || loops[0].Count < 3) return "Biên dạng " + word + " cần ít nhất 3 đỉnh.";
        if (loops.Any(L => L.Any(q => !double.IsFinite(q.X) || !double.IsFinite(q.Y)))) return "Đỉnh của biên dạng không hợp lệ.";
        var B = FitBulges(loops, bulges);
        // A bulge magnitude above 50 is rejected before tessellation as an arc that is close to a
        // full circle.
        if (B.Any(b => b.Any(v => Math.Abs(v) > 50))) return "Cung gần kín cả vòng tròn: vẽ thành 2 cung.";
        var @in = loops;
        loops = loops.Select((L, k) => TessB(L, B[k])).ToList();
        var P = loops[0];
        // The area uses the original loop with its arcs, not the tessellated polygon; the outline
        // needs at least 0.01 m².
        if (Math.Abs(SignedAreaB(@in[0], B[0])) < 0.01) return "Biên dạng " + word + " quá nhỏ hoặc các đỉnh thẳng hàng (diện tích dưới 0,01 m²).";
        if (SelfCross(P)) return "Biên dạng " + word + " tự cắt: các cạnh không được cắt nhau.";
        for (int h = 1; h < loops.Count; h++)
        {
            var hole = loops[h];
            if (@in[h].Count < 3 || Math.Abs(SignedAreaB(@in[h], B[h])) < 1e-4) return "Lỗ " + h + " của " + word + " cần ít nhất 3 đỉnh.";
            if (SelfCross(hole)) return "Lỗ " + h + " của " + word + " tự cắt.";
            if (!hole.All(q => Inside(q, P))) return "Lỗ " + h + " nằm ngoài biên dạng " + word + ".";
            if (LoopsCross(hole, P)) return "Lỗ " + h + " cắt cạnh biên dạng " + word + ".";
            for (int k = 1; k < h; k++)
                if (LoopsCross(hole, loops[k]) || Inside(hole[0], loops[k]) || Inside(loops[k][0], hole)) return "Lỗ " + h + " chồng lên lỗ " + k + " của " + word + ".";
        }
        return null;
    }

    private static (double X, double Y) SketchCenter(BimElement e)
    {
        var p = e.Sketch![0];
        double rad = e.Rot * Math.PI / 180.0, c = Math.Cos(rad), s = Math.Sin(rad);
        double cx = 0, cy = 0;
        // The average of vertex positions in world space, not the area centroid; it is undefined
        // for an empty loop.
        foreach (var q in p) { cx += e.X + q.X * c - q.Y * s; cy += e.Y + q.X * s + q.Y * c; }
        return (cx / p.Count, cy / p.Count);
    }
}
