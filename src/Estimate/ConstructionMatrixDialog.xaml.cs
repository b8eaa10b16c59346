/*
 * Hosts an editor for rate tables keyed by a cell of three choices: a regulation, a work group and
 * a cost basis. The dialog only builds the view model and closes with a true result. The view
 * model loads regulations from the service and work groups from WorkTypeRegistry, picks a default
 * cell, and reloads the bracket list from the service whenever any of the three selections
 * changes. Brackets are edited in memory and reach the service only through the save command,
 * while new regulations are upserted at once. An entry mode flag makes the work group freely
 * selectable; leaving it selects the project's group again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using GalvoFen.Commands;
using GalvoFen.Models;
using GalvoFen.Services;
using GalvoFen.ViewModels;

namespace GalvoFen.Estimate;

public partial class ConstructionMatrixDialog : Window
{
    private readonly ConstructionMatrixVM _vm;

    public ConstructionMatrixDialog(ConstructionCostFeeService service, string projectWorkGroupCode)
    {
        InitializeComponent();
        // The view model loads everything in its constructor, so the dialog is filled before it is
        // shown.
        _vm = new ConstructionMatrixVM(service, projectWorkGroupCode);
        DataContext = _vm;
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        // Closing does not save the current cell; bracket edits not saved through the save command
        // are not passed to the service here.
        DialogResult = true;
        Close();
    }
}

/// <summary>
/// Pairs a basis value with its label; ToString returns the label so controls without a template
/// show the text.
/// </summary>
public class GeneralCostBasisOption
{
    public GeneralCostBasis Basis { get; init; }
    public string Display { get; init; } = "";
    public override string ToString() => Display;
}

// === ViewModel ===
public class ConstructionMatrixVM : BaseViewModel
{
    private readonly ConstructionCostFeeService _service;
    private readonly string _projectWorkGroupCode;
    private bool _isEntryMode;

    public ConstructionMatrixVM(ConstructionCostFeeService service, string projectWorkGroupCode)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        // A null code becomes empty, so the later code comparisons never see null.
        _projectWorkGroupCode = projectWorkGroupCode ?? "";

        AddRegulationCommand = new RelayCommand(_ => AddRegulation());
        // Adding a bracket and saving need all three selections; deleting needs a selected
        // bracket.
        AddBracketCommand = new RelayCommand(_ => AddBracket(), _ => HasSelectedCell);
        DeleteBracketCommand = new RelayCommand(_ => DeleteSelectedBracket(),
            _ => SelectedBracket != null);
        SaveCellCommand = new RelayCommand(_ => SaveCurrentCell(), _ => HasSelectedCell);
        ToggleEntryModeCommand = new RelayCommand(_ => ToggleEntryMode());

        // The order matters: the first option added becomes the default basis in LoadEverything.
        BasisOptions.Add(new GeneralCostBasisOption
        {
            Basis = GeneralCostBasis.TotalDirect,
            Display = "Bảng 3.1 - theo Chi phí trực tiếp"
        });
        BasisOptions.Add(new GeneralCostBasisOption
        {
            Basis = GeneralCostBasis.LaborCost,
            Display = "Bảng 3.2 - theo Chi phí nhân công"
        });

        // Must run after BasisOptions is filled, because it selects the first option.
        LoadEverything();
    }

    // ============ Trạng thái nhập liệu ============
    public bool IsEntryMode
    {
        get => _isEntryMode;
        private set
        {
            // The three dependent labels are raised only when the flag actually changes.
            if (SetProperty(ref _isEntryMode, value))
            {
                OnPropertyChanged(nameof(IsWorkGroupSelectable));
                OnPropertyChanged(nameof(ModeLabel));
                OnPropertyChanged(nameof(ToggleModeLabel));
            }
        }
    }

    /// <summary>
    /// The work group picker is enabled only in entry mode; in view mode it stays on the project's
    /// group.
    /// </summary>
    public bool IsWorkGroupSelectable => _isEntryMode;

    public string ModeLabel => _isEntryMode
        ? "Chế độ: NHẬP LIỆU (chọn tự do mọi nhóm công trình)"
        : "Chế độ: Xem theo dự án (nhóm công trình khóa theo dự án)";

    public string ToggleModeLabel => _isEntryMode ? "Về chế độ xem" : "Mở chế độ nhập liệu";

    public ICommand ToggleEntryModeCommand { get; }

    private void ToggleEntryMode()
    {
        IsEntryMode = !IsEntryMode;
        // On leaving entry mode the project's group is selected again, which reloads the brackets
        // through the setter; if no group matches the project code, the current selection stays.
        if (!_isEntryMode)
        {
            // Quay lại chế độ xem: tự khóa lại nhóm công trình của dự án
            var projectGroup = WorkGroups.FirstOrDefault(g => g.Code == _projectWorkGroupCode);
            if (projectGroup != null) SelectedWorkGroup = projectGroup;
        }
    }

    // ============ Trục DỌC (Thông tư) ============
    public ObservableCollection<GeneralCostRegulation> Regulations { get; } = new();
    public ObservableCollection<WorkGroup> WorkGroups { get; } = new();
    public ObservableCollection<GeneralCostBasisOption> BasisOptions { get; } = new();
    public ObservableCollection<ConsultingRateBracket> Brackets { get; } = new();
    /// <summary>
    /// Choices for a table's interpolation mode; the chosen string is saved with the table as is.
    /// </summary>
    public ObservableCollection<string> InterpolationModes { get; } = new()
    {
        "Linear",
        "StepDown",
        "StepUp"
    };

    private GeneralCostRegulation? _selectedRegulation;
    public GeneralCostRegulation? SelectedRegulation
    {
        get => _selectedRegulation;
        set
        {
            if (SetProperty(ref _selectedRegulation, value))
            {
                OnPropertyChanged(nameof(HasSelectedCell));
                OnPropertyChanged(nameof(CellLabel));
                // A change to any of the three keys reloads Brackets from the service, so unsaved
                // edits to the list are lost.
                LoadBracketsForCurrentCell();
            }
        }
    }

    private WorkGroup? _selectedWorkGroup;
    public WorkGroup? SelectedWorkGroup
    {
        get => _selectedWorkGroup;
        set
        {
            if (SetProperty(ref _selectedWorkGroup, value))
            {
                OnPropertyChanged(nameof(HasSelectedCell));
                OnPropertyChanged(nameof(CellLabel));
                LoadBracketsForCurrentCell();
            }
        }
    }

    private GeneralCostBasisOption? _selectedBasis;
    public GeneralCostBasisOption? SelectedBasis
    {
        get => _selectedBasis;
        set
        {
            if (SetProperty(ref _selectedBasis, value))
            {
                OnPropertyChanged(nameof(HasSelectedCell));
                OnPropertyChanged(nameof(CellLabel));
                LoadBracketsForCurrentCell();
            }
        }
    }

    /// <summary>
    /// True only when all three keys are set; CellLabel and the add-bracket and save commands
    /// depend on it.
    /// </summary>
    public bool HasSelectedCell =>
        _selectedRegulation != null && _selectedWorkGroup != null && _selectedBasis != null;

    public string CellLabel
    {
        get
        {
            if (!HasSelectedCell) return "Chưa chọn đủ thông tư / nhóm công trình / cơ sở tính";
            // Joins the three codes with × in the same order used as the table key when saving.
            return $"Ô: [{_selectedRegulation!.Code} × {_selectedWorkGroup!.Code} " +
                   $"× {_selectedBasis!.Basis.ToDbString()}]";
        }
    }

    // ============ Khoảng giá trị (trục ngang) ============
    private ConsultingRateBracket? _selectedBracket;
    public ConsultingRateBracket? SelectedBracket
    {
        get => _selectedBracket;
        set => SetProperty(ref _selectedBracket, value);
    }

    /// <summary>
    /// Default for a cell with no stored table; LoadBracketsForCurrentCell resets it on every
    /// reload.
    /// </summary>
    private string _currentInterpolationMode = "Linear";
    public string CurrentInterpolationMode
    {
        get => _currentInterpolationMode;
        set => SetProperty(ref _currentInterpolationMode, value);
    }

    private string _currentSourceDocument = "";
    public string CurrentSourceDocument
    {
        get => _currentSourceDocument;
        set => SetProperty(ref _currentSourceDocument, value);
    }

    private string _statusMessage = "";
    public string StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }

    /// <summary>
    /// Sets the backing fields directly instead of the setters, so the brackets are loaded once at
    /// the end rather than once per key.
    /// </summary>
    private void LoadEverything()
    {
        Regulations.Clear();
        foreach (var r in _service.GetRegulations(activeOnly: true))
            Regulations.Add(r);

        WorkGroups.Clear();
        foreach (var g in WorkTypeRegistry.Groups)
            WorkGroups.Add(g);

        // Picks the last active regulation in the order the service returned.
        _selectedRegulation = Regulations.LastOrDefault();
        OnPropertyChanged(nameof(SelectedRegulation));

        // Prefers the project's group and falls back to the first group when no code matches.
        _selectedWorkGroup = WorkGroups.FirstOrDefault(g => g.Code == _projectWorkGroupCode)
            ?? WorkGroups.FirstOrDefault();
        OnPropertyChanged(nameof(SelectedWorkGroup));

        _selectedBasis = BasisOptions.FirstOrDefault();
        OnPropertyChanged(nameof(SelectedBasis));

        OnPropertyChanged(nameof(HasSelectedCell));
        OnPropertyChanged(nameof(CellLabel));

        LoadBracketsForCurrentCell();
    }

    private void LoadBracketsForCurrentCell()
    {
        // Resetting first means an incomplete selection or a cell with no stored table leaves an
        // empty list, Linear mode and no source document.
        Brackets.Clear();
        CurrentInterpolationMode = "Linear";
        CurrentSourceDocument = "";

        var regCode = _selectedRegulation?.Code;
        var groupCode = _selectedWorkGroup?.Code;
        if (string.IsNullOrEmpty(regCode) || string.IsNullOrEmpty(groupCode) || _selectedBasis == null)
            return;

        // The basis enum is passed here, while saving writes its database string.
        var table = _service.GetRateTable(regCode!, groupCode!, _selectedBasis!.Basis);
        if (table == null) return;

        CurrentInterpolationMode = table.InterpolationMode;
        CurrentSourceDocument = table.SourceDocument;

        foreach (var b in table.GetBrackets())
        {
            // Each bracket is added as a new object holding only Threshold and Rate, so grid edits
            // change these copies, not the objects the table returned.
            Brackets.Add(new ConsultingRateBracket { Threshold = b.Threshold, Rate = b.Rate });
        }
    }

    // ============ Grid edit (trục DỌC - hàng Thông tư) ============
    public ICommand AddRegulationCommand { get; }

    private void AddRegulation()
    {
        // One past the highest sort order, or 0 for an empty list; orders 0, 1 and 4 give 5.
        var nextOrder = Regulations.Count == 0 ? 0 : Regulations.Max(r => r.SortOrder) + 1;

        string code;
        int seed = nextOrder;
        // Starts the number at the sort order and raises it until no code in Regulations matches;
        // with order 5 and TT-GXD-05 taken, the code becomes TT-GXD-06. The 00 format pads to at
        // least two digits.
        do { code = $"TT-GXD-{seed:00}"; seed++; }
        while (Regulations.Any(r => r.Code == code));

        var newReg = new GeneralCostRegulation
        {
            Code = code,
            DisplayName = "(thông tư mới - sửa tên)",
            EffectiveDate = DateTime.Today,
            SortOrder = nextOrder,
            IsActive = true
        };

        // The regulation is upserted right away, before any rate table exists for it, and
        // selecting it then reloads the bracket list for the new cell.
        _service.UpsertRegulation(newReg);
        Regulations.Add(newReg);
        SelectedRegulation = newReg;

        StatusMessage = $"Đã thêm cột thông tư {code}. Sửa tên rồi nhập tỉ lệ cho từng nhóm công trình × cơ sở tính.";
    }

    public void PersistRegulation(GeneralCostRegulation reg)
    {
        // A null argument is ignored; otherwise the regulation is upserted as given.
        if (reg == null) return;
        _service.UpsertRegulation(reg);
    }

    // ============ Grid edit (trục NGANG - các khoảng giá trị) ============
    public ICommand AddBracketCommand { get; }
    private void AddBracket()
    {
        // The first bracket gets 15,000,000,000 and each later one 15,000,000,000 above the
        // current highest; a highest of 30,000,000,000 gives 45,000,000,000. The new bracket has
        // rate 0 and lives only in memory until saved.
        double newThreshold = Brackets.Count == 0
            ? 15_000_000_000
            : Brackets.Max(b => b.Threshold) + 15_000_000_000;

        var nb = new ConsultingRateBracket { Threshold = newThreshold, Rate = 0 };
        Brackets.Add(nb);
        SelectedBracket = nb;
    }

    public ICommand DeleteBracketCommand { get; }
    private void DeleteSelectedBracket()
    {
        if (_selectedBracket == null) return;
        // Removes only from the in-memory list; storage changes when the cell is saved.
        Brackets.Remove(_selectedBracket);
        SelectedBracket = null;
    }

    // ============ Lưu ô hiện tại vào DB ============
    public ICommand SaveCellCommand { get; }
    private void SaveCurrentCell()
    {
        var reg = _selectedRegulation;
        var group = _selectedWorkGroup;
        var basis = _selectedBasis;
        if (reg == null || group == null || basis == null)
        {
            StatusMessage = "Chưa chọn đủ thông tư / nhóm công trình / cơ sở tính.";
            return;
        }

        // Drops thresholds of 0 or less, keeps the first bracket in list order for each repeated
        // threshold and sorts ascending; thresholds 30e9, 0, 15e9, 30e9 become 15e9, 30e9.
        var cleaned = Brackets
            .Where(b => b.Threshold > 0)
            .GroupBy(b => b.Threshold)
            .Select(g => g.First())
            .OrderBy(b => b.Threshold)
            .ToList();

        // The key is the regulation code, the group code as WorkTypeKey and the basis database
        // string, the same three values shown in CellLabel.
        var table = new GeneralCostRateTable
        {
            RegulationCode = reg.Code,
            WorkTypeKey = group.Code,
            Basis = basis.Basis.ToDbString(),
            InterpolationMode = _currentInterpolationMode,
            SourceDocument = _currentSourceDocument
        };
        table.SetBrackets(cleaned);
        // An empty cleaned list is still upserted, storing the cell with no brackets.
        _service.UpsertRateTable(table);

        // Replacing the grid contents with the cleaned list shows exactly what was saved, in
        // sorted order.
        Brackets.Clear();
        foreach (var b in cleaned) Brackets.Add(b);

        string cellName = $"{reg.Code} × {group.Code} × {basis.Basis.ToDbString()}";
        StatusMessage = cleaned.Count > 0
            ? $"Đã lưu ô [{cellName}] - {cleaned.Count} mốc."
            : $"Đã lưu ô RỖNG [{cellName}] - thông tư này coi như chưa có tỉ lệ Chi phí chung cho nhóm công trình + cơ sở hiện tại.";
    }
}
