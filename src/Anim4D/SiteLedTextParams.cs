/*
 * Holds the user-editable settings for 3D text and its LED lighting, and forces them into valid
 * ranges before they are used. SiteTextParam.Normalize cleans the text, sizes and colors, then
 * creates or normalizes its nested SiteLedParam. SiteLedParam.ToProc turns the LED settings into
 * the small JSON node that the viewer geometry carries.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Media;

namespace GalvoFen.Anim4D;

/// <summary>Tham số LED của chữ: chế độ, màu, công suất.</summary>
public sealed class SiteLedParam
{
    public string Mode { get; set; } = "none";
    public string Color { get; set; } = "#ffffff";
    public double Power { get; set; } = 1;
    /// <summary>
    /// JSON properties that have no matching member are kept here, so they are written back out on
    /// serialization.
    /// </summary>
    [System.Text.Json.Serialization.JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }

    public const string None = "none", Face = "face", Edge = "edge", Halo = "halo", Base = "base";
    public static readonly string[] Modes = { None, Face, Edge, Halo, Base };

    public void Normalize()
    {
        // A mode outside the five known values, including null, falls back to none.
        Mode = Modes.Contains(Mode) ? Mode : None;
        Color = SiteRouteBand.NormHex(Color) ?? "#ffffff";
        // A finite power is clamped to 0.2..4 and rounded to two decimals, so 5.678 becomes 4 and
        // 0.333 becomes 0.33. NaN or infinity resets it to 1.
        Power = double.IsFinite(Power) ? Math.Round(Math.Clamp(Power, 0.2, 4), 2) : 1;
    }

    public JsonObject ToProc() => new() { ["mode"] = Mode, ["color"] = Color, ["power"] = Power };
}

/// <summary>Tham số chung của Khối chữ 3D — validate.</summary>
public sealed class SiteTextParam
{
    public string Text { get; set; } = "CÔNG TRƯỜNG XÂY DỰNG";
    public string Font { get; set; } = "Arial";
    public bool Bold { get; set; } = true;
    public bool Italic { get; set; }
    public double H { get; set; } = 0.8;
    public double Depth { get; set; } = 0.1;
    public double Bevel { get; set; } = 0.005;
    public string Face { get; set; } = "#c62828";
    public string Side { get; set; } = "#8e1b1b";
    public SiteLedParam Led { get; set; } = new();
    /// <summary>Chân đế (plinth) hoặc khung (frame) dưới chữ; none: không.</summary>
    public string Stand { get; set; } = "none";
    public double StandH { get; set; } = 0.6;
    public string StandColor { get; set; } = "#bdbdbd";
    [System.Text.Json.Serialization.JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }

    public void Normalize()
    {
        Text = SiteParamKit.CleanText(Text, "CHỮ");
        Font = string.IsNullOrWhiteSpace(Font) ? "Arial" : Font.Trim();
        H = SiteParamKit.Clamp(H, 0.05, 20, 0.8, 3);
        Depth = SiteParamKit.Clamp(Depth, 0.003, 2, 0.1, 3);
        // Depth is clamped first because it bounds the bevel at half the depth: a depth of 0.1
        // allows a bevel of at most 0.05. A non-finite bevel becomes 0.
        Bevel = SiteParamKit.Clamp(Bevel, 0, Depth / 2, 0, 4);
        Face = SiteRouteBand.NormHex(Face) ?? "#c62828";
        // An invalid side color copies the already-normalized face color, which is why Face is
        // handled first.
        Side = SiteRouteBand.NormHex(Side) ?? Face;
        (Led ??= new()).Normalize();
        Stand = Stand is "plinth" or "frame" ? Stand : "none";
        StandH = SiteParamKit.Clamp(StandH, 0, 30, 0.6, 3);
        StandColor = SiteRouteBand.NormHex(StandColor) ?? "#bdbdbd";
    }
}
