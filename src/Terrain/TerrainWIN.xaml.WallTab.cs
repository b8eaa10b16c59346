/*
 * Runs the retaining-wall tab of the terrain window. It builds a grid of rows from the terrain
 * document and the last build result, and fills a detail panel from the selected row. It also
 * keeps a per-family type choice in _wallType, tagged by _wallTypeFor with the id of the wall it
 * was loaded for. FillWall fills every field under the _filling guard and reloads the type cache.
 * It then calls UpdateTwUi, which shows the right panels and ends in UpdateWallTypeUi. That last
 * step overwrites type-managed fields with the type's values and disables them. BeginWallTypes
 * later writes the cached type into a wall, and only if the cache was loaded for that same wall.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GalvoFen.Anim4D;
using GalvoFen.Coord;
using GalvoFen.Plan;
using GalvoFen.Types;

namespace GalvoFen.Terrain {
    public partial class TerrainWIN {

        #region Tường chắn

        /// <summary>Nạp Id loại hiện tại của tường cho từng họ retaining-*.</summary>
        void FillWallTypes(TerrainWall w) {
            // The tag is set before the early return, so a null wall leaves the tag null and the
            // cache empty.
            _wallTypeFor = w?.Id;
            _wallType.Clear();
            if (w == null) {
                return;
            }
            var all = TypeService.Instance.All;
            // Every retaining family gets an entry, not just the wall's current kind, so switching
            // the kind combo can show that family's type without a reload.
            foreach (var f in RetainingFamilies.All) {
                _wallType[f.Id] = TypeCore.CurrentTypeId(w, f, all);
            }
        }

        /// <summary>Combo loại và panel thông số của họ loại đang gắn cho tuyến chọn.</summary>
        void UpdateWallTypeUi() {
            var w = SelectedWall?.Wall;
            if (w == null) {
                _wallFam = null;
                return;
            }
            // The cache is reloaded only when the selected wall changes, so a type picked in the
            // combo but not yet applied survives later UI refreshes.
            if (_wallTypeFor != w.Id) {
                FillWallTypes(w);
            }
            // The family comes from the kind combo, not the stored wall kind, so changing the kind
            // previews the matching family's type.
            var fam = WallFamily(WallKindKey);
            _wallFam = fam;
            LblWallType.Text = RetainingFamilies.Get(fam)?.TypeLabel ?? "Loại";
            // _typeFilling stops CbbWallType_SelectionChanged from writing a selection back into
            // the cache while the combo is refilled.
            _typeFilling = true;
            try {
                FillTypeCombo(CbbWallType, fam, _wallType);
            } finally {
                _typeFilling = false;
            }
            ShowWallTypeValues(fam);
            LockWallTypeFields();
        }

        /// <summary>Đổ giá trị loại vào panel thông số. Có gán giá trị mặc định, không khóa ô.</summary>
        void ShowWallTypeValues(string fam) {
            // With no type for the family the fields keep the values FillWall put there.
            var t = TypeOf(_wallType, fam);
            if (t == null) {
                return;
            }
            // The previous flag value is restored rather than cleared, so a caller that already
            // holds _filling keeps it.
            var was = _filling;
            _filling = true;
            try {
                // Any family other than FSheet and FPw falls into the diaphragm branch; missing
                // string values default to "SP-III", "spun" and "cws".
                if (fam == FSheet) {
                    CbbWallSheet.SelectedValue = t.Value(FSheet) as string ?? "SP-III";
                } else if (fam == FPw) {
                    CbbWallPwKind.SelectedValue = t.Value("pwKind") as string ?? "spun";
                    TxtWallPwD.Text = MmText(t.Num("pwD"));
                    // A type without a numeric pwSeg shows an empty box instead of 0.
                    TxtWallPwSeg.Text = t.Num("pwSeg") is double seg ? NumShort(seg) : "";
                    // "is not false" treats a missing or null value as on; only an explicit false
                    // unchecks the box.
                    ChkWallPwCap.IsChecked = t.Value("pwCap") is not false;
                    TxtWallPwCapB.Text = MmText(t.Num("pwCapB"));
                    TxtWallPwCapH.Text = MmText(t.Num("pwCapH"));
                } else {
                    TxtWallDwGrab.Text = t.Num("dwGrab") is double grab ? NumShort(grab) : "";
                    TxtWallDwT.Text = MmText(t.Num("dwT"));
                    CbbWallDwJoint.SelectedValue = t.Value("dwJoint") as string ?? "cws";
                    ChkWallDwGuide.IsChecked = t.Value("dwGuide") is not false;
                    TxtWallDwGuideH.Text = t.Num("dwGuideH") is double gh ? NumShort(gh) : "";
                    TxtWallDwGuideB.Text = t.Num("dwGuideB") is double gb ? NumShort(gb) : "";
                }
            } finally {
                _filling = was;
            }
            // The note reads TxtWallDwGrab, so it is recomputed after the grab value changes.
            if (fam == FDw) {
                UpdateWallDwNote();
            }
        }

        /// <summary>Khóa các ô thông số do loại quản lý.</summary>
        void LockWallTypeFields() {
            // Every type-managed field is disabled whatever the family; gap, row, length and depth
            // fields are not listed and stay editable.
            CbbWallSheet.IsEnabled = false;
            CbbWallPwKind.IsEnabled = TxtWallPwD.IsEnabled = TxtWallPwSeg.IsEnabled = false;
            ChkWallPwCap.IsEnabled = TxtWallPwCapB.IsEnabled = TxtWallPwCapH.IsEnabled = false;
            TxtWallDwGrab.IsEnabled = TxtWallDwT.IsEnabled = CbbWallDwJoint.IsEnabled = false;
            ChkWallDwGuide.IsEnabled = TxtWallDwGuideH.IsEnabled = TxtWallDwGuideB.IsEnabled = false;
        }

        void CbbWallType_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            // _wallFam is null when no wall is selected, so there is no family to store a choice
            // under.
            if (_typeFilling || _filling || _wallFam == null) {
                return;
            }
            if (CbbWallType.SelectedValue is not string id) {
                return;
            }
            // Only the cache changes here; the wall itself changes later, when BeginWallTypes runs
            // on Apply.
            _wallType[_wallFam] = id;
            UpdateWallTypeUi();
        }

        /// <summary>Mở Properties của loại đang chọn cho tuyến; nếu loại khác loại của tuyến
        /// thì nhắc bấm Áp dụng.</summary>
        void BtnWallType_Click(object sender, RoutedEventArgs e) {
            var row = SelectedWall;
            if (row == null) {
                Status("Chọn 1 tuyến trong bảng.", true);
                return;
            }
            var fam = WallFamily(WallKindKey);
            // The dialog opens on the cached id for this family, or null if there is none; a null
            // result is treated as no choice.
            var id = TypePropertiesWIN.ShowFor(this, fam, _wallType.TryGetValue(fam, out var cur) ? cur : null, null);
            // The signature cache is cleared on every return, including a null result.
            _typeSig.Clear();
            if (id != null) {
                _wallType[fam] = id;
            }
            UpdateWallTypeUi();
            if (id == null) {
                return;
            }
            // The document's copy of the wall is compared, not the row's. If its type id differs,
            // the user still has to press Apply. If the wall or type is missing, the generic saved
            // message is shown.
            var w = TerrainService.Instance.Doc.Walls.FirstOrDefault(x => x.Id == row.Wall.Id);
            var t = TypeService.Instance.Get(id);
            if (w != null && t != null && TypeCore.GetTypeId(w, fam) != id) {
                Status($"Bấm Áp dụng để gán loại \"{t.Name}\" cho tuyến \"{w.Name}\".", false);
                return;
            }
            Status("Đã ghi loại. Mọi đối tượng cùng loại đã đổi theo.", false);
        }

        /// <summary>Gán loại đang chọn vào tường; trả về Id, trạng thái loại trước đó và nhãn thao tác.</summary>
        (string Id, GalvoFen.Types.HostTypeState Before, string Label)? BeginWallTypes(TerrainWall w, string kind) {
            // A cache loaded for a different wall yields null, so a stale choice is never written
            // into this wall.
            if (_wallTypeFor != w.Id) {
                return null;
            }
            var doc = TerrainService.Instance.Doc;
            var live = doc.Walls.FirstOrDefault(x => x.Id == w.Id);
            if (live == null) {
                return null;
            }
            var fam = WallFamily(kind);
            var f = RetainingFamilies.Get(fam);
            var t = TypeOf(_wallType, fam);
            string gan = null;
            // A cached type from a different family is ignored and the wall is left as it is.
            if (t != null && t.Family == fam) {
                // The wall is rewritten when its id differs or its values no longer match the
                // type; otherwise it stays untouched.
                if (TypeCore.GetTypeId(w, fam) != t.Id || !TypeCore.Matches(w, f, t)) {
                    TypeCore.ApplyTo(w, f, t);
                    TypeCore.SetTypeId(w, fam, t.Id);
                    // The type is named in the label only when the document wall had a different
                    // id. Example: the document has type A and the cache has B, so the label names
                    // B. If the document already has B and only the values drifted, the generic
                    // label is used.
                    if (TypeCore.GetTypeId(live, fam) != t.Id) {
                        gan = t.Name;
                    }
                }
            }
            var ten = gan != null ? $"Gán loại \"{gan}\" cho tuyến \"{w.Name}\"" : $"Gán loại cho tuyến \"{w.Name}\"";
            // The Before state is read from the document's wall, live, not from w.
            return (w.Id, TypeCore.StateOf(live), ten);
        }

        #endregion

        #region Tường chắn

        void InitWalls() {
            // Both service handlers are removed on Closed, so events stop reaching the closed
            // window.
            GridWalls.ItemsSource = _wallRows;
            PlanViewService.WallSketchChanged += OnWallSketchChanged;
            Closed += (_, _) => PlanViewService.WallSketchChanged -= OnWallSketchChanged;
            PlanViewService.ShoreDesignChanged += OnShoreDesignChanged;
            Closed += (_, _) => PlanViewService.ShoreDesignChanged -= OnShoreDesignChanged;
        }

        TerrainWallRow SelectedWall => GridWalls.SelectedItem as TerrainWallRow;

        /// <summary>Nạp lại bảng theo tài liệu, giữ bản đang hiện. Kết quả dựng, nếu có, gắn vào.</summary>
        void ReloadWalls(TerrainDoc doc, string selectId) {
            // An explicit selectId wins; otherwise the current selection's id is kept across the
            // reload.
            var keep = selectId ?? SelectedWall?.Wall.Id;
            var result = TerrainService.Instance.LastBuild;
            // The flag keeps selection changes caused by clearing the collection from running
            // FillWall on half-built rows.
            _filling = true;
            _wallRows.Clear();
            foreach (var w in doc.Walls) {
                var row = new TerrainWallRow(w);
                // Build data is matched by wall id; the row gets null when there is no build or
                // the wall was not in it.
                row.Apply(result?.Walls.FirstOrDefault(q => q.Id == w.Id));
                _wallRows.Add(row);
            }
            _filling = false;
            // When the kept id is gone the first row is used; with no walls sel is null and
            // FillWall disables the panel.
            var sel = _wallRows.FirstOrDefault(r => r.Wall.Id == keep) ?? _wallRows.FirstOrDefault();
            GridWalls.SelectedItem = sel;
            if (sel != null) {
                GridWalls.ScrollIntoView(sel);
            }
            // The explicit call refreshes the panel even when setting SelectedItem raises no
            // change, e.g. null stays null.
            FillWall(sel);
        }

        /// <summary>Làm mới cột Khớp sau khi dựng lại, giữ nguyên tài liệu.</summary>
        void ApplyWallBuild(TerrainBuildResult r) {
            foreach (var row in _wallRows) {
                // Rows keep their wall objects; only the build data shown in them is replaced.
                row.Apply(r.Walls.FirstOrDefault(w => w.Id == row.Wall.Id));
            }
            UpdateWallInfo();
        }

        void GridWalls_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (_filling) {
                return;
            }
            FillWall(SelectedWall);
        }

        void FillWall(TerrainWallRow row) {
            _filling = true;
            try {
                // A null row disables the panel and fills every field with its default.
                PanelWall.IsEnabled = row != null;
                var w = row?.Wall;
                TxtWallName.Text = w?.Name ?? "";
                CbbWallKind.SelectedValue = w?.Kind ?? "larsen";
                ChkWallFlip.IsChecked = w?.Flip == true;
                CbbWallSheet.SelectedValue = w?.Sheet ?? "SP-III";
                TxtWallSheetLen.Text = NumShort(w?.SheetLen ?? 0);
                TxtWallSheetUp.Text = NumShort(w?.SheetUp ?? 0);
                // Any back value other than "in", including null, maps to the empty choice.
                CbbWallBack.SelectedValue = w?.SheetBack == "in" ? "in" : "";
                CbbWallPwKind.SelectedValue = w?.PwKind ?? "spun";
                TxtWallPwD.Text = MmText(w?.PwD);
                TxtWallPwGap.Text = MmText(w?.PwGap);
                TxtWallPwRow.Text = MmText(w?.PwRow);
                TxtWallPwLen.Text = NumShort(w?.PwLen ?? 0);
                TxtWallPwSeg.Text = NumShort(w?.PwSeg ?? 0);
                ChkWallPwCap.IsChecked = w?.PwCap != false;
                TxtWallPwCapB.Text = MmText(w?.PwCapB);
                TxtWallPwCapH.Text = MmText(w?.PwCapH);
                TxtWallDwGrab.Text = NumShort(w?.DwGrab ?? 0);
                TxtWallDwT.Text = MmText(w?.DwT ?? 0);
                TxtWallDwDepth.Text = NumShort(w?.DwDepth ?? 0);
                // Only 3 maps to "3"; any other count, including null, shows "2".
                CbbWallDwBites.SelectedValue = w?.DwBites == 3 ? "3" : "2";
                TxtWallDwLen.Text = NumShort(w?.DwLen ?? 0);
                TxtWallDwArm.Text = NumShort(w?.DwArm ?? 0);
                TxtWallDwMax.Text = NumShort(w?.DwMax ?? 0);
                CbbWallDwJoint.SelectedValue = w?.DwJoint ?? "cws";
                CbbWallDwOrder.SelectedValue = w?.DwOrder ?? "alt";
                TxtWallDwLead.Text = w?.DwLead?.ToString(CoordText.Vn) ?? "";
                TxtWallDwSeq.Text = w?.DwSeq ?? "";
                TxtWallDwStart.Text = w?.DwStart?.ToString(CoordText.Vn) ?? "";
                ChkWallDwRev.IsChecked = w?.DwRev == true;
                TxtWallDwRigs.Text = w?.DwRigs?.ToString(CoordText.Vn) ?? "";
                ChkWallDwGuide.IsChecked = w?.DwGuide != false;
                TxtWallDwGuideH.Text = NumShort(w?.DwGuideH ?? 0);
                TxtWallDwGuideB.Text = NumShort(w?.DwGuideB ?? 0);
                // A task link is built only when its reference is present; otherwise the box shows
                // the "not attached" text.
                _wallTaskIn = w?.SheetTaskRef != null
                    ? new TaskLink(w.SheetTaskRef, w.SheetTaskName, w.SheetStart, w.SheetFinish)
                    : null;
                _wallTaskOut = w?.SheetOutRef != null
                    ? new TaskLink(w.SheetOutRef, w.SheetOutName, w.SheetOutStart, w.SheetOutFinish)
                    : null;
                var by = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<SiteTaskRow>>();
                ShowTask(TxtWallTaskIn, BtnWallTaskInOff, _wallTaskIn, "Không gắn: hiện đủ từ đầu", by);
                ShowTask(TxtWallTaskOut, BtnWallTaskOutOff, _wallTaskOut, "Không gắn: không nhổ, phá", by);
                // The type cache is reloaded on each fill, so combo choices that were never
                // applied are discarded on reselect.
                FillWallTypes(w);
            } finally {
                _filling = false;
            }
            // This runs after the guard is released; UpdateWallTypeUi sets _typeFilling itself
            // while it refills the type combo.
            UpdateTwUi();
            UpdateWallInfo();
        }

        /// <summary>
        /// With nothing selected in the kind combo, the kind is "larsen".
        /// </summary>
        string WallKindKey => CbbWallKind.SelectedValue as string ?? "larsen";

        void WallUi_Changed(object sender, RoutedEventArgs e) {
            if (_filling) {
                return;
            }
            UpdateTwUi();
        }

        /// <summary>Chỉ hiện đúng panel của loại đang chọn; tường trong đất không có việc nhổ, phá.</summary>
        void UpdateTwUi() {
            var k = WallKindKey;
            // Example: "larsenC" shows the sheet panel and enables the back combo. "pwDouble"
            // shows the pile panel with row spacing enabled. FDw shows the diaphragm panels and
            // hides the pull-out task. Any other kind shows the pile panel.
            bool sheet = k == "larsen" || k == "larsenC";
            bool dw = k == FDw;
            PanelWallSheet.Visibility = sheet ? Visibility.Visible : Visibility.Collapsed;
            PanelWallPw.Visibility = sheet || dw ? Visibility.Collapsed : Visibility.Visible;
            PanelWallDw.Visibility = PanelWallDwGuide.Visibility = dw ? Visibility.Visible : Visibility.Collapsed;
            LblWallTaskOut.Visibility = TxtWallTaskOut.Visibility = BtnWallTaskOut.Visibility = BtnWallTaskOutOff.Visibility = dw ? Visibility.Collapsed : Visibility.Visible;
            CbbWallBack.IsEnabled = k == "larsenC";
            TxtWallPwRow.IsEnabled = k == "pwDouble";
            var capOn = ChkWallPwCap.IsChecked != false;
            TxtWallPwCapB.IsEnabled = TxtWallPwCapH.IsEnabled = capOn;
            var order = CbbWallDwOrder.SelectedValue as string ?? "alt";
            TxtWallDwLead.IsEnabled = order == "alt";
            TxtWallDwSeq.IsEnabled = order == "custom";
            var gOn = ChkWallDwGuide.IsChecked != false;
            TxtWallDwGuideH.IsEnabled = TxtWallDwGuideB.IsEnabled = gOn;
            UpdateWallDwNote();
            // This must stay last, because it re-disables the type-managed fields that the cap and
            // guide checkboxes re-enabled above.
            UpdateWallTypeUi();
        }

        void WallDwUi_TextChanged(object sender, TextChangedEventArgs e) {
            // Text changes are ignored before the window has loaded, as well as during
            // programmatic fills.
            if (_filling || !IsLoaded) {
                return;
            }
            UpdateWallDwNote();
        }

        void WallDwUi_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (_filling) {
                return;
            }
            UpdateTwUi();
        }

        /// <summary>Ghi chú chiều dài panel và số lần gầu; không nhập chiều dài thì ước tính
        /// từ số gầu và miệng gầu.</summary>
        void UpdateWallDwNote() {
            // A missing, invalid or non-positive grab falls back to 2.8, so the division below
            // never divides by zero. Example: empty length, bites "3", grab 2.8 gives len 2.5 ×
            // 2.8 = 7.0 and 2.5 grabs. A typed length of 5.6 gives 2.0 grabs.
            var grab = CoordText.TryNum(TxtWallDwGrab.Text, out var g) && g > 0 ? g : 2.8;
            var manual = CoordText.TryNum(TxtWallDwLen.Text, out var L) && L > 0;
            var len = manual ? L : (CbbWallDwBites.SelectedValue as string == "3" ? 2.5 : 2.0) * grab;
            TxtWallDwNote.Text = $"panel {CoordText.F(len, 2)} m bằng {CoordText.F(len / grab, 2)} lần gầu";
        }

        #endregion
    }
}
