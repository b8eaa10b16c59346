using GalvoFen.Models;
using Microsoft.EntityFrameworkCore;

namespace GalvoFen.Services;

/// <summary>
/// Table <c>b4d_Baselines</c> in data.db: the active baseline of each task of a TimeLiner
/// (planned start, finish and cost, the BAC of EVM). Not the whole-schedule snapshots of
/// ScheduleBackupStore.
/// </summary>
public static class BaselineStore
{
    private sealed class Row
    {
        public string TaskId { get; set; } = "";
        public DateTime Start { get; set; }
        public DateTime Finish { get; set; }
        public double? Cost { get; set; }
    }

    private static EstimateDbContext? OpenDb()
    {
        var ctx = EstimateContext.Instance;
        if (!ctx.IsInitialized || ctx.Db == null) return null;
        ctx.Db.Database.ExecuteSqlRaw(@"
            CREATE TABLE IF NOT EXISTS b4d_Baselines (
                TimeLinerId TEXT NOT NULL,
                TaskId      TEXT NOT NULL,
                Start       TEXT NOT NULL,
                Finish      TEXT NOT NULL,
                Cost        REAL NULL,
                PRIMARY KEY (TimeLinerId, TaskId)
            );");
        return ctx.Db;
    }

    /// <summary>Drops the baseline rows of a removed TimeLiner.</summary>
    public static void Delete(string timeLinerId)
    {
        if (string.IsNullOrEmpty(timeLinerId)) return;
        OpenDb()?.Database.ExecuteSqlRaw("DELETE FROM b4d_Baselines WHERE TimeLinerId = {0}", timeLinerId);
    }

    /// <summary>Puts the stored baseline on the project's tasks; tasks without a row keep theirs.</summary>
    public static void ApplyActive(string timeLinerId, GanttProject project)
    {
        var db = OpenDb();
        if (db == null || project == null || string.IsNullOrEmpty(timeLinerId)) return;
        var rows = db.Database.SqlQueryRaw<Row>(
                "SELECT TaskId, Start, Finish, Cost FROM b4d_Baselines WHERE TimeLinerId = {0}", timeLinerId)
            .ToList().ToDictionary(r => r.TaskId, StringComparer.Ordinal);
        foreach (var t in project.Tasks)
        {
            if (!rows.TryGetValue(t.Id, out var r)) continue;
            t.BaselineStart = r.Start;
            t.BaselineFinish = r.Finish;
            t.BaselineCost = r.Cost;
        }
    }

    /// <summary>
    /// Replaces the stored baseline of the TimeLiner with that of the tasks that have one.
    /// False when there is no open project database or the write failed (nothing changed then).
    /// </summary>
    public static bool SaveActiveFromProject(string timeLinerId, GanttProject project)
    {
        var db = OpenDb();
        if (db == null || project == null || string.IsNullOrEmpty(timeLinerId)) return false;
        using var tx = db.Database.CurrentTransaction == null ? db.Database.BeginTransaction() : null;
        try
        {
            db.Database.ExecuteSqlRaw("DELETE FROM b4d_Baselines WHERE TimeLinerId = {0}", timeLinerId);
            foreach (var t in project.Tasks.Where(t => !string.IsNullOrEmpty(t.Id) && (t.HasBaseline || t.BaselineCost.HasValue)))
                db.Database.ExecuteSqlRaw(
                    "INSERT OR REPLACE INTO b4d_Baselines (TimeLinerId, TaskId, Start, Finish, Cost) VALUES ({0}, {1}, {2}, {3}, {4})",
                    timeLinerId, t.Id, t.BaselineStart, t.BaselineFinish, t.BaselineCost);
            tx?.Commit();
            ProjectContext.Current?.MarkDirty();
            return true;
        }
        catch (Exception ex)
        {
            try { tx?.Rollback(); } catch { }
            App.WriteErrorLog("BaselineStore.SaveActiveFromProject", ex);
            return false;
        }
    }
}
