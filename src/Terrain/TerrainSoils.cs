using System.Collections.Generic;
using System.Linq;

namespace GalvoFen.Terrain;

/// <summary>
/// Hằng số + danh mục của module địa hình – đào đắp.
/// </summary>
public static class TerrainSoils
{
	/// <summary>
	/// Larsen sheet key used when none is chosen; it must stay a key of Sheets.
	/// </summary>
	public const string SheetDefault = "SP-III";

	/// <summary>Loại đất – chọn nhanh.</summary>
	public static readonly Dictionary<string, string> Names = new()
	{
		["muon"] = "Đất mượn (đất đắp)", ["cat"] = "Đất cát, cát cuội ẩm", ["catpha"] = "Đất cát pha",
		["thit"] = "Đất thịt (sét pha)", ["set"] = "Đất sét", ["hoangtho"] = "Hoàng thổ khô",
	};

	/// <summary>Dạng tường đào.</summary>
	public static readonly Dictionary<string, string> Walls = new()
	{
		["auto"] = "Mái dốc theo TCVN 4447", ["slope"] = "Mái dốc nhập tay", ["vertical"] = "Thẳng đứng không chống",
		["larsen"] = "Cừ Larsen", ["diaphragm"] = "Tường vây", ["pilewall"] = "Tường cọc tròn bê tông",
	};

	/// <summary>Tường cọc tròn – loại cọc và cách bố trí.</summary>
	public static readonly Dictionary<string, string> PwKinds = new()
	{ ["spun"] = "Cọc bê tông ly tâm (đúc sẵn)", ["bored"] = "Cọc khoan nhồi mini" };
	/// <summary>
	/// Keys here feed BaseEdgeKind: "spaced" and "double" pick their own edge kinds, and any other
	/// layout falls back to pwContig.
	/// </summary>
	public static readonly Dictionary<string, string> PwLayouts = new()
	{ ["contig"] = "1 hàng liền kề", ["spaced"] = "1 hàng cách quãng, lưới thép vữa phun", ["double"] = "2 hàng so le" };

	/// <summary>Tường vây – thứ tự thi công panel và kiểu mối nối.</summary>
	public static readonly Dictionary<string, string> DwOrders =
		new() { ["alt"] = "Xen kẽ: panel mở trước, panel khoá sau", ["seq"] = "Nối tiếp 1, 2, 3...", ["custom"] = "Tự nhập thứ tự" };
	/// <summary>
	/// Keys are stored in the saved document; renaming one leaves older saved values matching no
	/// entry.
	/// </summary>
	public static readonly Dictionary<string, string> DwJoints =
		new() { ["cws"] = "Gioăng chặn nước CWS (khoá hình thang)", ["pipe"] = "Ống chặn đầu tròn (đầu bán nguyệt)", ["flat"] = "Đầu phẳng (không khoá)" };

	/// <summary>Kiểu tường bao ngoài hố.</summary>
	public static readonly Dictionary<string, string> EdgeWallKinds = new()
	{ ["larsen"] = "Cừ Larsen âm dương", ["larsenC"] = "Cừ Larsen tiếp xúc", ["pwContig"] = "Cọc tròn 1 hàng liền kề",
		["pwSpaced"] = "Cọc tròn 1 hàng cách quãng", ["pwDouble"] = "Cọc tròn 2 hàng so le" };
	/// <summary>Kiểu tường cho đường vẽ tường: các kiểu bao ngoài hố + tường vây.</summary>
	public static readonly Dictionary<string, string> WallKinds = new(EdgeWallKinds)
	{ ["dw"] = "Tường vây" };

	/// <summary>Loại cừ Larsen: mẫu + (rộng×cao×dày mm) + khối lượng lý thuyết kg/m.</summary>
	public static readonly Dictionary<string, string> Sheets = new()
	{
		["SP-II"] = "SP-II (400x100x10,5) 48 kg/m", ["SP-III"] = "SP-III (400x125x13) 60 kg/m",
		["SP-IIIA"] = "SP-IIIA (400x150x13,1) 58,4 kg/m", ["SP-IV"] = "SP-IV (400x170x15,5) 76,1 kg/m",
		["SP-VL"] = "SP-VL (500x200x24,3) 105 kg/m", ["SP-IIw"] = "SP-IIw (600x130x10,3) 61,8 kg/m",
		["SP-IIIw"] = "SP-IIIw (600x180x13,4) 81,6 kg/m", ["SP-IVw"] = "SP-IVw (600x210x18) 106 kg/m",
	};
	/// <summary>
	/// Index 0 is an empty grade so the list can offer "none" ahead of I–IV.
	/// </summary>
	public static readonly string[] Grades = { "", "I", "II", "III", "IV" };

	/// <summary>Loại khu vực.</summary>
	public static readonly Dictionary<string, string> AreaKinds = new()
	{ ["grade"] = "San nền", ["road"] = "Đường tạm", ["yard"] = "Bãi vật liệu", ["concrete"] = "Sân bê tông", ["gravel"] = "Đá, sỏi", ["grass"] = "Thảm cỏ" };

	/// <summary>Hệ số đầm của đất – 85/90/95/98 % như bảng dự toán.</summary>
	public static readonly Dictionary<double, double> FillCoef = new()
	{ [0.85] = 1.07, [0.9] = 1.10, [0.95] = 1.13, [0.98] = 1.16 };

	/// <summary>Màu khu vực; tự chọn theo thứ tự.</summary>
	private static readonly string[] Colors = { "#9a8c78", "#c09257", "#b8653a", "#d9c37f", "#8f9a6b", "#7d8fa3", "#a6786a", "#c7b299" };

	/// <summary>Kẹp giá trị vào [lo, hi]; null/không hữu hạn → null.</summary>
	public static double? Clamp(double? v, double lo, double hi) => v == null || !double.IsFinite(v.Value) ? null : System.Math.Max(lo, System.Math.Min(hi, v.Value));

	/// <summary>Nhóm cấp đất: cấp phụ (IIa, III-b...) gộp về cấp La Mã đứng đầu; không có thì giữ nguyên.</summary>
	public static string SoilGroup(string? grade)
	{
		var g = (grade ?? "").Trim();
		int n = 0;
		while (n < g.Length && (g[n] == 'I' || g[n] == 'V')) n++;
		return n > 0 ? g[..n] : g;
	}

	/// <summary>Chiều dày lớp mặc định (m) theo loại khu vực.</summary>
	public static double DefaultThick(string kind) => kind switch { "road" => 0.30, "yard" => 0.20, "concrete" => 0.15, "gravel" => 0.10, _ => 0 };

	/// <summary>Hệ số của độ chặt gần nhất trong bảng.</summary>
	public static double CoefOf(double k) => FillCoef[FillCoef.Keys.OrderBy(x => System.Math.Abs(x - k)).First()];

	/// <summary>Hệ số người dùng sửa tay – chỉ nhận trong khoảng thực tế 1–2.</summary>
	public static double? UserCoef(double? c) => c == null || !double.IsFinite(c.Value) || c.Value < 1 || c.Value > 2 ? null : c.Value;

	/// <summary>Màu mặc định: rải theo bảng trên.</summary>
	public static string DefaultColor(int i) => Colors[((i % Colors.Length) + Colors.Length) % Colors.Length];
	/// <summary>Chỉ nhận #RRGGBB.</summary>
	public static bool IsColor(string s) => s is { Length: 7 } && s[0] == '#' && System.Linq.Enumerable.All(System.Linq.Enumerable.Skip(s, 1), System.Uri.IsHexDigit);
	/// <summary>
	/// Ten hex chars of a GUID give 40 random bits; collisions are unlikely but nothing here checks
	/// for them.
	/// </summary>
	public static string NewPitId() => "pit_" + System.Guid.NewGuid().ToString("N")[..10];
	public static string NewAreaId() => "area_" + System.Guid.NewGuid().ToString("N")[..10];
	public static string NewHoleId() => "hole_" + System.Guid.NewGuid().ToString("N")[..10];

	/// <summary>
	/// Wall ids use their own "tw_" prefix so they never share a prefix with pit, area or hole ids.
	/// </summary>
	public static string NewWallId() => "tw_" + System.Guid.NewGuid().ToString("N")[..10];
	/// <summary>
	/// Blank or whitespace-only ids become null, so callers can use a null check for "no id".
	/// </summary>
	public static string? CleanId(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

	/// <summary>Kiểu tường bao ngoài hố tương ứng với tường của hố; kiểu khác → null.</summary>
	public static string? BaseEdgeKind(TerrainPit p) => p.Wall switch
	{
		"larsen" => p.SheetMode == "contact" ? "larsenC" : "larsen",
		"pilewall" => p.PwLayout == "spaced" ? "pwSpaced" : p.PwLayout == "double" ? "pwDouble" : "pwContig",
		_ => null,
	};

	/// <summary>Chỉ hố độc lập (không host, không phải kết cấu) có tường Larsen hoặc
	/// cọc tròn mới bao được ngoài hố.</summary>
	public static bool CanEdgeWalls(TerrainPit p) => p.Host == null && !p.IsStruct
		&& (p.Wall == "larsen" || p.Wall == "pilewall");
}
