/*
 * Drives an editor for a fee-rate matrix: rows are fee definitions, columns are regulations, and
 * each cell is further keyed by a work group and an optional work level, whose threshold/rate
 * points are shown as an editable list. The constructor wires the commands and calls
 * LoadEverything, which fills the lookup collections, sets default selections without triggering
 * reloads, then loads the first cell once. Changing regulation, group or level reruns
 * ReloadCellForSelection; changing the definition reloads only the brackets. SaveCurrentCell
 * writes the edited list back through the service under a key built from group and level, or "*"
 * for work-type-independent definitions.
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
    /// <summary>
    /// Ma tran dau muc x thong tu + bo chinh sua cac diem nguong (nguong x ty le)
    /// theo nhom cong trinh / cap cong trinh.
    /// </summary>
    public class ConsultingMatrixVM : BaseViewModel
    {
        private readonly ConsultingFeeService _service;
        /// <summary>
        /// Project's own work group code, used as the default group on load and as the group
        /// restored when entry mode is switched off.
        /// </summary>
        private readonly string _projectWorkGroupCode;
        private bool _isEntryMode;

        public ConsultingMatrixVM(ConsultingFeeService service, string projectWorkGroupCode)
        {
            _service = service ?? throw new ArgumentNullException(nameof(service));
            // Null becomes empty so later comparisons with group codes never see null; if no group
            // matches, LoadEverything falls back to the first group.
            _projectWorkGroupCode = projectWorkGroupCode ?? "";

            // Where a command has a second lambda, it gates availability; for example, bracket
            // commands stay disabled until a definition or bracket is selected.
            AddRowCommand = new RelayCommand(_ => AddDefinitionRow());
            DeleteRowCommand = new RelayCommand(_ => DeleteSelectedRow(), _ => CanDeleteRow);
            AddRegulationCommand = new RelayCommand(_ => AddRegulation());
            AddBracketCommand = new RelayCommand(_ => AddBracket(), _ => SelectedDefinition != null);
            DeleteBracketCommand = new RelayCommand(_ => DeleteSelectedBracket(), _ => SelectedBracket != null);
            SaveCellCommand = new RelayCommand(_ => SaveCurrentCell(), _ => SelectedDefinition != null);
            ToggleEntryModeCommand = new RelayCommand(_ => ToggleEntryMode());

            // Runs after every command exists, so the collections and first selections are already
            // filled when the view first reads them.
            LoadEverything();
        }

        // ------------------------------------------------------------
        // EntryMode
        // ------------------------------------------------------------

        /// <summary>Bat/tat che do nhap lieu.</summary>
        public bool IsEntryMode
        {
            get => _isEntryMode;
            private set
            {
                // SetProperty reports true only on an actual change, so the dependent labels are
                // raised only then.
                if (SetProperty(ref _isEntryMode, value))
                {
                    OnPropertyChanged(nameof(IsWorkGroupSelectable));
                    OnPropertyChanged(nameof(ModeLabel));
                    OnPropertyChanged(nameof(ToggleModeLabel));
                }
            }
        }

        /// <summary>Combo Nhom cong trinh: chi mo khi o che do Nhap lieu.</summary>
        public bool IsWorkGroupSelectable => _isEntryMode;

        /// <summary>Nhan mo ta che do hien tai (hien thi tren UI).</summary>
        public string ModeLabel => _isEntryMode
            ? "Chế độ: NHẬP LIỆU (chọn tự do mọi nhóm công trình)"
            : "Chế độ: Xem theo dự án (nhóm công trình khóa theo dự án)";

        /// <summary>Nhan nut dao che do.</summary>
        public string ToggleModeLabel => _isEntryMode
            ? "Về chế độ xem"
            : "Mở chế độ nhập liệu";

        public ICommand ToggleEntryModeCommand { get; }

        private void ToggleEntryMode()
        {
            // The setter raises the mode labels first, so the reset below already runs with view
            // mode in effect.
            IsEntryMode = !_isEntryMode;

            if (!_isEntryMode)
            {
                // Quay ve che do xem -> reset nhom cong trinh ve nhom cua du an
                // va bo chon cap cong trinh.
                WorkGroup? projectGroup = WorkGroups
                    .FirstOrDefault(g => g.Code == _projectWorkGroupCode);
                // If the project code matches no group, the current group is kept as it is.
                if (projectGroup != null)
                    SelectedWorkGroup = projectGroup;

                // Going through the setter reloads the cell when the level actually changes;
                // together with a group change this can reload twice.
                SelectedWorkLevel = NoLevel;
            }
        }

        // ------------------------------------------------------------
        // Collections
        // ------------------------------------------------------------

        public ObservableCollection<ConsultingRegulation> Regulations { get; } = new();
        public ObservableCollection<WorkGroup> WorkGroups { get; } = new();
        public ObservableCollection<WorkLevel> WorkLevels { get; } = new();
        public ObservableCollection<ConsultingFeeDefinition> Definitions { get; } = new();

        /// <summary>Cac diem (nguong x ty le) cua o (dau muc x thong tu x nhom cong trinh) dang chinh sua.</summary>
        public ObservableCollection<ConsultingRateBracket> Brackets { get; } = new();

        /// <summary>
        /// The default "Linear" matches the initial mode and the value LoadBracketsForCurrentCell
        /// resets to before reading a cell.
        /// </summary>
        public ObservableCollection<string> InterpolationModes { get; } = new()
        {
            "Linear",
            "StepDown",
            "StepUp",
        };

        private string _currentInterpolationMode = "Linear";
        private string _currentSourceDocument = "";

        // ------------------------------------------------------------
        // Selection state
        // ------------------------------------------------------------

        private ConsultingRegulation? _selectedRegulation;
        public ConsultingRegulation? SelectedRegulation
        {
            get => _selectedRegulation;
            // Each of the three axis setters rebuilds statuses and brackets; LoadEverything writes
            // the backing fields directly to avoid this.
            set { if (SetProperty(ref _selectedRegulation, value)) ReloadCellForSelection(); }
        }

        private WorkGroup? _selectedWorkGroup;
        public WorkGroup? SelectedWorkGroup
        {
            get => _selectedWorkGroup;
            set { if (SetProperty(ref _selectedWorkGroup, value)) ReloadCellForSelection(); }
        }

        private WorkLevel? _selectedWorkLevel;
        public WorkLevel? SelectedWorkLevel
        {
            get => _selectedWorkLevel;
            set { if (SetProperty(ref _selectedWorkLevel, value)) ReloadCellForSelection(); }
        }

        /// <summary>
        /// Builds the cell key from the selection. Example: group "A" with level code "2" gives
        /// "A_L2"; with NoLevel, whose code is empty, it gives "A"; with no group it gives "".
        /// </summary>
        private string BuildTargetWorkTypeKey()
        {
            string group = _selectedWorkGroup?.Code ?? "";
            if (string.IsNullOrEmpty(group)) return "";

            string level = _selectedWorkLevel?.Code ?? "";
            return string.IsNullOrEmpty(level) ? group : $"{group}_L{level}";
        }

        private ConsultingFeeDefinition? _selectedDefinition;
        public ConsultingFeeDefinition? SelectedDefinition
        {
            get => _selectedDefinition;
            set
            {
                // Statuses depend only on regulation and group, so a new definition needs only its
                // bracket list reloaded.
                if (SetProperty(ref _selectedDefinition, value))
                {
                    OnPropertyChanged(nameof(CanDeleteRow));
                    OnPropertyChanged(nameof(HasSelectedDefinition));
                    OnPropertyChanged(nameof(IsWorkTypeApplicable));
                    OnPropertyChanged(nameof(IsSubEstimateMode));
                    OnPropertyChanged(nameof(SubEstimateNote));
                    OnPropertyChanged(nameof(IsBracketEditorVisible));
                    LoadBracketsForCurrentCell();
                }
            }
        }

        public bool HasSelectedDefinition => _selectedDefinition != null;

        /// <summary>
        /// True when nothing is selected, so the work-type controls stay enabled by default.
        /// </summary>
        public bool IsWorkTypeApplicable =>
            _selectedDefinition == null ||
            !ConsultingFeeRegistry.IsWorkTypeIndependent(_selectedDefinition.Code);

        public bool IsSubEstimateMode =>
            _selectedDefinition != null &&
            ConsultingFeeRegistry.IsSubEstimate(_selectedDefinition.Code);

        /// <summary>
        /// Sub-estimate definitions hide the bracket editor and show SubEstimateNote instead.
        /// </summary>
        public bool IsBracketEditorVisible => !IsSubEstimateMode;

        public string SubEstimateNote => _selectedDefinition == null
            ? ""
            : ConsultingFeeRegistry.GetSubEstimateNote(_selectedDefinition.Code);

        private ConsultingRateBracket? _selectedBracket;
        public ConsultingRateBracket? SelectedBracket
        {
            get => _selectedBracket;
            set => SetProperty(ref _selectedBracket, value);
        }

        public string CurrentInterpolationMode
        {
            get => _currentInterpolationMode;
            set => SetProperty(ref _currentInterpolationMode, value);
        }

        public string CurrentSourceDocument
        {
            get => _currentSourceDocument;
            set => SetProperty(ref _currentSourceDocument, value);
        }

        // ------------------------------------------------------------
        // Status
        // ------------------------------------------------------------

        private string _statusMessage = "";
        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        /// <summary>Tro hien thi cac dau muc da co du lieu (tong quan tien do nhap) trong o (thong tu x nhom).</summary>
        public Dictionary<string, bool> DefinitionStatuses { get; } = new();

        // ------------------------------------------------------------
        // Loading
        // ------------------------------------------------------------

        private void LoadEverything()
        {
            // Only active regulations become columns.
            Regulations.Clear();
            foreach (var r in _service.GetRegulations(activeOnly: true))
                Regulations.Add(r);

            WorkGroups.Clear();
            foreach (var g in WorkTypeRegistry.Groups)
                WorkGroups.Add(g);

            WorkLevels.Clear();
            // NoLevel is inserted first, so the level list always starts with the group-only
            // entry.
            WorkLevels.Add(NoLevel);
            foreach (var lv in WorkTypeRegistry.Levels)
                WorkLevels.Add(lv);

            Definitions.Clear();
            foreach (var d in _service.GetDefinitions())
                Definitions.Add(d);

            // The last regulation is chosen, or null when none exist; fields are set directly and
            // notified by hand so that only the single reload at the end runs.
            _selectedRegulation = Regulations.LastOrDefault();
            OnPropertyChanged(nameof(SelectedRegulation));

            // Project group if its code matches, otherwise the first group, otherwise null.
            _selectedWorkGroup = WorkGroups.FirstOrDefault(g => g.Code == _projectWorkGroupCode)
                                 ?? WorkGroups.FirstOrDefault();
            OnPropertyChanged(nameof(SelectedWorkGroup));

            _selectedWorkLevel = NoLevel;
            OnPropertyChanged(nameof(SelectedWorkLevel));

            // Load ban du lieu ngay khi mo cua so, khong can cho den lan SelectionChanged dau tien.
            ReloadCellForSelection();
        }

        private void ReloadCellForSelection()
        {
            // Statuses and brackets are computed independently; both read the current selection
            // fields.
            RefreshDefinitionStatuses();
            LoadBracketsForCurrentCell();
        }

        /// <summary>
        /// Danh dau dau muc nao "da co du lieu" trong o (thong tu x nhom) hien tai.
        /// </summary>
        private void RefreshDefinitionStatuses()
        {
            // Cleared first so entries from the previous regulation or group never remain; with no
            // regulation or group the map stays empty and the label reads 0 out of the total.
            DefinitionStatuses.Clear();

            string? regCode = _selectedRegulation?.Code;
            // Only the group code is used here; level is ignored so a row counts as filled when
            // any level of the group has data.
            string? workTypeKey = _selectedWorkGroup?.Code;   // coarse filter
            if (string.IsNullOrEmpty(regCode) || string.IsNullOrEmpty(workTypeKey))
            {
                OnPropertyChanged(nameof(DefinitionStatuses));
                OnPropertyChanged(nameof(FilledCountLabel));
                return;
            }

            // Coarse filter: all rows for this regulation
            var allTables = _service.GetRateTables(regCode);
            // Example: group "A" gives prefix "A_L", matching "A_L1" and "A_L2" but not "AB_L1";
            // the plain key "A" is matched separately by equality.
            string compoundPrefix = $"{workTypeKey}_L";

            foreach (var def in Definitions)
            {
                if (ConsultingFeeRegistry.IsWorkTypeIndependent(def.Code))
                {
                    // Work-type-independent rows are stored under "*", so only that key decides
                    // their status.
                    var cell = allTables.FirstOrDefault(c => c.FeeCode == def.Code
                                                          && c.WorkTypeKey == "*");
                    DefinitionStatuses[def.Code] = cell != null && cell.HasData;
                }
                else
                {
                    // Status is true if ANY level under this work group has filled data
                    bool isFilled = allTables.Any(c =>
                        c.FeeCode == def.Code &&
                        (c.WorkTypeKey == workTypeKey || (c.WorkTypeKey != null && c.WorkTypeKey.StartsWith(compoundPrefix, StringComparison.Ordinal))) &&
                        c.HasData);
                    DefinitionStatuses[def.Code] = isFilled;
                }
            }
            // The dictionary raises no change events itself, so bindings are refreshed by raising
            // the property name.
            OnPropertyChanged(nameof(DefinitionStatuses));
            OnPropertyChanged(nameof(FilledCountLabel));
        }

        public string FilledCountLabel
        {
            get
            {
                // Counts only true entries against all definitions. Example: 3 filled out of 10
                // rows gives "3/10".
                int filled = DefinitionStatuses.Count(kv => kv.Value);
                int total = Definitions.Count;
                return $"Đã nhập: {filled}/{total} đầu mục";
            }
        }

        /// <summary>Nap cac diem nguong cua o (dau muc x thong tu x nhom/cap); neu khong co o theo cap thi lay o cua nhom.</summary>
        private void LoadBracketsForCurrentCell()
        {
            // Reset first so a missing cell or an incomplete selection leaves an empty editor with
            // default mode and source.
            Brackets.Clear();
            CurrentInterpolationMode = "Linear";
            CurrentSourceDocument = "";

            var def = _selectedDefinition;
            string? regCode = _selectedRegulation?.Code;
            string? workTypeKey = _selectedWorkGroup?.Code;
            if (def == null || string.IsNullOrEmpty(regCode) || string.IsNullOrEmpty(workTypeKey))
                return;

            // Independent definitions read the "*" cell whatever group or level is selected.
            if (ConsultingFeeRegistry.IsWorkTypeIndependent(def.Code))
            {
                var cell = _service.GetRateTables(def.Code, regCode)
                                   .FirstOrDefault(c => c.WorkTypeKey == "*");
                if (cell != null)
                    PopulateEditorFromCell(cell);
                return;
            }

            var tables = _service.GetRateTables(def.Code, regCode);
            string compoundKey = BuildTargetWorkTypeKey();
            var existing = tables.FirstOrDefault(c => c.WorkTypeKey == compoundKey);

            // Fallback to the group cell when a level is chosen but has no cell of its own.
            // Example: "A_L2" missing shows "A"; saving then writes a new "A_L2" cell rather than
            // changing "A".
            if (existing == null && !string.IsNullOrEmpty(_selectedWorkLevel?.Code))
            {
                existing = tables.FirstOrDefault(c => c.WorkTypeKey == workTypeKey);
            }

            if (existing != null)
                PopulateEditorFromCell(existing);
        }

        private void PopulateEditorFromCell(ConsultingRateTable cell)
        {
            CurrentInterpolationMode = cell.InterpolationMode;
            CurrentSourceDocument = cell.SourceDocument;
            // Each bracket is copied into a new object, so edits in the list change nothing in the
            // cell until it is saved.
            foreach (var b in cell.GetBrackets())
                Brackets.Add(new ConsultingRateBracket { Threshold = b.Threshold, Rate = b.Rate });
        }

        // ------------------------------------------------------------
        // Row operations
        // ------------------------------------------------------------

        public ICommand AddRowCommand { get; }
        public ICommand DeleteRowCommand { get; }
        public ICommand AddRegulationCommand { get; }
        public ICommand AddBracketCommand { get; }
        public ICommand DeleteBracketCommand { get; }
        public ICommand SaveCellCommand { get; }

        /// <summary>
        /// Built-in definitions can't be removed; DeleteSelectedRow repeats the check in case it is
        /// called while the command is disabled.
        /// </summary>
        public bool CanDeleteRow => _selectedDefinition != null && !_selectedDefinition.IsBuiltIn;

        private void AddDefinitionRow()
        {
            // Sinh ma tam duy nhat (TV.Uxx) - nguoi dung chinh lai ten hien thi.
            int next = Definitions.Count + 1;
            string code;
            // Tries codes upward from count plus one until one is unused. Example: with 5 rows it
            // tries TV.U06, then TV.U07 if that exists; the 00 format pads to two digits and grows
            // past 99.
            do
            {
                code = $"TV.U{next:00}";
                next++;
            }
            while (Definitions.Any(d => d.Code == code));

            // SortOrder is the count before adding, so the new row sorts after the existing ones
            // when orders are 0-based.
            var def = new ConsultingFeeDefinition
            {
                Code = code,
                Name = "(đầu mục mới - sửa tên)",
                Category = "Khác",
                BasisType = "G_XD",
                SortOrder = Definitions.Count,
                IsBuiltIn = false
            };
            // Stored through the service before being shown; selecting it then loads an empty
            // bracket list.
            _service.UpsertDefinition(def);
            Definitions.Add(def);
            SelectedDefinition = def;
            StatusMessage = $"Đã thêm đầu mục {code}. Sửa tên/cơ sở rồi nhập tỉ lệ.";
        }

        private void DeleteSelectedRow()
        {
            var def = _selectedDefinition;
            if (def == null || def.IsBuiltIn) return;
            // The row leaves the list only when the service reports the delete succeeded.
            if (_service.DeleteDefinition(def.Code))
            {
                Definitions.Remove(def);
                SelectedDefinition = null;
                StatusMessage = $"Đã xóa đầu mục {def.Code}.";
            }
        }

        /// <summary>Goi sau khi nguoi dung sua cac field trong grid (View la noi biet khi nao binding hoan tat).</summary>
        public void PersistDefinition(ConsultingFeeDefinition? def)
        {
            // Null is ignored; otherwise the whole definition is written back as edited in the
            // grid.
            if (def == null) return;
            _service.UpsertDefinition(def);
        }

        // ------------------------------------------------------------
        // Regulation columns + bracket editor
        // ------------------------------------------------------------

        private void AddRegulation()
        {
            // Order is one past the highest SortOrder, or 0 for an empty list. Example: highest
            // order 3 gives order 4 and first tries code TT-NEW-04, stepping up while a code is
            // taken.
            int nextOrder = Regulations.Count == 0 ? 0 : Regulations.Max(r => r.SortOrder) + 1;
            string code;
            int i = nextOrder;
            do { code = $"TT-NEW-{i:00}"; i++; }
            while (Regulations.Any(r => r.Code == code));

            var reg = new ConsultingRegulation
            {
                Code = code,
                DisplayName = "(thông tư mới - sửa tên)",
                EffectiveDate = DateTime.Today,
                SortOrder = nextOrder,
                IsActive = true
            };
            _service.UpsertRegulation(reg);
            Regulations.Add(reg);
            // Selecting the new column reloads statuses and brackets, which start out empty.
            SelectedRegulation = reg;
            StatusMessage = $"Đã thêm cột thông tư {code}. Sửa tên hiển thị rồi nhập tỉ lệ cho các đầu mục.";
        }

        public void PersistRegulation(ConsultingRegulation? reg)
        {
            if (reg == null) return;
            _service.UpsertRegulation(reg);
        }

        private void AddBracket()
        {
            // The first point sits at 15,000,000,000 and each new one that far above the current
            // maximum. Example: points at 15e9 and 30e9 give a new point at 45e9 with rate 0.
            double nextThreshold = Brackets.Count == 0
                ? 15_000_000_000.0
                : Brackets.Max(b => b.Threshold) + 15_000_000_000.0;
            var b = new ConsultingRateBracket { Threshold = nextThreshold, Rate = 0 };
            Brackets.Add(b);
            SelectedBracket = b;
        }

        private void DeleteSelectedBracket()
        {
            if (_selectedBracket == null) return;
            // Removal only affects the editor list; nothing is stored until SaveCurrentCell.
            Brackets.Remove(_selectedBracket);
            SelectedBracket = null;
        }

        /// <summary>Luu trang thai bracket editor hien tai thanh 1 o (dau muc x thong tu).</summary>
        private void SaveCurrentCell()
        {
            var def = _selectedDefinition;
            var reg = _selectedRegulation;
            var wtGroup = _selectedWorkGroup;
            // All three axes are needed to build the cell key; the level may still be NoLevel.
            if (def == null || reg == null || wtGroup == null)
            {
                StatusMessage = "Chưa chọn đủ đầu mục / thông tư / nhóm công trình.";
                return;
            }

            // Drops thresholds of zero or less, keeps the first entry for each repeated threshold
            // in list order and sorts ascending. Example: 30e9, 0, 15e9, 30e9 becomes 15e9, 30e9
            // with the rate of the first 30e9.
            var cleaned = Brackets
                .Where(b => b.Threshold > 0)
                .GroupBy(b => b.Threshold)
                .Select(g => g.First())
                .OrderBy(b => b.Threshold)
                .ToList();

            // The same key rule is used when loading, so a saved cell is found again under the
            // current selection.
            string workTypeKey = ConsultingFeeRegistry.IsWorkTypeIndependent(def.Code) ? "*" : BuildTargetWorkTypeKey();

            var cell = new ConsultingRateTable
            {
                FeeCode = def.Code,
                RegulationCode = reg.Code,
                WorkTypeKey = workTypeKey,
                InterpolationMode = _currentInterpolationMode,
                SourceDocument = _currentSourceDocument
            };
            // The whole cell is written as one unit, replacing its mode, source text and all
            // points together.
            cell.SetBrackets(cleaned);
            _service.UpsertRateTable(cell);

            // The editor is refilled with the cleaned list so it shows exactly what was stored.
            Brackets.Clear();
            foreach (var b in cleaned) Brackets.Add(b);

            // The saved cell may change whether this row counts as filled, so statuses are
            // recomputed.
            RefreshDefinitionStatuses();

            // An empty list is still stored; the message marks the row as not applicable for the
            // current column.
            StatusMessage = cleaned.Count > 0
                ? $"Đã lưu ô [{def.Code} × {reg.Code} × {workTypeKey}] - {cleaned.Count} mốc."
                : $"Đã lưu ô RỖNG [{def.Code} × {reg.Code} × {workTypeKey}] - " +
                  "đầu mục này coi như không áp dụng cho cột hiện tại.";
        }

        // ------------------------------------------------------------
        // Sentinel
        // ------------------------------------------------------------

        // Level ảo "Không cấp" - đại diện WorkTypeKey=nhóm (nhóm công trình gốc).
        private static readonly WorkLevel NoLevel = new("", "(không cấp)");
    }
}
