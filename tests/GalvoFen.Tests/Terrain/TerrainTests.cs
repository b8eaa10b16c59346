/*
 * Exercises the terrain features: reading survey point tables, LandXML surfaces and borehole
 * workbooks, and normalizing excavation settings. It also covers persisting terrain documents
 * through the project database, and turning volume results into estimate lines that are then
 * matched against existing estimate items. Files go to uniquely named temp paths and are deleted
 * in finally blocks. The estimate tests build the volume result by hand and pass a template
 * service made with null, so every template lookup comes back missing and produces a warning.
 */
using GalvoFen.Models;
using GalvoFen.Services;
using GalvoFen.Terrain;
using Xunit;

namespace GalvoFen.Tests.Terrain;

public class TerrainTests
{
    private static string Tmp(string ext) => Path.Combine(Path.GetTempPath(), "gf_terrain_" + Guid.NewGuid().ToString("N") + ext);

    [Fact]
    public void PointFile_ReadsTableAndGuessesNationalColumns()
    {
        var path = Tmp(".csv");
        // The header row does not parse as numbers and is counted as skipped. Column 0 holds row
        // numbers, so the guess puts N, E and Z in columns 1 to 3, and values this large make
        // GuessGeo true.
        File.WriteAllLines(path, new[] { "STT,X,Y,Z", "1,1190000.5,601000.25,3.5", "2,1190010,601005,3.7", "3,1190020,601010,3.9" });
        try
        {
            var f = TerrainPointFile.Read(path);
            Assert.Equal(3, f.Rows.Count);
            Assert.Equal(1, f.Skipped);
            Assert.True(f.GuessGeo);
            Assert.Equal((1, 2, 3), (f.GuessN, f.GuessE, f.GuessZ));
            // Points returns each row reordered as N, E, Z using the chosen columns.
            Assert.Equal(new[] { 1190000.5, 601000.25, 3.5 }, f.Points(f.GuessN, f.GuessE, f.GuessZ)[0]);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void PointFile_SemicolonMeansDecimalComma()
    {
        var path = Tmp(".txt");
        // With semicolons separating fields, commas inside fields are decimal marks, so 10,5 is
        // 10.5.
        File.WriteAllLines(path, new[] { "10,5;20,25;1,5", "11;21;2" , "12;22;2,5" });
        try
        {
            var f = TerrainPointFile.Read(path);
            Assert.Equal(new[] { 10.5, 20.25, 1.5 }, f.Rows[0]);
            // Values this small are not guessed to be geographic coordinates.
            Assert.False(f.GuessGeo);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void PointFile_SpaceSeparatedWithDecimalCommas()
    {
        var path = Tmp(".txt");
        // Spaces separate the fields, which leaves every comma free to be a decimal mark.
        File.WriteAllLines(path, new[] { "1190000,5 601000,25 3,5", "1190010,5 601005,25 3,7", "1190020,5 601010,25 3,9" });
        try
        {
            var f = TerrainPointFile.Read(path);
            Assert.Equal(3, f.Rows.Count);
            Assert.Equal(new[] { 1190000.5, 601000.25, 3.5 }, f.Rows[0]);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void LandXml_ReadsSurface_SkipsHiddenFaces_ConvertsFeet()
    {
        var path = Tmp(".xml");
        // The file declares feet. Point 4 has a non-numeric height, the second face is marked
        // hidden with i="1", and the third face refers to a point id that does not exist.
        File.WriteAllText(path, """
            <LandXML><Units><Imperial linearUnit="foot"/></Units>
            <Surfaces><Surface name="EG"><Definition><Pnts>
              <P id="1">0 0 10</P><P id="2">100 0 10</P><P id="3">0 100 10</P><P id="4">100 100 bad</P>
            </Pnts><Faces><F>1 2 3</F><F i="1">3 2 1</F><F>1 2 9</F></Faces></Definition></Surface></Surfaces></LandXML>
            """);
        try
        {
            var x = TerrainLandXml.Read(path);
            var s = Assert.Single(x.Surfaces);
            Assert.Equal("EG", s.Name);
            // The bad point is dropped, and of the three faces only the first survives.
            Assert.Equal(3, s.Points.Count);
            Assert.Single(s.Faces);
            // Feet convert to metres at 0.3048: 100 ft is 30.48 m and 10 ft is 3.048 m.
            Assert.Equal(30.48, s.Points[1][0], 6);
            Assert.Equal(3.048, s.Points[0][2], 6);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void HoleFile_TemplateRoundTrip()
    {
        var path = Tmp(".xlsx");
        var layers = new List<TerrainLayer> { new() { Name = "Đắp" }, new() { Name = "Sét pha" }, new() { Name = "Sét" } };
        try
        {
            // The template is written with sample holes that use the given layer names, then read
            // back through the normal reader.
            TerrainHoleFile.WriteTemplate(path, layers, geo: false);
            var f = TerrainHoleFile.Read(path);
            Assert.Equal(new[] { "HK1", "HK2" }, f.Holes.Select(h => h.Name));
            var h2 = f.Holes[1];
            Assert.Equal((40.0, 25.0, 2.8), (h2.X, h2.Y, h2.Z!.Value));
            // Each row pairs a layer name with a number, in the order the layers were given.
            Assert.Equal(new[] { ("Đắp", 1.5), ("Sét pha", 4.0), ("Sét", 10.0) }, f.Holes[0].Rows);
            Assert.False(f.GuessGeo);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void Dig_LaneWidthAndNormalize()
    {
        // Lane width is the chord 2 × reach × sin(swing / 2): 2 × 8 × sin 45° = 11.3137, and a
        // 180° swing gives the full 16.
        Assert.Equal(11.3137, TerrainDigUi.LaneWidth(8, 90), 4);
        Assert.Equal(16, TerrainDigUi.LaneWidth(8, 180), 9);
        var d = new TerrainDig { Swing = 500, Reach = double.NaN, From = new[] { 1.0 },
            Stages = { new TerrainDigStage { Kind = "x", Bottom = double.NaN, Lanes = new() { new TerrainDigLane { Poly = { new[] { 1.0, 2 } } } } } } };
        // Every field starts out of range. Swing 500 becomes 180, a NaN reach becomes 8, and a
        // one-number origin is dropped. The unknown kind becomes free, a NaN bottom becomes null,
        // and the stage gets a generated id.
        d.Normalize();
        Assert.Equal((180.0, 8.0), (d.Swing, d.Reach));
        Assert.Null(d.From);
        var s = Assert.Single(d.Stages);
        Assert.Equal("free", s.Kind);
        Assert.Null(s.Bottom);
        Assert.Null(s.Lanes);                               // a lane needs 2 points
        Assert.StartsWith("st_", s.Id);
    }

    [Fact]
    public void Store_SaveAndLoad_KeepsPitDigAndManualShoring()
    {
        var path = Tmp(".db");
        try
        {
            var doc = new TerrainDoc();
            // The shoring member has an unknown kind and level indexes the pit cannot satisfy, so
            // the loaded document shows how both are normalized.
            var pit = new TerrainPit { Id = "p1", Name = "H1", Poly = { new[] { 0.0, 0 }, new[] { 10.0, 0 }, new[] { 10.0, 10 } }, Bottom = -3, Wall = "larsen",
                Dig = new TerrainDig { On = true, Stages = { new TerrainDigStage { Id = "s1", Kind = "main", Bottom = -3 } } },
                Shoring = new TerrainShoring { Manual = new TerrainShoreManual { Members = { new TerrainShoreMember { K = "?", A = new[] { 0.0, 1 }, B = new[] { 10.0, 1 }, Lv = new() { 0, 7 } } } } } };
            doc.Pits.Add(pit);
            using (var db = new EstimateDbContext(path)) TerrainStore.Save(db, doc);
            using (var db = new EstimateDbContext(path))
            {
                var d = TerrainStore.Load(db, out var failed);
                Assert.False(failed);
                var p = Assert.Single(d.Pits);
                Assert.Equal(-3, Assert.Single(p.Dig!.Stages).Bottom);
                var m = Assert.Single(p.Shoring!.Manual!.Members);
                Assert.Equal("strut", m.K);                    // unknown kind → strut
                Assert.Null(m.Lv);                             // the pit has no shoring levels, so no index is valid
            }
        }
        finally { Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools(); File.Delete(path); }
    }

    [Fact]
    public void Estimate_PitLinesByGrade_BackfillAndCompare()
    {
        var doc = new TerrainDoc();
        doc.Pits.Add(new TerrainPit { Id = "p1", Name = "H1", TaskRef = "def|t9|span", TaskName = "Đào" });
        // Three layers graded I, IIa and II give this pit volumes of 10, 20 and 5.
        var vol = new TerrainVolumeResult
        {
            Ok = true,
            Layers = { new() { Grade = "I" }, new() { Grade = "IIa" }, new() { Grade = "II" } },
            Pits = { new() { Ok = true, Id = "p1", Name = "H1", Depth = 3, Area = 100, Layers = new[] { 10.0, 20, 5 },
                Backfill = new TerrainBackfill { Net = 7, K = 0.95 } } },
        };
        var warn = new List<string>();
        var lines = TerrainEstimate.Build(doc, vol, new TerrainEstOptions(), new NormTemplateService(null), warn, null);
        // Lines are keyed by pit and soil group. IIa folds into II, so the II line carries 20 + 5
        // = 25, and the backfill line takes the net volume 7.
        Assert.Equal(new[] { "terrain|pit|p1|I", "terrain|pit|p1|II", "terrain|fill|p1" }, lines.Select(l => l.Key));
        Assert.Equal(new[] { 10.0, 25, 7 }, lines.Select(l => l.Quantity));
        // The task id is the middle field of the pit's task reference def|t9|span.
        Assert.Equal("t9", lines[0].TaskId);
        Assert.Contains(warn, w => w.Contains("DAO_MONG_MD"));      // deep pit → machine template, missing here

        var items = new List<EstimateItem>
        {
            new() { QuantitySource = "terrain|pit|p1|I", Quantity = 10 },
            new() { QuantitySource = "terrain|pit|p1|II", Quantity = 3 },
            new() { QuantitySource = "terrain|pit|gone|I", Quantity = 4 },
            new() { QuantitySource = "elem|x", Quantity = 1 },
        };
        // Compare matches lines to items by QuantitySource. An equal quantity gives same and is
        // excluded, and a different one gives qty. A line with no item gives add, and a terrain
        // item with no line gets an appended remove line holding that item. The elem item is not
        // terrain and adds no line.
        TerrainEstimate.Compare(lines, items);
        Assert.Equal(new[] { "same", "qty", "add", "remove" }, lines.Select(l => l.Action));
        Assert.False(lines[0].Include);
        Assert.Same(items[2], lines[3].Existing);
    }

    [Fact]
    public void Estimate_DWallFollowsOptions_StagedFillAndCoversGetLines()
    {
        var doc = new TerrainDoc();
        doc.Pits.Add(new TerrainPit { Id = "p1", Name = "H1", Dig = new TerrainDig { Stages = { new TerrainDigStage { Id = "s1", FillTaskRef = "def|t4|span" } } } });
        var vol = new TerrainVolumeResult
        {
            Ok = true,
            Pits = { new() { Ok = true, Id = "p1", Name = "H1", Dw = new TerrainDiaphragmInfo { N = 4, V = 100 },
                Dig = new TerrainDigVolume { Stages = { new() { Id = "s1", Name = "Đợt 1", Fill = new TerrainDigFill { Net = 12, K = 0.9 } } } } } },
            Covers = { new() { Ok = true, Id = "a1", Name = "Sân", Kind = "concrete", Area = 50, Thick = 0.2, Volume = 10 } },
        };
        // Only the concrete pour method differs between the two builds; the steel option is the
        // same in both.
        List<TerrainEstLine> Lines(string pour, List<string> warn)
            => TerrainEstimate.Build(doc, vol, new TerrainEstOptions { DwConcrete = pour, DwSteel = "200|0.5" }, new NormTemplateService(null), warn, null);
        var warn = new List<string>();
        var pump = Lines("pump", warn);
        var tremie = Lines("tremie", new List<string>());
        Assert.Equal("BT_TUONG_VAY_BOM", pump.Single(l => l.Key == "terrain|conc|p1").TemplateId);
        Assert.Equal("BT_TUONG_VAY_ONG", tremie.Single(l => l.Key == "terrain|conc|p1").TemplateId);
        // The slurry quantity is the wall volume V.
        Assert.Equal(100, pump.Single(l => l.Key == "terrain|slurry|p1").Quantity);
        Assert.Equal(new[] { 10.0, 10 }, pump.Where(l => l.Key.StartsWith("terrain|steel|p1|")).Select(l => l.Quantity));   // 100 m³ × 200 kg, half D > 18
        var fill = pump.Single(l => l.Key == "terrain|fill|p1|s1");
        // Staged fill gets one key per stage, that stage's net volume, and the task id from the
        // stage's own fill reference.
        Assert.Equal((12.0, "t4"), (fill.Quantity, fill.TaskId));
        Assert.Equal(10, pump.Single(l => l.Key == "terrain|cover|a1").Quantity);
        Assert.Contains(warn, w => w.Contains("BT_TUONG_VAY_BOM"));
    }

    [Fact]
    public void Estimate_GuideWallsAndCapBeamGetLines()
    {
        var doc = new TerrainDoc();
        var vol = new TerrainVolumeResult
        {
            Ok = true,
            Pits = { new() { Ok = true, Id = "p1", Name = "H1", Dw = new TerrainDiaphragmInfo { N = 4, V = 100, Guide = true, GuideB = 0.2, GuideV = 6, GuideForm = 30 } } },
            Walls = { new() { Ok = true, Id = "w1", Name = "T1", Pw = new TerrainPileWallInfo { Kind = "bored", N = 10, VPile = 50, Cap = true, VCap = 3 } } },
        };
        var warn = new List<string>();
        var lines = TerrainEstimate.Build(doc, vol, new TerrainEstOptions(), new NormTemplateService(null), warn, null);
        // The guide wall takes GuideV for concrete and GuideForm for formwork, and the pile wall
        // cap takes VCap.
        Assert.Equal(6, lines.Single(l => l.Key == "terrain|guide|p1").Quantity);
        Assert.Equal(("VK_VAN_KHUON_TUONG", 30.0), lines.Where(l => l.Key == "terrain|guideform|p1").Select(l => (l.TemplateId, l.Quantity)).Single());
        Assert.Equal(3, lines.Single(l => l.Key == "terrain|cap|w1").Quantity);
        Assert.Contains(warn, w => w.Contains("BT_DAM_GIANG_SAN_BOM"));    // a missing template warns as the other lines do
    }

    /// <summary>
    /// A leading number in the unit scales the quantity, and a unit with no number has factor 1.
    /// </summary>
    [Theory]
    [InlineData("100m³", 100)]
    [InlineData("m³", 1)]
    [InlineData("10 m dài", 10)]
    public void Estimate_UnitFactor(string unit, double f) => Assert.Equal(f, TerrainEstimate.UnitFactor(unit));

    [Fact]
    public void Soils_SoilGroupFoldsSubgrades()
    {
        // The trailing subgrade letter is removed and spaces are trimmed; null gives an empty
        // string.
        Assert.Equal("II", TerrainSoils.SoilGroup("IIa"));
        Assert.Equal("IV", TerrainSoils.SoilGroup(" IV "));
        Assert.Equal("", TerrainSoils.SoilGroup(null));
    }
}
