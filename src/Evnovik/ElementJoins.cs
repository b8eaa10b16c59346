using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using GalvoFen.Models;
using GalvoFen.Services;

namespace GalvoFen.Evnovik;

/// <summary>
/// Menu nối giao giữa các cấu kiện: bỏ nối, nối lại hoặc đổi thứ tự nối cho phần đang chọn, hoặc bằng cách bấm
/// 2 cấu kiện trong 3D View hay trên mặt bằng. Mỗi lệnh hoàn tác được bằng Ctrl+Z.
/// </summary>
public static class ElementJoinUi
{
    /// <summary>Mở menu Nối giao tại vị trí con trỏ.</summary>
    public static Task OpenAtCursorAsync() => OpenCoreAsync(null, CursorDip());

    /// <summary>Gợi ý cho cách chọn bằng bấm 2 cấu kiện, theo lệnh.</summary>
    public static string PickHint(string cmd) => cmd switch
    {
        "on" => "Nối lại: bấm cấu kiện thứ nhất rồi cấu kiện thứ hai trong 3D View hoặc trên mặt bằng, 2 cấu kiện về nối theo bảng ưu tiên. Esc để kết thúc.",
        "switch" => "Đổi thứ tự nối: bấm cấu kiện thứ nhất rồi cấu kiện thứ hai trong 3D View hoặc trên mặt bằng, bên đang bị trừ thành bên trừ. Esc để kết thúc.",
        _ => "Bỏ nối: bấm cấu kiện thứ nhất rồi cấu kiện thứ hai trong 3D View hoặc trên mặt bằng, 2 cấu kiện như đứng riêng với nhau. Esc để kết thúc."
    };

    /// <summary>Mở menu ngay dưới nút điều khiển được truyền vào.</summary>
    public static Task OpenAsync(FrameworkElement target, Action<string, bool>? report = null) =>
        OpenCoreAsync(target, null, report);

    /// <summary>
    /// Exactly one of target or at is set by the public entry points; when both are null the menu
    /// falls back to opening at the mouse point.
    /// </summary>
    private static async Task OpenCoreAsync(FrameworkElement? target, Point? at, Action<string, bool>? report = null)
    {
        ElementView.JoinInfo? s = null;
        // Any failure reading join state leaves s null, which shows the single disabled "not
        // ready" item instead of throwing out of the menu.
        try { s = await ElementView.Instance.JoinStateAsync(); } catch (Exception) { }

        var menu = new ContextMenu();
        if (Application.Current?.TryFindResource("BeltarixContextMenu") is Style st) menu.Style = st;
        if (target != null) { menu.PlacementTarget = target; menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom; }
        else if (at is { } p) { menu.Placement = System.Windows.Controls.Primitives.PlacementMode.AbsolutePoint; menu.HorizontalOffset = p.X; menu.VerticalOffset = p.Y; }
        else menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;

        // status=false skips the undo-service report; toasts appear for errors always, and for any
        // message when no anchor control exists to show it.
        void Say(string text, bool err, bool status = true)
        {
            report?.Invoke(text, err);
            if (status) Bim3dUndoService.Report(text);
            // The toast task is discarded on purpose so reporting never waits on the viewer.
            if (err || target == null) _ = ElementView.Instance.ToastAsync(ElementView.Instance.SelectionSource, text, 4200);
        }

        async Task Apply(string cmd)
        {
            var r = await ElementView.Instance.JoinApplyAsync(cmd);
            // A successful apply with an empty report stays silent; a non-empty report goes out
            // without the status line.
            if (r.Error != null) Say(r.Error, true);
            else if (r.Report.Length > 0) Say(r.Report, false, false);
        }

        async Task StartPick(string cmd)
        {
            var e = await ElementView.Instance.StartJoinPickAsync(cmd);
            // On an error the pick mode was not entered, so no hint is shown and the viewer keeps
            // its focus.
            if (e != null) { Say(e, true); return; }
            report?.Invoke(PickHint(cmd), false);
            // Focus moves to the viewer so the two clicks and Esc reach it straight away.
            EvnovikUi.FocusViewer();
        }

        if (s == null)
        {
            menu.Items.Add(Item("Vùng 3D chưa sẵn sàng, thử lại sau giây lát", null, false));
            menu.IsOpen = true;
            return;
        }
        // Pairs still joined = all pairs minus unjoined ones, clamped at 0; restorable = unjoined
        // plus user-swapped, e.g. Pairs 5, Off 2, User 1 gives join 3, restore 3.
        int join = Math.Max(0, s.Pairs - s.Off), restore = s.Off + s.User;
        menu.Items.Add(Item("Bỏ nối các cấu kiện đang chọn", () => _ = Apply("off"), join > 0,
            join > 0 ? "Bỏ nối " + Pairs(join) + " chồng, chạm nhau trong phần chọn: 2 cấu kiện như đứng riêng với nhau (chỗ chồng tính ở cả hai, ván khuôn mặt tiếp giáp tính đủ). Ctrl+Z để hoàn tác."
                : s.N < 2 ? "Chọn ít nhất 2 cấu kiện chồng hoặc chạm nhau (trong 3D View hoặc mặt bằng)"
                : s.Pairs == 0 ? "Các cấu kiện đang chọn không chồng, chạm nhau nên không có chỗ nối"
                : "Các cặp cấu kiện trong phần chọn đã bỏ nối"));
        menu.Items.Add(Item("Nối lại các cấu kiện đang chọn", () => _ = Apply("on"), restore > 0,
            restore > 0 ? "Nối lại " + Pairs(restore) + " theo bảng ưu tiên Móng > Vách > Cột > Dầm > Sàn (bỏ các lần Bỏ nối, Đổi thứ tự nối đã làm). Ctrl+Z để hoàn tác."
                : "Phần chọn không có cặp đã bỏ nối hoặc đã đổi thứ tự nối"));
        // Swap needs exactly two touching elements that are still joined; an unjoined pair must be
        // rejoined first.
        bool twoOk = s.N == 2 && s.TwoHit && !s.TwoOff;
        menu.Items.Add(Item("Đổi thứ tự nối 2 cấu kiện đang chọn", () => _ = Apply("switch"), twoOk,
            twoOk ? "Đang: " + s.TwoWin + " trừ phần giao của " + s.TwoLose + ". Bấm để " + s.TwoLose + " trừ phần giao của " + s.TwoWin + ". Ctrl+Z để hoàn tác."
                : s.N != 2 ? "Chọn đúng 2 cấu kiện chồng hoặc chạm nhau"
                : !s.TwoHit ? "2 cấu kiện đang chọn không chồng, chạm nhau nên không có thứ tự nối"
                : "2 cấu kiện đang bỏ nối: Nối lại rồi đổi thứ tự nối"));
        menu.Items.Add(new Separator());
        bool hasEl = s.Els > 0;
        // The click-to-pick commands depend only on the project having elements, not on the
        // current selection.
        menu.Items.Add(Item("Bỏ nối: bấm 2 cấu kiện...", () => _ = StartPick("off"), hasEl,
            hasEl ? PickHint("off") : "Dự án chưa có cấu kiện"));
        menu.Items.Add(Item("Đổi thứ tự nối: bấm 2 cấu kiện...", () => _ = StartPick("switch"), hasEl,
            hasEl ? PickHint("switch") : "Dự án chưa có cấu kiện"));
        menu.Items.Add(Item("Nối lại: bấm 2 cấu kiện...", () => _ = StartPick("on"), hasEl,
            hasEl ? PickHint("on") : "Dự án chưa có cấu kiện"));
        menu.IsOpen = true;
    }

    /// <summary>
    /// Counts above 1 use Vietnamese grouping, e.g. 1234 becomes "1.234 cặp cấu kiện"; 0 and 1 both
    /// print "1", which the callers avoid because they pass only counts above 0.
    /// </summary>
    static string Pairs(int n) => $"{(n > 1 ? n.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("vi-VN")) : "1")} cặp cấu kiện";

    static MenuItem Item(string text, Action? run, bool enabled, string? tip = null)
    {
        var mi = new MenuItem { Header = text, IsEnabled = enabled };
        // Dimming is added because a custom menu style may not grey out disabled items on its own.
        if (!enabled) mi.Opacity = 0.45;
        // Without ShowOnDisabled the tooltip explaining why an item is disabled would never
        // appear.
        if (!string.IsNullOrEmpty(tip)) { mi.ToolTip = tip; System.Windows.Controls.ToolTipService.SetShowOnDisabled(mi, true); }
        if (run != null) mi.Click += (_, e) =>
        {
            // Marking the click handled stops it bubbling to parent menu items.
            e.Handled = true;
            // run only starts async work whose task is discarded; this catch sees synchronous
            // throws only.
            try { run(); }
            catch (Exception ex) { Bim3dUndoService.Report("Lệnh nối giao không chạy được: " + ex.Message); }
        };
        return mi;
    }

    /// <summary>Vị trí con trỏ đổi ra đơn vị độc lập thiết bị của WPF; không đọc được thì trả null.</summary>
    static Point? CursorDip()
    {
        try
        {
            if (!GetCursorPos(out var p)) return null;
            var pos = new Point(p.X, p.Y);
            var win = Application.Current?.MainWindow;
            var src = win != null ? PresentationSource.FromVisual(win) : null;
            // GetCursorPos returns device pixels; the main window's transform turns them into
            // DIPs, e.g. 300,150 at 150% scaling becomes 200,100. With no main window the raw
            // pixels are used.
            if (src?.CompositionTarget != null) pos = src.CompositionTarget.TransformFromDevice.Transform(pos);
            return pos;
        }
        catch { return null; }
    }

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out PtNative p);
    [StructLayout(LayoutKind.Sequential)]
    private struct PtNative { public int X, Y; }
}

/// <summary>Một công việc nhận khối lượng.</summary>
public sealed record ElemEstTask(string Id, string Name);

/// <summary>
/// Bản ghi nối nhiệm vụ mẫu với yếu tố: mỗi ELID mang danh sách nhãn dạng "id mẫu|id nhiệm vụ".
/// Đọc, ghi dưới dạng JSON.
/// </summary>
public sealed class ElementTaskMap
{
    /// <summary>
    /// Because Split cuts at the first separator, a template id must not contain '|'; a task id
    /// may.
    /// </summary>
    const char Sep = '|';
    private readonly Dictionary<string, List<string>> _m = new(StringComparer.Ordinal);

    public ElementTaskMap() { }
    /// <summary>
    /// Each list is copied, so later edits to either map don't reach the other.
    /// </summary>
    public ElementTaskMap(ElementTaskMap o) { foreach (var k in o._m) _m[k.Key] = [.. k.Value]; }

    /// <summary>Số yếu tố có nhãn — đừng nhầm với số lượng nhãn.</summary>
    public int Count => _m.Count;
    /// <summary>Các ELID đang mang ít nhất một nhãn.</summary>
    public IEnumerable<string> Ids => _m.Keys;

    public static string Ref(string defId, string taskId) => defId + Sep + taskId;

    /// <summary>Tách nhãn thành (id mẫu, id nhiệm vụ). Nhãn hỏng thì trả false.</summary>
    public static bool Split(string r, out string defId, out string taskId)
    {
        defId = ""; taskId = "";
        if (string.IsNullOrEmpty(r)) return false;
        int i = r.IndexOf(Sep);
        // The separator can't be first or last, so both parts are non-empty: "a|" and "|b" are
        // rejected.
        if (i <= 0 || i >= r.Length - 1) return false;
        defId = r[..i]; taskId = r[(i + 1)..];
        return true;
    }

    /// <summary>
    /// The live list is returned; callers must not cast it back and modify it.
    /// </summary>
    public IReadOnlyList<string> RefsOf(string id) => _m.TryGetValue(id, out var l) ? l : Array.Empty<string>();

    /// <summary>Các nhiệm vụ mẫu nào của mục đó đã nối vào yếu tố này.</summary>
    public List<string> TasksOf(string id, string defId)
    {
        var ks = new List<string>();
        foreach (var r in RefsOf(id))
            if (Split(r, out var d, out var t) && d == defId && !ks.Contains(t)) ks.Add(t);
        return ks;
    }

    public bool HasDef(string id, string defId) => RefsOf(id).Any(r => Split(r, out var d, out _) && d == defId);

    /// <summary>Gắn một nhiệm vụ vào các yếu tố, trả số thay đổi.</summary>
    public int Attach(string defId, string taskId, IEnumerable<string> ids, bool append)
    {
        var r = Ref(defId, taskId);
        // Empty ids are dropped and duplicates collapse, so each element is counted at most once.
        var set = new HashSet<string>(ids.Where(s => !string.IsNullOrEmpty(s)), StringComparer.Ordinal);
        int n = 0;
        // In replace mode, removals count towards the returned total along with additions.
        if (!append)
            // Không nối thêm thì các yếu tố ngoài tập mới rời nhiệm vụ này.
            foreach (var id in _m.Keys.ToList())
                if (!set.Contains(id) && Remove(id, r)) n++;
        foreach (var id in set)
        {
            if (!_m.TryGetValue(id, out var l)) _m[id] = l = [];
            if (!l.Contains(r)) { l.Add(r); n++; }
        }
        return n;
    }

    public bool Remove(string id, string r)
    {
        if (!_m.TryGetValue(id, out var l) || !l.Remove(r)) return false;
        // Elements left with no labels are dropped, so Count and Ids hold only labelled elements.
        if (l.Count == 0) _m.Remove(id);
        return true;
    }

    /// <summary>Gỡ một nhiệm vụ mẫu khỏi mọi yếu tố.</summary>
    public int Detach(string defId, string taskId)
    {
        var r = Ref(defId, taskId);
        int n = 0;
        // Keys are snapshotted because Remove may delete entries while iterating.
        foreach (var id in _m.Keys.ToList()) if (Remove(id, r)) n++;
        return n;
    }

    /// <summary>Các yếu tố đang nối theo từng nhiệm vụ của mẫu, dạng khóa "el:" + ELID.</summary>
    public Dictionary<string, HashSet<string>> KeysByTask(string defId, Func<string, bool>? exists = null)
    {
        var d = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        foreach (var e in _m)
        {
            // exists lets the caller drop ELIDs of elements no longer in the model.
            if (exists != null && !exists(e.Key)) continue;
            foreach (var r in e.Value)
            {
                if (!Split(r, out var a, out var t) || a != defId) continue;
                if (!d.TryGetValue(t, out var s)) d[t] = s = new HashSet<string>(StringComparer.Ordinal);
                s.Add("el:" + e.Key);
            }
        }
        return d;
    }

    public string ToJson()
    {
        var links = new JsonObject();
        // Sorting by key gives stable output for the same content, whatever the insertion order.
        foreach (var e in _m.OrderBy(k => k.Key, StringComparer.Ordinal))
            if (e.Value.Count > 0)
                links[e.Key] = new JsonArray(e.Value.Select(r => (JsonNode?)JsonValue.Create(r)).ToArray());
        return new JsonObject { ["v"] = 1, ["links"] = links }.ToJsonString();
    }

    /// <summary>Đọc bản ghi. Nhãn hỏng bị bỏ qua từng mục; JSON hỏng thì trả bản ghi rỗng.</summary>
    public static ElementTaskMap Parse(string json)
    {
        var m = new ElementTaskMap();
        if (string.IsNullOrWhiteSpace(json)) return m;
        try
        {
            // A document without a "links" object yields an empty map; the "v" field is not
            // checked.
            if (JsonNode.Parse(json) is not JsonObject doc || doc["links"] is not JsonObject links) return m;
            foreach (var e in links)
            {
                if (e.Key.Length == 0 || e.Value is not JsonArray arr) continue;
                var l = new List<string>();
                foreach (var v in arr)
                    if (v is JsonValue jv && jv.TryGetValue<string>(out var r) && Split(r, out _, out _) && !l.Contains(r))
                        l.Add(r);
                // Entries left with no valid labels are not added, matching the no-empty-list
                // rule.
                if (l.Count > 0) m._m[e.Key] = l;
            }
        }
        catch (Exception) { }
        return m;
    }
}
