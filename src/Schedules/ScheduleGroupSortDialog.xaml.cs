/*
 * Code-behind for a modal dialog that edits grouping and sorting levels plus the itemize and
 * totals check boxes. ScheduleGroupSortDialogVM handles the levels; the Result properties keep
 * their defaults (empty lists, true, true) until OK copies the chosen values into them.
 */
using System.Collections.Generic;
using System.Windows;

namespace GalvoFen.Schedules
{
    public partial class ScheduleGroupSortDialog : Window
    {
        private readonly ScheduleGroupSortDialogVM _vm;
        public List<ScheduleSortLevel> ResultGroups { get; private set; } = new();
        public List<ScheduleSortLevel> ResultSorts { get; private set; } = new();
        public bool ResultItemize { get; private set; } = true;
        public bool ResultTotals { get; private set; } = true;

        public ScheduleGroupSortDialog(IReadOnlyList<ScheduleFieldOption> fieldOptions,
                                       IReadOnlyList<ScheduleSortLevel> groups,
                                       IReadOnlyList<ScheduleSortLevel> sorts,
                                       bool itemize = true, bool totals = true)
        {
            InitializeComponent();
            _vm = new ScheduleGroupSortDialogVM(fieldOptions, groups, sorts);
            DataContext = _vm;
            CbItemize.IsChecked = itemize;
            CbTotals.IsChecked = totals;
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            ResultGroups = _vm.GetGroups();
            ResultSorts = _vm.GetSorts();
            // A null IsChecked counts as false.
            ResultItemize = CbItemize.IsChecked == true;
            ResultTotals = CbTotals.IsChecked == true;
            // Setting DialogResult closes a window opened with ShowDialog, so callers read the
            // Result properties after a true result.
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
