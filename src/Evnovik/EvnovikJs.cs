namespace GalvoFen.Evnovik;
public static class EvnovikJs { }
