namespace GalvoFen.Services;

/// <summary>
/// Versions of a project's data as the manifest records them (InbManifest.Schemas and
/// FormatVersion) and the steps that bring an older project up to date.
/// </summary>
public static class ProjectMigrations
{
    /// <summary>Schema counters this build writes; a manifest above any of them comes from a newer build.</summary>
    public static readonly IReadOnlyDictionary<string, int> SchemaVersions =
        new Dictionary<string, int> { ["data"] = 1, ["definitions"] = 1 };

    /// <summary>The first schema the manifest holds newer than this build knows, or null.</summary>
    public static string? NewerThanApp(InbManifest manifest)
    {
        foreach (var (key, version) in manifest?.Schemas ?? new Dictionary<string, int>())
            if (version > (SchemaVersions.TryGetValue(key, out var known) ? known : 0))
                return $"{key} v{version}";
        return null;
    }

    /// <summary>Writes this build's version and schema counters into the manifest (before a save).</summary>
    public static void Stamp(InbManifest manifest)
    {
        manifest.AppVersion = ProjectContext.GetAppVersion();
        foreach (var (key, version) in SchemaVersions)
            manifest.Schemas[key] = version;
    }

    /// <summary>
    /// Moves the legacy JSON schedules (FormatVersion 1 → 2) and timeliners (2 → 3) into data.db,
    /// then turns typed material names of library types and elements into project materials.
    /// The steps write into the project's data.db, so they run only once EstimateContext's database is
    /// this project's; each step is idempotent and is tried again on the next open when skipped.
    /// </summary>
    public static void Run(ProjectContext ctx)
    {
        if (ctx == null || !EstimateContext.Instance.IsInitialized
            || !ReferenceEquals(EstimateContext.Instance.ProjectContext, ctx)) return;
        Bim3dJsonMigrator.MigrateIfNeeded(ctx);
        Bim4dJsonMigrator.MigrateIfNeeded(ctx);
        Evnovik.MatRefs.Upgrade(ctx.DataDbPath, ctx.WorkingFolder, ctx.BackupsFolder,
            System.IO.Path.GetFileNameWithoutExtension(string.IsNullOrEmpty(ctx.SourceInbPath) ? ctx.WorkingFolder : ctx.SourceInbPath));
    }
}
