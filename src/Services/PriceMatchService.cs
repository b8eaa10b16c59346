using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using GalvoFen.Models;

namespace GalvoFen.Services;

/// <summary>Một ứng viên đơn giá trong dropdown dán.</summary>
public sealed class PriceCandidate
{
    public string Key { get; init; } = "";        // PriceEntry.ResourceId; rỗng = giữ giá nền
    public string Name { get; init; } = "";
    public string Unit { get; init; } = "";
    public double UnitPrice { get; init; }
    public string MatchLevel { get; init; } = "";  // Phường | Phường khác | Tỉnh | Cả nước
    public double Score { get; init; }
    public string ProvinceCode { get; init; } = "";
    public string? WardCode { get; init; }
    /// <summary>
    /// An empty Key marks the "keep base price" entry, which both candidate lists put first.
    /// </summary>
    public bool IsNone => string.IsNullOrEmpty(Key);
    public string Display => IsNone ? "- Giữ giá nền (không gán) -" : $"{Name}   •   {UnitPrice:N0} đ/{Unit}   •   {MatchLevel}";
}

/// <summary>Xếp hạng tương đồng tên tài nguyên ↔ giá công bố (đúng loại) theo tỉnh + phường.</summary>
public sealed class PriceMatchService
{
    private readonly PriceCatalogService _catalog;

    public PriceMatchService(PriceCatalogService catalog) => _catalog = catalog;

    public List<PriceCandidate> GetCandidates(ResourceSnapshot snap, string? provinceCode,
        string? wardSlug, DateTime date, int top = 15)
    {
        // The keep-base entry is added before any early return, so callers always get at least one
        // item, even for a null snapshot or no province.
        var list = new List<PriceCandidate> { new() };   // luôn có "- Giữ giá nền -"
        if (snap == null || string.IsNullOrEmpty(provinceCode)) return list;
        var pool = SafeSnapshot(provinceCode!, wardSlug, date, snap.Type);
        // When the ward has no prices, fall back to the whole province, so LevelOf then reports
        // "Tỉnh" or "Phường khác" for these entries.
        if (pool.Count == 0 && !string.IsNullOrEmpty(wardSlug))
            pool = SafeSnapshot(provinceCode!, null, date, snap.Type);
        var target = Normalize(snap.Name);
        var ranked = pool.Select(e => new
            {
                e,
                score = Similarity(target, Normalize(e.ResourceName))
            })
            .OrderByDescending(x => x.score)
            .ThenBy(x => x.e.ResourceName)
            .Take(top)
            .Select(x => new PriceCandidate
            {
                Key = x.e.ResourceId,
                Name = x.e.ResourceName,
                Unit = x.e.Unit,
                UnitPrice = x.e.UnitPriceExVat,
                MatchLevel = LevelOf(x.e, wardSlug),
                Score = x.score,
                ProvinceCode = x.e.ProvinceCode ?? "",   // danh mục giá CỤ THỂ của tỉnh (dropdown dán)
                WardCode = x.e.WardCode
            });
        list.AddRange(ranked);
        return list;
    }

    /// <summary>Giá nền cả nước theo loại, xếp theo tương đồng tên.</summary>
    public List<PriceCandidate> GetCandidatesNationwide(ResourceSnapshot snap, DateTime date, int top = 15)
    {
        var list = new List<PriceCandidate> { new() };
        if (snap == null) return list;
        List<PriceEntry> pool;
        // Catalog failures are swallowed here too, leaving only the keep-base entry.
        try { pool = _catalog.GetNationwideSnapshot(date, snap.Type); }
        catch { pool = new List<PriceEntry>(); }
        var target = Normalize(snap.Name);
        var ranked = pool.Select(e => new
            {
                e,
                score = Similarity(target, Normalize(e.ResourceName))
            })
            .OrderByDescending(x => x.score)
            .ThenBy(x => x.e.ResourceName)
            .Take(top)
            .Select(x => new PriceCandidate
            {
                Key = x.e.ResourceId,
                Name = x.e.ResourceName,
                Unit = x.e.Unit,
                UnitPrice = x.e.UnitPriceExVat,
                MatchLevel = "Cả nước",
                Score = x.score,
                ProvinceCode = "",      // giá NỀN (cả nước), không phải tỉnh cụ thể
                WardCode = null
            });
        list.AddRange(ranked);
        return list;
    }

    /// <summary>Danh mục giá của tỉnh/phường; lỗi → danh sách rỗng.</summary>
    private List<PriceEntry> SafeSnapshot(string province, string? ward, DateTime date, ResourceType type)
    {
        try { return _catalog.GetCatalogSnapshot(province, ward, date, type); }
        catch { return new List<PriceEntry>(); }
    }

    private static string LevelOf(PriceEntry e, string? wardSlug)
    {
        // A ward match is reported only when a ward was requested; province-wide entries have no
        // WardCode and show as "Tỉnh".
        if (!string.IsNullOrEmpty(wardSlug) && e.WardCode == wardSlug) return "Phường";
        return string.IsNullOrEmpty(e.WardCode) ? "Tỉnh" : "Phường khác: " + e.WardCode;
    }

    /// <summary>Normalize tên: lowercase • bỏ dấu tiếng việt • bỏ khoảng trắng thừa • giữ số + chữ.</summary>
    public static string Normalize(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "";
        s = RemoveDiacritics(s.Trim().ToLowerInvariant());
        // Runs before punctuation is stripped so "220 x 150" and "220×150" both become one token
        // "220x150" instead of three words.
        s = System.Text.RegularExpressions.Regex.Replace(s, @"(\d)\s*[x×]\s*(\d)", "$1x$2");   // 220 x 150 -> 220x150
        // Anything outside a–z and 0–9 becomes a space, so this relies on diacritics already being
        // removed above.
        s = System.Text.RegularExpressions.Regex.Replace(s, @"[^a-z0-9]+", " ");
        s = System.Text.RegularExpressions.Regex.Replace(s, @"\s+", " ").Trim();
        return s;
    }

    private static string RemoveDiacritics(string text)
    {
        // 'đ' does not decompose under FormD, so it is mapped by hand before marks are stripped.
        text = text.Replace('đ', 'd').Replace('Đ', 'd');
        var normalized = text.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(normalized.Length);
        foreach (var c in normalized)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>Tương đồng 0..1 (bộ từ giao / bộ từ hợp); thêm điểm nếu chuỗi a bao gồm b hoặc ngược lại.</summary>
    public static double Similarity(string a, string b)
    {
        if (a.Length == 0 || b.Length == 0) return 0;
        var ta = a.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
        var tb = b.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
        if (ta.Count == 0 || tb.Count == 0) return 0;
        var inter = ta.Count(t => tb.Contains(t));
        // Token-set Jaccard: "gach 220x150" against "gach the 220x150" shares 2 of 3 tokens,
        // giving 0.667.
        var jaccard = inter == 0 ? 0 : (double)inter / (ta.Count + tb.Count - inter);
        // Substring containment is on the raw strings, so "gach" inside "gach the" earns the 0.25
        // even across word boundaries; the sum is capped at 1.
        var bonus = a.Contains(b) || b.Contains(a) ? 0.25 : 0;
        return Math.Min(1.0, jaccard + bonus);
    }
}
