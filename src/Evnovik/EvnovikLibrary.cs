namespace GalvoFen.Evnovik;

using System.IO;
using System.Text.RegularExpressions;
using GalvoFen.Anim4D;
using GalvoFen.Services;
using GalvoFen.Types;

/// <summary>
/// Nơi nạp thư viện Evnovik vào dự án mở.
///
/// Thư viện đã nạp lưu trong DB của dự án (qua EvnovikStore). Loại sinh ra ghi qua
/// TypeService, mỗi loại nhớ tên loại gốc trong tệp (Src).
///
/// Nạp lại một thư viện đã có (cùng mã) thì giá trị loại phân làm hai: giá trị tệp
/// ghi đè, hoặc giá trị dự án giữ. Tham số đổi kiểu dữ liệu hoặc bị bỏ thì giá trị
/// ở loại và cấu kiện bỏ theo.
///
/// Nạp, nạp lại, gỡ và đổi tên đều ghi một bước hoàn tác.
/// </summary>
public sealed class EvnovikLibrary
{
    public static EvnovikLibrary Instance { get; } = new();

    /// <summary>
    /// Số loại tối đa nạp tự động. Tệp có nhiều loại hơn thì người dùng chọn loại cần nạp.
    /// </summary>
    public const int MaxAutoTypes = 24;

    public const string UndoTag = "evnovik";

    // ---------------------------------------------------------------- trạng thái

    private readonly object _gate = new();
    private List<EvnovikRow> _rows = new();     // dòng thư viện trong DB, theo tên
    private List<EvnovikFamily> _fams = new(); // đã dựng chương trình, đúng thứ tự _rows
    private object? _db;                     // DB đã đồng bộ
    private bool _synced;

    /// <summary>Danh sách thư viện đổi.</summary>
    public event Action? Changed;

    private EvnovikLibrary() { }

    private static bool _inited;

    /// <summary>Nối vào TypeService và TypeEditor một lần lúc khởi động.</summary>
    public static void Init()
    {
        if (_inited) return;
        _inited = true;
        TypeSources.AddProjectProvider(Provide);
        ElementView.Init();
        EvnovikLayerSet.MatName = ProjectMats.NameOf;
    }

    /// <summary>Nguồn loại của dự án: đồng bộ với DB rồi trả nguồn Evnovik nếu có thư viện.</summary>
    private static IEnumerable<TypeSource> Provide()
    {
        // Sync runs with raise false because this provider is called from inside TypeService, and
        // listeners reacting to Changed must not re-enter it there.
        Instance.Sync(Db(), raise: false);
        return Instance.Families.Count > 0 ? [EvnovikTypeSource.Instance] : []; }

    private static EstimateDbContext? Db()
    {
        try { return AnimSceneStore.TryGetDb(); } catch { return null; }
    }

    // ---------------------------------------------------------------- đồng bộ DB

    /// <summary>Đổi DB thì đọc lại danh sách thư viện.</summary>
    private void Sync(EstimateDbContext? db, bool raise = true)
    {
        var before = false;
        lock (_gate)
        {
            // Returns early only when already synced against the same context instance, so a
            // reopened project with a new context always reloads rows even if the file is the
            // same.
            if (_synced && ReferenceEquals(db, _db)) return;
            // A change is raised only if there was something before or after; an empty project
            // syncing to an empty project stays silent.
            before = _synced || _rows.Count > 0;
            _db = db;
            _synced = true;
            // KHÔNG chạm vào TypeService từ đây (Provide giữ lock của nó).
            SetRowsLocked(db == null ? [] : EvnovikStore.Load(db));
            before = before || _rows.Count > 0;
        }
        if (before && raise) RaiseChanged();
    }

    /// <summary>Khớp với DB đang mở.</summary>
    private void Ensure() => Sync(Db());

    /// <summary>Đặt lại danh sách dòng, chỉ dựng lại thư viện đã đổi. Giữ _gate.</summary>
    private void SetRowsLocked(List<EvnovikRow> rows)
    {
        // Built families are reused by row id when the row is unchanged, so an unchanged library
        // keeps its prepared state across syncs; a duplicate id in the old list would throw here.
        var keep = _fams.ToDictionary(f => f.Row.Id, StringComparer.Ordinal);
        _rows = rows;
        // Each new family gets a clone of its row, so later edits to the caller's list cannot
        // reach the family's row.
        _fams = rows.Select(r => keep.TryGetValue(r.Id, out var f) && f.Row.SameAs(r) ? f : new EvnovikFamily(r.Clone())).ToList();
    }

    private void RaiseChanged()
    {
        try { Changed?.Invoke(); } catch (Exception) { /* lỗi nghe không làm hỏng việc */ }
    }

    // ---------------------------------------------------------------- truy vấn

    /// <summary>Thư viện trong dự án, theo tên.</summary>
    public IReadOnlyList<EvnovikFamily> Families { get { lock (_gate) return [.. _fams]; } }

    /// <summary>Null nếu không phải thư viện Evnovik.</summary>
    public EvnovikFamily? Get(string familyId)
    {
        if (!EvnovikFamily.IsEvnovikFamily(familyId)) return null;
        lock (_gate) return _fams.FirstOrDefault(f => f.FamilyId == familyId);
    }

    /// <summary>Thư viện của một mẫu (mẫu tham chiếu).</summary>
    public IReadOnlyList<EvnovikFamily> OfTemplate(string templateId)
    {
        Ensure();
        lock (_gate) return _fams.Where(f => f.Row.Tpl == templateId).ToList();
    }

    /// <summary>Bao nhiêu cấu kiện dùng thư viện này.</summary>
    public int Uses(string familyId) => ElementService.Instance.Doc.All.Count(e => e.Fam == familyId);

    /// <summary>Hạng mục của thư viện, theo mẫu của nó.</summary>
    public string? CategoryKeyOf(string familyId) => Get(familyId)?.Template?.CategoryKey;

    // ---------------------------------------------------------------- phát loại

    /// <summary>Phát lại nguồn loại của thư viện rồi báo danh sách đổi.</summary>
    private void Publish()
    {
        // The source is registered only once; after that it is refreshed, and with no libraries it
        // is not registered at all.
        if (TypeSources.IsRegistered(UndoTag)) TypeSources.Refresh(UndoTag);
        else if (Families.Count > 0) TypeSources.Register(EvnovikTypeSource.Instance, TypeSourceScope.Project);
        // Listeners are told after the type source is refreshed, so they read the new family list.
        RaiseChanged();
    }

    // ================================================================ thao tác

    private static EvnovikLoadResult Fail(EvnovikLoadResult r, string msg) { r.Errors.Add(msg); return r; }

    /// <summary>Ghi undo; bỏ qua khi đang undo/redo.</summary>
    private static void Push(EvnovikUndoCmd c)
    {
        try
        {
            var undos = Bim3dUndoService.Instance;
            // While undo or redo is applying, the command being replayed must not push a new
            // entry, or the redo stack would be cut.
            if (!undos.IsApplying) undos.Push(c);
        }
        catch (Exception) { /* không chặn thao tác chính */ }
    }

    private static string Key(string name) => TypeCore.NameKey(name ?? "");

    // ---------------------------------------------------------------- nạp mới

    public EvnovikLoadResult Load(string path, EvnovikLoadOptions? opt = null)
    {
        EvnovikPackage pkg;
        try { pkg = EvnovikFile.Read(path); }
        catch (EvnovikException e) { return Fail(new EvnovikLoadResult(), e.Message); }
        return Load(pkg, opt);
    }

    /// <summary>Nạp (hoặc nạp lại nếu mã đã có) thư viện.</summary>
    public EvnovikLoadResult Load(EvnovikPackage pkg, EvnovikLoadOptions? opt = null)
    {
        opt ??= new EvnovikLoadOptions();
        var res = new EvnovikLoadResult { Name = pkg.Name };
        Ensure();
        var db = _db as EstimateDbContext;
        if (db is null || !TypeService.Instance.HasProject)
            return Fail(res, "Chưa mở dự án.");
        // A broken script engine fails the load up front rather than letting type checks pass
        // without author rules.
        var jsErr = EvnovikJs.LoadError;                    // cơ chế tác giả cần Jint, hỏng là hiện rõ, không nạp câm
        if (jsErr != null) return Fail(res, jsErr);
        if (!HexId.IsMatch(pkg.Id ?? "")) return Fail(res, "Mã định danh thư viện phải là 32 ký tự hex.");
        var tpl = EvnovikTemplates.Get(pkg.TemplateId);
        if (tpl is null) return Fail(res, $"Thư viện dùng mẫu \"{pkg.TemplateId}\" chưa có trong bản GalvoFen này.");
        // A package built on a newer template version than the installed one is refused; an equal
        // or older version loads.
        if (pkg.TemplateVersion > tpl.Version) return Fail(res, "Thư viện soạn bằng mẫu mới hơn bản mẫu đang có, cần cập nhật GalvoFen.");

        var row = new EvnovikRow
        {
            Id = pkg.Id,
            Name = (pkg.Name ?? "").Trim(),
            Tpl = pkg.TemplateId,
            Rev = pkg.Rev,
            Json = pkg.Json,
            Preview = pkg.Preview,
            SrcPath = pkg.Path,
            LoadedAt = EvnovikDb.Now(),
        };
        if (row.Name.Length == 0) return Fail(res, "Thư viện chưa có tên.");
        var fam = new EvnovikFamily(row);
        if (fam.ReadError != null) return Fail(res, fam.ReadError);
        var prep = fam.Prepare();
        if (!prep.Ok) return Fail(res, prep.Error?.Message ?? "Không đọc được thư viện.");
        foreach (var w in prep.Warns) res.Warnings.Add(w.Message);

        // Tham số Shared: đối chiếu với danh mục tham số dùng chung của máy.
        var sm = EvnovikShared.Match(pkg.Json, row.Name);
        // Shared-parameter conflicts stop the load before anything is written, so the project
        // never holds a library whose shared names disagree with the machine catalogue.
        if (sm.Errors.Count > 0) { res.Errors.AddRange(sm.Errors); return res; }
        res.Warnings.AddRange(sm.Notes);

        EvnovikRow? existing;
        lock (_gate) existing = _rows.FirstOrDefault(r => r.Id == row.Id);

        if (existing != null)
        {
            // A null KeepValues means the caller has not chosen between keeping project values and
            // taking the file's, so the result asks for that choice and nothing is written.
            if (opt.KeepValues == null) { res.NeedsReloadChoice = true; res.FamilyId = EvnovikFamily.FamilyIdOf(row.Id); return res; }
            return Reload(existing, row, opt, sm, res);
        }

        // ---- Nạp mới
        var name = !string.IsNullOrWhiteSpace(opt.NewName) ? opt.NewName.Trim() : row.Name;
        var taken = false;
        lock (_gate) taken = _rows.Any(r => Key(r.Name) == Key(name));
        if (taken)
        {
            // Without a chosen new name the clash is reported as a flag for the caller to prompt;
            // with a chosen name that also clashes it is an error.
            if (string.IsNullOrWhiteSpace(opt.NewName)) { res.NameTaken = true; return res; }
            return Fail(res, $"Đã có thư viện tên \"{name}\" trong dự án. Chọn tên khác.");
        }
        // The family is rebuilt after a rename so its family id and type names are derived from
        // the final row name.
        if (name != row.Name)
        {
            row.Name = name;
            fam = new EvnovikFamily(row);
            fam.Prepare();
        }
        res.Name = row.Name;

        List<EvnovikFileType> fileTypes;
        // An explicit type list wins; otherwise up to 24 types load at once, and a file with 25 or
        // more returns the name list for the user to pick from.
        if (opt.Types != null) fileTypes = fam.FileTypes.Where(t => opt.Types.Contains(t.Name)).ToList();
        else if (fam.FileTypes.Count <= MaxAutoTypes) fileTypes = fam.FileTypes.ToList();
        else { res.TypeChoice = fam.FileTypes.Select(t => t.Name).ToList(); return res; }
        if (fileTypes.Count == 0) return Fail(res, "Chọn ít nhất 1 loại để nạp.");

        foreach (var t in fileTypes)
        {
            // Every chosen type is checked before any write, so one bad type blocks the whole
            // load.
            var why = CheckType(fam, fam.FileTypeValues(t));
            if (why != null) res.Errors.Add($"Loại \"{t.Name}\": {why}");
        }
        if (res.Errors.Count > 0) return res;

        // Snapshots and row copies are taken before writing, because the undo command needs both
        // the before and after states.
        var typesBefore = TypeService.Instance.SnapshotNow();
        List<EvnovikRow> rowsBefore;
        lock (_gate) rowsBefore = _rows.Select(r => r.Clone()).ToList();
        var rowsAfter = rowsBefore.Select(r => r.Clone()).Append(row.Clone()).ToList();
        var types = fileTypes.Select(t => NewType(fam, t)).ToList();

        // Vật liệu của tệp chưa có trong dự án thì thêm vào.
        var made = MatRefs.Localize(fam, types.Select(t => (IDictionary<string, object?>)t.Values).ToList(), Array.Empty<IDictionary<string, object?>>(), out var matNote);
        if (matNote != null) res.Warnings.Add(matNote);

        var werr = Write(db, rowsBefore, rowsAfter, [fam.FamilyId], types, null, null);
        if (werr != null) return Fail(res, werr);

        // The catalogue is updated only after the project write succeeded; a failure here only
        // warns, since the library is already in.
        if (sm.ToAdd.Count > 0 && !EvnovikShared.AddToCompany(sm.ToAdd))
            res.Warnings.Add("Chưa ghi được tham số Shared mới vào danh mục của máy.");

        var typesAfter = TypeService.Instance.SnapshotNow();
        Push(new EvnovikUndoCmd($"Nạp thư viện \"{row.Name}\"", rowsBefore, rowsAfter, typesBefore, typesAfter, null, null));

        res.Done = true;
        res.FamilyId = fam.FamilyId;
        res.TypesAdded = types.Count;
        res.Report.Add($"Đã nạp \"{row.Name}\": {types.Count} loại" + (fileTypes.Count < fam.FileTypes.Count ? $" (trên {fam.FileTypes.Count} loại của tệp)" : "") + ".");
        if (made.Count > 0) res.Report.Add(MadeText(made));
        return res;
    }

    /// <summary>
    /// Xem trước một tệp trước khi nạp: lỗi, cảnh báo, tham số Shared, thư viện cùng mã
    /// đã có, va chạm tên và các loại mới. Việc nạp vẫn quyết ở <see cref="Load"/>.
    /// </summary>
    public EvnovikInspect Inspect(EvnovikPackage pkg)
    {
        var res = new EvnovikInspect { Package = pkg };
        Ensure();
        if (_db is not EstimateDbContext || !TypeService.Instance.HasProject)
        {
            res.Errors.Add("Chưa mở dự án.");
            return res;
        }
        var jsErr = EvnovikJs.LoadError;
        if (jsErr != null) { res.Errors.Add(jsErr); return res; }
        if (!HexId.IsMatch(pkg.Id ?? "")) { res.Errors.Add("Mã định danh thư viện phải là 32 ký tự hex."); return res; }
        var tpl = EvnovikTemplates.Get(pkg.TemplateId);
        if (tpl is null) { res.Errors.Add($"Thư viện dùng mẫu \"{pkg.TemplateId}\" chưa có trong bản GalvoFen này."); return res; }
        if (pkg.TemplateVersion > tpl.Version) { res.Errors.Add("Thư viện soạn bằng mẫu mới hơn bản mẫu đang có, cần cập nhật GalvoFen."); return res; }

        var row = new EvnovikRow { Id = pkg.Id, Name = (pkg.Name ?? "").Trim(), Tpl = pkg.TemplateId, Rev = pkg.Rev, Json = pkg.Json, Preview = pkg.Preview, SrcPath = pkg.Path ?? "" };
        if (row.Name.Length == 0) { res.Errors.Add("Thư viện chưa có tên."); return res; }
        var fam = new EvnovikFamily(row);
        if (fam.ReadError != null) { res.Errors.Add(fam.ReadError); return res; }
        var prep = fam.Prepare();
        if (!prep.Ok) { res.Errors.Add(prep.Error?.Message ?? "Không đọc được thư viện."); return res; }
        res.Family = fam;
        foreach (var w in prep.Warns) res.Warnings.Add(w.Message);
        // Unlike Load, shared-parameter errors are collected but do not stop the preview, so the
        // user sees all findings at once.
        var sm = EvnovikShared.Match(pkg.Json, row.Name);
        res.Errors.AddRange(sm.Errors);
        res.Warnings.AddRange(sm.Notes);
        res.Shared.AddRange(fam.Params.Where(p => p.Kind == "shared").Select(p => p.Name));

        // Trùng mã: thư viện này đã có, người gọi giữ loại hay lấy từ tệp.
        // Trùng TÊN mà mã khác: nạp mới thì bắt đặt tên khác.
        lock (_gate)
        {
            var ex = _rows.FirstOrDefault(x => x.Id == row.Id);
            res.Existing = ex == null ? null : _fams.FirstOrDefault(x => x.Row.Id == ex.Id);
            // A name clash counts only when the id is new; a matching id is a reload, which keeps
            // the project's name.
            res.NameTaken = ex == null && _rows.Any(x => Key(x.Name) == Key(row.Name));
        }
        // Types already in the project are matched by their source name in the file, not by
        // display name, so renamed project types still count as present.
        var have = res.Existing == null ? new HashSet<string>(StringComparer.Ordinal)
            : TypeService.Instance.Of(res.Existing.FamilyId).Where(t => t.Src != null).Select(t => t.Src!).ToHashSet(StringComparer.Ordinal);
        res.NewTypes.AddRange(fam.FileTypes.Select(t => t.Name).Where(n => !have.Contains(n)));
        return res;
    }

    /// <summary>Tên chưa trùng với thư viện nào: tên gốc, hoặc thêm hậu tố " (2)", " (3)"...</summary>
    public string UniqueName(string name)
    {
        // Taken reads _rows without its own lock and is only called inside the lock below.
        bool Taken(string n) => _rows.Any(x => Key(x.Name) == Key(n));
        name = (name ?? "").Trim(); lock (_gate)
        {
            if (!Taken(name)) return name;
            // Tries suffixes 2 to 999; if all are taken the trimmed name comes back unchanged,
            // still clashing.
            for (var k = 2; k < 1000; k++) { var n = $"{name} ({k})"; if (!Taken(n)) return n; }
        }
        return name;
    }

    /// <summary>Kiểm theo định nghĩa tham số rồi mới đến kiểm theo tác giả.</summary>
    private static string? CheckType(EvnovikFamily fam, IReadOnlyDictionary<string, object?> values) => fam.Def.Evaluate(values).FirstError ?? fam.CheckType(fam.Def.Canon(values));

    private static TypeDef NewType(EvnovikFamily fam, EvnovikFileType t)
    {
        var td = new TypeDef
        {
            Id = fam.TypeIdOf(t.Name) ?? TypeCore.NewUserId(),
            Family = fam.FamilyId,
            Name = t.Name,
            Values = fam.Def.Canon(fam.FileTypeValues(t)),
            Src = t.Name,
        };
        // Mark and description only count when they are non-blank strings, and are stored trimmed.
        if (t.Values.TryGetValue("typeMark", out var mk) && mk is string mks && mks.Trim().Length > 0) td.TypeMark = mks.Trim();
        if (t.Values.TryGetValue("desc", out var d) && d is string ds && ds.Trim().Length > 0) td.Note = ds.Trim();
        return td;
    }

    /// <summary>
    /// Ghi và phát loại. Evnovik chỉ ghi DB qua <see cref="EvnovikStore"/> và <see cref="TypeService"/>.
    /// </summary>
    private string? Write(EstimateDbContext db, List<EvnovikRow> rowsBefore, List<EvnovikRow> rowsAfter,
        IReadOnlyCollection<string> families, IEnumerable<TypeDef> types, ElementDoc? elemsBefore, ElementDoc? elemsAfter)
    {
        // ---- ghi DB: thư viện rồi loại.
        try
        {
            EvnovikStore.Save(db, rowsBefore, rowsAfter);
            // Runtime rows are replaced only after the save succeeded, keeping runtime and DB in
            // step.
            lock (_gate) SetRowsLocked(rowsAfter.Select(r => r.Clone()).ToList());
        }
        catch (Exception e) { return "Không ghi được thư viện vào dự án: " + e.Message; }
        // Types are published before ReplaceFamilyTypes so the family exists as a type source when
        // its types are written.
        Publish();
        var terr = TypeService.Instance.ReplaceFamilyTypes(families, types);
        if (terr != null)
        {
            // Hoàn về tình trạng cũ để tránh lệch DB/runtime.
            try { EvnovikStore.Save(db, rowsAfter, rowsBefore); } catch (Exception) { }
            lock (_gate) SetRowsLocked(rowsBefore.Select(r => r.Clone()).ToList());
            Publish();
            return terr;
        }
        // ---- ghi DB: cấu kiện (nếu đổi).
        if (elemsAfter != null) ElementService.Instance.Restore(elemsAfter.Clone());
        return null;
    }

    // ----------------------------------------------------------------- nạp lại

    /// <summary>
    /// Giá trị của loại cũ chép sang loại mới: tham số còn và kiểu dữ liệu không đổi thì giữ.
    /// </summary>
    private static Dictionary<string, object?> Carry(EvnovikFamily oldF, EvnovikFamily newF, IReadOnlyDictionary<string, object?>? v)
    {
        var d = new Dictionary<string, object?>(StringComparer.Ordinal);
        if (v == null) return d;
        foreach (var kv in v)
        {
            // The structural material is carried even if the new file has no such parameter; the
            // material-mode handling in Reload decides its fate.
            if (kv.Key == "structMaterial") { d[kv.Key] = kv.Value; continue; }
            var np = newF.Param(kv.Key);
            if (np == null) continue;
            var op = oldF?.Param(kv.Key);
            // A parameter whose data kind changed is dropped so it falls back to the new default;
            // a parameter new to the old family is kept as is.
            if (op != null && op.Data != np.Data) continue;
            d[kv.Key] = kv.Value;
        }
        return d;
    }

    /// <summary>Đã có thư viện mã này: giữ giá trị loại của dự án hoặc ghi đè theo tệp.</summary>
    private EvnovikLoadResult Reload(EvnovikRow existing, EvnovikRow row, EvnovikLoadOptions opt, SharedMatch sm, EvnovikLoadResult res)
    {
        // Load has already checked that the DB is open before calling here.
        var db = (EstimateDbContext)_db!;
        var keep = opt.KeepValues == true;
        // The project's name always wins over the file's name on reload.
        row.Name = existing.Name;
        if (string.IsNullOrEmpty(row.SrcPath)) row.SrcPath = existing.SrcPath;     // tệp gửi qua mất đường dẫn, giữ nguồn đã biết
        var fam = new EvnovikFamily(row);
        var prep = fam.Prepare();
        if (!prep.Ok) return Fail(res, prep.Error?.Message ?? "Không đọc được thư viện.");
        // Falls back to a family built from the stored row when no built family is found.
        var oldF = Get(EvnovikFamily.FamilyIdOf(existing.Id)) ?? new EvnovikFamily(existing.Clone());

        res.Reloaded = true;
        res.FamilyId = fam.FamilyId;
        res.Name = row.Name;
        foreach (var p in oldF.Params)
        {
            var np = fam.Param(p.Key);
            if (np == null) res.Report.Add($"Bỏ tham số \"{p.Name}\": giá trị ở loại và cấu kiện bỏ theo.");
            else if (np.Data != p.Data) res.Report.Add($"Tham số \"{np.Name}\" đổi kiểu dữ liệu: về mặc định.");
        }
        foreach (var p in fam.Params.Where(p => oldF.Param(p.Key) == null)) res.Report.Add($"Tham số mới \"{p.Name}\": lấy mặc định.");

        var existingTypes = TypeService.Instance.Of(fam.FamilyId).Select(t => t.Clone()).ToList();
        // When several project types share one source name, only the first is updated from the
        // file; the rest count as project-only types below.
        var byFile = existingTypes.Where(t => t.Src != null).GroupBy(t => t.Src!, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        var newTypes = new List<TypeDef>();
        var used = new HashSet<string>(StringComparer.Ordinal);
        var freshMats = new List<string>();          // tệp gửi vật liệu khác, giữ vật liệu dự án
        var refLayer = new List<string>();           // cấu tạo lớp theo tệp, vật liệu lõi giữ lại
        foreach (var t in fam.FileTypes)
        {
            if (byFile.TryGetValue(t.Name, out var keepTd))
            {
                var nt = keepTd.Clone();
                if (keep) nt.Values = fam.Def.Canon(Carry(oldF, fam, keepTd.Values));
                else
                {
                    var fresh = NewType(fam, t);
                    // In overwrite mode the file's values replace the project's, except that
                    // project materials are kept where the file names different ones.
                    MatRefs.KeepProjectMats(fam, fresh.Values, keepTd.Values, out var swapped, out var keptLayer);
                    if (swapped) freshMats.Add(keepTd.Name);
                    if (keptLayer) refLayer.Add(keepTd.Name);
                    nt.Values = fresh.Values;
                    if (fresh.TypeMark != null) nt.TypeMark = fresh.TypeMark;
                    if (fresh.Note != null) nt.Note = fresh.Note;
                }
                newTypes.Add(nt);
                used.Add(keepTd.Id);
                res.TypesUpdated++;
            }
            else
            {
                // Above the auto limit, file types not already present are added only if the user
                // picked them.
                if (fam.FileTypes.Count > MaxAutoTypes && opt.Types?.Contains(t.Name) != true) continue;
                var nt = NewType(fam, t);
                // A derived id that collides with an existing project type gets a fresh id, so no
                // two types share one.
                if (existingTypes.Any(x => x.Id == nt.Id)) nt.Id = TypeCore.NewUserId();
                newTypes.Add(nt);
                res.TypesAdded++;
            }
        }

        // Loại riêng của dự án: giữ, bỏ liên kết tệp nếu tệp không còn loại đó, chép giá trị còn dùng được.
        foreach (var kept in existingTypes.Where(t => !used.Contains(t.Id)))
        {
            var nt = kept.Clone();
            // The file link is cleared when the file no longer has that type, so a later reload
            // does not match it by name.
            if (nt.Src != null && fam.FileTypes.All(f => f.Name != nt.Src)) nt.Src = null;
            nt.Values = fam.Def.Canon(Carry(oldF, fam, kept.Values));
            newTypes.Add(nt);
            res.TypesKept++;
        }

        // Vật liệu kết cấu đổi cách gán: dự án đang theo cấu kiện mà tệp theo loại thì tách
        // loại theo vật liệu của cấu kiện (cấu kiện chuyển sang loại mới); dự án đang theo
        // loại mà tệp theo cấu kiện thì mỗi cấu kiện lấy vật liệu của loại.
        var toType = fam.HasMaterialParam && fam.MaterialByType && oldF.HasMaterialParam && !oldF.MaterialByType;
        var toInst = fam.HasMaterialParam && !fam.MaterialByType && oldF.HasMaterialParam && oldF.MaterialByType;
        var doc = ElementService.Instance.Doc;
        var insts = doc.All.Where(e => e.Fam == fam.FamilyId).ToList();
        // Element values are carried per element before the material-mode change, because the
        // split below reads the old material from them.
        var movedInst = insts.ToDictionary(e => e.Id, e => Carry(oldF, fam, e.Inst), StringComparer.Ordinal);
        var assigns = insts.ToDictionary(e => e.Id, e => e.Type, StringComparer.Ordinal);
        var splitNo = 0;
        if (toType)
        {
            // Nhóm theo loại CŨ trước khi ghi đè, vì tên vật liệu còn ở tham số cấu kiện.
            var reserved = new HashSet<string>(newTypes.Select(t => TypeCore.NameKey(t.Name)), StringComparer.OrdinalIgnoreCase);
            foreach (var t in newTypes.ToList())
            {
                var groups = MatRefs.Groups(insts.Where(e => e.Type == t.Id).Select(e => (e.Id, StructMatOf(movedInst[e.Id]))));
                if (groups.Count == 0) continue;
                // The first material group stays on the original type; each further group becomes
                // a new type, so no element changes its material. For example, 5 elements with two
                // materials give one kept type and one new type.
                if (groups[0].Mat.Length > 0) t.Values["structMaterial"] = groups[0].Mat;
                else t.Values.Remove("structMaterial");
                foreach (var g in groups.Skip(1))
                {
                    var part = t.Clone();
                    part.Id = TypeCore.NewUserId();
                    part.Name = MatRefs.SplitName(t.Name, g.Mat.Length > 0 ? ProjectMats.NameOf(g.Mat) : "", reserved);
                    // A split type has no source in the file, so a later reload keeps it as a
                    // project type.
                    part.Src = null;
                    if (g.Mat.Length > 0) part.Values["structMaterial"] = g.Mat;
                    else part.Values.Remove("structMaterial");
                    newTypes.Add(part);
                    foreach (var id in g.Elements) assigns[id] = part.Id;
                    splitNo++;
                    res.Report.Add($"Loại \"{t.Name}\": {g.Elements.Count} {fam.Template?.Word ?? "cấu kiện"} có vật liệu khác sang loại mới \"{part.Name}\".");
                }
            }
            res.Report.Add("Vật liệu kết cấu chuyển sang theo loại" + (splitNo > 0 ? $": tách {splitNo} loại mới theo vật liệu, không cấu kiện nào đổi vật liệu" : "") + ".");
        }
        else if (toInst)
        {
            foreach (var e in insts)
            {
                // Each element takes the material of its old type, read from the pre-reload
                // values, before the type loses that parameter.
                var m = StructMatOf(existingTypes.FirstOrDefault(t => t.Id == e.Type)?.Values);
                if (m.Length > 0) movedInst[e.Id]["structMaterial"] = m;
                else movedInst[e.Id].Remove("structMaterial");
            }
            res.Report.Add("Vật liệu kết cấu chuyển sang theo đối tượng: mọi cấu kiện lấy vật liệu của loại.");
        }
        foreach (var d in movedInst.Values)
            foreach (var k in d.Keys.ToList())
            {
                var p2 = fam.Param(k);
                // Instance values are kept only for parameters that are still instance parameters
                // in the new file.
                if (k != "structMaterial" && (p2 == null || p2.IsType)) d.Remove(k);   // tham số cấu kiện cũ đổi thành kiểu: bỏ khỏi cấu kiện
            }

        foreach (var t in newTypes)
        {
            var why = CheckType(fam, t.Values);
            if (why != null) res.Errors.Add($"Loại \"{t.Name}\": {why}");
        }
        // Any type that fails its checks stops the whole reload before a write, leaving the old
        // library in place.
        if (res.Errors.Count > 0) { res.Errors.Insert(0, "Không nạp lại: sau khi nạp có loại không dựng được, giữ bản cũ."); return res; }

        var made = MatRefs.Localize(fam, newTypes.Select(t => (IDictionary<string, object?>)t.Values).ToList(), movedInst.Values.Select(d => (IDictionary<string, object?>)d).ToList(), out var note);
        if (note != null) res.Warnings.Add(note);
        if (freshMats.Count > 0) res.Report.Add($"Giữ vật liệu của dự án ở {freshMats.Count} loại (tệp ghi vật liệu khác): {string.Join(", ", freshMats)}.");
        if (refLayer.Count > 0) res.Report.Add($"Cấu tạo lớp theo tệp (khác số lớp hoặc chức năng lớp), giữ vật liệu lõi của dự án: {string.Join(", ", refLayer)}.");
        if (made.Count > 0) res.Report.Add(MadeText(made));

        // Cấu kiện: chỉ ghi cái nào đổi.
        ElementDoc? elemsAfter = null;
        var changedN = 0;
        foreach (var e in insts)
        {
            var inst = movedInst[e.Id];
            var type = assigns[e.Id];
            // An element counts as unchanged only when its type and every instance value match;
            // unchanged elements keep the document from being cloned.
            if (type == e.Type && inst.Count == e.Inst.Count && inst.All(kv => e.Inst.TryGetValue(kv.Key, out var o) && Equals(o, kv.Value))) continue;
            // The document is cloned once, on the first changed element.
            elemsAfter ??= doc.Clone();
            elemsAfter.Set(e with { Inst = inst, Type = type });
            changedN++;
        }
        if (changedN > 0) res.Report.Add($"Đã cập nhật giá trị ở {changedN} {fam.Template?.Word ?? "cấu kiện"}.");

        // ---- ghi DB: thư viện rồi loại.
        var typesBefore = TypeService.Instance.SnapshotNow();
        List<EvnovikRow> rowsBefore;
        lock (_gate) rowsBefore = _rows.Select(r => r.Clone()).ToList();
        var rowsAfter = rowsBefore.Select(r => r.Id == row.Id ? row.Clone() : r.Clone()).ToList();
        // The old document is passed as the before state only when elements changed, so undo does
        // not restore elements needlessly.
        var werr = Write(db, rowsBefore, rowsAfter, [fam.FamilyId], newTypes, elemsAfter == null ? null : doc, elemsAfter);
        if (werr != null) return Fail(res, werr);

        if (sm.ToAdd.Count > 0 && !EvnovikShared.AddToCompany(sm.ToAdd))
            res.Warnings.Add("Chưa ghi được tham số Shared mới vào danh mục của máy.");
        var typesAfter = TypeService.Instance.SnapshotNow();
        Push(new EvnovikUndoCmd($"Nạp lại thư viện \"{row.Name}\"", rowsBefore, rowsAfter, typesBefore, typesAfter, elemsAfter == null ? null : doc, elemsAfter));
        res.Done = true;
        res.Report.Insert(0, $"Đã nạp lại \"{row.Name}\" ({(keep ? "giữ giá trị loại của dự án" : "ghi đè giá trị loại theo tệp")}): {res.TypesUpdated} loại cập nhật, {res.TypesAdded} loại thêm, {res.TypesKept} loại riêng của dự án giữ nguyên.");
        return res;
    }

    private static string MadeText(IReadOnlyList<string> made) =>
        $"Thêm {made.Count} vật liệu vào dự án (Material Browser): {string.Join(", ", made.Take(12))}{(made.Count > 12 ? "..." : "")}.";

    /// <summary>Nạp lại từ tệp vẫn ở chỗ cũ.</summary>
    public EvnovikLoadResult Reload(string familyId, bool keepValues)
    {
        var f = Get(familyId);
        if (f is null) return Fail(new EvnovikLoadResult(), "Không có thư viện này trong dự án.");
        if (string.IsNullOrEmpty(f.Row.SrcPath) || !File.Exists(f.Row.SrcPath))
            return Fail(new EvnovikLoadResult { FamilyId = familyId, Name = f.Row.Name }, $"Không còn tệp \"{f.Row.SrcPath}\". Chọn tệp thư viện để nạp lại.");
        var res = Load(f.Row.SrcPath, new EvnovikLoadOptions { KeepValues = keepValues });
        // A file whose id differs from the stored library's id loads as a new library instead of a
        // reload.
        if (res.Done && !res.Reloaded) res.Warnings.Add("Tệp ở đường dẫn cũ là thư viện khác: đã nạp thành thư viện mới.");
        return res;
    }

    // ----------------------------------------------------------------- gỡ, đổi tên

    /// <summary>Gỡ thư viện khỏi dự án (chặn khi cấu kiện còn dùng).</summary>
    public EvnovikLoadResult Unload(string familyId)
    {
        var res = new EvnovikLoadResult { FamilyId = familyId };
        Ensure();
        var db = _db as EstimateDbContext;
        if (db is null || !TypeService.Instance.HasProject) return Fail(res, "Chưa mở dự án.");
        var f = Get(familyId);
        if (f is null) return Fail(res, "Không có thư viện này trong dự án.");
        res.Name = f.Row.Name;
        var uses = Uses(familyId);
        // Unloading is refused while any element uses the library, because its types are removed
        // with it.
        if (uses > 0) return Fail(res, $"Thư viện \"{f.Row.Name}\" đang dùng cho {uses} {f.Template?.Word ?? "cấu kiện"}. Xoá hoặc đổi các đối tượng đó sang thư viện khác trước khi gỡ.");

        var typesBefore = TypeService.Instance.SnapshotNow();
        List<EvnovikRow> rowsBefore, rowsAfter;
        lock (_gate) rowsBefore = _rows.Select(r => r.Clone()).ToList();
        rowsAfter = rowsBefore.Where(r => r.Id != f.Row.Id).Select(r => r.Clone()).ToList();
        // Bỏ dòng thư viện và mọi loại của nó.
        var werr = Write(db, rowsBefore, rowsAfter, [familyId], Array.Empty<TypeDef>(), null, null);
        if (werr != null) return Fail(res, werr);

        var typesAfter = TypeService.Instance.SnapshotNow();
        Push(new EvnovikUndoCmd($"Gỡ thư viện \"{f.Row.Name}\"", rowsBefore, rowsAfter, typesBefore, typesAfter, null, null));
        res.Done = true;
        res.Report.Add($"Đã gỡ \"{f.Row.Name}\" khỏi dự án.");
        return res;
    }

    /// <summary>Đổi tên thư viện.</summary>
    public EvnovikLoadResult Rename(string familyId, string name)
    {
        var res = new EvnovikLoadResult { FamilyId = familyId };
        Ensure();
        var db = _db as EstimateDbContext;
        if (db is null || !TypeService.Instance.HasProject) return Fail(res, "Chưa mở dự án.");
        var f = Get(familyId);
        if (f is null) return Fail(res, "Không có thư viện này trong dự án.");
        name = (name ?? "").Trim();
        if (name.Length == 0) return Fail(res, "Nhập tên thư viện.");
        // An unchanged name is treated as done, with no write and no undo step.
        if (name == f.Row.Name) { res.Done = true; return res; }
        // The library's own row is excluded, so a change only in letter case or spacing is
        // allowed.
        bool taken; lock (_gate) taken = _rows.Any(r => r.Id != f.Row.Id && Key(r.Name) == Key(name));
        if (taken) return Fail(res, $"Đã có thư viện tên \"{name}\" trong dự án. Chọn tên khác.");

        List<EvnovikRow> rowsBefore, rowsAfter;
        lock (_gate) rowsBefore = _rows.Select(r => r.Clone()).ToList();
        rowsAfter = rowsBefore.Select(r => { var c = r.Clone(); if (c.Id == f.Row.Id) c.Name = name; return c; }).ToList();
        try
        {
            EvnovikStore.Save(db, rowsBefore, rowsAfter);
            lock (_gate) SetRowsLocked(rowsAfter.Select(r => r.Clone()).ToList());
        }
        catch (Exception e) { return Fail(res, "Không ghi được thư viện vào dự án: " + e.Message); }
        Publish();
        // Types and elements do not change on rename, so the undo step holds only rows.
        Push(new EvnovikUndoCmd($"Đổi tên thư viện \"{f.Row.Name}\" thành \"{name}\"", rowsBefore, rowsAfter, null, null, null, null));
        res.Done = true;
        res.Name = name;
        return res;
    }

    /// <summary>Đặt dự án về một trạng thái thư viện, loại và cấu kiện đã lưu (hoàn tác/làm lại).</summary>
    internal void ApplyState(List<EvnovikRow> rows, string? types, ElementDoc? elems)
    {
        Ensure();
        var db = _db as EstimateDbContext ?? throw new InvalidOperationException("Chưa mở dự án.");
        List<EvnovikRow> cur;
        lock (_gate) cur = _rows.Select(r => r.Clone()).ToList();
        // The saved state is written over the current rows; a failed save throws to the undo
        // service instead of being swallowed.
        EvnovikStore.Save(db, cur, rows);
        lock (_gate) SetRowsLocked(rows.Select(r => r.Clone()).ToList());
        Publish();
        // Elements are restored before the types snapshot is applied.
        if (elems != null) ElementService.Instance.Restore(elems.Clone());
        if (types != null) TypeService.Instance.ApplySnapshot(types, Array.Empty<HostTypeState>());
    }

    /// <summary>
    /// Ids must be exactly 32 lowercase hex characters; uppercase is refused.
    /// </summary>
    private static readonly Regex HexId = new("^[0-9a-f]{32}$", RegexOptions.Compiled);

    /// <summary>Mã vật liệu kết cấu trong bộ giá trị (đã cắt khoảng trắng), rỗng nếu không có.</summary>
    internal static string StructMatOf(IReadOnlyDictionary<string, object?>? v)
    {
        // A value that is present but not a string counts as no material.
        if (v != null && v.TryGetValue("structMaterial", out var o) && o is string s) return s.Trim();
        return "";
    }
}
