using GalvoFen.Coord;

namespace GalvoFen.Terrain;

/// <summary>Một hàng bảng khối lượng (chỉ hiển thị); hàng chi tiết từng cấu kiện thụt đầu, hàng tổng có khối lượng thép in đậm.</summary>
public sealed class TerrainShoreQtyRow : TerrainRowBase
{
    public TerrainShoreQtyRow(TerrainShoreQty q, bool piece)
    { Item = (piece ? "    " : "") + q.Item; Qty = q.Qty; Unit = q.Unit; T = q.T;
        Note = string.IsNullOrWhiteSpace(q.Note) ? null : q.Note;
        // Only the units m and m³ get two decimals; counts and other units are shown as whole
        // numbers.
        QtyText = q.Unit is "m" or "m³" ? CoordText.F(q.Qty, 2) : CoordText.F(q.Qty, 0);
        TText = q.T > 0 ? CoordText.F(q.T, 2) : "";
        // Only total rows that carry steel weight are bold.
        Bold = !piece && q.T > 0; }
    public string Item { get; }
    public double Qty { get; }
    public string Unit { get; }
    public double T { get; }
    public string? Note { get; }
    public string QtyText { get; }
    public string TText { get; }
}
