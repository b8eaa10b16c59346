using System;
using System.Collections.Generic;
using System.Linq;

namespace GalvoFen.Anim4D;

/// <summary>
/// Hình học THUẦN TÚY (không phụ thuộc Ctrl) của một trụ chống xiên (Kind="brace"):
/// cung Bézier bậc hai từ điểm neo trên sàn (theo <paramref name="pw"/>) vượt cạnh ngoài
/// của sàn rồi cong xuống tựa vào cạnh ngoài sàn.
/// </summary>
public static class SiteBraceShape
{
    public sealed record Shape(IReadOnlyList<(double x, double y)> Pts, double Length);

    /// <summary>
    /// Dựng hình của một trụ xiên. <paramref name="pw"/> = bề rộng sàn (đã chọn),
    /// <paramref name="h"/> = độ cao sàn, <paramref name="d"/> = độ sâu cạnh của route.
    /// Trả về danh sách 11 điểm (gồm điểm neo đầu và điểm chân) + tổng chiều dài của đường tựa.
    /// </summary>
    public static Shape Of(double pw, double h, double d)
    {
        const double thk = 0.03; // độ dày ống (m)
        double px = pw / 2.0;    // mép NGOÀI sàn (x theo Pw)
        double gz = thk;         // cao độ điểm chân trụ
        double lo = px + 0.10, hi = d - 0.05; // vùng có thể chống (sau cọc + cạnh ngoài)
        // If the window after the edge is empty (d too small), the mid point falls back to halfway
        // between the floor edge and d.
        double mx = hi >= lo ? Math.Clamp(0.5 * d, lo, hi) : (px + d) / 2.0; // điểm đặt giữa
        double gx = d - mx, gy = gz - h;  // hướng từ điểm đặt tới đất
        double gl = Math.Sqrt(gx * gx + gy * gy);
        // Sag is 0.45 of the shorter of the run past the edge and the drop, held within 0.01..0.25
        // m. Example: mx-px=0.3 and gl=2 give 0.135.
        double sag = Math.Max(0.01, Math.Min(0.25, Math.Min(0.45 * (mx - px), 0.45 * gl)));
        // For a zero-length direction the bend points straight down.
        double ux = gl > 1e-9 ? gx / gl : 0, uy = gl > 1e-9 ? gy / gl : -1;
        var pts = new List<(double x, double y)> { (px, h) };
        double c1x = mx - sag, c1y = h;
        double c2x = mx + sag * ux, c2y = h + sag * uy;
        // Nine curve samples plus the anchor and the foot make the 11 points.
        for (int k = 0; k <= 8; k++)
        {
            double t = k / 8.0, u = 1 - t;
            pts.Add((u * u * c1x + 2 * u * t * mx + t * t * c2x, u * u * c1y + 2 * u * t * h + t * t * c2y));
        }
        pts.Add((d, gz));
        // Length is the polyline sum over all 11 points, which slightly undercounts the true
        // curve.
        double len = 0;
        for (int i = 1; i < pts.Count; i++)
            len += Math.Sqrt((pts[i].x - pts[i - 1].x) * (pts[i].x - pts[i - 1].x)
                             + (pts[i].y - pts[i - 1].y) * (pts[i].y - pts[i - 1].y));
        return new Shape(pts, len);
    }
}
