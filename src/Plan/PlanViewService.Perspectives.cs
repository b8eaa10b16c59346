/*
 * Keeps the perspective (3D view) definitions in PerspectiveService and the phase settings in
 * PhaseViews2D in step with the sheet page in the embedded browser. It builds JavaScript calls
 * through CallAsync and reads back the JSON results. Host-side changes go out to the page: a
 * debounced full push of all non-main perspectives, per-sheet placement and removal, and a sheet's
 * phase, which then spreads to the perspectives the page reports as attached. Page messages come
 * in through OnSheetOpenPersp and OnSheetPerspMsg, which queue their work on the UI dispatcher.
 * Before printing, the sheet's phase is applied to the 3D model and the code waits for the viewer
 * to settle.
 */
using System.Globalization;
using System.Text;
using System.Windows;
using System.Text.Json;
using GalvoFen.Phasing;

namespace GalvoFen.Plan;

public static partial class PlanViewService
{
    // Khung nhìn 3D: tạo phối cảnh khi cần

    private static async Task EnsurePhase3DAsync(string sheetId, string name, CamCache cc)
    {
        // _p3dBusy is a per-sheet reentrancy guard. Add returns false if this sheet is already
        // being handled, so an overlapping call returns at once. The finally block frees the id on
        // every exit, including the early returns below and exceptions.
        if (!_p3dBusy.Add(sheetId)) return;
        try
        {
            if (Core == null) return;
            PerspectiveService.EnsureWatching();
            if (!PerspectiveService.Loaded) { Trace("Phối cảnh giai đoạn: chưa mở dự án"); return; }
            // A blank name falls back to the default phase-view name; otherwise it is trimmed so
            // surrounding spaces don't block the lookup.
            name = string.IsNullOrWhiteSpace(name) ? "3D giai đoạn thi công" : name.Trim();
            // Only non-main perspectives are matched, by name, ignoring case under the current
            // culture. A main view with the same name does not count, so a new perspective is
            // still created.
            var def = PerspectiveService.Views.FirstOrDefault(v => !v.IsMain
                && string.Equals(v.Name, name, StringComparison.CurrentCultureIgnoreCase));
            if (def == null)
            {
                // Done is set before the await, so the page is asked for a camera only once per
                // CamCache, even if that call returns nothing.
                if (!cc.Done)
                {
                    cc.Done = true;
                    // The guarded expression evaluates to null when the page has no sheetPhaseCam,
                    // so a page that isn't ready yields no camera instead of a script error.
                    var wv = Result(await CallAsync(
                        "window.bim4d && window.bim4d.planMode && window.bim4d.planMode.sheetPhaseCam ? window.bim4d.planMode.sheetPhaseCam() : null"));
                    // Only accepted when the result is an object whose "cam" is also an object.
                    // The camera is kept as raw JSON text, together with the "env" string.
                    if (wv is { } w && w.ValueKind == JsonValueKind.Object
                        && w.TryGetProperty("cam", out var wc) && wc.ValueKind == JsonValueKind.Object)
                    { cc.Cam = wc.GetRawText(); cc.Env = JStr(w, "env"); }
                }
                // Without a camera no perspective is created, and the sheet stays without a phase
                // perspective on this call.
                if (cc.Cam == null) { Trace("Phối cảnh giai đoạn: chưa có mô hình, thiết bị để lấy góc nhìn (" + name + "), lần mở tờ sau thử lại"); return; }
                def = PerspectiveService.Create(name, cc.Cam, cc.Env, null, null);
                if (def == null) return;
                Trace("Tạo phối cảnh " + def.Name + " cho tờ " + sheetId);
            }
            // Both found and newly created definitions go through PerspPayload, so the page gets
            // the same keys as in the full push.
            var pPayload = PerspPayload(def);
            // Each argument is JSON-serialized, which makes it a quoted, escaped JavaScript
            // literal inside the script text.
            var res = Result(await CallAsync(
                "window.bim4d.planMode.sheetPlacePersp(" + JsonSerializer.Serialize(ProjectKey()) +
                "," + JsonSerializer.Serialize(sheetId) + "," + JsonSerializer.Serialize(pPayload) + ")"));
            // Counts as placed only when the result is an object whose "ok" is exactly true. Any
            // other shape, or no result, is a failure.
            var ok = res is { } pr && pr.ValueKind == JsonValueKind.Object && pr.TryGetProperty("ok", out var pk) && pk.ValueKind == JsonValueKind.True;
            // After a successful placement, the sheet's phase is copied to the perspective, but
            // only if the perspective has no phase setting of its own.
            if (ok) SheetPhaseToPersp(sheetId, def.Id);
            // On failure the trace gives the page's "reason", or says the page didn't answer when
            // there was no result.
            Trace("Đặt phối cảnh " + def.Name + " vào tờ " + sheetId + (ok ? "" : " không được: " + (res is { } pf ? (JStr(pf, "reason")) : "trang không trả lời")));
        }
        finally { _p3dBusy.Remove(sheetId); }
    }

    /// <summary>
    /// The id is read right away, and the rest is queued on the UI dispatcher. The handler
    /// therefore returns before the perspective opens. If there is no Application, nothing happens.
    /// </summary>
    internal static void OnSheetOpenPersp(JsonElement r)
    {
        var id = JStr(r, "id");
        // The async lambda cast to Action is fire-and-forget. The inner try/catch is the only
        // thing that handles errors raised after the first await.
        System.Windows.Application.Current?.Dispatcher.BeginInvoke((Action)(async () =>
        {
            try
            {
                PerspectiveService.EnsureWatching();
                var def = PerspectiveService.Find(id);
                if (def == null) { BTMessage.Show("Không tìm thấy phối cảnh của khung nhìn này (có thể đã xoá ở Browser).", MessageInfo.Information, MessageButtons.OK, "Phối cảnh"); return; }
                var (ok, msg) = await PerspectiveService.OpenAsync(def, false);
                // A message is shown only when opening fails and there is a non-empty message to
                // show.
                if (!ok && !string.IsNullOrEmpty(msg)) BTMessage.Show(msg, MessageInfo.Information, MessageButtons.OK, "Phối cảnh");
            }
            catch (Exception ex) { Trace("Mở phối cảnh " + id + " lỗi: " + ex.Message); }
        }));
    }

    /// <summary>
    /// Debounces pushes. Each call restarts a 700 ms timer at Background priority, so a burst of
    /// calls gives one push 700 ms after the last one. Every exception is swallowed.
    /// </summary>
    internal static void PerspPushSoon()
    {
        try
        {
            if (_perspPushTimer == null)
            {
                var d = System.Windows.Application.Current?.Dispatcher;
                // With no application dispatcher (for example during shutdown), nothing is
                // scheduled.
                if (d == null) return;
                // The timer has to be built on the UI thread so that it binds to that dispatcher.
                // A call from another thread re-posts itself there first.
                if (!d.CheckAccess()) { d.BeginInvoke((Action)PerspPushSoon); return; }
                _perspPushTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background, d)
                { Interval = TimeSpan.FromMilliseconds(700) };
                // The tick stops the timer first, so it fires once per burst instead of repeating
                // every 700 ms.
                _perspPushTimer.Tick += async (_, _) => { _perspPushTimer.Stop(); await PushPerspAsync(); };
            }
            // Ở luồng ngầm: đẩy sang luồng giao diện trước khi đụng DispatcherTimer
            if (!_perspPushTimer.Dispatcher.CheckAccess()) { _perspPushTimer.Dispatcher.BeginInvoke((Action)PerspPushSoon); return; }
            // Stop then Start resets the interval. Calls at 0, 400 and 900 ms give a single push
            // at about 1600 ms.
            _perspPushTimer.Stop();
            _perspPushTimer.Start();
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Sends every non-main perspective to the page in one list. The page answers with how many 3D
    /// frames it changed. Errors are swallowed because this runs from the timer tick.
    /// </summary>
    private static async Task PushPerspAsync()
    {
        try
        {
            if (Core == null) return;
            PerspectiveService.EnsureWatching();
            if (!PerspectiveService.Loaded) return;
            var list = PerspectiveService.Views.Where(v => !v.IsMain).Select(PerspPayload).ToList();
            var pa = new Dictionary<string, object?> { ["full"] = true, ["list"] = list };
            var res = Result(await CallAsync(
                "window.bim4d && window.bim4d.planMode && window.bim4d.planMode.sheetPersp ? window.bim4d.planMode.sheetPersp(" +
                JsonSerializer.Serialize(ProjectKey()) + "," + JsonSerializer.Serialize(pa) + ") : 0"));
            // The guarded call returns 0 when sheetPersp is missing, so in that case nothing is
            // traced.
            if (res is { } r && r.ValueKind == JsonValueKind.Number && r.GetInt32() > 0)
                Trace("Khung nhìn 3D trên tờ đổi theo phối cảnh (" + r.GetInt32() + " mục)");
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Builds the shape of a perspective as the page sees it. The full push, single placement and
    /// duplicate placement all use it, so they send the same keys; the duplicate path adds "at".
    /// </summary>
    private static Dictionary<string, object?> PerspPayload(PerspectiveDef v) => new()
    {
        ["id"] = v.Id,
        ["name"] = v.Name,
        ["cam"] = v.Camera,
        ["env"] = v.Env,
        ["sec"] = v.Section,
        ["crop"] = v.Crop,
        ["lock"] = v.Locked
    };

    // Khung nhìn 3D trên tờ: dữ liệu mà trang ban cho biết (cắt/giữ)
    internal static void OnSheetPerspMsg(string type, JsonElement r0)
    {
        // Clone gives an element that no longer depends on the caller's JsonDocument. This is
        // needed because r is read later, inside the dispatcher callback.
        var r = r0.Clone();
        var wk = JStr(r, "key");
        // A message tagged with another project's key is dropped. A message with no key is
        // accepted.
        if (wk.Length > 0 && wk != ProjectKey()) return;
        System.Windows.Application.Current?.Dispatcher.BeginInvoke((Action)(async () =>
        {
            try
            {
                PerspectiveService.EnsureWatching();
                // Unknown message types fall through and do nothing.
                switch (type)
                {
                    case "sheetPerspCrop":
                    {
                        var d = PerspectiveService.Find(JStr(r, "id"));
                        if (d == null) break;
                        // The crop is applied only when it is an object, and it is stored as raw
                        // JSON text.
                        if (r.TryGetProperty("crop", out var crop) && crop.ValueKind == JsonValueKind.Object)
                            PerspectiveService.SetCrop(d, crop.GetRawText(), false);
                        break;
                    }
                    case "sheetPerspLock":
                    {
                        var d = PerspectiveService.Find(JStr(r, "id"));
                        if (d == null) break;
                        // An "on" value of exactly true saves the orientation and locks. Anything
                        // else, including a missing "on", unlocks.
                        if (r.TryGetProperty("on", out var on) && on.ValueKind == JsonValueKind.True)
                            await PerspectiveService.SaveOrientationAndLockAsync(d);
                        else
                            await PerspectiveService.UnlockAsync(d);
                        break;
                    }
                    // Khung 3D mới hoặc nhân bản trên tờ: tạo phối cảnh rồi gắn cho khung đó.
                    case "sheetPerspNew": await NewPerspForSheetAsync(r); break;
                    case "sheetPerspDup": await DupPerspForSheetAsync(r); break;
                }
            }
            catch (Exception ex)
            {
                // The error is traced and also written to the error log. A failure while logging
                // is swallowed, so nothing escapes the dispatcher callback.
                Trace("Phối cảnh của khung nhìn 3D (" + type + ") lỗi: " + ex.Message);
                
                try { App.WriteErrorLog("PlanViewService.OnSheetPerspMsg", ex); } catch { }
            }
        }));
    }

    // Tên phối cảnh sinh từ tên khung 3D trên tờ ("3D giai đoạn hoàn thiện", "3D View 1" ...).
    // Bỏ những tên không có nghĩa.
    private static string PerspNameOf(string s)
    {
        // Null is treated as empty. An empty result means the frame name is not used as the
        // perspective name.
        s = (s ?? "").Trim();
        if (s.Length == 0) return "";
        var vi = CultureInfo.GetCultureInfo("vi-VN");
        var u = s.ToUpper(vi); // in hoa đúng kiểu vi-VN
        // Comparing in upper case lets generic labels match in any casing, and they are dropped.
        if (u == "PHỐI CẢNH" || u == "PHỐI CẢNH 3D" || u == "3D VIEW" || u == "GÓC NHÌN") return "";
        // Only all-capital names that contain at least one letter are changed to sentence case.
        // For example, "TẦNG 5" becomes "Tầng 5". Mixed-case names, and names made only of digits
        // such as "123", are kept as given.
        if (s == u && s.Any(char.IsLetter))
        {
            var lower = s.ToLower(vi); // tên viết HOA cả thành ra in thường
            s = char.ToUpper(lower[0], vi) + lower.Substring(1);
        }
        return s;
    }

    #region Khung 3D trên tờ
    // Tạo phối cảnh mới cho từng khung 3D trên tờ
    private static async Task NewPerspForSheetAsync(JsonElement r)
    {
        var sheet = JStr(r, "sheet");
        // Needs a sheet id and a "list" array; otherwise it returns without tracing anything.
        if (sheet.Length == 0 || !r.TryGetProperty("list", out var list) || list.ValueKind != JsonValueKind.Array) return;
        if (Core == null || !PerspectiveService.Loaded) { Trace("Tạo phối cảnh cho khung nhìn 3D: chưa mở dự án"); return; }
        var links = new List<Dictionary<string, object?>>();
        foreach (var it in list.EnumerateArray())
        {
            var vp = JStr(it, "vp");
            // Items without a "vp" frame id or an object "cam" are skipped. A missing crop becomes
            // "".
            if (vp.Length == 0 || !it.TryGetProperty("cam", out var cam) || cam.ValueKind != JsonValueKind.Object) continue;
            var crop = it.TryGetProperty("crop", out var cp) && cp.ValueKind == JsonValueKind.Object ? cp.GetRawText() : "";
            var d = PerspectiveService.Create(PerspNameOf(JStr(it, "name")), cam.GetRawText(),
                JStr(it, "env"), JStr(it, "sec"), crop);
            // Only perspectives that were actually created get a link. Each link pairs the frame
            // id "vp" with the new perspective's id and name, so the page can attach them.
            if (d != null) links.Add(new Dictionary<string, object?> { ["vp"] = vp, ["id"] = d.Id, ["name"] = d.Name });
        }
        // If nothing was created, the page is not called.
        if (links.Count == 0) return;
        var res = Result(await CallAsync(
            "window.bim4d && window.bim4d.planMode && window.bim4d.planMode.sheetPerspLink ? window.bim4d.planMode.sheetPerspLink(" +
            JsonSerializer.Serialize(ProjectKey()) + "," + JsonSerializer.Serialize(sheet) + "," + JsonSerializer.Serialize(links) + ") : 0"));
        // The trace gives how many were created and how many the page linked. A missing
        // sheetPerspLink returns 0, which is reported as zero linked.
        Trace("Tạo " + links.Count + " phối cảnh cho khung nhìn 3D của tờ " + sheet + (res is { } rr && rr.ValueKind == JsonValueKind.Number ? ", gắn " + rr.GetInt32() + " khung" : ", trang không trả lời"));
    }

    private static async Task DupPerspForSheetAsync(JsonElement r)
    {
        var sheet = JStr(r, "sheet");
        // The source is looked up before the checks. A missing sheet, source or Core ends the call
        // with no trace.
        var src = PerspectiveService.Find(JStr(r, "id")); // phối cảnh của khung gốc
        if (sheet.Length == 0 || src == null || Core == null) return;
        var d = await PerspectiveService.DuplicateAsync(src)!;
        if (d == null) return;
        var pn = PerspPayload(d);
        // "at" is copied only when it is an array of exactly two numbers, and it is sent on as a
        // two-number array.
        if (r.TryGetProperty("at", out var at) && at.ValueKind == JsonValueKind.Array && at.GetArrayLength() == 2
            && at[0].ValueKind == JsonValueKind.Number && at[1].ValueKind == JsonValueKind.Number)
            pn["at"] = new[] { at[0].GetDouble(), at[1].GetDouble() };
        var res = Result(await CallAsync(
            "window.bim4d.planMode.sheetPlacePersp(" + JsonSerializer.Serialize(ProjectKey()) + "," + JsonSerializer.Serialize(sheet) + "," + JsonSerializer.Serialize(pn) + ")"));
        // Uses the same "ok exactly true" test as the placement in EnsurePhase3DAsync.
        var ok = res is { } ry && ry.ValueKind == JsonValueKind.Object && ry.TryGetProperty("ok", out var ok2) && ok2.ValueKind == JsonValueKind.True;
        Trace("Nhân bản phối cảnh " + src.Name + " thành " + d.Name + " để đặt lên tờ " + sheet + (ok ? "" : ": đặt không được"));
    }

    // Xoá phối cảnh: dọn khung 3D và thanh khung của phối cảnh đó trên tờ (id = mã phối cảnh)
    internal static async void PerspRemoveFromSheets(string id)
    {
        try
        {
            // The method is async void, so callers cannot await it. Every exception is caught
            // here, so none reach the synchronization context.
            if (Core == null || string.IsNullOrEmpty(id)) return;
            var res = Result(await CallAsync(
                "window.bim4d && window.bim4d.planMode && window.bim4d.planMode.sheetPerspRemove ? window.bim4d.planMode.sheetPerspRemove(" +
                JsonSerializer.Serialize(ProjectKey()) + "," + JsonSerializer.Serialize(id) + ") : 0"));
            // The guarded call returns 0 when sheetPerspRemove is missing, and zero removals are
            // not traced.
            if (res is { } r && r.ValueKind == JsonValueKind.Number && r.GetInt32() > 0)
                Trace("Bỏ " + r.GetInt32() + " khung nhìn 3D của phối cảnh vừa xoá");
        }
        catch (Exception) { }
    }
    #endregion

    /// <summary>
    /// A null or unknown sheet gives an empty array, never null. Known sheets get the stored list,
    /// exposed read-only.
    /// </summary>
    internal static IReadOnlyList<string> SheetViewKeys(string? sheetId) =>
        sheetId != null && _sheetViews.TryGetValue(sheetId, out var l) ? l : Array.Empty<string>();

    /// <summary>
    /// Replaces the whole map reference instead of merging, so readers see either the old map or
    /// the new one.
    /// </summary>
    private static void NoteSheetViews(Dictionary<string, List<string>> map) => _sheetViews = map;

    internal sealed class SheetSite
    {
        public GalvoFen.Phasing.SheetPhaseRules.SheetInfo Info = new();
        public bool PhMig;            // tờ đã bàn giai đoạn từ lâu, không tra gần đúng nữa
        public string Ph = "";        // giai đoạn anh đã chọn (bỏ qua tra gần đúng)
        public string Number = "", Name = "";
    }

    internal static async Task<SheetSite?> SheetSiteInfoAsync(string sheetId)
    {
        if (Core == null || string.IsNullOrEmpty(sheetId)) return null;
        var res = Result(await CallAsync("window.bim4d.planMode.sheetSite(" + JsonSerializer.Serialize(ProjectKey()) + "," + JsonSerializer.Serialize(sheetId) + ")", 20000));
        if (res is not { } r || r.ValueKind != JsonValueKind.Object) return null;
        // phMig counts only when it is exactly true. Text fields come from JStr and "sl"/"st" from
        // hbn.
        return new SheetSite
        {
            Info = new GalvoFen.Phasing.SheetPhaseRules.SheetInfo
            {
                Type = JStr(r, "type"),
                Pit = JStr(r, "pit"),
                Sl = hbn(r, "sl"),
                St = hbn(r, "st"),
                Day = JStr(r, "day")
            },
            PhMig = r.TryGetProperty("phMig", out var mig) && mig.ValueKind == JsonValueKind.True,
            Ph = JStr(r, "ph"),
            Number = JStr(r, "number"),
            Name = JStr(r, "name")
        };
    }
    #region Giai đoạn của tờ
    internal static void SetSheetPhase(string sheetId, string? phaseId, string? filterId)
    {
         // Fire-and-forget: the returned task is discarded.
         _ = SetSheetPhaseAsync(sheetId, phaseId, filterId); // bấm từ ngăn Properties (cửa sổ)
    }

    /// <summary>Chọn giai đoạn trên Properties.</summary>
    internal static Task SetSheetPhaseAsync(string sheetId, string? phaseId, string? filterId)
    {
        if (string.IsNullOrEmpty(sheetId)) return Task.CompletedTask;
        // A sheet's phase is stored under the owner key "sheet:"+id. Attached perspectives use
        // "persp:"+id.
        var own = "sheet:" + sheetId;
        // The old phase is captured before the change, so the push can tell which perspectives
        // still follow it.
        var oldPhase = PhaseViews2D.GetOwn(own)?.PhaseId ?? "";
        // When both the new and old phase are empty, nothing is written. An empty phaseId is
        // stored as null, which clears the setting.
        if (!string.IsNullOrEmpty(phaseId) || oldPhase.Length > 0) PhaseViews2D.Set(own, string.IsNullOrEmpty(phaseId) ? null : phaseId, filterId);
        return PushSheetPhaseAsync(sheetId, oldPhase);
    }

    // Đẩy giai đoạn vào tờ (khung 3D, thanh khung, nhãn cắt) rồi lan sang phối cảnh gắn trên tờ
    private static async Task PushSheetPhaseAsync(string sheetId, string oldPhase)
    {
        try
        {
            if (Core == null) return;
            var s = PhaseViews2D.GetOwn("sheet:" + sheetId);
            // ep stays null when the sheet has no phase setting, and the page then receives null.
            object? ep = null;
            if (s != null)
            {
                var (name, fin) = PhaseInfo(s.PhaseId);
                ep = new { id = s.PhaseId, name, fin };
            }
            var pk = JsonSerializer.Serialize(ProjectKey());
            var sk = JsonSerializer.Serialize(sheetId);
            // The promise chain refreshes sheetSite first, then calls sitePhase. Its result should
            // carry a "persps" array of attached perspective ids.
            var res = Result(await CallAsync("window.bim4d.planMode.sheetSite(" + pk + "," + sk + ")" +
                ".then(function(){ var S = window.BeltarixPlanSheet; return S && S.sitePhase ? S.sitePhase(" + pk + "," + sk + "," + JsonSerializer.Serialize(ep) + ") : null; })", 20000));
            // For any other result shape, no perspective is touched.
            if (res is not { } r || r.ValueKind != JsonValueKind.Object || !r.TryGetProperty("persps", out var pa) || pa.ValueKind != JsonValueKind.Array) return;
            var ph = s?.PhaseId ?? "";
            foreach (var pid in pa.EnumerateArray())
            {
                var id = pid.ValueKind == JsonValueKind.String ? pid.GetString() ?? "" : "";
                if (id.Length == 0) continue;
                var own = "persp:" + id;
                var cur = PhaseViews2D.GetOwn(own)?.PhaseId ?? "";
                if (cur == ph) continue;
                // A perspective changes only if it has no phase or still holds the sheet's old
                // phase. Example: old "A", new "B". A perspective with "" or "A" becomes "B"; one
                // with "C" keeps "C". Clearing the sheet sets null on the perspectives that had
                // "A".
                if (cur.Length == 0 || cur == oldPhase)
                    PhaseViews2D.Set(own, ph.Length == 0 ? null : ph, s?.FilterId);
            }
        }
        catch (Exception ex) { Trace("Báo giai đoạn của tờ " + sheetId + " lỗi: " + ex.Message); }
    }

    // Trùng giai đoạn sang phối cảnh gắn trên tờ
    internal static void SheetPhaseToPersp(string sheetId, string perspId)
    {
        try
        {
            var s = PhaseViews2D.GetOwn("sheet:" + sheetId);
            if (s == null || string.IsNullOrEmpty(perspId)) return;
            var own = "persp:" + perspId;
            // Writes only when the perspective has no setting at all, so it never overrides a
            // phase set on it directly.
            if (PhaseViews2D.GetOwn(own) == null) PhaseViews2D.Set(own, s.PhaseId, s.FilterId);
        }
        catch (Exception ex) { Trace("Giai đoạn phối cảnh của tờ lỗi: " + ex.Message); }
    }

    private static (string Name, string Fin) PhaseInfo(string phaseId)
    {
        try
        {
            var s = PhaseService.Instance;
            if (!s.HasProject) return ("", "");
            // Finds the phase window by id in the master project. The name is "Code Name", or just
            // Name when the code is blank. Fin is the end date as dd/MM/yyyy, or "" when there is
            // none. Any exception gives two empty strings.
            var w = s.Windows(s.MasterProject(out _)).FirstOrDefault(x => x.Id == phaseId);
            if (w == null) return ("", "");
            var name = string.IsNullOrWhiteSpace(w.Code) ? w.Name : w.Code + " " + w.Name;
            return (name, w.EndDate?.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) ?? "");
        }
        catch { return ("", ""); }
    }

    // Tờ mở lên: tự gắn giai đoạn cho tờ chưa gắn, lấy theo loại/cao độ tầng/hạng mục. Trả có đổi gì không.
    internal static async Task<bool> SyncSheetPhaseAsync(PlanViewTabUC uc)
    {
        try
        {
            var sheetId = uc.Def.SheetId;
            if (sheetId.Length == 0 || uc.IsClosed) return false;
            var s = PhaseViews2D.GetOwn("sheet:" + sheetId);
            // When a phase is already set, it is only re-sent to the page, with the current phase
            // as the old one. Returns false because nothing changed.
            if (s != null) { await PushSheetPhaseAsync(sheetId, s.PhaseId); return false; } // anh đã chọn: báo lại lên tờ
            // Toàn bộ đã đổi giai đoạn (PhMig) thì xem anh bỏ trống tờ này là bàn riêng: không gắn lại
            var si = await SheetSiteInfoAsync(sheetId);
            // No auto-assignment when there is no site info, no sheet type, or the sheet is marked
            // PhMig.
            if (si == null || si.Info.Type.Length == 0 || si.PhMig) return false;
            var ctx = GalvoFen.Phasing.SheetPhaseRules.Ctx.Create();
            if (ctx == null || !ctx.HasPhases) return false;
            var pid = GalvoFen.Phasing.SheetPhaseRules.Auto(ctx, si.Info);
            // When no rule matches, an empty phase is still pushed so the page gets the sheet's
            // current state. Returns false.
            if (pid == null) { await PushSheetPhaseAsync(sheetId, ""); return false; }
            await SetSheetPhaseAsync(sheetId, pid, null);
            var w = ctx.Find(pid);
            var nm = w == null ? "" : (string.IsNullOrWhiteSpace(w.Code) ? w.Name : w.Code + " " + w.Name);
            // A 10-character Day is read as YYYY-MM-DD and shown as DD/MM/YYYY.
            var hint = si.Info.Day.Length == 10 ? " (trước đây theo ngày " + si.Info.Day.Substring(8, 2) + "/" + si.Info.Day.Substring(5, 2) + "/" + si.Info.Day.Substring(0, 4) + ")" : "";
            Trace("Tờ " + sheetId + " tự gắn giai đoạn " + nm + hint);
            NoteToast.Show("Tờ " + (si.Number.Length > 0 ? si.Number : si.Name) + " theo giai đoạn " + nm + hint + ". Đổi ở bảng Properties của tờ.");
            return true;
        }
        catch (Exception ex) { Trace("Xét giai đoạn của tờ lỗi: " + ex.Message); return false; }
    }

    // Trước khi xuất bản vẽ: áp giai đoạn của tờ lên mô hình 3D để khung nhìn 3D sau khi dựng tự theo.
    // Có giai đoạn riêng thì trả true: dựng lại rồi chờ trang xác nhận ảnh 3D đã khớp.
    internal static async Task<bool> PrepareSheetPhaseForPrintAsync(PlanViewTabUC uc)
    {
        var key = uc.Def.Key;
        // Looks up the setting by the view's Key. With no setting it returns false at once, and no
        // busy text is shown.
        PhaseViewSetting? ps = PhaseViews2D.Get(key);
        if (ps == null) return false;
        var nm = PhaseInfo(ps.PhaseId).Name;
        uc.ShowBusy("Đang áp giai đoạn " + nm + "...");
        // Order matters: apply the phase to 3D, wait for the viewer to settle, then ask the page
        // to refresh so the rebuilt 3D frames show the phase.
        await PhaseView3D.Instance.ApplyBorrowedNowAsync(key);
        await SettleViewerAsync();
        await CallAsync("window.bim4d.planMode.sheetRefresh()", 20000);
        uc.ShowBusy("Đang dựng bản vẽ để xuất PDF...");
        return true;
    }

    // Chờ thiết bị xem ngừng bận (tải LOD, đổi luật theo giai đoạn) rồi chờ thêm một nhịp
    private static async Task SettleViewerAsync()
    {
        // The first 250 ms lets the viewer start being busy before polling. It then polls every 80
        // ms for at most 8 s; a failing poll counts as idle. A final 300 ms follows, so the worst
        // case is about 8.6 s.
        await Task.Delay(250);
        var cam = GalvoFen.Sets.CameraAnimationService.Instance;
        var t0 = DateTime.UtcNow;
        while ((DateTime.UtcNow - t0).TotalMilliseconds < 8000)
        {
            bool busy;
            try { busy = await cam.IsViewer4DBusyAsync(); } catch { busy = false; }
            if (!busy) break;
            await Task.Delay(80);
        }
        await Task.Delay(300);
    }
    #endregion
}
