using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalvoFen.Anim4D;

/// <summary>Cổng/khoảng trống trên tuyến đường, vị trí đo từ đầu tuyến.</summary>
public sealed class SiteRouteGate
{
    /// <summary>"gate" (cổng) hay "gap" (khoảng trống); giá trị lạ về "gate".</summary>
    public string Kind { get; set; } = "gate";
    /// <summary>Khoảng cách từ đầu tuyến, m (tâm ô).</summary>
    public double At { get; set; }
    /// <summary>Bề ngang ô, m (0,3–50).</summary>
    public double W { get; set; } = 4;
    public string? Name { get; set; }
    /// <summary>Các trường khác, giữ nguyên khi đọc/ghi.</summary>
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }
    public void Normalize()
    {
        // Any kind other than "gap" becomes "gate".
        Kind = Kind == "gap" ? "gap" : "gate";   /* kiểu lạ về cổng */
        // Negative or non-finite positions snap to the route start.
        if (!double.IsFinite(At) || At < 0) At = 0;
        At = Math.Round(At, 3);
        if (!double.IsFinite(W)) W = 4;
        // Width is kept between 0.3 and 50 m; a non-finite width resets to the 4 m default before
        // clamping.
        W = Math.Round(Math.Clamp(W, 0.3, 50), 3);
        if (string.IsNullOrWhiteSpace(Name)) Name = null;
    }
}
