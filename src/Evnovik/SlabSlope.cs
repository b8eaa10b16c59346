using System.Text.Json.Nodes;

namespace GalvoFen.Evnovik;

/// <summary>
/// Đường dốc của sàn: từ A (cao ZA) tới B (cao ZB), toạ độ tương đối so với đỉnh đầu của phác (m).
/// Bulge = 0: mặt phẳng dốc theo phương AB; Bulge ≠ 0 (tan của 1/4 góc cung): mặt xoắn dọc cung AB.
/// </summary>
public sealed record SlabSlope
{
    public double AX { get; init; }
    public double AY { get; init; }
    public double BX { get; init; }
    public double BY { get; init; }
    public double Bulge { get; init; }
    public double ZA { get; init; }
    public double ZB { get; init; }

    public bool IsArc => System.Math.Abs(Bulge) > 1e-9;
    double Chord => System.Math.Sqrt((BX - AX) * (BX - AX) + (BY - AY) * (BY - AY));
    /// Dài đường dốc (dài cung khi là cung).
    public double Length => IsArc ? BimElement.ArcLength(Chord, Bulge) : Chord;
    public double Radius => IsArc ? Chord / (2 * System.Math.Sin(2 * System.Math.Atan(System.Math.Abs(Bulge)))) : double.PositiveInfinity;
    /// Độ dốc (chênh cao / dài), có dấu.
    public double Grade => Length > 1e-12 ? (ZB - ZA) / Length : 0;
    public double ZMin => System.Math.Min(ZA, ZB);
    public double ZMax => System.Math.Max(ZA, ZB);

    /// Cao độ mặt dốc tại (x, y) cùng hệ toạ độ với A, B.
    public double HeightAt(double x, double y)
    {
        double dx = BX - AX, dy = BY - AY, L2 = dx * dx + dy * dy;
        if (L2 < 1e-18) return ZA;
        if (!IsArc) return ZA + (ZB - ZA) * (((x - AX) * dx + (y - AY) * dy) / L2);
        double k = (1 - Bulge * Bulge) / (4 * Bulge);
        double cx = (AX + BX) / 2 - dy * k, cy = (AY + BY) / 2 + dx * k;
        double sweep = 4 * System.Math.Atan(Bulge);
        double a0 = System.Math.Atan2(AY - cy, AX - cx), a = System.Math.Atan2(y - cy, x - cx) - a0;
        // Góc quét theo chiều cung, đưa về (-π, π] quanh nửa cung để điểm ngoài hai đầu kéo dài đều.
        while (a - sweep / 2 > System.Math.PI) a -= 2 * System.Math.PI;
        while (a - sweep / 2 <= -System.Math.PI) a += 2 * System.Math.PI;
        return ZA + (ZB - ZA) * a / sweep;
    }

    /// Đổi toạ độ A, B qua f; flip = ảnh gương thì cung đổi chiều.
    public SlabSlope Map(System.Func<(double X, double Y), (double X, double Y)> f, bool flip)
    {
        var (ax, ay) = f((AX, AY));
        var (bx, by) = f((BX, BY));
        return this with { AX = ax, AY = ay, BX = bx, BY = by, Bulge = flip ? -Bulge : Bulge };
    }

    static double R9(double v) => System.Math.Round(v, 9);

    /// Dạng lưu: <c>{"a":[x,y,z],"b":[x,y,z],"bu":bulge}</c> (bu bỏ khi 0).
    public JsonObject ToJson()
    {
        var o = new JsonObject { ["a"] = new JsonArray(R9(AX), R9(AY), R9(ZA)), ["b"] = new JsonArray(R9(BX), R9(BY), R9(ZB)) };
        if (IsArc) o["bu"] = System.Math.Round(Bulge, 12);
        return o;
    }

    public static SlabSlope? FromJson(JsonNode? n)
    {
        if (n is not JsonObject o || o["a"] is not JsonArray a || o["b"] is not JsonArray b || a.Count < 3 || b.Count < 3) return null;
        try
        {
            var s = new SlabSlope
            {
                AX = (double)a[0]!, AY = (double)a[1]!, ZA = (double)a[2]!, BX = (double)b[0]!, BY = (double)b[1]!, ZB = (double)b[2]!,
                Bulge = o["bu"] is JsonValue bv && bv.TryGetValue<double>(out var bu) ? bu : 0,
            };
            bool ok = double.IsFinite(s.AX) && double.IsFinite(s.AY) && double.IsFinite(s.BX) && double.IsFinite(s.BY)
                && double.IsFinite(s.ZA) && double.IsFinite(s.ZB) && double.IsFinite(s.Bulge);
            return ok && s.Chord > 1e-9 ? s : null;
        }
        catch { return null; }
    }
}
