using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json;

namespace GalvoFen.Models;

/// <summary>
/// Một dòng trong danh mục chi phí khác. <see cref="ToItem"/> tạo một
/// <see cref="OtherCostItem"/> mới từ dòng danh mục.
/// </summary>
public class OtherCostDefinition
{
    /// <summary>Mã hạng mục trong danh mục.</summary>
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>Nhóm hiển thị của hạng mục; mặc định "Khác".</summary>
    public string Category { get; set; } = "Khác";
    /// <summary>Giá trị số của <see cref="OtherCostMethod"/>, lưu dạng int.</summary>
    public int MethodValue { get; set; } = 2;
    /// <summary>
    /// Casts the stored int; the default MethodValue of 2 becomes whichever OtherCostMethod member
    /// has that value.
    /// </summary>
    public OtherCostMethod Method
    {
        get => (OtherCostMethod)MethodValue;
        set => MethodValue = (int)value;
    }
    /// <summary>Row code basis for the method, e.g. "G_XD".</summary>
    public string BasisType { get; set; } = "G_XD";
    /// <summary>Default VAT ratio for the row.</summary>
    public double DefaultVatRate { get; set; } = 0.1;
    public bool DefaultActive { get; set; } = true;
    /// <summary>True for rows shipped with the built-in catalog.</summary>
    public bool IsBuiltIn { get; set; } = true;
    public int SortOrder { get; set; }
    public string Notes { get; set; } = "";

    public string DisplayName => Code + " - " + Name;

    /// <summary>
    /// Copies the catalog defaults into a new item. A PercentRate row starts with its rate locked,
    /// so the rate comes from the rate table instead of being typed in.
    /// </summary>
    public OtherCostItem ToItem() => new OtherCostItem
    {
        Code = Code,
        Name = Name,
        Category = Category,
        Method = Method,
        BasisType = BasisType,
        VatRate = DefaultVatRate,
        IsActive = DefaultActive,
        Notes = Notes,
        IsRateLocked = Method == OtherCostMethod.PercentRate
    };
}

/// <summary>
/// Decree/circular the user can select as the source of rate tables for other costs.
/// </summary>
public class OtherCostRegulation
{
    public string Code { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public DateTime EffectiveDate { get; set; }
    public bool IsActive { get; set; } = true;
    public int SortOrder { get; set; }
    public string Notes { get; set; } = "";

    /// <summary>
    /// Returning DisplayName lets combo boxes show the name with no template.
    /// </summary>
    public override string ToString() => DisplayName;
}

/// <summary>
/// Rate bracket table of an other-cost row for a regulation and work type; brackets are
/// stored as JSON.
/// </summary>
public class OtherCostRateTable
{
    public long Id { get; set; }
    public string RegulationCode { get; set; } = "";
    /// <summary>
    /// Work type key ("Dân dụng"/"Giao thông"/...). "*" = applies to every work type.
    /// </summary>
    public string WorkTypeKey { get; set; } = "*";
    /// <summary><see cref="OtherCostDefinition.Code"/> of the row this table belongs to.</summary>
    public string OtherCostCode { get; set; } = "";
    /// <summary>"Linear" or "Step".</summary>
    public string InterpolationMode { get; set; } = "Linear";
    public string BracketsJson { get; set; } = "[]";
    public string SourceDocument { get; set; } = "";

    /// <summary>
    /// A blank value or malformed JSON gives an empty list instead of throwing, so bad stored data
    /// just looks like "no data".
    /// </summary>
    public List<ConsultingRateBracket> GetBrackets()
    {
        if (string.IsNullOrWhiteSpace(BracketsJson)) return new();
        try { return JsonSerializer.Deserialize<List<ConsultingRateBracket>>(BracketsJson) ?? new(); }
        catch { return new(); }
    }

    public void SetBrackets(IEnumerable<ConsultingRateBracket> brackets)
        => BracketsJson = JsonSerializer.Serialize(brackets);
    /// <summary>
    /// Deserializes the JSON on every call.
    /// </summary>
    public bool HasData => GetBrackets().Count > 0;
}

/// <summary>
/// EF entity for one <see cref="OtherCostItem"/>, scoped to a project.
/// </summary>
[Table("OtherCostItems")]
public class OtherCostItemEntity
{
    [Key]
    public long Id { get; set; }
    public string ProjectId { get; set; } = "";
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string Category { get; set; } = "Khác";
    public int Method { get; set; }
    public string BasisType { get; set; } = "G_XD";
    public double BasisValue { get; set; }
    public double VatRate { get; set; } = 0.10;
    public bool IsActive { get; set; } = true;
    public double Rate { get; set; }
    public double DirectAmount { get; set; }
    /// <summary>
    /// Null means no manual override is set.
    /// </summary>
    public double? ManualOverride { get; set; }
    /// <summary>Whether the rate is locked.</summary>
    public bool IsRateLocked { get; set; }
    /// <summary>
    /// Holds the JSON-serialized InsuranceConstructionConfig; properties marked JsonIgnore are not
    /// saved and are recomputed on load.
    /// </summary>
    public string InsuranceConfigJson { get; set; } = "";
    public int SortOrder { get; set; }
    public string Notes { get; set; } = "";
}
