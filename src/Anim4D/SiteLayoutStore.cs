/*
 * Stores the whole site layout as one JSON text in a single table row keyed by MainId. EnsureTable
 * creates the table when needed, LoadJson reads that row's Json column, and Load turns it into a
 * normalized document. Save writes the serialized document with a local timestamp, then marks the
 * project as changed.
 */
using System;
using System.Globalization;
using System.Linq;
using GalvoFen.Services;
using Microsoft.EntityFrameworkCore;

namespace GalvoFen.Anim4D
{
    /// <summary>
    /// Lưu bố trí mặt bằng vào <b>b3d_SiteLayout</b> – một dòng duy nhất (khoá "main"), cột Json
    /// là toàn bộ SiteLayoutDoc. Cùng cách với TerrainStore.
    /// </summary>
    public static class SiteLayoutStore
    {
        public const string Table = "b3d_SiteLayout";
        public const string MainId = "main";
        private static WeakReference<EstimateDbContext>? _ensured;

        /// <summary>Id mới cho thiết bị: "si_" + 10 ký tự hex.</summary>
        public static string NewItemId() => "si_" + Guid.NewGuid().ToString("N").Substring(0, 10);

        public static void EnsureTable(EstimateDbContext db)
        {
            // Only the last context is remembered, held weakly so it can still be collected. Any
            // other or collected context runs the CREATE again, which IF NOT EXISTS makes
            // harmless.
            if (_ensured != null && _ensured.TryGetTarget(out var came) && ReferenceEquals(came, db)) return;
            db.Database.ExecuteSqlRaw(@"
                CREATE TABLE IF NOT EXISTS b3d_SiteLayout (
                    Id         TEXT NOT NULL PRIMARY KEY,
                    Json       TEXT NOT NULL DEFAULT '',
                    UpdatedAt  TEXT NOT NULL DEFAULT ''
                );");
            _ensured = new WeakReference<EstimateDbContext>(db);
        }

        public static string? LoadJson(EstimateDbContext db)
        {
            EnsureTable(db);
            // Aliasing the column as Value lets SqlQueryRaw<string> map the single column. With no
            // row the result is null, and Parse turns that into an empty document.
            return db.Database.SqlQueryRaw<string>("SELECT Json AS Value FROM b3d_SiteLayout WHERE Id = {0}", MainId).AsEnumerable().FirstOrDefault();
        }

        /// <summary><paramref name="failed"/> = đọc/parse lỗi; khi đó trả tài liệu trống.</summary>
        public static SiteLayoutDoc Load(EstimateDbContext db, out bool failed)
        {
            failed = false;
            // Parse sets failed on bad JSON, and this catch covers database errors. Both paths
            // return an empty document.
            try { return SiteLayoutDoc.Parse(LoadJson(db), out failed); }
            catch (Exception) { failed = true; return new SiteLayoutDoc(); }
        }

        public static void Save(EstimateDbContext db, SiteLayoutDoc doc)
        {
            EnsureTable(db);
            var json = doc.ToJson();
            var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            // This is an upsert: it inserts the row or overwrites Json and UpdatedAt, so repeated
            // saves keep one row.
            db.Database.ExecuteSqlRaw(
                "INSERT INTO b3d_SiteLayout (Id, Json, UpdatedAt) VALUES ({0}, {1}, {2}) " +
                "ON CONFLICT(Id) DO UPDATE SET Json = excluded.Json, UpdatedAt = excluded.UpdatedAt",
                MainId, json, now);
            // Marking the project changed is best effort, and a failure here does not undo the
            // write.
            try { ProjectContext.Current?.MarkDirty(); } catch { }
        }
    }
}
