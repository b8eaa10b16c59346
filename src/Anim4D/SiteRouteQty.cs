namespace GalvoFen.Anim4D
{
    public sealed class SiteRouteQty
    {
    }

    public sealed class SiteElecSpread
    {
    }

}
