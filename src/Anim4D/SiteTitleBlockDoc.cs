namespace GalvoFen.Anim4D
{
    public sealed class SiteTitleBlock
    {
    }

    public sealed class SiteTbText
    {
    }

    public sealed class SiteTbImage
    {
    }

}
