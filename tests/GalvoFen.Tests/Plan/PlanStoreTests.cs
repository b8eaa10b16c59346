/*
 * Tests the per-process 2D drawing store PlanStore, along with TableSets and the private table
 * building in SiteSchedUser. Project creates a temporary folder with a bim2d subfolder, can seed
 * bim2d/store.json, and makes the folder the current ProjectContext. Opening a project is what
 * loads the store. Pages arrive as planStore messages, FlushNow writes them out, and reopening the
 * folder reads them back. Dispose deletes every folder the instance created.
 */
using System.Reflection;
using System.Text.Json;
using GalvoFen.Anim4D;
using GalvoFen.Plan;
using GalvoFen.Services;
using Xunit;

namespace GalvoFen.Tests.Plan;

/// <summary>The 2D drawing store and what reads it, on temporary project folders (one class: the store is per process).</summary>
public class PlanStoreTests : IDisposable
{
    /// <summary>
    /// Folders created by Project, which Dispose removes.
    /// </summary>
    private readonly List<string> _dirs = new();

    private string Project(string? storeJson = null)
    {
        var dir = Path.Combine(Path.GetTempPath(), "gf_plan_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(dir, "bim2d"));
        if (storeJson != null) File.WriteAllText(Path.Combine(dir, "bim2d", "store.json"), storeJson);
        _dirs.Add(dir);
        // Setting the current project switches the shared store to this folder, so each call to
        // Project changes what PlanStore and TableSets read.
        ProjectContext.SetCurrent(ProjectContext.OpenFolder(dir, false));
        return dir;
    }

    /// <summary>
    /// Builds store.json content: a version field v = 1 and a docs map from each page key to that
    /// page's JSON text.
    /// </summary>
    private static string Store(Dictionary<string, string> docs) => JsonSerializer.Serialize(new { v = 1, docs });

    public void Dispose()
    {
        // Each delete is caught on its own, so one locked folder does not stop the others from
        // being removed.
        foreach (var d in _dirs) try { Directory.Delete(d, true); } catch { }
    }

    [Fact]
    public void A_page_edit_is_written_to_the_project_and_read_back_when_the_project_opens_again()
    {
        var a = Project();
        Assert.Null(PlanStore.Doc("plan@k1"));
        // The message's json field is itself a JSON string, so the stored page text is {"n":1}, as
        // the check after reopening shows.
        using (var m = JsonDocument.Parse("{\"type\":\"planStore\",\"rel\":\"plan@k1\",\"json\":\"{\\\"n\\\":1}\"}"))
            PlanStore.OnMessage("planStore", m.RootElement);
        // A page key without '@' is not a store page.
        using (var bad = JsonDocument.Parse("{\"type\":\"planStore\",\"rel\":\"plain\",\"json\":\"1\"}"))
            PlanStore.OnMessage("planStore", bad.RootElement);
        // FlushNow forces the write to disk, so store.json exists when it is checked.
        PlanStore.FlushNow();
        Assert.True(File.Exists(Path.Combine(a, "bim2d", "store.json")));

        // Opening a second, fresh project must not show the first project's page.
        Project();
        Assert.Null(PlanStore.Doc("plan@k1"));

        ProjectContext.SetCurrent(ProjectContext.OpenFolder(a, false));
        Assert.Equal("{\"n\":1}", PlanStore.Doc("plan@k1"));
        Assert.Null(PlanStore.Doc("plain"));
    }

    [Fact]
    public void An_unreadable_store_is_kept_aside_and_the_project_starts_empty()
    {
        var dir = Project("{ not json");
        Assert.Null(PlanStore.Doc("plan@k1"));
        // The unreadable file is renamed with the store.json.loi_ prefix instead of being
        // overwritten or deleted.
        Assert.Single(Directory.GetFiles(Path.Combine(dir, "bim2d"), "store.json.loi_*"));
    }

    [Fact]
    public void Table_sets_read_only_known_ids_from_the_project()
    {
        // The on list mixes a known id, an unknown id and a number, and only dig ends up on.
        Project(Store(new() { [TableSets.Rel] = "{\"v\":1,\"on\":[\"dig\",\"nope\",5]}" }));
        TableSets.Sync();
        Assert.True(TableSets.IsOn(TableSets.Dig));
        Assert.True(TableSets.CanRemove(TableSets.Dig));
        Assert.False(TableSets.IsOn(TableSets.Shore));
        Assert.False(TableSets.IsOn("nope"));

        Project(Store(new() { [TableSets.Rel] = "not json" }));
        TableSets.Sync();
        // Text that is not JSON leaves no table set on.
        Assert.False(TableSets.AnyOn());
    }

    [Fact]
    public void User_tables_replace_edited_built_ins_and_append_custom_tables_and_legends()
    {
        const BindingFlags priv = BindingFlags.NonPublic | BindingFlags.Static;
        // Parse and Build are non-public static methods, so they are reached through reflection.
        var parse = typeof(SiteSchedUser).GetMethod("Parse", priv)!;
        var build = typeof(SiteSchedUser).GetMethod("Build", priv)!;
        var defs = parse.Invoke(null, new object[]
        {
            "{\"list\":[{\"id\":\"water\",\"ov\":true,\"title\":\"ỐNG NƯỚC\"},{\"id\":\"t1\",\"base\":\"trees\",\"name\":\"Cây khu A\"}," +
            "{\"id\":\"g1\",\"type\":\"legend\",\"name\":\"Ký hiệu\"},{\"id\":\"\",\"name\":\"không id\"},{\"id\":\"zones\",\"ov\":\"true\"}]}"
        })!;
        // Build takes the built-in list, the parsed definitions and two flags. The first flag is
        // true for the legends call. With the last flag false, as in the shore call, no user
        // tables are added.
        var tables = (List<SiteTableInfo>)build.Invoke(null, new object[] { SiteSheetCatalog.Tables, defs, false, true })!;
        // Of the five entries, water edits a built-in, and t1 and zones become custom tables. g1
        // is a legend, and the entry with an empty id is skipped. That leaves two additions to
        // this list.
        Assert.Equal(SiteSheetCatalog.Tables.Count + 2, tables.Count);
        var water = tables.Single(t => t.Id == "water");
        Assert.True(water.IsEdited);
        Assert.Equal("ỐNG NƯỚC", water.Title);
        // An edit changes the title but keeps the built-in name.
        Assert.Equal(SiteSheetCatalog.Tables.Single(t => t.Id == "water").Name, water.Name);
        // Custom table ids get a u: prefix.
        var custom = tables.Single(t => t.Id == "u:t1");
        Assert.True(custom.IsUser);
        Assert.Equal("Cây khu A", custom.Name);
        // With base set to trees, the custom table takes its title from that built-in table.
        Assert.Equal(SiteSheetCatalog.Tables.Single(t => t.Id == "trees").Title, custom.Title);
        // Only a literal true marks an edited built-in; anything else is a custom table.
        Assert.Contains(tables, t => t.Id == "u:zones" && t.IsUser);

        var legends = (List<SiteTableInfo>)build.Invoke(null, new object[] { SiteSheetCatalog.Legends, defs, true, true })!;
        var lg = legends.Last();
        Assert.Equal("u:g1", lg.Id);
        Assert.True(lg.IsLegend);
        // The user legend has no title of its own and gets this default title.
        Assert.Equal("CHÚ THÍCH", lg.Title);
        var shore = (List<SiteTableInfo>)build.Invoke(null, new object[] { ShoreSheetCatalog.Tables, defs, false, false })!;
        Assert.DoesNotContain(shore, t => t.IsUser);
    }
}
