using GalvoFen.Anim4D;
using GalvoFen.Types;
using System.Windows.Media;

namespace GalvoFen.Browsers;

/// <summary>Kéo một loại từ cây Family: không kéo được, đặt ngay một đối tượng, hay vẽ tạo mới.</summary>
public enum TypeDrag { None, Place, Create }

/// <summary>Một gói thư viện Anim hiện như một loại trong cây Family.</summary>
public sealed record FamLib(string Id, string Name, string Group, string Sub, int SubOrder,
    string KindText, string Summary, bool IsSystem, bool HasEdits, bool HasErrors);

/// <summary>Một kiểu có sẵn, chỉ xem (kiểu tuyến hàng rào, tuyến kỹ thuật, đường).</summary>
public sealed record FamSimple(string Id, string Name, string Hint);

/// <summary>Một bộ thông số (đối tượng tham số) của mặt bằng và số đối tượng dùng nó.</summary>
public sealed record FamParamSet(string Kind, string KindName, string Group, string Name, string Lib, int Count);

/// <summary>
/// Dữ liệu cho cây Family (FamilyTreeBuilder.Build), đọc một lần lúc dựng: họ có loại của các nguồn
/// loại, gói thư viện Anim, kiểu tuyến/đường có sẵn, bộ thông số, và số đối tượng đang dùng mỗi thứ
/// trong mặt bằng công trường đang mở.
/// </summary>
public sealed class FamilySource
{
    public FamilySource()
    {
        var site = SafeDoc();
        var libsOn = LibTypeSource.IsOn;
        var packs = AnimLibraryService.ListItems().Select(ToLib).ToList();
        Retaining = TypeSources.Families.Where(f => libsOn || !LibTypeSource.IsLibFamily(f.Id)).ToList();
        if (libsOn)
        {
            // Gói chưa thành loại nào của dự án nằm dưới họ thư viện cùng nhóm.
            var used = TypeService.Instance.All.Select(LibTypeSource.LibOfType).Where(l => l != null).ToHashSet(StringComparer.Ordinal);
            foreach (var l in packs.Where(p => !used.Contains(p.Id)))
            {
                var fam = LibTypeSource.FamilyIdOf(l.Sub.Length > 0 ? l.Group + AnimLibraryService.CategorySep + l.Sub : l.Group);
                if (!FreeLibs.TryGetValue(fam, out var list)) FreeLibs[fam] = list = new List<FamLib>();
                list.Add(l);
            }
        }
        else Libs = packs;

        var items = site?.Items.Where(i => !i.NoCount).ToList() ?? new List<SiteItem>();
        LibCounts = items.Where(i => !i.IsParam).GroupBy(i => i.Lib).ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);
        RouteCounts = (site?.Routes ?? new()).GroupBy(r => r.Type).ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);
        RoadCounts = (site?.Roads ?? new()).GroupBy(r => r.Type).ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);
        Fences = SiteRouteTypes.All.Where(t => !t.IsUtil).Select(t => new FamSimple(t.Id, t.Name, t.Hint)).ToList();
        Utils = SiteRouteTypes.All.Where(t => t.IsUtil).Select(t => new FamSimple(t.Id, t.Name, t.Hint)).ToList();
        Roads = SiteRoadTypes.All.Select(t => new FamSimple(t.Id, t.Name, t.Hint)).ToList();
        Params = items.Where(i => i.IsParam).GroupBy(i => i.Lib).Select(g =>
        {
            var kind = g.First().Param!.Kind;
            var group = AnimLibraryService.SplitCategory(SiteParamKit.CategoryOf(kind)).Group;
            return new FamParamSet(kind, SiteParamKit.KindName(kind), group, g.First().Name, g.Key, g.Count());
        }).ToList();
    }

    private static SiteLayoutDoc? SafeDoc()
    {
        try { return SiteLayoutService.Instance.Doc; } catch (Exception) { return null; }
    }

    private static FamLib ToLib(AnimLibraryItem it)
    {
        var (group, sub) = AnimLibraryService.SplitCategory(AnimLibraryService.CategoryOf(it.Rig));
        return new FamLib(it.Id, it.Name, group, sub, AnimLibraryService.SubGroupOrder(group, sub),
            it.KindText, it.Summary, it.Rig.IsSystem == true, it.HasUserEdits, it.HasErrors);
    }

    public IReadOnlyList<FamilyDef> Retaining { get; }
    public IEnumerable<TypeDef> TypesOf(string familyId) => TypeService.Instance.Of(familyId);
    public TypeUses Uses(string typeId) => TypeService.Instance.Uses(typeId);
    public Func<string, IReadOnlyDictionary<string, object?>, ImageSource?>? RetIcon { get; } = TypePreview.Icon;

    public IReadOnlyList<FamLib> Libs { get; } = Array.Empty<FamLib>();
    public Dictionary<string, List<FamLib>> FreeLibs { get; } = new(StringComparer.Ordinal);
    public IReadOnlyDictionary<string, int> LibCounts { get; }
    public Func<string, ImageSource?>? LibIcon { get; } = TypeSelBuilder.LibThumb;

    public IReadOnlyList<FamSimple> Fences { get; }
    public IReadOnlyList<FamSimple> Utils { get; }
    public IReadOnlyList<FamSimple> Roads { get; }
    public IReadOnlyDictionary<string, int> RouteCounts { get; }
    public IReadOnlyDictionary<string, int> RoadCounts { get; }

    public IReadOnlyList<FamParamSet> Params { get; }
    public Func<string, ImageSource?>? SimpleIcon { get; } = TypePreview.Simple;
}
