using System.Linq;

namespace GalvoFen.Models;

/// <summary>
/// Các đại lượng TÍNH ra từ dự toán (không phải cấu hình): Chi phí xây dựng, Chi phí
/// quản lý dự án, Tư vấn ĐTXD, Thiết bị, Bồi thường, Chi phí khác và dự phòng.
/// Gom về một chỗ để các bảng xuất KHÔNG lệch con số nhau. Giá trị thành phần được
/// làm tròn về nguyên đồng trước khi cộng.
/// </summary>
public sealed class ReportTotals
{
    public double DirectCost { get; private set; }
    public double GeneralCost { get; private set; }
    public double TempWorks { get; private set; }
    public double UndefinedWork { get; private set; }
    public double TaxableProfit { get; private set; }
    public double ConstructionVat { get; private set; }
    /// <summary>Nhà tạm tách khỏi chi phí gián tiếp.</summary>
    public bool TempWorksSeparate { get; private set; }
    /// <summary>C + TT [+ LT khi không tách nhà tạm].</summary>
    public double IndirectCost => GeneralCost + UndefinedWork + (TempWorksSeparate ? 0.0 : TempWorks);
    /// <summary>T + GT + TL — "Chi phí xây dựng trước thuế".</summary>
    public double ConstructionBeforeVat => DirectCost + IndirectCost + TaxableProfit;
    /// <summary>Chi phí xây dựng sau thuế (G + GTGT).</summary>
    public double ConstructionWork => ConstructionBeforeVat + ConstructionVat;
    /// <summary>
    /// Separate temp works are added after VAT here, because they sit outside ConstructionBeforeVat
    /// via IndirectCost.
    /// </summary>
    public double Construction => ConstructionWork + (TempWorksSeparate ? TempWorks : 0.0);
    public double Compensation { get; private set; }
    public double Equipment { get; private set; }
    public double ProjectMgmtBeforeVat { get; private set; }
    public double ProjectMgmtVat { get; private set; }
    public double ProjectMgmt => ProjectMgmtBeforeVat + ProjectMgmtVat;
    public double ConsultingBeforeVat { get; private set; }
    public double ConsultingVat { get; private set; }
    /// <summary>Tư vấn ĐTXD, gồm phần trước thuế và GTGT.</summary>
    public double Consulting => ConsultingBeforeVat + ConsultingVat;
    public double Other { get; private set; }
    /// <summary>Tỷ lệ dự phòng phát sinh khối lượng.</summary>
    public double QuantityContingencyRate { get; private set; }
    /// <summary>Gốc tính dự phòng phát sinh khối lượng.</summary>
    public double ContingencyBase { get; private set; }
    public string ContingencyBaseSymbols { get; private set; } = "";
    public double QuantityContingency { get; private set; }
    public double PriceContingency { get; private set; }
    public double Contingency => QuantityContingency + PriceContingency;
    public string GxdctContingencyBaseSymbols { get; private set; } = "";
    /// <summary>Gốc tính dự phòng KHÔNG gồm bồi thường.</summary>
    public double GxdctContingencyBase { get; private set; }
    public double GxdctQuantityContingency { get; private set; }
    /// <summary>
    /// Shares PriceContingency with Contingency; only the quantity part differs because its base
    /// omits compensation.
    /// </summary>
    public double GxdctContingency => GxdctQuantityContingency + PriceContingency;
    public double InvestmentBeforeContingency => Compensation + Construction + Equipment + ProjectMgmt + Consulting + Other;
    public double TotalInvestment => InvestmentBeforeContingency + Contingency;
    public double EstimateBeforeContingency => Construction + Equipment + ProjectMgmt + Consulting + Other;
    public double ConstructionEstimate => EstimateBeforeContingency + GxdctContingency;

    /// <summary>Có GTGT riêng trên chi phí Quản lý dự án.</summary>
    public bool ProjectMgmtHasVat => ProjectMgmtVat > 0.0;

    private ReportTotals() { }

    public static ReportTotals From(EstimateProject p)
    {
        if (p == null) throw new System.ArgumentNullException(nameof(p));
        // Each component is rounded once here, so every sum below adds whole units and every
        // report shows the same figures.
        var t = new ReportTotals
        {
            DirectCost = Round(p.TotalDirectCost),
            GeneralCost = Round(p.GeneralCost),
            TempWorks = Round(p.TempWorksCost),
            UndefinedWork = Round(p.UndefinedWorkCost),
            TaxableProfit = Round(p.TaxableProfit),
            ConstructionVat = Round(p.VatAmount),
            TempWorksSeparate = p.IsTempWorksSeparate,
            Compensation = Round(p.CompensationCost),
            Equipment = Round(p.EquipmentCost),
            ProjectMgmtBeforeVat = Round(p.ProjectMgmtCost),
            ProjectMgmtVat = Round(p.ProjectMgmtVat),
            Other = Round(p.OtherCosts),
            QuantityContingencyRate = p.QuantityContingencyRate
        };
        double cBefore = 0, cVat = 0;
        foreach (var c in p.ConsultingFees)
        {
            // Fees outside the project's scope are skipped entirely, both base and VAT.
            if (!p.IsConsultingFeeInScope(c.Code)) continue;
            // Rounded per fee before summing, e.g. 10.4 + 10.4 gives 20, not the 21 from rounding
            // 20.8.
            cBefore += Round(c.Amount);
            cVat += Round(c.VatAmount);
        }
        t.ConsultingBeforeVat = cBefore; t.ConsultingVat = cVat;
        // Yearly escalation rows, when present, replace the single PriceContingency figure; each
        // year is rounded before the sum.
        t.PriceContingency = p.YearlyEscalations.Count > 0 ? p.YearlyEscalations.Sum(y => Round(y.EscalationAmount)) : Round(p.PriceContingency);
        var rule = p.ContingencyRuleInEffect;
        // The base always includes Construction; the rule adds other groups one by one.
        double gxdct = t.Construction
            + (rule.BaseIncludesEquipment ? t.Equipment : 0.0)
            + (rule.BaseIncludesProjectMgmt ? t.ProjectMgmt : 0.0)
            + (rule.BaseIncludesConsulting ? t.Consulting : 0.0)
            + (rule.BaseIncludesOtherCosts ? t.Other : 0.0);
        t.GxdctContingencyBase = gxdct;
        // The investment base is the estimate base plus compensation when the rule includes it, so
        // the two never diverge on other groups.
        t.ContingencyBase = gxdct + (rule.BaseIncludesCompensation ? t.Compensation : 0.0);
        // Rounded after multiplying, e.g. base 1,000,001 × 0.05 = 50,000.05 gives 50,000.
        t.QuantityContingency = Round(t.ContingencyBase * t.QuantityContingencyRate);
        t.GxdctQuantityContingency = Round(t.GxdctContingencyBase * t.QuantityContingencyRate);
        t.ContingencyBaseSymbols = string.Join("+", rule.BaseSymbols(true));
        t.GxdctContingencyBaseSymbols = string.Join("+", rule.BaseSymbols(false));
        return t;
    }

    // Một điểm duy nhất cho việc làm tròn sang nguyên đồng (xem ReportMoney).
    internal static double Round(double v) => ReportMoney.R(v);
}
