/*
 * Wraps one SiteItem as a bindable row of the site layout. Getters read the item, or a temporary
 * live pose set by ShowLive, and map its stored position into display axes. Setters reject
 * non-finite or unchanged input and send every change to the item through Set, which hands a keyed
 * action to the owning SiteLayoutVM and then calls It.Normalize. Position is shown twice: X/Y/Z
 * offset by SiteLayoutVM.ProjOrigin, and PX/PY/PYaw passed through SiteLayoutVM.Proj. Lighting
 * combines the rig's library lamps with per-item overrides in It.Light, and the use options depend
 * on whether the rig is classed as a vehicle or a machine.
 */
using System.Windows;
using GalvoFen.Coord;
using GalvoFen.ViewModels;

namespace GalvoFen.Anim4D;

public sealed class SiteItemRow : BaseViewModel
{
    private readonly SiteLayoutVM _owner;
    /// <summary>
    /// Copy of a pose shown in place of It.Pos; null means the stored position is displayed. Set
    /// and RaiseAll clear it.
    /// </summary>
    private double[] _livePos;
    private double? _liveYaw;
    /// <summary>
    /// True only while LibSwapped raises the vehicle, machine and option notifications, so UseIndex
    /// writes made during them are ignored.
    /// </summary>
    private bool _libHold;

    /// <summary>
    /// Resolves Rig at once, so LibMissing and LibText are valid from construction.
    /// </summary>
    public SiteItemRow(SiteLayoutVM owner, SiteItem it) { _owner = owner; It = it; RefreshLib(); }

    public SiteItem It { get; }
    public string Id => It.Id;

    public RigDocument Rig { get; private set; }
    public void RefreshLib()
    {
        Rig = _owner.RigOf(It.Lib);
        OnPropertyChanged(nameof(Rig));
        OnPropertyChanged(nameof(LibText));
        OnPropertyChanged(nameof(LibMissing));
    }
    public bool LibMissing => Rig == null;
    /// <summary>
    /// Falls back to the library key when the rig has a blank name, and appends a suffix to the key
    /// when no rig was found.
    /// </summary>
    public string LibText => Rig != null
        ? (string.IsNullOrWhiteSpace(Rig.Name) ? It.Lib : Rig.Name)
        : It.Lib + " (không còn trong thư viện Anim)";

    private double[] P => _livePos ?? It.Pos;

    public void ShowLive(double[] pos, double yaw)
    {
        // Copies the first three components, so later changes to the caller's array do not move
        // the row; pos needs at least three elements.
        _livePos = new[] { pos[0], pos[1], pos[2] };
        _liveYaw = yaw;
        RaisePos();
    }

    public void RaiseAll()
    {
        _livePos = null;
        _liveYaw = null;
        OnPropertyChanged(nameof(Name));
        RaisePos();
        OnPropertyChanged(nameof(FromDate));
        OnPropertyChanged(nameof(ToDate));
        OnPropertyChanged(nameof(PresenceText));
        OnPropertyChanged(nameof(Locked));
        OnPropertyChanged(nameof(Hidden));
        OnPropertyChanged(nameof(Note));
        OnPropertyChanged(nameof(DatesText));
        OnPropertyChanged(nameof(StateText));
        RaiseLight();
    }

    private void RaisePos()
    {
        OnPropertyChanged(nameof(X));
        OnPropertyChanged(nameof(Y));
        OnPropertyChanged(nameof(Z));
        OnPropertyChanged(nameof(Yaw));
        OnPropertyChanged(nameof(PX));
        OnPropertyChanged(nameof(PY));
        OnPropertyChanged(nameof(PYaw));
        OnPropertyChanged(nameof(PosText));
    }

    private void Set(string prop, Action change)
    {
        // While the owner is loading, nothing is changed and nothing is recorded, but the calling
        // setters still raise their notifications.
        if (_owner.Loading) return;
        // The key joins property and item Id, for example "x:A1". It.Normalize runs inside the
        // same action, so it applies to every change.
        _owner.Edit(prop + ":" + Id, () => { change(); It.Normalize(); });
        // The live pose is cleared after an edit, so getters show the stored value again.
        _livePos = null;
        _liveYaw = null;
    }

    public string Name
    {
        get => It.Name;
        set
        {
            value = (value ?? "").Trim();
            // An empty or unchanged name is not stored. The notification still makes the bound
            // text revert to It.Name.
            if (value.Length == 0 || value == It.Name) { OnPropertyChanged(nameof(Name)); return; }
            Set("name", () => It.Name = value);
            OnPropertyChanged(nameof(Name));
            _owner.BreakUndoGroup();
        }
    }
    public double X
    {
        // Stored Pos[0] plus the origin, rounded to millimetres. Pos[1] drives Z and Pos[2] drives
        // Y.
        get => Math.Round(P[0] + SiteLayoutVM.ProjOrigin[0], 3);
        set
        {
            if (!double.IsFinite(value)) return;
            value -= SiteLayoutVM.ProjOrigin[0];
            if (Math.Abs(value - It.Pos[0]) < 1e-6) return;
            Set("x", () => It.Pos[0] = value);
            RaisePos();
        }
    }
    public double Y
    {
        // Y is the negated third axis. With Pos[2]=5 and ProjOrigin[2]=100, Y is -105. Adding 0.0
        // turns a rounded -0.0 into 0.
        get => Math.Round(-(P[2] + SiteLayoutVM.ProjOrigin[2]), 3) + 0.0;
        set
        {
            if (!double.IsFinite(value)) return;
            // Inverse of the getter: -(-105) - 100 gives back 5. The comparison is against It.Pos,
            // not the live pose.
            var z = -value - SiteLayoutVM.ProjOrigin[2];
            if (Math.Abs(z - It.Pos[2]) < 1e-6) return;
            Set("y", () => It.Pos[2] = z);
            RaisePos();
        }
    }
    public double Z
    {
        get => Math.Round(P[1] + SiteLayoutVM.ProjOrigin[1], 3);
        set
        {
            if (!double.IsFinite(value)) return;
            value -= SiteLayoutVM.ProjOrigin[1];
            if (Math.Abs(value - It.Pos[1]) < 1e-6) return;
            Set("z", () => It.Pos[1] = value);
            RaisePos();
        }
    }
    public double Yaw
    {
        get => Math.Round(_liveYaw ?? It.Yaw, 2);
        set
        {
            if (!double.IsFinite(value)) return;
            // The yaw is wrapped before comparing. If the wrapped value equals the stored yaw,
            // RaisePos still runs so the field shows the normalised value.
            var v = SiteItem.WrapYaw(value);
            if (Math.Abs(v - It.Yaw) < 1e-6) { RaisePos(); return; }
            Set("yaw", () => It.Yaw = v);
            RaisePos();
        }
    }

    // Toạ độ bình đồ góc trên: cùng một phép quy đổi trong suốt, chỉ chiếu thẳng vào
    // dữ liệu nguồn; ô ghi đè là dữ liệu riêng của bình đồ. Tắt ghi đè thì theo nguồn mới.
    private static CoordProjFrame Pf => SiteLayoutVM.Proj;
    /// <summary>
    /// The same easting/northing mapping as X and Y, before rounding. It reads the live pose when
    /// there is one.
    /// </summary>
    private (double E, double N) SharedXY => (P[0] + SiteLayoutVM.ProjOrigin[0],
                                               -(P[2] + SiteLayoutVM.ProjOrigin[2]));
    public double PX
    {
        get => Math.Round(Pf.ToPbp(SharedXY.E, SharedXY.N).X, 3) + 0.0;
        set => SetP(0, value);
    }
    public double PY
    {
        get => Math.Round(Pf.ToPbp(SharedXY.E, SharedXY.N).Y, 3) + 0.0;
        set => SetP(1, value);
    }
    public double PYaw
    {
        get => Math.Round(SiteItem.WrapYaw(Pf.YawToProj(_liveYaw ?? It.Yaw)), 2) + 0.0;
        set
        {
            if (!double.IsFinite(value)) return;
            // Compares against the rounded displayed PYaw. Otherwise the value is converted back
            // to the internal frame and stored through Yaw, which wraps it again.
            if (Math.Abs(SiteItem.WrapYaw(value) - PYaw) < 1e-9) { RaisePos(); return; }
            Yaw = Pf.YawFromProj(value);
        }
    }
    private void SetP(int axis, double value)
    {
        if (!double.IsFinite(value)) return;
        // An unchanged value only refreshes the display, which also restores a field whose text
        // was rejected.
        if (Math.Abs(value - (axis == 0 ? PX : PY)) < 1e-9) { RaisePos(); return; }
        var o = SiteLayoutVM.ProjOrigin;
        // Starts from stored Pos, not the live pose, and lets the projection replace one projected
        // axis. Both ground coordinates can change from this one edit.
        var (ge, gn) = Pf.WithAxis(It.Pos[0] + o[0], -(It.Pos[2] + o[2]), axis, value);
        // Converts back with the same origin and sign flip that SharedXY uses.
        double nx = ge - o[0], nz = -gn - o[2];
        if (Math.Abs(nx - It.Pos[0]) < 1e-6 && Math.Abs(nz - It.Pos[2]) < 1e-6) { RaisePos(); return; }
        Set(axis == 0 ? "x" : "y", () => { It.Pos[0] = nx; It.Pos[2] = nz; });
        RaisePos();
    }
    public void RaiseProj() => RaisePos();

    public DateTime? FromDate
    {
        get => It.FromDate;
        set
        {
            // Drops the time of day. Both dates are raised because Set runs It.Normalize, which
            // may touch either one.
            var d = value?.Date;
            if (It.FromDate == d) return;
            Set("from", () => It.FromDate = d);
            _owner.BreakUndoGroup();
            OnPropertyChanged(nameof(FromDate));
            OnPropertyChanged(nameof(ToDate));
            OnPropertyChanged(nameof(DatesText));
        }
    }
    public DateTime? ToDate
    {
        get => It.ToDate;
        set
        {
            var d = value?.Date;
            if (It.ToDate == d) return;
            Set("to", () => It.ToDate = d);
            _owner.BreakUndoGroup();
            OnPropertyChanged(nameof(ToDate));
            OnPropertyChanged(nameof(FromDate));
            OnPropertyChanged(nameof(DatesText));
        }
    }

    public bool Locked
    {
        get => It.Locked;
        set
        {
            if (It.Locked == value) return;
            // Undo groups are broken on both sides of the change, so the toggle is recorded on its
            // own.
            _owner.BreakUndoGroup();
            Set("locked", () => It.Locked = value);
            _owner.BreakUndoGroup();
            OnPropertyChanged(nameof(Locked));
            OnPropertyChanged(nameof(StateText));
            // The owner's selection state is refreshed as well.
            _owner.RaiseSelection();
        }
    }
    public bool Hidden
    {
        get => It.Hidden;
        set
        {
            if (It.Hidden == value) return;
            _owner.BreakUndoGroup();
            Set("hidden", () => It.Hidden = value);
            _owner.BreakUndoGroup();
            OnPropertyChanged(nameof(Hidden));
            OnPropertyChanged(nameof(StateText));
        }
    }
    public string Note
    {
        get => It.Note ?? "";
        set
        {
            value = (value ?? "").Trim();
            // Whitespace is trimmed, and a null note reads as an empty string, so clearing a blank
            // note does nothing.
            if (value == (It.Note ?? "")) return;
            Set("note", () => It.Note = value);
            _owner.BreakUndoGroup();
            OnPropertyChanged(nameof(Note));
        }
    }

    /// <summary>
    /// Uses the projected PX/PY/PYaw together with the offset Z.
    /// </summary>
    public string PosText => $"X {PX.ToString("N2", SiteLayoutVM.Vn)}  Y {PY.ToString("N2", SiteLayoutVM.Vn)}  Z {Z.ToString("N2", SiteLayoutVM.Vn)} · {PYaw.ToString("0.#", SiteLayoutVM.Vn)}°";
    public string DatesText => It.PresenceText();
    public string PresenceText => It.PresenceText();

    public void RaisePresence()
    {
        OnPropertyChanged(nameof(DatesText));
        OnPropertyChanged(nameof(PresenceText));
    }

    /// <summary>
    /// The comma appears only when both flags are set.
    /// </summary>
    public string StateText => (Locked ? "Khoá" : "") + (Locked && Hidden ? ", " : "") + (Hidden ? "Ẩn" : "");

    // === Chiếu sáng (mục 5.15) ===
    // Nguồn sáng của thiết bị là các <Lamp> của tuyến robot trong thư viện Anim; vị trí đèn là
    // mountPath của tuyến đó. Ô ghi đè của từng thiết bị nằm ở SiteItem.Light, đọc qua Effective.
    internal List<SiteLampDef> LibLamps => SiteLighting.LampsOf(Rig);
    /// <summary>
    /// The crane check reads the owner's check entry for this Id. It is false when there is none.
    /// </summary>
    public bool IsCrane => _owner.CheckOf(Id)?.Kind == "crane";
    /// <summary>
    /// The library lamps, filtered by the crane flag. This set drives HasLights, FirstEff and
    /// LightInfo.
    /// </summary>
    internal List<SiteLampDef> LitLamps => SiteLighting.Illuminating(LibLamps, IsCrane);

    // Có ít nhất một đèn sáng trong vùng 3D + ảnh chụp (lọc theo cờ Tắt của từng đèn).
    public bool HasLights => LitLamps.Count > 0;
    // Có đèn rọi được nghiêng: cờ Kind=flood + Tilt trong thư viện; cẩu tháp điều khiển cần nên loại.
    public bool CanTilt => !IsCrane && LibLamps.Any(d => d.Kind == "flood" && d.Tilt != null);

    public string LightRole => SiteLighting.RoleOf(It, LibLamps, IsCrane);
    /// <summary>
    /// Index 1 maps to the "existing" role and any other index maps to "site". The getter compares
    /// the role from SiteLighting.RoleOf.
    /// </summary>
    public int LightRoleIndex { get => LightRole == "existing" ? 1 : 0; set { var role = value == 1 ? "existing" : "site"; if (role == LightRole) return; SetLight("role", L => L.Role = role); } }
    /// <summary>
    /// Turning the light on stores null rather than false, so the override only exists while the
    /// light is off. LightPrio stores true or null the same way.
    /// </summary>
    public bool LightOn { get => It.Light is not { Off: true }; set { if (value == LightOn) return; SetLight("off", L => L.Off = value ? null : true); } }
    public bool LightPrio { get => It.Light is { Prio: true }; set { if (value == LightPrio) return; SetLight("prio", L => L.Prio = value ? true : null); } }

    // Thông số hiển thị là thông số hữu hiệu (chuyên gia ghi đè, nếu không thì thư viện gợi ý
    // của đèn đầu tiên). Sửa số là ghi đè riêng cho thiết bị này.
    private SiteLampEff FirstEff => LitLamps is { Count: > 0 } d ? SiteLighting.Effective(d[0], It.Light) : null;
    /// <summary>
    /// Compares against the rounded displayed value, and clamps negative watts to 0. When no lamp
    /// is lit, FirstEff is null and every light field reads 0 or "".
    /// </summary>
    public double LightW { get => Math.Round(FirstEff?.W ?? 0, 1); set { if (!double.IsFinite(value) || Math.Abs(value - LightW) < 1e-6) return; SetLight("w", L => L.W = Math.Max(0, value)); } }
    /// <summary>
    /// The threshold is 0.5 because the getter rounds lumens to whole numbers.
    /// </summary>
    public double LightLm { get => Math.Round(FirstEff?.Lm ?? 0); set { if (!double.IsFinite(value) || Math.Abs(value - LightLm) < 0.5) return; SetLight("lm", L => L.Lm = Math.Max(0, value)); } }
    public double LightBeamH { get => Math.Round(FirstEff?.BeamH ?? 0, 1); set { if (!double.IsFinite(value) || Math.Abs(value - LightBeamH) < 1e-6) return; SetLight("beamH", L => L.BeamH = value); } }
    public double LightBeamV { get => Math.Round(FirstEff?.BeamV ?? 0, 1); set { if (!double.IsFinite(value) || Math.Abs(value - LightBeamV) < 1e-6) return; SetLight("beamV", L => L.BeamV = value); } }
    public double LightTilt { get => Math.Round(FirstEff?.Tilt ?? 0, 1); set { if (!double.IsFinite(value) || Math.Abs(value - LightTilt) < 1e-6) return; SetLight("tilt", L => L.Tilt = value); } }
    public string LightModel { get => FirstEff?.Model ?? ""; set { value = (value ?? "").Trim(); if (value == LightModel) return; SetLight("model", L => L.Model = value.Length == 0 ? null : value); } }
    /// <summary>
    /// Counts only the six value overrides. Role, Off and Prio do not make a lamp custom, and
    /// ResetLight leaves them as they are.
    /// </summary>
    public bool LightCustom => It.Light is { } L && (L.W != null || L.Lm != null || L.BeamH != null || L.BeamV != null || L.Tilt != null || L.Model != null);

    public string LightInfo
    {
        get
        {
            var lamps = LitLamps;
            if (lamps.Count == 0)
                return "Thiết bị này không có đèn. Đặt đèn từ nhóm Chiếu sáng, giao thông của thư viện; cẩu tháp tự có đèn pha, đèn cảnh báo.";
            double w = 0, lm = 0;
            // Totals use each lit lamp's effective values, so an override applies to all lamps of
            // the item.
            foreach (var d in lamps) { var e = SiteLighting.Effective(d, It.Light); w += e.W; lm += e.Lm; }
            var lines = new List<string> { $"{lamps.Count} đèn, tổng {SiteLighting.N(w, 0)} W, {SiteLighting.N(lm, 0)} lm." };
            if (IsCrane) lines.Add("Cẩu tháp: 2 đèn pha dưới gốc cần chiếu xuống vùng làm việc, quay theo cần; 3 đèn cảnh báo đỏ ở đỉnh tháp, mũi cần, đuôi đối trọng.");
            // A null override gives the library values of the first lamp, shown next to the edited
            // ones.
            var d0 = SiteLighting.Effective(lamps[0], null);
            lines.Add($"Theo thư viện: {d0.Model}, {SiteLighting.N(d0.W, 0)} W, {SiteLighting.N(d0.Lm, 0)} lm, chùm {SiteLighting.N(d0.BeamH, 0)}° x {SiteLighting.N(d0.BeamV, 0)}°" + (d0.Tilt is { } t ? ", chúc " + SiteLighting.N(t, 0) + "°" : "") + ".");
            // Lamps count as differing when kind plus wattage, joined as a string, has more than
            // one distinct value.
            if (lamps.Select(d => d.Kind + d.W).Distinct().Count() > 1) lines.Add("Các đèn của thiết bị khác loại nhau: số sửa ở đây áp cho mọi đèn của thiết bị.");
            lines.Add(LightRoleIndex == 1 ? "Đèn đường hiện hữu: vẫn chiếu sáng trong vùng 3D và có tính độ rọi trên bình đồ, không tính công suất, điện năng." : "Đèn công trường: tính vào công suất, điện năng chiếu sáng (bảng Môi trường) và bình đồ.");
            if (LightPrio) lines.Add("Ưu tiên chiếu sáng thật: vùng 3D luôn chọn đèn của thiết bị này chiếu lên công trình, cây, thiết bị xung quanh trước các đèn khác.");
            if (!LightOn) lines.Add("Đang tắt: không sáng, không tính.");
            return string.Join("\n", lines);
        }
    }

    public void ResetLight() { if (LightCustom) SetLight("reset", L => { L.W = null; L.Lm = null; L.BeamH = null; L.BeamV = null; L.Tilt = null; L.Model = null; }); }

    private void SetLight(string prop, Action<SiteLight> change)
    {
        if (_owner.Loading) return;
        _owner.BreakUndoGroup();
        // The SiteLight is created inside the recorded action, so it only appears when an edit
        // actually runs.
        Set("light." + prop, () => { It.Light ??= new SiteLight(); change(It.Light); });
        _owner.BreakUndoGroup();
        RaiseLight();
    }
    public void RaiseLight()
    {
        OnPropertyChanged(nameof(HasLights));
        OnPropertyChanged(nameof(CanTilt));
        OnPropertyChanged(nameof(LightRoleIndex));
        OnPropertyChanged(nameof(LightOn));
        OnPropertyChanged(nameof(LightPrio));
        OnPropertyChanged(nameof(LightW));
        OnPropertyChanged(nameof(LightLm));
        OnPropertyChanged(nameof(LightBeamH));
        OnPropertyChanged(nameof(LightBeamV));
        OnPropertyChanged(nameof(LightTilt));
        OnPropertyChanged(nameof(LightModel));
        OnPropertyChanged(nameof(LightCustom));
        OnPropertyChanged(nameof(LightInfo));
    }

    // Phục hồi đồng thời đổi lắp
    internal void TakeRig(RigDocument rig) => Rig = rig;

    /// <summary>Đổi/bỏ tuyến lắp + phục hồi đồng thời buộc đổi lắp: tuyến khác là khung giương khác, cờ lấy từ tuyến.</summary>
    internal void LibSwapped()
    {
        OnPropertyChanged(nameof(Rig));
        OnPropertyChanged(nameof(LibText));
        OnPropertyChanged(nameof(LibMissing));
        RaiseAll();
        // While the flag is set, UseIndex writes caused by the changing option labels are ignored.
        // UseIndex is raised afterwards so it shows the stored value.
        _libHold = true;
        try
        {
            OnPropertyChanged(nameof(IsVehicle));
            OnPropertyChanged(nameof(IsMachine));
            OnPropertyChanged(nameof(IsUseItem));
            OnPropertyChanged(nameof(UseOptions));
        }
        finally { _libHold = false; }
        OnPropertyChanged(nameof(UseIndex));
        OnPropertyChanged(nameof(UseInfo));
    }

    /// <summary>Nhãn biện pháp thi công/hiện hữu đổi theo phương tiện. Cờ lấy từ thư viện, bỏ dấu để so khớp.</summary>
    private static readonly string[] UseOfVehicle = { "Xe biện pháp thi công (có thống kê)", "Xe hiện hữu (không thống kê)" };
    private static readonly string[] UseOfMachine = { "Máy biện pháp thi công (có thống kê)", "Máy minh hoạ, diễn hoạt (không thống kê)" };

    private static string FoldVi(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        return new string(s.Replace('đ', 'd').Replace('Đ', 'D').Normalize(System.Text.NormalizationForm.FormD)
            .Where(c => System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
            .ToArray()).Normalize(System.Text.NormalizationForm.FormC).ToLowerInvariant().Trim();
    }
    private static string UseCategoryOf(RigDocument rig)
    {
        // Any exception, or a null rig, gives an empty category, which matches neither the vehicle
        // nor the machine test.
        try { return rig == null ? "" : AnimLibraryService.CategoryOf(rig); } catch { return ""; }
    }
    internal static bool VehicleOf(RigDocument rig)
    {
        var c = FoldVi(UseCategoryOf(rig));
        var n = FoldVi(rig?.Name);
        // Both strings are folded first. "Xe tải" becomes "xe tai" and so matches the "xe "
        // prefix. A null name folds to "".
        return c.Contains("van chuyen") || n.StartsWith("xe ") || n.StartsWith("o to") || n.StartsWith("oto ");
    }
    /// <summary>
    /// The vehicle test takes precedence, so an item is never both a vehicle and a machine.
    /// </summary>
    internal static bool MachineOf(RigDocument rig) => !VehicleOf(rig) && FoldVi(UseCategoryOf(rig)).StartsWith("may thi cong");

    public bool IsVehicle => VehicleOf(Rig);
    public bool IsMachine => MachineOf(Rig);
    public bool IsUseItem => IsVehicle || IsMachine;

    /// <summary>0 = có thống kê, 1 = không thống kê. Nhãn đổi theo phương tiện.</summary>
    public IReadOnlyList<string> UseOptions => IsVehicle ? UseOfVehicle : UseOfMachine;
    public int UseIndex
    {
        get => It.NoCount ? 1 : 0;
        set
        {
            if (_libHold) return;
            // The stored code is chosen by the current rig, and index 0 stores null. The getter
            // reads It.NoCount, not It.Use.
            var want = value == 1 ? (IsVehicle ? "exist" : "demo") : null;
            if (want == It.Use) return;
            _owner.BreakUndoGroup();
            Set("use", () => It.Use = want);
            _owner.BreakUndoGroup();
            OnPropertyChanged(nameof(UseIndex));
            OnPropertyChanged(nameof(UseInfo));
        }
    }
    public string UseInfo
    {
        get
        {
            if (!IsUseItem) return "";
            // Returns an empty string for items that are neither vehicles nor machines. Otherwise
            // the text follows NoCount and the rig's class.
            return It.NoCount
                ? (IsVehicle ? "Xe hiện hữu" : "Máy minh hoạ") + ": vẫn hiện trên mặt bằng, vùng 3D, diễn hoạt 4D; không vào bảng thống kê thiết bị trên tờ bản vẽ, thống kê bình đồ; đèn trên " + (IsVehicle ? "xe" : "máy") + " không tính công suất."
                : (IsVehicle ? "Xe" : "Máy") + " biện pháp thi công: có trong bảng thống kê thiết bị trên tờ bản vẽ, thống kê bình đồ.";
        }
    }
}
