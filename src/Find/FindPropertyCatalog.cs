/*
 * Data holders for a search over model elements. FindHit describes one matched element. FindResult
 * gathers the hits with the scan count, elapsed time, an optional error and a no-model flag.
 * FindCategoryInfo groups FindPropertyInfo entries, and both show their Display text through
 * ToString.
 */
namespace GalvoFen.Find;

public sealed class FindHit
{
    public int Id { get; init; }
    public string ModelId { get; init; } = "";
    public string ModelName { get; init; } = "";
    public string Level { get; init; } = "";
    public string IfcClass { get; init; } = "";
}

public sealed class FindResult
{
    public List<FindHit> Hits { get; } = new();
    /// <summary>
    /// The id list is built on first read and then cached, so hits added after that first read are
    /// not included.
    /// </summary>
    public List<int> Ids => _ids ??= Hits.Select(h => h.Id).ToList();
    public int Scanned { get; set; }
    public long ElapsedMs { get; set; }
    public string? Error { get; set; }
    public bool NoModel { get; set; }

    private List<int>? _ids;
}

public sealed class FindPropertyInfo
{
    public string Name { get; init; } = "";
    public string Display { get; init; } = "";
    public string Hint { get; init; } = "";
    public bool IsMissing { get; init; }
    public override string ToString() => Display;
}

public sealed class FindCategoryInfo
{
    public string Name { get; init; } = "";
    public string Display { get; init; } = "";
    public string Hint { get; init; } = "";
    public List<FindPropertyInfo> Properties { get; init; } = new();
    public bool IsMissing { get; init; }

    /// <summary>
    /// Matching is ordinal and case-sensitive, and the first property with that name wins. A null
    /// name or no match returns null.
    /// </summary>
    public FindPropertyInfo? FindProperty(string name)
        => name is null ? null
                        : Properties.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.Ordinal));
    public override string ToString() => Display;
}
