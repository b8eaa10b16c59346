/*
 * Drives a filter dialog of six condition rows, each pairing a field, an operator and a value,
 * with value suggestions taken from a supplied lookup. Rows raise Changed when the field, operator
 * or value is edited. The dialog reacts by re-running the cascade that enables a row only when
 * every row above it has a field, and by refreshing SummaryText. GetSettings turns the rows that
 * have a field into rules, drops those still invalid and adds the And/Or choice.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using GalvoFen.Commands;
using GalvoFen.ViewModels;

namespace GalvoFen.Schedules
{
    /// <summary>Một hàng điều kiện trong cửa sổ Bộ lọc (phần 3.28).</summary>
    public class ScheduleFilterRuleRowVM : BaseViewModel
    {
        /// <summary>
        /// Maps a field key to its distinct values; called whenever the field changes and when a
        /// saved rule is restored.
        /// </summary>
        private readonly Func<string, List<string>> _distinctProvider;

        public int Index { get; }
        public string Label => $"{Index + 1}.";
        public IReadOnlyList<ScheduleFieldOption> FieldOptions { get; }
        public IReadOnlyList<ScheduleFilterOperatorOption> OperatorOptions => ScheduleViewSettings.OperatorOptions;

        public ObservableCollection<string> Suggestions { get; } = new ObservableCollection<string>();

        private string _field = "";
        public string Field
        {
            get => _field;
            set
            {
                // Returns early when SetProperty reports no change, so reselecting the same field
                // neither reloads suggestions nor raises Changed.
                if (!SetProperty(ref _field, value ?? "")) return;
                OnPropertyChanged(nameof(HasField));
                OnPropertyChanged(nameof(IsValueEnabled));
                LoadSuggestions();
                Changed?.Invoke();
            }
        }

        private ScheduleFilterOperator _operator;
        public ScheduleFilterOperator Operator
        {
            get => _operator;
            set
            {
                if (!SetProperty(ref _operator, value)) return;
                OnPropertyChanged(nameof(IsValueEnabled));
                OnPropertyChanged(nameof(ValueHint));
                Changed?.Invoke();
            }
        }

        /// <summary>
        /// Holds the text Value had before its latest change, for use by SelectedSuggestion.
        /// </summary>
        private string _previousValue = "";
        private string _value = "";
        public string Value
        {
            get => _value;
            set
            {
                var old = _value;
                if (!SetProperty(ref _value, value ?? "")) return;
                _previousValue = old;
                Changed?.Invoke();
            }
        }

        /// <summary>Chọn gợi ý = nối vào cuối danh sách (giá trị danh sách dùng dấu ;).</summary>
        public string SelectedSuggestion
        {
            // Always null, so the picker shows no selection and every pick arrives through the
            // setter.
            get => null;
            set
            {
                // Picks are appended only under OneOf; under any other operator the setter ignores
                // them.
                if (string.IsNullOrEmpty(value) || _operator != ScheduleFilterOperator.OneOf) return;
                // If Value already equals the picked item, the list is built from the text before
                // that edit: with earlier text A; B and a pick of C, the result is A; B; C. An
                // item already in the list is not added twice.
                var list = ScheduleFilterEvaluator.SplitList(_value == value ? _previousValue : _value).ToList();
                if (!list.Contains(value)) list.Add(value);
                var combined = string.Join("; ", list);
                // The assignment is queued on the dispatcher, so it runs after the current update
                // rather than inside it; with no application object nothing is assigned.
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(new System.Action(() => Value = combined));
            }
        }

        public bool HasField => !string.IsNullOrEmpty(_field);
        public bool IsValueEnabled => HasField && ScheduleViewSettings.OperatorNeedsValue(_operator);
        public string ValueHint => _operator == ScheduleFilterOperator.OneOf
            ? "Nhiều giá trị cách nhau bằng dấu ; - chọn trong danh sách để nối thêm"
            : "Gõ giá trị hoặc chọn trong danh sách (giá trị có trên bảng)";

        /// <summary>Đã chọn trường và toán tử cần giá trị nhưng chưa nhập giá trị.</summary>
        public bool IsIncomplete => HasField && ScheduleViewSettings.OperatorNeedsValue(_operator) && string.IsNullOrWhiteSpace(_value);

        private bool _isEnabled = true;
        public bool IsEnabled { get => _isEnabled; set => SetProperty(ref _isEnabled, value); }

        public RelayCommand ClearCommand { get; }

        public event System.Action Changed;

        public ScheduleFilterRuleRowVM(int index, IReadOnlyList<ScheduleFieldOption> fieldOptions,
            Func<string, List<string>> distinctProvider, ScheduleFilterRule current)
        {
            Index = index;
            FieldOptions = fieldOptions;
            _distinctProvider = distinctProvider;
            // Clearing through the properties rather than the fields raises Changed, so the dialog
            // re-runs its cascade and summary.
            ClearCommand = new RelayCommand(() =>
            {
                Field = "";
                Operator = ScheduleFilterOperator.Equals;
                Value = "";
            });

            // A saved rule is restored only if its field is among the options; otherwise the row
            // starts empty. The backing fields are set directly, so no Changed fires while the
            // dialog is being built.
            if (current != null && fieldOptions.Any(o => o.Key == current.Field))
            {
                _field = current.Field;
                _operator = current.Operator;
                _value = current.Value ?? "";
                LoadSuggestions();
            }
        }

        private void LoadSuggestions()
        {
            Suggestions.Clear();
            if (!HasField) return;
            // An exception from the provider leaves the list partly or fully empty instead of
            // reaching the dialog.
            try
            {
                foreach (var v in _distinctProvider(_field)) Suggestions.Add(v);
            }
            catch { /* gợi ý chỉ là tiện ích - không để vỡ dialog */ }
        }

        /// <summary>
        /// Value is trimmed, so a value made only of spaces later fails IsValid.
        /// </summary>
        public ScheduleFilterRule ToRule() => new ScheduleFilterRule
        {
            Field = _field,
            Operator = _operator,
            Value = (_value ?? "").Trim()
        };
    }

    /// <summary>View model cửa sổ Bộ lọc bảng kê: 6 điều kiện + Và/Hoặc.</summary>
    public class ScheduleFilterDialogVM : BaseViewModel
    {
        private readonly QuantityScheduleDefinition _def;

        public ObservableCollection<ScheduleFilterRuleRowVM> Rows { get; } = new ObservableCollection<ScheduleFilterRuleRowVM>();

        private bool _matchAny;
        public bool MatchAny
        {
            get => _matchAny;
            set { if (SetProperty(ref _matchAny, value)) { OnPropertyChanged(nameof(MatchAll)); OnPropertyChanged(nameof(SummaryText)); } }
        }
        public bool MatchAll { get => !_matchAny; set => MatchAny = !value; }

        public string SummaryText
        {
            get
            {
                var settings = GetSettings();
                return settings.HasRules
                    ? ScheduleViewSettings.DescribeFilter(_def, settings)
                    : "Chưa có điều kiện - bảng hiện mọi cấu kiện.";
            }
        }

        public RelayCommand ClearAllCommand { get; }
        public RelayCommand<Window> CloseCommand { get; }

        public ScheduleFilterDialogVM(QuantityScheduleDefinition def, IReadOnlyList<ScheduleFieldOption> fieldOptions,
            ScheduleFilterSettings current, Func<string, List<string>> distinctProvider)
        {
            _def = def;
            var options = new List<ScheduleFieldOption> { new ScheduleFieldOption { Key = "", Display = "(Không)" } };
            options.AddRange(fieldOptions);

            _matchAny = current?.MatchAny ?? false;
            // Only valid saved rules are loaded, filling rows from the top in stored order; rows
            // past the rule count start empty.
            var existing = current?.ValidRules ?? new List<ScheduleFilterRule>();
            for (int i = 0; i < 6; i++)
            {
                var row = new ScheduleFilterRuleRowVM(i, options, distinctProvider,
                    i < existing.Count ? existing[i] : null);
                row.Changed += OnRowChanged;
                Rows.Add(row);
            }
            // Run once after all six rows exist, because restoring rows raises no Changed events.
            UpdateEnabled();

            ClearAllCommand = new RelayCommand(() =>
            {
                foreach (var r in Rows) r.ClearCommand.Execute(null);
            });
            CloseCommand = new RelayCommand<Window>(w => { if (w != null) w.DialogResult = false; });
        }

        private void OnRowChanged()
        {
            UpdateEnabled();
            OnPropertyChanged(nameof(SummaryText));
        }

        /// <summary>
        /// With fields in rows 1 and 2 and none in row 3, rows 1 to 3 are enabled and rows 4 to 6
        /// are disabled. A disabled row keeps its contents.
        /// </summary>
        private void UpdateEnabled()
        {
            bool allow = true;
            foreach (var row in Rows)
            {
                row.IsEnabled = allow;
                allow = allow && row.HasField;
            }
        }

        /// <summary>
        /// Takes every row with a field, not only the enabled ones, and drops rules that are still
        /// invalid, e.g. Equals with a blank value.
        /// </summary>
        public ScheduleFilterSettings GetSettings() => new ScheduleFilterSettings
        {
            MatchAny = _matchAny,
            Rules = Rows.Where(r => r.HasField).Select(r => r.ToRule()).Where(r => r.IsValid).ToList()
        };

        /// <summary>Số thứ tự các hàng có điều kiện nhưng thiếu giá trị.</summary>
        public List<int> GetIncompleteRows() => Rows.Where(r => r.IsIncomplete).Select(r => r.Index + 1).ToList();
    }
}
