using GalvoFen.Anim4D;
using GalvoFen.Browsers;

namespace GalvoFen.Types;

/// <summary>
/// Nguồn loại của thiết bị thư viện đặt trên mặt bằng (<see cref="LibHost"/>): mỗi nhóm thư viện là một họ
/// ("lib:{nhóm}"), mỗi gói thư viện là một loại có sẵn ("@pack:{gói}"), loại của dự án là bản sao của gói
/// (thông số "lib" trỏ tới gói). "Thư viện theo dự án" bật (<see cref="IsOn"/>) khi dự án đã có loại riêng
/// của một họ thư viện; khi tắt, ô Loại đổi thẳng gói.
/// </summary>
public sealed class LibTypeSource : TypeSource
{
    public static LibTypeSource Instance { get; } = new();
    private LibTypeSource() { }

    public const string FamilyPrefix = "lib:";
    public const string PackPrefix = "@pack:";
    public const string LibKey = "lib";

    public override string Id => "lib";
    public override int Order => 35;
    public override TypeHostStore Store => SiteHostStore.Instance;

    public static string FamilyIdOf(string category) => FamilyPrefix + (category ?? "");
    public static bool IsLibFamily(string? familyId) => familyId != null && familyId.StartsWith(FamilyPrefix, StringComparison.Ordinal);

    /// Dự án có loại riêng (không phải gói) của một họ thư viện.
    public static bool IsOn
    {
        get
        {
            try { return TypeService.Instance.All.Any(t => IsLibFamily(t.Family) && !t.IsSystem); }
            catch (Exception) { return false; }
        }
    }

    /// Gói thư viện của loại: loại gói thì chính gói đó, loại dự án thì thông số "lib".
    public static string? LibOfType(TypeDef? t)
    {
        if (t == null || !IsLibFamily(t.Family)) return null;
        if (t.Id.StartsWith(PackPrefix, StringComparison.Ordinal)) return t.Id[PackPrefix.Length..];
        return t.Value(LibKey) is string s && s.Length > 0 ? s : null;
    }

    /// Gói cần đặt khi kéo loại vào mặt bằng (null = không phải loại thư viện).
    public static string? PlaceLibOf(TypeDef? t) => LibOfType(t);

    static readonly ParamDef LibParam = new()
    {
        Key = LibKey, Name = "Gói thư viện", Group = "Thư viện", Kind = ParamKind.Text, IsType = true, Def = "",
        Show = v => LibIndex.NameOf(v as string),
    };

    IReadOnlyDictionary<string, LibIndex.Pack>? _famsOf;
    IReadOnlyList<FamilyDef> _fams = Array.Empty<FamilyDef>();

    /// Họ dựng lại khi danh mục thư viện dựng lại (LibIndex.Invalidate).
    public override IReadOnlyList<FamilyDef> Families
    {
        get
        {
            var all = LibIndex.All;
            if (!ReferenceEquals(all, _famsOf)) { _fams = Build(all); _famsOf = all; }
            return _fams;
        }
    }

    static List<FamilyDef> Build(IReadOnlyDictionary<string, LibIndex.Pack> all) =>
        all.Values.Where(p => !p.Broken).GroupBy(p => p.FamilyId).OrderBy(g => g.Min(p => p.GroupOrder)).Select(g =>
        {
            var first = g.First();
            var packs = g.OrderBy(p => p.SubOrder).ThenBy(p => p.Name, NaturalNameComparer.Instance).ToList();
            return new FamilyDef
            {
                Id = g.Key, Name = first.Category.Length > 0 ? first.Category : "Thiết bị", Group = first.Group.Length > 0 ? first.Group : "Thiết bị thư viện",
                TypeLabel = "Gói thư viện", Params = new[] { LibParam },
                SystemTypes = packs.Select(p => new TypeDef
                {
                    Id = PackPrefix + p.Id, Family = g.Key, Name = p.Name, IsSystem = true,
                    Values = new Dictionary<string, object?>(StringComparer.Ordinal) { [LibKey] = p.Id },
                }).ToList(),
                DefaultTypeId = packs.Count > 0 ? PackPrefix + packs[0].Id : "",
                Summary = v => LibIndex.NameOf(v.TryGetValue(LibKey, out var l) ? l as string : null),
            };
        }).ToList();

    /// Họ của một thiết bị thư viện (theo nhóm của gói nó dùng).
    public FamilyDef? FamilyOf(ITypeHost h) =>
        h is LibHost l && LibIndex.Get(l.Item.Lib) is { } p ? Families.FirstOrDefault(f => f.Id == p.FamilyId) : null;

    public override bool Owns(ITypeHost h) => h is LibHost;
    public override IEnumerable<ITypeHost> Hosts(object doc) => LibHost.Of(doc as SiteLayoutDoc);
    public override ITypeHost Find(object doc, string id) => LibHost.Find(doc as SiteLayoutDoc, id);
    public override IReadOnlyList<FamilyDef> FamiliesOf(ITypeHost h) => FamilyOf(h) is { } f ? new[] { f } : Array.Empty<FamilyDef>();

    /// Loại của thiết bị: loại dự án đã gán, không thì gói nó đang dùng.
    public override string GetTypeId(ITypeHost h, string family)
    {
        if (h is not LibHost l || FamilyOf(h)?.Id != family) return null;
        return !string.IsNullOrEmpty(l.Item.TypeId) ? l.Item.TypeId : PackPrefix + l.Item.Lib;
    }

    /// Gán loại: loại gói thì bỏ loại dự án, loại dự án thì ghi mã loại; cả hai đổi gói theo loại.
    public override void SetTypeId(ITypeHost h, string family, string id)
    {
        if (h is not LibHost l || FamilyOf(h)?.Id != family) return;
        var t = id.StartsWith(PackPrefix, StringComparison.Ordinal) ? null : TypeService.Instance.Get(id);
        l.Item.TypeId = t == null ? null : id;
        var lib = t == null ? id[PackPrefix.Length..] : LibOfType(t);
        if (!string.IsNullOrEmpty(lib)) l.Item.Lib = lib;
    }

    public override string UseWord(ITypeHost h) => "thiết bị";
    public override IReadOnlyList<string> UseWords { get; } = new[] { "thiết bị" };
    public override string SelectorSrc => "site";
    public override FamilyCmds Browser => LibFamilyCmds.Instance;

    /// Ô Loại của các thiết bị đang chọn (mã thiết bị trên mặt bằng).
    public TypeSel? Selector(IReadOnlyList<string> hostIds) =>
        TypeSelBuilder.ByFamily(this, hostIds.Select(i => new TypeSelItem { H = i }).ToList());

    /// Các lựa chọn trong ô Mẫu khi thư viện theo dự án: gói của nhóm và loại dự án của các họ trong nhóm.
    public IEnumerable<LibChoiceRow> Choices(string group)
    {
        var used = new HashSet<string>(LibHost.Of(SiteLayoutService.Instance.Doc).Select(h => h.Item.Lib), StringComparer.Ordinal);
        var fams = Families.Where(f => group.Length == 0 || string.Equals(f.Group, group, StringComparison.CurrentCultureIgnoreCase)).ToList();
        foreach (var f in fams)
        {
            foreach (var t in TypeService.Instance.Of(f.Id).Where(t => !t.IsSystem).OrderBy(t => t.Name, NaturalNameComparer.Instance))
            {
                var lib = LibOfType(t) ?? "";
                yield return new LibChoiceRow { Id = t.Id, Name = t.Name, Lib = lib, Header = f.Name, Summary = LibIndex.NameOf(lib),
                    Tip = t.Name + " (loại của dự án, gói " + LibIndex.NameOf(lib) + ")" };
            }
            foreach (var p in f.SystemTypes)
            {
                var lib = LibOfType(p) ?? "";
                yield return new LibChoiceRow { Id = p.Id, Name = p.Name, Lib = lib, Header = f.Name, Summary = "Gói thư viện",
                    IsFree = !used.Contains(lib), Tip = p.Name + (used.Contains(lib) ? " (gói đang dùng)" : " (gói chưa dùng trong dự án)") };
            }
        }
    }
}
