using System;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace GalvoFen.Services.Hardware;

public enum ModelSizeClass { Small, Medium, Large }

/// <summary>
/// How many live viewer frames the machine may keep, by model size (element count) and machine
/// tier, plus the live-view, sleep and graphics-memory settings. Arrays are indexed by HardwareTier.
/// </summary>
public sealed class ViewerCapacityConfig
{
    public int SmallMax { get; set; } = 20000;
    public int LargeMin { get; set; } = 150000;
    public int[] Small { get; set; } = { 2, 4, 6 };
    public int[] Medium { get; set; } = { 1, 3, 4 };
    public int[] Large { get; set; } = { 1, 1, 1 };
    public int MediumFrom { get; set; } = 40;
    public int StrongFrom { get; set; } = 70;
    public bool LiveViewsEnabled { get; set; } = true;
    public bool AutoCloseOldest { get; set; } = true;
    public bool SleepEnabled { get; set; } = true;
    public int KeepRecent { get; set; } = 3;
    public int SleepAfterSec { get; set; } = 300;
    public int HiddenLowMemSec { get; set; } = 60;
    public int SpareFrames { get; set; } = 1;
    public bool PreferDiscreteGpu { get; set; } = true;
    public string PerfLevel { get; set; } = "auto";
    public bool VramCheck { get; set; } = true;
    public double VramMbMinPerView { get; set; } = 300;
    public double VramUsePct { get; set; } = 85;
}

public static class ViewerCapacity
{
    public static readonly CultureInfo Vn = CultureInfo.GetCultureInfo("vi-VN");
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalvoFen", "viewer-capacity.json");
    private static ViewerCapacityConfig? _config;

    public static ViewerCapacityConfig Config => _config ??= Load();

    private static ViewerCapacityConfig Load()
    {
        try
        {
            if (File.Exists(FilePath) && JsonSerializer.Deserialize<ViewerCapacityConfig>(File.ReadAllText(FilePath)) is { } c)
                return Fix(c);
        }
        catch (Exception) { }
        return new ViewerCapacityConfig();
    }

    /// <summary>A file with short or missing per-tier arrays gets the defaults for them.</summary>
    private static ViewerCapacityConfig Fix(ViewerCapacityConfig c)
    {
        var d = new ViewerCapacityConfig();
        if (c.Small is not { Length: 3 }) c.Small = d.Small;
        if (c.Medium is not { Length: 3 }) c.Medium = d.Medium;
        if (c.Large is not { Length: 3 }) c.Large = d.Large;
        c.PerfLevel = ViewerPerf.Normalize(c.PerfLevel);
        return c;
    }

    public static void Save(ViewerCapacityConfig c)
    {
        _config = Fix(c);
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(_config));
    }

    /// <summary>Drops unsaved changes: the next read comes from the file again.</summary>
    public static void Reload() => _config = null;

    public static ModelSizeClass SizeOf(int elements) =>
        elements < Config.SmallMax ? ModelSizeClass.Small
        : elements >= Config.LargeMin ? ModelSizeClass.Large : ModelSizeClass.Medium;

    public static string SizeName(ModelSizeClass s) => s switch
    {
        ModelSizeClass.Small => "nhỏ",
        ModelSizeClass.Medium => "vừa",
        _ => "lớn",
    };

    /// <summary>Frames (the main 3D one included) for a model of this many elements on this tier; at least 1.</summary>
    public static int MaxViews(int elements, HardwareTier tier)
    {
        var row = SizeOf(elements) switch
        {
            ModelSizeClass.Small => Config.Small,
            ModelSizeClass.Medium => Config.Medium,
            _ => Config.Large,
        };
        return Math.Max(1, row[Math.Clamp((int)tier, 0, row.Length - 1)]);
    }

    /// <summary>Whether one more live frame fits next to the main frame and the open ones, with the reason when not.</summary>
    public static (bool Ok, string? Why) CanAddLive(int elements, int liveCount, HardwareTier tier)
    {
        int max = MaxViews(elements, tier);
        if (max <= 1)
            return (false, $"Mô hình {SizeName(SizeOf(elements))} ({elements.ToString("N0", Vn)} cấu kiện) trên máy {HardwareProfile.TierName(tier).ToLowerInvariant()}: các view dùng chung khung 3D.");
        if (liveCount + 1 >= max)
            return (false, $"Đã mở đủ {max} khung xem cho mô hình {SizeName(SizeOf(elements))} trên máy này.");
        return (true, null);
    }
}
