using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using GalvoFen.Models;
using GalvoFen.Services;
using GalvoFen.TimeLiner;

namespace GalvoFen.Anim4D;

/// <summary>Ghi đè hiệu ứng dựng 4D của từng hạng mục Gantt (lưu trong CSDL dự án).</summary>
public static class TaskEffectService
{
    // Cache theo định nghĩa tiến độ; đổi DbContext (mở dự án khác) thì bỏ toàn bộ cache.
    private static WeakReference<EstimateDbContext>? _cacheDb;
    /// <summary>
    /// Per-definition cache of task overrides, keyed by definitionId and then by task Id; it is
    /// dropped whenever the database context changes.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, TaskEffectDef>> _cache = new();
    /// <summary>
    /// Incremented on every invalidation or context switch and written into Signature, so a cached
    /// fingerprint goes stale even if the task data is unchanged.
    /// </summary>
    private static int _version;
    public static int Version => _version;
    public static event Action<string?>? Changed;

    public static void Invalidate(string? definitionId = null)
    {
        // A null or empty id clears every definition; otherwise only that definition's map is
        // rebuilt on the next read.
        if (string.IsNullOrEmpty(definitionId)) _cache.Clear(); else _cache.Remove(definitionId);
        _version++;
    }

    /// <summary>Khóa dòng = định danh tiến độ + '|' + Id hạng mục — Save/GetMap phải dựng CÙNG công thức.</summary>
    private static string RowId(string definitionId, string taskId) => definitionId + "|" + taskId;

    /// <summary>Toàn bộ ghi đè của một định nghĩa tiến độ — đọc từ CSDL, cache theo definitionId.</summary>
    public static IReadOnlyDictionary<string, TaskEffectDef> GetMap(string? definitionId)
    {
        var empty = new Dictionary<string, TaskEffectDef>();
        if (string.IsNullOrEmpty(definitionId)) return empty;
        var db = AnimSceneStore.TryGetDb();
        if (db == null) return empty;

        // A different context, or one already collected, means another project is open, so entries
        // from the previous database must not be reused.
        if (_cacheDb == null || !_cacheDb.TryGetTarget(out var prev) || !object.ReferenceEquals(prev, db))
        {
            _cache.Clear();
            _cacheDb = new WeakReference<EstimateDbContext>(db);
            _version++;
        }
        // The returned dictionary is the cached instance itself, and later callers receive this
        // same object.
        if (_cache.TryGetValue(definitionId, out var cached)) return cached;
        var map = new Dictionary<string, TaskEffectDef>();
        try
        {
            // Schema trước query — DB cũ chưa có bảng/cột → tạo trước khi đọc.
            db.MigrateAnimSchema();
            foreach (var e in db.Bim4dTaskEffects.AsNoTracking()
                .Where(x => x.TimeLinerId == definitionId).ToList())
            {
                var d = TaskEffectDef.FromJson(e.Json);
                // Rows whose JSON does not parse, or that have no task id, are skipped; a
                // duplicate TaskId means the last row read wins.
                if (d != null && !string.IsNullOrEmpty(e.TaskId)) map[e.TaskId] = d;
            }
        }
        catch (Exception) { /* đọc lỗi → map rỗng (= không ghi đè) */ }
        // An empty map is cached as well, including after a read failure, so the database is not
        // queried again until Invalidate is called.
        _cache[definitionId] = map;
        return map;
    }

    public static TaskEffectDef? Get(string? definitionId, string taskId)
        => GetMap(definitionId).TryGetValue(taskId, out var d) ? d : null;

    /// <summary>Ghi/xóa định nghĩa của nhiều hạng mục — ghi ngay vào CSDL trong một giao dịch.</summary>
    public static void Save(string? definitionId, IEnumerable<string> taskIds, TaskEffectDef? def)
    {
        if (string.IsNullOrEmpty(definitionId)) throw new InvalidOperationException("Tiến độ chưa lưu vào dự án.");
        var db = AnimSceneStore.TryGetDb() ?? throw new InvalidOperationException("Chưa mở dự án.");
        db.MigrateAnimSchema();
        // Empty ids and duplicates are removed before row ids are built, so one task never
        // produces two inserts of the same key in this transaction.
        var ids = taskIds.Where(t => !string.IsNullOrEmpty(t)).Distinct().ToList();
        if (ids.Count == 0) return;
        // Lỗi → Rollback rồi rethrow; finally luôn đưa các entity hiệu ứng về Unchanged.
        var rowIds = ids.Select(t => RowId(definitionId, t)).ToList();
        // Local time, formatted invariantly so the stored text does not depend on the UI culture.
        string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        // Every selected task gets the same normalized JSON; a null def means delete.
        string? sig = def?.Normalize().ToJson();
        bool dirty = false;
        using Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction trx = db.Database.BeginTransaction();
        try
        {
            // Only rows that already exist for the selected tasks are loaded; the same list is
            // used to decide between update and insert.
            var existing = db.Bim4dTaskEffects.Where(x => rowIds.Contains(x.Id)).ToList();
            var existSet = existing.ToDictionary(x => x.Id);
            if (def == null)
            {
                if (existing.Count > 0) db.Bim4dTaskEffects.RemoveRange(existing);
            }
            else
            {
                foreach (var t in ids)
                {
                    string rid = RowId(definitionId, t);
                    if (existSet.TryGetValue(rid, out var e))
                    { e.Kind = def.Kind; e.Json = sig; e.UpdatedAt = now; }
                    else
                    {
                        db.Bim4dTaskEffects.Add(new Bim4dTaskEffectEntity
                        { Id = rid, TimeLinerId = definitionId, TaskId = t, Kind = def.Kind, Json = sig, UpdatedAt = now });
                    }
                }
            }
            // Chỉ đánh dấu dự án đã sửa nếu CSDL thực sự đổi — lưu no-op không đụng cờ dirty.
            dirty = db.ChangeTracker.Entries<Bim4dTaskEffectEntity>().Any(x => x.State is Microsoft.EntityFrameworkCore.EntityState.Added
                or Microsoft.EntityFrameworkCore.EntityState.Modified or Microsoft.EntityFrameworkCore.EntityState.Deleted);
            db.SaveChanges();
            // Commit runs only after SaveChanges succeeds; any exception goes to the rollback path
            // and is rethrown to the caller.
            trx.Commit();
        }
        catch
        {
            try { trx.Rollback(); } catch { /* đã dispose */ }
            throw;
        }
        finally
        {
            // Entries are reset to Unchanged even after a failure, so a failed save does not leave
            // pending adds or deletes that a later SaveChanges on the shared context would write.
            try { foreach (var e in db.ChangeTracker.Entries<Bim4dTaskEffectEntity>().ToList()) e.State = Microsoft.EntityFrameworkCore.EntityState.Unchanged; } catch { }
        }
        // Invalidation runs only after a successful commit, because an exception skips everything
        // below the try block.
        Invalidate(definitionId);
        if (dirty)
        {
            // Project dirty-marking and listener errors are swallowed so that the save already
            // committed is still reported as done.
            try { ProjectContext.Current?.MarkDirty(); } catch { }
        }
        try { Changed?.Invoke(definitionId); } catch { }
    }

    /// <summary>Vân tay của anim — dựng cùng kho ghi đè + màu; đổi ghi đè/màu/tiến độ/gán kèm đều làm chữ ký lệch.</summary>
    public static string Signature(TimeLinerVM vm, out List<(GanttTask t, TaskEffectDef def)> list)
    {
        list = new();
        var sb = new StringBuilder();
        // An empty DefinitionId still yields a distinct string, containing only the version.
        sb.Append(vm.DefinitionId).Append('|').Append(_version);
        if (string.IsNullOrEmpty(vm.DefinitionId)) return sb.ToString();
        var eff = GetMap(vm.DefinitionId);
        // The version is appended a second time because GetMap may increment it when it detects a
        // new context.
        sb.Append('|').Append(_version);
        if (eff.Count == 0) return sb.ToString();        // không ghi đè → anim dùng lớp màu ngoài
        var profs = AppearanceProfileService.Current;
        foreach (var t in vm.Project.Tasks)
        {
            // Summary tasks and tasks with no linked elements never animate, so they are left out
            // of both the list and the fingerprint.
            if (t.TaskType == TaskType.Summary || t.LinkedIfcIds.Count == 0) continue;
            if (!eff.TryGetValue(t.Id, out var d)) continue;
            list.Add((t, d));
            var color = ColorOf(profs, t);               // MÀU anim = tầng "Đang thi công" của bộ hồ sơ hoạt động
            // First id, last id, count and an ordered hash together catch reordering or
            // replacement of linked elements without writing every id. Colour channels are scaled
            // to 0–255 and alpha to 0–100, so a change smaller than one step does not change the
            // signature.
            sb.Append('|').Append(t.Id).Append(':').Append(t.Start.Ticks).Append(':').Append(t.Finish.Ticks).Append(':')
              .Append(t.LinkedIfcIds.Count).Append(':')
              .Append(t.LinkedIfcIds[0]).Append(':').Append(t.LinkedIfcIds[^1]).Append(':').Append(IdsHash(t.LinkedIfcIds).ToString(CultureInfo.InvariantCulture)).Append(':')
              .Append(((int)(color.r * 255)).ToString(CultureInfo.InvariantCulture)).Append(',')
              .Append(((int)(color.g * 255)).ToString(CultureInfo.InvariantCulture)).Append(',')
              .Append(((int)(color.b * 255)).ToString(CultureInfo.InvariantCulture)).Append(',')
              .Append(((int)(color.a * 100)).ToString(CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }
    /// <summary>Vân tay thứ tự và thành phần các lá — đổi thứ tự/thành phần thì giá trị lệch.</summary>
    internal static int IdsHash(IEnumerable<string> ids)
    {
        var h = new HashCode();
        // Ordinal comparison with an order-sensitive combine, so ["1","2"] and ["2","1"] normally
        // hash differently. HashCode is randomized per process, so the value is only comparable
        // within one run.
        foreach (var i in ids) h.Add(i, StringComparer.Ordinal);
        return h.ToHashCode();
    }

    /// <summary>Màu hiển thị anim của một hạng mục — hồ sơ hoạt động, tầng <b>đang thi công</b>;
    /// không phải kiểu tô màu thì dùng xanh mặc định.</summary>
    private static (float r, float g, float b, float a) ColorOf(AppearanceProfileSet profiles, GanttTask t)
    {
        var look = profiles.For(t.Sim4DType).During;
        if (look.Look != Sim4DLook.Color)
            return (0.31f, 0.76f, 0.97f, 1f);
        var (cr, cg, cb) = look.ResolveColor(t);
        // Opacity is taken from OpacityEnd when set, otherwise Opacity, and clamped to 0.3–1.0;
        // for example, 0.1 becomes 0.3.
        float opaT = (float)Math.Clamp(look.OpacityEnd ?? look.Opacity, 0.3, 1.0);   // sàn 0.3
        return (cr, cg, cb, opaT);
    }

    /// <summary>Gói JSON đưa vào trình xem 3D — mỗi mục mang hiệu ứng, khoảng thời gian, màu, độ mờ và danh sách lá.</summary>
    public static string BuildPayload(List<(GanttTask t, TaskEffectDef def)> list)
    {
        // NaN or infinity would make invalid JSON, so they are written as 0. "R" keeps enough
        // digits to round-trip exactly.
        static string N(double v) => (double.IsFinite(v) ? v : 0).ToString("R", CultureInfo.InvariantCulture);
        var profs = AppearanceProfileService.Current;
        var sb = new StringBuilder("{\"items\":[");
        bool first = true;
        foreach (var (t, d) in list)
        {
            // Lá = Id số nguyên không âm; Id không phải số bị bỏ qua.
            var ids = t.LinkedIfcIds
                .Select(x => int.TryParse(x, System.Globalization.NumberStyles.Integer,
                                          System.Globalization.CultureInfo.InvariantCulture, out int n) && n >= 0 ? n : -1)
                .Where(n => n >= 0)
                .ToList();
            // A task whose ids are all non-numeric or negative produces no item; the comma logic
            // below depends on "first" being set only when an item is actually written.
            if (ids.Count == 0) continue;
            // For example, Start 10 May and Finish 8 May gives an end of 10 May, so the viewer
            // never receives e < s.
            var e = t.Finish < t.Start ? t.Start : t.Finish;   // kẹp kết thúc không trước bắt đầu
            var (cr, cg, cb, opaT) = ColorOf(profs, t);
            if (!first) sb.Append(',');
            first = false;
            // Dates are sent as OLE Automation day numbers; key and taskId both carry t.Id.
            sb.Append("{\"key\":").Append(JsonString(t.Id)).Append(",\"taskId\":").Append(JsonString(t.Id)).Append(",\"name\":").Append(JsonString(t.Name))
              .Append(",\"s\":").Append(N(t.Start.ToOADate())).Append(",\"e\":").Append(N(e.ToOADate()))
              .Append(",\"kind\":").Append(JsonString(d.Kind)).Append(",\"dir\":").Append(JsonString(d.Dir))
              .Append(",\"dist\":").Append(N(d.Dist)).Append(",\"order\":").Append(JsonString(d.Order))
              .Append(",\"overlap\":").Append(N(d.Overlap)).Append(",\"ease\":").Append(JsonString(d.Ease))
              .Append(",\"from\":").Append(N(d.From)).Append(",\"to\":").Append(N(d.To))
              .Append(",\"color\":[").Append(N(cr)).Append(',').Append(N(cg)).Append(',').Append(N(cb)).Append(']')
              .Append(",\"opacity\":").Append(N(opaT))                                                                   // độ mờ đuôi = Opacity đã clamp
              .Append(",\"ids\":[").Append(string.Join(",", ids.Select(x => x.ToString(CultureInfo.InvariantCulture)))).Append("]}");
        }
        sb.Append("]}");
        return sb.ToString();
    }

    /// <summary>
    /// Serialization supplies quotes and escaping; null is sent as an empty string.
    /// </summary>
    internal static string JsonString(string? s) => JsonSerializer.Serialize(s ?? "");
}
