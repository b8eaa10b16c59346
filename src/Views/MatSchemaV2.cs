/*
 * Turns material JSON into MatDefV2 objects from two layouts: Read takes the v2 object with
 * pbrMetallicRoughness and an extensions block, ReadV1 the compact v1 object. ReadLibrary picks
 * the reader from the library's v field and drops entries either reader rejects, and ReadProject
 * feeds it the document PlanStore returns for its key. Colors move between sRGB hex strings and
 * linear factors through HexToLinear and LinearToHex.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using GalvoFen.Plan;

namespace GalvoFen.Views;

internal static class MatSchemaV2
{
    public const string Schema = "innomat/2";

    public static MatDefV2? Read(JsonObject? d)
    {
        if (d is null) return null;
        var id = Str(d["id"]);
        var name = Str(d["name"]);
        // id and name are required; without either the material is rejected, which MatLibStore
        // relies on to refuse or skip an entry.
        if (id.Length == 0 || name.Length == 0) return null;
        var pbr = d["pbrMetallicRoughness"] as JsonObject;
        var ext = d["extensions"] as JsonObject;
        var ino = ext?["BELTARIX_material"] as JsonObject;
        var shd = ino?["shaded"] as JsonObject;
        var map = ino?["mapping"] as JsonObject;
        var cut = ino?["cut"] as JsonObject;
        // Fewer than four numbers falls back to the grey default; longer arrays are kept whole.
        var bcf = Nums(pbr?["baseColorFactor"], 4) ?? new[] { .34, .34, .34, 1.0 };
        var refs = new List<string>();
        // Collects texture refs from six slots, without duplicates and in order of first
        // appearance.
        void AddRef(JsonNode? t) { var v = Str((t as JsonObject)?["ref"]); if (v.Length > 0 && !refs.Contains(v)) refs.Add(v); }
        AddRef(pbr?["baseColorTexture"]); AddRef(d["normalTexture"]); AddRef(d["occlusionTexture"]);
        AddRef(ino?["roughnessTexture"]); AddRef(ino?["metallicTexture"]); AddRef(ino?["armTexture"]);
        var color = Str(ino?["color"]);
        // A hex color counts only at exactly seven characters, else it is derived from the base
        // factor via LinearToHex; transparency uses banker's rounding (2.5 gives 2), and opacity
        // defaults to the factor's fourth entry.
        var m = new MatDefV2
        {
            Id = id, Name = name, Class = Str(d["class"]) is { Length: > 0 } c ? c : "generic", Lib = Str(d["lib"]),
            Color = color.Length == 7 ? color : LinearToHex(bcf),
            ShadedColor = Str(shd?["color"]) is { Length: 7 } sc ? sc : (color.Length == 7 ? color : LinearToHex(bcf)),
            Transparency = (int)Math.Round(Num(shd?["transparency"], 0)),
            Opacity = Num(ino?["opacity"], bcf.Length > 3 ? bcf[3] : 1),
            Metallic = Num(pbr?["metallicFactor"], 0), Roughness = Num(pbr?["roughnessFactor"], 0.8),
            BaseColorFactor = bcf, TileSize = Nums(map?["size"], 2) ?? new[] { 1.0, 1.0 },
            BaseColorTexture = Str((pbr?["baseColorTexture"] as JsonObject)?["ref"]),
            NormalTexture = Str((d["normalTexture"] as JsonObject)?["ref"]),
            CutPattern = Str((cut?["fg"] as JsonObject)?["pat"]) is { Length: > 0 } p ? p : "auto",
            Transmission = Num((ext?["KHR_materials_transmission"] as JsonObject)?["transmissionFactor"], 0),
            EmissiveStrength = Num((ext?["KHR_materials_emissive_strength"] as JsonObject)?["emissiveStrength"], 0),
            TextureRefs = refs,
        };
        return m;
    }

    public static List<MatDefV2> ReadLibrary(string? json)
    {
        var list = new List<MatDefV2>();
        if (string.IsNullOrWhiteSpace(json)) return list;
        JsonObject? lib;
        // Unparseable JSON yields an empty list instead of throwing.
        try { lib = JsonNode.Parse(json) as JsonObject; } catch { return list; }
        if (lib?["mats"] is not JsonArray arr) return list;
        // Only an integer v of 2 selects Read; any other or missing v reads every entry as v1.
        bool v2 = lib["v"] is JsonValue jv && jv.TryGetValue<int>(out var lv) && lv == 2;
        foreach (var node in arr)
            if (node is JsonObject m && (v2 ? Read(m) : ReadV1(m)) is { } mat) list.Add(mat);
        return list;
    }

    public static List<MatDefV2> ReadProject() => ReadLibrary(PlanStore.Doc("beltarixMat@"));

    private static MatDefV2? ReadV1(JsonObject m)
    {
        var id = Str(m["id"]);
        var name = Str(m["name"]);
        if (id.Length == 0 || name.Length == 0) return null;
        var g = m["g"] as JsonObject;
        var a = m["a"] as JsonObject;
        // A color that is not exactly seven characters falls back to grey, which keeps
        // HexToLinear's fixed offsets in range.
        var color = Str(a?["color"]) is { Length: 7 } c ? c : "#9e9e9e";
        var op = Num(a?["opacity"], 1);
        var lin = HexToLinear(color);
        // The v1 layout keeps sRGB hex, so the linear base factor is computed from it with the v1
        // opacity as alpha; texture refs, transmission and emissive strength keep their defaults.
        return new MatDefV2
        {
            Id = id,
            Name = name,
            Class = Str(m["cls"]) is { Length: > 0 } cls ? cls : "generic",
            Lib = Str(m["lib"]),
            Color = color,
            ShadedColor = Str(g?["shade"]) is { Length: 7 } shade ? shade : color,
            Transparency = (int)Math.Round(Num(g?["tr"], 0)),
            Opacity = op,
            Metallic = Num(a?["metal"], 0),
            Roughness = Num(a?["rough"], 0.8),
            BaseColorFactor = [lin[0], lin[1], lin[2], op],
            TileSize = Nums(a?["size"], 2) ?? new[] { 1.0, 1.0 },
            BaseColorTexture = Str(a?["map"]),
            NormalTexture = Str(a?["normal"]),
            CutPattern = Str((g?["cfg"] as JsonObject)?["pat"]) is { Length: > 0 } p ? p : "auto",
        };
    }

    /// <summary>
    /// Anything other than a string value reads as empty.
    /// </summary>
    private static string Str(JsonNode? n) => (n as JsonValue)?.TryGetValue<string>(out var s) == true ? s : "";

    /// <summary>
    /// Missing, non-numeric, NaN or infinite values give the default d.
    /// </summary>
    private static double Num(JsonNode? n, double d) =>
        (n as JsonValue)?.TryGetValue<double>(out var v) == true && double.IsFinite(v) ? v : d;

    private static double[]? Nums(JsonNode? n, int min)
    {
        if (n is not JsonArray a || a.Count < min) return null;
        var o = new double[a.Count];
        // Entries that are not finite numbers become 0.
        for (int i = 0; i < a.Count; i++) o[i] = Num(a[i], 0);
        return o;
    }

    public static double[] HexToLinear(string hex)
    {
        var o = new double[3];
        for (int i = 0; i < 3; i++)
        {
            // Reads the channel pairs at offsets 1, 3 and 5, so a leading # is assumed; an
            // unparsable pair counts as 0.
            double s = int.TryParse(hex.Substring(1 + i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int n) ? n / 255.0 : 0;
            // sRGB decoding, e.g. "#808080": 128/255 ≈ 0.502 is above 0.04045, so
            // ((0.502+0.055)/1.055)^2.4 ≈ 0.216.
            o[i] = s <= 0.04045 ? s / 12.92 : Math.Pow((s + 0.055) / 1.055, 2.4);
        }
        return o;
    }

    public static string LinearToHex(double[] v)
    {
        var sb = new StringBuilder("#");
        for (int i = 0; i < 3; i++)
        {
            // Channels are clamped to 0..1 and missing ones count as 0.
            double c = Math.Clamp(i < v.Length ? v[i] : 0, 0, 1);
            double s = c <= 0.0031308 ? c * 12.92 : 1.055 * Math.Pow(c, 1 / 2.4) - 0.055;
            // Encoded values are rounded to two lowercase hex digits, e.g. 0.216 encodes to about
            // 0.502, times 255 rounds to 128, giving "80".
            sb.Append(((int)Math.Round(s * 255)).ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }
}
