using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalvoFen.Evnovik;

/// <summary>
/// Per-edge roof override; a null field keeps the default.
/// <c>Slope</c> is rise over run in [tan 0.5°, tan 80°]; <c>Overhang</c> in metres [0, 5].
/// JSON: {"d":0|1,"s":slope,"o":m}, absent keys for unset fields.
/// </summary>
public sealed record RoofEdge
{
    /// <summary>
    /// These are tan 0.5° and tan 80° written as literal ratios; a slope of 1.0 means 45°.
    /// </summary>
    public const double SlopeMin = 0.00872686779075879, SlopeMax = 5.671281819617707, OverMax = 5d;

    /// <summary>
    /// Has all three fields null, so it is also what FromJson returns for a non-object.
    /// </summary>
    public static readonly RoofEdge Default = new();

    public RoofEdge() { }
    /// <summary>Đua mái và định dốc; null = theo mặc định.</summary>
    public RoofEdge(double? overhang, bool? defines) { Overhang = overhang; Defines = defines; }

    public bool? Defines { get; init; }
    public double? Slope { get; init; }
    public double? Overhang { get; init; }

    public bool IsDefault => Defines is null && Slope is null && Overhang is null;

    public JsonObject ToJson()
    {
        var json = new JsonObject();
        // Written as 1 or 0, not true or false; ReadNumber accepts either form.
        if (Defines is { } d) json["d"] = d ? 1 : 0;
        // Slope keeps twelve decimals so that the limits, which are given to about fifteen,
        // survive the round trip within the 1e-12 tolerance in FromJson.
        if (Slope is { } s) json["s"] = Math.Round(s, 12);
        if (Overhang is { } o) json["o"] = Math.Round(o, 9);
        return json;
    }

    /// <summary>Parses and validates; malformed or out-of-range values are dropped.</summary>
    public static RoofEdge FromJson(JsonNode? n)
    {
        if (n is not JsonObject o) return Default;
        var d = ReadNumber(o["d"]);
        var s = ReadNumber(o["s"]);
        var ov = ReadNumber(o["o"]);
        return new RoofEdge
        {
            Defines = d is { } dv ? dv != 0 : null,
            Slope = s is { } sv && sv >= SlopeMin - 1e-12 && sv <= SlopeMax + 1e-12 ? sv : null,
            Overhang = ov is { } ov2 && ov2 >= 0 && ov2 <= OverMax ? ov2 : null,
        };
    }

    internal static double? ReadNumber(JsonNode? x)
    {
        if (x is not JsonValue v) return null;
        if (v.TryGetValue<double>(out var d)) return double.IsFinite(d) ? d : null;
        if (v.TryGetValue<int>(out var i)) return i;
        if (v.TryGetValue<long>(out var l)) return l;
        // A JSON bool is read as 1 or 0, so both "d":true and "d":1 parse to Defines = true.
        if (v.TryGetValue<bool>(out var b)) return b ? 1d : 0d;
        return null;
    }
}
