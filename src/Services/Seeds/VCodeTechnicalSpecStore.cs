/*
 * Serves V-code specification text from two JSON files read into maps keyed ignoring case, and the
 * user file's entry for a code wins over the shipped one. Both files are read when the single
 * instance is first used and again on Reload. Changes to the paths or to the file contents
 * therefore take effect only at those points.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalvoFen.Services.Seeds;

/// <summary>
/// Technical specification text of the V-codes (tooltip only): the shipped
/// Resources/Seeds/VCodeTechnicalSpec.json overlaid by the user's file in %AppData%\GalvoFen.
/// Both are JSON arrays of {"Code": "...", "TechnicalSpec": "..."}.
/// </summary>
public sealed class VCodeTechnicalSpecStore
{
    /// <summary>
    /// Created on the first access to Instance, which reads the files from whatever paths are set
    /// at that moment.
    /// </summary>
    private static readonly Lazy<VCodeTechnicalSpecStore> _instance = new(() => new VCodeTechnicalSpecStore());
    public static VCodeTechnicalSpecStore Instance => _instance.Value;

    public static string ShippedFilePath { get; set; } = Path.Combine(AppContext.BaseDirectory, "Resources", "Seeds", "VCodeTechnicalSpec.json");
    public static string UserOverrideFilePath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GalvoFen", "VCodeTechnicalSpec.json");

    private Dictionary<string, string> _shipped = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, string> _user = new(StringComparer.OrdinalIgnoreCase);

    private VCodeTechnicalSpecStore() => Reload();

    /// <summary>
    /// Replaces both maps with fresh reads; a missing file gives an empty map.
    /// </summary>
    public void Reload()
    {
        _shipped = ReadFile(ShippedFilePath);
        _user = ReadFile(UserOverrideFilePath);
    }

    /// <summary>User text if any, else the shipped one, else "".</summary>
    public string GetSpec(string? code) =>
        code != null && _user.TryGetValue(code.Trim(), out var s) ? s : GetShippedSpec(code);

    public string GetShippedSpec(string? code) =>
        code != null && _shipped.TryGetValue(code.Trim(), out var s) ? s : "";

    private static Dictionary<string, string> ReadFile(string path)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(path)) return map;
        try
        {
            var opts = new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };
            // A root that is not an array yields no entries. Entries with a blank code or spec are
            // skipped, and a repeated code keeps its last text.
            if (JsonNode.Parse(File.ReadAllText(path), documentOptions: opts) is not JsonArray arr) return map;
            foreach (var o in arr)
            {
                var code = o?["Code"]?.GetValue<string>()?.Trim();
                var spec = o?["TechnicalSpec"]?.GetValue<string>()?.Trim();
                if (!string.IsNullOrEmpty(code) && !string.IsNullOrEmpty(spec)) map[code] = spec;
            }
        }
        catch (Exception ex) when (ex is JsonException or IOException or InvalidOperationException) { }
        // After a read or parse failure the map is empty. A non-object entry or a non-string value
        // partway through keeps the entries read before it.
        return map;
    }
}
