using System.Collections.Generic;

namespace GalvoFen.Models;

/// <summary>
/// Một dòng Chi phí tổng hợp xây dựng (Phần II trở đi). Giá trị nào không nằm
/// trong phạm vi ⇒ null, không in.
/// </summary>
public sealed class ConstructionLine
{
    public string Stt { get; init; } = "";
    public string Content { get; init; } = "";
    public string Formula { get; init; } = "";
    public double? Value { get; init; }
    public string Symbol { get; init; } = "";
    public ConstructionLineKind Kind { get; init; }
    /// <summary>Tỷ lệ (fraction) của dòng; null ở dòng tổng.</summary>
    public double? Rate { get; init; }
}

/// <summary>
/// Danh sách dòng từ Chi phí gián tiếp đến Chi phí xây dựng. Khi nhà tạm tách
/// riêng, nhà tạm được in thành Phần V sau dòng chi phí xây dựng sau thuế.
/// </summary>
public static class ConstructionSummaryLines
{
    /// <summary>Ký hiệu gốc tính chi phí chung: NC (chi phí nhân công) hoặc T (chi phí trực tiếp).</summary>
    public static string GeneralCostBaseSymbol(EstimateProject p) =>
        p.GeneralCostBasis == GeneralCostBasis.LaborCost ? "NC" : "T";

    public static List<ConstructionLine> IndirectToTotal(EstimateProject p, ReportTotals t)
    {
        var list = new List<ConstructionLine>();
        // Local helper appending one line in call order; the printed order is exactly the order of
        // the row calls below.
        void row(string s, string c, string f, double? v, string sym, ConstructionLineKind k, double? rate = null) =>
            list.Add(new ConstructionLine { Stt = s, Content = c, Formula = f, Value = v, Symbol = sym, Kind = k, Rate = rate });

        // When temp works are separate, the LT item leaves section II and the following item is
        // renumbered from 3 to 2.
        bool sep = t.TempWorksSeparate;
        var gSym = GeneralCostBaseSymbol(p);
        row("II", "CHI PHÍ GIÁN TIẾP", "", null, "", ConstructionLineKind.Section);
        row("1", "Chi phí chung", $"{gSym} × {p.GeneralCostRate:P2}", t.GeneralCost, "C", ConstructionLineKind.Item, p.GeneralCostRate);
        if (!sep)
            row("2", "Nhà tạm, lán trại", $"T × {p.TempWorksRate:P2}", t.TempWorks, "LT", ConstructionLineKind.Item, p.TempWorksRate);
        row(sep ? "2" : "3", "CP một số công việc không xác định được khối lượng từ thiết kế",
            $"T × {p.UndefinedWorkRate:P2}", t.UndefinedWork, "TT", ConstructionLineKind.Item, p.UndefinedWorkRate);
        // Formula text must match ReportTotals.IndirectCost, which adds TempWorks only when not
        // separate.
        row("", "Chi phí gián tiếp", sep ? "C + TT" : "C + LT + TT", t.IndirectCost, "GT", ConstructionLineKind.Total);
        row("III", "THU NHẬP CHỊU THUẾ TÍNH TRƯỚC",
            $"(T + GT) × {p.TaxableProfitRate:P2}", t.TaxableProfit, "TL", ConstructionLineKind.Section, p.TaxableProfitRate);
        row("", "Chi phí xây dựng trước thuế", "T + GT + TL", t.ConstructionBeforeVat, "G", ConstructionLineKind.Total);

        row("IV", "THUẾ GIÁ TRỊ GIA TĂNG", $"G × {p.VatRate:P0}", t.ConstructionVat, "GTGT", ConstructionLineKind.Section, p.VatRate);
        if (!sep)
        {
            // Without separation, Construction equals ConstructionWork, so the after-tax line is
            // also the grand total and nothing further is printed.
            row("", "CHI PHÍ XÂY DỰNG (sau thuế)", "G + GTGT", t.Construction, "Gxd", ConstructionLineKind.GrandTotal);
            return list;
        }
        row("", "Chi phí xây dựng sau thuế", "G + GTGT", t.ConstructionWork, "GXD", ConstructionLineKind.Total);
        // Value comes from t.TempWorks as computed elsewhere; the formula string is only a label
        // and is not evaluated here.
        row("V", "CHI PHÍ NHÀ TẠM ĐỂ Ở VÀ ĐIỀU HÀNH THI CÔNG", $"G × {p.TempWorksRate:P2} × (1 + {p.VatRate:P0})", t.TempWorks, "LT", ConstructionLineKind.Section, p.TempWorksRate);
        // Grand total here is ConstructionWork plus TempWorks, matching ReportTotals.Construction
        // when separate.
        row("", "CHI PHÍ XÂY DỰNG (GXD + nhà tạm)", "GXD + LT", t.Construction, "G_XD", ConstructionLineKind.GrandTotal);
        return list;
    }
}
