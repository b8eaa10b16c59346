using System.Globalization;
using System.Windows;
using GalvoFen.Coord;
using GalvoFen.ViewModels;

namespace GalvoFen.Anim4D;

/// <summary>Một hàng trong lưới các ngày (<see cref="SiteStage"/>) của một món trên công trường.</summary>
public sealed class SiteStageRow : BaseViewModel
{
    private readonly SiteLayoutVM _owner;

    public SiteStageRow(SiteLayoutVM owner, SiteItemRow item, SiteStage s)
    {
        _owner = owner;
        Item = item;
        S = s;
    }

    public SiteItemRow Item { get; }

    public SiteStage S { get; }

    /// <summary>Ngày của ô.</summary>
    public DateTime? Date
    {
        get => S.DateValue;
        set
        {
            // A cleared date is ignored rather than stored; only the day part is compared and
            // kept.
            if (value is not { } v || S.DateValue == v.Date) return;
            _owner.EditStage(this, "date", () =>
            {
                S.DateValue = value!.Value.Date;
                // A new date breaks the link to the scheduled task, so its reference and name are
                // dropped together.
                S.TaskRef = null;
                S.TaskName = null;
            }, clearLaid: true);
        }
    }

    /// <summary>Ngày dạng dd/MM/yyyy; rỗng khi chưa có ngày.</summary>
    public string DateText => S.DateValue is { } d ? d.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) : "";

    /// <summary>Mã "in"/"out"/"" (giữ như trước) trên lưới.</summary>
    public string PresenceCode
    {
        get => S.Show switch { true => "in", false => "out", _ => "" };
        set
        {
            bool? v = value switch { "in" => true, "out" => false, _ => null };
            if (S.Show == v) return;
            _owner.EditStage(this, "show", () => S.Show = v, clearLaid: false);
        }
    }

    /// <summary>Cột "Hiện" trên lưới, bằng chữ.</summary>
    public string PresenceText => S.Show switch { true => "Vào", false => "Rút", _ => "" };

    /// <summary>Số đốt mast trong ngày này, theo trạng thái đã tính đến hết ngày này.</summary>
    public double Sections
    {
        // Reads the accumulated state, so a day with no mast entry still shows the count carried
        // from earlier days; 0 when the item has no mast part.
        get => MastId != null && After.Pose.TryGetValue(MastId, out var n) ? n : 0;
        set
        {
            if (MastId is not { } id || !double.IsFinite(value)) return;
            // Counts are whole sections from 0 to 500; 7.6 is stored as 8.
            var v = Math.Clamp(Math.Round(value), 0, 500);
            // Re-raising sends the rounded value back to the cell when the typed text rounds to
            // what is already stored.
            if (S.Pose != null && S.Pose.TryGetValue(id, out var cur) && cur == v) { OnPropertyChanged(nameof(Sections)); return; }
            _owner.EditStage(this, "n", () => (S.Pose ??= new())[id] = v, clearLaid: false);
        }
    }

    /// <summary>Nâng / hạ, mét; <c>null</c> là không ghi.</summary>
    public double? Dz
    {
        get => S.Dz;
        set
        {
            if (value is { } d0 && !double.IsFinite(d0)) return;
            // Values within 1e-6 count as equal so a display round trip does not record a phantom
            // edit.
            if (value == S.Dz || (value is { } d && S.Dz is { } c && Math.Abs(d - c) < 1e-6)) return;
            _owner.EditStage(this, "dz", () => S.Dz = value, clearLaid: false);
        }
    }

    /// <summary>Di chuyển: xóa hết thông số tức là dừng ở lần trước; bật lên thì đặt ở nơi lần trước đã đứng.</summary>
    public bool HasMove
    {
        get => S.Pos != null || S.Yaw != null;
        set
        {
            if (value == HasMove) return;
            if (value)
            {
                var b = Before;
                // The snapshot is taken outside the edit lambda so the copied position and yaw
                // come from the day before, not from whatever the edit changes.
                _owner.EditStage(this, "move", () => { S.Pos = [b.Pos[0], b.Pos[1], b.Pos[2]]; S.Yaw = b.Yaw; }, clearLaid: false);
            }
            else _owner.EditStage(this, "move", () => { S.Pos = null; S.Yaw = null; }, clearLaid: false);
            // HasMove reads S.Pos and S.Yaw directly, so the grid is told again even if EditStage
            // raises other names only.
            OnPropertyChanged(nameof(HasMove));
        }
    }

    /// <summary>Đổi một toạ độ; các toạ độ kia lấy từ vị trí đã ghi, hoặc vị trí ngày trước.</summary>
    private void SetPos(int i, double? v)
    {
        if (v is not { } vv || !double.IsFinite(vv)) return;
        // Cloning keeps the stored array untouched until EditStage applies the edit, so nothing
        // changes if the edit is refused.
        var np = (double[])(S.Pos ?? Before.Pos).Clone();
        // `np` là toạ độ ĐÃ LƯU; `v` người đặt gõ thì là toạ độ HIỂN THỊ — từ số bị cộng-trừ mà trả về là lệch đúng bằng điểm gốc.
        var o = SiteLayoutVM.ProjOrigin;
        // Stored axes run x, height, minus display Y; with origin z = 10 and typed Y = 5 the
        // stored value is -5 - 10 = -15.
        np[i] = i == 2 ? -vv - o[2] : vv - o[i]; // toạ độ Y hiển thị là -z lưu
        // The tolerance stops a display round trip through rounding to 3 places from recording a
        // change that is not there.
        if (S.Pos != null && Math.Abs(S.Pos[i] - np[i]) < 1e-6) return;
        _owner.EditStage(this, "pos" + i, () => S.Pos = np, clearLaid: false);
    }

    /// <summary>Toạ độ hiển thị của vị trí đã ghi trong ngày này (cộng điểm gốc).</summary>
    public double? X { get => S.Pos is {} pq ? Math.Round(pq[0] + SiteLayoutVM.ProjOrigin[0], 3) : null; set => SetPos(0, value); }
    /// <summary>
    /// Adding 0.0 turns a rounded -0 into 0, so the cell never shows "-0".
    /// </summary>
    public double? Y { get => S.Pos is {} pq ? Math.Round(-(pq[2] + SiteLayoutVM.ProjOrigin[2]), 3) + 0.0/*bỏ -0*/ : null; set => SetPos(2, value); }
    public double? Z { get => S.Pos is { } pq ? Math.Round(pq[1] + SiteLayoutVM.ProjOrigin[1], 3) : null; set => SetPos(1, value); }
    public double? Yaw { get => S.Yaw; set { if (value is not { } v || !double.IsFinite(v)) return; var w = SiteItem.WrapYaw(v); if (S.Yaw is { } yw && Math.Abs(yw - w) < 1e-6) return; _owner.EditStage(this, "yaw", () => S.Yaw = w, clearLaid: false); } }

    private static Coord.CoordProjFrame Pf => SiteLayoutVM.Proj;

    /// <summary>Vị trí mặt bằng (X, Y hiển thị) đã ghi trong ngày này; không có thì null.</summary>
    private (double x, double y)? SharedXY =>
        S.Pos is { } pq ? (pq[0] + SiteLayoutVM.ProjOrigin[0], -(pq[2] + SiteLayoutVM.ProjOrigin[2])) : null;

    public double? PX { get => SharedXY is { } q ? Math.Round(Pf.ToPbp(q.x, q.y).Item1, 3) + 0.0 : null; set => SetPP(0, value); }
    public double? PY { get => SharedXY is { } q ? Math.Round(Pf.ToPbp(q.x, q.y).Item2, 3) + 0.0 : null; set => SetPP(1, value); }

    /// <summary>Góc quay theo hệ lưới dự án, độ.</summary>
    public double? PYaw
    {
        get => S.Yaw is { } y ? Math.Round(SiteItem.WrapYaw(Pf.YawToProj(y)), 2) + 0.0 : null;
        set { if (value is not { } v || !double.IsFinite(v)) return; if (PYaw is { } cur && Math.Abs(SiteItem.WrapYaw(v) - cur) < 1e-9) return; Yaw = Pf.YawFromProj(v); }
    }

    /// <summary>Đổi một trục của vị trí theo hệ lưới dự án; trục kia và cao độ giữ nguyên.</summary>
    private void SetPP(int axis, double? v)
    {
        if (v is not { } vv || !double.IsFinite(vv)) return;
        var cur = axis == 0 ? PX : PY;
        if (cur is { } c && Math.Abs(vv - c) < 1e-9) return;
        // With no position on this day, the other axis and the height come from the day before.
        var d = S.Pos ?? Before.Pos;
        var o = SiteLayoutVM.ProjOrigin;   // trị đã LƯU = toạ độ hiển thị − gốc (SetPos làm ngược chiều)
        // WithAxis works in display X and Y, where display Y is the negated stored z plus origin.
        var lw = Pf.WithAxis(d[0] + o[0], -(d[2] + o[2]), axis, vv);
        var np = new[] { lw.Item1 - o[0], d[1], -lw.Item2 - o[2] };
        if (S.Pos != null && Math.Abs(S.Pos[0] - np[0]) < 1e-6 && Math.Abs(S.Pos[2] - np[2]) < 1e-6) return;
        _owner.EditStage(this, "posP", () => S.Pos = np, clearLaid: false);
    }

    /// <summary>Báo lại các giá trị tính theo hệ lưới dự án.</summary>
    public void RaiseProj() { OnPropertyChanged(nameof(PX)); OnPropertyChanged(nameof(PY)); OnPropertyChanged(nameof(PYaw)); OnPropertyChanged(nameof(ChangeText)); }

    /// <summary>Tư thế các khớp ghi trong ngày này, trừ số đốt mast.</summary>
    public string PoseText
    {
        get
        {
            if (S.Pose is not { Count: > 0 } p) return "";
            var mast = MastId;
            var hid = Item.Rig?.Parts.Find(q => q.Joint == "height")?.Id;
            return string.Join(", ", p.Where(kv => kv.Key != mast).Select(kv => kv.Key == hid ? "cao " + kv.Value.ToString("0.##", SiteLayoutVM.Vn) + " m" : $"{kv.Key} {kv.Value.ToString("0.##", SiteLayoutVM.Vn)}"));
        }
    }

    public bool HasPose => S.Pose is { } p && p.Keys.Any(k => k != MastId);

    /// <summary>Tóm tắt những gì ghi trong ngày này: dời, quay, số đốt mast, tư thế, nâng hạ.</summary>
    public string ChangeText
    {
        get
        {
            var p = new List<string>();
            // PX, PY and Z are non-null whenever S.Pos is set, since all three read from it.
            if (S.Pos != null) p.Add($"dời tới X {SiteLayoutVM.F(PX!.Value)}, Y {SiteLayoutVM.F(PY!.Value)}, Z {SiteLayoutVM.F(Z!.Value)}");
            if (PYaw is double r) p.Add("góc " + r.ToString("0.#", SiteLayoutVM.Vn) + "°");
            if (MastId is { } mid && S.Pose is { } mp && mp.TryGetValue(mid, out var n)) p.Add($"{n:0} đốt");
            if (PoseText is { Length: > 0 } pt) p.Add("tư thế: " + pt);
            if (S.Dz is { } dz && Math.Abs(dz) >= 0.0005) p.Add((dz < 0 ? "hạ " : "nâng ") + SiteLayoutVM.F(Math.Abs(dz)) + " m");
            else if (S.Dz is not null && p.Count == 0) p.Add("về cao độ đặt");
            // A presence change with nothing else gives an empty summary, since the presence
            // column already shows it.
            return p.Count == 0 && S.Show == null ? "chưa ghi gì (sửa ở khung dưới)" : string.Join("; ", p);
        }
    }

    /// <summary>Cột "Ghi chú" trên lưới.</summary>
    public string Note
    {
        get => S.Note ?? "";
        set
        {
            var v = (value ?? "").Trim();
            if (v == (S.Note ?? "")) return;
            _owner.EditStage(this, "note", () => S.Note = v, clearLaid: false);
        }
    }

    /// <summary>Tên việc đã gắn, nếu có.</summary>
    public string TaskText => S.TaskName ?? "";

    public bool Linked => S.TaskRef != null;

    /// <summary>Cao độ đỉnh của món trong ngày này, kể cả mast.</summary>
    public string TopText
    {
        get
        {
            var rig = Item.Rig;
            if (rig?.Bbox?.Max is not { Length: 3 } m) return "";
            var st = After;
            var h = m[1];
            if (rig.Parts.Find(q => q.Joint == "height") is { } ht)
                h = st.Pose.TryGetValue(ht.Id, out var rh) && rh > 0.05 ? rh : ht.Init > 0.05 ? ht.Init : ht.TreeHeightOrBox();
            return SiteLayoutVM.F(st.Pos[1] + h + st.Dz + (_owner.HasMast ? Sections * _owner.MastPitch : 0));
        }
    }

    public static IReadOnlyList<AnimChoice> PresenceChoices { get; } =
    [
        new("", "Giữ như trước"),
        new("in", "Vào công trường"),
        new("out", "Rút khỏi công trường"),
    ];
    private string? MastId => _owner.MastPart?.Id;
    /// <summary>
    /// -1 when the stage is not in the list, so Before then asks for the state through index -2.
    /// </summary>
    private int Index => Item.It.Stages?.IndexOf(S) ?? -1;
    /// <summary>Trạng thái tính đến hết ngày này.</summary>
    private SiteState After => Item.It.StateThrough(Index);
    /// <summary>Trạng thái tính đến hết ngày trước.</summary>
    private SiteState Before => Item.It.StateThrough(Index - 1);

    public void RaiseAll()
    {
        foreach (var p in new[] { nameof(Date), nameof(DateText), nameof(PresenceCode), nameof(PresenceText),
                                  nameof(Sections), nameof(Dz), nameof(HasMove),
                                  nameof(X), nameof(Y), nameof(Z), nameof(Yaw),
                                  nameof(PX), nameof(PY), nameof(PYaw), nameof(PoseText), nameof(HasPose),
                                  nameof(ChangeText), nameof(Note), nameof(TaskText), nameof(Linked), nameof(TopText) })
            OnPropertyChanged(p);
    }
}

/// <summary>Một dòng cảnh báo trong bảng kết quả kiểm tra bố trí công trường.</summary>
public sealed class SiteWarningRow
{
    public SiteWarningRow(SiteCheckWarning w, string nameA, string nameB)
    { W = w; NameA = nameA; NameB = nameB; }

    public SiteCheckWarning W { get; }
    public string? A => W.A;
    public string? B => W.B;
    /// <summary>Tên để hiện trong cột.</summary>
    public string NameA { get; }
    public string NameB { get; }

    public string Text => DaysText.Length == 0 ? W.Text : DaysText + ": " + W.Text;

    /// <summary>Khoảng ngày bị vi phạm, rút gọn về một ngày khi hai đầu bằng nhau.</summary>
    public string DaysText
    {
        get
        {
            // Dates are OLE Automation day numbers.
            static string D(double oa) => DateTime.FromOADate(oa).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
            if (W.From is null && W.To is null) return "";
            // A range whose ends lie within 1e-6 days of each other is shown as one day.
            return W.From is { } a && W.To is { } b ? a >= b - 1e-6 ? "Ngày " + D(a) : "Từ " + D(a) + " đến " + D(b)
                 : W.From is { } a0 ? "Từ " + D(a0) : "Tới hết " + D(W.To!.Value);
        }
    }

    public string KindText => W.Kind switch
    {
        "overlap" => "Vùng làm việc chồng",
        "tail" => "Cần với tới đuôi",
        "mast" => "Cần quét qua thân tháp",
        "inside" => "Trong vùng cẩu",
        "swing" => "Vùng quay chồng",
        "tie" => "Cần giằng thân vận thăng",
        "camp" => "Lán trại trong vùng cẩu",
        "yard" => "Bãi ngoài tầm cẩu",
        _ => W.Kind ?? ""
    };

    public string DistanceText => W.Kind switch
    {
        "tie" => $"thân cao {SiteLayoutVM.F(W.D)} m",
        _ => $"{SiteLayoutVM.F(W.D)} / {SiteLayoutVM.F(W.Need)} m",
    };
}

/// <summary>Một lựa chọn có mã và tên.</summary>
public sealed record SiteTbChoice(string? Id, string Name);
