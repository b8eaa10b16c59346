using System.Collections.Generic;
using System.Linq;
using GalvoFen.ViewModels;

namespace GalvoFen.Anim4D
{
    /// <summary>Một dòng Đối tượng trong bảng Anim3D.</summary>
    public sealed class AnimObjectRow : BaseViewModel
    {
        private readonly AnimSceneVM _owner;

        public AnimSceneObject Obj { get; }

        /// <summary>Cấu hình của nó lấy từ libs (có thể null: bị xoá khỏi thư viện).</summary>
        public RigDocument Rig { get; }

        public AnimObjectRow(AnimSceneVM owner, AnimSceneObject obj)
        {
            _owner = owner;
            Obj = obj;
            // Rig can be null when the library entry is gone, and every member here checks for
            // that.
            Rig = AnimSceneStore.LoadRig(obj.Lib);
        }

        public string Id { get => Obj.Id; }
        public bool IsElem { get => Obj.IsElem; }

        /// <summary>Nguồn Anim3D đã bị xoá khỏi thư viện.</summary>
        public bool LibMissing { get => Rig == null && !IsElem; }

        /// <summary>Vị trí thiết kế của cấu kiện mô hình chính (null nếu không phải).</summary>
        public double[] Design => IsElem ? _owner.ElemDesign(Obj) : null;

        /// <summary>
        /// Design depends on the owner, so the owner calls this when it changes. CanPick depends on
        /// Design.
        /// </summary>
        internal void RaiseDesign()
        {
            OnPropertyChanged(nameof(Design));
            OnPropertyChanged(nameof(CanPick));
        }

        /// <summary>Cụm JSON (nhiều nguồn Anim3D ghép lại).</summary>
        public bool IsCluster { get => Rig?.Kind == "cluster"; }

        /// <summary>Kiểu cẩu (không áp dụng cho cụm): có cả bộ phận "xe_con" và "moc" là khe
        /// trượt, hoặc có một slide mang slide con không cùng phương trục.</summary>
        public bool IsCraneRig
        {
            get
            {
                // Clusters never count as cranes, even if their parts would match.
                if (Rig == null || Rig.Kind == "cluster") return false;
                var xcon = Rig.Parts.FirstOrDefault(p => p.Id == "xe_con");
                var moc = Rig.Parts.FirstOrDefault(p => p.Id == "moc");
                if (IsSlide(xcon) && IsSlide(moc)) return true;
                // The fallback catches rigs without the "xe_con"/"moc" names: any slide that has a
                // child slide on a non-parallel axis, such as a trolley carrying a hoist.
                return Rig.Parts.Any(p => IsSlide(p)
                    && Rig.Parts.Any(q => IsSlide(q) && q.Parent == p.Id && !SameDirection(p.Axis, q.Axis)));
            }
        }

        private static bool IsSlide(RigPart p) =>
            p != null && p.Joint == "slide" && p.Axis is { Length: 3 };

        private static bool SameDirection(double[] a, double[] b)
        {
            double na = System.Math.Sqrt(a[0] * a[0] + a[1] * a[1] + a[2] * a[2]);
            double nb = System.Math.Sqrt(b[0] * b[0] + b[1] * b[1] + b[2] * b[2]);
            // A zero-length axis never matches, so a slide whose child has a zero axis still
            // counts as a crane.
            if (na <= 0 || nb <= 0) return false;
            // The absolute cosine counts opposite directions as the same. For example, (1,0,0) and
            // (-1,0,0) give |cos|=1, which is over 0.9. Axes within about 25.8° of parallel are
            // treated as the same direction.
            return System.Math.Abs((a[0] * b[0] + a[1] * b[1] + a[2] * b[2]) / (na * nb)) > 0.9;
        }

        /// <summary>Thư viện hiển thị: vị trí / thiết bị nào.</summary>
        public string LibText {
            get {
                if (IsSite)
                {
                    var it = SiteRef;
                    return it == null
                        ? "Thiết bị mặt bằng đã bị xoá ở Site (" + Obj.Lib + ")"
                        : "Thiết bị mặt bằng: " + it.Name;
                }
                if (IsElem)
                    return $"Cấu kiện mô hình chính: {Obj.Elem.Count:N0} cấu kiện";
                if (Rig == null)
                    return "Không còn mục \"" + Obj.Lib + "\" trong thư viện Anim";
                string kind = IsCluster ? "Cụm chi tiết" : "Thiết bị";
                string name = string.IsNullOrWhiteSpace(Rig.Name) ? Obj.Lib : Rig.Name;
                return kind + ": " + name;
            }
        }

        public string Name
        {
            get => Obj.Name;
            set
            {
                string v = (value ?? "").Trim();
                // Empty or unchanged names still raise the change event, so the text box reverts
                // to the stored name. The owner is not notified in that case.
                if (v.Length == 0 || Obj.Name == v) { OnPropertyChanged(nameof(Name)); return; }
                Obj.Name = v;
                OnPropertyChanged(nameof(Name));
                _owner.OnObjectChanged(this, true);
            }
        }

        public static System.Collections.Generic.IReadOnlyList<AnimChoice> PlaceChoices { get; } = new[]
        {
            new AnimChoice("free",  "Đặt tự do (chọn điểm trên mô hình)"),
            new AnimChoice("model", "Theo toạ độ mô hình chính"),
        };

        /// <summary>Cách đặt đối tượng: tự do hay theo toạ độ mô hình chính. Đổi kiểu thì
        /// vị trí đặt lại về (0,0,0).</summary>
        public string Place
        {
            get => Obj.Place;
            set
            {
                if (value == null || Obj.Place == value) return;
                Obj.Place = value;
                // Free and model placement interpret Pos differently (origin versus extra offset),
                // so the old numbers would be meaningless and are reset to zero.
                Obj.Pos = new[] { 0d, 0d, 0d };
                OnPropertyChanged(nameof(X)); OnPropertyChanged(nameof(Y));
                OnPropertyChanged(nameof(Z)); OnPropertyChanged(nameof(Place));
                OnPropertyChanged(nameof(IsFree)); OnPropertyChanged(nameof(PosLabel));
                RaiseFollow();
                _owner.OnObjectChanged(this, false);
                // OnPlaceChanged runs after OnObjectChanged, so the owner sees the new Place and
                // zeroed Pos first.
                _owner.OnPlaceChanged(this);
            }
        }

        /// <summary>Đặt tự do: không theo toạ độ mô hình chính và không phải cấu kiện.</summary>
        public bool IsFree { get => Obj.Place != "model" && !IsElem; }

        /// <summary>Nhãn ba ô toạ độ: cấu kiện tính từ mô hình chính, site tính từ site.</summary>
        public string PosLabel =>
            IsSite ? "Theo Site (m)" : IsElem ? "Dời từ TK (m)" : IsFree ? "Vị trí gốc (m)" : "Dời thêm (m)";

        /// <summary>Khoá chọn cách đặt: chỉ thiết bị Anim3D (site đặt ở cửa sổ riêng, cấu kiện
        /// luôn theo mô hình chính).</summary>
        public bool CanChangePlace => !IsElem && !IsSite;

        /// <summary>Đối tượng site (id site:...).</summary>
        public bool IsSite => Obj.IsSite;

        /// <summary>Dòng site ở Site layout (null nếu không phải site hoặc đã bị xoá).</summary>
        public SiteItem SiteRef
        {
            get
            {
                if (!IsSite) return null;
                try
                {
                    // Any failure while reading the site layout service is treated as a deleted
                    // site item.
                    return System.Linq.Enumerable.FirstOrDefault(
                        SiteLayoutService.Instance.Doc.Items, i => i.Id == Obj.Site);
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>Diễn giải cách đặt: cấu kiện theo mô hình, site theo Site layout, Anim3D điểm đặt.</summary>
        public bool HasPlaceText => IsElem || IsSite;
        public string PlaceText =>
            IsSite ? (SiteRef == null
                        ? "Thiết bị đã bị xoá ở Site: dùng vị trí lưu lần cuối"
                        : "Theo Bố trí mặt bằng: " + SiteRef.Name + " (dời, xoay ở cửa sổ Site)")
            : IsElem ? "Từ vị trí thiết kế (cấu kiện mô hình chính)" : "";

        public string PlaceTip => IsSite
            ? "Thiết bị đặt ở cửa sổ Bố trí mặt bằng (nút Site): vị trí, góc, chiều cao thân, "
              + "chiều dài cần lấy theo ngày đang xem (ô Ngày Site). Trong cảnh chỉ ghi khung "
              + "các bộ phận chuyển động (mâm, xe con, móc, lồng, cửa)."
            : "Vị trí, dời, quay của cấu kiện tính từ đúng chỗ của nó trong mô hình chính "
              + "(0 = đúng chỗ thiết kế). Chọn điểm đặt để đưa ra bãi tập kết; "
              + "Chu trình cẩu đặt lại đúng chỗ thiết kế.";

        /// <summary>Site dời/xoay tiến trình: đẩy lại vị trí, góc, diễn giải.</summary>
        internal void RaiseSite()
        {
            // Called after a site move or turn changes the coordinates, the heading and both texts
            // shown.
            foreach (var n in new[] { nameof(X), nameof(Y), nameof(Z), nameof(Yaw), nameof(LibText), nameof(PlaceText) })
                OnPropertyChanged(n);
        }

        /// <summary>Toạ độ site tại ngày đang xem của scène (vị trí, góc quay), null nếu
        /// không phải site.</summary>
        private (double[] Pos, double Yaw)? SiteNow
        {
            get
            {
                var it = SiteRef;
                if (it == null) return null;
                var st = it.StateAt(_owner.SiteDay);
                // The site height offset Dz is added to the vertical component (index 1), so the
                // displayed Z includes it. For example, Pos[1]=10 with Dz=2.5 shows Z=12.5.
                return (new[] { st.Pos[0], st.Pos[1] + st.Dz, st.Pos[2] }, st.Yaw);
            }
        }

        // ------------------------------------------------------------ 4D lịch chạy
        /// <summary>Đã gắn lịch chạy.</summary>
        public bool HasFollow => Obj.HasFollow;

        /// <summary>Có thể chỉnh Toạ độ X/Y/Z trực tiếp: chưa gắn lịch và không phải site.
        /// Site chỉnh ở cửa sổ Site.</summary>
        public bool PosEditable => !Obj.HasFollow && !IsSite;

        /// <summary>Khoá Chọn điểm đặt: đối tượng tự do chưa gắn lịch, hoặc cấu kiện có
        /// vị trí thiết kế của mình.</summary>
        public bool CanPick => (IsFree || (IsElem && Design != null)) && !Obj.HasFollow && !IsSite;

        /// <summary>Hiện mục hiệu ứng cho cụm chi tiết, hoặc khi đã bật hiệu ứng.</summary>
        public bool ShowFx => IsCluster || HasFx;

        /// <summary>
        /// Called when the schedule link changes, which affects editability and picking.
        /// </summary>
        internal void RaiseFollow()
        {
            OnPropertyChanged(nameof(HasFollow));
            OnPropertyChanged(nameof(PosEditable));
            OnPropertyChanged(nameof(CanPick));
        }

        // Vị trí thiết bị (tâm), m. Site: số hiển thị là toạ độ tại ngày đang xem,
        // không sửa được ở đây.
        public double X
        {
            // Rounding to 3 decimals (mm) and then Nz keeps the cells stable. Site rows show the
            // position on the owner's SiteDay instead of the stored Pos.
            get => AnimSceneVM.Nz(System.Math.Round(SiteNow is { } s ? s.Pos[0] : Obj.Pos[0], 3));
            set { if (SetPos(value, null, null)) OnPropertyChanged(nameof(X)); }
        }
        public double Y
        {
            // Y shows the negated stored Pos[2] and Z shows stored Pos[1], so the table's Y/Z are
            // the viewer's -Z/Y. For example, a stored Pos of (1, 2, 3) shows as X=1, Y=-3, Z=2.
            // SetPos applies the inverse mapping.
            get => AnimSceneVM.Nz(System.Math.Round(-(SiteNow is { } s ? s.Pos[2] : Obj.Pos[2]), 3));
            set { if (SetPos(null, value, null)) OnPropertyChanged(nameof(Y)); }
        }
        public double Z
        {
            get => AnimSceneVM.Nz(System.Math.Round(SiteNow is { } s ? s.Pos[1] : Obj.Pos[1], 3));
            set { if (SetPos(null, null, value)) OnPropertyChanged(nameof(Z)); }
        }

        private bool SetPos(double? X, double? Y, double? Z)
        {
            if (IsSite) return false;
            var p = Obj.Pos;
            // The Z argument writes Pos[1] and the Y argument writes -Pos[2], which is the inverse
            // of the getters. Setting Y=5 stores Pos[2]=-5.
            double nx = X ?? p[0], ny = Z ?? p[1], nz = Y.HasValue ? -Y.Value : p[2];
            // Non-finite input and unchanged values are rejected, so the owner is not notified and
            // no change event is raised.
            if (!(double.IsFinite(nx) && double.IsFinite(ny) && double.IsFinite(nz)) ||
                (nx == p[0] && ny == p[1] && nz == p[2])) return false;
            Obj.Pos = new[] { nx, ny, nz };
            _owner.OnObjectChanged(this, false);
            return true;
        }

        /// <summary>Ghi vị trí chọn trong 3D viewer.
        /// Cấu kiện mô hình: lưu phần dời so với vị trí thiết kế (bỏ qua nếu chưa có vị trí thiết kế).
        /// Còn lại lưu thẳng toạ độ viewer.</summary>
        public void SetViewerPos(double[] p)
        {
            if (p is null || p.Length < 3) return;
            var d = IsElem ? Design : null;
            // An element with no design position cannot turn a picked point into an offset, so the
            // pick is ignored.
            if (IsElem && d is null) return;
            // Element rows store the offset from the design position and other rows store the
            // absolute viewer position. For example, design (10,0,5) with pick (12,1,5) stores
            // (2,1,0).
            Obj.Pos = d is null
                ? new[] { System.Math.Round(p[0], 3), System.Math.Round(p[1], 3),
                          System.Math.Round(p[2], 3) }
                : new[] { System.Math.Round(p[0] - d[0], 3), System.Math.Round(p[1] - d[1], 3),
                          System.Math.Round(p[2] - d[2], 3) };
            OnPropertyChanged(nameof(X)); OnPropertyChanged(nameof(Y)); OnPropertyChanged(nameof(Z));
            _owner.OnObjectChanged(this, false);
        }

        /// <summary>Góc quay quanh trục đứng, độ. Site: lấy theo Site layout, không sửa ở đây.</summary>
        public double Yaw
        {
            get => SiteNow is { } s ? s.Yaw : Obj.Yaw;
            set
            {
                // Site headings come from the site layout, so writes are ignored. Non-finite
                // values are also rejected.
                if (IsSite || !double.IsFinite(value)) return;
                if (Obj.Yaw == value) return;
                Obj.Yaw = value;
                OnPropertyChanged(nameof(Yaw));
                _owner.OnObjectChanged(this, false);
            }
        }

        // ------------------------------------------ Hiệu ứng xuất hiện cho chi tiết
        /// <summary>Kiểu hiệu ứng ("" = không; drop rơi từ trên xuống; slide trượt vào;
        /// fade hiện dần; scale phóng to dần).</summary>
        public string FxMode
        {
            get => Obj.Stagger?.Mode ?? "";
            set
            {
                value ??= "";
                if (FxMode == value) return;
                // An empty mode removes the whole Stagger object, so every other Fx field falls
                // back to its getter default.
                if (value == "") Obj.Stagger = null;
                else
                {
                    // The existing settings are reused when switching between effect modes, and
                    // defaults apply only the first time. For example, Duration 20 gives T1=16,
                    // and Duration 0.5 gives T1=1 through the Max floor.
                    var f = Obj.Stagger ?? new AnimFx
                    {
                        T0 = 0, T1 = System.Math.Max(1, System.Math.Round(_owner.Duration * 0.8, 1)),
                        Dur = 1.0, By = HasStepInfo() ? "step" : "h", Dist = 2.0, Ease = "outCubic",
                    };
                    f.Mode = value;
                    Obj.Stagger = f;
                }
                RaiseFx();
                _owner.OnObjectChanged(this, false);
            }
        }
        public bool HasFx => Obj.Stagger != null;

        /// <summary>Hiệu ứng đang là kiểu "trượt vào".</summary>
        public bool FxIsSlide => Obj.Stagger?.Mode == "slide";
        private bool HasStepInfo()
        {
            var r = Rig;
            return r != null && r.Parts.Any(p => !string.IsNullOrEmpty(p.Step) || p.Order.HasValue);
        }

        /// <summary>Sửa một trường hiệu ứng (bỏ qua nếu chưa bật hiệu ứng), lưu dự án.</summary>
        private void EditFx(System.Action<AnimFx> f)
        {
            var fx = Obj.Stagger;
            // Edits made while no effect is on are dropped, but the setters still raise the change
            // event so the control reverts to the default value.
            if (fx == null) return;
            f(fx);
            Obj.Stagger = fx;
            _owner.OnObjectChanged(this, false);
        }

        public double FxT0
        {
            get => Obj.Stagger?.T0 ?? 0;
            set { if (!double.IsFinite(value)) return; EditFx(f => f.T0 = System.Math.Max(0, value)); OnPropertyChanged(nameof(FxT0)); }
        }
        public double FxT1
        {
            get => Obj.Stagger?.T1 ?? 10;
            set { if (!double.IsFinite(value)) return; EditFx(f => f.T1 = System.Math.Max(0, value)); OnPropertyChanged(nameof(FxT1)); }
        }
        public double FxDur
        {
            get => Obj.Stagger?.Dur ?? 1;
            // The duration is floored at 0.05, never reaching zero. The times and distance are
            // floored at 0.
            set { if (!double.IsFinite(value)) return; EditFx(f => f.Dur = System.Math.Max(0.05, value)); OnPropertyChanged(nameof(FxDur)); }
        }
        public double FxDist
        {
            get => Obj.Stagger?.Dist ?? 2.0;
            set { if (!double.IsFinite(value)) return; EditFx(f => f.Dist = System.Math.Max(0, value)); OnPropertyChanged(nameof(FxDist)); }
        }
        public string FxBy
        {
            get => Obj.Stagger?.By ?? "step";
            set { if (value == null) return; EditFx(f => f.By = value); OnPropertyChanged(nameof(FxBy)); }
        }
        public string FxDir
        {
            get => Obj.Stagger?.Dir ?? "+x";
            set { if (value == null) return; EditFx(f => f.Dir = value); OnPropertyChanged(nameof(FxDir)); }
        }

        private void RaiseFx()
        {
            foreach (string n in new[]
            {
                nameof(FxMode), nameof(HasFx), nameof(FxIsSlide), nameof(FxT0), nameof(FxT1), nameof(FxDur),
                nameof(FxDist), nameof(FxBy), nameof(FxDir), nameof(ShowFx)
            })
                OnPropertyChanged(n);
        }

        /// <summary>Bộ phận chạy được từ Tiến trình: đường ray có chu vi, hoặc có trục với khớp
        /// quay / cần / trượt / bánh / xoay / thân / bánh lái / chiều cao. Bỏ "_than" (thân).</summary>
        public IEnumerable<RigPart> MovableParts()
        {
            if (Rig is null) yield break;
            foreach (var p in Rig.Parts)
                if (p.Id != "_than" && ((p.Joint == "track" && AnimPoseRow.TrackPerimeter(p) > 0)
                    || (p.Axis is { Length: 3 } && p.Joint is "rot" or "jib" or "slide" or "wheel"
                        or "spin" or "mast" or "steerWheel" or "height")))
                    yield return p;
        }

        /// <summary>Nhãn bộ phận để hiện: tên trong file thiết kế (cấu kiện nguồn) nếu có.</summary>
        public string DisplayPart(RigPart p)
            => p.Source == "element" && !string.IsNullOrWhiteSpace(p.Name) ? p.Name : p.Id;

        /// <summary>Bộ phận bánh: bánh / bánh lái có trục và bán kính, hoặc đường ray có chu vi.</summary>
        public static bool IsDrivePart(RigPart p) =>
            p.Joint is "wheel" or "steerWheel"
                ? p.Axis is { Length: 3 } && p.Radius is > 1e-3
                : p.Joint == "track" && AnimPoseRow.TrackPerimeter(p) > 0;

        /// <summary>Thiết bị (không phải site) có bộ phận bánh.</summary>
        public bool HasDriveParts => !IsSite && Rig is { } r && r.Parts.Any(IsDrivePart);

        /// <summary>true = bánh quay tự động theo quãng đường; false (mặc định) = thủ công.</summary>
        public bool DriveAuto
        {
            get => Obj.Drive == "auto";
            set
            {
                // Manual mode is stored as null instead of a value, and any value other than
                // "auto" reads as manual.
                var v = value ? "auto" : null;
                if (Obj.Drive == v) return;
                Obj.Drive = v;
                OnPropertyChanged(nameof(DriveAuto));
                _owner.OnDriveChanged(this);
            }
        }

        public static System.Collections.Generic.IReadOnlyList<AnimChoice> FxModeChoices { get; } = new[]
        {
            new AnimChoice("",      "Không"),
            new AnimChoice("drop",  "Rơi xuống vào vị trí"),
            new AnimChoice("slide", "Trượt vào vị trí"),
            new AnimChoice("fade",  "Hiện dần"),
            new AnimChoice("scale", "Phóng to dần"),
        };
        public static System.Collections.Generic.IReadOnlyList<AnimChoice> FxByChoices { get; } = new[]
        {
            new AnimChoice("step", "Theo BeltarixAnim_Step, Order"),
            new AnimChoice("x",    "Theo trục X"),
            new AnimChoice("y",    "Theo trục Y"),
            new AnimChoice("h",    "Theo cao độ (dưới lên)"),
        };
        public static System.Collections.Generic.IReadOnlyList<AnimChoice> FxDirChoices { get; } = new[]
        {
            new AnimChoice("+x", "Từ phía +X"),
            new AnimChoice("-x", "Từ phía -X"),
            new AnimChoice("+y", "Từ phía +Y"),
            new AnimChoice("-y", "Từ phía -Y"),
        };
    }
}
