/*
 * Code-behind for the filter dialog. The constructor builds a ScheduleFilterDialogVM from the
 * schedule definition, the field options, the current settings and a function that returns a list
 * of strings for a given string, then binds it as DataContext. OK checks for incomplete conditions
 * and publishes Result only when there are none.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace GalvoFen.Schedules
{
    public partial class ScheduleFilterDialog : Window
    {
        private readonly ScheduleFilterDialogVM _vm;

        public ScheduleFilterSettings Result { get; private set; }

        public ScheduleFilterDialog(QuantityScheduleDefinition def, IReadOnlyList<ScheduleFieldOption> fieldOptions, ScheduleFilterSettings current, Func<string, List<string>> distinctProvider)
        {
            InitializeComponent();
            _vm = new ScheduleFilterDialogVM(def, fieldOptions, current, distinctProvider);
            DataContext = _vm;
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // Conditions without a value must be completed or removed before saving.
            var incomplete = _vm.GetIncompleteRows();
            if (incomplete.Count > 0)
            {
                // Shows a warning that lists the incomplete conditions and leaves the dialog open.
                BTMessage.Message("Điều kiện " + string.Join(", ", incomplete)
                    + " chưa có giá trị.\nNhập giá trị, hoặc bấm × để bỏ điều kiện đó.", MessageInfo.Warning);
                return;
            }
            // Result is set only by a successful OK; after Cancel it stays null.
            Result = _vm.GetSettings();
            // Assigning DialogResult ends a dialog opened with ShowDialog.
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
