/*
 * Keeps the terrain window's controls in step with the terrain document held by TerrainService,
 * and sends edits back through Commit. Project and coordinate-system callbacks are queued on the
 * dispatcher and ignored once the window is closed. FillAll repopulates every panel from the
 * current document, and OnBuilt feeds build results from the 3D view into the pit, area, shore,
 * dig and wall rows. A survey import is read off the UI thread and kept pending in the import
 * panel, with guessed columns, surface, unit and coordinate system, until it is applied. The
 * _filling flag brackets programmatic control updates so that handlers such as ApplyView do
 * nothing while it is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using WpfWindow = System.Windows.Window;
using WpfColor = System.Windows.Media.Color;
using WpfBrushes = System.Windows.Media.Brushes;
using GalvoFen.Anim4D;
using GalvoFen.Coord;

namespace GalvoFen.Terrain;

/// <summary>Cửa sổ Địa hình.</summary>
public partial class TerrainWIN : WpfWindow
{
    // ---- Phím ----

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter pressed on a combo box item, or while a drop-down is open, is left to the combo
        // box to pick an item, so it neither cancels drawing nor closes the window.
        if (Keyboard.FocusedElement is ComboBoxItem ||
            Keyboard.FocusedElement is ComboBox cb && cb.IsDropDownOpen)
            return;
        if (e.Key == Key.Enter)
        {
            // Marked handled so the focused control does not also receive this Enter.
            e.Handled = true;
            // While a draw is running (_drawTag set), Enter cancels it through the bridge without
            // awaiting; otherwise Enter closes the window.
            if (_drawTag != null) _ = TerrainBridge.CancelDrawAsync();
            else Close();
        }
    }

    // ---- Đồng bộ sống theo dự án / hệ toạ độ ----

    private void OnProjectChanged()
    {
        if (_closed) return;
        // BeginInvoke defers the work to the window's dispatcher, so _closed is checked again when
        // it runs, because the window may close in between.
        Dispatcher.BeginInvoke(new Action(async () =>
        {
            if (_closed) return;
            // With no open scene database there is nothing to show, so the window closes itself.
            if (AnimSceneStore.TryGetDb() == null) { Close(); return; }
            // The draw tag and any pending import belong to the previous project and are dropped
            // before refilling with no pit preselected.
            _drawTag = null;
            ClearImport();
            FillAll(null);
            await RefreshModelExtentAsync();
        }));
    }

    /// <summary>
    /// A coordinate-system change only alters the national-coordinate hints beside the level,
    /// bottom and grade fields and the import preview, so only those are recomputed.
    /// </summary>
    private void OnCoordChanged()
    {
        if (_closed) return;
        Dispatcher.BeginInvoke(() =>
        {
            if (_closed) return;
            UpdateLevelGeo();
            UpdateBottomGeo();
            UpdateGradeGeo();
            UpdateImportPreview();
        });
    }

    /// <summary>Hệ toạ độ dự án hiện tại.</summary>
    private static CoordGeo Geo => CoordFrameService.Instance.Doc.Geo;

    // ---- Đổ dữ liệu ----

    private void FillAll(string? selectPitId)
    {
        // Only the pit list gets selectPitId; holes, areas and walls are reloaded with null, which
        // passes no selection to them.
        var doc = TerrainService.Instance.Doc;
        FillView(doc);
        FillGround(doc);
        FillLayers(doc);
        FillHoles(doc, null);
        ReloadPits(doc, selectPitId);
        ReloadAreas(doc, null);
        ReloadWalls(doc, null);
        ShowBuild(TerrainService.Instance.LastBuild);

        _volDirty = true; // khối thay đổi → khung khối phải đem tính lại
        // Cached volumes and their texts are cleared so stale figures are not shown before
        // CalcVolumesAsync runs again.
        _vols.Clear();
        TxtVolInfo.Text = "";
        TxtVolSummary.Text = "";
    }

    private void FillView(TerrainDoc doc)
    {
        // Set so that writing the check boxes and text boxes does not trigger ApplyView and commit
        // the same values back.
        _filling = true;
        ChkVisible.IsChecked = doc.Visible;
        // Opacity is stored as a fraction and shown as a rounded percent, e.g. 0.35 → "35".
        TxtOpacity.Text = Math.Round(doc.Opacity * 100).ToString(CoordText.Vn);
        TxtContour.Text = NumShort(doc.Contour);
        ChkBlock.IsChecked = doc.Block;
        ChkFill.IsChecked = doc.ShowFill;
        _filling = false;
    }

    private void FillGround(TerrainDoc doc)
    {
        _filling = true;
        var g = doc.Ground;
        // A ground source of "points" selects the points option; any other source, or no ground at
        // all, selects the plane option.
        RdPoints.IsChecked = g?.Source == "points";
        RdPlane.IsChecked = !RdPoints.IsChecked;
        // With no ground the level box shows 0.
        TxtLevel.Text = NumShort(g?.Level ?? 0);
        var ex = doc.Extent;
        // The extent boxes stay empty when the document has no extent.
        TxtX0.Text = ex != null ? CoordText.F(ex.X0, 2) : "";
        TxtX1.Text = ex != null ? CoordText.F(ex.X1, 2) : "";
        TxtY0.Text = ex != null ? CoordText.F(ex.Y0, 2) : "";
        TxtY1.Text = ex != null ? CoordText.F(ex.Y1, 2) : "";
        TxtBase.Text = NumShort(doc.BaseDepth);
        _filling = false;
        UpdatePointsText();
        UpdateLevelGeo();
    }

    private void UpdatePointsText()
    {
        // A pending import that is not yet applied is shown instead of the stored ground and is
        // labelled as not applied; "file" is used when it has no name.
        if (_pendingPts != null)
        {
            TxtPoints.Text = CoordText.F(_pendingPts.Count, 0) + " điểm từ " +
                (_pendingName.Length > 0 ? _pendingName : "file") + " (chưa áp dụng)";
            return;
        }
        var g = TerrainService.Instance.Doc.Ground;
        // A Cs value of "project" is labelled project coordinates; any other value is labelled
        // national coordinates.
        TxtPoints.Text = g != null && g.Points.Count > 0
            ? CoordText.F(g.Points.Count, 0) + " điểm" + (string.IsNullOrEmpty(g.File) ? "" : ", " + g.File) +
              (g.Cs == "project" ? " (toạ độ dự án)" : " (toạ độ quốc gia)")
            : "Chưa có điểm khảo sát.";
    }

    private void UpdateLevelGeo()
    {
        var geo = Geo;
        // National elevation is the frame height plus the entered level, e.g. H 12.5 and level 3 →
        // 15.500; the hint is blank with no frame or non-numeric text.
        TxtLevelGeo.Text = geo != null && CoordText.TryNum(TxtLevel.Text, out double z)
            ? "cao độ quốc gia " + CoordText.F(geo.H + z, 3)
            : "";
    }

    private void TxtLevel_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Skipped until the window has loaded, so no hint is computed while controls are still
        // being set up.
        if (!IsLoaded) return;
        UpdateLevelGeo();
    }

    /// <summary>Hiện tóm tắt kết quả dựng địa hình.</summary>
    private void ShowBuild(TerrainBuildResult r)
    {
        // Message precedence: no ground in the document, then no result received yet, then an
        // empty result or one without info.
        if (TerrainService.Instance.Doc.Ground == null)
        {
            TxtBuild.Text = "Dự án chưa có địa hình. Chọn mặt đất rồi bấm Áp dụng.";
            return;
        }
        if (r == null) { TxtBuild.Text = "Mở tab 3D View để dựng địa hình."; return; }
        if (r.Empty || r.Info == null) { TxtBuild.Text = "Chưa dựng địa hình."; return; }
        var i = r.Info;
        var s = new System.Text.StringBuilder();
        var ext = i.Extent;
        // The extent is read as [x0, y0, x1, y1], e.g. {0, 0, 120, 80} gives a 120 x 80 m area;
        // shorter arrays skip the size part.
        if (ext != null && ext.Length >= 4)
            s.Append("Vùng ").Append(CoordText.F(ext[2] - ext[0], 0)).Append(" x ")
             .Append(CoordText.F(ext[3] - ext[1], 0)).Append(" m, ô lưới ")
             .Append(CoordText.F(i.Dx, 2)).Append(" m. ");
        // A spread under 0.0005 m is reported as one flat level instead of a from–to range.
        s.Append(Math.Abs(i.EgMax - i.EgMin) < 0.0005
            ? "Mặt đất Z = " + CoordText.F(i.EgMin, 2) + " m"
            : "Mặt đất Z từ " + CoordText.F(i.EgMin, 2) + " đến " + CoordText.F(i.EgMax, 2) + " m");
        if (i.Points > 0) s.Append(", ").Append(CoordText.F(i.Points, 0)).Append(" điểm khảo sát");
        s.Append(". Đáy khối Z = ").Append(CoordText.F(i.Base, 1)).Append(" m.");
        // Build-wide warnings are appended, one per line.
        if (r.Warnings.Count > 0) s.Append("\n").Append(string.Join("\n", r.Warnings));
        TxtBuild.Text = s.ToString();
    }

    // ---- Kết quả dựng từ 3D View ----

    private void OnBuilt(TerrainBuildResult r)
    {
        if (_closed) return;
        ShowBuild(r);
        if (!r.ViewOnly) _volDirty = true; // chỉ đổi hiển thị thì khung khối không đổi, giữ bảng tính sẵn có
        // Khớp theo id, không dùng tên vì người dùng có thể đặt hai hố cùng tên.
        foreach (var row in _pits)
            row.Apply(r.Pits.FirstOrDefault(p => p.Id == row.Pit.Id));
        // Areas are matched by id like pits; Apply receives null when the result has no entry for
        // that id.
        foreach (var row in _areas)
            row.Apply(r.Areas.FirstOrDefault(a => a.Id == row.Area.Id));
        UpdatePitInfo();
        UpdateAreaInfo();
        UpdateHoleWarn();
        // Shore and dig rows are fed from the same pit results as the pit rows.
        foreach (var row in _shoreRows)
            row.Apply(r.Pits.FirstOrDefault(p => p.Id == row.Pit.Id));
        UpdateShoreInfo();
        foreach (var row in _digPits)
            row.Apply(r.Pits.FirstOrDefault(p => p.Id == row.Pit.Id));
        UpdateDigInfo();
        // Dig volumes are reloaded only when the geometry changed, not after a display-only
        // update.
        if (!r.ViewOnly) LoadDigVolsAsync();
        ApplyWallBuild(r);
        // Status is written only while waiting for a commit from this window (_awaitBuild). A
        // failed or empty build writes nothing here and leaves the wait flag set.
        if (_awaitBuild && r.ViewOnly)
            Status("Đã cập nhật hiển thị."); // hiển thị không dựng lại khối
        else if (_awaitBuild && !r.Empty && r.Ok)
        {
            // Counts pits with at least one warning; the status turns to the warning colour if any
            // pit or the build itself has warnings.
            int nWarn = r.Pits.Count(p => p.Warnings.Count > 0);
            // Ms is milliseconds, shown in seconds with one decimal, e.g. 2350 → 2.4 seconds.
            Status("Đã dựng địa hình (" + CoordText.F(r.Ms / 1000.0, 1) + " giây)" +
                   (nWarn > 0 ? ", " + nWarn + " hố có lưu ý." : "."), nWarn > 0 || r.Warnings.Count > 0);
        }
        // Khối vừa đổi mà Khung khối đang mở thì tính lại luôn,
        // không để khung còn hiện khối cũ trong khi đồ thị đã cập nhật.
        if (!r.ViewOnly && ReferenceEquals(Tabs.SelectedItem, TabVol))
            CalcVolumesAsync();
    }

    private void Status(string text, bool warn = false)
    {
        // Any status message ends the wait for a build, so a later build result will not replace
        // it with the build message.
        _awaitBuild = false;
        TxtStatus.Text = text;
        TxtStatus.ToolTip = text; // dòng mách rút gọn được, hover thấy cả câu
        // Warnings show in orange-red; otherwise the brush comes from the window's resources.
        TxtStatus.Foreground = warn ? WpfBrushes.OrangeRed : (System.Windows.Media.Brush)FindResource("BeltarixDarkBlueBrush");
    }

    /// <summary>Đọc số; sai thì báo ở dòng trạng thái và trả false (bàn thiết kế không dùng hộp thoại).</summary>
    private bool Num(TextBox tb, out double v, string what, bool coord = false)
    {
        // coord picks the coordinate parser instead of the plain number parser; on failure the
        // offending box is focused and selected so it can be retyped.
        if (coord ? CoordText.TryCoord(tb.Text, out v) : CoordText.TryNum(tb.Text, out v)) return true;
        Status("Nhập số cho ô " + what + " (dấu phẩy thập phân).", true);
        tb.Focus();
        tb.SelectAll();
        return false;
    }

    internal static string NumShort(double v)
    {
        // Values within 5e-7 of zero become 0 so rounding residue does not print as a negative
        // zero; at most three decimals are kept, e.g. 2.50049 → "2.5".
        if (Math.Abs(v) < 5e-7) v = 0;
        return v.ToString("0.###", CoordText.Vn);
    }

    /// <summary>Đẩy cái đang gõ dở (chưa rời ô) vào mô hình trước khi dùng giữ chỗ "cái đang hiện".</summary>
    private static void FlushEdits()
    {
        // Only a focused text box with a binding on Text is pushed; UpdateSource writes its
        // current text without waiting for focus to leave.
        if (Keyboard.FocusedElement is TextBox tb)
            tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
    }

    private bool Commit(TerrainDoc doc, string? building = "Đang dựng địa hình...", string? shoreUndo = null)
    {
        // If the service rejects the document, its error is shown and nothing else changes.
        if (!TerrainService.Instance.Commit(doc, out string? err, shoreUndo))
        {
            Status(err ?? "Không ghi được địa hình.", true);
            return false;
        }
        if (building != null)
        {
            Status(building);
            // Set after Status because Status clears _awaitBuild; in the other order the wait
            // would be cancelled at once.
            _awaitBuild = true;
        }
        return true;
    }

    /// <summary>Khối bao mô hình, lấy qua TerrainBridge; không phải điểm khảo sát, chỉ gợi ý.</summary>
    private async Task RefreshModelExtentAsync()
    {
        // The window may close during the await, in which case the extent is discarded.
        double[]? ext = await TerrainBridge.ModelExtentAsync();
        if (_closed) return;
        _modelExt = ext;
    }

    // ---- Chuyển tab + đồng bộ 3D ----

    private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from nested selectors such as combo boxes inside the tabs,
        // so only the Tabs control's own event is handled.
        if (!ReferenceEquals(e.OriginalSource, Tabs) || !IsLoaded) return;
        // Khung khối "lười": chỉ tính lại khi đang mở và có thay đổi khối.
        if (ReferenceEquals(Tabs.SelectedItem, TabVol) && _volDirty) CalcVolumesAsync();
        // The dig tab reloads gates and volumes every time it is opened, regardless of _volDirty.
        if (ReferenceEquals(Tabs.SelectedItem, TabDig)) { LoadDigGatesAsync(); LoadDigVolsAsync(); }
    }

    /// <summary>
    /// Check boxes apply on click and text boxes on losing focus; both run the same comparison and
    /// commit.
    /// </summary>
    private void ViewOption_Click(object sender, RoutedEventArgs e) => ApplyView();
    private void ViewOption_LostFocus(object sender, RoutedEventArgs e) => ApplyView();

    private void ApplyView()
    {
        if (_filling || !IsLoaded) return;
        var doc = TerrainService.Instance.Doc;
        bool visible = ChkVisible.IsChecked == true;
        bool block = ChkBlock.IsChecked == true;
        bool fill = ChkFill.IsChecked == true;
        double opacity = doc.Opacity, contour = doc.Contour;
        // Opacity is typed in percent, clamped to 5–100 and stored as a fraction, e.g. "150" → 1.0
        // and "2" → 0.05; unparsable text is reset to the stored value.
        if (CoordText.TryNum(TxtOpacity.Text, out double op)) opacity = Math.Clamp(op, 5, 100) / 100.0;
        else { _filling = true; TxtOpacity.Text = Math.Round(doc.Opacity * 100).ToString(CoordText.Vn); _filling = false; }
        // A negative or unparsable contour interval is reset to the stored value; 0 is accepted.
        if (CoordText.TryNum(TxtContour.Text, out double ct) && ct >= 0) contour = ct;
        else { _filling = true; TxtContour.Text = NumShort(doc.Contour); _filling = false; }
        // With nothing changed beyond a 1e-9 tolerance there is no commit, so no rebuild is
        // triggered.
        if (visible == doc.Visible && block == doc.Block && fill == doc.ShowFill
            && Math.Abs(opacity - doc.Opacity) < 1e-9 && Math.Abs(contour - doc.Contour) < 1e-9)
            return;
        // A clone is edited so the live document changes only through Commit.
        TerrainDoc ndoc = doc.Clone();
        ndoc.Visible = visible;
        ndoc.Block = block;
        ndoc.Opacity = opacity;
        ndoc.Contour = contour;
        ndoc.ShowFill = fill;
        // Without ground there is nothing to rebuild, so the commit passes no building text and
        // does not wait for a build.
        bool up = ndoc.Ground != null;
        Commit(ndoc, up ? "Đang cập nhật hiển thị..." : null);
    }

    // ---- Nguồn ----

    private async void BtnImport_Click(object sender, RoutedEventArgs e)
    {
        // The first filter entry covers every supported format; the later entries narrow to
        // points, LandXML, drawings or all files.
        var dlg = new OpenFileDialog
        {
            Title = "Chọn file khảo sát",
            Filter = "Khảo sát (*.txt, *.csv, *.xlsx, LandXML *.xml, *.dxf, *.dwg)|*.txt;*.csv;*.xyz;*.pts;*.dat;*.xlsx;*.xlsm;*.xml;*.landxml;*.dxf;*.dwg"
                   + "|Điểm (*.txt, *.csv, *.xlsx)|*.txt;*.csv;*.xyz;*.pts;*.dat;*.xlsx;*.xlsm"
                   + "|LandXML (*.xml)|*.xml;*.landxml|Bản vẽ (*.dxf, *.dwg)|*.dxf;*.dwg|Tất cả file (*.*)|*.*"
        };
        if (dlg.ShowDialog(this) != true) return;
        string path = dlg.FileName;
        // The extension picks the reader: .xml/.landxml for LandXML, .dxf/.dwg for CAD, and any
        // other extension, including those chosen under all files, for the table reader.
        string ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
        if (ext is ".xml" or ".landxml") await ImportLandXmlAsync(path);
        else if (ext is ".dxf" or ".dwg") await ImportCadAsync(path);
        else await ImportTableAsync(path);
    }

    private void ClearImport()
    {
        // Only CAD imports load data into the bridge, so only they clear it there; the call is not
        // awaited.
        if (_kind == "cad") _ = TerrainBridge.CadClearAsync();
        // All pending import state is reset together, so UpdatePointsText falls back to the stored
        // ground.
        _kind = null;
        _file = null;
        _cadPts = null;
        _selGround = null;
        _pendingPts = null;
        _pendingFaces = null;
        _pendingLines = null;
        _pendingName = "";
        _cadRows.Clear();
        PanelImport.Visibility = Visibility.Collapsed;
    }

    private void ShowImport(string kind, string head)
    {
        _kind = kind;
        // Each kind shows its own row: column pickers for table, surface picker for LandXML, layer
        // grid and unit for CAD; the coordinate-system row is hidden only for "sel".
        RowCols.Visibility = kind == "table" ? Visibility.Visible : Visibility.Collapsed;
        RowSurface.Visibility = kind == "landxml" ? Visibility.Visible : Visibility.Collapsed;
        GridCad.Visibility = kind == "cad" ? Visibility.Visible : Visibility.Collapsed;
        RowUnit.Visibility = kind == "cad" ? Visibility.Visible : Visibility.Collapsed; // LandXML tự biết đơn vị
        RowCs.Visibility = kind == "sel" ? Visibility.Collapsed : Visibility.Visible;
        TxtImportHead.Text = head;
        PanelImport.Visibility = Visibility.Visible;
        _filling = true;
        // An import implies the points source, set under _filling so no handler reacts.
        RdPoints.IsChecked = true;
        _filling = false;
    }

    private async Task ImportTableAsync(string path)
    {
        Status("Đang đọc file...");
        TerrainPointFile? f = null;
        string? err = null;
        // Parsing runs on the thread pool; any exception becomes the message shown in the status
        // line.
        try { f = await Task.Run(() => TerrainPointFile.Read(path)); }
        catch (Exception ex) { err = ex.Message; }
        if (_closed) return;
        if (f == null) { Status("Không đọc được file (file đang mở trong Excel?): " + err, true); return; }
        // At least 3 rows and 3 columns are needed to give X, Y and elevation for three points.
        if (f.Rows.Count < 3 || f.Columns < 3) { Status("File không có đủ 3 điểm (mỗi dòng cần ít nhất 3 số: X, Y, cao độ).", true); return; }
        // Cleared only after the new file passes its checks, so a failed read leaves the earlier
        // pending import in place.
        ClearImport();
        _file = f;
        _pendingName = f.FileName;
        _filling = true;
        // Tên cột kèm giá trị ở dòng số đầu tiên để dễ nhận cột.
        var cols = new List<string>();
        var first = f.Rows[0];
        for (int c = 0; c < f.Columns; c++)
        {
            // A column label carries the value of the first row when it is finite, to help
            // recognise the column.
            string g = c < first.Length && double.IsFinite(first[c])
                ? "  (" + first[c].ToString("0.###", CoordText.Vn) + ")" : "";
            cols.Add("Cột " + (c + 1) + g);
        }
        CbbColN.ItemsSource = cols.ToList(); // mỗi combo một bản nguồn riêng, không chung
        CbbColE.ItemsSource = cols.ToList();
        CbbColZ.ItemsSource = cols.ToList();
        CbbColN.SelectedIndex = f.GuessN;
        CbbColE.SelectedIndex = f.GuessE;
        CbbColZ.SelectedIndex = f.GuessZ;
        // Index 0 is national coordinates, chosen when the reader guesses geographic values;
        // otherwise project coordinates.
        CbbCs.SelectedIndex = f.GuessGeo ? 0 : 1;
        _filling = false;
        ShowImport("table", f.FileName + ": " + CoordText.F(f.Rows.Count, 0) + " dòng số" +
            (f.Skipped > 0 ? ", bỏ " + f.Skipped + " dòng chữ, dòng trống" : "") + ".");
        // The model extent is fetched once, if not yet known, before the preview uses it.
        if (_modelExt == null) await RefreshModelExtentAsync();
        UpdateImportPreview();
        Status("Kiểm tra cột rồi bấm Áp dụng.");
    }

    private async Task ImportLandXmlAsync(string path)
    {
        Status("Đang đọc LandXML...");
        TerrainLandXml? f = null;
        string? err = null;
        try { f = await Task.Run(() => TerrainLandXml.Read(path)); }
        catch (Exception ex) { err = ex.Message; }
        if (_closed) return;
        if (f == null) { Status("Không đọc được LandXML: " + err, true); return; }
        if (f.Surfaces.Count == 0) { Status("File LandXML không có mặt (Surface) hay điểm (CgPoint) nào có đủ 3 điểm.", true); return; }
        ClearImport();
        _pendingName = f.FileName;
        _filling = true;
        CbbSurface.ItemsSource = f.Surfaces.ToList();
        // Mặc định mặt tự nhiên (tên bắt đầu EG/TN/Ex...), không thì mặt có nhiều điểm nhất.
        var pick = f.Surfaces.FirstOrDefault(s =>
                System.Text.RegularExpressions.Regex.IsMatch(s.Name, "^(eg|tn|ex|existing|original|ground|hien ?trang|hiện ?trạng|tu ?nhien|tự ?nhiên)", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            ?? f.Surfaces.OrderByDescending(s => s.Points.Count).First();
        CbbSurface.SelectedItem = pick;
        // Toạ độ trung bình lớn hơn 50 km coi là toạ độ quốc gia.
        bool proj = pick.Points.Count > 0 && Math.Abs(pick.Points.Average(p => p[0])) > 50000
                                          && Math.Abs(pick.Points.Average(p => p[1])) > 50000;
        CbbCs.SelectedIndex = proj ? 0 : 1;
        _filling = false;
        ShowImport("landxml", f.FileName + ": " + f.Surfaces.Count + " mặt" +
            (f.UnitName != "m" ? ", đơn vị " + f.UnitName + " đã đổi sang mét" : "") + ".");
        if (_modelExt == null) await RefreshModelExtentAsync();
        UpdateImportPreview();
        Status("Chọn mặt tự nhiên rồi bấm Áp dụng.");
    }

    private async Task ImportCadAsync(string path)
    {
        // CAD parsing is done by the 3D view, so readiness is checked before the possibly long
        // drawing read.
        if (!await TerrainBridge.IsReadyAsync())
        {
            Status("3D View chưa sẵn sàng, mở tab 3D rồi nhập lại.", true);
            return;
        }
        Status("Đang đọc bản vẽ (bản vẽ lớn có thể mất tới nửa phút)...");
        TerrainCadRaw? raw = null;
        string? err = null;
        try { raw = await Task.Run(() => TerrainCadReader.Read(path)); }
        catch (Exception ex) { err = ex.Message; }
        if (_closed) return;
        if (raw == null) { Status("Không đọc được bản vẽ: " + err + ". Thử lưu lại bằng AutoCAD (Save As, bản 2018 hoặc DXF) rồi nhập.", true); return; }
        if (raw.Count == 0) { Status("Bản vẽ không có điểm, chữ cao độ, khối hay đường có cao độ nào trong Model.", true); return; }
        Status("Đang tìm chữ cao độ, điểm đo...");
        ClearImport();
        // The raw drawing is sent as JSON to the bridge, which returns layer counts, the unit and
        // text, label and pairing statistics.
        TerrainCadInfo? info = await TerrainBridge.CadLoadAsync(raw.ToJson());
        if (_closed) return;
        if (info == null || !info.Ok) { Status(info?.Reason ?? "3D View chưa sẵn sàng, mở tab 3D rồi nhập lại.", true); return; }
        _pendingName = raw.FileName;
        // Ưu tiên lớp tự chọn, nhiều đối tượng trước.
        foreach (var l in info.Layers.Where(l => l.Text + l.Pts + l.Ins + l.Lin + l.Fac > 0)
                                    .OrderByDescending(l => l.Auto)
                                    .ThenByDescending(l => l.Text + l.Pts + l.Ins + l.Lin + l.Fac))
            _cadRows.Add(new TerrainCadLayerRow(l));
        // A non-positive unit falls back to 1.
        double u = info.Unit > 0 ? info.Unit : 1;
        _filling = true;
        // Unit 0.001 selects index 1, 0.01 selects index 2, and any other value index 0.
        CbbUnit.SelectedIndex = Math.Abs(u - 0.001) < 1e-9 ? 1 : Math.Abs(u - 0.01) < 1e-9 ? 2 : 0;
        _filling = false;
        string msg = raw.FileName + ": " + CoordText.F(raw.Entities, 0) + " đối tượng" +
            (info.Texts > 0 ? ", " + CoordText.F(info.Texts, 0) + " chữ cao độ" +
                (info.Paired > 0 ? " (" + CoordText.F(info.Paired, 0) + " ghép với điểm đo)" : "") : "") +
            (info.Labels > 0 ? ", " + CoordText.F(info.Labels, 0) + " số ghi trên đồng mức" : "") +
            (raw.Truncated ? ". Bản vẽ quá lớn, chỉ đọc phần đầu" : "") + "." +
            (raw.Xrefs.Count > 0 ? "\nCó tham chiếu ngoài chưa Bind (" + string.Join(", ", raw.Xrefs.Take(3)) + "): nội dung không có trong file. Mở bằng AutoCAD, XREF, Bind rồi lưu lại." : "") +
            (info.Unlabeled > 0 ? "\n" + CoordText.F(info.Unlabeled, 0) + " đường đồng mức phẳng không có cao độ, không có số ghi trên đường: bỏ qua." : "");
        ShowImport("cad", msg);
        // The panel is already shown so the drawing summary stays visible even when no layer
        // carries elevations.
        if (_cadRows.Count == 0)
        {
            Status("Bản vẽ không có lớp nào chứa cao độ.", true);
            return;
        }
        if (_modelExt == null) await RefreshModelExtentAsync();
        await RefreshCadAsync();
        // _kind is checked again because another import or ClearImport may have run during the
        // awaits.
        if (_closed || _kind != "cad") return;
        // Toạ độ lớn hơn 50 km coi là toạ độ quốc gia.
        if (_cadPts != null && _cadPts.Points.Count > 0)
        {
            // Sorted absolute values give the median at Count/2, e.g. five points → index 2.
            var ar = _cadPts.Points.Select(p => Math.Abs(p[0])).OrderBy(v => v).ToList();
            var br = _cadPts.Points.Select(p => Math.Abs(p[1])).OrderBy(v => v).ToList();
            // Trung vị: phần sai hướng đơn chiếc không kéo được điểm về một phía (Average thì kéo).
            bool proj = ar[ar.Count / 2] > 50000 && br[br.Count / 2] > 50000;
            _filling = true;
            CbbCs.SelectedIndex = proj ? 0 : 1;
            _filling = false;
            UpdateImportPreview();
        }
        Status("Kiểm tra các lớp CAD dùng làm điểm khảo sát rồi bấm Áp dụng.");
    }

    /// <summary>Lấy điểm CAD từ các lớp đang chọn.</summary>
    private async Task RefreshCadAsync()
    {
        if (_kind != "cad") return;
        var on = _cadRows.Where(r => r.On).Select(r => r.I).ToList();
        // With no layer switched on, the bridge is not called and an empty successful point set is
        // used.
        TerrainCadPoints? p = on.Count > 0 ? await TerrainBridge.CadPointsAsync(on, CadUnit) : new TerrainCadPoints { Ok = true };
        if (_closed || _kind != "cad") return;
        // A failed fetch clears _cadPts so the preview does not keep points from the previous
        // layer choice.
        _cadPts = p != null && p.Ok ? p : null;
        if (p == null || !p.Ok)
        {
            Status(p?.Reason ?? "3D View chưa sẵn sàng.", true);
        }
        // The preview is refreshed even after a failure, to reflect the cleared points.
        UpdateImportPreview();
    }
}
