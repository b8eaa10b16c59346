using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;


namespace GalvoFen.Terrain;

// -----------------------------------------------------------------------
// A design area / platform extracted from the model.
// -----------------------------------------------------------------------
public sealed class TerrainArea
{
    public string Id        { get; set; } = "";   // upsert key; "" = new
    public string Name      { get; set; } = "";
    public string Kind      { get; set; } = "grade";  // grade | embankment | cut
    public double Level     { get; set; }             // finished elevation, m
    public double? Coef     { get; set; }             // marking inclination k
    public double Thick     { get; set; }             // layer thickness below grade, m
    public string? Color    { get; set; }             // "#RRGGBB"
    /// <summary>
    /// Each point is a two-element array; the ring is not validated here, so empty or short arrays
    /// pass through.
    /// </summary>
    public List<double[]> Poly { get; set; } = new();// [[x,y],…] ring

    // Marking inclination slope:
    public double MCut  { get; set; } = 1.0;  // выемка M=1
    /// <summary>
    /// Default fill slope is flatter than cut slope (1.5 against 1.0), so with equal height an
    /// embankment footprint spreads wider than a cut.
    /// </summary>
    public double MFill { get; set; } = 1.5;  // насыпь M=1.5
    public double K     { get; set; } = 0.95;

    /// <summary>
    /// Derived from Kind, so it is left out of JSON; only Kind is stored and read back, and the
    /// flag cannot disagree with it.
    /// </summary>
    [JsonIgnore]
    public bool IsGrade => Kind == "grade";

    // Task metadata: set when this grade was applied from a schedule row.
    // null TaskRef = no schedule link.
    public string? TaskRef     { get; set; }
    /// <summary>
    /// Name, start and finish are only meaningful while TaskRef is set.
    /// </summary>
    public string? TaskName    { get; set; }
    public double? TaskStart   { get; set; }
    public double? TaskFinish  { get; set; }
}

// -----------------------------------------------------------------------
// One layer of a borehole log.
// -----------------------------------------------------------------------
public sealed class TerrainHoleRow
{
    public string Layer     { get; set; } = "";
    /// <summary>
    /// Depth of the layer's base, measured downward.
    /// </summary>
    public double Bottom    { get; set; }
}
