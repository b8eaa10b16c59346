namespace GalvoFen.Types;

/// <summary>State HOST forward-apply/forward-remove (set <c>*ById</c> + ghi đè tham số).</summary>
public sealed class HostTypeState
{
    public string Id { get; init; } = "";
    public Dictionary<string, string> Ids { get; init; } = new(StringComparer.Ordinal);
    public Dictionary<string, object?> Fields { get; init; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Order-insensitive: both maps must have the same key count and every key must match. Ids
    /// compare as strings, and Fields use Equals, so boxed numbers compare by value.
    /// </summary>
    public bool SameAs(HostTypeState o)
        => Id == o.Id
            && Ids.Count == o.Ids.Count && Ids.All(kv => o.Ids.TryGetValue(kv.Key, out var v) && v == kv.Value)
            && Fields.Count == o.Fields.Count && Fields.All(kv => o.Fields.TryGetValue(kv.Key, out var v) && Equals(v, kv.Value));
}

/// <summary>
/// Thống kê dùng loại — bất biến, width-neutral: từng dòng (số lượng, chữ) giữ nguyên,
/// chỉ hiển thị/sắp bên khung Chọn loại tự nhìn. Từ builder duy nhất <see cref="Of"/>.
/// </summary>
public readonly struct TypeUses
{
    private readonly (string Word, int N)[]? _parts;
    private TypeUses((string Word, int N)[] parts) => _parts = parts;

    public static TypeUses None => default;

    /// <summary>Gộp (chữ, số) từng có (bỏ 0), cộng trùng chữ, sắp theo thứ bậc nguồn (loại đất 1 → 2, …).</summary>
    public static TypeUses Of(IEnumerable<(string Word, int N)> counts)
    {
        // Counts are merged per word with ordinal keys, so words differing only in case stay
        // separate.
        var acc = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var (w, n) in counts)
        {
            // Zero counts and blank words are dropped, so they never show in Text.
            if (n == 0 || string.IsNullOrEmpty(w)) continue;
            acc[w] = acc.TryGetValue(w, out var cur) ? cur + n : n;
        }
        if (acc.Count == 0) return default;
        // Re-filter because counts of opposite sign can sum to zero. For example, ("hố",2) and
        // ("hố",-2) leave nothing and give None.
        var sorted = acc.Where(kv => kv.Value != 0)
            .Select(kv => (kv.Key, kv.Value))
            .OrderBy(p => TypeSources.WordRank(p.Key)).ThenBy(p => p.Key, StringComparer.Ordinal).ToArray();
        return sorted.Length == 0 ? default : new TypeUses(sorted);
    }

    /// <summary>Các cụm (chữ, số) — dùng cho đường truyền cũ.</summary>
    public IReadOnlyList<(string Word, int N)> Parts => _parts ?? Array.Empty<(string, int)>();
    /// <summary>Số lượng của chữ này trong bộ đếm (0 nếu không có).</summary>
    public int Count(string word)
    {
        // A default value has null parts and counts as unused. Words are unique after Of, so the
        // first match is the only one.
        var parts = _parts;
        if (parts == null) return 0;
        foreach (var (w, n) in parts) if (w == word) return n;
        return 0;
    }
    /// <summary>Gộp hai bộ đếm (residual UI ∪ strip).</summary>
    public TypeUses Plus(TypeUses o) => Of(Parts.Concat(o.Parts));
    /// <summary>Tổng số đối tượng đang dùng (mọi chữ).</summary>
    public int Total => _parts == null ? 0 : _parts.Sum(p => p.N);
    /// <summary>Dạng pill trên danh sách: tách bullet ở layout.</summary>
    public string Text => Total == 0 ? "chưa dùng" : string.Join(", ", Parts.Select(p => p.N + " " + p.Word));
    /// <summary>Dạng dòng header Thuộc tính (đã khoá).</summary>
    public string Line => Total == 0 ? "Chưa dùng" : "Đang dùng cho " + Text;
}

/// <summary>So tên có số: so từng cụm,
/// cụm có số theo giá trị số, cụm chữ theo văn hoá vi-VN/IgnoreCase:
/// "t100" đứng trước "t200" dù chuỗi đảo ngược.</summary>
public sealed class NaturalNameComparer : IComparer<string?>
{
    public static readonly NaturalNameComparer Instance = new();
    private static readonly System.Globalization.CompareInfo Cmp
        = System.Globalization.CultureInfo.GetCultureInfo("vi-VN").CompareInfo;

    public int Compare(string? a, string? b)
    {
        // Null sorts like an empty string.
        a ??= ""; b ??= "";
        int p1 = 0, p2 = 0, len1 = a.Length, len2 = b.Length, span1, span2;
        while (p1 < len1 && p2 < len2)
        {
            bool d1 = char.IsDigit(a[p1]), d2 = char.IsDigit(b[p2]);
            int s1 = p1, s2 = p2;
            if (d1 && d2)
            {
                while (p1 < len1 && char.IsDigit(a[p1])) p1++;
                while (p2 < len2 && char.IsDigit(b[p2])) p2++;
                // Leading zeros are trimmed, so "007" and "7" are equal numerically.
                string da = a.Substring(s1, p1 - s1).TrimStart('0');
                string db = b.Substring(s2, p2 - s2).TrimStart('0');
                // Digit runs are compared by length and then ordinally, so long runs never
                // overflow. For example, "t9" < "t10" because length 1 < 2.
                int c = da.Length == db.Length ? string.CompareOrdinal(da, db) : da.Length.CompareTo(db.Length);
                if (c != 0) return c;
                continue;
            }
            while (p1 < len1 && !char.IsDigit(a[p1])) p1++;
            while (p2 < len2 && !char.IsDigit(b[p2])) p2++;
            // A text run ends at the next digit, so "t" in "t100" is compared against "t" in
            // "t200".
            int cmp = Cmp.Compare(a.Substring(s1, p1 - s1), b.Substring(s2, p2 - s2), System.Globalization.CompareOptions.IgnoreCase);
            if (cmp != 0) return cmp;
            // Reached only when one text run is empty but the culture compare still says equal.
            // The shorter run sorts first.
            if (p1 == s1 || p2 == s2) return (p1 - s1).CompareTo(p2 - s2); // tiền tố (theo sau có số) đứng trước
        }
        // Once one side is used up, the one with less left over sorts first. For example, "a1" <
        // "a1b". Names such as "a007" and "a7" compare as 0.
        span1 = len1 - p1; span2 = len2 - p2;
        return span1.CompareTo(span2);
    }
}
