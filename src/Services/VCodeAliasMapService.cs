/*
 * Caches the VCode-to-alias table from the database in two case-insensitive indexes. One maps each
 * V-code to its row, and a reverse one maps each alias to the V-codes that point at it. Every
 * public read first calls EnsureCacheLoaded, which fills both indexes once through Reload.
 * SetAlias and BulkUpsert write rows through the shared context and then patch both indexes,
 * taking a V-code out of its old alias list before adding it under the new one, so the cache stays
 * in step without a full reload.
 */
using System.Collections.Concurrent;
using GalvoFen.Models;
using Microsoft.EntityFrameworkCore;

namespace GalvoFen.Services;

public class VCodeAliasMapService
{
    private readonly MasterDbContext _ctx;
    /// <summary>
    /// Primary index keyed by V-code; a later insert replaces the row, so each V-code maps to one
    /// row.
    /// </summary>
    private readonly ConcurrentDictionary<string, VCodeAliasMap> _byVCode = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Reverse index; each list is written only while locked on the list itself and holds no V-code
    /// twice, ignoring case.
    /// </summary>
    private readonly ConcurrentDictionary<string, List<string>> _byAlias = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _loadLock = new();
    private bool _loaded;

    public VCodeAliasMapService(MasterDbContext ctx)
    {
        _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
    }

    public void EnsureCacheLoaded()
    {
        // Double-checked load: the unlocked check skips the lock once loaded, and the second check
        // inside the lock stops a waiting thread from loading again.
        if (_loaded) return;
        lock (_loadLock)
        {
            if (_loaded) return;
            Reload();
        }
    }

    public void Reload()
    {
        // Both indexes are cleared before the query runs, so a reader in between can see an empty
        // cache.
        _byVCode.Clear();
        _byAlias.Clear();
        List<VCodeAliasMap> all;
        try
        {
            all = _ctx.VCodeAliasMaps.AsNoTracking().ToList();
        }
        catch (Exception)
        {
            // If the query throws, the cache stays empty yet _loaded is still set, so nothing
            // retries until Reload is called again.
            all = new List<VCodeAliasMap>();
        }
        foreach (var m in all)
        {
            _byVCode[m.VCode] = m;
            // Rows whose V-codes differ only in case overwrite each other in _byVCode, but each is
            // still added to its alias list.
            AddToAliasIndex(m.VCode, m.AliasId);
        }
        _loaded = true;
    }

    private void AddToAliasIndex(string vcode, string aliasId)
    {
        // A blank alias is left out of the reverse index, though the row stays in _byVCode.
        if (string.IsNullOrWhiteSpace(aliasId)) return;
        var list = _byAlias.GetOrAdd(aliasId, _ => new List<string>());
        lock (list)
        {
            if (!list.Contains(vcode, StringComparer.OrdinalIgnoreCase))
                list.Add(vcode);
        }
    }

    private void RemoveFromAliasIndex(string vcode, string? oldAliasId)
    {
        if (string.IsNullOrWhiteSpace(oldAliasId)) return;
        // An alias with no list is ignored; a list emptied here stays in the index.
        if (_byAlias.TryGetValue(oldAliasId!, out var list))
        {
            lock (list)
                list.RemoveAll(v => string.Equals(v, vcode, StringComparison.OrdinalIgnoreCase));
        }
    }

    public string? GetAliasId(string vcode)
    {
        if (string.IsNullOrWhiteSpace(vcode)) return null;
        EnsureCacheLoaded();
        // A row whose alias is null or empty gives null, the same as an unknown V-code.
        return _byVCode.TryGetValue(vcode, out var map) &&
               !string.IsNullOrEmpty(map.AliasId)
            ? map.AliasId
            : null;
    }

    public IReadOnlyList<string> GetVCodes(string aliasId)
    {
        if (string.IsNullOrWhiteSpace(aliasId))
            return Array.Empty<string>();
        EnsureCacheLoaded();
        if (!_byAlias.TryGetValue(aliasId, out var list))
            return Array.Empty<string>();
        // Returns a copy, so callers can enumerate it while the list is being changed.
        return list.ToList();
    }

    public string? GetCanonicalUnit(string aliasId)
    {
        if (string.IsNullOrWhiteSpace(aliasId)) return null;
        EnsureCacheLoaded();
        // Takes the first non-blank CanonicalUnit in list order; with codes A (no unit) then B
        // ("m3"), the result is "m3".
        foreach (var vc in GetVCodes(aliasId))
        {
            if (_byVCode.TryGetValue(vc, out var map) && !string.IsNullOrWhiteSpace(map.CanonicalUnit))
                return map.CanonicalUnit;
        }
        return null;
    }

    public int Count
    {
        get
        {
            EnsureCacheLoaded();
            return _byVCode.Count;
        }
    }

    public IReadOnlyList<VCodeAliasMap> GetAll()
    {
        EnsureCacheLoaded();
        return _byVCode.Values.ToList();
    }

    /// <summary>Gán một V-code vào một alias. Cập nhật cả in-memory và EF (1 row).</summary>
    public void SetAlias(string vcode, string aliasId, string? canonicalUnit = null, string? sourceDocument = null)
    {
        if (string.IsNullOrWhiteSpace(vcode) || string.IsNullOrWhiteSpace(aliasId)) return;
        EnsureCacheLoaded();

        // Find checks the entities the context already tracks before querying by primary key.
        var existing = _ctx.VCodeAliasMaps.Find(vcode);
        string? previousAlias = existing?.AliasId;
        if (existing == null)
        {
            existing = new VCodeAliasMap { VCode = vcode };
            _ctx.VCodeAliasMaps.Add(existing);
        }
        existing.AliasId = aliasId;
        // Null arguments keep the stored unit and source document; only non-null values overwrite
        // them.
        if (canonicalUnit != null) existing.CanonicalUnit = canonicalUnit;
        if (sourceDocument != null) existing.SourceDocument = sourceDocument;
        existing.UpdatedAt = DateTime.Now;
        // The indexes are patched only after SaveChanges returns, so a failed save leaves the
        // cache unchanged.
        _ctx.SaveChanges();

        // If the alias is unchanged, ignoring case, the V-code stays in its list; moving from A1
        // to A2 removes it from A1's list before adding it to A2's.
        if (!string.Equals(previousAlias, aliasId, StringComparison.OrdinalIgnoreCase))
            RemoveFromAliasIndex(vcode, previousAlias);
        _byVCode[vcode] = existing;
        AddToAliasIndex(vcode, aliasId);
    }

    /// <summary>Bulk upsert từ parse Word. Dùng ChangeTracker batch để giảm round-trip.</summary>
    public int BulkUpsert(IEnumerable<(string VCode, string AliasId, string? CanonicalUnit)> rows, string? sourceDocument = null)
    {
        // Rows missing a V-code or alias are dropped silently; the return value counts the
        // remaining rows, duplicates included.
        var list = rows.Where(r => !string.IsNullOrWhiteSpace(r.VCode) && !string.IsNullOrWhiteSpace(r.AliasId)).ToList();
        if (list.Count == 0) return 0;
        EnsureCacheLoaded();

        bool prevAuto = _ctx.ChangeTracker.AutoDetectChangesEnabled;
        // Change detection is off during the loop and runs once through DetectChanges before
        // saving; the previous setting is restored in finally even if saving throws.
        _ctx.ChangeTracker.AutoDetectChangesEnabled = false;
        try
        {
            var vcodes = list.Select(r => r.VCode).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var existing = _ctx.VCodeAliasMaps.Where(m => vcodes.Contains(m.VCode))
                              .ToDictionary(m => m.VCode, StringComparer.OrdinalIgnoreCase);
            var now = DateTime.Now;
            foreach (var r in list)
            {
                if (!existing.TryGetValue(r.VCode, out var row))
                {
                    row = new VCodeAliasMap { VCode = r.VCode };
                    _ctx.VCodeAliasMaps.Add(row);
                    // Storing the new row back means a later input row with the same V-code
                    // updates it instead of adding a second entity; the last such row's values
                    // win.
                    existing[r.VCode] = row;
                }
                string? previousAlias = row.AliasId;
                row.AliasId = r.AliasId;
                // Unlike SetAlias, a blank unit here also keeps the stored unit.
                if (!string.IsNullOrWhiteSpace(r.CanonicalUnit)) row.CanonicalUnit = r.CanonicalUnit;
                if (sourceDocument != null) row.SourceDocument = sourceDocument;
                row.UpdatedAt = now;

                if (!string.Equals(previousAlias, r.AliasId, StringComparison.OrdinalIgnoreCase))
                    RemoveFromAliasIndex(r.VCode, previousAlias);
                // Here the indexes are updated inside the loop, before SaveChanges runs.
                _byVCode[r.VCode] = row;
                AddToAliasIndex(r.VCode, r.AliasId);
            }
            _ctx.ChangeTracker.DetectChanges();
            _ctx.SaveChanges();
            return list.Count;
        }
        finally
        {
            _ctx.ChangeTracker.AutoDetectChangesEnabled = prevAuto;
        }
    }
}
