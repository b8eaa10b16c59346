using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace GalvoFen.Models;

/// <summary>Cấp phối vữa / bê tông / vật liệu đường: materials per unit of the mix.</summary>
public class MixDesign
{
    public string ShortCode { get; set; } = "";
    public string OfficialCode { get; set; } = "";
    public string Name { get; set; } = "";
    public MixDesignType Type { get; set; } = MixDesignType.Concrete;
    public string CementType { get; set; } = "";
    public string Grade { get; set; } = "";
    public string Slump { get; set; } = "";
    public string AggregateSize { get; set; } = "";
    public string SandKind { get; set; } = "";
    public string Unit { get; set; } = "m³";
    public string RegulationCode { get; set; } = "TT12-2021";
    public DateTime EffectiveDate { get; set; } = new(2021, 8, 31);
    public bool IsActive { get; set; } = true;
    public string Notes { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime UpdatedAt { get; set; } = DateTime.Now;
    public List<MixDesignComponent> Components { get; set; } = new();

    /// <summary>The cement row (base of the cement-percent additives), or null.</summary>
    public MixDesignComponent? FindCementComponent() =>
        Components.FirstOrDefault(c => !c.IsCementPercentAdditive &&
            (c.Name ?? "").StartsWith("Xi măng", StringComparison.OrdinalIgnoreCase));

    public override string ToString() => $"{ShortCode} - {Name}";
}

/// <summary>One material of a mix; additives may be dosed as a share of the cement.</summary>
public class MixDesignComponent
{
    public string ResourceId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Unit { get; set; } = "";
    public double Consumption { get; set; }
    public AdditiveDosageMode DosageMode { get; set; } = AdditiveDosageMode.Fixed;
    public AdditiveKind Additive { get; set; }
    public AdditiveContext Context { get; set; }
    /// <summary>Dosage as a fraction of the cement mass (0 = registry default).</summary>
    public double DosagePercent { get; set; }
    /// <summary>Water reduction as a fraction (0 = registry default).</summary>
    public double WaterReductionPercent { get; set; }
    /// <summary>Water whose amount the additive reduces.</summary>
    public bool IsWaterAffectedByAdditive { get; set; }
    public bool IsCementPercentAdditive => DosageMode == AdditiveDosageMode.PercentOfCement;
}

/// <summary>master.db row of a mix design (table MixDesigns); components as JSON.</summary>
public class MixDesignEntity
{
    public string ShortCode { get; set; } = "";
    public string OfficialCode { get; set; } = "";
    public string Name { get; set; } = "";
    public string Type { get; set; } = "Concrete";
    public string Unit { get; set; } = "m³";
    public string CementType { get; set; } = "";
    public string Slump { get; set; } = "";
    public string AggregateSize { get; set; } = "";
    public string Grade { get; set; } = "";
    public string SandKind { get; set; } = "";
    public string RegulationCode { get; set; } = "TT12-2021";
    public DateTime EffectiveDate { get; set; }
    public string ComponentsJson { get; set; } = "[]";
    public bool IsActive { get; set; } = true;
    public string Notes { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public static class MixDesignMapper
{
    public static MixDesign FromEntity(MixDesignEntity e)
    {
        List<MixDesignComponent>? comps = null;
        try { comps = JsonSerializer.Deserialize<List<MixDesignComponent>>(e.ComponentsJson ?? "[]"); }
        catch (JsonException) { }
        return new MixDesign
        {
            ShortCode = e.ShortCode, OfficialCode = e.OfficialCode, Name = e.Name,
            Type = Enum.TryParse<MixDesignType>(e.Type, true, out var t) ? t : MixDesignType.None,
            Unit = e.Unit, CementType = e.CementType, Slump = e.Slump, AggregateSize = e.AggregateSize, Grade = e.Grade,
            SandKind = e.SandKind, RegulationCode = e.RegulationCode, EffectiveDate = e.EffectiveDate, IsActive = e.IsActive,
            Notes = e.Notes, CreatedAt = e.CreatedAt, UpdatedAt = e.UpdatedAt, Components = comps ?? new()
        };
    }

    public static MixDesignEntity ToEntity(MixDesign m) => new()
    {
        ShortCode = m.ShortCode, OfficialCode = m.OfficialCode ?? "", Name = m.Name ?? "", Type = m.Type.ToString(),
        Unit = m.Unit ?? "", CementType = m.CementType ?? "", Slump = m.Slump ?? "", AggregateSize = m.AggregateSize ?? "",
        Grade = m.Grade ?? "", SandKind = m.SandKind ?? "", RegulationCode = m.RegulationCode ?? "", EffectiveDate = m.EffectiveDate,
        ComponentsJson = JsonSerializer.Serialize(m.Components ?? new()), IsActive = m.IsActive, Notes = m.Notes ?? "",
        CreatedAt = m.CreatedAt, UpdatedAt = m.UpdatedAt
    };
}

/// <summary>
/// Default dosage (fraction of cement) and water reduction of the concrete additives. Only a figure
/// that a regulation or standard gives, named beside it, belongs here; none is held, so an additive
/// takes the dosage and water reduction its mix design states (0 when it states none).
/// </summary>
public static class AdditiveDosageRegistry
{
    public sealed record Spec(double DefaultDosage, double DefaultWaterReduction);

    private static readonly Dictionary<(AdditiveKind, AdditiveContext), Spec> Specs = new();

    public static Spec? Get(AdditiveKind kind, AdditiveContext context) =>
        Specs.TryGetValue((kind, context), out var s) ? s : null;
}
