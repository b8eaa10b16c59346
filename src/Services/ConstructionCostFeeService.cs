/*
 * Administers general-cost regulations and their rate tables through a shared MasterDbContext, and
 * feeds those tables to the estimate engine. The read methods return lists straight from the
 * context, and GetRegulations also refreshes GeneralCostRegulationCatalog with the rows it read.
 * The upsert and delete methods match rows by natural keys, saving as soon as they change
 * something: Code for regulations, and RegulationCode plus WorkTypeKey plus Basis for tables.
 * LoadIntoEngine turns each usable stored rate table into a BracketLookup registered on an
 * EstimateService. SeedIfEmpty and EnsureKnownRegulations create regulation rows or back-fill them
 * from built-in defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalvoFen.Models;
using GalvoFen.Services.Estimates;

namespace GalvoFen.Services;

/// <summary>
/// CRUD quản trị GeneralCostRegulation + GeneralCostRateTable.
/// Dùng bởi panel quản trị Bảng chi phí chung.
/// </summary>
public class ConstructionCostFeeService
{
    /// <summary>
    /// One context serves every method, so entities tracked by one call stay tracked for the next,
    /// and a SaveChanges in any method also writes whatever else is pending on it.
    /// </summary>
    private readonly MasterDbContext _db;

    public ConstructionCostFeeService(MasterDbContext db)
    {
        // A null context is rejected here so no later method has to check it.
        _db = db ?? throw new ArgumentNullException(nameof(db));
    }

    /// <summary>
    /// The two flags combine: the query is restricted to active rows only when includeInactive is
    /// false or activeOnly is true, so the defaults return every row.
    /// </summary>
    public List<GeneralCostRegulation> GetRegulations(bool includeInactive = true, bool activeOnly = false)
    {
        var q = _db.GeneralCostRegulations.AsQueryable();
        if (!includeInactive || activeOnly) q = q.Where(r => r.IsActive);
        // Sorting is by SortOrder ascending. The catalog is refreshed whenever includeInactive is
        // true, so a call with includeInactive=true and activeOnly=true registers only the active
        // subset.
        var items = q.OrderBy(r => r.SortOrder).ToList();
        // Nạp vào catalog cho BangChiPhiViewModel/Mapper đọc synchronous.
        if (includeInactive) GeneralCostRegulationCatalog.Register(items);
        return items;
    }

    /// <summary>
    /// Latest here means the highest SortOrder among active rows, not the latest EffectiveDate, and
    /// the result is null when no row is active. With the two seeded rows at SortOrder 0 and 1, the
    /// row at 1 wins.
    /// </summary>
    public GeneralCostRegulation? GetLatestRegulation()
    {
        return _db.GeneralCostRegulations
            .Where(r => r.IsActive)
            .OrderByDescending(r => r.SortOrder)
            .FirstOrDefault();
    }

    /// <summary>
    /// Matches RegulationCode exactly across all bases; an unknown code gives an empty list, not
    /// null.
    /// </summary>
    public List<GeneralCostRateTable> GetRateTables(string regulationCode)
    {
        return _db.GeneralCostRateTables.Where(t => t.RegulationCode == regulationCode).ToList();
    }

    public List<GeneralCostRateTable> GetRateTables(string regulationCode, GeneralCostBasis basis)
    {
        // Basis is stored as text, so the enum is converted with ToDbString before comparing;
        // GetRateTable and DeleteRateTable do the same conversion, so all three address the same
        // rows.
        var basisKey = basis.ToDbString();
        return _db.GeneralCostRateTables
            .Where(t => t.RegulationCode == regulationCode && t.Basis == basisKey)
            .ToList();
    }

    /// <summary>
    /// Returns the first row for the three-part key, or null; UpsertRateTable updates a row with a
    /// matching key instead of adding another.
    /// </summary>
    public GeneralCostRateTable? GetRateTable(string regulationCode, string workTypeKey, GeneralCostBasis basis)
    {
        var basisKey = basis.ToDbString();
        return _db.GeneralCostRateTables
            .FirstOrDefault(t => t.RegulationCode == regulationCode
                              && t.WorkTypeKey == workTypeKey
                              && t.Basis == basisKey);
    }

    public void UpsertRegulation(GeneralCostRegulation reg)
    {
        // A null regulation or a blank Code is ignored without error, so the caller gets no signal
        // that nothing was saved.
        if (reg == null || string.IsNullOrWhiteSpace(reg.Code)) return;
        var existing = _db.GeneralCostRegulations.FirstOrDefault(r => r.Code == reg.Code);
        if (existing == null)
        {
            // A new code adds the caller's own instance, which the context then tracks.
            _db.GeneralCostRegulations.Add(reg);
        }
        else
        {
            // Code is the match key and is not changed. Only these nine fields are copied, so an
            // existing row keeps its stored CostMethodDocument, TempWorksSeparate, regional
            // factors and GuideRatesJson.
            existing.DisplayName = reg.DisplayName;
            existing.EffectiveDate = reg.EffectiveDate;
            existing.SortOrder = reg.SortOrder;
            existing.IsActive = reg.IsActive;
            existing.Notes = reg.Notes;
            existing.LegalSummary = reg.LegalSummary;
            existing.Basis31Description = reg.Basis31Description;
            existing.Basis32Description = reg.Basis32Description;
            existing.RegionalAdjustmentNote = reg.RegionalAdjustmentNote;
        }
        _db.SaveChanges();
    }

    public void UpsertRateTable(GeneralCostRateTable table)
    {
        // Rows without a RegulationCode are dropped silently; WorkTypeKey and Basis are not
        // checked.
        if (table == null || string.IsNullOrWhiteSpace(table.RegulationCode)) return;
        // Unlike the lookups above, Basis is compared as the raw string on the incoming table, so
        // unless it matches the stored text, a new row is added next to the old one.
        var existing = _db.GeneralCostRateTables.FirstOrDefault(t =>
            t.RegulationCode == table.RegulationCode
            && t.WorkTypeKey == table.WorkTypeKey
            && t.Basis == table.Basis);
        if (existing == null) _db.GeneralCostRateTables.Add(table);
        else
        {
            // Only the interpolation mode, brackets and source document are updated; the key
            // fields stay as matched.
            existing.InterpolationMode = table.InterpolationMode;
            existing.BracketsJson = table.BracketsJson;
            existing.SourceDocument = table.SourceDocument;
        }
        _db.SaveChanges();
    }

    public void DeleteRateTable(string regulationCode, string workTypeKey, GeneralCostBasis basis)
    {
        var basisKey = basis.ToDbString();
        var existing = _db.GeneralCostRateTables.FirstOrDefault(t =>
            t.RegulationCode == regulationCode
            && t.WorkTypeKey == workTypeKey
            && t.Basis == basisKey);
        // A missing row is a no-op and does not call SaveChanges.
        if (existing != null)
        {
            _db.GeneralCostRateTables.Remove(existing);
            _db.SaveChanges();
        }
    }

    /// <summary>
    /// Nạp toàn bộ bảng từ DB vào <see cref="EstimateService"/>.
    /// Sau khi gọi, <c>engine.GeneralCost(...)</c> và
    /// <c>engine.GeneralCostForProject(...)</c> sẽ dùng tỉ lệ từ DB.
    /// </summary>
    public int LoadIntoEngine(EstimateService engine)
    {
        // Returns the number of tables registered; a null engine registers nothing.
        if (engine == null) return 0;
        // Refreshes the regulation catalog as a side effect, and any failure there is swallowed so
        // the rate tables still load.
        try { GetRegulations(includeInactive: true); } catch (System.Exception) { }

        // Every stored table is read, including those of inactive regulations.
        var allTables = _db.GeneralCostRateTables.ToList();
        int loaded = 0;
        foreach (var t in allTables)
        {
            var brackets = t.GetBrackets();
            // Tables with no brackets are skipped and are not counted.
            if (brackets.Count == 0) continue;

            // A mode string that is empty or not recognised falls back to Linear.
            var mode = ParseMode(t.InterpolationMode);
            BracketLookup order;
            try
            {
                // The lookup name joins regulation code, basis and work type as
                // GXD/code/basis/workType. If the constructor throws for any reason in the bracket
                // data, that table is skipped.
                order = new BracketLookup(
                    $"GXD/{t.RegulationCode}/{t.Basis}/{t.WorkTypeKey}",
                    brackets.Select(b => (b.Threshold, b.Rate)),
                    mode)
                {
                    SourceDocument = t.SourceDocument
                };
            }
            catch
            {
                continue;
            }

            // The count rises only for tables that get this far. For example, three stored tables,
            // one with no brackets and one that fails construction, return 1.
            engine.RegisterGeneralCostTableFor(t.RegulationCode, t.Basis, t.WorkTypeKey, order);
            loaded++;
        }
        return loaded;
    }

    /// <summary>
    /// Parsing ignores case, so "linear" and "LINEAR" both match; null or unknown text yields
    /// Linear.
    /// </summary>
    private static InterpolationMode ParseMode(string raw) =>
        Enum.TryParse<InterpolationMode>(raw, ignoreCase: true, out var m) ? m : InterpolationMode.Linear;

    /// <summary>
    /// Tạo hai văn bản mặc định (TT 11/2021 và TT 60/2025) khi DB rỗng.
    /// Nếu DB đã có dữ liệu thì giữ nguyên, chỉ bổ sung field còn trống
    /// qua <see cref="EnsureKnownRegulations"/>.
    /// </summary>
    public void SeedIfEmpty()
    {
        // If any regulation row exists, no defaults are inserted even when these two codes are
        // absent; only the back-fill runs.
        if (_db.GeneralCostRegulations.Any())
        {
            EnsureKnownRegulations();
            return;
        }
        // The two default rows get SortOrder 0 and 1, which makes the second one the row
        // GetLatestRegulation returns.
        _db.GeneralCostRegulations.AddRange(new[]
        {
            new GeneralCostRegulation
            {
                Code = "TT11-2021",
                DisplayName = "TT 11/2021/TT-BXD",
                EffectiveDate = new DateTime(2021, 8, 31),
                SortOrder = 0,
                IsActive = true,
                Notes = "Bảng 3.1 - Chi phí chung trên Chi phí trực tiếp. Khung mặc định, tỉ lệ % CHƯA nhập.",
                LegalSummary = "Chi phí chung xác định theo TT 11/2021/TT-BXD (hiệu lực 31/8/2021).",
                Basis31Description = "Bảng 3.1: Chi phí chung = % × Chi phí trực tiếp (VL + NC + MTC), áp cho công trình thông thường, tra theo loại công trình và mức chi phí xây dựng trước thuế.",
                Basis32Description = "",
                RegionalAdjustmentNote = "Công trình vùng núi, biên giới, trên biển và hải đảo: định mức Bảng 3.1 điều chỉnh hệ số theo điều kiện cụ thể.",
            },
            new GeneralCostRegulation
            {
                Code = "TT60-2025",
                DisplayName = "TT 60/2025/TT-BXD",
                // Ban hành 30/12/2025; hiệu lực 15/02/2026.
                EffectiveDate = new DateTime(2026, 2, 15),
                SortOrder = 1,
                IsActive = true,
                Notes = "Ban hành 30/12/2025, hiệu lực 15/02/2026. Sửa đổi TT 11/2021. Bảng 3.1 (trực tiếp) + Bảng 3.2 (nhân công, công tác đặc thù). Tỉ lệ % CHƯA nhập, cần nhập từ phụ lục gốc qua UI ma trận.",
                LegalSummary = "Chi phí chung theo TT 11/2021/TT-BXD, sửa đổi bởi TT 60/2025/TT-BXD (ban hành 30/12/2025, hiệu lực 15/02/2026).",
                Basis31Description = "Bảng 3.1: Chi phí chung = % × Chi phí trực tiếp (VL + NC + MTC), áp cho công trình thông thường, tra theo loại công trình và mức chi phí xây dựng trước thuế.",
                Basis32Description = "Bảng 3.2 (sửa đổi tiết 1.2.2): Chi phí chung = % × Chi phí nhân công trong chi phí trực tiếp - áp cho công tác đặc thù (duy tu sửa chữa đường bộ/đường sắt, công trình nông nghiệp thủ công, lắp đặt thiết bị công nghệ...).",
                RegionalAdjustmentNote = "Công trình vùng núi, biên giới, trên biển và hải đảo: định mức Bảng 3.1/3.2 điều chỉnh hệ số theo điều kiện cụ thể.",
            },
        });
        // Saving before EnsureKnownRegulations lets its database lookups by Code find the rows
        // just added.
        _db.SaveChanges();
        EnsureKnownRegulations();
    }

    /// <summary>
    /// Đồng bộ các regulation catalog mới (TT 36/2026, Q 1538/QĐ-BXD...) vào DB.
    /// Idempotent: chỉ bổ sung các field còn trống của những row đã có.
    /// </summary>
    public void EnsureKnownRegulations()
    {
        // Fields are filled only when they look unset, so a second run finds nothing to change.
        try
        {
            var changed = false;
            foreach (var known in GeneralCostRegulationCatalog.BuiltIn)
            {
                var row = _db.GeneralCostRegulations.FirstOrDefault(x => x.Code == known.Code);
                // Built-in entries with no matching row are not inserted; only existing rows are
                // enriched.
                if (row == null) continue;
                // Bổ sung field mới nếu rỗng (DB upgrade in-place)
                if (string.IsNullOrWhiteSpace(row.DisplayName))
                {
                    row.DisplayName = known.DisplayName;
                    changed = true;
                }
                // A year below 1900 catches the default DateTime, whose year is 1, and treats it
                // as never set.
                if (row.EffectiveDate.Year < 1900)
                {
                    row.EffectiveDate = known.EffectiveDate;
                    changed = true;
                }
                // SortOrder 0 counts as unset only when the built-in value is non-zero, so a row
                // at 0 whose built-in entry has 2 becomes 2.
                if (row.SortOrder == 0 && known.SortOrder != 0)
                {
                    row.SortOrder = known.SortOrder;
                    changed = true;
                }
                if (string.IsNullOrWhiteSpace(row.Notes))
                {
                    row.Notes = known.Notes;
                    changed = true;
                }
                if (string.IsNullOrWhiteSpace(row.LegalSummary))
                {
                    row.LegalSummary = known.LegalSummary;
                    changed = true;
                }
                if (string.IsNullOrWhiteSpace(row.Basis31Description))
                {
                    row.Basis31Description = known.Basis31Description;
                    changed = true;
                }
                // A blank built-in Basis32Description is not copied, so it never replaces an empty
                // value and triggers a save for nothing.
                if (string.IsNullOrWhiteSpace(row.Basis32Description) && !string.IsNullOrWhiteSpace(known.Basis32Description))
                {
                    row.Basis32Description = known.Basis32Description;
                    changed = true;
                }
                if (string.IsNullOrWhiteSpace(row.RegionalAdjustmentNote))
                {
                    row.RegionalAdjustmentNote = known.RegionalAdjustmentNote;
                    changed = true;
                }
                // Bổ sung field heuristic mới
                if (string.IsNullOrWhiteSpace(row.CostMethodDocument))
                {
                    // A blank CostMethodDocument marks a row that never received the newer fields,
                    // so the whole group is filled together. TempWorksSeparate is overwritten
                    // outright, while the factors and GuideRatesJson are filled only if they are
                    // unset.
                    row.CostMethodDocument = known.CostMethodDocument;
                    row.TempWorksSeparate = known.TempWorksSeparate;
                    if (row.RegionalFactorMin <= 0) row.RegionalFactorMin = known.RegionalFactorMin;
                    if (row.RegionalFactorMax <= 0) row.RegionalFactorMax = known.RegionalFactorMax;
                    if (string.IsNullOrWhiteSpace(row.GuideRatesJson)) row.GuideRatesJson = known.GuideRatesJson;
                    // Even a non-blank note is replaced by the built-in one unless it already
                    // contains the tested phrase.
                    if (!row.RegionalAdjustmentNote.Contains("Hệ số vùng", StringComparison.OrdinalIgnoreCase))
                    {
                        row.RegionalAdjustmentNote = known.RegionalAdjustmentNote;
                    }
                    changed = true;
                }
            }
            // One SaveChanges covers all rows, and none is issued if nothing changed.
            if (changed) _db.SaveChanges();
        }
        catch
        {
            // Silent fail — không block startup. Chỉ là enrichment metadata,
            // không ảnh hưởng business logic.
            try
            {
                // Hoàn tác các entry đã sửa về giá trị gốc
                foreach (var e in _db.ChangeTracker.Entries<GeneralCostRegulation>())
                {
                    // Only Modified regulation entries are reset, and Added ones are left alone;
                    // this keeps a later SaveChanges on the shared context from writing
                    // half-applied edits.
                    if (e.State == Microsoft.EntityFrameworkCore.EntityState.Modified)
                    {
                        e.CurrentValues.SetValues(e.OriginalValues);
                        e.State = Microsoft.EntityFrameworkCore.EntityState.Unchanged;
                    }
                }
            }
            catch { }
        }
    }
}
