/*
 * Tests how the consulting rate matrix view model saves one cell, keyed by fee, regulation, work
 * group and level, as a rate table in a seeded temporary master.db, and how it reloads that cell.
 * A cell is keyed by group plus level, or by "*" for a fee that ignores work type. Its brackets
 * are cleaned when it is saved.
 */
using GalvoFen.Estimate;
using GalvoFen.Models;
using GalvoFen.Services;
using Xunit;

namespace GalvoFen.Tests.Estimate;

/// <summary>
/// The consulting tab's rate matrix (ConsultingMatrixDialog → ConsultingMatrixVM): a cell of
/// fee × regulation × work group/level is edited as brackets and stored as a rate table.
/// </summary>
public sealed class EstimateTabConsultingMatrixTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("gf-tvmx-").FullName;
    private readonly List<IDisposable> _open = new();

    public void Dispose()
    {
        foreach (var d in _open) d.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>
    /// Each call opens a context on the same file and registers it for disposal. SeedIfEmpty
    /// provides the definitions, regulations and levels that the lookups below expect to find.
    /// </summary>
    private ConsultingFeeService Service()
    {
        var db = MasterDbContext.OpenOrCreate(Path.Combine(_dir, "master.db"));
        _open.Add(db);
        var svc = new ConsultingFeeService(db);
        svc.SeedIfEmpty();
        return svc;
    }

    [Fact]
    public void Saved_cell_keeps_positive_distinct_sorted_brackets_under_the_group_level_key()
    {
        var svc = Service();
        var vm = new ConsultingMatrixVM(svc, "GT");
        Assert.Equal("GT", vm.SelectedWorkGroup!.Code);               // the project's group preselected
        var reg = vm.SelectedRegulation!.Code;

        vm.SelectedDefinition = vm.Definitions.First(d => d.Code == "TV.07");
        vm.SelectedWorkLevel = vm.WorkLevels.First(l => l.Code == "II");
        // As the comments show, each added bracket takes the next threshold step: 15e9, then 30e9.
        vm.AddBracketCommand.Execute(null);                            // 15e9
        vm.AddBracketCommand.Execute(null);                            // 30e9
        vm.Brackets[0].Rate = 0.02;
        vm.Brackets[1].Rate = 0.015;
        // Saving drops the zero threshold and the second 15e9 row, keeps the first 15e9 row with
        // rate 0.02, and sorts by threshold. The view model is left showing those same two rows.
        vm.Brackets.Add(new ConsultingRateBracket { Threshold = 0, Rate = 1 });           // dropped
        vm.Brackets.Add(new ConsultingRateBracket { Threshold = 15e9, Rate = 0.5 });      // repeated threshold: dropped
        vm.SaveCellCommand.Execute(null);

        // The cell key joins the group and the level as "GT_LII".
        var cell = svc.GetRateTables("TV.07", reg).Single(c => c.WorkTypeKey == "GT_LII");
        Assert.Equal(new[] { (15e9, 0.02), (30e9, 0.015) }, cell.GetBrackets().Select(b => (b.Threshold, b.Rate)));
        Assert.Equal(2, vm.Brackets.Count);
        Assert.True(vm.DefinitionStatuses["TV.07"]);

        // Reopened: the bare group has no cell of its own; choosing level II loads the saved one.
        var again = new ConsultingMatrixVM(svc, "GT");
        again.SelectedDefinition = again.Definitions.First(d => d.Code == "TV.07");
        Assert.Empty(again.Brackets);                                  // bare "GT" has no cell
        again.SelectedWorkLevel = again.WorkLevels.First(l => l.Code == "II");
        Assert.Equal(2, again.Brackets.Count);
    }

    [Fact]
    public void Work_type_independent_fee_is_stored_under_the_wildcard_key()
    {
        var svc = Service();
        var vm = new ConsultingMatrixVM(svc, "DD");
        // TV.13 is stored under "*" even though group DD is selected, and Single shows that no
        // second table was made.
        vm.SelectedDefinition = vm.Definitions.First(d => d.Code == "TV.13");
        vm.AddBracketCommand.Execute(null);
        vm.Brackets[0].Rate = 0.01;
        vm.SaveCellCommand.Execute(null);

        Assert.Equal("*", svc.GetRateTables("TV.13", vm.SelectedRegulation!.Code).Single().WorkTypeKey);
    }
}
