/*
 * Runs the per-pit dig-by-stages panel. FillDig copies a pit's dig plan into the controls. ReadDig
 * turns the controls back into a new TerrainDig and stops at the first invalid field. CommitDig
 * writes that plan into a cloned project document, commits it and reloads the panel. The
 * _digFilling flag silences change handlers while controls are set from code. Async loads from
 * TerrainBridge give up if the window has closed or the selection changed during the await. Stage
 * add, delete and move only edit _digStages until Apply. Region, lane, auto-lane and flip actions
 * commit at once through ApplyDigNow.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using GalvoFen.Coord;

namespace GalvoFen.Terrain
{
    // Đào theo đợt cho từng hố: máy đào (bán kính, góc quay), cổng, hướng đào,
    // đài móng cục bộ và bảng các đợt.
    public partial class TerrainWIN
    {
        /// <summary>
        /// Fills the panel from the selected pit's plan. A null row disables the panel, and the
        /// fields then show the defaults of a fresh TerrainDig.
        /// </summary>
        private void FillDig(TerrainDigPitRow row)
        {
            // While this flag is true, the gate, swing and lane-note handlers return early, so
            // values set here are not treated as user edits; the finally clears it even if filling
            // throws.
            _digFilling = true;
            try
            {
                // Locals fetched but not yet committed (_digLocalsNew) belong to the pit they were
                // read for. Moving to another pit, or to none, drops them; refilling the same pit
                // keeps them.
                if (row?.Pit.Id != _digFor) _digLocalsNew = null;
                _digFor = row?.Pit.Id;
                PanelDig.IsEnabled = row != null;
                var d = row?.Pit.Dig;
                ChkDigOn.IsChecked = d?.On == true;
                // The ChkDigOn check above uses the real plan, so a pit without one shows
                // unchecked. The other fields read from g and show default values instead of
                // blanks.
                var g = d ?? new TerrainDig();
                TxtDigReach.Text = NumShort(g.Reach);
                CbbDigSwing.Text = NumShort(g.Swing) + "°";          // giá trị tuỳ ý vẫn nhập được, hộp là tay nắm
                // Null lane width or direction is shown as empty text, and ReadDig turns empty
                // text back into null.
                TxtDigLaneW.Text = g.LaneW == null ? "" : NumShort(g.LaneW.Value);
                TxtDigDir.Text = g.Dir == null ? "" : NumShort(g.Dir.Value);
                ChkDigSnake.IsChecked = g.Snake;
                TxtDigClear.Text = NumShort(g.Clear);
                TxtDigLocalM.Text = NumShort(g.LocalM);
                TxtDigLocalClear.Text = NumShort(g.LocalClear);
                TxtDigLocalLean.Text = NumShort(g.LocalLean);
                FillDigGates(g);
                _digStages.Clear();
                TerrainDigStageRow.RefreshPhaseOpts();
                var i = 0;
                // Stage rows are rebuilt in stored order and numbered from 1.
                foreach (var s in g.Stages) _digStages.Add(new TerrainDigStageRow(s, ++i));
                // The volume table is emptied here and refilled later by LoadDigVolsAsync.
                _digVols.Clear();
                UpdateDigInfo();
            }
            finally
            {
                _digFilling = false;
            }
            // These run after _digFilling is cleared. LoadDigGatesAsync returns a Task that is not
            // awaited, so the gate and volume loads finish later on their own.
            UpdateDigLaneNote();
            LoadDigGatesAsync();
            LoadDigVolsAsync();
        }

        /// <summary>
        /// Bảng khối lượng bước 5: khối lượng từng đợt đào của hố đang chọn, theo volumes() của 3D View.
        /// Chỉ tính khi bước 5 của tab Đào đất đang mở.
        /// </summary>
        private async void LoadDigVolsAsync()
        {
            // The row is captured before the await so the result can be dropped if the user picks
            // another pit meanwhile.
            var row = SelectedDig;
            _digVols.Clear();
            // Nothing is fetched unless the plan is on, step 5 is open and the Dig tab is the
            // selected tab.
            if (row?.Pit.Dig?.On != true || _digStep != 5 || !ReferenceEquals(Tabs.SelectedItem, TabDig)) return;
            var res = await TerrainBridge.VolumesAsync();
            // The list is cleared again after the await because another call that started during
            // the wait may already have filled it.
            if (_closed || !ReferenceEquals(SelectedDig, row)) return;
            _digVols.Clear();
            // The pit is matched by Id. If the pit or its dig data is missing from the result, the
            // table stays empty.
            foreach (var st in res?.Pits.FirstOrDefault(p => p.Id == row.Pit.Id)?.Dig?.Stages ?? new()) _digVols.Add(st);
        }

        // ===== Cổng: cho CHỌN từ danh sách, không gõ toạ độ =====

        private void FillDigGates(TerrainDig d)
        {
            // The first option has an empty key and means no gate. Each model gate follows, keyed
            // by its rounded coordinates.
            _digGateOpts.Clear();
            _digGateOpts.Add(new TerrainOption("", "(không chọn)"));
            foreach (var p in _digGates)
                _digGateOpts.Add(new TerrainOption(GateKey(p.X, p.Y), p.Name));
            // Cổng đã lưu mà không còn ở trong danh sách vẫn hiện, để mở hố không mất lựa chọn.
            void add(double[] pt, string name)
            {
                if (pt == null) return;
                var k = GateKey(pt[0], pt[1]);
                // A saved gate whose key already appears in the list is not added twice.
                if (_digGateOpts.Any(o => o.Key == k)) return;
                _digGateOpts.Add(new TerrainOption(k,
                    (string.IsNullOrWhiteSpace(name) ? "Cổng" : name) + " (đã lưu)"));
            }
            add(d.From, d.FromName);
            add(d.To, d.ToName);
            // With SelectedValuePath set to Key, SelectedValue is the coordinate string, and a
            // plan without a gate selects the empty "(không chọn)" option.
            CbbDigFrom.SelectedValuePath = "Key";
            CbbDigTo.SelectedValuePath = "Key";
            CbbDigFrom.SelectedValue = d.From != null ? GateKey(d.From[0], d.From[1]) : "";
            CbbDigTo.SelectedValue = d.To != null ? GateKey(d.To[0], d.To[1]) : "";
        }

        /// <summary>
        /// Formats both coordinates in invariant culture with up to three decimals and no trailing
        /// zeros, e.g. (12.5, 3.14159) gives "12.5;3.142". Points that round alike share one key.
        /// </summary>
        private static string GateKey(double x, double y)
            => x.ToString("0.###", CultureInfo.InvariantCulture) + ";" + y.ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>
        /// Reverses GateKey. An empty key (no gate) or malformed text gives null, and the result
        /// holds the rounded values, not the model's originals.
        /// </summary>
        private static double[] GatePt(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            var p = key.Split(';');
            return p.Length == 2 && double.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                   && double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y)
                ? new[] { x, y } : null;
        }

        // Lấy danh sách cổng. 3D chưa sẵn sàng thì thôi, danh sách không đổi thì
        // không nạp lại. Nạp lại giữ lựa chọn của người dùng.
        private async Task LoadDigGatesAsync()
        {
            // If 3D is not ready or the window has closed, this returns quietly and keeps the
            // current list.
            if (!await TerrainBridge.IsReadyAsync() || _closed) return;
            var r = await TerrainBridge.DigGatesAsync();
            if (_closed || r == null || !r.Ok) return;
            // The signature joins each gate's name and key with "|". An identical list in the same
            // order returns early, so the user's current selection is not disturbed.
            if (string.Join("|", r.Gates.Select(g => g.Name + GateKey(g.X, g.Y)))
                == string.Join("|", _digGates.Select(g => g.Name + GateKey(g.X, g.Y)))) return;
            _digGates.Clear();
            _digGates.AddRange(r.Gates);
            var row = SelectedDig;
            if (row == null) return;
            // The previous flag value is saved and restored rather than cleared, because this
            // async method can resume while a fill is already in progress.
            var was = _digFilling;
            _digFilling = true;
            try
            {
                // The current choices are captured before the rebuild. FillDigGates alone would
                // reselect the stored plan's gates and lose any unsaved pick.
                var a = CbbDigFrom.SelectedValue as string;
                var b = CbbDigTo.SelectedValue as string;
                FillDigGates(row.Pit.Dig ?? new TerrainDig());
                if (!string.IsNullOrEmpty(a)) CbbDigFrom.SelectedValue = a;
                if (!string.IsNullOrEmpty(b)) CbbDigTo.SelectedValue = b;
            }
            finally
            {
                _digFilling = was;
            }
        }

        // Chọn đủ hai cổng thì bỏ hướng đào nhập tay, luống đi theo hướng cổng.
        private void CbbDigGate_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_digFilling) return;
            // Once both gates are chosen, a typed direction is cleared so the lanes follow the
            // gate-to-gate direction. Nothing is saved until Apply.
            if (!string.IsNullOrEmpty(CbbDigFrom.SelectedValue as string) && !string.IsNullOrEmpty(CbbDigTo.SelectedValue as string)
                && !string.IsNullOrWhiteSpace(TxtDigDir.Text))
                TxtDigDir.Text = "";
            Status("Đã chọn cổng. Bấm Áp dụng để chia lại luống theo hướng từ cổng chính tới cổng phụ.", false);
        }

        // Góc quay gầu: chỉ giữ chữ số và dấu thập phân (bỏ "°"), hợp lệ từ 30 tới 180 độ.
        private bool DigSwing(out double v)
            => CoordText.TryNum(new string((CbbDigSwing.Text ?? "").Where(c => char.IsDigit(c) || c == ',' || c == '.').ToArray()), out v) && v >= 30 && v <= 180;

        // Bề rộng luống theo máy, cập nhật ngay khi nhập bán kính, góc quay để người dùng thấy trước.
        private void DigLaneNote_Changed(object sender, RoutedEventArgs e) { if (!_digFilling) UpdateDigLaneNote(); }
        /// <summary>
        /// The chosen option's text is copied into the editable text. The lane note is queued on
        /// the dispatcher so it reads the text after the selection change has completed.
        /// </summary>
        private void CbbDigSwing_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_digFilling) return;
            if (CbbDigSwing.SelectedItem is TerrainOption o) CbbDigSwing.Text = o.Text;
            Dispatcher.BeginInvoke(new Action(UpdateDigLaneNote));
        }

        /// <summary>
        /// Leaves the note empty while reach or swing is invalid. The swing must fall within
        /// DigSwing's range of 30 to 180 degrees.
        /// </summary>
        private void UpdateDigLaneNote()
        {
            if (!CoordText.TryNum(TxtDigReach.Text, out var reach) || !DigSwing(out var sw))
            {
                TxtDigLaneNote.Text = "";
                return;
            }
            var w = TerrainDigUi.LaneWidth(reach, sw);
            // When a lane width is typed, the machine width is still shown but marked as not in
            // use.
            TxtDigLaneNote.Text = string.IsNullOrWhiteSpace(TxtDigLaneW.Text)
                ? "Theo máy: 2 R sin(góc / 2) = " + CoordText.F(w, 2) + " m"
                : "Theo máy " + CoordText.F(w, 2) + " m (đang dùng số nhập)";
        }

        /// <summary>
        /// Returns null at the first field that fails. Every caller stops on null, so no partial
        /// plan is committed.
        /// </summary>
        private TerrainDig ReadDig(TerrainPit pit)
        {
            FlushEdits();
            var old = pit.Dig;
            if (!Num(TxtDigReach, out var reach, "Bán kính đào")) return null;
            if (!Num(TxtDigClear, out var clear, "Thông thủy dưới tầng chống")) return null;
            if (!Num(TxtDigLocalM, out var localM, "Mái hố đài")) return null;
            if (!Num(TxtDigLocalClear, out var localClear, "Lưu không quanh đài")) return null;
            if (!Num(TxtDigLocalLean, out var localLean, "Lớp lót")) return null;
            if (!DigSwing(out var swing))
            {
                Status("Góc quay gầu từ 30 tới 180 độ (thường 90 đến 135).", true);
                CbbDigSwing.Focus();
                return null;
            }
            // Empty boxes leave these null: machine-based lane width and no manual direction.
            double? hw = null; double? hd = null;
            if (!string.IsNullOrWhiteSpace(TxtDigLaneW.Text))
            {
                if (!Num(TxtDigLaneW, out var v, "Bề rộng luống")) return null;
                // Typed lane widths below 1 m are rejected, e.g. 0.8 fails and 1 passes.
                if (v < 1) { Status("Bề rộng luống ít nhất 1 m.", true); return null; }
                hw = v;
            }
            if (!string.IsNullOrWhiteSpace(TxtDigDir.Text))
            {
                if (!Num(TxtDigDir, out var v, "Hướng đào")) return null;
                hd = v;
            }
            // Locals come from pending ones, else the old plan's, else an empty list. Each polygon
            // point array is copied, so the new plan shares no lists with the pit in the current
            // document.
            var d = new TerrainDig
            {
                On = ChkDigOn.IsChecked == true,
                Reach = reach,
                Swing = swing,
                LaneW = hw,
                Clear = clear,
                Dir = hd,
                Snake = ChkDigSnake.IsChecked == true,
                LocalM = localM,
                LocalClear = localClear,
                LocalLean = localLean,
                Locals = (_digLocalsNew ?? old?.Locals ?? new List<TerrainDigLocal>())
                    .Select(q => new TerrainDigLocal
                    {
                        Poly = q.Poly.Select(v => v.ToArray()).ToList(),
                        Bottom = q.Bottom, Top = q.Top, Name = q.Name, Lean = q.Lean,
                    }).ToList(),
            };
            var fromV = CbbDigFrom.SelectedValue as string;
            var toV = CbbDigTo.SelectedValue as string;
            d.From = GatePt(fromV);
            d.To = GatePt(toV);
            // Names are kept only when a gate is chosen. The " (đã lưu)" marker is stripped so
            // saving again does not stack it.
            d.FromName = d.From != null ? StripSaved((CbbDigFrom.SelectedItem as TerrainOption)?.Text) : null;
            d.ToName = d.To != null ? StripSaved((CbbDigTo.SelectedItem as TerrainOption)?.Text) : null;
            // Two gates count as the same point when the summed coordinate differences are under
            // 1e-6, e.g. both keyed "12.5;3.142".
            if (d.From != null && d.To != null && Math.Abs(d.From[0] - d.To[0]) + Math.Abs(d.From[1] - d.To[1]) < 1e-6)
            {
                Status("Cổng chính và cổng phụ phải khác nhau.", true);
                return null;
            }
            // Stages are converted in grid order. The first row that fails is selected, and the
            // whole read returns null.
            foreach (var r in _digStages)
            {
                var s = r.ToStage(out var err);
                if (s == null) { Status(err ?? "Số nhập ở bảng đợt chưa đúng.", true); GridDigStages.SelectedItem = r; return null; }
                d.Stages.Add(s);
            }
            return d;
        }

        private static string StripSaved(string t) => t?.Replace(" (đã lưu)", "");

        // Ghi kế hoạch đào của hố vào bản sao dự án rồi dựng lại, nạp lại bảng và
        // chọn lại đợt đang sửa.
        private bool CommitDig(string id, TerrainDig d, string message, string stageId = null)
        {
            // Only the clone is edited, so the live document stays unchanged if the pit is gone or
            // Commit fails. Only pits with a null Host are matched.
            var next = TerrainService.Instance.Doc.Clone();
            var pit = next.Pits.FirstOrDefault(x => x.Id == id && x.Host == null);
            if (pit == null)
            {
                Status("Hố không còn trong dự án.", true);
                return false;
            }
            pit.Dig = d;
            // Pending locals are dropped only after a successful commit. The panel then reloads
            // from the committed document.
            if (!Commit(next, null, null)) return false;
            _digLocalsNew = null;
            var doc = TerrainService.Instance.Doc;
            ReloadDig(doc, id);
            // Rows are rebuilt by the reload, so the edited stage is found again by Id, not by
            // reference.
            if (stageId != null)
            {
                var same = _digStages.FirstOrDefault(a => a.Id == stageId);
                if (same != null) GridDigStages.SelectedItem = same;
            }
            Status(message, false);
            // This flag is set only when the commit succeeded.
            _awaitBuild = true;
            return true;
        }

        private void BtnDigApply_Click(object sender, RoutedEventArgs e)
        {
            var row = SelectedDig;
            if (row == null)
            {
                Status("Chọn 1 hố trong bảng.", true);
                return;
            }
            var d = ReadDig(row.Pit);
            if (d == null) return;
            // An enabled plan needs at least one stage. A disabled plan saves even with no stages
            // and keeps the ones entered.
            if (d.On && d.Stages.Count == 0)
            {
                Status("Chưa có đợt nào: ở bước 4 bấm Gợi ý theo hệ chống, đài móng hoặc Thêm đợt.", true);
                return;
            }
            CommitDig(row.Pit.Id, d,
                d.On
                    ? "Đã ghi kế hoạch đào " + d.Stages.Count + " đợt của hố \"" + row.Pit.Name + "\". Đang dựng lại..."
                    : "Đã tắt đào theo đợt cho hố \"" + row.Pit.Name + "\" (giữ các đợt đã nhập).",
                (GridDigStages.SelectedItem as TerrainDigStageRow)?.Id);
        }

        // Gợi ý đợt từ hệ chống và đài móng. Hố chưa có đài móng thì đọc từ mô hình trước.
        private async void BtnDigSuggest_Click(object sender, RoutedEventArgs e)
        {
            var row = SelectedDig;
            if (row == null)
            {
                Status("Chọn 1 hố trong bảng.", true);
                return;
            }
            if (!await TerrainBridge.IsReadyAsync())
            {
                Status("3D View chưa sẵn sàng, mở tab 3D rồi thử lại.", true);
                return;
            }
            // The box is ticked before ReadDig so the suggested plan is saved as enabled.
            ChkDigOn.IsChecked = true;
            var d = ReadDig(row.Pit);
            if (d == null) return;
            var id = row.Pit.Id;
            var localNote = "";
            // Locals are read for the whole pit (selection false) only when the plan has none.
            if (d.Locals.Count == 0)
            {
                Status("Đang đọc đài móng, hố thang trong hố...");
                var l = await TerrainBridge.DigLocalsAsync(id, false);
                if (_closed) return;
                // Only an Ok result with at least one local is used. Otherwise the reason, if any,
                // is added to the final message and the suggestion runs without locals.
                if (l is { Ok: true, Locals: { Count: > 0 } })
                {
                    d.Locals = l.Locals;
                    localNote = ", " + l.Locals.Count + " đài móng, hố thang lấy từ mô hình";
                }
                else
                {
                    localNote = l?.Reason != null ? " (" + l.Reason.TrimEnd('.') + ")" : "";
                }
            }
            var sug = await TerrainBridge.DigSuggestAsync(id, d, d.Locals);
            if (_closed) return;
            if (sug == null) { Status("3D View chưa sẵn sàng.", true); return; }
            if (!sug.Ok) { Status(sug.Reason ?? "Không gợi ý được.", true); return; }
            // Giữ mã, tiến độ, vùng, luống, hướng và giai đoạn của đợt cũ cùng loại,
            // ghép theo thứ tự trong loại.
            var kept = d.Stages;
            d.Stages = new List<TerrainDigStage>();
            for (var i = 0; i < sug.Stages.Count; i++)
            {
                var s = sug.Stages[i];
                // The i-th suggested stage of a kind takes the i-th kept stage of that kind. Kept
                // [level, level, local] and suggested [level, local, level, level] pair
                // suggestions 0, 1, 2 with kept 0, 2, 1, while suggestion 3 gets no match.
                var old = kept.Where(q => q.Kind == s.Kind).Skip(sug.Stages.Take(i).Count(q => q.Kind == s.Kind)).FirstOrDefault();
                d.Stages.Add(new TerrainDigStage
                {
                    Id = old?.Id ?? "st_" + Guid.NewGuid().ToString("N").Substring(0, 8),
                    Name = s.Name,
                    Kind = s.Kind,
                    Bottom = s.Bottom,
                    FillLevel = s.FillLevel,
                    FillK = old?.FillK ?? row.Pit.FillK,
                    TaskRef = old?.TaskRef,
                    TaskName = old?.TaskName,
                    TaskStart = old?.TaskStart,
                    TaskFinish = old?.TaskFinish,
                    FillTaskRef = old?.FillTaskRef,
                    FillTaskName = old?.FillTaskName,
                    FillStart = old?.FillStart,
                    FillFinish = old?.FillFinish,
                    Poly = old?.Poly,
                    Lanes = old?.Lanes,
                    Dir = old?.Dir,
                    LaneW = old?.LaneW,
                    PhaseId = old?.PhaseId,
                    FillPhaseId = old?.FillPhaseId,
                });
            }
            // The message reports how many support levels the suggestion found, or that the pit
            // has none.
            var lvl = sug.Levels.Count > 0 ? ", " + sug.Levels.Count + " tầng chống" : ", hố chưa có hệ chống";
            CommitDig(id, d, "Đã gợi ý " + d.Stages.Count + " đợt" + lvl + localNote + ". Kiểm tra đáy từng đợt, hướng đào rồi xem từng bước. Đang dựng lại...");
        }

        // Lấy đài móng, hố thang dưới đáy hố từ mô hình: cả hố hoặc theo phần đang chọn.
        private async void BtnDigLocals_Click(object sender, RoutedEventArgs e) => await DigLocalsAsync(selection: false);
        private async void BtnDigLocalsSel_Click(object sender, RoutedEventArgs e) => await DigLocalsAsync(selection: true);
        /// <summary>
        /// With selection true, the model reads locals only from the part currently selected in 3D,
        /// not the whole pit.
        /// </summary>
        private async Task DigLocalsAsync(bool selection)
        {
            var row = SelectedDig;
            if (row == null)
            {
                Status("Chọn 1 hố trong bảng.", true);
                return;
            }
            if (!await TerrainBridge.IsReadyAsync())
            {
                Status("3D View chưa sẵn sàng, mở tab 3D rồi thử lại.", true);
                return;
            }
            Status("Đang đọc đài móng, hố thang trong hố...");
            var r = await TerrainBridge.DigLocalsAsync(row.Pit.Id, selection);
            if (_closed) return;
            if (r == null) { Status("3D View chưa sẵn sàng.", true); return; }
            if (!r.Ok) { Status(r.Reason ?? "Không lấy được đài móng.", true); return; }
            // The panel is read after the bridge call, so its values at that moment are used. If a
            // field is invalid, the fetched locals are discarded.
            var d = ReadDig(row.Pit);
            if (d == null) return;
            d.Locals = r.Locals;
            // The deepest bottom is the lowest Bottom value; with no locals the pit bottom is shown.
            var deep = r.Locals.Select(q => q.Bottom).DefaultIfEmpty(row.Pit.Bottom).Min();
            // The hint is shown only when stages exist and none is of kind "local".
            if (!d.Stages.Any(s => s.Kind == "local") && d.Stages.Count > 0)
                Status("Đã lấy " + r.Locals.Count + " đài móng, hố thang (đáy sâu nhất " + CoordText.F(deep, 3) + "). Thêm đợt Cục bộ đài móng (hoặc Gợi ý lại) để đào các hố này.");
            CommitDig(row.Pit.Id, d, "Đã lấy " + r.Locals.Count + " đài móng, hố thang dưới đáy hố (đáy bê tông sâu nhất " + CoordText.F(deep, 3) + ", đọc " + r.Scanned + " cấu kiện). Đang dựng lại...");
        }

        private void BtnDigLocalsClear_Click(object sender, RoutedEventArgs e)
        {
            var row = SelectedDig;
            if (row == null) return;
            var d = ReadDig(row.Pit);
            if (d == null) return;
            // The plan's locals are emptied and committed at once, without Apply.
            d.Locals = new List<TerrainDigLocal>();
            CommitDig(row.Pit.Id, d, "Đã bỏ các hố đào cục bộ đài móng. Đang dựng lại...");
        }

        // Đợt đang chọn: bảng các đợt, ở bước 6 thì bảng thời gian.
        private TerrainDigStageRow SelectedStage(bool warn = true)
        {
            // In step 6 the time grid's selection is used. With nothing selected and exactly one
            // stage, that stage is taken.
            var s = (_digStep == 6 ? GridDigTime : GridDigStages).SelectedItem as TerrainDigStageRow
                    ?? (_digStages.Count == 1 ? _digStages[0] : null);
            if (s == null && warn) Status("Chọn 1 đợt trong bảng các đợt đào.", true);
            return s;
        }

        /// <summary>
        /// Numbers the rows 1..n in their current order after any insert, removal or move.
        /// </summary>
        private void Renumber()
        {
            int n = 0;
            foreach (var s in _digStages) s.SetNo(++n);
        }

        private void BtnDigAdd_Click(object sender, RoutedEventArgs e)
        {
            var row = SelectedDig;
            if (row == null)
            {
                Status("Chọn 1 hố trong bảng.", true);
                return;
            }
            var cur = SelectedStage(warn: false);
            // A new stage's bottom is 1 m below the selected stage's bottom, e.g. -4.5 gives -5.5,
            // or the pit bottom when none is selected, rounded to 3 decimals.
            var prev = (cur?.Stage.Bottom - 1) ?? row.Pit.Bottom;
            var s = new TerrainDigStage
            {
                Id = "st_" + Guid.NewGuid().ToString("N").Substring(0, 8),
                Name = "Đợt " + (_digStages.Count + 1),
                Kind = "free",
                Bottom = Math.Round(prev, 3),
                FillK = row.Pit.FillK,
            };
            // The new stage goes right after the selected stage, or at the end.
            var at = cur != null ? _digStages.IndexOf(cur) + 1 : _digStages.Count;
            var n = new TerrainDigStageRow(s, 0);
            _digStages.Insert(at, n);
            Renumber();
            GridDigStages.SelectedItem = n;
            // Only the checkbox is ticked here. The document changes on Apply.
            ChkDigOn.IsChecked = true;
            Status("Đã thêm đợt. Sửa tên, loại, đáy rồi bấm Áp dụng.");
        }

        private void BtnDigDel_Click(object sender, RoutedEventArgs e)
        {
            var s = SelectedStage();
            if (s == null) return;
            // The row leaves only the panel list. The document keeps it until Apply.
            _digStages.Remove(s);
            Renumber();
            Status("Đã xoá đợt \"" + s.Name + "\". Bấm Áp dụng để ghi.");
        }

        private void BtnDigUp_Click(object sender, RoutedEventArgs e) => MoveStage(-1);
        private void BtnDigDown_Click(object sender, RoutedEventArgs e) => MoveStage(+1);
        private void MoveStage(int dk)
        {
            var s = SelectedStage();
            if (s == null) return;
            var i = _digStages.IndexOf(s);
            var j = i + dk;
            // Moving the first stage up or the last stage down does nothing.
            if (j < 0 || j >= _digStages.Count) return;
            _digStages.Move(i, j);
            Renumber();
            GridDigStages.SelectedItem = s;
            Status("Đã đổi thứ tự đợt. Bấm Áp dụng để ghi.");
        }

        // Khoanh vùng/chia luống xong là ghi luôn rồi dựng lại, khỏi bấm Áp dụng riêng.
        private void ApplyDigNow(string message, string stageId)
        {
            var row = SelectedDig;
            if (row == null) return;
            var d = ReadDig(row.Pit);
            if (d == null) return;
            d.On = true;
            CommitDig(row.Pit.Id, d, message, stageId);
        }

        private async void BtnDigRegion_Click(object sender, RoutedEventArgs e)
        {
            var row = SelectedDig;
            var s = SelectedStage();
            if (row == null || s == null) return;
            // The draw key names both the pit and the stage the drawn region belongs to.
            await StartDrawAsync("dig:" + row.Pit.Id + ":" + s.Id, "dig");
        }

        private void BtnDigRegionOff_Click(object sender, RoutedEventArgs e)
        {
            var s = SelectedStage();
            if (s == null) return;
            // A null region means the stage digs the whole pit.
            s.Stage.Poly = null;
            s.Refresh();
            ApplyDigNow("Đợt \"" + s.Name + "\" đào cả hố. Đang dựng lại...", s.Id);
        }

        private async void BtnDigLane_Click(object sender, RoutedEventArgs e)
        {
            var row = SelectedDig;
            var s = SelectedStage();
            if (row == null || s == null) return;
            await StartDrawAsync("lane:" + row.Pit.Id + ":" + s.Id, "lane");
        }

        private void BtnDigLanesAuto_Click(object sender, RoutedEventArgs e)
        {
            var s = SelectedStage();
            if (s == null) return;
            // Null lanes means lanes are split automatically from the machine and direction.
            s.Stage.Lanes = null;
            s.Refresh();
            ApplyDigNow("Đợt \"" + s.Name + "\" chia luống tự động theo máy đào, hướng đào. Đang dựng lại...", s.Id);
        }

        // Chỉ vẽ hướng đào cho hố.
        private async void BtnDigDrawDir_Click(object sender, RoutedEventArgs e)
        {
            var row = SelectedDig;
            if (row == null)
            {
                Status("Chọn 1 hố trong bảng.", true);
                return;
            }
            // The key names only the pit, since the direction belongs to the whole plan.
            await StartDrawAsync("dir:" + row.Pit.Id, "dir");
        }

        // Đảo chiều đào. Đủ hai cổng và không nhập hướng thì đổi hai cổng cho nhau,
        // còn lại cộng 180 độ vào hướng nhập tay (hoặc hướng của đợt đầu).
        private void BtnDigFlip_Click(object sender, RoutedEventArgs e)
        {
            var row = SelectedDig;
            if (row == null) return;
            // The first stage's info supplies a fallback angle when no direction is typed.
            var info = row.Info?.Dig?.Stages.FirstOrDefault();
            if (!string.IsNullOrEmpty(CbbDigFrom.SelectedValue as string) && !string.IsNullOrEmpty(CbbDigTo.SelectedValue as string)
                && string.IsNullOrWhiteSpace(TxtDigDir.Text))
            {
                var temp = CbbDigFrom.SelectedValue;
                // The swap runs with _digFilling set so the gate handler does not react to the two
                // changes.
                _digFilling = true;
                CbbDigFrom.SelectedValue = CbbDigTo.SelectedValue;
                CbbDigTo.SelectedValue = temp;
                _digFilling = false;
            }
            else
            {
                // Adds 180° to the typed direction, else the first stage's angle, else 0, and
                // folds the result into 0–360. E.g. 270 gives 90 and -250 gives 290.
                var cur = CoordText.TryNum(TxtDigDir.Text, out var v) ? v : info?.Ang ?? 0d;
                TxtDigDir.Text = NumShort(Math.Round(((cur + 180) % 360 + 360) % 360, 2));
            }
            // The flip is committed at once, with no stage to reselect.
            ApplyDigNow("Đã đảo chiều đào. Đang dựng lại...", null);
        }
    }
}
