/*
 * Models a norm work item and the resources it consumes. NormItem's code, name, unit, scope and
 * notes setters raise PropertyChanged on every assignment, whether or not the value changed. Its
 * parent, region, chapter, section, source and resource members are plain auto-properties that
 * raise nothing. Each NormResource carries a type, a consumption figure, an optional labor grade
 * or mix design code, and percent-of-group pricing fields.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GalvoFen.Models;

// ══════════════════════════════════
// NORM RESOURCE MODEL
// ══════════════════════════════════

public class NormResource
{
    public string ResourceId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Unit { get; set; } = "";
    public ResourceType Type { get; set; }
    public double Consumption { get; set; } = 0;
    public string LaborGrade { get; set; } = "";
    public string MixDesignCode { get; set; } = "";
    /// <summary>
    /// A non-null, non-empty MixDesignCode marks the resource as semi-finished. Null or empty gives
    /// false.
    /// </summary>
    public bool IsSemiFinished => !string.IsNullOrEmpty(MixDesignCode);

    /// <summary>True when this resource is priced as a percent of its group.</summary>
    public bool IsPercentOfGroup { get; set; } = false;

    /// <summary>Group percentage.</summary>
    public double GroupPercent { get; set; } = 0.0;

    /// <summary>True if this resource has a ResourceId.</summary>
    public bool HasMigrated => !string.IsNullOrEmpty(ResourceId);
}

// ══════════════════════════════════
// NORM ITEM
// ══════════════════════════════════

public class NormItem : INotifyPropertyChanged
{
    private string _code = "";
    public string Code
    {
        get => _code;
        set { _code = value; OnPropertyChanged(); }
    }

    private string _name = "";
    public string Name
    {
        get => _name;
        set { _name = value; OnPropertyChanged(); }
    }

    private string _unit = "";
    public string Unit
    {
        get => _unit;
        set { _unit = value; OnPropertyChanged(); }
    }

    private NormScope _scope;
    public NormScope Scope
    {
        get => _scope;
        set { _scope = value; OnPropertyChanged(); }
    }

    public string? ParentCode { get; set; }
    public string? RegionCode { get; set; }

    public string Chapter { get; set; } = "";
    public string ChapterName { get; set; } = "";
    public string Section { get; set; } = "";
    public string SectionName { get; set; } = "";
    public string SourceDocument { get; set; } = "";

    /// <summary>
    /// Starts as an empty list. Adding or removing entries, or assigning a new list, raises no
    /// PropertyChanged.
    /// </summary>
    public List<NormResource> Resources { get; set; } = new();

    private string _notes = "";
    public string Notes
    {
        get => _notes;
        set { _notes = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Recomputed on each read; for example, Code "A1" and Name "Dig" give "A1 - Dig". No event is
    /// raised under this name when Code or Name changes.
    /// </summary>
    public string DisplayName => $"{Code} - {Name}";

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName supplies the calling property's name, so each setter above reports itself
    /// without passing a string.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
