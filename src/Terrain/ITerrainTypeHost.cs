namespace GalvoFen.Terrain;

/// <summary>รูปแบบท่อนดิน ผูกกับ <see cref="GalvoFen.Types.ITypeHost"/> เพื่อจัดการเป็น Type ใน Instance Manager.</summary>
public interface ITerrainTypeHost : GalvoFen.Types.ITypeHost
{
    /// <summary>อ้างถึง Type ของแผ่นดิน (sheet).</summary>
    string SheetTypeId { get; set; }
    /// <summary>อ้างถึง Type ของกำแพงดิน (PW).</summary>
    string PwTypeId { get; set; }
    /// <summary>อ้างถึง Type ของกำแพง (DW).</summary>
    string DwTypeId { get; set; }

    // ---- stored values ----
    string Sheet { get; set; }
    /// <summary>
    /// Stored values are grouped by prefix: Pw* fields describe the PW wall and Dw* fields describe
    /// the DW wall, alongside the type ids above.
    /// </summary>
    string PwKind { get; set; }
    /// <summary>
    /// Nullable fields allow a value to be left unset, as distinct from zero or false.
    /// </summary>
    double? PwD { get; set; }
    double? PwSeg { get; set; }
    /// <summary>
    /// PwCapB and PwCapH give the cap's size, read alongside PwCap.
    /// </summary>
    bool? PwCap { get; set; }
    double? PwCapB { get; set; }
    double? PwCapH { get; set; }
    double? DwGrab { get; set; }
    double? DwT { get; set; }
    string? DwJoint { get; set; }
    /// <summary>
    /// DwGuideH and DwGuideB give the guide's size, read alongside DwGuide.
    /// </summary>
    bool? DwGuide { get; set; }
    double? DwGuideH { get; set; }
    double? DwGuideB { get; set; }
}
