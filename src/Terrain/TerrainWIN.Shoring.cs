/*
 * Handles the shoring panel of the terrain window, which has two tables. One is a table of strut
 * axes used by the automatic layout. The other is a set of manual tables for members, kingposts
 * and walers. Edits stay in the bound row collections and only set a dirty flag with the pit id it
 * belongs to. ReadShoreAxes and ReadShoreMembers later validate those rows into a lock or manual
 * design object, returning null after reporting the first error through Status. Button handlers
 * switch a pit between automatic and manual design, import shoring from loaded models, or reset
 * tables, then hand the result to TerrainService, which rebuilds the terrain.
 */
#pragma warning disable CS8632

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using GalvoFen.Coord;

namespace GalvoFen.Terrain;

public partial class TerrainWIN
{
    // ==================== Trục thanh chống ====================

    /// <summary>Đánh nhãn A1..An, B1..Bm theo thứ tự toạ độ tăng dần (sau khi thêm/sửa/sắp xếp).</summary>
    void RelabelShoreAxes()
    {
        // Each direction is numbered on its own: "u" rows become A1..An and "v" rows become
        // B1..Bm. Rows are not reordered in the collection; only their labels follow offset order.
        foreach (var dir in new[] { "u", "v" })
        {
            // Rows with no offset sort to the end because null is treated as double.MaxValue, so
            // they get the highest numbers.
            var ord = _shoreAx.Where(r => r.Dir == dir).OrderBy(r => r.Off ?? double.MaxValue).ToList();
            // The gap of the first axis is measured from 0, the inner pit edge. For example,
            // offsets 2.5, 5 and 8 give gaps 2.50, 2.50 and 3.00.
            var prev = 0d;
            for (var i = 0; i < ord.Count; i++)
            {
                var r = ord[i];
                r.Label = (dir == "u" ? "A" : "B") + (i + 1).ToString(CoordText.Vn);
                // A axes are shown at the axis angle and B axes at that angle plus 90 degrees.
                var ang = dir == "u" ? _shoreAxAng : _shoreAxAng + 90;
                r.DirText = "góc " + CoordText.F(ang, 1) + "°" + (dir == "u" ? " (góc trục)" : " (vuông góc)");
                // A row without an offset gets an empty gap and does not move prev, so the next
                // valid axis measures from the last valid one.
                if (r.Off is double c)
                {
                    r.GapText = CoordText.F(c - prev, 2);
                    prev = c;
                }
                else r.GapText = "";
            }
        }
    }

    /// <summary>Đánh dấu bảng trục bị sửa tay: bật khoá bố trí và nhắc bấm Áp dụng để ghi.</summary>
    void MarkShoreAxDirty()
    {
        // Dirty state is tied to the selected pit's id, so an unapplied edit is never attributed
        // to another pit.
        if (SelectedShore is not { } row) return;
        _shoreAxDirty = true;
        _shoreAxFor = row.Pit.Id;
        // A hand-edited axis table forces the lock on and freezes the mode combo at the mode the
        // axes were read for.
        if (!ChkShoreLock.IsChecked.GetValueOrDefault()) ChkShoreLock.IsChecked = true;
        CbbShoreMode.IsEnabled = false;
        if (_shoreAxMode != null) CbbShoreMode.SelectedValue = _shoreAxMode;
        UpdateShoreLockText();
        UpdateShoreAxNote();
    }

    void UpdateShoreAxNote()
    {
        // With no pit selected the note is cleared.
        if (SelectedShore is not { } sr) { TxtShoreAxNote.Text = ""; return; }
        if (_shoreAx.Count == 0)
        {
            // An empty axis table only gets a hint when shoring is switched on for the pit;
            // otherwise the note stays blank.
            TxtShoreAxNote.Text = sr.Pit.Shoring is { On: true } ? "Áp dụng hệ chống và chờ dựng xong để có trục thanh chống." : "";
            return;
        }
        // The "editing" prefix appears only while the dirty flag belongs to the selected pit.
        TxtShoreAxNote.Text = (_shoreAxDirty && _shoreAxFor == sr.Pit.Id ? "Đang sửa (chưa áp dụng): bấm Áp dụng để ghi và khoá bố trí trục. " : "")
            + "Toạ độ tính từ mép đường bao trong của hố: trục A đo theo phương vuông góc góc trục, trục B đo theo góc trục (như kích thước trên mặt bằng 2D). "
            + "Trên mặt bằng 2D: bấm thanh chống để chọn trục, kéo để dời, Delete để bỏ.";
    }

    /// <summary>Đọc bảng trục đang sửa thành TerrainShoreLock (null + báo Status nếu sai). Toạ độ sắp tăng.</summary>
    TerrainShoreLock ReadShoreAxes()
    {
        // Without a mode there is no built layout the axes could belong to, so nothing can be
        // locked.
        if (_shoreAxMode == null) { Status("Chưa có bố trí để sửa trục: áp dụng hệ chống và chờ dựng xong trước.", true); return null; }
        var o = new TerrainShoreLock { Mode = _shoreAxMode, Ang = _shoreAxAng };
        foreach (var r in _shoreAx)
        {
            // Every offset must be a finite positive number. A blank, zero or negative cell
            // rejects the whole table, not just that row.
            if (r.Off is not double v || !double.IsFinite(v) || v <= 0)
            {
                Status("Trục " + r.Label + ": nhập toạ độ là số dương (m, dấu phẩy thập phân).", true);
                return null;
            }
            (r.Dir == "u" ? o.U : o.V).Add(Math.Round(v, 3));
        }
        // The check counts both directions together, so a table with only A axes or only B axes is
        // accepted.
        if (o.U.Count + o.V.Count == 0) { Status("Cần ít nhất 1 trục thanh chống.", true); return null; }
        foreach (var l in new[] { o.U, o.V })
        {
            // Sorting happens after rounding to 3 decimals, so the spacing test compares the
            // stored values. Equal offsets fail too, since their difference is 0.
            l.Sort();
            for (var i = 1; i < l.Count; i++)
                if (l[i] - l[i - 1] < 0.3)
                {
                    // For example, axes at 2.00 and 2.25 in the same direction are 0.25 apart and
                    // rejected; 2.00 and 2.30 pass.
                    Status("2 trục cùng phương cách nhau dưới 0,3 m ("
                        + CoordText.F(l[i - 1], 2) + " và " + CoordText.F(l[i], 2) + " m).", true);
                    return null;
                }
        }
        return o;
    }

    /// <summary>Thêm trục cùng phương trục đang chọn, toạ độ tạm nằm giữa trục đang chọn và trục kế tiếp.</summary>
    void BtnShoreAxAdd_Click(object sender, RoutedEventArgs e)
    {
        // Pending grid edits are flushed first so the offsets read below include what the user
        // just typed.
        FlushEdits();
        if (SelectedShore == null || _shoreAxMode == null) { Status("Áp dụng hệ chống và chờ dựng xong trước.", true); return; }
        var sel = GridShoreAx.SelectedItem as TerrainShoreAxRow;
        // With nothing selected, the new axis goes to the direction with fewer axes; when the
        // counts are equal it goes to B ("v").
        var dir = sel?.Dir ?? (_shoreAx.Count(r => r.Dir == "v") >= _shoreAx.Count(r => r.Dir == "u") ? "v" : "u");
        var offs = _shoreAx.Where(r => r.Dir == dir && r.Off != null).Select(r => r.Off!.Value).OrderBy(v => v).ToList();
        double nv;
        if (sel?.Off is double so)
        {
            // The next axis is the first offset strictly greater than the selected one; the 1e-6
            // margin skips an axis at the same position.
            var nx = offs.Where(v => v > so + 1e-6).DefaultIfEmpty(double.NaN).First();
            // For example, with the selected axis at 4 and the next at 7, the new one goes at 5.5.
            // If there is no next axis it goes 3 m beyond the selected one.
            nv = double.IsNaN(nx) ? so + 3 : (so + nx) / 2;
        }
        else nv = offs.Count > 0 ? offs[^1] + 3 : 3;
        // The new row is inserted just after the selected row in the table; -1 is passed when
        // nothing is selected.
        var idx = sel != null ? _shoreAx.IndexOf(sel) + 1 : -1;
        var row = AddShoreAxRow(dir, Math.Round(nv, 2), idx);
        // The table is marked dirty before relabelling, and the row is selected afterwards so the
        // status message can report its new label.
        MarkShoreAxDirty();
        RelabelShoreAxes();
        GridShoreAx.SelectedItem = row;
        GridShoreAx.ScrollIntoView(row);
        Status("Đã thêm trục " + row.Label + " cách mép " + row.OffText + " m (chưa áp dụng).", false);
    }

    void BtnShoreAxDel_Click(object sender, RoutedEventArgs e)
    {
        if (GridShoreAx.SelectedItem is not TerrainShoreAxRow row) { Status("Chọn 1 trục trong bảng để bỏ.", false); return; }
        // The last remaining axis of either direction cannot be removed, which matches the rule in
        // ReadShoreAxes.
        if (_shoreAx.Count <= 1) { Status("Cần ít nhất 1 trục thanh chống.", true); return; }
        // The handler is detached before removal so the removed row no longer raises changes.
        row.PropertyChanged -= ShoreAxRow_Changed;
        _shoreAx.Remove(row);
        MarkShoreAxDirty();
        RelabelShoreAxes();
        // The removed row is no longer in the collection, so relabelling leaves its old label,
        // which the message then reports.
        Status("Đã bỏ trục " + row.Label + " (chưa áp dụng).", false);
    }

    /// <summary>Bỏ sửa: lấy lại bố trí trục đang dựng vào bảng.</summary>
    void BtnShoreAxReset_Click(object sender, RoutedEventArgs e)
    {
        // Resetting needs a successfully built shoring result with axes for a pit whose shoring is
        // on.
        if (SelectedShore is not { } sr || sr.Info?.Shoring is not { Ok: true } info || sr.Pit.Shoring is not { On: true } || info.Axes is not { } a)
        {
            Status("Chưa có bố trí đang dựng: áp dụng hệ chống và chờ dựng xong trước.", true);
            return;
        }
        _shoreAxDirty = false;
        _shoreAxFor = null;
        // The built axis lists are copied with ToList, so later table edits do not change the
        // built layout data.
        _shoreLockNew = new TerrainShoreLock { Mode = a.Mode, Ang = a.Ang, U = a.U.ToList(), V = a.V.ToList() };
        _shoreLockFor = sr.Pit.Id;
        FillShoreAxes();
        // After the table is refilled from the built layout it is marked dirty again. This turns
        // the lock on and prompts the user to press Apply to lock those axes.
        MarkShoreAxDirty();
        Status("Bảng trục lấy theo bố trí đang dựng (" + TerrainShoreUi.ModeShort(a.Mode) + ", " + (a.U.Count + a.V.Count)
               + " trục): bấm Áp dụng để khoá.", false);
    }

    // ==================== Bảng thanh kingpost ====================

    void FillShoreMembers()
    {
        var row = SelectedShore;
        // Manual mode means shoring is on and carries a Manual design; everything below keys off
        // this.
        var man = row?.Pit.Shoring is { On: true } so ? so.Manual : null;
        var manual = man != null;
        // In manual mode the axis table and buttons are disabled and the member, kingpost and
        // waler tables are enabled; in automatic mode it is the other way round.
        GridShoreAx.IsEnabled = !manual;
        PanelShoreAxBtns.IsEnabled = !manual;
        GridShoreMem.IsEnabled = manual;
        PanelShoreMemBtns.IsEnabled = manual;
        GridShoreKp.IsEnabled = manual;
        PanelShoreKpBtns.IsEnabled = manual;
        GridShoreWal.IsEnabled = manual;
        PanelShoreWalBtns.IsEnabled = manual;
        BtnShoreManOn.IsEnabled = row?.Pit.Shoring is { On: true } && !manual;
        BtnShoreManOff.IsEnabled = manual;
        if (manual) TxtShoreAxNote.Text = "Hố đang tự thiết kế nên không dùng trục: bấm Về bố trí tự động để phần mềm bố trí lại theo phương án giằng.";
        // If this pit's manual tables hold unapplied edits, the rows are kept and only the note is
        // refreshed, so a refresh does not discard the user's typing.
        if (row != null && _shoreMemDirty && _shoreMemFor == row.Pit.Id && manual) { UpdateShoreMemNote(); return; }

        // Handlers are detached before clearing so old rows stop raising changes.
        foreach (var r in _shoreMem) r.PropertyChanged -= ShoreMemRow_Changed;
        _shoreMem.Clear();
        foreach (var r in _shoreKp) r.PropertyChanged -= ShoreMemRow_Changed;
        _shoreKp.Clear();
        foreach (var r in _shoreWal) r.PropertyChanged -= ShoreMemRow_Changed;
        _shoreWal.Clear();
        TxtShoreWalNote.Text = "";

        if (row == null) { TxtShoreMan.Text = ""; TxtShoreMemNote.Text = ""; return; }
        if (!manual)
        {
            TxtShoreMan.Text = row.Pit.Shoring is { On: true }
                ? "Đang bố trí tự động. Muốn tự sửa từng thanh: chọn Tự thiết kế rồi Thiết kế trên mặt bằng, hoặc bấm Chuyển sang tự thiết kế để lấy bố trí đang dựng làm các thanh riêng rồi sửa ở bảng."
                : "Hố chưa dựng hệ chống (bước 1).";
            TxtShoreMemNote.Text = "";
            return;
        }
        // Built member info is matched to each design member by Id. A member with no match still
        // gets a row, with null info.
        var infoMems = row.Info?.Shoring?.Members ?? new List<TerrainShoreMemberInfo>();
        foreach (var m in man!.Members)
        {
            var inf = infoMems.FirstOrDefault(x => x.Id == m.Id);
            var r = new TerrainShoreMemRow(m, inf);
            r.PropertyChanged += ShoreMemRow_Changed;
            _shoreMem.Add(r);
        }
        var info = row.Info?.Shoring;
        foreach (var k in man.Kps)
        {
            var r = new TerrainShoreKpRow(k, info?.Kps.FirstOrDefault(x => x.Id == k.Id));
            r.PropertyChanged += ShoreMemRow_Changed;
            _shoreKp.Add(r);
        }
        // Waler rows come only from a built result that was made in manual mode, so they appear
        // only after the rebuild finishes.
        if (info is { Manual: true } && info.Walers.Count > 0)
        {
            foreach (var w in info.Walers)
            {
                var r = new TerrainShoreWalRow(w);
                r.PropertyChanged += ShoreMemRow_Changed;
                _shoreWal.Add(r);
            }
            // The shared gap is stored in metres and shown in millimetres, so 0.15 becomes "150
            // mm".
            TxtShoreWalNote.Text = "Cạnh theo đường bao trong (khe chung " + CoordText.F((info.Gap) * 1000, 0)
                                 + " mm). Trên mặt bằng 2D: bấm dải dầm biên để chọn cạnh, kéo vuông góc để đổi khe, chuột phải để bỏ, ghép đôi.";
        }
        else TxtShoreWalNote.Text = _shoreWal.Count == 0 ? "Chờ dựng xong để hiện các cạnh dầm biên của hố." : "";
        var nK = man.Kps.Count;
        TxtShoreMan.Text = "Đang tự thiết kế: " + man.Members.Count + " thanh, " + nK + " kingpost"
            + (man.From != null ? " (lấy từ phương án " + TerrainShoreUi.ModeShort(man.From) + ")" : "")
            + ". Bấm Thiết kế trên mặt bằng để vẽ thêm, sửa (nhóm lệnh Hệ chống), hoặc sửa số ở các bảng dưới rồi Áp dụng.";
        UpdateShoreMemNote();
    }

    void ShoreMemRow_Changed(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Changes are ignored while the tables are being filled, and only edits to the listed
        // editable columns count; other property notifications do not mark the tables dirty.
        if (_filling || e.PropertyName is not ("K" or "LvText" or "XaText" or "XbText" or "YaText" or "YbText"
            or "DblKey" or "LayerKey" or "JackKey" or "SegText" or "GapText" or "XText" or "YText" or "On")) return;
        if (SelectedShore is not { } row) return;
        _shoreMemDirty = true;
        _shoreMemFor = row.Pit.Id;
        UpdateShoreMemNote();
    }

    void UpdateShoreMemNote()
    {
        var row = SelectedShore;
        // The same note line shows either the unapplied-edit warning for this pit or the column
        // help.
        TxtShoreMemNote.Text = row != null && _shoreMemDirty && _shoreMemFor == row.Pit.Id
            ? "Đang sửa bảng thanh, kingpost, dầm biên (chưa áp dụng): bấm Áp dụng để ghi."
            : "Tầng: số thứ tự tầng chống từ trên xuống (để trống: mọi tầng). Kích đầu A, B là ở tầng chống 1, tầng kế so le. " +
              "Đoạn: đoạn thép dài nhất của thanh (trống: theo bước 3). Toạ độ theo hệ dự án (m).";
        // UpdateShoreFoot is called whenever the note is refreshed.
        UpdateShoreFoot();
    }

    /// <summary>Đọc bảng thanh/kingpost đang sửa thành TerrainShoreManual (null + báo Status nếu sai).</summary>
    TerrainShoreManual? ReadShoreMembers(TerrainShoreManual cur, int levelCount)
    {
        // Work happens on a clone of the current design, so a validation failure leaves cur
        // untouched.
        var o = cur.Clone();
        // The member list is rebuilt from the table rows, so members deleted from the table drop
        // out of the result.
        var mems = new List<TerrainShoreMember>();
        foreach (var r in _shoreMem)
        {
            // A row whose Id is not in the design starts with NaN end coordinates.
            var m = o.Members.FirstOrDefault(x => x.Id == r.Id) ?? new TerrainShoreMember { Id = r.Id, A = new[] { double.NaN, double.NaN }, B = new[] { double.NaN, double.NaN } };
            // Only the five listed kinds can be set from the table; any other value keeps the
            // member's existing kind.
            m.K = r.K is FStrut or "tie" or "corner" or "knee" ? r.K : m.K;   // loại khác: giữ nguyên
            m.Layer = r.LayerKey == "1" ? 1 : 0;
            m.Jack = string.IsNullOrEmpty(r.JackKey) ? null : r.JackKey;
            // A null result from ParseLevels aborts the read. An empty list means all levels and
            // is stored as null.
            var lv = ParseLevels(r.LvText, "Thanh " + m.Id, levelCount); if (lv == null) return null;
            m.Lv = lv.Count == 0 ? null : lv;
            var ctx = "Thanh " + m.Id;
            if (!TryXY(r.XaText, r.XaOrig, m.A[0], ctx + ", X đầu A", out var xa) ||
                !TryXY(r.YaText, r.YaOrig, m.A[1], ctx + ", Y đầu A", out var ya) ||
                !TryXY(r.XbText, r.XbOrig, m.B[0], ctx + ", X đầu B", out var xb) ||
                !TryXY(r.YbText, r.YbOrig, m.B[1], ctx + ", Y đầu B", out var yb)) return null;
            // Ends closer than 0.3 m in plan are rejected; for example (0,0) to (0.2,0.2) is about
            // 0.28 m long.
            if (Math.Sqrt((xb - xa) * (xb - xa) + (yb - ya) * (yb - ya)) < 0.3)
            {
                Status(ctx + ": 2 đầu cách nhau dưới 0,3 m.", true);
                return null;
            }
            m.A = new[] { xa, ya };
            m.B = new[] { xb, yb };
            var sg = (r.SegText ?? "").Trim();
            // A blank cell clears the segment length. An unchanged cell keeps the member's
            // existing Seg without re-parsing it.
            if (sg.Length == 0) m.Seg = null;
            else if (sg != r.SegOrig)
            {
                if (!CoordText.TryNum(sg, out var s) || s < 1 || s > 12)
                {
                    Status(ctx + ": cột Đoạn nhập số từ 1 đến 12 (m) hoặc để trống.", true);
                    return null;
                }
                // Rounding to 1/20 m turns 3.27 into 3.25 (65.4 rounds to 65, and 65/20 = 3.25).
                m.Seg = Math.Round(s * 20) / 20;          // 5 cm trong [1;12]
            }
            mems.Add(m);
        }
        o.Members = mems;
        var kps = new List<TerrainShoreKp>();
        foreach (var r in _shoreKp)
        {
            // Kingposts follow the same rule as members: the list is rebuilt from the table, and a
            // new Id starts at NaN.
            var k = o.Kps.FirstOrDefault(x => x.Id == r.Id) ?? new TerrainShoreKp { Id = r.Id, P = new[] { double.NaN, double.NaN } };
            if (!TryXY(r.XText, r.XOrig, k.P[0], "Kingpost " + k.Id + ", X", out var x) ||
                !TryXY(r.YText, r.YOrig, k.P[1], "Kingpost " + k.Id + ", Y", out var y)) return null;
            k.P = new[] { x, y };
            kps.Add(k);
        }
        o.Kps = kps;
        // When the waler table is empty, the walers of the cloned design are kept unchanged.
        if (_shoreWal.Count > 0)
        {
            var wals = new List<TerrainShoreWaler>();
            foreach (var r in _shoreWal)
            {
                double? gap = null;
                var gs = (r.GapText ?? "").Trim();
                if (gs.Length > 0)
                {
                    if (!CoordText.TryNum(gs, out var gv) || gv < 0 || gv > 1000)
                    {
                        Status("Cạnh " + r.No + ": khe dầm biên nhập số từ 0 đến 1000 (mm) hoặc để trống.", true);
                        return null;
                    }
                    // The gap is rounded to whole millimetres before being stored in metres; 125.6
                    // mm becomes 0.126 m.
                    gap = Math.Round(gv) / 1000;      // mm nguyên -> m
                }
                var lv = ParseLevels(r.LvText, "Cạnh " + r.No, levelCount); if (lv == null) return null;
                // "2" means paired, "1" means single, and any other key leaves pairing at the
                // default, stored as null.
                bool? dbl = r.DblKey == "2" ? true : r.DblKey == "1" ? false : null;
                // An edge that is on, with default pairing, gap and levels, is not stored, so only
                // departures from the default are kept.
                if (r.On && dbl == null && gap == null && lv.Count == 0) continue;   // không vẽ, không ghép, khe mặc định: không thêm vào
                wals.Add(new TerrainShoreWaler { P = (double[])r.P.Clone(), On = r.On, Dbl = dbl, Gap = gap, Lv = lv.Count == 0 ? null : lv });
            }
            o.Walers = wals;
        }
        return o;
    }

    // ==================== Bấm nút ====================

    async void BtnShoreManOn_Click(object sender, RoutedEventArgs e)
    {
        // Edits are flushed before the checks because the conversion reads pit state through the
        // service.
        FlushEdits();
        var row = SelectedShore;
        if (row == null) { Status("Chọn 1 hố trong bảng.", false); return; }
        if (row.Pit.Shoring is not { On: true }) { Status("Hố chưa dựng hệ chống: đánh dấu Dựng hệ chống, Áp dụng, chờ dựng xong trước.", true); return; }
        // Conversion needs a successful built layout, since that layout becomes the manual
        // members.
        if (row.Info?.Shoring is not { Ok: true }) { Status("Chưa có bố trí đang dựng: chờ dựng xong (vùng 3D đang mở) rồi thử lại.", true); return; }
        Status("Đang lấy bố trí đang dựng làm thanh sửa tay...", false);
        var err = await TerrainService.Instance.ConvertShoreToManualAsync(row.Pit.Id);
        // A non-null string from the service is an error message, shown as-is.
        if (err != null) { Status(err, true); return; }
        _shoreViewFor = null;
        Status("Đã chuyển hệ chống hố \"" + row.Pit.Name + "\" sang tự thiết kế: bấm Thiết kế trên mặt bằng để vẽ, sửa; loại, tầng, lớp, kích, đoạn sửa ở bảng thanh. Đang dựng lại địa hình...", false);
    }

    // Nhận hệ chống từ mọi cấu kiện trong các mô hình đã nạp.
    void BtnShoreFromModel_Click(object sender, RoutedEventArgs e) => TakeShoreFromModelAsync(true);

    // Chỉ các cấu kiện đang chọn.
    void BtnShoreFromModelSel_Click(object sender, RoutedEventArgs e) => TakeShoreFromModelAsync(false);

    async Task TakeShoreFromModelAsync(bool all)
    {
        FlushEdits();
        // The pit id is captured before the await, so the import applies to the pit chosen at the
        // start even if the selection changes while the models are read.
        if (SelectedShore is not { } row) { Status("Chọn 1 hố cừ Larsen, tường cọc, tường vây trong bảng.", false); return; }
        var id = row.Pit.Id;
        Status(all ? "Đang đọc hệ chống trong các mô hình..." : "Đang đọc các cấu kiện đang chọn...", false);
        var bridge = await TerrainBridge.ShoringInPitAsync(id, all);
        // If the window closed during the await, nothing more is done.
        if (_closed) return;
        // A null bridge result leads to the hint to open the 3D View tab with the model loaded.
        if (bridge == null) { Status("Mở tab 3D View (đã nạp mô hình biện pháp) rồi bấm lại.", true); return; }
        if (!bridge.Ok || bridge.Manual == null) { Status(bridge.Reason ?? "Không nhận được hệ chống từ mô hình.", true); return; }
        var rep = bridge.Report ?? new TerrainShoreModelReport();
        var lvs = bridge.Levels ?? new List<TerrainShoreLevel>();
        // The confirmation lists counts by kind. It states whether the model's levels replace the
        // current ones, and warns that waler pieces found in the model are skipped.
        var msg = "Nhận được " + bridge.Manual.Members.Count + " thanh: " + rep.Struts + " thanh chống, " + rep.Ties + " thanh giằng, "
            + rep.Corners + " thanh góc, " + rep.Knees + " thanh chéo; " + bridge.Manual.Kps.Count + " kingpost.\n"
            + (bridge.ReplaceLevels
                ? "Tầng chống theo mô hình: " + string.Join("; ", lvs.Select(l => NumShort(l.Z) + " (" + l.Sec + ")")) + " (thay tầng hiện có).\n"
                : "Giữ " + lvs.Count + " tầng chống hiện có.\n")
            + (rep.Walers > 0 ? "Bỏ qua " + rep.Walers + " đoạn dầm biên: phần mềm tự đặt dầm biên theo cạnh hố.\n" : "")
            + (bridge.Warnings is { Count: > 0 } ? string.Join("\n", bridge.Warnings) + "\n" : "")
            + "\nThay hệ chống hiện có của hố \"" + row.Pit.Name + "\" bằng các thanh này (sửa tay từng thanh)?";
        if (!BTMessage.Confirm(msg, "Hệ chống", this, MessageInfo.Question, false)) { Status("Đã bỏ, hệ chống của hố giữ nguyên.", false); return; }
        // Unapplied table edits are dropped before the imported design replaces the pit's shoring.
        _shoreMemDirty = false;
        _shoreMemFor = null;
        var err = TerrainService.Instance.ApplyShoreFromModel(id, bridge);
        if (err != null) { Status(err, true); return; }
        Status("Đã nhận " + bridge.Manual.Members.Count + " thanh, " + bridge.Manual.Kps.Count + " kingpost từ mô hình cho hố \""
               + row.Pit.Name + "\". Đang dựng lại địa hình; xem chỗ vướng ở mặt bằng 2D.", false);
    }

    /// <summary>
    /// Confirming passes a null manual design to the service, which the message describes as
    /// returning to automatic layout.
    /// </summary>
    void BtnShoreManOff_Click(object sender, RoutedEventArgs e)
    {
        var row = SelectedShore;
        if (row?.Pit.Shoring?.Manual == null) return;
        if (!BTMessage.Confirm("Bỏ " + row.Pit.Shoring.Manual!.Members.Count + " thanh tự thiết kế của hố \"" + row.Pit.Name
                               + "\" và bố trí lại tự động theo phương án giằng?", "Hệ chống", this, MessageInfo.Warning, true)) return;
        // The dirty flags are cleared before the service call, so any unapplied member edits are
        // abandoned even if the call then returns an error.
        _shoreMemDirty = false;
        _shoreMemFor = null;
        var err = TerrainService.Instance.ApplyPlanShoreManual(row.Pit.Id, null);
        if (err != null) { Status(err, true); return; }
        _shoreViewFor = null;
        Status("Hệ chống hố \"" + row.Pit.Name + "\" về bố trí tự động. Đang dựng lại địa hình...", false);
    }

    void BtnShoreMemDel_Click(object sender, RoutedEventArgs e)
    {
        var row = SelectedShore;
        // The selection is copied to a list first because rows are removed from the bound
        // collection inside the loop.
        var sel = GridShoreMem.SelectedItems.OfType<TerrainShoreMemRow>().ToList();
        if (row == null || sel.Count == 0) { Status("Chọn các thanh trong bảng để xoá.", false); return; }
        foreach (var r in sel) { r.PropertyChanged -= ShoreMemRow_Changed; _shoreMem.Remove(r); }
        _shoreMemDirty = true;
        _shoreMemFor = row.Pit.Id;
        UpdateShoreMemNote();
        // Deleting members leaves kingposts alone; they are removed separately in their own table
        // or on the 2D plan.
        Status("Đã bỏ " + sel.Count + " thanh khỏi bảng (chưa áp dụng). Kingpost giữ nguyên: xoá ở bảng Kingpost hoặc trên mặt bằng 2D.", false);
    }
}
