using System.Collections.Generic;

namespace GalvoFen.Terrain;

/// <summary>Soil Sheet ที่ Terrain ใช้ร่วมกับส่วนอื่นผ่าน interface นี้.</summary>
public interface ITerrainSheetHost
{
    string Id { get; }
    string Name { get; }
    /// <summary>
    /// HasSheetParts tells callers whether PartLinks can apply, as opposed to linking the whole
    /// sheet.
    /// </summary>
    bool HasSheetParts { get; }

    // การผูก Task กับ Sheet (เข้า/ออก)
    string? SheetTaskRef { get; set; }   string? SheetTaskName { get; set; }
    /// <summary>
    /// Each link has an entering pair and an exiting pair, and each pair holds a ref, a name, a
    /// start and a finish; a null means that link is not set.
    /// </summary>
    double? SheetStart { get; set; }     double? SheetFinish { get; set; }
    string? SheetOutRef { get; set; }    string? SheetOutName { get; set; }
    double? SheetOutStart { get; set; }  double? SheetOutFinish { get; set; }

    /// <summary>Per-Part task assignments — link a task to an individual part instead of the
    /// whole sheet.</summary>
    List<TerrainPartLink> PartLinks { get; set; }
}
