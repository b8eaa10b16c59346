using System;
using System.Collections.Generic;
using System.Linq;
using GalvoFen.Models;
using Microsoft.EntityFrameworkCore;

namespace GalvoFen.Services;

/// <summary>Chỉ số giá điều chỉnh (theo kỳ) — bù trượt giá khi giá nguồn cũ hơn ngày tính toán.</summary>
public class PriceIndexService : IPriceIndexCatalog
{
    private readonly MasterDbContext _ctx;
    private readonly Dictionary<string, PriceIndexEntry> _cache = new();

    public PriceIndexService(MasterDbContext ctx)
    {
        _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
    }

    /// <summary>Chỉ số có hiệu lực TẠI ngày đó (PeriodStart ≤ date ≤ PeriodEnd); null nếu ngoài phạm vi đã lưu.</summary>
    public PriceIndexEntry? GetIndexAt(string? provinceCode, string? workType, PriceIndexCategory category, DateTime date)
    {
        // The key drops the time of day, so every call on the same calendar date shares one cache
        // slot even though the query compares the full DateTime.
        var key = $"{provinceCode}|{workType}|{category}|{date.Date.Ticks}";
        if (_cache.TryGetValue(key, out var cached)) return cached;
        var hit = _ctx.PriceIndexEntries.AsNoTracking()
            .Where(p => p.ProvinceCode == provinceCode && p.WorkType == workType && p.Category == category
                        && p.PeriodStart <= date && p.PeriodEnd >= date)
            .OrderByDescending(p => p.PeriodStart)
            .FirstOrDefault();
        // Misses are not cached, so a date outside every stored period queries the database again
        // on each call.
        if (hit != null) _cache[key] = hit;
        return hit;
    }

    /// <summary>Tỷ lệ trượt giá (TargetIndex / BaseIndex − 1); 0 nếu thiếu dữ liệu.
    /// <paramref name="category"/> quyết định loại chỉ số được dùng.</summary>
    public double GetEscalationRate(string? provinceCode, string? workType,
        DateTime baseDate, DateTime targetDate, PriceIndexCategory category = PriceIndexCategory.Combined)
    {
        // Base and target must resolve under the same province, work type and category; a gap in
        // either returns 0 rather than a partial rate.
        var b = GetIndexAt(provinceCode, workType, category, baseDate);
        var t = GetIndexAt(provinceCode, workType, category, targetDate);
        if (b == null || t == null) return 0;
        if (b.IndexValue <= 0) return 0;
        // Example: base 120, target 138 gives (138 − 120) / 120 = 0.15, i.e. 15% escalation; a
        // lower target yields a negative rate.
        return (t.IndexValue - b.IndexValue) / b.IndexValue;
    }

    /// <summary>Thêm một chỉ số và xoá bộ nhớ đệm.</summary>
    public void AddIndex(PriceIndexEntry entry)
    {
        _ctx.PriceIndexEntries.Add(entry);
        _ctx.SaveChanges();
        // Clearing after SaveChanges keeps cached hits from hiding a newer overlapping period; if
        // SaveChanges throws, the cache stays as it was.
        _cache.Clear();
    }
}
