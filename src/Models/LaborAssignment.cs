namespace GalvoFen.Models;

/// <summary>Labour of one role on a task: Count workers of SkillLevel (grade out of 7).</summary>
public class LaborAssignment
{
    public string TaskId { get; set; } = "";
    public string Role { get; set; } = "";
    public double SkillLevel { get; set; } = 3.0;
    public int Count { get; set; }
    /// <summary>Estimate item the labour was taken from, if any.</summary>
    public string EstimateItemId { get; set; }
}

/// <summary>A labour role kept by LaborRoleService (bim4d/LaborRoles.json).</summary>
public class LaborRole
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string Category { get; set; } = "Xây dựng";
    public int DefaultLevel { get; set; } = 3;
    public string Color { get; set; }
}

/// <summary>Built-in labour roles and their chart colours.</summary>
public static class LaborRoleRegistry
{
    public static List<string> DefaultRoles { get; } = new()
    {
        "Lao động phổ thông", "Thợ nề", "Thợ cốp pha", "Thợ cốt thép", "Thợ bê tông", "Thợ hàn",
        "Thợ điện", "Thợ nước", "Thợ lắp máy", "Thợ sơn", "Thợ ốp lát", "Kỹ sư",
    };

    private static readonly string[] Palette =
    {
        "#4CAF50", "#2196F3", "#FF9800", "#9C27B0", "#F44336", "#00BCD4",
        "#795548", "#3F51B5", "#CDDC39", "#E91E63", "#009688", "#607D8B",
    };

    /// <summary>Colour of the i-th role; the palette repeats.</summary>
    public static string GetColor(int index) => Palette[Math.Abs(index) % Palette.Length];

    /// <summary>Colour of a role by name: its default-role slot, else a slot picked by the name.</summary>
    public static string GetColorByName(string role)
    {
        int i = DefaultRoles.FindIndex(r => string.Equals(r, role, StringComparison.OrdinalIgnoreCase));
        if (i >= 0) return GetColor(i);
        int h = 0;
        foreach (char c in role ?? "") h = h * 31 + c;
        return GetColor(h == int.MinValue ? 0 : h);
    }
}
