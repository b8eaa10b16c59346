using System.IO;
using System.Text;
using System.Text.Json;
using Jint;

namespace GalvoFen.Evnovik;

/// <summary>
/// One material a layer set refers to; LibKey, when non-empty, wins over Name in Ensure, and Shade
/// is used only for a custom material built from Name.
/// </summary>
public sealed class MatNeed
{
    public string Name { get; init; } = "";
    public bool FromLib { get; init; }
    public string LibKey { get; init; } = "";
    public string Shade { get; init; } = MatJs.BodyShade;
}

/// <summary>
/// Ids has one entry per need, in request order, with "" where a need could not be resolved; Doc is
/// null when nothing was created, so callers write back only when Made is non-empty.
/// </summary>
public sealed class MatEnsureResult
{
    public string? Doc { get; init; }
    public List<string> Ids { get; init; } = new();
    public List<(string Id, string Name, string Lib)> Made { get; init; } = new();
    public string? Error { get; init; }
}

// ============================================================================
//  MatJs — Jint host of the material modules.
//  Loads mat/mat-core.js + mat/mat-schema.js from the viewer js dir, reads the library catalogue,
//  and runs Ensure: every name a layer set uses becomes a material in the project doc (reused by
//  name, else built from a library entry, else custom). All calls marshal through a lock (one engine).
// ============================================================================
public static class MatJs
{
    /// <summary>Body shade when a json set names no material.</summary>
    public const string BodyShade = "#b9b5ad";

    // json layer fn -> default BuildUp paint.
    public static readonly IReadOnlyDictionary<string, string> LayerShade = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["finish"] = "#e2dccf", ["substrate"] = "#c9c0ae", ["membrane"] = "#3f6f8f",
        ["thermal"] = "#efdf8c", ["coat"] = "#f3f1ec", ["frame"] = "#9ea7ad",
    };

    /// <summary>
    /// An unknown or null fn falls back to the "finish" shade rather than throwing.
    /// </summary>
    public static string LayerShadeOf(string? fn) =>
        fn is not null && LayerShade.TryGetValue(fn, out var s) ? s : LayerShade["finish"];

    /// <summary>Mat-side glue: normalize on the way in, default a missing `lib`/`cls`, allot unique
    /// material names, and report what was created.</summary>
    const string Glue = @"
(function (root) {
  'use strict';
  const V = root.__beltarixMatTP.v;
  const norm = s => String(s == null ? '' : s).trim().toLowerCase();
  function normDoc(raw) {
    let d = null;
    try { d = typeof raw === 'string' ? (raw.trim() ? JSON.parse(raw) : null) : raw; } catch (_) { d = null; }
    d = V.libFromStore(d);
    d = d && typeof d === 'object' ? d : {};
    const mats = (Array.isArray(d.mats) ? d.mats : []).map(V.normMat);
    const ids = new Set(mats.map(m => m.id));
    const pick = (o, lim) => { const r = {}; if (o && typeof o === 'object') for (const k of Object.keys(o)) if (ids.has(o[k]) && k.length <= lim) r[k] = o[k]; return r; };
    return { v: 1, mats, map: pick(d.map, 1e9), elem: pick(d.elem, 80), site: pick(d.site, 160) };
  }
  const libByName = n => { for (const e of V.LIB) if (norm(e.m.name) === n) return e; return null; };
  const cls = n => { try { return V.clsOf(n); } catch (_) { return 'generic'; } };
  function uniqueName(d, name) {
    const has = new Set(d.mats.map(m => norm(m.name)));
    if (!has.has(norm(name))) return name;
    for (let i = 2; i < 999; i++) { const n = name + ' (' + i + ')'; if (!has.has(norm(n))) return n; }
    return name;
  }
  root.__matEnsure = function (docJson, reqJson) {
    try {
      const d = normDoc(docJson), req = JSON.parse(reqJson || '[]'), ids = [], made = [];
      for (const q of req) {
        const lk = String(q.lib || '');
        if (lk) {
          let m = d.mats.find(x => x.lib === lk);
          if (!m) {
            const e = V.LIB_BY.get(lk);
            if (!e) { ids.push(''); continue; }
            m = V.normMat(Object.assign(V.clone(e.m), { id: V.newId(), lib: lk, name: uniqueName(d, e.m.name) }));
            d.mats.push(m); made.push({ id: m.id, name: m.name, lib: lk });
          }
          ids.push(m.id); continue;
        }
        const nm = String(q.name || '').trim();
        if (!nm) { ids.push(''); continue; }
        let m = d.mats.find(x => norm(x.name) === norm(nm));
        if (m) { ids.push(m.id); continue; }
        const e = q.fromLib ? libByName(norm(nm)) : null;
        const sh = /^#[0-9a-f]{6}$/i.test(String(q.shade || '')) ? String(q.shade).toLowerCase() : '#b9b5ad';
        if (e) m = V.normMat(Object.assign(V.clone(e.m), { id: V.newId(), lib: e.key, name: nm }));
        else m = V.normMat({ id: V.newId(), name: nm, cls: cls(nm), g: { shade: sh, cfg: { pat: 'auto', c: '#000000' } }, a: { color: sh, proc: '', rough: 0.92 } });
        d.mats.push(m); made.push({ id: m.id, name: m.name, lib: m.lib || '' });
        ids.push(m.id);
      }
      return JSON.stringify({ doc: made.length ? JSON.stringify(V.libToV2(d)) : null, ids, made });
    } catch (e) { return JSON.stringify({ err: (e && e.message) || String(e) }); }
  };
  root.__matNormV2 = function (docJson) {
    try { return JSON.stringify(V.libToV2(normDoc(docJson))); } catch (e) { return JSON.stringify({ err: (e && e.message) || String(e) }); }
  };
  root.__matLib = function () {
    return JSON.stringify(V.LIB.map(e => ({ key: e.key, name: e.m.name, grp: V.LIB_GROUP_NAME[e.grp] || '', shade: (e.m.g && e.m.g.shade) || '' })));
  };
})(globalThis);
";

    /// <summary>
    /// Gate guards every static below; the single Jint engine is not shared across threads, so all
    /// script calls run under it.
    /// </summary>
    static readonly object Gate = new();
    static Engine? _engine;
    static string _dir = "";
    static string? _err;
    /// <summary>
    /// _lib caches the catalogue together with _libDir, so a switch of the js dir invalidates it.
    /// </summary>
    static List<(string Key, string Name, string Grp, string Shade)>? _lib;
    static string _libDir = "";

    public static readonly string[] Scripts = { "mat/mat-core.js", "mat/mat-schema.js" };

    /// <summary>Last script/host load error, or null when ready (what the status bar shows).</summary>
    public static string? LoadError { get { lock (Gate) { EngineLocked(); return _err; } } }

    /// <summary>Reads a script as UTF-8 without a leading BOM.</summary>
    static string ReadText(string path) => File.ReadAllText(path, Encoding.UTF8).TrimStart('\uFEFF');

    /// <summary>Engine is built within the dir it was loaded from, so switching the bundled js dir
    /// reloads automatically.</summary>
    static Engine? EngineLocked()
    {
        // A dir change drops both engine and error, so a load failure in one dir does not stick
        // after switching to another.
        string dir = EvnovikJs.ViewerJsDir;
        if (!string.Equals(_dir, dir, StringComparison.OrdinalIgnoreCase))
        {
            _engine = null;
            _err = null;
            _dir = dir;
        }
        if (_engine is not null) return _engine;
        // A recorded error stops retries in the same dir; without it every call would re-read and
        // re-run the scripts.
        if (_err is not null) return null;
        try
        {
            // The recursion limit keeps a runaway script from overflowing the host stack inside
            // the lock.
            var engine = new Engine(o => o.LimitRecursion(400));
            foreach (string rel in Scripts)
            {
                string path = Path.Combine(dir, rel.Replace('/', Path.DirectorySeparatorChar));
                // Scripts run in the order listed, since mat-schema.js and the glue expect what
                // mat-core.js defines; a missing file stops the load before anything partial is
                // kept.
                if (!File.Exists(path)) { _err = "Thiếu tệp vật liệu của vùng 3D: " + rel + ". Cài lại GalvoFen."; return null; }
                engine.Execute(ReadText(path), rel);
            }
            // Glue runs last because it reads root.__beltarixMatTP.v, which the module scripts are
            // expected to provide.
            engine.Execute(Glue, "mat-host");
            // The engine is stored only after every script ran, so a throw midway leaves _engine
            // null and _err set.
            _engine = engine;
            return engine;
        }
        catch (Exception ex) { _err = "Không nạp được bộ vật liệu: " + ex.Message; return null; }
    }

    static string Call(string fn, params object[] args)
    {
        lock (Gate)
        {
            Engine? engine = EngineLocked();
            // Failures come back as {"err": ...} JSON rather than exceptions, the same shape the
            // glue functions return, so callers parse one format.
            if (engine is null) return JsonSerializer.Serialize(new { err = _err ?? "Không nạp được bộ vật liệu." });
            try { return engine.Invoke(fn, args).ToString()!; }
            catch (Exception ex) { return JsonSerializer.Serialize(new { err = "Bộ vật liệu lỗi: " + ex.Message }); }
        }
    }

    /// <summary>Resolve set-referenced names to project materials: a library key reuses or seeds that entry;
    /// a name already in doc is reused, else built (library entry when FromLib; custom shade otherwise).</summary>
    public static MatEnsureResult Ensure(string? doc, IReadOnlyList<MatNeed> needs)
    {
        // No needs means no script call: Doc stays null and Ids is empty.
        if (needs.Count == 0) return new MatEnsureResult();
        // Property names here must match what __matEnsure reads (name, lib, fromLib, shade).
        string req = JsonSerializer.Serialize(needs.Select(n => new { name = n.Name, lib = n.LibKey, fromLib = n.FromLib, shade = n.Shade }));
        string res = Call("__matEnsure", doc ?? "", req);
        try
        {
            using var json = JsonDocument.Parse(res);
            JsonElement r = json.RootElement;
            // An "err" key means the glue or the host failed; no ids are returned then, even if
            // some needs were valid.
            if (r.TryGetProperty("err", out var err)) return new MatEnsureResult { Error = err.GetString() ?? "Bộ vật liệu lỗi." };
            var o = new MatEnsureResult { Doc = r.TryGetProperty("doc", out var d) && d.ValueKind == JsonValueKind.String ? d.GetString() : null };
            if (r.TryGetProperty("ids", out var ids) && ids.ValueKind == JsonValueKind.Array)
                foreach (var i in ids.EnumerateArray()) o.Ids.Add(i.GetString() ?? "");
            if (r.TryGetProperty("made", out var made) && made.ValueKind == JsonValueKind.Array)
                foreach (var m in made.EnumerateArray()) o.Made.Add((S(m, "id"), S(m, "name"), S(m, "lib")));
            return o;
        }
        catch (Exception ex) { return new MatEnsureResult { Error = "Bộ vật liệu trả kết quả hỏng: " + ex.Message }; }
    }

    /// <summary>A doc normalized to V2, or null when the engine reports an error.</summary>
    public static string? NormalizeV2(string? doc)
    {
        string res = Call("__matNormV2", doc ?? "");
        // Detection relies on the host and glue both serializing the error object with "err" as
        // its first key.
        return res.StartsWith("{\"err\"", StringComparison.Ordinal) ? null : res;
    }

    /// <summary>The bundled library catalogue: key / name / sub-group / swatch.</summary>
    public static IReadOnlyList<(string Key, string Name, string Grp, string Shade)> Library()
    {
        // Only the cache check is locked; the script call runs outside it and takes Gate itself
        // inside Call.
        lock (Gate)
            if (_lib is not null && string.Equals(_libDir, EvnovikJs.ViewerJsDir, StringComparison.OrdinalIgnoreCase))
                return _lib;
        var list = new List<(string, string, string, string)>();
        try
        {
            using var json = JsonDocument.Parse(Call("__matLib"));
            if (json.RootElement.ValueKind == JsonValueKind.Array)
                foreach (var e in json.RootElement.EnumerateArray())
                    list.Add((S(e, "key"), S(e, "name"), S(e, "grp"), S(e, "shade")));
        }
        catch (Exception) { }
        // An empty result is not cached, so a failed load is retried on the next call instead of
        // pinning an empty catalogue.
        lock (Gate) { if (list.Count > 0) { _lib = list; _libDir = EvnovikJs.ViewerJsDir; } }
        return list;
    }

    /// <summary>The library key whose entry carries this name, or null.</summary>
    public static string? LibKeyOfName(string name)
    {
        // Matching uses the same trim plus lower-case form as the glue's norm, so "  Brick " finds
        // "brick".
        string n = Norm(name);
        if (n.Length == 0) return null;
        foreach (var (key, lname, _, _) in Library())
            if (Norm(lname) == n) return key;
        return null;
    }

    public static string Norm(string? s) => (s ?? "").Trim().ToLowerInvariant();
    /// <summary>
    /// A missing, non-string or non-object value reads as "", never null.
    /// </summary>
    static string S(JsonElement e, string k) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
}
