/*
 * Routes JSON messages between the page's plan-mode script and WPF. Outbound, EnterAsync and
 * SendCommand build small scripts that run in the shared WebView. Inbound, HookMessages subscribes
 * OnWebMessage to whichever CoreWebView2 is current, and it dispatches on the "type" field to
 * handlers, list updates or pending waits. OnLiveMessage does the same for a separate live frame
 * but replies through that frame's host. _enterTcs links the two directions: EnterAsync waits on
 * it, and a later planEntered or planState message completes it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace GalvoFen.Plan;

/// <summary>Mặt bằng / mặt cắt: giữ MỘT WebView chung cho mọi view mở
/// + cầu nối tới WPF (cung, override, danh mục). Ngôn ngữ vẽ là của trang;
/// .NET chỉ giữ danh mục và làm trung gian JSON.</summary>
public static partial class PlanViewService
{
    /// <summary>Vào một view phẳng: giao cho WebView chung (đổi nguồn + lệnh) rồi chờ.</summary>
    private static async Task<(bool ok, string? reason)> EnterAsync(string payload)
    {
        // RunContinuationsAsynchronously keeps the awaiting caller from resuming inline inside the
        // message handler that completes this source. A newer enter attempt first completes any
        // older pending one with (false, null), so the earlier caller stops waiting before
        // _enterTcs is replaced.
        var tcs = new TaskCompletionSource<(bool, string?)>(TaskCreationOptions.RunContinuationsAsynchronously);
        _enterTcs?.TrySetResult((false, null));
        _enterTcs = tcs;
        // bim4d.planMode.enter trả Promise: kết quả báo về qua thông điệp planEntered.
        var js = $"(function(){{ var pm = window.bim4d && window.bim4d.planMode; if (!pm) return 'no'; " +
                 $"pm.enter({payload}).then(function(r){{ try {{ window.chrome.webview.postMessage(" +
                 $"JSON.stringify({{ type: 'planEntered', ok: !!(r && r.ok), reason: (r && r.reason) || null }})); }} catch(e) {{}} }}); return 'ok'; }})()";
        var evalTask = Anim4D.SiteBridge.EvalAsync(js);
        // If the script does not return within 15 seconds, the caller gets a "busy" reason while
        // evalTask keeps running. Its later result is never read.
        if (await Task.WhenAny(evalTask, Task.Delay(15000)) != evalTask)
        { Trace("Enter: trang không trả lời lệnh vào mặt bằng (15 giây)"); return (false, "Vùng 3D đang bận, thử lại sau."); }
        var raw = await evalTask;
        // Any result containing "no", or a null result, is treated as the page's plan-mode object
        // not being loaded yet.
        if (raw == null || raw.Contains("no")) return (false, "Vùng 3D chưa có phần Mặt bằng. Hãy đợi mô hình nạp xong rồi thử lại.");
        // The second 15-second window covers the Promise. The source is completed by the
        // planEntered handler, or by the planState recovery path for a non-sheet view that is not
        // yet entered.
        if (await Task.WhenAny(tcs.Task, Task.Delay(15000)) != tcs.Task)
            return (false, "Mặt bằng mở quá lâu, thử lại sau.");
        return await tcs.Task;
    }

    /// <summary>Gửi lệnh định danh tới trang mặt bằng đang nằm trong WebView chung (bỏ qua
    /// khi view không phải mặt bằng). Cho toolbar WPF xóa tầng, đổi phạm vi vẽ, v.v.</summary>
    internal static void SendCommand(string name, object? value, bool focus)
    {
        var core = Core;
        if (core == null) return;
        try
        {
            // The && chain short-circuits, so the command runs only when both page objects exist
            // and plan mode reports active; otherwise the expression evaluates to a falsy value
            // and does nothing. Serializing name and value to JSON produces valid JavaScript
            // literals, including quotes and escapes.
            var js = "window.beltarixPlan && window.bim4d && window.bim4d.planMode && window.bim4d.planMode.active() && " +
                     "window.beltarixPlan.cmd(" + System.Text.Json.JsonSerializer.Serialize(name) + "," +
                     System.Text.Json.JsonSerializer.Serialize(value) + ")";
            // This call is not awaited. The command is fire-and-forget, and the catch below only
            // covers exceptions thrown synchronously.
            core.ExecuteScriptAsync(js);
            if (focus)
            {
                // WPF keyboard focus moves to the viewer control first, then the page is told to
                // focus its own canvas.
                try { Viewer?.Focus(); } catch { }
                core.ExecuteScriptAsync("window.beltarixPlan && window.beltarixPlan.cmd('focus')");
            }
        }
        catch (Exception) { }
    }

    /// <summary>Lắng thông điệp của mặt bằng từ WebView chung (JSON của trang dựng ở đó).
    /// Gắn vào CoreWebView2 NÀO ĐANG CHỨA nội dung mặt bằng; đổi CoreWebView2 thì gắn lại.</summary>
    private static void HookMessages()
    {
        var core = Core;
        // Comparing by reference prevents subscribing twice to the same CoreWebView2. When Core
        // has been replaced, the handler is detached from the old instance so its messages stop
        // arriving.
        if (core == null || ReferenceEquals(_msgHooked, core)) return;
        try { if (_msgHooked != null) _msgHooked.WebMessageReceived -= OnWebMessage; } catch { }
        core.WebMessageReceived += OnWebMessage;
        _msgHooked = core;
    }

    private static void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        string? json;
        try { json = e.TryGetWebMessageAsString(); } catch { json = null; }
        // A cheap text prefilter runs before JSON parsing. The text must start with '{' and
        // contain "plan or "sheet somewhere, as in {"type":"planLog"}. Text that passes can still
        // be dropped later if its type matches no branch.
        if (string.IsNullOrEmpty(json) || json[0] != '{'
            || (json.IndexOf("\"plan", StringComparison.Ordinal) < 0
            && json.IndexOf("\"sheet", StringComparison.Ordinal) < 0)) return;   // không phải plan/sheet*: bỏ qua sớm
        try
        {
            // The document is disposed when this method exits. Handlers that keep the element
            // beyond that point receive el.Clone(), an independent copy.
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var el = doc.RootElement;
            if (el.ValueKind != System.Text.Json.JsonValueKind.Object || !el.TryGetProperty("type", out var tEl)) return;
            var type = tEl.GetString();
            // Thông điệp PlanStore nhận thì giao cho PlanStore.
            if (PlanStore.Handles(type)) { PlanStore.OnMessage(type!, el.Clone(), sender as CoreWebView2 ?? Core); return; }
            // The terrain and shore handlers receive an eval delegate bound to the sending
            // WebView, so their script replies return to the same page.
            if (type == "planTerrainEdit") { var core = sender as CoreWebView2 ?? Core; OnTerrainEdit(el.Clone(), async js => await core!.ExecuteScriptAsync(js)); return; }
            if (type == "planShoreEdit") { var core = sender as CoreWebView2 ?? Core; OnShoreEdit(el.Clone(), async js => await core!.ExecuteScriptAsync(js)); return; }
            if (type == "planShoreDesign") { OnShoreDesign(el); return; }
            if (type == "planWallSketch") { OnWallSketch(el); return; }
            if (type == "sheetSide")   // bên đang chọn ở tờ bản vẽ -> tab Views
            {
                // The handler only queues the hint on the WPF dispatcher, so the UI work runs
                // after this handler returns.
                Application.Current?.Dispatcher.BeginInvoke(new Action(() => ViewProps.PropsBridge.RaiseViewHint())); return;
            }
            if (type == "sheetPickFile")   // yêu cầu chọn file (logo tiêu đề)
            {
                var core = sender as CoreWebView2 ?? Core;
                SheetPickFile(el.Clone(), async js => await core!.ExecuteScriptAsync(js)); return;
            }
            if (type == "planVgOpen")
            {
                var core = sender as CoreWebView2 ?? Core;
                // View and back are optional strings. Any other JSON kind becomes null before
                // being handed to the visibility-graphics toggle.
                var vgView = el.TryGetProperty("view", out var vv) && vv.ValueKind == System.Text.Json.JsonValueKind.String ? vv.GetString() : null;
                var vgBack = el.TryGetProperty("back", out var vb) && vb.ValueKind == System.Text.Json.JsonValueKind.String ? vb.GetString() : null;
                Application.Current?.Dispatcher.BeginInvoke(new Action(() => ToggleVisibilityGraphics(vgView, vgBack, core)));
                return;
            }
            if (type == "sheetSchedNeed" || type == "sheetSchedOpenWpf") { Schedules.SheetScheduleBridge.Handle(sender as CoreWebView2 ?? Core, type, el); return; }
            if (type == "planSchedOpen")
            {
                var core = sender as CoreWebView2 ?? Core;
                var (schKey, schCat, schPath) = SchedOpenArgs(el);
                // The tuple parts are passed with the null-forgiving operator. SchedOpenArgs
                // determines what they hold when fields are missing.
                Application.Current?.Dispatcher.BeginInvoke(SchedEditOpener(core!, schKey!, schCat!, schPath!));
                return;
            }
            if (type == "planLiveFocus") { Application.Current?.Dispatcher.BeginInvoke(new Action(Plan.LiveViewService.FocusPrimary)); return; }
            // A missing or non-string key is sent back as an empty string, so the page still
            // receives a reply.
            if (type == "sheetSetsReq") { SendSheetSets(el.TryGetProperty("key", out var ssk) && ssk.ValueKind == System.Text.Json.JsonValueKind.String ? ssk.GetString() ?? "" : ""); return; }
            if (type == "planCall")
            {
                // Tương quan request-response qua id.
                var id = el.TryGetProperty("id", out var ie) && ie.ValueKind == System.Text.Json.JsonValueKind.Number ? ie.GetInt32() : -1;
                // The entry is removed before completing, so a duplicate reply with the same id
                // finds nothing. The raw JSON text is the result, and the caller parses it.
                if (_calls.TryGetValue(id, out var tcsCall)) { _calls.Remove(id); tcsCall.TrySetResult(json); }
                return;
            }
            if (type == "planLog") { Trace("Trang: " + (el.TryGetProperty("t", out var tl) ? tl.GetString() : "")); return; }
            // The 700 passed here is the same value used for planViews in OnLiveMessage.
            if (type == "planViews") { ScheduleThumbs(700); return; }
            // The five list messages share one rule. A message carrying a string key for another
            // project is dropped, while a message with no key is applied. This keeps late replies
            // from a previously opened project out of the current lists.
            if (type == "sheetList" && el.TryGetProperty("list", out var sl)) { if (el.TryGetProperty("key", out var sk) && sk.ValueKind == System.Text.Json.JsonValueKind.String && sk.GetString() != ProjectKey()) return; ApplySheetList(sl); return; }
            if (type == "planSectionList" && el.TryGetProperty("list", out var ll)) { if (el.TryGetProperty("key", out var sk) && sk.ValueKind == System.Text.Json.JsonValueKind.String && sk.GetString() != ProjectKey()) return; ApplySectionList(ll); return; }
            if (type == "planCalloutList" && el.TryGetProperty("list", out var dl)) { if (el.TryGetProperty("key", out var sk) && sk.ValueKind == System.Text.Json.JsonValueKind.String && sk.GetString() != ProjectKey()) return; ApplyCalloutList(dl); return; }
            if (type == "planChildList" && el.TryGetProperty("list", out var chl)) { if (el.TryGetProperty("key", out var sk) && sk.ValueKind == System.Text.Json.JsonValueKind.String && sk.GetString() != ProjectKey()) return; ApplyChildList(chl); return; }
            if (type == "planViewNames" && el.TryGetProperty("names", out var nl)) { if (el.TryGetProperty("key", out var sk) && sk.ValueKind == System.Text.Json.JsonValueKind.String && sk.GetString() != ProjectKey()) return; ApplyViewNames(nl); return; }
            if (type == "planOpenView")   // tìm kiếm khung nhìn -> mở trên tab
            {
                var key = el.TryGetProperty("key", out var k) && k.ValueKind == System.Text.Json.JsonValueKind.String ? k.GetString() ?? "" : "";
                var name = el.TryGetProperty("name", out var n) && n.ValueKind == System.Text.Json.JsonValueKind.String ? n.GetString() ?? "" : "";
                // A search result without a key cannot be opened and is dropped. An empty name is
                // still allowed.
                if (key.Length == 0) return;
                Application.Current?.Dispatcher.BeginInvoke(new Action(() => OpenLinkTab(key, name)));
                return;
            }
            if (type == "planTile") { Application.Current?.Dispatcher.BeginInvoke(new Action(() => { try { PlanViewService.ToggleTile(); } catch(Exception ex) { Plan.PlanViewService.Trace("Xếp khung lỗi: " + ex); } })); return; }
            if (type == "sheetPhase3D") { OnSheetPhase3D(el.Clone()); return; }
            if (type == "sheetOpenPersp") { OnSheetOpenPersp(el.Clone()); return; }
            if (type == "sheetPerspCrop" || type == "sheetPerspLock" || type == "sheetPerspNew" || type == "sheetPerspDup") { OnSheetPerspMsg(type!, el.Clone()); return; }
            if (type == "sheetPdfRequest")   // xuất PDF tờ
            {
                var pane = _holder;
                // PDF export starts only when the current holder shows a sheet. It is not awaited,
                // so this handler returns at once.
                if (pane != null && pane.Def.IsSheet) ExportSheetPdfAsync(pane);
                return;
            }
            if (type == "planEntered")
            {
                // Only a JSON true counts as success. A missing "ok", false, or a truthy
                // non-boolean all give false.
                var okE = el.TryGetProperty("ok", out var oE) && oE.ValueKind == System.Text.Json.JsonValueKind.True;
                var reason = el.TryGetProperty("reason", out var rE) && rE.ValueKind == System.Text.Json.JsonValueKind.String ? rE.GetString() : null;
                Trace($"planEntered {okE} {reason}" + (_enterTcs == null ? " (không có lượt chờ)" : ""));
                // If no wait is pending, or the wait has already finished or timed out, this does
                // nothing beyond the trace.
                _enterTcs?.TrySetResult((okE, reason));
                return;
            }
            if (type == "planState")
            {
                var holder = _holder;
                if (holder == null) return;
                // Trạng thái thuộc view ĐANG ĐẬU tab: bỏ qua tiếng vọng của view đã rời đi.
                var vKey = el.TryGetProperty("view", out var vk) && vk.ValueKind == System.Text.Json.JsonValueKind.String ? vk.GetString() : null;
                // A message without a view key is accepted. One naming a different view is an echo
                // from a view already left, and is ignored.
                if (vKey != null && vKey != holder.Def.Key) return;
                if (!holder.IsEntered && !holder.Def.IsSheet)
                {
                    // Hồi phục: mặt bằng ĐÃ vào rồi mà thông điệp planEntered không đến
                    // -> chốt lại trạng thái đã vào.
                    Trace("planState trước planEntered: coi như đã vào " + holder.Def.Key);
                    // If planState arrives first and completes the wait, a later planEntered hits
                    // an already completed source and has no effect.
                    _enterTcs?.TrySetResult((true, null));
                }
                holder.OnPlanState(json);
            }
        }
        catch (Exception) { }
    }

    /// <summary>Gửi góc nhìn của Sets cho tờ bản vẽ.</summary>
    private static async void SendSheetSets(string key)
    {
        var core = Core; if (core == null) return;
        try
        {
            // Serialized with the key as {"key": ..., "views": [...]}. The script calls the page
            // function only if it exists and otherwise evaluates to null.
            var list = Sets.SetVM.SheetViews(300);
            var json = System.Text.Json.JsonSerializer.Serialize(new Dictionary<string, object?> { ["key"] = key, ["views"] = list });
            await core.ExecuteScriptAsync("(window.BeltarixPlanSheet && window.BeltarixPlanSheet.setsData) ? window.BeltarixPlanSheet.setsData(" + json + ") : null");
            Trace($"Đã gửi {list.Count} góc nhìn của Sets cho tờ bản vẽ");
        }
        catch (Exception ex) { Trace("Gửi góc nhìn của Sets cho tờ bản vẽ lỗi: " + ex.Message); }
    }

    /// <summary>
    /// SHA-1 of the UTF-8 bytes, keeping the first 5 bytes as 10 lowercase hex characters. Any
    /// input, including an empty string, gives a 10-character result.
    /// </summary>
    private static string ShortHash(string s)
        => Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(s)), 0, 5).ToLowerInvariant();

    /// <summary>
    /// These thin wrappers expose private helpers to other code in the assembly without changing
    /// their behavior.
    /// </summary>
    internal static string ProjectKeyPublic() => ProjectKey();
    internal static string? EnterPayloadPublic(PlanViewDef? def) => BuildEnterPayload(def);
    internal static void SheetPickFile(System.Text.Json.JsonElement r, Func<string, System.Threading.Tasks.Task> eval)
    {
        // A missing or non-string accept becomes an empty string, which falls through to the "all
        // files" filter.
        var accept = r.TryGetProperty("accept", out var acE) && acE.ValueKind == System.Text.Json.JsonValueKind.String ? acE.GetString() ?? "" : "";
        bool multi = r.TryGetProperty("multiple", out var mEl) && mEl.ValueKind == System.Text.Json.JsonValueKind.True;
        Application.Current?.Dispatcher.BeginInvoke(new Action(async () =>
        {
            try
            {
                var filter = "Mọi file|*.*";
                if (accept.Contains("image", StringComparison.OrdinalIgnoreCase)) filter = "Ảnh|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif;*.svg|Mọi file|*.*";
                else if (accept.Contains('.')) { var exts = accept.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Where(x => x.StartsWith(".", StringComparison.Ordinal)).Select(x => "*" + x).ToArray(); if (exts.Length > 0) filter = "File (" + string.Join(", ", exts) + ")|" + string.Join(";", exts) + "|Mọi file|*.*"; }
                var dlgF = new Microsoft.Win32.OpenFileDialog { Title = "Chọn file", Filter = filter, Multiselect = multi };
                var owner = Application.Current?.MainWindow;
                // The dialog is owned by the main window when there is one, so it stays modal over
                // it.
                bool picked = owner != null ? dlgF.ShowDialog(owner) == true : dlgF.ShowDialog() == true;
                // The reply is always sent, even after a cancel, in which case the page receives
                // an empty array.
                var files = new List<object>();
                if (picked)
                    foreach (var fp in dlgF.FileNames)
                    {
                        var fi = new FileInfo(fp);
                        // Missing files and files over 80 MiB (83,886,080 bytes) are skipped
                        // silently. They are left out of the array rather than reported.
                        if (!fi.Exists || fi.Length > 80L * 1024 * 1024) continue;
                        var ext = fi.Extension.ToLowerInvariant();
                        // The MIME type comes from the extension alone. Unlisted extensions get
                        // application/octet-stream in the data URL.
                        var mime = ext switch { ".png" => "image/png", ".jpg" or ".jpeg" => "image/jpeg", ".webp" => "image/webp", ".bmp" => "image/bmp", ".gif" => "image/gif", ".svg" => "image/svg+xml", _ => "application/octet-stream" };
                        files.Add(new { name = fi.Name, data = "data:" + mime + ";base64," + Convert.ToBase64String(System.IO.File.ReadAllBytes(fp)) });
                    }
                await eval("window.BeltarixPlanSheet && window.BeltarixPlanSheet.wpfFiles(" + System.Text.Json.JsonSerializer.Serialize(files) + ")");
            }
            catch (Exception ex) { Trace("Chọn file cho tờ lỗi: " + ex.Message); }
        }));
    }

    /// <summary>Thông điệp của khung LIVE riêng: xử lý như ở WebView chung nhưng trả lời
    /// về đúng khung đã gửi (h mang CoreWebView2 của khung đó).</summary>
    internal static void OnLiveMessage(LiveViewHost h, string type, System.Text.Json.JsonElement r)
    {
        try
        {
            // Only the listed types are handled. Others, such as planEntered, planState, planCall
            // or planViewNames, match no case and are ignored here.
            switch (type)
            {
                case "planLog": Trace($"[Khung riêng {h.Id}] Trang: " + (r.TryGetProperty("t", out var tl) ? tl.GetString() : "")); return;
                case "planViews": ScheduleThumbs(700); return;
                case "sheetSide":
                    var appSS = Application.Current; if (appSS != null) appSS.Dispatcher.BeginInvoke(new Action(() => ViewProps.PropsBridge.RaiseViewHint())); return;
                case "sheetPickFile":   // yêu cầu chọn file (logo tiêu đề)
                    // The eval delegate targets the live frame through h, so the picked files go
                    // back to the page that asked, not to the shared WebView.
                    SheetPickFile(r, async js => await h.EvalAsync(js)); return;
                case "planDatumSel":    // bên chọn ở khung rời đổi -> gợi ý tab Views
                {
                    // This calls RaiseHint, while sheetSide above calls RaiseViewHint.
                    var appDS = Application.Current; if (appDS != null) appDS.Dispatcher.BeginInvoke(new Action(() => ViewProps.PropsBridge.RaiseHint()));
                    return;
                }
                case "planVgOpen":   // khả kiến đồ hoạ theo view nguồn của khung này
                {
                    var hc = h.Core;
                    var vgView = r.TryGetProperty("view", out var vvl) && vvl.ValueKind == System.Text.Json.JsonValueKind.String ? vvl.GetString() : null;
                    var vgBack = r.TryGetProperty("back", out var vbl) && vbl.ValueKind == System.Text.Json.JsonValueKind.String ? vbl.GetString() : null;
                    // The frame's CoreWebView2 is captured before queuing, so the toggle targets
                    // this frame.
                    var appVgOp = Application.Current; if (appVgOp != null) appVgOp.Dispatcher.BeginInvoke(new Action(() => ToggleVisibilityGraphics(vgView, vgBack, hc))); return;
                }
                case "sheetSchedNeed": case "sheetSchedOpenWpf": Schedules.SheetScheduleBridge.Handle(h.Core, type, r); return;
                case "planSchedOpen":   // mở lịch từ khung riêng -> đúng WebView đó
                {
                    var hc = h.Core;
                    var (sk, sc, sp) = SchedOpenArgs(r);
                    var appSO = Application.Current; if (appSO != null) appSO.Dispatcher.BeginInvoke(SchedEditOpener(hc, sk!, sc!, sp!)); return;
                }
                case "planTile":   // bàn phím: tắt/xếp khung
                {
                    var appT = Application.Current;
                    if (appT != null) appT.Dispatcher.BeginInvoke(new Action(() => { try { PlanViewService.ToggleTile(); } catch (Exception ex) { PlanViewService.Trace("Xếp khung lỗi: " + ex); } }));
                    return;
                }
                case "planOpenView":   // tìm kiếm khung nhìn -> mở RIÊNG
                {
                    var key = r.TryGetProperty("key", out var kE) && kE.ValueKind == System.Text.Json.JsonValueKind.String ? kE.GetString() ?? "" : "";
                    var name = r.TryGetProperty("name", out var nE) && nE.ValueKind == System.Text.Json.JsonValueKind.String ? nE.GetString() ?? "" : "";
                    if (key.Length == 0) return;
                    // Unlike the shared WebView, which opens a tab, a search result here opens
                    // another separate live view, and failures are traced.
                    var app = Application.Current; if (app != null) app.Dispatcher.BeginInvoke(new Action(() => { try { LiveViewService.Open(key, name); } catch (Exception ex) { PlanViewService.Trace("Mở khung nhìn riêng: " + ex); } }));
                    return;
                }
                // The same project-key rule as in OnWebMessage applies. Here the key check runs
                // even when "list" is absent, and the list is applied only if present.
                case "planCalloutList": if (r.TryGetProperty("key", out var ckE) && ckE.ValueKind == System.Text.Json.JsonValueKind.String && ckE.GetString() != ProjectKey()) return; if (r.TryGetProperty("list", out var clE)) ApplyCalloutList(clE); return;
                case "planChildList": if (r.TryGetProperty("key", out var ckE2) && ckE2.ValueKind == System.Text.Json.JsonValueKind.String && ckE2.GetString() != ProjectKey()) return; if (r.TryGetProperty("list", out var chlE)) ApplyChildList(chlE); return;
                case "planSectionList": if (r.TryGetProperty("key", out var ckE3) && ckE3.ValueKind == System.Text.Json.JsonValueKind.String && ckE3.GetString() != ProjectKey()) return; if (r.TryGetProperty("list", out var slE)) ApplySectionList(slE); return;
                case "sheetList": if (r.TryGetProperty("key", out var ckE4) && ckE4.ValueKind == System.Text.Json.JsonValueKind.String && ckE4.GetString() != ProjectKey()) return; if (r.TryGetProperty("list", out var stE)) ApplySheetList(stE); return;
                // h.EvalAsync may yield null, which is coerced to an empty string before reaching
                // the terrain and shore handlers.
                case "planTerrainEdit": OnTerrainEdit(r, async js => (await h.EvalAsync(js)) ?? ""); return;
                case "planShoreEdit": OnShoreEdit(r, async js => (await h.EvalAsync(js)) ?? ""); return;
                case "planShoreDesign": OnShoreDesign(r); return;
                case "planWallSketch": OnWallSketch(r); return;
                case "sheetPhase3D": OnSheetPhase3D(r); return;
                case "sheetOpenPersp": OnSheetOpenPersp(r); return;
                case "sheetPerspCrop": case "sheetPerspLock": case "sheetPerspNew": case "sheetPerspDup": OnSheetPerspMsg(type, r); return;
            }
        }
        catch (Exception) { }
    }
}
