namespace GalvoFen.Models;

/// <summary>
/// Một mục trong mẫu tiến độ dự án.
/// </summary>
public sealed class ProjectTemplateItem
{
    public string NormCode { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Unit { get; set; } = "";
    public double DefaultQuantity { get; set; }
    public string Group { get; set; } = "";
    public string Notes { get; set; } = "";
    /// <summary>
    /// Items are preselected unless set to false.
    /// </summary>
    public bool SelectedByDefault { get; set; } = true;
}
