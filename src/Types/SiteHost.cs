/*
 * Exposes site routes, roads and items that carry a Param through one string-keyed field
 * interface, so generic editing code can read and write their parameters without knowing the
 * concrete record. Of and Find wrap the live record in a new host object on every call, and the
 * hosts keep no state of their own, so each SetField writes straight into the wrapped record.
 * Getters return raw values, with nullable ints widened to double and nested lists returned as
 * strings. Setters accept those same shapes back and either ignore or clear input that does not
 * fit. Family supplies the parameter keys, and Word supplies the noun used in Label.
 */
using GalvoFen.Anim4D;

namespace GalvoFen.Types;

public abstract class SiteHost : ITypeHost {
    protected SiteHost() { }

    public abstract string Id { get; }
    public abstract string Name { get; }
    public abstract FamilyDef Family { get; }
    /// <summary>
    /// Wraps the single family in a one-element list, or returns an empty list when Family is null,
    /// so callers that expect several families always get a list.
    /// </summary>
    public IReadOnlyList<FamilyDef> Families { get { var f = Family; return f == null ? Array.Empty<FamilyDef>() : new[] { f }; } }
    /// <summary>Field key lấy từ `HostParams` của family; không có family thì trả rỗng.</summary>
    public IReadOnlyList<string> FieldKeys {
        get {
            var f = Family;
            // Keys are read from the family's HostParams on every access, so for routes they
            // follow the family chosen by the current route type.
            return f == null ? Array.Empty<string>() : f.HostParams.Select(p => p.Key).ToArray();
        }
    }
    /// <summary>
    /// For example, Word "đường" and Name "A1" give đường "A1".
    /// </summary>
    public string Label => Word + " \"" + Name + "\"";
    public abstract string TypeId { get; set; }
    public abstract object? GetField(string key);
    public abstract void SetField(string key, object? v);
    public abstract void Normalize();

    public abstract string Word { get; }

    /// <summary>
    /// Lazily yields routes first, then roads, then items, each in document order. Null collections
    /// count as empty, and items without a Param are skipped.
    /// </summary>
    public static IEnumerable<SiteHost> Of(SiteLayoutDoc? doc) {
        if (doc == null) {
            yield break;
        }
        if (doc.Routes != null) {
            foreach (var r in doc.Routes) {
                yield return new SiteRouteHost(r);
            }
        }
        if (doc.Roads != null) {
            foreach (var rd in doc.Roads) {
                yield return new SiteRoadHost(rd);
            }
        }
        if (doc.Items != null) {
            foreach (var it in doc.Items) {
                if (it.Param != null) {
                    yield return new SiteParamHost(it);
                }
            }
        }
    }

    /// <summary>
    /// Searches in the same order as Of, so if a route and a road share an id the route wins. An
    /// item only matches when it has a Param, as in Of. A null doc or an empty id returns null.
    /// </summary>
    public static SiteHost? Find(SiteLayoutDoc? doc, string id) {
        if (doc == null || string.IsNullOrEmpty(id)) {
            return null;
        }
        var r = doc.Routes?.FirstOrDefault(x => x.Id == id);
        if (r != null) {
            return new SiteRouteHost(r);
        }
        var d = doc.Roads?.FirstOrDefault(x => x.Id == id);
        if (d != null) {
            return new SiteRoadHost(d);
        }
        var i = doc.Items?.FirstOrDefault(x => x.Id == id && x.Param != null);
        return i == null ? null : new SiteParamHost(i);
    }

    /// <summary>
    /// Accepts only a boxed finite double. Ints, strings, NaN and infinities become null, so
    /// setters that guard on null leave the field unchanged, while setters that assign the result
    /// directly clear it.
    /// </summary>
    protected static double? Dn(object? v) => v is double d && double.IsFinite(d) ? d : null;
    /// <summary>
    /// Rounds a finite double to the nearest int, so 2.6 gives 3. Math.Round defaults to banker's
    /// rounding, so 2.5 gives 2 and 3.5 gives 4.
    /// </summary>
    protected static int? In(object? v) => v is double d && double.IsFinite(d) ? (int)Math.Round(d) : null;
    /// <summary>
    /// Widens a nullable int to double, so getters return the same numeric type that In accepts on
    /// the way back in. Null stays null.
    /// </summary>
    protected static double? Dd(int? v) => v.HasValue ? v.Value : null;
}

/// <summary>
/// Family and Word both depend on the route's Type, so the applicable field keys vary by route
/// kind.
/// </summary>
public sealed class SiteRouteHost : SiteHost {
    public SiteRouteHost(SiteRoute r) => R = r;
    public SiteRoute R { get; }

    public override string Id => R.Id;
    public override string Name => R.Name;
    public override FamilyDef Family => SiteFamilies.RouteFamilyOfKind(R.Type);
    public override string TypeId { get => R.TypeId; set => R.TypeId = value; }
    public override string Word => SiteFamilies.RouteWord(R.Type);
    public override void Normalize() => R.Normalize();

    public override object? GetField(string key) {
        switch (key) {
            case "kind": return R.Type;
            case "h": return R.H;
            case "s": return R.S;
            case "color": return R.Color;
            case "sheetW": return R.SheetW;
            case "railN": return Dd(R.RailN);
            case "bands": return SiteFamilies.BandsJson(R.Bands);
            case "frame": return R.Frame;
            case "braceH": return R.BraceH;
            case "braceD": return R.BraceD;
            case "net": return R.Net;
            // The diameter is exposed only for buried kinds, and cable and box type only for power
            // kinds. Other kinds read null for these keys. The getter reads DnEff rather than the
            // stored Dn that SetField writes.
            case "dn": return R.Kind.IsBuried ? (object)R.DnEff : null;
            case "material": return R.Material;
            case "cable": return R.Kind.IsPower ? R.CableEff : null;
            case "boxType": return R.Kind.IsPower ? R.BoxType : null;
            default: return null;
        }
    }
    public override void SetField(string key, object? v) {
        switch (key) {
            case "kind": {
                // A new kind is accepted only when it maps to the same non-null route family id as
                // the current type, so editing kind cannot move a route into a different family.
                // Non-strings and unmapped kinds are ignored.
                if (v is string k && SiteFamilies.RouteFamilyId(k) is { } f && f == SiteFamilies.RouteFamilyId(R.Type)) {
                    R.Type = k;
                }
                break;
            }
            // H and S are only overwritten by a valid number. Unlike sheetW and the optional
            // numbers below, invalid input leaves them unchanged instead of clearing them.
            case "h": if (Dn(v) is { } h) { R.H = h; } break;
            case "s": if (Dn(v) is { } s) { R.S = s; } break;
            // Input is trimmed before it is stored. Blank or non-string input clears the colour to
            // null.
            case "color": R.Color = v is string c && c.Trim().Length > 0 ? c.Trim() : null; break;
            case "sheetW": R.SheetW = Dn(v); break;
            case "railN": R.RailN = In(v); break;
            // Bands round-trip as a string: the getter returns BandsJson output and the setter
            // parses it with BandsOf. A non-string value is passed as null.
            case "bands": R.Bands = SiteFamilies.BandsOf(v as string); break;
            // Only the exact value "cong" is kept. Anything else, including null, clears the
            // frame.
            case "frame": R.Frame = v as string == "cong" ? "cong" : null; break;
            case "braceH": R.BraceH = Dn(v); break;
            case "braceD": R.BraceD = Dn(v); break;
            // Both an empty string and "none" clear the net to null.
            case "net": R.Net = v is string n && n.Length > 0 && n != "none" ? n : null; break;
            case "dn": R.Dn = Dn(v); break;
            case "material": R.Material = v is string m && m.Trim().Length > 0 ? m.Trim() : null; break;
            case "cable": R.Cable = v is string cb && cb.Trim().Length > 0 ? cb.Trim() : null; break;
            case "boxType": R.BoxType = v is string b && b.Trim().Length > 0 ? b.Trim() : null; break;
        }
    }
}

/// <summary>
/// Every road uses the same fixed family and noun, whatever its road type.
/// </summary>
public sealed class SiteRoadHost : SiteHost {
    public SiteRoadHost(SiteRoad r) => R = r;
    public SiteRoad R { get; }

    public override string Id => R.Id;
    public override string Name => R.Name;
    public override FamilyDef Family => SiteFamilies.RoadFamily;
    public override string TypeId { get => R.TypeId; set => R.TypeId = value; }
    public override string Word => "đường";
    public override void Normalize() => R.Normalize();

    public override object? GetField(string key) {
        switch (key) {
            case "kind": return R.Type;
            case "layers": return SiteFamilies.LayersJson(R.Layers);
            case "walkT": return R.WalkT;
            case "jointS": return R.JointS;
            case "meshD": return Dd(R.MeshD);
            case "meshA": return R.MeshA;
            default: return null;
        }
    }
    public override void SetField(string key, object? v) {
        switch (key) {
            // A road kind is accepted only if some entry in SiteRoadTypes.All has that id.
            // Otherwise the current type stays.
            case "kind": if (v is string k && SiteRoadTypes.All.Any(t => t.Id == k)) { R.Type = k; } break;
            // Layers round-trip as a string: the getter returns LayersJson output and the setter
            // parses it with LayersOf. A non-string value is passed as null.
            case "layers": R.Layers = SiteFamilies.LayersOf(v as string); break;
            case "walkT": R.WalkT = Dn(v); break;
            case "jointS": R.JointS = Dn(v); break;
            // MeshD is stored as an int, so 7.4 is saved as 7 and reads back as 7.0 through Dd.
            // Invalid input clears it.
            case "meshD": R.MeshD = In(v); break;
            case "meshA": R.MeshA = Dn(v); break;
        }
    }
}

/// <summary>
/// Of and Find only wrap items whose Param is set, but every member here still checks Param for
/// null.
/// </summary>
public sealed class SiteParamHost : SiteHost {
    public SiteParamHost(SiteItem it) => Item = it;
    public SiteItem Item { get; }

    public override string Id => Item.Id;
    public override string Name => Item.Name;
    /// <summary>
    /// The family is looked up from Param.Kind, which is passed as null when the item has no Param.
    /// </summary>
    public override FamilyDef Family => SiteFamilies.OfParam(Item.Param?.Kind);
    public override string TypeId { get => Item.TypeId; set => Item.TypeId = value; }
    /// <summary>
    /// Unknown or missing kinds fall back to the generic noun "thiết bị".
    /// </summary>
    public override string Word => Item.Param?.Kind switch { "gate" => "cổng", "ledboard" => "bảng LED", "text3d" => "chữ 3D", "elec" => "tủ điện", _ => "thiết bị" };
    public override void Normalize() => Item.Param?.Normalize();

    public override object? GetField(string key) {
        var p = Item.Param;
        if (p == null) {
            return null;
        }
        // Each kind reads from its own sub-object. A missing sub-object, or a kind not in this
        // list, reads null for every key.
        switch (p.Kind) {
            case "gate":
                return p.Gate != null ? GateGet(p.Gate, key) : null;
            case "ledboard":
                return p.Board != null ? BoardGet(p.Board, key) : null;
            case "text3d":
                return p.Text != null ? TextGet(p.Text, key) : null;
            case "elec":
                return p.Elec != null ? ElecGet(p.Elec, key) : null;
            default:
                return null;
        }
    }
    public override void SetField(string key, object? v) {
        var p = Item.Param;
        if (p == null) {
            return;
        }
        // The kind's sub-object is created on the first write. So writing any key, even one the
        // kind does not use, leaves a default sub-object behind when none existed. Unknown kinds
        // are ignored.
        switch (p.Kind) {
            case "gate":
                GateSet(p.Gate ??= new SiteGateParam(), key, v);
                break;
            case "ledboard":
                BoardSet(p.Board ??= new SiteBoardParam(), key, v);
                break;
            case "text3d":
                TextSet(p.Text ??= new SiteTextParam(), key, v);
                break;
            case "elec":
                ElecSet(p.Elec ??= new SiteElecParam(), key, v);
                break;
        }
    }

    // Tủ/bảng điện (kind = elec).
    private static object? ElecGet(SiteElecParam e, string k) => k switch {
        "type" => e.Type,
        "mount" => e.Mount,
        "w" => e.W,
        "h" => e.H,
        "d" => e.D,
        "elev" => e.Elev,
        "kw" => e.Kw,
        "model" => e.Model,
        "color" => e.Color,
        _ => null,
    };
    /// <summary>
    /// Type and mount only accept values listed in SiteElecParam.Types and SiteElecParam.Mounts.
    /// Numeric keys ignore input that is not a finite double.
    /// </summary>
    private static void ElecSet(SiteElecParam e, string k, object? v) {
        string? s = v as string;
        double? d = Dn(v);
        switch (k) {
            case "type":
                if (s != null && Array.IndexOf(SiteElecParam.Types, s) >= 0) {
                    e.Type = s;
                }
                break;
            case "mount":
                if (s != null && Array.IndexOf(SiteElecParam.Mounts, s) >= 0) {
                    e.Mount = s;
                }
                break;
            case "w":
                if (d != null) {
                    e.W = d.Value;
                }
                break;
            case "h":
                if (d != null) {
                    e.H = d.Value;
                }
                break;
            case "d":
                if (d != null) {
                    e.D = d.Value;
                }
                break;
            case "elev":
                if (d != null) {
                    e.Elev = d.Value;
                }
                break;
            case "kw":
                if (d != null) {
                    e.Kw = d.Value;
                }
                break;
            case "model":
                // Unlike the other keys, a non-string model is stored as an empty string rather
                // than ignored.
                e.Model = s ?? "";
                break;
            case "color":
                if (s != null) {
                    e.Color = s;
                }
                break;
        }
    }

    /// <summary>
    /// Foot is a nullable bool exposed as the strings "co" and "khong", with null when unset, which
    /// matches what GateSet parses back.
    /// </summary>
    private static object? GateGet(SiteGateParam g, string k) => k switch {
        "type" => g.Type,
        "w" => g.W,
        "h" => g.H,
        "postW" => g.PostW,
        "postH" => g.PostH,
        "postKind" => g.PostKind,
        "postColor" => g.PostColor,
        "foot" => g.Foot == null ? null : (g.Foot == true ? "co" : "khong"),
        "footW" => g.FootW,
        "footH" => g.FootH,
        "leafStyle" => g.LeafStyle,
        "leaves" => Dd(g.Leaves),
        "leafColor" => g.LeafColor,
        "frameColor" => g.FrameColor,
        "stripeColor" => g.StripeColor,
        "midColor" => g.MidColor,
        "top" => g.Top,
        "topH" => g.TopH,
        "topD" => g.TopD,
        "topColor" => g.TopColor,
        "signFont" => g.SignFont,
        "signBold" => g.SignBold,
        "signTextColor" => g.SignTextColor,
        "signSideW" => g.SignSideW,
        "signSideColor" => g.SignSideColor,
        "ledMode" => g.SignLed?.Mode,
        "ledColor" => g.SignLed?.Color,
        "ledPower" => g.SignLed?.Power,
        _ => null,
    };
    /// <summary>
    /// Required gate values are only replaced by valid input. Optional ones (postH, postKind, foot,
    /// footW, footH, leaves, stripeColor, midColor, signSideW, signSideColor) are reassigned
    /// directly, so invalid or null input clears them.
    /// </summary>
    private static void GateSet(SiteGateParam g, string k, object? v) {
        string? s = v as string;
        double? d = Dn(v);
        // A flag only counts when the boxed value is a bool. A string such as "true" gives null
        // and is ignored.
        bool? b = v as bool?;
        switch (k) {
            case "type":
                if (s != null) { g.Type = s; }
                break;
            case "w":
                if (d != null) { g.W = d.Value; }
                break;
            case "h":
                if (d != null) { g.H = d.Value; }
                break;
            case "postW":
                if (d != null) { g.PostW = d.Value; }
                break;
            case "postH":
                g.PostH = d;
                break;
            case "postKind":
                // Only "box" and "truss" are kept. Any other value resets the post kind to null.
                g.PostKind = s == "box" || s == "truss" ? s : null;
                break;
            case "postColor":
                if (s != null) { g.PostColor = s; }
                break;
            case "foot":
                // "co" sets true and "khong" sets false. Any other input clears foot back to null.
                g.Foot = s == "co" ? true : s == "khong" ? false : null;
                break;
            case "footW":
                g.FootW = d;
                break;
            case "footH":
                g.FootH = d;
                break;
            case "leafStyle":
                if (s != null) { g.LeafStyle = s; }
                break;
            case "leaves":
                g.Leaves = In(v);
                break;
            case "leafColor":
                if (s != null) { g.LeafColor = s; }
                break;
            case "frameColor":
                if (s != null) { g.FrameColor = s; }
                break;
            case "stripeColor":
                g.StripeColor = s;
                break;
            case "midColor":
                g.MidColor = s;
                break;
            case "top":
                if (s != null) { g.Top = s; }
                break;
            case "topH":
                if (d != null) { g.TopH = d.Value; }
                break;
            case "topD":
                if (d != null) { g.TopD = d.Value; }
                break;
            case "topColor":
                if (s != null) { g.TopColor = s; }
                break;
            case "signFont":
                if (s != null) { g.SignFont = s; }
                break;
            case "signBold":
                if (b != null) { g.SignBold = b.Value; }
                break;
            case "signTextColor":
                if (s != null) { g.SignTextColor = s; }
                break;
            case "signSideW":
                g.SignSideW = d;
                break;
            case "signSideColor":
                g.SignSideColor = s;
                break;
            case "ledMode":
                // The LED sub-object is created on the first LED write, and only when the value is
                // valid.
                if (s != null) { (g.SignLed ??= new SiteLedParam()).Mode = s; }
                break;
            case "ledColor":
                if (s != null) { (g.SignLed ??= new SiteLedParam()).Color = s; }
                break;
            case "ledPower":
                if (d != null) { (g.SignLed ??= new SiteLedParam()).Power = d.Value; }
                break;
        }
    }

    /// <summary>
    /// Board keys map one to one onto SiteBoardParam. BoardSet guards every key, so no board
    /// setting can be cleared through this interface.
    /// </summary>
    private static object? BoardGet(SiteBoardParam b, string k) => k switch {
        "w" => b.W,
        "h" => b.H,
        "mount" => b.Mount,
        "elev" => b.Elev,
        "mode" => b.Mode,
        "speed" => b.Speed,
        "font" => b.Font,
        "bold" => b.Bold,
        "color" => b.Color,
        "bg" => b.Bg,
        "power" => b.Power,
        _ => null,
    };
    private static void BoardSet(SiteBoardParam b, string k, object? v) {
        string? s = v as string;
        double? d = Dn(v);
        bool? bl = v as bool?;
        switch (k) {
            case "w":
                if (d != null) { b.W = d.Value; }
                break;
            case "h":
                if (d != null) { b.H = d.Value; }
                break;
            case "mount":
                if (s != null) { b.Mount = s; }
                break;
            case "elev":
                if (d != null) { b.Elev = d.Value; }
                break;
            case "mode":
                if (s != null) { b.Mode = s; }
                break;
            case "speed":
                if (d != null) { b.Speed = d.Value; }
                break;
            case "font":
                if (s != null) { b.Font = s; }
                break;
            case "bold":
                if (bl != null) { b.Bold = bl.Value; }
                break;
            case "color":
                if (s != null) { b.Color = s; }
                break;
            case "bg":
                if (s != null) { b.Bg = s; }
                break;
            case "power":
                if (d != null) { b.Power = d.Value; }
                break;
        }
    }

    /// <summary>
    /// LED keys read null when Led is unset.
    /// </summary>
    private static object? TextGet(SiteTextParam t, string k) => k switch {
        "font" => t.Font,
        "bold" => t.Bold,
        "italic" => t.Italic,
        "h" => t.H,
        "depth" => t.Depth,
        "bevel" => t.Bevel,
        "face" => t.Face,
        "side" => t.Side,
        "ledMode" => t.Led?.Mode,
        "ledColor" => t.Led?.Color,
        "ledPower" => t.Led?.Power,
        "stand" => t.Stand,
        "standH" => t.StandH,
        "standColor" => t.StandColor,
        _ => null,
    };
    /// <summary>
    /// As with boards, every key is guarded, so invalid input never clears a text setting. The LED
    /// keys create Led on their first valid write.
    /// </summary>
    private static void TextSet(SiteTextParam t, string k, object? v) {
        string? s = v as string;
        double? d = Dn(v);
        bool? bl = v as bool?;
        switch (k) {
            case "font":
                if (s != null) { t.Font = s; }
                break;
            case "bold":
                if (bl != null) { t.Bold = bl.Value; }
                break;
            case "italic":
                if (bl != null) { t.Italic = bl.Value; }
                break;
            case "h":
                if (d != null) { t.H = d.Value; }
                break;
            case "depth":
                if (d != null) { t.Depth = d.Value; }
                break;
            case "bevel":
                if (d != null) { t.Bevel = d.Value; }
                break;
            case "face":
                if (s != null) { t.Face = s; }
                break;
            case "side":
                if (s != null) { t.Side = s; }
                break;
            case "ledMode":
                if (s != null) { (t.Led ??= new SiteLedParam()).Mode = s; }
                break;
            case "ledColor":
                if (s != null) { (t.Led ??= new SiteLedParam()).Color = s; }
                break;
            case "ledPower":
                if (d != null) { (t.Led ??= new SiteLedParam()).Power = d.Value; }
                break;
            case "stand":
                if (s != null) { t.Stand = s; }
                break;
            case "standH":
                if (d != null) { t.StandH = d.Value; }
                break;
            case "standColor":
                if (s != null) { t.StandColor = s; }
                break;
        }
    }
}
