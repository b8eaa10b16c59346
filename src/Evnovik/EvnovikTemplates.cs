/*
 * Defines the built-in library templates as one static list, along with the parameter descriptors
 * those templates share. Each EvnovikTemplate bundles a placement mode, a reference-plane JSON
 * built by Planes, ribbon data, and three lists of builtin parameters: type, instance and
 * estimate. The arrays Point, Line, Sketch and Concrete are built once and reused by several
 * templates, so one descriptor object can appear in many templates. Callers find a template by Id
 * through Get, and find a parameter by key through Instance or BuiltinName. BuiltinName searches
 * type, then instance, then estimate builtins.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalvoFen.Evnovik;

/// Một thông số dựng sẵn của mẫu (tầng, canh, vật liệu, dự toán...). For: chỉ dùng với vật liệu nối này ("" = mọi).
public sealed class EvnovikBuiltin
{
    /// <summary>
    /// Instance, AllBuiltinKeys and BuiltinName all match on this key.
    /// </summary>
    public string Key { get; init; } = "";
    public string Name { get; init; } = "";
    public string Group { get; init; } = "";
    /// <summary>
    /// In Concrete this is "concrete" for the grade, pour, formwork and steel entries and "masonry"
    /// for the brick entry. It is compared against a template's JoinMat, so a wall (masonry) pairs
    /// with the brick choice and a footing (concrete) pairs with the other four.
    /// </summary>
    public string For { get; init; } = "";
    /// <summary>
    /// The default suits Choice, which leaves Data unset. B overrides it with "text" or "length",
    /// and the steel entry sets "number".
    /// </summary>
    public string Data { get; init; } = "choice";
    public string Unit { get; init; } = "";
    /// <summary>
    /// Num, Min and Max are set only on the steel entry, at 0, 0 and 1000.
    /// </summary>
    public double? Num { get; init; }
    public double? Min { get; init; }
    public double? Max { get; init; }
    public string None { get; init; } = "";
    public string Tip { get; init; } = "";
    /// <summary>
    /// The list holds key/text pairs in the order they were passed to Choice.
    /// </summary>
    public List<(string Key, string Text)> Options { get; init; } = new();
    /// Chọn được theo loại hoặc theo cấu kiện.
    public bool ByChoice { get; init; }
}

/// Một kiểu nét ký hiệu của mẫu trên một hình chiếu.
public sealed record EvnovikSymbolSub(string Key, string Name, string View)
{
    /// <summary>
    /// Every entry in Cut keeps the default of true.
    /// </summary>
    public bool Drawn { get; init; } = true;
}

/// Mẫu thư viện (họ gốc): cách đặt, mặt tham chiếu, thông số dựng sẵn, nhóm ribbon.
public sealed class EvnovikTemplate
{
    /// <summary>
    /// Every Id in All is distinct, so Get finds at most one template.
    /// </summary>
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    /// Danh từ thường dùng trong câu: "tường", "cột"...
    public string Word { get; init; } = "cấu kiện";
    /// <summary>
    /// No template in All sets this, so each one is at version 1.
    /// </summary>
    public int Version { get; init; } = 1;
    /// {"planes":[...]} của mẫu.
    public string Json { get; init; } = "{}";
    /// line | sketch | hosted | point
    public string Placement { get; init; } = "point";
    /// <summary>
    /// In All, Stretch is set only on column, BodyUp on ceiling and roof, Roof only on roof,
    /// SketchSlope only on floor, Layers on wall, floor, ceiling and roof, and WallLayers only on
    /// wall.
    /// </summary>
    public bool Stretch { get; init; }
    public bool BodyUp { get; init; }
    public bool Roof { get; init; }
    public bool SketchSlope { get; init; }
    public bool Layers { get; init; }
    public bool WallLayers { get; init; }
    /// <summary>
    /// Floor, ceiling and roof replace this with their own core-layer name.
    /// </summary>
    public string LayerCoreName { get; init; } = "Lõi kết cấu";
    /// Mốc cao độ chọn được của cấu tạo (null = top, core).
    public IReadOnlyList<string>? LayerRefs { get; init; }
    /// <summary>
    /// Wall, ceiling, roof, door, window and opening override this with "Kiến trúc công trình".
    /// </summary>
    public string Group { get; init; } = "Kết cấu công trình";
    public string CategoryName { get; init; } = "";
    public string CategoryKey { get; init; } = "";
    public string RibbonGroup { get; init; } = "";
    /// <summary>
    /// The templates in All run from 10 to 100 in steps of 10, in list order.
    /// </summary>
    public int RibbonOrder { get; init; }
    public string RibbonIcon { get; init; } = "";
    public bool RibbonSmall { get; init; }
    /// <summary>
    /// Only column ("h") and wall ("H") set this. Keys are compared as exact strings.
    /// </summary>
    public string HeightParam { get; init; } = "";
    /// <summary>
    /// Every hosted template in All (door, window and opening) sets this to "t".
    /// </summary>
    public string HostParam { get; init; } = "";
    public string RoofSlopeParam { get; init; } = "";
    public string RoofOverParam { get; init; } = "";
    /// <summary>
    /// Only floor and opening set this, both to "voidMargin".
    /// </summary>
    public string VoidMarginParam { get; init; } = "";
    /// <summary>
    /// No template in All sets this, so it stays null.
    /// </summary>
    public double? VoidMarginDefault { get; init; }
    /// <summary>
    /// Only opening sets this.
    /// </summary>
    public bool VoidOnly { get; init; }
    public string OffsetName { get; init; } = "Dời mặt trên";
    public string? OffsetTip { get; init; }
    /// Nhãn của lựa chọn "không nối tầng đỉnh".
    public string TopNone { get; init; } = "(Không nối)";
    /// <summary>
    /// Column and wall use "bottom". Every other template keeps "top".
    /// </summary>
    public string ZJustDefault { get; init; } = "top";
    public bool ExtLeft { get; init; }
    /// Vai trò của tham số trong trần nổi hệ ô: a, b = khổ ô hai phương, rep = kiểu lặp theo phần tử.
    public IReadOnlyDictionary<string, string> GridRoles { get; init; } = new Dictionary<string, string>();
    /// <summary>
    /// Ceiling maps "a" to "OA", "b" to "OB" and "rep" to "OLap". On any other template the
    /// dictionary is empty, so the result is null.
    /// </summary>
    public string? GridRole(string role) => GridRoles.TryGetValue(role, out var k) ? k : null;
    /// Cấu kiện theo tuyến có cao độ riêng hai đầu (dầm dốc).
    public bool Slope { get; init; }
    /// <summary>
    /// Wall uses "masonry", ceiling, door, window and opening use "other", and the rest keep
    /// "concrete".
    /// </summary>
    public string JoinMat { get; init; } = "concrete";
    /// none | choice | always
    public string LoadBearingMode { get; init; } = "none";
    public bool LoadBearingDefault { get; init; }
    public string NameCode { get; init; } = "";
    public string MarkPrefix { get; init; } = "";
    public string EstimateKind { get; init; } = "";
    /// <summary>
    /// Ceiling, door, window and opening leave this empty, so they offer no estimate parameters.
    /// </summary>
    public IReadOnlyList<EvnovikBuiltin> EstBuiltins { get; init; } = System.Array.Empty<EvnovikBuiltin>();
    public IReadOnlyList<EvnovikBuiltin> TypeBuiltins { get; init; } = System.Array.Empty<EvnovikBuiltin>();
    public IReadOnlyList<EvnovikBuiltin> InstanceBuiltins { get; init; } = System.Array.Empty<EvnovikBuiltin>();
    public IReadOnlyList<EvnovikSymbolSub> Symbols { get; init; } = System.Array.Empty<EvnovikSymbolSub>();

    /// Thông số dựng sẵn theo cấu kiện có khoá này.
    public EvnovikBuiltin? Instance(string key) => InstanceBuiltins.FirstOrDefault(b => b.Key == key);

    /// <summary>
    /// Keys come in type, instance, estimate order, and repeats are not removed.
    /// </summary>
    public IEnumerable<string> AllBuiltinKeys => TypeBuiltins.Concat(InstanceBuiltins).Concat(EstBuiltins).Select(b => b.Key);

    /// <summary>
    /// The first key match in type, instance, estimate order wins, and def is returned when nothing
    /// matches or the match has an empty Name. For example, "baseOffset" gives "Dời chân" on column
    /// (the Line list) but "Dời mặt trên" on footing (the Point list).
    /// </summary>
    public string BuiltinName(string key, string def) =>
        TypeBuiltins.Concat(InstanceBuiltins).Concat(EstBuiltins).FirstOrDefault(b => b.Key == key) is { Name.Length: > 0 } b ? b.Name : def;
}

/// Các mẫu có sẵn trong bản GalvoFen này.
public static class EvnovikTemplates
{
    /// <summary>
    /// This factory defaults Group to "Ràng buộc" and Data to "text".
    /// </summary>
    static EvnovikBuiltin B(string key, string name, string group = "Ràng buộc", string data = "text") => new() { Key = key, Name = name, Group = group, Data = data };

    /// Vật liệu kết cấu: chọn được theo loại hoặc theo cấu kiện.
    static readonly EvnovikBuiltin Mat = new() { Key = EvnovikFamily.MaterialKey, Name = "Vật liệu kết cấu", Group = "Vật liệu", ByChoice = true };
    /// <summary>
    /// Point, Line and Sketch all end with the same Mat object, so every template that uses them
    /// shares one material descriptor.
    /// </summary>
    static readonly EvnovikBuiltin[] Point = { B("baseLevel", "Tầng tham chiếu"), B("baseOffset", "Dời mặt trên", data: "length"), Mat };
    static readonly EvnovikBuiltin[] Line = { B("baseLevel", "Tầng tham chiếu"), B("baseOffset", "Dời chân", data: "length"), B("topLevel", "Tầng đỉnh"),
        B("topOffset", "Dời đỉnh", data: "length"), B("yJust", "Canh ngang"), B("zJust", "Canh đứng"), Mat };
    static readonly EvnovikBuiltin[] Sketch = { B("baseLevel", "Tầng"), B("baseOffset", "Dời mặt trên", data: "length"), Mat };

    /// <summary>
    /// Group is set to "Dự toán" and Data keeps its default of "choice". Options are filled from
    /// the pairs in the order given.
    /// </summary>
    static EvnovikBuiltin Choice(string key, string name, string forMat, params (string, string)[] opts) =>
        new() { Key = key, Name = name, Group = "Dự toán", For = forMat, Options = opts.ToList() };
    /// <summary>
    /// Every template that has estimate builtins shares this array, wall included.
    /// </summary>
    static readonly EvnovikBuiltin[] Concrete =
    {
        Choice("estGrade", "Mác bê tông", "concrete", ("B15", "B15 (M200)"), ("B20", "B20 (M250)"), ("B22.5", "B22,5 (M300)"), ("B25", "B25 (M350)"), ("B30", "B30 (M400)")),
        Choice("estPour", "Cách đổ", "concrete", ("tc", "Đổ thủ công"), ("cc", "Cần cẩu"), ("bom", "Bơm")),
        Choice("estForm", "Ván khuôn", "concrete", ("go", "Gỗ"), ("thep", "Thép"), ("phu", "Phủ phim")),
        new() { Key = "estSteel", Name = "Hàm lượng thép", Group = "Dự toán", For = "concrete", Data = "number", Unit = "kg/m³", Num = 0, Min = 0, Max = 1000 },
        Choice("estBrick", "Loại gạch", "masonry", ("dac", "Gạch đặc"), ("ong", "Gạch ống")),
    };

    /// <summary>
    /// Each tuple becomes a plane object whose "ref" is always "strong". The output has the shape
    /// {"planes":[{"id":...,"name":...,"axis":...,"ref":"strong","origin":...,"driven":...}]}.
    /// </summary>
    static string Planes(params (string Id, string Name, string Axis, bool Origin, string Driven)[] ps) =>
        new JsonObject { ["planes"] = new JsonArray(ps.Select(p => (JsonNode)new JsonObject
        {
            ["id"] = p.Id, ["name"] = p.Name, ["axis"] = p.Axis, ["ref"] = "strong", ["origin"] = p.Origin, ["driven"] = p.Driven,
        }).ToArray()) }.ToJsonString();

    static readonly string PointPlanes = Planes(("TimX", "Tim X", "x", true, ""), ("TimY", "Tim Y", "y", true, ""), ("MatGoc", "Mặt gốc", "z", true, ""));
    /// <summary>
    /// DauCuoi is the only plane here that is neither an origin nor undriven. Its "driven" value
    /// "L" ties it to that dimension, while the other three planes are fixed origins.
    /// </summary>
    static readonly string LinePlanes = Planes(("DauDau", "Đầu đầu", "x", true, ""), ("DauCuoi", "Đầu cuối", "x", false, "L"), ("TimY", "Tim", "y", true, ""), ("MatGoc", "Mặt gốc", "z", true, ""));
    static readonly string SketchPlanes = Planes(("MatGoc", "Mặt gốc", "z", true, ""));

    /// <summary>
    /// Cut defines two plan styles and one front style.
    /// </summary>
    static readonly EvnovikSymbolSub[] Cut = { new("cut", "Nét cắt", "plan"), new("hidden", "Nét khuất", "plan"), new("front", "Nét nhìn", "front") };

    public static IReadOnlyList<EvnovikTemplate> All { get; } = new List<EvnovikTemplate>
    {
        new() { Id = "footing", Name = "Móng", Word = "móng", Placement = "point", Json = PointPlanes, CategoryName = "Móng", CategoryKey = "footing",
                RibbonGroup = "Kết cấu", RibbonOrder = 10, RibbonIcon = "M2,12 H14 V15 H2 Z M6,4 H10 V12 H6 Z", ZJustDefault = "top",
                NameCode = "MO", MarkPrefix = "M", EstimateKind = "footing", InstanceBuiltins = Point, EstBuiltins = Concrete, Symbols = Cut },
        new() { Id = "column", Name = "Cột", Word = "cột", Placement = "point", Stretch = true, Json = PointPlanes, CategoryName = "Cột", CategoryKey = "column",
                RibbonGroup = "Kết cấu", RibbonOrder = 20, RibbonIcon = "M5,1 H11 V15 H5 Z", ZJustDefault = "bottom", HeightParam = "h",
                NameCode = "CO", MarkPrefix = "C", EstimateKind = "column", InstanceBuiltins = Line, EstBuiltins = Concrete, Symbols = Cut },
        new() { Id = "beam", Name = "Dầm", Word = "dầm", Placement = "line", Json = LinePlanes, CategoryName = "Dầm", CategoryKey = "beam",
                RibbonGroup = "Kết cấu", RibbonOrder = 30, RibbonIcon = "M1,6 H15 V10 H1 Z", Slope = true, NameCode = "DA", MarkPrefix = "D", EstimateKind = "beam",
                InstanceBuiltins = Line, EstBuiltins = Concrete, Symbols = Cut },
        new() { Id = "wall", Name = "Tường", Word = "tường", Placement = "line", Json = LinePlanes, Layers = true, WallLayers = true, HeightParam = "H",
                CategoryName = "Tường", CategoryKey = "wall", RibbonGroup = "Kiến trúc", Group = "Kiến trúc công trình", RibbonOrder = 40, RibbonIcon = "M1,4 H15 V12 H1 Z",
                ZJustDefault = "bottom", LoadBearingMode = "choice", JoinMat = "masonry", NameCode = "TU", MarkPrefix = "T", EstimateKind = "wall",
                InstanceBuiltins = Line, EstBuiltins = Concrete, Symbols = Cut },
        new() { Id = "floor", Name = "Sàn", Word = "sàn", Placement = "sketch", Json = SketchPlanes, Layers = true, SketchSlope = true, LayerCoreName = "Bản sàn",
                CategoryName = "Sàn", CategoryKey = "floor", RibbonGroup = "Kết cấu", RibbonOrder = 50, RibbonIcon = "M1,7 H15 V10 H1 Z",
                VoidMarginParam = "voidMargin", NameCode = "SA", MarkPrefix = "S", EstimateKind = "floor", InstanceBuiltins = Sketch, EstBuiltins = Concrete, Symbols = Cut },
        new() { Id = "ceiling", Name = "Trần", Word = "trần", Placement = "sketch", BodyUp = true, Json = SketchPlanes, Layers = true, LayerCoreName = "Tấm trần", LayerRefs = new[] { "bottom", "core" },
                OffsetName = "Cao độ trần", CategoryName = "Trần", CategoryKey = "ceiling", RibbonGroup = "Kiến trúc", Group = "Kiến trúc công trình", RibbonOrder = 60,
                RibbonIcon = "M1,4 H15 V6 H1 Z", JoinMat = "other",
                GridRoles = new Dictionary<string, string> { ["a"] = "OA", ["b"] = "OB", ["rep"] = "OLap" }, NameCode = "TR", MarkPrefix = "TR", InstanceBuiltins = Sketch, Symbols = Cut },
        new() { Id = "roof", Name = "Mái", Word = "mái", Placement = "sketch", BodyUp = true, Roof = true, Json = SketchPlanes, Layers = true, LayerCoreName = "Bản mái", LayerRefs = new[] { "bottom", "core", "top" },
                RoofSlopeParam = "roofSlope", RoofOverParam = "roofOver", CategoryName = "Mái", CategoryKey = "roof", RibbonGroup = "Kiến trúc", Group = "Kiến trúc công trình", RibbonOrder = 70,
                RibbonIcon = "M1,12 L8,3 L15,12 Z", NameCode = "MA", MarkPrefix = "MA", EstimateKind = "floor", InstanceBuiltins = Sketch, EstBuiltins = Concrete, Symbols = Cut },
        new() { Id = "door", Name = "Cửa đi", Word = "cửa đi", Placement = "hosted", Json = PointPlanes, HostParam = "t", CategoryName = "Cửa đi", CategoryKey = "door",
                RibbonGroup = "Kiến trúc", Group = "Kiến trúc công trình", RibbonOrder = 80, RibbonIcon = "M4,1 H12 V15 H4 Z", RibbonSmall = true, JoinMat = "other", NameCode = "CD", MarkPrefix = "CD",
                InstanceBuiltins = Point, Symbols = Cut },
        new() { Id = "window", Name = "Cửa sổ", Word = "cửa sổ", Placement = "hosted", Json = PointPlanes, HostParam = "t", CategoryName = "Cửa sổ", CategoryKey = "window",
                RibbonGroup = "Kiến trúc", Group = "Kiến trúc công trình", RibbonOrder = 90, RibbonIcon = "M2,3 H14 V13 H2 Z M8,3 V13 M2,8 H14", RibbonSmall = true, JoinMat = "other", NameCode = "CS", MarkPrefix = "W",
                InstanceBuiltins = Point, Symbols = Cut },
        new() { Id = "opening", Name = "Lỗ mở", Word = "lỗ mở", Placement = "hosted", Json = PointPlanes, HostParam = "t", VoidOnly = true, VoidMarginParam = "voidMargin",
                CategoryName = "Lỗ mở", CategoryKey = "opening", RibbonGroup = "Kiến trúc", Group = "Kiến trúc công trình", RibbonOrder = 100, RibbonIcon = "M3,3 H13 V13 H3 Z", RibbonSmall = true,
                JoinMat = "other", NameCode = "LM", InstanceBuiltins = Point },
    };

    /// <summary>
    /// Get returns null for a null id and for an id that is not in All.
    /// </summary>
    public static EvnovikTemplate? Get(string? id) => id == null ? null : All.FirstOrDefault(t => t.Id == id);

    /// Danh từ của mọi mẫu (để nhận ra từ khoá tìm loại).
    public static IEnumerable<string> Words => All.Select(t => t.Word).Distinct();

    /// Vật liệu nối ghi trong file thư viện ("" khi file không ghi).
    public static string JoinMatOf(JsonElement root) =>
        root.ValueKind == JsonValueKind.Object && root.TryGetProperty("joinMat", out var j) && j.ValueKind == JsonValueKind.String ? j.GetString() ?? "" : "";
}
