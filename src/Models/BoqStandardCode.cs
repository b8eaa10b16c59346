namespace GalvoFen.Models;

/// <summary>Measurement standard of a BoQ template or instance (stored by name).</summary>
public enum BoqStandardCode { NRM2, CESMM4, POMI, CUSTOM }
