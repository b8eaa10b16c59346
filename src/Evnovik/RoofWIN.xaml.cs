/*
 * A dialog for editing the edges of a roof sketch, covering both the outer loop and hole loops.
 * Each edge is marked as slope-defining or gable and may carry its own slope, entered in degrees,
 * and overhang, entered in mm. The constructor turns the sketch into edge polylines (`_geo`) and
 * grid rows (`_rows`). Each row change restarts a short timer; the timer then sends the sketch and
 * edge specs to a page script, and `ReadPreview` turns the reply into eave, ridge, hip and valley
 * lines. `Redraw` paints the plan on the canvas and `Refresh` updates the status. OK saves through
 * `ElementEdit.SetRoofEdges`, or the roof can be split at a reentrant gable edge instead.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Keys = System.Windows.Input.Key;
using KeysM = System.Windows.Input.ModifierKeys;
using MouseE = System.Windows.Input.MouseEventArgs;
using MouseBtnE = System.Windows.Input.MouseButtonEventArgs;
using Shapes = System.Windows.Shapes;

namespace GalvoFen.Evnovik;

/// <summary>Cạnh mái: đặt từng cạnh (kể cả cạnh lỗ) là định dốc hay đầu hồi, độ dốc
/// và đua mái riêng; xem trước nóc, bờ, khe; chia mái tại góc lõm.</summary>
public partial class RoofWIN : Window
{
    /// <summary>
    /// Used for every number shown or parsed in this dialog, so decimals use the vi-VN comma
    /// separator.
    /// </summary>
    private static readonly CultureInfo Vn = CultureInfo.GetCultureInfo("vi-VN");
    /// <summary>
    /// Brushes shared by all instances. `Ink` draws plain edges, `Sel` selected edges, `Hot` the
    /// hovered edge, `GableB` gable edges that need an answer, and `Rf06B` reentrant gable edges
    /// with their split lines.
    /// </summary>
    private static readonly Brush Ink = new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x33));
    private static readonly Brush Gray = new SolidColorBrush(Color.FromRgb(0x8A, 0x8A, 0x8A));
    private static readonly Brush Hot = new SolidColorBrush(Color.FromRgb(0xF0, 0x8C, 0x00));
    private static readonly Brush Sel = new SolidColorBrush(Color.FromRgb(0x1E, 0x6F, 0xD9));
    private static readonly Brush GableB = new SolidColorBrush(Color.FromRgb(0xB3, 0x4A, 0x00));
    private static readonly Brush RidgeB = new SolidColorBrush(Color.FromRgb(0xD0, 0x21, 0x21));
    private static readonly Brush HipB = new SolidColorBrush(Color.FromRgb(0x15, 0x65, 0xC0));
    private static readonly Brush ValleyB = new SolidColorBrush(Color.FromRgb(0x7B, 0x1F, 0xA2));
    /// <summary>
    /// `Fill` and `ErrFill` carry an alpha channel, so the outline fill stays see-through;
    /// `ErrFill` is used while the preview reports an error.
    /// </summary>
    private static readonly Brush Fill = new SolidColorBrush(Color.FromArgb(0x22, 0x8D, 0x3A, 0x24));
    private static readonly Brush ErrFill = new SolidColorBrush(Color.FromArgb(0x22, 0xC6, 0x28, 0x28));
    private static readonly Brush Rf06B = new SolidColorBrush(Color.FromRgb(0xB0, 0x00, 0x20));
    private readonly BimElement _e;
    private readonly string _word;
    /// <summary>
    /// `_c`/`_s` are the cosine and sine of the element rotation, used by `ToCanvas` and `Fit`.
    /// `_defS` is the default slope as rise over run (a tangent), and `_defO` is the default
    /// overhang in metres.
    /// </summary>
    private readonly double _c, _s, _defS, _defO;
    /// <summary>
    /// `_geo[k][i]` holds the points of edge `i` of loop `k`, running from vertex `i` to the next
    /// vertex. Loop 0 is the outer outline.
    /// </summary>
    private readonly List<List<List<(double X, double Y)>>> _geo;
    private readonly List<RoofEdgeRow> _rows;
    /// <summary>
    /// Canvas mapping filled in by `Fit`: `_ox`/`_oy` are pixel offsets, `_minX`/`_maxY` are the
    /// rotated bounds, and `_k` is pixels per sketch unit.
    /// </summary>
    private double _ox, _oy, _minX, _maxY, _k = 1;
    /// <summary>
    /// Ridge, hip and valley segments from the last successful preview; `_eave` holds the eave
    /// loops that preview returned.
    /// </summary>
    private List<((double X, double Y) A, (double X, double Y) B, string Kind)> _lines = new();
    private List<List<(double X, double Y)>> _eave = new();
    /// <summary>
    /// Row whose edge lies within the pick radius of the mouse; it is drawn with the hover brush.
    /// </summary>
    private RoofEdgeRow _hover;
    /// <summary>
    /// Stays null until OK or split succeeds; `EditFor` returns it, so a cancelled dialog yields
    /// null.
    /// </summary>
    private ElementEdit.Result _result;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Incremented for each preview request, so a reply that arrives after a newer request is
    /// dropped.
    /// </summary>
    private int _seq;
    /// <summary>
    /// While true, `GridEdges_SelectionChanged` skips redrawing; code that changes the selection in
    /// bulk redraws once afterwards.
    /// </summary>
    private bool _syncSel;
    /// <summary>
    /// Reentrant gable candidates with their proposed split lines, rebuilt by `UpdateRf06` before
    /// each draw or refresh.
    /// </summary>
    private List<Rf06> _rf = new();
    /// <summary>
    /// `_pvInfo` holds the measurement summary shown under the plan. A non-null `_pvErr` means the
    /// preview could not build the roof, which disables OK.
    /// </summary>
    private string _pvInfo = "", _pvErr;

    private RoofWIN(BimElement e)
    {
        InitializeComponent();
        _e = e;
        _word = ElementEdit.WordOf(e.Fam);
        // The element rotation is in degrees; its sine and cosine are cached once because every
        // drawn point is rotated.
        var r = e.Rot * Math.PI / 180;
        _c = Math.Cos(r);
        _s = Math.Sin(r);
        TxtTitle.Text = "Cạnh " + _word;
        Title = TxtTitle.Text;
        (_defS, _defO) = ElementEdit.RoofDefaults(e);
        // The default slope is shown in degrees. For example, `_defS` = 0.5 gives atan ≈ 26.565°,
        // displayed as "26,57".
        var hS = F(Math.Atan(_defS) * 180 / Math.PI, 2);
        var hO = F(_defO * 1000, 0);
        TxtDefault.Text = $"Ô để trống là theo {_word}: dốc {hS} độ ({F(_defS * 100, 1)} %), đua {hO} mm (thông số Độ dốc, Đua mái của thư viện, sửa ở Properties hoặc Thuộc tính loại). Độ dốc đo từ mặt ngang, đua mái đo ngang từ đường gối ra mép diềm.";
        _geo = new List<List<List<(double, double)>>>();
        _rows = new List<RoofEdgeRow>();
        // One row per edge, loop by loop in index order; `EdgesOf` relies on this order to line
        // its lists up with edge indices.
        for (int k = 0; k < e.Sketch.Count; k++)
        {
            var P = e.Sketch[k];
            var loop = new List<List<(double X, double Y)>>();
            for (int i = 0; i < P.Count; i++)
            {
                // `(i + 1) % P.Count` wraps the last vertex back to the first, so every loop is
                // closed.
                var o = EdgePts(P[i], P[(i + 1) % P.Count], e.BulgeAt(k, i));
                loop.Add(o);
                // The length is summed over the subdivided points, so arc edges get their
                // chord-approximated arc length rather than the straight distance.
                double len = 0;
                for (int j = 0; j + 1 < o.Count; j++)
                    len += Math.Sqrt((o[j + 1].X - o[j].X) * (o[j + 1].X - o[j].X) + (o[j + 1].Y - o[j].Y) * (o[j + 1].Y - o[j].Y));
                var rg = e.RoofAt(k, i);
                var row = new RoofEdgeRow
                {
                    Loop = k,
                    Index = i,
                    Name = k == 0 ? (i + 1).ToString(Vn) : "L" + k + "." + (i + 1),
                    Len = len
                };
                // A null `Defines` means the edge follows the row's own default.
                row.Def = rg.Defines ?? row.DefDefault;
                // The slope is stored as a tangent and shown as degrees with up to 3 decimals; the
                // overhang is stored in metres and shown in mm. Empty text means the library value
                // applies.
                row.SlopeText = rg.Slope is { } sl ? F(Math.Atan(sl) * 180 / Math.PI, 3) : "";
                row.OverText = rg.Overhang is { } ov ? F(ov * 1000, 1) : "";
                row.SlopeHint = hS;
                row.OverHint = hO;
                row.Changed += Row_Changed;
                _rows.Add(row);
            }
            _geo.Add(loop);
        }
        // Overhang availability must be set before the grid binds, so hole rows show the right
        // state from the start.
        UpdateOverOn();
        GridEdges.ItemsSource = _rows;
        // Each change restarts this 120 ms timer. A burst of edits therefore produces a single
        // preview, and the timer stops itself before running it.
        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(120), DispatcherPriority.Background, (_, _) => { _timer.Stop(); _ = PreviewAsync(); }, Dispatcher);
        // The canvas has a size only after loading, and `Redraw` returns early before that; the
        // first preview is started here.
        Loaded += (_, _) => { Redraw(); Refresh(); _ = PreviewAsync(); };
    }

    /// <summary>Mở hộp thoại. Null nếu đóng.</summary>
    public static ElementEdit.Result EditFor(Window owner, string id)
    {
        // Only a sketch element from the roof family may be edited; anything else returns a
        // failure without showing the dialog.
        var el = ElementService.Instance.Doc.Get(id);
        if (el is null || !el.IsSketch) return ElementEdit.Result.Fail("Chọn đúng 1 mái.");
        if (!ElementEdit.IsRoof(el)) return ElementEdit.Result.Fail("Cạnh mái chỉ dùng cho mái (thư viện mẫu Mái).");
        var w = new RoofWIN(el);
        // The owner is set only when it is visible; otherwise the dialog centres on the screen.
        if (owner != null && owner.IsVisible) w.Owner = owner;
        else w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        w.ShowDialog();
        return w._result;
    }

    /// <summary>
    /// Non-finite values print as 0. The format "0.##…" drops trailing zeros, so `F(12.5, 3)` gives
    /// "12,5", and `dec` ≤ 0 rounds to an integer.
    /// </summary>
    private static string F(double v, int dec) => (double.IsFinite(v) ? v : 0).ToString(dec <= 0 ? "0" : "0." + new string('#', dec), Vn);

    /// <summary>Các đỉnh của một cạnh; cạnh cong (bulge) được chia thành 24 đoạn.</summary>
    private static List<(double X, double Y)> EdgePts((double X, double Y) p, (double X, double Y) q, double b)
    {
        // `b` is a bulge, the tangent of a quarter of the arc's included angle. A bulge of zero or
        // near zero gives a straight edge of just the two end points.
        var pts = new List<(double X, double Y)> { p };
        if (Math.Abs(b) > 1e-9)
        {
            double dx = q.X - p.X, dy = q.Y - p.Y;
            // `h` is the distance from the chord midpoint to the arc centre, in chord lengths. For
            // p=(0,0), q=(2,0), b=1: h=0, the centre is (1,0), r=1, and the sweep is π from angle
            // π, so the arc runs below the chord.
            double h = (1 - b * b) / (4 * b);
            double ox = (p.X + q.X) / 2 - dy * h, oy = (p.Y + q.Y) / 2 + dx * h;
            double r = Math.Sqrt((p.X - ox) * (p.X - ox) + (p.Y - oy) * (p.Y - oy));
            // The sweep is 4·atan(b), so its sign follows the bulge and sets the turning
            // direction; 23 inner points are added between p and q.
            double a0 = Math.Atan2(p.Y - oy, p.X - ox), sw = 4 * Math.Atan(b);
            const int seg = 24;
            for (int i = 1; i < seg; i++)
            {
                double t = a0 + sw * i / seg;
                pts.Add((ox + r * Math.Cos(t), oy + r * Math.Sin(t)));
            }
        }
        pts.Add(q);
        return pts;
    }

    /// <summary>
    /// True when loop `k` has at least one slope-defining edge.
    /// </summary>
    private bool HolePart(int k) => _rows.Any(r => r.Loop == k && r.Def);

    private void UpdateOverOn()
    {
        // Rows not marked `Hole` can always take an overhang; hole rows can only when their hole
        // has a slope-defining edge.
        foreach (var r in _rows) r.OverOn = !r.Hole || HolePart(r.Loop);
    }

    /// <summary>Định dốc đang có trên bảng thành cạnh, lỗi nếu độ dốc sai.</summary>
    private List<List<RoofEdge>> EdgesOf(out string err)
    {
        // One list per loop. Because rows were added in loop and index order, position `j` in
        // `L[loop]` is edge `j`.
        err = null;
        var L = Enumerable.Range(0, _geo.Count).Select(_ => new List<RoofEdge>()).ToList();
        foreach (var r in _rows)
        {
            double? sl = null, ov = null;
            string where = (r.Hole ? $"Lỗ {r.Loop}, cạnh {r.Index + 1}" : $"Cạnh {r.Index + 1}");
            if (r.SlopeText.Trim().Length > 0)
            {
                // The small tolerances let typed values of exactly 0,5 and 80 pass despite
                // rounding. Only the first error is kept, and an invalid value leaves that edge's
                // slope null while the row is still added.
                if (!SlopeWIN.TryNum(r.SlopeText, out var deg) || deg < 0.499999999 || deg > 80.000000001)
                    err ??= where + ": độ dốc phải là số độ từ 0,5 tới 80.";
                else sl = Math.Round(Math.Tan(deg * Math.PI / 180), 12);
            }
            if (r.OverText.Trim().Length > 0)
            {
                if (!SlopeWIN.TryNum(r.OverText, out var ot) || ot < 0 || ot > 5000)
                    err ??= where + ": đua mái phải từ 0 tới 5000 mm.";
                else ov = Math.Round(ot / 1000, 9);
            }
            // trùng giá trị thư viện thì ghi null để vẫn bám thư viện
            L[r.Loop].Add(new RoofEdge { Defines = r.Def == r.DefDefault ? null : r.Def, Slope = sl, Overhang = ov });
        }
        // The list is returned even when `err` is set; every caller checks `err` itself.
        return L;
    }

    /// <summary>Ghi định dốc của mẫu ra bảng; cạnh để trống thì về mặc định.</summary>
    private void ApplyDefines(IReadOnlyList<IReadOnlyList<RoofEdge>> L)
    {
        // Only `Def` is copied back, and slope and overhang texts stay untouched. The bounds check
        // skips rows beyond a shorter result list.
        foreach (var r in _rows)
            if (r.Loop < L.Count && r.Index < L[r.Loop].Count)
                r.Def = L[r.Loop][r.Index].Defines ?? r.DefDefault;
    }

    private void UpdateRf06()
    {
        // Only the outer loop is checked, and input errors are ignored here, because invalid texts
        // were already passed on as nulls.
        var outer = EdgesOf(out _)[0];
        _rf = ElementEdit.RoofReentrantGables(_e, outer)
            .Select(c => { var (ok, a, b, _, _, err) = ElementEdit.RoofSplitLine(_e, c.Edge, outer); return new Rf06(c, ok, a, b, err); }).ToList();
    }

    /// <summary>Dòng viền ứng với cạnh đỏ đậm.</summary>
    private RoofEdgeRow RowOf(Rf06 f) => _rows.FirstOrDefault(x => !x.Hole && x.Index == f.C.Edge);

    /// <summary>Cạnh đỏ đậm đang chọn; chỉ có một cạnh đỏ đậm thì lấy luôn cạnh đó.</summary>
    private Rf06 SplitPick()
    {
        // Reentrant entries refer to outer edges, so hole rows are left out when matching the
        // selection.
        var sel = Targets().Where(r => !r.Hole).Select(r => r.Index).ToHashSet();
        return _rf.FirstOrDefault(f => sel.Contains(f.C.Edge)) ?? (_rf.Count == 1 ? _rf[0] : null);
    }

    // ---------- xem trước: nóc, bờ, khe tính bằng window.BeltarixFamilyRoof.preview trong vùng 3D ----------
    private void Row_Changed()
    {
        // Overhang availability and the drawing update at once, using the old preview lines until
        // the debounced preview returns.
        UpdateOverOn();
        _timer.Stop();
        _timer.Start();
        Redraw();
        Refresh();
    }

    private async Task PreviewAsync()
    {
        // Captures this request's number so a late reply can be recognised as stale.
        int seq = ++_seq;
        var L = EdgesOf(out var err);
        // With invalid input no preview is requested, and the last preview stays on screen.
        if (err != null) return;
        // Payload: vertex arrays for the outer loop and the holes, the per-loop edge specs, and
        // the library default slope and overhang.
        var arg = new JsonObject
        {
            ["sk"] = new JsonObject
            {
                ["outer"] = Ls(0),
                ["holes"] = new JsonArray(Enumerable.Range(1, _e.Sketch.Count - 1).Select(k => (JsonNode)Ls(k)).ToArray())
            },
            ["spec"] = new JsonArray(L.Select(lp => (JsonNode)new JsonArray(lp.Select(x => (JsonNode)x.ToJson()).ToArray())).ToArray()),
            ["def"] = new JsonObject { ["s"] = _defS, ["o"] = _defO }
        };
        // The script returns null when the preview function is absent, and turns a thrown error
        // into `{ok:false, msg}`.
        var js = "(function(){ var R = window.BeltarixFamilyRoof; if (!R || !R.preview) return null; "
            + "try { return JSON.stringify(R.preview(" + arg.ToJsonString() + ")); } "
            + "catch (e) { return JSON.stringify({ ok: false, msg: String(e && e.message || e) }); } })()";
        string raw;
        // A bridge exception becomes null, which `ReadPreview` reports as the 3D view not being
        // ready.
        try { raw = await Anim4D.SiteBridge.EvalAsync(js); }
        catch { raw = null; }
        // The reply is dropped if a newer request started meanwhile or the window is no longer
        // loaded.
        if (seq != _seq || !IsLoaded) return;
        ReadPreview(raw);
        Redraw();
        Refresh();
    }

    /// <summary>Đọc kết quả xem trước: mép diềm, nóc, bờ, khe và các số đo mái.</summary>
    private void ReadPreview(string r)
    {
        // Everything is reset first, so lines from an older preview never mix with the new one.
        _lines = new List<((double, double), (double, double), string)>();
        _eave = new List<List<(double, double)>>();
        _pvErr = null;
        _pvInfo = "";
        if (string.IsNullOrEmpty(r) || r == "null")
        {
            _pvInfo = "Chưa xem trước được nóc, bờ, khe (vùng 3D chưa sẵn sàng); OK vẫn ghi cạnh mái.";
            return;
        }
        try
        {
            // The bridge may hand back the JSON text itself encoded as a JSON string; if so, it is
            // decoded once more.
            var s = r.StartsWith("\"", StringComparison.Ordinal) ? JsonSerializer.Deserialize<string>(r) : r;
            if (string.IsNullOrEmpty(s)) return;
            using var doc = JsonDocument.Parse(s);
            var root = doc.RootElement;
            bool ok = root.TryGetProperty("ok", out var bo) && bo.ValueKind == JsonValueKind.True;
            // Eave loops are read even when `ok` is false, so `Fit` and `Redraw` still show them.
            if (root.TryGetProperty("eave", out var ea) && ea.ValueKind == JsonValueKind.Array)
                foreach (var lp in ea.EnumerateArray())
                    if (lp.ValueKind == JsonValueKind.Array)
                        _eave.Add(lp.EnumerateArray().Select(Pt).ToList());
            if (!ok)
            {
                _pvErr = root.TryGetProperty("msg", out var me) && me.ValueKind == JsonValueKind.String ? me.GetString() : "Không dựng được mặt mái";
                return;
            }
            // Line entries missing `a`, `b` or `kind` are skipped; kinds other than ridge, hip and
            // valley are stored but not drawn.
            if (root.TryGetProperty("lines", out var li) && li.ValueKind == JsonValueKind.Array)
                foreach (var o in li.EnumerateArray())
                    if (o.TryGetProperty("a", out var a) && o.TryGetProperty("b", out var b) && o.TryGetProperty("kind", out var k))
                        _lines.Add((Pt(a), Pt(b), k.GetString() ?? ""));
            var info = new List<string>();
            JsonElement me2;
            if (root.TryGetProperty("meas", out me2))
            {
                if (me2.TryGetProperty("flat", out var sf) && sf.ValueKind == JsonValueKind.True)
                    info.Add("Mái bằng (không có cạnh định dốc)");
                else
                {
                    // `G` gives 0 for a missing or non-numeric key, so absent measurements print
                    // as 0.
                    info.Add($"Diện tích mặt mái {F(G("area"), 2)} m² (mặt bằng {F(G("planArea"), 2)} m²)");
                    info.Add($"nóc {F(G("ridge"), 2)} m, bờ {F(G("hip"), 2)} m" + (G("valley") > 1e-6 ? $", khe {F(G("valley"), 2)} m" : ""));
                    info.Add($"nóc cao hơn chân mái {F(G("zMax") * 1000, 0)} mm");
                }
            }
            var warn = root.TryGetProperty("warn", out var wa) && wa.ValueKind == JsonValueKind.Array
                ? wa.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToList() : new List<string>();
            // For example, two info items and one warning give "A; B. Lưu ý: W."; an empty info
            // list adds no period.
            _pvInfo = string.Join("; ", info) + (info.Count > 0 ? "." : "") + (warn.Count > 0 ? " Lưu ý: " + string.Join("; ", warn) + "." : "");
            double G(string l) => me2.TryGetProperty(l, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;
        }
        catch { _pvErr = null; }
    }

    /// <summary>Điểm [x, y] thành (x, y); sai dạng thì (0, 0).</summary>
    internal static (double, double) Pt(JsonElement a) =>
        a.ValueKind == JsonValueKind.Array && a.GetArrayLength() >= 2 ? (a[0].GetDouble(), a[1].GetDouble()) : (0, 0);

    /// <summary>Sketch của vòng k thành mảng đỉnh: [x, y] hoặc [x, y, bulge] tới đỉnh sau.</summary>
    private JsonArray Ls(int k) => new(_e.Sketch[k]
        .Select((q, i) => { double bb = _e.BulgeAt(k, i); return (JsonNode)(bb == 0 ? new JsonArray(q.X, q.Y) : new JsonArray(q.X, q.Y, bb)); }).ToArray());

    private Point ToCanvas((double X, double Y) q)
    {
        // Sketch coordinates are rotated by the element rotation, then scaled and offset. Y is
        // flipped because canvas Y grows downward. For example, with rotation 0, `_k`=100,
        // `_minX`=0, `_maxY`=5 and offsets 40, the point (1,2) maps to (140,340).
        var x = q.X * _c - q.Y * _s;
        var y = q.X * _s + q.Y * _c;
        return new Point(_ox + (x - _minX) * _k, _oy + (_maxY - y) * _k);
    }

    private void Fit()
    {
        // Canvas sizes below 10 px are clamped to 10.
        double cw = Math.Max(10, CnvPlan.ActualWidth), ch = Math.Max(10, CnvPlan.ActualHeight);
        double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
        void Acc((double X, double Y) q)
        {
            var x = q.X * _c - q.Y * _s;
            var y = q.X * _s + q.Y * _c;
            x0 = Math.Min(x0, x);
            x1 = Math.Max(x1, x);
            y0 = Math.Min(y0, y);
            y1 = Math.Max(y1, y);
        }
        // Bounds come from the outer outline plus the eave loops, since the eave can reach past
        // the outline by the overhang.
        foreach (var o in _geo[0]) foreach (var p in o) Acc(p);
        foreach (var lp in _eave) foreach (var p in lp) Acc(p);
        // Zero extents are lifted to 1e-6 so the scale below never divides by zero.
        double w = Math.Max(1e-6, x1 - x0), h = Math.Max(1e-6, y1 - y0);
        // One uniform scale with a 40 px margin on each side. For example, a 480×380 canvas and a
        // 10×5 extent give min(40, 60) = 40.
        _k = Math.Min((cw - 80) / w, (ch - 80) / h);
        // A non-positive or NaN scale falls back to 1.
        if (!(_k > 0)) _k = 1;
        _minX = x0;
        _maxY = y1;
        // The offsets centre the scaled drawing on the canvas.
        _ox = (cw - w * _k) / 2;
        _oy = (ch - h * _k) / 2;
    }

    private Shapes.Polyline Line(IEnumerable<(double X, double Y)> pts, Brush b, double th, bool dash = false)
    {
        // Shapes are not hit-testable, so mouse events reach the canvas and `EdgeAt` does the
        // picking.
        var pl = new Shapes.Polyline { Stroke = b, StrokeThickness = th, StrokeLineJoin = PenLineJoin.Round, IsHitTestVisible = false };
        if (dash) pl.StrokeDashArray = new DoubleCollection { 5, 3 };
        foreach (var q in pts) pl.Points.Add(ToCanvas(q));
        return pl;
    }

    private HashSet<RoofEdgeRow> Selected => GridEdges.SelectedItems.OfType<RoofEdgeRow>().ToHashSet();

    private void Redraw()
    {
        // Nothing is drawn before loading or while the canvas is narrower than 10 px.
        if (!IsLoaded || CnvPlan.ActualWidth < 10) return;
        // Reentrant marks are rebuilt first, so they match the current edge kinds.
        UpdateRf06();
        Fit();
        var d = CnvPlan.Children;
        d.Clear();
        var sel = Selected;
        var splits = _rf.Select(f => f.C.Edge).ToHashSet();
        var o = new Shapes.Polygon { Fill = _pvErr != null ? ErrFill : Fill, IsHitTestVisible = false };
        // Each edge contributes all but its last point, because that point is the first point of
        // the next edge.
        foreach (var ed in _geo[0])
            foreach (var p in ed.Take(ed.Count - 1)) o.Points.Add(ToCanvas(p));
        d.Add(o);
        // lỗ mái tô trắng
        for (int k = 1; k < _geo.Count; k++)
        {
            var h = new Shapes.Polygon { Fill = Brushes.White, IsHitTestVisible = false };
            foreach (var ed in _geo[k])
                foreach (var p in ed.Take(ed.Count - 1)) h.Points.Add(ToCanvas(p));
            d.Add(h);
        }
        // Eave loops are closed by repeating their first point and are drawn dashed; loops with
        // two points or fewer are skipped.
        foreach (var lp in _eave)
            if (lp.Count > 2)
                d.Add(Line(lp.Append(lp[0]), Gray, 1, true));
        foreach (var L in _lines)
        {
            // Ridges are drawn thickest and valleys dashed; other kinds get no brush and are not
            // drawn.
            var b = L.Kind switch { "ridge" => RidgeB, "hip" => HipB, "valley" => ValleyB, _ => null };
            if (b != null) d.Add(Line(new[] { L.A, L.B }, b, L.Kind == "ridge" ? 2.2 : 1.6, L.Kind == "valley"));
        }
        foreach (var r in _rows)
        {
            var pts = _geo[r.Loop][r.Index];
            // `asked` holds when the edge's kind matters: outer edges always, hole edges only when
            // their hole has a slope-defining edge. `sq` marks such an edge that is a gable.
            bool asked = !r.Hole || HolePart(r.Loop), sq = asked && !r.Def;
            // Brush priority: selected, then hovered, then reentrant outer edge, then gable
            // needing an answer, then plain.
            var b = sel.Contains(r) ? Sel : ReferenceEquals(r, _hover) ? Hot : (!r.Hole && splits.Contains(r.Index)) ? Rf06B : sq ? GableB : Ink;
            d.Add(Line(pts, b, sel.Contains(r) || ReferenceEquals(r, _hover) ? 3.2 : sq ? 3.2 : 1.4));
            // With an odd point count the middle point is used; with an even count the two middle
            // points are averaged. A straight edge (2 points) gives its midpoint, and an arc (25
            // points) gives `pts[12]`.
            var mid1 = pts[pts.Count / 2];
            var mid2 = pts.Count % 2 == 0 ? pts[pts.Count / 2 - 1] : mid1;
            var mid = new Point((ToCanvas(mid1).X + ToCanvas(mid2).X) / 2, (ToCanvas(mid1).Y + ToCanvas(mid2).Y) / 2);
            var a = ToCanvas(pts[0]);
            var z = ToCanvas(pts[^1]);
            var dx = z.X - a.X;
            var dy = z.Y - a.Y;
            var len = Math.Sqrt(dx * dx + dy * dy);
            // A zero-length edge on screen has no direction, so it gets neither a label nor an
            // arrow.
            if (len < 1e-9) continue;
            dx /= len;
            dy /= len;
            // độ dốc triển khai về phía ngoài mái, lỗ thì về phía trong
            var ox = dy;
            var oy = -dx;
            if (r.Hole)
            {
                ox = -ox;
                oy = -oy;
            }
            var tb = new TextBlock
            {
                Text = r.Name,
                Foreground = sel.Contains(r) ? Sel : Gray,
                FontSize = 11,
                IsHitTestVisible = false
            };
            tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // The label sits 14 px from the edge midpoint on the side opposite the arrow, centred
            // on its measured size.
            Canvas.SetLeft(tb, mid.X - ox * 14 - tb.DesiredSize.Width / 2);
            Canvas.SetTop(tb, mid.Y - oy * 14 - tb.DesiredSize.Height / 2);
            d.Add(tb);
            // A slope arrow is drawn from 6 to 22 px out along the normal, with a head 6 px long
            // and 7 px wide.
            if (asked && r.Def)
            {
                var tip = new Point(mid.X + ox * 6, mid.Y + oy * 6);
                var tip2 = new Point(mid.X + ox * 22, mid.Y + oy * 22);
                d.Add(new Shapes.Line { X1 = tip.X, Y1 = tip.Y, X2 = tip2.X, Y2 = tip2.Y, Stroke = b, StrokeThickness = 1.2, IsHitTestVisible = false });
                var arr = new Shapes.Polygon { Fill = b, IsHitTestVisible = false };
                arr.Points.Add(tip2);
                arr.Points.Add(new Point(tip2.X - ox * 6 + oy * 3.5, tip2.Y - oy * 6 - ox * 3.5));
                arr.Points.Add(new Point(tip2.X - ox * 6 - oy * 3.5, tip2.Y - oy * 6 + ox * 3.5));
                d.Add(arr);
            }
        }
        // The picked reentrant entry gets a thicker split line than the others.
        var selRf = SplitPick();
        foreach (var f in _rf)
        {
            // A 14 px circle marks each reentrant vertex.
            var m = ToCanvas(_e.Sketch[0][f.C.Vertex]);
            var el = new Ellipse { Width = 14, Height = 14, Stroke = Rf06B, StrokeThickness = 1.8, IsHitTestVisible = false };
            Canvas.SetLeft(el, m.X - 7);
            Canvas.SetTop(el, m.Y - 7);
            d.Add(el);
            // The dashed split line appears only when a valid split was found.
            if (f.Ok) d.Add(Line(new[] { f.A, f.B }, Rf06B, f == selRf ? 2.2 : 1.2, true));
        }
    }

    /// <summary>Khoảng cách từ điểm p (điểm trên màn hình) tới đoạn a–b (màn hình).</summary>
    private static double SegDist(Point p, Point a, Point b)
    {
        double vx = b.X - a.X, vy = b.Y - a.Y, l2 = vx * vx + vy * vy;
        // `t` is the projection of p onto the segment, clamped to [0, 1]. A zero-length segment
        // measures the distance to `a`.
        double t = l2 > 0 ? Math.Clamp(((p.X - a.X) * vx + (p.Y - a.Y) * vy) / l2, 0, 1) : 0;
        return Math.Sqrt(Math.Pow(a.X + t * vx - p.X, 2) + Math.Pow(a.Y + t * vy - p.Y, 2));
    }

    private RoofEdgeRow EdgeAt(Point p)
    {
        RoofEdgeRow hit = null;
        // Pick radius is 10 px. The nearest sub-segment over all edges wins, and on an exact tie
        // the earlier row keeps it because the comparison is strict.
        double best = 10;
        foreach (var r in _rows)
        {
            var pts = _geo[r.Loop][r.Index];
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                var d = SegDist(p, ToCanvas(pts[i]), ToCanvas(pts[i + 1]));
                if (d < best)
                {
                    best = d;
                    hit = r;
                }
            }
        }
        return hit;
    }

    private void CnvPlan_MouseMove(object sender, MouseE ev)
    {
        var h = EdgeAt(ev.GetPosition(CnvPlan));
        // The plan is redrawn only when the hovered edge actually changes.
        if (!ReferenceEquals(h, _hover))
        {
            _hover = h;
            Redraw();
        }
    }

    private void CnvPlan_MouseLeave(object sender, MouseE ev)
    {
        if (_hover != null)
        {
            _hover = null;
            Redraw();
        }
    }

    private void CnvPlan_MouseLeftButtonDown(object sender, MouseBtnE ev)
    {
        var r = EdgeAt(ev.GetPosition(CnvPlan));
        if (r is null)
        {
            // Clicking empty space clears the selection unless Ctrl is held.
            if ((Keyboard.Modifiers & KeysM.Control) == 0) GridEdges.UnselectAll();
            return;
        }
        // A double click makes the edge the only selection and flips its kind.
        if (ev.ClickCount == 2) { Select(r, false); r.Def = !r.Def; return; }
        // With Ctrl, the edge's selection is toggled; otherwise it becomes the only selected edge.
        Select(r, (Keyboard.Modifiers & KeysM.Control) != 0);
    }

    private void CnvPlan_MouseRightButtonUp(object sender, MouseBtnE ev)
    {
        var r = EdgeAt(ev.GetPosition(CnvPlan));
        // Right-clicking an unselected edge selects it alone, so the context menu acts on it.
        // Right-clicking an already selected edge keeps a multi-selection intact.
        if (r != null && !GridEdges.SelectedItems.Contains(r)) Select(r, false);
    }

    private void Select(RoofEdgeRow r, bool add)
    {
        if (add)
        {
            // In add mode a second click on the same row removes it from the selection.
            if (GridEdges.SelectedItems.Contains(r)) GridEdges.SelectedItems.Remove(r);
            else GridEdges.SelectedItems.Add(r);
        }
        else
        {
            GridEdges.SelectedItems.Clear();
            GridEdges.SelectedItem = r;
        }
        GridEdges.ScrollIntoView(r);
    }

    private void GridEdges_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skipped while `_syncSel` is set; the code doing the bulk change redraws once itself.
        if (!_syncSel)
        {
            Redraw();
            Refresh();
        }
    }

    private void Cell_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Focusing a cell of an unselected row makes that row the only selection. The guard keeps
        // the clear-then-set from redrawing twice.
        if (sender is FrameworkElement fe && fe.DataContext is RoofEdgeRow r && !GridEdges.SelectedItems.Contains(r))
        {
            _syncSel = true;
            GridEdges.SelectedItems.Clear();
            GridEdges.SelectedItem = r;
            _syncSel = false;
            Redraw();
            Refresh();
        }
    }

    private void CnvPlan_SizeChanged(object sender, SizeChangedEventArgs e) => Redraw();

    /// <summary>Các cạnh đang chọn trên bảng.</summary>
    private List<RoofEdgeRow> Targets() => GridEdges.SelectedItems.OfType<RoofEdgeRow>().ToList();

    private void SetDef(bool? v)
    {
        var t = Targets();
        if (t.Count == 0) { Status("Chọn cạnh trên hình hoặc trên bảng trước.", true); return; }
        // `v` = null flips each edge separately, so in a mixed selection every edge changes kind.
        foreach (var r in t) r.Def = v ?? !r.Def;
    }

    private void BtnDefSlope_Click(object sender, RoutedEventArgs e) => SetDef(true);

    private void BtnDefGable_Click(object sender, RoutedEventArgs e) => SetDef(false);

    private void MiToggle_Click(object sender, RoutedEventArgs e) => SetDef(null);

    private void BtnReset_Click(object sender, RoutedEventArgs e)
    {
        var t = Targets();
        if (t.Count == 0) { Status("Chọn cạnh trên hình hoặc trên bảng trước.", true); return; }
        foreach (var r in t)
        {
            // Each edge returns to its default kind, and the texts are cleared so library slope
            // and overhang apply again.
            r.Def = r.DefDefault;
            r.SlopeText = "";
            r.OverText = "";
        }
    }

    private void MiSlopeVal_Click(object sender, RoutedEventArgs e) => FocusSlope();

    private void MiAll_Click(object sender, RoutedEventArgs e) => SelectOuter();

    private void SelectOuter()
    {
        _syncSel = true;
        GridEdges.SelectedItems.Clear();
        // Only rows not marked `Hole` are selected.
        foreach (var r in _rows.Where(r => !r.Hole)) GridEdges.SelectedItems.Add(r);
        _syncSel = false;
        Redraw();
        Refresh();
    }

    private void Menu_Opened(object sender, RoutedEventArgs e)
    {
        // All ten edge commands, across both menus, are enabled only when something is selected.
        bool has = GridEdges.SelectedItems.Count > 0;
        foreach (var m in new[] { MiSlope, MiGable, MiToggle, MiSlopeVal, MiReset, MiSlope2, MiGable2, MiToggle2, MiSlopeVal2, MiReset2 })
            m.IsEnabled = has;
        // Split items are shown only when a reentrant gable exists, and are enabled to match
        // `BtnSplit` as last set by `Refresh`.
        MiSplit.Visibility = MiSplit2.Visibility = _rf.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        MiSplit.IsEnabled = MiSplit2.IsEnabled = BtnSplit.IsEnabled;
    }

    private void FocusSlope()
    {
        // The focused selected item is preferred; otherwise the first selected row is used.
        var r = GridEdges.SelectedItem as RoofEdgeRow ?? Targets().FirstOrDefault();
        if (r == null) { Status("Chọn 1 cạnh trước.", true); return; }
        // Gable edges have no slope, so nothing is focused.
        if (!r.Def) { Status("Cạnh " + r.Name + " là cạnh đầu hồi: không có độ dốc. Đổi sang định dốc trước (Space).", true); return; }
        GridEdges.ScrollIntoView(r);
        // Layout is forced after scrolling so the row's container exists. If the fourth column's
        // content is not a `TextBox`, nothing gets focus.
        GridEdges.UpdateLayout();
        if (GridEdges.ItemContainerGenerator.ContainerFromItem(r) is DataGridRow row
            && GridEdges.Columns[3].GetCellContent(row) is TextBox tb)
        {
            tb.Focus();
            tb.SelectAll();
        }
    }

    private void Preset(string kind)
    {
        // Invalid texts are ignored here. The selected outer edge's index is passed, or -1 when
        // none or a hole row is selected.
        var L = EdgesOf(out var _);
        var r = GridEdges.SelectedItem as RoofEdgeRow;
        int idx = r is { Hole: false } ? r.Index : -1;
        var (L2, err) = ElementEdit.RoofPreset(_e, L, kind, idx);
        // Only the edge kinds from the preset are applied; a preset message is shown as normal
        // status, not as an error.
        ApplyDefines(L2);
        if (err != null) Status(err, false);
    }

    private void BtnHip_Click(object sender, RoutedEventArgs e) => Preset("hip");

    private void BtnGable_Click(object sender, RoutedEventArgs e) => Preset("gable");

    private void BtnShed_Click(object sender, RoutedEventArgs e) => Preset("shed");

    private void BtnFlat_Click(object sender, RoutedEventArgs e) => Preset("flat");

    private void Refresh()
    {
        // `_rf` is refreshed so the button state and the reentrant message match the rows.
        UpdateRf06();
        _ = EdgesOf(out var err);
        // The counts cover outer edges only.
        var def = _rows.Count(r => !r.Hole && r.Def);
        var flat = _rows.Count(r => !r.Hole && !r.Def);
        // Measurements are shown only when neither the input nor the preview has an error.
        TxtInfo.Text = (err == null && _pvErr == null) ? _pvInfo : "";
        // Splitting needs valid input and at least one reentrant entry with a valid split line.
        BtnSplit.IsEnabled = err == null && _rf.Any(f => f.Ok);
        if (err != null)
        {
            Status(err, true);
            BtnOk.IsEnabled = false;
            return;
        }
        if (_rf.Count > 0)
        {
            var nums = string.Join(", ", _rf.Select(f => RowOf(f)?.Name ?? (f.C.Edge + 1).ToString(Vn)));
            var sel = SplitPick();
            // The advice depends on the situation: no valid split anywhere shows the first entry's
            // error; no pick asks the user to choose an edge; a valid pick names its edge; an
            // invalid pick shows its error.
            string how = !_rf.Any(f => f.Ok) ? " " + _rf[0].Err
                : sel == null ? " Chọn 1 cạnh đỏ đậm rồi bấm Chia mái tại góc lõm, hoặc đổi cạnh đó thành định dốc."
                : sel.Ok ? $" Bấm Chia mái tại góc lõm để tách thành 2 mái theo nét đứt đỏ (cạnh {RowOf(sel)?.Name}), hoặc đổi cạnh đó thành định dốc."
                : " " + sel.Err;
            Status($"{(_rf.Count == 1 ? "Cạnh " : "Các cạnh ")}{nums} là đầu hồi ở góc lõm (đỏ đậm): mái không dựng được.{how}", true);
            // A reentrant gable alone does not block OK; only a preview error does.
            BtnOk.IsEnabled = _pvErr == null;
            return;
        }
        if (_pvErr != null)
        {
            Status("Chưa dựng được mặt mái: " + _pvErr, true);
            BtnOk.IsEnabled = false;
            return;
        }
        BtnOk.IsEnabled = true;
        var t = Targets();
        Status((t.Count > 0 ? $"Đang chọn {t.Count} cạnh. " : "") + $"{def} cạnh định dốc, {flat} cạnh đầu hồi. OK để ghi, Ctrl+Z để hoàn tác.", false);
    }

    private void Status(string s, bool bad)
    {
        TxtStatus.Text = s;
        TxtStatus.ToolTip = s;
        // Errors are shown in red; otherwise the shared gray resource is used, with `DimGray` as a
        // fallback.
        TxtStatus.Foreground = bad ? new SolidColorBrush(Color.FromRgb(0xC6, 0x28, 0x28)) : (TryFindResource("BeltarixBrushGray") as Brush ?? Brushes.DimGray);
    }

    private void BtnOk_Click(object sender, RoutedEventArgs e)
    {
        // Input and preview state are checked again, since OK can also be reached from Enter.
        var L = EdgesOf(out var err);
        if (err != null) { Status(err, true); return; }
        if (_pvErr != null) { Status("Chưa dựng được mặt mái: " + _pvErr, true); return; }
        _result = ElementEdit.SetRoofEdges(_e.Id, L);
        if (_result.Error != null)
        {
            Status(_result.Error, true);
            // On a save error the dialog stays open and `_result` is cleared, so closing it later
            // returns null.
            _result = null;
            return;
        }
        DialogResult = true;
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void BtnSplit_Click(object sender, RoutedEventArgs e)
    {
        // `_rf` is rebuilt from the current rows before picking.
        var L = EdgesOf(out var err);
        if (err != null) { Status(err, true); return; }
        UpdateRf06();
        if (_rf.Count == 0) { Status("Mái không có cạnh đầu hồi ở góc lõm.", true); return; }
        var f = SplitPick();
        // With no pick, the first valid entry (or the first entry) is selected and the user is
        // asked to press again; the next press finds it through the selection.
        if (f == null)
        {
            var f0 = _rf.FirstOrDefault(x => x.Ok) ?? _rf[0];
            var row = RowOf(f0);
            if (row != null) Select(row, false);
            Status($"Có {_rf.Count} cạnh đầu hồi ở góc lõm: đã chọn cạnh {RowOf(f0)?.Name} (nét đứt đỏ đậm là đường chia), bấm lại Chia mái tại góc lõm để chia, hoặc chọn cạnh khác.", false);
            return;
        }
        if (!f.Ok) { Status(f.Err ?? "Chưa chia mái được.", true); return; }
        // The current edge settings are passed along with the split edge, and the dialog closes
        // with that result.
        var res = ElementEdit.SplitRoofAtReentrant(_e.Id, f.C.Edge, L);
        if (res.Error != null) { Status(res.Error, true); return; }
        _result = res;
        DialogResult = true;
    }

    /// <summary>
    /// `C` is the reentrant candidate, `Ok` says whether a split line was found, `A`–`B` is that
    /// line in sketch coordinates, and `Err` explains a failure.
    /// </summary>
    private sealed record Rf06(ElementEdit.RoofReentrant C, bool Ok, (double X, double Y) A, (double X, double Y) B, string Err);

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Single-key shortcuts act only outside text boxes, so typing in a cell is not
        // intercepted.
        bool inBox = Keyboard.FocusedElement is TextBox;
        if (e.Key == Keys.Escape)
        {
            DialogResult = false;
            e.Handled = true;
        }
        else if (e.Key == Keys.Enter)
        {
            // Focus leaves the text box before OK is tried; Enter is consumed even when OK is
            // disabled.
            if (inBox) GridEdges.Focus();
            if (BtnOk.IsEnabled) BtnOk_Click(this, new RoutedEventArgs());
            e.Handled = true;
        }
        else if (e.Key == Keys.F2)
        {
            FocusSlope();
            e.Handled = true;
        }
        else if (!inBox)
        {
            // Space is left alone on a focused check box; elsewhere it flips the kind of each
            // selected edge.
            if (e.Key == Keys.Space && !(Keyboard.FocusedElement is CheckBox))
            {
                SetDef(null);
                e.Handled = true;
            }
            else if (e.Key == Keys.Delete)
            {
                BtnReset_Click(this, new RoutedEventArgs());
                e.Handled = true;
            }
            else if (e.Key == Keys.A && (Keyboard.Modifiers & KeysM.Control) != 0)
            {
                // Ctrl+A selects only the rows not marked `Hole`.
                SelectOuter();
                e.Handled = true;
            }
        }
    }
}
