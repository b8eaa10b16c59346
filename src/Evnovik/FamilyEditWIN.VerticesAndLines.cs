/*
 * Handlers for the editor's tables of reference planes, dimensions, solids with their profile
 * loops and vertices, and symbol lines with their vertices. Most handlers follow one path: check
 * the grid selection, gather input through Ask prompts, move the _sel* fields to the item being
 * created or changed, and pass the string returned by the matching _doc edit to Run together with
 * a status message. The symbol-line tables are filled here as well. The _filling flag keeps
 * selection and edit events that fire during a programmatic refill from feeding back into the
 * selection state or the document.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace GalvoFen.Evnovik;

public partial class FamilyEditWIN
{
    // Bảng Mặt.

    void BtnPlaneAdd_Click(object sender, RoutedEventArgs e)
    {
        // Mặt mới SONG SONG với mặt đang chọn.
        string from = (GridPlanes.SelectedItem as FamilyEditPlaneRow)?.Id ?? _selPlane;
        // The source plane is the one selected in the grid, or _selPlane when the grid has nothing
        // selected. It must still exist in the document, because its axis is read for the distance
        // prompt below.
        if (from == null || _doc.Plane(from) == null)
        { Status("Chọn 1 mặt ở bảng Mặt tham chiếu trước: mặt mới song song với mặt đó.", true); return; }
        // An empty or cancelled answer stops here. A non-null string from CheckPlaneId is an error
        // text, which is shown to the user instead of adding the plane.
        string id = Ask(this, "Thêm mặt tham chiếu", "Mã mặt mới (chữ cái không dấu, chữ số, gạch dưới):", FreePlaneId());
        if (string.IsNullOrEmpty(id)) return;
        string badId = _doc.CheckPlaneId(id, null);
        if (badId != null) { Status(badId, true); return; }
        string name = Ask(this, "Thêm mặt tham chiếu", "Tên hiện của mặt " + id + ":", id);
        // Only a null answer stops here, so an empty display name is passed on to AddPlane.
        if (name == null) return;
        // The distance is measured from the source plane along that plane's axis. It may be a
        // number in the document's length unit (negative values go toward the axis's negative
        // side) or a formula.
        string dist = Ask(this, "Thêm mặt tham chiếu", "Cách mặt " + from + " (số theo " + _doc.LenUnit + ", âm là về phía âm của phương " + FamilyEditDoc.AxisName(_doc.Plane(from).Axis) + "; hoặc công thức, vd b / 2):", "");
        if (string.IsNullOrEmpty(dist)) return;
        // The new id is selected before the add so that it is the one marked after the change. If
        // the add fails, the selection is not restored.
        _selPlane = id;
        Run(_doc.AddPlane(id, name, from, dist, "weak"), $"Đã thêm mặt {id} và kích thước tới mặt {from}.");
    }

    void BtnPlaneRename_Click(object sender, RoutedEventArgs e)
    {
        if (!(GridPlanes.SelectedItem is FamilyEditPlaneRow r)) { Status("Chọn 1 mặt ở bảng trước.", true); return; }
        if (!r.CanEdit) { Status("Mặt " + r.Id + " là mặt của mẫu: không đổi mã được.", true); return; }
        // The number of places that use the plane appears in the prompt only when it is above
        // zero.
        var uses = _doc.PlaneUses(r.Id);
        string id = Ask(this, "Đổi mã mặt", "Mã mới của mặt " + r.Id + (uses.Count > 0 ? $" (sửa theo ở {uses.Count} chỗ dùng)" : "") + ":", r.Id);
        // Returning the same id, or cancelling, leaves the document untouched.
        if (id == null || id == r.Id) return;
        _selPlane = id;
        Run(_doc.RenamePlane(r.Id, id), $"Đã đổi mã mặt {r.Id} thành {id}.");
    }

    void BtnPlaneDel_Click(object sender, RoutedEventArgs e)
    {
        if (!(GridPlanes.SelectedItem is FamilyEditPlaneRow r)) { Status("Chọn 1 mặt ở bảng trước.", true); return; }
        // The dimension count is taken before the removal so that the message can report how many
        // dimensions were removed along with the plane. For example, 7 before and 5 after gives
        // "2".
        int before = _doc.Dims.Count;
        if (!Run(_doc.RemovePlane(r.Id))) return;
        Status($"Đã xoá mặt {r.Id}" + (before > _doc.Dims.Count ? $" và {before - _doc.Dims.Count} kích thước nối với mặt" : "") + " (Ctrl+Z để hoàn tác).", false);
    }

    void GridPlanes_KeyDown(object sender, KeyEventArgs e)
    {
        // While a cell's TextBox has focus, F2 and Delete belong to the text editor, so the grid
        // shortcuts are skipped.
        if (Keyboard.FocusedElement is TextBox) return;
        if (e.Key == Key.F2 && GridPlanes.SelectedItem is FamilyEditPlaneRow) { BtnPlaneRename_Click(sender, e); e.Handled = true; }
        else if (e.Key == Key.Delete) { BtnPlaneDel_Click(sender, e); e.Handled = true; }
    }

    // Bảng Kích thước.

    void BtnDimAdd_Click(object sender, RoutedEventArgs e)
    {
        // The selected plane, if any, prefills the prompt as "Id, " so the user only has to type
        // the second plane.
        string from = (GridPlanes.SelectedItem as FamilyEditPlaneRow)?.Id; // gợi ý điền vào trước
        string ids = Ask(this, "Thêm kích thước", "2 mặt song song (vd Trai, Phai):", from != null ? from + ", " : "");
        if (string.IsNullOrEmpty(ids)) return;
        List<string> p = FamilyEditDoc.SplitIds(ids);
        // A plain dimension needs exactly two planes. Lists of three or more go through
        // BtnEqAdd_Click instead.
        if (p.Count != 2) { Status("Kích thước cần đúng 2 mặt (chia đều thì dùng Thêm chia đều).", true); return; }
        string val = Ask(this, "Thêm kích thước", "Khoảng từ " + p[0] + " tới " + p[1] + " (số theo " + _doc.LenUnit + " hoặc công thức, vd a / 2):", "");
        if (string.IsNullOrEmpty(val)) return;
        // The id that FreeDimId gives before the add becomes the selection and appears in the
        // success message.
        _selDim = _doc.FreeDimId();
        Run(_doc.AddDim(p[0], p[1], val), $"Đã thêm kích thước {_selDim}.");
    }

    void BtnEqAdd_Click(object sender, RoutedEventArgs e)
    {
        string ids = Ask(this, "Thêm chia đều", "Các mặt song song chia đều, theo thứ tự (vd Trai, TimX, Phai):", "");
        if (string.IsNullOrEmpty(ids)) return;
        _selDim = _doc.FreeDimId();
        Run(_doc.AddEq(FamilyEditDoc.SplitIds(ids)), $"Đã thêm chia đều {_selDim}.");
    }

    void BtnDimDel_Click(object sender, RoutedEventArgs e)
    {
        if (!(GridDims.SelectedItem is FamilyEditDimRow r)) { Status("Chọn 1 kích thước ở bảng trước.", true); return; }
        Run(_doc.RemoveDim(r.Id), $"Đã xoá kích thước {r.Id} (Ctrl+Z để hoàn tác).");
    }

    void GridDims_KeyDown(object sender, KeyEventArgs e)
    {
        if (Keyboard.FocusedElement is TextBox) return;
        if (e.Key == Key.Delete) { BtnDimDel_Click(sender, e); e.Handled = true; }
    }

    // Bảng Khối.

    void BtnSolidAdd_Click(object sender, RoutedEventArgs e)
    {
        // Khối mới: đùn giữa 2 mặt song song; biên dạng chữ nhật gồm 2 mặt trên mỗi phương còn lại.
        string id = Ask(this, "Thêm khối", "Mã khối mới:", _doc.FreeSolidId("Khoi"));
        // An empty or cancelled id stops here. A non-null result from CheckSolidId is the error to
        // show.
        if (string.IsNullOrEmpty(id)) return;
        string badId = _doc.CheckSolidId(id, null);
        if (badId != null) { Status(badId, true); return; }
        string ext = Ask(this, "Thêm khối", "Đùn từ mặt, tới mặt (2 mặt song song, vd MatDay, MatTren):", "");
        if (string.IsNullOrEmpty(ext)) return;
        List<string> p = FamilyEditDoc.SplitIds(ext);
        if (p.Count != 2) { Status("Khối cần đúng 2 mặt đùn.", true); return; }
        // The two profile axes are derived from the axis of the first extrusion plane. If that
        // plane is not found, the axis "z" is used instead, so the prompt still names two axes.
        var axes = FamilyEditDoc.PairOf(_doc.Plane(p[0])?.Axis ?? "z");
        string ads = Ask(this, "Thêm khối", "Biên dạng chữ nhật: 2 mặt phương " + FamilyEditDoc.AxisName(axes.Item1) + " và 2 mặt phương " + FamilyEditDoc.AxisName(axes.Item2) + " (vd Trai, Phai, Truoc, Sau):", "");
        if (string.IsNullOrEmpty(ads)) return;
        // The new solid is selected with its outer loop (index 0) and no vertex, which points the
        // profile table at the fresh rectangle.
        _selSolid = id; _selLoop = 0; _selVert = -1;
        Run(_doc.AddSolid(id, id, p[0], p[1], FamilyEditDoc.SplitIds(ads)), $"Đã thêm khối {id} (đặc, biên dạng chữ nhật). Sửa đỉnh ở bảng Biên dạng.");
    }

    void BtnSolidDup_Click(object sender, RoutedEventArgs e)
    {
        // Nhân bản khối thành khối mã mới (đổi mã bằng F2).
        if (!(GridSolids.SelectedItem is FamilyEditSolidRow r)) { Status("Chọn 1 khối ở bảng trước.", true); return; }
        // The copy's id exists only after CopySolid runs, so the selection is set after Run
        // succeeds, and Fill then rebuilds the tables with the copy selected.
        string res = _doc.CopySolid(r.Id, out string newId);
        if (!Run(res)) return;
        Status($"Đã nhân bản thành khối {newId} (F2 để đổi mã).", false);
        _selSolid = newId; _selLoop = 0; _selVert = -1;
        Fill();
    }

    void BtnSolidRename_Click(object sender, RoutedEventArgs e)
    {
        if (!(GridSolids.SelectedItem is FamilyEditSolidRow r)) { Status("Chọn 1 khối ở bảng trước.", true); return; }
        string id = Ask(this, "Đổi mã khối", "Mã mới của khối " + r.Id + ":", r.Id);
        if (id == null || id == r.Id) return;
        _selSolid = id;
        Run(_doc.RenameSolid(r.Id, id), $"Đã đổi mã khối {r.Id} thành {id}.");
    }

    void BtnSolidDel_Click(object sender, RoutedEventArgs e)
    {
        if (!(GridSolids.SelectedItem is FamilyEditSolidRow r)) { Status("Chọn 1 khối ở bảng trước.", true); return; }
        Run(_doc.RemoveSolid(r.Id), $"Đã xoá khối {r.Id} (Ctrl+Z để hoàn tác).");
    }

    void GridSolids_KeyDown(object sender, KeyEventArgs e)
    {
        if (Keyboard.FocusedElement is TextBox) return;
        if (e.Key == Key.F2) { BtnSolidRename_Click(sender, e); e.Handled = true; }
        else if (e.Key == Key.Delete) { BtnSolidDel_Click(sender, e); e.Handled = true; }
    }

    /// <summary>
    /// Guard shared by the hole and vertex handlers: it passes only when a solid is selected and
    /// that solid still exists in the document. Otherwise it reports an error and returns false.
    /// </summary>
    bool NeedSolid()
    {
        if (_selSolid != null && _doc.Solid(_selSolid) != null) return true;
        Status("Chọn 1 khối ở bảng Khối trước.", true);
        return false;
    }

    void BtnHoleAdd_Click(object sender, RoutedEventArgs e)
    {
        // Thêm lỗ hình chữ nhật.
        if (!NeedSolid()) return;
        var s = _doc.Solid(_selSolid);
        // The hole is bounded by two planes on each of the solid's profile axes U and V.
        string axes = Ask(this, "Thêm lỗ", "Lỗ chữ nhật: 2 mặt phương " + FamilyEditDoc.AxisName(s.U) + " và 2 mặt phương " + FamilyEditDoc.AxisName(s.V) + ":", "");
        if (string.IsNullOrEmpty(axes)) return;
        // The loop count taken before the add is the index the new hole receives, because the
        // outer loop is 0. For example, an outer loop plus one hole gives 2, so the new hole is
        // loop 2. If the add fails, the selection falls back to the outer loop.
        int loops = _doc.LoopCount(s.Id);
        _selLoop = loops; _selVert = -1;
        if (!Run(_doc.AddHole(s.Id, FamilyEditDoc.SplitIds(axes)), $"Đã thêm lỗ {loops} cho khối {s.Id}.")) _selLoop = 0;
    }

    void BtnHoleDel_Click(object sender, RoutedEventArgs e)
    {
        if (!NeedSolid()) return;
        // Loop 0 is the outer boundary and cannot be removed.
        if (_selLoop == 0) { Status("Chọn 1 lỗ ở ô bên cạnh (vòng ngoài không xoá được).", true); return; }
        // The loop index is copied before the selection is reset to the outer loop, because the
        // removal still needs the old index.
        int loop = _selLoop; _selLoop = 0; _selVert = -1;
        Run(_doc.RemoveHole(_selSolid, loop), $"Đã xoá lỗ {loop} (Ctrl+Z để hoàn tác).");
    }

    /// <summary>
    /// Returns the 0-based index of the selected profile vertex, or -1 when no row is selected.
    /// </summary>
    int SelVert() => (GridVerts.SelectedItem as FamilyEditVertexRow)?.Index ?? -1;

    void BtnVertAdd_Click(object sender, RoutedEventArgs e)
    {
        if (!NeedSolid()) return;
        int pos = SelVert();
        int n = _doc.Vertices(_selSolid, _selLoop).Count;
        // The new vertex is a copy inserted after the selected one, or appended after the last
        // when nothing is selected. Messages count from 1. For example, with index 2 selected the
        // new vertex is index 3, shown as "vertex 4, copy of vertex 3". With nothing selected and
        // 5 vertices, it is index 5, shown as "vertex 6, copy of vertex 5".
        _selVert = pos >= 0 ? pos + 1 : n;
        Run(_doc.AddVertex(_selSolid, _selLoop, pos), $"Đã thêm đỉnh {_selVert + 1} (chép đỉnh {(pos >= 0 ? pos + 1 : n)}). Sửa mặt hoặc khoảng dời của đỉnh.");
    }

    void BtnVertDel_Click(object sender, RoutedEventArgs e)
    {
        if (!NeedSolid()) return;
        int pos = SelVert();
        if (pos < 0) { Status("Chọn 1 đỉnh ở bảng Biên dạng trước.", true); return; }
        Run(_doc.RemoveVertex(_selSolid, _selLoop, pos), $"Đã xoá đỉnh {pos + 1}.");
    }

    void MoveVert(int delta)
    {
        if (!NeedSolid()) return;
        int pos = SelVert();
        if (pos < 0) { Status("Chọn 1 đỉnh ở bảng Biên dạng trước.", true); return; }
        // The selection moves with the vertex before the move is run. If Run reports failure, it
        // goes back to the original index. For example, moving index 2 up selects index 1, or
        // index 2 again if the move is refused.
        _selVert = pos + delta;
        if (!Run(_doc.MoveVertex(_selSolid, _selLoop, pos, delta))) _selVert = pos;
    }

    void BtnVertUp_Click(object sender, RoutedEventArgs e) => MoveVert(-1);
    void BtnVertDown_Click(object sender, RoutedEventArgs e) => MoveVert(1);

    void BtnCircle_Click(object sender, RoutedEventArgs e)
    {
        if (!NeedSolid()) return;
        var loop = _doc.Vertices(_selSolid, _selLoop);
        // The button toggles the loop's shape. A loop that is a single vertex of kind "circle" is
        // turned back into a polygon. Any other loop asks for a radius and becomes a circle.
        bool isCircle = loop.Count == 1 && loop[0].Kind == "circle";
        _selVert = 0;
        if (isCircle)
        {
            Run(_doc.ToPolygon(_selSolid, _selLoop), "Đã đổi hình tròn thành hình vuông ngoại tiếp (4 đỉnh dời theo bán kính).");
            return;
        }
        string rad = Ask(this, "Thành hình tròn", "Bán kính (số theo " + _doc.LenUnit + " hoặc công thức, vd D / 2):", "");
        if (string.IsNullOrEmpty(rad)) return;
        Run(_doc.ToCircle(_selSolid, _selLoop, rad), "Đã đổi thành hình tròn (tâm ở giao 2 mặt gốc; sửa tâm, bán kính ở bảng).");
    }

    void GridVerts_KeyDown(object sender, KeyEventArgs e)
    {
        if (Keyboard.FocusedElement is TextBox) return;
        if (e.Key == Key.Delete) { BtnVertDel_Click(sender, e); e.Handled = true; }
    }

    // Bảng Nét ký hiệu + bảng ĐƯỜNG của nét đang chọn.

    void FillLines()
    {
        var lines = _doc.Lines;
        // Each line row gets, as its options, the symbol subtypes available for that line's own
        // view, plus CommitLine as the callback for edits.
        var rows = lines.Select(l => new FamilyEditLineRow(l,
            _doc.SymbolSubsOf(l.View).Select(s => new FamilyEditOpt(s.Key, s.Name)).ToList(), CommitLine)).ToList();
        // If the remembered line is gone, or none was set, the first line is selected, or null
        // when there are none. The vertex selection is cleared, since it belonged to another line.
        if (_selLine == null || !lines.Any(l => l.Id == _selLine))
        {
            _selLine = lines.FirstOrDefault()?.Id;
            _selLineVert = -1;
        }
        GridLines.ItemsSource = rows;
        GridLines.SelectedItem = rows.FirstOrDefault(r => r.Id == _selLine);
        // The header explains an empty table when the template has no symbol line styles at all.
        // Otherwise it shows the number of lines.
        TxtLinesHead.Text = _doc.SymbolSubs.Count == 0 ? "Nét ký hiệu (mẫu " + _doc.TemplateId + " chưa có kiểu nét ký hiệu)" : "Nét ký hiệu (" + lines.Count + ")";
        TxtLinesHead.ToolTip = TxtLinesHead.Text;
        FillLineVerts();
    }

    void FillLineVerts()
    {
        // With no valid selected line, the vertex grid is emptied, and the header tells the user
        // whether to add a line or to pick one.
        var line = _selLine != null ? _doc.Line(_selLine) : null;
        if (line == null)
        {
            GridLineVerts.ItemsSource = null;
            TxtLineVertsHead.Text = _doc.Lines.Count == 0 ? "Đường của nét (thêm nét ở bảng trên)" : "Đường của nét (chọn 1 nét ở bảng trên)";
            TxtLineVertsHead.ToolTip = TxtLineVertsHead.Text;
            return;
        }
        var verts = _doc.LineVertices(line.Id);
        // Each vertex row offers the planes on the line's U axis and on its V axis, each passed
        // through WithValue with the vertex's current value. Edits go to CommitLineVertex.
        var rows = verts.Select(v => new FamilyEditVertexRow(v,
            WithValue(_doc.PlanesOn(line.U), v.U), WithValue(_doc.PlanesOn(line.V), v.V), CommitLineVertex)).ToList();
        GridLineVerts.ItemsSource = rows;
        // The remembered vertex index is clamped to the last row. When there are no rows it
        // becomes -1, so nothing is selected.
        if (_selLineVert >= rows.Count) _selLineVert = rows.Count - 1;
        GridLineVerts.SelectedItem = _selLineVert >= 0 ? rows[_selLineVert] : null;
        // Vertices of kind "pt" are counted as points, and every other kind is counted as an arc.
        // For example, 3 "pt" and 1 other give "3 đỉnh, 1 cung".
        int pts = verts.Count(v => v.Kind == "pt");
        TxtLineVertsHead.Text = "Đường của " + line.Id + " trên " + FamilyEditDoc.LineViewName(line.View).ToLowerInvariant()
            + ": U là phương " + FamilyEditDoc.AxisName(line.U) + ", V là phương " + FamilyEditDoc.AxisName(line.V) + " (" + pts + " đỉnh"
            + (verts.Count > pts ? ", " + (verts.Count - pts) + " cung" : "") + (line.Closed ? ", kín" : "") + ")";
        TxtLineVertsHead.ToolTip = TxtLineVertsHead.Text;
    }

    // Khi đang ở bảng Nét, tự chuyển góc nhìn theo nét đang chọn.
    string SelLineView()
    {
        if (_selLine == null) return null;
        return _doc.Line(_selLine)?.View;
    }
    void FollowLineView()
    {
        // The view changes only while the Lines tab is the selected tab, and only when the
        // selected line's view differs from the current one.
        string view = (TabMain.SelectedItem == TabLines && SelLineView() is string v && v != _view) ? v : null;
        if (view == null) return;
        _view = view;
        SyncViewButtons();
    }

    /// <summary>
    /// The selected line is reported for highlighting only while the Lines tab is selected.
    /// Otherwise this returns null.
    /// </summary>
    string HiLine() => TabMain.SelectedItem == TabLines ? _selLine : null;
    void AddLinePlanes(HashSet<string> set)
    {
        // Adds to the set the U and V plane ids of the selected line vertex. Nothing is added when
        // no line is selected or the vertex index is out of range.
        if (_selLine == null) return;
        var pts = _doc.LineVertices(_selLine);
        if (_selLineVert >= 0 && _selLineVert < pts.Count) { set.Add(pts[_selLineVert].U); set.Add(pts[_selLineVert].V); }
    }

    void GridLines_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged is a routed event, so selections inside nested controls of a row also
        // reach this handler. Only the grid's own changes are handled, and none are handled during
        // a programmatic fill.
        if (e.OriginalSource != sender || _filling) return;
        if (!(GridLines.SelectedItem is FamilyEditLineRow r)) return;
        // The vertex selection is reset only when a different line is picked. Reselecting the same
        // line keeps the vertex.
        if (r.Id != _selLine) { _selLine = r.Id; _selLineVert = -1; }
        _selKind = "line";
        // _filling is raised around FillLineVerts, so the selection change it causes in the vertex
        // grid is ignored and does not overwrite _selLineVert. The finally block clears the flag
        // even if filling throws.
        _filling = true;
        try { FillLineVerts(); }
        finally { _filling = false; }
        FollowLineView();
        ShowProps();
        DrawPreview();
    }

    void GridLineVerts_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (e.OriginalSource != sender || _filling) return;
        // No selected row gives -1, which clears the vertex highlight in the preview.
        _selLineVert = (GridLineVerts.SelectedItem as FamilyEditVertexRow)?.Index ?? -1;
        if (_selLine != null) _selKind = "line";
        DrawPreview();
    }

    /// <summary>
    /// Chọn 1 nét (và 1 đỉnh của nét) từ bên ngoài rồi nạp lại các bảng.
    /// </summary>
    public void SelectLine(string id, int vertex = -1)
    {
        _selLine = id;
        _selLineVert = vertex;
        _selKind = "line";
        Fill();
    }

    /// <summary>
    /// Edits raised while the tables are being filled are ignored. Real edits are passed to Later
    /// instead of applying SetLine immediately.
    /// </summary>
    void CommitLine(FamilyEditLineRow row, string field, string value)
    {
        if (_filling) return;
        Later(() => _doc.SetLine(row.Id, field, value));
    }
    void CommitLineVertex(FamilyEditVertexRow row, string field, string value)
    {
        if (_filling || _selLine == null) return;
        // The line id is captured now, so a deferred edit still goes to this line even if the
        // selection changes before Later runs it.
        string id = _selLine;
        Later(() => _doc.SetLineVertex(id, row.Index, field, value));
    }

    void BtnLineAdd_Click(object sender, RoutedEventArgs e)
    {
        // Nét mới trên mặt bằng hoặc mặt đứng, theo góc nhìn đang chọn.
        string view = _view == "front" ? "front" : (_view == "plan" || _view == "type" ? "plan" : null);
        if (view == null) { Status("Nét ký hiệu vẽ trên mặt bằng hoặc mặt đứng: bấm Mặt bằng hoặc Mặt đứng ở thanh phía trên hình rồi thêm nét.", true); return; }
        // The view must have at least one symbol subtype. The message tells apart a template with
        // no subtypes at all from one that lacks them only on this view.
        if (_doc.SymbolSubsOf(view).Count == 0)
        {
            Status(_doc.SymbolSubs.Count == 0 ? "Mẫu " + _doc.TemplateId + " chưa có kiểu nét ký hiệu: thư viện của mẫu này chưa thêm nét được."
                : "Mẫu " + _doc.TemplateId + " chưa có kiểu nét ký hiệu trên " + FamilyEditDoc.LineViewName(view).ToLowerInvariant() + ": bấm Mặt bằng hoặc Mặt đứng ở thanh phía trên hình rồi thêm nét.", true);
            return;
        }
        string vName = FamilyEditDoc.LineViewName(view).ToLowerInvariant();
        string id = Ask(this, "Thêm nét ký hiệu", "Mã nét mới (trên " + vName + "):", _doc.FreeLineId("Net"));
        if (string.IsNullOrEmpty(id)) return;
        string badId = _doc.CheckLineId(id, null);
        if (badId != null) { Status(badId, true); return; }
        string name = Ask(this, "Thêm nét ký hiệu", "Tên hiện của nét " + id + ":", id);
        if (name == null) return;
        // Index 1 is the end vertex of the two-vertex segment that AddLine creates.
        _selLine = id; _selLineVert = 1; // chọn đỉnh cuối của đoạn thẳng mới
        _selKind = "line";
        // The lines table is opened only when the add succeeds.
        if (Run(_doc.AddLine(id, name, view), $"Đã thêm nét {id} trên {vName} (đoạn thẳng từ giao 2 mặt gốc). Sửa mặt, khoảng dời của đỉnh ở bảng Đường."))
            OpenTables(TabLines); // mở bảng để sửa luôn
    }

    void BtnLineDup_Click(object sender, RoutedEventArgs e)
    {
        if (!(GridLines.SelectedItem is FamilyEditLineRow r)) { Status("Chọn 1 nét ở bảng trước.", true); return; }
        string res = _doc.CopyLine(r.Id, out string newId);
        if (!Run(res)) return;
        Status($"Đã nhân bản thành nét {newId} (F2 để đổi mã).", false);
        // The copy's id is known only after CopyLine, so it is selected afterwards, and Fill
        // rebuilds the tables around it.
        _selLine = newId; _selLineVert = -1;
        Fill();
    }

    void BtnLineRename_Click(object sender, RoutedEventArgs e)
    {
        if (!(GridLines.SelectedItem is FamilyEditLineRow r)) { Status("Chọn 1 nét ở bảng trước.", true); return; }
        string id = Ask(this, "Đổi mã nét", "Mã mới của nét " + r.Id + ":", r.Id);
        if (id == null || id == r.Id) return;
        // The previous selection is kept so it can be restored if the rename is rejected.
        string prev = _selLine;
        _selLine = id;
        if (!Run(_doc.RenameLine(r.Id, id), $"Đã đổi mã nét {r.Id} thành {id}.")) _selLine = prev;
    }

    void BtnLineDel_Click(object sender, RoutedEventArgs e)
    {
        if (!(GridLines.SelectedItem is FamilyEditLineRow r)) { Status("Chọn 1 nét ở bảng trước.", true); return; }
        Run(_doc.RemoveLine(r.Id), $"Đã xoá nét {r.Id} (Ctrl+Z để hoàn tác).");
    }

    void GridLines_KeyDown(object sender, KeyEventArgs e)
    {
        if (Keyboard.FocusedElement is TextBox) return;
        if (e.Key == Key.F2) { BtnLineRename_Click(sender, e); e.Handled = true; }
        else if (e.Key == Key.Delete) { BtnLineDel_Click(sender, e); e.Handled = true; }
    }

    /// <summary>
    /// Guard for the line-vertex handlers: it passes only when the selected line id still resolves
    /// to a line in the document.
    /// </summary>
    bool NeedLine()
    {
        if (_selLine != null && _doc.Line(_selLine) != null) return true;
        Status("Chọn 1 nét ở bảng Nét ký hiệu trước.", true);
        return false;
    }
    /// <summary>
    /// Returns the 0-based index of the selected line vertex, or -1 when no row is selected.
    /// </summary>
    int SelLineVert() => (GridLineVerts.SelectedItem as FamilyEditVertexRow)?.Index ?? -1;

    void BtnLineVertAdd_Click(object sender, RoutedEventArgs e)
    {
        if (!NeedLine()) return;
        int pos = SelLineVert();
        int n = _doc.LineVertices(_selLine).Count;
        // This uses the same placement and 1-based message numbering as BtnVertAdd_Click, applied
        // to the selected line's vertices.
        _selLineVert = pos >= 0 ? pos + 1 : n;
        Run(_doc.AddLineVertex(_selLine, pos), $"Đã thêm đỉnh {_selLineVert + 1} (chép đỉnh {(pos >= 0 ? pos + 1 : n)}). Sửa mặt hoặc khoảng dời của đỉnh.");
    }

    void BtnLineVertDel_Click(object sender, RoutedEventArgs e)
    {
        if (!NeedLine()) return;
        int pos = SelLineVert();
        if (pos < 0) { Status("Chọn 1 đỉnh ở bảng Đường trước.", true); return; }
        Run(_doc.RemoveLineVertex(_selLine, pos), $"Đã xoá đỉnh {pos + 1}.");
    }

    void MoveLineVert(int delta)
    {
        if (!NeedLine()) return;
        int pos = SelLineVert();
        if (pos < 0) { Status("Chọn 1 đỉnh ở bảng Đường trước.", true); return; }
        // The selection follows the vertex before the move is run and returns to pos if Run
        // reports failure.
        _selLineVert = pos + delta;
        if (!Run(_doc.MoveLineVertex(_selLine, pos, delta))) _selLineVert = pos;
    }

    void BtnLineVertUp_Click(object sender, RoutedEventArgs e) => MoveLineVert(-1);
    void BtnLineVertDown_Click(object sender, RoutedEventArgs e) => MoveLineVert(1);

    void GridLineVerts_KeyDown(object sender, KeyEventArgs e)
    {
        if (Keyboard.FocusedElement is TextBox) return;
        if (e.Key == Key.Delete) { BtnLineVertDel_Click(sender, e); e.Handled = true; }
    }

    /// <summary>
    /// A frozen Freezable cannot be changed afterwards and can be shared across threads. The brush
    /// is returned typed as Brush, so it can be assigned directly.
    /// </summary>
    static Brush Freeze(SolidColorBrush b)
    {
        b.Freeze();
        return b;
    }

    public FamilyEditDoc Doc => _doc;

    public string CurrentType => _type;

    /// <summary>
    /// True only when the document has a file path and InbSystemContent.IsSystemPath accepts it. A
    /// document with no path is never a system file.
    /// </summary>
    bool IsSystemFile => _doc.FilePath != null && GalvoFen.Services.InbSystemContent.IsSystemPath(_doc.FilePath);
}
