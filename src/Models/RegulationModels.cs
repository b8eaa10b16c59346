using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace GalvoFen.Models;

/// <summary>One threshold → rate point of a bracket table (rate as a fraction).</summary>
public class ConsultingRateBracket
{
    public double Threshold { get; set; }
    public double Rate { get; set; }
}

/// <summary>
/// Shape shared by the regulation rows of master.db (same columns as <see cref="OtherCostRegulation"/>).
/// </summary>
public abstract class RegulationBase
{
    public string Code { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public DateTime EffectiveDate { get; set; }
    public bool IsActive { get; set; } = true;
    public int SortOrder { get; set; }
    public string Notes { get; set; } = "";
    public override string ToString() => DisplayName;
}

/// <summary>
/// Shape shared by the bracket tables of master.db (same columns as <see cref="OtherCostRateTable"/>).
/// </summary>
public abstract class BracketTableBase
{
    public long Id { get; set; }
    public string RegulationCode { get; set; } = "";
    /// <summary>Work type key; "*" = every work type.</summary>
    public string WorkTypeKey { get; set; } = "*";
    /// <summary>Name of an <see cref="Services.Estimates.InterpolationMode"/> member.</summary>
    public string InterpolationMode { get; set; } = "Linear";
    public string BracketsJson { get; set; } = "[]";
    public string SourceDocument { get; set; } = "";

    public List<ConsultingRateBracket> GetBrackets()
    {
        if (string.IsNullOrWhiteSpace(BracketsJson)) return new();
        try { return JsonSerializer.Deserialize<List<ConsultingRateBracket>>(BracketsJson) ?? new(); }
        catch (JsonException) { return new(); }
    }
    public void SetBrackets(IEnumerable<ConsultingRateBracket> brackets) => BracketsJson = JsonSerializer.Serialize(brackets);
    public bool HasData => GetBrackets().Count > 0;
}

public class ConsultingRegulation : RegulationBase { }
public class ProjectMgmtRegulation : RegulationBase { }

/// <summary>Regulation of the general cost (chi phí chung) and the indirect-cost rules it sets.</summary>
public class GeneralCostRegulation : RegulationBase
{
    public string LegalSummary { get; set; } = "";
    /// <summary>Bảng 3.1: general cost on the direct cost.</summary>
    public string Basis31Description { get; set; } = "";
    /// <summary>Bảng 3.2: general cost on the labour cost.</summary>
    public string Basis32Description { get; set; } = "";
    public string RegionalAdjustmentNote { get; set; } = "";
    /// <summary>Nhà tạm tính riêng sau thuế (G × LT × (1 + VAT)).</summary>
    public bool TempWorksSeparate { get; set; }
    public double RegionalFactorMin { get; set; }
    public double RegionalFactorMax { get; set; }
    /// <summary>Annex the cost method follows, printed as "Theo Phụ lục …".</summary>
    public string CostMethodDocument { get; set; } = "";
    /// <summary>JSON read by <see cref="ConstructionGuideRates.Parse"/>.</summary>
    public string GuideRatesJson { get; set; } = "";
    public bool HasGuideRates => ConstructionGuideRates.Parse(GuideRatesJson)?.Rules.Count > 0;
    public string RegionalFactorRangeText =>
        RegionalFactorMin > 0 && RegionalFactorMax > 0 ? $"{RegionalFactorMin:0.##} - {RegionalFactorMax:0.##}" : "";
}

public class ConsultingRateTable : BracketTableBase
{
    public string FeeCode { get; set; } = "";
}
public class ProjectMgmtRateTable : BracketTableBase { }
public class GeneralCostRateTable : BracketTableBase
{
    /// <summary><see cref="GeneralCostBasis"/> as stored (ToDbString).</summary>
    public string Basis { get; set; } = "TotalDirect";
}

/// <summary>Row of the consulting-fee catalogue (same shape as <see cref="OtherCostDefinition"/>).</summary>
public class ConsultingFeeDefinition
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string Category { get; set; } = "Khác";
    public string BasisType { get; set; } = "G_XD";
    public bool IsBuiltIn { get; set; } = true;
    public int SortOrder { get; set; }
    public string Notes { get; set; } = "";
    public string DisplayName => Code + " - " + Name;
}

/// <summary>General-cost regulations known to the program; the master DB rows are registered over them.</summary>
public static class GeneralCostRegulationCatalog
{
    private const string DefaultDocument = "II TT 11/2021/TT-BXD";
    private static readonly Dictionary<string, GeneralCostRegulation> _registered = new(StringComparer.OrdinalIgnoreCase);

    public static IReadOnlyList<GeneralCostRegulation> BuiltIn { get; } = new[]
    {
        new GeneralCostRegulation
        {
            Code = "TT11-2021", DisplayName = "TT 11/2021/TT-BXD", EffectiveDate = new DateTime(2021, 8, 31), SortOrder = 0,
            LegalSummary = "Chi phí chung xác định theo TT 11/2021/TT-BXD (hiệu lực 31/8/2021).",
            Basis31Description = "Bảng 3.1: Chi phí chung = % × Chi phí trực tiếp (VL + NC + MTC).",
            RegionalAdjustmentNote = "Hệ số vùng: công trình vùng núi, biên giới, trên biển và hải đảo điều chỉnh định mức Bảng 3.1.",
            CostMethodDocument = DefaultDocument,
        },
        new GeneralCostRegulation
        {
            Code = "TT60-2025", DisplayName = "TT 60/2025/TT-BXD", EffectiveDate = new DateTime(2026, 2, 15), SortOrder = 1,
            LegalSummary = "Chi phí chung theo TT 11/2021/TT-BXD, sửa đổi bởi TT 60/2025/TT-BXD.",
            Basis31Description = "Bảng 3.1: Chi phí chung = % × Chi phí trực tiếp (VL + NC + MTC).",
            Basis32Description = "Bảng 3.2: Chi phí chung = % × Chi phí nhân công - công tác đặc thù.",
            RegionalAdjustmentNote = "Hệ số vùng: công trình vùng núi, biên giới, trên biển và hải đảo điều chỉnh định mức Bảng 3.1/3.2.",
            CostMethodDocument = DefaultDocument,
        },
        new GeneralCostRegulation
        {
            Code = "TT36-2026", DisplayName = "TT 36/2026/TT-BXD", EffectiveDate = new DateTime(2026, 7, 1), SortOrder = 2,
            LegalSummary = "Chi phí xây dựng theo TT 36/2026/TT-BXD Phụ lục III Bảng 3.8 (đính chính QĐ 1538/QĐ-BXD); nhà tạm tính riêng sau thuế.",
            Basis31Description = "Chi phí chung = % × Chi phí trực tiếp (VL + NC + MTC).",
            Basis32Description = "Chi phí chung = % × Chi phí nhân công - công tác đặc thù.",
            RegionalAdjustmentNote = "Hệ số vùng: công trình vùng núi, biên giới, trên biển và hải đảo điều chỉnh định mức chi phí chung.",
            TempWorksSeparate = true,
            CostMethodDocument = "III TT 36/2026/TT-BXD",
        },
    };

    /// <summary>Registers the master DB rows; they win over the built-in entries of the same code.</summary>
    public static void Register(IEnumerable<GeneralCostRegulation> items)
    {
        lock (_registered)
            foreach (var r in items ?? Enumerable.Empty<GeneralCostRegulation>())
                if (!string.IsNullOrWhiteSpace(r.Code)) _registered[r.Code] = r;
    }

    public static GeneralCostRegulation? Find(string? code)
    {
        if (string.IsNullOrWhiteSpace(code)) return null;
        lock (_registered)
            if (_registered.TryGetValue(code, out var r)) return r;
        return BuiltIn.FirstOrDefault(b => string.Equals(b.Code, code, StringComparison.OrdinalIgnoreCase));
    }

    public static string CostMethodDocumentFor(string? code)
    {
        var doc = Find(code)?.CostMethodDocument;
        if (string.IsNullOrWhiteSpace(doc))
            doc = BuiltIn.FirstOrDefault(b => string.Equals(b.Code, code, StringComparison.OrdinalIgnoreCase))?.CostMethodDocument;
        return string.IsNullOrWhiteSpace(doc) ? DefaultDocument : doc;
    }
}

/// <summary>Special case of the general cost inside a work group (key "" = the normal case).</summary>
public sealed class GeneralCostSubCase
{
    public string SubCaseKey { get; init; } = "";
    public string Display { get; init; } = "";
    public bool IsNormal => SubCaseKey.Length == 0;
    public override string ToString() => Display;
}

/// <summary>Work groups whose general cost has a labour-based special case (Bảng 3.2).</summary>
public static class GeneralCostSubCaseRegistry
{
    // Source: TT 60/2025/TT-BXD, Bảng 3.2 (sửa đổi tiết 1.2.2), which applies the labour basis to
    // duy tu sửa chữa đường bộ/đường sắt, công trình nông nghiệp thủ công and lắp đặt thiết bị
    // công nghệ (as the TT60-2025 seed of ConstructionCostFeeService describes it).
    private static readonly Dictionary<string, string> Special = new(StringComparer.OrdinalIgnoreCase)
    {
        ["GT"] = "Duy tu sửa chữa đường bộ, đường sắt (Bảng 3.2)",
        ["NN"] = "Công trình nông nghiệp thi công thủ công (Bảng 3.2)",
        ["CN"] = "Lắp đặt thiết bị công nghệ (Bảng 3.2)",
    };

    public static bool HasSubCases(string? groupCode) => Special.ContainsKey(groupCode ?? "");

    /// <summary>The normal case and, for groups that have one, the special case keyed "{group}_32".</summary>
    public static IReadOnlyList<GeneralCostSubCase> OptionsFor(string? groupCode)
    {
        var list = new List<GeneralCostSubCase> { new() { SubCaseKey = "", Display = "Thông thường (Bảng 3.1)" } };
        if (Special.TryGetValue(groupCode ?? "", out var text))
            list.Add(new GeneralCostSubCase { SubCaseKey = groupCode!.ToUpperInvariant() + "_32", Display = text });
        return list;
    }
}

/// <summary>
/// Guide rates (TT, TL, LT) of a regulation: rules by work group and linear flag, stored as
/// {"Source": "...", "Rules": [{"Group": "DD", "Linear": false, "UndefinedWorkRate": .., "UndefinedWorkNote": "..", ...}]}.
/// A rule with an empty Group or a null Linear fits every project.
/// </summary>
public sealed class ConstructionGuideRates
{
    public string Source { get; set; } = "";
    public List<Rule> Rules { get; set; } = new();

    public sealed class Rule
    {
        public string Group { get; set; } = "";
        public bool? Linear { get; set; }
        public double? UndefinedWorkRate { get; set; }
        public string UndefinedWorkNote { get; set; } = "";
        public double? TaxableProfitRate { get; set; }
        public string TaxableProfitNote { get; set; } = "";
        public double? TempWorksRate { get; set; }
        public string TempWorksNote { get; set; } = "";
    }

    /// <summary>Null for a blank or unreadable text.</summary>
    public static ConstructionGuideRates? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonSerializer.Deserialize<ConstructionGuideRates>(json); }
        catch (JsonException) { return null; }
    }

    /// <summary>First rule that fits the project's work group and linear flag, the specific ones first.</summary>
    public ConstructionGuideSuggestion Suggest(EstimateProject p)
    {
        var group = WorkTypeRegistry.DecodeCode(p?.WorkType ?? "").Group ?? "";
        bool linear = p?.IsLinearConstruction == true;
        var rule = Rules
            .Where(r => (r.Group.Length == 0 || string.Equals(r.Group, group, StringComparison.OrdinalIgnoreCase))
                        && (r.Linear == null || r.Linear == linear))
            .OrderByDescending(r => (r.Group.Length > 0 ? 2 : 0) + (r.Linear != null ? 1 : 0))
            .FirstOrDefault();
        return new ConstructionGuideSuggestion
        {
            Source = Source,
            UndefinedWorkRate = rule?.UndefinedWorkRate, UndefinedWorkNote = rule?.UndefinedWorkNote ?? "",
            TaxableProfitRate = rule?.TaxableProfitRate, TaxableProfitNote = rule?.TaxableProfitNote ?? "",
            TempWorksRate = rule?.TempWorksRate, TempWorksNote = rule?.TempWorksNote ?? "",
        };
    }
}

/// <summary>Suggested TT / TL / LT rates for one project (null = no suggestion for that rate).</summary>
public sealed class ConstructionGuideSuggestion
{
    public string Source { get; init; } = "";
    public double? UndefinedWorkRate { get; init; }
    public string UndefinedWorkNote { get; init; } = "";
    public double? TaxableProfitRate { get; init; }
    public string TaxableProfitNote { get; init; } = "";
    public double? TempWorksRate { get; init; }
    public string TempWorksNote { get; init; } = "";
    public bool HasAny => UndefinedWorkRate != null || TaxableProfitRate != null || TempWorksRate != null;

    /// <summary>True when every suggested rate equals the project's.</summary>
    public bool Matches(EstimateProject p) =>
        Same(UndefinedWorkRate, p.UndefinedWorkRate) && Same(TaxableProfitRate, p.TaxableProfitRate) && Same(TempWorksRate, p.TempWorksRate);
    private static bool Same(double? s, double v) => s == null || Math.Abs(s.Value - v) < 1e-9;
}
