/*
 * Keeps the scene environment settings for the current project database in memory, pushes them
 * into the viewer page, and saves the edits the page sends back. Viewer messages are queued onto
 * the WPF dispatcher, where Handle first checks whether the project database has changed. Kick
 * starts a push that polls until the page's env object exists. The _gen counter is sent with each
 * push and must come back with envChanged, so saves made before a project switch are dropped.
 */
using System;
using System.Globalization;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using GalvoFen.Anim4D;
using GalvoFen.Coord;
using GalvoFen.Plan;
using GalvoFen.Services;

namespace GalvoFen.SceneEnv;

/// <summary>
/// 场景环境参数的后端服务（单例）。
/// Kick 在页面就绪（envHello）与坐标系变更处调用；每次 Kick 取新序号，
/// 晚到的旧轮询自动让位。envChanged 按工程代号校验后落库。
/// </summary>
public sealed class SceneEnvService
{
    public static SceneEnvService Instance => _instance.Value;
    private static readonly Lazy<SceneEnvService> _instance = new(() => new SceneEnvService());

    private EstimateDbContext? _db;
    private string _json = "";
    private int _pushSeq;
    /// <summary>工程代号：EnsureProject 一换，晚到的旧保存立刻可见。</summary>
    private int _gen;

    private SceneEnvService()
    {
        try { CoordFrameService.Instance.Changed += OnCoordChanged; }
        catch (Exception) { }
    }

    /// <summary>坐标系变更：按当前主库校准缓存，换库则重推环境参数。</summary>
    private void OnCoordChanged()
    {
        try { if (EnsureProject()) Kick(); } catch (Exception) { }
    }

    /// <summary>按**当前**主库重建缓存（切工程）；返回是否换库 == 该推环境参数了。</summary>
    public bool EnsureProject()
    {
        var db = AnimSceneStore.TryGetDb();
        // Contexts are compared by reference: the same context object counts as the same project,
        // so nothing is reloaded.
        if (ReferenceEquals(db, _db)) return false;
        // The cache is cleared and _gen is bumped before loading, so a failed load still leaves
        // empty settings and still invalidates older saves.
        _db = db; _json = ""; _gen++;
        if (db != null) { try { _json = SceneEnvStore.LoadJson(db); } catch (Exception) { _json = ""; } }
        return true;
    }

    /// <summary>viewer 上行入口：envHello 推送参数；envOpen 开/关环境窗口；
    /// envChanged 持久化参数 JSON。</summary>
    public void OnViewerMessage(string? type, JsonElement msg)
    {
        // The element is cloned because the handler runs later on the dispatcher, and a clone
        // stays valid after the original JsonDocument is disposed.
        var copy = msg.Clone();
        var disp = System.Windows.Application.Current?.Dispatcher;
        // Without a WPF application dispatcher, the message is dropped.
        if (disp == null) return;
        disp.BeginInvoke(new Action(() => { try { Handle(type, copy); } catch (Exception) { } }), DispatcherPriority.Background);
    }

    private void Handle(string? type, JsonElement msg)
    {
        // A project switch since the last message triggers a push before the message type is even
        // checked. For envHello this gives two Kicks, and the later one supersedes the first.
        if (EnsureProject()) Kick();
        if (type == "envHello")
        {
            Kick();
            return;
        }
        if (type == "envOpen")
        {
            // Each flag counts only when the property is literally true; if it is missing or has
            // any other value, it is false.
            bool toggle = msg.ValueKind == JsonValueKind.Object && msg.TryGetProperty("toggle", out var tg) && tg.ValueKind == JsonValueKind.True;
            bool close = msg.ValueKind == JsonValueKind.Object && msg.TryGetProperty("close", out var cl) && cl.ValueKind == JsonValueKind.True;
            EnvWIN.Open(PlanViewService.Core, toggle, close, null);
            return;
        }
        if (type != "envChanged") return;
        string? json = msg.ValueKind == JsonValueKind.Object
            && msg.TryGetProperty("json", out var je) && je.ValueKind == JsonValueKind.String ? je.GetString() : null;
        if (_db == null || !SceneEnvStore.IsJsonObject(json)) return;
        // 代号不匹配：切工程前旧页面晚到的保存，丢弃以免串账。
        int gen = msg.TryGetProperty("gen", out var ge) && ge.ValueKind == JsonValueKind.Number && ge.TryGetInt32(out var g) ? g : -1;
        if (gen != _gen) return;
        if (json == _json) return;   // retained-mode 连发，去重
        // The cache is updated only after Save succeeds, so after a failed write the same JSON is
        // not treated as a duplicate and can be saved again.
        try { SceneEnvStore.Save(_db, json!, true); _json = json!; } catch (Exception) { }
    }

    /// <summary>
    /// The task is not awaited, so the push runs in the background and its outcome is never
    /// reported.
    /// </summary>
    public void Kick() => PushWhenReadyAsync();

    private async Task PushWhenReadyAsync()
    {
        // 序号：await 间隔里来了新 Kick → 序号已变 → 自己的轮询立即让位。
        int seq = ++_pushSeq;
        for (int k = 0; k < 60; k++)                 // ≤15s 兜底
        {
            if (seq != _pushSeq) return;
            if (await EnvBridge.EvalAsync("!!(window.bim4d && window.bim4d.env)") == "true")
            {
                if (seq != _pushSeq) return;         // 等待期间有新 Kick：只让胜出的那条执行
                EnsureProject();                      // 推送前按主库校准缓存（库没变时无害 no-op）
                // _json is serialized as a JSON string literal, so quotes and backslashes in the
                // stored text are escaped for the script. The generation number is formatted with
                // the invariant culture.
                await EnvBridge.EvalAsync($"window.bim4d.env.load({JsonSerializer.Serialize(_json)},{_gen.ToString(CultureInfo.InvariantCulture)})");
                return;
            }
            await Task.Delay(250);
        }
    }
}
