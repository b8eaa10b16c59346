using System.Text.Json;
using GalvoFen.Browsers;
using GalvoFen.Terrain;

namespace GalvoFen.Types;

/// <summary>
/// Nguồn loại của hố móng (<see cref="TerrainPit"/>) và tuyến tường chắn (<see cref="TerrainWall"/>):
/// chỉ có <b>loại chống giữ theo từng cạnh</b> (sheet/pw/dw); còn vách/đào/thép ở Thuộc tính, vị trí
/// ở khay Đo. Host: <see cref="TerrainHostStore"/> (gốc+tương lai); chọn: <see cref="TerrainSelection"/>.
/// Đăng ký: <see cref="TypeService.Register"/>. Project KL gọi dòng retaining.* ở đây.
/// </summary>
public sealed class TerrainTypeSource : TypeSource
{
    public static TerrainTypeSource Instance { get; } = new();
    private TerrainTypeSource() { }

    public override string Id => "terrain";
    /// <summary>Nhóm "Đo" của KL: hố móng đứng trước tường chắn (= thứ tự pit rồi wall cũ).</summary>
    public override int Order => 10;
    public override TypeHostStore Store => TerrainHostStore.Instance;
    public override IReadOnlyList<FamilyDef> Families => RetainingFamilies.All;

    /// <summary>
    /// Shared field list for pits and walls alike. FieldKeys returns it for every host, and
    /// GetField and SetField must keep the same keys.
    /// </summary>
    public static readonly string[] Keys =
    {
        "sheet", "pwKind", "pwD", "pwSeg",
        "pwCap", "pwCapB", "pwCapH",
        "dwT", "dwGrab", "dwJoint", "dwGuide",
        "dwGuideH", "dwGuideB",
    };
    private static readonly string[] Words = { "hố", "tuyến" };
    public override IReadOnlyList<string> UseWords => Words;

    public override bool Owns(ITypeHost h) => h is ITerrainTypeHost;

    /// <summary>Hố + tường của một dự án (thứ tự pit rồi wall — bảng Loại UI sắp lại rồi).</summary>
    public static IEnumerable<ITerrainTypeHost> HostsOf(TerrainDoc doc)
        => doc.Pits.Cast<ITerrainTypeHost>().Concat(doc.Walls);
    /// <summary>Tra hố/tường theo id trên một dự án cụ thể (null nếu không có).</summary>
    public static ITerrainTypeHost? FindIn(TerrainDoc doc, string? id)
        => string.IsNullOrEmpty(id) ? null : doc.Pits.FirstOrDefault(p => p.Id == id) ?? (ITerrainTypeHost?)doc.Walls.FirstOrDefault(w => w.Id == id);

    public override IEnumerable<ITypeHost> Hosts(object? doc)
        => doc is TerrainDoc d ? HostsOf(d) : Enumerable.Empty<ITypeHost>();
    public override ITypeHost? Find(object? doc, string id) => doc is TerrainDoc d ? FindIn(d, id) : null;

    /// <summary>Họ mà host dùng: hố / wall của cạnh → wall trống/larsen/… · dw; hố có tường biên theo cạnh → mọi cạnh.</summary>
    public override IReadOnlyList<FamilyDef> ActiveFamilies(ITypeHost h)
    {
        // Defaults are all false, so a host that is neither a pit nor a wall gets an empty list.
        bool sheet = false, pw = false, dw = false;
        if (h is TerrainPit p)
        {
            sheet = p.Wall == "larsen";
            pw = p.Wall == "pilewall";
            dw = p.Wall == "diaphragm";
            // Tường biên theo cạnh: mọi cạnh tường đều vào bảng — cạnh nào dùng họ nào bật họ đó
            // (cạnh inherit = lớp cột giữa).
            if (p.EdgeWalls != null && TerrainSoils.CanEdgeWalls(p))
            {
                // An empty fallback kind matches neither prefix, so inheriting edges add nothing
                // when the pit has no base edge kind.
                string lk = TerrainSoils.BaseEdgeKind(p) ?? "";
                // Per-edge walls replace the pit-level sheet and pw flags. The dw flag still comes
                // from p.Wall.
                sheet = pw = false;
                foreach (var raw in p.EdgeWalls)
                {
                    // A null edge inherits the pit's base kind. For example, with base "larsen",
                    // edges [null, "pw…"] turn on both sheet and pw.
                    string k = raw ?? lk;
                    if (k.StartsWith("larsen", StringComparison.Ordinal)) sheet = true;
                    else if (k.StartsWith("pw", StringComparison.Ordinal)) pw = true;
                }
            }
        }
        else if (h is TerrainWall w) { dw = w.IsDw; sheet = w.IsSheet; pw = !w.IsDw && !w.IsSheet; }
        // The list order is fixed as sheet, dw, pw, whatever order the edges are in.
        var l = new List<FamilyDef>(2);
        if (sheet) l.Add(RetainingFamilies.SheetFamily);
        if (dw) l.Add(RetainingFamilies.DwFamily);
        if (pw) l.Add(RetainingFamilies.PwFamily);
        return l;
    }

    public override string? GetTypeId(ITypeHost x, string family)
    {
        if (x is not ITerrainTypeHost t) return null;
        return family switch
        {
            "sheet" => t.SheetTypeId,
            "pw" => t.PwTypeId,
            "dw" => t.DwTypeId,
            _ => null,
        };
    }
    public override void SetTypeId(ITypeHost x, string family, string id)
    {
        if (x is not ITerrainTypeHost t) return;
        switch (family)
        {
            case "sheet": t.SheetTypeId = id; break;
            case "pw": t.PwTypeId = id; break;
            case "dw": t.DwTypeId = id; break;
        }
    }
    public override IReadOnlyList<string> FieldKeys(ITypeHost h) => Keys;
    public override object? GetField(ITypeHost x, string key)
    {
        if (x is not ITerrainTypeHost t) return null;
        return key switch
        {
            "sheet" => t.Sheet,
            "pwKind" => t.PwKind,
            "pwD" => t.PwD,
            "pwSeg" => t.PwSeg,
            "pwCap" => t.PwCap,
            "pwCapB" => t.PwCapB,
            "pwCapH" => t.PwCapH,
            "dwT" => t.DwT,
            "dwGrab" => t.DwGrab,
            "dwJoint" => t.DwJoint,
            "dwGuide" => t.DwGuide,
            "dwGuideH" => t.DwGuideH,
            "dwGuideB" => t.DwGuideB,
            _ => null,
        };
    }
    /// <summary>
    /// Values are cast with "as", so a value of the wrong runtime type writes null. For example, a
    /// boxed int for "pwD" clears the field. Unknown keys are ignored.
    /// </summary>
    public override void SetField(ITypeHost x, string key, object? v)
    {
        if (x is not ITerrainTypeHost t) return;
        switch (key)
        {
            case "sheet": t.Sheet = v as string; break;
            case "pwKind": t.PwKind = v as string; break;
            case "pwD": t.PwD = v as double?; break;
            case "pwSeg": t.PwSeg = v as double?; break;
            case "pwCap": t.PwCap = v as bool?; break;
            case "pwCapB": t.PwCapB = v as double?; break;
            case "pwCapH": t.PwCapH = v as double?; break;
            case "dwT": t.DwT = v as double?; break;
            case "dwGrab": t.DwGrab = v as double?; break;
            case "dwJoint": t.DwJoint = v as string; break;
            case "dwGuide": t.DwGuide = v as bool?; break;
            case "dwGuideH": t.DwGuideH = v as double?; break;
            case "dwGuideB": t.DwGuideB = v as double?; break;
        }
    }
    /// <summary>Chữ cho nhãn Loại + "Chưa khai báo": tuyến tường vs hố (không còn "mép" từ DB cũ).</summary>
    public override string UseWord(ITypeHost h) => h is TerrainWall ? "tuyến" : "hố";

    public override string SelectorSrc => "terrain";
    public override TypeSel? BuildSelector(JsonElement edit, JsonElement data)
    {
        var slots = TypeSelBuilder.ReadTerrain(edit);
        // No slots in the edit means this source contributes no selector.
        return slots.Count == 0 ? null : Selector(slots);
    }
    public override TypeSel? RebuildSelector(TypeSel old) => Selector(old.Items);

    /// <summary>Slot nguồn này gộp từ 1 cụm mép (h1,h2): 1 slot đào + 1 slot từng họ tường có trên cụm.</summary>
    public override TypeSel Selector(IReadOnlyList<TypeSelItem> items)
        => TypeSelBuilder.Terrain(TerrainService.Instance.Doc, TypeService.Instance.All, items, TypeService.Instance.Uses);

    public override FamilyCmds Browser => TerrainFamilyCmds.Instance;
}
