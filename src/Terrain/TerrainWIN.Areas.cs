/*
 * Handles the pit and surface-area editing panels of the terrain window: it reads each input box,
 * rejects bad values with a status message, writes the accepted values into a cloned copy of the
 * project document, and then calls Commit to rebuild the terrain. The pit apply path goes in this
 * order: validate every field, clone the document, find the pit again by Id, write its fields and
 * task links, move dependent ramps, commit, and reload the table. For areas, ReloadAreas rebuilds
 * the row list from the document and the last build, and FillArea copies the selected area into
 * the controls. Both set the shared _filling flag so that the change handlers ignore values set by
 * code. Drawing buttons pass a tag such as "area:new:<kind>" or "area:re:<id>", and OnAreaDrawn
 * parses that tag to either replace an existing polygon or add a new area.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Media;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using GalvoFen.Coord;

namespace GalvoFen.Terrain
{
    public partial class TerrainWIN : Window
    {

        /// <summary>
        /// Any failed check returns at once with a status message, before the clone is made, so a
        /// rejected apply changes nothing in the project.
        /// </summary>
        private void BtnPitApply_Click(object sender, RoutedEventArgs e)
        {
            var row = SelectedPit;
            if (row == null) { Status("Chọn 1 hố trong bảng.", true); return; }
            // Ramps take a separate path that edits only the name, width and slope.
            if (row.Pit.IsRamp) { ApplyRamp(row); return; }
            // Structure holes keep their stored bottom, and TxtBottom is read only for other pits;
            // stage and fill levels are then checked against this bottom.
            bool structHole = row.Pit.IsStruct;
            double bottom = row.Pit.Bottom;
            if (!structHole && !Num(TxtBottom, out bottom, "cao độ đáy")) return;
            string wall = WallKey;
            double m = row.Pit.M;
            // M is read only for the "slope" wall; every other wall keeps the stored M.
            if (wall == "slope")
            {
                if (!Num(TxtM, out m, "mái dốc m")) return;
                // Accepted range is 0 to 10 inclusive.
                if (m < 0 || m > 10) { Status("Mái dốc m thường từ 0 đến 3 (m = cạnh ngang / cạnh đứng).", true); TxtM.Focus(); return; }
            }
            // Đáy các đợt: cao độ cách nhau bằng ';', nằm giữa đáy hố và mặt đất, xếp từ cao xuống thấp.
            var stages = new List<double>();
            // Entries can be separated by ';' or by line breaks, and empty pieces are dropped.
            foreach (string raw in (TxtStages.Text ?? "").Split(new[] { ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                if (!CoordText.TryNum(raw, out double z)) { Status("Đáy các đợt: nhập cao độ cách nhau bằng dấu chấm phẩy, vd -1,5; -3,5.", true); TxtStages.Focus(); return; }
                // The 1e-6 tolerance makes a stage equal to the bottom fail: with bottom -5, a
                // stage of -5.0000005 is rejected.
                if (z <= bottom + 1e-6) { Status("Đáy đợt " + NumShort(z) + " không cao hơn đáy hố " + NumShort(bottom) + ".", true); TxtStages.Focus(); return; }
                var info = row.Info;
                // The upper limit against ground level applies only when the last build gave this
                // pit a valid result; otherwise only the lower limit is checked.
                if (info != null && info.Ok && z >= info.Top - 1e-6)
                { Status("Đáy đợt " + NumShort(z) + " cao hơn mặt đất tại hố (Z = " + CoordText.F(info.Top, 2) + ").", true); TxtStages.Focus(); return; }
                stages.Add(z);
            }
            // Duplicates are removed and the list is sorted highest first, so "-3.5; -1.5; -3.5"
            // becomes [-1.5, -3.5].
            stages = stages.Distinct().OrderByDescending(z => z).ToList();
            // Phần ngàm chỉ dùng khi là cọc cừ/tường cọc thật.
            double? embed = null;
            // For any other wall type, or a blank box, embed stays null, and the later assignment
            // clears any stored embedment.
            if ((wall == "larsen" || wall == "diaphragm" || wall == "pilewall") && !string.IsNullOrWhiteSpace(TxtEmbed.Text))
            {
                if (!Num(TxtEmbed, out double ex, "phần ngàm")) return;
                if (ex < 0) { Status("Phần ngàm không được âm.", true); return; }
                embed = ex;
            }
            // Bảng cạnh đang mở đúng hố này: cạnh nào là cừ/cọc thì cũng áp thông số của loại đó.
            bool singleSheet = (wall == "larsen" || wall == "pilewall") && !structHole
                               && _edgesFor == row.Pit.Id;
            bool isCen = wall == "larsen" || (singleSheet && _edges.Any(r => r.Kind.StartsWith("larsen", StringComparison.Ordinal)));
            bool isPw = wall == "pilewall" || (singleSheet && _edges.Any(r => r.Kind.StartsWith(FPw, StringComparison.Ordinal)));
            // Cừ thép: ô để trống là không ghi (theo phần ngàm); cừ nhô 0 cũng là không ghi.
            double? sheetLen = null, sheetUp = null;
            // Allowed range is 1 to 40 m; a blank box leaves null.
            if (isCen && !string.IsNullOrWhiteSpace(TxtSheetLen.Text))
            {
                if (!Num(TxtSheetLen, out double sl, "dài cây cừ")) return;
                if (sl < 1 || sl > 40) { Status("Dài cây cừ từ 1 đến 40 m (để trống: theo phần ngàm dưới đáy hố).", true); TxtSheetLen.Focus(); return; }
                sheetLen = sl;
            }
            if (isCen && !string.IsNullOrWhiteSpace(TxtSheetUp.Text))
            {
                if (!Num(TxtSheetUp, out double su, "cừ nhô khỏi mặt đất")) return;
                if (su < 0 || su > 3) { Status("Cừ nhô khỏi mặt đất từ 0 đến 3 m.", true); TxtSheetUp.Focus(); return; }
                // Zero is stored as null, so 0 and a blank box mean the same thing.
                sheetUp = su > 0 ? (double?)su : null;
            }
            // This stored diameter is used only for the double-row check below, with 0.3 when none
            // is stored.
            double? pwD = PitTypeNum(FPw, "pwD");
            // Tường cọc: từng tham số riêng, bỏ rỗng là về mặc định.
            double? pwGap = null, pwRow = null, pwLen = null;
            if (isPw)
            {
                // A false return from OptNum aborts the whole apply.
                if (!OptNum(TxtPwGap, "khe giữa 2 cọc", 0, 3000, "mm", 0.001, out pwGap)) return;
                if (!OptNum(TxtPwRow, "tim 2 hàng cọc", 0, 3000, "mm", 0.001, out pwRow)) return;
                if (!OptNum(TxtPwLen, "dài cọc", 1, 40, "m", 1, out pwLen)) return;
                // So tim 2 hàng với chính đường kính đang lưu (rỗng D là 0,3 m như đồ hoạ).
                if ((CbbPwLayout.SelectedValue as string) == "double" && pwRow.HasValue
                    && pwRow.Value < 0.5 * (pwD ?? 0.3) - 1e-9) { Status("Tim 2 hàng cọc ít nhất bằng nửa đường kính cọc.", true); TxtPwRow.Focus(); return; }
            }
            double? dwD = PitTypeNum(FDw, "dwGrab");
            double? dwLen = null, dwArm = null, dwMax = null;
            int? dwLead = null, dwStart = null, dwRigs = null;
            // Diaphragm values are read only for that wall type; the counts are later rounded to
            // whole numbers.
            if (wall == "diaphragm")
            {
                if (!OptNum(TxtDwLen, "dài panel điển hình", 1, 15, "m", 1, out dwLen)) return;
                if (!OptNum(TxtDwArm, "cánh panel góc", 0.5, 10, "m", 1, out dwArm)) return;
                if (!OptNum(TxtDwMax, "dài panel tối đa", 1, 30, "m", 1, out dwMax)) return;
                if (!OptNum(TxtDwLead, "số panel khoá mỗi đợt", 1, 20, "panel", 1, out double? lead)) return;
                if (!OptNum(TxtDwStart, "góc của panel số 1", 1, 9999, "(đếm từ 1)", 1, out double? st)) return;
                // Math.Round uses banker's rounding here, so 2.5 becomes 2 and 2.6 becomes 3.
                dwLead = lead.HasValue ? (int?)System.Math.Round(lead.Value) : null;
                dwStart = st.HasValue ? (int?)System.Math.Round(st.Value) : null;
                // Số máy mặc định 1; rỗng là bỏ để đồ hoạ về mặc định.
                if (!OptNum(TxtDwRigs, "số máy đào", 1, 8, "máy", 1, out double? rg)) return;
                dwRigs = rg.HasValue ? (int?)System.Math.Round(rg.Value) : null;
                // Dài panel không ngắn hơn dài gầu (chưa có thì lấy 2,8 m).
                double dwGrab = dwD ?? 2.8;
                if (dwLen.HasValue && dwLen.Value < dwGrab - 1e-9)
                { Status("Dài panel điển hình không được ngắn hơn dài gầu " + NumShort(dwGrab) + " m.", true); TxtDwLen.Focus(); return; }
            }
            // Lấp hố: bỏ rỗng là về mặc định.
            double? fillLevel = null;
            // A fill level must be strictly above the bottom; a blank box leaves null.
            if (!string.IsNullOrWhiteSpace(TxtFillLevel.Text))
            {
                if (!Num(TxtFillLevel, out double fl, "lấp tới Z")) return;
                if (fl <= bottom + 1e-6) { Status("Cao độ lấp phải cao hơn đáy hố " + NumShort(bottom) + ".", true); TxtFillLevel.Focus(); return; }
                fillLevel = fl;
            }
            // A blank underground-structure volume counts as 0.
            double fillStruct = 0;
            if (!string.IsNullOrWhiteSpace(TxtFillStruct.Text))
            {
                if (!Num(TxtFillStruct, out fillStruct, "kết cấu ngầm")) return;
                if (fillStruct < 0) { Status("Thể tích kết cấu ngầm không được âm.", true); return; }
            }
            // The default passed in is the selected compaction value, or 0.95 when no double is
            // selected.
            if (!ReadCoef(TxtFillCoef, (CbbFillK.SelectedValue is double fk ? fk : 0.95), out double? fillCoef)) return;
            // Sửa trên bản sao của dự án rồi mới ghi.
            var doc = TerrainService.Instance.Doc.Clone();
            var p = doc.Pits.FirstOrDefault(x => x.Id == row.Pit.Id);
            // The pit may have been removed since the table was loaded.
            if (p == null) { Status("Hố không còn trong dự án.", true); return; }
            // A blank name keeps the existing name.
            p.Name = string.IsNullOrWhiteSpace(TxtPitName.Text) ? p.Name : TxtPitName.Text.Trim();
            p.Bottom = bottom;
            p.FillCoef = fillCoef;
            // These fields are written for every wall type, so switching walls also replaces
            // stages and embedment.
            p.Wall = wall; p.M = m; p.Stages = stages; p.Embed = embed;
            if (isCen)
            {
                p.SheetLen = sheetLen;
                p.SheetUp = sheetUp;
                // "low" is stored only when the box is explicitly unchecked; both checked and
                // indeterminate store null.
                p.SheetLod = ChkSheetLod.IsChecked == false ? "low" : null;
            }
            if (wall == "larsen" || wall == "pilewall")
            {
                // Cách hạ cừ: "" là không ghi gì.
                string mode = CbbSheetMode.SelectedValue as string ?? "";
                // Any non-empty mode stores "contact", and only "in" also sets SheetBack. For
                // example, mode "in" gives SheetMode "contact" and SheetBack "in".
                p.SheetMode = mode.Length > 0 ? "contact" : null;
                p.SheetBack = mode == "in" ? "in" : null;
                // Loại tường từng cạnh: chỉ ghi khi bảng cạnh đang mở đúng hố này và đủ số cạnh.
                if (!p.IsStruct && p.Host == null && _edgesFor == p.Id && _edges.Count == p.Poly.Count)
                {
                    // An empty kind or an unknown key becomes null for that edge, and a list that
                    // is all null is stored as null.
                    var kinds = _edges.Select(r => r.Kind.Length == 0
                        || !TerrainSoils.EdgeWallKinds.ContainsKey(r.Kind) ? null : r.Kind).ToList();
                    p.EdgeWalls = kinds.Any(x => x != null) ? kinds : null;
                }
            }
            if (isPw)
            {
                string lay = CbbPwLayout.SelectedValue as string;
                // The default "contig" layout is stored as null.
                p.PwLayout = lay == null || lay == "contig" ? null : lay;
                p.PwGap = pwGap; p.PwRow = pwRow; p.PwLen = pwLen;
            }
            if (wall == "diaphragm")
            {
                p.DwLen = dwLen; p.DwArm = dwArm; p.DwMax = dwMax;
                // Default values are stored as null: only 3 bites, an order other than "alt", a
                // lead other than 2, a start other than 1, reverse only when true, and a rig count
                // other than 1 are written.
                p.DwBites = CbbDwBites.SelectedValue as string == "3" ? 3 : (int?)null;
                string order = CbbDwOrder.SelectedValue as string;
                p.DwOrder = (order == null || order == "alt") ? null : order;
                p.DwLead = dwLead == null || dwLead == 2 ? (int?)null : dwLead;
                p.DwStart = dwStart == null || dwStart == 1 ? (int?)null : dwStart;
                p.DwRev = ChkDwRev.IsChecked == true ? (bool?)true : null;
                p.DwSeq = string.IsNullOrWhiteSpace(TxtDwSeq.Text) ? null : TxtDwSeq.Text.Trim();
                p.DwRigs = dwRigs == null || dwRigs == 1 ? (int?)null : dwRigs;
            }
            // Lấp hố: mặc định là lấp tới mặt đất và 0,95.
            p.FillLevel = fillLevel;
            p.FillK = CbbFillK.SelectedValue is double fkk ? fkk : 0.95;
            p.FillStruct = fillStruct;
            // Gắn task lịch làm của hố: cả hai cặp độc lập; bỏ gắn thì xoá hẳn, không để giá trị cũ.
            SetLink(_pitTask, v => p.TaskRef = v.Ref, v => p.TaskName = v.Name, v => p.TaskStart = v.Start, v => p.TaskFinish = v.Finish);
            // After SetLink, no task means all four task fields are cleared, so no stale dates
            // stay on the pit.
            if (_pitTask == null) { p.TaskRef = null; p.TaskName = null; p.TaskStart = null; p.TaskFinish = null; }
            // Clearing the fill level also drops the fill task link.
            if (fillLevel == null) _fillTask = null; // bỏ gắn lấp thì xoá hẳn liên kết
            SetLink(_fillTask, v => p.FillTaskRef = v.Ref, v => p.FillTaskName = v.Name, v => p.FillStart = v.Start, v => p.FillFinish = v.Finish);
            if (_fillTask == null) { p.FillTaskRef = null; p.FillTaskName = null; p.FillStart = null; p.FillFinish = null; }
            // Các dốc gắn vào hố bám theo cao độ đáy mới.
            foreach (var dep in doc.Pits.Where(x => x.Host == p.Id)) dep.Bottom = bottom;

            // BeginPitTypes runs before Commit, and EndTypes is reached only when the commit
            // succeeds.
            var types = BeginPitTypes(p, isCen, isPw, wall == "diaphragm");
            if (!Commit(doc, "Đang dựng địa hình...")) return;
            EndTypes(types);
            // Reloading with the pit's Id keeps it selected.
            ReloadPits(TerrainService.Instance.Doc, p.Id);
        }

        // Áp riêng cho dốc: chỉ sửa tên, bề rộng lòng dốc và độ dốc rồi dựng lại.
        private void ApplyRamp(TerrainPitRow row)
        {
            // Both numbers are parsed before either range is checked.
            if (!Num(TxtRampWidth, out double w, "rộng lòng dốc")) return;
            if (!Num(TxtRampSlope, out double sp, "độ dốc")) return;
            if (w < 1 || w > 30) { Status("Bề rộng lòng dốc từ 1 đến 30 m.", true); TxtRampWidth.Focus(); return; }
            if (sp < 2 || sp > 100) { Status("Độ dốc từ 2 đến 100 %, thường 10 tới 15 %.", true); TxtRampSlope.Focus(); return; }
            var doc = TerrainService.Instance.Doc.Clone();
            var p = doc.Pits.FirstOrDefault(x => x.Id == row.Pit.Id);
            // This also rejects a pit that still exists but has no ramp data.
            if (p?.Ramp == null) { Status("Dốc không còn trong dự án.", true); return; }
            p.Name = string.IsNullOrWhiteSpace(TxtPitName.Text) ? p.Name : TxtPitName.Text.Trim();
            p.Ramp.Width = w;
            // The box holds a percentage, stored as a fraction: 12 becomes 0.12.
            p.Ramp.Slope = sp / 100.0;
            if (!Commit(doc, "Đang dựng địa hình...")) return;
            ReloadPits(TerrainService.Instance.Doc, p.Id);
        }

        #region VÙNG PHỦ BỀ MẶT

        // Nạp bảng vùng từ dự án + kết quả dựng gần nhất. Chọn giữ dòng cũ nếu còn, không thì dòng đầu.
        private void ReloadAreas(TerrainDoc doc, string selectId)
        {
            // An explicit id wins; otherwise the current selection's id is kept across the reload.
            string keep = selectId ?? (GridAreas.SelectedItem as TerrainAreaRow)?.Area.Id;
            var build = TerrainService.Instance.LastBuild;
            // _filling stops SelectionChanged from running while the list is cleared and refilled.
            _filling = true;
            _areas.Clear();
            foreach (var a in doc.Areas)
            {
                var row = new TerrainAreaRow(a);
                // Each row gets its matching result from the last build, or null when there is no
                // build or no match.
                row.Apply(build != null ? build.Areas.FirstOrDefault(q => q.Id == a.Id) : null);
                _areas.Add(row);
            }
            _filling = false;
            // This falls back to the first row, or null when the list is empty; FillArea then
            // disables the panel.
            var pick = _areas.FirstOrDefault(r => r.Area.Id == keep) ?? _areas.FirstOrDefault();
            GridAreas.SelectedItem = pick;
            if (pick != null) GridAreas.ScrollIntoView(pick);
            FillArea(pick);
        }

        private TerrainAreaRow SelectedArea => GridAreas.SelectedItem as TerrainAreaRow;

        private void GridAreas_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_filling) return;
            FillArea(SelectedArea);
        }

        private void FillArea(TerrainAreaRow row)
        {
            // The flag makes the text and selection handlers ignore the values set below; the
            // update calls at the end run explicitly instead.
            _filling = true;
            PanelArea.IsEnabled = row != null;
            var a = row?.Area;
            TxtAreaName.Text = a?.Name ?? "";
            CbbAreaKind.SelectedValue = a?.Kind ?? "grade";
            TxtGradeLevel.Text = a != null ? CoordText.F(a.Level, 3) : "";
            TxtGradeMc.Text = a != null ? NumShort(a.MCut) : "";
            TxtGradeMf.Text = a != null ? NumShort(a.MFill) : "";
            // K is snapped to the nearest listed value, and _gradeKShown records it. When the area
            // has no own coefficient, the coefficient text is taken from that K.
            CbbGradeK.SelectedValue = TerrainUi.NearestK(a?.K ?? 0.95);
            _gradeKShown = TerrainUi.NearestK(a?.K ?? 0.95);
            TxtGradeCoef.Text = a == null ? "" : CoefText(a.Coef ?? TerrainSoils.CoefOf(_gradeKShown));
            TxtCoverThick.Text = a != null ? NumShort(a.Thick) : "";
            TxtCoverColor.Text = a?.Color ?? "";
            // A task link is rebuilt only when the area has a TaskRef.
            _areaTask = a?.TaskRef != null ? new TaskLink(a.TaskRef, a.TaskName, a.TaskStart, a.TaskFinish) : null;
            ShowTask(TxtAreaTask, BtnAreaTaskOff, _areaTask, "Chưa gắn: luôn hiện đủ");
            _filling = false;
            UpdateAreaKindUi();
            UpdateGradeGeo();
            UpdateAreaInfo();
        }

        private string AreaKindKey => CbbAreaKind.SelectedValue as string ?? "grade";

        // Đổi loại vùng ngay trên bảng: hiện đúng ô sửa của loại đó. Đổi từ san sang loại phủ thì gợi bề dày mặc định.
        private void CbbAreaKind_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Changes made while loading or filling are ignored.
            if (_filling || !IsLoaded) return;
            UpdateAreaKindUi();
            string k = AreaKindKey;
            // A default thickness is suggested only when the stored kind is grade, so switching
            // between cover kinds keeps the typed thickness.
            if (k != "grade" && SelectedArea?.Area.Kind == "grade")
                TxtCoverThick.Text = NumShort(TerrainSoils.DefaultThick(k));
        }

        private void UpdateAreaKindUi()
        {
            bool grade = AreaKindKey == "grade";
            PanelGrade.Visibility = grade ? Visibility.Visible : Visibility.Collapsed;
            PanelCover.Visibility = grade ? Visibility.Collapsed : Visibility.Visible;
        }

        // Gõ cao độ san là hiện luôn cao độ quốc gia tương ứng.
        private void TxtGradeLevel_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (_filling || !IsLoaded) return;
            UpdateGradeGeo();
        }

        private void UpdateGradeGeo()
        {
            // The national level is Geo.H plus the typed level. For example, H 2.5 with level 1.2
            // shows 3.700; no Geo or an unparsable level shows nothing.
            var geo = Geo;
            TxtGradeGeo.Text = geo != null && CoordText.TryNum(TxtGradeLevel.Text, out double zl)
                ? "cao độ quốc gia " + CoordText.F(geo.H + zl, 3) : "";
        }

        private void UpdateAreaInfo()
        {
            var row = SelectedArea;
            // With no selection, the message depends on whether any areas exist at all.
            if (row == null) { TxtAreaInfo.Text = _areas.Count == 0 ? "Chưa có vùng. Chọn loại vùng mới rồi bấm Vẽ vùng mới." : "Chọn 1 vùng trong bảng."; TxtAreaWarn.Text = ""; return; }
            var info = row.Info;
            TxtAreaInfo.Text = info != null && info.Ok ? "Diện tích " + CoordText.F(info.Area, 1) + " m²." : "";
            TxtAreaWarn.Text = info != null ? string.Join("\n", info.Warnings) : "";
        }

        // Tên mặc định cho vùng mới, đánh tiếp số chưa trùng
        private string NewAreaName(string kind)
        {
            // Unknown kinds fall back to a generic base name.
            string baseName = TerrainSoils.AreaKinds.TryGetValue(kind, out string n) ? n : "Vùng";
            // Names are compared without regard to case, so with "X 1" and "x 2" used, the result
            // is "X 3".
            var used = new HashSet<string>(TerrainService.Instance.Doc.Areas.Select(a => a.Name), StringComparer.OrdinalIgnoreCase);
            // The loop always ends, because the set of used names is finite.
            for (int i = 1; ; i++)
            {
                string cand = baseName + " " + i;
                if (!used.Contains(cand)) return cand;
            }
        }

        /// <summary>
        /// Only x and y of each vertex are copied, the level is rounded to 3 decimals, and the
        /// slopes, K and thickness start at fixed defaults.
        /// </summary>
        private TerrainArea NewArea(string kind, List<double[]> poly, double level)
            => new TerrainArea
            {
                Id = TerrainSoils.NewAreaId(),
                Name = NewAreaName(kind),
                Kind = kind,
                Poly = poly.Select(q => new[] { q[0], q[1] }).ToList(),
                Level = Math.Round(level, 3),
                MCut = 1, MFill = 1.5, K = 0.95,
                Thick = TerrainSoils.DefaultThick(kind),
            };

        // Vẽ vùng mới theo loại đang chọn.
        private async void BtnAreaDraw_Click(object sender, RoutedEventArgs e)
        {
            // OnAreaDrawn parses this tag to learn the kind; a missing selection means "grade".
            string kind = (CbbNewKind.SelectedValue as string) ?? "grade";
            await StartDrawAsync("area:new:" + kind, "area");
        }

        private async void BtnAreaRedraw_Click(object sender, RoutedEventArgs e)
        {
            var row = SelectedArea;
            if (row == null) { Status("Chọn 1 vùng trong bảng.", true); return; }
            // The "area:re:" prefix tells OnAreaDrawn to replace this area's polygon instead of
            // adding a new one.
            await StartDrawAsync("area:re:" + row.Area.Id, "area");
        }

        // Sửa đỉnh vùng trên hiện trường.
        private async void BtnAreaEdit_Click(object sender, RoutedEventArgs e)
        {
            var row = SelectedArea;
            if (row == null) { Status("Chọn 1 vùng trong bảng.", true); return; }
            // Fewer than 3 vertices means there is no polygon to edit.
            if (row.Area.Poly.Count < 3) { Status("Vùng chưa có đa giác.", true); return; }
            await StartEditAsync("edit:area:" + row.Area.Id, row.Area.Poly);
        }

        // Vẽ xong một vùng: gồm cả vẽ mới và vẽ lại đa giác.
        private void OnAreaDrawn(TerrainDrawnPit d)
        {
            // A drawing with fewer than 3 vertices is rejected before anything is cloned.
            if (d.Poly.Count < 3) { Status("Vùng cần ít nhất 3 đỉnh.", true); return; }
            var doc = TerrainService.Instance.Doc.Clone();
            // Whether a flat ground had to be created is reported in the final status.
            bool ground = EnsureGround(doc);
            // For a redraw, only the polygon changes; name, kind and levels stay.
            if (d.Tag.StartsWith("area:re:", StringComparison.Ordinal))
            {
                string id = d.Tag.Substring("area:re:".Length);
                var a0 = doc.Areas.FirstOrDefault(x => x.Id == id);
                if (a0 == null) { Status("Vùng vừa vẽ lại không còn trong dự án.", true); return; }
                a0.Poly = d.Poly.Select(q => new[] { q[0], q[1] }).ToList();
                if (Commit(doc, "Đang dựng địa hình..."))
                {
                    ReloadAreas(TerrainService.Instance.Doc, id);
                    Status("Đã vẽ lại vùng \"" + a0.Name + "\".");
                }
                return;
            }
            string kind = d.Tag.StartsWith("area:new:", StringComparison.Ordinal) ? d.Tag.Substring("area:new:".Length) : "grade";
            // A kind missing from AreaKinds falls back to grade.
            if (!TerrainSoils.AreaKinds.ContainsKey(kind)) kind = "grade";
            // Cao độ mặc định lấy giữa khoảng cao độ mặt đất trong vùng, sửa lại trong ô Cao độ.
            double level = d.GMin != null && d.GMax != null ? (d.GMin.Value + d.GMax.Value) / 2.0
                : (d.ZMin + d.ZMax) / 2.0;
            var area = NewArea(kind, d.Poly, level);
            doc.Areas.Add(area);
            if (!Commit(doc, "Đang dựng địa hình...")) return;
            ReloadAreas(TerrainService.Instance.Doc, area.Id);
            Status("Đã thêm \"" + area.Name + "\"" + (ground ? " (tạo mặt đất phẳng Z = " + NumShort(doc.Ground.Level) + ")" : "")
                + (kind == "grade" ? ". Sửa cao độ san, mái rồi bấm Áp dụng." : ". Sửa bề dày, màu rồi bấm Áp dụng nếu cần."));
            // The window is brought to the front, and for a grade area the level box is focused
            // and selected for immediate editing.
            Activate();
            if (kind == "grade") { TxtGradeLevel.Focus(); TxtGradeLevel.SelectAll(); }
        }

        #endregion
    }
}
