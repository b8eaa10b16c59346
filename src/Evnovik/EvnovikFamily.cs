using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GalvoFen.Types;

namespace GalvoFen.Evnovik;

// Một file kiến thức mở thành FamilyDef sống trong dự án.
//
// - Tham số (ParamDef) sinh trực tiếp từ params theo file, kể cả công thức và điều
//   kiện, nên app đổi giá trị là loại tự tính lại, hộp thoại tự hiện/ẩn.
//   Dữ liệu lưu trong dự án là số đơn vị nội bộ (m, °): đổi đơn vị hiển thị là đủ.
// - Vật liệu kết cấu (structMaterial) theo loại hoặc theo phần tử tuỳ builtin của file.
public sealed class EvnovikFamily
{
    public const string Prefix = "evnovik.";
    public const string MaterialKey = "structMaterial";
    public const string EstGroup = "Dự toán";
    public const string EstByDialog = "Theo hộp thoại Dự toán";

    /// <summary>
    /// Default element length in metres, passed to the script for type-level builds.
    /// </summary>
    const double DefaultL = 3.000; // m

    public EvnovikFamily(EvnovikRow row)
    {
        Row = row;
        Template = EvnovikTemplates.Get(row.Tpl);
        FamilyId = FamilyIdOf(row.Id);
        // Cache key gồm Rev và hash JSON: File→Dự án đổi Json, nhiều dòng của một
        // thư viện share EvnovikRow (Row.Id cũ) nên không đủ để phân biệt — Compute
        // cache giữ kích thước bản cũ, người dùng thấy đổi loại không đổi hình.
        Key = row.Id + ":" + row.Rev.ToString(CultureInfo.InvariantCulture) + ":" + Hash(row.Json);

        // The defaults are mm and degrees, used when the file has no "units" object.
        double len = 0.001, ang = Math.PI / 180;
        var lenUnit = "mm";
        var json = "";
        bool? loadBearingFile = null;
        bool byType = true;
        string core = null, coreIssue = null;
        try
        {
            using (var doc = JsonDocument.Parse(row.Json))
            {
                var r = doc.RootElement;
                json = EvnovikTemplates.JoinMatOf(r);
                // Only a JSON boolean counts. Other kinds leave loadBearingFile null, so the
                // template decides.
                if (r.TryGetProperty("loadBearing", out var lbEl) &&
                    lbEl.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    loadBearingFile = lbEl.GetBoolean();
                if (r.TryGetProperty("units", out var un) && un.ValueKind == JsonValueKind.Object)
                {
                    lenUnit = S(un, "length");
                    lenUnit = lenUnit is { Length: > 0 } ? lenUnit : "mm";
                    // Any length unit other than m or cm, including a missing one, is treated as
                    // mm.
                    len = lenUnit switch { "m" => 1.0, "cm" => 0.01, _ => 0.001 };
                    // Only "rad" switches angles to radians; anything else means degrees.
                    ang = S(un, "angle") == "rad" ? 1.0 : Math.PI / 180;
                }
                if (r.TryGetProperty("params", out var ps) && ps.ValueKind == JsonValueKind.Array)
                    foreach (var p in ps.EnumerateArray()) Params.Add(ReadParam(p));
                if (r.TryGetProperty("builtin", out var bi) && bi.ValueKind == JsonValueKind.Object &&
                    bi.TryGetProperty(MaterialKey, out var bm))
                {
                    // Any "by" other than "instance", including a missing one, makes the material
                    // per type.
                    byType = S(bm, "by") != "instance";
                    MaterialDeclared = true;
                }
                core = CoreOf(r, Template, Params, out coreIssue);
                if (r.TryGetProperty("types", out var tb) && tb.ValueKind == JsonValueKind.Object)
                {
                    if (tb.TryGetProperty("cols", out var cs) && cs.ValueKind == JsonValueKind.Array)
                        foreach (var c in cs.EnumerateArray()) Cols.Add(c.GetString() ?? "");
                    if (tb.TryGetProperty("rows", out var rs) && rs.ValueKind == JsonValueKind.Array)
                        foreach (var rw in rs.EnumerateArray())
                        {
                            // Non-array and empty rows are skipped because they have no name slot.
                            if (rw.ValueKind != JsonValueKind.Array || rw.GetArrayLength() == 0) continue;
                            var dict = new Dictionary<string, object>(StringComparer.Ordinal);
                            // Element 0 of a row is the type name, so column i reads element i +
                            // 1. A short row leaves trailing columns unset; extra elements beyond
                            // the columns are ignored.
                            for (int i = 0; i < Cols.Count && i + 1 < rw.GetArrayLength(); i++)
                                dict[Cols[i]] = Val(rw[i + 1]);
                            FileTypes.Add(new EvnovikFileType { Name = rw[0].GetString() ?? "", Values = dict });
                        }
                    DefaultTypeName = S(tb, "default");
                }
            }
        }
        catch (Exception ex) { ReadError = "Thư viện \"" + row.Name + "\" hỏng: " + ex.Message; }

        LenK = len;
        AngK = ang;
        LenUnit = lenUnit;
        MaterialByType = byType;
        CoreParamKey = core;
        CoreIssue = coreIssue;
        // The file's join material wins, then the template's, then "concrete".
        JoinMat = !string.IsNullOrEmpty(json) ? json : Template?.JoinMat ?? "concrete";
        LoadBearing = EvnovikNaming.LoadBearingOf(Template, loadBearingFile);

        // Tên loại → khoá ổn định (đầu id file + băm 8 ký tự tên).
        foreach (var ft in FileTypes)
        {
            // Type id = "x." + first 8 chars of the library id + "." + 8 hex of the type-name
            // hash. It stays stable as long as the type name does not change.
            var tid = "x." + Short(row.Id) + "." + Hash(ft.Name)[..8];
            var k = 2;
            // On a hash clash with an earlier type, rehash name + "#2", "#3" and so on until free.
            // The result depends on type order in the file, so reordering clashing names can swap
            // their ids.
            while (_typeIds.ContainsValue(tid)) { tid = "x." + Short(row.Id) + "." + Hash(ft.Name + "#" + k)[..8]; k++; }
            _typeIds[ft.Name] = tid;
        }
        Def = BuildDef();
    }

    readonly Dictionary<string, string> _typeIds = new(StringComparer.Ordinal);
    readonly Dictionary<string, TypeComputed> _cache = new(StringComparer.Ordinal);
    EvnovikPrepared _prep;
    ImageSource _img;

    public EvnovikRow Row { get; }
    public EvnovikTemplate Template { get; }
    public string FamilyId { get; }
    public string Key { get; }

    public double LenK { get; }
    public double AngK { get; }
    /// <summary>Đơn vị chiều dài của file (m/cm/mm).</summary>
    public string LenUnit { get; }
    public List<EvnovikParam> Params { get; } = [];
    public List<string> Cols { get; } = [];
    public List<EvnovikFileType> FileTypes { get; } = [];
    public string DefaultTypeName { get; } = "";
    public bool MaterialByType { get; }
    /// <summary>Thông số "Thông số lõi" (chọn ở soạn thư viện), đã kiểm tra là tham số bề dày lõi.</summary>
    public string CoreParamKey { get; }
    /// <summary>Khuyết của thông số lõi: null = không có gì cần báo.</summary>
    public string CoreIssue { get; }
    /// <summary>File có khai structMaterial.</summary>
    public bool MaterialDeclared { get; }
    /// <summary>Vật liệu nối của thư viện: theo file, không có thì theo mẫu (mặc định concrete).</summary>
    public string JoinMat { get; }
    public bool LoadBearing { get; }
    public FamilyDef Def { get; }
    /// <summary>File không đọc nổi: hiện trong bộ chọn và bảng để người dùng thấy thay vì mất thư viện.</summary>
    public string ReadError { get; }

    public static string FamilyIdOf(string libId) => Prefix + libId;
    public static bool IsEvnovikFamily(string family) => family is not null && family.StartsWith(Prefix, StringComparison.Ordinal);
    public static string LibIdOf(string family) => IsEvnovikFamily(family) ? family[Prefix.Length..] : null;

    /// <summary>
    /// Ids shorter than 8 characters are used whole.
    /// </summary>
    static string Short(string id) => id.Length < 8 ? id : id[..8];

    /// <summary>
    /// Thông số lõi của thư viện có cấu tạo lớp: lấy theo "core" khai trong file, không khai
    /// thì dò từ các kích thước giữa 2 mặt theo phương lớp (chỉ chốt khi đúng 1 ứng viên).
    /// </summary>
    static string CoreOf(JsonElement r, EvnovikTemplate tpl, List<EvnovikParam> ps, out string issue)
    {
        issue = null;
        var has = r.TryGetProperty("core", out var cEl);
        // The core parameter only means something for layered templates. A declared core elsewhere
        // is reported and ignored.
        if (tpl?.Layers != true) { if (has) issue = "Thư viện: Thông số lõi chỉ dùng cho mẫu có cấu tạo lớp (bỏ qua)"; return null; }
        if (has)
        {
            if (cEl.ValueKind != JsonValueKind.String) { issue = "Thông số lõi phải là ký hiệu 1 tham số (bỏ qua: bề dày lõi sửa trực tiếp ở Thuộc tính loại)"; return null; }
            var k = (cEl.GetString() ?? "").Trim();
            // An empty "core" string means "none chosen", with no issue reported.
            if (k.Length == 0) return null;
            var pp = ps.FirstOrDefault(x => x.Key == k);
            // The core must be a type-level, non-formula length parameter, because
            // CoreThicknessEdit writes to it directly.
            if (pp != null && pp.IsType && !pp.IsComputed && pp.Data == "length") return k;
            issue = "Thông số lõi \"" + k + "\" phải là tham số chiều dài theo loại, không tính bằng công thức (bỏ qua: bề dày lõi sửa trực tiếp ở Thuộc tính loại)";
            return null;
        }
        var cand = CoreCandidates(r, tpl, ps);
        // Auto-detection commits only with exactly one candidate. Zero or several leave the core
        // unset and explain why.
        if (cand.Count == 1) return cand[0];
        issue = cand.Count > 0
            ? "Chưa khai Thông số lõi mà có " + cand.Count + " tham số cùng có thể là bề dày lõi (" + string.Join(", ", cand) + "): chọn Thông số lõi ở Soạn thư viện rồi lưu"
            : "Chưa khai Thông số lõi và không tìm được tham số bề dày lõi (kích thước giữa 2 mặt theo phương lớp): bề dày lõi sửa trực tiếp ở Thuộc tính loại";
        return null;
    }

    /// <summary>
    /// Tham số chiều dài theo loại (không tính bằng công thức) có thể là bề dày lõi của thư viện
    /// có cấu tạo lớp: giá trị của kích thước giữa 2 mặt cùng phương lớp (tường: y, loại khác: z).
    /// </summary>
    public static List<string> CoreCandidates(JsonElement r, EvnovikTemplate tpl, List<EvnovikParam> ps = null)
    {
        var cand = new List<string>();
        if (tpl?.Layers != true || r.ValueKind != JsonValueKind.Object) return cand;
        if (ps == null)
        {
            ps = [];
            if (r.TryGetProperty("params", out var pl) && pl.ValueKind == JsonValueKind.Array)
                foreach (var p in pl.EnumerateArray())
                    if (p.ValueKind == JsonValueKind.Object) ps.Add(ReadParam(p));
        }
        // Layers stack across the wall thickness (y) for walls and vertically (z) for everything
        // else.
        var axis = tpl.WallLayers ? "y" : "z";
        var zr = new Dictionary<string, string>(StringComparer.Ordinal);
        void Planes(JsonElement root)
        {
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("planes", out var plEl) && plEl.ValueKind == JsonValueKind.Array)
                foreach (var p in plEl.EnumerateArray()) { var id = S(p, "id"); if (id.Length > 0) zr[id] = S(p, "axis"); }
        }
        // Template planes load first and file planes overwrite any with the same id. An unparsable
        // template JSON just contributes no planes.
        try { using var doc0 = JsonDocument.Parse(tpl.Json); Planes(doc0.RootElement); } catch (Exception) { }
        Planes(r);
        if (r.TryGetProperty("dims", out var dims) && dims.ValueKind == JsonValueKind.Array)
            foreach (var d in dims.EnumerateArray())
            {
                var val = S(d, "value").Trim();
                // Each parameter is listed once even if several dimensions use it.
                if (val.Length == 0 || cand.Contains(val)) continue;
                // A dimension counts only if both of its ends are known planes.
                if (!zr.TryGetValue(S(d, "from"), out var a) || !zr.TryGetValue(S(d, "to"), out var b)) continue;
                // Both planes must lie on the layer axis; a dimension measured along another axis
                // is not a thickness.
                if (a != axis || b != axis) continue;
                var pp = ps.FirstOrDefault(x => x.Key == val);
                if (pp != null && pp.IsType && !pp.IsComputed && pp.Data == "length") cand.Add(val);
            }
        return cand;
    }

    static string S(JsonElement e, string k)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "") : "";

    static double? D(JsonElement e, string k)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;

    static object Val(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.Number => v.GetDouble(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.String => v.GetString(),
        _ => null,
    };

    static EvnovikParam ReadParam(JsonElement p)
    {
        var opts = new List<(string Key, string Text)>();
        if (p.TryGetProperty("options", out var os) && os.ValueKind == JsonValueKind.Array)
            foreach (var o in os.EnumerateArray())
                opts.Add((S(o, "key"), ((S(o, "text") is { Length: > 0 } t) ? t : S(o, "key"))));

        var ip = new EvnovikParam
        {
            Key = S(p, "key"),
            Name = S(p, "name"),
            Kind = (S(p, "kind") is { Length: > 0 } k) ? k : "family",
            Sid = (S(p, "sid") is { Length: > 0 } sd) ? sd : null,
            By = (S(p, "by") is { Length: > 0 } b) ? b : "type",
            Data = (S(p, "data") is { Length: > 0 } d) ? d : "length",
            Group = S(p, "group"),
            Default = p.TryGetProperty("default", out var dv) ? Val(dv) : null,
            Min = D(p, "min"),
            Max = D(p, "max"),
            Options = opts,
            Formula = (S(p, "formula") is { Length: > 0 } f) ? f : null,
            When = (S(p, "when") is { Length: > 0 } w) ? w : null,
            Tip = S(p, "tip"),
        };
        return ip;
    }

    /// <summary>Băm ổn định 32 bit (FNV-1a): khoá loại/cache không đổi giữa các lần chạy.</summary>
    public static string Hash(string s)
    {
        // 2166136261 and 16777619 are the 32-bit FNV-1a offset basis and prime. Arithmetic wraps
        // in uint, which the algorithm relies on. Null hashes like an empty string.
        uint h = 2166136261u;
        foreach (var b in Encoding.UTF8.GetBytes(s ?? ""))
        {
            h = (h ^ b) * 16777619u;
        }
        return h.ToString("x8", CultureInfo.InvariantCulture);
    }

    /// <summary>Khoá loại lưu trong dự án từ tên loại hiện tại; null nếu loại đã bị xoá khỏi file.</summary>
    public string TypeIdOf(string name) =>
        name != null && _typeIds.TryGetValue(name, out var id) ? id : null;

    // ── Quy đổi đơn vị: file tự khai (units) → dự án luôn lưu m / độ ──

    const double Deg = 180.0 / Math.PI;

    /// <summary>Giá trị đọc từ file (đơn vị file) → đơn vị nội bộ của dự án (m, độ).</summary>
    public object FileToProject(EvnovikParam p, object v) => v is double d
        ? p.Data switch { "length" => d * LenK, "angle" => d * AngK * Deg, _ => d }
        : v;

    /// <summary>Giá trị đơn vị nội bộ → đơn vị file, để dựng hình và ghi về cho thư viện.</summary>
    public object ProjectToFile(EvnovikParam p, object v) => v is double d
        ? p.Data switch { "length" => d / LenK, "angle" => d / Deg / AngK, _ => d }
        : v;

    /// <summary>Góc tính ra từ thư viện là radian; dự án lưu bằng độ.</summary>
    public object EnvToProject(EvnovikParam p, object v) => v is double d && p.Data == "angle" ? d * Deg : v;

    public EvnovikParam Param(string key) => Params.FirstOrDefault(p => p.Key == key);

    // ── Sinh FamilyDef cho lõi ──

    ParamDef ToParamDef(EvnovikParam p)
    {
        var kind = p.Data switch
        {
            "bool" => ParamKind.Bool,
            "text" or "material" => p.Options.Count > 0 ? ParamKind.Choice : ParamKind.Text,
            _ => ParamKind.Num,
        };
        // Lengths are stored in m and shown in mm via Scale 1000; angles are stored and shown in
        // degrees.
        var (unit, scale) = p.Data switch { "length" => ("mm", 1000.0), "angle" => ("°", 1.0), _ => ("", 1.0) };

        // Mặc định lưu đơn vị nội bộ của dự án.
        var def = p.IsComputed ? null : FileToProject(p, p.Default);
        // A number parameter whose file default is missing or not numeric starts at 0 so the field
        // is never empty.
        if (kind == ParamKind.Num && def is not double) def = p.IsComputed ? null : (object)0.0;

        // Nhóm: kích thước/góc thường giữ vào nhóm Kích thước (bảng phân loại)
        string group = p.Group.Length > 0 ? p.Group : p.Data is "length" or "angle" ? "Kích thước" : "Khác";
        var key = p.Key;
        // The core parameter is read-only here; its thickness is edited through the layer build-up
        // and CoreThicknessEdit.
        var core = p.Key == CoreParamKey && p.IsType;
        // Only free-choice material parameters (no option list) get the project material picker.
        var mat = p.Data == "material" && p.Options.Count == 0 && p.IsType && !p.IsComputed;
        var pname = p.Name.Length > 0 ? p.Name : p.Key;
        var coreName = Template?.LayerCoreName ?? "Lõi kết cấu";

        return new ParamDef
        {
            Key = p.Key, Name = pname, Group = group, Kind = kind,
            IsType = p.IsType, Unit = unit, Scale = scale, Def = def,
            Min = kind == ParamKind.Num && p.Min is double mn ? (double)FileToProject(p, mn) : double.NegativeInfinity,
            Max = kind == ParamKind.Num && p.Max is double mx ? (double)FileToProject(p, mx) : double.PositiveInfinity,
            Options = p.Options.Select(o => new ParamOption(o.Key, o.Text)).ToList(),
            Tip = core
                ? (Template?.WallLayers ?? false
                    ? "Tổng bề dày tường: lõi kết cấu và các lớp phía ngoài, phía trong"
                    : Template?.BodyUp ?? false
                    ? "Tổng bề dày " + Template.Word + ": " + coreName.ToLowerInvariant() + " và các lớp trên, dưới " + coreName.ToLowerInvariant()
                    : "Tổng bề dày sàn: lõi kết cấu và các lớp trên, dưới lõi")
                  + ". Bề dày " + (Template?.BodyUp ?? false ? coreName.ToLowerInvariant() : "lõi")
                  + " sửa ở Cấu tạo (dòng " + coreName + ")"
                  + (p.Tip.Length > 0 ? ". " + p.Tip : "")
                : mat && p.Tip.Length == 0
                    ? "Vật liệu dự án của phần này: màu, ảnh bề mặt ở 3D (Shaded, Realistic), mẫu tô mặt cắt"
                    : p.Tip,
            When = p.When is null ? null : (Func<IReadOnlyDictionary<string, object>, bool>)(v => Def.Evaluate(v).IsRelevant(key)),
            TypeOnly = p.IsType,
            Origin = p.Kind == "shared" ? ParamOrigin.Shared : ParamOrigin.Family,
            Sid = p.Kind == "shared" ? p.Sid : null,
            Formula = p.Formula,
            ReadOnly = core,
            ShowAll = core ? v => ThicknessText(v) : null,
            Show = mat ? (v => ProjectMats.ShowOf(v)) : null,
            Editor = mat
                ? (owner, values, cur) =>
                {
                    var r = MatPickWIN.Pick(owner, pname + ": " + Row.Name, cur as string, null, MatUse.Part, null);
                    // A cancelled pick returns (false, null) so the caller keeps the current
                    // value.
                    return r == null ? (false, null) : (true, r);
                }
                : null,
        };
    }

    /// <summary>Bề dày theo thông số lõi (mm).</summary>
    public double? CoreParamMm(IReadOnlyDictionary<string, object> v)
    {
        if (CoreParamKey is null) return null;
        var p = Def.Param(CoreParamKey);
        if (p is null) return null;
        // Canon gives the stored value in metres, hence × 1000 for mm.
        return p.Canon(v is not null && v.TryGetValue(CoreParamKey, out var x) ? x : null) is double d
            ? d * 1000   // giá trị chuẩn theo m
            : null;
    }

    /// <summary>Tổng bề dày kết cấu = lõi + lớp trên/dưới của nguồn lớp (mm), hoặc null nếu file không khai Thông số lõi.</summary>
    public double? TotalThicknessMm(IReadOnlyDictionary<string, object> v)
    {
        var core = CoreParamMm(v);
        if (core is null) return null;
        var set = LayersOf(v);
        // Without a layer set only the core counts.
        return core.Value + (set is null ? 0 : set.AboveMm + set.BelowMm);
    }

    /// <summary>Số mm làm tròn 3 chữ số, định dạng vi-VN.</summary>
    static string Mm(double v)
        => Math.Round(v, 3).ToString("0.###", CultureInfo.GetCultureInfo("vi-VN"));

    /// <summary>Chữ hiển thị tổng bề dày; ghi thêm bề dày lõi khi khác tổng.</summary>
    string ThicknessText(IReadOnlyDictionary<string, object> v)
    {
        var core = CoreParamMm(v);
        var total = TotalThicknessMm(v);
        if (core is null || total is null) return "";
        var layer = Template?.BodyUp ?? false ? Template!.LayerCoreName.ToLowerInvariant() : "lõi";
        // The core is added in brackets only when it differs from the total by more than 1e-6 mm.
        return Mm(total.Value) + " mm" + (Math.Abs(total.Value - core.Value) > 1e-6
            ? " (" + layer + " " + Mm(core.Value) + " mm)" : "");
    }

    /// <summary>
    /// Sửa bề dày lõi: đổi thông số lõi theo chênh lệch giữa bề dày mới và bề dày đo trên hình,
    /// kiểm giới hạn của thông số rồi dựng lại để kiểm bề dày đạt được.
    /// </summary>
    public (string Key, double Val, string Issue) CoreThicknessEdit(
        IReadOnlyDictionary<string, object> v, double newMm)
    {
        var k = CoreParamKey;
        var p = k is null ? null : Def.Param(k);
        if (k is null || p is null) return (null, 0, "Thư viện này không có thông số bề dày lõi.");
        if (!(newMm > 0) || double.IsNaN(newMm) || double.IsInfinity(newMm)) return (null, 0, "Bề dày lõi kết cấu phải lớn hơn 0.");
        var vals = Def.Canon(v);
        if (!(vals.TryGetValue(k, out var cv) && cv is double core)) return (null, 0, "Loại chưa có bề dày lõi.");
        // Bề dày mới = mức hiện tại + chênh lệch
        var curMm = CoreThicknessMm(vals) ?? core * 1000;
        // Shift the parameter by the gap between the wanted and measured thickness, not by the
        // wanted value itself. The measured thickness can include layers drawn by the script.
        // Example: core 0.200 m, measured 250 mm, wanted 300 mm gives 0.200 + 0.050 = 0.250 m.
        // Rounding to 9 places strips floating-point noise before the value is stored.
        var cand = Math.Round(core + (newMm - curMm) / 1000, 9);
        // The 1e-9 slack lets a value that rounding moved just past a limit still pass.
        if (cand < p.Min - 1e-9 || cand > p.Max + 1e-9)
        {
            // The measured thickness differs from the parameter by a fixed offset. Adding that
            // offset to the parameter's Min/Max reports the limits in measured millimetres, as the
            // user typed them.
            var delta = curMm - core * 1000;
            return (null, 0, "Bề dày lõi kết cấu từ " + Mm(p.Min * 1000 + delta) + " đến " + Mm(p.Max * 1000 + delta) + " mm.");
        }
        var trial = new Dictionary<string, object>(vals, StringComparer.Ordinal) { [k] = cand };
        // Rebuild with the candidate value and measure again. A script may clamp or ignore the
        // parameter, so the shift alone does not prove the thickness is reachable.
        var back = CoreThicknessMm(trial);
        // Tolerance is 0.01 mm. A null measurement (shape not buildable or no solids) is accepted
        // without this check.
        if (back is not null && Math.Abs(back.Value - newMm) > 0.01)
            return (null, 0, "Thư viện không cho lõi dày " + Mm(newMm) + " mm (đo được " + Mm(back.Value) + " mm).");
        return (k, cand, null);
    }

    FamilyDef BuildDef()
    {
        var ps = new List<ParamDef>();
        foreach (var p in Params.Where(x => x.Key.Length > 0)) ps.Add(ToParamDef(p));

        // Vật liệu kết cấu; mẫu có cấu tạo lớp lấy vật liệu ở Cấu tạo.
        var matB = Template?.InstanceBuiltins.FirstOrDefault(b => b.Key == MaterialKey);
        // Layered templates take the body material from the build-up, so structMaterial is added
        // only without layers.
        if (matB is not null && HasMaterialParam)
            ps.Add(new ParamDef
            {
                Key = MaterialKey,
                Name = matB.Name.Length > 0 ? matB.Name : "Vật liệu kết cấu",
                Group = matB.Group.Length > 0 ? matB.Group : "Vật liệu",
                Kind = ParamKind.Text, IsType = MaterialByType, TypeOnly = MaterialByType,
                Origin = ParamOrigin.BuiltIn,
                Tip = "Vật liệu dự án của thân cấu kiện: màu, ảnh bề mặt ở 3D (Shaded, Realistic), mẫu tô mặt cắt",
                Show = MaterialByType ? (v => ProjectMats.ShowOf(v)) : null,
                Editor = MaterialByType ? (owner, values, cur) =>
                {
                    var r = MatPickWIN.Pick(owner, "Vật liệu kết cấu: " + Row.Name, cur as string, null, MatUse.Body, null);
                    return r == null ? (false, null) : (true, r);
                } : null,
            });

        if (Template?.Layers == true)
        {
            var wall = Template.WallLayers;
            ps.Add(new ParamDef
            {
                Key = "layers", Name = "Cấu tạo", Group = "Cấu tạo", Kind = ParamKind.Text,
                IsType = true, TypeOnly = true, Origin = ParamOrigin.BuiltIn,
                Def = "",
                Show = v => EvnovikLayerSet.Parse(v).Summary(wall,
                    Template.BodyUp ? Template.LayerCoreName : null),
                Tip = wall
                    ? "Các lớp hoàn thiện, lớp lót, chống thấm, cách nhiệt, sơn bả phía ngoài và phía trong lõi kết cấu của tường"
                    : Template.BodyUp
                    ? "Các lớp sơn, bả, hoàn thiện dưới " + Template.LayerCoreName.ToLowerInvariant() + "; khung xương, cách nhiệt trên " + Template.LayerCoreName.ToLowerInvariant() + "; mốc cao độ của " + Template.Word
                    : "Các lớp hoàn thiện, lớp lót, chống thấm, cách nhiệt trên và dưới lõi kết cấu; mốc cao độ của sàn",
                Editor = (owner, values, cur) => LayersWIN.Edit(owner, this, values, cur),
            });
        }
        foreach (var b in EstBuiltins)
        {
            var number = b.Data == "number";
            ps.Add(new ParamDef
            {
                Key = b.Key, Name = b.Name.Length > 0 ? b.Name : b.Key,
                Group = b.Group.Length > 0 ? b.Group : EstGroup,
                Kind = number ? ParamKind.Num : ParamKind.Choice,
                IsType = true, TypeOnly = true, Origin = ParamOrigin.BuiltIn, Unit = b.Unit,
                Def = number ? (object)(b.Num ?? 0.0) : "",
                Min = number ? (b.Min ?? double.NegativeInfinity) : double.NegativeInfinity,
                Max = number ? (b.Max ?? double.PositiveInfinity) : double.PositiveInfinity,
                Options = number ? [] : [new ParamOption("", b.None.Length > 0 ? b.None : EstByDialog),
                    .. b.Options.Select(o => new ParamOption(o.Key, o.Text))],
                Tip = b.Tip,
            });
        }

        // Groups are ordered by first appearance. Within a group the original order is kept by
        // sorting on the original index; OrderBy is also stable.
        var order = ps.Select(p => p.Group).Distinct().ToList();
        ps = [.. ps.Select((p, i) => (p, i)).OrderBy(x => order.IndexOf(x.p.Group)).ThenBy(x => x.i).Select(x => x.p)];

        var noun = Template?.Word ?? "cấu kiện";
        return new FamilyDef
        {
            Id = FamilyId,
            Name = Row.Name,
            Group = Template?.Group is { Length: > 0 } g ? g : "Kết cấu công trình",
            TypeLabel = "Loại " + noun,
            Params = ps,
            DefaultTypeId = TypeIdOf(DefaultTypeName) ?? TypeIdOf(FileTypes.FirstOrDefault()?.Name) ?? "",
            Summary = Summary,
            Info = Info,
            Preview = Draw,
            Compute = Compute,
            MarkPrefix = Template?.MarkPrefix ?? "",
        };
    }

    /// <summary>Thông số dự toán của mẫu dùng được cho vật liệu nối của thư viện.</summary>
    public IEnumerable<EvnovikBuiltin> EstBuiltins => Template?.EstBuiltins.Where(b => b.Key.Length > 0 && (b.For.Length == 0 || b.For == JoinMat)) ?? Enumerable.Empty<EvnovikBuiltin>();
    public bool IsEst(string key) => Template?.EstBuiltins.Any(b => b.Key == key) == true;

    /// <summary>Giá trị chuẩn của các thông số dự toán trong loại.</summary>
    public Dictionary<string, object> EstValues(IReadOnlyDictionary<string, object> v)
    {
        var rd = new Dictionary<string, object>(StringComparer.Ordinal);
        foreach (var p in Def.Params)
            if (p.IsType && IsEst(p.Key)) rd[p.Key] = p.Canon(v is not null && v.TryGetValue(p.Key, out var x) ? x : null);
        return rd;
    }

    /// <summary>
    /// Cấu tạo lớp của một loại (null nếu mẫu không có cấu tạo lớp); ngoài tường, mốc cao độ
    /// được chuẩn theo mẫu.
    /// </summary>
    public EvnovikLayerSet LayersOf(IReadOnlyDictionary<string, object> v)
    {
        if (Template?.Layers != true) return null;
        var set = EvnovikLayerSet.Parse(v is not null && v.TryGetValue("layers", out var x) ? x : null);
        // Non-wall level references are normalised to the template; wall sets keep their reference
        // as parsed.
        if (!Template.WallLayers) set.Ref = EvnovikLayerSet.RefFor(Template, set.Ref);
        return set;
    }

    public bool IsMaterialParam(string key)
        => key == MaterialKey || (Param(key)?.Data == "material");

    /// <summary>Thư viện lưới trần: mẫu gán vai a, b cho hai tham số có trong file.</summary>
    public bool IsGridCeiling
    {
        get
        {
            var t = Template;
            var a = t?.GridRole("a");
            var b = t?.GridRole("b");
            return a is { Length: > 0 } && b is { Length: > 0 } && Param(a) != null && Param(b) != null;
        }
    }

    /// <summary>Khoá tham số theo phần tử mà mẫu gán vai rep; rỗng nếu không có.</summary>
    public string GridRepKey
    {
        // Empty unless the grid ceiling has a "rep" role that names an existing instance-level
        // parameter.
        get { var k = IsGridCeiling ? Template!.GridRole("rep") : null; var d = k is { Length: > 0 } ? Param(k) : null; return d is { IsType: false } ? k! : ""; }
    }

    /// <summary>Mẫu có builtin structMaterial và không có cấu tạo lớp.</summary>
    public bool HasMaterialParam =>
        Template?.InstanceBuiltins.Any(b => b.Key == MaterialKey) == true && Template.Layers != true;

    /// <summary>Mã vật liệu kết cấu của loại: tham số loại, và với sàn/dầm là vật liệu lõi trong cấu tạo lớp</summary>
    public string TypeBodyMat(IReadOnlyDictionary<string, object> v)
        => Template?.Layers == true ? LayersOf(v)?.CoreMat ?? ""
            : HasMaterialParam && MaterialByType && v is not null && v.TryGetValue(MaterialKey, out var m) && m is string s ? s.Trim() : "";

    /// <summary>Mã vật liệu riêng của từng phần tử (structMaterial by instance)</summary>
    public string InstBodyMat(IReadOnlyDictionary<string, object> inst)
        => HasMaterialParam && !MaterialByType && inst is not null && inst.TryGetValue(MaterialKey, out var m) && m is string s ? s.Trim() : "";

    /// <summary>Tham số vật liệu chọn tên (data material không options): khoá của kiến thức + kết cấu chung</summary>
    public IEnumerable<string> MaterialKeys(bool isType)
    {
        foreach (var p in Params)
            if (p.Data == "material" && p.Options.Count == 0 && !p.IsComputed && p.IsType == isType && p.Key != MaterialKey) yield return p.Key;
        if (HasMaterialParam && MaterialByType == isType) yield return MaterialKey;
    }

    public JsonObject LayersPage(IReadOnlyDictionary<string, object> v)
        => LayersOf(v)?.ToPage();

    /// <summary>Bề dày lõi kết cấu (mm) đo trên hình dựng của loại.</summary>
    public double? CoreThicknessMm(IReadOnlyDictionary<string, object> v)
    {
        try
        {
            if (!Prepare().Ok) return null;
            var sh = EvnovikJs.Shape(Key, TypeInputFile(v), null, DefaultL, true);
            if (Template?.WallLayers == true)
            {
                var pts = sh.Solids.Where(s => s.Kind == "solid" && s.Axis == "x" && s.U == "y")
                    .SelectMany(s => s.Loops.SelectMany(l => l.Pts)).ToList();
                if (pts.Count == 0) return null;
                // Wall core thickness is the X extent, in metres, of the points of solids with
                // axis x and U y, converted to mm and rounded to 0.001 mm.
                return Math.Round((pts.Max(p => p.X) - pts.Min(p => p.X)) * 1000, 3);
            }
            var hs = sh.Solids.Where(s => s.Kind == "solid" && s.Axis == "z").ToList();
            if (hs.Count == 0) return null;
            // Other templates measure from the lowest From to the highest To of the z-axis solids.
            return Math.Round((hs.Max(s => s.To) - hs.Min(s => s.From)) * 1000, 3);
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Chuẩn bị thư viện cho bộ chạy kịch bản. Giá trị truyền vào bộ chạy phải là đơn vị file;
    /// TypeInputFile đổi đơn vị dự án về đơn vị file trước khi gọi.
    /// </summary>
    public EvnovikPrepared Prepare()
    {
        // A cached good result is reused only while the runner still holds this key. Otherwise the
        // library is prepared again.
        if (_prep?.Ok == true && EvnovikJs.Has(Key)) return _prep;
        // File không đọc được: trả lỗi TV01 kèm thông báo đọc file.
        if (ReadError is not null) return _prep = new EvnovikPrepared { Ok = false,
            Error = new EvnovikIssue { Code = "TV01", Message = ReadError } };
        // A failed prepare is stored too, but it is not reused: the check above only short-cuts
        // when the result is Ok.
        return _prep = EvnovikJs.Prepare(Key, Row.Json, Row.Tpl);
    }

    /// <summary>Giá trị nhập của loại (đơn vị dự án) → giá trị đơn vị file. Computed luôn lấy từ file.</summary>
    public Dictionary<string, object> TypeInputFile(IReadOnlyDictionary<string, object> v)
    {
        var d = new Dictionary<string, object>(StringComparer.Ordinal);
        if (v is null) return d;
        foreach (var p in Params)
            if (p.IsType && !p.IsComputed && v.TryGetValue(p.Key, out var x) && x is not null) d[p.Key] = ProjectToFile(p, x);
        return d;
    }

    /// <summary>Giá trị nhập của riêng phần tử đơn vị dự án → đơn vị file. Computed luôn lấy từ file.</summary>
    public Dictionary<string, object> InstInputFile(IReadOnlyDictionary<string, object> v)
    {
        var d = new Dictionary<string, object>(StringComparer.Ordinal);
        if (v is null) return d;
        foreach (var p in Params)
            if (!p.IsType && !p.IsComputed && v.TryGetValue(p.Key, out var x) && x is not null) d[p.Key] = ProjectToFile(p, x);
        return d;
    }

    /// <summary>Giá trị của dòng loại file đơn vị file → đơn vị dự án (nhập và lưu theo đơn vị dự án).</summary>
    public Dictionary<string, object> FileTypeValues(EvnovikFileType t)
    {
        var d = new Dictionary<string, object>(StringComparer.Ordinal);
        foreach (var kv in t.Values)
        {
            if (kv.Value is null) continue;
            // A per-instance material in a type row is dropped. A non-string value becomes null.
            if (kv.Key == MaterialKey) { if (MaterialByType) d[kv.Key] = kv.Value as string; continue; }
            // Layers are normalised through parse and serialise, and kept only for layered
            // templates.
            if (kv.Key == "layers") { if (Template?.Layers == true) d[kv.Key] = EvnovikLayerSet.Parse(kv.Value as string).ToJson(); continue; }
            var p = Param(kv.Key);
            // Unknown, instance-level and computed columns are ignored.
            if (p != null && p.IsType && !p.IsComputed) d[kv.Key] = FileToProject(p, kv.Value);
        }
        return d;
    }

    // ── Tính loại: giá trị tính và điều kiện hiện của tham số loại ──

    static string Sig(IReadOnlyDictionary<string, object> v) =>
        string.Join("|", v.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => kv.Key + "=" +
            (kv.Value switch { double d => d.ToString("R", CultureInfo.InvariantCulture), null => "~", _ => kv.Value.ToString() })));

    TypeComputed Compute(IReadOnlyDictionary<string, object> c)
    {
        var sig = Sig(c);
        // Cache hit by value signature. Results are shared, so callers must not mutate the
        // returned TypeComputed.
        lock (_cache) if (_cache.TryGetValue(sig, out var hit)) return hit;

        var vals = new Dictionary<string, object>(c, StringComparer.Ordinal);
        var res = new TypeComputed { Values = vals };
        var pre = Prepare();
        if (!pre.Ok)
        {
            res.Issues.Add(new TypeRuleIssue { IsError = true, Message = pre.Error?.Message ?? "Không đọc được thư viện." });
        }
        else
        {
            var env = EvnovikJs.Values(Key, TypeInputFile(c), null, DefaultL, true);
            if (!env.Ok)
            {
                res.Issues.Add(new TypeRuleIssue { IsError = true, Message = env.Error?.Message ?? "Không tính được." });
            }
            else
            {
                var rel = new Dictionary<string, bool>(StringComparer.Ordinal);

                // relevant mặc định true: file không khai bảo là luôn hiện.
                foreach (var p in Params.Where(x => x.IsType))
                {
                    // Only computed parameters take values from the script. Entered values stay as
                    // given, in project units.
                    if (p.IsComputed && env.Env.TryGetValue(p.Key, out var val)) vals[p.Key] = EnvToProject(p, val);
                    // A parameter the script reports nothing about counts as relevant. Only an
                    // explicit false hides it.
                    rel[p.Key] = !env.Active.TryGetValue(p.Key, out var a) || a;
                }
                // This replaces the list, so issues come only from the script run in this branch.
                res.Issues = env.Issues.Select(i => new TypeRuleIssue { IsError = i.IsError, Message = i.Message }).ToList();
                res.Relevant = rel;
            }
        }

        // The cache is cleared wholesale once it passes 256 entries, rather than evicting single
        // items. Failed results are cached too, so a broken library is not rerun for the same
        // values.
        lock (_cache) { if (_cache.Count > 256) _cache.Clear(); _cache[sig] = res; }
        return res;
    }

    /// <summary>Lỗi dựng hình của loại với các giá trị này; null nếu dựng được.</summary>
    public string CheckType(IReadOnlyDictionary<string, object> typeValues)
    {
        var prep = Prepare();
        if (!prep.Ok) return prep.Error?.Message ?? "Không đọc được thư viện.";
        var env = EvnovikJs.Geometry(Key, TypeInputFile(typeValues), null, DefaultL, true);
        // Errors are reported in order of precedence: a runner error first, then the first
        // geometry error issue, then a generic message when the build failed with no issue.
        if (env.Error != null) return env.Error.Message;
        var e = env.Issues.FirstOrDefault(i => i.IsError);
        if (e != null) return e.Message;
        if (!env.Ok) return "Không dựng được hình.";
        return null;
    }

    // ── Hiển thị ──

    string Summary(IReadOnlyDictionary<string, object> v)
    {
        var parts = new List<string>();
        // At most four plain numeric type parameters go into the summary. Computed and estimate
        // fields are left out.
        foreach (var p in Def.TypeParams.Where(p => !p.IsComputed && p.Kind == ParamKind.Num && !IsEst(p.Key)).Take(4))
        {
            if (p.Key == CoreParamKey)
            {
                var t = ThicknessText(v);
                if (t.Length > 0) parts.Add(p.Name + " " + t);
                continue;
            }
            var text = p.Text(v.TryGetValue(p.Key, out var x) ? x : p.Def);
            if (text.Length > 0) parts.Add(p.Name + " " + text + (p.Unit.Length > 0 ? " " + p.Unit : ""));
        }
        return string.Join(", ", parts);
    }

    IEnumerable<(string, string)> Info(IReadOnlyDictionary<string, object> v)
    {
        var o = new List<(string, string)>();
        // The load-bearing line appears only for templates that declare a load-bearing mode.
        if ((Template?.LoadBearingMode ?? "").Length > 0) o.Add(("Chịu lực", LoadBearing ? "Có" : "Không"));
        var cp = Def.TypeParams.Where(p => p.IsComputed).ToList();
        if (cp.Count == 0) return o;
        var c = Def.Evaluate(v);
        o.AddRange(cp.Where(p => c.IsRelevant(p.Key))
            .Select(p => (p.Name, c.Values.TryGetValue(p.Key, out var x) && x is double d ? FormatNum(p, d) : x?.ToString() ?? "")));
        return o;
    }

    /// <summary>Làm tròn để sai số dấu phẩy động (0.2000000000000004→0.2) không lọt vào chữ hiển thị.</summary>
    static string FormatNum(ParamDef p, double d)
        => Math.Round(d * p.Scale, 3).ToString("0.###", CultureInfo.GetCultureInfo("vi-VN")) + (p.Unit.Length > 0 ? " " + p.Unit : "");

    // Bút/chổi dùng chung nên đông cứng trước.
    static T Freeze<T>(T b) where T : System.Windows.Freezable { b.Freeze(); return b; }
    static Pen FreezePen(Pen p) { p.Freeze(); return p; }
    static readonly Brush Fill = Freeze(new SolidColorBrush(Color.FromRgb(176, 190, 197)));   // bê tông
    static readonly Brush Hole = Brushes.White;                                                // lỗ trống (cửa, shaft)
    static readonly Pen Edge = FreezePen(new Pen(Freeze(new SolidColorBrush(Color.FromRgb(55, 71, 79))), 1));

    /// <summary>
    /// Hình xem trước của loại: mặt cắt dựng từ thư viện theo giá trị đang chọn,
    /// không dựng được thì dùng ảnh mẫu.
    /// </summary>
    void Draw(DrawingContext dc, IReadOnlyDictionary<string, object> v, double w, double h, bool large)
    {
        List<EvnovikLoop> loops = null;
        try
        {
            if (Prepare().Ok)
            {
                // Values are canonicalised first so missing entries take their defaults before
                // being converted to file units.
                var g = EvnovikJs.Geometry(Key, TypeInputFile(Def.Canon(v)), null, DefaultL, true);
                if (g.Ok && g.Loops.Count > 0) loops = g.Loops;
            }
        }
        catch (Exception) { }
        if (loops != null)
        {
            var minX = loops.SelectMany(l => l.Pts).Min(p => p.X);
            var maxX = loops.SelectMany(l => l.Pts).Max(p => p.X);
            var minY = loops.SelectMany(l => l.Pts).Min(p => p.Y);
            var maxY = loops.SelectMany(l => l.Pts).Max(p => p.Y);
            double m = large ? 0.10 : 0.08;
            // The 1e-9 floor keeps a zero-width or zero-height outline from dividing by zero.
            double spanX = Math.Max(1e-9, maxX - minX), spanY = Math.Max(1e-9, maxY - minY);
            // Uniform scale fitting both axes inside margin m. Example: w = 200, h = 100, m =
            // 0.08, spans 2 × 1 gives k = min(200 × 0.84 / 2, 100 × 0.84 / 1) = 84.
            double k = Math.Min(w * (1 - 2 * m) / spanX, h * (1 - 2 * m) / spanY);
            // Centre the outline. Y is flipped because screen Y grows downward while model Y grows
            // upward.
            double ox = (w - spanX * k) / 2 - minX * k, oy = (h + spanY * k) / 2 + minY * k;
            Point P((double X, double Y) q) => new(ox + q.X * k, oy - q.Y * k);
            // Solids are drawn first and openings after, so holes paint over the body.
            foreach (var lp in loops.Where(l => l.Kind == "solid").Concat(loops.Where(l => l.Kind != "solid")))
            {
                var sg = new StreamGeometry();
                using (var c = sg.Open())
                {
                    // Each loop is closed and filled; its first point starts the figure.
                    c.BeginFigure(P(lp.Pts[0]), true, true);
                    c.PolyLineTo(lp.Pts.Skip(1).Select(P).ToList(), true, false);
                }
                sg.Freeze();
                dc.DrawGeometry(lp.Kind == "solid" ? Fill : Hole, Edge, sg);
            }
            return;
        }
        // Không dựng được hình: dùng ảnh mẫu của thư viện
        var img = Image();
        if (img is not null)
        {
            // The Max(1, …) guard avoids dividing by a zero image size. The scale keeps the aspect
            // ratio and centres the image.
            var s = Math.Min(w / Math.Max(1, img.Width), h / Math.Max(1, img.Height));
            dc.DrawImage(img, new(
                (w - img.Width * s) / 2, (h - img.Height * s) / 2,
                img.Width * s, img.Height * s));
        }
    }

    /// <summary>Ảnh mẫu của thư viện, giải mã một lần.</summary>
    public ImageSource Image()
    {
        // The image is decoded once. A failed decode leaves _img null, so each call retries.
        if (_img is not null || Row.Preview is not { Length: > 0 }) return _img;
        try
        {
            var bi = new BitmapImage();
            using (var ms = new System.IO.MemoryStream(Row.Preview))
            {
                bi.BeginInit();
                // OnLoad reads the whole stream during EndInit, so disposing the MemoryStream
                // afterwards is allowed.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.StreamSource = ms;
                bi.EndInit();
                // Frozen so the same image can be drawn from any thread.
                bi.Freeze();
                _img = bi;
            }
        }
        catch (Exception) { }
        return _img;
    }
}
