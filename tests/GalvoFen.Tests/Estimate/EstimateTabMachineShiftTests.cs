using GalvoFen.Estimate;
using GalvoFen.Models;
using GalvoFen.Services;
using Xunit;

namespace GalvoFen.Tests.Estimate;

/// <summary>
/// The prices panel's machine shift rates (MachineShiftSpecDialog → MachineShiftSpecVM): the spec
/// list of a regulation, search, and the rate breakdown of the chosen machine.
/// </summary>
public sealed class EstimateTabMachineShiftTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("gf-mca-").FullName;
    private readonly List<IDisposable> _open = new();

    public void Dispose()
    {
        foreach (var d in _open) d.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    [Fact]
    public void Chosen_machine_shows_its_rate_breakdown_and_search_narrows_the_list()
    {
        var db = MasterDbContext.OpenOrCreate(Path.Combine(_dir, "master.db"));
        _open.Add(db);
        var catalog = new MachineShiftSpecCatalog(db);
        catalog.ReplaceRegulation("TT13/2021", new[]
        {
            new MachineShiftSpecEntity { Code = "TT13.M101", GroupName = "Máy đào", Name = "1,25 m3", G = 500_000_000, Nca = 250, Dkh = 14, Dsc = 6, Gk = 5 },
            new MachineShiftSpecEntity { Code = "TT13.M201", GroupName = "Cần trục", Name = "10 tấn", G = 800_000_000, Nca = 260, Dkh = 12, Dsc = 5, Gk = 4 },
        });
        var vm = new MachineShiftSpecVM(catalog, new MachineShiftRateService(catalog, new LaborPricingCatalog(db)), "TT13/2021");

        Assert.Equal("2/2 máy", vm.CountLabel);
        vm.SearchText = "may dao";                                     // accents ignored in names
        Assert.Equal("TT13.M101", Assert.Single(vm.Rows).Code);
        Assert.Equal("Máy đào 1,25 m3", vm.Rows[0].FullName);

        vm.SelectedRow = vm.Rows[0];
        Assert.Equal(252_000, vm.BreakdownLines[0].Value, 3);          // C_KH = (G − 10 % G) × 14 % / 250
        Assert.Equal(120_000, vm.BreakdownLines[1].Value, 3);          // C_SC = G × 6 % / 250
        Assert.Equal(100_000, vm.BreakdownLines[4].Value, 3);          // C_CPK = G × 5 % / 250
        Assert.Equal(472_000, vm.Ccm, 3);                              // no fuel, no operators
        Assert.Equal(226_000, vm.WaitingRate, 3);                      // ½ C_KH + C_CPK
        Assert.Equal(50_000_000, vm.Gth, 3);

        vm.Saltwater = true;                                           // salt-water works wear faster
        Assert.True(vm.Ccm > 472_000);

        vm.SearchText = "cần trục";
        Assert.Null(vm.SelectedRow);                                   // filtered out of the list
        Assert.Equal(0, vm.Ccm);
    }
}
