namespace GalvoFen.Anim4D
{
    public sealed class SiteRoute
    {
    }

    public sealed class SiteRouteDecal
    {
    }

    public sealed class SiteDecalPiece
    {
    }

    public sealed class SiteDecalPrint
    {
    }

    public sealed class SiteDecalStore
    {
    }

}
