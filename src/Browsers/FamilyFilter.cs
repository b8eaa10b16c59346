namespace GalvoFen.Browsers;

using GalvoFen.Anim4D;

/// <summary>
/// Query: match a node's own Name; a match shows all its descendants, and ancestors of a match
/// stay shown (and expand when asked).
/// </summary>
public static class FamilyFilter
{
    /// <summary>Set IsShown on all nodes; true when q matches anything.</summary>
    public static bool Apply(IEnumerable<FamNode> roots, string q, bool all, bool expand)
    {
        var any = false;
        foreach (var r in roots) any |= Visit(r, q ?? "", all, expand);
        return any;
    }

    static bool Visit(FamNode n, string q, bool parentHit, bool expand)
    {
        // An empty query shows everything, and a hit on any ancestor shows the whole subtree under
        // it.
        var hit = q.Length == 0 || parentHit || ProjectBrowserLogic.Has(q, n.Name);
        var kidHit = false;
        // Children are visited even when this node hits, so every descendant gets IsShown set in
        // this pass.
        foreach (var c in n.Kids) kidHit |= Visit(c, q, hit, expand);
        n.IsShown = hit || kidHit;
        // Only ancestors of a match expand; nodes shown because a parent hit keep their state, and
        // an empty query never expands anything.
        if (expand && q.Length > 0 && kidHit && !parentHit && n.Kids.Count > 0) n.IsExpanded = true;
        return n.IsShown;
    }
}
