/*
 * Holds a named color, a name paired with its hex string, compared by value.
 */
namespace GalvoFen.Anim4D;

public sealed record SiteRouteColor(string Name, string Hex);
