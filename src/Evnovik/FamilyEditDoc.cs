using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using SkiaSharp;

namespace GalvoFen.Evnovik;

/// <summary>
/// Bản sửa một thư viện Family trong lúc đang mở: khung gỗ tham số (cấu tạo lớp)
/// hoặc khối dựng (đúng một khối chính + khối mở lỗ), với bước làm lại, hoàn tác
/// và một hàm ghi tệp duy nhất. Giao diện lo phần vẽ, còn hình khối hiện/lưu được
/// lấy từ <see cref="Family"/> nên Cửa sổ nghiên cứu xem bản đang sửa thế nào thì
/// bảng thuộc tính và tệp cũng ra thế ấy. Không dùng, không giữ gì được ghi vào dự án.
/// </summary>
public sealed partial class FamilyEditDoc
{
    /// <summary>Số bước hoàn tác giữ được. Quá thì bỏ cái cũ nhất.</summary>
    public const int MaxUndo = 200;

    private readonly List<string> _undo = new();
    private readonly List<string> _redo = new();
    private JsonObject _root;
    private string _savedJson;
    private bool _isNew;
    private EvnovikFamily _fam;
    // Bản thư viện đầu tiên, không hoàn tác được, để biết cái gì đổi mà tách ra
    // sửa gia đình với sửa kiểu thư viện. Null khi tệp không đọc rõ.
    private string _famJson;
    private string _prepErr;

    public string FilePath { get; private set; }
    public byte[] Preview { get; private set; }

    /// <summary>Id gốc của thư viện nếu bản sửa này mở từ kho; null nếu mở tệp bên ngoài.</summary>
    public string FromFamily { get; private set; }

    /// <summary>
    /// Compares the serialized text. Undoing back to the saved state makes it clean again, but a
    /// reordered key counts as a change.
    /// </summary>
    public bool Dirty => Json != _savedJson;

    public event Action Changed;

    public const double PreviewL = 3.0;
    private int _batch;                      // >0: đang gộp nhiều thay đổi thành một bước
    private string _tplPlanesFor;
    private List<FamilyEditPlane> _tplPlanes = new();
    private const string SketchMsg = "Khối có biên dạng phác: hình vẽ khi đặt vào dự án, không sửa đỉnh ở đây.";

    private FamilyEditDoc(string json, byte[] preview, string path, string fromFamily)
    {
        // Strips a leading byte-order mark, which JsonNode.Parse would reject. Null is read as
        // empty text, so it fails the parse and is reported as TV01.
        json = (json ?? "").TrimStart('\uFEFF');
        _root = JsonNode.Parse(json) as JsonObject
                ?? throw new EvnovikException("TV01", "Tệp thư viện không phải JSON đúng dạng");
        Preview = preview;
        FilePath = path;
        FromFamily = fromFamily;
        // The baseline for Dirty is the text as reserialized with WriteOpt, not the raw file, so a
        // newly opened file is never dirty.
        _savedJson = Json;
    }

    public static FamilyEditDoc Open(string path)
    {
        var pkg = EvnovikFile.Read(path);
        return new FamilyEditDoc(pkg.Json, pkg.Preview, path, null);
    }

    // Thư viện đã nạp vào kho (Family) để sửa rồi lưu lại thành tệp đó. Có nguồn
    // mở trong dự án thì toàn bộ bộ nhớ sửa thư viện ngay khi đăng ký, khi ấy phải
    // sửa tệp nguồn (đúng thư viện người dùng chọn), đăng ký lại rồi mở lại mới là boàn.
    public static FamilyEditDoc FromLibrary(EvnovikFamily f)
        => new(f.Row.Json, f.Row.Preview,
            string.IsNullOrEmpty(f.Row.SrcPath) || !File.Exists(f.Row.SrcPath) ? null : f.Row.SrcPath,
            f.FamilyId);

    public static FamilyEditDoc FromJson(string json, byte[] preview = null, string path = null)
        => new(json, preview, path, null);

    public string Json => _root.ToJsonString(WriteOpt);

    // --- đọc ----------------------------------------------------------------

    private static string S(JsonNode n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
    /// <summary>
    /// Accepts any numeric storage, whether double, int, long, float or decimal. NaN and Infinity
    /// come back as null, so callers fall back to their default.
    /// </summary>
    private static double? D(JsonNode n) => n is not JsonValue v ? null
        : v.TryGetValue<double>(out var d) ? (double.IsFinite(d) ? d : null)
        : v.TryGetValue<int>(out var i) ? i
        : v.TryGetValue<long>(out var l) ? l
        : v.TryGetValue<float>(out var f) ? (double.IsFinite(f) ? f : null)
        : v.TryGetValue<decimal>(out var m) ? (double)m
        : null;

    public string Id => S(_root["id"]);
    public string Name => S(_root["name"]);
    /// <summary>
    /// A missing or non-numeric rev reads as 0. The cast truncates, so 3.9 becomes 3.
    /// </summary>
    public int Rev => (int)(D(_root["rev"]) ?? 0);
    public string TemplateId => S(_root["template"]?["id"]);
    public int TemplateVersion => (int)(D(_root["template"]?["version"]) ?? 0);
    public string Desc => S(_root["desc"]);

    /// <summary>Người lập thư viện. Một thuộc tính riêng để tên tệp ( {Loại}-{Tên}_{AuthorTag}.evnovik ) đi được.</summary>
    public string Author => S(_root["author"]).Trim();

    /// <summary>Đơn vị ghi lõi/min/max/tr/bot, mặc định mm. Tính trong file vẫn là Feet.</summary>
    public string LenUnit => S(_root["units"]?["length"]) is { Length: > 0 } u ? u : "mm";

    /// <summary>Đơn vị ghi góc: <c>deg</c> (độ, mặc định) hoặc <c>rad</c>. Angle trên khối tính ra Radian bất kể giá trị ghi.</summary>
    public string AngUnit => S(_root["units"]?["angle"]) is { Length: > 0 } u ? u : "deg";

    private JsonArray Arr(string key)
    {
        if (_root[key] is JsonArray a) return a;
        // Reading creates and stores an empty array when the key is absent or not an array. Even a
        // read such as Params can add a key to _root.
        return (JsonArray)(_root[key] = new JsonArray());
    }

    private JsonObject TypesObj()
    {
        if (_root["types"] is JsonObject t) return t;
        // A missing "types" object is created with both empty lists, so Cols and Rows never return
        // null.
        return (JsonObject)(_root["types"] = new JsonObject
        {
            ["cols"] = new JsonArray(), ["rows"] = new JsonArray(),
        });
    }

    /// <summary>
    /// Repairs a "cols" entry that is present but not an array by replacing it.
    /// </summary>
    private JsonArray Cols => TypesObj()["cols"] as JsonArray ?? (JsonArray)(TypesObj()["cols"] = new JsonArray());
    private JsonArray Rows => TypesObj()["rows"] as JsonArray ?? (JsonArray)(TypesObj()["rows"] = new JsonArray());

    // --- bước làm lại / hoàn tác --------------------------------------------

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    /// <summary>
    /// Làm một thao tác. Thao tác phải tự kiểm tra điều kiện trước khi đổi và trả
    /// thông báo lỗi (khác null). Không đổi gì thì không tốn một bước, gọi lại được
    /// cũng không phải con người chờ. Ném ngoại lệ cũng coi như không đổi, đừng ném
    /// giữa một đợt nhiều thao tác.
    /// </summary>
    private string Do(Func<string> work)
    {
        // Snapshot as text before the work runs, so a failed or throwing operation can be rolled
        // back by parsing it again, and a successful one can push it as the undo step.
        var before = _root.ToJsonString();
        string err;
        try { err = work(); }
        catch (Exception ex) { err = "Không sửa được: " + ex.Message; }
        if (err != null)
        {
            // Rollback replaces the whole tree, so any JsonNode reference taken before Do() no
            // longer belongs to _root afterwards.
            _root = (JsonObject)JsonNode.Parse(before);
            return err;
        }
        // An operation that succeeds but leaves the text identical adds no undo step, keeps the
        // redo list, and raises no Changed.
        if (_root.ToJsonString() == before) return null;
        _undo.Add(before);
        // Trimming to MaxUndo happens only outside a batch, so the steps of a batch are not cut
        // partway through.
        if (_batch == 0 && _undo.Count > MaxUndo) _undo.RemoveAt(0);
        _redo.Clear();
        // Inside a batch, listeners are not told about each step.
        if (_batch == 0) Changed?.Invoke();
        return null;
    }

    public bool Undo()
    {
        if (_undo.Count == 0) return false;
        _redo.Add(_root.ToJsonString());
        _root = (JsonObject)JsonNode.Parse(_undo[^1]);
        _undo.RemoveAt(_undo.Count - 1);
        Changed?.Invoke();
        return true;
    }

    public bool Redo()
    {
        if (_redo.Count == 0) return false;
        _undo.Add(_root.ToJsonString());
        _root = (JsonObject)JsonNode.Parse(_redo[^1]);
        _redo.RemoveAt(_redo.Count - 1);
        Changed?.Invoke();
        return true;
    }

    // --- siêu dữ liệu -------------------------------------------------------

    public string SetName(string name)
    {
        name = (name ?? "").Trim();
        if (name.Length == 0) return "Thư viện cần có tên.";
        return Do(() => { _root["name"] = name; return null; });
    }

    public string SetDesc(string desc)
    {
        desc = (desc ?? "").Trim();
        return Do(() =>
        {
            if (desc.Length == 0) _root.Remove("desc");
            else _root["desc"] = desc;
            return null;
        });
    }

    public string SetAuthor(string author)
    {
        author = (author ?? "").Trim();
        // Không đổi thì không tốn một bước hoàn tác.
        if (author == Author) return null;
        var r = Do(() => { _root["author"] = author; return null; });
        // Ghi nhớ để thư viện sau khỏi gõ lại. Khoảng trắng không đáng nhớ.
        if (r == null && author.Length > 0) EvnovikNaming.LastAuthor = author;
        return r;
    }

    // --- cấu tạo lớp (core) -------------------------------------------------

    /// <summary>Mẫu có chọn thông số lõi không. Không thì Tải thêm giữ lõi theo article.core, và mẫu cũ cũng vậy.</summary>
    public bool HasCoreChoice => EvnovikTemplates.Get(TemplateId)?.Layers == true;

    public string Core
    {
        // Null means no core was written. A written value is trimmed, so " t " compares equal to
        // "t".
        get => _root["core"] is JsonValue v && v.TryGetValue<string>(out var s) ? s.Trim() : null;
    }

    /// <summary>Những tham số chọn được làm lõi: tham số chiều dài theo loại, không tính bằng công thức.</summary>
    public List<FamilyEditParam> CoreChoices => Params
        .Where(p => p.IsType && !p.IsComputed && p.Data == "length").ToList();

    /// <summary>Lõi có thể đoán từ những tham số có. Mẫu không có cấu tạo lớp thì rỗng.</summary>
    public List<string> CoreGuess()
    {
        var t = EvnovikTemplates.Get(TemplateId);
        if (t?.Layers != true) return new List<string>();
        // CoreCandidates works on a JsonElement, so the live tree goes through a round trip as
        // text. The document is disposed before returning, so the result cannot hold elements from
        // it.
        using var d = System.Text.Json.JsonDocument.Parse(_root.ToJsonString());
        return EvnovikFamily.CoreCandidates(d.RootElement, t, null);
    }

    public string SetCore(string key)
    {
        if (!HasCoreChoice) return "Mẫu này không có cấu tạo lớp.";
        key = (key ?? "").Trim();
        if (key.Length > 0 && !CoreChoices.Any(p => p.Key == key))
            return "Thông số lõi phải là tham số chiều dài theo loại, không tính bằng công thức.";
        // An empty key passes the check and is written as "", which differs from having no "core"
        // at all.
        return Core == key ? null : Do(() => { _root["core"] = key; return null; });
    }

    public string JoinMatRaw => S(_root["join"]?["mat"]);

    /// <summary>Vật liệu ứng xử ngầm của mẫu (join.mat trong mẫu). Mẫu không có join.mat hợp lệ thì bê tông.</summary>
    public string TemplateJoinMat
    {
        get
        {
            try
            {
                // An unknown template gives "", which makes Parse throw. The catch then falls back
                // to concrete, just as it does for a template whose JSON is broken.
                var tj = JsonNode.Parse(EvnovikTemplates.Get(TemplateId)?.Json ?? "")?["join"]?["mat"];
                if (tj is JsonValue tv && tv.TryGetValue<string>(out var m) && JoinMats.Contains(m)) return m;
            }
            catch (Exception) { /* mẫu lỗi JSON: rớt xuống bê tông */ }
            return "concrete";
        }
    }

    /// <summary>Mẫu có ứng cử viên tìm nối (join.class). Mẫu cũ hay preset gỗ thì không, ô vật liệu ứng xử bị khoá.</summary>
    public bool TemplateJoins
    {
        get
        {
            try
            {
                var c = JsonNode.Parse(EvnovikTemplates.Get(TemplateId)?.Json ?? "")?["join"]?["class"];
                return c is JsonValue cv && cv.TryGetValue<string>(out var s) && s.Length > 0;
            }
            catch (Exception) { return false; }
        }
    }

    public string JoinMat => JoinMats.Contains(JoinMatRaw) ? JoinMatRaw : TemplateJoinMat;

    /// <summary>Ghi nếu khác mặc định của mẫu; bằng mặc định thì bỏ join để thư viện tự đi theo mẫu.</summary>
    public string SetJoinMat(string mat)
    {
        mat = (mat ?? "").Trim();
        if (!JoinMats.Contains(mat)) return "Vật liệu ứng xử không có: " + mat + ".";
        var def = TemplateJoinMat;
        // The template default is read before Do(), and equal values drop the whole "join" object.
        // If the template's default changes later, the family follows it.
        return Do(() => { if (mat == def) _root.Remove("join"); else _root["join"] = new JsonObject { ["mat"] = mat }; return null; });
    }

    // --- vật liệu kết cấu (builtin) ------------------------------------------

    /// <summary>Mẫu có tham số Vật liệu kết cấu hay không. Mẫu cấu tạo lớp không có.</summary>
    public bool HasMaterialChoice
    {
        get
        {
            var t = EvnovikTemplates.Get(TemplateId);
            // Layered templates never offer the choice, even when they list structMaterial.
            return t is { Layers: false } && t.InstanceBuiltins.Any(b => b.Key == "structMaterial");
        }
    }

    /// <summary>
    /// Any value other than "instance", including a missing one, reads as "type".
    /// </summary>
    public string MaterialBy => S(_root["builtin"]?["structMaterial"]?["by"]) == "instance" ? "instance" : "type";

    public string SetMaterialBy(string by)
    {
        if (!HasMaterialChoice) return "Mẫu này không có Vật liệu kết cấu để chọn.";
        if (by != "type" && by != "instance") return "Vật liệu kết cấu phải theo loại hoặc theo đối tượng.";
        // Skips only when the node already exists. Otherwise the default "type" is still written,
        // so the choice becomes explicit in the file.
        if (by == MaterialBy && _root["builtin"]?["structMaterial"] != null) return null;
        return Do(() =>
        {
            var b = _root["builtin"] as JsonObject ?? (JsonObject)(_root["builtin"] = new JsonObject());
            b["structMaterial"] = new JsonObject { ["by"] = by };
            // Column sync runs inside the same step, so an undo restores the columns together with
            // the setting.
            SyncCols();
            return null;
        });
    }

    // --- DNA ngữ nghĩa (Loại.Tên_AAANNN.evnovik) ---------------------------------

    public string LoadBearingMode => EvnovikTemplates.Get(TemplateId)?.LoadBearingMode ?? "";
    public bool LoadBearing => EvnovikNaming.LoadBearingOf(EvnovikTemplates.Get(TemplateId), EvnovikNaming.FileLoadBearing(_root["loadBearing"]));
    public string NameCode => EvnovikNaming.TypeCode(EvnovikTemplates.Get(TemplateId), LoadBearing);
    public string Naming(string field) => S(_root["naming"]?[field]);

    public string SuggestedName => EvnovikNaming.Compose(
        Naming("idc"), Naming("origin"), NameCode, Naming("mat"), Naming("sub"));

    public List<string> NameIssues => EvnovikNaming.NameIssues(Name, NameCode);

    /// <summary>Tên đang đi theo tiền tố. Trống cũng tính là đi theo, tên vừa ghi ra file phải theo luôn.</summary>
    private bool NameFollows() => Name.Length == 0 || Name == SuggestedName;

    public string SetLoadBearing(bool on)
    {
        if (LoadBearingMode != "choice") return "Mẫu này không cho chọn Chịu lực.";
        // Whether the name follows must be decided before the change, because SuggestedName
        // changes with loadBearing and the old name would no longer match it.
        bool follow = NameFollows();
        return Do(() =>
        {
            _root["loadBearing"] = on;
            if (follow && SuggestedName.Length > 0) _root["name"] = SuggestedName;
            return null;
        });
    }

    public string SetNaming(string field, string text)
    {
        if (!EvnovikNaming.Fields.Contains(field)) return "Không có trường \"" + field + "\".";
        string v = EvnovikNaming.Field(text);
        // Text that cleans down to nothing but was not blank is rejected. Blank text clears the
        // field.
        if (v.Length == 0 && (text ?? "").Trim().Length > 0)
            return "Trường chỉ nhận chữ, số và _ (dấu - là chỗ ngăn các trường).";
        bool follow = NameFollows();
        var r = Do(() =>
        {
            // A fresh object is not attached to the tree. It only ends up in _root through the
            // reordered copy.
            var o = _root["naming"] as JsonObject ?? new JsonObject();
            if (v.Length == 0) o.Remove(field); else o[field] = v;
            if (o.Count == 0) _root.Remove("naming");
            else
            {
                // Giữ thứ tự trường, đừng để làm-lại-tên đẩy idc xuống cuối rồi tên sai thứ tự.
                var ordered = new JsonObject();
                foreach (var k in EvnovikNaming.Fields)
                    if (o[k] is { } node) ordered[k] = node.DeepClone();
                _root["naming"] = ordered;
            }
            if (follow && SuggestedName.Length > 0) _root["name"] = SuggestedName;
            return null;
        });
        // Only a successful, non-empty idc is remembered for the next family.
        if (r == null && field == "idc" && v.Length > 0) EvnovikNaming.LastIdc = v;
        return r;
    }

    public string ApplyNaming()
    {
        string want = SuggestedName;
        if (want.Length == 0) return "Chưa có trường nào để ghép tên.";
        return Do(() => { _root["name"] = want; return null; });
    }

    /// <summary>"Lưu thành…": tên gốc + hậu tố bản sửa. Bản mang idc INB mà tên đang theo tiền tố thì ghép lại tên theo idc đã nhớ.</summary>
    public string SaveAsName()
    {
        string idc = EvnovikNaming.LastIdc;
        // The name is rebuilt with the remembered idc only when this copy carries INB, a different
        // idc is remembered, and the name still follows the fields. Otherwise the result is the
        // current name plus "-BanSua".
        if (Naming("idc") == "INB" && idc.Length > 0 && idc != "INB" && NameFollows())
            return EvnovikNaming.Compose(idc, Naming("origin"), NameCode, Naming("mat"), Naming("sub"));
        return Name + "-BanSua";
    }

    /// <summary>Tên mới ghép đúng theo tiền tố với một idc khác thì nhận idc đó vào naming và nhớ lại cho lần sau.</summary>
    private void AdoptIdc(string newName)
    {
        // A dash at position 0 or none at all means there is no idc prefix to take.
        int dash = newName.IndexOf('-');
        if (dash <= 0) return;
        string idc = newName[..dash];
        // The prefix must survive Field() unchanged and differ from the current idc. The full name
        // must also rebuild exactly from it and the other fields, so free-form names are never
        // parsed.
        if (EvnovikNaming.Field(idc) != idc || idc == Naming("idc")) return;
        if (EvnovikNaming.Compose(idc, Naming("origin"), NameCode, Naming("mat"), Naming("sub")) != newName) return;
        var o = _root["naming"] as JsonObject ?? new JsonObject();
        // idc goes first and the remaining fields follow in EvnovikNaming.Fields order. Any old idc is
        // dropped because Skip(1) passes over it.
        var ordered = new JsonObject { ["idc"] = idc };
        foreach (var k in EvnovikNaming.Fields.Skip(1))
            if (o[k] is { } node) ordered[k] = node.DeepClone();
        _root["naming"] = ordered;
        EvnovikNaming.LastIdc = idc;
    }

    // --- tham số ------------------------------------------------------------

    private static FamilyEditParam ReadParam(JsonObject p) => new(
        S(p["key"]), S(p["name"]), S(p["kind"]) is { Length: > 0 } k ? k : "family",
        S(p["by"]) is { Length: > 0 } by ? by : "type", S(p["data"]) is { Length: > 0 } d ? d : "length",
        S(p["group"]), p["default"]?.DeepClone(), D(p["min"]), D(p["max"]),
        S(p["formula"]), S(p["when"]), S(p["tip"]));

    public IReadOnlyList<FamilyEditParam> Params => Arr("params").OfType<JsonObject>().Select(ReadParam).ToList();

    public FamilyEditParam Param(string key) => Params.FirstOrDefault(p => p.Key == key);

    private JsonObject ParamObj(string key) => Arr("params").OfType<JsonObject>().FirstOrDefault(p => S(p["key"]) == key);

    /// <summary>Ký hiệu dùng trong công thức và là tên cột bảng loại. Trả lỗi hoặc null nếu dùng được.</summary>
    public string CheckKey(string key, string except = null)
    {
        // A null key is checked as "", so it fails the pattern instead of throwing.
        if (!KeyRe.IsMatch(key ?? ""))
            return "Ký hiệu \"" + key + "\" không hợp lệ: chữ cái không dấu, chữ số, gạch dưới, bắt đầu bằng chữ cái.";
        if (Reserved.Contains(key))
            return "Ký hiệu \"" + key + "\" trùng tên đơn vị, tên hàm hoặc biến của mẫu.";
        // The except key lets a rename pass the duplicate check against the parameter's own key.
        if (key != except && Params.Any(p => p.Key == key))
            return "Đã có tham số ký hiệu \"" + key + "\".";
        if (EvnovikTemplates.Get(TemplateId) is { } t && t.AllBuiltinKeys.Contains(key))
            return "Ký hiệu \"" + key + "\" trùng tham số Built-in của mẫu.";
        return null;
    }

    private static JsonNode DefaultOf(string data) => data switch
    {
        "bool" => JsonValue.Create(false),
        "text" or "material" => JsonValue.Create(""),
        _ => JsonValue.Create(0.0),
    };

    public string AddParam(string key, string name, string data = "length", string by = "type", string group = "")
    {
        key = (key ?? "").Trim();
        name = (name ?? "").Trim();
        if (CheckKey(key) is { } bad) return bad;
        if (name.Length == 0) return "Tham số cần có tên hiện.";
        if (!DataKinds.Contains(data)) return "Kiểu dữ liệu \"" + data + "\" không có.";
        if (by != "type" && by != "instance") return "Tham số phải theo loại hoặc theo đối tượng.";
        return Do(() =>
        {
            var p = new JsonObject
            {
                ["key"] = key, ["name"] = name, ["kind"] = "family", ["by"] = by, ["data"] = data,
            };
            // Nhóm để trống thì không ghi.
            if (group.Trim().Length > 0) p["group"] = group.Trim();
            // The default matches the data kind: false for bool, "" for text and material, and 0.0
            // for every other kind.
            p["default"] = DefaultOf(data);
            Arr("params").Add(p);
            SyncCols();
            return null;
        });
    }

    /// <summary>Mọi chỗ dùng tham số: tham số khác có trong công thức, khối dùng làm vật liệu, lõi.</summary>
    public List<string> UsesOf(string key)
    {
        var uses = new List<string>();
        VisitExprs((where, src) =>
        {
            // Matches whole identifiers in each expression, so key "a" is not found inside "ab".
            if (Idents(src).Contains(key)) uses.Add(where);
            return src;
        });
        foreach (var s in Arr("solids").OfType<JsonObject>())
            if (S(s["mat"]) == key) uses.Add("Vật liệu của khối " + S(s["id"]));
        if (Core == key) uses.Add("Thông số lõi");
        // One place can list the same use more than once, and Distinct collapses the repeats.
        return uses.Distinct().ToList();
    }

    public string RemoveParam(string key)
    {
        if (ParamObj(key) == null) return "Không có tham số \"" + key + "\".";
        var uses = UsesOf(key);
        if (uses.Count > 0)
            return "Tham số \"" + key + "\" đang dùng ở: " + string.Join(", ", uses.Take(6)) + (uses.Count > 6 ? "..." : "") + ". Sửa các chỗ đó trước.";
        return Do(() =>
        {
            var pa = Arr("params");
            var p = ParamObj(key);  // đọc lại trong work(): Do() thay _root nên tham chiếu lúc vào phải bỏ
            pa.Remove(p);
            SyncCols();
            return null;
        });
    }

    public string RenameParam(string oldKey, string newKey)
    {
        newKey = (newKey ?? "").Trim();
        if (ParamObj(oldKey) == null) return "Không có tham số \"" + oldKey + "\".";
        if (newKey == oldKey) return null;
        if (CheckKey(newKey, oldKey) is { } bad) return bad;
        return Do(() =>
        {
            // The key changes first, then every formula, solid material, core and column reference
            // is renamed in the same step, so one undo restores all of them together.
            ParamObj(oldKey)["key"] = newKey;
            VisitExprs((where, src) => RenameIn(src, oldKey, newKey));
            foreach (var s in Arr("solids").OfType<JsonObject>())
                if (S(s["mat"]) == oldKey) s["mat"] = newKey;
            if (Core == oldKey) _root["core"] = newKey;
            var cols = Cols;
            // Columns are renamed in place rather than rebuilt, which keeps the column order and
            // any row values lined up by position.
            for (int i = 0; i < cols.Count; i++) if (S(cols[i]) == oldKey) cols[i] = newKey;
            return null;
        });
    }
}
