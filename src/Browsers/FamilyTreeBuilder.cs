/*
 * Turns a FamilySource into the Family Browser's root list: group nodes holding family nodes
 * holding type nodes, each with a count of objects using it and a Vietnamese tooltip. Four kinds
 * of source feed it: retaining families with their types and unused libraries, free libraries
 * bucketed by group and sub-group, the three built-in fence, utility and road view classes, and
 * parameter sets by kind. Each family is filed into a group through one shared dictionary, paired
 * with an order number. Only at the end are groups sorted by GroupOrder, families sorted within
 * them, counts summed upward and parent links set. Keys are prefixed by level and source so
 * FamilyTree.Merge can match nodes across rebuilds.
 */
using GalvoFen.Anim4D;
using GalvoFen.Types;

namespace GalvoFen.Browsers;

/// <summary>
/// Build Revit-Family-Browser-y tree from Types view data (TypeSources + free library).
/// Group → [Family → Type...]; libraries as Type children of category Families.
/// </summary>
public static class FamilyTreeBuilder
{
    /// <summary>
    /// Group and family names that hold the fence, utility and road view classes.
    /// </summary>
    public const string FenceGroup = "Hàng rào, cổng";
    public const string UtilGroup = "Điện nước, tiện ích";
    public const string RoadGroup = "Giao thông tạm";
    public const string FenceFamily = "Hàng rào";
    public const string UtilFamily = "Tuyến kỹ thuật (ống, cáp)";
    public const string RoadFamily = "Đường";
    /// <summary>
    /// Glyphs set on group, family and type nodes respectively.
    /// </summary>
    public const string GroupGlyph = "📁";
    public const string FamilyGlyph = "◫";
    public const string TypeGlyph = "▪";

    /// <summary>
    /// Vietnamese culture used to format every count written into a tooltip.
    /// </summary>
    static readonly System.Globalization.CultureInfo Vi = System.Globalization.CultureInfo.GetCultureInfo("vi-VN");
    /// <summary>
    /// Closing line of library type tooltips; ViewTail closes the tooltips of the built-in
    /// view-class types.
    /// </summary>
    const string LibTail = "Kéo thả vào 3D View hoặc mặt bằng để đặt; chuột phải: Tạo đối tượng, Chọn mọi đối tượng. Bấm đúp: thông tin loại.";
    const string ViewTail = "Loại có sẵn, chỉ xem: đổi kiểu từng tuyến, đường ở cửa sổ Bố trí mặt bằng (chuột phải, Tạo đối tượng).";

    /// <summary>Built-in group order; unknown groups sort last.</summary>
    public static int GroupOrder(string name)
    {
        // A rank from a TypeSources entry wins, and the first source returning a non-null rank
        // decides.
        foreach (var g in TypeSources.All) { if (g.GroupRank(name) is { } rk) return rk; }
        // groups without a source rank: fixed slots, then the library main groups, then the rest
        switch (name)
        {
            case "Tường chắn đất": return -2;
            case "Hệ chống": return -1;
            case "Khác": return 10000;
        }
        // Otherwise the rank is the name's position in the library main groups, compared
        // case-insensitively. A name at index 2 ranks 2, and a name found nowhere ranks 5000,
        // which sorts after those but before "Khác" at 10000.
        var sub = -1;
        for (var i = 0; i < AnimLibraryService.MainGroups.Count; i++)
            if (string.Equals(AnimLibraryService.MainGroups[i], name, StringComparison.CurrentCultureIgnoreCase)) { sub = i; break; }
        return sub >= 0 ? sub : 5000;
    }

    /// <summary>Part of a family's tooltip: how its types are used.</summary>
    static string UseText(int n) => n != 0 ? "đang dùng cho " + n.ToString(Vi) + " đối tượng" : "chưa dùng";

    public static List<FamNode> Build(FamilySource s)
    {
        // Groups are keyed case-insensitively, so names differing only in case share one node.
        // Each entry pairs family nodes with an order number and is sorted only at the end. The
        // local Group function creates a group node on first use.
        var groups = new Dictionary<string, (FamNode Node, List<(int Ord, FamNode Fam)> Kids)>(StringComparer.CurrentCultureIgnoreCase);
        (FamNode Node, List<(int Ord, FamNode Fam)> Kids) Group(string name) =>
            groups.TryGetValue(name, out var g) ? g : groups[name] = (new FamNode
            {
                Key = "g:" + name, Kind = FamKind.Group, Name = name, Glyph = GroupGlyph,
                IsExpanded = name == "Tường chắn đất"   // retaining families are the focus
            }, new());

        // Retaining families are numbered in the order Retaining yields them, so they keep that
        // order inside their group.
        var ord = 0;
        foreach (var f in s.Retaining)
        {
            // Supplies the Tail text that ends each type tooltip; families without a TypeSources
            // entry use FamilyCmds.Default.
            var fb = TypeSources.OfFamily(f.Id)?.Browser ?? FamilyCmds.Default;
            var fam = new FamNode { Key = "f:ret:" + f.Id, Kind = FamKind.Family, Src = "ret", FamilyId = f.Id, Name = f.Name, Glyph = FamilyGlyph };
            // used accumulates the uses of every type so the family can show the combined total
            // and text.
            var used = TypeUses.None; var types = 0;
            foreach (var t in s.TypesOf(f.Id))
            {
                var u = s.Uses(t.Id);
                used = used.Plus(u);
                types++;
                // Lock is 0 for a project type, 1 for a built-in type and 2 for a built-in type
                // edited in the project.
                var typeNode = new FamNode
                {
                    Key = "t:ret:" + t.Id, Kind = FamKind.Type, Src = "ret", FamilyId = f.Id, TypeId = t.Id, Name = t.Name,
                    Glyph = TypeGlyph, Count = u.Total,
                    Lock = t.IsSystem ? (t.IsEdited ? 2 : 1) : 0
                };
                var tip = t.IsSystem ? (t.IsEdited ? "Loại có sẵn, đã sửa trong dự án (Khôi phục mặc định ở chuột phải)." : "Loại có sẵn (không xoá được).") : "Loại của dự án.";
                // TypeTip gets a lookup that ignores its argument and returns this type's uses,
                // already fetched above.
                typeNode.Tip = TypeSelBuilder.TypeTip(f, t, _ => u, tip + "\n" + fb.Tail(f));
                // swatch (or native preview) tied to the current params — re-decodes when they change
                var vals = t.Values; var icon = s.RetIcon;
                // The image key joins the family id with the sorted parameter values, so a type
                // whose values change gets a new key. vals and icon are local copies, so the
                // closure keeps this type's values.
                typeNode.SetImage(f.Id + "|" + ValuesKey(vals), icon == null ? null : () => icon(f.Id, vals));
                fam.Kids.Add(typeNode);
            }
            // Unused libraries attached to this family follow its types, sorted by natural name
            // with Id as tie breaker. They carry no count, so fam.Count below reflects only the
            // real types.
            var freeN = 0;
            if (s.FreeLibs.TryGetValue(f.Id, out var extra))
                foreach (var l in extra.OrderBy(x => x.Name, NaturalNameComparer.Instance).ThenBy(x => x.Id, StringComparer.Ordinal))
                {
                    freeN++;
                    fam.Kids.Add(FreeLib(s, f.Id, f.Name, l));
                }
            fam.Count = used.Total;
            fam.Tip = f.Name + ": " + types.ToString(Vi) + " loại" + (freeN > 0 ? ", " + freeN.ToString(Vi) + " gói thư viện chưa dùng" : "") + ", " + (used.Total == 0 ? "chưa dùng" : "đang dùng cho " + used.Text) + "." +
                       "\nChuột phải: Loại mới, Chọn mọi đối tượng, Tạo đối tượng.";
            // A family with a blank group goes to the retaining-wall group, which Group creates
            // already expanded.
            Group(string.IsNullOrWhiteSpace(f.Group) ? "Tường chắn đất" : f.Group).Kids.Add((ord++, fam));
        }

        // Free libraries: grouped by Group > Sub; one Type per library.
        foreach (var g in s.Libs.GroupBy(l => (l.Group, l.Sub)))
        {
            var groupName = g.Key.Group;
            var fam = g.Key.Sub;
            // A blank group files the family under "Khác". A blank sub-group makes the family take
            // the group's name: group "A" with sub "B" gives key "A/B" shown as "B", while group
            // "A" with no sub gives key and name "A".
            if (string.IsNullOrWhiteSpace(groupName)) groupName = "Khác";
            var famShown = string.IsNullOrWhiteSpace(fam) ? groupName : fam;
            var famKey = string.IsNullOrWhiteSpace(fam) ? groupName : groupName + "/" + fam;
            var famNode = new FamNode { Key = "f:lib:" + famKey, Kind = FamKind.Family, Src = "lib", FamilyId = famKey, Name = famShown, Glyph = FamilyGlyph };
            var sum = 0;
            foreach (var l in g.OrderBy(x => x.Name, NaturalNameComparer.Instance).ThenBy(x => x.Id, StringComparer.Ordinal))
            {
                // Libraries missing from LibCounts count as 0 uses.
                var n = s.LibCounts.TryGetValue(l.Id, out var c) ? c : 0;
                sum += n;
                var parts = new List<string> { famShown + ": " + l.Name };
                if (l.KindText.Length > 0) parts.Add(l.KindText + (l.Summary.Length > 0 ? ", " + l.Summary : ""));
                // Capitalizes the first letter of UseText and ends it with a full stop.
                parts.Add(UseText(n).Substring(0, 1).ToUpper(Vi) + UseText(n).Substring(1) + ".");
                if (l.IsSystem) parts.Add(l.HasEdits ? "Gói hệ thống, đã chỉnh trong máy này." : "Gói hệ thống của thư viện.");
                if (l.HasErrors) parts.Add("Gói còn lỗi: mở thư viện Anim để sửa trước khi đặt.");
                parts.Add(LibTail);
                var typeNode = new FamNode
                {
                    Key = "t:lib:" + l.Id, Kind = FamKind.Type, Src = "lib", FamilyId = famKey, TypeId = l.Id, Name = l.Name,
                    Glyph = TypeGlyph, Count = n, Lock = l.IsSystem ? (l.HasEdits ? 2 : 1) : 0, ReadOnly = true, Broken = l.HasErrors, Tip = string.Join("\n", parts)
                };
                // id is copied so each closure keeps its own library's id.
                var icon = s.LibIcon; var id = l.Id;
                typeNode.SetImage("lib|" + id, icon == null ? null : () => icon(id));
                famNode.Kids.Add(typeNode);
            }
            famNode.Count = sum;
            famNode.Tip = famShown + " (" + groupName + "): " + famNode.Kids.Count.ToString(Vi) + " gói thư viện, mỗi gói là 1 loại; " + UseText(sum) + ".";
            // The family sorts within its group by the smallest SubOrder among its libraries.
            var minSub = g.Min(x => x.SubOrder);
            Group(groupName).Kids.Add((minSub, famNode));
        }

        // The three route/road view classes, each its own Family with fixed built-in types.
        if (s.Fences.Count > 0)
            Group(FenceGroup).Kids.Add((-10, SimpleNodes("route", "fence", FenceFamily, "route", s.Fences, s.RouteCounts, "tuyến")));
        // Order -10 places each view-class family ahead of families with higher order numbers in
        // the same group. An empty list adds no family.
        if (s.Utils.Count > 0)
            Group(UtilGroup).Kids.Add((-10, SimpleNodes("route", "util", UtilFamily, "route", s.Utils, s.RouteCounts, "tuyến")));
        if (s.Roads.Count > 0)
            Group(RoadGroup).Kids.Add((-10, SimpleNodes("road", "road", RoadFamily, "road", s.Roads, s.RoadCounts, "đường")));

        // Parameter sets: one Family per kind, one read-only Type per set; without a group they go under "Khác".
        foreach (var kg in s.Params.GroupBy(p => p.Kind))
        {
            // The first set of each kind supplies the group and the family name for the whole
            // kind.
            var first = kg.First();
            var group = string.IsNullOrWhiteSpace(first.Group) ? "Khác" : first.Group;
            var fam = new FamNode { Key = "f:param:" + kg.Key, Kind = FamKind.Family, Src = "param", FamilyId = kg.Key, Name = first.KindName, Glyph = FamilyGlyph };
            var total = 0;
            foreach (var p in kg.OrderBy(x => x.Name, NaturalNameComparer.Instance).ThenBy(x => x.Lib, StringComparer.Ordinal))
            {
                // total sums the sets' own counts for the family badge.
                total += p.Count;
                var typeNode = new FamNode
                {
                    Key = "t:param:" + p.Lib, Kind = FamKind.Type, Src = "param", FamilyId = kg.Key, TypeId = p.Lib,
                    Name = p.Name, Glyph = TypeGlyph, Count = p.Count, ReadOnly = true,
                    Tip = first.KindName + ": " + p.Name + "\n" + UseText(p.Count).Substring(0, 1).ToUpper(Vi) + UseText(p.Count).Substring(1) + " (cùng bộ thông số)." +
                          "\nKéo thả vào 3D View hoặc mặt bằng để đặt thêm 1 cái giống hệt; đổi chữ, kích thước ở cửa sổ Bố trí mặt bằng."
                };
                // Every parameter set shares the one "simple|site" image.
                var icon = s.SimpleIcon; const string kind = "site";
                typeNode.SetImage("simple|" + kind, icon == null ? null : () => icon(kind));
                fam.Kids.Add(typeNode);
            }
            fam.Count = total;
            fam.Tip = first.KindName + ": " + fam.Kids.Count.ToString(Vi) + " bộ thông số đang có trong dự án; " + UseText(total) + ".";
            Group(group).Kids.Add((1000, fam));
        }

        // Groups by rank then name; families by their order then name.
        var list = new List<FamNode>();
        // Groups sort by GroupOrder with ties broken by name, ignoring case. Their families then
        // sort by order number, ties again by name.
        foreach (var g in groups.Values.OrderBy(g => GroupOrder(g.Node.Name)).ThenBy(g => g.Node.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            if (g.Kids.Count == 0) continue;
            var cnt = 0;
            foreach (var (_, fam) in g.Kids.OrderBy(x => x.Ord).ThenBy(x => x.Fam.Name, StringComparer.CurrentCultureIgnoreCase)) { g.Node.Kids.Add(fam); cnt += fam.Count; }
            // A group's count is the sum of its families' counts.
            g.Node.Count = cnt;
            g.Node.Tip = g.Node.Name + ": " + g.Node.Kids.Count.ToString(Vi) + " Family; " + UseText(cnt) + ".";
            list.Add(g.Node);
        }
        // Nodes are built without Parent, so SetParents walks each root and links every descendant
        // to its parent.
        foreach (var n in list) FamilyTree.SetParents(n);
        return list;

        // Family + plain read-only types for the three built-in view classes.
        FamNode SimpleNodes(string src, string famKey, string famName, string kind, IEnumerable<FamSimple> types, IReadOnlyDictionary<string, int> counts, string what)
        {
            // The key carries both src and famKey, as in "f:route:fence", so fence and utility
            // families stay distinct although both use src "route".
            var fam = new FamNode { Key = "f:" + src + ":" + famKey, Kind = FamKind.Family, Src = src, FamilyId = famKey, Name = famName, Glyph = FamilyGlyph };
            var sum = 0;
            foreach (var t in types)
            {
                // Types missing from counts count as 0; what names the unit in the tooltip
                // sentence.
                var n = counts.TryGetValue(t.Id, out var c) ? c : 0;
                sum += n;
                var node = new FamNode
                {
                    Key = "t:" + src + ":" + t.Id, Kind = FamKind.Type, Src = src, FamilyId = famKey, TypeId = t.Id, Name = t.Name,
                    Glyph = TypeGlyph, Count = n, Lock = 1, ReadOnly = true,
                    Tip = famName + ": " + t.Name + (t.Hint.Length > 0 ? "\n" + t.Hint : "") + "\n" + (n == 0 ? "Chưa dùng." : "Đang dùng cho " + n.ToString(Vi) + " " + what + ".") +
                          "\n" + ViewTail
                };
                // All types of one view class share the image for their kind.
                var icon = s.SimpleIcon;
                node.SetImage("simple|" + kind, icon == null ? null : () => icon(kind));
                fam.Kids.Add(node);
            }
            fam.Count = sum;
            fam.Tip = famName + ": " + fam.Kids.Count.ToString(Vi) + " kiểu có sẵn; " + UseText(sum) + ".";
            return fam;
        }
    }

    /// <summary>
    /// Builds the node for a library not yet used in the project: read-only, marked Free, flagged
    /// Broken when it has errors, and with no Count set.
    /// </summary>
    static FamNode FreeLib(FamilySource s, string famId, string famName, FamLib l)
    {
        var parts = new List<string> { famName + ": " + l.Name };
        if (l.KindText.Length > 0) parts.Add(l.KindText + (l.Summary.Length > 0 ? ", " + l.Summary : ""));
        parts.Add("Gói thư viện chưa dùng trong dự án: đặt 1 cái thì tự có loại mang tên gói, đổi tên, nhân bản ở loại đó.");
        if (l.HasErrors) parts.Add("Gói còn lỗi: mở thư viện Anim để sửa trước khi đặt.");
        parts.Add(LibTail);
        var n = new FamNode
        {
            Key = "t:lib:" + l.Id, Kind = FamKind.Type, Src = "lib", FamilyId = famId, TypeId = l.Id, Name = l.Name,
            Glyph = TypeGlyph, ReadOnly = true, Free = true, Broken = l.HasErrors, Tip = string.Join("\n", parts)
        };
        // The locals are copied so the image factory keeps this library's id.
        var icon = s.LibIcon; var id = l.Id;
        n.SetImage("lib|" + id, icon == null ? null : () => icon(id));
        return n;
    }

    /// <summary>Stable key of a type's param values, used for the icon cache.</summary>
    public static string ValuesKey(IReadOnlyDictionary<string, object> v) => v == null ? "" :
        string.Join(";", v.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => kv.Key + "=" + (kv.Value is double d ? d.ToString("R", System.Globalization.CultureInfo.InvariantCulture) : kv.Value?.ToString() ?? "")));
}
