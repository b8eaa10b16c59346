/*
 * Resolves an already-normalized material-group name to a catalog group code from a fixed seed
 * table, letting caller-supplied overrides take precedence.
 */
using System;
using System.Collections.Generic;

namespace GalvoFen.Services;

/// <summary>
/// Map tên "nhóm vật liệu normalized" sang mã V-code nhóm của catalog.
/// Tra cục bộ, không phụ thuộc DB; giá trị override lúc chạy (nếu có) được ưu tiên hơn bảng seed.
/// </summary>
public static class VCodeGroupMap
{
    /// <summary>
    /// Several spellings map to one code; keys are compared ignoring case only, so input must
    /// already be accent-free, with single spaces, to match.
    /// </summary>
    private static readonly Dictionary<string, string> _seed = new(StringComparer.OrdinalIgnoreCase)
    {
        ["xi mang"] = "V01",
        ["gach xi mang cot lieu"] = "V22",
        ["cat"] = "V11",
        ["cat xay dung"] = "V11",
        ["da xay dung"] = "V12",
        ["da"] = "V12",
        ["cap phoi"] = "V14",
        ["cap phoi da dam"] = "V14",
        ["gach"] = "V21",
        ["gach xay"] = "V21",
        ["gach xay (gach nung)"] = "V21",
        ["gach xay (dat nung)"] = "V21",
        ["gach xay (khong nung)"] = "V22",
        ["gach be tong"] = "V22",
        ["gach op lat"] = "V21",
        ["gach op, lat"] = "V21",
        ["gach lat nen"] = "V21",
        ["gach via he"] = "V21",
        ["ngoi"] = "V25",
        ["thep xay dung"] = "V31",
        ["thep"] = "V31",
        ["thep hop ma kem"] = "V33",
        ["thep hop kem vinaone"] = "V33",
        ["son"] = "V61",
        ["son nuoc"] = "V61",
        ["bot tret"] = "V65",
        ["bot ba"] = "V65",
        ["go xay dung"] = "V51",
        ["coc be tong duc san"] = "V91",
        ["coc be tong du ung luc"] = "V91",
        ["coc vuong be tong cot thep"] = "V91",
        ["nhien lieu"] = "V93",
        ["xang dau"] = "V93",
    };

    public static string? Resolve(
        string normalizedGroup,
        IReadOnlyDictionary<string, string>? runtimeOverrides = null)
    {
        if (string.IsNullOrEmpty(normalizedGroup)) return null;
        // An override counts only when its value is non-empty; otherwise the seed answers. With
        // overrides {"cat": "V99"}, "cat" gives V99, and without them it gives V11. Case handling
        // for override keys depends on that dictionary's own comparer.
        if (runtimeOverrides != null &&
            runtimeOverrides.TryGetValue(normalizedGroup, out var overridden) &&
            !string.IsNullOrEmpty(overridden))
        {
            return overridden;
        }
        return _seed.TryGetValue(normalizedGroup, out var code) ? code : null;
    }

    /// <summary>
    /// Counts seed entries only; overrides are not included.
    /// </summary>
    public static int SeedCount => _seed.Count;
}
