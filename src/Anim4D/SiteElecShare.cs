using System;
using System.Collections.Generic;
using System.Linq;

namespace GalvoFen.Anim4D;

/// <summary>
/// Chia nối đầu (nối trụ) giữa các tuyến điện/nước: đầu tuyến nằm gần trụ của tuyến
/// khác thì dùng chung trụ đó (tối đa 2 đầu một tuyến). Thuật toán tất định.
/// </summary>
public static class SiteElecShare
{
    /// <summary>Bán kính (m) coi là nối đầu.</summary>
    public const double ShareR = 1.5;

    /// <summary>Tuyến nhánh điện (loại "diennhanh").</summary>
    public static bool IsBranch(SiteRoute r) => r.Type == "diennhanh";

    /// <summary>Kết quả nối đầu của một tuyến: đầu A/B có nối không và trụ được nối.</summary>
    public sealed record Hit(bool A, bool B, SiteRouteLayout.Post PA, SiteRouteLayout.Post PB)
    {
        /// <summary>
        /// Either end may be unjoined independently, so the count runs 0..2.
        /// </summary>
        public int Count => (A ? 1 : 0) + (B ? 1 : 0);

        public static Hit None { get; } = new(false, false, null, null);
    }

    /// <summary>Xác định nối đầu của tất cả tuyến điện/nước trong một lần quét (khóa = tuyến).</summary>
    public static Dictionary<SiteRoute, Hit> All(IEnumerable<SiteRoute> routes)
    {
        // A null input counts as empty; duplicates collapse under the record's equality, and
        // routes with fewer than two points never take part.
        var list = (routes ?? Enumerable.Empty<SiteRoute>())
            .Where(x => x != null && x.Kind.IsPower && x.Pts.Count >= 2)
            .Distinct().ToList();
        var res = new Dictionary<SiteRoute, Hit>();
        // With fewer than two candidates there is nothing to share with, so every kept route gets
        // Hit.None.
        if (list.Count < 2) { foreach (var r in list) res[r] = Hit.None; return res; }
        // Layouts are built once and indexed in parallel with list, so Nearest can read any
        // route's posts without rebuilding them.
        var lay = list.Select(x => x.Layout()).ToList();
        for (int i = 0; i < list.Count; i++)
        {
            var r = list[i];
            var my = lay[i];
            // Closed rings, routes with fewer than two posts, and routes shorter than 0.5 have no
            // free ends to join.
            if (my.Ring || my.Posts.Count < 2 || my.L < 0.5) { res[r] = Hit.None; continue; }
            // Mỗi đầu tìm trụ gần nhất của tuyến khác trong ShareR, bỏ qua đầu đã nối.
            // Hai đầu cùng rơi vào một trụ thì bỏ nối đầu B.
            var PA = Nearest(my.Posts[0], i);
            var PB = Nearest(my.Posts[my.Posts.Count - 1], i);
            // Both ends landing on one post would make a zero-length loop; end A keeps it.
            if (PA != null && PB != null && PA.X == PB.X && PA.Z == PB.Z) PB = null;
            res[r] = new Hit(PA != null, PB != null, PA, PB);
        }
        return res;
        // The result depends on the order of list: an earlier route's ends are fixed before a
        // later one looks at its posts.
        SiteRouteLayout.Post Nearest(SiteRouteLayout.Post p, int self)
        {
            SiteRouteLayout.Post best = null;
            // The small epsilon lets a post exactly ShareR away still count.
            double bd = ShareR + 1e-9;
            for (int j = 0; j < list.Count; j++)
            {
                if (j == self) continue;
                var o = list[j];
                // Chỉ xét tuyến đã duyệt trước; nhánh được xét thêm các tuyến chính phía sau.
                if (j > self && !(IsBranch(list[self]) && !IsBranch(o))) continue;
                var lo = lay[j];
                // An end post that the other route already joined is taken, so two joins never
                // stack on one route end.
                res.TryGetValue(o, out var oh);
                for (int k = 0; k < lo.Posts.Count; k++)
                {
                    if (oh != null && (k == 0 && oh.A || k == lo.Posts.Count - 1 && oh.B)) continue;
                    var c = lo.Posts[k];
                    // Distance is measured in plan (X, Z); the height coordinate is ignored.
                    double d = Math.Sqrt((c.X - p.X) * (c.X - p.X) + (c.Z - p.Z) * (c.Z - p.Z));
                    // Strict less-than keeps the first post found on a tie, which keeps the result
                    // deterministic.
                    if (d < bd) { bd = d; best = c; }
                }
            }
            return best;
        }
    }

    /// <summary>Nối đầu của một tuyến; Hit.None khi tuyến không phải điện/nước hoặc không có trong danh sách.</summary>
    public static Hit Of(SiteRoute r, IEnumerable<SiteRoute> routes)
    {
        if (r == null || !r.Kind.IsPower || routes == null) return Hit.None;
        // The whole set is recomputed on every call, because the result for r depends on the other
        // routes.
        return All(routes).TryGetValue(r, out var h) ? h : Hit.None;
    }

    /// <summary>Số đầu được nối (0..2).</summary>
    public static int Count(SiteRoute r, IEnumerable<SiteRoute> routes) => Of(r, routes).Count;

    /// <summary>Neo đầu tuyến vào tọa độ trụ của tuyến khác đang gần; trả số đầu đã neo.</summary>
    public static int Snap(SiteRoute r, IEnumerable<SiteRoute> routes)
    {
        var h = Of(r, routes);
        if (h.Count == 0 || r.Pts.Count < 2) return 0;
        // Only X and Z move; the point's middle coordinate is kept. Rounding to 3 decimals matches
        // the stored precision.
        if (h.PA != null) r.Pts[0] = new[] { Math.Round(h.PA.X, 3), r.Pts[0][1], Math.Round(h.PA.Z, 3) };
        if (h.PB != null) r.Pts[^1] = new[] { Math.Round(h.PB.X, 3), r.Pts[^1][1], Math.Round(h.PB.Z, 3) };
        return h.Count;
    }
}
