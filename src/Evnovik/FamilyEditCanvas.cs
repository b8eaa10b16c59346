/*
 * Interactive WPF canvas that draws one projection of a shape (plan, front or side) and lets the
 * user pick items, drag reference planes, pan, zoom, and add planes, dimensions, rectangles and
 * holes. The hosting window pushes data in through SetData, SetSelection and SetPreview, and gets
 * results back through events and the DriverFor and PreviewFor callbacks. OnRender, the press
 * handlers and the lookup helpers rebuild screen-space caches of solids, lines, planes and
 * dimensions with BuildScene; hit-testing, snapping and drawing all read those caches. The
 * world-to-screen mapping lives in _ox, _oy and _k, which FitNow sets and pan and zoom change.
 * Partial tool steps live in _toolRef, _rectA, _snap and _typed until CancelStep clears them.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GalvoFen.Evnovik;

/// <summary>
/// Canvas sửa hình họ trên một mặt chiếu: mặt tham chiếu kéo được để đổi số, kích thước,
/// khối và nét ký hiệu, cùng các công cụ thêm mặt, kích thước, khối và lỗ chữ nhật.
/// </summary>
public sealed class FamilyEditCanvas : FrameworkElement
{
    /// <summary>
    /// Shared brushes and pens, built by B and Pn and frozen once for every canvas. The optional
    /// fourth byte of B is alpha, so VoidFill, AccentFill, HoverFill and Glass are translucent over
    /// whatever lies beneath them.
    /// </summary>
    private static readonly Brush Paper = B(251, 252, 254);
    private static readonly Pen GridMinor = Pn(B(239, 243, 248), 1.0);
    private static readonly Pen GridMajor = Pn(B(225, 232, 240), 1.0);
    private static readonly Brush SolidFill = B(199, 213, 227);
    private static readonly Pen SolidEdge = Pn(B(30, 42, 54), 1.3);
    private static readonly Pen SolidInner = Pn(B(91, 107, 124), 0.8);
    private static readonly Brush VoidFill = B(230, 126, 34, 36);
    private static readonly Pen VoidEdge = Pn(B(179, 92, 0), 1.2, [5, 3]);
    private static readonly Pen OffEdge = Pn(B(154, 168, 184), 1.0, [3, 3]);
    private static readonly Brush Accent = B(255, 69, 0);
    private static readonly Brush AccentFill = B(255, 69, 0, 46);
    private static readonly Pen AccentPen = Pn(Accent, 2.0);
    private static readonly Pen AccentThin = Pn(Accent, 1.3, [6, 3]);
    private static readonly Brush Hover = B(78, 165, 219);
    private static readonly Brush HoverFill = B(78, 165, 219, 46);
    private static readonly Pen HoverPen = Pn(Hover, 2.0);
    private static readonly Brush PlaneTplBrush = B(138, 151, 168);
    private static readonly Brush PlaneFamBrush = B(45, 126, 51);
    private static readonly Pen PlaneTplPen = Pn(PlaneTplBrush, 1.0, [7, 4]);
    private static readonly Pen PlaneFamPen = Pn(PlaneFamBrush, 1.0, [7, 4]);
    private static readonly Brush DimBrush = B(15, 72, 126);
    private static readonly Pen DimPen = Pn(DimBrush, 1.0);
    private static readonly Pen SymPen = Pn(B(109, 76, 65), 1.4);
    private static readonly Brush TextMuted = B(138, 151, 168);
    private static readonly Brush TextDark = B(30, 42, 54);
    private static readonly Brush NoteBrush = B(198, 40, 40);
    private static readonly Brush White = B(255, 255, 255);
    private static readonly Brush Glass = B(255, 255, 255, 230);
    private static readonly Pen SnapPen = Pn(B(138, 151, 168), 1.0);
    /// <summary>
    /// Face is the regular weight. FaceBold, chosen by Txt's bold flag, serves dimension text,
    /// bubbles, the view title and the selected plane tag.
    /// </summary>
    private static readonly Typeface Face = new("Segoe UI");
    private static readonly Typeface FaceBold =
        new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
    /// <summary>
    /// Numbers and text use the Vietnamese culture, so Num writes a comma as the decimal separator;
    /// for example, 1.25 shows as 1,25.
    /// </summary>
    private static readonly CultureInfo Vn = CultureInfo.GetCultureInfo("vi-VN");

    /// <summary>
    /// Creates a solid brush and freezes it, making it read-only so one static instance can be
    /// shared without change tracking.
    /// </summary>
    private static Brush B(byte r, byte g, byte b, byte a = 255)
    {
        var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Creates a frozen pen with round joins and caps. A dash array such as [5, 3] means 5 on and 3
    /// off, in multiples of the pen width.
    /// </summary>
    private static Pen Pn(Brush b, double w, double[]? dash = null)
    {
        var p = new Pen(b, w) { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        if (dash is not null) p.DashStyle = new DashStyle(dash, 0);
        p.Freeze();
        return p;
    }

    public FamilyEditCanvas()
    {
        // Focusable lets the canvas take keyboard focus, which OnTextInput and OnKeyDown need for
        // typed distances. The focus rectangle is hidden, and ClipToBounds keeps full-height plane
        // lines and panned shapes inside the control.
        Focusable = true;
        FocusVisualStyle = null;
        ClipToBounds = true;
        SnapsToDevicePixels = true;
        Cursor = Cursors.Arrow;
    }

    // ----- dữ liệu (Window thả vào) ---------------------------------------

    private EvnovikShape? _shape, _preview;
    private IReadOnlyList<FamilyEditPlane> _planes = [];
    private IReadOnlyList<FamilyEditDim> _dims = [];
    /// <summary>
    /// _dimText maps a dimension id to its displayed text; an id that is missing falls back to the
    /// dimension's own Value.
    /// </summary>
    private IReadOnlyDictionary<string, string> _dimText = new Dictionary<string, string>();
    /// <summary>
    /// _lenK is the number of world units in one display unit: with 0.001 and unit mm, a world
    /// length of 1.5 reads as 1500 mm. It scales snapping, the grid, HUD coordinates and typed
    /// distances.
    /// </summary>
    private double _lenK = 0.001;
    private string _unit = "mm";
    private string _note = "";

    /// <summary>
    /// Replaces all data the canvas draws; a non-positive lenK falls back to 0.001. The preview
    /// survives while the button is down so an ongoing drag keeps its live image. The view is
    /// fitted only while _fitted is false, so pan and zoom survive later data updates.
    /// </summary>
    public void SetData(EvnovikShape shape, IReadOnlyList<FamilyEditPlane> planes,
        IReadOnlyList<FamilyEditDim> dims, IReadOnlyDictionary<string, string> dimText,
        double lenK, string unit, string note)
    {
        _shape = shape;
        _planes = planes;
        _dims = dims;
        _dimText = dimText;
        _lenK = lenK > 0 ? lenK : 0.001;
        _unit = unit;
        _note = note;
        if (!_down) _preview = null;
        if (!_fitted) FitNow();
        InvalidateVisual();
    }

    private string _view = "plan";
    /// <summary>Mặt chiếu đang vẽ: plan, front hoặc side. Đổi mặt thì huỷ bước dở
    /// và dựng lại khung.</summary>
    public string View
    {
        get => _view;
        set
        {
            // Any value other than front or side becomes plan.
            var v = value is "front" or "side" ? value : "plan";
            if (v == _view) return;
            _view = v;
            // Switching view drops a half-finished tool step and forgets pan and zoom, since a
            // stored corner or reference plane was picked on the old projection.
            CancelStep();
            _fitted = false;
            _userView = false;
            FitNow();
            InvalidateVisual();
        }
    }

    /// <summary>
    /// _drag is the driver being dragged, _dragValue its current snapped value, and _dragPos0 the
    /// plane's world position at drag start, the origin DragTo measures from.
    /// </summary>
    private FamilyEditDriver? _drag;       // đang kéo mặt
    private double _dragValue, _dragPos0;
    private bool _panning;                 // kéo nền dời hình
    private string? _toolRef;              // bước trước của Plane / Dim: mặt gốc
    private (string, string)? _rectA;      // bước trước của Rect / Hole: góc đầu
    /// <summary>
    /// _snap is the plane crossing nearest the pointer for Rect and Hole. _cycle is the item to
    /// select on release when several items overlap the pointer.
    /// </summary>
    private (string, string)? _snap, _cycle;

    private string _selKind = "", _selId = "";
    /// <summary>
    /// _hiPlanes holds plane ids the window wants emphasised; they draw with the thin accent pen,
    /// use accent tags and sort on top.
    /// </summary>
    private HashSet<string> _hiPlanes = new(StringComparer.Ordinal);
    /// <summary>
    /// _hover is the (kind, id) under the pointer as produced by HitsAt, with kind plane, dim,
    /// solid or line, and ("", "") for nothing.
    /// </summary>
    private (string, string) _hover = ("", "");
    /// <summary>
    /// A null id clears the kind too, so nothing matches as selected. The ordinal set makes plane
    /// id matching exact and case-sensitive.
    /// </summary>
    public void SetSelection(string kind, string id, ICollection<string>? hiPlanes)
    {
        _selKind = id is null ? "" : kind;
        _selId = id ?? "";
        _hiPlanes = hiPlanes is not null
            ? new HashSet<string>(hiPlanes, StringComparer.Ordinal) : new HashSet<string>(StringComparer.Ordinal);
        InvalidateVisual();
    }

    /// <summary>
    /// Setting null drops the preview, so BuildScene falls back to the committed shape.
    /// </summary>
    public void SetPreview(EvnovikShape? shape) { _preview = shape; InvalidateVisual(); }

    private FamilyEditTool _tool = FamilyEditTool.Select;

    /// <summary>
    /// Changing the tool clears any pending step, switches to a cross cursor for drawing tools,
    /// notifies the window through ToolChanged and refreshes the hint. Assigning the same tool
    /// again returns early, so a pending step survives.
    /// </summary>
    public FamilyEditTool Tool
    {
        get => _tool;
        set
        {
            if (_tool == value) return;
            _tool = value;
            CancelStep();
            Cursor = value == FamilyEditTool.Select ? Cursors.Arrow : Cursors.Cross;
            ToolChanged?.Invoke();
            SayHint();
            InvalidateVisual();
        }
    }

    /// <summary>Mở công cụ và đặt luôn bước đầu vào mặt <paramref name="plane"/> — bấm phím
    /// tắt khi đang chọn một mặt. Mặt không ở bản vẽ này thì vẫn mở công cụ, bấm vào canvas.</summary>
    public void StartFrom(FamilyEditTool tool, string plane)
    {
        // Tool is assigned first because its setter clears _toolRef. The scene is then rebuilt so
        // _pv lists current planes before the reference is looked up. Rect and Hole ignore the
        // plane and only open the tool.
        Tool = tool;
        BuildScene();
        if ((tool == FamilyEditTool.Plane || tool == FamilyEditTool.Dim)
            && _pv.Any(p => p.Id == plane)) _toolRef = plane;
        SayHint();
        InvalidateVisual();
    }

    /// <summary>
    /// Clears every partial tool state at once: the reference plane, the first corner, the crossing
    /// under the pointer and any typed digits.
    /// </summary>
    private void CancelStep()
    {
        _toolRef = null;
        _rectA = null;
        _snap = null;
        _typed = "";
    }

    // ----- khung nhìn ------------------------------------------------------

    // Góc của hình hai chiều, pixel trên canvas.
    private double _ox, _oy, _k = 200;     // scr = (ox + h·k, oy − v·k)
    /// <summary>
    /// _fitted means FitNow has produced a usable mapping. _userView means the user has panned or
    /// zoomed, so a resize keeps their view instead of refitting.
    /// </summary>
    private bool _fitted, _userView;
    /// <summary>
    /// _mouseIn gates the pointer-driven tool guides and the HUD coordinates. _mouse starts
    /// off-canvas at (-1, -1).
    /// </summary>
    private bool _mouseIn;
    private Point _mouse = new(-1, -1);

    /// <summary>Dời nhìn và phóng để vừa bản vẽ, gồm cả mặt tham chiếu và chỗ cho kích thước.</summary>
    public void Fit()
    {
        // Both flags are cleared so FitNow recomputes, and later resizes refit instead of keeping
        // a panned view.
        _fitted = false;
        _userView = false;
        FitNow();
        InvalidateVisual();
    }

    /// <summary>
    /// Scr maps world (h, v) to screen pixels, and WorldH and WorldV invert it; screen y grows
    /// downward, hence the minus. Example with ox 100, oy 400 and k 200: world (0.5, 1) lands at
    /// pixel (200, 200), and WorldV(200) gives back 1.
    /// </summary>
    private Point Scr(double h, double v) => new(_ox + h * _k, _oy - v * _k);
    private double WorldH(double x) => (x - _ox) / _k;
    private double WorldV(double y) => (_oy - y) / _k;

    /// <summary>Mọi điểm của hình trên mặt chiếu hiện tại: đỉnh khối và nét ký hiệu cùng mặt chiếu.</summary>
    private IEnumerable<Point> WorldPoints(EvnovikShape shape)
    {
        // Solids extruded along the third axis of the view yield their loop points directly,
        // swapped when the loop's U axis is not the rightward one. Every other solid yields its
        // loop coordinate on the cross screen axis, paired with its From and To along its own
        // axis. That is the same box BuildScene draws, except that hole loops count here too.
        var (ah, av, an) = FamilyEditView.Axes(_view);
        foreach (var s in shape.Solids)
        {
            if (s.Axis == an)
            {
                var swap = s.U != ah;
                foreach (var l in s.Loops)
                    foreach (var (a, b) in l.Pts) yield return swap ? new Point(b, a) : new Point(a, b);
                continue;
            }
            var which = s.Axis == ah ? av : ah;
            var dim = s.U == which ? 0 : 1;
            foreach (var l in s.Loops)
                foreach (var q in l.Pts)
                {
                    var v = dim == 0 ? q.Item1 : q.Item2;
                    yield return s.Axis == ah ? new Point(s.From, v) : new Point(v, s.From);
                    yield return s.Axis == ah ? new Point(s.To, v) : new Point(v, s.To);
                }
        }
        // Symbol lines exist only in plan and front. Plan uses their first two coordinates and
        // front the first and third, so the side view is fitted without them.
        var want = _view == "plan" ? "plan" : _view == "front" ? "front" : null;
        if (want is not null)
            foreach (var l in shape.Lines.Where(l => l.View == want))
                foreach (var (a, b, c) in l.Pts)
                    yield return want == "plan" ? new Point(a, b) : new Point(a, c);
    }

    /// <summary>
    /// Computes _k, _ox and _oy so the world bounds of solids, symbol lines and positioned planes
    /// fit inside the canvas minus margins. It returns early while the control is under 40 px or
    /// there is no shape, leaving _fitted false so a later call retries.
    /// </summary>
    private void FitNow()
    {
        var w = ActualWidth;
        var h = ActualHeight;
        var shape = _shape;
        if (w < 40 || h < 40 || shape is null) return;
        var (ah, av, _) = FamilyEditView.Axes(_view);
        double mnH = double.MaxValue, mxH = double.MinValue, mnV = double.MaxValue, mxV = double.MinValue;
        foreach (var q in WorldPoints(shape))
        {
            mnH = Math.Min(mnH, q.X); mxH = Math.Max(mxH, q.X);
            mnV = Math.Min(mnV, q.Y); mxV = Math.Max(mxV, q.Y);
        }
        foreach (var p in _planes)
        {
            // A plane without a position in this shape, or whose axis matches neither screen axis,
            // does not widen the bounds.
            if (!shape.Pos.TryGetValue(p.Id, out var at)) continue;
            if (p.Axis == ah) { mnH = Math.Min(mnH, at); mxH = Math.Max(mxH, at); }
            else if (p.Axis == av) { mnV = Math.Min(mnV, at); mxV = Math.Max(mxV, at); }
        }
        // An axis with nothing to measure gets a unit-wide span centred on zero.
        if (mnH > mxH) { mnH = -0.5; mxH = 0.5; }
        if (mnV > mxV) { mnV = -0.5; mxV = 0.5; }
        var dxw = mxH - mnH;
        var dyw = mxV - mnV;
        var big = Math.Max(dxw, dyw);
        // A fully degenerate extent uses 1 so that the padding below still opens the box.
        if (big < 1e-6) big = 1;
        // Mỗi chiều dày ít nhất một phần hai mươi cạnh dài, hình dẹt không dính sát mép.
        if (dxw < big * 0.05) { mnH -= big * 0.05; mxH += big * 0.05; dxw = mxH - mnH; }
        // Example: a 2 × 0 outline gives big 2, so mnV and mxV move out by 0.1 each and dyw
        // becomes 0.2.
        if (dyw < big * 0.05) { mnV -= big * 0.05; mxV += big * 0.05; dyw = mxV - mnV; }
        // Lề trên và phải chừa theo số làn kích thước; số làn phụ thuộc tỉ lệ nên tính hai lượt.
        double left = 112, top = 0, right = 0, bottom = 76, k = 0;
        // The first pass calls DimLanes with k 0, which ignores text width. The second pass uses
        // the scale just found, so wide dimension text that forces extra lanes is counted. Each
        // lane reserves 26 px on top (horizontal dimensions) or on the right (vertical ones), and
        // at least one lane is always kept.
        for (var pass = 0; pass < 2; pass++)
        {
            left = 112; bottom = 76;
            top = 46 + 26 * Math.Max(1, DimLanes(shape, ah, k));
            right = 40 + 26 * Math.Max(1, DimLanes(shape, av, k));
            // Below 420 × 320 px, fixed small margins replace the lane-based ones.
            if (w < 420 || h < 320) { left = 56; right = 40; top = 48; bottom = 44; }
            // Lề không chiếm quá 55% mỗi chiều.
            if (left + right > w * 0.55) { var sc = w * 0.55 / (left + right); left *= sc; right *= sc; }
            if (top + bottom > h * 0.55) { var sc = h * 0.55 / (top + bottom); top *= sc; bottom *= sc; }
            // Example: an 800 × 600 canvas with one lane each way has left 112, right 66, top 72
            // and bottom 76, so k = min(622 / dxw, 452 / dyw).
            k = Math.Min((w - left - right) / dxw, (h - top - bottom) / dyw);
            // A non-positive, NaN or infinite scale falls back to 200 px per world unit and stops
            // the passes.
            if (!(k > 0) || double.IsInfinity(k)) { k = 200; break; }
        }
        _k = k;
        // Centres the drawing between the margins. mnH lands at left plus half the spare width,
        // and mnV lands half the spare height above the bottom margin, since screen y runs
        // downward.
        _ox = left + (w - left - right - dxw * _k) / 2 - mnH * _k;
        _oy = top + (h - top - bottom + dyw * _k) / 2 + mnV * _k;
        _fitted = true;
    }

    /// <summary>Số làn kích thước theo trục, xếp như khi dựng cảnh: kích thước chồng nhau
    /// sang làn mới, tối đa 8 làn.</summary>
    private int DimLanes(EvnovikShape shape, string axis, double k = 0)
    {
        // Each entry keeps the measured span A..B and the label span LA..LB, which is wider when
        // the text does not fit between the planes.
        var pairs = new List<(double A, double B, double LA, double LB)>();
        foreach (var d in _dims)
        {
            if (d.Axis != axis) continue;
            // An EQ dimension spans all of its Eq planes. It is skipped unless every one of them
            // has a position and there are at least two.
            var fr = d.IsEq ? d.Eq.ToList() : new() { d.From, d.To };
            var at = fr.Where(shape.Pos.ContainsKey).Select(id => shape.Pos[id]).ToList();
            if (at.Count < 2 || at.Count < fr.Count) continue;
            var a0 = at.Min();
            var b0 = at.Max();
            // Lời ghi dài hơn khoảng đo thì chiếm thêm chỗ hai bên.
            var la = a0;
            var lb = b0;
            // Text width is in pixels, so dividing by k turns it into world units. With k 0 (the
            // first FitNow pass) only the measured span counts, and EQ labels are never widened
            // here.
            if (k > 0 && !d.IsEq)
            {
                var text = _dimText.TryGetValue(d.Id, out var v) ? v : d.Value;
                var wide = (Txt(text, 11, DimBrush, true).Width + 12) / k;
                var mid = (a0 + b0) / 2;
                la = Math.Min(a0, mid - wide / 2);
                lb = Math.Max(b0, mid + wide / 2);
            }
            pairs.Add((a0, b0, la, lb));
        }
        // Overlaps smaller than about two pixels are tolerated, so dimensions that merely touch
        // share a lane.
        var eps = k > 0 ? 2 / k : 1e-9;
        var lanes = new List<List<(double a, double b)>>();
        // Greedy packing, shortest span first: each dimension takes the lowest lane where it
        // overlaps nothing. Example with spans 0..1, 1..3 and 0..3: the first two only touch and
        // share lane 0, while the third goes to lane 1.
        foreach (var p in pairs.OrderBy(x => x.B - x.A))
        {
            int i = 0;
            while (i < lanes.Count && lanes[i].Any(iv => iv.a < p.LB - eps && iv.b > p.LA + eps)) i++;
            if (i == lanes.Count) lanes.Add([]);
            lanes[i].Add((p.LA, p.LB));
        }
        // The count is capped at 8, which bounds the margin FitNow reserves even though BuildScene
        // itself lays out lanes without a cap.
        return Math.Min(lanes.Count, 8);
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo info)
    {
        base.OnRenderSizeChanged(info);
        // Chưa vừa khung hoặc người dùng chưa tự dời, phóng thì vừa lại; không thì giữ
        // tỉ lệ và dời theo tâm.
        if (!_fitted || !_userView
            || info.PreviousSize.Width < 40 || info.PreviousSize.Height < 40)
        { _fitted = false; FitNow(); }
        else
        {
            // Keeps the scale and moves the origin by half the size change, so the point at the
            // old canvas centre stays at the new centre.
            _ox += (info.NewSize.Width - info.PreviousSize.Width) / 2;
            _oy += (info.NewSize.Height - info.PreviousSize.Height) / 2;
        }
        InvalidateVisual();
    }

    // ----- rê thả và bắt bước -----------------------------------------------

    /// <summary>Bước bắt theo đơn vị hiển thị: bước nhỏ nhất rộng ít nhất 6 pixel;
    /// Shift thì dùng bước mịn.</summary>
    private double SnapStep(bool fine)
    {
        // ppu is pixels per display unit. unitMm is the finest step: 1 display unit when _lenK is
        // below 0.01, 0.1 from 0.01 up to 1, and 0.001 from 1 upward. Example: k 200 and _lenK
        // 0.001 give ppu 0.2, and the first multiplier reaching 6 px is 50 (10 px), so the step is
        // 50 mm.
        var ppu = _k * _lenK;
        var unitMm = _lenK >= 1 ? 0.001 : _lenK >= 0.01 ? 0.1 : 1.0;
        if (fine) return unitMm;
        double[] mants = [1, 5, 10, 25, 50, 100, 250, 500, 1000, 5000];
        foreach (var m in mants)
            if (m * unitMm * ppu >= 6) return m * unitMm;
        // If even 5000 steps are narrower than 6 px, 10000 steps are used whatever their width.
        return 10000 * unitMm;
    }

    /// <summary>
    /// Rounds to the nearest multiple of step, with Math.Round's default to-even rule at midpoints;
    /// a non-positive step returns the value unchanged.
    /// </summary>
    private static double RoundTo(double v, double step) => step > 0 ? Math.Round(v / step) * step : v;

    /// <summary>
    /// Rounds to four decimals and drops trailing zeros: 1500.00004 shows as 1500, and 2.5 as 2,5.
    /// </summary>
    private string Num(double v) => Math.Round(v, 4).ToString("0.####", Vn);

    /// <summary>
    /// Builds text measured at the control's current DPI; BuildScene relies on this width to size
    /// tags, lanes and labels in pixels.
    /// </summary>
    private FormattedText Txt(string s, double size, Brush b, bool bold = false)
        => new(s, Vn, FlowDirection.LeftToRight, bold ? FaceBold : Face, size, b,
            VisualTreeHelper.GetDpi(this).PixelsPerDip);

    /// <summary>
    /// Screen-space caches filled by BuildScene: planes, dimensions, solids and symbol lines, plus
    /// _content, the screen box around solids and lines that dimension lanes sit outside.
    /// </summary>
    private List<PlaneVis> _pv = [];
    private List<DimVis> _dv = [];
    private List<SolidVis> _sv = [];
    private List<LineVis> _lv = [];
    private Rect _content = Rect.Empty;

    /// <summary>Dựng cảnh trên màn: khối, nét ký hiệu, mặt tham chiếu theo H và V,
    /// nhãn mặt và kích thước xếp làn ngoài khung hình.</summary>
    private void BuildScene()
    {
        // The caches are cleared first, so on a tiny control or with no shape every list stays
        // empty and hit-tests find nothing.
        _pv.Clear();
        _dv.Clear();
        _sv.Clear();
        _lv.Clear();
        _content = Rect.Empty;
        // A preview shape, when present, replaces the committed one for everything drawn and
        // hit-tested.
        var shape = _preview ?? _shape;
        var w = ActualWidth;
        var h = ActualHeight;
        if (shape is null || w < 10 || h < 10) return;
        var (ah, av, an) = FamilyEditView.Axes(_view);
        double bx0 = double.MaxValue, bx1 = double.MinValue, by0 = double.MaxValue, by1 = double.MinValue;
        // Span grows the content box. It is fed only by the outer outline of each solid and by
        // symbol lines; planes join only when neither exists.
        void Span(Point p)
        {
            bx0 = Math.Min(bx0, p.X); bx1 = Math.Max(bx1, p.X);
            by0 = Math.Min(by0, p.Y); by1 = Math.Max(by1, p.Y);
        }
        // Proj places a point given along the solid's own axis and across it, swapping the two
        // when the solid runs vertically on screen.
        Point Proj(double along, double across, EvnovikShapeSolid s)
            => s.Axis == ah ? Scr(along, across) : Scr(across, along);

        foreach (var s in shape.Solids)
        {
            var sv = new SolidVis
            {
                Id = s.Id, Name = s.Name,
                Void = s.Kind == "void",
                Off = _view == "plan" && !s.InPlan,
            };
            var lists = new List<List<Point>>();
            if (s.Axis == an)
            {
                var swap = s.U != ah;
                foreach (var l in s.Loops)
                {
                    // Loops with fewer than three points enclose no area and are dropped.
                    if (l.Pts.Count < 3) continue;
                    lists.Add([.. l.Pts.Select(q => swap ? Scr(q.Item2, q.Item1) : Scr(q.Item1, q.Item2))]);
                }
            }
            else
            {
                // For a solid running along a screen axis, the loop coordinate on the other screen
                // axis is gathered from every non-hole loop; its minimum and maximum become the
                // box width.
                var axis = s.Axis == ah ? av : ah;
                var dim = s.U == axis ? 0 : 1;
                var all = s.Loops.Where(l => l.Kind != "hole").SelectMany(l => l.Pts)
                    .Select(q => dim == 0 ? q.Item1 : q.Item2).ToList();
                // Khối đùn theo trục trên màn: hình chiếu là hộp từ From đến To, bỏ qua lỗ.
                if (all.Count > 0)
                {
                    var lo = all.Min();
                    var hi = all.Max();
                    lists.Add([Proj(s.From, lo, s), Proj(s.To, lo, s), Proj(s.To, hi, s), Proj(s.From, hi, s)]);
                    // Đỉnh của các vòng ít điểm nằm trong hộp thành nét trong dọc thân khối.
                    var spine = new SortedSet<double>();
                    foreach (var l in s.Loops)
                    {
                        // Loops of more than 24 points are skipped for inner lines. Coordinates
                        // are rounded to 6 decimals so a vertex repeated across loops gives a
                        // single line.
                        if (l.Pts.Count > 24) continue;
                        foreach (var q in l.Pts) spine.Add(Math.Round(dim == 0 ? q.Item1 : q.Item2, 6));
                    }
                    // Only values strictly inside lo..hi produce lines, since those at the edges
                    // coincide with the box outline.
                    foreach (var v in spine)
                        if (v > lo + 1e-6 && v < hi - 1e-6)
                            sv.Inner.Add((Proj(s.From, v, s), Proj(s.To, v, s)));
                }
            }
            if (lists.Count == 0) continue;
            // Even-odd filling makes inner loops, such as holes in a profile, cut out of both the
            // fill and the FillContains hit test.
            var fg = new StreamGeometry { FillRule = FillRule.EvenOdd };
            using (var c = fg.Open())
                foreach (var list in lists)
                {
                    c.BeginFigure(list[0], true, true);
                    c.PolyLineTo(list.Skip(1).ToList(), true, true);
                }
            fg.Freeze();
            sv.Geo = fg;
            // Area is the shoelace area of the outer outline in square pixels; it orders solids
            // for drawing (large first) and for clicking (small first). Example: the square (0,0),
            // (10,0), (10,10), (0,10) sums 0 + 100 + 100 + 0 = 200, giving area 100.
            double a = 0;
            var first = lists[0];
            for (int i = 0; i < first.Count; i++)
            {
                var p = first[i];
                var q = first[(i + 1) % first.Count];
                a += p.X * q.Y - q.X * p.Y;
            }
            sv.Area = Math.Abs(a) / 2;
            foreach (var p in first) Span(p);
            _sv.Add(sv);
        }

        // Nét ký hiệu cùng mặt chiếu (mặt bằng hoặc mặt đứng trước).
        var symView = _view == "plan" ? "plan" : _view == "front" ? "front" : null;
        if (symView is not null)
            foreach (var l in shape.Lines.Where(l => l.View == symView))
            {
                var pts = l.Pts.Select(q => symView == "plan" ? Scr(q.Item1, q.Item2) : Scr(q.Item1, q.Item3)).ToList();
                if (l.Closed && pts.Count > 2) pts.Add(pts[0]);
                if (pts.Count < 2) continue;
                foreach (var p in pts) Span(p);
                _lv.Add(new LineVis { Id = l.Id, Name = l.Name, Pts = pts });
            }

        // Only planes with a position along one of the two screen axes are shown. Vert planes,
        // whose axis runs rightward, draw as vertical lines at screen x; the rest draw as
        // horizontal lines at screen y.
        foreach (var p in _planes)
        {
            if (!shape.Pos.TryGetValue(p.Id, out var at)) continue;
            if (p.Axis != ah && p.Axis != av) continue;
            var vert = p.Axis == ah;
            _pv.Add(new PlaneVis
            {
                Id = p.Id,
                Name = p.Name,
                Vert = vert,
                Tpl = p.Template,
                At = at,
                Scr = vert ? _ox + at * _k : _oy - at * _k,
            });
        }
        // Chưa có khối hay nét thì khung lấy theo mặt tham chiếu, không có nữa thì lấy giữa canvas.
        if (bx0 > bx1)
            foreach (var p in _pv)
            {
                if (p.Vert) { bx0 = Math.Min(bx0, p.Scr); bx1 = Math.Max(bx1, p.Scr); }
                else { by0 = Math.Min(by0, p.Scr); by1 = Math.Max(by1, p.Scr); }
            }
        // With no solids, lines or visible planes on an axis, the box on that axis is an 80 px
        // span at the canvas centre.
        if (bx0 > bx1) { bx0 = w / 2 - 40; bx1 = w / 2 + 40; }
        if (by0 > by1) { by0 = h / 2 - 40; by1 = h / 2 + 40; }
        _content = new Rect(new Point(bx0, by0), new Point(bx1, by1));
        // Nhãn mặt đứng xếp làn ở mép dưới, tối đa 4 làn; nhãn mặt ngang ở mép trái.
        var vArr = _pv.Where(x => x.Vert).OrderBy(x => x.Scr);
        // tagL[lane] holds the right edge of the last tag in each lane. Planes are walked left to
        // right, and each tag takes the first lane where it clears that edge by 3 px. A tag that
        // would need a fifth lane, or belongs to an off-screen plane, gets no label and therefore
        // no label hit area.
        var tagL = new List<double>();
        foreach (var p in vArr)
        {
            if (p.Scr < -4 || p.Scr > w + 4) continue;
            var tw = Txt(p.Id, 10.5, TextDark).Width + 12;
            // Centres the tag on the plane but clamps it 2 px inside both canvas edges.
            var x = Math.Min(Math.Max(2, p.Scr - tw / 2), w - tw - 2);
            int lane = 0;
            while (lane < tagL.Count && tagL[lane] > x - 3) lane++;
            if (lane >= 4) continue;
            if (lane == tagL.Count) tagL.Add(0);
            tagL[lane] = x + tw;
            p.Label = new Rect(x, h - 22 - lane * 18, tw, 16);
        }
        var hArr = _pv.Where(x => !x.Vert).OrderBy(x => x.Scr);
        // Horizontal plane tags stack down the left edge from top to bottom, each at least 18 px
        // below the previous one; any that would start past h - 20 are dropped.
        double lastB = double.MinValue;
        foreach (var p in hArr)
        {
            if (p.Scr < -4 || p.Scr > h + 4) continue;
            var tw = Txt(p.Id, 10.5, TextDark).Width + 12;
            var y = Math.Max(p.Scr - 8, lastB + 18);
            if (y > h - 20) continue;
            lastB = y;
            p.Label = new Rect(6, y, tw, 16);
        }

        // Kích thước đặt ngoài khung hình: kích thước ngang ở trên, dọc ở bên phải.
        var rows = new List<List<(double a, double b)>>();
        var hOut = new List<List<(double a, double b)>>();
        var dvLay = new List<(FamilyEditDim d, List<PlaneVis> lp, double span)>();
        foreach (var d in _dims)
        {
            var fr = d.IsEq ? d.Eq.ToList() : new() { d.From, d.To };
            // A dimension is laid out only when all its planes are visible in this view. Stops are
            // sorted by screen position, so the first and last stops bound it.
            var lp = fr.Select(id => _pv.FirstOrDefault(p => p.Id == id)).ToList();
            if (lp.Count < 2 || lp.Any(x => x is null)) continue;
            var dv = lp.Select(x => x!).OrderBy(x => x.Scr).ToList();
            dvLay.Add((d, dv, dv[^1].Scr - dv[0].Scr));
        }
        // Kích thước ngắn xếp vào hàng trước để số của nó hiện trên đường kích thước,
        // không bị những đường dài kẻ lên đè.
        foreach (var (d, dv, _) in dvLay.OrderBy(x => x.span))
        {
            var vert = dv[0].Vert;
            var scLo = dv[0].Scr;
            var scHi = dv[^1].Scr;
            var text = d.IsEq ? "EQ" : (_dimText.TryGetValue(d.Id, out var lb) ? lb : d.Value);
            // Lời ghi dài hơn khoảng đo thì làn tính cả bề rộng chữ.
            var la = scLo;
            var lb2 = scHi;
            if (!d.IsEq)
            {
                var wide = Txt(text, 11, DimBrush, true).Width + 12;
                var mid = (scLo + scHi) / 2;
                la = Math.Min(scLo, mid - wide / 2);
                lb2 = Math.Max(scHi, mid + wide / 2);
            }
            // Lane choice mirrors DimLanes, in pixels with a 2 px tolerance. Lanes step 26 px
            // outward starting 30 px beyond the content box, so lane 2 of a horizontal dimension
            // sits at _content.Top - 82.
            var rowsL = vert ? rows : hOut;
            int lane = 0;
            while (lane < rowsL.Count && rowsL[lane].Any(iv => iv.a < lb2 - 2 && iv.b > la + 2)) lane++;
            if (lane == rowsL.Count) rowsL.Add([]);
            rowsL[lane].Add((la, lb2));
            // Horz is true when the stops are vertical planes, meaning the dimension line itself
            // runs horizontally.
            var dvis = new DimVis
            {
                Id = d.Id,
                Horz = vert,
                Eq = d.IsEq,
                Stops = dv.Select(x => x.Scr).ToList(),
                Line = vert ? _content.Top - 30 - lane * 26 : _content.Right + 30 + lane * 26,
                Text = text,
            };
            // Kích thước EQ có một lời ghi mỗi khoảng, kích thước thường một lời ghi ở giữa.
            for (int i = 0; i + 1 < dvis.Stops.Count; i++)
            {
                if (!d.IsEq && i > 0) break;
                // For EQ, each gap i gets its own label centred between stops i and i + 1. For a
                // normal dimension only i = 0 runs, centred between the first and last stops.
                // Vertical dimensions store the label already rotated: 17 px wide and as tall as
                // the text is long.
                var cen = (dvis.Stops[i] + dvis.Stops[d.IsEq ? i + 1 : dvis.Stops.Count - 1]) / 2;
                var lw = Txt(dvis.Text, 11, DimBrush, true).Width + 12;
                const double lh = 17;
                dvis.Labels.Add(vert
                    ? new Rect(cen - lw / 2, dvis.Line - lh / 2, lw, lh)
                    : new Rect(dvis.Line - lh / 2, cen - lw / 2, lh, lw));
            }
            _dv.Add(dvis);
        }
    }

    /// <summary>
    /// Screen cache of one plane. At is its world position and Scr its screen x (Vert) or y; Label
    /// stays empty when no tag fitted.
    /// </summary>
    private sealed class PlaneVis
    {
        public string Id = "", Name = "";
        public bool Vert, Tpl;
        public double At, Scr;
        public Rect Label = Rect.Empty;
    }

    /// <summary>
    /// Screen cache of one dimension. Stops are screen positions along the line, Line is the line's
    /// x or y offset, and Labels holds one rectangle per printed text.
    /// </summary>
    private sealed class DimVis
    {
        public string Id = "", Text = "";
        public bool Horz, Eq;
        public List<double> Stops = [];
        public double Line;
        public List<Rect> Labels = [];
    }

    /// <summary>
    /// Screen cache of one solid. Geo is its filled outline, Inner the extra lines inside an
    /// extruded box, and Area the pixel area of the outer outline.
    /// </summary>
    private sealed class SolidVis
    {
        public string Id = "", Name = "";
        public bool Void, Off;
        public Geometry? Geo;
        public List<(Point a, Point b)> Inner = [];
        public double Area;
    }

    /// <summary>
    /// Screen cache of one symbol line as a polyline; a closed line repeats its first point at the
    /// end.
    /// </summary>
    private sealed class LineVis
    {
        public string Id = "", Name = "";
        public List<Point> Pts = [];
    }

    // ----- vẽ --------------------------------------------------------------

    protected override void OnRender(DrawingContext dc)
    {
        // The scene is rebuilt on every render, so changes to data, view or pointer state need
        // only InvalidateVisual.
        var w = ActualWidth;
        var h = ActualHeight;
        dc.DrawRectangle(Paper, null, new Rect(0, 0, w, h));
        if (w < 10 || h < 10) return;
        BuildScene();
        DrawGrid(dc, w, h);
        // Khối đặc trước, khối rỗng sau; khối lớn vẽ trước để khối nhỏ nằm trên.
        foreach (var s in _sv.OrderBy(x => x.Void ? 1 : 0).ThenByDescending(x => x.Area))
        {
            if (s.Geo is null) continue;
            dc.DrawGeometry(s.Off ? null : s.Void ? VoidFill : SolidFill,
                s.Off ? OffEdge : s.Void ? VoidEdge : SolidEdge, s.Geo);
            foreach (var (q, r) in s.Inner) dc.DrawLine(s.Off ? OffEdge : s.Void ? VoidEdge : SolidInner, q, r);
        }
        // Selection and hover outlines are drawn in a second pass so they sit above every fill,
        // including overlapping solids drawn later.
        foreach (var s in _sv)
        {
            if (s.Geo is null) continue;
            var sel = _selKind == "solid" && _selId == s.Id;
            var hot = _hover is { Item1: "solid" } t && t.Item2 == s.Id;
            if (sel) dc.DrawGeometry(AccentFill, AccentPen, s.Geo);
            else if (hot) dc.DrawGeometry(HoverFill, HoverPen, s.Geo);
        }
        // Nét ký hiệu vẽ trên khối, dưới mặt tham chiếu.
        foreach (var l in _lv)
        {
            var sel = _selKind == "line" && _selId == l.Id;
            var hot = _hover is { Item1: "line" } t && t.Item2 == l.Id;
            var pen = sel ? AccentPen : hot ? HoverPen : SymPen;
            for (int i = 0; i + 1 < l.Pts.Count; i++) dc.DrawLine(pen, l.Pts[i], l.Pts[i + 1]);
        }
        // Hot planes (selected, hovered or highlighted) are drawn last so other planes do not
        // cover their pen.
        foreach (var p in _pv.OrderBy(x => IsHot(x) ? 1 : 0))
        {
            var sel = _selKind == "plane" && _selId == p.Id;
            var hot = _hover is { Item1: "plane" } t && t.Item2 == p.Id;
            var hi = _hiPlanes.Contains(p.Id) || p.Id == _toolRef;
            var pen = sel ? AccentPen : hot ? HoverPen : hi ? AccentThin : p.Tpl ? PlaneTplPen : PlaneFamPen;
            // Rounding to the pixel and adding 0.5 centres a one-pixel line on a device pixel so
            // it stays sharp.
            var sc = Math.Round(p.Scr) + 0.5;
            if (p.Vert) dc.DrawLine(pen, new Point(sc, 0), new Point(sc, h));
            else dc.DrawLine(pen, new Point(0, sc), new Point(w, sc));
        }
        DrawDims(dc);
        // Plane tags are drawn after dimensions so they stay readable on top.
        foreach (var p in _pv)
        {
            if (p.Label.IsEmpty) continue;
            var sel = _selKind == "plane" && _selId == p.Id;
            var hot = _hover is { Item1: "plane" } t && t.Item2 == p.Id;
            var hi = _hiPlanes.Contains(p.Id) || p.Id == _toolRef;
            var br = sel || hi ? Accent : hot ? Hover : p.Tpl ? PlaneTplBrush : PlaneFamBrush;
            dc.DrawRoundedRectangle(sel ? Accent : White, Pn(br, 1), p.Label, 8, 8);
            var tx = Txt(p.Id, 10.5, sel ? White : br, sel);
            dc.DrawText(tx, new Point(p.Label.X + (p.Label.Width - tx.Width) / 2,
                p.Label.Y + (p.Label.Height - tx.Height) / 2));
            // A leader runs from the tag's right edge to the plane when the tag's middle (Y + 8)
            // sits more than 3 px from the line.
            if (!p.Vert && Math.Abs(p.Label.Y + 8 - p.Scr) > 3)
                dc.DrawLine(Pn(br, 0.7), new Point(p.Label.Right, p.Label.Y + 8), new Point(p.Label.Right + 10, p.Scr));
        }
        DrawTool(dc, w, h);
        DrawHud(dc, w, h);
    }

    /// <summary>
    /// A plane counts as hot when selected, hovered or in _hiPlanes. The tool's reference plane is
    /// highlighted when drawn but does not affect this ordering.
    /// </summary>
    private bool IsHot(PlaneVis p)
        => (_selKind == "plane" && _selId == p.Id)
            || (_hover.Item1 == "plane" && _hover.Item2 == p.Id)
            || _hiPlanes.Contains(p.Id);

    /// <summary>Lưới nền theo bước 1, 2, 5 × 10ⁿ đơn vị sao cho mỗi ô rộng ít nhất 22 pixel;
    /// cứ 5 ô có một nét đậm.</summary>
    private void DrawGrid(DrawingContext dc, double W, double H)
    {
        // ppu is pixels per display unit. The loop tries 1, 2 and 5 × 10^e from 10^-3 upward and
        // keeps the first step at least 22 px wide. Example: ppu 0.2 (k 200, mm) gives 20 px at
        // 100 and 40 px at 200, so cells are 200 mm.
        var ppu = _k * _lenK;
        if (!(ppu > 0)) return;
        double step = 1;
        double[] mants = [1, 2, 5];
        for (int e = -3; e < 9; e++)
        {
            var hit = false;
            foreach (var m in mants)
            {
                step = m * Math.Pow(10, e);
                if (step * ppu >= 22) { hit = true; break; }
            }
            if (hit) break;
        }
        var px = step * ppu;
        // No grid is drawn when cells are under 6 px or more than 400 would be needed across
        // either side, which bounds the line count.
        if (px < 6 || W / px > 400 || H / px > 400) return;
        // Lines are indexed from the world origin, so index 0 falls on world zero and every fifth
        // line from there is a major one.
        var from0 = (long)Math.Floor((0 - _ox) / px);
        var to0 = (long)Math.Ceiling((W - _ox) / px);
        for (var i = from0; i <= to0; i++)
        {
            var x = Math.Round(_ox + i * px) + 0.5;
            dc.DrawLine(i % 5 == 0 ? GridMajor : GridMinor, new Point(x, 0), new Point(x, H));
        }
        var from1 = (long)Math.Floor((0 - _oy) / px);
        var to1 = (long)Math.Ceiling((H - _oy) / px);
        for (var i = from1; i <= to1; i++)
        {
            var y = Math.Round(_oy + i * px) + 0.5;
            dc.DrawLine(i % 5 == 0 ? GridMajor : GridMinor, new Point(0, y), new Point(W, y));
        }
    }

    private void DrawDims(DrawingContext dc)
    {
        // Kích thước được chọn vẽ sau cùng tất cả, kẻo kích thước hàng trước kẻ lên nét đậm.
        foreach (var d in _dv.OrderBy(x => _selKind == "dim" && _selId == x.Id ? 1 : 0))
        {
            var sel = _selKind == "dim" && _selId == d.Id;
            var hot = _hover is { Item1: "dim" } t && t.Item2 == d.Id;
            var br = sel ? Accent : hot ? Hover : DimBrush;
            var pen = sel ? Pn(Accent, 1.4) : hot ? Pn(Hover, 1.4) : DimPen;
            // Draws the dimension line from the first stop to the last, then at each stop a 45°
            // tick and an extension line that reaches further toward the drawing.
            var s0 = d.Stops[0];
            var s1 = d.Stops[^1];
            var ln = Math.Round(d.Line) + 0.5;
            if (d.Horz) dc.DrawLine(pen, new Point(s0, ln), new Point(s1, ln));
            else dc.DrawLine(pen, new Point(ln, s0), new Point(ln, s1));
            foreach (var stop in d.Stops)
            {
                if (d.Horz)
                {
                    dc.DrawLine(pen, new Point(stop - 4, ln + 4), new Point(stop + 4, ln - 4));
                    dc.DrawLine(pen, new Point(stop, ln - 5), new Point(stop, ln + 9));
                }
                else
                {
                    dc.DrawLine(pen, new Point(ln - 4, stop + 4), new Point(ln + 4, stop - 4));
                    dc.DrawLine(pen, new Point(ln - 9, stop), new Point(ln + 5, stop));
                }
            }
            foreach (var r in d.Labels)
            {
                var tx = Txt(d.Text, 11, sel ? White : br, true);
                // Vertical dimensions rotate their text by −90° around the label centre so it
                // reads from bottom to top.
                if (d.Horz)
                {
                    dc.DrawRoundedRectangle(sel ? Accent : White, Pn(br, 0.8), r, 8, 8);
                    dc.DrawText(tx, new Point(r.X + (r.Width - tx.Width) / 2, r.Y + (r.Height - tx.Height) / 2));
                }
                else
                {
                    dc.DrawRoundedRectangle(sel ? Accent : White, Pn(br, 0.8), r, 8, 8);
                    var cx = r.X + r.Width / 2;
                    var cy = r.Y + r.Height / 2;
                    dc.PushTransform(new RotateTransform(-90, cx, cy));
                    dc.DrawText(tx, new Point(cx - tx.Width / 2, cy - tx.Height / 2));
                    dc.Pop();
                }
            }
        }
    }

    /// <summary>
    /// Places the bubble 14 px right of and 28 px above the point, clamped to stay 4 px inside the
    /// canvas.
    /// </summary>
    private void Bubble(DrawingContext dc, string text, Point at, double W, double H)
    {
        var tx = Txt(text, 11.5, White, true);
        var bw = tx.Width + 14;
        var bh = 20.0;
        var x = Math.Min(Math.Max(4, at.X + 14), W - bw - 4);
        var y = Math.Min(Math.Max(4, at.Y - 28), H - bh - 4);
        dc.DrawRoundedRectangle(Accent, null, new Rect(x, y, bw, bh), 6, 6);
        dc.DrawText(tx, new Point(x + 7, y + (bh - tx.Height) / 2));
    }

    /// <summary>Vết dẫn của công cụ: kéo mặt thì bong bóng ghi số; bước đặt mặt vẽ mặt mới
    /// và khoảng cách tới mặt gốc, gõ số là bong bóng đổi theo; công cụ khối và lỗ vẽ chấm
    /// giao và khung chữ nhật.</summary>
    private void DrawTool(DrawingContext dc, double W, double H)
    {
        // During a drag only the value bubble shows; the other guides need the pointer over the
        // canvas.
        if (_drag is not null)
        {
            Bubble(dc, $"{_drag.Id} = {Num(_dragValue)} {_unit}", _mouse, W, H);
            return;
        }
        if (!_mouseIn) return;
        if (_tool == FamilyEditTool.Plane && _toolRef is not null)
        {
            var rp = _pv.FirstOrDefault(p => p.Id == _toolRef);
            if (rp is not null)
            {
                // The guide shows the snapped or typed new plane, plus a connector from the
                // reference plane along the pointer's row or column. At distance zero only the
                // bubble appears.
                var d = ToolDistance(rp, out var scr);
                if (Math.Abs(d) > 0)
                {
                    if (rp.Vert) dc.DrawLine(AccentThin, new Point(scr, 0), new Point(scr, H));
                    else dc.DrawLine(AccentThin, new Point(0, scr), new Point(W, scr));
                    if (rp.Vert) dc.DrawLine(Pn(Accent, 1), new Point(rp.Scr, _mouse.Y), new Point(scr, _mouse.Y));
                    else dc.DrawLine(Pn(Accent, 1), new Point(_mouse.X, rp.Scr), new Point(_mouse.X, scr));
                }
                // While digits are being typed the bubble echoes them verbatim; otherwise it shows
                // the snapped absolute distance.
                Bubble(dc, $"{(_typed.Length > 0 ? _typed : Num(Math.Abs(d)))} {_unit}", _mouse, W, H);
                return;
            }
        }
        if (_tool is FamilyEditTool.Rect or FamilyEditTool.Hole)
        {
            // Chấm giao của mọi cặp mặt đứng, mặt ngang trên màn; chấm đang bắt và góc đầu tô đậm.
            foreach (var p in _pv.Where(x => x.Vert))
                foreach (var r in _pv.Where(x => !x.Vert))
                {
                    // Crossings outside the canvas get no dot. The snapped crossing and the first
                    // corner are drawn larger and filled.
                    if (p.Scr < 0 || p.Scr > W || r.Scr < 0 || r.Scr > H) continue;
                    var snapped = _snap is { } t && t.Item1 == p.Id && t.Item2 == r.Id;
                    var dim = _rectA is { } a && a.Item1 == p.Id && a.Item2 == r.Id;
                    dc.DrawEllipse(snapped || dim ? Accent : White, snapped || dim ? null : SnapPen,
                        new Point(p.Scr, r.Scr), snapped || dim ? 5 : 3, snapped || dim ? 5 : 3);
                }
            if (_rectA is { } ra)
            {
                var va = _pv.FirstOrDefault(p => p.Id == ra.Item1);
                var hr = _pv.FirstOrDefault(p => p.Id == ra.Item2);
                if (va is not null && hr is not null)
                {
                    // The rectangle runs from the first corner to the snapped crossing when both
                    // of its planes are visible, and to the raw pointer otherwise.
                    var end = _snap is { } sn
                        && _pv.FirstOrDefault(p => p.Id == sn.Item1) is { } pv
                        && _pv.FirstOrDefault(p => p.Id == sn.Item2) is { } ph
                            ? new Point(pv.Scr, ph.Scr) : _mouse;
                    dc.DrawRectangle(AccentFill, AccentThin, new Rect(new Point(va.Scr, hr.Scr), end));
                }
            }
        }
    }

    private void DrawHud(DrawingContext dc, double W, double H)
    {
        var (ah, av, _) = FamilyEditView.Axes(_view);
        // The top-left corner shows the view title from FamilyEditView.Views and which axis points
        // right and which points up.
        var vt = Txt(FamilyEditView.Views.First(v => v.Item1 == _view).Item2, 11, TextMuted, true);
        dc.DrawText(vt, new Point(10, 8));
        var axHint = Txt($"{FamilyEditDoc.AxisName(ah)} sang phải, {FamilyEditDoc.AxisName(av)} lên trên", 10, TextMuted);
        dc.DrawText(axHint, new Point(10, 24));
        // Ghi chú nằm cạnh tên mặt chiếu, thay chỗ toạ độ con trỏ.
        var hasNote = !string.IsNullOrEmpty(_note);
        if (hasNote)
        {
            var nx = 10 + Math.Max(vt.Width, axHint.Width) + 16;
            var nt = Txt(_note, 11, NoteBrush);
            nt.MaxTextWidth = Math.Max(120, W - nx - 14);
            nt.MaxLineCount = 2;
            nt.Trimming = TextTrimming.CharacterEllipsis;
            dc.DrawRoundedRectangle(Glass, Pn(NoteBrush, 0.6), new Rect(nx - 6, 5, Math.Min(nt.Width + 12, W - nx - 2), nt.Height + 6), 5, 5);
            dc.DrawText(nt, new Point(nx, 8));
        }
        // Pointer coordinates in display units, rounded to whole units, appear top-right only
        // while hovering without dragging and with no note, since the note takes that space.
        if (_mouseIn && _drag is null && !hasNote)
        {
            var hor = WorldH(_mouse.X) / _lenK;
            var vert = WorldV(_mouse.Y) / _lenK;
            var coord = Txt($"{FamilyEditDoc.AxisName(ah)} {Num(Math.Round(hor))}   {FamilyEditDoc.AxisName(av)} {Num(Math.Round(vert))} {_unit}", 10, TextMuted);
            dc.DrawText(coord, new Point(W - coord.Width - 10, 8));
        }
    }

    // ----- chuột, phím, phóng -----------------------------------------------

    /// <summary>Khoảng cách từ điểm tới đoạn thẳng, pixel màn; dùng để bắt nét ký hiệu.</summary>
    private static double DistToSeg(Point p, Point a, Point b)
    {
        // t is the projection of p onto ab clamped to the segment, so the nearest point may be an
        // end; a zero-length segment measures to a. Example: p (5, 3), a (0, 0) and b (10, 0) give
        // t 0.5 and distance 3.
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var len = dx * dx + dy * dy;
        var t = len < 1e-9 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len));
        var ex = a.X + t * dx - p.X;
        var ey = a.Y + t * dy - p.Y;
        return Math.Sqrt(ex * ex + ey * ey);
    }

    /// <summary>Mọi thứ dưới con trỏ, theo độ ưu tiên: kích thước trước,
    /// rồi nhãn mặt, rồi nét, rồi mặt tại vạch, rồi khối.</summary>
    private List<(string Kind, string Id)> HitsAt(Point p, bool planesOnly = false)
    {
        // Order matters: callers act on hits[0], and PointerDown cycles through the list.
        // planesOnly keeps only plane tags and plane lines, for the Plane and Dim tools.
        var hits = new List<(string, string)>();
        if (!planesOnly)
        {
            foreach (var d in _dv)
                if (d.Labels.Any(r => r.Contains(p))) hits.Add(("dim", d.Id));
            // Bắt cả đường kích thước, trong 4 pixel.
            foreach (var d in _dv)
            {
                var a = d.Stops[0] - 2;
                var b = d.Stops[^1] + 2;
                if ((d.Horz ? Math.Abs(p.Y - d.Line) <= 4 && p.X >= a && p.X <= b
                    : Math.Abs(p.X - d.Line) <= 4 && p.Y >= a && p.Y <= b)
                    && !hits.Contains(("dim", d.Id)))
                    hits.Add(("dim", d.Id));
            }
        }
        foreach (var p2 in _pv)
            if (!p2.Label.IsEmpty && p2.Label.Contains(p)) hits.Add(("plane", p2.Id));
        if (!planesOnly)
            foreach (var l in _lv)
            {
                double best = double.MaxValue;
                for (int i = 0; i + 1 < l.Pts.Count; i++)
                    best = Math.Min(best, DistToSeg(p, l.Pts[i], l.Pts[i + 1]));
                if (best <= 4) hits.Add(("line", l.Id));
            }
        // Plane lines within 5 px are added nearest first, skipping planes already hit through
        // their tag.
        foreach (var (pl, _) in _pv
            .Select(pl => (pl, d: Math.Abs((pl.Vert ? p.X : p.Y) - pl.Scr)))
            .Where(x => x.d <= 5)
            .OrderBy(x => x.d))
            if (!hits.Contains(("plane", pl.Id))) hits.Add(("plane", pl.Id));
        // Khối bắt theo vùng tô, khối nhỏ trước.
        if (!planesOnly)
            foreach (var s in _sv.OrderBy(s => s.Area))
                if (s.Geo is not null && s.Geo.FillContains(p)) hits.Add(("solid", s.Id));
        return hits;
    }

    /// <summary>Giao của mặt đứng và mặt ngang gần con trỏ nhất, trong 16 pixel.</summary>
    private (string, string)? CrossAt(Point p)
    {
        (string, string)? best = null;
        // The search radius is 16 px; the strictly closest crossing wins, and the first one found
        // wins a tie.
        double d = 16;
        foreach (var v in _pv.Where(x => x.Vert))
            foreach (var h in _pv.Where(x => !x.Vert))
            {
                var dist = Math.Sqrt((v.Scr - p.X) * (v.Scr - p.X) + (h.Scr - p.Y) * (h.Scr - p.Y));
                if (dist < d) { d = dist; best = (v.Id, h.Id); }
            }
        return best;
    }

    /// <summary>Khoảng cách rê tới mặt tham chiếu theo đơn vị, đã bắt bước và nhận gõ số.</summary>
    private double ToolDistance(PlaneVis rp, out double scr)
    {
        // Distance in display units from the reference plane to the pointer, snapped by SnapStep.
        // Example with _lenK 0.001 and a 50 mm step: a plane at 1.0 and a pointer at 1.237 give
        // raw 237, rounded to 250, so the new plane sits at 1.25.
        var cur = rp.Vert ? WorldH(_mouse.X) : WorldV(_mouse.Y);
        var raw = (cur - rp.At) / _lenK;
        var step = SnapStep(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
        var d = RoundTo(raw, step);
        // A parsed typed number replaces the magnitude, but the pointer's side still sets the
        // sign: typing 1500 with the pointer on the lower-value side of the reference yields
        // -1500.
        if (_typed.Length > 0 && FamilyEditDoc.TryNum(_typed, out var typed))
            d = Math.Abs(typed) * (cur >= rp.At ? 1 : -1);
        var pos = rp.At + d * _lenK;
        // scr is where the new plane would appear on screen; DrawTool uses it for the guide line.
        scr = rp.Vert ? _ox + pos * _k : _oy - pos * _k;
        return d;
    }

    /// <summary>
    /// Status text for a hovered item. It adds the item's name when that differs from the id, and
    /// notes template planes and void solids.
    /// </summary>
    private string HoverText((string, string) h)
    {
        switch (h.Item1)
        {
            case "plane":
                {
                    var p = _pv.FirstOrDefault(x => x.Id == h.Item2);
                    return $"Mặt tham chiếu {h.Item2}"
                        + (p is { Name.Length: > 0 } && p.Name != h.Item2 ? $" ({p.Name})" : "")
                        + (p is { Tpl: true } ? ", của mẫu" : "") + ". Kéo để co giãn, chuột phải để thêm mặt song song.";
                }
            case "dim":
                {
                    var d = _dv.FirstOrDefault(x => x.Id == h.Item2);
                    return $"Kích thước {h.Item2}" + (d is { } ? $": {d.Text}" : "") + ". Bấm đúp để sửa.";
                }
            case "solid":
                {
                    var s = _sv.FirstOrDefault(x => x.Id == h.Item2);
                    return $"Khối {h.Item2}" + (s is { Name.Length: > 0 } && s.Name != h.Item2 ? $" ({s.Name})" : "")
                        + (s is { Void: true } ? ", rỗng" : "") + ".";
                }
            case "line":
                {
                    var l = _lv.FirstOrDefault(x => x.Id == h.Item2);
                    return $"Nét ký hiệu {h.Item2}" + (l is { Name.Length: > 0 } && l.Name != h.Item2 ? $" ({l.Name})" : "") + ".";
                }
            default: return "";
        }
    }

    /// <summary>Dòng trạng thái theo công cụ.</summary>
    private void SayHint()
    {
        // The message follows the tool and its step. In Select mode, hovering an item shows its
        // description; otherwise it shows general navigation help.
        string msg;
        switch (_tool)
        {
            case FamilyEditTool.Plane:
                msg = _toolRef is null
                    ? "Thêm mặt tham chiếu: bấm 1 mặt làm gốc, mặt mới song song với mặt đó. Esc: thôi."
                    : $"Rê chuột chọn khoảng cách tới mặt {_toolRef} rồi bấm, hoặc gõ số rồi Enter. Giữ Shift: bước nhỏ. Esc: chọn lại mặt gốc.";
                break;
            case FamilyEditTool.Dim:
                msg = _toolRef is null
                    ? "Thêm kích thước: bấm mặt thứ nhất. Esc: thôi."
                    : $"Bấm mặt thứ hai song song với mặt {_toolRef}. Esc: chọn lại.";
                break;
            case FamilyEditTool.Rect:
                msg = _rectA is null
                    ? "Khối chữ nhật: bấm góc thứ nhất (giao của 2 mặt tham chiếu). Esc: thôi."
                    : "Bấm góc đối diện. Esc: chọn lại góc đầu.";
                break;
            case FamilyEditTool.Hole:
                msg = _rectA is null
                    ? "Lỗ chữ nhật của khối đang chọn: bấm góc thứ nhất (giao của 2 mặt tham chiếu). Esc: thôi."
                    : "Bấm góc đối diện. Esc: chọn lại góc đầu.";
                break;
            default:
                msg = _hover.Item1.Length > 0 ? HoverText(_hover)
                    : "Lăn chuột: phóng to, thu nhỏ. Kéo nền: dời hình. Bấm để chọn, bấm đúp kích thước để sửa.";
                break;
        }
        Hint?.Invoke(msg);
    }

    /// <summary>Ngoạm chuột xuống: trúng mặt thì chờ kéo, còn lại là chọn có lẫn kéo nền.</summary>
    public void PointerDown(Point p, int clicks = 1)
    {
        // The scene is rebuilt so hit-tests see current positions after any pan, zoom or data
        // change since the last render.
        _mouse = p;
        _mouseIn = true;
        BuildScene();
        // Drawing tools act on press, not on release.
        if (_tool != FamilyEditTool.Select) { ToolClick(p); return; }
        var hits = HitsAt(p);
        if (clicks >= 2)
        {
            // Bấm đúp mở món đang chọn nếu nằm dưới con trỏ, không thì món trên cùng; trúng nền thì vừa khung.
            var target = hits.Count > 0 ? hits[0] : ("", "");
            if (hits.Contains((_selKind, _selId))) target = (_selKind, _selId);
            if (target.Item1.Length > 0) Opened?.Invoke(target.Item1, target.Item2);
            else Fit();
            return;
        }
        // Starts a press. Whether it becomes a plane drag, a pan or a pick is decided in
        // PointerMove and PointerUp.
        _down = true;
        _moved = false;
        _panning = false;
        _dragBlocked = false;
        _downAt = p;
        _downHit = hits.Count > 0 ? hits[0] : ("", "");
        // If the current selection is under the pointer, the press targets it, and _cycle holds
        // the next hit after it, wrapping round. Releasing without moving then selects that next
        // hit. Example: hits [dim A, plane X, solid S] with X selected give cycle S; with S
        // selected it wraps to A.
        var idx = hits.IndexOf((_selKind, _selId));
        if (idx >= 0) _downHit = hits[idx];
        _cycle = idx >= 0 && hits.Count > 1 ? hits[(idx + 1) % hits.Count] : null;
    }

    /// <summary>
    /// _downHit is what the press landed on; _moved turns true after 5 px of travel. _dragPlane is
    /// the plane whose line the drag follows, and _typed holds digits typed for the Plane tool.
    /// </summary>
    private (string, string) _downHit = ("", "");
    private bool _down, _moved;
    private Point _downAt, _panFrom;
    private string _dragPlane = "";
    private string _typed = "";

    public void PointerMove(Point p)
    {
        _mouse = p;
        _mouseIn = true;
        // Panning shifts the origin by the pointer delta and marks the view as user-set, so
        // resizes keep it.
        if (_panning)
        {
            _ox += p.X - _panFrom.X;
            _oy += p.Y - _panFrom.Y;
            _panFrom = p;
            _userView = true;
            InvalidateVisual();
            return;
        }
        if (_down)
        {
            // Movement under 5 px, horizontal plus vertical, still counts as a click.
            if (!_moved && Math.Abs(p.X - _downAt.X) + Math.Abs(p.Y - _downAt.Y) < 5) return;
            _moved = true;
            // The first real move decides what the press becomes. A plane with a driver from
            // DriverFor starts a drag and reports itself as picked. A plane without one blocks
            // both drag and pan for this press. Anything else starts a pan.
            if (_drag is null && !_dragBlocked)
            {
                if (_downHit.Item1 == "plane")
                {
                    var d = DriverFor?.Invoke(_downHit.Item2);
                    var pv = _pv.FirstOrDefault(x => x.Id == _downHit.Item2);
                    if (d is not null && pv is not null)
                    {
                        _drag = d;
                        _dragPlane = pv.Id;
                        _dragPos0 = pv.At;
                        _dragValue = d.Value;
                        Picked?.Invoke("plane", pv.Id);
                    }
                    else _dragBlocked = true;
                }
                else
                {
                    _panning = true;
                    _panFrom = p;
                    Cursor = Cursors.SizeAll;
                    return;
                }
            }
            if (_drag is not null) DragTo(p);
            return;
        }
        if (_tool == FamilyEditTool.Select)
        {
            var hits = HitsAt(p);
            var h = hits.Count > 0 ? hits[0] : ("", "");
            // The current selection wins the hover when it is under the pointer, matching what a
            // click would target.
            if (hits.Contains((_selKind, _selId))) h = (_selKind, _selId);
            if (h != _hover) { _hover = h; SayHint(); }
            // The cursor hints at the action: horizontal resize over vertical planes, vertical
            // resize over horizontal ones, and a hand over other items.
            var c = h.Item1 == "plane"
                ? _pv.FirstOrDefault(x => x.Id == h.Item2)?.Vert == true ? Cursors.SizeWE : Cursors.SizeNS
                : h.Item1.Length > 0 ? Cursors.Hand : Cursors.Arrow;
            Cursor = c;
        }
        else if (_tool is FamilyEditTool.Plane or FamilyEditTool.Dim)
        {
            // Thêm mặt và kích thước bám mặt tham chiếu; đang đo khoảng cách mặt mới thì
            // không sáng mặt nào.
            var hits = HitsAt(p, true);
            var h = hits.Count > 0 ? hits[0] : ("", "");
            if (_tool == FamilyEditTool.Plane && _toolRef is not null) h = ("", "");
            _hover = h;
        }
        else _snap = CrossAt(p);
        InvalidateVisual();
    }

    /// <summary>Nhả chuột: ghi một cú kéo mặt, hoặc chọn theo cú ngoạm.</summary>
    public void PointerUp(Point p)
    {
        _mouse = p;
        // Ending a pan never selects anything.
        if (_panning) { _panning = false; _down = false; Cursor = Cursors.Arrow; return; }
        if (!_down) return;
        _down = false;
        if (_drag is not null) { EndDrag(true); return; }
        // A press that moved without dragging (a blocked plane) selects nothing. An unmoved press
        // with no cycle picks _downHit, which is ("", "") over empty space.
        if (_moved || _cycle is null)
        {
            if (!_moved)
            {
                var target = _cycle ?? _downHit;
                _cycle = null;
                Picked?.Invoke(target.Item1, target.Item2);
            }
            return;
        }
        var t = _cycle.Value;
        _cycle = null;
        Picked?.Invoke(t.Item1, t.Item2);
    }

    /// <summary>
    /// DriverFor returns the driver behind a plane id, or null, which blocks dragging that plane.
    /// PreviewFor builds the shape for a driver at a trial value.
    /// </summary>
    public Func<string, FamilyEditDriver?>? DriverFor;
    public Func<FamilyEditDriver, double, EvnovikShape?>? PreviewFor;

    /// <summary>
    /// Picked reports a selection as (kind, id); Opened reports a double click on an item.
    /// </summary>
    public event Action<string, string>? Picked;
    public event Action<string, string>? Opened;
    /// <summary>Chuột phải khi đang ở công cụ chọn: món dưới con trỏ đã được chọn trước,
    /// Window tự bật menu.</summary>
    public event Action<string, string>? MenuAsked;
    /// <summary>
    /// Hint carries status text, and PreviewEnded fires after every drag end, committed or not.
    /// DriverCommit reports the final value of a drag that changed it, and PlaneAdded gives the
    /// reference id and a signed distance in display units. DimAdded carries the two plane ids;
    /// RectAdded carries the vertical pair, then the horizontal pair, and whether it is a hole.
    /// </summary>
    public event Action<string>? Hint;
    public event Action? ToolChanged;
    public event Action? PreviewEnded;
    public event Action<FamilyEditDriver, double>? DriverCommit;
    public event Action<string, double>? PlaneAdded;
    public event Action<string, string>? DimAdded;
    public event Action<string[], bool>? RectAdded;

    /// <summary>
    /// _dragBlocked stops a press on an undraggable plane from turning into a pan.
    /// </summary>
    private bool _dragBlocked;

    private void DragTo(Point p)
    {
        var d = _drag!;
        var rp = _pv.FirstOrDefault(x => x.Id == _dragPlane);
        if (rp is null) return;
        // World travel since the drag started, divided by the driver's Slope, is added to its
        // starting value and then snapped. Example: Slope 0.001, start value 1200, travel 0.237
        // and step 50 give 1437, which rounds to 1450.
        var cur = rp.Vert ? WorldH(p.X) : WorldV(p.Y);
        var step = SnapStep(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
        var v = RoundTo(d.Value + (cur - _dragPos0) / d.Slope, step);
        // Kích thước không nhận số nhỏ hơn một bước.
        if (d.Kind == "dim" && v < step) v = step;
        // Driver bounds are applied after snapping, so a bound that is not a multiple of the step
        // can still be reached exactly.
        if (d.Min is { } mn && v < mn) v = mn;
        if (d.Max is { } mx && v > mx) v = mx;
        // The preview is recomputed only when the snapped value changes. If PreviewFor throws or
        // returns null, the previous preview stays on screen.
        if (Math.Abs(v - _dragValue) > 1e-9)
        {
            _dragValue = v;
            try { _preview = PreviewFor?.Invoke(d, v) ?? _preview; } catch { }
        }
        Hint?.Invoke($"Kéo mặt {_dragPlane}: {d.Id} = {Num(_dragValue)} {_unit}. Giữ Shift: bước nhỏ. Esc: thôi.");
        InvalidateVisual();
    }

    private void EndDrag(bool commit)
    {
        var d = _drag!;
        // _drag is cleared before ReleaseMouseCapture, because releasing raises
        // OnLostMouseCapture, which would otherwise call EndDrag again.
        _drag = null;
        _down = false;
        _moved = false;
        if (IsMouseCaptured) ReleaseMouseCapture();
        if (d is null) return;
        var moved = commit && Math.Abs(_dragValue - d.Value) > 1e-9;
        // Kéo không đổi số thì xoá xem trước, hình trở lại y nguyên.
        if (!moved) _preview = null;
        // DriverCommit runs while the preview is still set. The preview is cleared right after in
        // every case, and PreviewEnded then lets the window react.
        if (moved) DriverCommit?.Invoke(d, _dragValue);
        _preview = null;
        PreviewEnded?.Invoke();
        SayHint();
        InvalidateVisual();
    }

    /// <summary>Công cụ thao tác vẽ: bấm lần thứ nhất ghim mặt gốc, lần thứ hai tạo đối tượng.</summary>
    private void ToolClick(Point p)
    {
        switch (_tool)
        {
            case FamilyEditTool.Plane:
                {
                    // The first Plane click pins the plane under the pointer as reference, and
                    // clicks off planes are ignored. The second click adds a plane at the snapped
                    // or typed distance, unless that distance is zero.
                    if (_toolRef is null)
                    {
                        var hs = HitsAt(p, true);
                        if (hs.Count > 0)
                        {
                            _toolRef = hs[0].Id;
                            _typed = "";
                        }
                    }
                    else
                    {
                        var rp = _pv.FirstOrDefault(x => x.Id == _toolRef);
                        if (rp is not null)
                        {
                            var d = ToolDistance(rp, out _);
                            if (Math.Abs(d) > 1e-9)
                            {
                                var line = _toolRef;
                                CancelStep();
                                PlaneAdded?.Invoke(line, d);
                            }
                        }
                    }
                    break;
                }
            case FamilyEditTool.Dim:
                {
                    // Dim needs two different, parallel planes. Clicking the reference again does
                    // nothing, and a perpendicular plane only produces a hint.
                    var hits = HitsAt(p, true);
                    if (hits.Count > 0)
                    {
                        if (_toolRef is null) _toolRef = hits[0].Id;
                        else if (hits[0].Id != _toolRef)
                        {
                            var a = _pv.FirstOrDefault(x => x.Id == _toolRef);
                            var b = _pv.FirstOrDefault(x => x.Id == hits[0].Id);
                            if (a is not null && b is not null && a.Vert == b.Vert)
                            {
                                var line = _toolRef;
                                CancelStep();
                                DimAdded?.Invoke(line, b.Id);
                            }
                            else Hint?.Invoke($"2 mặt của kích thước phải song song: bấm mặt song song với mặt {_toolRef}.");
                        }
                    }
                    break;
                }
            case FamilyEditTool.Rect or FamilyEditTool.Hole:
                {
                    var c = CrossAt(p);
                    if (c is null) { Hint?.Invoke("Bấm gần giao của 2 mặt tham chiếu (chấm tròn)."); break; }
                    // The opposite corner must differ in both its vertical and its horizontal
                    // plane so the rectangle has area. RectAdded receives [first vertical, second
                    // vertical, first horizontal, second horizontal].
                    if (_rectA is null) _rectA = c;
                    else if (c.Value.Item1 != _rectA.Value.Item1 && c.Value.Item2 != _rectA.Value.Item2)
                    {
                        var a = _rectA.Value;
                        CancelStep();
                        RectAdded?.Invoke([a.Item1, c.Value.Item1, a.Item2, c.Value.Item2], _tool == FamilyEditTool.Hole);
                    }
                    else Hint?.Invoke("Góc đối diện phải khác cả mặt đứng và mặt ngang của góc đầu.");
                    break;
                }
        }
        SayHint();
        InvalidateVisual();
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        // Focus is taken first so typed digits and Enter reach the canvas. The mouse is captured
        // only for a Select-tool press, so move and release events keep arriving during a drag or
        // pan even outside the control.
        Focus();
        PointerDown(e.GetPosition(this), e.ClickCount);
        if (_down) CaptureMouse();
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e) => PointerMove(e.GetPosition(this));

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        PointerUp(e.GetPosition(this));
        if (IsMouseCaptured && !_panning) ReleaseMouseCapture();
        e.Handled = true;
    }

    /// <summary>Nút giữa: kéo để dời hình, bấm đúp để vừa khung.</summary>
    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        // The middle button pans in any tool, independently of the left-button press state.
        base.OnMouseDown(e);
        if (e.ChangedButton != MouseButton.Middle) return;
        Focus();
        if (e.ClickCount >= 2) { Fit(); return; }
        _panning = true;
        _panFrom = e.GetPosition(this);
        Cursor = Cursors.SizeAll;
        CaptureMouse();
        e.Handled = true;
    }

    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.ChangedButton != MouseButton.Middle || !_panning) return;
        _panning = false;
        Cursor = _tool == FamilyEditTool.Select ? Cursors.Arrow : Cursors.Cross;
        if (IsMouseCaptured) ReleaseMouseCapture();
        e.Handled = true;
    }

    /// <summary>Mất ngoạm chuột giữa chừng thì thôi cú kéo, không ghi số.</summary>
    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        // Losing capture mid-drag cancels the drag without committing, and any press or pan state
        // is dropped.
        base.OnLostMouseCapture(e);
        if (_drag is not null) EndDrag(false);
        _down = false;
        _panning = false;
    }

    protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
    {
        Focus();
        var p = e.GetPosition(this);
        _mouse = p;
        // With a drawing tool, a right click steps back like Esc. In Select, the item under the
        // pointer (preferring the current selection) is picked before MenuAsked. MenuAsked is
        // raised even over empty space, with empty kind and id.
        if (_tool != FamilyEditTool.Select) { ToolEsc(); e.Handled = true; return; }
        BuildScene();
        var hits = HitsAt(p);
        var target = hits.Count > 0 ? hits[0] : ("", "");
        if (hits.Contains((_selKind, _selId))) target = (_selKind, _selId);
        if (target.Item1.Length > 0) Picked?.Invoke(target.Item1, target.Item2);
        MenuAsked?.Invoke(target.Item1, target.Item2);
        e.Handled = true;
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        // Each wheel event zooms in or out by a factor of 1.18 around the pointer.
        ZoomAt(e.GetPosition(this), e.Delta > 0 ? 1.18 : 1 / 1.18);
        e.Handled = true;
    }

    public void ZoomAt(Point p, double f)
    {
        // The scale is clamped to 2..2e6 px per world unit, and f is recomputed from the clamped
        // value so the anchor stays exact. The world point under p does not move: with p.X 300, ox
        // 100 and f 1.18, ox becomes 300 − 200 × 1.18 = 64.
        var k = Math.Min(Math.Max(_k * f, 2), 2e6);
        f = k / _k;
        _ox = p.X - (p.X - _ox) * f;
        _oy = p.Y - (p.Y - _oy) * f;
        _k = k;
        // _fitted is set so SetData does not refit, and _userView so resizes keep this zoom.
        _fitted = true;
        _userView = true;
        InvalidateVisual();
    }

    protected override void OnMouseEnter(MouseEventArgs e)
    {
        _mouseIn = true;
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        _mouseIn = false;
        // Leaving clears the hover so the hint returns to the tool text.
        if (_hover.Item1.Length > 0) { _hover = ("", ""); SayHint(); }
        InvalidateVisual();
    }

    /// <summary>Gõ số khi đang đặt mặt: 1500 rồi Enter đặt mặt cách gốc 1500 đơn vị.</summary>
    protected override void OnTextInput(TextCompositionEventArgs e)
    {
        base.OnTextInput(e);
        if (TypeText(e.Text)) e.Handled = true;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Backspace and Enter are handled only while a typed distance is in progress; otherwise
        // they pass on.
        if (e.Key == Key.Back && TypeBack()) { e.Handled = true; return; }
        if (e.Key == Key.Enter && TypeEnter()) e.Handled = true;
    }

    /// <summary>Chữ gõ của bước đặt mặt; chỉ nhận chữ số và dấu thập phân.</summary>
    public bool TypeText(string text)
    {
        // Text is accepted only in the second Plane step. Digits, commas and points are appended,
        // and other characters are dropped, yet the input still counts as handled.
        if (_tool != FamilyEditTool.Plane || _toolRef is null) return false;
        foreach (var c in text ?? "")
            if (char.IsDigit(c) || c == ',' || c == '.') _typed += c;
        InvalidateVisual();
        return true;
    }

    public bool TypeBack()
    {
        if (_tool != FamilyEditTool.Plane || _toolRef is null || _typed.Length == 0) return false;
        _typed = _typed[..^1];
        InvalidateVisual();
        return true;
    }

    public bool TypeEnter()
    {
        // Enter with digits commits a plane just as a click would. A zero distance keeps both the
        // step and the typed text so they can be corrected.
        if (_tool != FamilyEditTool.Plane || _toolRef is null || _typed.Length == 0) return false;
        var rp = _pv.FirstOrDefault(x => x.Id == _toolRef);
        if (rp is null) return false;
        var d = ToolDistance(rp, out _);
        if (Math.Abs(d) > 1e-9)
        {
            var line = _toolRef;
            CancelStep();
            PlaneAdded?.Invoke(line, d);
            SayHint();
        }
        InvalidateVisual();
        return true;
    }

    /// <summary>Esc: thôi cú kéo đang dở, rồi bước dở (kể cả số đang gõ), rồi trả về
    /// công cụ chọn; mỗi lần bấm nhả một lớp.</summary>
    public bool ToolEsc()
    {
        // Returns false only when nothing was pending and Select was already active.
        if (_drag is not null) { EndDrag(false); return true; }
        if (_toolRef is not null || _rectA is not null || _typed.Length > 0)
        {
            CancelStep();
            SayHint();
            InvalidateVisual();
            return true;
        }
        if (_tool != FamilyEditTool.Select)
        {
            Tool = FamilyEditTool.Select;
            return true;
        }
        return false;
    }

    // ----- toạ độ màn của các món, để Window tự thử -------------------------

    /// <summary>Ô lời ghi thứ nhất của kích thước trên màn, theo chiều chữ nằm ngang.</summary>
    public Rect? LabelRectOf(string dimId)
    {
        // Vertical dimension labels are stored rotated, so the rectangle is turned back around its
        // centre to the size of upright text.
        BuildScene();
        var d = _dv.FirstOrDefault(x => x.Id == dimId);
        if (d is null || d.Labels.Count == 0) return null;
        var r = d.Labels[0];
        return d.Horz ? r : new Rect(r.X + r.Width / 2 - r.Height / 2, r.Y + r.Height / 2 - r.Width / 2, r.Height, r.Width);
    }

    /// <summary>Một điểm trên đường mặt: gần mép dưới với mặt đứng, gần mép phải với mặt ngang.</summary>
    public Point? PlanePoint(string id)
    {
        BuildScene();
        var p = _pv.FirstOrDefault(x => x.Id == id);
        if (p is null) return null;
        // Returns a point on the plane's line, 60 px above the bottom edge for vertical planes or
        // 30 px from the right edge for horizontal ones.
        return p.Vert ? new Point(p.Scr, ActualHeight - 60) : new Point(ActualWidth - 30, p.Scr);
    }

    /// <summary>Giao của mặt đứng và mặt ngang trên màn.</summary>
    public Point? CrossPoint(string v, string h)
    {
        BuildScene();
        var pv = _pv.FirstOrDefault(x => x.Id == v && x.Vert);
        var ph = _pv.FirstOrDefault(x => x.Id == h && !x.Vert);
        return pv is null || ph is null ? null : new Point(pv.Scr, ph.Scr);
    }

    /// <summary>Một điểm trong thân khối mà bấm vào thì trúng khối đó trước.</summary>
    public Point? SolidPoint(string id)
    {
        BuildScene();
        var s = _sv.FirstOrDefault(x => x.Id == id);
        if (s?.Geo is null) return null;
        var b = s.Geo.Bounds;
        // Samples a 7 × 7 grid inside the solid's bounds and returns the first point whose top hit
        // is this solid. Returns null when other items win at every sample or the solid is not
        // shown.
        for (int i = 1; i < 8; i++)
            for (int j = 1; j < 8; j++)
            {
                var q = new Point(b.X + b.Width * i / 8, b.Y + b.Height * j / 8);
                var hit = HitsAt(q);
                if (hit.Count > 0 && hit[0] is { Item1: "solid" } t && t.Item2 == id) return q;
            }
        return null;
    }

    /// <summary>
    /// Pixels per display unit, the same measure snapping and the grid use.
    /// </summary>
    public double PixelsPerUnit => _k * _lenK;
    public (string, string) HoverItem => _hover;
    public bool HasPreview => _preview is not null;

    /// <summary>Ảnh chụp canvas theo tỉ lệ <paramref name="scale"/>.</summary>
    public BitmapSource Snapshot(double scale = 1)
    {
        // The bitmap is the control size times scale, rendered at 96 × scale DPI so the visual
        // fills it at the higher resolution. A VisualBrush with Stretch.None draws the canvas as
        // it currently renders.
        int w = Math.Max(1, (int)Math.Ceiling(ActualWidth * scale));
        int hgt = Math.Max(1, (int)Math.Ceiling(ActualHeight * scale));
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
            dc.DrawRectangle(new VisualBrush(this) { Stretch = Stretch.None }, null, new Rect(0, 0, ActualWidth, ActualHeight));
        var rt = new RenderTargetBitmap(w, hgt, 96 * scale, 96 * scale, PixelFormats.Pbgra32);
        rt.Render(dv);
        rt.Freeze();
        return rt;
    }
}
