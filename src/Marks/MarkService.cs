using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using GalvoFen.Evnovik;
using GalvoFen.Services;
using GalvoFen.Types;
using Microsoft.EntityFrameworkCore;

namespace GalvoFen.Marks;

/// <summary>
/// Sổ ký hiệu của dự án (bảng b3d_Marks, một dòng "main"): số thứ tự hạng mục theo loại (<see cref="InstMarkSeq"/>),
/// ký hiệu 3D View gửi về (sổ ký hiệu), và việc chuyển Type Mark cũ sang bảng loại (một lần mỗi dự án).
/// </summary>
public sealed class MarkService
{
    public static MarkService Instance { get; } = new();
    private MarkService() { }

    public const string Table = "b3d_Marks";

    sealed class Data
    {
        [JsonPropertyName("migrated")] public bool Migrated { get; set; }
        [JsonPropertyName("keep")] public Dictionary<string, string> Keep { get; set; } = new(StringComparer.Ordinal);
        [JsonPropertyName("book")] public Dictionary<string, string> Book { get; set; } = new(StringComparer.Ordinal);
        [JsonPropertyName("seq")] public Dictionary<string, MarkSeq> Seq { get; set; } = new(StringComparer.Ordinal);
    }

    EstimateDbContext? _db;
    bool _loaded;
    Data _d = new();

    static EstimateDbContext? Db()
    {
        try { return Anim4D.AnimSceneStore.TryGetDb(); } catch { return null; }
    }

    Data D
    {
        get
        {
            var db = Db();
            if (_loaded && ReferenceEquals(db, _db)) return _d;
            _db = db; _loaded = true; _d = new Data();
            if (db == null) return _d;
            try
            {
                if (EvnovikDb.HasTable(db, Table))
                {
                    var json = EvnovikDb.Query(db, $"SELECT Json FROM {Table} WHERE Id = $id", r => r.GetString(0), ("$id", "main")).FirstOrDefault();
                    if (!string.IsNullOrEmpty(json)) _d = JsonSerializer.Deserialize<Data>(json) ?? new Data();
                }
            }
            catch (Exception) { _d = new Data(); }
            return _d;
        }
    }

    bool Save()
    {
        var d = D;
        if (_db == null) return false;
        try
        {
            _db.Database.ExecuteSqlRaw($"CREATE TABLE IF NOT EXISTS {Table} (Id TEXT NOT NULL PRIMARY KEY, Json TEXT NOT NULL DEFAULT '', UpdatedAt TEXT NOT NULL DEFAULT '')");
            _db.Database.ExecuteSqlRaw($"INSERT INTO {Table} (Id, Json, UpdatedAt) VALUES ({{0}}, {{1}}, {{2}}) ON CONFLICT(Id) DO UPDATE SET Json = excluded.Json, UpdatedAt = excluded.UpdatedAt",
                "main", JsonSerializer.Serialize(d), EvnovikDb.Now());
            return true;
        }
        catch (Exception) { return false; }
    }

    /// Type Mark cũ đã chuyển vào bảng loại.
    public bool Migrated => D.Migrated;

    /// Ký hiệu cũ được giữ lại: không cấp lại cho loại khác.
    public ISet<string> ReservedNumbers() => new HashSet<string>(D.Keep.Values.Where(v => !string.IsNullOrWhiteSpace(v)), StringComparer.Ordinal);

    /// Ghi nhận đã chuyển xong (cùng các ký hiệu cũ được giữ).
    public bool CompleteMigration(Dictionary<string, string>? keep)
    {
        var d = D;
        d.Migrated = true;
        d.Keep = keep ?? new(StringComparer.Ordinal);
        if (Save()) return true;
        d.Migrated = false;
        return false;
    }

    /// Điền ký hiệu 3D View gửi cho các đối tượng chưa có trong sổ (không ghi đè).
    public void FillMissing(IReadOnlyDictionary<string, string> marks)
    {
        var d = D; int n = 0;
        foreach (var kv in marks)
            if (!string.IsNullOrWhiteSpace(kv.Value) && !d.Book.ContainsKey(kv.Key)) { d.Book[kv.Key] = kv.Value.Trim(); n++; }
        if (n > 0) Save();
    }

    /// Mã loại của nhóm "t:{TypeId}"; nhóm không theo loại thì không có mã.
    static string TypeMarkOf(string group) =>
        group.StartsWith("t:", StringComparison.Ordinal) ? TypeService.Instance.Get(group[2..])?.TypeMark ?? "" : "";

    /// Cấp số thứ tự cho hạng mục, tuyến, đường chưa có số hoặc đã đổi loại; bỏ số của đối tượng đã xoá.
    /// persist = ghi ngay (nạp dự án); không thì chỉ ghi khi có đổi.
    public int FillSeq(Anim4D.SiteLayoutDoc doc, bool persist)
    {
        var d = D;
        var objs = InstMarkSeq.Objects(doc);
        int pruned = InstMarkSeq.Prune(objs.Select(o => o.key), d.Seq);
        int n = InstMarkSeq.Fill(objs, d.Seq, TypeMarkOf, d.Book);
        if (persist || n > 0 || pruned > 0) Save();
        return n;
    }

    /// Lệnh JS đẩy ký hiệu hố đào (sổ ký hiệu, khoá "pit:") sang 3D View.
    public static string PitMarksCall()
    {
        var pits = Instance.D.Book.Where(kv => kv.Key.StartsWith("pit:", StringComparison.Ordinal)).ToDictionary(kv => kv.Key[4..], kv => kv.Value);
        return "(window.bim4d && window.bim4d.terrain && window.bim4d.terrain.marks) ? (window.bim4d.terrain.marks(" + JsonSerializer.Serialize(pits) + "), true) : null";
    }
}
