using System.Collections.Generic;
using System.Linq;

namespace GalvoFen.Evnovik;

/// <summary>The outcome of merging one EVNOVIK family into a project.</summary>
public sealed class EvnovikLoadResult
{
    /// <summary>Everything went through.</summary>
    public bool Done { get; set; }
    /// <summary>
    /// A family of this name is already in the project and nothing has been written yet;
    /// call again with KeepValues set.
    /// </summary>
    public bool NeedsReloadChoice { get; set; }
    /// <summary>
    /// Set when the name asked for is already used by another family in the project.
    /// </summary>
    public bool NameTaken { get; set; }
    /// <summary>
    /// Non-null when the caller has to pick which types to merge before anything is written.
    /// </summary>
    public List<string>? TypeChoice { get; set; }
    /// <summary>Types added to the project.</summary>
    public int TypesAdded { get; set; }
    /// <summary>Types that existed here and were updated in place.</summary>
    public int TypesUpdated { get; set; }
    /// <summary>Types that existed here and were left alone.</summary>
    public int TypesKept { get; set; }
    /// <summary>The name after merging (differs from the file's when NewName asked for it).</summary>
    public string? Name { get; set; }
    /// <summary>The ID of the family now in the project.</summary>
    public string? FamilyId { get; set; }
    /// <summary>Whether an existing family was reloaded.</summary>
    public bool Reloaded { get; set; }
    /// <summary>The first error, or null when there is none; Errors holds the full set.</summary>
    public string? Error => Errors.FirstOrDefault();
    /// <summary>
    /// Any entry here makes Error non-null.
    /// </summary>
    public List<string> Errors { get; } = new();
    /// <summary>
    /// Warnings are reported but do not turn into Error.
    /// </summary>
    public List<string> Warnings { get; } = new();
    /// <summary>What the merge did.</summary>
    public List<string> Report { get; } = new();
}
