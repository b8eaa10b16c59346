/*
 * Exports the site layout to an .xlsx workbook and drives tree planting in the 3D view. For
 * export, the button handler checks that there is something to write, asks for a path, and awaits
 * RunCheckAsync so the check results are current. ExportExcel then builds the layout sheet from
 * _vm.Items joined with _vm.CheckOf, a warnings sheet from _vm.Warnings, and the statistics
 * sheets. For planting, the buttons ask SiteBridge to start a stamp, row or area mode and then set
 * _mode and _vm.PlantKind; replies from the 3D view arrive through OnPlantMessage. Option edits
 * restart _plantTimer, and every await is followed by a _closed check.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ClosedXML.Excel;
using GalvoFen.Anim4D;
using Microsoft.Win32;

namespace GalvoFen.Anim4D
{
    /// <summary>
    /// Mặt bằng thi công: kéo/quay/sửa thiết bị y như hình (tiếp đất + nâng + xoay + tay máy
    /// gập + vị trí & góc) ngay trong vùng 3D, cùng toạ độ X/Y/Z + góc + kiểm tra + cảnh báo.
    /// </summary>
    public partial class SiteLayoutWIN : Window
    {
        /// <summary>
        /// Async void click handler. Each failure ends with a status line or a message box, and
        /// nothing escapes to the dispatcher except what SetStatus or RunCheckAsync might throw.
        /// </summary>
        private async void BtnExcel_Click(object sender, RoutedEventArgs e)
        {
            // Routes alone are enough to export, because the route and road quantity sheets can
            // still have content when there are no items.
            if (_vm.Items.Count == 0 && !_vm.HasRoutes)
            {
                SetStatus("Mặt bằng chưa có thiết bị nào để xuất.", true);
                return;
            }

            var dlg = new SaveFileDialog
            {
                Title = "Xuất mặt bằng thi công ra Excel",
                Filter = "Excel (*.xlsx)|*.xlsx",
                DefaultExt = ".xlsx",
                AddExtension = true,
                FileName = "MatBangThiCong_" + DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".xlsx",
            };
            // Opening the dialog is guarded because it can throw. A null or false result is
            // treated as a cancel.
            bool? ok;
            try { ok = dlg.ShowDialog(); }
            catch (Exception ex)
            {
                SetStatus("Không mở được hộp chọn nơi lưu: " + ex.Message, true);
                return;
            }
            if (ok != true)
            {
                SetStatus("Đã huỷ xuất Excel.", false);
                return;
            }

            SetStatus("Đang xuất Excel...", false);
            // Đồng bộ vị trí trước khi chụp thông số (Z tiếp đất, chiều cao tay máy...).
            await RunCheckAsync();
            // The window may have been closed while the check was running. In that case it stops
            // before touching the dialog result or the UI.
            if (_closed) return;

            // IOException gets its own warning because the usual cause is a target file locked by
            // another program. Any other exception is shown as an error.
            try { ExportExcel(dlg.FileName); }
            catch (IOException ex)
            {
                BTMessage.Show(this, "Không ghi được file (file đang mở trong Excel?).\n\n" + ex.Message,
                    "Xuất Excel", MessageButtons.OK, MessageInfo.Warning);
                return;
            }
            catch (Exception ex)
            {
                BTMessage.Show(this, "Xuất Excel lỗi.\n\n" + ex.Message, "Xuất Excel",
                    MessageButtons.OK, MessageInfo.Error);
                return;
            }

            SetStatus("Đã xuất " + dlg.FileName, false);
            if (BTMessage.Show(this, "Đã xuất mặt bằng thi công ra Excel. Mở file ngay?",
                    "Xuất Excel", MessageButtons.YesNo, MessageInfo.Question) == MessageResult.Yes)
            {
                try
                {
                    // UseShellExecute must be true to open a document through its file
                    // association. On modern .NET the default is false, and Process.Start would
                    // then try to run the .xlsx itself.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dlg.FileName)
                    { UseShellExecute = true });
                }
                catch (Exception ex) { SetStatus("Không mở được file: " + ex.Message, true); }
            }
        }

        /// <summary>
        /// Xuất ra Excel: trang mặt bằng thi công (mỗi thiết bị một dòng), trang cảnh báo
        /// và các trang thống kê.
        /// </summary>
        private void ExportExcel(string path)
        {
            // The workbook is disposed when the method returns, after SaveAs or after an
            // exception.
            using var wb = new XLWorkbook();

            var ws = wb.Worksheets.Add("Mat bang thi cong");
            var heads = new[] { "STT", "Tên", "Thư viện", "X (m)", "Y (m)", "Z (m)", "Góc (độ)",
                "Có mặt", "Số mốc", "Khoá", "Ẩn", "Dài (m)", "Rộng (m)", "Cao (m)",
                "Đỉnh cao độ (m)", "Tầm với (m)", "Quay đuôi (m)", "Ghi chú", "Theo tiến độ",
                "Thống kê" };
            // Layout: row 1 is the title, row 2 the italic note, row 3 blank, row 4 the headers,
            // and data starts at row 5. FreezeRows(4) relies on this layout.
            ws.Cell(1, 1).Value = "MẶT BẰNG THI CÔNG";
            ws.Cell(1, 1).Style.Font.Bold = true;
            ws.Cell(1, 1).Style.Font.FontSize = 14;
            ws.Cell(2, 1).Value = "Toạ độ X, Y theo Project Base Point, trục theo Bắc dự án (như Revit), Z cao độ; gốc thiết bị là tâm tiếp đất, tâm quay. Góc theo Bắc dự án, dương là ngược chiều kim đồng hồ nhìn từ trên.";
            ws.Cell(2, 1).Style.Font.Italic = true;

            // heads has 20 entries. The hard-coded column numbers below (4–6 coordinates, 12–17
            // sizes, 8 and 19 wrapped text) must stay in step with this order.
            for (int c = 0; c < heads.Length; c++) ws.Cell(4, c + 1).Value = heads[c];
            var hr = ws.Range(4, 1, 4, heads.Length);
            hr.Style.Font.Bold = true;
            hr.Style.Fill.BackgroundColor = XLColor.FromHtml("#DCE6F1");
            hr.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            hr.Style.Alignment.WrapText = true;

            int r = 5, stt = 1;
            foreach (var row in _vm.Items)
            {
                // ck can be null. When it is, the size, top, reach and tail cells are simply left
                // empty.
                var ck = _vm.CheckOf(row.Id);
                ws.Cell(r, 1).Value = stt++;
                ws.Cell(r, 2).Value = row.Name;
                ws.Cell(r, 3).Value = row.LibText;
                // Coordinates are rounded to 3 decimals (millimetres) and the angle to 2, matching
                // the number formats applied after the loop.
                ws.Cell(r, 4).Value = Math.Round(row.PX, 3);
                ws.Cell(r, 5).Value = Math.Round(row.PY, 3);
                ws.Cell(r, 6).Value = Math.Round(row.Z, 3);
                ws.Cell(r, 7).Value = Math.Round(row.PYaw, 2);
                ws.Cell(r, 8).Value = row.PresenceText;
                // Null Stages counts as zero stages.
                ws.Cell(r, 9).Value = row.It.Stages?.Count ?? 0;
                ws.Cell(r, 10).Value = row.Locked ? "x" : "";
                ws.Cell(r, 11).Value = row.Hidden ? "x" : "";
                var s = ck?.Size;
                // Size is written only when it holds exactly three values, which go into length,
                // width and height (columns 12–14).
                if (s != null && s.Length == 3)
                {
                    ws.Cell(r, 12).Value = Math.Round(s[0], 2);
                    ws.Cell(r, 13).Value = Math.Round(s[1], 2);
                    ws.Cell(r, 14).Value = Math.Round(s[2], 2);
                }
                if (ck?.Top is { } top) ws.Cell(r, 15).Value = Math.Round(top, 2);
                // Reach is written only when positive. Tail is written only above 0.01 m, so a
                // negligible tail swing stays blank.
                if (ck?.Reach is { } reach && reach > 0) ws.Cell(r, 16).Value = Math.Round(reach, 2);
                if (ck?.Tail is { } tail && tail > 0.01) ws.Cell(r, 17).Value = Math.Round(tail, 2);
                ws.Cell(r, 18).Value = row.Note;
                ws.Cell(r, 19).Value = StagesText(row);
                // Only the exact values "exist" and "demo" are marked as not counted. Any other
                // Use, including null, gives "Có".
                ws.Cell(r, 20).Value = row.It.Use == "exist" ? "Không (xe hiện hữu)"
                    : row.It.Use == "demo" ? "Không (máy minh hoạ)" : "Có";
                r++;
            }

            // With no items r stays 5, so r - 1 = 4. The border range then covers only the header
            // row, and the format ranges fall back to the single row 5.
            var body = ws.Range(4, 1, Math.Max(4, r - 1), heads.Length);
            body.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            body.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
            ws.Range(5, 4, Math.Max(5, r - 1), 6).Style.NumberFormat.Format = "#,##0.000";
            ws.Range(5, 12, Math.Max(5, r - 1), 17).Style.NumberFormat.Format = "#,##0.00";
            ws.Range(5, 9, Math.Max(5, r - 1), 11).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            // Widths are measured over rows 4..r only, so the long title and note in rows 1–2 do
            // not widen column 1. The clamps below then bound the widths: for column 8, an auto
            // width of 100 becomes 60 and a width of 10 becomes 24.
            ws.Columns(1, heads.Length).AdjustToContents(4, r);
            // Cột Có mặt và Theo tiến độ dài, nhiều chữ: giới hạn độ rộng và xuống dòng.
            ws.Column(2).Width = Math.Max(ws.Column(2).Width, 22);
            ws.Column(18).Width = Math.Max(ws.Column(18).Width, 24);
            ws.Column(8).Width = Math.Min(Math.Max(ws.Column(8).Width, 24), 60);
            ws.Column(8).Style.Alignment.WrapText = true;
            ws.Column(19).Width = Math.Min(Math.Max(ws.Column(19).Width, 30), 90);
            ws.Column(19).Style.Alignment.WrapText = true;
            // Freezing four rows keeps the title, note and headers visible while scrolling.
            ws.SheetView.FreezeRows(4);

            // The warnings sheet puts headers in row 1 and data from row 2, so the running number
            // is wr - 1.
            var wsw = wb.Worksheets.Add("Canh bao");
            var wheads = new[] { "STT", "Loại", "Thiết bị 1", "Thiết bị 2", "Khoảng cách tâm, chiều cao (m)", "Cần có, giới hạn (m)", "Chênh cao (m)", "Nội dung" };
            for (int c = 0; c < wheads.Length; c++) wsw.Cell(1, c + 1).Value = wheads[c];
            var whr = wsw.Range(1, 1, 1, wheads.Length);
            whr.Style.Font.Bold = true;
            whr.Style.Fill.BackgroundColor = XLColor.FromHtml("#FDE9D9");
            int wr = 2;
            foreach (var w in _vm.Warnings)
            {
                wsw.Cell(wr, 1).Value = wr - 1;
                wsw.Cell(wr, 2).Value = w.KindText;
                wsw.Cell(wr, 3).Value = w.NameA;
                wsw.Cell(wr, 4).Value = w.NameB;
                wsw.Cell(wr, 5).Value = Math.Round(w.W.D, 2);
                wsw.Cell(wr, 6).Value = Math.Round(w.W.Need, 2);
                wsw.Cell(wr, 7).Value = Math.Round(w.W.Dh, 2);
                wsw.Cell(wr, 8).Value = w.Text;
                wr++;
            }
            // When there are no warnings, a single placeholder goes in row 2 instead of data.
            if (wr == 2) wsw.Cell(2, 2).Value = "Không có cảnh báo.";
            // Numeric columns are fitted to their content, while the free-text column gets a fixed
            // width with wrapping.
            wsw.Columns(1, 7).AdjustToContents();
            wsw.Column(8).Width = 90;
            wsw.Column(8).Style.Alignment.WrapText = true;

            // Các trang thống kê kế hoạch và khối lượng.
            AddPlanStatsSheet(wb);
            // The order of these calls sets the order of the sheet tabs after the two sheets
            // above.
            AddRouteQtySheet(wb);
            AddRoadQtySheet(wb);

            // A locked or unwritable path throws here, and the caller's IOException branch reports
            // it.
            wb.SaveAs(path);
        }

        /// <summary>Các mốc của thiết bị cho cột Theo tiến độ: ngày, vào hoặc rút khỏi công
        /// trường, vị trí, góc quay, số đốt cột chính, các tư thế, nâng hạ Z và ghi chú.</summary>
        private string StagesText(SiteItemRow row)
        {
            // Builds one piece per stage and joins the pieces with "; ". Stages without a date are
            // skipped entirely, and no stages at all gives an empty string.
            var stages = row.It.Stages;
            if (stages == null || stages.Count == 0) return "";
            // The part whose Joint is "mast" is printed as a count of sections. Every other pose
            // entry goes into the generic pose list.
            var mast = row.Rig?.Parts.FirstOrDefault(p => p.Joint == "mast");
            var parts = new List<string>();
            foreach (var s in stages)
            {
                if (s.DateValue is not { } d) continue;
                var piece = d.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) + ":";
                if (s.Show == true) piece += " vào công trường";
                else if (s.Show == false) piece += " rút khỏi công trường";
                // Pos is read as [x, height, -y]. For example, pos {10, 2, -5} prints X 10, Y 5, Z
                // 2.
                if (s.Pos is { Length: 3 } pos)
                    piece += $" dời tới X {F(pos[0])}, Y {F(-pos[2])}, Z {F(pos[1])}";
                if (s.Yaw is { } yw) piece += " góc " + yw.ToString("0.#", SiteLayoutVM.Vn) + "°";
                if (mast != null && s.Pose != null && s.Pose.TryGetValue(mast.Id, out double ext))
                    piece += $" {ext:0} đốt";
                // When there is no mast, mast?.Id is null, so no key is excluded and all pose
                // entries are listed. The pattern only appends when at least one entry remains.
                if (s.Pose?.Where(kv => kv.Key != mast?.Id).Select(kv => kv.Key + " " + kv.Value.ToString("0.##", SiteLayoutVM.Vn)).ToList() is { Count: > 0 } others)
                    piece += " tư thế " + string.Join(", ", others);
                // A lift below 1e-6 in magnitude is treated as none. The sign chooses the raise or
                // lower wording, and the magnitude is printed.
                if (s.Dz is { } dz && Math.Abs(dz) > 1e-6)
                    piece += (dz > 0 ? " nâng Z " : " hạ Z ") + F(Math.Abs(dz)) + " m";
                // The task name takes priority. The note is used only when there is no task name.
                if (!string.IsNullOrEmpty(s.TaskName)) piece += " (" + s.TaskName + ")";
                else if (!string.IsNullOrEmpty(s.Note)) piece += " (" + s.Note + ")";
                parts.Add(piece);
            }
            return string.Join("; ", parts);
        }

        /// <summary>Chọn loài cây ở cột Thư viện để trồng. Bỏ chọn hết thì không tính lại,
        /// không huỷ vùng đang vẽ.</summary>
        private void LstLibs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The species list is always updated, even to empty. The recompute is only scheduled
            // when species remain, so clearing the selection leaves the current preview and
            // drawing untouched.
            _vm.SetPlantSpecies(LstLibs.SelectedItems.OfType<SiteLibRow>().ToList());
            // Đang trồng theo hàng, vùng hoặc đường thì hẹn tính lại xem trước, gom các lần
            // chọn liên tiếp thành một lần tính.
            if ((_vm.PlantKind == "row" || _vm.PlantKind == "area" || _vm.PlantKind == "line")
                && _vm.HasPlantSpecies)
            {
                // Stop followed by Start restarts the timer's full interval. A quick series of
                // selection changes therefore produces only one recompute.
                _plantTimer.Stop();
                _plantTimer.Start();
            }
        }

        private void ShowPlantTab()
        {
            // The tab is set only when it differs, which avoids re-raising the tab selection
            // change.
            if (!ReferenceEquals(TabRight.SelectedItem, TabPlant)) TabRight.SelectedItem = TabPlant;
        }

        /// <summary>
        /// Stores the text on the view model for the planting tab and also shows it on the main
        /// status line.
        /// </summary>
        private void SetPlantStatus(string text, bool warn)
        {
            _vm.PlantStatus = text;
            SetStatus(text, warn);
        }

        /// <summary>
        /// Starts stamp mode, where each click in the 3D view places one tree from the selected
        /// species.
        /// </summary>
        private async void BtnPlantOne_Click(object sender, RoutedEventArgs e)
        {
            if (!_vm.HasPlantSpecies)
            {
                SetStatus("Chọn ít nhất 1 loài cây ở cột Thư viện trước.", true);
                return;
            }

            SetGizmo("");
            ShowPlantTab();
            var ids = _vm.PlantSpecies.Select(r => r.Id).ToList();
            // The height variation is kept as a percentage and sent as a fraction, so 20 becomes
            // 0.2.
            var (ok, err) = await SiteBridge.PlaceStampAsync(ids,
                _vm.PlantRandYaw, _vm.PlantHeightVar / 100.0);
            if (_closed) return;
            if (!ok)
            {
                SetPlantStatus(err ?? "Không bắt đầu trồng được.", true);
                return;
            }

            // Local state switches to place mode only after the 3D view has accepted the request.
            // A refusal leaves the previous mode as it was.
            _mode = "place";
            _vm.PlantDone = false;
            _vm.PlantKind = "stamp";
            _plantStampCount = 0;
            SetPlantStatus("Bấm liên tục vào vùng 3D để trồng từng cây (mỗi cây tự đổi góc, cao thấp"
                + (ids.Count > 1 ? ", đổi loài" : "") + "). R hoặc Shift + lăn chuột để xoay cây sắp trồng. Esc để thôi.", false);
        }

        /// <summary>
        /// The returned task is not awaited. StartPlantAsync reports its own failures through the
        /// status line.
        /// </summary>
        private void BtnPlantRow_Click(object sender, RoutedEventArgs e) => StartPlantAsync("row");

        private void BtnPlantArea_Click(object sender, RoutedEventArgs e) => StartPlantAsync("area");

        private async Task StartPlantAsync(string kind)
        {
            if (!_vm.HasPlantSpecies)
            {
                SetStatus("Chọn ít nhất 1 loài cây ở cột Thư viện trước.", true);
                return;
            }

            SetGizmo("");
            ShowPlantTab();
            var (ok, err) = await SiteBridge.PlantAsync(_vm.PlantOptions(kind));
            if (_closed) return;
            if (!ok)
            {
                SetPlantStatus(err ?? "Không bắt đầu trồng được.", true);
                return;
            }

            // PlantPreviewCount is reset so no stale count is shown until the first preview
            // message arrives.
            _mode = "plant";
            _vm.PlantDone = false;
            _vm.PlantPreviewCount = 0;
            _vm.PlantKind = kind;
            SetPlantStatus(kind == "row"
                ? "Bấm các điểm dọc hàng cây trong vùng 3D (bám bề mặt). Enter hoặc bấm đúp ở điểm cuối để xong, Backspace bỏ điểm vừa bấm, Esc huỷ."
                : "Bấm các góc của vùng trồng cây trong vùng 3D. Bấm lại điểm đầu, Enter hoặc bấm đúp để xong, Backspace bỏ điểm vừa bấm, Esc huỷ.",
                false);
        }

        /// <summary>
        /// Asks the 3D view to close the drawn row or area. On success nothing is shown here,
        /// because the outcome arrives later through OnPlantMessage.
        /// </summary>
        private async void BtnPlantFinish_Click(object sender, RoutedEventArgs e)
        {
            var (ok, err) = await SiteBridge.PlantFinishAsync();
            if (_closed) return;
            if (!ok) SetPlantStatus(err ?? "Chưa vẽ đủ điểm.", true);
        }

        private void BtnPlantShuffle_Click(object sender, RoutedEventArgs e)
        {
            // Re-scattering only makes sense once a preview exists. The pending timed refresh is
            // dropped so it cannot overwrite the new scatter.
            if (!_vm.PlantDone) return;
            // Rải lại ngay, bỏ lần tính lại đang chờ.
            _plantTimer.Stop();
            _ = SiteBridge.PlantUpdateAsync(_vm.PlantOptions(), true);
        }

        private async void BtnPlantApply_Click(object sender, RoutedEventArgs e)
        {
            // Ô số đang gõ giữa chừng thì bấm luôn, buộc đẩy giá trị xuống trước khi chia cây.
            CommitFocusedTextBox();
            // The kind is captured before the await because incoming messages can reset PlantKind
            // to "" while the commit is running. It is used as the fallback when the reply has no
            // Kind.
            string kind = _vm.PlantKind;
            var r = await SiteBridge.PlantCommitAsync();
            if (_closed) return;
            // A null reply means the 3D view could not be reached. A reply that is not Ok carries
            // its own reason.
            if (r == null)
            {
                SetPlantStatus("Vùng 3D chưa sẵn sàng.", true);
                return;
            }
            if (!r.Ok)
            {
                SetPlantStatus(r.Reason ?? "Chưa có cây nào để trồng.", true);
                return;
            }

            // Planting state is cleared before the trees are added, so an options edit during the
            // add cannot schedule another refresh.
            _mode = null;
            _vm.PlantKind = "";
            _vm.PlantDone = false;
            // All trees from one commit share a single new group name. That group is what the undo
            // step and the Delete-batch button act on.
            string group = _vm.NewGroupName(r.Kind ?? kind);
            int added = _vm.AddPlantBatch(r.Items!, group, r.Src);
            CommitNow();
            // The status is shown as a warning only when nothing was added.
            SetPlantStatus(added > 0
                ? $"Đã trồng {added} cây (đợt \"{group}\"). Ctrl+Z để hoàn tác cả đợt; tab Thuộc tính có nút Xoá đợt."
                : "Không có cây nào được trồng.", added == 0);
        }

        private void BtnPlantCancel_Click(object sender, RoutedEventArgs e)
        {
            // Đang có thao tác trong vùng 3D thì huỷ nó.
            if (_mode != null) _ = SiteBridge.CancelAsync();
            _vm.PlantKind = "";
            _vm.PlantDone = false;
        }

        private void BtnDeleteGroup_Click(object sender, RoutedEventArgs e)
        {
            string? group = _vm.SelectedGroup;
            if (group == null) return;
            // Đang dời hoặc sửa cạnh thì huỷ thao tác đó trước khi xoá.
            if (_mode is "move" or "edge") _ = SiteBridge.CancelAsync();
            int n = _vm.RemoveSelectedGroup();
            if (n > 0) SetStatus($"Đã xoá {n} cây của đợt \"{group}\" (Ctrl+Z để hoàn tác).", false);
        }

        /// <summary>Bấm Enter ở một ô số Trồng cây là đẩy số đang gõ vào luôn.</summary>
        private void PlantNum_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Only Enter on a TextBox is handled. Pushing the binding makes the new value reach
            // the view model, which raises the options-change refresh.
            if (e.Key != System.Windows.Input.Key.Enter || sender is not TextBox tb) return;
            tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            e.Handled = true;
        }

        /// <summary>
        /// While drawing a line, every planting message is passed to the line handler and none of
        /// the branches below run.
        /// </summary>
        private void OnPlantMessage(string type, System.Text.Json.JsonElement msg)
        {
            if (_vm.PlantKind == "line")
            {
                OnLineMessage(type, msg);
                return;
            }
            if (type == "animSitePlantStep")
            {
                // A warning replaces the progress text. A step with zero points produces no
                // message.
                string? warn = Str(msg, "warn");
                if (warn != null) { SetPlantStatus(warn, true); return; }
                int n = (int)Num(msg, "n");
                if (n == 0) return;
                // Any kind other than "area" is treated as a row and reports the row length
                // instead of the area.
                if (Str(msg, "kind") != "area")
                    SetPlantStatus($"Hàng: {n} điểm, dài {F(Num(msg, "len"))} m. Bấm tiếp, Enter hoặc bấm đúp để xong.", false);
                else
                    SetPlantStatus($"Vùng: {n} điểm" + (Num(msg, "area") > 0 ? $", diện tích {Num(msg, "area").ToString("N0", SiteLayoutVM.Vn)} m²" : "")
                        + ". Bấm lại điểm đầu, Enter hoặc bấm đúp để xong.", false);
            }
            else if (type == "animSitePlantBusy")
            {
                // Vùng 3D báo đang tính chỗ trồng cây.
                var busy = Bool(msg, "busy");
                // A busy signal also marks the preview as done, so later option edits pass the
                // check in OnPlantOptionsChanged and schedule a refresh.
                _vm.PlantBusy = busy;
                if (busy) { _vm.PlantDone = true; SetPlantStatus("Đang tính chỗ trồng cây...", false); }
            }
            else if (type == "animSitePlantPreview")
            {
                _vm.PlantDone = true;
                string? error = Str(msg, "error");
                // On error the preview count drops to zero, so no stale count is shown next to the
                // error.
                if (error != null) { _vm.PlantPreviewCount = 0; SetPlantStatus("Không tính được chỗ trồng: " + error, true); return; }
                int n = (int)Num(msg, "n");
                _vm.PlantPreviewCount = n;
                bool area = Str(msg, "kind") == "area";
                string text = n == 0 ? "Không còn chỗ nào trồng được"
                    : $"Xem trước {n} cây";
                text += area ? $" trong vùng {Num(msg, "area").ToString("N0", SiteLayoutVM.Vn)} m²" : $" dọc hàng dài {F(Num(msg, "len"))} m";
                var dropped = new List<string>();
                // Counts of spots left out because they fall on a building or on an existing tree
                // or item. Each is listed only when non-zero.
                int onBldg = (int)Num(msg, "onBuilding");
                int onItem = (int)Num(msg, "onItem");
                if (onBldg > 0) dropped.Add($"{onBldg} chỗ trên công trình");
                if (onItem > 0) dropped.Add($"{onItem} chỗ trùng cây, thiết bị đã có");
                if (dropped.Count > 0) text += " (bỏ " + string.Join(", ", dropped) + ")";
                int full = (int)Num(msg, "full");
                int total = (int)Num(msg, "total");
                // Vùng còn đủ chỗ cho nhiều cây hơn số được lấy thì báo thêm.
                if (area && full > total) text += $", vùng đủ chỗ cho {full} cây";
                if (Bool(msg, "tooMany")) text += ". Vùng quá rộng so với khoảng cách, chỉ lấy 20.000 chỗ đầu";
                // A missing property leaves the default JsonElement, whose ValueKind is Undefined.
                // The per-species breakdown is therefore shown only for an array with more than
                // one entry.
                var mix = msg.TryGetProperty("bySpecies", out var bySp) ? bySp : default;
                if (mix.ValueKind == System.Text.Json.JsonValueKind.Array && mix.GetArrayLength() > 1)
                    text += ": " + string.Join(", ", mix.EnumerateArray().Select(x => $"{Str(x, "name")} {(int)Num(x, "n")}"));
                // Gợi ý bước tiếp theo tuỳ còn cây để trồng hay không.
                text += n > 0 ? ". Bấm Trồng để thêm vào mặt bằng, Rải lại để đổi cách rải, sửa tuỳ chọn thì xem trước tự tính lại."
                    : ". Thử giảm khoảng cách hoặc bỏ chọn Tránh công trình.";
                // Zero trees is reported as a warning, together with the hint to change the
                // spacing or the building option.
                SetPlantStatus(text, n == 0);
            }
            else if (type == "animSitePlantEnd")
            {
                // The end of the session always clears the planting state. A status line is
                // written only when the session was cancelled.
                _mode = null;
                _vm.PlantKind = "";
                _vm.PlantDone = false;
                if (Bool(msg, "cancelled")) SetPlantStatus("Đã huỷ trồng cây.", false);
            }
        }

        /// <summary>Tuỳ chọn trồng đổi thì hẹn tính lại xem trước trong vùng 3D, gom các lần
        /// gõ liên tiếp thành một lần tính.</summary>
        private void OnPlantOptionsChanged()
        {
            // Edits are ignored once the window is closed, and also when there is neither a
            // preview nor an active drawing mode.
            if (_closed || (!_vm.PlantDone && _mode != "plant")) return;
            _plantTimer.Stop();
            _plantTimer.Start();
        }

        /// <summary>
        /// Picks the options builder that matches the current kind. For stamp mode or an empty kind
        /// nothing is sent.
        /// </summary>
        private async Task PlantRefreshAsync()
        {
            if (_closed) return;
            if (_vm.PlantKind is "row" or "area")
                await SiteBridge.PlantUpdateAsync(_vm.PlantOptions());
            else if (_vm.PlantKind == "line")
                await SiteBridge.PlantUpdateAsync(_vm.LineOptions());
        }
    }
}
