/*
 * Builds the three retaining-wall families (sheet piles, diaphragm walls and pile walls) once,
 * during static initialization, and exposes them through SheetFamily, DwFamily, PwFamily and All.
 * Each Build method assembles a ParamDef list and derives its system TypeDefs by filling
 * type-level defaults through Vals and overriding one or two keys. It then returns a FamilyDef
 * whose AutoName, Summary and Info callbacks read a value dictionary through the D, S and B
 * helpers. Those helpers fall back to hard-coded defaults that match the ParamDef defaults, so a
 * value left at its default adds nothing to a wall or pile automatic name.
 */
using System.Globalization;
using GalvoFen.Terrain;

namespace GalvoFen.Types;

/// <summary>
/// Họ Tường chắn đất: cừ Larsen, tường vây và tường cọc.
/// </summary>
public static class RetainingFamilies
{
    /// <summary>
    /// Family ids. Sheet is also used as the key of the sheet-section parameter, so one string
    /// names both the family and its section choice.
    /// </summary>
    public const string Sheet = "sheet";
    public const string Dw = "dw";
    public const string Pw = "pw";

    /// <summary>Nhóm chung của các họ tường chắn trong hộp thoại Chọn loại.</summary>
    public const string GroupName = "Tường chắn đất";

    /// <summary>
    /// Culture used by F and Mm, so decimals print with the Vietnamese separator (F(2.85) gives
    /// "2,85").
    /// </summary>
    private static readonly CultureInfo Vn = CultureInfo.GetCultureInfo("vi-VN");

    /// <summary>Số gọn tới 3 chữ số thập phân.</summary>
    private static string F(double v) => Math.Round(v, 3).ToString("0.###", Vn);
    /// <summary>Mét ra mili, cho tên loại.</summary>
    private static string Mm(double m) => Math.Round(m * 1000).ToString("0", Vn);
    /// <summary>
    /// Returns the stored value only if the key exists and holds a boxed double; anything else
    /// gives def. A boxed int such as 2 also falls back to def, because `is double` does not match
    /// an int.
    /// </summary>
    private static double D(IReadOnlyDictionary<string, object> v, string k, double def)
        => v.TryGetValue(k, out var o) && o is double d ? d : def;
    /// <summary>
    /// Same fallback rule for strings: a missing key or a non-string value gives def.
    /// </summary>
    private static string S(IReadOnlyDictionary<string, object> v, string k, string def)
        => v.TryGetValue(k, out var o) && o is string s ? s : def;
    /// <summary>
    /// Same fallback rule for bools. The callers pass true for dwGuide and pwCap, so a missing flag
    /// counts as enabled.
    /// </summary>
    private static bool B(IReadOnlyDictionary<string, object> v, string k, bool def)
        => v.TryGetValue(k, out var o) && o is bool b ? b : def;

    /// <summary>Họ theo mã.</summary>
    public static FamilyDef? Get(string id) => TypeFamilies.Get(id);

    /// <summary>Giá trị ngầm của mọi thông số loại, rồi gán đè các giá trị truyền vào.</summary>
    private static Dictionary<string, object> Vals(IEnumerable<ParamDef> ps,
        params (string Key, object Val)[] set)
    {
        // Only IsType parameters enter the dictionary, each with its Def as stored. ToDictionary
        // throws on a duplicate Key among them, so type-level keys must be unique within a family.
        var d = ps.Where(p => p.IsType).ToDictionary(p => p.Key, p => p.Def,
            StringComparer.Ordinal);
        // Overrides are applied after the defaults and may add keys that are not type parameters.
        // Later pairs win over earlier ones for the same key.
        foreach (var (k, val) in set) d[k] = val;
        return d;
    }

    /// <summary>Tùy chọn hộp nhãn Dự toán của loại: để trống nghĩa theo lựa chọn chung.</summary>
    internal static IReadOnlyList<ParamOption> EstOpts(IEnumerable<TerrainEstChoice> cs)
        => new[] { new ParamOption("", "Theo hộp thoại Dự toán") }
            .Concat(cs.Select(c => new ParamOption(c.Key, c.Text))).ToList();

    // --- Cừ Larsen ----------------------------------------------------------

    private static FamilyDef BuildSheet()
    {
        // One choice option per entry of TerrainSoils.Sheets, using the entry key as the value and
        // the entry value as the visible text.
        var sheets = TerrainSoils.Sheets.Select(kv => new ParamOption(kv.Key, kv.Value)).ToList();
        var ps = new List<ParamDef>
        {
            new() { Key = Sheet, Name = "Tiết diện", Group = "Tiết diện", Kind = ParamKind.Choice,
                IsType = true, Def = "SP-III", Options = sheets,
                Tip = "Cừ thép chữ U theo JIS A 5523, A 5528: rộng x cao x dày (mm), trọng lượng 1 cây" },
            new() { Key = "sheetLen", Name = "Dài cây", Group = "Kích thước", Unit = "m", Min = 1, Max = 40, Auto = true,
                Tip = "Để trống: từ mặt đất tới đáy hố trừ phần ngàm" },
            new() { Key = "sheetUp", Name = "Đỉnh nhô khỏi mặt đất", Group = "Kích thước", Unit = "m", Min = 0, Max = 3, Def = 0d },
            new() { Key = "embed", Name = "Ngàm dưới đáy hố", Group = "Kích thước", Unit = "m", Min = 0, Max = 40, Auto = true, Tip = "Để trống: 3 m" },
            new() { Key = "sheetMode", Name = "Cách đóng", Group = "Thi công", Kind = ParamKind.Choice, Def = "",
                Options =
                [
                    new("", "Âm dương (khoá ngàm)"),
                    new("contact", "Tiếp xúc"),
                ] },
            new() { Key = "sheetBack", Name = "Lưng cây khi đóng tiếp xúc", Group = "Thi công", Kind = ParamKind.Choice, Def = "",
                Options =
                [
                    new("", "Quay ra ngoài"),
                    new("in", "Quay vào hố"),
                ] },
            new() { Key = "sheetLod", Name = "Mức chi tiết", Group = "Hiển thị", Kind = ParamKind.Choice, Def = "",
                Options =
                [
                    new("", "Từng cây (LOD 350)"),
                    new("low", "Tấm phẳng"),
                ] },
            new() { Key = "estMethod", Name = "Ép, đóng, nhổ (dự toán)", Group = "Dự toán", Kind = ParamKind.Choice,
                IsType = true, TypeOnly = true, Def = "", Options = EstOpts(TerrainEstimate.SheetMethods),
                Tip = "Định mức ép, đóng, nhổ cừ của loại này khi lập dự toán. Để Theo hộp thoại Dự toán: theo lựa chọn chung" },
            new() { Key = "estMode", Name = "Cừ thuê hay mua (dự toán)", Group = "Dự toán", Kind = ParamKind.Choice,
                IsType = true, TypeOnly = true, Def = "", Options = EstOpts(TerrainEstimate.SheetModes),
                Tip = "Cừ thuê (nhổ, tính tiền thuê theo tháng) hay mua để lại. Để Theo hộp thoại Dự toán: theo lựa chọn chung" },
        };
        // One system type per Sheets key, with id "sys.sheet." plus the key and the section
        // parameter overridden to that key. DefaultTypeId below resolves only while Sheets
        // contains "SP-III".
        var types = TerrainSoils.Sheets.Keys.Select(k => new TypeDef
        {
            Id = "sys.sheet." + k, Family = Sheet, Name = k, IsSystem = true,
            Values = Vals(ps, (Sheet, k))
        }).ToList();
        // Summary shows the Sheets text for the chosen section, or an empty string when the key is
        // unknown. Info delegates to SheetInfo, which reads SheetSpecs.
        return new FamilyDef
        {
            Id = Sheet, Name = "Cừ Larsen", Group = GroupName, TypeLabel = "Loại cừ",
            Params = ps, SystemTypes = types, DefaultTypeId = "sys.sheet.SP-III",
            Preview = TypePreview.DrawSheet,
            AutoName = v => S(v, Sheet, "SP-III"),
            Summary = v => TerrainSoils.Sheets.TryGetValue(S(v, Sheet, "SP-III"), out var s) ? s : "",
            Info = v => SheetInfo(S(v, Sheet, "SP-III")),
        };
    }

    /// <summary>Tiết diện JIS A 5523, A 5528 của từng mã, cột thông tin theo loại.</summary>
    public static readonly IReadOnlyDictionary<string, (double W, double H, double Th,
        double Kgm, double Kgm2)> SheetSpecs =
        new Dictionary<string, (double, double, double, double, double)>(StringComparer.Ordinal)
        {
            // Columns follow the SheetInfo labels: width, height and thickness in mm, then kg per
            // metre of one pile and kg per m² of wall.
            ["SP-II"] = (400, 100, 10.5, 48.0, 120),
            ["SP-III"] = (400, 125, 13.0, 60.0, 150),
            ["SP-IIIA"] = (400, 150, 13.1, 58.4, 146),
            ["SP-IV"] = (400, 170, 15.5, 76.1, 190),
            ["SP-VL"] = (500, 200, 24.3, 105.0, 210),
            ["SP-IIw"] = (600, 130, 10.3, 61.8, 103),
            ["SP-IIIw"] = (600, 180, 13.4, 81.6, 136),
            ["SP-IVw"] = (600, 210, 18.0, 106.0, 177),
        };

    /// <summary>
    /// Yields nothing when the key is absent from SheetSpecs; otherwise it yields exactly four
    /// label and value rows.
    /// </summary>
    private static IEnumerable<(string, string)> SheetInfo(string key)
    {
        if (!SheetSpecs.TryGetValue(key, out var s)) yield break;
        // F drops trailing zeros, so the SP-III row reads "400 x 125 x 13".
        yield return ("Rộng x cao x dày (mm)", $"{F(s.W)} x {F(s.H)} x {F(s.Th)}");
        yield return ("Trọng lượng 1 cây (kg/m)", F(s.Kgm));
        yield return ("Trọng lượng tường (kg/m²)", F(s.Kgm2));
        yield return ("Tiêu chuẩn", "JIS A 5523, A 5528 (cừ chữ U)");
    }

    /// <summary>
    /// Every joint key other than "pipe" and "flat" maps to the CWS text, including keys not listed
    /// here.
    /// </summary>
    private static string JointShort(string j) => j switch
    {
        "pipe" => "ống chặn đầu",
        "flat" => "đầu phẳng",
        _ => "gioăng CWS",
    };

    // --- Tường vây ----------------------------------------------------------

    private static FamilyDef BuildDw()
    {
        // Attached as When to the guide-wall height and thickness parameters. It returns true when
        // dwGuide is missing or not a bool, because B falls back to true.
        Func<IReadOnlyDictionary<string, object>, bool> guide = v => B(v, "dwGuide", true);

        // Joint and construction-order options come from TerrainSoils dictionaries, as key and
        // text pairs.
        var joints = TerrainSoils.DwJoints
            .Select(kv => new ParamOption(kv.Key, kv.Value)).ToList();
        var orders = TerrainSoils.DwOrders
            .Select(kv => new ParamOption(kv.Key, kv.Value)).ToList();
        // Lengths are stored in metres (dwT has Def 0.8 with range 0.3 to 2), and Scale 1000 pairs
        // with the mm unit. Only the IsType entries (thickness, grab, joint, the guide-wall
        // settings and the three estimate choices) become system type values through Vals.
        var ps = new List<ParamDef>
        {
            new() { Key = "dwT", Name = "Dày tường (rộng gầu)", Group = "Kích thước", IsType = true, Unit = "mm", Scale = 1000,
                Def = 0.8, Min = 0.3, Max = 2, Tip = "Rộng gầu đào, cũng là bề dày tường vây, thường 600, 800, 1000, 1200, 1500 mm" },
            new() { Key = "dwGrab", Name = "Dài gầu", Group = "Kích thước", IsType = true, Unit = "m",
                Def = 2.8, Min = 1.5, Max = 5, Tip = "Dài miệng gầu đào, thường 2,8 m" },
            new() { Key = "dwJoint", Name = "Khớp nối", Group = "Cấu tạo", Kind = ParamKind.Choice, IsType = true,
                Def = "cws", Options = joints,
                Tip = "Panel đổ trước có đầu âm (đặt gioăng CWS hoặc ống chặn đầu khi đổ bê tông), panel đổ sau đổ áp vào thành đầu dương" },
            new() { Key = "dwGuide", Name = "Tường dẫn hướng", Group = "Tường dẫn hướng", Kind = ParamKind.Bool, IsType = true,
                Def = true, Tip = "Tường dẫn hướng bê tông 2 bên rãnh, làm trước khi đào để giữ miệng rãnh và dẫn gầu" },
            new() { Key = "dwGuideH", Name = "Cao tường dẫn hướng", Group = "Tường dẫn hướng", IsType = true, Unit = "m",
                Def = 1.5, Min = 0.5, Max = 3, When = guide, Tip = "Thường 1 đến 1,5 m" },
            new() { Key = "dwGuideB", Name = "Dày tường dẫn hướng", Group = "Tường dẫn hướng", IsType = true, Unit = "mm", Scale = 1000,
                Def = 0.25, Min = 0.1, Max = 0.6, When = guide, Tip = "Dày mỗi tường dẫn hướng, thường 200 đến 300 mm" },
            new() { Key = "dwDepth", Name = "Sâu tường", Group = "Kích thước", Unit = "m", Min = 3, Max = 80,
                Def = 20d, Tip = "Tuyến vẽ độc lập: sâu từ mặt đất sau san nền" },
            new() { Key = "embed", Name = "Ngàm dưới đáy hố", Group = "Kích thước", Unit = "m", Min = 0, Max = 40,
                Auto = true, Tip = "Để trống: 5 m" },
            new() { Key = "dwBites", Name = "Số gầu panel điển hình", Group = "Panel", Def = 2d, Min = 2, Max = 3 },
            new() { Key = "dwLen", Name = "Dài panel điển hình", Group = "Panel", Unit = "m", Min = 1, Max = 15,
                Auto = true, Tip = "Để trống: theo số gầu" },
            new() { Key = "dwArm", Name = "Cánh panel góc", Group = "Panel", Unit = "m", Min = 0.5, Max = 10,
                Auto = true, Tip = "Để trống: tự chọn từ 1 đến 2 lần dài gầu" },
            new() { Key = "dwMax", Name = "Dài panel tối đa", Group = "Panel", Unit = "m", Min = 1, Max = 30,
                Auto = true, Tip = "Để trống: không giới hạn" },
            new() { Key = "dwOrder", Name = "Trình tự thi công", Group = "Thi công", Kind = ParamKind.Choice, Def = "alt", Options = orders },
            new() { Key = "dwLead", Name = "Panel khoá mỗi đợt", Group = "Thi công", Def = 2d, Min = 1, Max = 20 },
            new() { Key = "dwStart", Name = "Panel số 1 ở góc thứ", Group = "Thi công", Def = 1d, Min = 1, Max = 9999 },
            new() { Key = "dwRev", Name = "Đánh số ngược chiều", Group = "Thi công", Kind = ParamKind.Bool, Def = false },
            new() { Key = "dwSeq", Name = "Thứ tự tự nhập", Group = "Thi công", Kind = ParamKind.Text, Def = "" },
            new() { Key = "dwRigs", Name = "Số máy đào", Group = "Thi công", Def = 1d, Min = 1, Max = 8 },
            new() { Key = "estConcrete", Name = "Đổ bê tông (dự toán)", Group = "Dự toán", Kind = ParamKind.Choice,
                IsType = true, TypeOnly = true, Def = "", Options = EstOpts(TerrainEstimate.DwConcretes),
                Tip = "Định mức đổ bê tông tường vây của loại này khi lập dự toán. Để Theo hộp thoại Dự toán: theo lựa chọn chung" },
            new() { Key = "estSlurry", Name = "Dung dịch giữ thành (dự toán)", Group = "Dự toán", Kind = ParamKind.Choice,
                IsType = true, TypeOnly = true, Def = "", Options = EstOpts(TerrainEstimate.DwSlurries),
                Tip = "Dung dịch bentonite hay polymer của loại này khi lập dự toán. Để Theo hộp thoại Dự toán: theo lựa chọn chung" },
            new() { Key = "estSteel", Name = "Hàm lượng thép (dự toán)", Group = "Dự toán", Kind = ParamKind.Choice,
                IsType = true, TypeOnly = true, Def = "", Options = EstOpts(TerrainEstimate.DwSteels),
                Tip = "Hàm lượng cốt thép (kg mỗi m³ bê tông, phần thép D > 18) của loại này khi lập dự toán. Để Theo hộp thoại Dự toán: theo lựa chọn chung" },
        };
        // Dày tường thường xuất hiện nên ghi sẵn 4 loại dựng.
        var types = new[] { 600, 800, 1000, 1200 }.Select(mm => new TypeDef
        {
            Id = "sys.dw." + mm, Family = Dw, Name = "Tường vây " + mm, IsSystem = true,
            Values = Vals(ps, ("dwT", mm / 1000.0))
        }).ToList();
        // DefaultTypeId "sys.dw.800" is one of the four ids built just above.
        return new FamilyDef
        {
            Id = Dw, Name = "Tường vây", Group = GroupName, TypeLabel = "Loại tường vây",
            Params = ps, SystemTypes = types, DefaultTypeId = "sys.dw.800",
            Preview = TypePreview.DrawDw,
            AutoName = v =>
            {
                // Starts from the thickness in mm and appends only the settings that differ from
                // their defaults. For example, dwT 1.0 with the "pipe" joint and default guide
                // walls gives "Tường vây 1000, ống chặn đầu".
                string n = "Tường vây " + Mm(D(v, "dwT", 0.8));
                // The 1e-6 tolerance avoids exact floating-point equality. The fallback 2.8 equals
                // the dwGrab Def, so types at the default grab length get no grab suffix.
                double grab = D(v, "dwGrab", 2.8);
                if (Math.Abs(grab - 2.8) > 1e-6) n += ", gầu " + F(grab) + " m";
                // CWS is the default joint, so only "pipe", "flat" or another key adds a joint
                // suffix, worded by JointShort.
                string j = S(v, "dwJoint", "cws");
                if (j != "cws") n += ", " + JointShort(j);
                // A disabled guide wall replaces any guide-size suffix. The size suffix appears
                // only when guide walls are on and either dimension is off its default.
                if (!B(v, "dwGuide", true))
                    n += ", không tường dẫn hướng";
                else
                {
                    // Both fallbacks equal the ParamDef defaults (1.5 m and 0.25 m). For example,
                    // gh 1.2 gives ", dẫn hướng 1,2 x 0,25 m".
                    double gh = D(v, "dwGuideH", 1.5), gb = D(v, "dwGuideB", 0.25);
                    if (Math.Abs(gh - 1.5) > 1e-6 || Math.Abs(gb - 0.25) > 1e-6)
                        n += ", dẫn hướng " + F(gh) + " x " + F(gb) + " m";
                }
                // Summary, unlike AutoName, always lists thickness, grab and joint.
                return n;
            },
            Summary = v => "Dày " + Mm(D(v, "dwT", 0.8)) + " mm, gầu " + F(D(v, "dwGrab", 2.8))
                + " m, " + JointShort(S(v, "dwJoint", "cws"))
                + (B(v, "dwGuide", true) ? ", có tường dẫn hướng" : ", không tường dẫn hướng"),
        };
    }

    // --- Tường cọc ----------------------------------------------------------

    private static FamilyDef BuildPw()
    {
        // spun is true when pwKind is missing (S falls back to "spun"), and gates the
        // segment-length parameter.
        Func<IReadOnlyDictionary<string, object>, bool> spun = v => S(v, "pwKind", "spun") == "spun";
        // cap gates the capping-beam width and height. A missing or non-bool pwCap counts as true.
        Func<IReadOnlyDictionary<string, object>, bool> cap = v => B(v, "pwCap", true);
        // bored is true only for an explicit "bored" value. It gates the three estimate choices,
        // so they apply to bored piles only.
        Func<IReadOnlyDictionary<string, object>, bool> bored = v => S(v, "pwKind", "spun") == "bored";

        // Pile kinds and layouts come from TerrainSoils, as key and text pairs.
        var kinds = TerrainSoils.PwKinds.Select(kv => new ParamOption(kv.Key, kv.Value)).ToList();
        var layouts = TerrainSoils.PwLayouts.Select(kv => new ParamOption(kv.Key, kv.Value)).ToList();
        // pwCapB is a type parameter marked Auto with no Def. got and AutoName treat the width as
        // set only when a double is stored under pwCapB.
        var ps = new List<ParamDef>
        {
            new() { Key = "pwKind", Name = "Loại cọc", Group = "Cọc", Kind = ParamKind.Choice, IsType = true,
                Def = "spun", Options = kinds,
                Tip = "Cọc bê tông ly tâm đúc sẵn (ép, đóng; tính theo cọc, đoạn, mối nối) hoặc cọc khoan nhồi mini đổ tại chỗ (tính m³ bê tông)" },
            new() { Key = "pwD", Name = "Đường kính", Group = "Cọc", IsType = true, Unit = "mm", Scale = 1000,
                Def = 0.3, Min = 0.15, Max = 0.8, Tip = "150 đến 800 mm, thường 200 đến 300 mm" },
            new() { Key = "pwSeg", Name = "Dài 1 đoạn cọc", Group = "Cọc", IsType = true, Unit = "m",
                Def = 6d, Min = 1, Max = 15, When = spun, Tip = "Cọc ly tâm: dài 1 đoạn để đếm số đoạn, mối nối" },
            new() { Key = "pwCap", Name = "Dầm mũ", Group = "Dầm mũ", Kind = ParamKind.Bool, IsType = true,
                Def = true, Tip = "Dầm mũ bê tông cốt thép liên kết đầu cọc, đỉnh bằng mặt đất ngoài tường" },
            new() { Key = "pwCapB", Name = "Rộng dầm mũ", Group = "Dầm mũ", IsType = true, Unit = "mm", Scale = 1000,
                Min = 0.2, Max = 3, Auto = true, When = cap,
                Tip = "Để trống: tự động, D + tim 2 hàng + 200 mm, ít nhất 400 mm" },
            new() { Key = "pwCapH", Name = "Cao dầm mũ", Group = "Dầm mũ", IsType = true, Unit = "mm", Scale = 1000,
                Def = 0.4, Min = 0.15, Max = 2, When = cap },
            new() { Key = "pwLayout", Name = "Bố trí", Group = "Bố trí", Kind = ParamKind.Choice,
                Def = "contig", Options = layouts },
            new() { Key = "pwGap", Name = "Khe giữa 2 cọc", Group = "Bố trí", Unit = "mm", Scale = 1000,
                Min = 0, Max = 3, Auto = true, Tip = "Để trống: liền kề 50 mm; cách quãng, 2 hàng bằng D" },
            new() { Key = "pwRow", Name = "Tim 2 hàng", Group = "Bố trí", Unit = "mm", Scale = 1000,
                Min = 0, Max = 3, Auto = true, Tip = "Để trống: bằng D" },
            new() { Key = "pwLen", Name = "Dài cọc", Group = "Kích thước", Unit = "m", Min = 1, Max = 40,
                Auto = true, Tip = "Để trống: tới đáy hố trừ phần ngàm" },
            new() { Key = "embed", Name = "Ngàm dưới đáy hố", Group = "Kích thước", Unit = "m", Min = 0, Max = 40,
                Auto = true, Tip = "Để trống: 3 m" },
            new() { Key = "estConcrete", Name = "Đổ bê tông (dự toán)", Group = "Dự toán", Kind = ParamKind.Choice,
                IsType = true, TypeOnly = true, Def = "", When = bored, Options = EstOpts(TerrainEstimate.DwConcretes),
                Tip = "Định mức đổ bê tông cọc khoan nhồi của loại này khi lập dự toán. Để Theo hộp thoại Dự toán: theo lựa chọn chung" },
            new() { Key = "estSlurry", Name = "Dung dịch giữ thành (dự toán)", Group = "Dự toán", Kind = ParamKind.Choice,
                IsType = true, TypeOnly = true, Def = "", When = bored, Options = EstOpts(TerrainEstimate.DwSlurries),
                Tip = "Dung dịch bentonite hay polymer của loại này khi lập dự toán. Để Theo hộp thoại Dự toán: theo lựa chọn chung" },
            new() { Key = "estSteel", Name = "Hàm lượng thép (dự toán)", Group = "Dự toán", Kind = ParamKind.Choice,
                IsType = true, TypeOnly = true, Def = "", When = bored, Options = EstOpts(TerrainEstimate.DwSteels),
                Tip = "Hàm lượng cốt thép (kg mỗi m³ bê tông, phần thép D > 18) của loại này khi lập dự toán. Để Theo hộp thoại Dự toán: theo lựa chọn chung" },
        };
        // Three spun-pile types keep the default pwKind "spun" from Vals and override only the
        // diameter.
        var types = new List<TypeDef>();
        foreach (int mm in new[] { 300, 400, 500 })
            types.Add(new TypeDef
            {
                Id = "sys.pw.spun." + mm, Family = Pw, Name = "Cọc ly tâm D" + mm, IsSystem = true,
                Values = Vals(ps, ("pwD", mm / 1000.0))
            });
        // The two bored types override pwKind as well as the diameter, so they share the spun
        // types' other defaults, such as pwSeg 6 m.
        foreach (int mm in new[] { 300, 400 })
            types.Add(new TypeDef
            {
                Id = "sys.pw.bored." + mm, Family = Pw, Name = "Khoan nhồi mini D" + mm, IsSystem = true,
                Values = Vals(ps, ("pwKind", "bored"), ("pwD", mm / 1000.0))
            });
        // DefaultTypeId "sys.pw.spun.300" is the first type added above.
        return new FamilyDef
        {
            Id = Pw, Name = "Tường cọc", Group = GroupName, TypeLabel = "Loại cọc",
            Params = ps, SystemTypes = types, DefaultTypeId = "sys.pw.spun.300",
            Preview = TypePreview.DrawPw,
            AutoName = v =>
            {
                // The segment suffix applies only to spun piles. For example, a spun D400 pile
                // with pwSeg 8 gives "Cọc ly tâm D400, đoạn 8 m".
                bool p = S(v, "pwKind", "spun") == "spun";
                string n = (p ? "Cọc ly tâm D" : "Khoan nhồi mini D") + Mm(D(v, "pwD", 0.3));
                double seg = D(v, "pwSeg", 6d);
                if (p && Math.Abs(seg - 6d) > 1e-6) n += ", đoạn " + F(seg) + " m";
                // && binds tighter than ||, so the capping-beam suffix is added when pwCapB holds
                // a double or when pwCapH differs from 0.4. With both at their defaults, no suffix
                // is added.
                if (!B(v, "pwCap", true))
                    n += ", không dầm mũ";
                else if (v.TryGetValue("pwCapB", out var o) && o is double
                    || Math.Abs(D(v, "pwCapH", 0.4) - 0.4) > 1e-6)
                    n += ", dầm mũ " + got(v);
                // The caller receives the built name. Summary below always includes the
                // capping-beam text, either its size or the no-beam wording.
                return n;
            },
            Summary = v =>
            {
                // Spun piles also report the segment length. Bored piles get no segment text.
                bool p = S(v, "pwKind", "spun") == "spun";
                return (p ? "Cọc ly tâm" : "Cọc khoan nhồi mini") + " D" + Mm(D(v, "pwD", 0.3))
                    + (p ? ", đoạn " + F(D(v, "pwSeg", 6d)) + " m" : "")
                    + (B(v, "pwCap", true) ? ", dầm mũ " + got(v) : ", không dầm mũ");
            },
        };
    }

    /// <summary>
    /// Formats the capping beam as width x height in mm, showing "tự động" for the width when
    /// pwCapB holds no double. For example, pwCapB 0.6 and pwCapH 0.4 give "600 x 400 mm".
    /// </summary>
    internal static string got(IReadOnlyDictionary<string, object> v)
    {
        // Only a stored double counts as an explicit width, the same test AutoName applies to
        // pwCapB.
        double? b = v.TryGetValue("pwCapB", out var o) && o is double d ? d : null;
        return (b is null ? "tự động" : Mm(b.Value)) + " x " + Mm(D(v, "pwCapH", 0.4)) + " mm";
    }

    /// <summary>
    /// Static initializers run in text order, so Vn and SheetSpecs are set before these builders
    /// run and before any Info callback reads them.
    /// </summary>
    public static FamilyDef SheetFamily { get; } = BuildSheet();
    public static FamilyDef DwFamily { get; } = BuildDw();
    public static FamilyDef PwFamily { get; } = BuildPw();
    /// <summary>
    /// All is initialized after the three properties above it, so it holds the built families in
    /// sheet, wall and pile order.
    /// </summary>
    public static IReadOnlyList<FamilyDef> All { get; } = [SheetFamily, DwFamily, PwFamily];
}
