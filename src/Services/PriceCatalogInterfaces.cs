using System;
using GalvoFen.Models;

namespace GalvoFen.Services;

/// <summary>Unit price of a resource at a date (implemented by <see cref="PriceCatalogService"/>).</summary>
public interface IPriceCatalog
{
    PriceEntry? GetPriceAt(string resourceKey, ResourceType type, DateTime date);
}

/// <summary>Construction price indices (implemented by <see cref="PriceIndexService"/>).</summary>
public interface IPriceIndexCatalog
{
    PriceIndexEntry? GetIndexAt(string? provinceCode, string? workType, PriceIndexCategory category, DateTime date);
    double GetEscalationRate(string? provinceCode, string? workType, DateTime baseDate, DateTime targetDate,
        PriceIndexCategory category = PriceIndexCategory.Combined);
}
