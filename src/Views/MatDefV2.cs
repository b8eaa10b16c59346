/*
 * Init-only material record that both the v1 and v2 readers in MatSchemaV2 fill; any property a
 * reader does not set keeps the default shown here.
 */
namespace GalvoFen.Views;

internal sealed class MatDefV2
{
    public int Transparency { get; init; }
    public double Metallic { get; init; }
    public double Transmission { get; init; }
    public double EmissiveStrength { get; init; }
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Class { get; init; } = "generic";
    public string Lib { get; init; } = "";
    public string Color { get; init; } = "#9e9e9e";
    public string ShadedColor { get; init; } = "#9e9e9e";
    public double Opacity { get; init; } = 1.0;
    public double Roughness { get; init; } = 0.8;
    /// <summary>
    /// The default linear factor 0.34 encodes through LinearToHex to 158 per channel, i.e.
    /// "#9e9e9e", so it agrees with the default Color and ShadedColor.
    /// </summary>
    public double[] BaseColorFactor { get; init; } = new[] { .34, .34, .34, 1.0 };
    public double[] TileSize { get; init; } = new[] { 1.0, 1.0 };
    public string BaseColorTexture { get; init; } = "";
    public string NormalTexture { get; init; } = "";
    public string CutPattern { get; init; } = "auto";
    public List<string> TextureRefs { get; init; } = new();
}
