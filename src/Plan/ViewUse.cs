using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace GalvoFen.Plan;

/// <summary>
/// Use of each plan, section, elevation or callout view: a working view (default) or a
/// documentation view ("View triển khai bản vẽ"), which the Project Browser lists under its own
/// root. Kept per project in the plan store as {"v":1,"doc":[view keys]}.
/// </summary>
internal static class ViewUse
{
    internal const string Rel = "beltarixViewUse@";
    private static HashSet<string>? _doc;

    /// <summary>Raised after a view's use changed.</summary>
    internal static event Action? Changed;

    /// <summary>Views that can carry a use: every view except sheets and the site (top) plan.</summary>
    internal static bool CanClassify(PlanViewDef? d) => d != null && !d.IsSheet && !d.IsTop;

    internal static bool IsDoc(PlanViewDef? d) => CanClassify(d) && Doc().Contains(d!.Key);

    internal static void Set(PlanViewDef d, bool doc)
    {
        if (!CanClassify(d)) return;
        var set = Doc();
        if (!(doc ? set.Add(d.Key) : set.Remove(d.Key))) return;
        PlanStore.SetDoc(Rel, JsonSerializer.Serialize(new { v = 1, doc = set.OrderBy(k => k, StringComparer.Ordinal) }));
        try { Changed?.Invoke(); } catch (Exception) { }
    }

    /// <summary>The project changed: read the set again on next use.</summary>
    internal static void Invalidate()
    {
        _doc = null;
        try { Changed?.Invoke(); } catch (Exception) { }
    }

    private static HashSet<string> Doc()
    {
        if (_doc != null) return _doc;
        var set = new HashSet<string>(StringComparer.Ordinal);
        try
        {
            var json = PlanStore.Doc(Rel);
            if (!string.IsNullOrWhiteSpace(json))
            {
                using var d = JsonDocument.Parse(json);
                if (d.RootElement.TryGetProperty("doc", out var a) && a.ValueKind == JsonValueKind.Array)
                    foreach (var k in a.EnumerateArray())
                        if (k.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(k.GetString())) set.Add(k.GetString()!);
            }
        }
        catch (JsonException) { }
        return _doc = set;
    }
}
