/*
 * Keeps a process-wide, locked map from library name to the starting type id for newly placed site
 * items.
 */
using GalvoFen.Anim4D;

namespace GalvoFen.Types;

/// <summary>Type mặc định theo lib cho cấu kiện site mới đặt.</summary>
public static class SitePlaceTypes {
    private static readonly Dictionary<string, string> Map = new(StringComparer.Ordinal);

    public static void Set(string lib, string typeId) {
        lock (Map) {
            Map[lib] = typeId;
        }
    }

    public static string? Prefer(ITypeHost h, FamilyDef f) {
        // Only param-item hosts with a non-empty Lib get a preference. Other hosts return null.
        if (h is not SiteParamHost { Item.Lib: { Length: > 0 } lib }) {
            return null;
        }
        lock (Map) {
            return Map.TryGetValue(lib, out var t) ? t : null;
        }
    }
}
