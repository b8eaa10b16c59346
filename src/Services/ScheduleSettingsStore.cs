/*
 * Stores each timeline's user calendar in the b4d_ScheduleSettings table: shift start and end,
 * holidays, and which dependencies count their lag as elapsed time. The table handling works as in
 * SchedulePdfSettingsStore. FromProject turns a GanttProject into strings. ApplyCalendarPart and
 * ApplyElapsedPart write a DTO back into a project as two separate steps. Save deletes the row
 * instead of writing it when everything equals the defaults, so Read then returns null for that
 * timeline. TryParseHm reads lenient hour:minute text and is also public for outside callers.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using GalvoFen.Models;

namespace GalvoFen.Services;

/// <summary>
/// "Ngày làm việc & ngoại lệ" + "Quan hệ theo thời gian trôi qua" — do NGƯỜI DÙNG đặt, mỗi tiến độ.
///
/// Bảng `b4d_ScheduleSettings` được tạo khi cần.
/// Mọi đọc/ghi PHẢI try/catch — DB cũ / thiếu bảng phải vẫn mở bình thường.
/// </summary>
public sealed class ScheduleSettingsDto
{
    public int     V          { get; set; } = 1;

    /// <summary>Giờ dạng "08:00"/"17:00".</summary>
    public string ShiftStart { get; set; }

    public string ShiftEnd   { get; set; }

    /// <summary>Mỗi ngày chuẩn <c>yyyy-MM-dd</c>.</summary>
    public List<string> Holidays { get; set; }

    /// <summary>Khóa "PredecessorId>SuccessorId".</summary>
    public List<string> ElapsedLags { get; set; }
}

public static class ScheduleSettingsStore
{
    /// <summary>
    /// Writes camelCase names but reads without regard to case, so rows with PascalCase names still
    /// load.
    /// </summary>
    private static readonly JsonSerializerOptions _json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    // ── DB (cùng cơ chế SchedulePdfSettingsStore.cs) ─────────────────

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

    private static bool EnsureTable(EstimateDbContext db)
    {
        if (_migratedCtx != null && _migratedCtx.TryGetTarget(out var m) && ReferenceEquals(m, db))
            return true;
        try
        {
            db.Database.ExecuteSqlRaw(@"
                    CREATE TABLE IF NOT EXISTS b4d_ScheduleSettings (
                        TimeLinerId TEXT NOT NULL PRIMARY KEY,
                        Json        TEXT NOT NULL DEFAULT ''
                    );");
            _migratedCtx = new System.WeakReference<EstimateDbContext>(db);
            return true;
        }
        catch (Exception) { return false; }
    }

    // ── DTO <-> model ───────────────────────────────────────────────

    /// <summary>"08:00" (24h, không AM/PM).</summary>
    private static string Hm(TimeSpan t) => t.ToString(@"hh\:mm", CultureInfo.InvariantCulture);

    /// <summary>
    /// Accepts "h" as a separator and bare hours, then requires a result in [00:00, 24:00); for
    /// example "8h" becomes "8:" then "8:00" (08:00), "8h30" becomes "8:30", "17" becomes "17:00",
    /// and blank input returns false with t = 00:00.
    /// </summary>
    public static bool TryParseHm(string s, out TimeSpan t)
    {
        t = default;
        if (string.IsNullOrWhiteSpace(s)) return false;
        s = s.Trim().Replace('h', ':').Replace('H', ':');
        if (s.EndsWith(":")) s += "00";          // "8h" -> "8:00"
        // Reached only when there is no separator at all; for "17" this gives "17:00".
        if (!s.Contains(':')) s += ":00";
        if (TimeSpan.TryParseExact(s, new[] { @"h\:mm", @"hh\:mm" }, CultureInfo.InvariantCulture, out var p)
            && p >= TimeSpan.Zero && p < TimeSpan.FromDays(1))
        { t = p; return true; }
        return false;
    }

    /// <summary>
    /// A dependency is matched by "PredecessorId&gt;SuccessorId" with ordinal comparison, so lag
    /// type and lag value play no part in the key.
    /// </summary>
    private static string Key(TaskDependency d) => d.PredecessorId + ">" + d.SuccessorId;

    /// <summary>
    /// Holidays are written in the invariant culture's yyyy-MM-dd format. Distinct collapses
    /// several elapsed-lag dependencies between the same pair of tasks into one key.
    /// </summary>
    public static ScheduleSettingsDto FromProject(GanttProject project)
        => new()
        {
            V = 1,
            ShiftStart = Hm(project.ShiftStart),
            ShiftEnd = Hm(project.ShiftEnd),
            Holidays = project.Holidays.Select(d => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)).ToList(),
            ElapsedLags = project.Dependencies.Where(d => d.LagElapsed).Select(Key).Distinct().ToList()
        };

    /// <summary>
    /// The shift is applied only when both times parse and the end is at least one hour after the
    /// start. "08:00"/"08:30" or an overnight "22:00"/"06:00" leaves the project's shift unchanged.
    /// Holidays that do not parse are dropped. A null list still calls SetHolidays with an empty
    /// list.
    /// </summary>
    public static void ApplyCalendarPart(ScheduleSettingsDto dto, GanttProject project)
    {
        if (dto == null || project == null) return;
        if (TryParseHm(dto.ShiftStart, out var s) && TryParseHm(dto.ShiftEnd, out var e) && e - s >= TimeSpan.FromHours(1))
        { project.ShiftStart = s; project.ShiftEnd = e; }
        var hols = new List<DateTime>();
        if (dto.Holidays != null)
            foreach (var h in dto.Holidays)
                if (DateTime.TryParseExact(h, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                    hols.Add(d);
        project.SetHolidays(hols);
    }

    /// <summary>
    /// Every dependency is reset, not only the listed ones: a null DTO sets every LagElapsed to
    /// false, and stored keys with no matching dependency are ignored.
    /// </summary>
    public static void ApplyElapsedPart(ScheduleSettingsDto dto, GanttProject project)
    {
        if (project == null) return;
        var set = new HashSet<string>(dto?.ElapsedLags ?? new List<string>(), StringComparer.Ordinal);
        foreach (var d in project.Dependencies)
            d.LagElapsed = set.Contains(Key(d));
    }

    // ── read/save (DB) ──────────────────────────────────────────────

    public static ScheduleSettingsDto Read(string timeLinerId)
    {
        // Same read path as SchedulePdfSettingsStore.Read: the connection is opened only if
        // closed, the current transaction is joined, and a missing row, blank JSON or any error
        // gives null.
        if (string.IsNullOrEmpty(timeLinerId)) return null;
        var db = GetDb();
        if (db == null || !EnsureTable(db)) return null;

        var conn = db.Database.GetDbConnection();
        bool openedHere = false;
        try
        {
            if (conn.State != ConnectionState.Open) { db.Database.OpenConnection(); openedHere = true; }
            using var cmd = conn.CreateCommand();
            var tx = db.Database.CurrentTransaction;
            if (tx != null) cmd.Transaction = tx.GetDbTransaction();
            cmd.CommandText = "SELECT Json FROM b4d_ScheduleSettings WHERE TimeLinerId = @tl";
            var p = cmd.CreateParameter();
            p.ParameterName = "@tl"; p.Value = timeLinerId;
            cmd.Parameters.Add(p);
            var raw = cmd.ExecuteScalar();
            var json = raw is null or DBNull ? "" : Convert.ToString(raw, CultureInfo.InvariantCulture) ?? "";
            if (string.IsNullOrWhiteSpace(json)) return null;
            return JsonSerializer.Deserialize<ScheduleSettingsDto>(json, _json);
        }
        catch (Exception) { return null; }
        finally { if (openedHere) { try { db.Database.CloseConnection(); } catch { } } }
    }

    public static bool Save(string timeLinerId, GanttProject project)
    {
        if (string.IsNullOrEmpty(timeLinerId) || project == null) return false;
        var db = GetDb();
        if (db == null || !EnsureTable(db)) return false;
        // allDefault uses the DTO's counts, so the check matches exactly what would be serialized.
        var dto = FromProject(project);

        // Không có ngoại lệ / lag trôi qua / shift mặc định -> xóa hẳn (tránh giá trị thừa).
        bool allDefault = project.ShiftStart == WorkCalendar.DefaultShiftStart
                          && project.ShiftEnd == WorkCalendar.DefaultShiftEnd
                          && (dto.Holidays?.Count ?? 0) == 0
                          && (dto.ElapsedLags?.Count ?? 0) == 0;
        // Unlike the other methods here, a failed write is logged through App.WriteErrorLog before
        // false is returned.
        try
        {
            if (allDefault)
                db.Database.ExecuteSqlRaw("DELETE FROM b4d_ScheduleSettings WHERE TimeLinerId = {0}", timeLinerId);
            else
                db.Database.ExecuteSqlRaw(
                    "INSERT OR REPLACE INTO b4d_ScheduleSettings (TimeLinerId, Json) " +
                    "VALUES ({0}, {1})",
                    timeLinerId,
                    JsonSerializer.Serialize(dto, _json));
            return true;
        }
        catch (Exception ex) { App.WriteErrorLog("ScheduleSettingsStore.Save", ex); return false; }
    }

    /// <summary>
    /// Removes the row so a later Read returns null; errors are swallowed.
    /// </summary>
    public static void Delete(string timeLinerId)
    {
        if (string.IsNullOrEmpty(timeLinerId)) return;
        var db = GetDb();
        if (db == null || !EnsureTable(db)) return;
        try { db.Database.ExecuteSqlRaw("DELETE FROM b4d_ScheduleSettings WHERE TimeLinerId = {0}", timeLinerId); }
        catch (Exception) { }
    }
}
