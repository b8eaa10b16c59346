using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalvoFen.Anim4D
{
    /// <summary>
    /// Tham số của một vật dựng theo tham số (không có mô hình thư viện): chữ 3D, cổng, bảng LED,
    /// ảnh trên rào (nhóm quảng cáo) và người, camera, kim thu sét, tủ điện. Chỉ phần của Kind được giữ.
    /// </summary>
    public sealed class SiteParamDoc
    {
        public static readonly string[] AdKinds = { "text3d", "gate", "ledboard", "decor" };
        public static readonly string[] PpKinds = { "person", "camera", "rod", "elec" };

        public string Kind { get; set; } = "text3d";
        public string? TypeId { get; set; }
        public SiteTextParam? Text { get; set; }
        public SiteGateParam? Gate { get; set; }
        public SiteBoardParam? Board { get; set; }
        public SiteDecorParam? Decor { get; set; }
        public SiteElecParam? Elec { get; set; }
        public SitePersonParam? Person { get; set; }
        public SiteCameraParam? Camera { get; set; }
        public SiteRodParam? Rod { get; set; }

        [JsonIgnore]
        public string KindName => Kind switch
        {
            "gate" => "Cổng công trường",
            "ledboard" => "Bảng LED",
            "decor" => "Ảnh trên rào",
            "person" => "Người",
            "camera" => "Camera",
            "rod" => "Kim thu sét",
            "elec" => "Tủ điện",
            _ => "Chữ 3D",
        };

        private static readonly JsonSerializerOptions Opts = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };

        /// <summary>Mẫu mặc định của một loại.</summary>
        public static SiteParamDoc Default(string kind)
        {
            var p = new SiteParamDoc { Kind = kind };
            p.Normalize();
            return p;
        }

        public string ToJson() => JsonSerializer.Serialize(this, Opts);

        public SiteParamDoc Clone() => JsonSerializer.Deserialize<SiteParamDoc>(ToJson(), Opts) ?? new SiteParamDoc();

        /// <summary>Loại lạ về text3d; tạo phần tham số của loại nếu thiếu, bỏ phần của loại khác, chuẩn hoá.</summary>
        public void Normalize()
        {
            if (!AdKinds.Contains(Kind) && !PpKinds.Contains(Kind)) Kind = "text3d";
            if (string.IsNullOrWhiteSpace(TypeId)) TypeId = null;
            Text = Kind == "text3d" ? Text ?? new SiteTextParam() : null;
            Gate = Kind == "gate" ? Gate ?? new SiteGateParam() : null;
            Board = Kind == "ledboard" ? Board ?? new SiteBoardParam() : null;
            Decor = Kind == "decor" ? Decor ?? new SiteDecorParam() : null;
            Elec = Kind == "elec" ? Elec ?? new SiteElecParam() : null;
            Person = Kind == "person" ? Person ?? new SitePersonParam() : null;
            Camera = Kind == "camera" ? Camera ?? new SiteCameraParam() : null;
            Rod = Kind == "rod" ? Rod ?? new SiteRodParam() : null;
            Text?.Normalize(); Gate?.Normalize(); Board?.Normalize(); Decor?.Normalize();
            Elec?.Normalize(); Person?.Normalize(); Camera?.Normalize(); Rod?.Normalize();
        }

        internal static double Cl(double v, double lo, double hi, double def, int dec = 3) =>
            double.IsFinite(v) ? Math.Round(Math.Clamp(v, lo, hi), dec) : def;
        internal static string Pick(string? v, string[] ok, string def) => v != null && ok.Contains(v) ? v : def;
        internal static string Hex(string? v, string def) => SiteRouteBand.NormHex(v) ?? def;
    }

    /// <summary>Tủ / bảng điện công trường: loại, cách lắp, kích thước, công suất.</summary>
    public sealed class SiteElecParam
    {
        public static readonly string[] Types = { "main", "dist", "socket" };
        public static readonly string[] Mounts = { "pole", "hang", "floor" };

        public string Type { get; set; } = "dist";
        public string Mount { get; set; } = "pole";
        public double Kw { get; set; } = 50;
        public double W { get; set; } = 0.6;
        public double H { get; set; } = 0.8;
        public double D { get; set; } = 0.25;
        /// <summary>Cao đáy tủ so với mặt đất (m).</summary>
        public double Elev { get; set; } = 1.2;
        public string Model { get; set; } = "";
        public string Color { get; set; } = "#d7dbe0";
        /// <summary>Dây xuống từ đầu cột vào nóc tủ.</summary>
        public bool Drop { get; set; } = true;
        /// <summary>Cao đầu cột / điểm treo cáp (m).</summary>
        public double Top { get; set; } = 4.5;
        [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }

        public static string TypeName(string? t) => t switch
        {
            "main" => "Tủ điện tổng",
            "socket" => "Tủ ổ cắm",
            _ => "Tủ điện phân phối",
        };
        public static string MountName(string? m) => m switch
        {
            "hang" => "Treo lên cột, tường, hàng rào có sẵn",
            "floor" => "Đặt sàn trên bệ",
            _ => "Trên cột riêng",
        };

        /// <summary>Kích thước, công suất mặc định của một kiểu tủ.</summary>
        public void ApplyType(string? kind)
        {
            Type = SiteParamDoc.Pick(kind, Types, "dist");
            (W, H, D, Kw, Elev) = Type switch
            {
                "main" => (0.8, 1.2, 0.4, 250.0, 0.2),
                "socket" => (0.4, 0.5, 0.2, 10.0, 1.0),
                _ => (0.6, 0.8, 0.25, 50.0, 1.2),
            };
        }

        /// <summary>Tủ phân phối treo trên cột của tuyến điện cao h.</summary>
        public static SiteElecParam ForRoute(double h) => new() { Type = "dist", Mount = "hang", Drop = true, Top = double.IsFinite(h) ? h : 4.5 };

        public void Normalize()
        {
            Type = SiteParamDoc.Pick(Type, Types, "dist");
            Mount = SiteParamDoc.Pick(Mount, Mounts, "pole");
            Kw = SiteParamDoc.Cl(Kw, 0, 2000, 50, 2);
            W = SiteParamDoc.Cl(W, 0.2, 3, 0.6);
            H = SiteParamDoc.Cl(H, 0.2, 3, 0.8);
            D = SiteParamDoc.Cl(D, 0.1, 1.5, 0.25);
            Elev = Mount == "floor" ? SiteParamDoc.Cl(Elev, 0, 1, 0.2) : SiteParamDoc.Cl(Elev, 0, 6, 1.2);
            Top = SiteParamDoc.Cl(Top, 0, 20, 4.5);
            Model = (Model ?? "").Trim();
            Color = SiteParamDoc.Hex(Color, "#d7dbe0");
            if (Mount == "floor") Drop = false;
        }
    }

    /// <summary>Tuyến đi của người (diễn hoạt 4D): điểm, khép kín, tốc độ, quay lại ở cuối.</summary>
    public sealed class SiteWalkPath
    {
        public bool On { get; set; } = true;
        public List<double[]> Pts { get; set; } = new();
        public bool Closed { get; set; }
        /// <summary>m/giây.</summary>
        public double Speed { get; set; } = 1.2;
        public bool Back { get; set; }

        [JsonIgnore]
        public double Length
        {
            get
            {
                double len = 0;
                var pts = Closed && Pts.Count >= 3 ? Pts.Append(Pts[0]).ToList() : Pts;
                for (int i = 1; i < pts.Count; i++)
                    len += Math.Sqrt(Math.Pow(pts[i][0] - pts[i - 1][0], 2) + Math.Pow(pts[i][2] - pts[i - 1][2], 2));
                return Math.Round(len, 3);
            }
        }

        public void Normalize()
        {
            Pts = (Pts ?? new()).Where(p => p is { Length: >= 3 } && double.IsFinite(p[0]) && double.IsFinite(p[1]) && double.IsFinite(p[2]))
                                .Select(p => new[] { Math.Round(p[0], 3), Math.Round(p[1], 3), Math.Round(p[2], 3) }).ToList();
            if (Pts.Count < 3) Closed = false;
            if (Closed) Back = false;
            Speed = SiteParamDoc.Cl(Speed, 0.1, 10, 1.2, 2);
        }
    }

    /// <summary>Người trên công trường (một người hoặc tốp xếp hàng): vai trò, tư thế, màu trang phục.</summary>
    public sealed class SitePersonParam
    {
        public sealed record RoleDef(string Id, string Name, string Hat, string Shirt, string Vest);

        /// <summary>Vai trò với bộ màu đặt sẵn (mũ, áo, áo phản quang).</summary>
        public static readonly IReadOnlyList<RoleDef> Roles = new[]
        {
            new RoleDef("worker", "Công nhân", "#f9a825", "#1565c0", "#ff6f00"),
            new RoleDef("engineer", "Kỹ sư", "#ffffff", "#eceff1", "#ff6f00"),
            new RoleDef("safety", "Cán bộ an toàn", "#2e7d32", "#2e7d32", "#c6ff00"),
            new RoleDef("guard", "Bảo vệ", "#263238", "#37474f", "#c6ff00"),
            new RoleDef("visitor", "Khách", "#e53935", "#8d6e63", "#ff6f00"),
        };
        public static readonly string[] Poses = { "stand", "walk", "work", "point" };
        public static readonly string[] Heads = { "hat", "cap", "none" };

        public string Role { get; set; } = "worker";
        public double H { get; set; } = 1.68;
        public string Pose { get; set; } = "stand";
        public string Head { get; set; } = "hat";
        public string Sleeve { get; set; } = "long";
        public bool Vest { get; set; } = true;
        public string Skin { get; set; } = "#d7a27c";
        public int Rows { get; set; } = 1;
        public int Cols { get; set; } = 1;
        public double Gap { get; set; } = 1.2;
        public bool Vary { get; set; } = true;
        public string HatColor { get; set; } = "#f9a825";
        public string Shirt { get; set; } = "#1565c0";
        public string Pants { get; set; } = "#37474f";
        public string VestColor { get; set; } = "#ff6f00";
        public string StripeColor { get; set; } = "#e0e0e0";
        public string Boots { get; set; } = "#3e2723";
        public SiteWalkPath? WalkPath { get; set; }
        [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }

        [JsonIgnore] public int Count => Rows * Cols;
        [JsonIgnore] public string RoleName => Roles.FirstOrDefault(r => r.Id == Role)?.Name ?? Roles[0].Name;

        public static string PoseName(string? p) => p switch
        {
            "walk" => "đang đi",
            "work" => "đang làm việc",
            "point" => "chỉ tay",
            _ => "đứng",
        };
        public static string HeadName(string? h) => h switch
        {
            "cap" => "đội mũ lưỡi trai",
            "none" => "không đội mũ",
            _ => "đội mũ bảo hộ",
        };

        public void Normalize()
        {
            Role = Roles.Any(r => r.Id == Role) ? Role : "worker";
            Pose = SiteParamDoc.Pick(Pose, Poses, "stand");
            Head = SiteParamDoc.Pick(Head, Heads, "hat");
            Sleeve = Sleeve == "short" ? "short" : "long";
            H = SiteParamDoc.Cl(H, 1.2, 2.1, 1.68, 2);
            Rows = Math.Clamp(Rows, 1, 20);
            Cols = Math.Clamp(Cols, 1, 20);
            Gap = SiteParamDoc.Cl(Gap, 0.6, 10, 1.2, 2);
            Skin = SiteParamDoc.Hex(Skin, "#d7a27c");
            HatColor = SiteParamDoc.Hex(HatColor, "#f9a825");
            Shirt = SiteParamDoc.Hex(Shirt, "#1565c0");
            Pants = SiteParamDoc.Hex(Pants, "#37474f");
            VestColor = SiteParamDoc.Hex(VestColor, "#ff6f00");
            StripeColor = SiteParamDoc.Hex(StripeColor, "#e0e0e0");
            Boots = SiteParamDoc.Hex(Boots, "#3e2723");
            WalkPath?.Normalize();
            if (WalkPath is { Pts.Count: < 2 }) WalkPath = null;
        }
    }

    /// <summary>Camera giám sát: kiểu, độ phân giải, góc nhìn, tầm quan sát, cách lắp.</summary>
    public sealed class SiteCameraParam
    {
        public static readonly string[] Types = { "bullet", "dome", "ptz" };

        public string Type { get; set; } = "bullet";
        public double Mp { get; set; } = 4;
        /// <summary>Góc nhìn ngang (độ).</summary>
        public double Fov { get; set; } = 85;
        /// <summary>Tầm quan sát (m).</summary>
        public double Range { get; set; } = 30;
        public bool Ir { get; set; } = true;
        /// <summary>"pole" = cột riêng, "wall" = gắn tường, hàng rào.</summary>
        public string Mount { get; set; } = "pole";
        public double H { get; set; } = 4;
        /// <summary>Góc chúc xuống (độ).</summary>
        public double Tilt { get; set; } = 15;
        public string Model { get; set; } = "";
        public string Color { get; set; } = "#f5f5f5";
        public string PoleColor { get; set; } = "#9e9e9e";
        public bool Show3d { get; set; } = true;
        [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }

        [JsonIgnore] public bool IsPtz => Type == "ptz";
        /// <summary>Diện tích quan sát (m²): quạt góc Fov bán kính Range, PTZ quét tròn.</summary>
        [JsonIgnore] public double Area => Math.Round(Math.PI * Range * Range * (IsPtz ? 1 : Fov / 360.0), 1);
        /// <summary>Vùng sát chân không thấy (m): cạnh dưới của góc nhìn dọc (3/4 góc ngang) chạm đất.</summary>
        [JsonIgnore]
        public double Near
        {
            get
            {
                double lower = (Tilt + Fov * 0.75 / 2) * Math.PI / 180;
                return lower >= Math.PI / 2 ? 0 : Math.Round(H / Math.Tan(lower), 2);
            }
        }

        public static string TypeShort(string? t) => t switch { "dome" => "bán cầu", "ptz" => "PTZ", _ => "thân trụ" };
        public static string TypeName(string? t) => t switch { "dome" => "bán cầu (dome)", "ptz" => "xoay quét PTZ", _ => "thân trụ (bullet)" };

        public void Normalize()
        {
            Type = SiteParamDoc.Pick(Type, Types, "bullet");
            Mount = Mount == "wall" ? "wall" : "pole";
            Mp = SiteParamDoc.Cl(Mp, 0.3, 50, 4, 1);
            Fov = SiteParamDoc.Cl(Fov, 10, 180, 85, 1);
            Range = SiteParamDoc.Cl(Range, 2, 500, 30, 1);
            H = SiteParamDoc.Cl(H, 0.5, 30, 4, 2);
            Tilt = SiteParamDoc.Cl(Tilt, 0, 89, 15, 1);
            Model = (Model ?? "").Trim();
            Color = SiteParamDoc.Hex(Color, "#f5f5f5");
            PoleColor = SiteParamDoc.Hex(PoleColor, "#9e9e9e");
        }
    }

    /// <summary>
    /// Kim thu sét Franklin hoặc phát tia tiên đạo sớm (ESE). Bán kính bảo vệ theo NF C 17-102:
    /// Rp = √(h(2D − h) + ΔL(2D + ΔL)), ΔL = ΔT (µs) x 1 m/µs, h = đỉnh kim trên mặt cần bảo vệ.
    /// </summary>
    public sealed class SiteRodParam
    {
        public string Type { get; set; } = "ese";
        /// <summary>Cấp bảo vệ 1..4 (I..IV).</summary>
        public int Level { get; set; } = 3;
        public double H { get; set; } = 10;
        /// <summary>Cao mặt cần bảo vệ (m).</summary>
        public double Href { get; set; } = 5;
        /// <summary>ΔT của kim ESE (µs).</summary>
        public double Dt { get; set; } = 30;
        public bool Guy { get; set; } = true;
        public string Model { get; set; } = "";
        public string MastColor { get; set; } = "#b0bec5";
        [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }

        [JsonIgnore] public bool IsEse => Type == "ese";
        /// <summary>Bán kính quả cầu lăn D (m) theo cấp.</summary>
        [JsonIgnore] public double D => Level switch { 1 => 20, 2 => 30, 4 => 60, _ => 45 };
        [JsonIgnore] public double Hp => Math.Round(H - Href, 3);
        [JsonIgnore] public double DL => IsEse ? Dt : 0;
        [JsonIgnore]
        public double Rp
        {
            get
            {
                double h = Hp, d = D, dl = DL;
                if (h < 2) return 0;
                return Math.Round(Math.Sqrt(Math.Max(0, h * (2 * d - h) + dl * (2 * d + dl))), 2);
            }
        }

        public static string LevelName(int level) => level switch { 1 => "I", 2 => "II", 4 => "IV", _ => "III" };

        public void Normalize()
        {
            Type = Type == "franklin" ? "franklin" : "ese";
            Level = Math.Clamp(Level, 1, 4);
            H = SiteParamDoc.Cl(H, 1, 60, 10, 2);
            Href = SiteParamDoc.Cl(Href, 0, H, 0, 2);
            Dt = SiteParamDoc.Cl(Dt, 0, 60, 30, 0);
            Model = (Model ?? "").Trim();
            MastColor = SiteParamDoc.Hex(MastColor, "#b0bec5");
        }
    }
}
