/*
 * Runs the estimate engine against temporary SQLite files. Rate tables for consulting, project
 * management, general and other costs are loaded from a master database into the shared
 * EstimateService. Further tests cover insurance premiums, mix designs, machine shift rates, norm
 * import and overrides, repository and price-package round trips, regulation seeds, shipped norm
 * templates, and bid exports and comparison. Master registers each master database for Dispose,
 * which closes them, clears the SQLite pool and removes the folder. Tests that swap a static
 * catalogue or seed folder restore it in finally.
 */
using System.IO.Compression;
using ClosedXML.Excel;
using GalvoFen.Evnovik;
using GalvoFen.Models;
using GalvoFen.Services;
using GalvoFen.Services.Seeds;
using GalvoFen.Terrain;
using Xunit;

namespace GalvoFen.Tests.Estimate;

/// <summary>Engine jobs on temp data.db / master.db files.</summary>
public sealed class EstimateEngineTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder; xUnit builds a new instance per test, so every test
    /// starts without database files.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("gf-est-").FullName;
    private readonly List<IDisposable> _open = new();

    public void Dispose()
    {
        foreach (var d in _open) d.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // Pooled connections are cleared first to release the files. If the delete still fails
        // with an IOException, the folder is left behind and the test does not fail.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>
    /// Opens or creates a master database of the given name in the test folder and keeps it for
    /// Dispose.
    /// </summary>
    private MasterDbContext Master(string name = "master.db")
    {
        var db = MasterDbContext.OpenOrCreate(Path.Combine(_dir, name));
        _open.Add(db);
        return db;
    }

    /// <summary>
    /// Builds a rate table for the fee code under the test regulation for any work type, the "*"
    /// key, with one bracket per (threshold, rate) pair.
    /// </summary>
    private static ConsultingRateTable Table(string fee, params (double T, double R)[] b)
    {
        var t = new ConsultingRateTable { FeeCode = fee, RegulationCode = "TT12-2021", WorkTypeKey = "*" };
        t.SetBrackets(b.Select(x => new ConsultingRateBracket { Threshold = x.T, Rate = x.R }));
        return t;
    }

    [Fact]
    public void Consulting_fee_takes_its_rate_from_the_regulation_table()
    {
        var db = Master();
        var svc = new ConsultingFeeService(db);
        svc.UpsertRegulation(new ConsultingRegulation { Code = "TT12-2021", DisplayName = "TT 12/2021", IsActive = true });
        svc.UpsertRateTable(Table("TV.07", (1_000_000, 0.03), (17_000_000, 0.01)));
        // LoadIntoEngine passes the stored tables to the EstimateService singleton, where
        // UpdateAllRates finds them through the project's regulation code.
        svc.LoadIntoEngine(EstimateService.Instance);

        var p = EstimateProjectTotalsTests.TwoItemProject();   // G before VAT = 9,241,800
        p.ConsultingRegulationCode = "TT12-2021";
        // A catalogue fee is a percent fee (ConsultingFeeRegistry); its rate comes from the table.
        var fee = new ConsultingFeeItem { Code = "TV.07", Method = ConsultingFeeMethod.PercentRate, IsActive = true };
        p.ConsultingFees.Add(fee);
        EstimateService.Instance.UpdateAllRates(p);

        Assert.Equal(9_241_800, fee.BasisValue, 3);
        // The basis 9,241,800 lies between the 1,000,000 and 17,000,000 brackets, so the rate is
        // interpolated: 0.03 − 8,241,800 × 0.02 / 16,000,000 ≈ 0.0196978.
        Assert.Equal(0.03 - (9_241_800 - 1_000_000) * 0.02 / 16_000_000, fee.Rate, 9);
    }

    [Fact]
    public void Project_management_fee_is_basis_times_table_rate_times_the_bim_uplift()
    {
        var db = Master();
        var svc = new ProjectMgmtFeeService(db);
        svc.UpsertRegulation(new ProjectMgmtRegulation { Code = "TEST-QLDA", DisplayName = "QLDA (thử)", IsActive = true });
        var t = new ProjectMgmtRateTable { RegulationCode = "TEST-QLDA", WorkTypeKey = "*", InterpolationMode = "StepUp" };
        t.SetBrackets(new[] { new ConsultingRateBracket { Threshold = 1_000_000, Rate = 0.03 }, new ConsultingRateBracket { Threshold = 100_000_000, Rate = 0.02 } });
        svc.UpsertRateTable(t);
        // One rate table was stored, and LoadIntoEngine is expected to report 1.
        Assert.Equal(1, svc.LoadIntoEngine(EstimateService.Instance));

        var p = EstimateProjectTotalsTests.TwoItemProject();   // G before VAT = 9,241,800, no equipment
        p.ProjectMgmtRegulationCode = "TEST-QLDA";
        // With the BIM uplift on at 0.1 the fee is multiplied by 1.1: 9,241,800 × 0.03 = 277,254,
        // and × 1.1 = 304,979.4.
        p.ProjectMgmtApplyBim = true;
        p.ProjectMgmtBimUpliftRate = 0.1;
        EstimateService.Instance.UpdateAllRates(p);

        Assert.Equal(9_241_800, p.ProjectMgmtBasis, 3);
        Assert.Equal(9_241_800 * 0.03 * 1.1, p.ProjectMgmtCost, 3);   // StepUp keeps the lower threshold's rate
    }

    [Fact]
    public void General_cost_rate_on_labour_basis_comes_from_the_table_times_the_regional_factor()
    {
        var db = Master();
        var svc = new ConstructionCostFeeService(db);
        svc.UpsertRegulation(new GeneralCostRegulation { Code = "TEST-GC", DisplayName = "Chi phí chung (thử)", IsActive = true });
        var t = new GeneralCostRateTable { RegulationCode = "TEST-GC", WorkTypeKey = "*", Basis = GeneralCostBasis.LaborCost.ToDbString() };
        t.SetBrackets(new[] { new ConsultingRateBracket { Threshold = 1_000_000, Rate = 0.07 }, new ConsultingRateBracket { Threshold = 10_000_000, Rate = 0.05 } });
        svc.UpsertRateTable(t);
        svc.LoadIntoEngine(EstimateService.Instance);

        var p = EstimateProjectTotalsTests.TwoItemProject();   // NC = 3,000,000
        p.GeneralCostRegulationCode = "TEST-GC";
        p.GeneralCostBasis = GeneralCostBasis.LaborCost;
        // The labour basis 3,000,000 is 2,000,000 into the 9,000,000 span between brackets, so
        // 0.07 − 2,000,000 × 0.02 / 9,000,000 ≈ 0.065556. Times the 1.1 factor this is ≈ 0.072111,
        // which makes the cost about 216,333.
        p.GeneralCostRegionalFactor = 1.1;
        EstimateService.Instance.UpdateAllRates(p);

        double rate = (0.07 - 2_000_000 * 0.02 / 9_000_000) * 1.1;   // linear between the brackets
        Assert.Equal(rate, p.GeneralCostRate, 9);
        Assert.Equal(3_000_000 * rate, p.GeneralCost, 3);
    }

    [Fact]
    public void Table_lookup_other_cost_takes_its_rate_on_the_construction_plus_equipment_basis()
    {
        var db = Master();
        var svc = new OtherCostFeeService(db);
        svc.UpsertRegulation(new OtherCostRegulation { Code = "TEST-K", DisplayName = "Chi phí khác (thử)", IsActive = true });
        var t = new OtherCostRateTable { RegulationCode = "TEST-K", WorkTypeKey = "*", OtherCostCode = "K.TEST", InterpolationMode = "StepDown" };
        t.SetBrackets(new[] { new ConsultingRateBracket { Threshold = 1_000_000, Rate = 0.004 }, new ConsultingRateBracket { Threshold = 100_000_000, Rate = 0.002 } });
        svc.UpsertRateTable(t);
        Assert.Equal(1, svc.LoadIntoEngine(EstimateService.Instance));

        var p = EstimateProjectTotalsTests.TwoItemProject();   // G before VAT = 9,241,800
        p.OtherCostRegulationCode = "TEST-K";
        // Basis G_XD+TB is construction plus equipment, 9,241,800 here with no equipment. StepDown
        // gives 0.2 %, so the amount is 18,483.6.
        var item = new OtherCostItem { Code = "K.TEST", Name = "Thẩm tra (thử)", Method = OtherCostMethod.TableLookup, BasisType = "G_XD+TB", IsActive = true };
        p.OtherCostItems.Add(item);
        EstimateService.Instance.UpdateAllRates(p);

        Assert.Equal(9_241_800, item.BasisValue, 3);
        Assert.Equal(0.002, item.Rate, 9);                      // StepDown takes the higher threshold's rate
        Assert.Equal(9_241_800 * 0.002, item.AmountBeforeVat, 3);
    }

    [Fact]
    public void Insurance_premium_uses_the_class_rate_and_the_large_project_floor()
    {
        var svc = new InsuranceFeeService(Master());
        // SeedIfEmpty fills the insurance rates. The first row for an installation share below 50
        // % supplies the class code and its per-mille rate.
        svc.SeedIfEmpty();
        var row = svc.GetRates(InsuranceConstructionRegistry.RegulationCode, InstallationShare.Below50).First();
        var cfg = new InsuranceConstructionConfig { InsuredValue = 20_000_000_000, SelectedClassCode = row.ClassCode };

        var fee = svc.ComputeFee(cfg, InsuranceConstructionRegistry.RegulationCode);
        // Premium is the insured value × the per-mille rate / 1000.
        Assert.Equal(20_000_000_000 * row.RatePerMille / 1000, fee.Premium, 3);

        cfg.InsuredValue = 2_000_000_000_000;                  // ≥ 1,000 tỷ: no lower than 75 % of the table
        // A rate of half the table rate, supplied as input, must come out raised to the 75 %
        // floor.
        var low = svc.ComputeFeeFromRate(cfg, row.RatePerMille * 0.5, "tay");
        Assert.Equal(row.RatePerMille * 0.75, low.RatePerMille, 9);
    }

    /// <summary>
    /// Price catalogue for these tests: cement XM costs 2,000 and every other resource 500, at any
    /// date, and a price is never null.
    /// </summary>
    private sealed class Prices : IPriceCatalog
    {
        public PriceEntry? GetPriceAt(string key, ResourceType type, DateTime date) =>
            new() { ResourceId = key, Type = type, UnitPriceExVat = key == "XM" ? 2_000 : 500 };
    }

    /// <summary>Cement 300 kg, water 200 l and a superplasticizer at the given dosage and water reduction.</summary>
    private static MixDesign Bt200(double dosage, double waterReduction) => new()
    {
        ShortCode = "BT200", Type = MixDesignType.Concrete, Components =
        {
            new() { ResourceId = "XM", Name = "Xi măng PCB40", Unit = "kg", Consumption = 300 },
            new() { ResourceId = "NUOC", Name = "Nước", Unit = "lít", Consumption = 200, IsWaterAffectedByAdditive = true },
            new() { ResourceId = "PG", Name = "Phụ gia", Unit = "kg", DosageMode = AdditiveDosageMode.PercentOfCement,
                    Additive = AdditiveKind.SuperPlasticizer, DosagePercent = dosage, WaterReductionPercent = waterReduction },
        }
    };

    [Fact]
    public void Mix_design_explodes_into_cement_based_additive_and_reduced_water()
    {
        // Exploded rows follow the component order cement, water, additive, and each takes its
        // unit price from the catalogue.
        var rows = EstimateService.Instance.ExplodeMixDesign(Bt200(0.01, 0.1), 0.5, DateTime.Today, new Prices());

        Assert.Equal(150, rows[0].Consumption, 9);             // 300 × 0.5
        Assert.Equal(90, rows[1].Consumption, 9);              // 200 × 0.5 × (1 − 0.1)
        Assert.Equal(1.5, rows[2].Consumption, 9);             // 150 kg cement × 1 %
        Assert.Equal(2_000, rows[0].UnitPriceSnapshot);
        Assert.All(rows, r => Assert.Equal("BT200", r.MixDesignCode));
    }

    [Fact]
    public void Mix_design_additive_without_a_stated_dosage_adds_nothing_and_leaves_water_whole()
    {
        // No regulation gives a default dosage or water reduction, so none is made up.
        var rows = EstimateService.Instance.ExplodeMixDesign(Bt200(0, 0), 1, DateTime.Today, new Prices());

        // With dosage and water reduction both 0 at quantity 1, water stays at 200 and the
        // additive row is present at 0.
        Assert.Equal(200, rows[1].Consumption, 9);
        Assert.Equal(0, rows[2].Consumption, 9);
    }

    [Fact]
    public void Mix_design_import_with_a_code_twice_keeps_the_later_entry()
    {
        var svc = new MixDesignService(Master());

        // Both entries are counted, giving 2, although they share a code; the second overwrites
        // the first.
        int n = svc.UpsertRange(new[] { new MixDesign { ShortCode = "M1", Name = "Vữa cũ" }, new MixDesign { ShortCode = "M1", Name = "Vữa mới" } });

        Assert.Equal(2, n);
        Assert.Equal("Vữa mới", svc.GetByShortCode("M1")!.Name);
    }

    [Fact]
    public void Estimate_context_publishes_the_rate_catalogues_and_mix_designs_on_the_master_db()
    {
        var db = Master();
        new MixDesignService(db).Upsert(new MixDesign { ShortCode = "CTX-M75", Name = "Vữa XM M75", Type = MixDesignType.Mortar, IsActive = true,
            Components = { new() { ResourceId = "XM", Name = "Xi măng PCB40", Unit = "kg", Consumption = 247 } } });
        // The three static instances are kept before PublishEngineCatalogs replaces them, and they
        // are restored in finally.
        var (labor, specs, rates) = (LaborPricingCatalog.Instance, MachineShiftSpecCatalog.Instance, MachineShiftRateService.Instance);
        try
        {
            EstimateContext.PublishEngineCatalogs(db);

            Assert.NotNull(LaborPricingCatalog.Instance);
            // PublishEngineCatalogs is expected to install a new labour catalogue instance in
            // place of the earlier one.
            Assert.NotSame(labor, LaborPricingCatalog.Instance);
            Assert.NotNull(MachineShiftRateService.Instance);
            MachineShiftSpecCatalog.Instance!.ReplaceRegulation("TT13/2021", new[] { new MachineShiftSpecEntity { Code = "CTX.M1", Name = "Máy trộn", G = 1, Nca = 1 } });
            // A new catalogue on the same master database sees the regulation written through the
            // published instance.
            Assert.Contains("TT13/2021", new MachineShiftSpecCatalog(db).DistinctRegulations());   // same master DB
            // The lower-case code finds CTX-M75, so the lookup ignores case.
            Assert.Equal(247, EstimateService.Instance.FindMixDesign("ctx-m75")!.Components.Single().Consumption);
        }
        finally
        {
            LaborPricingCatalog.Instance = labor;
            MachineShiftSpecCatalog.Instance = specs;
            MachineShiftRateService.Instance = rates;
        }
    }

    [Fact]
    public void Machine_shift_rate_from_the_spec_catalogue()
    {
        var db = Master();
        var catalog = new MachineShiftSpecCatalog(db);
        catalog.ReplaceRegulation("TT13/2021", new[]
        {
            new MachineShiftSpecEntity { Code = "TT13.M101", FullName = "Máy đào 1,25 m3", G = 500_000_000, Nca = 250, Dkh = 14, Dsc = 6, Gk = 5,
                FuelsJson = MachineShiftSpecEntity.SerializeFuels(new() { new MachineFuel { Type = "diesel", Qty = 40 } }) }
        });
        var svc = new MachineShiftRateService(catalog, new LaborPricingCatalog(db));
        // Region II at average level. The fuel price function returns 20,000 for any fuel, so 40
        // diesel costs 800,000 before the 1.03 factor.
        var input = new MachineShiftRateService.MachineRateInput { Region = "II", Level = LaborPriceLevel.Avg, FuelUnitPrice = _ => 20_000 };

        var r = svc.Compute("TT13.M101", input);            // empty labour tables: operators cost 0 (with a warning)
        Assert.Equal(252_000, r.Ckh);                         // (G − 10 % G) × 14 % / 250
        Assert.Equal(1_296_000, r.Ccm);                       // + 120,000 repair + 824,000 fuel (× 1.03) + 100,000 other
        Assert.Equal(226_000, r.WaitingRate);                 // ½ depreciation + other
        // Saltwater work raises Ccm by 18,600, to 1,314,600.
        input.Saltwater = true;
        Assert.Equal(1_314_600, svc.Compute("TT13.M101", input).Ccm);
    }

    [Fact]
    public void Norm_library_imports_the_tt12_sheet_and_project_norms_override_it()
    {
        var xlsx = Path.Combine(_dir, "norms.xlsx");
        using (var wb = new XLWorkbook())
        {
            // The sheet has a header row, a norm row with code, name and unit, and group rows with
            // only a name. Resource rows carry a name, a unit and a consumption in the fourth
            // column.
            var ws = wb.AddWorksheet("DM");
            ws.Cell(1, 1).Value = "Mã hiệu";
            ws.Cell(2, 1).Value = "AF.11213"; ws.Cell(2, 2).Value = "Bê tông móng"; ws.Cell(2, 3).Value = "m3";
            ws.Cell(3, 2).Value = "Vật liệu";
            ws.Cell(4, 2).Value = "Vữa bê tông"; ws.Cell(4, 3).Value = "m3"; ws.Cell(4, 4).Value = 1.025;
            ws.Cell(5, 2).Value = "Vật liệu khác"; ws.Cell(5, 3).Value = "%"; ws.Cell(5, 4).Value = 1;
            ws.Cell(6, 2).Value = "Nhân công"; ws.Cell(7, 2).Value = "Nhân công 3,0/7"; ws.Cell(7, 3).Value = "công"; ws.Cell(7, 4).Value = 1.64;
            wb.SaveAs(xlsx);
        }
        var db = Master();
        var lib = new NormLibraryService(Path.Combine(_dir, "master.db"));
        lib.AttachProject(db);
        var import = new NormImportService(lib);
        // ImportFromExcel parses the sheet; CommitImport writes the parsed norms to the library.
        var res = import.ImportFromExcel(xlsx, NormImportProfile.TT12Default());
        import.CommitImport(res.Norms);

        var norm = lib.Resolve("AF.11213")!;
        // Group rows are not resources, so the norm holds the two material rows and the labour
        // row, with labour last.
        Assert.Equal(3, norm.Resources.Count);
        Assert.Equal(ResourceType.Labor, norm.Resources[2].Type);
        Assert.True(norm.Resources[1].IsPercentOfGroup);
        Assert.Equal(1, norm.Resources[1].Consumption);                       // "1 %" as the sheet shows it
        Assert.Equal(0.01, norm.Resources[1].GroupPercent, 9);
        Assert.Equal(DeleteNormResult.NotFound, lib.DeleteNorm("AF.11213"));   // state norms stay

        // An override with the same code replaces the master norm in Resolve; deleting it brings
        // the master norm back.
        lib.AddOverride(new NormItem { Code = "AF.11213", Name = "Bê tông móng (DN)", Unit = "m3" });
        Assert.Equal("Bê tông móng (DN)", lib.Resolve("AF.11213")!.Name);
        Assert.Equal(DeleteNormResult.Deleted, lib.DeleteNorm("AF.11213"));
        Assert.Equal("Bê tông móng", lib.Resolve("AF.11213")!.Name);
        Assert.Equal(1, new NormLibraryService(Path.Combine(_dir, "master.db")).MasterCount);   // stored in master.db
    }

    [Fact]
    public void Repository_round_trip_keeps_items_rates_and_sections()
    {
        var path = Path.Combine(_dir, "data.db");
        var p = EstimateProjectTotalsTests.TwoItemProject();
        // Each field set here is checked after Save and Load.
        p.BidCoefficient = 0.97;
        p.PdfExportSettingsJson = "{\"summary\":{}}";
        p.LaborPriceLevel = LaborPriceLevel.Max;
        p.EquipmentMgmtCostOverride = 1234;
        p.YearlyEscalations.Add(new YearlyEscalation { Year = 2027, CapitalDisbursement = 1_000_000, EscalationRate = 0.03 });
        p.CompensationItems.Add(new CompensationItem { Code = "BT.1", Name = "Đất", Quantity = 2, UnitPrice = 50, IsActive = true });
        p.OtherCostItems.Add(new OtherCostItem { Code = "OC.1", Name = "Rà phá bom mìn", Method = OtherCostMethod.Direct, DirectAmount = 700, IsActive = true });
        using (var ctx = EstimateDbContext.CreateNewProjectFile(path))
            new EstimateRepository(ctx).Save(p);

        using var ctx2 = EstimateDbContext.OpenProjectFile(path);
        var q = new EstimateRepository(ctx2).Load(p.Id)!;
        Assert.Equal(p.ActiveVersion!.Id, q.ActiveVersion!.Id);
        Assert.Equal(2, q.ActiveVersion.Items.Count);
        Assert.Equal(p.TotalDirectCost, q.TotalDirectCost, 3);
        Assert.Equal(0.97, q.BidCoefficient);
        Assert.Equal(p.PdfExportSettingsJson, q.PdfExportSettingsJson);
        Assert.Equal(LaborPriceLevel.Max, q.LaborPriceLevel);
        Assert.Equal(1234, q.EquipmentMgmtCostOverride);
        // Escalation is disbursement × rate, 1,000,000 × 0.03 = 30,000; compensation is 2 × 50 =
        // 100.
        Assert.Equal(30_000, q.YearlyEscalations.Single().EscalationAmount, 3);
        Assert.Equal(100, q.CompensationCost, 3);
        Assert.Equal(OtherCostMethod.Direct, q.OtherCostItems.Single().Method);
    }

    [Fact]
    public void Direct_other_cost_reloads_unlocked_with_its_amount_while_a_percent_row_is_locked()
    {
        var path = Path.Combine(_dir, "data.db");
        var p = EstimateProjectTotalsTests.TwoItemProject();
        p.OtherCostItems.Add(new OtherCostItem { Code = "OC.1", Name = "Rà phá bom mìn", Method = OtherCostMethod.Direct, DirectAmount = 700, IsActive = true });
        p.OtherCostItems.Add(new OtherCostItem { Code = "OC.KTOAN", Name = "Kiểm toán", Method = OtherCostMethod.PercentRate, Rate = 0.01, IsActive = true });
        using (var ctx = EstimateDbContext.CreateNewProjectFile(path))
            new EstimateRepository(ctx).Save(p);

        using var ctx2 = EstimateDbContext.OpenProjectFile(path);
        var q = new EstimateRepository(ctx2).Load(p.Id)!.OtherCostItems;
        // The direct row comes back unlocked, with its 700 as the amount before VAT, while the
        // percent row comes back locked.
        Assert.Equal((OtherCostMethod.Direct, false, 700.0), (q[0].Method, q[0].IsRateLocked, q[0].AmountBeforeVat));
        Assert.True(q[1].IsRateLocked);                                 // the load line locks a stored 0
    }

    [Fact]
    public void Price_package_is_written_and_read_back_and_a_changed_one_is_refused()
    {
        var path = Path.Combine(_dir, "HaNoi_202601.inbprice");
        var entries = new List<InbPriceEntry> { new() { ResourceId = "V01010", Type = ResourceType.Material, Unit = "kg", UnitPriceExVat = 1_650 } };
        // Save writes the manifest and entries into a zip; Peek reads the province code from the
        // manifest.
        InbPriceFile.Save(path, new InbPriceManifest { ProvinceCode = "01", Period = "202601" }, entries);

        var pkg = InbPriceFile.Load(path);
        Assert.Equal("01", InbPriceFile.Peek(path).ProvinceCode);
        Assert.Equal(1_650, pkg.Entries.Single().UnitPriceExVat);

        // Replacing entries.json after Save with a changed price must make Load throw
        // InvalidInbPriceFormatException.
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Update))
        {
            zip.GetEntry("entries.json")!.Delete();
            using var w = new StreamWriter(zip.CreateEntry("entries.json").Open());
            w.Write("[{\"ResourceId\":\"V01010\",\"UnitPriceExVat\":1}]");
        }
        Assert.Throws<InvalidInbPriceFormatException>(() => InbPriceFile.Load(path));
    }

    [Fact]
    public void Exported_regulation_seed_imports_into_a_fresh_master_db()
    {
        var src = Master("src.db");
        var svc = new ConsultingFeeService(src);
        svc.SeedIfEmpty();
        svc.UpsertRateTable(Table("TV.07", (1e9, 0.03), (1e10, 0.02)));
        var seeds = Directory.CreateDirectory(Path.Combine(_dir, "Seeds")).FullName;
        // The exported file name carries the regulation code and the kind of seed, and the file
        // goes into the folder that is then imported.
        new RegulationSeedExcelExporter(src).ExportConsulting("TT12-2021", Path.Combine(seeds, "TT12-2021_Consulting.xlsx"));

        var dst = Master("dst.db");
        var report = new RegulationSeedImporter(dst).ImportAllFromDirectory(seeds);

        Assert.Equal(0, report.TotalFilesFailed);
        // The import should fail no file and report one imported cell. The table's rates should
        // come back in bracket order, and the regulation should exist in the new database.
        Assert.Equal(1, report.TotalCellsImported);
        var t = new ConsultingFeeService(dst).GetRateTables("TV.07", "TT12-2021").Single();
        Assert.Equal(new[] { 0.03, 0.02 }, t.GetBrackets().Select(b => b.Rate));
        Assert.Contains(dst.ConsultingRegulations, r => r.Code == "TT12-2021");
    }

    /// <summary>Next to the test assembly when copied with the program's output, else in the source tree.</summary>
    private static string ShippedSeeds()
    {
        // Looks first beside the test assembly. Failing that, it walks up the parent folders until
        // one holds src/Resources/Seeds, and the assert shows the last path tried.
        var seeds = Path.Combine(AppContext.BaseDirectory, "Resources", "Seeds");
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); !Directory.Exists(seeds) && d != null; d = d.Parent)
            seeds = Path.Combine(d.FullName, "src", "Resources", "Seeds");
        Assert.True(Directory.Exists(seeds), seeds);
        return seeds;
    }

    [Fact]
    public void Shipped_seed_workbooks_import_without_failures()
    {
        var seeds = ShippedSeeds();
        var scanned = RegulationSeedManifest.Scan(seeds);
        Assert.Equal(Directory.GetFiles(seeds, "*.xlsx").Length, scanned.Count);   // every file name parses

        var db = Master();
        var report = new RegulationSeedImporter(db).ImportAllFromDirectory(seeds);

        // The import must fail no file and must process as many files as the scan found.
        Assert.Equal(0, report.TotalFilesFailed);
        Assert.Equal(scanned.Count, report.TotalFilesProcessed);
        Assert.Contains(db.ConsultingRegulations, r => r.Code == "TT12-2021");
    }

    [Fact]
    public void Shipped_norm_templates_give_every_element_and_terrain_line_its_norm()
    {
        // The static SeedFolder is saved, pointed at the shipped seeds, and restored in finally.
        var folder = NormTemplateService.SeedFolder;
        NormTemplateService.SeedFolder = ShippedSeeds();
        try
        {
            var ts = new NormTemplateService(null);
            ts.Load();
            var warn = new List<string>();
            var lines = new List<(string Tpl, NormItem? Norm, string Warning)>();
            // Every element kind, round and square, a tall column, a ground slab and a masonry wall, under each pour, formwork and brick.
            var data = ElementEstimate.Parse("""
                {"ok":true,"els":[
                {"id":"f1","ok":true,"tpl":"footing","mat":"concrete","nums":{"volume":2,"formworkArea":4,"rebar":90,"sectionX":1.2,"sectionY":1.5}},
                {"id":"f2","ok":true,"tpl":"footing","mat":"concrete","nums":{"volume":1,"formworkArea":3,"sectionD":1}},
                {"id":"c1","ok":true,"tpl":"column","mat":"concrete","top":30,"nums":{"volume":1,"formworkArea":5,"rebar":150,"sectionX":0.3,"sectionY":0.3}},
                {"id":"c2","ok":true,"tpl":"column","mat":"concrete","top":3,"nums":{"volume":1,"formworkArea":4,"sectionD":0.4}},
                {"id":"w1","ok":true,"tpl":"wall","mat":"concrete","top":8,"nums":{"volume":3,"formworkArea":20,"rebar":200,"sectionX":0.5}},
                {"id":"w2","ok":true,"tpl":"wall","mat":"masonry","top":3,"nums":{"volume":2,"sectionX":0.2}},
                {"id":"b1","ok":true,"tpl":"beam","mat":"concrete","top":3,"nums":{"volume":1,"formworkArea":6,"rebar":120}},
                {"id":"s1","ok":true,"tpl":"floor","mat":"concrete","top":3,"nums":{"volume":5,"formworkArea":60,"formworkDown":50,"rebar":400},"te":{"estGround":"yes"}},
                {"id":"s2","ok":true,"tpl":"floor","mat":"concrete","top":6,"nums":{"volume":5,"formworkArea":50,"rebar":400}}]}
                """)!;
            // Builds the element lines under every combination of pour, formwork and brick option,
            // with lean concrete t100, so every variant's template is requested.
            foreach (var pour in ElementEstimate.Pours)
                foreach (var form in ElementEstimate.Forms)
                    foreach (var brick in ElementEstimate.Bricks)
                        lines.AddRange(ElementEstimate.Build(data, new ElemEstOptions { Pour = pour.Key, Form = form.Key, Brick = brick.Key, Lean = "t100" }, ts, Array.Empty<MixDesign>(), warn)
                            .Select(l => (l.TemplateId, l.Norm, l.Warning)));

            var doc = new TerrainDoc();
            doc.Pits.Add(new TerrainPit { Id = "p1", Name = "H1" });
            // The volume result covers pits with soil layers, backfill, dig stages, diaphragm and
            // pile walls, a graded area, a separate pile wall and three cover kinds, so each
            // terrain template is reached.
            var vol = new TerrainVolumeResult
            {
                Ok = true,
                Layers = { new() { Grade = "I" }, new() { Grade = "II" }, new() { Grade = "III" }, new() { Grade = "IV" } },
                Pits =
                {
                    new() { Ok = true, Id = "p1", Name = "H1", Depth = 3, Area = 100, Layers = new[] { 1.0, 2, 3, 4 }, Backfill = new TerrainBackfill { Net = 7, K = 0.95 },
                        Dig = new TerrainDigVolume { Stages = { new() { Id = "s1", Name = "Đợt 1", Fill = new TerrainDigFill { Net = 2, K = 0.9 } } } },
                        Dw = new TerrainDiaphragmInfo { N = 4, V = 100, Guide = true, GuideB = 0.2, GuideV = 6, GuideForm = 30 },
                        Pw = new TerrainPileWallInfo { Kind = "spun", N = 10, SumLen = 80, D = 0.4, Cap = true, VCap = 2 } },
                    new() { Ok = true, Id = "p2", Name = "H2", Depth = 1, Area = 10, Layers = new[] { 1.0, 1, 1, 1 } },
                },
                Grades = { new() { Ok = true, Id = "a1", Name = "S1", Layers = new[] { 5.0, 5, 5, 5 }, Fill = 20, K = 0.98 } },
                Walls = { new() { Ok = true, Id = "w1", Name = "T1", Pw = new TerrainPileWallInfo { Kind = "bored", N = 10, VPile = 50, Cap = true, VCap = 3 } } },
                Covers = { new() { Ok = true, Id = "c1", Kind = "concrete", Volume = 10 }, new() { Ok = true, Id = "c2", Kind = "grass", Area = 50 }, new() { Ok = true, Id = "c3", Kind = "gravel", Volume = 4 } },
            };
            var build = new TerrainBuildResult { Pits = { new() { Id = "p1", Shoring = new TerrainShoreInfo { Ok = true, SteelT = 5 }, Sheet = new TerrainSheetInfo { N = 40, Type = "SP-IV", SumLen = 480 } } } };
            // Terrain lines are built under the default options and again under the other
            // sheet-pile, payment and diaphragm-wall choices.
            foreach (var o in new[] { new TerrainEstOptions(), new TerrainEstOptions { SheetMethod = "rung", SheetMode = "buy", KpMode = "direct", DwConcrete = "tremie", DwSlurry = "polyme" } })
                lines.AddRange(TerrainEstimate.Build(doc, vol, o, ts, warn, build).Select(l => (l.TemplateId, l.Norm, l.Warning)));

            // No warning may begin with the missing-template message. Every line must resolve to a
            // norm without a variant or template note in its warning, and the templates used must
            // match the number loaded.
            Assert.DoesNotContain(warn, w => w.StartsWith("Thiếu mẫu công tác"));
            Assert.All(lines, l => Assert.True(l.Norm != null && !l.Warning.Contains("biến thể") && !l.Warning.Contains("theo mẫu:"), l.Tpl + ": " + l.Warning));
            Assert.Equal(ts.Count, lines.Select(l => l.Tpl).Distinct().Count());          // every template is asked for
            Assert.Contains(lines, l => l.Norm!.Code == "AF.89821");                        // plastic wall formwork, steel-box frame
            Assert.Contains(lines, l => l.Tpl == "BT_COT_BOM" && l.Norm!.Name.EndsWith("> 28 m"));
        }
        finally { NormTemplateService.SeedFolder = folder; }
    }

    [Fact]
    public void Footing_lean_concrete_takes_the_m100_mix_with_4x6_stone()
    {
        var folder = NormTemplateService.SeedFolder;
        NormTemplateService.SeedFolder = ShippedSeeds();
        try
        {
            var ts = new NormTemplateService(null);
            ts.Load();
            var data = ElementEstimate.Parse("""
                {"ok":true,"els":[{"id":"f1","ok":true,"tpl":"footing","mat":"concrete","nums":{"volume":2,"formworkArea":4,"sectionX":1.2,"sectionY":1.5}}]}
                """)!;
            // A lean mix of grade M100 with 4x6 aggregate is supplied, and the build must not warn
            // about that mix.
            var mix = new MixDesign { CementType = "PCB40", Grade = "M100", Slump = "10-12", AggregateSize = "4x6" };
            var warn = new List<string>();
            ElementEstimate.Build(data, new ElemEstOptions { Pour = "cc", Lean = "t100" }, ts, new[] { mix }, warn);
            Assert.DoesNotContain(warn, w => w.Contains("M100 đá 4x6"));
        }
        finally { NormTemplateService.SeedFolder = folder; }
    }

    [Fact]
    public void Bid_table_workbook_holds_the_bid_prices_at_coefficient_k()
    {
        var p = EstimateProjectTotalsTests.TwoItemProject();
        p.BidCoefficient = 1.1;
        var path = Path.Combine(_dir, "bid.xlsx");
        // ExportBidTable writes the bid table at coefficient k = 1.1.
        new BidTableReportService().ExportBidTable(p, path);

        using var wb = new XLWorkbook(path);
        var ws = wb.Worksheet(1);
        Assert.Equal(770_000, ws.Cell(6, 6).GetDouble(), 3);    // (200k + 300k + 200k) × 1.1
        Assert.Equal(8_800_000, ws.Cell(8, 7).GetDouble(), 3);  // TỔNG CỘNG
    }

    [Fact]
    public void Bid_summary_pdf_carries_the_title_and_the_bid_price()
    {
        var p = EstimateProjectTotalsTests.TwoItemProject();
        var r = BidCalc.Compute(p);
        // BidCalc's lines become summary rows, styled as a grand total, a total or an item by
        // their kind.
        var rows = BidCalc.Lines(p, r).Select(l => new MucSummaryRow
        {
            Stt = l.Stt, Content = l.Content, Formula = l.Formula, Value = l.Value ?? 0, Symbol = l.Symbol,
            RowStyle = l.Kind == ConstructionLineKind.GrandTotal ? SummaryRowStyle.GrandTotal
                     : l.Kind == ConstructionLineKind.Total ? SummaryRowStyle.Total : SummaryRowStyle.Item
        }).ToList();
        var path = Path.Combine(_dir, "bid.pdf");
        new EstimateReportPdfService().ExportBidSummary(p, path, rows, p.BidCoefficient);

        using var pdf = UglyToad.PdfPig.PdfDocument.Open(path);
        // Page texts are joined, brought to composed Unicode form and stripped of whitespace, so
        // the title and the amount match however the PDF spaces the letters.
        var text = new string(string.Concat(pdf.GetPages().Select(pg => pg.Text)).Normalize(System.Text.NormalizationForm.FormC)
            .Where(c => !char.IsWhiteSpace(c)).ToArray());
        Assert.Contains("TỔNGHỢPGIÁDỰTHẦU", text);
        Assert.Contains(r.GrandTotal.ToString("N0"), text);   // 9,981,144 at k = 1
    }

    [Fact]
    public void Bid_comparison_ranks_by_price_and_warns_on_dumping()
    {
        var inst = new BoqInstance { Name = "Gói 1" };
        inst.LineItems.Add(new BoqLineItem { Id = "L1", Code = "1", IsResolverContext = true, Quantity = 10 });
        inst.LineItems.Add(new BoqLineItem { Id = "L2", Code = "2", IsResolverContext = true, Quantity = 1 });
        // Three bidders price two lines, with quantities 10 and 1.
        var pkg = new BoqBidPackage { Bidders = { new() { Id = "A", Name = "A" }, new() { Id = "B", Name = "B" }, new() { Id = "C", Name = "C" } } };
        BoqBidSubmission Bid(string id, double u1, double u2)
        {
            var s = new BoqBidSubmission { BidderId = id };
            s.LineValues.Add(new() { BoqLineItemId = "L1", Values = { ["unitPrice"] = u1.ToString(), ["amount"] = (u1 * 10).ToString() } });
            // Each bid gives a unit price and an amount for both lines, the amount being unit
            // price × quantity.
            s.LineValues.Add(new() { BoqLineItemId = "L2", Values = { ["unitPrice"] = u2.ToString(), ["amount"] = u2.ToString() } });
            return s;
        }

        var r = new BoqBidComparisonService().BuildComparisonResult(inst, pkg, new[] { Bid("A", 100, 500), Bid("B", 110, 520), Bid("C", 40, 900) });

        // Totals are C 40 × 10 + 900 = 1,300, A 1,500 and B 1,620, so the lowest-price ranks are
        // C, A, B.
        Assert.Equal(new[] { 1, 2, 3 }, new[] { "C", "A", "B" }.Select(id => r.Bidders.Single(b => b.BidderId == id).RankByMethod[BoqEvaluationMethod.LowestPrice]));
        // Only C's L1 price is flagged; C's L2 at 900 lies above the other bids.
        var w = Assert.Single(r.DumpingWarnings);
        Assert.Equal(("C", "L1"), (w.BidderId, w.LineItemId));  // 40 is 60 % under the median 100
    }
}
