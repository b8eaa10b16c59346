/*
 * Checks the IFC to .frag cache and the import of a converted model into a project. Converter
 * builds a fake conversion delegate: it records its reason, writes the .frag and its .psets.json
 * sidecar with the given content, and reports success or failure, so the tests can see which files
 * the cache service keeps. The cache test walks one IFC through a convert, an up-to-date check, a
 * failed convert and a reconvert, then tries a failed first convert on a second IFC. The import
 * test sets a current project context, imports the model, checks the project and viewer copies,
 * and then resets the context.
 */
using GalvoFen.Services;
using Xunit;

namespace GalvoFen.Tests.Stubs;

/// <summary>Model append without the window: IFC → .frag cache, then import into the project and the
/// viewer folder.</summary>
public class ModelLoadingTests
{
    /// <summary>
    /// The delegate writes its files even when it reports failure, so any old content found
    /// afterwards was restored by the service.
    /// </summary>
    static Func<string, Task<bool>> Converter(string fragPath, string content, bool ok, List<string> reasons) => reason =>
    {
        reasons.Add(reason);
        File.WriteAllText(fragPath, content);
        File.WriteAllText(Path.ChangeExtension(fragPath, ".psets.json"), "{\"1\":{\"P\":{\"v\":\"" + content + "\"}}}");
        return Task.FromResult(ok);
    };

    [Fact]
    public async Task Frag_cache_converts_then_is_up_to_date_and_keeps_the_old_frag_when_a_convert_fails()
    {
        var dir = Directory.CreateTempSubdirectory("fragcache_").FullName;
        try
        {
            var ifc = Path.Combine(dir, "Arc.ifc");
            File.WriteAllText(ifc, "ISO-10303-21; v1");
            var frag = await IfcFragCacheService.ResolveFragPathAsync(ifc);
            // The cache file sits beside the IFC with the .frag extension.
            Assert.Equal(Path.Combine(dir, "Arc.frag"), frag);
            var reasons = new List<string>();

            Assert.Equal(IfcFragCacheService.PrepareResult.Converted,
                await IfcFragCacheService.EnsureUpToDateAsync(ifc, frag, Converter(frag, "v1", true, reasons)));
            Assert.Equal(IfcFragCacheService.PrepareResult.UpToDate,
                await IfcFragCacheService.EnsureUpToDateAsync(ifc, frag, Converter(frag, "x", true, reasons)));
            // An unchanged IFC is reported up to date without calling the converter, so only one
            // reason is recorded.
            Assert.Single(reasons);

            File.WriteAllText(ifc, "ISO-10303-21; v2, changed");
            // Changing the IFC makes the cache stale. The failing converter overwrote both files
            // with partial content, yet the v1 frag and psets come back.
            Assert.Equal(IfcFragCacheService.PrepareResult.FailedOldAvailable,
                await IfcFragCacheService.EnsureUpToDateAsync(ifc, frag, Converter(frag, "partial", false, reasons)));
            Assert.Equal("v1", File.ReadAllText(frag));
            Assert.Contains("v1", File.ReadAllText(Path.ChangeExtension(frag, ".psets.json")));
            // still out of date, so the next call converts again
            Assert.Equal(IfcFragCacheService.PrepareResult.Converted,
                await IfcFragCacheService.EnsureUpToDateAsync(ifc, frag, Converter(frag, "v2", true, reasons)));
            // Three conversions ran: the first one, the failed one and this one.
            Assert.Equal(3, reasons.Count);

            var other = Path.Combine(dir, "Mep.ifc");
            File.WriteAllText(other, "ISO-10303-21;");
            var otherFrag = await IfcFragCacheService.ResolveFragPathAsync(other);
            // With no older frag to fall back on, a failed first convert gives Failed and leaves
            // no .frag behind.
            Assert.Equal(IfcFragCacheService.PrepareResult.Failed,
                await IfcFragCacheService.EnsureUpToDateAsync(other, otherFrag, Converter(otherFrag, "partial", false, reasons)));
            Assert.False(File.Exists(otherFrag));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public async Task Converted_model_is_imported_into_the_project_and_mirrored_into_the_viewer_folder()
    {
        var dir = Directory.CreateTempSubdirectory("append_").FullName;
        // A random suffix keeps this model's files apart from others in the viewer folder, and the
        // finally block deletes them there by name.
        var name = "Nha_" + Guid.NewGuid().ToString("N")[..8];
        // A plain working folder: a transient one takes the instance lock, which logs through the WPF App.
        var ctx = ProjectContext.OpenFolder(Directory.CreateDirectory(Path.Combine(dir, "work")).FullName, isTransient: false);
        ProjectContext.SetCurrent(ctx);
        try
        {
            var ifc = Path.Combine(dir, name + ".ifc");
            File.WriteAllText(ifc, "ISO-10303-21;");
            var frag = await IfcFragCacheService.ResolveFragPathAsync(ifc);
            await IfcFragCacheService.EnsureUpToDateAsync(ifc, frag, Converter(frag, "frag-bytes", true, new List<string>()));

            // The model id is the file name without its extension, and the original .ifc path is
            // recorded as the source.
            var modelId = await IfcStorageService.ImportAsync(frag, Path.GetFileName(frag));

            Assert.Equal(name, modelId);
            // The frag is copied both to its place in the project and to the runtime viewer
            // folder, along with its psets, and the id is added to the manifest.
            Assert.Equal("frag-bytes", File.ReadAllText(IfcStorageService.GetCanonicalFragPath(ctx, modelId)));
            Assert.Equal("frag-bytes", File.ReadAllText(Path.Combine(ViewerAssetsService.GetRuntimeViewerDir(), modelId + ".frag")));
            Assert.True(File.Exists(IfcStorageService.GetViewerCachePsetsPath(modelId)));
            Assert.Contains(modelId, ctx.Manifest.IfcModelIds);
            Assert.Equal(ifc, IfcStorageService.GetModelSourcePath(modelId));
        }
        finally
        {
            foreach (var ext in new[] { ".frag", ".psets.json" })
                File.Delete(Path.Combine(ViewerAssetsService.GetRuntimeViewerDir(), name + ext));
            // The current context is cleared so that later tests do not see this project.
            ProjectContext.SetCurrent(null);
            Directory.Delete(dir, true);
        }
    }
}
