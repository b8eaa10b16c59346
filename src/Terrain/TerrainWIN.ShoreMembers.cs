using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalvoFen.Coord;
using GalvoFen.Types;

namespace GalvoFen.Terrain;

// Hệ chống hố và loại tường chắn của hố trong TerrainWIN.
public partial class TerrainWIN
{
    // Id mới theo tiền tố, không trùng thanh hay kingpost đang có trong bảng
    private string ShoreNewId(string pfx)
    {
        // Ids must be unique across both members and kingposts, so the search checks both tables;
        // the first free number is used, e.g. TC1 and TC3 taken gives TC2.
        var used = new HashSet<string>(_shoreMem.Select(r => r.Id).Concat(_shoreKp.Select(r => r.Id)));
        var n = 1;
        while (used.Contains(pfx + n)) n++;
        return pfx + n;
    }

    // Đánh dấu bảng thanh, kingpost của hố đang chọn đã sửa mà chưa áp dụng
    private void MarkShoreMemDirty()
    {
        var row = SelectedShore;
        if (row == null) return;
        _shoreMemDirty = true;
        // The dirty flag is tied to the pit id so a later check only blocks work on the same pit.
        _shoreMemFor = row.Pit.Id;
        UpdateShoreMemNote();
    }

    // Thêm một thanh thủ công
    private void BtnShoreMemAdd_Click(object? sender, RoutedEventArgs? e)
    {
        FlushEdits();
        if (SelectedShore?.Pit.Shoring?.Manual == null) return;
        var r = new TerrainShoreMemRow(ShoreNewId("TC"));
        r.PropertyChanged += ShoreMemRow_Changed;
        _shoreMem.Add(r);
        GridShoreMem.SelectedItem = r;
        GridShoreMem.ScrollIntoView(r);
        MarkShoreMemDirty();
        Status($"Đã thêm dòng thanh {r.Id}: nhập toạ độ 2 đầu (m, hệ dự án), chọn loại rồi bấm Áp dụng.");
    }

    // Thêm kingpost thủ công
    private void BtnShoreKpAdd_Click(object? sender, RoutedEventArgs? e)
    {
        FlushEdits();
        if (SelectedShore?.Pit.Shoring?.Manual == null) return;
        var r = new TerrainShoreKpRow(ShoreNewId("KP"));
        r.PropertyChanged += ShoreMemRow_Changed;
        _shoreKp.Add(r);
        GridShoreKp.SelectedItem = r;
        GridShoreKp.ScrollIntoView(r);
        MarkShoreMemDirty();
        Status($"Đã thêm dòng kingpost {r.Id}: nhập toạ độ tâm (m, hệ dự án) rồi bấm Áp dụng.");
    }

    // Bỏ các kingpost đang chọn khỏi bảng (chưa áp dụng)
    private void BtnShoreKpDel_Click(object? sender, RoutedEventArgs? e)
    {
        var sel = GridShoreKp.SelectedItems.OfType<TerrainShoreKpRow>().ToList();
        if (SelectedShore == null || sel.Count == 0) { Status("Chọn các kingpost trong bảng để xoá."); return; }
        foreach (var r in sel) { r.PropertyChanged -= ShoreMemRow_Changed; _shoreKp.Remove(r); }
        MarkShoreMemDirty();
        Status($"Đã bỏ {sel.Count} kingpost khỏi bảng (chưa áp dụng).");
    }

    // Dò lại kingpost vào cọc hiện hữu qua khung 3D (theo các thanh đang chọn, bỏ thanh vai đỡ;
    // không chọn thì dò cả hố), rồi áp dụng vào hệ tự thiết kế.
    private async void BtnShoreKpRepick_Click(object? sender, RoutedEventArgs? e)
    {
        FlushEdits();
        var row = SelectedShore;
        if (row?.Pit.Shoring?.Manual == null) { Status("Chọn hố đang tự thiết kế (bước 4) để dò kingpost vào cọc."); return; }
        // Repicking works from the applied plan, so unapplied rows in the table would be silently
        // overwritten; the user must apply first.
        if (_shoreMemDirty && _shoreMemFor == row.Pit.Id)
        { Status("Bảng thanh, kingpost đang sửa chưa áp dụng: bấm Áp dụng trước rồi dò kingpost.", true); return; }
        if (row.Pit.Shoring.Piles.Count == 0)
        { Status("Hố chưa có cọc khoan nhồi hiện hữu: bước 1 bấm Lấy cọc trong hố, Áp dụng rồi dò lại.", true); return; }

        // Knee-brace rows are dropped from the selection; an empty list is sent as null so the
        // whole pit is searched, not nothing.
        var keep = GridShoreMem.SelectedItems.OfType<TerrainShoreMemRow>().Where(r => r.K != "knee").Select(r => r.Id).ToList();
        Status("Đang dò kingpost vào cọc hiện hữu...");
        var res = await TerrainBridge.ShoreRepickAsync(row.Pit.Id, keep.Count > 0 ? keep : null);
        // The window may have closed during the await; touching controls or status after that must
        // be avoided.
        if (_closed) return;
        // A null result means the 3D view could not answer, unlike a result with Ok false, which
        // carries its own reason.
        if (res == null) { Status("Mở tab 3D View (địa hình đã dựng) rồi bấm lại.", true); return; }
        if (!res.Ok || res.Man == null) { Status(res.Reason ?? "Không dò được kingpost.", true); return; }
        if (res.Changed == 0) { Status(res.Text ?? "Kingpost không đổi."); return; }
        // Dirty state is cleared before applying so the table reloaded from the new plan is not
        // treated as unsaved edits.
        _shoreMemDirty = false; _shoreMemFor = null;
        var err = TerrainService.Instance.ApplyPlanShoreManual(row.Pit.Id, res.Man, null, null, null, "Kingpost vào cọc hiện hữu");
        if (err != null) Status(err, true);
        else Status((res.Text ?? "Đã dò lại kingpost.") + " Đang dựng lại địa hình...");
    }

    // Trả cạnh chọn về theo thông số chung
    private void BtnShoreWalReset_Click(object? sender, RoutedEventArgs? e)
    {
        var sel = GridShoreWal.SelectedItems.OfType<TerrainShoreWalRow>().ToList();
        if (SelectedShore == null || sel.Count == 0) { Status("Chọn các cạnh dầm biên trong bảng."); return; }
        // Resetting rows raises change events; the fill flag stops each one marking dirty, and a
        // single mark follows.
        var was = _filling; _filling = true;
        foreach (var r in sel) r.Reset();
        _filling = was;
        MarkShoreMemDirty();
        Status($"{sel.Count} cạnh dầm biên về theo thông số chung (chưa áp dụng).");
    }

    // Đúp dòng bảng va chạm để đưa khung nhìn tới đúng chỗ đó
    private void GridShoreClash_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (GridShoreClash.SelectedItem is not TerrainShoreClashRow r) return;
        TerrainBridge.LookAtAsync(r.X, r.Y, r.Z);
        Status($"{r.What} tại X {r.XText}, Y {r.YText}, Z {r.ZText}.");
    }

    // Đặt các đợt đào của hố theo cao độ các tầng chống (trên đáy hố), đào tới từng tầng rồi tới đáy.
    private void BtnShoreStages_Click(object? sender, RoutedEventArgs? e)
    {
        var row = SelectedShore;
        var si = row?.Info?.Shoring;
        if (row == null || si == null || !si.Ok || row.Pit.Shoring?.On != true)
        { Status("Áp dụng hệ chống và chờ dựng xong trước.", true); return; }
        var upper = row.Info!.Ok ? row.Info.Top : double.PositiveInfinity;
        // Levels within 0.05 m of the bottom or at or above the pit top need no separate dig.
        // Rounding to 3 decimals before Distinct merges near-equal levels; deepest is dug last, so
        // order is top down.
        var stages = si.Stages.Where(z => z > row.Pit.Bottom + 0.05 && z < upper)
            .Select(z => Math.Round(z, 3)).Distinct().OrderByDescending(z => z).ToList();
        if (stages.Count == 0) { Status("Không có tầng chống nào cần đào trước khi lắp.", true); return; }

        // Edits go to a clone so a failed Commit leaves the live document untouched.
        var doc = TerrainService.Instance.Doc.Clone();
        var p = doc.Pits.FirstOrDefault(x => x.Id == row.Pit.Id);
        if (p == null) return;
        p.Stages = stages;
        if (!Commit(doc, "Đang dựng địa hình...", null)) return;
        ReloadPits(TerrainService.Instance.Doc, p.Id);
        // Stage count is levels plus one, the final dig to the pit bottom; e.g. levels 4.2 and 1.8
        // give 3 stages.
        Status($"Đã đặt {stages.Count + 1} đợt đào: đào tới Z {string.Join("; ", stages.Select(z => CoordText.F(z, 2)))} rồi tới đáy hố. Xem khối lượng theo đợt ở tab Khối lượng.");
    }

    // Đưa khung 3D tới hố đang chọn
    private void BtnShoreFocus_Click(object? sender, RoutedEventArgs? e)
    {
        var row = SelectedShore;
        if (row != null) TerrainBridge.FocusAsync(row.Pit.Id);
    }

    // Đúp một phương án được thì chọn kiểu hệ chống đó và bật hệ chống
    private void GridShoreOpt_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (GridShoreOpt.SelectedItem is not TerrainShoreOptRow o || !o.Ok) return;
        CbbShoreMode.SelectedValue = o.Mode;
        ChkShoreOn.IsChecked = true;
        Status($"Đã chọn {o.Title}, bấm Áp dụng để dựng.");
    }

    // Bảng khối lượng hệ chống đang hiện, dán thẳng vào Excel
    private void BtnShoreCopy_Click(object? sender, RoutedEventArgs? e)
    {
        var row = SelectedShore;
        if (row == null || _shoreQty.Count == 0)
        { Status("Chưa có khối lượng hệ chống. Áp dụng hệ chống và chờ dựng xong."); return; }
        // Group separators are removed so Excel reads each quantity as one number; the decimal
        // mark stays the user's culture.
        var inv = (NumberFormatInfo)CultureInfo.CurrentCulture.NumberFormat.Clone(); inv.NumberGroupSeparator = "";
        var txt = new System.Text.StringBuilder();
        txt.Append("Hố\tHạng mục\tKhối lượng\tĐơn vị\tThép (tấn)\tGhi chú\r\n");
        foreach (var q in _shoreQty)
            txt.Append(row.Pit.Name).Append('\t').Append(q.Item.Trim()).Append('\t')
               .Append(Math.Round(q.Qty, 3).ToString("0.###", inv)).Append('\t').Append(q.Unit).Append('\t')
               .Append(q.T > 0 ? Math.Round(q.T, 3).ToString("0.###", inv) : "").Append('\t')
               .Append(q.Note ?? "").Append("\r\n");
        // Clipboard access can fail while another process holds it, so the error is reported
        // rather than thrown.
        try { Clipboard.SetText(txt.ToString()); Status("Đã copy bảng khối lượng hệ chống, dán vào Excel."); }
        catch (Exception ex) { Status("Không copy được: " + ex.Message, true); }
    }

    // Theo dõi thay đổi của thư viện loại, gắn phím hoàn tác
    private void InitTypes()
    {
        TypeService.Instance.Changed += OnTypesChanged;
        // Unsubscribe on close so the shared type service does not keep this window alive or call
        // into it.
        Closed += (_, _) => TypeService.Instance.Changed -= OnTypesChanged;
        Services.Bim3dUndoService.AttachKeyBindings(this);
    }

    // Hoàn tác hoặc sửa đối tượng thì nạp lại các bảng; sửa loại thì đổ lại các ô chọn loại.
    private void OnTypesChanged(TypeChange c)
    {
        if (_closed) return;
        // Type changes can arrive from another thread; re-enter on the UI thread before touching
        // controls.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => OnTypesChanged(c));
            return;
        }
        // Undo and host edits can change pits, walls and shoring themselves, so all tables reload
        // with their selections kept; other changes only affect type lists.
        if (c == TypeChange.Undo || c == TypeChange.Hosts)
        {
            var dd = TerrainService.Instance.Doc;
            ReloadPits(dd, SelectedPit?.Pit.Id);
            ReloadWalls(dd, SelectedWall?.Wall.Id);
            ReloadShore(dd, SelectedShore?.Pit.Id);
            Status(c == TypeChange.Undo
                ? "Loại vừa hoàn tác hoặc làm lại. Đang dựng lại địa hình..."
                : "Hố, tuyến vừa sửa ở bảng Properties. Đang dựng lại địa hình...");
            return;
        }
        // Clearing the signatures forces every type combo to refill, since names may have changed.
        _typeSig.Clear();
        if (SelectedPit != null) UpdatePitTypeUi();
        if (SelectedWall != null) UpdateWallTypeUi();
        RefreshShoreTypes();
    }

    private static TypeDef? TypeOf(Dictionary<string, string> sel, string fam) =>
        TypeService.Instance.Get(sel.TryGetValue(fam, out var id) ? id : null);

    // Thông số số của loại đang chọn cho hố, cho tường
    private double? PitTypeNum(string fam, string key) => TypeOf(_pitType, fam)?.Num(key);
    private double? WallTypeNum(string fam, string key) => TypeOf(_wallType, fam)?.Num(key);

    // Ẩn cả hàng (nhãn + ô + chiều cao hàng) khi không dùng, hiện lại thì có chiều cao
    private static void ShowRow(RowDefinition rd, UIElement lbl, UIElement panel, bool on)
    {
        // A zero height hides the row completely; a hidden label alone would leave a blank 30-unit
        // gap.
        if (rd != null) rd.Height = new GridLength(on ? 30 : 0);
        lbl.Visibility = panel.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
    }

    // Đổ combo loại của một họ (chỉ đổ lại khi danh sách đổi), chọn loại đang gán hoặc mặc định, tooltip tóm tắt thông số
    private void FillTypeCombo(ComboBox cbb, string fam, Dictionary<string, string> sel)
    {
        var list = TypeService.Instance.Of(fam);
        // The signature covers family, ids and names, so the list is rebuilt only when one of them
        // changes, which keeps the current selection from resetting on every refresh.
        var sig = fam + "|" + string.Join("|", list.Select(t => t.Id + "=" + t.Name));
        if (!_typeSig.TryGetValue(cbb, out var old) || old != sig)
        {
            cbb.ItemsSource = list.Select(t => new TerrainOption(t.Id, t.Name)).ToList();
            _typeSig[cbb] = sig;
        }
        var id = sel.TryGetValue(fam, out var s) ? s : null;
        // A missing or deleted type falls back to the family default and is written back into the
        // selection, so later reads agree with the combo.
        if (id == null || list.All(t => t.Id != id)) { id = RetainingFamilies.Get(fam)?.DefaultTypeId; sel[fam] = id; }
        cbb.SelectedValue = id;
        var td = TypeService.Instance.Get(id);
        var fd = RetainingFamilies.Get(fam);
        if (td != null && fd != null)
            cbb.ToolTip = $"{fd.Name}: {td.Name}\n{fd.Summary(fd.Canon(td.Values))}\n{TypeService.Instance.Uses(td.Id).Line}\nĐổi loại rồi bấm Áp dụng. Sửa thông số loại ở Sửa loại.";
    }

    // Nạp loại đang gán của từng họ cho hố
    private void FillPitTypes(TerrainPit? p)
    {
        _pitTypeFor = p?.Id;
        _pitType.Clear();
        if (p == null) return;
        var all = TypeService.Instance.All;
        foreach (var fd in RetainingFamilies.All) _pitType[fd.Id] = TypeCore.CurrentTypeId(p, fd, all);
    }

    // Hiện ô loại cừ (A) và loại cọc hoặc tường vây (B) theo kiểu tường của hố
    private void UpdatePitTypeUi()
    {
        var p = SelectedPit?.Pit;
        if (p == null || p.IsRamp) { ShowRow(RowTypeA, LblTypeA, PanelTypeA, false); ShowRow(RowTypeB, LblTypeB, PanelTypeB, false); _pitTypeB = null; return; }
        if (_pitTypeFor != p.Id) FillPitTypes(p);
        var wk = WallKey;
        // Mixed per-edge walls are only read from the edge table when that table belongs to this
        // pit and it is not a structure pit.
        var larsenSheet = (wk == "larsen" || wk == "pilewall") && !p.IsStruct && _edgesFor == p.Id;
        var isL = wk == "larsen" || (larsenSheet && _edges.Any(r => r.Kind.StartsWith("larsen", StringComparison.Ordinal)));
        var isP = wk == "pilewall" || (larsenSheet && _edges.Any(r => r.Kind.StartsWith(FPw, StringComparison.Ordinal)));
        var isD = wk == "diaphragm";
        ShowRow(RowTypeA, LblTypeA, PanelTypeA, isL);
        _pitTypeB = isD ? FDw : isP ? FPw : null;
        ShowRow(RowTypeB, LblTypeB, PanelTypeB, _pitTypeB != null);
        if (_pitTypeB != null) LblTypeB.Text = RetainingFamilies.Get(_pitTypeB)?.TypeLabel ?? "Loại";
        // The flag keeps the combo SelectionChanged handlers from treating the fill as a user pick
        // and recursing into this method.
        _typeFilling = true;
        try { if (isL) FillTypeCombo(CbbTypeA, FSheet, _pitType); if (_pitTypeB != null) FillTypeCombo(CbbTypeB, _pitTypeB, _pitType); }
        finally { _typeFilling = false; }
        ShowPitTypeValues(isL, isP, isD);
        LockPitTypeFields();
    }

    // Hiện thông số của loại đang chọn vào các ô của họ tương ứng
    private void ShowPitTypeValues(bool needSheet, bool needPw, bool dw)
    {
        // Suppresses change handlers while fields are filled from the type; the previous value is
        // restored so nested fills stay suppressed.
        var was = _filling; _filling = true;
        try
        {
            if (needSheet) { var td = TypeOf(_pitType, FSheet); if (td != null) CbbSheet.SelectedValue = td.Value(FSheet) as string ?? "SP-III"; }
            if (needPw)
            {
                var td = TypeOf(_pitType, FPw);
                if (td != null)
                {
                    CbbPwKind.SelectedValue = td.Value("pwKind") as string ?? "spun";
                    TxtPwD.Text = MmText(td.Num("pwD")); TxtPwSeg.Text = td.Num("pwSeg") is double s ? NumShort(s) : "";
                    // The cap is on unless the type explicitly stores false; a missing value
                    // counts as on.
                    ChkPwCap.IsChecked = !(td.Value("pwCap") is bool cap && !cap);
                    TxtPwCapB.Text = MmText(td.Num("pwCapB")); TxtPwCapH.Text = MmText(td.Num("pwCapH"));
                }
            }
            if (dw)
            {
                var td = TypeOf(_pitType, FDw);
                if (td != null)
                {
                    TxtDwGrab.Text = td.Num("dwGrab") is double gr ? NumShort(gr) : "";
                    TxtDwT.Text = td.Num("dwT") is double t ? NumShort(t) : "";
                    CbbDwJoint.SelectedValue = td.Value("dwJoint") as string ?? "cws";
                    // Guide walls default to on the same way, off only when stored as false.
                    ChkDwGuide.IsChecked = !(td.Value("dwGuide") is bool gd && !gd);
                    TxtDwGuideH.Text = td.Num("dwGuideH") is double gh ? NumShort(gh) : "";
                    TxtDwGuideB.Text = td.Num("dwGuideB") is double gb ? NumShort(gb) : "";
                }
            }
        }
        finally { _filling = was; }
        // Runs after the fill flag is restored so dependent fields update normally.
        if (dw) UpdateDwUi();
    }

    // Thông số lấy theo loại nên khoá các ô, sửa ở Sửa loại
    private void LockPitTypeFields()
    {
        CbbSheet.IsEnabled = false;
        CbbPwKind.IsEnabled = TxtPwD.IsEnabled = TxtPwSeg.IsEnabled = false;
        ChkPwCap.IsEnabled = TxtPwCapB.IsEnabled = TxtPwCapH.IsEnabled = false;
        TxtDwGrab.IsEnabled = TxtDwT.IsEnabled = CbbDwJoint.IsEnabled = false;
        ChkDwGuide.IsEnabled = TxtDwGuideH.IsEnabled = TxtDwGuideB.IsEnabled = false;
    }

    // Chọn loại khác cho hố (chưa áp dụng)
    private void CbbTypeA_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_typeFilling || _filling || CbbTypeA.SelectedValue is not string id) return;
        _pitType[FSheet] = id;
        UpdatePitTypeUi();
    }

    private void CbbTypeB_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_typeFilling || _filling || _pitTypeB == null || CbbTypeB.SelectedValue is not string id) return;
        _pitType[_pitTypeB] = id;
        UpdatePitTypeUi();
    }

    // Mở hộp thoại sửa loại của họ tương ứng
    private void BtnTypeA_Click(object? sender, RoutedEventArgs e) => EditPitType(FSheet);
    private void BtnTypeB_Click(object? sender, RoutedEventArgs e) { if (_pitTypeB != null) EditPitType(_pitTypeB); }

    // Mở hộp thoại sửa loại, đóng lại thì đổ lại các ô loại của hố
    private void EditPitType(string fam)
    {
        var row = SelectedPit;
        if (row == null) { Status("Chọn 1 hố trong bảng.", true); return; }
        _pitType.TryGetValue(fam, out var cur);
        var chosen = TypePropertiesWIN.ShowFor(this, fam, cur, null);
        // The edit dialog may rename types, so cached signatures are dropped.
        _typeSig.Clear(); // Tên loại có thể đã đổi, ép đổ lại combo
        if (chosen != null) _pitType[fam] = chosen;
        UpdatePitTypeUi();
        if (chosen == null) return;
        // Loại chọn khác loại đang gán của hố thì nhắc bấm Áp dụng
        var pd = TerrainService.Instance.Doc.Pits.FirstOrDefault(x => x.Id == row.Pit.Id);
        var td = TypeService.Instance.Get(chosen);
        if (pd != null && td != null && TypeCore.GetTypeId(pd, fam) != chosen)
            Status($"Bấm Áp dụng để gán loại \"{td.Name}\" cho hố \"{pd.Name}\".");
        else Status("Đã ghi loại. Mọi đối tượng cùng loại đã đổi theo.");
    }

    // Gán các loại đang chọn vào hố khi áp dụng; trả id hố, trạng thái loại cũ và tên bước để ghi hoàn tác.
    private System.ValueTuple<string, GalvoFen.Types.HostTypeState, string>? BeginPitTypes(TerrainPit p, bool needSheet, bool needPw, bool dw)
    {
        // Returning null means no undo step is recorded; the loaded type choices belong to another
        // pit and must not be written onto this one.
        if (_pitTypeFor != p.Id) return null; // Loại đang nạp là của hố khác
        var before = TerrainService.Instance.Doc.Pits.FirstOrDefault(x => x.Id == p.Id); // Trạng thái trước khi gán
        if (before == null) return null;
        var changed = new List<string>();
        foreach (var (fam, on) in new[] { (FSheet, needSheet), (FPw, needPw), (FDw, dw) })
        {
            if (!on) continue;
            var fd = RetainingFamilies.Get(fam);
            var e = TypeOf(_pitType, fam);
            if (e == null || e.Family != fam) continue;
            // Skip only when both the stored type id and every parameter already match; an id
            // match alone still reapplies values that drifted.
            if (TypeCore.GetTypeId(p, fam) == e.Id && TypeCore.Matches(p, fd, e)) continue; // KHỚP ĐỦ mới bỏ qua
            TypeCore.ApplyTo(p, fd, e);
            TypeCore.SetTypeId(p, fam, e.Id);
            // Only types that differ from the pit's state before this apply go into the undo
            // label; reapplied same-id types do not.
            if (TypeCore.GetTypeId(before, fam) != e.Id) changed.Add(e.Name);
        }
        var tag = changed.Count > 0 ? "Gán loại " + string.Join(", ", changed.Select(n => "\"" + n + "\"")) + $" cho hố \"{p.Name}\"" : $"Gán loại cho hố \"{p.Name}\"";
        return (p.Id, TypeCore.StateOf(before), tag);
    }

    // Ghi bước hoàn tác nếu loại của hố đã đổi sau khi áp dụng
    private static void EndTypes(System.ValueTuple<string, GalvoFen.Types.HostTypeState, string>? u)
    {
        if (u is not { } u2) return;
        var host = TypeCore.Host(TerrainService.Instance.Doc, u2.Item1);
        if (host == null) return;
        var state = TypeCore.StateOf(host);
        // No undo step is written when applying left the type state unchanged, so undo never holds
        // empty steps.
        if (state.SameAs(u2.Item2)) return;
        GalvoFen.Types.TypeService.Instance.RecordHosts(u2.Item3, new[] { u2.Item2 }, new[] { state });
    }

    // Họ loại theo kiểu tường của cạnh
    private static string WallFamily(string kind) => kind == FDw ? FDw : (kind == "larsen" || kind == "larsenC") ? FSheet : FPw;
}
