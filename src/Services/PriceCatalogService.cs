/*
 * Reads and maintains dated unit prices in the PriceEntries set of an Entity Framework Core
 * context, where each row is valid from EffectiveFrom through EffectiveTo inclusive and a null
 * EffectiveTo means the row is still open. Location lookups fall back from ward to region to
 * province and finally to rows with no province and no ward. At each level the rows with the
 * newest EffectiveFrom form a tier ordered by ascending price: single-price lookups take the
 * cheapest row of that tier, and candidate lookups return the whole tier. An optional alias map
 * widens a resource key so rows sharing its alias id also match. Write methods change rows, save
 * through the context and clear the in-memory cache, which only GetPriceAt fills.
 */
using GalvoFen.Models;
using Microsoft.EntityFrameworkCore;

namespace GalvoFen.Services;

public class PriceCatalogService : IPriceCatalog
{
    private readonly MasterDbContext _ctx;
    private readonly VCodeAliasMapService _aliasMap;
    /// <summary>
    /// The first tuple element holds the resource key passed to GetPriceAt, not a province. Dates
    /// must match to the tick, so two calls on the same day at different times are cached
    /// separately. Null results are stored as well, so a miss is not queried again until ClearCache
    /// runs.
    /// </summary>
    private readonly Dictionary<(string ProvinceKey, ResourceType Type, long TicksUtc), PriceEntry> _cache = new();

    public PriceCatalogService(MasterDbContext ctx, VCodeAliasMapService? aliasMap = null)
    {
        _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
        // The alias map may be null. Every read of it goes through a null-conditional access, so
        // without a map no alias expansion happens.
        _aliasMap = aliasMap!;
    }

    /// <summary>
    /// Returns null when there is no map or no alias for the key. Callers then match on ResourceId
    /// alone.
    /// </summary>
    private string? ResolveAliasId(string resourceKey) => _aliasMap?.GetAliasId(resourceKey);

    /// <summary>
    /// Example: rows starting 1 Jan at 120 and 100, and rows starting 1 Mar at 130 and 110, give
    /// [110, 130]. The empty check returns a fresh list before Max runs, because Max throws on an
    /// empty sequence.
    /// </summary>
    private static List<PriceEntry> LatestTier(IEnumerable<PriceEntry> rows)
    {
        // Reuses the input when it is already a list. Otherwise the input is materialised once, so
        // a query source is executed a single time for both Max and Where.
        var list = rows as IList<PriceEntry> ?? rows.ToList();
        if (list.Count == 0) return new List<PriceEntry>();
        var latest = list.Max(p => p.EffectiveFrom);
        return list.Where(p => p.EffectiveFrom == latest).OrderBy(p => p.UnitPriceExVat).ToList();
    }

    /// <summary>
    /// Cheapest row among those with the newest start date. Returns null when there are no rows.
    /// </summary>
    private static PriceEntry? PickLatestThenMin(IEnumerable<PriceEntry> rows)
    {
        return LatestTier(rows).FirstOrDefault();
    }

    /// <summary>
    /// Matches ResourceId exactly, with no alias and no location filter, so rows from any province
    /// or ward qualify. Among overlapping rows the newest EffectiveFrom wins, and ties fall to
    /// database order.
    /// </summary>
    public PriceEntry? GetPriceAt(string resourceKey, ResourceType type, DateTime date)
    {
        if (string.IsNullOrEmpty(resourceKey)) return null;
        var key = (resourceKey, type, date.Ticks);
        if (_cache.TryGetValue(key, out var cached)) return cached;

        var result = _ctx.PriceEntries.AsNoTracking()
            .Where(p => p.ResourceId == resourceKey &&
                       p.Type == type &&
                       p.EffectiveFrom <= date &&
                       (p.EffectiveTo == null || p.EffectiveTo >= date))
            .OrderByDescending(p => p.EffectiveFrom)
            .FirstOrDefault();

        _cache[key] = result!;
        return result;
    }

    /// <summary>
    /// Not cached. Only rows with a null or empty ProvinceCode and a null WardCode count, and rows
    /// with the key's alias id match as well as rows with the key itself.
    /// </summary>
    public PriceEntry? GetNationwidePrice(string resourceKey, ResourceType type, DateTime date)
    {
        if (string.IsNullOrEmpty(resourceKey)) return null;
        var aliasId = ResolveAliasId(resourceKey);

        // Toàn quốc = mặt bằng giá nền: bỏ qua bản ghi gắn tỉnh/phường.
        var nation = _ctx.PriceEntries.AsNoTracking()
            .Where(p => p.Type == type &&
                       (p.ProvinceCode == null || p.ProvinceCode == "") &&
                       p.WardCode == null &&
                       p.EffectiveFrom <= date &&
                       (p.EffectiveTo == null || p.EffectiveTo >= date) &&
                       (p.ResourceId == resourceKey || (aliasId != null && p.AliasId == aliasId)))
            .ToList();
        return PickLatestThenMin(nation);
    }

    /// <summary>
    /// Groups the incoming rows by series (ResourceId, Type, ProvinceCode, WardCode, SupplierKey)
    /// and closes matching open rows in the database before inserting. Returns the number of
    /// incoming rows. Empty input returns 0 before the change tracker is touched.
    /// </summary>
    public int BulkImport(IEnumerable<PriceEntry> prices, string source = "")
    {
        var priceList = prices.ToList();
        if (priceList.Count == 0) return 0;

        // Automatic change detection is turned off for the batch, and the finally block restores
        // the previous setting even if a save throws. The closed rows are marked through explicit
        // Update calls, so they are still written.
        var prevAuto = _ctx.ChangeTracker.AutoDetectChangesEnabled;
        _ctx.ChangeTracker.AutoDetectChangesEnabled = false;
        try
        {
            var grouped = priceList.GroupBy(p => (p.ResourceId, p.Type, p.ProvinceCode, p.WardCode, p.SupplierKey));

            foreach (var grp in grouped)
            {
                // Takes the earliest EffectiveFrom in the group as the reference date. For
                // example, new rows starting 1 Mar and 1 May give 1 Mar.
                var latestNew = grp.ToList().OrderBy(p => p.EffectiveFrom).First();

                var active = _ctx.PriceEntries
                    .Where(p => p.ResourceId == grp.Key.ResourceId &&
                               p.Type == grp.Key.Type &&
                               p.ProvinceCode == grp.Key.ProvinceCode &&
                               p.WardCode == grp.Key.WardCode &&
                               p.SupplierKey == grp.Key.SupplierKey &&
                               p.EffectiveTo == null)
                    .ToList();

                // Bản ghi cùng ngày hiệu lực chỉ bị đóng khi SupplierKey rỗng.
                bool sameSource = string.IsNullOrEmpty(grp.Key.SupplierKey);
                foreach (var old in active)
                {
                    // Example with reference date 1 Mar: an open row from 1 Jan gets EffectiveTo
                    // 28 Feb in a non-leap year, and an open row from 1 Apr stays open. A row
                    // starting on 1 Mar itself is closed only for an empty SupplierKey, and then
                    // it ends the day before it starts. The later filters that require EffectiveTo
                    // >= EffectiveFrom leave such rows out.
                    if (old.EffectiveFrom < latestNew.EffectiveFrom ||
                        (old.EffectiveFrom == latestNew.EffectiveFrom && sameSource))
                    {
                        // AddDays keeps the time-of-day part of the reference date.
                        old.EffectiveTo = latestNew.EffectiveFrom.AddDays(-1);
                        _ctx.PriceEntries.Update(old);
                    }
                }
            }

            // Local time, taken once, so every row in the batch gets the same RecordedAt.
            var now = DateTime.Now;
            foreach (var p in priceList)
            {
                p.RecordedAt = now;
                // An ImportedBy already set on a row is kept. Otherwise the source argument is
                // used, which defaults to an empty string.
                if (string.IsNullOrEmpty(p.ImportedBy)) p.ImportedBy = source;
            }

            _ctx.PriceEntries.AddRange(priceList);
            // This save writes the closures and the new rows together. The audit row follows in a
            // second save, so the prices are already stored if that save fails.
            _ctx.SaveChanges();

            // grouped is a deferred grouping, so Count() regroups priceList to get the number of
            // series.
            _ctx.AuditLogs.Add(new AuditLogEntry
            {
                Action = "BulkImport",
                EntityType = "PriceEntry",
                EntityId = "",
                Description = $"Import {priceList.Count} prices from {source}",
                Details = $"Group count: {grouped.Count()}"
            });
            _ctx.SaveChanges();

            // Flush WAL vào file chính.
            _ctx?.Checkpoint();

            // Cleared after the writes so GetPriceAt cannot return results cached before the
            // import.
            ClearCache();
            return priceList.Count;
        }
        finally
        {
            _ctx.ChangeTracker.AutoDetectChangesEnabled = prevAuto;
        }
    }

    public void ClearCache() => _cache.Clear();

    /// <summary>
    /// Runs a count query on every read.
    /// </summary>
    public int TotalRecords => _ctx.PriceEntries.Count();

    /// <summary>
    /// Counts only open-ended rows, whatever their start date.
    /// </summary>
    public int CurrentRecords => _ctx.PriceEntries.Count(p => p.EffectiveTo == null);

    public int CacheSize => _cache.Count;

    /// <summary>
    /// Returns each month by EffectiveFrom with its row count, newest month first. Example: rows
    /// starting 3 Feb, 20 Feb and 1 Mar give [(1 Mar, 1), (1 Feb, 2)]. The province code is trimmed
    /// before matching.
    /// </summary>
    public List<(DateTime Month, int Rows)> GetProvinceMonths(string provinceCode)
    {
        if (string.IsNullOrWhiteSpace(provinceCode)) return new List<(DateTime, int)>();
        var prov = provinceCode.Trim();
        var q = _ctx.PriceEntries.AsNoTracking().Where(p => p.ProvinceCode == prov);
        // Only the two date columns are loaded. The EffectiveTo >= EffectiveFrom filter and the
        // grouping then run in memory.
        return q.Select(p => new { p.EffectiveFrom, p.EffectiveTo })
            .ToList()
            .Where(p => !p.EffectiveTo.HasValue || p.EffectiveTo.Value >= p.EffectiveFrom)
            .GroupBy(p => new DateTime(p.EffectiveFrom.Year, p.EffectiveFrom.Month, 1))
            .OrderByDescending(g => g.Key)
            .Select(g => (g.Key, g.Count()))
            .ToList();
    }

    public List<PriceEntry> GetProvinceMonthRows(string provinceCode, DateTime month)
    {
        if (string.IsNullOrWhiteSpace(provinceCode)) return new List<PriceEntry>();
        var prov = provinceCode.Trim();
        // Any day of the month selects the whole month as a half-open range. For example, 15 Apr
        // gives 1 Apr up to, but not including, 1 May.
        var from = new DateTime(month.Year, month.Month, 1);
        var to = from.AddMonths(1);
        return _ctx.PriceEntries.AsNoTracking()
            .Where(p => p.ProvinceCode == prov &&
                        p.EffectiveFrom >= from && p.EffectiveFrom < to)
            .ToList()
            .Where(p => p.EffectiveTo == null || p.EffectiveTo >= p.EffectiveFrom)
            .ToList();
    }

    /// <summary>
    /// The province code is matched untrimmed and there is no type filter. One row is kept per
    /// (ResourceId, WardCode, Region, SupplierKey), the one with the newest EffectiveFrom that is
    /// valid on asOfDate.
    /// </summary>
    public List<PriceEntry> GetProvinceSnapshot(string provinceCode, DateTime asOfDate)
    {
        if (string.IsNullOrEmpty(provinceCode)) return new List<PriceEntry>();
        var rows = _ctx.PriceEntries.AsNoTracking().Where(p => p.ProvinceCode == provinceCode)
            .Where(p => p.EffectiveFrom <= asOfDate && (p.EffectiveTo == null || p.EffectiveTo >= asOfDate)).ToList();
        return rows.GroupBy(p => (p.ResourceId, p.WardCode, p.Region, p.SupplierKey)).Select(g => g.OrderByDescending(p => p.EffectiveFrom).First()).ToList();
    }

    /// <summary>
    /// Tries the ward, then the region (rows without a ward), then the province (rows without a
    /// ward or region), then nationwide rows. The ward and region steps are skipped when their
    /// argument is empty. MatchLevel carries the label of the level that matched. With no match,
    /// Found is false and the default label is kept.
    /// </summary>
    public LocatedPrice GetPriceAtLocation(string resourceKey, ResourceType type, DateTime date,
        string provinceCode, string? wardCode = null, string? region = null)
    {
        if (string.IsNullOrEmpty(resourceKey) || string.IsNullOrEmpty(provinceCode))
            return new LocatedPrice();

        var aliasId = ResolveAliasId(resourceKey);

        // Each call builds a fresh query carrying the shared type, province, key or alias, and
        // date filters, so each level only adds its own ward and region condition.
        IQueryable<PriceEntry> ByLocation()
            => _ctx.PriceEntries.AsNoTracking()
                .Where(p => p.Type == type && p.ProvinceCode == provinceCode &&
                            (p.ResourceId == resourceKey || (aliasId != null && p.AliasId == aliasId)) &&
                            p.EffectiveFrom <= date && (p.EffectiveTo == null || p.EffectiveTo >= date));

        if (!string.IsNullOrEmpty(wardCode))
        {
            var w = ByLocation().Where(p => p.WardCode == wardCode);
            var e = PickFromQuery(w);
            if (e != null) return new LocatedPrice { Entry = e, MatchLevel = "Phường" };
        }
        if (!string.IsNullOrEmpty(region))
        {
            // Requiring a null WardCode keeps ward-level rows from counting as region matches.
            var r = ByLocation().Where(p => p.WardCode == null && p.Region == region);
            var e = PickFromQuery(r);
            if (e != null) return new LocatedPrice { Entry = e, MatchLevel = "Vùng" };
        }
        var prov = ByLocation().Where(p => p.WardCode == null && p.Region == null);
        var pe = PickFromQuery(prov);
        if (pe != null) return new LocatedPrice { Entry = pe, MatchLevel = "Tỉnh" };

        var nationPick = GetNationwidePrice(resourceKey, type, date);
        if (nationPick != null) return new LocatedPrice { Entry = nationPick, MatchLevel = "Giá nền" };

        return new LocatedPrice();
    }

    /// <summary>
    /// Uses the same fallback order as GetPriceAtLocation but returns the whole newest tier,
    /// ordered from cheapest to dearest. The canonical unit is looked up only when an alias id was
    /// found.
    /// </summary>
    public SupplierCandidateSet GetSupplierCandidates(string resourceKey, ResourceType type,
        DateTime date, string provinceCode, string? wardCode = null, string? region = null)
    {
        if (string.IsNullOrEmpty(resourceKey) || string.IsNullOrEmpty(provinceCode))
            return new SupplierCandidateSet();

        var aliasId = ResolveAliasId(resourceKey);
        var canonicalUnit = aliasId != null ? _aliasMap?.GetCanonicalUnit(aliasId) : null;

        IQueryable<PriceEntry> ByLocation()
            => _ctx.PriceEntries.AsNoTracking()
                .Where(p => p.Type == type && p.ProvinceCode == provinceCode &&
                            (p.ResourceId == resourceKey || (aliasId != null && p.AliasId == aliasId)) &&
                            p.EffectiveFrom <= date && (p.EffectiveTo == null || p.EffectiveTo >= date));

        SupplierCandidateSet Pack(List<PriceEntry> rows, string level)
            => new SupplierCandidateSet { Candidates = rows, MatchLevel = level,
                                          AliasId = aliasId, CanonicalUnit = canonicalUnit };

        if (!string.IsNullOrEmpty(wardCode))
        {
            // An IQueryable is not an IList, so LatestTier executes the query here.
            var tier = LatestTier(ByLocation().Where(p => p.WardCode == wardCode));
            if (tier.Count > 0) return Pack(tier, "Phường");
        }
        if (!string.IsNullOrEmpty(region))
        {
            var tier = LatestTier(ByLocation().Where(p => p.WardCode == null && p.Region == region));
            if (tier.Count > 0) return Pack(tier, "Vùng");
        }
        var provTier = LatestTier(ByLocation().Where(p => p.WardCode == null && p.Region == null));
        if (provTier.Count > 0) return Pack(provTier, "Tỉnh");

        // Fallback toàn quốc (không phân biệt tỉnh): giá nền cho vật liệu chưa có ở cấp tỉnh.
        var nationTier = LatestTier(_ctx.PriceEntries.AsNoTracking()
            .Where(p => p.Type == type &&
                       (p.ProvinceCode == null || p.ProvinceCode == "") &&
                       p.WardCode == null &&
                       p.EffectiveFrom <= date &&
                       (p.EffectiveTo == null || p.EffectiveTo >= date) &&
                       (p.ResourceId == resourceKey || (aliasId != null && p.AliasId == aliasId)))
            .ToList());
        if (nationTier.Count > 0) return Pack(nationTier, "Giá nền");

        // When nothing matches, the set is empty but still carries the alias id and canonical
        // unit.
        return new SupplierCandidateSet { AliasId = aliasId, CanonicalUnit = canonicalUnit };
    }

    /// <summary>
    /// The province code is not trimmed. Only null ward codes are excluded, so an empty ward code
    /// can appear in the list.
    /// </summary>
    public List<string> GetWards(string provinceCode)
    {
        return _ctx.PriceEntries.AsNoTracking()
            .Where(p => p.ProvinceCode == provinceCode && p.WardCode != null)
            .Select(p => p.WardCode!)
            .Distinct()
            .OrderBy(w => w)
            .ToList();
    }

    /// <summary>
    /// Counts distinct resources per ward across all provinces. Example: resource X on three rows
    /// and Y on one row in ward A gives (A, 2). The distinct step runs in the database and the
    /// grouping runs in memory.
    /// </summary>
    public List<(string WardCode, int Rows)> GetWardsWithCounts()
    {
        return _ctx.PriceEntries.AsNoTracking()
            .Where(p => p.WardCode != null && p.WardCode != "" && p.ResourceId != null && p.ResourceId != "")
            .Select(p => new { p.WardCode, p.ResourceId })
            .Distinct()
            .ToList()
            .GroupBy(x => x.WardCode!)
            .Select(g => (g.Key, g.Count()))
            .OrderBy(t => t.Key)
            .ToList();
    }

    /// <summary>Nạp nhanh: mã tài nguyên → tập mã phường đã nạp giá.</summary>
    public Dictionary<string, HashSet<string>> GetWardSlugsByResource()
    {
        // Keys and ward sets both ignore case, so resource ids or ward codes that differ only in
        // case are merged.
        var map = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        var rows = _ctx.PriceEntries.AsNoTracking()
            .Where(p => p.WardCode != null && p.WardCode != "" &&
                        p.ResourceId != null && p.ResourceId != "")
            .Select(p => new { p.ResourceId, p.WardCode })
            .Distinct()
            .ToList();
        foreach (var x in rows)
        {
            if (!map.TryGetValue(x.ResourceId!, out var set))
            {
                set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                map[x.ResourceId!] = set;
            }
            set.Add(x.WardCode!);
        }
        return map;
    }

    public List<string> GetProvinces()
    {
        // Nationwide rows can add a null or empty province code to the list.
        return _ctx.PriceEntries.AsNoTracking()
            .Select(p => p.ProvinceCode)
            .Distinct()
            .OrderBy(p => p)
            .ToList();
    }

    /// <summary>
    /// Arguments are used untrimmed. With an empty wardSlug every row of the province qualifies,
    /// and each ward, including rows without a ward, keeps its own newest row per resource.
    /// </summary>
    public List<PriceEntry> GetCatalogSnapshot(string provinceCode, string wardSlug, DateTime date, ResourceType? type = null, string? keyword = null)
    {
        var q = _ctx.PriceEntries.AsNoTracking()
            .Where(p => p.ProvinceCode == provinceCode &&
                        p.EffectiveFrom <= date &&
                        (p.EffectiveTo == null || p.EffectiveTo >= date));

        if (!string.IsNullOrEmpty(wardSlug))
            q = q.Where(p => p.WardCode == wardSlug);
        if (type.HasValue)
            q = q.Where(p => p.Type == type.Value);
        if (!string.IsNullOrWhiteSpace(keyword))
        {
            var k = keyword.Trim();
            // The keyword is wrapped in % for a LIKE contains-match. Any % or _ it contains act as
            // wildcards.
            q = q.Where(p => EF.Functions.Like(p.ResourceName, $"%{k}%"));
        }

        return q.ToList()
            .GroupBy(p => (p.ResourceId, p.WardCode))
            .Select(g => g.OrderByDescending(p => p.EffectiveFrom).First())
            .OrderBy(p => p.ResourceName)
            .ToList();
    }

    /// <summary>
    /// Mặt bằng giá toàn quốc tại <paramref name="date"/>: bản ghi KHÔNG gắn tỉnh/phường,
    /// mỗi mã chọn bản ghi đang hiệu lực gần nhất.
    /// </summary>
    public List<PriceEntry> GetNationwideSnapshot(DateTime date, ResourceType? type = null, string? keyword = null)
    {
        // Grouping is by ResourceId alone, so for each resource the valid row with the newest
        // start wins, whatever its type or supplier.
        var q = _ctx.PriceEntries.AsNoTracking()
            .Where(p => (p.ProvinceCode == null || p.ProvinceCode == "") &&
                        p.WardCode == null &&
                        p.EffectiveFrom <= date &&
                        (p.EffectiveTo == null || p.EffectiveTo >= date));
        if (type.HasValue)
            q = q.Where(p => p.Type == type.Value);
        if (!string.IsNullOrWhiteSpace(keyword))
        {
            var k = keyword.Trim();
            q = q.Where(p => EF.Functions.Like(p.ResourceName, $"%{k}%"));
        }
        return q.ToList()
            .GroupBy(p => p.ResourceId)
            .Select(g => g.OrderByDescending(p => p.EffectiveFrom).First())
            .OrderBy(p => p.ResourceName)
            .ToList();
    }

    /// <summary>
    /// Every row for the resource in the province, closed or open, oldest first. No alias is
    /// applied. An empty wardSlug returns all wards and rows without a ward.
    /// </summary>
    public List<PriceEntry> GetLocationHistory(string resourceKey, ResourceType type, string provinceCode, string? wardSlug)
    {
        var q = _ctx.PriceEntries.AsNoTracking()
            .Where(p => p.Type == type && p.ProvinceCode == provinceCode && p.ResourceId == resourceKey);
        if (!string.IsNullOrEmpty(wardSlug))
            q = q.Where(p => p.WardCode == wardSlug);

        return q.OrderBy(p => p.EffectiveFrom).ToList();
    }

    /// <summary>
    /// Gỡ gói giá: xoá mọi hàng giá có PackageId của gói và bản ghi gói,
    /// rồi mở lại các chuỗi giá trong tỉnh mà gói đã đóng.
    /// </summary>
    /// <param name="provinceCode">Mã tỉnh (rỗng = không mở lại chuỗi).</param>
    /// <param name="packageId">Id gói. Bắt buộc.</param>
    /// <param name="effectiveFrom">Ngày hiệu lực của gói.</param>
    /// <returns>Số hàng đã xoá.</returns>
    public int RemovePackageRows(string provinceCode, string packageId, DateTime effectiveFrom)
    {
        if (string.IsNullOrWhiteSpace(packageId)) return 0;
        var prov = (provinceCode ?? "").Trim();
        var pkg = packageId.Trim();
        // Time of day is dropped. Example: a package effective 1 Jun 10:00 gives from = 1 Jun and
        // closedAt = 31 May.
        var from = effectiveFrom.Date;
        var closedAt = from.AddDays(-1);
        int deleted;
        // Deletes and the series reopening are committed together, in a single save inside the
        // transaction.
        using (var tx = _ctx.Database.BeginTransaction())
        {
            try
            {
                var prRows = _ctx.PriceEntries.Where(p => p.PackageId == pkg).ToList();
                deleted = prRows.Count;
                if (deleted > 0) _ctx.PriceEntries.RemoveRange(prRows);
                var byPackage = _ctx.ProvincePricePackages.Where(g => g.Id == pkg).ToList();
                if (byPackage.Count > 0) _ctx.ProvincePricePackages.RemoveRange(byPackage);
                // Chỉ mở lại chuỗi khi thật sự xoá hàng giá.
                if (deleted > 0 && prov.Length > 0)
                    ReopenSeriesClosedBy(prov, pkg, from, closedAt);
                // Persists the removals and the EffectiveTo changes made on tracked rows by
                // ReopenSeriesClosedBy.
                _ctx.SaveChanges();
                tx.Commit();
            }
            catch
            {
                // Rolls back and rethrows, so the checkpoint and cache clearing below do not run.
                tx.Rollback();
                throw;
            }
        }
        // Checkpoint rồi xoá cache, ngoài transaction.
        if (deleted > 0) { _ctx.Checkpoint(); ClearCache(); }
        return deleted;
    }

    /// <summary>Khoá chuỗi giá: (ResourceId, Type, WardCode, SupplierKey).</summary>
    private static string SeriesKey(string resourceId, ResourceType type, string ward, string supplier)
        => $"{resourceId}|{(int)type}|{ward}|{supplier}";

    /// <summary>
    /// Sau khi xoá hàng giá của gói <paramref name="pkg"/> trong tỉnh <paramref name="prov"/>:
    /// mỗi bản giá khác gói có EffectiveTo = <paramref name="closedAt"/> và EffectiveFrom &lt; <paramref name="from"/>
    /// được đặt lại EffectiveTo = (ngày bắt đầu kế tiếp của cùng chuỗi) - 1, hoặc mở hẳn (null) khi không còn bản sau.
    /// </summary>
    private void ReopenSeriesClosedBy(string prov, string pkg, DateTime from, DateTime closedAt)
    {
        // Các bản giá còn lại trong tỉnh, không thuộc gói bị xoá.
        var all = _ctx.PriceEntries.AsNoTracking()
            .Where(p => p.ProvinceCode == prov && p.PackageId != pkg);
        // Ngày bắt đầu (đã sắp xếp) của từng chuỗi.
        var others = all.Select(p => new { p.ResourceId, p.Type, p.WardCode,
                                           p.SupplierKey, p.EffectiveFrom, p.EffectiveTo })
            .ToList().Where(p => !p.EffectiveTo.HasValue || p.EffectiveTo.Value >= p.EffectiveFrom);
        // The province is left out of the key because every row here already shares it. Each
        // series maps to its distinct start dates in ascending order, taken from the package's
        // rows.
        var othersByKey = others.GroupBy(p => SeriesKey(p.ResourceId, p.Type, p.WardCode, p.SupplierKey))
            .ToDictionary(g => g.Key, g => g.Select(x => x.EffectiveFrom.Date).Distinct().OrderBy(d => d).ToList());
        // This query is tracked, so the EffectiveTo values set below are written by the caller's
        // SaveChanges. It matches rows ending exactly on closedAt that started before the package
        // date.
        var closedHere = _ctx.PriceEntries.Where(p => p.ProvinceCode == prov && p.PackageId != pkg
                                                  && p.EffectiveTo == closedAt && p.EffectiveFrom < from).ToList();
        foreach (var old in closedHere)
        {
            DateTime? nextTo = null;
            if (othersByKey.TryGetValue(SeriesKey(old.ResourceId, old.Type, old.WardCode, old.SupplierKey),
                                        out var dates))
            {
                // Ngày bắt đầu đầu tiên sau bản giá này trong cùng chuỗi.
                DateTime oldFrom = old.EffectiveFrom.Date;
                // Example: a series whose remaining rows start 1 Jan and 1 Sep, after a removed
                // package row starting 1 Jun. The 1 Jan row, closed on 31 May, moves to end on 31
                // Aug. With no later start it is reopened with a null EffectiveTo.
                foreach (var d in dates)
                    if (d > oldFrom) { nextTo = d; break; }
            }
            old.EffectiveTo = nextTo.HasValue ? nextTo.Value.AddDays(-1) : (DateTime?)null;
        }
    }

    /// <summary>
    /// Trỏ các bản giá từ mã nguồn sang mã đích.
    /// </summary>
    /// <returns>Số bản giá được cập nhật.</returns>
    public int RepointResource(string fromResourceId, string toResourceId)
    {
        // The equality check ignores case, while the row match below relies on the database
        // comparison.
        if (string.IsNullOrEmpty(fromResourceId) || string.IsNullOrEmpty(toResourceId)
            || string.Equals(fromResourceId, toResourceId, StringComparison.OrdinalIgnoreCase))
            return 0;
        var oldRows = _ctx.PriceEntries.Where(p => p.ResourceId == fromResourceId).ToList();
        // The rows are tracked, so changing ResourceId in place is enough for SaveChanges to
        // update them.
        foreach (var e in oldRows) e.ResourceId = toResourceId;
        if (oldRows.Count > 0) _ctx.SaveChanges();
        // The cache is cleared even when no rows moved.
        ClearCache();
        return oldRows.Count;
    }

    /// <summary>
    /// Executes the query, then picks the cheapest row among those with the newest start.
    /// </summary>
    internal static PriceEntry? PickFromQuery(IQueryable<PriceEntry> q)
    {
        return PickLatestThenMin(q.ToList());
    }

    /// <summary>
    /// Result of a location lookup. UnitPriceExVat is 0 when nothing matched, so callers need Found
    /// to tell a missing price from a zero price.
    /// </summary>
    public sealed class LocatedPrice
    {
        public PriceEntry? Entry { get; init; }
        public bool Found => Entry != null;
        public double UnitPriceExVat => Entry?.UnitPriceExVat ?? 0;
        public string MatchLevel { get; init; } = "Không có";
    }

    public sealed class SupplierCandidateSet
    {
        public string? AliasId { get; init; }
        public string? CanonicalUnit { get; init; }
        public bool Found => Candidates.Count > 0;
        public int SupplierCount => Candidates.Count;
        /// <summary>
        /// MinPrice and MaxPrice read the first and last candidates and so depend on the ascending
        /// price order from LatestTier. An empty set gives 0 for both.
        /// </summary>
        public double MinPrice => Candidates.Count != 0 ? Candidates[0].UnitPriceExVat : 0;
        public double MaxPrice => Candidates.Count != 0 ? Candidates[Candidates.Count - 1].UnitPriceExVat : 0;
        public IReadOnlyList<PriceEntry> Candidates { get; init; } = Array.Empty<PriceEntry>();
        public string MatchLevel { get; init; } = "Không có";
    }
}
