/*
 * Builds merge-target lists for an imported resource. A pool is taken from the catalog service for
 * one resource type: definition resources or non-imported ones, sorted by name. Each target is
 * scored by name likeness to the imported name, with a small bonus when the units match.
 * BuildCandidates returns every target with the best-scoring ones first. BestCandidate returns
 * only the single top-scoring target. ScoreWithUnit and BuildSearchBlob both skip alternate names
 * that IsCanonicalCode flags.
 */
using GalvoFen.Models;

namespace GalvoFen.Services;

public static class ResourceCatalogMergerAllTargets
{
    public static List<ResourceMaster> TargetPoolForType(this ResourceCatalogMerger merger,
        ResourceMasterService rms, ResourceType type)
    {
        // The cache is loaded before the search so the pool is built from loaded data.
        rms.EnsureCacheLoaded();
        return rms.SearchByName("", type, int.MaxValue)
            .Where(r => ResourceCatalogMerger.IsDefinitionResource(r) ||
                        !ResourceCatalogMerger.IsImported(r))
            .OrderBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    public static List<MergeTargetCandidate> BuildCandidates(
        IReadOnlyList<ResourceMaster> pool,
        string? importedName, string? importedUnit, int suggestTop = 8)
    {
        // The first entry is a default candidate with no target, and it is present even when the
        // pool is empty.
        var result = new List<MergeTargetCandidate>
            { new MergeTargetCandidate() };
        if (pool == null || pool.Count == 0) return result;

        string normName = PriceMatchService.Normalize(importedName ?? "");
        var scored = new List<(ResourceMaster t, double s)>(pool.Count);
        foreach (var rm in pool)
            scored.Add((rm, ScoreWithUnit(normName, importedUnit, rm)));

        // Only targets scoring above zero can be suggested, at most suggestTop of them. With 20
        // targets of which 3 score above zero, those 3 lead and the other 17 follow.
        var suggestionIds = scored
            .Where(x => x.s > 0)
            .OrderByDescending(x => x.s)
            .Take(suggestTop)
            .Select(x => x.t.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Targets outside the suggestions keep their pool order, which is name order when the pool
        // comes from TargetPoolForType.
        var ordered = scored.Where(x => suggestionIds.Contains(x.t.Id))
                            .OrderByDescending(x => x.s)
                            .Concat(scored.Where(x => !suggestionIds.Contains(x.t.Id)));

        foreach (var (target, score) in ordered)
        {
            result.Add(new MergeTargetCandidate
            {
                Target    = target,
                Score     = score,
                IdLower   = target.Id.ToLowerInvariant(),
                SearchBlob = BuildSearchBlob(target),
            });
        }
        return result;
    }

    /// <summary>
    /// Joins the normalized name and the normalized non-code alternate names with spaces, for text
    /// filtering.
    /// </summary>
    private static string BuildSearchBlob(ResourceMaster rm)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append(PriceMatchService.Normalize(rm.Name));
        foreach (var alt in rm.AlternateNames)
        {
            if (string.IsNullOrWhiteSpace(alt) || IsCanonicalCode(alt)) continue;
            sb.Append(' ').Append(PriceMatchService.Normalize(alt));
        }
        return sb.ToString();
    }

    public static MergeTargetCandidate? BestCandidate(IReadOnlyList<ResourceMaster> pool,
        string? importedName, string? importedUnit)
    {
        if (pool == null || pool.Count == 0) return null;

        string normName = PriceMatchService.Normalize(importedName ?? "");
        ResourceMaster? bestRm = null;
        double bestScore = 0;

        foreach (var rm in pool)
        {
            double s = ScoreWithUnit(normName, importedUnit, rm);
            // The comparison is strict, so on a tie the earlier pool entry wins, and a pool where
            // every score is zero yields null.
            if (s > bestScore)
            {
                bestScore = s;
                bestRm    = rm;
            }
        }

        return bestRm == null
            ? null
            : new MergeTargetCandidate
              {
                  Target    = bestRm,
                  Score     = bestScore,
                  IdLower   = bestRm.Id.ToLowerInvariant(),
                  SearchBlob = BuildSearchBlob(bestRm),
              };
    }

    public static List<MergeTargetCandidate> AllTargetsForType(this ResourceCatalogMerger merger,
        ResourceMasterService rms, ResourceType type,
        string? importedName, string? importedUnit, int suggestTop = 8)
    {
        var pool = merger.TargetPoolForType(rms, type);
        return BuildCandidates(pool, importedName, importedUnit, suggestTop);
    }

    /// <summary>
    /// Takes the best similarity across the name and each non-code alternate name.
    /// </summary>
    private static double ScoreWithUnit(string normName, string? unit, ResourceMaster rm)
    {
        double s = PriceMatchService.Similarity(normName, PriceMatchService.Normalize(rm.Name));
        foreach (var alt in rm.AlternateNames)
        {
            if (string.IsNullOrWhiteSpace(alt)) continue;
            if (IsCanonicalCode(alt)) continue;
            double ss = PriceMatchService.Similarity(normName, PriceMatchService.Normalize(alt));
            if (ss > s) s = ss;
        }
        // A unit match adds 0.1, capped at 1.0. So 0.95 becomes 1.0 and 0.5 becomes 0.6, and a
        // target with no name likeness still scores 0.1 and can be suggested.
        if (!string.IsNullOrWhiteSpace(unit) && PriceMatchService.Normalize(unit) == PriceMatchService.Normalize(rm.Unit))
            s = Math.Min(1.0, s + 0.1);
        return s;
    }

    /// <summary>
    /// Alternate names with these prefixes are excluded from scoring and from the search blob.
    /// </summary>
    private static bool IsCanonicalCode(string a) =>
        a.StartsWith("VL.",  StringComparison.OrdinalIgnoreCase) ||
        a.StartsWith("NC.",  StringComparison.OrdinalIgnoreCase) ||
        a.StartsWith("MTC.", StringComparison.OrdinalIgnoreCase) ||
        a.StartsWith("AUTO-",StringComparison.OrdinalIgnoreCase);
}
