using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using GalvoFen.Anim4D;
using GalvoFen.Evnovik;
using GalvoFen.Models;
using GalvoFen.Services;
using GalvoFen.Terrain;
using GalvoFen.TimeLiner;

namespace GalvoFen.Phasing;

/// <summary>
/// Đầu nguồn: <see cref="PhaseElementOverride"/> trên cấu kiện. Đây là nơi người dùng gán giai đoạn;
/// từ đó phát ra liên kết công tác TimeLiner để lịch 4D phản ánh tiến độ.
/// </summary>
/// <remarks>
/// Hai chiều:
///  - Gán cấu kiện → giai đoạn (<see cref="Request"/>): gắn khoá cấu kiện vào công tác Construct/Demolish
///    của giai đoạn (công tác neo sẵn hoặc công tác tự tạo theo dải ngày giai đoạn).
///  - Gỡ cấu kiện: dùng ảnh chụp <see cref="PhaseSettings.SyncOwned"/> để chỉ gỡ những link do đồng bộ đã ghi.
///
/// Công tác tự tạo có Id bắt đầu <c>ph:</c>.
/// </remarks>
public static class PhaseTaskSync
{
    /// <summary>Id hợp lệ của mọi công tác tự tạo từ giai đoạn: bắt đầu bằng tiền tố này.</summary>
    public const string IdPrefix = "ph:";

    /// <summary>Công tác-nhóm <c>Giai đoạn</c> chứa các công tác tự tạo.</summary>
    public const string GroupId = "ph:group";

    /// <summary>Công tác tự tạo cho cấu kiện gán giai đoạn hiện trạng.</summary>
    public const string ExistingTaskId = "ph:existing";

    public const string GroupName = "Giai đoạn";

    /// <summary>Ghi chú đóng dấu công tác tự tạo.</summary>
    private const string AutoNote =
        "Tự tạo từ giai đoạn gán ở Properties (đồng bộ Attach). Ngày và cấu kiện do giai đoạn quyết định, sửa ở đây sẽ bị đồng bộ ghi lại.";

    /// <summary>Mức WBS tối đa.</summary>
    private const int MaxLevel = 10;

    /// <summary>Hậu tố vai trò (dựng/phá dỡ) gắn vào khoá địa hình.</summary>
    private const string InTag = "|in";
    private const string OutTag = "|out";

    private static bool _wired;
    private static bool _running;
    private static bool _suppress;

    /// <summary>Gộp nhiều sự kiện đổi giai đoạn trong một lượt gõ phím thành MỘT lần đồng bộ.</summary>
    private static DispatcherTimer? _timer;

    public enum KeyKind
    {
        Ifc = 0,
        Site = 1,
        Terrain = 2,
        Other = 3,
        Element = 4,
    }

    /// <summary>Công tác tự tạo (gồm cả nhóm <c>ph:group</c>)?</summary>
    public static bool IsAutoId(string? id)
        => !string.IsNullOrEmpty(id) && id!.StartsWith(IdPrefix, StringComparison.Ordinal);

    public static bool IsAuto(GanttTask? t) => t is not null && IsAutoId(t.Id);

    /// <summary>Khoá cấu kiện thuộc loại nào? Số ⇒ STEP id IFC; còn lại là khoá quản lý cục bộ.</summary>
    public static KeyKind KindOf(string? key)
    {
        if (string.IsNullOrEmpty(key)) return KeyKind.Other;
        // Any integer is taken as an IFC STEP id, and this check runs before the prefix checks.
        if (int.TryParse(key, NumberStyles.Integer, CultureInfo.InvariantCulture, out _)) return KeyKind.Ifc;
        if (key!.StartsWith("site:", StringComparison.Ordinal) || key.StartsWith("route:", StringComparison.Ordinal)
            || key.StartsWith("road:", StringComparison.Ordinal))
            return KeyKind.Site;
        if (TerrainTaskLinks.IsPartKey(key) || key.StartsWith("pit:", StringComparison.Ordinal))
            return KeyKind.Terrain;
        if (ElementTaskLinks.IsKey(key)) return KeyKind.Element;
        return KeyKind.Other;
    }

    /// <summary>
    /// Khoá cấu kiện thư viện đang gắn vào từng công tác (nạp theo lần đồng bộ). Lỗi nạp thì bỏ qua,
    /// phần còn lại vẫn đồng bộ.
    /// </summary>
    private static Dictionary<string, HashSet<string>> ElementLinked(string defId)
    {
        var map = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        try
        {
            foreach (var kv in ElementTaskLinks.KeysByTask(defId))
                foreach (var key in kv.Value)
                {
                    if (!map.TryGetValue(key, out var ids)) map[key] = ids = new HashSet<string>(StringComparer.Ordinal);
                    ids.Add(kv.Key);
                }
        }
        catch (Exception) { /* không có dữ liệu thì coi như chưa gắn gì */ }
        return map;
    }

    /// <summary>Tách khoá-cùng-vai-trò về dạng gốc; <c>false</c> nếu không phải khoá đồng bộ.</summary>
    private static bool SplitRole(string keyRole, out string key, out bool isOut)
    {
        key = keyRole;
        isOut = false;
        if (keyRole.EndsWith(OutTag, StringComparison.Ordinal))
        {
            key = keyRole[..^OutTag.Length];
            isOut = true;
            return true;
        }
        if (keyRole.EndsWith(InTag, StringComparison.Ordinal))
        {
            key = keyRole[..^InTag.Length];
            return true;
        }
        return false;
    }

    /// <summary>Tách cừ/hố (<see cref="KeyKind.Terrain"/>) thành từng mục đồng bộ theo thực thể và vai trò.</summary>
    private static List<TerrainTaskLinks.SyncItem> TerrainItems(IEnumerable<string> owned,
        Dictionary<string, (string EntityKey, bool IsOut, string TaskId)>? want)
    {
        // Ảnh toàn bộ ghi chép đang sở hữu (cả hai chiều): chỗ nào có khóa mà không còn muốn ⇒ bỏ.
        var known = new Dictionary<(string, bool), HashSet<string>>();
        foreach (var own in owned)
            if (SplitOwned(own, out var t, out var k) && KindOf(k) == KeyKind.Terrain && SplitRole(k, out var key, out var o))
            {
                if (!known.TryGetValue((key, o), out var ks)) known[(key, o)] = ks = new HashSet<string>(StringComparer.Ordinal);
                ks.Add(t);
            }

        var result = new List<TerrainTaskLinks.SyncItem>();
        var taken = new HashSet<(string, bool)>();
        // Each entity and role pair gets one item even when several wants map to it. Owned links
        // to any other task become items to detach.
        foreach (var (entityKey, isOut, task) in want?.Values ?? Enumerable.Empty<(string EntityKey, bool IsOut, string TaskId)>())
        {
            if (!taken.Add((entityKey, isOut))) continue;
            known.TryGetValue((entityKey, isOut), out var ks);
            result.Add(new TerrainTaskLinks.SyncItem(entityKey, isOut, task,
                ks?.Contains(task) == true,
                ks is null ? [] : ks.Where(x => x != task).ToList()));
        }
        // Owned entity and role pairs with no want left get a null target, which means detach
        // everything the sync wrote for them.
        foreach (var ((entityKey, isOut), ks) in known)
            if (!taken.Contains((entityKey, isOut)))
                result.Add(new TerrainTaskLinks.SyncItem(entityKey, isOut, null, false, ks.ToList()));
        return result;
    }

    public static void EnsureWired()
    {
        // Subscribes only once per process. Sources that cannot be reached are skipped without
        // stopping the others.
        if (_wired) return;
        _wired = true;
        PhaseService.Instance.Changed += () => Request();
        try { Bim5dIntegrationHub.Instance.CostsRecomputed += (_, _) => Request(); }
        catch (Exception) { }
        try { SiteLayoutService.Instance.Pushed += () => Request(); }
        catch (Exception) { }
    }

    /// <summary>Xếp lịch đồng bộ (gộp). Gọi ở mọi nơi giai đoạn đổi: gán, đổi thứ tự, đổi dải ngày.</summary>
    public static void Request()
    {
        // Saves made by this class raise PhaseService.Changed. The suppress flag keeps such a save
        // from scheduling another run.
        if (_suppress) return;
        // Giai đoạn đổi ngoài UI thread ⇒ đẩy về UI thread.
        var disp = Application.Current?.Dispatcher;
        if (disp is null) return;
        // Runs again on the UI thread, since the timer and the project model belong to the UI
        // dispatcher.
        if (!disp.CheckAccess()) { disp.BeginInvoke(Request); return; }
        try { if (!PhaseService.Instance.HasProject || !PhaseService.Instance.Store.Settings.SyncAttach) return; }
        catch { return; }
        _timer ??= new DispatcherTimer(DispatcherPriority.Background, disp)
        { Interval = TimeSpan.FromMilliseconds(400) };
        // Removing the handler before adding it keeps exactly one Tick handler however often this
        // is called.
        _timer.Tick -= OnTick;
        _timer.Tick += OnTick;
        // Stop and then Start restarts the 400 ms wait, so a burst of changes ends in one run
        // after the last one.
        _timer.Stop();
        _timer.Start();
    }

    private static void OnTick(object? sender, EventArgs e)
    {
        // A one-shot timer: stopped before the run so it does not tick again.
        _timer?.Stop();
        try
        {
            var note = Run();
            if (!string.IsNullOrEmpty(note)) Bim3dUndoService.Report(note);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Bật/tắt chiều gán. Tắt thì gỡ những gì đồng bộ đã ghi (xoá <see cref="PhaseSettings.SyncOwned"/>,
    /// bỏ cột/liên kết do đồng bộ ghi, gỡ công tác tự tạo).
    /// </summary>
    public static string SetEnabled(bool on)
    {
        var svc = PhaseService.Instance;
        if (!svc.HasProject) return "Chưa mở dự án.";
        if (svc.Store.Settings.SyncAttach == on) return "";
        svc.Store.Settings.SyncAttach = on;
        // The flag is set straight around the save so the settings change does not start a queued
        // run on top of this direct call.
        _suppress = true;
        try { svc.Save(); } finally { _suppress = false; }
        if (on)
        {
            var note = Run();
            return string.IsNullOrEmpty(note) ? "Đã bật đồng bộ Attach TimeLiner: gán giai đoạn ở Properties là Attach vào công tác của giai đoạn." : note;
        }
        return Disable();
    }

    /// <summary>Xoá mọi thứ chiều gán đã đẻ: công tác tự tạo, cột <c>IfcGuids</c> do giai đoạn ghi, liên kết do giai đoạn ghi.</summary>
    private static string Disable()
    {
        var svc = PhaseService.Instance;
        var master = svc.Store.Settings;
        var defId = svc.MasterDefinitionId();
        if (defId is null)
        {
            // Mất TimeLiner thì chỉ xoá bản ghi nội bộ.
            master.SyncOwned.Clear();
            SaveQuiet(svc);
            return "Đã tắt đồng bộ Attach TimeLiner.";
        }

        var project = svc.MasterProject(out var live);
        if (project is null)
        {
            master.SyncOwned.Clear();
            SaveQuiet(svc);
            return "Đã tắt đồng bộ Attach TimeLiner.";
        }

        var tasks = TaskMap(project);
        var changed = new HashSet<GanttTask>();
        var siteClear = new List<SiteTaskLinks.SyncItem>();
        var elemClear = new List<ElementTaskLinks.SyncItem>();
        var stripped = 0;
        foreach (var own in master.SyncOwned)
        {
            if (!SplitOwned(own, out var taskId, out var key)) continue;
            if (KindOf(key) == KeyKind.Site) { siteClear.Add(new SiteTaskLinks.SyncItem(key, null, [taskId])); continue; }
            if (KindOf(key) == KeyKind.Element) { elemClear.Add(new ElementTaskLinks.SyncItem(key, null, [taskId])); continue; }
            // Only IFC keys are stored in LinkedIfcIds; site and element keys are detached through
            // their own link services above.
            if (KindOf(key) != KeyKind.Ifc) continue; // khoá cục bộ (site:/pit:) không ghi vào cột Attach 3D
            if (!tasks.TryGetValue(taskId, out var t)) continue;
            if (!t.LinkedIfcIds.Remove(key)) continue;
            changed.Add(t);
            stripped++;
        }

        // Terrain detach items have to be built before SyncOwned is cleared, because they are read
        // from it.
        var terrainClear = TerrainItems(master.SyncOwned, null);
        master.SyncOwned.Clear();
        var gone = RemoveAutoTasks(project);
        if (changed.Count > 0 || gone > 0) Commit(project, live, defId, changed);
        var siteStripped = siteClear.Count > 0 ? SiteTaskLinks.SyncLinks(defId, project, siteClear).Item1 : 0;
        var terrainStripped = terrainClear.Count > 0 ? TerrainTaskLinks.SyncLinks(defId, terrainClear).Item1 : 0;
        var elemStripped = 0;
        if (elemClear.Count > 0)
        {
            var (ec, eErr) = ElementTaskLinks.SyncLinks(defId, elemClear);
            elemStripped = ec;
            if (eErr is null && ec > 0 && live != null)
            {
                try { live.Refresh4dNow(); } catch { /* không xây lại 4D ở đây */ }
            }
        }
        SaveQuiet(svc);
        try { PhaseView3D.Instance.RequestApply(); } catch { }

        var parts = new List<string>();
        if (stripped > 0) parts.Add($"bỏ Attach {stripped:N0} cấu kiện");
        if (elemStripped > 0) parts.Add($"bỏ Attach {elemStripped:N0} cấu kiện thư viện");
        if (siteStripped > 0) parts.Add($"bỏ liên kết {siteStripped:N0} đối tượng mặt bằng");
        if (terrainStripped > 0) parts.Add($"bỏ {terrainStripped:N0} liên kết cừ, hệ chống, hố đào");
        if (gone > 0) parts.Add($"gỡ {gone:N0} công tác tự tạo");
        return "Đã tắt đồng bộ Attach TimeLiner" + (parts.Count > 0 ? ": " + string.Join(", ", parts) : "")
             + ". Giai đoạn gán tay giữ nguyên.";
    }

    // ============================================================ đồng bộ

    /// <summary>Chạy một lượt. Trả ghi chú (toast) hoặc rỗng.</summary>
    public static string Run()
    {
        // Commit and save can trigger nested calls; a nested call returns an empty note instead of
        // running on top.
        if (_running) return ""; // có thể bị gọi lồng — không chạy chồng
        _running = true;
        try { return RunCore(); }
        catch (Exception) { return ""; }
        finally { _running = false; }
    }

    private static string RunCore()
    {
        var svc = PhaseService.Instance;
        if (!svc.HasProject) return "";
        var store = svc.Store;
        var master = store.Settings;
        if (!master.SyncAttach) return "";

        // Chỉ cấu kiện có gán giai đoạn và khoá thuộc loại đã biết.
        var groups = store.Overrides
            .Where(o => !string.IsNullOrEmpty(o.Key)
                     && (!string.IsNullOrEmpty(o.CreatedPhaseId) || !string.IsNullOrEmpty(o.DemolishedPhaseId)))
            .Where(o => KindOf(o.Key) != KeyKind.Other)
            .ToList();

        var defId = svc.MasterDefinitionId();
        if (defId is null)
        {
            // Không có TimeLiner mà còn gán ⇒ tạo sẵn một cái để công tác tự tạo có chỗ ở.
            if (groups.Count == 0 && master.SyncOwned.Count == 0) return "";
            var created = TimeLinerService.Instance.Add("Tiến độ", "Tạo khi đồng bộ giai đoạn sang TimeLiner");
            defId = created.Id;
            if (string.IsNullOrEmpty(defId)) return "";
            master.TimeLinerId = defId; // TimeLiner này là nguồn dữ liệu tiến độ mặc định
            SaveQuiet(svc);
        }

        var project = svc.MasterProject(out var live);
        if (project is null) return "";
        var windows = svc.Windows(project);

        var tasks = TaskMap(project);
        var autos = new Dictionary<string, AutoSpec>(StringComparer.Ordinal);
        var winById = new Dictionary<string, PhaseWindow>(StringComparer.Ordinal);
        // Defaults to today. When an existing-condition window is present, its end date becomes
        // the reference for the existing task.
        var start0 = DateTime.Today;
        foreach (var w in windows)
            if (w.IsExisting) start0 = w.End.Date;
            else winById[w.Id] = w;

        var want = new HashSet<string>(StringComparer.Ordinal);                                   // "taskId|key" (IFC)
        var wantSite = new Dictionary<string, string>(StringComparer.Ordinal);                    // "taskId|key" ⇒ key
        var wantTerrain = new Dictionary<string, (string EntityKey, bool IsOut, string TaskId)>(StringComparer.Ordinal); // "taskId|key|role" ⇒ role
        var wantElem = new Dictionary<string, string>(StringComparer.Ordinal);                    // "taskId|key" ⇒ key (cấu kiện thư viện)
        var resolved = 0;
        foreach (var ov in groups)
        {
            var kind = KindOf(ov.Key);
            var createdTask = TaskFor(ov.CreatedPhaseId, demolish: false);
            var demolishTask = TaskFor(ov.DemolishedPhaseId, demolish: true);
            // Giai đoạn không còn hoặc dải rỗng ⇒ không có công tác; đếm để báo trong ghi chú.
            if (createdTask is null && !string.IsNullOrEmpty(ov.CreatedPhaseId)) resolved++;
            if (demolishTask is null && !string.IsNullOrEmpty(ov.DemolishedPhaseId)) resolved++;
            // Each override can produce two links, one for the build phase and one for the
            // demolition phase. Terrain keys also carry the role, so one entity can sit in both
            // tasks.
            foreach (var (taskId, isOut) in new[] { (createdTask, false), (demolishTask, true) })
            {
                if (taskId is null) continue;
                if (kind == KeyKind.Terrain)
                    wantTerrain[taskId + "|" + ov.Key + (isOut ? OutTag : InTag)] = (ov.Key, isOut, taskId);
                else
                {
                    var wanted = taskId + "|" + ov.Key;
                    if (kind == KeyKind.Ifc) want.Add(wanted);
                    else if (kind == KeyKind.Element) wantElem[wanted] = ov.Key;
                    else wantSite[wanted] = ov.Key;
                }
            }
        }
        var changedTasks = new HashSet<GanttTask>();

        var autoChanged = SyncAutoTasks(project, tasks, autos, changedTasks);

        var owned = new HashSet<string>(master.SyncOwned, StringComparer.Ordinal);
        var stillOwned = new HashSet<string>(StringComparer.Ordinal);
        var added = 0;
        var removed = 0;
        foreach (var key in want)
        {
            if (!SplitOwned(key, out var taskId, out var ifcId)) continue;
            // A task that no longer exists drops the link from ownership instead of being
            // recreated.
            if (!tasks.TryGetValue(taskId, out var t)) continue; // không còn công tác ⇒ quên, không gán hụt
            // A link that already exists but was never recorded as owned stays unowned. Disabling
            // the sync then leaves a link the user attached by hand untouched.
            if (t.LinkedIfcIds.Contains(ifcId)) { if (owned.Contains(key)) stillOwned.Add(key); continue; } // đã Attach ⇒ không động
            t.LinkedIfcIds.Add(ifcId);
            changedTasks.Add(t);
            stillOwned.Add(key);
            added++;
        }
        // Detaches only IFC links the sync recorded that are no longer wanted. Links attached by
        // hand are never in the owned set.
        foreach (var key in owned)
        {
            if (!SplitOwned(key, out var taskId, out var ifcId)) continue;
            if (KindOf(ifcId) != KeyKind.Ifc) continue; // khoá cục bộ không ghi cột Attach
            if (want.Contains(key)) continue; // vẫn còn gán ⇒ giữ
            if (!tasks.TryGetValue(taskId, out var t)) continue;
            if (t.LinkedIfcIds.Remove(ifcId))
            {
                changedTasks.Add(t);
                removed++;
            }
        }

        var siteItems = new List<SiteTaskLinks.SyncItem>();
        var siteKnown = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        try
        {
            foreach (var kv in SiteTaskLinks.KeysByTask(defId))
                foreach (var key in kv.Value)
                {
                    if (!siteKnown.TryGetValue(key, out var ks)) siteKnown[key] = ks = new HashSet<string>(StringComparer.Ordinal);
                    ks.Add(kv.Key);
                }
        }
        catch (Exception) { /* không có dữ liệu thì coi như chưa gắn gì */ }
        foreach (var (key, _) in wantSite) // khoá site
        {
            if (!SplitOwned(key, out var tid, out var ifcId)) continue;
            if (!tasks.ContainsKey(tid)) continue;
            if (siteKnown.TryGetValue(ifcId, out var ks) && ks.Contains(tid))
            {
                if (owned.Contains(key)) stillOwned.Add(key);
                continue;
            }
            siteItems.Add(new SiteTaskLinks.SyncItem(ifcId, tid, []));
            stillOwned.Add(key);
        }
        // Khoá site không còn được gán nhưng vẫn gắn vào công tác ⇒ bỏ link.
        foreach (var key in owned)
        {
            if (!SplitOwned(key, out var tid, out var ifcId)) continue;
            if (KindOf(ifcId) != KeyKind.Site) continue;
            if (wantSite.ContainsKey(key)) continue;
            if (siteKnown.TryGetValue(ifcId, out var ks) && ks.Contains(tid))
                siteItems.Add(new SiteTaskLinks.SyncItem(ifcId, null, [tid]));
        }

        var elementItems = new List<ElementTaskLinks.SyncItem>();
        var elKnown = ElementLinked(defId);
        foreach (var (key, _) in wantElem)
        {
            if (!SplitOwned(key, out var tid, out var ekey)) continue;
            if (!tasks.ContainsKey(tid)) continue;
            if (elKnown.TryGetValue(ekey, out var ks) && ks.Contains(tid))
            {
                if (owned.Contains(key)) stillOwned.Add(key);
                continue;
            }
            elementItems.Add(new ElementTaskLinks.SyncItem(ekey, tid, [])); // thêm link mới
            stillOwned.Add(key);
        }
        // Khoá thư viện không còn được gán nữa ⇒ bỏ link do app ghi.
        foreach (var key in owned)
        {
            if (!SplitOwned(key, out var tid, out var ekey)) continue;
            if (KindOf(ekey) != KeyKind.Element) continue;
            if (wantElem.ContainsKey(key)) continue;
            if (elKnown.TryGetValue(ekey, out var ks) && ks.Contains(tid))
                elementItems.Add(new ElementTaskLinks.SyncItem(ekey, null, [tid])); // tách bỏ link do app ghi
        }

        var any = changedTasks.Count > 0 || autoChanged;
        if (any) Commit(project, live, defId, changedTasks);

        var siteChangedCount = 0;
        if (siteItems.Count > 0)
        {
            var (sc, sErr) = SiteTaskLinks.SyncLinks(defId, project, siteItems);
            siteChangedCount = sc;
            if (sErr is null && sc > 0) { try { GalvoFen.Anim4D.SiteTaskLinks.RefreshSoon(); } catch { } }
        }

        var elementChanged = 0;
        if (elementItems.Count > 0)
        {
            var (ec, eErr) = ElementTaskLinks.SyncLinks(defId, elementItems);
            elementChanged = ec;
            if (eErr is not null)
            {
                // Ghi lỗi: giữ nguyên sở hữu cũ, bỏ những khoá vừa thêm.
                foreach (var key in owned)
                    if (KindOf(SplitOwned(key, out _, out var ekey) ? ekey : "") == KeyKind.Element)
                        stillOwned.Add(key);
                foreach (var key in wantElem.Keys)
                    if (!owned.Contains(key)) stillOwned.Remove(key);
            }
            else if (ec > 0 && live != null)
            {
                try { live.Refresh4dNow(); } catch { /* không xây lại 4D ở đây */ }
            }
        }

        var terrainChangedCount = 0;
        var terrainBlocked = 0;
        var terrainItems = TerrainItems(owned, wantTerrain);
        if (terrainItems.Count > 0)
        {
            var (tc, ownedSlots, blockedCount, tErr) = TerrainTaskLinks.SyncLinks(defId, terrainItems);
            if (tErr is not null)
            {
                // Ghi lỗi: giữ nguyên sở hữu cũ.
                foreach (var key in owned)
                    if (KindOf(SplitOwned(key, out _, out var tkey) ? tkey : "") == KeyKind.Terrain)
                        stillOwned.Add(key);
            }
            else
            {
                terrainChangedCount = tc;
                terrainBlocked = blockedCount;
                // A slot that the sync wrote, or already held and was asked to own, stays owned, so
                // the next run still tracks it.
                foreach (var (key, (entityKey, isOut, _)) in wantTerrain)
                    if (ownedSlots.Contains(entityKey + (isOut ? OutTag : InTag))) stillOwned.Add(key);
            }
        }

        // The owned set is written back only when it really changed, so an idle run never causes a
        // save.
        if (stillOwned.SetEquals(owned) == false)
        {
            // Chụp ảnh dạng danh sách đã SẮP THỨ: lấy thẳng từ <see cref="HashSet{T}"/> thì thứ tự phụ thuộc
            // hàm băm, mỗi lần ghi file khác nhau dù SyncOwned không đổi.
            master.SyncOwned = stillOwned.OrderBy(x => x, StringComparer.Ordinal).ToList();
            SaveQuiet(svc);
        }

        if (any || siteChangedCount > 0 || terrainChangedCount > 0 || elementChanged > 0)
        {
            // Gán 3D đã đổi ⇒ áp lại hiển thị giai đoạn trên 3D.
            try { PhaseView3D.Instance.RequestApply(); }
            catch { }
        }

        if (!any && siteChangedCount == 0 && terrainChangedCount == 0 && elementChanged == 0) return "";
        var note = new List<string>();
        if (added > 0) note.Add($"Attach {added:N0} cấu kiện");
        if (removed > 0) note.Add($"bỏ Attach {removed:N0} cấu kiện");
        if (elementChanged > 0) note.Add($"{elementChanged:N0} cấu kiện thư viện");
        if (siteChangedCount > 0) note.Add($"{siteChangedCount:N0} đối tượng mặt bằng");
        if (terrainChangedCount > 0) note.Add($"{terrainChangedCount:N0} liên kết cừ, hệ chống, hố đào");
        if (terrainBlocked > 0) note.Add($"{terrainBlocked:N0} chỗ đã gắn công tác khác giữ nguyên");
        if (autoChanged) note.Add("cập nhật nhóm công tác Giai đoạn");
        if (resolved > 0) note.Add($"{resolved:N0} lượt bỏ qua (giai đoạn rỗng hoặc không còn)");
        return note.Count == 0 ? "" : "Đồng bộ giai đoạn sang TimeLiner: " + string.Join(", ", note) + ".";

        // Giai đoạn gán → Id công tác nhận cấu kiện, hoặc null nếu giai đoạn không còn / dải rỗng.
        // Giai đoạn hiện trạng ⇒ <see cref="ExistingTaskId"/>.
        string? TaskFor(string? phaseId, bool demolish)
        {
            if (string.IsNullOrEmpty(phaseId)) return null;
            // Demolishing existing conditions gets no task. Building existing conditions goes to
            // one shared task dated three days before the reference date.
            if (phaseId == "existing")
            {
                // Phá dỡ hiện trạng: không có công tác.
                if (demolish) return null;
                // Một công tác cố định, ngày trước mốc hiện trạng.
                if (!autos.ContainsKey(ExistingTaskId))
                    autos[ExistingTaskId] = new AutoSpec(ExistingTaskId, "Hiện trạng (có sẵn)",
                        Sim4DTaskType.Construct, start0.AddDays(-3), start0.AddDays(-3), -1, true);
                return ExistingTaskId;
            }

            // An unknown id or a deleted phase gets no task, and no date range is made up for it.
            if (!winById.TryGetValue(phaseId, out var w) || w.Phase is null) return null; // id lạ/giai đoạn bị xoá ⇒ bỏ qua, KHÔNG bịa dải ngày
            if (w.End <= w.Start) return null;                                 // dải rỗng

            var role = demolish ? Sim4DTaskType.Demolish : Sim4DTaskType.Construct;
            // Giai đoạn neo vào công tác Attach của TimeLiner ⇒ trỏ thẳng vào đó.
            if (!w.IsParent)
            {
                var t = AnchorTarget(w.Phase, defId, tasks, role);
                if (t is not null) return t.Id;
            }
            // Auto id is "ph:" plus the phase id, with ":d" added for demolition. Example: phase
            // "p3" gives "ph:p3" and "ph:p3:d".
            var id = IdPrefix + phaseId + (demolish ? ":d" : "");
            if (!autos.ContainsKey(id))
            {
                var label = string.IsNullOrWhiteSpace(w.Code) ? w.Name : w.Code + " " + w.Name;
                var name = demolish ? label + " (phá dỡ)" : label;
                // Ngày kết thúc: EndDate của giai đoạn, không có thì ngày trước End.
                var anchorEnd = w.EndDate ?? w.End.AddDays(-1).Date;
                autos[id] = new AutoSpec(id, name, role, w.Start.Date, anchorEnd.Date,
                    windows.IndexOf(w), false);
            }
            return id;
        }
    }

    /// <summary>
    /// Công tác Attach mà giai đoạn neo tới (<c>AnchorRef</c>), nếu hợp lệ cho vai trò ấy; không thì null.
    /// </summary>
    private static GanttTask? AnchorTarget(ProjectPhase ph, string defId, Dictionary<string, GanttTask> tasks,
        Sim4DTaskType role)
    {
        if (string.IsNullOrEmpty(ph.AnchorRef)) return null;
        var seg = ph.AnchorRef!.Split('|');
        // AnchorRef has the form "defId|taskId|kind" and must point into this definition. Only
        // "finish" and "after" kinds anchor the link.
        if (seg.Length < 3 || seg[0] != defId) return null;
        if (seg[2] is not ("finish" or "after")) return null; // neo kiểu khác ⇒ dùng công tác tự tạo
        if (!tasks.TryGetValue(seg[1], out var t)) return null;
        if (t.TaskType != TaskType.Task || IsAuto(t)) return null; // không phải công tác thường / là công tác tự tạo ⇒ rơi về tự tạo
        if (t.Sim4DType != role) return null;                      // vai trò khác ⇒ dùng công tác tự tạo
        if (t.IsDynamicAttach) return null; // công tác Attach động ⇒ bỏ
        return t;
    }

    /// <summary>
    /// Order is the phase's index in the window list. BeforeStart marks the one existing-condition
    /// task, which sorts ahead of every phase.
    /// </summary>
    private sealed record AutoSpec(string Id, string Name, Sim4DTaskType Type, DateTime Start, DateTime Finish,
                                    int Order, bool BeforeStart);

    /// <summary>
    /// Tạo/cập nhật/gỡ nhánh công tác tự tạo theo giai đoạn mong muốn, kể cả độ sâu và thứ tự WBS trong Gantt.
    /// </summary>
    private static bool SyncAutoTasks(GanttProject project, Dictionary<string, GanttTask> tasks,
        Dictionary<string, AutoSpec> autos, HashSet<GanttTask> changed)
    {
        var any = false;

        // Auto tasks no longer wanted in this run are dropped from both the project and the lookup
        // map. Later steps read the map, so they must not see tasks that are gone.
        foreach (var t in project.Tasks.Where(x => IsAuto(x) && x.Id != GroupId).ToList())
            if (!autos.ContainsKey(t.Id)) { project.Tasks.Remove(t); tasks.Remove(t.Id); any = true; }

        // Không còn công tác tự tạo nào ⇒ nhánh tự tạo mất luôn, kể cả công tác nhóm.
        if (autos.Count == 0)
        {
            var orphan = project.Tasks.FirstOrDefault(x => x.Id == GroupId);
            if (orphan != null) { project.Tasks.Remove(orphan); tasks.Remove(GroupId); any = true; }
            return any;
        }

        var group = project.Tasks.FirstOrDefault(x => x.Id == GroupId);
        if (group is null)
        {
            group = new GanttTask
            {
                Calendar = project.Calendar,
                Id = GroupId, Name = GroupName, Level = 0,
                TaskType = TaskType.Summary,
                Notes = AutoNote,
            };
            group.IsExpanded = true;
            project.Tasks.Add(group);
            tasks[GroupId] = group;
            any = true;
        }
        if (group.Level != 0) { group.Level = 0; any = true; }

        // Sort order is the existing-condition task first (-1), then phase order. Within a phase
        // the build task comes before the demolition task, and the id breaks any remaining tie so
        // the order is stable between runs.
        var specs = autos.Values
            .OrderBy(a => a.BeforeStart ? -1 : a.Order)   // nền trước mọi giai đoạn
            .ThenBy(a => a.Type == Sim4DTaskType.Demolish ? 1 : 0)
            .ThenBy(a => a.Id, StringComparer.Ordinal)
            .ToList();

        foreach (var s in specs)
        {
            if (!tasks.TryGetValue(s.Id, out var t))
            {
                t = new GanttTask
                {
                    Calendar = project.Calendar,
                    Id = s.Id, Name = s.Name, Level = 1, TaskType = TaskType.Task, Sim4DType = s.Type,
                    Notes = AutoNote,
                };
                project.Tasks.Add(t);
                tasks[s.Id] = t;
                any = true;
            }

            // Changes to the name and 4D type go through changed so that NotifyAttachChanged runs.
            // Level and type only force a commit.
            if (t.Name != s.Name) { t.Name = s.Name; changed.Add(t); }
            if (t.Level != 1) { t.Level = 1; any = true; }
            if (t.TaskType != TaskType.Task) { t.TaskType = TaskType.Task; any = true; }
            if (t.Sim4DType != s.Type) { t.Sim4DType = s.Type; changed.Add(t); }
            if (ApplyDates(t, s)) changed.Add(t);
        }

        var desiredOrder = new List<GanttTask> { group };
        foreach (var s in specs) desiredOrder.Add(tasks[s.Id]);
        var siblings = project.Tasks.ToList();
        // The auto branch counts as already in place only when the group and then each spec, in
        // sort order, are the last items of the list by reference. Only then is the remove and
        // re-add skipped, so a run with nothing to change reports nothing.
        var alreadyLast = siblings.Count >= desiredOrder.Count;
        if (alreadyLast)
            for (var i = 0; i < desiredOrder.Count; i++)
                if (!ReferenceEquals(siblings[siblings.Count - desiredOrder.Count + i], desiredOrder[i])) { alreadyLast = false; break; }
        if (!alreadyLast)
        {
            // Everything is removed first and then appended in order, so the group sits directly
            // above its Level 1 children at the end of the flat list. The Level values only make a
            // tree through that list order.
            foreach (var t in desiredOrder) project.Tasks.Remove(t);
            foreach (var t in desiredOrder) project.Tasks.Add(t);
            any = true;
        }

        return any;
    }

    /// <summary>Đặt dải ngày công tác. Trả <c>true</c> nếu đổi.</summary>
    private static bool ApplyDates(GanttTask t, AutoSpec a)
    {
        // An existing-condition task is walked back one day at a time, at most MaxLevel steps,
        // until its finish, after SetDates, falls below Start+3 days. Example: with Start at day 0
        // the floor is day 3; a one-day task set to day 0 usually stops on the first pass.
        var before = (t.Start, t.Finish);
        if (a.BeforeStart)
        {
            var floor = a.Start.AddDays(3);
            var day = a.Start;
            for (var i = 0; i < MaxLevel; i++)
            {
                t.SetDates(day, day);
                if (t.Finish < floor) break;
                day = day.AddDays(-1);
            }
        }
        else t.SetDates(a.Start, a.Finish < a.Start ? a.Start : a.Finish);
        return (t.Start, t.Finish) != before;
    }

    /// <summary>Gỡ toàn bộ công tác tự tạo. Trả số công tác đã gỡ (không tính công tác nhóm).</summary>
    private static int RemoveAutoTasks(GanttProject project)
    {
        var n = 0;
        // The group task is removed too but left out of the count.
        foreach (var t in project.Tasks.Where(IsAuto).ToList())
        {
            project.Tasks.Remove(t);
            if (t.Id != GroupId) n++;
        }
        return n;
    }

    /// <summary>
    /// Chốt thay đổi: chạy <see cref="GanttTask.NotifyAttachChanged"/> trên các công tác vừa động, rồi dựng lại
    /// WBS và vẽ lại (TimeLiner đang mở) hoặc tự dựng WBS và lưu thẳng.
    /// </summary>
    private static void Commit(GanttProject project, TimeLinerVM? live, string defId,
        HashSet<GanttTask> changed)
    {
        foreach (var t in changed) t.NotifyAttachChanged();
        // The live TimeLiner path runs only when it shows this same project instance. Otherwise
        // the WBS is rebuilt here and the project saved directly.
        if (live is not null && ReferenceEquals(live.Project, project))
        {
            foreach (var t in changed)
            {
                try { IfcGuidLinkService.OnLinksReplaced(live, t, true); } catch { }
            }
            live.RebuildWbs(true);
            live.RefreshVisible();
            try { live.Refresh4dNow(); } catch (Exception) { }
            return;
        }
        // TimeLiner không mở ⇒ tự dựng WBS rồi lưu thẳng.
        FixWbs(project);
        project.IfcGuidsDirty = true;
        try { TimeLinerService.Instance.SaveProject(defId, project); }
        catch (Exception) { }
    }

    /// <summary>
    /// Dựng lại mã WBS theo Level và dải ngày của nhóm tóm tắt khi TimeLiner không mở.
    /// </summary>
    private static void FixWbs(GanttProject p)
    {
        // Counters cover levels 0 to 10, matching the clamp. Example: levels 0,1,1,0,1 give 1,
        // 1.1, 1.2, 2, 2.1.
        var cnt = new int[11];
        var sb = new System.Text.StringBuilder(16);
        foreach (var t in p.Tasks)
        {
            var lvl = Math.Clamp(t.Level, 0, 10);
            cnt[lvl]++;
            // Going to a shallower level resets the deeper counters, so numbering starts again
            // under each new parent.
            for (var j = lvl + 1; j <= 10; j++) cnt[j] = 0;
            sb.Clear();
            for (var i = 0; i <= lvl; i++)
            {
                if (i > 0) sb.Append('.');
                sb.Append(cnt[i]);
            }
            var wbs = sb.ToString();
            if (t.WbsCode != wbs) t.WbsCode = wbs;
        }

        // Nhóm tóm tắt lấy dải ngày từ các công tác con.
        var tree = p.Tasks.ToList();
        for (var i = 0; i < tree.Count; i++)
        {
            var summary = tree[i];
            if (summary.TaskType != TaskType.Summary) continue;
            DateTime? first = null, last = null;
            // Children are the following tasks with a greater Level. Nested summaries are skipped,
            // and when a summary has no plain child its dates stay as they were.
            for (var j = i + 1; j < tree.Count && tree[j].Level > summary.Level; j++)
            {
                var child = tree[j];
                if (child.TaskType == TaskType.Summary) continue; // nhánh con tự giữ dải ngày riêng
                if (first is null || child.Start < first) first = child.Start;
                if (last is null || child.Finish > last) last = child.Finish;
            }
            if (first is not null && last is not null) summary.SetDates(first.Value, last.Value);
        }
    }

    // ============================================================ phụ trợ

    private static void SaveQuiet(PhaseService svc)
    {
        _suppress = true;
        try { svc.Save(); }
        catch (Exception) { }
        finally { _suppress = false; }
    }

    private static Dictionary<string, GanttTask> TaskMap(GanttProject project)
    {
        var d = new Dictionary<string, GanttTask>(StringComparer.Ordinal);
        // Tasks with an empty id are left out. With duplicate ids the last one wins.
        foreach (var t in project.Tasks)
            if (!string.IsNullOrEmpty(t.Id)) d[t.Id] = t;
        return d;
    }

    /// <summary>
    /// Splits at the first '|' only, so keys that contain '|' themselves, such as terrain keys with
    /// a role, stay whole. An empty task id or empty key is rejected.
    /// </summary>
    private static bool SplitOwned(string own, out string taskId, out string key)
    {
        taskId = "";
        key = "";
        if (string.IsNullOrEmpty(own)) return false;
        var i = own.IndexOf('|');
        // Rejects a separator in the first or last position, so both parts are never empty.
        if (i <= 0 || i >= own.Length - 1) return false;
        taskId = own[..i];
        key = own[(i + 1)..];
        return true;
    }
}
