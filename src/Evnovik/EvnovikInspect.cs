using System.Collections.Generic;

namespace GalvoFen.Evnovik;

public sealed class EvnovikInspect
{
    public EvnovikPackage? Package { get; init; }
    public EvnovikFamily? Family { get; set; }
    /// <summary>The project family with the same name if one exists (reload), else null.</summary>
    public EvnovikFamily? Existing { get; set; }
    public bool NameTaken { get; set; }
    /// <summary>
    /// Ok needs a family and no errors; warnings do not count against it.
    /// </summary>
    public bool Ok => Errors.Count == 0 && Family != null;
    /// <summary>More than 24 types in the file.</summary>
    public bool NeedsTypeChoice => (Family?.FileTypes.Count ?? 0) > 24;

    public List<string> Errors { get; } = new();
    public List<string> Warnings { get; } = new();
    /// <summary>Selected types the project does not have yet.</summary>
    public List<string> NewTypes { get; } = new();
    /// <summary>
    /// Types present both in the file and in the project.
    /// </summary>
    public List<string> Shared { get; } = new();
}
