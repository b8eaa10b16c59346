namespace GalvoFen.Schedules;

public class NormMapping
{
    /// <summary>
    /// Ids are the first 8 hex chars of a new GUID, short enough to show but not guaranteed unique
    /// across a large set.
    /// </summary>
    public string Id { get; set; } = System.Guid.NewGuid().ToString("N").Substring(0, 8);
    public string NormCode { get; set; } = "";
    public string TaskName { get; set; } = "";
    public string QuantitySource { get; set; } = "{Volume}";
    public double Multiplier { get; set; } = 1.0;
    // Ghi chú tùy chỉnh của người dùng.
    public string? Notes { get; set; }
    // Quy đổi đơn vị tự động theo đơn vị định mức.
    public bool AutoUnit { get; set; }

    /// <summary>
    /// A clone always gets a fresh Id so the copy and the source can coexist in one list; every
    /// other field is copied.
    /// </summary>
    public NormMapping Clone() => new NormMapping
    {
        Id = System.Guid.NewGuid().ToString("N").Substring(0, 8),
        NormCode = NormCode,
        TaskName = TaskName,
        QuantitySource = QuantitySource,
        Multiplier = Multiplier,
        Notes = Notes,
        AutoUnit = AutoUnit
    };
}
