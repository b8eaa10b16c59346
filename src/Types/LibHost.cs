/*
 * Wraps a SiteItem that names a library but carries no parameter, and exposes its Id and Name
 * through ITypeHost. Is decides which items qualify. Of lazily yields a wrapper for each
 * qualifying item of a layout document. Find looks up one item by id.
 */
using System.Collections.Generic;
using System.Linq;
using GalvoFen.Anim4D;

namespace GalvoFen.Types;

public sealed class LibHost : ITypeHost
{
    public LibHost(SiteItem it) => Item = it;

    public SiteItem Item { get; }

    public string Id => Item.Id;
    public string Name => Item.Name;

    /// <summary>
    /// Requires a non-null item with no Param and a non-empty Lib that SiteParamKit does not
    /// classify as a parameter library.
    /// </summary>
    public static bool Is(SiteItem? it)
        => it != null && it.Param == null
                      && !string.IsNullOrEmpty(it.Lib)
                      && !SiteParamKit.IsParamLib(it.Lib);

    public static IEnumerable<LibHost> Of(SiteLayoutDoc? doc)
    {
        if (doc?.Items == null) yield break;
        foreach (var it in doc.Items)
            if (Is(it)) yield return new LibHost(it);
    }

    public static LibHost? Find(SiteLayoutDoc? doc, string? id)
    {
        if (doc?.Items == null || string.IsNullOrEmpty(id)) return null;
        // Only the first item with the id is tested, so a later item sharing that id is never
        // considered.
        var it = doc.Items.FirstOrDefault(x => x.Id == id);
        return Is(it) ? new LibHost(it!) : null;
    }
}
