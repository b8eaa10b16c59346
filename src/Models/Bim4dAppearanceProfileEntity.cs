using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace GalvoFen.Models;

/// <summary>
/// Bim4dAppearanceProfileEntity — lưu appearance profile
/// (Ghost / Progress / Original) global cho 4D workbench.
/// </summary>
[Table("b4d_AppearanceProfiles")]
public class Bim4dAppearanceProfileEntity
{
    [Key, MaxLength(64)]
    public string Id { get; set; } = "";

    [MaxLength(255)]
    public string Name { get; set; } = "";

    /// <summary>
    /// Stored as int and also inside Json, so the two can disagree if only one is updated.
    /// </summary>
    public int Sim4DType { get; set; }

    /// <summary>JSON serialized Sim4DType + AppearanceProfile (Colors/Transparency/Flags).</summary>
    public string Json { get; set; } = "";

    [MaxLength(32)]
    public string UpdatedAt { get; set; } = ""; // ISO yyyy-MM-dd HH:mm:ss
}
