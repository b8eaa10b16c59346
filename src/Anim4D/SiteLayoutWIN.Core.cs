/*
 * Handles the placement window's commands and the JSON messages sent back by the 3D viewer. The
 * Str, Num, Bool, Arr and PoseOf readers turn each message field into null, 0 or false when it is
 * missing or of the wrong kind, so handlers only need to check for those. Commands start an
 * interaction through SiteBridge, return if the window closed during the await, then record _mode.
 * The viewer's later messages (placed, moved, edge, measured, route drawn) are applied to _vm,
 * followed by CommitNow and a SetStatus message. _selFromViewer and _routeFromViewer are set only
 * for the duration of a selection change made here; HookRoutes reads _routeFromViewer so a
 * selection that came from the viewer is not sent back to it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace GalvoFen.Anim4D;

/// <summary>
/// Phần lõi của cửa sổ Bố trí mặt bằng: mở phiên, đặt / dời / nhân bản / xoá thiết bị, canh cạnh,
/// đo, tuyến rào, mốc, tin nhắn từ vùng 3D và các hàm đọc JSON dùng chung.
/// </summary>
public partial class SiteLayoutWIN
{
    // ---------------- JSON từ vùng 3D ----------------

    /// <summary>Chuỗi trong tin nhắn; thiếu hoặc rỗng → null ("" = vẽ mới, như SiteLayoutService).</summary>
    private static string? Str(JsonElement m, string k)
        => m.ValueKind == JsonValueKind.Object && m.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String && v.GetString() is { Length: > 0 } s ? s : null;

    /// <summary>Số trong tin nhắn; thiếu hoặc không phải số → 0.</summary>
    private static double Num(JsonElement m, string k)
        => m.ValueKind == JsonValueKind.Object && m.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number && double.IsFinite(v.GetDouble()) ? v.GetDouble() : 0;

    /// <summary>
    /// Only a JSON true counts; false, a missing key, or the string "true" all give false.
    /// </summary>
    private static bool Bool(JsonElement m, string k)
        => m.ValueKind == JsonValueKind.Object && m.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>Mảng 3 số hữu hạn; khác → null.</summary>
    private static double[]? Arr(JsonElement m, string k)
    {
        // Needs an object with an array of at least three elements; any elements after the third
        // are ignored.
        if (m.ValueKind != JsonValueKind.Object || !m.TryGetProperty(k, out var a) || a.ValueKind != JsonValueKind.Array || a.GetArrayLength() < 3) return null;
        var r = new double[3];
        for (int i = 0; i < 3; i++)
        {
            // One non-numeric or non-finite value among the first three rejects the whole
            // position.
            if (a[i].ValueKind != JsonValueKind.Number || !double.IsFinite(a[i].GetDouble())) return null;
            r[i] = a[i].GetDouble();
        }
        return r;
    }

    /// <summary>
    /// Keeps only the finite numeric members of the "pose" object and skips all others. An empty
    /// result becomes null, so callers see "no pose" rather than an empty dictionary.
    /// </summary>
    private static Dictionary<string, double>? PoseOf(JsonElement m)
    {
        if (m.ValueKind != JsonValueKind.Object || !m.TryGetProperty("pose", out var p) || p.ValueKind != JsonValueKind.Object) return null;
        var d = new Dictionary<string, double>();
        foreach (var kv in p.EnumerateObject())
            if (kv.Value.ValueKind == JsonValueKind.Number && double.IsFinite(kv.Value.GetDouble())) d[kv.Name] = kv.Value.GetDouble();
        return d.Count > 0 ? d : null;
    }

    private static string F(double v) => SiteLayoutVM.F(v);

    /// <summary>
    /// The whenNull text is passed through to SiteBridge.ParseOk together with the viewer's reply.
    /// </summary>
    private static (bool Ok, string? Reason) OkOf(string? r, string whenNull) => SiteBridge.ParseOk(r, whenNull);

    /// <summary>
    /// changed 3 and failed 0 gives "Đã cập nhật ngày 3 mốc theo tiến độ.". changed 0 and failed 2
    /// gives "Ngày các mốc vẫn khớp tiến độ; 2 mốc không còn công tác liên kết trong tiến độ, giữ
    /// ngày cũ.".
    /// </summary>
    private static string StageRefreshText(int changed, int failed)
        => (changed > 0 ? $"Đã cập nhật ngày {changed} mốc theo tiến độ" : "Ngày các mốc vẫn khớp tiến độ")
           + (failed > 0 ? $"; {failed} mốc không còn công tác liên kết trong tiến độ, giữ ngày cũ." : ".");

    // ---------------- mở phiên ----------------

    private void Window_Loaded(object sender, RoutedEventArgs e) => LoadSession();

    private void SelectTab(string tab)
    {
        // "item", "items" and "stages" all open the items tab; an unknown key leaves the current
        // tab as it is.
        TabItem? t = tab switch
        {
            "route" => TabRoute, "road" => TabRoad, "ad" => TabAd, "pp" => TabPp,
            "plant" => TabPlant, "plan" => TabPlan, "item" or "items" or "stages" => TabItems, _ => null,
        };
        if (t != null) TabRight.SelectedItem = t;
    }

    private void ShowRouteTab()
    {
        // Switches tabs only when the route tab is not already showing.
        if (TabRight.SelectedItem != TabRoute) TabRight.SelectedItem = TabRoute;
    }

    private void HookList(ListBox list, string kind)
    {
        // F2 renames the selected entry of this list's kind. Marking the key handled keeps the
        // list from processing it further.
        list.KeyDown += (_, e) =>
        {
            if (e.Key != Key.F2) return;
            e.Handled = true;
            RenameSelected(kind);
        };
    }

    // Tuyến: đồng bộ chọn giữa danh sách và vùng 3D, như đường.
    private void HookRoutes()
    {
        // Keeps route selection and item selection mutually exclusive. Selecting a route clears
        // the item, and selecting an item while a route is selected clears the route.
        _vm.PropertyChanged += (_, e) =>
        {
            // Changes that arrive after the window has closed are ignored.
            if (_closed) return;
            if (e.PropertyName == nameof(SiteLayoutVM.SelectedRoute) && _vm.SelectedRoute != null)
            {
                // A route picked in the list is sent to the viewer without being awaited. A route
                // picked in the viewer is not echoed back.
                if (!_routeFromViewer) _ = SiteBridge.SelectAsync(_vm.SelectedRoute.Id);
                if (_vm.SelectedItem != null) { _selFromViewer = true; try { _vm.SelectedItem = null; } finally { _selFromViewer = false; } }
                LstRoutes.ScrollIntoView(_vm.SelectedRoute);
            }
            else if (e.PropertyName == nameof(SiteLayoutVM.SelectedItem) && _vm.SelectedItem != null && _vm.SelectedRoute != null)
            {
                _routeFromViewer = true;
                try { _vm.SelectedRoute = null; }
                finally { _routeFromViewer = false; }
            }
        };
    }

    private bool SelectRouteFromViewer(string? id)
    {
        // An unknown id gives null, which clears the route selection before false is returned. The
        // flag stops HookRoutes from sending the change back to the viewer.
        var row = _vm.FindRoute(id);
        _routeFromViewer = true;
        try { _vm.SelectedRoute = row; }
        finally { _routeFromViewer = false; }
        if (row == null) return false;
        ShowRouteTab();
        SetStatus($"Đang chọn \"{row.Name}\" ({row.TypeName}, {row.SubText}). Sửa ở tab Hàng rào, điện nước; Vẽ lại để đổi tuyến.", false);
        return true;
    }

    // Bảng "Bản vẽ công trường": các tờ có loại bản vẽ công trường.
    private void HookSiteSheets()
    {
        // Rebuilds the site-sheet grid from the sheets with a non-empty SiteType. A null Sheets
        // list, or any exception while reading it, gives an empty grid instead.
        void Refresh()
        {
            if (_closed) return;
            List<GalvoFen.Plan.PlanViewDef> list;
            try { list = (GalvoFen.Plan.PlanViewService.Sheets ?? new List<GalvoFen.Plan.PlanViewDef>()).Where(s => s.SiteType.Length > 0).ToList(); }
            catch (Exception) { list = new(); }
            _siteSheets = new ListCollectionView(list);
            GridSiteSheets.ItemsSource = _siteSheets;
            UpdateSiteSheetsText();
        }
        // The rebuild event only queues Refresh on the window's dispatcher; it does not run it
        // inline.
        void OnRebuilt() => Dispatcher.BeginInvoke(new Action(Refresh));
        Loaded += (_, _) => Refresh();
        GalvoFen.Plan.PlanViewService.ViewsRebuilt += OnRebuilt;
        // The handler is removed on close because a static event would otherwise keep calling
        // into, and referencing, the closed window.
        Closed += (_, _) => GalvoFen.Plan.PlanViewService.ViewsRebuilt -= OnRebuilt;
    }

    // ---------------- gizmo, hoàn tác ----------------

    private void SetGizmo(string mode)
    {
        // Null is treated as "" (gizmo off). A non-empty mode is also remembered in _lastGizmo, so
        // turning the gizmo off keeps the last mode used.
        _gizmo = mode ?? "";
        if (_gizmo.Length > 0) _lastGizmo = _gizmo;
        _ = SiteBridge.GizmoAsync(_gizmo);
    }

    /// <summary>
    /// Same bookkeeping as SetGizmo, but nothing is sent, since the mode came from the viewer.
    /// </summary>
    private void SetGizmoFromViewer(string? mode)
    {
        _gizmo = mode ?? "";
        if (_gizmo.Length > 0) _lastGizmo = _gizmo;
    }

    private void DoUndo(bool redo)
    {
        // The focused text box is committed first, so its pending text is applied before the undo
        // stack is used.
        CommitFocusedTextBox();
        // When nothing is left to undo or redo, only a status message is shown; nothing is
        // committed.
        if (!_vm.Undo(redo)) { SetStatus(redo ? "Không còn gì để làm lại." : "Không còn gì để hoàn tác.", false); return; }
        CommitNow();
        SetStatus(redo ? "Đã làm lại." : "Đã hoàn tác.", false);
    }

    /// <summary>
    /// async void so it can be called from a key handler without awaiting. It focuses the selected
    /// item first, then the selected road, then the selected route.
    /// </summary>
    private async void FocusSelectedAsync()
    {
        if (_vm.SelectedItem is { } it) await SiteBridge.FocusAsync(it.Id);
        else if (_vm.SelectedRoad is { } rd) await SiteBridge.CallAsync("focusRoad(" + SiteBridge.Js(rd.Id) + ")");
        else if (_vm.SelectedRoute is { } rt) await SiteBridge.FocusAsync(rt.Id);
    }

    // ---------------- đặt, dời, nhân bản, xoá ----------------

    /// <summary>Bắt đầu đặt một mẫu (thư viện hoặc tham số) trong vùng 3D; copyOf = nhân bản thiết bị đó.</summary>
    private async Task StartPlaceAsync(string lib, double yaw, Dictionary<string, double>? pose, string? name, string? copyOf)
    {
        // An empty library id starts nothing.
        if (string.IsNullOrEmpty(lib)) return;
        CommitFocusedTextBox();
        // The gizmo is turned off while placing.
        SetGizmo("");
        var (ok, reason) = await SiteBridge.PlaceAsync(lib, yaw, pose, name, copyOf);
        // The window may have closed while the viewer replied; no state is touched after that.
        if (_closed) return;
        if (!ok) { SetStatus(reason ?? "Không bắt đầu đặt được.", true); return; }
        // Set only after the viewer accepted the placement.
        _mode = "place";
        // A duplicate gets the generic caption; otherwise the given name is used, or the library
        // id when there is no name.
        SetStatus((copyOf != null ? "Nhân bản" : "Đặt " + (name ?? lib))
            + ": bấm vào vùng 3D để đặt, R xoay, Esc thôi.", false);
    }

    private async void BtnPlace_Click(object sender, RoutedEventArgs e)
    {
        var lib = _vm.SelectedLib;
        // Requires both a selected library entry and HasLib.
        if (lib == null || !_vm.HasLib) { SetStatus("Chọn 1 mục thư viện bên trái trước.", true); return; }
        await StartPlaceAsync(lib.Id, 0, null, lib.Name, null);
    }

    private async void BtnDuplicate_Click(object sender, RoutedEventArgs e)
    {
        var row = _vm.SelectedItem;
        if (row == null) { SetStatus("Chọn 1 thiết bị để nhân bản.", true); return; }
        // Duplication reuses the source item's library id, yaw and pose, and passes its id as
        // copyOf with no name.
        await StartPlaceAsync(row.It.Lib, row.It.Yaw, row.It.Pose, null, row.Id);
    }

    private void BtnDelete_Click(object sender, RoutedEventArgs e)
    {
        var row = _vm.SelectedItem;
        if (row == null) return;
        // Locked rows are never deleted from here.
        if (row.Locked) { SetStatus($"\"{row.Name}\" đang khoá vị trí nên không xoá. Bỏ tick Khoá vị trí trước.", true); return; }
        // A move or edge pick in progress is cancelled in the viewer without waiting for its
        // reply.
        if (_mode is "move" or "edge") _ = SiteBridge.CancelAsync();
        var name = row.Name;
        // When the view model removes nothing, nothing is committed and no message is shown.
        if (!_vm.RemoveSelected()) return;
        CommitNow();
        SetStatus($"Đã xoá \"{name}\" (Ctrl+Z để hoàn tác).", false);
    }

    private async void BtnMoveSurface_Click(object sender, RoutedEventArgs e)
    {
        var row = _vm.SelectedItem;
        // CanMove also rejects a locked item.
        if (row == null || !_vm.CanMove) { SetStatus("Chọn 1 thiết bị chưa khoá vị trí.", true); return; }
        var (ok, reason) = await SiteBridge.MoveSurfaceAsync(row.Id);
        if (_closed) return;
        if (!ok) { SetStatus(reason ?? "Không dời bám mặt được.", true); return; }
        _mode = "move";
        SetStatus($"Dời \"{row.Name}\" bám theo mặt công trình, mặt đất: bấm chỗ đặt mới, Esc thôi.", false);
    }

    private async void BtnEdge_Click(object sender, RoutedEventArgs e)
    {
        var row = _vm.SelectedItem;
        if (row == null || !_vm.CanMove) { SetStatus("Chọn 1 thiết bị chưa khoá vị trí.", true); return; }
        var (ok, reason) = await SiteBridge.PickEdgeAsync();
        if (_closed) return;
        if (!ok) { SetStatus(reason ?? "Không canh theo cạnh được.", true); return; }
        _mode = "edge";
        SetStatus($"Canh \"{row.Name}\" theo cạnh: bấm 1 cạnh (mép móng, tường, đường) trong vùng 3D, Esc thôi.", false);
    }

    private async void BtnMeasure_Click(object sender, RoutedEventArgs e)
    {
        // Measuring turns the gizmo off, and the viewer's reply is not checked before entering
        // measure mode.
        SetGizmo("");
        await SiteBridge.MeasureAsync();
        if (_closed) return;
        _mode = "measure";
        SetStatus("Đo: bấm 2 điểm trong vùng 3D; Esc thôi.", false);
    }

    /// <summary>
    /// Messages without a library id or a valid 3-number position are ignored.
    /// </summary>
    private void OnPlaced(JsonElement msg)
    {
        var lib = Str(msg, "lib");
        var pos = Arr(msg, "pos");
        if (lib == null || pos == null) return;
        // A missing yaw becomes 0; pose, name and copyOf are optional and may be null.
        var row = _vm.AddPlaced(lib, pos, Num(msg, "yaw"), PoseOf(msg), Str(msg, "name"), Str(msg, "copyOf"));
        if (row == null) { SetStatus("Không thêm được thiết bị.", true); return; }
        CommitNow();
        // In stamp mode each placement is only counted, and the selection and status line stay as
        // they are between repeated stamps.
        if (_vm.PlantKind == "stamp") { _plantStampCount++; return; }
        _selFromViewer = true;
        try { _vm.SelectedItem = row; }
        finally { _selFromViewer = false; }
        SetStatus($"Đã đặt \"{row.Name}\". Bấm tiếp để đặt thêm, Esc thôi. Ctrl+Z để hoàn tác.", false);
    }

    private void OnMoved(JsonElement msg)
    {
        var id = Str(msg, "id");
        var pos = Arr(msg, "pos");
        if (id == null || pos == null) return;
        bool end = Bool(msg, "end");
        double yaw = msg.TryGetProperty("yaw", out var y) && y.ValueKind == JsonValueKind.Number ? y.GetDouble() : double.NaN;
        var row = _vm.FindRow(id);
        if (row == null) return;
        if (!double.IsFinite(yaw)) yaw = row.It.Yaw;
        // A default JsonElement has kind Undefined, so every later src check fails when "src" is
        // absent.
        var src = msg.TryGetProperty("src", out var s) && s.ValueKind == JsonValueKind.Object ? s : default;
        int? stage = src.ValueKind == JsonValueKind.Object && src.TryGetProperty("stage", out var st) && st.ValueKind == JsonValueKind.Number ? st.GetInt32() : null;
        // Num gives 0 for a missing key, so the next two lines turn absent keys into -1. For
        // example, src {"posStage":2.7} gives posStage 2 (the cast truncates) and yawStage -1. A
        // key present with a non-number value reads as 0.
        int posStage = (int)(src.ValueKind == JsonValueKind.Object ? Num(src, "posStage") : -1);
        int yawStage = (int)(src.ValueKind == JsonValueKind.Object ? Num(src, "yawStage") : -1);
        if (src.ValueKind == JsonValueKind.Object && !src.TryGetProperty("posStage", out _)) posStage = -1;
        if (src.ValueKind == JsonValueKind.Object && !src.TryGetProperty("yawStage", out _)) yawStage = -1;
        // Intermediate drag messages only update the row's live display; nothing is committed
        // until "end".
        if (!end) { row.ShowLive(pos, yaw); return; }
        // ApplyMoved may return its own status text; null falls back to the default "moved to"
        // message.
        var text = _vm.ApplyMoved(id, pos, yaw, true, stage, posStage, yawStage);
        CommitNow();
        // A finished drag ends a move or edge mode.
        if (_mode is "move" or "edge") _mode = null;
        SetStatus(text ?? $"Đã dời \"{row.Name}\" tới {SiteLayoutWIN.Pos(pos)}. Ctrl+Z để hoàn tác.", false);
    }

    private void OnMovedMany(JsonElement msg)
    {
        // Messages without an "items" array are ignored, and entries without an id or valid
        // position are skipped.
        if (!msg.TryGetProperty("items", out var arr) || arr.ValueKind != JsonValueKind.Array) return;
        var list = new List<SiteLayoutVM.MoveReq>();
        foreach (var a in arr.EnumerateArray())
        {
            var id = Str(a, "id");
            var pos = Arr(a, "pos");
            if (id == null || pos == null) continue;
            var src = a.TryGetProperty("src", out var s) && s.ValueKind == JsonValueKind.Object ? s : default;
            int? stage = src.ValueKind == JsonValueKind.Object && src.TryGetProperty("stage", out var st) && st.ValueKind == JsonValueKind.Number ? st.GetInt32() : null;
            // Here a missing or non-numeric stage value gives -1 directly.
            int ps = src.ValueKind == JsonValueKind.Object && src.TryGetProperty("posStage", out var pj) && pj.ValueKind == JsonValueKind.Number ? pj.GetInt32() : -1;
            int ys = src.ValueKind == JsonValueKind.Object && src.TryGetProperty("yawStage", out var yj) && yj.ValueKind == JsonValueKind.Number ? yj.GetInt32() : -1;
            // Yaw falls back to the row's current yaw, or to 0 when the id is not found.
            double yaw = a.TryGetProperty("yaw", out var yv) && yv.ValueKind == JsonValueKind.Number ? yv.GetDouble() : _vm.FindRow(id)?.It.Yaw ?? 0;
            list.Add(new SiteLayoutVM.MoveReq(id, pos, yaw, stage, ps, ys));
        }
        bool end = Bool(msg, "end");
        // Every batch is applied, including live ones, but only a final batch that moved at least
        // one item is committed and reported.
        int n = _vm.ApplyMovedMany(list, end);
        if (!end || n == 0) return;
        CommitNow();
        SetStatus($"Đã dời {n} thiết bị. Ctrl+Z để hoàn tác.", false);
    }

    private void OnCopyMany(JsonElement msg)
    {
        // An empty request list is ignored without any status message.
        var reqs = SiteLayoutService.CopyReqsOf(msg);
        if (reqs.Count == 0) return;
        int n = _vm.AddCopies(reqs);
        if (n == 0) { SetStatus("Không chép được thiết bị nào.", true); return; }
        CommitNow();
        SetStatus($"Đã chép {n} thiết bị. Ctrl+Z để hoàn tác.", false);
    }

    // Canh theo cạnh xong: vùng 3D gửi vị trí, góc mới của thiết bị.
    private void OnEdge(JsonElement msg)
    {
        // The edge mode ends even when the message cannot be used.
        _mode = null;
        // Without an id in the message, the selected item is the one aligned.
        var id = Str(msg, "id") ?? _vm.SelectedItem?.Id;
        var pos = Arr(msg, "pos");
        var row = _vm.FindRow(id);
        if (row == null || pos == null) { SetStatus("Không canh được theo cạnh đã bấm.", true); return; }
        // A missing or non-numeric yaw keeps the row's current angle.
        double yaw = msg.TryGetProperty("yaw", out var y) && y.ValueKind == JsonValueKind.Number ? y.GetDouble() : row.It.Yaw;
        _vm.ApplyMoved(row.Id, pos, yaw, true);
        CommitNow();
        // The angle is wrapped by SiteItem.WrapYaw and shown with at most one decimal.
        SetStatus($"Đã canh \"{row.Name}\" theo cạnh: góc {SiteItem.WrapYaw(yaw).ToString("0.#", SiteLayoutVM.Vn)}°. Ctrl+Z để hoàn tác.", false);
    }

    private void OnMeasured(JsonElement msg)
    {
        var a = Arr(msg, "a");
        var b = Arr(msg, "b");
        double d = Num(msg, "d");
        // A missing or non-positive d is computed from the two points. For a=(0,0,0) and
        // b=(3,4,4), d = √41 ≈ 6.40.
        if (a != null && b != null && d <= 0)
            d = Math.Sqrt(Math.Pow(b[0] - a[0], 2) + Math.Pow(b[1] - a[1], 2) + Math.Pow(b[2] - a[2], 2));
        var text = $"Khoảng cách {F(d)} m";
        if (a != null && b != null)
            text += $" (ngang {F(Math.Sqrt(Math.Pow(b[0] - a[0], 2) + Math.Pow(b[2] - a[2], 2)))} m, cao {F(Math.Abs(b[1] - a[1]))} m)";
        _vm.MeasureText = text + ".";
        SetStatus(_vm.MeasureText + " Bấm tiếp để đo lại, Esc thôi.", false);
    }

    // Phím bấm trong vùng 3D khi cửa sổ mở.
    private void OnViewerKey(string? key, string? id)
    {
        // The item the key came from is selected first, so delete, duplicate and focus act on it.
        // An unknown id leaves the selection unchanged.
        if (id != null && _vm.SelectedItem?.Id != id && _vm.FindRow(id) is { } row)
        {
            _selFromViewer = true;
            try { _vm.SelectedItem = row; }
            finally { _selFromViewer = false; }
        }
        // Keys not listed are ignored. Escape only clears the local mode, because the viewer
        // already handled it.
        switch (key)
        {
            case "delete": BtnDelete_Click(this, new RoutedEventArgs()); break;
            case "duplicate": BtnDuplicate_Click(this, new RoutedEventArgs()); break;
            case "focus": FocusSelectedAsync(); break;
            case "undo": DoUndo(false); break;
            case "redo": DoUndo(true); break;
            case "escape": _mode = null; break;
        }
    }

    // ---------------- kiểm tra, mốc ----------------

    private async Task CheckAndReportAsync()
    {
        // The status line shows progress during the check, then the summary, marked as an error
        // when warnings were found.
        SetStatus("Đang kiểm tra va chạm cẩu, vận thăng theo các ngày tiến độ...", false);
        await RunCheckAsync();
        if (_closed) return;
        SetStatus(_vm.WarnSummary, _vm.HasWarnings);
    }

    /// <summary>Vùng 3D xem thử thiết bị đang chọn tại mốc đang chọn (null = trạng thái đặt).</summary>
    private async Task SendStagePreviewAsync()
    {
        var row = _vm.SelectedItem;
        // The index of the selected stage in the selected item's stage list. It is null when no
        // stage is selected, there is no item, or the stage is not in that item's list. null asks
        // the viewer for the placed state.
        int? idx = _vm.SelectedStage is { } st && row?.It.Stages is { } list && list.IndexOf(st.S) is var i && i >= 0 ? i : null;
        await SiteBridge.PreviewAsync(row?.Id, idx);
    }

    private void BtnStageAdd_Click(object sender, RoutedEventArgs e)
    {
        // A stage added without a task link.
        if (_vm.SelectedItem == null) { SetStatus("Chọn 1 thiết bị trước.", true); return; }
        CommitFocusedTextBox();
        // Nothing is committed when AddStage returns null.
        if (_vm.AddStage(null) is { } st) { CommitNow(); SetStatus($"Đã thêm mốc {st.DateText}. Sửa ngày, vị trí, tư thế ở bảng mốc. Ctrl+Z để hoàn tác.", false); }
    }

    private void BtnStageTask_Click(object sender, RoutedEventArgs e)
    {
        if (_vm.SelectedItem == null) { SetStatus("Chọn 1 thiết bị trước.", true); return; }
        // The picker needs at least one schedule definition.
        if (SiteTasks.Definitions().Count == 0) { SetStatus("Dự án chưa có tiến độ (tab 4D, TimeLiner).", true); return; }
        var dlg = new SiteTaskPickWIN(_lastDefId) { Owner = this };
        if (dlg.ShowDialog() != true || dlg.Result == null) return;
        // Remembers the part of TaskRef before the first '|' as the default for the next picker;
        // "A|B" gives "A".
        _lastDefId = dlg.Result.TaskRef.Split('|')[0];
        // With a stage selected, the task is linked to it; otherwise a new linked stage is added.
        if (_vm.SelectedStage != null) _vm.LinkSelectedStage(dlg.Result);
        else _vm.AddStage(dlg.Result);
        CommitNow();
        SetStatus($"Mốc theo \"{dlg.Result.TaskName}\" ({dlg.Result.Date:dd/MM/yyyy}), tự cập nhật khi tiến độ đổi.", false);
    }

    private void BtnStagePresence_Click(object sender, RoutedEventArgs e)
    {
        var row = _vm.SelectedItem;
        if (row == null) { SetStatus("Chọn 1 thiết bị trước.", true); return; }
        var dlg = new SitePresence5DWIN(row.Name, row.Rig?.Name ?? "", _lastDefId) { Owner = this };
        // Only a confirmed dialog with at least one period continues.
        if (dlg.ShowDialog() != true || dlg.Result is not { Count: > 0 } periods) return;
        // dlg.Replace is passed through, so the view model decides whether existing stages are
        // replaced or kept.
        int n = _vm.AddPresencePeriods(periods, dlg.Replace);
        CommitNow();
        SetStatus($"Đã thêm {n} mốc vào / rút theo dự toán. Ctrl+Z để hoàn tác.", false);
    }

    private void BtnStageDel_Click(object sender, RoutedEventArgs e)
    {
        // RemoveSelectedStage returns false when no stage is selected, and then nothing is
        // committed.
        if (!_vm.RemoveSelectedStage()) { SetStatus("Chọn 1 mốc trong bảng trước.", true); return; }
        CommitNow();
        SetStatus("Đã xoá mốc (Ctrl+Z để hoàn tác).", false);
    }

    // ---------------- tuyến rào, điện, nước ----------------

    private async Task StartRouteAsync(SiteRouteRow? redraw)
    {
        ShowRouteTab();
        CommitFocusedTextBox();
        SetGizmo("");
        var info = SiteLayoutVM.NewRouteInfo();
        // A new route sends a null id and default height and label. A redraw sends the existing
        // route's id, height and name.
        var args = new Dictionary<string, object?> { ["id"] = redraw?.Id, ["h"] = redraw?.R.H ?? info.Height, ["label"] = redraw?.Name ?? info.Name };
        // The arguments are serialized to JSON and embedded in the routeDraw call. The text passed
        // to OkOf is used when the reply is null.
        var (ok, reason) = OkOf(await SiteBridge.CallAsync("routeDraw(" + JsonSerializer.Serialize(args) + ")"),
            "Vùng 3D chưa sẵn sàng (mở tab 3D View) hoặc bản GalvoFen chưa có phần vẽ tuyến.");
        if (_closed) return;
        if (!ok) { SetStatus(reason ?? "Không bắt đầu vẽ tuyến được.", true); return; }
        // Route mode enables the Finish button and is cleared by animSiteRouteDrawn.
        _mode = "route";
        SetStatus((redraw != null ? "Vẽ lại \"" + redraw.Name + "\": " : "Vẽ " + info.Name.ToLower(SiteLayoutVM.Vn) + ": ")
            + "bấm các điểm trong vùng 3D; Enter, bấm đúp hoặc nút Xong để kết thúc; bấm lại điểm đầu để khép kín; Backspace bỏ điểm; Esc huỷ.", false);
    }

    private Task StartRoadAsync(SiteRoadRow? redraw = null, bool grid = false) => StartRoadDrawAsync(redraw, grid);

    private void BtnRouteNew_Click(object sender, RoutedEventArgs e) => _ = StartRouteAsync(null);

    private void BtnRouteRedraw_Click(object sender, RoutedEventArgs e)
    {
        if (_vm.SelectedRoute is not { } row) { SetStatus("Chọn 1 tuyến trước.", true); return; }
        _ = StartRouteAsync(row);
    }

    private async void BtnRouteFinish_Click(object sender, RoutedEventArgs e)
    {
        // Ignored unless a route is being drawn.
        if (_mode != "route") return;
        await SiteBridge.CallAsync("routeFinish()");
    }

    private void BtnRouteDelete_Click(object sender, RoutedEventArgs e)
    {
        var row = _vm.SelectedRoute;
        if (row == null) return;
        // Deleting during route drawing also cancels the drawing in the viewer.
        if (_mode == "route") { _ = SiteBridge.CancelAsync(); _mode = null; }
        var name = row.Name;
        if (!_vm.RemoveSelectedRoute()) return;
        CommitNow();
        // LastBoxes, read after the removal, counts the cabinets that were laid along the deleted
        // route.
        SetStatus($"Đã xoá tuyến \"{name}\"" + (_vm.LastBoxes > 0 ? $" và {_vm.LastBoxes} tủ điện rải theo tuyến" : "") + " (Ctrl+Z để hoàn tác).", false);
    }

    /// <summary>
    /// Each band or gate button commits only when the view model reports a change.
    /// </summary>
    private void BtnBandAdd_Click(object sender, RoutedEventArgs e) { if (_vm.AddBand()) CommitNow(); }
    private void BtnBandReset_Click(object sender, RoutedEventArgs e) { if (_vm.ResetBands()) CommitNow(); }
    private void BtnBandDelete_Click(object sender, RoutedEventArgs e)
    {
        // The band row comes from the clicked button's DataContext in the list template.
        if (sender is FrameworkElement { DataContext: SiteBandRow b } && _vm.RemoveBand(b)) CommitNow();
    }
    private void BtnGateDelete_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: SiteGateRow g } && _vm.RemoveGate(g)) { CommitNow(); SetStatus("Đã xoá cổng (Ctrl+Z để hoàn tác).", false); }
    }

    private void OnRouteMessage(string type, JsonElement msg)
    {
        switch (type)
        {
            case "animSiteRouteStep":
            {
                // A step warning is shown as an error and replaces the progress text.
                if (Str(msg, "warn") is { } warn) { SetStatus(warn, true); return; }
                int n = (int)Num(msg, "n");
                if (n > 0) SetStatus($"Tuyến: {n} điểm, dài {F(Num(msg, "len"))} m. Bấm tiếp; Enter hoặc bấm đúp để xong.", false);
                return;
            }
            case "animSiteRouteGate":
            {
                // The gate goes on the message's route, or on the selected route when no id is
                // given. A missing or non-positive width becomes 4.
                var g = _vm.AddGate(Str(msg, "id") ?? _vm.SelectedRoute?.Id, Num(msg, "at"), Num(msg, "w") > 0 ? Num(msg, "w") : 4, Str(msg, "kind"));
                if (g == null) { SetStatus("Không thêm được cổng vào tuyến.", true); return; }
                CommitNow();
                SetStatus("Đã thêm cổng. Bấm tiếp để thêm, Esc thôi. Ctrl+Z để hoàn tác.", false);
                return;
            }
            case "animSiteRouteDrawn":
            {
                // The drawing is finished, so route mode ends even when the result is rejected.
                _mode = null;
                var pts = SitePathEdit.PtsOf(msg);
                // One point or none is rejected without changing the model.
                if (pts.Count < 2) { SetStatus("Tuyến cần ít nhất 2 điểm.", true); return; }
                var id = Str(msg, "id");
                // A message carrying an id redraws that route; without an id a new route is added.
                var row = id != null ? _vm.RedrawRoute(id, pts, Bool(msg, "closed")) : _vm.AddRoute(pts, Bool(msg, "closed"));
                // CommitNow runs before the null check, even when no route came back.
                CommitNow();
                if (row == null) { SetStatus("Không thêm được tuyến.", true); return; }
                ShowRouteTab();
                SetStatus((id != null ? $"Đã vẽ lại \"{row.Name}\"." : $"Đã thêm \"{row.Name}\" ({row.TypeName}).")
                    + (_vm.LastBoxes > 0 ? $" Rải {_vm.LastBoxes} tủ điện." : "")
                    + (_vm.LastShared > 0 ? $" {_vm.LastShared} đầu dùng chung cột tuyến điện khác." : "") + " Ctrl+Z để hoàn tác.", false);
                return;
            }
            case "animSiteRouteSelected":
                // A message without an id clears the route selection, with the flag set so nothing
                // is echoed to the viewer.
                if (Str(msg, "id") is { } rid) SelectRouteFromViewer(rid);
                else { _routeFromViewer = true; try { _vm.SelectedRoute = null; } finally { _routeFromViewer = false; } }
                return;
        }
    }

    // ---------------- Excel: đường ----------------

    private void AddRoadQtySheet(ClosedXML.Excel.XLWorkbook wb)
    {
        // With no roads, the workbook gets no "Duong" sheet.
        if (_vm.Roads.Count == 0) return;
        var ws = wb.Worksheets.Add("Duong");
        ws.Style.Font.FontName = "Arial";
        ws.Style.Font.FontSize = 10;
        var head = new[] { "STT", "Đường", "Loại", "Dài tim (m)", "Hạng mục", "Khối lượng", "Đơn vị", "Cách tính" };
        for (int j = 0; j < head.Length; j++) ws.Cell(1, j + 1).Value = head[j];
        ws.Range(1, 1, 1, head.Length).Style.Font.SetBold().Fill.SetBackgroundColor(ClosedXML.Excel.XLColor.FromHtml("#DDEBF7"));
        // r is the sheet row and stt the 1-based road number.
        int r = 2, stt = 1;
        foreach (var road in _vm.Roads)
        {
            var q = road.Qty;
            ws.Cell(r, 1).Value = stt++;
            ws.Cell(r, 2).Value = road.Name;
            ws.Cell(r, 3).Value = road.TypeName;
            ws.Cell(r, 4).Value = Math.Round(q.Base.Len, 2);
            // A road with no quantity lines still takes one row. Otherwise its first line shares
            // the row with the road's name columns.
            if (q.Lines.Count == 0) r++;
            foreach (var l in q.Lines)
            {
                ws.Cell(r, 5).Value = l.Name;
                ws.Cell(r, 6).Value = l.Value;
                ws.Cell(r, 7).Value = l.Unit;
                ws.Cell(r, 8).Value = l.How;
                r++;
            }
        }
        // Columns are sized after all rows are written, and the header row stays frozen while
        // scrolling.
        ws.Columns().AdjustToContents();
        ws.SheetView.FreezeRows(1);
    }
}
