using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace GalvoFen.Marks;

/// <summary>Thứ tự cắm của một nhóm: số + <b>loại của NHÓM</b> (snapshot lúc cắm). Giữ loại ở đây
/// để còn so được với loại <i>hiện tại</i> — đổi loại thì được cấp số mới.</summary>
public sealed class MarkSeq
{
    /// <summary>Số dãy trong nhóm ấy.</summary>
    public int N { set; get; }

    /// <summary>Loại của nhóm tại lúc cắm ("" nếu chưa loại). So với loại hiện tại để biết còn thuộc nhóm không.</summary>
    public string G { set; get; } = "";
}

/// <summary>
/// Mã TỰ SINH cho HẠNG MỤC (SiteItem/SiteRoute/SiteRoad): mã loại + "-" + số thứ tự.
///
/// <para><b>Khoá dãy = LOẠI</b>: hạng mục có <c>TypeId</c> ⇒ nhóm theo loại ấy; không có ⇒ theo loại thô.
/// Các nhóm có cùng mã loại dùng chung một dãy số.</para>
///
/// Quy ước key:
///   site:  · SiteItem.Id
///   route: · SiteRoute.Id
///   road:  · SiteRoad.Id
/// </summary>
public static class InstMarkSeq
{
    /// <summary>
    /// Key prefixes keep items, routes and roads in one seq dictionary without Id collisions; Prune
    /// and IsSiteKey rely on them.
    /// </summary>
    public const string ItemPrefix = "site:";
    public const string RoutePrefix = "route:";
    public const string RoadPrefix = "road:";
    /// <summary>Cấu kiện (Element) — dãy riêng, độc lập với dãy hạng mục.</summary>
    public const string ElemPrefix = "el:";

    /// <summary>Ghép mã hiển thị "{mã loại}-{n}"; "" nếu chưa có mã loại hoặc số không hợp lệ.</summary>
    public static string Format(string typeMark, int n)
    {
        var tm = (typeMark ?? "").Trim();
        // Example: Format(" B ", 3) gives "B-3"; an empty type mark or n of 0 or less gives "".
        return tm.Length != 0 && n > 0 ? tm + "-" + n.ToString(CultureInfo.InvariantCulture) : "";
    }

    /// <summary>Key thuộc hạng mục (site:/route:/road:).</summary>
    public static bool IsSiteKey(string k) =>
        !string.IsNullOrEmpty(k) && (k.StartsWith(ItemPrefix, StringComparison.Ordinal)
                                     || k.StartsWith(RoutePrefix, StringComparison.Ordinal)
                                     || k.StartsWith(RoadPrefix, StringComparison.Ordinal));

    /// <summary>Nhóm của hạng mục: có loại ⇒ "t:{TypeId}"; không ⇒ "l:{Lib}".</summary>
    public static string GroupOf(Anim4D.SiteItem it) =>
        !string.IsNullOrWhiteSpace(it.TypeId) ? "t:" + it.TypeId : "l:" + it.Lib;
    /// <summary>Tuyến: có loại ⇒ "t:{TypeId}"; không ⇒ "r:{Type}".</summary>
    public static string GroupOf(Anim4D.SiteRoute r) =>
        !string.IsNullOrWhiteSpace(r.TypeId) ? "t:" + r.TypeId : "r:" + r.Type;
    /// <summary>Đường: có loại ⇒ "t:{TypeId}"; không ⇒ "d:{Type}".</summary>
    public static string GroupOf(Anim4D.SiteRoad d) =>
        !string.IsNullOrWhiteSpace(d.TypeId) ? "t:" + d.TypeId : "d:" + d.Type;

    /// <summary>Danh sách (key, nhóm) của mọi hạng mục theo thứ tự: hạng mục, tuyến, đường.
    /// Bỏ qua Id rỗng và key trùng.</summary>
    public static List<(string key, string group)> Objects(Anim4D.SiteLayoutDoc doc)
    {
        var list = new List<(string key, string group)>();
        if (doc == null) return list;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        void Add(string key, string g)
        {
            // The first occurrence wins, so a repeated Id keeps the group of its earliest entry.
            if (seen.Add(key)) list.Add((key, g));
        }
        foreach (var it in doc.Items ?? new List<Anim4D.SiteItem>())
            if (it != null && !string.IsNullOrEmpty(it.Id)) Add(ItemPrefix + it.Id, GroupOf(it));
        foreach (var r in doc.Routes ?? new List<Anim4D.SiteRoute>())
            if (r != null && !string.IsNullOrEmpty(r.Id)) Add(RoutePrefix + r.Id, GroupOf(r));
        foreach (var d in doc.Roads ?? new List<Anim4D.SiteRoad>())
            if (d != null && !string.IsNullOrEmpty(d.Id)) Add(RoadPrefix + d.Id, GroupOf(d));
        return list;
    }

    /// <summary>Số thứ tự trong mark dạng "{tm}-{n}" (không phân biệt hoa thường); 0 nếu không đúng dạng.</summary>
    private static int TypedNo(string mark, string tm)
    {
        var s = (mark ?? "").Trim();
        // The input must be at least the type mark, a dash and one digit; "B-" gives 0.
        if (tm.Length == 0 || s.Length <= tm.Length + 1) return 0;
        if (!s.StartsWith(tm + "-", StringComparison.OrdinalIgnoreCase)) return 0;
        // NumberStyles.None rejects signs, spaces and separators, so "B-+3" and "B- 3" give 0.
        if (!int.TryParse(s.AsSpan(tm.Length + 1), NumberStyles.None, CultureInfo.InvariantCulture, out var n) || n <= 0)
            return 0;
        return n;
    }

    /// <summary>Cấp số cho các key chưa có số hoặc đã đổi nhóm, nối tiếp số lớn nhất của dãy.
    /// Trả số key được cấp.</summary>
    public static int Fill(IReadOnlyList<(string key, string group)> objs,
                           Dictionary<string, MarkSeq> seq,
                           Func<string, string> markOf = null,
                           IReadOnlyDictionary<string, string> typed = null)
    {
        // A key needs a number when it has none, its N is not positive, or its stored group
        // differs from its current group; a changed group gets a fresh number.
        var todo = objs.Where(o => !seq.TryGetValue(o.key, out var s) || s == null || s.N <= 0
                                 || !string.Equals(s.G, o.group, StringComparison.Ordinal)).ToList();
        if (todo.Count == 0) return 0;
        var tmCache = new Dictionary<string, string>(StringComparer.Ordinal);
        var max = new Dictionary<string, int>(StringComparer.Ordinal);
        var typedTypes = new HashSet<string>(StringComparer.Ordinal);
        string MarkTypeOf(string g)
        {
            if (!tmCache.TryGetValue(g, out var v))
            {
                // A failing or null markOf callback counts as no type mark, so that group numbers
                // in its own pool.
                try { v = (markOf?.Invoke(g) ?? "").Trim(); } catch { v = ""; }
                tmCache[g] = v;
            }
            return v;
        }
        string PoolKey(string g)
        {
            var tm = MarkTypeOf(g);
            // Groups sharing a type mark share one pool regardless of case: "b" and "B" both map
            // to "m:B". Groups without a mark each get their own "g:" pool.
            return tm.Length > 0 ? "m:" + tm.ToUpperInvariant() : "g:" + g;
        }
        void Raise(string pool, int n)
        {
            if (n <= 0) return;
            if (!max.TryGetValue(pool, out var cur) || n > cur) max[pool] = n;
        }
        // NỀN: số đã cấp của các key không cần cấp lại.
        var todoKeys = new HashSet<string>(todo.Select(o => o.key), StringComparer.Ordinal);
        // Existing numbers are read first so new numbers continue after them instead of reusing
        // them. Keys being renumbered are excluded so their old numbers do not push the maximum
        // up.
        foreach (var kv in seq)
            if (kv.Value != null && kv.Value.N > 0 && !string.IsNullOrEmpty(kv.Value.G) && !todoKeys.Contains(kv.Key))
                Raise(PoolKey(kv.Value.G), kv.Value.N);
        // Mark nhập thủ công đúng dạng dãy ("B-3") nâng số lớn nhất của dãy đó.
        if (typed != null)
        {
            // Only type marks in use by current objects are checked, with case-insensitive dedup,
            // so typed marks for unknown types have no effect.
            foreach (var type in objs.Select(o => MarkTypeOf(o.group)).Where(t => t.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase))
                typedTypes.Add(type);
            foreach (var kv in typed)
            {
                if (string.IsNullOrWhiteSpace(kv.Value)) continue;
                // Example: typed "b-7" while the pool's highest number is 4 means the next key
                // gets 8.
                foreach (var t in typedTypes) { var n1 = TypedNo(kv.Value, t); if (n1 > 0) Raise("m:" + t.ToUpperInvariant(), n1); }
            }
        }
        foreach (var o in todo)
        {
            var pool = PoolKey(o.group);
            var n = (max.TryGetValue(pool, out var m0) ? m0 : 0) + 1;
            max[pool] = n;
            seq[o.key] = new MarkSeq { G = o.group, N = n };
        }
        return todo.Count;
    }

    /// <summary>Bỏ khỏi seq các key cấu kiện (<see cref="ElemPrefix"/>) không còn trong <paramref name="liveKeys"/>.
    /// Trả số key đã bỏ.</summary>
    public static int PruneElems(IEnumerable<string> liveKeys, Dictionary<string, MarkSeq> seq)
    {
        var live = new HashSet<string>(liveKeys, StringComparer.Ordinal);
        // Only "el:" keys are affected; site keys are handled by Prune, so each list prunes
        // without touching the other's numbers.
        var drop = seq.Keys.Where(k => k.StartsWith(ElemPrefix, StringComparison.Ordinal) && !live.Contains(k)).ToList();
        foreach (var k in drop) seq.Remove(k);
        return drop.Count;
    }

    /// <summary>Bỏ khỏi seq các key hạng mục đã xoá (không còn trong <paramref name="liveKeys"/>).
    /// Trả số key đã bỏ.</summary>
    public static int Prune(IEnumerable<string> liveKeys, Dictionary<string, MarkSeq> seq)
    {
        var live = new HashSet<string>(liveKeys, StringComparer.Ordinal);
        // Only site, route and road keys are removed; element keys and unknown prefixes are left
        // in place.
        var drop = seq.Keys.Where(k => IsSiteKey(k) && !live.Contains(k)).ToList();
        foreach (var k in drop) seq.Remove(k);
        return drop.Count;
    }
}
