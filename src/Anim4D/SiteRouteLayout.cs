/*
 * Lays out fence posts along a polyline in the XZ plane. Compute cleans the points and measures
 * cumulative arc length per segment. It then clips and merges the gate openings and splits the
 * remaining length into solid runs. Each stretch between vertices inside a run is divided into
 * equal bays no longer than the spacing. The local functions SegAt, Pt and Eval map arc length
 * back to coordinates, and posts, bays and runs are all expressed in that arc length.
 */
using System.Collections.Generic;
using System.Linq;

namespace GalvoFen.Anim4D
{
    /// <summary>站场 路线 — 手绘折线沿线的排桩/围栏/门位/绕柱排布。
    /// 这是<b>无状态纯函数</b>：折线(可闭合成环)、目标桩距、门口位置/宽度 → 每根桩的弧长位置、
    /// 段长、门口缺口。排布规则：
    /// ① <paramref name="spacing"/> 是<b>目标</b>，按弧长等分 — 每段取 <c>ceil(段长/spacing)</c> 格，
    ///    桩就恰在 spacing 及其以下；改桩距 = 重算，没有"绕一圈多出一格"那种弧长/顶点数错配；
    /// ② 门口位于弧长 <c>At</c>、宽 <c>W</c>，围栏在门口处断开、两侧各立一柱端点；
    /// ③ 闭合折线的「闭合边」(末点→首点)按同一桩距沿伸，闭环保持连续。
    /// 单位：坐标与弧长同一欧石空间单位。</summary>
    public sealed class SiteRouteLayout
    {
        /// <summary>一根桩：<c>T</c> 弧长位置(沿折线累计)；<c>X,Z</c> 欧石坐标；<c>Kind</c>=角桩/中桩/门口两柱/端头。</summary>
        public sealed record Post(double T, double X, double Z, string Kind);

        /// <summary>一处门口缺口：<c>A..B</c> 弧长范围；<c>Kind</c>=横跨=<c>"gate"</c> 栅门 / 砖缺口=<c>"gap"</c>。</summary>
        public sealed record Gate(double A, double B, string Kind)
        {
            public double W => B - A;
        }

        /// <summary>成桩：<c>Posts</c> 全部桩；<c>Bays</c> 桩距区间表；
        /// <c>Gates</c> 门口；<c>Runs</c> 围栏实体段(已扣门口)；<c>FenceLen</c> 围栏总长。</summary>
        public List<Post> Posts { get; } = new();
        /// <summary>
        /// Each bay pairs global indices into Posts with their arc distance, rounded to 3 places. A
        /// gate-free ring adds one extra bay from the last post back to the first.
        /// </summary>
        public List<(int I, int J, double Len)> Bays { get; } = new();
        public List<Gate> Gates { get; } = new();
        public List<(double T0, double T1)> Runs { get; } = new();
        /// <summary>
        /// Total route length, rounded, including the closing edge on a ring. Ring run ends and
        /// post T values can exceed it because wrapped runs are not reduced modulo L.
        /// </summary>
        public double L { get; private set; }
        public bool Ring { get; private set; }
        public double FenceLen { get; private set; }

        /// <param name="ptsIn">欧石坐标折线 [x,y,z]…(y 忽略，XZ 平面)。</param>
        /// <param name="closed">闭合成环(末点→首点)。</param>
        /// <param name="spacing">目标桩距(欧石单位)，会钳到 ≥0.5。</param>
        /// <param name="gates">门口列表(弧长位置 At、宽 W)，可为 null。</param>
        public static SiteRouteLayout Compute(IReadOnlyList<double[]> ptsIn, bool closed, double spacing, IEnumerable<SiteRouteGate> gates)
        {
            // ═══ 几何 ═══
            var pts = new List<double[]>();
            // Skips null, short or non-finite points, and drops any point within 0.05 of the last
            // kept point in XZ, so no near-zero segment is created.
            foreach (var p in ptsIn ?? System.Array.Empty<double[]>())
                if (p != null && p.Length >= 3 && double.IsFinite(p[0]) && double.IsFinite(p[1]) && double.IsFinite(p[2]))
                {
                    var pr = pts.Count > 0 ? pts[^1] : null;
                    if (pr == null || System.Math.Sqrt(System.Math.Pow(pr[0] - p[0], 2) + System.Math.Pow(pr[2] - p[2], 2)) >= 0.05)
                        pts.Add(p);
                }
            // A ring whose last point repeats its first loses that copy, because the closing edge
            // is appended below. This only happens with more than three points.
            if (closed && pts.Count > 3)
            {
                var f = pts[0];
                var lst = pts[^1];
                if (System.Math.Sqrt(System.Math.Pow(f[0] - lst[0], 2) + System.Math.Pow(f[2] - lst[2], 2)) < 0.05) pts.RemoveAt(pts.Count - 1);
            }
            bool ring = closed && pts.Count > 2;
            var P = ring ? pts.Concat(new[] { pts[0] }).ToList() : pts;
            var segs = new List<Seg>();
            var ms = new List<double> { 0 };
            double L = 0;
            for (int j = 1; j < P.Count; j++)
            {
                var A = P[j - 1]; var B = P[j];
                double Len = System.Math.Sqrt(System.Math.Pow(B[0] - A[0], 2) + System.Math.Pow(B[2] - A[2], 2));
                // Each segment stores its starting arc length T0 and its unit direction. A
                // zero-length segment falls back to direction (1,0) instead of dividing by zero.
                segs.Add(new Seg(A, B, Len, L, Len > 1e-9 ? (B[0] - A[0]) / Len : 1, Len > 1e-9 ? (B[2] - A[2]) / Len : 0));
                L += Len; ms.Add(L);
            }
            // Non-finite spacing becomes 2.5, and any spacing is raised to at least 0.5, which
            // keeps bay counts bounded.
            double sp = System.Math.Max(0.5, double.IsFinite(spacing) ? spacing : 2.5);
            var r = new SiteRouteLayout();
            r.L = System.Math.Round(L, 3); r.Ring = ring;
            // A route that is too short returns an empty layout with only L and Ring set.
            if (segs.Count == 0 || L < 0.05) return r;

            // ═══ 门口：归一到 [0,L]，取各门与路线交点弧长 As ═══
            var gs = new List<(double A, double B, string K)>();
            foreach (var q in gates ?? System.Array.Empty<SiteRouteGate>())
                if (q != null && double.IsFinite(q.At) && q.W > 0.05)
                {
                    double At = q.At;
                    // Ring positions wrap, so At = -2 on a 40-long loop becomes 38. Open routes
                    // clamp to the ends.
                    if (ring) { At %= L; if (At < 0) At += L; }
                    else At = System.Math.Clamp(At, 0, L);
                    double A = At - q.W / 2, B = At + q.W / 2;
                    var seg = SegAt(At);
                    double seg0 = seg.T0, seg1 = seg.T0 + seg.Len;
                    // Each gate is clipped to the one segment holding its centre, so it never
                    // spans a vertex. For example, centre 13 with width 6 on a segment covering
                    // 10..15 gives 10..15.
                    A = System.Math.Max(seg0, A); B = System.Math.Min(seg1, B);
                    if (B - A >= 0.05)
                        gs.Add((A, B, q.Kind == "gap" ? "gap" : "gate"));
                }
            gs.Sort((p, q) => p.A.CompareTo(q.A));
            var gs2 = new List<(double A, double B, string K)>();
            foreach (var g in gs)
                if (gs2.Count > 0 && g.A <= gs2[^1].B + 1e-6) // 重叠/相触 → 并砖缺口与横跨门
                {
                    var l = gs2[^1];
                    // A merged opening is a gate if either part is one; otherwise it keeps the
                    // earlier kind.
                    gs2[^1] = (l.A, System.Math.Max(l.B, g.B), g.K == "gate" ? "gate" : l.K);
                }
                else gs2.Add(g);

            // ═══ 实体围栏段：扣掉门口 ═══
            var runs = new List<(double A, double B, bool StartGap, bool EndGap)>();
            if (gs2.Count == 0) runs.Add((0, L, false, false));
            else if (!ring)
            {
                double prev = 0; bool prevGap = false;
                foreach (var g in gs2)
                {
                    if (g.A - prev > 0.05) runs.Add((prev, g.A, prevGap, true));
                    prev = g.B; prevGap = true;
                }
                if (L - prev > 0.05) runs.Add((prev, L, prevGap, false));
            }
            else
            {
                for (int m = 0; m < gs2.Count; m++)
                {
                    double A = gs2[m].B; double B = gs2[(m + 1) % gs2.Count].A;
                    // The run after the last gate wraps past L to reach the first gate, so its end
                    // is shifted by L.
                    if (m + 1 >= gs2.Count) B += L;
                    if (B - A > 0.05)
                        runs.Add((A, B, true, true));
                }
            }
            // ═══ 围栏桩：等分桩 + 门口两柱 + 中柱 ═══
            var keys = new List<double>();
            // Ring vertices are listed twice, the second time shifted by L, so a wrapped run still
            // finds its corners. Open routes take only interior vertices, since their ends are
            // already run ends.
            if (ring) { for (int i = 0; i < ms.Count - 1; i++) { keys.Add(ms[i]); keys.Add(ms[i] + L); } }
            else for (int i = 1; i < ms.Count - 1; i++) keys.Add(ms[i]);
            keys.Sort();
            bool isSolid = ring && gs2.Count == 0;
            double realFL = 0;
            foreach (var (a, b, sg, eg) in runs)
            {
                var ks = new List<double> { a };
                foreach (var k in keys) if (k > a + 1e-6 && k < b - 1e-6) ks.Add(k);
                ks.Add(b);
                int s0 = r.Posts.Count;
                for (int i = 0; i + 1 < ks.Count; i++)
                {
                    double x0 = ks[i], len = ks[i + 1] - ks[i];
                    // Gives ceil(len/sp) equal bays, with a minimum of one. The 1e-6 stops an
                    // exact multiple from gaining a bay: len 7 with sp 2.5 gives 3 bays of 2.333,
                    // while len 5 gives 2.
                    int n = System.Math.Max(1, (int)System.Math.Ceiling(len / sp - 1e-6));
                    for (int k2 = 0; k2 < n; k2++)
                    {
                        // A stretch's first post after the first stretch sits on a vertex and is a
                        // corner. A run's opening post is a gate post after an opening, a corner
                        // on a gate-free ring, and otherwise an end.
                        string Kind = k2 > 0 ? "mid" : (i > 0 ? "corner" : (sg ? "gate" : (isSolid ? "corner" : "end")));
                        r.Posts.Add(Eval(x0 + len * k2 / n, Kind));
                    }
                }
                // A gate-free ring skips the closing post because it would coincide with the post
                // at 0; the extra bay below joins them instead.
                if (!isSolid) r.Posts.Add(Eval(b, eg ? "gate" : "end"));
                int s1 = r.Posts.Count - 1;
                for (int k2 = s0; k2 < s1; k2++)
                    r.Bays.Add((k2, k2 + 1, System.Math.Round(r.Posts[k2 + 1].T - r.Posts[k2].T, 3)));
                if (isSolid && s1 > s0) r.Bays.Add((s1, s0, System.Math.Round(L - r.Posts[s1].T, 3)));
                realFL += b - a;
                r.Runs.Add((System.Math.Round(a, 3), System.Math.Round(b, 3)));
            }
            r.FenceLen = System.Math.Round(realFL, 3);
            foreach (var (a, b, k) in gs2) r.Gates.Add(new Gate(System.Math.Round(a, 3), System.Math.Round(b, 3), k));
            return r;

            Seg SegAt(double t)
            {
                // Returns the first non-empty segment whose end reaches t, or the last segment if
                // none does.
                foreach (var s in segs) if (t <= s.T0 + s.Len + 1e-9 && s.Len > 1e-9) return s;
                return segs[^1];
            }
            (double X, double Z) Pt(double t)
            {
                // Wrapping maps positions beyond L from a wrapped run back onto the loop, while
                // Eval keeps the unwrapped t.
                if (ring && L > 1e-9) { t %= L; if (t < 0) t += L; }
                t = System.Math.Clamp(t, 0, L);
                var s = SegAt(t);
                double k = System.Math.Clamp(t - s.T0, 0, s.Len);
                return (s.A[0] + s.Dx * k, s.A[2] + s.Dz * k);
            }
            Post Eval(double t, string kind)
            {
                var (x, z) = Pt(t);
                return new Post(System.Math.Round(t, 3), x, z, kind);
            }
        }
        private sealed record Seg(double[] A, double[] B, double Len, double T0, double Dx, double Dz);
    }
}
