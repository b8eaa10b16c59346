namespace GalvoFen.Services;

/// <summary>
/// One row of the BeltarixCategory catalogue: its key (a prefix when Dynamic), display name and
/// browser group, plus what the browser, selection, schedules and marks do with it.
/// </summary>
public sealed class BeltarixCategoryRow
{
    public BeltarixCategoryRow(string key, string name, string group)
    {
        Key = key ?? "";
        Name = name ?? "";
        Group = group ?? "";
    }

    public string Key { get; }
    public string Name { get; }
    public string Group { get; }
    /// <summary>Prefixes of the object ids the row stands for ("el:", "pit:"...).</summary>
    public string[] Obj { get; init; } = Array.Empty<string>();
    /// <summary>Family the row's objects are placed from; ends in ':' on dynamic rows that append the key's tail.</summary>
    public string Family { get; init; } = "";
    /// <summary>Selection set the row's objects belong to.</summary>
    public string Sel { get; init; } = "";
    /// <summary>Schedule name; empty when the row has no schedule.</summary>
    public string Sched { get; init; } = "";
    /// <summary>Part-list sheet kinds ("kind" or "kind:k").</summary>
    public string[] Part { get; init; } = Array.Empty<string>();
    /// <summary>Group of the instance marks.</summary>
    public string MarkGroup { get; init; } = "";
    /// <summary>Shown in visibility/graphics.</summary>
    public bool Vg { get; init; } = true;
    public bool Terrain { get; init; }
    /// <summary>The key is a prefix matching any longer key below it.</summary>
    public bool Dynamic { get; init; }
}
