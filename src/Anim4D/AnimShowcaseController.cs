using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using GalvoFen.Models;
using GalvoFen.Services;
using GalvoFen.Sets;
using GalvoFen.TimeLiner;

namespace GalvoFen.Anim4D;

/// <summary>
/// Điều phối showcase (trình diễn cảnh 3D): đồng hồ sim đi TỚI (FindNext),
/// bỏ qua thời gian chết, giữ ngày neo đúng 1 cảnh, rồi trao Viewer4D diễn hết
/// cảnh. Chỉ chạy qua timer sim — đổi giờ bằng tay thì không kích hoạt (DSD).
/// </summary>
public sealed class AnimShowcaseController
{
    private static readonly Lazy<AnimShowcaseController> _instance =
        new(() => new AnimShowcaseController());
    public static AnimShowcaseController Instance => _instance.Value;

    private sealed class Cache
    {
        public List<Bim4dAnimInsertEntity> Rows = new();
        public Dictionary<string, (string Name, double Duration, string BaseLevel)> Scenes = new();
    }

    private readonly Dictionary<string, Cache> _cache = new();
    private WeakReference<EstimateDbContext>? _cacheDb;
    private int _version;
    public int Version => _version;

    private TimeLinerVM? _vm;
    private AnimInsertInfo? _active;
    private TaskCompletionSource<bool>? _doneTcs;
    private int _runSeq;
    private bool _activeFromTimer;
    private int _activeToken;          // seq của lượt play hiện tại, gắn vào viewer
    private long _lastBeat;            // TickCount64 mốc progress/bắt đầu phát gần nhất
    private const int SilentMs = 5000; // đứng im lâu hơn → coi viewer câm
    private DateTime _playedAt = DateTime.MinValue;
    private readonly HashSet<string> _played = new();

    private AnimShowcaseController()
    {
        try { ProjectContext.CurrentChanged += (_, _) => Reset(); } catch { }
    }

    /// <summary>Bump khi animation đổi tên/tăng số — nhãn mốc refresh.</summary>
    public void Invalidate(string? definitionId = null)
    {
        if (string.IsNullOrEmpty(definitionId)) _cache.Clear();
        else _cache.Remove(definitionId);
        _version++;
        try { Controls.GanttCanvas.NotifyAnimMarksChanged(); } catch { }
    }

    private Cache GetCache(string definitionId)
    {
        var db = AnimSceneStore.TryGetDb();
        if (db == null) return new Cache();
        // A different or collected database context invalidates every cached definition, and the
        // version bump refreshes marker labels.
        if (_cacheDb == null || !_cacheDb.TryGetTarget(out var prev) || prev != db)
        { _cache.Clear(); _cacheDb = new WeakReference<EstimateDbContext>(db); _version++; }
        if (_cache.TryGetValue(definitionId, out var cached)) return cached;

        var c = new Cache();
        try
        {
            var repo = new AnimationRepository(db);
            c.Rows = repo.LoadInserts(definitionId);
            foreach (var sceneId in c.Rows.Select(r => r.SceneId).Distinct())
            {
                var se = repo.LoadScene(sceneId);
                if (se == null) continue;
                var doc = AnimSceneDoc.Parse(se.Json);
                c.Scenes[sceneId] = (se.Name, doc.Duration, doc.BaseLevel);
            }
        }
        catch (Exception) { }
        _cache[definitionId] = c;
        return c;
    }

    /// <summary>Chương trình chèn của animation đang bám tiến độ, idx thấp trước.</summary>
    public List<AnimInsertInfo> GetInserts(TimeLinerVM vm)
    {
        var list = new List<AnimInsertInfo>();
        if (vm == null || string.IsNullOrEmpty(vm.DefinitionId)) return list;
        var c = GetCache(vm.DefinitionId);
        if (c.Rows.Count == 0) return list;

        var tasks = new Dictionary<string, GanttTask>();
        foreach (var t in vm.Project.Tasks)
            if (!string.IsNullOrEmpty(t.Id)) tasks[t.Id] = t;

        foreach (var r in c.Rows)
        {
            // Rows whose task or scene no longer exists are skipped instead of failing.
            if (!tasks.TryGetValue(r.TaskId, out var t)) continue;
            if (!c.Scenes.TryGetValue(r.SceneId, out var sc)) continue;
            var s = t.Start;
            // A finish earlier than the start collapses the span to the start date.
            var e = t.Finish < t.Start ? t.Start : t.Finish;
            AnimLevelResolution res;
            try { res = AnimLevelService.Resolve(r.AnchorType, r.AnchorLevel, sc.BaseLevel, t); }
            catch (Exception) { res = new AnimLevelResolution(); }
            list.Add(new AnimInsertInfo
            {
                Row = r, TaskName = t.Name ?? "", SceneName = sc.Name, SceneDuration = sc.Duration,
                Start = s, End = e, At = InsertDate(r, s, e),
                SceneBaseLevel = sc.BaseLevel, Level = res, TaskRef = t,
            });
        }
        return list;
    }

    public static DateTime InsertDate(Bim4dAnimInsertEntity r, DateTime s, DateTime e)
    {
        // Percent is clamped to 0–100; e.g. a 10-day task at 30 % inserts 3 days after start.
        // Unknown values fall back to the start.
        double days = (e - s).TotalDays;
        return (AnimInsertAt)r.InsertAt switch
        {
            AnimInsertAt.Middle => s.AddDays(days / 2),
            AnimInsertAt.End => e,
            AnimInsertAt.Percent => s.AddDays(days * Math.Clamp(r.InsertPercent, 0, 100) / 100.0),
            _ => s,
        };
    }

    public bool IsHolding(TimeLinerVM vm) => _active != null && ReferenceEquals(_vm, vm);
    public bool IsHoldingAny => _active != null;
    public AnimInsertInfo? Active => _active;
    public event Action<AnimInsertInfo?>? ActiveChanged;

    /// <summary>
    /// Mốc trình diễn gần nhất của vm nằm giữa (from, to]. Ngày bằng from chỉ
    /// lấy khi from ≠ _playedAt (vừa neo xong phải bỏ qua ngày đó — DSD 9.4);
    /// mỗi mốc chỉ 1 lần.
    /// </summary>
    public AnimInsertInfo? FindNext(TimeLinerVM vm, DateTime from, DateTime to, bool inclusiveFrom)
    {
        if (vm == null || to < from) return null;
        // Mốc chỉ trình diễn khi show chính đang xem animation đó; show con
        // (đồng bộ khác filter) không kích hoạt — RunAsync cũng chặn vm không sống.
        if (!string.IsNullOrEmpty(vm.DefinitionId) &&
            !ReferenceEquals(TimeLinerVM.TryGetLive(vm.DefinitionId), vm)) return null;
        // The played set only covers the date it was filled for, so any other starting date starts
        // with an empty set.
        if (_playedAt != from) _played.Clear();
        AnimInsertInfo? best = null;
        foreach (var i in GetInserts(vm))
        {
            if (i.Mode != AnimTimeMode.Showcase) continue;
            // A marker exactly at from is eligible again only if it has not played yet, and only
            // when the caller asks for from to be inclusive or another marker at that same date
            // has already played.
            var again = i.At == from && (inclusiveFrom || _played.Count > 0) && !_played.Contains(i.Id);
            if (i.At <= from && !again) continue;
            if (i.At > to) continue;
            // The earliest date wins; on equal dates the lower OrderIndex plays first.
            if (best == null || i.At < best.At || (i.At == best.At && i.Row.OrderIndex < best.Row.OrderIndex))
                best = i;
        }
        return best;
    }

    /// <summary>Task đang bị cảnh 3D che — single source cho FilterHidden.</summary>
    public HashSet<string>? HiddenTaskIds(TimeLinerVM vm, DateTime simDate)
    {
        HashSet<string>? set = null;
        if (_active != null && ReferenceEquals(_vm, vm) && _active.Row.HideTaskElements)
            (set ??= new HashSet<string>()).Add(_active.TaskId);
        foreach (var i in GetInserts(vm))
            if (i.Mode != AnimTimeMode.Showcase && i.Row.HideTaskElements
                && simDate >= i.Start && simDate <= i.End)
                (set ??= new HashSet<string>()).Add(i.TaskId);
        return set;
    }

    /// <summary>Bắt đầu trình diễn một mốc. fromTimer=true chỉ khi timer sim đi tới gọi.</summary>
    public void Begin(TimeLinerVM vm, AnimInsertInfo ins)
        => RunAsync(vm, ins, () => !vm.IsSimPlaying, fromTimer: true);

    /// <summary>Chạy một mốc showcase (vận hành của nút/ô Test hoặc chuỗi Begin).</summary>
    public async Task<bool> RunAsync(TimeLinerVM vm, AnimInsertInfo ins,
        Func<bool>? cancelled = null, bool fromTimer = false)
    {
        if (vm == null || ins == null) return false;
        // Only one marker is active at a time, so a previous run is finished as failed before this
        // one takes over.
        if (_active != null) Finish(false);
        // Each run takes a fresh sequence number; every check against _runSeq below lets a newer
        // run or a Reset orphan this one without touching the newer state.
        var seq = ++_runSeq;
        _vm = vm; _active = ins; _activeToken = seq; _activeFromTimer = fromTimer;
        // Markers sharing a date share one played set, so a second marker at the same date does
        // not clear the first.
        if (_playedAt != ins.At) { _played.Clear(); _playedAt = ins.At; }
        _played.Add(ins.Id);
        // Continuations run asynchronously so TrySetResult called from viewer callbacks does not
        // resume this loop inline.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _doneTcs = tcs;
        ActiveChanged?.Invoke(ins);
        var ok = false;
        try
        {
            // The sim date is pinned to the marker date before playing so the 4D view shows that
            // moment.
            vm.SimDate = ins.At;
            vm.Refresh4dNow();
            // giữ đồng hồ proxy ngừng để tick chen vào không phát cảnh khác
            AnimationService.Instance.OnSimClock(vm.SimDate, vm.SimSpeed, vm.IsSimPlaying, true, vm);
            // Test viewer4d vừa đóng là đang dispose kiến tạo host; đợi nó xong RỒI
            // mới gọi ShowcaseStartAsync (nó OPM + OpenM riêng — gọi song song vài
            // trăm mili là cả hai tranh đua, con phát cảnh sau làm con trước 0Byte).
            var dsw = Stopwatch.StartNew();
            await Task.Delay(80); // nhường: host Test vừa dispose, cửa sổ test chưa kịp CreateCanvasHostAsync
            while (dsw.ElapsedMilliseconds < 3000 && _runSeq == seq)
            {
                if (!await CameraAnimationService.Instance.IsViewer4DBusyAsync()) break;
                await Task.Delay(40);
            }
            // A newer run, a completion already signalled, or a cancel while waiting for the
            // viewer ends this run before anything starts to play.
            if (_runSeq != seq || tcs.Task.IsCompleted || (cancelled?.Invoke() ?? false)) return false;

            _lastBeat = Environment.TickCount64;
            // CHỈ set file+viết hẹn giờ (~400ms, dưới timer 3s) — viewer tiến độ tự
            // phát; vòng dưới chỉ ngủ-hỏi, không kẹt gọi C# khi đang trình diễn.
            if (!await AnimationService.Instance.ShowcaseStartAsync(ins.Id, seq)) return false;

            // A stored speed of zero or below counts as 1, and anything under 0.1 is raised to 0.1
            // so the division stays finite.
            var spd = Math.Max(0.1, ins.Row.Speed <= 0 ? 1 : ins.Row.Speed);
            // Expected run time is the scene length over speed plus 20 s of slack, capped at 30
            // minutes; e.g. a 40 s scene at speed 2 gives 20 s + 20 s = 40 000 ms.
            var maxMs = (int)Math.Min(30 * 60_000, ins.SceneDuration / spd * 1000.0 + 20_000);
            // Absolute ceiling, reached even while progress keeps arriving; 40 000 ms gives 40 000
            // × 3 + 60 000 = 180 000 ms.
            var hardMs = maxMs * 3L + 60_000;
            var sw = Stopwatch.StartNew();
            _lastBeat = Environment.TickCount64; // đếm timeout từ lúc viewer thật sự phát
            while (!tcs.Task.IsCompleted && _runSeq == seq)
            {
                if (cancelled?.Invoke() ?? false)
                {
                    await AnimationService.Instance.ShowcaseStopAsync();
                    return false;
                }
                if (sw.ElapsedMilliseconds > maxMs)
                {
                    // Timeout không còn kill play đang SỐNG — diễn lâu hơn maxMs
                    // (load, cảnh dài) vẫn được diễn hết, chỉ dừng khi câm thật.
                    // hardMs giữ trần an toàn (đồng hồ sim có thể dừng mà không huỷ
                    // RunAsync ⇒ nếu không có trần, tcs treo đến khi rời TimeLiner).
                    if (Environment.TickCount64 - _lastBeat > SilentMs || sw.ElapsedMilliseconds > hardMs)
                    {
                        await AnimationService.Instance.ShowcaseStopAsync();
                        return false;
                    }
                }
                // Wakes at once when the viewer reports done, otherwise every 100 ms to recheck
                // cancel and timeouts.
                await Task.WhenAny(tcs.Task, Task.Delay(100));
            }
            ok = tcs.Task.IsCompleted && tcs.Task.Result;
            return ok;
        }
        catch (Exception)
        {
            // Stops the viewer only if no newer run has taken over since.
            if (_runSeq == seq) _ = AnimationService.Instance.ShowcaseStopAsync();
            return false;
        }
        finally
        {
            // A newer run or a Reset already owns the state, so only the run that still matches
            // finishes it.
            if (_runSeq == seq) Finish(ok);
        }
    }

    internal void OnViewerDone(string id, bool cancelled, int token)
    {
        // Ignores reports for another marker or for an earlier run's token.
        if (_active == null || _active.Id != id || token != _activeToken) return;
        _doneTcs?.TrySetResult(!cancelled);
    }

    /// <summary>JS báo progress của lượt → nhịp "viewer còn sống" cho timeout câm.</summary>
    internal void OnViewerProgress(string id, int token)
    {
        if (_active == null || _active.Id != id) return;
        // A token of zero is accepted as belonging to the current run.
        if (token != 0 && token != _activeToken) return;   // báo muộn của lượt trước
        _lastBeat = Environment.TickCount64;
    }

    /// <summary>Web dispose (đổi tab ...) giữa lượt — chỉ thả đợi, RunAsync tự timeout dọn proxy.</summary>
    internal void OnViewerLost()
    {
        if (_active == null) return;
        _doneTcs?.TrySetResult(false);
    }

    /// <summary>Huỷ trình diễn hiện tại (vd đổi show, chọn animation khác) — thả đợi RunAsync.</summary>
    public void Reset()
    {
        var disp = Application.Current?.Dispatcher; // Dispose ở Main thread có thể muộn → app đã đóng
        // Callers may be on another thread, so the reset is re-posted to the UI dispatcher;
        // without a dispatcher it runs in place.
        if (disp != null && !disp.CheckAccess()) { _ = disp.BeginInvoke(new Action(Reset)); return; }
        var wasActive = _active;
        // Bumping the sequence makes any RunAsync in flight stop at its next check and skip its
        // own Finish.
        _runSeq++;
        _active = null; _vm = null;
        _doneTcs?.TrySetResult(false); _doneTcs = null;
        _played.Clear(); _playedAt = DateTime.MinValue;
        // The cache and version are dropped so markers reload for the new project.
        _cache.Clear(); _cacheDb = null; _version++;
        if (wasActive != null)
        {
            _ = AnimationService.Instance.ShowcaseStopAsync();
            try { ActiveChanged?.Invoke(null); } catch { }
        }
    }

    /// <summary>
    /// Lùi sim không huỷ trình diễn (tua/geo=recover_ esm=seek). Chỉ BỎ phần
    /// còn lại khi chính lượt BẮT ĐẦU TỪ TIMER — lượt vận hành tay (test/thử)
    /// chia _played với timer, nên bỏ chỉ clear _played lúc đó: mốc vẫn còn
    /// chỗ đi tới và timer sẽ phát nó hai lần sau khi đã trình diễn.
    /// </summary>
    public void Cancel(TimeLinerVM vm)
    {
        if (_active == null || !ReferenceEquals(_vm, vm) || !_activeFromTimer) return;
        // The marker is removed from the played set so moving forward again can replay it.
        _played.Remove(_active.Id);
        _ = AnimationService.Instance.ShowcaseStopAsync();
        // Orphans the running RunAsync so its finally does not call Finish a second time.
        _runSeq++;
        Finish(false);
    }

    private void Finish(bool ok)
    {
        var vm = _vm; var wasActive = _active;
        _active = null;
        _doneTcs?.TrySetResult(ok);
        _doneTcs = null;
        if (wasActive == null) return;
        try
        {
            vm?.Refresh4dNow();
            if (vm != null) AnimationService.Instance.OnSimClock(vm.SimDate, vm.SimSpeed, vm.IsSimPlaying, true, vm);
        }
        catch (Exception) { }
        // _vm is kept only if a handler run during the refresh started a new marker.
        if (_active == null) _vm = null;
        ActiveChanged?.Invoke(null);
    }
}

public sealed class AnimInsertInfo
{
    public Bim4dAnimInsertEntity Row { get; init; } = new();
    public string Id => Row.Id;
    public string TaskId => Row.TaskId;
    public string TaskName { get; init; } = "";
    public string SceneId => Row.SceneId;
    public string SceneName { get; init; } = "";
    public AnimTimeMode Mode => (AnimTimeMode)Row.Mode;
    public double SceneDuration { get; init; }
    public DateTime Start { get; init; }
    public DateTime End { get; init; }
    public DateTime At { get; init; }
    public string? SceneBaseLevel { get; init; }
    public AnimLevelResolution Level { get; init; } = new();
    /// <summary>Chênh cao (m) đối tượng ĐƯỢC neo so với tầng neo — chỉ ghi SỐ ĐO.</summary>
    public double LevelDz => Level.Ok ? Level.Dz : 0;
    public GanttTask? TaskRef { get; init; }
}
