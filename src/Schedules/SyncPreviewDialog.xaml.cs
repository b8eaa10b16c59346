/*
 * Shows a sync plan for preview and lets the user edit it before applying. On Apply, it runs the
 * plan through SyncPreviewDialogVM and closes with DialogResult true.
 */
using System.Windows;

namespace GalvoFen.Schedules
{
    public partial class SyncPreviewDialog : Window
    {
        private readonly SyncPreviewDialogVM _vm;
        /// <summary>
        /// Stays null until Apply actually runs, including when the dialog is cancelled.
        /// </summary>
        public SyncResult Result => _vm.Result;

        public SyncPreviewDialog(SyncPlan plan, GalvoFen.Models.EstimateProject targetProject)
        {
            InitializeComponent();
            _vm = new SyncPreviewDialogVM(plan, targetProject);
            DataContext = _vm;
        }

        private void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            // With nothing applyable, the dialog stays open and the project is left untouched.
            if (_vm.Plan.TotalApplyable == 0)
            {
                BTMessage.Show(
                    "Không có operations nào sẽ được apply.\nNếu muốn apply skipped items, tick checkbox 'Force' từng row.",
                    "Sync Preview", MessageButtons.OK, MessageInfo.Information);
                return;
            }

            _vm.Apply();
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
