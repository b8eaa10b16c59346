using System;
using System.Globalization;
using System.Linq;
using GalvoFen.Services;
using Microsoft.EntityFrameworkCore;

namespace GalvoFen.Coord;

/// <summary>
/// Lưu hệ toạ độ dự án vào <b>b3d_CoordFrame</b>, một dòng (khoá "main"), cột Json là cả tài liệu.
/// </summary>
public static class CoordFrameStore
{
    public const string Table = "b3d_CoordFrame";
    public const string MainId = "main";

    public static void EnsureTable(EstimateDbContext db) =>
        db.Database.ExecuteSqlRaw(@"
                CREATE TABLE IF NOT EXISTS b3d_CoordFrame (
                    Id         TEXT NOT NULL PRIMARY KEY,
                    Json       TEXT NOT NULL DEFAULT '',
                    UpdatedAt  TEXT NOT NULL DEFAULT ''
                );");

    /// <summary><paramref name="failed"/> = đọc lỗi; khi đó trả tài liệu trống.</summary>
    public static CoordFrameDoc Load(EstimateDbContext db, out bool failed)
    {
        failed = false;
        try
        {
            EnsureTable(db);
            var json = db.Database.SqlQueryRaw<string>("SELECT Json AS Value FROM b3d_CoordFrame WHERE Id = {0}", MainId)
                .AsEnumerable().FirstOrDefault();
            return CoordFrameDoc.Parse(json, out failed);
        }
        catch (Exception) { failed = true; return new CoordFrameDoc(); }
    }

    /// <summary>Ghi đè dòng "main"; <paramref name="dirtyGeneral"/> đánh dấu dự án đã sửa.</summary>
    public static void Save(EstimateDbContext db, CoordFrameDoc doc, bool dirtyGeneral)
    {
        EnsureTable(db);
        var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        db.Database.ExecuteSqlRaw(
            "INSERT INTO b3d_CoordFrame (Id, Json, UpdatedAt) VALUES ({0}, {1}, {2}) " +
            "ON CONFLICT(Id) DO UPDATE SET Json = excluded.Json, UpdatedAt = excluded.UpdatedAt",
            MainId, doc.ToJson(), now);
        if (dirtyGeneral)
            try { ProjectContext.Current?.MarkDirty(); } catch { }
    }
}
