/*
 * Keeps one JSON snapshot of Gantt PDF export settings for each timeline as a single text row in
 * the b4d_PdfSettings table of the shared estimate database. Every public call first gets the
 * database from EstimateContext.Instance, then makes sure the table exists. Read opens the
 * connection only when it is closed and joins any transaction already running. Save wraps copies
 * of the inputs in a versioned DTO and upserts them, and Delete removes the row. Errors come back
 * as null, false or a silent return, never as exceptions.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using GalvoFen.Models;

namespace GalvoFen.Services;

/// <summary>Snapshot tham số in PDF Gantt — lưu trong DB dự án.</summary>
public sealed class SchedulePdfSettingsDto
{
    /// <summary>
    /// Format version of the stored JSON; Save always writes 1 and Read accepts any value.
    /// </summary>
    public int V { get; set; } = 1;
    public PdfExportSettings Pdf { get; set; }
    public SchedulePdfOptions Options { get; set; }
}

/// <summary>
/// Bảng <c>b4d_PdfSettings</c> — key = <c>TimeLinerDefinition.Id</c>.
/// </summary>
public static class SchedulePdfSettingsStore
{
    /// <summary>
    /// With no naming policy, properties are written under their C# names; reading ignores case.
    /// </summary>
    private static readonly JsonSerializerOptions _json = new()
    {
        PropertyNameCaseInsensitive = true
    };

    // ── DB ──────────────────────────────────────────────────────────

    private static System.WeakReference<EstimateDbContext> _migratedCtx;

    /// <summary>
    /// Returns null when the estimate context is not initialized or touching it throws, so callers
    /// treat a missing database like a missing row.
    /// </summary>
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
                    CREATE TABLE IF NOT EXISTS b4d_PdfSettings (
                        TimeLinerId TEXT NOT NULL PRIMARY KEY,
                        Json        TEXT NOT NULL DEFAULT ''
                    );");
            _migratedCtx = new System.WeakReference<EstimateDbContext>(db);
            return true;
        }
        catch (Exception) { return false; }
    }

    public static SchedulePdfSettingsDto Read(string timeLinerId)
    {
        if (string.IsNullOrEmpty(timeLinerId)) return null;
        var db = GetDb();
        if (db == null || !EnsureTable(db)) return null;

        // openedHere makes sure the finally block closes only a connection this method opened, and
        // leaves one that was already open for its owner.
        var conn = db.Database.GetDbConnection();
        bool openedHere = false;
        try
        {
            if (conn.State != ConnectionState.Open)
            {
                db.Database.OpenConnection();
                openedHere = true;
            }

            using var cmd = conn.CreateCommand();
            // Attaching the context's current transaction lets the read run inside it and see rows
            // written there but not yet committed.
            var tx = db.Database.CurrentTransaction;
            if (tx != null) cmd.Transaction = tx.GetDbTransaction();

            cmd.CommandText = "SELECT Json FROM b4d_PdfSettings WHERE TimeLinerId = @tl";
            var p = cmd.CreateParameter();
            p.ParameterName = "@tl"; p.Value = timeLinerId;
            cmd.Parameters.Add(p);

            var raw = cmd.ExecuteScalar();
            // No row (null) and a NULL column (DBNull) both become "", and blank JSON then yields
            // null.
            var json = raw is null or DBNull ? "" : Convert.ToString(raw, CultureInfo.InvariantCulture) ?? "";
            if (string.IsNullOrWhiteSpace(json)) return null;
            // Malformed JSON throws into the catch below and also yields null.
            return JsonSerializer.Deserialize<SchedulePdfSettingsDto>(json, _json);
        }
        catch (Exception) { return null; }
        finally
        {
            if (openedHere) { try { db.Database.CloseConnection(); } catch { } }
        }
    }

    public static bool Save(string timeLinerId, PdfExportSettings pdf, SchedulePdfOptions options)
    {
        if (string.IsNullOrEmpty(timeLinerId) || pdf == null || options == null) return false;
        var db = GetDb();
        if (db == null || !EnsureTable(db)) return false;

        // The DTO holds clones of the inputs, so serializing it does not go through the caller's
        // objects.
        var dto = new SchedulePdfSettingsDto { V = 1, Pdf = pdf.Clone(), Options = options.Clone() };
        try
        {
            // EF turns {0} and {1} into parameters; INSERT OR REPLACE overwrites any existing row
            // with the same TimeLinerId.
            db.Database.ExecuteSqlRaw(
                "INSERT OR REPLACE INTO b4d_PdfSettings (TimeLinerId, Json) " +
                "VALUES ({0}, {1})",
                timeLinerId,
                JsonSerializer.Serialize(dto, _json));
            return true;
        }
        catch (Exception) { return false; }
    }

    public static void Delete(string timeLinerId)
    {
        if (string.IsNullOrEmpty(timeLinerId)) return;
        var db = GetDb();
        if (db == null || !EnsureTable(db)) return;
        try { db.Database.ExecuteSqlRaw("DELETE FROM b4d_PdfSettings WHERE TimeLinerId = {0}", timeLinerId); }
        catch (Exception) { }
    }
}
