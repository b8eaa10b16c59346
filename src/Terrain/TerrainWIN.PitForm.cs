/*
 * Keeps the pit editor panel of the terrain window in step with the selected pit. FillPit copies
 * one pit's values into the controls while _filling is set, so the change handlers return early.
 * It then clears _filling and rebuilds the dependent state once. The wall, pile-wall and
 * diaphragm-wall handlers turn fields on or off and refresh the summary notes. FillEdges builds
 * one row per polygon edge and subscribes to its changes, and UpdateEdgesNote totals those rows by
 * wall kind. MmText and OptNum convert and check optional numeric inputs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GalvoFen.Anim4D;
using GalvoFen.Coord;

namespace GalvoFen.Terrain
{
    public partial class TerrainWIN : Window
    {
        void FillPit(TerrainPitRow row)
        {
            // While this is set, the change handlers return at once, so setting controls one by
            // one does not trigger partial updates.
            _filling = true;
            // A null row disables the panel, and every field below falls back to blank or its
            // default value.
            PanelPit.IsEnabled = row != null;
            var p = row?.Pit;
            var ramp = p != null && p.IsRamp;
            var str = p != null && p.IsStruct;
            // Ramps swap the pit fields for the ramp panel, and struct pits lock the bottom level
            // and offer reselection instead of editing.
            PanelPitFields.Visibility = ramp ? Visibility.Collapsed : Visibility.Visible;
            PanelRamp.Visibility = ramp ? Visibility.Visible : Visibility.Collapsed;
            BtnRedraw.Visibility = ramp || str ? Visibility.Collapsed : Visibility.Visible;
            BtnPitEdit.Visibility = str ? Visibility.Collapsed : Visibility.Visible;
            BtnPitResel.Visibility = str ? Visibility.Visible : Visibility.Collapsed;
            TxtBottom.IsReadOnly = str;
            TxtBottom.ToolTip = str ? "Đáy thấp nhất; mỗi mảnh đáy lấy theo đáy cấu kiện của nó" : null;
            BtnRamp.Visibility = ramp ? Visibility.Collapsed : Visibility.Visible;
            TxtPitName.Text = p?.Name ?? "";
            CbbWall.SelectedValue = p?.Wall ?? "auto";
            TxtM.Text = p != null ? NumShort(p.M) : "";
            TxtBottom.Text = p != null ? CoordText.F(p.Bottom, 3) : "";
            TxtStages.Text = p != null ? string.Join("; ", p.Stages.Select(s => NumShort(s))) : "";
            TxtEmbed.Text = p?.Embed is double embed ? NumShort(embed) : "";
            CbbSheet.SelectedValue = p?.Sheet ?? "SP-III";
            TxtSheetLen.Text = p?.SheetLen is double sheetLen ? NumShort(sheetLen) : "";
            TxtSheetUp.Text = p?.SheetUp is double sheetUp ? NumShort(sheetUp) : "";
            // The box is checked unless SheetLod is exactly "low", so a missing pit also leaves it
            // checked.
            ChkSheetLod.IsChecked = p?.SheetLod != "low";
            // The value is empty unless SheetMode is "contact". In that case SheetBack "in" gives
            // "in" and any other value gives "out".
            CbbSheetMode.SelectedValue = p?.SheetMode == "contact" ? p.SheetBack == "in" ? "in" : "out" : "";
            FillEdges(p);
            CbbPwKind.SelectedValue = p?.PwKind ?? "spun";
            CbbPwLayout.SelectedValue = p?.PwLayout ?? "contig";
            TxtPwD.Text = MmText(p?.PwD);
            TxtPwGap.Text = MmText(p?.PwGap);
            TxtPwRow.Text = MmText(p?.PwRow);
            TxtPwLen.Text = p?.PwLen is double pwLen ? NumShort(pwLen) : "";
            TxtPwSeg.Text = p?.PwSeg is double pwSeg ? NumShort(pwSeg) : "";
            // The box is checked when PwCap is null or true; only an explicit false clears it.
            ChkPwCap.IsChecked = p == null || p.PwCap != false;
            TxtPwCapB.Text = MmText(p?.PwCapB);
            TxtPwCapH.Text = MmText(p?.PwCapH);
            TxtDwGrab.Text = p?.DwGrab is double grab ? NumShort(grab) : "";
            TxtDwT.Text = p?.DwT is double dwT ? NumShort(dwT) : "";
            // Only a stored 3 selects "3"; null or any other count shows "2".
            CbbDwBites.SelectedValue = p?.DwBites == 3 ? "3" : "2";
            TxtDwLen.Text = p?.DwLen is double dwLen ? NumShort(dwLen) : "";
            TxtDwArm.Text = p?.DwArm is double dwArm ? NumShort(dwArm) : "";
            TxtDwMax.Text = p?.DwMax is double dwMax ? NumShort(dwMax) : "";
            CbbDwOrder.SelectedValue = p?.DwOrder ?? "alt";
            TxtDwLead.Text = p?.DwLead is int lead ? lead.ToString(CoordText.Vn) : "";
            TxtDwStart.Text = p?.DwStart is int start ? start.ToString(CoordText.Vn) : "";
            ChkDwRev.IsChecked = p != null && p.DwRev == true;
            TxtDwSeq.Text = p?.DwSeq ?? "";
            CbbDwJoint.SelectedValue = p?.DwJoint ?? "cws";
            TxtDwRigs.Text = p?.DwRigs is int rigs ? rigs.ToString(CoordText.Vn) : "";
            ChkDwGuide.IsChecked = p == null || p.DwGuide != false;
            TxtDwGuideH.Text = p?.DwGuideH is double guideH ? NumShort(guideH) : "";
            TxtDwGuideB.Text = p?.DwGuideB is double guideB ? NumShort(guideB) : "";
            TxtFillLevel.Text = p?.FillLevel is double fillLevel ? CoordText.F(fillLevel, 3) : "";
            CbbFillK.SelectedValue = TerrainUi.NearestK(p?.FillK ?? 0.95);
            // The snapped K is kept in _fillKShown so the default coefficient below matches the K
            // the combo shows, not the raw stored value.
            _fillKShown = TerrainUi.NearestK(p?.FillK ?? 0.95);
            // A stored FillCoef wins; otherwise the coefficient is derived from the shown K.
            TxtFillCoef.Text = p == null ? "" : CoefText(p.FillCoef ?? TerrainSoils.CoefOf(_fillKShown));
            TxtFillStruct.Text = p != null && p.FillStruct > 0 ? CoordText.F(p.FillStruct, 2) : "";
            TxtRampWidth.Text = p?.Ramp != null ? NumShort(p.Ramp.Width) : "";
            // Slope is stored as a fraction and shown as a percent: 0.125 becomes 12.5.
            TxtRampSlope.Text = p?.Ramp != null ? NumShort(Math.Round(p.Ramp.Slope * 100, 2)) : "";
            _pitTask = p?.TaskRef != null ? new TaskLink(p.TaskRef, p.TaskName, p.TaskStart, p.TaskFinish) : null;
            _fillTask = p?.FillTaskRef != null ? new TaskLink(p.FillTaskRef, p.FillTaskName, p.FillStart, p.FillFinish) : null;
            // Both ShowTask calls share this one dictionary.
            var tasks = new Dictionary<string, List<SiteTaskRow>>();
            ShowTask(TxtPitTask, BtnPitTaskOff, _pitTask, "Chưa gắn: luôn hiện đủ hố", tasks);
            ShowTask(TxtFillTask, BtnFillTaskOff, _fillTask, p == null || !p.FillLevel.HasValue ? "Nhập cao độ lấp trước" : "Chưa gắn: theo ô Hiện đất lấp", tasks);
            // The fill-task button is enabled when a fill level exists or a fill task is already
            // linked.
            BtnFillTask.IsEnabled = (p != null && p.FillLevel.HasValue) || _fillTask != null;
            FillPitTypes(p);
            // _filling is cleared before these calls so their own work is not skipped.
            _filling = false;
            UpdateWallUi();
            UpdateBottomGeo();
            UpdatePitInfo();
        }
        void CbbWall_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_filling)
            {
                return;
            }
            UpdateWallUi();
            UpdateEdgesNote();
        }
        /// <summary>
        /// Nothing selected counts as "auto".
        /// </summary>
        string WallKey { get { return CbbWall.SelectedValue as string ?? "auto"; } }
        void PwUi_Changed(object sender, RoutedEventArgs e)
        {
            if (_filling)
            {
                return;
            }
            UpdatePwUi();
            UpdateEdgesNote();
        }
        void UpdatePwUi()
        {
            // Row spacing applies only to the double layout. Segment length applies only to the
            // spun kind, which is also assumed when nothing is selected.
            TxtPwRow.IsEnabled = (CbbPwLayout.SelectedValue as string) == "double";
            TxtPwSeg.IsEnabled = (CbbPwKind.SelectedValue as string ?? "spun") == "spun";
            // An indeterminate state counts as on, because only an explicit false disables the cap
            // sizes.
            bool on = ChkPwCap.IsChecked != false;
            TxtPwCapH.IsEnabled = TxtPwCapB.IsEnabled = on;
            LockPitTypeFields();
        }
        void CbbDwUi_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_filling)
            {
                return;
            }
            UpdateDwUi();
        }
        void DwUi_TextChanged(object sender, TextChangedEventArgs e)
        {
            // This also waits until the window has loaded, so text set during initialization does
            // not run the update.
            if (_filling || !IsLoaded) return;
            UpdateDwUi();
        }
        void ChkDwGuide_Click(object sender, RoutedEventArgs e)
        {
            if (_filling)
            {
                return;
            }
            UpdateDwUi();
        }
        void UpdateDwUi()
        {
            var order = CbbDwOrder.SelectedValue as string ?? "alt";
            TxtDwLead.IsEnabled = order == "alt";
            TxtDwSeq.IsEnabled = order == "custom";
            var guide = ChkDwGuide.IsChecked == true;
            TxtDwGuideB.IsEnabled = TxtDwGuideH.IsEnabled = guide;
            // The wall thickness defaults to 0.8 when missing or not positive. The guide's inner
            // width adds 0.05, so 0.8 shows "0.85 m".
            var t = CoordText.TryNum(TxtDwT.Text, out var f) && f > 0 ? f : 0.8;
            TxtDwGuideNote.Text = guide ? "rộng trong " + CoordText.F(t + 0.05, 2) + " m" +
                (WallKey == "diaphragm" && SelectedPit?.Info?.Dw is TerrainDiaphragmInfo ss && ss.Guide ? ", bê tông " + CoordText.F(ss.GuideV, 1) + " m³" : "") : "";
            // Panel length defaults to 2.0 grab widths, or 2.5 for three bites. With a 2.8 m grab
            // and 3 bites that gives 7.00 m, or 2.50 grabs.
            var grab = CoordText.TryNum(TxtDwGrab.Text, out var r) && r > 0 ? r : 2.8;
            var len = CoordText.TryNum(TxtDwLen.Text, out var l) && l > 0 ? l : (CbbDwBites.SelectedValue as string == "3" ? 2.5 : 2.0) * grab;
            var info = SelectedPit?.Info?.Dw;
            // The live panel count and volume are added only for a diaphragm wall with N > 0, and
            // the rig count only when it is above one.
            TxtDwNote.Text = "panel " + CoordText.F(len, 2) + " m bằng " +
                CoordText.F(len / grab, 2) + " lần gầu" + (WallKey == "diaphragm" && info is TerrainDiaphragmInfo d && d.N > 0
                    ? "; đang dựng " + d.N.ToString("#,0", CoordText.Vn) + " panel, " + CoordText.F(d.V, 1) + " m³" + (d.Rigs > 1 ? ", " + d.Rigs + " máy" : "") : "");
            LockPitTypeFields();
        }
        void FillEdges(TerrainPit p)
        {
            // The grid is bound to the shared collection once, and later calls refill the same
            // collection.
            if (GridPitEdges.ItemsSource == null)
            {
                GridPitEdges.ItemsSource = _edges;
            }
            // Handlers are removed before the clear, so discarded rows no longer update the UI.
            foreach (var r in _edges)
            {
                r.PropertyChanged -= EdgeRow_Changed;
            }
            _edges.Clear();
            _edgesFor = null;
            // Struct pits, ramps and polygons with fewer than three vertices get no edge rows, and
            // the note is cleared.
            if (p == null || p.IsStruct || p.IsRamp || p.Poly.Count < 3)
            {
                TxtPitEdgesNote.Text = "";
                return;
            }
            int n = p.Poly.Count;
            for (int i = 0; i < n; i++)
            {
                var a = p.Poly[i];
                // The modulo closes the polygon: the last edge runs from vertex n-1 back to vertex
                // 0, so a four-vertex outline gives four edges.
                var b = p.Poly[(i + 1) % n];
                // Length is the plan distance over x and y. The per-edge wall is taken by index
                // and is null when EdgeWalls is missing or shorter.
                var row = new TerrainEdgeRow(i + 1, Math.Sqrt(Math.Pow(b[0] - a[0], 2) + Math.Pow(b[1] - a[1], 2)),
                    p.EdgeWalls != null && i < p.EdgeWalls.Count ? p.EdgeWalls[i] : null);
                row.PropertyChanged += EdgeRow_Changed;
                _edges.Add(row);
            }
            // _edgesFor holds the pit id only once rows exist; it stays null when the pit has no
            // edges.
            _edgesFor = p.Id;
            UpdateEdgesNote();
        }
        void EdgeRow_Changed(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (_filling)
            {
                return;
            }
            UpdateWallUi();
            UpdateEdgesNote();
        }
        /// <summary>Gộp riêng theo chế độ trên từng cạnh đang cho.</summary>
        void UpdateEdgesNote()
        {
            var wall = WallKey;
            var mode = CbbSheetMode.SelectedValue as string ?? "";
            // The default kind comes from the pit's wall type: Larsen with a contact mode gives
            // "larsenC", and pile walls split by layout. Any other wall type gives "", so edges
            // without their own kind are left out of the note.
            var baseKind = wall == "larsen" ? mode.Length > 0 ? "larsenC" : "larsen"
                : wall == "pilewall" ? (CbbPwLayout.SelectedValue as string ?? "contig") == "spaced" ? "pwSpaced"
                : (CbbPwLayout.SelectedValue as string ?? "contig") == "double" ? "pwDouble" : "pwContig" : "";
            // An edge's own Kind overrides the default. For example, one edge set to another kind
            // on a contiguous pile wall yields two groups, each with its count and summed length.
            var groups = _edges.GroupBy(r => r.Kind.Length > 0 ? r.Kind : baseKind)
                .Where(g => g.Key.Length > 0)
                .Select(g => (TerrainSoils.EdgeWallKinds.TryGetValue(g.Key, out var name2) ? name2 : g.Key)
                    + " " + g.Count() + " cạnh, " + CoordText.F(g.Sum(r => r.Len), 1) + " m");
            TxtPitEdgesNote.Text = string.Join("; ", groups);
        }
        static string MmText(double? m)
        {
            // Metres become millimetres rounded to 0.1, so 0.6 shows as 600.
            return m.HasValue ? NumShort(Math.Round(m.Value * 1000, 1)) : "";
        }
        // Ô lưu trống thì nhận mặc định; khác trống thì đúng cả khoảng cho phép.
        bool OptNum(TextBox tb, string what, double lo, double hi, string unit, double k, out double? v)
        {
            // A null result with true means the field was left blank and the default applies.
            v = null;
            if (string.IsNullOrWhiteSpace(tb.Text))
            {
                return true;
            }
            double d;
            // False means Num rejected the text, and v stays null.
            if (!Num(tb, out d, what, false))
            {
                return false;
            }
            // The 1e-9 tolerance lets values exactly at a bound pass despite floating-point
            // rounding.
            if (d < lo - 1e-9 || d > hi + 1e-9)
            {
                // The message capitalizes the first letter of what, so what must be non-empty.
                Status(char.ToUpper(what[0]) + what.Substring(1) + " từ " + NumShort(lo) + " đến " + NumShort(hi) + " " + unit + " (để trống: mặc định).", true);
                tb.Focus();
                tb.SelectAll();
                return false;
            }
            // The range is checked in entered units before scaling by k. With k = 0.001, an entry
            // of 600 is stored as 0.6.
            v = d * k;
            return true;
        }
    }
}
