/*
 * Defines the EF Core entity classes for schedule definitions. One schedule row, keyed by a string
 * Id, owns six lists of child rows: columns, formula fields, combine fields, custom parameters,
 * per-entity parameter values and norm mappings. Each child points back through a ScheduleId
 * string and a ForeignKey navigation to the schedule. The Table attributes fix the table names,
 * and MaxLength bounds the string columns. Every child ScheduleId uses the same 64-character limit
 * as the schedule key, so the foreign key fits.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace GalvoFen.Models;

/// <summary>
/// EF Core entities cho hệ thống Schedule v2.0.
/// Lưu trong CSDL LOCAL (_workingDbPath) hoặc LibraryDb — tuỳ context.
/// Prefix "Bim3d" = tables trong workbench 3D BIM Schedule.
/// </summary>

[Table("b3d_Schedules")]
public class Bim3dScheduleEntity
{
    /// <summary>
    /// The key is a string of up to 64 characters, so the caller must assign it; a new object
    /// starts with an empty string, not a generated value.
    /// </summary>
    [Key, MaxLength(64)]
    public string Id { get; set; } = "";

    [MaxLength(255)]
    public string Name { get; set; } = "";

    [MaxLength(128)]
    public string Category { get; set; } = "";  // "<HẠNG MỤC KHÁC>"...

    /// <summary>
    /// FilterText has no MaxLength, so its length is unbounded, unlike the neighbouring field
    /// names.
    /// </summary>
    public string FilterText { get; set; } = "";
    [MaxLength(128)] public string GroupByField { get; set; } = "";
    [MaxLength(128)] public string SortByField { get; set; } = "";
    /// <summary>
    /// Defaults to "[]", an empty JSON array, so a new schedule sums no fields and the text still
    /// parses as a list.
    /// </summary>
    public string SumByFieldsJson { get; set; } = "[]";

    /// <summary>
    /// Both timestamps default to local DateTime.Now when the object is constructed; rows loaded
    /// from the database get their stored values instead.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime UpdatedAt { get; set; } = DateTime.Now;

    // Navigations
    public List<Bim3dScheduleColumnEntity> Columns { get; set; } = new();
    /// <summary>
    /// Every navigation list starts as an empty list, so code can add children to a new schedule
    /// without a null check.
    /// </summary>
    public List<Bim3dFormulaFieldEntity> FormulaFields { get; set; } = new();
    public List<Bim3dCombineFieldEntity> CombineFields { get; set; } = new();
    public List<Bim3dCustomParameterEntity> CustomParameters { get; set; } = new();
    public List<Bim3dCustomParamValueEntity> CustomParamValues { get; set; } = new();
    public List<Bim3dNormMappingEntity> NormMappings { get; set; } = new();
}

/// <summary>
/// Column rows use an int key, separate from the schedule's string key, and are tied to a schedule
/// only through ScheduleId.
/// </summary>
[Table("b3d_ScheduleColumns")]
public class Bim3dScheduleColumnEntity
{
    [Key]
    public int Id { get; set; }

    [MaxLength(64)]
    public string ScheduleId { get; set; } = "";

    [ForeignKey("ScheduleId")]
    public Bim3dScheduleEntity? Schedule { get; set; }

    [MaxLength(128)]
    public string ColumnName { get; set; } = "";

    /// <summary>
    /// OrderIndex is a plain int; nothing here makes it unique within a schedule.
    /// </summary>
    public int OrderIndex { get; set; }

    [MaxLength(255)]
    public string DisplayName { get; set; } = "";

    /// <summary>
    /// A new column is left-aligned unless set otherwise.
    /// </summary>
    [MaxLength(16)]
    public string Alignment { get; set; } = "Left";

    [MaxLength(32)]
    public string NumberFormat { get; set; } = "";

    [MaxLength(16)]
    public string Unit { get; set; } = "";

    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public bool Underline { get; set; }

    [MaxLength(16)]
    public string ForeColor { get; set; } = "";

    /// <summary>
    /// A new column is 120 wide unless set otherwise.
    /// </summary>
    public int Width { get; set; } = 120;
}

[Table("b3d_FormulaFields")]
public class Bim3dFormulaFieldEntity
{
    [Key]
    public int Id { get; set; }

    [MaxLength(64)]
    public string ScheduleId { get; set; } = "";

    [ForeignKey("ScheduleId")]
    public Bim3dScheduleEntity? Schedule { get; set; }

    [MaxLength(128)]
    public string Name { get; set; } = "";

    /// <summary>
    /// Expression has no MaxLength, so formulas of any length can be stored.
    /// </summary>
    public string Expression { get; set; } = "";  // VD: "Volume*1.15+rebar_kg*7850/1e6"
}

[Table("b3d_CombineFields")]
public class Bim3dCombineFieldEntity
{
    [Key]
    public int Id { get; set; }

    [MaxLength(64)]
    public string ScheduleId { get; set; } = "";

    [ForeignKey("ScheduleId")]
    public Bim3dScheduleEntity? Schedule { get; set; }

    [MaxLength(128)]
    public string Name { get; set; } = "";   // Output column name

    // Format: "A  B  C  D" với ":" prefix (field) hoặc "'" prefix (literal)
    // VD: "':Element ID' ' - ' ':Type Name'"
    public string SegmentsJson { get; set; } = "[]";

    /// <summary>Prepended trước kết quả (có thể là ":Field" hoặc "'Literal'").</summary>
    [MaxLength(64)]
    public string Prefix { get; set; } = "";

    /// <summary>Appended sau kết quả.</summary>
    [MaxLength(64)]
    public string Suffix { get; set; } = "";
}

[Table("b3d_CustomParameters")]
public class Bim3dCustomParameterEntity
{
    [Key]
    public int Id { get; set; }

    [MaxLength(64)]
    public string ScheduleId { get; set; } = "";

    [ForeignKey("ScheduleId")]
    public Bim3dScheduleEntity? Schedule { get; set; }

    [MaxLength(128)]
    public string Name { get; set; } = "";

    /// <summary>
    /// The type is stored as an int, not as a string name.
    /// </summary>
    public int Type { get; set; }  // Type enum: unit/value/date/...

    /// <summary>
    /// QuantityField is the only nullable string in this class, so "no field" is stored as null
    /// rather than as an empty string.
    /// </summary>
    [MaxLength(128)]
    public string? QuantityField { get; set; }

    public string DefaultValue { get; set; } = "";

    [MaxLength(500)]
    public string Description { get; set; } = "";

    /// <summary>
    /// Multiplier defaults to 1, so a new parameter leaves values unscaled.
    /// </summary>
    public double Multiplier { get; set; } = 1;
}

/// <summary>
/// V6: Per-entity custom parameter value.
/// </summary>
[Table("b3d_CustomParamValues")]
public class Bim3dCustomParamValueEntity
{
    /// <summary>
    /// Uses a long key; this table holds one row per entity and parameter, so it can grow well
    /// beyond the other child tables.
    /// </summary>
    [Key]
    public long Id { get; set; }

    [MaxLength(64)]
    public string ScheduleId { get; set; } = "";

    [ForeignKey("ScheduleId")]
    public Bim3dScheduleEntity? Schedule { get; set; }

    /// <summary>
    /// A value is found by ScheduleId, EntityLabel and ParameterName together; none of these
    /// attributes makes that combination unique.
    /// </summary>
    [MaxLength(64)]
    public string EntityLabel { get; set; } = "";

    [MaxLength(128)]
    public string ParameterName { get; set; } = "";

    public string Value { get; set; } = "";
}

[Table("b3d_NormMappings")]
public class Bim3dNormMappingEntity
{
    /// <summary>
    /// Unlike the other child tables, norm mappings use a string key of up to 64 characters that
    /// the caller must supply.
    /// </summary>
    [Key, MaxLength(64)]
    public string Id { get; set; } = "";

    [MaxLength(64)]
    public string ScheduleId { get; set; } = "";

    [ForeignKey("ScheduleId")]
    public Bim3dScheduleEntity? Schedule { get; set; }

    [MaxLength(500)]
    public string GroupKey { get; set; } = "";   // Grouping fields resolved (V6)

    [MaxLength(64)]
    public string NormCode { get; set; } = "";   // "TT11-2024-Bê tông"

    [MaxLength(500)]
    public string TaskName { get; set; } = "";

    /// <summary>
    /// The default quantity source is the literal text "{Volume}".
    /// </summary>
    public string QuantitySource { get; set; } = "{Volume}";
    public double Multiplier { get; set; } = 1;

    public string? Notes { get; set; }

    /// <summary>
    /// Like the column order, this OrderIndex is not made unique by anything in this class.
    /// </summary>
    public int OrderIndex { get; set; }
}
