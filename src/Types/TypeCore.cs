using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using GalvoFen.Anim4D;
using GalvoFen.Terrain;

namespace GalvoFen.Types;

/// <summary>
///     Bussiness Logic Layer (BLL) GENERIC hoá cho loại hạng mục: mục + cấp họ
///     thuộc BẤT KỲ nơi nào cũng xử lý qua CÙNG 1 bộ method này. Method TREO TRÊN
///     <see cref="ITypeHost" /> (họ nào cũng là host được) + area store: <see cref="TerrainHostStore" />,
///     <see cref="SiteHostStore" />… AnyHost/AllHosts chọn store theo is-check.
/// </summary>
[SuppressMessage("ReSharper", "InconsistentNaming")]
public static class TypeCore
{
    /// <summary>Các mục terrain của doc.</summary>
    public static IEnumerable<ITerrainTypeHost> Hosts(TerrainDoc doc)
    {
        return TerrainTypeSource.HostsOf(doc);
    }

    /// <summary>Mọi mục của doc terrain, qua store terrain.</summary>
    public static IEnumerable<ITypeHost> AllHosts(TerrainDoc doc)
    {
        return TypeSources.HostsIn(TerrainHostStore.Instance, doc);
    }

    /// <summary>Mục terrain + mục SITE.</summary>
    public static IEnumerable<ITypeHost> AllHosts(TerrainDoc doc, SiteLayoutDoc site)
    {
        return TypeSources.HostsIn(TerrainHostStore.Instance, doc)
            .Concat(TypeSources.HostsIn(SiteHostStore.Instance, site));
    }

    /// <summary>Tra mục theo Id qua store terrain rồi store site — null nếu không có.</summary>
    public static ITypeHost? AnyHost(TerrainDoc doc, SiteLayoutDoc site, string id)
    {
        return TypeSources.FindIn(TerrainHostStore.Instance, doc, id)
            ?? TypeSources.FindIn(SiteHostStore.Instance, site, id);
    }

    public static ITerrainTypeHost? Host(TerrainDoc doc, string id)
    {
        return TerrainTypeSource.FindIn(doc, id);
    }

    /// <summary>Mục terrain theo id — null nếu không có.</summary>
    public static ITypeHost? AnyHost(TerrainDoc doc, string id)
    {
        return TypeSources.FindIn(TerrainHostStore.Instance, doc, id);
    }

    public static IReadOnlyList<FamilyDef> FamiliesOf(ITypeHost h)
    {
        return TypeSources.Of(h)?.FamiliesOf(h) ?? Array.Empty<FamilyDef>();
    }

    static IReadOnlyList<string> FieldKeysOf(ITypeHost h)
    {
        return TypeSources.Of(h)?.FieldKeys(h) ?? Array.Empty<string>();
    }

    /// <summary>Nhãn mục để hiện; mặc định: đối tượng "tên".</summary>
    public static string HostLabel(ITypeHost h)
    {
        return TypeSources.Of(h)?.Label(h) ?? "đối tượng \"" + h.Name + "\"";
    }

    /// <summary>Từ chỉ nhóm của mục; mặc định "đối tượng".</summary>
    static string GroupWordOf(ITypeHost h)
    {
        return TypeSources.Of(h)?.GroupWord(h) ?? "đối tượng";
    }

    /// <summary>
    ///     Chữ chỉ các mục: 1 mục = nhãn đầy đủ; nhiều = "N &lt;nhóm&gt;" khi
    ///     cùng nhóm, không-thì "N đối tượng".
    /// </summary>
    public static string WhoText(IReadOnlyList<ITypeHost> hs)
    {
        if (hs.Count == 1)
        {
            return HostLabel(hs[0]);
        }

        var n = hs.Count.ToString(CultureInfo.InvariantCulture);
        string? word = null;
        foreach (var h in hs)
        {
            var w = GroupWordOf(h);
            if (word == null)
            {
                word = w;
            }
            else if (w != word)
            {
                word = null;
                break;
            }
        }

        return n + " " + (word ?? "đối tượng");
    }

    public static List<FamilyDef> ActiveFamilies(ITypeHost h)
    {
        var t = TypeSources.Of(h);
        return t != null ? t.ActiveFamilies(h).ToList() : new List<FamilyDef>();
    }

    public static bool IsActive(ITypeHost h, string family)
    {
        return ActiveFamilies(h).Any(f => f.Id == family);
    }

    public static string? GetTypeId(ITypeHost x, string family)
    {
        return TypeSources.Of(x)?.GetTypeId(x, family);
    }

    public static void SetTypeId(ITypeHost x, string family, string? id)
    {
        TypeSources.Of(x)?.SetTypeId(x, family, id);
    }

    /// <summary>Đọc giá trị field qua nguồn của mục (null nếu mục không có nguồn).</summary>
    public static object? GetField(ITypeHost x, string key)
    {
        return TypeSources.Of(x)?.GetField(x, key);
    }

    public static void SetField(ITypeHost x, string key, object? v)
    {
        TypeSources.Of(x)?.SetField(x, key, v);
    }

    /// <summary>Mục chỉ giữ id loại, không giữ giá trị tham số.</summary>
    public static bool IsIdOnly(ITypeHost h)
    {
        return TypeSources.Of(h)?.Holding == TypeHolding.IdOnly;
    }

    /// <summary>Loại cấp cho họ khi mục chưa có: loại nguồn đề xuất, rồi loại mặc định, rồi loại đầu theo thứ tự khớp.</summary>
    public static string? MissingTypeId(ITypeHost h, FamilyDef f, IReadOnlyList<TypeDef> types)
    {
        var src = TypeSources.Of(h)?.MissingType(h, f, types);
        // The source's suggestion is ignored unless it names a type of this family that is present
        // in the list.
        if (src != null && types.Any(t => t.Id == src && t.Family == f.Id))
        {
            return src;
        }

        if (types.Any(t => t.Id == f.DefaultTypeId && t.Family == f.Id))
        {
            return f.DefaultTypeId;
        }

        // Ordered fallback; this returns null only when the family has no types in the list.
        return MatchOrder(types, f).FirstOrDefault()?.Id;
    }

    /// <summary>Giá trị của TẤT CẢ fields của họ, đã chuẩn hoá.</summary>
    public static Dictionary<string, object?> ReadValues(ITypeHost h, FamilyDef f)
    {
        var d = new Dictionary<string, object?>(StringComparer.Ordinal);
        if (IsIdOnly(h))
        {
            return d;
        }

        foreach (var p in f.HostParams)
        {
            d[p.Key] = p.Canon(GetField(h, p.Key));
        }

        return d;
    }

    /// <summary>Giá trị mục đang có khớp đúng loại t?</summary>
    public static bool Matches(ITypeHost h, FamilyDef f, TypeDef t)
    {
        // Id-only hosts match every type, because there are no values to compare.
        return IsIdOnly(h) || f.SameHostValues(ReadValues(h, f), t.Values);
    }

    /// <summary>Áp giá trị của loại t lên họ của mục. Trả true nếu có đổi. id-only KHÔNG chạm giá trị.</summary>
    public static bool ApplyTo(ITypeHost h, FamilyDef f, TypeDef t)
    {
        if (IsIdOnly(h))
        {
            return false;
        }

        var changed = false;
        foreach (var p in f.HostParams)
        {
            // A parameter missing from the type's values falls back to p.Def. Only fields that
            // actually change are written, so the return value reports real edits.
            var val = p.Stored(t.Values.TryGetValue(p.Key, out var v) ? v : p.Def);
            if (!Equals(GetField(h, p.Key), val))
            {
                SetField(h, p.Key, val);
                changed = true;
            }
        }

        return changed;
    }

    public static HostTypeState StateOf(ITypeHost h)
    {
        var s = new HostTypeState { Id = h.Id };
        foreach (var f in FamiliesOf(h))
        {
            s.Ids[f.Id] = GetTypeId(h, f.Id);
        }

        // Id-only hosts save the source's StateKeys, since they have no family field keys.
        foreach (var k in IsIdOnly(h) ? TypeSources.Of(h)?.StateKeys(h) ?? Array.Empty<string>() : FieldKeysOf(h))
        {
            s.Fields[k] = GetField(h, k);
        }

        return s;
    }

    public static void Restore(ITypeHost h, HostTypeState s)
    {
        // Ids are restored before fields, in this order.
        foreach (var (fam, id) in s.Ids)
        {
            SetTypeId(h, fam, id);
        }

        foreach (var (key, val) in s.Fields)
        {
            SetField(h, key, val);
        }
    }

    /// <summary>
    ///     Thứ tự chọn loại của họ: loại có sẵn theo thứ tự khai báo trước,
    ///     rồi Tên, rồi Id (so ordinal).
    /// </summary>
    static IEnumerable<TypeDef> MatchOrder(IEnumerable<TypeDef> types, FamilyDef f)
    {
        // Types not in SystemTypes sort with int.MaxValue, so they always come after the built-in
        // types; ties are broken by ordinal Name, then Id, for a stable order.
        return types.Where(t => t.Family == f.Id)
            .OrderBy(t =>
            {
                for (var i = 0; i < f.SystemTypes.Count; i++)
                {
                    if (f.SystemTypes[i].Id == t.Id)
                    {
                        return i;
                    }
                }

                return int.MaxValue;
            })
            .ThenBy(t => t.Name, StringComparer.Ordinal)
            .ThenBy(t => t.Id, StringComparer.Ordinal);
    }

    /// <summary>Loại của 1 họ, đã sắp Tên A→Z.</summary>
    public static List<TypeDef> Sorted(IEnumerable<TypeDef> types, string family)
    {
        return types.Where(t => t.Family == family)
            .OrderBy(t => t.Name, NaturalNameComparer.Instance).ThenBy(t => t.Id, StringComparer.Ordinal).ToList();
    }

    /// <summary>Loại đầu tiên khớp giá trị vals.</summary>
    public static TypeDef? FindMatch(FamilyDef f, IEnumerable<TypeDef> types, IReadOnlyDictionary<string, object?> vals)
    {
        return MatchOrder(types, f).FirstOrDefault(t => f.SameHostValues(vals, t.Values));
    }

    /// <summary>
    ///     Id loại hiện hành của mục. Loại đang trỏ vẫn khớp giá trị → giữ.
    ///     Nếu không, có loại khớp bộ giá trị → dùng nó; không thì giữ loại đang trỏ,
    ///     rồi loại mặc định, rồi loại đầu tiên của họ.
    /// </summary>
    public static string? CurrentTypeId(ITypeHost h, FamilyDef f, IReadOnlyList<TypeDef> types)
    {
        var id = GetTypeId(h, f.Id);
        var curT = id != null ? types.FirstOrDefault(x => x.Id == id && x.Family == f.Id) : null;
        if (IsIdOnly(h))
        {
            // Id-only hosts hold no values, so only the stored id or the fallback chain decides
            // their type.
            return curT?.Id ?? MissingTypeId(h, f, types);
        }

        var vals = ReadValues(h, f);
        if (curT != null && f.SameHostValues(vals, curT.Values))
        {
            return curT.Id;
        }

        var m = FindMatch(f, types, vals);
        // The last fallback checks DefaultTypeId without checking its family, unlike
        // MissingTypeId.
        return m?.Id ?? curT?.Id
            ?? (types.Any(x => x.Id == f.DefaultTypeId) ? f.DefaultTypeId : types.FirstOrDefault(x => x.Family == f.Id)?.Id);
    }

    /// <summary>Khoá so tên: trim + chuẩn hoá FormC.</summary>
    public static string NameKey(string? s)
    {
        return (s ?? "").Trim().Normalize(NormalizationForm.FormC);
    }

    /// <summary>Đảm bảo tên trong họ không trùng loại khác: thêm " (2)", " (3)"… Tên ghi nguyên (không Normalize).</summary>
    public static string UniqueName(IEnumerable<TypeDef> types, string family, string? name, string? exceptId = null)
    {
        var baseName = (name ?? "").Trim();
        if (baseName.Length == 0)
        {
            baseName = "Loại";
        }

        // Taken names are compared trimmed, in FormC and ignoring case, so "Đá" and " đá" collide.
        // The exceptId type is left out so that a type being renamed doesn't clash with itself.
        var taken = new HashSet<string>(
            types.Where(t => t.Family == family && t.Id != exceptId).Select(t => NameKey(t.Name)),
            StringComparer.OrdinalIgnoreCase);
        if (!taken.Contains(NameKey(baseName)))
        {
            return baseName;
        }

        int i = 2;
        while (true)
        {
            // For example, with "Loại" and "Loại (2)" both taken, this returns "Loại (3)".
            var cand = baseName + " (" + i + ")";
            if (!taken.Contains(NameKey(cand)))
            {
                return cand;
            }

            i++;
        }
    }

    /// <summary>Id cho loại do người dùng tạo.</summary>
    public static string NewUserId()
    {
        // Ten hex chars of a GUID, so ids look like "t.3f9a0c1b2d".
        return "t." + Guid.NewGuid().ToString("N").Substring(0, 10);
    }

    static string Fnv(string s)
    {
        uint h = 2166136261;
        foreach (var b in System.Text.Encoding.UTF8.GetBytes(s))
        {
            // FNV-1a over the UTF-8 bytes: xor first, then multiply, with uint arithmetic wrapping
            // silently on overflow. The result is always 8 lowercase hex digits, so the auto id
            // has a fixed length.
            h = (h ^ b) * 16777619;
        }

        return h.ToString("x8", CultureInfo.InvariantCulture);
    }

    /// <summary>'Chữ ký' loại từ giá trị các tham số không dùng chung.</summary>
    static string Sig(FamilyDef f, IReadOnlyDictionary<string, object?> c)
    {
        // Only stored params that are not shared go into the signature, in StoredParams order;
        // that order must stay the same or the ids produced for the same values will change.
        return string.Join(";", f.StoredParams.Where(p => !p.IsShared).Select(p =>
        {
            var val = c.TryGetValue(p.Key, out var v)
                ? (v switch { null => "", double d => Math.Round(d, 6).ToString("R", CultureInfo.InvariantCulture), bool b => b ? "1" : "0", _ => v.ToString() })
                : "";
            return p.Key + "=" + val;
        }));
    }

    /// <summary>Tạo loại mới cho giá trị vals — cùng vals ra cùng id gốc.</summary>
    public static TypeDef NewAuto(FamilyDef f, IReadOnlyList<TypeDef> types, IReadOnlyDictionary<string, object?> vals)
    {
        var clean = f.Clean(vals);
        var id = "a." + f.Id + "." + Fnv(Sig(f, clean));
        var baseId = id;
        int k = 2;
        // The hash can already be taken, either by a collision or by an earlier type with the same
        // values. The suffix then counts up from 2: "a.x.1a2b3c4d", then ".2", ".3" and so on.
        while (types.Any(t => t.Id == id))
        {
            id = baseId + "." + k;
            k++;
        }

        return new TypeDef { Id = id, Family = f.Id, Name = UniqueName(types, f.Id, f.AutoName(clean)), Values = clean };
    }

    /// <summary>Đồng bộ loại cho MỌI mục × mọi họ của doc. Trả các loại vừa bổ sung.</summary>
    public static List<TypeDef> Reconcile(TerrainDoc doc, List<TypeDef> types)
    {
        return Reconcile(AllHosts(doc), types, null);
    }

    /// <summary>
    ///     Đồng bộ loại cho các mục. <paramref name="prefer" />: loại ưu tiên khi id
    ///     đang trỏ đã mất mà loại đó khớp giá trị; null → tìm/tạo loại khớp như thường.
    /// </summary>
    public static List<TypeDef> Reconcile(IEnumerable<ITypeHost> hosts, List<TypeDef> types, Func<ITypeHost, FamilyDef, string?>? prefer = null)
    {
        return Reconcile(hosts, types, prefer, null);
    }

    /// <summary>Như <see cref="Reconcile(IEnumerable{ITypeHost},List{TypeDef},Func{ITypeHost,FamilyDef,string?})" />,
    /// đồng thời gom vào <paramref name="lost" /> các mục id-only có loại đã mất và được cấp loại khác.</summary>
    public static List<TypeDef> Reconcile(IEnumerable<ITypeHost> hosts, List<TypeDef> types, Func<ITypeHost, FamilyDef, string?>? prefer, ICollection<ITypeHost>? lost)
    {
        var added = new List<TypeDef>();
        var byId = new Dictionary<string, TypeDef>(StringComparer.Ordinal);
        foreach (var t in types)
        {
            // TryAdd keeps the first type for a duplicate id, which matches the first-wins rule
            // that FirstOrDefault lookups elsewhere follow.
            byId.TryAdd(t.Id, t);
        }

        foreach (var h in hosts)
        {
            var act = ActiveFamilies(h);
            var idOnly = IsIdOnly(h);
            foreach (var f in FamiliesOf(h))
            {
                var id = GetTypeId(h, f.Id);
                // A type only counts as current when it is in the same family. An id that points
                // at a type of another family is treated as lost, just like an unknown id.
                var cur = id != null && byId.TryGetValue(id, out var ct) && ct.Family == f.Id ? ct : null;
                // The stale id is cleared even for inactive families, so no dangling id survives
                // reconcile.
                if (id != null && cur == null)
                {
                    SetTypeId(h, f.Id, null); // loại đã mất → bỏ id
                }
                if (act.Contains(f))
                {
                    if (idOnly)
                    {
                        if (cur == null)
                        {
                            // Id-only hosts can't be matched by value, so a lost type is replaced
                            // through MissingTypeId. Such hosts are reported through lost, each at
                            // most once.
                            var need = MissingTypeId(h, f, types);
                            if (need != null)
                            {
                                SetTypeId(h, f.Id, need);
                                if (lost != null && !lost.Contains(h))
                                {
                                    lost.Add(h);
                                }
                            }
                        }

                        continue;
                    }
                    var vals = ReadValues(h, f);
                    // A non-id-only host keeps its type while its values still match; otherwise it
                    // gets the preferred type, then the first match, then a new auto type.
                    if (cur == null || !f.SameHostValues(vals, cur.Values))
                    {
                        if (cur == null)
                        {
                            var pref = prefer?.Invoke(h, f);
                            // The preferred type is used only when the current id is gone and it
                            // matches the host's values in the same family; this stops an extra
                            // auto type from being created.
                            if (pref != null && byId.TryGetValue(pref, out var pt) && pt.Family == f.Id && f.SameHostValues(vals, pt.Values))
                            {
                                SetTypeId(h, f.Id, pref);
                                continue; // dùng loại ưu tiên, KHÔNG tạo loại mới
                            }
                        }

                        var m = FindMatch(f, types, vals);
                        if (m == null)
                        {
                            // New auto types go into types and byId right away, so later hosts
                            // with the same values reuse them instead of making duplicates.
                            m = NewAuto(f, types, vals);
                            types.Add(m);
                            byId[m.Id] = m;
                            added.Add(m);
                        }

                        SetTypeId(h, f.Id, m.Id);
                    }
                }
            }
        }

        return added;
    }

    public static bool IsEdited(TypeDef t)
    {
        var f = TypeFamilies.Get(t.Family);
        var sys = f?.SystemType(t.Id);
        return f != null && sys != null && (!f.SameValues(t.Values, sys.Values) || NameKey(t.Name) != NameKey(sys.Name));
    }

    /// <summary>
    ///     Chuẩn hoá danh sách loại đã lưu: bỏ trùng id, chuẩn hoá giá trị và tên,
    ///     bổ sung loại có sẵn còn thiếu, khử trùng tên trong họ (không phân biệt hoa thường).
    /// </summary>
    public static List<TypeDef> Merge(IEnumerable<TypeDef>? stored)
    {
        var all = new List<TypeDef>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var t in stored ?? Enumerable.Empty<TypeDef>())
        {
            if (t == null || string.IsNullOrWhiteSpace(t.Id))
            {
                continue;
            }

            // Entries are cloned, so the caller's stored list is never changed. Ids are trimmed
            // before the duplicate check, so " a" and "a" count as one; the first one wins.
            var nt = t.Clone();
            nt.Id = nt.Id.Trim();
            if (!seen.Add(nt.Id))
            {
                continue;
            }

            nt.Family = (nt.Family ?? "").Trim();
            var f = TypeFamilies.Get(nt.Family);
            if (f != null)
            {
                var sys = f.SystemType(nt.Id);
                // IsSystem is worked out again from the family and not taken from the stored data.
                nt.IsSystem = sys != null;
                nt.Values = f.Fixed(nt.Values);
                if (string.IsNullOrWhiteSpace(nt.Name))
                {
                    nt.Name = sys?.Name ?? f.AutoName(nt.Values);
                }
            }

            nt.Name = (nt.Name ?? "").Trim();
            nt.TypeMark = string.IsNullOrWhiteSpace(nt.TypeMark) ? null : nt.TypeMark.Trim();
            nt.Note = string.IsNullOrWhiteSpace(nt.Note) ? null : nt.Note.Trim();
            nt.Src = string.IsNullOrWhiteSpace(nt.Src) ? null : nt.Src.Trim();
            all.Add(nt);
        }

        // Built-in types that are missing from storage are added; a stored type with the same id
        // takes their place.
        foreach (var f in TypeFamilies.All)
        {
            foreach (var s in f.SystemTypes)
            {
                if (seen.Add(s.Id))
                {
                    all.Add(s.Clone());
                }
            }
        }

        // Tên dedupe case-insensitive trong họ: loại có sẵn giữ tên gốc, trùng thì
        // thêm " (2)"
        foreach (var g in all.GroupBy(t => t.Family).ToList())
        {
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Built-in types claim names first and keep them, so user types with the same name get
            // " (2)" and so on.
            foreach (var t in g.OrderBy(t => t.IsSystem ? 0 : 1))
            {
                string name = t.Name;
                int i = 2;
                while (!used.Add(NameKey(name)))
                {
                    name = t.Name + " (" + i + ")";
                    i++;
                }

                t.Name = name;
            }
        }

        foreach (var t in all)
        {
            // This runs after renaming, so a built-in type whose name was changed by dedupe counts
            // as edited.
            t.IsEdited = IsEdited(t);
        }

        return all;
    }

    /// <summary>Số mục đang dùng + chú thích nhóm.</summary>
    public static TypeUses Uses(TerrainDoc doc, string typeId)
    {
        return Uses(AllHosts(doc), typeId);
    }

    public static TypeUses Uses(IEnumerable<ITypeHost> hosts, string typeId)
    {
        var byWord = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var h in hosts)
        {
            var src = TypeSources.Of(h);
            if (src != null && src.ActiveFamilies(h).Any(f => src.GetTypeId(h, f.Id) == typeId))
            {
                var w = src.UseWord(h);
                byWord[w] = byWord.TryGetValue(w, out var n) ? n + 1 : 1;
            }
        }

        return TypeUses.Of(byWord.Select(kv => (kv.Key, kv.Value)));
    }

    /// <summary>Kiểm duyệt trước khi áp họ. null = OK, chuỗi = lỗi báo user.</summary>
    public static string? CheckFamily(FamilyDef f, IReadOnlyList<TypeDef> all, IReadOnlyList<TypeDef> work, TerrainDoc doc)
    {
        return CheckFamily(f, all, work, AllHosts(doc).ToList());
    }

    public static string? CheckFamily(FamilyDef f, IReadOnlyList<TypeDef> all, IReadOnlyList<TypeDef> work, IReadOnlyList<ITypeHost> hosts)
    {
        foreach (var t in work)
        {
            if (string.IsNullOrWhiteSpace(t.Name))
            {
                return "Tên loại không được để trống.";
            }
        }

        // Name duplicates are compared trimmed, in FormC and ignoring case, the same way as in
        // UniqueName and Merge.
        var dup = work.GroupBy(t => NameKey(t.Name), StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
        if (dup != null)
        {
            return "Đã có loại tên \"" + dup.First().Name.Trim() + "\" trong " + f.Name + ".";
        }

        if (work.GroupBy(t => t.Id, StringComparer.Ordinal).Any(g => g.Count() > 1))
        {
            return "Mã loại trùng.";
        }

        foreach (var s in f.SystemTypes)
        {
            if (work.All(t => t.Id != s.Id))
            {
                return "Loại có sẵn \"" + s.Name + "\" không xoá được.";
            }
        }

        // A type removed from work is refused while any host in an active family still points at
        // it.
        foreach (var old in all.Where(t => t.Family == f.Id))
        {
            if (work.Any(t => t.Id == old.Id))
            {
                continue;
            }

            var u = Uses(hosts, old.Id);
            if (u.Total > 0)
            {
                return "Loại \"" + old.Name + "\" đang dùng cho " + u.Text + ": gán loại khác cho các đối tượng đó trước khi xoá.";
            }
        }

        if (f.Compute != null)
        {
            foreach (var t in work)
            {
                var orig = all.FirstOrDefault(x => x.Id == t.Id && x.Family == f.Id);
                // Types whose values match the saved ones skip Evaluate, so an existing type never
                // blocks the edit.
                if (orig != null && f.SameValues(orig.Values, t.Values))
                {
                    continue;
                }

                var err = f.Evaluate(t.Values).FirstError;
                if (err != null)
                {
                    return "Loại \"" + t.Name.Trim() + "\": " + err;
                }
            }
        }

        return null;
    }

    /// <summary>
    ///     Áp họ vào snapshot all (mutate). Các mục áp giá trị mới và các mục đang trỏ
    ///     loại bị xoá (bỏ id loại) được gom trả về.
    /// </summary>
    public static List<string> ApplyFamily(FamilyDef f, List<TypeDef> all, IReadOnlyList<TypeDef> work, TerrainDoc doc)
    {
        return ApplyFamily(f, all, work, AllHosts(doc).ToList());
    }

    public static List<string> ApplyFamily(FamilyDef f, List<TypeDef> all, IReadOnlyList<TypeDef> work, IReadOnlyList<ITypeHost> hosts)
    {
        return ApplyFamily(f, all, work, hosts, out _);
    }

    public static List<string> ApplyFamily(FamilyDef f, List<TypeDef> all, IReadOnlyList<TypeDef> work, IReadOnlyList<ITypeHost> hosts, out List<string> rebuild)
    {
        rebuild = new List<string>();
        var before = new Dictionary<string, TypeDef>(StringComparer.Ordinal);
        foreach (var t in all.Where(t => t.Family == f.Id))
        {
            before.TryAdd(t.Id, t);
        }

        var clean = work.Select(t =>
        {
            var c = t.Clone();
            c.Family = f.Id;
            c.Name = (c.Name ?? "").Trim();
            c.Values = f.Fixed(c.Values);
            c.IsSystem = f.SystemType(c.Id) != null;
            c.TypeMark = string.IsNullOrWhiteSpace(c.TypeMark) ? null : c.TypeMark.Trim();
            c.Note = string.IsNullOrWhiteSpace(c.Note) ? null : c.Note.Trim();
            c.IsEdited = IsEdited(c);
            return c;
        }).ToList();
        // ToDictionary throws on duplicate ids; CheckFamily is meant to be run first.
        var after = clean.ToDictionary(t => t.Id, StringComparer.Ordinal);

        // Every type of the family in all is replaced by the cleaned work list.
        all.RemoveAll(t => t.Family == f.Id);
        all.AddRange(clean);

        var reset = new List<string>();
        foreach (var h in hosts)
        {
            var cur = GetTypeId(h, f.Id);
            if (cur == null)
            {
                continue;
            }

            if (!after.TryGetValue(cur, out var curClean))
            {
                // Loại đã bị xoá → bỏ id loại của mục.
                SetTypeId(h, f.Id, null);
                reset.Add(h.Id);
            }
            else if (!before.TryGetValue(cur, out var b) || !f.SameValues(b.Values, curClean.Values))
            {
                if (IsIdOnly(h))
                {
                    // Mục id-only không giữ giá trị: gom để dựng lại.
                    if (IsActive(h, f.Id) && !rebuild.Contains(h.Id))
                    {
                        rebuild.Add(h.Id);
                    }
                }
                else if (ApplyTo(h, f, curClean))
                {
                    reset.Add(h.Id);
                }
            }
        }

        // A host can appear here once per change.
        return reset.Distinct(StringComparer.Ordinal).ToList();
    }

    /// <summary>
    ///     Mục id-only có loại đang dùng (họ đang bật) bị thêm, xoá hoặc đổi giá trị
    ///     giữa <paramref name="before" /> và <paramref name="after" /> — cần dựng lại.
    /// </summary>
    public static List<string> RebuildIds(IEnumerable<ITypeHost> hosts, IReadOnlyList<TypeDef> before, IReadOnlyList<TypeDef> after)
    {
        var ids = new List<string>();
        Dictionary<string, TypeDef>? b4 = null;
        Dictionary<string, TypeDef>? af = null;
        foreach (var h in hosts)
        {
            if (!IsIdOnly(h))
            {
                continue;
            }

            // The lookup tables are built lazily, on the first id-only host, so a host list with
            // no id-only host never pays for them.
            if (b4 == null)
            {
                b4 = new Dictionary<string, TypeDef>(StringComparer.Ordinal);
                foreach (var t in before)
                {
                    b4.TryAdd(t.Id, t);
                }

                af = new Dictionary<string, TypeDef>(StringComparer.Ordinal);
                foreach (var t in after)
                {
                    af.TryAdd(t.Id, t);
                }
            }

            foreach (var f in ActiveFamilies(h))
            {
                var id = GetTypeId(h, f.Id);
                if (id == null)
                {
                    continue;
                }

                var inB = b4!.TryGetValue(id, out var tb);
                var inA = af!.TryGetValue(id, out var ta);
                // A host is rebuilt when its type exists on at least one side and was added,
                // removed or changed in values. An id found in neither list is skipped, and the
                // first such family is enough to list the host.
                if ((inB || inA) && (!inB || !inA || !f.SameValues(tb!.Values, ta!.Values)))
                {
                    if (!ids.Contains(h.Id))
                    {
                        ids.Add(h.Id);
                    }

                    break;
                }
            }
        }

        return ids;
    }

    /// <summary>
    ///     Tóm tắt JSON các loại đang được mục trong doc dùng:
    ///     id loại ⇒ {f=họ, fn=tên họ, n=tên loại, tm, g}.
    ///     Không mục nào trỏ loại ⇒ null.
    /// </summary>
    public static string? Brief(TerrainDoc doc, IReadOnlyList<TypeDef> types)
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var h in AllHosts(doc))
        {
            foreach (var f in FamiliesOf(h))
            {
                var id = GetTypeId(h, f.Id);
                if (id != null)
                {
                    ids.Add(id);
                }
            }
        }

        if (ids.Count == 0)
        {
            return null;
        }

        var root = new JsonObject();
        // Rows are sorted by id, so the same types always give the same JSON.
        foreach (var t in types.Where(t => ids.Contains(t.Id)).OrderBy(t => t.Id, StringComparer.Ordinal))
        {
            var row = new JsonObject { ["f"] = t.Family, ["fn"] = TypeFamilies.Get(t.Family)?.Name ?? t.Family, ["n"] = t.Name };
            if (!string.IsNullOrWhiteSpace(t.TypeMark))
            {
                row["tm"] = t.TypeMark;
            }

            // "g" is written only for a non-empty string value.
            if (t.Values.TryGetValue("grade", out var gv) && gv is string gs && gs.Length > 0)
            {
                row["g"] = gs;
            }

            root[t.Id] = row;
        }

        return root.ToJsonString();
    }

    /// <summary>Nhét "types": brief vào cuối object JSON. brief rỗng ⇒ nguyên.</summary>
    public static string WithTypes(string json, string? brief)
    {
        if (string.IsNullOrEmpty(brief) || string.IsNullOrEmpty(json))
        {
            return json;
        }

        // The brief goes before the last '}', so it becomes the object's last member.
        var i = json.LastIndexOf('}');
        if (i < 0)
        {
            return json;
        }

        // A json with no ':' is taken as an empty object, so no comma is added; for example "{}"
        // gives {"types":{…}}.
        var empty = json.IndexOf(':') < 0;
        return json.Substring(0, i) + (empty ? "" : ",") + "\"types\":" + brief + json.Substring(i);
    }
}
