using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Clipboard = System.Windows.Clipboard;
using System.Windows.Input;
using Microsoft.Win32;

namespace GalvoFen.Coord;

/// <summary>
/// Cửa sổ hệ toạ độ dự án: hệ toạ độ quốc gia, vị trí các mô hình IFC, Bắc dự án và Project Base Point.
/// </summary>
public partial class CoordFrameWIN : Window
{
    /// <summary>
    /// Only one window is open at a time; Window_Closed clears this field.
    /// </summary>
    private static CoordFrameWIN? _open;

    public static void ShowFor(Window? owner, string? modelId = null)
    {
        if (_open != null)
        {
            if (_open.WindowState == WindowState.Minimized) _open.WindowState = WindowState.Normal;
            _open.Activate();
            // When asked for a model while already open, the window goes to the placement tab and
            // reloads so the requested row gets selected.
            if (!string.IsNullOrEmpty(modelId))
            {
                _open._selectModelId = modelId;
                _open.Tabs.SelectedIndex = 1;
                _ = _open.RefreshAsync();
            }
            return;
        }
        // Without a project database the window would open empty and then fail, so the user gets a
        // message and no window is created.
        if (Anim4D.AnimSceneStore.TryGetDb() == null)
        {
            // Chưa liên kết dự án: không bật cửa sổ rỗng rồi tự đóng, lỗi chắc chắn.
            BTMessage.Show("Chưa mở dự án. Mở hoặc tạo dự án trước.", MessageInfo.Information, MessageButtons.OK, "Hệ toạ độ dự án");
            return;
        }
        var w = new CoordFrameWIN { _selectModelId = modelId };
        if (owner != null && owner.IsVisible)
            w.Owner = owner;
        else
            w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // The last bounds override centring or the owner position, so the window reopens where it
        // was closed. Only Left and Top are restored.
        if (_lastBounds is Rect b)
        {
            // Mở lại đúng chỗ lần trước.
            w.WindowStartupLocation = WindowStartupLocation.Manual;
            w.Left = b.Left; w.Top = b.Top;
        }
        if (!string.IsNullOrEmpty(modelId))
            w.Tabs.SelectedIndex = 1;
        _open = w; w.Show();
    }

    /// <summary>Mở mục Bắc dự án.</summary>
    public static void ShowNorth(Window? owner)
    {
        // ShowFor may refuse to open (no project), so _open is checked before switching to the
        // north tab.
        ShowFor(owner);
        if (_open != null) _open.Tabs.SelectedIndex = 2;
    }

    private CoordFrameWIN()
    {
        InitializeComponent();
        GridModels.ItemsSource = _rows;
    }

    private static Rect? _lastBounds;   // giữ vị trí cửa sổ cho lần mở lại
    private string? _selectModelId;     // chọn sẵn mô hình khi mở
    private string? _pickTag;           // null không đang bấm điểm, ngược lại tag đích
    private CoordPick? _lastPick;       // điểm vừa bấm
    private string? _fixModelId;        // mô hình đang bấm điểm để khớp, đổi là xoá 2 điểm
    private string? _pbpModelId;        // mô hình vừa đặt Project Base theo 2 trục
    /// <summary>
    /// True while code fills the controls, so the selection-change handlers do not treat those
    /// fills as user edits or commits.
    /// </summary>
    private bool _filling;

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Subscriptions are made before the first refresh, so a change raised during loading is
        // not missed.
        CoordFrameService.Instance.OriginsTempAsync(true);
        CoordFrameService.Instance.Changed += OnChanged;
        CoordFrameService.Instance.ProjChanged += OnChanged;
        CoordFrameService.Instance.Picked += OnPicked;
        CoordFrameService.Instance.PickEnded += OnPickEnded;
        CoordFrameService.Instance.EnsureProject();
        FillGeo();
        await RefreshAsync();
    }
    /// <summary>
    /// Set on close. Every await in this window checks it before touching the controls.
    /// </summary>
    private bool _closed;

    private void Window_Closed(object sender, EventArgs e)
    {
        _closed = true;
        // Saved before the handlers are removed so the next ShowFor can restore the position.
        if (WindowState != WindowState.Minimized) _lastBounds = new Rect(Left, Top, ActualWidth, ActualHeight);
        CoordFrameService.Instance.Changed -= OnChanged;
        CoordFrameService.Instance.ProjChanged -= OnChanged;
        CoordFrameService.Instance.Picked -= OnPicked;
        CoordFrameService.Instance.PickEnded -= OnPickEnded;
        // An active pick is stopped and markers are cleared so the 3D view is not left in pick
        // mode once the window is gone.
        if (_pickTag != null)
            _ = CoordBridge.StopPickAsync();
        _ = CoordBridge.ClearMarkersAsync();
        // The reference check keeps a newer instance registered in _open from being cleared by an
        // older window closing.
        if (ReferenceEquals(_open, this))
            _open = null;
        CoordFrameService.Instance.OriginsTempAsync(false);
    }

    private void OnChanged()
    {
        // Cửa sổ đóng giữa chừng thì không vẽ lại.
        if (_closed)
            return;
        // Service events may arrive on another thread or during a commit, so the refill is queued
        // on the dispatcher and _closed is checked again when it runs.
        Dispatcher.BeginInvoke(new Action(async () =>
        {
            if (_closed)
                return;
            FillGeo();
            await RefreshAsync();
        }));
    }

    // ----- Hệ toạ độ quốc gia -----

    private void FillGeo()
    {
        var geo = CoordFrameService.Instance.Doc.Geo;
        _filling = true;
        TxtGeoName.Text = geo?.Name ?? "";
        // Ô Bắc/Đông/cao độ/góc là toạ độ quốc gia TẠI PROJECT BASE POINT (kèm xoay Revit).
        var at = geo == null ? default : GeoAtPbp(geo);
        TxtGeoN.Text = geo != null ? CoordText.F(at.n, 3) : "";
        TxtGeoE.Text = geo != null ? CoordText.F(at.e, 3) : "";
        TxtGeoH.Text = geo != null ? CoordText.F(at.h, 3) : "";
        // With no national system, the angle box shows the current project north so a one-point
        // setup starts from that angle.
        TxtGeoRot.Text = geo != null ? Ang(at.rot) : Ang(Wrap180(Pf.Pn)); // chưa khai: hiện Bắc dự án hiện tại
        TxtGeoScale.Text = geo != null ? ScaleText(geo.Scale) : "1"; // 1 = không có tỉ lệ
        _filling = false;
        UpdateSummary(null);
    }

    // Góc bỏ rác dấu phẩy động trước khi đổ vào ô.
    // Ô đã có giá trị thì Keep() trả nguyên giá trị của ô, nút không qua đây.
    internal static string Ang(double a)
        => ((Math.Abs(a) < 5e-10 ? 0 : a)).ToString("0.#########", CoordText.Vn);

    // Chỉ để hiện trong chú thích: số tròn giây thấy là 89 vẫn là 89,0000003.
    internal static string AngShort(double a)
        => ((Math.Abs(a) < 5e-5 ? 0 : a)).ToString("0.####", CoordText.Vn);

    // Hệ số tỉ lệ tương đối (1 = không có). Phần dưới 1e-12 là rác
    // dấu phẩy động, không hiện, giống cách Ang vẫn dọn "0,0000000000890544074".
    internal static string ScaleText(double k)
        => k.ToString("0.############", CoordText.Vn);

    // Nhập mà chưa đổi thì giữ nguyên số đang có: nhập 89,9999999999 rồi bấm Áp dụng
    // không được thành 90.0000001954.
    private static double Keep(TextBox tb, double typed, double? stored, Func<double, string> fmt)
        => stored is double s && double.IsFinite(s) && tb.Text.Trim() == fmt(s) ? s : typed;

    private void UpdateSummary(CoordViewerInfo? info)
    {
        var doc = CoordFrameService.Instance.Doc;
        var geo = doc.Geo;
        if (geo == null)
        {
            TxtSummary.Text = "Chưa khai hệ toạ độ quốc gia.";
            var refRow = _rows.FirstOrDefault(r => r.Id == doc.Ref);
            // Only suggests the file coordinates when the reference model has no CRS but its file
            // grid looks like VN-2000.
            if (refRow?.Crs == null && refRow?.Grid is { IsVn2000: true } g)
                TxtSummary2.Text = $"Toạ độ trong file của mô hình chuẩn đã có dạng VN-2000 (X {CoordText.F(g.X, 0)}, Y {CoordText.F(g.Y, 0)}). Ở mục Lấy từ mô hình, bấm nút tải xuống để dùng luôn.";
            else
                TxtSummary2.Text = "Toạ độ hiện theo hệ của mô hình chuẩn (X, Y, Z như Revit). Khai hệ quốc gia để nhập khảo sát, địa hình theo VN-2000.";
            return;
        }
        string how = geo.Source switch
        {
            "ifc" => $"lấy từ mô hình{(string.IsNullOrEmpty(geo.SourceModel) ? "" : $" \"{ModelName(geo.SourceModel, info)}\"")}",
            "pset" => $"lấy từ mô hình{(string.IsNullOrEmpty(geo.SourceModel) ? "" : $" \"{ModelName(geo.SourceModel, info)}\"")}",
            // Lấy theo TOẠ ĐỘ TRONG FILE ("Đông = X, Bắc = Y, cao độ = Z", CoordGeo.Source "file").
            "file" => $"theo toạ độ trong file{(string.IsNullOrEmpty(geo.SourceModel) ? "" : $" \"{ModelName(geo.SourceModel, info)}\"")}",
            // WorldCoordinateSystem trong file IFC.
            "wcs" => $"theo WorldCoordinateSystem trong file{(string.IsNullOrEmpty(geo.SourceModel) ? "" : $" \"{ModelName(geo.SourceModel, info)}\"")}",
            "point" => "khai theo 1 điểm",
            "points" => "khai theo 2 điểm",
            _ => "nhập tay",
        };
        TxtSummary.Text = $"{(string.IsNullOrWhiteSpace(geo.Name) ? "Hệ toạ độ quốc gia" : geo.Name)} ({how})";
        var at = GeoAtPbp(geo);
        TxtSummary2.Text = $"Project Base Point: N {CoordText.F(at.n, 3)}, E {CoordText.F(at.e, 3)}, cao độ {CoordText.F(at.h, 3)}. Góc Bắc (từ Bắc dự án) {Ang(at.rot)} độ.";
    }

    private string ModelName(string id, CoordViewerInfo? info)
        => _rows.FirstOrDefault(x => x.Id == id) is { } r ? r.Name
           : info?.Models.FirstOrDefault(x => x.Id == id)?.Name ?? id;


    private readonly ObservableCollection<CoordModelRow> _rows = new();

    private async Task RefreshAsync()
    {
        var info = await CoordBridge.InfoAsync();
        if (_closed) return;
        var doc = CoordFrameService.Instance.Doc;
        // The requested model wins over the current grid selection, and the request is used only
        // once.
        string? keepSel = _selectModelId ?? (GridModels.SelectedItem as CoordModelRow)?.Id;
        _selectModelId = null;
        // The rows are rebuilt from the viewer, and a placement saved in the document takes
        // priority over the model's own one.
        _rows.Clear();
        if (info != null)
            foreach (var m in info.Models)
            {
                var pk = doc.Models.TryGetValue(m.Id, out var p) ? p : (m.Placement ?? new());
                _rows.Add(new(m, pk));
            }

        _filling = true;
        var items = _rows.ToList();
        CbbRef.ItemsSource = items;
        CbbRef.SelectedItem = items.FirstOrDefault(r => r.Id == doc.Ref);

        // Nguồn lấy toạ độ quốc gia: các mô hình đang mở, kèm dòng GeoFromText
        // cho biết mỗi mô hình lấy được gì.
        var loaded = items;
        var geoItems = loaded
            .Select(r => new CoordPickItem(r.Id, $"{r.Name}   ({r.GeoFromText})"))
            .ToList();
        CbbGeoModel.ItemsSource = geoItems;
        // Chọn sẵn: ưu tiên mô hình chuẩn có toạ độ quốc gia, rồi mô hình có CRS,
        // rồi mô hình có toạ độ quốc gia trong file, cuối cùng là mô hình chuẩn.
        int gIdx = loaded.FindIndex(r => r.Id == doc.Ref && (r.Crs != null || r.Grid?.IsNational == true));
        // Default source choice falls back step by step, and index 0 is used when nothing matches
        // but items exist.
        if (gIdx < 0) gIdx = loaded.FindIndex(r => r.Crs != null);
        if (gIdx < 0) gIdx = loaded.FindIndex(r => r.Grid?.IsNational == true);
        if (gIdx < 0) gIdx = loaded.FindIndex(r => r.Id == doc.Ref);
        CbbGeoModel.SelectedIndex = geoItems.Count > 0 ? Math.Max(0, gIdx) : -1;

        // Mặc định trục khớp = trục đã đặt ở Project Base Point, ngược lại 1 và A.
        FillAxes(loaded, doc);
        _filling = false;

        var sel = _rows.FirstOrDefault(r => r.Id == keepSel) ?? _rows.FirstOrDefault();
        GridModels.SelectedItem = sel;
        if (sel != null) GridModels.ScrollIntoView(sel);
        FillPlacement(sel);
        UpdateSummary(info);
        if (info == null)
            Status("3D View chưa sẵn sàng, mở tab 3D rồi bấm lại nút Coord.", true);
        else if (_rows.Count == 0)
            Status("Chưa có mô hình IFC nào trong 3D View.", false);
        await RefreshNorthAsync();
    }

    private void FillPlacement(CoordModelRow? r)
    {
        _filling = true;
        // Offsets are shown in project axes and turned back with VecFromProj when applied. Dz and
        // Rot do not depend on north.
        var d = r == null ? default : VecToProj(r.P.Dx, r.P.Dy); // dời trong ô theo phương DỰ ÁN
        TxtDx.Text = r != null ? CoordText.F(d.x, 3) : "";
        TxtDy.Text = r != null ? CoordText.F(d.y, 3) : "";
        TxtDz.Text = r != null ? CoordText.F(r.P.Dz, 3) : ""; // cao độ không đổi theo Bắc
        TxtRot.Text = r != null ? Ang(r.P.Rot) : "";
        _filling = false;
    }

    private CoordModelRow? Selected => GridModels.SelectedItem as CoordModelRow;

    private void GridModels_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_filling)
            return;
        var sel = Selected;
        FillPlacement(sel);
        // 2 điểm đã bấm thuộc về mô hình được chọn, đổi sang mô hình khác thì phải bỏ đi.
        if (sel?.Id != _fixModelId)
        {
            _fixSrc[0] = _fixSrc[1] = null;
            TxtF1X.Text = TxtF1Y.Text = TxtF2X.Text = TxtF2Y.Text = "";
            _fixModelId = sel?.Id;
        }
        if (sel != null && _pbpModelId != null && sel.Id != _pbpModelId)
        {
            TxtPbpSolve.Text = "";
            _pbpModelId = null;
        }
    }

    private void Status(string text, bool warn = false)
    {
        TxtStatus.Text = text;
        TxtStatus.Foreground = warn ? System.Windows.Media.Brushes.OrangeRed : (System.Windows.Media.Brush)FindResource("BeltarixDarkBlueBrush");
    }

    private bool Num(TextBox tb, out double v, string what)
    {
        if (CoordText.TryNum(tb.Text, out v))
            return true;
        Status($"Nhập số cho ô {what} (dấu phẩy thập phân).", true);
        tb.Focus(); tb.SelectAll();
        return false;
    }

    private void BtnGeoApply_Click(object sender, RoutedEventArgs e)
    {
        if (!Num(TxtGeoN, out double n, "Bắc (N)") || !Num(TxtGeoE, out double eE, "Đông (E)"))
            return;
        double h = 0, rot = 0, sc = 1;
        if (TxtGeoH.Text.Trim() != "" && !Num(TxtGeoH, out h, "Cao độ"))
            return;
        if (TxtGeoRot.Text.Trim() != "" && !Num(TxtGeoRot, out rot, "Góc Bắc"))
            return;
        if (TxtGeoScale.Text.Trim() != "" && !Num(TxtGeoScale, out sc, "Hệ số tỉ lệ"))
            return;
        // Scales outside the open range 0.9 to 1.1 are rejected as likely typos; normal survey
        // scale factors are close to 1.
        if (!(sc > 0.9 && sc < 1.1))
        {
            Status("Hệ số tỉ lệ thường gần 1 (vd 0,9999).", true);
            TxtGeoScale.Focus();
            return;
        }

        var doc = CoordFrameService.Instance.Doc.Clone();
        var old = doc.Geo;
        // Ô hiện theo Bắc dự án (kèm xoay Revit), giống Dynamo. Nhập mà chưa đổi gì thì giữ
        // nguyên số cũ (89,9999999999 thành 90,0000001954), TrueNorth không tự đổi.
        var ab = old == null ? ((double n, double e, double h, double rot)?)null : GeoAtPbp(old);
        // Each field is kept at its stored value when untouched, before converting back from PBP
        // values, so saving without edits changes nothing.
        n = Keep(TxtGeoN, n, ab?.n, v => CoordText.F(v, 3));
        eE = Keep(TxtGeoE, eE, ab?.e, v => CoordText.F(v, 3));
        h = Keep(TxtGeoH, h, ab?.h, v => CoordText.F(v, 3));
        rot = Keep(TxtGeoRot, rot, ab?.rot, Ang);
        sc = Keep(TxtGeoScale, sc, old?.Scale, ScaleText);
        var gb = GeoFromPbp(n, eE, h, rot, sc);
        n = gb.n; eE = gb.e; h = gb.h; rot = gb.rot;
        // Nguồn theo bản gốc nếu giá trị (theo Bắc dự án) không đổi gì.
        bool unchanged = old != null && Math.Abs(old.N - n) < 0.0005 && Math.Abs(old.E - eE) < 0.0005
                         && Math.Abs(old.H - h) < 0.0005 && Math.Abs(old.Rot - rot) < 1e-10
                         && Math.Abs(old.Scale - sc) < 1e-12;
        doc.Geo = new CoordGeo
        {
            Name = TxtGeoName.Text.Trim(),
            N = n, E = eE, H = h, Rot = rot, Scale = sc,
            Source = unchanged ? old!.Source : "manual",
            SourceModel = unchanged ? old!.SourceModel : null,
        };
        // Nhập tay là quyết định của người dùng, hiện Bắc/Đông/cao độ cho mọi mô hình.
        doc.NoAutoGeo = false;
        if (Commit(doc))
            Status("Đã lưu hệ toạ độ quốc gia.", false);
    }

    private void BtnGeoClear_Click(object sender, RoutedEventArgs e)
    {
        var doc = CoordFrameService.Instance.Doc.Clone();
        if (doc.Geo == null)
        {
            Status("Dự án chưa có hệ toạ độ quốc gia.", false);
            return;
        }
        if (!BTMessage.Confirm("Bỏ hệ toạ độ quốc gia của dự án?\n\nMô hình không xê dịch, chỉ không còn hiện Bắc, Đông, cao độ quốc gia.", "Hệ toạ độ dự án", this))
            return;
        doc.Geo = null;
        // Bỏ luôn tự lấy lại: để yên thì lần mở sau tự nhận ra link trong danh sách.
        doc.NoAutoGeo = true;
        if (Commit(doc))
            Status("Đã bỏ hệ toạ độ quốc gia.", false);
    }

    /// <summary>
    /// Lấy hệ toạ độ quốc gia theo mô hình: mô hình có CRS thì lấy theo CRS, không có thì
    /// lấy theo toạ độ trong file (cần xác nhận khi có cảnh báo).
    /// </summary>
    private async void BtnGeoFromModel_Click(object sender, RoutedEventArgs e)
    {
        var id = (CbbGeoModel.SelectedItem as CoordPickItem)?.Id;
        if (string.IsNullOrEmpty(id))
        {
            Status("Chưa có mô hình IFC nào trong 3D View.", true);
            return;
        }
        // Mô hình không có CRS (chỉ có toạ độ trong file): lấy theo toạ độ trong file, cần xác nhận.
        var row = _rows.FirstOrDefault(x => x.Id == id);
        // A model with no CRS falls back to its raw file coordinates, which may need confirmation
        // if the bridge warns.
        bool fromFile = row is { Crs: null };
        var res = await CoordBridge.SolveAsync(fromFile
            ? new { kind = "geoFromFile", modelId = id }
            : new { kind = "geoFromModel", modelId = id });
        if (_closed) return;
        if (!res.Ok || res.Geo == null)
        {
            var reason = res.Reason ?? "Không lấy được hệ toạ độ của mô hình.";
            // Toạ độ trong file không dùng được: báo rõ bằng hộp thoại, không chỉ trên thanh trạng thái.
            if (fromFile && res.Grid != null)
            {
                Status("Toạ độ trong file của mô hình này không dùng được làm toạ độ quốc gia.", true);
                BTMessage.Show(this, reason, "Hệ toạ độ dự án", MessageButtons.OK, MessageInfo.Warning);
            }
            else
                Status(reason, true);
            return;
        }
        if (fromFile && !string.IsNullOrEmpty(res.Warn)
            && !BTMessage.Confirm(res.Warn + "\n\nVẫn lấy theo toạ độ trong file?", "Hệ toạ độ dự án", this, MessageInfo.Warning))
            return;
        var doc = CoordFrameService.Instance.Doc.Clone();
        if (fromFile)
        {
            var nm = TxtGeoName.Text.Trim();
            if (nm == "") // tên mặc định theo đúng toạ độ đã đọc
                if (res.Grid?.IsVn2000 == true) nm = "VN-2000";
            res.Geo.Name = nm;
        }
        doc.Geo = res.Geo;
        doc.Geo.SourceModel = id; // nhớ mô hình để hiện tên đúng khi tên trong bảng đổi
        doc.NoAutoGeo = false; // lấy hệ toạ độ quốc gia thì luôn hiện Bắc, Đông, cao độ cho mọi mô hình
        if (Commit(doc))
        {
            FillGeo();
            Status(res.Geo.Source == "wcs"
                     ? "Đã lấy theo WorldCoordinateSystem trong file (toạ độ chung của gốc file, hướng theo TrueNorth). Bấm Xem toạ độ, so 1 điểm với bản vẽ định vị."
                     : fromFile
                       ? "Đã lấy theo toạ độ trong file (Đông = X, Bắc = Y, cao độ = Z). Bấm Xem toạ độ, so 1 điểm với bản vẽ định vị."
                       : "Đã lấy hệ toạ độ quốc gia theo mô hình.", false);
        }
    }

    private void BtnPickG1_Click(object sender, RoutedEventArgs e) => StartPick("g1", "1");
    private void BtnPickG2_Click(object sender, RoutedEventArgs e) => StartPick("g2", "2");

    private async void BtnGeoSolve_Click(object sender, RoutedEventArgs e)
    {
        var p1 = ReadProj(TxtG1X, TxtG1Y, TxtG1Z, _geoSrc[0]);
        if (p1 == null)
        {
            Status("Bấm điểm 1 trên mô hình (hoặc nhập X, Y dự án).", true);
            return;
        }
        if (!Num(TxtG1N, out double n1, "Bắc (N) điểm 1") || !Num(TxtG1E, out double e1, "Đông (E) điểm 1"))
            return;
        double? h1 = null;
        if (TxtG1H.Text.Trim() != "")
        {
            if (!Num(TxtG1H, out double v, "Cao độ điểm 1"))
                return;
            h1 = v;
        }
        // Any text in point 2's X or N box switches to the two-point solve, where the rotation
        // comes from the two points; the angle box is used only for one point.
        bool two = TxtG2X.Text.Trim() != "" || TxtG2N.Text.Trim() != "";
        double rot = 0, sc = 1;
        if (TxtGeoRot.Text.Trim() != "" && !Num(TxtGeoRot, out rot, "Góc Bắc"))
            return;
        if (TxtGeoScale.Text.Trim() != "" && !Num(TxtGeoScale, out sc, "Hệ số tỉ lệ"))
            return;
        var old = CoordFrameService.Instance.Doc.Geo;
        rot = Keep(TxtGeoRot, rot, old != null ? GeoAtPbp(old).rot : Wrap180(Pf.Pn), Ang);
        // The angle box is relative to project north, so north is subtracted to get the grid angle
        // the solver expects.
        rot = Wrap180(rot - Pf.Pn); // về quy ước Bắc dự án
        sc = Keep(TxtGeoScale, sc, old?.Scale, ScaleText);

        CoordSolveResult res;
        if (two)
        {
            var p2 = ReadProj(TxtG2X, TxtG2Y, TxtG2Z, _geoSrc[1]);
            if (p2 == null)
            {
                Status("Bấm điểm 2 trên mô hình (hoặc xoá các ô điểm 2 để khai theo 1 điểm).", true);
                return;
            }
            if (!Num(TxtG2N, out double n2, "Bắc (N) điểm 2") || !Num(TxtG2E, out double e2, "Đông (E) điểm 2"))
                return;
            res = await CoordBridge.SolveAsync(new
            {
                mode = "geo2", p1, p2,
                g1 = new { N = n1, E = e1, H = h1 }, g2 = new { N = n2, E = e2 },
                scale = sc,
            });
        }
        else
        {
            res = await CoordBridge.SolveAsync(new
            {
                mode = "geo1", p1, g1 = new { N = n1, E = e1, H = h1 },
                rot, scale = sc,
            });
        }
        if (!res.Ok || res.Geo == null)
        {
            TxtGeoSolve.Text = "";
            Status(res.Reason ?? "Không tính được.", true);
            return;
        }
        string info = "";
        if (res.Report is { } rep)
        {
            info = $"Góc Bắc {Ang(rep.Rot)} độ. Chiều dài 2 điểm trên mô hình {CoordText.F(rep.LenModel, 3)} m, theo toạ độ nhập {CoordText.F(rep.LenTarget, 3)} m, chênh {CoordText.F(rep.Diff * 1000, 0)} mm.";
            // When the two distances disagree a lot, the user must confirm. Declining keeps the
            // report on screen but saves nothing.
            if (rep.Warn && !BTMessage.Confirm(info + "\n\nChênh lệch lớn: có thể nhầm Bắc với Đông, nhầm điểm hoặc gõ sai số. Vẫn áp dụng?", "Hệ toạ độ dự án", this, MessageInfo.Warning))
            {
                TxtGeoSolve.Text = info;
                return;
            }
        }
        var doc = CoordFrameService.Instance.Doc.Clone();
        res.Geo.Name = TxtGeoName.Text.Trim();
        doc.Geo = res.Geo;
        doc.NoAutoGeo = false; // khai hệ quốc gia là đủ để hiện Bắc, Đông, cao độ cho mọi mô hình
        if (Commit(doc))
        {
            FillGeo(); // hiện lại số đã lưu (gồm cả hệ số tỉ lệ)
            TxtGeoSolve.Text = two ? info : $"Đã khai theo 1 điểm (Góc Bắc {Ang(res.Geo.Rot)} độ).";
            Status("Đã lưu hệ toạ độ quốc gia.", false);
        }
    }

    private static bool ReadXyz(TextBox x, TextBox y, TextBox z, out double[] v)
    {
        v = new[] { 0d, 0, 0 };
        if (!CoordText.TryNum(x.Text, out v[0]) || !CoordText.TryNum(y.Text, out v[1])) return false;
        if (!CoordText.TryNum(z.Text, out v[2])) v[2] = 0;
        return true;
    }

    // ----- Mô hình chuẩn tham chiếu (tối đa 1) -----

    private void CbbRef_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_filling || CbbRef.SelectedItem is not CoordModelRow r)
            return;
        var doc = CoordFrameService.Instance.Doc.Clone();
        if (doc.Ref == r.Id)
            return;
        doc.Ref = r.Id;
        if (Commit(doc))
            Status($"Mô hình chuẩn: {r.Name}", false);
    }

    // ----- Vị trí mô hình -----

    /// <summary>
    /// Số trong ô được hiểu theo phương DỰ ÁN, giống cách Revit hiện Offset trong Project
    /// Base Point. Số nào còn y nguyên giá trị đang hiện thì giữ số đã lưu, số nào gõ lại
    /// thì đổi về phương thế giới (VecFromProj).
    /// </summary>
    private void BtnPlaceApply_Click(object sender, RoutedEventArgs e)
    {
        var r = Selected;
        if (r == null)
        {
            Status("Chọn 1 mô hình trong bảng.", true);
            return;
        }
        if (!Num(TxtDx, out double dx, "Dời X") || !Num(TxtDy, out double dy, "Dời Y")
            || !Num(TxtDz, out double dz, "Dời Z") || !Num(TxtRot, out double rot, "Xoay"))
            return;
        // Ô hiện theo phương dự án nên so theo phương dự án. Cao độ và Xoay không đổi theo Bắc.
        var shown = VecToProj(r.P.Dx, r.P.Dy);
        dx = Keep(TxtDx, dx, shown.x, v => CoordText.F(v, 3));
        dy = Keep(TxtDy, dy, shown.y, v => CoordText.F(v, 3));
        var gv = VecFromProj(dx, dy);
        dx = gv.x; dy = gv.y;
        dz = Keep(TxtDz, dz, r.P.Dz, v => CoordText.F(v, 3));
        rot = Keep(TxtRot, rot, r.P.Rot, Ang);
        var p = new CoordPlacement { Mode = "manual", Dx = dx, Dy = dy, Dz = dz, Rot = rot };
        if (p.IsIdentity)
            p.Mode = "file";
        SetPlacement(r, p, "Đã đặt lại mô hình theo số đã nhập.");
    }

    private void BtnPlaceFile_Click(object sender, RoutedEventArgs e)
    {
        var r = Selected;
        if (r == null) { Status("Chọn 1 mô hình trong bảng.", true); return; }
        SetPlacement(r, new CoordPlacement { Mode = "file" }, "Mô hình nằm theo toạ độ trong file.", false);
    }

    private async void BtnPlaceMap_Click(object sender, RoutedEventArgs e)
        => await SuggestAsync("map", "Đã đặt theo hệ toạ độ quốc gia.");

    private async void BtnPlaceCenter_Click(object sender, RoutedEventArgs e)
        => await SuggestAsync("center", "Đã đặt tâm trùng tâm mô hình chuẩn.");

    private async Task SuggestAsync(string kind, string done)
    {
        var r = Selected;
        if (r == null) { Status("Chọn 1 mô hình trong bảng.", true); return; }
        var sr = await CoordBridge.SuggestAsync(r.Id, kind);
        if (!sr.Ok || sr.Placement == null)
        {
            Status(sr.Reason ?? "Không đặt được.", true);
            return;
        }
        SetPlacement(r, sr.Placement, sr.Warn ?? done, sr.Warn != null);
    }

    // Mặc định trục khớp VỊ TRÍ = cặp mà Project Base Point đã trùng, để bấm vào là khớp đúng cái đó.
    private void FillAxes(List<CoordModelRow> rows, CoordFrameDoc doc)
    {
        var names = rows.SelectMany(r => r.GridNames ?? new()).Select(n => (n ?? "").Trim()).Where(n => n != "")
            .GroupBy(CoordText.AxisKey).Select(g => g.First()).ToList();
        names.Sort(CoordText.AxisCompare);
        string? prefer1 = CbbAx1.SelectedItem as string, prefer2 = CbbAx2.SelectedItem as string;
        var pa = doc.PbpAxes is { Count: 2 } f ? f : null;
        string? a1 = Match(prefer1) ?? Match(pa?[0]) ?? Match("1")
            ?? names.FirstOrDefault(n => n.Length > 0 && char.IsDigit(n[0])) ?? names.FirstOrDefault();
        string? a2 = Match(prefer2) ?? Match(pa?[1]) ?? Match("A")
            ?? names.FirstOrDefault(n => !(n.Length > 0 && char.IsDigit(n[0])) && n != a1)
            ?? names.FirstOrDefault(n => n != a1);
        CbbAx1.ItemsSource = names;
        CbbAx2.ItemsSource = names.ToList();
        CbbAx1.SelectedItem = a1;
        CbbAx2.SelectedItem = a2;
        string? Match(string? n) => n == null ? null : names.FirstOrDefault(x => CoordText.AxisKey(x) == CoordText.AxisKey(n));
    }

    private async void BtnPlacePbp_Click(object sender, RoutedEventArgs e)
    {
        var r = Selected;
        if (r == null) { Status("Chọn 1 mô hình trong bảng.", true); return; }
        // Mô hình vừa chọn xong mà chưa nạp xong thông số là CbbAx còn rỗng: nạp lại.
        if (CbbAx1.Items.Count == 0)
        {
            _selectModelId = r.Id;
            await RefreshAsync();
            if (_closed) return;
            r = Selected;
            if (r == null) { Status("Chọn 1 mô hình trong bảng.", true); return; }
            if (CbbAx1.Items.Count == 0)
            {
                Status("Các mô hình đang mở không có lưới trục trong file IFC. Xuất lại IFC có lưới trục (Grid), hoặc dùng Khớp 2 điểm.", true);
                return;
            }
        }

        var a1 = CbbAx1.SelectedItem as string;
        var a2 = CbbAx2.SelectedItem as string;
        if (string.IsNullOrWhiteSpace(a1) || string.IsNullOrWhiteSpace(a2))
        {
            Status("Chọn 2 trục giao nhau tại Project Base Point (vd 1 và A).", true);
            return;
        }
        if (CoordText.AxisKey(a1) == CoordText.AxisKey(a2))
        {
            Status("Chọn 2 trục khác nhau.", true);
            return;
        }
        var res = await CoordBridge.SolveAsync(new { mode = "pbp", modelId = r.Id, axes = new[] { a1, a2 } });
        if (_closed) return;
        if (!res.Ok || res.Placement == null)
        {
            TxtPbpSolve.Text = "";
            _pbpModelId = null;
            Status(res.Reason ?? "Không khớp được.", true);
            return;
        }
        string refName = string.IsNullOrWhiteSpace(res.RefName) ? "mô hình chuẩn" : $"\"{res.RefName}\"";
        var rep = res.Report;
        string done = $"Giao trục {a1} x {a2} đã trùng mô hình {refName}"
                      + (rep != null ? $": dời {CoordText.F(rep.Move, 3)} m, {(Math.Abs(rep.Rot) < 1e-9 ? "không xoay" : "xoay " + Ang(rep.Rot) + " độ")}, cao độ giữ nguyên."
                                     : ".");
        // The bridge may have used another model as the reference; the message says why the
        // reference model was not used.
        if (!res.RefIsMain)
            done += r.Id == CoordFrameService.Instance.Doc.Ref
                ? $" Mô hình này đang là mô hình chuẩn nên lấy mô hình {refName} làm mốc."
                : $" Mô hình chuẩn không có đủ 2 trục này nên lấy mô hình {refName} làm mốc.";
        if (!string.IsNullOrEmpty(res.Warn) && !BTMessage.Confirm(res.Warn + "\n\nVẫn khớp?", "Khớp Project Base Point", this, MessageInfo.Warning))
        {
            TxtPbpSolve.Text = "";
            return;
        }
        var doc = CoordFrameService.Instance.Doc.Clone();
        doc.Models[r.Id] = res.Placement;
        // The matched axis pair is remembered as the default for later fits and north setup.
        doc.PbpAxes = new() { a1.Trim(), a2.Trim() };
        _selectModelId = r.Id;
        if (Commit(doc))
        {
            TxtPbpSolve.Text = done;
            _pbpModelId = r.Id;
            Status($"Đã đặt Project Base Point của \"{r.Name}\" trùng mô hình {refName}.", false);
        }
    }

    private void SetPlacement(CoordModelRow r, CoordPlacement p, string done, bool warn = false)
    {
        var doc = CoordFrameService.Instance.Doc.Clone();
        doc.Models[r.Id] = p;
        _selectModelId = r.Id;
        if (Commit(doc))
            Status(done, warn);
    }

    // ----- Khớp 2 điểm -----

    private void CbbDst_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged fires during XAML loading, before this control exists, so the handler
        // exits early then.
        if (TxtDstHead == null)
            return;
        TxtDstHead.Text = CbbDst.SelectedIndex == 1 ? "Chỗ đúng (Bắc N, Đông E)" : "Chỗ đúng (X, Y dự án)";
        // Changing the target kind changes what the boxes mean (project X, Y or N, E), so old
        // values and picks are cleared.
        TxtT1A.Text = TxtT1B.Text = TxtT2A.Text = TxtT2B.Text = "";
        _dstSrc[0] = _dstSrc[1] = null;
    }

    // ----- Bấm điểm -----

    private void BtnPickF1_Click(object sender, RoutedEventArgs e) { if (CheckModel()) StartPick("f1", "A1"); }
    private void BtnPickF2_Click(object sender, RoutedEventArgs e) { if (CheckModel()) StartPick("f2", "A2"); }
    private void BtnPickT1_Click(object sender, RoutedEventArgs e) => StartPick("t1", "B1");
    private void BtnPickT2_Click(object sender, RoutedEventArgs e) => StartPick("t2", "B2");

    private bool CheckModel()
    {
        if (Selected == null)
        {
            Status("Chọn mô hình cần khớp trong bảng trước.", true);
            return false;
        }
        return true;
    }

    private async void BtnFixSolve_Click(object sender, RoutedEventArgs e)
    {
        var r = Selected;
        if (r == null)
        {
            Status("Chọn mô hình cần khớp trong bảng.", true);
            return;
        }
        var f1 = SrcPoint(0, TxtF1X, TxtF1Y);
        var f2 = SrcPoint(1, TxtF2X, TxtF2Y);
        if (f1 == null || f2 == null)
        {
            Status("Bấm đủ 2 điểm trên mô hình cần khớp.", true);
            return;
        }
        bool geo = CbbDst.SelectedIndex == 1;
        if (!Num(TxtT1A, out double av, geo ? "Bắc (N) điểm đúng 1" : "X điểm đúng 1")
            || !Num(TxtT1B, out double bv, geo ? "Đông (E) điểm đúng 1" : "Y điểm đúng 1")
            || !Num(TxtT2A, out double cv, geo ? "Bắc (N) điểm đúng 2" : "X điểm đúng 2")
            || !Num(TxtT2B, out double ev, geo ? "Đông (E) điểm đúng 2" : "Y điểm đúng 2"))
            return;
        double[]? d1 = geo ? null : DstPoint(0, av, bv, TxtT1A, TxtT1B);
        double[]? d2 = geo ? null : DstPoint(1, cv, ev, TxtT2A, TxtT2B);

        var res = await CoordBridge.SolveAsync(geo
            ? new { mode = "model", modelId = r.Id, f1, f2, dstMode = "geo", d1 = new { N = av, E = bv }, d2 = new { N = cv, E = ev } }
            : (object)new { mode = "model", modelId = r.Id, f1, f2, dstMode = "project", d1 = new[] { d1![0], d1[1] }, d2 = new[] { d2![0], d2[1] } });
        if (!res.Ok || res.Placement == null)
        {
            Status(res.Reason ?? "Không khớp được.", true);
            return;
        }
        string report = res.Report == null ? ""
            : $"Xoay {Ang(res.Report.Rot)} độ, dời {CoordText.F(res.Report.Move, 3)} m. Chiều dài 2 điểm trên mô hình {CoordText.F(res.Report.LenModel, 3)} m, chỗ đúng {CoordText.F(res.Report.LenTarget, 3)} m, chênh {CoordText.F(res.Report.Diff * 1000, 0)} mm.";
        if (res.Report is { Warn: true } && !BTMessage.Confirm(report + "\n\nChênh lệch lớn: có thể bấm nhầm điểm hoặc gõ sai số. Vẫn khớp?", "Khớp 2 điểm", this, MessageInfo.Warning))
        {
            TxtFixSolve.Text = report;
            return;
        }
        TxtFixSolve.Text = report;
        // The source points are cleared only after a fit is accepted, so a declined warning keeps
        // them for another try.
        _fixSrc[0] = _fixSrc[1] = null;
        TxtF1X.Text = TxtF1Y.Text = TxtF2X.Text = TxtF2Y.Text = "";
        SetPlacement(r, res.Placement, "Đã khớp mô hình theo 2 điểm.");
    }

    // Toạ độ đang trong ô thì giữ, đã đổi mới giải tiếp (giống cách Dynamo).
    private double[]? SrcPoint(int i, TextBox x, TextBox y)
    {
        if (!CoordText.TryNum(x.Text, out double a) || !CoordText.TryNum(y.Text, out double b)) return null;
        var picked = _fixSrc[i];
        if (picked != null)
        {
            var pr = ToProj(picked); // giữ nguyên cao độ
            if (x.Text.Trim() == CoordText.F(pr[0], 3) && y.Text.Trim() == CoordText.F(pr[1], 3))
                return (double[])picked.Clone();
            // An edited source point keeps the picked height; a point that was only typed gets
            // height 0.
            return FromProj(new[] { a, b, pr[2] });
        }
        return FromProj(new[] { a, b, 0d });
    }

    private async void StartPick(string tag, string label)
    {
        _pickTag = tag;
        BtnView.Content = "Xem toạ độ";
        Status(tag is "f1" or "f2" ? $"Bấm điểm trên mô hình \"{Selected?.Name}\" trong vùng 3D (bám đỉnh khi gần góc). Esc để thôi."
               : tag is "t1" or "t2" ? "Bấm chỗ đúng trên mô hình khác trong vùng 3D. Esc để thôi."
               : "Bấm điểm trong vùng 3D (bám đỉnh khi gần góc). Esc để thôi.");
        await CoordBridge.PickAsync(label, tag, true);
    }

    private async void BtnView_Click(object sender, RoutedEventArgs e)
    {
        if (_pickTag == "view")
        {
            await CoordBridge.StopPickAsync();
            return;
        }
        _pickTag = "view";
        BtnView.Content = "Thôi xem";
        Status("Rê chuột trong vùng 3D để xem toạ độ, bấm để ghi lại. Esc để thôi.");
        await CoordBridge.PickAsync("", "view", false);
    }

    private static void SetXyz(TextBox x, TextBox y, TextBox z, CoordPick pk)
    {
        var pr = ToProj(pk.Shared);
        x.Text = CoordText.F(pr[0], 3);
        y.Text = CoordText.F(pr[1], 3);
        z.Text = CoordText.F(pr[2], 3); // 3 số thập phân, đủ khớp khi dán sang ô của mô hình khác
    }

    /// <summary>Điểm vừa bấm trên 3D: ghi vào ô của lần bấm (g/f/t) và giữ điểm chính xác.</summary>
    private void OnPicked(CoordPick p)
    {
        if (_closed)
            return;
        _lastPick = p;
        TxtPick.Text = p.Describe();
        int i = p.Tag.EndsWith("2") ? 1 : 0;
        switch (p.Tag)
        {
            case "g1" or "g2":
                SetXyz(i == 0 ? TxtG1X : TxtG2X, i == 0 ? TxtG1Y : TxtG2Y, i == 0 ? TxtG1Z : TxtG2Z, p);
                _geoSrc[i] = (double[])p.Shared.Clone();
                break;
            case "f1" or "f2":
            {
                var pr = ToProj(p.Shared);
                (i == 0 ? TxtF1X : TxtF2X).Text = CoordText.F(pr[0], 3);
                (i == 0 ? TxtF1Y : TxtF2Y).Text = CoordText.F(pr[1], 3);
                _fixSrc[i] = (double[])p.Shared.Clone();
                break;
            }
            case "t1" or "t2":
            {
                TextBox a = i == 0 ? TxtT1A : TxtT2A, b = i == 0 ? TxtT1B : TxtT2B;
                if (CbbDst.SelectedIndex == 1)
                {
                    // Chỗ đúng theo Bắc/Đông: cần hệ quốc gia của dự án.
                    if (p.N == null || p.E == null) { Status("Dự án chưa khai hệ toạ độ quốc gia, chưa có Bắc, Đông của điểm.", true); return; }
                    a.Text = CoordText.F(p.N.Value, 3);
                    b.Text = CoordText.F(p.E.Value, 3);
                    _dstSrc[i] = null;
                }
                else
                {
                    var pr = ToProj(p.Shared);
                    a.Text = CoordText.F(pr[0], 3);
                    b.Text = CoordText.F(pr[1], 3);
                    _dstSrc[i] = (double[])p.Shared.Clone();
                }
                break;
            }
            default:
                return;
        }
        Status("Đã lấy điểm " + (p.Label != "" ? p.Label : p.Tag) + (p.Snapped ? " (bám đỉnh)." : "."));
    }

    private void OnPickEnded(string tag, bool cancelled)
    {
        if (_closed)
            return;
        // The pick state resets only for the pick this window started or for view mode, so a stale
        // end event from an older pick does not cancel the current one.
        if (tag == "view" || tag == _pickTag)
        {
            _pickTag = null;
            BtnView.Content = "Xem toạ độ";
            if (cancelled)
                Status("Đã thôi bấm điểm.");
        }
    }

    private void BtnCopy_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(TxtPick.Text))
        {
            Status("Chưa có toạ độ nào. Bấm Xem toạ độ rồi bấm điểm trong vùng 3D.");
            return;
        }
        try { Clipboard.SetText(TxtPick.Text); Status("Đã copy toạ độ."); }
        catch (Exception ex) { Status("Không copy được: " + ex.Message, true); }
    }

    private bool Commit(CoordFrameDoc doc)
    {
        // Không ghi được thì báo trên thanh trạng thái.
        if (CoordFrameService.Instance.Commit(doc, true, out string? err))
            return true;
        Status(err ?? "Không ghi được.", true);
        return false;
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    // Esc đóng cửa sổ, trừ khi đang chọn trong ô xổ;
    // đang bấm điểm thì Esc là dừng bấm điểm.
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Esc is left to an open drop-down or its item so it closes the list instead of the
        // window.
        if (Keyboard.FocusedElement is ComboBoxItem
            || Keyboard.FocusedElement is ComboBox { IsDropDownOpen: true })
            return;
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            if (_pickTag != null) _ = CoordBridge.StopPickAsync();
            else Close();
        }
    }
}
