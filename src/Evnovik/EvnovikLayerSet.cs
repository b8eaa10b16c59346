using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Encodings.Web;
using System.Globalization;
using System.Collections.Generic;
using GalvoFen.Evnovik;

namespace GalvoFen.Evnovik;

/// <summary>
/// The layered form of an element's material:
/// <code>{ "v": number, "ref": "top"|"core"|"bottom", "rows": [ { "core": true, "mat" },
///       { "fn", "mat", "t": mm, "v"?: true } ] }</code>
/// exactly one core row, which may carry a material, and at most one variable layer; fn is a closed set
/// (finish, substrate, membrane, thermal, coat, frame).
/// </summary>
public sealed class EvnovikLayerSet
{
    public string Ref { get; set; } = "top"; // "top" | "core" | "bottom"
    public const string Key = "layers";
    public const double MaxT = 2000; // per-layer thickness cap, mm

    // Only a membrane, coat or frame may be 0 mm thick.
    public static bool ZeroOk(string fn) => fn == "membrane" || fn == "coat" || fn == "frame";
    public int V { get; set; } = 2;
    public static readonly IReadOnlyList<(string Id, string Name)> Functions =
    [
        ("finish", "Hoàn thiện"), ("substrate", "Lớp lót"), ("membrane", "Chống thấm"),
        ("thermal", "Cách nhiệt"), ("coat", "Sơn, bả"), ("frame", "Khung xương")
    ];
    // The default reference choices.
    public static readonly IReadOnlyList<(string Id, string Name)> Refs =
    [
        ("top", "Mặt trên cùng ở cao độ tầng"),
        ("core", "Mặt trên lớp kết cấu ở cao độ tầng")
    ];

    // The reference choices a template offers, titled by where its elements sit.
    public static IReadOnlyList<(string Id, string Name)> RefsFor(EvnovikTemplate? t)
    {
        // Without a template, only top and core are offered.
        IReadOnlyList<string> keys = t?.LayerRefs ?? new[] { "top", "core" };
        var up = t?.BodyUp ?? false;
        // "Cao độ " is 7 characters, so an OffsetName of "Cao độ sàn" gives "cao độ sàn"; any
        // other name gives "cao độ đặt".
        var on = up ? "cao độ " + (t!.OffsetName.StartsWith("Cao độ ", StringComparison.Ordinal) ? t.OffsetName.Substring(7) : "đặt") : "cao độ tầng";
        // A roof template replaces any level text worked out above.
        if (t?.Roof ?? false) on = "chân mái (đường gối)";
        string Title(string k) => k switch
        {
            "bottom" => "Mặt dưới cùng ở " + on,
            "core" => up ? "Mặt dưới " + t!.LayerCoreName.ToLowerInvariant() + " ở " + on : "Mặt trên lớp kết cấu ở cao độ tầng",
            _ => up ? "Mặt trên cùng ở " + on : "Mặt trên cùng ở cao độ tầng"
        };
        return keys.Select(k => (k, Title(k))).ToList();
    }

    // A reference the template does not offer falls back to its first one.
    public static string RefFor(EvnovikTemplate? t, string r)
    {
        IReadOnlyList<string> refs = t?.LayerRefs ?? new[] { "top", "core" };
        // With an empty list from the template, "top" is used.
        return refs.Contains(r) ? r : refs.Count > 0 ? refs[0] : "top";
    }

    /// <summary>
    /// An unknown function has a null Name in the default tuple, so it falls back to the finish
    /// label.
    /// </summary>
    public static string FnText(string fn) => Functions.FirstOrDefault(f => f.Id == fn).Name ?? "Hoàn thiện";

    public List<EvnovikLayer> Rows { get; } = new(); // outermost first
    public bool IsEmpty => Rows.All(r => r.Core);

    /// <summary>
    /// The core row has an empty Fn, since it is not one of the listed functions.
    /// </summary>
    public static EvnovikLayerSet CoreOnly() => new() { Rows = { new EvnovikLayer { Core = true, Fn = "" } } };

    public string CoreMat
    {
        get => Rows.FirstOrDefault(r => r.Core)?.Mat ?? "";
        // Without a core row the setter does nothing; null is stored as empty.
        set { var c = Rows.FirstOrDefault(r => r.Core); if (c != null) c.Mat = (value ?? "").Trim(); }
    }

    // Blank: no layers and no core material.
    public bool IsBlank => IsEmpty && CoreMat.Length == 0;

    public EvnovikLayerSet Clone()
    {
        var s = new EvnovikLayerSet { Ref = Ref, V = V };
        s.Rows.AddRange(Rows.Select(r => r.Clone()));
        return s;
    }

    public IEnumerable<EvnovikLayer> Above => Rows.TakeWhile(r => !r.Core);
    /// <summary>
    /// Rows after the first core row; with no core row this is empty and Above holds every row.
    /// </summary>
    public IEnumerable<EvnovikLayer> Below => Rows.SkipWhile(r => !r.Core).Skip(1);
    public double AboveMm => Above.Sum(r => r.T);
    public double BelowMm => Below.Sum(r => r.T);

    public static readonly JsonSerializerOptions JsonOpt = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    // Empty when the set is blank.
    public string ToJson()
    {
        // A blank set stores an empty string, which Parse reads back as a core-only set.
        if (IsBlank) return "";
        var arr = new JsonArray();
        foreach (var r in Rows)
            if (r.Core)
            {
                var c = new JsonObject { ["core"] = true };
                // A core row with a blank material is written without "mat".
                if (r.Mat.Trim().Length > 0) c["mat"] = r.Mat.Trim();
                arr.Add(c);
            }
            else
            {
                // The thickness is rounded to 3 decimals, so 12.34567 mm is stored as 12.346.
                var o = new JsonObject { ["fn"] = r.Fn, ["mat"] = r.Mat, ["t"] = Math.Round(r.T, 3) };
                if (r.Var) o["v"] = true;
                arr.Add(o);
            }
        var root = new JsonObject();
        if (V >= 2) root["v"] = V;
        // Any Ref other than "core" or "bottom" is written as "top", the same rule Parse applies
        // when reading.
        root["ref"] = Ref is "core" or "bottom" ? Ref : "top";
        root["rows"] = arr;
        return root.ToJsonString(JsonOpt);
    }

    // Two arrays, outermost first, core excluded; thickness in metres.
    public JsonObject? ToPage()
    {
        // A set with only its core row gives null rather than two empty arrays.
        if (IsEmpty) return null;
        JsonArray A(IEnumerable<EvnovikLayer> list) => new(list.Select(r =>
        {
            // Millimetres become metres, e.g. 12.5 mm gives 0.0125.
            var o = new JsonObject { ["fn"] = r.Fn, ["mat"] = r.Mat, ["t"] = Math.Round(r.T / 1000.0, 9) };
            if (r.Var) o["v"] = true;
            return (JsonNode)o;
        }).ToArray());
        return new JsonObject { ["ref"] = Ref is "core" or "bottom" ? Ref : "top", ["a"] = A(Above), ["b"] = A(Below) };
    }

    public string? Validate()
    {
        int i = 0;
        foreach (var r in Rows)
        {
            i++;
            if (r.Core) continue;
            // The message numbers rows from 1, including the core row, so it matches the order the
            // rows are listed in.
            if (!double.IsFinite(r.T) || r.T < 0 || r.T > MaxT) return $"Lớp {i}: bề dày từ 0 tới {Mm(MaxT)} mm.";
            // Thicknesses under 0.001 mm count as zero, so 0.0005 mm on a finish fails here.
            if (r.T < .001 && !ZeroOk(r.Fn)) return $"Lớp {i}: bề dày phải lớn hơn 0 (chỉ lớp Chống thấm, Sơn bả, Khung xương để 0 được).";
        }
        // The combined cap applies to layers on both sides together, so 1500 above plus 600 below
        // fails although each row passes.
        if (AboveMm + BelowMm > MaxT) return $"Tổng bề dày các lớp ngoài lõi quá {Mm(MaxT)} mm.";
        if (Rows.Count(r => r.Var) > 1) return "Chỉ 1 lớp được đánh dấu Biến đổi.";
        // A variable layer must lie on the outer side of the core.
        if (Below.Any(r => r.Var)) return "Lớp biến đổi phải nằm trên lõi kết cấu.";
        if (Rows.Any(r => r.Var && r.T < .001)) return "Lớp biến đổi phải có bề dày.";
        return null;
    }

    // One-line summary, e.g. "2 lớp ngoài lõi: trên 10 mm, dưới 20 mm".
    public string Summary(bool wall = false, string? core = null)
    {
        var c = string.IsNullOrWhiteSpace(core) ? "lõi kết cấu" : core.Trim().ToLowerInvariant();
        var cm = CoreMat.Length > 0 ? Shown(CoreMat) : "";
        // With no layers, the core name and its material are shown instead of thicknesses.
        if (IsEmpty) return cm.Length > 0 ? $"Chỉ có {c}: {cm}" : $"Chỉ có {c}";
        var n = Rows.Count(r => !r.Core);
        // A named core is written out as such.
        if (!string.IsNullOrWhiteSpace(core) && n > 0)
        {
            var parts = new List<string>();
            if (Above.Any()) parts.Add($"trên {Mm(AboveMm)} mm");
            if (Below.Any()) parts.Add($"dưới {Mm(BelowMm)} mm");
            return $"{n} lớp ngoài {c}: {string.Join(", ", parts)}";
        }
        var p = new List<string>();
        if (Above.Any()) p.Add((wall ? "ngoài " : "trên ") + Mm(AboveMm) + " mm");
        if (Below.Any()) p.Add((wall ? "trong " : "dưới ") + Mm(BelowMm) + " mm");
        return $"{n} lớp ngoài lõi: {string.Join(", ", p)}";
    }

    public static string SummaryOf(object v) => Parse(v).Summary();

    // Supplied by the caller: the display name for a material key; without it the key itself is shown.
    public static Func<string, string>? MatName { get; set; }
    static string Shown(string mat) => MatName?.Invoke(mat) ?? mat;
    // Reads a stored layer value; anything unreadable gives a set with only its core row.
    public static EvnovikLayerSet Parse(object v)
    {
        var s = new EvnovikLayerSet();
        var raw = (v as string ?? "").Trim();
        if (raw.Length > 0)
            try
            {
                using var doc = JsonDocument.Parse(raw);
                var root = doc.RootElement;
                if (root.ValueKind == JsonValueKind.Object)
                {
                    // A missing, fractional or below-2 version reads as 1, and ToJson then writes
                    // no "v" key, so a version-1 value stays version 1 on save.
                    s.V = root.TryGetProperty("v", out var vv) && vv.ValueKind == JsonValueKind.Number
                          && vv.TryGetInt32(out int vi) && vi >= 2 ? vi : 1;
                    if (root.TryGetProperty("ref", out var rf) && rf.ValueKind == JsonValueKind.String && rf.GetString() is "core" or "bottom")
                        s.Ref = rf.GetString()!;
                    if (root.TryGetProperty("rows", out var rows) && rows.ValueKind == JsonValueKind.Array)
                        foreach (var row in rows.EnumerateArray())
                        {
                            if (row.ValueKind != JsonValueKind.Object) continue;
                            if (row.TryGetProperty("core", out var cr) && cr.ValueKind == JsonValueKind.True)
                            {
                                // The core row may carry its material; only the first core row counts.
                                var cm = row.TryGetProperty("mat", out var cmv) && cmv.ValueKind == JsonValueKind.String
                                            ? (cmv.GetString() ?? "").Trim() : "";
                                // Later core rows are skipped, so Above and Below split at the
                                // first core and CoreMat reads its material.
                                if (!s.Rows.Any(q => q.Core)) s.Rows.Add(new() { Core = true, Fn = "", Mat = cm });
                                continue;
                            }
                            var fn = row.TryGetProperty("fn", out var fv) && fv.ValueKind == JsonValueKind.String ? fv.GetString() ?? "" : "";
                            if (!Functions.Any(f => f.Id == fn)) fn = "finish"; // an unknown function reads as finish
                            var mat = row.TryGetProperty("mat", out var mv) && mv.ValueKind == JsonValueKind.String ? (mv.GetString() ?? "").Trim() : "";
                            var t = row.TryGetProperty("t", out var tv) && tv.ValueKind == JsonValueKind.Number ? tv.GetDouble() : 0;
                            if (!double.IsFinite(t) || t < 0) t = 0;
                            var variable = row.TryGetProperty("v", out var va) && va.ValueKind == JsonValueKind.True;
                            // Thickness is clamped to MaxT, and negative or non-finite values
                            // become 0, so a stored 5000 reads as 2000 mm.
                            s.Rows.Add(new() { Fn = fn, Mat = mat, T = Math.Min(MaxT, t), Var = variable });
                        }
                }
            }
            catch { s.Rows.Clear(); } // a value that cannot be read is no layering at all
        if (!s.Rows.Any(r => r.Core)) s.Rows.Add(new() { Core = true, Fn = "" }); // every layered element has its core row
        return s;
    }

    static readonly CultureInfo Vn = CultureInfo.GetCultureInfo("vi-VN");
    /// <summary>
    /// Formatted in vi-VN, so the decimal mark is a comma: 12.5 gives "12,5".
    /// </summary>
    static string Mm(double v) => Math.Round(v, 3).ToString("0.###", Vn);
}
