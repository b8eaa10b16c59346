/*
 * Handles what happens on the family editor canvas: shortcut keys, double-click and right-click on
 * items, drawing planes, dimensions, rectangles and holes, editing dimension numbers in place,
 * keeping the tool and view toggles in step, the detail tables panel, and dragging parameter chips
 * to preview flexing. Canvas events give a kind string ("plane", "dim", "solid", "line") and an
 * id, and the selection fields (_selKind, _selSolid, _selDim) decide what the keys act on. Each
 * document edit goes through Run, and the new item is selected only when Run returns true. Inline
 * editing and scrubbing keep their state in fields that a Begin method sets and the matching End
 * method clears. The _syncTool and _filling flags stop the Checked handlers from reacting while
 * code sets the buttons itself.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

namespace GalvoFen.Evnovik;

public partial class FamilyEditWIN : Window
{
    /// F2 tren canh keo: doi ten hoac sua muc dang chon. False neu khong chon gi.
    bool RenameSelected()
    {
        // One RoutedEventArgs is passed to the existing button handlers, so F2 follows the same
        // path as the rename buttons. "dim" returns true even when _selDim is null, so the key
        // still counts as handled.
        var e = new RoutedEventArgs();
        switch (_selKind)
        {
            case "plane": BtnPlaneRename_Click(this, e); return true;
            case "solid": BtnSolidRename_Click(this, e); return true;
            case "line": BtnLineRename_Click(this, e); return true;
            case "dim": if (_selDim != null) BeginInline(_selDim); return true;
            default: return false;
        }
    }

    /// <summary>
    /// Sends Delete to the delete button handler for the selected kind. It returns false when
    /// nothing is selected, so the caller can treat the key as unhandled.
    /// </summary>
    bool DeleteSelected()
    {
        var e = new RoutedEventArgs();
        switch (_selKind)
        {
            case "plane": BtnPlaneDel_Click(this, e); return true;
            case "dim": BtnDimDel_Click(this, e); return true;
            case "solid": BtnSolidDel_Click(this, e); return true;
            case "line": BtnLineDel_Click(this, e); return true;
            default: return false;
        }
    }

    /// Click doi bam trong canh keo tra id: kich thuoc sua ngay chu so, mat doi ten, khoi va net
    /// nhay sang bang chi tiet de sua o cho.
    void Cv_Opened(string kind, string id)
    {
        // The item is selected first, so it becomes the current selection before the rename
        // handler or the tables open.
        SelectItem(kind, id);
        switch (kind)
        {
            case "dim": BeginInline(id); break;
            case "plane": BtnPlaneRename_Click(this, new RoutedEventArgs()); break;
            case "solid": OpenTables(TabSolids); break;
            case "line": OpenTables(TabLines); break;
        }
    }

    /// Mat moi cach mat tham chieu mot khoang dist (rang buoc yeu).
    void Cv_PlaneAdded(string refId, double dist)
    {
        // The free id is used as both the code and the name. dist keeps its sign, and only the
        // message shows its absolute value.
        var id = FreePlaneId();
        // The new plane is selected only when Run reports success, so a failed add leaves the
        // selection unchanged.
        if (Run(_doc.Guarded(() => _doc.AddPlane(id, id, refId, FamilyEditDoc.Num(dist), "weak"), "thêm mặt", _type),
            $"Đã thêm mặt {id} cách mặt {refId} {FamilyEditDoc.Num(Math.Abs(dist))} {_doc.LenUnit}. F2 để đổi mã, bấm đúp số trên hình để sửa khoảng cách."))
            SelectItem("plane", id);
    }

    /// Keo giua 2 mat: them kich thuoc bang khoang cach hien tai, tu mat thap toi mat cao.
    void Cv_DimAdded(string a, string b)
    {
        // Both planes need a computed position in the shown shape; otherwise the dimension is
        // refused.
        var shown = ShownShape;
        if (shown is null || !shown.Pos.TryGetValue(a, out var pa) || !shown.Pos.TryGetValue(b, out var pb))
        { Status("Chưa tính được vị trí 2 mặt.", true); return; }
        // The position gap is divided by LenK and rounded to 3 decimals. With pa=200, pb=50 and
        // LenK 1, dist is 150, and since pb is lower, from=b and to=a.
        var dist = Math.Round(Math.Abs(pb - pa) / _doc.LenK, 3);
        // The check runs on the rounded value, so planes less than 0.0005 apart count as
        // coincident.
        if (dist < 1e-9) { Status("2 mặt đang trùng nhau: kích thước cần khoảng lớn hơn 0.", true); return; }
        var from = pa <= pb ? a : b;
        var to = pa <= pb ? b : a;
        // The id is read before the add, and that id is what the message names and what gets
        // selected.
        var id = _doc.FreeDimId();
        if (Run(_doc.Guarded(() => _doc.AddDim(from, to, FamilyEditDoc.Num(dist)), "thêm kích thước", _type),
            $"Đã thêm kích thước {id} = {FamilyEditDoc.Num(dist)} {_doc.LenUnit} giữa {from} và {to}."))
            SelectItem("dim", id);
    }

    /// Ve xong 1 chu nhat: lo cho khoi dang chon, hoac khoi moi dun giua 2 mat cua phuong nhin.
    void Cv_RectAdded(string[] ids, bool hole)
    {
        // Only the third axis of the view is used; it is compared with the extrusion axis of
        // solids.
        var (_, _, axis) = FamilyEditView.Axes(Cv.View);
        if (hole)
        {
            // A hole needs a selected solid that exists in the document.
            if (_selKind != "solid" || _selSolid == null || _doc.Solid(_selSolid) is not { } s)
            { Status("Chọn 1 khối trước rồi vẽ lỗ.", true); return; }
            // A hole can only be drawn in the view whose axis matches the solid's extrusion axis,
            // and the message names that view.
            if (s.Axis != axis)
            {
                Status($"Khối {s.Id} đùn theo phương {FamilyEditDoc.AxisName(s.Axis)}: vẽ lỗ ở {ViewName(ViewOfAxis(s.Axis)).ToLowerInvariant()}.", true);
                return;
            }
            // LoopCount is read before adding and becomes the hole's number and _selLoop. If it
            // returns 1, the message says hole 1 and loop 1 is selected.
            var loop = _doc.LoopCount(s.Id);
            if (Run(_doc.Guarded(() => _doc.AddHole(s.Id, ids), "thêm lỗ", _type),
                $"Đã thêm lỗ {loop} cho khối {s.Id} (Ctrl+Z để hoàn tác)."))
            {
                _selLoop = loop;
                // -1 clears any vertex selection inside the loop.
                _selVert = -1;
                SelectItem("solid", s.Id);
            }
            return;
        }

        string? from = null;
        string? to = null;
        var shown = ShownShape;
        // A selected solid on the same axis lends its from/to planes, so the new block gets the
        // same depth.
        if (_selKind == "solid" && _selSolid != null && _doc.Solid(_selSolid) is { } sel && sel.Axis == axis)
        {
            from = sel.From;
            to = sel.To;
        }
        else if (shown != null)
        {
            // Otherwise the lowest and highest planes on this axis that have positions are used.
            // With planes at 0, 300 and 600, the solid runs from the one at 0 to the one at 600. A
            // span of zero or one plane leaves from/to null.
            var planes = _doc.Planes.Where(p => p.Axis == axis && shown.Pos.ContainsKey(p.Id)).OrderBy(p => shown.Pos[p.Id]).ToList();
            if (planes.Count >= 2 && shown.Pos[planes[^1].Id] - shown.Pos[planes[0].Id] > 1e-9)
            {
                from = planes[0].Id;
                to = planes[^1].Id;
            }
        }
        if (from == null || to == null)
        {
            Status($"Khối đùn theo phương nhìn {FamilyEditDoc.AxisName(axis)} cần 2 mặt tham chiếu của phương đó: thêm mặt ở hình chiếu khác trước.", true);
            return;
        }
        // "Khoi" is the prefix passed to FreeSolidId for the new solid's id.
        var id = _doc.FreeSolidId("Khoi");
        if (Run(_doc.Guarded(() => _doc.AddSolid(id, id, from, to, ids), "thêm khối", _type),
            $"Đã thêm khối {id} đùn từ {from} tới {to}. Đổi mặt đùn, loại khối ở Thuộc tính; F2 để đổi mã."))
            SelectItem("solid", id);
    }

    /// Menu chuot phai tren canh keo, theo loai muc duoc bam.
    void Cv_MenuAsked(string kind, string id)
    {
        // The menu opens at the mouse. The themed style is applied only if the resource is found.
        var menu = new ContextMenu { PlacementTarget = Cv, Placement = PlacementMode.MousePoint };
        if (TryFindResource("BeltarixContextMenu") is Style style) menu.Style = style;
        var e = new RoutedEventArgs();

        // Local helper: builds an item whose click runs act, optionally disabled or bold.
        void Add(string header, Action act, bool enabled, bool bold)
        {
            var item = new MenuItem { Header = header, IsEnabled = enabled };
            if (bold) item.FontWeight = FontWeights.Bold;
            item.Click += (_, _) => act();
            menu.Items.Add(item);
        }

        switch (kind)
        {
            case "plane":
            {
                // Template planes and unknown ids get Rename and Delete disabled; the add tools
                // stay enabled.
                var editable = _doc.Plane(id) is { } plane && !plane.Template;
                Add("Thêm mặt song song", () => RbPlane.IsChecked = true, true, false);
                Add("Thêm kích thước tới mặt khác", () => RbDim.IsChecked = true, true, false);
                menu.Items.Add(new Separator());
                Add("Đổi mã (F2)", () => BtnPlaneRename_Click(this, e), editable, false);
                Add("Xoá (Delete)", () => BtnPlaneDel_Click(this, e), editable, false);
                break;
            }
            case "dim":
            {
                // Equal-spacing dimensions have no number, so Edit is disabled for them and for
                // unknown ids, since the pattern fails on null. Delete stays enabled.
                var editable = _doc.Dims.FirstOrDefault(x => x.Id == id) is { IsEq: false };
                Add("Sửa số (Enter)", () => BeginInline(id), editable, true);
                menu.Items.Add(new Separator());
                Add("Xoá (Delete)", () => BtnDimDel_Click(this, e), true, false);
                break;
            }
            case "solid":
                Add("Sửa biên dạng ở bảng (Enter)", () => OpenTables(TabSolids), true, true);
                Add("Thêm lỗ chữ nhật", StartHole, true, false);
                Add("Nhân bản", () => BtnSolidDup_Click(this, e), true, false);
                menu.Items.Add(new Separator());
                Add("Đổi mã (F2)", () => BtnSolidRename_Click(this, e), true, false);
                Add("Xoá (Delete)", () => BtnSolidDel_Click(this, e), true, false);
                break;
            case "line":
                Add("Sửa đường của nét ở bảng (Enter)", () => OpenTables(TabLines), true, true);
                Add("Nhân bản", () => BtnLineDup_Click(this, e), true, false);
                menu.Items.Add(new Separator());
                Add("Đổi mã (F2)", () => BtnLineRename_Click(this, e), true, false);
                Add("Xoá (Delete)", () => BtnLineDel_Click(this, e), true, false);
                break;
            // Empty canvas. The table toggle label reflects _tablesOpen at the moment the menu
            // opens.
            default:
                Add("Vừa khung (F)", () => Cv.Fit(), true, false);
                menu.Items.Add(new Separator());
                Add("Thêm mặt tham chiếu", () => RbPlane.IsChecked = true, true, false);
                Add("Thêm kích thước", () => RbDim.IsChecked = true, true, false);
                Add("Thêm khối chữ nhật", () => RbRect.IsChecked = true, true, false);
                menu.Items.Add(new Separator());
                Add(_tablesOpen ? "Đóng bảng chi tiết (Ctrl+B)" : "Mở bảng chi tiết (Ctrl+B)", () => SetTablesOpen(!_tablesOpen), true, false);
                break;
        }
        menu.IsOpen = true;
    }

    /// Phim tat tren canh keo khi dang o che do Chon: Delete xoa, F2 doi ten, Enter mo muc dang chon,
    /// F vua khung.
    bool CanvasKey(Key k)
    {
        // Keys act only in the Select tool; returning false leaves the key unhandled.
        if (Cv.Tool != FamilyEditTool.Select) return false;
        switch (k)
        {
            case Key.Delete: return DeleteSelected();
            case Key.F2: return RenameSelected();
            // Enter needs a selected kind and an id from SelId, then behaves like a double-click.
            case Key.Enter when _selKind != "" && SelId() is string sid: Cv_Opened(_selKind, sid); return true;
            case Key.F: Cv.Fit(); return true;
            default: return false;
        }
    }

    /// Hop sua ngay kich thuoc tren hinh: bam dup so. Gia tri la 1 tham so (khong tinh bang cong thuc)
    /// thi ghi tham so cho loai dang xem.
    public bool BeginInline(string dimId)
    {
        var dim = _doc.Dims.FirstOrDefault(x => x.Id == dimId);
        if (dim == null) return false;
        // Equal-spacing dimensions, missing dimensions and the 3D view give no editor.
        if (dim.IsEq) { Status("Chia đều không có số để sửa: sửa danh sách mặt ở ô Thuộc tính.", true); return false; }
        if (_view == "3d") return false;
        var rect = Cv.LabelRectOf(dimId);
        // LabelRectOf is null when the dimension is not drawn in the current view.
        if (rect == null) { Status($"Kích thước {dimId} không thấy ở hình chiếu này: đổi hình chiếu rồi sửa, hoặc sửa ở ô Thuộc tính.", true); return false; }

        var id = FamilyEditDoc.SingleIdent(dim.Value);
        // If the value is a single identifier naming a non-computed parameter that has a number
        // for the current type, the box edits that parameter. Otherwise it edits the dimension
        // text, showing a fixed length if TryLen parses it, else the raw formula.
        var param = id != null && _doc.Param(id) is { IsComputed: false } && _doc.ParamNumber(_type, id) != null;
        _inlineDim = dimId;
        _inlineParam = param ? id : null;
        TxtInline.Text = param
            ? FamilyEditDoc.Num(_doc.ParamNumber(_type, id!) ?? 0)
            : (_doc.TryLen(dim.Value, out var fixedLen) ? FamilyEditDoc.Num(fixedLen) : dim.Value);
        // Width is the label width plus 48, kept within 96..260. A 30 px label gives 96 and a 150
        // px label gives 198. The box is centred on the label but kept at least 2 px from the left
        // and top edges.
        TxtInline.Width = Math.Max(96, Math.Min(260, rect.Value.Width + 48));
        Canvas.SetLeft(TxtInline, Math.Max(2, rect.Value.X + rect.Value.Width / 2 - TxtInline.Width / 2));
        Canvas.SetTop(TxtInline, Math.Max(2, rect.Value.Y + rect.Value.Height / 2 - 13));
        TxtInline.Visibility = Visibility.Visible;
        TxtInline.Focus();
        // Selecting all means typing replaces the old value.
        TxtInline.SelectAll();
        Status(param
            ? $"Sửa tham số {id} của loại {_type}: Enter để ghi, Esc để thôi."
            : $"Sửa kích thước {dimId}: gõ số hoặc công thức, Enter để ghi, Esc để thôi.");
        return true;
    }

    public bool EndInline(bool commit, string? text = null)
    {
        // Returns false when no box is open. This makes the LostFocus that follows an Enter commit
        // a no-op.
        if (TxtInline.Visibility != Visibility.Visible) return false;
        var dimId = _inlineDim;
        var param = _inlineParam;
        text = (text ?? TxtInline.Text).Trim();
        // Fields are cleared and the box hidden before committing, so any focus change during Run
        // or Cv.Focus finds nothing to end.
        _inlineDim = null;
        _inlineParam = null;
        TxtInline.Visibility = Visibility.Collapsed;
        var changed = false;
        if (commit && dimId != null && text.Length > 0)
        {
            // The parameter path is taken only when the text is a plain number. A formula typed
            // over a parameter-driven dimension is written into the dimension value instead.
            if (param != null && FamilyEditDoc.TryNum(text, out _) && _doc.Param(param) is { } p)
                changed = Run(_doc.SetValueFor(_type, param, text), $"Tham số {param} = {text} {_doc.LenUnit}{(p.IsType ? $" (loại {_type})" : "")}.");
            else
                changed = Run(_doc.SetDim(dimId, "value", text), $"Kích thước {dimId} = {text}.");
        }
        else if (!commit)
            Status("Đã thôi, chưa đổi gì.");
        // Focus returns to the canvas only while the window is visible and active.
        if (IsVisible && IsActive) Cv.Focus();
        return changed;
    }

    /// <summary>
    /// Enter commits here, and losing focus also commits, so clicking away saves the value.
    /// </summary>
    void TxtInline_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) { e.Handled = true; EndInline(true); } }
    void TxtInline_LostFocus(object sender, RoutedEventArgs e) => EndInline(true);

    void Tool_Checked(object sender, RoutedEventArgs e)
    {
        // Cv is null while the window is still loading. _syncTool skips changes made by
        // SyncToolButtons.
        if (Cv == null || _syncTool) return;
        // The Hole button goes through StartHole, which may refuse and reset the buttons.
        if (sender == RbHole) { StartHole(); return; }
        Cv.Tool = sender == RbPlane ? FamilyEditTool.Plane : sender == RbDim ? FamilyEditTool.Dim : sender == RbRect ? FamilyEditTool.Rect : FamilyEditTool.Select;
        Cv.Focus();
    }

    void StartHole()
    {
        // On refusal, SyncToolButtons puts the button back on the canvas's current tool.
        if (_selSolid == null || _doc.Solid(_selSolid) is not { } s || _selKind != "solid")
        { Status("Chọn 1 khối trên hình trước, rồi bấm Lỗ.", true); SyncToolButtons(); return; }
        if (_doc.SolidIsSketch(s.Id)) { Status("Khối có biên dạng phác: hình vẽ khi đặt vào dự án, không thêm lỗ ở đây.", true); SyncToolButtons(); return; }
        // Switches to the view whose axis matches the solid before turning on the Hole tool.
        var shownAxis = ViewOfAxis(s.Axis);
        if (_view != shownAxis) SetView(shownAxis);
        Cv.Tool = FamilyEditTool.Hole;
        SyncToolButtons();
        Cv.Focus();
    }

    void SyncToolButtons()
    {
        // The flag is reset in finally, so a throwing setter cannot leave the Checked handlers
        // muted.
        _syncTool = true;
        try
        {
            (Cv.Tool switch
            {
                FamilyEditTool.Plane => RbPlane,
                FamilyEditTool.Dim => RbDim,
                FamilyEditTool.Rect => RbRect,
                FamilyEditTool.Hole => RbHole,
                _ => RbSelect,
            }).IsChecked = true;
        }
        finally { _syncTool = false; }
    }

    void View_Checked(object sender, RoutedEventArgs e)
    {
        if (Cv == null || _filling) return;
        var v = sender == RbFront ? "front" : sender == RbSide ? "side" : sender == Rb3D ? "3d" : "plan";
        // The "type" view counts as plan, and clicking the view already shown does nothing.
        if (v == (_view == "type" ? "plan" : _view)) return;
        SetView(v);
    }

    void SyncViewButtons()
    {
        // The previous _filling is restored rather than cleared, so nested fills stay suppressed.
        var prev = _filling;
        _filling = true;
        try
        {
            var shown = _view == "type" ? "plan" : _view;
            var is3D = shown == "3d";
            RbPlan.IsChecked = shown == "plan";
            RbFront.IsChecked = shown == "front";
            RbSide.IsChecked = shown == "side";
            Rb3D.IsChecked = is3D;
            // Entering 3D closes an open inline edit without committing it.
            if (is3D && TxtInline.Visibility == Visibility.Visible) EndInline(false);
            Cv.Visibility = CvOverlay.Visibility = is3D ? Visibility.Collapsed : Visibility.Visible;
            V3.Visibility = is3D ? Visibility.Visible : Visibility.Collapsed;
            if (is3D)
            {
                // 3D hides the 2D canvas and forces the Select tool.
                Cv.Tool = FamilyEditTool.Select;
                TxtHint.Text = "Kéo để xoay, lăn chuột để phóng, bấm đúp về góc nhìn ban đầu. Khối rỗng tô cam trong (chưa trừ vào khối đặc).";
            }
            else
            {
                Cv.View = shown;
                // The idle hint is restored only if the 3D hint is still shown.
                if (TxtHint.Text.StartsWith("Kéo để xoay", StringComparison.Ordinal)) TxtHint.Text = IdleHint;
            }
            // Drawing tools and Fit are disabled in 3D.
            RbHole.IsEnabled = BtnFit.IsEnabled = RbRect.IsEnabled = RbDim.IsEnabled = RbPlane.IsEnabled = !is3D;
        }
        finally { _filling = prev; }
    }

    void BtnFit_Click(object sender, RoutedEventArgs e) => Cv.Fit();
    void TgTables_Click(object sender, RoutedEventArgs e) => SetTablesOpen(TgTables.IsChecked == true);

    /// Dong/mo bang chi tiet. Ghi chieu cao truoc khi dong de lan sau mo lai dung co cu.
    public void SetTablesOpen(bool open)
    {
        // Height is saved only above 60 px, so a nearly collapsed row does not overwrite it.
        // Reopening uses at least 160 px: a saved 100 reopens at 160.
        if (!open && RowTables.ActualHeight > 60) _tablesHeight = RowTables.ActualHeight;
        _tablesOpen = open;
        _tablesOpenLast = open;
        RowTables.Height = open ? new GridLength(Math.Max(160, _tablesHeight)) : new GridLength(0);
        BoxTables.Visibility = SplitTables.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        TgTables.IsChecked = open;
    }

    void OpenTables(TabItem tab)
    {
        SetTablesOpen(true);
        var prev = _filling;
        _filling = true;
        // _filling stops tab-change handlers from reacting to this selection.
        try { TabMain.SelectedItem = tab; }
        finally { _filling = prev; }
    }

    // ----- Flex: keo tham so de thu hinh co gian -----

    /// Bam vao chip tham so: bat dau keo va giu chuot.
    void FlexChip_Down(object sender, MouseButtonEventArgs e)
    {
        // Ignored while auto-play is running.
        if (sender is not FrameworkElement fe || fe.DataContext is not FamilyEditParamRow row || _flexPlaying) return;
        if (!BeginScrub(row.Key)) return;
        _scrubAt = e.GetPosition(this);
        // The sibling TextBox is looked up after BeginScrub, because BeginScrub resets _scrubBox
        // to null.
        _scrubBox = fe.Parent is Panel panel ? panel.Children.OfType<TextBox>().FirstOrDefault() : null;
        // Capturing the mouse sends moves and the release to this chip even outside it.
        fe.CaptureMouse();
        e.Handled = true;
    }

    /// Bat dau keo tham so. False neu tham so tinh bang cong thuc hoac khong phai so.
    public bool BeginScrub(string key)
    {
        var row = RowsOf<FamilyEditParamRow>(GridParams).FirstOrDefault(r => r.Key == key);
        var p = _doc.Param(key);
        if (row == null || p == null) return false;
        if (p.IsComputed) { Status($"Tham số {key} tính bằng công thức: kéo tham số có trong công thức.", true); return false; }
        // Only length, angle, number and integer parameters can be dragged, and only with a value
        // for the current type.
        var cur = p.Data is "length" or "angle" or "number" or "integer" ? _doc.ParamNumber(_type, key) : null;
        if (cur == null) { Status($"Tham số {key} không phải số nên không kéo được.", true); return false; }
        _scrubRow = row;
        _scrubParam = p;
        // _scrub0 is the starting value that every move is measured from; _scrubV is the last
        // applied value.
        _scrub0 = _scrubV = cur.Value;
        _scrubMoved = false;
        _scrubCommit = false;
        _scrubBox = null;
        return true;
    }

    /// Re chuot: doi tham so theo khoang keo ngang, giu Shift de buoc lon.
    void FlexChip_Move(object sender, MouseEventArgs e)
    {
        if (_scrubRow is null || sender is not UIElement { IsMouseCaptured: true }) return;
        // dx is measured in window coordinates from the press point, not from the last move.
        ScrubBy(e.GetPosition(this).X - _scrubAt.X, (Keyboard.Modifiers & ModifierKeys.Shift) != 0);
    }

    /// Doi tham so theo dx (px). Buoc: chieu dai 5 (Shift 50), goc 1 (Shift 5), so nguyen 1, so khac
    /// 0.1 (Shift 1). Chieu dai duong khong xuong duoi 1 buoc; gia tri giu trong Min/Max.
    public double ScrubBy(double dx, bool big = false)
    {
        if (_scrubRow == null || _scrubParam == null) return double.NaN;
        // A 3 px dead zone stops a plain click from changing the value.
        if (!_scrubMoved && Math.Abs(dx) < 3) return _scrubV;
        _scrubMoved = true;
        var p = _scrubParam;
        var step = p.Data switch { "length" => big ? 50.0 : 5.0, "angle" => big ? 5.0 : 1.0, "integer" => 1.0, _ => big ? 1.0 : 0.1 };
        var pxPerStep = p.Data == "integer" ? 10 : 3;
        // The step count is rounded, then snapped to a multiple of step. For length with _scrub0
        // 1203 and dx 14: round(14/3)=5 steps of 5 gives 1228, which snaps to 1230. Integers move
        // one step per 10 px.
        var v = Math.Round((_scrub0 + Math.Round(dx / pxPerStep) * step) / step) * step;
        v = Math.Round(v, 6);
        // A positive length never goes below one step: from 20 with dx -30, 20-50=-30 becomes 5.
        if (p.Data == "length" && _scrub0 > 0 && v < step) v = step;
        if (p.Min is { } lo && v < lo) v = lo;
        if (p.Max is { } hi && v > hi) v = hi;
        // An unchanged value skips the preview redraw.
        if (Math.Abs(v - _scrubV) < 1e-9) return _scrubV;
        _scrubV = v;
        _scrubBox?.SetCurrentValue(TextBox.TextProperty, FamilyEditDoc.Num(v));
        // Previews the shape with only this parameter overridden; a null shape leaves the preview
        // as it was.
        var shape = _doc.ShapeWith(_type, new Dictionary<string, double>(StringComparer.Ordinal) { [p.Key] = v });
        if (shape != null) { Cv.SetPreview(shape); Sync3D(shape); }
        TxtHint.Text = $"Thử {p.Key} = {FamilyEditDoc.Num(v)}{(p.Data == "length" ? " " + _doc.LenUnit : "")}. Thả chuột để ghi, Esc để thôi, giữ Shift: bước lớn.";
        return v;
    }

    /// Nha chuot: danh dau ghi roi tha chuot. Mat giu chuot ma khong nha thi thoi.
    void FlexChip_Up(object sender, MouseButtonEventArgs e)
    {
        if (sender is not UIElement { IsMouseCaptured: true } u) return;
        // The commit flag is set before releasing, because releasing leads to FlexChip_Lost, which
        // reads it. Capture lost any other way ends without committing.
        _scrubCommit = true;
        u.ReleaseMouseCapture();
        e.Handled = true;
    }

    void FlexChip_Lost(object sender, MouseEventArgs e) => _ = EndScrub(_scrubCommit);

    /// Ket thuc keo. commit=true va gia tri da doi thi ghi; con lai tra o nhap ve gia tri cu.
    /// True neu da ghi.
    public bool EndScrub(bool commit)
    {
        // Fields are cleared first, so a second call returns false.
        var fe = _scrubRow;
        var p = _scrubParam;
        var box = _scrubBox;
        _scrubRow = null;
        _scrubParam = null;
        _scrubBox = null;
        _scrubCommit = false;
        if (fe == null || p == null) return false;
        Cv.SetPreview(null);
        TxtHint.Text = IdleHint;
        // Writing needs a commit, a real drag past the dead zone, and a changed value.
        if (commit && _scrubMoved && Math.Abs(_scrubV - _scrub0) > 1e-9)
        {
            var changed = Run(EditParam(_type, fe.Key, false, fe.By, "value", FamilyEditDoc.Num(_scrubV)),
                $"Tham số {fe.Key} = {FamilyEditDoc.Num(_scrubV)}{(p.Data == "length" ? " " + _doc.LenUnit : "")} (Ctrl+Z để hoàn tác).");
            // If the write fails, the table and 3D view are refilled from the document.
            if (!changed) { FillParams(); Sync3D(null); }
            return changed;
        }
        // Otherwise the text box goes back to the row's stored value.
        box?.SetCurrentValue(TextBox.TextProperty, fe.Value);
        Sync3D(null);
        return false;
    }

    /// Trang thai va cac loi cua lan phat tu dong.
    public bool FlexPlaying => _flexPlaying;
    public IReadOnlyList<string> FlexProblems => _flexBad;

    /// Nut phat tu dong: bat hoac dung.
    void TgFlexPlay_Click(object sender, RoutedEventArgs e)
    {
        if (TgFlexPlay.IsChecked == true) StartFlexPlay(); else StopFlexPlay();
    }

    /// Bat dau phat tu dong. <paramref name="timer"/>=false de chay tung buoc bang FlexTick, khong dung
    /// dong ho.
    public bool StartFlexPlay(bool timer = true)
    {
        // A running play is ended first with EndFlexPlay(false).
        if (_flexPlaying)
            EndFlexPlay(false);
        // With a library error there are no targets, so play does not start.
        _flexTargets = _doc.PrepareError() == null ? _doc.FlexTargets(_type) : [];
        if (_flexTargets.Count == 0)
        {
            TgFlexPlay.IsChecked = false;
            Status(_doc.PrepareError() != null ? "Thư viện đang có lỗi: sửa lỗi trước rồi thử co giãn." : "Loại này chưa có tham số chiều dài nào để thử co giãn.", true);
            return false;
        }
        _flexPlaying = true;
        _flexI = 0;
        _flexStep = 0;
        _flexBad.Clear();
        TgFlexPlay.IsChecked = true;
        TgFlexPlay.Content = "Dừng";
        // With timer=false the caller drives FlexTick; otherwise a Background-priority timer ticks
        // every 30 ms.
        if (timer)
        {
            _flexTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(30) };
            _flexTimer.Tick += (_, _) => FlexTick();
            _flexTimer.Start();
        }
        return true;
    }
}
