using System.Linq;
using GalvoFen.Models;

namespace GalvoFen.Services.Estimates;

/// <summary>
/// Quản lý tài nguyên trong EstimateItem: thêm / xoá / đổi hao phí / reset.
/// Xoá / đổi hao phí / reset gọi <see cref="EstimateItem.NotifyComputedChanged"/>
/// để UI bind nhận notification computed đã thay đổi.
/// </summary>
public class ItemResourceService
{
    /// <summary>
    /// Both dependencies are required; the constructor rejects null so later calls need no checks.
    /// </summary>
    private readonly PriceCatalogService _priceService;
    private readonly ResourceMasterService _resourceService;

    public ItemResourceService(PriceCatalogService priceService, ResourceMasterService resourceService)
    {
        _priceService = priceService ?? throw new System.ArgumentNullException(nameof(priceService));
        _resourceService = resourceService ?? throw new System.ArgumentNullException(nameof(resourceService));
    }

    /// <summary>
    /// Thêm tài nguyên mới vào item (snapshot clone của <paramref name="master"/>).
    /// Trả null nếu đã có trong item — caller nên check trước.
    /// Re-price ngay để UnitPrice/TotalCost có giá trị trước khi save.
    /// </summary>
    public ResourceSnapshot? AddResource(EstimateItem item, ResourceMaster master,
        double initialConsumption = 0, PricingLocation loc = default)
    {
        if (item is null) throw new System.ArgumentNullException(nameof(item));
        if (master is null) throw new System.ArgumentNullException(nameof(master));
        // Tránh duplicate ResourceId trong cùng item
        if (item.Resources.Any(r => r.ResourceId == master.Id)) return null;

        // Alias lookup is optional: with no context or alias service the snapshot gets an empty
        // AliasId.
        var aliasId = EstimateContext.Instance?.AliasMapService?.GetAliasId(master.Id) ?? "";
        var snap = new ResourceSnapshot
        {
            Type = master.Type,
            ResourceId = master.Id,
            Name = master.Name,
            Unit = master.Unit,
            Consumption = initialConsumption,
            OriginalConsumption = 0,
            SourceDocument = master.SourceDocument,
            LaborGrade = LaborGradeMath.Effective(master.Type, master.LaborGrade, master.Name),
            IsAdded = true,
            AliasId = aliasId,
        };
        // Add must come before RePriceItem so the new snapshot is priced together with the rest of
        // the item.
        item.Resources.Add(snap);
        EstimateService.Instance.RePriceItem(item, item.PricingDate, _priceService, loc);
        return snap;
    }

    /// <summary>
    /// Xoá tài nguyên khỏi item. CHỈ xoá được tài nguyên user thêm vào (<c>IsAdded=true</c>).
    /// Trả false nếu đã xoá hoặc là tài nguyên gốc cần giữ.
    /// </summary>
    public bool RemoveResource(EstimateItem item, ResourceSnapshot snapshot)
    {
        // Null inputs return false, the same as an unremovable resource, so callers cannot tell
        // the two apart.
        if (item is null || snapshot is null) return false;
        if (!snapshot.IsAdded)
        {
            // Tài nguyên gốc KHÔNG cho xoá — chỉ Reset về Original
            return false;
        }
        // Notifies only when something was actually removed, avoiding a recompute for a snapshot
        // already gone.
        var removed = item.Resources.Remove(snapshot);
        if (removed) item.NotifyComputedChanged();
        return removed;
    }

    /// <summary>Đổi hao phí (không âm) và báo item đã thay đổi.</summary>
    public void UpdateConsumption(EstimateItem item, ResourceSnapshot snapshot, double newConsumption)
    {
        if (item is null || snapshot is null) return;
        // Negative input is clamped to 0, not rejected; the value is written even when unchanged
        // and always notifies.
        snapshot.Consumption = System.Math.Max(0, newConsumption);
        item.NotifyComputedChanged();
    }

    /// <summary>
    /// Reset 1 tài nguyên về giá trị gốc nếu <c>CanReset</c>.
    /// </summary>
    public void ResetResource(EstimateItem item, ResourceSnapshot snapshot)
    {
        if (item is null || snapshot is null) return;
        // Returns without notifying when there is nothing to reset.
        if (!snapshot.CanReset) return;
        snapshot.ResetToOriginal();
        item.NotifyComputedChanged();
    }

    /// <summary>
    /// Reset TOÀN BỘ: xoá tài nguyên thêm vào + reset hao phí các tài nguyên gốc đã sửa.
    /// </summary>
    public void ResetAll(EstimateItem item)
    {
        // Added resources are removed from a ToList copy because removing while enumerating the
        // live collection would throw; the reset loop below only changes snapshots, so no copy is
        // needed.
        if (item is null) return;
        // Bỏ tài nguyên add
        foreach (var r in item.Resources.Where(r => r.IsAdded).ToList())
            item.Resources.Remove(r);
        // Reset tài nguyên gốc đã sửa
        foreach (var r in item.Resources.Where(r => r.IsModified))
            r.ResetToOriginal();
        // A single notification covers the whole batch of removals and resets.
        item.NotifyComputedChanged();
    }

    /// <summary>
    /// Re-lookup giá từ DB cho mọi tài nguyên của item.
    /// Trả số tài nguyên của item.
    /// </summary>
    public int RePriceItem(EstimateItem item, PricingLocation loc = default)
    {
        if (item is null) return 0;
        // The count is read before re-pricing and is the resource count, not how many prices
        // changed.
        var n = item.Resources.Count;
        EstimateService.Instance.RePriceItem(item, item.PricingDate, _priceService, loc);
        return n;
    }
}
