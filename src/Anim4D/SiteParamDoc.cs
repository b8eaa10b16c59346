namespace GalvoFen.Anim4D
{
    public sealed class SiteParamDoc
    {
    }

    public sealed class SiteElecParam
    {
    }

    public sealed class SitePersonParam
    {
    }

    public sealed class SiteCameraParam
    {
    }

    public sealed class SiteRodParam
    {
    }

}
