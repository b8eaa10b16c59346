/*
 * Backs the sync preview dialog. The plan's operations are listed in an ObservableCollection for
 * binding, but the items are the same SyncOperation objects the plan holds. Edits made by the bulk
 * commands to Action and ForceApply therefore reach ApplyPlan when Apply runs. Plan counts are
 * read live from those operations, so each command raises SummaryText afterwards.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using GalvoFen.Commands;
using GalvoFen.Models;
using GalvoFen.ViewModels;

namespace GalvoFen.Schedules
{
    public class SyncPreviewDialogVM : BaseViewModel
    {
        private readonly EstimateProject _targetProject;

        public SyncPlan Plan { get; }
        public ObservableCollection<SyncOperation> Operations { get; }

        // ═══ Computed for binding ═══
        public string SummaryText
        {
            get
            {
                // The total counts every row. The three figures beside it count actions, so forced
                // rows stay under Skip.
                int total = Operations.Count;
                return $"Tạo {Plan.CreateCount}, Update {Plan.UpdateCount}, " +
                       $"Skip {Plan.SkipCount}  ({total} tổng)";
            }
        }

        public string ScheduleProjectInfo
        {
            get => $"Schedule: \"{Plan.ScheduleName}\"  →  Project: \"{Plan.ProjectName}\"";
        }

        public bool HasWarnings => Plan.GeneralWarnings.Count > 0;
        public string WarningsText => string.Join("\n", Plan.GeneralWarnings);

        public SyncResult Result { get; private set; }

        // ═══ Commands ═══
        public RelayCommand SkipAllUpdatesCommand { get; }
        public RelayCommand ForceApplyAllCommand { get; }
        public RelayCommand ResetForceCommand { get; }
        public RelayCommand HelpCommand { get; private set; }
        public RelayCommand<Window> CloseCommand { get; set; }

        public SyncPreviewDialogVM(SyncPlan plan, EstimateProject targetProject)
        {
            Plan = plan ?? throw new System.ArgumentNullException(nameof(plan));
            _targetProject = targetProject ?? throw new System.ArgumentNullException(nameof(targetProject));
            // This is a new collection that holds the same operation instances, not copies.
            Operations = new ObservableCollection<SyncOperation>();
            foreach (var op in plan.Operations)
                Operations.Add(op);

            // Turns Update rows into unforced NoChange rows, which ApplyPlan skips; ticking Force
            // on such a row writes its update again.
            SkipAllUpdatesCommand = new RelayCommand(_ =>
            {
                foreach (var op in Operations.Where(o => o.Action == SyncAction.Update))
                {
                    op.Action = SyncAction.NoChange;
                    op.ForceApply = false;
                }
                // The changed Action moves these rows from the Update to the Skip count; the
                // property is raised so the bound text is refreshed.
                OnPropertyChanged(nameof(SummaryText));
            });

            // Forced SkipManualEdit and NoChange rows have an existing item, so ApplyPlan takes
            // its update path. That overwrites the quantity and clears IsManuallyEdited, replacing
            // a user's manual edit. SkipResolverFailed rows are left unforced.
            ForceApplyAllCommand = new RelayCommand(_ =>
            {
                foreach (var op in Operations.Where(o =>
                    o.Action == SyncAction.SkipManualEdit || o.Action == SyncAction.NoChange))
                    op.ForceApply = true;
                OnPropertyChanged(nameof(SummaryText));
            });

            // This only clears ForceApply. Rows that SkipAllUpdatesCommand turned into NoChange
            // keep that action.
            ResetForceCommand = new RelayCommand(_ =>
            {
                foreach (var op in Operations)
                    op.ForceApply = false;
                OnPropertyChanged(nameof(SummaryText));
            });

            CloseCommand = new RelayCommand<Window>(p => p?.Close());

            HelpCommand = new RelayCommand(p =>
            {
                // UseShellExecute is set so the help address opens in the system's default handler
                // rather than being started as an executable.
                var psi = new System.Diagnostics.ProcessStartInfo(HelpURL.HelpSchedule) { UseShellExecute = true };
                System.Diagnostics.Process.Start(psi);
            });
        }

        /// <summary>
        /// Apply plan vào project, return result.
        /// </summary>
        public SyncResult Apply()
        {
            // ApplyPlan changes the target project's active version in place. The result is kept
            // so the dialog can expose it after closing.
            Result = QtoSyncService.Instance.ApplyPlan(Plan, _targetProject);
            return Result;
        }
    }
}
