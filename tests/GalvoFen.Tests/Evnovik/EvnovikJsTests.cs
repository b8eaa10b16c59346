using System.IO;
using GalvoFen.Evnovik;
using Xunit;

namespace GalvoFen.Tests.Evnovik;

public class EvnovikJsTests
{
    static string JsDir()
    {
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (Directory.Exists(Path.Combine(d.FullName, "stubs", "viewer", "js"))) return Path.Combine(d.FullName, "stubs", "viewer", "js");
        throw new DirectoryNotFoundException("stubs/viewer/js");
    }

    [Fact]
    public void FamilyFromTemplate_RunsThroughJintHost()
    {
        Environment.SetEnvironmentVariable("GALVOFEN_VIEWER_JS", JsDir());
        Assert.Null(EvnovikJs.LoadError);
        var doc = FamilyEditDoc.NewFromTemplate("beam", "INB-DA-Js");
        var prep = EvnovikJs.Prepare("test-beam", doc.Json, "beam");
        Assert.True(prep.Ok, prep.Error?.Message);
        Assert.True(EvnovikJs.Has("test-beam"));

        var sh = EvnovikJs.Shape("test-beam", new() { ["b"] = 300.0, ["h"] = 500.0 }, null, 3, true);
        Assert.True(sh.Ok, sh.Error?.Message);
        var body = Assert.Single(sh.Solids);
        Assert.Equal("x", body.Axis);
        Assert.Equal(3, body.To - body.From, 6);
        Assert.Equal(0.15, sh.Pos["Sau"], 6);

        var g = EvnovikJs.Geometry("test-beam", new() { ["b"] = 300.0, ["h"] = 500.0 }, null, 3, true);
        Assert.Equal(0.15, g.SectionArea!.Value, 6);

        EvnovikJs.Drop("test-beam");
        Assert.False(EvnovikJs.Shape("test-beam", new(), null, 3, true).Ok);
    }
}
