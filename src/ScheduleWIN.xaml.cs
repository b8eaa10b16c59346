/*
 * Provides the dialog for creating or editing a quantity schedule, plus two converters used by its
 * data grid. RowCellConverter binds each dynamic column to the row's value under a column key.
 * SingleFieldSumConverter totals one column over the rows, walking nested groups when the view is
 * grouped. The window wraps a ScheduleVM, forwards double-clicks to its add and remove commands,
 * and on OK validates the choices before building Result and closing with DialogResult true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using GalvoFen.Schedules;

namespace GalvoFen
{
    // ---- Converter: tổng một cột (sum) — bỏ qua giá trị không phải số, giữ đơn vị ----
    public class SingleFieldSumConverter : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// The sum comes from the raw values through TryParseNumber, while the unit is taken from
        /// the displayed text, and only the first unit found is kept. For example, cells "12.5 m"
        /// and "3 m" give 15.5, formatted by FormatNumber and followed by " m".
        /// </summary>
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var items = value as System.Collections.IEnumerable;
            var key = parameter as string;
            if (items == null || System.String.IsNullOrEmpty(key))
                return "";

            double sum = 0;
            bool hasNum = false;
            string unit = "";
            // Flatten (lồng GroupBy tạo CollectionViewGroup)
            var flat = new System.Collections.Generic.List<QuantityRow>();
            Flatten(items, flat);

            foreach (var item in flat)
            {
                var cell = item[key];
                // Blank cells and "-" placeholders add nothing to the sum and cannot supply the
                // unit.
                if (System.String.IsNullOrEmpty(cell) || cell == "-") continue;

                var trimmed = cell.Trim();
                int sp = trimmed.IndexOf(' ');
                // The text is trimmed first, so sp > 0 means a value followed by a unit; "2 m2"
                // yields the unit "m2".
                if (sp > 0 && System.String.IsNullOrEmpty(unit)) unit = trimmed.Substring(sp + 1);

                if (ScheduleViewSettings.TryParseNumber(item.GetRaw(key), out double number))
                {
                    sum += number;
                    hasNum = true;
                }
            }

            // If no cell parses as a number, the result is empty rather than a total of zero.
            if (!hasNum) return "";
            string formattedSum = ScheduleViewSettings.FormatNumber(sum);
            return System.String.IsNullOrEmpty(unit) ? formattedSum : (formattedSum + " " + unit);
        }

        /// <summary>
        /// Grouping can nest groups inside groups, so this recurses into each CollectionViewGroup,
        /// and any item that is neither a row nor a group is skipped.
        /// </summary>
        private static void Flatten(System.Collections.IEnumerable items, System.Collections.Generic.List<QuantityRow> result)
        {
            foreach (object obj in items)
            {
                if (obj is QuantityRow r)
                {
                    result.Add(r);
                }
                else if (obj is System.Windows.Data.CollectionViewGroup grp)
                {
                    Flatten(grp.Items, result);
                }
            }
        }

        public object ConvertBack(object v, System.Type t, object p, System.Globalization.CultureInfo c) { throw new System.NotSupportedException(); }
    }

    /// <summary>
    /// Binding một cell động của DataGrid: lấy giá trị của row theo key column.
    /// </summary>
    internal sealed class RowCellConverter : IValueConverter
    {
        public static readonly RowCellConverter Instance = new RowCellConverter();

        /// <summary>
        /// The binding has no Path, so its source is the cell's DataContext, which is the row; the
        /// converter then looks up the key.
        /// </summary>
        public static Binding CreateBinding(string key) => new Binding
        {
            Mode = BindingMode.OneWay,
            Converter = Instance,
            ConverterParameter = key
        };

        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => value is QuantityRow row && parameter is string key ? row[key] : "";

        /// <summary>
        /// DoNothing leaves the row unchanged, which keeps these cells read-only.
        /// </summary>
        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => System.Windows.Data.Binding.DoNothing;
    }

    public partial class ScheduleWIN : Window
    {
        private readonly ScheduleVM _vm;
        public QuantityScheduleDefinition Result { get; private set; }

        public ScheduleWIN()
        {
            InitializeComponent();
            _vm = new ScheduleVM();
            _vm.ScheduleTitle = "Create new Schedule";
            DataContext = _vm;
            // Categories are loaded only after the window has loaded, and only for a new schedule;
            // the edit constructor does not load them.
            Loaded += async (_, _) => await _vm.LoadCategoriesAsync();
        }

        public ScheduleWIN(QuantityScheduleDefinition existing)
        {
            InitializeComponent();
            _vm = new ScheduleVM(existing);
            _vm.ScheduleTitle = "Edit: " + existing.Name;
            DataContext = _vm;
        }

        private void AvailableField_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (_vm.AddFieldCommand.CanExecute(null))
                _vm.AddFieldCommand.Execute(null);
        }

        private void SelectedField_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (_vm.RemoveFieldCommand.CanExecute(null))
                _vm.RemoveFieldCommand.Execute(null);
        }

        private void MultiCategory_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox combo && combo.SelectedItem != null)
            {
                // Setting SelectedItem to null raises SelectionChanged again, and the null check
                // above ends that second call.
                combo.SelectedItem = null;
                _vm.RefreshCategoryChoicesText();
            }
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            if (_vm.SelectedFields.Count == 0)
            {
                BTMessage.Message("Vui lòng chọn ít nhất 1 trường (field) để thống kê.", MessageInfo.Warning);
                return;
            }
            if (!_vm.HasValidCategorySelection)
            {
                BTMessage.Message("Multi-Category: hãy tick ít nhất 1 Category.", MessageInfo.Warning);
                return;
            }
            // Result is set only after both checks pass, so it stays null after Cancel.
            Result = _vm.BuildDefinition();
            DialogResult = true;
        }
        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
