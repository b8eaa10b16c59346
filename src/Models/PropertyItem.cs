/*
 * A plain property record whose four strings all default to empty.
 */
namespace GalvoFen.Models;

public class PropertyItem
{
    public string Name { get; set; } = "";
    public string Value { get; set; } = "";
    public string Category { get; set; } = "";
    public string Type { get; set; } = "";
}
