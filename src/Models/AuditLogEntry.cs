namespace GalvoFen.Models;

/// <summary>One line of the AuditLogs table (master.db and data.db): what was changed, when and how.</summary>
public class AuditLogEntry
{
    public int Id { get; set; }
    public DateTime Timestamp { get; set; } = DateTime.Now;
    public string Action { get; set; } = "";
    public string EntityType { get; set; } = "";
    public string EntityId { get; set; } = "";
    public string Description { get; set; } = "";
    public string Details { get; set; } = "";
}
