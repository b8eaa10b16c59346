using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace GalvoFen.Models;

/// <summary>
/// EF Core entities cho hệ thống 4D Simulation.
/// Lưu trong LibraryDb (TimeLiner list, reusable across projects).
/// Prefix "Bim4d" để tránh collision với ProjectEntity khi join.
/// </summary>

[Table("b4d_TimeLiners")]
public class Bim4dTimeLinerEntity
{
    [Key, MaxLength(64)]
    public string Id { get; set; } = "";

    [MaxLength(255)]
    public string Name { get; set; } = "";

    public string Description { get; set; } = "";

    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime UpdatedAt { get; set; } = DateTime.Now;

    // ── Calendar Config ──
    [MaxLength(255)]
    public string ProjectName { get; set; } = "";

    public string ProjectDescription { get; set; } = "";

    /// <summary>
    /// Defaults are evaluated at construction, giving a six-month window from today.
    /// </summary>
    public DateTime ProjectStart { get; set; } = DateTime.Today;
    public DateTime ProjectEnd { get; set; } = DateTime.Today.AddMonths(6);

    /// <summary>
    /// Day-of-week number; 1 is Monday as in DayOfWeek, where Sunday is 0.
    /// </summary>
    public int WorkWeekStartDow { get; set; } = 1;  // Monday
    public bool IncludeSaturday { get; set; } = true;
    /// <summary>
    /// By default Saturday is a working day and Sunday is not.
    /// </summary>
    public bool IncludeSunday { get; set; } = false;

    /// <summary>
    /// Serialized TimelinerViewState (JSON).
    /// Lưu zoom + customStartDate + customEndDate để reopen giữ mốc thời gian
    /// user đã chọn thay vì reset về date-range toàn parent.
    /// Null = chưa save lần nào (dùng default mode).
    /// </summary>
    public string? ViewStateJson { get; set; }

    // Navigations
    public List<Bim4dTaskEntity> Tasks { get; set; } = new();
    public List<Bim4dDependencyEntity> Dependencies { get; set; } = new();
}

[Table("b4d_Tasks")]
public class Bim4dTaskEntity
{
    [Key, MaxLength(64)]
    public string Id { get; set; } = "";

    [MaxLength(64)]
    public string TimeLinerId { get; set; } = "";

    [ForeignKey("TimeLinerId")]
    public Bim4dTimeLinerEntity? TimeLiner { get; set; }

    [MaxLength(64)]
    public string WbsCode { get; set; } = "";

    [MaxLength(255)]
    public string Name { get; set; } = "";

    public int Level { get; set; }
    public int OrderIndex { get; set; }
    public bool IsExpanded { get; set; } = true;

    public DateTime Start { get; set; } = DateTime.Today;
    public DateTime Finish { get; set; } = DateTime.Today;

    /// <summary>
    /// DateTime.MinValue marks a baseline or actual date that has not been set.
    /// </summary>
    public DateTime BaselineStart { get; set; } = DateTime.MinValue;
    public DateTime BaselineFinish { get; set; } = DateTime.MinValue;

    public DateTime ActualStart { get; set; } = DateTime.MinValue;
    public DateTime ActualFinish { get; set; } = DateTime.MinValue;

    public int TaskType { get; set; }   // TaskType enum

    [MaxLength(16)]
    public string BimColor { get; set; } = "";  // Hex

    [MaxLength(16)]
    public string AttachColor { get; set; } = "";

    [MaxLength(16)]
    public string EndColor { get; set; } = "";

    public int Sim4DType { get; set; }
    public int Status { get; set; }
    /// <summary>
    /// Scale, 0–1 or 0–100, is not fixed by this model.
    /// </summary>
    public double PercentComplete { get; set; }

    // Cost
    public double ActualCost { get; set; }
    public double MaterialCost { get; set; }
    public double LaborCost { get; set; }
    public double MachineCost { get; set; }
    public double SubCost { get; set; }

    // Labor (V6)
    public double TotalManDays { get; set; }
    /// <summary>
    /// Null means no override is set.
    /// </summary>
    public double? PeoplePerDayOverride { get; set; }
    public double AvgSkillLevel { get; set; } = 3;
    public bool IsLaborDetailed { get; set; }

    public string Notes { get; set; } = "";

    // CPM (non-persistent after compute, but round-trip for performance)
    public DateTime EarlyStart { get; set; }
    public DateTime EarlyFinish { get; set; }
    public DateTime LateStart { get; set; }
    public DateTime LateFinish { get; set; }
    public double TotalFloat { get; set; }
    public bool IsCritical { get; set; }

    // Navigations
    public List<Bim4dLaborAssignmentEntity> LaborAssignments { get; set; } = new();
    public List<Bim4dTaskIfcLinkEntity> IfcLinks { get; set; } = new();
    public List<Bim4dTaskItemLinkEntity> ItemLinks { get; set; } = new();
}

[Table("b4d_Dependencies")]
public class Bim4dDependencyEntity
{
    [Key]
    public long Id { get; set; }

    [MaxLength(64)]
    public string TimeLinerId { get; set; } = "";

    [ForeignKey("TimeLinerId")]
    public Bim4dTimeLinerEntity? TimeLiner { get; set; }

    /// <summary>
    /// Predecessor and successor are task ids held as strings with no foreign key; deleting a task
    /// does not remove these rows here.
    /// </summary>
    [MaxLength(64)]
    public string PredecessorId { get; set; } = "";

    [MaxLength(64)]
    public string SuccessorId { get; set; } = "";

    public int DepType { get; set; }  // DependencyType enum (FS/SS/FF/SF)

    /// <summary>
    /// Whole days only; negative values are not prevented.
    /// </summary>
    public int LagDays { get; set; }
}

/// <summary>Labour of one role on a task (LaborAssignment), kept in OrderIndex order.</summary>
[Table("b4d_LaborAssignments")]
public class Bim4dLaborAssignmentEntity
{
    [Key]
    public long Id { get; set; }

    [MaxLength(64)]
    public string TaskId { get; set; } = "";

    [ForeignKey("TaskId")]
    public Bim4dTaskEntity? Task { get; set; }

    [MaxLength(255)]
    public string Role { get; set; } = "";

    public double SkillLevel { get; set; } = 3;
    public int Count { get; set; }

    [MaxLength(64)]
    public string? EstimateItemId { get; set; }

    public int OrderIndex { get; set; }
}

/// <summary>Task ↔ model element link; key (TaskId, EntityLabel). Rows are written by raw SQL.</summary>
[Table("b4d_TaskIfcLinks")]
public class Bim4dTaskIfcLinkEntity
{
    [MaxLength(64)]
    public string TaskId { get; set; } = "";

    [ForeignKey("TaskId")]
    public Bim4dTaskEntity? Task { get; set; }

    [MaxLength(64)]
    public string EntityLabel { get; set; } = "";
}

/// <summary>Task ↔ estimate item link; key (TaskId, ItemId).</summary>
[Table("b4d_TaskItemLinks")]
public class Bim4dTaskItemLinkEntity
{
    [MaxLength(64)]
    public string TaskId { get; set; } = "";

    [ForeignKey("TaskId")]
    public Bim4dTaskEntity? Task { get; set; }

    [MaxLength(64)]
    public string ItemId { get; set; } = "";
}
