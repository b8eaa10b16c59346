/*
 * Runs JavaScript in the main viewer panel's WebView2 and returns the JSON-encoded result. A
 * missing viewer, a thrown error, an empty reply or a JSON null all come back as null.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using GalvoFen.Views;

namespace GalvoFen.SceneEnv;

/// <summary>宿主 → JS 的脚本执行（null = 桥未就绪或脚本返回 null）。
/// Core 取**主 IfcViewerPanel.Current** 的 WebView2。</summary>
public static class EnvBridge
{
    private static CoreWebView2? Core
    {
        get
        {
            try { return IfcViewerPanel.Current?.Viewer?.CoreWebView2; }
            catch { return null; }
        }
    }

    public static async Task<string?> EvalAsync(string script)
    {
        var core = Core;
        if (core == null) return null;
        try
        {
            var r = await core.ExecuteScriptAsync(script);
            await Task.Yield();
            // ExecuteScriptAsync returns JSON text, so a script that yields true returns the
            // string true, and null or undefined return the text null.
            return string.IsNullOrEmpty(r) || r == "null" ? null : r;
        }
        catch (Exception) { return null; }
    }
}
