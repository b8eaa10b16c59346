using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using GalvoFen.Anim4D;
using GalvoFen.Plan;

namespace GalvoFen.Evnovik;

/// <summary>
/// Phía 3D View của cấu kiện công trình: đẩy cấu kiện sang trang (window.bim4d.element.load), nhận tin
/// "element…" (chọn, đặt, vẽ lại, lỗ, nối, ngữ cảnh ribbon) và gọi các thao tác của trang (đặt, chọn, nối, báo).
/// Tin đến từ 3D View chính hoặc từ một khung xem riêng (LiveViewHost); SelectionSource là khung chọn cuối.
/// </summary>
public sealed class ElementView
{
    public static ElementView Instance { get; } = new();
    private ElementView() { }

    static bool _inited;

    /// Gắn vào kho cấu kiện một lần: cấu kiện đổi thì đẩy lại sang trang.
    public static void Init()
    {
        if (_inited) return;
        _inited = true;
        ElementService.Instance.ViewChanged += ids => { _ = Instance.PushAsync(); };
    }

    static readonly HashSet<string> Types = new(System.StringComparer.Ordinal) { "elementHello", "elementSel", "elementCtx", "elementPlaceEnd", "elementEdit", "elementJoinMenu" };

    /// Tin của cấu kiện công trình (không gồm "elementSelected" của mô hình IFC).
    public static bool Handles(string? type) => type != null && Types.Contains(type);

    List<string> _sel = new(), _keys = new(), _mainKeys = new();
    public IReadOnlyCollection<string> Selected => _sel;
    public IReadOnlyList<string> SelectedKeys => _keys;
    public IReadOnlyList<string> MainSelectedKeys => _mainKeys;
    public event System.Action? SelectionChanged;

    /// Khung gửi lựa chọn cuối (null = 3D View chính).
    internal LiveViewHost? SelectionSource { get; private set; }

    /// Ngữ cảnh ribbon cấu kiện của 3D View chính (JSON do trang gửi).
    public string MainCtx { get; private set; } = "";
    public event System.Action? MainCtxChanged;

    /// Đang ở chế độ đặt cấu kiện (Properties hiện thông số đặt).
    public bool Placing { get; private set; }

    static string Js(object? v) => JsonSerializer.Serialize(v);

    Task<string?> Eval(LiveViewHost? src, string call) =>
        src is { Disposed: false } h ? h.EvalAsync(Call(call)) : SiteBridge.EvalAsync(Call(call));

    static string Call(string call) => "(function(){var E=window.bim4d&&window.bim4d.element;if(!E)return null;return JSON.stringify(E." + call + ");})()";

    /// Kết quả JSON của trang (ExecuteScript bọc chuỗi trong chuỗi).
    static JsonElement? Parse(string? r)
    {
        if (string.IsNullOrEmpty(r)) return null;
        try
        {
            if (r.StartsWith('"')) r = JsonSerializer.Deserialize<string>(r);
            return string.IsNullOrEmpty(r) || r == "null" ? null : JsonDocument.Parse(r).RootElement.Clone();
        }
        catch { return null; }
    }

    static string? Err(JsonElement? r, string notReady = "3D View chưa sẵn sàng, thử lại sau giây lát.") =>
        r is not { } e ? notReady : e.ValueKind == JsonValueKind.Object && e.TryGetProperty("error", out var x) && x.ValueKind == JsonValueKind.String ? x.GetString() : null;

    string LoadCall() => "load(" + new System.Text.Json.Nodes.JsonArray(ElementService.Instance.Doc.All
        .Select(e => System.Text.Json.Nodes.JsonNode.Parse(e.ToJson())).ToArray()).ToJsonString() + ")";

    public async Task PushAsync() { try { await Eval(null, LoadCall()); } catch { } }
    internal async Task PushToAsync(LiveViewHost host) => await Eval(host, LoadCall());

    public void OnViewerMessage(string type, JsonElement msg) => OnViewerMessageFrom(type, msg, null);

    /// Tin "element…" của trang.
    internal void OnViewerMessageFrom(string type, JsonElement msg, LiveViewHost? src)
    {
        switch (type)
        {
            case "elementHello": _ = src == null ? PushAsync() : PushToAsync(src); break;
            case "elementSel":
                SelectionSource = src;
                _sel = Strs(msg, "ids"); _keys = Strs(msg, "keys");
                if (src == null) _mainKeys = _keys;
                try { SelectionChanged?.Invoke(); } catch { }
                break;
            case "elementCtx":
                if (src != null) break;
                MainCtx = msg.TryGetProperty("ctx", out var c) ? c.GetRawText() : "";
                try { MainCtxChanged?.Invoke(); } catch { }
                break;
            case "elementPlaceEnd": Placing = false; break;
            case "elementEdit": Report(Apply(msg)); break;
            // Chuột phải "Nối giao" trong 3D View hoặc mặt bằng: menu Nối giao tại con trỏ.
            case "elementJoinMenu":
                SelectionSource = src;
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => _ = ElementJoinUi.OpenAtCursorAsync());
                break;
        }
    }

    static List<string> Strs(JsonElement m, string k) =>
        m.TryGetProperty(k, out var a) && a.ValueKind == JsonValueKind.Array ? a.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).ToList() : new();

    static readonly JsonSerializerOptions Opts = new() { PropertyNameCaseInsensitive = true };

    /// Một thao tác vẽ xong trên trang: {op, req}.
    static ElementEdit.Result Apply(JsonElement m)
    {
        string op = m.TryGetProperty("op", out var o) ? o.GetString() ?? "" : "";
        if (!m.TryGetProperty("req", out var r)) return ElementEdit.Result.Fail("Thiếu dữ liệu thao tác.");
        return op switch
        {
            "point" => ElementEdit.Place(r.Deserialize<ElementEdit.PlaceReq>(Opts)!),
            "line" => ElementEdit.PlaceLine(r.Deserialize<ElementEdit.LineReq>(Opts)!),
            "hosted" => ElementEdit.PlaceHosted(r.Deserialize<ElementEdit.HostedReq>(Opts)!),
            "sketch" => ElementEdit.PlaceSketches(new[] { SketchOf(r) }),
            "redo" => ElementEdit.ReplaceOuter(r.GetProperty("id").GetString()!, r.GetProperty("x").GetDouble(), r.GetProperty("y").GetDouble(), null, Loop(r.GetProperty("pts")), Nums(r, "bulges")),
            "hole" => ElementEdit.AddHole(r.GetProperty("id").GetString()!, Loop(r.GetProperty("pts")), Nums(r, "bulges")),
            "attach" => ElementEdit.AttachTop(Strs(r, "ids"), Strs(r, "roofs")),
            "joins" => ElementEdit.SetJoins(r.GetProperty("changes").EnumerateArray()
                .Select(c => new ElementEdit.JoinChange(c.GetProperty("a").GetString()!, c.GetProperty("b").GetString()!, c.GetProperty("v").GetString() ?? "")).ToList(),
                r.TryGetProperty("cmd", out var cm) ? cm.GetString() ?? "" : "", S(r, "win"), S(r, "lose")),
            _ => ElementEdit.Result.Fail("Thao tác lạ: " + op),
        };
    }

    static string S(JsonElement r, string k) => r.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
    static List<(double, double)> Loop(JsonElement a) => a.EnumerateArray().Select(p => (p[0].GetDouble(), p[1].GetDouble())).ToList();
    static List<double>? Nums(JsonElement r, string k) => r.TryGetProperty(k, out var a) && a.ValueKind == JsonValueKind.Array ? a.EnumerateArray().Select(x => x.GetDouble()).ToList() : null;

    static ElementEdit.SketchReq SketchOf(JsonElement r) => new()
    {
        Fam = S(r, "fam"), Type = S(r, "type"), Base = S(r, "base"),
        BaseOff = r.TryGetProperty("baseOff", out var bo) ? bo.GetDouble() : 0,
        X = r.TryGetProperty("x", out var x) ? x.GetDouble() : 0, Y = r.TryGetProperty("y", out var y) ? y.GetDouble() : 0,
        Loops = r.GetProperty("loops").EnumerateArray().Select(l => (IReadOnlyList<(double X, double Y)>)Loop(l)).ToList(),
        Bulges = r.TryGetProperty("bulges", out var b) && b.ValueKind == JsonValueKind.Array
            ? b.EnumerateArray().Select(l => (IReadOnlyList<double>)l.EnumerateArray().Select(v => v.GetDouble()).ToList()).ToList() : null,
    };

    static void Report(ElementEdit.Result r)
    {
        var msg = r.Error ?? r.Report;
        if (!string.IsNullOrEmpty(msg)) Services.Bim3dUndoService.Report(msg);
    }

    // ---------------------------------------------------------------- lệnh gửi trang

    /// Bắt đầu đặt loại <paramref name="typeId"/> của thư viện: trang vẽ, xong gửi "elementEdit". null = đã vào chế độ đặt.
    public async Task<string?> StartPlaceAsync(string familyId, string typeId, string? levelId = null)
    {
        var f = EvnovikLibrary.Instance.Get(familyId);
        if (f == null) return "Không còn thư viện này trong dự án.";
        var err = Err(Parse(await Eval(null, "startPlace(" + Js(new { fam = familyId, type = typeId, tpl = f.Row.Tpl, placement = f.Template?.Placement ?? "point", @base = levelId }) + ")")));
        Placing = err == null;
        if (Placing) EvnovikUi.FocusViewer();
        return err;
    }

    public async Task<string?> PlaceTypeAsync(string typeId) => Placing ? Err(Parse(await Eval(null, "placeSet('type'," + Js(typeId) + ")"))) : "Không còn đang đặt cấu kiện.";
    public async Task<string?> PlaceSetAsync(string key, object? value) => Placing ? Err(Parse(await Eval(null, "placeSet(" + Js(key) + "," + Js(value) + ")"))) : "Không còn đang đặt cấu kiện.";
    public async Task PlacePropsAsync() { if (Placing) await Eval(null, "placeProps()"); }

    /// Vẽ lại biên sàn đang chọn.
    public async Task<string?> StartRedoAsync() => Selected.Count != 1 ? "Chọn đúng 1 cấu kiện vẽ phác." : Err(Parse(await Eval(SelectionSource, "startRedo(" + Js(Selected.First()) + ")")));
    /// Vẽ lỗ trên sàn đang chọn.
    public async Task<string?> StartHoleAsync() => Selected.Count != 1 ? "Chọn đúng 1 cấu kiện vẽ phác." : Err(Parse(await Eval(SelectionSource, "startHole(" + Js(Selected.First()) + ")")));
    public async Task<string?> StartJoinPickAsync(string cmd) => Err(Parse(await Eval(SelectionSource, "startJoinPick(" + Js(cmd) + ")")));
    public async Task<string?> StartAttachPickAsync(IReadOnlyList<string> ids) => Err(Parse(await Eval(SelectionSource, "startAttachPick(" + Js(ids) + ")")));

    /// Tình trạng nối giao của các cấu kiện đang chọn (trang tính chỗ chồng).
    public sealed class JoinInfo
    {
        public int Pairs { get; set; }
        public int Off { get; set; }
        public int User { get; set; }
        public int N { get; set; }
        public bool TwoHit { get; set; }
        public bool TwoOff { get; set; }
        public string TwoWin { get; set; } = "";
        public string TwoLose { get; set; } = "";
        public int Els { get; set; }
    }

    public async Task<JoinInfo?> JoinStateAsync() => Parse(await Eval(SelectionSource, "joinState()"))?.Deserialize<JoinInfo>(Opts);

    /// Bỏ nối / nối lại / đổi thứ tự nối các cấu kiện đang chọn: trang tính các cặp, ghi qua ElementEdit.SetJoins.
    public async Task<ElementEdit.Result> JoinApplyAsync(string cmd)
    {
        var r = Parse(await Eval(SelectionSource, "joinPlan(" + Js(cmd) + ")"));
        if (Err(r) is { } e) return ElementEdit.Result.Fail(e);
        var m = JsonDocument.Parse("{\"op\":\"joins\",\"req\":" + r!.Value.GetRawText() + "}").RootElement;
        return Apply(m);
    }

    /// Chọn cấu kiện trên trang; trả số cấu kiện đã chọn.
    public async Task<int> SelectAsync(IEnumerable<string> ids)
    {
        var list = ids.Distinct().ToList();
        var r = Parse(await Eval(SelectionSource, "select(" + Js(list) + ")"));
        return r is { ValueKind: JsonValueKind.Number } n ? n.GetInt32() : 0;
    }

    public Task ClearSelectionAsync() => Eval(SelectionSource, "select([])");
    internal Task ToastAsync(LiveViewHost? src, string text, int ms) => Eval(src, "toast(" + Js(text) + "," + ms + ")");
    public Task PropsNowAsync() => Eval(SelectionSource, "props()");
    public Task FollowLevelAsync(string levelId) => Eval(null, "followLevel(" + Js(levelId) + ")");
    /// Chọn mọi cấu kiện cùng loại với <paramref name="id"/>.
    public async Task SimilarAsync(string id)
    {
        var e = ElementService.Instance.Doc.Get(id);
        if (e == null) return;
        await SelectAsync(ElementService.Instance.Doc.All.Where(x => x.Fam == e.Fam && x.Type == e.Type).Select(x => x.Id));
    }
}
