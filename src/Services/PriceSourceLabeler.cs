using System;
using System.Globalization;
using GalvoFen.Models;

namespace GalvoFen.Services;

/// <summary>
/// Nhãn nguồn giá: "Nơi áp dụng" và "Nguồn tham khảo".
/// </summary>
public static class PriceSourceLabeler
{
    public const string DefaultLabel = "Định mức gốc (mặc định)";

    /// <summary>Nhãn vị trí áp dụng từ một bản ghi giá đã áp dụng (PriceEntry): phường → vùng → tỉnh → giá nền.</summary>
    public static string FromEntry(PriceEntry? e)
    {
        if (e == null) return "";
        // Order is ward, then region, then province, so the most specific location on the entry
        // wins.
        if (!string.IsNullOrWhiteSpace(e.WardCode)) return "Phường " + WardDisplay(e.WardCode!);
        if (!string.IsNullOrWhiteSpace(e.Region)) return "Vùng " + e.Region!.Trim();
        if (!string.IsNullOrWhiteSpace(e.ProvinceCode)) return "Tỉnh " + ProvinceRegistry.DisplayName(e.ProvinceCode);
        // An entry with no location fields is a nationwide base price.
        return "Giá nền";
    }

    /// <summary>Ghép nguồn tham khảo (tên tài liệu, vd "Công bố 07/2026") với vị trí áp dụng → "Công bố 07/2026 · Phường 1".</summary>
    public static string Combine(string? sourceDocument, string? locationLabel)
    {
        var src = !string.IsNullOrWhiteSpace(sourceDocument);
        var loc = !string.IsNullOrWhiteSpace(locationLabel);
        if (src && loc) return sourceDocument!.Trim() + " · " + locationLabel!.Trim();
        if (src) return sourceDocument!.Trim();
        if (loc) return locationLabel!.Trim();
        // With neither a source nor a location, the label is the default norm label.
        return DefaultLabel;
    }

    // "_"/"-" → khoảng trắng, viết hoa chữ đầu mỗi từ: "an_thi" → "An Thi"
    private static string WardDisplay(string slug)
    {
        slug = slug.Trim();
        if (slug.Length == 0) return slug;
        var words = slug.Replace('_', ' ').Replace('-', ' ')
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // vi-VN title casing is applied word by word after lowercasing, so "AN_THI" also becomes
        // "An Thi".
        var ti = CultureInfo.GetCultureInfo("vi-VN").TextInfo;
        for (var i = 0; i < words.Length; i++)
            if (words[i].Length > 0) words[i] = ti.ToTitleCase(words[i].ToLowerInvariant());
        return string.Join(" ", words);
    }
}
