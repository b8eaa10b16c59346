using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalvoFen.Evnovik;

/// <summary>
/// One grid-placement mark in project-local metres, identified by a non-empty key.
/// Wire: <c>{"x":m,"y":m,"k":"…"}</c>. Malformed input yields null rather than a failure.
/// </summary>
public sealed record GridAnchor(double X, double Y, string K)
{
    /// <summary>
    /// Coordinates are written unrounded, unlike SlabShape.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["x"] = X,
        ["y"] = Y,
        ["k"] = K,
    };

    public static GridAnchor? FromJson(JsonNode? n)
    {
        if (n is not JsonObject o) return null;
        // A key that is not a string, for example a number, counts as absent and rejects the whole
        // mark.
        var k = o["k"] is JsonValue kv && kv.TryGetValue<string>(out var kk) ? kk : null;
        if (ReadNumber(o["x"]) is not { } x || ReadNumber(o["y"]) is not { } y || string.IsNullOrEmpty(k))
            return null;
        return new GridAnchor(x, y, k!);
    }

    /// <summary>Reads one grid mark from a <c>JsonElement</c>; malformed or absent values
    /// yield null rather than a hard failure.</summary>
    public static GridAnchor? FromJson(System.Text.Json.JsonElement o)
    {
        // Only numeric tokens count; a quoted "1.5" gives null, just as ReadNumber does for the
        // JsonNode form.
        static double? D(System.Text.Json.JsonElement f, string k) =>
            f.TryGetProperty(k, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.Number
            && v.TryGetDouble(out var d) && double.IsFinite(d) ? d : null;
        if (o.ValueKind != System.Text.Json.JsonValueKind.Object)
            return null;
        var k = o.TryGetProperty("k", out var kv) && kv.ValueKind == System.Text.Json.JsonValueKind.String
            ? kv.GetString() : null;
        if (D(o, "x") is not { } x || D(o, "y") is not { } y || string.IsNullOrEmpty(k))
            return null;
        return new GridAnchor(x, y, k!);
    }

    /// <summary>
    /// Requires a finite double, so NaN, infinity and strings all give null.
    /// </summary>
    internal static double? ReadNumber(JsonNode? v) =>
        v is JsonValue sv && sv.TryGetValue<double>(out var d) && double.IsFinite(d) ? d : (double?)null;
}
