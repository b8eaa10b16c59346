namespace GalvoFen.Evnovik;

/// <summary>Một vật liệu để Material Editor chọn — Dự án hoặc trong Thư viện. Vật liệu của dự án thì LibKey = "".</summary>
public sealed class ProjectMat
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Color { get; init; } = "";
    public string Group { get; init; } = "";
    public string LibKey { get; init; } = "";
    /// <summary>
    /// An empty LibKey marks a project material; any non-empty key means the entry still sits only
    /// in the library.
    /// </summary>
    public bool InProject => LibKey.Length == 0;
}
