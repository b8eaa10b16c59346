using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using GalvoFen.Types;
using GalvoFen.Views;

namespace GalvoFen.Evnovik;

// Tham chiếu vật liệu trong mẫu và trong dữ liệu.
//
// Một vật liệu tính bằng tham chiếu: một loại (lớp lõi, phần tử)
// hoặc một cấu kiện (thân) trỏ vào vật liệu dự án bằng liên kết
// cứng, không bao giờ bằng tên.

public enum MatUse { Body, Layer, Part, Structure = Body, Structural = Body, Finish = Part }

/// <summary>
/// Nâng cấp tài liệu: tách "Tên" gõ tay thành vật liệu dự án có
/// thật (ProjectMats), đổi file đang mở và dữ liệu đã lưu cùng lúc.
/// </summary>
public static class MatRefs
{
    // ===================== 1. THU THẬP =====================

    static string T(string? s) => (s ?? "").Trim();
    /// <summary>
    /// Returns the node's string value, or null if it is missing or not a string.
    /// </summary>
    static string? S(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var x) ? x : null;

    /// <summary>Thu các tên vật liệu gõ tay (chưa là id) trong giá trị của loại hoặc cấu kiện.</summary>
    public static void Collect(EvnovikFamily f, IVals v, bool isType, Func<string, bool> isId,
                               List<Use> into)
    {
        var layered = f.Template?.Layers == true;
        var bodyUp  = f.Template?.BodyUp == true;

        foreach (var k in f.MaterialKeys(isType))
        {
            var name = T(v.Str(k));
            if (name == null || name.Length == 0 || isId(name)) continue;
            into.Add(new Use(name, k == "structMaterial" ? MatUse.Body : MatUse.Part,
                             null, LibLook: k != "structMaterial"));
        }
        // Layer and core handling applies only to type values of layered templates.
        if (!isType || !layered) return;

        if (f.MaterialDeclared && f.MaterialByType)
        {
            var core = T(v.Str("structMaterial"));
            // When the material is declared per type, the type's structMaterial is also a body use
            // and follows the template's BodyUp setting.
            if (core != null && core.Length > 0 && !isId(core))
                into.Add(new Use(core, MatUse.Body, null, bodyUp));
        }
        var raw = v.Str("layers");
        if (string.IsNullOrWhiteSpace(raw)) return;
        foreach (var r in EvnovikLayerSet.Parse(raw).Rows)
        {
            var m = T(r.Mat);
            if (m.Length == 0 || isId(m)) continue;
            // The core row is a body use. Other rows are layer uses, whose function sets their
            // colour.
            into.Add(r.Core ? new Use(m, MatUse.Body, null, bodyUp)
                            : new Use(m, MatUse.Layer, r.Fn));
        }
    }

    /// <summary>Giá trị mặc định khai ngay trong mẫu.</summary>
    public static void CollectDefaults(EvnovikFamily f, Func<string, bool> isId, List<Use> into)
    {
        foreach (var p in f.Params)
        {
            // Only editable, per-element material parameters with a plain default are collected.
            // structMaterial is handled through body uses.
            if (p.Data != "material" || p.IsType || p.IsComputed || p.Options.Count > 0
                || p.Key == "structMaterial") continue;
            if (p.Default is not string d) continue;
            var name = T(d);
            if (name == null || name.Length == 0 || isId(name)) continue;
            into.Add(new Use(name, MatUse.Part, null, LibLook: true));
        }
    }

    /// <summary>Gộp các dùng theo tên, mỗi tên một lần.</summary>
    public static List<MatNeed> Needs(IEnumerable<Use> uses, bool keepLook,
                                      List<string>? notes = null)
    {
        var list = new List<MatNeed>();
        // Uses are grouped by the normalised name, and names that normalise to empty are dropped.
        // The first use's spelling becomes the material name.
        foreach (var g in uses.GroupBy(u => MatJs.Norm(u.Name)).Where(g => g.Key.Length > 0))
        {
            var name = T(g.First().Name);
            var hasLib = MatJs.LibKeyOfName(name) != null;
            // A name follows the library look only if the library has an entry of that name. With
            // keepLook off, that alone is enough; with it on, at least one use must have asked for
            // the library look.
            var look = hasLib && (!keepLook || g.Any(u => u.LibLook));
            // Only uses that do not take the library look vote on the colour. A library-look use
            // whose name has no library entry votes the neutral grey.
            var parts = g.Where(u => !u.LibLook || !hasLib)
                         .Select(u => u.LibLook ? "#b9b5ad" : ProjectMats.ShadeFor(u.Kind, u.Fn)).ToList();
            // Màu dùng nhiều nhất; trùng thì màu gặp trước.
            string shade = parts.Count > 0
                ? parts.GroupBy(x => x).OrderByDescending(x => x.Count()).First().Key
                : "#b9b5ad";

            // Notes are collected only while upgrading saved data. Localize passes none.
            if (keepLook && notes != null)
            {
                if (look && g.Any(u => !u.LibLook))
                    notes.Add("\"" + name + "\": lớp cấu tạo, thân cùng tên nay theo mục Thư viện GalvoFen cùng tên (như phần cửa, thân trần dùng tên này).");
                // Several distinct colours for one name mean the most frequent one won. For
                // example, two layer uses of one colour beat one body use of another.
                if (!look && parts.Distinct().Count() > 1)
                    notes.Add("\"" + name + "\": dùng ở nhiều chỗ khác màu, vật liệu tạo mới theo màu dùng nhiều nhất.");
                if (!hasLib && g.Any(u => u.LibLook && u.Kind == MatUse.Part))
                    notes.Add("\"" + name + "\": phần của khối (khung, cánh, kính) trước vẽ như thân, nay theo vật liệu tạo mới.");
            }
            list.Add(new MatNeed { Name = name, FromLib = look, Shade = shade });
        }
        return list;
    }

    // ===================== 2. GÁN ==========================

    /// <summary>
    /// Đổi tên gõ tay thành id của vật liệu dự án. Trả true nếu có đổi.
    /// Tên chưa có id thì giữ nguyên.
    /// </summary>
    public static bool ToIds(EvnovikFamily f, IVals v, bool isType, Func<string, string?> idOf)
    {
        string Id(string? s)
        {
            var name = T(s);
            var id = name.Length == 0 ? "" : idOf(name);
            // If no id is found, the trimmed name is returned, so a value that differs only by
            // surrounding spaces still counts as changed and is written back trimmed.
            return id != null ? id : name;
        }
        bool changed = false;
        var layered = f.Template?.Layers == true;

        foreach (var k in f.MaterialKeys(isType))
        {
            var raw = v.Str(k);
            if (raw == null) continue;
            var id = Id(raw);
            if (id == raw) continue;
            v.Set(k, id);
            changed = true;
        }

        // Mẫu có lớp: vật liệu nằm trong lớp của loại, structMaterial được gỡ.
        if (layered)
        {
            // Read the core before removing it. An empty or whitespace value gives "" rather than
            // null, so the key is still removed.
            var core = v.Has("structMaterial") ? T(v.Str("structMaterial")) : null;
            if (isType)
            {
                var raw = v.Str("layers") ?? "";
                var set = EvnovikLayerSet.Parse(raw);
                // Layer sets older than version 2 are rewritten as version 2 even when no name
                // changes to an id.
                var dirty = set.V < 2;
                foreach (var r in set.Rows)
                {
                    var id = Id(r.Mat);
                    if (id != r.Mat) { r.Mat = id; dirty = true; }
                }
                // The core layer takes the type's structMaterial only when the template declares
                // the material per type. Otherwise the layer set's own core is kept.
                if (f.MaterialDeclared && f.MaterialByType && core is { Length: > 0 })
                {
                    var id = Id(core);
                    if (set.CoreMat != id) { set.CoreMat = id; dirty = true; }
                }
                if (dirty)
                {
                    set.V = 2;
                    var j = set.ToJson();
                    if (raw != j) { v.Set("layers", j); changed = true; }
                }
            }
            // In layered templates the body material lives in the core layer. structMaterial is
            // removed from types and elements alike once its value has been read into core above.
            if (core != null) { v.Remove("structMaterial"); changed = true; }
            return changed;
        }

        // Mẫu không lớp: structMaterial chỉ ở lại phía (loại hay cấu kiện)
        // mà mẫu khai vật liệu.
        if (v.Has("structMaterial"))
        {
            // Without layers, structMaterial survives only on the side the template declares. For
            // example, a per-type material is removed from element values.
            var keep = f.HasMaterialParam && f.MaterialByType == isType;
            if (!keep) { v.Remove("structMaterial"); changed = true; }
        }
        return changed;
    }

    // ===================== 3. KHI NHÚNG =====================

    /// <summary>
    /// Mẫu nhúng từ nguồn khác phải theo vật liệu dự án, lần nhúng lại
    /// phải bám luôn vào hàng đã có. Cả hai đi qua đây.
    /// </summary>
    public static List<string> Localize(EvnovikFamily f,
        IReadOnlyList<IDictionary<string, object?>> types,
        IReadOnlyList<IDictionary<string, object?>> insts, out string? error)
    {
        // The wrappers edit the given dictionaries in place, so the callers see the ids written by
        // ToIds.
        var tv = types.Select(d => (MatRefs.IVals)new DictVals(d)).ToList();
        var iv = insts.Select(d => (MatRefs.IVals)new DictVals(d)).ToList();

        var uses = new List<Use>();
        foreach (var v in tv) Collect(f, v, isType: true,  isId: IsProjectMat, into: uses);
        foreach (var v in iv) Collect(f, v, isType: false, isId: IsProjectMat, into: uses);
        CollectDefaults(f, IsProjectMat, uses);

        error = null;

        // 1. Mỗi tên được xét một lần.
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        var created = new List<string>();
        if (uses.Count > 0)
        {
            var needs = Needs(uses, keepLook: false);
            var ids = ProjectMats.Ensure(needs, out var made);
            // Fewer ids than needs is reported as an error, but the ids that did come back are
            // still mapped and applied.
            if (ProjectMats.LastError != null || ids.Count < needs.Count)
                error = ProjectMats.LastError ?? "Không thêm được vật liệu vào dự án.";
            for (int i = 0; i < needs.Count && i < ids.Count; i++)
                if (ids[i].Length > 0) map[MatJs.Norm(needs[i].Name)] = ids[i];
            created.AddRange(made.Select(m => m.Name));
        }

        // 2. Đổi tên thành id.
        foreach (var v in tv) ToIds(f, v, isType: true,  idOf: s => IsProjectMat(s)
            ? s
            : (map.TryGetValue(MatJs.Norm(s), out var i) ? i : ProjectMats.IdOfName(s)));
        foreach (var v in iv) ToIds(f, v, isType: false, idOf: s => IsProjectMat(s)
            ? s
            : (map.TryGetValue(MatJs.Norm(s), out var i) ? i : ProjectMats.IdOfName(s)));

        return created;
    }

    // ===================== 4. GIỮ BỘ LỌC ====================

    /// <summary>
    /// Giữ vật liệu dự án khi nạp lại mẫu: giá trị vật liệu của loại và
    /// vật liệu của lớp lấy theo <paramref name="pv"/>. <paramref name="differs"/>
    /// báo có tên khác, <paramref name="layersByFile"/> báo lớp không khớp
    /// theo vị trí (chỉ lớp lõi được giữ).
    /// </summary>
    public static void KeepProjectMats(EvnovikFamily f, IDictionary<string, object?> nv,
        IReadOnlyDictionary<string, object?> pv, out bool differs, out bool layersByFile)
    {
        differs = false;
        layersByFile = false;

        // So theo tên hiện của vật liệu.
        bool Diff(string? fileVal, string? projVal) =>
            MatJs.Norm(ProjectMats.NameOf(fileVal)) != MatJs.Norm(ProjectMats.NameOf(projVal));

        // Giá trị vật liệu của loại lấy theo dự án.
        foreach (var k in f.MaterialKeys(true))
        {
            if (!pv.TryGetValue(k, out var v)) continue;
            var s = Clean(v);
            // Values are compared by the current material names behind them, so two ids that show
            // the same name do not count as a difference.
            if (Diff(nv.TryGetValue(k, out var old) ? Clean(old) : "", s)) differs = true;
            nv[k] = s;
        }

        if (f.Template?.Layers != true) return;
        var p = EvnovikLayerSet.Parse(pv.TryGetValue("layers", out var l) ? l as string : null);
        var n = EvnovikLayerSet.Parse(nv.TryGetValue("layers", out var l2) ? l2 as string : null);

        // Lớp khớp theo vị trí khi cùng cấu trúc; không thì chỉ lớp lõi.
        bool samePositions = p.Rows.Count == n.Rows.Count
            && p.Rows.Zip(n.Rows).All(z => z.First.Core == z.Second.Core
                && (z.First.Core || z.First.Fn == z.Second.Fn));
        if (!samePositions) layersByFile = true;

        for (int i = 0; i < n.Rows.Count; i++)
        {
            var dst = n.Rows[i];
            // When positions do not match, only the core row takes the project value. Other rows
            // keep the values from the file.
            var src = samePositions ? p.Rows[i] : dst.Core ? p.Rows.FirstOrDefault(r => r.Core) : null;
            if (src == null) continue;
            if (Diff(dst.Mat, src.Mat)) differs = true;
            dst.Mat = T(src.Mat);
        }
        // The layer set is always written back as version 2, even when no row changed.
        n.V = 2;
        nv["layers"] = n.ToJson();
    }

    static string Clean(object? x) => (x as string)?.Trim() ?? "";

    // ===================== 5. NÂNG CẤP ======================

    public readonly record struct Use(string Name, MatUse Kind, string? Fn,
                                      bool LibLook = false);
    public sealed record Group(string Mat, List<string> Elements);

    /// <summary>Báo cáo một lần nâng cấp.</summary>
    public sealed record UpgradeReport(int Types, int Elements, int Split,
        IReadOnlyList<string> Created, string? Backup, IReadOnlyList<string> Notes);

    /// <summary>
    /// Gộp cấu kiện theo vật liệu; nhóm đông nhất trước, bằng nhau thì
    /// theo thứ tự gặp.
    /// </summary>
    public static List<Group> Groups(IEnumerable<(string Id, string Mat)> els)
    {
        var list = new List<Group>();
        foreach (var (id, mat) in els)
        {
            var g = list.FirstOrDefault(x => x.Mat == mat);
            if (g == null)
            {
                g = new Group(mat, new List<string>());
                list.Add(g);
            }
            g.Elements.Add(id);
        }
        // Group order is by size, largest first, and the original index breaks ties so that the
        // first material met wins among equals.
        return list.Select((g, i) => (g, i))
                   .OrderByDescending(x => x.g.Elements.Count)
                   .ThenBy(x => x.i)
                   .Select(x => x.g)
                   .ToList();
    }

    /// <summary>
    /// Nâng một tài liệu đã lưu: thêm vật liệu dự án cho tên gõ tay, đổi
    /// tên thành id, tách loại có lớp theo vật liệu thân của cấu kiện.
    /// Trả null nếu không có dữ liệu mẫu.
    /// </summary>
    public static UpgradeReport? Upgrade(string dbPath, string folder, string backupDir,
                                         string projName)
    {
        if (string.IsNullOrEmpty(dbPath) || !File.Exists(dbPath)) return null;
        var notes = new List<string>();

        // Pooling is off, so disposing the connection closes the database file.
        using var conn = new SqliteConnection($"Data Source={dbPath};Pooling=False");
        conn.Open();

        bool HasTable(string t)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name = $n";
            cmd.Parameters.AddWithValue("$n", t);
            return Convert.ToInt64(cmd.ExecuteScalar()) > 0;
        }
        // Without a families table there is no template data, so null is returned.
        if (!HasTable("b3d_Families")) return null;

        // Mẫu.
        var fams = new Dictionary<string, EvnovikFamily>(StringComparer.Ordinal);
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT Id, Name, Tpl, Rev, Json FROM b3d_Families ORDER BY rowid";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var row = new EvnovikRow
                {
                    Id = r.GetString(0),
                    Name = r.IsDBNull(1) ? "" : r.GetString(1),
                    Tpl = r.IsDBNull(2) ? "" : r.GetString(2),
                    Rev = r.IsDBNull(3) ? 0 : Convert.ToInt32(r.GetValue(3)),
                    Json = r.IsDBNull(4) ? "" : EvnovikMigrate.Upgrade(r.GetString(4)),
                };
                var f = new EvnovikFamily(row);
                // A family that fails to read is skipped, and its error is kept as a note. Its
                // types and elements are then ignored as well.
                if (f.ReadError != null) { notes.Add(f.ReadError); continue; }
                fams[f.FamilyId] = f;
            }
        }
        // Families exist but none could be read, so an empty report is returned with the read
        // errors.
        if (fams.Count == 0) return new UpgradeReport(0, 0, 0, Array.Empty<string>(), null, notes);

        // Loại: một tài liệu JSON, dòng "main" của b3d_Types.
        JsonObject? doc = null;
        if (HasTable("b3d_Types"))
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT Json FROM b3d_Types WHERE Id = $id";
            cmd.Parameters.AddWithValue("$id", "main");
            if (cmd.ExecuteScalar() is string js && js.Length > 0)
                doc = JsonNode.Parse(js) as JsonObject;
        }

        var types = new List<(JsonObject O, EvnovikFamily F)>();
        var tArr = doc?["types"] as JsonArray;
        if (tArr != null)
            foreach (var n in tArr)
                if (n is JsonObject o && S(o["family"]) is { } fid && fams.TryGetValue(fid, out var f)
                    && o["values"] is JsonObject)
                    types.Add((o, f));

        // Cấu kiện: mỗi dòng một JSON.
        var elems = new List<(string Id, JsonObject O, EvnovikFamily F)>();
        if (HasTable("b3d_Elements"))
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT Id, Json FROM b3d_Elements ORDER BY rowid";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                if (r.IsDBNull(1)) continue;
                // Rows that are not a JSON object are skipped and are never rewritten.
                JsonObject? o; try { o = JsonNode.Parse(r.GetString(1)) as JsonObject; } catch { o = null; }
                if (o == null) continue;
                // Elements whose family is missing or unreadable are left out of every step.
                if (S(o["fam"]) is not { } fid || !fams.TryGetValue(fid, out var f)) continue;
                // Dòng thiếu "inst" nhận một đối tượng rỗng.
                if (o["inst"] is not JsonObject) o["inst"] = new JsonObject();
                elems.Add((r.GetString(0), o, f));
            }
        }

        // Thư viện vật liệu hiện có trong store.json.
        var path = Path.Combine(folder, "bim2d", "store.json");
        var file = File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : null;
        var docs = new Dictionary<string, string>(StringComparer.Ordinal);
        // The file version defaults to 1 and is written back unchanged.
        int filever = 1;
        if (file != null) using (var j = JsonDocument.Parse(file))
        {
            if (j.RootElement.TryGetProperty("v", out var fv) && fv.ValueKind == JsonValueKind.Number)
                filever = fv.GetInt32();
            if (j.RootElement.TryGetProperty("docs", out var ds) && ds.ValueKind == JsonValueKind.Object)
                foreach (var p in ds.EnumerateObject())
                    if (p.Value.ValueKind == JsonValueKind.String) docs[p.Name] = p.Value.GetString() ?? "";
        }
        // libDoc stays null if store.json or its "beltarixMat@" entry is missing.
        docs.TryGetValue("beltarixMat@", out var libDoc);
        var known = new HashSet<string>(MatSchemaV2.ReadLibrary(libDoc).Select(m => m.Id), StringComparer.Ordinal);

        // Tập dùng trên giá trị đã lưu.
        var uses = new List<Use>();
        foreach (var (o, f) in types)
            Collect(f, new JsonVals((JsonObject)o["values"]!), isType: true, isId: known.Contains, into: uses);
        foreach (var (_, o, f) in elems)
            Collect(f, new JsonVals((JsonObject)o["inst"]!), isType: false, isId: known.Contains, into: uses);
        foreach (var f in fams.Values) CollectDefaults(f, known.Contains, uses);
        var needs = Needs(uses, keepLook: true, notes);
        var res = needs.Count > 0 ? MatJs.Ensure(libDoc, needs) : new MatEnsureResult();
        // Any failure to add materials aborts before anything is written, so store.json and the
        // database stay unchanged.
        if (res.Error != null) throw new InvalidOperationException($"Không thêm được vật liệu dự án: {res.Error}");
        if (res.Ids.Count < needs.Count) throw new InvalidOperationException("Không thêm được vật liệu dự án.");

        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        for (int i = 0; i < needs.Count; i++)
            if (res.Ids[i].Length > 0) map[MatJs.Norm(needs[i].Name)] = res.Ids[i];

        string? IdOf(string s) =>
            known.Contains(s) ? s : (map.TryGetValue(MatJs.Norm(s), out var i) ? i : null);

        // Tên gõ chỉ khác chữ hoa thường với vật liệu dự án đã có: ghi chú.
        var newName = MatSchemaV2.ReadLibrary(res.Doc ?? libDoc)
            .GroupBy(m => m.Id, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First().Name, StringComparer.Ordinal);
        var created = new HashSet<string>(res.Made.Select(m => m.Id), StringComparer.Ordinal);
        // Each distinct typed name is checked once. A note is added when it resolves to an
        // existing material whose current name differs, and names of newly made materials are
        // excluded.
        foreach (var raw in uses.Select(u => T(u.Name)).Distinct(StringComparer.Ordinal))
        {
            var mm = IdOf(raw);
            if (mm != null && !created.Contains(mm) && newName.TryGetValue(mm, out var nn) && nn != raw)
                notes.Add($"\"{raw}\" nay hiện theo vật liệu dự án \"{nn}\" (khác chữ hoa thường).");
        }

        int numTypes = 0, numElem = 0, numSplit = 0;
        bool typesChanged = false;

        // Loại: đổi tên thành id.
        foreach (var (o, f) in types)
        {
            var vals = (JsonObject)o["values"]!;
            if (ToIds(f, new JsonVals(vals), isType: true, idOf: IdOf))
            { numTypes++; typesChanged = true; }
        }

        // Tách loại có lớp theo vật liệu thân của cấu kiện.
        var byId = new Dictionary<string, (JsonObject O, EvnovikFamily F)>(StringComparer.Ordinal);
        foreach (var t in types)
        {
            var fid = S(t.O["id"]);
            // If two types share an id, the first one is kept.
            if (fid != null && fid.Length > 0) byId.TryAdd(fid, t);
        }

        // Tên loại đã có theo mẫu, để tên tách không trùng.
        var taken = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        // Taken names are built once per family from the existing types, compare
        // case-insensitively on NameKey, and grow as splits are named.
        HashSet<string> Taken(EvnovikFamily f) => taken.TryGetValue(f.FamilyId, out var h) ? h
            : taken[f.FamilyId] = new HashSet<string>(types.Where(x => x.F.FamilyId == f.FamilyId)
                  .Select(x => TypeCore.NameKey(S(x.O["name"]))), StringComparer.OrdinalIgnoreCase);

        // Elements moved to a new type must be written even if ToIds finds nothing to change in
        // their values.
        var landed = new HashSet<string>(StringComparer.Ordinal); // cấu kiện đã chuyển sang loại mới
        var elemById = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        foreach (var (id, o, _) in elems) elemById.TryAdd(id, o);

        // Only elements of layered templates whose material is declared per element are split,
        // grouped by their type id. Elements without a type fall under the key "".
        var byType = elems
            .Where(x => x.F.Template?.Layers == true && x.F.MaterialDeclared && !x.F.MaterialByType)
            .GroupBy(x => S(x.O["type"]) ?? "");
        foreach (var cls in byType)
        {
            if (!byId.TryGetValue(cls.Key, out var src)) continue;
            var v = (JsonObject)src.O["values"]!;
            var set = EvnovikLayerSet.Parse(S(v["layers"]));
            string coreId = T(set.CoreMat);

            // Vật liệu thân của từng cấu kiện; thân trống theo lớp lõi.
            var groups = Groups(cls.Select(tup =>
            {
                var m = T(S(((JsonObject)tup.O["inst"]!)["structMaterial"])); string id0;
                // An element with no body material counts as using the type's core material, so it
                // stays with the core group.
                if (m.Length <= 0) id0 = coreId;
                else id0 = IdOf(m) ?? m;
                return (tup.Id, id0);
            }));
            if (groups.Count == 0) continue;

            // Một nhóm, trùng lớp lõi: không có gì để tách.
            if (groups.Count == 1 && groups[0].Mat == coreId) continue;

            var ofTypes = S(src.O["name"]) ?? "";

            for (int g = 0; g < groups.Count; g++)
            {
                var gr = groups[g];
                var set2 = set.Clone(); set2.CoreMat = gr.Mat; set2.V = 2;

                // Nhóm đông nhất ở lại loại gốc.
                if (g == 0)
                {
                    // The largest group keeps the original type. If it already uses the core
                    // material, nothing is written for it.
                    if (gr.Mat == coreId) continue;
                    v["layers"] = set2.ToJson(); typesChanged = true;

                    notes.Add($"Loại \"{ofTypes}\": vật liệu lõi theo vật liệu thân của {groups[0].Elements.Count} cấu kiện (đông nhất).");
                    continue;
                }

                // Every other group gets a deep copy of the type with a fresh id and a name that
                // includes its material. The elements are then moved onto the copy.
                var nd = (JsonObject)src.O.DeepClone();
                var ndId = TypeCore.NewUserId();
                nd["id"] = ndId;
                // An empty group material passes an empty name, and SplitName substitutes its
                // "unassigned" label.
                var matName = string.IsNullOrEmpty(gr.Mat) ? "" : newName.TryGetValue(gr.Mat, out var mn) ? mn : gr.Mat;
                nd["name"] = SplitName(ofTypes, matName, Taken(src.F));
                // The copy drops "src", so it is not tied to the source the original type came
                // from.
                nd.Remove("src");
                ((JsonObject)nd["values"]!)["layers"] = set2.ToJson();
                ((JsonArray)doc!["types"]!).Add(nd);
                typesChanged = true;
                foreach (var id in gr.Elements) { elemById[id]["type"] = ndId; landed.Add(id); }
                numSplit++;
                notes.Add($"Loại \"{ofTypes}\": {gr.Elements.Count} cấu kiện sang loại mới \"{S(nd["name"])}\" (vật liệu thân của mẫu có lớp là vật liệu lõi).");
            }
        }

        // Cấu kiện: đổi tên thành id; cấu kiện đã chuyển loại cũng được ghi.
        var landChanged = new List<(string, JsonObject)>();
        foreach (var (id, o, f) in elems)
        {
            var vals = (JsonObject)o["inst"]!;
            if (ToIds(f, new JsonVals(vals), isType: false, idOf: IdOf) || landed.Contains(id))
            { landChanged.Add((id, o)); numElem++; }
        }

        // Ghi store.json trước (có bản sao lưu), rồi cơ sở dữ liệu trong một transaction.
        string? backup = null;
        // store.json is written before the database because the rewritten types and elements point
        // at material ids that only exist in the new library document. If res.Doc is null, no
        // material was added and store.json is left untouched.
        if (res.Doc != null)
        {
            docs["beltarixMat@"] = res.Doc;

            if (file != null && !string.IsNullOrEmpty(backupDir))
            {
                Directory.CreateDirectory(backupDir);
                var key = Convert.ToHexString(System.Security.Cryptography.SHA256
                    .HashData(Encoding.UTF8.GetBytes(file)))[..12].ToLowerInvariant();
                var safe = string.Concat((projName ?? "duan")
                    .Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch));
                backup = Path.Combine(backupDir, $"{safe}_{key}.store.json");
                // The backup name carries the first 12 hex digits of the SHA-256 of the old
                // store.json text, so the same content always maps to the same file. An existing
                // backup is never overwritten, which keeps the earliest copy of that content when
                // the upgrade is run again.
                if (!File.Exists(backup)) File.WriteAllText(backup, file, new UTF8Encoding(false));
            }

            // Write to a ".tmp" file and then move it over store.json, so a failed write leaves
            // the previous store.json whole instead of half-written.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var ser = new Dictionary<string, object?> { ["v"] = filever, ["docs"] = docs };
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(ser), new UTF8Encoding(false));
            File.Move(tmp, path, overwrite: true);
        }
        // All type and element updates commit together or not at all. If the transaction fails,
        // store.json already holds the new materials, but the rows still carry their old names.
        using (var txn = conn.BeginTransaction())
        {
            if (doc != null && typesChanged)
                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = txn;
                    cmd.CommandText = "UPDATE b3d_Types SET Json = $j WHERE Id = $id";
                    cmd.Parameters.AddWithValue("$j", doc.ToJsonString());
                    cmd.Parameters.AddWithValue("$id", "main");
                    cmd.ExecuteNonQuery();
                }
            foreach (var (id, o) in landChanged)
                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = txn;
                    cmd.CommandText = "UPDATE b3d_Elements SET Json = $j WHERE Id = $id";
                    cmd.Parameters.AddWithValue("$j", o.ToJsonString());
                    cmd.Parameters.AddWithValue("$id", id);
                    cmd.ExecuteNonQuery();
                }
            txn.Commit();
        }
        foreach (var n in notes) System.Diagnostics.Debug.WriteLine($"Materials.Upgrade: {n}");
        return new UpgradeReport(numTypes, numElem, numSplit,
            res.Made.Select(m => m.Name).ToList(), backup, notes);
    }

    static bool IsProjectMat(string? s) => ProjectMats.Get(s) != null;

    // ===================== 6. IVals =====================

    public interface IVals
    {
        string? Str(string key);
        bool Has(string key);
        void Set(string key, string value);
        void Remove(string key);
    }

    public sealed class DictVals(IDictionary<string, object?> d) : IVals
    {
        public readonly IDictionary<string, object?> D = d;
        /// <summary>
        /// Non-string values read as null, the same as a missing key.
        /// </summary>
        public string? Str(string key) => D.TryGetValue(key, out var v) ? v as string : null;
        public bool Has(string key) => D.ContainsKey(key);
        public void Set(string key, string value) => D[key] = value;
        public void Remove(string key) => D.Remove(key);
    }

    public sealed class JsonVals(JsonObject o) : IVals
    {
        public readonly JsonObject O = o;
        public string? Str(string key) => S(O[key]);
        public bool Has(string key) => O.ContainsKey(key);
        public void Set(string key, string value) => O[key] = value;
        public void Remove(string key) => O.Remove(key);
    }

    /// <summary>
    /// Tên tách loại: giữ tên gõ, ghi của vật liệu trong ngoặc. Trùng với
    /// loại vốn có (có thể do từng tách một lần) thì đánh số, không
    /// bao giờ viết đè.
    /// </summary>
    public static string SplitName(string typeName, string matName, ISet<string> taken)
    {
        var baseName = $"{typeName} ({(matName.Length > 0 ? matName : "Chưa gán vật liệu")})";
        var nm = baseName; int k = 2;
        while (taken.Contains(TypeCore.NameKey(nm)) && k < 999) nm = $"{baseName} {k++}";
        // Record the chosen name so that the next split in the same family does not reuse it.
        taken.Add(TypeCore.NameKey(nm));
        return nm;
    }
}
