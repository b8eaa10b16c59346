using System;
using System.Data;
using System.Data.Common;
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace GalvoFen.Services
{
    /// <summary>
    /// Baseline backups for schedules, stored inside the project database
    /// so they travel with the project across computers.
    /// One row per TimeLiner/Schedule (keyed by TimeLiner Id).
    /// ProjectJson is the full project JSON at save time; AttachLinksJson holds
    /// the 4D attach links inline.
    /// </summary>
    public static class ScheduleBackupStore
    {
        /// <summary>The database context whose backup table has already been created.</summary>
        private static WeakReference<EstimateDbContext> _migratedCtx;

        /// <summary>Resolves the live project database, or null when no
        /// project is open.</summary>
        private static EstimateDbContext GetDb()
        {
            try
            {
                var ctx = EstimateContext.Instance;
                return ctx.IsInitialized ? ctx.Db : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Creates the backup table on first use for each database context.
        /// </summary>
        private static bool EnsureTable(EstimateDbContext db)
        {
            // The cached reference is weak so a closed project's context can be collected; a
            // different or collected context runs the CREATE again, which is harmless because of
            // IF NOT EXISTS.
            if (_migratedCtx != null && _migratedCtx.TryGetTarget(out var migrated) && ReferenceEquals(migrated, db))
                return true;
            try
            {
                db.Database.ExecuteSqlRaw(@"
                    CREATE TABLE IF NOT EXISTS b4d_ScheduleBackups (
                        TimeLinerId     TEXT NOT NULL PRIMARY KEY,
                        Label           TEXT NOT NULL DEFAULT '',
                        CreatedAt       TEXT NOT NULL DEFAULT '',
                        TaskCount       INTEGER NOT NULL DEFAULT 0,
                        ProjectJson     TEXT NOT NULL DEFAULT '',
                        AttachLinksJson TEXT NOT NULL DEFAULT ''
                    );");
                _migratedCtx = new WeakReference<EstimateDbContext>(db);
                return true;
            }
            catch (Exception)
            {
                // Failure is not cached, so the next call retries creating the table.
                return false;
            }
        }

        /// <summary>
        /// Stores a backup, replacing any existing one for the same TimeLiner.
        /// Marks the project dirty so the file saves on close.
        /// </summary>
        public static bool Save(ScheduleBackup backup)
        {
            if (backup == null || string.IsNullOrEmpty(backup.TimeLinerId)) return false;
            var db = GetDb();
            if (db == null || !EnsureTable(db)) return false;
            try
            {
                // An empty CreatedAt is stamped with local time in a fixed sortable format; a
                // caller-supplied value is kept as is.
                if (string.IsNullOrEmpty(backup.CreatedAt))
                    backup.CreatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

                // INSERT OR REPLACE on the TimeLinerId primary key keeps at most one backup per
                // TimeLiner; the new row replaces every column of the old one.
                db.Database.ExecuteSqlRaw(
                    "INSERT OR REPLACE INTO b4d_ScheduleBackups (TimeLinerId, Label, CreatedAt, TaskCount, ProjectJson, AttachLinksJson) VALUES ({0}, {1}, {2}, {3}, {4}, {5})",
                    backup.TimeLinerId, backup.Label ?? "", backup.CreatedAt, backup.TaskCount,
                    backup.ProjectJson ?? "", backup.AttachLinksJson ?? "");
                // The write goes into the project database, so the project must be marked dirty or
                // the backup is lost when the file is not saved.
                ProjectContext.Current?.MarkDirty();
                return true;
            }
            catch (Exception ex) { App.WriteErrorLog("ScheduleBackupStore.Save", ex); return false; }
        }

        /// <summary>
        /// Loads the backup for a TimeLiner, or null if none exists.
        /// withData=false returns just the header
        /// (for listings/metadata, without the large JSON columns).
        /// </summary>
        public static ScheduleBackup Load(string timeLinerId, bool withData = true)
        {
            if (string.IsNullOrEmpty(timeLinerId)) return null;
            var db = GetDb();
            if (db == null || !EnsureTable(db)) return null;
            DbConnection conn = db.Database.GetDbConnection();
            // Only a connection opened here is closed afterwards, so a connection EF Core or a
            // caller already holds stays open.
            bool openedHere = false;
            try
            {
                if (conn.State != ConnectionState.Open)
                {
                    db.Database.OpenConnection();
                    openedHere = true;
                }
                using (var cmd = conn.CreateCommand())
                {
                    // If a transaction is open, execute on it so pending
                    // changes are visible.
                    var tx = db.Database.CurrentTransaction;
                    // Without this, a command on a connection with an active transaction would
                    // fail or miss uncommitted rows.
                    if (tx != null) cmd.Transaction = tx.GetDbTransaction();
                    // The header-only query skips the two JSON columns, which hold the full
                    // project and can be large; ProjectJson and AttachLinksJson then keep their
                    // defaults.
                    cmd.CommandText = withData
                        ? "SELECT Label, CreatedAt, TaskCount, ProjectJson, AttachLinksJson FROM b4d_ScheduleBackups WHERE TimeLinerId = @tl"
                        : "SELECT Label, CreatedAt, TaskCount FROM b4d_ScheduleBackups WHERE TimeLinerId = @tl";
                    var p = cmd.CreateParameter();
                    p.ParameterName = "@tl"; p.Value = timeLinerId;
                    cmd.Parameters.Add(p);
                    using (var r = cmd.ExecuteReader())
                    {
                        if (!r.Read()) return null;
                        var b = new ScheduleBackup
                        {
                            TimeLinerId = timeLinerId,
                            Label = ReadString(r, 0),
                            CreatedAt = ReadString(r, 1),
                            TaskCount = r.IsDBNull(2) ? 0 : Convert.ToInt32(r.GetValue(2), CultureInfo.InvariantCulture),
                        };
                        if (withData)
                        {
                            b.ProjectJson = ReadString(r, 3);
                            b.AttachLinksJson = ReadString(r, 4);
                        }
                        return b;
                    }
                }
            }
            catch (Exception) { return null; }
            finally
            {
                if (openedHere) { try { db.Database.CloseConnection(); } catch { } }
            }
        }

        /// <summary>Removes a TimeLiner's backup (no-op if absent).</summary>
        public static void Delete(string timeLinerId)
        {
            if (string.IsNullOrEmpty(timeLinerId)) return;
            var db = GetDb();
            if (db == null || !EnsureTable(db)) return;
            try
            {
                int n = db.Database.ExecuteSqlRaw(
                    "DELETE FROM b4d_ScheduleBackups WHERE TimeLinerId = {0}",
                    timeLinerId);
                // Deleting a missing row changes nothing, so the project is only marked dirty when
                // a row was removed.
                if (n > 0) ProjectContext.Current?.MarkDirty();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// NULL and missing values come back as an empty string, never null.
        /// </summary>
        private static string ReadString(IDataRecord r, int i)
            => r.IsDBNull(i) ? "" : Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture) ?? "";
    }
}
