/*
 * Builds the TypeSel card data for the properties panel from whatever is selected. From sends an
 * edit descriptor to the TypeSources entry named by its "src" string, and falls back to Ifc when
 * there is no descriptor. Terrain and Shore turn terrain items read by ReadTerrain into one slot
 * per retaining or shoring family, and collapse to a single Multi slot when the families are
 * mixed. Site covers library items, routes and roads, and ByFamily covers generic type sources. A
 * slot names a current type only when every host resolves to the same type id; otherwise it shows
 * "Nhiều loại" and cannot be edited. Thumbnails go into the static ThumbCache, which is guarded by
 * a lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using GalvoFen.Terrain;
namespace GalvoFen.Types;

/// <summary>
/// Dựng TypeSel (các thẻ loại) cho ô thông số theo nguồn của đối tượng đang chọn.
/// </summary>
public static class TypeSelBuilder
{
    /// <summary>
    /// Edit tip for site slots whose type cannot be edited here: routes, roads and library items
    /// that cannot be swapped.
    /// </summary>
    const string SiteEditTip = "Loại của thiết bị thư viện, tuyến ống, cáp chỉ xem ở đây: 1 gói thư viện là 1 loại; đổi kiểu tuyến ống, cáp ở dòng bên dưới.";

    /// <summary>
    /// Edit tip used only when the selected library items can be swapped to another template.
    /// </summary>
    const string LibEditTip = "1 gói thư viện là 1 loại: sửa mô hình, khớp, nhóm của gói ở thư viện Anim. Đổi sang mẫu khác thì bấm ô chọn ở trên.";

    /// <summary>
    /// Reads property k of an object element as text. Strings come back as their value, with null
    /// turned into "". Numbers come back as raw JSON text, so 12.50 stays "12.50". A missing key,
    /// any other value kind, or a non-object element gives "", so callers test Length == 0 for
    /// "absent".
    /// </summary>
    static string Str(JsonElement e, string k)
    {
        return e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v)
            ? v.ValueKind switch { JsonValueKind.String => v.GetString() ?? "", JsonValueKind.Number => v.GetRawText(), _ => "" }
            : "";
    }

    /// <summary>
    /// Two-level lookup of data[group][key]. A group that is missing or is not an object yields "",
    /// because Str rejects non-objects.
    /// </summary>
    static string G(JsonElement data, string group, string key)
    {
        return data.ValueKind == JsonValueKind.Object && data.TryGetProperty(group, out var g) ? Str(g, key) : "";
    }

    /// <summary>
    /// Any exception in a builder is swallowed and gives null, which means no type card is shown.
    /// </summary>
    public static TypeSel From(JsonElement? edit, JsonElement data)
    {
        try
        {
            // An unknown "src" makes BySelector return null, and the ?. call then returns null
            // without falling back to Ifc.
            if (edit is { ValueKind: JsonValueKind.Object } ed)
                return TypeSources.BySelector(Str(ed, "src"))?.BuildSelector(ed, data);
            // With no edit descriptor, only IFC identity data can supply a type.
            return Ifc(data);
        }
        catch { return null; }
    }

    /// <summary>
    /// Dựng lại TypeSel trên trạng thái hiện tại (sau khi đổi loại).
    /// </summary>
    public static TypeSel Rebuild(TypeSel old)
    {
        // With no items there is nothing to rebuild from, so the same instance comes back.
        if (old == null || old.Items.Count == 0) return old;
        try
        {
            // If the source is unknown or rebuilding throws, the old selector is kept instead of
            // clearing the card.
            var src = TypeSources.BySelector(old.Src);
            return src == null ? old : src.RebuildSelector(old);
        }
        catch { return old; }
    }

    /// <summary>
    /// True only when the selector's source exists and reports SelectorFollowsTypes; a null
    /// selector or unknown source gives false.
    /// </summary>
    public static bool FollowsTypes(TypeSel sel) => sel != null && TypeSources.BySelector(sel.Src)?.SelectorFollowsTypes == true;


    /// <summary>
    /// Turns a site edit descriptor into items that all share the descriptor's "kind" in T and
    /// carry one id each in H. Duplicate ids are kept.
    /// </summary>
    public static List<TypeSelItem> ReadIds(JsonElement ed)
    {
        var items = new List<TypeSelItem>();
        // A non-object descriptor gives an empty list; it does not throw.
        if (ed.ValueKind != JsonValueKind.Object) return items;

        var kind = Str(ed, "kind");
        var ids = new List<string>();

        // Only non-empty strings from the "ids" array are taken; other entries are skipped.
        if (ed.TryGetProperty("ids", out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var x in arr.EnumerateArray())
                if (x.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(x.GetString()))
                    ids.Add(x.GetString()!);
        }

        var single = Str(ed, "id");
        // The single "id" is used only when the array produced nothing. For example, ids ["a","b"]
        // with id "c" yields items a and b, and "c" is ignored.
        if (ids.Count == 0 && single.Length > 0) ids.Add(single);

        foreach (var id in ids)
            items.Add(new TypeSelItem { T = kind, H = id });

        return items;
    }

    /// <summary>
    /// Reads the terrain "sel" array into items. A missing "sel", or a "sel" that is not an array,
    /// gives an empty list.
    /// </summary>
    public static List<TypeSelItem> ReadTerrain(JsonElement ed)
    {
        var items = new List<TypeSelItem>();
        if (!ed.TryGetProperty("sel", out var arr) || arr.ValueKind != JsonValueKind.Array) return items;

        foreach (var x in arr.EnumerateArray())
        {
            if (x.ValueKind != JsonValueKind.Object) continue;
            var t = Str(x, "t");
            var h = Str(x, "h");
            // Entries without both a kind (t) and a host id (h) cannot be grouped, so they are
            // dropped.
            if (t.Length == 0 || h.Length == 0) continue;
            // W is set only for a literal JSON true. N falls back to 0 when absent or not an
            // Int32. L stays null unless it is an integer, and Shore treats null as "no level".
            items.Add(new TypeSelItem
            {
                T = t,
                H = h,
                W = x.TryGetProperty("w", out var w) && w.ValueKind == JsonValueKind.True,
                N = x.TryGetProperty("n", out var n) && n.ValueKind == JsonValueKind.Number && n.TryGetInt32(out var i) ? i : 0,
                S = Str(x, "s"),
                K = Str(x, "k"),
                L = x.TryGetProperty("l", out var lv) && lv.ValueKind == JsonValueKind.Number && lv.TryGetInt32(out var li) ? li : (int?)null,
            });
        }
        return items;
    }

    /// <summary>
    /// Counting unit for a retaining family id. Only "dw" and "pw" have their own word; every other
    /// id, including "sheet", gets the default.
    /// </summary>
    static string UnitOf(string fam) => fam switch { "dw" => "panel", "pw" => "cọc", _ => "cây" };

    /// <summary>
    /// Wall wording per family id, with the same fallback rule as UnitOf.
    /// </summary>
    static string WallWord(string fam) => fam switch { "dw" => "tường vây", "pw" => "tường cọc", _ => "tường cừ" };

    /// <summary>
    /// Placeholder slot for a selection that spans several families. It sets no Family, TypeId or
    /// Hosts, so it names no type to change or edit.
    /// </summary>
    static TypeSlot Multi(int count) => new()
    {
        FamilyName = "Nhiều Family",
        TypeName = "Nhiều loại",
        Image = TypePreview.Simple("multi"),
        Footer = "Đang chọn (" + count.ToString(CultureInfo.InvariantCulture) + ")",
        Tip = "Các đối tượng đang chọn thuộc nhiều Family: chọn các đối tượng cùng Family để đổi loại.",
        EditTip = "Chọn các đối tượng cùng 1 loại để sửa loại.",
        Count = count,
    };

    /// <summary>Tip của 1 card: tên loại, tóm tắt, dùng hiện tại, Type Mark và dòng chân — nhất quán giữa các card.</summary>
    public static string TypeTip(FamilyDef f, TypeDef t, System.Func<string, TypeUses> uses, string tail = null)
    {
        // Every card tip starts with "Family: Type". The lines after it are added only when they
        // carry content.
        var lines = new List<string> { f.Name + ": " + t.Name };
        // The summary is built from the type's values after the family canonicalises them; an
        // empty summary is left out.
        var s = f.Summary(f.Canon(t.Values));
        if (s.Length > 0) lines.Add(s);
        // The usage line appears only when a uses callback is supplied; callers that pass null get
        // a shorter tip.
        if (uses != null) lines.Add(uses(t.Id).Line);
        if (!string.IsNullOrWhiteSpace(t.TypeMark)) lines.Add("Type Mark: " + t.TypeMark);
        // A caller-supplied tail replaces the default "click to choose another type" line.
        lines.Add(tail ?? "Bấm để chọn loại khác cho các đối tượng đang chọn.");
        return string.Join("\n", lines);
    }

    public static TypeSel Terrain(TerrainDoc doc, IReadOnlyList<TypeDef> types, IReadOnlyList<TypeSelItem> items, System.Func<string, TypeUses> uses = null)
    {
        // An empty selection has no card.
        if (items.Count == 0) return null;
        // Items are split by kind. "pit" items go to the pit path and "sheet", "pw" and "dw" go to
        // the wall path. Any other kind, except "shore", is ignored below.
        var piles = items.Where(i => i.T == "pit").ToList();
        var walls = items.Where(i => i.T is "sheet" or "pw" or "dw").ToList();
        var shore = items.Any(i => i.T == "shore");
        var all = items.ToList();

        // A pure shoring selection is delegated to Shore. Shoring mixed with pits or walls cannot
        // share one type, so it collapses to Multi.
        if (shore) return piles.Count + walls.Count == 0 ? Shore(doc, types, items, uses) : new TypeSel { Src = "terrain", Items = all, Slots = { Multi(items.Count) } };

        // Pits and walls together also span families, so the result is Multi.
        if (piles.Count > 0 && walls.Count > 0)
            return new TypeSel { Src = "terrain", Items = all, Slots = { Multi(items.Count) } };

        if (walls.Count > 0)
        {
            // Walls from different families, for example sheet plus dw, also collapse to Multi.
            var fams = walls.Select(i => i.T).Distinct().ToList();
            if (fams.Count > 1) return new TypeSel { Src = "terrain", Items = all, Slots = { Multi(items.Count) } };

            // The ! assumes each of "sheet", "pw" and "dw" is a registered retaining family.
            var cls = RetainingFamilies.Get(fams[0])!;
            // Several selected panels can share one host, so ids are deduplicated before lookup.
            // Hosts that are not found, or where this family is not active, are dropped.
            var sel = walls.Select(i => i.H).Distinct(System.StringComparer.Ordinal)
                .Select(id => TypeCore.Host(doc, id)).Where(h => h != null && TypeCore.IsActive(h, cls.Id)).Select(h => h!).ToList();

            // If none of the hosts carry the family, the card is hidden.
            if (sel.Count == 0) return null;

            var ids = sel.Select(h => TypeCore.CurrentTypeId(h, cls, types)).Distinct().ToList();
            // A current type exists only when all hosts agree on one id and that id is present in
            // types; otherwise the slot shows "Nhiều loại".
            var current = ids.Count == 1 ? types.FirstOrDefault(x => x.Id == ids[0]) : null;

            string note = null;

            if (sel.Count == 1)
            {
                var host = sel[0];
                // The piece count is the largest N among items of this host, or 0 when none are
                // given. With 0 the count is left out of the note; otherwise two items with N 12
                // on a "pw" host read "(12 cọc)".
                var hostCount = walls.Where(w => w.H == host.Id).Select(w => w.N).DefaultIfEmpty(0).Max();
                // A TerrainWall host is a whole route, so the note names the route. Any other host
                // is a pit, so the note names the wall of that pit.
                var whole = host is TerrainWall;
                note = "Áp cho cả " + (whole ? "tuyến \"" + host.Name + "\""
                        : WallWord(cls.Id) + " của hố \"" + host.Name + "\"")
                    + (hostCount > 0 ? " (" + hostCount.ToString(CultureInfo.InvariantCulture) + " " + UnitOf(cls.Id) + ")" : "")
                    + ": loại ở trên và thông số ở nhóm " + (whole ? "Cả tuyến" : "Cả tường của hố") + ".";
            }
            else
            {
                note = "Đổi loại thì áp cho cả " + sel.Count.ToString(CultureInfo.InvariantCulture) + " tường, tuyến chứa các phần đang chọn.";
            }

            // Footer and Count use the number of selected items, while Hosts holds the
            // deduplicated hosts. For example, five panels of one wall give a footer of 5 and one
            // host.
            var wallSlot = new TypeSlot
            {
                Family = cls.Id,
                FamilyName = cls.Name,
                TypeName = current?.Name ?? "Nhiều loại",
                TypeId = current?.Id,
                Hosts = sel.Select(h => h.Id).ToList(),
                CanChange = true,
                CanEdit = current != null,
                Footer = cls.Name + " (" + walls.Count.ToString(CultureInfo.InvariantCulture) + ")",
                Note = note,
                Tip = current != null ? TypeTip(cls, current, uses, null) : "Các đối tượng đang chọn khác loại. Chọn 1 loại để đổi cho tất cả.",
                EditTip = current != null ? ("Sửa thông số của loại \"" + current.Name + "\" (mọi đối tượng cùng loại đổi theo), nhân bản, đổi tên loại") : "Chọn các đối tượng cùng 1 loại để sửa loại.",
                Image = current != null ? TypePreview.Icon(cls.Id, current.Values) : TypePreview.Simple("multi"),
                Count = walls.Count,
            };

            return new TypeSel { Src = "terrain", Items = all, Slots = { wallSlot } };
        }

        // This is reached only with pits and no walls or shoring. If items of other kinds alone
        // reach here, pits stays empty and the result is null.
        var pits = piles.Select(i => i.H).Distinct(System.StringComparer.Ordinal)
            .Select(id => doc.Pits.FirstOrDefault(p => p.Id == id)).Where(p => p != null).Select(p => p!).ToList();

        if (pits.Count == 0) return null;

        var sel2 = new TypeSel { Src = "terrain", Items = all };

        // One slot is built per retaining family that is active on any selected pit, in
        // RetainingFamilies.All order. A pit with two active families is listed in both slots.
        foreach (var cls in RetainingFamilies.All)
        {
            var m = pits.Where(p => TypeCore.IsActive(p, cls.Id)).ToList();
            if (m.Count == 0) continue;

            var ids = m.Select(h => TypeCore.CurrentTypeId(h, cls, types)).Distinct().ToList();
            var current = ids.Count == 1 ? types.FirstOrDefault(x => x.Id == ids[0]) : null;

            sel2.Slots.Add(new TypeSlot
            {
                Family = cls.Id,
                FamilyName = cls.Name,
                TypeName = current?.Name ?? "Nhiều loại",
                TypeId = current?.Id,
                Hosts = m.Select(h => h.Id).ToList(),
                CanChange = true,
                CanEdit = current != null,
                Footer = cls.TypeLabel + " (" + m.Count.ToString(CultureInfo.InvariantCulture) + " hố)",
                Tip = current != null ? TypeTip(cls, current, uses, null) : "Các hố đang chọn khác loại. Chọn 1 loại để đổi cho tất cả.",
                EditTip = current != null ? ("Sửa thông số của loại \"" + current.Name + "\" (mọi đối tượng cùng loại đổi theo), nhân bản, đổi tên loại") : "Chọn các hố cùng 1 loại để sửa loại.",
                Image = current != null ? TypePreview.Icon(cls.Id, current.Values) : TypePreview.Simple("multi"),
                Count = m.Count,
            });
        }

        // The shared note goes only on the last slot, so it appears once below all the family
        // cards.
        if (sel2.Slots.Count > 0)
        {
            var last = sel2.Slots[^1];

            // The slot is rebuilt field by field to add the note. Any property later set on the
            // slots above must also be copied here, or it is lost on the last slot.
            sel2.Slots[^1] = new TypeSlot
            {
                Family = last.Family,
                FamilyName = last.FamilyName,
                TypeName = last.TypeName,
                TypeId = last.TypeId,
                Hosts = last.Hosts,
                CanChange = last.CanChange,
                CanEdit = last.CanEdit,
                Footer = last.Footer,
                Tip = last.Tip,
                EditTip = last.EditTip,
                Image = last.Image,
                Count = last.Count,
                Note = "Loại áp cho cả tường của hố. Thông số đối tượng (dài, ngàm, cách đóng, bố trí...) ở nhóm Cả tường của hố."
            };

            return sel2;
        }

        // No retaining family is active, so the pits are plain excavations. Wall codes are mapped
        // to display names through TerrainSoils.Walls, unknown codes are shown raw, and a null
        // code becomes "".
        var kinds = pits.Select(p => TerrainSoils.Walls.TryGetValue(p.Wall ?? "", out var wk) ? wk : p.Wall ?? "").Distinct().ToList();

        // This slot has no Family or Hosts, so the card is only informational.
        sel2.Slots.Add(new TypeSlot
        {
            FamilyName = "Hố đào",
            TypeName = kinds.Count == 1 ? kinds[0] : "Nhiều kiểu vách",
            Footer = "Hố đào (" + pits.Count.ToString(CultureInfo.InvariantCulture) + ")",
            Tip = "Vách hố không có tường chắn đất nên không có loại. Đổi vách hố ở cửa sổ Địa hình.",
            EditTip = "Hố mái dốc, vách đứng không có loại tường chắn đất.",
            Image = TypePreview.Simple("pit"),
            Count = pits.Count,
        });

        return sel2;
    }

    /// <summary>
    /// Maps a shoring part code to its family. Unknown codes give null, which makes Shore reject
    /// the whole selection.
    /// </summary>
    static FamilyDef ShoreFamilyOf(TypeSelItem i) => i.S switch
    {
        "kp" => ShoringFamilies.KpFamily,
        "m" => ShoringFamilies.StrutFamily,
        "w" => ShoringFamilies.WalerFamily,
        _ => null,
    };

    /// <summary>
    /// Kingpost items are hosted per pit. Other parts need a non-negative level L, and otherwise
    /// get a null host that is filtered out later.
    /// </summary>
    static string ShoreHostOf(TypeSelItem i)
        => i.S == "kp" ? ShoreHost.KpId(i.H) : i.L is int lv && lv >= 0 ? ShoreHost.LevelId(i.H, lv) : null;

    public static TypeSel Shore(TerrainDoc doc, IReadOnlyList<TypeDef> types, IReadOnlyList<TypeSelItem> items, System.Func<string, TypeUses> uses = null)
    {
        var all = items.ToList();
        var fams = items.Select(ShoreFamilyOf).ToList();

        // A single unrecognised part hides the card for the whole selection.
        if (fams.Any(f => f == null)) return null;
        // Parts from different shoring families cannot share one type.
        if (fams.Select(f => f.Id).Distinct().Count() > 1)
            return new TypeSel { Src = "terrain", Items = all, Slots = { Multi(items.Count) } };

        var cls = fams[0]!;
        // Hosts are deduplicated by id before lookup, and only hosts that are found and Active are
        // kept.
        var hs = items.Select(ShoreHostOf).Where(x => x != null).Distinct(System.StringComparer.Ordinal)
            .Select(id => ShoreHost.Find(doc, id)).Where(h => h != null && h.Active).Select(h => h!).ToList();
        // If all parts lack a usable host, there is no card.
        if (hs.Count == 0) return null;

        var tids = hs.Select(h => TypeCore.CurrentTypeId(h, cls, types)).Distinct().ToList();
        var current = tids.Count == 1 ? types.FirstOrDefault(x => x.Id == tids[0]) : null;

        string note;
        // The wording depends on the family id: "kp" names the pit, "waler" the level's walers,
        // and the remaining family the whole strut set of the level.
        if (hs.Count == 1)
        {
            var h = hs[0];
            note = cls.Id == "kp" ? "Áp cho mọi kingpost của hố \"" + h.Pit.Name + "\"."
                : cls.Id == "waler" ? "Áp cho mọi dầm biên của " + h.Label + " (cạnh sửa riêng ở mặt bằng hệ chống giữ như đã sửa)."
                : "Áp cho cả " + h.Label + ": thanh chống, thanh giằng, thanh chống góc, thanh chéo.";
        }
        else note = "Đổi loại thì áp cho cả " + TypeCore.WhoText(hs.Cast<ITypeHost>().ToList()) + " chứa các phần đang chọn.";

        // As in the wall path, Footer and Count count the selected parts, while Hosts lists the
        // distinct hosts.
        var slot = new TypeSlot
        {
            Family = cls.Id,
            FamilyName = cls.Name,
            TypeName = current?.Name ?? "Nhiều loại",
            TypeId = current?.Id,
            Hosts = hs.Select(h => h.Id).ToList(),
            CanChange = true,
            CanEdit = current != null,
            Footer = cls.Name + " (" + items.Count.ToString(CultureInfo.InvariantCulture) + ")",
            Note = note,
            Tip = current != null ? TypeTip(cls, current, uses, null) : "Các phần đang chọn khác loại. Chọn 1 loại để đổi cho tất cả.",
            EditTip = current != null ? ("Sửa thông số của loại \"" + current.Name + "\" (mọi đối tượng cùng loại đổi theo), nhân bản, đổi tên loại") : "Chọn các phần cùng 1 loại để sửa loại.",
            Image = current != null ? TypePreview.Icon(cls.Id, current.Values) : TypePreview.Simple("multi"),
            Count = items.Count,
        };

        var sel = new TypeSel { Src = "terrain", Items = all, Slots = { slot } };
        // Strut levels also carry a bracket type, so a second card is added for the same level
        // hosts.
        if (cls.Id == "strut") sel.Slots.Add(BrkSlot(hs, types, uses));
        return sel;
    }

    /// <summary>Loại ke đỡ thanh trên kingpost, theo tầng chống.</summary>
    static TypeSlot BrkSlot(IReadOnlyList<ShoreHost> hs, IReadOnlyList<TypeDef> types, System.Func<string, TypeUses> uses)
    {
        var f = ShoringFamilies.BrkFamily;
        // The bracket type is resolved for each level separately from its strut type. Levels that
        // agree on the strut type can still show "Nhiều loại" here.
        var tids = hs.Select(h => TypeCore.CurrentTypeId(h, f, types)).Distinct().ToList();
        var current = tids.Count == 1 ? types.FirstOrDefault(x => x.Id == tids[0]) : null;
        // A single level is named by its label; several levels are summarised by TypeCore.WhoText.
        var who = hs.Count == 1 ? hs[0].Label : TypeCore.WhoText(hs.Cast<ITypeHost>().ToList());
        return new TypeSlot
        {
            Family = f.Id,
            FamilyName = f.Name,
            TypeName = current?.Name ?? "Nhiều loại",
            TypeId = current?.Id,
            Hosts = hs.Select(h => h.Id).ToList(),
            CanChange = true,
            CanEdit = current != null,
            Footer = f.Name + " (" + hs.Count.ToString(CultureInfo.InvariantCulture) + " tầng chống)",
            Note = "Áp cho mọi ke đỡ thanh trên kingpost của " + who + ".",
            Tip = current != null ? TypeTip(f, current, uses, null) : "Các tầng chống đang chọn khác loại ke đỡ. Chọn 1 loại để đổi cho tất cả.",
            EditTip = current != null ? ("Sửa thông số của loại \"" + current.Name + "\" (mọi tầng chống cùng loại đổi theo), nhân bản, đổi tên loại") : "Chọn các tầng cùng 1 loại ke đỡ để sửa loại.",
            Image = current != null ? TypePreview.Icon(f.Id, current.Values) : TypePreview.Simple("multi"),
            Count = hs.Count,
        };
    }

    /// <summary>
    /// Site selections are tried against SiteTypeSource first. Only when that gives nothing does
    /// the switch on "kind" build a read-only or library-swap card.
    /// </summary>
    public static TypeSel Site(JsonElement ed, JsonElement data)
    {
        var kind  = Str(ed, "kind");
        var items = ReadIds(ed);
        var ids   = items.Select(i => i.H).ToList();

        var site = SiteTypeSource.Instance.Selector(items);
        // A selector from SiteTypeSource takes priority over everything below.
        if (site != null) return site;

        // n is at least 1, so the footer never reads "(0)" even when no ids were given.
        var n = Math.Max(1, ids.Count);
        var suf = " (" + n.ToString(CultureInfo.InvariantCulture) + ")";

        TypeSlot slot;
        switch (kind)
        {
            case "item":
            case "items":
            {
                // When the library type source is on and produces a selector, it replaces the
                // built-in library card.
                if (LibTypeSource.IsOn && LibTypeSource.Instance.Selector(ids) is { } libSel) return libSel;

                var doc = Anim4D.SiteLayoutService.Instance.Doc;
                // Ids missing from the layout document map to null. LibSwap then reports the items
                // as not swappable, and their library reads as "".
                var its = ids.Select(i => doc.Items.FirstOrDefault(it => it.Id == i)).ToList();
                var libs = its.Select(it => it?.Lib ?? "").Distinct().ToList();
                var one = libs.Count == 1;
                var lib = one ? libs[0] : "";
                // A single item reads its category and name from the Identity group. A
                // multi-selection uses the shared library's own category and name, or generic text
                // when libraries differ.
                var cat = kind == "item" ? G(data, "Identity", "Nhóm thư viện") : one ? LibCategory(lib) : "Thiết bị, cây";
                var nm = kind == "item" ? G(data, "Identity", "Mẫu thư viện") : one ? LibName(lib) : "Nhiều loại";
                var tree = kind == "item" && G(data, "Identity", "Loại") == "Cây xanh";
                // The swap decision also gives the shared library group and a reason text for when
                // swapping is not possible.
                var (canSwap, group, why) = LibSwap(its);
                var name = nm.Length > 0 ? nm : LibName(lib);
                // A swappable card tells the user what clicking does. A non-swappable one shows
                // the package and why it cannot be swapped; the reason may be empty.
                var tip = canSwap
                    ? (one ? "Gói thư viện \"" + name + "\". " : "Các đối tượng đang chọn dùng nhiều gói thư viện. ")
                        + (group.Length > 0 ? "Bấm để đổi sang mẫu khác của nhóm \"" + group + "\"" : "Bấm để chọn mẫu khác trong thư viện")
                        + " (giữ vị trí, góc xoay, tiến độ)."
                    : ((one ? "Gói thư viện \"" + name + "\" (1 gói là 1 loại). " : "") + why).Trim();
                // No note is shown when swapping is not possible.
                var note = !canSwap ? ""
                    : n == 1 ? "Bấm ô trên để đổi sang mẫu khác cùng nhóm thư viện."
                    : "Đổi mẫu thì áp cho cả " + n.ToString(CultureInfo.InvariantCulture) + " đối tượng đang chọn.";

                // "@lib" with IsLib marks a library-template slot. TypeId is set only when exactly
                // one library is in use, so a mixed selection has no current template.
                slot = new TypeSlot
                {
                    Family = canSwap ? "@lib" : "",
                    IsLib = canSwap,
                    LibGroup = group,
                    TypeId = canSwap && one ? lib : null,
                    Hosts = canSwap ? ids.ToList() : new List<string>(),
                    CanChange = canSwap,
                    Note = note,
                    FamilyName = cat.Length > 0 ? cat : "Thiết bị",
                    TypeName = name,
                    Image = one ? LibThumb(lib) ?? TypePreview.Simple("site") : TypePreview.Simple("multi"),
                    Footer = (kind == "item" ? (tree ? "Cây xanh" : "Thiết bị") : "Thiết bị, cây") + suf,
                    Tip = tip.Length > 0 ? tip : "Các đối tượng đang chọn thuộc nhiều gói thư viện.",
                    EditTip = canSwap ? LibEditTip : SiteEditTip,
                    Count = n,
                };
                break;
            }
            case "route":
            case "routes":
            {
                // For several routes, the shared route kind is taken when the group lists exactly
                // one key; otherwise g is "" and the card shows "Nhiều loại".
                var g = kind == "route" ? G(data, "Identity", "Kiểu tuyến") : OneKey(data, "Theo kiểu tuyến");
                slot = new TypeSlot
                {
                    FamilyName = "Tuyến (hàng rào, ống, cáp)",
                    TypeName = g.Length > 0 ? g : "Nhiều loại",
                    Image = g.Length > 0 ? TypePreview.Simple("route") : TypePreview.Simple("multi"),
                    Footer = "Tuyến" + suf,
                    Tip = "Kiểu tuyến (hàng rào, ống, cáp). Đổi ở dòng Kiểu tuyến bên dưới.",
                    EditTip = SiteEditTip,
                    Count = n,
                };
                break;
            }
            // Roads are read-only; the structure name comes straight from Identity.
            case "road":
                slot = new TypeSlot
                {
                    FamilyName = "Đường",
                    TypeName = G(data, "Identity", "Kết cấu"),
                    Image = TypePreview.Simple("road"),
                    Footer = "Đường" + suf,
                    Tip = "Kết cấu đường. Đổi ở dòng Kết cấu bên dưới.",
                    EditTip = SiteEditTip,
                    Count = n,
                };
                break;
            // Kinds not handled here produce no card.
            default:
                return null;
        }

        // Site selectors carry no Items.
        return new TypeSel
        {
            Src = "site",
            Slots = { slot }
        };
    }

    /// <summary>
    /// Generic builder for type sources whose hosts each carry exactly one active family.
    /// </summary>
    public static TypeSel ByFamily(TypeSource src, IReadOnlyList<TypeSelItem> items)
    {
        if (items.Count == 0) return null;
        var doc = src.Store.Current;
        // Hosts are looked up once per distinct id in the source's current document.
        var hs = items.Select(i => i.H).Distinct(System.StringComparer.Ordinal).Select(id => src.Find(doc, id)).ToList();
        // A missing host, or a host with zero or several active families, hides the card.
        if (hs.Count == 0 || hs.Any(h => h == null || src.ActiveFamilies(h).Count != 1)) return null;
        var present = hs.Select(h => src.ActiveFamilies(h)[0]).ToList();
        // Hosts from different families collapse to a Multi card counted by hosts, not by items.
        if (present.Select(x => x.Id).Distinct().Count() > 1)
            return new TypeSel { Src = src.SelectorSrc, Items = items.ToList(), Slots = { Multi(hs.Count) } };

        var f = present[0];
        var types = TypeService.Instance.All;
        var tids = hs.Select(h => TypeCore.CurrentTypeId(h, f, types)).Distinct().ToList();
        var current = tids.Count == 1 ? types.FirstOrDefault(x => x.Id == tids[0]) : null;
        System.Func<string, TypeUses> uses = TypeService.Instance.Uses;
        var word = src.GroupWord(hs[0]);
        // The group word is used only when it is non-empty, is not the generic "đối tượng", and is
        // the same for every host.
        var sameGroup = word.Length > 0 && word != "đối tượng" && hs.All(h => src.GroupWord(h) == word);
        string fam, note;
        if (sameGroup)
        {
            // The first character is upper-cased for the footer; a one-letter word yields just
            // that letter.
            fam = char.ToUpper(word[0]) + word[1..];
        }
        else
        {
            fam = f.Name;
        }
        var who = sameGroup ? word : "đối tượng";
        // One host gets a note about its own groups below. Several hosts are summarised by
        // TypeCore.WhoText.
        note = hs.Count == 1 ? "Loại áp cho " + who + " đang chọn; thông số riêng của " + who + " ở các nhóm bên dưới." : "Đổi loại thì áp cho cả " + TypeCore.WhoText(hs) + " đang chọn.";
        // FamilyName stays the family's own name even when the footer uses the group word.
        var slot = new TypeSlot
        {
            Family = f.Id,
            FamilyName = f.Name,
            TypeName = current?.Name ?? "Nhiều loại",
            TypeId = current?.Id,
            Hosts = hs.Select(h => h.Id).ToList(),
            CanChange = true,
            CanEdit = current != null,
            Footer = fam + " (" + hs.Count.ToString(CultureInfo.InvariantCulture) + ")",
            Note = note,
            Tip = current != null ? TypeTip(f, current, uses, null) : "Các đối tượng đang chọn khác loại. Chọn 1 loại để đổi cho tất cả.",
            EditTip = current != null ? ("Sửa thông số của loại \"" + current.Name + "\" (mọi đối tượng cùng loại đổi theo), nhân bản, đổi tên loại") : "Chọn các đối tượng cùng 1 loại để sửa loại.",
            Image = current != null ? TypePreview.Icon(f.Id, current.Values) : TypePreview.Simple("multi"),
            Count = hs.Count,
        };
        return new TypeSel { Src = src.SelectorSrc, Items = items.ToList(), Slots = { slot } };
    }

    /// <summary>
    /// Returns the only key of an object group, or "" when the group is missing, is not an object,
    /// or has zero or several keys. For example, a group {"Hàng rào": 3} gives "Hàng rào".
    /// </summary>
    static string OneKey(JsonElement data, string group)
    {
        if (data.ValueKind != JsonValueKind.Object || !data.TryGetProperty(group, out var g) || g.ValueKind != JsonValueKind.Object)
            return "";

        var keys = g.EnumerateObject().Select(p => p.Name).ToList();
        return keys.Count == 1 ? keys[0] : "";
    }

    /// <summary>Có đổi được mẫu thư viện cho các đối tượng đang chọn không: nhóm thư viện chung và lý do nếu không.</summary>
    public static (bool Switchable, string Group, string Note) LibSwap(IReadOnlyList<Anim4D.SiteItem> its)
    {
        // An empty selection, or one with an item missing from the document, is not swappable, and
        // no reason is given.
        if (its.Count == 0 || its.Any(it => it == null)) return (false, "", "");

        // Parametric items cannot change template. The reason is given only for a multi-selection;
        // with a single item, the empty reason lets the caller's tip show just the package name.
        if (its.Any(it => it.IsParam || Anim4D.SiteParamKit.IsParamLib(it.Lib)))
            return (false, "", its.Count == 1 ? "" : "Trong các đối tượng đang chọn có đối tượng dựng từ tham số (người, camera, ảnh...): không đổi mẫu thư viện được.");

        // Groups are compared ignoring case, and items whose library has no known group do not
        // count.
        var groups = its.Select(it => LibGroupOf(it.Lib)).Where(g => g != null)
            .Select(g => g!).Distinct(System.StringComparer.CurrentCultureIgnoreCase).ToList();
        // Items spread over several groups have no single list to choose from.
        if (groups.Count > 1)
            return (false, "", "Các đối tượng đang chọn thuộc nhiều nhóm thư viện: chọn các đối tượng cùng nhóm để đổi mẫu.");

        // With no known group, "" makes LibChoices search every library.
        var group = groups.Count == 1 ? groups[0] : "";
        var used = new System.Collections.Generic.HashSet<string>(its.Select(it => it.Lib ?? ""), System.StringComparer.Ordinal);

        // If the selection uses more than one library, any choice counts, because picking one
        // would unify them. With a single library, another template must exist. For example, two
        // items on "x" in a group holding only "x" cannot swap.
        if (!LibChoices(group).Any(l => used.Count > 1 || !used.Contains(l.Id)))
            return (false, group, group.Length > 0 ? "Nhóm \"" + group + "\" chưa có mẫu khác để đổi." : "");

        return (true, group, "");
    }

    /// <summary>Nhóm thư viện của 1 mẫu.</summary>
    static string LibGroupOf(string lib)
    {
        // The group is looked up in the registered site libraries first. Only unknown ids load the
        // rig and take the first part of its split category, and a failure there gives null.
        if (string.IsNullOrEmpty(lib)) return null;
        var c = Anim4D.SiteCreate.Libs().FirstOrDefault(l => l.Id == lib);
        if (c != null) return c.Group;
        try
        {
            var r = Anim4D.AnimLibraryService.LoadRig(lib);
            return r == null ? null : Anim4D.AnimLibraryService.SplitCategory(Anim4D.AnimLibraryService.CategoryOf(r)).Item1;
        }
        catch { return null; }
    }

    /// <summary>Mẫu thư viện của 1 nhóm (rỗng: mọi nhóm), theo thứ tự nhóm → nhóm con → tên.</summary>
    public static List<Anim4D.SiteCreate.LibChoice> LibChoices(string group)
        => Anim4D.SiteCreate.Libs().Where(l => group.Length == 0 || string.Equals(l.Group, group, System.StringComparison.CurrentCultureIgnoreCase))
            .OrderBy(l => l.GroupOrder).ThenBy(l => l.Group, System.StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(l => l.SubOrder).ThenBy(l => l.Sub, System.StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(l => l.Name, NaturalNameComparer.Instance).ToList();

    /// <summary>
    /// When the list is filtered to one group, the header is the subgroup, or the group when there
    /// is no subgroup. Unfiltered, it is "Group › Sub", or just the group.
    /// </summary>
    public static string LibHeader(Anim4D.SiteCreate.LibChoice l, string group)
        => group.Length > 0 ? (l.Sub.Length > 0 ? l.Sub : l.Group)
            : (l.Sub.Length > 0 ? l.Group + " › " + l.Sub : l.Group);

    /// <summary>Thumbnail 128 px của mẫu thư viện, cache theo mốc ghi file.</summary>
    public static System.Windows.Media.ImageSource LibThumb(string lib)
    {
        // Empty ids, ids starting with "@" (such as the "@lib" marker) and invalid ids have no
        // thumbnail folder.
        if (string.IsNullOrEmpty(lib) || lib.StartsWith("@", System.StringComparison.Ordinal) || !Anim4D.AnimLibraryService.IsValidId(lib)) return null;
        try
        {
            var path = System.IO.Path.Combine(Anim4D.AnimLibraryService.ItemDir(lib), "thumb.png");
            if (!System.IO.File.Exists(path)) return null;
            // The file's last-write time is the cache key, so a rewritten thumb.png is decoded
            // again.
            var ticks = System.IO.File.GetLastWriteTimeUtc(path).Ticks;
            // The cache is static and may be reached from several threads, so every access takes
            // the lock.
            lock (ThumbCache) if (ThumbCache.TryGetValue(lib, out var c) && c.Ticks == ticks) return c.Image;
            var bmp = new System.Windows.Media.Imaging.BitmapImage();
            bmp.BeginInit();
            // OnLoad decodes the whole file during EndInit, so the file is not kept open
            // afterwards.
            bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            // Only the width is fixed, so the decoder keeps the aspect ratio.
            bmp.DecodePixelWidth = 128;
            bmp.UriSource = new System.Uri(path, System.UriKind.Absolute);
            bmp.EndInit();
            // Freezing makes the bitmap read-only, so it can be shared across threads from the
            // cache.
            bmp.Freeze();
            lock (ThumbCache) ThumbCache[lib] = (ticks, bmp);
            return bmp;
        }
        catch { return null; }
    }

    /// <summary>
    /// Maps each library id to its thumbnail and the write time it was decoded from. Entries are
    /// replaced here but never removed.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<string, (long Ticks, System.Windows.Media.ImageSource Image)> ThumbCache = new(System.StringComparer.Ordinal);

    /// <summary>
    /// Display name of a library template. It falls back to the id itself when the rig has no name,
    /// cannot be found, or fails to load.
    /// </summary>
    static string LibName(string lib)
    {
        if (lib.Length == 0) return "";
        try
        {
            var r = Anim4D.AnimLibraryService.LoadRig(lib);
            var n = r?.Name;
            return n != null && n.Length > 0 ? n : lib;
        }
        catch
        {
            return lib;
        }
    }

    /// <summary>Nhóm thư viện của mẫu, dạng hiển thị.</summary>
    static string LibCategory(string lib)
    {
        // An empty id gives "". Otherwise the category path is shown with " › " in place of "/",
        // and a load failure gives "".
        if (lib.Length == 0) return "";
        try
        {
            var r = Anim4D.AnimLibraryService.LoadRig(lib);
            return r == null ? "" : Anim4D.AnimLibraryService.CategoryOf(r).Replace("/", " › ");
        }
        catch
        {
            return "";
        }
    }

    public static TypeSel Ifc(JsonElement data)
    {
        // Only data with an Identity object can describe an IFC element.
        if (data.ValueKind != JsonValueKind.Object || !data.TryGetProperty("Identity", out var id) || id.ValueKind != JsonValueKind.Object)
            return null;

        // Either spelling of the local id marks the element as coming from IFC; without one there
        // is no card.
        if (Str(id, "LocalID").Length == 0 && Str(id, "localId").Length == 0)
            return null;

        var rawCat = Str(id, "category");
        var family = "";
        var type = "";

        // Groups are scanned in document order, and the first non-empty "Family and Type" value
        // wins.
        foreach (var p in data.EnumerateObject())
        {
            if (p.Value.ValueKind != JsonValueKind.Object)
                continue;

            var fat = Str(p.Value, "Family and Type");

            if (fat.Length > 0)
            {
                (family, type) = Split(fat);
                break;
            }
        }

        // The Identity ObjectType value is read only when no group gave a type.
        if (type.Length == 0)
        {
            var fat = Str(id, "ObjectType");
            if (fat.Length > 0) (family, type) = Split(fat);
        }

        // Without a type name there is nothing to show.
        if (type.Length == 0) return null;

        var cat = PrettyCat(rawCat);
        return new TypeSel
        {
            Src = "ifc",
            Slots =
            {
                new TypeSlot
                {
                    // When the value had no family part, the cleaned category stands in for the
                    // family name.
                    FamilyName = family.Length > 0 ? family : cat,
                    TypeName = type,
                    Image = TypePreview.Simple("ifc"),
                    Footer = (cat.Length > 0 ? cat : "Cấu kiện") + " (1)",
                    Tip = "Loại của cấu kiện theo mô hình IFC gốc" + (cat.Length > 0 ? " (" + cat + ")" : "") + ".",
                    EditTip = "Loại của cấu kiện IFC lấy theo mô hình gốc, chỉ xem.",
                    Count = 1,
                },
            },
        };
    }

    /// <summary>
    /// Splits at the first colon, so "Basic Wall:Generic 200" gives ("Basic Wall", "Generic 200").
    /// A colon at the start or end, or no colon, gives "" as family and the whole trimmed text as
    /// type.
    /// </summary>
    static (string, string) Split(string s)
    {
        s = s.Trim();
        var i = s.IndexOf(':');
        return i > 0 && i < s.Length - 1 ? (s[..i].Trim(), s[(i + 1)..].Trim()) : ("", s);
    }

    /// <summary>
    /// Re-cases upper-case IFC class names. Text that does not start with "IFC", or that already
    /// has a lowercase letter, is returned unchanged.
    /// </summary>
    static string PrettyCat(string cat)
    {
        if (string.IsNullOrEmpty(cat)) return "";
        if (!cat.StartsWith("IFC", System.StringComparison.OrdinalIgnoreCase) || cat.Any(char.IsLower)) return cat;

        string[] words =
        [
            "BuildingElementProxy", "StandardCase", "ElementedCase", "Wall", "Slab", "Beam", "Column", "Member",
            "Plate", "Footing", "Pile", "Stair", "Flight", "Ramp", "Railing", "Roof", "Door", "Window",
            "Covering", "Curtain", "Furnishing", "Element", "Opening", "Space", "Reinforcing", "Bar",
            "Mesh", "Proxy", "Building", "Flow", "Terminal", "Segment", "Fitting", "Distribution",
            "Discrete", "Accessory", "Part"
        ];

        // The three-letter prefix is dropped here and written back as "Ifc".
        var rest = cat[3..];
        var sb = new System.Text.StringBuilder("Ifc");

        var pos = 0;

        while (pos < rest.Length)
        {
            // Greedy longest match ignoring case, appended in the list's casing.
            // "IFCWALLSTANDARDCASE" matches "Wall", then "StandardCase", giving
            // "IfcWallStandardCase".
            var w = words.OrderByDescending(w => w.Length).FirstOrDefault(w => rest.Length - pos >= w.Length && string.Compare(rest, pos, w, 0, w.Length, System.StringComparison.OrdinalIgnoreCase) == 0);

            if (w == null)
            {
                // The first unmatched part ends the scan, and the rest is lowercased, so
                // "IFCWALLXYZ" gives "IfcWallxyz".
                sb.Append(rest[pos..].ToLowerInvariant());
                break;
            }

            sb.Append(w);
            pos += w.Length;
        }

        return sb.ToString();
    }


}
