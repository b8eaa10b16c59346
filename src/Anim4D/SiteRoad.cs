using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace GalvoFen.Anim4D
{
    /// <summary>
    /// Nét đường dọn mặt bằng: điểm để ở CAO ĐỘ (X/Y/Z giống các đối tượng tiến độ), tim trên mặt đất.
    /// Có lớp kết cấu (T theo thứ tự, lớp 'area' không tính vào bề dày).
    /// </summary>
    public sealed class SiteRoad
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Type { get; set; } = "exist"; // id loại nét (xem SiteRoadTypes)
        public List<double[]> Pts { get; set; } = new(); // [x,y,z] tim
        public double W { get; set; } = 7;
        public int Lanes { get; set; } = 1;
        public string TypeId { get; set; }
        public bool Closed { get; set; }          // khép kín: nối điểm cuối về điểm đầu
        public bool OneWay { get; set; }          // một chiều
        public double WalkL { get; set; }         // dải rộng (m) phía TRÁI hướng đi
        public double WalkR { get; set; }         // dải rộng (m) phía PHẢI
        public double R { get; set; } = 9;        // bán kính
        public double Rb { get; set; } = 15;      // bán kính mở rộng tại nút
        public string Center { get; set; } = "dash"; // none|dash|solid|double
        public bool LaneMarks { get; set; } = true;
        public bool EdgeMarks { get; set; }       // TÙY chọn: vạch mép mặt đường 2 bên
        public bool Stop { get; set; } = true;    // vạch dừng
        public bool Zebra { get; set; }           // TÙY chọn: VẠCH NGANG (zebra) qua lòng đường
        public bool Rev { get; set; }             // chỉ đường 1 chiều: mũi tên hướng ngược lại
        public bool DirArrows { get; set; }       // TÙY chọn (bê tông/đá): mũi tên sơn trên mặt đường, lặp theo nhịp
        public double? ArrowGap { get; set; }     // nhịp mũi tên (m)
        public double? MedW { get; set; }         // rộng dải phân cách giữa hai chiều (m), null = theo loại phân cách
        public string TreeLib { get; set; }       // cây trên dải phân cách (loại 'planter')
        public double? TreeGap { get; set; }      // nhịp cây dọc tim (m)
        public string LampLib { get; set; }       // đèn đường trên dải phân cách
        public double? LampGap { get; set; }      // nhịp đèn (m)
        public double? LampYaw { get; set; }      // hướng đèn (độ)
        public List<double> Uturns { get; set; }  // vị trí khoảng mở dải phân cách (m dọc tim)
        public double? UturnL { get; set; }       // dài khoảng mở (m)
        public List<SiteRoadLayer> Layers { get; set; } // null = theo loại
        public bool Arrows { get; set; } = true;  // mũi tên hướng đi

        // mặt lát
        public double? WalkT { get; set; }        // dày dải rộng (m); mặc định theo loại
        public double? JointS { get; set; }       // khe lát giữa các viên (mm); mặc định theo loại
        public int? MeshD { get; set; }           // số lần chia lưới; mặc định theo loại
        public double? MeshA { get; set; }        // cỡ viên lớn nhất (m); mặc định theo loại
        public string Median { get; set; } = "none"; // loại phân cách (SiteMedians)
        public string From { get; set; }          // yyyy-MM-dd, null = từ đầu
        public string To { get; set; }            // null = tới cuối
        public string FromRef { get; set; }
        public string ToRef { get; set; }
        public bool Hidden { get; set; }          // tạm tắt trong cảnh (file lưu vẫn giữ nét)
        public string Note { get; set; }

        // khóa lạ trong JSON được giữ nguyên khi lưu lại
        [JsonExtensionData]
        public Dictionary<string, JsonElement> Extra { get; set; }

        // ---- hiệu lực (chồng loại nét + mặc định) ----
        [JsonIgnore]
        public SiteRoadType Kind => SiteRoadTypes.Get(Type);
        /// <summary>Kết cấu kế thừa = clone loại.</summary>
        [JsonIgnore]
        public List<SiteRoadLayer> LayersEff => Layers ?? Kind.Layers.Select(l => l.Copy()).ToList();
        [JsonIgnore]
        public double WalkTEff => WalkT ?? Kind.WalkT;
        [JsonIgnore]
        public double JointSEff => JointS ?? Kind.JointS;  // khe lát (mm) — đặt riêng hoặc mặc định LOẠI
        [JsonIgnore]
        public int MeshDEff => MeshD ?? Kind.MeshD;
        [JsonIgnore]
        public double MeshAEff => MeshA ?? Kind.MeshA;
        [JsonIgnore]
        public double ArrowGapEff => ArrowGap ?? 20;
        /// <summary>Dải phân cách chỉ có giữa HAI CHIỀU (đường 1 chiều và đường đất thì không).</summary>
        [JsonIgnore]
        public bool CanMedian => !OneWay && Type != "dirt";
        [JsonIgnore]
        public string MedianEff => CanMedian && SiteMedians.Get(Median) != null ? Median : "none";
        [JsonIgnore]
        public bool HasMedian => MedianEff != "none";
        [JsonIgnore]
        public double MedWEff => HasMedian ? MedW ?? SiteMedians.Get(MedianEff).W : 0;
        [JsonIgnore]
        public double TreeGapEff => TreeGap ?? 6;
        [JsonIgnore]
        public double LampGapEff => LampGap ?? 30;
        [JsonIgnore]
        public double LampYawEff => LampYaw ?? 90;
        /// <summary>Mũi tên sơn chỉ có trên nền bê tông/đá.</summary>
        [JsonIgnore]
        public bool CanDirArrows => Type is "concrete" or "stone";
        /// <summary>Dày lớp kết cấu đầu tiên có bề dày (bỏ lớp area).</summary>
        [JsonIgnore]
        public double TopT => LayersEff.FirstOrDefault(l => !l.IsArea && l.T > 0)?.T ?? 0;
        [JsonIgnore]
        public double UturnLEff => UturnL ?? 15;

        /// <summary>Tổng dày các lớp kết cấu (bỏ lớp area).</summary>
        [JsonIgnore]
        public double TotalT => LayersEff.Where(l => !l.IsArea).Sum(l => l.T);
        [JsonIgnore]
        public DateTime? FromDate { get => SiteItem.ParseDate(From); set { From = value?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture); } }
        [JsonIgnore]
        public DateTime? ToDate { get => SiteItem.ParseDate(To); set { To = value?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture); } }

        // ---- khởi tạo / chuẩn hóa ----
        public static string NewId() => "rd_" + System.Guid.NewGuid().ToString("N").Substring(0, 10);

        public static SiteRoad Create(SiteRoadType k, string name, List<double[]> pts)
        {
            var r = new SiteRoad
            {
                Id = NewId(), Type = k.Id, Name = name, Pts = pts,
                OneWay = k.OneWay,
                W = k.OneWay ? k.W1 : k.W2,
                Lanes = k.Lanes, WalkL = k.Walk, WalkR = k.Walk, R = k.R, Rb = k.Rb
            };
            r.Normalize();
            return r;
        }

        /// <summary>Nhãn: tên loại, số chiều và bề rộng W.</summary>
        [JsonIgnore]
        public string Label => $"{Kind.Name}{(OneWay ? " 1 chiều" : " 2 chiều")} rộng {W.ToString("0.0#", SiteRoadTypes.Vn)} m";

        /// <summary>Chuẩn hóa dữ liệu: điểm không đủ 3 tọa độ hữu hạn bị bỏ, tọa độ làm tròn 3 số,
        /// kẹp bề rộng [0.6–60 m], tối đa 8 lớp, ngày hiệu lực theo thứ tự.</summary>
        public void Normalize()
        {
            Id = (Id ?? "").Trim();
            // The type is reset first because Kind, which every later default depends on, is
            // looked up from Type.
            Type = SiteRoadTypes.Get(Type).Id;   // loại lạ bỏ về [exist]
            var k = Kind;
            Name = string.IsNullOrWhiteSpace(Name) ? k.Name : Name.Trim();
            // A point is kept only if it has 3 finite coordinates. Extra coordinates are dropped,
            // and each kept point is a new array rounded to 3 decimals.
            Pts = (Pts ?? new()).Where(p => p != null && p.Length >= 3 && double.IsFinite(p[0]) && double.IsFinite(p[1]) && double.IsFinite(p[2]))
                                .Select(p => new[] { Math.Round(p[0], 3), Math.Round(p[1], 3), Math.Round(p[2], 3) }).ToList();
            // dưới 3 điểm thì không khép kín được
            if (Pts.Count < 3) Closed = false;
            // NaN or infinity would slip through Clamp, so it is replaced with the kind's width
            // first.
            if (!double.IsFinite(W)) W = OneWay ? k.W1 : k.W2;
            W = Math.Round(Math.Clamp(W, 0.6, 60), 3);
            Lanes = Math.Clamp(Lanes, 1, 6);
            // A non-finite value takes the fallback s without being clamped. A finite one is
            // clamped and rounded to 3 decimals.
            double Cl(double v, double lo, double hi, double s) => double.IsFinite(v) ? Math.Round(Math.Clamp(v, lo, hi), 3) : s;
            WalkL = Cl(WalkL, 0, 20, 0);
            WalkR = Cl(WalkR, 0, 20, 0);
            R = Cl(R, 0, 100, k.R);
            Rb = Cl(Rb, 0, 500, k.Rb);
            Center = Center is "solid" or "double" or "none" ? Center : "dash";
            if (Layers != null)
            {
                Layers.RemoveAll(l => l == null);
                // Layers past the eighth are cut off. Order matters because TopT takes the first
                // layer that has a thickness.
                if (Layers.Count > 8) Layers.RemoveRange(8, Layers.Count - 8);
                foreach (var l in Layers) l.Normalize();
                // An emptied list becomes null so the road goes back to inheriting the kind's
                // layers through LayersEff.
                if (Layers.Count == 0) Layers = null;
            }
            // ---- tham số tùy chọn: null hoặc không hợp lệ = kế thừa mặc định ----
            static double? Pos(double? v, double lo, double hi) => v is > 0 && double.IsFinite(v.Value) ? Math.Round(Math.Clamp(v.Value, lo, hi), 3) : null;
            // Zero is kept here, unlike Pos, which treats 0 as unset and returns null.
            WalkT = WalkT is { } wt && double.IsFinite(wt) ? Math.Round(Math.Clamp(wt, 0, 1), 3) : null;
            JointS = JointS is { } js && double.IsFinite(js) ? Math.Round(Math.Clamp(js, 0, 100), 3) : null;
            // A mesh division of 0 is a valid explicit value.
            MeshD = MeshD is { } md ? Math.Clamp(md, 0, 40) : null;
            MeshA = MeshA is { } ma && double.IsFinite(ma) && ma > 0 ? Math.Round(Math.Clamp(ma, 0.05, 1), 3) : null;
            // Paving parameters only apply to concrete kinds. For every other kind they are
            // cleared, so the Eff properties fall back to the kind defaults.
            if (!k.Concrete) { WalkT = JointS = null; MeshD = null; MeshA = null; }
            // Reverse only has meaning for one-way roads.
            if (!OneWay) Rev = false;
            ArrowGap = ArrowGap is { } ag && double.IsFinite(ag) ? Math.Round(Math.Clamp(ag, 0, 500), 3) : null;
            // Painted arrows and their gap exist only on concrete and stone.
            if (!CanDirArrows) { DirArrows = false; ArrowGap = null; }
            // An unknown median id falls back to "none". MedianEff still also checks CanMedian
            // when exporting.
            Median = SiteMedians.Get(Median)?.Id ?? "none";

            MedW = MedW is { } mw && double.IsFinite(mw) && mw > 0 ? Math.Round(Math.Clamp(mw, 0.3, 20), 3) : null;
            TreeGap = Pos(TreeGap, 2, 100);
            LampGap = Pos(LampGap, 5, 500);
            UturnL = Pos(UturnL, 4, 100);
            // The angle wraps into [0,360) for negative values too. -90 gives 270, and 450 gives
            // 90.
            LampYaw = LampYaw is { } ly && double.IsFinite(ly) ? Math.Round(((ly % 360) + 360) % 360, 2) : null;
            if (string.IsNullOrWhiteSpace(TreeLib)) TreeLib = null;
            if (string.IsNullOrWhiteSpace(LampLib)) LampLib = null;
            if (Uturns != null)
            {
                // bỏ giá trị âm, làm tròn, bỏ trùng, sắp xếp, tối đa 50
                Uturns = Uturns.Where(double.IsFinite).Where(x => x >= 0).Select(x => Math.Round(x, 2)).Distinct().OrderBy(x => x).Take(50).ToList();
                // Null means no openings, the same as an empty list in the viewer export.
                if (Uturns.Count == 0) Uturns = null;
            }
            // A kind without quantities never keeps its own layers. This runs after layer
            // normalization, so it also overrides layers that were just cleaned.
            if (!k.HasQty) Layers = null;
            // Parsing and then reformatting turns unparseable or odd-format dates into null and
            // leaves valid ones in invariant yyyy-MM-dd.
            var fd = FromDate; var td = ToDate;
            From = fd?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            To = td?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            // Reversed dates are swapped rather than rejected, so From <= To whenever both are
            // set.
            if (fd.HasValue && td.HasValue && td.Value < fd.Value) { From = To; To = fd.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture); }
            Note = string.IsNullOrWhiteSpace(Note) ? null : Note;
        }

        // ---- hình học ----
        /// <summary>Mảng điểm [x,y,z] gốc của nét.</summary>
        private JsonArray Vtx()
        {
            var a = new JsonArray();
            foreach (var p in Pts) a.Add(new JsonArray(p[0], p[1], p[2]));
            return a;
        }

        /// <summary>Sao chép thành nét MỚI (id sinh lại, tên và điểm mới).</summary>
        public SiteRoad CopyAs(string name, List<double[]> pts)
        {
            // sao chép toàn bộ qua JSON (cả Extra) rồi thay id/tên/điểm
            var json = JsonSerializer.Serialize(this, SiteLayoutDoc.JsonOpts);
            // The JSON round trip gives a deep copy, including Extra, with no shared lists or
            // layer objects.
            var r = JsonSerializer.Deserialize<SiteRoad>(json, SiteLayoutDoc.JsonOpts) ?? new SiteRoad();
            r.Id = NewId();
            r.Name = name;
            // The points are copied so the caller's arrays are never aliased.
            r.Pts = pts.Select(p => new[] { p[0], p[1], p[2] }).ToList();
            r.Normalize();
            return r;
        }

        public JsonObject ToViewerJson()
        {
            var k = Kind;
            var pts = new JsonArray();
            // A closed road is rewritten to start and end at the midpoint of its first segment.
            // The order is mid(P0,P1), P1..Pn-1, P0, mid, so the loop seam falls mid-segment
            // instead of on a corner vertex.
            if (Closed && Pts.Count >= 3)
            {
                var a = Pts[0]; var b = Pts[1];
                var mid = new[] { Math.Round((a[0] + b[0]) / 2, 3), Math.Round((a[1] + b[1]) / 2, 3), Math.Round((a[2] + b[2]) / 2, 3) };
                pts.Add(new JsonArray(mid[0], mid[1], mid[2]));
                for (int i = 1; i < Pts.Count; i++) pts.Add(new JsonArray(Pts[i][0], Pts[i][1], Pts[i][2]));
                pts.Add(new JsonArray(a[0], a[1], a[2]));
                pts.Add(new JsonArray(mid[0], mid[1], mid[2]));
            }
            else
            {
                foreach (var p in Pts) pts.Add(new JsonArray(p[0], p[1], p[2]));
            }
            var d = new JsonObject
            {
                ["id"] = Id, ["name"] = Name, ["type"] = Type, ["pts"] = pts,
                ["w"] = W, ["oneWay"] = OneWay, ["lanes"] = Lanes, ["walkL"] = WalkL, ["walkR"] = WalkR,
                ["R"] = R, ["rb"] = Rb, ["t"] = Math.Max(0.02, k.Id is "concrete" or "stone" ? TotalT : 0.03), ["walkT"] = k.Concrete ? WalkTEff : 0.0, ["hidden"] = Hidden, ["rev"] = OneWay && Rev, ["closed"] = Closed && Pts.Count >= 3, ["vtx"] = Vtx(),
                ["median"] = MedianEff, ["medW"] = MedWEff, ["treeLib"] = MedianEff == "planter" ? TreeLib : null, ["treeGap"] = TreeGapEff, ["lampLib"] = HasMedian ? LampLib : null, ["lampGap"] = LampGapEff, ["lampYaw"] = LampYawEff,
                ["uturns"] = HasMedian && Uturns != null ? new JsonArray(Uturns.Select(x => (JsonNode)JsonValue.Create(x)).ToArray()) : new JsonArray(),
                ["uturnL"] = UturnLEff,
                ["marks"] = new JsonObject { ["center"] = Center, ["lane"] = LaneMarks, ["edge"] = EdgeMarks, ["stop"] = Stop, ["arrows"] = Arrows, ["zebra"] = Zebra, ["dir"] = CanDirArrows && DirArrows, ["gap"] = ArrowGapEff }
            };

            // hiệu lực theo ngày (OA date); toDay = hết ngày To
            var fd = FromDate; var td = ToDate;
            if (fd.HasValue) d["fromDay"] = fd.Value.Date.ToOADate();
            // To is inclusive, so the viewer bound is midnight after it: To 2024-12-05 gives the
            // OA date of 2024-12-06, and the road stays drawn through all of the 5th.
            if (td.HasValue) d["toDay"] = td.Value.Date.AddDays(1).ToOADate();
            return d;
        }

        /// <summary>Mô tả hiệu lực theo ngày, ví dụ "Có mặt từ 01/12/2024".</summary>
        [JsonIgnore]
        public string PresenceText
        {
            get
            {
                string D(DateTime d) => d.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);
                var a = FromDate; var b = ToDate;
                if (!a.HasValue && !b.HasValue) return "Có mặt suốt tiến độ";
                if (a.HasValue && b.HasValue) return $"Có mặt {D(a.Value)} đến {D(b.Value)}";
                return a.HasValue ? $"Có mặt từ {D(a.Value)}" : $"Có mặt tới hết {D(b.Value)}";
            }
        }

        /// <summary>Dài nét trên mặt bằng (m, theo x/z), tính cả đoạn khép kín.</summary>
        [JsonIgnore]
        public double DrawnLen
        {
            get
            {
                double len = 0;
                // The closing segment back to Pts[0] counts only when there are at least 3 points,
                // the same rule Normalize and ToViewerJson use.
                var pts = (Closed && Pts.Count >= 3) ? Pts.Concat(new[] { Pts[0] }).ToList() : Pts;
                for (int i = 1; i < pts.Count; i++)
                    len += Math.Sqrt(Math.Pow(pts[i][0] - pts[i - 1][0], 2) + Math.Pow(pts[i][2] - pts[i - 1][2], 2));
                return Math.Round(len, 3);
            }
        }

        /// <summary>Lưới nét thẳng: nz+1 nét "ngang" và nx+1 nét "dọc", gốc o, trục dọc hướng về dir (mặt x/z),
        /// bước dx dọc trục và dz vuông góc; cao độ giữ theo o.</summary>
        public static List<(string Name, List<double[]> Pts)> Grid(double[] o, double[] dir, int nx, double dx, int nz, double dz)
        {
            // dir is a point and not a vector, so the axis is dir minus o in plan. If the two
            // points coincide, the axis is +x.
            var u = new[] { dir[0] - o[0], dir[2] - o[2] };
            var len = Math.Sqrt(u[0] * u[0] + u[1] * u[1]);
            u = len < 1e-6 ? new[] { 1.0, 0 } : new[] { u[0] / len, u[1] / len };
            // v is u turned 90° in plan. With u=(1,0), v=(0,1), so j steps along +z.
            var v = new[] { -u[1], u[0] };
            double[] P(int i, int j) => new[] { Math.Round(o[0] + u[0] * i * dx + v[0] * j * dz, 3), o[1], Math.Round(o[2] + u[1] * i * dx + v[1] * j * dz, 3) };
            var list = new List<(string, List<double[]>)>();
            // Each line has only its two end points. nx=2 and nz=1 give 2 cross lines and 3 long
            // lines.
            for (int j = 0; j <= nz; j++) list.Add(($"ngang {j + 1}", new List<double[]> { P(0, j), P(nx, j) }));
            for (int i = 0; i <= nx; i++) list.Add(($"dọc {i + 1}", new List<double[]> { P(i, 0), P(i, nz) }));
            return list;
        }
    }
}
