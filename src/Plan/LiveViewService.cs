using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GalvoFen.Anim4D;
using GalvoFen.Panels;
using GalvoFen.Services.Hardware;
using GalvoFen.Terrain;
using GalvoFen.ViewModels;
using GalvoFen.Views;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace GalvoFen.Plan;

/// <summary>
/// Khung riêng: mỗi view mặt bằng hoặc 3D View có khung WebView2 riêng thay vì mượn khung 3D chính.
/// Quản lý khung chờ sẵn, cho view ngủ, đồng bộ lệnh và vùng chọn giữa khung 3D và các khung riêng.
/// </summary>
public static class LiveViewService
{
    private static readonly List<LiveViewHost> _hosts = new();
    private static int _lastCount = -1;
    private static readonly Dictionary<string, (LiveViewHost Host, DateTime At)> _adoptFor =
        new(StringComparer.Ordinal);
    private static readonly Dictionary<LiveViewHost, ILiveTab> _waiting = new();
    private static readonly Dictionary<ILiveTab, long> _used = new();

    private static bool _hooked;
    private const int MaxRecycle = 8;   // mỗi khung chỉ về làm khung chờ sẵn tối đa bằng này lần
    private static DispatcherTimer? _spareTimer;
    private static long _useSeq;
    private static Task? _recycleTask; // khung về làm khung chờ sẵn
    private static bool _evicting;
    private static DateTime _gpuRestartAt = DateTime.MinValue;
    private const int GpuCoolSec = 90;  // sau khi GPU khởi động lại thì tạm không mở khung riêng mới
    private const int SpareIdleMs = 2500;            // chỉ mồi khung chờ sẵn khi đã rảnh bấy nhiêu
    private static bool _spareBusy;
    private static object? _activeContent;     // tab đang nằm ngoài cùng
    private static bool _editorHooked;

    // ----- đồng bộ khi đổi ở khung 3D -----
    private static readonly HashSet<string> MirrorCmds = new(StringComparer.Ordinal)
    {
        "hideIds", "showIds", "unhideAllIds", "isolateIds", "resetColors", "highlightIds",
        "coordNorth", "coordGeo", "coordOriginsTemp"
    };
    // Sau khi mô hình thay đổi thì làm mới khung riêng.
    private static readonly HashSet<string> RebuildCmds = new(StringComparer.Ordinal)
        { "loadFrag", "loadModel", "unloadModel", "reloadModel", "coordFrame" };

    // ----- kho dùng chung (PlanStore) -----
    private static readonly HashSet<CoreWebView2> _storeTargets = new();

    // ----- cho view ngủ để bớt khung riêng -----
    private static readonly HashSet<ILiveTab> _asleep = new();                          // view đang ngủ (không còn khung riêng)
    private static readonly HashSet<ILiveTab> _waking = new();                          // tránh đánh thức hai lần cùng lúc
    private static readonly Dictionary<ILiveTab, DependencyPropertyChangedEventHandler> _visHooks = new();
    private static readonly Dictionary<ILiveTab, DateTime> _hiddenAt = new();           // lúc tab bị che
    private static readonly Dictionary<ILiveTab, DateTime> _enteredAt = new();          // lúc khung vừa nhận tab
    private static readonly Dictionary<ILiveTab, Snap> _snaps = new();                  // ảnh chụp khung cuối cùng
    private static readonly Dictionary<ILiveTab, string> _wakeViews = new();            // khung nhìn lưu lúc ngủ để dựng lại khi thức dậy
    private static readonly Dictionary<ILiveTab, ImageSource?> _wakeImgs = new();       // ảnh đang phủ lúc thức dậy
    private static DispatcherTimer? _sleepTimer;
    private static DispatcherTimer? _snapTimer;
    private static bool _sleepBusy;
    private static bool _snapBusy;
    private const int SnapIdleMs = 1200;    // vẫn rảnh bấy nhiêu thì mới chụp khung của view đang mở
    private const int SnapAfterEnterMs = 1500;

    [DllImport("user32.dll")] private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);
    private static bool _closingAll;    // đang đổi thư mục dự án thì thôi không mồi khung chờ sẵn nữa
    private static DispatcherTimer? _siteTimer;
    private static DispatcherTimer? _terrainTimer;
    private static DispatcherTimer? _storeTimer;
    private static DispatcherTimer? _rebuildTimer;
    private static bool _rebuilding;
    private static bool _forceReload;   // bản tin gửi thẳng vào khung chờ sẵn đã làm khung đó và khung 3D lệch nhau, phải nạp lại

    // ===================================================================
    //  Danh sách khung
    // ===================================================================

    /// <summary>Số khung riêng đang mở (kể cả khung chờ sẵn).</summary>
    public static int LiveCount => _hosts.Count(h => !h.Disposed);

    /// <summary>Các khung riêng còn sống.</summary>
    internal static IEnumerable<LiveViewHost> Hosts => _hosts.Where(h => !h.Disposed).ToList();

    internal static LiveViewHost? HostOf(ILiveTab uc)
        => _hosts.FirstOrDefault(h => !h.Disposed && ReferenceEquals(h.Tab, uc));

    private static LiveViewHost? Spare => _hosts.FirstOrDefault(h => !h.Disposed && h.IsSpare);

    /// <summary>Mọi khung chờ sẵn, kể cả cái đang nạp.</summary>
    private static List<LiveViewHost> Spares => _hosts.Where(h => !h.Disposed && h.IsSpare).ToList();

    /// <summary>Số khung chờ sẵn cần giữ theo thiết lập, tối đa hai.</summary>
    private static int TargetSpares(int elements, HardwareTier tier)
        => Math.Clamp(ViewerCapacity.Config.SpareFrames, 0, 2);

    /// <summary>Khung chờ sẵn đã nạp xong, không phải cái đang dành cho ai, và nhìn đúng mô hình hiện tại.</summary>
    private static LiveViewHost? ReadySpare(IReadOnlyList<string>? models)
    {
        foreach (var h in Spares)
        {
            if (!h.Ready || h.Loading || h.View == null || IsReserved(h)) continue;
            if (models == null || h.Models.SequenceEqual(models)) return h;
        }
        return null;
    }

    private static bool IsReserved(LiveViewHost h)
    {
        foreach (var kv in _adoptFor.ToList())
        {
            // Reservations expire after 10 seconds or when their frame is disposed. They are
            // pruned here as a side effect, so any IsReserved call also cleans the table. It
            // iterates over a copy because entries are removed inside the loop.
            if ((DateTime.UtcNow - kv.Value.At).TotalSeconds > 10 || kv.Value.Host.Disposed)
                _adoptFor.Remove(kv.Key);
            else if (ReferenceEquals(kv.Value.Host, h)) return true;
        }
        return false;
    }

    private static void Unreserve(LiveViewHost h)
    {
        foreach (var kv in _adoptFor.Where(kv => ReferenceEquals(kv.Value.Host, h)).Select(kv => kv.Key).ToList())
            _adoptFor.Remove(kv);
    }

    /// <summary>Khung chờ sẵn bị bỏ: view đang chờ nó thì mở khung mới cho view đó.</summary>
    private static void ReleaseWaiting(LiveViewHost h)
    {
        if (!_waiting.Remove(h, out var uc)) return;
        h.Waiting = null;
        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            // The view may have closed, or got a frame some other way, before this dispatch runs.
            if (uc.IsClosed || HostOf(uc) != null) return;
            Log($"Khung chờ sẵn {h.Id} không dùng được: mở khung mới cho {uc.LiveKey}");
            StartFresh(uc);
        }, DispatcherPriority.Loaded);
    }

    internal static void Touch(ILiveTab? uc)
    {
        // Spare tabs and closed tabs never get a use stamp.
        if (uc is null || uc is LiveSpareTab || uc.IsClosed) return;
        _used[uc] = ++_useSeq;
    }

    private static long UsedAt(ILiveTab uc) => _used.TryGetValue(uc, out var t) ? t : 0;

    /// <summary>Hẹn mồi khung chờ sẵn sau <paramref name="ms"/> mili giây.</summary>
    internal static void ScheduleSpare(int ms)
    {
        if (!ViewerCapacity.Config.LiveViewsEnabled) return;
        Schedule(ref _spareTimer, ms, () => _ = EnsureSpareAsync());
    }

    internal static void NoteGpuRestart()
    {
        // Restarts are logged at most once per 5 s; each restart still extends the cooldown.
        if ((DateTime.UtcNow - _gpuRestartAt).TotalSeconds > 5)
            Log($"Card đồ họa khởi động lại: tạm không mở khung riêng mới trong {GpuCoolSec} giây");
        _gpuRestartAt = DateTime.UtcNow;
    }

    private static bool GpuCooling => (DateTime.UtcNow - _gpuRestartAt).TotalSeconds < GpuCoolSec;

    /// <summary>Số mili giây từ lần gõ phím/di chuột cuối, để không chiếm máy lúc người dùng đang làm việc.</summary>
    private static long InputIdleMs()
    {
        try
        {
            var li = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
            // Environment.TickCount and dwTime are both millisecond tick counts that wrap after
            // about 49.7 days; casting to uint and subtracting unchecked keeps the gap right
            // across a wrap. For example, a tick of 5 and a last input of 4294967291 give 10 ms.
            // When the call fails, long.MaxValue counts as idle forever, so the idle checks never
            // block.
            return GetLastInputInfo(ref li) ? unchecked((uint)Environment.TickCount - li.dwTime) : long.MaxValue;
        }
        catch { return long.MaxValue; }
    }

    private static async Task EnsureSpareAsync()
    {
        if (_spareBusy) return;
        _spareBusy = true;
        try
        {
            if (!ViewerCapacity.Config.LiveViewsEnabled) return;
            // Tries again once the 90 s cooldown has passed.
            if (GpuCooling) { ScheduleSpare(GpuCoolSec * 1000); return; }   // hết thời gian hạ nhiệt sẽ tự mồi lại
            // Only one frame loads at a time. A frame being handed to a view (Adopting) doesn't
            // count, so handing off never blocks preloading.
            if (Hosts.Any(h => h.Loading && !h.Adopting)) { ScheduleSpare(SnapAfterEnterMs); return; }
            var core = PrimaryCore;
            if (core == null) return;
            var st = await core.ExecuteScriptAsync("(window.bim4d && window.bim4d.live) ? window.bim4d.live.state().loading : 0");
            // The script's result comes back as JSON text. "0", empty or "null" mean the main
            // frame is not loading.
            if (st != "0" && !string.IsNullOrEmpty(st) && st != "null") { ScheduleSpare(SnapAfterEnterMs); return; }   // khung 3D đang nạp, để xong đã
            var n = await PrimaryElementCountAsync();
            if (n <= 0) return;
            var tier = HardwareCheckService.Instance.Current.Tier;
            int have = Spares.Count;
            int want = TargetSpares(n, tier);
            if (have >= want) return;
            var (fit, fitWhy) = ViewerCapacity.CanAddLive(n, LiveCount, tier);
            // Why preloading was skipped is only logged when no spare exists, so the log isn't
            // flooded on every retry.
            if (!fit) { if (have == 0) Log($"Không chuẩn bị khung chờ sẵn: {fitWhy}"); return; }
            // Mỗi khung riêng là một tiến trình WebView2 nạp lại cả mô hình: kiểm tra bộ nhớ card đồ họa trước.
            var (gpuFits, gpuWhy, gpuMeta) = await GpuMemoryProbe.CanAddViewAsync(PrimaryCore, LiveCount + 1);
            if (!gpuFits) { if (have == 0) Log($"Không chuẩn bị khung chờ sẵn: {gpuWhy} ({gpuMeta})"); return; }
            // Waits until the user has been idle 2.5 s, because a preload reloads the whole model
            // in a new process.
            if (InputIdleMs() < SpareIdleMs) { ScheduleSpare(SpareIdleMs); return; }
            // Trong lúc chờ có thể đã có khung khác được mồi hoặc đang nạp.
            if (Spares.Count >= want || Hosts.Any(h => h.Loading && !h.Adopting)) return;
            var sp = new LiveViewHost(new LiveSpareTab());
            _hosts.Add(sp);
            Log($"Chuẩn bị khung chờ sẵn {have + 1}/{want} ({n} cấu kiện, đang có {LiveCount} khung riêng{(gpuMeta != null ? ", " + gpuMeta : "")})");
            sp.StartAsync();
        }
        catch (Exception ex)
        {
            Log("Chuẩn bị khung chờ sẵn lỗi: " + ex.Message);
        }
        finally
        {
            _spareBusy = false;
        }
    }

    /// <summary>Khung chờ sẵn nạp xong: giao thẳng cho view đang chờ nó, không thì cất đi.</summary>
    internal static void OnSpareReady(LiveViewHost h)
    {
        if (_waiting.Remove(h, out var uc))
        {
            h.Waiting = null;
            if (!uc.IsClosed && HostOf(uc) == null) {
                Log($"Khung chờ sẵn {h.Id} nạp xong: giao cho {uc.LiveKey}");
                Application.Current?.Dispatcher.BeginInvoke(async () =>
                {
                    // The spare may have been disposed between the ready event and this dispatch.
                    // The waiting view then gets a fresh frame if it still has none.
                    if (h.Disposed) { if (!uc.IsClosed && HostOf(uc) == null) StartFresh(uc); return; }
                    if (uc.IsClosed) { ScheduleSpare(800); return; }
                    if (!await h.AdoptAsync(uc)) AdoptFailed(h, uc);
                }, DispatcherPriority.Loaded);
                return;
            }
        }
        Log($"Khung chờ sẵn {h.Id} sẵn sàng");
        SchedulePark(h);   // ẩn đi, xin giảm RAM tới khi giao cho view
        ScheduleSpare(800);
    }

    /// <summary>Khung vừa nhận view: bỏ ảnh chờ rồi hẹn mồi khung chờ sẵn.</summary>
    internal static void OnHostEntered(LiveViewHost h)
    {
        ClearWakeImage(h.Tab);
        ScheduleSpare(SnapIdleMs);
    }

    /// <summary>Bỏ một khung chờ sẵn; ưu tiên cái đang nạp, rồi tới cái cuối danh sách không ai giữ.</summary>
    internal static void DropSpare(string why)
    {
        var spares = Spares;
        if (spares.Count == 0) return;
        // Drop order: a spare still loading that no view waits for; then the last spare that is
        // neither reserved nor waited on; and failing that, the last spare of all, even a reserved
        // one.
        var victim = spares.FirstOrDefault(x => (x.Loading || !x.Ready) && !_waiting.ContainsKey(x))
                  ?? spares.LastOrDefault(x => !IsReserved(x) && !_waiting.ContainsKey(x))
                  ?? spares[^1];
        _hosts.Remove(victim);
        Unreserve(victim);
        ReleaseWaiting(victim);
        var sp = victim.Tab as LiveSpareTab;
        victim.Dispose();
        sp?.Close();
        Log($"Bỏ khung chờ sẵn: {why}");
    }

    internal static void DropAllSpares(string why)
    {
        // Capped at eight rounds, so a drop that leaves the count unchanged can't spin forever.
        for (int i = 0; i < 8 && Spares.Count > 0; i++) DropSpare(why);   // tối đa tám lần thôi, phòng vòng lặp không thấy đổi
    }

    private static CoreWebView2? PrimaryCore
    {
        get
        {
            try { return IfcViewerPanel.Current?.Viewer?.CoreWebView2; }
            catch { return null; }
        }
    }

    private static void Log(string s)
    {
        PlanViewService.Trace("[Khung riêng] " + s);
        HardwareCheckService.Log("Khung riêng: " + s);
    }

    /// <summary>Nghe kho dùng chung, mặt bằng công trường, địa hình, cấu hình máy và việc đổi tab (một lần).</summary>
    private static void EnsureHooked()
    {
        if (_hooked) return;
        _hooked = true;
        // Each hook is wrapped separately, so a service that fails doesn't stop the others from
        // being hooked.
        try { PlanStore.DocChanged += OnStoreChanged; } catch (Exception) { /* vẫn chạy */ }    // đồng bộ kho dùng chung sang khung 3D và các khung riêng khác
        try { SiteLayoutService.Instance.Pushed += () => Schedule(ref _siteTimer, 250, PushSiteAll); } catch (Exception) { /* vẫn chạy */ }   // mặt bằng công trường
        try { TerrainService.Instance.Built += _ => Schedule(ref _terrainTimer, 300, PushTerrainAll); } catch (Exception) { /* vẫn chạy */ }   // đồng bộ địa hình khi sinh nền đất

        // Cấu hình máy đổi thì tính lại số khung cho phép.
        try { GalvoFen.Services.Hardware.HardwareCheckService.Instance.Updated += _ => OnCapacityChanged(); } catch (Exception) { /* vẫn chạy */ }
        HookEditor();
    }

    private static void HookEditor()
    {
        if (_editorHooked) return;
        var ed = PlanViewService.EditorPublic();
        if (ed == null) return;
        ed.ActiveTabChanged += item =>
        {
            _activeContent = item?.Content;
            if (item?.Content is ILiveTab uc) Touch(uc);
        };
        // The flag is set only once the editor exists, so later calls try again until it does.
        _editorHooked = true;
    }

    /// <summary>Số cấu kiện mô hình đang nạp, lấy từ bim4d.live; 0 khi không có mô hình.</summary>
    public static async Task<int> PrimaryElementCountAsync()
    {
        try
        {
            var raw = await PlanViewService.CallAsync(
                "(window.bim4d && window.bim4d.live) ? window.bim4d.live.count() : -1", 15000);
            if (raw is { } el && el.TryGetProperty("ok", out var ok) && ok.ValueKind == System.Text.Json.JsonValueKind.True
                && el.TryGetProperty("r", out var r) && r.ValueKind == System.Text.Json.JsonValueKind.Number)
            {
                var count = r.GetInt32();
                // A negative count means the viewer API is missing. The previous count is kept,
                // and callers get at least 0.
                if (count >= 0) _lastCount = count;
                return Math.Max(0, count);
            }
        }
        catch (Exception) { /* dùng số lần trước */ }
        return Math.Max(0, _lastCount);
    }

    /// <summary>Danh sách mô hình đang nạp ở khung 3D.</summary>
    internal static async Task<List<string>> PrimaryModelsAsync()
    {
        var list = new List<string>();
        var core = PrimaryCore;
        if (core == null) return list;
        try
        {
            var raw = await core.ExecuteScriptAsync(
                "(window.bim4d && window.bim4d.live) ? window.bim4d.live.state().models : []");
            // An empty script result is read as an empty array.
            using var doc = System.Text.Json.JsonDocument.Parse(string.IsNullOrEmpty(raw) ? "[]" : raw);
            if (doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Array)
                foreach (var el in doc.RootElement.EnumerateArray())
                    if (el.ValueKind == System.Text.Json.JsonValueKind.String && !string.IsNullOrEmpty(el.GetString()))
                        list.Add(el.GetString()!);
        }
        catch (Exception) { /* để trống */ }
        return list;
    }

    // ===================================================================
    //  Điều phối mở / dọn / ngủ
    // ===================================================================

    /// <summary>
    /// Có cấp khung WebView2 riêng cho view này không. Bản vẽ (sheet) thì không.
    /// </summary>
    internal static async Task<bool> CanOpenLiveAsync(PlanViewDef? def)
    {
        if (def is null || def.IsSheet) return false;
        return await CanOpenLiveAsync(def.Key);
    }

    /// <summary>
    /// Cùng quyết định theo khóa view: dùng khung chờ sẵn nếu có, không thì nhường chỗ (cho view cũ ngủ hoặc đóng),
    /// rồi xét sức chứa máy và bộ nhớ card đồ họa. Trả false thì view mượn khung 3D.
    /// </summary>
    internal static async Task<bool> CanOpenLiveAsync(string key)
    {
        EnsureHooked();
        var cfg = ViewerCapacity.Config;
        if (!cfg.LiveViewsEnabled) return false;
        var n = await PrimaryElementCountAsync();
        if (n <= 0) return false;
        // Any stale reservation under this key is cleared first, so a reopen doesn't pick up a
        // frame reserved by an earlier attempt.
        _adoptFor.Remove(key);

        // 1) khung chờ sẵn đã nạp xong và nhìn đúng mô hình: giao liền.
        var spare = ReadySpare(await PrimaryModelsAsync());
        if (spare != null)
        {
            _adoptFor[key] = (spare, DateTime.UtcNow);
            Log($"Mở {key}: dùng khung chờ sẵn {spare.Id}");
            return true;
        }
        // 2) khung chờ sẵn đang nạp: view chờ nó nạp xong.
        var pending = Spares.FirstOrDefault(x => x.Loading && !x.Ready && !IsReserved(x) && !_waiting.ContainsKey(x));
        if (pending != null)
        {
            _adoptFor[key] = (pending, DateTime.UtcNow);
            Log($"Mở {key}: chờ khung chờ sẵn {pending.Id} đang nạp");
            return true;
        }

        var tier = HardwareCheckService.Instance.Current.Tier;
        // Khung chờ sẵn chiếm chỗ mà không giúp được view này: bỏ bớt cho tới khi đủ chỗ.
        for (int i = 0; i < 4 && Spare != null && !ViewerCapacity.CanAddLive(n, LiveCount, tier).Ok; i++)
            DropSpare($"nhường chỗ cho {key}");
        var max = ViewerCapacity.MaxViews(n, tier);
        // Eviction is only tried when at least two views are allowed, the limit has been reached,
        // and the GPU isn't cooling down after a restart.
        if (cfg.AutoCloseOldest && max >= 2 && LiveCount + 1 >= max && !GpuCooling)
        {
            var host = await EvictForAsync(key, max);
            if (host != null)
            {
                _adoptFor[key] = (host, DateTime.UtcNow);
                Log($"Mở {key}: dùng khung của view vừa đóng ({host.Id})");
                return true;
            }
        }
        var (ok, why) = ViewerCapacity.CanAddLive(n, LiveCount, tier);
        if (ok && GpuCooling) { ok = false; why = "Card đồ họa vừa khởi động lại, tạm dùng chung khung 3D."; }
        string? gpuMeta = null;
        if (ok)
        {
            // Mỗi khung riêng là một tiến trình WebView2 nạp lại cả mô hình: kiểm tra bộ nhớ card đồ họa; không đủ thì bỏ bớt khung chờ sẵn.
            var (fits, fitWhy, meta) = await GpuMemoryProbe.CanAddViewAsync(PrimaryCore, LiveCount + 1);   // +1 cho chính khung định mở
            if (!fits)
            {
                ok = false; why = fitWhy; gpuMeta = meta;
                // Only spares that are neither reserved nor waited on are dropped. This open still
                // falls back to the 3D frame; the freed memory helps the next one.
                for (int i = 0; i < 4 && Spares.Any(x => !IsReserved(x) && !_waiting.ContainsKey(x)); i++) DropSpare("nhường bộ nhớ card đồ họa");
            }
        }
        Log($"Mở {key}: {n} cấu kiện, máy {HardwareProfile.TierName(tier)}, đang có {LiveCount} khung riêng: " + (ok ? "mở khung riêng" : "dùng chung khung 3D (" + why + ")") + (gpuMeta != null ? " [" + gpuMeta + "]" : ""));
        return ok;
    }

    /// <summary>
    /// Nhường chỗ khi đã đủ số khung: cho view lâu nhất chưa dùng ngủ (nếu đang bị che) hoặc đóng nó, rồi lấy khung
    /// vừa trả về làm khung chờ sẵn. Không bao giờ đóng view đang nằm ngoài cùng hoặc đang sửa.
    /// </summary>
    private static async Task<LiveViewHost?> EvictForAsync(string key, int max)
    {
        // Waits up to 50 × 100 ms = 5 s for another eviction to finish. After that it runs anyway,
        // so two evictions can overlap once the wait runs out.
        for (int wait = 0; wait < 50 && _evicting; wait++) await Task.Delay(100);
        // Another eviction may already have made room while we waited. The +1 counts the frame
        // about to be opened.
        if (LiveCount + 1 < max) return null;
        _evicting = true;
        try
        {
        // At most six rounds, so a close or sleep that frees nothing can't loop forever.
        for (int i = 0; i < 6 && LiveCount + 1 >= max; i++)
        {
            var victim = PickVictim();
            if (victim == null)
            {
                Log($"Mở {key}: đủ {max} khung, các view đang mở đều đang dùng hoặc đang sửa: dùng chung khung 3D");
                return null;
            }
            var uc = victim.Tab;
            var title = TitleOf(uc);
            // A hidden view is put to sleep and keeps its tab; a visible one is closed.
            if (ViewerCapacity.Config.SleepEnabled && !uc.IsVisible)
            {
                // View đang bị che thì cho ngủ thay vì đóng.
                Log($"Mở {key}: đủ {max} khung, cho {uc.LiveKey} ngủ (lâu nhất chưa xem lại)");
                // Cleared before Sleep so that only the task set by this sleep is awaited below,
                // not one left over from an earlier detach.
                _recycleTask = null;
                Sleep(victim, $"nhường khung cho {key}");
                var rt = _recycleTask;    // đợi trả khung về
                // A recycle that never finishes stops blocking the open after 3 s; the view then
                // falls through to looking for a ready spare, or the next round.
                if (rt != null) { try { await Task.WhenAny(rt, Task.Delay(3000)); } catch { /* hết giờ thì thôi */ } }
                _recycleTask = null;
                var s = ReadySpare(await PrimaryModelsAsync());
                if (s != null) return s;
                continue;
            }
            Log($"Mở {key}: đủ {max} khung, đóng {uc.LiveKey} (lâu nhất chưa xem lại)");
            _recycleTask = null;
            try
            {
                if (uc is PlanViewTabUC pv) PlanViewService.CloseTab(pv);
                else if (uc is Persp3DTabUC p3) PerspectiveService.CloseTab(p3);  // khung cũng bị dọn theo
            }
            catch (Exception ex)
            {
                Log("Đóng view cũ lỗi: " + ex.Message);
                return null;
            }
            // Closing can be cancelled by the tab, so the code checks that it really closed before
            // reusing its place.
            if (!uc.IsClosed)
            {
                // tab không đóng được
                Log("Không đóng được " + uc.LiveKey);
                return null;
            }
            NoteClosed(title, max);
            // Closing the tab runs Detach, which may set _recycleTask while the frame goes back as
            // a spare. Awaiting it lets that recycled frame be handed straight to the new view.
            var t = _recycleTask;
            if (t != null) { try { await Task.WhenAny(t, Task.Delay(3000)); } catch { /* hết giờ thì thôi */ } }
            _recycleTask = null;
            var spare = ReadySpare(await PrimaryModelsAsync());
            if (spare != null) return spare;
        }
        return null;
        }
        finally { _evicting = false; }
    }

    /// <summary>
    /// Chọn khung nhường chỗ: view đang bị che trước, trong đó view lâu nhất chưa dùng. Bỏ qua khung chờ sẵn, khung đang
    /// nạp hoặc đang giao, tab đang ngoài cùng, view đang ngủ và mặt bằng đang sửa khung nhìn.
    /// </summary>
    private static LiveViewHost? PickVictim()
    {
        HookEditor();
        LiveViewHost? best = null;
        int bestVis = int.MaxValue;
        long bestUsed = long.MaxValue;
        foreach (var h in Hosts)
        {
            if (h.IsSpare || h.Disposed || h.Loading || h.Adopting) continue;
            var uc = h.Tab;
            if (uc.IsClosed || ReferenceEquals(uc, _activeContent) || _asleep.Contains(uc)) continue;
            // Plan views are skipped while their viewport is being edited. Any other tab type that
            // is not Persp3DTabUC is skipped too, so only plan and 3D tabs can be chosen.
            if (uc is PlanViewTabUC pvt ? pvt.IsEditingView : uc is not Persp3DTabUC) continue;
            int vis = uc.IsVisible ? 1 : 0;
            long t = UsedAt(uc);
            // Hidden views (vis 0) beat visible ones. Within the same visibility, the lowest use
            // sequence wins, and a tab never touched has sequence 0, so it counts as the oldest.
            if (best == null || vis < bestVis || (vis == bestVis && t < bestUsed))
            {
                best = h; bestVis = vis; bestUsed = t;
            }
        }
        return best;
    }

    private static string TitleOf(ILiveTab uc)
    {
        try
        {
            if (uc is PlanViewTabUC pv) return pv.Def.Display;
            if (uc is Persp3DTabUC p3) return p3.Def.Name;
        }
        catch { /* ignore */ }
        return uc.LiveKey;
    }

    private static void NoteClosed(string title, int max)
    {
        try
        {
            NoteToast.Show($"Đã đóng view \"{title}\" (lâu nhất chưa xem lại) để mở view mới. " +
                           $"Máy này mở tối đa {max} khung xem cùng lúc, tính cả 3D View. Cần lại thì mở ở Browser.");
        }
        catch (Exception) { /* thông báo cho vui thôi */ }
    }

    /// <summary>Đính khung riêng cho <paramref name="uc"/>: khung chờ sẵn đã dành thì giao, không thì mở khung mới.</summary>
    internal static void Attach(ILiveTab? uc)
    {
        if (uc is null || uc.IsClosed || HostOf(uc) != null) return;
        HookTab(uc);
        _asleep.Remove(uc);                    // view đang ngủ rồi lại được mở: đánh thức
        Touch(uc);
        LiveViewHost? sp = null;
        if (_adoptFor.TryGetValue(uc.LiveKey, out var pick))
        {
            sp = pick.Host;
            _adoptFor.Remove(uc.LiveKey);
        }
        // Handed over at once only when the reserved spare is ready, not loading, and has a
        // WebView. The tab attaches now and the adopt runs after layout.
        if (sp is { Disposed: false, IsSpare: true, Ready: true, Loading: false } && sp.View != null)
        {
            if (uc is PlanViewTabUC pv) pv.AttachLive(sp);
            else if (uc is Persp3DTabUC p3) p3.AttachLive(sp);
            // The spare just handed out is replaced soon.
            ScheduleSpare(400);
            Application.Current?.Dispatcher.BeginInvoke(async () =>
            {
                if (sp.Disposed) return;
                if (uc.IsClosed)
                {
                    // Tab đóng trước khi nhận khung: khung vẫn là khung chờ sẵn.
                    Log($"Tab {uc.LiveKey} đóng trước khi nhận khung: giữ lại khung chờ sẵn {sp.Id}");
                    return;
                }
                if (!await sp.AdoptAsync(uc)) AdoptFailed(sp, uc);
            }, DispatcherPriority.Loaded);
            return;
        }
        // The reserved spare is still loading. The tab waits on it, and OnSpareReady hands it over
        // later; only one tab can wait per spare.
        if (sp is { Disposed: false, IsSpare: true, Loading: true, Ready: false } && !_waiting.ContainsKey(sp))
        {
            _waiting[sp] = uc;
            sp.Waiting = uc;
            if (uc is PlanViewTabUC pv) pv.AttachLive(sp);
            else if (uc is Persp3DTabUC p3) p3.AttachLive(sp);
            Log($"Tab {uc.LiveKey} chờ khung chờ sẵn {sp.Id} nạp xong");
            return;
        }
        StartFresh(uc);
    }

    private static void AdoptFailed(LiveViewHost sp, ILiveTab uc)
    {
        // View đó đã có khung khác thì thôi.
        if (HostOf(uc) is { } other && !ReferenceEquals(other, sp)) return;
        _hosts.Remove(sp);
        sp.Dispose();
        if (uc.IsClosed)
        {
            ScheduleSpare(SpareIdleMs);  // tab đã đóng: hẹn mồi lại khung chờ sẵn
            return;
        }
        Log($"Giao khung chờ sẵn cho {uc.LiveKey} không được: mở khung mới");
        StartFresh(uc);
    }

    private static void StartFresh(ILiveTab uc)
    {
        var host = new LiveViewHost(uc);
        _hosts.Add(host);
        if (uc is PlanViewTabUC pv) pv.AttachLive(host);
        else if (uc is Persp3DTabUC p3) p3.AttachLive(host);
        // Nạp sau khi giao diện vẽ lại xong, để tab mới hiện ra ngay thay vì đợi WebView2 nạp.
        Application.Current?.Dispatcher.BeginInvoke(() => { if (!host.Disposed) host.StartAsync(); }, DispatcherPriority.Loaded);
    }

    /// <summary>View sắp đóng: trả khung về làm khung chờ sẵn (khi đủ điều kiện) hoặc hủy.</summary>
    internal static void Detach(ILiveTab? uc)
    {
        // Closing a tab drops its use stamp first, so it can never be picked as least recently
        // used.
        _used.Remove(uc!);
        var host = HostOf(uc!);
        if (host == null) return;
        // Before any element count is known (_lastCount ≤ 0), one spare is assumed wanted, so
        // closing the first view can still recycle its frame.
        int wantSpares = _lastCount > 0 ? TargetSpares(_lastCount, HardwareCheckService.Instance.Current.Tier) : 1;
        // Đang đóng hết view (đổi dự án) thì hủy ngay, không tái chế.
        if (!_closingAll && uc is PlanViewTabUC &&
            Spares.Count < wantSpares &&
            host is { Ready: true, Loading: false } && host.Recycled < MaxRecycle && host.View != null)
        {
            // The tab is detached before recycling starts so it stops using the frame while the
            // frame reloads as a spare.
            uc.DetachLive();            // tab không đụng khung này nữa
            var spare = new LiveSpareTab();
            // Stored so EvictForAsync can await the frame coming back as a spare.
            _recycleTask = RecycleAsync(host, spare, uc.LiveKey);
            return;
        }
        _hosts.Remove(host);
        host.Dispose();
        uc.DetachLive();
        Log($"Đóng khung riêng của {uc.LiveKey}, còn {LiveCount}");
        ScheduleSpare(SnapAfterEnterMs);  // chỗ vừa trống, mồi một khung để lần sau mở nhanh hơn
    }

    private static async Task RecycleAsync(LiveViewHost h, LiveSpareTab spare, string key)
    {
        bool kept = false;
        try { kept = await h.RecycleAsync(spare); }
        catch (Exception ex) { Log("Về khung chờ sẵn lỗi: " + ex.Message); }
        if (kept)
        {
            Log($"Rời {key}: khung về làm khung chờ sẵn {h.Id}");
            SchedulePark(h);
        }
        else
        {
            _hosts.Remove(h);
            h.Dispose();
            spare.Close();
            ScheduleSpare(SpareIdleMs);   // khung hỏng mất rồi thì mồi cái khác thay cho nó
        }
    }

    /// <summary>Bắt đầu đóng hết view (đổi thư mục dự án): không tái chế khung thành khung chờ sẵn.</summary>
    internal static void BeginCloseAll() => _closingAll = true;

    /// <summary>Đóng hết xong thì bỏ luôn các khung chờ sẵn.</summary>
    internal static void EndCloseAll()
    {
        _closingAll = false;
        DropAllSpares("đổi dự án");
    }

    /// <summary>Thôi khung riêng của một view: khung chờ sẵn thì bỏ; 3D View chuyển chế độ thiếu khung; mặt bằng thì hiện thông báo và mượn khung 3D nếu đang hiện.</summary>
    internal static void Demote(LiveViewHost? h, string reason)
    {
        if (h == null) return;
        // A spare has no user view, so it is just dropped and any view waiting on it gets a fresh
        // frame.
        if (h.IsSpare) { _hosts.Remove(h); Unreserve(h); ReleaseWaiting(h); var sp0 = h.Tab as LiveSpareTab; h.Dispose(); sp0?.Close(); Log($"Bỏ khung chờ sẵn: {reason}"); return; }
        var uc = h.Tab;
        // Remove returns false when the frame was already taken out of the list. In that case, if
        // it was already disposed and the tab is closed, there is nothing left to tell the user.
        bool fromBudget = _hosts.Remove(h);
        h.Dispose();
        uc.DetachLive();
        if (!fromBudget && h.Disposed && uc.IsClosed) return;
        Log($"Thôi khung riêng {uc.LiveKey}: {reason}");
        if (uc.IsClosed) return;
        if (uc is Persp3DTabUC p3) { p3.OnDemoted(reason); return; }
        if (uc is not PlanViewTabUC pv) { uc.ShowNotice(reason); return; }
        pv.ShowNotice(reason + "\nBấm vào đây để xem mặt bằng.");
        try
        {
            var mainVm = MainVM.Instance;
            var tab = pv.EditorTab;
            // A plan view only borrows the 3D frame when it is visible and either is the active
            // tab or sits in a window other than the main one.
            if (pv.IsVisible && (mainVm?.ActiveTab == tab || Window.GetWindow(pv) is not MainWindow))
                PlanViewService.BorrowViewer(pv);
        }
        catch { /* ignore */ }
    }

    /// <summary>Đưa tab của khung riêng lên trước, trừ khi nó đã nằm ngoài cùng ở cửa sổ chính.</summary>
    internal static void FocusTab(LiveViewHost h)
    {
        var uc = h.Tab;
        if (uc.IsClosed || h.IsSpare) return;
        Touch(uc);
        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            try
            {
                HookEditor();
                // No focus change when the tab is already active in the main window.
                if (ReferenceEquals(_activeContent, uc) && uc is DependencyObject d && Window.GetWindow(d) is MainWindow) return;
                if (uc is PlanViewTabUC pv) PlanViewService.ShowTab(pv);
                else if (uc is Persp3DTabUC p3) PerspectiveService.ShowTab(p3);
            }
            catch (Exception) { /* không mở được thì thôi */ }
        });
    }

    /// <summary>Khi editor đang chia nhiều view và không ai mượn khung 3D, đưa tab 3D View lên.</summary>
    /// <summary>Mở view theo key (ô tìm kiếm của khung riêng); còn chỗ thì view mở ở khung riêng.</summary>
    internal static void Open(string key, string name) => PlanViewService.OpenLinkTab(key, name);

    internal static void FocusPrimary()
    {
        try
        {
            HookEditor();
            // Only applies when the editor is tiled and no view holds the viewer.
            if (PlanViewService.EditorPublic()?.IsTiled != true || PlanViewService.Holder != null) return;
            if (IfcViewerPanel.Current?.IsViewerLent == true) return;
            if (_activeContent is IfcViewerPanel) return;
            MainVM.Instance?.RequestShowViewerTab();
        }
        catch (Exception) { /* không giữ được thì không giữ */ }
    }

    /// <summary>Gửi lệnh thẳng tới khung riêng đang mở view đó. Có khung thì true.</summary>
    internal static bool SendCommand(PlanViewTabUC uc, string name, object? value, bool focus)
    {
        var h = HostOf(uc);
        if (h == null) return false;
        h.SendCommand(name, value, focus);
        return true;
    }

    /// <summary>
    /// Mở bảng Visibility/Graphics của view trong khung riêng. Không có khung riêng sẵn sàng thì trả false.
    /// </summary>
    internal static async Task<bool> OpenVgAsync(PlanViewTabUC uc)
    {
        var h = HostOf(uc);
        if (h == null || !h.Ready) return false;
        var js = "(function(){ var v = window.bim4d && window.bim4d.vg; if (!v) return 'Khung đang khởi động, thử lại sau giây lát.'; v.project(" +
            JsonSerializer.Serialize(PlanViewService.ProjectKeyPublic()) +
            "); var r = v.open(" + JsonSerializer.Serialize(uc.Def.Key) + "); return r && r.ok ? '' : ((r && r.reason) || 'Không mở được.'); })()";
        var raw = await h.EvalAsync(js);
        string? msg = null;
        try { msg = raw == null ? null : JsonSerializer.Deserialize<string>(raw); } catch { msg = null; }
        if (!string.IsNullOrEmpty(msg)) BTMessage.Show(msg, MessageInfo.Information,
                MessageButtons.OK, "Visibility/Graphics");
        else { try { h.View?.Focus(); } catch { /* bỏ qua */ } }
        return true;
    }

    /// <summary>Chuyển lệnh từ khung 3D sang mọi khung riêng đang mở.</summary>
    public static void Mirror(string cmd, string? dataJson)
    {
        if (string.IsNullOrEmpty(cmd)) return;
        // With no frames, mirroring does nothing. A model load still schedules a spare after 5 s,
        // but an unload does not.
        if (_hosts.Count == 0)
        {
            // Chưa có khung riêng: mô hình vừa nạp thì hẹn mồi khung chờ sẵn.
            if (RebuildCmds.Contains(cmd) && cmd != "unloadModel")
            {
                EnsureHooked();
                ScheduleSpare(5000);
            }
            return;
        }
        try
        {
            if (MirrorCmds.Contains(cmd))
            {
                // resetColors always sends "{}", whatever data came with it.
                var data = string.IsNullOrEmpty(dataJson) || cmd == "resetColors" ? "{}" : dataJson;
                foreach (var h in Hosts) if (h.Ready) h.ReceiveAsync(cmd, data);
            }
            else if (cmd == "coordFrame")
            {
                // Khung tọa độ đổi: nạp lại mọi khung riêng.
                ForceReloadAll();
            }
            else if (RebuildCmds.Contains(cmd))
            {
                ScheduleRebuild();
                ScheduleSpare(5000);
            }
        }
        catch (Exception) { /* bỏ qua */ }
    }

    /// <summary>Vùng chọn ở khung 3D đổi: chuyển sang các khung riêng.</summary>
    public static void OnPrimarySelection(System.Text.Json.JsonElement msg)
    {
        try { TerrainTaskLinks.NoteSource(null); } catch { /* bỏ qua */ }
        if (_hosts.Count == 0) return;
        try
        {
            var groups = GroupsJson(msg);
            var last = LastJson(msg);
            foreach (var h in Hosts) if (h.Ready) h.ApplySelectionAsync(groups, last);
        }
        catch (Exception) { /* bỏ qua */ }
    }

    /// <summary>
    /// Vùng chọn ở một khung riêng đổi: chuyển sang khung 3D, các khung riêng khác và cửa sổ chính.
    /// </summary>
    internal static void OnSatelliteSelection(LiveViewHost from, System.Text.Json.JsonElement msg)
    {
        try
        {
            var groups = GroupsJson(msg);
            var last = LastJson(msg);
            var core = PrimaryCore;
            if (core != null)
                _ = core.ExecuteScriptAsync(
                    "(window.bim4d && window.bim4d.live) ? (window.bim4d.live.applySelection(" + groups + "," + last + "), true) : null");
            foreach (var h in Hosts)
                if (h.Ready && !ReferenceEquals(h, from)) h.ApplySelectionAsync(groups, last);
            var copy = msg.Clone();
            Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                try { MainWindow.Instance?.LiveHandleSelection(copy); }
                catch (Exception) { /* bỏ qua */ }
            });
        }
        catch (Exception) { /* bỏ qua */ }
    }

    private static string LastJson(System.Text.Json.JsonElement msg)
    {
        if (msg.ValueKind == JsonValueKind.Object
            && msg.TryGetProperty("modelId", out var mid) && mid.ValueKind == JsonValueKind.String
            && msg.TryGetProperty("expressId", out var eid) && eid.ValueKind == JsonValueKind.Number)
            return JsonSerializer.Serialize(new { modelId = mid.GetString(), expressId = eid.GetDouble() });
        return "null";
    }

    private static string GroupsJson(System.Text.Json.JsonElement msg)
    {
        if (msg.ValueKind == JsonValueKind.Object && msg.TryGetProperty("groups", out var g) && g.ValueKind == JsonValueKind.Array)
            return g.GetRawText();
        if (msg.ValueKind == JsonValueKind.Object
            && msg.TryGetProperty("modelId", out var mid) && mid.ValueKind == JsonValueKind.String
            && msg.TryGetProperty("expressId", out var eid) && eid.ValueKind == JsonValueKind.Number)
            return JsonSerializer.Serialize(new[] { new { modelId = mid.GetString(), ids = new[] { eid.GetInt32() } } });
        return "[]";
    }

    // ===================================================================
    //  Timer dùng chung
    // ===================================================================

    private static void Schedule(ref DispatcherTimer? timer, int ms, Action act)
    {
        try
        {
            if (timer == null)
            {
                var t = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(ms) };
                // The timer stops before running, so each Schedule call gives one run. Calling it
                // again before the tick restarts the delay and debounces repeated calls.
                t.Tick += (_, _) => { t.Stop(); try { act(); } catch (Exception) { /* bỏ qua */ } };
                timer = t;
            }
            timer.Stop();
            timer.Interval = TimeSpan.FromMilliseconds(ms);
            timer.Start();
        }
        catch (Exception) { /* bỏ qua */ }
    }

    // ===================================================================
    //  Mặt bằng công trường và địa hình sang khung riêng
    // ===================================================================

    private static void PushSiteAll()
    {
        foreach (var h in Hosts) if (h.Ready) h.PushSiteAsync();
    }

    private static void PushTerrainAll()
    {
        foreach (var h in Hosts) if (h.Ready) h.PushTerrainAsync();
    }

    // ===================================================================
    //  Kho dùng chung (ps.js)
    // ===================================================================

    private static void OnStoreChanged(CoreWebView2? from)
    {
        if (_hosts.Count == 0) return;
        var c0 = PrimaryCore;
        // The frame the change came from is skipped so it doesn't get its own change back. The
        // targets build up until the debounced push.
        if (c0 != null && !ReferenceEquals(c0, from)) _storeTargets.Add(c0);
        foreach (var h in Hosts)
            if (h.Ready && h.Core != null && !ReferenceEquals(h.Core, from)) _storeTargets.Add(h.Core);
        Schedule(ref _storeTimer, 450, PushStoreAll);
    }

    private static async void PushStoreAll()
    {
        // The set is copied and cleared before the awaits, so changes that arrive during the push
        // are kept for the next run.
        var targets = _storeTargets.ToList();
        _storeTargets.Clear();
        var key = PlanViewService.ProjectKeyPublic();
        foreach (var c in targets)
        {
            try { await PlanStore.PushToAsync(c, key); }
            catch (Exception) { /* khung đã đóng */ }
        }
    }

    // ===================================================================
    //  Mô hình ở khung 3D thay đổi
    // ===================================================================

    private static void ScheduleRebuild()
    {
        if (_hosts.Count == 0) return;
        Schedule(ref _rebuildTimer, SnapAfterEnterMs, () => _ = RebuildAsync());
    }

    private static async Task RebuildAsync()
    {
        // A rebuild already running makes this call reschedule itself rather than run at the same
        // time.
        if (_rebuilding) { ScheduleRebuild(); return; }
        _rebuilding = true;
        try
        {
            // Đợi khung 3D nạp xong đã để so đúng mô hình mới.
            var c0 = PrimaryCore;
            // Polls up to 600 × 300 ms, about 3 min, for the main frame to finish loading, then
            // compares model lists.
            for (int wait = 0; wait < 600 && c0 != null; wait++)
            {
                var st = await c0.ExecuteScriptAsync("(window.bim4d && window.bim4d.live) ? window.bim4d.live.state().loading : 0");
                if (st == "0" || string.IsNullOrEmpty(st) || st == "null") break;
                await Task.Delay(300);
            }
            await EnforceCapacityAsync();

            var models = await PrimaryModelsAsync();
            if (models.Count == 0) DropAllSpares("khung 3D không còn mô hình");
            foreach (var h in Hosts)
            {
                // Frames still loading are skipped; they will load the current models anyway.
                if (h.Loading) continue;
                if (!h.Models.SequenceEqual(models) || _forceReload)
                {
                    Log($"Mô hình ở khung 3D đổi: nạp lại khung riêng {h.Tab.LiveKey}");
                    h.Park(false);
                    h.ReloadAsync();
                }
            }
        }
        catch (Exception ex)
        {
            Log("Nạp lại khung riêng lỗi: " + ex.Message);
        }
        finally
        {
            _rebuilding = false;
            // The forced reload is cleared even after a failure, so one forced reload can't repeat
            // on every later rebuild.
            _forceReload = false;
        }
    }

    /// <summary>Bản tin gửi thẳng vào khung chờ sẵn đã làm khung đó lệch khỏi khung 3D; bản tin nạp sau đó phải làm lại cả khung.</summary>
    internal static void ForceReloadAll()
    {
        _forceReload = true;
        ScheduleRebuild();
    }

    /// <summary>Thiết lập hoặc cấu hình máy đổi: bỏ khung chờ sẵn dư, rồi thôi khung riêng nếu vượt số khung cho phép.</summary>
    public static void OnCapacityChanged()
    {
        TrimSpares();
        if (_hosts.Count == 0) return;
        _ = EnforceCapacityAsync();
    }

    private static async Task EnforceCapacityAsync()
    {
        var n = await PrimaryElementCountAsync();
        var tier = HardwareCheckService.Instance.Current.Tier;
        int max = ViewerCapacity.MaxViews(n, tier);
        var live = Hosts.ToList();
        // The main 3D frame counts toward the limit. For example, with max 3 and two frames open,
        // over = 2 + 1 − 3 = 0, so nothing is dropped.
        int over = live.Count + 1 - max;   // +1 cho khung 3D
        // Spares go first, since they hold no user view. Spare re-reads the list, so each round
        // sees the drop just made.
        while (over > 0 && Spare != null)
        {
            DropSpare("số khung cho phép giảm");
            live = Hosts.ToList();
            over = live.Count + 1 - max;
        }
        if (over <= 0) return;
        var why = ViewerCapacity.SizeOf(n) == ModelSizeClass.Large
            ? $"Mô hình nay là mô hình lớn ({n.ToString("N0", ViewerCapacity.Vn)} cấu kiện), dùng 1 khung xem để máy chạy mượt."
            : $"Số khung xem cho phép giảm còn {max}.";
        // Thôi dần từ khung mở sau cùng.
        foreach (var h in live.AsEnumerable().Reverse().Take(over))
            Demote(h, why + " " + h.FallbackNote);
    }

    // ===================================================================
    //  Ngủ / đánh thức
    // ===================================================================

    internal static bool IsAsleep(ILiveTab? uc) => uc != null && _asleep.Contains(uc);

    internal static void HookTab(ILiveTab? uc)
    {
        // Each tab is hooked only once, and spare tabs are never hooked.
        if (uc is not UIElement ui || uc is LiveSpareTab || uc.IsClosed || _visHooks.ContainsKey(uc)) return;
        void onVis(object? _, DependencyPropertyChangedEventArgs __) => OnTabVisibility(uc);
        try { ui.IsVisibleChanged += onVis; }
        catch (Exception) { return; }
        _visHooks[uc] = onVis;
        // A tab hidden when first hooked starts its hidden timer now.
        if (!ui.IsVisible) _hiddenAt[uc] = DateTime.UtcNow;
        EnsureSleepTimers();
    }

    private static void OnTabVisibility(ILiveTab uc)
    {
        if (uc.IsClosed) return;
        if (uc.IsVisible)
        {
            _hiddenAt.Remove(uc);
            HostOf(uc)?.SetLowMemory(false);   // nó hiện lại thì trả RAM
            // Waking is dispatched at Background priority and checks visibility again, so a tab
            // shown only for a moment is not woken.
            if (_asleep.Contains(uc) && HostOf(uc) == null)
                Application.Current?.Dispatcher.BeginInvoke(() => { if (uc.IsVisible) Wake(uc); }, DispatcherPriority.Background);
        }
        else _hiddenAt[uc] = DateTime.UtcNow;
    }

    /// <summary>Tab đóng hẳn thì quên mọi trạng thái ngủ/chụp của nó.</summary>
    internal static void Forget(ILiveTab? uc)
    {
        if (uc == null) return;
        _asleep.Remove(uc);
        _waking.Remove(uc);
        _hiddenAt.Remove(uc);
        _enteredAt.Remove(uc);
        _snaps.Remove(uc);
        _wakeViews.Remove(uc);
        _wakeImgs.Remove(uc);
        _used.Remove(uc);
        if (_visHooks.Remove(uc, out var h) && uc is UIElement ui)
        {
            try { ui.IsVisibleChanged -= h; }
            catch (Exception) { /* tab đã đóng */ }
        }
    }

    private static void EnsureSleepTimers()
    {
        try
        {
            if (_sleepTimer == null)
            {
                _sleepTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(10) };
                _sleepTimer.Tick += (_, _) => SleepTick();
                _sleepTimer.Start();
            }
            if (_snapTimer == null)
            {
                _snapTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(2) };
                _snapTimer.Tick += (_, _) => SnapTick();
                _snapTimer.Start();
            }
        }
        catch (Exception) { /* bỏ qua lần này */ }
    }

    private static void SleepTick()
    {
        try
        {
            var cfg = ViewerCapacity.Config;
            var now = DateTime.UtcNow;
            var hosts = Hosts.Where(h => !h.IsSpare).ToList();

            foreach (var h in hosts)
            {
                var uc = h.Tab;
                if (uc.IsClosed) continue;

                if (uc.IsVisible)
                {
                    _hiddenAt.Remove(uc);
                    h.SetLowMemory(false);
                    continue;
                }
                // A hidden tab with no hidden time only gets a timestamp on this tick; its
                // countdown starts from here.
                if (!_hiddenAt.TryGetValue(uc, out var hidden)) { _hiddenAt[uc] = now; continue; }

                if (cfg.HiddenLowMemSec <= 0 || !h.Ready || h.Loading || h.Adopting) continue;
                if ((now - hidden).TotalSeconds >= cfg.HiddenLowMemSec && !h.LowMemory)
                {
                    h.SetLowMemory(true);
                    Log($"Khung của {uc.LiveKey} bị che hơn {cfg.HiddenLowMemSec} giây: xin giảm RAM");
                }
            }

            TrimSpares();

            // Sleeping is skipped while a sleep or an eviction is running, since both change the
            // frame list.
            if (!cfg.SleepEnabled || _sleepBusy || _evicting) return;

            // The KeepRecent most recently used views never sleep, and at least one is always kept
            // even when the setting is 0 or negative.
            var keep = new HashSet<ILiveTab>(hosts.Where(h => !h.Tab.IsClosed)
                .OrderByDescending(h => UsedAt(h.Tab))
                .Take(Math.Max(1, cfg.KeepRecent))
                .Select(h => h.Tab));

            LiveViewHost? pick = null;
            long pickUsed = long.MaxValue;
            foreach (var h in hosts)
            {
                var uc = h.Tab;
                if (keep.Contains(uc)) continue;
                if (!CanSleep(h)) continue;
                if (!_hiddenAt.TryGetValue(uc, out var hidden)) continue;
                if ((now - hidden).TotalSeconds < cfg.SleepAfterSec) continue;
                var used = UsedAt(uc);
                // Only one view sleeps per ten-second tick: the least recently used one that has
                // been hidden longer than SleepAfterSec.
                if (pick == null || used < pickUsed) { pick = h; pickUsed = used; }
            }
            if (pick != null)
                _ = SleepAsync(pick, $"bị che hơn {Duration(cfg.SleepAfterSec)}, ngoài {cfg.KeepRecent} view dùng gần nhất", false);
        }
        catch (Exception) { /* kệ lần sau */ }
    }

    /// <summary>
    /// For example, 300 gives "5 phút" and 90 gives "90 giây".
    /// </summary>
    private static string Duration(int sec) => sec % 60 == 0 ? $"{sec / 60} phút" : $"{sec} giây";

    private static bool CanSleep(LiveViewHost h)
    {
        if (h.Disposed || h.IsSpare || !h.Ready || h.Loading || h.Adopting) return false;
        var uc = h.Tab;
        if (uc.IsClosed || uc.IsVisible || _asleep.Contains(uc) || ReferenceEquals(uc, _activeContent)) return false;
        if (uc is PlanViewTabUC pv) return !pv.IsEditingView;
        return uc is Persp3DTabUC;
    }

    /// <summary>Ngủ bằng lệnh: không chờ tới cái chu kỳ mười giây.</summary>
    internal static void Sleep(LiveViewHost? h, string why)
    {
        if (h == null) return;
        _recycleTask = SleepAsync(h, why, true);
    }

    private static async Task SleepAsync(LiveViewHost h, string why, bool toSpare)
    {
        var uc = h.Tab;
        if (h.Disposed || h.IsSpare || uc.IsClosed || _asleep.Contains(uc)) return;
        _sleepBusy = true;
        // The view is marked asleep before the first await, so another tick or a Wake call sees it
        // at once and won't start a second sleep.
        _asleep.Add(uc);
        string key = uc.LiveKey;
        try
        {
            // Lưu khung nhìn hiện tại để dựng lại khi thức dậy.
            try
            {
                if (uc is PlanViewTabUC)
                {
                    var raw = await h.EvalAsync("(function(){ try { var P = window.beltarixPlan, A = P && P._api; if (!A || !A.curView || !A.view) return null; return JSON.stringify({ lv: A.view(), v: A.curView() }); } catch (e) { return null; } })()");
                    string? j = null;
                    try { j = raw == null ? null : JsonSerializer.Deserialize<string>(raw); } catch { j = null; }
                    if (!string.IsNullOrEmpty(j)) _wakeViews[uc] = j; else _wakeViews.Remove(uc);
                }
                else if (uc is Persp3DTabUC p3) await p3.SaveBeforeSleepAsync(h);
            }
            catch (Exception ex) { Log("Lưu khung nhìn của " + key + " lỗi: " + ex.Message); }
            // Saving the viewport awaits script in the frame. In the meantime the tab may have
            // closed, shown again, or been given another frame, so every condition is checked
            // again before the frame is released.
            if (h.Disposed || !ReferenceEquals(h.Tab, uc) || uc.IsClosed || uc.IsVisible || h.Loading)
            {
                // Trong lúc lưu, view đã hiện lại hoặc đóng: thôi ngủ.
                _asleep.Remove(uc);
                _wakeViews.Remove(uc);
                return;
            }
            ImageSource? img = null;
            if (_snaps.TryGetValue(uc, out var snap)) img = Decode(snap.Jpeg);
            if (img != null) _wakeImgs[uc] = img; else _wakeImgs.Remove(uc);
            if (uc is Persp3DTabUC)
            {
                var core = h.Core;
                if (core != null) { try { SceneEnv.EnvWIN.Open(core, false, false); } catch { /* bỏ qua */ } }
            }
            // The same clamp as TargetSpares: at most two spares are kept.
            int want = System.Math.Clamp(ViewerCapacity.Config.SpareFrames, 0, 2);
            // Only plan views are recycled as spares. A forced sleep (toSpare) recycles even when
            // enough spares already exist; the periodic sleep only recycles when spares are short.
            if (!_closingAll && uc is PlanViewTabUC && h.Ready && !h.Loading && h.Recycled < MaxRecycle && h.View != null
                && (toSpare || Spares.Count < want))
            {
                uc.DetachLive();
                NotifySleep(uc, img);
                Log($"Cho {key} ngủ ({why}): khung về làm khung chờ sẵn");
                await RecycleAsync(h, new LiveSpareTab(), key);
            }
            else
            {
                _hosts.Remove(h);
                h.Dispose();
                uc.DetachLive();
                NotifySleep(uc, img);
                Log($"Cho {key} ngủ ({why}): trả khung, còn {LiveCount} khung riêng");
                ScheduleSpare(SnapAfterEnterMs);
            }
            _ = LogMemoryLaterAsync($"sau khi cho {key} ngủ", 4000);
        }
        catch (Exception ex)
        {
            Log($"Cho {key} ngủ lỗi: " + ex.Message);
            // If the frame is still attached after a failure, the asleep mark is undone so the
            // view isn't left holding a frame while recorded as asleep.
            if (HostOf(uc) != null) _asleep.Remove(uc);   // khung vẫn còn thì coi như không ngủ
        }
        finally { _sleepBusy = false; }
    }

    private static void NotifySleep(ILiveTab uc, ImageSource? img)
    {
        try
        {
            if (uc is PlanViewTabUC pv) pv.OnSleep(img);
            else if (uc is Persp3DTabUC p3) p3.OnSleep(img);
        }
        catch (Exception) { /* bỏ qua */ }
    }

    /// <summary>Đánh thức view đang ngủ (khi nó hiện lại).</summary>
    internal static void Wake(ILiveTab? uc)
    {
        // _waking.Add returns false when a wake is already running, so two visibility events in a
        // row start only one WakeAsync.
        if (uc == null || uc.IsClosed || !_asleep.Contains(uc) || HostOf(uc) != null || !_waking.Add(uc)) return;
        _ = WakeAsync(uc);
    }

    private static async Task WakeAsync(ILiveTab uc)
    {
        try
        {
            _wakeImgs.TryGetValue(uc, out var img);
            try
            {
                if (uc is PlanViewTabUC pv) pv.OnWaking(img);
                else if (uc is Persp3DTabUC p3) p3.OnWaking(img);
            }
            catch (Exception) { /* bỏ qua */ }
            Log("Đánh thức " + uc.LiveKey);
            bool ok = false;
            try { ok = await CanOpenLiveAsync(uc.LiveKey); }
            catch (Exception ex) { Log($"Đánh thức {uc.LiveKey} lỗi: {ex.Message}"); }
            if (uc.IsClosed || HostOf(uc) != null) return;
            // If CanOpenLiveAsync succeeds it has reserved a frame under this key. The asleep mark
            // is cleared before Attach so Attach takes the reservation path.
            if (ok) { _asleep.Remove(uc); Attach(uc); return; }
            if (uc is PlanViewTabUC pv2)
            {
                _asleep.Remove(uc);
                _wakeImgs.Remove(uc);
                pv2.ClearWake();
                if (pv2.IsVisible) PlanViewService.BorrowViewer(pv2);
                else pv2.ShowNotice("Chưa mở lại được khung xem riêng (đủ số khung cho phép hoặc máy thiếu bộ nhớ).\nBấm vào đây để xem mặt bằng.");
            }
            else if (uc is Persp3DTabUC p3) p3.OnWakeFailed("Chưa mở lại được khung xem riêng (đủ số khung cho phép hoặc máy thiếu bộ nhớ).");
        }
        finally { _waking.Remove(uc); }
    }

    // ===================================================================
    //  Ảnh chụp khung (xem trước khi ngủ và lúc thức dậy)
    // ===================================================================

    private static void ClearWakeImage(ILiveTab? tab)
    {
        if (tab is null || tab is LiveSpareTab) return;
        _enteredAt[tab] = DateTime.UtcNow;
        // Zeroing Tick makes the next snapshot tick capture again even without new input.
        if (_snaps.TryGetValue(tab, out var s)) s.Tick = 0;
        _wakeImgs.Remove(tab);
        try
        {
            if (tab is PlanViewTabUC pv) pv.ClearWake();
            else if (tab is Persp3DTabUC p3) p3.ClearWake();
        }
        catch (Exception) { /* bỏ qua */ }
    }

    /// <summary>Lấy (và xóa) khung nhìn đã lưu lúc view đi ngủ.</summary>
    internal static string? TakeWakeView(ILiveTab? tab)
    {
        // The saved view is removed as it is read, so it restores only once.
        return tab != null && _wakeViews.Remove(tab, out var j) ? j : null;
    }

    private static async void SnapTick()
    {
        if (_snapBusy) return;
        try
        {
            if (!ViewerCapacity.Config.SleepEnabled || !ViewerPerf.AppActive || _hosts.Count == 0) return;
            if (InputIdleMs() < SnapIdleMs) return;             // người dùng đang làm việc thì thôi, chụp lúc khác
            uint tick = LastInputTick();
            var now = DateTime.UtcNow;
            LiveViewHost? pick = null;
            int bestPrio = int.MaxValue;
            foreach (var h in Hosts)
            {
                if (h.IsSpare || !h.Ready || h.Loading || h.Adopting) continue;
                var uc = h.Tab;
                if (uc.IsClosed || !uc.IsVisible || _asleep.Contains(uc)) continue;
                if (!_enteredAt.TryGetValue(uc, out var at) || (now - at).TotalMilliseconds < SnapAfterEnterMs) continue;
                // Only captured while the view shows its own frame and not a borrowed or overlaid
                // one.
                if (uc is PlanViewTabUC pv && !pv.IsLiveShown) continue;      // chỉ chụp khi khung riêng đang hiện
                if (uc is Persp3DTabUC p3 && !p3.IsLiveShown) continue;
                var view = h.View;
                if (view == null || !view.IsVisible || view.ActualWidth < 40 || view.ActualHeight < 40) continue;
                if (_snaps.TryGetValue(uc, out var s))
                {
                    // Tick is the last-input tick saved with the snapshot. If it equals the
                    // current tick, there has been no keyboard or mouse input since the capture,
                    // so the picture can't have changed through the user. ClearWakeImage sets it
                    // to 0 so a view that has just entered a frame gets captured again.
                    if (s.Tick == tick) continue;                            // không có thao tác mới thì không chụp lại
                    if ((now - s.At).TotalMilliseconds < 2000) continue;     // vừa chụp xong
                }
                // The outermost tab is captured before other visible ones; otherwise the first one
                // found is used.
                int prio = ReferenceEquals(uc, _activeContent) ? 0 : 1;  // ưu tiên tab đang ngoài cùng
                if (prio < bestPrio) { bestPrio = prio; pick = h; }
            }
            if (pick == null) return;
            _snapBusy = true;
            var tab = pick.Tab;
            var jpeg = await CaptureAsync(pick);
            if (jpeg != null && !tab.IsClosed && ReferenceEquals(pick.Tab, tab))
                _snaps[tab] = new Snap(jpeg, DateTime.UtcNow, tick);
        }
        catch (Exception) { /* bỏ qua lần này */ }
        finally { _snapBusy = false; }
    }

    private static async Task<byte[]?> CaptureAsync(LiveViewHost h)
    {
        var core = h.Core;
        var view = h.View;
        if (core == null || view == null || h.Disposed
            || !view.IsVisible || view.ActualWidth < 40 || view.ActualHeight < 40)
            return null;
        try
        {
            var ms = new MemoryStream();
            var cap = core.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Jpeg, ms);
            // A capture slower than SnapAfterEnterMs (1.5 s) is dropped. The capture task still
            // finishes on its own, and ms is not used after that.
            if (await Task.WhenAny(cap, Task.Delay(SnapAfterEnterMs)) != cap) return null;
            // Awaited again so a capture error surfaces here and is caught below.
            await cap;
            return ms.Length > 0 ? ms.ToArray() : null;
        }
        catch (Exception) { return null; }
    }

    private static ImageSource? Decode(byte[]? bytes)
    {
        if (bytes == null || bytes.Length == 0) return null;
        try
        {
            var b = new BitmapImage();
            b.BeginInit();
            // OnLoad reads the whole stream during EndInit. Freeze then lets the image be used
            // from any thread and held after this method returns.
            b.CacheOption = BitmapCacheOption.OnLoad;
            b.StreamSource = new MemoryStream(bytes);
            b.EndInit();
            b.Freeze();
            return b;
        }
        catch (Exception) { return null; }
    }

    private static uint LastInputTick()
    {
        try
        {
            var li = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
            return GetLastInputInfo(ref li) ? li.dwTime : 0;
        }
        catch { return 0; }
    }

    // ===================================================================
    //  Khung chờ sẵn: cất đi khi đã nạp xong
    // ===================================================================

    /// <summary>Hẹn cất khung chờ sẵn (ẩn, xin giảm RAM) khi nó đã sẵn sàng.</summary>
    private static void SchedulePark(LiveViewHost h)
    {
        if (h == null || h.Disposed) return;
        _ = ParkWhenWarmAsync(h);
    }

    private static bool ParkBlocked(LiveViewHost h)
        => h.Disposed || !h.IsSpare || h.Loading || h.Adopting || IsReserved(h) || _waiting.ContainsKey(h);

    /// <summary>Chờ <c>bim4d.planMode.warm()</c> hết 'busy' (tối đa khoảng 30 giây) rồi cất khung chờ sẵn.</summary>
    private static async Task ParkWhenWarmAsync(LiveViewHost h)
    {
        try
        {
            // Checks up to 60 times, 700 ms first and then 500 ms each: about 30 s at most. An
            // empty reply keeps waiting, and anything other than "busy" ends the wait.
            for (int i = 0; i < 60; i++)
            {
                await Task.Delay(i == 0 ? 700 : 500);
                if (ParkBlocked(h)) return;
                var st = (await h.EvalAsync("(function(){ try { var pm = window.bim4d && window.bim4d.planMode; return pm && pm.warm ? String(pm.warm()) : 'none'; } catch (e) { return 'none'; } })()") ?? "").Trim('"');
                if (st != "busy" && st.Length > 0) break;
            }
            // The frame may have been claimed or reserved during the wait, so it is only parked if
            // it is still a free spare.
            if (ParkBlocked(h) || h.Parked) return;
            h.Park(true);
            Log($"Cất khung chờ sẵn {h.Id} (ẩn, xin giảm RAM tới khi giao cho view)");
        }
        catch (Exception) { /* bỏ qua */ }
    }

    private static void TrimSpares()
    {
        if (_evicting) return;
        var want = System.Math.Clamp(ViewerCapacity.Config.SpareFrames, 0, 2);
        for (int i = 0; i < 4 && Spares.Count > want; i++)
        {
            var victim = Spares.Where(x => !IsReserved(x) && !_waiting.ContainsKey(x) && !x.Adopting).ToList();
            if (victim.Count == 0) break;
            // A spare still loading is dropped before a ready one. Otherwise the last in the list
            // goes, and reserved or awaited spares are never touched.
            var pick = victim.FirstOrDefault(x => x.Loading || !x.Ready) ?? victim[^1];
            _hosts.Remove(pick);
            Unreserve(pick);
            var sp = pick.Tab as LiveSpareTab;
            pick.Dispose();
            sp?.Close();
            Log($"Bỏ khung chờ sẵn {pick.Id}: thiết lập giữ {want} khung chờ sẵn");
        }
        // Topping up only happens while some frame exists, so it doesn't start loading spares when
        // nothing is open.
        if (Spares.Count < want && _hosts.Count > 0) ScheduleSpare(SnapAfterEnterMs);
    }

    // ===================================================================
    //  RAM
    // ===================================================================

    /// <summary>Báo cáo RAM của các tiến trình WebView2, theo từng khung; chuỗi rỗng khi không lấy được.</summary>
    internal static async Task<string> MemoryReportAsync()
    {
        try
        {
            var c0 = PrimaryCore;
            var env = c0?.Environment
                ?? Hosts.Select(h => h.Core?.Environment).FirstOrDefault(e => e != null);
            if (env == null) return "";
            var names = new Dictionary<uint, string>();
            try { if (c0 != null) names[c0.FrameId] = "3D View"; } catch { /* bỏ qua */ }
            foreach (var h in Hosts)
            {
                try
                {
                    if (h.Core == null) continue;
                    names[h.Core.FrameId] = h.IsSpare ? "khung chờ sẵn" + (h.Parked ? " (đã cất)" : "") : TitleOf(h.Tab) + (h.LowMemory ? " (giảm RAM)" : "");
                }
                catch { /* bỏ qua */ }
            }
            var infos = await env.GetProcessExtendedInfosAsync();
            var parts = new List<string>();
            long sharedMb = 0, otherMb = 0;
            foreach (var ix in infos)
            {
                var p = ix.ProcessInfo;
                long wsMb = WorkingSetMb(p.ProcessId);
                if (wsMb <= 0) continue;
                // The GPU process serves all frames, so its memory is reported once as shared and
                // not given to any one view.
                if (p.Kind == CoreWebView2ProcessKind.Gpu) { sharedMb += wsMb; continue; }
                if (p.Kind != CoreWebView2ProcessKind.Renderer) { otherMb += wsMb; continue; }
                string? tag = null;
                try
                {
                    // A renderer process can host several frames, and their names are joined with
                    // " + ".
                    foreach (var fr in ix.AssociatedFrameInfos)
                        if (names.TryGetValue(fr.FrameId, out var nm)) tag = tag == null ? nm : tag + " + " + nm;
                }
                catch { /* tiến trình đã đóng */ }
                if (tag == null) { otherMb += wsMb; continue; }
                parts.Add(tag + " " + wsMb.ToString("N0", ViewerCapacity.Vn) + " MB");
            }
            if (sharedMb > 0) parts.Add("đồ họa dùng chung " + sharedMb.ToString("N0", ViewerCapacity.Vn) + " MB");
            if (otherMb > 0) parts.Add("tiến trình phụ " + otherMb.ToString("N0", ViewerCapacity.Vn) + " MB");
            int asleep = _asleep.Count(x => !x.IsClosed);
            var s = string.Join("; ", parts);
            if (asleep > 0) s += (s.Length > 0 ? ". " : "") + asleep + " view đang ngủ (không tốn khung)";
            return s;
        }
        catch (Exception) { return ""; }
    }

    private static long WorkingSetMb(int pid)
    {
        // 1048576 bytes per MB, rounded down; a process that has ended reports 0 and is skipped.
        try { using var p = Process.GetProcessById(pid); return p.WorkingSet64 / 1048576; }
        catch { return 0; }
    }

    /// <summary>Ghi báo cáo RAM vào nhật ký sau <paramref name="ms"/> mili giây.</summary>
    private static async Task LogMemoryLaterAsync(string when, int ms)
    {
        try
        {
            await Task.Delay(ms);
            var m = await MemoryReportAsync();
            if (!string.IsNullOrEmpty(m)) HardwareCheckService.Log("Khung riêng: RAM " + when + ": " + m);
        }
        catch (Exception) { /* bỏ qua */ }
    }

    private sealed class Snap
    {
        public Snap(byte[] jpeg, DateTime at, uint tick)
        {
            Jpeg = jpeg;
            At = at;
            Tick = tick;
        }

        public byte[] Jpeg { get; }
        public DateTime At { get; }
        public uint Tick { get; set; }
    }

    private struct LASTINPUTINFO
    {
        public uint cbSize;
        public uint dwTime;
    }
}
