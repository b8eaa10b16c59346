using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace GalvoFen.Terrain;

/// <summary>Biện pháp đào của một hố: máy đào, cổng vào/ra, đài móng cục bộ, các đợt đào.</summary>
public sealed class TerrainDig
{
    public bool On { get; set; }
    /// <summary>Bán kính đào của máy (m).</summary>
    public double Reach { get; set; } = 8;
    /// <summary>Góc quay gầu (độ), 30–180.</summary>
    public double Swing { get; set; } = 90;
    /// <summary>Bề rộng luống nhập tay; null = theo máy.</summary>
    public double? LaneW { get; set; }
    /// <summary>Hướng đào (độ); null = tự chọn.</summary>
    public double? Dir { get; set; }
    public bool Snake { get; set; }
    /// <summary>Thông thủy dưới tầng chống (m).</summary>
    public double Clear { get; set; } = 1;
    public double LocalM { get; set; } = 0.5;
    public double LocalClear { get; set; } = 0.3;
    public double LocalLean { get; set; } = 0.1;
    public List<TerrainDigLocal> Locals { get; set; } = new();
    public double[]? From { get; set; }
    public double[]? To { get; set; }
    public string? FromName { get; set; }
    public string? ToName { get; set; }
    public List<TerrainDigStage> Stages { get; set; } = new();

    [JsonIgnore] public bool HasLinks => Stages.Any(s => s.TaskRef != null || s.FillTaskRef != null);

    /// <summary>Giá trị hỏng về mặc định; đa giác, cổng và liên kết công việc làm sạch.</summary>
    public void Normalize()
    {
        static double C(double v, double d, double lo, double hi) => double.IsFinite(v) ? Math.Clamp(v, lo, hi) : d;
        Reach = C(Reach, 8, 1, 50);
        Swing = C(Swing, 90, 30, 180);
        LaneW = TerrainSoils.Clamp(LaneW, 1, 100);
        if (Dir is { } d && !double.IsFinite(d)) Dir = null;
        Clear = C(Clear, 1, 0, 5);
        LocalM = C(LocalM, 0.5, 0, 5);
        LocalClear = C(LocalClear, 0.3, 0, 5);
        LocalLean = C(LocalLean, 0.1, 0, 1);
        if (!Pt(From)) { From = null; FromName = null; }
        if (!Pt(To)) { To = null; ToName = null; }
        Locals = (Locals ?? new()).Where(l => l != null && double.IsFinite(l.Bottom)).ToList();
        foreach (var l in Locals)
        {
            l.Poly = Poly(l.Poly);
            if (l.Top is { } t && !double.IsFinite(t)) l.Top = null;
        }
        Locals = Locals.Where(l => l.Poly.Count >= 3).ToList();
        Stages = (Stages ?? new()).Where(s => s != null).ToList();
        foreach (var s in Stages)
        {
            if (string.IsNullOrEmpty(s.Id)) s.Id = "st_" + Guid.NewGuid().ToString("N")[..8];
            s.Name ??= "";
            if (s.Kind is not ("main" or "local" or "free" or "level")) s.Kind = "free";
            if (s.Bottom is { } sb && !double.IsFinite(sb)) s.Bottom = null;
            if (s.FillLevel is { } f && !double.IsFinite(f)) s.FillLevel = null;
            if (!double.IsFinite(s.FillK) || s.FillK < 0.8 || s.FillK > 1) s.FillK = 0.95;
            s.Poly = s.Poly == null ? null : Poly(s.Poly) is { Count: >= 3 } sp ? sp : null;
            if (s.Dir is { } sd && !double.IsFinite(sd)) s.Dir = null;
            s.LaneW = TerrainSoils.Clamp(s.LaneW, 1, 100);
            if (s.Lanes != null)
            {
                foreach (var l in s.Lanes.Where(l => l != null)) l.Poly = Poly(l.Poly);
                s.Lanes = s.Lanes.Where(l => l != null && l.Poly.Count >= 2).ToList();
                if (s.Lanes.Count == 0) s.Lanes = null;
            }
            TerrainTasks.NormalizeLink(s.TaskRef, s.TaskName, s.TaskStart, s.TaskFinish, out var r, out var n, out var a, out var b);
            s.TaskRef = r; s.TaskName = n; s.TaskStart = a; s.TaskFinish = b;
            TerrainTasks.NormalizeLink(s.FillTaskRef, s.FillTaskName, s.FillStart, s.FillFinish, out r, out n, out a, out b);
            s.FillTaskRef = r; s.FillTaskName = n; s.FillStart = a; s.FillFinish = b;
            if (string.IsNullOrEmpty(s.PhaseId)) s.PhaseId = null;
            if (string.IsNullOrEmpty(s.FillPhaseId)) s.FillPhaseId = null;
        }
    }

    private static bool Pt(double[]? p) => p is { Length: >= 2 } && double.IsFinite(p[0]) && double.IsFinite(p[1]);

    private static List<double[]> Poly(List<double[]>? poly) =>
        (poly ?? new()).Where(Pt).Select(q => new[] { q[0], q[1] }).ToList();
}

/// <summary>Một đợt đào: main = cả hố, local = hố đài móng, free = vùng vẽ, level = theo cao độ.</summary>
public sealed class TerrainDigStage
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "free";
    /// <summary>Cao độ đáy đợt; null = đáy hố (đợt cục bộ).</summary>
    public double? Bottom { get; set; }
    /// <summary>Cao độ lấp trả sau đợt; null = không lấp.</summary>
    public double? FillLevel { get; set; }
    public double FillK { get; set; } = 0.95;
    /// <summary>Vùng đào vẽ tay; null = cả hố.</summary>
    public List<double[]>? Poly { get; set; }
    /// <summary>Luống vẽ tay theo thứ tự đào; null = tự chia.</summary>
    public List<TerrainDigLane>? Lanes { get; set; }
    public double? Dir { get; set; }
    public double? LaneW { get; set; }
    public string? PhaseId { get; set; }
    public string? FillPhaseId { get; set; }
    public string? TaskRef { get; set; }
    public string? TaskName { get; set; }
    public double? TaskStart { get; set; }
    public double? TaskFinish { get; set; }
    public string? FillTaskRef { get; set; }
    public string? FillTaskName { get; set; }
    public double? FillStart { get; set; }
    public double? FillFinish { get; set; }
}

/// <summary>Hố cục bộ (đài móng, hố thang) trong đáy hố chính.</summary>
public sealed class TerrainDigLocal
{
    public List<double[]> Poly { get; set; } = new();
    public double Bottom { get; set; }
    public double? Top { get; set; }
    public string? Name { get; set; }
    /// <summary>Có lớp lót dưới đáy.</summary>
    public bool Lean { get; set; }
}

/// <summary>Một luống đào vẽ tay.</summary>
public sealed class TerrainDigLane
{
    public List<double[]> Poly { get; set; } = new();
    public double? Dir { get; set; }
}

public static class TerrainDigUi
{
    /// <summary>Góc quay gầu thường dùng (độ).</summary>
    public static List<TerrainOption> Swings { get; } = new() { new("90", "90°"), new("120", "120°"), new("135", "135°"), new("180", "180°") };
    /// <summary>Loại đợt đào.</summary>
    public static List<TerrainOption> Kinds { get; } = new()
    { new("main", "Cả hố"), new("local", "Cục bộ đài móng"), new("free", "Vùng vẽ"), new("level", "Theo cao độ") };

    /// <summary>Bề rộng luống theo máy: dây cung quét của gầu, 2·R·sin(góc/2).</summary>
    public static double LaneWidth(double reach, double swingDeg)
        => 2 * reach * Math.Sin(swingDeg * Math.PI / 360);
}
