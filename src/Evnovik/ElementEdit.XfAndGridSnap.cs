/*
 * Holds the request shapes for sketch, ramp and end-move edits, a 2D rigid transform with move,
 * rotate and mirror builders, and a grid snapper. GridSnap builds its crossing table from a
 * BuildingDoc once, in its constructor. Each Snap call first tries the two grids the caller names,
 * then the nearest cached crossing within Tol, and otherwise returns the point unsnapped.
 */
using GalvoFen.Building;
namespace GalvoFen.Evnovik; public static partial class ElementEdit
{
    public sealed partial class SketchReq { public string Fam { get; init; } = ""; public string Type { get; init; } = ""; public string Base { get; init; } = ""; public double BaseOff { get; init; } public IReadOnlyList<IReadOnlyList<(double X, double Y)>> Loops { get; init; } = System.Array.Empty<IReadOnlyList<(double, double)>>(); public IReadOnlyList<IReadOnlyList<double>>? Bulges { get; init; } public IReadOnlyList<string>? Grid { get; init; } public SlabSlope? Slope { get; init; } }
    /// <summary>
    /// SegPerTurn defaults to 4 when not set, while every other numeric field defaults to zero.
    /// </summary>
    public sealed record RampReq { public string Fam { get; init; } = ""; public string Type { get; init; } = ""; public string Base { get; init; } = ""; public double CX { get; init; } public double CY { get; init; } public double R1 { get; init; } public double R2 { get; init; } public double StartDeg { get; init; } public double SweepDeg { get; init; } public double RisePerTurn { get; init; } public int SegPerTurn { get; init; } = 4; public double Z0 { get; init; } } public sealed record EndMove(string Id, string End, double X, double Y, double? Bulge);
    // 二维仿射 + 影射变换。右乘点列:P' = A·P + T,列向量 (x,y)。
    // 行主序 2×3:[A B Tx; C D Ty]。行列式 = A·D − B·C;<0 为影射(镜像)。
    // 纯数学零 IO/状态、只读不可变(readonly record struct);构造器一律公开(可直接实例化 + 测试)。
    public readonly record struct Xf(double A, double B, double C, double D, double Tx, double Ty)
    {
        // Tz 为附加高度,不参与 Det
        public double Tz { get; init; }

        // 镜像判定:det(A,B;C,D) = A·D − B·C;<0 = 影射(反射)
        public double Det => A * D - B * C;
        /// <summary>
        /// Any MirrorLine result gives Det = −1. For example, mirroring about the x-axis gives A=1,
        /// B=0, C=0, D=−1.
        /// </summary>
        public bool Reflect => Det < 0;
        // 作用于点(右乘)
        public (double, double) Apply(double x, double y) => (A * x + B * y + Tx, C * x + D * y + Ty);
        // 绕 Z 的 2D 旋转角(°)
        public double AngDeg => System.Math.Atan2(C, A) * 180.0 / System.Math.PI;
        // 全部分量有限,且 A,B,C,D 构成正交阵
        public bool Valid => double.IsFinite(A) && double.IsFinite(B) && double.IsFinite(C) && double.IsFinite(D) && double.IsFinite(Tx) && double.IsFinite(Ty) && double.IsFinite(Tz) && System.Math.Abs(A * A + C * C - 1) < 1e-6 && System.Math.Abs(B * B + D * D - 1) < 1e-6 && System.Math.Abs(A * B + C * D) < 1e-6;
        /// <summary>
        /// The linear part is checked to 1e-12 and the offsets Tx, Ty and Tz to 1e-9.
        /// </summary>
        public bool IsIdentity => System.Math.Abs(A - 1) < 1e-12 && System.Math.Abs(B) < 1e-12 && System.Math.Abs(C) < 1e-12 && System.Math.Abs(D - 1) < 1e-12 && System.Math.Abs(Tz) < 1e-9 && System.Math.Abs(Tx) < 1e-9 && System.Math.Abs(Ty) < 1e-9;
        // 构造:平移(d)/旋转(deg,中心 (cx,cy))/沿直线 AB 镜像(两点式)
        public static Xf Move(double dx, double dy) => new(1, 0, 0, 1, dx, dy);
        /// <summary>
        /// The offset is chosen so the centre stays fixed. For 90° about (1,0), c≈0 and s=1, so
        /// Tx=1 and Ty=−1, and Apply(1,0) returns (1,0). Tz stays 0.
        /// </summary>
        public static Xf Rotate(double deg, double cx, double cy) { double a = deg * System.Math.PI / 180, c = System.Math.Cos(a), s = System.Math.Sin(a); return new Xf(c, -s, s, c, cx - c * cx + s * cy, cy - s * cx - c * cy); }// 绕 (cx,cy)
        /// <summary>
        /// Coincident points, or a length that is not finite, fail the negated test and return
        /// A=NaN, so Valid is false. Otherwise the matrix is [cos2θ sin2θ; sin2θ −cos2θ], and the
        /// offset keeps point (ax,ay) fixed.
        /// </summary>
        public static Xf MirrorLine(double ax, double ay, double bx, double by) { double vx = bx - ax, vy = by - ay, m = System.Math.Sqrt(vx * vx + vy * vy); if (!(m > 1e-12)) return new Xf(double.NaN, 0, 0, 0, 0, 0); double ux = vx / m, uy = vy / m; double A2 = ux * ux - uy * uy, B2 = 2 * ux * uy; return new Xf(A2, B2, B2, -A2, ax - (A2 * ax + B2 * ay), ay - (B2 * ax - A2 * ay)); }
    }



    // ── 吸附:持有文档+交点表,反复 Snap 不重建 ──
    private sealed class GridSnap
    {// 交点表在构造时建一次;文档改动后须重建
        private readonly BuildingDoc _b; private readonly List<Crossing> _cs;
        public GridSnap(BuildingDoc b) { _b = b; _cs = Crossings(b); }
        public (double x, double y, IReadOnlyList<string>? grid) Snap(IReadOnlyList<string> grid, double x, double y)
        {
            // A crossing of exactly two named grids takes priority when it lies within Tol of the
            // point, and a copy of the names is returned.
            if (grid != null && grid.Count == 2) { var t = CrossOf(_b, grid, false); if (t != null && Dist(t.Value.x, t.Value.y, x, y) < Tol) return (t.Value.x, t.Value.y, new List<string>(grid)); }
            Crossing? best = null; double bd = 1e18;
            // The strict comparisons keep the nearest crossing within Tol, and on a tie the
            // earlier one wins.
            foreach (var c in _cs) { double d = Dist(c.X, c.Y, x, y); if (d < Tol && d < bd) { best = c; bd = d; } }
            // The position is recomputed from the two grid names rather than taken from the cached
            // X,Y. If that yields null, the point falls through unsnapped.
            if (best != null) { var g2 = new List<string> { best.A, best.B }; var t = CrossOf(_b, g2, false); if (t != null) return (t.Value.x, t.Value.y, g2); }
            // With no snap, the grid comes back null and the coordinates are passed through R6.
            return (R6(x), R6(y), null);
        }
    }
}
