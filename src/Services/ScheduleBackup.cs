namespace GalvoFen.Services;

/// <summary>
/// Bản chụp tiến độ của một TimeLiner, dùng để phục hồi.
/// </summary>
public sealed class ScheduleBackup
{
    public string TimeLinerId { get; set; } = "";
    public string Label { get; set; } = "";
    /// <summary>
    /// Stored as text, so ordering and parsing depend on how the writer formats it.
    /// </summary>
    public string CreatedAt { get; set; } = "";

    /// <summary>Tiến độ dạng JSON.</summary>
    public string ProjectJson { get; set; } = "";

    /// <summary>Liên kết đính kèm dạng JSON.</summary>
    public string AttachLinksJson { get; set; } = "";
    public int TaskCount { get; set; }
}
