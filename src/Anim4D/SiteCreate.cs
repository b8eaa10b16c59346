/*
 * Starts the site layout's create commands and keeps each command's tuning strip in step with the
 * running command. The commands are drawing fence or utility routes, drawing road centrelines,
 * placing library or typed items, and planting stamps, rows, areas or items along a route. A
 * command that has a strip builds a Cur through NewCur, which becomes the shared _cur. The command
 * then hands the work to the Site panel if the panel accepts it, or calls the 3D bridge directly,
 * and only after that pushes the strip's field list with PushUiAsync. Strip edits come back
 * through OnCmdSetAsync, which checks the message key against _cur, applies the change and pushes
 * the strip again. LastPlaced, the _seq counter and a library list cache that LibraryChanged
 * clears are also static state shared by every call.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using GalvoFen.Types;

namespace GalvoFen.Anim4D;

/// <summary>Tinh chỉnh ngay lúc dựng hình: mỗi lệnh Site có khung thông số hiện ở trên
/// thanh lệnh để người vẽ chọn TRƯỚC khi dựng, chứ không phải vẽ rồi mở panel sửa.
/// Đổi giá trị trên khung thì lệnh đang chạy dùng ngay giá trị mới.</summary>
public static partial class SiteCreate
{
    /// <summary>
    /// Failure texts returned as the Reason half of the (Ok, Reason) tuples from the public
    /// commands below.
    /// </summary>
    private const string NoProject = "Chưa mở dự án nên chưa bố trí mặt bằng được.";
    private const string NotReady = "Vùng 3D chưa sẵn sàng: mở tab 3D View rồi bấm lại.";
    private const string TypeGone = "Loại này không còn trong dự án. Bấm lại nút Site để chọn loại khác.";
    private const string LibGone = "Mục này không còn trong thư viện Anim. Bấm lại nút Site để chọn mục khác.";

    // Loại lần đặt gần nhất của từng họ — dựng lệnh khác rồi quay lại lệnh vẫn nhớ loại đang
    // chọn, thay vì về đầu danh mục.
    private static readonly Dictionary<string, string> LastPlaced = new(StringComparer.Ordinal);

    public static bool HasProject
    {
        get
        {
            // Any exception while looking up the scene database counts as having no project, so
            // the getter never throws.
            try { return AnimSceneStore.TryGetDb() != null; }
            catch { return false; }
        }
    }

    /// <summary>Loại của 1 họ, kèm dòng tóm tắt; loại đang dùng được đánh dấu.</summary>
    public static List<Choice> TypesOf(string family)
    {
        // The list is filled as it goes, so a failure part way through returns the types read so
        // far, or an empty list.
        var list = new List<Choice>();
        try
        {
            if (!TypeService.Instance.HasProject) return list;
            var fam = SiteFamilies.Get(family);
            // The type to mark depends on the family: route families use the pending new-route
            // key, "road" uses the pending new-road key, and others use the last placed type; a
            // key without the "t:" prefix gives null, so then no entry is marked.
            var cur = SiteFamilies.IsRouteFamily(family) ? TypeIdOfKey(SiteLayoutVM.NewRouteKeyNow)
                        : family == "road" ? TypeIdOfKey(SiteLayoutVM.NewRoadKeyNow)
                        : LastPlacedOf(family);
            foreach (var t in TypeService.Instance.Of(family))
            {
                var sum = "";
                // A summary that throws leaves an empty tip for that one type instead of dropping
                // the whole list.
                try { if (fam != null) sum = fam.Summary(fam.Canon(t.Values)); }
                catch { sum = ""; }
                list.Add(new Choice(t.Id, t.Name, sum, t.Id == cur));
            }
        }
        catch (Exception ex) { Debug.WriteLine("SiteCreate.TypesOf: " + ex.Message); }
        return list;
    }

    /// <summary>typeId trong khoá "t:<id>"; khoá không có tiền tố thì null.</summary>
    private static string? TypeIdOfKey(string key)
        => key.StartsWith("t:", StringComparison.Ordinal) ? key[2..] : null;

    private static string? LastPlacedOf(string family)
    {
        // Reads under the same lock that PlaceTypeCoreAsync takes when it writes, so the
        // dictionary is never read mid-update.
        lock (LastPlaced) return LastPlaced.TryGetValue(family, out var id) ? id : null;
    }

    /// <summary>Loại tuyến hạ tầng, gom mọi họ hạ tầng; khoá có tiền tố "t:".</summary>
    public static List<Choice> UtilKinds()
    {
        var list = new List<Choice>();
        try
        {
            if (!TypeService.Instance.HasProject) return list;
            // The pending route key carries "t:", so it is stripped here to compare with bare type
            // ids; the keys added below put the prefix back.
            var cur = TypeIdOfKey(SiteLayoutVM.NewRouteKeyNow);
            foreach (var fam in SiteFamilies.UtilFamilies)
                foreach (var t in TypeService.Instance.Of(fam.Id))
                {
                    var sum = "";
                    try { sum = fam.Summary(fam.Canon(t.Values)); }
                    catch { sum = ""; }
                    // The "t:" prefix lets the strip hand the key straight back to PresetNewRoute
                    // without rebuilding it.
                    list.Add(new Choice("t:" + t.Id, t.Name, sum, t.Id == cur));
                }
        }
        catch (Exception ex) { Debug.WriteLine("SiteCreate.UtilKinds: " + ex.Message); }
        return list;
    }

    /// <summary>
    /// A key without the "t:" prefix counts as a utility key; a prefixed key counts as one only
    /// when its type's family is a utility family.
    /// </summary>
    private static bool IsUtilKey(string key)
        => !key.StartsWith("t:", StringComparison.Ordinal)
           || SiteFamilies.IsUtilFamily(TypeService.Instance.Get(key[2..])?.Family);

    /// <summary>Mọi mục không lỗi trong thư viện, kèm nhóm — chọn ngay lúc dựng.</summary>
    public static IReadOnlyList<LibChoice> Libs()
    {
        // The change handler is attached once; from then on any library change clears the cache,
        // so the next call rebuilds the list.
        if (!_libHooked)
        {
            _libHooked = true;
            AnimLibraryService.LibraryChanged += () => _libs = null;
        }
        // Reads the field once into a local so that a clear from the event between the check and
        // the return cannot hand back null.
        var cached = _libs;
        if (cached != null) return cached;
        var list = new List<LibChoice>();
        try
        {
            foreach (var it in AnimLibraryService.ListItems())
            {
                // Items with errors are left out, so they cannot be picked in a strip.
                if (it.HasErrors) continue;
                // A blank or whitespace group is filed under "Khác" so every item still has a
                // group to sort and show.
                var g = string.IsNullOrWhiteSpace(it.Group) ? "Khác" : it.Group;
                list.Add(new LibChoice(it.Id, it.Name, g, it.SubGroup ?? "", it.GroupOrder, it.SubGroupOrder,
                                        it.Rig.IsPlant, it.Summary ?? ""));
            }
        }
        catch (Exception ex) { Debug.WriteLine("SiteCreate.Libs: " + ex.Message); }
        // The list is cached even when loading failed part way, and it stays until the next
        // LibraryChanged.
        _libs = list;
        return list;
    }

    /// <summary>
    /// Falls back to the id itself when the item is not in the cached list.
    /// </summary>
    private static string LibName(string id)
        => Libs().FirstOrDefault(l => l.Id == id)?.Name ?? id;

    // ---- Khung tinh chỉnh ----
    // Mỗi lệnh vẽ/đặt gắn 1 khung; mọi đổi trên khung chảy qua đây.

    /// <summary>Đếm để bỏ sự kiện của lệnh cũ khi vẽ/đặt mới đè lên.</summary>
    private static int _seq;

    /// <summary>
    /// Replaces the current command and gives it a new key, e.g. "s1" then "s2". Messages and
    /// pushes still tied to an older Cur are then dropped by the key and reference checks.
    /// </summary>
    private static Cur NewCur(string cmd, string arg)
        => _cur = new Cur { Key = "s" + (++_seq).ToString(CultureInfo.InvariantCulture), Cmd = cmd, Arg = arg };

    /// <summary>Id các loài của lệnh trồng đang chạy ngoài panel; null khi không có.</summary>
    internal static IReadOnlyList<string>? PlantLibsNow()
    {
        var c = _cur;
        // Only a planting command running outside the panel, with its own VM, reports species;
        // panel-run or non-plant commands give null.
        if (c == null || c.Win || c.Vm == null) return null;
        if (c.Cmd is not ("prow" or "parea" or "pline")) return null;
        return c.Vm.PlantSpecies.Select(r => r.Id).ToList();
    }

    /// <summary>Bỏ lệnh trồng đang treo, nếu có.</summary>
    internal static void EndPlant()
    {
        // Clears only when the current command is a row, area or along-route plant; a tree stamp
        // or any other command stays.
        if (_cur != null && _cur.Cmd is "prow" or "parea" or "pline") _cur = null;
    }

    private static string RouteLabel(bool util, string name) => (util ? "Vẽ tuyến \"" : "Vẽ hàng rào \"") + name + "\"";
    private static string RoadLabel(string name) => "Vẽ tim đường \"" + name + "\"";

    /// <summary>Hàng rào/tuyến hạ tầng: nạp loại cho tuyến mới rồi vẽ tuyến. Panel Site
    /// nhận lệnh thì vẽ trong panel.</summary>
    public static async Task<(bool Ok, string? Reason)> DrawRouteAsync(string key)
    {
        // Presetting must come first, because NewRouteInfo reads the type that the preset just
        // loaded; the Cur is created only once the type is known to exist.
        if (!HasProject) return (false, NoProject);
        if (!SiteLayoutVM.PresetNewRoute(key)) return (false, TypeGone);
        // The command is "util" when IsUtilKey says so, otherwise "fence"; Fields and
        // OnCmdSetAsync branch on this.
        var c = NewCur(IsUtilKey(key) ? "util" : "fence", key);
        var info = SiteLayoutVM.NewRouteInfo();
        var util = info.Kind.IsUtil;
        var h = info.Height;
        var label = RouteLabel(util, info.Name);
        // When the Site panel accepts the command it draws there, and only the strip is pushed,
        // with the label.
        if (await SiteLayoutWIN.StartNewFromOutsideAsync("route"))
        {
            await PushUiAsync(c, "route", label);
            return (true, null);
        }
        // Serialises to an object like {"id":null,"h":1.8,"label":"…"} that is passed as the
        // routeDraw argument.
        var a = JsonSerializer.Serialize(new Dictionary<string, object?> { ["id"] = null, ["h"] = h, ["label"] = label });
        var ok = OkOf(await SiteBridge.CallAsync("routeDraw(" + a + ")"));
        // The strip is pushed only when the 3D view confirmed the draw; otherwise the reason goes
        // back to the caller.
        if (ok.Ok) await PushUiAsync(c, "route");
        return ok;
    }

    /// <summary>Tim đường: nạp loại cho đường mới rồi vẽ tim đường.</summary>
    public static async Task<(bool Ok, string? Reason)> DrawRoadAsync(string typeId)
    {
        if (!HasProject) return (false, NoProject);
        // The preset takes the prefixed key while the Cur keeps the bare type id as its Arg.
        if (!SiteLayoutVM.PresetNewRoad("t:" + typeId)) return (false, TypeGone);
        var c = NewCur("road", typeId);
        var info = SiteLayoutVM.NewRoadInfo();
        var w = info.Width;
        var label = RoadLabel(info.Name);
        if (await SiteLayoutWIN.StartNewFromOutsideAsync("road"))
        {
            // Roads share the "route" strip mode with fences and utility routes.
            await PushUiAsync(c, "route", label);
            return (true, null);
        }
        var a = JsonSerializer.Serialize(new Dictionary<string, object?> { ["id"] = null, ["w"] = w, ["label"] = label });
        var ok = OkOf(await SiteBridge.CallAsync("roadDraw(" + a + ")"));
        if (ok.Ok) await PushUiAsync(c, "route");
        return ok;
    }

    /// <summary>Đặt 1 mục thư viện; lệnh này không gắn khung tinh chỉnh.</summary>
    public static Task<(bool Ok, string? Reason)> PlaceLibAsync(string libId)
    {
        if (!HasProject) return Task.FromResult<(bool, string?)>((false, NoProject));
        // Clearing _cur makes any strip still open for an earlier command stop receiving pushes
        // and ignore its edits.
        _cur = null;
        return SiteBridge.PlaceAsync(libId);
    }

    public static Task<(bool Ok, string? Reason)> PlantAsync(string libId) => PlantStampAsync(libId, null);

    private static async Task<(bool Ok, string? Reason)> PlantStampAsync(string libId, Cur? keep)
    {
        if (!HasProject) return (false, NoProject);
        // A Cur passed in from a strip edit is reused, so the strip keeps its key while the
        // species changes.
        var c = keep ?? NewCur("tree", libId);
        // Arg is set before the call so that a strip built after a successful stamp shows the
        // species just chosen.
        c.Arg = libId;
        var ok = await SiteBridge.PlaceStampAsync(new[] { libId }, true, 0.15);
        if (ok.Ok) await PushUiAsync(c, "place", "Trồng cây \"" + LibName(libId) + "\"");
        return ok;
    }

    /// <summary>Đặt 1 mục của LOẠI (cổng, tủ điện, chữ, bảng LED) — khung gắn với loại.</summary>
    public static Task<(bool Ok, string? Reason)> PlaceTypeAsync(string typeId) => PlaceTypeCoreAsync(typeId, null);

    private static async Task<(bool Ok, string? Reason)> PlaceTypeCoreAsync(string typeId, Cur? keep)
    {
        if (!HasProject) return (false, NoProject);
        // Checks run in order: the type exists, it maps to a single-point library item, and, for
        // 3D text, the font can build the text.
        var t = TypeService.Instance.Get(typeId);
        if (t == null) return (false, TypeGone);
        var lib = SiteFamilies.PlaceLib(t);
        if (lib == null) return (false, "Loại này không đặt bằng 1 điểm được.");
        var doc = SiteParamKit.TryGet(lib);
        if (doc != null && doc.Kind == "text3d" && doc.Text != null)
        {
            // Thử dựng chữ trước: phông không dựng được chữ thì báo ngay, chưa nhớ loại.
            var ok = true;
            // An exception while building the outline leaves ok at true, so only an outline with
            // no contours blocks placing.
            try { ok = SiteTextOutline.Get(doc.Text.Text, doc.Text.Font, doc.Text.Bold, doc.Text.Italic, doc.Text.H).Contours.Count > 0; }
            catch (Exception) { }
            if (!ok) return (false, "Phông \"" + doc.Text.Font + "\" không dựng được chữ \"" + doc.Text.Text + "\". Sửa loại, chọn phông khác.");
        }
        // Nhớ loại cho mục thư viện và cho họ trước khi đặt.
        SitePlaceTypes.Set(lib, t.Id);
        lock (LastPlaced) LastPlaced[t.Family] = t.Id;
        var c = keep ?? NewCur("ptype", t.Id);
        // Family is stored so that Fields can list the types of the same family for this command.
        c.Arg = t.Id; c.Family = t.Family;
        // For a parametric item the default name from its parameter document is passed along;
        // other items get null.
        var r = await SiteBridge.PlaceAsync(lib, 0, null, doc != null ? SiteParamKit.DefaultName(doc) : null);
        if (r.Ok) await PushUiAsync(c, "place", "Đặt " + FamilyWord(t.Family) + " \"" + t.Name + "\"");
        return r;
    }

    /// <summary>
    /// Any family not listed here gets the generic word "loại".
    /// </summary>
    private static string FamilyWord(string family) => family switch
    {
        "gate" => "cổng",
        "ledboard" => "bảng LED",
        "text3d" => "chữ 3D",
        "elec" => "tủ điện",
        "fence" => "hàng rào",
        "road" => "đường",
        _ => "loại",
    };

    /// <summary>Đặt mẫu tham số mặc định của 1 kiểu; lệnh này không gắn khung tinh chỉnh.</summary>
    public static Task<(bool Ok, string? Reason)> PlaceParamAsync(string kind)
    {
        if (!HasProject) return Task.FromResult<(bool, string?)>((false, NoProject));
        // Like PlaceLibAsync, this command has no strip, so the current one is dropped.
        _cur = null;
        var doc = SiteParamDoc.Default(kind);
        return SiteBridge.PlaceAsync(SiteParamKit.LibIdOf(doc), 0, null, SiteParamKit.DefaultName(doc));
    }

    // ---- Trồng kéo thả: hàng thẳng / vùng rải tự nhiên / theo tuyến có sẵn ----

    private static string PlantLabel(string kind, string name)
        => (kind == "row" ? "Trồng hàng cây \"" : kind == "area" ? "Trồng vùng cây \"" : "Rải theo tuyến \"") + name + "\"";

    /// <summary>Trồng hàng cây thẳng.</summary>
    public static Task<(bool, string?)> PlantRowAsync(string libId) => PlantKindAsync("row", libId);

    /// <summary>Trồng cây rải trong vùng.</summary>
    public static Task<(bool, string?)> PlantAreaAsync(string libId) => PlantKindAsync("area", libId);

    /// <summary>Rải mục thư viện dọc theo tuyến.</summary>
    public static Task<(bool, string?)> PlaceAlongAsync(string libId) => PlantKindAsync("line", libId);

    /// <summary>
    /// Each run builds its own VM and library list, so the settings and species used here are
    /// separate from the panel's.
    /// </summary>
    private static async Task<(bool, string?)> PlantKindAsync(string kind, string libId)
    {
        if (!HasProject) return (false, NoProject);
        var vm = new SiteLayoutVM();
        vm.LoadLibs();
        // Library items with errors count as gone, just like a missing id.
        var row = vm.Libs.FirstOrDefault(b => b.Id == libId && !b.HasErrors);
        if (row == null) return (false, LibGone);
        // Placing along a route needs a module size from the rig, so items without one are refused
        // before any command starts.
        if (kind == "line" && !vm.LineModule(row.Item.Rig).HasValue)
            return (false, "\"" + row.Name + "\" chưa có kích thước trong thư viện nên không rải theo tuyến được.");
        vm.SetPlantSpecies(new[] { row });
        // Maps "row" to "prow" and "area" to "parea"; any other kind becomes "pline".
        var c = NewCur(kind == "row" ? "prow" : kind == "area" ? "parea" : "pline", libId);
        c.Vm = vm;
        var label = PlantLabel(kind, row.Name);
        if (await SiteLayoutWIN.StartPlantFromOutsideAsync(kind, libId))
        {
            // Win makes PlantVm read the panel's open VM first, so strip edits then change what
            // the panel is planting.
            c.Win = true;
            await PushUiAsync(c, "plant", label);
            return (true, null);
        }
        // Along-route planting starts with LineOptions(true), whereas strip updates later send
        // LineOptions(false).
        var ok = await SiteBridge.PlantAsync(kind == "line" ? vm.LineOptions(true) : vm.PlantOptions(kind));
        if (ok.Ok) await PushUiAsync(c, "plant", label);
        return ok;
    }

    // ---- Gửi/nhận khung ----

    private static SiteLayoutVM? PlantVm(Cur c)
        => c.Win ? SiteLayoutWIN.OpenVm ?? c.Vm : c.Vm;

    /// <summary>
    /// Any command other than "prow" or "parea" maps to "line".
    /// </summary>
    private static string PlantKindOf(Cur c) => c.Cmd == "prow" ? "row" : c.Cmd == "parea" ? "area" : "line";

    /// <summary>
    /// Builds one select field for the strip; the value is stringified to match the string keys in
    /// items, and null stays null.
    /// </summary>
    private static Dictionary<string, object?> Sel(string k, string label, string tip,
        IEnumerable<object[]> items, object? v, int w = 200)
        => new()
        {
            ["k"] = k, ["t"] = "sel", ["label"] = label, ["tip"] = tip,
            ["items"] = items.ToList(), ["v"] = v?.ToString(), ["w"] = w,
        };

    /// <summary>
    /// Builds one numeric field with its unit, range and d; Fields passes 0 for d only for the tree
    /// count.
    /// </summary>
    private static Dictionary<string, object?> Num(string k, string label, string tip,
        double v, string unit, double min, double max, int d = 2, int w = 44)
        => new()
        {
            ["k"] = k, ["t"] = "num", ["label"] = label, ["tip"] = tip,
            ["v"] = v, ["unit"] = unit, ["min"] = min, ["max"] = max, ["d"] = d, ["w"] = w,
        };

    /// <summary>
    /// Builds one checkbox field.
    /// </summary>
    private static Dictionary<string, object?> Chk(string k, string label, string tip, bool v)
        => new() { ["k"] = k, ["t"] = "chk", ["label"] = label, ["tip"] = tip, ["v"] = v };

    /// <summary>Mục chọn loại của 1 họ: [khoá, tên].</summary>
    private static IEnumerable<object[]> TypeItems(string family)
        => TypesOf(family).Select(c => new object[] { c.Key, c.Name });

    /// <summary>Mục thư viện (cây hoặc không), xếp theo nhóm rồi tên; có nhiều nhóm thì kèm
    /// tên nhóm.</summary>
    private static IEnumerable<object[]> LibItems(bool plants)
    {
        // Sorts with a Vietnamese-culture comparer that ignores case; items are ordered by group
        // order, group name, sub-group order, then name.
        var cmp = StringComparer.Create(CultureInfo.GetCultureInfo("vi-VN"), true);
        var rows = Libs().Where(x => x.IsPlant == plants)
            .OrderBy(x => x.GroupOrder).ThenBy(x => x.Group, cmp).ThenBy(x => x.SubOrder).ThenBy(x => x.Name, cmp)
            .ToList();
        // A third element with the group name is added only when more than one distinct group
        // remains after filtering.
        bool groups = rows.Select(x => x.Group).Distinct().Count() > 1;
        return rows.Select(x => groups ? new object[] { x.Id, x.Name, x.Group } : new object[] { x.Id, x.Name });
    }

    /// <summary>
    /// Builds the strip fields for the current command; an unknown command, or a planting command
    /// with no VM, yields an empty list.
    /// </summary>
    private static List<Dictionary<string, object?>> Fields(Cur c)
    {
        var f = new List<Dictionary<string, object?>>();
        switch (c.Cmd)
        {
            case "fence":
                // Fence entries use bare type ids, so the selected value is the pending key with
                // its "t:" stripped.
                f.Add(Sel("type", "Loại", "Loại hàng rào của tuyến đang vẽ. Vẽ xong vẫn đổi được ở Properties.", TypeItems("fence"), TypeIdOfKey(SiteLayoutVM.NewRouteKeyNow)));
                break;
            case "util":
                // Utility entries carry the "t:" prefix, so the pending route key is used as it is
                // for the selection.
                f.Add(Sel("type", "Loại", "Loại tuyến đang vẽ: ống cấp nước, ống thoát nước, mương, cáp điện. Vẽ xong vẫn đổi được ở Properties.",
                    UtilKinds().Select(k => new object[] { k.Key, k.Name }), SiteLayoutVM.NewRouteKeyNow));
                break;
            case "road":
                f.Add(Sel("type", "Loại", "Loại đường của tim đường đang vẽ. Vẽ xong vẫn đổi được loại, bề rộng ở Properties.",
                    TypeItems("road"), TypeIdOfKey(SiteLayoutVM.NewRoadKeyNow)));
                break;
            case "ptype":
                // A null family gives an empty family name, so the type list comes from
                // TypesOf("").
                f.Add(Sel("type", "Loại", "Loại " + FamilyWord(c.Family) + " sẽ đặt.",
                    TypeItems(c.Family ?? ""), c.Arg));
                break;
            case "tree":
                f.Add(Sel("lib", "Loài", "Loài cây sẽ trồng.", LibItems(plants: true), c.Arg));
                break;
            case "prow":
            case "parea":
            case "pline":
                var vm = PlantVm(c);
                if (vm != null)
                {
                    // The selected item is the first chosen species; if there is none, the id the
                    // command started with is used.
                    var lib = vm.PlantSpecies.FirstOrDefault()?.Id ?? c.Arg;
                    if (c.Cmd == "pline")
                    {
                        f.Add(Sel("lib", "Mục", "Mục thư viện rải theo tuyến (hàng rào tôn, rào chắn, dãy container...).", LibItems(plants: false), lib));
                        // A gap of 0 covers the route without gaps; the strip allows 0 to 100 m.
                        f.Add(Num("gap", "Khe", "Khe giữa 2 mục (m). 0: phủ kín tuyến.", vm.LineGap, "m", 0, 100));
                        f.Add(Num("offset", "Lệch", "Lệch tâm sang phải tuyến theo chiều vẽ (m), âm là sang trái.", vm.LineOffset, "m", -100, 100));
                        // Values "0" to "3" are quarter turns; SetPlantParamAsync parses them back
                        // with IntOf.
                        f.Add(Sel("turn", "Xoay", "Xoay thêm mỗi mục quanh trục đứng.", new[]
                        {
                            new object[] { "0", "0°" }, new object[] { "1", "90°" },
                            new object[] { "2", "180°" }, new object[] { "3", "270°" },
                        }, vm.LineTurn.ToString(CultureInfo.InvariantCulture), 70));
                    }
                    else
                    {
                        f.Add(Sel("lib", "Loài", "Loài cây sẽ trồng.", LibItems(plants: true), lib));
                        if (c.Cmd == "prow")
                        {
                            // Spacing is held at 0.3 m or more in the strip for both rows and
                            // areas.
                            f.Add(Num("spacing", "Khoảng cách", "Khoảng cách giữa 2 cây dọc hàng (m).", vm.PlantSpacing, "m", 0.3, 200));
                            f.Add(Num("width", "Hàng đôi", "Khoảng cách 2 hàng song song (m). 0: hàng đơn.", vm.PlantRowWidth, "m", 0, 100));
                            f.Add(Chk("stagger", "So le", "Hàng đôi trồng so le (nanh sấu).", vm.PlantStagger));
                            f.Add(Chk("even", "Chia đều", "Chia đều cả hàng, khoảng thực tế không vượt ô Khoảng cách.", vm.PlantEven));
                        }
                        else
                        {
                            f.Add(Num("spacing", "Khoảng cách", "Khoảng cách giữa các cây (m).", vm.PlantSpacing, "m", 0.3, 200));
                            f.Add(Sel("pattern", "Kiểu rải", "Tự nhiên: rải ngẫu nhiên đều; lưới vuông; lưới so le.", new[]
                            {
                                new object[] { "0", "Tự nhiên" }, new object[] { "1", "Lưới vuông" }, new object[] { "2", "Lưới so le" },
                            }, vm.PlantPattern.ToString(CultureInfo.InvariantCulture), 100));
                            // Zero decimals, since this is a tree count; 0 means no limit.
                            f.Add(Num("max", "Tối đa", "Số cây nhiều nhất của vùng. 0: không giới hạn.", vm.PlantMax, "cây", 0, 5000, 0));
                        }
                        f.Add(Chk("avoid", "Tránh công trình", AvoidTip, vm.PlantAvoid));
                    }
                }
                break;
        }
        return f;
    }

    /// <summary>
    /// Tip shared by the avoid checkbox in the row and area strips.
    /// </summary>
    private static readonly string AvoidTip = "Bỏ các chỗ trùng công trình, cây và thiết bị đã có";

    /// <summary>Đẩy khung tinh chỉnh của lệnh đang chạy lên thanh lệnh; lệnh đã bị thay thì bỏ.</summary>
    private static async Task PushUiAsync(Cur c, string mode, string? label = null,
                                           double? h = null, double? w = null)
    {
        // A command replaced or cleared since the push was scheduled is dropped, so a stale strip
        // never overwrites a newer one.
        if (!ReferenceEquals(_cur, c)) return;
        try
        {
            // The key sent with the strip is what later edit messages must echo back to
            // OnCmdSetAsync.
            var o = new Dictionary<string, object?> { ["mode"] = mode, ["key"] = c.Key, ["fields"] = Fields(c) };
            if (label != null) o["label"] = label;
            // Only finite values are sent; null, NaN or infinity leave the h and w keys out.
            if (h is double hh && double.IsFinite(hh)) o["h"] = hh;
            if (w is double ww && double.IsFinite(ww)) o["w"] = ww;
            // Failures in building or sending the strip are only logged, so the command that
            // pushed it still returns its own result.
            await SiteBridge.CallAsync("cmdUi(" + JsonSerializer.Serialize(o) + ")");
        }
        catch (Exception ex) { Debug.WriteLine("SiteCreate.PushUiAsync: " + ex.Message); }
    }

    /// <summary>Khung đổi giá trị: đổi loại thì nạp loại mới rồi dựng lại khung; lệnh trồng
    /// thì đổi tham số trồng.</summary>
    internal static async Task OnCmdSetAsync(JsonElement msg)
    {
        try
        {
        var c = _cur;
        // Messages are ignored unless they are JSON objects carrying the current command's key,
        // which drops edits from replaced strips.
        if (c == null || msg.ValueKind != JsonValueKind.Object || Str(msg, "key") != c.Key) return;
        var k = Str(msg, "k") ?? "";
        msg.TryGetProperty("v", out var vEl);
        // The value is split by its JSON kind; a kind that does not match leaves that variant
        // null, and setters then skip it.
        var sv = vEl.ValueKind == JsonValueKind.String ? vEl.GetString() : null;
        double? dv = vEl.ValueKind == JsonValueKind.Number ? vEl.GetDouble() : null;
        bool? bv = vEl.ValueKind == JsonValueKind.True ? true : vEl.ValueKind == JsonValueKind.False ? false : null;

        switch (c.Cmd)
        {
            case "fence":
            case "util":
                if (k != "type" || string.IsNullOrEmpty(sv)) break;
                // Fence entries are bare type ids and get "t:" here; utility entries already carry
                // the prefix.
                var nk = c.Cmd == "fence" ? "t:" + sv : sv;
                // When the preset fails the strip is pushed again, and it then shows the pending
                // key that is still in effect.
                if (!SiteLayoutVM.PresetNewRoute(nk)) { await PushUiAsync(c, "route"); break; }
                c.Arg = nk;
                SiteLayoutWIN.RaiseNewTypesOpen();
                var info = SiteLayoutVM.NewRouteInfo();
                // The new type's height goes out as h, with a label naming the new type.
                await PushUiAsync(c, "route", RouteLabel(info.Kind.IsUtil, info.Name), info.Height);
                break;
            case "road":
                if (k != "type" || string.IsNullOrEmpty(sv)) break;
                if (!SiteLayoutVM.PresetNewRoad("t:" + sv)) { await PushUiAsync(c, "route"); break; }
                c.Arg = sv;
                SiteLayoutWIN.RaiseNewTypesOpen();
                var ri = SiteLayoutVM.NewRoadInfo();
                // For roads, the new type's width goes out as w.
                await PushUiAsync(c, "route", RoadLabel(ri.Name), null, ri.Width);
                break;
            case "ptype":
                if (k != "type" || string.IsNullOrEmpty(sv)) break;
                // Re-selecting the current type does nothing; a new one is placed again through
                // the same Cur.
                if (sv != c.Arg)
                    await PlaceTypeCoreAsync(sv, c);
                break;
            case "tree":
                // A missing value or the same species is ignored; otherwise stamping restarts with
                // the new species, keeping the key.
                if (k != "lib" || string.IsNullOrEmpty(sv) || sv == c.Arg) break;
                await PlantStampAsync(sv, c);
                break;
            case "pline":
            case "parea":
            case "prow":
                await SetPlantParamAsync(c, k, sv, dv, bv);
                break;
        }
        }
        catch (Exception ex)
        {
            // Errors are logged, and a failure while logging is swallowed too, so strip events
            // never throw.
            try { App.WriteErrorLog("SiteCreate.OnCmdSetAsync", ex); } catch { }
        }
    }

    private static async Task SetPlantParamAsync(Cur c, string k, string? sv, double? dv, bool? bv)
    {
        // Edits are dropped when no planting VM exists.
        var vm = PlantVm(c);
        if (vm == null) return;
        var kind = PlantKindOf(c);
        switch (k)
        {
            case "lib":
                // An unknown or faulty id leaves the species unchanged, but the options are still
                // sent and the strip pushed below.
                if (vm.Libs.FirstOrDefault(r => r.Id == sv && !r.HasErrors) is { } row)
                {
                    if (kind == "line" && !vm.LineModule(row.Item.Rig).HasValue)
                    {
                        // The item is refused with a note, and the species stays as it was.
                        Toast("\"" + row.Name + "\" chưa có kích thước trong thư viện nên không rải theo tuyến được.");
                        break;
                    }
                    vm.SetPlantSpecies(new[] { row });
                    c.Arg = row.Id;
                }
                break;
            // Numeric and checkbox settings change only when the message carried a value of the
            // matching JSON kind.
            case "spacing": if (dv is { } sp) vm.PlantSpacing = sp; break;
            case "width": if (dv is { } wd) vm.PlantRowWidth = wd; break;
            case "max": if (dv is { } mx) vm.PlantMax = mx; break;
            case "stagger": if (bv is { } st) vm.PlantStagger = st; break;
            case "even": if (bv is { } ev) vm.PlantEven = ev; break;
            case "avoid": if (bv is { } av) vm.PlantAvoid = av; break;
            // Parsed with IntOf, so a missing or non-numeric value sets pattern 0.
            case "pattern": vm.PlantPattern = IntOf(sv); break;
            case "gap": if (dv is { } gp) vm.LineGap = gp; break;
            case "offset": if (dv is { } ofs) vm.LineOffset = ofs; break;
            case "turn": vm.LineTurn = IntOf(sv); break;
            // Unknown keys return before anything is sent to the 3D view.
            default: return;
        }
        // Sends the updated options to the plant command already running, then pushes the strip
        // again to show them.
        await SiteBridge.PlantUpdateAsync(kind == "line" ? vm.LineOptions(false) : vm.PlantOptions(null), false);
        await PushUiAsync(c, "plant", PlantLabel(kind,
            vm.PlantSpecies.FirstOrDefault()?.Name ?? LibName(c.Arg ?? "")));
    }

    private static string? Str(JsonElement e, string k)
        => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static void Toast(string text) => SiteLayoutService.Note(text);

    /// <summary>
    /// Returns the number for an invariant integer string such as "2", and 0 for null or text like
    /// "x".
    /// </summary>
    internal static int IntOf(string? s)
        => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;

    /// <summary>
    /// Converts a bridge reply into a result, for example {"ok":true} becomes (true, null),
    /// {"ok":false,"reason":"…"} returns that reason, and a bare true becomes (true, null).
    /// </summary>
    private static (bool Ok, string? Reason) OkOf(string r)
    {
        // Chuỗi rỗng hoặc "null": vùng 3D chưa trả lời.
        if (string.IsNullOrEmpty(r) || r == "null") return (false, NotReady);
        try
        {
            using var doc = JsonDocument.Parse(r);
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Object)
                return (root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True,
                        root.TryGetProperty("reason", out var rs) && rs.ValueKind == JsonValueKind.String ? rs.GetString() : null);
            // Any other JSON value fails without a reason, while text that is not valid JSON is
            // reported as NotReady.
            return (root.ValueKind == JsonValueKind.True, null);
        }
        catch { return (false, NotReady); }
    }
}
