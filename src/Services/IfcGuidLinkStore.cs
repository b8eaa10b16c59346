/*
 * Keeps the IFC GlobalId links of schedule tasks in a SQLite table, with one row per (TimeLinerId,
 * TaskId, Label). SaveAll replaces every row of a timeline with the project's current links,
 * ApplyTo rebuilds each task's link maps from those rows, and DeleteAll removes them. Each public
 * method first resolves the open database through GetDb and then calls EnsureTable, which runs the
 * table DDL once per live context instance, tracked by a weak reference. GlobalIds recorded as
 * missing are stored with Missing = 1 under a label built from the "#" prefix plus the id.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using GalvoFen.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace GalvoFen.Services;

/// <summary>
/// Bảng <c>b4d_TaskIfcGuids</c> trong SQLite — một dòng mỗi cặp (công tác, nhãn) → GlobalId IFC.
/// </summary>
public static class IfcGuidLinkStore
{
    /// <summary>Tiền tố nhãn cho GlobalId còn thiếu.</summary>
    private const string MissingPrefix = "#";

    // Đã kiểm tra DDL cho từng DbContext để chỉ chạy CREATE TABLE một lần.
    private static WeakReference<EstimateDbContext>? _migratedCtx;

    /// <summary>
    /// Returns null when the shared estimate context is not initialized or reading it throws; the
    /// public methods treat null as "do nothing" (SaveAll returns false).
    /// </summary>
    private static EstimateDbContext? GetDb()
    {
        try
        {
            var ctx = EstimateContext.Instance;
            return ctx.IsInitialized ? ctx.Db : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Đảm bảo bảng tồn tại trên csdl đang mở.
    /// </summary>
    private static bool EnsureTable(EstimateDbContext db)
    {
        // The cache hits only while the same context instance is still alive. A new or collected
        // context runs the DDL again, which the IF NOT EXISTS clauses make harmless.
        if (_migratedCtx != null && _migratedCtx.TryGetTarget(out var cached) && ReferenceEquals(cached, db))
            return true;

        try
        {
            db.Database.ExecuteSqlRaw(@"
                    CREATE TABLE IF NOT EXISTS b4d_TaskIfcGuids (
                        TimeLinerId TEXT NOT NULL,
                        TaskId      TEXT NOT NULL,
                        Label       TEXT NOT NULL,
                        GlobalId    TEXT NOT NULL,
                        Missing     INTEGER NOT NULL DEFAULT 0,
                        PRIMARY KEY (TimeLinerId, TaskId, Label)
                    );");
            db.Database.ExecuteSqlRaw(
                "CREATE INDEX IF NOT EXISTS IX_b4dTaskIfcGuids_GlobalId ON b4d_TaskIfcGuids (GlobalId);");

            // The context is remembered only after both statements succeed; a failure returns
            // false without caching, so the next call tries again.
            _migratedCtx = new WeakReference<EstimateDbContext>(db);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Ghi lại toàn bộ ánh xạ của <paramref name="project"/> cho TimeLiner <paramref name="timeLinerId"/>.
    /// Xoá hết liên kết cũ của timeline này rồi ghi lại — tính chất idempotent, gọi bao nhiêu lần cũng được.
    /// </summary>
    public static bool SaveAll(string timeLinerId, GanttProject? project)
    {
        if (string.IsNullOrEmpty(timeLinerId) || project == null) return false;

        var db = GetDb();
        if (db == null) return false;
        if (!EnsureTable(db)) return false;

        // Tách trước, đưa khỏi connection để giữ write lock càng ngắn càng tốt.
        var rows = new List<(string TaskId, string Label, string GlobalId, int Missing)>();
        foreach (var task in project.Tasks)
        {
            // Tasks without an Id are skipped because TaskId is part of the NOT NULL primary key.
            if (string.IsNullOrEmpty(task.Id)) continue;

            // Đi theo LinkedIfcIds — chỉ lưu các nhãn đang liên kết.
            var seenLabels = new HashSet<string>(StringComparer.Ordinal);
            foreach (var label in task.LinkedIfcIds)
            {
                // Duplicate labels are dropped, and a label only yields a row if IfcGuids holds a
                // non-empty GUID for it. For example, LinkedIfcIds ["A","A","B"] with IfcGuids {A:
                // g1} produces the single row (A, g1, 0).
                if (string.IsNullOrEmpty(label) || !seenLabels.Add(label)) continue;
                if (!task.IfcGuids.TryGetValue(label, out var guid) || string.IsNullOrEmpty(guid)) continue;
                rows.Add((task.Id, label, guid, 0));
            }

            foreach (var guid in task.MissingIfcGuids.Distinct(StringComparer.Ordinal))
            {
                if (string.IsNullOrEmpty(guid)) continue;
                // The "#" prefix keeps missing-GUID labels apart from linked labels in the primary
                // key; GUID "x" becomes label "#x" with Missing = 1.
                rows.Add((task.Id, MissingPrefix + guid, guid, 1));
            }
        }

        // Rows are built before the connection is touched. The connection is opened only if it is
        // closed, and only then closed again in finally.
        var conn = db.Database.GetDbConnection();
        bool openedHere = false;
        IDbContextTransaction? tx = null;

        try
        {
            if (conn.State != System.Data.ConnectionState.Open)
            {
                db.Database.OpenConnection();
                openedHere = true;
            }

            // If a transaction is already running, the writes join it and committing is left to
            // its owner; otherwise a local transaction is started and committed after the inserts.
            var ambient = db.Database.CurrentTransaction;
            if (ambient == null) tx = db.Database.BeginTransaction();
            var dbTx = (ambient ?? tx)!.GetDbTransaction();

            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = dbTx;
                // Deleting and re-inserting inside one transaction means a rollback leaves the
                // earlier links for this timeline intact.
                cmd.CommandText = "DELETE FROM b4d_TaskIfcGuids WHERE TimeLinerId = @tl";
                AddParam(cmd, "@tl", timeLinerId);
                cmd.ExecuteNonQuery();
            }

            if (rows.Count > 0)
            {
                using var cmd = conn.CreateCommand();
                cmd.Transaction = dbTx;
                // OR REPLACE makes a repeated key overwrite the earlier row instead of failing the
                // whole batch.
                cmd.CommandText =
                    "INSERT OR REPLACE INTO b4d_TaskIfcGuids (TimeLinerId, TaskId, Label, GlobalId, Missing) " +
                    "VALUES (@tl, @task, @label, @guid, @missing)";
                // One command is reused for every row: only the Value of the per-row parameters
                // changes inside the loop.
                AddParam(cmd, "@tl", timeLinerId);
                var pTask = AddParam(cmd, "@task", "");
                var pLabel = AddParam(cmd, "@label", "");
                var pGuid = AddParam(cmd, "@guid", "");
                var pMissing = AddParam(cmd, "@missing", 0);

                foreach (var row in rows)
                {
                    pTask.Value = row.TaskId;
                    pLabel.Value = row.Label;
                    pGuid.Value = row.GlobalId;
                    pMissing.Value = row.Missing;
                    cmd.ExecuteNonQuery();
                }
            }

            tx?.Commit();

            // The current project is marked dirty only after the write has succeeded.
            var dirtyProject = ProjectContext.Current;
            dirtyProject?.MarkDirty();
            return true;
        }
        catch (Exception ex)
        {
            // Only a locally started transaction is rolled back, and an error during rollback is
            // swallowed so the original exception is still logged.
            try { tx?.Rollback(); } catch { }
            App.WriteErrorLog("IfcGuidLinkStore.SaveAll", ex);
            return false;
        }
        finally
        {
            // The local transaction is disposed, and the connection is closed only if this method
            // opened it.
            tx?.Dispose();
            if (openedHere)
            {
                try { db.Database.CloseConnection(); } catch { }
            }
        }
    }

    /// <summary>
    /// Đổ ánh xạ của một TimeLiner vào <paramref name="project"/>.
    /// <para>
    /// <c>IfcGuids</c> và <c>MissingIfcGuids</c> của mỗi công tác được thay hẳn bằng dữ liệu trong bảng;
    /// chỉ nhãn còn nằm trong <c>LinkedIfcIds</c> mới được nạp vào <c>IfcGuids</c>.
    /// </para>
    /// </summary>
    public static void ApplyTo(string timeLinerId, GanttProject? project)
    {
        // An empty id or null project returns without any change to the project.
        if (string.IsNullOrEmpty(timeLinerId) || project == null) return;

        var db = GetDb();
        if (db == null) return;
        if (!EnsureTable(db)) return;

        // TaskId -> các dòng liên kết của công tác đó.
        var byTask = new Dictionary<string, List<(string Label, string Guid, bool Missing)>>(StringComparer.Ordinal);

        var conn = db.Database.GetDbConnection();
        bool openedHere = false;
        try
        {
            if (conn.State != System.Data.ConnectionState.Open)
            {
                db.Database.OpenConnection();
                openedHere = true;
            }

            // Bám vào transaction đang mở để thấy cả dữ liệu chưa commit.
            var ambient = db.Database.CurrentTransaction;

            using (var sel = conn.CreateCommand())
            {
                if (ambient != null) sel.Transaction = ambient.GetDbTransaction();
                sel.CommandText = "SELECT TaskId, Label, GlobalId, Missing FROM b4d_TaskIfcGuids WHERE TimeLinerId = @tl";
                AddParam(sel, "@tl", timeLinerId);
                using var rdr = sel.ExecuteReader();
                while (rdr.Read())
                {
                    var taskId = ReadString(rdr, 0);
                    if (string.IsNullOrEmpty(taskId)) continue;
                    if (!byTask.TryGetValue(taskId, out var list))
                        byTask[taskId] = list = new List<(string, string, bool)>();
                    // A NULL or zero Missing column reads as a linked row.
                    var missing = !rdr.IsDBNull(3) && Convert.ToInt32(rdr.GetValue(3), CultureInfo.InvariantCulture) != 0;
                    list.Add((ReadString(rdr, 1), ReadString(rdr, 2), missing));
                }
            }
        }
        catch (Exception)
        {
            // A read failure returns before the tasks are cleared, so the project keeps its
            // current maps.
            return;
        }
        finally
        {
            if (openedHere)
            {
                try { db.Database.CloseConnection(); } catch { }
            }
        }

        // Every task is cleared, so a task with no rows in the table ends up with empty IfcGuids
        // and MissingIfcGuids.
        foreach (var task in project.Tasks)
        {
            task.IfcGuids.Clear();
            task.MissingIfcGuids.Clear();
        }

        foreach (var task in project.Tasks)
        {
            if (string.IsNullOrEmpty(task.Id) || !byTask.TryGetValue(task.Id, out var recs)) continue;

            // Linked rows are applied only for labels still present in LinkedIfcIds; missing rows
            // are applied whatever their label is.
            var wanted = new HashSet<string>(task.LinkedIfcIds, StringComparer.Ordinal);
            foreach (var rec in recs)
            {
                if (string.IsNullOrEmpty(rec.Guid)) continue;
                if (rec.Missing)
                {
                    // Duplicate missing GUIDs are added only once.
                    if (!task.MissingIfcGuids.Contains(rec.Guid)) task.MissingIfcGuids.Add(rec.Guid);
                    continue;
                }
                if (!wanted.Contains(rec.Label)) continue;
                task.IfcGuids[rec.Label] = rec.Guid;
            }
        }
    }

    /// <summary>Xoá sạch liên kết của một TimeLiner — gọi khi xoá timeline.</summary>
    public static void DeleteAll(string timeLinerId)
    {
        if (string.IsNullOrEmpty(timeLinerId)) return;

        var db = GetDb();
        if (db == null) return;
        if (!EnsureTable(db)) return;

        try
        {
            // The {0} placeholder is passed as a query parameter. Any error is swallowed, so the
            // caller gets no signal of failure.
            db.Database.ExecuteSqlRaw(
                "DELETE FROM b4d_TaskIfcGuids WHERE TimeLinerId = {0}", timeLinerId);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Returns the parameter so the caller can change its Value for each execution.
    /// </summary>
    private static DbParameter AddParam(DbCommand cmd, string name, object value)
    {
        var p = cmd.CreateParameter();
        p.ParameterName = name;
        p.Value = value;
        cmd.Parameters.Add(p);
        return p;
    }

    /// <summary>
    /// A NULL column yields "", as does a value that converts to null.
    /// </summary>
    private static string ReadString(IDataRecord r, int i) =>
        r.IsDBNull(i) ? "" : Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture) ?? "";
}
