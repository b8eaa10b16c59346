namespace GalvoFen.Evnovik;
public static class ElementView { }
