/*
 * Lets the user browse the animation library, import a model into a temporary staging folder, edit
 * its parts and joints through the view model, and save the result back to the library, while a
 * WebView2 page shows a live 3D preview. The view model raises rig, pose and selection events; the
 * window turns them into JavaScript calls on window.rigPreview, and the page answers with JSON web
 * messages (ready, loaded, picked, axis picked, demo state) that are handled on the dispatcher. No
 * script runs until the page reports it is ready, and a load requested before that is remembered
 * and sent when the ready message arrives. The _switching flag silences the library list's
 * selection handler whenever code changes that selection itself. Staging folders are cleared both
 * when the window loads and when it closes, so an import that is never saved is thrown away.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using GalvoFen.Services;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;


namespace GalvoFen.Anim4D;


/// <summary>Thư viện mô hình diễn hoạt: chọn / nhập / sửa khớp / lưu.</summary>
public partial class AnimLibraryWIN : Window
{
    /// <summary>
    /// View model bound as DataContext; it holds the open rig, its part rows, the library list and
    /// the edit fields that every handler below reads.
    /// </summary>
    private readonly AnimLibraryVM _vm = new();
    /// <summary>
    /// Set only by a rigPreviewReady message whose ok is JSON true; while it is false, JsAsync
    /// returns null without running anything.
    /// </summary>
    private bool _previewReady;
    /// <summary>
    /// Remembers a load asked for before the page was ready, so the rigPreviewReady handler can
    /// send it.
    /// </summary>
    private bool _loadPending;
    /// <summary>
    /// Mirrors the demo state the page last reported in a rigDemo message, not the last button
    /// click, so the button label always follows the page.
    /// </summary>
    private bool _demoOn;
    /// <summary>
    /// True from the start of a two-point axis pick until rigAxisPicked arrives, or until a new
    /// load clears it; Esc checks it to cancel the pick instead of closing.
    /// </summary>
    private bool _picking;
    /// <summary>
    /// While true, LstLibrary_SelectionChanged returns at once, so selection changes made by code
    /// never trigger a load or a discard prompt.
    /// </summary>
    private bool _switching;
    private readonly DispatcherTimer _rigTimer;    // gom bước gõ số ở bảng -> update
    private readonly DispatcherTimer _poseTimer;   // gom bước kéo slider -> setValues


    public AnimLibraryWIN()
    {
        InitializeComponent();
        // Runs after InitializeComponent, so it only sees the tab items that the XAML has already
        // created.
        SelectTabOnClick(TabMain);
        Preview.DefaultBackgroundColor = System.Drawing.Color.FromArgb(27, 31, 39); // #1B1F27 nền viewer GalvoFen
        DataContext = _vm;

        // Both timers stop themselves in Tick, so each works as a one-shot that is re-armed by the
        // view model events below.
        _rigTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(60) };
        _rigTimer.Tick += (_, _) => { _rigTimer.Stop(); _ = SendRigUpdateAsync(); };
        _poseTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(30) };
        _poseTimer.Tick += (_, _) => { _poseTimer.Stop(); _ = SendPoseAsync(); };

        // Restarting on every change debounces: typing 1, 2, 5 with less than 60 ms between keys
        // sends a single update, 60 ms after the last key.
        _vm.RigChanged += () => { _rigTimer.Stop(); _rigTimer.Start(); };
        // Starting only when idle throttles instead: during a continuous slider drag the pose is
        // still sent about every 30 ms, not only when the drag stops.
        _vm.PoseChanged += () => { if (!_poseTimer.IsEnabled) _poseTimer.Start(); };
        // Serializing the id produces a quoted, escaped JS string literal, and the
        // window.rigPreview guard keeps the script from throwing if the page object is absent.
        _vm.SelectionChanged += id => _ = JsAsync($"window.rigPreview && window.rigPreview.select({JsonSerializer.Serialize(id)})");
    }


    /// <summary>Mở cửa sổ dạng dialog: gắn vào cửa sổ chủ nếu đang hiện, không thì giữa màn hình.</summary>
    public static void ShowFor(Window? owner)
    {
        // ShowDialog blocks until the window closes; an owner is attached only when it is visible,
        // otherwise the dialog is centred on the screen.
        var win = new AnimLibraryWIN();
        if (owner != null && owner.IsVisible)
            win.Owner = owner;
        else
            win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        win.ShowDialog();
    }


    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Leftover staging folders are removed before the list is filled; the list stays usable
        // even if the preview set-up that follows fails.
        AnimLibraryService.CleanImportStaging();
        _vm.RefreshLibrary();
        await InitPreviewAsync();
    }

    private void Window_Closing(object sender, CancelEventArgs e)
    {
        // The prompt appears only when a rig is open and dirty; its wording depends on whether the
        // rig is an unsaved import or an edit to an existing item.
        if (_vm.IsDirty && _vm.HasRig &&
            !BTMessage.Confirm(_vm.IsStaged
                ? "Mô hình vừa nhập chưa được lưu vào thư viện. Đóng và bỏ bản này?"
                : "Có thay đổi chưa lưu. Đóng và bỏ các thay đổi?", "Nhập mô hình diễn hoạt", this, MessageInfo.Warning, defaultNo: true))
        {
            // Cancelling returns before any cleanup, so timers, preview and staging stay intact
            // for the window that remains open.
            e.Cancel = true;
            return;
        }
        // Timers are stopped first, so no queued update or pose send runs against the preview
        // after it has been disposed.
        _rigTimer.Stop();
        _poseTimer.Stop();
        try { Preview.Dispose(); } catch { }
        AnimLibraryService.CleanImportStaging();   // kể cả bản nhập nhưng không lưu
        // The library-changed notification is raised on every close, even when nothing was saved.
        AnimLibraryService.NotifyLibraryChanged();
    }

    /// <summary>Esc = Đóng. Ctrl+S = Lưu. Tránh ăn phím khi đang sửa chữ hay mở combobox.</summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Esc is checked in order: an active axis pick, then a text box being edited, then an open
        // combo box; only when none of these applies does it close the window.
        if (e.Key == Key.Escape)
        {
            if (_picking)
            {
                // Esc = thoát chế độ chọn, không đóng cả cửa sổ
                e.Handled = true;
                _ = JsAsync("window.rigPreview.cancelPick()");
                return;
            }
            if (Keyboard.FocusedElement is TextBox) return;   // Esc trong ô chữ = bỏ sửa, thư viện tự xử lý
            if (Keyboard.FocusedElement is ComboBoxItem
                || (Keyboard.FocusedElement is ComboBox cb && cb.IsDropDownOpen))
                return;                                       // Esc của bảng chọn = đóng bảng
            e.Handled = true;
            Close();
        }
        else if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control)
        {
            e.Handled = true;
            // Ctrl+S reuses the Save button handler and does nothing when no rig is open.
            if (_vm.HasRig) BtnSave_Click(this, new RoutedEventArgs());
        }
    }

    /// <summary>Nhấn vào tab của TabControl là chuyển sang tab đó (tab đang bật).</summary>
    private static void SelectTabOnClick(TabControl tc)
    {
        // Only TabItem entries get the handler; disabled or already selected tabs are left alone,
        // and tabs added after construction get no handler.
        foreach (var it in tc.Items)
        {
            if (it is not TabItem ti) continue;
            ti.PreviewMouseLeftButtonDown += (s, _) =>
            {
                if (s is TabItem sender && sender.IsEnabled && !sender.IsSelected) sender.IsSelected = true;
            };
        }
    }


    // ==================== Khung cửa sổ ====================
    private void Window_StateChanged(object sender, EventArgs e)
    {
        // Both the border margin and the maximize button glyph follow the window state;
        // TryFindResource returns null when a key is missing, which leaves the Tag empty.
        RootBorder.Margin = WindowState == WindowState.Maximized
            ? new Thickness(7)
            : new Thickness(0);
        BtnMaximize.Tag = TryFindResource(
            WindowState == WindowState.Maximized ? "GeoMaxToMin" : "GeoMinToMax");
    }

    private void BtnMaximize_Click(object sender, RoutedEventArgs e)
    {
        // Toggles between Normal and Maximized; Window_StateChanged then updates the margin and
        // glyph.
        WindowState = WindowState == WindowState.Maximized
            ? WindowState.Normal : WindowState.Maximized;
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();


    // ==================== Viewer ====================
    private async Task InitPreviewAsync()
    {
        try
        {
            // The order matters: the WebView2 core must exist before the host mapping and settings
            // can be set; the assets are mirrored on a worker thread to keep file work off the UI
            // thread; the message handler is attached before navigation so the page's ready
            // message cannot be missed.
            var env = await WebView2Warmup.GetEnvironmentAsync();
            await Preview.EnsureCoreWebView2Async(env);
            await Task.Run(ViewerAssetsService.EnsureMirrored);
            var core = Preview.CoreWebView2;
            core.SetVirtualHostNameToFolderMapping("myapp.local",
                ViewerAssetsService.GetRuntimeViewerDir(), CoreWebView2HostResourceAccessKind.Allow);
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            core.WebMessageReceived += Preview_WebMessageReceived;
            core.Navigate("https://myapp.local/rig-preview.html");
        }
        catch (Exception ex)
        {
            // On failure _previewReady stays false, so every later JsAsync call quietly returns
            // null while the parts table and saving keep working.
            ShowPreviewError("Không khởi động được vùng xem trước 3D.\n" +
                             "Bảng bộ phận và lưu thư viện vẫn dùng được.\n\n" + ex.Message);
        }
    }

    private void ShowPreviewError(string text)
    {
        TxtPreviewError.Text = text;
        TxtPreviewError.Visibility = Visibility.Visible;
        Preview.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Returns the JSON text that ExecuteScriptAsync produces for the script's value (for example
    /// true, null or a quoted string), or null when the page is not ready or the call throws.
    /// </summary>
    private async Task<string?> JsAsync(string script)
    {
        if (!_previewReady || Preview.CoreWebView2 == null) return null;
        try
        {
            var r = await Preview.CoreWebView2.ExecuteScriptAsync(script);
            await Task.Yield();
            return r;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// TryGetWebMessageAsString throws when the page posted a non-string value, so the JSON form is
    /// used as a fallback; handling is queued on the dispatcher so this event returns at once.
    /// </summary>
    private void Preview_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        string? raw = null;
        try { raw = e.TryGetWebMessageAsString(); } catch { }
        if (raw == null)
        {
            try { raw = e.WebMessageAsJson; } catch { return; }
        }
        var msg = raw;
        Dispatcher.BeginInvoke(new Action(() => HandlePreviewMessage(msg)), DispatcherPriority.Normal);
    }

    private void HandlePreviewMessage(string raw)
    {
        // Messages that arrive after the window has unloaded are ignored.
        if (!IsLoaded) return;
        try
        {
            using var doc = JsonDocument.Parse(raw);
            var m = doc.RootElement;
            // Only a JSON object with a type property is handled; unknown types fall through, and
            // any parse error is swallowed by the catch below.
            if (m.ValueKind != JsonValueKind.Object || !m.TryGetProperty("type", out var tp)) return;
            switch (tp.GetString())
            {
                case "rigPreviewReady":
                    _previewReady = m.TryGetProperty("ok", out var okp) && okp.ValueKind == JsonValueKind.True;
                    if (!_previewReady) { ShowPreviewError("Vùng xem trước thiếu file của phần mềm. Cài lại GalvoFen rồi thử lại."); break; }
                    _ = ApplyPreviewOptionsAsync();
                    // A load is sent both when one was pending and when a rig is already open, so
                    // a page that reloads gets the current rig back.
                    if (_loadPending || _vm.HasRig) _ = SendLoadAsync();
                    break;

                case "rigLoaded":
                    OnRigLoaded(m);
                    break;

                case "rigPicked":
                {
                    // The part id must be a JSON string; an id that matches no row clears the
                    // table selection.
                    string? picked = m.TryGetProperty("part", out var pid) && pid.ValueKind == JsonValueKind.String
                        ? pid.GetString() : null;
                    var row = picked == null ? null : _vm.Parts.FirstOrDefault(r => r.Id == picked);
                    _vm.SelectedPart = row;     // bấm chọn bộ phận trong vùng xem trước -> đồng bộ bảng
                    if (row != null) ShowPartRow(row);
                    break;
                }

                case "rigAxisPicked":
                    OnAxisPicked(m);
                    break;

                case "rigDemo":
                    // Anything other than JSON true for on counts as stopped, and the button label
                    // and icon switch to match.
                    _demoOn = m.TryGetProperty("on", out var on) && on.ValueKind == JsonValueKind.True;
                    BtnDemo.Content = _demoOn ? "Dừng" : "Chạy thử";
                    BtnDemo.Tag = TryFindResource(_demoOn ? "GeoPause" : "GeoForwardPlay");
                    break;
            }
        }
        catch (Exception) { }
    }

    private void OnRigLoaded(JsonElement m)
    {
        // A failed load that carries a stale property returns without a dialog; any other failure
        // shows the error text, which is empty when the page sent none.
        if (!(m.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True))
        {
            if (m.TryGetProperty("stale", out _)) return;
            var err = m.TryGetProperty("error", out var e) ? e.GetString() : "";
            BTMessage.Show(this, "Không nạp được mô hình vào vùng xem trước.\n\n" + err,
                "Nhập mô hình diễn hoạt", MessageButtons.OK, MessageInfo.Warning);
            return;
        }
        // Part names whose glb nodes were not found become a single GLB_NODE_MISSING issue; it is
        // added only if that code is not already listed, so repeated loads do not duplicate it.
        if (m.TryGetProperty("missing", out var missing)
            && missing.ValueKind == JsonValueKind.Array && missing.GetArrayLength() > 0)
        {
            var names = string.Join(", ", missing.EnumerateArray().Select(x => x.GetString()));
            if (_vm.Rig != null && !_vm.Rig.Issues.Any(i => i.Code == "GLB_NODE_MISSING"))
            {
                _vm.Rig.Issues.Add(new RigIssue
                {
                    Level = "error", Code = "GLB_NODE_MISSING",
                    Msg   = "Không tìm thấy nút glb của các bộ phận: " + names + ". Kiểm tra tên nút trong file glb."
                });
                _vm.RebuildIssues();
            }
        }
        // After a successful load the current pose and table selection are sent again, so the new
        // scene matches the panel.
        _ = SendPoseAsync();
        if (_vm.SelectedPart != null) _ = JsAsync($"window.rigPreview.select({JsonSerializer.Serialize(_vm.SelectedPart.Id)})");
    }

    private async Task ApplyPreviewOptionsAsync()
    {
        // The three options are sent one after another as JS boolean literals; an unchecked or
        // indeterminate box sends false.
        await JsAsync($"window.rigPreview.setOption('points', {(ChkPoints.IsChecked == true ? "true" : "false")})");
        await JsAsync($"window.rigPreview.setOption('axes', {(ChkAxes.IsChecked == true ? "true" : "false")})");
        await JsAsync($"window.rigPreview.setOption('grid', {(ChkGrid.IsChecked == true ? "true" : "false")})");
    }

    /// <summary>Gửi lên viewer: glb + rig hiện tại. Nếu viewer chưa sẵn sàng thì xếp chờ.</summary>
    private async Task SendLoadAsync()
    {
        // A rebuild always ends any pick in progress, even when the load is only deferred.
        _picking = false;   // dựng lại thì huỷ chế độ chọn điểm trên bản cũ
        if (!_previewReady) { _loadPending = true; return; }
        _loadPending = false;
        // With no rig or folder the page is cleared instead of loaded.
        if (_vm.Rig == null || _vm.RigDir == null) { await JsAsync("window.rigPreview.clear()"); return; }

        var rig = _vm.BuildRig();
        // The model file defaults to model.glb when the rig names none; the ?v= suffix is the
        // file's last-write ticks, so the browser fetches the file again after it changes instead
        // of using a cached copy.
        var glbPath = Path.Combine(_vm.RigDir, string.IsNullOrEmpty(rig.Model) ? "model.glb" : rig.Model);
        var url = AnimLibraryService.ToVirtualUrl(glbPath)
                  + "?v=" + File.GetLastWriteTimeUtc(glbPath).Ticks;
        // The page receives one object, {"glbUrl": url, "rig": rig JSON}; the URL is serialized to
        // escape it, and the rig supplies its own JSON.
        var script = "{" + "\"glbUrl\":" + JsonSerializer.Serialize(url) + ",\"rig\":" + rig.ToJsJson() + "}";
        await JsAsync("window.rigPreview.load(" + script + ")");
    }

    private async Task SendRigUpdateAsync()
    {
        // Called from the debounced rig timer; the pose is re-sent after the update so the current
        // values apply to the changed joints.
        var rig = _vm.BuildRig();
        if (rig == null) return;
        await JsAsync("window.rigPreview.update(" + rig.ToJsJson() + ")");
        await SendPoseAsync();
    }

    private async Task SendPoseAsync()
    {
        // Called from the throttled pose timer, from OnRigLoaded and after each rig update; the
        // whole value set is sent each time.
        var vals = JsonSerializer.Serialize(_vm.PoseValues());
        await JsAsync($"window.rigPreview.setValues({vals})");
    }

    private void ChkOption_Changed(object sender, RoutedEventArgs e)
    {
        // Checkbox events can fire while the XAML is still loading, before the preview exists.
        if (!IsLoaded) return;
        _ = ApplyPreviewOptionsAsync();
    }

    /// <summary>
    /// The command sent is the opposite of the state the page last reported.
    /// </summary>
    private void BtnDemo_Click(object sender, RoutedEventArgs e)
        => _ = JsAsync("window.rigPreview.demo(" + (_demoOn ? "false" : "true") + ")");

    private void BtnResetPose_Click(object sender, RoutedEventArgs e)
    {
        // The demo is stopped before the reset so the page's own animation does not overwrite the
        // zeroed pose.
        if (_demoOn) _ = JsAsync("window.rigPreview.demo(false)");
        _vm.ResetPose();
    }

    private void BtnFit_Click(object sender, RoutedEventArgs e) => _ = JsAsync("window.rigPreview.fit()");

    private async void BtnPickAxis_Click(object sender, RoutedEventArgs e)
    {
        var row = _vm.SelectedPart;
        // The pick is refused for a missing or non-editable row, for track joints, and for driven
        // parts that are not in any constraint, each with its own message.
        if (row == null || !row.IsEditable)
        {
            BTMessage.Show(this, "Chọn 1 bộ phận trong bảng (không phải Thân chính) rồi bấm \"Trục 2 điểm\".",
                "Khai trục bằng 2 điểm", MessageButtons.OK, MessageInfo.Information);
            return;
        }
        if (row.Joint == "track")
        {
            BTMessage.Show(this, "Xích không cần khai trục: guốc, bánh chạy theo vòng xích GalvoFen đã nhận khi nhập.",
                "Khai trục bằng 2 điểm", MessageButtons.OK, MessageInfo.Information);
            return;
        }
        if (row.IsDriven && !_vm.InConstraint(row.Id))
        {
            BTMessage.Show(this,
                $"\"{row.Id}\" là {row.JointLabel.ToLowerInvariant()} nhưng chưa được ghép cơ cấu khi nhập, " +
                "khai trục bằng 2 điểm không làm nó chuyển động được.\n\n" +
                "Vẽ cây trục tại chốt của cả ống và ty (hoặc 2 thanh nối) trong Revit rồi nhập lại.",
                "Khai trục bằng 2 điểm", MessageButtons.OK, MessageInfo.Warning);
            return;
        }
        // A small part that needs no axis and is not driven is switched to a rotation joint before
        // its axis is picked.
        if (!row.NeedsAxis && !row.IsDriven) row.Joint = "rot";   // chi tiết nhỏ không có trục = xoay
        // The pose is zeroed first so the two points are picked on the model at rest.
        _vm.ResetPose();      // tua về 0 trước khi chọn 2 điểm
        _picking = true;
        var ok = await JsAsync($"window.rigPreview.pickAxis({JsonSerializer.Serialize(row.Id)})");
        // Only the JS value true, returned as the text "true", counts as started; null from a
        // preview that is not ready also lands here and clears the pick flag.
        if (ok != "true")
        {
            _picking = false;
            BTMessage.Show(this, "Chưa khai trục được cho \"" + row.Id + "\": bộ phận này không có trong vùng xem trước " +
                "(thiếu nút trong glb) hoặc mô hình chưa nạp xong.", "Khai trục bằng 2 điểm",
                MessageButtons.OK, MessageInfo.Warning);
            return;
        }
        // Focus moves to the viewer for the picking clicks; Esc still reaches the window's
        // PreviewKeyDown and cancels the pick.
        Preview.Focus();
    }

    /// <summary>Nhận trục và tâm từ viewer sau khi chọn 2 điểm.</summary>
    private void OnAxisPicked(JsonElement m)
    {
        // The pick flag is cleared before any checks, so every reply, including cancelled or
        // malformed ones, ends pick mode.
        _picking = false;
        string? id = m.TryGetProperty("part", out var pid) ? pid.GetString() : null;
        var row = id == null ? null : _vm.Parts.FirstOrDefault(r => r.Id == id);
        if (row == null) return;
        // A cancelled pick shows a dialog only when the page also sent an error text.
        if (m.TryGetProperty("cancelled", out _))
        {
            if (m.TryGetProperty("error", out var pe))
                BTMessage.Show(this, "Chưa khai được trục: " + pe.GetString() + ".", "Khai trục bằng 2 điểm",
                    MessageButtons.OK, MessageInfo.Warning);
            return;
        }
        // Axis and centre must each be arrays of exactly three numbers, otherwise nothing is
        // applied; a non-numeric entry makes GetDouble throw, which HandlePreviewMessage swallows.
        double[]? axis = ArrOf("axis"), center = ArrOf("center");
        if (axis == null || center == null) return;
        row.SetPickedAxis(axis, center);

        double[]? ArrOf(string name)
        {
            if (!m.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.Array) return null;
            var arr = v.EnumerateArray().Select(x => x.GetDouble()).ToArray();
            return arr.Length == 3 ? arr : null;
        }
    }


    // ==================== Thư viện ====================
    private void LstLibrary_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes made by code are ignored, and so is a null selection.
        if (_switching) return;
        var sel = _vm.SelectedItem;
        if (sel == null) return;
        // Tránh nạp lại chính cái đang mở (đổi chọn qua lời gọi trong RefreshLibrary)
        if (_vm.HasRig && _vm.OpenedId == sel.Id && !_vm.IsStaged) return;

        // When the user keeps their changes, the list selection goes back to the opened item under
        // _switching; for a staged import OpenedId matches no item, so the selection is cleared.
        if (!ConfirmDiscard())
        {
            _switching = true;
            try { _vm.SelectedItem = _vm.LibraryItems.FirstOrDefault(i => i.Id == _vm.OpenedId); }
            finally { _switching = false; }
            return;
        }

        // If the item cannot be read, the open rig stays as it was, even though the list now
        // highlights the new item.
        var rig = AnimLibraryService.LoadRig(sel.Id);
        if (rig == null)
        {
            BTMessage.Show(this, "Không đọc được dữ liệu của mục thư viện này.",
                "Thư viện diễn hoạt", MessageButtons.OK, MessageInfo.Warning);
            return;
        }
        _vm.Open(rig, sel.Dir, staged: false, sel.Id);
        _ = SendLoadAsync();
    }

    private bool ConfirmDiscard()
    {
        // Returns true without asking when there is nothing to lose.
        if (!_vm.HasRig || !_vm.IsDirty) return true;
        return BTMessage.Confirm(_vm.IsStaged
                ? "Mô hình vừa nhập chưa được lưu vào thư viện. Bỏ bản này?"
                : "Có thay đổi chưa lưu. Bỏ các thay đổi?", "Nhập mô hình diễn hoạt", this, MessageInfo.Warning, defaultNo: true);
    }

    private void BtnDelete_Click(object sender, RoutedEventArgs e)
    {
        var sel = _vm.SelectedItem;
        if (sel == null)
        {
            BTMessage.Show(this, "Chọn 1 mục trong thư viện để xoá.", "Thư viện diễn hoạt",
                MessageButtons.OK, MessageInfo.Information);
            return;
        }
        // System items can be deleted only when CanManageSystem is set; otherwise the dialog
        // points to Save and the reset button.
        if (sel.IsSystem && !_vm.CanManageSystem)
        {
            BTMessage.Show(this,
                $"\"{sel.Name}\" là thư viện hệ thống, không xoá được.\n\n" +
                "Bạn vẫn chỉnh được thông số rồi bấm Lưu. Muốn bỏ phần đã chỉnh thì bấm Mặc định.",
                "Xoá khỏi thư viện", MessageButtons.OK, MessageInfo.Information);
            return;
        }
        var extra = sel.IsSystem
            ? "\n\nĐây là thư viện hệ thống đóng kèm bộ cài: xoá ở máy này thì lần đóng gói sau sẽ thiếu mục này."
            : "";
        if (!BTMessage.Confirm($"Xoá \"{sel.Name}\" khỏi thư viện?\n\nKhông hoàn tác được. " +
                               "Các cảnh đang dùng mục này sẽ báo thiếu mô hình." + extra, "Xoá khỏi thư viện", this, MessageInfo.Warning, defaultNo: true))
            return;
        try
        {
            // If the deleted item is the one open in the editor, it is closed and the preview
            // cleared before its folder is removed.
            if (_vm.OpenedId == sel.Id && !_vm.IsStaged)
            {
                _vm.Close();
                _ = SendLoadAsync();
            }
            AnimLibraryService.DeleteItem(sel.Id);
        }
        catch (Exception ex) { BTMessage.ShowError("Không xoá được mục thư viện.\n\n" + ex.Message, ex, "Thư viện diễn hoạt", this); }
        // The list is refreshed even when the delete failed, keeping the opened id selected if it
        // still exists.
        _switching = true;
        try { _vm.RefreshLibrary(_vm.OpenedId); }
        finally { _switching = false; }
    }

    /// <summary>Bỏ phần thông số riêng của mục hệ thống, xuất hiện lại bản tích hợp.</summary>
    private void BtnResetEdits_Click(object sender, RoutedEventArgs e)
    {
        var sel = _vm.SelectedItem;
        // Applies only to a selected system item that has user edits.
        if (sel == null || !sel.IsSystem || !sel.HasUserEdits) return;
        // Worked out before the refresh, which can change the selection, and used afterwards to
        // decide whether to reload.
        bool isOpened = _vm.OpenedId == sel.Id && !_vm.IsStaged;
        if (isOpened && _vm.IsDirty &&
            !BTMessage.Confirm("Mục đang mở có thay đổi chưa lưu. Bỏ các thay đổi đó?",
                               "Về mặc định", this, MessageInfo.Warning, defaultNo: true))
            return;
        if (!BTMessage.Confirm($"Bỏ các thông số bạn đã chỉnh trên \"{sel.Name}\" (tên, nhóm, khớp, giới hạn...), " +
                               "về bản gốc của thư viện hệ thống?\n\n" +
                               "Các cảnh, thiết bị mặt bằng đang dùng mục này sẽ chạy theo bản gốc.",
                               "Về mặc định", this, MessageInfo.Question, defaultNo: true)) return;
        // A failed reset returns before the list is refreshed, so it still shows the edited state.
        try { AnimLibraryService.ResetUserEdits(sel.Id); }
        catch (Exception ex) { BTMessage.ShowError("Không bỏ được thông số chỉnh riêng.\n\n" + ex.Message, ex, "Về mặc định", this); return; }
        _switching = true;
        try { _vm.RefreshLibrary(sel.Id); }
        finally { _switching = false; }

        if (isOpened)   // nạp lại bản gốc vào khung đang mở
        {
            var rig = AnimLibraryService.LoadRig(sel.Id);
            // If the original cannot be read, the editor keeps the now-discarded edits on screen.
            if (rig != null) { _vm.Open(rig, sel.Dir, staged: false, sel.Id); _ = SendLoadAsync(); }
        }
    }

    private void LstIssues_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Issues with no part id, or whose part is not in the table, only change the issue list's
        // selection.
        var issue = LstIssues.SelectedItem as AnimIssueRow;
        if (issue == null) return;
        string? partId = issue.Part;
        if (string.IsNullOrEmpty(partId)) return;
        var row = _vm.Parts.FirstOrDefault(r => r.Id == partId);
        if (row == null) return;
        _vm.SelectedPart = row;
        ShowPartRow(row);
    }

    private void ShowPartRow(AnimPartRow row)
    {
        // The parts grid sits on the first tab, so that tab is selected first.
        if (TabMain.SelectedIndex != 0) TabMain.SelectedIndex = 0;
        // Scrolling waits until Loaded priority so the grid has laid out after the tab switch, and
        // is skipped if the selection changed in the meantime.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (_vm.SelectedPart == row) GridParts.ScrollIntoView(row);
        }), DispatcherPriority.Loaded);
    }

    private void TxtId_LostFocus(object sender, RoutedEventArgs e)
    {
        if (!_vm.HasRig) return;
        // The typed id is replaced only when normalizing gives a non-empty, different value; text
        // that normalizes to nothing is left as typed until Save validates it.
        var cleaned = AnimLibraryService.ToId(_vm.EditId);
        if (!string.IsNullOrEmpty(cleaned) && cleaned != _vm.EditId) _vm.EditId = cleaned;
    }


    /// <summary>Nhập mô hình vào thư viện. Chọn 1 file glb/fbx, hoặc nhiều file IFC (mỗi file là 1 bộ phận).</summary>
    private async void BtnImport_Click(object sender, RoutedEventArgs e)
    {
        // Asking about unsaved work comes before the file dialog, so cancelling the prompt never
        // opens it.
        if (!ConfirmDiscard()) return;
        var dlg = new OpenFileDialog
        {
            Title       = "Chọn mô hình diễn hoạt (1 file, hoặc nhiều file IFC mỗi file 1 bộ phận)",
            Filter      = "Mô hình diễn hoạt (*.ifc;*.glb;*.fbx)|*.ifc;*.glb;*.fbx"
                        + "|IFC (*.ifc)|*.ifc|glTF nhị phân (*.glb)|*.glb"
                        + "|Cây xanh, hoa (*.fbx: SpeedTree, Revit)|*.fbx",
            CheckFileExists = true,
            Multiselect = true
        };
        if (dlg.ShowDialog(this) != true) return;

        // Sorting without case makes part order stable; mixing non-IFC files into a multi-file
        // selection is refused.
        var files = dlg.FileNames.OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToArray();
        if (files.Length == 0) return;
        if (files.Length > 1 && files.Any(f => !string.Equals(Path.GetExtension(f), ".ifc", StringComparison.OrdinalIgnoreCase)))
        {
            BTMessage.Show(this,
                "Nhập nhiều file cùng lúc chỉ nhận file IFC: mỗi file là 1 bộ phận, tên bộ phận lấy sau dấu \"-\" cuối " +
                "của tên file (vd MayDao-than.ifc, MayDao-can.ifc, MayDao-gau.ifc).\n\n" +
                "File glb, fbx thì chọn từng file.", "Nhập mô hình diễn hoạt",
                MessageButtons.OK, MessageInfo.Warning);
            return;
        }

        string srcPath = files[0];
        string baseName = Path.GetFileNameWithoutExtension(srcPath);
        // Example: MayDao-can.ifc and MayDao-than.ifc give base name MayDao-can after sorting,
        // which is cut at the last dash to MayDao; a name that starts with a dash (cut = 0) is
        // kept whole.
        if (files.Length > 1)   // tên file dạng "MayDao-than": lấy phần trước dấu gạch
        {
            int cut = baseName.LastIndexOf('-');
            if (cut > 0) baseName = baseName.Substring(0, cut).TrimEnd(' ', '_');
        }
        var id = AnimLibraryService.ToId(baseName);
        // A base name that normalizes to an empty id falls back to mo_hinh.
        if (string.IsNullOrEmpty(id)) id = "mo_hinh";
        // Each import writes to a fresh staging folder, which later becomes the rig's folder.
        var   outDir = AnimLibraryService.NewStagingDir();

        var progress = new ProgressWIN("Nhập mô hình diễn hoạt", "ĐANG NHẬP MÔ HÌNH");
        progress.SetFile(files.Length == 1
            ? Path.GetFileName(srcPath)
            : $"{files.Length} file: " + string.Join(", ", files.Select(Path.GetFileName)));
        progress.SetStatus("Đang khởi động công cụ nhập...");
        progress.SetProgress(0);
        RigDocument? rig;
        using (var cts = new CancellationTokenSource())
        {
            // Repeated cancel clicks are ignored once cancellation has been requested.
            progress.CancelRequested += (_, _) =>
            {
                if (cts.IsCancellationRequested) return;
                progress.MarkCancelling("Đang dừng...");
                cts.Cancel();
            };
            progress.ShowOver(this);
            AnimImportResult result;
            try
            {
                // The output and error callbacks may arrive off the UI thread, so both are posted
                // through the dispatcher before touching the progress window.
                result = await AnimLibraryService.RunImportAsync(files, outDir, id, baseName, _vm.ImportKind,
                    line => Dispatcher.InvokeAsync(() => OnImportLine(progress, line)),
                    err => Dispatcher.InvokeAsync(() =>
                    {
                        // Blank error lines are dropped; others are shown in the detail line as
                        // errors.
                        if (err.Trim().Length > 0) progress.SetDetail("Lỗi: " + err.Trim(), true);
                    }),
                    cts.Token);
            }
            finally { progress.CloseProgress(); }

            // Người dùng bấm Dừng
            if (result.Cancelled) return;

            // The error summary goes into the message, and the detail (or the summary, or a fixed
            // text) goes into the attached exception.
            if (!result.Ok)
            {
                BTMessage.ShowError("Không nhập được mô hình.\n\n"
                                    + result.ErrorSummary, new Exception(result.ErrorDetail ?? result.ErrorSummary ?? "Lỗi không rõ"),
                                    "Nhập mô hình diễn hoạt", this);
                return;
            }
            // The import tool's output is read back from rig.json in the staging folder.
            rig = RigDocument.Load(Path.Combine(outDir, "rig.json"));
            if (rig == null)
            {
                BTMessage.Show(this, "Công cụ nhập chạy xong nhưng không đọc được kết quả.",
                    "Nhập mô hình diễn hoạt", MessageButtons.OK, MessageInfo.Warning);
                return;
            }

            // The list selection is cleared under _switching so the staged rig can open without
            // triggering a library load.
            _switching = true;
            try { _vm.SelectedItem = null; }
            finally { _switching = false; }
            _vm.Open(rig, outDir, staged: true, null);
            // If the suggested id is already in the library, a numbered suffix is added so the
            // first save does not silently target the existing item.
            if (_vm.LibraryItems.Any(i => i.Id == _vm.EditId)) _vm.EditId = UniqueId(_vm.EditId);
            await SendLoadAsync();

            // The rig is still opened when it has errors; the user is told the count and where to
            // fix them.
            int errCount = rig.ErrorCount;
            if (errCount > 0)
                BTMessage.Show(this, $"Đã nhập \"{rig.Name}\" nhưng còn {errCount} lỗi (xem tab Kiểm tra theo Rule).\n\n" +
                                     "Lỗi trục sửa được ngay trong bảng (cột Trục, nút Trục 2 điểm). Lỗi cha con cần sửa trong " +
                                     "Revit, Blender hoặc tên file rồi nhập lại.",
                    "Nhập mô hình diễn hoạt", MessageButtons.OK, MessageInfo.Warning);
        } // end using (cts)
    }

    /// <summary>
    /// Tries suffixes _2 to _999 in order, e.g. may_dao with may_dao_2 taken gives may_dao_3; after
    /// that it appends the time as HHmmss without checking the list.
    /// </summary>
    private string UniqueId(string id)
    {
        for (int i = 2; i < 1000; i++)
        {
            var b = id + "_" + i;
            if (!_vm.LibraryItems.Any(x => x.Id == b)) return b;
        }
        return id + "_" + DateTime.Now.ToString("HHmmss");
    }

    /// <summary>Nhận 1 dòng log từ converter: "[i/N] buoc. ...", dòng thường, dòng RESULT.</summary>
    private static void OnImportLine(ProgressWIN progress, string raw)
    {
        var line = raw.Trim();
        // Blank lines, lines starting with === and RESULT lines are not shown.
        if (line.Length == 0 || line.StartsWith("===") || line.StartsWith("RESULT ")) return;
        var mm = StepRx.Match(line);
        // Example: "[2/4] Reading parts." gives cur 2 and total 4, label StepLabels[1], and
        // progress 100·(2−1)/4 = 25, i.e. the bar shows steps already finished.
        if (mm.Success
            && int.TryParse(mm.Groups[1].Value, out int cur)
            && int.TryParse(mm.Groups[2].Value, out int total) && total > 0)
        {
            // A step number outside 1..StepLabels.Length falls back to the text after the bracket,
            // with trailing dots and spaces removed.
            string label = cur >= 1 && cur <= StepLabels.Length
                ? StepLabels[cur - 1]
                : mm.Groups[3].Value.TrimEnd('.', ' ');
            progress.SetStatus($"Bước {cur}/{total} · {label}...");
            progress.SetDetail(null);
            progress.SetProgress(100.0 * (cur - 1) / total);
            return;
        }
        // Any other non-empty line replaces the detail text.
        progress.SetDetail(line);
    }

    /// <summary>
    /// Captures the current step, the total and the rest of the line from text shaped like [n/N]
    /// text.
    /// </summary>
    private static readonly Regex StepRx = new(@"^\[(\d+)/(\d+)\]\s*(.*)$");

    // Nhãn hiển thị cho từng bước nhập, theo thứ tự bước
    private static readonly string[] StepLabels =
    {
        "Đọc file", "Nhận bộ phận, khớp, trục", "Ghi mô hình", "Ghi thông số"
    };


    /// <summary>Dựng xong trong viewer -> ghi vào thư viện (mã theo tên thiết bị + đường dẫn ngắn).</summary>
    private async void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        // Ctrl+S can arrive before the focused text box loses focus, so its binding is pushed
        // first so the view model sees the last typed value.
        if (!_vm.HasRig || _vm.RigDir == null) return;
        // Rời ô chữ để Text ràng buộc đẩy giá trị sang VM
        if (Keyboard.FocusedElement is TextBox tb)
            tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        // The id is normalized before validation; an id that is still invalid keeps the dialog
        // open and focuses the id box.
        _vm.EditId = AnimLibraryService.ToId(_vm.EditId);
        if (!AnimLibraryService.IsValidId(_vm.EditId))
        {
            BTMessage.Show(this, "Mã chưa hợp lệ: chỉ gồm chữ thường không dấu, số và _ (vd may_dao_08).",
                "Lưu vào thư viện", MessageButtons.OK, MessageInfo.Warning);
            TxtId.Focus();
            return;
        }
        string id = _vm.EditId!;
        // replacing means an item folder already exists under this id; sameItem means that item is
        // the one already open and not a staged import.
        bool replacing = Directory.Exists(AnimLibraryService.ItemDir(id));
        bool sameItem  = !_vm.IsStaged && _vm.OpenedId == id;   // đang mở đúng mục này: lưu chính nó

        // Mục đang mở lưu dạng phần chỉnh riêng: ghi ngay, không hỏi.
        if (sameItem && _vm.SavesAsUserEdits) { SaveUserEdits(id); return; }

        // Another folder under this id that is a system item may be overwritten only when
        // CanManageSystem is set.
        bool systemKeepsName = replacing && !sameItem && AnimLibraryService.IsSystemItem(id);
        if (systemKeepsName && !_vm.CanManageSystem)
        {
            BTMessage.Show(this, $"Mã \"{id}\" thuộc thư viện hệ thống, không ghi đè được. Đặt mã khác (vd {id}_2).",
                "Lưu vào thư viện", MessageButtons.OK, MessageInfo.Warning);
            TxtId.Focus();
            return;
        }
        // Overwriting a different existing item always needs confirmation, defaulting to No.
        if (replacing && !sameItem &&
            !BTMessage.Confirm(
                $"Thư viện đã có mục mã \"{id}\". Ghi đè mục đó?" + (systemKeepsName ? "\n\nĐây là thư viện hệ thống (đóng kèm bộ cài)." : ""),
                "Lưu vào thư viện", this, MessageInfo.Warning, defaultNo: true))
            return;

        // Mục hệ thống đang mở mà người dùng đặt mã khác: lưu thành mục của người dùng,
        // mục hệ thống gốc vẫn nguyên cho các cảnh đang dùng
        bool forkSystemCopy = !_vm.IsStaged && _vm.IsSystem && !sameItem && !_vm.CanManageSystem;
        bool renameMove = false;   // đổi mã từ mục đã có, MỚI chuyển hẳn, mặc định giữ mục cũ

        // Keeping the system original costs nothing, so this prompt defaults to Yes.
        if (forkSystemCopy)
        {
            if (!BTMessage.Confirm(
                    $"Lưu thành mục mới \"{id}\" của bạn (bản chép từ thư viện hệ thống, sửa và xoá tự do).\n\n" +
                    $"Mục hệ thống \"{_vm.OpenedId}\" giữ nguyên, các cảnh đang dùng mục đó không đổi.",
                    "Lưu vào thư viện", this, MessageInfo.Question, defaultNo: false))
                return;
        }
        else if (!_vm.IsStaged && !sameItem && _vm.OpenedId != null)
        {
            // Đang sửa mục đã có rồi đổi mã: hỏi chuyển hẳn hay giữ mục cũ.
            renameMove = BTMessage.Confirm(
                $"Đổi mã \"{_vm.OpenedId}\" thành \"{id}\".\n\n" +
                $"Có: chuyển hẳn sang mã mới, bỏ mục \"{_vm.OpenedId}\". " +
                $"Các cảnh diễn hoạt đang dùng mã cũ sẽ báo thiếu mô hình.\n" +
                $"Không (khuyên dùng): giữ nguyên mục \"{_vm.OpenedId}\", lưu các thay đổi thành mục mới \"{id}\".",
                "Lưu vào thư viện", this, MessageInfo.Question, defaultNo: true);
        }

        try
        {
            // The timestamp uses the sortable yyyy-MM-ddTHH:mm:ss pattern in the invariant
            // culture.
            var rig = _vm.BuildRig();
            rig.Updated = DateTime.Now.ToString("s", CultureInfo.InvariantCulture);
            if (forkSystemCopy) rig.IsSystem = null;   // mục mới của người dùng
            // The demo is stopped before the snapshot so the thumbnail is not taken partway
            // through the animation.
            if (_demoOn) await JsAsync("window.rigPreview.demo(false)");

            // Ảnh xem trước 256px chụp từ viewer.
            string? snap = await SnapshotAsync();
            string src = _vm.RigDir;
            // Mục mới: chuyển từ thư mục tạm; đổi mã: chép (hoặc chuyển hẳn) sang mã mới
            string dest = _vm.IsStaged
                ? AnimLibraryService.CommitToLibrary(src, id, move: true)     // bỏ hẳn thư mục tạm
                : sameItem ? src
                : AnimLibraryService.CommitToLibrary(src, id, move: renameMove);
            rig.Save(Path.Combine(dest, "rig.json"));
            bool isSystemRig = rig.IsSystem == true;
            // A system rig that already has a thumb.png keeps it; otherwise the decoded snapshot
            // is written, and a bad snapshot or write failure is ignored.
            bool keptThumb = isSystemRig && File.Exists(Path.Combine(dest, "thumb.png"));
            if (snap != null && !keptThumb)
            {
                try { File.WriteAllBytes(Path.Combine(dest, "thumb.png"), Convert.FromBase64String(snap)); }
                catch (Exception) { }
            }
            // Failures while clearing user edits are ignored so a successful save is still
            // recorded.
            try
            {
                // Lưu vào gốc hệ thống: bản chép ở users\ (nếu có) che mất gốc, phải bỏ cho thấy bản mới.
                if (_vm.CanManageSystem) AnimLibraryService.ResetUserEdits(id);
                // Chuyển hẳn sang mã mới: dọn phần chỉnh riêng còn theo mã cũ.
                if (renameMove && _vm.OpenedId != null && _vm.OpenedId != id) AnimLibraryService.ResetUserEdits(_vm.OpenedId);
            }
            catch (Exception) { }
            // User edits are flagged only for system rigs, and only when the service reports they
            // exist.
            _vm.MarkSaved(dest, id, isSystem: isSystemRig, hasUserEdits: AnimLibraryService.HasUserEdits(id) && isSystemRig);
            _switching = true;
            try { _vm.RefreshLibrary(id); }
            finally { _switching = false; }
            // The preview is reloaded only when the rig's folder changed, because its glb URL
            // points into the old folder.
            if (!string.Equals(src, dest, StringComparison.OrdinalIgnoreCase))
                await SendLoadAsync();
        }
        catch (Exception ex)
        {
            BTMessage.ShowError("Không lưu được vào thư viện.\n\n" + ex.Message, ex, "Lưu vào thư viện", this);
        }
    }

    /// <summary>Ghi phần chỉnh riêng của mục hệ thống, không hỏi.</summary>
    private void SaveUserEdits(string id)
    {
        // Saves into the user-edits store instead of the item folder, so RigDir is passed back
        // unchanged to MarkSaved.
        try
        {
            var rig = _vm.BuildRig();
            // The returned flag tells whether the item still has its own edits after saving, and
            // becomes the row's user-edits mark.
            bool hadOwn = AnimLibraryService.SaveUserEdits(id, rig);
            _vm.MarkSaved(_vm.RigDir!, id, isSystem: true, hasUserEdits: hadOwn);
            _switching = true;
            try { _vm.RefreshLibrary(id); }
            finally { _switching = false; }
        }
        catch (Exception ex)
        {
            BTMessage.ShowError("Không lưu được thông số chỉnh riêng.\n\n" + ex.Message, ex, "Lưu vào thư viện", this);
        }
    }

    /// <summary>Ảnh hiện tại trong viewer, base64 không tiền tố, null nếu không lấy được.</summary>
    private async Task<string?> SnapshotAsync()
    {
        // The page is asked for a 256 px image; an empty result or the text null means it could
        // not produce one.
        var r = await JsAsync("window.rigPreview && window.rigPreview.snapshot(256)");
        if (string.IsNullOrEmpty(r) || r == "null") return null;
        try
        {
            // ExecuteScriptAsync cho chuỗi JSON đã mã hoá, giải lại để lấy nội dung thực
            var s = JsonSerializer.Deserialize<string>(r);
            const string prefix = "data:image/png;base64,";
            return s != null && s.StartsWith(prefix, StringComparison.Ordinal) ? s.Substring(prefix.Length) : null;
        }
        catch { return null; }
    }
}
