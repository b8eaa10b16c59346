/*
 * Tests two per-user file features against real folders. The first is the recent-projects list
 * kept in a JSON store. The second is the copy of the bundled viewer folder into the writable
 * runtime folder. Each test works in its own uniquely named folder and removes it afterwards.
 */
using GalvoFen.Services;
using Xunit;

namespace GalvoFen.Tests.Data;

/// <summary>Per-user files of the program: the recent-projects list and the mirrored viewer folder.</summary>
public class AppFilesTests
{
    [Fact]
    public void Recent_projects_keep_newest_first_once_each_and_survive_a_restart()
    {
        var dir = Directory.CreateTempSubdirectory("recent_").FullName;
        try
        {
            // Creates an empty project file so that the path exists when PruneNonExistent checks
            // it.
            string P(string n) { var p = Path.Combine(dir, n + ".inb"); File.WriteAllText(p, ""); return p; }
            string a = P("a"), b = P("b"), c = P("c");
            var store = Path.Combine(dir, "cfg", "recent-files.json");
            var recent = new RecentFilesService(store);
            int changed = 0;
            recent.Changed += () => changed++;

            recent.Add(a); recent.Add(b); recent.Add(c);
            recent.Add(Path.Combine(dir, ".", "a.inb"));  // same file again: moves to the top, not twice
            Assert.Equal(new[] { a, c, b }, recent.RecentPaths);
            recent.Remove(c);
            File.Delete(b);
            recent.PruneNonExistent();
            recent.Remove(c);                             // nothing left to remove: no event
            // Three adds, the repeated add, the first remove and the prune that drops the deleted
            // b each raise Changed once, six in all. The second remove of c raises nothing.
            Assert.Equal(6, changed);

            // A fresh service on the same store reads back only a, so every change was written to
            // the store.
            Assert.Equal(new[] { a }, new RecentFilesService(store).RecentPaths);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void Viewer_files_are_mirrored_into_the_writable_folder_when_missing_or_changed()
    {
        // The test folder goes under the bundled viewer folder with a random suffix, so its name
        // cannot match real viewer files.
        var src = Path.Combine(ViewerAssetsService.BundledViewerDir, "test_" + Guid.NewGuid().ToString("N")[..8]);
        var dst = Path.Combine(ViewerAssetsService.GetRuntimeViewerDir(), Path.GetFileName(src));
        try
        {
            Directory.CreateDirectory(Path.Combine(src, "js"));
            File.WriteAllText(Path.Combine(src, "js", "a.js"), "v1");
            ViewerAssetsService.EnsureMirrored();
            Assert.Equal("v1", File.ReadAllText(Path.Combine(dst, "js", "a.js")));

            File.WriteAllText(Path.Combine(dst, "cache.frag"), "model");   // written by the viewer
            File.WriteAllText(Path.Combine(src, "js", "a.js"), "v2 longer");
            // The second mirror rewrites a.js because its content and length changed. It leaves
            // cache.frag in place, although the bundled folder has no such file.
            ViewerAssetsService.EnsureMirrored();
            Assert.Equal("v2 longer", File.ReadAllText(Path.Combine(dst, "js", "a.js")));
            Assert.Equal("model", File.ReadAllText(Path.Combine(dst, "cache.frag")));
        }
        finally
        {
            if (Directory.Exists(src)) Directory.Delete(src, true);
            if (Directory.Exists(dst)) Directory.Delete(dst, true);
        }
    }
}
