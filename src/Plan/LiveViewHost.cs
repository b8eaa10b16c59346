/*
 * Hosts one WebView2 viewer page, either for a single live plan or perspective tab or as a pooled
 * spare with no work tab. It drives the page from control creation through loading, model
 * streaming, scene pushes and entering the tab's view, and routes messages the page posts back.
 * StartAsync builds the control and core, then LoadPageAsync navigates and waits for a
 * "viewerReady" message that completes _readyTcs. LoadPageAsync then either parks the host as a
 * ready spare or calls EnterTabAsync. AdoptAsync and RecycleAsync move an already-loaded viewer
 * between a spare and a real tab without reloading. Every async path captures a number from _gen
 * and stops when Dispose or a newer start has bumped it.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Win32;
using GalvoFen.Anim4D;
using GalvoFen.Building;
using GalvoFen.Evnovik;
using GalvoFen.Services;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace GalvoFen.Plan;

/// <summary>
/// One instance owns at most one WebView2 and its core at a time; View and Core are set by
/// StartAsync and cleared by Dispose.
/// </summary>
internal sealed class LiveViewHost
{
    /// <summary>
    /// Static counter shared by all hosts, so Ids come out as "v1", "v2", … in construction order
    /// for the life of the process.
    /// </summary>
    private static int _seq;

    public string Id { get; }

    /// <summary>
    /// Replaced by AdoptAsync and RecycleAsync, so Plan, Persp and IsSpare can change for the same
    /// host.
    /// </summary>
    public ILiveTab Tab { get; private set; }

    // khung chờ sẵn (chưa gắn tab công tác)
    internal bool IsSpare => Tab is LiveSpareTab;

    /// <summary>
    /// Counts RecycleAsync calls that passed the disposed and null checks; it is only read for the
    /// trace line.
    /// </summary>
    internal int Recycled { get; private set; }

    /// <summary>
    /// A second tab that receives the same progress text as Tab through Step; it is assigned
    /// outside this code.
    /// </summary>
    internal ILiveTab Waiting { get; set; }

    /// <summary>
    /// True only while AdoptAsync runs, including its EnterTabAsync call; EnterTabAsync then logs a
    /// failure instead of demoting.
    /// </summary>
    internal bool Adopting => _adopting;

    /// <summary>
    /// Null unless the current Tab is a plan tab; many steps branch on this to run plan-only work.
    /// </summary>
    public PlanViewTabUC Plan => Tab as PlanViewTabUC;

    /// <summary>
    /// Null unless the current Tab is a perspective tab; EnterTabAsync and several message cases
    /// use it to pick the perspective path.
    /// </summary>
    public Persp3DTabUC Persp => Tab as Persp3DTabUC;

    public WebView2 View { get; private set; }

    public CoreWebView2 Core { get; private set; }

    /// <summary>
    /// Gates most page messages and SendCommand; it is false during page loads and after Dispose.
    /// </summary>
    public bool Ready { get; private set; }

    /// <summary>
    /// Set first in Dispose and checked after each await so late continuations stop touching a
    /// released control.
    /// </summary>
    public bool Disposed { get; private set; }

    /// <summary>
    /// True from the start of a load, adoption or recycle until it finishes; early generation exits
    /// can leave it true.
    /// </summary>
    public bool Loading { get; private set; }

    private bool _adopting;

    /// <summary>
    /// Generation token. Each start, reload, adopt, recycle and Dispose increments it, and each
    /// awaiting method compares its captured copy to discard work that a newer call has superseded.
    /// </summary>
    private int _gen;

    /// <summary>
    /// Recreated per page load; the "viewerReady" message completes it with true and Dispose
    /// completes it with false.
    /// </summary>
    private TaskCompletionSource<bool> _readyTcs;

    /// <summary>
    /// Set by EnterAsync; completed by a "planEntered" message, by an early "planState" message, or
    /// with (false, null) by Dispose.
    /// </summary>
    private TaskCompletionSource<(bool ok, string reason)> _enterTcs;

    /// <summary>
    /// Model keys streamed by the last LoadPageAsync; AdoptAsync reports their count because an
    /// adopted spare keeps its loaded models.
    /// </summary>
    private List<string> _models = new();

    public IReadOnlyList<string> Models => _models;

    /// <summary>
    /// Camel-case naming for payloads sent to the page, so C# property names such as ModelId arrive
    /// as modelId.
    /// </summary>
    internal static readonly JsonSerializerOptions CamelOpts = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    public LiveViewHost(ILiveTab tab)
    {
        Tab = tab;
        // Pre-increment makes the first Id "v1"; invariant culture keeps the digits ASCII whatever
        // the thread culture.
        Id = "v" + (++_seq).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Every trace line carries this host's Id and the current tab's key, so lines from several
    /// hosts can be told apart.
    /// </summary>
    private void Trace(string s) => PlanViewService.Trace($"[Khung riêng {Id} {Tab.LiveKey}] {s}");

    /// <summary>
    /// Whitelist for RelayPlanLinkAsync. Only these exact names, compared case-sensitively, are put
    /// into the script run on the main 3D view; any other name gets an ok=false reply.
    /// </summary>
    private static readonly HashSet<string> LinkFns = new(StringComparer.Ordinal)
    {
        "active", "feed", "feedPath", "marker", "focus",
    };

    /// <summary>
    /// Appended to every demotion message, worded for a perspective tab or a plan tab.
    /// </summary>
    internal string FallbackNote => Persp != null
        ? "Phối cảnh sẽ xem trên khung 3D View."
        : "Mặt bằng dùng chung khung 3D.";

    // bước đã dựng xong — hiện cả ở bìa khung riêng lẫn tab chính đang chờ
    private void Step(string text, double? frac)
    {
        // Tab callbacks are isolated so a throwing tab cannot abort the load that is reporting
        // progress.
        try { Tab.OnLiveProgress(text, frac); } catch { }
        try { Waiting?.OnLiveProgress(text, frac); } catch { }
        var core = Core;
        if (core == null || Disposed) return;
        try
        {
            // Fraction is formatted with invariant culture and up to three decimals, for example
            // 0.08 gives "0.08" and 0.7 gives "0.7"; a null fraction becomes JS null. The text is
            // JSON-serialized so quotes become a valid JS string literal, and the script is not
            // awaited.
            var f = frac is double d ? d.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) : "null";
            core.ExecuteScriptAsync($"window.__liveCover && window.__liveCover.step({JsonSerializer.Serialize(text)},{f})");
        }
        catch { }
    }

    // tạo WebView2 mới, gắn vào tab rồi nạp trang khung xem
    public async Task<bool> StartAsync()
    {
        // Claims a new generation; any earlier start still awaiting sees gen != _gen and returns
        // false.
        var gen = ++_gen;
        Loading = true;
        var t0 = Stopwatch.StartNew();
        try
        {
            var v = new WebView2
            {
                DefaultBackgroundColor = System.Drawing.Color.White,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
            };
            // View is published before hosting so Park, Dispose and AdoptAsync can reach the
            // control even if initialization later fails.
            View = v;
            Tab.HostLiveViewer(v);
            // tab đang ẩn — chờ hiện lên màn hình trước khi khởi tạo trình xem
            if (!await WaitLoadedAsync(v, 20000)) throw new InvalidOperationException("tab chưa hiện lên màn hình");
            if (Disposed || gen != _gen) return false;
            // All hosts share one environment from WebView2Warmup instead of each creating its
            // own.
            var env = await WebView2Warmup.GetEnvironmentAsync();
            await v.EnsureCoreWebView2Async(env);
            if (Disposed || gen != _gen) return false;
            var core = v.CoreWebView2;
            Core = core;
            try { core.Settings.IsStatusBarEnabled = false; } catch { }
            try { core.Settings.IsZoomControlEnabled = false; } catch { }
            try
            {
                // Zoom is pinned to 1.0. Resetting it inside the handler raises the event again,
                // but the second pass sees a difference under 0.001 and stops.
                v.ZoomFactor = 1.0;
                v.ZoomFactorChanged += (_, _) =>
                {
                    try { if (Math.Abs(v.ZoomFactor - 1.0) > 0.001) v.ZoomFactor = 1.0; }
                    catch { }
                };
            }
            catch { }
            // Maps the virtual host name used by LoadPageAsync onto the runtime viewer folder, so
            // the page and its assets load from disk.
            core.SetVirtualHostNameToFolderMapping("myapp.local", ViewerAssetsService.GetRuntimeViewerDir(),
                CoreWebView2HostResourceAccessKind.Allow);
            // Handlers are attached before navigation so the "viewerReady" message cannot arrive
            // unobserved.
            core.WebMessageReceived += OnWebMessage;
            core.ProcessFailed += OnProcessFailed;
            return await LoadPageAsync(gen, t0);
        }
        catch (Exception ex)
        {
            Trace("Khởi động lỗi: " + ex);
            // Demotion only applies to the live generation; a disposed host or a superseded start
            // fails silently.
            if (!Disposed && gen == _gen)
                LiveViewService.Demote(this, $"Không mở được khung riêng ({ex.Message}). {FallbackNote}");
            return false;
        }
    }

    // nạp lại trang (sau khi mô hình ở 3D View đổi) — giữ WebView2, bìa hiện ngay
    public async Task<bool> ReloadAsync()
    {
        // Needs a core from a completed StartAsync; this keeps the existing WebView2 and only
        // renavigates.
        if (Disposed || Core == null) return false;
        // Unparks so the reload cover is visible and memory returns to normal.
        Park(false);
        var gen = ++_gen;
        // Clearing Ready makes OnWebMessage ignore Ready-gated messages and SendCommand do nothing
        // until the new page has entered its view.
        Ready = false;
        Loading = true;
        Tab.OnLiveLoading();
        return await LoadPageAsync(gen, Stopwatch.StartNew(), reload: true);
    }

    // Park(true): ẩn WebView2 + hạ mức bộ nhớ; Park(false): hiện lại, bộ nhớ bình thường
    internal bool LowMemory { get; private set; }
    internal bool Parked { get; private set; }

    /// <summary>
    /// LowMemory is updated only after the core accepts the new level, so a failed call leaves it
    /// unchanged and a later call retries.
    /// </summary>
    internal void SetLowMemory(bool low)
    {
        if (LowMemory == low) return;
        var core = Core;
        if (core == null || Disposed) return;
        try
        {
            core.MemoryUsageTargetLevel = low
                ? CoreWebView2MemoryUsageTargetLevel.Low
                : CoreWebView2MemoryUsageTargetLevel.Normal;
            LowMemory = low;
        }
        catch (Exception) { /* core already disposed mid-call */ }
    }

    /// <summary>
    /// Only a real state change touches Visibility, but the memory level is always reapplied, which
    /// retries a previously failed SetLowMemory.
    /// </summary>
    internal void Park(bool on)
    {
        var v = View;
        if (v == null || Disposed) return;
        if (Parked != on)
        {
            Parked = on;
            try { v.Visibility = on ? System.Windows.Visibility.Hidden : System.Windows.Visibility.Visible; }
            catch (Exception) { /* host mid-dispose */ }
        }
        SetLowMemory(on);
    }

    // reload=true: nạp lại trang khi mô hình ở 3D View vừa đổi
    private async Task<bool> LoadPageAsync(int gen, Stopwatch t0, bool reload = false)
    {
        var core = Core;
        // Continuations run asynchronously so the message handler that completes this task does
        // not run the rest of the load inline.
        _readyTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var cover = reload ? "Đang cập nhật mô hình" : Tab.LiveTitle;
        var step1 = reload ? "Mô hình ở 3D View vừa đổi" : Tab.LiveFirstStep;
        Step("Mở trang khung xem", 0.08);
        // The query passes this host's Id, the cover title and the first step text, escaped so
        // spaces and diacritics survive.
        core.Navigate("https://myapp.local/index.html" + "?live=" + Id
            + "&cover=" + Uri.EscapeDataString(cover)
            + "&step=" + Uri.EscapeDataString(step1));
        var readyTask = _readyTcs.Task;
        // Waits 45 seconds for "viewerReady". The TimeoutException reaches the caller: StartAsync
        // demotes on it, while ReloadAsync does not catch it.
        if (await Task.WhenAny(readyTask, Task.Delay(45000)) != readyTask)
            throw new TimeoutException("trang viewer không khởi động (45 giây)");
        if (Disposed || gen != _gen) return false;
        Trace($"Trang sẵn sàng sau {t0.ElapsedMilliseconds} ms");

        Step("Nạp mô hình", 0.15);
        // The coordinate frame is sent before any model so the models are placed in the project
        // frame.
        await ReceiveAsync("coordFrame",
            JsonSerializer.Serialize(Coord.CoordFrameService.Instance.ViewerPayload(), CamelOpts));
        var models = await LiveViewService.PrimaryModelsAsync();
        // Keys are stored before loading so AdoptAsync knows how many models a spare holds.
        _models = models.ToList();
        foreach (var base_ in models)
        {
            // Each model loads from "<key>.frag" with its display name; keepViews and keepIds go
            // to the page with each model.
            var payload = JsonSerializer.Serialize(new
            {
                src = base_ + ".frag",
                name = IfcStorageService.GetModelDisplayName(base_),
                key = base_,
                keepViews = true,
                keepIds = true,
            }, CamelOpts);
            await ReceiveAsync("loadFrag", payload);
        }

        // bố trí công trường: đẩy song song, chờ xong sau khi mô hình đã nạp
        var siteTask = PushSiteAsync();

        // chờ mô hình nạp xong
        var idle = 0;
        int? shown = null;
        // Polls every 100 ms for up to 3000 rounds, about five minutes. It ends when nothing is
        // loading and the page reports all models, or after 30 consecutive idle rounds (about 3 s)
        // with models still missing. A null state leaves the idle count unchanged.
        for (var i = 0; i < 3000; i++)
        {
            await Task.Delay(100);
            if (Disposed || gen != _gen) return false;
            var state = await StateAsync();
            if (state is { } st)
            {
                // The count is clamped so extra page models cannot push progress past 0.70. With 4
                // models and 1 loaded the label reads "(2/4)" and the fraction is 0.15 + 0.55 ×
                // 1/4 = 0.2875.
                var lc = Math.Min(st.models, models.Count);
                if (lc != shown && models.Count > 0)
                {
                    shown = lc;
                    Step(models.Count <= 1 ? "Nạp mô hình" : $"Nạp mô hình ({Math.Min(lc + 1, models.Count)}/{models.Count})",
                        0.15 + 0.55 * lc / Math.Max(1, models.Count));
                }
                if (st.loading == 0 && st.models >= models.Count) break;
                idle = st.loading == 0 ? idle + 1 : 0;
                if (idle >= 30) { Trace($"Có mô hình không nạp được vào khung riêng ({st.models}/{models.Count})"); break; }
            }
        }
        Trace($"Nạp {models.Count} mô hình xong sau {t0.ElapsedMilliseconds} ms");

        // bố trí công trường, địa hình, lưới trục / cao độ tầng, cấu kiện công trình
        Step("Nạp bố trí công trường, địa hình", 0.74);
        // Each scene push is isolated, so a failing layer is traced and the load continues.
        try { await siteTask; } catch (Exception ex) { Trace("Bố trí công trường: " + ex.Message); }
        await PushTerrainAsync();
        try { await BuildingService.Instance.PushToAsync(this); }
        catch (Exception ex) { Trace("Lưới trục, cao độ tầng: " + ex.Message); }
        try { await ElementView.Instance.PushToAsync(this); }
        catch (Exception ex) { Trace("Cấu kiện công trình: " + ex.Message); }

        if (Plan != null)
        {
            // mặt bằng dùng kho bản vẽ — nạp sau khi kho trong trang đã sẵn sàng
            Step("Nạp chú thích, nét phác, mặt cắt", 0.80);
            // Waits up to 40 × 250 ms = 10 s for the page's drawing store, then pushes anyway.
            for (var i = 0; i < 40; i++)
            {
                if (await EvalAsync("!!window.BeltarixStore") == "true") break;
                await Task.Delay(250);
                if (Disposed || gen != _gen) return false;
            }
            try { await PlanStore.PushToAsync(core, PlanViewService.ProjectKeyPublic()); }
            catch (Exception ex) { Trace("Kho bản vẽ: " + ex.Message); }
        }
        if (Disposed || gen != _gen) return false;

        // chép cấu kiện đang ẩn và đang chọn ở 3D View sang đây
        Step("Đồng bộ cấu kiện ẩn, đang chọn", 0.86);
        try
        {
            // Copies hidden elements and the current selection from the main 3D view, grouped by
            // model id with local ids, so this viewer starts matching it.
            var hidden = MainWindow.Instance?.LiveHiddenSnapshot();
            if (hidden != null && hidden.Count > 0)
                await ReceiveAsync("hideIds", JsonSerializer.Serialize(new
                {
                    groups = hidden.Select(kv => new { modelId = kv.Key, localIds = kv.Value }).ToArray(),
                }, CamelOpts));
            var picked = MainWindow.Instance?.LiveSelectionSnapshot();
            if (picked != null && picked.Count > 0)
                await ApplySelectionAsync(
                    JsonSerializer.Serialize(picked.Select(kv => new { modelId = kv.Key, localIds = kv.Value }).ToArray(), CamelOpts),
                    "null");
        }
        catch (Exception ex) { Trace("Ẩn, chọn: " + ex.Message); }

        // khung chờ sẵn: dừng vòng kết xuất rồi báo sẵn sàng
        if (IsSpare)
        {
            // A spare stops its render loop, marks itself Ready without entering any view and
            // tells LiveViewService it can be adopted.
            await EvalAsync("(window.bim4d && window.bim4d.live && window.bim4d.live.idle) ? (window.bim4d.live.idle(true), true) : null");
            if (Disposed || gen != _gen) return false;
            Loading = false;
            Ready = true;
            Trace($"Khung chờ sẵn xong sau {t0.ElapsedMilliseconds} ms");
            Services.Hardware.HardwareCheckService.Log($"Khung chờ sẵn {Id} xong sau {t0.ElapsedMilliseconds} ms, {models.Count} mô hình");
            LiveViewService.OnSpareReady(this);
            return true;
        }

        // A work tab continues straight into its view using the same generation and stopwatch.
        return await EnterTabAsync(gen, t0, models.Count);
    }

    // vào khung nhìn của tab: tab mới (LoadPageAsync) hoặc tab nhận khung chờ sẵn (AdoptAsync)
    private async Task<bool> EnterTabAsync(int gen, Stopwatch t0, int modelCount)
    {
        (bool ok, string reason) done;
        // A perspective applies its own saved camera, date/time and weather; a plan, elevation or
        // section goes through EnterAsync.
        var perspS = Persp;
        if (perspS != null)
        {
            // phối cảnh: góc nhìn, ngày giờ, thời tiết theo cài đặt phối cảnh
            Step("Đặt góc nhìn, ngày giờ, thời tiết", 0.92);
            done = await perspS.ApplyOnLoadAsync(this);
        }
        else
        {
            var def = Plan?.Def;
            Step(def?.IsElevation == true ? "Dựng mặt đứng" : def?.IsSection == true ? "Dựng mặt cắt" : "Dựng mặt bằng", 0.92);
            done = await EnterAsync();
        }
        if (Disposed || gen != _gen) return false;
        Loading = false;
        if (!done.ok)
        {
            Trace("Vào khung nhìn lỗi: " + done.reason);
            // During adoption the failure is only logged and the tab is not switched back to the
            // main view.
            if (_adopting)
            {
                // khung chờ sẵn vào khung nhìn lỗi: chỉ ghi nhật ký, không chuyển về khung chính
                Services.Hardware.HardwareCheckService.Log($"Khung riêng: khung chờ sẵn {Id} vào khung nhìn lỗi: {done.reason}");
                return false;
            }
            // A blank reason, such as EnterAsync returning (false, null) for a missing plan,
            // becomes a generic message.
            var why = string.IsNullOrWhiteSpace(done.reason) ? "Khung riêng không mở được khung nhìn." : done.reason;
            LiveViewService.Demote(this, $"{why} {FallbackNote}");
            return false;
        }
        // Ready is set before the cover waits below so page messages sent while the plan draws are
        // handled.
        Ready = true;
        // giữ bìa tới khi mặt bằng dựng xong
        if (Plan != null)
            for (var i = 0; i < 134; i++)     // tới 8s
            {
                var b = await EvalAsync("(window.beltarixPlan && window.beltarixPlan.busy) ? (window.beltarixPlan.busy() ? (window.beltarixPlan.busyText() || 'busy') : '') : ''");
                if (Disposed || gen != _gen) return false;
                var bt = "";
                try { bt = JsonSerializer.Deserialize<string>(b ?? "") ?? ""; } catch { bt = ""; }
                if (bt.Length == 0) break;
                var cph = Plan?.Def;
                Step(bt == "busy" ? (cph?.IsElevation == true ? "Dựng mặt đứng" : cph?.IsSection == true ? "Dựng mặt cắt" : "Dựng mặt bằng") : bt.TrimEnd('.'), 0.95);
                await Task.Delay(60);
            }
        // mặt bằng: áp lại góc nhìn đã lưu cho tab (nếu có)
        if (Plan != null)
        {
            // The saved view is inlined as a JS expression and applied only when its recorded view
            // id is absent or equals the current one; then up to 50 × 60 ms (~3 s) is allowed for
            // redrawing.
            var wake = LiveViewService.TakeWakeView(Tab);
            if (wake != null)
            {
                await EvalAsync("(function(s){ try { var P = window.beltarixPlan, A = P && P._api; if (!P || !A || !A.view || !P.setView || !s || !s.v) return false; if (s.lv && A.view() !== s.lv) return false; P.setView(A.view(), undefined, s.v, null); return true; } catch (e) { return false; } })(" + wake + ")");
                for (var i = 0; i < 50; i++)       // chờ vẽ xong (~3s)
                {
                    await Task.Delay(60);
                    if (Disposed || gen != _gen) return false;
                    if (await EvalAsync("(window.beltarixPlan && window.beltarixPlan.busy) ? (window.beltarixPlan.busy() ? 1 : 0) : 0") != "1") break;
                }
            }
        }
        Step("Xong", 1.0);
        await EvalAsync("window.__liveCover ? (window.__liveCover.done(true), true) : null");
        // Leaves 150 ms for the cover to fade before the tab is told it is ready.
        await Task.Delay(150);            // cho fade bìa xong trước khi tab hiện lên
        if (Disposed || gen != _gen) return false;
        // báo xong cho tab
        {
            var pt = Plan;
            // Plan tabs get OnEntered; perspectives get OnLiveReady and a view hint for the
            // properties panel.
            if (pt != null) pt.OnEntered(true, null);
            else { Persp?.OnLiveReady(); ViewProps.PropsBridge.RaiseViewHint(); }
        }
        Trace($"Sẵn sàng sau {t0.ElapsedMilliseconds} ms");
        Services.Hardware.HardwareCheckService.Log($"Khung riêng {Tab.LiveKey} sẵn sàng sau {t0.ElapsedMilliseconds} ms, {modelCount} mô hình");
        LiveViewService.OnHostEntered(this);
        return true;
    }

    // nhận khung chờ sẵn cho tab mới: chuyển WebView2 sang tab rồi vào khung nhìn
    internal async Task<bool> AdoptAsync(ILiveTab tab)
    {
        var v = View;
        // Adoption needs a live, initialized viewer and an open target tab; otherwise nothing
        // changes.
        if (Disposed || v == null || Core == null || tab == null || tab.IsClosed) return false;
        var gen = ++_gen;
        var t0 = Stopwatch.StartNew();
        var originalTab = Tab;
        Loading = true;
        _adopting = true;
        try
        {
            // Order matters: unpark, release from the spare, switch Tab, host in the new tab, then
            // close the spare tab so it leaves the pool.
            Park(false);
            try { originalTab.ReleaseLiveViewer(v); } catch { }
            Tab = tab;
            tab.HostLiveViewer(v);
            if (originalTab is LiveSpareTab tabSp) tabSp.Close();     // rời pool
            // tab đang ẩn — chờ hiện lên (xem StartAsync)
            if (!await WaitLoadedAsync(v, 20000)) throw new InvalidOperationException("tab chưa hiện lên màn hình");
            if (Disposed || gen != _gen) return false;
            // hiện bìa với tiêu đề tab mới và bật lại vòng kết xuất
            var (show, showErr) = await TryEvalAsync(
                "(function(){ var c = window.__liveCover; if (c && c.show) c.show(" + JsonSerializer.Serialize(tab.LiveTitle) + "," + JsonSerializer.Serialize("Dựng khung nhìn") + "); var l = window.bim4d && window.bim4d.live; if (l && l.idle) l.idle(false); return true; })()");
            if (show != "true") throw new InvalidOperationException($"trang không trả lời ({showErr ?? show ?? "null"})");
            // đồng bộ thao tác chọn hiện có sang khung
            var picked = MainWindow.Instance?.LiveSelectionSnapshot();
            if (picked != null && picked.Count > 0)
                await ApplySelectionAsync(
                    JsonSerializer.Serialize(picked.Select(kv => new { modelId = kv.Key, localIds = kv.Value }).ToArray(), CamelOpts),
                    "null");
        }
        catch (Exception ex)
        {
            Trace("Nhận khung chờ sẵn lỗi: " + ex.Message);
            Services.Hardware.HardwareCheckService.Log($"Khung riêng: nhận khung chờ sẵn {Id} lỗi: {ex.Message}");
            // Adoption failures are logged only; the caller sees false.
            _adopting = false;
            return false;
        }
        Trace("Nhận khung chờ sẵn");
        // finally clears _adopting only after EnterTabAsync, which reads it when entry fails.
        try { return await EnterTabAsync(gen, t0, _models.Count); }
        finally { _adopting = false; }
    }

    // đưa khung về làm khung chờ sẵn, giữ mô hình đã nạp
    internal async Task<bool> RecycleAsync(LiveSpareTab spare)
    {
        // Returns an entered viewer to the spare pool without reloading, keeping its models and
        // _models.
        var v = View;
        if (Disposed || v == null || Core == null) return false;
        var gen = ++_gen;
        var rt = Tab;
        try { rt.ReleaseLiveViewer(v); } catch { }
        Tab = spare;
        Recycled++;
        Loading = true;
        try
        {
            spare.HostLiveViewer(v);
            // Exits plan mode, closes any section, clears the view frame and idles the render
            // loop, so the spare holds no tab-specific state.
            await EvalAsync("(function(){ var pm = window.bim4d && window.bim4d.planMode; if (pm && pm.exit) pm.exit(); try { var sc = window.bim4d && window.bim4d.section; if (sc && sc.close) sc.close(); } catch (e) { } try { var vf = window.bim4d && window.bim4d.viewFrame; if (vf && vf.set) vf.set(null); } catch (e) { } var l = window.bim4d && window.bim4d.live; if (l && l.idle) l.idle(true); return true; })()");
        }
        catch (Exception ex) { Trace("Về khung chờ sẵn lỗi: " + ex.Message); return false; }
        if (Disposed || gen != _gen) return false;
        Loading = false;
        Ready = true;
        Trace($"Về làm khung chờ sẵn (lần {Recycled})");
        return true;
    }

    // chờ phần tử được nạp lên cây hiển thị (tối đa ms)
    private static async Task<bool> WaitLoadedAsync(System.Windows.FrameworkElement v, int ms)
    {
        // Returns immediately if already loaded; otherwise waits for Loaded or the timeout, and
        // rechecks IsLoaded after a timeout in case Loaded fired too late. The handler is always
        // removed.
        if (v.IsLoaded) return true;
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        System.Windows.RoutedEventHandler h = (_, _) => tcs.TrySetResult(true);
        v.Loaded += h;
        try { return await Task.WhenAny(tcs.Task, Task.Delay(ms)) == tcs.Task || v.IsLoaded; }
        finally { v.Loaded -= h; }
    }

    // null khi không chạy được hoặc kết quả rỗng / null
    public async Task<string> EvalAsync(string js)
    {
        // ExecuteScriptAsync yields the JSON text of the script result: strings come back quoted,
        // so JS 'ok' arrives as "\"ok\"", and callers compare with "true" or "1". Both an empty
        // result and "null" become null, as does any thrown exception.
        var core = Core;
        if (core == null || Disposed) return null;
        try
        {
            var res = await core.ExecuteScriptAsync(js);
            await Task.Yield();
            return string.IsNullOrEmpty(res) || res == "null" ? null : res;
        }
        catch (Exception) { return null; }       // core disposed mid-call
    }

    // như EvalAsync nhưng trả kèm lỗi
    private async Task<(string res, string err)> TryEvalAsync(string js)
    {
        // Same mapping as EvalAsync, but failures come back as the exception type and message, and
        // a missing core or disposed host gives a fixed text.
        var core = Core;
        if (core == null || Disposed) return (null, "khung đã đóng");
        try
        {
            var res = await core.ExecuteScriptAsync(js);
            await Task.Yield();
            return (string.IsNullOrEmpty(res) || res == "null" ? null : res, null);
        }
        catch (Exception ex) { return (null, ex.GetType().Name + ": " + ex.Message); }
    }

    // bim4d.receive(cmd, payload-json)
    public Task<string> ReceiveAsync(string cmd, string payloadJson)
        => EvalAsync($"(function(){{ if(!window.bim4d || !window.bim4d.receive) return false; window.bim4d.receive({JsonSerializer.Serialize(cmd)},{payloadJson}); return true; }})()");

    /// <summary>
    /// Both arguments are inserted raw as JS; "null" for lastJson passes no last-picked element.
    /// </summary>
    public Task<string> ApplySelectionAsync(string groupsJson, string lastJson = "null")
        => EvalAsync($"(window.bim4d && window.bim4d.live) ? (window.bim4d.live.applySelection({groupsJson},{lastJson}), true) : null");

    /// <summary>
    /// Missing or mistyped fields count as 0, and "models" is read as an array's length. A page
    /// without bim4d.live or unparsable JSON gives null.
    /// </summary>
    private async Task<(int loading, int models)?> StateAsync()
    {
        var json = await EvalAsync("(window.bim4d && window.bim4d.live) ? window.bim4d.live.state() : null");
        if (json == null) return null;
        try
        {
            using var d = JsonDocument.Parse(json);
            var loading = d.RootElement.TryGetProperty("loading", out var l) && l.ValueKind == JsonValueKind.Number ? l.GetInt32() : 0;
            var models = d.RootElement.TryGetProperty("models", out var m) && m.ValueKind == JsonValueKind.Array ? m.GetArrayLength() : 0;
            return (loading, models);
        }
        catch { return null; }
    }

    // bố trí công trường → khung
    public async Task PushSiteAsync()
    {
        // LastLoadCall is appended after "site." as a ready-made method call; nothing is sent when
        // it is empty. Up to 40 × 250 ms = 10 s is allowed for the site module.
        var call = SiteLayoutService.Instance.LastLoadCall;
        if (string.IsNullOrEmpty(call)) return;
        for (var i = 0; i < 40; i++)                          // chờ tới 10s cho bim4d.anim.site
        {
            if (await EvalAsync("!!(window.bim4d && window.bim4d.anim && window.bim4d.anim.site)") == "true") break;
            await Task.Delay(250);
            if (Disposed) return;
        }
        await EvalAsync($"(window.bim4d && window.bim4d.anim && window.bim4d.anim.site) ? (window.bim4d.anim.site.{call}, true) : null");
    }

    // địa hình + mốc của hố → khung
    public async Task PushTerrainAsync()
    {
        // A failure building the terrain JSON skips both terrain and pit marks; a failure in the
        // pit marks call is traced separately.
        string json;
        try { json = Terrain.TerrainService.Instance.ViewerJson(); }
        catch (Exception ex) { Trace("Địa hình: " + ex.Message); return; }
        await EvalAsync("(window.bim4d && window.bim4d.terrain) ? (window.bim4d.terrain.load(" + json + "), true) : null");
        try { await EvalAsync(Marks.MarkService.PitMarksCall()); }
        catch (Exception ex) { Trace("Mark của hố: " + ex.Message); }
    }

    // mở mặt bằng của tab trong khung riêng
    private async Task<(bool ok, string reason)> EnterAsync()
    {
        // Completion arrives later as a message, so _enterTcs is set before the script runs. The
        // script returns 'ok' at once and posts "planEntered" when pm.enter resolves; the wait is
        // capped at 30 s.
        var def = Plan;
        if (def == null) return (false, null);
        var tcs = new TaskCompletionSource<(bool, string)>(TaskCreationOptions.RunContinuationsAsynchronously);
        _enterTcs = tcs;
        var payload = PlanViewService.EnterPayloadPublic(def.Def);
        var js = "(function(){ var pm = window.bim4d && window.bim4d.planMode; if (!pm) return 'no'; pm.enter("
            + payload + ").then(function(r){ try { window.chrome.webview.postMessage(JSON.stringify({ type: 'planEntered', ok: !!(r && r.ok), reason: r && r.reason || null })); } catch(e) {} }); return 'ok'; })()";
        var (call, callErr) = await TryEvalAsync(js);
        // Any other result is a failure: an error means the page did not answer, and no error
        // means the page lacks plan mode.
        if (call != "\"ok\"")
        {
            Services.Hardware.HardwareCheckService.Log($"Khung riêng {Id}: vào khung nhìn không được, trang trả {call ?? "null"}" + (callErr != null ? $", lỗi {callErr}" : ""));
            return (false, callErr != null ? "Khung riêng không trả lời." : "Khung riêng chưa có phần Mặt bằng.");
        }
        if (await Task.WhenAny(tcs.Task, Task.Delay(30000)) != tcs.Task)
            return (false, "Khung riêng mở mặt bằng quá lâu.");
        return await tcs.Task;
    }

    // gửi lệnh tới mặt bằng đang mở trong khung
    public void SendCommand(string name, object value, bool focus)
    {
        // Requires Ready, and the JS chain calls cmd only while plan mode is active. Value is
        // serialized with default options, not CamelOpts, and nothing is awaited.
        var core = Core;
        if (core == null || !Ready) return;
        try
        {
            var js = "window.beltarixPlan && window.bim4d && window.bim4d.planMode && window.bim4d.planMode.active()"
                + $" && window.beltarixPlan.cmd({JsonSerializer.Serialize(name)},{JsonSerializer.Serialize(value)})";
            core.ExecuteScriptAsync(js);
            if (focus)
            {
                try { View?.Focus(); } catch { }
                core.ExecuteScriptAsync("window.beltarixPlan && window.beltarixPlan.cmd('focus')");
            }
        }
        catch (Exception) { /* core disposed mid-call */ }
    }

    // tin nhắn từ trang của khung
    private void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Only messages that are JSON objects with a string "type" are routed; anything else is
        // ignored, and any exception in routing is swallowed.
        if (Disposed) return;
        string text;
        try { text = e.TryGetWebMessageAsString(); } catch { text = null; }
        if (string.IsNullOrEmpty(text) || text[0] != '{') return;
        try
        {
            using var doc = JsonDocument.Parse(text);
            var el = doc.RootElement;
            if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty("type", out var t) || t.ValueKind != JsonValueKind.String) return;
            switch (t.GetString())
            {
                case "liveCover":
                    // bìa do trang tự quản lý — bỏ qua
                    break;
                case "viewerReady":
                    // Releases LoadPageAsync's wait and applies viewer performance settings to
                    // this core.
                    _readyTcs?.TrySetResult(true);
                    Services.Hardware.ViewerPerf.ApplyAsync(Core);
                    break;
                case "planEntered":
                {
                    // Only a literal JSON true counts as success.
                    var ok = el.TryGetProperty("ok", out var o) && o.ValueKind == JsonValueKind.True;
                    var reason = el.TryGetProperty("reason", out var r) && r.ValueKind == JsonValueKind.String ? r.GetString() : null;
                    _enterTcs?.TrySetResult((ok, reason));
                    break;
                }
                case "planState":
                {
                    // States for other views are ignored. Before Ready a matching planState also
                    // completes _enterTcs as success, for pages that never send "planEntered".
                    var def = Plan;
                    if (def == null) break;
                    string view = null;
                    if (el.TryGetProperty("view", out var vw) && vw.ValueKind == JsonValueKind.String) view = vw.GetString();
                    if (view != null && view != def.Def.Key) break;
                    if (!Ready) _enterTcs?.TrySetResult((true, null));   // trang cũ: trả lời theo planState
                    def.OnPlanState(text);
                    break;
                }
                case "liveFocus":                                       // người dùng bấm vào khung riêng
                    LiveViewService.FocusTab(this);
                    break;
                case "elementSelected":                                 // vừa chọn cấu kiện trong khung riêng
                    // Cloned because the JsonDocument is disposed when this method returns.
                    if (Ready) LiveViewService.OnSatelliteSelection(this, el.Clone());
                    break;
                case "envOpen":                                         // mở bảng môi trường
                    // Core is captured now so the dispatched call uses this viewer's core even if
                    // it changes later.
                    var ge = Core;
                    var tg = el.TryGetProperty("toggle", out var tgV) && tgV.ValueKind == JsonValueKind.True;
                    var cl = el.TryGetProperty("close", out var clV) && clV.ValueKind == JsonValueKind.True;
                    var title = Persp != null ? "Môi trường: " + Persp.Def.Name : "Môi trường";
                    if (Ready) System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => SceneEnv.EnvWIN.Open(ge, tg, cl, title));
                    break;
                case "envChanged":                                      // môi trường của khung phối cảnh vừa đổi
                    if (Ready && Persp is { } pve)
                    {
                        if (el.TryGetProperty("json", out var jv) && jv.ValueKind == JsonValueKind.String)
                        {
                            var env = jv.GetString();
                            if (!string.IsNullOrEmpty(env)) System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => pve.OnEnvChanged(env));
                        }
                        System.Windows.Application.Current?.Dispatcher.BeginInvoke(ViewProps.PropsBridge.RaiseViewHint);
                    }
                    break;
                case "viewCrop":                                        // khung cắt vừa đổi ⇒ lưu vào phối cảnh của khung
                    if (Ready && Persp is { } pvc && !pvc.IsClosed
                        && el.TryGetProperty("crop", out var cropEl) && cropEl.ValueKind == JsonValueKind.Object)
                    {
                        var crop = cropEl.GetRawText();
                        var cdef = pvc.Def;
                        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => PerspectiveService.SetCrop(cdef, crop, true));
                    }
                    break;
                case "sectionOpen":                                     // mở cửa sổ mặt cắt cho khung phối cảnh
                    if (Ready && Persp is { } pvs)
                    {
                        var hostS = this;
                        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => Views.SectionWIN.OpenFor(hostS, pvs));
                    }
                    break;
                case "sectionState":                                    // mặt cắt của khung phối cảnh vừa đổi ⇒ lưu vào phối cảnh
                    if (Ready && Persp is { } pvq && !pvq.IsClosed)
                    {
                        var sec = el.TryGetProperty("sec", out var secEl) && secEl.ValueKind == JsonValueKind.Object ? secEl.GetRawText() : "";
                        var def = pvq.Def;
                        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => PerspectiveService.OnSectionChanged(def, sec));
                        System.Windows.Application.Current?.Dispatcher.BeginInvoke(ViewProps.PropsBridge.RaiseViewHint);
                    }
                    break;
                case "planLinkCall":                                    // trang gọi lệnh mặt bằng → chuyển sang khung 3D trả lời
                {
                    // A non-positive id gets no reply. The relay is not awaited, so the message
                    // handler returns at once.
                    var id = el.TryGetProperty("id", out var c) && c.ValueKind == JsonValueKind.Number ? c.GetInt32() : 0;
                    var fn = el.TryGetProperty("fn", out var f) && f.ValueKind == JsonValueKind.String ? f.GetString() ?? "" : "";
                    var args = el.TryGetProperty("args", out var a) && a.ValueKind == JsonValueKind.Array ? a.GetRawText() : "[]";
                    if (id > 0) _ = RelayPlanLinkAsync(id, fn, args);
                    break;
                }
                case "showProperties":  // mở lại bảng Thuộc tính
                    System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => MainWindow.Instance?.ShowPropertiesPanel());
                    break;
                case "viewerCmd":       // lệnh trình xem từ khung riêng
                {
                    var cmd = el.TryGetProperty("cmd", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString() ?? "" : "";
                    // undoInfo is answered even before Ready; other viewer commands need Ready and
                    // run on the dispatcher.
                    if (cmd == "undoInfo")
                        System.Windows.Application.Current?.Dispatcher.BeginInvoke(async () => { try { if (!Disposed) await EvalAsync(MainWindow.PieUndoInfoScript()); } catch (Exception) { } });
                    else if (Ready) System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => MainWindow.Instance?.RunViewerCmdAsync(cmd));
                    break;
                }
                case "propsData":
                    if (Ready)              // dữ liệu bảng Thuộc tính từ khung riêng
                    {
                        var payload = el.Clone();                       // còn dùng sau khi JsonDocument bị hủy
                        // Records this host as the source before the properties panel loads the
                        // payload.
                        Anim4D.SiteTaskLinks.NoteSource(this);
                        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => ViewProps.PropsBridge.Load(payload));
                    }
                    break;
                case "terrainShoreSel":     // chọn đường bờ địa hình
                    if (Ready)
                    {
                        Terrain.TerrainTaskLinks.NoteSource(this);
                        System.Windows.Application.Current?.Dispatcher.BeginInvoke(ViewProps.PropsBridge.RaiseHint);
                    }
                    break;
                case "terrainShoreEdit":
                case "terrainShoreDesign":
                case "terrainPitMarksFill":
                    if (Ready) Terrain.TerrainService.Instance.OnViewerMessage(t.GetString()!, el);
                    break;
                case "coordGeoRotSet":
                case "coordOpenNorth":
                case "coordNorthSet":
                case "coordPointSet":
                    if (Ready) Coord.CoordFrameService.Instance.OnViewerMessage(t.GetString()!, el);
                    break;
                case "modelTree":
                case "idMapping":
                case "modelLoaded":
                case "envHello":
                case "viewerHotkey":
                case "modelTreeFull":
                    // khung riêng bỏ qua
                    break;
                // Routing order matters: element view first, then "building…", "anim…", the
                // drawing store, the material library, "planVgOpen" for perspectives, and
                // "plan…"/"sheet…" for plan tabs. Store and library messages are not gated by
                // Ready.
                default:
                    if (ElementView.Handles(t.GetString()!)) { if (Ready) ElementView.Instance.OnViewerMessageFrom(t.GetString()!, el.Clone(), this); }
                    else if (t.GetString()!.StartsWith("building", StringComparison.Ordinal)) { if (Ready) BuildingService.Instance.OnViewerMessage(t.GetString()!, el.Clone()); }
                    else if (t.GetString()!.StartsWith("anim", StringComparison.Ordinal))
                    {
                        // Site, route and road selections record this host as the source and
                        // refresh the properties hint.
                        if (Ready && (t.GetString() == "animSiteSelected" || t.GetString() == "animSiteRouteSelected"
                                   || t.GetString() == "animSiteRoadSelected"))
                        {
                            SiteTaskLinks.NoteSource(this);
                            System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => ViewProps.PropsBridge.RaiseHint());
                        }
                        // Every other anim message except animSelfTest and animDirect is passed to
                        // the animation service.
                        if (Ready && t.GetString() != "animSelfTest" && t.GetString() != "animDirect")
                            AnimationService.Instance.InjectSceneMessage(t.GetString()!, el);
                    }
                    else if (PlanStore.Handles(t.GetString()!)) PlanStore.OnMessage(t.GetString()!, el.Clone(), Core);
                    else if (Views.MatLibStore.Handles(t.GetString()!)) Views.MatLibStore.OnMessage(t.GetString()!, el.Clone(), Core);
                    else if (Persp != null && t.GetString() == "planVgOpen")
                        PlanViewService.OnLiveMessage(this, t.GetString()!, el.Clone());
                    else if (Plan != null && (t.GetString()!.StartsWith("plan", StringComparison.Ordinal)
                        || t.GetString()!.StartsWith("sheet", StringComparison.Ordinal)))
                        PlanViewService.OnLiveMessage(this, t.GetString()!, el.Clone());
                    break;
            }
        }
        catch (Exception) { }
    }

    // chạy hàm bim4d.planLink.* ở khung 3D rồi trả kết quả về trang của khung này theo id
    private async Task RelayPlanLinkAsync(int id, string fn, string argsJson)
    {
        // Unless the host is disposed, a reply is always sent, with ok=false and null when fn is
        // not whitelisted, the call fails or the result lacks ok:true.
        var ok = false;
        var res = "null";
        try
        {
            if (LinkFns.Contains(fn))
            {
                // fn is interpolated only after the whitelist check; args are spread by apply.
                // feedPath gets 90 s, every other function 20 s.
                var call = await PlanViewService.CallAsync(
                    $"(function(){{ var L = window.bim4d && window.bim4d.planLink; return L && typeof L.{fn} === 'function' ? L.{fn}.apply(L, {argsJson}) : null; }})()",
                    fn == "feedPath" ? 90_000 : 20_000);
                if (call is { ValueKind: JsonValueKind.Object } r
                    && r.TryGetProperty("ok", out var ko) && ko.ValueKind == JsonValueKind.True)
                {
                    ok = true;
                    res = r.TryGetProperty("r", out var rv) ? rv.GetRawText() : "null";
                }
            }
        }
        catch (Exception ex) { Trace("Lệnh mặt bằng sang khung 3D lỗi: " + ex.Message); }
        if (Disposed) return;
        await EvalAsync("window.__planLinkReply ? window.__planLinkReply("
            + id.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + "," + (ok ? "true" : "false") + "," + res + ") : null");
    }

    // tiến trình trình duyệt lỗi: chuyển về khung chính
    private void OnProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
    {
        string kind;
        // Reading the kind is guarded; if it throws, the kind is taken as render-process exit so
        // the host still demotes.
        try { kind = e.ProcessFailedKind.ToString(); } catch { kind = "?"; }
        Trace($"Tiến trình trình xem lỗi: {kind}");
        if (Disposed) return;
        CoreWebView2ProcessFailedKind k;
        try { k = e.ProcessFailedKind; } catch { k = CoreWebView2ProcessFailedKind.RenderProcessExited; }
        // Only these four exit kinds demote; any other failure kind is traced only.
        bool demote = k == CoreWebView2ProcessFailedKind.GpuProcessExited
                   || k == CoreWebView2ProcessFailedKind.RenderProcessExited
                   || k == CoreWebView2ProcessFailedKind.BrowserProcessExited
                   || k == CoreWebView2ProcessFailedKind.FrameRenderProcessExited;
        if (demote)
        {
            var gpu = k == CoreWebView2ProcessFailedKind.GpuProcessExited;
            // GPU restarts are counted with LiveViewService before demoting, and the message
            // blames graphics memory instead of RAM.
            if (gpu) LiveViewService.NoteGpuRestart();
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => LiveViewService.Demote(this,
                (gpu ? "Card đồ họa vừa khởi động lại (thường do hết bộ nhớ card đồ họa). "
                     : "Khung riêng dừng đột ngột (có thể thiếu RAM). ")
                + FallbackNote));
        }
    }

    public void Dispose()
    {
        // Repeated calls do nothing. Bumping _gen and completing both waits with failure lets
        // LoadPageAsync and EnterAsync resume, see the changed state and return false.
        if (Disposed) return;
        Disposed = true;                 // trước: handler sự kiện tiến trình không đụng View/Core đã hủy
        Ready = false;
        _gen++;
        _readyTcs?.TrySetResult(false);
        _enterTcs?.TrySetResult((false, null));
        var v = View;
        View = null;
        var core = Core;
        Core = null;
        try
        {
            // Handlers are detached before disposal so no message or failure event reaches this
            // host afterwards.
            if (core != null) { core.WebMessageReceived -= OnWebMessage; core.ProcessFailed -= OnProcessFailed; }
        }
        catch { }
        // The control is released from the current tab, whether a work tab or a spare, before it
        // is disposed.
        try { if (v != null) Tab.ReleaseLiveViewer(v); } catch (Exception) { }
        try { v?.Dispose(); } catch (Exception) { }      // hủy CoreWebView2Controller + host
        Trace("Đã đóng");
    }
}
