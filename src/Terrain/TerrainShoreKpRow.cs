using GalvoFen.Coord;

namespace GalvoFen.Terrain;

/// <summary>Một hàng cột chống ở bảng cột (trái mô hình): tọa độ, cọc đỡ và các thanh được đỡ.</summary>
public sealed class TerrainShoreKpRow : TerrainRowBase
{
    private string _x, _y;
    public TerrainShoreKpRow(TerrainShoreKp k, TerrainShoreKpInfo? ki)
    {
        // The originals are formatted to 3 decimals, the same as the cells, so an untouched cell
        // compares equal.
        Id = k.Id; XOrig = _x = CoordText.F(k.P[0], 3); YOrig = _y = CoordText.F(k.P[1], 3);
        // With no info, the pile column is empty; with info but no pile, it reads as a temporary
        // pile.
        PileText = ki == null ? "" : ki.Pile != null ? "cọc " + ki.Pile : "cọc biện pháp";
        SupText = ki == null ? "" : ki.Sup.Count == 0 ? "chưa đỡ thanh nào" : string.Join(", ", ki.Sup);
    }
    /// <summary>Hàng thêm tay: ô tọa độ trống, chưa có cọc và thanh được đỡ.</summary>
    public TerrainShoreKpRow(string id) { Id = id; _x = _y = ""; XOrig = YOrig = "\x01"; PileText = ""; SupText = ""; }
    public string Id { get; }
    public string XText { get => _x; set => Set(ref _x, value ?? "", nameof(XText)); }
    public string YText { get => _y; set => Set(ref _y, value ?? "", nameof(YText)); }
    public string XOrig { get; }
    public string YOrig { get; }
    public string PileText { get; }
    public string SupText { get; }
}
