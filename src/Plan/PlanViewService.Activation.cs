using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using GalvoFen.Terrain;
using GalvoFen.Views;
using Microsoft.Web.WebView2.Core;

namespace GalvoFen.Plan;

public static partial class PlanViewService
{
    /// <summary>Mở khung nhìn theo key: tra SecOrElev, Callouts, Plans rồi Children. Chưa có thì làm mới cây theo tiền tố
    /// (dv: → Children, sec: → mặt cắt, co: → callout) rồi tra lại; vẫn không có thì dựng khung nhìn mới từ key/tên.</summary>
    public static async void Activate(string key, string name)
    {
        try
        {
            var def = SecOrElev(key) ?? Callouts.FirstOrDefault(p => p.Key == key) ?? Plans.FirstOrDefault(p => p.Key == key)
                   ?? Children.FirstOrDefault(p => p.Key == key);
            // Each prefix refreshes only its own list, and the retry falls back to a new
            // definition from the key and name, so a prefixed key always opens something.
            if (def == null && key.StartsWith("dv:", StringComparison.Ordinal))
            {
                await RefreshChildrenAsync();
                def = Children.FirstOrDefault(p => p.Key == key) ?? new PlanViewDef { Key = key, Name = name };
            }
            if (def == null && key.StartsWith("sec:", StringComparison.Ordinal))
            {
                await RefreshSectionsAsync();
                def = SecOrElev(key) ?? new PlanViewDef { Key = key, Name = name };
            }
            if (def == null && key.StartsWith("co:", StringComparison.Ordinal))
            {
                await RefreshCalloutsAsync();
                def = Callouts.FirstOrDefault(p => p.Key == key) ?? new PlanViewDef { Key = key, Name = name };
            }
            // A key with no known prefix that is not found anywhere leaves def null and opens
            // nothing.
            if (def != null) await OpenAsync(def, false, false);
        }
        catch (Exception ex) { Trace($"Mở khung nhìn {key} lỗi: {ex.Message}"); }
    }

    /// <summary>Làm mới cây mặt cắt + callout (và khung nhìn con nếu key là dv:) rồi mới tra và mở khung nhìn.</summary>
    private static async void ActivateAfterRefresh(string key, string name)
    {
        try
        {
            await RefreshSectionsAsync();
            await RefreshCalloutsAsync();
            if (key.StartsWith("dv:", StringComparison.Ordinal)) await RefreshChildrenAsync();
            // Lookup order matters when a key exists in several lists: sections and elevations
            // first, then callouts, plans and child views.
            var def = SecOrElev(key) ?? Callouts.FirstOrDefault(p => p.Key == key) ?? Plans.FirstOrDefault(p => p.Key == key)
                   ?? Children.FirstOrDefault(p => p.Key == key)
                   ?? (key.StartsWith("sec:", StringComparison.Ordinal) || key.StartsWith("co:", StringComparison.Ordinal)
                       || key.StartsWith("dv:", StringComparison.Ordinal)
                       ? new PlanViewDef { Key = key, Name = name } : null);
            if (def != null) await OpenAsync(def, false, false);
        }
        catch (Exception ex) { Trace($"Mở khung nhìn {key} lỗi: {ex.Message}"); }
    }

    /// <summary>Ba hàm chạy JS trên host: chạy bỏ kết quả; hai hàm còn lại trả kết quả (null → chuỗi rỗng).</summary>
    private static (Func<string, Task> run, Func<string, Task<string>> eval, Func<string, Task<string>> query) HostEval(LiveViewHost h)
        => (async js => await h.EvalAsync(js),
            async js => await h.EvalAsync(js) ?? "",
            async js => await h.EvalAsync(js) ?? "");

    private static Action VgOpener(CoreWebView2 hc, string vgView, string vgBack)
        => () => VgWIN.Open(hc, vgView, vgBack);

    private static Action SchedEditOpener(CoreWebView2 hc, string sk, string sc, string sp)
        => () => SchedEditWIN.Open(hc, sk, sc, sp);

    /// <summary>Ghi sửa trục hệ chống từ mặt bằng rồi báo kết quả lên mặt bằng.</summary>
    private static async void ApplyShoreAxis(string id, TerrainShoreLock lk, string mode, string hist, Func<string, Task<string>> eval)
    {
        string? msg;
        try
        {
            msg = TerrainService.Instance.ApplyPlanShore(id, lk, mode, hist);
        }
        catch (Exception ex)
        {
            msg = "Không ghi được hệ chống: " + ex.Message;
        }
        // A null result means there is nothing to report, so neither the trace nor the plan note
        // is written.
        if (msg == null) return;
        Trace("Sửa trục hệ chống trên mặt bằng: " + msg);
        try
        {
            // The message is serialized to a JSON string literal so quotes and line breaks in it
            // cannot break the script; the call is skipped when the plan script is not loaded.
            await eval("(window.beltarixPlan && window.beltarixPlan.cmd) ? window.beltarixPlan.cmd('note', " + JsonSerializer.Serialize(msg) + ") : null");
        }
        catch { }
    }

    /// <summary>Ghi sửa tay hệ chống (hoặc chuyển hệ chống sang sửa tay) từ mặt bằng rồi báo kết quả lên mặt bằng.</summary>
    private static async void ApplyShoreManual(bool convert, string id, string hist, Func<string, Task<string>> eval,
        TerrainShoreManual man, TerrainShoreLock back, string backMode)
    {
        string? msg;
        try
        {
            // Conversion is asynchronous, while a manual edit is applied synchronously; both
            // report through the same message path.
            msg = convert
                ? await TerrainService.Instance.ConvertShoreToManualAsync(id, hist)
                : TerrainService.Instance.ApplyPlanShoreManual(id, man, back, backMode, hist, null);
        }
        catch (Exception ex)
        {
            msg = "Không ghi được hệ chống: " + ex.Message;
        }
        if (msg == null) return;
        Trace("Sửa tay hệ chống trên mặt bằng: " + msg);
        try
        {
            await eval("(window.beltarixPlan && window.beltarixPlan.cmd) ? window.beltarixPlan.cmd('note', " + JsonSerializer.Serialize(msg) + ") : null");
        }
        catch { }
    }

    /// <summary>Chụp ảnh thu nhỏ của mặt bằng đang hiện (chỉ khi lát xếp, viewer đủ lớn và đang hiện); quá 1,2 s thì bỏ.</summary>
    private static async Task CaptureThumbAsync()
    {
        var wv = Viewer;
        // Only a tiled editor is captured; a viewer below 20 px on either side or not visible
        // would give an unusable image.
        if (Editor()?.IsTiled != true) return;
        if (wv?.CoreWebView2 == null || wv.ActualWidth < 20d || wv.ActualHeight < 20d
            || wv.Visibility != Visibility.Visible || !wv.IsVisible) return;
        // The holder and panel are read before awaiting so the thumbnail goes to the owner that
        // was current when capture began.
        var tab = _holder;
        var panel = IfcViewerPanel.Current;
        try
        {
            using var ms = new MemoryStream();
            var capture = wv.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Jpeg, ms);
            // The 1.2 s timeout abandons the capture rather than blocking; the stream stays in use
            // only while awaited, so returning here discards any late image.
            if (await Task.WhenAny(capture, Task.Delay(1200)) != capture) return;
            // Awaiting again surfaces any capture exception into the catch below instead of
            // leaving it unobserved.
            await capture;
            var img = BytesToImage(ms.ToArray());
            if (img == null) return;
            if (tab != null) tab.SetThumb(img);
            else panel?.SetLentThumb(img);
        }
        catch { }
    }

    /// <summary>Mở mặt bằng (tab mặt bằng đang dùng, hoặc mặt bằng mặc định) rồi vào chế độ thiết kế hệ chống cho hố đào.</summary>
    public static async Task<(bool ok, string? message)> EnterShoreDesignAsync(string pitId, bool empty)
    {
        if (string.IsNullOrEmpty(pitId)) return (false, "Chưa chọn hố đào.");
        PlanViewDef? def;
        // A live plan tab that currently holds the viewer wins; otherwise the first live plan tab
        // that is showing, and only then the default plan.
        if (IsLivePlanTab(_holder))
            def = _holder!.Def;
        else
            def = _tabs.Values.FirstOrDefault(u => IsLivePlanTab(u) && u.IsShowing)?.Def;
        def ??= DefaultPlan();
        // Activating the main window may throw during shutdown; that failure must not stop shore
        // design from opening.
        try { Application.Current?.MainWindow?.Activate(); } catch { }
        var (ok, message) = await OpenAsync(def, false, false);
        if (!ok) return (false, message);
        // OpenAsync can succeed yet the tab can be missing or already closed, so the tab is looked
        // up again by key before waiting on it.
        if (!_tabs.TryGetValue(def.Key, out var tab) || tab.IsClosed) return (false, "Không mở được mặt bằng.");
        // Polls every 200 ms up to 125 times, about 25 s, stopping early if the tab closes or
        // becomes ready for commands.
        for (var i = 0; i < 125 && !tab.IsClosed && !tab.IsReadyForCmd; i++)
            await Task.Delay(200);
        if (tab.IsClosed) return (false, "Mặt bằng đã đóng.");
        if (!tab.IsReadyForCmd)
            return (false, "Mặt bằng mở quá lâu. Khi mặt bằng hiện xong, chuột phải trong hố, chọn Thiết kế hệ chống.");
        tab.SendPlanCommand("shdEnter", new { pitId, empty, focus = true });
        return (true, null);
    }
}
