/*
 * Exercises the site-layout code through its public entry points. It covers fence route layout on
 * open and closed polylines, and the quantities and decal pieces taken from that layout. It also
 * covers road quantities, the layout document's JSON round trip, per-day item states, library
 * naming and title-block JSON. Routes are passed through Normalize before quantities or decals are
 * read from them. Expected values are worked from each test's spacing, gate and stage inputs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalvoFen.Anim4D;
using Xunit;

namespace GalvoFen.Tests.Anim4D;

public class SiteLayoutTests
{
    /// <summary>
    /// Builds a polyline along the x axis from the given values, with the other two coordinates at
    /// zero, so the route length equals the span of the values.
    /// </summary>
    static List<double[]> Line(params double[] xs) => xs.Select(x => new[] { x, 0.0, 0.0 }).ToList();

    [Fact]
    public void RouteLayout_open_route_splits_runs_at_a_gate_and_spaces_posts_evenly()
    {
        // A gate 2 wide centred at 5 cuts the 0–10 route into runs 0–4 and 6–10. Each 4 long run
        // needs two bays to stay within the 2.5 spacing, so posts fall every 2. The posts at 4 and
        // 6 are gate posts, and the fenced length is 10 minus 2.
        var lay = SiteRouteLayout.Compute(Line(0, 10), false, 2.5, new[] { new SiteRouteGate { At = 5, W = 2 } });
        Assert.Equal(10, lay.L);
        Assert.Equal(new[] { (0.0, 4.0), (6.0, 10.0) }, lay.Runs);
        Assert.Equal(new[] { 0, 2, 4, 6, 8, 10 }.Select(x => (double)x), lay.Posts.Select(p => p.T));
        Assert.Equal(2, lay.Posts.Count(p => p.Kind == "gate"));
        Assert.Equal(4, lay.Bays.Count);
        Assert.Equal(8, lay.FenceLen);
        Assert.Single(lay.Gates);
    }

    [Fact]
    public void RouteLayout_closed_ring_has_corner_posts_and_a_closing_bay()
    {
        // The corners lie in the plane of the first and third coordinates. With the ring closed,
        // the side from the last point back to the start counts too, giving length 40 and eight
        // bays of 5. There are as many posts as bays because the last bay ends on the first post.
        var square = new List<double[]> { new[] { 0.0, 0, 0 }, new[] { 10.0, 0, 0 }, new[] { 10.0, 0, 10 }, new[] { 0.0, 0, 10 } };
        var lay = SiteRouteLayout.Compute(square, true, 5, Array.Empty<SiteRouteGate>());
        Assert.True(lay.Ring);
        Assert.Equal(40, lay.L);
        Assert.Equal(8, lay.Posts.Count);
        Assert.Equal(4, lay.Posts.Count(p => p.Kind == "corner"));
        Assert.Equal(8, lay.Bays.Count);
        Assert.Equal(40, lay.FenceLen);
    }

    [Fact]
    public void RouteQty_counts_fence_posts_gates_panel_area_and_footings()
    {
        var r = new SiteRoute { Type = "ton", H = 2.4, S = 2.5, Pts = Line(0, 10), Gates = new() { new SiteRouteGate { At = 5, W = 2 } } };
        // Normalize runs before SiteRouteQty.Of, so the quantities are taken from the prepared
        // route.
        r.Normalize();
        var q = SiteRouteQty.Of(r);
        var k = r.Kind;
        Assert.Equal(10, q.Len);
        Assert.Equal(8, q.Fence);
        Assert.Equal(6, q.Posts);
        Assert.Equal((1, 2.0, 0), (q.Gates, q.GateW, q.Gaps));
        // Panel area is the panel height above the kind's PanelBottom times the 8 of fenced
        // length, rounded to three places. Footings are expected one per post, or none when the
        // kind has no footing.
        Assert.Equal(Math.Round((2.4 - k.PanelBottom) * 8, 3), q.Area, 6);
        Assert.Equal(k.HasFooting ? 6 : 0, q.Footings);
    }

    [Fact]
    public void DecalPrint_cuts_pieces_at_posts_and_repeats_to_the_route_end()
    {
        var d = new SiteRouteDecal { File = "a.png", Px = 1000, Py = 500, Repeat = true, Face = "both" };
        var r = new SiteRoute { Type = "ton", H = 2.4, S = 2.5, Pts = Line(0, 10), Decals = new() { d } };
        r.Normalize();
        // Item2 false picks one face's pieces. Pieces are cut at the posts 2.5 apart and wherever
        // one copy of the image ends. The four bays therefore give six pieces, whose copy numbers
        // run 1,1,2,2,2,3 and whose widths add up to the full 10.
        var outer = SiteDecalPrint.AllPieces(r).Where(x => !x.Item2).Select(x => x.Item3).ToList();
        Assert.Equal(6, outer.Count);
        Assert.Equal((0.0, 2.5, 0, 532), (outer[0].T0, outer[0].T1, outer[0].PxFrom, outer[0].PxTo));
        Assert.Equal(10, outer.Sum(p => p.W), 9);
        Assert.Equal(new[] { 1, 1, 2, 2, 2, 3 }, outer.Select(p => p.Copy));
        // With Face set to both, the full list holds the same six pieces for each face, twelve in
        // all.
        Assert.Equal(12, SiteDecalPrint.AllPieces(r).Count);
    }

    [Fact]
    public void RoadQty_area_and_layer_volumes_follow_the_road_base()
    {
        var r = SiteRoad.Create(SiteRoadTypes.Get("concrete"), "Đường 1", Line(0, 20));
        // The first quantity line is the paved area rounded to three places, matching
        // SiteRoadBase.Estimate. A layer with a thickness yields a volume line equal to that area
        // times its T.
        var q = SiteRoadQty.Of(r, null);
        var area = SiteRoadBase.Estimate(r).Area;
        Assert.Equal(Math.Round(area, 3), q.Lines[0].Value);
        var layer = r.LayersEff.First(l => !l.IsArea && l.T > 0);
        Assert.Contains(q.Lines, l => l.Unit == "m³" && Math.Abs(l.Value - Math.Round(area * layer.T, 3)) < 1e-9);
    }

    [Fact]
    public void LayoutDoc_round_trip_normalizes_ids_points_and_stage_order()
    {
        var doc = new SiteLayoutDoc();
        doc.Items.Add(new SiteItem { Id = "a", Name = "Cẩu", Lib = "cau", Pos = new[] { 1.0, 2, 3 }, Yaw = 370,
            Stages = new() { new SiteStage { Date = "2025-03-01", Dz = 1 }, new SiteStage { Date = "2025-01-01", Show = false }, new SiteStage { Date = "bad" } } });
        doc.Items.Add(new SiteItem { Id = "a", Name = "Xe", Lib = "xe" });
        doc.Routes.Add(new SiteRoute { Type = "ton", Pts = new() { new[] { 0.0, 0, 0 }, new[] { double.NaN, 0, 0 }, new[] { 5.0, 0, 0 } } });
        // Parse reports malformed input through the out flag and does not throw. The loaded copy
        // should have two distinct item ids, although both were saved as "a". Yaw 370 should wrap
        // to 10, the stage with an unreadable date should be dropped and the rest sorted by date.
        // The NaN point should be removed from the route, which also gets an id.
        var back = SiteLayoutDoc.Parse(doc.ToJson(), out bool failed);
        Assert.False(failed);
        Assert.Equal(2, back.Items.Select(i => i.Id).Distinct().Count());
        var it = back.Items[0];
        Assert.Equal(10, it.Yaw);
        Assert.Equal(new[] { "2025-01-01", "2025-03-01" }, it.Stages!.Select(s => s.Date));
        Assert.Equal(2, back.Routes[0].Pts.Count);
        Assert.False(string.IsNullOrEmpty(back.Routes[0].Id));
        // A second save and parse must give the same JSON, so normalizing is stable once applied.
        Assert.Equal(back.ToJson(), SiteLayoutDoc.Parse(back.ToJson()).ToJson());
        Assert.True(SiteLayoutDoc.Parse("{not json", out bool bad).Items.Count == 0 && bad);
    }

    [Fact]
    public void Item_state_at_a_day_applies_the_stages_up_to_that_day()
    {
        var it = new SiteItem
        {
            Pos = new[] { 0.0, 0, 0 }, Yaw = 0, Pose = new() { ["jib"] = 1 },
            Stages = new()
            {
                new SiteStage { Date = "2025-01-10", Pose = new() { ["mast"] = 4 }, Dz = 2 },
                new SiteStage { Date = "2025-02-10", Pos = new[] { 5.0, 0, 0 }, Yaw = 90, Show = false },
            },
        };
        // StateAt applies every stage dated on or before the given day. Before the first stage the
        // base state holds. After it, the stage's pose keys are merged into the base pose and Dz
        // becomes 2. On the second stage's own date its position, yaw and visibility replace the
        // earlier values, while the first stage's Dz carries on.
        var before = it.StateAt(new DateTime(2025, 1, 1));
        Assert.Equal((0.0, 0.0, true), (before.Dz, before.Pos[0], before.Show));
        var mid = it.StateAt(new DateTime(2025, 1, 20));
        Assert.Equal(4, mid.Pose["mast"]);
        Assert.Equal(1, mid.Pose["jib"]);
        Assert.Equal(2, mid.Dz);
        var late = it.StateAt(new DateTime(2025, 2, 10));
        Assert.Equal((5.0, 90.0, false, 2.0), (late.Pos[0], late.Yaw, late.Show, late.Dz));
        // Without a day, Dz stays at its base value of 0.
        Assert.Equal(0, it.StateAt(null).Dz);
    }

    [Fact]
    public void LibSwap_names_follow_the_library_with_numbered_copies()
    {
        // A name counts as automatic when it is empty or is the library name followed by a number.
        // A name with other words counts as chosen by the user.
        Assert.True(SiteLibSwap.IsAutoName("Cẩu 2", "Cẩu"));
        Assert.True(SiteLibSwap.IsAutoName("", "Cẩu"));
        Assert.False(SiteLibSwap.IsAutoName("Cẩu trục phía Bắc", "Cẩu"));
        var used = new HashSet<string> { "Cẩu" };
        int k = 0;
        // NextName skips names already used and advances through the ref counter, so successive
        // calls give 2 and then 3 without repeating.
        Assert.Equal("Cẩu 2", SiteLibSwap.NextName("Cẩu", used, ref k));
        Assert.Equal("Cẩu 3", SiteLibSwap.NextName("Cẩu", used, ref k));
    }

    [Fact]
    public void TitleBlock_json_keeps_fields_and_rejects_other_schemas()
    {
        var tb = new SiteTitleBlock { Id = "tb1", Name = "A3", W = 420, H = 297, PaperName = "A3" };
        tb.Texts.Add(new SiteTbText { S = "", Key = "u:Chủ đầu tư", X = 10, Y = 20, W = 50 });
        tb.Texts.Add(new SiteTbText { S = "CÔNG TY", X = 10, Y = 30 });
        var back = SiteTitleBlock.FromJson(tb.ToJson())!;
        // Only the text with a Key counts as a field, and its key shows in CustomKeys. Texts saved
        // without ids come back with distinct ids.
        Assert.Equal(1, back.FieldCount);
        Assert.Equal(new[] { "u:Chủ đầu tư" }, back.CustomKeys);
        Assert.Equal(2, back.Texts.Select(t => t.Id).Distinct().Count());
        // Changing the schema tag in the JSON makes FromJson return null.
        Assert.Null(SiteTitleBlock.FromJson(tb.ToJson().Replace("innotb/1", "innotb/9")));
        // Pretty trims, collapses the double space, drops the trailing colon and lowercases all
        // but the first letter.
        Assert.Equal("Chủ đầu tư", SiteTitleBlock.Pretty("CHỦ  ĐẦU TƯ:"));
    }
}
