/*
 * Handles the terrain window's drawing callbacks and its actions on pits built from the 3D
 * selection. Each action clones the current TerrainService document and edits the clone. It then
 * calls Commit and, only when Commit succeeds, reloads the pit or area list from
 * TerrainService.Instance.Doc. The draw callbacks act only when their tag matches the pending
 * _drawTag, and they clear it so each draw is handled once. The async handlers check _closed after
 * awaiting the 3D bridge, so the window is not touched if it closed meanwhile. Soil-coefficient
 * helpers keep the fill and grade coefficient boxes in step with the chosen soil type.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using GalvoFen.Coord;

namespace GalvoFen.Terrain
{
    /// <summary>Terrain 3D: mặt đất + hố móng (chữ nhật / đa giác / theo cấu kiện đang chọn) + vùng đặc biệt.</summary>
    public partial class TerrainWIN : Window
    {
        /// <summary>Dốc xuống hố chính: điểm 1 là chân dốc, điểm 2 chỉ hướng đi lên.</summary>
        void AddRamp(string hostId, List<double[]> pts)
        {
            // A ramp needs its foot point and a second point giving the upward direction, so any
            // extra points are ignored.
            if (pts.Count < 2) { Status("Cần 2 điểm: đầu dốc và hướng đi lên.", true); return; }
            double dx = pts[1][0] - pts[0][0], dy = pts[1][1] - pts[0][1];
            // Points closer than 0.2 give no usable direction: for example, (0,0) and (0.1,0.1)
            // are 0.141 apart and are rejected.
            if (System.Math.Sqrt(dx * dx + dy * dy) < 0.2)
            {
                Status("2 điểm quá gần nhau, bấm điểm thứ 2 xa hơn theo hướng đi lên.", true); return;
            }
            var doc = TerrainService.Instance.Doc.Clone();
            // Only a top-level pit (Host == null) can carry a ramp, and it is looked up again in
            // the fresh clone.
            var host = doc.Pits.FirstOrDefault(p => p.Id == hostId && p.Host == null);
            if (host == null) { Status("Hố chính không còn trong dự án.", true); return; }
            // Existing ramps on this host plus one: the first ramp's name carries no number, and
            // the second gets "2 ".
            int nRamp = doc.Pits.Count(p => p.Host == hostId) + 1;
            // The ramp inherits the host's bottom level. Dir is the compass-free angle from Atan2
            // in degrees, so a second point due +Y of the first gives 90 and one due −X gives 180.
            doc.Pits.Add(new TerrainPit
            {
                Id = TerrainSoils.NewPitId(),
                Name = "Dốc " + (nRamp > 1 ? nRamp + " " : "") + "xuống " + host.Name,
                Host = hostId, Bottom = host.Bottom, Wall = "slope",
                Ramp = new TerrainRamp
                {
                    X = System.Math.Round(pts[0][0], 3),
                    Y = System.Math.Round(pts[0][1], 3),
                    Dir = System.Math.Round(System.Math.Atan2(dy, dx) * 180d / System.Math.PI, 2),
                    Width = 4, Slope = 0.15
                }
            });
            if (!Commit(doc)) return;
            // Reloads from the committed service document rather than the local clone, selecting
            // the ramp just added.
            ReloadPits(TerrainService.Instance.Doc, doc.Pits.Last().Id);
            Status($"Đã thêm \"{doc.Pits.Last().Name}\" rộng 4 m, dốc 15 %. Sửa rồi bấm Áp dụng nếu cần.", false);
            Activate();
        }

        void OnPolyEdited(string tag, List<double[]> poly)
        {
            // Ignores edits from a closed window or from a draw session that is no longer the
            // pending one.
            if (_closed || tag != _drawTag) return;
            _drawTag = null;
            // Runs before validation so it also happens when the polygon is rejected below.
            Untuck();
            if (poly.Count < 3) { Status("Đa giác cần ít nhất 3 đỉnh.", true); return; }
            var doc = TerrainService.Instance.Doc.Clone();
            // Keeps only X and Y of each vertex and drops any further coordinates.
            var v = poly.Select(q => new[] { q[0], q[1] }).ToList();
            // The tag encodes the target as "edit:pit:<id>" or "edit:area:<id>". A tag with
            // neither prefix is cleared but changes nothing.
            if (tag.StartsWith("edit:pit:", System.StringComparison.Ordinal))
            {
                string id = tag.Substring("edit:pit:".Length);
                var pit = doc.Pits.FirstOrDefault(x => x.Id == id);
                if (pit == null) { Status("Hố không còn trong dự án.", true); return; }
                pit.SetPoly(v);
                if (Commit(doc))
                {
                    ReloadPits(TerrainService.Instance.Doc, id);
                    Status($"Đã sửa đỉnh hố \"{pit.Name}\".", false);
                }
            }
            else if (tag.StartsWith("edit:area:", System.StringComparison.Ordinal))
            {
                string id = tag.Substring("edit:area:".Length);
                var a = doc.Areas.FirstOrDefault(x => x.Id == id);
                if (a == null) { Status("Vùng không còn trong dự án.", true); return; }
                a.Poly = v;
                if (Commit(doc))
                {
                    ReloadAreas(TerrainService.Instance.Doc, id);
                    Status($"Đã sửa đỉnh vùng \"{a.Name}\".", false);
                }
            }
        }

        void OnDrawEnded(string tag, bool cancelled)
        {
            if (_closed || tag != _drawTag) return;
            _drawTag = null;
            Untuck();
            // A cancelled edit session and a cancelled new drawing get different messages, told
            // apart by the "edit:" prefix.
            if (cancelled) Status(tag.StartsWith("edit:", System.StringComparison.Ordinal) ? "Đã thôi sửa đỉnh." : "Đã thôi vẽ.", false);
        }

        /// <summary>
        /// Formats with up to three decimals in the CoordText.Vn culture.
        /// </summary>
        static string CoefText(double c) => c.ToString("0.###", CoordText.Vn);

        /// <summary>
        /// Returns false only on invalid input, after focusing the box. A true return with a null
        /// coef means the soil's default coefficient applies.
        /// </summary>
        bool ReadCoef(TextBox tb, double k, out double? coef)
        {
            coef = null;
            string t = (tb.Text ?? "").Trim();
            // An empty box is valid and means the default coefficient.
            if (t.Length == 0) return true;
            if (!CoordText.TryNum(t, out double c) || c < 1 || c > 2)
            {
                Status("Hệ số đổi đất nhập từ 1 đến 2 (vd 1,13). Để trống: theo độ chặt.", true);
                tb.Focus(); tb.SelectAll(); return false;
            }
            // A value within 0.0005 of CoefOf(k) is stored as null so it follows the soil type. If
            // CoefOf(k) were 1.13, typing 1,13 stores null, while typing 1,2 stores 1.2.
            coef = System.Math.Abs(c - TerrainSoils.CoefOf(k)) < 0.0005 ? null : c;
            return true;
        }

        /// <summary>Đổi loại đất: ô hệ số đang trống hoặc đang đúng hệ số loại cũ thì ghi hệ số loại mới.</summary>
        static void SwapCoef(TextBox tb, ref double shown, ComboBox cbb)
        {
            // Does nothing unless the combo's selected value is a double soil key.
            if (cbb.SelectedValue is not double nk) return;
            string txt = (tb.Text ?? "").Trim();
            // The box is overwritten only when it is empty or still holds the old soil's
            // coefficient, so a custom value survives a soil change.
            if (txt.Length == 0 || (CoordText.TryNum(txt, out double c) && System.Math.Abs(c - TerrainSoils.CoefOf(shown)) < 0.0005))
                tb.Text = CoefText(TerrainSoils.CoefOf(nk));
            // Records the newly shown soil so the next swap compares against it.
            shown = nk;
        }

        void CbbFillK_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips changes made while the form is being filled or before it loads, so loading
            // values does not rewrite the coefficient boxes.
            if (_filling || !IsLoaded) return;
            SwapCoef(TxtFillCoef, ref _fillKShown, CbbFillK);
        }

        void CbbGradeK_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_filling || !IsLoaded) return;
            SwapCoef(TxtGradeCoef, ref _gradeKShown, CbbGradeK);
        }

        /// <summary>Loại cấu kiện lấy vào hố, theo các ô tích.</summary>
        List<string> PartKinds()
        {
            // The order of the checkboxes sets the order of the kind keys passed to the 3D bridge.
            var k = new List<string>();
            if (ChkKFooting.IsChecked == true) k.Add("footing");
            if (ChkKBeam.IsChecked == true) k.Add("beam");
            if (ChkKSlab.IsChecked == true) k.Add("slab");
            if (ChkKWall.IsChecked == true) k.Add("wall");
            if (ChkKOther.IsChecked == true) k.Add("other");
            return k;
        }

        /// <summary>Đọc mặt đáy các cấu kiện đang chọn trong 3D, kèm lưu không + lớp lót.</summary>
        async Task<(TerrainPartsSel Sel, double Clear, double Lean, List<string> Kinds)?> ReadPartsAsync()
        {
            // Clearance and lean layer must both parse and be non-negative, and at least one part
            // kind must be ticked, before the 3D view is queried.
            if (!Num(TxtClear, out double clr, "lưu không") || !Num(TxtLean, out double lean, "lớp lót")) return null;
            if (clr < 0 || lean < 0) { Status("Lưu không, lớp lót không được âm.", true); return null; }
            var kinds = PartKinds();
            if (kinds.Count == 0) { Status("Đánh dấu ít nhất 1 loại cấu kiện (Móng, Dầm, Sàn, Tường, Khác).", true); return null; }
            if (!await TerrainBridge.IsReadyAsync()) { Status("3D View chưa sẵn sàng, mở tab 3D rồi thử lại.", true); return null; }
            Status("Đang đọc mặt đáy các cấu kiện đang chọn...", false);
            var doc = TerrainService.Instance.Doc;
            // The default floor level is the ground level if ground exists, otherwise the level
            // typed in TxtLevel, otherwise 0.
            double defFloor = doc.Ground != null ? doc.Ground.Level
                : (CoordText.TryNum(TxtLevel.Text, out double lv) ? lv : 0);
            var r = await TerrainBridge.PitPartsFromSelectionAsync(clr, lean, kinds, defFloor);
            // The window may have closed during the await, in which case the result is discarded.
            if (_closed) return null;
            // A failed result, a null result or a result with no parts all abort, showing the
            // bridge's reason when it gives one.
            if (r == null || !r.Ok || r.Parts.Count == 0)
            {
                Status(r?.Reason ?? "Không đọc được cấu kiện đang chọn.", true); return null;
            }
            return (r, clr, lean, kinds);
        }

        /// <summary>Tóm tắt: số cấu kiện theo loại, số mảnh đáy, đáy thấp nhất và cấu kiện bị bỏ.</summary>
        static string PartsSummary(TerrainPartsSel r)
        {
            // Only kinds with a non-zero count are listed, using the KindNames label when one
            // exists and the raw key otherwise.
            var names = r.Stats.Where(kv => kv.Value > 0)
                .Select(kv => kv.Value + " " + (KindNames.TryGetValue(kv.Key, out string n) ? n : kv.Key)).ToList();
            var s = new System.Text.StringBuilder();
            s.Append(r.Count).Append(" cấu kiện");
            if (names.Count > 0) s.Append(" (").Append(string.Join(", ", names)).Append(')');
            s.Append(", ").Append(r.Parts.Count).Append(" mảnh đáy, đáy thấp nhất Z = ")
             .Append(CoordText.F(r.Bottom, 3)).Append(" m.");
            var bits = new List<string>();
            // Each skip reason is reported only when its count is positive, and all reasons are
            // joined into one "Bỏ ..." sentence.
            if (SkippedCount("pile", r) > 0) bits.Add(SkippedCount("pile", r) + " cọc, cấu kiện mảnh cắm sâu");
            if (SkippedCount("kind", r) > 0) bits.Add(SkippedCount("kind", r) + " cấu kiện loại không lấy");
            if (SkippedCount("above", r) > 0) bits.Add(SkippedCount("above", r) + " cấu kiện có đáy trên mặt đất");
            if (SkippedCount("nogeo", r) > 0) bits.Add(SkippedCount("nogeo", r) + " cấu kiện không đọc được hình");
            if (bits.Count > 0) s.Append(" Bỏ ").Append(string.Join(", ", bits)).Append('.');
            // When part categories could not be read, the summary notes that all parts except
            // piles were taken.
            if (r.NoCat) s.Append(" Không đọc được loại cấu kiện nên đã lấy tất cả (trừ cọc).");
            return s.ToString();
        }

        /// <summary>Hố mới theo đáy cấu kiện đang chọn trong 3D.</summary>
        async void BtnFromSel_Click(object sender, RoutedEventArgs e)
        {
            var sel = await ReadPartsAsync();
            if (sel == null) return;
            var (s, clearPit, leanPit, pitKinds) = sel.Value;
            var doc = TerrainService.Instance.Doc.Clone();
            // The return value records whether ground had to be created, so the message can
            // mention it.
            bool madeGround = EnsureGround(doc);
            var pit = new TerrainPit
            {
                Id = TerrainSoils.NewPitId(), Name = NewPitName("Hố móng"), Wall = "auto", M = 1
            };
            // A single part gives a plain pit with that part's outline and bottom. Several parts
            // make a structural pit that stores the parts together with the clearance, lean and
            // kinds used, so it can be reselected later.
            if (s.Parts.Count == 1)
            {
                pit.Poly = s.Parts[0].Poly.Select(q => new[] { q[0], q[1] }).ToList();
                pit.Bottom = System.Math.Round(s.Parts[0].Bottom, 3);
            }
            else
            {
                pit.Poly = s.Outline.Select(q => new[] { q[0], q[1] }).ToList();
                pit.Bottom = System.Math.Round(s.Bottom, 3);
                pit.Parts = s.Parts;
                pit.PartClear = clearPit;
                pit.PartLean = leanPit;
                pit.PartKinds = pitKinds;
            }
            doc.Pits.Add(pit);
            if (!Commit(doc)) return; // commit trước, đừng ghi UI nếu commit fail
            ReloadPits(TerrainService.Instance.Doc, pit.Id);
            // The NoCat flag is passed as the status flag, so a summary built without categories
            // is shown the same way as an error message.
            Status($"Đã thêm \"{pit.Name}\" theo " + PartsSummary(s)
                + (madeGround ? $" Đã tạo mặt đất phẳng Z = {NumShort(doc.Ground.Level)}, sửa ở tab Mặt đất." : ""),
                s.NoCat);
        }

        /// <summary>Cập nhật hố đã có theo cấu kiện chọn MỚI, giữ tên.</summary>
        async void BtnPitResel_Click(object sender, RoutedEventArgs e)
        {
            var row = SelectedPit;
            // Only structural pits can be rebuilt from a new selection. The id is captured before
            // awaiting because the pit is re-found in a fresh clone afterwards.
            if (row == null || !row.Pit.IsStruct) { Status("Chọn 1 hố theo kết cấu ngầm trong bảng.", true); return; }
            string id = row.Pit.Id;
            var sel = await ReadPartsAsync();
            if (sel == null) return;
            var (s, clearPit, leanPit, pitKinds) = sel.Value;
            var doc = TerrainService.Instance.Doc.Clone();
            var pit = doc.Pits.FirstOrDefault(x => x.Id == id);
            if (pit == null) { Status("Hố không còn trong dự án.", true); return; }
            // The name and other settings are kept. The parts, outline, bottom and selection
            // parameters are all replaced.
            pit.Parts = s.Parts;
            pit.Poly = s.Outline.Select(q => new[] { q[0], q[1] }).ToList();
            pit.Bottom = System.Math.Round(s.Bottom, 3);
            pit.PartClear = clearPit;
            pit.PartLean = leanPit;
            pit.PartKinds = pitKinds;
            // Dốc xuống hố hạ theo đáy hố chính.
            foreach (var rp in doc.Pits.Where(x => x.Host == pit.Id)) rp.Bottom = pit.Bottom;
            if (!Commit(doc)) return;
            ReloadPits(TerrainService.Instance.Doc, id);
            Status($"Đã cập nhật \"{pit.Name}\" theo " + PartsSummary(s), s.NoCat);
        }

        /// <summary>Thể tích cấu kiện đang chọn trong 3D (phần dưới cao độ lấp nếu có nhập), ghi vào ô kết cấu chiếm chỗ.</summary>
        async void BtnStructFromSel_Click(object sender, RoutedEventArgs e)
        {
            double? below = null;
            // A blank fill level leaves below as null, and an unparsable one stops here with Num's
            // own handling.
            if (!string.IsNullOrWhiteSpace(TxtFillLevel.Text)) // bỏ trống = không trừ phần trồi, vẫn hợp lệ
            {
                bool ok3 = Num(TxtFillLevel, out double tmpb, "lấp tới Z");
                if (!ok3) return;
                below = tmpb;
            }
            if (!await TerrainBridge.IsReadyAsync())
            { Status("3D View chưa sẵn sàng, mở tab 3D rồi thử lại.", true); return; }
            Status("Đang tính thể tích cấu kiện đang chọn...", false);
            // With below set, only the volume under that level is measured, and the volume is
            // written to the box but not saved until Apply.
            var r = await TerrainBridge.SelectionVolumeAsync(below);
            if (_closed) return;
            if (r == null || !r.Ok)
            { Status(r?.Reason ?? "Không đọc được cấu kiện đang chọn.", true); return; }
            TxtFillStruct.Text = CoordText.F(r.Volume, 2);
            Status($"Thể tích {r.Count} cấu kiện" + (below != null ? $" dưới Z = {CoordText.F(below.Value, 2)}" : "")
                + $": {CoordText.F(r.Volume, 2)} m³. Bấm Áp dụng để lưu.", false);
        }

        void BtnPitDel_Click(object sender, RoutedEventArgs e)
        {
            var row = SelectedPit;
            if (row == null) { Status("Chọn 1 hố trong bảng.", true); return; }
            var doc = TerrainService.Instance.Doc.Clone();
            // Ramps hosted by this pit are counted so the confirmation can say they will be
            // deleted too.
            int nRamp = doc.Pits.Count(p => p.Host == row.Pit.Id);
            if (!BTMessage.Confirm($"Xoá \"{row.Pit.Name}\"" + (nRamp > 0 ? $" và {nRamp} dốc xuống hố của nó" : "") + "?",
                    "Địa hình", this, MessageInfo.Warning)) return;
            // The index is taken before removal so the selection can stay near the same position.
            int i = doc.Pits.FindIndex(p => p.Id == row.Pit.Id);
            if (i < 0) return;
            doc.Pits.RemoveAll(p => p.Id == row.Pit.Id || p.Host == row.Pit.Id);
            // The busy message is passed only when ground exists.
            if (!Commit(doc, doc.Ground != null ? "Đang dựng lại..." : null)) return; // commit trước, đừng ghi UI nếu commit fail
            // Deleting a ramp selects its host. Otherwise the pit now at the old index is
            // selected, clamped to the end, so deleting the last of three pits (index 2) selects
            // index 1.
            string sel = row.Pit.Host ?? (doc.Pits.Count > 0 ? doc.Pits[System.Math.Min(i, doc.Pits.Count - 1)].Id : null);
            ReloadPits(TerrainService.Instance.Doc, sel);
        }

        /// <summary>
        /// Passes null when no pit is selected.
        /// </summary>
        async void BtnPitFocus_Click(object sender, RoutedEventArgs e) => await TerrainBridge.FocusAsync(SelectedPit?.Pit.Id);
    }
}
