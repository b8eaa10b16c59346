using System.Collections.Generic;

namespace GalvoFen.Models;

/// <summary>
/// Làm tròn đơn giá hình thành: mỗi thành tiền dòng được làm tròn qua ReportMoney.R.
/// </summary>
public static class UnitPriceRounding
{
    private static double R(double v) => ReportMoney.R(v);

    public static List<(ResourceSnapshot R, double Line)> LineAmounts(EstimateItem it)
    {
        var list = new List<(ResourceSnapshot, double)>();
        if (it?.Resources == null) return list;
        // First pass: group totals from direct-priced lines only, so percent lines never count
        // toward their own base.
        double vl0 = 0, nc0 = 0, m0 = 0;
        foreach (var r in it.Resources)
        {
            if (r.IsPercentOfGroup) continue;
            // Each line is rounded before summing, so the group base equals the sum of the printed
            // lines.
            var amt = R(r.Consumption * r.UnitPriceSnapshot);
            switch (r.Type)
            {
                case ResourceType.Material: vl0 += amt; break;
                case ResourceType.Labor:    nc0 += amt; break;
                case ResourceType.Machine:  m0  += amt; break;
            }
        }
        foreach (var r in it.Resources)
        {
            double line;
            if (r.IsPercentOfGroup)
            {
                double baseAmt = r.Type switch
                {
                    ResourceType.Material => vl0,
                    ResourceType.Labor    => nc0,
                    ResourceType.Machine  => m0,
                    _                     => 0.0
                };
                // A percent line takes its share of its own group's direct lines, e.g. 0.02 ×
                // 1,234,567 = 24,691.34, giving 24,691. Types outside the three groups get 0.
                line = R(r.GroupPercent * baseAmt);
            }
            else line = R(r.Consumption * r.UnitPriceSnapshot);
            // Output keeps the input order, percent lines included, so it lines up with the
            // resources as listed.
            list.Add((r, line));
        }
        return list;
    }

    /// <summary>Tổng thành tiền các dòng — KHÔNG áp hệ số nhóm (xem AdjustedUnitPrice).</summary>
    public static double UnitPrice(EstimateItem it)
    {
        double sum = 0;
        foreach (var (_, line) in LineAmounts(it)) sum += line;
        return sum;
    }

    /// <summary>Hệ số điều chỉnh của một nhóm (VL/NC/M); Factor = 1 ⇒ Adjusted = Base,
    /// Delta = 0.</summary>
    public readonly record struct GroupAdjust(
        ResourceType Type, double Base, double Factor, double Adjusted, double Delta)
    {
        public bool HasFactor => System.Math.Abs(Factor - 1.0) > 1e-9;
    }

    /// <summary>
    /// 3 dòng hệ số theo nhóm (VL → NC → M), tổng nhóm dựng từ
    /// <see cref="LineAmounts"/> (<paramref name="amounts"/> dùng lại khi caller đã có).
    /// Hệ số = 1 luôn cho Adjusted = Base.
    /// </summary>
    public static GroupAdjust[] GroupAdjustments(
        EstimateItem it, List<(ResourceSnapshot R, double Line)>? amounts = null)
    {
        amounts ??= LineAmounts(it);
        double vl = 0, nc = 0, m = 0;
        foreach (var (r, line) in amounts)
        {
            switch (r.Type)
            {
                case ResourceType.Material: vl += line; break;
                case ResourceType.Labor:    nc += line; break;
                case ResourceType.Machine:  m  += line; break;
            }
        }
        GroupAdjust G(ResourceType t, double b)
        {
            double f = it.FactorFor(t);
            // A factor within 1e-9 of 1 keeps the base unrounded as summed, so Delta is exactly 0
            // and HasFactor is false.
            double adj = System.Math.Abs(f - 1.0) > 1e-9 ? R(b * f) : b;
            return new GroupAdjust(t, b, f, adj, adj - b);
        }
        // Order is fixed as Material, Labor, Machine; callers may index the result.
        return new[] { G(ResourceType.Material, vl), G(ResourceType.Labor, nc), G(ResourceType.Machine, m) };
    }

    /// <summary>
    /// Đơn giá sau điều chỉnh = tổng 3 kết quả nhóm; mọi hệ số = 1 thì bằng
    /// <see cref="UnitPrice"/>.
    /// </summary>
    public static double AdjustedUnitPrice(EstimateItem it)
    {
        double sum = 0;
        foreach (var g in GroupAdjustments(it)) sum += g.Adjusted;
        return sum;
    }
}
