using GalvoFen.Types;
using System.Collections.Generic;
using System.Linq;

namespace GalvoFen.Evnovik;

/// <summary>
/// Nguồn Loại của thư viện EVNOVIK.
/// </summary>
public sealed class EvnovikTypeSource : TypeSource
{
    /// <summary>
    /// Single shared instance; the constructor is private, so every caller goes through this.
    /// </summary>
    public static EvnovikTypeSource Instance { get; } = new EvnovikTypeSource();

    public const string SourceId = "evnovik";
    /// <summary>
    /// Returned by GroupRank for any group that a library template uses.
    /// </summary>
    public const int Rank = -3;

    EvnovikTypeSource() { }

    public override string Id => SourceId;
    public override int Order => 60;
    public override TypeHostStore Store => ElementHostStore.Instance;
    public override TypeHolding Holding => TypeHolding.IdOnly;

    /// <summary>
    /// Builds a new list on each read, so callers get a snapshot of the library's families at that
    /// moment.
    /// </summary>
    public override IReadOnlyList<FamilyDef> Families =>
        EvnovikLibrary.Instance.Families.Select(f => f.Def).ToList();

    /// <summary>Tên dùng cho mục phần tử của bảng và bộ lọc Gán theo loại phần tử.</summary>
    public override IReadOnlyList<string> UseWords => Words();
    public override string SelectorSrc => "element";

    static IReadOnlyList<string> Words()
    {
        var w = EvnovikTemplates.Words.ToList();
        // The generic word is appended only when the templates do not already supply it, so it
        // never appears twice.
        if (!w.Contains("cấu kiện")) w.Add("cấu kiện");
        return w;
    }

    public override bool Owns(ITypeHost h) => h is ElementHost;

    public override IEnumerable<ITypeHost> Hosts(object doc) =>
        ElementHost.Of(doc as ElementDoc);

    /// <summary>
    /// Returns null when the document is not an ElementDoc or has no element with this id.
    /// </summary>
    public override ITypeHost Find(object doc, string id) =>
        (doc as ElementDoc)?.Get(id) != null ? new ElementHost((ElementDoc)doc, id) : null;

    /// <summary>Họ của phần tử = họ của loại nó trỏ tới.</summary>
    public override IReadOnlyList<FamilyDef> FamiliesOf(ITypeHost h)
    {
        var fam = h is ElementHost eh ? EvnovikLibrary.Instance.Get(eh.El?.Fam) : null;
        return fam != null ? new[] { fam.Def } : System.Array.Empty<FamilyDef>();
    }

    /// <summary>Loại mà phần tử trỏ tới trong họ đã cho.</summary>
    public override string GetTypeId(ITypeHost h, string family)
    {
        var e = (h as ElementHost)?.El;
        // An empty Type string counts as no type, so null is returned rather than "".
        return (e != null && e.Fam == family && e.Type.Length > 0) ? e.Type : null;
    }

    /// <summary>Gán thẳng, không kiểm họ.</summary>
    public override void SetTypeId(ITypeHost h, string family, string id)
    {
        if (h is not ElementHost eh || eh.El is not { } e) return;
        // A null id is stored as an empty string, which GetTypeId then reads back as no type.
        eh.Doc.Set(e with { Fam = family, Type = id ?? "" });
    }

    /// <summary>Mẫu dựng đã bị gỡ thì tạm gọi tên chung.</summary>
    public override string UseWord(ITypeHost h) =>
        EvnovikTemplates.Get((h as ElementHost)?.El?.Tpl)?.Word ?? "cấu kiện";

    /// <summary>
    /// Example: word "cấu kiện" and name A1 give: cấu kiện "A1".
    /// </summary>
    public override string Label(ITypeHost h) => UseWord(h) + " \"" + h.Name + "\"";

    /// <summary>Nhỏ hơn mọi mẫu dựng của thư viện.</summary>
    public override int? GroupRank(string group) =>
        EvnovikTemplates.All.Any(t => t.Group == group) ? Rank : null;

    public override GalvoFen.Browsers.FamilyCmds Browser => EvnovikFamilyCmds.Instance;
}
