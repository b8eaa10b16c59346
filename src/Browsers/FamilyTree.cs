using System.Collections.ObjectModel;

namespace GalvoFen.Browsers;

/// <summary>
/// In-place tree ops for the Family Browser: nodes are rebuilt from data sources on
/// each refresh, but matching nodes keep their identity, so expansion state survives.
/// </summary>
public static class FamilyTree
{
    /// <summary>Merge desired children (src) into dst in place: reuse nodes by Key, copy fresh values/icon in, drop stale nodes.</summary>
    public static void Merge(ObservableCollection<FamNode> dst, IList<FamNode> src, FamNode parent)
    {
        for (var i = 0; i < src.Count; i++)
        {
            var s = src[i];
            var idx = -1;
            // The search starts at i because positions before i already hold matched nodes, so
            // keys must be unique among siblings.
            for (var j = i; j < dst.Count; j++) if (dst[j].Key == s.Key) { idx = j; break; }
            // A new key inserts the fresh node itself; an existing one keeps its identity and
            // takes fresh values, preserving expansion and selection.
            if (idx < 0) { s.Parent = parent; dst.Insert(i, s); continue; }
            if (idx != i) dst.Move(idx, i); // keep visual order aligned with src
            var n = dst[i];
            n.Parent = parent;
            n.CopyFrom(s);
            Merge(n.Kids, s.Kids, n);
        }
        while (dst.Count > src.Count) dst.RemoveAt(dst.Count - 1);
    }

    internal static void SetParents(FamNode n)
    {
        foreach (var c in n.Kids) { c.Parent = n; SetParents(c); }
    }

    /// <summary>Pre-order traversal of all nodes (any level).</summary>
    public static IEnumerable<FamNode> All(IEnumerable<FamNode> roots)
    {
        foreach (var r in roots)
        {
            yield return r;
            // Recursion yields depth-first pre-order; Find returns the first node whose key
            // matches in that order.
            foreach (var k in All(r.Kids)) yield return k;
        }
    }

    public static FamNode? Find(IEnumerable<FamNode> roots, string key)
        => All(roots).FirstOrDefault(n => n.Key == key);

    public static (int Fam, int Type) Counts(IEnumerable<FamNode> roots)
    {
        var f = 0; var t = 0;
        foreach (var n in All(roots))
            if (n.Kind == FamKind.Family) f++;
            else if (n.Kind == FamKind.Type) t++;
        return (f, t);
    }
}
