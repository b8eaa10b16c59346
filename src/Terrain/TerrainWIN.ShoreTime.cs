/*
 * Drives the shoring tab of the terrain window for the selected pit. It suggests strut levels from
 * basement slabs, links install and remove schedule tasks to each level, and totals steel rental.
 * It also fetches existing piles and structural obstacles, locks the axis layout, and fills the
 * axis table. Each async read captures the pit id before awaiting and stops if `_closed` became
 * true meanwhile. Task-link buttons end in `ApplyShoreTime`, which reapplies the shoring and
 * reports only if the stored pit took the links. Fetched data and locks are kept per pit through
 * the `_shorePilesFor`, `_shoreObsFor`, `_shoreLockFor` and `_shoreAxFor` tags.
 */
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using GalvoFen.Anim4D;
using GalvoFen.Coord;

namespace GalvoFen.Terrain;

public partial class TerrainWIN : Window
{
    /// <summary>Gợi ý tầng chống theo sàn tầng hầm, móng bè trong hố (tất cả hoặc chỉ sàn đang chọn).</summary>
    private async Task ShoreLevelsFromSlabsAsync(bool all)
    {
        FlushEdits();
        if (SelectedShore is not TerrainShoreRow r)
        {
            Status("Chọn 1 hố cừ Larsen, tường cọc, tường vây trong bảng.", false);
            return;
        }
        // Clearance must parse and lie in 0.2–3 m inclusive. For example, 0.1 or unparseable text
        // stops here with focus moved back to the box.
        if (!CoordText.TryNum(TxtShSlabClear.Text, out double clLab) || clLab < 0.2 || clLab > 3)
        {
            Status("Hở trên sàn nhập số từ 0,2 đến 3 m.", true);
            TxtShSlabClear.Focus();
            return;
        }
        // The maximum spacing between levels must parse and lie in 1.5–8 m inclusive. It is
        // checked only after the clearance passed.
        if (!CoordText.TryNum(TxtShSlabSpan.Text, out double spLab) || spLab < 1.5 || spLab > 8)
        {
            Status("Cách tối đa nhập số từ 1,5 đến 8 m.", true);
            TxtShSlabSpan.Focus();
            return;
        }
        // The pit id is taken before the await, so the slab read targets this pit even if the
        // selection changes while waiting.
        string id = r.Pit.Id;
        var lvNames = new List<(string Name, double Z)>();
        // Project level names with elevations go to the bridge as a fallback. Levels without an
        // elevation are skipped, and any exception is swallowed, leaving the list partial or empty
        // while the suggestion still runs.
        try
        {
            foreach (var l in Building.BuildingService.Instance.EffectiveLevels())
                if (l.Elevation is { } el) lvNames.Add((l.Name, el));
        }
        catch (System.Exception) { }
        Status(all ? "Đang đọc sàn tầng hầm, móng bè trong hố..." : "Đang đọc các sàn đang chọn...", false);
        // A null result means the bridge could not run, which is distinct from a result with `Ok`
        // false handled two lines below.
        TerrainShoreSlabSel? s = await TerrainBridge.ShoreSlabsAsync(id, all, clLab, spLab, lvNames);
        // The window may have closed during the await, so return before touching any control.
        if (_closed) return;
        if (s == null) { Status("Mở tab 3D View (đã dựng địa hình) rồi bấm lại.", true); return; }
        // Zero suggested levels counts as failure even when `Ok` is true, using the bridge's
        // reason when one is given.
        if (!s.Ok || s.Levels.Count == 0) { Status(s.Reason ?? "Không gợi ý được tầng chống theo sàn.", true); return; }

        var msg = new StringBuilder();
        // Only groups whose top matches a used elevation within 2 mm are listed, highest first.
        // For example, a group at -3.500 stays if Used holds -3.5015.
        var groups = s.Groups.Where(g => s.Used.Any(u => Math.Abs(u - g.Top) < 0.002)).OrderByDescending(g => g.Top).ToList();
        // Source "level" means no slab was found and project levels were used instead; "slab"
        // lines also show thickness and pit coverage.
        msg.Append(s.Source == "level"
            ? "Không thấy sàn trong hố: theo cao độ tầng của dự án (coi mặt sàn tại cao độ tầng, dày 0,3 m):\n"
            : $"Sàn, móng bè trong hố ({s.Groups.Sum(g => g.Count)} cấu kiện{(s.FromSelection ? " đang chọn" : "")}):\n");
        // Sàn gắn công tác đổ bê tông: tầng chống tựa trên sàn đó tháo sau khi đổ xong.
        var pairs = new Dictionary<double, List<TerrainLinkedTask>>();
        foreach (var g in groups)
        {
            // Linked pour tasks are looked up only for slab-sourced groups and keyed by group top,
            // so the level lines below can find them again.
            var linkedG = s.Source == "slab" ? TerrainSlabTasks.Find(g.Ids) : new List<TerrainLinkedTask>();
            pairs[g.Top] = linkedG;
            msg.Append("  Z ").Append(CoordText.F(g.Top, 2));
            if (s.Source == "slab")
                msg.Append(", dày ").Append(CoordText.F(g.Thick, 2)).Append(" m, phủ ").Append(Math.Round(g.Cover * 100).ToString(CoordText.Vn)).Append(" % hố");
            else if (g.Names.Count > 0)
                msg.Append(" (").Append(string.Join(", ", g.Names)).Append(')');
            // Only the last linked task is shown, with its finish formatted day/month/year under
            // the invariant culture.
            if (linkedG.Count > 0)
                msg.Append("; đổ theo \"").Append(linkedG[^1].Label).Append("\" xong ").Append(linkedG[^1].Finish.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture));
            msg.Append('\n');
        }
        msg.Append($"\nGợi ý {s.Levels.Count} tầng chống ({s.Sec}{(s.Layers2 ? ", 2 lớp" : "")}):\n");
        foreach (var l in s.Levels)
        {
            msg.Append("  Z ").Append(CoordText.F(l.Z, 2)).Append(": ").Append(l.Note);
            // A level's slab top is matched back to a listed group within 2 mm. With no match, NaN
            // is looked up, and the removal note is added only when that group has linked tasks.
            if (l.SlabTop is { } st2 && pairs.TryGetValue(groups.FirstOrDefault(g => Math.Abs(g.Top - st2) < .002)?.Top ?? double.NaN, out var pr) && pr.Count > 0)
                msg.Append($" (gắn công tác tháo sau {pr[^1].Finish.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)})");
            msg.Append('\n');
        }
        if (s.Warnings.Count > 0) msg.Append('\n').Append(string.Join("\n", s.Warnings)).Append('\n');
        msg.Append($"\nThay {_shoreLevels.Count} tầng chống đang nhập bằng các tầng gợi ý? Loại thanh chống, dầm biên, thanh góc, thanh chéo, công tác lắp, tháo giữ theo thứ tự tầng; bấm Áp dụng để dựng.");
        // Declining leaves `_shoreLevels` untouched.
        if (!BTMessage.Confirm(msg.ToString(), "Tầng chống theo sàn tầng hầm", this, MessageInfo.Question, false))
        {
            Status("Đã bỏ, tầng chống giữ nguyên.", false);
            return;
        }

        // Suggested level i inherits settings from existing level i, or from the last existing
        // level when there are fewer. With 2 existing and 3 suggested, level 3 copies level 2's
        // sections, double flag, corner, knee and per-level types, but not its task links.
        var source = _shoreLevels.ToList();
        var result = new List<TerrainShoreLevel>();
        for (int i = 0; i < s.Levels.Count; i++)
        {
            var old = i < source.Count ? source[i] : source.LastOrDefault();
            // The corner count is parsed from the old row's text and rounded. It is null when
            // there is no old row or the text does not parse.
            int? corner = old != null && CoordText.TryNum(old.CornerText, out double cn) ? (int)Math.Round(cn) : null;
            var nl = new TerrainShoreLevel
            {
                Z = Math.Round(s.Levels[i].Z, 2),
                Sec = old?.Sec ?? s.Sec ?? "H400",
                Wsec = old?.Wsec ?? s.Sec ?? "H400",
                Dbl = old?.Dbl ?? false,
                Corner = corner,
                Knee = old?.Knee ?? true,
            };
            old?.WriteTypes(nl);                                    // tiết diện riêng từng tầng giữ lại
            // Task links carry over only by position, so extra suggested levels start unlinked.
            if (i < source.Count) source[i].WriteLinks(nl);         // gắn công tác lắp, tháo theo phương án
            result.Add(nl);
        }
        // Rows are replaced wholesale and nothing is applied yet; the rental note is recomputed
        // from the new rows.
        _shoreLevels.Clear();
        foreach (var l in result) _shoreLevels.Add(NewShoreRow(l));
        UpdateShoreTimeTexts();
        Status($"Đã đặt {result.Count} tầng chống theo sàn tầng hầm ({string.Join("; ", result.Select(l => CoordText.F(l.Z, 2)))}). Bấm Áp dụng để dựng.", false);
    }

    /// <summary>Tab Lắp, tháo theo tiến độ: thời gian thuê thép từng tầng theo công tác tương ứng.</summary>
    private void UpdateShoreTimeTexts()
    {
        var sr = SelectedShore;
        if (sr == null) { TxtShoreTimeNote.Text = ""; return; }
        var p = sr.Pit;
        // This is the built shoring result, used below for steel weight per level.
        var info = sr.Info?.Shoring;
        // cấu hình tạm của hố đang xem: tầng từ bảng, gắn công tác từ bảng
        var shp = new TerrainPit { Id = p.Id, Bottom = p.Bottom, TaskRef = p.TaskRef, TaskStart = p.TaskStart, TaskFinish = p.TaskFinish,
            FillTaskRef = p.FillTaskRef, FillStart = p.FillStart, FillFinish = p.FillFinish, FillLevel = p.FillLevel, Shoring = new TerrainShoring { DigBelow = p.Shoring?.DigBelow ?? .5 } };
        var rows = new List<TerrainShoreLevelRow>();
        foreach (var lr in _shoreLevels)
        {
            // Rows whose Z does not parse are left out of both the pit and `rows`, keeping
            // `rows[i]` paired with `spans[i]`.
            if (!CoordText.TryNum(lr.ZText, out double z)) continue;
            var lv = new TerrainShoreLevel { Z = z, Sec = lr.Sec, Wsec = lr.Wsec };
            lr.WriteLinks(lv);
            shp.Shoring!.Levels.Add(lv);
            rows.Add(lr);
        }
        var spans = TerrainShoreTime.Spans(shp, sr.Info);
        var cache = new Dictionary<string, List<SiteTaskRow>>();
        double sum = 0; int cno = 0, nod = 0;
        for (int i = 0; i < rows.Count; i++)
        {
            var lr = rows[i];
            var sp = spans[i];
            // Built level info is matched by Z within 6 mm.
            var li = info?.Levels.FirstOrDefault(x => Math.Abs(x.Z - sp.Z) < .006);
            // The flags mark an install or remove reference that is set but not found in the
            // schedule; the cache is shared across every lookup.
            lr.ShowTime(sp, lr.InstallRef != null && TerrainTasks.Find(lr.InstallRef, cache) == null,
                lr.RemoveRef != null && TerrainTasks.Find(lr.RemoveRef, cache) == null, li);
            // Rental equals steel tonnes times days over 30. For example, 12 t for 45 days adds 18
            // t·month. Levels missing days or built info are counted in `nod` instead.
            if (sp.Days is { } dd && li != null) { sum += li.SteelT * dd / 30.0; cno++; }
            else nod++;
        }
        if (rows.Count == 0) { TxtShoreTimeNote.Text = ""; return; }
        var sb = new StringBuilder();
        if (cno > 0) sb.Append($"Thuê thép các tầng chống: {CoordText.F(sum, 1)} tấn x tháng (tháng 30 ngày, từ ngày bắt đầu lắp tới ngày tháo xong).");
        if (nod > 0) sb.Append((sb.Length > 0 ? " " : "") + $"{nod} tầng chưa đủ ngày lắp, tháo: gắn công tác lắp, tháo (hoặc công tác đào, lấp đất ở tab Hố đào) để tính thời gian thuê.");
        // Added only when no row links either task, so the hint about excavation and backfill
        // timing does not appear once any link exists.
        if (rows.All(r => r.InstallRef == null && r.RemoveRef == null))
            sb.Append(" Chưa gắn công tác: khi mô phỏng 4D, tầng hiện lúc đào tới cao độ lắp, tháo khi đất lấp tới đáy thanh chống.");
        TxtShoreTimeNote.Text = sb.ToString().Trim();
    }

    /// <summary>Dòng tầng đang chọn (bảng lưới hoặc bảng thời gian, hay duy nhất 1 tầng).</summary>
    private TerrainShoreLevelRow? ShoreTimeRow()
    {
        // Selection order is the time grid, then the level grid, then the sole level when exactly
        // one exists; otherwise the user is prompted.
        var lr = GridShoreTime.SelectedItem as TerrainShoreLevelRow ?? GridShoreLv.SelectedItem as TerrainShoreLevelRow
            ?? (_shoreLevels.Count == 1 ? _shoreLevels[0] : null);
        if (lr == null) Status("Chọn 1 tầng chống trong bảng Lắp, tháo theo tiến độ.", true);
        return lr;
    }

    /// <summary>
    /// Position is 1-based in `_shoreLevels`. A row not in the list would read as 0.
    /// </summary>
    private string LevelLabel(TerrainShoreLevelRow lr) => "tầng chống " + (_shoreLevels.IndexOf(lr) + 1) + " (Z " + lr.ZText + ")";

    private void BtnShoreInstTask_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedShore == null) { Status("Chọn 1 hố cừ Larsen, tường cọc, tường vây trong bảng.", false); return; }
        var lr = ShoreTimeRow();
        if (lr == null) return;
        var t = PickTask("Lắp " + LevelLabel(lr) + " theo công tác", "Lắp từ", lr.InstallRef);
        if (t == null) return;
        lr.SetInstall(t.Ref, t.Name, t.Start, t.Finish);
        // The warning needs both dates and fires when removal starts earlier than the newly linked
        // installation starts.
        bool warn = lr.RemoveStart is { } rs && t.Start is { } ts && rs < ts;
        ApplyShoreTime(lr, $"Lắp {LevelLabel(lr)} theo \"{t.Name}\". Mô phỏng 4D (tab 4D) để xem lắp dần dầm biên, thanh chống, thanh góc, thanh chéo." + (warn ? " Lưu ý: công tác tháo bắt đầu trước công tác lắp." : ""), warn);
    }

    private void BtnShoreInstTaskOff_Click(object sender, RoutedEventArgs e)
    {
        var lr = ShoreTimeRow();
        // Nothing happens when no install task is linked, so no needless reapply.
        if (lr == null || lr.InstallRef == null) return;
        lr.SetInstall();
        ApplyShoreTime(lr, $"Bỏ gắn công tác lắp {LevelLabel(lr)}: tầng hiện khi đào tới cao độ lắp.", false);
    }

    private void BtnShoreRemTask_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedShore == null) { Status("Chọn 1 hố cừ Larsen, tường cọc, tường vây trong bảng.", false); return; }
        var lr = ShoreTimeRow();
        if (lr == null) return;
        var t = PickTask("Tháo " + LevelLabel(lr) + " theo công tác", "Tháo từ", lr.RemoveRef);
        if (t == null) return;
        lr.SetRemove(t.Ref, t.Name, t.Start, t.Finish);
        // The warning fires when removal starts before the installation finishes; either date
        // missing means no warning.
        bool warn = lr.InstallFinish is { } io && t.Start is { } ts && ts < io;
        ApplyShoreTime(lr, $"Tháo {LevelLabel(lr)} theo \"{t.Name}\". Mô phỏng 4D để xem tháo dần thanh chéo, thanh góc, thanh chống, dầm biên." + (warn ? " Lưu ý: công tác tháo bắt đầu trước khi lắp xong." : ""), warn);
    }

    private void BtnShoreRemTaskOff_Click(object sender, RoutedEventArgs e)
    {
        var lr = ShoreTimeRow();
        if (lr == null || lr.RemoveRef == null) return;
        lr.SetRemove();
        ApplyShoreTime(lr, $"Bỏ gắn công tác tháo {LevelLabel(lr)}: tầng tháo khi đất lấp tới đáy thanh chống.", false);
    }

    private void GridShoreTime_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // The double-click is routed by column header prefix to the install or remove picker. A
        // non-string header becomes empty and does nothing.
        var col = GridShoreTime.CurrentColumn;
        if (col == null || GridShoreTime.SelectedItem is not TerrainShoreLevelRow) return;
        string h = col.Header as string ?? "";
        if (h.StartsWith("Lắp", StringComparison.Ordinal)) BtnShoreInstTask_Click(sender, e);
        else if (h.StartsWith("Tháo", StringComparison.Ordinal)) BtnShoreRemTask_Click(sender, e);
    }

    /// <summary>Ghi lại tầng đang sửa vào cấu hình rồi dựng lại hệ chống và tính lại thời gian thuê.</summary>
    private void ApplyShoreTime(TerrainShoreLevelRow lr, string msg, bool warn)
    {
        if (SelectedShore is not TerrainShoreRow sr) return;
        // With shoring absent or not ticked, only the rental text changes and the user is told to
        // enable and apply.
        if (sr.Pit.Shoring is null || ChkShoreOn.IsChecked != true)
        {
            // Hố chưa dựng hệ chống: chỉ tính thời gian thuê, khi áp dụng sẽ ghi công tác vào tầng.
            UpdateShoreTimeTexts();
            Status("Đánh dấu Dựng hệ chống rồi bấm Áp dụng để ghi công tác lắp, tháo của tầng chống.", true);
            return;
        }
        string id = sr.Pit.Id;
        // The full Apply handler runs, then the stored pit is checked for a level carrying both
        // references. Only then is the message shown; otherwise Apply's own status stays. Two null
        // references match any unlinked level.
        BtnShoreApply_Click(this, new RoutedEventArgs());
        if (TerrainService.Instance.Doc.Pits.FirstOrDefault(x => x.Id == id)?.Shoring?.Levels
            .Any(l => l.InstallTaskRef == lr.InstallRef && l.RemoveTaskRef == lr.RemoveRef) == true)
            Status(msg, warn);
    }

    /// <summary>Tab Hệ chống đào: mở cửa sổ tạo bản vẽ hệ chống.</summary>
    private void BtnShoreSheets_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // This only warns: the sheet window still opens, since other pits may have built
            // shoring.
            if (SelectedShore is TerrainShoreRow sr && sr.Info?.Shoring is not { Ok: true })
                Status("Hố đang chọn chưa có hệ chống dựng xong: bấm Áp dụng trước, các hố khác có hệ chống vẫn tạo được bản vẽ.", true);
            SiteSheetCreateWIN.ShowShoreFor(this);
        }
        catch (Exception ex) { Status("Không mở được cửa sổ Tạo bản vẽ hệ chống: " + ex.Message, true); }
    }

    /// <summary>
    /// The task is discarded, so exceptions inside the async read are not observed here.
    /// </summary>
    private void BtnShorePiles_Click(object sender, RoutedEventArgs e) => _ = TakePilesAsync(all: true);
    private void BtnShorePilesSel_Click(object sender, RoutedEventArgs e) => _ = TakePilesAsync(all: false);

    /// <summary>Lấy cọc hiện hữu trong hố: cọc trong mọi mô hình hoặc chỉ cấu kiện đang chọn.</summary>
    private async Task TakePilesAsync(bool all)
    {
        if (SelectedShore is not TerrainShoreRow sr) { Status("Chọn 1 hố cừ Larsen, tường cọc, tường vây trong bảng.", false); return; }
        string pitId = sr.Pit.Id;
        Status(all ? "Đang đọc cọc trong các mô hình..." : "Đang đọc các cấu kiện đang chọn...", false);
        TerrainPilesSel? res = await TerrainBridge.PilesInPitAsync(pitId, all);
        if (_closed) return;
        if (res == null) { Status("Mở tab 3D View (đã nạp mô hình) rồi bấm lại.", true); return; }
        if (!res.Ok) { Status(res.Reason ?? "Không lấy được cọc.", true); return; }
        // Piles are stored with the pit they came from. The text refreshes only if that pit is
        // still selected after the await.
        _shorePiles = res.Piles;
        _shorePilesFor = pitId;
        if (SelectedShore?.Pit.Id == pitId) UpdateShorePilesText();
        Status($"Lấy được {res.Piles.Count} cọc trong hố (đọc {res.Scanned} cấu kiện). Bấm Áp dụng để kingpost ưu tiên cắm vào cọc.", false);
    }

    private void BtnShorePilesClear_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedShore is not TerrainShoreRow sr) return;
        // Clearing sets an empty list tagged with the selected pit; nothing reaches the pit until
        // Apply.
        _shorePiles = [];
        _shorePilesFor = sr.Pit.Id;
        UpdateShorePilesText();
        Status("Đã bỏ cọc hiện hữu (chưa áp dụng).", false);
    }

    private void BtnShoreObs_Click(object sender, RoutedEventArgs e) => _ = TakeObsAsync(all: true);
    private void BtnShoreObsSel_Click(object sender, RoutedEventArgs e) => _ = TakeObsAsync(all: false);

    /// <summary>Lấy cột, tường, dầm rớt vào hố (tránh vướng hệ chống) hiện có trong mô hình hoặc trong cấu kiện đang chọn.</summary>
    private async Task TakeObsAsync(bool all)
    {
        if (SelectedShore is not TerrainShoreRow sr) { Status("Chọn 1 hố cừ Larsen, tường cọc, tường vây trong bảng.", false); return; }
        string pitId = sr.Pit.Id;
        Status(all ? "Đang đọc cột, tường, dầm trong các mô hình..." : "Đang đọc các cấu kiện đang chọn...", false);
        TerrainStructSel? res = await TerrainBridge.StructInPitAsync(pitId, all);
        if (_closed) return;
        if (res == null) { Status("Mở tab 3D View (đã nạp mô hình) rồi bấm lại.", true); return; }
        if (!res.Ok) { Status(res.Reason ?? "Không lấy được cột, tường, dầm.", true); return; }
        _shoreObs = res.Obs;
        _shoreObsFor = pitId;
        if (SelectedShore?.Pit.Id == pitId) UpdateShoreObsText();
        // Obstacles are counted by distinct Id, since one element can yield several entries.
        int nObs = res.Obs.Select(o => o.Id).Distinct().Count();
        Status($"Lấy được {nObs} cột, tường, dầm trong hố (đọc {res.Scanned} cấu kiện" + (res.Edge > 0 ? $", bỏ {res.Edge} cấu kiện sát vách hố" : "") + (res.EdgeKeep > 0 ? $", {res.EdgeKeep} cấu kiện dọc sát vách chỉ để kingpost tránh" : "") + "). Bấm Áp dụng để hệ chống tránh và kiểm tra vướng.", false);
    }

    private void BtnShoreObsClear_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedShore is not TerrainShoreRow sr) return;
        _shoreObs = [];
        _shoreObsFor = sr.Pit.Id;
        UpdateShoreObsText();
        Status("Đã bỏ cột, tường, dầm (chưa áp dụng).", false);
    }

    private void ChkShoreLock_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedShore is not TerrainShoreRow sr) return;
        if (ChkShoreLock.IsChecked == true)
        {
            // Có: khoá bố trí trục đang dựng.
            var cur = sr.Info?.Shoring is { Ok: true } ss && sr.Pit.Shoring is { On: true } ? ss.Axes : null;
            if (cur == null)
            {
                ChkShoreLock.IsChecked = false;
                Status("Chưa có bố trí để khoá: áp dụng hệ chống và chờ dựng xong trước.", true);
                UpdateShoreLockText();
                return;
            }
            // U and V are copied with `ToList`, so the lock keeps its own lists rather than
            // sharing the built ones.
            _shoreLockNew = new TerrainShoreLock
            {
                Mode = cur.Mode, Ang = cur.Ang,
                U = cur.U.ToList(), V = cur.V.ToList()
            };
            _shoreLockFor = sr.Pit.Id;
            CbbShoreMode.SelectedValue = cur.Mode;
            // The mode box is frozen to the locked mode until unlocked.
            CbbShoreMode.IsEnabled = false;
            Status($"Đã khoá {TerrainShoreUi.ModeShort(cur.Mode)} với {cur.U.Count + cur.V.Count} trục đang dựng, bấm Áp dụng để lưu.", false);
        }
        else
        {
            // Bỏ: phần mềm tự bố trí lại; nạp lại bảng trục.
            _shoreLockNew = null;
            _shoreLockFor = sr.Pit.Id;
            CbbShoreMode.IsEnabled = true;
            // Unlocking drops unsaved axis edits for this pit and reloads the table.
            if (_shoreAxFor == sr.Pit.Id) { _shoreAxDirty = false; _shoreAxFor = null; FillShoreAxes(); }
            Status("Bỏ khoá: bấm Áp dụng để phần mềm bố trí lại trục.", false);
        }
        UpdateShoreLockText();
    }

    // ==================== Bảng trục Or-gien đang có ====================

    private void FillShoreAxes()
    {
        // Hố đang sửa thì không ghi đè (tránh xoá câu chữ đã gõ); đã lưu thì kéo mới.
        if (SelectedShore is TerrainShoreRow sel && _shoreAxDirty && _shoreAxFor == sel.Pit.Id)
        {
            // Dirty edits for the selected pit are kept, and only the note refreshes.
            UpdateShoreAxNote();
            return;
        }
        // Handlers are detached before clearing, so discarded rows stop triggering dirty marking.
        foreach (var r in _shoreAx) r.PropertyChanged -= ShoreAxRow_Changed;
        _shoreAx.Clear();
        _shoreAxMode = null;
        if (SelectedShore is not TerrainShoreRow sr)
        {
            TxtShoreAxNote.Text = "";
            return;
        }
        // A pending lock for the pit takes priority over the built axes, which count only when
        // built successfully and switched on.
        var ax = ShoreLockNow(sr) ?? (sr.Info?.Shoring is { Ok: true } ss && sr.Pit.Shoring is { On: true } ? ss.Axes : null);
        if (ax != null)
        {
            _shoreAxMode = ax.Mode;
            _shoreAxAng = ax.Ang;
            // U offsets come first, then V, each ascending.
            foreach (double v in ax.U.OrderBy(v => v)) AddShoreAxRow("u", v);
            foreach (double v in ax.V.OrderBy(v => v)) AddShoreAxRow("v", v);
        }
        RelabelShoreAxes();
        UpdateShoreAxNote();
    }

    private TerrainShoreAxRow AddShoreAxRow(string dir, double off, int at = -1)
    {
        // Offsets are rounded to 3 decimals. An out-of-range `at`, including the default -1,
        // appends.
        var r = new TerrainShoreAxRow(dir, NumShort(Math.Round(off, 3)));
        r.PropertyChanged += ShoreAxRow_Changed;
        if (at >= 0 && at <= _shoreAx.Count) _shoreAx.Insert(at, r);
        else _shoreAx.Add(r);
        return r;
    }

    private void ShoreAxRow_Changed(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only offset text edits count, and none while `_filling` is set, so programmatic loads do
        // not mark the table dirty.
        if (e.PropertyName != nameof(TerrainShoreAxRow.OffText) || _filling) return;
        MarkShoreAxDirty();
        RelabelShoreAxes();
    }
}
