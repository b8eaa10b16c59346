using GalvoFen.Coord;

namespace GalvoFen.Terrain;

/// <summary>Một hàng điểm vướng (chỉ hiển thị): số thứ tự <paramref name="no"/>, loại vướng và tọa độ.</summary>
public sealed class TerrainShoreClashRow : TerrainRowBase
{
    public TerrainShoreClashRow(TerrainShoreClash c, int no)
    { No = no.ToString(CoordText.Vn); What = TerrainShoreUi.ClashKind(c.Kind) + " vướng " + TerrainShoreUi.ObsKind(c.Obs);
        // The raw coordinates are kept alongside the 2-decimal text for locating the point in the
        // model.
        X = c.X; Y = c.Y; Z = c.Z; XText = CoordText.F(c.X, 2); YText = CoordText.F(c.Y, 2); ZText = CoordText.F(c.Z, 2); }
    public string No { get; }
    public string What { get; }
    public double X { get; }
    public double Y { get; }
    public double Z { get; }
    public string XText { get; }
    public string YText { get; }
    public string ZText { get; }
}
