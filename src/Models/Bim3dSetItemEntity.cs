using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace GalvoFen.Models;

/// <summary>
/// Bim3dSetItemEntity — folder structure giống Model Browser:
///   ItemType=0 → Folder (chứa Bim3dSetItemEntity con qua ParentId)
///   ItemType=1 → Preset (T, CameraJson, Thumbnail…)
/// </summary>
[Table("b3d_SetItems")]
public class Bim3dSetItemEntity
{
    [Key, MaxLength(64)]
    public string Id { get; set; } = "";

    /// <summary>Null = root item / folder gốc chưa được tạo. Non-null = chứa trong folder cha.</summary>
    [MaxLength(64)]
    public string? ParentId { get; set; }

    [MaxLength(255)]
    public string Name { get; set; } = "";

    public int OrderIndex { get; set; }

    /// <summary>
    /// Anything other than 0 or 1 has no meaning defined here.
    /// </summary>
    public int ItemType { get; set; } // 0 = folder / 1 = preset

    // ── Preset-only fields ──
    public string? CameraJson { get; set; }   // CameraState JSON (quay)
    /// <summary>
    /// Stored inline as a blob, so every preset row carries its thumbnail.
    /// </summary>
    public byte[]? Thumbnail { get; set; }    // JPEG 160×90
    public double TransitionSec { get; set; }
    public double HoldSec { get; set; }
    [MaxLength(32)]
    public string CreatedAt { get; set; } = ""; // ISO yyyy-MM-dd
    [MaxLength(16)]
    public string? AnchorDate { get; set; } // yyyy-MM-dd neo cách snap — null = hiện tại

    /// <summary>Snapshot toàn bộ trạng thái viewport khi save preset:
    /// visual overrides, section box, annotations, filter, check-in.
    /// Cho phép restore đầy đủ khi click preset trong Set browser.</summary>
    public string? SettingsJson { get; set; }
}
