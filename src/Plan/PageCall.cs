/*
 * Runs a JavaScript expression inside a WebView2 page and gets its result back as a web message
 * instead of as the script's return value. CallAsync gives each call a fresh id, stores a pending
 * completion in _calls, hooks the core's message event once, and injects a wrapper that awaits the
 * expression and posts {type, id, ok, r}. OnMessage matches the id and completes that call.
 * Timeouts and failures remove the entry and return null.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace GalvoFen.Plan;

/// <summary>
/// page 内 JS 调用（异步）+ WebMessage 回传。用于离屏渲染器（如 DXF 预览）向 page 要数据 ——
/// page 不支持等待任意 Promise（如 document.fonts.ready），一律走 window.chrome.webview.postMessage 回传。
/// 按调用 id 路由、一次性 handler。
/// </summary>
internal static class PageCall
{
    /// <summary>
    /// Pending calls by id, guarded by locking this dictionary; an entry is removed either by
    /// OnMessage or by CallAsync on failure or timeout.
    /// </summary>
    static readonly Dictionary<int, TaskCompletionSource<string>> _calls = new();
    /// <summary>
    /// Marks cores that already have OnMessage attached, so repeated calls do not subscribe twice;
    /// weak keys do not keep a core alive.
    /// </summary>
    static readonly ConditionalWeakTable<CoreWebView2, object> _hooked = new();
    static int _seq;

    static void Hook(CoreWebView2 core)
    {
        if (_hooked.TryGetValue(core, out _)) return;
        _hooked.Add(core, new object());
        core.WebMessageReceived += OnMessage;
    }

    static void OnMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        string msg;
        try { msg = e.TryGetWebMessageAsString(); } catch { return; }
        // Cheap text check that skips parsing for unrelated messages.
        if (string.IsNullOrEmpty(msg) || msg[0] != '{' || msg.IndexOf("\"planPageCall\"", StringComparison.Ordinal) < 0) return;
        try
        {
            using var doc = JsonDocument.Parse(msg);
            var root = doc.RootElement;
            if (!root.TryGetProperty("type", out var t) || t.GetString() != "planPageCall") return;
            // A missing or non-numeric id becomes -1, which never matches because ids start at 1.
            var id = root.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.Number ? idEl.GetInt32() : -1;
            TaskCompletionSource<string>? tcs;
            // Taking the entry out under the lock means a late reply after a timeout finds
            // nothing.
            lock (_calls) { if (_calls.TryGetValue(id, out tcs)) _calls.Remove(id); }
            tcs?.TrySetResult(msg);
        }
        catch { /* 非我们要的消息 */ }
    }

    /// <summary>
    /// 在 page 内执行表达式并返回其值的 JSON 包装 { ok, r }（r 为表达式结果；ok=false 表示抛错）。
    /// 超时 / 失败返回 null。expr 须是会话内生的 JS 表达式（可含异步，如 await document.fonts.ready）。
    /// </summary>
    public static async Task<JsonElement?> CallAsync(CoreWebView2? core, string expr, int timeoutMs = 20000)
    {
        if (core is null) return null;
        try { Hook(core); } catch { return null; }
        // Continuations run asynchronously, so TrySetResult in OnMessage does not run the caller's
        // code inline on the event thread.
        var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        int id;
        lock (_calls) { id = ++_seq; _calls[id] = tcs; }
        // The trailing 'ok' lets ExecuteScriptAsync return without waiting for the async function.
        // Undefined becomes null so the reply always has r.
        var script =
            "(async function(){ var o; try { var r = await (" + expr + "); o = { type: 'planPageCall', id: " + id +
            ", ok: true, r: r === undefined ? null : r }; } catch (e) { o = { type: 'planPageCall', id: " + id +
            ", ok: false, err: String(e && e.message || e) }; } try { window.chrome.webview.postMessage(JSON.stringify(o)); } catch (e2) { } })(); 'ok'";
        try { await core.ExecuteScriptAsync(script); }
        catch { lock (_calls) { _calls.Remove(id); } return null; }
        var done = await Task.WhenAny(tcs.Task, Task.Delay(timeoutMs));
        if (done != tcs.Task) { lock (_calls) { _calls.Remove(id); } return null; }
        try
        {
            using var doc = JsonDocument.Parse(await tcs.Task);
            var root = doc.RootElement;
            if (root.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.False) return null;
            // Clone keeps the value valid after doc is disposed.
            return root.TryGetProperty("r", out var rEl) ? rEl.Clone() : (JsonElement?)null;
        }
        catch { return null; }
    }
}
