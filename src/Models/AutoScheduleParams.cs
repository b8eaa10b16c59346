/*
 * Holds the settings for generating an automatic 4D schedule: a chosen building type, shared
 * parameters, one parameter object per building type, and IFC category rules. Each parameter class
 * is a BaseViewModel whose setters clamp input before SetProperty stores it, so bound fields can
 * hold only values in range. GetPreviewText combines the shared options with the unit or bay count
 * of the chosen type to estimate the task count before any model data is read. CategoryRules turns
 * its free-text lists into case-insensitive sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalvoFen.ViewModels;

namespace GalvoFen.Models;

/// <summary>Building type the auto 4D schedule is generated for.</summary>
public enum BuildingType { Townhouse, Skyscraper, Rowhouse, Factory }

/// <summary>How units or bays follow each other.</summary>
public enum ConstructionOrganization { Sequential, Parallel, FlowLine }

/// <summary>Parameters of the auto 4D schedule (AutoTaskWIN → AutoScheduleService.Generate).</summary>
public sealed class AutoScheduleParams
{
    /// <summary>
    /// Only the parameter object that matches BuildingType feeds the preview. The other objects
    /// keep their values and are ignored there.
    /// </summary>
    public BuildingType BuildingType { get; set; } = BuildingType.Skyscraper;
    public CommonParams Common { get; } = new();
    public TownhouseParams Townhouse { get; } = new();
    public SkyscraperParams Skyscraper { get; } = new();
    public RowhouseParams Rowhouse { get; } = new();
    public FactoryParams Factory { get; } = new();
    public CategoryRules CategoryRules { get; } = new();

    /// <summary>Rough size of the schedule before the model is read: one task per work group and level.</summary>
    public string GetPreviewText(int levelCount)
    {
        // A level count of zero or less counts as one level.
        int levels = Math.Max(1, levelCount);
        // There are four base work groups per level, plus one for MEP and one for finishing when
        // those are included. With both on, perLevel is 6.
        int perLevel = 4 + (Common.IncludeMEP ? 1 : 0) + (Common.IncludeFinishing ? 1 : 0);
        // With both options on: a Skyscraper or Townhouse with 10 levels gives 10×6+2 = 62. A
        // Rowhouse with 4 units and 3 levels gives 4×3×6 = 72. A Factory with 3 bays gives 3×6+2 =
        // 20 and ignores levels. The smallest possible result is 4, so the preview never shows
        // zero tasks.
        int tasks = BuildingType switch
        {
            BuildingType.Rowhouse => Math.Max(1, Rowhouse.UnitCount) * levels * perLevel,
            BuildingType.Factory => Math.Max(1, Factory.BayCount) * perLevel + 2,
            _ => levels * perLevel + 2,
        };
        // The level count shown is the clamped one, so it can read 1 when the caller passed 0.
        return $"Ước tính ~{tasks} tasks ({levels} tầng), bắt đầu {Common.StartDate:dd/MM/yyyy}";
    }
}

public sealed class CommonParams : BaseViewModel
{
    private DateTime _startDate = DateTime.Today;
    private double _daysPerElement = 0.5;
    private bool _includeMep = true;
    private bool _includeFinishing = true;

    /// <summary>
    /// Only the date part is stored, so a time of day set through a picker or code is dropped.
    /// </summary>
    public DateTime StartDate { get => _startDate; set => SetProperty(ref _startDate, value.Date); }
    /// <summary>Work days per element when a group has no fixed duration per floor.</summary>
    public double DaysPerElement { get => _daysPerElement; set => SetProperty(ref _daysPerElement, Math.Max(0.01, value)); }
    public bool IncludeMEP { get => _includeMep; set => SetProperty(ref _includeMep, value); }
    public bool IncludeFinishing { get => _includeFinishing; set => SetProperty(ref _includeFinishing, value); }
}

/// <summary>Townhouse: built floor by floor with the common parameters only.</summary>
public sealed class TownhouseParams : BaseViewModel { }

public sealed class SkyscraperParams : BaseViewModel
{
    /// <summary>
    /// The OverlapPercent setter clamps this to 0–90, so 150 becomes 90. The default 0 means floors
    /// do not overlap.
    /// </summary>
    private int _overlapPercent;
    private int _floorsPerCraneCycle = 1;
    private bool _hasTransferFloor;
    private int _transferFloorIndex = 1;
    private bool _finishingByPhase;
    private int _finishingPhaseCount = 2;

    /// <summary>How early (in % of a floor's duration) the next floor starts.</summary>
    public int OverlapPercent { get => _overlapPercent; set => SetProperty(ref _overlapPercent, Math.Clamp(value, 0, 90)); }
    /// <summary>
    /// A value of zero or less becomes 1, so a crane cycle always covers at least one floor.
    /// </summary>
    public int FloorsPerCraneCycle { get => _floorsPerCraneCycle; set => SetProperty(ref _floorsPerCraneCycle, Math.Max(1, value)); }
    public bool HasTransferFloor { get => _hasTransferFloor; set => SetProperty(ref _hasTransferFloor, value); }
    /// <summary>
    /// Negative indexes are raised to 0. The default is 1, and HasTransferFloor is false by
    /// default.
    /// </summary>
    public int TransferFloorIndex { get => _transferFloorIndex; set => SetProperty(ref _transferFloorIndex, Math.Max(0, value)); }
    public bool FinishingByPhase { get => _finishingByPhase; set => SetProperty(ref _finishingByPhase, value); }
    /// <summary>
    /// Clamped to at least one phase. The default of 2 applies only once FinishingByPhase is turned
    /// on.
    /// </summary>
    public int FinishingPhaseCount { get => _finishingPhaseCount; set => SetProperty(ref _finishingPhaseCount, Math.Max(1, value)); }
}

public sealed class RowhouseParams : BaseViewModel
{
    private int _unitCount = 4;
    private ConstructionOrganization _organization = ConstructionOrganization.FlowLine;
    /// <summary>
    /// LagDays clamps negatives to 0, so 0 is the smallest lag.
    /// </summary>
    private int _lagDays = 5;
    private bool _sharedWallFirst = true;
    private bool _syncFinishing;

    /// <summary>
    /// Clamped to at least 1 here. GetPreviewText also applies Math.Max(1, …), so either guard
    /// alone keeps the count positive.
    /// </summary>
    public int UnitCount { get => _unitCount; set => SetProperty(ref _unitCount, Math.Max(1, value)); }
    public ConstructionOrganization Organization { get => _organization; set => SetProperty(ref _organization, value); }
    /// <summary>Flow-line lag between units, in work days.</summary>
    public int LagDays { get => _lagDays; set => SetProperty(ref _lagDays, Math.Max(0, value)); }
    public bool SharedWallFirst { get => _sharedWallFirst; set => SetProperty(ref _sharedWallFirst, value); }
    public bool SyncFinishing { get => _syncFinishing; set => SetProperty(ref _syncFinishing, value); }
}

public sealed class FactoryParams : BaseViewModel
{
    private int _bayCount = 3;
    private ConstructionOrganization _organization = ConstructionOrganization.FlowLine;
    private int _teamCount = 2;
    private bool _prefabricated = true;
    private bool _hasGrounding = true;
    private bool _hasOfficeBlock;

    /// <summary>
    /// Clamped to at least one bay, which the Factory branch of GetPreviewText multiplies by
    /// perLevel.
    /// </summary>
    public int BayCount { get => _bayCount; set => SetProperty(ref _bayCount, Math.Max(1, value)); }
    public ConstructionOrganization Organization { get => _organization; set => SetProperty(ref _organization, value); }
    /// <summary>
    /// At least one team is kept. Zero or negative input becomes 1.
    /// </summary>
    public int TeamCount { get => _teamCount; set => SetProperty(ref _teamCount, Math.Max(1, value)); }
    public bool Prefabricated { get => _prefabricated; set => SetProperty(ref _prefabricated, value); }
    public bool HasGrounding { get => _hasGrounding; set => SetProperty(ref _hasGrounding, value); }
    public bool HasOfficeBlock { get => _hasOfficeBlock; set => SetProperty(ref _hasOfficeBlock, value); }
}

/// <summary>User rules for IFC categories: ones left out, and IfcMember types that are structural.</summary>
public sealed class CategoryRules : BaseViewModel
{
    /// <summary>
    /// The setters turn null into "", so Split never receives null.
    /// </summary>
    private string _excluded = "";
    private string _structuralMembers = "";

    /// <summary>Categories left out of the schedule, separated by ';' or ','.</summary>
    public string Excluded { get => _excluded; set => SetProperty(ref _excluded, value ?? ""); }
    /// <summary>IfcMember types built with the structure instead of the facade.</summary>
    public string StructuralMembers { get => _structuralMembers; set => SetProperty(ref _structuralMembers, value ?? ""); }

    /// <summary>
    /// Each call builds a new set from the current text, so callers can change the result without
    /// affecting the stored rules.
    /// </summary>
    public HashSet<string> GetExcludeSet() => Split(Excluded);
    public HashSet<string> GetStructuralMemberSet() => Split(StructuralMembers);

    /// <summary>
    /// For example, "Slab; Wall,,\nROOF" splits on ';', ',' and newline. The trim removes the
    /// spaces and any '\r', and the empty piece between ",," is dropped, giving {Slab, Wall, ROOF}.
    /// Lookups ignore case, so "wall" matches Wall.
    /// </summary>
    private static HashSet<string> Split(string s) =>
        new(s.Split(new[] { ';', ',', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            StringComparer.OrdinalIgnoreCase);
}
