using System.Collections.Generic;

namespace GalvoFen.Evnovik;

/// <summary>Options for merging a material package's families into a project.</summary>
public sealed class EvnovikLoadOptions
{
    /// <summary>Whether to keep the values the project already has; null when the caller has not chosen yet.</summary>
    public bool? KeepValues { get; init; }
    /// <summary>Name to give the incoming family. null = keep its own name.</summary>
    public string? NewName { get; init; }
    /// <summary>If given, only these types are merged.</summary>
    public IReadOnlyCollection<string>? Types { get; init; }
}
