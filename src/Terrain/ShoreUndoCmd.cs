/*
 * Holds two string-keyed snapshots of shoring state for an undo stack. Undo passes Before and Redo
 * passes After to ApplyShoreSnap on the shared TerrainService instance. Same checks whether a
 * given before/after pair matches the stored pair.
 */
using System.Collections.Generic;
using System.Linq;
using GalvoFen.Services;

namespace GalvoFen.Terrain;

/// <summary>
/// Undo entry ของค้ำยัน — เก็บ snapshot ก่อน/หลัง แล้วกู้กลับด้วย ApplyShoreSnap
/// </summary>
public sealed class ShoreUndoCmd : IBim3dUndoCommand
{
    public ShoreUndoCmd(string description,
        Dictionary<string, string> before, Dictionary<string, string> after)
    { Description = description; Before = before; After = after; }

    public string Description { get; }
    public string Tag => "terrain:shore";
    public Dictionary<string, string> Before { get; }
    public Dictionary<string, string> After { get; }

    public void Undo() => TerrainService.Instance.ApplyShoreSnap(Before);
    public void Redo() => TerrainService.Instance.ApplyShoreSnap(After);

    public bool Same(Dictionary<string, string> before, Dictionary<string, string> after)
        => Eq(Before, before) && Eq(After, after);

    /// <summary>
    /// Two dictionaries match only when their counts are equal and every key of a is found in b
    /// with an ordinally equal value. Key order plays no part.
    /// </summary>
    private static bool Eq(Dictionary<string, string> a, Dictionary<string, string> b)
        => a.Count == b.Count && a.All(kv => b.TryGetValue(kv.Key, out var v)
           && string.Equals(kv.Value, v, System.StringComparison.Ordinal));
}
