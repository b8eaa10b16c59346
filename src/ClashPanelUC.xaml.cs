using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GalvoFen.Clash;
using GalvoFen.Models;

namespace GalvoFen
{
    /// <summary>
    /// Panel MEP CLASH DETECTION trong ribbon tab "Tiện ích phần mềm".
    /// Code-behind chỉ lo wiring/UI; logic nằm ở ClashPanelVM.
    /// </summary>
    public partial class ClashPanelUC : UserControl
    {
        private ClashPanelVM _vm;
        private ClashTestDialog _openTestDialog;

        // ── Dẫn camera vào cặp xung đột: vẽ viewpoint + zoom ──
        private ClashItem _focusedItem;   // cặp đang được dẫn camera (trên 3D View)
        private int _focusVersion;        // tăng mỗi lần chuyển cặp mới
        /// <summary>
        /// Kept so a manual capture can wait until the camera has reached the pair.
        /// </summary>
        private Task<bool> _focusTask;  // vẽ + zoom cặp hiện tại
        /// <summary>
        /// Kept so a new focus waits for an in-flight capture before moving the camera.
        /// </summary>
        private Task<bool> _captureTask;  // chụp ảnh cặp hiện tại (tối đa 1 lần/cặp)

        public ClashPanelUC()
        {
            InitializeComponent();
            _vm = new ClashPanelVM();
            DataContext = _vm;
        }

        /// <summary>Cho host (VR Review) dùng chung instance panel/VM và
        /// chi phối dialog theo model của nó — đỡ lệ thuộc MainWindow.
        /// wireDialogEvents=false khi host tự wire EditTestRequested.</summary>
        public void SetViewModel(ClashPanelVM vm, bool wireDialogEvents = true)
        {
            _vm = vm;
            DataContext = vm;
            if (wireDialogEvents)
            {
                // The handler is attached once per call. Passing false leaves dialog handling to
                // the host.
                vm.EditTestRequested += ShowEditTestDialog;
            }
            // Refresh runs after DataContext is swapped, so the bindings see the refreshed data.
            vm.Refresh();
        }

        // ────────────────────────────────────────────
        // TEST actions
        // ────────────────────────────────────────────

        private void NewTest_Click(object sender, RoutedEventArgs e) => _vm.RequestNewTest();

        private void EditTest_Click(object sender, RoutedEventArgs e)
        {
            // Editing is blocked while a run is in progress.
            if (_vm.SelectedTest != null && !_vm.IsRunning) _vm.RequestEditTest(_vm.SelectedTest);
        }

        /// <summary>
        /// Mở hộp thoại test cho cả Tạo mới lẫn Sửa — NON-MODAL: panel vẫn bấm được.
        /// Test được lưu khi hộp thoại đóng với kết quả.
        /// Mỗi lần mở là 1 instance + 1 Result riêng (không tái dùng dialog).
        /// </summary>
        private void ShowEditTestDialog(ClashTestDefinition def)
        {
            if (_openTestDialog != null)
            {
                if (_openTestDialog.IsVisible)
                {
                    // Đang mở — chỉ focus, không mở chồng.
                    if (_openTestDialog.WindowState == WindowState.Minimized)
                        _openTestDialog.WindowState = WindowState.Normal;
                    _openTestDialog.Activate();
                    return;
                }
                // A dialog that is still referenced but hidden, for example after its owner
                // closed, is closed and dropped so a fresh one can open.
                try { _openTestDialog.Close(); } catch { }   // cửa sổ "zombie" (ẩn khi owner đóng)
                _openTestDialog = null;
            }

            try
            {
                // Dự án "tại thời điểm mở dialog" — để phát hiện đổi/đóng dự án khi đang mở.
                object dbAtOpen = _vm.CurrentDbToken;

                // Owner = cửa sổ hiện tại CỦA PANEL, nếu không visible thì MainWindow.
                var owner = Window.GetWindow(this);
                if (owner == null || !owner.IsVisible) owner = Application.Current?.MainWindow;

                // Chỉ gợi ý tên test khác test đang sửa.
                var otherNames = _vm.Tests.Where(t => t.Id != def.Id).Select(t => t.Name).ToList();
                var dlg = new ClashTestDialog(def, otherNames);
                // An owner is set only when it is visible. Otherwise the dialog opens without an
                // owner.
                if (owner != null && owner.IsVisible) dlg.Owner = owner;
                _openTestDialog = dlg;

                dlg.Closed += (_, _) =>
                {
                    // Only clear the field if it still points to this dialog. This guard stops a
                    // late Closed event from wiping a newer dialog reference.
                    if (_openTestDialog == dlg) _openTestDialog = null;
                    if (dlg.Result == null) return;                // Hủy / xoá test — không lưu
                    // The token is compared by reference against the one taken when the dialog
                    // opened. Any change of project while the dialog was open discards the result
                    // instead of saving it into the wrong project.
                    if (!ReferenceEquals(dbAtOpen, _vm.CurrentDbToken))
                    {
                        BTMessage.Message("Dự án đã thay đổi trong lúc mở hộp thoại Clash Test - Test chưa được lưu.",
                            MessageInfo.Warning);
                        return;
                    }
                    _vm.SaveTest(dlg.Result);
                };
                dlg.ShowModeless();
            }
            catch (Exception ex)
            {
                // Clear the reference on failure so the next request does not find a half-built
                // dialog and try to activate it.
                _openTestDialog = null;
                App.WriteErrorLog("ClashPanelUC.ShowEditTestDialog", ex);
                BTMessage.ShowError("Không mở được hộp thoại Clash Test: " + ex.Message, ex, "Clash", null);
            }
        }

        private void DeleteTest_Click(object sender, RoutedEventArgs e)
        {
            var t = _vm.SelectedTest;
            // Deleting is blocked while a run is in progress.
            if (t == null || _vm.IsRunning) return;

            // Confirm BẮT BUỘC - xoá test xoá luôn kết quả đã chạy, không undo.
            if (!BTMessage.Confirm($"Xóa Clash Test \"{t.Name}\"? (kết quả đã chạy sẽ mất theo)",
                    "Xác nhận xóa", null, MessageInfo.Warning, true)) return;
            _vm.DeleteTest(t);
        }

        private void RunTest_Click(object sender, RoutedEventArgs e) => RunTest(_vm.SelectedTest);

        private async void RunTest(ClashTestDefinition def)
        {
            if (def == null) return;
            try
            {
                string err = await _vm.TryStartRunAsync(def);
                if (err != null) BTMessage.Message(err, MessageInfo.Warning);
            }
            catch (Exception ex)
            {
                // Bọc dưới lớp panel - lỗi lọt ra đây vẫn thành hộp thoại, không để
                // raw exception tới ribbon host.
                BTMessage.ShowError("Không chạy được Clash Test.", ex, "Clash Detective", null);
            }
        }

        private void CancelRun_Click(object sender, RoutedEventArgs e) => _vm.CancelRun();

        private void OpenResults_Click(object sender, RoutedEventArgs e)
        {
            if (_vm.SelectedTest != null) _vm.OpenResults(_vm.SelectedTest);
        }

        private void TestListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (_vm.SelectedTest != null) _vm.OpenResults(_vm.SelectedTest);
        }

        /// <summary>Shortcut trên danh sách Test:
        /// F2 = Đổi tên, Delete = Xóa, Enter = xem kết quả.</summary>
        private void TestListView_KeyDown(object sender, KeyEventArgs e)
        {
            // Shortcuts fire only with no modifier held, so Ctrl+Delete and the like pass through
            // to the list.
            if (Keyboard.Modifiers != ModifierKeys.None) return;
            if (e.Key == Key.F2)
            {
                RenameTest_Click(sender, e);
                e.Handled = true;
            }
            else if (e.Key == Key.Delete)
            {
                DeleteTest_Click(sender, e);
                e.Handled = true;
            }
            else if (e.Key == Key.Enter && _vm.SelectedTest != null)
            {
                _vm.OpenResults(_vm.SelectedTest);
                e.Handled = true;
            }
        }

        /// <summary>Đổi tên test nhanh ngay trên list: rename bằng dialog nhỏ rồi lưu
        /// qua SaveTest (không mở hộp thoại test đầy đủ). Trùng tên → báo và bỏ qua.</summary>
        private void RenameTest_Click(object sender, RoutedEventArgs e)
        {
            var def = _vm.SelectedTest;
            // Renaming is blocked while a run is in progress.
            if (def == null || _vm.IsRunning) return;

            var owner = Window.GetWindow(this);
            var input = new Panels.SimpleTextInputDialog("Đổi tên Clash Test", "Tên Test:", def.Name);
            if (owner != null && owner.IsVisible) input.Owner = owner;
            if (input.ShowDialog() != true) return;

            string name = (input.InputText ?? "").Trim();
            // An empty name or an unchanged one does nothing and saves nothing.
            if (name.Length == 0 || name == def.Name) return;
            // Names compare trimmed and case-insensitive, so "Test A " and "test a" count as
            // duplicates. The test's own Id is skipped.
            if (_vm.Tests.Any(t => t.Id != def.Id &&
                string.Equals((t.Name ?? "").Trim(), name, StringComparison.OrdinalIgnoreCase)))
            {
                BTMessage.Message($"Đã có Test tên \"{name}\". Chọn tên khác.", MessageInfo.Warning);
                return;
            }

            // The rename is applied to a clone, so the listed definition stays untouched until
            // SaveTest accepts it.
            var renamed = def.Clone();
            renamed.Name = name;
            _vm.SaveTest(renamed);
        }

        private void BackToTestList_Click(object sender, RoutedEventArgs e)
        {
            // Nếu người dùng đã dẫn camera vào cặp xung đột nào đó thì viewpoint
            // ĐÃ bị đổi — bắt buộc khôi phục.
            if (_focusedItem != null)
                _vm.ViewerTouched = true;
            // ViewerTouched must be set before this call, because the reset only runs when the
            // flag is on.
            _vm.ResetViewerIfTouched();
            _focusedItem = null;
            // Bumping the version invalidates any focus or capture still awaiting, so they will
            // not move the camera after the return to the list.
            _focusVersion++;
            _vm.BackToTestList();
        }

        // ────────────────────────────────────────────
        // RESULT actions
        // ────────────────────────────────────────────

        /// <summary>
        /// ComboBox nằm trong template: tạo / tái tạo / virtualize có thể bắn
        /// SelectionChanged dù người dùng KHÔNG chọn gì. Chỉ coi là thay đổi của
        /// người dùng khi có mục bị bỏ chọn và dropdown đang mở hoặc combo đang có focus bàn phím.
        /// </summary>
        private static bool IsUserChange(ComboBox cb, SelectionChangedEventArgs e)
            => e.RemovedItems.Count > 0
               && (cb.IsDropDownOpen || cb.IsKeyboardFocusWithin);

        private void StatusCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // RoutedEvent: handled để không bong bóng lên ListView (selection).
            e.Handled = true;
            // Đang áp Undo/Redo thì không xử lý như thao tác người dùng.
            if (Services.Bim3dUndoService.Instance.IsApplying) return;
            // Only a combo bound to a ClashResultGroup is handled. Anything else is ignored.
            if (!(sender is ComboBox cb) || cb.DataContext is not ClashResultGroup group)
                return;
            // The status combo lives in a template and can fire SelectionChanged while being built
            // or recycled. Only a real user edit goes on to update the status and ask about the
            // items.
            if (!IsUserChange(cb, e)) return;

            _vm.UpdateGroupStatus(group);
            // An empty group has nothing to cascade to, so no prompt is shown.
            if (group.Items.Count == 0) return;

            // Đẩy lời nhắc ra POST-dispatch để hộp thoại không chặn cập nhật giao diện
            // của lần đổi trạng thái hiện tại.
            Dispatcher.BeginInvoke(() =>
            {
                if (BTMessage.Confirm(
                        $"Áp trạng thái \"{group.Status}\" cho toàn bộ {group.Items.Count} cặp xung đột trong nhóm \"{group.ModelPairLabel}\"?\n" +
                        "(Trạng thái riêng của từng cặp hiện có sẽ bị ghi đè.)",
                        "Áp trạng thái cho nhóm", null, MessageInfo.Warning, false))
                {
                    _vm.ApplyGroupStatusToItems(group);
                }
            }, System.Windows.Threading.DispatcherPriority.Background);
        }

        // Double-click cặp xung đột thành DẪN CAMERA VÀO CẶP. Panel không vẽ trực tiếp
        // → dẫn đường qua MainWindow.
        private void ItemsListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Đã xử lý tại tầng editor (TextBox/ComboBox/Button) — không bong lên.
            if (IsInsideEditorControl(e.OriginalSource as DependencyObject)) return;

            ZoomItem_Click(sender, e);
        }

        /// <summary>Kiểm tra có thành phần editor trong chuỗi gốc tới ItemsListView.</summary>
        private bool IsInsideEditorControl(DependencyObject d)
        {
            // The walk stops at ItemsListView, so editors outside the list never count.
            while (d != null && !ReferenceEquals(d, ItemsListView))
            {
                if (d is System.Windows.Controls.Primitives.TextBoxBase
                    || d is System.Windows.Controls.ComboBox
                    || d is System.Windows.Controls.Primitives.ButtonBase)
                    return true;
                // VisualTreeHelper.GetParent only accepts Visual or Visual3D. Other elements, such
                // as text content inside a TextBlock, are walked up through the logical tree
                // instead.
                d = (d is Visual || d is System.Windows.Media.Media3D.Visual3D)
                    ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
            }
            return false;
        }

        /// <summary>Nút 🔍: dẫn camera vào cặp xung đột đang chọn.</summary>
        private void ZoomItem_Click(object sender, RoutedEventArgs e) => FocusItemAsync(_vm.SelectedItem);

        // Chọn cặp xung đột trong danh sách → dẫn camera vào cặp đó, giống double-click.
        private void ItemsListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Chỉ phản ứng khi người dùng đổi CHÍNH ItemsListView. Không có guard này,
            // SelectionChanged của combo con bong bóng lên đây → FocusItemAsync → dẫn
            // camera ngoài ý muốn.
            if (!ReferenceEquals(e.OriginalSource, ItemsListView)) return;
            // Selection changes while the panel is hidden, for example when binding repopulates
            // the list, must not move the camera.
            if (!IsVisible) return;
            FocusItemAsync(ItemsListView.SelectedItem as ClashItem);
        }

        private async Task FocusItemAsync(ClashItem item)
        {
            if (item == null) return;
            var mw = MainWindow.Instance;
            if (mw == null) return;

            // Each focus request takes a new version number. After any await, comparing against
            // _focusVersion tells whether a newer request or BackToTestList has replaced this one,
            // so stale results are dropped.
            int version = ++_focusVersion;
            _vm.ViewerTouched = true;

            // Tuần tự hoá: chờ tác vụ chụp ảnh trước hoàn tất trước khi dẫn cặp mới,
            // tránh capture cặp cũ chồng chéo với lệnh viewpoint mới.
            while (_captureTask != null && !_captureTask.IsCompleted)
            {
                try { await _captureTask; } catch { }
                // Waiting for the capture can take a while, and the user may have picked another
                // pair meanwhile. If so, stop here so the camera is not moved to an outdated pair.
                if (version != _focusVersion) return;
            }

            // Draw liner + zoom camera vào cặp xung đột
            _focusedItem = item;
            var t = mw.SendClashFocusPairPublic(item.GlobalIdA, item.GlobalIdB, item.ViewpointJson);
            _focusTask = t;
            bool ok;
            try { ok = await t; }
            catch { ok = false; }

            // A failed focus or a superseded request never triggers a capture, so a screenshot is
            // only taken from this pair's own viewpoint.
            if (!ok || version != _focusVersion) return;   // bỏ qua kết quả cũ nếu đã chuyển cặp

            // Chụp ảnh cặp sau khi camera đã dẫn tới → đúng góc nhìn cặp xung đột
            if (_vm.AutoCapture && !item.HasScreenshot)
            {
                // HasScreenshot was already checked just above; an automatic capture keeps the saved viewpoint and undo history. The
                // task is stored so the next FocusItemAsync and manual captures wait for it.
                _captureTask = _vm.CaptureScreenshotForItemAsync(item, saveViewpoint: false);
                await _captureTask;
            }
        }

        private void IsolateGroup_Click(object sender, RoutedEventArgs e)
        {
            var group = _vm.SelectedGroup;
            if (group == null || group.Items.Count == 0) return;
            // Isolate đổi trạng thái viewer; phải bật ViewerTouched
            // thì BackToTestList mới khôi phục.
            _vm.ViewerTouched = true;
            // The same element can clash in several pairs. Distinct sends each GlobalId once.
            var ids = group.Items.SelectMany(it => new[] { it.GlobalIdA, it.GlobalIdB }).Distinct();
            MainWindow.Instance?.SendIdsToViewerPublic("isolateIds", ids);
        }

        private void ItemStatusCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            e.Handled = true;
            // Changes applied by undo or redo are not recorded again as review edits.
            if (Services.Bim3dUndoService.Instance.IsApplying) return;
            if (sender is ComboBox cb
                && cb.DataContext is ClashItem item
                && IsUserChange(cb, e))
                _vm.UpdateItemReview(item);
        }

        /// <summary>
        /// Assignee and notes bind on every keystroke, but the review update is sent only once,
        /// when focus leaves the box.
        /// </summary>
        private void ItemAssignedTo_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is ClashItem item)
                _vm.UpdateItemReview(item);
        }

        private void ItemNotes_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is ClashItem item)
                _vm.UpdateItemReview(item);
        }

        private void SendAssigneeEmail_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is FrameworkElement fe) || !(fe.DataContext is ClashItem item)) return;
            if (string.IsNullOrWhiteSpace(item.AssignedTo))
            {
                BTMessage.Message("Chưa nhập email người phụ trách.", MessageInfo.Warning);
                return;
            }

            string pair = _vm.SelectedGroup?.ModelPairLabel ?? "";
            // Subject and body are percent-encoded for the mailto URI. For example, a space
            // becomes %20 and the CRLF between body lines becomes %0D%0A.
            string subject = Uri.EscapeDataString("[GalvoFen] Xung đột cần xử lý - " + pair);
            var body = new System.Collections.Generic.List<string>
            {
                "Cặp xung đột: GlobalId A=" + item.IdTextA + ", GlobalId B=" + item.IdTextB,
                $"Khoảng cách: {item.Distance:N3} m",
                $"Trạng thái: {item.Status}"
            };
            if (!string.IsNullOrWhiteSpace(item.Notes)) body.Add("Ghi chú: " + item.Notes);
            string bodyText = Uri.EscapeDataString(string.Join("\r\n", body));
            string uri = $"mailto:{item.AssignedTo}?subject={subject}&body={bodyText}";
            try
            {
                Process.Start(new System.Diagnostics.ProcessStartInfo(uri) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                BTMessage.Message("Không mở được ứng dụng email: " + ex.Message, MessageInfo.Warning);
            }
        }

        // Các mục menu Tag="a" (ID A) / Tag="b" (ID B) / còn lại (cả cặp): chép ID Revit
        // của 1 phần tử/cả cặp vào clipboard để người dùng dùng Manage, Select by ID trong Revit.
        // Nếu chưa có ID thì lấy thông tin phần tử on-demand tại đây.
        private async void CopyRevitId_Click(object sender, RoutedEventArgs e)
        {
            var item = _vm.SelectedItem;
            if (item == null) return;
            // Element info is fetched only when one of the two IDs is missing. A failed fetch is
            // ignored and falls through to the empty-ID message below.
            if (string.IsNullOrEmpty(item.RevitIdA) || string.IsNullOrEmpty(item.RevitIdB))
            {
                try { await _vm.FillElementInfoAsync(_vm.SelectedTest); } catch { }
            }
            // A sender without a string Tag copies the whole pair, the same as Tag="ab".
            string which = (sender as FrameworkElement)?.Tag as string ?? "ab";
            string text;
            switch (which)
            {
                case "a": text = item.RevitIdA ?? ""; break;
                case "b": text = item.RevitIdB ?? ""; break;
                default: text = item.RevitPair ?? ""; break;
            }
            // An empty ID leads to an explanation rather than writing an empty string to the
            // clipboard.
            if (text.Length == 0)
            {
                BTMessage.Message("Cấu kiện này chưa có ID Revit: mô hình chưa nạp vào 3D View, " +
                                  "hoặc file IFC không do Revit xuất.",
                                  MessageInfo.Information);
                return;
            }
            try
            {
                // Clipboard access can fail when another process holds the clipboard, so it is
                // wrapped in a try block.
                Clipboard.SetText(text);
                _vm.StatusText = $"Đã chép ID Revit {text}. Trong Revit: Manage, Select by ID, dán vào rồi bấm OK.";
            }
            catch (Exception ex) { BTMessage.Message("Không chép được: " + ex.Message, MessageInfo.Warning); }
        }

        // Chụp 1 cặp xung đột NGAY (đang ở viewpoint của cặp).
        private async void CaptureItemScreenshot_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is FrameworkElement fe) || !(fe.DataContext is ClashItem item)) return;
            // A manual capture only runs for the pair the camera was last sent to. For any other
            // pair this click just selects it, and the selection change starts the focus.
            if (item != _focusedItem) { _vm.SelectedItem = item; return; }   // chưa dẫn camera vào: chỉ chọn

            // Chờ LỆNH VIEWPOINT hoàn tất TRƯỚC khi chụp: nếu camera còn ở viewpoint
            // TRƯỚC ĐÓ, sẽ chụp nhầm cặp khác.
            if (_focusTask != null && !_focusTask.IsCompleted)
            {
                try { await _focusTask; } catch { }
                // _focusedItem may change while waiting. Capturing now would save the view of a
                // different pair under this item.
                if (item != _focusedItem) return;     // đã chuyển cặp trong lúc chờ
            }
            _captureTask = _vm.CaptureScreenshotForItemAsync(item, saveViewpoint: true);
            await _captureTask;
        }

        private void ClearItemCapture_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is ClashItem item)
                _vm.ClearCapture(item);
        }

        private void ScreenshotThumb_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is FrameworkElement fe) || !(fe.DataContext is ClashItem item)) return;
            // A null or zero-length screenshot has nothing to open.
            if (item.Screenshot == null || item.Screenshot.Length == 0) return;
            try
            {
                // Đuôi file theo định dạng thực tế của ảnh đã lưu.
                string ext = ClashImageUtil.GetFileExtension(item.Screenshot);
                // The temp file name is keyed by item Id, so reopening the same thumbnail
                // overwrites the earlier file.
                string tmp = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                    "galvofen_clash_" + item.Id + ext);
                System.IO.File.WriteAllBytes(tmp, item.Screenshot);
                Process.Start(new System.Diagnostics.ProcessStartInfo(tmp) { UseShellExecute = true });
            }
            catch (Exception ex) { BTMessage.Message("Không mở được ảnh: " + ex.Message, MessageInfo.Warning); }
        }

        // ────────────────────────────────────────────
        // REPORT actions
        // ────────────────────────────────────────────

        private async void ExportPdf_Click(object sender, RoutedEventArgs e)
        {
            var def = _vm.SelectedTest;
            if (def == null) return;
            // Lấy tên/file của phần tử trước khi xuất báo cáo.
            try { await _vm.FillElementInfoAsync(def); } catch { }
            ClashPdfExporter.ExportWithDialog(def, Window.GetWindow(this));
        }

        private async void ExportExcel_Click(object sender, RoutedEventArgs e)
        {
            var def = _vm.SelectedTest;
            if (def == null) return;
            // Lấy tên/file của phần tử trước khi xuất báo cáo.
            try { await _vm.FillElementInfoAsync(def); } catch { }
            ClashExcelExporter.ExportWithDialog(def, Window.GetWindow(this));
        }
    }
}
