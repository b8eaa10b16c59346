using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using GalvoFen.Anim4D;
using GalvoFen.Evnovik;
using GalvoFen.Terrain;
using System.Windows.Threading;
using System.Windows;

namespace GalvoFen.Services;

/// <summary>Mô hình nhỏ theo mã GalvoFen (Mã GalvoFen): cọc, ô, tuyến và đoạn kè.
/// Đọc từ Terrain/Anim4D/EVNOVIK rồi đưa thuộc tính sang PsetsDataService.</summary>
public sealed class BeltarixModelService
{
    public static BeltarixModelService Instance { get; } = new();    // Dịch vụ chung — app chỉ có một bộ dữ liệu mô hình.
    private static readonly TimeSpan MaxAge = TimeSpan.FromSeconds(2);    // Cũ thì nạp lại.
    private bool _dirty = true;    // Thay đổi → cần nạp lại — kẻo cache sống cả khi mô hình đã đổi.
    private int _dirtyGen;    // Tăng mỗi lần MarkDirty; lượt nạp chỉ xoá cờ bẩn khi không có thay đổi mới trong lúc đọc.
    private DateTime _readAt = DateTime.MinValue;
    private bool _hooked;    // Nghe đổi mô hình và đổi dự án để cache không dính dữ liệu cũ. Một lần cho cả phiên.
    /// <summary>Báo sau mỗi lần nạp xong, kèm số phần tử đọc được.</summary>
    public event Action<int>? Refreshed;

    private BeltarixModelService() { }

    public void Hook()
    {
        // Guard so the handlers are attached only once; repeated calls would stack handlers.
        if (_hooked) return;
        _hooked = true;
        try
        {
            var ts = TerrainService.Instance;
            ts.Built += _ => MarkDirty(true);
            // A project change clears the old Beltarix data, the id map and the hidden set before the
            // reload, so ids from the old project can't resolve to keys.
            ts.ProjectChanged += () => { PsetsDataService.Instance.ClearBeltarix(); _keyByRaw = new(); ResetHidden(); MarkDirty(true); };
            ElementService.Instance.Changed += () => MarkDirty(true);
        }
        catch (Exception) { }
    }
    public void MarkDirty(bool soon)
    {
        _dirty = true;
        Interlocked.Increment(ref _dirtyGen);
        if (!soon) return;
        try
        {
            var disp = Application.Current?.Dispatcher;
            if (disp is null) return;
            // The timer is a DispatcherTimer, so scheduling is moved onto the UI thread.
            if (!disp.CheckAccess()) { disp.BeginInvoke(() => MarkDirty(soon: true)); return; }
            if (_timer is null)
            {
                _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(800) };
                // Stop first so the tick runs once per burst instead of repeating every 800 ms.
                _timer.Tick += async (_, _) => { _timer.Stop(); await EnsureFreshAsync(); };
            }
            // Stop then Start restarts the 800 ms wait, so a burst of change events leads to a
            // single reload 800 ms after the last one.
            _timer.Stop();
            _timer.Start();
        }
        catch (Exception) { }
    }
    private DispatcherTimer? _timer;
    // Chờ lượt nạp đang chạy xong trước, rồi mới kiểm tra cache để không dùng dữ liệu cũ.
    private Task? _inflight;
    public async Task EnsureFreshAsync()
    {
        Hook();    // Chạm lần đầu vẫn móc sự kiện — không phụ thuộc thứ tự khởi tạo app.
        // Waits for a reload already in progress so two callers never run RefreshAsync at the same
        // time; the freshness check below then sees the result of that reload.
        if (_inflight is { } f) { try { await f; } catch { /* một lần hỏng không làm lượt sau bỏ qua kiểm tra cũ */ } }
        // A clean cache is reused for up to 2 seconds; after that, or once marked dirty, it is
        // read again.
        if (!_dirty && DateTime.UtcNow - _readAt < MaxAge) return;
        _inflight = RefreshAsync();
        try { await _inflight; } finally { _inflight = null; }
    }
    // Thêm scheduler dùng chung chỉ chạy một lần/trang.
    private const string SchedLibJs = "(function(){ if (window.BeltarixSched) return 1; try { var on = document.querySelector('script[src$=\"js/sheet/plan-sched.js\"]'); if (!on) { var s = document.createElement('script'); s.src = 'js/sheet/plan-sched.js'; s.async = false; document.head.appendChild(s); } } catch (e) { } return 0; })()";
    private static bool _schedLibSlow;    // Lần 1 chậm thì lượt sau chỉ thử một lần.
    internal static async Task EnsureSchedLibAsync()
    {
        // Lần đầu chờ tối đa 20 lượt × 100 ms.
        int tries = _schedLibSlow ? 1 : 20;
        for (int i = 0; i < tries; i++)
        {
            string? hr;
            try { hr = await SiteBridge.EvalAsync(SchedLibJs); }
            catch { return; }   // Kênh chết → bỏ, không chờ vô ích.
            // "1" means the scheduler is already on the page; null means the eval returned
            // nothing, and it is not retried.
            if (hr is null or "1") return;
            if (i < tries - 1) await Task.Delay(100);
        }
        // Reached only when all tries ran out without the script reporting ready.
        _schedLibSlow = true;
    }
    // Gom parts từ terrain, site và element; null khi không lớp nào trả dữ liệu.
    const string ReadJs = "(function(){ var out = { v: 1, parts: [] }, ok = false; try { var t = window.bim4d && window.bim4d.terrain; if (t && t.scheduleData) { var a = t.scheduleData(); if (a && a.parts) { out.parts = out.parts.concat(a.parts); ok = true; } } } catch (e) { } try { var s = window.bim4d && window.bim4d.anim && window.bim4d.anim.site; if (s && s.scheduleData) { var b = s.scheduleData(); if (b && b.parts) { out.parts = out.parts.concat(b.parts); ok = true; } } } catch (e) { } try { var el = window.bim4d && window.bim4d.element; if (el && el.scheduleData) { var c = el.scheduleData(); if (c && c.parts) { out.parts = out.parts.concat(c.parts); ok = true; } } } catch (e) { } return ok ? out : null; })()";
    // Hiện/bỏ ẩn tất cả ở cả ba lớp.
    private const string ResetHideJs = "(function(){ var b = window.bim4d || {}, n = 0; try { var s = b.anim && b.anim.site; if (s && s.manualHide) n += s.manualHide(null, false) || 0; } catch (e) { } try { var t = b.terrain; if (t && t.manualHide) n += t.manualHide(null, false) || 0; } catch (e) { } try { var el = b.element; if (el && el.manualHide) n += el.manualHide(null, false) || 0; } catch (e) { } return n; })()";
    // Nhóm bỏ qua khi đọc.
    private static readonly HashSet<string> DropGroups = new(StringComparer.Ordinal) { "Cả tường của hố", "Cả tuyến" };
    // Thuộc tính bỏ qua khi đọc.
    private static readonly HashSet<string> DropNames = new(StringComparer.Ordinal) { "Số tầng có thanh", "Thép các tầng (kg)" };
    // Đổi tên lúc đọc để các lớp dùng chung một tên.
    private static readonly Dictionary<string, string> Rename = new(StringComparer.Ordinal)
    {
        ["Tầng chống đang chọn"] = "Tầng chống",
        ["Thép 1 tầng (kg)"] = "Thép (kg)",
        ["Thép 1 cây (kg)"] = "Thép (kg)",
        ["Bê tông 1 cọc (m³)"] = "Bê tông (m³)",
        ["Dài tim (m)"] = "Dài (m)",
        ["Dài mặt trong (m)"] = "Dài (m)",
        ["Dài cây (m)"] = "Dài (m)",
        ["Dài cọc (m)"] = "Dài (m)",
        ["Chiều dài tuyến (m)"] = "Dài (m)",
        ["Chiều dài tim (m)"] = "Dài (m)",
    };
    // Sau khi đổi tên, các tên này vào nhóm Khối lượng.
    private static readonly HashSet<string> QtyNames = new(StringComparer.Ordinal) { "Dài (m)", "Thép (kg)", "Bê tông (m³)", "Số lượng" };
    // Kè: key đoạn nối "d" quy về key gốc của đoạn.
    private static readonly Regex SegKey = new(@"^(shore:[^:]+:\d+:[^:]+):d[^:]*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    internal const string QtyGroup = "Khối lượng";
    internal const string SiteItem = "site:item:";
    internal const string SiteRoute = "site:route:";
    internal const string SiteRoad = "site:road:";

    private async Task RefreshAsync()
    {
        int gen = Volatile.Read(ref _dirtyGen);
        await EnsureSchedLibAsync();
        string? json;
        try { json = await SiteBridge.EvalAsync(ReadJs); }
        catch (Exception) { return; }
        if (string.IsNullOrEmpty(json)) return;
        try
        {
            var (levels, psets, keyByRaw, count) = await Task.Run(() => Parse(json));
            // −1 means the root or "parts" was malformed; the old cache and the dirty flag stay as
            // they were, so the next call tries again.
            if (count < 0) return;
            PsetsDataService.Instance.SetBeltarixModel(levels, psets);
            // The whole map is swapped by reference, never changed in place; GlobalIdsOf relies on
            // this to know when to rebuild its reverse map.
            _keyByRaw = keyByRaw;
            if (gen == Volatile.Read(ref _dirtyGen)) _dirty = false;
            _readAt = DateTime.UtcNow;
            // Set only after a successful parse, so a failed read keeps the service dirty.
            try { Refreshed?.Invoke(count); } catch { }
        }
        catch (Exception ex)
        {
            try { App.WriteErrorLog("BeltarixModelService.RefreshAsync", ex); } catch { }
        }
    }

    /// <summary>Đổi parts thành: tầng → nhóm → số ngầm, số ngầm → bảng Pset, số ngầm → key, và số phần tử (−1 khi dữ liệu không hợp lệ).</summary>
    internal static (Dictionary<string, Dictionary<string, List<int>>>, Dictionary<string, Dictionary<string, Dictionary<string, string>>>, Dictionary<int, string>, int) Parse(string json)
    {
        var levels = new Dictionary<string, Dictionary<string, List<int>>>();
        var psetById = new Dictionary<string, Dictionary<string, Dictionary<string, string>>>();
        var keyByRaw = new Dictionary<int, string>();
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("parts", out var parts) || parts.ValueKind != JsonValueKind.Array)
            return (levels, psetById, keyByRaw, -1);
        var used = new HashSet<int>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        int count = 0;
        foreach (var part in parts.EnumerateArray())
        {
            if (part.ValueKind != JsonValueKind.Object) continue;
            var key = Str(part, "key");
            var kind = Str(part, "kind");
            var k = Str(part, "k");
            // Empty key, duplicate key (first one wins) or a part without an object "props" is
            // skipped before any id is used, so skipped parts never shift the ids of later ones.
            if (key.Length == 0 || !seen.Add(key) || !part.TryGetProperty("props", out var props) || props.ValueKind != JsonValueKind.Object) continue;
            var psets = new Dictionary<string, Dictionary<string, string>>();
            Dictionary<string, string> Group(string name) => psets.TryGetValue(name, out var g) ? g : psets[name] = new Dictionary<string, string>();
            foreach (var grp in props.EnumerateObject())
            {
                if (grp.Value.ValueKind != JsonValueKind.Object || DropGroups.Contains(grp.Name)) continue;
                foreach (var prop in grp.Value.EnumerateObject())
                {
                    if (DropNames.Contains(prop.Name)) continue;
                    var val = prop.Value.ValueKind == JsonValueKind.String ? prop.Value.GetString() ?? "" : prop.Value.ToString();
                    if (val.Length == 0) continue;
                    // Rename runs before the QtyNames check, so for example "Dài cọc (m)" lands in
                    // the Khối lượng group as "Dài (m)". Several sources map to one name, so a
                    // later property in the same group overwrites an earlier one.
                    var name = Rename.TryGetValue(prop.Name, out var renamed) ? renamed : prop.Name;
                    Group(QtyNames.Contains(name) ? QtyGroup : grp.Name)[name] = val;
                }
            }
            // Groups left empty after dropping names and blank values are removed; a part with no
            // group left is not counted and gets no id.
            psets.Keys.Where(g => psets[g].Count == 0).ToList().ForEach(g => psets.Remove(g));
            if (psets.Count == 0) continue;
            // Every part counts as one unless it is a "seg" part that already reports its own "Số
            // lượng"; a non-seg part's own count is overwritten with "1".
            if (kind != "seg" || !Group(QtyGroup).ContainsKey("Số lượng"))
                Group(QtyGroup)["Số lượng"] = "1";
            // Set after the empty check so that the GalvoFen group alone never keeps a part alive.
            psets["GalvoFen"] = new Dictionary<string, string> { ["Mã GalvoFen"] = key };
            int raw = RawIdOf(key, used);
            var level = LevelOf(kind, part);
            var cat = CategoryOf(kind, k);
            if (!levels.TryGetValue(level, out var byCat)) levels[level] = byCat = new Dictionary<string, List<int>>();
            if (!byCat.TryGetValue(cat, out var ids)) byCat[cat] = ids = new List<int>();
            ids.Add(raw);
            psetById[raw.ToString(CultureInfo.InvariantCulture)] = psets;
            keyByRaw[raw] = key;
            count++;
        }
        return (levels, psetById, keyByRaw, count);
    }

    private static string Str(JsonElement e, string name)
    {
        if (!e.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.String) return "";
        return v.GetString() ?? "";
    }

    // Gom nhãn thô về nhóm; kind lạ ra "Khác".
    internal static string CategoryOf(string kind, string k)
        => "GalvoFen " + (BeltarixCategory.SchedOf(kind, k) ?? "Khác");
    // lv nếu có; kind m/w/seg dùng li làm tầng chống, dst/dln dùng li làm đợt đào.
    private Dictionary<string, int>? _rawByKey;
    private Dictionary<int, string>? _rawByKeySrc;    // Bản _keyByRaw mà _rawByKey được dựng từ; đổi thì dựng lại.
    private static string LevelOf(string kind, JsonElement p)
    {
        if (p.TryGetProperty("lv", out var lv) && lv.ValueKind == JsonValueKind.String)
            if (lv.GetString() is { Length: > 0 } s) return s;
        if ((kind == "m" || kind == "w" || kind == "seg") && p.TryGetProperty("li", out var li)
            && li.ValueKind == JsonValueKind.Number && li.TryGetInt32(out var n) && n >= 0)
            return "Tầng chống " + (n + 1);
        if ((kind == "dst" || kind == "dln") && p.TryGetProperty("li", out var ln)
            && ln.ValueKind == JsonValueKind.Number && ln.TryGetInt32(out var m) && m >= 0)
            return "Đợt đào " + (m + 1);
        return "";
    }
    /// <summary>Chuỗi key → số ổn định. FNV-1a 32-bit, trong khoảng 1..39.999.999; trùng thì dò tiếp.</summary>
    internal static int RawIdOf(string key, HashSet<int> used)
    {
        uint h = 0x811C9DC5u;
        foreach (byte b in System.Text.Encoding.UTF8.GetBytes(key)) { h = (h ^ b) * 0x01000193u; }
        const int R = 39_999_999;
        // FNV-1a over the UTF-8 bytes, mapped to 1..39,999,999 so a raw id is never 0. The same
        // key always gives the same id within one parse, so ids stay stable across reloads as long
        // as parts arrive in the same order.
        int id = (int)(h % R) + 1;
        while (!used.Add(id)) id = id % R + 1;
        return id;
    }
    // số ngầm → key đầy đủ.
    private Dictionary<int, string> _keyByRaw = new();
    /// <summary>Mã GalvoFen của global_id; null khi không phải số ngầm đã biết.</summary>
    public string? KeyOf(int globalId)
    {
        if (!PsetsDataService.IsBeltarixId(globalId)) return null;
        // Global ids are offset from raw ids by BeltarixGlobalId(0); subtracting it gives back the raw
        // id used as the map key.
        return _keyByRaw.TryGetValue(globalId - PsetsDataService.BeltarixGlobalId(0), out var k) ? k : null;
    }
    /// <summary>Chọn theo global_id ở cả ba bộ phân giải. Trả tổng số chọn được.</summary>
    public async Task<int> SelectAsync(IEnumerable<int> globalIds)
    {
        // Unknown or non-Beltarix global ids become null in KeyOf and are dropped here.
        var keys = globalIds.Select(KeyOf).Where(k => k != null).Select(k => k!).Distinct().ToList();
        if (keys.Count == 0) return 0;
        var site = keys.Where(k => k.StartsWith("site:", StringComparison.Ordinal)).ToList();
        // Element keys are cut at "~" and stripped of "el:" before selecting, so variants of one
        // element are selected once.
        var els = keys.Where(IsElKey).Select(k => ElKeyBase(k).Substring("el:".Length))
            .Distinct(StringComparer.Ordinal).ToList();
        var rest = keys.Except(site).Where(k => !IsElKey(k))
            .Select(k => k.StartsWith("dig:", StringComparison.Ordinal) ? "pit:" + k.Split(':')[1] : k)
            .Distinct().ToList();
        int n = 0;
        try
        {
            if (rest.Count > 0) n += await TerrainTaskLinks.SelectAsync(rest);
            else await TerrainTaskLinks.EvalSelAsync("(function(){ var t = window.bim4d && window.bim4d.terrain; if (t && t.shoreClearSel) t.shoreClearSel(); return 0; })()");
            var items = site.Where(k => k.StartsWith(SiteItem, StringComparison.Ordinal)).Select(k => k[SiteItem.Length..]).ToList();
            var route = site.FirstOrDefault(k => k.StartsWith(SiteRoute, StringComparison.Ordinal))?[SiteRoute.Length..];
            var road = site.FirstOrDefault(k => k.StartsWith(SiteRoad, StringComparison.Ordinal))?[SiteRoad.Length..];
            // Only one route and one road are passed, and they are used only when no item is
            // selected: items take precedence over the route, and the route over the road.
            if (int.TryParse(await SiteBridge.EvalAsync("(function(items, route, road){ var s = window.bim4d && window.bim4d.anim && window.bim4d.anim.site; if (!s) return 0; var n = 0; try { if (items.length && s.selectMany) n += (s.selectMany(items, 'set') || []).length; else if (s.selectMany) s.selectMany([], 'set'); } catch (e) { } try { if (!items.length && s.selectRoute) { if (s.selectRoute(route)) n++; } } catch (e) { } try { if (!items.length && !route && s.selectRoad) { if (s.selectRoad(road)) n++; } } catch (e) { } return n; })(" + JsonSerializer.Serialize(items) + "," + JsonSerializer.Serialize(route) + "," + JsonSerializer.Serialize(road) + ")"), out var sn))
                n += sn;
            if (els.Count > 0) { n += await ElementView.Instance.SelectAsync(els); }
            else await ElementView.Instance.ClearSelectionAsync();
        }
        catch (Exception) { /* chọn hụt bỏ qua — chỉ là hiệu ứng, không ảnh hưởng nghiệp vụ */ }
        return n;
    }
    // Ẩn/hiện theo key GalvoFen — bộ đếm để thanh trạng thái hiện khi có cái ẩn.
    public int HiddenCount => _hiddenKeys.Count;
    private readonly HashSet<string> _hiddenKeys = new(StringComparer.Ordinal);
    private static bool IsSiteKey(string k) => k.StartsWith(SiteItem, StringComparison.Ordinal) || k.StartsWith(SiteRoute, StringComparison.Ordinal) || k.StartsWith(SiteRoad, StringComparison.Ordinal);
    private static bool IsElKey(string k) => k.StartsWith("el:", StringComparison.Ordinal);
    // Bỏ phần sau "~" của key element.
    internal static string ElKeyBase(string k) { int i = k.IndexOf('~'); return i > 0 ? k[..i] : k; }
    /// <summary>Key lớp → key dùng để ẩn/hiện; null khi không ẩn được.</summary>
    internal static string HideKeyOf(string key)
    {
        // Returns null despite the non-null type; callers filter nulls in Normalize.
        if (string.IsNullOrEmpty(key)) return null!;
        if (key.StartsWith(SiteItem, StringComparison.Ordinal)) return key.Length > SiteItem.Length ? key : null!;
        if (key.StartsWith(SiteRoute, StringComparison.Ordinal)) return key.Length > SiteRoute.Length ? key : null!;
        if (key.StartsWith(SiteRoad, StringComparison.Ordinal)) return key.Length > SiteRoad.Length ? key : null!;
        // Element keys are hidden by their base before "~"; a bare "el:" can't be hidden.
        if (IsElKey(key)) { var b = ElKeyBase(key); return b.Length > "el:".Length ? b : null!; }
        if (TerrainTaskLinks.TryParse(key, out _)) return key;    // Key Terrain hợp lệ giữ nguyên.
        var m = SegKey.Match(key);
        // A shore joint segment "…:d…" hides its parent segment key; anything else that doesn't
        // match is not hideable.
        return m.Success ? m.Groups[1].Value : null!;
    }
    private static string JsKeyOf(string key) => key.StartsWith(SiteItem, StringComparison.Ordinal) ? "site:" + key[SiteItem.Length..]
        : key.StartsWith(SiteRoute, StringComparison.Ordinal) ? "route:" + key[SiteRoute.Length..]
        : key.StartsWith(SiteRoad, StringComparison.Ordinal) ? "road:" + key[SiteRoad.Length..] : key;
    private static List<string> Normalize(IEnumerable<string> keys) => keys.Select(HideKeyOf).Where(k => k != null).Select(k => k!).Distinct(StringComparer.Ordinal).ToList();
    /// <summary>Mã GalvoFen ẩn đã chuẩn hoá từ global_id.</summary>
    public List<string> KeysOf(IEnumerable<int> globalIds) => Normalize(globalIds.Select(KeyOf)!);
    /// <summary>Toàn bộ key ẩn đã chuẩn hoá của mô hình hiện có.</summary>
    public List<string> AllHideKeys() => Normalize(_keyByRaw.Values);
    /// <summary>Mã GalvoFen đang chọn từ cả ba bộ phân giải.</summary>
    public async Task<List<string>> SelectedKeysAsync()
    {
        var keys = new List<string>();
        try
        {
            var site = await SiteTaskLinks.CurrentSelectionAsync();
            keys.AddRange(site.Items.Select(i => SiteItem + i));
            keys.AddRange(site.Routes.Select(i => SiteRoute + i));
            keys.AddRange(site.Roads.Select(i => SiteRoad + i));
            var terr = await TerrainTaskLinks.CurrentSelectionAsync();
            keys.AddRange(terr.Member);
            keys.AddRange(ElementView.Instance.MainSelectedKeys);
        }
        catch (Exception) { }
        return Normalize(keys);
    }
    /// <summary>Từ key tới global_id; key lạ bỏ qua.</summary>
    public List<int> GlobalIdsOf(IEnumerable<string> keys)
    {
        var inv = _keyByRaw;
        Dictionary<string, int> map;
        // Dựng lại bộ đảo khi _keyByRaw bị thay.
        if (!ReferenceEquals(inv, _rawByKeySrc) || _rawByKey is null)
        {
            var d = new Dictionary<string, int>(StringComparer.Ordinal);
            // Keys are unique within one parse, so each key maps back to exactly one raw id.
            foreach (var kv in inv) d[kv.Value] = kv.Key;
            _rawByKey = d; _rawByKeySrc = inv;
        }
        map = _rawByKey;
        var ids = new List<int>();
        foreach (var k in keys)
            if (k is not null && map.TryGetValue(k, out var raw)) ids.Add(PsetsDataService.BeltarixGlobalId(raw));
        return ids.Distinct().ToList();
    }
    /// <summary>global_id đang chọn từ ba bộ phân giải. Chờ nạp mô hình trước tiên.</summary>
    public async Task<List<int>> SelectedGlobalIdsAsync()
    {
        var keys = new List<string>();
        try
        {
            // Reloads first so keys selected in the new model resolve against the current id map.
            await EnsureFreshAsync();
            var site = await SiteTaskLinks.CurrentSelectionAsync();
            keys.AddRange(site.Items.Select(i => (SiteItem + i)));
            keys.AddRange(site.Routes.Select(i => (SiteRoute + i)));
            keys.AddRange(site.Roads.Select(i => (SiteRoad + i)));
            var terr = await TerrainTaskLinks.CurrentSelectionAsync();
            keys.AddRange(terr.Member);
            // Pits are included here but not in SelectedKeysAsync, which feeds hide keys.
            keys.AddRange(terr.Pits);
            keys.AddRange(ElementView.Instance.MainSelectedKeys);
        }
        catch (Exception) { /* 3D chưa nạp — trả rỗng */ }
        return GlobalIdsOf(keys);
    }
    /// <summary>Bỏ chọn ở cả ba bộ phân giải.</summary>
    public async Task ClearSelectionAsync()
    {
        try { await SiteBridge.EvalAsync("(function(){ var b = window.bim4d || {}; try { var t = b.terrain; if (t && t.shoreClearSel) t.shoreClearSel(); } catch (e) { } try { var s = b.anim && b.anim.site; if (s && s.beltarixSelClear) s.beltarixSelClear(); } catch (e) { } try { var el = b.element; if (el && el.clearSel) el.clearSel(); } catch (e) { } return 1; })()"); } catch (Exception) { }
    }
    private static async Task<bool> ApplyHideJsAsync(List<string> keys, bool on)
    {
        var site = keys.Where(IsSiteKey).Select(JsKeyOf).ToList();
        var els = keys.Where(IsElKey).ToList();
        var rest = keys.Where(k => !IsSiteKey(k) && !IsElKey(k)).ToList();
        string js = "(function(site, terr, els, on){ var b = window.bim4d || {}, n = 0, s = b.anim && b.anim.site, t = b.terrain, el = b.element; "
            + "try { if (on && terr.length && t && t.shoreClearSel) t.shoreClearSel(); } catch (e) { } "
            + "try { if (site.length && s && s.manualHide) n += s.manualHide(site, on) || 0; } catch (e) { } "
            + "try { if (terr.length && t && t.manualHide) n += t.manualHide(terr, on) || 0; } catch (e) { } "
            + "try { if (els.length && el && el.manualHide) { if (on && el.clearSel) el.clearSel(); n += el.manualHide(els, on) || 0; } } catch (e) { } "
            + "return n; })(" + JsonSerializer.Serialize(site) + "," + JsonSerializer.Serialize(rest) + "," + JsonSerializer.Serialize(els) + "," + (on ? "true" : "false") + ")";
        // Success means the eval returned a value, not that anything was actually hidden.
        try { return await SiteBridge.EvalAsync(js) != null; } catch (Exception) { return false; }
    }
    /// <summary>Ẩn các key đang hiện; trả các key vừa ẩn, rỗng khi lệnh lỗi.</summary>
    public async Task<List<string>> HideKeysAsync(IEnumerable<string> keys)
    {
        // Keys that are already hidden are left out, so the result lists only the ones that
        // changed and the counter doesn't count them twice.
        var list = Normalize(keys).Where(k => !_hiddenKeys.Contains(k)).ToList();
        if (list.Count == 0) return list;
        // If the eval fails or returns null, the hidden set is left unchanged so it keeps matching
        // the viewer.
        if (!await ApplyHideJsAsync(list, true)) return new List<string>();
        foreach (var k in list) _hiddenKeys.Add(k);
        return list;
    }
    /// <summary>Hiện lại các key đang ẩn; trả toàn bộ key vừa hiện.</summary>
    public async Task<List<string>> ShowKeysAsync(IEnumerable<string> keys)
    {
        var list = Normalize(keys).Where(k => _hiddenKeys.Contains(k)).ToList();
        if (list.Count == 0) return list;
        if (!await ApplyHideJsAsync(list, false)) return new List<string>();
        foreach (var k in list) _hiddenKeys.Remove(k);
        return list;
    }
    /// <summary>Hiện tất cả ở cả ba lớp. Trả toàn bộ key đã ẩn trước đó.</summary>
    public async Task<List<string>> ShowAllAsync()
    {
        var snap = _hiddenKeys.ToList();
        if (snap.Count == 0) return snap;
        // The hidden set is cleared even if the reset eval throws.
        try { await SiteBridge.EvalAsync(ResetHideJs); } catch (Exception) { }
        _hiddenKeys.Clear();
        return snap;
    }
    internal void ResetHidden()    // Đổi dự án: xoá danh sách ẩn và hiện lại tất cả.
    {
        if (_hiddenKeys.Count == 0) return;
        var disp = Application.Current?.Dispatcher;
        // Called from the ProjectChanged handler, which may run off the UI thread; the hidden set
        // is only changed on the dispatcher thread.
        if (disp != null && !disp.CheckAccess()) { disp.BeginInvoke(ResetHidden); return; }
        _hiddenKeys.Clear();
        // Fire-and-forget: the result and any failure of the reset are ignored.
        _ = SiteBridge.EvalAsync(ResetHideJs);
    }
    /// <summary>Chọn theo key; key rỗng bỏ qua. Trả tổng số chọn được.</summary>
    public async Task<int> SelectKeysAsync(IEnumerable<string> keys)
    {
        var list = keys.Where(k => !string.IsNullOrEmpty(k)).Distinct(StringComparer.Ordinal).ToList();
        if (list.Count == 0) return 0;
        var site = list.Where(IsSiteKey).ToList();
        var els = list.Where(IsElKey).Select(k => ElKeyBase(k).Substring("el:".Length)).Distinct(StringComparer.Ordinal).ToList();
        var rest = list.Where(k => !IsSiteKey(k) && !IsElKey(k)).Select(k => k.StartsWith("dig:", StringComparison.Ordinal) ? "pit:" + k.Split(':')[1] : k).Distinct(StringComparer.Ordinal).ToList();
        int n = 0;
        try
        {
            if (rest.Count > 0) n += await TerrainTaskLinks.SelectAsync(rest);
            else await TerrainTaskLinks.EvalSelAsync("(function(){ var t = window.bim4d && window.bim4d.terrain; if (t && t.shoreClearSel) t.shoreClearSel(); return 0; })()");
            var items = site.Where(k => k.StartsWith(SiteItem, StringComparison.Ordinal)).Select(k => k[SiteItem.Length..]).ToList();
            var routes = site.Where(k => k.StartsWith(SiteRoute, StringComparison.Ordinal)).Select(k => k[SiteRoute.Length..]).ToList();
            var roads = site.Where(k => k.StartsWith(SiteRoad, StringComparison.Ordinal)).Select(k => k[SiteRoad.Length..]).ToList();
            if (int.TryParse(await SiteBridge.EvalAsync("(function(items, routes, roads){ var s = window.bim4d && window.bim4d.anim && window.bim4d.anim.site; if (!s) return 0; try { return s.selectKeys ? (s.selectKeys(items, routes, roads) || 0) : 0; } catch (e) { return 0; } })(" + JsonSerializer.Serialize(items) + "," + JsonSerializer.Serialize(routes) + "," + JsonSerializer.Serialize(roads) + ")"), out var sn))
                n += sn;
            if (els.Count > 0) { n += await ElementView.Instance.SelectAsync(els); }
            else await ElementView.Instance.ClearSelectionAsync();
        }
        catch (Exception) { }
        return n;
    }
    /// <summary>Zoom đến mã GalvoFen đang chọn; false khi trang không hỗ trợ hoặc lỗi.</summary>
    public async Task<bool> ZoomAsync()
    {
        // Only "1" counts as success; a page without zoomBeltarixSel returns "0".
        try { return await SiteBridge.EvalAsync("(function(){ try { if (window.zoomBeltarixSel) { window.zoomBeltarixSel(); return 1; } } catch (e) { } return 0; })()") == "1"; }
        catch (Exception) { return false; }
    }
}
