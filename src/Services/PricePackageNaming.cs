using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using GalvoFen.Models;

namespace GalvoFen.Services;

/// <summary>
/// Quy ước tên gói giá VLXD:
///   PRICE-ID : {mã tỉnh}@{ngày đầu tháng}
///   .inbprice: {symbol}_{yyyy}{MM}[_v{rev}].inbprice     vd. CaMau_202605.inbprice
///   Excel    : {symbol}_{yyyy}{MM}_BangGiaVLXD.xlsx
/// </summary>
public static class PricePackageNaming
{
    public const string ExcelKind = "BangGiaVLXD";

    private static readonly Regex ExcelNamePattern = new(
        @"^(?<prov>[A-Za-z]+)_(?<y>20\d{2})(?<m>0[1-9]|1[0-2])(?:_|$)",
        RegexOptions.Compiled);

    private static readonly Regex RevisionPattern = new(
        @"_v(?<rev>\d{1,3})$", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    // ---------- Slug tỉnh (bỏ dấu, viết liền) ----------

    /// <summary>Slug tỉnh từ tên tỉnh: "Cà Mau"→CaMau, "TP. Hồ Chí Minh"→HoChiMinh, "Đắk Lắk"→DakLak, "Bà Rịa-Vũng Tàu"→BaRiaVungTau.</summary>
    public static string FileSlug(Province? p)
    {
        if (p == null) return "";
        var name = p.Name.Trim();
        // Drops a leading "TP." so city names produce the same slug as their bare name.
        if (name.StartsWith("TP.", StringComparison.OrdinalIgnoreCase)) name = name[3..];
        var slug = Regex.Split(StripAccents(name), @"[^A-Za-z0-9]+");
        var sb = new StringBuilder();
        foreach (var seg in slug)
        {
            if (seg.Length == 0) continue;
            sb.Append(char.ToUpperInvariant(seg[0]));
            sb.Append(seg[1..].ToLowerInvariant());
        }
        return sb.ToString();
    }

    /// <summary>Slug tỉnh từ mã tỉnh (PriceEntry.ProvinceCode); rỗng nếu không tìm thấy.</summary>
    public static string FileSlug(string? provinceCode)
    {
        var p = ProvinceRegistry.GetByCode(provinceCode);
        return p != null ? FileSlug(p) : "";
    }

    /// <summary>Tra tỉnh từ token slug/mã (so khớp không phân biệt dấu và hoa-thường): "CaMau" → tỉnh Cà Mau.</summary>
    public static Province? FindBySlug(string? token)
    {
        if (string.IsNullOrWhiteSpace(token)) return null;
        var t = token.Trim();
        // Lookup order matters: exact slug first, then province code, then a loose compare with
        // accents and separators removed against slug or name.
        return ProvinceRegistry.All.FirstOrDefault(p => string.Equals(FileSlug(p), t, StringComparison.OrdinalIgnoreCase))
            ?? ProvinceRegistry.All.FirstOrDefault(p => string.Equals(p.Code, t, StringComparison.OrdinalIgnoreCase))
            ?? ProvinceRegistry.All.FirstOrDefault(p =>
                Compact(FileSlug(p)) == Compact(t) || Compact(p.Name) == Compact(t))
            // A province merged in 2025 ("daknong") resolves to the one it is now part of.
            ?? ProvinceRegistry.GetByCode(ProvinceRegistry.FormerProvinces
                .FirstOrDefault(kv => Compact(kv.Key) == Compact(t)).Value);
    }

    // ---------- Kỳ (tháng) ----------

    public static DateTime MonthStart(DateTime d) => new(d.Year, d.Month, 1);

    public static string PackageId(string? provinceCode, DateTime period) =>
        $"{(provinceCode ?? "").Trim()}@{MonthStart(period):yyyy-MM-dd}";

    public static string PeriodKey(DateTime period) => MonthStart(period).ToString("yyyy-MM", CultureInfo.InvariantCulture);

    public static string PeriodLabel(DateTime period) => $"Tháng {period.Month:00}/{period.Year}";

    // ---------- Tên file ----------

    public static string PackageFileName(string? provinceCode, DateTime period, int revision = 1)
    {
        var slug = FileSlug(provinceCode);
        // For an unknown code the file name keeps the code itself with accents removed, so the
        // name can still be built but may not parse back to a province.
        if (slug.Length == 0) slug = StripAccents(provinceCode ?? "").Trim();     // mã tỉnh lạ → giữ dạng gốc
        // Revision 1 or below adds no suffix, so "CaMau_202605.inbprice" is revision 1.
        var rev = revision > 1 ? $"_v{revision}" : "";
        return $"{slug}_{period:yyyyMM}{rev}.inbprice";
    }

    public static string ExcelFileName(string? provinceCode, DateTime period) =>
        $"{FileSlug(provinceCode)}_{period:yyyyMM}_{ExcelKind}.xlsx";

    /// <summary>Nhận diện tên file VLXD công bố (có/không có đuôi .xlsx): prov_YYYYMM[_suffix] — daknong_202604_BangGiaVLXD, daklak_202603.</summary>
    public static bool TryParseFileName(string? path, out Province? province, out DateTime? period, out int revision)
    {
        province = null; period = null; revision = 1;
        var stem = System.IO.Path.GetFileNameWithoutExtension(path ?? "") ?? "";
        if (stem.Length == 0) return false;

        // The revision suffix is read independently of which pattern matches the rest; a "_v0"
        // suffix is ignored and revision stays 1.
        var rev = RevisionPattern.Match(stem);
        if (rev.Success && int.TryParse(rev.Groups["rev"].Value, out var r) && r > 0) revision = r;

        // The strict pattern wants a letters-only slug immediately followed by _yyyyMM; other
        // names fall through to the looser scan.
        var excel = ExcelNamePattern.Match(stem);
        if (excel.Success)
        {
            province = FindBySlug(excel.Groups["prov"].Value);
            period = new DateTime(int.Parse(excel.Groups["y"].Value, CultureInfo.InvariantCulture),
                                  int.Parse(excel.Groups["m"].Value, CultureInfo.InvariantCulture), 1);
        }
        else
        {
            province = FindBySlug(Regex.Match(stem, @"^[^_\s]+").Value);   // daknong_202604 → daknong
            // The loose scan takes the first 20yyMM run anywhere in the stem, so a name can yield
            // a period even when the province token is unknown.
            var m = Regex.Match(stem, @"(20\d{2})(0[1-9]|1[0-2])");
            if (m.Success) period = new DateTime(int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture),
                                                 int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture), 1);
        }
        // Both a province and a period are required; out values may still be partly set when this
        // returns false.
        return province != null && period.HasValue;
    }

    public static string StripAccents(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "";
        // Unlike RemoveDiacritics, case is kept, so 'Đ' maps to 'D' for PascalCase slugs.
        s = s.Replace('đ', 'd').Replace('Đ', 'D');
        var normalized = s.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(normalized.Length);
        foreach (var c in normalized)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    private static string Compact(string s) =>
        Regex.Replace(StripAccents(s).ToLowerInvariant(), @"[^a-z0-9]", "");
}
