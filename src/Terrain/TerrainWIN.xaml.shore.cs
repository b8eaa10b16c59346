/*
 * Reads the shoring tab into a TerrainShoring, checks it, and commits it onto a cloned copy of the
 * terrain document for the selected pit. It also drives the six-step layout wizard and the per-pit
 * choice between the automatic view and the self-design view. ReadShore, BtnShoreApply_Click,
 * UpdateShoreFoot and ShoreDesignAsync share several pairs of "pending value + pit id" fields,
 * such as _shoreMemDirty/_shoreMemFor and _shoreAxDirty/_shoreAxFor. A pending value counts only
 * for the pit whose id is stored beside it, and applying clears every pair. Design on the plan
 * view is opened by ShoreDesignAsync, which may hide this window, and is closed through
 * OnShoreDesignChanged, which shows it again and jumps to step 5.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using GalvoFen.Coord;
using GalvoFen.Plan;
using GalvoFen.Types;

namespace GalvoFen.Terrain;

/// <summary>Tab Hệ chống: tầng chống, dựng hệ chống, các bước bố trí và thiết kế trên mặt bằng.</summary>
public partial class TerrainWIN
{
    /// <summary>Đọc UI tab Hệ chống thành TerrainShoring, null nếu sai số.</summary>
    TerrainShoring? ReadShore(TerrainShoreRow row)
    {
        // Mode falls back to "auto" when the combo's SelectedValue is not a string, and On is true
        // only when the checkbox is explicitly checked.
        var shore = new TerrainShoring { On = ChkShoreOn.IsChecked == true, Mode = CbbShoreMode.SelectedValue as string ?? "auto" };
        // The angle is optional: a blank box leaves shore.Angle at its default, while non-blank
        // text that Num rejects aborts the whole read.
        if (!string.IsNullOrWhiteSpace(TxtShoreAngle.Text))
        {
            if (!Num(TxtShoreAngle, out var a, "Góc trục chống", false)) return null;
            shore.Angle = a;
        }
        // The || chain short-circuits, so parsing stops at the first of the twenty boxes Num
        // rejects and null is returned before any of these values is assigned to shore.
        if (!Num(TxtShA, out var A, "Nhịp chống tối đa", false)
            || !Num(TxtShAMin, out var amin, "Khoảng cách tối thiểu", false)
            || !Num(TxtShKp, out var kp, "Nhịp kingpost", false)
            || !Num(TxtShKpEmbed, out var kpe, "Kingpost ngàm vào cọc", false)
            || !Num(TxtShKpReach, out var kpr, "Kingpost lệch thêm", false)
            || !Num(TxtShTempD, out var td, "Cọc biện pháp D", false)
            || !Num(TxtShTempLen, out var tl, "Dài cọc biện pháp", false)
            || !Num(TxtShSeg, out var seg, "Đoạn thanh dài nhất", false)
            || !Num(TxtShSegStep, out var step, "Bước chiều dài đoạn", false)
            || !Num(TxtShKneeLeg, out var leg, "Chân thanh chéo", false)
            || !Num(TxtShCFirst, out var cf, "Thanh góc đầu cách góc", false)
            || !Num(TxtShCStep, out var cs, "Bước thanh góc", false)
            || !Num(TxtShCMax, out var cm, "Tối đa thanh góc mỗi góc", false)
            || !Num(TxtShDig, out var dig, "Đào dưới đáy dầm biên", false)
            || !Num(TxtShGap, out var gap, "Khe dầm biên", false)
            || !Num(TxtShPileEq, out var pile, "Cọc biện pháp quy đổi", false)
            || !Num(TxtShClr, out var clr, "Khoảng hở tới kết cấu", false)
            || !Num(TxtShCJack, out var cjack, "Thanh góc có kích từ", false)
            || !Num(TxtShCPiece, out var cpc, "Đoạn trước kích góc", false)
            || !Num(TxtShSegMin, out var smin, "Đoạn bù tối thiểu", false))
            return null;
        shore.A = A; shore.AMin = amin; shore.Kp = kp; shore.KpEmbed = kpe; shore.KpReach = kpr;
        // Kingpost: lấy cỡ theo kiểu đã chọn, không có kiểu thì lấy cỡ ở ô chọn.
        var kpType = TypeService.Instance.Get(_shKpType);
        // The property pattern matches only when the type exists and its Family is FKp; otherwise
        // the section comes from the combo, or "H400" when nothing is selected there.
        if (kpType is { Family: FKp })
        {
            shore.KpSec = ShoringFamilies.SecOf(FKp, kpType.Values).Sec;
            shore.KpTypeId = kpType.Id;
        }
        else shore.KpSec = CbbShKpSec.SelectedItem as string ?? "H400";
        shore.TempD = td; shore.TempLen = tl; shore.Seg = seg; shore.SegStep = step;
        shore.KneeLeg = leg; shore.Knee = ChkShKnee.IsChecked == true;
        // CornerMax is rounded with Math.Round's default to-even rule, so a typed 2.5 becomes 2
        // and 3.5 becomes 4.
        shore.CornerFirst = cf; shore.CornerStep = cs; shore.CornerMax = (int)Math.Round(cm);
        shore.DigBelow = dig; shore.Gap = gap; shore.PileEq = pile; shore.Clr = clr;
        shore.CornerJack = cjack; shore.CornerPiece = cpc; shore.SegMin = smin;
        shore.Fill = ChkShFill.IsChecked == true;
        // Lod is "low" only when the box is explicitly unchecked; an indeterminate (null)
        // IsChecked counts as "high".
        shore.Lod = ChkShLod.IsChecked == false ? "low" : "high";
        foreach (var lv in _shoreLevels)
        {
            // Each level row's Z must parse, and the first bad row aborts the read with no partial
            // Levels kept.
            if (!CoordText.TryNum(lv.ZText, out var z)) { Status("Nhập số cho cột Z tim của tầng chống (dấu phẩy thập phân).", true); return null; }
            int? c = null;
            // A blank corner cell leaves Corner null; otherwise it must parse and be non-negative,
            // then it is rounded, so a value parsed as 2.6 becomes 3.
            if (!string.IsNullOrWhiteSpace(lv.CornerText))
            {
                if (!CoordText.TryNum(lv.CornerText, out var cc) || cc < 0) { Status("Cột Thanh góc nhập số nguyên từ 0 đến 6 hoặc để trống.", true); return null; }
                c = (int)Math.Round(cc);
            }
            var level = new TerrainShoreLevel { Z = z, Corner = c, Knee = lv.Knee };
            // Section types and links are copied from the grid row onto the new level, types
            // first.
            lv.WriteTypes(level);
            lv.WriteLinks(level);
            shore.Levels.Add(level);
        }
        // With shoring switched off, zero levels is allowed; with it on, at least one is required.
        if (shore.On && shore.Levels.Count == 0) { Status("Thêm ít nhất 1 tầng chống (hoặc bấm Theo chiều sâu hố).", true); return null; }
        // Sorting Z descending lets neighbours be compared regardless of entry order. For example,
        // levels at -2.0 and -2.8 differ by 0.8 m and are rejected. This check runs even when
        // shoring is off.
        var zs = shore.Levels.Select(l => l.Z).OrderByDescending(v => v).ToList();
        for (var i = 1; i < zs.Count; i++)
            if (zs[i - 1] - zs[i] < 1.0)
            { Status("2 tầng chống cách nhau dưới 1 m (Z " + CoordText.F(zs[i - 1], 2) + " và " + CoordText.F(zs[i], 2) + ").", true); return null; }
        // After the descending sort the last Z is the lowest level, and it must sit more than 0.3
        // m above the pit bottom: with a bottom of -10.0, a level at -9.7 is rejected and one at
        // -9.6 passes.
        if (shore.On && zs.Count > 0 && zs[zs.Count - 1] <= row.Pit.Bottom + 0.3)
        { Status("Tầng chống thấp nhất phải cao hơn đáy hố (Z " + CoordText.F(row.Pit.Bottom, 2) + ").", true); return null; }
        // Piles and obstacles are copied into new objects. Each obstacle point array is cloned, so
        // the stored shoring does not share double[] instances with the editor's lists.
        shore.Piles = ShorePilesNow(row).Select(q => new TerrainShorePile { Id = q.Id, Name = q.Name, X = q.X, Y = q.Y, D = q.D, Top = q.Top }).ToList();
        shore.Obs = ShoreObsNow(row).Select(o => new TerrainShoreObs { Id = o.Id, K = o.K, P = o.P.Select(q => (double[])q.Clone()).ToList(), Z0 = o.Z0, Z1 = o.Z1, Edge = o.Edge }).ToList();
        // Bố trí tự thiết kế: lấy bảng thanh đang sửa (nếu có thay đổi chưa áp dụng) hoặc bản đã ghi;
        // không có thì dựng tự động.
        var keep = row.Pit.Shoring?.Manual;
        // A manual layout is kept only if the saved shoring already has one. The edited member
        // table is read only when its dirty flag belongs to this pit; otherwise the saved layout
        // is cloned. A null from ReadShoreMembers aborts, and the saved Mode overrides the combo.
        if (keep != null)
        {
            var m = _shoreMemDirty && _shoreMemFor == row.Pit.Id ? ReadShoreMembers(keep, shore.Levels.Count) : keep.Clone();
            if (m == null) return null;
            shore.Manual = m;
            shore.Mode = row.Pit.Shoring?.Mode ?? shore.Mode;
        }
        // Khoá bố trí trục: lấy bảng trục đang sửa (nếu có thay đổi chưa áp dụng) hoặc bố trí đang
        // dựng/đã ghi.
        if (ChkShoreLock.IsChecked == true && shore.Manual == null)
        {
            // The axis lock is built only when there is no manual layout. The pending lock comes
            // first, then the axes of the last build result, and an axis table edited for this pit
            // replaces both; a null from ReadShoreAxes aborts.
            var base0 = ShoreLockNow(row) ?? row.Info?.Shoring?.Axes;
            if (_shoreAxDirty && _shoreAxFor == row.Pit.Id)
            {
                var d = ReadShoreAxes();
                if (d == null) return null;
                base0 = d;
            }
            if (base0 == null) { Status("Chưa có bố trí để khoá: bỏ chọn Khoá bố trí trục, bấm Áp dụng, chờ dựng xong rồi khoá.", true); return null; }
            // U and V are copied with ToList, so the stored lock holds its own lists, and the
            // lock's Mode overrides the combo.
            shore.Lock = new TerrainShoreLock { Mode = base0.Mode, Ang = base0.Ang, U = base0.U.ToList(), V = base0.V.ToList() };
            shore.Mode = base0.Mode;
        }
        shore.Normalize();
        return shore;
    }

    /// <summary>
    /// The pit is matched by Id in a clone of the current document, because row.Pit may be an
    /// object from before the last commit; if the pit no longer exists, nothing is committed.
    /// </summary>
    void BtnShoreApply_Click(object sender, RoutedEventArgs e)
    {
        FlushEdits();
        if (SelectedShore is not { } row) { Status("Chọn 1 hố cừ Larsen, tường cọc, tường vây trong bảng.", false); return; }
        var shore = ReadShore(row);
        if (shore == null) return;
        var doc = TerrainService.Instance.Doc.Clone();
        var pit = doc.Pits.FirstOrDefault(x => x.Id == row.Pit.Id);
        if (pit == null) { Status("Hố không còn trong dự án.", true); return; }
        pit.Shoring = shore;
        // When Commit returns false, the method stops before any pending state is cleared, so
        // unapplied edits remain available.
        if (!Commit(doc, shore.On ? "Đang bố trí hệ chống và dựng lại địa hình..." : "Đang dựng lại địa hình...", "Áp dụng hệ chống")) return;
        // These pending slots are single fields shared across pits, so a successful apply drops
        // them whichever pit they were tagged for.
        _shorePiles = null; _shorePilesFor = null;
        _shoreObs = null; _shoreObsFor = null;
        _shoreLockNew = null; _shoreLockFor = null;
        _shoreAxDirty = false; _shoreAxFor = null;
        _shoreMemDirty = false; _shoreMemFor = null;
        // The reload reads from TerrainService.Instance.Doc after the commit, not from the local
        // clone.
        ReloadShore(TerrainService.Instance.Doc, pit.Id);
        // With shoring on, the options, quantities and clash lists are emptied and a placeholder
        // is shown until the new layout result arrives.
        if (shore.On)
        {
            TxtShoreInfo.Text = "Đang bố trí hệ chống...";
            TxtShoreWarn.Text = "";
            _shoreOpts.Clear(); _shoreQty.Clear(); _shoreClash.Clear();
            TxtShoreClashNote.Text = "";
        }
    }

    // ---------- Bố trí từng bước: chỉ hiện khối của tab bên tay trái ----------
    StackPanel[] ShoreStepPanels => new[] { ShoreStep1, ShoreStep2, ShoreStep3, ShoreStep4, ShoreStep5, ShoreStep6 };
    /// <summary>
    /// A new array is built on each access; index i is step i+1 and pairs by position with
    /// ShoreStepPanels.
    /// </summary>
    RadioButton[] ShoreStepTabs => new[] { RbShoreStep1, RbShoreStep2, RbShoreStep3, RbShoreStep4, RbShoreStep5, RbShoreStep6 };

    /// <summary>Hiện đúng bước 1..6 (chỉ đổi giao diện, không đụng số liệu): tab bên tay trái, nút
    /// Quay lại/Tiếp theo và dòng chỉ dẫn đổi theo bước.</summary>
    void ShowShoreStep(int n)
    {
        // Clamping makes Back at step 1 or Next at step 6 harmless, since 0 becomes 1 and 7
        // becomes 6.
        n = Math.Clamp(n, 1, 6);
        _shoreStep = n;
        var panels = ShoreStepPanels;
        var tabs = ShoreStepTabs;
        for (var i = 0; i < 6; i++)
        {
            panels[i].Visibility = i == n - 1 ? Visibility.Visible : Visibility.Collapsed;
            tabs[i].IsChecked = i == n - 1;
        }
        // Title and hint arrays are indexed by n-1. The tooltips use the neighbours' short labels:
        // at n=3, Back names step 2 from ShoreStepShort[1] and Next names step 4 from
        // ShoreStepShort[3].
        TxtShoreStepTitle.Text = ShoreStepTitles[n - 1];
        TxtShoreStepHint.Text = ShoreStepHints[n - 1];
        BtnShoreBack.IsEnabled = n > 1;
        BtnShoreNext.IsEnabled = n < 6;
        BtnShoreBack.ToolTip = n > 1 ? "Về bước " + (n - 1) + ": " + ShoreStepShort[n - 2] : null;
        BtnShoreNext.ToolTip = n < 6 ? "Sang bước " + (n + 1) + ": " + ShoreStepShort[n] : null;
        ScrollShore.ScrollToTop();
    }

    void ShoreStep_Click(object sender, RoutedEventArgs e)
    {
        // The step number comes from the tab's CommandParameter string, parsed invariantly; any
        // other sender or a non-integer value is ignored.
        if (sender is RadioButton rb && int.TryParse(rb.CommandParameter as string,
            NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
        {
            FlushEdits(); ShowShoreStep(n);
        }
    }

    /// <summary>
    /// Back and Next pass possibly out-of-range numbers and rely on the clamp in ShowShoreStep,
    /// flushing grid edits first, as the tab click does.
    /// </summary>
    void BtnShoreBack_Click(object sender, RoutedEventArgs e) { FlushEdits(); ShowShoreStep(_shoreStep - 1); }
    void BtnShoreNext_Click(object sender, RoutedEventArgs e) { FlushEdits(); ShowShoreStep(_shoreStep + 1); }

    void ShoreLayoutChoice_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedShore is not { } row) return;
        // Storing the pit id next to the flag makes the Auto/Design view choice hold for this pit
        // only, as read back in UpdateShoreSteps.
        _shoreViewFor = row.Pit.Id;
        _shoreViewDesign = RbShoreDesign.IsChecked == true;
        UpdateShoreSteps();
    }

    /// <summary>Đổi nhãn tab đã xong, đổi khối bố trí bước 4, nhãn nút/dòng chỉ dẫn và nhãn khối thiết
    /// kế, vẽ lại chân. Ghi nhớ hiển thị (Tự động hay Tự thiết kế) là theo từng hố: đánh dấu giữ trên hố đó,
    /// hố chuyển thì chọn theo việc hố đang tự dựng, hố sửa tay mở ở Tự thiết kế, hố tự dựng ở Tự động.</summary>
    void UpdateShoreSteps()
    {
        var row = SelectedShore;
        var shore = row?.Pit.Shoring;
        var result = row?.Info?.Shoring;
        var hasHoan = shore is { On: true };
        var designReady = hasHoan && result is { Ok: true };

        // Each flag turns its step tab's Tag into a check mark. Step 5 needs no clashes and no
        // warnings, plus either a manual result whose Feasible is not false (null passes) or an
        // automatic result with a Recommended option.
        var done = new[]
        {
            hasHoan,                                              // 1
            hasHoan && shore!.Levels.Count > 0,                   // 2
            hasHoan,                                              // 3
            designReady,                                          // 4
            designReady && result!.Clashes.Count == 0 && result.Warnings.Count == 0
                        && (result.Manual ? result.Feasible != false : result.Recommended != null), // 5
            hasHoan && shore!.Levels.Any(l => l.HasLinks),        // 6
        };
        var tabs = ShoreStepTabs;
        for (var i = 0; i < 6; i++)
            tabs[i].Tag = done[i] ? "✓" : (i + 1).ToString(CultureInfo.InvariantCulture);

        var manual = hasHoan && shore!.Manual != null;
        // The remembered choice applies only when it was stored for the selected pit, and a null
        // choice falls back to manual. For any other pit the view follows whether it has a manual
        // layout; true shows the design radio and panel.
        var wantAuto = row is { } sel && _shoreViewFor == sel.Pit.Id ? _shoreViewDesign ?? manual : manual;
        RbShoreAuto.IsChecked = !wantAuto;
        RbShoreDesign.IsChecked = wantAuto;
        PanelShoreAuto.Visibility = wantAuto ? Visibility.Collapsed : Visibility.Visible;
        PanelShoreDesign.Visibility = wantAuto ? Visibility.Visible : Visibility.Collapsed;
        // Editing the existing layout needs an Ok result, but redrawing from blank only needs some
        // result, matching the checks in ShoreDesignAsync.
        BtnShoreDesign.IsEnabled = designReady;
        BtnShoreDesignNew.IsEnabled = hasHoan && result != null;

        // The note follows the same order as those checks: no row, shoring not on, result not
        // built yet, automatic layout, then ShoreDesignHelp for a manual layout.
        TxtShoreDesignNote.Text = row == null ? ""
            : !hasHoan ? "Hố chưa dựng hệ chống: ở bước 1 đánh dấu Dựng hệ chống, bấm Áp dụng, chờ dựng xong rồi thiết kế."
            : result == null ? "Hệ chống đang dựng: chờ xong rồi thiết kế."
            : !manual ? "Hố đang bố trí tự động: Thiết kế trên mặt bằng bắt đầu từ bố trí đang dựng (Hoàn thành thì hố chuyển sang tự thiết kế), Vẽ lại từ đầu bắt đầu từ bản trống. Trên mặt bằng: Dầm biên bấm 2 điểm dọc tường; Thanh chống, Thanh giằng bấm 2 điểm, tự chia đoạn theo Đoạn tối đa (mặc định 6 m, đổi ở thanh tuỳ chọn); Thanh chéo bấm gần đầu thanh chống; Kingpost bấm vào cọc hiện hữu (tự đặt sát thanh gần nhất, bỏ cọc biện pháp thừa); Pile dò lại cả hố sau khi dời thanh. Mỗi nét vẽ bố trí thử ngay, chỉ ghi khi bấm Hoàn thành (1 bước Ctrl+Z để về như trước). Cửa sổ này ẩn trong lúc thiết kế, hiện lại khi Hoàn thành hoặc Huỷ."
            : ShoreDesignHelp;
        UpdateShoreFoot();
    }

    /// <summary>Dòng trạng thái ở chân trái: tầng chống, kingpost, thép đang hiện, rồi phần còn cần xem
    /// lại nếu có, rồi thay đổi chưa áp dụng.</summary>
    void UpdateShoreFoot()
    {
        var row = SelectedShore;
        if (row == null)
        {
            // With no selection, the footer stays empty only when the pit list itself is empty.
            TxtShoreFoot.Text = _shoreRows.Count == 0 ? "" : "Chọn 1 hố ở danh sách bên trái.";
            return;
        }
        var shore = row.Pit.Shoring;
        var r = row.Info?.Shoring;
        var pitId = row.Pit.Id;
        string text;
        if (shore is not { On: true }) text = shore == null ? "Hố chưa có hệ chống: đánh dấu Dựng hệ chống ở bước 1 rồi Áp dụng." : "Đang tắt hệ chống của hố này.";
        else if (row.Info == null || r == null) text = "Đang dựng hệ chống...";
        else if (!r.Ok) text = "Chưa bố trí được hệ chống, xem lưu ý ở bước 5.";
        else
        {
            // A warning alone does not trigger the review hint here, unlike the step 5 check mark;
            // only infeasibility, clashes, or a missing recommendation in automatic mode do.
            var need = r.Feasible == false || r.Clashes.Count > 0 || (!r.Manual && r.Recommended == null);
            text = (r.Manual ? "Tự thiết kế " + (shore.Manual?.Members.Count ?? 0) + " thanh" : r.ModeName ?? "Tự động")
                + ", " + r.Levels.Count + " tầng chống, " + r.Kingposts + " kingpost, thép "
                + CoordText.F(r.SteelT, 1) + " tấn" + (need ? ". Còn chỗ cần xem lại (bước 5)." : ".");
        }
        // Each pending slot adds the unapplied note only when it is tagged with this pit's id.
        if ((_shoreMemDirty && _shoreMemFor == pitId) || (_shoreAxDirty && _shoreAxFor == pitId)
            || _shorePiles != null && _shorePilesFor == pitId
            || _shoreObs != null && _shoreObsFor == pitId
            || _shoreLockNew != null && _shoreLockFor == pitId)
            text += " Có thay đổi chưa áp dụng.";
        TxtShoreFoot.Text = text;
    }

    /// <summary>
    /// Both buttons start ShoreDesignAsync without awaiting; the flag picks an edit of the existing
    /// layout or a blank start.
    /// </summary>
    void BtnShoreDesign_Click(object sender, RoutedEventArgs e) => _ = ShoreDesignAsync(false);

    void BtnShoreDesignNew_Click(object sender, RoutedEventArgs e) => _ = ShoreDesignAsync(true);

    /// <summary>useEmpty false: bắt đầu từ bố trí đang dựng (Hoàn thành thì hố chuyển sang tự thiết kế); true:
    /// bắt đầu thiết kế mới từ bản trống trên mặt bằng. Cửa sổ Terrain ẩn trong lúc thiết kế và hiện lại
    /// sau Hoàn thành/Huỷ.</summary>
    async Task ShoreDesignAsync(bool useEmpty)
    {
        FlushEdits();
        if (SelectedShore is not { } row)
        {
            Status("Chọn 1 hố cừ Larsen, tường cọc, tường vây trong bảng.", false);
            return;
        }
        var shore = row.Pit.Shoring;
        if (shore is not { On: true })
        {
            Status("Hố chưa dựng hệ chống: ở bước 1 đánh dấu Dựng hệ chống, bấm Áp dụng, chờ dựng xong rồi thiết kế.", true);
            return;
        }
        var result = row.Info?.Shoring;
        if (result == null)
        {
            Status("Hệ chống của hố đang dựng: chờ xong (vùng 3D đang mở) rồi thử lại.", true);
            return;
        }
        // A blank start skips the Ok check, so a pit whose automatic layout failed can still be
        // drawn by hand.
        if (!useEmpty && !result.Ok)
        {
            Status("Chưa bố trí được hệ chống của hố này để sửa: bấm Vẽ lại từ đầu để tự vẽ, hoặc xem lưu ý ở bước 5.", true);
            return;
        }
        var pitId = row.Pit.Id;
        var pitName = row.Pit.Name;
        // Edits to the member or axis table for this pit would be lost, so the user is asked
        // first; declining leaves everything untouched.
        if ((_shoreMemDirty && _shoreMemFor == pitId) || (_shoreAxDirty && _shoreAxFor == pitId))
        {
            if (!BTMessage.Confirm("Bảng thanh, bảng trục đang sửa chưa áp dụng sẽ bị bỏ (bản vẽ trên mặt bằng lấy theo hệ chống đã ghi). Tiếp tục?", "Hệ chống", this, MessageInfo.Question, true))
                return;                                            // hỏi trước khi mở thiết kế
            _shoreMemDirty = false;                                // thiết kế vẽ lại từ hệ chống đã ghi
            _shoreMemFor = null;
            _shoreAxDirty = false;
            _shoreAxFor = null;
            UpdateShoreInfo();
        }
        // Both design buttons are disabled while the plan view opens; UpdateShoreSteps after the
        // await enables them again according to the pit state.
        BtnShoreDesign.IsEnabled = BtnShoreDesignNew.IsEnabled = false;
        Status("Đang mở mặt bằng để thiết kế hệ chống hố \"" + pitName + "\"...", false);
        (bool ok, string msg) r;
        // An exception from the plan view service becomes a failed result, so the status shows its
        // message instead of the error escaping this fire-and-forget task.
        try { r = await PlanViewService.EnterShoreDesignAsync(pitId, useEmpty); }
        catch (Exception e) { r = (false, "Không mở được mặt bằng: " + e.Message); }
        // If the window was closed during the await, no controls are touched.
        if (_closed) return;
        UpdateShoreSteps();
        if (!r.ok) { Status(r.msg ?? "Không mở được mặt bằng.", true); return; }
        // The pit id lets OnShoreDesignChanged tell whether a later notification belongs to this
        // design session.
        _shoreDesignPit = pitId;
        Status("Đang thiết kế hệ chống hố \"" + pitName + "\" trên mặt bằng: xong bấm Hoàn thành (hoặc Huỷ) ở nhóm Hệ chống.", false);
        // The window is hidden only if it is visible and not already tucked. _shoreDesignTuck
        // records that this design hid it, so only its end calls Untuck.
        if (!_tucked && IsVisible)    // che Terrain trong lúc thiết kế
        {
            _tucked = true;
            _shoreDesignTuck = true;
            Hide();
        }
    }

    /// <summary>Kết quả thiết kế trên mặt bằng. Cửa sổ ẩn thì hiện lại (Untuck); "finish" chọn hố,
    /// chuyển sang bước Kiểm tra; trạng thái khác không ghi gì, chỉ báo vào thanh trạng thái.</summary>
    void OnShoreDesignChanged(string id, string name, string state)
    {
        // "enter" notifications are ignored. Any other state for the pit recorded by
        // ShoreDesignAsync ends the session and restores the window if this session hid it.
        if (_closed || state == "enter") return;
        var mine = _shoreDesignPit == id;
        if (mine) _shoreDesignPit = null;
        if (mine && _shoreDesignTuck) { _shoreDesignTuck = false; Untuck(); }
        if (state == "finish")
        {
            // A finish for a different pit changes nothing here, not even the status line.
            if (!mine) return;
            var row = _shoreRows.FirstOrDefault(x => x.Pit.Id == id);
            if (row != null && !ReferenceEquals(GridShore.SelectedItem, row)) GridShore.SelectedItem = row;
            Tabs.SelectedItem = TabShore;
            ShowShoreStep(5);
            Status("Đã ghi thiết kế hệ chống hố \"" + name + "\". Đang dựng lại, kết quả ở bước 5 (Kiểm tra).", false);
        }
        else if (mine)
            Status(state == "same" ? "Hệ chống hố \"" + name + "\" không đổi gì."
                : "Đã huỷ thiết kế hệ chống hố \"" + name + "\", hệ chống giữ như trước.", false);
    }

    void BtnShoreLvAdd_Click(object sender, RoutedEventArgs e)
    {
        FlushEdits();
        if (SelectedShore is not { } row) return;
        var last = _shoreLevels.LastOrDefault();
        double z;
        // A new level goes 3 m below the last row whose Z parses, so -4.5 gives -7.5. Without one,
        // the first default level is used, or the pit bottom + 2 when there are no defaults.
        if (last != null && CoordText.TryNum(last.ZText, out var lz)) z = lz - 3.0;
        else
        {
            var defs = DefaultShoreLevels(row);
            z = defs.Select(l => l.Z).DefaultIfEmpty(row.Pit.Bottom + 2).First();
        }
        // This is only a warning, and the level is still added.
        if (z <= row.Pit.Bottom + 0.5) Status("Tầng mới nằm sát đáy hố, hãy sửa lại cao độ.", true);
        // Z is rounded to 2 decimals; sections come from the last row, or "H400" when the table is
        // empty.
        var nl = new TerrainShoreLevel { Z = Math.Round(z, 2), Sec = last?.Sec ?? "H400", Wsec = last?.Wsec ?? "H400" };
        last?.WriteTypes(nl);                 // tầng mới cùng kiểu tầng chống trên
        var nr = NewShoreRow(nl);
        _shoreLevels.Add(nr);
        GridShoreLv.SelectedItem = nr;
        GridShoreLv.ScrollIntoView(nr);
    }

    void BtnShoreLvDel_Click(object sender, RoutedEventArgs e)
    {
        // Only the row selected in the level grid is removed, and no edits are flushed first.
        if (GridShoreLv.SelectedItem is not TerrainShoreLevelRow row) { Status("Chọn 1 tầng chống trong bảng để xoá.", false); return; }
        _shoreLevels.Remove(row);
    }

    void BtnShoreLvDefault_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedShore is not { } row) return;
        // Links are copied by index onto the new default levels, up to the shorter list: with 3
        // old rows and 2 new levels, the first two keep their links and the third's are dropped.
        var levels = DefaultShoreLevels(row);
        // Đặt lại tầng theo chiều sâu hố vẫn giữ liên kết của các tầng đang có.
        var olds = _shoreLevels.ToList();
        for (var i = 0; i < levels.Count && i < olds.Count; i++) olds[i].WriteLinks(levels[i]);
        _shoreLevels.Clear();
        foreach (var l in levels) _shoreLevels.Add(NewShoreRow(l));
        UpdateShoreTimeTexts();
        // Zero default levels is reported with the error flag set, and the time texts are
        // refreshed first from the replaced rows.
        Status(levels.Count == 0 ? "Hố nông, không cần tầng chống theo cách đặt mặc định." : "Đã đặt " + levels.Count + " tầng chống theo chiều sâu hố, bấm Áp dụng để dựng.", levels.Count == 0);
    }

    /// <summary>
    /// Both slab buttons start the same routine without awaiting it, differing only in the boolean
    /// argument.
    /// </summary>
    void BtnShoreLvSlab_Click(object sender, RoutedEventArgs e) => _ = ShoreLevelsFromSlabsAsync(true);

    void BtnShoreLvSlabSel_Click(object sender, RoutedEventArgs e) => _ = ShoreLevelsFromSlabsAsync(false);
}
