using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using System.Windows;
using GalvoFen.Services;
using GalvoFen.Terrain;
using GalvoFen.Types;
using Microsoft.Web.WebView2.Core;

namespace GalvoFen.Plan;

public static partial class PlanViewService
{
    /// <summary>Mẫu tờ bản vẽ (khung tên) mà trang kiến trúc có.</summary>
    public sealed record SheetTemplate(string Id, string Name, string Group, bool Dwg);

    /// <summary>Góc nhìn lấy từ trang một lần cho cả loạt tờ cần phối cảnh giai đoạn.</summary>
    private sealed class CamCache
    {
        public bool Done;
        public string? Cam;
        public string? Env;
    }

    // ----- danh mục view -----
    private static Dictionary<string, PlanViewTabUC> _tabs => TabList.All;
    /// <summary>Tab đang mở theo key; để riêng để lập danh mục view (RootOf, tên) không phải nạp kiểu giao diện.</summary>
    private static class TabList { internal static readonly Dictionary<string, PlanViewTabUC> All = new(StringComparer.Ordinal); }
    public static ObservableCollection<PlanViewDef> Plans { get; } = new();
    public static ObservableCollection<PlanViewDef> ArchPlans { get; } = new();
    public static ObservableCollection<PlanViewDef> CeilPlans { get; } = new();
    public static ObservableCollection<PlanViewDef> Sections { get; } = new();
    public static ObservableCollection<PlanViewDef> Elevations { get; } = new();
    public static ObservableCollection<PlanViewDef> Callouts { get; } = new();
    public static ObservableCollection<PlanViewDef> Children { get; } = new();
    /// <summary>Danh mục tờ: một danh sách, thay nội dung tại chỗ khi trang báo danh mục mới rồi báo cây dựng lại.</summary>
    public static List<PlanViewDef> Sheets
    {
        get => _sheets;
        private set
        {
            if (!ReferenceEquals(value, _sheets)) { _sheets.Clear(); _sheets.AddRange(value); }
            try { ViewsRebuilt?.Invoke(); } catch { }
        }
    }
    private static readonly List<PlanViewDef> _sheets = new();

    private static string _plansSig = "\u0001", _sheetsSig = "\u0001", _sectionsSig = "\u0001", _elevSig = "\u0001";
    private static string _calloutsSig = "\u0001", _childrenSig = "\u0001", _sheetRefsSig = "\u0001";
    private static Dictionary<string, string> _sheetRefs = new(StringComparer.Ordinal);
    private static Dictionary<string, string> _viewNames = new(StringComparer.Ordinal);
    private static Dictionary<string, List<string>> _sheetViews = new(StringComparer.Ordinal);
    /// <summary>Mặt bằng mà đường cắt của mặt cắt được vẽ trên đó (key mặt cắt → key mặt bằng).</summary>
    private static readonly Dictionary<string, string> _secBase = new(StringComparer.Ordinal);
    private static readonly HashSet<string> _elevKeys = new(StringComparer.Ordinal);
    private static readonly HashSet<string> _p3dBusy = new(StringComparer.Ordinal);
    private static readonly Dictionary<int, TaskCompletionSource<string>> _calls = new();

    /// <summary>Tường vừa vẽ, sửa hoặc huỷ trên mặt bằng: (id tường, họ, trạng thái).</summary>
    public static event Action<string?, string?, string>? WallSketchChanged;
    /// <summary>Phiên thiết kế hệ chống trên mặt bằng: (id hố, tên hố, trạng thái enter/finish/cancel).</summary>
    public static event Action<string, string, string>? ShoreDesignChanged;

    // ----- nhật ký -----
    private static readonly string TraceFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalvoFen", "plan.log");
    private static readonly object TraceLock = new();

    /// <summary>Ghi một dòng nhật ký của mặt bằng (Debug và %LocalAppData%\GalvoFen\plan.log); không bao giờ ném.</summary>
    internal static void Trace(string s)
    {
        var line = $"[{DateTime.Now:HH:mm:ss.fff}] {s}";
        System.Diagnostics.Debug.WriteLine("[Plan] " + line);
        try { lock (TraceLock) { Directory.CreateDirectory(Path.GetDirectoryName(TraceFile)!); File.AppendAllText(TraceFile, line + Environment.NewLine); } } catch { }
    }

    private static string Caller()
    {
        try { return new System.Diagnostics.StackTrace(2, false).GetFrame(0)?.GetMethod()?.Name ?? "?"; }
        catch { return "?"; }
    }

    // ----- dự án và lời gọi trang -----

    /// <summary>Khoá dự án cho trang: rỗng khi dự án chưa lưu (chỉ ở thư mục tạm).</summary>
    private static string ProjectKey()
    {
        var ctx = ProjectContext.Current;
        if (ctx == null || string.IsNullOrEmpty(ctx.WorkingFolder)) return "";
        if (ctx.IsTransientWorkingFolder && string.IsNullOrEmpty(ctx.SourceInbPath)) return "";
        return ShortHash(Path.GetFullPath(ctx.WorkingFolder).TrimEnd('\\', '/').ToLowerInvariant());
    }

    /// <summary>Chạy biểu thức (có thể là Promise) trong trang chung; kết quả về qua tin planCall
    /// {id, ok, r, err}. Trả cả tin đó, hoặc null khi không có trang hay hết giờ.</summary>
    internal static async Task<JsonElement?> CallAsync(string expr, int timeoutMs = 15000)
    {
        var core = Core;
        if (core == null) return null;
        HookMessages();
        var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        int id = ++_callSeq;
        _calls[id] = tcs;
        var js = "(async function(){ var o; try { var r = await (" + expr + "); o = { type: 'planCall', id: " + id +
                 ", ok: true, r: r === undefined ? null : r }; } catch (e) { o = { type: 'planCall', id: " + id +
                 ", ok: false, err: String(e && e.message || e) }; } try { window.chrome.webview.postMessage(JSON.stringify(o)); } catch (e2) { } })(); 'ok'";
        try { await core.ExecuteScriptAsync(js); }
        catch (Exception ex) { _calls.Remove(id); Trace("Gọi trang lỗi: " + ex.Message); return null; }
        if (await Task.WhenAny(tcs.Task, Task.Delay(timeoutMs)) != tcs.Task) { _calls.Remove(id); return null; }
        try
        {
            using var doc = JsonDocument.Parse(await tcs.Task);
            return doc.RootElement.Clone();
        }
        catch { return null; }
    }

    /// <summary>Giá trị r của tin planCall khi ok; ngược lại null.</summary>
    private static JsonElement? Result(JsonElement? call)
        => call is { ValueKind: JsonValueKind.Object } o && o.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True
           && o.TryGetProperty("r", out var r) && r.ValueKind != JsonValueKind.Null ? r : null;

    private static string? JsonStr(JsonElement r, string k)
        => r.ValueKind == JsonValueKind.Object && r.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>Số nguyên của thuộc tính k, null khi không có hoặc không phải số.</summary>
    private static int? hbn(JsonElement r, string k)
        => r.ValueKind == JsonValueKind.Object && r.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number
           && v.TryGetDouble(out var d) ? (int)Math.Round(d) : null;

    // ----- nạp danh mục từ trang -----

    public static async Task RefreshSheetsAsync()
    {
        try
        {
            var el = Result(await CallAsync("window.bim4d && window.bim4d.planMode && window.bim4d.planMode.sheets ? window.bim4d.planMode.sheets(" +
                                            JsonSerializer.Serialize(ProjectKey()) + ") : null", 20000));
            if (el != null) ApplySheetList(el.Value);
        }
        catch (Exception) { }
    }

    public static async Task RefreshSectionsAsync()
    {
        try
        {
            var el = Result(await CallAsync("window.bim4d && window.bim4d.planMode && window.bim4d.planMode.sections ? window.bim4d.planMode.sections(" +
                                            JsonSerializer.Serialize(ProjectKey()) + ") : null", 20000));
            if (el != null) ApplySectionList(el.Value);
        }
        catch (Exception) { }
    }

    /// <summary>Áp danh sách mặt cắt, mặt đứng (mảng {id, name, elev, base}) lên Sections và Elevations.</summary>
    private static void ApplySectionList(JsonElement lst)
    {
        if (lst.ValueKind != JsonValueKind.Array) return;
        _sectionsLoaded = true;
        var secs = new List<PlanViewDef>();
        var elevs = new List<PlanViewDef>();
        var bases = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var e in lst.EnumerateArray())
        {
            var id = JsonStr(e, "id") ?? "";
            if (id.Length == 0) continue;
            bool elev = e.TryGetProperty("elev", out var ev) && ev.ValueKind == JsonValueKind.True;
            var def = new PlanViewDef { Key = "sec:" + id, Name = JsonStr(e, "name") ?? "", Elev = elev };
            (elev ? elevs : secs).Add(def);
            if (JsonStr(e, "base") is { Length: > 0 } b) bases[def.Key] = b;
        }
        string sig = string.Join("|", secs.Concat(elevs).Select(p => p.Key + "=" + p.Name + (p.Elev ? "e" : "")));
        // Danh sách mặt đứng vừa xoá (ResetElevations) thì áp lại dù chữ ký trùng.
        if (sig == _sectionsSig && _elevSig != "\u0001") return;
        _sectionsSig = sig;
        void apply()
        {
            _elevKeys.Clear();
            foreach (var p in elevs) _elevKeys.Add(p.Key);
            _elevSig = string.Join("|", elevs.Select(p => p.Key));
            _secBase.Clear();
            foreach (var kv in bases) _secBase[kv.Key] = kv.Value;
            Replace(Sections, secs);
            Replace(Elevations, elevs);
            DistributeKids();
        }
        var dd = Application.Current?.Dispatcher;
        if (dd != null && !dd.CheckAccess()) { dd.BeginInvoke(new Action(apply)); return; }
        apply();
    }

    private static void Replace(ObservableCollection<PlanViewDef> col, List<PlanViewDef> list)
    {
        col.Clear();
        foreach (var p in list) col.Add(p);
    }

    private static void ApplyCallout(List<PlanViewDef> list)
    {
        Replace(Callouts, list);
        ApplySheetRefs();
    }

    private static void ApplyChild(List<PlanViewDef> list)
    {
        Replace(Children, list);
        // Mặt bằng kèm view độc lập dựng lại theo danh sách mới.
        _plansSig = "\u0001";
        RefreshPlans();
        RefreshTypedPlans();
        DistributeKids();
    }

    private static void ApplyViewNameMap(Dictionary<string, string> m)
    {
        var old = _viewNames;
        _viewNames = m;
        _plansSig = "\u0001";
        RefreshPlans();
        foreach (var k in old.Keys.Union(m.Keys).ToList())
            if (!(old.TryGetValue(k, out var a) && m.TryGetValue(k, out var b) && a == b)) RetitleTab(k);
    }

    /// <summary>Số tờ đặt view đổi: gán lại SheetRef cho view và báo cây (cả bảng thống kê view) dựng lại.</summary>
    private static void RefreshSchedTabs() => ApplySheetRefs();

    // ----- tầng cho trang -----

    /// <summary>Danh sách tầng [{name, elev}] (JSON) và chữ ký của nó.</summary>
    private static string LevelsJson(out string sig)
    {
        var list = Plans.Where(p => p.Key.StartsWith("lv:", StringComparison.Ordinal) && p.Elevation.HasValue)
            .Select(p => new { key = p.Key, name = p.Key.Substring(3), elev = p.Elevation!.Value, ground = p.IsGround }).ToList();
        var json = JsonSerializer.Serialize(list);
        sig = ShortHash(json);
        return json;
    }

    /// <summary>Đối số cho bim4d.planMode.enter: view, dự án, tầng.</summary>
    private static string? BuildEnterPayload(PlanViewDef? def)
    {
        if (def == null) return null;
        var levels = LevelsJson(out var sig);
        var o = new Dictionary<string, object?>
        {
            ["key"] = def.Key, ["name"] = def.Name, ["title"] = def.Display, ["project"] = ProjectKey(),
            ["parent"] = def.Parent, ["vt"] = def.ViewType, ["ind"] = def.Independent,
            ["elev"] = def.Elevation, ["ground"] = def.IsGround, ["scale"] = def.Scale > 0 ? def.Scale : null,
            ["sheet"] = def.IsSheet ? def.SheetId : null, ["base"] = _secBase.TryGetValue(def.RootKey, out var b) ? b : null,
            ["levels"] = JsonDocument.Parse(levels).RootElement.Clone(), ["levelsSig"] = sig,
        };
        return JsonSerializer.Serialize(o);
    }

    // ----- tab -----

    /// <summary>Tab mặt bằng (không phải tờ, mặt cắt) còn mở.</summary>
    private static bool IsLivePlanTab(PlanViewTabUC? uc)
        => uc != null && !uc.IsClosed && !uc.Def.IsSheet && !uc.Def.IsSectionLike;

    /// <summary>Chụp ảnh mặt bằng đang rời khung 3D (khi xếp khung) trước khi đổi view.</summary>
    private static Task CaptureLeavingAsync() => _holder == null ? Task.CompletedTask : CaptureThumbAsync();

    /// <summary>Mở view tìm thấy từ ô tìm kiếm của trang: tờ theo danh mục tờ, còn lại tra cây view.</summary>
    internal static async void OpenLinkTab(string key, string name)
    {
        try
        {
            if (key.StartsWith("sheet:", StringComparison.Ordinal))
            {
                if (!Sheets.Any(s => s.Key == key)) await RefreshSheetsAsync();
                var sd = Sheets.FirstOrDefault(s => s.Key == key);
                if (sd != null) await OpenAsync(sd);
                return;
            }
            if (FindView(key) != null) Activate(key, name);
            else ActivateAfterRefresh(key, name);
        }
        catch (Exception ex) { Trace($"Mở khung nhìn {key} lỗi: {ex.Message}"); }
    }

    /// <summary>Mở (hoặc dựng lại) hộp Visibility/Graphics cho view của trang đã gửi yêu cầu.</summary>
    private static void ToggleVisibilityGraphics(string? view, string? back, CoreWebView2? core)
    {
        if (core == null) return;
        VgOpener(core, view, back)();
    }

    /// <summary>Báo khoá dự án cho bảng Visibility/Graphics của trang khi dự án đổi.</summary>
    private static async void PushVgProject()
    {
        var core = Core;
        if (core == null || _vgPushing) return;
        var pk = ProjectKey();
        if (pk == _vgKey) return;
        _vgPushing = true;
        try
        {
            var r = await core.ExecuteScriptAsync("(window.bim4d && window.bim4d.vg) ? (window.bim4d.vg.project(" + JsonSerializer.Serialize(pk) + "), 1) : 0");
            if (r == "1") _vgKey = pk;
        }
        catch (Exception) { }
        finally { _vgPushing = false; }
    }

    // ----- sửa địa hình, hệ chống, tường từ mặt bằng -----

    /// <summary>Hố, tường sửa trên mặt bằng: {pits:[…], walls:[…], del:["pit:id"|"wall:id"], hist}.
    /// Tường mới nhận loại đang chờ (TypePlacement).</summary>
    private static void OnTerrainEdit(JsonElement r, Func<string, Task<string>> eval)
    {
        var pits = r.TryGetProperty("pits", out var pe) && pe.ValueKind == JsonValueKind.Array ? pe.Deserialize<List<TerrainPit>>(TerrainDoc.JsonOpts) : null;
        var walls = r.TryGetProperty("walls", out var we) && we.ValueKind == JsonValueKind.Array ? we.Deserialize<List<TerrainWall>>(TerrainDoc.JsonOpts) : null;
        var del = r.TryGetProperty("del", out var de) && de.ValueKind == JsonValueKind.Array
            ? de.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).ToHashSet(StringComparer.Ordinal) : new HashSet<string>();
        var hist = JsonStr(r, "hist");
        Application.Current?.Dispatcher.BeginInvoke(new Action(async () =>
        {
            string? msg = null;
            try
            {
                var svc = TerrainService.Instance;
                var d = svc.Doc.Clone();
                d.Pits.RemoveAll(p => del.Contains("pit:" + p.Id));
                d.Walls.RemoveAll(w => del.Contains("wall:" + w.Id));
                foreach (var p in pits ?? new())
                {
                    int i = d.Pits.FindIndex(x => x.Id == p.Id);
                    if (i >= 0) d.Pits[i] = p; else d.Pits.Add(p);
                }
                foreach (var w in walls ?? new())
                {
                    int i = d.Walls.FindIndex(x => x.Id == w.Id);
                    if (i >= 0) d.Walls[i] = w; else { TypePlacement.ApplyPending(w); d.Walls.Add(w); }
                }
                if (!svc.Commit(d, out var err, hist)) msg = err ?? "Không ghi được địa hình.";
            }
            catch (Exception ex) { msg = "Không ghi được địa hình: " + ex.Message; }
            if (msg == null) return;
            Trace("Sửa địa hình trên mặt bằng: " + msg);
            try { await eval("(window.beltarixPlan && window.beltarixPlan.cmd) ? window.beltarixPlan.cmd('note', " + JsonSerializer.Serialize(msg) + ") : null"); } catch { }
        }));
    }

    /// <summary>Hệ chống sửa trên mặt bằng: khoá trục {pit, lock, mode, hist}, hoặc sửa tay
    /// {pit, convert | man, back, backMode, hist}.</summary>
    private static void OnShoreEdit(JsonElement r, Func<string, Task<string>> eval)
    {
        var id = JsonStr(r, "pit");
        if (string.IsNullOrEmpty(id)) return;
        var hist = JsonStr(r, "hist");
        T? Read<T>(string k) where T : class
            => r.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Object ? v.Deserialize<T>(TerrainDoc.JsonOpts) : null;
        bool convert = r.TryGetProperty("convert", out var cv) && cv.ValueKind == JsonValueKind.True;
        bool manual = convert || r.TryGetProperty("man", out _);
        var lk = Read<TerrainShoreLock>("lock");
        var man = Read<TerrainShoreManual>("man");
        var back = Read<TerrainShoreLock>("back");
        var mode = JsonStr(r, "mode");
        var backMode = JsonStr(r, "backMode");
        Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
        {
            if (manual) ApplyShoreManual(convert, id, hist, eval, man, back, backMode);
            else ApplyShoreAxis(id, lk, mode, hist, eval);
        }));
    }

    /// <summary>Phiên thiết kế hệ chống trên mặt bằng đổi trạng thái {pit, name, state}.</summary>
    private static void OnShoreDesign(JsonElement r)
    {
        var id = JsonStr(r, "pit") ?? "";
        var name = JsonStr(r, "name") ?? "";
        var state = JsonStr(r, "state") ?? "";
        if (id.Length == 0) return;
        Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
        {
            try { ShoreDesignChanged?.Invoke(id, name, state); } catch (Exception ex) { Trace("Thiết kế hệ chống: " + ex.Message); }
        }));
    }

    /// <summary>Tường vẽ trên mặt bằng đổi trạng thái {wallId, kind, state}.</summary>
    private static void OnWallSketch(JsonElement r)
    {
        var id = JsonStr(r, "wallId");
        var kind = JsonStr(r, "kind");
        var state = JsonStr(r, "state") ?? "";
        try { WallSketchChanged?.Invoke(id, kind, state); } catch (Exception ex) { Trace("Tường vẽ trên mặt bằng: " + ex.Message); }
    }
}
