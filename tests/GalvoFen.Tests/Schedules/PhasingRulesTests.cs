/*
 * Covers phasing. PhaseTree.Compute turns phases and an end-date callback into dated windows.
 * PhaseFilters sorts element statuses into shown, hidden and tinted sets for a show mode.
 * PhaseRules.StatusOf derives a status from life spans, and PhaseRepository saves and loads the
 * phase store in a project database. Windows builds a parent P with leaves A and B. Computed lists
 * start with an extra window for the existing state, so index 1 is the first phase.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GalvoFen.Models;
using GalvoFen.Phasing;
using GalvoFen.Services;
using GalvoFen.TimeLiner;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace GalvoFen.Tests.Schedules;

public class PhasingRulesTests
{
    /// <summary>
    /// The project start date: the existing-state window ends here and the first leaf starts here.
    /// </summary>
    private static readonly DateTime Start0 = new(2026, 3, 1);

    private static List<PhaseWindow> Windows(out ProjectPhase parent, out ProjectPhase a, out ProjectPhase b)
    {
        parent = new ProjectPhase { Id = "P", Code = "GĐ1", Name = "Phần thô" };
        a = new ProjectPhase { Id = "A", ParentId = "P", Name = "Móng", AnchorRef = "def|t1|finish" };
        b = new ProjectPhase { Id = "B", ParentId = "P", Name = "Thân", FixedDate = new DateTime(2026, 3, 20) };
        var list = new List<ProjectPhase> { parent, a, b };
        // The callback gives each phase's end: its FixedDate when set, otherwise an anchor on 10
        // March, with the flag argument false.
        return PhaseTree.Compute(list, Start0, p => p.FixedDate is { } f
            ? new PhaseEnd(f, false, "cố định")
            : new PhaseEnd(new DateTime(2026, 3, 10), false, "neo"));
    }

    [Fact]
    public void Phase_tree_chains_leaves_from_the_start_and_parents_cover_children()
    {
        var w = Windows(out _, out _, out _);
        // Three phases plus the leading existing window make four windows.
        Assert.Equal(4, w.Count);
        Assert.True(w[0].IsExisting);
        Assert.Equal(Start0, w[0].End);
        var (par, a, b) = (w[1], w[2], w[3]);
        Assert.True(par.IsParent);
        // The window ends one day after the callback's date: 10 March gives 11 March, and B's
        // fixed 20 March gives 21 March.
        Assert.Equal((Start0, new DateTime(2026, 3, 11)), (a.Start, a.End));
        // B starts where A ends, so leaves are chained in list order.
        Assert.Equal((a.End, new DateTime(2026, 3, 21)), (b.Start, b.End));
        // The parent spans from its first child's start to its last child's end.
        Assert.Equal((a.Start, b.End), (par.Start, par.End));
    }

    [Fact]
    public void Phase_tree_marks_an_anchor_earlier_than_the_previous_phase()
    {
        var list = new List<ProjectPhase> { new() { Id = "A" }, new() { Id = "B" } };
        // B's end of 5 March falls before A's end of 10 March, and only B passes true as the
        // second PhaseEnd argument.
        var w = PhaseTree.Compute(list, Start0, p => new PhaseEnd(p.Id == "A" ? new DateTime(2026, 3, 10) : new DateTime(2026, 3, 5), p.Id == "B", "x"));
        // w[2] is B. It is flagged OutOfOrder and AnchorLost, and its Start equals its End.
        Assert.True(w[2].OutOfOrder);
        Assert.True(w[2].AnchorLost);
        Assert.Equal(w[2].Start, w[2].End);
    }

    [Fact]
    public void Classify_follows_each_show_mode()
    {
        var statuses = new Dictionary<string, PhaseStatus>
        {
            ["1"] = PhaseStatus.Existing, ["2"] = PhaseStatus.New, ["3"] = PhaseStatus.Future,
            ["4"] = PhaseStatus.Demolished, ["5"] = PhaseStatus.Unlinked, ["6"] = PhaseStatus.Gone,
            ["pit:P1"] = PhaseStatus.Future, ["el:9"] = PhaseStatus.New, ["sheet:3"] = PhaseStatus.Existing,
        };
        var filter = PhaseFilters.Get("bptc-next");   // Existing as is, New override, Demolished override, Future halftone
        var palette = new PhasePalette();
        palette.Colors[PhaseStatus.New] = PhaseColor.Hex("#00FF00", 0.5);
        // Numeric keys land in Shown, Hidden and Tinted as integers. Keys such as pit:P1, el:9 and
        // sheet:3 land in the Beltarix sets under the same status rules.
        var c = PhaseFilters.Classify(statuses, filter, PhaseStatus.ExistingBase, palette);

        // Existing element 1 and unlinked element 5 are shown as they are, and Gone element 6 is
        // hidden.
        Assert.Equal(new[] { 1, 5 }, c.Shown.OrderBy(i => i));
        Assert.Equal(new[] { 6 }, c.Hidden);
        var tint = c.Tinted.ToDictionary(t => t.I, t => t.C);
        // New takes the palette colour set above, alpha included.
        Assert.Equal("#00FF00", tint[2].ToHex());
        Assert.Equal(0.5, tint[2].A);
        // Future elements get the palette's Halftone object itself.
        Assert.Same(palette.Halftone, tint[3]);
        // Demolished was not set in the palette, so its tint matches the default colour for that
        // status.
        Assert.Equal(PhaseFilters.DefaultColor(PhaseStatus.Demolished).ToHex(), tint[4].ToHex());
        Assert.Contains("pit:P1", c.BeltarixHidden);
        Assert.Equal("#00FF00", c.BeltarixTinted["el:9"].ToHex());
        Assert.Contains("sheet:3", c.BeltarixShown);
        Assert.False(c.HideUnattached);

        // The palette argument is optional. The new mode hides existing and unlinked elements and
        // turns on HideUnattached.
        var onlyNew = PhaseFilters.Classify(statuses, PhaseFilters.Get("new"), PhaseStatus.Gone);
        Assert.Contains(1, onlyNew.Hidden);
        Assert.Contains(5, onlyNew.Hidden);
        Assert.True(onlyNew.HideUnattached);
    }

    [Fact]
    public void Unlinked_elements_follow_the_project_rule()
    {
        var w = Windows(out _, out _, out _);
        // The last argument is the viewed window, here w[2], which is phase A.
        Assert.Equal(PhaseStatus.ExistingBase, PhaseFilters.UnlinkedStatus(UnlinkedRule.Existing, w, w[2]));
        Assert.Equal(PhaseStatus.Gone, PhaseFilters.UnlinkedStatus(UnlinkedRule.Hidden, w, w[2]));
        // with "last phase", unlinked elements are built in the last leaf phase (B)
        Assert.Equal(PhaseStatus.Future, PhaseFilters.UnlinkedStatus(UnlinkedRule.LastPhase, w, w[2]));
        // Viewing B, the last leaf, unlinked elements are new in that phase.
        Assert.Equal(PhaseStatus.New, PhaseFilters.UnlinkedStatus(UnlinkedRule.LastPhase, w, w[3]));
        // Viewing the existing window w[0], B is still ahead, so unlinked elements count as
        // future.
        Assert.Equal(PhaseStatus.Future, PhaseFilters.UnlinkedStatus(UnlinkedRule.LastPhase, w, w[0]));
    }

    [Fact]
    public void Element_status_in_a_phase_comes_from_its_life_spans()
    {
        DateTime D(int day) => new(2026, 3, day);
        LifeSpan S(Sim4DTaskType t, int a, int b) => new(t, D(a), D(b));
        // The phase runs from day 10 to the viewed day 20, and each span is compared against both
        // dates.
        var (start, view) = (D(10), D(20));
        // Construction that starts exactly on the viewed day is still future.
        Assert.Equal(PhaseStatus.Future, PhaseRules.StatusOf(new[] { S(Sim4DTaskType.Construct, 20, 25) }, start, view));
        // Started before day 20 but ending after it, so the element is in progress.
        Assert.Equal(PhaseStatus.InProgress, PhaseRules.StatusOf(new[] { S(Sim4DTaskType.Construct, 15, 25) }, start, view));
        // Finished between day 10 and day 20, so the element is new in this phase.
        Assert.Equal(PhaseStatus.New, PhaseRules.StatusOf(new[] { S(Sim4DTaskType.Construct, 5, 15) }, start, view));
        // Finished before day 10, so the element already exists.
        Assert.Equal(PhaseStatus.Existing, PhaseRules.StatusOf(new[] { S(Sim4DTaskType.Construct, 1, 5) }, start, view));
        // Demolition that finishes inside the phase marks an earlier element as demolished.
        Assert.Equal(PhaseStatus.Demolished, PhaseRules.StatusOf(new[] { S(Sim4DTaskType.Construct, 1, 5), S(Sim4DTaskType.Demolish, 12, 14) }, start, view));
        // Demolished before the phase started, so the element is gone.
        Assert.Equal(PhaseStatus.Gone, PhaseRules.StatusOf(new[] { S(Sim4DTaskType.Construct, 1, 5), S(Sim4DTaskType.Demolish, 6, 8) }, start, view));
        Assert.Equal(PhaseStatus.Temporary, PhaseRules.StatusOf(new[] { S(Sim4DTaskType.Temporary, 12, 30) }, start, view));
        // With no spans at all, the element is unlinked.
        Assert.Equal(PhaseStatus.Unlinked, PhaseRules.StatusOf(Array.Empty<LifeSpan>(), start, view));
    }

    [Fact]
    public void Phase_store_saved_and_reloaded()
    {
        var dir = Path.Combine(Path.GetTempPath(), "gf-phase-" + Guid.NewGuid().ToString("N"));
        try
        {
            using var db = EstimateDbContext.CreateNewProjectFile(Path.Combine(dir, "data.db"));
            var repo = new PhaseRepository(db);
            Assert.Empty(repo.Load().Phases);
            var store = new PhaseStore();
            store.Phases.Add(new ProjectPhase { Id = "A", Name = "Móng", FixedDate = new DateTime(2026, 3, 20) });
            store.Overrides.Add(new PhaseElementOverride { Key = "12", CreatedPhaseId = "A", Temporary = true });
            store.Settings.Unlinked = UnlinkedRule.Hidden;
            repo.Save(store);
            store.Phases[0].Name = "Móng 2";
            // Saving the same store twice must update it rather than duplicate it, so one phase
            // with the new name loads back.
            repo.Save(store);

            var back = new PhaseRepository(db).Load();
            Assert.Equal("Móng 2", Assert.Single(back.Phases).Name);
            Assert.Equal(new DateTime(2026, 3, 20), back.Phases[0].FixedDate);
            Assert.True(Assert.Single(back.Overrides).Temporary);
            Assert.Equal(UnlinkedRule.Hidden, back.Settings.Unlinked);
            // UnlinkedAsExisting is false once Unlinked is set to Hidden.
            Assert.False(back.Settings.UnlinkedAsExisting);
        }
        finally { try { Directory.Delete(dir, true); } catch { } }
    }

    [Fact]
    public void Phase_store_that_cannot_be_read_is_not_taken_for_an_empty_one()
    {
        var dir = Path.Combine(Path.GetTempPath(), "gf-phase-" + Guid.NewGuid().ToString("N"));
        try
        {
            using var db = EstimateDbContext.CreateNewProjectFile(Path.Combine(dir, "data.db"));
            var repo = new PhaseRepository(db);
            // The raw insert puts truncated JSON under key store into b4d_PhaseStore, the row that
            // Load reads.
            db.Database.ExecuteSqlRaw("INSERT INTO b4d_PhaseStore (Key, Json) VALUES ('store', {0})", "{\"phases\":[{\"id\":\"A\"");
            // Load must throw rather than return an empty store, so callers can tell a damaged
            // store from an empty one.
            Assert.ThrowsAny<Exception>(() => repo.Load());
        }
        finally { try { Directory.Delete(dir, true); } catch { } }
    }
}
