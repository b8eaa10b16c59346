using System.IO;
using System.Text;
using System.Text.Json;
using Jint;

namespace GalvoFen.Evnovik;

// ============================================================================
//  EvnovikJs — Jint host of the family runner (the same scripts the 3D View uses).
//  Loads fam/fam-core.js from the viewer js dir; each family is prepared once under its key
//  (__famPrepare), then solved for a set of type values (__famShape / __famValues / __famGeometry).
//  Results come back as JSON and are read into the Evnovik* result types. One engine, one lock.
// ============================================================================
public static class EvnovikJs
{
    static readonly object Gate = new();
    static Engine? _engine;
    static string _dir = "";
    static string? _err;
    static readonly HashSet<string> _keys = new(System.StringComparer.Ordinal);

    public static readonly string[] Scripts = { "fam/fam-core.js" };

    /// Thư mục js của 3D View (đặt theo cài đặt "ViewerJsDir", mặc định viewer/js cạnh chương trình).
    public static string ViewerJsDir =>
        System.Environment.GetEnvironmentVariable("GALVOFEN_VIEWER_JS") is { Length: > 0 } d ? d
        : Path.Combine(System.AppContext.BaseDirectory, "viewer", "js");

    /// Lỗi nạp bộ chạy, null khi sẵn sàng.
    public static string? LoadError { get { lock (Gate) { EngineLocked(); return _err; } } }

    static Engine? EngineLocked()
    {
        string dir = ViewerJsDir;
        if (!string.Equals(_dir, dir, System.StringComparison.OrdinalIgnoreCase)) { _engine = null; _err = null; _dir = dir; _keys.Clear(); }
        if (_engine is not null) return _engine;
        if (_err is not null) return null;
        try
        {
            var engine = new Engine(o => o.LimitRecursion(400));
            foreach (string rel in Scripts)
            {
                string path = Path.Combine(dir, rel.Replace('/', Path.DirectorySeparatorChar));
                if (!File.Exists(path)) { _err = "Thiếu tệp bộ chạy thư viện của vùng 3D: " + rel + ". Cài lại GalvoFen."; return null; }
                engine.Execute(File.ReadAllText(path, Encoding.UTF8).TrimStart('\uFEFF'), rel);
            }
            _engine = engine;
            return engine;
        }
        catch (System.Exception ex) { _err = "Không nạp được bộ chạy thư viện: " + ex.Message; return null; }
    }

    static JsonElement Call(string fn, params object?[] args)
    {
        string json;
        lock (Gate)
        {
            var engine = EngineLocked();
            if (engine is null) json = JsonSerializer.Serialize(new { ok = false, error = new { code = "JS", message = _err } });
            else
                try { json = engine.Invoke(fn, args).ToString(); }
                catch (System.Exception ex) { json = JsonSerializer.Serialize(new { ok = false, error = new { code = "JS", message = ex.Message } }); }
        }
        return JsonDocument.Parse(json).RootElement.Clone();
    }

    static readonly JsonSerializerOptions Opts = new() { PropertyNameCaseInsensitive = true };

    public static bool Has(string key) { lock (Gate) return _keys.Contains(key); }

    public static void Drop(string key)
    {
        lock (Gate) { if (!_keys.Remove(key) || _engine is null) return; try { _engine.Invoke("__famDrop", key); } catch { } }
    }

    public static EvnovikPrepared Prepare(string key, string json, string tpl)
    {
        var t = EvnovikTemplates.Get(tpl);
        var r = Call("__famPrepare", key, json, t?.Json ?? "{}");
        var p = new EvnovikPrepared
        {
            Ok = Bool(r, "ok"), Error = Issue(r), Warns = Issues(r, "warns"),
            LenK = Num(r, "lenK") ?? 0.001, AngK = Num(r, "angK") ?? System.Math.PI / 180,
            InstRules = r.TryGetProperty("instRules", out var ir) ? ir.Deserialize<List<string>>() ?? new() : new(),
        };
        if (p.Ok) lock (Gate) _keys.Add(key);
        return p;
    }

    static string In(Dictionary<string, object> v) => JsonSerializer.Serialize(v);

    public static EvnovikShape Shape(string key, Dictionary<string, object> input, Dictionary<string, object>? inst = null, double l = 3, bool file = false)
    {
        var r = Call("__famShape", key, In(input), inst == null ? null : In(inst), l, file);
        var s = new EvnovikShape { Ok = Bool(r, "ok"), Error = Issue(r), Issues = Issues(r, "issues") };
        if (r.TryGetProperty("pos", out var pos)) foreach (var p in pos.EnumerateObject()) s.Pos[p.Name] = p.Value.GetDouble();
        if (r.TryGetProperty("solids", out var so))
            foreach (var x in so.EnumerateArray())
                s.Solids.Add(new EvnovikShapeSolid
                {
                    Id = Str(x, "id"), Name = Str(x, "name"), Kind = Str(x, "kind", "solid"), Cuts = Str(x, "cuts"), Axis = Str(x, "axis", "z"),
                    U = Str(x, "u", "x"), V = Str(x, "v", "y"), FromPlane = Str(x, "fromPlane"), ToPlane = Str(x, "toPlane"),
                    From = Num(x, "from") ?? 0, To = Num(x, "to") ?? 0, Loops = Loops(x), InPlan = !x.TryGetProperty("inPlan", out var ip) || ip.ValueKind != JsonValueKind.False,
                });
        if (r.TryGetProperty("lines", out var li))
            foreach (var x in li.EnumerateArray())
                s.Lines.Add(new EvnovikShapeLine
                {
                    Id = Str(x, "id"), Name = Str(x, "name"), View = Str(x, "view", "plan"), Sub = Str(x, "sub"), Closed = Bool(x, "closed"),
                    Pts = x.TryGetProperty("pts", out var ps) ? ps.EnumerateArray().Select(q => (q[0].GetDouble(), q[1].GetDouble(), q.GetArrayLength() > 2 ? q[2].GetDouble() : 0)).ToList() : new(),
                });
        return s;
    }

    public static EvnovikValues Values(string key, Dictionary<string, object> input, Dictionary<string, object>? inst = null, double l = 3, bool file = false)
    {
        var r = Call("__famValues", key, In(input), inst == null ? null : In(inst), l, file);
        var v = new EvnovikValues { Ok = Bool(r, "ok"), Error = Issue(r), Issues = Issues(r, "issues") };
        if (r.TryGetProperty("env", out var env))
            foreach (var p in env.EnumerateObject())
                v.Env[p.Name] = p.Value.ValueKind switch
                {
                    JsonValueKind.Number => p.Value.GetDouble(), JsonValueKind.True => true, JsonValueKind.False => false,
                    JsonValueKind.String => p.Value.GetString(), _ => null,
                };
        if (r.TryGetProperty("active", out var ac)) foreach (var p in ac.EnumerateObject()) v.Active[p.Name] = p.Value.ValueKind == JsonValueKind.True;
        return v;
    }

    public static EvnovikGeometry Geometry(string key, Dictionary<string, object> input, Dictionary<string, object>? inst = null, double l = 3, bool file = false)
    {
        var r = Call("__famGeometry", key, In(input), inst == null ? null : In(inst), l, file);
        return new EvnovikGeometry
        {
            Ok = Bool(r, "ok"), Error = Issue(r), Issues = Issues(r, "issues"), Solids = (int)(Num(r, "solids") ?? 0), Loops = Loops(r),
            SectionArea = Num(r, "sectionArea"), SectionPerimeter = Num(r, "sectionPerimeter"),
            SectionX = Num(r, "sectionX"), SectionY = Num(r, "sectionY"), SectionD = Num(r, "sectionD"),
        };
    }

    static bool Bool(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.True;
    static double? Num(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;
    static string Str(JsonElement e, string k, string def = "") => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : def;
    static EvnovikIssue? Issue(JsonElement e) => e.TryGetProperty("error", out var x) && x.ValueKind == JsonValueKind.Object ? x.Deserialize<EvnovikIssue>(Opts) : null;
    static List<EvnovikIssue> Issues(JsonElement e, string k) =>
        e.TryGetProperty(k, out var a) && a.ValueKind == JsonValueKind.Array ? a.EnumerateArray().Select(x => x.Deserialize<EvnovikIssue>(Opts)!).ToList() : new();
    static List<EvnovikLoop> Loops(JsonElement e) =>
        e.TryGetProperty("loops", out var a) && a.ValueKind == JsonValueKind.Array
            ? a.EnumerateArray().Select(l => new EvnovikLoop { Kind = Str(l, "kind", "solid"),
                Pts = l.TryGetProperty("pts", out var ps) ? ps.EnumerateArray().Select(q => (q[0].GetDouble(), q[1].GetDouble())).ToList() : new() }).ToList()
            : new();
}
