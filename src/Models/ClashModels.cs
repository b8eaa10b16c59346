/*
 * Holds the database shapes of a clash test, its result groups and their items, field for field
 * alongside ClashTestDefinition, ClashResultGroup and ClashItem. A test owns a list of groups and
 * each group owns its items. They are linked both by the TestId and GroupId strings and by the
 * Test and Group navigation properties. Enum values are stored as int, and the two selection specs
 * are stored as JSON text.
 */
namespace GalvoFen.Models;

// =============================================================================
// DTO SIDE: EF Entity
// =============================================================================
public class ClashTestDefinitionEntity
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    
    // Khởi tạo default Selection là "{}" từ đầu để không cần kiểm tra null/rỗng.
    public string SelectionAJson { get; set; } = "{}";
    public string SelectionBJson { get; set; } = "{}";
    
    /// <summary>
    /// Holds the ClashType enum as its integer value; the Status fields below do the same for
    /// ClashStatus.
    /// </summary>
    public int ClashType { get; set; }
    public double Tolerance { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? LastRunAt { get; set; }

    public List<ClashResultGroupEntity> ResultGroups { get; set; } = new();
}

public class ClashResultGroupEntity
{
    public string Id { get; set; } = "";
    public string TestId { get; set; } = "";
    public string ModelPairLabel { get; set; } = "";
    public int Status { get; set; }
    public string? AssignedTo { get; set; }
    public string? ApprovedBy { get; set; }
    public DateTime? ApprovedAt { get; set; }
    public string? Description { get; set; }

    /// <summary>
    /// null! only silences the nullable warning. The property stays null until the owning test is
    /// attached or loaded together with the group.
    /// </summary>
    public ClashTestDefinitionEntity Test { get; set; } = null!;
    public List<ClashItemEntity> Items { get; set; } = new();
}

public class ClashItemEntity
{
    public string Id { get; set; } = "";
    public string GroupId { get; set; } = "";
    public int GlobalIdA { get; set; }
    public int GlobalIdB { get; set; }
    public string? IfcGuidA { get; set; }
    public string? IfcGuidB { get; set; }
    public string? RevitIdA { get; set; }
    public string? RevitIdB { get; set; }
    public string? NameA { get; set; }
    public string? NameB { get; set; }
    public double PointX { get; set; }
    public double PointY { get; set; }
    public double PointZ { get; set; }
    public double Distance { get; set; }
    public string? LevelA { get; set; }
    public string? LevelB { get; set; }
    public int Status { get; set; }
    public string? AssignedTo { get; set; }
    public string? Notes { get; set; }
    public byte[]? Screenshot { get; set; }
    public string? ViewpointJson { get; set; }

    public ClashResultGroupEntity Group { get; set; } = null!;
}
