using System;
using System.Collections.Generic;
using System.Linq;

namespace GalvoFen.Anim4D;

/// <summary>
/// Loại dải phân cách giữa đường: mã, tên, bề rộng (m) và mô tả
/// </summary>
public sealed record SiteMedian(string Id, string Name, double W, string Hint);

/// <summary>
/// Bộ dải phân cách: vạch sơn, lươn bê tông, hộ lan tôn sóng, bồn cây, barrier nhựa
/// </summary>
public static class SiteMedians
{
    /// <summary>
    /// The widths here are what Get returns to callers. The barrier text gives 0,5 m as the plan
    /// width of the 1,5 x 0,5 x 0,8 m unit.
    /// </summary>
    public static IReadOnlyList<SiteMedian> All { get; } = new[]
    {
        new SiteMedian("none", "Không có (vạch sơn)", 0.0,
            "Tim đường bằng vạch sơn vàng (đường hiện hữu) hoặc không có"),
        new SiteMedian("jersey", "Lươn bê tông", 0.6,
            "Dải phân cách bê tông đúc sẵn kiểu New Jersey: đáy 0,6 m, cao 0,81 m, mũi sơn vàng"),
        new SiteMedian("wbeam", "Lan can tôn sóng hộ lan", 0.8,
            "Tôn sóng W 2 mặt trên trụ thép cách 2 m, cao 0,75 m"),
        new SiteMedian("planter", "Bồn cây xanh", 2.0,
            "Bồn có bó vỉa, đất màu, cỏ, cây cách đều. Thông tư 20/2005/TT-BXD: dải dưới 2 m chỉ trồng cỏ, " +
            "cây bụi; từ 2 m trồng cây thân thẳng, lùi 3 đến 5 m khỏi mũi"),
        new SiteMedian("barrier", "Barrier nhựa phân luồng tạm", 0.5,
            "Barrier nhựa đỏ trắng 1,5 x 0,5 x 0,8 m (đổ nước) cho biện pháp thi công khi chiếm 1 phần đường")
    };

    /// <summary>
    /// Unlike SiteRoadTypes.Get, this has no fallback: an unknown id returns null, and callers must
    /// handle it.
    /// </summary>
    public static SiteMedian? Get(string id) =>
        All.FirstOrDefault(m => m.Id == id);

    /// <summary>Diện tích mặt cắt lươn bê tông kiểu New Jersey với đáy rộng <paramref name="b"/>, m2</summary>
    public static double JerseyArea(double b)
    {
        // Only the widths scale with b. The heights 0.075, 0.25 and 0.81 m stay fixed, so the area
        // is not proportional to b.
        double half = b / 2.0;
        (double X, double Y)[] pts =
        {
            (-half, 0), (-half, 0.075), (-0.73 * half, 0.25), (-0.3 * half, 0.81),
            (0.3 * half, 0.81), (0.73 * half, 0.25), (half, 0.075), (half, 0)
        };
        // This is the shoelace formula over the closed outline. The points run from the left base
        // up over the top and down to the right base.
        double sum = 0;
        // j trails i and starts at the last point, so the edge from the last point back to the
        // first is included.
        for (int i = 0, j = pts.Length - 1; i < pts.Length; j = i++)
            sum += pts[j].X * pts[i].Y - pts[i].X * pts[j].Y;
        // Abs makes the result independent of point order. For b = 0.6 the area is about 0.309 m2
        // (0.045 + 0.0908 + 0.1730 over the three height bands).
        return Math.Abs(sum / 2.0);
    }
}
