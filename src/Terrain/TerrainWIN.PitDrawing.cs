/*
 * Keeps the pit panel in step with the selected pit and runs the drawing round trip with the 3D
 * View. UpdatePitInfo builds the summary text from the pit's computed info, then calls
 * UpdateWallUi and UpdateBottomGeo so the wall rows, notes and bottom hint match it. Drawing
 * starts in StartDrawAsync or StartEditAsync, which store a tag in _drawTag, ask TerrainBridge to
 * begin and hide the window. OnPitDrawn accepts only a result whose tag equals _drawTag, clears
 * it, shows the window again and routes the result by tag prefix. New or redrawn pits are applied
 * to a clone of the document, and the panel reloads only if Commit returns true.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using GalvoFen.Coord;

namespace GalvoFen.Terrain;

public partial class TerrainWIN
{
    // ── giao diện vách, cừ thép, tường cọc, tường vây theo chế độ đào ──────────

    private void UpdateWallUi()
    {
        string wk = WallKey;
        // A missing selection counts as a pit that is not built from structure.
        bool strc = SelectedPit?.Pit.IsStruct ?? false;
        // The slope ratio box is editable only in "slope" mode.
        TxtM.IsEnabled = wk == "slope";
        bool pw = wk == "pilewall";
        // Per-edge wall kinds apply only in sheet pile or pile wall mode on ordinary pits; struct
        // pits and ramps never get them.
        bool pitEdges = (wk == "larsen" || pw) && !strc
            && !(SelectedPit?.Pit.IsRamp ?? false);
        // The edge panel also needs at least three edge rows, the smallest closed outline.
        PanelPitEdges.Visibility = pitEdges && _edges.Count >= 3
            ? Visibility.Visible : Visibility.Collapsed;
        // An empty Kind falls back to the mode default: FPw in pilewall mode, "larsen" otherwise.
        // For example, pilewall with kinds ["", "larsen"] gives [FPw, "larsen"], so both the sheet
        // rows and the pile rows are shown.
        var pitKinds = pitEdges
            ? _edges.Select(r => r.Kind.Length > 0 ? r.Kind : pw ? FPw : "larsen").ToList()
            : new List<string>();
        // cừ, tường cọc, hay cả hai theo cạnh
        bool wallLarsen = wk == "larsen"
            || (pitKinds.Any(k => k.StartsWith("larsen", System.StringComparison.Ordinal)));
        // Kinds are matched by prefix, so any kind starting with FPw turns the pile wall rows on
        // even outside pilewall mode.
        bool wallPile = pw || pitKinds.Any(k => k.StartsWith(FPw, System.StringComparison.Ordinal));
        // The embedment box applies to sheet pile, diaphragm and pile wall modes.
        TxtEmbed.IsEnabled = wk is "larsen" or "diaphragm" || pw;
        // The sheet controls are enabled whenever any edge uses sheet piles, not only in larsen
        // mode.
        CbbSheet.IsEnabled = TxtSheetLen.IsEnabled = TxtSheetUp.IsEnabled
            = ChkSheetLod.IsEnabled = CbbSheetMode.IsEnabled = wallLarsen;
        // Info stays null until the pit has been built, so every use below is null-guarded.
        var pit = SelectedPit?.Info;
        // dòng tường cọc
        var pileVis = wallPile ? Visibility.Visible : Visibility.Collapsed;
        (PanelPw1.Visibility, PanelPw2.Visibility, LblPw1.Visibility, LblPw2.Visibility,
            PanelPwCap.Visibility, LblPwCap.Visibility)
            = (pileVis, pileVis, pileVis, pileVis, pileVis, pileVis);
        (RowPw1.Height, RowPw2.Height, RowPwCap.Height)
            = (new GridLength(wallPile ? 30 : 0), new GridLength(wallPile ? 30 : 0),
                new GridLength(wallPile ? 30 : 0));
        // The diaphragm mode gets its own five rows of panels.
        bool defTridiv = wk == "diaphragm";
        // Sheet rows also show in modes that are neither pile wall nor diaphragm, so "slope",
        // "auto" and "vertical" keep them visible.
        bool sheet = wallLarsen || (!pw && !defTridiv);
        // The two sheet grid rows stay 30 tall in diaphragm mode even though their panels are
        // collapsed there.
        var sheetVis = sheet ? Visibility.Visible : Visibility.Collapsed;
        (PanelSheet1.Visibility, PanelSheet2.Visibility, LblWall1.Visibility, LblWall2.Visibility)
            = (sheetVis, sheetVis, sheetVis, sheetVis);
        (RowSheet1.Height, RowSheet2.Height)
            = (new GridLength(sheet || defTridiv ? 30 : 0),
                new GridLength(sheet || defTridiv ? 30 : 0));
        // The diaphragm panels and labels are visible only in diaphragm mode.
        var defVis = defTridiv ? Visibility.Visible : Visibility.Collapsed;
        (PanelDw1.Visibility, PanelDw2.Visibility, PanelDw3.Visibility, PanelDw4.Visibility,
            PanelDw5.Visibility)
            = (defVis, defVis, defVis, defVis, defVis);
        (LblDw1.Visibility, LblDw2.Visibility, LblDw3.Visibility, LblDw4.Visibility, LblDw5.Visibility)
            = (defVis, defVis, defVis, defVis, defVis);
        // In diaphragm mode the pile wall rows, which were set to 0 above when no pile kind is
        // used, are forced back to 30 tall, and UpdateDwUi runs only in this case.
        if (defTridiv)
        {
            (RowPw1.Height, RowPw2.Height, RowPwCap.Height)
                = (new GridLength(30), new GridLength(30), new GridLength(30));
            UpdateDwUi();
        }
        // UpdatePwUi runs in every mode, after the visibility has been settled.
        UpdatePwUi();
        // The pile note shows a count only when the built info has at least one pile; the cap beam
        // volume is appended only when Cap is set.
        TxtPwNote.Text = wallPile && pit?.Pw is { N: > 0 } pw1
            ? "đang dựng " + pw1.N.ToString("#,0", CoordText.Vn) + " cọc" +
                (pw1.Cap ? $", dầm mũ {CoordText.F(pw1.VCap, 2)} m³" : "")
            : "";
        // With built sheets, the note gives count and tonnage; otherwise, in larsen mode with the
        // "low" level of detail, it says flat panels are being built.
        TxtSheetNote.Text = wallLarsen && pit?.Sheet is { N: > 0 } s
            ? $"đang dựng {s.N.ToString("#,0", CoordText.Vn)} cây, {CoordText.F(s.T, 2)} tấn"
            : (wk == "larsen" && SelectedPit?.Pit.SheetLod == "low" ? "đang dựng tấm phẳng" : "");
        // Larsen, diaphragm and pilewall keys match only for struct pits; for ordinary pits they
        // fall through to the last arm, the same text as any unlisted key.
        TxtMNote.Text = wk switch
        {
            "auto" => strc
                ? pit is { Ok: true, Vertical: false }
                    ? $"theo TCVN 4447 từng mảnh, thoải nhất 1 : {NumShort(pit.M)}"
                    : "theo TCVN 4447, từng mảnh"
                : pit is { Ok: true, Vertical: false }
                    ? $"theo TCVN 4447: 1 : {NumShort(pit.M)}"
                    : "theo TCVN 4447 (Bảng 11)",
            "larsen" or "diaphragm" or "pilewall"
                when strc => "theo đường bao ngoài các mảnh, chân dưới đáy thấp nhất",
            "slope" => "",
            "vertical" => "vách đứng, sâu giới hạn theo Bảng 10",
            _ => "vách đứng có chống",
        };
        // The pit type controls are refreshed last, after all wall rows are set.
        UpdatePitTypeUi();
    }
    private void TxtBottom_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Text set by code while _filling, or before the window has loaded, must not trigger the
        // hint update.
        if (_filling || !IsLoaded)
        {
            return;
        }
        UpdateBottomGeo();
    }

    private void UpdateBottomGeo()
    {
        // An unparseable bottom value clears the hint instead of showing stale numbers.
        if (!CoordText.TryNum(TxtBottom.Text, out double z))
        {
            TxtBottomGeo.Text = "";
            return;
        }
        var parts = new List<string>();
        var pit = SelectedPit?.Info;
        if (SelectedPit?.Pit.IsStruct ?? false)
        {
            // For struct pits the entered bottom is described as the lowest one.
            parts.Add("thấp nhất");
        }
        if (pit?.Ok == true)
        {
            // Depth is ground top minus bottom, clamped at zero: Top 12.5 and z 10 give 2.5 m, and
            // a bottom above ground gives 0.
            parts.Add($"sâu khoảng {CoordText.F(System.Math.Max(0, pit.Top - z), 2)} m");
        }
        if (Geo is { } g)
        {
            // The entered z is local; adding Geo's H gives the national elevation, e.g. H 4.2 and
            // z -3 give 1.2.
            parts.Add($"cao độ quốc gia {CoordText.F(g.H + z, 3)}");
        }
        TxtBottomGeo.Text = string.Join(", ", parts);
    }

    private void UpdatePitInfo()
    {
        var row = SelectedPit;
        var info = row?.Info;
        if (row == null)
        {
            // With no selection, the message depends on whether the project has any pits at all.
            TxtPitInfo.Text = _pits.Count == 0
                ? "Chưa có hố đào. Bấm Vẽ hố mới hoặc chọn móng, sàn hầm trong 3D rồi bấm Từ cấu kiện chọn."
                : "Chọn 1 hố trong bảng.";
            TxtPitWarn.Text = "";
            return;
        }
        if (info == null)
        {
            // Null info means either there is no ground yet or the build has not finished.
            TxtPitInfo.Text = TerrainService.Instance.Doc.Ground == null
                ? "Chưa có mặt đất: dựng ở tab Mặt đất."
                : "Đang dựng...";
            TxtPitWarn.Text = "";
            return;
        }
        var sb = new System.Text.StringBuilder();
        // Ramp, struct and ordinary pits get different summaries; a failed build (Ok false) adds
        // no summary text, but its warnings are still listed below.
        if (info.Ok && row.Pit.IsRamp)
        {
            sb.Append("Dốc dài ").Append(CoordText.F(info.RampLength, 1))
                .Append(" m từ đáy hố lên mặt đất, mái 1 : ").Append(NumShort(info.M)).Append('.');
            // The ramp slope is shown as 1 : 1/Slope, with Slope floored at 0.01 to keep the ratio
            // finite; Slope 0.125 gives 1 : 8.
            TxtRampNote.Text = row.Pit.Ramp is { } rp
                ? $"1 : {NumShort(System.Math.Round(1.0 / System.Math.Max(0.01, rp.Slope), 1))}"
                : "";
        }
        else if (info.Ok && row.Pit.IsStruct)
        {
            // hố theo kết cấu ngầm
            sb.Append(info.Parts).Append(" mảnh đáy theo kết cấu ngầm, diện tích đáy ")
                .Append(CoordText.F(info.Area, 1)).Append(" m². ")
                .Append("Mặt đất cao nhất Z = ").Append(CoordText.F(info.Top, 2))
                .Append(" m, sâu nhất ").Append(CoordText.F(info.Depth, 2)).Append(" m. ")
                .Append(info.Vertical ? "Vách đứng."
                    : $"{(row.Pit.Wall == "auto" ? "Mái theo từng mảnh, thoải nhất 1 : " + NumShort(info.M) + "." : "Mái 1 : " + NumShort(info.M) + ".")}");
            // Each stage adds one round to the first dig, so 2 stages read "3 đợt đào".
            int q = row.Pit.Stages.Count;
            if (q > 0)
            {
                sb.Append(' ').Append(q + 1).Append(" đợt đào.");
            }
            if (row.Pit.FillLevel is { } fl)
            {
                sb.Append(" Lấp tới Z = ").Append(CoordText.F(fl, 2)).Append(" m.");
            }
        }
        else if (info.Ok)
        {
            // Ordinary pits report area and perimeter of the bottom and a single ground level,
            // unlike the per-part struct summary.
            sb.Append("Đáy ").Append(CoordText.F(info.Area, 1)).Append(" m², chu vi ")
                .Append(CoordText.F(info.Perimeter, 1)).Append(" m. ")
                .Append("Mặt đất tại hố Z = ").Append(CoordText.F(info.Top, 2))
                .Append(" m, sâu ").Append(CoordText.F(info.Depth, 2)).Append(" m. ")
                .Append(info.Vertical ? "Vách đứng." : $"Mái 1 : {NumShort(info.M)}.");
            int s = row.Pit.Stages.Count;
            if (s > 0)
            {
                sb.Append(' ').Append(s + 1).Append(" đợt đào.");
            }
            if (row.Pit.FillLevel is { } fl)
            {
                sb.Append(" Lấp tới Z = ").Append(CoordText.F(fl, 2)).Append(" m.");
            }
        }
        // The sheet name falls back to the type, then to "Larsen"; "contact" marks all piles,
        // while "mixed" gives the number driven in contact.
        if (info.Ok && info.Sheet is { N: > 0 } pw)
        {
            // bao nhiêu cây đóng, bao nhiêu cây đóng tiếp xúc, bao nhiêu cọc góc
            sb.Append(" Cừ ").Append(pw.Name ?? pw.Type ?? "Larsen").Append(": ")
                .Append(pw.N.ToString("#,0", CoordText.Vn)).Append(" cây")
                .Append(pw.Mode == "contact" ? " đóng tiếp xúc"
                    : pw.Mode == "mixed"
                        ? $" ({pw.Contact.ToString("#,0", CoordText.Vn)} cây đóng tiếp xúc)"
                        : "")
                .Append(pw.Corners > 0
                    ? ", " + pw.Corners.ToString() + " cọc góc" : "")
                .Append(", dài nhất ").Append(CoordText.F(pw.MaxLen, 2))
                .Append(" m (đặt hàng ").Append(CoordText.F(pw.Len, 1)).Append(" m)")
                .Append(", tổng ").Append(CoordText.F(pw.SumLen, 1)).Append(" m, ")
                .Append(CoordText.F(pw.T, 2)).Append(" tấn, tường ")
                .Append(CoordText.F(pw.Area, 1)).Append(" m², ngàm dưới đáy ít nhất ")
                .Append(CoordText.F(pw.EmbedMin, 2)).Append(" m.");
        }
        // Missing name or layout name prints as empty text rather than failing.
        if (info.Ok && info.Pw is { N: > 0 } pp)
        {
            // cọc, dầm mũ, lưới vữa phun
            sb.Append(" Tường cọc ").Append(pp.Name ?? "").Append(", ")
                .Append((pp.LayoutName ?? "").ToLowerInvariant()).Append(": ")
                .Append(pp.N.ToString("#,0", CoordText.Vn)).Append(" cọc, dài nhất ")
                .Append(CoordText.F(pp.MaxLen, 2)).Append(" m (đặt hàng ")
                .Append(CoordText.F(pp.Len, 1)).Append(" m), tổng ")
                .Append(CoordText.F(pp.SumLen, 1)).Append(" m");
            // Segment and splice counts appear only when the piles are split into segments.
            if (pp.Segs > 0)
            {
                sb.Append(", ").Append(pp.Segs.ToString("#,0", CoordText.Vn))
                    .Append(" đoạn ").Append(NumShort(pp.Seg)).Append(" m, ")
                    .Append(pp.Splices.ToString("#,0", CoordText.Vn)).Append(" mối nối");
            }
            if (pp.VPile > 0)
            {
                sb.Append(", bê tông cọc ").Append(CoordText.F(pp.VPile, 2)).Append(" m³");
            }
            if (pp.Cap)
            {
                // Cap width and height are in metres and printed in millimetres, e.g. 0.6 by 0.8
                // prints as 600 x 800.
                sb.Append(", dầm mũ ").Append(NumShort(System.Math.Round(pp.CapB * 1000)))
                    .Append(" x ").Append(NumShort(System.Math.Round(pp.CapH * 1000)))
                    .Append(" dài ").Append(CoordText.F(pp.CapLen, 1)).Append(" m, ")
                    .Append(CoordText.F(pp.VCap, 2)).Append(" m³");
            }
            if (pp.FaceArea > 0)
            {
                sb.Append(", lưới thép vữa phun ").Append(CoordText.F(pp.FaceArea, 1)).Append(" m²");
            }
            sb.Append(", ngàm dưới đáy ít nhất ").Append(CoordText.F(pp.EmbedMin, 2)).Append(" m.");
        }
        if (info.Ok && info.Dw is { N: > 0 } dw)
        {
            sb.Append(" Tường vây dày ").Append(CoordText.F(dw.T, 2)).Append(" m: ")
                .Append(dw.N.ToString("#,0", CoordText.Vn)).Append(" panel");
            if (dw.Corners > 0)
            {
                sb.Append(" (").Append(dw.Corners).Append(" panel góc)");
            }
            if (dw.MaxLen > 0)
            {
                // Lengths within 0.005 m of each other print as one value instead of a range.
                sb.Append(", panel thẳng dài ")
                    .Append(System.Math.Abs(dw.MaxLen - dw.MinLen) < 0.005
                        ? CoordText.F(dw.MaxLen, 2)
                        : CoordText.F(dw.MinLen, 2) + " đến " + CoordText.F(dw.MaxLen, 2))
                    .Append(" m");
            }
            sb.Append(", ").Append(dw.Bites.ToString("#,0", CoordText.Vn))
                .Append(" nhát gầu, bê tông ").Append(CoordText.F(dw.V, 1))
                .Append(" m³, tường ").Append(CoordText.F(dw.Area, 1))
                .Append(" m², sâu nhất ").Append(CoordText.F(dw.MaxDepth, 2))
                .Append(" m, ngàm dưới đáy ít nhất ")
                .Append(CoordText.F(dw.EmbedMin, 2)).Append(" m.");
            // At most 15 sequence entries are listed, with "..." when more exist.
            if (dw.Seq.Count > 0)
            {
                sb.Append(" Thứ tự thi công: ")
                    .Append(string.Join(", ", dw.Seq.Take(15)))
                    .Append(dw.Seq.Count > 15 ? "..." : "").Append('.');
            }
            if (dw.Joints > 0)
            {
                sb.Append(" Khớp nối: ").Append(dw.JointName).Append(", ")
                    .Append(dw.Joints.ToString("#,0", CoordText.Vn)).Append(" khớp.");
            }
            // The rig count is mentioned only when more than one rig works in parallel.
            if (dw.Rigs > 1)
            {
                sb.Append(' ').Append(dw.Rigs).Append(" máy đào chạy song song.");
            }
            if (dw.Guide)
            {
                sb.Append(" Tường dẫn hướng 2 bên cao ").Append(CoordText.F(dw.GuideH, 2))
                    .Append(" m, dày ").Append(CoordText.F(dw.GuideB, 2))
                    .Append(" m: bê tông ").Append(CoordText.F(dw.GuideV, 1)).Append(" m³.");
            }
        }
        TxtPitInfo.Text = sb.ToString();
        // Pit warnings and diaphragm warnings are merged, one per line.
        TxtPitWarn.Text = string.Join("\n", info.Warnings.Concat(info.Dw?.Warnings ?? new List<string>()));
        // The wall rows and the bottom hint depend on the info just shown, so they are refreshed
        // after it.
        UpdateWallUi();
        UpdateBottomGeo();
    }

    // Tên chưa dùng: prefix 1, 2, ...
    private string NewPitName(string prefix)
    {
        // Name comparison ignores case, so "hố đào 3" blocks "Hố đào 3".
        var used = new HashSet<string>(
            TerrainService.Instance.Doc.Pits.Select(p => p.Name),
            System.StringComparer.OrdinalIgnoreCase);
        // Counting starts after the number of existing pits of any prefix: with two pits the first
        // try is 3, and if that name is taken, 4, and so on.
        int i = used.Count + 1;
        while (used.Contains($"{prefix} {i}"))
        {
            i++;
        }
        return $"{prefix} {i}";
    }

    // Cao độ tham chiếu cho hố mới: mặt đất hiện tại, mặc định Z = 0
    private static double GroundRef(TerrainDoc doc)
    {
        // The last build's lowest existing ground is preferred; an empty build or no build falls
        // back to the ground level, then to 0.
        var b = TerrainService.Instance.LastBuild;
        if (b?.Info != null && !b.Empty)
        {
            return b.Info.EgMin;
        }
        return doc.Ground?.Level ?? 0;
    }

    // Chưa có mặt đất: tạo phẳng tại ô cao độ hiện tại
    private bool EnsureGround(TerrainDoc doc)
    {
        // Returns true only when it created a ground, so the caller can report it.
        if (doc.Ground != null)
        {
            return false;
        }
        // An unparseable level box gives a flat ground at 0.
        double lv = CoordText.TryNum(TxtLevel.Text, out double z) ? z : 0;
        doc.Ground = new TerrainGround { Source = "plane", Level = lv };
        // Default layers are added only when the document has none.
        if (doc.Layers.Count == 0)
        {
            doc.Layers = TerrainDoc.DefaultLayers();
        }
        return true;
    }

    // ── vẽ trong 3D View ─────────────────────────────────────────────────

    private async void BtnDraw_Click(object sender, RoutedEventArgs e)
    {
        await StartDrawAsync("new", "pit");
    }

    private async void BtnRedraw_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedPit is not { } row)
        {
            Status("Chọn 1 hố trong bảng.", true);
            return;
        }
        // Ramps and struct pits have no drawn outline to redraw, so they are refused with a hint.
        if (row.Pit.IsRamp)
        {
            Status("Dốc xuống hố: sửa rộng, độ dốc rồi Áp dụng, hoặc xoá rồi thêm lại.", true);
            return;
        }
        if (row.Pit.IsStruct)
        {
            Status(StructEditNote, true);
            return;
        }
        // The "re:" prefix tells OnPitDrawn to replace the outline of this pit id.
        await StartDrawAsync("re:" + row.Pit.Id, "pit");
    }

    private async void BtnRamp_Click(object sender, RoutedEventArgs e)
    {
        // A ramp can only be attached to a main pit, never to another ramp.
        if (SelectedPit is not { } row || row.Pit.IsRamp)
        {
            Status("Chọn 1 hố chính trong bảng.", true);
            return;
        }
        await StartDrawAsync("ramp:" + row.Pit.Id, "ramp");
    }

    private async void BtnPitEdit_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedPit is not { } row)
        {
            Status("Chọn 1 hố trong bảng.", true);
            return;
        }
        if (row.Pit.IsRamp)
        {
            Status("Dốc xuống hố tự dựng theo điểm đầu, hướng, bề rộng: sửa các ô rồi Áp dụng.", true);
            return;
        }
        if (row.Pit.IsStruct)
        {
            Status(StructEditNote, true);
            return;
        }
        // Editing needs an existing outline of at least three vertices to drag.
        if (row.Pit.Poly.Count < 3)
        {
            Status("Hố chưa có đa giác đáy.", true);
            return;
        }
        await StartEditAsync("edit:pit:" + row.Pit.Id, row.Pit.Poly);
    }

    private async Task StartDrawAsync(string tag, string kind)
    {
        // The bridge is checked first; _closed is checked after that await because the window may
        // close while waiting.
        if (!await TerrainBridge.IsReadyAsync())
        {
            Status("3D View chưa sẵn sàng, mở tab 3D rồi thử lại.", true);
            return;
        }
        if (_closed)
        {
            return;
        }
        // A pending drawing is cancelled before the new one; replacing _drawTag also makes
        // OnPitDrawn ignore a late result from it.
        if (_drawTag != null)
        {
            await TerrainBridge.CancelDrawAsync();
        }
        _drawTag = tag;
        await TerrainBridge.DrawPitAsync(tag, kind);
        // Hiding follows the bridge call and happens only while _drawTag is set.
        TuckAway();
        // Kinds not listed, including "pit", get the polygon prompt.
        Status(kind switch
        {
            "ramp" => "Bấm điểm đầu dốc ở đáy hố (sát mép), rồi bấm điểm thứ 2 theo hướng đi lên. Esc để thôi.",
            "point" => "Bấm vị trí hố khoan trên mặt đất trong vùng 3D. Esc để thôi.",
            "dig" => "Bấm các đỉnh vùng của đợt đào trong vùng 3D hoặc trên mặt bằng 2D. Enter để xong, Esc để thôi.",
            "lane" => "Bấm các đỉnh của luống đào (theo thứ tự đào) trong vùng 3D hoặc trên mặt bằng 2D. Enter để xong, Esc để thôi.",
            "dir" => "Bấm điểm bắt đầu đào (phía cổng chính) rồi điểm thứ 2 theo hướng mũi đào tiến tới. Esc để thôi.",
            "area" => "Bấm các đỉnh của vùng trong vùng 3D (bám góc mô hình). Shift giữ vuông góc, Backspace bỏ điểm, Enter để xong, Esc để thôi.",
            _ => "Bấm các đỉnh đáy hố trong vùng 3D (bám góc mô hình). Shift giữ vuông góc, Backspace bỏ điểm, Enter để xong, Esc để thôi.",
        }, false);
    }

    private async Task StartEditAsync(string tag, List<double[]> poly)
    {
        if (!await TerrainBridge.IsReadyAsync())
        {
            Status("3D View chưa sẵn sàng, mở tab 3D rồi thử lại.", true);
            return;
        }
        if (_closed)
        {
            return;
        }
        if (_drawTag != null)
        {
            await TerrainBridge.CancelDrawAsync();
        }
        _drawTag = tag;
        // Same order as StartDrawAsync: readiness, close check, cancel, tag, then hide.
        await TerrainBridge.EditPolyAsync(tag, poly);
        TuckAway();
        Status("Kéo các đỉnh trong vùng 3D (chấm trắng giữa cạnh: thêm đỉnh, Delete: bỏ đỉnh). Enter để xong, Esc để thôi.", false);
    }

    // Thu gọn để 3D View hiện toàn khung
    private void TuckAway()
    {
        // _tucked records that this method hid the window, so Untuck shows it only in that case.
        if (_tucked || _closed || _drawTag == null)
        {
            return;
        }
        _tucked = true;
        Hide();
    }

    private void Untuck()
    {
        if (!_tucked || _closed)
        {
            return;
        }
        _tucked = false;
        Show();
        // Activate brings focus back after the 3D View had it.
        Activate();
    }

    private void OnPitDrawn(TerrainDrawnPit d)
    {
        // Results after closing, or with a tag other than the current one, are dropped.
        if (_closed || d.Tag != _drawTag)
        {
            return;
        }
        // The tag is cleared before routing, so a second result with the same tag is ignored.
        _drawTag = null;
        Untuck();
        if (d.Tag.StartsWith("hole:", System.StringComparison.Ordinal))
        {
            OnHoleDrawn(d);
            return;
        }
        if (d.Tag.StartsWith("dig:", System.StringComparison.Ordinal)
            || d.Tag.StartsWith("lane:", System.StringComparison.Ordinal)
            || d.Tag.StartsWith("dir:", System.StringComparison.Ordinal))
        {
            OnDigDrawn(d);
            return;
        }
        if (d.Tag.StartsWith("ramp:", System.StringComparison.Ordinal))
        {
            // The pit id follows the five-character "ramp:" prefix.
            AddRamp(d.Tag[5..], d.Poly);
            return;
        }
        if (d.Tag.StartsWith("area:", System.StringComparison.Ordinal))
        {
            OnAreaDrawn(d);
            return;
        }
        // Every remaining tag describes a pit outline, which needs at least three vertices.
        if (d.Poly.Count < 3)
        {
            Status("Hố cần ít nhất 3 đỉnh.", true);
            return;
        }

        // Changes go to a clone; the live document changes only through Commit.
        var doc = TerrainService.Instance.Doc.Clone();
        // This runs before the redraw check, so a redraw can also create the flat ground.
        bool madeGround = EnsureGround(doc);
        if (d.Tag.StartsWith("re:", System.StringComparison.Ordinal))
        {
            // vẽ lại: chỉ đổi đáy, giữ mái, cao độ đáy và cấu hình đào
            string id = d.Tag[3..];
            var p = doc.Pits.FirstOrDefault(x => x.Id == id);
            if (p == null)
            {
                Status("Hố vừa vẽ lại không còn trong dự án.", true);
                return;
            }
            // Only x and y are kept from each drawn point; the stored bottom elevation is left as
            // is.
            p.SetPoly(d.Poly.Select(q => new[] { q[0], q[1] }).ToList());
            if (Commit(doc, "Đang dựng địa hình..."))
            {
                ReloadPits(TerrainService.Instance.Doc, id);
                Status($"Đã vẽ lại đáy hố \"{p.Name}\".", false);
            }
            return;
        }
        // The ground height from the drawn result is preferred over GroundRef.
        double gz = d.GMin ?? GroundRef(doc);
        var last = doc.Pits.LastOrDefault(x => x.Host == null);
        // With ground at 10: a drawn ZMin of 8 (below 9.7) is used; otherwise the last main pit's
        // bottom is reused if it lies strictly between 2 and 9.5; otherwise the bottom is 8, two
        // metres down.
        double bottom = d.ZMin < gz - 0.3
            ? d.ZMin
            : last != null && last.Bottom < gz - 0.5 && last.Bottom > gz - 8 ? last.Bottom : gz - 2;
        // A new pit starts with automatic walls, slope 1.0 and a bottom rounded to the millimetre.
        var pit = new TerrainPit
        {
            Id = TerrainSoils.NewPitId(),
            Name = NewPitName("Hố đào"),
            Poly = d.Poly.Select(q => new[] { q[0], q[1] }).ToList(),
            Bottom = System.Math.Round(bottom, 3),
            Wall = "auto",
            M = 1.0,
        };
        doc.Pits.Add(pit);
        // If Commit fails, the clone, including any created ground, is dropped and nothing is
        // reloaded.
        if (!Commit(doc, "Đang dựng địa hình..."))
        {
            return;
        }
        ReloadPits(TerrainService.Instance.Doc, pit.Id);
        // The message names the ground level when a flat ground was created for this pit.
        Status($"Đã thêm \"{pit.Name}\"" + (madeGround
            ? $" (tạo mặt đất phẳng Z = {NumShort(doc.Ground!.Level)})" : "")
            + ". Sửa cao độ đáy, vách rồi bấm Áp dụng.", false);
        // The bottom box gets focus with its text selected, so the next edit replaces the guessed
        // bottom.
        Activate();
        TxtBottom.Focus();
        TxtBottom.SelectAll();
    }
}
