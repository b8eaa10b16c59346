/*
 * Tests the naming and text helpers of the building grid and level editor. These cover next grid
 * and level names, cleanup of bad levels and grids, and parsing of span lists and numbers typed in
 * Vietnamese style.
 */
using GalvoFen.Building;
using Xunit;

namespace GalvoFen.Tests.Evnovik;

public class BuildingNamingTests
{
    [Fact]
    public void NextGridName_ContinuesLettersPastZAndNumbers()
    {
        // Letter names ignore the numeric ones and continue past Z to AA; numbers continue from
        // the largest, 3 → 4. SeriesName steps two places from b to D.
        Assert.Equal("AA", BuildingDoc.NextGridName(new[] { "A", "Z", "3" }, true));
        Assert.Equal("4", BuildingDoc.NextGridName(new[] { "A", "3", "1" }, false));
        Assert.Equal("D", BuildingDoc.SeriesName("b", 2));
    }

    [Fact]
    public void NextLevelName_BasementBelowAllAndContinuesPrefix()
    {
        var lv = new List<BuildingLevel> { new() { Name = "Tầng 1", Elev = 0 }, new() { Name = "Tầng 5", Elev = 12 } };
        Assert.Equal("Tầng hầm 1", BuildingDoc.NextLevelName(lv, -3));
        // A level below all others starts the basement series. Otherwise the highest number
        // continues, 5 → 6, even though elevation 4 lies between the two levels.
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
        // Normalize removes the NaN level, names the unnamed one, sorts by elevation and drops the
        // 1 mm grid.
        d.Normalize();
        Assert.Equal(new[] { "c", "a" }, d.Levels.Select(l => l.Id));
        Assert.False(string.IsNullOrWhiteSpace(d.Levels[1].Name));
        Assert.Empty(d.Grids);
    }
    [Fact]
    public void SpanText_ParsesRepeatsVnNumbersAndLimits()
    {
        // Spans typed in millimetres come back in metres, and "3x8000" repeats 8 three times. A
        // zero span fails with its token as err. 201x1000 is rejected too, and 400 spans get the
        // too-many-spans message.
        Assert.Equal(new[] { 4.0, 6.0, 8.0, 8.0, 8.0 }, BuildingText.ParseSpans("4000 6000; 3x8000", out var err));
        Assert.Null(err);
        Assert.Null(BuildingText.ParseSpans("3x0", out err));
        Assert.Equal("3x0", err);
        Assert.Null(BuildingText.ParseSpans("201x1000", out err));
        Assert.Null(BuildingText.ParseSpans("200x1000 200x1000", out err));
        Assert.Equal("quá nhiều nhịp", err);
        // A dot groups thousands and a comma marks decimals. ParseMm also takes a space as a
        // thousands separator.
        Assert.Equal(3000.5, BuildingText.ParseNum("3.000,5"));
        Assert.Equal(6000, BuildingText.ParseNum("6.000"));
        Assert.Equal(2.5, BuildingText.ParseMm("2 500"));
        Assert.Equal(new[] { 0.0, 4.0, 10.0 }, BuildingText.Positions(new() { 4, 6 }));
        // Names compare without case, so "A" and "A'" are both taken and one more prime is added.
        Assert.Equal("A''", BuildingText.UniqueName("A", new() { "a", "A'" }));
    }
}
