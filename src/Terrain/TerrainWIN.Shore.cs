/*
 * Runs the pit-shoring tab of the window. It lists the pits that can be shored, loads the chosen
 * pit's shoring settings into the input controls, and turns the last build result into status
 * texts and result grids. ReloadShore rebuilds _shoreRows and picks a row, then FillShore copies
 * that pit's settings into the controls and ends with UpdateShoreInfo. A shared _filling flag
 * tells the selection handler to ignore changes made by code. Unapplied edits to piles, obstacles,
 * lock, axes and members live in fields tagged with a pit id. FillShore drops them when another
 * pit is shown, and the *Now helpers use them only for their own pit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using GalvoFen.Coord;

namespace GalvoFen.Terrain
{
    /// <summary>
    /// Tab "Chống hố": chọn hố, điền thông số hệ chống và hiện kết quả bố trí của hố đó.
    /// </summary>
    public partial class TerrainWIN
    {
        private void ReloadShore(TerrainDoc doc, string selectId)
        {
            // An explicit id wins; otherwise the current selection's pit id is kept, so a reload
            // keeps the same pit selected.
            var keep = selectId ?? SelectedShore?.Pit.Id;
            var res = TerrainService.Instance.LastBuild;
            // The previous flag value is restored later instead of being set to false, so a call
            // made while already filling stays suppressed.
            bool old = _filling;
            _filling = true;
            _shoreRows.Clear();
            foreach (var p in doc.Pits.Where(q => q.CanShore))
            {
                var row = new TerrainShoreRow(p);
                // Apply receives null when there is no last build or that build has no result for
                // this pit.
                row.Apply(res?.Pits.FirstOrDefault(q => q.Id == p.Id));
                _shoreRows.Add(row);
            }
            // Falls back to the first row when the kept id is gone; pick is null only when no pit
            // can be shored.
            var pick = _shoreRows.FirstOrDefault(r => r.Pit.Id == keep) ?? _shoreRows.FirstOrDefault();
            GridShore.SelectedItem = pick;
            _filling = old;
            if (pick != null) GridShore.ScrollIntoView(pick);
            TxtShoreListNote.Text = _shoreRows.Count == 0
                ? "Chưa có hố cừ Larsen, tường cọc, tường vây. Chọn vách hố ở tab Hố đào."
                : "Hệ chống tính cho từng hố: chọn hố, kiểm tra tầng chống rồi bấm Áp dụng.";
            // Called directly because the SelectionChanged handler was muted while SelectedItem
            // was set.
            FillShore(pick);
        }

        private void GridShore_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Ignores selection changes that code raises while filling.
            if (_filling) return;
            FillShore(SelectedShore);
        }

        private void FillShore(TerrainShoreRow row)
        {
            bool old = _filling;
            _filling = true;
            PanelShore.IsEnabled = row != null;
            var pit = row?.Pit;
            var sh = pit?.Shoring;
            // With no saved shoring, a fresh TerrainShoring supplies default values, so the
            // controls show defaults while ChkShoreOn stays unchecked.
            var d = sh ?? new TerrainShoring();
            // Each pending edit is kept only if it belongs to the pit now shown; switching pits or
            // clearing the selection discards it.
            if (pit == null || _shorePilesFor != pit.Id) { _shorePiles = null; _shorePilesFor = null; }
            if (pit == null || _shoreObsFor != pit.Id) { _shoreObs = null; _shoreObsFor = null; }
            if (pit == null || _shoreLockFor != pit.Id) { _shoreLockNew = null; _shoreLockFor = null; }
            if (pit == null || _shoreAxFor != pit.Id) { _shoreAxDirty = false; _shoreAxFor = null; }
            if (pit == null || _shoreMemFor != pit.Id) { _shoreMemDirty = false; _shoreMemFor = null; }
            ChkShoreOn.IsChecked = sh != null && sh.On;
            CbbShoreMode.SelectedValue = d.Lock?.Mode ?? d.Mode;
            // Lock shows checked only when a lock exists and the layout is not a manual design.
            ChkShoreLock.IsChecked = d.Lock != null && d.Manual == null;
            CbbShoreMode.IsEnabled = d.Lock == null && d.Manual == null; // dựng tự hoặc theo thanh thì không chọn phương
            ChkShoreLock.IsEnabled = d.Manual == null;                    // chỉ khoá được thứ mày dựng lên
            TxtShoreAngle.Text = d.Angle.HasValue ? NumShort(d.Angle.Value) : "";
            _shoreLevels.Clear();
            if (row != null)
            {
                // A pit with no saved levels gets generated default levels instead of an empty
                // grid.
                var lsRows = (d.Levels.Count > 0 ? d.Levels : DefaultShoreLevels(row));
                foreach (var lv in lsRows) _shoreLevels.Add(NewShoreRow(lv));
            }
            TxtShA.Text = NumShort(d.A);
            TxtShAMin.Text = NumShort(d.AMin);
            TxtShKp.Text = NumShort(d.Kp);
            _shKpType = KpTypeOf(d);
            ShowShKpType();
            TxtShKpEmbed.Text = NumShort(d.KpEmbed);
            TxtShKpReach.Text = NumShort(d.KpReach);
            TxtShClr.Text = NumShort(d.Clr);
            TxtShTempD.Text = NumShort(d.TempD);
            TxtShTempLen.Text = NumShort(d.TempLen);
            TxtShSeg.Text = NumShort(d.Seg);
            TxtShSegStep.Text = NumShort(d.SegStep);
            TxtShSegMin.Text = NumShort(d.SegMin);
            TxtShKneeLeg.Text = NumShort(d.KneeLeg);
            ChkShKnee.IsChecked = d.Knee;
            TxtShCFirst.Text = NumShort(d.CornerFirst);
            TxtShCStep.Text = NumShort(d.CornerStep);
            TxtShCMax.Text = d.CornerMax.ToString(CoordText.Vn);
            TxtShCJack.Text = NumShort(d.CornerJack);
            TxtShCPiece.Text = NumShort(d.CornerPiece);
            TxtShDig.Text = NumShort(d.DigBelow);
            TxtShGap.Text = NumShort(d.Gap);
            // When Fill was never set, it defaults to checked for larsen, pilewall and diaphragm
            // walls and unchecked for any other wall.
            ChkShFill.IsChecked = d.Fill ?? (pit?.Wall == "larsen" || pit?.Wall == "pilewall" || pit?.Wall == "diaphragm");
            TxtShPileEq.Text = NumShort(d.PileEq);
            // Any Lod other than "low", including null, leaves the box checked.
            ChkShLod.IsChecked = d.Lod != "low";
            _filling = old;
            // Runs after the flag is restored, so the status texts are rebuilt for the pit just
            // loaded.
            UpdateShoreInfo();
        }

        private List<TerrainShoreLevel> DefaultShoreLevels(TerrainShoreRow row)
        {
            var info = row.Info;
            double top;
            // Top comes from a successful build result, else the ground level, else 0 when there
            // is no ground.
            if (info != null && info.Ok) top = info.Top;
            else top = TerrainService.Instance.Doc.Ground?.Level ?? 0;
            // kích thước mặc định lấy theo tầng đang có trong lưới
            var tpl = _shoreLevels.Count > 0 ? _shoreLevels[0] : null;
            // Level heights come from TerrainShoring.DefaultLevels between the top and the pit
            // bottom. Section and member types are copied from the first level row now in the
            // grid, with H400 as the fallback.
            return TerrainShoring.DefaultLevels(top, row.Pit.Bottom)
                .Select(z =>
                {
                    var lv = new TerrainShoreLevel { Z = z, Sec = tpl?.Sec ?? "H400", Wsec = tpl?.Sec ?? "H400" };
                    // Copies the template row's types onto each new level; this is skipped when
                    // the grid was empty.
                    tpl?.WriteTypes(lv);
                    return lv;
                }).ToList();
        }

        private void UpdateShoreInfo()
        {
            // The core texts are rebuilt first, then the step display.
            UpdateShoreInfoCore();
            UpdateShoreSteps();
        }

        private void UpdateShoreInfoCore()
        {
            var row = SelectedShore;
            // All result lists and install texts are cleared before any early return below, so
            // results from a previous pit or build never linger.
            _shoreOpts.Clear();
            _shoreQty.Clear();
            _shoreClash.Clear();
            foreach (var l in _shoreLevels) l.InstallText = "";
            UpdateShoreTimeTexts();
            UpdateShorePilesText();
            UpdateShoreObsText();
            UpdateShoreLockText();
            FillShoreAxes();
            FillShoreMembers();
            TxtShoreAngleNote.Text = "";
            TxtShoreClashNote.Text = "";
            if (row == null)
            {
                TxtShoreInfo.Text = _shoreRows.Count == 0 ? "" : "Chọn 1 hố trong bảng.";
                TxtShoreWarn.Text = "";
                return;
            }
            var pit = row.Pit;
            // The messages cascade: no row, shoring missing or off, no build info yet, failed
            // layout, then manual or automatic layout.
            if (pit.Shoring == null || !pit.Shoring.On)
            {
                TxtShoreInfo.Text = pit.Shoring == null
                    ? "Hố chưa có hệ chống. Ở bước 1 đánh dấu Dựng hệ chống, kiểm tra tầng chống ở bước 2 rồi bấm Áp dụng: phần mềm so sánh chống 1 phương, 2 phương và chọn sẵn phương án nhẹ nhất."
                    : "Đang tắt hệ chống của hố này (giữ thông số).";
                TxtShoreWarn.Text = "";
                return;
            }
            if (row.Info == null)
            {
                TxtShoreInfo.Text = TerrainService.Instance.Doc.Ground == null
                    ? "Chưa có mặt đất: dựng ở tab Mặt đất."
                    : "Đang dựng...";
                TxtShoreWarn.Text = "";
                return;
            }
            var s = row.Info.Shoring;
            if (s == null || !s.Ok)
            {
                TxtShoreInfo.Text = "Chưa bố trí được hệ chống cho hố này.";
                // Uses the shoring result's warnings when one exists, else the pit-level warnings.
                TxtShoreWarn.Text = string.Join("\n", s?.Warnings ?? row.Info.Warnings);
                return;
            }
            // Each option row is flagged as the mode in use and as the recommended mode.
            foreach (var o in s.Options) _shoreOpts.Add(new TerrainShoreOptRow(o, o.Mode == s.Mode, o.Mode == s.Recommended));
            foreach (var d in s.Qty) _shoreQty.Add(new TerrainShoreQtyRow(d, false));
            foreach (var d in s.Pieces) _shoreQty.Add(new TerrainShoreQtyRow(d, true));
            // Clash rows are numbered from 1 for display.
            for (int k = 0; k < s.Clashes.Count; k++) _shoreClash.Add(new TerrainShoreClashRow(s.Clashes[k], k + 1));
            // The listed clashes may be truncated. The option's own count can be higher, e.g. 3
            // listed but the option reports 7, which gives "7 chỗ vướng (hiện 3 chỗ đầu)".
            int totClash = Math.Max(s.Clashes.Count, s.Options.FirstOrDefault(o => o.Mode == s.Mode)?.Clashes ?? 0);
            TxtShoreClashNote.Text = s.Obs == 0 && totClash == 0
                ? "Chưa lấy cột, tường, dầm trong hố nên chưa kiểm tra vướng với kết cấu."
                : totClash == 0 ? "Không vướng " + s.Obs + " cột, tường, dầm trong hố."
                : totClash + " chỗ vướng" + (totClash > s.Clashes.Count ? " (hiện " + s.Clashes.Count + " chỗ đầu)" : "") + ". Tránh bằng cách đổi cao độ tầng chống hoặc góc trục chống; bấm đúp 1 dòng để tới chỗ đó.";
            foreach (var L in s.Levels)
            {
                // Grid rows are matched by parsing their Z text within 0.006, so a row reading
                // -3.50 matches a built level at -3.495. Rows whose text does not parse get no
                // install text.
                var lr = _shoreLevels.FirstOrDefault(r => CoordText.TryNum(r.ZText, out var z2) && Math.Abs(z2 - L.Z) < 0.006);
                if (lr != null) lr.InstallText = CoordText.F(L.Install, 2);
            }
            // The angle note appears only when no angle was entered, showing the angle the build
            // chose.
            if (pit.Shoring.Angle == null)
                TxtShoreAngleNote.Text = "đang theo cạnh dài nhất: " + CoordText.F(s.Angle, 1) + "°";
            var lv0 = s.Levels.FirstOrDefault();
            var sb = new System.Text.StringBuilder();
            // A manual layout returns early, so it skips the cross-strut, lock and recommendation
            // sentences used for automatic layouts.
            if (s.Manual)
            {
                sb.Append("Đang dựng theo thanh tự thiết kế: ").Append(s.Levels.Count).Append(" tầng chống, tầng 1 có ").Append(lv0?.Struts ?? 0).Append(" thanh chống, ").Append(lv0?.Ties ?? 0).Append(" thanh giằng, ").Append(lv0?.Corners ?? 0).Append(" thanh chống góc, ").Append(lv0?.Knees ?? 0).Append(" thanh chéo. Kingpost ").Append(s.Kingposts).Append(" cây (").Append(s.OnPile).Append(" cắm cọc hiện hữu, ").Append(s.Temp).Append(" trên cọc biện pháp). Thép ").Append(CoordText.F(s.SteelT, 1)).Append(" tấn.");
                sb.Append(s.Feasible == false ? " Còn chỗ cần xem lại (khoanh đỏ trên mặt bằng 2D, xem lưu ý)." : " Đạt các điều kiện kiểm (nhịp dầm biên, nhịp kingpost, đầu thanh tì).");
                TxtShoreInfo.Text = sb.ToString();
                TxtShoreWarn.Text = string.Join("\n", s.Warnings);
                return;
            }
            sb.Append("Đang dựng: ").Append(s.ModeName).Append(s.Auto ? " (theo gợi ý)" : "").Append(". ").Append(s.Levels.Count).Append(" tầng chống, mỗi tầng ").Append(lv0?.Struts ?? 0).Append(" thanh chống, ").Append(lv0?.Corners ?? 0).Append(" thanh chống góc. Kingpost ").Append(s.Kingposts).Append(" cây (").Append(s.OnPile).Append(" cắm cọc hiện hữu, ").Append(s.Temp).Append(" trên cọc biện pháp). Thép ").Append(CoordText.F(s.SteelT, 1)).Append(" tấn.");
            if (s.Cross > 0) sb.Append(" Thêm ").Append(s.Cross).Append(" thanh chống ngang cục bộ đỡ cạnh sát góc lõm.");
            if (s.Locked) sb.Append(" Đang giữ bố trí trục đã khoá.");
            // A null Recommended means no option passed every check; otherwise a differing
            // recommendation is named from the options list.
            if (s.Recommended == null) sb.Append(" Không phương án nào đạt hết điều kiện.");
            else if (s.Recommended != s.Mode) sb.Append(" Gợi ý: ").Append(s.Options.FirstOrDefault(o => o.Mode == s.Recommended)?.Name).Append('.');
            TxtShoreInfo.Text = sb.ToString();
            TxtShoreWarn.Text = string.Join("\n", s.Warnings);
        }

        /// <summary>Bản đang sửa của hố này nếu có, không thì bản đã lưu.</summary>
        private List<TerrainShorePile> ShorePilesNow(TerrainShoreRow row) =>
            _shorePiles != null && _shorePilesFor == row.Pit.Id ? _shorePiles : row.Pit.Shoring?.Piles ?? new List<TerrainShorePile>();

        private void UpdateShorePilesText()
        {
            var row = SelectedShore;
            if (row == null) { TxtShPiles.Text = ""; return; }
            var pl = ShorePilesNow(row);
            // Dirty means an unapplied pile edit exists for this same pit.
            bool dirty = _shorePiles != null && _shorePilesFor == row.Pit.Id;
            if (pl.Count == 0)
            {
                TxtShPiles.Text = "Chưa có cọc hiện hữu: mọi kingpost đặt trên cọc biện pháp." + (dirty ? " (chưa áp dụng)" : "");
                return;
            }
            // Distinct diameters are sorted and shown in millimetres, at most four, e.g. D 0.6
            // gives "D600", with ", ..." when there are more.
            var ds = pl.Select(q => q.D).Distinct().OrderBy(v => v).ToList();
            var tops = pl.Where(q => q.Top != null).Select(q => q.Top.Value).ToList();
            var sb = new System.Text.StringBuilder();
            sb.Append(pl.Count).Append(" cọc ").Append(string.Join(", ", ds.Select(v => "D" + Math.Round(v * 1000).ToString(CoordText.Vn)).Take(4))).Append(ds.Count > 4 ? ", ..." : "");
            // Pile tops count as one level when their spread is under 0.005; otherwise the
            // min-to-max range is shown.
            if (tops.Count > 0) sb.Append(", đỉnh cọc Z ").Append(Math.Abs(tops.Max() - tops.Min()) < 0.005 ? CoordText.F(tops[0], 2) : CoordText.F(tops.Min(), 2) + " đến " + CoordText.F(tops.Max(), 2));
            sb.Append('.');
            if (dirty) sb.Append(" Chưa áp dụng: bấm Áp dụng để bố trí lại kingpost.");
            TxtShPiles.Text = sb.ToString();
        }

        /// <summary>Bản đang sửa của hố này nếu có, không thì bản đã lưu.</summary>
        private List<TerrainShoreObs> ShoreObsNow(TerrainShoreRow row) =>
            _shoreObs != null && _shoreObsFor == row.Pit.Id ? _shoreObs : row.Pit.Shoring?.Obs ?? new List<TerrainShoreObs>();

        private void UpdateShoreObsText()
        {
            var row = SelectedShore;
            if (row == null) { TxtShObs.Text = ""; return; }
            var ob = ShoreObsNow(row);
            bool dirty = _shoreObs != null && _shoreObsFor == row.Pit.Id;
            if (ob.Count == 0)
            {
                TxtShObs.Text = "Chưa có cột, tường, dầm: hệ chống chưa tránh, chưa kiểm tra vướng với kết cấu." + (dirty ? " (chưa áp dụng)" : "");
                return;
            }
            var parts = new List<string>();
            foreach (string k in new[] { "col", "wall", "beam" })
            {
                // Distinct ids are counted per kind, so one element stored as several entries
                // counts once.
                int n = ob.Where(o => o.K == k).Select(o => o.Id).Distinct().Count();
                if (n > 0) parts.Add(n.ToString(CoordText.Vn) + " " + TerrainShoreUi.ObsKind(k));
            }
            int edge = ob.Where(o => o.Edge == true).Select(o => o.Id).Distinct().Count();
            // Safe to take Min/Max here because the empty case returned above; the range spans the
            // lowest Z0 to the highest Z1.
            double e0 = ob.Min(o => o.Z0), e1 = ob.Max(o => o.Z1);
            TxtShObs.Text = string.Join(", ", parts) + " trong hố, Z " + CoordText.F(e0, 2) + " đến " + CoordText.F(e1, 2) + ".";
            // Elements flagged Edge are counted separately because struts may pass them while
            // kingposts still avoid them.
            if (edge > 0) TxtShObs.Text += " " + edge.ToString(CoordText.Vn) + " cấu kiện chạy dọc sát vách: thanh chống được đi qua, kingpost vẫn tránh.";
            if (dirty) TxtShObs.Text += " Chưa áp dụng: bấm Áp dụng để hệ chống tránh và kiểm tra vướng.";
        }

        /// <summary>Khoá vừa dựng cho hố này nếu có, không thì khoá đã lưu.</summary>
        private TerrainShoreLock ShoreLockNow(TerrainShoreRow row) =>
            _shoreLockNew != null && _shoreLockFor == row.Pit.Id ? _shoreLockNew : row.Pit.Shoring?.Lock;

        private void UpdateShoreLockText()
        {
            var row = SelectedShore;
            // With lock unchecked, the note says the axes are laid out again on each apply; with
            // no selection it is blank.
            if (row == null || !(ChkShoreLock.IsChecked ?? false)) { TxtShoreLockNote.Text = row == null ? "" : "trục bố trí lại mỗi lần áp dụng"; return; }
            // The source order is a new lock for this pit, then the saved lock, then the axes from
            // the last build.
            var cur = ShoreLockNow(row) ?? row.Info?.Shoring?.Axes;
            if (cur == null) { TxtShoreLockNote.Text = "chưa có bố trí để khoá"; return; }
            // Counts the strut axes in both directions, U plus V.
            int c = cur.U.Count + cur.V.Count;
            bool dirty = _shoreLockNew != null && _shoreLockFor == row.Pit.Id;
            TxtShoreLockNote.Text = "giữ " + TerrainShoreUi.ModeShort(cur.Mode) + ", " + c.ToString(CoordText.Vn) + " trục thanh chống" + (dirty ? " (chưa áp dụng)" : "");
        }
    }
}
