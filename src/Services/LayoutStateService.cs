using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using GalvoFen.Services;

namespace GalvoFen.Services;

public class LayoutState
{
    /// <summary>
    /// Load treats any file whose Version is below 2 as absent, and a file written without this
    /// field also falls back to defaults.
    /// </summary>
    public int              Version            { get; set; } = 2;
    public double           WindowLeft         { get; set; } = 100;
    public double           WindowTop          { get; set; } = 100;
    public double           WindowWidth        { get; set; } = 1400;
    public double           WindowHeight       { get; set; } = 850;
    public bool             WindowMaximized    { get; set; }
    public double           LeftWidth          { get; set; } = 240;
    public double           RightWidth         { get; set; } = 260;
    public double           BottomHeight       { get; set; } = 180;
    public List<PanelState> Panels             { get; set; } = new();
    /// <summary>
    /// Definition IDs của các dự toán đang mở ở tab. Restore lại khi app mở
    /// để user không phải re-import.
    /// </summary>
    public List<string>     OpenScheduleDefinitionIds { get; set; } = new();
}

public class PanelState
{
    public string Id           { get; set; } = "";
    public string Position     { get; set; } = "Left";
    public bool   IsVisible    { get; set; } = true;
    public double HeightRatio  { get; set; } = 1;
    public double FloatLeft    { get; set; } = 300;
    public double FloatTop     { get; set; } = 200;
    public double FloatWidth   { get; set; } = 320;
    public double FloatHeight  { get; set; } = 420;
}

public static class LayoutStateService
{
    private static readonly string _dir  = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GalvoFen");
    /// <summary>
    /// Both the window layout and the open estimate IDs share this single file; saving either
    /// rewrites the whole file.
    /// </summary>
    private static readonly string _file = Path.Combine(_dir, "layout.json");

    private static readonly JsonSerializerOptions _opts = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Failures are swallowed: a read-only or locked folder leaves the previous file in place and
    /// nothing is reported.
    /// </summary>
    public static void Save(LayoutState state)
    {
        try
        {
            Directory.CreateDirectory(_dir);
            File.WriteAllText(_file, JsonSerializer.Serialize(state, _opts));
        }
        catch { }
    }

    /// <summary>
    /// Returns null for a missing file, unreadable JSON, or an older Version; callers must supply
    /// defaults themselves.
    /// </summary>
    public static LayoutState? Load()
    {
        try
        {
            if (!File.Exists(_file)) return null;
            var json = File.ReadAllText(_file);
            using (var doc = JsonDocument.Parse(json))
                if (!doc.RootElement.TryGetProperty("Version", out _)) return null;
            var s = JsonSerializer.Deserialize<LayoutState>(json, _opts);
            // Invalidate old layouts (v1 didn't have version field = 0)
            if (s == null || s.Version < 2) return null;
            return s;
        }
        catch { return null; }
    }

    public static void Reset()
    {
        try
        {
            if (File.Exists(_file)) File.Delete(_file);
        }
        catch { }
    }

    public static string? FilePath => _file;

    /// <summary>
    /// Load/save the list of schedule definition IDs that are open in tabs.
    /// Restored on next app start so user doesn't have to re-import.
    /// </summary>
    public static List<string> LoadOpenScheduleIds()
    {
        var layout = Load();
        return layout?.OpenScheduleDefinitionIds ?? new List<string>();
    }

    /// <summary>
    /// Read-modify-write: loads the current layout first so the window and panel values survive, or
    /// starts from defaults when Load returns null.
    /// </summary>
    public static void SaveOpenScheduleIds(List<string> ids)
    {
        var layout = Load() ?? new LayoutState();
        layout.OpenScheduleDefinitionIds = ids;
        Save(layout);
    }
}
