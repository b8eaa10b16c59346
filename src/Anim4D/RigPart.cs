/*
 * Holds the JSON data for one moving part of a rig: its joint type, axes, pivot, limits and
 * display settings. Any JSON keys without a matching property land in Extra. The computed
 * properties read a few numbers and an "extend" link out of Extra. ExtendSpan and RangeAt follow
 * that link to a jib or mast part in the RigDocument and widen a lo..hi range by that part's step
 * count times its repeat pitch. Small companion records for show overrides, element references,
 * points and issues follow.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalvoFen.Anim4D;

// Một bộ phận chuyển động của rig
public sealed class RigPart
{
    public string Id { get; set; } = "";
    public string Name { get; set; }
    public string Parent { get; set; }
    public string Node { get; set; }
    /// <summary>
    /// Defaults to "fixed"; the extend helpers below only match target parts whose Joint is exactly
    /// "jib" or "mast".
    /// </summary>
    public string Joint { get; set; } = "fixed";
    public double[] Axis { get; set; }
    public string AxisSource { get; set; }
    public double[] AxisImported { get; set; }
    public string AxisImportedSource { get; set; }
    public double[] Pivot { get; set; }
    public double[] Center { get; set; }
    public double[] AxisPicked { get; set; }
    public double[] CenterPicked { get; set; }
    /// <summary>
    /// When this part is a jib or mast target, Min and Max are read as step counts, and the extend
    /// helpers substitute defaults when they are null.
    /// </summary>
    public double? Min { get; set; }
    public double? Max { get; set; }
    public bool? LimitsAuto { get; set; }
    public double Init { get; set; }
    public bool Invert { get; set; }
    public int Triangles { get; set; }
    public RigBox Bbox { get; set; }
    public string Source { get; set; }
    public double? Radius { get; set; }
    public double[] SteerAxis { get; set; }
    public bool? Lap { get; set; }
    public string Step { get; set; }
    public int? Order { get; set; }
    public List<RigElementRef> Elements { get; set; }
    public RigShow Show { get; set; }

    /// <summary>
    /// Collects every JSON property that has no matching member; it can stay null, so each reader
    /// below checks for null first.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement> Extra { get; set; }

    // bước lặp của đoạn (thân tháp, cần trục)
    [JsonIgnore]
    public double? RepeatPitch => NumExtra("pitch") is double pitch && pitch > 0.01 ? pitch : null;

    /// <summary>
    /// Only a height0 above 0.05 counts; a missing, non-numeric or smaller value gives null.
    /// </summary>
    [JsonIgnore]
    public double? TreeHeight0 => NumExtra("height0") is double height && height > 0.05 ? height : null;

    /// <summary>
    /// Falls back to the bounding box top (Y) when height0 is absent; e.g. Bbox.Max = [2, 3.5, 1]
    /// gives 3.5, and a box top of 0.05 or less gives 1.
    /// </summary>
    public double TreeHeightOrBox()
    {
        if (TreeHeight0 is double height) return height;
        double[] max = Bbox?.Max;
        if (max != null && max.Length >= 3 && max[1] > 0.05) return max[1];
        return 1;
    }

    /// <summary>
    /// Same pattern as the pitch and height readers, with a 0.01 threshold.
    /// </summary>
    [JsonIgnore]
    public double? JibLength0 => NumExtra("length0") is double length && length > 0.01 ? length : null;

    // "extend": { "part": id, "side": -1 | 1 }
    [JsonIgnore]
    public (string, int)? ExtendRef
    {
        get
        {
            // "extend" must be a JSON object whose "part" is a non-empty string; anything else
            // yields null.
            if (Extra == null || !Extra.TryGetValue("extend", out var ext) || ext.ValueKind != JsonValueKind.Object)
                return null;
            if (!ext.TryGetProperty("part", out var part) || part.ValueKind != JsonValueKind.String || string.IsNullOrEmpty(part.GetString()))
                return null;
            // Side is -1 only for a numeric "side" below zero; a missing, non-numeric, zero or
            // positive value all give 1.
            int side = ext.TryGetProperty("side", out var s) && s.ValueKind == JsonValueKind.Number && s.GetDouble() < 0 ? -1 : 1;
            return (part.GetString(), side);
        }
    }

    /// <summary>
    /// Returns null when the key is missing, holds a non-number, or holds a number that is not
    /// finite.
    /// </summary>
    double? NumExtra(string key)
    {
        if (Extra == null || !Extra.TryGetValue(key, out var value) || value.ValueKind != JsonValueKind.Number)
            return null;
        double d = value.GetDouble();
        return double.IsFinite(d) ? d : null;
    }

    /// <summary>
    /// Returns the full possible extension as (low offset, high offset). Example: mast target with
    /// pitch 3, Max null (defaults to 20), side 1 gives (0, 60). A negative count is clamped to 0.
    /// </summary>
    public (double, double) ExtendSpan(RigDocument rig)
    {
        if (ExtendRef is not { } ext || ext.Item1 == null || rig == null) return (0, 0);
        string id = ext.Item1;
        int side = ext.Item2;
        RigPart target = rig.Parts.Find(q => q.Id == id && (q.Joint == "jib" || q.Joint == "mast"));
        if (target?.RepeatPitch is not double pitch) return (0, 0);
        double count = target.Max ?? (target.Joint == "mast" ? 20 : 8);
        // Invert mirrors which end of the range the extension is applied to.
        if (Invert) side = -side;
        if (side <= 0) return (-Math.Max(0, count) * pitch, 0);
        return (0, Math.Max(0, count) * pitch);
    }

    /// <summary>
    /// Like ExtendSpan, but uses the target's current step: refValue if finite, otherwise its Init,
    /// rounded and clamped to the whole steps between Min and Max. Example: jib, pitch 2, limits
    /// null (-1..8), refValue 3.6 gives 4 steps, so side 1 returns (lo, hi + 8). A jib at -1 steps
    /// shrinks the range instead.
    /// </summary>
    public (double, double) RangeAt(RigDocument rig, double lo, double hi, double? refValue)
    {
        if (ExtendRef is not { } ext || ext.Item1 == null || rig == null) return (lo, hi);
        string id = ext.Item1;
        int side = ext.Item2;
        RigPart target = rig.Parts.Find(q => q.Id == id && (q.Joint == "jib" || q.Joint == "mast"));
        if (target?.RepeatPitch is not double pitch) return (lo, hi);
        double min = target.Min ?? (target.Joint == "mast" ? 0 : -1);
        double max = target.Max ?? (target.Joint == "mast" ? 20 : 8);
        // Ceiling/floor keep only whole steps inside the limits. Lifting highStep to at least
        // lowStep stops Math.Clamp from throwing when no whole step fits; e.g. limits 0.5..0.7
        // give 1..0, which becomes 1..1.
        double lowStep = Math.Ceiling(Math.Min(min, max));
        double highStep = Math.Max(lowStep, Math.Floor(Math.Max(min, max)));
        double value = refValue is double r && double.IsFinite(r) ? r : target.Init;
        double steps = Math.Clamp(Math.Round(value), lowStep, highStep);
        if (Invert) side = -side;
        if (side <= 0) return (lo - steps * pitch, hi);
        return (lo, hi + steps * pitch);
    }

    /// <summary>
    /// Unlike the helpers above, this finds the referenced part with any joint type and then tests
    /// for "mast"; a null rig gives false.
    /// </summary>
    public bool ExtendByMast(RigDocument rig)
    {
        if (ExtendRef is not { } ext || ext.Item1 == null) return false;
        string id = ext.Item1;
        return rig?.Parts.Find(q => q.Id == id)?.Joint == "mast";
    }
}

public sealed class RigShow
{
    public string Joint { get; set; } = "";
    public double? Min { get; set; }
    public double? Max { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement> Extra { get; set; }
}

public sealed class RigElementRef
{
    public int Id { get; set; }
    public string Guid { get; set; }
    public string Name { get; set; }
}

public sealed class RigPoint
{
    public string Id { get; set; } = "";
    public string Role { get; set; }
    public string Parent { get; set; }
    public string Node { get; set; }
    public double[] Pos { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement> Extra { get; set; }
}

public sealed class RigIssue
{
    public string Part { get; set; }
    /// <summary>
    /// New issues default to the "info" level with empty code and message.
    /// </summary>
    public string Level { get; set; } = "info";
    public string Code { get; set; } = "";
    public string Msg { get; set; } = "";
}
