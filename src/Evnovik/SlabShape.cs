using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalvoFen.Evnovik;

/// <summary>
/// A slab's footprint as a polyline. Points are model coordinates in metres; each line
/// joins two points by their index in <see cref="Points"/>.
/// </summary>
public sealed record SlabShape
{
    /// <summary>
    /// Each point is (X, Y, Z); Z is the height, and a two-element point on the wire reads as Z =
    /// 0.
    /// </summary>
    public IReadOnlyList<(double X, double Y, double Z)> Points { get; init; } = [];
    /// <summary>
    /// Indices refer to Points; FromJson keeps only pairs inside its range with distinct ends.
    /// </summary>
    public IReadOnlyList<(int From, int To)> Lines { get; init; } = [];

    /// <summary>
    /// Rounds to nine decimals (nanometres in metres), which keeps the JSON short and removes float
    /// noise such as 1.0000000000000002.
    /// </summary>
    private static double R9(double v) => Math.Round(v, 9);

    /// <summary>No lines and every point at zero height.</summary>
    public bool IsFlat => Lines.Count == 0 && Points.All(p => Math.Abs(p.Z) < 1e-9);

    /// <summary>
    /// An empty shape reports 0 for both bounds rather than throwing from Min or Max.
    /// </summary>
    public double ZMin => Points.Count == 0 ? 0d : Points.Min(p => p.Z);
    public double ZMax => Points.Count == 0 ? 0d : Points.Max(p => p.Z);

    /// <summary>Record equality over the lists is reference-based — overridden explicitly.</summary>
    public bool Equals(SlabShape? o) => o is not null
        && Points.SequenceEqual(o.Points) && Lines.SequenceEqual(o.Lines);

    /// <summary>
    /// Uses only the counts, so shapes that are equal by sequence always hash alike; shapes with
    /// the same counts collide.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Points.Count, Lines.Count);

    /// <summary>Wire shape: <c>{"p":[[x,y,z],…],"l":[[from,to],…]}</c>.</summary>
    public JsonObject ToJson() => new()
    {
        ["p"] = new JsonArray(Points.Select(p => (JsonNode)new JsonArray(R9(p.X), R9(p.Y), R9(p.Z))).ToArray()),
        ["l"] = new JsonArray(Lines.Select(l => (JsonNode)new JsonArray((JsonNode)l.From, (JsonNode)l.To)).ToArray()),
    };

    /// <summary>Leniently parses the wire shape; null on anything not recoverable.</summary>
    public static SlabShape? FromJson(JsonNode? n)
    {
        // Without a point array there is nothing to hang lines on, so the whole shape is rejected.
        if (n is not JsonObject o || o["p"] is not JsonArray p) return null;
        var pts = new List<(double X, double Y, double Z)>();
        foreach (var a in p.OfType<JsonArray>())
            if (a.Count >= 2 && ReadNumber(a[0]) is { } x && ReadNumber(a[1]) is { } y)
                pts.Add((x, y, a.Count > 2 ? ReadNumber(a[2]) ?? 0d : 0d));

        var lines = new List<(int From, int To)>();
        // A missing or malformed line array gives an outline with no lines, not a failure.
        if (o["l"] is JsonArray lj)
            foreach (var a in lj.OfType<JsonArray>())
                if (a.Count >= 2 && ReadNumber(a[0]) is { } f && ReadNumber(a[1]) is { } t
                    && (int)f != (int)t && f >= 0 && t >= 0 && f < pts.Count && t < pts.Count)
                    lines.Add(((int)f, (int)t));
        // Indices are truncated, so 1.7 reads as 1, and a pair that truncates to the same point is
        // dropped.
        return pts.Count == 0 ? null : new SlabShape { Points = pts, Lines = lines };
    }

    /// <summary>Maps every XY vertex, Z preserved, R9.</summary>
    public SlabShape Map(Func<(double X, double Y), (double X, double Y)> f) =>
        this with { Points = Points.Select(p => { var (x, y) = f((p.X, p.Y)); return (R9(x), R9(y), p.Z); }).ToList() };

    /// <summary>
    /// Non-finite doubles give null, so NaN or infinity never enter Points.
    /// </summary>
    internal static double? ReadNumber(JsonNode? x)
    {
        if (x is not JsonValue v) return null;
        if (v.TryGetValue<double>(out var d)) return double.IsFinite(d) ? d : null;
        if (v.TryGetValue<int>(out var i)) return i;
        if (v.TryGetValue<long>(out var l)) return l;
        return null;
    }
}
