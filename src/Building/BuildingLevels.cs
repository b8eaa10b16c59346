using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GalvoFen.Building;

/// <summary>Building dimension - mirrors frontend src/types/dimension.ts. Stored only in the
/// Building / IfcBuildingStorey DataBin Items (local to this ifc).</summary>
public sealed class BuildingLevel
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Elevation in the same client space as the other coordinates; IfcElev keeps the raw IFC value
    /// beside it.
    /// </summary>
    public double Elev { get; set; }
    public string? Ifc { get; set; }
    // Original IFC storey elevation (IfcBuildingStorey.Elevation.Value, model units).
    // Lets the pad compute the exact IFC->client-space offset from the payload itself,
    // even when the IFC storey has a different Name than the client Building level.
    public double? IfcElev { get; set; }
    /// <summary>
    /// The optional X0..Y1 extents are nullable so missing values are left out, not written as 0.
    /// </summary>
    public double? X0 { get; set; }
    public double? X1 { get; set; }
    public double? Y0 { get; set; }
    public double? Y1 { get; set; }
    public List<string>? Ul { get; set; }
}

public sealed class BuildingGrid
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public double X1 { get; set; }
    public double Y1 { get; set; }
    public double X2 { get; set; }
    public double Y2 { get; set; }
    public double? Z0 { get; set; }
    public double? Z1 { get; set; }
    public string? Ifc { get; set; }
    public List<string>? Ul { get; set; }
    /// <summary>
    /// Derived from the plan endpoints and never serialized; example: (0,0) to (3,4) gives 5.
    /// </summary>
    [JsonIgnore] public double Length => System.Math.Sqrt((X2 - X1) * (X2 - X1) + (Y2 - Y1) * (Y2 - Y1));
}

/// <summary>Per-building-view geometry extension (DataBin Items "BuildingGridExt"/"BuildingLevelExt"):
/// view-specific display ends + enabled state. Keyed by stable grid/level Id; absent entries
/// render like the base model. 2D views work in model-local coords, same as plan ends.</summary>
public sealed class BuildingViewExt
{
    /// <summary>
    /// Short keys G and L map grid and level Ids to their overrides; a null map means no overrides
    /// of that kind.
    /// </summary>
    public System.Collections.Generic.Dictionary<string, BuildingGridExt>? G { get; set; }
    public System.Collections.Generic.Dictionary<string, BuildingLevelExt>? L { get; set; }
}

public sealed class BuildingGridExt
{
    /// <summary>
    /// Every field is nullable; null means use the base model value, not zero.
    /// </summary>
    public double? Da { get; set; }
    public double? Db { get; set; }
    public double? Z0 { get; set; }   // height override base
    public double? Z1 { get; set; }   // height override top
    public double? Na { get; set; }   // plan/elevation start
    public double? Nb { get; set; }   // plan/elevation end
    public double? B0 { get; set; }   // 0/1 bubble ends display
    /// <summary>
    /// Stored as a double flag; only 0 disables the grid in this view.
    /// </summary>
    public double? N1 { get; set; }   // 0 = disable in this view
}

public sealed class BuildingLevelExt
{
    public double? U0 { get; set; }   // plan extent start
    public double? U1 { get; set; }   // plan extent end
    public double? H0 { get; set; }   // 0/1 tag ends display
    /// <summary>
    /// As for grids, only 0 disables the level; null keeps it shown.
    /// </summary>
    public double? N1 { get; set; }   // 0 = disable in this view
}
