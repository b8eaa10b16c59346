/*
 * Builds a map from library item id to a Pack summary on first access to All, caches it, and hands
 * out that same map until Invalidate clears it. The map is built from AnimLibraryService.ListItems
 * under a lock, so concurrent first readers build it once. Get and NameOf both read through All,
 * so either can trigger the build.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using GalvoFen.Anim4D;

namespace GalvoFen.Types;

public static class LibIndex
{
    public sealed class Pack
    {
        public string Id { get; init; } = "";
        public string Name { get; init; } = "";
        public string Category { get; init; } = "";
        public string Group { get; init; } = "";
        public string Sub { get; init; } = "";
        public string FamilyId { get; init; } = "";
        public bool Plant { get; init; }
        public bool Broken { get; init; }
        public int GroupOrder { get; init; }
        public int SubOrder { get; init; }
    }

    /// <summary>
    /// Guards both the lazy build of _map and its reset in Invalidate.
    /// </summary>
    private static readonly object Gate = new();
    private static Dictionary<string, Pack>? _map;

    public static IReadOnlyDictionary<string, Pack> All
    {
        get
        {
            lock (Gate)
            {
                // A cached map is returned as is, including one left partly filled by a failed
                // build.
                if (_map != null) return _map;
                var map = new Dictionary<string, Pack>(StringComparer.Ordinal);
                try
                {
                    foreach (var item in AnimLibraryService.ListItems())
                    {
                        // Items with an empty id are skipped, and the first item seen for an id
                        // wins over later duplicates.
                        if (string.IsNullOrEmpty(item.Id) || map.ContainsKey(item.Id)) continue;
                        var cat = item.Category;
                        map[item.Id] = new Pack
                        {
                            Id = item.Id,
                            Name = item.Name,
                            Category = cat,
                            Group = item.Group,
                            Sub = item.SubGroup ?? "",
                            FamilyId = LibTypeSource.FamilyIdOf(cat),
                            Plant = item.Rig.IsPlant,
                            Broken = item.HasErrors,
                            GroupOrder = item.GroupOrder,
                            SubOrder = item.SubGroupOrder
                        };
                    }
                }
                catch (Exception) { }
                _map = map;
                return map;
            }
        }
    }

    public static Pack? Get(string? lib)
        => string.IsNullOrEmpty(lib) ? null : All.TryGetValue(lib, out var p) ? p : null;

    /// <summary>
    /// Falls back to the lib string itself, then to an empty string; for example, an unknown "abc"
    /// yields "abc" and null yields "".
    /// </summary>
    public static string NameOf(string? lib) => Get(lib)?.Name ?? lib ?? "";

    public static void Invalidate()
    {
        lock (Gate) _map = null;
    }
}
