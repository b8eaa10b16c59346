/*
 * Reads contingency regulations from the MasterDbContext and inserts any built-in ones that are
 * missing. When reading the table throws, it falls back to ContingencyRegulation.BuiltIn.
 * GetLatestRegulation and Find both go through GetRegulations, so they share that fallback.
 * EnsureSeed copies each missing built-in into a new entity and swallows any exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalvoFen.Models;

namespace GalvoFen.Services;

/// <summary>
/// Serves management and lookup of contingency rule regulations
/// (Code → ContingencyRegulation) stored in the database. Initial data comes from
/// <see cref="ContingencyRegulation.BuiltIn"/>.
/// </summary>
public class ContingencyRuleService
{
    private readonly MasterDbContext _db;

    public ContingencyRuleService(MasterDbContext db) => _db = db ?? throw new ArgumentNullException(nameof(db));

    public List<ContingencyRegulation> GetRegulations(bool includeInactive = true)
    {
        // Any exception during the query, not only a missing table, returns the in-memory built-in
        // list sorted by SortOrder.
        try
        {
            var q = _db.ContingencyRegulations.AsQueryable();
            if (!includeInactive) q = q.Where(r => r.IsActive);
            return q.OrderBy(r => r.SortOrder).ToList();
        }
        catch (Exception)
        {
            // fallback if migration has not been applied (e.g. old DB without table yet).
            return ContingencyRegulation.BuiltIn.OrderBy(r => r.SortOrder).ToList();
        }
    }

    /// <summary>
    /// Sorts the active regulations again, this time descending, so the highest SortOrder wins.
    /// Returns null when none are active.
    /// </summary>
    public ContingencyRegulation? GetLatestRegulation()
        => GetRegulations(includeInactive: false).OrderByDescending(r => r.SortOrder).FirstOrDefault();

    public ContingencyRegulation? Find(string? code)
    {
        // A null or blank code returns null without a query. Otherwise matching ignores case and
        // runs in memory over all regulations, inactive ones included.
        if (string.IsNullOrWhiteSpace(code)) return null;
        return GetRegulations().FirstOrDefault(r => string.Equals(r.Code, code, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Insert the built-in regulations that are missing from the table.</summary>
    public void EnsureSeed()
    {
        try
        {
            // Existing codes are read once and compared without regard to case, so a stored row
            // that differs only in case blocks a duplicate insert.
            var existingCodes = new HashSet<string>(
                _db.ContingencyRegulations.Select(r => r.Code).ToList(),
                StringComparer.OrdinalIgnoreCase);

            bool added = false;
            foreach (var item in ContingencyRegulation.BuiltIn)
            {
                if (!existingCodes.Contains(item.Code))
                {
                    // Each missing built-in is copied field by field into a new entity instead of
                    // adding the BuiltIn instance itself.
                    _db.ContingencyRegulations.Add(new ContingencyRegulation
                    {
                        Code = item.Code,
                        DisplayName = item.DisplayName,
                        EffectiveDate = item.EffectiveDate,
                        SortOrder = item.SortOrder,
                        IsActive = item.IsActive,
                        Notes = item.Notes,
                        LegalSummary = item.LegalSummary,
                        BaseIncludesCompensation = item.BaseIncludesCompensation,
                        BaseIncludesEquipment = item.BaseIncludesEquipment,
                        BaseIncludesProjectMgmt = item.BaseIncludesProjectMgmt,
                        BaseIncludesConsulting = item.BaseIncludesConsulting,
                        BaseIncludesOtherCosts = item.BaseIncludesOtherCosts,
                        MaxQuantityRate = item.MaxQuantityRate
                    });
                    added = true;
                }
            }
            // Saves only if something was added. Any exception from reading or saving is
            // swallowed, so callers get no sign that seeding failed.
            if (added) _db.SaveChanges();
        }
        catch (Exception)
        {
            // Ignore if migration has not been applied.
        }
    }
}
