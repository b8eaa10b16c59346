using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GalvoFen.ViewModels;

namespace GalvoFen.Anim4D;

public sealed record SiteTbCtx(string Title, string Code, string Stage, string Date, string Day, string SheetOf);

/// <summary>Hàng quãng đường – bảng đọc-là-sửa.</summary>
public sealed class SiteRoadRow : BaseViewModel
{
    private readonly SiteLayoutVM _owner;
    private SiteRoadQty? _qty;

    public SiteRoadRow(SiteLayoutVM owner, SiteRoad r)
    {
        _owner = owner;
        R = r;
    }

    public SiteRoad R { get; }

    /// <summary>Cột STT: id của đường.</summary>
    public string Id => R.Id;

    /// <summary>Đa giác nền của đường — lấy từ cache, không tự dựng lại.</summary>
    public SiteRoadBase Base => _owner.RoadBaseOf(R.Id) ?? SiteRoadBase.Estimate(R);

    /// <summary>
    /// Built lazily and kept until RaiseAll or RaiseQty clears it. It is passed the cached base,
    /// which may be null, while Base falls back to an estimate.
    /// </summary>
    public SiteRoadQty Qty => _qty ??= SiteRoadQty.Of(R, _owner.RoadBaseOf(R.Id));

    /// <summary>Đổi polyline/đa giác → tính lại các cột dẫn xuất.</summary>
    public void RaiseAll()
    {
        _qty = null;
        // An empty property name tells WPF that every binding on this row is stale, so all derived
        // columns re-read.
        OnPropertyChanged(string.Empty);
    }

    /// <summary>Đổi hệ số (bm, hao hụt…) → chỉ vật liệu đổi; hình không đổi.</summary>
    public void RaiseQty()
    {
        _qty = null;
        OnPropertyChanged(nameof(SubText));
    }

    /// <summary>
    /// Every setter goes through here. While the owner is loading, nothing is recorded or raised,
    /// so filling the grid never creates undo steps.
    /// </summary>
    private void Set(string prop, System.Action change)
    {
        if (_owner.Loading) return;
        // The key names the road and the property, so each undoable edit is tied to one field of
        // one road. The change and Normalize run inside the edit so the recorded state already
        // holds the normalized values.
        _owner.Edit("road:" + R.Id + ":" + prop, () =>
        {
            change();
            R.Normalize();
        });
        // This runs after the edit so the cached quantities are dropped and every column rebinds
        // to the changed road.
        RaiseAll();
        _owner.RaiseRoad();
    }

    public string Name
    {
        get => R.Name;
        set
        {
            value = (value ?? "").Trim();
            if (value.Length == 0 || value == R.Name) return;
            Set(nameof(Name), () => R.Name = value);
        }
    }

    /// <summary>Mã loại.</summary>
    public string Type
    {
        get => R.Type;
        set
        {
            if (string.IsNullOrEmpty(value)) return;
            var tk = SiteRoadTypes.Get(value);
            if (tk.Id == R.Type) return;
            // Every geometric value is reset from the type's defaults, and one-way picks W1 while
            // two-way picks W2.
            Set(nameof(Type), () =>
            {
                R.Type = tk.Id;
                R.OneWay = tk.OneWay;
                R.W = tk.OneWay ? tk.W1 : tk.W2;
                R.Lanes = tk.Lanes;
                R.WalkL = tk.Walk;
                R.WalkR = tk.Walk;
                R.R = tk.R;
                R.Rb = tk.Rb;
                // Loại mới ⇒ bỏ cơ cấu lớp và các thông số riêng của loại cũ.
                R.Layers = null;
                R.WalkT = null;
                R.JointS = null;
                R.MeshD = null;
                R.MeshA = null;
            });
        }
    }

    public double W
    {
        get => R.W;
        set
        {
            if (!double.IsFinite(value) || System.Math.Abs(value - R.W) < 1e-9) return;
            Set(nameof(W), () => R.W = value);
        }
    }

    /// <summary>Số lượng mục Loại — vẫn 2 (một chiều/hai chiều).</summary>
    public int WayIndex
    {
        get => R.OneWay ? 1 : 0;
        set
        {
            bool one = value == 1;
            if (one == R.OneWay) return;
            // Nhớ kiểu cũ để biết rộng còn ở giá trị mặc định hay đã tự
            // chỉnh — chỉ giá trị mặc định mới đổi theo.
            var twas = R.Kind;
            // The old type is captured before the edit so both defaults come from the same type.
            // Example: W1 = 3.5 and W2 = 7 with W = 7 on a two-way road; switching to one-way sets
            // W = 3.5. A hand-set W = 8 stays 8.
            Set(nameof(WayIndex), () =>
            {
                double wOld = R.OneWay ? twas.W1 : twas.W2;
                R.OneWay = one;
                // The tolerance keeps a width that only differs by rounding counted as the
                // default.
                if (System.Math.Abs(R.W - wOld) < 1e-6)   // còn ở mặc định ⇒ đổi theo mặc định mới
                    R.W = one ? twas.W1 : twas.W2;
            });
        }
    }

    /// <summary>Số làn (ô nhập được — loại người dùng tự tạo có thể cần số
    /// khác). Một chiều: tổng làn; hai chiều: làn mỗi chiều.</summary>
    public double Lanes
    {
        get => R.Lanes;
        set
        {
            if (!double.IsFinite(value)) return;
            // The grid may send a fractional value, which is rounded: 2.6 becomes 3 lanes. The
            // same-value check runs after rounding, so 3.2 on a 3-lane road records nothing.
            int v = (int)System.Math.Round(value);
            if (v == R.Lanes) return;
            Set(nameof(Lanes), () => R.Lanes = v);
        }
    }

    /// <summary>Nhãn cột Làn: một chiều = tổng làn, hai chiều = mỗi chiều.</summary>
    public string LanesLabel => R.OneWay ? "Số làn" : "Làn mỗi chiều";

    /// <summary>Dải bộ hành — hai hàng: Trái và Phải (phố có thể không có ở một bên).</summary>
    public double WalkL
    {
        get => R.WalkL;
        set
        {
            if (!double.IsFinite(value) || System.Math.Abs(value - R.WalkL) < 1e-9) return;
            Set(nameof(WalkL), () => R.WalkL = value);
        }
    }

    public double WalkR
    {
        get => R.WalkR;
        set
        {
            if (!double.IsFinite(value) || System.Math.Abs(value - R.WalkR) < 1e-9) return;
            Set(nameof(WalkR), () => R.WalkR = value);
        }
    }

    public string WalkLabel => R.Kind.WalkWord + " trái (m)";

    /// <summary>Bán kính bo góc điểm gãy, m (0 = góc vát cứng).</summary>
    public double RCurb
    {
        get => R.R;
        set
        {
            if (!double.IsFinite(value) || System.Math.Abs(value - R.R) < 1e-9) return;
            Set(nameof(RCurb), () => R.R = value);
        }
    }

    /// <summary>Bán kính cong mép — làn rẽ (0 = mép vát cứng).</summary>
    public double Rb
    {
        get => R.Rb;
        set
        {
            if (!double.IsFinite(value) || System.Math.Abs(value - R.Rb) < 1e-9) return;
            Set(nameof(Rb), () => R.Rb = value);
        }
    }

    /// <summary>Đường khép kín cần ≥ 3 điểm; ít hơn thì giữ giá trị cũ.</summary>
    public bool Closed
    {
        get => R.Closed;
        set
        {
            if (value == R.Closed) return;
            // With fewer than three points the request is refused, and raising Closed makes the
            // checkbox re-read the unchanged value.
            if (value && R.Pts.Count < 3) { OnPropertyChanged(nameof(Closed)); return; }
            Set(nameof(Closed), () => R.Closed = value);
        }
    }

    /// <summary>Đảo chiều: một chiều thì lật cờ quay ngược, hai chiều thì đảo
    /// thứ tự điểm và đổi dải bộ hành hai bên.</summary>
    public void Reverse()
    {
        if (R.OneWay) Set("rev", () => R.Rev = !R.Rev);
        else Set("reverse", () => { R.Pts.Reverse(); (R.WalkL, R.WalkR) = (R.WalkR, R.WalkL); });
    }

    /// <summary>0 = Thuận (theo chiều vẽ), 1 = Quay ngược. Hai chiều không dùng.</summary>
    public int FlowIndex
    {
        get => R.OneWay && R.Rev ? 1 : 0;
        set
        {
            // Two-way roads have no flow direction, and a negative index (such as a cleared combo)
            // is refused. The raise puts the displayed value back.
            if (!R.OneWay || value < 0) { OnPropertyChanged(nameof(FlowIndex)); return; }
            bool rv = value == 1;
            if (rv == R.Rev) return;
            Set(nameof(FlowIndex), () => R.Rev = rv);
        }
    }

    // --- Dải biển/mũi tên (đường một chiều) ---

    public bool IsOneWay => R.OneWay;
    public bool IsTwoWay => !R.OneWay;
    public bool CanDirArrows => R.CanDirArrows;
    public bool DirArrows
    {
        get => R.DirArrows;
        set
        {
            if (value == R.DirArrows) return;
            Set(nameof(DirArrows), () => R.DirArrows = value);
        }
    }

    /// <summary>Khe giữa hai mũi tên, m — giá trị thực.</summary>
    public double ArrowGap
    {
        get => R.ArrowGapEff;
        set
        {
            if (!double.IsFinite(value) || value < 0 || System.Math.Abs(value - R.ArrowGapEff) < 1e-9) return;
            Set(nameof(ArrowGap), () => R.ArrowGap = value);
        }
    }

    // --- Giải phân cách / cây xanh (tuyến chính) ---

    /// <summary>Đường có thể có giải phân cách hay không.</summary>
    public bool CanMedian => R.CanMedian;

    /// <summary>Đường có giải phân cách.</summary>
    public bool HasMedian => R.HasMedian;

    /// <summary>Giải phân cách là dải trồng cây.</summary>
    public bool IsPlanter => R.MedianEff == "planter";

    /// <summary>Hướng dẫn của loại giải phân cách đang chọn.</summary>
    public string MedHint => SiteMedians.Get(R.MedianEff)?.Hint ?? "";

    public string Median
    {
        get => R.MedianEff;
        set
        {
            if (string.IsNullOrEmpty(value) || SiteMedians.Get(value) == null || value == R.Median) return;
            // Đổi sang dải trồng cây mà chưa có loài ⇒ điền loài mặc định.
            string? tree = value == "planter" && R.TreeLib == null ? _owner.DefaultTreeLib() : R.TreeLib;
            // MedW is cleared so the width follows the effective value for the new median type.
            Set(nameof(Median), () => { R.Median = value; R.MedW = null; R.TreeLib = tree; });
        }
    }

    /// <summary>Rộng dải phân cách thực, m. Chỉ nhận khi đường có giải phân cách.</summary>
    public double MedW
    {
        get => R.MedWEff;
        set
        {
            // A width is only accepted while the road has a median, and it must be positive.
            if (!double.IsFinite(value) || value <= 0 || !R.HasMedian || System.Math.Abs(value - R.MedWEff) < 1e-9) return;
            Set(nameof(MedW), () => R.MedW = value);
        }
    }

    /// <summary>Loài cây.</summary>
    public string TreeLib
    {
        get => R.TreeLib;
        set
        {
            if (string.IsNullOrEmpty(value) || value == R.TreeLib) return;
            Set(nameof(TreeLib), () => R.TreeLib = value);
        }
    }

    /// <summary>Bước cây, m.</summary>
    public double TreeGap
    {
        get => R.TreeGapEff;
        set
        {
            if (!double.IsFinite(value) || value < 2 || System.Math.Abs(value - R.TreeGapEff) < 1e-9) return;
            Set(nameof(TreeGap), () => R.TreeGap = value);
        }
    }

    // --- Đèn đường (tuyến chính) ---

    /// <summary>Loài đèn — chuỗi rỗng = tắt (∅).</summary>
    public string LampLib
    {
        get => R.LampLib ?? "";
        set
        {
            if (value == null) return;
            // An empty string is stored as null, which means no lamps. The getter maps null back
            // to an empty string for the grid.
            string? v = value.Length == 0 ? null : value;
            if (v == R.LampLib) return;
            Set(nameof(LampLib), () => R.LampLib = v);
        }
    }

    /// <summary>Khoảng giữa hai chiếc đèn, m.</summary>
    public double LampGap
    {
        get => R.LampGapEff;
        set
        {
            if (!double.IsFinite(value) || value < 5 || System.Math.Abs(value - R.LampGapEff) < 1e-9) return;
            Set(nameof(LampGap), () => R.LampGap = value);
        }
    }

    /// <summary>Góc xoay đèn, độ.</summary>
    public double LampYaw
    {
        get => R.LampYawEff;
        set
        {
            if (!double.IsFinite(value) || System.Math.Abs(value - R.LampYawEff) < 1e-9) return;
            Set(nameof(LampYaw), () => R.LampYaw = value);
        }
    }

    /// <summary>Các vị trí quay đầu — "24; 36", rỗng = tắt. Tự sắp xếp tăng
    /// và bỏ trùng.</summary>
    public string UturnText
    {
        get => R.Uturns == null ? "" : string.Join("; ", R.Uturns.Select(x => x.ToString("0.##", SiteRoadTypes.Vn)));
        set
        {
            var vals = new List<double>();
            // Both ';' and whitespace separate values, so "36; 24 24" and "36 24;24" give the same
            // list.
            foreach (string tok in (value ?? "").Split(new[] { ';', ' ', '\t' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                // '.' is turned into ',' before parsing with SiteRoadTypes.Vn, so a dot and a
                // comma are read the same way. Negative and non-finite values are dropped.
                if (double.TryParse(tok.Replace('.', ','), NumberStyles.Float, SiteRoadTypes.Vn, out double x)
                    && double.IsFinite(x) && x >= 0) vals.Add(x);
            }
            var old = R.Uturns ?? new List<double>();
            // Duplicates are removed and values sorted: "36; 24 24" becomes 24, 36.
            var nl = vals.Distinct().OrderBy(x => x).ToList();
            // An unchanged list records no edit, but the text is re-raised so the cell shows the
            // normalized form.
            if (nl.SequenceEqual(old)) { OnPropertyChanged(nameof(UturnText)); return; }
            // An empty list is stored as null, which turns U-turns off.
            Set(nameof(UturnText), () => R.Uturns = nl.Count == 0 ? null : nl);
        }
    }

    /// <summary>Chiều dài giải mở rộng, m.</summary>
    public double UturnL
    {
        get => R.UturnLEff;
        set
        {
            if (!double.IsFinite(value) || value < 4 || System.Math.Abs(value - R.UturnLEff) < 1e-9) return;
            Set(nameof(UturnL), () => R.UturnL = value);
        }
    }

    /// <summary>Loại vạch phân dòng.</summary>
    public int CenterIndex
    {
        // Any value other than solid, double or none, including null, shows as index 0.
        get => R.Center switch { "solid" => 1, "double" => 2, "none" => 3, _ => 0 };   // còn lại = Đứt
        set
        {
            string v = value switch { 1 => "solid", 2 => "double", 3 => "none", _ => "dash" };
            if (v == R.Center) return;
            Set(nameof(CenterIndex), () => R.Center = v);
        }
    }

    // --- Dải vạch phân chia ---

    /// <summary>Vạch kẻ phân làn.</summary>
    public bool LaneMarks
    {
        get => R.LaneMarks;
        set { if (value != R.LaneMarks) Set(nameof(LaneMarks), () => R.LaneMarks = value); }
    }

    /// <summary>Vạch đường viền.</summary>
    public bool EdgeMarks
    {
        get => R.EdgeMarks;
        set { if (value != R.EdgeMarks) Set(nameof(EdgeMarks), () => R.EdgeMarks = value); }
    }

    /// <summary>Vạch dừng.</summary>
    public bool Stop
    {
        get => R.Stop;
        set { if (value != R.Stop) Set(nameof(Stop), () => R.Stop = value); }
    }

    /// <summary>Mũi tên dẫn hướng trên mặt đường.</summary>
    public bool Arrows
    {
        get => R.Arrows;
        set { if (value != R.Arrows) Set(nameof(Arrows), () => R.Arrows = value); }
    }

    /// <summary>Vạch sang đường.</summary>
    public bool Zebra
    {
        get => R.Zebra;
        set { if (value != R.Zebra) Set(nameof(Zebra), () => R.Zebra = value); }
    }

    // --- Móng, khe dãn, lưới thép (giá trị thực) ---

    /// <summary>Bề dày lớp của dải bộ hành, m.</summary>
    public double WalkT
    {
        get => R.WalkTEff;
        set
        {
            if (!double.IsFinite(value) || value < 0 || System.Math.Abs(value - R.WalkTEff) < 1e-9) return;
            Set(nameof(WalkT), () => R.WalkT = value);
        }
    }

    /// <summary>Bề rộng khe dãn, m.</summary>
    public double JointS
    {
        get => R.JointSEff;
        set
        {
            if (!double.IsFinite(value) || value < 0 || System.Math.Abs(value - R.JointSEff) < 1e-9) return;
            Set(nameof(JointS), () => R.JointS = value);
        }
    }

    /// <summary>Lưới cốt thép gia cố (số nguyên, làm tròn).</summary>
    public double MeshD
    {
        get => R.MeshDEff;
        set
        {
            if (!double.IsFinite(value) || value < 0) return;
            // Rounded before comparing, so a value that rounds to the current count records no
            // edit.
            int v = (int)System.Math.Round(value);
            if (v == R.MeshDEff) return;
            Set(nameof(MeshD), () => R.MeshD = v);
        }
    }

    /// <summary>Diện tích một mắt lưới, m².</summary>
    public double MeshA
    {
        get => R.MeshAEff;
        set
        {
            if (!double.IsFinite(value) || value <= 0 || System.Math.Abs(value - R.MeshAEff) < 1e-9) return;
            Set(nameof(MeshA), () => R.MeshA = value);
        }
    }

    public bool Hidden   // ẩn đường
    {
        get => R.Hidden;
        set
        {
            if (value == R.Hidden) return;
            Set(nameof(Hidden), () => R.Hidden = value);
        }
    }

    // --- Thời gian tồn tại (theo ngày) ---

    public System.DateTime? FromDate
    {
        get => R.FromDate;
        set
        {
            // Only the date part is compared and stored, so a changed time of day on the same day
            // is not an edit.
            var d = value?.Date;          // ô khi trống gửi null trước khi setter đụng tới
            if (d == R.FromDate) return;
            Set(nameof(FromDate), () => R.FromDate = value?.Date);
        }
    }

    public System.DateTime? ToDate
    {
        get => R.ToDate;
        set
        {
            var d = value?.Date;
            if (d == R.ToDate) return;
            Set(nameof(ToDate), () => R.ToDate = value?.Date);
        }
    }

    /// <summary>Ghi chú tuỳ ý.</summary>
    public string Note
    {
        get => R.Note ?? "";
        set
        {
            value = (value ?? "").Trim();
            if (value == (R.Note ?? "")) return;
            Set(nameof(Note), () => R.Note = value.Length == 0 ? null : value);
        }
    }

    /// <summary>Cột "Loại": nhãn ngắn của loại đường.</summary>
    public string TypeName => R.Label;

    /// <summary>Dòng phụ của ô STT: dài tim và diện tích mặt đường.</summary>
    public string SubText
    {
        get
        {
            var bq = Base;
            string s = $"dài tim {SiteLayoutVM.F1(bq.Len)} m, mặt đường {SiteLayoutVM.F1(bq.Area)} m²";
            if (R.Closed) s += ", vòng kín";
            return s;
        }
    }

    /// <summary>Dòng trạng thái: Ẩn / Theo ngày.</summary>
    public string StateText
    {
        get
        {
            string s = R.Hidden ? "Ẩn" : "";
            if (R.FromDate != null || R.ToDate != null) s += (R.Hidden ? ", " : "") + "Theo ngày";
            return s;
        }
    }

    /// <summary>Mô tả thời gian hiện diện của đường.</summary>
    public string PresenceText => R.PresenceText;

    /// <summary>Mã loại qua dịch vụ định danh loại.</summary>
    public string TypeId
    {
        // This is read through the type service rather than from R.Type, so it can differ from
        // Type.
        get => GalvoFen.Types.TypeCore.CurrentTypeId(
            new GalvoFen.Types.SiteRoadHost(R), GalvoFen.Types.SiteFamilies.RoadFamily,
            GalvoFen.Types.TypeService.Instance.Of("road"));
        set
        {
            if (string.IsNullOrEmpty(value) || value == TypeId) return;
            // Assignment is left to the owner instead of going through Set.
            _owner.AssignRoadType(this, value);
        }
    }

    public void RaiseType() => OnPropertyChanged(nameof(TypeId));
}

/// <summary>Lựa chọn cho combo thư viện đường: Id = mã để lưu, Name = nhãn hiện.</summary>
public sealed record SiteLibPick(string Id, string Name);

/// <summary>Hàng cơ cấu lớp của đường — đọc-là-sửa tại chỗ.</summary>
public sealed class SiteRoadLayerRow : BaseViewModel
{
    private readonly SiteLayoutVM _owner;

    public SiteRoadLayerRow(SiteLayoutVM owner, SiteRoadRow road, int index)
    {
        _owner = owner;
        Road = road;
        Index = index;
    }

    public SiteRoadRow Road { get; }
    public int Index { get; }

    /// <summary>Giá trị hiện hành — đọc qua cơ cấu lớp thực.</summary>
    private SiteRoadLayer Cur
    {
        get
        {
            var list = Road.R.LayersEff;
            // An index beyond the effective list gives an empty layer, so a row left behind after
            // the list shrinks still binds.
            return Index < list.Count ? list[Index] : new SiteRoadLayer();
        }
    }

    public void Raise() => OnPropertyChanged(string.Empty);

    private void Set(string prop, System.Action<SiteRoadLayer> change)
    {
        if (_owner.Loading) return;
        _owner.Edit("roadlayer:" + Road.Id + ":" + Index + ":" + prop, () =>
        {
            // The road's own layer list is created first; until then only LayersEff holds values,
            // and Layers may be null.
            SiteLayoutVM.EnsureLayers(Road.R);
            // The index is checked again because the list created here may be shorter than this
            // row expects.
            if (Index < Road.R.Layers!.Count) change(Road.R.Layers[Index]);
            Road.R.Normalize();
        });
        // A layer change alters the road's quantities, so the road row refreshes as well as this
        // one.
        Road.RaiseAll();
        _owner.RaiseRoad();
    }

    /// <summary>
    /// Numbering starts at 1 for display, and InvariantCulture keeps it independent of the UI
    /// culture.
    /// </summary>
    public string No => (Index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);

    public string Name
    {
        get => Cur.Name;
        set
        {
            value = (value ?? "").Trim();
            if (value.Length == 0 || value == Cur.Name) return;
            Set(nameof(Name), l => l.Name = value);
        }
    }

    public double T
    {
        get => Cur.T;
        set
        {
            // Area layers have no thickness, so edits to T are ignored for them.
            if (Cur.IsArea || !double.IsFinite(value) || value < 0 || System.Math.Abs(value - Cur.T) < 1e-9) return;
            Set(nameof(T), l => l.T = value);
        }
    }

    public bool CanEditT => !Cur.IsArea;     // lớp tính theo diện tích không có chiều dày

    public int UnitIndex
    {
        get => Cur.IsArea ? 1 : 0;                               // 0 = khối (m³), 1 = tấm (m²)
        set
        {
            string u = value == 1 ? "m2" : "m3";
            if (u == Cur.Unit) return;
            Set(nameof(UnitIndex), l =>
            {
                l.Unit = u;
                // A layer switched to volume with no thickness would give zero volume, so it gets
                // 0.1 m.
                if (u == "m3" && l.T <= 0) l.T = 0.1;    // khối cần chiều dày
            });
        }
    }

    /// <summary>Cột Số lượng của hàng: khối = diện tích mặt đường × chiều
    /// dày, tấm = diện tích mặt đường; không tính hao hụt.</summary>
    public string QtyText
    {
        get
        {
            double a = Road.Base.Area;
            // Example: road area 120 m² and T = 0.15 m gives 18 m³. An area layer shows just the
            // 120 m².
            return !Cur.IsArea
                ? SiteLayoutVM.FQ(System.Math.Round(a * Cur.T, 3)) + " m³"
                : SiteLayoutVM.FQ(a) + " m²";
        }
    }
}
