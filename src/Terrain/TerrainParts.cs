using System.Collections.Generic;

namespace GalvoFen.Terrain;

/// <summary>Một mảnh của hố theo kết cấu ngầm: đa giác, cao độ đáy và loại cấu kiện.</summary>
public sealed class TerrainPitPart
{
    public List<double[]> Poly { get; set; } = new();
    public double Bottom { get; set; }
    public string? Kind { get; set; }
}

/// <summary>Đường dốc xuống hố: điểm đầu (X, Y), hướng (độ), rộng (m) và độ dốc (tỉ số).</summary>
public sealed class TerrainRamp
{
    public double X { get; set; }
    public double Y { get; set; }
    public double Dir { get; set; }
    public double Width { get; set; } = 4;
    public double Slope { get; set; } = 0.15;
}

/// <summary>Hố khoan: cùng dạng với TerrainHoleFile.Hole; Rows theo độ sâu đáy lớp (tính từ miệng).</summary>
public sealed class TerrainBorehole
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public double X { get; set; }
    public double Y { get; set; }
    /// <summary>Cao độ miệng; null = theo mặt đất.</summary>
    public double? Z { get; set; }
    public List<TerrainHoleRow> Rows { get; set; } = new();
}
