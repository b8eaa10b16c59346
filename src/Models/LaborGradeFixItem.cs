namespace GalvoFen.Models
{
    /// <summary>DTO used by the UI to show the labour grade fix table.</summary>
    public sealed record LaborGradeFixItem(
        string VersionName,
        string ItemId,
        string NormCode,
        string ItemName,
        string ResourceName,
        string Grade,
        double OldPrice,
        double NewPrice,
        double DeltaAmount);
}
