/*
 * Carries what QtoSyncService.BuildPlan produces and what ApplyPlan returns: a plan holding one
 * SyncOperation per group and norm pair plus general warnings, and the counters of an apply run.
 * Each count is computed from Operations on every read, so a changed Action or ForceApply shows up
 * at once.
 */
using System.Collections.Generic;
using System.Linq;

namespace GalvoFen.Schedules
{
    /// <summary>Kế hoạch sync: danh sách operations từ schedule vào project.</summary>
    public class SyncPlan
    {
        public int CreateCount => Operations.Count(o => o.Action == SyncAction.Create);
        public int UpdateCount => Operations.Count(o => o.Action == SyncAction.Update);
        public int SkipCount => Operations.Count(o =>
            o.Action == SyncAction.SkipManualEdit ||
            o.Action == SyncAction.SkipResolverFailed ||
            o.Action == SyncAction.NoChange);
        /// <summary>
        /// This matches the test ApplyPlan uses to decide what to write. A forced SkipManualEdit
        /// row counts here and also in SkipCount, so these counts can add up to more than
        /// Operations.Count.
        /// </summary>
        public int TotalApplyable => Operations.Count(o =>
            o.Action == SyncAction.Create || o.Action == SyncAction.Update || o.ForceApply);

        public string ScheduleId { get; set; } = "";
        public string ScheduleName { get; set; } = "";
        public string ProjectId { get; set; } = "";
        public string ProjectName { get; set; } = "";
        public List<SyncOperation> Operations { get; set; } = new List<SyncOperation>();
        public List<string> GeneralWarnings { get; set; } = new List<string>();
    }

    /// <summary>Kết quả apply một SyncPlan.</summary>
    public class SyncResult
    {
        public int Created { get; set; }
        public int Updated { get; set; }
        public int Skipped { get; set; }
        public int Failed { get; set; }
        /// <summary>
        /// Norm or price lookup errors from TryAssignNorm go into Errors without raising Failed, so
        /// Success can be true while Errors is not empty.
        /// </summary>
        public bool Success => Failed == 0;
        public string Summary =>
            $"Tạo {Created}, Update {Updated}, Skip {Skipped}" + (Failed > 0 ? $", LỖI {Failed}" : "");
        public List<string> Errors { get; set; } = new List<string>();
    }
}
