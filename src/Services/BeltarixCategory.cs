/*
 * Maps category keys such as building:struct:col or site:shore:kp to catalogue rows. From those
 * rows it derives a key's schedule, part-list row, family and terrain status. It also rewrites
 * keys saved in the older site:grid/level/struct/arch form into the building: form. Lookups scan
 * Rows from the top, so row order decides ties, such as the fallback row in PartRow. All state is
 * read-only static tables initialized in declaration order; Rows reads Groups by index, so Groups
 * must stay declared above Rows. For a save file, UpJson runs the cheap HasOldKey filter first,
 * then parses and rebuilds the whole tree through UpNode.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace GalvoFen.Services;

/// <summary>
/// The category catalogue, and the carry-up of keys saved before the
/// site:/building: split (site:grid, site:level, site:struct, site:arch).
/// </summary>
public static class BeltarixCategory
{
    /// <summary>Legacy terrain prefix; keys under it count as terrain.</summary>
    public const string LegacyTerrain = "site:terrain";

    /// <summary>Prefix of template family names (tpl:column, tpl:door, ...).</summary>
    public const string TplPrefix = "tpl:";

    /// <summary>
    /// True only for keys under Prefixes[0] or Prefixes[1], that is building: or site:, and a null
    /// key gives false. The test is ordinal and case-sensitive, so "Site:plant" is not own.
    /// </summary>
    public static bool IsOwn(string key)
    {
        return key != null && (key.StartsWith(Prefixes[0], StringComparison.Ordinal)
            || key.StartsWith(Prefixes[1], StringComparison.Ordinal));
    }

    /// <summary>
    /// Anchored at the start and followed by a lookahead for ':' or end of string, so site:level
    /// and site:level:2 match while site:levels or site:terrain do not. Only these four segments
    /// are rewritten.
    /// </summary>
    private static readonly Regex OldKey = new(@"^site:(?:grid|level|struct|arch)(?=:|$)", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Searches raw JSON text for an opening quote and an old key, followed by a colon, a closing
    /// quote or a backslash-quote. The last form catches old keys inside JSON stored as an escaped
    /// string value. The text is not parsed here, so a match only means the full parse in UpJson is
    /// worth running.
    /// </summary>
    private static readonly Regex OldInText = new("\"site:(?:grid|level|struct|arch)(?:[:\"]|\\\\\")", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly System.Text.Json.JsonSerializerOptions UpWrite = new()
    {
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>Carry an old key up: site:level:2 becomes building:level:2. Other keys return unchanged.</summary>
    public static string UpKey(string key)
    {
        // Substring(5) drops the five characters of "site:" and Prefixes[0] supplies "building:",
        // so site:struct:col becomes building:struct:col. Because of the lookahead in OldKey,
        // site:gridx and site:io stay as they are, and null passes through as null.
        return key != null && OldKey.IsMatch(key) ? Prefixes[0] + key.Substring(5) : key;
    }

    /// <summary>Quick test before the full parse: does the text hold an old key, as json key or as string value.</summary>
    public static bool HasOldKey(string json)
    {
        // The ordinal Contains check is a cheap filter that skips the regex for text with no
        // "site: token at all. Both tests must hold for a true result, and null gives false.
        return json != null && json.Contains("\"site:", StringComparison.Ordinal) && OldInText.IsMatch(json);
    }

    /// <summary>
    /// Old keys carried up in an opened save, every object in the file: the
    /// object keys and the string values that are keys.
    /// n the count; null when nothing changed (old strings kept).
    /// </summary>
    public static string UpJson(string json, out int n)
    {
        // n is set to 0 first, so it is 0 on every null return: no old key, unparsable text, or
        // nothing rewritten.
        n = 0;
        if (!HasOldKey(json)) return null;
        System.Text.Json.Nodes.JsonNode doc;
        // Any parse exception is swallowed and treated as nothing to carry up, so the caller keeps
        // the original text.
        try { doc = System.Text.Json.Nodes.JsonNode.Parse(json); } catch { return null; }
        var m = 0;
        // UpNode counts through the local m; n receives the total only after the whole tree has
        // been rebuilt.
        var up = UpNode(doc, ref m);
        n = m;
        // A null return means keep the original string, and a rebuilt root that is JSON null is
        // written as the literal text null. Output goes through UpWrite without indentation, so
        // whitespace and escaping can differ from the input even outside the changed keys.
        return m > 0 ? up == null ? "null" : up.ToJsonString(UpWrite) : null;
    }

    /// <summary>
    /// Returns a fresh copy of x with old keys carried up, adding one to n for each rewritten
    /// object key or string value. The tree is copied rather than edited in place because a
    /// System.Text.Json node that already has a parent cannot be added to another one.
    /// </summary>
    private static System.Text.Json.Nodes.JsonNode UpNode(System.Text.Json.Nodes.JsonNode x, ref int n)
    {
        switch (x)
        {
            case System.Text.Json.Nodes.JsonObject o:
            {
                var c = new System.Text.Json.Nodes.JsonObject();
                foreach (var kv in o)
                {
                    var k = UpKey(kv.Key);
                    if (!string.Equals(k, kv.Key, StringComparison.Ordinal))
                    {
                        // The rename counts even when the entry is then dropped. If the object
                        // also holds the building: key, the old entry is skipped whatever the
                        // order. For example, {"site:level":1,"building:level":2} becomes
                        // {"building:level":2} with n = 1.
                        n++;   // collision: the entry already under the new key wins
                        if (o.ContainsKey(k)) continue;
                    }
                    // The first write under a key wins. Values are rebuilt recursively, so old
                    // keys in nested objects and arrays are carried up too.
                    if (!c.ContainsKey(k)) c[k] = UpNode(kv.Value, ref n);
                }
                return c;
            }
            case System.Text.Json.Nodes.JsonArray arr:
            {
                var c = new System.Text.Json.Nodes.JsonArray();
                // Array order and length are kept; each element is rebuilt, and a null element
                // stays null through the default case.
                foreach (var v in arr) c.Add(UpNode(v, ref n));
                return c;
            }
            // Any string value goes through UpKey whatever property holds it, so "site:arch:door"
            // becomes "building:arch:door" and counts once.
            case System.Text.Json.Nodes.JsonValue v when v.TryGetValue<string>(out var s):
            {
                var k = UpKey(s);
                if (!string.Equals(s, k, StringComparison.Ordinal)) { n++; return System.Text.Json.Nodes.JsonValue.Create(k); }
                // A new value is created even when the string is unchanged, because the original
                // node still belongs to the source tree.
                return System.Text.Json.Nodes.JsonValue.Create(s);
            }
            case System.Text.Json.Nodes.JsonValue v:
                // Numbers, booleans and other non-string values are deep-cloned for the same
                // parent reason.
                return v.DeepClone();
            // Reached for a JSON null, which System.Text.Json gives as a C# null node, so the null
            // is kept in place.
            default:
                return null;
        }
    }

    /// <summary>The key without its building:/site: prefix.</summary>
    public static string OsKey(string key)
    {
        // Null is treated as empty, so the result is never null. Only the first matching prefix is
        // removed: site:road:exist gives road:exist, and a key with neither prefix, such as
        // tpl:door, comes back unchanged.
        key ??= "";
        foreach (var p in Prefixes)
        {
            if (key.StartsWith(p, StringComparison.Ordinal)) return key.Substring(p.Length);
        }
        return key;
    }

    /// <summary>The row of a key: an exact match, else the longest dynamic prefix below which it lies.</summary>
    public static BeltarixCategoryRow Row(string key)
    {
        // Null or empty keys have no row.
        if (string.IsNullOrEmpty(key)) return null;
        BeltarixCategoryRow best = null;
        foreach (var r in Rows)
        {
            // A static row matches only the whole key and ends the scan at once, even if a dynamic
            // candidate was already found.
            if (!r.Dynamic)
            {
                if (string.Equals(r.Key, key, StringComparison.Ordinal)) return r;
                continue;
            }
            // A dynamic row needs the key to be strictly longer than its prefix. So site:route:
            // alone matches nothing, while site:route:xyz takes the site:route: row, and
            // site:route:ton still returns its own static row. Among dynamic rows the longest
            // prefix wins. building:arch:door:x has no row at all, because building:arch:door is
            // not dynamic.
            if (key.Length > r.Key.Length && key.StartsWith(r.Key, StringComparison.Ordinal)
                && (best is null || r.Key.Length > best.Key.Length))
            {
                best = r;
            }
        }
        // Null when neither an exact nor a dynamic match was found.
        return best;
    }

    /// <summary>The row holding the part-list sheet kind:k, else the first holding the whole kind.</summary>
    public static BeltarixCategoryRow PartRow(string kind, string k)
    {
        // A null kind or k counts as empty. With k empty, the kind:k token is never looked up and
        // only the whole-kind fallback applies.
        kind ??= "";
        k ??= "";
        var token = kind + ":" + k;
        BeltarixCategoryRow first = null;
        foreach (var r in Rows)
        {
            // Rows that list no part-list kinds cannot match either way.
            if (r.Part.Length == 0) continue;
            // A token match returns at once, but the scan runs to the end looking for one before
            // settling for the first whole-kind row. For example, kind m with k corner finds
            // site:shore:corner. Kind m with k x finds no token and falls back to
            // site:shore:strut, the first row listing plain m.
            if (k.Length > 0 && Array.IndexOf(r.Part, token) >= 0) return r;
            if (first is null && Array.IndexOf(r.Part, kind) >= 0) first = r;
        }
        return first;
    }

    /// <summary>Schedule name of a part-list sheet; null when it is not on the schedules.</summary>
    public static string SchedOf(string kind, string k)
    {
        var r = PartRow(kind, k);
        // A row with an empty Sched is treated like no row, so callers get null either way; kind
        // sheet with k dw resolves through site:wall:dw.
        return r is not null && r.Sched.Length > 0 ? r.Sched : null;
    }

    /// <summary>Family of a key; dynamic rows with a family prefix append the key's tail.</summary>
    public static string FamilyOf(string key)
    {
        var r = Row(key);
        // No row, or an empty Family, both give "", never null.
        if (r is null || r.Family.Length == 0) return "";
        // Static rows, and dynamic rows whose family does not end in ':', return Family unchanged,
        // so site:route:xyz gives fence. Only a family ending in ':' takes the key's tail.
        if (!r.Dynamic || r.Family[r.Family.Length - 1] != ':') return r.Family;
        // The tail is whatever follows the row prefix, trimmed, so site:item:Foo/Bar gives
        // Foo/Bar. Row matched on the untrimmed key.
        var rest = key.Substring(r.Key.Length).Trim();
        // Item tails listed in ItemFamilies map to a fixed family, where "" means no family. Any
        // other tail yields Family plus the tail, such as lib:Foo/Bar, and a tail of only spaces
        // trims to empty and gives lib:.
        if (r.Key == "site:item:" && ItemFamilies.TryGetValue(rest, out var family)) return family;
        return r.Family + rest;
    }

    /// <summary>Terrain rows, and keys under the legacy terrain, wall, shoring and dig prefixes.</summary>
    public static bool IsTerrain(string key)
    {
        // Null or empty is never terrain.
        if (string.IsNullOrEmpty(key)) return false;
        var r = Row(key);
        // A row's Terrain flag decides first, for exact and dynamic matches alike.
        if (r is not null && r.Terrain) return true;
        foreach (var p in new[] { LegacyTerrain, "site:wall", "site:shore", "site:dig" })
        {
            // The fallback matches a prefix only as a whole segment. site:wall:xyz counts though
            // no row matches it, and site:terrain:old counts through LegacyTerrain, but
            // site:digger does not.
            if (key == p || key.StartsWith(p + ":", StringComparison.Ordinal)) return true;
        }
        return false;
    }

    /// <summary>Key prefixes, building: before site:.</summary>
    public static readonly IReadOnlyList<string> Prefixes = new[] { "building:", "site:" };

    /// <summary>Families whole-family keys resolve to; any other item keeps "lib:family".</summary>
    private static readonly IReadOnlyDictionary<string, string> ItemFamilies = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        [@"Điện nước, tiện ích/Tủ điện"] = "elec",
        [@"Quảng cáo công trường/Cổng công trình"] = "gate",
        [@"Quảng cáo công trường/Bảng LED"] = "ledboard",
        [@"Quảng cáo công trường/Chữ 3D"] = "text3d",
        [@"Quảng cáo công trường/Ảnh trên hàng rào"] = "",
        [@"Quảng cáo công trường"] = "",
        ["Người"] = "",
        ["An ninh, camera"] = "",
        ["Chống sét, tiếp địa"] = "",
    };

    /// <summary>Browser groups in display order.</summary>
    public static readonly IReadOnlyList<string> Groups = new[]
    {
        "Công trình",
        "Kết cấu công trình",
        "Kiến trúc công trình",
        "Điểm gốc",
        "Địa hình",
        "Đào đất theo đợt",
        "Tường chắn",
        "Shoring Kingpost",
        "Đường",
        "Hàng rào, cổng",
        "Cấp thoát nước",
        "Cấp điện",
        "Điện nước, tiện ích",
        "Chiếu sáng, giao thông",
        "Máy thi công",
        "Văn phòng, lán trại",
        "Kho bãi, vật liệu",
        "An toàn, biển báo",
        "Cây xanh",
    };

    /// <summary>
    /// The catalogue, in browser order. Dynamic rows match any longer key
    /// under their prefix.
    /// </summary>
    public static readonly IReadOnlyList<BeltarixCategoryRow> Rows = new[]
    {
        // --- Công trình ---
        new BeltarixCategoryRow("building:grid", "Lưới trục (Grid)", Groups[0]),
        new BeltarixCategoryRow("building:level", "Cao độ tầng (Level)", Groups[0]),

        // --- Kết cấu công trình ---
        new BeltarixCategoryRow("building:struct:col", "Cột", Groups[1]) { Obj = new[] { "el:" }, Family = "tpl:column", Sel = "struct", Sched = "Cột", Part = new[] { "col" }, MarkGroup = "col" },
        new BeltarixCategoryRow("building:struct:found", "Móng đơn", Groups[1]) { Obj = new[] { "el:" }, Family = "tpl:footing", Sel = "struct", Sched = "Móng đơn", Part = new[] { "found" }, MarkGroup = "found" },
        new BeltarixCategoryRow("building:struct:beam", "Dầm", Groups[1]) { Obj = new[] { "el:" }, Family = "tpl:beam", Sel = "struct", Sched = "Dầm", Part = new[] { "beam" }, MarkGroup = "beam" },
        new BeltarixCategoryRow("building:struct:wall", "Tường", Groups[1]) { Obj = new[] { "el:" }, Family = "tpl:wall", Sel = "struct", Sched = "Tường", Part = new[] { "wall" }, MarkGroup = "wall" },
        new BeltarixCategoryRow("building:struct:floor", "Sàn", Groups[1]) { Obj = new[] { "el:" }, Family = "tpl:floor", Sel = "struct", Sched = "Sàn", Part = new[] { "floor" }, MarkGroup = "floor" },

        // --- Kiến trúc công trình ---
        new BeltarixCategoryRow("building:arch:door", "Cửa đi", Groups[2]) { Obj = new[] { "el:" }, Family = "tpl:door", Sel = "struct", Sched = "Cửa đi", Part = new[] { "door" }, MarkGroup = "door" },
        new BeltarixCategoryRow("building:arch:door:leaf", "Cửa đi: cánh trên mặt bằng", Groups[2]),
        new BeltarixCategoryRow("building:arch:door:swing", "Cửa đi: cung mở cánh", Groups[2]),
        new BeltarixCategoryRow("building:arch:door:elev", "Cửa đi: ký hiệu mở cánh trên mặt đứng", Groups[2]),
        new BeltarixCategoryRow("building:arch:window", "Cửa sổ", Groups[2]) { Obj = new[] { "el:" }, Family = "tpl:window", Sel = "struct", Sched = "Cửa sổ", Part = new[] { "window" }, MarkGroup = "window" },
        new BeltarixCategoryRow("building:arch:window:glass", "Cửa sổ: nét kính trên mặt bằng", Groups[2]),
        new BeltarixCategoryRow("building:arch:window:elev", "Cửa sổ: ký hiệu mở cánh trên mặt đứng", Groups[2]),
        new BeltarixCategoryRow("building:arch:opening", "Lỗ mở", Groups[2]) { Obj = new[] { "el:" }, Family = "tpl:opening", Sel = "struct", Sched = "Lỗ mở", Part = new[] { "opening" }, MarkGroup = "opening" },
        new BeltarixCategoryRow("building:arch:ceiling", "Trần", Groups[2]) { Obj = new[] { "el:" }, Family = "tpl:ceiling", Sel = "struct", Sched = "Trần", Part = new[] { "ceiling" }, MarkGroup = "ceiling" },
        new BeltarixCategoryRow("building:arch:ceiling:fixture", "Trần: đèn, miệng gió trên mặt bằng trần", Groups[2]),
        new BeltarixCategoryRow("building:arch:ceiling:panel", "Ô trần (tấm, đèn, miệng gió)", Groups[2]) { Sched = "Ô trần", Part = new[] { "ceilpanel" }, Vg = false },
        new BeltarixCategoryRow("building:arch:roof", "Mái", Groups[2]) { Obj = new[] { "el:" }, Family = "tpl:roof", Sel = "struct", Sched = "Mái", Part = new[] { "roof" }, MarkGroup = "roof" },
        new BeltarixCategoryRow("building:arch:roof:arrow", "Mái: mũi tên hướng dốc trên mặt bằng", Groups[2]),

        // --- Điểm gốc ---
        new BeltarixCategoryRow("site:io", "Internal Origin", Groups[3]),
        new BeltarixCategoryRow("site:pbp", "Project Base Point", Groups[3]),
        new BeltarixCategoryRow("site:sp", "Survey Point", Groups[3]),

        // --- Địa hình ---
        new BeltarixCategoryRow("site:terrain:ground", "Mặt đất", Groups[4]) { Terrain = true },
        new BeltarixCategoryRow("site:terrain:pit", "Hố đào", Groups[4]) { Obj = new[] { "pit:" }, Sel = "pits", Sched = "Hố đào", Part = new[] { "pit" }, MarkGroup = "pit", Terrain = true },
        new BeltarixCategoryRow("site:terrain:ramp", "Đường dốc xuống hố", Groups[4]) { Obj = new[] { "pit:" }, Sel = "pits", Terrain = true },
        new BeltarixCategoryRow("site:terrain:grade", "Vùng san nền", Groups[4]) { Sel = "pits", Terrain = true },
        new BeltarixCategoryRow("site:terrain:cover", "Vùng phủ", Groups[4]) { Sel = "pits", Terrain = true },

        // --- Đào đất theo đợt ---
        new BeltarixCategoryRow("site:dig", "Luống, hướng đào", Groups[5]) { Obj = new[] { "dig:" }, Sched = "Luống đào", Part = new[] { "dln" }, Terrain = true },
        new BeltarixCategoryRow("site:dig:stage", "Đợt đào", Groups[5]) { Obj = new[] { "dig:" }, Sched = "Đợt đào", Part = new[] { "dst" }, Terrain = true, Vg = false },

        // --- Tường chắn ---
        new BeltarixCategoryRow("site:wall:dw", "Tường vây", Groups[6]) { Obj = new[] { "sheet:", "wall:" }, Family = "dw", Sel = "walls", Sched = "Panel tường vây", Part = new[] { "sheet:dw" }, MarkGroup = "dw", Terrain = true },
        new BeltarixCategoryRow("site:wall:dwg", "Tường dẫn hướng", Groups[6]) { Sel = "walls", Terrain = true },
        new BeltarixCategoryRow("site:wall:pw", "Cọc xi măng (tường cọc)", Groups[6]) { Obj = new[] { "sheet:", "wall:" }, Family = "pw", Sel = "walls", Sched = "Cọc tường", Part = new[] { "sheet:pw" }, MarkGroup = "pw", Terrain = true },
        new BeltarixCategoryRow("site:wall:larsen", "Cừ Larsen", Groups[6]) { Obj = new[] { "sheet:", "wall:" }, Family = "sheet", Sel = "walls", Sched = "Cừ Larsen", Part = new[] { "sheet" }, MarkGroup = "sheet", Terrain = true },

        // --- Shoring Kingpost ---
        new BeltarixCategoryRow("site:shore:kp", "Kingpost", Groups[7]) { Obj = new[] { "kp:" }, Family = "kp", Sel = "shore", Sched = "Kingpost", Part = new[] { "kp" }, MarkGroup = "kp", Terrain = true },
        new BeltarixCategoryRow("site:shore:brk", "Ke đỡ kingpost", Groups[7]) { Family = "brk", Sel = "shore", Terrain = true },
        new BeltarixCategoryRow("site:shore:pile", "Cọc biện pháp", Groups[7]) { Obj = new[] { "kp:" }, Sel = "shore", Terrain = true },
        new BeltarixCategoryRow("site:shore:waler", "Dầm biên", Groups[7]) { Obj = new[] { "shore:" }, Family = "waler", Sel = "shore", Sched = "Dầm biên", Part = new[] { "w" }, MarkGroup = "w", Terrain = true },
        new BeltarixCategoryRow("site:shore:strut", "Thanh chống", Groups[7]) { Obj = new[] { "shore:" }, Family = "strut", Sel = "shore", Sched = "Thanh chống", Part = new[] { "m" }, MarkGroup = "m", Terrain = true },
        new BeltarixCategoryRow("site:shore:corner", "Thanh chống góc", Groups[7]) { Obj = new[] { "shore:" }, Family = "strut", Sel = "shore", Sched = "Thanh chống góc", Part = new[] { "m:corner" }, MarkGroup = "m", Terrain = true },
        new BeltarixCategoryRow("site:shore:knee", "Thanh chéo 45°", Groups[7]) { Obj = new[] { "shore:" }, Family = "strut", Sel = "shore", Sched = "Thanh chéo", Part = new[] { "m:knee" }, MarkGroup = "m", Terrain = true },
        new BeltarixCategoryRow("site:shore:tie", "Thanh giằng", Groups[7]) { Obj = new[] { "shore:" }, Family = "strut", Sel = "shore", Sched = "Thanh giằng", Part = new[] { "m:tie" }, MarkGroup = "m", Terrain = true },
        new BeltarixCategoryRow("site:shore:jack", "Kích", Groups[7]) { Sel = "shore", Terrain = true },
        new BeltarixCategoryRow("site:shore:conn", "Liên kết (khối đầu thanh, bản mã, bu lông, cùm)", Groups[7]) { Sel = "shore", Terrain = true },
        new BeltarixCategoryRow("site:shore:fill", "Bê tông chèn khe dầm biên", Groups[7]) { Sel = "shore", Terrain = true },
        new BeltarixCategoryRow("site:shore:seg", "Đoạn thép", Groups[7]) { Obj = new[] { "shore:" }, Sel = "shore", Sched = "Đoạn thép", Part = new[] { "seg" }, MarkGroup = "seg", Terrain = true, Vg = false },

        // --- Đường ---
        new BeltarixCategoryRow("site:road:exist", "Đường hiện hữu", Groups[8]) { Obj = new[] { "road:" }, Family = "road", Sel = "roads", Sched = "Đường tạm", Part = new[] { "road" } },
        new BeltarixCategoryRow("site:road:concrete", "Đường bê tông", Groups[8]) { Obj = new[] { "road:" }, Family = "road", Sel = "roads", Sched = "Đường tạm" },
        new BeltarixCategoryRow("site:road:stone", "Đường đá", Groups[8]) { Obj = new[] { "road:" }, Family = "road", Sel = "roads", Sched = "Đường tạm" },
        new BeltarixCategoryRow("site:road:dirt", "Đường đất", Groups[8]) { Obj = new[] { "road:" }, Family = "road", Sel = "roads", Sched = "Đường tạm" },
        new BeltarixCategoryRow("site:road:walk", "Vỉa hè, bó vỉa", Groups[8]) { Sel = "roads" },
        new BeltarixCategoryRow("site:road:mark", "Vạch sơn, mũi tên", Groups[8]) { Sel = "roads" },
        new BeltarixCategoryRow("site:road:med", "Dải phân cách", Groups[8]) { Sel = "roads" },

        // --- Hàng rào, cổng ---
        new BeltarixCategoryRow("site:route:ton", "Hàng rào tôn", Groups[9]) { Obj = new[] { "route:" }, Family = "fence", Sel = "routes", Sched = "Hàng rào", Part = new[] { "route" } },
        new BeltarixCategoryRow("site:route:tondung", "Hàng rào tôn đứng có khung đỡ", Groups[9]) { Obj = new[] { "route:" }, Family = "fence", Sel = "routes", Sched = "Hàng rào" },
        new BeltarixCategoryRow("site:route:b40", "Hàng rào lưới B40", Groups[9]) { Obj = new[] { "route:" }, Family = "fence", Sel = "routes", Sched = "Hàng rào" },
        new BeltarixCategoryRow("site:route:canhbao", "Dây cảnh báo", Groups[9]) { Obj = new[] { "route:" }, Family = "fence", Sel = "routes", Sched = "Hàng rào" },
        new BeltarixCategoryRow("site:route:tape", "Dây cảnh báo", Groups[9]) { Obj = new[] { "route:" }, Family = "fence", Sel = "routes", Sched = "Hàng rào" },
        new BeltarixCategoryRow("site:route:lancan", "Lan can tạm", Groups[9]) { Obj = new[] { "route:" }, Family = "fence", Sel = "routes", Sched = "Hàng rào" },
        new BeltarixCategoryRow("site:route:rail", "Lan can tạm", Groups[9]) { Obj = new[] { "route:" }, Family = "fence", Sel = "routes", Sched = "Hàng rào" },

        // --- Cấp thoát nước, cấp điện ---
        new BeltarixCategoryRow("site:route:capnuoc", "Ống cấp nước", Groups[10]) { Obj = new[] { "route:" }, Family = "pipewater", Sel = "routes", Sched = "Ống cấp nước", Part = new[] { "route:water" } },
        new BeltarixCategoryRow("site:route:thoatnuoc", "Ống thoát nước", Groups[10]) { Obj = new[] { "route:" }, Family = "pipedrain", Sel = "routes", Sched = "Thoát nước", Part = new[] { "route:drain" } },
        new BeltarixCategoryRow("site:route:muong", "Mương thoát nước", Groups[10]) { Obj = new[] { "route:" }, Family = "channel", Sel = "routes", Sched = "Thoát nước", Part = new[] { "route:channel" } },
        new BeltarixCategoryRow("site:route:dienchinh", "Tuyến điện chính", Groups[11]) { Obj = new[] { "route:" }, Family = "cable", Sel = "routes", Sched = "Cáp điện", Part = new[] { "route:power" } },
        new BeltarixCategoryRow("site:route:diennhanh", "Tuyến điện nhánh", Groups[11]) { Obj = new[] { "route:" }, Family = "cable", Sel = "routes", Sched = "Cáp điện" },
        new BeltarixCategoryRow("site:route:", "Hàng rào khác", Groups[9]) { Obj = new[] { "route:" }, Family = "fence", Sel = "routes", Sched = "Hàng rào", Dynamic = true },

        // --- Thiết bị ---
        new BeltarixCategoryRow("site:item:", "", "") { Obj = new[] { "site:" }, Family = "lib:", Sel = "items", Sched = "Thiết bị", Part = new[] { "item" }, Dynamic = true },

        // --- Cây xanh ---
        new BeltarixCategoryRow("site:plant", "Cây xanh", "Cây xanh") { Obj = new[] { "site:" }, Sel = "plants", Sched = "Cây xanh", Part = new[] { "item:plant" }, Vg = false },
    };
}
