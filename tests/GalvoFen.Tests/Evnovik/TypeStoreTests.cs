/*
 * Checks two storage paths: TypeStore turns type definitions into JSON and parses them back, and
 * EvnovikStore writes rows into a project's SQLite file through an EstimateDbContext. The first
 * test traces scalar values, including a non-finite one, through ToJson and Parse. The second
 * creates a new project database in a temporary folder, saves one row and reads it back with a raw
 * query.
 */
using GalvoFen.Evnovik;
using GalvoFen.Services;
using GalvoFen.Types;
using Microsoft.Data.Sqlite;
using Xunit;

namespace GalvoFen.Tests.Evnovik;

public class TypeStoreTests
{
    [Fact]
    public void TypeStore_RoundTripKeepsScalarValuesAndDropsNonFinite()
    {
        var s = new TypeStore { Types = { new TypeDef { Id = "t1", Family = "sheet", Name = "SP-III", TypeMark = "1A",
            Values = new() { ["w"] = 400.0, ["n"] = 3, ["on"] = true, ["s"] = "x", ["bad"] = double.NaN, ["none"] = null } } } };
        // Parse returns null for unreadable text, as the last assertion shows, so the
        // null-forgiving operator here relies on ToJson output being readable.
        var back = TypeStore.Parse(s.ToJson())!;
        var t = Assert.Single(back.Types);
        Assert.Equal("1A", t.TypeMark);
        Assert.Equal(400.0, t.Values["w"]);
        // The integer 3 comes back as the double 3.0, so numbers are read back as doubles.
        Assert.Equal(3.0, t.Values["n"]);
        Assert.Equal(true, t.Values["on"]);
        Assert.Equal("x", t.Values["s"]);
        // NaN is not kept as a number, but the key survives with a null value.
        Assert.Null(t.Values["bad"]);
        Assert.Null(TypeStore.Parse("{not json"));
    }

    [Fact]
    public void LibraryStore_WritesARowWithoutPreviewImage()
    {
        var dir = Directory.CreateTempSubdirectory("gf_lib_").FullName;
        // The finally block clears the SQLite connection pools before deleting the folder, because
        // a pooled connection can keep data.db open.
        try
        {
            using var db = EstimateDbContext.CreateNewProjectFile(Path.Combine(dir, "data.db"));
            var row = new EvnovikRow { Id = "0123456789abcdef0123456789abcdef", Name = "Mái thử", Tpl = "roof", Rev = 1, Json = "{}" };
            EvnovikStore.Save(db, new List<EvnovikRow>(), new List<EvnovikRow> { row });
            var back = EvnovikDb.Query(db, "SELECT Name, Preview FROM " + EvnovikStore.Table, r => (r.GetString(0), r.IsDBNull(1)));
            Assert.Equal(("Mái thử", true), Assert.Single(back));
        }
        finally { SqliteConnection.ClearAllPools(); Directory.Delete(dir, true); }
    }
}
