/*
 * Edits a matrix of rate tables for project management cost, where each cell is one regulation ×
 * one work group and holds ascending threshold/rate brackets. The constructor loads regulations
 * from the service and work groups from the registry, then selects a starting cell. Changing
 * either selection reloads that cell's brackets into the editable list. Bracket add and delete
 * only change that list until SaveCurrentCell normalizes it and writes it through the service. New
 * regulations and regulation edits are written at once. Entry mode only unlocks the work group
 * choice. Leaving it snaps the selection back to the project's own group.
 */
using System;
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
    /// ViewModel cho <see cref="ProjectMgmtMatrixDialog"/>. Cho phép admin xem/thêm/sửa
    /// ma trận tỉ lệ, không nhất thiết phải chọn trùng nhóm công trình của dự án đang
    /// mở: có 2 chế độ:
    /// - Chế độ XEM THEO DỰ ÁN (mặc định khi mở): ComboBox nhóm công trình bị khóa
    ///   theo nhóm đã lưu của dự án, dùng để rà soát/sửa ngay nguồn tỉ lệ dự án đang
    ///   bám vào.
    /// - Chế độ NHẬP LIỆU: mở khóa combobox, admin chọn tự do mọi ô để điền trước
    ///   dữ liệu cho nhiều bộ thông tư/nhóm công trình khác nhau.
    /// </summary>
    public class ProjectMgmtMatrixVM : BaseViewModel
    {
        private readonly ProjectMgmtFeeService _service;
        /// <summary>
        /// A null code becomes an empty string, so lookups by project group simply match nothing.
        /// </summary>
        private readonly string _projectWorkGroupCode;

        public ObservableCollection<ProjectMgmtRegulation> Regulations { get; } = new();
        public ObservableCollection<WorkGroup> WorkGroups { get; } = new();
        public ObservableCollection<ConsultingRateBracket> Brackets { get; } = new();
        /// <summary>
        /// Fixed choices for the cell's mode; the chosen string is stored on the table unchanged.
        /// </summary>
        public ObservableCollection<string> InterpolationModes { get; } = new() { "Linear", "StepDown", "StepUp" };

        private bool _isEntryMode;
        /// <summary>
        /// The three derived properties read _isEntryMode directly, so they are notified here, and
        /// only when the value really changes.
        /// </summary>
        public bool IsEntryMode { get => _isEntryMode; private set { if (SetProperty(ref _isEntryMode, value)) { OnPropertyChanged(nameof(IsWorkGroupSelectable)); OnPropertyChanged(nameof(ModeLabel)); OnPropertyChanged(nameof(ToggleModeLabel)); } } }
        public bool IsWorkGroupSelectable => _isEntryMode;
        public string ModeLabel => _isEntryMode ? "Chế độ: NHẬP LIỆU (chọn tự do mọi nhóm công trình)" : "Chế độ: Xem theo dự án (nhóm công trình khóa theo dự án)";
        public string ToggleModeLabel => _isEntryMode ? "Về chế độ xem" : "Mở chế độ nhập liệu";
        public ICommand ToggleEntryModeCommand { get; }

        private void ToggleEntryMode()
        {
            IsEntryMode = !IsEntryMode;
            // Back in view mode the project's group is reselected; if its code matches no group,
            // the current selection is kept.
            if (!_isEntryMode)
            {
                var ownGroup = WorkGroups.FirstOrDefault(g => g.Code == _projectWorkGroupCode);
                if (ownGroup != null) SelectedWorkGroup = ownGroup;
            }
        }

        private ProjectMgmtRegulation _selectedRegulation;
        public ProjectMgmtRegulation SelectedRegulation
        {
            get => _selectedRegulation;
            // Any change of regulation reloads the brackets, which drops edits not yet saved in
            // Brackets.
            set { if (SetProperty(ref _selectedRegulation, value)) { OnPropertyChanged(nameof(HasSelectedCell)); OnPropertyChanged(nameof(CellLabel)); LoadBracketsForCurrentCell(); } }
        }

        private WorkGroup _selectedWorkGroup;
        public WorkGroup SelectedWorkGroup
        {
            get => _selectedWorkGroup;
            // Same rule as for the regulation: a new group reloads the cell and loses unsaved
            // bracket edits.
            set { if (SetProperty(ref _selectedWorkGroup, value)) { OnPropertyChanged(nameof(HasSelectedCell)); OnPropertyChanged(nameof(CellLabel)); LoadBracketsForCurrentCell(); } }
        }

        /// <summary>
        /// Also gates the add-bracket and save commands through their CanExecute.
        /// </summary>
        public bool HasSelectedCell => _selectedRegulation != null && _selectedWorkGroup != null;
        public string CellLabel => HasSelectedCell
            ? $"Ô: [{_selectedRegulation.Code} × {_selectedWorkGroup.Code}]"
            : "Chưa chọn đủ thông tư / nhóm công trình";

        private ConsultingRateBracket _selectedBracket;
        public ConsultingRateBracket SelectedBracket { get => _selectedBracket; set => SetProperty(ref _selectedBracket, value); }

        private string _currentInterpolationMode = "Linear";
        public string CurrentInterpolationMode { get => _currentInterpolationMode; set => SetProperty(ref _currentInterpolationMode, value); }

        private string _currentSourceDocument = "";
        public string CurrentSourceDocument { get => _currentSourceDocument; set => SetProperty(ref _currentSourceDocument, value); }

        private string _statusMessage = "";
        public string StatusMessage { get => _statusMessage; set => SetProperty(ref _statusMessage, value); }

        public ProjectMgmtMatrixVM(ProjectMgmtFeeService service, string projectWorkGroupCode)
        {
            _service = service ?? throw new ArgumentNullException(nameof(service));
            _projectWorkGroupCode = projectWorkGroupCode ?? "";

            AddRegulationCommand = new RelayCommand(_ => AddRegulation());
            AddBracketCommand = new RelayCommand(_ => AddBracket(), _ => HasSelectedCell);
            DeleteBracketCommand = new RelayCommand(_ => DeleteSelectedBracket(), _ => SelectedBracket != null);
            SaveCellCommand = new RelayCommand(_ => SaveCurrentCell(), _ => HasSelectedCell);
            ToggleEntryModeCommand = new RelayCommand(_ => ToggleEntryMode());

            LoadEverything();
        }

        private void LoadEverything()
        {
            Regulations.Clear();
            foreach (var reg in _service.GetRegulations(includeInactive: true)) Regulations.Add(reg);

            WorkGroups.Clear();
            foreach (var wg in WorkTypeRegistry.Groups) WorkGroups.Add(wg);

            // Backing fields are set directly so the setters do not each trigger a reload.
            // Notifications are raised by hand, then the cell loads once. The last regulation in
            // service order is chosen. The group falls back to the first one when the project code
            // is empty or unknown.
            _selectedRegulation = Regulations.LastOrDefault();
            OnPropertyChanged(nameof(SelectedRegulation));
            _selectedWorkGroup = WorkGroups.FirstOrDefault(g => g.Code == _projectWorkGroupCode) ?? WorkGroups.FirstOrDefault();
            OnPropertyChanged(nameof(SelectedWorkGroup));
            OnPropertyChanged(nameof(HasSelectedCell));
            OnPropertyChanged(nameof(CellLabel));
            LoadBracketsForCurrentCell();
        }

        private void LoadBracketsForCurrentCell()
        {
            // Defaults are reset first, so a cell without a table shows an empty list, Linear mode
            // and no source document.
            Brackets.Clear();
            CurrentInterpolationMode = "Linear";
            CurrentSourceDocument = "";

            string regCode = _selectedRegulation?.Code;
            string wgCode = _selectedWorkGroup?.Code;
            if (string.IsNullOrEmpty(regCode) || string.IsNullOrEmpty(wgCode)) return;

            var table = _service.GetRateTable(regCode, wgCode);
            if (table == null) return;
            CurrentInterpolationMode = table.InterpolationMode;
            CurrentSourceDocument = table.SourceDocument;
            // Each bracket is copied into a new object, so grid edits do not touch the table
            // returned by the service until it is saved.
            foreach (var b in table.GetBrackets()) Brackets.Add(new ConsultingRateBracket { Threshold = b.Threshold, Rate = b.Rate });
        }

        public ICommand AddRegulationCommand { get; }
        public ICommand AddBracketCommand { get; }
        public ICommand DeleteBracketCommand { get; }
        public ICommand SaveCellCommand { get; }

        private void AddRegulation()
        {
            // Example: sort orders 0, 1, 2 give nextSort 3, so TT-QLDA-03 is tried first. The
            // sequence then climbs until a code is unused. An empty list starts at TT-QLDA-00.
            int nextSort = Regulations.Count == 0 ? 0 : Regulations.Max(r => r.SortOrder) + 1;
            string newCode;
            int seq = nextSort;
            do { newCode = $"TT-QLDA-{seq:00}"; seq++; } while (Regulations.Any(r => r.Code == newCode));

            var newReg = new ProjectMgmtRegulation
            {
                Code = newCode,
                DisplayName = "(thông tư mới - sửa tên)",
                EffectiveDate = DateTime.Today,
                SortOrder = nextSort,
                IsActive = true,
            };
            _service.UpsertRegulation(newReg);   // ← lưu ngay khi thêm mới, không cần bấm lưu
            Regulations.Add(newReg);
            // Selecting the new regulation reloads brackets for its code with the current group.
            SelectedRegulation = newReg;
            StatusMessage = $"Đã thêm cột thông tư {newCode}. Sửa tên hiển thị rồi nhập tỉ lệ cho các nhóm công trình.";
        }

        /// <summary>
        /// Writes an edited regulation back through the service at once; null is ignored.
        /// </summary>
        public void PersistRegulation(ProjectMgmtRegulation reg)
        {
            if (reg == null) return;
            _service.UpsertRegulation(reg);
        }

        private void AddBracket()
        {
            // Example: an empty list gets 15e9. Thresholds 15e9 and 30e9 give 45e9. The rate stays
            // 0 until the user edits it.
            double nextThreshold = Brackets.Count == 0 ? 15e9 : Brackets.Max(b => b.Threshold) + 15e9;
            var newBracket = new ConsultingRateBracket { Threshold = nextThreshold, Rate = 0 };
            Brackets.Add(newBracket);
            SelectedBracket = newBracket;
        }

        private void DeleteSelectedBracket()
        {
            if (_selectedBracket == null) return;
            Brackets.Remove(_selectedBracket);
            // Clearing the selection turns the delete command's CanExecute false.
            SelectedBracket = null;
        }

        private void SaveCurrentCell()
        {
            var reg = _selectedRegulation;
            var wg = _selectedWorkGroup;
            if (reg == null || wg == null) { StatusMessage = "Chưa chọn đủ thông tư / nhóm công trình."; return; }

            // Drops thresholds of zero or less, keeps the first bracket in list order for each
            // duplicate threshold, and sorts ascending. Example: [30e9, 0, 15e9, 30e9] becomes
            // [15e9, the first 30e9].
            var normalized = Brackets
                .Where(b => b.Threshold > 0)
                .GroupBy(b => b.Threshold)
                .Select(g => g.First())
                .OrderBy(b => b.Threshold)
                .ToList();

            var table = new ProjectMgmtRateTable
            {
                RegulationCode = reg.Code,
                WorkTypeKey = wg.Code,
                InterpolationMode = _currentInterpolationMode,
                SourceDocument = _currentSourceDocument,
            };
            table.SetBrackets(normalized);   // ← rỗng = xóa ô, tính như chưa có tỉ lệ
            _service.UpsertRateTable(table);   // ← lưu ngay

            // The grid is refilled with the normalized list, so it shows exactly the set and order
            // that was saved.
            Brackets.Clear();
            foreach (var b in normalized) Brackets.Add(b);

            // The count tells the user whether a filled or an empty cell was written.
            StatusMessage = normalized.Count > 0
                ? $"Đã lưu ô [{reg.Code} × {wg.Code}] - {normalized.Count} mốc."
                : $"Đã lưu ô RỖNG [{reg.Code} × {wg.Code}] - thông tư này coi như chưa có tỉ lệ QLDA cho nhóm công trình hiện tại.";
        }
    }
}
