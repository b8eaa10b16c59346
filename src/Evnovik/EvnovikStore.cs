/*
 * Stores the project's loaded library rows in a SQLite table and keeps a per-machine file of
 * shared parameters. Load reads the rows in rowid order and passes each stored JSON through
 * EvnovikMigrate.Upgrade. Save takes a before list and an after list and writes only what differs:
 * it upserts new or changed ids and deletes ids that are missing from after. EvnovikUndoCmd holds
 * such before/after snapshots, together with type text and an ElementDoc, and hands them back to
 * EvnovikLibrary.Instance.ApplyState on undo and on redo. EvnovikDb runs the raw SQL on the
 * context's own connection.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using GalvoFen.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace GalvoFen.Evnovik;

/// Một dòng của bảng b3d_Families: một thư viện đã nạp vào dự án.
public sealed class EvnovikRow
{
    /// <summary>
    /// Save pairs before rows with after rows by this value, and it is the table's primary key, so
    /// two rows in one list must not share it.
    /// </summary>
    public string Id { get; init; } = "";
    public string Name { get; set; } = "";
    public string Tpl { get; init; } = "";
    public int Rev { get; init; }
    public string Json { get; set; } = "";
    public byte[]? Preview { get; set; }
    public string SrcPath { get; set; } = "";
    public string LoadedAt { get; set; } = "";

    /// <summary>
    /// The copy is shallow, so the clone and the original share one Preview array. Writing bytes
    /// into it changes both rows, but assigning a new array changes only one.
    /// </summary>
    public EvnovikRow Clone() => (EvnovikRow)MemberwiseClone();

    /// <summary>
    /// A null Preview and an empty Preview both become an empty span, so they compare equal, and
    /// Save skips a row that differs only that way.
    /// </summary>
    public bool SameAs(EvnovikRow o) => o != null && Id == o.Id && Name == o.Name && Tpl == o.Tpl && Rev == o.Rev
        && Json == o.Json && SrcPath == o.SrcPath && LoadedAt == o.LoadedAt
        && (Preview ?? []).AsSpan().SequenceEqual(o.Preview ?? []);
}

/// Một lớp của cấu tạo (ngoài vào trong): lõi, chức năng, vật liệu, bề dày (mm), bề dày thay đổi.
public sealed class EvnovikLayer
{
    public bool Core { get; set; }
    public string Fn { get; set; } = "";
    public string Mat { get; set; } = "";
    public double T { get; set; }
    public bool Var { get; set; }
    /// <summary>
    /// Every member is a bool, a double or a string, so the memberwise copy is independent of the
    /// source.
    /// </summary>
    public EvnovikLayer Clone() => (EvnovikLayer)MemberwiseClone();
}

/// Những gì EvnovikMigrate.Upgrade đã làm với một file cũ.
public sealed class EvnovikUpgradeInfo
{
    public int From { get; set; }
    public string? Core { get; set; }
    public List<string>? CoreCandidates { get; set; }
    /// Tham số đã đổi khoá vì trùng tên dựng sẵn: khoá cũ → khoá mới.
    public Dictionary<string, string> Renames { get; } = new();
}

/// SQL thô trên CSDL dự án.
internal static class EvnovikDb
{
    /// <summary>
    /// The result is true when sqlite_master lists the table. The name is passed as a parameter
    /// rather than spliced into the SQL text.
    /// </summary>
    public static bool HasTable(EstimateDbContext db, string table) =>
        Query(db, "SELECT name FROM sqlite_master WHERE type = 'table' AND name = $n", r => r.GetString(0), ("$n", table)).Any();

    /// <summary>
    /// The connection is opened only if it was closed, and closed again only in that case. A caller
    /// that already holds an open connection, or a transaction, keeps it open afterwards.
    /// </summary>
    public static List<T> Query<T>(EstimateDbContext db, string sql, System.Func<DbDataReader, T> map, params (string Name, object Value)[] args)
    {
        var conn = db.Database.GetDbConnection();
        bool open = conn.State == ConnectionState.Open;
        if (!open) conn.Open();
        try
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            // The command joins any transaction EF has open on this connection, so it runs inside
            // it and sees that transaction's uncommitted writes.
            cmd.Transaction = db.Database.CurrentTransaction?.GetDbTransaction();
            foreach (var (n, v) in args)
            {
                // A null argument is sent as DBNull, so it is stored as SQL NULL.
                var p = cmd.CreateParameter(); p.ParameterName = n; p.Value = v ?? System.DBNull.Value; cmd.Parameters.Add(p);
            }
            var list = new List<T>();
            // Every row is mapped into the list before the finally block can close the connection.
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(map(r));
            return list;
        }
        finally { if (!open) conn.Close(); }
    }

    /// <summary>
    /// The "o" round-trip format keeps full precision and the UTC marker.
    /// </summary>
    public static string Now() => System.DateTime.UtcNow.ToString("o");

    public static void MarkDirty()
    {
        // Any error from marking the project dirty is swallowed, so it cannot undo or abort the
        // writes that already ran.
        try { ProjectContext.Current?.MarkDirty(); } catch { }
    }
}

/// Đọc/ghi các dòng thư viện của dự án (bảng b3d_Families), ghi theo khác biệt.
internal static class EvnovikStore
{
    public const string Table = "b3d_Families";

    public static List<EvnovikRow> Load(EstimateDbContext db)
    {
        // A project that has never saved a library has no table. It gets an empty list, and Save
        // creates the table on first use.
        if (!EvnovikDb.HasTable(db, Table)) return new();
        // ORDER BY rowid keeps insertion order. The upsert in Save updates rows in place, so an
        // edited row keeps its position. Null columns become "", 0 or a null Preview.
        return EvnovikDb.Query(db, $"SELECT Id, Name, Tpl, Rev, Json, Preview, SrcPath, LoadedAt FROM {Table} ORDER BY rowid", r => new EvnovikRow
        {
            Id = r.GetString(0),
            Name = r.IsDBNull(1) ? "" : r.GetString(1),
            Tpl = r.IsDBNull(2) ? "" : r.GetString(2),
            Rev = r.IsDBNull(3) ? 0 : System.Convert.ToInt32(r.GetValue(3)),
            Json = r.IsDBNull(4) ? "" : EvnovikMigrate.Upgrade(r.GetString(4)),
            Preview = r.IsDBNull(5) ? null : (byte[])r.GetValue(5),
            SrcPath = r.IsDBNull(6) ? "" : r.GetString(6),
            LoadedAt = r.IsDBNull(7) ? "" : r.GetString(7),
        });
    }

    public static void Save(EstimateDbContext db, List<EvnovikRow> before, List<EvnovikRow> after)
    {
        // The table is created here so that Save works on a project that has never had one.
        db.Database.ExecuteSqlRaw($@"CREATE TABLE IF NOT EXISTS {Table} (Id TEXT NOT NULL PRIMARY KEY, Name TEXT NOT NULL DEFAULT '',
            Tpl TEXT NOT NULL DEFAULT '', Rev INTEGER NOT NULL DEFAULT 0, Json TEXT NOT NULL DEFAULT '', Preview BLOB, SrcPath TEXT NOT NULL DEFAULT '',
            LoadedAt TEXT NOT NULL DEFAULT '')");
        int n = 0;
        foreach (var r in after)
        {
            // A row is skipped only when a before row with the same Id exists and SameAs matches
            // it. New ids and changed rows fall through to the upsert.
            if (before.FirstOrDefault(b => b.Id == r.Id) is { } b && b.SameAs(r)) continue;
            // In the interpolated string {{0}} becomes {0}, which ExecuteSqlRaw turns into
            // parameter 0. The values therefore travel as parameters, and ON CONFLICT turns an
            // insert of an existing Id into an update.
            db.Database.ExecuteSqlRaw($"INSERT INTO {Table} (Id, Name, Tpl, Rev, Json, Preview, SrcPath, LoadedAt) VALUES ({{0}}, {{1}}, {{2}}, {{3}}, {{4}}, {{5}}, {{6}}, {{7}}) " +
                "ON CONFLICT(Id) DO UPDATE SET Name = excluded.Name, Tpl = excluded.Tpl, Rev = excluded.Rev, Json = excluded.Json, " +
                "Preview = excluded.Preview, SrcPath = excluded.SrcPath, LoadedAt = excluded.LoadedAt",
                r.Id, r.Name, r.Tpl, r.Rev, r.Json, r.Preview, r.SrcPath, r.LoadedAt);
            n++;
        }
        // Any Id that is in before but not in after is deleted.
        foreach (var b in before.Where(b => !after.Any(a => a.Id == b.Id)))
        {
            db.Database.ExecuteSqlRaw($"DELETE FROM {Table} WHERE Id = {{0}}", b.Id);
            n++;
        }
        // n counts inserts, updates and deletes. When it is 0 nothing changed, and the project is
        // not marked dirty.
        if (n > 0) EvnovikDb.MarkDirty();
    }
}

/// Hoàn tác / làm lại một lần nạp, nạp lại, gỡ, đổi tên thư viện: áp lại ảnh chụp thư viện, loại và cấu kiện.
internal sealed class EvnovikUndoCmd : IBim3dUndoCommand
{
    /// <summary>
    /// The B fields hold the before state and the A fields the after state. Undo applies B and Redo
    /// applies A.
    /// </summary>
    readonly List<EvnovikRow> _rowsB, _rowsA;
    readonly string? _typesB, _typesA;
    readonly ElementDoc? _elemsB, _elemsA;

    public EvnovikUndoCmd(string description, List<EvnovikRow> rowsB, List<EvnovikRow> rowsA,
        string? typesB, string? typesA, ElementDoc? elemsB, ElementDoc? elemsA)
    {
        Description = description;
        _rowsB = rowsB; _rowsA = rowsA; _typesB = typesB; _typesA = typesA; _elemsB = elemsB; _elemsA = elemsA;
    }

    public string Description { get; }
    /// <summary>
    /// Every command shares the library's tag, so the undo stack can group or find them.
    /// </summary>
    public string Tag => EvnovikLibrary.UndoTag;
    public void Undo() => EvnovikLibrary.Instance.ApplyState(_rowsB, _typesB, _elemsB);
    public void Redo() => EvnovikLibrary.Instance.ApplyState(_rowsA, _typesA, _elemsA);
}

/// Kho tham số dùng chung của máy (innoshared/1), để mọi thư viện gọi một tham số Shared cùng một tên.
internal static class EvnovikShared
{
    /// <summary>
    /// The default path is in the user's roaming application data folder. The property is settable,
    /// so the path can be pointed elsewhere.
    /// </summary>
    public static string FilePath { get; set; } = Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "GalvoFen", "shared-params.json");

    static SharedFile Read()
    {
        // A missing, unreadable or malformed file gives an empty SharedFile, so Match then treats
        // every shared parameter as new.
        try { return File.Exists(FilePath) ? JsonSerializer.Deserialize<SharedFile>(File.ReadAllText(FilePath)) ?? new() : new(); }
        catch { return new(); }
    }

    /// Đối chiếu tham số Shared của thư viện với kho: khác tên hoặc kiểu dữ liệu là lỗi, chưa có thì thêm.
    public static SharedMatch Match(string json, string famName)
    {
        var m = new SharedMatch();
        JsonArray? ps;
        // If the JSON does not parse, or has no "params" array, the result is empty, with no
        // errors or additions.
        try { ps = (JsonNode.Parse(json) as JsonObject)?["params"] as JsonArray; } catch { return m; }
        if (ps == null) return m;
        // Entries with an empty Sid are ignored. When several entries share a Sid, the first one
        // wins.
        var have = Read().Params.Where(p => p.Sid.Length > 0).GroupBy(p => p.Sid).ToDictionary(g => g.Key, g => g.First());
        foreach (var p in ps.OfType<JsonObject>())
        {
            if ((string?)p["kind"] != "shared") continue;
            // A parameter without "data" is treated as "length".
            string sid = (string?)p["sid"] ?? "", name = (string?)p["name"] ?? "", data = (string?)p["data"] ?? "length";
            if (sid.Length == 0) { m.Errors.Add($"Tham số dùng chung \"{name}\" của {famName} thiếu mã sid."); continue; }
            // A name mismatch is reported in preference to a type mismatch, so each parameter
            // yields at most one error.
            if (have.TryGetValue(sid, out var h))
            {
                if (h.Name != name) m.Errors.Add($"Tham số dùng chung {sid}: {famName} gọi là \"{name}\", kho dùng chung gọi là \"{h.Name}\".");
                else if (h.Data != data) m.Errors.Add($"Tham số dùng chung \"{name}\": kiểu {data} khác kho dùng chung ({h.Data}).");
                continue;
            }
            // A Sid that appears twice in one library is added once. The second entry is not
            // compared with the first.
            if (m.ToAdd.Any(a => a.Sid == sid)) continue;
            m.ToAdd.Add(new SharedParam { Sid = sid, Name = name, Data = data, Group = (string?)p["group"] });
            m.Notes.Add($"Thêm tham số dùng chung \"{name}\" ({sid}) vào kho dùng chung.");
        }
        return m;
    }

    /// <summary>
    /// The file is re-read and only Sids not already present are appended, then it is written back
    /// indented. Any failure returns false instead of throwing.
    /// </summary>
    public static bool AddToCompany(List<SharedParam> add)
    {
        try
        {
            var f = Read();
            f.Params.AddRange(add.Where(a => !f.Params.Any(p => p.Sid == a.Sid)));
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(f, new JsonSerializerOptions { WriteIndented = true }));
            return true;
        }
        catch { return false; }
    }
}
