namespace GalvoFen.Schedules
{
    /// <summary>Giai đoạn và bộ lọc giai đoạn đã chọn cho một bảng.</summary>
    public sealed record SchedulePhaseSel(string PhaseId, string FilterId);
}
