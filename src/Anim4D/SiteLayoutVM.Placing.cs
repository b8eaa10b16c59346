using System.Globalization;
using System.Runtime.CompilerServices;

using GalvoFen.Coord;
using GalvoFen.ViewModels;

namespace GalvoFen.Anim4D;

/// <summary>
/// ViewModel của tab Thiết bị: danh sách thiết bị đang đặt trên mặt bằng, mô tả kỹ
/// thuật của thiết bị đang chọn, cờ lưới. Mọi chỉnh sửa đều qua Edit để vào được Ctrl+Z
/// của cửa sổ chứa; kéo thiết bị trong 3D ghi một bước theo quy ước ShowLive / ApplyMoved
/// (giống Levels).
/// </summary>
public sealed partial class SiteLayoutVM : BaseViewModel
{
    /// <summary>
    /// Thêm thiết bị vào mặt bằng ở vị trí, hướng cho trước. copyOf là id thiết bị nguồn
    /// khi nhân bản: tên, tư thế, mốc, đèn và thông số chép theo nguồn. Trả dòng vừa
    /// thêm, null khi dữ liệu không hợp lệ.
    /// </summary>
    public SiteItemRow AddPlaced(string lib, double[] pos, double yaw, Dictionary<string, double> pose,
        string name, string copyOf)
    {
        if (string.IsNullOrWhiteSpace(lib) || pos.Length < 3) return null;
        var src = copyOf == null ? null : _doc.Items.FirstOrDefault(i => i.Id == copyOf);
        var rig = RigOf(lib);
        var it = new SiteItem
        {
            Id = SiteLayoutStore.NewItemId(),
            Lib = lib,
            Name = UniqueName(string.IsNullOrWhiteSpace(name)
                ? src?.Name ?? (string.IsNullOrWhiteSpace(rig?.Name) ? lib : rig.Name)
                : name),
            Pos = new[] { pos[0], pos[1], pos[2] }, Yaw = yaw,
            Pose = pose is { Count: > 0 } ? new Dictionary<string, double>(pose)
                : src?.Pose is { } sp ? new Dictionary<string, double>(sp) : null,
            From = src?.From, To = src?.To, Note = src?.Note, TypeId = src?.TypeId,
            // Các mốc của nguồn chép theo, vị trí trong mốc dời cùng độ lệch so với nguồn.
            Stages = src?.Stages?.Select(s => new SiteStage
            {
                Date = s.Date, Pose = s.Pose == null ? null : new(s.Pose), Dz = s.Dz,
                Note = s.Note, TaskName = s.TaskName, TaskRef = s.TaskRef, Show = s.Show, Yaw = s.Yaw,
                Pos = s.Pos == null || src == null ? null
                    : new[] { s.Pos[0] + pos[0] - src.Pos[0], s.Pos[1] + pos[1] - src.Pos[1],
                              s.Pos[2] + pos[2] - src.Pos[2] },
            }).ToList(),
            // Đèn rọi chép theo nguồn, nguồn là đèn thì bản mới là đèn.
            Light = src?.Light == null ? null : new SiteLight
            {
                Role = src.Light.Role, Off = src.Light.Off, W = src.Light.W, Lm = src.Light.Lm,
                BeamH = src.Light.BeamH, BeamV = src.Light.BeamV, Tilt = src.Light.Tilt,
                Model = src.Light.Model, Prio = src.Light.Prio,
            },
            // Thông số của thiết bị tham số chép từ nguồn; nguồn chưa có thì lấy mặc định theo thư viện.
            Param = SiteParamKit.IsParamLib(lib) ? (src?.Param?.Clone() ?? SiteParamKit.TryGet(lib)) : null,
        };
        it.Normalize();
        SiteItemRow row = null;
        // Undo groups are broken before and after so this add is its own Ctrl+Z step and does not
        // merge into a neighbouring edit.
        BreakUndoGroup();
        // The row is created inside the edit so that a redo rebuilds it together with the document
        // item.
        Edit($"add", () => { _doc.Items.Add(it); row = new SiteItemRow(this, it); Items.Add(row); });
        BreakUndoGroup();
        SelectedItem = row;
        return row;
    }

    /// <summary>Chép hàng loạt thiết bị có sẵn, mỗi bản mang tên riêng chưa trùng, một bước Ctrl+Z.</summary>
    public int AddCopies(IReadOnlyList<SiteLayoutService.CopyReq> list)
    {
        // Names already in use are compared case-insensitively under the current culture. Each new
        // name is added as it is made, so copies within one batch never share a name.
        var used = new HashSet<string>(_doc.Items.Select(i => i.Name), StringComparer.CurrentCultureIgnoreCase);
        var made = new List<SiteItem>();
        foreach (var r in list)
        {
            var src = _doc.Items.FirstOrDefault(i => i.Id == r.Src);
            // Copy requests whose source id is not in the document are skipped silently.
            if (src == null) continue;
            var name = SiteLayoutService.UniqueNameIn(used, src.Name);
            used.Add(name);
            made.Add(SiteLayoutService.MakeCopy(src, r.D, r.Dyaw, name));
        }
        // Nothing is recorded when no source was found, so an empty batch leaves no undo step.
        if (made.Count == 0) return 0;
        BreakUndoGroup();
        Edit("copyMany", () =>
        {
            foreach (var it in made) { _doc.Items.Add(it); Items.Add(new SiteItemRow(this, it)); }
        });
        BreakUndoGroup();
        return made.Count;
    }

    /// <summary>Xóa thiết bị đang chọn. Trả false nếu không có gì chọn.</summary>
    public bool RemoveSelected()
    {
        var row = _selectedItem;
        if (row == null) return false;
        // The index is taken before removal so that selection moves to the item that takes the
        // removed one's place, or to the last item.
        int idx = Items.IndexOf(row);
        BreakUndoGroup();
        Edit("remove", () => { _doc.Items.RemoveAll(i => i.Id == row.Id); Items.Remove(row); });
        BreakUndoGroup();
        SelectedItem = Items.Count == 0 ? null : Items[Math.Clamp(idx, 0, Items.Count - 1)];
        return true;
    }

    /// <summary>Xóa nhiều thiết bị trong một bước Ctrl+Z. Thiết bị đã khóa bị bỏ qua và đếm vào locked.</summary>
    public int RemoveIds(IReadOnlyCollection<string> ids, out int locked)
    {
        var set = new HashSet<string>(ids);
        // Locked rows that were asked for are counted and reported to the caller but left in
        // place.
        locked = Items.Count(r => set.Contains(r.Id) && r.Locked);
        var rows = Items.Where(r => set.Contains(r.Id) && !r.Locked).ToList();
        if (rows.Count == 0) return 0;
        // The first removed row's index chooses the next selection, clamped to what remains.
        int idx = Items.IndexOf(rows[0]);
        BreakUndoGroup();
        Edit("removeMany", () =>
        {
            var del = new HashSet<string>(rows.Select(r => r.Id));
            _doc.Items.RemoveAll(i => del.Contains(i.Id));
            foreach (var r in rows) Items.Remove(r);
        });
        BreakUndoGroup();
        // Selection changes only if the selected item was removed or nothing was selected.
        if (_selectedItem == null || !Items.Contains(_selectedItem))
            SelectedItem = Items.Count == 0 ? null : Items[Math.Clamp(idx, 0, Items.Count - 1)];
        return rows.Count;
    }

    /// <summary>
    /// Nhận vị trí của nhiều thiết bị sau khi kéo. Đang kéo thì chỉ cho cảnh chạy; nhả
    /// chuột mới ghi tất cả trong một bước Ctrl+Z. Thiết bị đã khóa bị bỏ qua.
    /// </summary>
    public int ApplyMovedMany(IReadOnlyList<SiteLayoutVM.MoveReq> list, bool end)
    {
        var rows = list.Select(m => (m, row: FindRow(m.Id))).Where(x => x.row != null && x.m.Pos.Length >= 3 && !x.row.Locked).ToList();
        // During a drag only rows moving their base placement are shown live; a drag that writes
        // into a stage is not previewed, and nothing is recorded.
        if (!end) { foreach (var (m, row) in rows) if (!m.Stage.HasValue && m.PosStage < 0) row.ShowLive(m.Pos, m.Yaw); return 0; }
        if (rows.Count == 0) return 0;
        BreakUndoGroup();
        Edit("moveMany", () =>
        {
            foreach (var (m, row) in rows)
            {
                var stages = row.It.Stages;
                SiteStage sp = null, sy = null;
                // A valid Stage index takes both position and yaw. Otherwise PosStage and YawStage
                // pick separate stages, and an out-of-range index falls back to the base
                // placement.
                if (m.Stage is int k && stages != null && k >= 0 && k < stages.Count) { sp = stages[k]; sy = stages[k]; }
                else
                {
                    if (stages != null && m.PosStage >= 0 && m.PosStage < stages.Count) sp = stages[m.PosStage];
                    if (stages != null && m.YawStage >= 0 && m.YawStage < stages.Count) sy = stages[m.YawStage];
                }
                if (sp != null) sp.Pos = new[] { m.Pos[0], m.Pos[1], m.Pos[2] };
                else row.It.Pos = new[] { m.Pos[0], m.Pos[1], m.Pos[2] };
                // A non-finite yaw means the drag carried no rotation, so the yaw is left as it
                // was.
                if (double.IsFinite(m.Yaw))
                {
                    if (sy != null) sy.Yaw = SiteItem.WrapYaw(m.Yaw);
                    else row.It.Yaw = SiteItem.WrapYaw(m.Yaw);
                }
                sp?.Normalize(); sy?.Normalize();
                row.It.Normalize();
            }
        });
        BreakUndoGroup();
        foreach (var (_, row) in rows) row.RaiseAll();
        // Stage rows show stage positions and angles, so they refresh after any move.
        foreach (var s in Stages) s.RaiseAll();
        return rows.Count;
    }

    /// <summary>
    /// Nhận vị trí sau khi kéo xoay, ghi vào vị trí đặt gốc. Đang kéo thì chỉ cho cảnh
    /// chạy; nhả chuột mới ghi.
    /// </summary>
    public void ApplyMoved(string id, double[] pos, double yaw, bool end) => ApplyMoved(id, pos, yaw, end, null, -1, -1);

    /// <summary>
    /// Như trên nhưng ghi được vào mốc tiến độ: stage là mốc nhận cả vị trí lẫn góc;
    /// không có thì posStage, yawStage là mốc nhận riêng vị trí, góc (-1 là vị trí gốc).
    /// Trả lời nhắn khi đã ghi vào mốc, null khi không.
    /// </summary>
    public string ApplyMoved(string id, double[] pos, double yaw, bool end, int? stage, int posStage, int yawStage)
    {
        var row = FindRow(id);
        if (row == null || pos.Length < 3) return null;
        // The single-item path previews live the same way: only moves of the base placement are
        // shown during the drag.
        if (!end) { if (stage == null && posStage < 0) row.ShowLive(pos, yaw); return null; }
        var stages = row.It.Stages;
        SiteStage sp = null, sy = null;
        if (stage is int k && stages != null && k >= 0 && k < stages.Count) { sp = stages[k]; sy = stages[k]; }
        else
        {
            if (stages != null && posStage >= 0 && posStage < stages.Count) sp = stages[posStage];
            if (stages != null && yawStage >= 0 && yawStage < stages.Count) sy = stages[yawStage];
        }
        BreakUndoGroup();
        Edit($"move:{id}", () =>
        {
            // Arrays are copied so the stored position does not alias the caller's buffer.
            if (sp != null) sp.Pos = new[] { pos[0], pos[1], pos[2] }; else row.It.Pos = new[] { pos[0], pos[1], pos[2] };
            if (sy != null) sy.Yaw = SiteItem.WrapYaw(yaw); else row.It.Yaw = SiteItem.WrapYaw(yaw);
            sp?.Normalize(); sy?.Normalize(); row.It.Normalize();
        });
        BreakUndoGroup();
        row.RaiseAll();
        if (sp != null || sy != null)
        {
            foreach (var s in Stages) s.RaiseAll();
            var mark = sp ?? sy;
            // The message uses the stage that took the position, or the yaw stage when only yaw
            // was written.
            return $"Đã ghi vị trí, góc vào mốc {mark.DateValue?.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)} (vị trí đặt không đổi).";
        }
        return null;
    }

    /// <summary>Bước lưới mặt bằng theo mét, làm tròn đến mm, tối đa 10. 0 là tắt.</summary>
    public double GridStep
    {
        get => _doc.GridStep;
        set
        {
            if (!double.IsFinite(value) || value < 0) return;
            // Rounded to mm and capped at 10 m before comparison, so a value that rounds to the
            // current one records no edit.
            value = Math.Min(Math.Round(value, 3), 10);
            if (_doc.GridStep == value) return;
            Edit("grid", () => _doc.GridStep = value);
            OnPropertyChanged(nameof(GridStep));
        }
    }

    /// <summary>Bước góc (độ), làm tròn đến 0,01, tối đa 90. 0 là tắt.</summary>
    public double AngleStep
    {
        get => _doc.AngleStep;
        set
        {
            if (!double.IsFinite(value) || value < 0) return;
            // Rounded to 0.01° and capped at 90°.
            value = Math.Min(Math.Round(value, 2), 90);
            if (_doc.AngleStep == value) return;
            Edit("angle", () => _doc.AngleStep = value);
            OnPropertyChanged(nameof(AngleStep));
        }
    }

    // Gốc toạ độ của khung đang dùng; chưa có gốc hoặc lỗi thì trả (0, 0, 0). Cao độ hiển
    // thị ở tab này cộng thêm thành phần [1] của gốc, bộ nhớ giữ số gốc mặt bằng.
    internal static double[] ProjOrigin { get {
        // Any failure in the coordinate service falls back to a zero origin, so display values
        // never throw.
        try { var o = CoordFrameService.Instance.Doc; return o.HasOrigin ? o.Origin : Zero3; } catch { }
        return Zero3; } }

    /// <summary>
    /// Same fallback for the projection frame: on error, use None.
    /// </summary>
    internal static CoordProjFrame Proj { get { try { return CoordFrameService.Instance.ProjFrame; } catch { return CoordProjFrame.None; } } }

    /// <summary>Báo các dòng thiết bị và mốc cập nhật số hiển thị sau khi đổi khung toạ độ.</summary>
    public void RaiseProj()
    {
        foreach (var r in Items) r.RaiseProj();
        foreach (var s in Stages) s.RaiseProj();
    }

    /// <summary>Cao độ mặt đất theo khung đang dùng, làm tròn đến mm.</summary>
    public double Ground
    {
        // Storage keeps ground relative to the plan origin; the shown value adds component [1] of
        // the current frame origin. Example: stored 2.5 with origin [1] = 10 shows 12.5.
        get => Math.Round(_doc.Ground + ProjOrigin[1], 3);
        set
        {
            if (!double.IsFinite(value)) return;
            // Subtract the origin before storing so that changing the frame later does not move
            // the ground. The stored value is clamped to -1000..10000 after rounding.
            value = Math.Clamp(Math.Round(value - ProjOrigin[1], 3), -1000, 10000);
            // Skipping an unchanged value keeps a no-op edit out of the Ctrl+Z history.
            if (_doc.Ground == value) return;
            Edit("ground", () => _doc.Ground = value);
            OnPropertyChanged(nameof(Ground));
        }
    }

    /// <summary>Bật, tắt vẽ vòng phạm vi quanh thiết bị; ghi thành một bước Ctrl+Z riêng.</summary>
    public bool Rings
    {
        get => _doc.Rings;
        set
        {
            if (_doc.Rings == value) return;
            BreakUndoGroup();
            Edit("rings", () => _doc.Rings = value);
            BreakUndoGroup();
            OnPropertyChanged(nameof(Rings));
        }
    }

    /// <summary>
    /// Các bộ phận chỉnh được tư thế của một thiết bị, theo thứ tự trong nguồn: khớp xoay,
    /// trượt, số đốt thân, số đoạn tay cần, chiều cao cây và độ mở; bỏ qua thân.
    /// </summary>
    public static IEnumerable<RigPart> PoseParts(RigDocument rig)
    {
        if (rig == null) yield break;
        foreach (var p in rig.Parts)
            if (p.Id != "_than" &&
                p.Axis is { Length: 3 } && p.Joint is "rot" or "slide" or "mast" or "jib" or "height" or "fold") yield return p;
    }

    /// <summary>
    /// Dựng bảng chỉnh tư thế cho thiết bị đang chọn, theo tư thế gốc hoặc tư thế tích
    /// luỹ đến mốc đang chỉnh: góc xoay (độ), trượt (m), số đốt thân, số đoạn tay cần,
    /// chiều cao cây và phần trăm mở.
    /// </summary>
    private void RebuildPoseRows()
    {
        PoseRows.Clear();
        var row = _selectedItem;
        if (row?.Rig is not { } rig) { OnPropertyChanged(nameof(HasPose)); return; }
        var st = EditingStage;
        // When a stage is being edited, the pose shown is the pose accumulated through that stage
        // rather than the base pose.
        var pose = st != null ? row.It.StateThrough(row.It.Stages?.IndexOf(st.S) ?? -1).Pose : row.It.Pose;
        foreach (var p in PoseParts(rig))
        {
            // Bộ phận lấy từ phần tử mô hình có tên thì hiện tên, còn lại hiện mã.
            var label = p.Source == "element" && !string.IsNullOrWhiteSpace(p.Name) ? p.Name : p.Id;
            // A part with no override starts from its rig Init value.
            double deg = pose != null && pose.TryGetValue(p.Id, out var ov) ? ov : p.Init;
            SitePoseRow row2;
            if (p.Joint == "mast")
            {
                // The mast count has a floor of 0 and a maximum of at least 1, defaulting to 20
                // when the rig sets no Max.
                var max = Math.Max(1.0, p.Max ?? 20);
                row2 = new(this, p.Id, label, "đốt", 0, max, "N0", Math.Max(0, Math.Round(deg)))
                { ToolTipText = $"{label}: số đốt chèn thêm khi dựng cẩu (các mốc nâng theo tiến độ tính tiếp từ số này)" };
            }
            else if (p.Joint == "jib")
            {
                var mn = p.Min ?? -1;
                var max = Math.Max(mn, p.Max ?? 8);
                var jl = p.RepeatPitch is double pp && p.JibLength0 is double J0
                    ? $" (mỗi đoạn {F(pp)} m, tay cần lúc dựng {F(J0)} m)" : "";
                // Only whole segment counts are allowed: the bounds are rounded inward, and the
                // value is clamped into them.
                var lo = Math.Ceiling(mn);
                row2 = new(this, p.Id, label, "đoạn", mn, max, "N0",
                    Math.Clamp(Math.Round(deg), lo, Math.Max(lo, Math.Floor(max))))
                { ToolTipText = $"{label}: số đoạn tay cần thêm, bớt khi lắp cẩu{jl}; xe con chạy tới đầu cần mới" };
            }
            else if (p.Joint == "height")
            {
                var h0 = p.TreeHeightOrBox();
                // Without rig limits, tree height may range from 30% to 150% of the height at
                // creation. Example: h0 = 10 gives 3..15 m.
                var mn = p.Min ?? Math.Round(h0 * 0.3, 2);
                var mx = Math.Max(mn, p.Max ?? Math.Round(h0 * 1.5, 2));
                row2 = new(this, p.Id, "Chiều cao cây", "m", mn, mx, "N2", deg)
                { ToolTipText = $"Chiều cao cây (m), lúc dựng {F(h0)} m. Cả tán, thân co giãn đều quanh gốc" };
            }
            else if (p.Joint == "fold")
            {
                row2 = new(this, p.Id, label, "%", 0, 100, "N0", Math.Clamp(deg, 0, 100))
                { ToolTipText = $"{label}: phần trăm mở (0 đóng kín, 100 xếp gọn sát trụ). Đóng, mở theo ngày 4D: thêm mốc ở tab Theo tiến độ." };
            }
            else if (p.Joint == "slide")
            {
                // Khoảng trượt quanh vị trí dựng, mặc định theo kích thước lớn nhất của bộ phận;
                // trượt theo đốt thân hay đầu cần thì giới hạn tính lại khi số đó đổi.
                var size = Math.Max(1.0, Math.Round(p.Bbox?.MaxSize() ?? rig.Bbox?.MaxSize() ?? 1, 2));
                // When Min or Max is missing, the range defaults to ±size, and the span the part
                // can extend over is added on each side.
                var dmin = p.Min ?? -size;
                var dmax = p.Max ?? size;
                var (spanLo, spanHi) = p.ExtendSpan(rig);
                var stacked = p.ExtendByMast(rig);
                row2 = new SitePoseRow(this, p.Id, label, "m", Math.Min(dmin, dmax) + spanLo, Math.Max(dmin, dmax) + spanHi, "N2", deg)
                { ToolTipText = $"{label}: trượt (m) so với vị trí dựng mô hình" + (p.ExtendRef is null ? "" :
                    stacked ? ". Lồng chạy cao thêm theo số đốt thân đang đặt, quá đỉnh thân thì dừng ở đỉnh thân" :
                    ". Quá đầu cần thì dừng ở đầu cần") };
                if (p.ExtendRef is { } ex)
                {
                    var extId = ex.Item1;
                    if (extId is not null)
                    {
                        // The part and the base bounds are captured for the limit closure, which
                        // is recomputed when the referenced count changes.
                        var part = p;
                        double lo0 = Math.Min(dmin, dmax), hi0 = Math.Max(dmin, dmax);
                        row2.DependsOn = extId;
                        row2.Limit = v => SlideLimit(part, rig, extId, lo0, hi0, v);
                    }
                }
            }
            else row2 = new(this, p.Id, label, "°", Math.Min(p.Min ?? -180, p.Max ?? 180),
                Math.Max(p.Min ?? -180, p.Max ?? 180), "N1", deg)
            { ToolTipText = $"{label}: góc xoay (độ)" };
            PoseRows.Add(row2);
        }
        OnPropertyChanged(nameof(HasPose));
    }

    /// <summary>Thiết bị đang chọn có bảng chỉnh tư thế, ẩn bảng khi không có.</summary>
    public bool HasPose => PoseRows.Count > 0;

    /// <summary>
    /// Ghi giá trị vừa sửa của một dòng tư thế vào tư thế gốc của thiết bị đang chọn,
    /// hoặc vào mốc tiến độ đang chỉnh.
    /// </summary>
    internal void OnPoseEdited(SitePoseRow pr)
    {
        var row = _selectedItem;
        if (row == null) return;
        // Đang chỉnh tư thế một mốc tiến độ thì ghi vào mốc đó.
        var stage = EditingStage;
        // The key includes the part and stage, so successive edits of the same field can merge
        // into one undo step while different fields or stages stay separate.
        Edit($"pose:{row.Id}:{pr.Key}" + (stage == null ? "" : $":stage{stage.GetHashCode()}"),
            () => { var pose = stage != null ? (stage.S.Pose ??= new()) : (row.It.Pose ??= new());
                    pose[pr.Key] = pr.Value; });
        if (stage != null) { foreach (var s in Stages) s.RaiseAll(); StagePreviewChanged?.Invoke(); }
        // Đổi số đốt hay số đoạn thì các dòng phụ thuộc tính lại giới hạn.
        if (pr.Unit is "đốt" or "đoạn")
            foreach (var o in PoseRows.ToList())
                if (!ReferenceEquals(o, pr) && o.DependsOn == pr.Key)
                    o.Reclamp();
    }

    /// <summary>
    /// Trả thiết bị đang chọn về tư thế gốc: xóa phần ghi đè. Đang chỉnh một mốc thì
    /// trả mốc đó về kế thừa, chỉ giữ lại số đốt thân của mốc.
    /// </summary>
    public void ResetPose()
    {
        var row = _selectedItem;
        if (row == null) return;
        var stage = EditingStage;
        if (stage != null)
        {
            if (stage.S.Pose == null) return;
            var mast = MastPart?.Id;
            BreakUndoGroup();
            Edit("posereset:stage", () =>
                stage.S.Pose = mast != null && stage.S.Pose.TryGetValue(mast, out var v)
                    ? new() { [mast] = v } : null);
            BreakUndoGroup();
            foreach (var s in Stages) s.RaiseAll();
            RebuildPoseRows();
            StagePreviewChanged?.Invoke();
            return;
        }
        if (row.It.Pose == null) return;
        BreakUndoGroup();
        Edit("posereset", () => { row.It.Pose = null; });
        BreakUndoGroup();
        RebuildPoseRows();
    }

    public void SetCheck(SiteCheckResult r)
    {
        _check = r;
        Warnings.Clear();
        if (r != null)
        {
            foreach (var w in r.Warnings)
                Warnings.Add(new(w, FindRow(w.A)?.Name ?? (w.A ?? ""), FindRow(w.B)?.Name ?? (w.B ?? "")));
            // Thêm cảnh báo giằng vận thăng cho từng thiết bị đã kiểm tra.
            foreach (var kv in r.Items)
            {
                var tw = HoistTieWarning(kv.Key, kv.Value);
                if (tw != null) Warnings.Add(new(tw, FindRow(kv.Key)?.Name ?? (kv.Value.Name ?? kv.Key), ""));
            }
        }
        OnPropertyChanged(nameof(TechText));
        OnPropertyChanged(nameof(WarnSummary));
        OnPropertyChanged(nameof(HasWarnings));
        OnPropertyChanged(nameof(LightSummary));
        _selectedItem?.RaiseLight();
    }

    /// <summary>Kết quả kiểm tra của một thiết bị, null khi chưa kiểm tra hoặc không có.</summary>
    public SiteCheckItem CheckOf(string id)
        => _check != null && _check.Items.TryGetValue(id, out var c) ? c : null;

    public bool HasWarnings => Warnings.Count > 0;

    /// <summary>
    /// Cảnh báo giằng cho thân vận thăng cao quá 9 m: số vị trí giằng tối thiểu và cao
    /// độ gợi ý, các giằng cách nhau không quá 9 m. null khi không cần.
    /// </summary>
    public static SiteCheckWarning HoistTieWarning(string id, SiteCheckItem c)
    {
        // Only checked items that carry hoist data get a tie warning; the hoist's own top wins
        // over the item's top.
        if (c.Hoist is not { } hoist) return null;
        var top = hoist.Top ?? c.Top;
        var bottom = c.Bottom;
        if (top == null || bottom == null) return null;
        var len = top.Value - bottom.Value;
        // The 0.01 m margin keeps a mast that measures 9 m plus float noise from raising a
        // warning; at or below this, one span needs no tie.
        if (len <= 9.01) return null;
        // Số giằng để mọi khoảng giữa các giằng và đoạn thò trên giằng cuối không quá 9 m.
        var count = (int)Math.Ceiling((len - 9) / 9 - 1e-6);
        if (count < 1) count = 1;
        var levels = new List<string>();
        for (var k = 1; k <= count; k++)
            levels.Add(AnimLevelService.FormatElevation(Math.Min(top.Value,
                bottom.Value + k * 9)));
        // The highest tie may not sit lower than this, so the free end above it stays within 9 m.
        var uppermost = top.Value - 9;
        return new()
        {
            A = id, Kind = "tie", D = len, Need = 9,
            Text = $"Thân vận thăng cao {F(len)} m (chân {AnimLevelService.FormatElevation(bottom.Value)}, đỉnh {AnimLevelService.FormatElevation(top.Value)}): "
                 + $"cần giằng vào kết cấu công trình (sàn, dầm; không giằng vào giàn giáo) ít nhất {count} vị trí, "
                 + $"2 giằng liền nhau cách không quá {F(9)} m, giằng trên cùng không thấp hơn {AnimLevelService.FormatElevation(uppermost)} "
                 + $"(đoạn thò trên giằng cuối không quá {F(9)} m). Gợi ý cao độ giằng: {string.Join("; ", levels)}, "
                 + "dời về cao độ sàn gần nhất mà vẫn giữ các khoảng trên. Số liệu theo cột vuông 650 mm, lấy theo bản vẽ lắp đặt của nhà sản xuất.",
        };
    }

    public string WarnSummary
    {
        get
        {
            if (_check == null) return "Chưa kiểm tra (vùng 3D chưa sẵn sàng).";
            if (Warnings.Count == 0)
                return _check.Days > 0
                    ? $"Không có cặp thiết bị có mâm quay nào cần lưu ý ở {_check.Days} mốc ngày của tiến độ."
                    : "Không có cặp thiết bị có mâm quay nào cần lưu ý ở ngày đang xem.";
            return _check.Days > 0
                ? $"{Warnings.Count} cảnh báo, kiểm tra ở {_check.Days} mốc ngày (chỉ xét các thiết bị cùng có mặt; mỗi cảnh báo ghi khoảng ngày)."
                : $"{Warnings.Count} cảnh báo (tính theo các thiết bị có mặt ở ngày 4D đang xem).";
        }
    }
}
