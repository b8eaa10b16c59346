/*
 * Turns a clash selection spec into a de-duplicated list of integer element ids, and builds the
 * dropdown lists and display text the UI needs for picking and showing such specs. Resolve
 * dispatches on the spec's mode. Manual and current-selection specs copy their stored ids. Model,
 * level and category modes walk each model's level map (level name, then type name, then ids) from
 * PsetsDataService. Set mode asks SetVM to evaluate the set. Every path except the stored-id modes
 * drops the IfcMetadata category so only physical elements reach clash testing, and a WPF
 * converter exposes Describe to bindings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Data;
using GalvoFen.Models;
using GalvoFen.Services;
using GalvoFen.Sets;

namespace GalvoFen.Clash;

/// <summary>
/// Resolves a ClashSelectionSpec into a flat list of GlobalIds,
/// given the currently loaded metadata (PsetsDataService).
/// </summary>
public static class ClashSelectionResolver
{
    public const string NonPhysicalCategory = "IfcMetadata";

    /// <summary>
    /// The comparison ignores case, so "ifcmetadata" is filtered too; a null type name is treated
    /// as physical.
    /// </summary>
    private static bool IsNonPhysical(string? typeName)
        => string.Equals(typeName, NonPhysicalCategory, StringComparison.OrdinalIgnoreCase);

    public static List<int> Resolve(ClashSelectionSpec spec)
    {
        // A null spec yields an empty list rather than throwing, and unknown modes fall to the
        // same empty result below.
        if (spec == null) return new List<int>();

        var ids = spec.Mode switch
        {
            ClashSelectionMode.Manual => new List<int>(spec.GlobalIds),
            ClashSelectionMode.CurrentSelection => new List<int>(spec.GlobalIds),
            ClashSelectionMode.Model => ResolveByModel(spec.ModelId),
            ClashSelectionMode.Level => ResolveByLevel(spec.ModelId, spec.LevelName),
            ClashSelectionMode.Category => ResolveByCategory(spec.ModelId, spec.Category),
            ClashSelectionMode.Set => ResolveBySet(spec.SetId),
            _ => new List<int>()
        };
        // Distinct matters when ids repeat, e.g. the same id listed under two levels or two
        // models; order of first appearance is kept.
        return ids.Distinct().ToList();
    }

    /// <summary>Resolve a Set (Search/Select/Group) using SetVM's evaluator.</summary>
    private static List<int> ResolveBySet(string setId)
    {
        if (string.IsNullOrEmpty(setId)) return new List<int>();
        try
        {
            // Each id is mapped through LocalToExpr before its category is looked up, and any
            // exception from evaluation or lookup makes the whole set resolve to nothing.
            var ids = SetVM.ResolveSetIds(setId);
            // Drop IfcMetadata entries — they're not physical elements.
            var svc = PsetsDataService.Instance;
            return ids.Where(id => !IsNonPhysical(svc.GetCategoryOf(svc.LocalToExpr(id)))).ToList();
        }
        catch (Exception) { return new List<int>(); }
    }

    /// <summary>List tất cả Set có thể chọn (cho UI dropdown). Trả (id, path).</summary>
    public static List<KeyValuePair<string, string>> GetAvailableSets()
    {
        var list = new List<KeyValuePair<string, string>>();
        try
        {
            // Each entry pairs the set id (the stored value) with an icon-prefixed path for
            // display; a failure part-way returns whatever entries were already added.
            foreach (var s in SetVM.GetQuerySets(true))
            {
                string typeIcon = s.Type switch
                {
                    SetType.Search => "🔍 ",
                    SetType.Select => "📌 ",
                    _ => "📁 "
                };
                list.Add(new KeyValuePair<string, string>(s.Id, typeIcon + SetVM.GetSetPath(s)));
            }
        }
        catch (Exception) { }
        return list;
    }

    /// <summary>Display name of the Set referenced by a spec.</summary>
    private static string SetDisplayName(ClashSelectionSpec spec)
    {
        try
        {
            var set = SetVM.FindSetById(spec.SetId);
            // When the set still exists its current name wins over the name saved in the spec;
            // otherwise the saved name is shown with a deleted marker.
            if (set != null) return set.Name ?? spec.SetName ?? "";
        }
        catch { }
        if (!string.IsNullOrEmpty(spec.SetName)) return spec.SetName + " (đã xoá)";
        return "(Set đã bị xoá)";
    }

    private static List<string> ResolveModelIds(string? modelId)
    {
        // A null or empty model id means all loaded models, so every per-model resolver below
        // widens to the whole project.
        if (!string.IsNullOrEmpty(modelId)) return new List<string> { modelId };
        return PsetsDataService.Instance.GetLoadedModels().Select(m => m.Item1).ToList();
    }

    private static List<int> ResolveByModel(string? modelId)
    {
        var result = new List<int>();
        foreach (var mid in ResolveModelIds(modelId))
        {
            var map = PsetsDataService.Instance.GetLevelMap(mid);
            if (map == null) continue;
            foreach (var byType in map.Values)
                foreach (var (typeName, ids) in byType)
                    if (!IsNonPhysical(typeName)) result.AddRange(ids);
        }
        return result;
    }

    private static List<int> ResolveByLevel(string? modelId, string? levelName)
    {
        var result = new List<int>();
        // Without a level name nothing is returned, even when models are loaded.
        if (string.IsNullOrEmpty(levelName)) return result;
        foreach (var mid in ResolveModelIds(modelId))
        {
            var map = PsetsDataService.Instance.GetLevelMap(mid);
            // Levels are matched by name in each model, so with no model id the same level name
            // pulls ids from every loaded model.
            if (map != null && map.TryGetValue(levelName, out var byType))
                foreach (var (typeName, ids) in byType)
                    if (!IsNonPhysical(typeName)) result.AddRange(ids);
        }
        return result;
    }

    private static List<int> ResolveByCategory(string? modelId, string? category)
    {
        var result = new List<int>();
        // Asking for the metadata category itself returns nothing, keeping it out just as the
        // other modes do.
        if (string.IsNullOrEmpty(category) || IsNonPhysical(category)) return result;
        foreach (var mid in ResolveModelIds(modelId))
        {
            var map = PsetsDataService.Instance.GetLevelMap(mid);
            if (map == null) continue;
            foreach (var byType in map.Values)
                if (byType.TryGetValue(category, out var ids)) result.AddRange(ids);
        }
        return result;
    }

    /// <summary>Distinct level names across all loaded models (used by UI dropdowns).</summary>
    public static List<string> GetAvailableLevels(string? modelId = null)
    {
        var levels = new List<string>();
        foreach (var mid in ResolveModelIds(modelId))
        {
            var map = PsetsDataService.Instance.GetLevelMap(mid);
            if (map == null) continue;
            foreach (var (lvl, byType) in map)
            {
                // All is true for an empty key set, so a level with no types is skipped along with
                // one holding only metadata.
                if (byType.Keys.All(IsNonPhysical)) continue;
                // Levels keep first-seen order across models and are not sorted, unlike
                // categories.
                if (!levels.Contains(lvl)) levels.Add(lvl);
            }
        }
        return levels;
    }

    /// <summary>Distinct categories across all loaded models, excluding IfcMetadata.</summary>
    public static List<string> GetAvailableCategories(string? modelId = null)
    {
        var cats = new List<string>();
        foreach (var mid in ResolveModelIds(modelId))
        {
            var map = PsetsDataService.Instance.GetLevelMap(mid);
            if (map == null) continue;
            foreach (var byType in map.Values)
                foreach (var typeName in byType.Keys)
                {
                    if (IsNonPhysical(typeName)) continue;
                    if (!cats.Contains(typeName)) cats.Add(typeName);
                }
        }
        // Sorting uses the default string comparer, which is culture-sensitive.
        cats.Sort();
        return cats;
    }

    public static string Describe(ClashSelectionSpec? spec)
    {
        if (spec == null) return "";
        return spec.Mode switch
        {
            ClashSelectionMode.Model => $"Model: {ModelName(spec.ModelId)}",
            ClashSelectionMode.Level => $"Level: {spec.LevelName} ({ModelName(spec.ModelId)})",
            ClashSelectionMode.Category => $"Category: {spec.Category} ({ModelName(spec.ModelId)})",
            ClashSelectionMode.CurrentSelection => $"Lựa chọn 3D: {spec.GlobalIds.Count} cấu kiện",
            ClashSelectionMode.Set => $"Set: {SetDisplayName(spec)}",
            _ => $"{spec.GlobalIds.Count} cấu kiện"
        };
    }

    private static string ModelName(string? modelId)
    {
        // ModelName falls back to the raw id when the model isn't loaded or has no name.
        if (string.IsNullOrEmpty(modelId)) return "Tất cả model";
        foreach (var (mid, name) in PsetsDataService.Instance.GetLoadedModels())
            if (mid == modelId) return string.IsNullOrEmpty(name) ? modelId : name;
        return modelId;
    }
}

public class ClashSelectionDescribeConverter : IValueConverter
{
    public object Convert(object? value, System.Type targetType, object? parameter, CultureInfo culture)
    {
        // Anything that isn't a spec, including null, shows as an empty string.
        if (value is ClashSelectionSpec spec) return ClashSelectionResolver.Describe(spec);
        return "";
    }
    /// <summary>
    /// Returning Binding.DoNothing leaves the bound source unchanged, so the binding works one way
    /// only.
    /// </summary>
    public object ConvertBack(object? value, System.Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}
