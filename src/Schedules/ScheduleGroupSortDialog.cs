/*
 * Builds a dialog of six grouping rows and three sorting rows, each row choosing a field and a
 * direction. A change of field raises Changed, which re-runs the enabling cascade only for the
 * collection that owns the row, so grouping and sorting rows open independently. GetGroups and
 * GetSorts read rows from the top down to the first row without a field and pass them through
 * CleanLevels.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using GalvoFen.Commands;
using GalvoFen.ViewModels;

namespace GalvoFen.Schedules
{
    /// <summary>Một hàng cấp nhóm/sắp xếp trong cửa sổ cấu hình.</summary>
    public class ScheduleLevelRowVM : BaseViewModel
    {
        public int Index { get; }
        public string Label { get; }
        public IReadOnlyList<ScheduleFieldOption> Options { get; }

        private string _selectedKey = "";
        public string SelectedKey
        {
            get => _selectedKey;
            set
            {
                if (!SetProperty(ref _selectedKey, value ?? "")) return;
                OnPropertyChanged(nameof(HasField));
                Changed?.Invoke();
            }
        }

        private bool _descending;
        public bool Descending
        {
            get => _descending;
            set
            {
                // A direction change raises no Changed, since it does not affect which rows are
                // enabled.
                if (!SetProperty(ref _descending, value)) return;
                OnPropertyChanged(nameof(DirectionText));
            }
        }
        public string DirectionText => _descending ? "Z → A  (giảm dần)" : "A → Z  (tăng dần)";

        private bool _isEnabled = true;
        public bool IsEnabled { get => _isEnabled; set => SetProperty(ref _isEnabled, value); }

        public bool HasField => !string.IsNullOrEmpty(_selectedKey);

        public RelayCommand ClearCommand { get; }

        public event System.Action Changed;

        public ScheduleLevelRowVM(int index, string label, IReadOnlyList<ScheduleFieldOption> options)
        {
            Index = index;
            Label = label;
            Options = options;
            ClearCommand = new RelayCommand(() => { SelectedKey = ""; Descending = false; });
        }
    }

    /// <summary>
    /// Cửa sổ cấu hình nhóm & sắp xếp (phần 3.28 - giống BIM 360 DM):
    /// Nhóm & Tổng cộng (tối đa 6 cấp) → Sắp xếp (tối đa 3 cấp), có Xóa tất cả.
    /// </summary>
    public class ScheduleGroupSortDialogVM : BaseViewModel
    {
        public ObservableCollection<ScheduleLevelRowVM> GroupRows { get; } = new ObservableCollection<ScheduleLevelRowVM>();
        public ObservableCollection<ScheduleLevelRowVM> SortRows { get; } = new ObservableCollection<ScheduleLevelRowVM>();

        public RelayCommand ClearAllCommand { get; }
        public RelayCommand<Window> CloseCommand { get; }

        public ScheduleGroupSortDialogVM(IReadOnlyList<ScheduleFieldOption> fieldOptions,
            IReadOnlyList<ScheduleSortLevel> groups, IReadOnlyList<ScheduleSortLevel> sorts)
        {
            // The empty-key option (Không) stands for no field.
            var options = new List<ScheduleFieldOption> { new ScheduleFieldOption { Key = "", Display = "(Không)" } };
            options.AddRange(fieldOptions);

            for (int i = 0; i < 6; i++)
                GroupRows.Add(CreateRow(i, $"Cấp {i + 1}", options, i < groups.Count ? groups[i] : null, GroupRows));
            for (int i = 0; i < 3; i++)
                SortRows.Add(CreateRow(i, i == 0 ? "Theo" : "Rồi theo", options, i < sorts.Count ? sorts[i] : null, SortRows));

            UpdateEnabled(GroupRows);
            UpdateEnabled(SortRows);

            ClearAllCommand = new RelayCommand(() =>
            {
                // Setting the properties raises Changed for each row whose field changes,
                // re-running that row's cascade.
                foreach (var r in GroupRows.Concat(SortRows)) { r.SelectedKey = ""; r.Descending = false; }
            });
            CloseCommand = new RelayCommand<Window>(w => { if (w != null) w.DialogResult = false; });
        }

        private ScheduleLevelRowVM CreateRow(int index, string label, IReadOnlyList<ScheduleFieldOption> options,
            ScheduleSortLevel current, ObservableCollection<ScheduleLevelRowVM> owner)
        {
            var row = new ScheduleLevelRowVM(index, label, options);
            // A saved level is restored only when its field is among the options. Its values are
            // set before the Changed handler is attached, so building rows triggers no cascade;
            // the constructor applies the cascade once afterwards.
            if (current != null && options.Any(o => o.Key == current.Field))
            {
                row.SelectedKey = current.Field;
                row.Descending = current.Descending;
            }
            // The handler captures the owning collection, so a group row updates only GroupRows.
            row.Changed += () => UpdateEnabled(owner);
            return row;
        }

        /// <summary>Cấp 2 trở đi chỉ mở ra khi cấp trước đã chọn trường.</summary>
        private static void UpdateEnabled(ObservableCollection<ScheduleLevelRowVM> rows)
        {
            bool allow = true;
            foreach (var row in rows)
            {
                row.IsEnabled = allow;
                allow = allow && row.HasField;
            }
        }

        /// <summary>
        /// The caps match the row counts: 6 group levels and 3 sort levels.
        /// </summary>
        public List<ScheduleSortLevel> GetGroups() => Collect(GroupRows, 6);
        public List<ScheduleSortLevel> GetSorts() => Collect(SortRows, 3);

        /// <summary>
        /// With group rows A, empty, B, only A is returned. CleanLevels then drops repeats, keeping
        /// the first occurrence, so A, A, B yields A, B, and it caps the count at max.
        /// </summary>
        private static List<ScheduleSortLevel> Collect(IEnumerable<ScheduleLevelRowVM> rows, int max)
        {
            // Chỉ nhận các cấp liên tiếp đã chọn trường.
            return ScheduleViewSettings.CleanLevels(rows.TakeWhile(r => r.HasField)
                .Select(r => new ScheduleSortLevel(r.SelectedKey, r.Descending)), max);
        }
    }
}
