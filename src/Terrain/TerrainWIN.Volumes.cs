/*
 * Turns a computed terrain volume result into the rows of the volume table `_vols` and into the
 * summary texts shown on the window, and copies that table to the clipboard. `ShowVolumes` walks
 * the grading polygons, pits, retaining-wall lines and surface covers in that order. For each one
 * it writes a header row plus detail rows. Along the way it accumulates cut, fill, required-soil
 * and per-soil-group totals into one summary line. The copy handler reads the same `_vols` list,
 * so it only has content after `ShowVolumes` has run at least once.
 */
using System.Data;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using GalvoFen.Coord;

namespace GalvoFen.Terrain;

public partial class TerrainWIN : Window
{
    /// <summary>
    /// Header rows carry the object name in the first column plus a trailing `true` flag; detail
    /// rows leave the first column empty. Any amount below 0.0005 is treated as zero and gets no
    /// row.
    /// </summary>
    private void ShowVolumes(TerrainVolumeResult r)
    {
        // The table is rebuilt from scratch on every call, so rows from an earlier result never
        // linger.
        _vols.Clear();
        var layers = r.Layers;
        // Ordinal sorting keeps the per-group cut list in the summary in a fixed key order.
        var byGrade = new SortedDictionary<string, double>(System.StringComparer.Ordinal);
        double totalCut = 0, totalFill = 0, needTotal = 0;
        var fiveNotes = new List<string>();
        // Adds a cut breakdown amount to the total of its soil group. Fill soil from grading is
        // passed with an empty grade key, so it goes to whatever group `SoilGroup` gives for "".
        void addFillSoil(string key, double v)
        {
            if (v < 0.0005) return;
            byGrade.TryGetValue(TerrainSoils.SoilGroup(key), out var x);
            byGrade[TerrainSoils.SoilGroup(key)] = x + v;
        }
        foreach (var gv in r.Grades)
        {
            // An invalid polygon still gets a zero-volume header row so it stays visible in the
            // table, but it adds nothing to any total.
            if (!gv.Ok) { _vols.Add(new(gv.Name, gv.Name, "San nền", "Đa giác chưa hợp lệ", "", 0d, "", true)); continue; }
            // The header value `gv.Cut` is what enters `totalCut`; the fill-soil and layer rows
            // below only break it down by soil.
            _vols.Add(new(gv.Name, gv.Name, "San nền, cộng đào",
                $"Mặt san Z = {CoordText.F(gv.Level, 2)}, " +
                $"{CoordText.F(gv.Area, 1)} m²", "", gv.Cut, "m³", true));
            if (gv.FillSoil >= 0.0005)
            {
                _vols.Add(new("", gv.Name, "Đào", "Đất đắp san nền", "", gv.FillSoil, "m³"));
                addFillSoil("", gv.FillSoil);
            }
            // Layer index `li` is mapped to a layer name and grade through `r.Layers`. Each
            // nonzero layer also feeds the per-group totals.
            for (int li = 0; li < gv.Layers.Length; li++)
            {
                if (gv.Layers[li] < 0.0005) continue;
                _vols.Add(new("", gv.Name, "Đào", LayerName(li, layers), LayerGrade(li, layers), gv.Layers[li], "m³"));
                addFillSoil(LayerGrade(li, layers), gv.Layers[li]);
            }
            // `totalFill` takes the compacted fill whether or not a required-soil figure exists.
            // So the "soil needed" figure in the summary can cover less fill than the fill total.
            if (gv.Fill >= 0.0005)
            {
                _vols.Add(new("", gv.Name, "Đắp (" + KText(gv.K) + ")",
                    "Khối lượng đã đầm chặt", "", gv.Fill, "m³"));
                // The coefficient text falls back to 1 when `Coef` is null, but the row itself
                // only appears when `Need` has a value.
                if (gv.Need is double nd2) { _vols.Add(new("", gv.Name, "Đất cần cho đắp",
                    "Đất tự nhiên x " + CoordText.F(gv.Coef ?? 1.0, 2), "", nd2, "m³")); needTotal += nd2; }
                totalFill += gv.Fill;
            }
            totalCut += gv.Cut;
        }
        foreach (var p in r.Pits)
        {
            // A ramp is labelled as a ramp with its length. Any other pit shows its depth only
            // when it is valid.
            string act = p.Ramp ? "Dốc, cộng đào"
                : ("Cộng hố" + (p.Ok
                ? " (sâu " + CoordText.F(p.Depth, 2) + " m)" : ""));
            _vols.Add(new(p.Name, p.Name, act,
                p.Ramp ? "Dài " + CoordText.F(p.RampLength, 1)
                    + " m, phần ngoài hố chính" : "",
                "", p.Total, "m³", true));
            // Invalid pits keep their header row with `p.Total`, but they skip all breakdown,
            // check, backfill, wall and note rows. They also add nothing to `totalCut`.
            if (!p.Ok) continue;
            // Tường vây đào theo đợt: mỗi đợt là nghiệm độc lập trong bảng
            if (p.Dig is TerrainDigVolume dvg && dvg.Stages is { Count: > 0 })
            {
                // Each dig stage is labelled with its 1-based number, its name and, when `Z` is
                // set, the level it digs down to.
                for (int si = 0; si < dvg.Stages.Count; si++)
                {
                    var st = dvg.Stages[si];
                    string label = $"{si + 1}. {st.Name}"
                        + (st.Z is double zs ? $" (đến Z {CoordText.F(zs, 2)})" : "");
                    if (st.FillSoil >= 0.0005) { _vols.Add(new("", p.Name, label, "Đất đắp san nền", "", st.FillSoil, "m³")); addFillSoil("", st.FillSoil); }
                    for (int li = 0; li < st.Layers.Length; li++)
                    {
                        if (st.Layers[li] < 0.0005) continue;
                        _vols.Add(new("", p.Name, label, LayerName(li, layers), LayerGrade(li, layers), st.Layers[li], "m³"));
                        addFillSoil(LayerGrade(li, layers), st.Layers[li]);
                    }
                    var fl = st.Fill;
                    // The threshold is checked on the gross fill, but the net amount (after the
                    // deducted footing concrete) is both shown and added to `totalFill`.
                    if (fl is not null && fl.Gross >= 0.0005)
                    {
                        _vols.Add(new("", p.Name, $"Lấp sau đợt {si + 1} ({KText(fl.K)})",
                            fl.Conc > 0.0005
                                ? "Đã trừ bê tông đài " + CoordText.F(fl.Conc, 2) + " m³"
                                : "Khối lượng đã đầm chặt", "", fl.Net, "m³"));
                        if (fl.Need is double nd3) { _vols.Add(new("", p.Name, "Đất cần cho lấp",
                            "Đất tự nhiên x " + CoordText.F(fl.Coef ?? 1.0, 2), "", nd3, "m³")); needTotal += nd3; }
                        totalFill += fl.Net;
                    }
                }
                // `Left` is the volume below the last stage that no stage covers; it gets its own
                // row but no soil-group entry.
                if (dvg.Left >= 0.0005)
                    _vols.Add(new("", p.Name, "Chưa thuộc đợt nào", "Đợt cuối chưa tới đáy hố", "", dvg.Left, "m³"));
            }
            bool multi = p.Stages.Count > 1;
            // The loop condition skips plain stages whenever the dig has its own stages, so a pit
            // shows either the staged-dig rows or these rows, never both.
            for (int si = 0; si < p.Stages.Count && p.Dig?.Stages is not { Count: > 0 }; si++)
            {
                var st = p.Stages[si];
                // With a single stage the label is just the plain dig label; with several stages
                // each one is numbered and shows its target level.
                string label = multi
                    ? $"Đợt {si + 1} (đến Z {CoordText.F(st.Z, 2)})" : "Đào";
                if (st.FillSoil >= 0.0005) { _vols.Add(new("", p.Name, label, "Đất đắp san nền", "", st.FillSoil, "m³")); addFillSoil("", st.FillSoil); }
                for (int li = 0; li < st.Layers.Length; li++)
                {
                    if (st.Layers[li] < 0.0005) continue;
                    _vols.Add(new("", p.Name, label, LayerName(li, layers), LayerGrade(li, layers), st.Layers[li], "m³"));
                    addFillSoil(LayerGrade(li, layers), st.Layers[li]);
                }
            }
            // Đối chiếu với công thức lăng trụ, không cộng vào tổng
            if (p.Prism is TerrainPrism pr && pr.V > 0)
            {
                // This is the percentage by which the grid total differs from the prism formula,
                // e.g. `Total` 105 and `V` 100 give +5. The sign is written explicitly only for
                // values of zero or more, because negative values already carry their own.
                double dev = (p.Total / pr.V - 1.0) * 100.0;
                _vols.Add(new("", p.Name, "Đối chiếu lăng trụ",
                    $"H {CoordText.F(pr.H, 2)}, A1 {CoordText.F(pr.A1, 1)}, " +
                    $"Am {CoordText.F(pr.Am, 1)}, A2 {CoordText.F(pr.A2, 1)} m²; " +
                    $"lưới lệch {(dev >= 0 ? "+" : "")}{CoordText.F(dev, 2)} %",
                    "", pr.V, "m³"));
            }
            // The pit total enters the cut sum after the breakdown rows; the prism row above is
            // never added.
            totalCut += p.Total;
            // Backfill shows the net volume after subtracting the underground structure, and adds
            // that net volume to `totalFill`.
            if (p.Backfill is TerrainBackfill bf && bf.Gross > 0.0005)
            {
                _vols.Add(new("", p.Name, "Lấp đất (" + KText(bf.K) + ")",
                    bf.Struct > 0.0005 ? "Đã trừ kết cấu ngầm " + CoordText.F(bf.Struct, 2) + " m³" : "Khối lượng đã đầm chặt", "", bf.Net, "m³"));
                if (bf.Need is double nd4) { _vols.Add(new("", p.Name, "Đất cần cho lấp",
                    "Đất tự nhiên x " + CoordText.F(bf.Coef ?? 1.0, 2), "", nd4, "m³")); needTotal += nd4; }
                totalFill += bf.Net;
            }
            // The pile wall rows give the pile count, total and order length, optional segments
            // with splices, pile concrete, the cap beam, and the mesh area between piles.
            if (p.Pw is TerrainPileWallInfo pw0 && pw0.N > 0)
            {
                string objName = "Tường cọc " + pw0.Name;
                _vols.Add(new("", p.Name, objName, pw0.LayoutName ?? "", "", pw0.N, "cọc"));
                _vols.Add(new("", p.Name, objName,
                    "Tổng dài cọc, dài đặt hàng " + CoordText.F(pw0.Len, 1) + " m",
                    "", pw0.SumLen, "m"));
                if (pw0.Segs > 0)
                    _vols.Add(new("", p.Name, objName,
                        "Đoạn cọc " + NumShort(pw0.Seg) + " m, " + pw0.Splices.ToString("#,0", CoordText.Vn) + " mối nối",
                        "", pw0.Segs, "đoạn"));
                if (pw0.VPile > 0)
                    _vols.Add(new("", p.Name, objName, "Bê tông cọc (lý thuyết)", "", pw0.VPile, "m³"));
                // Cap width and height are stored in metres and shown in millimetres, e.g. 0.6
                // becomes 600.
                if (pw0.Cap)
                    _vols.Add(new("", p.Name, "Dầm mũ tường cọc",
                        NumShort(Math.Round(pw0.CapB * 1000)) + " x " + NumShort(Math.Round(pw0.CapH * 1000)) + " mm, dài " + CoordText.F(pw0.CapLen, 1) + " m",
                        "", pw0.VCap, "m³"));
                if (pw0.FaceArea > 0)
                    _vols.Add(new("", p.Name, "Lưới thép, vữa phun", "Khe giữa cọc, từ đáy dầm mũ tới đáy hố", "", pw0.FaceArea, "m²"));
            }
            // The panel row text includes corner panels only when there are any, and always lists
            // the grab bite count and width.
            if (p.Dw is TerrainDiaphragmInfo dw0 && dw0.N > 0)
            {
                string dwName = "Tường vây dày " + CoordText.F(dw0.T, 2) + " m";
                _vols.Add(new("", p.Name, dwName,
                    (dw0.Corners > 0 ? dw0.Corners + " panel góc, " : "")
                    + dw0.Bites.ToString("#,0", CoordText.Vn) + " nhát gầu "
                    + CoordText.F(dw0.Grab, 2) + " m",
                    "", dw0.N, "panel"));
                _vols.Add(new("", p.Name, dwName, "Bê tông tường (lý thuyết)", "", dw0.V, "m³"));
                _vols.Add(new("", p.Name, dwName, "Diện tích tường (dài tim x sâu panel)", "", dw0.Area, "m²"));
                if (dw0.Joints > 0)
                    _vols.Add(new("", p.Name, dwName,
                        "Khớp nối: " + dw0.JointName + ", " + dw0.Joints.ToString("#,0", CoordText.Vn)
                        + " khớp (dài theo sâu panel)", "", dw0.JointLen, "m"));
                if (dw0.Guide && dw0.GuideV > 0)
                {
                    _vols.Add(new("", p.Name, "Tường dẫn hướng",
                        "2 bên rãnh, cao " + CoordText.F(dw0.GuideH, 2)
                        + " m, dày " + CoordText.F(dw0.GuideB, 2) + " m",
                        "", dw0.GuideV, "m³"));
                    _vols.Add(new("", p.Name, "Tường dẫn hướng", "Ván khuôn mặt phía rãnh", "", dw0.GuideForm, "m²"));
                }
            }
            // A pit gets at most one note line: the wall face area when a wall exists, otherwise
            // the slope area.
            if (p.WallArea > 0.0005)
            {
                // Any `Wall` value other than the three known keys, including null, is labelled as
                // a vertical earth face.
                string wk = p.Wall == "larsen" ? "cừ Larsen" : p.Wall == "diaphragm" ? "tường vây" : p.Wall == "pilewall" ? "tường cọc" : "vách đất đứng";
                fiveNotes.Add($"{p.Name}: {wk} chu vi {CoordText.F(p.Perimeter, 1)} m, diện tích vách (mặt đất tới đáy) {CoordText.F(p.WallArea, 1)} m²");
            }
            else if (p.SlopeArea > 0.0005)
            {
                fiveNotes.Add($"{p.Name}: diện tích mái {CoordText.F(p.SlopeArea, 1)} m²");
            }
        }
        // Tường chắn theo tuyến: cọc, cừ, tường vây
        foreach (var w in r.Walls)
        {
            string obj = w.Name ?? "Tuyến";
            // Wall lines never add to the cut, fill or soil-group totals; they only list
            // quantities.
            if (!w.Ok) { _vols.Add(new(obj, obj, "Tuyến tường chắn", "Tuyến chưa hợp lệ", "", 0d, "", true)); continue; }
            _vols.Add(new(obj, obj, w.KindName ?? "Tuyến tường chắn",
                (w.Closed ? "Khép kín, " : "") + "dài tuyến", "", w.Len, "m", true));
            var ws = w.Sheet;
            if (ws is not null && ws.N > 0)
            {
                // The sheet pile label uses the name, then the type, then a fixed default.
                string cuName = "Cừ " + (ws.Name ?? ws.Type ?? "Larsen");
                _vols.Add(new("", obj, cuName,
                    (ws.Corners > 0 ? ws.Corners + " cọc góc, " : "") + "dài cây đặt hàng "
                    + CoordText.F(ws.Len, 1) + " m",
                    "", ws.N, "cây"));
                _vols.Add(new("", obj, cuName, "Tổng dài cây", "", ws.SumLen, "m"));
                _vols.Add(new("", obj, cuName, "Thép cừ (" + CoordText.F(ws.Kg, 1) + " kg/m)", "", ws.T, "tấn"));
            }
            var wp = w.Pw;
            if (wp is not null && wp.N > 0)
            {
                string objName = "Tường cọc " + wp.Name;
                _vols.Add(new("", obj, objName, wp.LayoutName ?? "", "", wp.N, "cọc"));
                _vols.Add(new("", obj, objName,
                    "Tổng dài cọc, dài đặt hàng " + CoordText.F(wp.Len, 1) + " m",
                    "", wp.SumLen, "m"));
                if (wp.Segs > 0)
                    _vols.Add(new("", obj, objName,
                        "Đoạn cọc " + NumShort(wp.Seg) + " m, " + wp.Splices.ToString("#,0", CoordText.Vn) + " mối nối",
                        "", wp.Segs, "đoạn"));
                if (wp.VPile > 0)
                    _vols.Add(new("", obj, objName, "Bê tông cọc (lý thuyết)", "", wp.VPile, "m³"));
                if (wp.Cap)
                    _vols.Add(new("", obj, "Dầm mũ tường cọc",
                        NumShort(Math.Round(wp.CapB * 1000)) + " x " + NumShort(Math.Round(wp.CapH * 1000)) + " mm, dài " + CoordText.F(wp.CapLen, 1) + " m",
                        "", wp.VCap, "m³"));
            }
            var wd = w.Dw;
            if (wd is not null && wd.N > 0)
            {
                // Unlike the pit diaphragm row, the line version also states the maximum panel
                // depth.
                string dwName = "Tường vây dày " + CoordText.F(wd.T, 2) + " m";
                _vols.Add(new("", obj, dwName,
                    (wd.Corners > 0 ? wd.Corners + " panel góc, " : "")
                    + wd.Bites.ToString("#,0", CoordText.Vn) + " nhát gầu "
                    + CoordText.F(wd.Grab, 2) + " m, sâu "
                    + CoordText.F(wd.MaxDepth, 2) + " m",
                    "", wd.N, "panel"));
                _vols.Add(new("", obj, dwName, "Bê tông tường (lý thuyết)", "", wd.V, "m³"));
                _vols.Add(new("", obj, dwName, "Diện tích tường (dài tim x sâu panel)", "", wd.Area, "m²"));
                if (wd.Joints > 0)
                    _vols.Add(new("", obj, dwName,
                        "Khớp nối: " + wd.JointName + ", " + wd.Joints.ToString("#,0", CoordText.Vn)
                        + " khớp (dài theo sâu panel)", "", wd.JointLen, "m"));
                if (wd.Guide && wd.GuideV > 0)
                {
                    _vols.Add(new("", obj, "Tường dẫn hướng",
                        "2 bên rãnh, cao " + CoordText.F(wd.GuideH, 2)
                        + " m, dày " + CoordText.F(wd.GuideB, 2) + " m",
                        "", wd.GuideV, "m³"));
                    _vols.Add(new("", obj, "Tường dẫn hướng", "Ván khuôn mặt phía rãnh",
                        "", wd.GuideForm, "m²"));
                }
            }
        }
        // Lớp phủ mặt: diện tích, khối lượng theo bề dày
        foreach (var cv in r.Covers)
        {
            // An unknown cover kind is shown by its raw key. The volume row appears only when a
            // thickness yields a nonzero volume.
            string actn = TerrainSoils.AreaKinds.TryGetValue(cv.Kind, out var cl) ? cl : cv.Kind;
            _vols.Add(new(cv.Name, cv.Name, actn, "Diện tích mặt bằng", "", cv.Area, "m²", true));
            if (cv.Volume >= 0.0005)
                _vols.Add(new("", cv.Name, actn, "Dày " + NumShort(cv.Thick) + " m", "", cv.Volume, "m³"));
        }
        // The summary is the total cut, then the per-group split, then the fill with required
        // soil, and finally the pit notes, one per line.
        var sb = new StringBuilder();
        sb.Append("Tổng đào ").Append(CoordText.F(totalCut, 2)).Append(" m³");
        // Groups whose total rounds away below the threshold are dropped, and an empty key is
        // labelled as ungraded.
        var byGradeList = byGrade.Where(kv => kv.Value >= 0.0005)
            .Select(kv => (string.IsNullOrEmpty(kv.Key) ? "chưa ghi cấp" : "cấp " + kv.Key) + " " + CoordText.F(kv.Value, 2) + " m³")
            .ToList();
        if (byGradeList.Count > 0) sb.Append(" (").Append(string.Join("; ", byGradeList)).Append(')');
        if (totalFill > 0.0005)
            sb.Append(". Tổng đắp, lấp ").Append(CoordText.F(totalFill, 2)).Append(" m³ (đất cần ").Append(CoordText.F(needTotal, 2)).Append(" m³)");
        sb.Append('.');
        if (fiveNotes.Count > 0)
        {
            sb.Append('\n');
            sb.Append(string.Join("\n", fiveNotes));
        }
        TxtVolSummary.Text = sb.ToString();
        // `r.Ms` is in milliseconds; e.g. 1530 is shown as 1.5 seconds.
        TxtVolInfo.Text = "Hố đào tính từ mặt sau san nền; hố chồng nhau thì phần chung tính ở mỗi hố. " +
            "Đối chiếu lăng trụ V = H/6 (A1 + 4Am + A2) chỉ để kiểm, không cộng vào tổng. " +
            "Đưa vào dự toán: nút Địa hình ở tab Dự toán. " +
            CoordText.F(r.Ms / 1000.0, 1) + " giây.";
    }

    // Copy bảng khối lượng ra clipboard dạng TSV, dán thẳng vào Excel
    private void BtnCopyVolumes_Click(object sender, RoutedEventArgs e)
    {
        // Nothing is copied before the first calculation; the user gets a status hint instead.
        if (_vols.Count == 0) { Status("Chưa có bảng khối lượng. Bấm Tính khối lượng trước.", false); return; }
        // A cloned copy is used so the change does not alter the shared culture settings.
        var inv = (NumberFormatInfo)CultureInfo.CurrentCulture.NumberFormat.Clone();
        inv.NumberGroupSeparator = ""; // dán vào Excel thì số phải là số thuần
        var sb = new StringBuilder("Hạng mục\tCông việc, đợt\tLớp đất, ghi chú\tCấp đất\tKhối lượng\tĐơn vị\r\n");
        foreach (var v in _vols)
            sb.Append(v.PitFull).Append('\t').Append(v.Stage).Append('\t').Append(v.Layer).Append('\t').Append(v.Grade).Append('\t')
              .Append(Math.Round(v.Vol, 3).ToString("0.###", inv)).Append('\t').Append(v.Unit).Append("\r\n");
        // Clipboard access can throw, for example when another process holds the clipboard, so the
        // failure is reported as an error status rather than crashing.
        try { Clipboard.SetText(sb.ToString()); Status("Đã copy bảng khối lượng, dán vào Excel.", false); }
        catch (Exception ex) { Status("Không copy được: " + ex.Message, true); }
    }
}
