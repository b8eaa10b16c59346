/*
 * A single-instance WPF window whose constructor binds its observable collections to the grids,
 * and whose static entry points open or re-activate the one open window before running an action.
 * AfterLoad holds those actions in _afterLoad until Window_Loaded has subscribed to TerrainService
 * and CoordFrameService events and filled the tables; Window_Closed reverses the subscriptions and
 * releases _open. The shore-level rows get strut, waler and bracket type lists from the type
 * library, and the kingpost section combo follows a chosen kingpost type when one is still in the
 * library. The wall Apply, Delete and task buttons edit a clone of the terrain document, commit
 * it, then reload the wall table.
 */
using GalvoFen.Anim4D;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GalvoFen.Coord;
using GalvoFen.Types;

namespace GalvoFen.Terrain;

/// <summary>Cửa sổ Địa hình: khung, mở cửa sổ (một bản), đăng ký tin dịch vụ, các bảng.</summary>
public partial class TerrainWIN : Window
{
    /// <summary>
    /// Row sources for the window's tables; the constructor assigns most of them as a grid's
    /// ItemsSource, so adding, removing or replacing items is enough to refresh the grid.
    /// </summary>
    private readonly ObservableCollection<TerrainPitRow> _pits = new();
    private readonly ObservableCollection<TerrainAreaRow> _areas = new();
    private readonly ObservableCollection<TerrainHoleVM> _holes = new();
    private readonly ObservableCollection<TerrainLayerRow> _layers = new();
    private readonly ObservableCollection<TerrainCadLayerRow> _cadRows = new();
    private readonly ObservableCollection<TerrainDigPitRow> _digPits = new();
    private readonly ObservableCollection<TerrainDigStageRow> _digStages = new();
    private readonly ObservableCollection<TerrainDigStageVolume> _digVols = new();
    /// <summary>
    /// Plain list rather than observable, so nothing bound to it is notified when it changes.
    /// </summary>
    private readonly List<TerrainDigGate> _digGates = new();
    private readonly ObservableCollection<TerrainOption> _digGateOpts = new();
    private readonly ObservableCollection<TerrainOption> _digSteps = new();
    private int _digStep = 1;
    private readonly ObservableCollection<TerrainEdgeRow> _edges = new();
    private readonly ObservableCollection<TerrainShoreRow> _shoreRows = new();
    private readonly ObservableCollection<TerrainShoreLevelRow> _shoreLevels = new();
    private readonly ObservableCollection<TerrainShoreAxRow> _shoreAx = new();
    private readonly ObservableCollection<TerrainShoreMemRow> _shoreMem = new();
    private readonly ObservableCollection<TerrainShoreKpRow> _shoreKp = new();
    private readonly ObservableCollection<TerrainShoreWalRow> _shoreWal = new();
    private readonly ObservableCollection<TerrainShoreOptRow> _shoreOpts = new();
    private readonly ObservableCollection<TerrainShoreQtyRow> _shoreQty = new();
    private readonly ObservableCollection<TerrainShoreClashRow> _shoreClash = new();
    /// <summary>
    /// Current shore step; the constructor also calls ShowShoreStep(1) so the visible step matches
    /// this start value.
    /// </summary>
    private int _shoreStep = 1;
    private readonly ObservableCollection<TerrainWallRow> _wallRows = new();
    /// <summary>Họ loại → Id loại đang chọn cho tuyến/hố (chưa áp dụng).</summary>
    private readonly Dictionary<string, string> _wallType = new();
    /// <summary>
    /// Same shape as _wallType, kept separately for pits.
    /// </summary>
    private readonly Dictionary<string, string> _pitType = new();
    /// <summary>Dấu danh sách loại đã đổ vào từng combo, để khỏi đổ lại khi không đổi.</summary>
    private readonly Dictionary<ComboBox, string> _typeSig = new();
    private readonly ObservableCollection<TerrainVolRow> _vols = new();
    /// <summary>
    /// Starts true, so the volume table counts as stale until it is first filled.
    /// </summary>
    private bool _volDirty = true;
    private string _pendingName = "";
    private string _pendingCs = "geo";
    /// <summary>
    /// Both shown factors start at 0.95.
    /// </summary>
    private double _fillKShown = 0.95, _gradeKShown = 0.95;
    /// <summary>
    /// Multicast delegate of actions queued by AfterLoad before the window has loaded;
    /// Window_Loaded runs it once and then clears it.
    /// </summary>
    private Action? _afterLoad;

    /// <summary>Lớp đất cho cột Lớp của bảng hố khoan (Key = Id lớp).</summary>
    public ObservableCollection<TerrainChoice> LayerChoices { get; } = new();

    /// <summary>
    /// Null when nothing is selected or the selected item is not a shore row.
    /// </summary>
    private TerrainShoreRow? SelectedShore => GridShore.SelectedItem as TerrainShoreRow;

    public TerrainWIN()
    {
        InitializeComponent();
        GridPits.ItemsSource = _pits;
        GridAreas.ItemsSource = _areas;
        GridHoles.ItemsSource = _holes;
        GridLayers.ItemsSource = _layers;
        GridCad.ItemsSource = _cadRows;
        GridShore.ItemsSource = _shoreRows;
        // Level and time grids share one collection, so an edit to a level row appears in both.
        GridShoreLv.ItemsSource = _shoreLevels;
        GridShoreTime.ItemsSource = _shoreLevels;
        GridShoreAx.ItemsSource = _shoreAx;
        GridShoreMem.ItemsSource = _shoreMem;
        GridShoreKp.ItemsSource = _shoreKp;
        GridShoreWal.ItemsSource = _shoreWal;
        GridShoreOpt.ItemsSource = _shoreOpts;
        GridShoreQty.ItemsSource = _shoreQty;
        GridShoreClash.ItemsSource = _shoreClash;
        GridVol.ItemsSource = _vols;
        PanelImport.Visibility = Visibility.Collapsed;
        InitDig();
        InitWalls();
        InitTypes();
        ShowShoreStep(1);
        // Reuses bounds saved by Window_Closed; Manual startup location is needed or WPF would
        // reposition the window and ignore Left and Top.
        if (_lastBounds is Rect b)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = b.Left; Top = b.Top; Width = b.Width; Height = b.Height;
        }
    }

    /// <summary>Mở (hoặc đưa lên) cửa sổ Địa hình — chỉ một bản.</summary>
    public static TerrainWIN ShowFor(Window? owner)
    {
        // An instance is reused only while _closed is false, which Window_Closed sets, so a closed
        // window is never shown again and a new one is built instead.
        if (_open is { _closed: false } w)
        {
            // Untucks and restores a minimized window before Activate, so it actually comes to the
            // front.
            if (w._tucked) w.Untuck();
            if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;
            w.Activate();
            return w;
        }
        w = new TerrainWIN();
        // Owner is set only to a visible window; otherwise the window is centred on screen.
        if (owner != null && owner.IsVisible) w.Owner = owner;
        else w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Recorded as the open instance so later calls to ShowFor return this window.
        _open = w;
        w.Show();
        return w;
    }

    /// <summary>Mở ở tab Tường chắn.</summary>
    public static void ShowWalls(Window? owner) => ShowFor(owner).AfterLoad(w => w.Tabs.SelectedItem = w.TabWall);

    /// <summary>Mở ở tab Hệ chống, chọn hố <paramref name="pitId"/> và bước <paramref name="step"/>.</summary>
    public static void ShowShore(Window? owner, string? pitId, int step) => ShowFor(owner).AfterLoad(w =>
    {
        w.Tabs.SelectedItem = w.TabShore;
        // With a null pit id the shore tab keeps whatever it already shows and only the step
        // changes.
        if (pitId != null) w.ReloadShore(TerrainService.Instance.Doc, pitId);
        w.ShowShoreStep(step);
    });

    /// <summary>
    /// Runs the action at once if the window is loaded, otherwise appends it to _afterLoad;
    /// returning this allows chaining after ShowFor. Example: ShowWalls on a brand-new window
    /// queues the tab switch, and Window_Loaded performs it after FillAll.
    /// </summary>
    private TerrainWIN AfterLoad(Action<TerrainWIN> a)
    {
        if (IsLoaded) a(this);
        else _afterLoad += () => a(this);
        return this;
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        var svc = TerrainService.Instance;
        // Every subscription here is removed in Window_Closed; the services would otherwise keep
        // the closed window referenced and keep calling its handlers.
        svc.Built += OnBuilt;
        svc.PitDrawn += OnPitDrawn;
        svc.PolyEdited += OnPolyEdited;
        svc.DrawEnded += OnDrawEnded;
        svc.ProjectChanged += OnProjectChanged;
        CoordFrameService.Instance.Changed += OnCoordChanged;
        // Tables are filled before queued actions run, so actions such as ReloadShore act on
        // filled tables.
        FillAll(null);
        var a = _afterLoad;
        // Cleared before invoking, so each queued action runs exactly once.
        _afterLoad = null;
        a?.Invoke();
        // Awaited last, after queued actions have run.
        await RefreshModelExtentAsync();
    }

    private void Window_Closed(object sender, EventArgs e)
    {
        // Set first so pending dispatcher work and ShowFor see the window as closed.
        _closed = true;
        // Bounds are not saved while minimized.
        if (WindowState != WindowState.Minimized) _lastBounds = new Rect(Left, Top, ActualWidth, ActualHeight);
        var svc = TerrainService.Instance;
        svc.Built -= OnBuilt;
        svc.PitDrawn -= OnPitDrawn;
        svc.PolyEdited -= OnPolyEdited;
        svc.DrawEnded -= OnDrawEnded;
        svc.ProjectChanged -= OnProjectChanged;
        CoordFrameService.Instance.Changed -= OnCoordChanged;
        // Fire-and-forget cancel of a drawing still in progress.
        if (_drawTag != null) _ = TerrainBridge.CancelDrawAsync();
        if (_kind == "cad") _ = TerrainBridge.CadClearAsync();
        // Releases the slot only if it still points at this window, so a newer instance stays
        // registered.
        if (ReferenceEquals(_open, this)) _open = null;
    }

    // ---- Hệ chống: loại thanh, kingpost ----

    /// <summary>Dòng tầng chống kèm danh mục loại thanh chống, dầm biên, ke hiện có.</summary>
    private TerrainShoreLevelRow NewShoreRow(TerrainShoreLevel l)
    {
        var r = new TerrainShoreLevelRow(l);
        SetShoreTypes(r, TypeService.Instance.All);
        return r;
    }

    private static void SetShoreTypes(TerrainShoreLevelRow r, IReadOnlyList<TypeDef> all)
    {
        // Options come from library types of one family, with the type Id as key and its Name as
        // label.
        List<TerrainOption> Of(string fam) => all.Where(t => t.Family == fam).Select(t => new TerrainOption(t.Id, t.Name)).ToList();
        r.SetTypeLists(Of(ShoringFamilies.Strut), Of(ShoringFamilies.Waler), Of(ShoringFamilies.Brk));
        r.EnsureTypes(all);
    }

    /// <summary>Thư viện loại vừa đổi: đổ lại danh mục loại ở bảng tầng chống và loại kingpost.</summary>
    private void RefreshShoreTypes()
    {
        var all = TypeService.Instance.All;
        foreach (var r in _shoreLevels) SetShoreTypes(r, all);
        // A chosen kingpost type that is gone from the library or is no longer of the kingpost
        // family is dropped, and the combo falls back to the stored section.
        if (_shKpType != null && TypeService.Instance.Get(_shKpType) is not { Family: FKp }) _shKpType = null;
        ShowShKpType();
    }

    /// <summary>Loại kingpost của hệ chống: Id đã gán nếu còn trong thư viện, không thì null (theo tiết diện).</summary>
    private static string? KpTypeOf(TerrainShoring d)
        => d.KpTypeId != null && TypeService.Instance.Get(d.KpTypeId) is { Family: FKp } ? d.KpTypeId : null;

    /// <summary>Có loại kingpost: tiết diện theo loại, khoá ô chọn; không: theo tiết diện đã lưu.</summary>
    private void ShowShKpType()
    {
        // The flag is raised around the programmatic selection and reset in finally even if
        // setting the selection throws.
        _shKpFilling = true;
        try
        {
            var t = _shKpType == null ? null : TypeService.Instance.Get(_shKpType);
            if (t is { Family: FKp })
            {
                // The section comes from the type's values, and the combo is disabled so it cannot
                // diverge from the type.
                CbbShKpSec.SelectedItem = ShoringFamilies.SecOf(FKp, t.Values).Sec;
                CbbShKpSec.IsEnabled = false;
                CbbShKpSec.ToolTip = "Theo loại kingpost \"" + t.Name + "\"";
            }
            else
            {
                // Without a type the selected pit's stored kingpost section is shown, or "H400"
                // when there is none.
                CbbShKpSec.SelectedItem = SelectedShore?.Pit.Shoring?.KpSec ?? "H400";
                CbbShKpSec.IsEnabled = true;
                CbbShKpSec.ToolTip = null;
            }
        }
        finally { _shKpFilling = false; }
    }

    // ---- Tường chắn ----

    /// <summary>Thông tin dựng của tuyến đang chọn.</summary>
    private void UpdateWallInfo()
    {
        var row = SelectedWall;
        var i = row?.Info;
        // No selected row or no build info clears the text.
        if (row == null || i == null) { TxtWallInfo.Text = ""; return; }
        // Length first, then the quantity text only when it is non-empty, then whether the line is
        // closed; each warning follows on its own line.
        var s = "Dài " + CoordText.F(i.Len, 1) + " m" + (row.QtyText.Length > 0 ? ", " + row.QtyText : "") + (i.Closed ? ", khép kín." : ".");
        if (i.Warnings.Count > 0) s += "\n" + string.Join("\n", i.Warnings);
        TxtWallInfo.Text = s;
    }

    /// <summary>Tuyến vừa vẽ/sửa trên mặt bằng 2D: nạp lại bảng, chọn tuyến đó.</summary>
    private void OnWallSketchChanged(string? wallId, string? kind, string state)
    {
        // Cancelled sketches and events arriving after close are ignored.
        if (_closed || state == "cancel") return;
        Dispatcher.BeginInvoke(() =>
        {
            // Rechecks _closed because the window can close before the queued reload runs.
            if (!_closed) ReloadWalls(TerrainService.Instance.Doc, wallId);
        });
    }

    private void BtnWallApply_Click(object sender, RoutedEventArgs e)
    {
        var row = SelectedWall;
        if (row == null) { Status("Chọn 1 tuyến trong bảng.", true); return; }
        var kind = WallKindKey;
        // Sheet piles cover both larsen kinds, the FDw kind is the diaphragm wall, and every other
        // kind is treated as a pile wall.
        bool sheet = kind is "larsen" or "larsenC", dw = kind == FDw, pw = !sheet && !dw;
        double? sheetLen = null, sheetUp = null, pwGap = null, pwRow = null, pwLen = null;
        double? dwDepth = null, dwLen = null, dwArm = null, dwMax = null, lead = null, start = null, rigs = null;
        // Only the active kind's fields are validated; the first invalid field stops Apply before
        // the document is cloned, so nothing changes.
        if (sheet && (!OptNum(TxtWallSheetLen, "dài cây cừ", 1, 40, "m", 1, out sheetLen)
                      || !OptNum(TxtWallSheetUp, "cừ nhô khỏi mặt đất", 0, 3, "m", 1, out sheetUp))) return;
        if (pw && (!OptNum(TxtWallPwGap, "khe giữa 2 cọc", 0, 3000, "mm", 1, out pwGap)
                   || !OptNum(TxtWallPwRow, "tim 2 hàng cọc", 0, 3000, "mm", 1, out pwRow)
                   || !OptNum(TxtWallPwLen, "dài cọc", 1, 40, "m", 1, out pwLen))) return;
        if (dw && (!OptNum(TxtWallDwDepth, "sâu tường vây", 2, 80, "m", 1, out dwDepth)
                   || !OptNum(TxtWallDwLen, "dài panel điển hình", 1, 15, "m", 1, out dwLen)
                   || !OptNum(TxtWallDwArm, "cánh panel góc", 0.5, 10, "m", 1, out dwArm)
                   || !OptNum(TxtWallDwMax, "dài panel tối đa", 1, 30, "m", 1, out dwMax)
                   || !OptNum(TxtWallDwLead, "số panel khoá mỗi đợt", 1, 20, "panel", 1, out lead)
                   || !OptNum(TxtWallDwStart, "góc của panel số 1", 1, 9999, "(đếm từ 1)", 1, out start)
                   || !OptNum(TxtWallDwRigs, "số máy đào", 1, 8, "máy", 1, out rigs))) return;
        // Edits go to a clone; if Commit fails the live document is untouched.
        var doc = TerrainService.Instance.Doc.Clone();
        var w = doc.Walls.FirstOrDefault(x => x.Id == row.Wall.Id);
        if (w == null) { Status("Tuyến không còn trong dự án.", true); return; }
        // A blank name keeps the current name.
        w.Name = string.IsNullOrWhiteSpace(TxtWallName.Text) ? w.Name : TxtWallName.Text.Trim();
        w.Kind = kind;
        w.Flip = ChkWallFlip.IsChecked == true;
        // A protrusion of 0 is stored as null, and SheetBack is "in" only for larsenC with "in"
        // selected.
        if (sheet) { w.SheetLen = sheetLen; w.SheetUp = sheetUp > 0 ? sheetUp : null; w.SheetBack = kind == "larsenC" && CbbWallBack.SelectedValue as string == "in" ? "in" : null; }
        // Millimetres to metres, e.g. a 500 mm gap becomes 0.5; empty inputs stay null through the
        // lifted division.
        if (pw) { w.PwGap = pwGap / 1000; w.PwRow = pwRow / 1000; w.PwLen = pwLen; }
        if (dw)
        {
            w.DwDepth = dwDepth; w.DwLen = dwLen; w.DwArm = dwArm; w.DwMax = dwMax;
            w.DwBites = CbbWallDwBites.SelectedValue as string == "3" ? 3 : null;
            var order = CbbWallDwOrder.SelectedValue as string;
            w.DwOrder = order is null or "alt" ? null : order;
            // Lead, start and rigs are rounded and their defaults (2, 1, 1) stored as null; e.g.
            // lead 3.4 gives 3, and 2.5 rounds to even 2 and is stored as null.
            w.DwLead = lead is { } ld && Math.Round(ld) != 2 ? (int)Math.Round(ld) : null;
            w.DwStart = start is { } st && Math.Round(st) != 1 ? (int)Math.Round(st) : null;
            w.DwRev = ChkWallDwRev.IsChecked == true ? true : null;
            w.DwSeq = string.IsNullOrWhiteSpace(TxtWallDwSeq.Text) ? null : TxtWallDwSeq.Text.Trim();
            w.DwRigs = rigs is { } rg && Math.Round(rg) != 1 ? (int)Math.Round(rg) : null;
        }
        (w.SheetTaskRef, w.SheetTaskName, w.SheetStart, w.SheetFinish) = (_wallTaskIn?.Ref, _wallTaskIn?.Name, _wallTaskIn?.Start, _wallTaskIn?.Finish);
        // A diaphragm wall never keeps a removal task; the fields are cleared.
        var wo = dw ? null : _wallTaskOut;
        (w.SheetOutRef, w.SheetOutName, w.SheetOutStart, w.SheetOutFinish) = (wo?.Ref, wo?.Name, wo?.Start, wo?.Finish);
        // The type changes prepared here are finished by EndTypes only after Commit succeeds.
        var types = BeginWallTypes(w, kind);
        if (!Commit(doc)) return;
        EndTypes(types);
        // Reloads from the committed document and reselects the edited line by Id.
        ReloadWalls(TerrainService.Instance.Doc, w.Id);
    }

    private void BtnWallDel_Click(object sender, RoutedEventArgs e)
    {
        var row = SelectedWall;
        if (row == null) { Status("Chọn 1 tuyến trong bảng.", true); return; }
        if (!BTMessage.Confirm("Xoá tuyến \"" + row.Wall.Name + "\"?", "Địa hình", this)) return;
        var doc = TerrainService.Instance.Doc.Clone();
        doc.Walls.RemoveAll(x => x.Id == row.Wall.Id);
        // After deletion the table reloads with no line selected.
        if (Commit(doc)) ReloadWalls(TerrainService.Instance.Doc, null);
    }

    private void BtnWallTaskIn_Click(object sender, RoutedEventArgs e) => PickWallTask(false);
    private void BtnWallTaskOut_Click(object sender, RoutedEventArgs e) => PickWallTask(true);
    /// <summary>
    /// Clearing only changes the pending task; Apply writes it.
    /// </summary>
    private void BtnWallTaskInOff_Click(object sender, RoutedEventArgs e) { _wallTaskIn = null; ShowWallTasks(); }
    private void BtnWallTaskOutOff_Click(object sender, RoutedEventArgs e) { _wallTaskOut = null; ShowWallTasks(); }

    /// <summary>Gắn công tác đóng (hoặc nhổ, phá) cho tuyến; ghi khi bấm Áp dụng.</summary>
    private void PickWallTask(bool removal)
    {
        if (SelectedWall == null) { Status("Chọn 1 tuyến trong bảng.", true); return; }
        var t = removal ? PickTask("Nhổ, phá tuyến theo công tác", "Nhổ từ", _wallTaskOut?.Ref)
                        : PickTask("Thi công tuyến theo công tác", "Hiện từ", _wallTaskIn?.Ref);
        if (t == null) return;
        // The picked task is held in a field until Apply copies it onto the wall.
        if (removal) _wallTaskOut = t; else _wallTaskIn = t;
        ShowWallTasks();
        Status("Đã chọn công tác \"" + t.Name + "\": bấm Áp dụng để ghi.");
    }

    private void ShowWallTasks()
    {
        var by = new Dictionary<string, List<SiteTaskRow>>();
        ShowTask(TxtWallTaskIn, BtnWallTaskInOff, _wallTaskIn, "Không gắn: hiện đủ từ đầu", by);
        ShowTask(TxtWallTaskOut, BtnWallTaskOutOff, _wallTaskOut, "Không gắn: không nhổ, phá", by);
    }
}
