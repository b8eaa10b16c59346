using System.IO.Compression;
using System.Text.Json;
using GalvoFen.Models;
using GalvoFen.Services;
using Microsoft.Data.Sqlite;
using Xunit;

namespace GalvoFen.Tests.Data;

/// <summary>.inb project files: new project, save (backup, pack, verify), reopen (InbProjectFile, ProjectContext).</summary>
public class ProjectFileTests
{
    [Fact]
    public void New_project_saved_as_inb_reopens_with_its_data_and_manifest()
    {
        var dir = Directory.CreateTempSubdirectory("inb_").FullName;
        var inb = Path.Combine(dir, "Nha A");   // Save adds the .inb extension
        ProjectContext ctx = InbProjectFile.CreateNew(), back = null;
        try
        {
            Assert.True(ctx.IsTransientWorkingFolder);
            using (var db = EstimateDbContext.CreateNewProjectFile(ctx.DataDbPath))
            {
                db.AuditLogs.Add(new AuditLogEntry { Action = "Mark", EntityId = "x1" });
                db.SaveChanges();
            }
            SqliteConnection.ClearAllPools();
            File.WriteAllText(Path.Combine(ctx.ViewFolder, "v1.json"), "{\"n\":1}");
            Assert.Throws<InvalidOperationException>(() => InbProjectFile.Save(ctx));   // no target yet

            InbProjectFile.Save(ctx, inb);
            Assert.Equal(inb + ".inb", ctx.SourceInbPath);
            Assert.False(ctx.IsDirty);
            Assert.Single(Directory.GetFiles(ctx.BackupsFolder, "data-*.db"));
            Assert.False(File.Exists(inb + ".inb.tmp"));

            back = InbProjectFile.Open(inb + ".inb");
            Assert.NotEqual(ctx.WorkingFolder, back.WorkingFolder);
            Assert.Equal(inb + ".inb", back.SourceInbPath);
            Assert.Equal("{\"n\":1}", File.ReadAllText(Path.Combine(back.ViewFolder, "v1.json")));
            Assert.Equal(ProjectMigrations.SchemaVersions["data"], back.Manifest.Schemas["data"]);
            Assert.Equal(ProjectContext.ComputeSha256(back.DataDbPath), back.Manifest.DataDbChecksum);
            using (var db = EstimateDbContext.OpenProjectFile(back.DataDbPath))
                Assert.Equal("x1", db.AuditLogs.Single(a => a.Action == "Mark").EntityId);
            SqliteConnection.ClearAllPools();

            // closing a transient project removes its working folder
            back.Dispose();
            Assert.False(Directory.Exists(back.WorkingFolder));
        }
        finally
        {
            SqliteConnection.ClearAllPools();
            ctx.Dispose();
            back?.Dispose();
            Directory.Delete(dir, true);
        }
    }

    [Theory]
    [InlineData(3, 1, true)]      // what the timeliner migration writes opens
    [InlineData(99, 1, false)]    // format version beyond this build
    [InlineData(3, 99, false)]    // a schema counter beyond this build
    public void Format_and_schema_versions_decide_whether_a_project_opens(int formatVersion, int dataSchema, bool opens)
    {
        var dir = Directory.CreateTempSubdirectory("inbver_").FullName;
        var inb = Path.Combine(dir, "p.inb");
        try
        {
            var manifest = new InbManifest { FormatVersion = formatVersion, Schemas = { ["data"] = dataSchema } };
            using (var zip = ZipFile.Open(inb, ZipArchiveMode.Create))
            using (var w = new StreamWriter(zip.CreateEntry("manifest.json").Open()))
                w.Write(JsonSerializer.Serialize(manifest, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase }));
            var before = Directory.Exists(ProjectContext.TempWorkingRoot)
                ? Directory.GetDirectories(ProjectContext.TempWorkingRoot, "open_*").ToHashSet() : new HashSet<string>();

            if (opens)
            {
                using var ctx = InbProjectFile.Open(inb);
                Assert.Equal(formatVersion, ctx.Manifest.FormatVersion);
                return;
            }
            Assert.Throws<UnsupportedFormatVersionException>(() => InbProjectFile.Open(inb));
            // the refused file's extraction folder is removed
            Assert.True(Directory.GetDirectories(ProjectContext.TempWorkingRoot, "open_*").All(before.Contains));
        }
        finally { Directory.Delete(dir, true); }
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
