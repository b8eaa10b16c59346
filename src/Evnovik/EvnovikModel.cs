using System.Collections.Generic;

namespace GalvoFen.Evnovik;

public sealed class EvnovikIssue
{
    /// <summary>"error" chặn tạo; "warn" chỉ cảnh báo nhưng vẫn tạo được.</summary>
    public string Level { get; init; } = "error"; // error | warn
    public string Code { get; init; } = "";
    public string Message { get; init; } = "";
    public bool IsError => Level == "error";
    public override string ToString() => Code + " " + Message;
}

/// <summary>Khuôn đã chuẩn bị, cùng các cảnh báo phát sinh.</summary>
public sealed class EvnovikPrepared
{
    public bool Ok { get; init; }
    public EvnovikIssue? Error { get; init; }
    public List<EvnovikIssue> Warns { get; init; } = new();
    /// <summary>Hệ số quy đổi độ dài (mặc định 0,001) và góc (mặc định π/180).</summary>
    public double LenK { get; init; } = 0.001;
    /// <summary>
    /// π/180, so a value in degrees times AngK gives radians; for example 90 × AngK ≈ 1.5708.
    /// </summary>
    public double AngK { get; init; } = 0.017453292519943295;
    /// <summary>Các quy tắc đặt.</summary>
    public List<string> InstRules { get; init; } = new();
}

/// <summary>Giá trị đã đánh giá của khuôn.</summary>
public sealed class EvnovikValues
{
    public bool Ok { get; init; }
    public EvnovikIssue? Error { get; init; }
    /// <summary>
    /// Keys are compared ordinally, so ids differing only in case are distinct entries.
    /// </summary>
    public Dictionary<string, object?> Env { get; init; } = new(System.StringComparer.Ordinal);
    public Dictionary<string, bool> Active { get; init; } = new(System.StringComparer.Ordinal); // trạng thái bật/tắt theo id
    public List<EvnovikIssue> Issues { get; init; } = new();
}

/// <summary>Hình đã giải mã, cùng các số đo mặt cắt.</summary>
public sealed class EvnovikGeometry
{
    public bool Ok { get; init; }
    public EvnovikIssue? Error { get; init; }
    public int Solids { get; init; }
    public List<EvnovikLoop> Loops { get; init; } = new();
    /// <summary>
    /// Null marks a measurement that could not be determined, as distinct from a real zero.
    /// </summary>
    public double? SectionArea { get; init; }  // null = không xác định
    public double? SectionPerimeter { get; init; }
    public double? SectionX { get; init; }
    public double? SectionY { get; init; }
    public double? SectionD { get; init; }
    public List<EvnovikIssue> Issues { get; init; } = new();
}

/// <summary>Một vòng điểm đã giải.</summary>
public sealed class EvnovikLoop
{
    /// <summary>Loại vòng (mặc định "solid").</summary>
    public string Kind { get; init; } = "solid";
    /// <summary>
    /// Points are 2D; the plane they lie in comes from the owning solid's U and V axes.
    /// </summary>
    public List<(double X, double Y)> Pts { get; init; } = new(); // các điểm của vòng
}
