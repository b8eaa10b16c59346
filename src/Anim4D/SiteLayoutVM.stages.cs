using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using GalvoFen.ViewModels;

namespace GalvoFen.Anim4D;

/// <summary>
/// Tab "Theo tiến độ" (mốc thời gian) và các tính toán tầm với / cẩu (panel kỹ thuật),
/// cùng tham số trồng xen cây.
/// </summary>
public sealed partial class SiteLayoutVM : BaseViewModel
{
    /// <summary>Chuỗi kỹ thuật của thiết bị đang chọn (def.params + bề rộng bản vẽ + tầm với).</summary>
    public string TechText
    {
        get
        {
            var row = _selectedItem;
            if (row is null) return "Chọn 1 thiết bị để xem kích thước, tầm với, bán kính quay đuôi.";

            var check = CheckOf(row.Id);
            var par = row.It.Param;
            if (par is not null)
            {
                var header = check?.Size is { Length: 3 }
                    ? $"Kích thước (dài x rộng x cao): {F(check!.Size![0])} x {F(check.Size[1])} x {F(check.Size[2])} m\n"
                    : "";
                // Works on a clone, so the text formatter cannot alter the item's stored
                // parameters. If it throws, the size header is still shown, followed by the error
                // message.
                try { return header + SiteParamKit.TechText(par.Clone()); }
                catch (Exception e) { return header + "Không tính được thông số: " + e.Message; }
            }

            // The null check comes after the parameter branch, because items with parameters can
            // show text before the 3D check data exists.
            if (check is null) return "Đang nạp mô hình thiết bị trong vùng 3D...";
            var lines = new List<string>();
            if (check.Size is { Length: 3 }) lines.Add($"Kích thước (dài x rộng x cao): {F(check.Size[0])} x {F(check.Size[1])} x {F(check.Size[2])} m");
            if (check.Top is { } topZ && check.Bottom is { } botZ) lines.Add($"Cao độ đáy {F(botZ)} m, đỉnh {F(topZ)} m");
            if (check.Reach is { } reach && reach > 0)
            {
                var boom = check.Kind == "crane";
                lines.Add((boom ? "Tầm với xe con (bán kính làm việc): " : "Tầm với của cần: ") + F(reach) + " m" + (check.Inner is { } inner && inner > 0.01 ? " (gần nhất " + F(inner) + " m)" : ""));
                if (check.Tail is { } tail && tail > 0.01) lines.Add((boom ? "Bán kính quay đuôi (tay cần đối trọng): " : "Bán kính quay đuôi (đối trọng): ") + F(tail) + " m");
                if (check.Sweep is { } sweep && sweep > 0.01) lines.Add("Bán kính quét của phần quay: " + F(sweep) + " m");
                if (check.Height is { } topH && check.Low is { } lowH) lines.Add($"Phần quay từ cao độ {F(lowH)} m tới {F(topH)} m");
            }
            else if (check.Hoist is { } hoist)
            {
                lines.Add($"Vận thăng {hoist.Cages} lồng: mặt sàn lồng chạy từ cao độ {F(hoist.Low)} m đến {F(hoist.High)} m" +
                    (hoist.Top is { } ht ? $", đỉnh thân {F(ht)} m" : "") + (hoist.Doors > 0 ? ", có cửa lồng" : "") + ".");
            }
            else lines.Add("Không có mâm quay: không tính tầm với, quay đuôi.");

            // Tư thế đang xem: của mốc đang mở (nếu có) kèm giá trị tham số mốc đó
            var stage = EditingStage;
            // When a stage is open, the pose is the state accumulated up to that stage's index.
            // Otherwise it is the placement pose, and an empty pose is used if that is null.
            var pose = stage is null ? row.It.Pose ?? new() : row.It.StateThrough(row.It.Stages?.IndexOf(stage.S) ?? -1).Pose;

            // Đốt thân lặp
            var mast = MastPart;
            if (mast is not null)
            {
                // A mast part with no pose entry counts as zero added sections.
                double heights = pose.TryGetValue(mast.Id, out var c) ? c : 0;
                lines.Add($"Đốt thân lặp: mỗi đốt {F(MastPitch)} m, {(stage is not null ? "ở mốc " + stage.DateText : "tư thế đặt")} thêm {heights:0} đốt.");
            }

            // Đoạn cần lặp (cẩu tháp)
            if (row.Rig?.Parts.FirstOrDefault(p => p.Joint == "jib" && p.Axis is { Length: 3 }) is { RepeatPitch: { } jibPitch } jib)
            {
                double nj = pose.TryGetValue(jib.Id, out var v) ? Math.Round(v) : 0;
                // Repeat counts are whole segments, so the lower bound is Min rounded up and the
                // upper is Max rounded down. Defaults are -1 and 8. The upper bound is never below
                // the lower, so Clamp cannot throw when Max < Min.
                double jLo = Math.Ceiling(jib.Min ?? -1), jHi = Math.Max(jLo, Math.Floor(Math.Max(jib.Min ?? -1, jib.Max ?? 8)));
                nj = Math.Clamp(nj, jLo, jHi);
                var len = jib.JibLength0 is { } j0 ? "tay cần dài " + F(j0 + nj * jibPitch) + " m" : "tay cần";
                lines.Add($"Đoạn cần lặp: mỗi đoạn {F(jibPitch)} m, {len} ({(nj >= 0 ? "thêm" : "bớt")} {Math.Abs(nj):0} đoạn so với lúc dựng mô hình).");
            }

            if (row.It.Stages is { Count: > 0 } sts) lines.Add($"{sts.Count} mốc theo tiến độ, {row.It.PresenceText().ToLowerInvariant()} (số đo trên tính ở {(_selectedStage is not null ? "mốc đang xem thử" : "tư thế đặt, hoặc ngày 4D đang xem")}).");
            int nWarn = Warnings.Count(w => w.A == row.Id || w.B == row.Id);
            if (nWarn > 0) lines.Add($"Có {nWarn} cảnh báo liên quan (xem tab Cảnh báo, đo).");
            return string.Join("\n", lines);
        }
    }

    /// <summary>
    /// Adding 0 to the value turns -0 into 0, so "-0,00" is never shown.
    /// </summary>
    public static string F(double v) => (v == 0 ? 0 : v).ToString("N2", Vn); // -0 → 0

    public event Action? StagePreviewChanged;   // mốc đang xem thử đổi → cảnh 3D dựng lại

    // ---------------------------------------------------------------- Tiến độ

    /// <summary>Mốc đang xem thử: cảnh 3D hiện thiết bị ở trạng thái của mốc đó (kể cả tư thế đặt).</summary>
    public SiteStageRow? SelectedStage
    {
        get => _selectedStage;
        set
        {
            // Reference equality: setting a row that is already selected causes no rebuild and no
            // 3D refresh.
            if (ReferenceEquals(_selectedStage, value)) return;
            _selectedStage = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasStage));
            OnPropertyChanged(nameof(TechText)); // nhãn "mốc đang xem thử" theo mốc
            OnPropertyChanged(nameof(PoseHeader));
            OnPropertyChanged(nameof(PoseResetText));
            RebuildPoseRows();
            StagePreviewChanged?.Invoke();
        }
    }

    public bool HasStage => _selectedStage is not null;
    public bool HasStages => Stages.Count > 0;

    /// <summary>Chỉ số mốc đang xem trong <see cref="SiteItem.Stages"/> của thiết bị đang chọn (-1 = tắt xem thử).</summary>
    public int SelectedStageIndex
    {
        // Returns -1 when nothing is selected or the stage doesn't belong to the current item's
        // list.
        get => _selectedStage is null ? -1 : _selectedItem?.It.Stages?.IndexOf(_selectedStage.S) ?? -1;
    }

    /// <summary>Bộ phận lặp theo chiều cao (đốt: bìm bịp, cát tường, thân lắp ghép, tháp giàn giáo).</summary>
    public RigPart? MastPart => _selectedItem?.Rig?.Parts.FirstOrDefault(p => p.Joint == "mast" && p.Axis is { Length: 3 });
    /// <summary>Thiết bị dạng vận thăng: không có bộ phận "mam" (mâm quay) và có bộ phận trượt "long*" (lồng).</summary>
    public bool IsHoistItem => _selectedItem?.Rig?.Parts is { } p && !p.Any(x => x.Id == "mam") && p.Any(x => x.Joint == "slide" && (x.Id == "long" || x.Id.StartsWith("long_", StringComparison.Ordinal)));

    public bool HasMast => MastPart is not null;
    public double MastPitch => MastPart is { } p ? (AnimPoseRow.MastPitch(p) ?? BoxHeight(p)) : 0;
    /// <summary>
    /// Falls back to the vertical extent (Y axis) of the bounding box, with a floor of 0.01 m. If
    /// there is no valid box, the pitch is 1 m.
    /// </summary>
    private static double BoxHeight(RigPart p) => p.Bbox?.Min is { Length: 3 } mn && p.Bbox.Max is { Length: 3 } mx ? Math.Max(0.01, mx[1] - mn[1]) : 1;

    public string StageHint => _selectedItem is null ? "" : !HasMast
        ? "Mỗi mốc là trạng thái của thiết bị từ ngày đó: vào, rút khỏi công trường, dời chỗ, đổi tư thế, nâng hạ. Chọn 1 mốc rồi dời, xoay trong vùng 3D hoặc sửa tab Tư thế đặt."
        : IsHoistItem
            ? "Mỗi mốc: từ ngày đó thân vận thăng thêm \"Số đốt\" đốt (mỗi đốt " + F(MastPitch) + " m), lồng chạy cao thêm. Mốc cũng ghi được ngày vào, rút khỏi công trường. Chọn 1 mốc để xem thử trong vùng 3D."
            : "Mỗi mốc: từ ngày đó thân cẩu thêm \"Số đốt\" đốt (mỗi đốt " + F(MastPitch) + " m). Mốc cũng ghi được ngày lắp, tháo cẩu. Chọn 1 mốc để xem thử trong vùng 3D.";

    /// <summary>Tiêu đề tab tư thế đặt: đang sửa mốc hay mô hình gốc.</summary>
    public string PoseHeader => _selectedStage is { } st && ReferenceEquals(st.Item, _selectedItem)
        ? "Đang sửa tư thế của mốc " + st.DateText + " (bỏ chọn mốc ở tab Theo tiến độ để sửa tư thế đặt)"
        : "Góc mâm, cần, xe con... của thiết bị khi đứng trên mặt bằng";

    public string PoseResetText => _selectedStage is not null ? "Bỏ tư thế của mốc" : "Về tư thế dựng";

    /// <summary>Mốc đang mở khi sửa tư thế (tab Tư thế đặt): chỉ khi nó thuộc thiết bị đang chọn.</summary>
    private SiteStageRow? EditingStage => _selectedStage is { } st && ReferenceEquals(st.Item, _selectedItem) ? st : null;

    /// <summary>Dựng lại danh sách mốc (thêm/xóa/đổi ngày, sắp xếp xong) rồi giữ lại mốc tham chiếu.</summary>
    public void RebuildStages(SiteStage? keep)
    {
        var row = _selectedItem;
        var oldStage = _selectedStage;
        Stages.Clear();
        if (row?.It.Stages is { } list) foreach (var s in list) Stages.Add(new SiteStageRow(this, row, s));
        var match = keep is null ? null : Stages.FirstOrDefault(r => ReferenceEquals(r.S, keep));
        // Sets the field directly, not the SelectedStage setter, so the events below fire once,
        // after the list is rebuilt, rather than mid-rebuild.
        _selectedStage = match;
        OnPropertyChanged(nameof(SelectedStage));
        OnPropertyChanged(nameof(HasStage));
        OnPropertyChanged(nameof(HasStages));
        OnPropertyChanged(nameof(HasMast));
        OnPropertyChanged(nameof(StageHint));
        OnPropertyChanged(nameof(PoseHeader));
        OnPropertyChanged(nameof(PoseResetText));
        row?.RaisePresence();
        // Pose rows depend on the underlying SiteStage, so they are rebuilt only when that
        // changes. The preview event below compares row objects, because every row is recreated
        // above even when the stage stays the same.
        if (!ReferenceEquals(oldStage?.S, match?.S)) RebuildPoseRows();
        if (!ReferenceEquals(oldStage, match)) StagePreviewChanged?.Invoke();
    }

    internal void EditStage(SiteStageRow r, string field, Action change, bool clearLaid)
    {
        if (Loading) return;
        // The key includes the row's hash code and the field, so repeated edits to the same field
        // of the same stage can share one undo entry.
        Edit("stage:" + r.Item.Id + ":" + r.GetHashCode() + ":" + field, () =>
        {
            change();
            r.S.Normalize();
            // Changing a date can reorder the item's stage list. When clearLaid is true the rows must
            // be rebuilt, with the edited stage kept selected, instead of only refreshing them.
            if (clearLaid) r.Item.It.Normalize();
        });
        if (clearLaid) RebuildStages(r.S);
        else
        {
            // Any stage edit can change the derived text of later stages, so every row refreshes,
            // not just the edited one.
            foreach (var s in Stages) s.RaiseAll();
            r.Item.RaisePresence();
            if (ReferenceEquals(r, _selectedStage)) StagePreviewChanged?.Invoke();
        }
    }

    /// <summary>Thêm mốc: có ngày công việc thì ghi luôn ngày đó, không thì nối 30 ngày sau mốc cuối.
    /// Thiết bị có đốt thân lặp: tư thế mốc lấy số đốt ở ngày đó + 2 đốt (thân cao lên) để thấy khác ngay. Trả mốc mới.</summary>
    public SiteStageRow? AddStage(SitePickedTask? picked)
    {
        var row = _selectedItem;
        if (row is null) return null;
        var last = (row.It.Stages ?? []).LastOrDefault();
        var st = new SiteStage();
        var mast = MastPart;
        if (picked is not null)
        {
            st.DateValue = picked.Date;
            st.TaskName = picked.TaskName;
            st.TaskRef = picked.TaskRef;
        }
        else st.DateValue = (last?.DateValue ?? DateTime.Today.AddDays(-30)).AddDays(30);
        if (mast is not null)
        {
            // Reads the mast count already in effect on the new date. Negatives round up to zero,
            // then two sections are added so the new stage visibly differs in 3D.
            double nj = row.It.StateAt(st.DateValue).Pose.TryGetValue(mast.Id, out var v) ? v : 0;
            st.Pose = new Dictionary<string, double> { [mast.Id] = Math.Max(0, Math.Round(nj)) + 2 };
        }
        // The undo group is broken on both sides, so the add is its own undo step and doesn't
        // merge with neighbouring edits.
        BreakUndoGroup();
        Edit("stage:add", () =>
        {
            (row.It.Stages ??= []).Add(st);
            row.It.Normalize();
        });
        BreakUndoGroup();
        RebuildStages(st);
        SelectedStage = Stages.FirstOrDefault(r => ReferenceEquals(r.S, st));
        return SelectedStage;
    }

    public bool RemoveSelectedStage()
    {
        var row = _selectedItem;
        var st = _selectedStage;
        if (row is null || st is null) return false;
        // Keeps the old index so the selection moves to the stage now in that slot, or to the last
        // stage if the removed one was last.
        int idx = Stages.IndexOf(st);
        BreakUndoGroup();
        Edit("stage:remove", () =>
        {
            row.It.Stages?.Remove(st.S);
            row.It.Normalize();
        });
        BreakUndoGroup();
        RebuildStages(null);
        if (Stages.Count > 0) SelectedStage = Stages[Math.Clamp(idx, 0, Stages.Count - 1)];
        return true;
    }

    public void LinkSelectedStage(SitePickedTask picked)
    {
        var st = _selectedStage;
        if (st is null) return;
        BreakUndoGroup();
        EditStage(st, "link", () =>
        {
            st.S.DateValue = picked.Date;
            st.S.TaskName = picked.TaskName;
            st.S.TaskRef = picked.TaskRef;
        }, clearLaid: true);
        BreakUndoGroup();
    }

    /// <summary>Chạy lại TẤT CẢ mốc có gắn công việc: lấy ngày mới nhất từ tiến độ công trình theo mã
    /// công việc. Ngày đã đúng thì không đụng; ngày lệch thì cập nhật. Trả (số mốc đổi, số mốc mất công việc).</summary>
    public (int changed, int missing) RefreshStageDates()
    {
        // One cache is shared across all items so each task source is resolved only once per
        // refresh.
        var cache = new Dictionary<string, List<SiteTaskRow>>();
        var todo = new List<(SiteStage st, DateTime date, string name)>();
        int missing = 0;
        foreach (var it in _doc.Items)
        {
            if (it.Stages is null) continue;
            foreach (var st in it.Stages)
            {
                if (st.TaskRef is null) continue;
                var hit = SiteTasks.Resolve(st.TaskRef, cache);
                // Stages whose task can no longer be resolved are counted but keep their current
                // date and name.
                if (hit is null) { missing++; continue; }
                // Only stages whose date or name actually differ are rewritten, so an up-to-date
                // schedule creates no undo entry.
                if (st.DateValue != hit.Value.Date || st.TaskName != hit.Value.Name) todo.Add((st, hit.Value.Date, hit.Value.Name));
            }
        }
        if (todo.Count > 0)
        {
            // Saves the selected stage object before editing, so the same stage stays selected
            // after its new date re-sorts the list.
            var keep = _selectedStage?.S;
            BreakUndoGroup();
            Edit("stage:refresh", () =>
            {
                foreach (var (st, d, n) in todo) { st.DateValue = d; st.TaskName = n; }
                // Every item is normalized because the changed stages may belong to any item, not
                // only the selected one.
                foreach (var it in _doc.Items) it.Normalize();
            });
            BreakUndoGroup();
            RebuildStages(keep);
        }
        return (todo.Count, missing);
    }

    /// <summary>Thêm 1 giai đoạn hoạt động từ 1 công việc tiến độ: có mặt từ ngày bắt đầu đến ngày kết thúc,
    /// tự rút khỏi công trường ngay sau đó. Trả mốc vào.</summary>
    public SiteStageRow? AddPresenceFromTask(string defId, SiteTaskRow t)
    {
        var row = _selectedItem;
        // The entry stage starts on the task's start date and is shown. The exit stage hides the
        // item from the "after" date, and both link to the same task.
        if (row is null || t is null) return null;
        var inStage = new SiteStage
        {
            DateValue = SiteTasks.DateOf(t, "start"),
            Show = true,
            TaskName = SiteTasks.Label(t, "start"),
            TaskRef = SiteTasks.MakeRef(defId, t.Id, "start"),
        };
        var outStage = new SiteStage
        {
            DateValue = SiteTasks.DateOf(t, "after"),
            Show = false,
            TaskName = SiteTasks.Label(t, "after"),
            TaskRef = SiteTasks.MakeRef(defId, t.Id, "after"),
        };
        BreakUndoGroup();
        Edit("stage:presence", () =>
        {
            (row.It.Stages ??= []).Add(inStage);
            row.It.Stages.Add(outStage);
            row.It.Normalize();
        });
        BreakUndoGroup();
        RebuildStages(inStage);
        SelectedStage = Stages.FirstOrDefault(r => ReferenceEquals(r.S, inStage));
        return SelectedStage;
    }

    /// <summary>Thêm các giai đoạn có mặt suy diễn từ lịch 5D (mỗi giai đoạn = vào lắp rồi rút trước ngày
    /// thiết bị lại được dùng). <paramref name="replace"/> = xóa hết mốc giai đoạn cũ trước (giữ mốc vị trí).</summary>
    public int AddPresencePeriods(IReadOnlyList<SitePresenceSuggestion> periods, bool replace)
    {
        var row = _selectedItem;
        if (row is null || periods is null || periods.Count == 0) return 0;
        BreakUndoGroup();
        Edit("stage:presence5d", () =>
        {
            (row.It.Stages ??= []).RemoveAll(s => replace && s.Show.HasValue && s.Pos is null && s.Yaw is null && (s.Pose is null || s.Pose.Count == 0) && !s.Dz.HasValue);
            foreach (var p in periods)
            {
                row.It.Stages.Add(new SiteStage { DateValue = p.From, Show = true, TaskName = p.FirstTaskName, TaskRef = p.FirstTaskRef, Note = p.Note });
                // The exit stage falls the day after the period ends, so the machine is still
                // present on its last day.
                row.It.Stages.Add(new SiteStage { DateValue = p.To.AddDays(1), Show = false, TaskName = p.LastTaskName, TaskRef = p.LastTaskRef });
            }
            row.It.Normalize();
        });
        BreakUndoGroup();
        RebuildStages(null);
        return periods.Count;
    }

    // ----------------------------------------------------------- Trồng xen

    public bool HasPlantSpecies => PlantSpecies.Count > 0;
    public string PlantSpeciesText => PlantSpecies.Count == 0
        ? "Chưa chọn loài: bấm 1 cây ở cột Thư viện (Ctrl + bấm để chọn nhiều loài trồng xen)."
        : string.Join(", ", PlantSpecies.Select(r => r.Name)) + (PlantSpecies.Count > 1 ? $" ({PlantSpecies.Count} loài trồng xen)" : "");

    /// <summary>Khoảng cây trung bình (m) gợi ý = 90% tán lớn nhất trong các loài chọn
    /// — cây liền tán nhưng không đâm nhau; null = không đo được tán.</summary>
    private double? AutoSpacing()
    {
        double maxCrown = 0;
        foreach (var rowS in PlantSpecies)
        {
            var height = rowS.Item.Rig.Parts?.Find(p => p.Joint == "height");
            double crown = 0;
            if (height?.Extra is { } ex && ex.TryGetValue("crown", out var cw) && cw.ValueKind == JsonValueKind.Number) crown = cw.GetDouble();
            if (crown <= 0 && rowS.Item.Rig.Extra is { } re && re.TryGetValue("plant", out var pl) && pl.ValueKind == JsonValueKind.Object && pl.TryGetProperty("crown", out var cw2) && cw2.ValueKind == JsonValueKind.Number) crown = cw2.GetDouble();
            if (crown > maxCrown) maxCrown = crown;
        }
        // Spacing is 90% of the widest crown, rounded to the nearest half metre and never below 1
        // m. For example, a 5.3 m crown gives 4.77, which rounds to 5.0. Crowns of 0.3 m or less
        // count as unmeasured and return null.
        return maxCrown > 0.3 ? Math.Max(1, Math.Round(maxCrown * 0.9 * 2, MidpointRounding.AwayFromZero) / 2) : null;
    }

    public void SetPlantSpecies(IEnumerable<SiteLibRow> rows)
    {
        // Nulls and rows with errors are dropped, along with duplicates. If the resulting list is
        // unchanged, nothing is raised and the spacing is left alone.
        var list = rows.Where(r => r is not null && !r.HasErrors).Distinct().ToList();
        if (list.Count == PlantSpecies.Count && list.SequenceEqual(PlantSpecies)) return;
        PlantSpecies.Clear();
        foreach (var r in list) PlantSpecies.Add(r);
        // Auto spacing is recomputed only while the user hasn't set a spacing by hand. The
        // PlantSpacing setter turns auto off.
        if (_ps.SpacingAuto && AutoSpacing() is { } auto) { _ps.Spacing = auto; OnPropertyChanged(nameof(PlantSpacing)); }
        OnPropertyChanged(nameof(PlantSpeciesText));
        OnPropertyChanged(nameof(HasPlantSpecies));
        RaiseLineLib();
    }

    /// <summary>Đổi tham số phần Trồng cây → báo VM chính bỏ mẫu tạm tính (view vẽ lại).</summary>
    private void SetPlant(Action change, string prop) { change(); OnPropertyChanged(prop); PlantOptionsChanged?.Invoke(); }
    public event Action? PlantOptionsChanged;

    /// <summary>
    /// Non-finite input falls back to 6 m. Otherwise the value is rounded to cm and kept between
    /// 0.3 and 200. Equal values are ignored, so no options event fires.
    /// </summary>
    public double PlantSpacing { get => _ps.Spacing; set { var v = double.IsFinite(value) ? Math.Clamp(Math.Round(value, 2), 0.3, 200) : 6; if (v == _ps.Spacing) return; SetPlant(() => { _ps.Spacing = v; _ps.SpacingAuto = false; }, nameof(PlantSpacing)); } }
    public double PlantMax { get => _ps.Max; set { var v = double.IsFinite(value) ? Math.Clamp(Math.Round(value), 0, 5000) : 0; if (v == _ps.Max) return; SetPlant(() => _ps.Max = v, nameof(PlantMax)); } }
    public int PlantPattern { get => _ps.Pattern; set { int v = Math.Clamp(value, 0, 2); if (v == _ps.Pattern) return; SetPlant(() => _ps.Pattern = v, nameof(PlantPattern)); } }
    public double PlantRowWidth { get => _ps.RowWidth; set { var v = double.IsFinite(value) ? Math.Clamp(Math.Round(value, 2), 0, 100) : 0; if (v == _ps.RowWidth) return; SetPlant(() => _ps.RowWidth = v, nameof(PlantRowWidth)); } }
    public bool PlantStagger { get => _ps.Stagger; set { if (value == _ps.Stagger) return; SetPlant(() => _ps.Stagger = value, nameof(PlantStagger)); } }
    public bool PlantEven { get => _ps.Even; set { if (value == _ps.Even) return; SetPlant(() => _ps.Even = value, nameof(PlantEven)); } }
    public bool PlantRandYaw { get => _ps.RandYaw; set { if (value == _ps.RandYaw) return; SetPlant(() => _ps.RandYaw = value, nameof(PlantRandYaw)); } }
    public double PlantHeightVar { get => _ps.HeightVar; set { var v = double.IsFinite(value) ? Math.Clamp(Math.Round(value), 0, 50) : 0; if (v == _ps.HeightVar) return; SetPlant(() => _ps.HeightVar = v, nameof(PlantHeightVar)); } }
    public double PlantJitter { get => _ps.Jitter; set { var v = double.IsFinite(value) ? Math.Clamp(Math.Round(value, 2), 0, 50) : 0; if (v == _ps.Jitter) return; SetPlant(() => _ps.Jitter = v, nameof(PlantJitter)); } }
    public bool PlantAvoid { get => _ps.Avoid; set { if (value == _ps.Avoid) return; SetPlant(() => _ps.Avoid = value, nameof(PlantAvoid)); } }
    public int PlantMix { get => _ps.Mix; set { int v = Math.Clamp(value, 0, 1); if (v == _ps.Mix) return; SetPlant(() => _ps.Mix = v, nameof(PlantMix)); } }
}
