/*
 * Reads light fixtures from a rig's extra "lights" JSON array and resolves the values each one
 * emits. LampsOf parses the raw elements into SiteLampDef records. Illuminating keeps only street
 * and flood lamps and appends the crane floodlights. Effective resolves each value by taking a
 * per-item SiteLight override first, then the parsed lamp, then a preset chosen by Default.
 * DefaultRole and RoleOf decide whether an item's lighting is reported as existing or site
 * lighting.
 */
using System.Text.Json;

namespace GalvoFen.Anim4D;

/// <summary>Mẫu đèn đọc từ extra.lights.</summary>
public sealed record SiteLampDef(string Kind, double? W, double? Lm, double[]? Beam, string? Model, double? Tilt);

/// <summary>Tham số phát sáng hiệu lực.</summary>
public sealed record SiteLampEff(string Kind, double W, double Lm, double BeamH, double BeamV, string Model, double? Tilt);

public static class SiteLighting
{
    public static readonly SiteLampDef CraneFlood = new("flood", 400, 40500, new[] { 100.0, 35 }, "Đèn pha LED 400 W", null);
    public const int CraneFloods = 2, CraneBeacons = 3;
    public const double LedWattPerM = 9;

    /// <summary>
    /// Any kind other than "flood" gets the street preset. A flood rated 300 W or more gets the 400
    /// W preset. A lower or null wattage gets the 200 W preset, because the comparison is false for
    /// null.
    /// </summary>
    public static SiteLampEff Default(string kind, double? w) => kind == "flood"
        ? (w >= 300 ? new SiteLampEff("flood", 400, 40500, 100, 35, "Đèn pha LED 400 W", null)
                    : new SiteLampEff("flood", 200, 19000, 80, 30, "Đèn pha LED 200 W", null))
        : new SiteLampEff("street", 140, 14000, 140, 110, "Đèn đường LED 140 W", null);

    public static List<SiteLampDef> LampsOf(RigDocument? rig)
    {
        var lamps = new List<SiteLampDef>();
        // Returns an empty list when the rig, its Extra or the "lights" entry is missing, or when
        // that entry is not an array.
        if (rig?.Extra == null || !rig.Extra.TryGetValue("lights", out var arr) || arr.ValueKind != JsonValueKind.Array) return lamps;
        foreach (var e in arr.EnumerateArray())
        {
            // Returns null for a missing, non-numeric or non-finite property, so Effective can
            // fall back to the preset.
            double? Num(string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number
                && v.TryGetDouble(out var d) && double.IsFinite(d) ? d : null;
            // Array entries that are not objects are skipped.
            if (e.ValueKind != JsonValueKind.Object) continue;
            // A missing or non-string kind defaults to street.
            string kind = e.TryGetProperty("kind", out var k) && k.ValueKind == JsonValueKind.String ? k.GetString()! : "street";
            double[]? beam = null;
            // The beam is kept only when the first two entries are numbers; otherwise it stays
            // null and Effective uses the preset beam.
            if (e.TryGetProperty("beam", out var b) && b.ValueKind == JsonValueKind.Array && b.GetArrayLength() >= 2 && b[0].ValueKind == JsonValueKind.Number && b[1].ValueKind == JsonValueKind.Number && b[0].TryGetDouble(out var bh) && b[1].TryGetDouble(out var bv)) beam = new[] { bh, bv };
            string? model = e.TryGetProperty("model", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() : null;
            double? tilt = null;
            // Tilt is the angle of the "dir" vector below horizontal, asin(-dy/len) in degrees.
            // For example, (1,-1,0) gives a length of √2, asin(0.707) = 45, so the tilt is 45. A
            // zero vector, or one with a horizontal part of 0.001 or less, leaves the tilt null.
            if (e.TryGetProperty("dir", out var dir) && dir.ValueKind == JsonValueKind.Array && dir.GetArrayLength() >= 3
                && dir[0].ValueKind == JsonValueKind.Number && dir[1].ValueKind == JsonValueKind.Number && dir[2].ValueKind == JsonValueKind.Number
                && dir[0].TryGetDouble(out var dx) && dir[1].TryGetDouble(out var dy) && dir[2].TryGetDouble(out var dz))
            { double len = Math.Sqrt(dx * dx + dy * dy + dz * dz); if (len > 1e-9 && Math.Sqrt(dx * dx + dz * dz) > 0.001) tilt = Math.Round(Math.Asin(Math.Clamp(-dy / len, -1, 1)) * 180 / Math.PI, 1); }
            lamps.Add(new SiteLampDef(kind, Num("w"), Num("lm"), beam, model, tilt));
        }
        return lamps;
    }

    /// <summary>Đèn phát sáng mô phỏng; có cẩu thì thêm 2 đèn pha.</summary>
    public static List<SiteLampDef> Illuminating(IReadOnlyList<SiteLampDef> lamps, bool crane)
    {
        var o = lamps.Where(d => d.Kind == "street" || d.Kind == "flood").ToList();
        // With a crane, CraneFloods copies of the same CraneFlood record are appended after the
        // filtered lamps.
        if (crane) for (int i = 0; i < CraneFloods; i++) o.Add(CraneFlood);
        return o;
    }

    /// <summary>Không cẩu và không đèn pha → existing; ngược lại site.</summary>
    public static string DefaultRole(IReadOnlyList<SiteLampDef> lamps, bool crane)
        => (!crane && !lamps.Any(d => d.Kind == "flood")) ? "existing" : "site";

    /// <summary>
    /// Items flagged NoCount are always existing. Otherwise an explicit light role wins over the
    /// default.
    /// </summary>
    public static string RoleOf(SiteItem it, IReadOnlyList<SiteLampDef> lamps, bool crane)
        => it.NoCount ? "existing" : (it.Light?.Role ?? DefaultRole(lamps, crane));

    public static SiteLampEff Effective(SiteLampDef d, SiteLight? L)
    {
        var def = Default(d.Kind, d.W);
        // Each value is resolved in the order override, lamp definition, preset. The preset itself
        // is picked from the lamp's own wattage, not from the override.
        double w = L?.W ?? d.W ?? def.W, lm = L?.Lm ?? d.Lm ?? def.Lm;
        double bh = L?.BeamH ?? d.Beam?[0] ?? def.BeamH, bv = L?.BeamV ?? d.Beam?[1] ?? def.BeamV;
        string model = L?.Model ?? d.Model ?? def.Model;
        // Tilt exists only for flood lamps with a parsed tilt, and only then can the override
        // replace it. Street lamps always get null.
        double? tilt = d.Kind == "flood" && d.Tilt.HasValue ? L?.Tilt ?? d.Tilt : null;
        return new SiteLampEff(d.Kind, w, lm, bh, bv, model, tilt);
    }

    /// <summary>
    /// Formats with the shared Vn culture. A dec of 0 uses N0; otherwise it uses N plus the digit
    /// count.
    /// </summary>
    public static string N(double v, int dec = 0) => v.ToString(dec == 0 ? "N0" : "N" + dec, AnimNumConverter.Vn);
}
