using System;
using System.Collections.Generic;
using System.Linq;

namespace GalvoFen.Evnovik;

public static partial class ElementEdit
{
    /// <summary>Edge ids after a vertex insert/delete: an inserted edge gets a fresh id; reversed loops get their ids reversed.</summary>
    internal static IReadOnlyList<IReadOnlyList<int>>? EdgeIdsAfterVertex(BimElement e, string op, int loop, int index, IReadOnlyList<bool> rev)
    {
        var ids = EdgeIdsOf(e);
        if (ids == null) return null;
        if (loop >= 0 && loop < ids.Count)
        {
            var L = ids[loop]; int n = L.Count;
            // The new edge follows the split edge at index+1 and gets one id above every id in
            // every loop, so ids stay unique across loops.
            if (op == "insert" && index >= 0 && index < n) L.Insert(index + 1, MaxEdgeId(ids) + 1);
            else if (op == "delete" && index >= 0 && index < n && n > 3) L.RemoveAt(index);
        }
        for (int k = 0; k < ids.Count && k < rev.Count; k++) if (rev[k]) ids[k] = EdgesReversed(ids[k]);
        return ids;
    }
    /// <summary>Edge ids of a mirrored element: every loop reversed.</summary>
    internal static IReadOnlyList<IReadOnlyList<int>>? EdgeIdsMirrored(BimElement e)
    {
        var ids = EdgeIdsOf(e);
        if (ids == null) return null;
        return ids.Select(L => (IReadOnlyList<int>)EdgesReversed(L)).ToList();
    }
    /// <summary>Edge ids of the outer loop only.</summary>
    internal static IReadOnlyList<IReadOnlyList<int>>? EdgeIdsOuterOnly(BimElement e)
    {
        var ids = EdgeIdsOf(e);
        if (ids == null || ids.Count <= 0) return null;
        return new List<IReadOnlyList<int>> { ids[0] };
    }
    /// <summary>Edge ids with new loops appended: each new loop's edges get fresh ids after the current maximum.</summary>
    internal static IReadOnlyList<IReadOnlyList<int>>? EdgeIdsAdded(BimElement e, IEnumerable<int> counts)
    {
        var ids = EdgeIdsOf(e);
        if (ids == null) return null;
        int next = MaxEdgeId(ids);
        var res = ids.Select(L => (IReadOnlyList<int>)L).ToList();
        // The ids are taken in order above the current maximum. For example, with maximum 7 and
        // counts [3, 4], the new loops get 8–10 and 11–14, and a count of zero adds an empty loop.
        foreach (var count in counts) res.Add(Enumerable.Range(0, count).Select(_ => ++next).ToList());
        return res;
    }
    /// <summary>Roof re-key when the boundary changes: an edge keeps the id and roof of the old edge given in `ids`,
    /// else of an old edge it lies on (within RoofKeepTol); any other edge gets RoofEdge.Default and a fresh id.</summary>
    internal static (IReadOnlyList<IReadOnlyList<RoofEdge>>?, IReadOnlyList<IReadOnlyList<int>>?) RoofKeep(BimElement old, double x, double y, double rot, IReadOnlyList<IReadOnlyList<(double X, double Y)>> loops, IReadOnlyList<IReadOnlyList<int?>>? ids = null)
    {
        var oldIds = EdgeIdsOf(old);
        if (oldIds == null || old.Sketch == null) return (null, null);
        var oldMap = new Dictionary<int, ((double X, double Y) P, (double X, double Y) Q, bool arc, RoofEdge R)>();
        var kept = new List<int>();
        for (int i = 0; i < old.Sketch.Count; i++)
        { var P = old.Sketch[i]; for (int j = 0; j < P.Count; j++)
          { int oid = oldIds[i][j];
            // Holes are tagged by loop index (i > 0); that flag is compared against the new loop's
            // index in the geometric match, so a hole edge is matched only to an old hole edge and
            // an outer edge only to an old outer edge.
            oldMap[oid] = (RoofWorld(old.X, old.Y, old.Rot, P[j]), RoofWorld(old.X, old.Y, old.Rot, P[(j + 1) % P.Count]), i > 0, old.RoofAt(i, j)); kept.Add(oid); } }
        int nextId = MaxEdgeId(oldIds) + 1; var used = new HashSet<int>();
        var outIds = loops.Select(L => new int[L.Count]).ToList();
        var outRoof = loops.Select(L => Enumerable.Repeat(RoofEdge.Default, L.Count).ToArray()).ToList();
        for (int l = 0; l < loops.Count; l++)
        {
            var loopIds = ids != null && l < ids.Count ? ids[l] : null;
            // Explicit ids are honoured only when the id list is exactly as long as the loop.
            // Otherwise the whole loop falls back to geometric matching.
            if (loopIds != null && loopIds.Count == loops[l].Count)
            for (int i = 0; i < loops[l].Count; i++)
                if (loopIds[i] is int oid && oldMap.TryGetValue(oid, out var o))
                { outIds[l][i] = used.Add(oid) ? oid : nextId++; outRoof[l][i] = o.R; }
        }
        for (int l = 0; l < loops.Count; l++)
        { var L = loops[l];
          for (int i = 0; i < L.Count; i++)
            if (outIds[l][i] == 0)
            { var A = RoofWorld(x, y, rot, L[i]); var B = RoofWorld(x, y, rot, L[(i + 1) % L.Count]);
              var mid = ((A.Item1 + B.Item1) / 2, (A.Item2 + B.Item2) / 2);
              int best = 0;
              foreach (var k in kept)
              { var o = oldMap[k]; if (o.arc != l > 0) continue;
                double len = Dist(o.P.X, o.P.Y, o.Q.X, o.Q.Y); if (len < 1e-9) continue;
                if (hkp(A, o.P, o.Q, out _) <= RoofKeepTol && hkp(B, o.P, o.Q, out _) <= RoofKeepTol)
                { hkp(mid, o.P, o.Q, out var t);
                  // The midpoint's parameter must fall within the old segment, widened by
                  // RoofKeepTol at each end (tolerance divided by length turns a distance into a
                  // parameter). For example, a 10 m edge with a 0.01 tolerance accepts t from
                  // -0.001 to 1.001.
                  if (t >= -RoofKeepTol / len && t <= 1 + RoofKeepTol / len) { best = k; break; } } }
              // When two new edges claim the same old edge, as when an edge is split in two, the
              // first keeps the old id and the rest get fresh ids. All of them inherit the old
              // roof.
              if (best != 0) { outIds[l][i] = used.Add(best) ? best : nextId++; outRoof[l][i] = oldMap[best].R; }
              else outIds[l][i] = nextId++;
            }
        }
        return (BimElement.PackRoof(outRoof.Select(r => (IReadOnlyList<RoofEdge>)r.ToList())),
                outIds.Select(r => (IReadOnlyList<int>)r.ToList()).ToList());
    }
    /// <summary>After a vertex insert/delete, shift the roof list of that loop (an inserted edge copies the split edge's roof);
    /// reversed loops get their roof list reversed.</summary>
    internal static IReadOnlyList<IReadOnlyList<RoofEdge>>? RoofAfterVertex(BimElement e, string op, int loop, int index, IReadOnlyList<bool> rev)
    {
        if (e.RoofE == null || e.Sketch == null) return null;
        var lists = Enumerable.Range(0, e.Sketch.Count).Select(k => e.RoofOf(k)).ToList();
        if (loop >= 0 && loop < lists.Count)
        {
            var L = lists[loop]; int n = L.Count;
            // The inserted edge copies the roof of the edge it was split from.
            if (op == "insert" && index >= 0 && index < n) L.Insert(index + 1, L[index]);
            else if (op == "delete" && index >= 0 && index < n && n > 3) L.RemoveAt(index);
        }
        for (int k = 0; k < lists.Count && k < rev.Count; k++) if (rev[k]) lists[k] = RoofReversed(lists[k]);
        return BimElement.PackRoof(lists);
    }
    internal static List<RoofEdge> RoofReversed(IReadOnlyList<RoofEdge> L)
    {
        // Index j maps to n-1-j. Adding n before the modulo only keeps the index non-negative.
        int n = L.Count; return Enumerable.Range(0, n).Select(j => L[(n - 1 - j + n) % n]).ToList();
    }
    /// <summary>Roof mirror: per loop, the roof list reversed.</summary>
    internal static IReadOnlyList<IReadOnlyList<RoofEdge>>? RoofMirrored(BimElement e)
    {
        if (e.RoofE == null || e.Sketch == null) return null;
        return BimElement.PackRoof(Enumerable.Range(0, e.Sketch.Count).Select(k => RoofReversed(e.RoofOf(k))));
    }
    /// <summary>Outer-only roof list.</summary>
    internal static IReadOnlyList<IReadOnlyList<RoofEdge>>? RoofOuterOnly(BimElement e)
    {
        if (e.RoofE == null) return null;
        return BimElement.PackRoof(new[] { e.RoofOf(0) });
    }

    /// <summary>Re-entrant (inward) corners of the outer loop where exactly one of the two edges meeting there is defined.
    /// `Edge` is the loose (gable) edge of the pair.</summary>
    public static List<RoofReentrant> RoofReentrantGables(BimElement e, IReadOnlyList<RoofEdge>? outer = null)
    {
        var res = new List<RoofReentrant>();
        if (e.Sketch == null || e.Sketch.Count == 0 || e.Sketch[0].Count < 3) return res;
        var P = e.Sketch[0]; int n = P.Count;
        IReadOnlyList<RoofEdge> R = outer != null && outer.Count == n ? outer : e.RoofOf(0);
        bool Def(int i) => R[i].Defines ?? true;
        var b = e.BulgesOf(0);
        // Orientation comes from the bulge-aware signed area. A zero area counts as
        // counter-clockwise, which decides what "inward" means below.
        double area = SignedAreaB(P, b); bool ccw = area >= 0;
        for (int v = 0; v < n; v++)
        {
            int d0 = (v - 1 + n) % n;                    // edge ENDING at v
            if (Def(d0) == Def(v)) continue;             // both defined or both loose
            var t0 = TangentAt(P[d0], P[v], b[d0], false);   // into v
            var t1 = TangentAt(P[v], P[(v + 1) % n], b[v], true);   // out of v
            double cross = t0.X * t1.Y - t0.Y * t1.X;
            // For a counter-clockwise loop a right turn (negative cross product) is a reflex
            // corner. The 1e-9 tolerance keeps near-straight corners from counting.
            bool inward = ccw ? cross < -1e-9 : cross > 1e-9;
            if (!inward) continue;
            // Only one of the two edges is loose here, because corners where both agree were
            // skipped above.
            bool defIsPrev = !Def(d0);                   // the loose edge is the one ending at v
            int edge = defIsPrev ? d0 : v;
            res.Add(new RoofReentrant(edge, v, defIsPrev, Math.Abs(b[edge]) > 1e-9));
        }
        return res;
    }
    /// <summary>Unit tangent of an edge at its start or end; an arc edge is turned by ±2·atan(bulge).</summary>
    static (double X, double Y) TangentAt((double X, double Y) p, (double X, double Y) q, double b, bool atStart)
    {
        double dx = q.X - p.X, dy = q.Y - p.Y, L = Math.Sqrt(dx * dx + dy * dy);
        if (L <= 1e-12) return (0, 0);
        double ux = dx / L, uy = dy / L;
        if (Math.Abs(b) <= 1e-9) return (ux, uy);
        // A bulge b sweeps 4·atan(b) in total, so each end's tangent deviates from the chord by
        // half of that. The sign flips between the start and end of the edge.
        double t = 2 * Math.Atan(b) * (atStart ? -1 : 1), c = Math.Cos(t), s = Math.Sin(t);
        return (ux * c - uy * s, ux * s + uy * c);
    }
    static List<(double X, double Y)> SplitEdgePts((double X, double Y) p, (double X, double Y) q, double b)
    {
        var pts = new List<(double X, double Y)> { p };
        if (Math.Abs(b) > 1e-9)
        {
            double dx = q.X - p.X, dy = q.Y - p.Y;
            // This is the offset from the chord midpoint to the arc centre, in units of chord
            // length. The signed sweep is 4·atan(bulge), so a bulge of 1 gives a half circle with
            // the centre on the chord.
            double e = (1 - b * b) / (4 * b);
            double cx = (p.X + q.X) / 2 - dy * e, cy = (p.Y + q.Y) / 2 + dx * e;
            double r = Math.Sqrt((p.X - cx) * (p.X - cx) + (p.Y - cy) * (p.Y - cy));
            double a0 = Math.Atan2(p.Y - cy, p.X - cx), sweep = 4 * Math.Atan(b);
            // The arc is approximated by 24 straight pieces (23 interior points plus both ends),
            // so ray hits on arcs are accurate only to that sampling.
            for (int k = 1; k < 24; k++) { double a = a0 + sweep * k / 24; pts.Add((cx + r * Math.Cos(a), cy + r * Math.Sin(a))); }
        }
        pts.Add(q);
        return pts;
    }
    /// <summary>Distance along the ray and segment parameter of a ray·segment hit (null when parallel or off the segment).</summary>
    static (double Dist, double T)? RaySeg((double X, double Y) o, (double X, double Y) u, (double X, double Y) a, (double X, double Y) b)
    {
        double ex = b.X - a.X, ey = b.Y - a.Y, den = u.X * ey - u.Y * ex;
        if (Math.Abs(den) < 1e-14) return null;
        double fx = a.X - o.X, fy = a.Y - o.Y;
        double t = (fx * ey - fy * ex) / den, s = (fx * u.Y - fy * u.X) / den;
        return s < -1e-12 || s > 1 + 1e-12 ? null : (t, s);
    }
    /// <summary>Split line of a re-entrant gable edge: from its corner, along the edge extended, to the first hit on the
    /// outer loop (snapped to a vertex when close). Fails on arc edges, when nothing is hit, or when the line crosses a hole.</summary>
    public static (bool OK, (double X, double Y) P, (double X, double Y) Q, int Start, int End, string? Err) RoofSplitLine(BimElement e, int edge, IReadOnlyList<RoofEdge>? outer = null)
    {
        var g = RoofReentrantGables(e, outer).FirstOrDefault(x => x.Edge == edge);
        if (g == null) return (false, default, default, -1, -1, $"Cạnh {edge + 1} không phải cạnh đầu hồi kề góc lõm.");
        if (g.Arc) return (false, default, default, -1, -1, $"Cạnh {edge + 1} là cạnh cung: chưa chia mái theo cạnh cung được, đổi cạnh đó thành định dốc.");
        var P = e.Sketch![0]; int n = P.Count;
        int v = g.Vertex;
        var b = e.BulgesOf(0);
        // The gable edge is extended past the corner A, away from its other end Pr. When In is
        // set, that other end is the previous vertex.
        var A = P[v]; var Pr = g.In ? P[(v - 1 + n) % n] : P[(v + 1) % n];
        double ex = A.X - Pr.X, ey = A.Y - Pr.Y, L = Math.Sqrt(ex * ex + ey * ey);
        if (L <= 1e-9) return (false, default, default, -1, -1, "Cạnh đầu hồi dài 0.");
        var u = (ex / L, ey / L);          // the edge's ray, extended past the corner
        double best = double.PositiveInfinity, bestS = 0; int bestEdge = -1;
        for (int k = 0; k < n; k++)
        {
            // The two edges meeting at the corner pass through A and would give a zero-distance
            // hit.
            if (k == v || k == (v - 1 + n) % n) continue;        // skip the two edges at the corner
            var pts = SplitEdgePts(P[k], P[(k + 1) % n], b[k]);
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                var h = RaySeg(A, u, pts[i], pts[i + 1]);
                // Hits closer than 1e-7 are ignored, so the ray leaving A does not hit its own
                // vertex. Among the rest, only strictly closer hits replace the best one.
                if (h == null || h.Value.Dist <= 1e-7 || h.Value.Dist >= best) continue;
                best = h.Value.Dist; bestEdge = k;
                bestS = Math.Abs(b[k]) > 1e-9 ? double.NaN : h.Value.T;   // an arc target is rejected below
            }
        }
        if (bestEdge < 0 || !double.IsFinite(best)) return (false, default, default, -1, -1, $"Đường kéo dài của cạnh {edge + 1} không gặp biên mái.");
        if (double.IsNaN(bestS)) return (false, default, default, -1, -1, $"Đường kéo dài của cạnh {edge + 1} gặp cạnh cung {bestEdge + 1}: chưa chia mái được, đổi cạnh đầu hồi thành định dốc hoặc sửa biên dạng.");
        var Q = (A.X + u.Item1 * best, A.Y + u.Item2 * best);
        int end = -1;
        { double len = Dist(P[bestEdge].X, P[bestEdge].Y, P[(bestEdge + 1) % n].X, P[(bestEdge + 1) % n].Y);
          // A hit within 1e-6 of either end of the target edge snaps to that vertex, and End
          // records the vertex index. Otherwise End stays -1 and Q is rounded by R6.
          if (bestS * len < 1e-6) { end = bestEdge; Q = P[bestEdge]; }
          else if ((1 - bestS) * len < 1e-6) { end = (bestEdge + 1) % n; Q = P[end]; } }
        for (int i = 1; i < e.Sketch!.Count; i++)
        {
            var Pi = e.Sketch[i]; var bi = e.BulgesOf(i);
            for (int j = 0; j < Pi.Count; j++)
            {
                var pts = SplitEdgePts(Pi[j], Pi[(j + 1) % Pi.Count], bi[j]);
                for (int k = 0; k + 1 < pts.Count; k++)
                {
                    var h = RaySeg(A, u, pts[k], pts[k + 1]);
                    // A hole only blocks the split if it is crossed strictly before the outer
                    // boundary is reached.
                    if (h != null && h.Value.Dist > 1e-7 && h.Value.Dist < best - 1e-7)
                        return (false, default, default, -1, -1, $"Đường chia theo cạnh {edge + 1} cắt qua lỗ {i} của mái: dời lỗ hoặc đổi cạnh đầu hồi thành định dốc.");
                }
            }
        }
        return (true, A, end >= 0 ? P[end] : (R6(Q.Item1), R6(Q.Item2)), bestEdge, end, null);
    }
    /// <summary>Even-odd point-in-polygon test.</summary>
    static bool InLoop(List<(double X, double Y)> P, (double X, double Y) p)
    {
        bool inside = false; int j = P.Count - 1;
        for (int i = 0; i < P.Count; j = i++)
        {
            var pi = P[i]; var pj = P[j];
            // A horizontal edge never passes the first test, so the division below never divides
            // by zero.
            if (((pi.Y > p.Y) != (pj.Y > p.Y)) && (p.X < (pj.X - pi.X) * (p.Y - pi.Y) / (pj.Y - pi.Y) + pi.X))
                inside = !inside;
        }
        return inside;
    }
    static void MergeChord(List<SplitEdge> L, int chord)
    {
        int first = L.FindIndex(l => l.Id == chord); if (first < 0) return;
        // Cạnh i thẳng (không cung).
        bool ChordID(int i) => Math.Abs(L[i].Bu) < 1e-9;
        // Cạnh i rồi cạnh j nối tiếp thành một đường thẳng cùng chiều.
        bool SameChordLink(int i, int j)
        {
            var a = L[i].A; var b = L[j].A; var c = L[(j + 1) % L.Count].A;
            double ux = b.X - a.X, uy = b.Y - a.Y, vx = c.X - b.X, vy = c.Y - b.Y;
            double lu = Math.Sqrt(ux * ux + uy * uy), lv = Math.Sqrt(vx * vx + vy * vy);
            return Math.Abs(L[i].Bu) < 1e-9 && lu > 1e-9 && lv > 1e-9 && Math.Abs(ux * vy - uy * vx) / (lu * lv) < 1e-9 && ux * vx + uy * vy > 0;
        }
        int m = (first + 1) % L.Count;                       // the OTHER run that also reaches the chord
        // Merging is allowed only while more than three runs remain, so the result stays at least
        // a triangle.
        if (L.Count > 3 && ChordID(m) && SameChordLink(first, m))   // straight run: merged
        { L[m] = L[m] with { A = L[first].A }; L.RemoveAt(first); first = m > first ? m - 1 : m; }
        int p = (first - 1 + L.Count) % L.Count;
        if (L.Count > 3 && ChordID(p) && SameChordLink(p, first)) L.RemoveAt(first);   // and the preceding run
    }
}
