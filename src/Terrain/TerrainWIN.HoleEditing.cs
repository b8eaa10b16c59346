/*
 * Runs the borehole tab and the start of the excavation-pit tab of the terrain window. Holes are
 * edited as view-model rows in _holes, with coordinates and depths kept as text. ApplyHoles parses
 * and validates that text into TerrainBorehole records, puts them into a clone of the service
 * document and commits it. Switching the coordinate system rewrites every hole's text between
 * project and national coordinates, using Geo's offset, rotation and scale. Import reads a
 * spreadsheet or CSV, adds missing soil layers, then replaces or merges holes before committing.
 * _filling is raised while code refills controls, so selection handlers ignore those changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalvoFen.Coord;

namespace GalvoFen.Terrain;

public partial class TerrainWIN
{
    /// <summary>Hiện lưu ý kiểm tra hố khoan: 1 hố do người dùng chọn hoặc số hố còn lưu ý; rỗng: không có lưu ý.</summary>
    private void UpdateHoleWarn()
    {
        // Warnings come from the last build. With no build, nothing is shown.
        var build = TerrainService.Instance.LastBuild;
        var sel = SelectedHole;
        var sb = new System.Text.StringBuilder();
        // A selected hole with its own warnings shows them. If it has none, the text stays empty,
        // so the total count below is shown instead. For example, a clean selected hole plus 3
        // warned holes gives the "3 holes" message.
        if (sel != null)
        {
            var info = build?.Holes.FirstOrDefault(q => q.Id == sel.Id);
            if (info != null && info.Warnings.Count > 0)
                sb.Append(sel.Name).Append(": ").Append(string.Join(" ", info.Warnings));
        }
        var n = build?.Holes.Count(q => q.Warnings.Count > 0) ?? 0;
        if (n > 0 && (sel == null || sb.Length == 0))
            sb.Append(n).Append(" hố khoan có lưu ý (chọn hố để xem).");
        TxtHoleWarn.Text = sb.ToString();
    }

    private void GridHoles_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes made while the grid is refilled by code are ignored.
        if (_filling) return;
        // A null selection clears the layer-row grid.
        GridHoleRows.ItemsSource = (System.Collections.IEnumerable?)SelectedHole?.Rows;
        UpdateHoleWarn();
    }

    /// <summary>Bật/tắt hiển thị hố khoan trong Revit (không cần dựng lại).</summary>
    private void ChkHoles_Click(object sender, RoutedEventArgs e)
    {
        // Clicks before the window is loaded, or during a refill, do nothing.
        if (_filling || !IsLoaded) return;
        // The document is cloned so the service's copy changes only through Commit. A progress
        // text is passed only when ground exists; otherwise null is passed.
        var doc = TerrainService.Instance.Doc.Clone();
        doc.ShowHoles = ChkHoles.IsChecked == true;
        Commit(doc, doc.Ground == null ? null : "Đang cập nhật hiển thị...");
    }

    /// <summary>Đổi hệ toạ độ nhập hố khoan: quy đổi toạ độ của các hố đang có sang hệ mới.</summary>
    private void CbbHoleCs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_filling || !IsLoaded) return;
        // next is true when the target system is national ("geo").
        var next = HoleCsKey == "geo";
        var g = Geo;
        // Without a declared national system, the combo is forced back to project under _filling
        // so this handler is not re-entered. Switching to project then only refreshes the headers.
        if (g == null)
        {
            if (next)
            {
                _filling = true;
                CbbHoleCs.SelectedIndex = 0;  // dự án chưa khai: không thể đổi sang quốc gia
                _filling = false;
                Status("Dự án chưa khai hệ toạ độ quốc gia (nút Coord): chưa dùng được Bắc, Đông.", true);
            }
            UpdateHoleHeaders();
            return;
        }
        // Pending grid edits are flushed first so the loop reads the latest text.
        FlushEdits();
        var bad = 0;
        foreach (var h in _holes)
        {
            // A hole whose X or Y text does not parse is left unchanged and counted in bad.
            if (!CoordText.TryCoord(h.XText, out var x) || !CoordText.TryCoord(h.YText, out var y)) { bad++; continue; }
            // Geo.Rot is in degrees. A scale of zero or less is treated as 1.
            var th = g.Rot * Math.PI / 180.0;
            var cs = Math.Cos(th);
            var sn = Math.Sin(th);
            var sc = g.Scale > 0 ? g.Scale : 1.0;
            if (next)
            {
                // dự án -> quốc gia: E = e0 + k(x cos - y sin); N = n0 + k(x sin + y cos); H = H0 + h
                var east = g.E + sc * (x * cs - y * sn);
                var north = g.N + sc * (x * sn + y * cs);
                // In the national system, XText holds north and YText holds east. For example,
                // with E=500000, N=2300000, Rot=90 and scale 1, project (10, 0) gives east 500000
                // and north 2300010.
                h.XText = CoordText.F(north, 3);
                h.YText = CoordText.F(east, 3);
                // Z is shifted by Geo.H only when it parses, so an empty Z stays empty and keeps
                // meaning "follow ground".
                if (CoordText.TryNum(h.ZText, out var z))
                    h.ZText = CoordText.F(z + g.H, 3);
            }
            else
            {
                // quốc gia -> dự án (nghịch): x' = dE cos + dN sin; y' = -dE sin + dN cos
                var de = (y - g.E) / sc;
                var dn = (x - g.N) / sc;
                h.XText = CoordText.F(de * cs + dn * sn, 3);
                h.YText = CoordText.F(-de * sn + dn * cs, 3);
                if (CoordText.TryNum(h.ZText, out var z))
                    h.ZText = CoordText.F(z - g.H, 3);
            }
        }
        UpdateHoleHeaders();
        // The status is flagged when any hole could not be converted. Nothing is stored until
        // Apply.
        Status("Đã đổi toạ độ các hố khoan sang hệ " + (next ? "quốc gia" : "dự án")
               + (bad > 0 ? " (" + bad + " hố toạ độ chưa là số)" : "") + ". Bấm Áp dụng để lưu.", bad > 0);
    }

    /// <summary>Bảng lớp mặc định: đáy lớp cộng dồn theo chiều dày các lớp, lớp cuối cùng dày 5 m.</summary>
    private List<TerrainHoleRow> DefaultHoleRows()
    {
        // The document's layers are used, or the defaults if it has none.
        var layers = TerrainService.Instance.Doc.Layers.Count > 0 ? TerrainService.Instance.Doc.Layers : TerrainDoc.DefaultLayers();
        var rows = new List<TerrainHoleRow>();
        var b = 0.0;
        for (var i = 0; i < layers.Count; i++)
        {
            // Every layer but the last adds its thickness, at least 0.5 m. The last layer adds 5
            // m. For example, thicknesses 2, 0.3 and 4 give bottoms 2, 2.5 and 7.5.
            b += i < layers.Count - 1 ? Math.Max(0.5, layers[i].Thick) : 5.0;
            rows.Add(new TerrainHoleRow { Layer = layers[i].Id, Bottom = Math.Round(b, 2) });
        }
        return rows;
    }

    private string NewHoleName()
    {
        // Names are compared ignoring case. The search starts at count+1 and steps past taken
        // names. For example, with HK1 and HK3 present, HK3 is taken, so HK4 is returned.
        var names = new HashSet<string>(_holes.Select(h => h.Name), StringComparer.OrdinalIgnoreCase);
        var i = _holes.Count + 1;
        while (names.Contains("HK" + i)) i++;
        return "HK" + i;
    }

    private async void BtnHoleAdd_Click(object sender, RoutedEventArgs e)
    {
        // A hole can only be added once ground exists. This starts an interactive point pick
        // tagged "hole:new".
        if (TerrainService.Instance.Doc.Ground == null)
        {
            Status("Dựng mặt đất ở tab Mặt đất trước khi thêm hố khoan.", true);
            return;
        }
        await StartDrawAsync("hole:new", "point");
    }

    /// <summary>Click chuột vào điểm định vị hố mới: tạo hố ở đó (cao độ miệng theo mặt đất), các lớp theo bảng lớp đất.</summary>
    private void OnHoleDrawn(TerrainDrawnPit d)
    {
        // An empty pick is ignored, and only the first point is used.
        if (d.Poly.Count < 1) return;
        FlushEdits();
        var x = d.Poly[0][0];
        var y = d.Poly[0][1];
        var next = HoleCsKey == "geo";
        var g = Geo;
        // If national is selected but no national system is declared, the code falls back to
        // project and resets the combo silently.
        if (next && g == null)
        {
            next = false;
            _filling = true;
            CbbHoleCs.SelectedIndex = 0;
            _filling = false;
            UpdateHoleHeaders();
        }
        // The picked point is in project coordinates. It is converted with the same formula as the
        // combo switch and swapped so X holds north.
        if (next && g != null)
        {
            var th = g.Rot * Math.PI / 180.0;
            var cs = Math.Cos(th);
            var sn = Math.Sin(th);
            var sc = g.Scale > 0 ? g.Scale : 1.0;
            var e = g.E + sc * (x * cs - y * sn);
            var n = g.N + sc * (x * sn + y * cs);
            x = n;
            y = e;
        }
        // Z is left unset, so the mouth elevation follows the ground. Rows come from the layer
        // table via DefaultHoleRows.
        var h = new TerrainHoleVM(new TerrainBorehole
        {
            Id = TerrainSoils.NewHoleId(),
            Name = NewHoleName(),
            X = Math.Round(x, 3),
            Y = Math.Round(y, 3),
            Rows = DefaultHoleRows()
        });
        _holes.Add(h);
        GridHoles.SelectedItem = h;
        GridHoles.ScrollIntoView(h);
        GridHoleRows.ItemsSource = h.Rows;
        // The new hole is applied and saved immediately, together with all other rows. On failure,
        // ApplyHoles has already reported the problem.
        if (ApplyHoles())
            Status("Đã thêm \"" + h.Name + "\" (cao độ miệng theo mặt đất, các lớp theo bảng lớp). Sửa độ sâu đáy các lớp rồi bấm Áp dụng.");
    }

    private void BtnHoleDel_Click(object sender, RoutedEventArgs e)
    {
        var h = SelectedHole;
        if (h == null) { Status("Chọn 1 hố khoan trong bảng.", true); return; }
        // The hole now at the removed index is selected, or the new last hole. For example,
        // removing index 2 of 3 selects index 1. The removal is saved only by Apply.
        var i = _holes.IndexOf(h);
        _holes.Remove(h);
        var sel = _holes.Count > 0 ? _holes[Math.Min(i, _holes.Count - 1)] : null;
        GridHoles.SelectedItem = sel;
        GridHoleRows.ItemsSource = sel?.Rows;
        Status("Đã bỏ \"" + h.Name + "\". Bấm Áp dụng để lưu.");
    }

    private void BtnHoleRowAdd_Click(object sender, RoutedEventArgs e)
    {
        FlushEdits();
        var h = SelectedHole;
        if (h == null) { Status("Chọn 1 hố khoan trong bảng (hoặc Thêm hố).", true); return; }
        var i = GridHoleRows.SelectedItem as TerrainHoleRowVM;
        // The new row goes after the selected row, or at the end. Its bottom is the previous row's
        // bottom plus 1, or 1 when there is no previous row or its text does not parse.
        var pos = i == null ? h.Rows.Count : h.Rows.IndexOf(i) + 1;
        var prev = pos > 0 ? h.Rows[pos - 1] : null;
        var b = prev != null && CoordText.TryNum(prev.BottomText, out var bb) ? bb : 0.0;
        // lớp gợi ý: lớp kế tiếp trong bảng lớp sau lớp ngay trên
        var idx = prev == null ? 0 : LayerChoices.ToList().FindIndex(c => c.Key == prev.Layer) + 1;
        // FindIndex returns -1 for an unknown layer, which makes idx 0, so the first layer is
        // suggested. The clamp repeats the last layer when the previous row already uses it. An
        // empty key is used when there are no choices.
        var layerKey = LayerChoices.Count > 0 ? LayerChoices[Math.Clamp(idx, 0, LayerChoices.Count - 1)].Key : "";
        var r = new TerrainHoleRowVM(h, layerKey, NumShort(Math.Round(b + 1.0, 2)));
        h.Rows.Insert(pos, r);
        GridHoleRows.SelectedItem = r;
        h.RaiseEnd();
    }

    private void BtnHoleRowDel_Click(object sender, RoutedEventArgs e)
    {
        var h = SelectedHole;
        if (h == null || GridHoleRows.SelectedItem is not TerrainHoleRowVM r) { Status("Chọn 1 dòng lớp của hố khoan.", true); return; }
        var i = h.Rows.IndexOf(r);
        h.Rows.Remove(r);
        // The same index is selected again, or the new last row.
        if (h.Rows.Count > 0) GridHoleRows.SelectedIndex = Math.Min(i, h.Rows.Count - 1);
        h.RaiseEnd();
    }

    private void BtnHolesApply_Click(object sender, RoutedEventArgs e) => ApplyHoles();

    /// <summary>Áp dụng bảng hố khoan: lưu lên Revit và dựng khối đất.</summary>
    private bool ApplyHoles()
    {
        // Validation stops at the first bad hole. FocusHole reports it, and nothing is committed.
        FlushEdits();
        var holes = new List<TerrainBorehole>();
        foreach (var vm in _holes)
        {
            // A blank name gets a generated name for both messages and the saved record.
            var name = string.IsNullOrWhiteSpace(vm.Name) ? NewHoleName() : vm.Name.Trim();
            if (!CoordText.TryCoord(vm.XText, out var x) || !CoordText.TryCoord(vm.YText, out var y))
            {
                FocusHole(vm, "Toạ độ hố \"" + name + "\" phải là số.");
                return false;
            }
            double? mz = null;
            // An empty Z is stored as null, meaning the mouth follows the ground.
            if (!string.IsNullOrWhiteSpace(vm.ZText))
            {
                if (!CoordText.TryNum(vm.ZText, out var z))
                {
                    FocusHole(vm, "Cao độ miệng hố \"" + name + "\" phải là số (để trống: theo mặt đất).");
                    return false;
                }
                mz = z;
            }
            var rows = new List<TerrainHoleRow>();
            foreach (var r in vm.Rows)
            {
                if (string.IsNullOrEmpty(r.Layer)) { FocusHole(vm, "Chọn lớp đất cho các dòng của hố \"" + name + "\"."); return false; }
                // Each bottom must be a number greater than 0. Equal bottoms are accepted and the
                // rows are sorted by bottom when saved.
                if (!CoordText.TryNum(r.BottomText, out var b) || b <= 0) { FocusHole(vm, "Độ sâu đáy lớp của hố \"" + name + "\" phải là số lớn hơn 0."); return false; }
                rows.Add(new TerrainHoleRow { Layer = r.Layer, Bottom = b });
            }
            // A hole with no layer rows blocks the whole apply.
            if (rows.Count == 0) { FocusHole(vm, "Hố \"" + name + "\" chưa có lớp đất: bấm Thêm dòng."); return false; }
            holes.Add(new TerrainBorehole
            {
                Id = vm.Id,
                Name = name,
                X = x,
                Y = y,
                Z = mz,
                Rows = rows.OrderBy(r => r.Bottom).ToList()  // sắp lại theo độ sâu đáy ngay khi lưu
            });
        }
        // HoleCs is saved with the current key so the stored coordinates are read in the same
        // system.
        var doc = TerrainService.Instance.Doc.Clone();
        doc.Boreholes = holes;
        doc.HoleCs = HoleCsKey;
        // If Commit fails, the grid is not refilled. On success, FillHoles reloads from the
        // committed document and keeps the selection by Id.
        if (!Commit(doc, doc.Ground == null ? null : "Đang dựng lại theo hố khoan...")) return false;
        if (doc.Ground == null)
            Status("Đã lưu hố khoan. Dựng mặt đất ở tab Mặt đất để xem.");
        FillHoles(TerrainService.Instance.Doc, SelectedHole?.Id);
        return true;
    }

    private async void BtnHoleFocus_Click(object sender, RoutedEventArgs e)
    {
        var h = SelectedHole;
        if (h == null) { Status("Chọn 1 hố khoan trong bảng.", true); return; }
        await TerrainBridge.FocusAsync(h.Id);
    }

    /// <summary>File mẫu Excel: Hố khoan | X | Y | Cao độ miệng | Lớp đất | Độ sâu đáy lớp.</summary>
    private void BtnHoleTemplate_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "Excel (*.xlsx)|*.xlsx", FileName = "MauHoKhoan.xlsx" };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            // The writer receives the layers and whether national headers are wanted.
            TerrainHoleFile.WriteTemplate(dlg.FileName, TerrainService.Instance.Doc.Layers, HoleCsKey == "geo");
            Status("Đã lưu file mẫu " + System.IO.Path.GetFileName(dlg.FileName) + ". Điền số liệu rồi bấm Nhập file.");
        }
        catch (Exception ex)
        {
            // Any write failure is shown in the status instead of being raised.
            Status("Không lưu được file mẫu (file đang mở trong Excel?): " + ex.Message, true);
        }
    }

    /// <summary>Nhập hố khoan từ Excel/CSV: ghi đè bảng hố khoan, thêm lớp đất còn thiếu.</summary>
    private void BtnHoleImport_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Hố khoan (*.xlsx, *.csv, *.txt)|*.xlsx;*.xlsm;*.csv;*.txt|Tất cả file (*.*)|*.*" };
        if (dlg.ShowDialog(this) != true) return;
        TerrainHoleFile f;
        try { f = TerrainHoleFile.Read(dlg.FileName); }
        catch (Exception ex) { Status("Không đọc được file (file đang mở trong Excel?): " + ex.Message, true); return; }
        // Holes without a finite X are listed as skipped. Holes with no rows are dropped without
        // mention, and Y is not checked here.
        var missing = f.Holes.Where(h => !double.IsFinite(h.X)).Select(h => h.Name).ToList();
        var holes = f.Holes.Where(h => double.IsFinite(h.X) && h.Rows.Count > 0).ToList();
        // The import aborts before anything changes when no usable hole remains.
        if (holes.Count == 0) { Status("Không thấy hố khoan trong file. Mỗi dòng 1 lớp: Hố khoan, X, Y, Cao độ miệng, Lớp đất, Độ sâu đáy lớp (bấm File mẫu để xem).", true); return; }

        // The cap counts existing layers too. Because doc is a clone, exceeding it aborts with no
        // change.
        const int maxLayers = 8;
        var doc = TerrainService.Instance.Doc.Clone();
        if (doc.Layers.Count == 0) doc.Layers = TerrainDoc.DefaultLayers();
        var added = new List<string>();
        foreach (var h in holes)
            foreach (var r in h.Rows.OrderBy(q => q.Bottom))
            {
                // Layers are matched by name ignoring case, so a file layer that already exists is
                // reused.
                if (doc.Layers.Any(l => string.Equals(l.Name, r.Layer, StringComparison.OrdinalIgnoreCase))) continue;
                if (doc.Layers.Count >= maxLayers)
                { Status("File có quá nhiều lớp đất (tối đa " + maxLayers + " lớp): \"" + r.Layer + "\".", true); return; }
                doc.Layers.Add(new TerrainLayer
                {
                    Id = "L" + Guid.NewGuid().ToString("N")[..6],
                    Name = r.Layer.Trim(),
                    Color = TerrainSoils.DefaultColor(doc.Layers.Count),
                    Thick = 2,
                    Grade = "",
                    Soil = "thit"
                });
                added.Add(r.Layer.Trim());
            }
        // Holes are converted only after layers are added, so every name lookup can find its Id. A
        // layer still not found gets an empty Id.
        var list = holes.Select(HoleFileToBorehole).ToList();
        // Hố trong file → hố khoan của dự án; lớp theo tên (đã thêm ở trên) → Id lớp.
        TerrainBorehole HoleFileToBorehole(TerrainHoleFile.Hole h) => new TerrainBorehole
        {
            Id = TerrainSoils.NewHoleId(), Name = h.Name.Trim(), X = h.X, Y = h.Y, Z = h.Z,
            Rows = h.Rows.OrderBy(r => r.Bottom).Select(r => new TerrainHoleRow
            {
                Layer = doc.Layers.FirstOrDefault(l => string.Equals(l.Name.Trim(), r.Layer.Trim(), StringComparison.OrdinalIgnoreCase))?.Id ?? "",
                Bottom = r.Bottom,
            }).ToList(),
        };
        // Answering yes replaces all holes. Answering no merges by name ignoring case: a matched
        // hole is overwritten but keeps its existing Id, and new names are appended.
        if (doc.Boreholes.Count > 0)
        {
            var thay = BTMessage.Confirm("Thay toàn bộ " + doc.Boreholes.Count + " hố khoan đang có bằng " + list.Count + " hố trong file?\nChọn Không: thêm vào (hố trùng tên được thay).",
                                         "Địa hình", this, MessageInfo.Question, false);
            if (thay)
                doc.Boreholes = list;
            else
                foreach (var h in list)
                {
                    var i = doc.Boreholes.FindIndex(q => string.Equals(q.Name, h.Name, StringComparison.OrdinalIgnoreCase));
                    if (i >= 0) { h.Id = doc.Boreholes[i].Id; doc.Boreholes[i] = h; }
                    else doc.Boreholes.Add(h);
                }
        }
        else
            doc.Boreholes = list;
        // File có dấu hiệu toạ độ quốc gia trong khi đang chọn hệ dự án: coi là quốc gia,
        // trừ khi mọi hố đều nằm trong vùng mặt đất đã dựng (nới rộng 500 m).
        var isGeo = HoleCsKey == "geo";
        // The guess runs only when project is selected, the file looks national and a national
        // system exists. It stays project only if every hole lies within the built extent widened
        // by 500 m. For example, with extent X 0–200, a hole at X=650 makes it national. With no
        // extent, it is national.
        if (!isGeo && f.GuessGeo && Geo != null)
        {
            var ext = TerrainService.Instance.LastBuild?.Info?.Extent;
            // Extent is read as [minX, minY, maxX, maxY], going by these comparisons.
            isGeo = !(ext != null && ext.Length >= 4
                      && holes.All(h => h.X > ext[0] - 500 && h.X < ext[2] + 500 && h.Y > ext[1] - 500 && h.Y < ext[3] + 500));
        }
        // Choosing national without a declared system aborts before commit.
        if (isGeo && Geo == null)
        { Status("Hệ toạ độ quốc gia chưa khai (nút Coord): chọn Hệ toạ độ Dự án, hoặc khai hệ rồi nhập lại.", true); return; }
        doc.HoleCs = isGeo ? "geo" : "project";
        // After a successful commit, layers and holes are refilled from the committed document,
        // and the hole selection is cleared.
        if (!Commit(doc, doc.Ground == null ? null : "Đang dựng lại theo hố khoan..."))
            return;
        FillLayers(TerrainService.Instance.Doc);
        FillHoles(TerrainService.Instance.Doc, null);
        var msg = new System.Text.StringBuilder();
        msg.Append("Đã nhập ").Append(list.Count).Append(" hố khoan từ ").Append(f.FileName)
           .Append(" (toạ độ ").Append(isGeo ? "quốc gia" : "dự án").Append(").");
        if (added.Count > 0)
            msg.Append(" Đã thêm lớp ").Append(string.Join(", ", added.Select(q => "\"" + q + "\""))).Append(", hãy kiểm tra thứ tự, màu, loại đất ở tab Lớp đất.");
        if (missing.Count > 0)
            msg.Append(" Bỏ hố thiếu toạ độ: ").Append(string.Join(", ", missing)).Append('.');
        if (f.Skipped > 0)
            msg.Append(" Bỏ ").Append(f.Skipped).Append(" dòng không đọc được.");
        // The status is flagged when layers were added or holes or lines were skipped.
        Status(msg.ToString(), added.Count > 0 || missing.Count > 0 || f.Skipped > 0);
    }

    // ---------------------------------------------------------------
    //  Tab mái đào
    // ---------------------------------------------------------------

    private void GridLayers_PreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Click vào ô nào cũng chọn dòng chứa ô đó
        if (e.NewFocus is not System.Windows.DependencyObject d) return;
        // The walk goes up the visual tree for Visual or Visual3D, and the logical tree otherwise,
        // since content elements have no visual parent. It stops at the first DataGridRow or at
        // the root.
        while (d != null && d is not DataGridRow)
            d = d is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                ? System.Windows.Media.VisualTreeHelper.GetParent(d) : System.Windows.LogicalTreeHelper.GetParent(d);
        if (d is DataGridRow row && !row.IsSelected) row.IsSelected = true;
    }

    private void GridPits_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_filling) return;
        FillPit(SelectedPit);
    }

    /// <summary>Nạp mái đào: cha trên cùng, các dòng con ngay dưới cha.</summary>
    private void ReloadPits(TerrainDoc doc, string? selectId)
    {
        // With no explicit id, the previous selection is kept.
        var keep = selectId ?? (GridPits.SelectedItem as TerrainPitRow)?.Pit.Id;
        var build = TerrainService.Instance.LastBuild;
        // _filling is held while the list is rebuilt so clearing and adding rows do not trigger
        // FillPit.
        _filling = true;
        _pits.Clear();
        // Only top-level pits are listed, each followed by its direct children. A pit whose host
        // is itself a child, or missing, is not listed.
        foreach (var p in doc.Pits.Where(q => q.Host == null))
        {
            var row = new TerrainPitRow(p);
            // Each row takes the build result with the same Id, or null if the last build has
            // none.
            row.Apply(build?.Pits.FirstOrDefault(q => q.Id == p.Id));
            _pits.Add(row);
            foreach (var c in doc.Pits.Where(q => q.Host == p.Id))
            {
                var crow = new TerrainPitRow(c, p);
                crow.Apply(build?.Pits.FirstOrDefault(q => q.Id == c.Id));
                _pits.Add(crow);
            }
        }
        _filling = false;
        // If the kept id is gone, the first row is selected. FillPit also runs for null when the
        // list is empty.
        var sel = _pits.FirstOrDefault(q => q.Pit.Id == keep) ?? _pits.FirstOrDefault();
        GridPits.SelectedItem = sel;
        if (sel != null)
            GridPits.ScrollIntoView(sel);
        FillPit(sel);
        // Shore and dig lists are reloaded with no selection preference.
        ReloadShore(doc, null);
        ReloadDig(doc, null);
    }

    /// <summary>Dòng mái đào đang chọn (cha hoặc con).</summary>
    private TerrainPitRow? SelectedPit => GridPits.SelectedItem as TerrainPitRow;
}
