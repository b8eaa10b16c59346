/*
 * Converts between QuantityScheduleDefinition objects and a tree of EF Core schedule entities
 * stored through EstimateDbContext. Loading eagerly includes the six child collections without
 * tracking and maps each row tree through EntityToPoco. Saving maps through PocoToEntity and,
 * inside one transaction, deletes any schedule with the same Id before adding the rebuilt tree. On
 * save, nested dictionaries and grouped recipe lists are flattened into rows, and string lists and
 * segments become JSON text; loading reverses both. A failed save detaches only schedule entities,
 * because the context may be shared.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using GalvoFen.Models;
using GalvoFen.Schedules;

namespace GalvoFen.Services;

/// <summary>
/// Repository for BIM.3D schedules. This class is the boundary between the old
/// in-memory POCO model (<see cref="QuantityScheduleDefinition"/>) and the new EF Core entities.
/// 
/// Usage pattern:
/// <code>
/// var repo = new Bim3dRepository(ctx);
/// var schedules = repo.LoadAllSchedules();         // → List&lt;QuantityScheduleDefinition&gt;
/// repo.SaveSchedule(scheduleDef);                 // ← QuantityScheduleDefinition
/// </code>
/// </summary>
public class Bim3dRepository
{
    /// <summary>
    /// Supplied by the caller and never disposed here, so its lifetime and any other tracked
    /// entities belong to the caller.
    /// </summary>
    private readonly EstimateDbContext _ctx;

    public Bim3dRepository(EstimateDbContext ctx)
    {
        _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
    }

    // ---- Existence check ----
    /// <summary>Check whether the BIM.3D tables have any schedule data yet.</summary>
    public bool HasAnySchedule()
    {
        // Any exception from the query is swallowed and reported as false, so callers cannot tell
        // empty tables from a failed query.
        try
        {
            return _ctx.Bim3dSchedules.Any();
        }
        catch
        {
            return false;
        }
    }

    // ================================
    //  LOAD
    // ================================

    /// <summary>Load all schedules with all child data loaded eagerly.
    /// Returns the POCO version the UI already expects.</summary>
    public List<QuantityScheduleDefinition> LoadAllSchedules()
    {
        // AsNoTracking keeps the results out of the shared change tracker, so edits to the
        // returned objects are only persisted through SaveSchedule; rows come back oldest
        // CreatedAt first.
        var entities = _ctx.Bim3dSchedules
            .Include(s => s.Columns)
            .Include(s => s.FormulaFields)
            .Include(s => s.CombineFields)
            .Include(s => s.CustomParameters)
            .Include(s => s.CustomParamValues)
            .Include(s => s.NormMappings)
            .AsNoTracking()
            .OrderBy(s => s.CreatedAt)
            .ToList();

        // EntityToPoco reads every child collection, so it depends on the Includes above having
        // filled them.
        return entities.Select(EntityToPoco).ToList();
    }

    public QuantityScheduleDefinition? LoadSchedule(string scheduleId)
    {
        // A null or empty id returns null without querying, the same result as an id with no
        // matching row.
        if (string.IsNullOrEmpty(scheduleId)) return null;

        var e = _ctx.Bim3dSchedules
            .Include(s => s.Columns)
            .Include(s => s.FormulaFields)
            .Include(s => s.CombineFields)
            .Include(s => s.CustomParameters)
            .Include(s => s.CustomParamValues)
            .Include(s => s.NormMappings)
            .AsNoTracking()
            .FirstOrDefault(s => s.Id == scheduleId);

        return e != null ? EntityToPoco(e) : null;
    }

    /// <summary>Save a single schedule, replacing any existing one with the same Id.
    /// 單筆 transaction，若中途出錯會 rollback。</summary>
    public void SaveSchedule(QuantityScheduleDefinition def)
    {
        if (def == null) throw new ArgumentNullException(nameof(def));
        // The Id is the key used to find the row being replaced, so an empty one is rejected
        // before the transaction opens.
        if (string.IsNullOrEmpty(def.Id))
            throw new ArgumentException("Schedule.Id cannot be empty");

        // The delete and the insert form one unit: if adding the new tree fails, rollback restores
        // the old schedule.
        using var tx = _ctx.Database.BeginTransaction();
        try
        {
            // 1. Delete existing schedule with same Id (cascade deletes children)
            var existing = _ctx.Bim3dSchedules
                .FirstOrDefault(s => s.Id == def.Id);
            if (existing != null)
            {
                _ctx.Bim3dSchedules.Remove(existing);
                // Flushing the delete first means the removed instance is no longer tracked when a
                // new instance with the same key is added below.
                _ctx.SaveChanges();
            }

            // 2. Create new row tree
            var entity = PocoToEntity(def);
            entity.UpdatedAt = DateTime.Now;
            _ctx.Bim3dSchedules.Add(entity);
            _ctx.SaveChanges();

            // Reached only after both SaveChanges calls succeed.
            tx.Commit();
        }
        catch
        {
            // Rolling back also undoes the delete; the detach below matters because entities left
            // in Added or Deleted state would otherwise be sent again by the next SaveChanges on
            // the shared context.
            tx.Rollback();
            // Only schedule entities are detached; other entities tracked by the shared context
            // keep their state.
            foreach (var entry in _ctx.ChangeTracker.Entries()
                         .Where(e => e.Entity is Bim3dScheduleEntity or Bim3dScheduleColumnEntity
                                  or Bim3dFormulaFieldEntity or Bim3dCombineFieldEntity
                                  or Bim3dCustomParameterEntity or Bim3dCustomParamValueEntity
                                  or Bim3dNormMappingEntity).ToList())
                entry.State = EntityState.Detached;
            // The original exception reaches the caller unchanged.
            throw;
        }
    }

    public void DeleteSchedule(string scheduleId)
    {
        // A null, empty or unknown id is a silent no-op; the removal is saved immediately and is
        // not wrapped in a transaction.
        if (string.IsNullOrEmpty(scheduleId)) return;
        var e = _ctx.Bim3dSchedules.FirstOrDefault(s => s.Id == scheduleId);
        if (e == null) return;
        _ctx.Bim3dSchedules.Remove(e);
        _ctx.SaveChanges();
    }

    // ================================
    //  Conversion helpers
    // ================================

    private QuantityScheduleDefinition EntityToPoco(Bim3dScheduleEntity e)
    {
        // CreatedAt is formatted to the minute, so seconds are lost on a load/save round trip
        // through ParseDateOrNow.
        var poco = new QuantityScheduleDefinition
        {
            Id = e.Id,
            Name = e.Name,
            Category = e.Category,
            FilterText = e.FilterText,
            GroupByField = e.GroupByField,
            SortByField = e.SortByField,
            SumByFields = DeserializeStringList(e.SumByFieldsJson),
            CreateAt = e.CreatedAt.ToString("yyyy-MM-dd HH:mm"),
        };

        // Columns + formats
        foreach (var c in e.Columns.OrderBy(c => c.OrderIndex))
        {
            // Columns and ColumnOrder are filled from the same sorted rows and so come out
            // identical; each name also gets its format entry.
            poco.Columns.Add(c.ColumnName);
            poco.ColumnOrder.Add(c.ColumnName);
            poco.ColumnFormats[c.ColumnName] = new ColumnFormat
            {
                Bold = c.Bold,
                Italic = c.Italic,
                Underline = c.Underline,
                Alignment = c.Alignment,
                NumberFormat = c.NumberFormat,
                Unit = c.Unit,
                ForeColor = c.ForeColor,
                Width = c.Width,
                DisplayName = c.DisplayName,
            };
        }

        // Formula fields
        foreach (var f in e.FormulaFields)
        {
            // No ordering is applied to formula fields, combine fields or custom parameters, so
            // they keep whatever order the query returned.
            poco.FormulaFields.Add(new FormulaField { Name = f.Name, Expression = f.Expression });
        }

        // Combine fields
        foreach (var c in e.CombineFields)
        {
            poco.CombineFields.Add(new ComField
            {
                Name = c.Name,
                Prefix = c.Prefix,
                Suffix = c.Suffix,
                Segments = DeserializeSegments(c.SegmentsJson),
            });
        }

        // Custom parameters
        foreach (var cp in e.CustomParameters)
        {
            // The stored int is cast back to the enum; an int with no matching member still casts
            // without error.
            poco.CustomParameters.Add(new CustomParameter
            {
                Name = cp.Name,
                DefaultValue = cp.DefaultValue,
                Description = cp.Description,
                Type = (CustomParameterType)cp.Type,
                QuantityField = cp.QuantityField,
                Multiplier = cp.Multiplier
            });
        }

        // Custom param values (flat rows → nested Dictionary<ElementLabel, Dictionary<ParamName, Value>>)
        foreach (var cpv in e.CustomParamValues)
        {
            // Rows are regrouped by label, e.g. (A, Height, 3), (A, Width, 2), (B, Height, 5)
            // become {A: {Height: 3, Width: 2}, B: {Height: 5}}; a repeated label and name pair
            // keeps the last value.
            if (!poco.CustomParamValues.TryGetValue(cpv.EntityLabel, out var paramsDict))
            {
                paramsDict = new();
                poco.CustomParamValues[cpv.EntityLabel] = paramsDict;
            }
            paramsDict[cpv.ParameterName] = cpv.Value;
        }

        // Norm mappings — default + groups
        foreach (var n in e.NormMappings.OrderBy(n => n.GroupKey).ThenBy(n => n.OrderIndex))
        {
            var nm = new NormMapping
            {
                Id = n.Id,
                NormCode = n.NormCode,
                TaskName = n.TaskName,
                QuantitySource = n.QuantitySource,
                Multiplier = n.Multiplier,
                Notes = n.Notes,
            };
            // A null or empty GroupKey marks a default recipe, matching the "" written on save.
            if (string.IsNullOrEmpty(n.GroupKey))
                poco.DefaultRecipes.Add(nm);
            else
            {
                if (!poco.RecipeGroups.TryGetValue(n.GroupKey, out var bucket))
                {
                    bucket = new List<NormMapping>();
                    poco.RecipeGroups[n.GroupKey] = bucket;
                }
                bucket.Add(nm);
            }
        }

        return poco;
    }

    private Bim3dScheduleEntity PocoToEntity(QuantityScheduleDefinition p)
    {
        // CreatedAt comes from the definition's text and falls back to the current time when it
        // cannot be parsed.
        var e = new Bim3dScheduleEntity
        {
            Id = p.Id,
            Name = p.Name,
            Category = p.Category,
            FilterText = p.FilterText,
            GroupByField = p.GroupByField,
            SortByField = p.SortByField,
            SumByFieldsJson = SerializeStringList(p.SumByFields),
            CreatedAt = ParseDateOrNow(p.CreateAt),
            UpdatedAt = DateTime.Now,
        };

        // Columns + formats (ColumnOrder is authoritative if present)
        var orderedCols = (p.ColumnOrder?.Count > 0 ? p.ColumnOrder : p.Columns)
            .Distinct()
            .ToList();
        for (int i = 0; i < orderedCols.Count; i++)
        {
            var col = orderedCols[i];
            // A column without a format gets a new ColumnFormat, whose values then pass through
            // the defaults below.
            var fmt = p.ColumnFormats.TryGetValue(col, out var f) ? f : new ColumnFormat();
            // Null strings are stored as "" (Alignment as "Left") and a width of zero or less as
            // 120, so a format with Width 0 loads back with Width 120.
            e.Columns.Add(new Bim3dScheduleColumnEntity
            {
                ColumnName = col,
                OrderIndex = i,
                Bold = fmt.Bold,
                Italic = fmt.Italic,
                Underline = fmt.Underline,
                Alignment = fmt.Alignment ?? "Left",
                NumberFormat = fmt.NumberFormat ?? "",
                Unit = fmt.Unit ?? "",
                ForeColor = fmt.ForeColor ?? "",
                Width = fmt.Width > 0 ? fmt.Width : 120,
                DisplayName = fmt.DisplayName ?? "",
            });
        }

        foreach (var f in p.FormulaFields)
            e.FormulaFields.Add(new Bim3dFormulaFieldEntity { Name = f.Name, Expression = f.Expression });

        foreach (var c in p.CombineFields)
            e.CombineFields.Add(new Bim3dCombineFieldEntity
            {
                Name = c.Name,
                Prefix = c.Prefix,
                Suffix = c.Suffix,
                SegmentsJson = SerializeSegments(c.Segments)
            });

        foreach (var cp in p.CustomParameters)
            e.CustomParameters.Add(new Bim3dCustomParameterEntity
            {
                Name = cp.Name,
                DefaultValue = cp.DefaultValue,
                Description = cp.Description,
                Type = (int)cp.Type,
                QuantityField = cp.QuantityField,
                Multiplier = cp.Multiplier,
            });

        // Custom param values — model stays nested, save writes flat rows
        foreach (var kv in p.CustomParamValues)
        {
            var entityLabel = kv.Key;
            // Each inner pair becomes one row; a null value is stored as "", so it loads back as
            // "" rather than null.
            foreach (var pv in kv.Value)
                e.CustomParamValues.Add(new Bim3dCustomParamValueEntity
                {
                    EntityLabel = entityLabel,
                    ParameterName = pv.Key,
                    Value = pv.Value ?? "",
                });
        }

        // Norm mappings — default (GroupKey="") + per-group
        int idx = 0;
        // Defaults get GroupKey "" and OrderIndex 0, 1, 2…; a recipe without an Id gets the first
        // 8 hex characters of a new GUID.
        foreach (var n in p.DefaultRecipes)
            e.NormMappings.Add(new Bim3dNormMappingEntity
            {
                Id = string.IsNullOrEmpty(n.Id) ? Guid.NewGuid().ToString("N")[..8] : n.Id,
                GroupKey = "",
                NormCode = n.NormCode,
                TaskName = n.TaskName,
                QuantitySource = n.QuantitySource,
                Multiplier = n.Multiplier,
                Notes = n.Notes,
                OrderIndex = idx++,
            });
        foreach (var kv in p.RecipeGroups)
        {
            var groupKey = kv.Key;
            // Each group restarts its OrderIndex at 0, so the index orders recipes only within
            // their GroupKey.
            int gIdx = 0;
            foreach (var n in kv.Value)
                e.NormMappings.Add(new Bim3dNormMappingEntity
                {
                    Id = string.IsNullOrEmpty(n.Id) ? Guid.NewGuid().ToString("N")[..8] : n.Id,
                    GroupKey = groupKey,
                    NormCode = n.NormCode,
                    TaskName = n.TaskName,
                    QuantitySource = n.QuantitySource,
                    Multiplier = n.Multiplier,
                    Notes = n.Notes,
                    OrderIndex = gIdx++,
                });
        }

        return e;
    }

    // ================================
    //  Serialization helpers
    // ================================

    private static readonly JsonSerializerOptions _jsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// A null list is written as "[]", and a serializer failure also yields "[]"; the shared
    /// options write camelCase names and accept either case when reading.
    /// </summary>
    private static string SerializeStringList(List<string>? list)
    {
        try { return JsonSerializer.Serialize(list ?? new(), _jsonOpts); }
        catch { return "[]"; }
    }

    private static List<string> DeserializeStringList(string? json)
    {
        // Null, blank or unparseable text, and the JSON literal null, all yield an empty list
        // instead of throwing.
        try { return string.IsNullOrWhiteSpace(json) ? new() : JsonSerializer.Deserialize<List<string>>(json, _jsonOpts) ?? new(); }
        catch { return new(); }
    }

    private static string SerializeSegments(List<ComSegment>? segments)
    {
        try { return JsonSerializer.Serialize(segments ?? new(), _jsonOpts); }
        catch { return "[]"; }
    }

    private static List<ComSegment> DeserializeSegments(string? json)
    {
        // Follows the same empty-list rules as DeserializeStringList.
        try { return string.IsNullOrWhiteSpace(json) ? new() : JsonSerializer.Deserialize<List<ComSegment>>(json, _jsonOpts) ?? new(); }
        catch { return new(); }
    }

    private static DateTime ParseDateOrNow(string? dateStr)
    {
        // TryParse uses the current culture, which must accept the "yyyy-MM-dd HH:mm" text
        // produced on load; anything else becomes the local current time.
        if (DateTime.TryParse(dateStr, out var dt))
            return dt;
        return DateTime.Now;
    }
}
