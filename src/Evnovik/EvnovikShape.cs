using System.Collections.Generic;

namespace GalvoFen.Evnovik;

/// <summary>Một khối đã giải.</summary>
public sealed class EvnovikShapeSolid
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Kind { get; init; } = "solid";
    public string Cuts { get; init; } = "";
    public string Axis { get; init; } = "z";
    public string U { get; init; } = "x";
    public string V { get; init; } = "y";
    public string FromPlane { get; init; } = "";
    public string ToPlane { get; init; } = "";
    /// <summary>
    /// From and To are the resolved extents along Axis; FromPlane and ToPlane keep the plane names
    /// they came from.
    /// </summary>
    public double From { get; init; }
    public double To { get; init; }
    public List<EvnovikLoop> Loops { get; init; } = new();
    /// <summary>
    /// Defaults to true, so a solid appears in plan unless explicitly excluded.
    /// </summary>
    public bool InPlan { get; init; } = true;             // false = bỏ qua khi vẽ mặt bằng
}

/// <summary>Một đường đã giải thành mảng điểm.</summary>
public sealed class EvnovikShapeLine
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string View { get; init; } = "plan";
    public string Sub { get; init; } = "";
    public bool Closed { get; init; }
    /// <summary>
    /// Line points carry Z, unlike loop points, so a line can be placed in 3D rather than within
    /// one plane.
    /// </summary>
    public List<(double X, double Y, double Z)> Pts { get; init; } = new();
}

/// <summary>Kết quả giải hình: các khối, các đường và các vấn đề phát sinh.</summary>
public sealed class EvnovikShape
{
    public bool Ok { get; init; }
    public EvnovikIssue? Error { get; init; }
    /// <summary>
    /// Ordinal keys, matching the other result dictionaries.
    /// </summary>
    public Dictionary<string, double> Pos { get; init; } = new(System.StringComparer.Ordinal);
    public List<EvnovikShapeSolid> Solids { get; init; } = new();
    public List<EvnovikShapeLine> Lines { get; init; } = new();
    public List<EvnovikIssue> Issues { get; init; } = new();
}
