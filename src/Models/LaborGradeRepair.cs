using System;
using System.Collections.Generic;
using System.Linq;
using GalvoFen.Services;

namespace GalvoFen.Models;

/// <summary>
/// On load, labour lines whose grade column is blank but whose name carries a grade ("Nhân công
/// 3,5/7") are repriced at that grade (TT13/2021 day rate of the project's region and level).
/// </summary>
public static class LaborGradeRepair
{
    public static List<LaborGradeFixItem> Apply(EstimateProject project, LaborPricingCatalog? catalog)
    {
        var fixes = new List<LaborGradeFixItem>();
        if (project == null || catalog == null) return fixes;
        foreach (var v in project.Versions)
        foreach (var item in v.Items)
        {
            bool changed = false;
            foreach (var r in item.Resources.Where(r => r.Type == ResourceType.Labor && string.IsNullOrWhiteSpace(r.LaborGrade)))
            {
                var grade = LaborGradeMath.FromName(r.Name);
                if (grade.Length == 0) continue;
                var entry = catalog.BuildLaborNominalEntry(r.ResourceId, grade, project.LaborRegion, project.LaborPriceLevel,
                    item.PricingDate);
                if (entry == null) continue;
                double oldPrice = r.UnitPriceSnapshot, newPrice = entry.UnitPriceExVat;
                r.LaborGrade = grade;
                if (Math.Abs(newPrice - oldPrice) < 0.5) continue;
                r.UnitPriceSnapshot = newPrice;
                changed = true;
                fixes.Add(new LaborGradeFixItem(v.VersionName, item.Id, item.NormCode, item.Name, r.Name, grade,
                    oldPrice, newPrice, (newPrice - oldPrice) * r.Consumption * item.Quantity));
            }
            if (changed) item.InvalidateCostCache();
        }
        return fixes;
    }
}

/// <summary>Resources of the estimate with no unit price (EstimateService.FindMissingPrices).</summary>
public sealed class MissingPriceReport
{
    public List<MissingPriceItem> Items { get; } = new();
    public bool HasMissing => Items.Count > 0;
    public int DistinctCount => Items.Count;
    public int TotalOccurrences => Items.Sum(i => i.Occurrences);
}

public sealed class MissingPriceItem
{
    public ResourceType Type { get; init; }
    public string ResourceId { get; init; } = "";
    public string Name { get; init; } = "";
    public string Unit { get; init; } = "";
    public int Occurrences { get; set; }
    /// <summary>The line has no resource id (the name did not resolve).</summary>
    public bool NoResourceMatch { get; init; }
    public string MatchHint { get; init; } = "";
}
