namespace GalvoFen.Models;

/// <summary>
/// Quy ước làm tròn tiền chung của các bảng kê: về nguyên đồng, nửa làm tròn ra
/// xa số 0 (ROUND-HALF-AWAY); NaN/vô cực ⇒ 0.
/// </summary>
public static class ReportMoney
{
    /// <summary>
    /// Goes through decimal for exact half-way decisions; values beyond decimal's range, about
    /// 7.9e28, fall back to double rounding, and the 7.9e27 limit stays below that. NaN and
    /// infinity give 0.
    /// </summary>
    public static double R(double v)
    {
        if (double.IsNaN(v) || double.IsInfinity(v)) return 0.0;
        return System.Math.Abs(v) < 7.9e27
            ? (double)System.Math.Round((decimal)v, 0, System.MidpointRounding.AwayFromZero)
            : System.Math.Round(v, 0, System.MidpointRounding.AwayFromZero);
    }
}
