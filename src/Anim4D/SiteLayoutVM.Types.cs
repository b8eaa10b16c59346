using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GalvoFen.Types;

namespace GalvoFen.Anim4D;

/// <summary>
/// Loại (kiểu) của hàng rào, tuyến kỹ thuật, đường giao thông và vật dựng tham số trên mặt bằng.
/// </summary>
public sealed partial class SiteLayoutVM
{
    /// <summary>
    /// These are the property names raised together when the panel for the parametric item being
    /// edited refreshes. A new bindable Ad property must be added here, or the panel won't update.
    /// </summary>
    private static readonly string[] AdProps = new[]
    {
        "AdRow", "AdEditingItem", "AdKind", "AdTarget", "AdIsText", "AdIsGate", "AdIsBoard", "AdIsDecor", "AdCanPlace",
        "AdKindIndex", "AdHeader", "AdTech", "AdText", "AdFont", "AdBold", "AdItalic", "AdH", "AdDepth", "AdBevel",
        "AdFace", "AdSide", "AdLedModeIndex", "AdLedColor", "AdLedPower", "AdStandIndex", "AdStandH", "AdStandColor",
        "AdHasLed", "AdGateTypeIndex", "AdGateW", "AdGateH", "AdPostW", "AdPostH", "AdPostColor", "AdLeafStyleIndex",
        "AdLeafColor", "AdFrameColor", "AdTopIndex", "AdTopH", "AdTopD", "AdTopColor", "AdIsSign", "AdSignText",
        "AdSignFont", "AdSignBold", "AdSignTextColor", "AdSignLedModeIndex", "AdSignLedColor", "AdBoardW", "AdBoardH",
        "AdMountIndex", "AdElev", "AdBoardText", "AdBoardModeIndex", "AdBoardColor", "AdBoardBg", "AdBoardSpeed",
        "AdBoardFont", "AdBoardPower", "AdIsFold", "AdIsNotFold", "AdLeaves", "AdLeavesText", "AdPostKindIndex",
        "AdFoot", "AdFootW", "AdFootH", "AdIsBand", "AdStripeColor", "AdMidColor", "AdSignSideW", "AdSignSideColor",
        "AdHasSides", "AdCanGatePose", "AdGatePoseText", "AdHasLogoL", "AdHasLogoR", "AdLogoLText", "AdLogoRText",
        "AdDecorW", "AdDecorH", "AdDecorElev", "AdDecorOff", "AdDecorFrameW", "AdDecorFrameColor", "AdDecorFitIndex",
        "AdDecorBg", "AdDecorHasImg", "AdDecorImgText", "AdDecorHasCam", "AdDecorLights", "AdDecorLampN",
        "AdDecorLampNText", "AdDecorLampSideIndex", "AdDecorArm", "AdDecorWatt", "AdDecorLampColor", "AdDecorPower",
        "AdDecorDrawText", "AdDecorDrawTip", "AdHasType", "AdTypes", "AdTypeId",
    };
    private static readonly string[] Stands = new[] { "none", "plinth", "frame" };
    private static readonly string[] GateTypes = new[] { "fold", "swing", "slide" };
    private static readonly string[] LeafStyles = new[] { "band", "sheet", "bar", "mesh" };
    private static readonly string[] Tops = new[] { "none", "sign", "roof" };
    private static readonly string[] PostKinds = new[] { "truss", "box" };
    private static readonly string[] Sides = new[] { "top", "bottom" };
    private static readonly string[] Mounts = new[] { "posts", "wall" };
    private static readonly string[] BoardModes = new[] { "marquee", "static" };
    private static readonly LineSettings _ls = new LineSettings();
    private static readonly SheetSettings _ss = new SheetSettings();
    private static readonly SitePlanInfo _sheetDefault = new SitePlanInfo();
    public static readonly CultureInfo Vn = AnimNumConverter.Vn;
    private static readonly double[] Zero3 = new double[3];
    private static readonly PlantSettings _ps = new PlantSettings();
    /// <summary>
    /// These are the matching notice names for the person, camera, rod and electrical panel; the
    /// same rule applies to any new Pp property.
    /// </summary>
    private static readonly string[] PpProps = new[]
    {
        "PpRow", "PpEditingItem", "PpKind", "PpTarget", "PpIsPerson", "PpIsCamera", "PpIsRod", "PpCanLook",
        "PpKindIndex", "PpHeader", "PpTech", "PpRoleIndex", "PpPoseIndex", "PpH", "PpHeadIndex", "PpHasHat",
        "PpHatColor", "PpShirt", "PpSleeveIndex", "PpPants", "PpVest", "PpVestColor", "PpStripeColor", "PpBoots",
        "PpSkinIndex", "PpRows", "PpCols", "PpGap", "PpVary", "PpIsGroup", "PpCountText", "PpCamTypeIndex",
        "PpCamMountIndex", "PpCamH", "PpCamTilt", "PpCamFov", "PpCamRange", "PpCamMp", "PpCamIr", "PpCamModel",
        "PpCamColor", "PpCamPoleColor", "PpCamShow3d", "PpCamNotPtz", "PpCamLensIndex", "PpRodTypeIndex",
        "PpRodIsEse", "PpRodH", "PpRodDt", "PpRodLevelIndex", "PpRodHref", "PpRodGuy", "PpRodModel",
        "PpRodMastColor", "PpRodRpText", "PpHasWalk", "PpCanWalk", "PpWalkOn", "PpWalkSpeed", "PpWalkBackIndex",
        "PpWalkText", "PpWalkDrawText", "PpIsElec", "PpElTypeIndex", "PpElMountIndex", "PpElW", "PpElH", "PpElD",
        "PpElElev", "PpElTop", "PpElKw", "PpElModel", "PpElColor", "PpElDrop", "PpElNotFloor", "PpElRouteText",
    };
    private static readonly string[] RoleIds = SitePersonParam.Roles.Select(r => r.Id).ToArray();
    private static readonly List<string> RoleNames = SitePersonParam.Roles.Select(r => r.Name).ToList();
    private static readonly double[] LensFov = new[] { 100d, 85d, 55d, 28d };

    /// <summary>Loại chọn cho đường giao thông mới (kiểu đường hoặc "t:{id loại}").</summary>
    private static string _newRoadType = "exist";
    /// <summary>Lưới nhớ lần trước (số ô + cỡ ô mỗi hướng) — <c>static</c> qua lại.</summary>
    private static int _gridNx = 3, _gridNz = 2;
    /// <summary>
    /// These fields are static, so the last grid settings carry over to every SiteLayoutVM instance
    /// for the whole session.
    /// </summary>
    private static double _gridDx = 60, _gridDz = 60;
    private static double _newDecalGap = 0.5;
    /// <summary>Các mặt dán.</summary>
    public static readonly string[] DecalFaces = new[] { "out", "in", "both" };
    /// <summary>Loại chọn cho tuyến mới (kiểu tuyến hoặc "t:{id loại}").</summary>
    private static string _newRouteType = "ton";
    /// <summary>Bề rộng cổng mới.</summary>
    private static double _newGateW = 4;

    /// <summary>Các loại hàng rào, tuyến kỹ thuật và đường giao thông.</summary>
    public List<TypeDef> FenceTypes => TypeService.Instance.Of("fence");
    public List<TypeDef> UtilTypeDefs =>
        SiteFamilies.UtilFamilies.SelectMany(f => TypeService.Instance.Of(f.Id)).ToList();
    public List<TypeDef> RoadTypeDefs => TypeService.Instance.Of("road");

    /// <summary>Cây "Chọn loại" bảng vẽ tuyến mới — loại hàng rào trước, rồi loại tuyến kỹ thuật.</summary>
    public List<SiteTypeChoice> NewRouteChoices =>
        FenceTypes.Concat(UtilTypeDefs)
            .Select(t => new SiteTypeChoice("t:" + t.Id, t.Name)).ToList();
    public List<SiteTypeChoice> NewRoadChoices =>
        RoadTypeDefs.Select(t => new SiteTypeChoice("t:" + t.Id, t.Name)).ToList();
    /// <summary>Tuyến đang chọn chưa có loại (hoặc không có tuyến nào được chọn).</summary>
    public bool RouteNotTyped => _selectedRoute?.NotTyped ?? true;

    /// <summary>Khóa loại: kiểu tuyến đổi sang "t:{id loại hệ thống}"; "t:{id}" giữ nguyên dạng.</summary>
    private static string NewRouteKey(string v) =>
        !v.StartsWith("t:", StringComparison.Ordinal) && SiteFamilies.RouteFamilyId(v) != null
            ? "t:" + SiteFamilies.SysTypeOfKind(v) : v;
    private static string NewRoadKey(string v) =>
        v.StartsWith("t:", StringComparison.Ordinal) ? v : "t:" + SiteFamilies.SysId("road", SiteRoadTypes.Get(v).Id);

    /// <summary>
    /// The "t:" prefix is removed, which is the 2 characters cut by key[2..], and the type is
    /// accepted only when it belongs to the given family. Anything else gives null.
    /// </summary>
    private static TypeDef? TypeOfKey(string key, string family) =>
        key.StartsWith("t:", StringComparison.Ordinal)
            ? TypeService.Instance.Get(key[2..]) is { } t
              && t.Family == family ? t : null : null;
    private static TypeDef? RouteTypeOfKey(string key) =>
        key.StartsWith("t:", StringComparison.Ordinal)
            ? TypeService.Instance.Get(key[2..]) is { } t
              && SiteFamilies.IsRouteFamily(t.Family) ? t : null : null;
    private TypeDef? NewRouteTypeDef() => RouteTypeOfKey(NewRouteKey(_newRouteType));
    private TypeDef? NewRoadTypeDef() => TypeOfKey(NewRoadKey(_newRoadType), "road");
    /// <summary>Kiểu của tuyến mới: theo loại nếu đã chọn loại; không thì theo kiểu đã chọn (mặc định "ton").</summary>
    private string NewRouteKind() =>
        NewRouteTypeDef() is { } t ? SiteFamilies.RouteKindOfType(t) ?? "ton"
        : (SiteFamilies.RouteFamilyId(_newRouteType) == null ? "ton" : _newRouteType);
    /// <summary>
    /// A road type whose "kind" value is missing or not a string falls back to "exist".
    /// </summary>
    private string NewRoadKind() => NewRoadTypeDef() is { } t ? t.Value("kind") as string ?? "exist" : "exist";
    private static string NewTypeHint(string hint, FamilyDef f, TypeDef t) =>
        $"{hint}. Loại \"{t.Name}\": {f.Summary(f.Canon(t.Values))}. Vẽ xong đổi loại ở ô Loại.";

    /// <summary>Gán loại đã chọn cho tuyến vừa vẽ — chỉ khi loại thuộc đúng họ của kiểu tuyến.</summary>
    private void ApplyNewRouteType(SiteRoute r)
    {
        var type = NewRouteTypeDef();
        if (type == null) return;
        var f = SiteFamilies.Get(type.Family);
        // The type is not applied when its family is not the family of the drawn route's kind, for
        // example a fence type on a utility route. The route is then left untyped.
        if (f == null || SiteFamilies.RouteFamilyId(r.Type) != f.Id) return;
        var host = new SiteRouteHost(r);
        TypeCore.ApplyTo(host, f, type);
        host.TypeId = type.Id;
    }

    private void ApplyNewRoadType(SiteRoad r)
    {
        var type = NewRoadTypeDef();
        if (type == null) return;
        var host = new SiteRoadHost(r);
        TypeCore.ApplyTo(host, SiteFamilies.RoadFamily, type);
        host.TypeId = type.Id;
    }

    /// <summary>Đặt loại cho hàng rào/tuyến: kiểu + giá trị theo loại. Vừa gán loại vừa đổi kiểu
    /// đều gom một undo.</summary>
    internal void AssignRouteType(SiteRouteRow row, string typeId)
    {
        var type = TypeService.Instance.Get(typeId);
        var f = type == null ? null : SiteFamilies.Get(type.Family);
        // The type must be a route family, and fence types may go only on fences and non-fence
        // types only on non-fences, so a row never changes between fence and route.
        if (type == null || f == null || !SiteFamilies.IsRouteFamily(f.Id) || row.IsFence != (f.Id == "fence")) return;
        var host = new SiteRouteHost(row.R);
        string kind = SiteFamilies.RouteKindOfType(type) ?? row.R.Type;      // loại không mang kiểu: giữ kiểu cũ
        bool newKind = kind != row.R.Type;
        // Nothing is done when the kind stays the same, the type id is already set and the values
        // already match; this avoids an empty undo step.
        if (!newKind && host.TypeId == type.Id && TypeCore.Matches(host, f, type)) return;
        BreakUndoGroup();
        Edit("route-type", () =>
        {
            if (newKind)
            {
                // kiểu mới: lấy cao độ/độ dốc của kiểu, bỏ các giá trị riêng
                var rt = SiteRouteTypes.Get(kind);
                var s = row.R;
                s.Type = rt.Id; s.H = rt.H; s.S = rt.S;
                // When the kind changes, per-route overrides are cleared so that the new kind's
                // defaults, and then the type, fill them. Otherwise values from the old kind would
                // survive.
                s.Color = null; s.Dn = null; s.Material = null; s.Cable = null;
                s.BoxMode = null; s.BoxN = null; s.BoxS = null; s.BoxType = null;
            }
            TypeCore.ApplyTo(host, f, type);
            host.TypeId = type.Id;
            // Only non-fence routes are normalised here, after the type values are applied.
            if (f.Id != "fence") row.R.Normalize();
        });
        BreakUndoGroup();
        row.RaiseAll();
        RaiseRoute();
        OnPropertyChanged(nameof(RouteIsVertical));
        OnPropertyChanged(nameof(CanAddBand));
    }

    /// <summary>Gán loại hệ thống theo kiểu cho tuyến vừa tạo (khi đã có dự án).</summary>
    internal void ApplyDefaultRouteType(SiteRoute r)
    {
        // Any error while applying the type is swallowed, so a broken type store never stops a
        // route from being drawn.
        try
        {
            if (!TypeService.Instance.HasProject) return;
            var type = TypeService.Instance.Get(SiteFamilies.SysTypeOfKind(r.Type));
            var f = type == null ? null : SiteFamilies.Get(type.Family);
            if (type == null || f == null) return;
            var host = new SiteRouteHost(r);
            TypeCore.ApplyTo(host, f, type);
            host.TypeId = type.Id;
        }
        catch (Exception) { /* lỗi loại: giữ tuyến như đã vẽ */ }
    }

    /// <summary>Đặt loại cho đường giao thông (một undo).</summary>
    internal void AssignRoadType(SiteRoadRow row, string typeId)
    {
        var type = TypeService.Instance.Get(typeId);
        if (type == null || type.Family != "road") return;
        var host = new SiteRoadHost(row.R);
        if (host.TypeId == type.Id && TypeCore.Matches(host, SiteFamilies.RoadFamily, type)) return;
        BreakUndoGroup();
        Edit("road-type", () =>
        {
            TypeCore.ApplyTo(host, SiteFamilies.RoadFamily, type);
            host.TypeId = type.Id;
        });
        BreakUndoGroup();
        row.RaiseAll();
        RaiseRoad();
    }

    /// <summary>Đưa phần thư viện và loại (mã loại + tham số theo họ) của các đối tượng về theo bản đã lưu.</summary>
    public void SyncTypesFrom(SiteLayoutDoc saved)
    {
        // The library part is synced first, so the type and parameter sync below compares against
        // items whose library already matches the saved copy.
        SyncLibFrom(saved);
        bool typeAny = false;
        foreach (var h in SiteHost.Of(_doc))
        {
            var o = SiteHost.Find(saved, h.Id);
            // A host is matched only when the saved copy has the same family. Hosts whose family
            // changed, or that have no family, are skipped.
            if (o == null || h.Family == null || o.Family?.Id != h.Family.Id) continue;
            bool te = false;
            if (h.TypeId != o.TypeId) { h.TypeId = o.TypeId; te = true; }
            foreach (var p in h.Family.HostParams)
            {
                object? v = o.GetField(p.Key);
                // This uses object.Equals, so boxed numbers are compared by value and a field that
                // is null on both sides counts as unchanged.
                if (!Equals(h.GetField(p.Key), v)) { h.SetField(p.Key, v); te = true; }
            }
            if (te && h is SiteParamHost ph) ph.Item.Normalize();
            typeAny |= te;
        }
        if (!typeAny) return;
        foreach (var r in Routes) r.RaiseAll();
        foreach (var r in Roads) r.RaiseAll();
        RaiseRoute();
        RaiseRoad();
        RaiseAd();
        OnPropertyChanged(nameof(RouteIsVertical));
        OnPropertyChanged(nameof(CanAddBand));
    }

    /// <summary>Báo đổi các danh sách loại (sau khi thêm/sửa/xóa loại).</summary>
    public void RaiseTypeLists()
    {
        OnPropertyChanged(nameof(FenceTypes));
        OnPropertyChanged(nameof(UtilTypeDefs));
        OnPropertyChanged(nameof(RoadTypeDefs));
        OnPropertyChanged(nameof(NewRouteChoices));
        OnPropertyChanged(nameof(NewRoadChoices));
        OnPropertyChanged(nameof(NewRouteType));
        OnPropertyChanged(nameof(NewRouteHint));
        OnPropertyChanged(nameof(NewRoadType));
        OnPropertyChanged(nameof(NewRoadHint));
        OnPropertyChanged(nameof(AdTypes));
        // The hold is released before AdTypeId is raised, so the combo box reads the real current
        // type again after the lists change.
        AdTypeRelease();
        OnPropertyChanged(nameof(AdTypeId));
        foreach (var r in Routes) r.RaiseType();
        foreach (var r in Roads) r.RaiseType();
    }

    /// <summary>Họ loại của vật dựng tham số đang mở (null nếu loại vật này không có họ).</summary>
    private FamilyDef? AdFamily => SiteFamilies.OfParam(AdKind);
    public string? AdFamilyId => AdFamily?.Id;
    public bool AdHasType => AdFamily != null;

    /// <summary>Các loại của họ đang mở — giữ cùng danh sách khi họ và các loại không đổi.</summary>
    public List<TypeDef> AdTypes
    {
        get
        {
            var f = AdFamily;
            var list = f == null ? new List<TypeDef>() : TypeService.Instance.Of(f.Id);
            // The signature is built from the family id and each type's id and name. The same list
            // instance is returned while it is unchanged, so the bound combo box doesn't lose its
            // selection on every read.
            string sig = f?.Id + "|" + string.Join("|", list.Select(t => t.Id + "=" + t.Name));
            if (sig != _adTypesSig)
            {
                _adTypesSig = sig;
                _adTypes = list;
            }
            return _adTypes;
        }
    }

    /// <summary>Đối tượng đang sửa, hoặc bản nháp của vật mới.</summary>
    private SiteParamHost? AdHost()
    {
        if (AdFamily == null) return null;
        SiteItemRow? row = AdRow;
        if (row != null) return new SiteParamHost(row.It);
        // With no row open, the draft for the new kind is wrapped, along with any type picked
        // earlier, so a type can be chosen before anything is placed.
        var draft = new SiteItem { Param = _adDraft[_adNewKind] };
        if (_adNewType.TryGetValue(_adNewKind, out var typeId)) draft.TypeId = typeId;
        return new SiteParamHost(draft);
    }

    public string? AdTypeId
    {
        get => _adTypeHold ? null : AdTypeNow();
        set
        {
            // An empty value, which WPF sends while the item list is being replaced, only sets the
            // hold flag and doesn't clear the type.
            if (string.IsNullOrEmpty(value)) { _adTypeHold = true; return; }
            // Writes made while loading, and writes that repeat the current type, are ignored, so
            // binding refreshes don't create undo steps.
            if (!Loading && value != AdTypeNow()) AssignAdType(value);
        }
    }

    private void AdTypeRelease() => _adTypeHold = false;

    internal string? AdTypeNow()
    {
        var f = AdFamily;
        var host = f == null ? null : AdHost();
        if (f == null || host == null) return null;
        return TypeCore.CurrentTypeId(host, f, TypeService.Instance.Of(f.Id));
    }

    /// <summary>Gán loại cho vật dựng tham số: đối tượng đang sửa (một undo) hoặc bản nháp vật mới.</summary>
    internal void AssignAdType(string typeId)
    {
        var f = AdFamily;
        var type = TypeService.Instance.Get(typeId);
        if (f == null || type == null || type.Family != f.Id) return;
        SiteItemRow? row = AdRow;
        if (row != null)
        {
            var host = new SiteParamHost(row.It);
            if (host.TypeId == type.Id && TypeCore.Matches(host, f, type)) return;
            string oldLib = row.It.Lib;
            BreakUndoGroup();
            Edit("ad-type:" + row.Id, () =>
            {
                TypeCore.ApplyTo(host, f, type);
                host.TypeId = type.Id;
                row.It.Normalize();
            });
            BreakUndoGroup();
            // Applying a type may change the item's library, and only then are the rig and pose
            // rows reloaded.
            if (row.It.Lib != oldLib)
            {
                row.RefreshLib();
                RebuildPoseRows();
            }
            OnPropertyChanged("TechText");
        }
        else
        {
            SiteParamDoc draft = _adDraft[_adNewKind];
            // The draft is changed directly with no undo, because it isn't in the document yet.
            TypeCore.ApplyTo(new SiteParamHost(new SiteItem { Param = draft }), f, type);
            draft.Normalize();
            _adNewType[_adNewKind] = type.Id;
        }
        RaiseAd();
    }

    /// <summary>Nhớ loại đang chọn cho mẫu <paramref name="lib"/> khi đặt vật mới.</summary>
    private void AdPresetPlaceType(string lib)
    {
        string? typeId = AdTypeNow();
        if (typeId != null) SitePlaceTypes.Set(lib, typeId);
    }

    /// <summary>Chọn sẵn loại <paramref name="t"/> cho tuyến hoặc đường giao thông vẽ tiếp theo.</summary>
    public static void PresetNewType(TypeDef t)
    {
        // Route families are checked first; a type that is neither a route family nor "road"
        // leaves both presets unchanged.
        if (SiteFamilies.IsRouteFamily(t.Family))
        {
            _newRouteType = "t:" + t.Id;
            return;
        }
        if (t.Family == "road") _newRoadType = "t:" + t.Id;
    }

    private sealed class LineSettings
    {
        public double Gap;
        public double Offset;
        public int Turn;
        public int Axis;
    }
}
