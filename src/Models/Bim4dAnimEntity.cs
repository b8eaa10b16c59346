/*
 * Defines the entity classes for 4D animation. Scene rows keep their step list as JSON text.
 * Insert rows place a scene on a task within a timeliner. Effect rows store one task's effect as
 * JSON with a Kind string. The classes refer to each other only by string ids (TimeLinerId,
 * TaskId, SceneId), with no ForeignKey attributes or navigation properties, so EF Core does not
 * check these links. Timestamps are kept as strings, not DateTime.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace GalvoFen.Models;

[Table("b4d_AnimScenes")]
public class Bim4dAnimSceneEntity
{
    [Key, MaxLength(64)]
    public string Id { get; set; } = "";

    [MaxLength(64)]
    public string TimeLinerId { get; set; } = "";

    [MaxLength(255)]
    public string Name { get; set; } = "";

    /// <summary>JSON serialized List<AnimStep>.</summary>
    public string Json { get; set; } = "";

    [MaxLength(32)]
    public string CreatedAt { get; set; } = "";
    [MaxLength(32)]
    public string UpdatedAt { get; set; } = "";
}

[Table("b4d_AnimInserts")]
public class Bim4dAnimInsertEntity
{
    [Key, MaxLength(64)]
    public string Id { get; set; } = "";

    [MaxLength(64)]
    public string TimeLinerId { get; set; } = "";

    [MaxLength(64)]
    public string TaskId { get; set; } = "";

    /// <summary>
    /// SceneId holds the Id of a scene row by value only; deleting a scene does not remove inserts
    /// that name it.
    /// </summary>
    [MaxLength(64)]
    public string SceneId { get; set; } = "";

    [MaxLength(255)]
    public string AnchorLevel { get; set; } = "";

    public int OrderIndex { get; set; }

    /// <summary>0=Frame, 1=Time.</summary>
    public int Mode { get; set; }

    public int InsertAt { get; set; }
    public double InsertPercent { get; set; }

    /// <summary>0=Station, 1=TaskStart, 2=TaskEnd.</summary>
    public int AnchorType { get; set; }

    /// <summary>
    /// Speed defaults to 1.0, which leaves the scene's timing unscaled.
    /// </summary>
    public double Speed { get; set; } = 1.0;

    [MaxLength(32)]
    public string RepeatSource { get; set; } = "";
    public double OffsetX { get; set; }
    public double OffsetY { get; set; }
    public double OffsetZ { get; set; }
    public int RepeatCount { get; set; }
    /// <summary>
    /// HideTaskElements is true for a new insert.
    /// </summary>
    public bool HideTaskElements { get; set; } = true;
    public int CameraMode { get; set; }
    public int ContextMode { get; set; }
    /// <summary>
    /// SettingsJson defaults to an empty string rather than null, so a new insert has no settings
    /// JSON.
    /// </summary>
    public string SettingsJson { get; set; } = "";
    [MaxLength(32)]
    public string UpdatedAt { get; set; } = "";
}

/// <summary>Effect of one task (TaskEffectDef as JSON); Id is built from timeliner and task.</summary>
public class Bim4dTaskEffectEntity
{
    /// <summary>
    /// Bim4dTaskEffectEntity has no Table attribute, so EF Core names its table by its own
    /// conventions, not with the b4d_ prefix used above.
    /// </summary>
    [Key, MaxLength(64)]
    public string Id { get; set; } = "";

    [MaxLength(64)]
    public string TimeLinerId { get; set; } = "";

    [MaxLength(64)]
    public string TaskId { get; set; } = "";

    public string Kind { get; set; } = "";
    public string Json { get; set; } = "";
    /// <summary>
    /// UpdatedAt has no MaxLength here, unlike the 32-character timestamps of the other two
    /// classes.
    /// </summary>
    public string UpdatedAt { get; set; } = "";
}
