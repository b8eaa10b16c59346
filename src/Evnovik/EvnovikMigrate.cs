using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace GalvoFen.Evnovik;

/// <summary>
/// Nâng các định dạng tham số mẫu cũ lên <see cref="Current"/> khi nạp, dựng theo
/// <see cref="EvnovikTemplates"/>.
/// v1→v2: tham số dựng sẵn chọn được theo kiểu/cá thể mà chưa ghi rõ thì ghi "instance".
/// v2→v3: tham số người dùng trùng tên tham số dựng sẵn của mẫu thì đổi tên; gia đình
/// lớp chưa có lõi thì điền lõi (nếu chỉ một ứng viên) hoặc liệt kê ứng viên.
/// </summary>
public static class EvnovikMigrate
{
    public const int Current = 3;
    /// <summary>
    /// The version is the digits after "innofamily/"; any other shape gives 0.
    /// </summary>
    private static readonly Regex FormatRe = new(@"^innofamily/(\d+)$", RegexOptions.Compiled);
    private static readonly JsonSerializerOptions WriteOpt = new()
    { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>Phiên bản file; 0 = không nhận ra (mới hơn bản này, hoặc hỏng).</summary>
    public static int FormatOf(string json)
    {
        if (string.IsNullOrEmpty(json)) return 0;
        try
        {
            if (JsonNode.Parse(json) is not JsonObject r) return 0;
            return FormatNo(r);
        }
        catch { return 0; }
    }

    private static int FormatNo(JsonObject r)
    {
        var f = r["format"] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
        var m = FormatRe.Match(f);
        return m.Success && int.TryParse(m.Groups[1].Value, out var n) ? n : 0;
    }

    public static string Upgrade(string json) => Upgrade(json, out _, out _);

    public static string Upgrade(string json, out int from) => Upgrade(json, out from, out _);

    public static string Upgrade(string json, out int from, out EvnovikUpgradeInfo info)
    {
        from = 0;
        info = new EvnovikUpgradeInfo();
        if (string.IsNullOrEmpty(json)) return json;
        JsonObject? root;
        try { root = JsonNode.Parse(json) as JsonObject; }
        catch { return json; }
        if (root is null) return json;
        from = FormatNo(root);
        info.From = from;
        // Version 0, meaning unrecognised or newer than this code, and the current version are
        // returned unchanged; only versions 1 and 2 are upgraded.
        if (from is < 1 or >= Current) return json;
        var id = root["template"]?["id"] is JsonValue iv && iv.TryGetValue<string>(out var s) ? s : "";
        if (EvnovikTemplates.Get(id) is not { } tpl) return json; // mẫu lạ → giữ nguyên
        // The steps are cumulative: a v1 file runs this block and then the v3 block, so the order
        // matters.
        if (from < 2)
        {
            // Tham số chọn được kiểu/cá thể: bản cũ chưa ghi rõ → theo cá thể.
            foreach (var b in tpl.InstanceBuiltins.Where(x => x.ByChoice))
            {
                // This is looked up again on each pass because a previous pass may have created
                // "builtin".
                var bi = root["builtin"] as JsonObject;
                if (bi?[b.Key] is JsonObject c)
                {
                    if (!(c["by"] is JsonValue bv && bv.TryGetValue<string>(out var by) && by.Length > 0))
                        c["by"] = "instance";
                }
                else if (!tpl.Layers) // mẫu không lớp: ghi rõ theo cá thể
                {
                    if (bi == null)
                    {
                        bi = new JsonObject();
                        root["builtin"] = bi;
                    }
                    bi[b.Key] = new JsonObject { ["by"] = "instance" };
                }
            }
        }
        if (from < 3)
        {
            // Tham số người dùng trùng tên tham số dựng sẵn của mẫu → đổi sang tên trống kế
            // tiếp (thêm số 2, 3...); mọi công thức/điều kiện/giá trị tham chiếu đổi cùng lúc
            // (RenameParam).
            var used = new HashSet<string>(tpl.AllBuiltinKeys, StringComparer.Ordinal);
            // This collects every existing user key, so a new name never clashes with another user
            // parameter, for example when "W2" already exists.
            var taken = ((root["params"] as JsonArray)?.OfType<JsonObject>().Select(p => Str(p["key"]))
                ?? Enumerable.Empty<string>()).ToHashSet(StringComparer.Ordinal);
            // The list is copied first because RenameParam rewrites "key" values while the loop
            // runs.
            foreach (var key in ((root["params"] as JsonArray)?.OfType<JsonObject>().ToList()
                ?? new List<JsonObject>()))
            {
                var k = Str(key["key"]);
                if (!used.Contains(k)) continue;
                var n = 2;
                string name;
                // Numbering starts at 2 and skips built-in, already-taken and reserved names: with
                // "W" built in and "W2" taken, the result is "W3".
                do name = k + n++; while (used.Contains(name) || taken.Contains(name) || FamilyEditDoc.Reserved.Contains(name));
                taken.Add(name);
                info.Renames[k] = name;
                RenameParam(root, k, name);
            }

            // Gia đình lớp chưa có khóa core: DUY NHẤT 1 ứng viên lõi thì điền thẳng,
            // còn không (0 hoặc ≥2) — info.CoreCandidates cho UI hỏi.
            if (tpl.Layers && !root.ContainsKey("core"))
            {
                // The object is round-tripped to a JsonDocument because CoreCandidates reads a
                // JsonElement rather than a JsonNode.
                using var doc = JsonDocument.Parse(root.ToJsonString());
                var cand = EvnovikFamily.CoreCandidates(doc.RootElement, tpl, null);
                // A core is filled in only when the choice is unambiguous; 0 or 2 or more
                // candidates are passed back so the user can choose.
                if (cand.Count == 1)
                {
                    root["core"] = cand[0];
                    info.Core = cand[0];
                }
                else info.CoreCandidates = cand;
            }
        }
        // The format is stamped only after every step succeeds; an early return above leaves the
        // input text unchanged.
        root["format"] = $"innofamily/{Current}";
        return root.ToJsonString(WriteOpt);
    }

    private static string Str(JsonNode? n)
        => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

    /// <summary>Đổi tên tham số: khai báo (params) + mọi tham chiếu trong công thức, điều
    /// kiện, dims, rules, hình khối, đường, cột kiểu và lõi (FamilyEditDoc.RenameIn).</summary>
    public static void RenameParam(JsonObject root, string from, string to)
    {
        foreach (var p in (root["params"] as JsonArray)?.OfType<JsonObject>() ?? [])
        {
            // The declaration is renamed only on an exact match, while formulas are rewritten
            // through RenameIn for every parameter.
            if (Str(p["key"]) == from) p["key"] = to;
            Re(p, "formula"); Re(p, "when");
        }
        foreach (var d in (root["dims"] as JsonArray)?.OfType<JsonObject>() ?? []) Re(d, "value");
        foreach (var r in (root["rules"] as JsonArray)?.OfType<JsonObject>() ?? []) Re(r, "must");
        foreach (var s in (root["solids"] as JsonArray)?.OfType<JsonObject>() ?? [])
        {
            Re(s, "when");
            if (Str(s["mat"]) == from) s["mat"] = to; // thiết bị/tấm: vật liệu là tên tham số
            Node(s["profile"]);
            if (s["holes"] is JsonArray hs) foreach (var h in hs) Node(h);
        }
        foreach (var l in (root["lines"] as JsonArray)?.OfType<JsonObject>() ?? [])
        {
            Re(l, "when");
            Node(l["path"]);
        }
        // Cột kiểu tham chiếu tên tham số — đổi theo, không đổi thì nhãn mất.
        if (root["types"]?["cols"] is JsonArray cs)
            for (var i = 0; i < cs.Count; i++)
                if (Str(cs[i]) == from) cs[i] = to;
        // The core holds a bare parameter name, so it is compared whole and not rewritten as an
        // expression.
        if (Str(root["core"]) == from) root["core"] = to;

        // helpers
        void Re(JsonObject? o, string k)
        {
            if (o?[k] is JsonValue v && v.TryGetValue<string>(out var s) && s.Length > 0)
            {
                var r = FamilyEditDoc.RenameIn(s, from, to);
                if (r != s) o[k] = r;
            }
        }
        void Pt(JsonNode? v)
        {
            if (v is not JsonObject o) return;
            if (o["d"] is JsonArray d)
                for (var i = 0; i < d.Count; i++)
                    if (d[i] is JsonValue vv && vv.TryGetValue<string>(out var s) && s.Length > 0)
                    { var r = FamilyEditDoc.RenameIn(s, from, to); if (r != s) d[i] = r; }
            // An arc's centre is a nested point, so it is handled recursively to reach its "d"
            // expressions.
            if (o["arc"] is JsonObject a) Pt(a["c"]);
        }
        void Node(JsonNode? node)
        {
            if (node is JsonArray pr) foreach (var p in pr) Pt(p);
            else if (node is JsonObject ci && ci["circle"] is JsonObject c)
            {
                Pt(c["c"]); Re(c, "r"); // bán kính cũng là biểu thức — tham số đổi tên thì theo
            }
        }
    }

    /// <summary>Đổi tên tham số trong giá trị kiểu phần tử cũ (TypeStore.ValuesJson) của
    /// gia đình <paramref name="familyId"/>; null = không đổi (giữ nguyên bản ghi).</summary>
    public static string? RenameTypeValues(string? typeStoreJson, string familyId,
                                           IReadOnlyDictionary<string, string> renames)
    {
        if (string.IsNullOrEmpty(typeStoreJson) || renames.Count == 0) return null;
        if (JsonNode.Parse(typeStoreJson) is not JsonObject root) return null;
        var changed = false;
        // Both camel-case and Pascal-case property names are accepted, so stores written under
        // either naming policy still match.
        var arr = root["types"] as JsonArray ?? root["Types"] as JsonArray;
        foreach (var t in arr?.OfType<JsonObject>() ?? [])
        {
            if (Str(t["family"] ?? t["Family"]) != familyId) continue;
            var vals = (t["values"] ?? t["Values"]) as JsonObject;
            if (vals != null && RenameKeys(vals, renames)) changed = true;
        }
        // Null means nothing changed, so the caller can skip writing the record back.
        return changed ? root.ToJsonString() : null;
    }

    /// <summary>Đổi tên tham số trong hồ sơ cục bộ phần tử
    /// (InstanceLintStore.ElementJson, khóa <c>inst</c>); null = không đổi.</summary>
    public static string? RenameElementValues(string? elementJson, IReadOnlyDictionary<string, string> renames)
    {
        if (string.IsNullOrEmpty(elementJson) || renames.Count == 0) return null;
        if (JsonNode.Parse(elementJson) is not JsonObject root || root["inst"] is not JsonObject inst) return null;
        return RenameKeys(inst, renames) ? root.ToJsonString() : null;
    }

    /// <summary>Đổi key của JsonObject theo bản đồ cũ→mới, giữ thứ tự; trả true nếu có key
    /// khớp. Tên mới trùng key đã ghi trước đó thì key sau bị bỏ.</summary>
    private static bool RenameKeys(JsonObject o, IReadOnlyDictionary<string, string> renames)
    {
        if (!o.Any(kv => renames.ContainsKey(kv.Key))) return false;
        // A snapshot is taken before Clear so the original key order is kept in the rebuilt
        // object.
        var all = o.ToList();
        o.Clear();
        foreach (var (k, v) in all)
        {
            var nk = renames.TryGetValue(k, out var to) ? to : k;
            // The first occurrence wins: if a renamed key collides with a key written earlier, the
            // later value is dropped. Values are cloned because a node cannot have two parents.
            if (!o.ContainsKey(nk)) o[nk] = v?.DeepClone();
        }
        return true;
    }
}

/// <summary>Một tham số trong kho tham số DÙNG CHUNG.</summary>
public sealed class SharedParam
{
    /// <summary>Mã định danh tham số.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("sid")]
    public string Sid { get; set; } = "";
    /// <summary>Tên tham số.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("name")]
    public string Name { get; set; } = "";
    /// <summary>Dữ liệu thông số (mm, Ø, số, văn bản, Có/Yes...).</summary>
    [System.Text.Json.Serialization.JsonPropertyName("data")]
    public string Data { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("group")]
    public string? Group { get; set; }
    /// <summary>Mô tả.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("desc")]
    public string? Desc { get; set; }
}

public sealed class SharedFile
{
    /// <summary>Phiên bản file (innoshared/N).</summary>
    [System.Text.Json.Serialization.JsonPropertyName("format")]
    public string Format { get; set; } = "innoshared/1";

    [System.Text.Json.Serialization.JsonPropertyName("params")]
    public List<SharedParam> Params { get; set; } = new();
}

/// <summary>Kết quả đối chiếu một gia đình với kho dùng chung: <see cref="Errors"/>,
/// <see cref="Notes"/> và <see cref="ToAdd"/> = tham số sẽ thêm vào kho dùng chung.</summary>
public sealed class SharedMatch
{
    public List<string> Errors { get; } = new();
    public List<string> Notes { get; } = new();
    public List<SharedParam> ToAdd { get; } = new();
}
