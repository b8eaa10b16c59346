using System.Text.Json;
using GalvoFen.Anim4D;
using GalvoFen.Browsers;

namespace GalvoFen.Types;

/// <summary>
/// Nguồn loại của hạng mục dựng sẵn (site): rào chắn · ống · rãnh · cáp.
/// Host: <see cref="SiteFenceHost"/>/<see cref="SiteLineHost"/>/<see cref="SiteRouteHost"/>;
/// nguồn phẳng (giống 1:1 <see cref="LibTypeSource"/>).
/// </summary>
public sealed class SiteTypeSource : TypeSource
{
    /// <summary>
    /// The single shared instance; the private constructor keeps it the only one.
    /// </summary>
    public static SiteTypeSource Instance { get; } = new();
    private SiteTypeSource() { }

    public override string Id => "site";
    /// <summary>
    /// Sort position among type sources: terrain uses 10, this source uses 30.
    /// </summary>
    public override int Order => 30;
    public override TypeHostStore Store => SiteHostStore.Instance;
    public override IReadOnlyList<FamilyDef> Families => SiteFamilies.All;

    private static readonly string[] Words =
        { "tuyến rào", "tuyến ống", "tuyến mương", "tuyến cáp", "đường", "đối tượng" };
    public override IReadOnlyList<string> UseWords => Words;

    // Rào / Ống / Rãnh / Cáp — mỗi tuyến thẳng 1 loại · đường MEP nhiều đoạn “nhiều loại” như sàn;
    // “Đối tượng” = vùng/cọc dựng sẵn thuần (idle + cục tĩnh) — Chọn loại trủ cả họ (như Loại mở rộng).

    public override bool Owns(ITypeHost h) => h is SiteHost;

    public override IEnumerable<ITypeHost> Hosts(object? doc) => SiteHost.Of(doc as SiteLayoutDoc);

    public override ITypeHost? Find(object? doc, string id) => SiteHost.Find(doc as SiteLayoutDoc, id);

    public override IReadOnlyList<FamilyDef> FamiliesOf(ITypeHost h)
        => h is SiteHost sh ? sh.Families : Array.Empty<FamilyDef>();

    /// <summary>
    /// A site host has one family, so any other family name gives null instead of a type id.
    /// </summary>
    public override string? GetTypeId(ITypeHost h, string family)
        => h is SiteHost sh && sh.Family?.Id == family ? sh.TypeId : null;

    public override void SetTypeId(ITypeHost h, string family, string id)
    {
        // A family that does not match the host's own family is ignored without error, mirroring
        // GetTypeId.
        if (h is SiteHost sh && sh.Family?.Id == family) sh.TypeId = id;
    }

    public override IReadOnlyList<string> FieldKeys(ITypeHost h)
        => h is SiteHost sh ? sh.FieldKeys : Array.Empty<string>();

    public override object? GetField(ITypeHost h, string key) => (h as SiteHost)?.GetField(key);

    public override void SetField(ITypeHost h, string key, object? v) => (h as SiteHost)?.SetField(key, v);

    /// <summary>
    /// Hosts that are neither routes nor roads fall back to "đối tượng", the last entry of Words.
    /// </summary>
    public override string UseWord(ITypeHost h) => h switch
    {
        SiteRouteHost r => r.Word,
        SiteRoadHost => "đường",
        _ => "đối tượng",
    };
    /// <summary>Cụm trong "Đang dùng cho:" / KL: theo có tịnh không (tuyến ống ≠ đối tượng).</summary>
    public override string GroupWord(ITypeHost h) => h is SiteHost sh ? sh.Word : base.GroupWord(h);
    /// <summary>Nhãn hạng mục theo tham số (bấm → Thuộc tính "Chọn<nhãn>").</summary>
    public override string Label(ITypeHost h) => h is SiteHost sh ? sh.Label : base.Label(h);
    public override string? PreferType(ITypeHost h, FamilyDef f) => SitePlaceTypes.Prefer(h, f);

    public override string SelectorSrc => "site";
    public override TypeSel? BuildSelector(JsonElement edit, JsonElement data) => TypeSelBuilder.Site(edit, data);
    /// <summary>
    /// If any slot comes from the library and the library source is on, the selector is rebuilt
    /// there from the same hosts. The old selector is kept if that returns null.
    /// </summary>
    public override TypeSel? RebuildSelector(TypeSel old)
        => old.Slots.Any(s => s.IsLib) && LibTypeSource.IsOn
            ? LibTypeSource.Instance.Selector(old.Items.Select(i => i.H).ToList()) ?? old
            : base.RebuildSelector(old);

    public override FamilyCmds Browser => SiteFamilyCmds.Instance;
}
