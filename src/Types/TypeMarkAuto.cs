using System.Globalization;

namespace GalvoFen.Types;

/// <summary>Đánh Ký hiệu cho Loại theo vùng của họ (<see cref="MarkZones"/>) hoặc theo tiền tố chữ của họ.
/// Ký hiệu không trùng trong <b>cả danh mục</b>, không chỉ trong từng bản vẽ.</summary>
public static class TypeMarkAuto
{
    /// <summary>Mã vùng của họ — tra <see cref="MarkZones"/> — 0 = họ không có vùng.</summary>
    public static int ZoneOf(string family) => MarkZones.ZoneOf(family);

    /// <summary>Mã vùng của cả Loại (tra <see cref="MarkZones"/>). Cho cả đánh tự động lẫn kiểm tra trùng.</summary>
    public static int ZoneOfType(TypeDef t) => MarkZones.ZoneOfType(t);

    /// <summary>Tiền tố chữ của họ nếu có (<see cref="FamilyDef.MarkPrefix"/>): Ký hiệu khi đó là tiền tố + số thứ tự «1…n».</summary>
    public static string PrefixOf(string family) => !string.IsNullOrEmpty(family) ? TypeFamilies.Get(family)?.MarkPrefix ?? "" : "";

    /// <summary>Họ có Ký hiệu trong danh mục không (có vùng, thuộc thư viện hoặc có tiền tố).</summary>
    public static bool Handles(string family) => ZoneOf(family) > 0 || MarkZones.IsLib(family) || PrefixOf(family).Length > 0;

    /// <summary>Ký hiệu theo vùng là «Mã vùng + chữ»: số thứ tự 0 → A, 25 → Z, 26 → AA…</summary>
    public static string Code(int zone, int index)
    {
        var letters = "";
        // Bijective base-26 with no zero digit: index 0 gives n=1 → "A", index 25 gives n=26 →
        // "Z", index 26 gives n=27 → "AA". Negative indexes are clamped to "A".
        for (var n = Math.Max(0, index) + 1; n > 0; n = (n - 1) / 26)
        {
            var r = (n - 1) % 26;
            letters = (char)('A' + r) + letters;
        }
        return zone.ToString(CultureInfo.InvariantCulture) + letters;
    }

    /// <summary>
    /// Comparison key for marks: trimmed and upper-cased, so " 3a" and "3A" count as the same mark.
    /// </summary>
    public static string KeyOf(string? s) => (s ?? "").Trim().ToUpperInvariant();

    /// <summary>Id của mọi Loại đang được bản vẽ dùng ở các họ có Ký hiệu. «allow» lọc họ tham gia.</summary>
    static HashSet<string> InUse(IEnumerable<ITypeHost> hosts, Func<string, bool>? allow)
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        foreach (var host in hosts)
        foreach (var f in TypeCore.ActiveFamilies(host))
        {
            // Families without a zone, library membership or prefix never receive a mark, so their
            // types are never added here.
            if (!Handles(f.Id)) continue;
            if (allow != null && !allow(f.Id)) continue;
            var id = TypeCore.GetTypeId(host, f.Id);
            // A null id means the host has no type chosen for that family, and it is skipped.
            if (id != null) set.Add(id);
        }
        return set;
    }

    /// <summary>Các loại được cấp mã, theo thứ tự: họ theo vùng trước, họ có tiền tố sau → vùng → tiền tố → số đếm trong vùng → tên → Id Loại.</summary>
    static List<TypeDef> Ordered(IEnumerable<TypeDef> list) =>
        list.Select(t => (t, zone: ZoneOfType(t), pre: PrefixOf(t.Family), ord: MarkZones.OrderOfType(t)))
            .Where(x => x.zone > 0 || x.pre.Length > 0).OrderBy(x => x.pre.Length > 0 ? 1 : 0).ThenBy(x => x.zone).ThenBy(x => x.pre, StringComparer.Ordinal)
            .ThenBy(x => x.ord).ThenBy(x => x.t.Name, NaturalNameComparer.Instance).ThenBy(x => x.t.Id, StringComparer.Ordinal).Select(x => x.t).ToList();

    /// <summary>
    /// Each type gets the lowest free code in its own sequence, and that code is reserved in "used"
    /// before the next type is processed. Sharing one set this way keeps marks unique across the
    /// whole list.
    /// </summary>
    static void Assign(List<TypeDef> todo, HashSet<string> used)
    {
        foreach (var t in todo)
        {
            var zone = ZoneOfType(t);
            var i = 0; string code;
            var pre = PrefixOf(t.Family);
            // The prefix sequence starts at 1 (prefix "C" gives C1, C2, …), and the zone sequence
            // starts at A. The loop stops after 100000 tries, so the code from the last try is
            // taken even if it is already used.
            do { code = pre.Length > 0 ? pre + (i + 1).ToString(CultureInfo.InvariantCulture) : Code(zone, i); i++; } while (used.Contains(KeyOf(code)) && i < 100000);
            used.Add(KeyOf(code));
            t.TypeMark = code;
        }
    }

    /// <summary>Cấp Ký hiệu cho Loại đang có trong bản vẽ mà CHƯA có (Ký hiệu đã có giữ nguyên, tránh trùng).</summary>
    public static bool Fill(IEnumerable<ITypeHost> hosts, List<TypeDef> types, ISet<string>? reserved = null, Func<string, bool>? allow = null)
    {
        var inUse = InUse(hosts, allow);
        // Returns false without changes when no drawing uses a marked family.
        if (inUse.Count == 0) return false;
        var todo = Ordered(types.Where(t => string.IsNullOrWhiteSpace(t.TypeMark) && inUse.Contains(t.Id) && (allow == null || allow(t.Family))));
        if (todo.Count == 0) return false;
        // Existing marks on every type, including types not in drawings, block their codes so new
        // marks cannot collide with them.
        var used = new HashSet<string>(types.Where(t => !string.IsNullOrWhiteSpace(t.TypeMark)).Select(t => KeyOf(t.TypeMark!)), StringComparer.Ordinal);
        // Reserved codes are blocked too; they are compared with the same trimmed, upper-cased
        // key.
        if (reserved != null) foreach (var r in reserved) used.Add(KeyOf(r));
        Assign(todo, used);
        return true;
    }

    /// <summary>"Cấp lại toàn bộ" (chỉ cho Loại đang có trong bản vẽ): xoá mọi Ký hiệu cũ (gồm cả gõ tay) rồi đánh lại theo đúng thứ tự trên. Trả về số loại bị đổi mã.</summary>
    public static int Renumber(IEnumerable<ITypeHost> hosts, List<TypeDef> types, ISet<string>? reserved = null)
    {
        var inUse = InUse(hosts, null);
        var todo = Ordered(types.Where(t => inUse.Contains(t.Id)));
        if (todo.Count == 0) return 0;
        // Old marks are saved before clearing so the count of changed marks can be returned. A
        // missing mark is stored as "" to make the comparison null-safe.
        var olds = todo.ToDictionary(t => t.Id, t => t.TypeMark ?? "", StringComparer.Ordinal);
        var ids = new HashSet<string>(todo.Select(t => t.Id), StringComparer.Ordinal);
        // Types being renumbered are left out of "used", so their old codes can be handed out
        // again. Marks on types not used in any drawing stay fixed and still block their codes.
        var used = new HashSet<string>(types.Where(t => !ids.Contains(t.Id) && !string.IsNullOrWhiteSpace(t.TypeMark)).Select(t => KeyOf(t.TypeMark!)), StringComparer.Ordinal);
        if (reserved != null) foreach (var r in reserved) used.Add(KeyOf(r));
        // All marks are cleared before assigning, because Assign does not skip types that already
        // have a mark.
        foreach (var t in todo) t.TypeMark = null;
        Assign(todo, used);
        // A type that gets its old code back is not counted.
        return todo.Count(t => !string.Equals(olds[t.Id], t.TypeMark, StringComparison.Ordinal));
    }

    /// <summary>Nhóm Loại trùng Ký hiệu (so khóa). (Ký hiệu, [Loại]) — để xác nhận trước khi đánh lại.</summary>
    public static List<(string Symbol, List<TypeDef> Types)> Duplicates(IEnumerable<TypeDef> types) =>
        types.Where(t => !string.IsNullOrWhiteSpace(t.TypeMark)).GroupBy(t => KeyOf(t.TypeMark), StringComparer.Ordinal)
            .Where(g => g.Count() > 1).OrderBy(g => g.Key, StringComparer.Ordinal).Select(g => (g.First().TypeMark!.Trim(), g.ToList())).ToList();
}
