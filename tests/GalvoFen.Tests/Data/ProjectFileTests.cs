using System.IO.Compression;
using GalvoFen.Models;
using GalvoFen.Services;
using Microsoft.Data.Sqlite;
using Xunit;

namespace GalvoFen.Tests.Data;

/// <summary>
/// .inb project files (InbProjectFile, ProjectContext, ProjectMigrations). Temporary working
/// folders take a lock whose error path logs through App (a WPF type), so the tests work on
/// non-temporary folders, as the default workspace is.
/// </summary>
public class ProjectFileTests
{
    [Fact]
    public void Project_saved_as_inb_holds_its_data_backup_and_stamped_manifest()
    {
        var dir = Directory.CreateTempSubdirectory("inb_").FullName;
        try
        {
            var work = Directory.CreateDirectory(Path.Combine(dir, "work")).FullName;
            var ctx = ProjectContext.OpenFolder(work, isTransient: false);
            using (var db = EstimateDbContext.CreateNewProjectFile(ctx.DataDbPath))
            {
                db.AuditLogs.Add(new AuditLogEntry { Action = "Mark", EntityId = "x1" });
                db.SaveChanges();
            }
            SqliteConnection.ClearAllPools();
            File.WriteAllText(Path.Combine(ctx.ViewFolder, "v1.json"), "{\"n\":1}");
            Assert.Throws<InvalidOperationException>(() => InbProjectFile.Save(ctx));   // no target yet

            var inb = Path.Combine(dir, "Nha A");   // Save adds the .inb extension
            InbProjectFile.Save(ctx, inb);

            Assert.Equal(inb + ".inb", ctx.SourceInbPath);
            Assert.False(ctx.IsDirty);
            Assert.Single(Directory.GetFiles(ctx.BackupsFolder, "data-*.db"));
            Assert.False(File.Exists(inb + ".inb.tmp"));
            Assert.Equal(ProjectMigrations.SchemaVersions["data"], ctx.Manifest.Schemas["data"]);

            // what Open extracts: the manifest, the database and the project's files
            var back = Path.Combine(dir, "back");
            ZipFile.ExtractToDirectory(inb + ".inb", back);
            var opened = ProjectContext.OpenFolder(back, isTransient: false);
            Assert.Equal(ProjectMigrations.SchemaVersions["data"], opened.Manifest.Schemas["data"]);
            Assert.Equal(ProjectContext.ComputeSha256(opened.DataDbPath), opened.Manifest.DataDbChecksum);
            Assert.Null(ProjectMigrations.NewerThanApp(opened.Manifest));
            Assert.Equal("{\"n\":1}", File.ReadAllText(Path.Combine(opened.ViewFolder, "v1.json")));
            using (var db = EstimateDbContext.OpenProjectFile(opened.DataDbPath))
                Assert.Equal("x1", db.AuditLogs.Single(a => a.Action == "Mark").EntityId);
        }
        finally { SqliteConnection.ClearAllPools(); Directory.Delete(dir, true); }
    }

    [Theory]
    [InlineData("data", 1, null)]
    [InlineData("data", 99, "data v99")]          // a schema counter beyond this build
    [InlineData("later", 1, "later v1")]          // a schema this build does not know
    public void Schema_counters_beyond_this_build_mark_a_project_from_a_newer_build(string key, int version, string? newer)
    {
        var manifest = new InbManifest { Schemas = { [key] = version } };
        Assert.Equal(newer, ProjectMigrations.NewerThanApp(manifest));
        ProjectMigrations.Stamp(manifest);
        Assert.Equal(ProjectMigrations.SchemaVersions["data"], manifest.Schemas["data"]);
    }

    [Fact]
    public void A_file_that_is_not_a_zip_is_refused_as_invalid()
    {
        var notZip = Path.Combine(Directory.CreateTempSubdirectory("inbbad_").FullName, "text.inb");
        File.WriteAllText(notZip, "not a zip");
        try { Assert.Throws<InvalidInbFormatException>(() => InbProjectFile.Open(notZip)); }
        finally { Directory.Delete(Path.GetDirectoryName(notZip)!, true); }
    }
}
