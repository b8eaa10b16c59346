/*
 * Keeps the other-cost catalogue, its regulations and the rate tables per regulation, work type
 * and cost in the master database. Every change goes through the one injected context and is saved
 * before the method returns. SeedIfEmpty fills a fresh catalogue from the registry. LoadIntoEngine
 * pushes the regulation order and every rate table with brackets into the estimate engine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalvoFen.Models;
using GalvoFen.Services.Estimates;

namespace GalvoFen.Services;

/// <summary>
/// Catalogue, regulations and rate tables of the other costs (G_K) in master.db, after the
/// pattern of <see cref="ConsultingFeeService"/>; <see cref="LoadIntoEngine"/> hands the tables to
/// <see cref="EstimateService"/>.
/// </summary>
public class OtherCostFeeService
{
    /// <summary>
    /// Shared by every method, and each write calls SaveChanges itself, so separate calls are never
    /// batched together.
    /// </summary>
    private readonly MasterDbContext _db;

    public OtherCostFeeService(MasterDbContext db) => _db = db ?? throw new ArgumentNullException(nameof(db));

    public List<OtherCostDefinition> GetDefinitions() => _db.OtherCostDefinitions.OrderBy(d => d.SortOrder).ToList();

    /// <summary>
    /// Regulations by SortOrder. activeOnly (or includeInactive = false) drops inactive rows;
    /// crawledOnly keeps only regulations that hold at least one rate table with brackets.
    /// </summary>
    public List<OtherCostRegulation> GetRegulations(bool includeInactive = true, bool activeOnly = false, bool crawledOnly = false)
    {
        var q = _db.OtherCostRegulations.AsQueryable();
        // activeOnly wins over includeInactive, so asking for inactive rows and active-only at
        // once still returns only active ones.
        if (!includeInactive || activeOnly) q = q.Where(r => r.IsActive);
        var list = q.OrderBy(r => r.SortOrder).ToList();
        if (crawledOnly)
        {
            // The rate tables are loaded in full and HasData is tested in memory. Codes then match
            // ignoring case, unlike the exact Code comparisons elsewhere in this class.
            var withData = _db.OtherCostRateTables.ToList().Where(t => t.HasData).Select(t => t.RegulationCode)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            list = list.Where(r => withData.Contains(r.Code)).ToList();
        }
        return list;
    }

    /// <summary>
    /// Latest means the highest SortOrder among active rows, not the latest EffectiveDate; null
    /// when no regulation is active.
    /// </summary>
    public OtherCostRegulation? GetLatestRegulation() =>
        _db.OtherCostRegulations.Where(r => r.IsActive).OrderByDescending(r => r.SortOrder).FirstOrDefault();

    public OtherCostRateTable? GetRateTable(string regulationCode, string workTypeKey, string otherCostCode) =>
        _db.OtherCostRateTables.FirstOrDefault(t => t.RegulationCode == regulationCode &&
            t.WorkTypeKey == workTypeKey && t.OtherCostCode == otherCostCode);

    /// <summary>
    /// Matched by Code. A null definition or a blank code returns without saving. An update copies
    /// the listed fields onto the stored row but leaves its Code and IsBuiltIn as stored.
    /// </summary>
    public void UpsertDefinition(OtherCostDefinition def)
    {
        if (def == null || string.IsNullOrWhiteSpace(def.Code)) return;
        var existing = _db.OtherCostDefinitions.FirstOrDefault(d => d.Code == def.Code);
        if (existing == null) _db.OtherCostDefinitions.Add(def);
        else
        {
            existing.Name = def.Name; existing.Category = def.Category; existing.MethodValue = def.MethodValue;
            existing.BasisType = def.BasisType; existing.DefaultVatRate = def.DefaultVatRate;
            existing.DefaultActive = def.DefaultActive; existing.SortOrder = def.SortOrder; existing.Notes = def.Notes;
        }
        _db.SaveChanges();
    }

    /// <summary>Removes a user row and its rate tables; built-in rows stay (returns false).</summary>
    public bool DeleteDefinition(string code)
    {
        var def = _db.OtherCostDefinitions.FirstOrDefault(d => d.Code == code);
        if (def == null || def.IsBuiltIn) return false;
        // This cost's rate tables go under every regulation and work type, in the same SaveChanges
        // as the definition.
        _db.OtherCostRateTables.RemoveRange(_db.OtherCostRateTables.Where(t => t.OtherCostCode == code));
        _db.OtherCostDefinitions.Remove(def);
        _db.SaveChanges();
        return true;
    }

    public void UpsertRegulation(OtherCostRegulation reg)
    {
        if (reg == null || string.IsNullOrWhiteSpace(reg.Code)) return;
        // Only the regulation row changes; its code is never altered, so the rate tables keyed by
        // it stay attached.
        var existing = _db.OtherCostRegulations.FirstOrDefault(r => r.Code == reg.Code);
        if (existing == null) _db.OtherCostRegulations.Add(reg);
        else
        {
            existing.DisplayName = reg.DisplayName; existing.EffectiveDate = reg.EffectiveDate;
            existing.SortOrder = reg.SortOrder; existing.IsActive = reg.IsActive; existing.Notes = reg.Notes;
        }
        _db.SaveChanges();
    }

    public void UpsertRateTable(OtherCostRateTable table)
    {
        // WorkTypeKey may be blank. The stored row is the one GetRateTable matches on the
        // regulation, work type and cost triple.
        if (table == null || string.IsNullOrWhiteSpace(table.OtherCostCode) || string.IsNullOrWhiteSpace(table.RegulationCode)) return;
        var existing = GetRateTable(table.RegulationCode, table.WorkTypeKey, table.OtherCostCode);
        if (existing == null) _db.OtherCostRateTables.Add(table);
        else
        {
            existing.InterpolationMode = table.InterpolationMode;
            existing.BracketsJson = table.BracketsJson;
            existing.SourceDocument = table.SourceDocument;
        }
        _db.SaveChanges();
    }

    /// <summary>Fills an empty catalogue with the built-in rows of <see cref="OtherCostRegistry"/>.</summary>
    public void SeedIfEmpty()
    {
        // Runs only on a completely empty catalogue, so a partly filled one is never topped up
        // with missing built-ins.
        if (_db.OtherCostDefinitions.Any()) return;
        int order = 0;
        foreach (var e in OtherCostRegistry.DefaultEntries.Concat(OtherCostRegistry.InfrastructureEntries))
        {
            // Rows added in this loop are not saved yet, so the check uses Local; a code in both
            // registry lists keeps its first entry. SortOrder advances only for added rows, e.g.
            // three entries with the second a duplicate get 0 and 1.
            if (_db.OtherCostDefinitions.Local.Any(d => d.Code == e.Code)) continue;
            _db.OtherCostDefinitions.Add(new OtherCostDefinition
            {
                Code = e.Code, Name = e.Name, Category = e.Category, Method = e.Method, BasisType = e.BasisType,
                DefaultVatRate = e.DefaultVatRate, DefaultActive = e.DefaultActive, Notes = e.Notes,
                IsBuiltIn = true, SortOrder = order++
            });
        }
        _db.SaveChanges();
    }

    /// <summary>Registers every table with brackets in the engine; returns how many were loaded.</summary>
    public int LoadIntoEngine(EstimateService engine)
    {
        if (engine == null) return 0;
        // The chain holds every regulation, active or not, ordered by EffectiveDate then
        // SortOrder. It is set before any table is registered.
        engine.SetOtherCostRegulationChain(_db.OtherCostRegulations
            .OrderBy(r => r.EffectiveDate).ThenBy(r => r.SortOrder).Select(r => r.Code).ToList());
        int loaded = 0;
        foreach (var t in _db.OtherCostRateTables.ToList())
        {
            var brackets = t.GetBrackets();
            // Tables without brackets are neither registered nor counted.
            if (brackets.Count == 0) continue;
            // Parsed ignoring case; a blank or unknown mode falls back to Linear rather than
            // failing the load.
            var mode = Enum.TryParse<InterpolationMode>(t.InterpolationMode, true, out var m) ? m : InterpolationMode.Linear;
            // Named by the key triple, e.g. regulation "A", work type "B" and cost "C" give
            // "A/B/C".
            var lookup = new BracketLookup($"{t.RegulationCode}/{t.WorkTypeKey}/{t.OtherCostCode}",
                brackets.Select(b => (b.Threshold, b.Rate)), mode) { SourceDocument = t.SourceDocument };
            engine.RegisterOtherCostTableFor(t.RegulationCode, t.WorkTypeKey, t.OtherCostCode, lookup);
            loaded++;
        }
        return loaded;
    }
}
