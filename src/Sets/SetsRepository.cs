using Microsoft.EntityFrameworkCore;
using GalvoFen.Models;
using GalvoFen.Services;

namespace GalvoFen.Sets;

/// <summary>Đọc / ghi cây Sets của dự án (bảng b3d_SetItems).</summary>
public sealed class SetsRepository
{
    private readonly EstimateDbContext _db;

    public SetsRepository(EstimateDbContext db) => _db = db ?? throw new ArgumentNullException(nameof(db));

    /// <summary>Mọi dòng, theo cha rồi thứ tự, không theo dõi thay đổi.</summary>
    public List<Bim3dSetItemEntity> LoadAll() =>
        _db.Bim3dSetItems.AsNoTracking()
            .OrderBy(r => r.ParentId).ThenBy(r => r.OrderIndex)
            .ToList();

    /// <summary>Thay cả cây bằng <paramref name="rows"/> trong một giao dịch.</summary>
    public void SaveAll(List<Bim3dSetItemEntity> rows)
    {
        using var tx = _db.Database.BeginTransaction();
        _db.ChangeTracker.Clear();
        _db.Bim3dSetItems.RemoveRange(_db.Bim3dSetItems.ToList());
        _db.SaveChanges();
        _db.Bim3dSetItems.AddRange(rows);
        _db.SaveChanges();
        tx.Commit();
        _db.ChangeTracker.Clear();
    }
}
