/*
 * Stores at most one attachment link per task per timeline in the b4d_TaskAttachLinks table, with
 * one column for each TaskAttachLink property. Load reads all rows of a timeline into a dictionary
 * keyed by TaskId. Upsert stamps the time and replaces the row for its key pair. Delete removes
 * one pair. Only a successful Upsert, or a Delete that actually removed a row, calls MarkDirty on
 * ProjectContext.Current. Failures come back as an empty or partial dictionary, as false, or as a
 * silent return.
 */
using System.Data;
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace GalvoFen.Services;

/// <summary>
/// Liên kết nhiệm vụ tiến độ -> nhóm BIM / lựa chọn khác.
/// Lưu vào DB dự án (bảng b4d_TaskAttachLinks) — KHÔNG tạo file phụ.
///
/// Bảng b4d_TaskAttachLinks được tạo khi cần.
/// Mọi đọc/ghi PHẢI try/catch — DB cũ / thiếu bảng phải vẫn mở bình thường.
/// </summary>
public sealed class TaskAttachLink
{
    /// <summary>
    /// Each string defaults to "", which matches the table's NOT NULL DEFAULT '' columns.
    /// </summary>
    public string TimeLinerId { get; set; } = "";
    public string TaskId { get; set; } = "";

    /// <summary>"grouping" | "selection"</summary>
    public string Kind { get; set; } = "";

    /// <summary>ModelGroupSet.Id / ModelSelectionSet.Id (để trống nếu liên kết thẳng).</summary>
    public string SetId { get; set; } = "";

    /// <summary>
    /// Stored and loaded as opaque text; this store never reads its contents.
    /// </summary>
    public string QueryJson { get; set; } = "";

    public string Label { get; set; } = "";

    public string IdsHash { get; set; } = "";

    /// <summary>
    /// Local time as "yyyy-MM-dd HH:mm:ss" text; Upsert overwrites whatever the caller set.
    /// </summary>
    public string UpdatedAt { get; set; } = "";
}

public static class TaskAttachLinkStore
{
    private static System.WeakReference<EstimateDbContext> _migratedCtx;

    private static EstimateDbContext GetDb()
    {
        try
        {
            var ec = EstimateContext.Instance;
            return ec.IsInitialized ? ec.Db : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// The composite primary key (TimeLinerId, TaskId) is what lets Upsert's INSERT OR REPLACE
    /// overwrite the earlier link of the same task.
    /// </summary>
    private static bool EnsureTable(EstimateDbContext db)
    {
        if (_migratedCtx != null && _migratedCtx.TryGetTarget(out var m) && ReferenceEquals(m, db))
            return true;
        try
        {
            db.Database.ExecuteSqlRaw(@"
                    CREATE TABLE IF NOT EXISTS b4d_TaskAttachLinks (
                        TimeLinerId TEXT NOT NULL,
                        TaskId      TEXT NOT NULL,
                        Kind        TEXT NOT NULL DEFAULT '',
                        SetId       TEXT NOT NULL DEFAULT '',
                        QueryJson   TEXT NOT NULL DEFAULT '',
                        Label       TEXT NOT NULL DEFAULT '',
                        IdsHash     TEXT NOT NULL DEFAULT '',
                        UpdatedAt   TEXT NOT NULL DEFAULT '',
                        PRIMARY KEY (TimeLinerId, TaskId)
                    );");
            _migratedCtx = new System.WeakReference<EstimateDbContext>(db);
            return true;
        }
        catch (Exception) { return false; }
    }

    /// <summary>Không có / lỗi -> dictionary rỗng (an toàn cho DB cũ).</summary>
    public static Dictionary<string, TaskAttachLink> Load(string timeLinerId)
    {
        // TaskIds are compared ordinally, so "A1" and "a1" are different keys.
        var result = new Dictionary<string, TaskAttachLink>(StringComparer.Ordinal);
        if (string.IsNullOrEmpty(timeLinerId)) return result;
        var db = GetDb();
        if (db == null || !EnsureTable(db)) return result;

        var conn = db.Database.GetDbConnection();
        bool openedHere = false;
        try
        {
            if (conn.State != ConnectionState.Open) { db.Database.OpenConnection(); openedHere = true; }
            using var cmd = conn.CreateCommand();
            var tx = db.Database.CurrentTransaction;
            if (tx != null) cmd.Transaction = tx.GetDbTransaction();
            cmd.CommandText = "SELECT TaskId, Kind, SetId, QueryJson, Label, IdsHash, UpdatedAt " +
                              "FROM b4d_TaskAttachLinks WHERE TimeLinerId = @tl";
            var p = cmd.CreateParameter();
            p.ParameterName = "@tl"; p.Value = timeLinerId;
            cmd.Parameters.Add(p);
            using var r = cmd.ExecuteReader();
            // If reading fails partway, the rows already added stay in the returned dictionary.
            while (r.Read())
            {
                var link = new TaskAttachLink
                {
                    TimeLinerId = timeLinerId,
                    TaskId = ReadString(r, 0),
                    Kind = ReadString(r, 1),
                    SetId = ReadString(r, 2),
                    QueryJson = ReadString(r, 3),
                    Label = ReadString(r, 4),
                    IdsHash = ReadString(r, 5),
                    UpdatedAt = ReadString(r, 6)
                };
                // Rows with an empty TaskId are skipped; with the primary key, a TaskId can appear
                // only once per timeline.
                if (!string.IsNullOrEmpty(link.TaskId)) result[link.TaskId] = link;
            }
        }
        catch (Exception) { }
        finally
        {
            if (openedHere) { try { db.Database.CloseConnection(); } catch { } }
        }
        return result;
    }

    /// <summary>
    /// A NULL column becomes ""; any other value is turned into text with the invariant culture.
    /// </summary>
    private static string ReadString(IDataRecord r, int i)
        => r.IsDBNull(i) ? "" : Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture) ?? "";

    public static bool Upsert(TaskAttachLink link)
    {
        if (link == null || string.IsNullOrEmpty(link.TimeLinerId) || string.IsNullOrEmpty(link.TaskId)) return false;
        var db = GetDb();
        if (db == null || !EnsureTable(db)) return false;
        try
        {
            // The timestamp is set on the caller's object before the write, so it stays changed
            // even when the write fails.
            link.UpdatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            db.Database.ExecuteSqlRaw(
                "INSERT OR REPLACE INTO b4d_TaskAttachLinks " +
                "(TimeLinerId, TaskId, Kind, SetId, QueryJson, Label, IdsHash, UpdatedAt) " +
                "VALUES ({0}, {1}, {2}, {3}, {4}, {5}, {6}, {7})",
                link.TimeLinerId,
                link.TaskId,
                link.Kind ?? "",
                link.SetId ?? "",
                link.QueryJson ?? "",
                link.Label ?? "",
                link.IdsHash ?? "",
                link.UpdatedAt);

            ProjectContext.Current?.MarkDirty();
            return true;
        }
        catch (Exception) { return false; }
    }

    public static void Delete(string timeLinerId, string taskId)
    {
        if (string.IsNullOrEmpty(timeLinerId) || string.IsNullOrEmpty(taskId)) return;
        var db = GetDb();
        if (db == null || !EnsureTable(db)) return;
        try
        {
            // n is the number of rows removed; deleting a link that does not exist leaves the
            // project unmarked.
            int n = db.Database.ExecuteSqlRaw(
                "DELETE FROM b4d_TaskAttachLinks WHERE TimeLinerId = {0} AND TaskId = {1}", timeLinerId, taskId);
            if (n > 0) ProjectContext.Current?.MarkDirty();
        }
        catch (Exception) { }
    }
}
