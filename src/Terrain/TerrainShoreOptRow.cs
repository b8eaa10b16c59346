/*
 * Turns one shoring option into read-only display text for the options list. Bold marks the option
 * currently built, and Title keeps the name without suffixes. When the option is not Ok, every
 * numeric column is blank and feasibility reads "Không".
 */
using GalvoFen.Coord;

namespace GalvoFen.Terrain;

/// <summary>Một hàng ở danh sách phương án thanh chống (trái mô hình): khả thi, góc, thép, cột chống, điểm, vướng.
/// Phương án đang dựng in đậm.</summary>
public sealed class TerrainShoreOptRow : TerrainRowBase
{
    public TerrainShoreOptRow(TerrainShoreOption o, bool used, bool rec)
    { Mode = o.Mode; Ok = o.Ok; Bold = used; Title = o.Name;
        // Suffixes stack in order, so a recommended option that is in use reads "name (gợi ý),
        // đang dựng".
        Name = o.Name + (rec ? " (gợi ý)" : "") + (used ? ", đang dựng" : "");
        FeasibleText = !o.Ok ? "Không" : o.Feasible ? "Đạt" : "Chưa đạt";
        // The corner count shows only for Ok options outside mode "2" that need at least one
        // corner.
        CornerText = o.Ok && o.Mode != "2" && o.NeedCorner > 0 ? o.NeedCorner.ToString(CoordText.Vn) : "";
        SteelText = o.Ok ? CoordText.F(o.SteelT, 1) : "";
        KpText = o.Ok ? o.Kingposts.ToString(CoordText.Vn) + " (" + o.OnPile.ToString(CoordText.Vn) + " cọc)" : "";
        TempText = o.Ok ? o.Temp.ToString(CoordText.Vn) : "";
        ScoreText = o.Ok ? CoordText.F(o.Score, 1) : "";
        ClashText = o.Ok ? o.Clashes.ToString(CoordText.Vn) : "";
        Note = string.IsNullOrWhiteSpace(o.Note) ? null : o.Note; }
    public string Mode { get; }
    public bool Ok { get; }
    public string Title { get; }
    public string Name { get; }
    public string FeasibleText { get; }
    public string CornerText { get; }
    public string SteelText { get; }
    public string KpText { get; }
    public string TempText { get; }
    public string ScoreText { get; }
    public string ClashText { get; }
    public string? Note { get; }
}
