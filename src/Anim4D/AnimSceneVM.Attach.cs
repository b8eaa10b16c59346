/*
 * Holds the editing state for the selected object beyond its pose table: arm data measured by the
 * viewer, the hoist cage choice, attach spans in which one object is carried by another, follow
 * spans along paths, and joint keyframes inserted for reach or lift moves. SetArmInfo stores the
 * arm data tagged with an object id, so Arm reads as null once a different object is selected, and
 * RaiseArm then re-raises every property derived from it. Attach and follow edits change the
 * document model first, then call Normalize and MarkDirty, then rebuild the row collections; the
 * previous selection is restored by reference when it survives. InsertLift and InsertArmKeys write
 * straight into key lists and re-evaluate the pose afterwards.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using GalvoFen.Models;
using GalvoFen.ViewModels;

namespace GalvoFen.Anim4D
{
    public partial class AnimSceneVM
    {
        public ObservableCollection<AnimAttachRow> AttachRows { get; } = new();
        /// <summary>
        /// Objects the selected one can be attached to, plus any attach target that is no longer in
        /// the scene. RebuildAttachRows replaces this list as a whole.
        /// </summary>
        private IReadOnlyList<AnimChoice> _carrierChoices = Array.Empty<AnimChoice>();
        private AnimAttachRow _selectedAttach;

        /// <summary>Kiểu gầu khi máy đào với tới điểm: cắm, cụp, mở hay giữ góc.</summary>
        public string BucketMode
        {
            get => _bucketMode;
            // Null or empty values are ignored, so the mode is never left empty. SetProperty
            // raises a change only when the value actually differs.
            set { if (!string.IsNullOrEmpty(value)) SetProperty(ref _bucketMode, value); }
        }
        private string _bucketMode = "dig";

        /// <summary>
        /// These codes match the branches in ReachSpec. Any other code, "dig" included, falls
        /// through to the DigAttitude branch.
        /// </summary>
        public static IReadOnlyList<AnimChoice> BucketChoices { get; } = new[]
        {
            new AnimChoice("dig", "Cắm xuống (đào)"), new AnimChoice("curl", "Cụp gầu (múc đầy)"),
            new AnimChoice("open", "Mở gầu (đổ)"), new AnimChoice("keep", "Giữ góc gầu"),
        };

        /// <summary>Yêu cầu với tới điểm: cẩu chỉ cần điểm, máy đào kèm kiểu gầu.</summary>
        public AnimReachSpec ReachSpec(double[] p) => IsCrane
            ? new AnimReachSpec { P = p }
            : (_bucketMode == "curl" ? new AnimReachSpec { P = p, Bucket = "curl" }
              : _bucketMode == "open" ? new AnimReachSpec { P = p, Bucket = "open" }
              : _bucketMode == "keep" ? new AnimReachSpec { P = p, Keep = true }
              : new AnimReachSpec { P = p, Att = DigAttitude });

        /// <summary>Thông số cần của đối tượng do viewer đo.</summary>
        public void SetArmInfo(string objId, AnimArmInfo info)
        {
            // Both fields are set before RaiseArm. Arm compares _armFor with the selected object's
            // id, so this info only shows while that object stays selected.
            _arm = info;
            _armFor = objId;
            RaiseArm();
        }

        private void RaiseArm()
        {
            // Every property that reads Arm is raised here so bindings re-read it. A new
            // Arm-dependent property must be added to this list, or it stays stale after a
            // measurement.
            foreach (var name in new[]
            {
                nameof(Arm), nameof(CanArm), nameof(ArmText), nameof(ArmTip), nameof(IsCrane), nameof(NotCrane), nameof(CanLift),
                nameof(ReachButtonText), nameof(ReachButtonTip), nameof(IsHoist), nameof(NotHoist), nameof(ShowDigTools),
                nameof(HoistCageChoices), nameof(HasCageChoice), nameof(ShowMachineTools),
            })
                OnPropertyChanged(name);
            // Cage choice: keep the current cage if the hoist still has it, otherwise take the
            // first cage, otherwise null when the object is not a hoist. Example: cages A and B
            // with current "B" keeps B; with current "C" it becomes A.
            var cages = Arm?.IsHoist == true ? Arm.Cages : null;
            var cage = cages?.FirstOrDefault(c => c.Id == _hoistCage)?.Id ?? cages?.FirstOrDefault()?.Id;
            // The field is written directly, bypassing the HoistCage setter's empty check. The two
            // raises below are therefore done by hand.
            if (cage != _hoistCage) _hoistCage = cage;
            OnPropertyChanged(nameof(HoistCage));
            OnPropertyChanged(nameof(HoistCageInfo));
        }

        /// <summary>
        /// Hoists are excluded. A hoist with no cages makes both CanArm and IsHoist false, which
        /// hides the machine tools.
        /// </summary>
        public bool CanArm => Arm?.Ok == true && !Arm.IsHoist;

        public bool ShowMachineTools => CanArm || IsHoist;

        public bool IsHoist => Arm?.Ok == true && Arm.IsHoist && Arm.Cages is { Count: > 0 };

        public bool NotHoist => !IsHoist;

        /// <summary>
        /// This is also true when Arm is null, because IsCrane and IsHoist are both false then.
        /// </summary>
        public bool ShowDigTools => !IsCrane && !IsHoist;

        /// <summary>Các lồng của vận thăng đang chọn.</summary>
        public IReadOnlyList<AnimChoice> HoistCageChoices
        {
            get
            {
                if (!IsHoist) return Array.Empty<AnimChoice>();
                var cages = Arm.Cages;
                // The key joins every id=label pair. The same list instance is returned for as
                // long as the cages are unchanged, so repeated reads do not hand a new collection
                // to the bound combo box.
                var key = string.Join("|", cages.Select(c => c.Id + "=" + c.Label));
                if (key != _cageChoicesKey)
                {
                    _cageChoicesKey = key;
                    _cageChoices = cages.Select(c => new AnimChoice(c.Id, c.Label)).ToList();
                }
                return _cageChoices;
            }
        }
        private IReadOnlyList<AnimChoice> _cageChoices = Array.Empty<AnimChoice>();
        private string _cageChoicesKey = "";

        /// <summary>
        /// The cage selector is only needed when there is more than one cage.
        /// </summary>
        public bool HasCageChoice => IsHoist && Arm.Cages.Count > 1;

        public string HoistCage
        {
            get => _hoistCage;
            set
            {
                // Empty or unchanged values are ignored. ArmText is raised because it shows the
                // selected cage's label and floor range.
                if (string.IsNullOrEmpty(value) || value == _hoistCage) return;
                _hoistCage = value;
                OnPropertyChanged(nameof(HoistCage));
                OnPropertyChanged(nameof(HoistCageInfo));
                OnPropertyChanged(nameof(ArmText));
            }
        }

        /// <summary>
        /// IsHoist guarantees at least one cage, so Cages[0] is a valid fallback for an id that is
        /// not found.
        /// </summary>
        public AnimHoistCage HoistCageInfo =>
            !IsHoist ? null : Arm.Cages.FirstOrDefault(c => c.Id == _hoistCage) ?? Arm.Cages[0];

        public bool IsCrane => Arm?.Ok == true && Arm.IsCrane;

        public bool NotCrane => !IsCrane;

        public string ReachButtonText => IsCrane ? "Móc tới điểm" : "Gầu tới điểm";

        public string ReachButtonTip => IsCrane
            ? "Bấm 1 điểm trong vùng 3D: cẩu tự quay, chạy xe con, hạ móc tới đúng điểm rồi ghi khung (Ctrl+Z để hoàn tác). Esc để huỷ."
            : "Bấm 1 điểm trong vùng 3D (mặt đất, thùng xe): máy tự quay, gập cần cho mũi gầu tới đúng điểm rồi ghi khung (Ctrl+Z để hoàn tác). Esc để huỷ.";

        /// <summary>
        /// A null value prints as zero. Numbers are formatted with one decimal in vi-VN style, so
        /// 12.5 gives "12,5".
        /// </summary>
        private static string M2(double? v) => v.GetValueOrDefault().ToString("N1", Vn);

        public string ArmText
        {
            get
            {
                var a = Arm;
                // Nothing is shown without a selection or for a cluster object.
                if (_selectedObject == null || _selectedObject.IsCluster) return "";
                if (a == null) return "";
                // A failed measurement shows nothing while it is still loading; otherwise it shows
                // the no-arm text.
                if (!a.Ok) return a.Loading ? "" : "Không có cần";
                if (a.IsHoist && HoistCageInfo is { } cage)
                    return $"{cage.Label}: mặt sàn từ cao độ {M2(cage.FloorAt(cage.Min))} đến {M2(cage.FloorAt(cage.Max))} m" + (cage.Door != null ? ", có cửa lồng" : "");
                if (a.IsCrane)
                    return $"Móc với tới bán kính {M2(a.GroundMin)} đến {M2(a.GroundMax)} m, cao {M2(a.MaxHeight)} m";
                var text = $"Với tới mặt đất {M2(a.GroundMin)} đến {M2(a.GroundMax)} m, sâu {M2(a.MaxDepth)} m";
                // The joint-limit warning suffix appears only when ArmLimitWarn holds.
                return ArmLimitWarn(a) ? text + " (xem giới hạn khớp)" : text;
            }
        }

        public string ArmTip
        {
            get
            {
                var a = Arm;
                if (a == null) return "";
                if (!a.Ok) return a.Reason ?? "";
                if (a.IsHoist && HoistCageInfo is { } cage)
                    return $"Vận thăng {Arm.Cages.Count} lồng. {cage.Label}: mặt sàn lồng chạy từ cao độ {M2(cage.FloorAt(cage.Min))} đến {M2(cage.FloorAt(cage.Max))} m "
                        + "(thêm đốt thân thì lồng chạy cao thêm)"
                        + (cage.Door != null ? ", có cửa lồng." : ", chưa có cửa lồng.")
                        + " Lồng tới điểm: bấm mặt sàn tầng trong vùng 3D, mặt sàn lồng lên đúng cao độ đó.";
                // The depth clause is added only when MaxDepth is above 0.05 m.
                if (a.IsCrane)
                    return $"Mũi móc với tới bán kính {M2(a.GroundMin)} đến {M2(a.GroundMax)} m tính từ trục mâm (vành xanh trong vùng 3D), "
                        + $"cao nhất {M2(a.MaxHeight)} m so với mặt đất dưới cẩu"
                        + (a.MaxDepth.GetValueOrDefault() > 0.05 ? ", hạ sâu " + M2(a.MaxDepth) + " m dưới mặt đất." : ".")
                        + " Móc hạ không tới chỗ cần: nới Min của móc (mm, số âm) trong thư viện Anim.";
                var text = $"Mũi gầu chạm mặt đất dưới máy trong vành {M2(a.GroundMin)} đến {M2(a.GroundMax)} m tính từ tâm mâm (vành xanh trong vùng 3D); "
                    + $"xa nhất {M2(a.MaxReach)} m, đào sâu nhất {M2(a.MaxDepth)} m, với cao nhất {M2(a.MaxHeight)} m so với mặt đất dưới máy.";
                if (ArmLimitWarn(a))
                    text += " Gầu gần như không xuống dưới mặt đất được: mở nút Anim, chọn thiết bị, nới giới hạn của cần và tay gầu theo máy thật.";
                return text;
            }
        }

        /// <summary>
        /// Warns for non-crane arms whose maximum depth is under 0.5 m. A null depth counts as 0,
        /// so it also warns.
        /// </summary>
        public static bool ArmLimitWarn(AnimArmInfo a) =>
            a?.Ok == true && !a.IsCrane && a.MaxDepth.GetValueOrDefault() < 0.5;

        public bool ShowReach
        {
            get => _showReach;
            set => SetProperty(ref _showReach, value);
        }
        private bool _showReach = true;

        public IReadOnlyList<AnimChoice> CarrierChoices => _carrierChoices;

        /// <summary>Có đối tượng khác (không phải cấu kiện) để gắn vào.</summary>
        public bool CanAddAttach => _selectedObject != null &&
            Objects.Any(o => o != _selectedObject && !o.IsElem);

        /// <summary>
        /// The panel also shows when the selected object is the only one left but still has spans,
        /// so those spans stay editable.
        /// </summary>
        public bool ShowAttach => _selectedObject != null && (Objects.Count > 1 || _selectedObject.Obj.HasAttach);

        public bool HasSelectedAttach => _selectedAttach != null;

        public AnimAttachRow SelectedAttach
        {
            get => _selectedAttach;
            set { if (SetProperty(ref _selectedAttach, value)) OnPropertyChanged(nameof(HasSelectedAttach)); }
        }

        public string AttachHint
        {
            get
            {
                var o = _selectedObject;
                if (o == null) return "";
                if (!o.Obj.HasAttach)
                    return "Chưa gắn vào thiết bị nào. Cẩu: chọn cẩu, bấm Chu trình cẩu... (tự dựng gắp, thả). Hoặc bấm Gắp ở giây này rồi sửa trong bảng.";
                // One clause per span. The carrier's name is looked up in Objects, and the raw id
                // is used if the carrier is gone. A null T1 reads as never released.
                return string.Join("; ", o.Obj.Attach.Select(x =>
                    "gắn vào \"" + (Objects.FirstOrDefault(r => r.Id == x.To)?.Name ?? x.To) + "\" từ giây " +
                    x.T0.ToString("0.##", Vn) + (x.T1 != null ? ", thả ở giây " + x.T1.Value.ToString("0.##", Vn) : ", không thả")))
                    + ". Trong lúc gắn, vật đi theo móc (treo) hoặc theo bộ phận mang; thả rồi nằm lại chỗ thả.";
            }
        }

        /// <summary>Dựng lại bảng đối tượng neo khi đổi đối tượng chọn.</summary>
        private void RebuildAttachRows()
        {
            // The selected span's model object is remembered by reference, so the same span can be
            // reselected after the rows are recreated.
            var keep = _selectedAttach?.A;
            AttachRows.Clear();
            var o = _selectedObject;
            var choices = new List<AnimChoice>();
            if (o != null)
            {
                // Carriers exclude the object itself and element objects.
                foreach (var x in Objects)
                    if (x != o && !x.IsElem) choices.Add(new AnimChoice(x.Id, x.Name));
                // Targets no longer in the scene get a suffixed choice, so the row's carrier still
                // has a matching entry.
                if (o.Obj.Attach != null)
                    foreach (var a in o.Obj.Attach)
                        if (!choices.Any(c => c.Code == a.To)) choices.Add(new AnimChoice(a.To, a.To + " (không còn trong cảnh)"));
            }
            _carrierChoices = choices;
            OnPropertyChanged(nameof(CarrierChoices));
            if (o?.Obj.Attach != null)
                foreach (var a in o.Obj.Attach) AttachRows.Add(new AnimAttachRow(this, o, a));
            // The field is cleared so the setter below compares against null. The explicit raises
            // after it cover the case where no row is found.
            _selectedAttach = null;
            // Falls back to the last span when the remembered one is gone.
            SelectedAttach = AttachRows.FirstOrDefault(r => r.A == keep) ?? AttachRows.LastOrDefault();
            OnPropertyChanged(nameof(SelectedAttach));
            OnPropertyChanged(nameof(HasSelectedAttach));
            OnPropertyChanged(nameof(ShowAttach));
            OnPropertyChanged(nameof(CanAddAttach));
            OnPropertyChanged(nameof(AttachHint));
        }

        /// <summary>Thêm đoạn gắn tại giây hiện tại: ưu tiên gắn vào cẩu (theo móc), không có thì gắn cứng.</summary>
        public AnimAttachRow AddAttach()
        {
            var row = _selectedObject;
            if (row == null || !CanAddAttach) return null;
            // A crane rig is preferred as carrier, otherwise the first non-element object. First()
            // cannot fail here because CanAddAttach has just confirmed that such an object exists.
            var to = Objects.FirstOrDefault(o => o != row && o.IsCraneRig) ??
                     Objects.First(o => o != row && !o.IsElem);
            // The span starts at the current time rounded to 0.01 s and runs 10 s, cut at
            // Duration. Example: time 3.456 with Duration 20 gives 3.46 to 13.46. Time 15 with
            // Duration 15 gives t1 = t0, so T1 becomes null and the span never releases.
            var t0 = Math.Round(_time, 2);
            var t1 = Math.Round(Math.Min(Duration, t0 + 10), 2);
            var a = new AnimAttach { To = to.Id, T0 = t0, T1 = t1 > t0 ? t1 : null, Mode = to.IsCraneRig ? "move" : "rigid" };
            (row.Obj.Attach ??= new()).Add(a);
            row.Obj.Normalize();
            MarkDirty(true);
            RebuildAttachRows();
            // Normalize runs first. If it dropped the new span, no row matches and the result is
            // null.
            SelectedAttach = AttachRows.FirstOrDefault(r => r.A == a);
            return _selectedAttach;
        }

        public void RemoveSelectedAttach()
        {
            var row = _selectedObject;
            var ar = _selectedAttach;
            if (row == null || ar == null || row.Obj.Attach == null) return;
            // The index is remembered so the neighbouring row can be selected after the rebuild.
            var pos = AttachRows.IndexOf(ar);
            row.Obj.Attach.Remove(ar.A);
            // An emptied list becomes null, the same state as an object that never had spans.
            if (row.Obj.Attach.Count == 0) row.Obj.Attach = null;
            MarkDirty(true);
            RebuildAttachRows();
            // The old index is clamped. Removing the last of three rows (index 2) selects the new
            // last row at index 1.
            SelectedAttach = AttachRows.Count == 0 ? null : AttachRows[Math.Clamp(pos, 0, AttachRows.Count - 1)];
        }

        internal void OnAttachEdited(AnimAttachRow ar)
        {
            // Runs after a row edits its span: it normalizes the owning object, refreshes the
            // hint, and records undo with a timeline rebuild.
            ar.Owner.Obj.Normalize();
            OnPropertyChanged(nameof(AttachHint));
            MarkDirty(true);
        }

        /// <summary>Chu trình cẩu: gắn vật vào cẩu đang chọn từ lúc gắp đến lúc thả, rồi chèn các khung khớp của cẩu.</summary>
        public int InsertLift(AnimLiftParams p, IReadOnlyList<(double T, Dictionary<string, double> J)> keys) =>
            InsertLift(p, keys, null);
        public int InsertLift(AnimLiftParams p, IReadOnlyList<(double T, Dictionary<string, double> J)> keys,
            IReadOnlyList<AnimKeyTarget> tgts)
        {
            var row = _selectedObject;
            // The load is looked up in the document by p.Load, not among the rows.
            var load = _selectedScene?.Doc.Objects.FirstOrDefault(o => o.Id == p.Load);
            // Returns 0 when nothing is selected, the load is missing, the load is the crane
            // itself, or there are no keys.
            if (row == null || load == null || load == row.Obj || keys == null || keys.Count == 0) return 0;

            var t0 = p.TGrab;
            var t1 = p.TRelease;
            // bỏ các đoạn gắn bắt đầu trong khoảng gắp-thả, cắt đoạn đang gắn lúc gắp
            var send = load.Attach ??= new();
            // The 0.005 margin matches rounding to 0.01 s. With t0 = 5 and t1 = 15, a span
            // starting at 4.996 is removed, but one starting at 14.996 is kept.
            send.RemoveAll(a => a.T0 >= t0 - 0.005 && a.T0 < t1 - 0.005);
            // A span still open at t0 is cut to end there. A null T1 counts as open forever.
            foreach (var a in send) if (a.T0 < t0 && (a.T1 ?? double.PositiveInfinity) > t0) a.T1 = t0;
            send.Add(new AnimAttach { To = row.Id, T0 = t0, T1 = t1, Mode = "move" });
            if (load.IsElem)
            {
                // cấu kiện bị xoay: giữ hướng lúc gắp, lúc thả quay về hướng gốc
                var p0 = AnimEval.Evaluate(load, t0);
                // Placement yaw plus the evaluated added yaw is the element's net turn. Example:
                // Yaw 30 and Move[3] 15 sum to 45, which is above 0.05. The release key then gets
                // -30, bringing the sum back to 0.
                if (Math.Abs(load.Yaw + p0.Move[3]) > 0.05)
                {
                    UpsertMove(load, t0, p0.Show, new[] { p0.Move[0], p0.Move[1], p0.Move[2], p0.Move[3] });
                    UpsertMove(load, t1, true, new[] { p0.Move[0], p0.Move[1], p0.Move[2], Math.Round(-load.Yaw, 1) });
                }
            }
            load.Normalize();

            // The load's attach changes above are not marked dirty on their own. InsertArmKeys
            // calls MarkDirty, because keys is non-empty and a row is selected, so the lift is
            // recorded in that single undo snapshot.
            var n = InsertArmKeys(p.Start, keys, tgts);
            RebuildAttachRows();
            return n;
        }
        private string _armFor;
        private string _hoistCage;

        public bool CanLift => IsCrane;

        /// <summary>Thông số cần của đối tượng đang chọn, null nếu chưa đo cho đối tượng này.</summary>
        public AnimArmInfo Arm => _arm != null && _armFor == _selectedObject?.Id ? _arm : null;
        private AnimArmInfo _arm;

        public void ApplyArmPose(IReadOnlyDictionary<string, double> j, bool capture) =>
            ApplyArmPose(j, capture, null);

        /// <summary>Đưa số khớp vào bảng tư thế; capture thì ghi khung luôn, kèm điểm đích nếu có.</summary>
        public void ApplyArmPose(IReadOnlyDictionary<string, double> j, bool capture, AnimKeyTarget tgt)
        {
            if (_selectedObject == null || j == null) return;
            // While Loading is set, MarkDirty returns early, so row updates here add no undo
            // entries.
            Loading = true;
            try
            {
                // Only joint rows with finite values are set, converted into table units by
                // dividing by Factor. For example, v = 2 with Factor 0.5 shows 4.
                foreach (var row in PoseRows)
                    if (row.IsJoint && j.TryGetValue(row.Key, out var v) && double.IsFinite(v))
                        row.SetSilently(Math.Round(v / row.Factor, 6));
            }
            finally { Loading = false; }
            CameraRowActive = false;
            if (capture)
            {
                CaptureKey();
                if (tgt != null && AnimEval.KeyAt(_selectedObject.Obj, Math.Round(_time, 2)) is { } key)
                {
                    key.Tgt = tgt;
                    MarkDirty(false);
                }
            }
            else { PoseDirty = true; LivePoseChanged?.Invoke(); }
        }

        /// <summary>Chèn chuỗi khung khớp từ t0: khung đầu giữ tư thế hiện có, các khớp đó trong khoảng bị thay.</summary>
        public int InsertArmKeys(double t0, IReadOnlyList<(double T, Dictionary<string, double> J)> list) =>
            InsertArmKeys(t0, list, null);
        public int InsertArmKeys(double t0, IReadOnlyList<(double T, Dictionary<string, double> J)> list,
            IReadOnlyList<AnimKeyTarget> tgts)
        {
            var row = _selectedObject;
            if (row == null || list == null || list.Count == 0) return 0;
            var obj = row.Obj;
            // t0 is clamped to non-negative and rounded to 0.01 s.
            t0 = Math.Round(Math.Max(0, t0), 2);
            // Only joints named in some entry of the list are replaced. Other joints in the
            // affected keys keep their values.
            var wanted = new HashSet<string>(list.SelectMany(x => x.J.Keys));
            var tEnd = Math.Round(list.Max(x => x.T), 2);
            // The pose at t0 is evaluated before later keys are cleared, so the first inserted key
            // holds the joint values as they were. Joints missing from the pose use DefaultJoint.
            var pose = AnimEval.Evaluate(obj, t0);
            var vals = new Dictionary<string, double>();
            foreach (var id in wanted)
                vals[id] = pose.J.TryGetValue(id, out var v) ? v : DefaultJoint(row, id);

            // Keys in (t0, tEnd] lose the replaced joints and their target. A key at t0, within
            // 0.005, is left untouched here.
            foreach (var k in obj.Keys)
                if (k.J != null && k.T > t0 + 0.005 && k.T <= tEnd + 0.005)
                {
                    foreach (var id in wanted) k.J.Remove(id);
                    k.Tgt = null;
                }
            // Keys left with no show, move, joints or extra data are removed.
            obj.Keys.RemoveAll(k => k.T > t0 + 0.005 && k.T <= tEnd + 0.005
                && k.Show == null && k.Move == null && (k.J == null || k.J.Count == 0) && k.Extra == null);

            UpsertJoints(obj, t0, vals);
            for (int i = 0; i < list.Count; i++)
            {
                UpsertJoints(obj, list[i].T, list[i].J);
                // Targets pair with list entries by index. Missing or null entries leave a key
                // without a target.
                if (tgts is { } tl && i < tl.Count && tl[i] is { } tg && AnimEval.KeyAt(obj, Math.Round(list[i].T, 2)) is { } key)
                    key.Tgt = tg;
            }
            obj.Normalize();
            // Duration grows to the next whole second. For example, tEnd 21.3 makes it 22, which
            // the setter then clamps to at most 3600.
            if (tEnd > Duration) Duration = Math.Ceiling(tEnd);
            MarkDirty(true);
            RefreshPose();
            // The count includes the key written at t0.
            return list.Count + 1;
        }

        private static void UpsertMove(AnimSceneObject obj, double t, bool show, double[] move)
        {
            var key = AnimEval.KeyAt(obj, t);
            if (key == null)
            {
                // A new key gets an empty joint map, and Show and Move are then overwritten.
                key = new AnimKey { T = t, J = new Dictionary<string, double>() };
                obj.Keys.Add(key);
            }
            key.Show = show;
            key.Move = move;
        }

        private static void UpsertJoints(AnimSceneObject obj, double t, IReadOnlyDictionary<string, double> j)
        {
            // New keys get the inOutSine ease. Existing joints not named in j are kept, and
            // non-finite values are skipped.
            t = Math.Round(t, 2);
            var key = AnimEval.KeyAt(obj, t);
            if (key == null)
            {
                key = new AnimKey { T = t, Ease = "inOutSine" };
                obj.Keys.Add(key);
            }
            key.J ??= new Dictionary<string, double>();
            foreach (var (id, v) in j)
                if (double.IsFinite(v)) key.J[id] = v;
        }

        /// <summary>Gốc máy có dời hoặc quay trong khoảng (<paramref name="t0"/>, <paramref name="t1"/>) không.</summary>
        public bool BaseMovesDuring(double t0, double t1)
        {
            var o = _selectedObject?.Obj;
            if (o == null) return false;
            // A follow span counts when it overlaps (t0, t1) by more than 0.01 s at both ends and
            // covers a non-zero path fraction. Example: a span from 5 to 10 tested against (9.995,
            // 20) fails, because 10 is not greater than 10.005.
            if (o.HasFollow && o.Follow.Any(f => f.T1 > t0 + 0.01 && f.T0 < t1 - 0.01 && Math.Abs(f.U1 - f.U0) > 1e-6)) return true;
            // For an object on a path, keys' Move values are ignored, so if no span moves it, the
            // base is still.
            if (o.HasFollow) return false;
            // Each key in (t0, t1] carrying a Move is compared with the pose at t0. It counts as
            // moving when the summed position change exceeds 0.05 or the yaw differs by more than
            // 0.5. A missing yaw is read as 0.
            var p0 = AnimEval.Evaluate(o, t0).Move;
            foreach (var k in o.Keys.Where(k => k.T > t0 && k.T <= t1 && k.Move != null))
                if (Math.Abs(k.Move[0] - p0[0]) + Math.Abs(k.Move[1] - p0[1]) + Math.Abs(k.Move[2] - p0[2]) > 0.05 ||
                    Math.Abs((k.Move.Length > 3 ? k.Move[3] : 0) - p0[3]) > .5) return true;
            return false;
        }

        private double[] PointOn(string pathId, double u)
        {
            // Returns the point at fraction u of the polyline's length. It returns null for a
            // missing or empty path, and gives the end points for u at or beyond 0 or 1.
            var path = _selectedScene?.Doc.PathById(pathId);
            if (path == null || path.Pts.Count == 0) return null;
            if (path.Pts.Count == 1 || u <= 0) return path.Pts[0];
            if (u >= 1) return path.Pts[^1];
            var total = path.PolylineLength();
            var goal = u * total;
            var acc = 0.0;
            for (int i = 1; i < path.Pts.Count; i++)
            {
                var a = path.Pts[i - 1];
                var b = path.Pts[i];
                var len = Math.Sqrt((b[0] - a[0]) * (b[0] - a[0]) + (b[1] - a[1]) * (b[1] - a[1]) + (b[2] - a[2]) * (b[2] - a[2]));
                // Zero-length segments are skipped. Example: points (0,0,0), (3,0,0), (3,4,0) give
                // a total of 7. With u = 0.5 the goal is 3.5, so k = 0.125 on the second segment,
                // giving (3, 0.5, 0).
                if (acc + len >= goal && len > 1e-9)
                {
                    var k = (goal - acc) / len;
                    return new[] { a[0] + (b[0] - a[0]) * k, a[1] + (b[1] - a[1]) * k, a[2] + (b[2] - a[2]) * k };
                }
                acc += len;
            }
            return path.Pts[^1];
        }

        /// <summary>
        /// A null point gives 0, so a missing path never reports a gap.
        /// </summary>
        private static double PointDistance(double[] a, double[] b) =>
            a == null || b == null ? 0 : Math.Sqrt((b[0] - a[0]) * (b[0] - a[0]) + (b[1] - a[1]) * (b[1] - a[1]) + (b[2] - a[2]) * (b[2] - a[2]));

        private void RebuildFollowRows()
        {
            // The same reselection pattern as RebuildAttachRows: the span is kept by reference,
            // with the last row as fallback.
            var keep = _selectedFollow?.F;
            FollowRows.Clear();
            var o = _selectedObject;
            if (o?.Obj.Follow != null)
                foreach (var f in o.Obj.Follow) FollowRows.Add(new AnimFollowRow(this, o, f));
            _selectedFollow = null;
            SelectedFollow = FollowRows.FirstOrDefault(r => r.F == keep) ?? FollowRows.LastOrDefault();
            OnPropertyChanged(nameof(SelectedFollow));
            OnPropertyChanged(nameof(ShowFollow));
            OnPropertyChanged(nameof(CanFollow));
            OnPropertyChanged(nameof(FollowHint));
        }

        public AnimFollowRow AddFollow()
        {
            var o = _selectedObject;
            // Needs a free, non-site object and at least one path.
            if (o == null || !CanFollow || Paths.Count == 0) return null;
            var segs = o.Obj.Follow ??= new List<AnimFollow>();
            var last = segs.Count > 0 ? segs[^1] : null;
            // Path order is: the selected path, then the last segment's path, then the first path.
            var pth = _selectedPath?.Id ?? last?.Path ?? Paths[0].Id;
            var f = new AnimFollow { Path = pth };
            if (last != null)
            {
                // A new segment starts 1 s after the previous one ends.
                f.T0 = Math.Round(last.T1 + 1, 2);
                if (last.Path == pth)
                {
                    f.U0 = last.U1;
                    // On the same path the new segment continues from where the last stopped.
                    // Examples: 0 to 0.6 gives 1 (onward); 1 to 0.4 gives 0 (still backward); 0 to
                    // 1 gives 0 (return); 1 to 0 gives 1 (return).
                    f.U1 = last.U1 < 0.999 && (last.U1 <= 0.001 || last.U1 >= last.U0) ? 1 : 0;
                    f.Reverse = last.Reverse;
                }
                else
                {
                    // On another path the segment starts at whichever end lies nearer the last
                    // segment's end point, and runs to the other end. A tie starts at 0.
                    var at = PointOn(last.Path, last.U1);
                    var dA = PointDistance(at, PointOn(pth, 0));
                    var dB = PointDistance(at, PointOn(pth, 1));
                    f.U0 = dB < dA ? 1 : 0;
                    f.U1 = 1 - f.U0;
                }
            }
            else
            {
                // The first segment starts at the current time, but no later than Duration minus 2
                // and not below 0. Example: Duration 20 with time 19 starts at 18.
                f.T0 = Math.Round(Math.Min(_time, Math.Max(0, Duration - 2)), 2);
                f.U0 = 0;
                f.U1 = 1;
            }
            var len = Math.Abs(f.U1 - f.U0) * PathLength(pth);
            // Duration is the path length divided by the constant, rounded up, and at least 2 s.
            // Example: a length of 10 gives 4.5, rounded up to 5, so T1 = T0 + 5.
            f.T1 = Math.Round(f.T0 + Math.Max(2, Math.Ceiling(len / 2.2222222222222223)), 2);
            segs.Add(f);
            o.Obj.Normalize();
            // Normalize may drop or replace the new segment. In that case the rows are refreshed
            // and null is returned.
            if (o.Obj.Follow == null || !o.Obj.Follow.Contains(f)) { o.RaiseFollow(); RebuildFollowRows(); return null; }
            var first = o.Obj.Follow.Count == 1;
            if (f.T1 > Duration) Duration = Math.Ceiling(f.T1);
            o.RaiseFollow();
            RebuildFollowRows();
            SelectedFollow = FollowRows.FirstOrDefault(r => r.F == f);
            // The first segment switches the pose table to joints only, because RebuildPoseRows
            // leaves out the move rows while HasFollow holds.
            if (first) RebuildPoseRows();
            foreach (var p in Paths) p.Raise();
            MarkDirty(true);
            OnPropertyChanged(nameof(PoseHint));
            return _selectedFollow;
        }

        public void RemoveSelectedFollow()
        {
            var o = _selectedObject;
            var fr = _selectedFollow;
            if (o == null || fr == null || o.Obj.Follow == null) return;
            // The same index-clamp reselection as RemoveSelectedAttach.
            var pos = FollowRows.IndexOf(fr);
            o.Obj.Follow.Remove(fr.F);
            var none = o.Obj.Follow.Count == 0;
            if (none) o.Obj.Follow = null;
            o.RaiseFollow();
            RebuildFollowRows();
            SelectedFollow = FollowRows.Count == 0 ? null : FollowRows[Math.Clamp(pos, 0, FollowRows.Count - 1)];
            if (none) RebuildPoseRows(); // hết chặng: bảng tư thế có lại các hàng dời, quay
            foreach (var p in Paths) p.Raise();
            MarkDirty(true);
            OnPropertyChanged(nameof(PoseHint));
        }

        internal void OnFollowEdited(AnimFollowRow fr)
        {
            // Runs after a row edits its segment. Path rows are re-raised because their use counts
            // come from the segments.
            fr.Owner.Obj.Normalize();
            foreach (var p in Paths) p.Raise();
            OnPropertyChanged(nameof(FollowHint));
            MarkDirty(true);
        }
    }
}
