/*
 * Builds the shoring type families (kingpost, strut, waler and kingpost bracket) once, during
 * static initialization, as FamilyDef objects. Each family carries parameter definitions,
 * generated system types and naming, summary and info callbacks that read a parameter-value
 * dictionary. Build covers the three H-section families, which differ only in their parameter keys
 * and texts, and BuildBrk covers the bracket family. The readers S, B, SecOf and BrkOf fall back
 * to defaults for missing, mistyped, empty or unknown values, so the callbacks can index the spec
 * tables directly. TypeFamilies only forwards to TypeSources.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using GalvoFen.Terrain;

namespace GalvoFen.Types {
    /// <summary>
    /// Kho loại 3D cho Hệ chống. Kingpost (cọc đứng thép H đỡ thanh chống trên cọc khoan nhồi
    /// hiện hữu), Thanh chống (thép H nằm ngang, mọi thanh: chống, giằng, chéo, góc), Dầm biên,
    /// Ke đỡ kingpost (ke bản hoặc ke thép góc V), cùng loại hệ thống đúng thép H của bảng Hệ chống.
    /// </summary>
    public static class ShoringFamilies {

        /// <summary>
        /// These family ids become FamilyDef.Id and are embedded in system type ids of the form
        /// "sys.&lt;id&gt;.&lt;name&gt;", which Get also matches.
        /// </summary>
        public const string Kp = "kp";
        public const string Strut = "strut";
        public const string Waler = "waler";
        public const string Brk = "brk";
        public const string GroupName = "Hệ chống";

        public const string DefaultSec = "H400";
        public const string DefaultGrade = "SS400";

        public const string BrkAuto = "auto";
        public const string BrkPlate = "plate";
        public const string BrkV = "v";
        public const double BrkGap = 0.15;

        /// <summary>JIS G3192 thép H cán nóng: note, cao x rộng x dày bụng x dày cánh (mm), kg/m.</summary>
        public static readonly IReadOnlyDictionary<string, (string Note, double H, double B, double Tw, double Tf, double Kg)> HSpecs
            = new Dictionary<string, (string, double, double, double, double, double)>(StringComparer.Ordinal) {
                // Keys here are the section values stored under the section keys; SecOf replaces
                // any value not found here with DefaultSec, so "H400" must stay a key.
                ["H300"] = ("H300x300x10x15", 300, 300, 10, 15, 94),
                ["H350"] = ("H350x350x12x19", 350, 350, 12, 19, 137),
                ["H400"] = ("H400x400x13x21", 400, 400, 13, 21, 172),
                ["H500"] = ("H500x500x25x25", 500, 500, 25, 25, 285),
            };

        /// <summary>
        /// Grade is a type-only choice that appears in summaries as text and feeds no weight or
        /// geometry calculation here.
        /// </summary>
        public static readonly IReadOnlyList<ParamOption> Grades = new[] {
            new ParamOption("SS400", "SS400 (JIS G3101)"),
            new ParamOption("SS540", "SS540 (JIS G3101)"),
            new ParamOption("SM490", "SM490 (JIS G3106)"),
            new ParamOption("Q345B", "Q345B (GB/T 1591)"),
        };

        /// <summary>Thép góc (cạnh x cạnh x dày, mm): note, cạnh, dày, kg/m.</summary>
        public static readonly IReadOnlyDictionary<string, (string Note, double A, double T, double Kg)> Angles
            = new Dictionary<string, (string, double, double, double)>(StringComparer.Ordinal) {
                ["V75"] = ("V75x75x8", 75, 8, 8.99),
                ["V100"] = ("V100x100x10", 100, 10, 15.1),
                ["V125"] = ("V125x125x12", 125, 12, 22.7),
            };

        public static readonly IReadOnlyList<ParamOption> BrkKinds = new[] {
            new ParamOption(BrkAuto, "Tự động theo khe"),
            new ParamOption(BrkPlate, "Ke bản"),
            new ParamOption(BrkV, "Ke thép góc V"),
        };
        /// <summary>
        /// The empty value means the angle size is picked by bracket length; BrkOf also turns any
        /// value missing from Angles into an empty string.
        /// </summary>
        public static readonly IReadOnlyList<ParamOption> AngleOpts = new[] {
            new ParamOption("", "Theo chiều dài ke"),
            new ParamOption("V75", "V75x75x8"),
            new ParamOption("V100", "V100x100x10"),
            new ParamOption("V125", "V125x125x12"),
        };

        /// <summary>
        /// Build runs while the class initializes and reads HSpecs, TerrainShoreUi.Secs and the
        /// option lists, all of which must already be set at this point.
        /// </summary>
        public static FamilyDef KpFamily { get; } = Build(Kp);
        public static FamilyDef StrutFamily { get; } = Build(Strut);
        public static FamilyDef WalerFamily { get; } = Build(Waler);
        public static FamilyDef BrkFamily { get; } = BuildBrk();

        /// <summary>
        /// Static initializers run in textual order, so these lists must stay below the family
        /// properties or they would capture nulls.
        /// </summary>
        public static IReadOnlyList<FamilyDef> All { get; } = new[] { KpFamily, StrutFamily, WalerFamily, BrkFamily };
        public static IReadOnlyList<FamilyDef> KpOnly { get; } = new[] { KpFamily };
        public static IReadOnlyList<FamilyDef> LevelFams { get; } = new[] { StrutFamily, WalerFamily, BrkFamily };

        /// <summary>
        /// Rounds to three decimals and uses the Vietnamese decimal comma with trailing zeros
        /// dropped, so 8.99 prints as "8,99" and 94 prints as "94".
        /// </summary>
        static string F(double v) => Math.Round(v, 3).ToString("0.###", Vn);
        static readonly CultureInfo Vn = CultureInfo.GetCultureInfo("vi-VN");
        /// <summary>
        /// Returns def when the key is absent, the value is not a string, or the string is empty.
        /// </summary>
        static string S(IReadOnlyDictionary<string, object> v, string k, string def)
            => v.TryGetValue(k, out var o) && o is string s && s.Length > 0 ? s : def;
        /// <summary>
        /// True only when a bool true is stored; a missing key or any other type reads as false.
        /// </summary>
        static bool B(IReadOnlyDictionary<string, object> v, string k)
            => v.TryGetValue(k, out var o) && o is bool b && b;

        /// <summary>Khóa tham số tiết diện và Ghép đôi của từng họ.</summary>
        public static string SecKey(string family) => family == Kp ? "kpSec" : family == Waler ? "wsec" : "sec";
        /// <summary>
        /// A null result means the family has no doubled-section option; Build and SecOf both test
        /// for null before using it.
        /// </summary>
        public static string DblKey(string family) => family == Kp ? null : family == Waler ? "wdbl" : "dbl";

        /// <summary>Tiết diện (key H) và có ghép đôi không từ hộp tham số.</summary>
        public static (string Sec, bool Dbl) SecOf(string family, IReadOnlyDictionary<string, object> v) {
            // For example, a waler with wsec "H350" and wdbl true gives ("H350", true), and a
            // strut with sec "H999" gives ("H400", false).
            var sec = S(v, SecKey(family), DefaultSec);
            if (!HSpecs.ContainsKey(sec)) sec = DefaultSec;
            var dblKey = DblKey(family);
            return (sec, dblKey != null && B(v, dblKey));
        }
        /// <summary>
        /// ("H400", true) gives "2H400"; the same short name is used for system type ids and names
        /// and for AutoName.
        /// </summary>
        public static string ShortName(string sec, bool dbl) => (dbl ? "2" : "") + sec;
        public static bool Is(string id) => Get(id) != null;
        public static FamilyDef Get(string id) => id switch {
            Kp => KpFamily, Strut => StrutFamily, Waler => WalerFamily, Brk => BrkFamily, _ => null,
        };

        static FamilyDef Build(string id) {
            // Options follow the order of TerrainShoreUi.Secs, and a key missing from HSpecs is
            // shown as the bare key.
            var secOptions = TerrainShoreUi.Secs
                .Select(k => new ParamOption(k, HSpecs.TryGetValue(k, out var q) ? q.Note : k)).ToList();
            var secKey = SecKey(id);
            var dblKey = DblKey(id);
            var what = id == Kp ? "kingpost" : id == Waler ? "dầm biên" : "thanh chống";
            var ps = new List<ParamDef> {
                new() { Key = secKey, Name = "Tiết diện", Group = "Tiết diện", Kind = ParamKind.Choice, IsType = true,
                    Explicit = true, Def = DefaultSec, Options = secOptions,
                    Tip = "Thép H cán nóng (JIS G3192): cao x rộng x dày bụng x dày cánh (mm)" +
                        (id == Kp ? ". Kingpost cắm vào cọc khoan nhồi hiện hữu cần cọc đủ lớn chứa tiết diện, không vừa thì dùng cọc biện pháp" : "") },
            };
            // Only strut and waler get the doubled-section switch, because DblKey is null for
            // kingpost.
            if (dblKey != null)
                ps.Add(new() { Key = dblKey, Name = id == Waler ? "Ghép đôi (2 dầm)" : "Ghép đôi (2 thanh)", Group = "Tiết diện",
                    Kind = ParamKind.Bool, IsType = true, Explicit = true, Def = false,
                    Tip = id == Waler
                        ? "2 dầm biên đặt cạnh nhau theo phương vuông góc tường, khe 10 mm. Cạnh sửa riêng ở mặt bằng hệ chống (đơn, ghép đôi) giữ như đã sửa"
                        : "2 thanh thép H đặt cạnh nhau, khe 10 mm (tầng chịu lực lớn)" });
            ps.Add(new() { Key = "grade", Name = "Mác thép", Group = "Vật liệu", Kind = ParamKind.Choice, IsType = true, TypeOnly = true,
                Def = DefaultGrade, Options = Grades,
                Tip = "Ghi ở loại cho bảng thống kê, dự toán theo loại; không đổi hình 3D, khối lượng" });
            // The purchase-or-rent choice exists only on kingpost; its empty default defers to the
            // general estimate setting.
            if (id == Kp)
                ps.Add(new() { Key = "estMode", Name = "Thuê hay mua (dự toán)", Group = "Dự toán", Kind = ParamKind.Choice,
                    IsType = true, TypeOnly = true, Def = "", Options = RetainingFamilies.EstOpts(TerrainEstimate.KpModes),
                    Tip = "Kingpost thuê (tính tiền thuê theo tháng) hay mua để lại trong cọc. Để Theo hộp thoại Dự toán: theo lựa chọn chung" });

            var sys = new List<TypeDef>();
            // Kingpost gets one system type per section, while strut and waler get a single and a
            // doubled type per section; with four sections a strut gets eight types, such as
            // sys.strut.H400 and sys.strut.2H400.
            foreach (var dbl in dblKey == null ? new[] { false } : new[] { false, true })
                foreach (var k in TerrainShoreUi.Secs) {
                    // A new dictionary is built for each type from the parameter defaults, so the
                    // system types share no values dictionary.
                    var v = ps.ToDictionary(p => p.Key, p => p.Def, StringComparer.Ordinal);
                    v[secKey] = k;
                    if (dblKey != null) v[dblKey] = dbl;
                    sys.Add(new TypeDef { Id = "sys." + id + "." + ShortName(k, dbl), Family = id,
                        Name = ShortName(k, dbl), IsSystem = true, Values = v });
                }
            // With a doubled H400 strut and the default grade, this gives "2 x H400x400x13x21 ghép
            // đôi, 344 kg/m, SS400".
            string Sum(IReadOnlyDictionary<string, object> v) {
                var (sec, dbl) = SecOf(id, v);
                // This lookup cannot miss, because SecOf has already replaced unknown sections
                // with DefaultSec.
                var sp = HSpecs[sec];
                var grade = S(v, "grade", DefaultGrade);
                return (dbl ? "2 x " + sp.Note + " ghép đôi" : sp.Note)
                     + ", " + F(sp.Kg * (dbl ? 2 : 1)) + " kg/m, " + grade;
            }
            IEnumerable<(string, string)> Info(IReadOnlyDictionary<string, object> v) {
                var (sec, dbl) = SecOf(id, v);
                var sp = HSpecs[sec];
                yield return ("Thép H (h x b x tw x tf, mm)", F(sp.H) + " x " + F(sp.B) + " x " + F(sp.Tw) + " x " + F(sp.Tf));
                // With a doubled H300, this shows "188 (2 thanh 94)".
                yield return ("Trọng lượng 1 m (kg/m)", dbl
                    ? F(2 * sp.Kg) + " (2 thanh " + F(sp.Kg) + ")" : F(sp.Kg));
                yield return ("Tiêu chuẩn", "JIS G3192, thép H cán nóng");
                // The final else branch is reached only for kingpost, since Build is called just
                // for the three H families.
                if (id == Strut) yield return ("Dùng cho", "Thanh chống, thanh giằng, thanh chống góc, thanh chéo của tầng chống");
                else if (id == Waler) yield return ("Cạnh sửa riêng",
                    "Cạnh dầm biên sửa ở mặt bằng hệ chống (đơn, ghép đôi) giữ như đã sửa");
                else yield return ("Cọc đỡ", "Cắm vào cọc khoan nhồi hiện hữu chứa được tiết diện, không thì cọc biện pháp");
            }
            // DefaultTypeId assumes that TerrainShoreUi.Secs contains "H400", so that the single
            // H400 system type exists.
            return new FamilyDef {
                Id = id,
                Name = id == Kp ? "Kingpost" : id == Waler ? "Dầm biên" : "Thanh chống",
                Group = GroupName,
                TypeLabel = "Loại " + what,
                Params = ps,
                SystemTypes = sys,
                DefaultTypeId = "sys." + id + ".H400",
                Preview = (dc, v, w, h, large) => TypePreview.DrawH(dc, id, v, w, h, large),
                AutoName = v => { var (sec, dbl) = SecOf(id, v); return ShortName(sec, dbl); },
                Summary = Sum,
                Info = Info,
            };
        }

        /// <summary>Kiểu ke đỡ (tự động theo khe, ke bản, ke thép góc V) và cỡ thép góc đỡ, chống xiên.</summary>
        public static (string Kind, string Seat, string Brace) BrkOf(IReadOnlyDictionary<string, object> v) {
            // Returns the key only if it names a size in Angles, and otherwise an empty string
            // meaning sized by bracket length.
            string A(string key) { var a = S(v, key, ""); return Angles.ContainsKey(a) ? a : ""; }
            var kind = S(v, "brkKind", BrkAuto);
            // Any value other than the three known kinds is treated as automatic.
            if (kind is not (BrkAuto or BrkPlate or BrkV)) kind = BrkAuto;
            // A plate bracket drops both angle sizes, so brkKind "plate" with brkSeat "V100" gives
            // ("plate", "", ""), while kind "v" with the same seat gives ("v", "V100", "").
            return (kind, kind == BrkPlate ? "" : A("brkSeat"), kind == BrkPlate ? "" : A("brkBrace"));
        }

        /// <summary>Loại ke dạng trường: kiểu (null = tự động) và cỡ thép góc (null = theo chiều dài ke).</summary>
        public static (string Kind, string Seat, string Brace) BrkFields(IReadOnlyDictionary<string, object> v) {
            var (kind, seat, brace) = BrkOf(v);
            // Turns the normalized values into nullable fields: automatic becomes a null kind, and
            // a length-based angle becomes a null size.
            return (kind == BrkAuto ? null : kind, seat.Length == 0 ? null : seat, brace.Length == 0 ? null : brace);
        }

        static string AngName(string a) => Angles.TryGetValue(a, out var w) ? w.Note : a;
        /// <summary>
        /// "V100" gives "2V100", for the pair of back-to-back angles; an empty size gives an empty
        /// string.
        /// </summary>
        static string AngShort(string a) => a.Length == 0 ? "" : "2" + a;

        /// <summary>Tham số thép góc chỉ hiện khi kiểu ke không phải ke bản.</summary>
        internal static bool UsesAngles(IReadOnlyDictionary<string, object> v) => S(v, "brkKind", BrkAuto) != BrkPlate;

        static FamilyDef BuildBrk() {
            var ps = new List<ParamDef> {
                new() { Key = "brkKind", Name = "Kiểu ke", Group = "Kiểu ke", Kind = ParamKind.Choice, IsType = true,
                    Def = BrkAuto, Options = BrkKinds,
                    Tip = "Tự động theo khe: kingpost cách mép thanh tới 15 cm thì ke bản, xa hơn thì ke thép góc V. Ke bản, Ke thép góc V: mọi ke đỡ của tầng chống theo kiểu này" },
                new() { Key = "brkSeat", Name = "Thép góc đỡ", Group = "Thép góc của ke V", Kind = ParamKind.Choice, IsType = true,
                    Def = "", Options = AngleOpts, When = UsesAngles,
                    Tip = "2 thanh thép góc ghép lưng đỡ dưới thanh. Theo chiều dài ke: ke dài tới 1,2 m dùng V100x100x10, dài hơn dùng V125x125x12" },
                new() { Key = "brkBrace", Name = "Thép góc chống xiên", Group = "Thép góc của ke V", Kind = ParamKind.Choice, IsType = true,
                    Def = "", Options = AngleOpts, When = UsesAngles,
                    Tip = "2 thanh thép góc chống xiên 45° từ mặt kingpost lên dưới thanh. Theo chiều dài ke: ke dài tới 1,2 m dùng V75x75x8, dài hơn dùng V100x100x10" },
                new() { Key = "grade", Name = "Mác thép", Group = "Vật liệu", Kind = ParamKind.Choice, IsType = true, TypeOnly = true,
                    Def = DefaultGrade, Options = Grades,
                    Tip = "Ghi ở loại cho bảng thống kê, dự toán theo loại; không đổi hình 3D, khối lượng" }
            };
            // There are three system types, one per bracket kind, with angle sizes left empty;
            // their ids match the DefaultTypeId below.
            var sys = new[] {
                Sys(BrkAuto, "Tự động", BrkAuto, ps),
                Sys(BrkPlate, "Ke bản", BrkPlate, ps),
                Sys(BrkV, "Ke thép góc V", BrkV, ps),
            };
            // With kind "v", seat "V100" and no brace, this gives "Ke thép góc V 2V100 + xiên theo
            // dài"; with both sizes empty, only the kind name is returned.
            static string Name(IReadOnlyDictionary<string, object> v) {
                var (kind, seat, brace) = BrkOf(v);
                var kn = kind == BrkPlate ? "Ke bản" : kind == BrkV ? "Ke thép góc V" : "Tự động";
                return seat.Length == 0 && brace.Length == 0 ? kn
                    : kn + " " + (seat.Length > 0 ? AngShort(seat) : "đỡ theo dài") + " + " + (brace.Length > 0 ? AngShort(brace) : "xiên theo dài");
            }
            static string SummaryOf(IReadOnlyDictionary<string, object> v) {
                var (kind, seat, brace) = BrkOf(v);
                var grade = S(v, "grade", DefaultGrade);
                // An empty size is described by the length rule in the parameter tips: V100 seat
                // and V75 brace up to 1.2 m, and one size larger beyond that.
                var ang = "đỡ " + (seat.Length > 0 ? "2 x " + AngName(seat) : "2V100 (ke dài trên 1,2 m: 2V125)")
                    + ", chống xiên " + (brace.Length > 0 ? "2 x " + AngName(brace) : "2V75 (ke dài trên 1,2 m: 2V100)");
                return kind == BrkPlate ? "Ke bản cho mọi kingpost đỡ thanh, " + grade
                    : kind == BrkV ? "Ke thép góc V cho mọi kingpost đỡ thanh: " + ang + ", " + grade
                    : "Tự động: kingpost cách mép thanh tới 15 cm dùng ke bản, xa hơn dùng ke thép góc V (" + ang + "), " + grade;
            }
            static IEnumerable<(string, string)> Info(IReadOnlyDictionary<string, object> v) {
                var (kind, seat, brace) = BrkOf(v);
                // An automatic bracket yields both the plate and the V-angle rows, plus a row for
                // the switching rule, because either kind may be used.
                if (kind != BrkV) yield return ("Ke bản", "bản đáy rộng 250 x dày 22 mm, bản bụng vát dày 16 mm, bản áp kingpost 300 x 300 x 16 mm, kẹp cánh thanh 2 bu lông");
                if (kind != BrkPlate) yield return ("Ke thép góc V", "đỡ " + (seat.Length > 0 ? "2 x " + AngName(seat) : "2V100 (ke dài trên 1,2 m: 2V125)")
                    + ", chống xiên " + (brace.Length > 0 ? "2 x " + AngName(brace) : "2V75 (ke dài trên 1,2 m: 2V100)")
                    + ", bản mã 12 mm, bản kẹp 2 mép cánh thanh");
                if (kind == BrkAuto) yield return ("Đổi kiểu ke", "khe từ mặt kingpost tới mép thanh trên 15 cm thì dùng ke thép góc V");
                yield return ("Gán cho", "Mọi ke đỡ thanh chống, thanh giằng, thanh chống góc trên kingpost của tầng chống");
            }
            // DefaultTypeId "sys.brk.auto" is the id that Sys produces for BrkAuto.
            return new FamilyDef {
                Id = Brk, Name = "Ke đỡ kingpost", Group = GroupName, TypeLabel = "Loại ke đỡ",
                Params = ps, SystemTypes = sys, DefaultTypeId = "sys.brk.auto",
                Preview = TypePreview.DrawBrk, AutoName = Name, Summary = SummaryOf, Info = Info,
            };
        }

        /// <summary>Loại hệ thống của ke: giá trị mặc định của họ, chỉ khác Kiểu ke.</summary>
        static TypeDef Sys(string id, string name, string kind, List<ParamDef> ps) {
            // Starts from the family defaults and overrides only brkKind, so the angle sizes stay
            // empty and the grade stays at its default.
            var v = ps.ToDictionary(p => p.Key, p => p.Def, StringComparer.Ordinal);
            v["brkKind"] = kind;
            return new TypeDef { Id = "sys." + Brk + "." + id, Family = Brk, Name = name, IsSystem = true, Values = v };
        }
    }

    /// <summary>Danh sách họ loại lấy từ nguồn loại.</summary>
    public static class TypeFamilies {
        /// <summary>
        /// Both members are pass-throughs, so the family list and lookup come entirely from
        /// TypeSources.
        /// </summary>
        public static IReadOnlyList<FamilyDef> All => TypeSources.Families;
        public static FamilyDef Get(string id) => TypeSources.Family(id);
    }
}
