using System;
using System.Collections.Generic;
using System.Linq;
using GalvoFen.Models;
using Microsoft.EntityFrameworkCore;

namespace GalvoFen.Services;

/// <summary>
/// Bộ nhớ đồng bộ tên: tên từ dự toán nguồn ->
/// bản ghi VL.xxxx/NC.xxxx trong danh mục chung.
///
/// Khớp theo TÊN đã chuẩn hóa + đơn vị, không phải từng phiên bản giá trong DB.
/// </summary>
public sealed class ResourceAliasService
{
    private readonly MasterDbContext _ctx;
    /// <summary>
    /// Lists, not single rows: one name and unit may map to several resources, and a list holding
    /// only an empty ResourceId means the user answered "no match".
    /// </summary>
    private System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<ResourceAlias>>? _cache;  // key = name+"|"+unit

    /// <summary>
    /// Group overrides share the alias table, told apart by this value in UnitNorm; name lookups
    /// never build it, since their unit is lowercased and trimmed from user input.
    /// </summary>
    public const string GroupFlag = "@group";

    public ResourceAliasService(MasterDbContext ctx)
    {
        _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
    }

    private static string Key(string nameNorm, string unitNorm) => nameNorm + "|" + unitNorm;

    // ─────────────────────────────────────────────────────────────────────
    //  Tra cứu
    // ─────────────────────────────────────────────────────────────────────

    /// <summary>Nạp bộ nhớ trong cho cả phiên.</summary>
    public void EnsureLoaded()
    {
        if (_cache != null) return;
        // The key is compared case-insensitively, so "Bao" and "bao" units land in one entry.
        _cache = new(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var a in _ctx.ResourceAliases.AsNoTracking())
            {
                string k = Key(a.NameNorm, a.UnitNorm);
                if (!_cache.TryGetValue(k, out var lst)) _cache[k] = lst = new();
                lst.Add(a);
            }
        }
        catch (Exception) { /* DB lỗi -> cứ để trống */ }
    }

    /// <summary>Bỏ bộ nhớ trong sau khi người dùng vừa xác nhận map mới.</summary>
    public void InvalidateCache() => _cache = null;

    /// <summary>Số tên đã được người dùng xác nhận map (có resource), để hiển thị.</summary>
    public int MappedNameCount
    {
        get
        {
            EnsureLoaded();
            // Counts keys with at least one real resource; skip sentinels and group overrides with
            // an id are counted alike since both live in the cache.
            return _cache!.Values.Count(
                lst => lst.Any(a => !string.IsNullOrEmpty(a.ResourceId)));
        }
    }

    /// <summary>
    /// Tra mọi mapping cho tên. <c>found</c> = bộ nhớ đã từng nhìn tên này
    /// (có/không có mapping đều tính). <c>ids</c> = danh sách không rỗng => đã
    /// được người dùng xác nhận. found &amp;&amp; ids rỗng => người dùng bảo "không
    /// khớp được" (đừng hỏi lại). !found => chưa biết tên này.
    /// </summary>
    public (bool found, System.Collections.Generic.List<string> ids) TryResolveMany(string? name, string? unit)
    {
        EnsureLoaded();
        string k = Key(
            VCodeMatchService.Normalize(name),
            (unit ?? "").Trim().ToLowerInvariant());
        // A key present with only the sentinel row returns found with an empty list, which callers
        // read as "do not ask again".
        if (_cache!.TryGetValue(k, out var lst))
        {
            var ids = lst
                .Where(a => !string.IsNullOrEmpty(a.ResourceId))
                .Select(a => a.ResourceId!)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            return (true, ids);
        }
        return (false, new());
    }

    /// <summary>Danh sách vId đã được map cho một tên (có thể nhiều hơn 1).</summary>
    public System.Collections.Generic.List<string> GetMappedIds(string? name, string? unit)
    {
        return TryResolveMany(name, unit).ids;
    }

    /// <summary>
    /// Ghi mapping cho tên: xóa hết mapping cũ của tên, rồi gán các
    /// vId đã chọn. Danh sách rỗng + markSkip=true => ghi một dòng sentinel đánh dấu
    /// người dùng đã xác nhận và bảo "không match cái nào".
    /// </summary>
    public void SetMappings(string name, string? unit, System.Collections.Generic.IEnumerable<string> resourceIds, ResourceType type, bool markSkip, string mappedBy = "")
    {
        EnsureLoaded();
        string nameNorm = VCodeMatchService.Normalize(name);
        string unitNorm = (unit ?? "").Trim().ToLowerInvariant();
        // Normalization here must stay identical to TryResolveMany, or saved mappings will never
        // be found again.
        string k = Key(nameNorm, unitNorm);

        // 1) Xóa mapping cũ
        var old = _ctx.ResourceAliases
            .Where(a => a.NameNorm == nameNorm && a.UnitNorm == unitNorm).ToList()
            .Union(_ctx.ResourceAliases.Local.Where(a => a.NameNorm == nameNorm && a.UnitNorm == unitNorm)).ToList();
        // Removal and the adds below are only tracked; nothing reaches the database until Commit
        // is called.
        if (old.Count > 0) _ctx.ResourceAliases.RemoveRange(old);

        var rows = new List<ResourceAlias>();
        // 2) Ghi mapping mới cho mọi vId đã chọn.
        var ids = (resourceIds ?? Enumerable.Empty<string>())
            .Where(s => !string.IsNullOrEmpty(s)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (ids.Count > 0)
        {
            foreach (string id in ids)
            {
                var row = new ResourceAlias
                {
                    NameNorm  = nameNorm, UnitNorm = unitNorm,
                    SampleName = name?.Trim() ?? "",
                    ResourceId = id,
                    Type       = type,
                    MappedBy   = mappedBy,
                    MappedAtUtc = DateTime.UtcNow,
                };
                _ctx.ResourceAliases.Add(row);
                rows.Add(row);
            }
        }
        else if (markSkip)
        {
            var row = new ResourceAlias
            {
                NameNorm  = nameNorm, UnitNorm = unitNorm,
                SampleName = name?.Trim() ?? "",
                ResourceId = "",
                Type       = type,
                MappedBy   = mappedBy,
                MappedAtUtc = DateTime.UtcNow,
            };
            _ctx.ResourceAliases.Add(row);
            rows.Add(row);
        }
        // The cache is updated before saving, so lookups reflect the choice at once even though
        // Commit may still fail.
        _cache![k] = rows;
    }

    /// <summary>Commit sau khi người dùng đã chỉnh xong một loạt (lưu một lần).</summary>
    public void Commit()
    {
        try { _ctx.SaveChanges(); }
        catch (Exception) { throw; }
    }

    // ─────────────────────────────────────────────────────────────────────
    //  Override nhóm
    // ─────────────────────────────────────────────────────────────────────

    /// <summary>Nạp các override nhóm: nameNorm -> vGroupCode.</summary>
    public System.Collections.Generic.Dictionary<string, string> LoadGroupOverrides()
    {
        var dict = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var a in _ctx.ResourceAliases.AsNoTracking()
                         .Where(a => a.UnitNorm == GroupFlag && a.ResourceId != ""))
                dict[a.NameNorm] = a.ResourceId;
        }
        catch (Exception) { }
        return dict;
    }

    /// <summary>Upsert override nhóm: NameNorm=nameNorm, UnitNorm=GroupFlag, ResourceId=vGroupCode.</summary>
    public void UpsertGroup(string groupName, string vGroupCode, string mappedBy = "")
    {
        string nameNorm = VCodeMatchService.Normalize(groupName);
        // Matches on the normalized name only, so names differing just in spacing or case update
        // one override.
        var existing = _ctx.ResourceAliases.FirstOrDefault(a =>
            a.NameNorm == nameNorm && a.UnitNorm == GroupFlag);
        if (existing == null)
        {
            _ctx.ResourceAliases.Add(new ResourceAlias
            {
                NameNorm    = nameNorm,
                UnitNorm    = GroupFlag,
                SampleName  = groupName?.Trim() ?? "",
                ResourceId  = vGroupCode ?? "",
                Type        = ResourceType.Material,
                MappedBy    = mappedBy,
                MappedAtUtc = DateTime.UtcNow,
            });
        }
        else
        {
            existing.ResourceId  = vGroupCode ?? "";
            existing.MappedAtUtc = DateTime.UtcNow;
            _ctx.ResourceAliases.Update(existing);
        }
        // Unlike SetMappings, this saves immediately, and also flushes any pending alias edits on
        // the same context.
        Commit();
    }
}
