/*
 * Reads and writes a single scene environment row, keyed main, in a b3d_SceneEnv table of the
 * project database, creating the table when first used with a context. Save upserts the JSON with
 * a local timestamp and can mark the project dirty. IsJsonObject decides which browser JSON the
 * service accepts.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using GalvoFen.Services;
namespace GalvoFen.SceneEnv;

/// <summary>
/// 场景环境参数的持久化（工程库内置表）。
/// 工程库 b3d_SceneEnv 是唯一真源；切换主库 == 换工程，
/// Service 发现 DbContext 引用变化即按库重建。JSON 形态便于演进。
/// </summary>
public static class SceneEnvStore
{
    public const string Table = "b3d_SceneEnv";
    public const string MainId = "main";

    /// <summary>
    /// Remembers only the last context whose table was ensured, and holds it weakly so it does not
    /// keep that context alive. A different context runs CREATE TABLE IF NOT EXISTS again, which
    /// does nothing if the table already exists.
    /// </summary>
    private static WeakReference<EstimateDbContext>? _ensured;

    public static void EnsureTable(EstimateDbContext db)
    {
        if (_ensured != null && _ensured.TryGetTarget(out var d) && ReferenceEquals(d, db)) return;
        db.Database.ExecuteSqlRaw(@"
                CREATE TABLE IF NOT EXISTS b3d_SceneEnv (
                    Id         TEXT NOT NULL PRIMARY KEY,
                    Json       TEXT NOT NULL DEFAULT '',
                    UpdatedAt  TEXT NOT NULL DEFAULT ''
                );");
        _ensured = new WeakReference<EstimateDbContext>(db);
    }

    public static string LoadJson(EstimateDbContext db)
    {
        EnsureTable(db);
        // The column is aliased as Value because SqlQueryRaw of a scalar type reads a column named
        // Value. If there is no row, the result is an empty string.
        return db.Database.SqlQueryRaw<string>(
            "SELECT Json AS Value FROM b3d_SceneEnv WHERE Id = {0}", MainId).AsEnumerable().FirstOrDefault() ?? "";
    }

    public static void Save(EstimateDbContext db, string json, bool markDirty)
    {
        EnsureTable(db);
        var stamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        // ON CONFLICT turns a repeated insert into an update of the existing main row, so saves
        // keep one row.
        db.Database.ExecuteSqlRaw(
            "INSERT INTO b3d_SceneEnv (Id, Json, UpdatedAt) VALUES ({0}, {1}, {2}) " +
            "ON CONFLICT(Id) DO UPDATE SET Json = excluded.Json, UpdatedAt = excluded.UpdatedAt",
            MainId, json, stamp);
        if (markDirty)
        {
            try { ProjectContext.Current?.MarkDirty(); } catch { }
        }
    }

    /// <summary>浏览器传来的环境参数是否合法：非空、不超长且顶层是对象。</summary>
    public static bool IsJsonObject(string? json)
    {
        // Length is capped at 20000 characters, so a 20001-character string is refused before it
        // is parsed.
        if (string.IsNullOrWhiteSpace(json) || json!.Length > 20000) return false;
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Arrays, strings, numbers and malformed text all return false.
            return doc.RootElement.ValueKind == JsonValueKind.Object;
        }
        catch { return false; }
    }

}
