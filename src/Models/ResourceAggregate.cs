/*
 * Builds two report views from a sequence of estimate items: a per-item breakdown and per-type
 * price comparison lists. Build goes through the items once. For each item it appends work-item,
 * group-header and resource rows to Breakdown. At the same time it folds every resource into a
 * dictionary of accumulators keyed by PriceKey. Percent-of-group resources are converted to money
 * and merged into one accumulator per type. After the loop, the accumulators are sorted, turned
 * into PriceCompareRow objects and split into the Material, Labor and Machine lists, each numbered
 * from 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace GalvoFen.Models;

/// <summary>Kết quả gom tài nguyên: bảng bóc tách + bảng so sánh giá theo loại.</summary>
public sealed class ResourceAggregateResult
{
    public List<MaterialBreakdownRow> Breakdown { get; } = new();
    public List<PriceCompareRow> Material { get; } = new();
    public List<PriceCompareRow> Labor { get; } = new();
    public List<PriceCompareRow> Machine { get; } = new();
}

/// <summary>
/// Gom tài nguyên ĐỘC LẬP (không phụ thuộc VM/View): bóc vật liệu + bảng giá so sánh.
/// Dòng % được quy đổi ra đồng và gộp thành một dòng ảo cho mỗi loại.
/// </summary>
public static class ResourceAggregateBuilder
{
    public const string PercentCode = "%";

    /// <summary>Khóa bảng giá theo loại + mã (dòng % dùng mã "%").</summary>
    public static string PriceKey(ResourceType t, string code) => $"{t}|{code}";

    public static string PercentName(ResourceType t) => t switch
    {
        ResourceType.Labor => "Nhân công khác (tính theo %)",
        ResourceType.Machine => "Máy khác (tính theo %)",
        _ => "Vật liệu khác (tính theo %)"
    };

    public static ResourceAggregateResult Build(
        IEnumerable<EstimateItem> items,
        Func<string, double?>? announced = null)
    {
        var r = new ResourceAggregateResult();
        // A null sequence yields an empty result rather than throwing.
        if (items == null) return r;
        var acc = new Dictionary<string, Accum>();
        int n = 0;
        foreach (var it in items)
        {
            // Items without resources add no rows and do not advance n, so Stt numbers only count
            // items that contribute.
            if (it.Resources == null || it.Resources.Count == 0) continue;
            n++;
            // Per type, this sums Consumption × UnitPriceSnapshot over non-percent resources for
            // one unit of the item; percent rows multiply this base. Example: 2 × 100 + 1 × 50
            // gives 250.
            Dictionary<ResourceType, double> baseOf = new(); // tổng giá gốc theo nhóm (cơ sở cho dòng %)
            foreach (var re in it.Resources) if (!re.IsPercentOfGroup)
                    baseOf[re.Type] = (baseOf.TryGetValue(re.Type, out var b) ? b : 0) + re.Consumption * re.UnitPriceSnapshot;
            // Every quantity and amount for a type is scaled by item quantity times that type's
            // factor, so factors can differ per type within one item.
            double GroupQty(ResourceType t) => it.Quantity * it.FactorFor(t); // hệ số per-workitem
            double BaseOf(ResourceType t) => baseOf.TryGetValue(t, out var v) ? v : 0;
            // Each resource amount is rounded separately, and the work-item Amount sums the
            // rounded values. Example: percent 0.05, base 250, group quantity 10 gives 125.
            double Amt(ResourceSnapshot re) => re.IsPercentOfGroup ? ReportMoney.R(re.GroupPercent * BaseOf(re.Type) * GroupQty(re.Type))
                                                                    : ReportMoney.R(re.Consumption * GroupQty(re.Type) * re.UnitPriceSnapshot);
            r.Breakdown.Add(new MaterialBreakdownRow { Kind = BreakdownRowKind.WorkItem, Stt = n.ToString(), Code = it.NormCode, Name = it.Name, Unit = it.Unit,
                Quantity = it.Quantity, Amount = it.Resources.Sum(Amt) });
            foreach (var (type, label) in new[] { (ResourceType.Material, "Vật liệu"), (ResourceType.Labor, "Nhân công"), (ResourceType.Machine, "Máy thi công") })
            {
                var rows = it.Resources.Where(rr => rr.Type == type).ToList();
                if (rows.Count == 0) continue;
                r.Breakdown.Add(new MaterialBreakdownRow { Kind = BreakdownRowKind.GroupHeader, Name = label, ResType = type });
                double gq = GroupQty(type);
                foreach (var rr in rows)
                {
                    bool pct = rr.IsPercentOfGroup;
                    r.Breakdown.Add(new MaterialBreakdownRow
                    {
                        Kind = BreakdownRowKind.Resource, Code = rr.ResourceId, Name = rr.Name, Unit = rr.Unit,
                        Norm = rr.Consumption, UnitPrice = pct ? BaseOf(type) : rr.UnitPriceSnapshot,
                        TotalConsumption = pct ? rr.GroupPercent * gq : rr.Consumption * gq, Amount = Amt(rr),
                        ResType = type, TechnicalTooltip = rr.TechnicalTooltip, PriceTooltip = rr.PriceTooltip
                    });
                }
            }
            foreach (var re in it.Resources)
            {
                if (re.IsPercentOfGroup)
                {
                    // Every percent resource of a type lands in one accumulator with BasePrice 1
                    // and unit "đồng". Its Quantity is therefore an unrounded money total.
                    var pk = PriceKey(re.Type, PercentCode); // 1 dòng ảo gộp mọi mã %
                    if (!acc.TryGetValue(pk, out var pa)) { pa = new Accum { Code = "", Name = PercentName(re.Type), Unit = "đồng", Type = re.Type, BasePrice = 1, Percent = true }; acc[pk] = pa; }
                    pa.Quantity += re.GroupPercent * BaseOf(re.Type) * GroupQty(re.Type);
                    continue;
                }
                // If a resource has no id, its name is used as the key, so it is still counted
                // separately.
                string rid = re.ResourceId; if (string.IsNullOrWhiteSpace(rid)) rid = re.Name;
                var key = PriceKey(re.Type, rid);
                if (!acc.TryGetValue(key, out var a))
                {
                    a = new Accum { Code = rid, Name = re.Name, Unit = re.Unit, Type = re.Type,
                        BasePrice = re.UnitPriceSnapshot, SourceDocument = re.SourceDocument, PriceSourceLocation = re.PriceSourceLocation };
                    acc[key] = a;
                }
                a.Quantity += re.Consumption * GroupQty(re.Type);
                // The last positive snapshot price wins; zero or negative prices never overwrite
                // an earlier one.
                if (re.UnitPriceSnapshot > 0) a.BasePrice = re.UnitPriceSnapshot;
                // The first non-empty price source is kept. SourceDocument is replaced only
                // together with it, so the two stay consistent.
                if (string.IsNullOrWhiteSpace(a.PriceSourceLocation) && !string.IsNullOrWhiteSpace(re.PriceSourceLocation))
                {
                    a.PriceSourceLocation = re.PriceSourceLocation;
                    if (!string.IsNullOrWhiteSpace(re.SourceDocument)) a.SourceDocument = re.SourceDocument;
                }
            }
        }
        int i1 = 0, i2 = 0, i3 = 0;
        // Rows are ordered by type, then non-percent before percent (false sorts first), then by
        // code ignoring case. This puts the percent row last in each type.
        foreach (var a in acc.Values.OrderBy(a => a.Type).ThenBy(a => a.Percent).ThenBy(a => a.Code, StringComparer.OrdinalIgnoreCase))
        {
            // Object initializers run in the written order, so IsPercentRow and BasePrice are set
            // before AnnouncedPrice. The setter's clamp for percent rows can therefore see them. A
            // null callback or a null result falls back to BasePrice.
            var row = new PriceCompareRow { Code = a.Code, Name = a.Name, Unit = a.Unit, Type = a.Type, Quantity = a.Quantity, BasePrice = a.BasePrice,
                SourceDocument = a.Percent ? "Tính theo % của định mức" : a.SourceDocument,
                PriceSourceLocation = a.PriceSourceLocation, IsPercentRow = a.Percent,
                AnnouncedPrice = a.Percent ? a.BasePrice : ((announced?.Invoke(PriceKey(a.Type, a.Code))) ?? a.BasePrice) };
            // Types other than these three get no price comparison row.
            switch (a.Type) { case ResourceType.Material: row.Stt = ++i1; r.Material.Add(row); break;
                case ResourceType.Labor: row.Stt = ++i2; r.Labor.Add(row); break; case ResourceType.Machine: row.Stt = ++i3; r.Machine.Add(row); break; }
        }
        return r;
    }
    private sealed class Accum { public string Code = "", Name = "", Unit = "", SourceDocument = "", PriceSourceLocation = ""; public ResourceType Type; public double Quantity, BasePrice; public bool Percent; }
}
