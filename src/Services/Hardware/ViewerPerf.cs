using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;

namespace GalvoFen.Services.Hardware;

/// <summary>
/// Drawing quality of the viewer pages (Tự động / Đẹp nhất / Cân bằng / Nhẹ). Each page gets the
/// level when it reports ready; a changed setting is pushed again to every page still open.
/// "auto" follows the machine tier.
/// </summary>
public static class ViewerPerf
{
    public static readonly (string, string, string)[] Levels =
    {
        ("auto", "Tự động", "Theo hạng máy."),
        ("high", "Đẹp nhất", "Khử răng cưa, bóng đổ, độ phân giải đầy đủ."),
        ("balanced", "Cân bằng", "Bóng đổ nhẹ, độ phân giải vừa phải khi xoay."),
        ("low", "Nhẹ", "Tắt bóng đổ, giảm độ phân giải khi xoay: hợp máy yếu."),
    };

    private static readonly List<WeakReference<CoreWebView2>> _cores = new();

    public static string Normalize(string? level)
    {
        var l = (level ?? "").Trim().ToLowerInvariant();
        return Levels.Any(x => x.Item1 == l) ? l : "auto";
    }

    /// <summary>True while one of the program's windows has the focus (sleeping frames waits for the user).</summary>
    public static bool AppActive => Application.Current?.Windows.OfType<Window>().Any(w => w.IsActive) ?? false;

    /// <summary>The level a page gets now: the setting, or for "auto" the one the tier calls for.</summary>
    public static string Effective()
    {
        var l = Normalize(ViewerCapacity.Config.PerfLevel);
        if (l != "auto") return l;
        return HardwareCheckService.Instance.Current.Tier switch
        {
            HardwareTier.Strong => "high",
            HardwareTier.Medium => "balanced",
            _ => "low",
        };
    }

    public static async Task ApplyAsync(CoreWebView2? core)
    {
        if (core == null) return;
        lock (_cores)
        {
            _cores.RemoveAll(w => !w.TryGetTarget(out var c) || ReferenceEquals(c, core));
            _cores.Add(new WeakReference<CoreWebView2>(core));
        }
        try
        {
            await core.ExecuteScriptAsync("(window.bim4d && window.bim4d.receive) ? (window.bim4d.receive('perfLevel', "
                + JsonSerializer.Serialize(new { level = Effective() }) + "), true) : false");
        }
        catch (Exception) { /* page gone */ }
    }

    /// <summary>The setting changed: every page still open gets the new level.</summary>
    public static void RaiseChanged()
    {
        List<CoreWebView2> live;
        lock (_cores) live = _cores.Select(w => w.TryGetTarget(out var c) ? c : null).Where(c => c != null).ToList()!;
        foreach (var c in live) _ = ApplyAsync(c);
    }
}
