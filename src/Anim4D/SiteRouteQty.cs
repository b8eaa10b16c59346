/*
 * SiteRouteQty.Of turns one route's laid-out geometry and its kind's parameters into a flat
 * quantity record: length, posts, gates and gaps, panel or net area, sheets, rails, footings,
 * paint bands, bracing, decals, trench and cable. It calls r.Layout() once and derives most values
 * from the layout's fence length and post list, rounding to three decimals. For power routes,
 * passing the other routes lets SiteElecShare subtract end posts shared with them. SiteElecSpread
 * places boxes at posts of a power route, picked by count or by spacing, skips shared end posts,
 * and turns each box along the route.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalvoFen.Anim4D
{
    /// <summary>
    /// Khối lượng một tuyến (rào, lưới, cáp, ống): dài, trụ, cổng, tấm, sườn, sơn, móng, chống,
    /// decal, rãnh đào, cáp. Tính từ hình học (SiteRouteLayout) và thông số loại, như SiteRoadQty.
    /// </summary>
    public sealed class SiteRouteQty
    {
        public double Len { get; init; }
        public double Fence { get; init; }
        public int Posts { get; init; }
        public int GatePosts { get; init; }
        public int Corners { get; init; }
        public int Gates { get; init; }
        public double GateW { get; init; }
        public int Gaps { get; init; }
        public double GapW { get; init; }
        /// <summary>Đầu tuyến điện dùng chung cột của tuyến khác.</summary>
        public int Shared { get; init; }
        public double PanelH { get; init; }
        public double Area { get; init; }
        public double SheetW { get; init; }
        public int Sheets { get; init; }
        public int RailN { get; init; }
        public double RailLen { get; init; }
        public double Kick { get; init; }
        public int Footings { get; init; }
        public double FootingVol { get; init; }
        public List<(string Name, string Color, double H, double Area)> Paint { get; init; } = new();
        public double PaintArea => Paint.Sum(p => p.Area);
        public string FrameName { get; init; } = "";
        public double BraceLen { get; init; }
        public double BraceTotal { get; init; }
        public int Plates { get; init; }
        public string NetName { get; init; } = "";
        public double NetH { get; init; }
        public double NetArea { get; init; }
        public int DecalImages { get; init; }
        public double DecalArea { get; init; }
        public double TrenchW { get; init; }
        public double TrenchD { get; init; }
        public double Trench { get; init; }
        /// <summary>Dài cáp (m): dài tuyến cộng 5% võng, đấu nối.</summary>
        public double Cable { get; init; }

        /// <summary>Khối lượng của tuyến; routes (tuỳ chọn) để trừ cột đầu dùng chung giữa các tuyến điện.</summary>
        public static SiteRouteQty Of(SiteRoute r, IEnumerable<SiteRoute>? routes = null)
        {
            var k = r.Kind;
            var lay = r.Layout();
            // Shared posts are counted only when other routes are given and the kind is power;
            // otherwise nothing is subtracted.
            int shared = routes != null && k.IsPower ? SiteElecShare.Count(r, routes) : 0;
            // Clamped so posts never goes negative. This reduced count drives Footings,
            // FootingVol, BraceTotal and Plates, while GatePosts and Corners still count the full
            // layout post list.
            int posts = Math.Max(0, lay.Posts.Count - shared);
            var gates = lay.Gates.Where(g => g.Kind == "gate").ToList();
            var gaps = lay.Gates.Where(g => g.Kind == "gap").ToList();
            double fence = lay.FenceLen;
            // Panel height runs from the kind's PanelBottom up to the route height, e.g. H 2.4 and
            // PanelBottom 0.1 give 2.3; it is clamped at 0 and is 0 for kinds without a panel.
            double panelH = k.HasPanel ? Math.Max(0, r.H - k.PanelBottom) : 0;
            var net = r.NetEff;
            // Bottom and top of the net span; without a net both are 0, so NetH, NetArea and the
            // Area of panel-less kinds come out 0.
            var (nb, nt) = net != null ? SiteRouteNet.Span(r) : (0, 0);
            double dn = r.DnEff;
            // Trench depth is route height plus the diameter, e.g. H 0.7 and dn 0.1 give 0.8;
            // width comes from the kind's BoxW(dn). Both are 0 for kinds that are not buried, so
            // Trench is 0 too.
            double trenchW = k.IsBuried ? k.BoxW(dn) : 0, trenchD = k.IsBuried ? Math.Round(r.H + dn, 3) : 0;
            var paint = new List<(string, string, double, double)>();
            // Paint is listed only for vertical kinds; each band taller than 1e-6 gets band height
            // times fence length, e.g. a 0.3 m band on 50 m of fence gives 15 m².
            if (k.Vertical)
                foreach (var b in r.BandsEff().Where(b => b.H > 1e-6))
                    paint.Add((b.Label, b.Color, b.H, Math.Round(b.H * fence, 3)));
            // Decal pieces are gathered only when the kind has a panel and the route has decals;
            // their W×H areas are summed into DecalArea.
            var decals = k.HasPanel && r.Decals != null ? SiteDecalPrint.AllPieces(r) : new();
            return new SiteRouteQty
            {
                Len = lay.L,
                Fence = fence,
                Posts = posts,
                GatePosts = lay.Posts.Count(p => p.Kind == "gate"),
                Corners = lay.Posts.Count(p => p.Kind == "corner"),
                Gates = gates.Count,
                GateW = Math.Round(gates.Sum(g => g.W), 3),
                Gaps = gaps.Count,
                GapW = Math.Round(gaps.Sum(g => g.W), 3),
                Shared = shared,
                PanelH = Math.Round(panelH, 3),
                Area = Math.Round(k.HasPanel ? panelH * fence : (nt - nb) * fence, 3),
                SheetW = k.Vertical ? r.SheetWidth : 0,
                Sheets = k.Vertical && r.SheetWidth > 0 ? (int)Math.Ceiling(fence / r.SheetWidth - 1e-6) : 0,
                RailN = k.Vertical ? r.RailCount : k.Rails.Count,
                RailLen = Math.Round((k.Vertical ? r.RailCount : k.Rails.Count) * fence, 3),
                Kick = k.KickH > 0 ? fence : 0,
                Footings = k.HasFooting ? posts : 0,
                FootingVol = k.HasFooting ? Math.Round(posts * k.FootW * Math.Max(k.FootD, k.FootW) * k.FootH, 3) : 0,
                Paint = paint,
                FrameName = k.Vertical ? (r.CurveFrame ? "Khung cột ống chống cong" : "Khung chống xiên") : "",
                BraceLen = k.Vertical ? r.BraceLen : 0,
                BraceTotal = k.Vertical ? Math.Round(r.BraceLen * posts, 3) : 0,
                Plates = k.Vertical && r.CurveFrame ? posts * 2 : 0,
                NetName = net?.Title ?? "",
                NetH = Math.Round(nt - nb, 3),
                NetArea = Math.Round((nt - nb) * fence, 3),
                DecalImages = r.Decals?.Count ?? 0,
                DecalArea = Math.Round(decals.Sum(x => x.Item3.W * x.Item3.H), 3),
                TrenchW = trenchW,
                TrenchD = trenchD,
                Trench = Math.Round(trenchW * trenchD * lay.L, 3),
                Cable = k.IsPower ? Math.Round(lay.L * 1.05, 3) : 0,
            };
        }
    }

    /// <summary>Rải tủ điện dọc tuyến cáp: theo khoảng cách (space), theo số lượng (count) hoặc không (none), đặt ở cột.</summary>
    public static class SiteElecSpread
    {
        /// <summary>
        /// Box position in layout coordinates plus a yaw in degrees.
        /// </summary>
        public sealed record Spot(double X, double Y, double Z, double Yaw);

        public static List<Spot> Of(SiteRoute r, IEnumerable<SiteRoute>? routes)
        {
            var res = new List<Spot>();
            // Returns an empty list for a null route, a kind that is not power, fewer than two
            // points, or box mode "none".
            if (r == null || !r.Kind.IsPower || r.Pts.Count < 2 || r.BoxModeEff == "none") return res;
            var lay = r.Layout();
            // Hit.A and Hit.B flag the start and end posts that another route shares.
            var hit = routes != null ? SiteElecShare.Of(r, routes) : SiteElecShare.Hit.None;
            // Cột đầu dùng chung với tuyến khác không đặt tủ: tủ đã thuộc tuyến kia.
            var posts = lay.Posts.Where((p, i) => !(hit.A && i == 0) && !(hit.B && i == lay.Posts.Count - 1)).ToList();
            if (posts.Count == 0) return res;
            var pick = new List<SiteRouteLayout.Post>();
            if (r.BoxModeEff == "count")
            {
                int n = Math.Min(r.BoxNEff, posts.Count);
                // Count mode spreads n picks evenly over post indices by rounding, e.g. 5 posts
                // and n 3 give i*4/2 = indices 0, 2, 4; n 1 takes the first post, and n is capped
                // at the post count.
                for (int i = 0; i < n; i++) pick.Add(posts[n == 1 ? 0 : (int)Math.Round(i * (posts.Count - 1) / (double)(n - 1))]);
            }
            else
            {
                // Spacing mode walks posts by chainage T, taking the first post at or past the
                // next mark and then moving the mark one step beyond it; the step is at least 1.
                // With posts at 0, 3, 6, 9 and step 5 it picks 0 and 6.
                double next = 0, step = Math.Max(1, r.BoxSEff);
                foreach (var p in posts) if (p.T >= next - 1e-6) { pick.Add(p); next = p.T + step; }
            }
            // Every box takes the height of the route's first point.
            double y = r.Pts[0][1];
            foreach (var p in pick.Distinct())
            {
                // Direction comes from the next post along the route; at the last post the
                // previous post is used and the vector is flipped below, and a lone post faces
                // itself, which gives yaw 0.
                var q = lay.Posts.FirstOrDefault(x => x.T > p.T + 1e-6) ?? lay.Posts.LastOrDefault(x => x.T < p.T - 1e-6) ?? p;
                double dx = q.X - p.X, dz = q.Z - p.Z;
                if (q.T < p.T) { dx = -dx; dz = -dz; }
                // Yaw is atan2(-dz, dx) in degrees: a direction along +X gives 0°, one along -Z
                // gives 90°, then WrapYaw normalises it.
                double yaw = Math.Abs(dx) + Math.Abs(dz) < 1e-9 ? 0 : Math.Atan2(-dz, dx) * 180 / Math.PI;
                res.Add(new Spot(Math.Round(p.X, 3), y, Math.Round(p.Z, 3), SiteItem.WrapYaw(yaw)));
            }
            return res;
        }
    }
}
