/*
 * Tests the naming, layer set and instance and type mark rules, along with template mark prefixes
 * and family plane uses.
 */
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
        // Field drops accents, splits on spaces and hyphens, and capitalises each word. Compose
        // joins only the non-blank parts with hyphens. A space, or the wrong category code, gives
        // one issue.
        Assert.Equal("BeTongCotThep", EvnovikNaming.Field("bê tông  cốt-thép"));
        Assert.Equal("INB-CO", EvnovikNaming.Compose("INB", "", "CO", " ", ""));
        Assert.Empty(EvnovikNaming.NameIssues("INB-CO-BTCT", "CO"));
        Assert.Single(EvnovikNaming.NameIssues("INB CO", "CO"));
        Assert.Single(EvnovikNaming.NameIssues("INB-DA", "CO"));
    }

    [Fact]
    public void LayerSet_RoundTripAndValidate()
    {
        // The unknown function "nope" reads back as "finish". The third row is variable but lies
        // below the core, so Validate refuses it until Var is cleared. Unparseable text gives a
        // single row.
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
        // "B" and "b" share one counter that starts above the reserved "B-7", so a gets 8 and b
        // gets 9. The unmarked c starts at 1, and all three objects are filled.
        Assert.Equal(3, InstMarkSeq.Fill(objs, seq, Mark, new Dictionary<string, string> { ["site:z"] = "B-7" }));
        Assert.Equal(8, seq["site:a"].N);
        Assert.Equal(9, seq["site:b"].N);
        Assert.Equal(1, seq["site:c"].N);
        Assert.Equal("B-8", InstMarkSeq.Format(" B ", seq["site:a"].N));
        // Prune removes only site:old, while el:x stays.
        Assert.Equal(1, InstMarkSeq.Prune(objs.Select(o => o.Item1), seq));
        Assert.True(seq.ContainsKey("el:x"));
    }

    [Fact]
    public void TypeMarkCode_IsZonePlusBase26Letters()
    {
        // The zone number is followed by letters counting A to Z, then AA.
        Assert.Equal("3A", TypeMarkAuto.Code(3, 0));
        Assert.Equal("3Z", TypeMarkAuto.Code(3, 25));
        Assert.Equal("3AA", TypeMarkAuto.Code(3, 26));
    }

    [Fact]
    public void Templates_NumberTheirTypeMarksUnderTheirOwnPrefix()
    {
        var prefixes = EvnovikTemplates.All.Select(t => t.MarkPrefix).Where(p => p.Length > 0).ToList();
        Assert.Equal(prefixes.Count, prefixes.Distinct().Count());
    }

    [Fact]
    public void FamilyPlane_CornerOfASolidProfileCountsAsAUse()
    {
        // The profile corners name planes A to D, so plane A lists the solid's profile as a use.
        var doc = FamilyEditDoc.FromJson("""
            {"solids":[{"id":"S1","kind":"solid","shape":"extrude","from":"Z0","to":"Z1","profile":[["A","C"],["B","C"],["B","D"],["A","D"]]}]}
            """);
        Assert.Contains("Khối S1 (biên dạng)", doc.PlaneUses("A"));
    }
}
