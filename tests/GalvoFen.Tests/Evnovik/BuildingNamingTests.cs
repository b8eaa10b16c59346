using GalvoFen.Building;
using Xunit;

namespace GalvoFen.Tests.Evnovik;

public class BuildingNamingTests
{
    [Fact]
    public void NextGridName_ContinuesLettersPastZAndNumbers()
    {
        Assert.Equal("AA", BuildingDoc.NextGridName(new[] { "A", "Z", "3" }, true));
        Assert.Equal("4", BuildingDoc.NextGridName(new[] { "A", "3", "1" }, false));
        Assert.Equal("D", BuildingDoc.SeriesName("b", 2));
    }

    [Fact]
    public void NextLevelName_BasementBelowAllAndContinuesPrefix()
    {
        var lv = new List<BuildingLevel> { new() { Name = "Tầng 1", Elev = 0 }, new() { Name = "Tầng 5", Elev = 12 } };
        Assert.Equal("Tầng hầm 1", BuildingDoc.NextLevelName(lv, -3));
        Assert.Equal("Tầng 6", BuildingDoc.NextLevelName(lv, 4));
    }

    [Fact]
    public void Normalize_DropsBadLevelsNamesAndSorts()
    {
        var d = new BuildingDoc();
        d.Levels.Add(new BuildingLevel { Id = "a", Name = "", Elev = 3 });
        d.Levels.Add(new BuildingLevel { Id = "b", Name = "Móng", Elev = double.NaN });
        d.Levels.Add(new BuildingLevel { Id = "c", Name = "Trệt", Elev = 0 });
        d.Grids.Add(new BuildingGrid { Id = "g", Name = "1", X1 = 0, Y1 = 0, X2 = 0.001, Y2 = 0 });
        d.Normalize();
        Assert.Equal(new[] { "c", "a" }, d.Levels.Select(l => l.Id));
        Assert.False(string.IsNullOrWhiteSpace(d.Levels[1].Name));
        Assert.Empty(d.Grids);
    }
}
