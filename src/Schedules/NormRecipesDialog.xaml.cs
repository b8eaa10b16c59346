using System.Linq;
using System.Windows;

namespace GalvoFen.Schedules
{
    public partial class NormRecipesDialog : Window
    {
        private readonly NormRecipesDialogVM _vm;

        public NormRecipesDialog(ScheduleUCVM scheduleVM)
        {
            InitializeComponent();
            _vm = new NormRecipesDialogVM(scheduleVM);
            DataContext = _vm;
        }

        /// <summary>
        /// Mở dialog với group cụ thể pre-selected.
        /// jumpToGroupKey format: &lt;folderCode&gt;|&lt;groupNormCode&gt;. Null/empty = giữ group mặc định.
        /// </summary>
        public NormRecipesDialog(ScheduleUCVM scheduleVM, string jumpToGroupKey) : this(scheduleVM)
        {
            if (string.IsNullOrEmpty(jumpToGroupKey)) return;
            // Only non-default groups are matched, with an exact ordinal key comparison; an
            // unknown key leaves the initial selection unchanged.
            var group = _vm.Groups.FirstOrDefault(g =>
                !g.IsDefault &&
                string.Equals(g.GroupKey, jumpToGroupKey, System.StringComparison.Ordinal));
            if (group != null) _vm.SelectedGroup = group;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Edits are written back before DialogResult is set, because setting it closes the
            // window.
            _vm.SaveToDefinition();
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        // Open inline picker to swap norm code on the selected mapping row.
        private void ChangeNormCode_Click(object sender, RoutedEventArgs e)
        {
            var sel = _vm.SelectedRecipe;
            if (sel == null) return;
            var picker = new NormPickerDialog(sel.NormCode)
            {
                Owner = this
            };
            if (picker.ShowDialog() == true && picker.SelectedNorm != null)
            {
                sel.NormCode = picker.SelectedNorm.Code;
                // Mới chọn từ picker → coi unit theo định mức.
                sel.AutoUnit = true;
                // Fill TaskName from the picked norm when it is still empty
                if (string.IsNullOrWhiteSpace(sel.TaskName))
                    sel.TaskName = picker.SelectedNorm.Name;
            }
        }
    }
}
