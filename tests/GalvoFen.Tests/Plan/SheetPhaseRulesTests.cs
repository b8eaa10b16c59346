/*
 * Tests SheetPhaseRules.Auto, which picks a phase id for a sheet from a Ctx. The Ctx holds phase
 * windows, element overrides and terrain pits. Dig-stage sheets take their stage's phase, and pit
 * sheets take the phase from the pit's override. Sheets that carry only a day fall back to date
 * rules over the windows.
 */
using GalvoFen.Phasing;
using GalvoFen.Terrain;
using Xunit;

namespace GalvoFen.Tests.Plan;

public class SheetPhaseRulesTests
{
    /// <summary>
    /// W builds a window for a phase whose id and name are both id; Level and IsParent place it in
    /// the tree.
    /// </summary>
    private static PhaseWindow W(string id, string from, string to, int level = 0, bool parent = false) => new()
    {
        Phase = new ProjectPhase { Id = id, Name = id },
        Start = DateTime.Parse(from), End = DateTime.Parse(to), Level = level, IsParent = parent,
    };

    private static readonly SheetPhaseRules.Ctx Ctx = new()
    {
        Windows = new[] { new PhaseWindow(), W("p1", "2026-01-01", "2026-01-31", 0, true), W("p2", "2026-01-10", "2026-01-20", 1), W("p3", "2026-02-01", "2026-02-28") },
        Overrides = new[] { new PhaseElementOverride { Key = "pit:A", CreatedPhaseId = "p1" } },
        Pits = new[] { new TerrainPit { Id = "A", Dig = new TerrainDig { Stages = { new TerrainDigStage { PhaseId = "p2" }, new TerrainDigStage { PhaseId = "p3" } } } } },
    };

    [Fact]
    public void A_dig_stage_sheet_takes_the_stage_phase_and_a_pit_sheet_the_pit_dig_phase()
    {
        // St = 1 picks the second dig stage, which is in p3.
        Assert.Equal("p3", SheetPhaseRules.Auto(Ctx, new SheetPhaseRules.SheetInfo { Type = "dd_dot", Pit = "A", St = 1 }));
        // The pit's phase p1 comes from the override keyed pit:A.
        Assert.Equal("p1", SheetPhaseRules.Auto(Ctx, new SheetPhaseRules.SheetInfo { Type = "hc_kp", Pit = "A" }));
        // A stage index past the pit's stages falls back to the pit.
        Assert.Equal("p1", SheetPhaseRules.Auto(Ctx, new SheetPhaseRules.SheetInfo { Type = "dd_dot", Pit = "A", St = 7 }));
    }

    [Fact]
    public void An_old_sheet_day_picks_the_deepest_phase_holding_it_or_the_nearest_finish()
    {
        // On 15 January both p1 and p2 hold the day, and p2 at level 1 is deeper, so it wins.
        Assert.Equal("p2", SheetPhaseRules.Auto(Ctx, new SheetPhaseRules.SheetInfo { Type = "tmb", Day = "2026-01-15" }));
        // 25 January lies only in p1.
        Assert.Equal("p1", SheetPhaseRules.Auto(Ctx, new SheetPhaseRules.SheetInfo { Type = "tmb", Day = "2026-01-25" }));
        // 10 March lies in no window, and p3 is the phase that finishes nearest to it.
        Assert.Equal("p3", SheetPhaseRules.Auto(Ctx, new SheetPhaseRules.SheetInfo { Type = "tmb", Day = "2026-03-10" }));
        // This day text is not read as a date, so no phase is picked.
        Assert.Null(SheetPhaseRules.Auto(Ctx, new SheetPhaseRules.SheetInfo { Type = "tmb", Day = "15/01/2026" }));
        var none = new SheetPhaseRules.Ctx { Windows = new[] { new PhaseWindow() } };
        Assert.False(none.HasPhases);
        Assert.Null(SheetPhaseRules.Auto(none, new SheetPhaseRules.SheetInfo { Type = "tmb", Day = "2026-01-15" }));
    }
}
