namespace GalvoFen.Schedules;

/// <summary>Identifies a single QTO category candidate so it survives the round-trip through the
/// ComboBox: bucket name for display + the map file's actual row/field value to write back.</summary>
public readonly record struct QtoCandidate(string Name, QtoCandidateOrigin Origin, string OriginKey);

/// <summary>In-memory mirror of one row in <c>.ProScheduling/qto/config/qto_item_map.csv</c> — one
/// row per QTO category, with a named list per QTO field so any one category can map to multiple
/// revit categories for some fields (e.g. Doors → Curtain Walls, Curtain Panels, Curtain Wall Mullions).</summary>
public sealed class QtoUserMapEntry
{
    public string Key { get; set; } = "";
    /// <summary>
    /// Field names match case-sensitively.
    /// </summary>
    public Dictionary<string, List<string>> Fields { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Derived on every read, so it follows later changes to Key.
    /// </summary>
    public string NormalizedKey => QtoCommonFields.CategoryKey(Key);

    /// <summary>True when every field's list is empty (or whitespace-only).</summary>
    public bool IsEmpty => Fields.Values.All(l => l.All(string.IsNullOrWhiteSpace));

    public List<string> GetList(string field)
    {
        // Missing fields are created and stored on first access, so callers can append to the
        // returned list and the change is kept. Reading an absent field this way therefore adds an
        // empty entry.
        if (!Fields.TryGetValue(field, out var l)) Fields[field] = l = [];
        return l;
    }
}
