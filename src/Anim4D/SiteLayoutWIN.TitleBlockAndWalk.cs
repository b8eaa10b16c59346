/*
 * Connects the site layout window to the 3D viewer and the 2D plan for title-block import and
 * editing, plan path edits, infrastructure placement and camera viewing, walk paths for people,
 * and roads. Button handlers read the view model `_vm` and call the viewer through
 * `SiteBridge.CallAsync` with small JSON arguments. The viewer answers later with typed messages,
 * which OnWalkMessage, OnRoadMessage and OnPlanPathEdit parse into `_vm` changes, a CommitNow and
 * a status line. `_closed` is checked after awaits so a closed window is not touched. `_mode`
 * marks an in-progress route drawing, and `_roadFromViewer`/`_routeFromViewer` stop selection
 * changes from being echoed back to the viewer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using MessageBox = GalvoFen.BTMessage;

namespace GalvoFen.Anim4D
{
    public partial class SiteLayoutWIN : Window
    {
        // Nút "Nạp" mở hộp chọn file, đọc khung tên rồi mở cửa sổ Trường khung tên.
        private async void BtnTbImport_Click(object sender, RoutedEventArgs e)
        {
            ShowPlanTab();
            // Pushes any half-typed text box value into the view model before the import changes
            // it.
            CommitFocusedTextBox();
            if (_vm.SheetBusy) return; // bấm đúp: đừng mở hai lần đọc DWG song song
            // The first filter entry limits the list to .dwg and .dxf files. The second entry lets
            // the user pick any file.
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Nạp khung tên từ bản vẽ DWG, DXF",
                Filter = "Bản vẽ CAD (*.dwg;*.dxf)|*.dwg;*.dxf|Tất cả (*.*)|*.*",
                CheckFileExists = true,
            };
            bool? ok;
            // ShowDialog can throw. In an async void handler an escaped exception would reach the
            // dispatcher, so it is caught and shown in the status bar.
            try
            {
                ok = dlg.ShowDialog(this);
            }
            catch (Exception ex)
            {
                SetStatus("Không mở được hộp chọn file: " + ex.Message, true);
                return;
            }
            // ShowDialog returns a nullable bool, so both a cancel (false) and null end the
            // handler here.
            if (ok != true) return;
            string path = dlg.FileName;
            // SheetBusy is raised before the await so the guard above rejects a second click while
            // the file is read. The finally block lowers it even when the reader throws.
            _vm.SheetBusy = true;
            // tb stays null if Read throws or returns null. err is only set when it throws, so a
            // plain null result falls back to the "lỗi không rõ" text.
            SiteTitleBlock tb = null;
            string err = null;
            try
            {
                SetStatus("Đang đọc khung tên " + System.IO.Path.GetFileName(path) + "...", false);
                // Đọc DWG chậm nên chạy ngoài luồng UI.
                tb = await System.Threading.Tasks.Task.Run(
                    () => SiteTitleBlockReader.Read(path, SiteTbPreview.LoadImage));
            }
            catch (Exception ex)
            {
                err = ex.Message;
            }
            finally
            {
                _vm.SheetBusy = false;
            }
            if (_closed) return; // cửa sổ đã đóng trong lúc đọc
            // On failure the same error goes to both the status bar and a warning box, and the box
            // adds a checklist for the drawing.
            if (tb == null)
            {
                SetStatus("Không đọc được khung tên: " + (err ?? "lỗi không rõ"), true);
                MessageBox.Show(this, "Không đọc được khung tên từ " + System.IO.Path.GetFileName(path) +
                    ":\n" + (err ?? "lỗi không rõ") +
                    "\n\nKiểm tra: file mở được bằng AutoCAD; khung vẽ ở Model hoặc Layout; tham chiếu ngoài (XREF) đã Bind.",
                    "Nạp khung tên", MessageButtons.OK, MessageInfo.Warning, MessageResult.None);
                return;
            }
            // The imported block goes into the view model first. The fields window then opens with
            // the reader's Notes so the user can review the fields that were read.
            _vm.ImportTitleBlock(tb);
            SetStatus($"Đã nạp khung tên {tb.Name}: khổ {tb.PaperText}, {tb.FieldCount} ô trường. " +
                "Xem lại các ô ở cửa sổ Trường khung tên.", false);
            OpenTitleBlockFields(tb.Notes);
        }

        private void BtnTbFields_Click(object sender, RoutedEventArgs e)
        {
            CommitFocusedTextBox();
            // This button does nothing until the view model already holds a sheet title block. It
            // passes no notes because nothing new was read.
            if (!_vm.HasSheetTb) return;
            OpenTitleBlockFields(null);
        }

        // Mở cửa sổ Trường khung tên; bấm OK thì ghi kết quả vào VM.
        private void OpenTitleBlockFields(IReadOnlyList<string> notes)
        {
            try
            {
                var win = new SiteTitleBlockWIN(_vm, notes) { Owner = this };
                // Cancel, or OK without a ResultTb, leaves the view model unchanged.
                if (win.ShowDialog() != true || win.ResultTb == null) return;
                _vm.ApplyTitleBlockEdit(win.ResultTb, win.ResultValues);
                SetStatus($"Đã lưu khung tên {win.ResultTb.Name}: {win.ResultTb.FieldCount} ô trường.", false);
            }
            catch (Exception ex)
            {
                SetStatus("Không mở được cửa sổ Trường khung tên: " + ex.Message, true);
            }
        }

        // ---- Chiếu sáng: nút Trả về mặc định của mục đang chọn ----
        private void BtnLightReset_Click(object sender, RoutedEventArgs e) => _vm.SelectedItem?.ResetLight();

        // Kéo đỉnh đường bao (tuyến rào, đợt cây) ngay trên mặt bằng.
        internal void OnPlanPathEdit(string type, JsonElement msg)
        {
            // Plan messages that arrive after the window closed are dropped.
            if (_closed) return;
            try
            {
                // ApplyPlanPathEdit returns a status label on success or null when the target is
                // not found. On null, the message type picks the fence-route text or the
                // tree-batch text.
                string label = _vm.ApplyPlanPathEdit(type, msg);
                if (label == null)
                {
                    SetStatus(type == "animSiteRouteEdit" ? "Không tìm thấy tuyến rào cần sửa (mặt bằng vừa nạp lại?)."
                        : "Không rải lại được đợt (không tìm thấy đợt, hoặc đợt có cây khoá vị trí).", true);
                    return;
                }

                // The change is committed before the plan statistics are recomputed. Only a
                // fence-route edit switches to the route tab.
                CommitNow();
                _vm.RefreshPlanStats();
                if (type == "animSiteRouteEdit") ShowRouteTab();
                SetStatus(label + " Ctrl+Z để hoàn tác.", false);
            }
            catch (Exception ex)
            {
                SetStatus("Lỗi khi sửa đường bao từ mặt bằng: " + ex.Message, true);
            }
        }

        // ---- Mở tab mặt bằng 2D ----
        private async void BtnPlan2D_Click(object sender, RoutedEventArgs e)
        {
            // OpenAsync reports success plus an optional error text. A missing text falls back to
            // a generic message.
            var (ok, err) = await Plan.PlanViewService.OpenAsync();
            if (_closed) return; // cửa sổ đã đóng trong lúc chờ
            if (!ok) SetStatus(err ?? "Không mở được mặt bằng.", true);
            else SetStatus("Đã mở tab mặt bằng: các lệnh đặt, vẽ, trồng cây nhận điểm bấm trên mặt bằng. Tầng khác: nhánh Mặt bằng trong Browser.", false);
        }

        // ====================================================================
        // Hạ tầng: người/camera giám sát/kim thu sét + tuyến đi + đường sá
        // ====================================================================

        private void BtnPpRibbon_Click(object sender, RoutedEventArgs e)
        {
            // Only switches the right-hand panel to the infrastructure tab and shows usage hints.
            // Nothing is placed yet.
            TabRight.SelectedItem = TabPp;
            SetStatus("Chọn loại (người, camera giám sát, kim thu sét), chỉnh thông số rồi bấm Đặt vào 3D. Chọn 1 cái đã đặt để sửa.", false);
        }

        // Đặt mục Hạ tầng đang chỉnh vào 3D.
        private async void BtnPpPlace_Click(object sender, RoutedEventArgs e)
        {
            SetStatus("Đang chuẩn bị đặt...", false);
            try
            {
                CommitFocusedTextBox();
                // PpForPlace prepares the command and verb for the item being edited, and
                // StartPlaceAsync takes over the placement from there.
                var (doc, cmd, verb) = _vm.PpForPlace();
                await StartPlaceAsync(cmd, 0, null, verb, null);
            }
            catch (Exception ex)
            {
                SetStatus("Không bắt đầu đặt được: " + ex.Message, true);
            }
        }

        // ===== Camera giám sát: nhìn qua góc nhìn của camera (bấm lại để trả góc nhìn trước) =====
        private async void BtnPpLook_Click(object sender, RoutedEventArgs e)
        {
            var row = _vm.PpRow;
            // Needs a placed row that is a camera. Any other selection stops here with an error.
            if (row == null || !_vm.PpIsCamera)
            {
                SetStatus("Chọn 1 camera đã đặt trên mặt bằng.", true);
                return;
            }
            // The argument is a one-key JSON object. For example, id "c1" sends
            // camLook({"id":"c1"}).
            string args = JsonSerializer.Serialize(new Dictionary<string, object>
            {
                ["id"] = row.Id,
            });
            string res;
            try { res = await SiteBridge.CallAsync("camLook(" + args + ")"); }
            catch (Exception ex)
            {
                SetStatus("Không nhìn qua camera được: " + ex.Message, true);
                return;
            }
            if (_closed) return;
            // OkOf turns the viewer's reply into a success flag and an error text. The long string
            // is the explanation handed to it for this call.
            var (ok, err) = OkOf(res, "Vùng 3D chưa sẵn sàng (mở tab 3D View) hoặc bản GalvoFen chưa có phần nhìn qua camera.");
            if (!ok)
            {
                SetStatus(err ?? "Không nhìn qua camera được.", true);
                return;
            }
            // The same button toggles. A reply containing the exact text "back":true means this
            // press restored the earlier view instead of entering the camera view. The match is a
            // plain substring, so a space after the colon would not match.
            bool back = res != null && res.Contains("\"back\":true");
            SetStatus(back
                ? "Đã trả góc nhìn trước khi nhìn qua camera."
                : "Đang nhìn qua \"" + row.Name + "\" (đúng vị trí, hướng, góc nhìn ngang của camera). Bấm Nhìn qua camera lần nữa để trả góc nhìn trước.", false);
        }

        // ===== Tuyến đi cho người đã đặt: bấm các điểm trong 3D hoặc trên mặt bằng 2D =====
        private void BtnPpWalk_Click(object sender, RoutedEventArgs e) => StartWalkAsync();

        /// <summary>
        /// Runs from the walk button without being awaited. It only starts drawing; the finished
        /// path arrives later as an animSiteWalkDrawn message.
        /// </summary>
        private async Task StartWalkAsync()
        {
            var row = _vm.PpRow;
            // Walk paths apply only to a placed person or group.
            if (row == null || !_vm.PpIsPerson)
            {
                SetStatus("Chọn 1 người (tốp người) đã đặt trên mặt bằng trước.", true);
                return;
            }
            CommitFocusedTextBox();
            SetGizmo("");
            string args = JsonSerializer.Serialize(new Dictionary<string, object>
            {
                ["id"] = row.Id,
            });
            // The reply is checked only after the call returns. `_closed` is tested next because
            // the window may have closed during the await.
            var (ok, err) = OkOf(await SiteBridge.CallAsync("walkDraw(" + args + ")"), "Vùng 3D chưa sẵn sàng (mở tab 3D View) hoặc bản GalvoFen chưa có phần vẽ tuyến đi.");
            if (_closed) return;
            if (!ok)
            {
                SetStatus(err ?? "Không bắt đầu vẽ tuyến đi được.", true);
                return;
            }
            // BtnRoadDelete_Click checks this value to cancel a pending drawing.
            _mode = "route"; // đang vẽ tuyến đi
            SetStatus("Vẽ tuyến đi của \"" + row.Name + "\": bấm các điểm trong vùng 3D hoặc trên mặt bằng 2D. " +
                "Enter hoặc bấm đúp để xong; bấm lại điểm đầu để đi vòng; Backspace bỏ điểm; Esc huỷ.", false);
        }

        // Bỏ tuyến đi: người đứng yên ở chỗ đặt.
        private void BtnPpWalkClear_Click(object sender, RoutedEventArgs e)
        {
            var row = _vm.PpRow;
            if (row == null) return;
            // ClearWalkPath returns false when there was nothing to clear, so no commit or status
            // follows.
            if (_vm.ClearWalkPath())
            {
                CommitNow();
                SetStatus("Đã bỏ tuyến đi của \"" + row.Name + "\": đứng yên ở chỗ đặt. Ctrl+Z để hoàn tác.", false);
            }
        }

        // Nhận tin vẽ tuyến đi từ vùng 3D hoặc mặt bằng 2D.
        private void OnWalkMessage(string type, JsonElement msg)
        {
            // A step message reports progress while drawing. A warning wins over the count, and a
            // count of 0 shows nothing.
            if (type == "animSiteWalkStep")
            {
                string warn = Str(msg, "warn");
                if (warn != null)
                {
                    SetStatus(warn, true);
                    return;
                }
                // The count comes back as a double and is truncated to int.
                int n = (int)Num(msg, "n");
                if (n > 0)
                    SetStatus("Tuyến đi: " + n + " điểm, dài " + F(Num(msg, "len")) +
                        " m. Bấm tiếp; bấm lại điểm đầu để đi vòng; Enter hoặc bấm đúp để xong.", false);
                return;
            }
            // Other message types are ignored. A drawn message ends route mode before the points
            // are checked, so a rejected path also leaves drawing mode.
            if (type != "animSiteWalkDrawn") return;
            _mode = null;
            var pts = new List<double[]>();
            // Each point must be an array of at least three finite numbers, and extra elements are
            // ignored. Bad entries are skipped without a message. For example,
            // [[0,0,0],[5,0,"x"],[9,0,0]] keeps two points.
            if (msg.TryGetProperty("pts", out var arr) && arr.ValueKind == JsonValueKind.Array)
                foreach (var p in arr.EnumerateArray())
                {
                    if (p.ValueKind != JsonValueKind.Array || p.GetArrayLength() < 3) continue;
                    var xyz = new double[3];
                    bool ok = true;
                    for (int k = 0; k < 3; k++)
                    {
                        var n = p[k];
                        if (n.ValueKind != JsonValueKind.Number || !double.IsFinite(n.GetDouble())) { ok = false; break; }
                        xyz[k] = n.GetDouble();
                    }
                    if (ok) pts.Add(xyz);
                }
            // Fewer than two valid points cannot form a path, so nothing is assigned.
            if (pts.Count < 2)
            {
                SetStatus("Tuyến đi cần ít nhất 2 điểm.", true);
                return;
            }
            // The "closed" flag marks a looped path. CommitNow runs before the null check, so the
            // commit happens even when no row was found for the id.
            var row = _vm.SetWalkPath(Str(msg, "id"), pts, Bool(msg, "closed"));
            CommitNow();
            if (row == null)
            {
                SetStatus("Không gán được tuyến đi (người vừa bị xoá?).", true);
                return;
            }
            TabRight.SelectedItem = TabPp; // chuyển sang tab Hạ tầng
            SetStatus("Đã gán tuyến đi cho \"" + row.Name + "\": " + _vm.PpWalkText + " Ctrl+Z để hoàn tác.", false);
        }

        // Mở cửa sổ rồi chuyển tới tab cần xem (sau khi cửa sổ đã nạp xong).
        public static void ShowTab(Window owner, string id, string tab)
        {
            // ShowFor opens or activates the window and sets `_open`. An empty tab name keeps the
            // current tab.
            ShowFor(owner, id);
            var w = _open;
            if (w == null || string.IsNullOrEmpty(tab)) return;
            // When the window is already loaded, the tab change is queued at Background priority
            // so it runs after pending work. Otherwise it waits for the Loaded event.
            if (w.IsLoaded)
            {
                w.Dispatcher.BeginInvoke(new Action(() => w.SelectTab(tab)), DispatcherPriority.Background);
                return;
            }
            w.Loaded += (_, _) => w.SelectTab(tab);
        }

        private void HookListRename()
        {
            // The kind strings passed here are the same keys that RenameSelected switches on.
            HookList(LstItems, "item");
            HookList(LstRoutes, "route");
            HookList(LstRoads, "road");
        }

        private void RenameSelected(string kind)
        {
            // Any kind other than "item" or "route" falls to the selected road.
            string id = kind switch
            {
                "item" => _vm.SelectedItem?.Id,
                "route" => _vm.SelectedRoute?.Id,
                _ => _vm.SelectedRoad?.Id,
            };
            // No selection of that kind gives a null id, and nothing is renamed.
            if (string.IsNullOrEmpty(id)) return;
            SiteProps.Rename(kind, id, this);
        }

        // ---- Đường: đồng bộ chọn giữa danh sách và vùng 3D ----
        private void HookRoads()
        {
            // When the window loads, road quantities are fetched only if roads exist. The task is
            // not awaited.
            Loaded += (_, _) =>
            {
                if (_vm.HasRoads) RefreshRoadQtyAsync();
            };
            _vm.PropertyChanged += (s, e) =>
            {
                if (_closed) return;
                // Selecting a road tells the viewer, unless the change came from the viewer. It
                // then clears the item and route selections so only one kind is selected at a
                // time.
                if (e.PropertyName == "SelectedRoad")
                {
                    if (!_roadFromViewer)
                        _ = SiteBridge.CallAsync("selectRoad(" + SiteBridge.Js(_vm.SelectedRoad?.Id) + ")");
                    if (_vm.SelectedRoad != null)
                    {
                        if (_vm.SelectedItem != null) _vm.SelectedItem = null;
                        if (_vm.SelectedRoute != null)
                        {
                            // Clearing the route is wrapped in `_routeFromViewer`, the same
                            // pattern this method uses for road changes, so the reset is marked as
                            // not coming from the user.
                            _routeFromViewer = true;
                            try { _vm.SelectedRoute = null; }
                            finally { _routeFromViewer = false; }
                        }
                        LstRoads.ScrollIntoView(_vm.SelectedRoad);
                    }
                }
                else if ((e.PropertyName == "SelectedItem" && _vm.SelectedItem != null)
                    || (e.PropertyName == "SelectedRoute" && _vm.SelectedRoute != null))
                {
                    if (_vm.SelectedRoad != null)
                    {
                        _roadFromViewer = true;
                        try { _vm.SelectedRoad = null; }
                        finally { _roadFromViewer = false; }
                    }
                }
            };
        }

        // Lấy khối lượng đường từ vùng 3D; kết quả không phải JSON thì bỏ qua.
        private async Task RefreshRoadQtyAsync()
        {
            string json = await SiteBridge.CallAsync("roadQty()");
            // An empty reply or the literal "null" means there is no data.
            if (_closed || string.IsNullOrEmpty(json) || json == "null") return;
            try
            {
                // The document is disposed when this block ends, so SetRoadBase must use the
                // element during the call and not keep it.
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.ValueKind == JsonValueKind.Object)
                    _vm.SetRoadBase(doc.RootElement);
            }
            catch (JsonException)
            {
            }
        }

        private void ShowRoadTab()
        {
            // Assigns only when the tab differs, to avoid re-raising the selection change.
            if (TabRight.SelectedItem != TabRoad) TabRight.SelectedItem = TabRoad;
        }

        /// <summary>
        /// No road and no grid means a new single road is drawn. The grid button passes true
        /// instead.
        /// </summary>
        private void BtnRoadNew_Click(object sender, RoutedEventArgs e) => StartRoadAsync(null, false);

        private void BtnRoadGrid_Click(object sender, RoutedEventArgs e) => StartRoadAsync(null, true);

        private void BtnRoadRedraw_Click(object sender, RoutedEventArgs e)
        {
            var road = _vm.SelectedRoad;
            if (road == null)
            {
                SetStatus("Chọn 1 đường trước.", true);
                return;
            }
            // Passing the selected road starts a redraw. The drawn-message handler calls
            // RedrawRoad whenever the reply carries an id.
            StartRoadAsync(road, false);
        }

        private void BtnRoadReverse_Click(object sender, RoutedEventArgs e)
        {
            var road = _vm.SelectedRoad;
            if (road == null) return;
            CommitFocusedTextBox();
            // The status adds a note for one-way roads because reversing also flips their traffic
            // direction.
            road.Reverse();
            SetStatus("Đã đổi chiều \"" + road.Name + "\"" +
                (road.R.OneWay ? " (đường 1 chiều: xe chạy theo chiều mới)." : ".") + " Ctrl+Z để hoàn tác.", false);
        }

        private void BtnRoadDelete_Click(object sender, RoutedEventArgs e)
        {
            var road = _vm.SelectedRoad;
            if (road == null) return;
            // If a route drawing is in progress, it is cancelled and route mode is cleared before
            // the road is removed.
            if (_mode == "route")
            {
                SiteBridge.CancelAsync();
                _mode = null;
            }
            // The name is captured before removal for the status text.
            string name = road.Name;
            if (_vm.RemoveSelectedRoad())
                SetStatus("Đã xoá đường \"" + name + "\" (Ctrl+Z để hoàn tác).", false);
        }

        private async void BtnRoadFocus_Click(object sender, RoutedEventArgs e)
        {
            var road = _vm.SelectedRoad;
            if (road == null) return;
            // Only the exact reply "true" counts as focused. Any other reply, including null,
            // gives the hidden-or-absent message unless the window has closed.
            if (await SiteBridge.CallAsync("focusRoad(" + SiteBridge.Js(road.Id) + ")") != "true" && !_closed)
                SetStatus("\"" + road.Name + "\" đang ẩn hoặc chưa có mặt ở ngày 4D đang xem.", true);
        }

        private void LstRoads_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Focuses only when the double-click landed inside a list item, not on empty space or
            // the scrollbar.
            if (e.OriginalSource is DependencyObject src
                && ItemsControl.ContainerFromElement(LstRoads, src) is ListBoxItem)
                BtnRoadFocus_Click(sender, e);
        }

        private void BtnRoadLayerAdd_Click(object sender, RoutedEventArgs e)
        {
            CommitFocusedTextBox();
            if (_vm.AddRoadLayer())
                SetStatus("Đã thêm 1 lớp dưới cùng. Sửa tên, dày, đơn vị ở bảng.", false);
        }

        private void BtnRoadLayerReset_Click(object sender, RoutedEventArgs e)
        {
            CommitFocusedTextBox();
            if (_vm.ResetRoadLayers())
                SetStatus("Đã trả kết cấu về mặc định của kiểu đường (Ctrl+Z để hoàn tác).", false);
        }

        private void BtnRoadLayerDelete_Click(object sender, RoutedEventArgs e)
        {
            // The delete button sits inside a layer row, so the row comes from the button's
            // DataContext.
            var layer = (sender as FrameworkElement)?.DataContext as SiteRoadLayerRow;
            if (layer == null) return;
            CommitFocusedTextBox();
            // RemoveRoadLayer refuses to remove the last layer and returns false, which gives the
            // at-least-one-layer message.
            if (_vm.RemoveRoadLayer(layer))
            {
                SetStatus("Đã xoá lớp (Ctrl+Z để hoàn tác).", false);
                return;
            }
            SetStatus("Đường cần ít nhất 1 lớp.", true);
        }

        // Chọn đường theo id nhận từ vùng 3D mà không gửi lệnh chọn ngược lại qua PropertyChanged.
        private bool SelectRoadFromViewer(string id)
        {
            // An unknown id gives null, which still clears the selection. The flag keeps
            // PropertyChanged from calling the viewer, and selectRoad is then sent here once, only
            // when a road was found.
            var road = _vm.FindRoad(id);
            _roadFromViewer = true;
            try { _vm.SelectedRoad = road; }
            finally { _roadFromViewer = false; }
            if (road == null) return false;
            SiteBridge.CallAsync("selectRoad(" + SiteBridge.Js(road.Id) + ")");
            ShowRoadTab();
            SetStatus($"Đang chọn \"{road.Name}\" ({road.TypeName}, {road.SubText}). Sửa thông số ở tab Đường; Vẽ lại để đổi tim đường.", false);
            return true;
        }

        // Nhận tin vẽ, chọn, khối lượng và sửa đường từ vùng 3D.
        private void OnRoadMessage(string type, JsonElement msg)
        {
            switch (type)
            {
                case "animSiteRoadStep":
                {
                    string warn = Str(msg, "warn");
                    if (warn != null)
                    {
                        SetStatus(warn, true);
                        return;
                    }
                    int n = (int)Num(msg, "n");
                    // In grid mode only the first click (n == 1, the grid origin) gets a hint.
                    // Later grid clicks show nothing.
                    if (Bool(msg, "grid"))
                    {
                        if (n == 1) SetStatus("Đã bấm gốc lưới. Bấm 1 điểm theo hướng trục thứ nhất.", false);
                        return;
                    }
                    if (n > 0)
                        SetStatus($"Tim đường: {n} điểm, dài {F(Num(msg, "len"))} m. Bấm tiếp; Enter hoặc bấm đúp để xong.", false);
                    return;
                }
                case "animSiteRoadDrawn":
                {
                    _mode = null;
                    var pts = new List<double[]>();
                    // Points are parsed with the same rules as walk paths: three finite numbers
                    // each, and bad entries skipped.
                    if (msg.TryGetProperty("pts", out var arr) && arr.ValueKind == JsonValueKind.Array)
                        foreach (var p in arr.EnumerateArray())
                        {
                            if (p.ValueKind != JsonValueKind.Array || p.GetArrayLength() < 3) continue;
                            var xyz = new double[3];
                            bool ok = true;
                            for (int k = 0; k < 3; k++)
                            {
                                var v = p[k];
                                if (v.ValueKind != JsonValueKind.Number || !double.IsFinite(v.GetDouble())) { ok = false; break; }
                                xyz[k] = v.GetDouble();
                            }
                            if (ok) pts.Add(xyz);
                        }
                    if (pts.Count < 2)
                    {
                        SetStatus("Đường cần ít nhất 2 điểm.", true);
                        return;
                    }
                    // A "grid" object turns the first and last points into the grid origin and the
                    // first-axis point. Counts and spacings come from the view model. A count of 0
                    // is shown as an error.
                    if (msg.TryGetProperty("grid", out var grid) && grid.ValueKind == JsonValueKind.Object)
                    {
                        int count = _vm.AddRoadGrid(pts[0], pts[pts.Count - 1], _vm.GridNxI, _vm.GridDx, _vm.GridNzI, _vm.GridDz);
                        CommitNow();
                        ShowRoadTab();
                        SetStatus(count > 0
                            ? $"Đã đặt lưới {_vm.GridNxI} x {_vm.GridNzI} ô ({count} đường). Vùng 3D tự sinh ngã tư, ngã ba, góc nối. Sửa riêng từng đường ở tab Đường. Ctrl+Z để hoàn tác."
                            : "Không đặt được lưới.", count == 0);
                        return;
                    }
                    bool closed = Bool(msg, "closed");
                    string id = Str(msg, "id");
                    // An id in the reply redraws that road, and no id adds a new one. The commit
                    // runs before the null check.
                    var road = id != null ? _vm.RedrawRoad(id, pts, closed) : _vm.AddRoad(pts, closed);
                    CommitNow();
                    if (road == null)
                    {
                        SetStatus("Không thêm được đường.", true);
                        return;
                    }
                    ShowRoadTab();
                    SetStatus((id != null ? "Đã vẽ lại \"" + road.Name + "\"." : $"Đã thêm \"{road.Name}\" ({road.TypeName}).") +
                        " Sửa rộng, số làn, vỉa hè, bán kính ở tab Đường. Ctrl+Z để hoàn tác.", false);
                    return;
                }
                case "animSiteRoadSelected":
                {
                    string id = Str(msg, "id");
                    // A null id means the viewer deselected. The selection is cleared without
                    // sending a command back.
                    if (id == null)
                    {
                        _roadFromViewer = true;
                        try { _vm.SelectedRoad = null; }
                        finally { _roadFromViewer = false; }
                        return;
                    }
                    SelectRoadFromViewer(id);
                    return;
                }
                case "animSiteRoadQty":
                    // Quantities pushed by the viewer go to the same SetRoadBase used by
                    // RefreshRoadQtyAsync.
                    _vm.SetRoadBase(msg);
                    return;
                case "animSiteRoadEdit":
                {
                    // ApplyRoadEdit returns a status label or null when the road no longer exists.
                    // Only a found edit is committed.
                    string label = _vm.ApplyRoadEdit(msg);
                    if (label == null)
                    {
                        SetStatus("Không tìm thấy đường cần sửa (mặt bằng vừa nạp lại?).", true);
                        return;
                    }
                    CommitNow();
                    SetStatus(label + " Ctrl+Z để hoàn tác.", false);
                    return;
                }
            }
        }
    }
}
