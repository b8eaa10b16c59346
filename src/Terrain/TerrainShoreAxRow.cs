using GalvoFen.Coord;

namespace GalvoFen.Terrain;

/// <summary>Một hàng ở bảng trục phụ (trái mô hình): hướng, nhãn, lệch (rỗng hoặc không phải số = bỏ qua) và khe.</summary>
public sealed class TerrainShoreAxRow : TerrainRowBase
{
    private string _off;
    public TerrainShoreAxRow(string dir, string offText) { Dir = dir; _off = offText; }
    public string Dir { get; }
    private string _label = "";
    public string Label { get => _label; set => Set(ref _label, value ?? "", nameof(Label)); }
    private string _dirText = "";
    public string DirText { get => _dirText; set => Set(ref _dirText, value ?? "", nameof(DirText)); }
    public string OffText { get => _off; set => Set(ref _off, value ?? "", nameof(OffText)); }
    private string _gap = "";
    public string GapText { get => _gap; set => Set(ref _gap, value ?? "", nameof(GapText)); }
    /// <summary>
    /// Empty or non-numeric text gives null, and a null offset means the axis row is ignored.
    /// </summary>
    public double? Off => CoordText.TryNum(_off, out var v) ? v : (double?)null;
}
