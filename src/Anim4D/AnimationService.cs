/*
 * Bridges the C# 4D animation timeline to a JavaScript scene in a WebView2 viewer. It runs script
 * calls on window.bim4d.anim and its scene and fx sub-objects, and it receives "anim" web messages
 * back. A lazily created singleton looks up the current viewer core on every access and re-hooks
 * its events when the core changes. After each successful navigation it resets what it has sent,
 * so the clock, effects and inserts go out again once the scene exists. Clock updates are
 * throttled, and inserts and effects are resent only when a string signature of their state
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using GalvoFen.Models;
using GalvoFen.Services;
using GalvoFen.TimeLiner;
using GalvoFen.Views;
using Microsoft.Web.WebView2.Core;

namespace GalvoFen.Anim4D
{
    /// <summary>
    /// Bro fra 4D-animation til JS-viewerens scene (window.bim4d.anim).
    /// Følger viewer-livscyklen (IfcViewerPanel) + engangs self-test pr. viewer.
    /// </summary>
    public sealed class AnimationService
    {
        /// <summary>
        /// Single shared instance, created on first access through Lazy&lt;T&gt;, whose default
        /// mode is thread-safe.
        /// </summary>
        public static AnimationService Instance => _instance.Value;
        private static readonly Lazy<AnimationService> _instance = new(() => new AnimationService());

        /// <summary>Seneste JS selfTest()-resultat (JSON). Tomt før testen er kørt.</summary>
        public string LastSelfTest { get; private set; }

        /// <summary>
        /// Minimum gap in milliseconds between time-only clock sends. Playing uses 200 ms and
        /// scrubbing uses 50 ms, so scrubbing updates the scene more often.
        /// </summary>
        private const int PlayingResendMs = 200;
        private const int ScrubResendMs = 50;

        /// <summary>
        /// Timer that sends the throttled pending clock value. OnSimClock sets its interval before
        /// each Start, and FlushPending stops it, so each start fires only once.
        /// </summary>
        private readonly DispatcherTimer _flushTimer;
        /// <summary>
        /// Core whose WebMessageReceived and NavigationCompleted handlers are currently attached.
        /// The Core getter compares it by reference to detect a new viewer.
        /// </summary>
        private CoreWebView2 _hookedCore;
        /// <summary>
        /// Incremented on every successful navigation. Scene-ready waits capture it and quit as
        /// soon as a newer navigation has changed it.
        /// </summary>
        private int _navSeq;

        /// <summary>
        /// Last clock state handed to JS. While _hasSent is false, the next OnSimClock counts as
        /// changed and sends at once.
        /// </summary>
        private bool _hasSent;
        private double _sentT;
        private double _sentRate;
        private bool _sentPlaying;
        private DateTime _sentAt;

        /// <summary>
        /// Newest throttled clock value waiting for FlushPending. Later values overwrite it, so
        /// only the most recent one is sent.
        /// </summary>
        private bool _hasPending;
        private double _pendT;
        private double _pendRate;
        private bool _pendPlaying;

        /// <summary>
        /// Makes sure selfTest() is requested once per viewer. It is cleared when the core changes
        /// or the page navigates.
        /// </summary>
        private bool _selfTestRequested;

        private AnimationService()
        {
            // The 50 ms interval here is only an initial value; OnSimClock replaces it before
            // every Start.
            _flushTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(50)
            };
            _flushTimer.Tick += (_, _) => FlushPending();
        }

        /// <summary>
        /// Resolves the viewer's CoreWebView2 on each access and treats any exception as no viewer.
        /// When a different non-null core shows up, the handlers move from the old core to the new
        /// one, the self-test is re-armed and OnViewerReplaced clears the inserts signature. A null
        /// core leaves the old hook in place. Every script evaluation reads this property, so any
        /// call can trigger the re-hook.
        /// </summary>
        private CoreWebView2 Core
        {
            get
            {
                CoreWebView2 core;
                try { core = IfcViewerPanel.Current?.Viewer?.CoreWebView2; }
                catch { core = null; }

                if (core is not null && core != _hookedCore)
                {
                    if (_hookedCore is not null)
                    {
                        try { _hookedCore.WebMessageReceived -= OnWebMessage; } catch { }
                        try { _hookedCore.NavigationCompleted -= OnNavigationCompleted; } catch { }
                    }
                    core.WebMessageReceived += OnWebMessage;
                    core.NavigationCompleted += OnNavigationCompleted;
                    _hookedCore = core;
                    _selfTestRequested = false;
                    OnViewerReplaced();
                }
                return core;
            }
        }

        /// <summary>
        /// Failed navigations are ignored. A successful one means the page and its JS state are
        /// gone, so the cached clock, pending value, self-test flag and both signatures are
        /// discarded. The showcase controller is then told the viewer was lost.
        /// </summary>
        private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            bool ok;
            try { ok = e.IsSuccess; } catch { ok = false; }
            if (!ok) return;

            int seq = ++_navSeq;
            _hasSent = false;
            _hasPending = false;
            try { if (_flushTimer.IsEnabled) _flushTimer.Stop(); } catch { }
            _selfTestRequested = false;
            _insertsSig = null;
            _fxSig = null;
            AnimShowcaseController.Instance.OnViewerLost();
            // Runs without awaiting. The captured seq lets this wait detect that a later
            // navigation has superseded it.
            _ = WaitSceneReadyThenReplacedAsync(seq);
        }

        /// <summary>Navigation klar betyder ikke at scenen er klar. Vent til window.bim4d.anim.scene
        /// findes og udløs først DA replug.</summary>
        private async Task WaitSceneReadyThenReplacedAsync(int seq)
        {
            // Polls every 250 ms, up to 80 times (about 20 seconds), then stops silently. If the
            // scene never appears, ViewerReplaced is not raised.
            for (int i = 0; i < 80; i++)
            {
                await Task.Delay(250);
                if (seq != _navSeq) return;                 // ny navigation i mellemtiden → overtaget af den
                if (await IsSceneReadyAsync())
                {
                    // Checked again after the await, because another navigation may have completed
                    // while IsSceneReadyAsync was running.
                    if (seq != _navSeq) return;
                    _hasSent = false;                       // klokke-state skal sendes igen
                    _fxSig = null;                          // effekter skal sendes igen
                    OnViewerReplaced();
                    return;
                }
            }
        }

        // ---------------------------------------------------------------- JS-bro

        private async Task<string> EvalAsync(string script)
        {
            // Reading Core here also re-hooks events when the viewer has been replaced.
            CoreWebView2 core = Core;
            if (core is null) return null;
            try
            {
                string result = await core.ExecuteScriptAsync(script);
                await Task.Yield();
                // ExecuteScriptAsync returns the result as JSON text. Empty text and the literal
                // "null" (JS null or undefined) become C# null, as does any exception. Callers
                // therefore read null as "object missing or call failed", and string results
                // arrive JSON-quoted.
                return string.IsNullOrEmpty(result) || result == "null" ? null : result;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The guard makes the script evaluate to null while window.bim4d.anim is not loaded, so
        /// the call becomes a no-op returning null.
        /// </summary>
        private Task<string> AnimAsync(string call)
            => EvalAsync($"(window.bim4d && window.bim4d.anim) ? window.bim4d.anim.{call} : null");

        /// <summary>
        /// Formats a double with round-trip precision and a '.' decimal point, so it reads as a JS
        /// number literal under any UI culture. For example, 45123.5 gives "45123.5". NaN and
        /// infinities are sent as 0.
        /// </summary>
        private static string N(double v) => (double.IsFinite(v) ? v : 0)
            .ToString("R", CultureInfo.InvariantCulture);

        /// <summary>
        /// Compares the raw JSON result with "true"; null or a failed call gives false.
        /// </summary>
        public async Task<bool> IsReadyAsync()
            => await EvalAsync("!!(window.bim4d && window.bim4d.anim)") == "true";

        /// <summary>Modtager JS "anim"-beskeder. animSelfTest → gemmes; animSite*Selected → SiteTaskLinks;
        /// øvrige anim* → OnSceneMessage.</summary>
        private void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Tries the plain-string form first. For messages posted as objects,
            // TryGetWebMessageAsString throws, so the code falls back to the JSON text.
            string json = null;
            try { json = e.TryGetWebMessageAsString(); } catch { }
            if (json is null)
            {
                try { json = e.WebMessageAsJson; } catch { return; }
            }
            // Cheap substring check before parsing; messages that never contain "anim skip JSON
            // parsing entirely.
            if (string.IsNullOrEmpty(json) || json.IndexOf("\"anim", StringComparison.Ordinal) < 0) return;
            try
            {
                using JsonDocument doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return;
                if (!root.TryGetProperty("type", out JsonElement t) || t.ValueKind != JsonValueKind.String) return;
                string type = t.GetString() ?? "";

                if (type == "animSelfTest")
                {
                    // The whole raw message is stored, and it returns early, so animSelfTest is
                    // never forwarded to OnSceneMessage.
                    LastSelfTest = json;
                    return;
                }
                // Site selection messages clear the SiteTaskLinks source with null, and they are
                // still forwarded below because their type starts with "anim".
                if (type == "animSiteSelected" || type == "animSiteRouteSelected" || type == "animSiteRoadSelected")
                    SiteTaskLinks.NoteSource(null);
                if (type.StartsWith("anim", StringComparison.Ordinal))
                    OnSceneMessage(type, root);
            }
            catch (Exception) { }
        }

        // ---------------------------------------------------------------- animationsklokke

        public void OnSimClock(DateTime simDate, double speedDaysPerSec, bool playing, bool force = false, TimeLinerVM vm = null)
        {
            // When a view model is passed, inserts and effects are synced before each clock
            // update. Each check costs only a signature comparison when nothing changed.
            if (vm != null) { EnsureInsertsSent(vm); EnsureFxSent(vm); }
            // While the showcase controller holds any insert, the clock is always sent as paused.
            if (AnimShowcaseController.Instance.IsHoldingAny) playing = false;
            // Time is sent as an OLE Automation date (days since 1899-12-30), which matches a rate
            // in days per second.
            double simT = simDate.ToOADate();
            double rate = double.IsFinite(speedDaysPerSec) ? speedDaysPerSec : 0;
            // A change is the first send, a play/pause toggle, or a rate difference above 1e-9.
            // Changes bypass the throttle; a pure time move does not.
            bool changed = !_hasSent || playing != _sentPlaying
                           || Math.Abs(rate - _sentRate) > 1e-9;
            // Exact double comparison. Nothing is sent when time, rate and play state are
            // unchanged and no value is pending.
            if (!force && !changed && simT == _sentT && !_hasPending) return;

            DateTime now = DateTime.UtcNow;
            int throttleMs = playing ? PlayingResendMs : ScrubResendMs;
            // When throttled, the value is stored as pending and the timer waits for the rest of
            // the gap, but at least 10 ms. Example: playing, with the last send 120 ms ago, gives
            // a wait of max(10, 200 - 120) = 80 ms. Calls made while the timer runs only overwrite
            // the pending value.
            if (force || changed || (now - _sentAt).TotalMilliseconds >= throttleMs)
                Send(simT, rate, playing, now);
            else { _hasPending = true; _pendT = simT; _pendRate = rate; _pendPlaying = playing; if (!_flushTimer.IsEnabled) { double wait = Math.Max(10, throttleMs - (now - _sentAt).TotalMilliseconds); _flushTimer.Interval = TimeSpan.FromMilliseconds(wait); _flushTimer.Start(); } }
        }

        private void FlushPending()
        {
            // Stopping first makes each timer start a single flush.
            _flushTimer.Stop();
            if (!_hasPending) return;
            Send(_pendT, _pendRate, _pendPlaying, DateTime.UtcNow);
        }

        private void Send(double t, double rate, bool playing, DateTime now)
        {
            bool pausing = _hasSent && _sentPlaying && !playing;
            double prevRate = _sentRate;
            // A direct send replaces any pending value and cancels the timer, so an older pending
            // time cannot arrive after a newer one.
            _hasPending = false; if (_flushTimer.IsEnabled) _flushTimer.Stop();
            // The cached state is updated before the async call, so later OnSimClock calls compare
            // against what was queued, not what JS confirmed.
            _hasSent = true; _sentT = t; _sentRate = rate; _sentPlaying = playing; _sentAt = now;
            _ = SendAsync(t, rate, playing, pausing, prevRate);
        }

        private async Task SendAsync(double t, double rate, bool playing, bool pausing, double rateBefore)
        {
            // Calls clock(t, rate, playing). A non-null result means the anim object existed.
            string r = await AnimAsync($"clock({N(t)},{N(rate)},{(playing ? "true" : "false")})");
            // Engangs self-test pr. viewer; resultatet gemmes i LastSelfTest.
            if (!_selfTestRequested && r is not null)
            {
                // The flag is set before selfTest() is requested, so concurrent sends don't
                // request it twice. The result comes back as an animSelfTest message and is stored
                // in LastSelfTest.
                _selfTestRequested = true;
                _ = AnimAsync("selfTest()");
            }
        }

        public async Task<bool> IsBusyAsync()
            => await AnimAsync("busy()") == "true";

        public Task<string> GetInfoJsonAsync()
            => AnimAsync("info()");

        // ---------------------------------------------------------------- effekt-overlay på viewer

        /// <summary>Sidst sendte effekt-signatur; nulstilles ved ny viewer.</summary>
        private string _fxSig;
        /// <summary>
        /// Core the current effect signature belongs to. Comparing it by reference in EnsureFxSent
        /// forces a resend to a new viewer even if the Core getter has already re-hooked it.
        /// </summary>
        private CoreWebView2 _fxCore;

        /// <summary>Tving en ny fx-udsendelse.</summary>
        public void InvalidateFx() => _fxSig = null;

        /// <summary>Løbende sync: signatur → evt. udsendelse. Ingen effekter første gang → clear().</summary>
        public void EnsureFxSent(TimeLinerVM vm)
        {
            // Needs a view model and a live viewer. Without either, nothing changes, so a later
            // call does the work.
            if (vm is null) return;
            CoreWebView2 core = Core;
            if (core is null) return;
            if (!ReferenceEquals(core, _fxCore)) { _fxCore = core; _fxSig = null; }   // ny viewer → send igen

            string sig;
            List<(GanttTask task, TaskEffectDef def)> ready;
            // Signature also returns the tasks with ready effects. Any failure returns without
            // touching _fxSig, so the next call tries again.
            try { sig = TaskEffectService.Signature(vm, out ready); }
            catch { return; }
            if (sig == _fxSig) return;

            // The first sync with no effects sends clear() to wipe whatever the page still shows.
            // Later transitions to zero effects go through set() with the payload built from the
            // empty list.
            if (ready.Count == 0 && _fxSig is null) { _fxSig = sig; _ = FxAsync("clear()"); return; }
            // The signature is stored before the payload is built. If BuildPayload throws, the
            // same state is not retried until the signature changes or InvalidateFx is called.
            _fxSig = sig;
            string payload;
            try { payload = TaskEffectService.BuildPayload(ready); }
            catch { return; }
            _ = FxAsync($"set({payload})");
        }

        /// <summary>
        /// Guarded like AnimAsync but one level deeper; it yields null when the fx object is
        /// absent.
        /// </summary>
        private Task<string> FxAsync(string call)
            => EvalAsync($"(window.bim4d && window.bim4d.anim && window.bim4d.anim.fx) ? window.bim4d.anim.fx.{call} : null");

        // ================================================================ scene ↔ C# meddelelser

        /// <summary>Alle anim*-beskeder fra scenen, afleveret på UI-tråden.
        /// animShowcaseDone/Start/Progress håndteres desuden af AnimShowcaseController.</summary>
        public event Action<string, JsonElement> SceneMessage;

        /// <summary>Viewer-Core er skiftet eller scenen genindlæst.</summary>
        public event Action ViewerReplaced;

        /// <summary>
        /// Guarded call on window.bim4d.anim.scene; it returns null until the scene object exists.
        /// </summary>
        private Task<string> SceneAsync(string call)
            => EvalAsync($"(window.bim4d && window.bim4d.anim && window.bim4d.anim.scene) ? window.bim4d.anim.scene.{call} : null");

        /// <summary>
        /// Encodes a string as a JSON string literal, including quotes and escapes, so it can be
        /// placed inside a script as a JS argument. A null string gives the literal null.
        /// </summary>
        private static string Js(string s) => JsonSerializer.Serialize(s);

        /// <summary>animShowcaseDone/Start/Progress sendes til AnimShowcaseController;
        /// alle beskeder videresendes via SceneMessage.</summary>
        private void OnSceneMessage(string type, JsonElement msg)
        {
            // Cloned because the JsonDocument in OnWebMessage is disposed on return. The clone
            // outlives it and is safe to hand across the dispatcher hop.
            JsonElement copy = msg.Clone();
            try
            {
                // Showcase messages reach the controller synchronously, on the calling thread,
                // before any SceneMessage subscriber sees them.
                switch (type)
                {
                    case "animShowcaseDone":
                        // A missing or non-string id becomes "". Cancellation counts only when the
                        // property is literally true.
                        string doneId = msg.TryGetProperty("id", out var di) && di.ValueKind == JsonValueKind.String ? (di.GetString() ?? "") : "";
                        bool cancelled = msg.TryGetProperty("cancelled", out var dc) && dc.ValueKind == JsonValueKind.True;
                        AnimShowcaseController.Instance.OnViewerDone(doneId, cancelled, TokenOf(copy));
                        break;
                    case "animShowcaseStart":
                    case "animShowcaseProgress":
                        string id = msg.TryGetProperty("id", out var mi) && mi.ValueKind == JsonValueKind.String ? (mi.GetString() ?? "") : "";
                        AnimShowcaseController.Instance.OnViewerProgress(id, TokenOf(copy));
                        break;
                }
            }
            catch (Exception) { }
            // Subscribers are invoked later on the UI thread through BeginInvoke. Without a WPF
            // Application, the event is raised inline on the current thread.
            var d = Application.Current?.Dispatcher;
            if (d is not null) d.BeginInvoke(() => { SceneMessage?.Invoke(type, copy); });
            else SceneMessage?.Invoke(type, copy);
        }

        /// <summary>Injicerer en scene-besked med samme dispatch som WebMessageReceived.</summary>
        internal void InjectSceneMessage(string type, JsonElement msg) => OnSceneMessage(type, msg);

        /// <summary>Beskedens korrelations-token. Manglende/ugyldigt → 0.</summary>
        private static int TokenOf(JsonElement m)
        {
            // Only JSON numbers count. Examples: 7 gives 7, 7.9 is truncated to 7, and 3e10 is out
            // of int range and gives 0, as does a missing token.
            if (!m.TryGetProperty("token", out var te) || te.ValueKind != JsonValueKind.Number) return 0;
            if (te.TryGetInt32(out int i)) return i;
            if (te.TryGetDouble(out double d) && double.IsFinite(d) && Math.Abs(d) < int.MaxValue) return (int)d;
            return 0;
        }

        // ================================================================ inserts-sync

        private string _insertsSig;

        /// <summary>Viewerens objekter er væk: signaturen nulstilles så næste EnsureInsertsSent sender igen.</summary>
        private void OnViewerReplaced()
        {
            // Exceptions thrown by ViewerReplaced subscribers are swallowed, so a failing handler
            // cannot break re-hooking or navigation handling.
            _insertsSig = null;
            try { ViewerReplaced?.Invoke(); } catch { }
        }

        /// <summary>Findes window.bim4d.anim.scene?</summary>
        public async Task<bool> IsSceneReadyAsync()
            => await EvalAsync("!!(window.bim4d && window.bim4d.anim && window.bim4d.anim.scene)") == "true";

        // ------------------------------------------------------------ forhåndsvisning

        /// <summary>Åbner forhåndsvisning af scenen; libs = alle objekters libs.</summary>
        public async Task<bool> PreviewOpenAsync(AnimSceneDoc doc, List<string> missingLibs = null, string sceneId = null)
        {
            // The library list is built from every object's Lib together with missingLibs. The
            // result is true whenever JS returned anything other than null.
            string libs = AnimSceneStore.BuildLibsJson(doc.Objects.Select(o => o.Lib), missingLibs);
            return await SceneAsync($"preview.open({doc.ToJson()},{libs},{Js(sceneId)})") is not null;
        }

        /// <summary>
        /// liveJson is inserted verbatim, so it must already be valid JSON or JS; empty or null
        /// sends null.
        /// </summary>
        public Task PreviewSeekAsync(double t, string liveJson)
            => SceneAsync($"preview.seek({N(t)},{(string.IsNullOrEmpty(liveJson) ? "null" : liveJson)})");

        public Task PreviewPlayAsync(double from, double speed)
            => SceneAsync($"preview.play({N(from)},{N(speed)})");

        /// <summary>Stopper afspilningen og returnerer sidste tid.</summary>
        public async Task<double?> PreviewStopAsync()
        {
            // Parsed with the invariant culture. A null or non-numeric result gives null rather
            // than a time.
            string r = await SceneAsync("preview.stop()");
            return double.TryParse(r, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : null;
        }

        public Task PreviewSelectAsync(string objId) => SceneAsync($"preview.select({Js(objId)})");
        public Task PreviewFocusAsync(string objId) => SceneAsync($"preview.focus({Js(objId)})");
        /// <summary>Gizmo-mode; null → "".</summary>
        public Task PreviewGizmoAsync(string mode) => SceneAsync($"preview.gizmo({Js(mode ?? "")})");
        public Task PickPointAsync() => SceneAsync("preview.pickPoint()");
        /// <summary>
        /// The doubled braces emit literal braces, giving an options object such as
        /// {"anim":true,"exclude":...,"groundOf":...} with both strings JSON-encoded.
        /// </summary>
        public Task PickPointAsync(string exclude, string groundOf)
            => SceneAsync($"preview.pickPoint({{\"anim\":true,\"exclude\":{Js(exclude)},\"groundOf\":{Js(groundOf)}}})");
        public Task CancelPickAsync() => SceneAsync("preview.cancelPick()");

        public Task PreviewCloseAsync() => SceneAsync("preview.close()");

        /// <summary>Scrub-dag; null → "null".</summary>
        public Task PreviewSetDayAsync(DateTime? day)
            => SceneAsync($"preview.setDay({(day.HasValue ? N(day.Value.ToOADate()) : "null")})");

        public Task PreviewCameraFollowAsync(bool on) => SceneAsync($"preview.setCameraFollow({(on ? "true" : "false")})");
        /// <summary>Kamerapose: {"p":[x,y,z],"tgt":[..],"fov":f} eller null.</summary>
        public async Task<AnimCamKey> PreviewCameraStateAsync()
        {
            // Returns null when the preview is closed, on any parse error, or when the JSON is not
            // an object.
            string s = await SceneAsync("preview.cameraState()");
            if (string.IsNullOrEmpty(s)) return null;
            try
            {
                using var doc = JsonDocument.Parse(s);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return null;
                // Both p and tgt must be valid 3-vectors; fov is optional and left null when it is
                // absent or not a number.
                double[] p = Vec3(root, "p"), tgt = Vec3(root, "tgt");
                if (p is null || tgt is null) return null;
                double? fov = root.TryGetProperty("fov", out var fe) && fe.ValueKind == JsonValueKind.Number
                            ? fe.GetDouble() : (double?)null;
                return new AnimCamKey { P = p, Tgt = tgt, Fov = fov };
            }
            catch { return null; }
        }

        private static double[] Vec3(JsonElement e, string name)
        {
            // Needs at least three elements, and extra elements are ignored. Any non-number or
            // non-finite component makes the whole vector null.
            if (!e.TryGetProperty(name, out var a) || a.ValueKind != JsonValueKind.Array || a.GetArrayLength() < 3) return null;
            double[] v = new double[3];
            for (int i = 0; i < 3; i++)
            {
                JsonElement c = a[i];
                if (c.ValueKind != JsonValueKind.Number) return null;
                v[i] = c.GetDouble();
                if (!double.IsFinite(v[i])) return null;
            }
            return v;
        }

        // ---------------------------------------------------------------- stier

        public async Task<bool> PreviewDrawPathAsync(string id, string spline, double radius)
            => await SceneAsync($"preview.drawPath({Js(id)},{{\"spline\":{Js(spline)},\"radius\":{N(radius)}}})") == "true";

        /// <summary>
        /// Ends or aborts the path drawing begun by PreviewDrawPathAsync; any result is ignored.
        /// </summary>
        public Task PreviewFinishPathAsync() => SceneAsync("preview.finishPath()");
        public Task PreviewCancelPathAsync() => SceneAsync("preview.cancelPath()");
        public Task PreviewSelectPathAsync(string id) => SceneAsync($"preview.selectPath({Js(id)})");
        public Task PreviewFocusPathAsync(string id) => SceneAsync($"preview.focusPath({Js(id)})");

        // ---------------------------------------------------------------- krane

        public async Task<AnimArmInfo> PreviewArmInfoAsync(string objId)
            => ParseJson<AnimArmInfo>(await SceneAsync($"preview.armInfo({Js(objId)})"));

        /// <summary>
        /// The spec is serialized with ArmJson (camelCase names, nulls omitted). The target goes
        /// out as a plain JSON array with default options, and the reply is deserialized with
        /// ArmJson.
        /// </summary>
        public async Task<AnimReachResult> PreviewReachAsync(string objId, double[] target, AnimReachSpec spec)
        {
            string os = JsonSerializer.Serialize(spec, ArmJson);
            return ParseJson<AnimReachResult>(await SceneAsync(
                $"preview.reach({Js(objId)},{JsonSerializer.Serialize(target)},{os})"));
        }

        /// <summary>
        /// Sends the whole list of specs in one call for time t. A null or invalid reply gives
        /// null.
        /// </summary>
        public async Task<AnimReachMany> PreviewReachManyAsync(string objId, IReadOnlyList<AnimReachSpec> list, double t)
        {
            string os = JsonSerializer.Serialize(list, ArmJson);
            return ParseJson<AnimReachMany>(await SceneAsync($"preview.reachMany({Js(objId)},{os},{N(t)})"));
        }

        public async Task<AnimReachResult> PreviewHoistToAsync(string objId, string cageId, double y)
            => ParseJson<AnimReachResult>(await SceneAsync(
                $"preview.hoistTo({Js(objId)},{Js(cageId)},{N(y)})"));

        /// <summary>
        /// Toggles the reach display in the preview.
        /// </summary>
        public Task PreviewShowReachAsync(bool on) => SceneAsync($"preview.showReach({(on ? "true" : "false")})");

        public async Task<AnimObjInfo> PreviewObjInfoAsync(string objId, double t)
            => ParseJson<AnimObjInfo>(await SceneAsync($"preview.objInfo({Js(objId)},{N(t)})"));

        /// <summary>
        /// Shared options for crane calls: camelCase when writing, case-insensitive names when
        /// reading, null properties omitted, and NaN or Infinity accepted as named literals.
        /// </summary>
        private static readonly JsonSerializerOptions ArmJson = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
        };

        /// <summary>
        /// Empty input or any deserialization error gives null, so callers only need a null check.
        /// </summary>
        private static T ParseJson<T>(string json) where T : class
        {
            if (string.IsNullOrEmpty(json)) return null;
            try { return JsonSerializer.Deserialize<T>(json, ArmJson); }
            catch { return null; }
        }

        /// <summary>Sti-id → længde.</summary>
        public async Task<Dictionary<string, double>> PreviewPathLengthsAsync()
        {
            // Entries that are not finite numbers are dropped. A parse error keeps whatever was
            // collected so far and returns it, possibly empty.
            var res = new Dictionary<string, double>();
            string json = await SceneAsync("preview.pathLengths()");
            if (string.IsNullOrEmpty(json)) return res;
            try
            {
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.ValueKind != JsonValueKind.Object) return res;
                foreach (var p in doc.RootElement.EnumerateObject())
                    if (p.Value.ValueKind == JsonValueKind.Number && double.IsFinite(p.Value.GetDouble()))
                        res[p.Name] = p.Value.GetDouble();
            }
            catch { }
            return res;
        }

        /// <summary>Ugyldiggør inserts → næste EnsureInsertsSent sender igen.</summary>
        public void InvalidateInserts() { AnimShowcaseController.Instance.Invalidate(null); _insertsSig = null; }

        /// <summary>
        /// Registers the Gantt marks, then clears the signature so the following EnsureInsertsSent
        /// always pushes.
        /// </summary>
        public void LoadInserts(TimeLinerVM vm)
        {
            if (vm is null) return;
            AnimGanttMarks.EnsureRegistered();
            _insertsSig = null;
            EnsureInsertsSent(vm);
        }

        /// <summary>Løbende sync: signaturen = DefinitionId|Version|per insert → ingen push på uændret state.</summary>
        public void EnsureInsertsSent(TimeLinerVM vm)
        {
            if (vm is null) return;
            List<AnimInsertInfo> list;
            try { list = AnimShowcaseController.Instance.GetInserts(vm); } catch { return; }
            var sb = new StringBuilder();
            // The signature combines the definition id, the controller version and, per insert,
            // the id, the start/end/at ticks and the level offset in thousandths (0.2504 gives
            // 250). It also includes a "!" when the level is active but not ok, and a hash of the
            // kept elements.
            sb.Append(vm.DefinitionId).Append('|').Append(AnimShowcaseController.Instance.Version);
            foreach (AnimInsertInfo i in list)
            {
                sb.Append('|').Append(i.Id).Append(':').Append(i.Start.Ticks)
                  .Append(':').Append(i.End.Ticks).Append(':').Append(i.At.Ticks)
                  .Append(':').Append(Math.Round(i.LevelDz * 1000).ToString(CultureInfo.InvariantCulture))
                  .Append(i.Level.Active && !i.Level.Ok ? ":!" : ":").Append(':');
                // keep-hash kun når opgavens elementer er tilknyttet i Element-kontekst; ellers "0".
                System.Collections.Generic.List<string> kt = i.TaskRef?.LinkedIfcIds;
                // The element hash counts only in Element context with task elements shown;
                // otherwise "0" is used, so changes to linked ids are ignored there.
                sb.Append(kt != null && kt.Count > 0 && i.Row.ContextMode == (int)AnimContextMode.Element && !i.Row.HideTaskElements
                          ? TaskEffectService.IdsHash(kt).ToString(CultureInfo.InvariantCulture) : "0");
            }
            string sig = sb.ToString();
            // The Core check comes after the comparison. Without a viewer, _insertsSig is left
            // unset, so a call made once a viewer exists still sends.
            if (sig == _insertsSig) return;
            if (Core is null) return;
            _insertsSig = sig;
            // The list and signature come from the same GetInserts call, so the stored signature
            // describes exactly what is sent.
            SendInserts(list);
        }

        private void SendInserts(List<AnimInsertInfo> list)
        {
            string payload;
            try { payload = BuildInsertsPayload(list); } catch { return; }
            // Sends without awaiting; a scene that is not yet loaded makes this a no-op.
            _ = SceneAsync($"inserts.set({payload})");
        }

        /// <summary>Payload: {"scenes":{id:scene},"libs":[...],"inserts":[...]}.</summary>
        private static string BuildInsertsPayload(List<AnimInsertInfo> list)
        {
            // Each distinct scene id is loaded from the store once. Missing rows are left out, and
            // without a repository no scenes load at all.
            var repo = AnimSceneStore.Repo();
            var docs = new Dictionary<string, AnimSceneDoc>();
            if (repo is not null)
                foreach (string sid in list.Select(i => i.SceneId).Distinct())
                {
                    Bim4dAnimSceneEntity row = repo.LoadScene(sid);
                    if (row is not null) docs[sid] = AnimSceneDoc.Parse(row.Json);
                }

            // One combined library list for every object across all loaded scenes.
            string libs = AnimSceneStore.BuildLibsJson(docs.Values.SelectMany(d => d.Objects.Select(o => o.Lib)), null);

            var sb = new StringBuilder("{\"scenes\":{");
            bool first = true;
            foreach (var kv in docs)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append(Js(kv.Key)).Append(':').Append(kv.Value.ToJson());
            }
            sb.Append("},\"libs\":").Append(libs).Append(",\"inserts\":[");
            first = true;
            foreach (AnimInsertInfo i in list)
            {
                // Inserts whose scene did not load are left out, so the JS side never gets an
                // insert without its scene.
                if (!docs.ContainsKey(i.SceneId)) continue; // manglende scene springes over
                Bim4dAnimInsertEntity r = i.Row;
                (double vx, double vy, double vz) = AnimCoords.ToViewer(r.OffsetX, r.OffsetY, r.OffsetZ + i.LevelDz);
                if (!first) sb.Append(',');
                first = false;
                sb.Append("{\"id\":").Append(Js(i.Id))
                  .Append(",\"sceneId\":").Append(Js(i.SceneId))
                  .Append(",\"mode\":").Append(r.Mode.ToString(CultureInfo.InvariantCulture))
                  .Append(",\"s\":").Append(N(i.Start.ToOADate()))
                  .Append(",\"e\":").Append(N(i.End.ToOADate()))
                  .Append(",\"at\":").Append(N(i.At.ToOADate()))
                  .Append(",\"speed\":").Append(N(r.Speed <= 0 ? 1 : r.Speed))
                  .Append(",\"repeat\":").Append(r.RepeatCount.ToString(CultureInfo.InvariantCulture))
                  .Append(",\"offset\":[").Append(N(vx)).Append(',').Append(N(vy)).Append(',').Append(N(vz)).Append(']')
                  .Append(",\"camera\":").Append(r.CameraMode.ToString(CultureInfo.InvariantCulture))
                  .Append(",\"context\":").Append(r.ContextMode.ToString(CultureInfo.InvariantCulture))
                  .Append(",\"taskName\":").Append(Js(i.TaskName))
                  .Append(i.Level.Active && !i.Level.Ok ? ",\"lvlBad\":true" : "");
                // Keep data is added only for Construction mode in Element context with task
                // elements shown.
                if (r.Mode == (int)AnimMode.Construction && r.ContextMode == (int)AnimContextMode.Element && !r.HideTaskElements)
                    AppendKeep(sb, i.TaskRef);
                sb.Append('}');
            }
            sb.Append("]}");
            return sb.ToString();
        }

        /// <summary>Opgavens tilknyttede elementer grupperet per model med deres lokale id'er.
        /// Ingen elementer ⇒ intet "keep".</summary>
        private static void AppendKeep(StringBuilder sb, GanttTask task)
        {
            // Groups the task's linked global ids by model tag, using each id's model-local id.
            if (task is null || task.LinkedIfcIds is null || task.LinkedIfcIds.Count == 0) return;
            var perModel = new Dictionary<string, List<int>>();      // model-tag → localIds
            PsetsDataService d = PsetsDataService.Instance;
            foreach (string id in task.LinkedIfcIds)
            {
                // Non-integer or negative ids are skipped. For example, "12", "x" and "-3" leave
                // only 12.
                if (!int.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out int gid) || gid < 0) continue;
                // An id that cannot be decoded goes under the empty tag "", with its global id as
                // the local id.
                if (!d.TryDecodeGlobalId(gid, out string tag, out int local)) { tag = ""; local = gid; }
                if (!perModel.TryGetValue(tag, out var list)) perModel[tag] = list = new List<int>();
                list.Add(local);
            }
            // When every id was skipped, no keep property is written.
            if (perModel.Count == 0) return;
            sb.Append(",\"keep\":[");
            bool first = true;
            foreach (var kv in perModel)
            {
                if (!first) sb.Append(',');
                first = false;
                // Each model becomes {"m":tag,"ids":[...]} with invariant-formatted integers.
                sb.Append("{\"m\":").Append(Js(kv.Key)).Append(",\"ids\":[")
                  .Append(string.Join(",", kv.Value.Select(x => x.ToString(CultureInfo.InvariantCulture)))).Append("]}");
            }
            sb.Append(']');
        }

        // ---------------------------------------------------------------- fokus-showcase

        public async Task<bool> ShowcaseStartAsync(string insertId, int token = 0)
            => await SceneAsync($"showcase.start({Js(insertId)},{{\"token\":{token.ToString(CultureInfo.InvariantCulture)}}})") is not null;

        /// <summary>
        /// Stops the focus showcase in the scene; any result is ignored.
        /// </summary>
        public Task ShowcaseStopAsync() => SceneAsync("showcase.stop()");
    }
}
