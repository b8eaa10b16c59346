/*
 * Holds a building model made of levels (elevations with optional plan bounds) and straight grid
 * axes, plus per-view overrides keyed by view, grid id and level id, and stores it as camel-case
 * JSON in a single database row. Parse deserializes and then runs Normalize, which drops invalid
 * entries, fills missing ids and names, rounds coordinates to four decimals, sorts levels by
 * elevation and finally prunes overrides whose grid or level no longer exists. The static naming
 * helpers propose names for new grids and levels from numeric or letter series. BuildingStore
 * creates the table on first use for a context, reads and upserts the fixed row keyed by MainId,
 * and marks the current project dirty after saving.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using GalvoFen.Services;
using Microsoft.EntityFrameworkCore;

namespace GalvoFen.Building;

/// <summary>
/// Mô hình "Tổ hợp công trình" — lưới trục 2D + tầng.
/// </summary>
public sealed class BuildingDoc
{
    public const string FormatName = "innobuilding/1";
    /// <summary>
    /// Writes camelCase and omits nulls; reads property names case-insensitively and also accepts
    /// numbers written as JSON strings.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        NumberHandling = JsonNumberHandling.AllowReadingFromString
    };
    /// <summary>
    /// Rounds to four decimals, e.g. 3.14159 becomes 31415.9, then 31416, then 3.1416; Math.Round
    /// uses midpoint-to-even here.
    /// </summary>
    public static double R4(double v) => Math.Round(v * 1e4) / 1e4;
    /// <summary>
    /// Null, NaN and infinities all become null, so a bad optional coordinate is dropped rather
    /// than failing.
    /// </summary>
    private static double? R4N(double? v) => v.HasValue && double.IsFinite(v.Value) ? R4(v.Value) : null;

    public string Format { get; set; } = FormatName;
    public bool Show3D { get; set; } = true;
    public List<BuildingLevel> Levels { get; set; } = new();
    public List<BuildingGrid> Grids { get; set; } = new();
    public Dictionary<string, BuildingViewExt>? Ext { get; set; }

    public string ToJson() => JsonSerializer.Serialize(this, JsonOpts);
    /// <summary>
    /// Round-trips through JSON, so the copy shares no objects with this one and comes back
    /// normalized.
    /// </summary>
    public BuildingDoc Clone() => Parse(ToJson());

    public static BuildingDoc Parse(string json) => Parse(json, out _);
    /// <summary>
    /// Blank input gives an empty doc with failed false; malformed JSON gives an empty doc with
    /// failed true; a literal JSON null also yields an empty doc.
    /// </summary>
    public static BuildingDoc Parse(string json, out bool failed)
    {
        failed = false;
        if (string.IsNullOrWhiteSpace(json)) return new BuildingDoc();
        try
        {
            var doc = JsonSerializer.Deserialize<BuildingDoc>(json, JsonOpts) ?? new BuildingDoc();
            doc.Normalize();
            return doc;
        }
        catch { failed = true; return new BuildingDoc(); }
    }

    public void Normalize()
    {
        Format = FormatName;
        // Levels with a non-finite elevation are removed before the loop, so n counts kept levels
        // in input order, not elevation order.
        Levels = (Levels ?? new()).Where(l => l != null && double.IsFinite(l.Elev)).ToList();
        int n = 1;
        foreach (var L in Levels)
        {
            if (string.IsNullOrWhiteSpace(L.Id)) L.Id = NewLevelId();
            L.Name = (L.Name ?? "").Trim();
            if (L.Name.Length == 0) L.Name = "Tầng " + n;
            L.Elev = R4(L.Elev);
            // IfcElev is kept only while Ifc is set.
            if (string.IsNullOrWhiteSpace(L.Ifc)) { L.Ifc = null; L.IfcElev = null; }
            else if (L.IfcElev is { } ie) L.IfcElev = double.IsFinite(ie) ? R4(ie) : null;
            L.X0 = R4N(L.X0); L.X1 = R4N(L.X1); L.Y0 = R4N(L.Y0); L.Y1 = R4N(L.Y1);
            if (L.Ul != null)
            {
                // Keeps only the four known bound keys, without duplicates and in ordinal order;
                // an empty result becomes null so it is left out of the JSON.
                var ul = L.Ul.Where(x => x == "x0" || x == "x1" || x == "y0" || x == "y1").Distinct().OrderBy(x => x, StringComparer.Ordinal).ToList();
                L.Ul = ul.Count > 0 ? ul : null;
            }
            n++;
        }
        // Sorting happens after default names are assigned; OrderBy is stable, so levels at equal
        // elevation keep their input order.
        Levels = Levels.OrderBy(l => l.Elev).ToList();
        // Drops grids with a non-finite endpoint or a Length under 0.01.
        Grids = (Grids ?? new()).Where(g => g != null && double.IsFinite(g.X1) && double.IsFinite(g.Y1) && double.IsFinite(g.X2) && double.IsFinite(g.Y2) && g.Length >= 0.01).ToList();
        foreach (var g in Grids)
        {
            if (string.IsNullOrWhiteSpace(g.Id)) g.Id = NewGridId();
            g.Name = (g.Name ?? "").Trim();
            if (g.Name.Length == 0) g.Name = "?";
            g.X1 = R4(g.X1); g.Y1 = R4(g.Y1); g.X2 = R4(g.X2); g.Y2 = R4(g.Y2);
            g.Z0 = R4N(g.Z0); g.Z1 = R4N(g.Z1);
            // A vertical range shorter than 0.1 is treated as unset, and both ends are cleared
            // together.
            if (g.Z0 is { } z0 && g.Z1 is { } z1 && z1 - z0 < 0.1) { g.Z0 = null; g.Z1 = null; }
            if (string.IsNullOrWhiteSpace(g.Ifc)) g.Ifc = null;
            if (g.Ul != null)
            {
                var ul = g.Ul.Where(e => e == "a" || e == "b" || e == "z0" || e == "z1").Distinct().OrderBy(e => e, StringComparer.Ordinal).ToList();
                g.Ul = ul.Count > 0 ? ul : null;
            }
        }
        // Must run last because it checks override keys against the grid and level ids that
        // survived filtering.
        NormalizeExt();
    }

    private void NormalizeExt()
    {
        if (Ext == null) return;
        var gids = new HashSet<string>(Grids.Select(g => g.Id));
        var lids = new HashSet<string>(Levels.Select(l => l.Id));
        var ext = new Dictionary<string, BuildingViewExt>();
        foreach (var k in Ext.OrderBy(k => k.Key, StringComparer.Ordinal))
        {
            // Views with an empty key or null value are discarded.
            if (string.IsNullOrEmpty(k.Key) || k.Value == null) continue;
            Dictionary<string, BuildingGridExt>? G = null;
            foreach (var e in (k.Value.G ?? new()).OrderBy(e => e.Key, StringComparer.Ordinal))
            {
                if (!gids.Contains(e.Key) || e.Value == null) continue;
                var ge = new BuildingGridExt { Da = R4N(e.Value.Da), Db = R4N(e.Value.Db), Z0 = R4N(e.Value.Z0), Z1 = R4N(e.Value.Z1), Na = R4N(e.Value.Na), Nb = R4N(e.Value.Nb), B0 = R4N(e.Value.B0), N1 = R4N(e.Value.N1) };
                // An override whose every field is null or non-finite carries nothing and is
                // skipped.
                if (ge.Da == null && ge.Db == null && ge.Z0 == null && ge.Z1 == null && ge.Na == null && ge.Nb == null && ge.B0 == null && ge.N1 == null) continue;
                (G ??= new())[e.Key] = ge;
            }
            Dictionary<string, BuildingLevelExt>? L = null;
            foreach (var e in (k.Value.L ?? new()).OrderBy(e => e.Key, StringComparer.Ordinal))
            {
                if (!lids.Contains(e.Key) || e.Value == null) continue;
                var le = new BuildingLevelExt { U0 = R4N(e.Value.U0), U1 = R4N(e.Value.U1), H0 = R4N(e.Value.H0), N1 = R4N(e.Value.N1) };
                if (le.U0 == null && le.U1 == null && le.H0 == null && le.N1 == null) continue;
                (L ??= new())[e.Key] = le;
            }
            // A view is kept only if at least one grid or level override survived.
            if (G != null || L != null) ext[k.Key] = new BuildingViewExt { G = G, L = L };
        }
        Ext = ext.Count > 0 ? ext : null;
    }

    /// <summary>
    /// Ids are a prefix plus the first 10 hex characters of a new GUID; they are not checked
    /// against existing ids.
    /// </summary>
    public static string NewLevelId() => "lv" + Guid.NewGuid().ToString("N")[..10];
    public static string NewGridId() => "g" + Guid.NewGuid().ToString("N")[..10];
    /// <summary>
    /// Gives the i-th name (zero-based) of a series. Examples: "3" with i=2 gives "5"; "a" becomes
    /// "A" and with i=2 gives "C"; "Z" with i=1 gives "AA". Anything else appends i+1 to the
    /// untrimmed start, so "B1" with i=0 gives "B11", and null or empty gives "T1".
    /// </summary>
    public static string SeriesName(string start, int i)
    {
        var s = (start ?? "").Trim().ToUpperInvariant();
        if (IsNum(s) && int.TryParse(s, out var k)) return (k + i).ToString(CultureInfo.InvariantCulture);
        if (IsLet(s)) return NToLet(LetToN(s) + i);
        return (string.IsNullOrEmpty(start) ? "T" : start) + (i + 1).ToString(CultureInfo.InvariantCulture);
    }

    public static string NextGridName(IEnumerable<string> names, bool letters)
    {
        var set = new HashSet<string>(names.Select(s => (s ?? "").Trim().ToUpperInvariant()));
        // Letter mode returns the successor of the highest all-letter name, e.g. {"A","C","1"}
        // gives "D"; with no letter names it gives "A". Numeric mode likewise gives max+1, or "1".
        if (letters) { int m = 0; foreach (var s in set) if (IsLet(s)) m = Math.Max(m, LetToN(s)); return NToLet(m + 1); }
        int mx = 0; foreach (var s in set) if (IsNum(s) && int.TryParse(s, out var k)) mx = Math.Max(mx, k);
        return (mx + 1).ToString(CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Proposes a name for a level at elev. If elev is negative and below every existing level, it
    /// returns the first unused numbered basement name. Otherwise it bases the name on the highest
    /// level at or under elev (1e-6 tolerance), or the lowest level; if that name ends in digits,
    /// it returns the same prefix with one more than the largest number any level uses under that
    /// prefix. For example, L1 at 0, L2 at 3.5 and a new level at 7 give L3.
    /// </summary>
    public static string NextLevelName(IReadOnlyList<BuildingLevel> levels, double elev)
    {
        var sorted = levels.OrderBy(l => l.Elev).ToList();
        var used = new HashSet<string>(sorted.Select(l => (l.Name ?? "").Trim().ToLowerInvariant()));
        var below = sorted.Where(l => l.Elev <= elev + 1e-6).ToList();
        if (below.Count == 0 && sorted.Count > 0 && elev < 0) for (int k = 1; k < 99; k++) { var t = "Tầng hầm " + k; if (!used.Contains(t.ToLowerInvariant())) return t; }
        var basis = below.Count > 0 ? below[^1].Name : sorted.Count > 0 ? sorted[0].Name : "";
        basis ??= "";
        var m = System.Text.RegularExpressions.Regex.Match(basis, @"^(.*?)(\d+)\s*$");
        if (m.Success)
        {
            var prefix = m.Groups[1].Value;
            // NumberStyles.None allows digits only; if the \d match cannot be parsed, for example
            // when it overflows int, counting starts from 0.
            if (!int.TryParse(m.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var k)) k = 0;
            foreach (var l in sorted)
            {
                var mm = System.Text.RegularExpressions.Regex.Match(l.Name ?? "", @"^(.*?)(\d+)\s*$");
                if (mm.Success && mm.Groups[1].Value == prefix && int.TryParse(mm.Groups[2].Value, out var v)) k = Math.Max(k, v);
            }
            // used holds lowercased names, so the uniqueness check ignores case.
            for (int i = k + 1; i < k + 999; i++) { var t = prefix + i.ToString(CultureInfo.InvariantCulture); if (!used.Contains(t.ToLowerInvariant())) return t; }
        }
        // Fallback when the basis has no trailing number: a default name numbered from the level
        // count + 1.
        for (int i = sorted.Count + 1; i < sorted.Count + 999; i++) { var t = "Tầng " + i.ToString(CultureInfo.InvariantCulture); if (!used.Contains(t.ToLowerInvariant())) return t; }
        return "Tầng mới";
    }
    private static bool IsNum(string s) => s.Length > 0 && s.All(char.IsDigit);
    private static bool IsLet(string s) => s.Length > 0 && s.All(c => c >= 'A' && c <= 'Z');
    /// <summary>
    /// Bijective base-26: "A"=1, "Z"=26, "AA"=27.
    /// </summary>
    private static int LetToN(string s) { int n = 0; foreach (var c in s) n = n * 26 + (c - 'A' + 1); return n; }
    /// <summary>
    /// Inverse of LetToN: 27 gives r=0 ('A'), then n=1 gives 'A', so "AA"; zero or negative gives
    /// "".
    /// </summary>
    private static string NToLet(int n) { var s = ""; while (n > 0) { int r = (n - 1) % 26; char c = (char)('A' + r); s = c + s; n = (n - 1) / 26; } return s; }
}

/// <summary>Lưu/đọc mô hình vào DB (b3d_Building).</summary>
public static class BuildingStore
{
    public const string Table = "b3d_Building"; public const string MainId = "main";
    /// <summary>
    /// Remembers only the last context the table was ensured for; any other context runs CREATE
    /// TABLE IF NOT EXISTS again.
    /// </summary>
    private static WeakReference<EstimateDbContext>? _ensured;

    public static void EnsureTable(EstimateDbContext db)
    {
        if (_ensured != null && _ensured.TryGetTarget(out var p) && ReferenceEquals(p, db)) return;
        db.Database.ExecuteSqlRaw(@"
                CREATE TABLE IF NOT EXISTS b3d_Building (
                    Id         TEXT NOT NULL PRIMARY KEY,
                    Json       TEXT NOT NULL DEFAULT '',
                    UpdatedAt  TEXT NOT NULL DEFAULT ''
                );");
        _ensured = new WeakReference<EstimateDbContext>(db);
    }

    public static string LoadJson(EstimateDbContext db)
    {
        EnsureTable(db);
        // The scalar column is aliased Value as EF Core expects for SqlQueryRaw<string>; with no
        // row the result is null, which Parse treats as an empty doc.
        return db.Database.SqlQueryRaw<string>("SELECT Json AS Value FROM b3d_Building WHERE Id = {0}", MainId)
                 .AsEnumerable().FirstOrDefault();
    }
    public static BuildingDoc Load(EstimateDbContext db, out bool failed)
    {
        failed = false;
        // Exceptions from database access as well as from parsing end up as failed = true with an
        // empty doc.
        try { return BuildingDoc.Parse(LoadJson(db), out failed); }
        catch { failed = true; return new BuildingDoc(); }
    }

    public static void Save(EstimateDbContext db, BuildingDoc doc)
    {
        EnsureTable(db);
        var json = doc.ToJson();
        // Local time, not UTC.
        var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        // Upsert on the fixed Id, so there is at most one stored model.
        db.Database.ExecuteSqlRaw(@"INSERT INTO b3d_Building (Id, Json, UpdatedAt) VALUES ({0}, {1}, {2}) ON CONFLICT(Id) DO UPDATE SET Json = excluded.Json, UpdatedAt = excluded.UpdatedAt", MainId, json, now);
        // Runs after the row is written; any exception from marking the project dirty is ignored.
        try { ProjectContext.Current?.MarkDirty(); } catch { }
    }
}
