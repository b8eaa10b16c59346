namespace GalvoFen.Services.Seeds;

/// <summary>Rows of the embedded V/M/N code table (_data) and the lookups built from them.</summary>
internal static partial class VCodeMapData
{
    /// <summary>One record of the table: code, aliases, name, unit, group code, group name.</summary>
    public sealed record Row(string Code, IReadOnlyList<string> Aliases, string Name, string Unit, string Group, string GroupName);

    private static readonly List<Row> _rows = new();

    static VCodeMapData()
    {
        var cmp = StringComparer.OrdinalIgnoreCase;
        _byCode = new Dictionary<string, Row>(cmp);
        _byAlias = new Dictionary<string, Row>(cmp);
        _byNameUnit = new Dictionary<string, Row>(cmp);
        _byNameUnitAll = new Dictionary<string, List<Row>>(cmp);
        _ambiguousNameUnit = new HashSet<string>(cmp);
        foreach (var line in _data.Split('\n'))
        {
            var f = line.Trim().Split('|');
            if (f.Length < 6 || f[0].Length == 0) continue;
            var aliases = f[1].Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var row = new Row(f[0].Trim(), aliases, f[2].Trim(), f[3].Trim(), f[4].Trim(), f[5].Trim());
            if (!_byCode.TryAdd(row.Code, row)) continue;
            _rows.Add(row);
            foreach (var a in aliases) _byAlias.TryAdd(a, row);
            var key = NameUnitKey(row.Name, row.Unit);
            if (!_byNameUnitAll.TryGetValue(key, out var all)) _byNameUnitAll[key] = all = new List<Row>();
            all.Add(row);
            if (!_byNameUnit.TryAdd(key, row)) _ambiguousNameUnit.Add(key);
        }
    }

    private static string NameUnitKey(string name, string unit) => (name ?? "").Trim() + "|" + (unit ?? "").Trim();

    public static IReadOnlyList<Row> AllRows() => _rows;

    public static Row? GetByCode(string code) =>
        !string.IsNullOrWhiteSpace(code) && _byCode.TryGetValue(code.Trim(), out var r) ? r : null;

    public static bool IsCanonicalCode(string code) => GetByCode(code) != null;

    /// <summary>Group code of a known code ("V02" for "V02023"), or null.</summary>
    public static string? GroupOf(string code) => GetByCode(code)?.Group;

    /// <summary>
    /// The row for a resource known by name, unit and an old code: the code itself, then the
    /// code or name as an alias, then the name plus unit where that pair names a single row.
    /// </summary>
    public static Row? Lookup(string name, string unit, string? legacyCode = null)
    {
        if (GetByCode(legacyCode ?? "") is { } byCode) return byCode;
        if (!string.IsNullOrWhiteSpace(legacyCode) && _byAlias.TryGetValue(legacyCode.Trim(), out var a)) return a;
        if (!string.IsNullOrWhiteSpace(name) && _byAlias.TryGetValue(name.Trim(), out var b)) return b;
        var key = NameUnitKey(name, unit);
        return !_ambiguousNameUnit.Contains(key) && _byNameUnit.TryGetValue(key, out var r) ? r : null;
    }
}
