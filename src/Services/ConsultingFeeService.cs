/*
 * Stores and edits consulting fee definitions, regulation layers and per-layer rate tables through
 * the MasterDbContext, and pushes them into an EstimateService. Definitions and regulations are
 * matched by Code, and rate tables by the FeeCode, RegulationCode and WorkTypeKey triple. Each
 * upsert looks up that key, then either adds the incoming object or copies its editable fields,
 * and saves at once. LoadIntoEngine first hands the engine the regulation codes ordered by
 * EffectiveDate, then registers one BracketLookup for each rate table that has brackets.
 * SeedIfEmpty fills empty tables from ConsultingFeeRegistry.DefaultFees and two fixed regulations,
 * and defers to EnsureRegulationsUpToDate when both tables already hold rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalvoFen.Models;
using GalvoFen.Services.Estimates;

namespace GalvoFen.Services;

/// <summary>
/// Serves management of consulting fee definitions (functions), regulations (revision layers),
/// and rate tables. Also loads rate tables into <see cref="EstimateService"/> so layer
/// lookup works at calculation time.
/// </summary>
public class ConsultingFeeService
{
    /// <summary>
    /// Every write method calls SaveChanges itself, so each call commits on its own.
    /// </summary>
    private readonly MasterDbContext _db;

    /// <summary>
    /// A null context is rejected here, so no other member checks _db for null.
    /// </summary>
    public ConsultingFeeService(MasterDbContext db) => _db = db ?? throw new ArgumentNullException(nameof(db));

    // ===== Function (fee definition) =====

    public List<ConsultingFeeDefinition> GetDefinitions()
        => _db.ConsultingFeeDefinitions.OrderBy(d => d.SortOrder).ToList();

    // ===== Regulation (revision layer) =====

    public List<ConsultingRegulation> GetRegulations(bool includeInactive = true, bool activeOnly = false)
    {
        // Passing includeInactive false or activeOnly true filters to active rows, so activeOnly
        // true wins even when includeInactive is left true.
        var q = _db.ConsultingRegulations.AsQueryable();
        if (!includeInactive || activeOnly)
            q = q.Where(r => r.IsActive);
        return q.OrderBy(r => r.SortOrder).ToList();
    }

    /// <summary>
    /// Latest means the highest SortOrder among active rows, not the newest EffectiveDate. Returns
    /// null when no regulation is active.
    /// </summary>
    public ConsultingRegulation? GetLatestRegulation()
        => _db.ConsultingRegulations.Where(r => r.IsActive).OrderByDescending(r => r.SortOrder).FirstOrDefault();

    /// <summary>
    /// Returns every table of one regulation across all fee codes and work types, or an empty list
    /// when none match.
    /// </summary>
    public List<ConsultingRateTable> GetRateTables(string regulationCode)
        => _db.ConsultingRateTables.Where(t => t.RegulationCode == regulationCode).ToList();

    /// <summary>
    /// Several rows can come back, one per WorkTypeKey.
    /// </summary>
    public List<ConsultingRateTable> GetRateTables(string feeCode, string regulationCode)
        => _db.ConsultingRateTables
              .Where(t => t.FeeCode == feeCode && t.RegulationCode == regulationCode)
              .ToList();

    /// <summary>
    /// A null def or a blank Code is silently ignored. On a match only Name, Category, BasisType,
    /// SortOrder and Notes are copied, so an existing row keeps its IsBuiltIn flag. A new def is
    /// added as given, IsBuiltIn included.
    /// </summary>
    public void UpsertDefinition(ConsultingFeeDefinition def)
    {
        if (def == null || string.IsNullOrWhiteSpace(def.Code)) return;

        var existing = _db.ConsultingFeeDefinitions.FirstOrDefault(d => d.Code == def.Code);
        if (existing == null)
        {
            _db.ConsultingFeeDefinitions.Add(def);
        }
        else
        {
            existing.Name = def.Name;
            existing.Category = def.Category;
            existing.BasisType = def.BasisType;
            existing.SortOrder = def.SortOrder;
            existing.Notes = def.Notes;
        }
        _db.SaveChanges();
    }

    /// <summary>
    /// Returns false when no definition has this code or when it is built in. Otherwise the
    /// definition and its tables go in one SaveChanges.
    /// </summary>
    public bool DeleteDefinition(string feeCode)
    {
        var def = _db.ConsultingFeeDefinitions.FirstOrDefault(d => d.Code == feeCode);
        if (def == null) return false;
        if (def.IsBuiltIn) return false;  // Built-in can not be deleted.

        // Cascade delete the rate tables referencing the function.
        var tables = _db.ConsultingRateTables.Where(t => t.FeeCode == feeCode);
        // The tables are removed in the same batch as the definition, so no row is left pointing
        // at the deleted FeeCode.
        _db.ConsultingRateTables.RemoveRange(tables);
        _db.ConsultingFeeDefinitions.Remove(def);
        _db.SaveChanges();
        return true;
    }

    // ===== Regulation CRUD =====

    public void UpsertRegulation(ConsultingRegulation reg)
    {
        // A blank Code is a no-op. An existing row keeps its Code and takes the five editable
        // fields.
        if (reg == null || string.IsNullOrWhiteSpace(reg.Code)) return;

        var existing = _db.ConsultingRegulations.FirstOrDefault(r => r.Code == reg.Code);
        if (existing == null)
        {
            _db.ConsultingRegulations.Add(reg);
        }
        else
        {
            existing.DisplayName = reg.DisplayName;
            existing.EffectiveDate = reg.EffectiveDate;
            existing.SortOrder = reg.SortOrder;
            existing.IsActive = reg.IsActive;
            existing.Notes = reg.Notes;
        }
        _db.SaveChanges();
    }

    // ===== RateTable CRUD =====

    public void UpsertRateTable(ConsultingRateTable table)
    {
        // FeeCode and RegulationCode are required, but WorkTypeKey is not checked, so a null or
        // empty key is still a valid part of the match triple.
        if (table == null || string.IsNullOrWhiteSpace(table.FeeCode) ||
            string.IsNullOrWhiteSpace(table.RegulationCode)) return;

        // An update replaces the whole BracketsJson rather than merging brackets. The three key
        // fields themselves are never changed.
        var existing = _db.ConsultingRateTables.FirstOrDefault(t =>
            t.FeeCode == table.FeeCode &&
            t.RegulationCode == table.RegulationCode &&
            t.WorkTypeKey == table.WorkTypeKey);

        if (existing == null)
        {
            _db.ConsultingRateTables.Add(table);
        }
        else
        {
            existing.InterpolationMode = table.InterpolationMode;
            existing.BracketsJson = table.BracketsJson;
            existing.SourceDocument = table.SourceDocument;
        }
        _db.SaveChanges();
    }

    public void DeleteRateTable(string feeCode, string regulationCode, string workTypeKey)
    {
        var existing = _db.ConsultingRateTables.FirstOrDefault(t =>
            t.FeeCode == feeCode &&
            t.RegulationCode == regulationCode &&
            t.WorkTypeKey == workTypeKey);
        // A missing row is a silent no-op, and SaveChanges runs only when something was removed.
        if (existing != null)
        {
            _db.ConsultingRateTables.Remove(existing);
            _db.SaveChanges();
        }
    }

    // ===== ENGINE LOADING =====

    /// <summary>Load all rate tables from database into <see cref="EstimateService"/>.</summary>
    public int LoadIntoEngine(EstimateService engine)
    {
        // A null engine loads nothing and gets no regulation chain.
        if (engine == null) return 0;

        // The chain order is ascending by EffectiveDate (oldest first).
        var chain = _db.ConsultingRegulations
            .OrderBy(r => r.EffectiveDate).ThenBy(r => r.SortOrder)
            .Select(r => r.Code)
            .ToList();
        // The chain is set before any table is registered and includes inactive regulations, since
        // no IsActive filter is applied. Rows with the same EffectiveDate are ordered by
        // SortOrder.
        engine.SetConsultingRegulationChain(chain);

        var tables = _db.ConsultingRateTables.ToList();
        int loaded = 0;
        foreach (var t in tables)
        {
            var brackets = t.GetBrackets();
            // Tables with no brackets are skipped and not counted.
            if (brackets.Count == 0) continue;

            // Text that does not parse falls back to Linear (see ParseMode) instead of skipping
            // the table.
            var mode = ParseMode(t.InterpolationMode);

            BracketLookup lookup;
            try
            {
                // The lookup is named RegulationCode/WorkTypeKey/FeeCode. For example, regulation
                // TT09-2024 with an empty key and fee TV.28 gives "TT09-2024//TV.28".
                lookup = new BracketLookup(
                    $"{t.RegulationCode}/{t.WorkTypeKey}/{t.FeeCode}",
                    brackets.Select(b => (b.Threshold, b.Rate)),
                    mode)
                {
                    SourceDocument = t.SourceDocument
                };
            }
            catch
            {
                // Any exception while building the lookup drops just this table, and it is not
                // counted.
                continue;
            }
            engine.RegisterConsultingTableFor(t.RegulationCode, t.WorkTypeKey, t.FeeCode, lookup);
            loaded++;
        }
        // The count is the number of tables registered, which can be lower than the number of rows
        // read.
        return loaded;
    }

    private static InterpolationMode ParseMode(string raw)
    {
        // The match ignores case, so "linear" and "LINEAR" parse alike. Null, empty or unknown
        // text yields Linear.
        if (!Enum.TryParse<InterpolationMode>(raw, ignoreCase: true, out var m)) return InterpolationMode.Linear;
        return m;
    }

    /// <summary>Seed defaults: built-in functions and the default regulation layers.</summary>
    public void SeedIfEmpty()
    {
        // The two checks are independent, so a database with fees but no regulations gets only the
        // regulations, and the other way round.
        var hasFees = _db.ConsultingFeeDefinitions.Any();
        var hasRegs = _db.ConsultingRegulations.Any();

        // If both exist, check for incomplete seed (only partial TV) -> reseed missing entries.
        if (hasFees && hasRegs)
        {
            // When both tables hold rows nothing is seeded here. Missing built-in fees and the
            // TT09-2024 layer are added by EnsureRegulationsUpToDate instead.
            EnsureRegulationsUpToDate();
            return;
        }

        if (!hasFees)
        {
            // SortOrder follows the DefaultFees order from 0. Every seeded fee is marked
            // IsBuiltIn, so DeleteDefinition refuses to remove it.
            int order = 0;
            foreach (var (code, name, category, basisType) in ConsultingFeeRegistry.DefaultFees)
            {
                _db.ConsultingFeeDefinitions.Add(new ConsultingFeeDefinition
                {
                    Code = code,
                    Name = name,
                    Category = category,
                    BasisType = basisType,
                    SortOrder = order++,
                    IsBuiltIn = true
                });
            }
        }

        if (!hasRegs)
        {
            // The two layers get SortOrder 0 and 1 and their EffectiveDate order agrees. Both
            // LoadIntoEngine's chain and GetLatestRegulation therefore put TT09-2024 last.
            _db.ConsultingRegulations.Add(new ConsultingRegulation
            {
                Code = "TT12-2021",
                DisplayName = "TT 12/2021/TT-BXD",
                EffectiveDate = new DateTime(2021, 9, 15),
                SortOrder = 0,
                IsActive = true,
                Notes = "Khung mặc định - tỉ lệ % CHƯA nhập, cần nhập từ phụ lục văn bản gốc qua UI ma trận. Phạm vi: TV.01..TV.27 (27 đầu mục)."
            });
            _db.ConsultingRegulations.Add(new ConsultingRegulation
            {
                Code = "TT09-2024",
                DisplayName = "TT 09/2024/TT-BXD",
                EffectiveDate = new DateTime(2024, 10, 15),
                SortOrder = 1,
                IsActive = true,
                Notes = "Bổ sung TV.28 (BC đề xuất chủ trương đầu tư), TV.29 (Thẩm tra BC đề xuất), TV.30 (Tư vấn BIM). Phạm vi: TV.01..TV.30 (30 đầu mục)."
            });
        }
        // One SaveChanges commits whichever seed branches ran.
        _db.SaveChanges();
    }

    /// <summary>
    /// Auto-fill when the DB contains TV.* but is missing built-in functions (e.g. TV.28/29/30)
    /// or the TT09-2024 layer — fill in case of DB version created before the expansion.
    /// These functions have EMPTY rate tables; user can fill in via the UI matrix.
    /// </summary>
    public void EnsureRegulationsUpToDate()
    {
        // The changed flag gates the final SaveChanges, so a call with nothing missing writes
        // nothing.
        bool changed = false;

        // Check missing built-in functions (e.g. TV.28, TV.29, TV.30).
        var existingCodes = _db.ConsultingFeeDefinitions.Select(d => d.Code).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Missing built-ins are appended after the current highest SortOrder. With a maximum of
        // 26, three missing fees get 27, 28 and 29; an empty table starts at 0.
        int nextOrder = _db.ConsultingFeeDefinitions.Any() ? _db.ConsultingFeeDefinitions.Max(d => d.SortOrder) + 1 : 0;
        foreach (var (code, name, category, basisType) in ConsultingFeeRegistry.DefaultFees)
        {
            if (existingCodes.Contains(code)) continue;
            _db.ConsultingFeeDefinitions.Add(new ConsultingFeeDefinition
            {
                Code = code,
                Name = name,
                Category = category,
                BasisType = basisType,
                SortOrder = nextOrder++,
                IsBuiltIn = true
            });
            changed = true;
        }

        // Check missing layer: TT09-2024.
        if (!_db.ConsultingRegulations.Any(r => r.Code == "TT09-2024"))
        {
            // Taking the next SortOrder makes the added layer what GetLatestRegulation returns
            // while it is active.
            int order = _db.ConsultingRegulations.Any() ? _db.ConsultingRegulations.Max(r => r.SortOrder) + 1 : 0;
            _db.ConsultingRegulations.Add(new ConsultingRegulation
            {
                Code = "TT09-2024",
                DisplayName = "TT 09/2024/TT-BXD",
                EffectiveDate = new DateTime(2024, 10, 15),
                SortOrder = order,
                IsActive = true,
                Notes = "Bổ sung TV.28 (BC đề xuất chủ trương đầu tư), TV.29 (Thẩm tra BC đề xuất), TV.30 (Tư vấn BIM). Phạm vi: TV.01..TV.30 (30 đầu mục)."
            });
            changed = true;
        }

        if (changed) _db.SaveChanges();
    }
}
