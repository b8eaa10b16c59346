using System.Globalization;
using System.Text.Json.Nodes;

namespace GalvoFen.Anim4D;

/// <summary>
/// Loại tuyến hạ tầng (ty/hàng rào, đường ống, mương, cáp): hình học mặc định, trang trí
/// và thông số tiện ích; dựng spec vẽ qua Spec()/SpecUtil()/SpecVertical().
/// </summary>
public sealed class SiteRouteType
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Hint { get; init; } = "";
    /// <summary>Cao/cỡ HÌNH HỌC mặc định (ty phẳng gọi là H = chiều cao chắn).</summary>
    public double H { get; init; } = 2.0;
    public double HMin { get; init; } = 0.6;
    public double HMax { get; init; } = 4.0;
    public double S { get; init; } = 2.5;
    public double SMin { get; init; } = 1.0;
    public double SMax { get; init; } = 6.0;

    // ── trang trí mặc định (lên spec qua Spec()) ──
    public string Panel { get; init; } = "none";        // sheet | mesh | vsheet | none
    public string PanelName { get; init; } = "";
    public double PanelThick { get; init; } = 0.015;
    public string PanelColor { get; init; } = "#8a939b";
    public double PanelBottom { get; init; }
    /// <summary>Cho phép thay màu tấm theo màu truyền vào Spec().</summary>
    public bool HasColor { get; init; }
    public double KickH { get; init; }
    public bool NetOk { get; init; }
    public bool GateLeaf { get; init; }
    public double FootW { get; init; }
    public double FootD { get; init; }
    public double FootH { get; init; }
    public double[]? PlanDash { get; init; }
    public string PostShape { get; init; } = "box";
    public string PostName { get; init; } = "Trụ";
    public double PostW { get; init; } = 0.080;         // cạnh/đường kính trụ
    public double GatePostW { get; init; } = 0.150;
    public string PostColor { get; init; } = "#5f6b73";
    /// <summary>Nắp mũ trụ.</summary>
    public double PostCap { get; init; } = 0.050;
    public IReadOnlyList<SiteRouteRail> Rails { get; init; } = System.Array.Empty<SiteRouteRail>();
    public string GateColor { get; init; } = "#4a5560";
    public string PlanColor { get; init; } = "#263238";
    public double PlanWidth { get; init; } = 0.5;
    public double SheetW { get; init; } = 0.3;
    /// <summary>Mẫu thanh sườn — màu mặc định cho sườn trong SpecVertical().</summary>
    public SiteRouteRail RailTemplate { get; init; } = new("Thanh sườn ngang", 0.0, 0.05, 0.05, "solid", "#7d868c");
    public double RailEvery { get; init; } = 1.0;
    public int RailMin { get; init; } = 3;
    public double BraceAt { get; init; } = 0.7;
    public double BraceD { get; init; } = 0.45;
    /// <summary>Mẫu dải tấm mặc định.</summary>
    public IReadOnlyList<SiteRouteBand> DefBands { get; init; } = System.Array.Empty<SiteRouteBand>();
    public string PostWord { get; init; } = "trụ";
    /// <summary>Nhãn dòng khoảng cách.</summary>
    public string SpacingLabel { get; init; } = "Nhịp trụ (m)";

    // ── thông số tiện ích (rỗng/0 = không dùng) ──
    /// <summary>Mã tiện ích ("water"/"channel"/"power"…); "" = loại ty.</summary>
    public string Util { get; init; } = "";
    /// <summary>Nhãn dòng HÌNH HỌC.</summary>
    public string HLabel { get; init; } = "Cao (m)";
    public double Dn { get; init; }
    public double DnMin { get; init; } = 0.02;
    public double DnMax { get; init; } = 2.00;
    /// <summary>Tên mặc định — UtilName() thêm kích cỡ.</summary>
    public string PipeName { get; init; } = "";
    public string PipeColor { get; init; } = "#1e88e5";
    public string CoverColor { get; init; } = "#37474f";
    public string CableDef { get; init; } = "";
    public double CableR { get; init; } = 0.012;
    /// <summary>Mặc định bố trí ghi chú cáp — none|list|extent.</summary>
    public string BoxModeDef { get; init; } = "none";
    public int BoxNDef { get; init; } = 1;

    public double BoxSDef { get; init; } = 30.0;
    /// <summary>Loại tiện ích (đường ống/mương/cáp) — không gồm ty.</summary>
    public bool IsUtil => Util.Length > 0;

    /// <summary>Tên tiện ích: vật liệu (nếu có) hoặc tên mặc định, kèm kích cỡ theo mm.</summary>
    public string UtilName(double dn, string? material = null)
    {
        // Diameter is in metres and shown in millimetres, for example 0.3 gives 300; any size that
        // rounds to 0 mm leaves the size suffix off.
        int mm = (int)Math.Round(dn * 1000.0);
        var baseName = !string.IsNullOrWhiteSpace(material)
            ? (Util == "channel" ? "Mương " : "Ống ") + material.Trim()
            : PipeName.Length > 0 ? PipeName : Name;
        // Channels are labelled with a width prefix " B" and other utilities with a diameter
        // prefix " D"; the invariant culture keeps the number free of locale separators.
        return baseName + (mm > 0 ? (Util == "channel" ? " B" : " D") + mm.ToString(CultureInfo.InvariantCulture) : "");
    }

    /// <summary>Bề rộng hộp bao theo đường kính.</summary>
    public double BoxW(double dn) => Util switch
    {
        "water"   => 0.4,
        "channel" => dn + 0.3,
        _         => Math.Max(0.6, dn + 0.3),
    };

    /// <summary>Cáp điện.</summary>
    public bool IsPower => Util == "power";
    /// <summary>Tiện ích không phải cáp điện (ống/mương).</summary>
    public bool IsBuried => IsUtil && !IsPower;
    /// <summary>Spec cho tuyến tiện ích (cáp hoặc ống/mương).</summary>
    public JsonObject SpecUtil(SiteRoute r)
    {
        // Power cables take their own branch with a cable name and a pole instead of a box, and
        // they carry no diameter.
        if (IsPower)
        {
            var pwr = new JsonObject
            {
                ["util"] = new JsonObject
                {
                    ["kind"] = "power",
                    ["cable"] = r.CableEff,
                    ["name"] = "Cáp " + r.CableEff,
                    ["color"] = r.Color ?? PipeColor,
                    ["r"] = CableR,
                    ["pole"] = new JsonObject { ["name"] = PostName, ["w"] = PostW, ["color"] = PostColor },
                },
                ["post"] = new JsonObject { ["word"] = PostWord },
            };
            var planP = new JsonObject { ["color"] = PlanColor, ["width"] = PlanWidth };
            // A dash array is written only when it has entries, so a null or empty PlanDash gives
            // a solid plan line.
            if (PlanDash is { Length: > 0 })
            {
                var darrP = new JsonArray();
                foreach (var v in PlanDash) darrP.Add(v);
                planP["dash"] = darrP;
            }
            pwr["plan"] = planP;
            return pwr;
        }

        var dn  = r.DnEff;
        var spec = new JsonObject
        {
            ["util"] = new JsonObject
            {
                ["kind"]  = Util,
                ["dn"]    = dn,
                ["color"] = r.Color ?? PipeColor,
                ["name"]  = !string.IsNullOrWhiteSpace(r.Material) ? UtilName(0, r.Material) : PipeName,
                ["box"]   = new JsonObject
                {
                    ["name"]  = PostName,
                    ["w"]     = Math.Round(BoxW(dn), 3),
                    ["cover"] = CoverColor,
                },
            },
            ["post"] = new JsonObject { ["word"] = PostWord },
        };

        var plan = new JsonObject { ["color"] = PlanColor, ["width"] = PlanWidth };
        if (PlanDash is { Length: > 0 })
        {
            var darr = new JsonArray();
            foreach (var v in PlanDash) darr.Add(v);
            plan["dash"] = darr;
        }
        spec["plan"] = plan;
        return spec;
    }
    /// <summary>
    /// Only these three panel kinds count as a panel, so "none" or any other value does not.
    /// </summary>
    public bool HasPanel => Panel is "sheet" or "mesh" or "vsheet";
    public bool HasFooting => FootW > 0 && FootH > 0;
    /// <summary>Tuyến dọc — tấm kiểu vsheet.</summary>
    public bool Vertical => Panel == "vsheet";


    /// <summary>Spec cho tuyến DỌC: khung, giằng, dải tấm, sườn, cổng và nét 2D.</summary>
    public JsonObject SpecVertical(SiteRoute r)
    {
        var rails = new JsonArray();
        foreach (var ray in r.RailsEff())
            rails.Add(new JsonObject { ["name"] = ray.Name, ["at"] = ray.At, ["h"] = ray.H, ["d"] = ray.D, ["kind"] = ray.Kind, ["color"] = ray.Color ?? RailTemplate.Color });
        var bands = new JsonArray();
        // Bands are stacked upward from the panel bottom, and each band's top becomes the next
        // band's base, for example a 0.2 bottom with bands of 1.0 and 0.8 gives 0.2–1.2 and
        // 1.2–2.0.
        double t = PanelBottom;
        foreach (var band in r.BandsEff())
        {
            // Bands of zero height are not emitted, but their height is still added to the running
            // level, so a negative height lowers the bands that follow.
            if (band.H > 1e-6) bands.Add(new JsonObject { ["b"] = Math.Round(t, 3), ["t"] = Math.Round(t + band.H, 3), ["color"] = band.Color, ["name"] = band.Name ?? "" });
            t += band.H;
        }
        var spec = new JsonObject
        {
            ["post"] = new JsonObject { ["shape"] = "frame", ["w"] = PostW, ["gateW"] = GatePostW, ["color"] = PostColor, ["cap"] = PostCap, ["word"] = PostWord,
                ["brace"] = new JsonObject { ["at"] = BraceAt, ["d"] = BraceD, ["w"] = r.BracePipe, ["h"] = r.BraceHEff, ["dm"] = r.BraceDEff,
                    ["kind"] = r.CurveFrame ? "curve" : "straight" } },
            ["panel"] = new JsonObject { ["kind"] = "vsheet", ["bottom"] = PanelBottom, ["top"] = 0, ["thick"] = PanelThick,
                ["color"] = PanelColor, ["sheetW"] = r.SheetWidth },
            ["bands"] = bands,
            ["rails"] = rails,
            ["gate"]  = new JsonObject { ["leaf"] = GateLeaf, ["kind"] = "sheet", ["color"] = GateColor },
        };
        var planV = new JsonObject { ["color"] = PlanColor, ["width"] = PlanWidth };
        if (PlanDash is { Length: > 0 })
        {
            var darrV = new JsonArray();
            foreach (var v in PlanDash) darrV.Add(v);
            planV["dash"] = darrV;
        }
        spec["plan"] = planV;
        return spec;
    }
    /// <summary>Spec mặc định của loại; <paramref name="color"/> thay màu tấm khi loại cho phép
    /// (HasColor) — rỗng ⇒ màu mặc định.</summary>
    public JsonObject Spec(string? color)
    {
        var rails = new JsonArray();
        foreach (var r in Rails)
        {
            var o = new JsonObject { ["name"] = r.Name, ["at"] = r.At, ["h"] = r.H, ["d"] = r.D, ["kind"] = r.Kind };
            // Unlike the vertical spec, a rail here gets a colour only when it has one of its own.
            if (r.Color != null) o["color"] = r.Color;
            rails.Add(o);
        }
        var spec = new JsonObject
        {
            ["post"] = new JsonObject { ["shape"] = PostShape, ["w"] = PostW, ["gateW"] = GatePostW, ["color"] = PostColor, ["cap"] = PostCap },
            ["panel"] = new JsonObject { ["kind"] = Panel, ["bottom"] = PanelBottom, ["top"] = 0, ["thick"] = PanelThick, ["color"] = HasColor && !string.IsNullOrWhiteSpace(color) ? color : PanelColor },
            ["rails"] = rails,
            ["gate"]  = new JsonObject { ["leaf"] = GateLeaf, ["kind"] = Panel == "mesh" ? "mesh" : "sheet", ["color"] = Panel == "mesh" ? PostColor : GateColor },
        };
        // The kick board is added only for a positive height and uses a fixed thickness and
        // colour.
        if (KickH > 0) spec["kick"] = new JsonObject { ["h"] = KickH, ["thick"] = 0.025, ["color"] = "#c8a165" };
        // A footing is written only when both width and height are positive; a zero depth still
        // passes.
        if (HasFooting)
            spec["footing"] = new JsonObject { ["w"] = FootW, ["d"] = FootD, ["h"] = FootH };
        var plan = new JsonObject { ["color"] = PlanColor, ["width"] = PlanWidth };
        if (PlanDash is { Length: > 0 })
        {
            var darr = new JsonArray();
            foreach (var v in PlanDash) darr.Add(v);
            plan["dash"] = darr;
        }
        spec["plan"] = plan;
        return spec;
    }


}
