using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using GalvoFen.Models;

namespace GalvoFen.Services;

/// <summary>
/// CRUD cho bảng cấp phối bê tông (M5/M7.5/.../S4/GM25/GM30).
/// </summary>
/// <remarks>
/// Các method truy vấn trả về POCO <see cref="MixDesign"/> (không phải entity EF).
/// Caller KHÔNG có tham chiếu vào DbContext.
/// </remarks>
public class MixDesignService
{
    private readonly MasterDbContext _db;

    public MixDesignService(MasterDbContext db) => _db = db ?? throw new ArgumentNullException(nameof(db));

    /// <summary>Lấy tất cả bảng cấp phối đang active, sắp theo ShortCode.</summary>
    public List<MixDesign> GetAll(bool includeInactive = false, bool activeOnly = true)
    {
        var q = _db.MixDesigns.AsNoTracking().AsQueryable();
        if (!includeInactive && activeOnly) q = q.Where(e => e.IsActive);
        // The first ToList ends the database query so the mapper runs in memory on detached rows.
        return q.OrderBy(e => e.ShortCode).ToList().Select(MixDesignMapper.FromEntity).ToList();
    }

    /// <summary>Tìm theo mã ngắn (vd "M5", "S4"). Null nếu không có.</summary>
    public MixDesign? GetByShortCode(string shortCode)
    {
        if (string.IsNullOrWhiteSpace(shortCode)) return null;

        var entity = _db.MixDesigns.AsNoTracking()
            .FirstOrDefault(x => x.ShortCode == shortCode);
        return entity != null ? MixDesignMapper.FromEntity(entity) : null;
    }

    /// <summary>Tìm theo mã chính thức (vd "M5 ximăng PCB30/cát vàng Mđ>2").</summary>
    public MixDesign? GetByOfficialCode(string officialCode)
    {
        if (string.IsNullOrWhiteSpace(officialCode)) return null;

        var entity = _db.MixDesigns.AsNoTracking()
            .FirstOrDefault(x => x.OfficialCode == officialCode);
        return entity != null ? MixDesignMapper.FromEntity(entity) : null;
    }

    /// <summary>Lọc theo loại cấp phối, loại xi măng và cỡ cốt liệu.</summary>
    public List<MixDesign> Filter(MixDesignType? type = null, string? cementType = null, string? aggregateSize = null)
    {
        var q = _db.MixDesigns.AsNoTracking().Where(e => e.IsActive);

        // Type is stored as the enum name string, so the comparison uses ToString and renaming an
        // enum member would break the match.
        if (type != null) q = q.Where(e => e.Type == type.Value.ToString());
        // Blank filter values mean "no filter", not "match blank".
        if (!string.IsNullOrWhiteSpace(cementType)) q = q.Where(e => e.CementType == cementType);
        if (!string.IsNullOrWhiteSpace(aggregateSize)) q = q.Where(e => e.AggregateSize == aggregateSize);
        return q.OrderBy(e => e.ShortCode).ToList().Select(MixDesignMapper.FromEntity).ToList();
    }

    /// <summary>Số lượng bảng cấp phối trong bảng.</summary>
    public int Count() => _db.MixDesigns.Count();

    /// <summary>Thêm hoặc cập nhật một bảng cấp phối (upsert theo ShortCode).</summary>
    public void Upsert(MixDesign mix)
    {
        if (mix == null || string.IsNullOrWhiteSpace(mix.ShortCode)) return;

        // UpdatedAt is set on the caller's object too, since mix is mutated before mapping.
        mix.UpdatedAt = DateTime.Now;
        var entity = MixDesignMapper.ToEntity(mix);

        // This query is tracked so that SetValues can mark the changed columns on the existing
        // row.
        var existing = _db.MixDesigns.FirstOrDefault(x => x.ShortCode == mix.ShortCode);
        if (existing == null)
        {
            _db.MixDesigns.Add(entity);
        }
        else
        {
            // Giữ CreatedAt từ bản cũ
            entity.CreatedAt = existing.CreatedAt;
            // SetValues copies every mapped property from the new entity, so CreatedAt must be set
            // first or it would be overwritten.
            _db.Entry(existing).CurrentValues.SetValues(entity);
        }

        _db.SaveChanges();
    }

    /// <summary>Bulk upsert (dùng khi nạp từ file import).</summary>
    public int UpsertRange(IEnumerable<MixDesign> mixes)
    {
        int count = 0;
        foreach (var mix in mixes)
        {
            // Null or blank-code entries are skipped and not counted.
            if (mix == null || string.IsNullOrWhiteSpace(mix.ShortCode)) continue;

            mix.UpdatedAt = DateTime.Now;
            var entity = MixDesignMapper.ToEntity(mix);

            // Entries already tracked in this batch (Added but not yet saved) are checked first,
            // so a repeated ShortCode updates that entry instead of inserting a second row.
            var existing = _db.MixDesigns.Local.FirstOrDefault(x => x.ShortCode == mix.ShortCode)
                ?? _db.MixDesigns.FirstOrDefault(x => x.ShortCode == mix.ShortCode);
            if (existing == null)
            {
                _db.MixDesigns.Add(entity);
            }
            else
            {
                entity.CreatedAt = existing.CreatedAt;
                _db.Entry(existing).CurrentValues.SetValues(entity);
            }
            // The count includes updates as well as inserts.
            count++;
        }

        // One SaveChanges for the whole batch: if it fails, none of the batch is written.
        _db.SaveChanges();
        return count;
    }

    /// <summary>Vô hiệu hóa một bảng cấp phối (soft delete).</summary>
    public void Deactivate(string shortCode)
    {
        var entity = _db.MixDesigns.FirstOrDefault(x => x.ShortCode == shortCode);
        if (entity == null) return;
        entity.IsActive = false;
        entity.UpdatedAt = DateTime.Now;
        _db.SaveChanges();
    }

    /// <summary>
    /// Load các bảng cấp phối active vào EstimateService để tra cứu mã M5, M7.5...
    /// </summary>
    public int LoadIntoEngine(EstimateService engine)
    {
        if (engine == null) return 0;
        // Only active mix designs are passed to the engine, since GetAll defaults to excluding
        // inactive ones.
        var mixes = GetAll();
        engine.LoadMixDesigns(mixes);
        return mixes.Count;
    }
}
