/*
 * Tests that the master and project SQLite databases are created with their tables, and that
 * reopening a project file missing the BIM schedule and TimeLiner tables adds them with the same
 * schema a fresh file gets. It also checks that a TimeLiner saved twice through Bim4dRepository
 * loads back with its links, labour and dependency types, and that an old TimeLiner JSON file is
 * imported into data.db by the migrator. Each test works in its own temporary folder and clears
 * the SQLite connection pools before deleting it, so no cached connection keeps a file open.
 * Tables and Schema read sqlite_master directly, so the checks see what is on disk rather than the
 * EF model.
 */
using GalvoFen.Models;
using GalvoFen.Services;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace GalvoFen.Tests.Data;

/// <summary>master.db and data.db schemas, and the TimeLiner stored in data.db (Bim4dRepository).</summary>
public class DataStoreTests
{
    /// <summary>
    /// Lists the table names of a database file by querying sqlite_master. Pooling=False lets
    /// disposal close the file, so the folder can be deleted afterwards.
    /// </summary>
    static List<string> Tables(string dbPath)
    {
        using var conn = new SqliteConnection($"Data Source={dbPath};Pooling=False");
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table'";
        var names = new List<string>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) names.Add(r.GetString(0));
        return names;
    }

    [Fact]
    public void Master_and_project_databases_are_created_with_their_schema_and_reopen()
    {
        var dir = Directory.CreateTempSubdirectory("dbs_").FullName;
        try
        {
            var master = Path.Combine(dir, "master.db");
            var data = Path.Combine(dir, "data.db");
            // Each empty using block only creates or opens the file and disposes the context
            // again, so the next open starts from a closed file.
            using (MasterDbContext.OpenOrCreate(master)) { }
            using (EstimateDbContext.CreateNewProjectFile(data)) { }
            // a second open runs the hand-written migration over the existing schema
            using (MasterDbContext.OpenOrCreate(master)) { }
            // Writing an audit row through a plain open shows the project file is usable after
            // reopening, not only right after creation.
            using (var db = EstimateDbContext.OpenProjectFile(data))
            {
                db.AuditLogs.Add(new AuditLogEntry { Action = "Test", EntityType = "PriceEntry" });
                db.SaveChanges();
            }
            SqliteConnection.ClearAllPools();

            Assert.Contains("PriceEntries", Tables(master));
            Assert.Contains("AuditLogs", Tables(master));
            var project = Tables(data);
            // b4d_TaskEffects is checked here but is not part of the list the next test drops and
            // compares.
            foreach (var t in new[] { "AuditLogs", "b4d_TimeLiners", "b4d_Tasks", "b4d_Dependencies",
                                      "b4d_LaborAssignments", "b4d_TaskIfcLinks", "b4d_TaskItemLinks", "b4d_TaskEffects" })
                Assert.Contains(t, project);
            // Creating over an existing data.db must throw rather than overwrite it.
            Assert.Throws<EstimateDbContext.ProjectFileAlreadyExistsException>(() => EstimateDbContext.CreateNewProjectFile(data));
        }
        finally { SqliteConnection.ClearAllPools(); Directory.Delete(dir, true); }
    }

    [Fact]
    public void Project_file_made_before_the_bim_schedule_and_timeliner_tables_gets_them_as_the_model_maps_them()
    {
        var dir = Directory.CreateTempSubdirectory("b3d4d_").FullName;
        var path = Path.Combine(dir, "data.db");
        // This quoted, comma-separated list serves both as the SQL IN list and, once split and
        // unquoted, as the names to drop.
        var bim = "'b3d_Schedules','b3d_ScheduleColumns','b3d_FormulaFields','b3d_CombineFields','b3d_CustomParameters','b3d_CustomParamValues'," +
                  "'b3d_NormMappings','b4d_TimeLiners','b4d_Tasks','b4d_Dependencies','b4d_LaborAssignments','b4d_TaskIfcLinks','b4d_TaskItemLinks'";
        // columns, keys, cascades and indexes of those tables, one sorted line each
        string Schema()
        {
            using var conn = new SqliteConnection($"Data Source={path};Pooling=False");
            conn.Open();
            using var cmd = conn.CreateCommand();
            // Three UNIONed queries give one text line per column (name, type, notnull, pk), per
            // foreign key (from column, target table, on_delete) and per index made by CREATE
            // INDEX. The origin 'c' filter leaves out automatic indexes from PRIMARY KEY and
            // UNIQUE constraints. ORDER BY 1 sorts the lines, so two schemas compare equal
            // whatever order the tables were created in.
            cmd.CommandText = $@"SELECT m.name || ' ' || c.name || ' ' || c.type || ' ' || c.""notnull"" || ' ' || c.pk FROM sqlite_master m, pragma_table_info(m.name) c WHERE m.name IN ({bim})
                UNION SELECT m.name || ' fk ' || f.""from"" || ' ' || f.""table"" || ' ' || f.on_delete FROM sqlite_master m, pragma_foreign_key_list(m.name) f WHERE m.name IN ({bim})
                UNION SELECT m.name || ' ix ' || i.name || ' ' || i.""unique"" FROM sqlite_master m, pragma_index_list(m.name) i WHERE m.name IN ({bim}) AND i.origin = 'c' ORDER BY 1";
            var lines = new List<string>();
            using var r = cmd.ExecuteReader();
            while (r.Read()) lines.Add(r.GetString(0));
            return string.Join("\n", lines);
        }
        try
        {
            using (EstimateDbContext.CreateNewProjectFile(path)) { }
            var fresh = Schema();
            using (var db = EstimateDbContext.OpenProjectFile(path))
                foreach (var t in bim.Split(',').Reverse()) db.Database.ExecuteSqlRaw($"DROP TABLE {t.Trim('\'')}");

            // Reopening must recreate every dropped table, and the result must match the fresh
            // schema line for line.
            using (EstimateDbContext.OpenProjectFile(path)) { }
            SqliteConnection.ClearAllPools();

            // Without this check, two empty schema strings would also pass the equality below. The
            // trailing 0 is the index's unique flag, so this composite index is not unique.
            Assert.Contains("b4d_Tasks ix IX_b4d_Tasks_TimeLinerId_OrderIndex 0", fresh);
            Assert.Equal(fresh, Schema());
        }
        finally { SqliteConnection.ClearAllPools(); Directory.Delete(dir, true); }
    }

    [Fact]
    public void TimeLiner_saved_and_saved_again_loads_back_with_links_labour_and_link_types()
    {
        var dir = Directory.CreateTempSubdirectory("b4d_").FullName;
        var path = Path.Combine(dir, "data.db");
        // 2 March 2026 is a Monday, so the tasks below run from Monday 08:00 to Friday 17:00 and
        // never touch a Saturday.
        var mon = new DateTime(2026, 3, 2);
        try
        {
            var p = new GanttProject { Name = "Nhà A", IncludeSaturday = false };
            var a = new GanttTask { Id = "a", Name = "Móng" };
            var b = new GanttTask { Id = "b", Name = "Cột", Sim4DType = Sim4DTaskType.Demolish };
            var m = new GanttTask { Id = "m", Name = "Nghiệm thu", TaskType = TaskType.Milestone };
            foreach (var t in new[] { a, b, m }) p.Tasks.Add(t);
            a.SetDates(mon.AddHours(8), mon.AddDays(2).AddHours(17));
            b.SetDates(mon.AddDays(3).AddHours(8), mon.AddDays(4).AddHours(17));
            m.SetDates(mon.AddDays(4).AddHours(17), mon.AddDays(4).AddHours(17));
            b.LinkedIfcIds.AddRange(new[] { "101", "102" });
            b.LinkedEstimateItemIds.Add("item-1");
            b.LaborAssignments.Add(new LaborAssignment { Role = "Thợ nề", SkillLevel = 3.5, Count = 4 });
            b.LaborAssignments.Add(new LaborAssignment { Role = "Lao động phổ thông", SkillLevel = 2, Count = 6 });
            // The FinishToFinish link leaves LagDays at its default; the final assertion expects 0
            // for it.
            p.Dependencies.Add(new TaskDependency { PredecessorId = "a", SuccessorId = "b", Type = DependencyType.FinishToStart, LagDays = 1 });
            p.Dependencies.Add(new TaskDependency { PredecessorId = "b", SuccessorId = "m", Type = DependencyType.FinishToFinish });
            var def = new TimeLinerDefinition { Id = "tl1", Name = "Tiến độ" };

            using (var db = EstimateDbContext.CreateNewProjectFile(path))
            {
                var repo = new Bim4dRepository(db);
                repo.SaveDefinition(def, p);
                // second save goes through the differential path: one link and one labour row less
                b.LinkedIfcIds.Remove("101");
                b.LaborAssignments.RemoveAt(1);
                b.LaborAssignments[0].Count = 5;
                repo.SaveDefinition(def, p);
            }

            GanttProject back;
            using (var db = EstimateDbContext.OpenProjectFile(path))
                back = new Bim4dRepository(db).LoadGanttProject("tl1");

            // Task order must survive the save and the load.
            Assert.Equal(new[] { "a", "b", "m" }, back.Tasks.Select(t => t.Id));
            Assert.False(back.IncludeSaturday);
            var b2 = back.Tasks[1];
            // The original task b is the reference, so any shift of its dates on save or load
            // fails here.
            Assert.Equal((b.Start, b.Finish), (b2.Start, b2.Finish));
            Assert.Equal(Sim4DTaskType.Demolish, b2.Sim4DType);
            Assert.Equal(TaskType.Milestone, back.Tasks[2].TaskType);
            Assert.Equal(new[] { "102" }, b2.LinkedIfcIds);
            Assert.Equal(new[] { "item-1" }, b2.LinkedEstimateItemIds);
            var la = Assert.Single(b2.LaborAssignments);
            // The loaded assignment carries its owning task's id "b".
            Assert.Equal(("Thợ nề", 3.5, 5, "b"), (la.Role, la.SkillLevel, la.Count, la.TaskId));
            // Ordering by SuccessorId ("b" before "m") keeps the comparison independent of the
            // order rows come back in.
            Assert.Equal(new[] { (DependencyType.FinishToStart, 1), (DependencyType.FinishToFinish, 0) },
                back.Dependencies.OrderBy(d => d.SuccessorId).Select(d => (d.Type, d.LagDays)));
        }
        finally { SqliteConnection.ClearAllPools(); Directory.Delete(dir, true); }
    }

    [Fact]
    public void Old_timeliner_json_without_a_description_is_imported_by_the_migrator()
    {
        var dir = Directory.CreateTempSubdirectory("b4dold_").FullName;
        // EstimateContext is a shared instance, so the finally block restores the two properties
        // set below.
        var est = EstimateContext.Instance;
        try
        {
            // An old project (format 2) whose timeliner file, in the array form, holds a null description
            // and a project JSON without one.
            var ctx = ProjectContext.OpenFolder(dir, isTransient: false);
            ctx.Manifest.FormatVersion = 2;
            Directory.CreateDirectory(ctx.Bim4dFolder);
            File.WriteAllText(ctx.TimeLinerJsonPath,
                "[{\"id\":\"old\",\"name\":\"Tiến độ dự án\",\"description\":null,\"projectJson\":\"{\\\"tasks\\\":[]}\"}]");
            using var db = EstimateDbContext.CreateNewProjectFile(Path.Combine(dir, "data.db"));
            // EstimateContext opens its database through the WPF App, so the open project database is set directly.
            typeof(EstimateContext).GetProperty(nameof(EstimateContext.Db))!.SetValue(est, db);
            typeof(EstimateContext).GetProperty(nameof(EstimateContext.IsInitialized))!.SetValue(est, true);

            Bim4dJsonMigrator.MigrateIfNeeded(ctx);

            var row = db.Bim4dTimeLiners.Single();
            // Both the null description and the missing project description must be stored as
            // empty strings.
            Assert.Equal(("old", "", ""), (row.Id, row.Description, row.ProjectDescription));
            // After import, a file with the .migrated suffix must exist beside the original path.
            Assert.True(File.Exists(ctx.TimeLinerJsonPath + ".migrated"));
        }
        finally
        {
            typeof(EstimateContext).GetProperty(nameof(EstimateContext.IsInitialized))!.SetValue(est, false);
            typeof(EstimateContext).GetProperty(nameof(EstimateContext.Db))!.SetValue(est, null);
            // The migrator started TimeLinerService, whose project-change hook reaches WPF: it is unhooked.
            var ev = typeof(ProjectContext).GetField(nameof(ProjectContext.CurrentChanged),
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!;
            // The ?? [] gives an empty loop when the event has no handlers.
            foreach (var h in ((Delegate?)ev.GetValue(null))?.GetInvocationList() ?? [])
                if (h.Target is TimeLinerService) ev.SetValue(null, Delegate.Remove((Delegate?)ev.GetValue(null), h));
            SqliteConnection.ClearAllPools();
            Directory.Delete(dir, true);
        }
    }
}
