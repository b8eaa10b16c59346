/*
 * Edits a three-key matrix of percentage rate tables: a regulation, a work group and a PercentRate
 * other-cost definition together pick one cell, whose threshold/rate brackets are loaded from
 * OtherCostFeeService into Brackets. The constructor fills the regulation, work-group and
 * definition lists and selects a default cell. After that, any real change to one of the three
 * selections reloads the brackets and discards unsaved grid edits. SaveCurrentCell cleans the
 * edited brackets and writes them back as one rate table. Entry mode decides whether the work
 * group may be chosen freely or is held to the project's group.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using GalvoFen.Commands;
using GalvoFen.Models;
using GalvoFen.Services;
using GalvoFen.ViewModels;

namespace GalvoFen.Estimate
{
    public class OtherCostMatrixVM : BaseViewModel
    {
        public ObservableCollection<OtherCostRegulation> Regulations { get; } = new();
        public ObservableCollection<WorkGroup> WorkGroups { get; } = new();
        public ObservableCollection<OtherCostDefinition> OtherCostEntries { get; } = new();
        public ObservableCollection<ConsultingRateBracket> Brackets { get; } = new();
        /// <summary>
        /// These three modes are offered for a cell; CurrentInterpolationMode falls back to
        /// "Linear" whenever a cell has no stored table.
        /// </summary>
        public ObservableCollection<string> InterpolationModes { get; } = new() { "Linear", "StepDown", "StepUp" };

        private readonly OtherCostFeeService _service;
        /// <summary>
        /// Used to pick the initial work group and to snap back to it when entry mode is turned
        /// off.
        /// </summary>
        private readonly string _projectWorkGroupCode;

        private bool _isEntryMode;

        public OtherCostMatrixVM(OtherCostFeeService service, string projectWorkGroupCode)
        {
            _service = service ?? throw new ArgumentNullException(nameof(service));
            _projectWorkGroupCode = projectWorkGroupCode ?? "";

            AddRegulationCommand = new RelayCommand(_ => AddRegulation());
            // Adding brackets or saving a cell needs all three selections; deleting needs a
            // selected bracket.
            AddBracketCommand = new RelayCommand(_ => AddBracket(), _ => HasSelectedCell);
            DeleteBracketCommand = new RelayCommand(_ => DeleteSelectedBracket(), _ => SelectedBracket != null);
            SaveCellCommand = new RelayCommand(_ => SaveCurrentCell(), _ => HasSelectedCell);
            ToggleEntryModeCommand = new RelayCommand(_ => ToggleEntryMode());
            AddOtherCostDefinitionCommand = new RelayCommand(_ => AddOtherCostDefinition());
            // Built-in definitions cannot be deleted through this command, and
            // DeleteSelectedOtherCostDefinition repeats the check.
            DeleteOtherCostDefinitionCommand = new RelayCommand(_ => DeleteSelectedOtherCostDefinition(),
                _ => _selectedOtherCost != null && !_selectedOtherCost.IsBuiltIn);
            // The parameter is cast with as, so anything that is not an OtherCostDefinition
            // arrives as null and PersistOtherCostDefinition ignores it.
            PersistOtherCostDefinitionCommand = new RelayCommand(d => PersistOtherCostDefinition(d as OtherCostDefinition));

            LoadEverything();
        }

        public bool IsEntryMode
        {
            get => _isEntryMode;
            private set
            {
                // The selectability flag and both labels are derived from _isEntryMode, so they
                // are raised only when the value really changes.
                if (SetProperty(ref _isEntryMode, value))
                {
                    OnPropertyChanged(nameof(IsWorkGroupSelectable));
                    OnPropertyChanged(nameof(ModeLabel));
                    OnPropertyChanged(nameof(ToggleModeLabel));
                }
            }
        }

        public bool IsWorkGroupSelectable => _isEntryMode;

        public string ModeLabel => _isEntryMode
            ? "Chế độ: NHẬP LIỆU (chọn tự do mọi nhóm công trình)"
            : "Chế độ: Xem theo dự án (nhóm công trình khóa theo dự án)";

        public string ToggleModeLabel => _isEntryMode
            ? "Về chế độ xem"
            : "Mở chế độ nhập liệu";

        public ICommand ToggleEntryModeCommand { get; }

        private void ToggleEntryMode()
        {
            IsEntryMode = !IsEntryMode;

            // Leaving entry mode puts the project's work group back; if no group carries the
            // project code, the current selection is kept.
            if (!_isEntryMode)
            {
                var projectGroup = WorkGroups.FirstOrDefault(g => g.Code == _projectWorkGroupCode);
                if (projectGroup != null)
                    SelectedWorkGroup = projectGroup;
            }
        }

        private OtherCostRegulation? _selectedRegulation;
        public OtherCostRegulation? SelectedRegulation
        {
            get => _selectedRegulation;
            set
            {
                // Each of the three selection setters reloads the bracket grid on a real change,
                // so moving to another cell drops bracket edits not saved with SaveCellCommand.
                if (SetProperty(ref _selectedRegulation, value))
                {
                    OnPropertyChanged(nameof(HasSelectedCell));
                    OnPropertyChanged(nameof(CellLabel));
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

        private OtherCostDefinition? _selectedOtherCost;
        public OtherCostDefinition? SelectedOtherCost
        {
            get => _selectedOtherCost;
            set
            {
                if (SetProperty(ref _selectedOtherCost, value))
                {
                    OnPropertyChanged(nameof(HasSelectedCell));
                    OnPropertyChanged(nameof(CellLabel));
                    LoadBracketsForCurrentCell();
                }
            }
        }

        /// <summary>
        /// CellLabel dereferences the three selections only after this check has confirmed none is
        /// null.
        /// </summary>
        public bool HasSelectedCell => _selectedRegulation != null && _selectedWorkGroup != null && _selectedOtherCost != null;

        public string CellLabel => HasSelectedCell
            ? $"Ô: [{_selectedRegulation!.Code} × {_selectedWorkGroup!.Code} × {_selectedOtherCost!.Code}]"
            : "Chưa chọn đủ thông tư / nhóm CT / khoản G_K";

        private ConsultingRateBracket? _selectedBracket;
        public ConsultingRateBracket? SelectedBracket
        {
            get => _selectedBracket;
            set => SetProperty(ref _selectedBracket, value);
        }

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

        private void LoadEverything()
        {
            Regulations.Clear();
            foreach (var r in _service.GetRegulations(true))
                Regulations.Add(r);

            WorkGroups.Clear();
            foreach (var g in WorkTypeRegistry.Groups)
                WorkGroups.Add(g);

            OtherCostEntries.Clear();
            // Seeding runs before reading so an empty store yields definitions, and only
            // PercentRate definitions are listed in the matrix.
            _service.SeedIfEmpty();
            var definitions = _service.GetDefinitions();
            var loaded = definitions
                .Where(d => d.Method == OtherCostMethod.PercentRate)
                .ToList();

            // If none are stored, PercentRate entries from the registry are turned into
            // definitions for display only; they are not written to the service here.
            if (loaded.Count == 0)
            {
                loaded = OtherCostRegistry.DefaultEntries
                    .Where(e => e.Method == OtherCostMethod.PercentRate)
                    .Select(e => new OtherCostDefinition
                    {
                        Code = e.Code,
                        Name = e.Name,
                        Category = e.Category,
                        Method = e.Method,
                        BasisType = e.BasisType,
                        DefaultVatRate = e.DefaultVatRate,
                        DefaultActive = e.DefaultActive,
                        Notes = e.Notes
                    })
                    .ToList();
            }

            foreach (var row in loaded) OtherCostEntries.Add(row);

            // Backing fields are set directly so the setters do not reload brackets three times;
            // notifications are raised by hand and brackets load once at the end. The default cell
            // is the last regulation, the project's work group or else the first group, and the
            // first definition.
            _selectedRegulation = Regulations.LastOrDefault();
            OnPropertyChanged(nameof(SelectedRegulation));

            var projectGroup = WorkGroups.FirstOrDefault(g => g.Code == _projectWorkGroupCode);
            _selectedWorkGroup = projectGroup ?? WorkGroups.FirstOrDefault();
            OnPropertyChanged(nameof(SelectedWorkGroup));

            _selectedOtherCost = OtherCostEntries.FirstOrDefault();
            OnPropertyChanged(nameof(SelectedOtherCost));

            OnPropertyChanged(nameof(HasSelectedCell));
            OnPropertyChanged(nameof(CellLabel));
            LoadBracketsForCurrentCell();
        }

        private void LoadBracketsForCurrentCell()
        {
            // Resetting first means an incomplete selection or a cell without a table shows an
            // empty grid, "Linear" and no source document.
            Brackets.Clear();
            CurrentInterpolationMode = "Linear";
            CurrentSourceDocument = "";

            string? regCode = _selectedRegulation?.Code;
            string? workKey = _selectedWorkGroup?.Code;
            string? otherCode = _selectedOtherCost?.Code;

            if (string.IsNullOrEmpty(regCode) || string.IsNullOrEmpty(workKey) || string.IsNullOrEmpty(otherCode))
                return;

            var table = _service.GetRateTable(regCode, workKey, otherCode);
            if (table == null) return;

            CurrentInterpolationMode = table.InterpolationMode;
            CurrentSourceDocument = table.SourceDocument;
            // New bracket objects are built from each returned one, so grid edits change only
            // these copies until SaveCurrentCell writes a new table.
            foreach (var b in table.GetBrackets())
                Brackets.Add(new ConsultingRateBracket { Threshold = b.Threshold, Rate = b.Rate });
        }

        public ICommand AddRegulationCommand { get; }
        public ICommand AddBracketCommand { get; }
        public ICommand DeleteBracketCommand { get; }
        public ICommand SaveCellCommand { get; }
        public ICommand AddOtherCostDefinitionCommand { get; private set; }
        public ICommand DeleteOtherCostDefinitionCommand { get; private set; }
        public ICommand PersistOtherCostDefinitionCommand { get; private set; }

        private void AddRegulation()
        {
            // Sort order is one past the highest existing one, and the code counts up from that
            // number until unused. Example: SortOrders 0 to 3 give nextSort 4 and code "VB-GK-04";
            // if that code exists it tries "VB-GK-05" while SortOrder stays 4.
            int nextSort = Regulations.Count == 0 ? 0 : Regulations.Max(r => r.SortOrder) + 1;
            string newCode;
            int attempt = nextSort;
            do
            {
                newCode = $"VB-GK-{attempt:00}";
                attempt++;
            } while (Regulations.Any(r => r.Code == newCode));

            var row = new OtherCostRegulation
            {
                Code = newCode,
                DisplayName = "(văn bản mới - sửa tên)",
                EffectiveDate = DateTime.Today,
                SortOrder = nextSort,
                IsActive = true
            };
            // The row is stored before it is listed, and selecting it triggers a bracket load for
            // the new cell.
            _service.UpsertRegulation(row);
            Regulations.Add(row);
            SelectedRegulation = row;
            StatusMessage = $"Đã thêm cột văn bản {newCode}. Sửa tên hiển thị rồi nhập tỉ lệ cho các nhóm CT / khoản.";
        }

        public void PersistRegulation(OtherCostRegulation reg)
        {
            // Writes an edited regulation back through the service; null is ignored.
            if (reg == null) return;
            _service.UpsertRegulation(reg);
        }

        private void AddOtherCostDefinition()
        {
            // Sort order and code are computed against all stored definitions, not only the
            // PercentRate ones shown, and codes are compared ignoring case. Example: highest
            // SortOrder 7 gives nextSort 8 and first candidate "OC.NEW09".
            var existing = _service.GetDefinitions();
            int nextSort = existing.Count == 0 ? 0 : existing.Max(d => d.SortOrder) + 1;

            string newCode;
            int attempt = nextSort + 1;
            var codesInUse = existing.Select(d => d.Code!).ToHashSet(StringComparer.OrdinalIgnoreCase);
            do
            {
                newCode = $"OC.NEW{attempt:00}";
                attempt++;
            } while (codesInUse.Contains(newCode));

            var row = new OtherCostDefinition
            {
                Code = newCode,
                Name = "Khoản tỉ lệ % mới",
                Category = "Khác",
                Method = OtherCostMethod.PercentRate,
                BasisType = "G_XD",
                DefaultVatRate = 0.10,
                DefaultActive = false,
                SortOrder = nextSort,
                IsBuiltIn = false
            };
            // New definitions are PercentRate and not built in, so they appear in this list and
            // can be deleted later.
            _service.UpsertDefinition(row);
            OtherCostEntries.Add(row);
            SelectedOtherCost = row;
            StatusMessage = $"Đã thêm khoản {newCode}. Sửa Tên/Cơ sở rồi nhập tỉ lệ % cho các nhóm CT.";
        }

        private void DeleteSelectedOtherCostDefinition()
        {
            var sel = _selectedOtherCost;
            if (sel == null) return;
            if (sel.IsBuiltIn)
            {
                StatusMessage = "Khoản gốc (seed sẵn) không thể xóa - chỉ xóa được khoản tự thêm.";
                return;
            }
            // The row leaves the list only when the service reports a successful delete; otherwise
            // nothing changes and no message is set.
            if (_service.DeleteDefinition(sel.Code))
            {
                OtherCostEntries.Remove(sel);
                SelectedOtherCost = OtherCostEntries.FirstOrDefault();
                StatusMessage = $"Đã xóa khoản {sel.Code} khỏi catalog.";
            }
        }

        public void PersistOtherCostDefinition(OtherCostDefinition def)
        {
            if (def == null) return;
            _service.UpsertDefinition(def);
        }

        private void AddBracket()
        {
            // Each new bracket sits 15,000,000,000 above the current highest threshold with rate
            // 0, e.g. thresholds 15e9 and 30e9 give 45e9; an empty grid starts at 15e9. It exists
            // only in the grid until the cell is saved.
            double next = Brackets.Count == 0 ? 15_000_000_000 : Brackets.Max(b => b.Threshold) + 15_000_000_000;
            var b = new ConsultingRateBracket { Threshold = next, Rate = 0 };
            Brackets.Add(b);
            SelectedBracket = b;
        }

        private void DeleteSelectedBracket()
        {
            if (_selectedBracket == null) return;
            // Removal is local to the grid; the stored table changes only on SaveCurrentCell.
            Brackets.Remove(_selectedBracket);
            SelectedBracket = null;
        }

        private void SaveCurrentCell()
        {
            var reg = _selectedRegulation;
            var wg = _selectedWorkGroup;
            var oc = _selectedOtherCost;
            if (reg == null || wg == null || oc == null)
            {
                StatusMessage = "Chưa chọn đủ thông tư / nhóm CT / khoản G_K.";
                return;
            }

            // Cleaning drops thresholds of zero or below, keeps the first bracket of each repeated
            // threshold and sorts ascending. Example: thresholds 30e9, 0, 15e9, 30e9 become 15e9,
            // 30e9, keeping the rate of the first 30e9 row.
            var cleaned = Brackets
                .Where(b => b.Threshold > 0)
                .GroupBy(b => b.Threshold)
                .Select(g => g.First())
                .OrderBy(b => b.Threshold)
                .ToList();

            // The table for the triple is rebuilt from scratch with the interpolation mode and
            // source document currently shown.
            var table = new OtherCostRateTable
            {
                RegulationCode = reg.Code,
                WorkTypeKey = wg.Code,
                OtherCostCode = oc.Code,
                InterpolationMode = _currentInterpolationMode,
                SourceDocument = _currentSourceDocument
            };
            table.SetBrackets(cleaned);
            _service.UpsertRateTable(table);

            // The grid is refilled with the cleaned list so it matches what was stored.
            Brackets.Clear();
            foreach (var b in cleaned) Brackets.Add(b);

            // An empty list is still saved, and the message says the triple is then treated as
            // having no rate.
            StatusMessage = cleaned.Count > 0
                ? $"Đã lưu ô [{reg.Code} × {wg.Code} × {oc.Code}] - {cleaned.Count} mốc."
                : $"Đã lưu ô RỖNG [{reg.Code} × {wg.Code} × {oc.Code}] - " +
                  $"coi như chưa có tỉ lệ cho bộ ba này.";
        }
    }
}
