/*
 * Tests norm templates and the norm and template packages. A template variant chosen by axis
 * option becomes a norm with a mix-design row, a grade-dependent code and a percent-of-materials
 * row, then is saved to the norm library. A company norm package is exported, read back, upserted
 * by case-blind code and seeded into the library once. A project template package round-trips and
 * is refused by the norm package reader, and the resource registrar gives two material names two
 * codes. Dispose closes every opened master.db context, clears pools and deletes the temp folder.
 */
using GalvoFen.Models;
using GalvoFen.Services;
using Xunit;

namespace GalvoFen.Tests.Estimate;

/// <summary>Norm templates building work-item norms, and the .inbnorm / .inbtpl packages.</summary>
public sealed class NormTemplateAndPackageTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("gf-norm-").FullName;
    private readonly List<IDisposable> _open = new();

    public void Dispose()
    {
        // Contexts are disposed and pools cleared before deleting, otherwise the database file
        // would still be in use.
        foreach (var d in _open) d.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>
    /// Opens master.db in the test folder and attaches that context to a library built on the same
    /// path. The context is kept in _open so Dispose closes it.
    /// </summary>
    private NormLibraryService Library()
    {
        var path = Path.Combine(_dir, "master.db");
        var db = MasterDbContext.OpenOrCreate(path);
        _open.Add(db);
        var lib = new NormLibraryService(path);
        lib.AttachProject(db);
        return lib;
    }

    private static NormTemplate FootingTemplate()
    {
        var t = new NormTemplate
        {
            TemplateId = "be-tong-mong", Name = "Bê tông móng", Unit = "m3", CodeStem = "AF.112",
            Chapter = "AF", MixType = MixDesignType.Concrete,
        };
        t.Axes.Add(new NormTemplateAxis
        {
            Key = "w", Label = "Chiều rộng",
            Options = { new NormTemplateOption { Key = "1", Label = "rộng ≤250cm" }, new NormTemplateOption { Key = "2", Label = "rộng >250cm" } },
        });
        // Only option "1" of axis w has a variant; option "2" has none.
        t.Variants.Add(new NormTemplateVariant
        {
            Selector = { ["w"] = "1" }, CodeSuffix = "10", OtherMaterialPercent = 1,
            Resources =
            {
                new NormResource { Type = ResourceType.Material, Name = "Vữa bê tông", Unit = "m3", Consumption = 1.025 },
                new NormResource { Type = ResourceType.Labor, Name = "Nhân công 3,0/7", Unit = "công", Consumption = 1.64, LaborGrade = "3,0/7" },
                new NormResource { Type = ResourceType.Machine, Name = "Máy trộn 250l", Unit = "ca", Consumption = 0.095 },
            },
        });
        return t;
    }

    [Fact]
    public void Template_variant_becomes_a_norm_with_the_mix_row_and_the_grade_digit()
    {
        var t = FootingTemplate();
        var v = t.ResolveVariant(new Dictionary<string, string> { ["w"] = "1" })!;
        Assert.Single(t.AvailableOptions(t.Axes[0], new Dictionary<string, string>()));   // only "1" has a variant

        var mix = new MixDesign { ShortCode = "CP-250", Grade = "M250", Type = MixDesignType.Concrete };
        var digit = NormTemplateService.DeriveGradeDigit(mix);
        Assert.Equal("4", digit);                                                          // M100→1 … M250→4

        var svc = new NormTemplateService();
        // The stem AF.112, the variant suffix 10 and the grade digit 4 combine into the code
        // AF.11214 checked below.
        var norm = svc.BuildNormItem(t, v, mix.ShortCode, "Bê tông M250", 0, digit, "M250", "PCB40", null, "1x2", null, null, null, 0);

        Assert.Equal("AF.11214", norm.Code);
        Assert.StartsWith("Bê tông móng, rộng ≤250cm, mác M250", norm.Name);
        Assert.Equal(4, norm.Resources.Count);                                             // mix, labour, machine, other material
        Assert.Equal("CP-250", norm.Resources[0].MixDesignCode);
        Assert.Equal(1.025, norm.Resources[0].Consumption);                                // variant's mortar factor
        // The template's mortar row is replaced by the mix-design row, which keeps the variant's
        // 1.025 consumption.
        Assert.DoesNotContain(norm.Resources, r => r.Name == "Vữa bê tông");
        // OtherMaterialPercent = 1 becomes a percent-of-group row, stored as 1 for display and
        // 0.01 as the fraction applied.
        Assert.True(norm.Resources[3].IsPercentOfGroup);
        Assert.Equal(1, norm.Resources[3].Consumption);                                     // shown as 1 %
        Assert.Equal(0.01, norm.Resources[3].GroupPercent, 9);                             // of the material cost

        var lib = Library();
        // Resolving by code after the save shows the mix-design code is kept in the library.
        Assert.True(svc.SaveToLibrary(lib, norm));
        Assert.Equal("CP-250", lib.Resolve("AF.11214")!.Resources[0].MixDesignCode);
    }

    [Fact]
    public void Company_norm_package_round_trips_and_seeds_the_library_once()
    {
        var norm = new NormItem
        {
            Code = "DN.00001", Name = "Lắp khung nhôm (DN)", Unit = "m2",
            Resources = { new NormResource { Type = ResourceType.Labor, Name = "Nhân công 3,5/7", Unit = "công", Consumption = 0.42 } },
        };
        var pkg = Path.Combine(_dir, "cty.inbnorm");
        CompanyNormStore.ExportPackage(pkg, new[] { norm }, "Kỹ sư A");

        var read = CompanyNormStore.ReadPackage(pkg);
        Assert.True(read.Ok, read.Error);
        Assert.Equal("Kỹ sư A", read.ExportedBy);
        // The nested Single calls also require exactly one norm with exactly one resource.
        Assert.Equal(0.42, Assert.Single(Assert.Single(read.Norms).Resources).Consumption);

        var store = new CompanyNormStore(Path.Combine(_dir, "company-norms.inbnorm"));
        store.Upsert(read.Norms[0]);
        // The lowercase code matches the first entry, so this replaces it instead of adding a
        // second norm.
        store.Upsert(new NormItem { Code = "dn.00001", Name = "Lắp khung nhôm (sửa)", Unit = "m2" });
        Assert.Equal("Lắp khung nhôm (sửa)", Assert.Single(store.LoadAll()).Name);        // same code, case-blind

        var lib = Library();
        // SeedIntoLibrary returns how many norms it added: 1 the first time and 0 once the code is
        // already in the library.
        Assert.Equal(1, store.SeedIntoLibrary(lib));
        Assert.Equal(0, store.SeedIntoLibrary(lib));                                       // already there
        Assert.NotNull(lib.Resolve("DN.00001"));
    }

    [Fact]
    public void Project_template_package_round_trips_and_is_not_read_as_a_norm_package()
    {
        // TemplateId is not set here; whatever value the template holds at export must come back
        // unchanged.
        var tpl = new ProjectTemplate
        {
            Name = "Nhà phố 3 tầng", ProjectType = "Dân dụng", ProjectClass = "III",
            Items =
            {
                new ProjectTemplateItem { NormCode = "AB.11213", DisplayName = "Đào móng", Unit = "m3", DefaultQuantity = 120, Group = "Móng" },
                new ProjectTemplateItem { NormCode = "AF.11214", DisplayName = "Bê tông móng", Unit = "m3", SelectedByDefault = false },
            },
        };
        var pkg = Path.Combine(_dir, "nha-pho.inbtpl");
        ProjectTemplateStore.ExportPackage(pkg, new[] { tpl }, "Kỹ sư B");

        var read = ProjectTemplateStore.ReadPackage(pkg);
        Assert.True(read.Ok, read.Error);
        var back = Assert.Single(read.Templates);
        Assert.Equal(tpl.TemplateId, back.TemplateId);
        Assert.Equal(2, back.ItemCount);
        Assert.Equal(120, back.Items[0].DefaultQuantity);
        Assert.False(back.Items[1].SelectedByDefault);

        // Reading the .inbtpl file as a norm package must fail and return no norms.
        var wrong = CompanyNormStore.ReadPackage(pkg);
        Assert.False(wrong.Ok);
        Assert.Empty(wrong.Norms);
    }

    [Fact]
    public void Registrar_gives_two_distinct_material_names_two_codes()
    {
        var t = new NormTemplate { TemplateId = "thep", Name = "Thép" };
        t.Variants.Add(new NormTemplateVariant { Resources =
        {
            new NormResource { Type = ResourceType.Material, Name = "Thép tròn D12", Unit = "kg" },
            new NormResource { Type = ResourceType.Material, Name = "Thép hình L38", Unit = "kg" },
        } });
        // The two materials have no codes of their own. The file is named with the
        // _NormTemplates.json suffix in the folder that SeedFolder is pointed at next, so Load
        // picks it up.
        File.WriteAllText(Path.Combine(_dir, "Thep_NormTemplates.json"), System.Text.Json.JsonSerializer.Serialize(new[] { t }));
        var folder = NormTemplateService.SeedFolder;
        // SeedFolder is static, so the previous value is restored in finally for other tests.
        NormTemplateService.SeedFolder = _dir;
        try
        {
            var ts = new NormTemplateService();
            ts.Load();
            var codes = new List<string>();
            // The callback records each code it is handed and returns an empty ResourceMaster.
            new GalvoFen.Services.Seeds.NormResourceRegistrar(ts, (code, name, unit, type, doc) => { codes.Add(code); return new ResourceMaster(); }).RegisterAll();
            Assert.Equal(2, codes.Distinct().Count());
        }
        finally { NormTemplateService.SeedFolder = folder; }
    }
}
