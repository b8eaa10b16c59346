using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using GalvoFen.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace GalvoFen.Phasing;

/// <summary>Snapshot của PhaseStore trong bảng b4d_PhaseStore (khoá 'store').</summary>
public sealed class PhaseRepository
{
    /// <summary>
    /// The whole store is one JSON row under this single key; every Load and Save reads or
    /// overwrites that row.
    /// </summary>
    private const string Key = "store";
    internal static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    private readonly EstimateDbContext _ctx;

    public PhaseRepository(EstimateDbContext ctx)
    {
        // Creating the table here means Save never fails on a database built before this table
        // existed.
        _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
        // Bảo toàn kiểu: KHÔNG dùng EnsureCreated (coi DB đã có b4dstore thì không tạo b4d_PhaseStore →
        // lần set phần nhóm sau "failed to save")
        using var cmd = Raw("CREATE TABLE IF NOT EXISTS b4d_PhaseStore (" +
                            "Key TEXT NOT NULL PRIMARY KEY, Json TEXT NOT NULL, UpdatedAt TEXT)");
        cmd.ExecuteNonQuery();
    }

    /// <summary>SQL thô dùng connection + transaction hiện tại của context.</summary>
    private DbCommand Raw(string sql)
    {
        var conn = _ctx.Database.GetDbConnection();
        if (conn.State != System.Data.ConnectionState.Open) conn.Open();
        var cmd = conn.CreateCommand();
        // Commands join the context's open transaction, if any, so raw writes commit or roll back
        // with EF changes.
        cmd.Transaction = _ctx.Database.CurrentTransaction?.GetDbTransaction();
        cmd.CommandText = sql;
        return cmd;
    }

    private static void Param(DbCommand cmd, string name, object value)
    {
        var p = cmd.CreateParameter();
        p.ParameterName = name;
        p.Value = value;
        cmd.Parameters.Add(p);
    }

    public PhaseStore Load()
    {
        try
        {
            using var cmd = Raw("SELECT Json FROM b4d_PhaseStore WHERE Key = $k");
            Param(cmd, "$k", Key);
            // A missing row, a null value or blank JSON all yield an empty store rather than an
            // exception.
            if (cmd.ExecuteScalar() is string j && !string.IsNullOrWhiteSpace(j))
                return JsonSerializer.Deserialize<PhaseStore>(j, Json) ?? new PhaseStore();
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[Phases] đọc store lỗi: {ex.Message}");
            throw;
        }
        // Read or parse failures are logged and rethrown so the caller never mistakes them for an
        // empty store.
        return new PhaseStore();
    }

    public void Save(PhaseStore store)
    {
        var body = JsonSerializer.Serialize(store, Json);
        // Upsert on the primary key keeps exactly one row per key.
        using var cmd = Raw(
            "INSERT INTO b4d_PhaseStore (Key, Json, UpdatedAt) VALUES ($k, $j, $u) " +
            "ON CONFLICT(Key) DO UPDATE SET Json = excluded.Json, UpdatedAt = excluded.UpdatedAt");
        Param(cmd, "$k", Key);
        Param(cmd, "$j", body);
        Param(cmd, "$u", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        cmd.ExecuteNonQuery();
        // Marking the project dirty is best effort; a failure there must not undo a completed
        // save.
        try { ProjectContext.Current?.MarkDirty(); } catch { }
    }
}
