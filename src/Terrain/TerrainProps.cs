/*
 * Builds the property-inspector rows for one selected terrain pit or retaining wall and applies
 * edits made in those rows back to the terrain document. Rows come from three sources: the
 * non-type parameters of the host's families, a note row, and read-only info groups parsed from a
 * JSON object. Reads and writes of instance values go through GetInst and SetInst, keyed by the
 * names in InstKeys. InstState snapshots that state so an edit can be detected and handed to undo.
 * Commit edits a clone of the document, commits it through the terrain service, re-reads the
 * committed host, and reverts the row when nothing changed or the commit failed.
 */
using System.Globalization;
using System.Text.Json;
using System.Windows;
using GalvoFen.Services;
using GalvoFen.Types;
using GalvoFen.ViewProps;

namespace GalvoFen.Terrain;

/// <summary>
/// Inspector rows for terrain pits and retaining walls: the host's own
/// instance parameters of its active families, the note row, and the
/// read-only family info groups around them.
/// </summary>
public static class TerrainProps
{
    /// <summary>
    /// Group name for a pit's own rows; BuildRows uses it as the host group when the host is not a
    /// TerrainWall.
    /// </summary>
    public const string GWall = "Cả tường của hố";
    /// <summary>
    /// Group name for a wall's own rows; a JSON info group with the same name is moved next to the
    /// family rows.
    /// </summary>
    public const string GLine = "Cả tuyến";
    /// <summary>
    /// Key of the free-text note; it is handled separately from InstKeys in every accessor.
    /// </summary>
    public const string NoteKey = "note";
    /// <summary>
    /// Info group after whose rows the note row is inserted; it is also the anchor group for walls.
    /// </summary>
    public const string GNote = "Identity";
    /// <summary>Undo note tag for terrain instance edits.</summary>
    public const string UndoTag = "terrain:inst";

    /// <summary>
    /// Used only to lowercase parameter names in undo labels.
    /// </summary>
    static readonly CultureInfo Vn = CultureInfo.GetCultureInfo("vi-VN");

    /// <summary>
    /// Order here sets the order of keys in an InstState snapshot; a key missing from this list is
    /// never snapshotted or compared.
    /// </summary>
    public static readonly string[] InstKeys =
    {
        "sheetLen", "sheetUp", "embed", "sheetMode", "sheetBack", "sheetLod",
        "pwLayout", "pwGap", "pwRow", "pwLen", "dwDepth", "dwBites", "dwLen",
        "dwArm", "dwMax", "dwOrder", "dwLead", "dwStart", "dwRev", "dwSeq", "dwRigs",
    };

    /// <summary>Scope check: pits have no wall depth, walls have no
    /// embedment.</summary>
    public static bool HasInst(ITerrainTypeHost h, string key) =>
        h is TerrainPit ? key != "dwDepth" : key != "embed";

    // ---- per-wall/pit instance state access (key -> object) ----
    static object? I(int? v) => v is { } a ? (double)a : null;
    /// <summary>
    /// Rounds half away from zero, so 2.5 gives 3 and -2.5 gives -3; non-doubles and NaN or
    /// infinity give null.
    /// </summary>
    static int? Int(object? v) =>
        v is double d && double.IsFinite(d) ? (int)Math.Round(d, MidpointRounding.AwayFromZero) : null;
    /// <summary>
    /// Only a finite boxed double passes; an int, a string or NaN clears the value to null (auto).
    /// </summary>
    static double? Dbl(object? v) => v is double d && double.IsFinite(d) ? d : null;

    /// <summary>One instance value as its numeric/string form, or null when
    /// unset ("auto").</summary>
    public static object? GetInst(ITerrainTypeHost h, string key)
    {
        // The note is stored on both host kinds but is outside InstKeys, so it is resolved before
        // the per-kind switch.
        if (key == NoteKey) return h switch
        {
            TerrainPit p => p.Note,
            TerrainWall w => w.Note,
            _ => null,
        };
        // Integer-valued fields pass through I, so every numeric value comes back as a boxed
        // double (3 becomes 3.0), which keeps SameState comparisons consistent with Dbl-based
        // writes.
        return h switch
        {
            TerrainPit p => key switch
            {
                "sheetLen" => p.SheetLen,
                "sheetUp" => p.SheetUp,
                "embed" => p.Embed,
                "sheetMode" => p.SheetMode,
                "sheetBack" => p.SheetBack,
                "sheetLod" => p.SheetLod,
                "pwLayout" => p.PwLayout,
                "pwGap" => p.PwGap,
                "pwRow" => p.PwRow,
                "pwLen" => p.PwLen,
                "dwBites" => I(p.DwBites),
                "dwLen" => p.DwLen,
                "dwArm" => p.DwArm,
                "dwMax" => p.DwMax,
                "dwOrder" => p.DwOrder,
                "dwLead" => I(p.DwLead),
                "dwStart" => I(p.DwStart),
                "dwRev" => p.DwRev,
                "dwSeq" => p.DwSeq,
                "dwRigs" => I(p.DwRigs),
                _ => null,
            },
            TerrainWall w => key switch
            {
                // Sheet mode and pile layout are derived from the wall Kind;
                // SetInst below is the only writer.
                "sheetLen" => w.SheetLen,
                "sheetUp" => w.SheetUp,
                "sheetMode" when w.Kind == "larsenC" => "contact",
                "sheetMode" => null,
                "sheetBack" => w.SheetBack,
                "sheetLod" => w.SheetLod,
                "pwLayout" => w.Kind == "pwSpaced" ? "spaced"
                    : w.Kind == "pwDouble" ? "double" : null,
                "pwGap" => w.PwGap,
                "pwRow" => w.PwRow,
                "pwLen" => w.PwLen,
                "dwDepth" => w.DwDepth,
                "dwBites" => I(w.DwBites),
                "dwLen" => w.DwLen,
                "dwArm" => w.DwArm,
                "dwMax" => w.DwMax,
                "dwOrder" => w.DwOrder,
                "dwLead" => I(w.DwLead),
                "dwStart" => I(w.DwStart),
                "dwRev" => w.DwRev,
                "dwSeq" => w.DwSeq,
                "dwRigs" => I(w.DwRigs),
                _ => null,
            },
            _ => null,
        };
    }

    /// <summary>Sets one instance value in canonical form (number, string
    /// or bool); null/empty/NaN clears to auto.</summary>
    public static void SetInst(ITerrainTypeHost h, string key, object? v)
    {
        // Typed views of the incoming value: a non-string gives s = null and a non-bool gives b =
        // null, so a value of the wrong type clears string and bool fields.
        string? s = v as string;
        bool? b = v is bool bv ? bv : null;
        if (key == NoteKey)
        {
            // Whitespace-only text clears the note; other text is trimmed, so "  abc " is stored
            // as "abc".
            string? n = string.IsNullOrWhiteSpace(s) ? null : s.Trim();
            if (h is TerrainPit pit) pit.Note = n;
            else if (h is TerrainWall wall) wall.Note = n;
            return;
        }
        switch (h)
        {
            // Keys that the host kind does not support, such as dwDepth on a pit, match no case
            // and are ignored.
            case TerrainPit p:
                switch (key)
                {
                    // Dbl keeps only finite doubles, so numeric values must already be in
                    // canonical double form.
                    case "sheetLen": p.SheetLen = Dbl(v); break;
                    case "sheetUp": p.SheetUp = Dbl(v); break;
                    case "embed": p.Embed = Dbl(v); break;
                    // An empty string means auto and is stored as null.
                    case "sheetMode": p.SheetMode = string.IsNullOrEmpty(s) ? null : s; break;
                    case "sheetBack": p.SheetBack = string.IsNullOrEmpty(s) ? null : s; break;
                    case "sheetLod": p.SheetLod = string.IsNullOrEmpty(s) ? null : s; break;
                    case "pwLayout": p.PwLayout = string.IsNullOrEmpty(s) ? null : s; break;
                    case "pwGap": p.PwGap = Dbl(v); break;
                    case "pwRow": p.PwRow = Dbl(v); break;
                    case "pwLen": p.PwLen = Dbl(v); break;
                    // Int rounds the double, so 4.6 is stored as 5.
                    case "dwBites": p.DwBites = Int(v); break;
                    case "dwLen": p.DwLen = Dbl(v); break;
                    case "dwArm": p.DwArm = Dbl(v); break;
                    case "dwMax": p.DwMax = Dbl(v); break;
                    case "dwOrder": p.DwOrder = string.IsNullOrEmpty(s) ? null : s; break;
                    case "dwLead": p.DwLead = Int(v); break;
                    case "dwStart": p.DwStart = Int(v); break;
                    // Anything other than a bool, including null, clears the flag to auto.
                    case "dwRev": p.DwRev = b; break;
                    case "dwSeq": p.DwSeq = string.IsNullOrEmpty(s) ? null : s; break;
                    case "dwRigs": p.DwRigs = Int(v); break;
                }
                break;
            // On a wall, sheetMode and pwLayout are not stored fields; they rewrite Kind.
            case TerrainWall w:
                switch (key)
                {
                    case "sheetLen": w.SheetLen = Dbl(v); break;
                    case "sheetUp": w.SheetUp = Dbl(v); break;
                    case "sheetMode":
                        // Only sheet walls switch between contact and the default sheet kind; any
                        // value other than "contact", including null, selects "larsen".
                        if (w.IsSheet) w.Kind = s == "contact" ? "larsenC" : "larsen";
                        break;
                    case "sheetBack": w.SheetBack = string.IsNullOrEmpty(s) ? null : s; break;
                    case "sheetLod": w.SheetLod = string.IsNullOrEmpty(s) ? null : s; break;
                    case "pwLayout":
                        // Only walls that are neither sheet nor dw get a pile kind; an unknown or
                        // null layout selects "pwContig".
                        if (!w.IsSheet && !w.IsDw)
                            w.Kind = s == "spaced" ? "pwSpaced"
                                : s == "double" ? "pwDouble" : "pwContig";
                        break;
                    case "pwGap": w.PwGap = Dbl(v); break;
                    case "pwRow": w.PwRow = Dbl(v); break;
                    case "pwLen": w.PwLen = Dbl(v); break;
                    case "dwDepth": w.DwDepth = Dbl(v); break;
                    case "dwBites": w.DwBites = Int(v); break;
                    case "dwLen": w.DwLen = Dbl(v); break;
                    case "dwArm": w.DwArm = Dbl(v); break;
                    case "dwMax": w.DwMax = Dbl(v); break;
                    case "dwOrder": w.DwOrder = string.IsNullOrEmpty(s) ? null : s; break;
                    case "dwLead": w.DwLead = Int(v); break;
                    case "dwStart": w.DwStart = Int(v); break;
                    case "dwRev": w.DwRev = b; break;
                    case "dwSeq": w.DwSeq = string.IsNullOrEmpty(s) ? null : s; break;
                    case "dwRigs": w.DwRigs = Int(v); break;
                }
                break;
        }
    }

    /// <summary>Snapshot of every applicable instance value and the note,
    /// plus the wall's Kind.</summary>
    public static Dictionary<string, object?> InstState(ITerrainTypeHost h)
    {
        // Keys that do not apply to the host are left out, so a pit snapshot has 21 entries (20
        // parameters plus note) and a wall snapshot has 22 (adding kind).
        var d = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var key in InstKeys)
            if (HasInst(h, key)) d[key] = GetInst(h, key);
        d[NoteKey] = GetInst(h, NoteKey);
        // Kind is stored explicitly because a wall's sheetMode and pwLayout only reflect it in
        // part.
        if (h is TerrainWall w) d["kind"] = w.Kind;
        return d;
    }

    /// <summary>
    /// Writes a snapshot from InstState back onto a host by replaying SetInst for each entry.
    /// </summary>
    public static void RestoreInst(
        ITerrainTypeHost h, IReadOnlyDictionary<string, object?> s)
    {
        // Kind is restored first; a wall's sheetMode/pwLayout derive from it
        // and are skipped below.
        if (h is TerrainWall pw && s.TryGetValue("kind", out var k) &&
            k is string kind && kind.Length > 0)
            pw.Kind = kind;
        // A wall's sheetMode and pwLayout are skipped because SetInst would re-derive Kind from
        // them and could overwrite the Kind restored above.
        foreach (var kv in s)
            if (kv.Key != "kind" &&
                !(h is TerrainWall && kv.Key is "sheetMode" or "pwLayout"))
                SetInst(h, kv.Key, kv.Value);
    }

    /// <summary>
    /// Equal only when both snapshots have the same keys and object.Equals holds for each value;
    /// boxed doubles compare by value, so 3.0 equals 3.0.
    /// </summary>
    public static bool SameState(
        IReadOnlyDictionary<string, object?> a, IReadOnlyDictionary<string, object?> b) =>
        a.Count == b.Count && a.All(kv =>
            b.TryGetValue(kv.Key, out var v) && Equals(v, kv.Value));

    /// <summary>
    /// Only instance (non-type) parameters that HasInst allows for this host kind become rows.
    /// </summary>
    public static IEnumerable<ParamDef> InstParams(ITerrainTypeHost h, FamilyDef f) =>
        f.Params.Where(p => !p.IsType && HasInst(h, p.Key));

    /// <summary>
    /// Canonical values for every instance parameter of the family, looked up by MakeRow and
    /// Relevant; unlike InstParams this does not filter by host kind.
    /// </summary>
    public static Dictionary<string, object?> InstValues(ITerrainTypeHost h, FamilyDef f)
    {
        // Keys that GetInst does not know map to Canon(null).
        var d = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var p in f.Params.Where(p => !p.IsType))
            d[p.Key] = p.Canon(GetInst(h, p.Key));
        return d;
    }

    /// <summary>Whether a conditional row applies given the current
    /// values.</summary>
    public static bool Relevant(string key, IReadOnlyDictionary<string, object?> v)
    {
        // A missing key or a non-string value reads as null.
        string? Str(string k) => v.TryGetValue(k, out var x) ? x as string : null;
        bool On(string k, string want) => Str(k) == want;
        // Example: with dwOrder null or "alt", the dwLead row is enabled; with "custom" it is
        // disabled and the dwSeq row is enabled.
        return key switch
        {
            "sheetBack" => On("sheetMode", "contact"),
            "pwRow" => On("pwLayout", "double"),
            "dwLead" => (Str("dwOrder") ?? "alt") == "alt",
            "dwSeq" => On("dwOrder", "custom"),
            _ => true,
        };
    }

    /// <summary>A wall's sheet back row gets a contact-specific label.</summary>
    private static string NameFor(ParamDef p, ITerrainTypeHost h) =>
        h is TerrainWall && p.Key == "sheetBack" ? "Lưng cây khi đóng tiếp xúc" : p.Name;

    // Per-host tooltips for rows whose shared description does not fit.
    private static string TipFor(ParamDef p, ITerrainTypeHost h)
    {
        // Wall overrides are checked first; pits and other hosts fall through to the shared
        // tooltip unless the row is pwLayout or sheetMode.
        if (h is TerrainWall && p.Key is "sheetLen" or "pwLen")
            return "Để trống: 6 m";
        if (h is TerrainWall && p.Key == "sheetMode")
            return "Âm dương hay tiếp xúc (phương án của tuyến)";
        if (h is TerrainWall && p.Key == "pwLayout")
            return "Bố trí cọc của tuyến";
        if (h is not TerrainWall && p.Key is "pwLayout" or "sheetMode")
            return "Của vách hố; cạnh có phương án riêng (gia cố theo cạnh) theo cạnh đó";
        return p.Tip;
    }
    // Placeholder for blank auto numeric fields.
    private static string HintFor(ParamDef p, ITerrainTypeHost h)
    {
        // Only auto numeric rows get a placeholder; other rows get an empty hint.
        if (p.Kind != ParamKind.Num || !p.Auto) return "";
        // The "6" hint matches the wall tooltip for these two rows.
        return h is TerrainWall && p.Key is "sheetLen" or "pwLen" ? "6"
            : "Tự động";
    }
    /// <summary>Per-host option lists: a wall's sheet back choices.</summary>
    private static IEnumerable<ParamOption> OptionsFor(ParamDef p, ITerrainTypeHost h)
    {
        // A wall's sheetBack row offers its own two choices, the empty value and "in"; every other
        // row uses the parameter's options.
        if (h is TerrainWall && p.Key == "sheetBack") return
        [
            new("", "Quay về phía đất"),
            new("in", "Quay về phía nét vẽ"),
        ];
        return p.Options;
    }

    /// <summary>
    /// Builds one editable row; its key is the parameter key prefixed with "inst.", which Commit
    /// strips again.
    /// </summary>
    static ViewPropRow MakeRow(string g, ParamDef p,
        IReadOnlyDictionary<string, object?> vals, ITerrainTypeHost h)
    {
        // Recorded instance value, else the parameter's default.
        object? v = vals.TryGetValue(p.Key, out var x) ? x : p.Def;
        // The "inst." prefix marks the row as an instance edit.
        string key = "inst." + p.Key;
        string nameForRow = NameFor(p, h);
        string tip = TipFor(p, h);
        switch (p.Kind)
        {
            case ParamKind.Bool:
                // Only a boxed true checks the box; null or a non-bool shows it unchecked.
                bool b = v is bool bb && bb;
                return ViewPropRow.Bool(g, key, nameForRow, b, tip);
            case ParamKind.Choice:
                // The selected value falls back to "" when the value is not a string; this is the
                // empty option that means auto.
                return ViewPropRow.Combo(g, key, nameForRow,
                    OptionsFor(p, h).Select(o =>
                        new ViewPropOpt { Value = o.Key, Label = o.Text }),
                    v as string ?? "", tip);
            default:
                return new ViewPropRow
                {
                    Group = g,
                    Key = key,
                    Name = nameForRow,
                    Kind = p.Kind == ParamKind.Text ? "str" : "num",
                    Unit = p.Unit,
                    Tip = tip,
                    Hint = HintFor(p, h),
                    Text = p.Text(v),
                };
        }
    }
    /// <summary>Family info groups, shape {g:{k:v}}; blank values are
    /// dropped.</summary>
    private static List<(string G, List<(string K, string V)> R)> ReadData(JsonElement data)
    {
        // Each group keeps its JSON order and its rows keep their property order.
        var groups = new List<(string, List<(string, string)>)>();
        // Any non-object input, including an undefined element, gives no groups.
        if (data.ValueKind != JsonValueKind.Object) return groups;
        foreach (var prop in data.EnumerateObject())
            if (prop.Value.ValueKind == JsonValueKind.Object)
            {
                var rows = new List<(string, string)>();
                foreach (var pr in prop.Value.EnumerateObject())
                {
                    // Non-string values such as numbers or booleans are shown through their JSON
                    // text.
                    string val = pr.Value.ValueKind != JsonValueKind.String
                        ? pr.Value.ToString() : pr.Value.GetString() ?? "";
                    // Blank values are dropped, but a group whose rows are all dropped is still
                    // added with an empty list.
                    if (!string.IsNullOrWhiteSpace(val)) rows.Add((pr.Name, val));
                }
                groups.Add((prop.Name, rows));
            }
        return groups;
    }

    /// <summary>Family info rows that duplicate a dedicated inst.* row or
    /// do not apply to the selection's kind.</summary>
    static bool Skip(string what, string g, string n)
    {
        // Applies to every selection kind before the kind-specific checks.
        if (g == GNote && n is "Family" or "Loại") return true; // dup of Kind row
        switch (what)
        {
            // Pit selections hide these rows of the pit info group.
            case "pit": return g == "Hố đào" && n is "Loại cừ" or "Loại cọc" or "Loại tường vây" or "Cách đóng cừ";
            case "sheet": return g == "Tiết diện" ||
                (g == "Vị trí" && n == "Cách đóng") ||
                (g == "Kích thước" && n == "Rộng x cao x dày (mm)");
            case "pw": return g == "Kích thước" && n is "Đường kính D (mm)" or "Dài đoạn cọc (m)";
            case "dw": return g == "Kích thước" && n is "Dày tường = rộng gầu (m)" or "Dài gầu (m)" ||
                           (g == "Thi công" && n is "Khớp nối" or "Trình tự");
            default: return false;
        }
    }

    /// <summary>Rows for the current terrain selection, or (null,"") when
    /// the selection isn't one of these types.</summary>
    public static (List<ViewPropRow>? Rows, string Tag) Rows(JsonElement edit, JsonElement data)
    {
        // No terrain items in the selection gives (null, "").
        var items = TypeSelBuilder.ReadTerrain(edit);
        if (items.Count == 0) return (null, "");
        // The live document is used, and Commit is wired in as the edit handler.
        return BuildRows(TerrainService.Instance.Doc, items, data, Commit);
    }

    /// <summary>Builds the rows for one host read from doc, or (null,"")
    /// when the items aren't one host of a supported kind with an active
    /// family.</summary>
    public static (List<ViewPropRow>? Rows, string Tag) BuildRows(
        TerrainDoc doc, IReadOnlyList<TypeSelItem> items,
        JsonElement data, Func<string, ViewPropRow, object?, Task>? commit)
    {
        if (items.Count == 0) return (null, "");
        // Every item must refer to the same host id, or no rows are built.
        var hosts = items.Select(i => i.H).Distinct(StringComparer.Ordinal).ToList();
        if (hosts.Count != 1) return (null, "");
        // A pit host needs every item to be "pit"; a wall needs a single item type of sheet, pw or
        // dw.
        bool allPits = items.All(i => i.T == "pit");
        var types = items.Select(i => i.T).Distinct().ToList();
        if (!allPits && !(types.Count == 1 &&
            types[0] is "sheet" or "pw" or "dw")) return (null, "");
        // The host is looked up by id, so ids from an older document resolve to null.
        var host = TypeCore.Host(doc, hosts[0]);
        if (host is null || (allPits && host is not TerrainPit))
            return (null, ""); // stale ids
        // Pits use all their active families; a wall uses the one retaining family for its type,
        // and only when it is active on the host.
        var families = allPits ? TypeCore.ActiveFamilies(host)
            : RetainingFamilies.Get(types[0]) is { } f && TypeCore.IsActive(host, f.Id)
                ? [f] : [];
        // A pit with no active families still gets the note and info rows; a wall gets none.
        if (families.Count == 0 && !allPits) return (null, "");

        string g = host is TerrainWall ? GLine : GWall;
        var note = new ViewPropRow
        {
            Group = GNote,
            Key = "inst.note",
            Name = "Ghi chú",
            Kind = "str",
            Text = GetInst(host, NoteKey) as string ?? "",
            Tip = host is TerrainWall
                ? "Ghi chú của tuyến (vd đơn vị thi công, tình trạng)"
                : "Ghi chú của hố (vd đơn vị thi công, tình trạng)",
        };
        // Without a commit callback the rows are built but edits are not wired.
        if (commit is not null)
            note.Commit = (r, v) => commit(host.Id, r, v);
        var famRows = new List<ViewPropRow>();
        var seenKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var fam in families)
        {
            var vals = InstValues(host, fam);
            foreach (var p in InstParams(host, fam))
            {
                // When families share a key, the first family's parameter supplies the row.
                if (!seenKeys.Add(p.Key)) continue; // key shared across families
                var row = MakeRow(g, p, vals, host);
                // Rows stay visible but are disabled when Relevant says their controlling choice
                // does not apply.
                row.Disabled = !Relevant(p.Key, vals);
                if (commit is not null)
                    row.Commit = (r, v) => commit(host.Id, r, v);
                famRows.Add(row);
            }
        }
        // A wall with no applicable instance parameters gets no rows at all.
        if (famRows.Count == 0 && !allPits) return (null, "");
        // Becomes part of the returned tag and picks the Skip rules for info rows.
        string what = allPits ? "pit" : types[0];

        // Ordering: the family rows follow the anchor info group and come before the JSON group
        // named like the host group.
        var groups = ReadData(data);
        string anchor = allPits ? "Hố đào" : GNote;
        // When the anchor group is absent, the first info group becomes the anchor; with no groups
        // the anchor is empty.
        if (!groups.Any(x => x.G == anchor)) anchor = groups.Count > 0 ? groups[0].G : "";
        var outRows = new List<ViewPropRow>();
        bool noted = false;
        // A missing group gives a default tuple whose row list is null.
        var wallRows = groups.FirstOrDefault(x => x.G == g);
        bool hostPlaced = false;
        void Add(string grp, List<(string, string)> rows)
        {
            // Info row keys are "js." plus a counter that restarts at 0 in each group and counts
            // only rows that Skip keeps.
            int n = 0;
            foreach (var (n2, v) in rows)
            {
                if (Skip(what, grp, n2)) continue;
                outRows.Add(ViewPropRow.Info(grp, "js." + n++.ToString(CultureInfo.InvariantCulture), n2, v));
            }
            // The note row goes once, right after the first note-group info rows.
            if (grp == GNote && !noted)
            {
                outRows.Add(note);
                noted = true;
            }
        }
        // With no info groups at all, the family rows lead the list.
        if (anchor.Length == 0) { outRows.AddRange(famRows); hostPlaced = true; }
        foreach (var (grp, rows) in groups)
        {
            // The host-named group is emitted only beside the family rows, never in its JSON
            // position.
            if (grp == g) continue; // re-placed at the anchor below
            Add(grp, rows);
            if (!hostPlaced && grp == anchor)
            {
                outRows.AddRange(famRows);
                if (wallRows.Item2 is not null) Add(g, wallRows.Item2);
                hostPlaced = true;
            }
        }
        // This runs only when the loop never reached the anchor.
        if (!hostPlaced)
        {
            outRows.AddRange(famRows);
            if (wallRows.Item2 is not null) Add(g, wallRows.Item2);
        }
        // Example: rows [Identity, Identity, line, ...] put the note at index 2; if the first row
        // is not in that group, the note goes first.
        if (!noted)
            // No note group at all: the row goes after any leading
            // identity rows.
            outRows.Insert(outRows.TakeWhile(r => r.Group == GNote).Count(), note);
        // The tag is, for example, "terrain:pit:p" for a pit or "terrain:sheet:w" for a sheet
        // wall.
        return (outRows, "terrain:" + what + ":" + (host is TerrainWall ? "w" : "p"));
    }

    // Instance parameter lookup by key: active families first, then all
    // retaining families.
    static ParamDef? FindParam(ITerrainTypeHost h, string key)
    {
        // Active families of the host are searched first, so their definition wins over a
        // retaining family with the same key.
        foreach (var f in TypeCore.ActiveFamilies(h))
        {
            var p = f.Param(key);
            if (p is not null && !p.IsType) return p;
        }
        // Falls back to every retaining family, so a key can resolve even when its family is not
        // active on the host.
        foreach (var f in RetainingFamilies.All)
        {
            var p = f.Param(key);
            if (p is not null && !p.IsType) return p;
        }
        return null;
    }
    /// <summary>Owner for dialogs: the active window, else the main
    /// window.</summary>
    private static Window? ActiveOwner() =>
        Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ??
        Application.Current?.MainWindow;
    /// <summary>Shows a warning deferred through the dispatcher; a failing
    /// Show is ignored.</summary>
    static void Warn(string text)
    {
        // The owner is read before the deferral so the window that was active at the time of the
        // edit is used.
        var owner = ActiveOwner(); // captured on the calling UI thread up-front
        // Background priority lets the current edit finish before the message box opens; with no
        // application nothing is shown.
        Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                BTMessage.Show(owner, text, "Thuộc tính",
                    MessageButtons.OK, MessageInfo.Warning);
            }
            catch (Exception)
            {
            }
        }), System.Windows.Threading.DispatcherPriority.Background);
    }
    /// <summary>
    /// Resets the row's displayed value to the host's canonical stored value without writing
    /// anything.
    /// </summary>
    static void Revert(ViewPropRow row, ParamDef p, ITerrainTypeHost h)
    {
        object? val = p.Canon(GetInst(h, p.Key));
        switch (p.Kind)
        {
            case ParamKind.Bool:
                row.Check = val is bool b && b;
                break;
            case ParamKind.Choice:
                // If no option matches the stored value, the current selection is kept.
                row.Selected = row.Options.FirstOrDefault(o => o.Value == (val as string ?? ""))
                    ?? row.Selected;
                break;
            default:
                row.Text = p.Text(val);
                break;
        }
    }
    // Undo label subject.
    static string HostWord(ITerrainTypeHost h) =>
        h is TerrainWall ? "tuyến \"" + h.Name + "\"" : "hố \"" + h.Name + "\"";

    /// <summary>Applies one edit: validate the typed value, mutate a clone
    /// of the document and commit it, then compare against the committed
    /// state; reverts the row when nothing changed or the commit
    /// failed.</summary>
    public static Task Commit(string hostId, ViewPropRow row, object? value)
    {
        try
        {
            // "inst.sheetLen" becomes "sheetLen"; keys without the prefix are used as they are.
            string key = row.Key.StartsWith("inst.", StringComparison.Ordinal)
                ? row.Key[5..] : row.Key;
            var ts = TerrainService.Instance;
            var host0 = TypeCore.Host(ts.Doc, hostId);
            // The host can disappear if the document was replaced after the rows were built.
            if (host0 is null)
            {
                Warn("Không tìm thấy hố, tuyến (địa hình vừa nạp lại?). Chọn lại rồi sửa.");
                return Task.CompletedTask;
            }
            // The note has no ParamDef, so it goes through its own path.
            if (key == NoteKey)
            {
                CommitNote(hostId, row, value as string);
                return Task.CompletedTask;
            }
            // An unknown key is ignored without warning or revert.
            var p = FindParam(host0, key);
            if (p is null) return Task.CompletedTask;
            object? canon;
            // Numeric rows arrive as typed text and are parsed and checked here; a failure warns
            // and restores the shown value.
            if (p.Kind == ParamKind.Num)
            {
                if (!p.TryParse(value as string, out canon, out var err))
                {
                    Warn(err ?? "Số không hợp lệ.");
                    Revert(row, p, host0);
                    return Task.CompletedTask;
                }
            }
            else canon = p.Canon(value);
            // The edit is made on a clone so the live document changes only through ts.Commit.
            var clone = ts.Doc.Clone();
            var host = TypeCore.Host(clone, hostId)!;
            var before = InstState(host);
            // Stored converts the canonical value into the form SetInst expects.
            SetInst(host, key, p.Stored(canon));
            // For example, typing the value already stored leaves the snapshot unchanged, so
            // nothing is committed and no undo step is pushed.
            if (SameState(before, InstState(host)))
            {
                // The write did not change the host: show the stored value.
                Revert(row, p, host0);
                return Task.CompletedTask;
            }
            if (!ts.Commit(clone, out var st))
            {
                Warn(st ?? "Không ghi được địa hình.");
                Revert(row, p, host0);
                return Task.CompletedTask;
            }
            // The state is re-read from the service's document after the commit instead of from
            // the clone, and compared with the state before the edit.
            var committed = TypeCore.Host(ts.Doc, hostId);
            if (committed is null) return Task.CompletedTask;
            var after = InstState(committed);
            if (SameState(before, after))
            {
                Revert(row, p, committed);
                return Task.CompletedTask;
            }
            // The undo label is built from the lowercased parameter name and the host's name.
            string verb = "Sửa " + p.Name.ToLower(Vn) + " của " + HostWord(committed);
            try
            {
                var svc = Bim3dUndoService.Instance;
                // No undo step is recorded while the undo service is applying a step.
                if (!svc.IsApplying) svc.Push(new TerrainInstUndoCmd(
                    verb, hostId, before, after));
            }
            catch (Exception) { /* swallowed */ }
            // Other listeners are notified only after a successful change.
            TypeService.Instance.NotifyHosts();
        }
        catch (Exception ex)
        {
            // Exceptions are logged and not rethrown; the returned task is always already
            // completed.
            try { App.WriteErrorLog("TerrainProps.Commit " + row.Key, ex); }
            catch { /* diagnostics itself failed; nothing to surface to */ }
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Same flow as Commit for the note row, without parsing; the host is assumed to exist because
    /// Commit checked it.
    /// </summary>
    static void CommitNote(string hostId, ViewPropRow row, string? text)
    {
        var ts = TerrainService.Instance;
        var clone = ts.Doc.Clone();
        var host = TypeCore.Host(clone, hostId)!;
        var before = InstState(host);
        SetInst(host, NoteKey, text);
        if (SameState(before, InstState(host)))
        {
            // An unchanged note still rewrites the row, so trimmed or blank input shows the stored
            // text.
            row.Text = GetInst(host, NoteKey) as string ?? "";
            return;
        }
        if (!ts.Commit(clone, out var st))
        {
            Warn(st ?? "Không ghi được địa hình.");
            // On failure the row shows the note as it was before the edit.
            row.Text = before[NoteKey] as string ?? "";
            return;
        }
        var committed = TypeCore.Host(ts.Doc, hostId);
        if (committed is null) return;
        // The undo step stores the before and after snapshots in InstState shape, the form
        // RestoreInst takes.
        var after = InstState(committed);
        try
        {
            var svc = Bim3dUndoService.Instance;
            if (!svc.IsApplying) svc.Push(new TerrainInstUndoCmd(
                "Sửa ghi chú của " + HostWord(committed), hostId, before, after));
        }
        catch (Exception) { /* swallowed */ }
        // Listeners are notified after the note is committed, even when no undo step was pushed.
        TypeService.Instance.NotifyHosts();
    }
}
