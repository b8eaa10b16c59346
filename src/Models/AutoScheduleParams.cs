using GalvoFen.ViewModels;

namespace GalvoFen.Models;

/// <summary>Inputs of AutoScheduleService.Generate, edited in the Auto Task dialog.</summary>
public class AutoScheduleParams
{
    public BuildingType BuildingType { get; set; } = BuildingType.Skyscraper;
    public CommonParams Common { get; } = new();
    public TownhouseParams Townhouse { get; } = new();
    public SkyscraperParams Skyscraper { get; } = new();
    public RowhouseParams Rowhouse { get; } = new();
    public FactoryParams Factory { get; } = new();
    public CategoryRules CategoryRules { get; } = new();

    /// <summary>Rough task count before a model is loaded: the groups per level, times units or bays.</summary>
    public string GetPreviewText(int levelCount)
    {
        int levels = Math.Max(levelCount, 1);
        int perLevel = 4 + (Common.IncludeMEP ? 1 : 0) + (Common.IncludeFinishing ? 2 : 0);
        int units = BuildingType switch
        {
            BuildingType.Rowhouse => Math.Max(Rowhouse.UnitCount, 1),
            BuildingType.Factory => Math.Max(Factory.BayCount, 1),
            _ => 1
        };
        return $"Ước tính ~{levels * perLevel * units} tasks ({levels} tầng × {perLevel} nhóm" +
               (units > 1 ? $" × {units}" : "") + ")";
    }
}

public class CommonParams : BaseViewModel
{
    private DateTime _startDate = DateTime.Today;
    private double _daysPerElement = 0.3;
    private bool _includeMEP = true, _includeFinishing = true;
    public DateTime StartDate { get => _startDate; set => SetProperty(ref _startDate, value); }
    /// <summary>Working days per element for groups without a fixed duration per floor.</summary>
    public double DaysPerElement { get => _daysPerElement; set => SetProperty(ref _daysPerElement, value); }
    public bool IncludeMEP { get => _includeMEP; set => SetProperty(ref _includeMEP, value); }
    public bool IncludeFinishing { get => _includeFinishing; set => SetProperty(ref _includeFinishing, value); }
}

/// <summary>Townhouse takes only the common parameters.</summary>
public class TownhouseParams : BaseViewModel { }

public class SkyscraperParams : BaseViewModel
{
    private int _overlapPercent, _floorsPerCraneCycle = 1, _transferFloorIndex, _finishingPhaseCount = 1;
    private bool _hasTransferFloor, _finishingByPhase;
    /// <summary>Share (%) of a floor's structure after which the next floor starts.</summary>
    public int OverlapPercent { get => _overlapPercent; set => SetProperty(ref _overlapPercent, value); }
    public int FloorsPerCraneCycle { get => _floorsPerCraneCycle; set => SetProperty(ref _floorsPerCraneCycle, value); }
    public bool HasTransferFloor { get => _hasTransferFloor; set => SetProperty(ref _hasTransferFloor, value); }
    public int TransferFloorIndex { get => _transferFloorIndex; set => SetProperty(ref _transferFloorIndex, value); }
    public bool FinishingByPhase { get => _finishingByPhase; set => SetProperty(ref _finishingByPhase, value); }
    public int FinishingPhaseCount { get => _finishingPhaseCount; set => SetProperty(ref _finishingPhaseCount, value); }
}

public class RowhouseParams : BaseViewModel
{
    private int _unitCount = 4, _lagDays = 5;
    private ConstructionOrganization _organization = ConstructionOrganization.FlowLine;
    private bool _sharedWallFirst, _syncFinishing;
    public int UnitCount { get => _unitCount; set => SetProperty(ref _unitCount, value); }
    public ConstructionOrganization Organization { get => _organization; set => SetProperty(ref _organization, value); }
    /// <summary>Working days between the starts of two units in flow-line organisation.</summary>
    public int LagDays { get => _lagDays; set => SetProperty(ref _lagDays, value); }
    public bool SharedWallFirst { get => _sharedWallFirst; set => SetProperty(ref _sharedWallFirst, value); }
    public bool SyncFinishing { get => _syncFinishing; set => SetProperty(ref _syncFinishing, value); }
}

public class FactoryParams : BaseViewModel
{
    private int _bayCount = 4, _teamCount = 1;
    private ConstructionOrganization _organization = ConstructionOrganization.Sequential;
    private bool _prefabricated, _hasOfficeBlock, _hasGrounding = true;
    public int BayCount { get => _bayCount; set => SetProperty(ref _bayCount, value); }
    public ConstructionOrganization Organization { get => _organization; set => SetProperty(ref _organization, value); }
    public int TeamCount { get => _teamCount; set => SetProperty(ref _teamCount, value); }
    public bool Prefabricated { get => _prefabricated; set => SetProperty(ref _prefabricated, value); }
    public bool HasOfficeBlock { get => _hasOfficeBlock; set => SetProperty(ref _hasOfficeBlock, value); }
    public bool HasGrounding { get => _hasGrounding; set => SetProperty(ref _hasGrounding, value); }
}

/// <summary>User rules for model categories: categories left out, and IFCMEMBER kinds counted as structure.</summary>
public class CategoryRules : BaseViewModel
{
    private string _excludeCategories = "", _structuralMemberCategories = "";
    /// <summary>Category keys separated by comma, semicolon or new line.</summary>
    public string ExcludeCategories { get => _excludeCategories; set => SetProperty(ref _excludeCategories, value); }
    public string StructuralMemberCategories { get => _structuralMemberCategories; set => SetProperty(ref _structuralMemberCategories, value); }

    public HashSet<string> GetExcludeSet() => Split(ExcludeCategories);
    public HashSet<string> GetStructuralMemberSet() => Split(StructuralMemberCategories);

    private static HashSet<string> Split(string s) => new(
        (s ?? "").Split(new[] { ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
        StringComparer.OrdinalIgnoreCase);
}
