/*
 * Connects the site layout window to its view model, to SiteLayoutService and to the 3D view
 * through SiteBridge. The constructor sets up three background debounce timers and subscribes to
 * view-model events, so edits, selection, snap and ring settings go out to SiteBridge. Messages
 * from the scene come back through OnSceneMessage and update the view model. Document edits start
 * a 150 ms commit timer whose tick calls CommitNow; FlushOpen, EditType, DeleteIds and closing
 * commit earlier. Static ShowFor keeps a single instance in _open, and the viewer shortcut entry
 * points act on that instance. The window hides while a tuck mode runs over a plan view and polls
 * extInfo to show itself again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using GalvoFen.Types;
using GALVOFEN = GalvoFen.Coord;

namespace GalvoFen.Anim4D;

public partial class SiteLayoutWIN : Window
{
    /// <summary>
    /// Single view model, also set as DataContext; CommitNow commits a clone of its Doc.
    /// </summary>
    private readonly SiteLayoutVM _vm = new();
    /// <summary>
    /// Gizmo mode now active, empty when none; selection handlers restore a gizmo only while this
    /// is empty.
    /// </summary>
    private string _gizmo = "";
    /// <summary>
    /// Mode passed to SetGizmo when a movable row is selected with no gizmo active; it starts as
    /// translate.
    /// </summary>
    private string _lastGizmo = "translate";

    public SiteLayoutWIN()
    {
        InitializeComponent();
        SelectTabOnClick(TabRight); // 1 click = mo ngay tab chuot tro vao
        DataContext = _vm;
        // Status text sent by the view model is always shown as a non-error message.
        _vm.Status = s => SetStatus(s, false);
        TabRight.SelectionChanged += TabRight_SelectionChanged;

        // Commit debounce: DocChanged starts this timer only when it is not already running, so a
        // burst of edits gives one commit 150 ms after the first edit, not after the last.
        _commitTimer = new DispatcherTimer(DispatcherPriority.Background)
        { Interval = TimeSpan.FromMilliseconds(150) };
        _commitTimer.Tick += (_, _) => CommitNow();

        _checkTimer = new DispatcherTimer(DispatcherPriority.Background)
        { Interval = TimeSpan.FromMilliseconds(250) };
        // The check and plant ticks stop their own timer, so each Start gives exactly one run;
        // calling Stop then Start pushes that run back by the full 250 ms.
        _checkTimer.Tick += (_, _) => { _checkTimer.Stop(); _ = RunCheckAsync(); };

        _plantTimer = new DispatcherTimer(DispatcherPriority.Background)
        { Interval = TimeSpan.FromMilliseconds(250) };
        _plantTimer.Tick += (_, _) => { _plantTimer.Stop(); _ = PlantRefreshAsync(); };
        _vm.PlantOptionsChanged += OnPlantOptionsChanged;

        // Edits made after closing never start a commit.
        _vm.DocChanged += () => { if (!_closed && !_commitTimer.IsEnabled) _commitTimer.Start(); };
        TypesHook();

        _vm.PropertyChanged += (_, e) =>
        {
            if (_closed) return;
            switch (e.PropertyName)
            {
                case nameof(SiteLayoutVM.SelectedItem):
                    // _selFromViewer is true while the selection came from the 3D view, so it is
                    // not sent back there; a cleared selection sends a null id.
                    if (!_selFromViewer) _ = SiteBridge.SelectAsync(_vm.SelectedItem?.Id);
                    if (_vm.SelectedItem != null)
                        LstItems.ScrollIntoView(_vm.SelectedItem);
                    break;
                case nameof(SiteLayoutVM.GridStep):
                case nameof(SiteLayoutVM.AngleStep):
                    _ = SiteBridge.SnapAsync(_vm.GridStep, _vm.AngleStep);
                    break;
                case nameof(SiteLayoutVM.Rings):
                    _ = SiteBridge.RingsAsync(_vm.Rings);
                    break;
                case nameof(SiteLayoutVM.CanMove):
                    // Khoa vi tri giua luc dang doi/canh canh thi thoi thao tac ngay.
                    if ((!_vm.CanMove)
                        && (_mode is "move" or "edge"))
                        _ = SiteBridge.CancelAsync();
                    break;
                case nameof(SiteLayoutVM.HasMast):
                    // Doi kieu hien mam cat (chon thiet bi khac) thi hien/an 2 cot mam
                    if (GridStages.Columns.Count > 3)
                    {
                        var v = _vm.HasMast ? Visibility.Visible : Visibility.Collapsed;
                        GridStages.Columns[2].Visibility = v;
                        GridStages.Columns[3].Visibility = v;
                    }
                    break;
            }
        };
        _vm.StagePreviewChanged += () => { if (!_closed) _ = SendStagePreviewAsync(); };
        HookRoutes();
        HookRoads();
        HookTitleBlocks();
        HookSiteSheets();
        HookListRename();
    }

    // Bang "Bản vẽ công trường": liet ke cac to mat bang thi cong, mo tung to.
    // Du lieu o PlanViewService.
    private void UpdateSiteSheetsText()
    {
        if (_closed) return;
        // A null sheet list counts as zero sheets and gives the empty-project text.
        int n = _siteSheets?.Count ?? 0;
        TxtSiteSheets.Text = n == 0
            ? "Dự án chưa có bản vẽ công trường."
            : $"{n} tờ công trường. Sửa khung tên, thông tin dự án, khung nhìn, xuất PDF ngay trên tờ (Views > Bản vẽ).";
    }

    private void BtnSiteSheets_Click(object? sender, RoutedEventArgs e)
    {
        // Errors from opening the creation window go to the status bar instead of leaving the
        // click handler.
        try { SiteSheetCreateWIN.ShowFor(this); }
        catch (Exception ex) { SetStatus("Không mở được cửa sổ Tạo bản vẽ: " + ex.Message, true); }
    }

    /// <summary>
    /// An async void handler is needed to match the event signature; exceptions from OpenAsync are
    /// caught inside OpenSiteSheetAsync.
    /// </summary>
    private async void BtnSiteSheetOpen_Click(object? sender, RoutedEventArgs e)
        => await OpenSiteSheetAsync(GridSiteSheets.SelectedItem as GalvoFen.Plan.PlanViewDef);

    private async void GridSiteSheets_MouseDoubleClick(object? sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject d) return;
        // ContainerFromElement walks up from the clicked element to its DataGridRow; clicks on
        // headers or empty space give null and are ignored.
        var row = ItemsControl.ContainerFromElement(GridSiteSheets, d) as DataGridRow;
        if (row == null) return;
        await OpenSiteSheetAsync(row.Item as GalvoFen.Plan.PlanViewDef);
    }

    private async System.Threading.Tasks.Task OpenSiteSheetAsync(GalvoFen.Plan.PlanViewDef? def)
    {
        // With no sheet chosen the user is asked to pick one, and nothing is opened.
        if (def == null)
        {
            SetStatus("Chọn 1 tờ ở bảng Bản vẽ công trường trước.", true);
            return;
        }
        try
        {
            var (ok, msg) = await GalvoFen.Plan.PlanViewService.OpenAsync(def);
            // A failure message is dropped if the window closed during the await; a null message
            // falls back to a default text.
            if (!ok && !_closed) SetStatus(msg ?? "Không mở được bản vẽ.", true);
        }
        catch (Exception ex) { SetStatus("Không mở được bản vẽ: " + ex.Message, true); }
    }

    /// <summary>
    /// The setter calls OnModeSet only when the value really changes, so setting the same mode
    /// twice does not rerun the tuck logic.
    /// </summary>
    private string? _mode
    {
        get => _modeV;
        set
        {
            if (_modeV == value) return;
            _modeV = value;
            OnModeSet(value);
        }
    }

    internal bool IsTucked => _tucked;

    /// <summary>
    /// Hides the window for modes listed in TuckModes, but only when it is visible, not already
    /// tucked, the left button is up and a plan view is showing; a null mode shows it again.
    /// </summary>
    private void OnModeSet(string? m)
    {
        if (_closed) return;
        if (m == null) { Untuck(); return; }    // het mode -> hien lai (neu da tuck)
        if (_tucked || !TuckModes.Contains(m) || !IsVisible) return;
        // Chuot trai dang bam = dang thao tac doi mode trong cua so: khong an cua so.
        if (Mouse.LeftButton == MouseButtonState.Pressed) return;
        // Chi an khi dang hien ban ve mat bang.
        bool planMode;
        // Any exception from the plan query counts as no plan showing, so the window stays
        // visible.
        try { planMode = GalvoFen.Plan.PlanViewService.AnyPlanShowing; }
        catch { planMode = false; }
        if (!planMode) return;
        _tucked = true;
        // Resetting the idle count means the poll needs two fresh empty readings before it
        // untucks.
        _tuckIdle = 0;
        Hide();
        // The poll timer is created once, on the first tuck, and reused for later tucks.
        if (_tuckTimer == null)
        {
            _tuckTimer = new DispatcherTimer(DispatcherPriority.Background)
            { Interval = TimeSpan.FromMilliseconds(700) };
            _tuckTimer.Tick += async (_, _) => await TuckCheckAsync();
        }
        _tuckTimer.Start();
    }

    // Luc dang an: hoi Anim4D (extInfo) de biet da roi mode chua -> hien lai.
    private async System.Threading.Tasks.Task TuckCheckAsync()
    {
        // Polling stops once the window has been shown again or has closed.
        if (!_tucked || _closed) { _tuckTimer?.Stop(); return; }
        // Ticks keep arriving every 700 ms, so _tuckBusy skips a tick while the previous extInfo
        // call is still waiting.
        if (_tuckBusy) return;
        _tuckBusy = true;
        try
        {
            var cur = await SiteBridge.CallAsync("extInfo()");
            string mode = "";
            // An empty reply, a non-object root, or a missing or non-string mode all count as no
            // mode.
            if (!string.IsNullOrEmpty(cur))
            {
                using var doc = JsonDocument.Parse(cur);
                if (doc.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("mode", out var m)
                    && m.ValueKind == JsonValueKind.String)
                    mode = m.GetString() ?? "";
            }
            // Khong con mode nao: dem so lan lien tiep; 2 lan (~1.4s) thi hien lai.
            _tuckIdle = mode.Length == 0 ? _tuckIdle + 1 : 0;
            // Example: readings "move", "", "" give counts 0, 1, 2, and the window untucks on the
            // third tick; any non-empty reading in between sets the count back to 0.
            if (_tuckIdle >= 2) Untuck();
        }
        catch (Exception) { /* Anim4D chua san / timeout: thu lai vong sau */ }
        finally { _tuckBusy = false; }
    }

    internal void Untuck()
    {
        // Always stops the poll and clears the count, even when the window is not tucked, so
        // ShowFor can call it without checking.
        _tuckTimer?.Stop();
        _tuckIdle = 0;
        if (!_tucked) return;
        _tucked = false;
        if (_closed) return;
        // Hien lai KHONG cuop focus
        bool prev = ShowActivated;
        ShowActivated = false;
        // ShowActivated is restored in finally even when Show throws.
        try { Show(); } catch (Exception) { /* dang dong */ } finally { ShowActivated = prev; }
    }

    // =============================== LOAI ===============================

    // Nghe TypeService: doi loai ngoai cua so thi cap nhat lai danh sach loai ngay.
    private void TypesHook()
    {
        // The flag keeps repeated calls from subscribing twice; unsubscribing on Closed stops the
        // singleton's event from keeping a reference to this window.
        if (_typesHooked) return;
        _typesHooked = true;
        TypeService.Instance.Changed += OnTypesChanged;
        Closed += (_, _) => TypeService.Instance.Changed -= OnTypesChanged;
    }

    private void OnTypesChanged(TypeChange c)
    {
        if (_closed) return;
        // The refresh is queued on the dispatcher so the view model is touched on the UI thread;
        // _closed is checked again because the window can close before the queued action runs.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!_closed) _vm.RaiseTypeLists();
        }));
    }

    // Cua so dang mo (da nap, chua dong)
    private static SiteLayoutWIN? OpenWin
        => System.Windows.Application.Current?.Windows.OfType<SiteLayoutWIN>()
              .FirstOrDefault(w => w.IsLoaded && !w._closed);

    // Ghi khung ve hien dang luu (debounce 150ms) TRUOC khi doc du lieu:
    // vd: doi loai thiet bi vua roi mo Loai tuyen -> van dung doi tuong vua chon.
    internal static void FlushOpen()
    {
        var w = OpenWin;
        // Commits only when a debounced commit is pending, so nothing is written when there are no
        // uncommitted edits.
        if (w != null && w._commitTimer.IsEnabled) w.CommitNow();
    }

    // Nguồn thiết bị vừa đổi: đồng bộ lại danh sách loại ở cửa sổ đang mở.
    internal static void SyncOpen()
    {
        // Does nothing when no window is open.
        OpenWin?._vm.SyncTypesFrom(SiteLayoutService.Instance.Doc);
    }

    // ===== Nut "sua loai Revit-style" tren tung nguon du lieu =====
    // Mo nhanh Thuoc tinh cua loai dang trong o tuong ung, OK -> gan id loai do
    // cho doi tuong dang chon.

    private void BtnRouteEditType_Click(object sender, RoutedEventArgs e)
    {
        var row = _vm.SelectedRoute;
        if (row == null) return;
        // Route rows supply their own family id; the assign callback binds the chosen type to this
        // row.
        EditType(row.FamilyId, row.TypeId, id => _vm.AssignRouteType(row, id),
            "tuyến \"" + row.Name + "\"");
    }

    private void BtnRoadEditType_Click(object sender, RoutedEventArgs e)
    {
        var row = _vm.SelectedRoad;
        if (row == null) return;
        // Roads always use the fixed family id "road".
        EditType("road", row.TypeId, id => _vm.AssignRoadType(row, id),
            "đường \"" + row.Name + "\"");
    }

    private void BtnAdEditType_Click(object sender, RoutedEventArgs e)
    {
        string? fm = _vm.AdFamilyId;
        if (fm == null) return;
        // The prompt names the selected row, or uses the new-placement text when AdRow is not a
        // SiteItemRow.
        EditType(fm, _vm.AdTypeNow(), id => _vm.AssignAdType(id),
            _vm.AdRow is SiteItemRow it ? "\"" + it.Name + "\"" : "mẫu đặt mới");
    }

    // ghi khung ve truoc (mo Loai tuyen doi doi tuong vua chon), sua id = gan.
    private void EditType(string family, string typeId, Action<string> assign, string who)
    {
        if (_commitTimer.IsEnabled) CommitNow();
        string? id = TypePropertiesWIN.ShowFor(this, family, typeId,
            "Bấm OK: " + who + " dùng loại đang hiện ở ô Loại.");
        // A null or empty id from the dialog assigns nothing.
        if (!string.IsNullOrEmpty(id)) assign(id);
    }

    // =============================== MO / DONG ===============================

    public static void ShowFor(Window owner) => ShowFor(owner, null);

    // Chi mot cua so: da mo thi dua len truoc (va chon thiet bi neu co).
    public static void ShowFor(Window owner, string? selectId)
    {
        // A second call reuses the live instance: it untucks it, restores it from minimized and
        // activates it; the requested id is selected only if the window has already loaded.
        if (_open != null)
        {
            _open.Untuck();
            if (_open.WindowState == WindowState.Minimized)
                _open.WindowState = WindowState.Normal;
            _open.Activate();
            if (!string.IsNullOrEmpty(selectId) && _open.IsLoaded)
                _open.SelectFromViewer(selectId);
            return;
        }
        // With no project database there is nothing to lay out, so a message is shown and no
        // window is created.
        if (AnimSceneStore.TryGetDb() == null)
        {
            BTMessage.Show("Chưa mở dự án nên chưa bố trí mặt bằng được. Mở hoặc tạo dự án trước.",
                MessageInfo.Information, MessageButtons.OK, "Bố trí mặt bằng thi công", null, MessageResult.None);
            return;
        }
        // The requested id is stored on the new window in _pendingSelect.
        var w = new SiteLayoutWIN { _pendingSelect = selectId };
        // The owner is set only when it is visible; otherwise the window is centred on screen.
        if (owner != null && owner.IsVisible) w.Owner = owner;
        else w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Mo lai dung vi tri/kich thuoc lan truoc neu van nam tren man hinh
        if (_lastBounds is Rect b && OnScreen(b))
        {
            // Saved width and height are never below the window minimums.
            w.WindowStartupLocation = WindowStartupLocation.Manual;
            w.Left = b.Left;
            w.Top = b.Top;
            w.Width = Math.Max(w.MinWidth, b.Width);
            w.Height = Math.Max(w.MinHeight, b.Height);
        }
        // _open is set before Show, so a call that arrives during Show finds this instance.
        _open = w;
        w.Show();
    }

    // Thanh tieu de (40px tren cung) con du phan nhin thay tren man hinh ao
    private static bool OnScreen(Rect r)
    {
        // Example: bounds saved at Left -1900, width 800, on a virtual screen spanning 0 to 1920
        // give a title strip from -1900 to -1100 that misses the screen, so the window opens at
        // the default location.
        var screen = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
            SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
        // Math.Max keeps the strip at least 1 unit wide.
        var title = new Rect(r.Left, r.Top, Math.Max(1, r.Width), 40);
        title.Intersect(screen);
        // A strip that is only partly on screen counts only if the visible part is at least 120 by
        // 20.
        return !title.IsEmpty && title.Width >= 120 && title.Height >= 20;
    }

    public static bool IsOpen => _open != null && !_open._closed;

    // ===== Phim tat tu vung 3D =====

    public static bool UndoFromViewer(bool redo)
    {
        // Each viewer entry point returns false when there is no live window, and true once the
        // action has been passed to it.
        var w = _open;
        if (w == null || w._closed) return false;
        w.DoUndo(redo);
        return true;
    }

    public static bool DuplicateFromViewer()
    {
        var w = _open;
        // Duplicating needs a selected item.
        if (w == null || w._closed || w._vm.SelectedItem == null) return false;
        w.BtnDuplicate_Click(w, new RoutedEventArgs());
        return true;
    }

    public static bool DeleteFromViewer() => DeleteFromViewer(null);

    public static bool DeleteFromViewer(IReadOnlyCollection<string>? ids)
    {
        var w = _open;
        if (w == null || w._closed) return false;
        // More than one id goes straight to bulk delete. A single id is first made the selection,
        // flagged as coming from the viewer so it is not sent back, then deleted through the
        // normal delete button path.
        if (ids != null && ids.Count > 1)
        {
            w.DeleteIds(ids);
            return true;
        }
        if (ids != null && ids.Count == 1 && w._vm.SelectedItem?.Id != ids.First())
        {
            var row = w._vm.FindRow(ids.First());
            if (row != null)
            {
                w._selFromViewer = true;
                try { w._vm.SelectedItem = row; }
                finally { w._selFromViewer = false; }
            }
        }
        // Nothing is deleted, and false is returned, when there is still no selection.
        if (w._vm.SelectedItem == null) return false;
        w.BtnDelete_Click(w, new RoutedEventArgs());
        return true;
    }

    // Xoa nhieu thiet bi mot lan; thiet bi khoa vi tri giu nguyen.
    private void DeleteIds(IReadOnlyCollection<string> ids)
    {
        // A running move or edge operation is cancelled before rows are removed.
        if (_mode is "move" or "edge") _ = SiteBridge.CancelAsync();
        // RemoveIds returns the removed count and reports through locked how many rows were kept
        // because their position is locked.
        int removed = _vm.RemoveIds(ids, out int locked);
        // Removal commits at once instead of waiting for the debounce. Example: 5 ids with 2
        // locked give removed 3 and locked 2, and one status line reports both.
        if (removed > 0) CommitNow();
        if (removed > 0)
        {
            SetStatus($"Đã xoá {removed} thiết bị khỏi mặt bằng"
                + (locked > 0 ? $", {locked} thiết bị khoá vị trí giữ nguyên" : "")
                + " (Ctrl+Z để hoàn tác).", false);
            return;
        }
        // With 0 removed but some locked the error text is shown; with 0 of both no status is set.
        if (locked > 0)
            SetStatus($"{locked} thiết bị đang khoá vị trí nên không xoá. Bỏ tick Khoá vị trí trước.", true);
    }

    private void SelectFromViewer(string id)
    {
        // Ids that do not match an item row are looked up as roads, and otherwise handled as
        // routes.
        var row = _vm.FindRow(id);
        if (row == null)
        {
            if (_vm.FindRoad(id) != null) SelectRoadFromViewer(id);
            else SelectRouteFromViewer(id);
            return;
        }
        _vm.SelectedItem = row;
        // A gizmo is restored only when no mode is running, no gizmo is active and the item may
        // move.
        if (_mode == null && string.IsNullOrEmpty(_gizmo) && _vm.CanMove)
            SetGizmo(_lastGizmo);
        SetStatus(SelectedText(row), false);
    }

    private string SelectedText(SiteItemRow row)
    {
        // Unlocked rows get the full move key help; locked rows list only the actions still
        // allowed.
        if (!row.Locked)
            return "Đang chọn \"" + row.Name + "\". Ngay trong vùng 3D: kéo tay nắm, hoặc M dời, R xoay, mũi tên nhích (Shift x10), PgUp/PgDn nâng hạ, B dời bám mặt, F tới, Esc thôi.";
        return "Đang chọn \"" + row.Name + "\" (đang khoá vị trí). F tới; Ctrl+D nhân bản; Delete xoá.";
    }

    private void OnProjChanged()
    {
        // Ignored after closing.
        if (!_closed) _vm.RaiseProj();
    }

    private void Window_Closed(object? sender, EventArgs e)
    {
        // Nho vi tri/kich thuoc cho lan mo sau
        try
        {
            // When maximized or minimized, the live Left, Top and size describe that state, so
            // RestoreBounds gives the normal-state rectangle instead.
            var r = WindowState == WindowState.Normal
                ? new Rect(Left, Top, ActualWidth, ActualHeight)
                : RestoreBounds;
            // Non-finite positions and sizes of 100 or less are discarded, keeping the previously
            // saved bounds.
            if (!r.IsEmpty && double.IsFinite(r.Left) && double.IsFinite(r.Top)
                && r.Width > 100 && r.Height > 100)
                _lastBounds = r;
        }
        catch { /* khong nho duoc thi thoi */ }
        // Pending edits are committed before _closed is set, because every handler returns early
        // once it is true.
        if (_commitTimer.IsEnabled) CommitNow();
        _closed = true;
        _commitTimer.Stop();
        _checkTimer.Stop();
        _plantTimer.Stop();
        _vm.PlantOptionsChanged -= OnPlantOptionsChanged;
        // Each unsubscription here mirrors a service event handler this window uses.
        AnimationService.Instance.SceneMessage -= OnSceneMessage;
        SiteLayoutService.Instance.ProjectChanged -= OnProjectChanged;
        SiteLayoutService.Instance.Pushed -= OnPushed;
        Activated -= Window_Activated;
        AnimLibraryService.LibraryChanged -= OnLibraryChanged;
        GALVOFEN.CoordFrameService.Instance.ProjChanged -= OnProjChanged;
        // Edit mode in the 3D view is turned off without waiting.
        _ = SiteBridge.EditAsync(false);
        // _open is cleared only if it still points to this window.
        if (_open == this) _open = null;
        try { Owner?.Activate(); }
        catch { /* owner da dong */ }
    }

    private void Window_Activated(object? sender, EventArgs e)
    {
        if (_closed) return;
        // Each activation checks the project and refreshes the cut choices before comparing
        // library stamps.
        SiteLayoutService.Instance.EnsureProject();
        try { _vm.RefreshCutChoices(); }
        catch (Exception) { /* chua co du lieu cat */ }
        // Thu vien doi ngoai cua so -> nap lai
        int stamp = LibStamp();
        // Libraries reload only when the fingerprint differs, so an activation with no library
        // change costs only the directory scan.
        if (stamp != _libStamp)
        {
            _libStamp = stamp;
            _vm.LoadLibs();
        }
    }

    private void OnLibraryChanged()
    {
        if (_closed) return;
        // The stamp is computed when the queued action runs, so several events in a row reload at
        // most once per real change.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            if (_closed) return;
            int stamp = LibStamp();
            if (stamp == _libStamp) return;
            _libStamp = stamp;
            _vm.LoadLibs();
        }));
    }

    // Dau van tay thu vien: ten thu muc + thoi diem ghi rig.json/thumb.png + tep sua cua nguoi dung.
    private static int LibStamp()
    {
        try
        {
            // HashCode depends on the order of Add calls, so directories and files are sorted
            // case-insensitively to make the value independent of enumeration order.
            var h = new HashCode();
            string root = AnimLibraryService.LibraryRoot;
            if (Directory.Exists(root))
            {
                foreach (var dir in Directory.GetDirectories(root).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
                {
                    string name = Path.GetFileName(dir);
                    // The _import folder is left out of the fingerprint.
                    if (string.Equals(name, "_import", StringComparison.OrdinalIgnoreCase)) continue;
                    h.Add(name, StringComparer.OrdinalIgnoreCase);
                    // A missing file gives GetLastWriteTimeUtc's fixed placeholder time, so adding
                    // or removing rig.json or thumb.png also changes the stamp.
                    h.Add(File.GetLastWriteTimeUtc(Path.Combine(dir, "rig.json")).Ticks);
                    h.Add(File.GetLastWriteTimeUtc(Path.Combine(dir, "thumb.png")).Ticks);
                }
            }
            string edits = AnimLibraryService.UserEditsRoot;
            if (Directory.Exists(edits))
            {
                foreach (var f in Directory.GetFiles(edits, "*.json").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                {
                    h.Add(Path.GetFileName(f), StringComparer.OrdinalIgnoreCase);
                    h.Add(File.GetLastWriteTimeUtc(f).Ticks);
                }
            }
            return h.ToHashCode();
        }
        catch
        {
            // Any IO error gives 0, which is compared like any other stamp.
            return 0;
        }
    }

    private void OnProjectChanged()
    {
        if (_closed) return;
        // A pending commit is discarded, not written, before the new project's layout is loaded.
        _commitTimer.Stop();
        // If no database is open after the change, the window closes.
        if (SiteLayoutService.Instance.Db == null)
        {
            Close();
            return;
        }
        // Clearing _mode also untucks the window through OnModeSet.
        _mode = null;
        _plantTimer.Stop();
        _plantStampCount = 0;
        _vm.PlantKind = "";
        _vm.PlantDone = false;
        _vm.PlantStatus = "";
        _vm.LineStatus = "";
        _vm.LoadFromService(true);
        // Plan statistics are refreshed only while the plan tab is selected.
        if (TabRight.SelectedItem == TabPlan) _vm.RefreshPlanStats();
        _vm.SetCheck(null);
        _vm.MeasureText = "";
        SetStatus("Dự án đã đổi: đã nạp mặt bằng của dự án đang mở.", false);
    }

    // Mat bang vua day sang vung 3D: bat lai che do sua, luoi, lua chon, gizmo, giai doan.
    private async void OnPushed()
    {
        if (_closed) return;
        try
        {
            // Restores edit mode, then snap, selection, gizmo and stage preview in that order; if
            // any call throws, the rest are skipped without a message.
            await SiteBridge.EditAsync(true);
            await SiteBridge.SnapAsync(_vm.GridStep, _vm.AngleStep);
            if (_vm.SelectedItem != null) await SiteBridge.SelectAsync(_vm.SelectedItem.Id);
            if (!string.IsNullOrEmpty(_gizmo)) await SiteBridge.GizmoAsync(_gizmo);
            if (_vm.SelectedStage != null) await SendStagePreviewAsync();
            var missing = SiteLayoutService.Instance.MissingLibs;
            // Library items that are missing are reported by name in a single error status.
            if (missing.Count > 0)
                SetStatus("Không còn trong thư viện Anim nên không hiện: " + string.Join(", ", missing)
                    + ". Nhập lại mục đó (nút Anim) hoặc xoá thiết bị khỏi mặt bằng.", true);
        }
        catch (Exception) { /* vung 3D chua san */ }
    }

    private void CommitNow()
    {
        // Stopping first means a commit forced early is not repeated by a tick that is still
        // pending.
        _commitTimer.Stop();
        // If the commit fails, the error or a default text is shown and type lists are not
        // resynced.
        if (!SiteLayoutService.Instance.Commit(_vm.Doc.Clone(), out var err))
        {
            SetStatus(err ?? "Không ghi được mặt bằng.", true);
            return;
        }
        _vm.SyncTypesFrom(SiteLayoutService.Instance.Doc);
    }

    // Kiem tra va cham; co ket qua thi kiem them theo tien do.
    private async System.Threading.Tasks.Task RunCheckAsync()
    {
        if (_closed) return;
        // _closed is checked after every await because the window can close while a bridge call is
        // pending.
        var r = await SiteBridge.CheckAsync();
        if (_closed) return;
        if (r != null)
        {
            var tl = await SiteBridge.CheckTimelineAsync();
            if (_closed) return;
            // Timeline warnings and days replace those in the base result only when the timeline
            // reports at least one day; a null base result reaches SetCheck unchanged.
            if (tl != null && tl.Days > 0)
            {
                r.Warnings = tl.Warnings;
                r.Days = tl.Days;
            }
        }
        _vm.SetCheck(r);
    }

    // =============================== TIN TU VUNG 3D ===============================

    private void OnSceneMessage(string type, JsonElement msg)
    {
        // Only message types that begin with animSite are handled here.
        if (_closed || !type.StartsWith("animSite", StringComparison.Ordinal)) return;
        // Any exception in a handler becomes an error status instead of leaving the scene message
        // event.
        try
        {
            switch (type)
            {
                case "animSiteLoaded":
                    OnLoaded(msg);
                    break;
                case "animSiteSelected":
                    OnSelected(Str(msg, "id"));
                    break;
                case "animSitePlaced":
                    OnPlaced(msg);
                    break;
                case "animSitePlaceEnd":
                    // Place end clears the mode. In stamp planting, 3 stamped plants give the
                    // count message and 0 give the stopped message; the cancel text is skipped.
                    _mode = null;
                    if (_vm.PlantKind == "stamp")
                    {
                        _vm.PlantKind = "";
                        SetPlantStatus(_plantStampCount > 0
                            ? $"Đã trồng {_plantStampCount} cây."
                            : "Đã thôi trồng từng cây.", false);
                        break;
                    }
                    if (Bool(msg, "cancelled")) SetStatus("Đã huỷ đặt thiết bị.", false);
                    break;
                case "animSitePlantEnd":
                case "animSitePlantStep":
                case "animSitePlantBusy":
                case "animSitePlantPreview":
                    OnPlantMessage(type, msg);
                    break;
                case "animSitePlantApply":
                    OnPlanPlantApply(msg);
                    break;
                case "animSiteMoved":
                    OnMoved(msg);
                    break;
                case "animSiteMovedMany":
                    OnMovedMany(msg);
                    break;
                case "animSiteCopyMany":
                    OnCopyMany(msg);
                    break;
                case "animSiteMeasured":
                    OnMeasured(msg);
                    break;
                case "animSiteEdge":
                    OnEdge(msg);
                    break;
                case "animSiteModeEnd":
                    // Clears the mode and picks the status text from mode, and for routes also
                    // from kind; unknown modes fall back to the measure-cancel text.
                    _mode = null;
                    SetStatus(Str(msg, "mode") switch
                    {
                        "edge" => "Đã huỷ canh theo cạnh.",
                        "route" => Str(msg, "kind") switch
                        {
                            "road" => "Đã huỷ vẽ đường.",
                            "walk" => "Đã huỷ vẽ tuyến đi.",
                            _ => "Đã huỷ vẽ tuyến rào."
                        },
                        "gate" => "Đã thôi thêm cổng.",
                        "wallrect" => "Đã thôi vẽ khung ảnh.",
                        _ => "Đã huỷ đo."
                    }, false);
                    break;
                case "animSiteRouteStep":
                case "animSiteRouteGate":
                case "animSiteRouteDrawn":
                case "animSiteRouteSelected":
                    OnRouteMessage(type, msg);
                    break;
                case "animSiteWallStep":
                case "animSiteWallRect":
                    OnWallMessage(type, msg);
                    break;
                case "animSiteRoadStep":
                case "animSiteRoadEdit":
                case "animSiteRoadDrawn":
                case "animSiteRoadSelected":
                case "animSiteRoadQty":
                    OnRoadMessage(type, msg);
                    break;
                case "animSiteWalkStep":
                case "animSiteWalkDrawn":
                    OnWalkMessage(type, msg);
                    break;
                case "animSiteGizmo":
                    SetGizmoFromViewer(Str(msg, "mode"));
                    break;
                case "animSiteKey":
                    // Delete with several ids goes to bulk delete; otherwise the first id, or the
                    // message's own id when the list is empty, goes to OnViewerKey.
                    var ids = SiteLayoutService.IdsOf(msg);
                    if (Str(msg, "key") == "delete" && ids.Count > 1)
                        DeleteIds(ids);
                    else
                        OnViewerKey(Str(msg, "key"), ids.Count > 0 ? ids[0] : Str(msg, "id"));
                    break;
            }
        }
        catch (Exception ex)
        {
            SetStatus("Lỗi khi xử lý thao tác trong vùng 3D: " + ex.Message, true);
        }
    }

    // Vung 3D nap xong: kiem tra lai, dem lai khoi luong duong, bao loi nap (toi da 3).
    private void OnLoaded(JsonElement msg)
    {
        // Stop then Start restarts the 250 ms delay, so loads in quick succession run one check
        // after the last of them.
        _checkTimer.Stop();
        _checkTimer.Start();
        // Road quantities are recounted only when the loaded scene reports roads.
        if (Num(msg, "roads") > 0) RefreshRoadQtyAsync();
        if (msg.TryGetProperty("errors", out var errs) && errs.ValueKind == JsonValueKind.Array
            && errs.GetArrayLength() > 0)
        {
            // Non-string entries are shown as raw JSON text, empty ones are dropped, and at most 3
            // are listed.
            var list = errs.EnumerateArray()
                .Select(x => x.ValueKind == JsonValueKind.String ? x.GetString() : x.ToString())
                .Where(s => !string.IsNullOrEmpty(s))
                .Take(3);
            SetStatus("Có thiết bị nạp lỗi trong vùng 3D: " + string.Join("; ", list), true);
        }
    }

    private void OnSelected(string id)
    {
        var row = _vm.FindRow(id);
        // The flag is reset in finally so an exception raised while setting the selection does not
        // stop later selections from being sent.
        _selFromViewer = true;
        try { _vm.SelectedItem = row; }
        finally { _selFromViewer = false; }
        // No gizmo or status change when the id is unknown or a mode is running.
        if (row == null || _mode != null) return;
        if (string.IsNullOrEmpty(_gizmo) && _vm.CanMove) SetGizmo(_lastGizmo);
        SetStatus(SelectedText(row), false);
    }
}
