using System;
using System.Globalization;
using System.Linq;
using GalvoFen.Services;
using Microsoft.EntityFrameworkCore;

namespace GalvoFen.Terrain;

/// <summary>
/// Lưu thiết kế khối địa hình vào <b>b3d_Terrain</b> – **1 dòng duy nhất** (khoá
/// chuỗi "main"). Trong cột Json là toàn bộ tài liệu địa hình; thêm hố/khu nữa chỉ là
/// thêm phần tử trong cùng dòng đó.
/// </summary>
public static class TerrainStore
{
	/// <summary>
	/// The table name is repeated literally in the SQL below; change both together.
	/// </summary>
	public const string Table = "b3d_Terrain";
	public const string MainId = "main";
	/// <summary>Context đã chạy EnsureTable gần nhất – giữ yếu để không giữ context sống.</summary>
	private static WeakReference<EstimateDbContext>? _ensured;

	/// <summary>
	/// Creates the table once per context; later calls with the same live context skip the DDL
	/// round trip.
	/// </summary>
	public static void EnsureTable(EstimateDbContext db)
	{
		// Only the most recent context is remembered, so alternating between two contexts reruns
		// the harmless CREATE IF NOT EXISTS.
		if (_ensured != null && _ensured.TryGetTarget(out var came) && ReferenceEquals(came, db)) return;
		db.Database.ExecuteSqlRaw(@"
                CREATE TABLE IF NOT EXISTS b3d_Terrain (
                    Id         TEXT NOT NULL PRIMARY KEY,
                    Json       TEXT NOT NULL DEFAULT '',
                    UpdatedAt  TEXT NOT NULL DEFAULT ''
                );");
		_ensured = new WeakReference<EstimateDbContext>(db);
	}

	/// <summary>
	/// Returns null when no "main" row exists yet; the column is aliased Value because SqlQueryRaw
	/// of a scalar type reads that column name.
	/// </summary>
	public static string? LoadJson(EstimateDbContext db)
	{
		EnsureTable(db);
		return db.Database.SqlQueryRaw<string>("SELECT Json AS Value FROM b3d_Terrain WHERE Id = {0}", MainId).AsEnumerable().FirstOrDefault();
	}

	/// <summary><paramref name="failed"/> = đọc/parse dữ liệu bị lỗi; khi đó trả về tài liệu trống.</summary>
	public static TerrainDoc Load(EstimateDbContext db, out bool failed)
	{
		failed = false;
		// Parse reports bad JSON through failed; the catch also covers database errors, and both
		// cases yield an empty document.
		try { return TerrainDoc.Parse(LoadJson(db), out failed); }
		catch (Exception) { failed = true; return new TerrainDoc(); }
	}

	/// <summary>
	/// Upsert on the fixed id keeps the table at one row; a second project document would overwrite
	/// this one.
	/// </summary>
	public static void Save(EstimateDbContext db, TerrainDoc doc)
	{
		EnsureTable(db);
		var json = doc.ToJson();
		// Local time in a fixed invariant format, so the stored text sorts and reads the same on
		// any UI culture.
		var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
		db.Database.ExecuteSqlRaw(
			"INSERT INTO b3d_Terrain (Id, Json, UpdatedAt) VALUES ({0}, {1}, {2}) " +
			"ON CONFLICT(Id) DO UPDATE SET Json = excluded.Json, UpdatedAt = excluded.UpdatedAt",
			MainId, json, now);
		// Marking the project dirty is best effort; a failure there must not undo or fail a save
		// already written.
		try { ProjectContext.Current?.MarkDirty(); } catch { }
	}
}
