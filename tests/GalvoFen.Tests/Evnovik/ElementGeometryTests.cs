/*
 * Tests geometry helpers of the element editor: rigid transforms, ramp segments, sloped slab
 * planes and arcs, sketch checks, re-entrant roof gables and re-hosting on another wall. The
 * checks that return a string give null for valid input and a message otherwise.
 */
using GalvoFen.Evnovik;
using Xunit;

namespace GalvoFen.Tests.Evnovik;

public class ElementGeometryTests
{
    [Fact]
    public void Xf_RotateAndMirror()
    {
        // Rotating (2, 0) by 90° about (1, 0) gives (1, 1), and a rotation is not a reflection.
        var r = ElementEdit.Xf.Rotate(90, 1, 0);
        var (x, y) = r.Apply(2, 0);
        Assert.Equal(1, x, 9); Assert.Equal(1, y, 9);
        Assert.False(r.Reflect);
        // The line through (0, 0) and (0, 1) is the y axis, so (3, 2) maps to x = −3.
        var m = ElementEdit.Xf.MirrorLine(0, 0, 0, 1);
        Assert.True(m.Reflect && m.Valid);
        Assert.Equal(-3, m.Apply(3, 2).Item1, 9);
    }

    [Fact]
    public void RampSegments_SplitsSweepEvenly()
    {
        // A full turn at 12 segments per turn gives 12 segments of 30°; a ramp only 0.05 wide
        // between its radii is expected to get a message.
        var (n, seg) = ElementEdit.RampSegments(new ElementEdit.RampReq { SweepDeg = 360, SegPerTurn = 12 });
        Assert.Equal(12, n); Assert.Equal(30, seg, 9);
        Assert.NotNull(ElementEdit.CheckRamp(new ElementEdit.RampReq { R1 = 2, R2 = 2.05, SweepDeg = 90, RisePerTurn = 3 }));
    }

    [Fact]
    public void SlabSlope_HeightAndJsonRoundTrip()
    {
        var s = new SlabSlope { AX = 0, AY = 0, BX = 10, BY = 0, ZA = 0, ZB = 0.5 };
        // Height runs linearly from ZA to ZB along AB and ignores the sideways offset. So x = 5
        // gives 0.25, and the grade is 0.5 / 10.
        Assert.Equal(0.25, s.HeightAt(5, 3), 9);
        Assert.Equal(0.05, s.Grade, 9);
        var back = SlabSlope.FromJson(s.ToJson());
        Assert.Equal(s, back);
        // A bulge of 1 makes a half circle of radius 1, with length π. (0, −1) is its midpoint, so
        // the height there is halfway.
        var arc = new SlabSlope { AX = -1, AY = 0, BX = 1, BY = 0, Bulge = 1, ZA = 0, ZB = 1 };
        Assert.Equal(System.Math.PI, arc.Length, 6);
        Assert.Equal(0.5, arc.HeightAt(0, -1), 6);
        Assert.Null(ElementEdit.CheckSlope(s));
    }
    [Fact]
    public void CheckSketch_OutlineAndHoleRules()
    {
        var sq = new List<(double X, double Y)> { (0, 0), (2, 0), (2, 2), (0, 2) };
        Assert.Null(ElementEdit.CheckSketch(new[] { sq }, "sàn"));
        // The checks refuse three collinear points as too small, a bow-tie as crossing itself, and
        // a hole outside the outline. A bulge of 60 makes an almost closed arc.
        Assert.Contains("quá nhỏ", ElementEdit.CheckSketch(new[] { new List<(double X, double Y)> { (0, 0), (1, 0), (2, 0) } }, "sàn"));
        Assert.Contains("tự cắt", ElementEdit.CheckSketch(new[] { new List<(double X, double Y)> { (0, 0), (4, 0), (1, 3), (3, -1) } }, "sàn"));
        var hole = new List<(double X, double Y)> { (3, 3), (4, 3), (4, 4), (3, 4) };
        Assert.Contains("nằm ngoài", ElementEdit.CheckSketch(new[] { sq, hole }, "sàn"));
        Assert.Contains("Cung gần kín", ElementEdit.CheckSketchB(new[] { sq }, new[] { new double[] { 60, 0, 0, 0 } }, "sàn"));
    }

    [Fact]
    public void RoofReentrantGables_ArcEdgeBulgingOutTurnsItsCornerReflex()
    {
        var e = new BimElement
        {
            Sketch = new[] { new List<(double X, double Y)> { (0, 0), (4, 0), (8, 1), (8, 5), (0, 5) } },
            SketchB = new[] { new List<double> { 0, 0.3, 0, 0, 0 } },
        };
        var outer = new List<RoofEdge> { RoofEdge.Default, new RoofEdge(null, false), RoofEdge.Default, RoofEdge.Default, RoofEdge.Default };
        // The single re-entrant gable is on edge 1 at vertex 1 and is flagged as an arc edge.
        var g = Assert.Single(ElementEdit.RoofReentrantGables(e, outer));
        Assert.Equal((1, 1, true), (g.Edge, g.Vertex, g.Arc));
    }

    [Fact]
    public void HostedXf_OnANewHostRejectsAPointPastItsEnd()
    {
        var work = new ElementDoc();
        work.Set(new BimElement { Id = "w1", X = 0, Y = 0, X2 = 4, Y2 = 0 });
        work.Set(new BimElement { Id = "w2", X = 0, Y = 5, X2 = 2, Y2 = 5 });
        var door = new BimElement { Id = "d1", Host = "w1", HostT = 3 };
        // HostT 3 is past the end of w2, which is 2 long, so no transform results. 2.000001 is
        // accepted and clamped to 2.
        Assert.Null(ElementEdit.HostedXf(work, door, ElementEdit.Xf.Move(0, 5), "w2"));
        Assert.Equal(2, ElementEdit.HostedXf(work, door with { HostT = 2.000001 }, ElementEdit.Xf.Move(0, 5), "w2")!.HostT);
    }
}
