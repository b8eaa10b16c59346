using System;
using System.Collections.Generic;
using System.Linq;

namespace GalvoFen.Models;

/// <summary>Province / centrally-run city (code = administrative code) with its usual labour region.</summary>
public sealed class Province
{
    public string Code { get; init; } = "";
    public string Name { get; init; } = "";
    /// <summary>Minimum-wage region (I..IV) of its main urban area.</summary>
    public string DefaultLaborRegion { get; init; } = "II";
    public override string ToString() => Name;
}

/// <summary>Vùng lương tối thiểu (I..IV).</summary>
public sealed class LaborRegion
{
    public string Code { get; init; } = "";
    public string Name => "Vùng " + Code;
    public override string ToString() => Name;
}

/// <summary>The 34 provinces and cities (from 1/7/2025) and the four labour regions.</summary>
public static class ProvinceRegistry
{
    private static Province P(string code, string name, string region) => new() { Code = code, Name = name, DefaultLaborRegion = region };

    public static Province[] All { get; } =
    {
        P("01", "TP. Hà Nội", "I"), P("31", "TP. Hải Phòng", "I"), P("46", "TP. Huế", "II"), P("48", "TP. Đà Nẵng", "II"),
        P("79", "TP. Hồ Chí Minh", "I"), P("92", "TP. Cần Thơ", "II"),
        P("04", "Cao Bằng", "III"), P("08", "Tuyên Quang", "III"), P("11", "Điện Biên", "III"), P("12", "Lai Châu", "III"),
        P("14", "Sơn La", "III"), P("15", "Lào Cai", "II"), P("19", "Thái Nguyên", "II"), P("20", "Lạng Sơn", "III"),
        P("22", "Quảng Ninh", "I"), P("24", "Bắc Ninh", "II"), P("25", "Phú Thọ", "II"), P("33", "Hưng Yên", "II"),
        P("37", "Ninh Bình", "II"), P("38", "Thanh Hóa", "II"), P("40", "Nghệ An", "II"), P("42", "Hà Tĩnh", "II"),
        P("44", "Quảng Trị", "II"), P("51", "Quảng Ngãi", "II"), P("52", "Gia Lai", "II"), P("56", "Khánh Hòa", "II"),
        P("66", "Đắk Lắk", "II"), P("68", "Lâm Đồng", "II"), P("75", "Đồng Nai", "I"), P("80", "Tây Ninh", "II"),
        P("82", "Đồng Tháp", "II"), P("86", "Vĩnh Long", "II"), P("91", "An Giang", "II"), P("96", "Cà Mau", "II"),
    };

    public static LaborRegion[] LaborRegions { get; } =
        new[] { "I", "II", "III", "IV" }.Select(c => new LaborRegion { Code = c }).ToArray();

    public static Province? GetByCode(string? code) =>
        string.IsNullOrWhiteSpace(code) ? null : All.FirstOrDefault(p => string.Equals(p.Code, code.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>Province name, or the code itself when unknown.</summary>
    public static string DisplayName(string? code) => GetByCode(code)?.Name ?? code ?? "";

    /// <summary>
    /// Provinces merged on 1/7/2025 (Nghị quyết 202/2025/QH15), by their former name, to the code
    /// of the province they are now part of; price files and lists may still carry the old names.
    /// </summary>
    public static IReadOnlyDictionary<string, string> FormerProvinces { get; } = new Dictionary<string, string>
    {
        ["Hà Giang"] = "08", ["Yên Bái"] = "15", ["Bắc Kạn"] = "19", ["Vĩnh Phúc"] = "25", ["Hòa Bình"] = "25",
        ["Bắc Giang"] = "24", ["Thái Bình"] = "33", ["Hải Dương"] = "31", ["Hà Nam"] = "37", ["Nam Định"] = "37",
        ["Quảng Bình"] = "44", ["Quảng Nam"] = "48", ["Kon Tum"] = "51", ["Bình Định"] = "52", ["Ninh Thuận"] = "56",
        ["Đắk Nông"] = "68", ["Bình Thuận"] = "68", ["Phú Yên"] = "66", ["Bình Dương"] = "79", ["Bà Rịa-Vũng Tàu"] = "79",
        ["Bình Phước"] = "75", ["Long An"] = "80", ["Sóc Trăng"] = "92", ["Hậu Giang"] = "92", ["Bến Tre"] = "86",
        ["Trà Vinh"] = "86", ["Tiền Giang"] = "82", ["Bạc Liêu"] = "96", ["Kiên Giang"] = "91",
    };

    public static LaborRegion? GetLaborRegion(string? code) =>
        LaborRegions.FirstOrDefault(r => string.Equals(r.Code, code?.Trim(), StringComparison.OrdinalIgnoreCase));
}
