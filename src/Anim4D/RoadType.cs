using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace GalvoFen.Anim4D;

/// <summary>
/// Lớp vật liệu của loại đường, xếp từ trên xuống: <c>T</c> là bề dày (m) cho lớp tính theo m3,
/// lớp tính theo m2 (như nilon lót) không có bề dày.
/// </summary>
public sealed class SiteRoadLayer
{
    public SiteRoadLayer() { }
    public SiteRoadLayer Copy() => new()
    {
        Name = Name,
        T = T,
        Unit = Unit
    };
    /// <summary>Chuẩn hóa tên, đơn vị và bề dày của lớp</summary>
    public void Normalize()
    {
        // Blank or whitespace names become "Lớp", so a layer always has a visible label.
        Name = string.IsNullOrWhiteSpace(Name) ? "Lớp" : Name.Trim();
        // Any unit other than exactly "m2" becomes "m3", including null, "M2" or " m2". An unknown
        // unit is therefore counted as a volume layer.
        Unit = Unit == "m2" ? "m2" : "m3";
        // This must run before the Min and Round below. NaN and negatives become 0 rather than
        // passing through Math.Min.
        if (!double.IsFinite(T) || T < 0) T = 0;
        // Thickness is capped at 3 m and rounded to the millimetre. For example 3.4567 becomes 3.0
        // and 0.12345 becomes 0.123.
        T = Math.Round(Math.Min(T, 3.0), 3);
        // This runs last, so an area layer ends at 0 even if T was set.
        if (IsArea) T = 0; // lớp không bề dày
    }
    public string Name { get; set; } = "";
    /// <summary>bề dày, mét; 0 cho lớp không bề dày (nilon lót)</summary>
    public double T { get; set; }
    /// <summary>"m3" hoặc "m2": đơn vị đo của lớp</summary>
    public string Unit { get; set; } = "m3";
    /// <summary>
    /// Unknown JSON properties are kept here and written back on save. Copy does not carry them
    /// over.
    /// </summary>
    [System.Text.Json.Serialization.JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? Extra { get; set; } = null;
    /// <summary>
    /// IsArea is derived from Unit and is not serialized, so only Unit decides it after loading.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public bool IsArea => Unit == "m2";
}

/// <summary>
/// Loại đường trên công trường
/// </summary>
public sealed class SiteRoadType
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    /// <summary>Mô tả ngắn, hiện dưới tên loại khi chọn</summary>
    public string Hint { get; init; } = "";
    public double W2 { get; init; } = 6.0;   // hai chiều, m
    public double W1 { get; init; } = 3.0;   // một chiều, m
    public bool OneWay { get; init; }       // mặc định một chiều
    public int Lanes { get; init; } = 1;      // số làn
    public double Walk { get; init; } = 0.0;  // bề rộng vỉa hè hay lối đi bộ, 0 không có
    public string WalkWord { get; init; } = "Vỉa hè";   // tên gọi cho Walk, đường đất gọi là "Lề"
    public double R { get; init; } = 6.0;     // bán kính góc, m, xe tải thường
    public double Rb { get; init; } = 9.0;    // bán kính cho xe bồn bơm bê tông
    public bool HasQty { get; init; } = true; // có bốc khối lượng; đường hiện hữu thì không
    public bool HasMarks { get; init; } // có vạch sơn kẻ đường
    // Các lớp mặt đường từ trên xuống
    public IReadOnlyList<SiteRoadLayer> Layers { get; init; } = Array.Empty<SiteRoadLayer>();
    public bool Concrete { get; init; }      // Bê tông
    public double WalkT { get; init; }       // bề dày lối đi bộ bê tông, m
    public double JointS { get; init; } = 5.0; // khoảng cách khe co giãn, m
    public double MeshA { get; init; } = 0.20; // bước lưới thép, m
    public int MeshD { get; init; }        // đường kính thép lưới, mm
    public bool Compact { get; init; }     // đầm chặt mặt đất
    public string PlanColor { get; init; } = "#455a64";  // màu của đường trên mặt bằng
}

/// <summary>
/// Bộ loại đường: hiện hữu, bê tông, đá, đất
/// </summary>
public static class SiteRoadTypes
{
    public static readonly CultureInfo Vn = CultureInfo.GetCultureInfo("vi-VN");
    public static IReadOnlyList<SiteRoadType> All { get; } = new[]
    {
        new SiteRoadType
        {
            Id = "exist", Name = "Đường hiện hữu",
            Hint = "Đường đã có quanh công trình (khu quy hoạch, đường phố): chỉ dựng " +
                "hình cho biện pháp thi công, không bốc khối lượng",
            W2 = 7.0, W1 = 3.5, Lanes = 1, Walk = 3.0, WalkWord = "Vỉa hè",
            R = 9.0, Rb = 15.0, HasQty = false, HasMarks = true,
            PlanColor = "#37474f"
        },
        new SiteRoadType
        {
            Id = "concrete", Name = "Đường bê tông", W2 = 6.0, W1 = 3.0, Lanes = 1,
            Hint = "Đường vận chuyển chính trong công trình: 2 chiều 6 m, 1 chiều 3 m (sách " +
                "thường ghi 3,5 m), bê tông dày 150 đến 200, lối đi bộ 0,6 m 2 bên",
            Walk = 0.6, WalkWord = "Lối đi bộ", R = 6.0, Rb = 9.0,
            Concrete = true,
            Layers = new[]
            {
                new SiteRoadLayer { Name = "Bê tông mặt đường", T = 0.20, Unit = "m3" },
                new SiteRoadLayer { Name = "Nilon lót", T = 0, Unit = "m2" }
            },
            WalkT = 0.10, JointS = 5.0, MeshD = 6, MeshA = 0.2, PlanColor = "#78909c"
        },
        new SiteRoadType
        {
            Id = "stone", Name = "Đường đá", W2 = 6.0, W1 = 3.0, OneWay = true, Lanes = 1,
            Hint = "Đường đá cho xe từ cổng vào nhà xe: đá 1x2 ở trên, đá 2x4 ở dưới",
            Walk = 0, WalkWord = "Lề", R = 6.0, Rb = 9.0,
            Layers = new[]
            {
                new SiteRoadLayer { Name = "Đá 1x2", T = 0.05, Unit = "m3" },
                new SiteRoadLayer { Name = "Đá 2x4", T = 0.15, Unit = "m3" }
            },
            PlanColor = "#8d6e63"
        },
        new SiteRoadType
        {
            Id = "dirt", Name = "Đường đất", W2 = 2.4, W1 = 1.2, OneWay = true, Lanes = 1,
            Hint = "Lối đi cho người trong công trường: san, đầm mặt đường, lớp đất đắp",
            Walk = 0, WalkWord = "Lề", R = 1.0, Rb = 3.0, Compact = true,
            Layers = new[] { new SiteRoadLayer { Name = "Đất đắp đầm chặt", T = 0.30, Unit = "m3" } },
            PlanColor = "#a1887f"
        }
    };

    /// <summary>
    /// An unknown or null id falls back to All[0], "exist". That type has HasQty false, so a bad id
    /// yields a road with no quantity takeoff. Keep "exist" first in the list.
    /// </summary>
    public static SiteRoadType Get(string id) =>
        All.FirstOrDefault(t => t.Id == id) ?? All[0];
    /// <summary>
    /// 0 means no mesh; the other values are bar diameters in mm, matching MeshD.
    /// </summary>
    public static IReadOnlyList<int> MeshDs { get; } = new[] { 0, 6, 8, 10, 12 }; //0 không có
    /// <summary>
    /// d is in mm and the result is in kg per metre of bar. For example d = 6 gives about 0.222
    /// kg/m, and d = 0 gives 0.
    /// </summary>
    public static double SteelKgPerM(double d) => 0.00617 * d * d;
}
