/*
 * Holds one shoring member as editable text cells for a grid. The first constructor formats a
 * model member, taking length and angle from the info object when given and otherwise deriving
 * them from the end points; the second makes a blank manual row. Each coordinate and segment cell
 * keeps an Orig copy taken at construction, so comparing Text with Orig shows whether the user
 * edited it. Combo-backed K and LayerKey ignore null, while text cells turn null into an empty
 * string.
 */
using System.Globalization;
using GalvoFen.Coord;

namespace GalvoFen.Terrain;

/// <summary>Một hàng thanh chống ở bảng thanh chống (trái mô hình); hàng thêm tay có các ô trống.</summary>
public sealed class TerrainShoreMemRow : TerrainRowBase
{
    private string _k;
    private string _lv;
    private string _layer;
    private string _jack;
    private string _xa, _ya, _xb, _yb, _seg;
    public TerrainShoreMemRow(TerrainShoreMember m, TerrainShoreMemberInfo? mi)
    {
        // Level indices are zero-based in the model and shown one-based, so Lv {0, 2} becomes "1;
        // 3"; a null list gives an empty cell.
        Id = m.Id; _k = m.K; _lv = m.Lv == null ? "" : string.Join("; ", m.Lv.Select(i => (i + 1).ToString(CultureInfo.InvariantCulture)));
        _layer = m.Layer == 1 ? "1" : "0"; _jack = m.Jack ?? "";
        // Without info the length is the plan distance between A and B, e.g. A(0,0) and B(3,4)
        // give 5.
        double len = mi?.Len ?? Math.Sqrt(Math.Pow(m.B[0] - m.A[0], 2) + Math.Pow(m.B[1] - m.A[1], 2));
        // The angle is folded into [0, 180) so both directions of a member agree: direction
        // (-1,-1) gives atan2 -135°, % 180 keeps -135, and +180 then % 180 gives 45.
        double ang = mi?.Ang ?? ((Math.Atan2(m.B[1] - m.A[1], m.B[0] - m.A[0]) * 180 / Math.PI % 180) + 180) % 180;
        LenText = CoordText.F(len, 2); AngText = CoordText.F(ang, 1);
        _xa = CoordText.F(m.A[0], 3); _ya = CoordText.F(m.A[1], 3); _xb = CoordText.F(m.B[0], 3); _yb = CoordText.F(m.B[1], 3);
        XaOrig = _xa; YaOrig = _ya; XbOrig = _xb; YbOrig = _yb;
        _seg = m.Seg?.ToString("0.##", CoordText.Vn) ?? ""; SegOrig = _seg;
    }
    /// <summary>Hàng thêm tay: loại thanh chống, các ô trống; giá trị gốc là ký tự đánh dấu "\x01" (khác mọi giá trị nhập).</summary>
    public TerrainShoreMemRow(string id) { Id = id; _k = "strut"; _lv = ""; _layer = "0"; _jack = ""; LenText = ""; AngText = "";
        XaOrig = YaOrig = XbOrig = YbOrig = "\x01"; _xa = _ya = _xb = _yb = _seg = ""; SegOrig = "\x01"; }
    public string Id { get; }
    public string K { get => _k; set { if (value != null) { Set(ref _k, value, nameof(K)); } } }
    public string LvText { get => _lv; set => Set(ref _lv, value ?? "", nameof(LvText)); }
    public string LayerKey { get => _layer; set { if (value != null) { Set(ref _layer, value, nameof(LayerKey)); } } }
    public string JackKey { get => _jack; set => Set(ref _jack, value ?? "", nameof(JackKey)); }
    /// <summary>
    /// Length and angle are fixed at construction and do not follow later coordinate edits.
    /// </summary>
    public string LenText { get; }
    public string AngText { get; }
    public string XaText { get => _xa; set => Set(ref _xa, value ?? "", nameof(XaText)); }
    public string YaText { get => _ya; set => Set(ref _ya, value ?? "", nameof(YaText)); }
    public string XbText { get => _xb; set => Set(ref _xb, value ?? "", nameof(XbText)); }
    public string YbText { get => _yb; set => Set(ref _yb, value ?? "", nameof(YbText)); }
    public string SegText { get => _seg; set => Set(ref _seg, value ?? "", nameof(SegText)); }
    public string SegOrig { get; }
    public string XaOrig { get; }
    public string YaOrig { get; }
    public string XbOrig { get; }
    public string YbOrig { get; }
}
