using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Web.WebView2.Core;
using GalvoFen.Services;
using System.Reflection;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Interop;

namespace GalvoFen
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Force clear TẤT CẢ TabControl trong visual tree - BẤT KỂ Content/Items.
        /// </summary>
        private static void ForceClearAllTabControls(DependencyObject root)
        {
            var tabControls = new List<TabControl>();
            CollectTabControls(root, tabControls);

            foreach (var tab in tabControls)
            {
                try
                {
                    // Reading Items.Count before touching ItemsSource forces the CollectionView to
                    // exist. Clearing can then go through the items view without hitting an
                    // uninitialised view.
                    _ = tab.Items.Count; // buộc CollectionView khởi tạo an toàn trước khi Clear
                    if (tab.ItemsSource != null)
                    {
                        // Buộc CollectionView khởi tạo trước
                        var cv = tab.ItemsSource as System.Collections.ICollection;
                        if (cv != null) _ = cv.Count;
                        // A writable list is emptied in place, so any other holder of the same
                        // list sees it empty. A read-only source or a non-list is detached
                        // instead.
                        if (tab.ItemsSource is IList list && !list.IsReadOnly)
                        {
                            list.Clear();
                        }
                        else
                        {
                            tab.ItemsSource = null;
                        }
                    }
                    else
                    {
                        // Items can only be cleared directly when no ItemsSource is set. WPF
                        // throws otherwise.
                        tab.Items.Clear();
                    }
                    tab.SelectedIndex = -1;
                }
                catch (Exception) { /* ignore */ }
            }
        }

        private static void CollectTabControls(DependencyObject parent, List<TabControl> result)
        {
            if (parent == null) return;

            // Duyệt cả cây visual lẫn logical.
            var seen = new HashSet<DependencyObject>();
            CollectTabControlsRecursive(parent, result, seen);
        }

        private static void CollectTabControlsRecursive(DependencyObject node, List<TabControl> result, HashSet<DependencyObject> visited)
        {
            // The visited set stops a node reached through both the visual and the logical tree
            // from being walked twice. It also guards against cycles between the two trees.
            if (node == null || !visited.Add(node)) return;

            if (node is TabControl tab && !result.Contains(tab))
                result.Add(tab);

            // Mở rộng visual
            if (node is Visual || node is Visual3D)
            {
                try
                {
                    int n = VisualTreeHelper.GetChildrenCount(node);
                    for (int i = 0; i < n; i++)
                        CollectTabControlsRecursive(VisualTreeHelper.GetChild(node, i), result, visited);
                }
                catch { }
            }

            // Mở rộng logical (chỉ là DependencyObject)
            try
            {
                foreach (var child in System.Windows.LogicalTreeHelper.GetChildren(node))
                {
                    if (child is DependencyObject depChild)
                        CollectTabControlsRecursive(depChild, result, visited);
                }
            }
            catch { }
        }

        private static void TryResetVm(object? vm, string vmName)
        {
            if (vm == null) return;
            try
            {
                var t = vm.GetType();
                // Clear is tried first and Reset is used only if there is no public parameterless
                // Clear. A view model with neither is left as it is.
                var clearMethod = t.GetMethod("Clear", Type.EmptyTypes) ?? t.GetMethod("Reset", Type.EmptyTypes);
                if (clearMethod != null)
                {
                    clearMethod.Invoke(vm, null);
                }
            }
            catch (Exception) { }
        }

        private void RestoreWindowGeometry()
        {
            // Nạp trạng thái layout đã lưu
            _pendingState = LayoutStateService.Load();

            if (_pendingState == null)
                return;

            var state = _pendingState;

            // Kiểm tra vị trí cửa sổ có nằm trong virtual screen không
            double vsLeft = SystemParameters.VirtualScreenLeft;
            double vsTop = SystemParameters.VirtualScreenTop;
            double vsRight = vsLeft + SystemParameters.VirtualScreenWidth;
            double vsBottom = vsTop + SystemParameters.VirtualScreenHeight;

            // Saved positions are kept only if the top-left corner lies within the virtual screen,
            // allowing a 50 px margin before the left and top edges. At least 100 px must also
            // remain before the right and bottom edges. Otherwise the window keeps its default
            // position, so it does not open off-screen after a monitor is removed.
            bool windowFitsInScreen =
                state.WindowLeft >= vsLeft - 50 &&
                state.WindowTop  >= vsTop  - 50 &&
                state.WindowLeft + 100 <= vsRight &&
                state.WindowTop  + 100 <= vsBottom;

            // Manual is set even when the saved position is rejected. The saved size and maximised
            // state still apply.
            this.WindowStartupLocation = WindowStartupLocation.Manual;

            if (windowFitsInScreen)
            {
                this.Left = state.WindowLeft;
                this.Top = state.WindowTop;
            }

            // Width/Height hợp lý (lớn hơn 200px)
            if (state.WindowWidth > 200) this.Width = state.WindowWidth;
            if (state.WindowHeight > 200) this.Height = state.WindowHeight;

            if (state.WindowMaximized)
                this.WindowState = WindowState.Maximized;
        }

        /// <summary>
        /// Sau ContentRendered (cửa sổ đã vẽ xong) mới khôi phục layout xếp chỗ.
        /// </summary>
        private void OnContentRendered(object sender, EventArgs e)
        {
            // The handler unsubscribes itself, so layout restore and the startup handoff run once.
            ContentRendered -= OnContentRendered;

            if (_pendingState != null && _dockManager != null)
            {
                _dockManager.ApplyLayoutState(_pendingState);
                _dockManager.ReapplyActiveGroup();
                RestoreOpenScheduleTabs(_pendingState.OpenScheduleDefinitionIds);
            }

            // The pending state is dropped after a single use, whether or not a dock manager
            // existed.
            _pendingState = null;

            _ = RunStartupHandoffAsync();
        }

        /// <summary>
        /// Lưu kích thước cửa sổ và trạng thái đóng khung (dock) vào disk trước khi thoát.
        /// </summary>
        private void OnClosingSaveLayout(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                // The open schedule tabs share this file (MainVM keeps them); a fresh state would drop them.
                var state = new LayoutState { OpenScheduleDefinitionIds = LayoutStateService.LoadOpenScheduleIds() };

                if (WindowState == WindowState.Maximized)
                {
                    state.WindowMaximized = true;
                    // While maximised, the normal-state bounds come from RestoreBounds. Reopening
                    // then restores a usable size under the maximised window.
                    var rb = RestoreBounds;
                    if (!rb.IsEmpty)
                    {
                        state.WindowLeft = rb.Left;
                        state.WindowTop = rb.Top;
                        state.WindowWidth = rb.Width;
                        state.WindowHeight = rb.Height;
                    }
                }
                else
                {
                    state.WindowMaximized = false;
                    state.WindowLeft = Left;
                    state.WindowTop = Top;
                    state.WindowWidth = Width;
                    state.WindowHeight = Height;
                }

                _dockManager?.PopulateLayoutState(state);

                LayoutStateService.Save(state);
            }
            catch (Exception) { }
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Đánh dấu cửa sổ chính làm đích handoff của splash.
            BootSplashService.SetHandoffTarget(new WindowInteropHelper(this).Handle);

            // Mở từ dòng lệnh / file .inb khi dự án đã được nạp sẵn.
            _openedFromCommandLine = EstimateContext.Instance.IsInitialized
                && !string.IsNullOrEmpty(ProjectContext.Current?.SourceInbPath);

            // Chưa có dự án → tạo dự án trống.
            if (!EstimateContext.Instance.IsInitialized)
            {
                try
                {
                    ProjectFileService.Instance.NewProject();
                }
                catch (Exception ex)
                {
                    App.WriteErrorLog("MainWindow.Window_Loaded/NewProject", ex);
                    BTMessage.ShowError(
                        "Không tạo được dự án trống lúc khởi động. Hãy thử Dự án mới (Ctrl+N); nếu vẫn lỗi, kiểm tra ổ đĩa chứa thư mục tạm (%TEMP%) còn trống và có quyền ghi.\n\nChi tiết: " + ex.Message,
                        ex, "GalvoFen", null);
                }
            }

            if (WebViewer == null)
            {
                // Anyone waiting on the first viewer-ready signal is released with false instead
                // of waiting for the full timeout.
                _viewerFirstReady.TrySetResult(false);
                return; // Skip 3D viewer nếu Viewer element không tồn tại
            }

            // Mirroring the viewer assets runs in parallel with WebView2 startup. It is awaited
            // just before the folder mapping, which needs the mirrored folder.
            var mirrorTask = Task.Run(ViewerAssetsService.EnsureMirrored);
            try
            {
                GalvoFen.Services.BootSplashService.Report(97, "Đang khởi tạo bộ xem mô hình 3D…");
                var env = await Services.WebView2Warmup.GetEnvironmentAsync();
                await WebViewer.EnsureCoreWebView2Async(env);

                // Tắt Ctrl+Wheel/keyboard zoom của trang HTML.
                try { WebViewer.CoreWebView2.Settings.IsZoomControlEnabled = false; }
                catch { }
                // Khoá zoom ở 100%.
                try
                {
                    WebViewer.ZoomFactor = 1.0;
                    WebViewer.ZoomFactorChanged += (_, _) =>
                    {
                        // Any zoom change away from 1.0 is reverted. The 0.001 tolerance prevents
                        // re-setting in response to the event's own change.
                        try { if (Math.Abs(WebViewer.ZoomFactor - 1.0) > 0.001) WebViewer.ZoomFactor = 1.0; }
                        catch { }
                    };
                }
                catch { }

                await mirrorTask;
                var dir = ViewerAssetsService.GetRuntimeViewerDir();
                WebViewer.CoreWebView2.SetVirtualHostNameToFolderMapping(
                    "myapp.local", dir, CoreWebView2HostResourceAccessKind.Allow);

                WebViewer.CoreWebView2.WebMessageReceived += OnWebMessageReceived;
                HookViewerRecovery(WebViewer.CoreWebView2);
                WebViewer.CoreWebView2.Navigate("https://myapp.local/index.html");
                GalvoFen.Services.BootSplashService.Report(99, "Đang tải mô hình…");
            }
            catch (Exception ex)
            {
                _viewerFirstReady.TrySetResult(false);
                // The splash is closed here, so a viewer failure does not leave the overlay
                // covering the app.
                BootSplashService.Complete(); // đóng lớp phủ — dùng app không kẹt
                BTMessage.Show(
                    "Không khởi động được bộ xem mô hình 3D (WebView2).\n\n" +
                    "Các chức năng dự toán, tiến độ vẫn dùng bình thường. Bạn hãy thử khởi động lại GalvoFen; " +
                    "nếu lỗi lặp lại, vui lòng liên hệ hỗ trợ.\n\n" +
                    "Chi tiết: " + ex.Message,
                    "GalvoFen - Bộ xem 3D", MessageButtons.OK, MessageInfo.Warning, MessageResult.None);
                // Bỏ qua, không crash — các chức năng khác vẫn dùng được.
                return;
            }

            // Bảo hiểm: đóng lớp phủ khởi động sau 15 giây nếu trang chưa báo sẵn sàng.
            _ = SafetyCompleteBootSplashAfterDelay();

            // Mở từ dòng lệnh: khôi phục mô hình IFC đã lưu trong dự án.
            if (_openedFromCommandLine && IfcStorageService.HasIfc())
                _ = RestoreModelsForCommandLineProjectAsync();

            // Không có IFC: vẫn khôi phục ô đất, địa hình và các nhà của dự án.
            else if (_openedFromCommandLine)
                _ = SiteForCommandLineProjectAsync();
        }

        /// <summary>Khôi phục ô đất, địa hình và các nhà của dự án mở từ dòng lệnh
        /// sau khi viewer sẵn sàng và đã gửi hệ toạ độ.</summary>
        private async Task SiteForCommandLineProjectAsync()
        {
            try
            {
                await WaitForInitialViewerAsync();
                await SendCoordFrameAsync();
                Anim4D.SiteLayoutService.Instance.OnProjectOpened(false); // restoreOnly
                Terrain.TerrainService.Instance.OnProjectOpened();
                Building.BuildingService.Instance.OnProjectOpened();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Fallback an toàn: đóng lớp che khởi động sau 15 giây.
        /// </summary>
        private static async Task SafetyCompleteBootSplashAfterDelay()
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(15));
                GalvoFen.Services.BootSplashService.Complete();
            }
            catch { /* đóng best-effort */ }
        }

        /// <summary>
        /// Đợi handoff splash hoàn tất, đưa MainWindow lên trước rồi mở StartScreen modal
        /// (trừ khi mở từ dòng lệnh hoặc người dùng đã tắt màn hình chào mừng).
        /// </summary>
        private async Task RunStartupHandoffAsync()
        {
            try
            {
                Services.BootSplashService.Report(100, "Sẵn sàng!", 3);
                Services.BootSplashService.Complete();
                // Lần chạy đầu chờ tối đa 30s; các lần sau 4s.
                await Services.BootSplashService.WaitForDismissAsync(
                    App.IsFirstRun ? TimeSpan.FromSeconds(30) : TimeSpan.FromSeconds(4));
                Services.WindowFront.Ensure(this);
                // When opened from the command line, the start screen is skipped and the loaded
                // project stays on screen.
                if (_openedFromCommandLine) return; // handoff xong, file sẵn sàng
                if (!StartScreenSettings.Load().ShowOnStartup) return;
                ShowStartScreen(isStartup: true);
            }
            catch (Exception) { }
            finally { _startupHandoffDone.TrySetResult(true); }
        }

        public void ShowStartScreen(bool isStartup = false)
        {
            // This re-entry guard allows only one start screen at a time. The flag is reset in
            // finally even if the dialog throws.
            if (_startWindowOpen) return;
            _startWindowOpen = true;
            string? pendingIfc = null;
            try
            {
                var sw = new StartWindow { Owner = this, IsStartupMode = isStartup };
                sw.ShowDialog();
                pendingIfc = sw.PendingIfcPath;
            }
            catch (Exception) { }
            finally { _startWindowOpen = false; }

            // The chosen IFC file is imported only after the modal dialog has closed.
            if (!string.IsNullOrEmpty(pendingIfc))
                _ = AppendIfcFromStartScreenAsync(pendingIfc!);
        }

        public void QueueAppendModelFile(string path)
        {
            // Chờ StartScreen đóng rồi mới nhập file.
            Dispatcher.InvokeAsync(async () =>
            {
                await _startupHandoffDone.Task; // a file given at start waits for the start screen to come and go
                while (_startWindowOpen) await Task.Delay(200);
                await AppendIfcFromStartScreenAsync(path);
            }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        private async Task AppendIfcFromStartScreenAsync(string path)
        {
            try { await AppendIfcFileAsync(path); }
            catch (Exception ex)
            {
                BTMessage.ShowError("Không nhập được mô hình:\n" + ex.Message, ex, "GalvoFen", this);
            }
        }

        private void ButtonStartScreen_Click(object sender, RoutedEventArgs e)
        {
            ShowStartScreen();
        }

        private async Task WaitForInitialViewerAsync()
        {
            // The wait is bounded by InitialViewerWaitTimeout. It returns on timeout without
            // throwing, so callers continue even if the viewer never signals.
            if (_viewerFirstReady.Task.IsCompleted) return;
            await Task.WhenAny(_viewerFirstReady.Task, Task.Delay(InitialViewerWaitTimeout));
        }

        /// <summary>Wrapper public để EditorPanel gọi (SendToViewer private).</summary>
        public async Task SendToViewerPublic(string cmd, object? data = null)
        {
            await SendToViewer(cmd, data);
        }

        /// <summary>
        /// Ẩn các cấu kiện đang chọn trong viewer 3D — có thể hoàn tác.
        /// </summary>
        public async Task HideSelectedElementPublic()
        {
            // Gộp cấu kiện chọn từ các model VÀ các "Mục 3D".
            var picked = _selectedGroups.ToDictionary(kv => kv.Key, kv => kv.Value.ToList());
            var beltarixKeys = await Services.BeltarixModelService.Instance.SelectedKeysAsync();
            if (picked.Count == 0 && beltarixKeys.Count == 0)
            {
                GalvoFen.Services.Bim3dUndoService.Report("Chưa chọn cấu kiện nào để ẩn.");
                return;
            }

            var newlyHidden = new Dictionary<string, List<int>>();
            foreach (var kv in picked)
            {
                _hiddenByModel.TryGetValue(kv.Key, out var already);
                // Only ids not already in _hiddenByModel for that model are kept, with duplicates
                // removed. Undo then shows only what this action hid. For example, picking 1,2,2,3
                // when 2 is already hidden records 1 and 3.
                var fresh = kv.Value.Where(id => already == null || !already.Contains(id)).Distinct().ToList();
                if (fresh.Count > 0) newlyHidden[kv.Key] = fresh;
            }

            if (picked.Count > 0)
            {
                // The viewer still receives the full pick, including ids it has already hidden.
                // Only the undo record is limited to the newly hidden ids.
                var payload = new { groups = picked.Select(kv => new { key = kv.Key, ids = kv.Value }).ToArray() };
                await SendToViewer("hideIds", payload);
            }
            var beltarixHidden = beltarixKeys.Count > 0
                ? await Services.BeltarixModelService.Instance.HideKeysAsync(beltarixKeys)
                : new List<string>();
            // If every picked element was already hidden, no undo step is pushed.
            if (newlyHidden.Count == 0 && beltarixHidden.Count == 0) return; // chọn toàn cấu kiện vốn đã ẩn

            MarkHiddenState(newlyHidden, hidden: true);
            var total = newlyHidden.Sum(kv => kv.Value.Count) + beltarixHidden.Count;
            Services.Bim3dUndoService.Instance.Push($"Ẩn {total:N0} cấu kiện", undo: () =>
            {
                MarkHiddenState(newlyHidden, hidden: false);
                if (newlyHidden.Count > 0) _ = SendToViewer("showIds", BuildGroupsPayload(newlyHidden));
                if (beltarixHidden.Count > 0) _ = Services.BeltarixModelService.Instance.ShowKeysAsync(beltarixHidden);
            }, redo: () =>
            {
                MarkHiddenState(newlyHidden, hidden: true);
                if (newlyHidden.Count > 0) _ = SendToViewer("hideIds", BuildGroupsPayload(newlyHidden));
                if (beltarixHidden.Count > 0) _ = Services.BeltarixModelService.Instance.HideKeysAsync(beltarixHidden);
            });
        }

        /// <summary>
        /// Bỏ ẩn toàn bộ cấu kiện (mọi Model) đang bị ẩn — có thể hoàn tác
        /// (gửi lại hideIds cho các cấu kiện vừa được bỏ ẩn).
        /// </summary>
        public async Task UnhideAllElementsPublic()
        {
            // This copies the hidden sets before they are cleared, so undo can hide exactly these
            // ids again.
            var snapshot = _hiddenByModel
                .Where(kv => kv.Value.Count > 0)
                .ToDictionary(kv => kv.Key, kv => kv.Value.ToList());

            await SendToViewer("unhideAllIds", new { });
            _hiddenByModel.Clear();
            var beltarixSnap = await Services.BeltarixModelService.Instance.ShowAllAsync();
            if (snapshot.Count == 0 && beltarixSnap.Count == 0) return;

            var total = snapshot.Sum(kv => kv.Value.Count) + beltarixSnap.Count;
            Services.Bim3dUndoService.Instance.Push($"Bỏ ẩn tất cả ({total:N0} cấu kiện)", undo: () =>
            {
                MarkHiddenState(snapshot, hidden: true);
                if (snapshot.Count > 0) _ = SendToViewer("hideIds", BuildGroupsPayload(snapshot));
                if (beltarixSnap.Count > 0) _ = Services.BeltarixModelService.Instance.HideKeysAsync(beltarixSnap);
            }, redo: () =>
            {
                // Redo clears the local record as well. Otherwise the next snapshot would count
                // elements the viewer shows.
                _hiddenByModel.Clear();
                _ = SendToViewer("unhideAllIds", new { });
                if (beltarixSnap.Count > 0) _ = Services.BeltarixModelService.Instance.ShowAllAsync();
            });
        }

        private void MarkHiddenState(Dictionary<string, List<int>> groups, bool hidden)
        {
            foreach (var kv in groups)
            {
                if (!_hiddenByModel.TryGetValue(kv.Key, out var set))
                {
                    // Unhiding a model that has no hidden set is a no-op. A new set is only
                    // created when hiding.
                    if (!hidden) continue;
                    set = new HashSet<int>();
                    _hiddenByModel[kv.Key] = set;
                }
                foreach (var id in kv.Value)
                {
                    if (hidden) set.Add(id);
                    else set.Remove(id);
                }
                // Empty sets are removed, so a model's key exists in _hiddenByModel only while it
                // has hidden ids. The Count filter in UnhideAllElementsPublic relies on this.
                if (set.Count == 0) _hiddenByModel.Remove(kv.Key);
            }
        }

        private static object BuildGroupsPayload(Dictionary<string, List<int>> groups)
        {
            return new { groups = groups.Select(kv => new { key = kv.Key, ids = kv.Value }).ToArray() };
        }

        // =========================
        // Đối tượng: chọn theo GlobalId
        // =========================
        /// <summary>Đặt lựa chọn hiện tại từ danh sách GlobalId.</summary>
        public void SetSelectedElementsFromGlobalIds(System.Collections.Generic.IEnumerable<int> globalIds)
        {
            _selectedGroups.Clear();
            if (globalIds == null) return;
            foreach (var gid in globalIds)
            {
                // GlobalIds that fail to decode are skipped silently. Each id is grouped under its
                // decoded model key.
                if (!GalvoFen.Services.PsetsDataService.Instance.TryDecodeGlobalId(gid, out var key, out var id)) continue;
                if (!_selectedGroups.TryGetValue(key, out var list)) { list = new List<int>(); _selectedGroups[key] = list; }
                list.Add(id);
            }
        }

        /// <summary>Trả về GlobalId của các cấu kiện đang chọn.</summary>
        public System.Collections.Generic.List<int> GetCurrentSelectionGlobalIds()
        {
            var gids = new System.Collections.Generic.List<int>();
            foreach (var kv in _selectedGroups)
                foreach (var id in kv.Value)
                    gids.Add(GalvoFen.Services.PsetsDataService.Instance.EncodeGlobalId(kv.Key, id));
            return gids;
        }

        /// <summary>Public wrapper cho tính năng Kiểm tra xung đột — gửi GlobalId tới viewer.</summary>
        public async Task SendIdsToViewerPublic(string cmd, System.Collections.Generic.IEnumerable<int> globalIds)
        {
            if (globalIds == null) return;
            var groups = new Dictionary<string, List<int>>();
            foreach (var gid in globalIds)
            {
                if (!GalvoFen.Services.PsetsDataService.Instance.TryDecodeGlobalId(gid, out var key, out var id)) continue;
                if (!groups.TryGetValue(key, out var list)) { list = new List<int>(); groups[key] = list; }
                list.Add(id);
            }
            // Nothing is sent when no id could be decoded.
            if (groups.Count == 0) return;
            var payload = new { groups = groups.Select(kv => new { key = kv.Key, ids = kv.Value }).ToArray() };
            await SendToViewer(cmd, payload);
        }

        /// <summary>
        /// Đi tới xung đột trong 3D: gửi cặp cấu kiện A/B (kèm điểm nhìn nếu có) tới viewer.
        /// Trả về true khi viewer báo xong cho đúng <c>requestId</c> trước 20s.
        /// </summary>
        /// <param name="globalIdA">GlobalId đối tượng A (encodeGlobalId(k,id))</param>
        /// <param name="globalIdB">GlobalId đối tượng B</param>
        /// <param name="viewpointJson">Tuỳ chọn — JSON camera (parse thành object gửi qua WebMessage)</param>
        public async Task<bool> SendClashFocusPairPublic(
            int globalIdA, int globalIdB, string? viewpointJson = null)
        {
            if (!GalvoFen.Services.PsetsDataService.Instance.TryDecodeGlobalId(globalIdA, out var keyA, out var idA))
                return false;
            if (!GalvoFen.Services.PsetsDataService.Instance.TryDecodeGlobalId(globalIdB, out var keyB, out var idB))
                return false;

            System.Text.Json.JsonElement? vp = null;
            if (!string.IsNullOrWhiteSpace(viewpointJson))
            {
                try
                {
                    using var doc = System.Text.Json.JsonDocument.Parse(viewpointJson!);
                    // Only a JSON object is used as the viewpoint. Other JSON and parse errors
                    // send a null viewpoint. Clone keeps the element valid after the document is
                    // disposed.
                    if (doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object)
                        vp = doc.RootElement.Clone();
                }
                catch
                {
                    vp = null;
                }
            }

            // Each call gets a new requestId, so a reply to an older focus request cannot complete
            // this one. The continuations run asynchronously, so whoever sets the result does not
            // run the rest of this method inline.
            var reqId = ++_clashFocusReqSeq;
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _clashFocusWaiters[reqId] = tcs;
            try
            {
                var payload = new
                {
                    requestId = reqId,
                    A = new { key = keyA, exportId = idA },
                    B = new { key = keyB, exportId = idB },
                    viewpoint = vp
                };
                await SendToViewer("clashFocusPair", payload);
                // The wait ends at whichever finishes first: the viewer's reply for this requestId
                // or the 20 s timer. Reading tcs.Task.Result is only reached when the reply won,
                // so it never blocks. A timeout gives false.
                var done = await Task.WhenAny(tcs.Task, Task.Delay(20000)) == tcs.Task && tcs.Task.Result;
                return done;
            }
            finally
            {
                // The waiter is always removed, whether the wait succeeded, timed out or threw. A
                // late reply for this requestId then finds no entry.
                _clashFocusWaiters.Remove(reqId);
            }
        }

        /// <summary>Lấy trạng thái camera hiện tại của viewer dưới dạng JSON để lưu vào điểm nhìn.</summary>
        public async Task<string?> GetViewerCameraStateJsonAsync()
        {
            try
            {
                if (!_viewerReady || WebViewer?.CoreWebView2 == null) return null;
                var result = await WebViewer.CoreWebView2.ExecuteScriptAsync(
                    "(window.bim4d && window.bim4d.getCameraState) ? window.bim4d.getCameraState() : null");
                // ExecuteScriptAsync returns the script result as JSON text, so a missing camera
                // state comes back as the string "null".
                if (string.IsNullOrWhiteSpace(result) || result == "null") return null;
                // Chỉ chấp nhận kết quả là một JSON object.
                using var doc = System.Text.Json.JsonDocument.Parse(result);
                return doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object ? result : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>Chụp ảnh viewer 3D (PNG) để lưu kèm điểm nhìn.</summary>
        public async Task<byte[]?> CaptureViewerScreenshotPublicAsync()
        {
            if (_editorPanel?.ViewerPanel == null) return null;
            // Returns null when there is no viewer panel.
            return await _editorPanel.ViewerPanel.CaptureViewportPngAsync();
        }
    }
}
