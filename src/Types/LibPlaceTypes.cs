/*
 * Keeps a process-wide, lock-guarded map from library key to a preferred type id. Set overwrites
 * any earlier entry, and Prefer returns null for a null or unknown key.
 */
using System.Collections.Generic;

namespace GalvoFen.Types;

public static class LibPlaceTypes
{
    private static readonly Dictionary<string, string> Map = new(System.StringComparer.Ordinal);

    public static void Set(string lib, string typeId)
    {
        lock (Map) Map[lib] = typeId;
    }

    public static string? Prefer(string? lib)
    {
        if (lib == null) return null;
        lock (Map) return Map.TryGetValue(lib, out var t) ? t : null;
    }

    public static void Clear()
    {
        lock (Map) Map.Clear();
    }
}
