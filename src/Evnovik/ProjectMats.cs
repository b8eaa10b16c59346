/*
 * Keeps a cached copy of the project's material book, a JSON document read through DocSource or
 * PlanStore under Rel, and answers id and name lookups against it. Each lookup first calls Sync,
 * which reparses the book only when the document string has changed, and rebuilds the list and
 * both indexes under Gate. Ensure hands the needs to MatJs.Ensure, writes the returned document
 * back and records the newly made definitions in _made. When the page document later changes,
 * PageDocChanged re-appends those definitions, if under 30 seconds old, whose id no longer
 * appears. LoadAsync builds the editor's project and library lists from the cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using GalvoFen.Plan;
using GalvoFen.Views;

namespace GalvoFen.Evnovik;

/// <summary>Sổ vật liệu của dự án (materialV2) + cầu nối id ↔ tên.</summary>
public static class ProjectMats
{
    public const string Rel = "beltarixMat@";
    /// <summary>
    /// Matches a lowercase m followed by 8 to 13 lowercase letters or digits; LooksLikeId uses it
    /// to tell an unknown id apart from a plain name.
    /// </summary>
    private static readonly Regex IdLike = new(@"^m[0-9a-z]{8,13}$", RegexOptions.Compiled);

    private static readonly object Gate = new();
    private static string? _docSeen;
    private static List<MatDefV2> _list = new();
    private static Dictionary<string, MatDefV2> _byId = new(StringComparer.Ordinal);
    private static Dictionary<string, MatDefV2> _byName = new(StringComparer.Ordinal);

    public static bool LooksLikeId(string? s) => s != null && IdLike.IsMatch(s);

    /// <summary>
    /// When set, DocSource and DocSink replace PlanStore as the read and write side of the book.
    /// </summary>
    public static Func<string>? DocSource { get; set; }
    public static Func<string, bool>? DocSink { get; set; }

    public static string Doc() => DocSource != null ? DocSource() : PlanStore.Doc(Rel);

    // cache sổ theo nguồn: chuỗi đọc được đổi → đọc lại; chuỗi y nguyên thì dùng sẵn.
    private static void Sync()
    {
        var doc = Doc();
        lock (Gate)
        {
            // The reference test is a cheap shortcut, and equal content also skips the reparse, so
            // setting _docSeen to null is what forces the next Sync to rebuild.
            if (ReferenceEquals(doc, _docSeen) || doc == _docSeen) return;
            _docSeen = doc;
            _list = MatSchemaV2.ReadLibrary(doc);
            _byId = new(StringComparer.Ordinal);
            _byName = new(StringComparer.Ordinal);
            foreach (var m in _list)
            {
                // TryAdd keeps the first material for a repeated id or normalised name, so later
                // duplicates cannot be reached by lookup.
                _byId.TryAdd(m.Id, m);
                _byName.TryAdd(MatJs.Norm(m.Name), m);
            }
        }
    }

    internal static IReadOnlyList<MatDefV2> All()
    {
        Sync();
        // Sync swaps in a new list rather than changing the old one, so the returned instance
        // stays as it was read.
        lock (Gate) return _list;
    }

    internal static MatDefV2? Get(string id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        Sync();
        lock (Gate) return _byId.TryGetValue(id, out var m) ? m : null;
    }

    /// <summary>Giá trị là id của một vật liệu trong sổ?</summary>
    public static bool IsId(string v) => Get((v ?? "").Trim()) != null;

    public static string? IdOfName(string name)
    {
        var key = MatJs.Norm(name);
        if (key.Length == 0) return null;
        Sync();
        lock (Gate) return _byName.TryGetValue(key, out var m) ? m.Id : null;
    }

    /// <summary>Id hoặc tên → vật liệu trong sổ.</summary>
    internal static MatDefV2? Find(string v)
    {
        var t = (v ?? "").Trim();
        if (t.Length == 0) return null;
        // The value is tried as an id first, then normalised with MatJs.Norm as a name whose id is
        // looked up again.
        return Get(t) ?? (IdOfName(t) is { } id ? Get(id) : null);
    }

    /// <summary>Id → tên vật liệu; id không có trong sổ → ""; giá trị khác giữ nguyên.</summary>
    public static string NameOf(string v)
    {
        var t = (v ?? "").Trim();
        if (t.Length == 0) return "";
        // A known id gives its name, an id-shaped value such as m12345678 that is not in the book
        // gives "", and any other text is returned unchanged.
        return Get(t)?.Name ?? (LooksLikeId(t) ? "" : t);
    }

    public static string ShowOf(object? v)
    {
        // A non-string value becomes null, which NameOf turns into "", so it gets the unassigned
        // label.
        var n = NameOf(v as string);
        return n is { Length: > 0 } ? n : "Chưa gán";
    }

    /// <summary>
    /// Layer uses take a shade derived from fn; every other use gets one fixed colour.
    /// </summary>
    public static string ShadeFor(MatUse use, string? fn = null) => use == MatUse.Layer ? MatJs.LayerShadeOf(fn) : "#b9b5ad";

    public static string? RefOf(string v, MatUse use, string? fn = null)
    {
        var id = (v ?? "").Trim();
        if (id.Length == 0) return "";
        if (Get(id) != null) return id; // id thật của sổ
        if (IdOfName(id) is { } known) return known;
        var got = Ensure(new[] { new MatNeed { Name = id, FromLib = true, Shade = ShadeFor(use, fn) } }, out _);
        // Null when Ensure fails or does not return exactly one non-empty id.
        return got.Count == 1 && got[0].Length > 0 ? got[0] : null;
    }

    /// <summary>Kéo vật liệu từ thư viện vào dự án, trả id.</summary>
    public static string? EnsureLib(string libKey)
    {
        if (string.IsNullOrWhiteSpace(libKey)) return null;
        var got = Ensure(new[] { new MatNeed { LibKey = libKey } }, out _);
        return got.Count == 1 && got[0].Length > 0 ? got[0] : null;
    }

    /// <summary>Lý do lần nhập gần nhất không dùng được (null = thành công).</summary>
    public static string? LastError { get; private set; }

    /// <summary>Đảm bảo các vật liệu cần dùng có trong sổ dự án rồi ghi lại sổ. <paramref name="made"/> = vật liệu vừa được tạo. Lỗi thì trả chuỗi rỗng cho mỗi yêu cầu.</summary>
    public static List<string> Ensure(IReadOnlyList<MatNeed> needs, out List<(string Id, string Name, string Lib)> made)
    {
        made = new();
        LastError = null;
        // An empty request returns at once without reading or writing the document.
        if (needs.Count == 0) return new();
        var r = MatJs.Ensure(Doc(), needs);
        if (r.Error != null)
        {
            LastError = r.Error;
            return needs.Select(_ => "").ToList();
        }
        // A null r.Doc means nothing had to be created, so nothing is written, made stays empty
        // and the ids are returned as they are.
        if (r.Doc != null)
        {
            // A failed write gives every need "", the same as the error path.
            if (!Write(r.Doc)) { LastError = "Chưa mở dự án: không ghi được vật liệu."; return needs.Select(_ => "").ToList(); }
            made = r.Made;
            // The written document is remembered so these definitions can be restored if a later
            // page document drops them.
            Remember(r.Doc, r.Made.Select(m => m.Item1));
        }
        return r.Ids;
    }

    /// <summary>Ghi sổ về nguồn; ghi được thì bỏ cache để lần sau đọc lại.</summary>
    private static bool Write(string json)
    {
        var ok = DocSink != null ? DocSink(json) : PlanStore.SetPageDoc(Rel, json);
        // Clearing _docSeen makes the next Sync reparse the source.
        if (ok) lock (Gate) _docSeen = null;
        return ok;
    }

    // Sổ trên trang đổi: vật liệu vừa tạo (còn trong HealWindow) mà không còn trong sổ mới thì thêm lại.
    internal static void PageDocChanged(string? json)
    {
        List<MadeMat> live;
        lock (Gate)
        {
            _docSeen = null;
            _made.RemoveAll(x => DateTime.UtcNow - x.At > HealWindow);
            if (_made.Count == 0 || string.IsNullOrEmpty(json)) return;
            // Presence is a plain substring test on the quoted id, so the id appearing anywhere in
            // the JSON counts as present.
            live = _made.Where(x => !json!.Contains("\"" + x.Id + "\"", StringComparison.Ordinal)).ToList();
        }
        if (live.Count == 0) return;
        try
        {
            if (JsonNode.Parse(json!) is not JsonObject root || root["mats"] is not JsonArray mats) return;
            // Only documents whose v field is 2 are patched.
            if (root["v"] is not JsonValue v || !v.TryGetValue<int>(out var ver) || ver != 2) return; // không phải v2 → không ghi đè
            foreach (var m in live) mats.Add(m.Def.DeepClone());
            Write(root.ToJsonString(EvnovikLayerSet.JsonOpt));
        }
        catch (Exception)
        {
        }
    }

    private static void Remember(string? docV2, IEnumerable<string> ids)
    {
        var set = new HashSet<string>(ids, StringComparer.Ordinal);
        if (set.Count == 0) return;
        try
        {
            // Each matching object is deep-cloned, so the stored definition does not change with
            // later edits to the parsed tree.
            if (JsonNode.Parse(docV2!)?["mats"] is not JsonArray mats) return;
            lock (Gate)
            {
                _made.RemoveAll(x => DateTime.UtcNow - x.At > HealWindow);
                foreach (var n in mats) if (n is JsonObject o && o["id"]?.GetValue<string>() is { } id && set.Contains(id))
                    _made.Add(new MadeMat(id, o.DeepClone(), DateTime.UtcNow));
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Maps a material's class key to its group label in the editor; an unknown class gets an empty
    /// group.
    /// </summary>
    private static readonly Dictionary<string, string> ClassName = new(StringComparer.Ordinal)
    {
        ["concrete"] = "Bê tông", ["rc"] = "Bê tông cốt thép", ["brick"] = "Gạch xây", ["plaster"] = "Vữa, sơn, trát",
        ["tile"] = "Gạch lát, ốp", ["stone"] = "Đá", ["metal"] = "Kim loại", ["wood"] = "Gỗ",
        ["glass"] = "Kính", ["gypsum"] = "Thạch cao", ["insulation"] = "Cách nhiệt", ["soil"] = "Đất",
        ["sand"] = "Cát", ["gravel"] = "Đá dăm, sỏi", ["asphalt"] = "Bê tông nhựa", ["plastic"] = "Nhựa, cao su",
        ["fabric"] = "Vải, lưới", ["grass"] = "Cỏ", ["water"] = "Nước", ["roof"] = "Mái lợp", ["generic"] = "Chung",
    };

    private sealed record MadeMat(string Id, JsonNode Def, DateTime At);
    private static readonly List<MadeMat> _made = new();
    private static readonly TimeSpan HealWindow = TimeSpan.FromSeconds(30);

    public static Task<(List<ProjectMat> project, List<ProjectMat> lib)> LoadAsync()
    {
        var l = new List<ProjectMat>();
        var lib2 = new List<ProjectMat>();
        try
        {
            var seenLib = new HashSet<string>(StringComparer.Ordinal);
            foreach (var m in All())
            {
                // Repeated ids in the book are listed only once.
                if (l.Any(x => x.Id == m.Id)) continue;
                l.Add(new ProjectMat
                {
                    Id = m.Id,
                    Name = m.Name,
                    Color = m.ShadedColor,
                    Group = ClassName.TryGetValue(m.Class, out var g) ? g : "",
                });
                // Library keys already pulled into the project are collected so the library list
                // can leave them out.
                if (m.Lib.Length > 0) seenLib.Add(m.Lib);
            }
            foreach (var (key, name, grp, color) in MatJs.Library())
            {
                if (key.Length == 0 || name.Length == 0 || seenLib.Contains(key)) continue;
                lib2.Add(new ProjectMat { Name = name, Color = color, Group = grp, LibKey = key });
            }
            // Only the project list is sorted, by current culture; the library list keeps the
            // order of MatJs.Library.
            l.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCulture));
        }
        catch (Exception) { }
        // If an exception is thrown, whatever was built so far is returned as an already completed
        // task.
        return Task.FromResult((l, lib2));
    }
}
