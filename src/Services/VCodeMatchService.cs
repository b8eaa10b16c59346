/*
 * Ranks catalog V-code rows against a free-text material name by token overlap. The constructor
 * builds an in-memory row list from the bundled seed data plus active live resources whose codes
 * are not yet present, and groups rows by group code. Match normalizes the query the same way,
 * scores each row in a pool (one group or all rows) and returns the best few; Best keeps only the
 * first. Lookup answers exact code queries from a lazily built index, and OrphanCandidate builds a
 * zero-score entry for codes outside the catalog.
 */
using System.Text;
using System.Text.RegularExpressions;
using GalvoFen.Models;
using GalvoFen.Services.Seeds;

namespace GalvoFen.Services;

public sealed class VCodeCandidate
{
    public string Code { get; init; } = "";
    public string Name { get; init; } = "";
    public string Unit { get; init; } = "";
    public string GroupCode { get; init; } = "";
    public string GroupName { get; init; } = "";
    public double Score { get; init; }
    public bool FromMappedGroup { get; init; }

    /// <summary>
    /// The unit part is left out when Unit is empty; Score is shown as a whole percentage in the
    /// current culture's format.
    /// </summary>
    public string Display => Code + " · " + Name +
        (Unit.Length > 0 ? " (" + Unit + ")" : "") +
        $"   ·  {Score:P0}";
}

public sealed class VCodeMatchService
{
    private readonly List<VRow> _vrows = new();
    private readonly Dictionary<string, List<VRow>> _byGroup = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _seenCodes = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Passing null keeps only the seed rows, because the constructor returns right after loading
    /// them.
    /// </summary>
    public VCodeMatchService() : this(null!) { }

    public VCodeMatchService(IEnumerable<ResourceMaster> liveCandidates)
    {
        foreach (var r in VCodeMapData.AllRows())
        {
            var flat = Normalize(r.Name);
            var tokens = flat.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
            var row = new VRow(r.Code, r.Name, r.Unit, r.Group, r.GroupName, tokens, flat);
            _vrows.Add(row);
            // Seed codes are recorded so that live resources with the same code are skipped below.
            _seenCodes.Add(r.Code);
            if (!_byGroup.TryGetValue(r.Group, out var lst))
                _byGroup[r.Group] = lst = new List<VRow>();
            lst.Add(row);
        }

        if (liveCandidates == null) return;
        foreach (var c in liveCandidates)
        {
            if (c == null) continue;
            if (!c.IsActive) continue;
            if (string.IsNullOrWhiteSpace(c.Id) || string.IsNullOrWhiteSpace(c.Name)) continue;
            if (!_seenCodes.Add(c.Id)) continue;
            // The group comes from the seed data for this code, falling back to Category only when
            // it has the shape LooksLikeGroupCode accepts.
            var grp = VCodeMapData.GroupOf(c.Id);
            if (string.IsNullOrEmpty(grp) && LooksLikeGroupCode(c.Category))
                grp = c.Category;
            var grpName = "";
            // The group name is borrowed from the first row already in that group, else taken from
            // SubCategory.
            if (!string.IsNullOrEmpty(grp) && _byGroup.TryGetValue(grp, out var siblings) && siblings.Count > 0)
                grpName = siblings[0].GroupName;
            if (string.IsNullOrEmpty(grpName))
                grpName = c.SubCategory ?? "";
            var flat = Normalize(c.Name);
            var tokens = flat.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
            // A name that normalizes to nothing could never share a token, so it is skipped.
            if (tokens.Count == 0) continue;
            var row = new VRow(c.Id, c.Name, c.Unit ?? "", grp, grpName, tokens, flat);
            _vrows.Add(row);
            // Rows without a group are reachable only through the full pool.
            if (!string.IsNullOrEmpty(grp))
            {
                if (!_byGroup.TryGetValue(grp, out var lst))
                    _byGroup[grp] = lst = new List<VRow>();
                lst.Add(row);
            }
        }
    }

    private static bool LooksLikeGroupCode(string? category)
    {
        // Accepts 3 or 4 characters: V, M or N in any case followed only by digits, e.g. "V01" or
        // "m123"; "V1" and "VA1" fail.
        if (string.IsNullOrEmpty(category) || category.Length < 3 || category.Length > 4) return false;
        char prefix = char.ToUpperInvariant(category[0]);
        if (prefix != 'V' && prefix != 'M' && prefix != 'N') return false;
        for (int i = 1; i < category.Length; i++)
            if (!char.IsDigit(category[i])) return false;
        return true;
    }

    public List<VCodeCandidate> Match(string name, string unit, string? mappedGroupCode, int top = 8, ResourceType? typeFilter = null)
    {
        var flat = Normalize(name);
        var tokens = flat.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
        if (tokens.Count == 0) return new();
        var unitNorm = (unit ?? "").Trim().ToLowerInvariant();

        IEnumerable<VRow> pool;
        // An unknown mapped group code falls back to all rows, yet fromMapped is still true for
        // those results.
        pool = !string.IsNullOrEmpty(mappedGroupCode) && _byGroup.TryGetValue(mappedGroupCode, out var grp) ? grp : _vrows;
        bool fromMapped = !string.IsNullOrEmpty(mappedGroupCode);

        var out_ = new List<VCodeCandidate>();
        foreach (var v in pool)
        {
            if (typeFilter != null)
            {
                var type = ResourceMaster.ParseTypeFromId(v.Code);
                if (type != typeFilter.Value) continue;
            }

            // Jaccard overlap: query {xi, mang, pcb40} against row {xi, mang} gives 2 shared of 3
            // in the union, 0.667.
            int inter = tokens.Count(t => v.Tokens.Contains(t));
            if (inter == 0) continue;
            int union = tokens.Count + v.Tokens.Count - inter;
            double jac = union == 0 ? 0 : (double)inter / union;
            // Containment either way adds 0.25 and a matching unit adds 0.1, capped at 1; the
            // example above with "xi mang" inside "xi mang pcb40" and equal units reaches 1.0.
            double substring = flat.Contains(v.Flat) || v.Flat.Contains(flat) ? 0.25 : 0.0;
            double unitBonus = unitNorm.Length > 0 && v.Unit.Trim().ToLowerInvariant() == unitNorm ? 0.1 : 0.0;
            double score = Math.Min(1.0, jac + substring + unitBonus);
            out_.Add(new VCodeCandidate
            {
                Code = v.Code,
                Name = v.Name,
                Unit = v.Unit,
                GroupCode = v.Group,
                GroupName = v.GroupName,
                Score = score,
                FromMappedGroup = fromMapped,
            });
        }

        var ordered = out_.OrderByDescending(c => c.Score).ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase).ToList();

        // Without a mapped group, rows in the top scorer's group move to the front, then sort by
        // score and name; a top V11 at 0.9 puts a V11 at 0.4 ahead of a V12 at 0.8.
        if (string.IsNullOrEmpty(mappedGroupCode) && ordered.Count > 0)
        {
            var topGroup = ordered[0].GroupCode;
            ordered = ordered
                .OrderByDescending(c => c.GroupCode == topGroup)
                .ThenByDescending(c => c.Score)
                .ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        return ordered.Take(top).ToList();
    }

    public VCodeCandidate? Best(string name, string unit, string? mappedGroupCode)
        => Match(name, unit, mappedGroupCode, 1).FirstOrDefault();

    public static string Normalize(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "";
        s = RemoveDiacritics(s.Trim().ToLowerInvariant());
        // Runs after lowercasing and before the non-alphanumeric pass, which would turn × into a
        // space; "220 X 105" and "220×105" both become "220x105".
        s = Regex.Replace(s, @"(\d)\s*[x×]\s*(\d)", "$1x$2");
        s = Regex.Replace(s, @"[^a-z0-9]+", " ");
        s = Regex.Replace(s, @"\s+", " ").Trim();
        return s;
    }

    private static string RemoveDiacritics(string text)
    {
        // đ is a separate letter, not d plus a combining mark, so FormD would not strip it and it
        // is replaced first.
        text = text.Replace('đ', 'd').Replace('Đ', 'd');
        var normalized = text.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(normalized.Length);
        foreach (var ch in normalized)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch)
                != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(ch);
        }
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// Built on the first Lookup and never rebuilt, as rows do not change after construction.
    /// </summary>
    private Dictionary<string, VCodeCandidate>? _byCode;

    private void EnsureCodeIndex()
    {
        if (_byCode != null) return;
        var idx = new Dictionary<string, VCodeCandidate>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in _vrows)
        {
            // The first row for each code, ignoring case, wins; empty codes are left out.
            if (string.IsNullOrEmpty(r.Code) || idx.ContainsKey(r.Code)) continue;
            idx[r.Code] = new VCodeCandidate
            {
                Code = r.Code,
                Name = r.Name,
                Unit = r.Unit,
                GroupCode = r.Group,
                GroupName = r.GroupName,
                Score = 1.0,
                FromMappedGroup = true,
            };
        }
        _byCode = idx;
    }

    public VCodeCandidate? Lookup(string code)
    {
        if (string.IsNullOrWhiteSpace(code)) return null;
        EnsureCodeIndex();
        // The code is trimmed before the lookup; every hit reports Score 1.0.
        return _byCode!.TryGetValue(code.Trim(), out var c) ? c : null;
    }

    /// <summary>
    /// Used for codes with no catalog row: score 0, empty unit and group, and a fixed label as its
    /// name.
    /// </summary>
    public static VCodeCandidate OrphanCandidate(string code) => new()
    {
        Code = code,
        Name = "(mã ngoài danh mục)",
        Unit = "",
        GroupCode = "",
        GroupName = "",
        Score = 0,
        FromMappedGroup = false,
    };

    /// <summary>
    /// Tokens drives the Jaccard overlap in Match and Flat the substring test.
    /// </summary>
    private readonly struct VRow
    {
        public readonly string Code;
        public readonly string Name;
        public readonly string Unit;
        public readonly string Group;
        public readonly string GroupName;
        public readonly HashSet<string> Tokens;
        public readonly string Flat;
        public VRow(string code, string name, string unit, string grp, string grpName, HashSet<string> tokens, string flat)
        {
            Code = code; Name = name; Unit = unit; Group = grp; GroupName = grpName; Tokens = tokens; Flat = flat;
        }
    }
}
