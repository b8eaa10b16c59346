/*
 * Tests the labour day-rate view model over a temporary master.db seeded with one regulation. That
 * regulation has one price group with a region II range, one seven-grade coefficient profile and
 * one default mapping joining them. The tests cover the interpolated rate, a missing region, and a
 * failed replace that leaves the old rows.
 */
using GalvoFen.Estimate;
using GalvoFen.Models;
using GalvoFen.Services;
using Xunit;

namespace GalvoFen.Tests.Estimate;

/// <summary>Labour day rates of the "Đơn giá NC" dialog, computed by its view model over a temp master.db.</summary>
public class EstimateTabLaborPricingTests : IDisposable
{
    /// <summary>
    /// The constructor creates this folder and the database. Dispose closes the database and clears
    /// the pools before deleting the folder.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "estui_" + Guid.NewGuid().ToString("N"));
    private readonly MasterDbContext _db;
    private readonly LaborPricingCatalog _catalog;

    public EstimateTabLaborPricingTests()
    {
        Directory.CreateDirectory(_dir);
        _db = MasterDbContext.OpenOrCreate(Path.Combine(_dir, "master.db"));
        _catalog = new LaborPricingCatalog(_db);
        // Region II spans 200,000 to 300,000. The average grade is 3,5 with coefficient 1.2, and
        // grades 1 to 7 run from 1.0 to 1.6.
        _catalog.ReplaceRegulation("TT13/2021",
            new[] { new LaborPriceGroupEntity { Code = "N1", Name = "Nhóm I", RangesJson = "{\"II\":{\"Min\":200000,\"Max\":300000}}" } },
            new[] { new LaborCoefProfileEntity { Code = "b07", Name = "Thang 7 bậc", AvgGradeText = "3,5", AvgCoef = 1.2,
                ScaleJson = "{\"1\":1.0,\"2\":1.1,\"3\":1.2,\"4\":1.3,\"5\":1.4,\"6\":1.5,\"7\":1.6}" } },
            new[] { new LaborGroupMappingEntity { GroupKey = "NC.N1", Label = "Nhân công nhóm I", PriceGroupCode = "N1",
                CoefProfileCode = "b07", IsDefault = true } });
    }

    public void Dispose()
    {
        _db.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    [Fact]
    public void Day_rate_is_the_group_rate_scaled_by_the_grade_over_the_average_grade()
    {
        var vm = new LaborPricingVM(_catalog);
        vm.SelectedRow = Assert.Single(vm.Rows);
        vm.GradeText = "3,5/7";

        // Region II average 250 000; grade 3.5 → 1.25 between 1.2 and 1.3; 250 000 × 1.25 / 1.2.
        Assert.Equal(250000, vm.GroupRate);
        // 250,000 × 1.25 / 1.2 = 260,416.67, shown as the whole number 260,417.
        Assert.Equal(260417, vm.DayRate);
        Assert.Equal(new[] { "II" }, vm.RangeRows.Select(r => r.Region));
        Assert.False(vm.HasWarning);
    }

    [Fact]
    public void A_region_missing_from_the_price_band_gives_a_warning_and_no_rate()
    {
        var vm = new LaborPricingVM(_catalog);
        vm.SelectedRow = Assert.Single(vm.Rows);
        vm.SelectedRegion = "I";

        Assert.Equal(0, vm.DayRate);
        Assert.Contains("'I'", vm.WarningText);
    }

    [Fact]
    public void A_replace_that_fails_part_way_keeps_the_old_rows()
    {
        // Two groups with one code make the replace throw part way, and the count stays at the 1
        // it had before.
        var twice = new[] { new LaborPriceGroupEntity { Code = "N2", Name = "Nhóm II" }, new LaborPriceGroupEntity { Code = "N2", Name = "Nhóm II" } };

        Assert.ThrowsAny<Exception>(() => _catalog.ReplaceRegulation("TT13/2021", twice,
            Array.Empty<LaborCoefProfileEntity>(), Array.Empty<LaborGroupMappingEntity>()));

        Assert.Equal(1, _catalog.Count());
    }
}
