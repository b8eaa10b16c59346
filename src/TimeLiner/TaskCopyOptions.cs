using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace GalvoFen.TimeLiner;

/// <summary>
/// Tùy chọn cho lệnh Copy task. Ghi nhớ lựa chọn cuối theo từng phiên (static).
/// </summary>
public sealed class TaskCopyOptions
{
    /// <summary>
    /// These are defaults for IncrementKeywords, separated by semicolons in the format
    /// ParseKeywords accepts.
    /// </summary>
    public const string DefaultKeywords = "tầng; sàn; lầu; đợt; đoạn; phân khu; khu; block; zone; level; floor";

    /// <summary>Số bản copy (1..).</summary>
    public int Copies { get; set; } = 1;
    /// <summary>Copy cả các task con cháu.</summary>
    public bool IncludeChildren { get; set; } = true;

    /// <summary>
    /// The same text mode enum is also used for predecessors through PredMode.
    /// </summary>
    public TaskCopyTextMode NameMode { get; set; } = TaskCopyTextMode.AutoIncrement;
    public int IncrementStep { get; set; } = 1;
    public string IncrementKeywords { get; set; } = DefaultKeywords;
    /// <summary>Khi không khớp keyword nào: tăng số cuối cùng gặp trong tên.</summary>
    public bool IncrementFallbackLastNumber { get; set; } = true;
    public bool NameFromTarget { get; set; } = true;

    public bool CopyDuration { get; set; } = true;
    public bool CopyStart { get; set; } = true;
    public bool CopyFinish { get; set; }

    public TaskCopyDateMode DateMode { get; set; } = TaskCopyDateMode.Follow;
    /// <summary>
    /// The number of days to shift each copy, used together with DateMode.
    /// </summary>
    public int ShiftDays { get; set; } = 7;
    public int GapDays { get; set; }

    public bool CopyPredecessors { get; set; } = true;
    public TaskCopyTextMode PredMode { get; set; } = TaskCopyTextMode.AutoIncrement;

    public bool CopyLabor { get; set; } = true;
    public bool CopyCost { get; set; } = true;
    public bool CopyEstimateLinks { get; set; }
    public bool CopyNotes { get; set; } = true;

    public bool CopyAppearance { get; set; } = true;
    public bool CopyActualDates { get; set; }
    public bool CopyProgress { get; set; }

    public bool InsertAtEnd { get; set; }

    /// <summary>Lựa chọn cuối, dùng chung cho mọi lần Copy trong phiên.</summary>
    public static TaskCopyOptions Last { get; set; } = new();
}

/// <summary>Helper thuần: tách keyword, tăng số trong tên, sửa WBS.</summary>
public static class TaskCopyText
{
    /// <summary>Tách keyword theo <c>;</c>, <c>,</c> và xuống dòng; cắt khoảng trắng, bỏ đoạn rỗng và đoạn trùng
    /// (không phân biệt hoa thường). Không sắp xếp lại.</summary>
    public static System.Collections.Generic.List<string> ParseKeywords(string? text)
    {
        var list = new System.Collections.Generic.List<string>();
        if (string.IsNullOrWhiteSpace(text)) return list;
        foreach (var part in text.Split(new[] { ';', ',', '\n', '\r' },
                                        StringSplitOptions.RemoveEmptyEntries))
        {
            // Text is normalized to FormC so that precomposed and decomposed Vietnamese letters
            // compare as the same keyword.
            var key = part.Trim().Normalize(System.Text.NormalizationForm.FormC);
            // The duplicate check is linear, which is acceptable for short keyword lists.
            if (key.Length > 0 && !list.Any(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase)))
                list.Add(key);
        }
        return list;
    }

    /// <summary>
    /// Tăng số đứng sau keyword trong tên ("Tầng 3" → "Tầng 4"), giữ zero-padding; số có phần
    /// phân cấp phía sau (như "02.01") không bị đổi. Không khớp keyword nào thì (tuỳ chọn)
    /// tăng số đứng riêng cuối cùng trong tên.
    /// </summary>
    public static string IncrementName(string? name, int add, System.Collections.Generic.IReadOnlyList<string>? keywords, bool fallbackLastNumber)
    {
        if (string.IsNullOrEmpty(name)) return name ?? "";
        // A step of 0 returns the input unnormalized.
        if (add == 0) return name;
        var src = name.Normalize(System.Text.NormalizationForm.FormC);

        if (keywords != null && keywords.Count > 0)
        {
            var ordered = keywords.Select(k => k.Normalize(System.Text.NormalizationForm.FormC))
                                  .OrderByDescending(k => k.Length).ToList();
            var alt = string.Join("|", ordered.Select(Regex.Escape));
            // The number must not be followed by a letter, a digit, or ".digit"/",digit". So "Tầng
            // 3" becomes "Tầng 4", but "Tầng 02.01" is left alone.
            var rx = new Regex(@"(?<![\p{L}\p{N}])(?<kw>" + alt + @")(?<sep>[\s.\-_:#]*)(?<num>\d+)(?![\p{L}\p{N}]|[.,]\d)",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            bool hit = false;
            var replaced = rx.Replace(src, m =>
            {
                // Every keyword occurrence in the name is bumped, not only the first one.
                hit = true;
                return m.Groups["kw"].Value + m.Groups["sep"].Value + Bump(m.Groups["num"].Value, add);
            });
            if (hit) return replaced;
        }
        if (fallbackLastNumber)
        {
            Match? last = null;
            foreach (Match mm in LastNumberRx.Matches(src)) last = mm;
            if (last != null)
            {
                var g = last.Groups["num"];
                // Only the last standalone number changes: with add=1, "Đợt 2 - phần 5" becomes
                // "Đợt 2 - phần 6".
                return src.Substring(0, g.Index) + Bump(g.Value, add) + src.Substring(g.Index + g.Length);
            }
        }
        // When nothing matches, the original string is returned, not the normalized copy.
        return name;
    }

    /// <summary>Lấy số đứng sau keyword khớp đầu tiên (hoặc số đứng riêng cuối cùng trong tên).</summary>
    public static int? ExtractNumber(string? name, System.Collections.Generic.IReadOnlyList<string>? keywords, bool fallbackLastNumber)
    {
        if (string.IsNullOrEmpty(name)) return null;
        var src = name.Normalize(System.Text.NormalizationForm.FormC);
        if (keywords != null && keywords.Count > 0)
        {
            var ordered = keywords.Select(k => k.Normalize(System.Text.NormalizationForm.FormC))
                                  .OrderByDescending(k => k.Length).ToList();
            var alt = string.Join("|", ordered.Select(Regex.Escape));
            var rx = new Regex(@"(?<![\p{L}\p{N}])(?<kw>" + alt + @")(?<sep>[\s.\-_:#]*)(?<num>\d+)(?![\p{L}\p{N}]|[.,]\d)",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            var m = rx.Match(src);
            if (m.Success && long.TryParse(m.Groups["num"].Value, System.Globalization.NumberStyles.None,
                                           System.Globalization.CultureInfo.InvariantCulture, out long kv))
                return (int)System.Math.Min(kv, int.MaxValue);
        }
        if (fallbackLastNumber)
        {
            Match? last = null;
            foreach (Match mm in LastNumberRx.Matches(src)) last = mm;
            if (last != null && long.TryParse(last.Groups["num"].Value, System.Globalization.NumberStyles.None,
                                              System.Globalization.CultureInfo.InvariantCulture, out long lv))
                return (int)System.Math.Min(lv, int.MaxValue);
        }
        return null;
    }

    /// <summary>Cộng <paramref name="add"/> vào chuỗi số (không xuống dưới 0), giữ zero-padding.</summary>
    public static string Bump(string digits, int add)
    {
        // NumberStyles.None rejects signs and spaces. Anything that will not parse is returned
        // unchanged.
        if (!long.TryParse(digits, System.Globalization.NumberStyles.None,
                           System.Globalization.CultureInfo.InvariantCulture, out long value)) return digits;
        var s = System.Math.Max(0L, value + add).ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Padding is kept only when the input has a leading zero: "09"+1 gives "10", "099"+1 gives
        // "100", "10"-1 gives "9". The result never goes below 0, so "5"-10 gives "0".
        return digits.Length > 1 && digits[0] == '0' ? s.PadLeft(digits.Length, '0') : s;
    }

    /// <summary>
    /// Số đứng riêng (không nằm trong mã phân cấp như "02.01" hay "A-3").
    /// </summary>
    private static readonly Regex LastNumberRx =
        new(@"(?<![\p{L}\p{N}.,/\-])(?<num>\d+)(?![\p{L}\p{N}]|[.,]\d)",
            RegexOptions.CultureInvariant);

    /// <summary>
    /// Cộng <paramref name="delta"/> vào cấp <paramref name="level"/> của WBS khi các cấp trước khớp
    /// <paramref name="prefix"/> — WBS "2.3" &amp; prefix "" -> cấp 0; WBS "2.3" &amp; prefix "2" -> cấp 1.
    /// Không khớp thì -> null.
    /// </summary>
    public static string? IncrementWbs(string? wbs, int level, string? prefix, int delta)
    {
        if (string.IsNullOrEmpty(wbs) || level < 0) return null;
        var parts = wbs.Split('.');
        // A level beyond the last segment returns null. For example, "2.3" at level 2 has no
        // segment.
        if (parts.Length <= level) return null;
        string head = level == 0 ? "" : string.Join(".", parts.Take(level));
        // The prefix must equal the joined segments before the level exactly. With "2.3", level 1
        // and prefix "2", a delta of +1 gives "2.4". With level 0 and prefix "", it gives "3.3".
        if (!string.Equals(head, prefix ?? "", StringComparison.Ordinal)) return null;
        if (!int.TryParse(parts[level], System.Globalization.NumberStyles.None,
                          System.Globalization.CultureInfo.InvariantCulture, out int n)) return null;
        // The result is clamped at 0 and padding is not kept, so "2.05"+1 gives "2.6".
        parts[level] = System.Math.Max(0, n + delta).ToString(System.Globalization.CultureInfo.InvariantCulture);
        return string.Join(".", parts);
    }
}
