/*
 * Saves a tree of selection sets to a new project database file twice and reads it back. It checks
 * that the second save replaces the first, that children come back sorted by OrderIndex, and that
 * item types round-trip. The file gets a unique temporary name and is deleted at the end.
 */
using GalvoFen.Models;
using GalvoFen.Services;
using GalvoFen.Sets;
using Xunit;

namespace GalvoFen.Tests.Sets;

public class SetsRepositoryTests
{
    [Fact]
    public void Set_tree_saved_replaces_the_old_one_and_reads_back_in_order()
    {
        var path = Path.Combine(Path.GetTempPath(), "galvofen-sets-" + Guid.NewGuid().ToString("N") + ".db");
        using (var db = EstimateDbContext.CreateNewProjectFile(path))
        {
            var repo = new SetsRepository(db);
            repo.SaveAll(new List<Bim3dSetItemEntity> { new() { Id = "old", Name = "Cũ" } });
            // The children are given with b before a, but LoadAll must return a (OrderIndex 0)
            // first.
            repo.SaveAll(new List<Bim3dSetItemEntity>
            {
                new() { Id = "f", Name = "Thư mục", ItemType = (int)SetType.Folder },
                new() { Id = "b", ParentId = "f", Name = "Cột", OrderIndex = 1, ItemType = (int)SetType.Search },
                new() { Id = "a", ParentId = "f", Name = "Dầm", OrderIndex = 0, ItemType = (int)SetType.Select },
            });
            var rows = repo.LoadAll();
            Assert.DoesNotContain(rows, r => r.Id == "old");
            Assert.Equal(new[] { "a", "b" }, rows.Where(r => r.ParentId == "f").Select(r => r.Id));
            Assert.Equal((int)SetType.Search, rows.Single(r => r.Id == "b").ItemType);
        }
        // Microsoft.Data.Sqlite pools connections, and a pooled connection keeps the file open
        // after the context is disposed; clearing the pools releases it so the delete can succeed.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        File.Delete(path);
    }
}
