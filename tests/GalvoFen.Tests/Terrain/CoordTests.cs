/*
 * Checks the coordinate-frame code: parsing and normalizing the frame document, placement
 * identity, and number parsing and formatting in either decimal convention. It also covers
 * axis-name ordering, saving to and loading from the project database, and reading vectors and
 * placements out of a JSON message. Most tests call static helpers directly; only the store test
 * needs a database file.
 */
using GalvoFen.Coord;
using GalvoFen.SceneEnv;
using GalvoFen.Services;
using Xunit;

namespace GalvoFen.Tests.Terrain;

public class CoordTests
{
    [Fact]
    public void FrameDoc_RoundTrip_Normalizes()
    {
        var json = """
            {"origin":[1,2],"ref":"m1","geo":{"name":"VN-2000","n":1190000,"e":601000,"h":2,"rot":540,"scale":0},
             "models":{"m2":{"dx":5,"dy":-3,"dz":0,"rot":90},"":{"mode":"file"}},
             "north":{"pn":190,"pbp":[1,2,3],"pbpAxes":[" 1 ","A","B"]},"pbpAxes":["1",""]}
            """;
        var d = CoordFrameDoc.Parse(json, out bool failed);
        Assert.False(failed);
        Assert.False(d.HasOrigin);                       // fewer than 3 numbers
        Assert.Equal(180, d.Geo!.Rot);                    // 540 folds to 180
        Assert.Equal(1, d.Geo.Scale);                     // non-positive scale → 1
        Assert.Equal(new[] { "m2" }, d.Models.Keys);      // blank id dropped
        Assert.Equal("manual", d.Models["m2"].Mode);
        // North 190 degrees folds to 190 - 360 = -170.
        Assert.Equal(-170, d.North!.Pn);
        // The axis names come back trimmed, and only the first two of the three remain.
        Assert.Equal(new[] { "1", "A" }, d.North.PbpAxes);
        // A top-level axis list that contains a blank name is read back as null, not as a
        // shortened list.
        Assert.Null(d.PbpAxes);

        // Serializing, parsing and serializing again must give the same text, so a normalized
        // document survives the round trip unchanged.
        var back = CoordFrameDoc.Parse(d.ToJson());
        Assert.Equal(d.ToJson(), back.ToJson());
        // Malformed JSON sets the failed flag and yields a document with no models instead of
        // throwing.
        Assert.True(CoordFrameDoc.Parse("{oops", out failed).Models.Count == 0 && failed);
    }

    [Fact]
    public void Placement_IdentityAndModeText()
    {
        // An offset of 1e-12 still counts as identity, so IsIdentity allows a tolerance instead of
        // demanding exact zero.
        Assert.True(new CoordPlacement { Dx = 1e-12 }.IsIdentity);
        Assert.False(new CoordPlacement { Rot = 0.5 }.IsIdentity);
        Assert.Equal("Theo file", CoordPlacement.ModeText("file"));
    }

    [Theory]
    [InlineData("1.234,5", 1234.5)]
    [InlineData("2,5", 2.5)]
    [InlineData(" 12 345 ", 12345)]
    public void Text_TryNum(string s, double v)
    {
        // A dot followed by a comma reads as grouping then decimal, a lone comma reads as a
        // decimal mark, and spaces read as digit grouping.
        Assert.True(CoordText.TryNum(s, out var r));
        Assert.Equal(v, r, 9);
    }

    [Theory]
    [InlineData("2,345,678.125", 2345678.125)]
    [InlineData("2.345.678,125", 2345678.125)]
    [InlineData("1.190.000", 1190000)]
    [InlineData("601000.5", 601000.5)]
    public void Text_TryCoord(string s, double v)
    {
        // In 2,345,678.125 and 2.345.678,125 the repeated separator is grouping and the other one
        // is the decimal mark. With repeated dots and no comma, as in 1.190.000, every dot is
        // grouping.
        Assert.True(CoordText.TryCoord(s, out var r));
        Assert.Equal(v, r, 6);
    }

    [Fact]
    public void Text_FormatAndAxes()
    {
        Assert.False(CoordText.TryNum("abc", out _));
        Assert.False(CoordText.TryCoord("", out _));
        // Output uses a decimal comma and drops trailing zeros; -0.0001 at two places and NaN both
        // print as plain 0.
        Assert.Equal("2,5", CoordText.F(2.5, 3));
        Assert.Equal("0", CoordText.F(-0.0001, 2));
        Assert.Equal("0", CoordText.F(double.NaN, 2));
        // 850 stays in metres, while 12345 m becomes 12,3 km with one decimal.
        Assert.Equal("850 m", CoordText.Km(850));
        Assert.Equal("12,3 km", CoordText.Km(12345));
        var names = new List<string> { "B1", "10", "A", "2" };
        // Numeric names sort first and by value, so 2 precedes 10; names with letters follow.
        names.Sort(CoordText.AxisCompare);
        Assert.Equal(new[] { "2", "10", "A", "B1" }, names);
        // AxisKey ignores case, surrounding spaces and hyphens, so both spellings give the same
        // key.
        Assert.Equal(CoordText.AxisKey("a-1"), CoordText.AxisKey(" A1 "));
    }

    [Fact]
    public void Stores_SaveAndLoad_OnProjectDb()
    {
        var path = Path.Combine(Path.GetTempPath(), "gf_coord_" + Guid.NewGuid().ToString("N") + ".db");
        // The finally block clears SQLite connection pools before deleting, since a pooled
        // connection can keep the file open.
        try
        {
            using (var db = new EstimateDbContext(path))
            {
                // A fresh database has no stored frame: Load returns a document with no geo and
                // does not report failure.
                Assert.Null(CoordFrameStore.Load(db, out var f0).Geo);
                Assert.False(f0);
                var doc = new CoordFrameDoc { Ref = "m1", Origin = new[] { 1.0, 2, 3 }, Geo = new CoordGeo { N = 10, E = 20, Source = "manual" } };
                CoordFrameStore.Save(db, doc, dirtyGeneral: false);
                CoordFrameStore.Save(db, doc, dirtyGeneral: false);        // upsert, still one row
                SceneEnvStore.Save(db, "{\"hour\":9}", markDirty: false);
            }
            // A second context on the same file shows the saved rows came from disk.
            using (var db = new EstimateDbContext(path))
            {
                var d = CoordFrameStore.Load(db, out var failed);
                Assert.False(failed);
                Assert.Equal("m1", d.Ref);
                Assert.Equal(20, d.Geo!.E);
                Assert.Equal("{\"hour\":9}", SceneEnvStore.LoadJson(db));
            }
            Assert.True(SceneEnvStore.IsJsonObject("{}"));
            Assert.False(SceneEnvStore.IsJsonObject("[1]"));
        }
        finally { Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools(); File.Delete(path); }
    }

    [Fact]
    public void Service_ReadsReportedOriginAndPlacement()
    {
        using var msg = System.Text.Json.JsonDocument.Parse("""{"origin":[1,2,3,4],"bad":[1,"x",3],"placement":{"dx":1,"dy":2,"dz":3,"rot":4}}""");
        // Only the first three numbers of a longer array are kept, while an array holding any
        // non-number gives null.
        Assert.Equal(new[] { 1.0, 2, 3 }, CoordFrameService.ReadVec(msg.RootElement, "origin"));
        Assert.Null(CoordFrameService.ReadVec(msg.RootElement, "bad"));
        var p = CoordFrameService.ReadPlacement(msg.RootElement)!;
        // A placement read from a message is tagged as manual mode.
        Assert.Equal("manual", p.Mode);
        Assert.Equal(4, p.Rot);
    }
}
