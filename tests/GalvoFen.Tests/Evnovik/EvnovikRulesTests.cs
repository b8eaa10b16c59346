using System.IO;
using GalvoFen.Evnovik;
using GalvoFen.Marks;
using GalvoFen.Types;
using Xunit;

namespace GalvoFen.Tests.Evnovik;

public class EvnovikRulesTests
{
    [Fact]
    public void Naming_FoldsFieldsAndChecksNames()
    {
        Assert.Equal("BeTongCotThep", EvnovikNaming.Field("bê tông  cốt-thép"));
        Assert.Equal("INB-CO", EvnovikNaming.Compose("INB", "", "CO", " ", ""));
        Assert.Empty(EvnovikNaming.NameIssues("INB-CO-BTCT", "CO"));
        Assert.Single(EvnovikNaming.NameIssues("INB CO", "CO"));
        Assert.Single(EvnovikNaming.NameIssues("INB-DA", "CO"));
    }

    [Fact]
    public void LayerSet_RoundTripAndValidate()
    {
        var s = EvnovikLayerSet.Parse("{\"ref\":\"core\",\"rows\":[{\"fn\":\"finish\",\"mat\":\"Vữa\",\"t\":15},{\"core\":true},{\"fn\":\"nope\",\"mat\":\"\",\"t\":20,\"v\":true}]}");
        Assert.Equal(3, s.Rows.Count);
        Assert.Equal("finish", s.Rows[2].Fn);
        Assert.Equal("Lớp biến đổi phải nằm trên lõi kết cấu.", s.Validate());
        s.Rows[2].Var = false;
        Assert.Null(s.Validate());
        var back = EvnovikLayerSet.Parse(s.ToJson());
        Assert.Equal(s.ToJson(), back.ToJson());
        Assert.Single(EvnovikLayerSet.Parse("not json").Rows);
    }

    [Fact]
    public void InstMarkSeq_SharesPoolByTypeMarkAndPrunes()
    {
        var seq = new Dictionary<string, MarkSeq> { ["site:old"] = new() { N = 3, G = "t:1" }, ["el:x"] = new() { N = 1, G = "t:9" } };
        var objs = new List<(string, string)> { ("site:a", "t:1"), ("site:b", "t:2"), ("site:c", "l:pack") };
        string Mark(string g) => g == "t:1" ? "B" : g == "t:2" ? "b" : "";
        Assert.Equal(3, InstMarkSeq.Fill(objs, seq, Mark, new Dictionary<string, string> { ["site:z"] = "B-7" }));
        Assert.Equal(8, seq["site:a"].N);
        Assert.Equal(9, seq["site:b"].N);
        Assert.Equal(1, seq["site:c"].N);
        Assert.Equal("B-8", InstMarkSeq.Format(" B ", seq["site:a"].N));
        Assert.Equal(1, InstMarkSeq.Prune(objs.Select(o => o.Item1), seq));
        Assert.True(seq.ContainsKey("el:x"));
    }

    [Fact]
    public void TypeMarkCode_IsZonePlusBase26Letters()
    {
        Assert.Equal("3A", TypeMarkAuto.Code(3, 0));
        Assert.Equal("3Z", TypeMarkAuto.Code(3, 25));
        Assert.Equal("3AA", TypeMarkAuto.Code(3, 26));
    }

    [Fact]
    public void FamilyEditDoc_FromTemplate_EditUndoRedo()
    {
        var doc = FamilyEditDoc.NewFromTemplate("beam", "INB-DA-Test");
        Assert.Contains(doc.Params, p => p.Key == "h");
        var before = doc.Json;
        Assert.Null(doc.SetParam("h", "default", "600"));
        var after = doc.Json;
        Assert.NotEqual(before, after);
        Assert.True(doc.Undo());
        Assert.Equal(before, doc.Json);
        Assert.True(doc.Redo());
        Assert.Equal(after, doc.Json);
        Assert.NotNull(doc.SetParam("nope", "default", "1"));
    }
    [Fact]
    public void Migrate_V1Family_RenamesBuiltinClashAndStampsFormat()
    {
        var old = "{\"format\":\"innofamily/1\",\"template\":{\"id\":\"beam\",\"version\":1}," +
                  "\"params\":[{\"key\":\"baseOffset\",\"name\":\"X\",\"data\":\"length\"},{\"key\":\"h\",\"formula\":\"baseOffset*2\"}]," +
                  "\"dims\":[{\"id\":\"d1\",\"from\":\"A\",\"to\":\"B\",\"value\":\"baseOffset\"}]}";
        var up = EvnovikMigrate.Upgrade(old, out int from, out var info);
        Assert.Equal(1, from);
        Assert.Equal(EvnovikMigrate.Current, EvnovikMigrate.FormatOf(up));
        Assert.Equal("baseOffset2", info.Renames["baseOffset"]);
        var root = System.Text.Json.Nodes.JsonNode.Parse(up)!;
        Assert.Equal("baseOffset2*2", (string?)root["params"]![1]!["formula"]);
        Assert.Equal("baseOffset2", (string?)root["dims"]![0]!["value"]);
        Assert.Equal("instance", (string?)root["builtin"]![EvnovikFamily.MaterialKey]!["by"]);
        Assert.Equal(up, EvnovikMigrate.Upgrade(up));
    }
    [Fact]
    public void EvnovikFile_SavedByEditorReadsBack()
    {
        var dir = Directory.CreateTempSubdirectory("evnovik");
        EvnovikNaming.StorePath = Path.Combine(dir.FullName, "naming.json");
        var doc = FamilyEditDoc.NewFromTemplate("beam", "INB-DA-File");
        Assert.Null(doc.SetAuthor("Tester"));
        var path = Path.Combine(dir.FullName, "dam.evnovik");
        Assert.Null(doc.Save(path));
        var pkg = EvnovikFile.Read(path);
        Assert.Equal("INB-DA-File", pkg.Name);
        Assert.Equal("beam", pkg.TemplateId);
        Assert.Matches("^[0-9a-f]{32}$", pkg.Id);
        Assert.Equal(EvnovikMigrate.Current, EvnovikMigrate.FormatOf(pkg.Json));
        Assert.Throws<EvnovikException>(() => EvnovikFile.Read(new byte[] { 1, 2, 3 }));
    }
}
