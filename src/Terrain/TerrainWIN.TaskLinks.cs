/*
 * Builds terrain areas from the 3D selection, edits and deletes them, links pits, fills and areas
 * to schedule tasks, and runs the volume calculation. Every edit follows one pattern: clone
 * TerrainService.Instance.Doc, change the clone, pass it to Commit, then reload the table from the
 * service's document. Task buttons get a TaskLink from PickTask and store it in _pitTask,
 * _fillTask or _areaTask, then call the matching apply handler, which copies that field onto the
 * item. Clearing a link sets the field to null and applies again. Async handlers check _closed
 * after each await.
 */
using GalvoFen.Anim4D;
using GalvoFen.Coord;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ScrollViewer = System.Windows.Controls.ScrollViewer;
using TabControl = System.Windows.Controls.TabControl;
using TextBox = System.Windows.Controls.TextBox;

namespace GalvoFen.Terrain
{
    public partial class TerrainWIN : Window
    {
        private async void BtnAreaFromSel_Click(object sender, RoutedEventArgs e)
        {
            // Clearance and lean-layer thickness are read first, so bad input stops the handler
            // before the 3D view is queried; negative values are later clamped to 0.
            if (!Num(TxtClear, out double clr, "lưu không (tab Hố đào)"))
                return;
            if (!Num(TxtLean, out double lean, "lớp lót (tab Hố đào)"))
                return;
            if (!await TerrainBridge.IsReadyAsync())
            {
                Status("3D View chưa sẵn sàng, mở tab 3D rồi thử lại.", warn: true);
                return;
            }
            Status("Đang đọc cấu kiện đang chọn...");
            var sel = await TerrainBridge.PitFromSelectionAsync(
                Math.Max(0, clr), Math.Max(0, lean));
            // The window may have closed while the selection was read, so controls must not be
            // touched after this point.
            if (_closed)
                return;
            // Fewer than three vertices cannot bound an area. The bridge's reason is shown when it
            // gives one.
            if (sel == null || !sel.Ok || sel.Poly.Count < 3)
            {
                Status(sel?.Reason ?? "Không đọc được cấu kiện đang chọn.", warn: true);
                return;
            }
            // Falls back to "grade" when the combo has no string value.
            string kind = (CbbNewKind.SelectedValue as string) ?? "grade";
            // Changes go to a clone, so the live document changes only if Commit accepts it.
            // EnsureGround may add flat ground to the clone, and the status message reports it.
            var doc = TerrainService.Instance.Doc.Clone();
            bool madeGround = EnsureGround(doc);
            var area = NewArea(kind, sel.Poly, sel.Bottom);
            doc.Areas.Add(area);
            if (!Commit(doc, "Đang dựng địa hình..."))
                return;
            // Reloads from the service's document, which now holds the committed clone, and
            // selects the new area by Id.
            ReloadAreas(TerrainService.Instance.Doc, area.Id);
            // The grade level is shown only for "grade" areas, and the ground note only when this
            // call created the ground.
            Status($"Đã thêm \"{area.Name}\" bao {sel.Count} cấu kiện"
                + (kind == "grade"
                    ? $", cao độ san Z = {CoordText.F(area.Level, 3)} m" : "")
                + (madeGround
                    ? $" (tạo mặt đất phẳng Z = {NumShort(doc.Ground.Level)})" : "")
                + ".");
        }

        private void BtnAreaDel_Click(object sender, RoutedEventArgs e)
        {
            var row = SelectedArea;
            if (row == null)
            {
                Status("Chọn 1 vùng trong bảng.", warn: true);
                return;
            }
            if (!BTMessage.Confirm($"Xoá vùng \"{row.Area.Name}\"?", "Địa hình", this, MessageInfo.Warning, true))
                return;
            var doc = TerrainService.Instance.Doc.Clone();
            // The area is looked up by Id in the clone. If it is already gone, the handler stops
            // without a message.
            int idx = doc.Areas.FindIndex(a => a.Id == row.Area.Id);
            if (idx < 0)
                return;
            doc.Areas.RemoveAt(idx);
            // A progress text is passed only when the clone has ground to rebuild.
            if (!Commit(doc,
                    doc.Ground != null ? "Đang dựng lại..." : null))
                return;
            // Selection moves to the area that took the deleted one's index, or to the new last
            // area. With three areas, deleting index 2 leaves two, and Math.Min(2, 1) selects
            // index 1.
            string selId = doc.Areas.Count > 0
                ? doc.Areas[Math.Min(idx, doc.Areas.Count - 1)].Id
                : null;
            ReloadAreas(TerrainService.Instance.Doc, selId);
        }

        /// <summary>
        /// With no row selected, a null Id is passed to FocusAsync.
        /// </summary>
        private async void BtnAreaFocus_Click(object sender, RoutedEventArgs e) =>
            await TerrainBridge.FocusAsync(SelectedArea?.Area.Id);

        private void BtnAreaApply_Click(object sender, RoutedEventArgs e)
        {
            var row = SelectedArea;
            if (row == null)
            {
                Status("Chọn 1 vùng trong bảng.", warn: true);
                return;
            }
            string kind = AreaKindKey;
            var doc = TerrainService.Instance.Doc.Clone();
            var area = doc.Areas.FirstOrDefault(a => a.Id == row.Area.Id);
            if (area == null)
            {
                Status("Vùng không còn trong dự án.", warn: true);
                return;
            }
            // Grade areas need a level, cut and fill slopes from 0 to 10, and a coefficient. Other
            // kinds need a thickness from 0 to 5 m and an optional #RRGGBB colour. Any failure
            // returns before the clone is committed.
            if (kind == "grade")
            {
                if (!Num(TxtGradeLevel, out double lv, "cao độ san"))
                    return;
                if (!Num(TxtGradeMc, out double mc, "mái đào")
                    || !Num(TxtGradeMf, out double mf, "mái đắp"))
                    return;
                if (mc < 0 || mc > 10 || mf < 0 || mf > 10)
                {
                    Status("Mái m từ 0 (vách đứng) đến 10.", warn: true);
                    return;
                }
                // The K picked in the combo, or 0.95 when it is not a double, is the default that
                // ReadCoef works against.
                if (!ReadCoef(TxtGradeCoef,
                        CbbGradeK.SelectedValue is double k ? k : 0.95, out double? coef))
                    return;
                area.Level = lv;
                area.MCut = mc;
                area.MFill = mf;
                area.K = CbbGradeK.SelectedValue is double kk ? kk : 0.95;
                area.Coef = coef;
            }
            else
            {
                if (!Num(TxtCoverThick, out double th, "bề dày"))
                    return;
                if (th < 0 || th > 5)
                {
                    Status("Bề dày lớp phủ từ 0 đến 5 m.", warn: true);
                    return;
                }
                string col = (TxtCoverColor.Text ?? "").Trim();
                if (col.Length > 0 && !TerrainSoils.IsColor(col))
                {
                    Status("Màu cần dạng #RRGGBB, vd #8e8b84. Để trống: theo loại.", warn: true);
                    TxtCoverColor.Focus();
                    return;
                }
                area.Thick = th;
                // An empty colour is stored as null.
                area.Color = col.Length > 0 ? col : null;
            }
            area.Kind = kind;
            // A blank name keeps the area's current name.
            area.Name = string.IsNullOrWhiteSpace(TxtAreaName.Text)
                ? area.Name : TxtAreaName.Text.Trim();
            // SetLink copies all four task fields only when _areaTask is set. Otherwise the block
            // below clears them, so the area always matches _areaTask.
            SetLink(_areaTask, v => area.TaskRef = v.Ref, v => area.TaskName = v.Name,
                v => area.TaskStart = v.Start, v => area.TaskFinish = v.Finish);
            if (_areaTask == null)
            {
                area.TaskRef = area.TaskName = null;
                area.TaskStart = area.TaskFinish = null;
            }

            if (!Commit(doc, "Đang dựng địa hình...")) return;
            ReloadAreas(TerrainService.Instance.Doc, area.Id);
        }

        /// <summary>
        /// Runs the four setters in order, or none of them when the link is null.
        /// </summary>
        static void SetLink(TaskLink t, Action<TaskLink> r, Action<TaskLink> n,
            Action<TaskLink> s, Action<TaskLink> f)
        { if (t == null) return; r(t); n(t); s(t); f(t); }

        /// <summary>Thông tin công tác gắn kèm của hạng mục đang chọn.</summary>
        static void ShowTask(TextBlock tb, Button off, TaskLink t, string none,
            Dictionary<string, List<SiteTaskRow>> cache = null)
        {
            // The remove-link button is enabled only when a link exists.
            off.IsEnabled = t != null;
            if (t == null) { tb.Text = none; tb.ToolTip = null; return; }
            // A link whose Ref no longer resolves in the schedule stays visible but is marked as
            // missing.
            bool lost = TerrainTasks.Find(t.Ref, cache) == null;
            string span = TerrainTasks.Span(t.Start, t.Finish);
            // A name plus a non-empty span gives "name: span". An empty span leaves only the name.
            tb.Text = t.Name + (span.Length > 0 ? ": " + span : "")
                    + (lost ? " (không còn trong tiến độ)" : "");
            tb.ToolTip = tb.Text;
        }

        /// <summary>
        /// Mở hộp tra trình tiến độ để gắn mốc thời gian thi công cho cấu kiện.
        /// Trả về công tác đã chọn, hoặc null khi huỷ/dự án chưa có tiến độ.
        /// </summary>
        private TaskLink PickTask(string header, string verb, string current)
        {
            // Pending edits are flushed before the modal dialog opens.
            FlushEdits();
            if (SiteTasks.Definitions().Count == 0)
            {
                Status("Dự án chưa có tiến độ (tab 4D, TimeLiner) nên chưa gắn được công tác.", warn: true);
                return null;
            }
            // The dialog opens on the definition of the current link, or else on the last
            // definition used.
            var win = new SiteTaskPickWIN(TerrainTasks.DefOf(current) ?? _lastDefId, true)
            {
                Owner = this,
                Title = header
            };
            win.TxtHeader.Text = header;
            // Shows a live preview of the highlighted task's span after the verb.
            win.GridTasks.SelectionChanged += (_, _) =>
            {
                if (win.GridTasks.SelectedItem is SiteTaskRow r)
                    win.TxtStatus.Text = verb + " "
                        + TerrainTasks.Span(r.Start.ToOADate(), r.Finish.ToOADate()) + ".";
            };
            if (win.ShowDialog() != true || win.Result == null)
                return null;
            // The result ref is split on '|' into a definition id and a task part. A ref with
            // fewer than two parts is treated as cancelled.
            var p = win.Result.TaskRef.Split('|');
            if (p.Length < 2)
                return null;
            // The definition is remembered so the next pick opens on it.
            _lastDefId = p[0];
            string tref = TerrainTasks.MakeRef(p[0], p[1]);
            // The ref is rebuilt and looked up again, so the dates and label come from
            // TerrainTasks.
            var tk = TerrainTasks.Find(tref);
            if (tk == null)
            {
                Status("Không tìm thấy công tác vừa chọn trong tiến độ.", warn: true);
                return null;
            }
            // Both dates are cut to whole days, and finish is raised to at least start. A start of
            // 10 and a finish of 8 give a finish of 10.
            return new TaskLink(tref, TerrainTasks.Label(tk),
                tk.Start.Date.ToOADate(),
                Math.Max(tk.Start.Date.ToOADate(), tk.Finish.Date.ToOADate()));
        }

        private void BtnPitTask_Click(object sender, RoutedEventArgs e)
        {
            var row = SelectedPit;
            // Ramps cannot carry a dig task.
            if (row == null || row.Pit.IsRamp)
            {
                Status("Chọn 1 hố trong bảng.", warn: true);
                return;
            }
            var t = PickTask("Đào theo công tác", "Đào từ", _pitTask?.Ref);
            if (t == null)
                return;
            // The link is stored, then BtnPitApply_Click writes it into the pit.
            _pitTask = t;
            BtnPitApply_Click(sender, e);
            var r = SelectedPit;
            // Success is reported only if the applied pit now holds this ref, because the apply
            // step may have rejected other input.
            if (r != null && r.Pit.TaskRef == t.Ref)
                Status($"Hố \"{r.Pit.Name}\" đào theo \"{t.Name}\". Mô phỏng 4D (tab 4D) để xem hố sâu dần.");
        }

        private void BtnPitTaskOff_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedPit == null)
                return;
            _pitTask = null;
            BtnPitApply_Click(sender, e);
        }

        private void BtnFillTask_Click(object sender, RoutedEventArgs e)
        {
            var row = SelectedPit;
            if (row == null || row.Pit.IsRamp)
            {
                Status("Chọn 1 hố trong bảng.", warn: true);
                return;
            }
            // A fill task needs a fill level entered first.
            if (string.IsNullOrWhiteSpace(TxtFillLevel.Text))
            {
                Status("Nhập cao độ Lấp đất tới Z trước.", warn: true);
                TxtFillLevel.Focus();
                return;
            }
            var t = PickTask("Lấp đất theo công tác", "Lấp từ", _fillTask?.Ref);
            if (t == null)
                return;
            // Computed before _fillTask changes. It is true when both dates are known and filling
            // starts on or before digging finishes: a dig finish of 20 and a fill start of 20
            // count as early.
            bool early = _pitTask?.Finish is double bf && t.Start is double fs && fs <= bf;
            _fillTask = t;
            BtnPitApply_Click(sender, e);
            var r = SelectedPit;
            if (r != null && r.Pit.FillTaskRef == t.Ref)
                Status($"Hố \"{r.Pit.Name}\" lấp đất theo \"{t.Name}\"."
                    + (early ? " Lưu ý: công tác lấp bắt đầu trước khi đào xong." : ""),
                    warn: early);
        }

        private void BtnFillTaskOff_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedPit == null)
                return;
            _fillTask = null;
            BtnPitApply_Click(sender, e);
        }

        private void BtnAreaTask_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedArea == null)
            {
                Status("Chọn 1 vùng trong bảng.", warn: true);
                return;
            }
            // The dialog header and verb depend on whether the area is graded or a cover.
            bool grade = AreaKindKey == "grade";
            var t = PickTask(grade ? "San nền theo công tác" : "Vùng phủ theo công tác",
                grade ? "San nền từ" : "Hiện từ", _areaTask?.Ref);
            if (t == null)
                return;
            _areaTask = t;
            BtnAreaApply_Click(sender, e);
            var r = SelectedArea;
            if (r != null && r.Area.TaskRef == t.Ref)
                Status($"\"{r.Area.Name}\" theo \"{t.Name}\".");
        }

        private void BtnAreaTaskOff_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedArea == null)
                return;
            _areaTask = null;
            BtnAreaApply_Click(sender, e);
        }

        /// <summary>
        /// The returned task is not awaited. Failures are reported inside CalcVolumesAsync through
        /// the text fields.
        /// </summary>
        private void BtnVolumes_Click(object sender, RoutedEventArgs e) => CalcVolumesAsync();

        private async Task CalcVolumesAsync()
        {
            // Ignores clicks while a calculation is already running.
            if (_calcBusy)
                return;
            var doc = TerrainService.Instance.Doc;
            if (doc.Ground == null)
            {
                _vols.Clear();
                TxtVolInfo.Text = "Dự án chưa có địa hình.";
                TxtVolSummary.Text = "";
                return;
            }
            // Empty lists clear old results instead of sending a request.
            if (doc.Pits.Count == 0 && doc.Areas.Count == 0 && doc.Walls.Count == 0)
            {
                _vols.Clear();
                TxtVolInfo.Text = "Chưa có hố đào, san nền, vùng phủ, tuyến cừ, cọc.";
                TxtVolSummary.Text = "";
                return;
            }
            // The busy flag is set only after the early exits. The finally block resets it on
            // every return or exception.
            _calcBusy = true;
            try
            {
                TxtVolInfo.Text = "Đang tính...";
                var res = await TerrainBridge.VolumesAsync();
                if (_closed)
                    return;
                // A null result means the 3D view did not answer.
                if (res == null)
                {
                    TxtVolInfo.Text = "3D View chưa sẵn sàng, mở tab 3D rồi bấm Tính khối lượng.";
                    return;
                }
                if (!res.Ok)
                {
                    TxtVolInfo.Text = res.Reason ?? "Không tính được.";
                    return;
                }
                ShowVolumes(res);
                // Results count as current only after they are shown successfully.
                _volDirty = false;
            }
            finally
            {
                _calcBusy = false;
            }
        }

        /// <summary>
        /// Formats K with two decimals in the CoordText.Vn culture, after the "K " prefix.
        /// </summary>
        private static string KText(double k) =>
            "K " + k.ToString("0.00", CoordText.Vn);
    }
}
