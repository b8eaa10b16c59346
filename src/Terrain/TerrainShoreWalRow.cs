/*
 * Presents one waler segment as editable grid cells. An empty DblKey, GapText or LvText means the
 * segment follows the common settings. Reset writes those empty values back through the property
 * setters, so each change is raised and the note shows it is not applied yet.
 */
using System.Globalization;
using GalvoFen.Coord;

namespace GalvoFen.Terrain;

/// <summary>Một hàng đoạn sườn ở bảng sườn (trái mô hình): bật/tắt, đơn/kép, khe, tầng.</summary>
public sealed class TerrainShoreWalRow : TerrainRowBase
{
    private bool _on;
    private string _dbl, _gap, _lv;
    private string _note = "";
    public TerrainShoreWalRow(TerrainShoreWalerInfo w)
    { K = w.K; No = (w.K + 1).ToString(CultureInfo.InvariantCulture); P = w.P != null && w.P.Length >= 2 ? new[] { w.P[0], w.P[1] } : new double[2];
        LenText = CoordText.F(w.Len, 2); _on = w.On;
        // DblKey is "2" for double, "1" for single and empty when the segment has no own value.
        _dbl = w.Dbl != null ? w.Dbl.ToString() == "True" ? "2" : "1" : "";
        // Gap is stored in metres and shown in millimetres, so 0.05 becomes "50".
        _gap = w.Gap != null ? CoordText.F(w.Gap.Value * 1000, 0) : ""; _lv = w.Lv == null ? "" : string.Join("; ", w.Lv.Select(i => (i + 1).ToString(CultureInfo.InvariantCulture)));
        Note = w.Mod ? "đã sửa tay" : ""; }
    public int K { get; }
    public string No { get; }
    public double[] P { get; }
    public string LenText { get; }
    public bool On { get => _on; set => Set(ref _on, value, nameof(On)); }
    public string DblKey { get => _dbl; set { if (value != null) { Set(ref _dbl, value, nameof(DblKey)); } } }
    public string GapText { get => _gap; set => Set(ref _gap, value ?? "", nameof(GapText)); }
    public string LvText { get => _lv; set => Set(ref _lv, value ?? "", nameof(LvText)); }
    public string Note { get => _note; set => Set(ref _note, value ?? "", nameof(Note)); }
    /// <summary>Đưa hàng về thông số chung: chỉ sửa trong bảng, chưa áp dụng vào mô hình.</summary>
    public void Reset()
    { On = true; DblKey = ""; GapText = ""; LvText = ""; Note = "về thông số chung (chưa áp dụng)"; }
}
