using System.Data.Common;
using GalvoFen.Anim4D;
using GalvoFen.Models;
using GalvoFen.Phasing;
using GalvoFen.Plan;
using GalvoFen.Services;
using GalvoFen.TimeLiner;
using Microsoft.EntityFrameworkCore;

namespace GalvoFen.Evnovik;

/// <summary>
/// Cầu nối tiến độ ⇄ cấu kiện: mỗi cấu kiện được gán cho công tác nào của tiến độ. Khoá
/// <c>el:&lt;elementId&gt;</c>, dữ liệu nằm trong bảng <c>b4d_ElementTasks</c>.
/// </summary>
public static class ElementTaskLinks
{
    public const string Table = "b4d_ElementTasks";
    const string StoreKey = "store";
    /// <summary>Tiền tố khoá của một liên kết.</summary>
    public const string KeyPrefix = "el:";

    static EstimateDbContext? _db;
    static bool _loaded;

    /// <summary>Map liên kết của dự án đang mở — TỰ TẢI lại khi cơ sở dữ liệu của dự án đổi.</summary>
    public static ElementTaskMap Map
    {
        get
        {
            var db = Db();
            // The map reloads when the database instance changes, not only on the first read.
            // Opening another project makes the next read of Map load that project's links.
            if (!_loaded || !ReferenceEquals(db, _db))
            {
                _db = db;
                _loaded = true;
                // When no project is open the map is empty and _loaded is set, so the next read
                // retries only if Db() returns a different instance.
                _map = db is null ? new() : Load(db);
            }
            return _map;
        }
    }
    static ElementTaskMap _map = new();

    /// <summary>
    /// Bắn SAU KHI BẢN GHI MỚI ĐÃ LƯU thành công — listener nhìn vào <see cref="Map"/> là nhìn bản mới.
    /// </summary>
    public static event Action? Changed;

    public static bool IsKey(string? k) =>
        !string.IsNullOrEmpty(k) && k.StartsWith(KeyPrefix, StringComparison.Ordinal) && k.Length > KeyPrefix.Length;
    public static string IdOf(string key) => IsKey(key) ? key[KeyPrefix.Length..] : key;

    static EstimateDbContext? Db()
    {
        try { return AnimSceneStore.TryGetDb(); }
        catch { return null; }
    }

    static ElementTaskMap Load(EstimateDbContext db)
    {
        try
        {
            if (!EvnovikDb.HasTable(db, Table)) return new();
            var json = EvnovikDb.Query(db, $"SELECT Json FROM {Table} WHERE Key = $k",
                    r => r.IsDBNull(0) ? "" : r.GetString(0), ("$k", StoreKey))
                .FirstOrDefault();
            return ElementTaskMap.Parse(json);
        }
        catch (Exception)
        {
            // Any read or parse error gives an empty map rather than an exception. _loaded is
            // cleared so the next read of Map retries, and Commit does not write over the store.
            _loaded = false;
            return new();
        }
    }

    /// <summary>
    /// Ghi map vào bảng — <b><c>false</c> khi KHÔNG ghi được</b>, và khi đó map trong bộ nhớ
    /// <b>không</b> bị đổi, không đánh dấu dirty và không bắn <see cref="Changed"/>.
    /// </summary>
    static bool Commit(ElementTaskMap next, out string? err)
    {
        err = null;
        // Reading Map first lets a changed project database be swapped in and reloaded before the
        // write. Without it, the write could target the database of the project that was open
        // before.
        if (!_loaded && _db is not null) { err = "Không đọc được liên kết tiến độ của cấu kiện."; return false; }
        _ = Map; // chốt _db hiện thời
        var db = _db;
        if (db is null) { err = "Chưa mở dự án."; return false; }
        try
        {
            db.Database.ExecuteSqlRaw(
                $"CREATE TABLE IF NOT EXISTS {Table} (Key TEXT NOT NULL PRIMARY KEY, Json TEXT NOT NULL, UpdatedAt TEXT)");
            db.Database.ExecuteSqlRaw(
                $"INSERT INTO {Table} (Key, Json, UpdatedAt) VALUES ({{0}}, {{1}}, {{2}}) " +
                $"ON CONFLICT(Key) DO UPDATE SET Json = excluded.Json, UpdatedAt = excluded.UpdatedAt",
                StoreKey, next.ToJson(), EvnovikDb.Now());
        }
        catch (Exception ex)
        {
            err = "Không ghi được liên kết tiến độ của cấu kiện: " + ex.Message;
            return false; // _map in-RAM vẫn là bản CŨ — đồng bộ với DB
        }
        // The in-memory map is replaced only after both SQL statements succeed. A failed write
        // therefore leaves _map equal to what is stored, and Changed never fires for a write that
        // did not persist.
        _map = next;
        EvnovikDb.MarkDirty();
        // A listener that throws must not turn a successful write into a failure. The row is
        // already stored and _map already holds the new version.
        try { Changed?.Invoke(); }
        catch (Exception) { }
        return true;
    }

    /// <summary>Có thật trong mô hình KHI NÀY không.</summary>
    static bool Exists(string id) => ElementService.Instance.Doc.Get(id) is not null;

    // ---------- Đọc phía Tiến độ ----------

    /// <summary>
    /// Các cấu kiện đang chọn: hỏi vỏ 4D đang mở (hoặc <see cref="SiteBridge"/> khi không có vỏ nào),
    /// JS không trả lời được thì lấy lựa chọn của <see cref="ElementView"/>. Bỏ trùng và chỉ giữ id
    /// còn trong mô hình.
    /// </summary>
    public static async Task<List<string>> CurrentSelectionAsync()
    {
        var doc = ElementService.Instance.Doc;
        if (doc.Count == 0) return new(); // model chưa dựng
        var v = ElementView.Instance;
        List<string>? ids = null;
        try
        {
            // JS trả chuỗi JSON kép ("\"[...]\"") hoặc null
            var r = v.SelectionSource is { Disposed: false } own
                ? await own.EvalAsync("(function(){var e=window.bim4d&&window.bim4d.element;return e&&e.selIds?e.selIds():null;})()")
                : await SiteBridge.EvalAsync("(function(){var e=window.bim4d&&window.bim4d.element;return e&&e.selIds?e.selIds():null;})()");
            ids = ParseIds(r);
        }
        catch (Exception) { /* JS/vỏ chưa sẵn sàng → dùng lựa chọn dự phòng */ }
        // The fallback is used only when the JS answer could not be read (null). A parsed empty
        // array means nothing is selected and is kept as an empty list.
        if (ids == null) ids = v.Selected.ToList();
        return ids.Distinct(StringComparer.Ordinal).Where(id => doc.Get(id) is not null).ToList();
    }

    static List<string>? ParseIds(string? r)
    {
        // null = KHÔNG đọc được. "[]" KHÔNG null: "đang không chọn gì" là câu trả lời đúng.
        if (string.IsNullOrEmpty(r) || r == "null") return null;
        try
        {
            var json = r.StartsWith("\"", StringComparison.Ordinal)
                ? System.Text.Json.JsonSerializer.Deserialize<string>(r)
                : r;
            if (string.IsNullOrEmpty(json)) return null;
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Array) return null;
            var ids = new List<string>();
            foreach (var e in doc.RootElement.EnumerateArray())
                if (e.ValueKind == System.Text.Json.JsonValueKind.String && !string.IsNullOrEmpty(e.GetString()))
                    ids.Add(e.GetString()!);
            return ids;
        }
        catch { return null; }
    }

    /// <summary>Nhảy khung nhìn tới cấu kiện — qua <see cref="ElementView"/>. Bỏ id không còn trong
    /// mô hình ở đây chứ không đẩy cho JS.</summary>
    public static Task<int> SelectAsync(IEnumerable<string> keysOrIds) =>
        ElementView.Instance.SelectAsync(keysOrIds.Select(IdOf).Where(Exists));

    // ---------- Ghi phía Tiến độ ----------

    /// <summary>
    /// Gắn N cấu kiện (đang chọn) vào <b>1 công tác</b>. Cấu kiện LẠ mô hình bị bỏ.
    /// <c>ok=0, error=null</c> = danh sách rỗng (chưa lưu gì); <c>error≠null</c> = không gắn được.
    /// </summary>
    public static (int ok, string? error) Attach(string? defId, GanttTask task, IReadOnlyCollection<string> ids, bool append)
    {
        // An empty list returns before any validation or DB access, so (0, null) here does not
        // mean the task is valid.
        if (ids.Count == 0) return (0, null); // không đụng DB
        if (string.IsNullOrEmpty(defId) || string.IsNullOrEmpty(task.Id))
            return (0, "Công tác chưa có mã: lưu tiến độ rồi gắn lại.");
        if (task.TaskType == TaskType.Summary)
            return (0, "Công tác nhóm không gắn cấu kiện được: chọn 1 công tác con rồi gắn lại.");

        var live = ids.Where(Exists).Distinct(StringComparer.Ordinal).ToList();
        if (live.Count == 0) return (0, "Không tìm thấy cấu kiện đang chọn trong dự án (vừa xoá?).");

        var map = new ElementTaskMap(Map);
        // Commit is called only when Attach reports at least one new link. Re-attaching links that
        // already exist still returns live.Count without touching the DB.
        if (map.Attach(defId, task.Id, live, append) > 0 && !Commit(map, out var err))
            return (0, err);
        // The count is the number of live elements requested, not how many links were actually
        // new.
        return (live.Count, null);
    }

    /// <summary>
    /// Sao liên kết tiến độ theo <b>cặp cấu kiện cũ→mới</b>: cấu kiện MỚI nhận mọi công tác của cấu
    /// kiện CŨ tương ứng (cấu kiện cũ GIỮ NGUYÊN). Chỉ CỘNG thêm, không gỡ gì. Trả số cặp được sao;
    /// lỗi ghi → <c>0</c>.
    /// </summary>
    public static int CopyLinks(IReadOnlyList<(string OldTaskId, string NewTaskId)> pairs)
    {
        try
        {
            var src = Map;
            if (pairs is null || pairs.Count == 0 || src.Count == 0) return 0;
            // Copies are added to a clone, while lookups keep reading the unchanged src. A newId
            // that is also an oldId later in the list therefore passes on only its original links,
            // never ones copied earlier in the same call.
            var map = new ElementTaskMap(src);
            int copied = 0;
            foreach (var (oldId, newId) in pairs)
            {
                var refs = src.RefsOf(oldId);
                if (refs.Count == 0 || string.IsNullOrEmpty(newId)) continue;
                foreach (var r in refs)
                    if (ElementTaskMap.Split(r, out var def, out var task))
                        map.Attach(def, task, new[] { newId }, append: true);
                // The counter counts pairs whose old element had any ref, even if Split rejected
                // every ref or all were already attached.
                copied++;
            }
            if (copied == 0) return 0;
            // A failed write returns 0 and discards the error text. Callers cannot tell a write
            // failure from "nothing to copy".
            return Commit(map, out _) ? copied : 0;
        }
        catch (Exception) { return 0; }
    }

    /// <summary>Gỡ các cấu kiện KHỎI công tác (không xoá liên kết với công tác khác). Trả số cấu kiện
    /// thực gỡ; <b><c>-1</c>, KHÔNG phải 0, khi ghi DB hỏng</b>.</summary>
    public static int Detach(string? defId, string taskId, out string? error)
    {
        error = null;
        var map = new ElementTaskMap(Map);
        int n = map.Detach(defId, taskId);
        if (n == 0) return 0;
        // A write failure returns -1 so it stays distinct from 0, which means nothing was linked
        // to the task.
        return Commit(map, out error) ? n : -1;
    }

    /// <summary>Các khoá <c>el:</c> theo từng công tác của ĐÚNG một tiến độ. Chỉ cấu kiện còn trong
    /// mô hình. Lỗi → rỗng.</summary>
    public static Dictionary<string, HashSet<string>> KeysByTask(string? defId)
    {
        try
        {
            return string.IsNullOrEmpty(defId) || Map.Count == 0
                ? new()
                : Map.KeysByTask(defId, Exists);
        }
        catch (Exception) { return new(); }
    }

    /// <summary>
    /// Áp cả lô thay đổi liên kết trong <b>1 lần ghi</b>.
    /// <c>count=0, error=null</c> = KHÔNG có mục nào cần đổi (không đụng DB); <c>error≠null</c> = GHI LỖI.
    /// </summary>
    public static (int count, string? error) SyncLinks(string? defId, IReadOnlyList<SyncItem> plan)
    {
        if (plan is null || plan.Count == 0 || string.IsNullOrEmpty(defId)) return (0, null);
        var map = new ElementTaskMap(Map);
        var n = Sync(map, defId, plan);
        if (n == 0) return (0, null);
        return Commit(map, out var err) ? (n, null) : (0, err);
    }

    /// <summary>
    /// Áp từng mục vào <paramref name="map"/>: gỡ các công tác trong <c>RemoveTaskIds</c> (trừ
    /// <c>AddTaskId</c>), gắn <c>AddTaskId</c> nếu chưa gắn. Mục không phải khoá <c>el:</c> bị bỏ qua.
    /// Trả số mục có thay đổi.
    /// </summary>
    public static int Sync(ElementTaskMap map, string? defId, IReadOnlyList<SyncItem> plan)
    {
        int n = 0;
        foreach (var it in plan)
        {
            if (!IsKey(it.Key)) continue;
            var el = IdOf(it.Key);
            bool hit = false;
            foreach (var gone in it.RemoveTaskIds ?? Array.Empty<string>())
            {
                // không gỡ chính công tác sắp gắn
                if (gone == it.AddTaskId || !map.Remove(el, ElementTaskMap.Ref(defId, gone))) continue;
                hit = true;
            }
            if (!string.IsNullOrEmpty(it.AddTaskId)
                && !map.TasksOf(el, defId).Contains(it.AddTaskId))
            {
                map.Attach(defId, it.AddTaskId, new[] { el }, append: true);
                hit = true;
            }
            // An item counts once, however many removals and additions it made.
            if (hit) n++;
        }
        return n;
    }

    public sealed record SyncItem(string Key, string? AddTaskId, IReadOnlyCollection<string>? RemoveTaskIds);

    /// <summary>
    /// Trạng thái mô phỏng 4D của các cấu kiện tại ngày <paramref name="d"/> theo tiến độ
    /// <paramref name="defId"/>: màu theo khoá và danh sách khoá bị ẩn. Lỗi → rỗng.
    /// </summary>
    public static (Dictionary<string, object> Hidden, List<string> KeySource) Sim4D(
        GanttProject? project, string? defId, DateTime d, bool hideUnattached)
    {
        try
        {
            var doc = ElementService.Instance.Doc;
            if (project is null || string.IsNullOrEmpty(defId) || doc.Count == 0)
                return (new(StringComparer.Ordinal), new());
            // chưa có liên kết + không ẩn cấu kiện chưa gắn → không có gì để đổi
            if (Map.Count == 0 && !hideUnattached) return (new(StringComparer.Ordinal), new());
            return Sim4D(Map, project, defId, d, hideUnattached, doc.All.Select(e => e.Id).ToList(), AppearanceProfileService.Current);
        }
        catch (Exception) { return (new(StringComparer.Ordinal), new()); }
    }

    /// <summary>Vòng đời của từng cấu kiện dựng từ các công tác (không phải nhóm) mà nó được gắn. Trả
    /// kèm danh sách công tác theo đúng chỉ số dùng trong chỉ mục vòng đời.</summary>
    public static (ElementLifecycleIndex Index, List<GanttTask> TaskRefs) Lifecycle(
        ElementTaskMap map, GanttProject project, string defId, ICollection<string> ids)
    {
        var idSet = ids as HashSet<string> ?? new HashSet<string>(ids, StringComparer.Ordinal);
        // Only ids in the given set are kept. Elements deleted from the model never get a
        // lifecycle.
        var byTask = map.KeysByTask(defId, idSet.Contains); // taskid → {key cấu kiện}
        var baked = new List<GanttTask>();
        var names = new List<LifeTaskInput>();
        foreach (var t in project.Tasks)
        {
            if (t.TaskType == TaskType.Summary || string.IsNullOrEmpty(t.Id)) continue;
            if (!byTask.TryGetValue(t.Id, out var keys) || keys.Count == 0) continue;
            // baked.Count is the index this task will have in baked, so the lifecycle index can
            // refer to tasks by position.
            names.Add(new LifeTaskInput(baked.Count, t.Sim4DType, t.Start, t.Finish, keys.ToList()));
            baked.Add(t); // CÙNG thứ tự công tác → taskRef[n] == tasks[n]
        }
        return (ElementLifecycleIndex.Build(names), baked);
    }

    /// <summary>
    /// Trả màu (boxed, theo khoá cấu kiện) và danh sách khoá bị ẩn tại thời điểm <paramref name="t"/>,
    /// theo bộ hiển thị <paramref name="profiles"/>. Khi <paramref name="hideUnattached"/> thì cấu kiện
    /// chưa gắn công tác nào cũng bị ẩn.
    /// </summary>
    public static (Dictionary<string, object>, List<string>) Sim4D(
        ElementTaskMap map, GanttProject project, string defId, DateTime t, bool hideUnattached,
        IReadOnlyCollection<string> ids, AppearanceProfileSet profiles)
    {
        var tintByKey = new Dictionary<string, object>(StringComparer.Ordinal);
        var hidden = new List<string>();
        var (lifecycle, baked) = Lifecycle(map, project, defId, new HashSet<string>(ids, StringComparer.Ordinal));
        var cal = project.Calendar;
        foreach (var kv in lifecycle.Elements)
        {
            bool hide = false;
            (float, float, float, float)? tint = null;
            foreach (var sp in kv.Value)
            {
                Sim4DPhase phase;
                float tRel = 0f;
                GanttTask focus;
                // Each span is judged on its own. Before and After take the first and last task by
                // date. During uses the calendar fraction of the span, clamped to 0..1. For
                // example, a date halfway through the working time of the span gives tRel 0.5.
                if (t < sp.Start) { phase = Sim4DPhase.Before; focus = First(sp, baked); }
                else if (t > sp.Finish) { phase = Sim4DPhase.After; tRel = 1f; focus = Last(sp, baked); }
                else
                {
                    phase = Sim4DPhase.During;
                    tRel = (float)Math.Clamp(cal.Fraction(sp.Start, sp.Finish, t), 0d, 1d);
                    focus = Current(sp, baked, t);
                }
                var look = profiles.For(sp.Type).Get(phase);
                // Hide from any span wins over every colour. Otherwise the first span that gives a
                // colour sets the tint, and later spans are ignored.
                if (look.Look == Sim4DLook.Hide) hide = true;
                else if (look.Look == Sim4DLook.Color && tint is null)
                {
                    var (r, g, b) = look.ResolveColor(focus);
                    tint = (r, g, b, look.OpacityAt(tRel));
                }
            }
            if (hide) hidden.Add(kv.Key);
            else if (tint is { } c)
                tintByKey[kv.Key] = new { r = (double)c.Item1, g = (double)c.Item2, b = (double)c.Item3, o = (double)c.Item4 };
        }
        if (hideUnattached) foreach (var id in ids) // cấu kiện chưa gắn công tác nào
        {
            // Lifecycle keys carry the el: prefix, so an id is prefixed before it is compared.
            // Elements with a lifecycle are never added here.
            var k = ElementTaskLinks.KeyPrefix + id;
            if (!lifecycle.Elements.ContainsKey(k)) hidden.Add(k);
        }
        return (tintByKey, hidden);
    }

    private static GanttTask First(LifeSpan sp, IReadOnlyList<GanttTask> tasks)
    {
        // sp.Tasks is assumed to be non-empty. An empty span would throw here.
        var best = tasks[sp.Tasks[0]];
        foreach (int i in sp.Tasks) if (tasks[i].Start < best.Start) best = tasks[i];
        return best;
    }
    private static GanttTask Last(LifeSpan sp, IReadOnlyList<GanttTask> tasks)
    {
        var best = tasks[sp.Tasks[0]];
        foreach (int i in sp.Tasks) if (tasks[i].Finish > best.Finish) best = tasks[i];
        return best;
    }
    private static GanttTask Current(LifeSpan sp, IReadOnlyList<GanttTask> tasks, DateTime t)
    {
        GanttTask? best = null, fallback = null;
        foreach (int i in sp.Tasks)
        {
            var x = tasks[i];
            // Tasks that have not started yet are skipped. Among the rest, the latest-starting
            // task still running at t wins. If none is running, the latest-started task is used.
            // If every task starts after t, the first task is used.
            if (x.Start > t) continue;
            if (fallback is null || x.Start > fallback.Start) fallback = x;
            if (t <= x.Finish && (best is null || x.Start > best.Start)) best = x;
        }
        return best ?? fallback ?? First(sp, tasks);
    }

    // ---------- Liên kết tiến độ → dự toán ----------------------------

    public static Func<string, string, ElemEstTask>? EstimateResolver(List<string> notes)
    {
            try
            {
                var map = Map;
                if (map.Count == 0) return null; // chưa có liên kết nào
                var svc = PhaseService.Instance;
                var defId = svc.MasterDefinitionId();
                var project = defId is null ? null : svc.MasterProject(out _);
                if (defId is null || project is null)
                {
                    notes.Add("Có cấu kiện gắn tiến độ nhưng không đọc được tiến độ chủ đạo: dòng dự toán chưa nhận liên kết tiến độ.");
                    return null;
                }
                var doc = ElementService.Instance.Doc;
                // This counts live elements that have links but none to the master schedule. Their
                // estimate lines will get no task, so the user is told how many.
                int foreignDef = map.Ids.Count(id => doc.Get(id) is not null
                    && map.RefsOf(id).Count > 0 && !map.HasDef(id, defId));
                if (foreignDef > 0)
                    notes.Add($"{foreignDef} cấu kiện chỉ gắn công tác của tiến độ khác tiến độ chủ đạo (\"{project.Name}\"): dòng của chúng chưa nhận liên kết tiến độ.");
                return Resolver(map, project, defId);
            }
            catch (Exception ex) { notes.Add("Không đọc được liên kết tiến độ của cấu kiện: " + ex.Message); return null; }
    }

    /// <summary>
    /// Cấu kiện → công tác cho dòng dự toán. Nhiều công tác: chọn công tác khớp từ khoá nhất với loại
    /// công việc, hoà thì chọn sớm nhất.
    /// </summary>
    public static Func<string, string, ElemEstTask> Resolver(
        ElementTaskMap map, GanttProject project, string defId)
    {
        var byId = new Dictionary<string, GanttTask>(StringComparer.Ordinal);
        foreach (var t in project.Tasks)
            if (!string.IsNullOrEmpty(t.Id) && t.TaskType != TaskType.Summary
                && t.Sim4DType is Sim4DTaskType.Construct or Sim4DTaskType.Temporary) byId[t.Id] = t;
        // Tên công tác có dấu: bỏ dấu để khớp từ khoá.
        var folded = new Dictionary<string, string>(StringComparer.Ordinal);
        // Folded names are computed once per task id and reused for every call of the delegate.
        string Fold2(GanttTask t) => folded.TryGetValue(t.Id, out var v) ? v : folded[t.Id] = Fold(t.Name);
        var cache = new Dictionary<(string, string), ElemEstTask?>();
        return (id, work) =>
        {
            // Results are cached per (element, work) pair, including null results. The cache lives
            // as long as the returned delegate, so later link changes are not seen through it.
            if (cache.TryGetValue((id, work), out var hit)) return hit;
            var candidates = map.TasksOf(id, defId)
                .Select(x => byId.TryGetValue(x, out var t) ? t : null)
                .Where(t => t is not null).Cast<GanttTask>().ToList();
            GanttTask? best = null;
            if (candidates.Count == 1) best = candidates[0];
            else if (candidates.Count > 1)
            {
                var best2 = candidates.Max(t => Score(Fold2(t), work));
                // If the best score is 0 or less, no keyword helped, and every candidate stays in
                // the race. Ties go to the earliest Start, then to the order in the project. For
                // example, scores 3, 3 and 1 leave the two tasks that scored 3, and the earlier
                // one is chosen.
                best = candidates.Where(t => best2 <= 0 || Score(Fold2(t), work) == best2)
                    .OrderBy(t => t.Start).ThenBy(t => project.Tasks.IndexOf(t)).First();
            }
            return cache[(id, work)] = best is null ? null : new ElemEstTask(best.Id, Label(best));
        };
    }

    static string Label(GanttTask t) => string.IsNullOrWhiteSpace(t.WbsCode) ? t.Name ?? "" : t.WbsCode + " " + t.Name;

    /// <summary>Bỏ dấu tiếng Việt + thường hoá + CHẶN trên ranh từ (bọc space) — 'cop' không được bắt 'copit'/'mecop'.</summary>
    public static string Fold(string s) =>
        " " + System.Text.RegularExpressions.Regex.Replace(
            string.Concat((s ?? "").Normalize(System.Text.NormalizationForm.FormD).Where(c =>
                    System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                .Select(c => c is '\u0110' or '\u0111' ? 'd' : char.ToLowerInvariant(c))),
            "[^a-z0-9]+", " ").Trim() + " ";
    /// <summary>
    /// Words match only whole tokens because Fold pads the string with spaces on both sides. For
    /// example, " be tong cot " contains " cot " but " cotx " does not. Multi-word phrases match
    /// across a single space.
    /// </summary>
    static bool Has(string f, params string[] words) => words.Any(w => f.Contains(" " + w + " ", StringComparison.Ordinal));
    public static int Score(string f, string work)
    {
        var bt = Has(f, "be tong", "bt", "do");
        var mong = Has(f, "lot");
        var cop = Has(f, "van khuon", "cop pha", "coppha", "copha", "cofa", "coffa");
        var cot = Has(f, "cot thep");
        var thep = Has(f, "thep");
        var xay = Has(f, "xay");
        var thao = Has(f, "thao");
        return work switch
        {
            "bt" => (bt ? 3 : 0) - (mong ? 2 : 0) - (cop ? 1 : 0) - (cot && !bt ? 1 : 0),
            "lot" => (mong ? 3 : 0) + (bt ? 1 : 0), "lotn" => (mong ? 3 : 0) + (bt ? 1 : 0),
            "cach" => Has(f, "cach ly", "giay dau", "bat", "nilon", "ni long") ? 3 : mong ? 2 : 0,
            "vk" => (cop ? 3 : 0) - (thao ? 1 : 0),
            "ct10" or "ct18" or "ctgt18" => cot ? 3 : thep && !cop ? 2 : 0,
            "xay" => xay ? 3 : 0,
            _ => 0,
        };
    }
}
