using System.Text.Json.Serialization;

namespace GalvoFen.Terrain;

/// <summary>One colour class of the survey.</summary>
public sealed class TerrainLayer
{
    /// <summary>Stable identity.</summary>
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Color { get; set; } = "#b08a5a";
    public double Thick { get; set; } = 2.0;

    /// <summary>Grade id; blank when none.</summary>
    public string Grade { get; set; } = "";

    /// <summary>파일별 성토층 흙 선택.</summary>
    public string Soil { get; set; } = "muon";
}

/// <summary>Horizontal limits of the computed area.</summary>
public sealed class TerrainExtent
{
    public double X0 { get; set; }
    public double Y0 { get; set; }
    public double X1 { get; set; }
    public double Y1 { get; set; }
    [JsonIgnore]
    public bool Valid => double.IsFinite(X0) && double.IsFinite(Y0) && double.IsFinite(X1) && double.IsFinite(Y1)
                         && X1 - X0 >= 1.0 && Y1 - Y0 >= 1.0; // 1 m 미만의 범위(오클릭)는 없는 것으로 본다
}

/// <summary>
/// Reference elevation for the whole-ground mode. <c>Source</c> tells whether the
/// ground is a plane at <see cref="Level"/> or a surface from a file.
/// </summary>
public sealed class TerrainGround
{
    /// <summary>Level when Source is "plane".</summary>
    public double Level { get; set; }
    /// <summary>
    /// Faces and Lines have no initializer and stay null unless assigned.
    /// </summary>
    public List<int[]> Faces { get; set; }
    /// <summary>Where the source surface came from.</summary>
    public string? File { get; set; }
    /// <summary>TIN breaklines.</summary>
    public List<int[]> Lines { get; set; }
    /// <summary>
    /// "plane" means Level is used. Any other value means the surface is built from the file's
    /// data.
    /// </summary>
    public string Source { get; set; } = "plane";
    /// <summary>The file's declared coordinate system.</summary>
    public string Cs { get; set; } = "geo";
    /// <summary>TIN source points.</summary>
    public List<double[]> Points { get; set; } = [];
}
