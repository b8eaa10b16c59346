/*
 * Connects the 2D drawing canvas, the family document, the 3D views and the properties panel.
 * Canvas events (picking, dragging a driver, previews, adding planes, dimensions or rectangles)
 * become document calls, and document results flow back to the canvas, then to the 3D views.
 * Selection is stored as a kind string plus one id field per kind. SelectItem sets that id, moves
 * the tab and grid row, then rebuilds the properties panel and the preview. While code fills
 * controls, _filling is raised so change handlers skip those updates; it is saved and restored
 * rather than cleared, so nested fills keep it raised.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

namespace GalvoFen.Evnovik;

/// <summary>Trình sửa family: vẽ mặt tham chiếu, kích thước, khối và nét ký hiệu, xem hình 3D.</summary>
public partial class FamilyEditWIN : Window
{
    public FamilyEditCanvas DrawArea { get { return Cv; } }
    public FamilyEdit3DView View3D { get { return V3; } }
    public FamilyEdit3DView View3DMini { get { return V3Mini; } }
    public string SelectedKind { get { return _selKind; } }
    public string SelectedId { get { return SelId(); } }
    public bool TablesOpen { get { return _tablesOpen; } }

    /// <summary>
    /// Static, so every window of this class in the process shares one value; InitCanvas opens or
    /// closes the tables from it.
    /// </summary>
    private static bool _tablesOpenLast;
    private bool _tablesOpen;
    private bool _syncTool;

    private string _inlineDim;
    private string _inlineParam;

    /// <summary>
    /// A non-null _scrubRow marks a scrub in progress; the canvas Hint handler in InitCanvas stays
    /// silent until it is null again.
    /// </summary>
    private FamilyEditParamRow _scrubRow;
    private FamilyEditParam _scrubParam;
    private TextBox _scrubBox;
    private double _scrub0;
    private double _scrubV;
    private Point _scrubAt;
    private bool _scrubMoved;
    private bool _scrubCommit;

    private DispatcherTimer _flexTimer;
    /// <summary>
    /// While playing, canvas hints are suppressed, and neither RefreshCanvas nor PreviewEnded
    /// pushes the shown shape to the 3D views.
    /// </summary>
    private bool _flexPlaying;
    private int _flexI;
    private int _flexStep;
    const int FlexFrames = 40;
    private string _flexOkSig;
    private int _thumbRun;

    private DispatcherTimer _autoCheck;
    private bool _autoCheckOff;

    private string _selPlane;
    private string _selDim;
    private string _selSolid;
    private int _selLoop;
    private EvnovikShape _shape;
    private string _selLine;
    private readonly FamilyEditDoc _doc;
    /// <summary>
    /// Guard raised while code sets selections and values, so SelectionChanged handlers such as
    /// CbDimLabel_SelectionChanged ignore their own updates.
    /// </summary>
    private bool _filling;
    private bool _closingOk;
    private List<FamilyEditIssue> _issues;
    private string _issuesSig;

    void InitCanvas()
    {
        Cv.Picked += delegate(string k, string id) { SelectItem(k, id); };
        Cv.Opened += Cv_Opened;
        Cv.MenuAsked += Cv_MenuAsked;
        // A flex playback or a scrub owns the hint bar, so canvas hints are dropped while either
        // runs.
        Cv.Hint += delegate(string t) { if (!_flexPlaying && _scrubRow == null) { TxtHint.Text = t; } };
        Cv.ToolChanged += SyncToolButtons;
        // Sync3D(null) falls back to ShownShape, so after a drag preview the 3D views return to
        // the committed shape.
        Cv.PreviewEnded += delegate { if (!_flexPlaying) { Sync3D(null); } };
        // The document names the driver that moves plane id. A null driver with a reason is
        // reported as an error; a null driver without a reason is silent.
        Cv.DriverFor = delegate(string id) { string why; var d = _doc.DriverOf(_type, id, _shape, out why); if (d == null && why != null) { Status(why, true); } return d; };
        // Builds a shape with the driver at value v without committing it and shows it in 3D as a
        // preview; the canvas receives the same shape, or null when it cannot be built.
        Cv.PreviewFor = delegate(FamilyEditDriver d, double v) { var s = _doc.ShapeWithDriver(_type, d, v); if (s != null) { Sync3D(s); } return s; };
        Cv.DriverCommit += delegate(FamilyEditDriver d, double v)
        {
            // Commits through Run; the message says "Tham số" for a parameter driver and "Kích
            // thước" for anything else.
            Run(_doc.ApplyDriver(_type, d, v), (d.Kind == "param" ? "Tham số " : "Kích thước ") + d.Id + " = " + FamilyEditDoc.Num(v) + " " + _doc.LenUnit + " (Ctrl+Z để hoàn tác).");
        };
        Cv.PlaneAdded += Cv_PlaneAdded;
        Cv.DimAdded += Cv_DimAdded;
        Cv.RectAdded += Cv_RectAdded;
        SetTablesOpen(_tablesOpenLast);
        TxtHint.Text = IdleHint;
    }

    const string IdleHint = "Lăn chuột: phóng to, thu nhỏ. Kéo nền: dời hình. Bấm để chọn, bấm đúp kích thước để sửa.";

    void FitToScreen()
    {
        try
        {
            var wa = SystemParameters.WorkArea;
            // Clamped to the work area less 48 and to at most 1600, but never below MinWidth. For
            // example, a 1920-wide area gives 1600 and a 1366-wide area gives 1318. Any failure
            // keeps the XAML size.
            Width = Math.Max(MinWidth, Math.Min(1600, wa.Width - 48));
            Height = Math.Max(MinHeight, Math.Min(940, wa.Height - 48));
        }
        catch { }
    }

    /// <summary>
    /// Returns a new list, or an empty list when ItemsSource is null or not a sequence of T.
    /// </summary>
    static List<T> RowsOf<T>(DataGrid g) { return (g.ItemsSource as IEnumerable<T>)?.ToList() ?? new List<T>(); }

    static string ViewOfAxis(string axis)
    {
        // Axis "x" maps to the side view and "y" to the front view; anything else, including null,
        // maps to plan.
        return axis == "x" ? "side" : axis == "y" ? "front" : "plan";
    }

    static string ViewName(string view)
    {
        switch (view) { case "front": return "Mặt đứng"; case "side": return "Mặt bên"; case "3d": return "3D"; default: return "Mặt bằng"; }
    }

    // Hình đang dùng để vẽ và để đo: hình lỗi thì giữ hình tốt gần nhất của cùng kiểu để còn vẽ được tiếp.
    EvnovikShape _goodShape;
    string _goodType;
    /// <summary>
    /// The current shape wins if usable. Otherwise the last good shape is used, but only if it was
    /// recorded for the same type, so a good shape of another type is never drawn. If neither
    /// applies the result is null.
    /// </summary>
    EvnovikShape ShownShape { get { return Usable(_shape) ? _shape : (_goodType == _type ? _goodShape : null); } }

    bool Usable(EvnovikShape s)
    {
        // Usable means no error and at least one plane position. It also needs solids, unless the
        // document has none, so a shape that lost all solids of a document that has solids counts
        // as broken.
        return s != null && s.Error == null && s.Pos.Count > 0 && (s.Solids.Count > 0 || _doc.Solids.Count == 0);
    }

    void RefreshCanvas()
    {
        // A prepare error skips building entirely; otherwise the cached _shape is used and the
        // shape is built only when that is null.
        var why = _doc.PrepareError();
        var shape = why != null ? null : _shape ?? _doc.Shape(_type);
        if (Usable(shape)) { _goodShape = shape; _goodType = _type; }
        var err = why;
        // Error text priority: prepare error, then no shape, then the shape's own error, then its
        // first issue flagged IsError.
        if (err == null)
        {
            if (shape == null) err = "Chưa dựng được hình.";
            else if (shape.Error != null) err = shape.Error.Message;
            else { var bad = shape.Issues.FirstOrDefault(i => i.IsError); if (bad != null) err = bad.Message; }
        }
        // Falls back to the last good shape and appends a note. For example, "X." becomes "X. Đang
        // hiện hình..."; TrimEnd stops a doubled period.
        if (!Usable(shape) && _goodType == _type && _goodShape != null)
        {
            shape = _goodShape;
            err = (err ?? "Chưa dựng được hình.").TrimEnd('.', ' ') + ". Đang hiện hình trước khi lỗi: sửa tiếp trên hình, hoặc Ctrl+Z.";
        }
        var dims = _doc.Dims;
        Cv.SetData(shape, _doc.Planes, dims, DimTexts(dims, shape), _doc.LenK, _doc.LenUnit, err);
        Cv.SetSelection(_selKind, SelId(), CanvasHiPlanes());
        // During flex playback the 3D views are left to the playback.
        if (!_flexPlaying) { Sync3D(null); }
    }

    // Số đo hiện tại kèm theo nhãn: lấy trên hình đang có sẵn, không dựng lại hình.
    Dictionary<string, string> DimTexts(IReadOnlyList<FamilyEditDim> dims, EvnovikShape shape)
    {
        var texts = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var d in dims)
        {
            // Equal-spacing dimensions have no single measurement, so they get no label.
            if (d.IsEq) { continue; }
            var mm = DimNow(d, shape);
            var now = mm == null ? "" : FamilyEditDoc.Num(Math.Round(mm.Value, 3));
            double ignore;
            // If Value reads as a plain length, the label is the measured number, or Value when
            // nothing is measured. Otherwise it reads "Value = measured", e.g. "b = 600".
            texts[d.Id] = _doc.TryLen(d.Value, out ignore) ? (now.Length > 0 ? now : d.Value) : (now.Length > 0 ? d.Value + " = " + now : d.Value);
        }
        return texts;
    }

    double? DimNow(FamilyEditDim d, EvnovikShape shape)
    {
        double fromMm, toMm;
        // Null when there is no shape, the dimension is equal-spacing, or either plane has no
        // position in the shape.
        if (shape == null || d.IsEq || !shape.Pos.TryGetValue(d.From, out fromMm) || !shape.Pos.TryGetValue(d.To, out toMm)) { return null; }
        // Signed, in display units: positions 0 and 1500 with LenK 1000 give 1.5, and a To before
        // From gives a negative value.
        return (toMm - fromMm) / _doc.LenK;
    }

    void Sync3D(EvnovikShape preview)
    {
        var shape = preview ?? ShownShape;
        // The solid id reaches the 3D views only when a solid is the selection.
        var selSolid = _selKind == "solid" ? _selSolid : null;
        // The mini view always follows; the main 3D view only while the 3D view is active. The
        // last argument flags a preview shape.
        V3Mini.SetShape(shape, selSolid, preview != null);
        if (_view == "3d") { V3.SetShape(shape, selSolid, preview != null); }
    }

    string SelId()
    {
        switch (_selKind)
        {
            case "plane": return _selPlane;
            case "dim": return _selDim;
            case "solid": return _selSolid;
            case "line": return _selLine;
            default: return null;
        }
    }

    HashSet<string> CanvasHiPlanes()
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        if (_selKind == "dim" && _selDim != null)
        {
            var d = _doc.Dims.FirstOrDefault(x => x.Id == _selDim);
            if (d != null)
            {
                // An equal-spacing dimension highlights all its planes; a plain one highlights its
                // two end planes.
                if (d.IsEq) { foreach (var p in d.Eq) { set.Add(p); } }
                else { set.Add(d.From); set.Add(d.To); }
            }
        }
        if (_selKind == "solid" && _selSolid != null)
        {
            var verts = _doc.Vertices(_selSolid, _selLoop);
            // A selected vertex (_selVert of -1 means none) highlights its U and V planes;
            // otherwise the solid's From and To planes are highlighted.
            if (_selVert >= 0 && _selVert < verts.Count) { set.Add(verts[_selVert].U); set.Add(verts[_selVert].V); }
            else
            {
                var solid = _doc.Solid(_selSolid);
                if (solid != null) { set.Add(solid.From); set.Add(solid.To); }
            }
        }
        else if (_selKind == "line") { AddLinePlanes(set); }
        return set;
    }

    void FixSelection()
    {
        // Drops the selection kind when its item no longer exists in the document; the id fields
        // themselves are left as they are. An empty kind passes.
        var ok = _selKind == "plane" ? _selPlane != null && _doc.Plane(_selPlane) != null
            : _selKind == "dim" ? _selDim != null && _doc.Dims.Any(d => d.Id == _selDim)
            : _selKind == "solid" ? _selSolid != null && _doc.Solid(_selSolid) != null
            : _selKind == "line" ? _selLine != null && _doc.Line(_selLine) != null
            : true;
        if (!ok) { _selKind = ""; }
    }

    public void SelectItem(string kind, string id)
    {
        var fill = _filling; _filling = true;
        try
        {
            // A null id forces the default branch, so the kind becomes "" whatever was asked.
            switch (id != null ? kind : "")
            {
                case "plane":
                    _selPlane = id;
                    TabMain.SelectedItem = TabPlanes;
                    GridPlanes.SelectedItem = RowsOf<FamilyEditPlaneRow>(GridPlanes).FirstOrDefault(r => r.Id == id);
                    break;
                case "dim":
                    _selDim = id;
                    TabMain.SelectedItem = TabPlanes;
                    GridDims.SelectedItem = RowsOf<FamilyEditDimRow>(GridDims).FirstOrDefault(r => r.Id == id);
                    break;
                case "solid":
                    // Picking another solid resets the loop and vertex; picking the same solid
                    // again keeps them.
                    if (id != _selSolid) { _selSolid = id; _selLoop = 0; _selVert = -1; }
                    TabMain.SelectedItem = TabSolids;
                    GridSolids.SelectedItem = RowsOf<FamilyEditSolidRow>(GridSolids).FirstOrDefault(r => r.Id == id);
                    FillLoop();
                    break;
                case "line":
                    // Likewise, picking another line clears the line vertex, and picking the same
                    // line keeps it.
                    if (id != _selLine) { _selLine = id; _selLineVert = -1; }
                    TabMain.SelectedItem = TabLines;
                    GridLines.SelectedItem = RowsOf<FamilyEditLineRow>(GridLines).FirstOrDefault(r => r.Id == id);
                    FillLineVerts();
                    break;
                default: kind = ""; break;
            }
            _selKind = id == null ? "" : kind;
        }
        finally { _filling = fill; }
        // Runs after _filling is restored, so controls changed by following the view react
        // normally.
        if (_selKind == "line") { FollowLineView(); }
        ShowProps();
        DrawPreview();
    }

    // Bảng thuộc tính, gọn như bảng thuộc tính của Revit: nhìn một cái biết đang chọn gì.
    // Hiện đúng khung của loại đang chọn.
    static void ShowBox(FrameworkElement box, object row)
    {
        box.DataContext = row;
        box.Visibility = row != null ? Visibility.Visible : Visibility.Collapsed;
    }

    void ShowProps()
    {
        var fill = _filling; _filling = true;
        try
        {
            var plane = _selKind == "plane" ? RowsOf<FamilyEditPlaneRow>(GridPlanes).FirstOrDefault(r => r.Id == _selPlane) : null;
            var dim = _selKind == "dim" ? RowsOf<FamilyEditDimRow>(GridDims).FirstOrDefault(r => r.Id == _selDim) : null;
            var solid = _selKind == "solid" ? RowsOf<FamilyEditSolidRow>(GridSolids).FirstOrDefault(r => r.Id == _selSolid) : null;
            var line = _selKind == "line" ? RowsOf<FamilyEditLineRow>(GridLines).FirstOrDefault(r => r.Id == _selLine) : null;
            ShowBox(PropsPlane, plane);
            ShowBox(PropsDim, dim);
            ShowBox(PropsSolid, solid);
            ShowBox(PropsLine, line);
            // Nothing selected shows the library box and hides delete.
            var plan = plane == null && dim == null && solid == null && line == null;
            PropsLib.Visibility = plan ? Visibility.Visible : Visibility.Collapsed;
            BtnPropRename.Visibility = plane != null || solid != null || line != null ? Visibility.Visible : Visibility.Collapsed;
            BtnPropDup.Visibility = solid != null || line != null ? Visibility.Visible : Visibility.Collapsed;
            BtnPropDel.Visibility = plan ? Visibility.Collapsed : Visibility.Visible;
            // Reset on every call; only the plane branch may disable these again.
            BtnPropRename.IsEnabled = BtnPropDel.IsEnabled = true;
            if (plane != null)
            {
                TxtPropsTitle.Text = "Mặt tham chiếu " + plane.Id;
                // CanEdit true means a library plane; false means a template plane, which is
                // view-only.
                TxtPropsSub.Text = plane.CanEdit ? "của thư viện" : "của mẫu, chỉ xem";
                TxtPlanePos.Text = plane.PosText.Length > 0 ? plane.PosText + " " + _doc.LenUnit : "";
                TxtPlaneNote.Text = plane.CanEdit ? "Kéo mặt trên hình để đổi kích thước hoặc tham số đang đẩy nó." : "Mặt của mẫu không đổi mã, không xoá. Vẫn kéo được khi có kích thước của thư viện nối với nó.";
                BtnPropRename.IsEnabled = BtnPropDel.IsEnabled = plane.CanEdit;
            }
            else if (dim != null)
            {
                TxtPropsTitle.Text = "Kích thước " + dim.Id;
                TxtPropsSub.Text = dim.IsEq ? "chia đều" : "khoảng giữa 2 mặt";
                FillDimLabel(dim);
            }
            else if (solid != null)
            {
                TxtPropsTitle.Text = "Khối " + solid.Id;
                var s = _doc.Solid(solid.Id);
                TxtPropsSub.Text = s == null ? "" : "đùn theo " + FamilyEditDoc.AxisName(s.Axis) + (s.Circle ? ", biên dạng tròn" : "") + (s.Holes > 0 ? ", " + s.Holes + " lỗ" : "");
            }
            else if (line != null)
            {
                TxtPropsTitle.Text = "Nét ký hiệu " + line.Id;
                TxtPropsSub.Text = "trên " + line.ViewText.ToLowerInvariant();
            }
            else
            {
                TxtPropsTitle.Text = "Thư viện";
                TxtPropsSub.Text = "bấm 1 thứ trên hình để xem thuộc tính";
            }
        }
        finally { _filling = fill; }
    }

    // Ô chọn nhãn của kích thước: gán tham số độ dài (b, h...) để kích thước đi theo tham số,
    // tạo tham số mới, hoặc bỏ gán để giữ số.
    void FillDimLabel(FamilyEditDimRow dim)
    {
        var full = _doc.Dims.FirstOrDefault(x => x.Id == dim.Id);
        // Option values: "" means a plain number, "+" creates a new parameter, and any other value
        // is a length parameter key.
        var items = new List<FamilyEditOpt> { new FamilyEditOpt("", "(số, không gán)") };
        items.AddRange(_doc.LengthInputs.Select(p => new FamilyEditOpt(p.Key, p.Key + "   " + p.Name)));
        items.Add(new FamilyEditOpt("+", "Tham số mới..."));
        CbDimLabel.ItemsSource = items;
        // A key is preselected only when the value is exactly one identifier that is among the
        // options; formulas and unknown names show "(số, không gán)".
        var only = full != null && !full.IsEq ? FamilyEditDoc.SingleIdent(full.Value) : null;
        CbDimLabel.SelectedValue = only != null && items.Any(o => o.Value == only) ? only : "";
        TxtDimNow.Text = dim.NowText.Length > 0 ? dim.NowText + " " + _doc.LenUnit : "";
        TxtDimValueLabel.Text = dim.IsEq ? "Các mặt" : "Giá trị";
    }

    void CbDimLabel_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips programmatic fills, events bubbled from inner elements, no selected dimension, and
        // non-string values.
        if (_filling || !ReferenceEquals(e.OriginalSource, CbDimLabel) || _selDim == null || !(CbDimLabel.SelectedValue is string key)) { return; }
        // Captured now, so a later change of selection cannot redirect the deferred call.
        var dimId = _selDim;
        // "Tham số mới..." bật hộp thoại: để dispatcher làm sau, khi ô chọn đã đổi xong
        Dispatcher.BeginInvoke(new Action(() => LabelSelectedDim(dimId, key)));
    }

    void LabelSelectedDim(string dimId, string key)
    {
        var dim = _doc.Dims.FirstOrDefault(x => x.Id == dimId);
        if (dim == null || dim.IsEq) { return; }
        var only = FamilyEditDoc.SingleIdent(dim.Value);
        // An identifier that is not an existing parameter is treated as unlabelled, so choosing ""
        // then does nothing.
        if (only != null && _doc.Param(only) == null) { only = null; }
        var now = DimNow(dim, ShownShape);
        bool ok;
        if (key == "+")
        {
            // The key is checked before the name is asked for; a rejected key stops with a status
            // message and no second prompt.
            var nk = Ask(this, "Tham số mới cho kích thước", "Ký hiệu (chữ cái không dấu, chữ số, gạch dưới; vd b, h, a1):", "");
            string nn = null;
            if (!string.IsNullOrEmpty(nk)) { var why = _doc.CheckKey(nk, null); if (why != null) { Status(why, true); } else { nn = Ask(this, "Tham số mới cho kích thước", "Tên hiện của tham số " + nk + ":", nk); } }
            // A new parameter needs a key, a name and a measured length; its value is the
            // measurement rounded to 3 decimals, e.g. 599.99996 becomes 600.
            ok = !string.IsNullOrEmpty(nk) && !string.IsNullOrEmpty(nn) && now != null
                ? Run(_doc.LabelDimNew(dimId, nk, nn, Math.Round(now.Value, 3)), "Đã tạo tham số " + nk + " = " + FamilyEditDoc.Num(Math.Round(now.Value, 3)) + " " + _doc.LenUnit + " và gán cho kích thước " + dimId + ".")
                : false;
        }
        else if (key.Length == 0)
        {
            // Unlabelling only runs when the dimension is labelled and measurable; it freezes the
            // current measurement as the number.
            ok = only != null && now != null ? Run(_doc.UnlabelDim(dimId, Math.Round(now.Value, 3)), "Kích thước " + dimId + " giữ số " + FamilyEditDoc.Num(Math.Round(now.Value, 3)) + " " + _doc.LenUnit + ".") : false;
        }
        else
        {
            // Choosing the key already assigned yields false, so the panel simply refills.
            ok = key != only && Run(_doc.LabelDim(dimId, key), "Kích thước " + dimId + " đi theo tham số " + key + ".");
        }
        if (!ok) { ShowProps(); }      // huỷ hoặc không được: trở lại lựa chọn cũ, không để ô chọn giữ cái giá trị dang dở
    }

    void BtnPropRename_Click(object sender, RoutedEventArgs e) { RenameSelected(); }
    void BtnPropDel_Click(object sender, RoutedEventArgs e) { DeleteSelected(); }

    void BtnPropDup_Click(object sender, RoutedEventArgs e)
    {
        // Duplicate goes to the solid or line handler; for any other selection the button is
        // hidden by ShowProps.
        if (_selKind == "solid") { BtnSolidDup_Click(sender, e); }
        else if (_selKind == "line") { BtnLineDup_Click(sender, e); }
    }

    void BtnPropTables_Click(object sender, RoutedEventArgs e)
    {
        // Opens the tables on the lines tab when a line is selected, otherwise on the solids tab.
        OpenTables(_selKind == "line" ? TabLines : TabSolids);
    }

    void BtnPropHole_Click(object sender, RoutedEventArgs e)
    {
        StartHole();
    }
}
