/*
 * Connects the main window to the embedded 3D viewer and drives the slide-in application menu.
 * Viewer messages come in through HandleExtraViewerMessage: model load and unload results complete
 * pending model operations, pie-menu commands are queued onto the dispatcher, and other message
 * families are handed to their services by type prefix. GUID lookups are request/reply pairs:
 * LookupIfcGuidsAsync registers a waiter under a fresh request id, and HandleIfcGuidLookupResult
 * completes that waiter when the viewer answers with the same id. The app menu is a popup that
 * slides in on a shared TranslateTransform, and a generation counter stops a stale close animation
 * from hiding a newer opening.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using GalvoFen.Controls;
using GalvoFen.License;
using GalvoFen.Models;
using GalvoFen.Services;

namespace GalvoFen
{
    public partial class MainWindow
    {
        /// <summary>Hủy chọn hiện tại TRONG webview (model + các WIN khác dùng chung primary selection).</summary>
        public async Task ClearSelectionPublic()
        {
            // The local selection is cleared first, so the model state is reset even when the
            // viewer is not ready and the method returns early below.
            _selectedGroups.Clear();
            try
            {
                // Builds a payload with an empty groups array so that other windows sharing the
                // primary selection also clear theirs. The root element is only valid inside this
                // using scope.
                using var doc = JsonDocument.Parse("{\"groups\":[]}");
                Plan.LiveViewService.OnPrimarySelection(doc.RootElement);
            }
            catch (Exception ex) { Debug.WriteLine($"[MainWindow ClearSelection] {ex}"); }
            var core = WebViewer?.CoreWebView2;
            if (core == null || !_viewerReady) return;
            // The script checks that the bim4d.live namespace exists and returns null otherwise,
            // so a page without it does not raise a script error.
            try { await core.ExecuteScriptAsync("(window.bim4d && window.bim4d.live) ? (window.bim4d.live.applySelection([], null), true) : null"); }
            catch (Exception ex) { Debug.WriteLine($"[MainWindow ClearSelection] {ex}"); }
        }

        /// <summary>Script cập nhật trạng thái mục "hoàn tác" của menu tròn 3D.</summary>
        internal static string PieUndoInfoScript()
        {
            var menu = GalvoFen.Services.Bim3dUndoService.Instance;
            // PeekUndo may be null. A null or blank description falls back to a generic "last
            // step" label.
            string peek = menu.PeekUndo?.Description;
            // Serializes to an object with enabled and state, for example
            // {"enabled":false,"state":"…"} when nothing can be undone.
            object stateVal = menu.CanUndo
                ? (object)new
                {
                    enabled = true,
                    state = "Hoàn tác: " + (string.IsNullOrWhiteSpace(peek)
                        ? "bước vừa làm" : peek),
                }
                : new
                {
                    enabled = false,
                    state = "Chưa có thao tác 3D nào để hoàn tác.",
                };
            // The generated script is a no-op returning null when the page has not defined
            // window.__pie3d.
            return "window.__pie3d ? window.__pie3d.update('undo', "
                + JsonSerializer.Serialize(stateVal) + ") : null";
        }

        /// <summary>
        /// Runs one pie-menu command on the UI thread. An unknown command does nothing. Every
        /// failure is logged and also surfaced to the user through Bim3dUndoService.Report, so the
        /// task never faults for its caller.
        /// </summary>
        internal async Task RunViewerCmdAsync(string cmd)
        {
            try
            {
                switch (cmd)
                {
                    case "hide":
                        await HideSelectedElementPublic();
                        break;
                    case "unhideAll":
                        await UnhideAllElementsPublic();
                        GalvoFen.Services.Bim3dUndoService.Report("Đã hiện tất cả cấu kiện.");
                        break;
                    case "isolate":
                    {
                        // Isolate needs at least one selected element. With an empty selection it
                        // only reports a message and hides nothing.
                        var sel = GetCurrentSelectionGlobalIds();
                        if (sel.Count == 0)
                        {
                            GalvoFen.Services.Bim3dUndoService.Report(
                                "Chưa chọn cấu kiện nào.");
                            break;
                        }
                        await HideAllExceptPublic(sel, "Chỉ hiện phần đang chọn");
                        break;
                    }
                    case "undo":
                    {
                        var u = GalvoFen.Services.Bim3dUndoService.Instance;
                        // Undo and redo are guarded by CanUndo and CanRedo, so an empty history
                        // gives a message instead of calling into the service.
                        if (!u.CanUndo)
                        {
                            GalvoFen.Services.Bim3dUndoService.Report(
                                "Chưa có thao tác 3D nào để hoàn tác.");
                            break;
                        }
                        u.Undo();
                        break;
                    }
                    case "redo":
                    {
                        var r = GalvoFen.Services.Bim3dUndoService.Instance;
                        if (!r.CanRedo)
                        {
                            GalvoFen.Services.Bim3dUndoService.Report(
                                "Chưa có thao tác 3D nào để làm lại.");
                            break;
                        }
                        r.Redo();
                        break;
                    }
                    case "saveView":
                    {
                        // Lưu góc nhìn bằng đúng nút camera của vùng 3D.
                        var cam = _editorPanel?.ViewerPanel?.btCamera;
                        if (cam == null)
                        {
                            GalvoFen.Services.Bim3dUndoService.Report(
                                "Chưa lưu được góc nhìn: vùng 3D chưa sẵn sàng.");
                            break;
                        }
                        // Raising the Click routed event on the viewer's camera button reuses that
                        // button's own save-view handler.
                        cam.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                App.WriteErrorLog("MainWindow.RunViewerCmdAsync", ex);
                GalvoFen.Services.Bim3dUndoService.Report(
                    "Lệnh của menu tròn bị lỗi: " + ex.Message);
            }
        }
        /// <summary>Mở panel dock theo id nếu panel đã có trong host và đang ẩn.</summary>
        public void ShowDockPanelPublic(string id)
        {
            try
            {
                // Only shows a panel that the dock host already holds and that is hidden. An
                // unknown id, or a missing host, returns without creating anything.
                var target = ViewerDockTarget;
                var existing = target?.GetPanel(id);
                if (existing == null || existing.IsVisible) return;
                target.ShowPanel(id, null);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[MainWindow ShowDockPanel] {ex}");
            }
        }

        /// <summary>Yêu cầu lấy ngữ cảnh IFC — JS trả message 'ifcGuidLookupResult'
        /// (HandleIfcGuidLookupResult). Trả null nếu lỗi/timeout.</summary>
        public async Task<IfcGuidLookupResult> LookupIfcGuidsAsync(IEnumerable<int> labels, IEnumerable<string> guids, TimeSpan? timeout = null, bool withInfo = false)
        {
            // A null result means failure (viewer not ready, send failed, or timeout). An empty
            // result object means there was nothing to look up.
            if (!_viewerReady) return null;
            if (WebViewer?.CoreWebView2 == null) return null;
            var waiter = new GuidLookupWaiter();
            // Raw ids are grouped per model for the request. LabelByRaw records each (model, raw)
            // pair's original label so that replies can be mapped back to the caller's labels.
            var byModel = new Dictionary<string, List<int>>(StringComparer.Ordinal);
            foreach (var label in (labels ?? Enumerable.Empty<int>()).Distinct())
            {
                // Labels that cannot be decoded, or that decode to an empty model id, are dropped
                // without a message.
                if (PsetsDataService.Instance.TryDecodeGlobalId(label, out var modelId, out var raw) && !string.IsNullOrEmpty(modelId))
                {
                    if (!byModel.TryGetValue(modelId, out var rawList)) { rawList = new List<int>(); byModel[modelId] = rawList; }
                    rawList.Add(raw);
                    waiter.LabelByRaw[(modelId, raw)] = label;
                }
            }
            // Blank GUIDs are removed, and duplicates are removed with a case-sensitive ordinal
            // comparison.
            var guidList = (guids ?? Enumerable.Empty<string>()).Where(g => !string.IsNullOrWhiteSpace(g)).Distinct(StringComparer.Ordinal).ToList();
            if (byModel.Count == 0 && guidList.Count == 0) return new IfcGuidLookupResult();

            // The waiter is registered before the request is sent, so even an immediate reply
            // finds it by reqId.
            var reqId = Guid.NewGuid().ToString("N");
            _guidLookupWaiters[reqId] = waiter;
            try
            {
                var payload = new
                {
                    reqId,
                    entries = byModel.Select(kv => new { modelId = kv.Key, ids = kv.Value }).ToList(),
                    guids = guidList,
                    withInfo
                };
                if (!await TrySendToViewerAsync("ifcGuidLookup", payload)) return null;
                // The default budget is 90 seconds when the caller passes no timeout.
                var budget = timeout ?? TimeSpan.FromSeconds(90);
                // Races the reply against a delay. If the delay wins, a late reply later finds no
                // waiter, because the finally block removes it, and is ignored.
                if (await Task.WhenAny(waiter.Tcs.Task, Task.Delay(budget)) != waiter.Tcs.Task)
                {
                    App.WriteErrorLog("MainWindow.LookupIfcGuidsAsync",
                        new TimeoutException($"Viewer không trả lời ifcGuidLookup sau {budget.TotalSeconds:0} giây"));
                    return null;
                }
                // The task has already completed here, so this await only unwraps the result.
                return await waiter.Tcs.Task;
            }
            finally
            {
                // Runs on every exit path, including a failed send and a timeout, so the waiter
                // table does not grow.
                _guidLookupWaiters.Remove(reqId);
            }
        }

        private void HandleIfcGuidLookupResult(JsonElement msg)
        {
            // The request id is read before any thread switch. A missing or non-string reqId
            // becomes an empty string and matches no waiter.
            var reqId = msg.TryGetProperty("reqId", out var rEl) && rEl.ValueKind == JsonValueKind.String ? rEl.GetString() ?? "" : "";
            if (!Dispatcher.CheckAccess())
            {
                // Invoke is synchronous, so the element is used before the caller's message
                // handling returns.
                Dispatcher.Invoke(() => HandleIfcGuidLookupResult(msg));
                return;
            }
            // A reply with an unknown or expired reqId is dropped.
            if (!_guidLookupWaiters.TryGetValue(reqId, out var waiter)) return;
            var result = new IfcGuidLookupResult();
            if (msg.TryGetProperty("results", out var resArr) && resArr.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in resArr.EnumerateArray())
                {
                    var modelId = item.TryGetProperty("modelId", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() ?? "" : "";
                    // An id must be a JSON number that fits in Int32. Anything else becomes -1 and
                    // the entry is skipped.
                    var raw = item.TryGetProperty("id", out var iEl) && iEl.ValueKind == JsonValueKind.Number && iEl.TryGetInt32(out var v) ? v : -1;
                    if (string.IsNullOrEmpty(modelId) || raw < 0) continue;
                    var ctx = item.TryGetProperty("ctx", out var cEl) && cEl.ValueKind == JsonValueKind.String ? cEl.GetString() : null;
                    // If the viewer returns an id that was not requested, its label is rebuilt
                    // with EncodeGlobalId instead of coming from the request map.
                    var label = waiter.LabelByRaw.TryGetValue((modelId, raw), out var lab) ? lab : PsetsDataService.Instance.EncodeGlobalId(modelId, raw);
                    // Label entries are kept even when ctx is null. GUID entries below are kept
                    // only when ctx is non-blank.
                    result.AddLabelContext(label, ctx);
                }
            }
            if (msg.TryGetProperty("guidResults", out var gr) && gr.ValueKind == JsonValueKind.Object)
            {
                foreach (var p in gr.EnumerateObject())
                {
                    var ctx = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : null;
                    if (!string.IsNullOrWhiteSpace(ctx)) result.AddGuidContext(p.Name, ctx);
                }
            }
            // TrySetResult lets a duplicate reply for the same reqId pass without throwing.
            // Because the completion source runs continuations asynchronously, the awaiting lookup
            // does not resume inside this handler.
            waiter.Tcs.TrySetResult(result);
        }

        /// <summary>Xử lý các loại thông điệp phụ từ 3D viewer (model, lookup, menu tròn, mặt cắt, dịch vụ khác).</summary>
        private void HandleExtraViewerMessage(string type, JsonElement msg)
        {
            switch (type)
            {
                case "modelUnloaded":
                case "modelReloaded":
                case "modelUnloadFailed":
                case "modelReloadFailed":
                case "modelLoadFailed":
                {
                    // A missing modelId becomes an empty string. CompleteModelOp then only matches
                    // waiters by requestId.
                    var modelId2 = ReadString(msg, "modelId") ?? "";
                    var requestId = ReadString(msg, "requestId");
                    var detail = ReadString(msg, "message");
                    // -1 marks a missing totalModels, and in that case the viewer panel status is
                    // not updated.
                    var total3 = ReadInt(msg, "totalModels", -1);
                    var totalCount3 = ReadInt(msg, "totalCount", 0);
                    // Only unload and reload count as success. Every *Failed type completes its
                    // waiter with ok = false.
                    var ok3 = type == "modelUnloaded" || type == "modelReloaded";
                    if (total3 >= 0)
                    {
                        // A failed load names its file; the other failures, unload included, show "Reload lỗi".
                        var statMsg = type switch
                        {
                            "modelUnloaded" => "đã gỡ: " + IfcStorageService.GetModelDisplayName(modelId2),
                            "modelReloaded" => "vừa Reload: " + (ReadString(msg, "fileName") ?? modelId2),
                            "modelLoadFailed" => "không tải được: " + (ReadString(msg, "fileName") ?? modelId2),
                            _ => "Reload lỗi"
                        };
                        // For example, totalModels 2 with a modelLoadFailed message carrying
                        // fileName "a.ifc" gives the status "không tải được: a.ifc".
                        _editorPanel?.ViewerPanel?.NotifyModelsChanged(total3, totalCount3, statMsg);
                    }

                    // Runs whether or not the status line was updated, so waiters are completed
                    // even when totalModels is missing.
                    CompleteModelOp(requestId, modelId2, ok3, detail);
                    break;
                }
                case "ifcGuidLookupResult":
                    HandleIfcGuidLookupResult(msg);
                    break;
                case "viewerCmd":
                    HandleViewerCmd(msg);
                    break;
                case "sectionOpen":
                    GalvoFen.Views.SectionWIN.OpenPrimary();
                    break;
                case "sectionState":
                    // A section state that is not a JSON object is passed on as an empty string.
                    string secRaw = msg.TryGetProperty("sec", out var sp)
                        && sp.ValueKind == JsonValueKind.Object
                        ? sp.GetRawText() : "";
                    Plan.PerspectiveService.OnSectionChanged(null, secRaw);
                    break;
                default:
                    // Prefixes are tested in order (coord, terrain, env) with ordinal,
                    // case-sensitive matching. Types that match nothing fall through to the final
                    // break and are ignored.
                    if (type != null
                        && type.StartsWith("coord", StringComparison.Ordinal))
                    {
                        Coord.CoordFrameService.Instance.OnViewerMessage(type, msg);
                        break;
                    }
                    if (type != null
                        && type.StartsWith("terrain", StringComparison.Ordinal))
                    {
                        Terrain.TerrainService.Instance.OnViewerMessage(
                            type, msg);
                        break;
                    }
                    if (type != null
                        && type.StartsWith("env", StringComparison.Ordinal))
                    {
                        SceneEnv.SceneEnvService.Instance.OnViewerMessage(
                            type, msg);
                        break;
                    }
                    if (Evnovik.ElementView.Handles(type))
                    {
                        // Clone gives an element that does not depend on the incoming message's
                        // JsonDocument, so the handler can keep it after this call returns.
                        Evnovik.ElementView.Instance.OnViewerMessage(type, msg.Clone());
                        break;
                    }
                    if (Views.MatLibStore.Handles(type))
                    {
                        Views.MatLibStore.OnMessage(type, msg.Clone(), WebViewer?.CoreWebView2);
                        break;
                    }
                    break;
            }
        }

        /// <summary>Lệnh từ menu tròn 3D: 'undoInfo' trả trạng thái hoàn tác ngay,
        /// các lệnh khác chạy qua dispatcher.</summary>
        private void HandleViewerCmd(JsonElement msg)
        {
            string cmd = ReadString(msg, "cmd") ?? "";
            // undoInfo is answered by pushing the current undo state into the pie menu, not by
            // running a command.
            if (cmd == "undoInfo")
            {
                // Queued with BeginInvoke, so the webview script call runs later on the UI thread
                // and not inside message handling. Its exceptions are only written to debug
                // output.
                Dispatcher.BeginInvoke((Action)(async () =>
                {
                    try
                    {
                        var c = WebViewer?.CoreWebView2;
                        if (c != null) await c.ExecuteScriptAsync(PieUndoInfoScript());
                    }
                    catch (Exception ex) { Debug.WriteLine($"[MainWindow undoInfo] {ex}"); }
                }));
                return;
            }
            // cmd is read before queuing, so the message element is not needed later. The
            // discarded task cannot fault, because RunViewerCmdAsync catches everything.
            Dispatcher.BeginInvoke((Action)(() => { _ = RunViewerCmdAsync(cmd); }));
        }

        private static string ReadString(JsonElement msg, string name)
        {
            // Returns null when msg is not an object, or when the property is missing or is not a
            // string.
            return msg.ValueKind == JsonValueKind.Object
                && msg.TryGetProperty(name, out var el)
                && el.ValueKind == JsonValueKind.String
                    ? el.GetString()
                    : null;
        }

        private static int ReadInt(JsonElement msg, string name, int fallback)
        {
            // Falls back when the property is missing, not a number, or not an Int32 (for example
            // 3.5 or 3000000000).
            return msg.ValueKind == JsonValueKind.Object
                && msg.TryGetProperty(name, out var el)
                && el.ValueKind == JsonValueKind.Number
                && el.TryGetInt32(out var v)
                    ? v
                    : fallback;
        }

        public void OpenAppMenu()
        {
            // While a close animation is still running the popup counts as open, so this returns
            // without starting a new slide-in.
            if (AppMenuPopup.IsOpen) return;
            EnsureAppMenuWired();
            RefreshAppMenu();
            // The menu fills the work area's height, with a minimum of 240.
            AppMenuRoot.Height = Math.Max(240, WorkArea.ActualHeight);
            // A new generation makes any pending close animation's Completed handler see a
            // mismatch and leave the popup open.
            _appMenuGeneration++;
            _appMenuClosing = false;
            // Clears any running animation on X first. Otherwise the animation would override the
            // local value set next.
            AppMenuShift.BeginAnimation(TranslateTransform.XProperty, null);
            // Starts off-screen at -324, the same offset the close animation slides to.
            AppMenuShift.X = -324;
            AppMenuPopup.IsOpen = true;
            // The toggle button shows an arrow icon while open. AppMenuPopup_Closed restores the
            // menu icon.
            ButtonAppMenu.Tag = TryFindResource("GeoArrowLeft");
            var slide = new DoubleAnimation(0, TimeSpan.FromMilliseconds(220))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            // Slides from -324 to 0 over 220 ms with ease-out.
            AppMenuShift.BeginAnimation(TranslateTransform.XProperty, slide);
        }

        public void CloseAppMenu(bool animate = true)
        {
            if (!AppMenuPopup.IsOpen) return;
            // Non-animated close hides the popup at once. AppMenuPopup_Closed then resets the flag
            // and the offset.
            if (!animate)
            {
                AppMenuPopup.IsOpen = false;
                return;
            }
            if (_appMenuClosing) return;        // bấm lặp — đang đóng
            _appMenuClosing = true;
            // Captures this close's generation for comparison in the Completed handler.
            int generation = ++_appMenuGeneration;
            // Slides back out to -324 over 160 ms with ease-in.
            var slide = new DoubleAnimation(-324, TimeSpan.FromMilliseconds(160))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };
            slide.Completed += (_, _) =>
            {
                // Mở lại giữa chừng → không được đóng nhầm phiên mới.
                if (generation == _appMenuGeneration) AppMenuPopup.IsOpen = false;
            };
            AppMenuShift.BeginAnimation(TranslateTransform.XProperty, slide);
        }

        private void AppMenuPopup_Closed(object sender, EventArgs e)
        {
            // Runs for both animated and immediate closes. It resets the state so the next
            // OpenAppMenu starts from a known offset.
            _appMenuClosing = false;
            AppMenuShift.BeginAnimation(TranslateTransform.XProperty, null);
            AppMenuShift.X = 0;
            ButtonAppMenu.Tag = TryFindResource("GeoMenu");
        }

        private void EnsureAppMenuWired()
        {
            // The guard makes sure window and service handlers are attached once. Without it, each
            // opening would stack duplicate handlers.
            if (_appMenuWired) return;
            _appMenuWired = true;
            PreviewKeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape && AppMenuPopup.IsOpen)
                {
                    // Escape closes with animation and marks the key handled only while the popup
                    // is open.
                    CloseAppMenu();
                    e.Handled = true;
                }
            };
            // Deactivating, minimizing, moving or resizing the window closes the popup
            // immediately, without animation.
            Deactivated += (_, _) => CloseAppMenu(animate: false);
            StateChanged += (_, _) => CloseAppMenu(animate: false);
            LocationChanged += (_, _) => CloseAppMenu(animate: false);
            SizeChanged += (_, _) => CloseAppMenu(animate: false);
            // Danh sách Recent của popup luôn theo dịch vụ Recent khi popup đang mở.
            RecentFilesService.Instance.Changed += () =>
            {
                if (AppMenuPopup.IsOpen) RefreshAppMenuRecent();
            };
        }

        private void RefreshAppMenu()
        {
            // The version text is cached after the first call, see GetAppVersionText.
            AppMenuVersion.Text = "BIM 3D · 4D · 5D  ·  " + GetAppVersionText();
            RefreshAppMenuRecent();
            RefreshAppMenuAccount();
            // The update badge reflects NotificationCenterService at the moment of opening, not
            // live changes.
            AppMenuUpdateBadge.Visibility = NotificationCenterService.HasAppUpdate
                ? Visibility.Visible : Visibility.Collapsed;
        }

        private void RefreshAppMenuRecent()
        {
            // Null when no project is open. IsSameFilePath then returns false and no entry is
            // excluded.
            string currentPath = ProjectContext.Current?.SourceInbPath;
            // Shows at most five entries and skips blank paths, the open project and files that no
            // longer exist. File.Exists runs for each path on every refresh.
            var items = RecentFilesService.Instance.RecentPaths
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Where(p => !IsSameFilePath(p, currentPath))     // dự án đang mở không tính là "Recent"
                .Where(File.Exists)
                .Take(5)
                .Select(p => new RecentProjectItem(p))
                .ToList();
            AppMenuRecentList.ItemsSource = items;
            AppMenuRecentEmpty.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>Chip tài khoản trong popup — license đang kích
        /// hoạt + gói + hạn (cảnh báo đỏ khi còn 7 ngày trở xuống).</summary>
        private void RefreshAppMenuAccount()
        {
            var lic = LicenseService.Current;
            // An unactivated license shows an activation prompt and returns before the name, tier
            // or expiry are read.
            if (lic.NeedsActivation)
            {
                AppMenuAccountName.Text = "Chưa kích hoạt license";
                AppMenuAccountStatus.Text = "Bấm để nhập key kích hoạt";
                AppMenuAccountStatus.Foreground = Brushes.OrangeRed;
                return;
            }
            // Falls back to the Windows user name. Any error while loading saved contact info is
            // ignored and keeps that fallback.
            string name = Environment.UserName;
            try
            {
                var info = lic.LoadSavedContactInfo();
                if (!string.IsNullOrWhiteSpace(info?.ContactName))
                    name = info.ContactName;
            }
            catch { }
            AppMenuAccountName.Text = name;
            string tier = lic.IsInternal ? "Nội bộ"
                : (lic.Tier == "full" ? "Gói Full" : "Gói dùng thử");
            // Uses the theme green brush when the resource exists, and SeaGreen otherwise.
            var accent = TryFindResource("BeltarixGreenBrush") as Brush
                         ?? Brushes.SeaGreen;
            string exp;
            if (lic.LicenseExpiresUtc.HasValue)
            {
                // Rounds up to whole days: 6.2 days left gives 7 and turns red, 7.1 gives 8 and
                // stays green, 0.3 gives "còn 1 ngày", and any time already past gives 0 or less
                // and shows as expired.
                int daysLeft = (int)Math.Ceiling(
                    (lic.LicenseExpiresUtc.Value - DateTime.UtcNow).TotalDays);
                if (daysLeft <= 0)
                {
                    exp = "đã hết hạn";
                    accent = Brushes.OrangeRed;
                }
                else
                {
                    exp = $"còn {daysLeft} ngày";
                    if (daysLeft <= 7) accent = Brushes.OrangeRed;
                }
            }
            else exp = "không giới hạn";
            AppMenuAccountStatus.Text = tier + " · " + exp;
            AppMenuAccountStatus.Foreground = accent;
        }

        private static string GetAppVersionText()
        {
            // The text is computed once per process. The fallback label is cached too, so a failed
            // lookup is not retried.
            if (_appVersionText != null) return _appVersionText;
            string ver = null;
            try
            {
                var um = new Velopack.UpdateManager(UpdateService.FeedUrl);
                // A version is read only when the app runs from a Velopack installation.
                // Otherwise, or on any error, the development-build label is used.
                if (um.IsInstalled) ver = um.CurrentVersion?.ToString();
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[MainWindow GetVersion] {ex}");
            }
            _appVersionText = string.IsNullOrWhiteSpace(ver) ? "bản phát triển" : "v" + ver;
            return _appVersionText;
        }

        private static bool IsSameFilePath(string a, string b)
        {
            // A blank path never matches, even against another blank path.
            if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
            try
            {
                // Compares normalized full paths case-insensitively. If GetFullPath throws on an
                // invalid path, the raw strings are compared instead.
                return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
            }
        }

        private void RunFromAppMenu(Action action)
        {
            // Closes without animation so the popup is already hidden when the action's own
            // windows or dialogs appear.
            CloseAppMenu(animate: false);
            // Chạy thao tác sau khi popup đã đóng hẳn.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() =>
            {
                // Any exception from the action is shown to the user in an error dialog instead of
                // escaping the dispatcher.
                try { action(); }
                catch (Exception ex) { BTMessage.ShowError("Không thực hiện được thao tác:\n" + ex.Message, ex, "GalvoFen", this); }
            }));
        }

        private void OpenExternalUrl(string url)
        {
            try
            {
                // UseShellExecute hands the URL to the system's default handler. On failure the
                // URL is shown so the user can open it by hand.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception)
            {
                BTMessage.Show(this, "Không mở được trình duyệt. Bạn có thể tự mở địa chỉ sau:\n" + url, "GalvoFen", MessageButtons.OK, MessageInfo.Warning, MessageResult.None);
            }
        }

        // App-menu event handler
        private void ButtonAppMenu_Click(object sender, RoutedEventArgs e)
        {
            // Toggles the menu. During a close animation, CloseAppMenu returns early because of
            // the closing flag.
            if (AppMenuPopup.IsOpen) CloseAppMenu();
            else OpenAppMenu();
        }

        private void AppMenuClose_Click(object sender, RoutedEventArgs e) => CloseAppMenu();

        private void AppMenuStartScreen_Click(object sender, RoutedEventArgs e) =>
            RunFromAppMenu(() => ShowStartScreen());

        private void AppMenuNew_Click(object sender, RoutedEventArgs e) =>
            RunFromAppMenu(() => FileMenuCommands.NewCommand.Execute(null));
        private void AppMenuOpen_Click(object sender, RoutedEventArgs e) =>
            RunFromAppMenu(() => FileMenuCommands.OpenCommand.Execute(null));
        private void AppMenuSave_Click(object sender, RoutedEventArgs e) =>
            RunFromAppMenu(() => FileMenuCommands.SaveCommand.Execute(null));
        private void AppMenuSaveAs_Click(object sender, RoutedEventArgs e) =>
            RunFromAppMenu(() => FileMenuCommands.SaveAsCommand.Execute(null));
        private void AppMenuSaveCopy_Click(object sender, RoutedEventArgs e) =>
            RunFromAppMenu(() => FileMenuCommands.SaveACopyCommand.Execute(null));
        private void AppMenuCloseProject_Click(object sender, RoutedEventArgs e) =>
            RunFromAppMenu(() => FileMenuCommands.CloseCommand.Execute(null));

        private void AppMenuRecent_Click(object sender, RoutedEventArgs e)
        {
            // The clicked element's DataContext must be a RecentProjectItem, otherwise the click
            // is ignored.
            if (!((sender as FrameworkElement)?.DataContext is RecentProjectItem item)) return;
            RunFromAppMenu(() =>
            {
                // Opening a recent project first asks to close the current one. Declining cancels
                // the open.
                if (!FileMenuCommands.ConfirmCloseCurrentProject()) return;
                FileMenuCommands.OpenProjectFile(item.FullPath);
            });
        }

        private void AppMenuRecentFolder_Click(object sender, RoutedEventArgs e)
        {
            if (!((sender as FrameworkElement)?.DataContext is RecentProjectItem item)) return;
            RunFromAppMenu(() =>
            {
                if (File.Exists(item.FullPath))
                {
                    // Explorer's /select switch opens the folder with the file highlighted. If the
                    // file is gone the folder is opened, and if that is gone too a warning is
                    // shown.
                    Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + item.FullPath + "\"") { UseShellExecute = true });
                    return;
                }
                if (Directory.Exists(item.Folder))
                {
                    Process.Start(new ProcessStartInfo(item.Folder) { UseShellExecute = true });
                    return;
                }
                BTMessage.Show(this, "Không tìm thấy thư mục:\n" + item.Folder, "GalvoFen", MessageButtons.OK, MessageInfo.Warning, MessageResult.None);
            });
        }

        private void AppMenuRecentRemove_Click(object sender, RoutedEventArgs e)
        {
            if (!((sender as FrameworkElement)?.DataContext is RecentProjectItem item)) return;
            // The visible list updates through the RecentFilesService.Changed handler attached in
            // EnsureAppMenuWired, which refreshes while the popup is open.
            RecentFilesService.Instance.Remove(item.FullPath);
        }

        /// <summary>Thời gian chờ nạp viewer theo dung lượng file: 60s + 1.5s/MB, tối đa 600s.</summary>
        private static TimeSpan ViewerLoadTimeout(string fragPath)
        {
            // A missing or unreadable file counts as 0 MB and gets the 60-second minimum.
            double sizeMb = 0;
            try
            {
                if (File.Exists(fragPath)) sizeMb = new FileInfo(fragPath).Length / 1024d / 1024d;
            }
            catch { }
            // Example: 100 MB gives 60 + 150 = 210 s, and 400 MB gives 660 s, which is clamped to
            // 600 s.
            return TimeSpan.FromSeconds(Math.Clamp(60 + sizeMb * 1.5, 60, 600));
        }

        /// <summary>
        /// Returns a budget 5 s shorter than the timeout, with a floor of 10 s. For example, 60 s
        /// gives 55000 ms and 12 s gives 10000 ms.
        /// </summary>
        private static int JsBudgetMs(TimeSpan timeout) =>
            (int)Math.Max(10000, timeout.TotalMilliseconds - 5000);

        private void CompleteModelOp(string requestId, string modelId, bool ok, string message)
        {
            // A requestId takes priority. If it matches no waiter, the message is dropped without
            // falling back to the model id.
            if (!string.IsNullOrEmpty(requestId))
            {
                if (_modelOpWaiters.TryGetValue(requestId, out var waiter))
                    waiter.Tcs.TrySetResult((ok, message));
                return;
            }
            if (string.IsNullOrEmpty(modelId)) return;
            // Without a requestId, every waiter for that model is completed. The list copy means
            // the dictionary is not enumerated while waiters complete.
            foreach (var waiter in _modelOpWaiters.Values.Where(x => x.ModelId == modelId).ToList())
                waiter.Tcs.TrySetResult((ok, message));
        }

        private void EnsureModelOpsHooked()
        {
            // Hooks the project-change handler once. The refresh then always runs on the UI
            // thread, called directly or queued.
            if (_modelOpsHooked) return;
            _modelOpsHooked = true;
            ProjectContext.CurrentChanged += (_, _) =>
            {
                if (Dispatcher.CheckAccess()) RequestBIMRefresh();
                else Dispatcher.BeginInvoke(new Action(RequestBIMRefresh));
            };
        }

        private async Task<bool> RestartViewerAndRestoreModelsAsync()
        {
            try
            {
                // Pending model operations are failed first, with a restart message, so their
                // callers do not wait on the viewer being replaced.
                foreach (var waiter in _modelOpWaiters.Values.ToList())
                    waiter.Tcs.TrySetResult((false, "Khởi động lại bộ xem 3D"));
                // Hidden and selected state belong to the old viewer session and are cleared
                // before reloading.
                _hiddenByModel.Clear();
                _selectedGroups.Clear();
                await ReloadViewerAsync();
                if (!_viewerReady) return false;
                // With IFC data present the project's models are reloaded. Otherwise only the
                // coordinate frame is sent to the new viewer.
                if (IfcStorageService.HasIfc()) await RestoreCurrentProjectModelsAsync();
                else await SendCoordFrameAsync();
                return true;
            }
            catch (Exception ex)
            {
                App.WriteErrorLog("MainWindow.RestartViewerAndRestoreModelsAsync", ex);
                return false;
            }
        }

        /// <summary>
        /// Holds one pending GUID lookup: the completion source that the reply handler sets, and
        /// the map from (model, raw id) back to the caller's label.
        /// </summary>
        private class GuidLookupWaiter
        {
            public TaskCompletionSource<IfcGuidLookupResult> Tcs { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
            public Dictionary<(string model, int raw), int> LabelByRaw { get; } = new();
        }
    }
}
