using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using GalvoFen.Anim4D;
using GalvoFen.Types;

namespace GalvoFen.Browsers;

/// <summary>Lệnh cho family công trường: tuyến / đường vẽ ở Bố trí mặt bằng, family tham số đặt trong 3D View.</summary>
public sealed class SiteFamilyCmds : FamilyCmds
{
  /// <summary>
  /// Single shared instance; the private constructor below keeps it the only one.
  /// </summary>
  public static SiteFamilyCmds Instance { get; } = new();

  private const string SiteTail =
    "Bấm đúp hoặc Enter: Thuộc tính loại. F2 đổi tên, Delete xoá; chuột phải: Nhân bản, Chọn mọi đối tượng, Tạo đối tượng." +
    " Gán loại ở ô Loại của cửa sổ Bố trí mặt bằng hoặc ô loại của bảng Properties.";

  private const string SiteParamTail =
    "Bấm đúp hoặc Enter: Thuộc tính loại. F2 đổi tên, Delete xoá; chuột phải: Nhân bản, Chọn mọi đối tượng, Tạo đối tượng." +
    " Kéo thả vào 3D View hoặc mặt bằng để đặt theo loại này.";

  private SiteFamilyCmds() { }

  // Family kiểu tham số (SiteFamilies): đặt trong 3D View theo gói đặt của loại.
  // Argument: f — family.
  // Returns: true nếu family có kiểu tham số.
  private static bool IsParam(FamilyDef f) => SiteFamilies.ParamKindOf(f.Id) is not null;

  /// <summary>
  /// Parametric families are placed in the 3D View, so they get the drag-to-place hint. Route and
  /// road families are drawn in the site-layout window, so they point there instead.
  /// </summary>
  public override string Tail(FamilyDef f) => IsParam(f) ? SiteParamTail : SiteTail;
  public override string CreateText(FamilyDef f) => IsParam(f) ? "Tạo đối tượng (đặt trong 3D View)" : "Tạo đối tượng (vẽ ở Bố trí mặt bằng)";

  public override string CreateTip(FamilyDef f, bool type) =>
    IsParam(f) ? "Bóng đối tượng đi theo chuột trong 3D View, bấm để đặt theo loại (R xoay, Esc huỷ). Kéo loại thả vào 3D View, mặt bằng cũng được." :
    (f.Id == "road" ? "Mở cửa sổ Bố trí mặt bằng ở tab Đường, chọn sẵn loại cho đường vẽ mới."
                    : "Mở cửa sổ Bố trí mặt bằng ở tab Hàng rào, chọn sẵn loại cho tuyến vẽ mới.");

  /// <summary>
  /// Only parametric families can be dragged to place. Routes and roads can't be dropped, because
  /// they are drawn as lines.
  /// </summary>
  public override TypeDrag Drag(FamilyDef f) => IsParam(f) ? TypeDrag.Place : TypeDrag.None;
  public override string DropVerb(FamilyDef f) => "đặt";

  // Gói đặt của loại.
  // Argument: f — family.
  // t — loại đang chọn.
  // Returns: gói JSON, hoặc null.
  // Side effects: ghi map gói đặt→loại.
  public override string? PlaceLib(FamilyDef f, TypeDef? t) => PlaceLibOf(t);

  // Gói đặt của loại tham số + map gói→loại.
  // Argument: t — loại.
  // Returns: gói JSON, hoặc null.
  // Side effects: như PlaceLib.
  private static string? PlaceLibOf(TypeDef? t)
  {
    var lib = SiteFamilies.PlaceLib(t);
    // The package-to-type map is written only when a package exists, so the null-forgiving t is
    // non-null here. A later placement of this package can then be traced back to the type.
    if (lib is not null) SitePlaceTypes.Set(lib, t!.Id);
    return lib;
  }

  // Host đang dùng [f], lọc theo loại nếu có.
  // Argument: f — family.
  // typeId — loại cần lọc, null để lấy tất cả.
  // Returns: danh sách host, có thể rỗng.
  private static List<SiteHost> HostsOf(FamilyDef f, string? typeId)
  {
    SiteLayoutDoc doc;
    // If the layout document can't be read (for example, no project is open), this returns an
    // empty list rather than throwing, and callers report "no objects".
    try { doc = SiteLayoutService.Instance.Doc; } catch { return new(); }
    return SiteHost.Of(doc).Where(h => h.Family?.Id == f.Id
        && (typeId is null || h.TypeId == typeId)).ToList();
  }

  public override async Task SelectAllAsync(FamilyDef f, string? typeId, string name, FamilyUi ui)
  {
    var hs = HostsOf(f, typeId);
    if (hs.Count == 0) { ui.Note($"Chưa có đối tượng nào dùng {name}."); return; }
    // Parametric hosts can be selected in bulk through the 3D View. Routes and roads have no bulk
    // call, so they fall through to the single-item or note branches.
    var items = hs.OfType<SiteParamHost>().Select(h => h.Id).ToList();
    if (items.Count > 0)
    {
      var r = await SiteBridge.CallAsync($"selectMany({JsonSerializer.Serialize(items)},\"set\")");
      // A null result from the bridge means the 3D View did not answer. The count reported is the
      // parametric hosts only, not hs.Count.
      ui.Note(r is null ? "Chưa chọn được: 3D View chưa sẵn sàng."
                        : $"Đã chọn {items.Count} {hs[0].Word} dùng {name}.");
      return;
    }
    if (hs.Count == 1)
    {
      // The JS function name is built from this prefix: roads use selectRoad/focusRoad, and
      // everything else uses selectRoute/focusRoute.
      var fn = hs[0] is SiteRoadHost ? "Road" : "Route";
      // Selection comes before focus, so the camera moves onto an object that is already selected.
      await SiteBridge.CallAsync($"select{fn}({SiteBridge.Js(hs[0].Id)})");
      await SiteBridge.CallAsync($"focus{fn}({SiteBridge.Js(hs[0].Id)})");
      return;
    }
    // When there are several routes or roads, nothing is selected; the user is told to pick them
    // one by one.
    ui.Note($"Có {hs.Count} {hs[0].Word} dùng {name}: bấm từng cái trong 3D View hoặc mặt bằng (giữ Ctrl để chọn thêm).");
  }

  public override async Task CreateAsync(FamilyDef f, string typeId, string name, FamilyUi ui)
  {
    if (!TypeService.Instance.HasProject) { ui.Warn("Chưa mở dự án."); return; }
    // A missing or unknown type id falls back to the family default, then to the first type of the
    // family. If none exists, the call returns silently.
    var t = TypeService.Instance.Get(typeId ?? f.DefaultTypeId) ?? TypeService.Instance.Of(f.Id).FirstOrDefault();
    if (t is null) return;
    // Tuyến / đường: Create chỉ chọn sẵn loại rồi mở cửa sổ Bố trí mặt bằng ở tab tương ứng.
    if (!IsParam(f))
    {
      var road = f.Id == "road";
      // The type is preset before the window opens, so the new-route or new-road field already
      // shows it.
      SiteLayoutVM.PresetNewType(t);
      SiteLayoutWIN.ShowTab(ui.Owner, "", road ? "road" : "route");
      // Hosts are notified after the preset so other views pick up the changed type choice.
      TypeService.Instance.NotifyHosts();
      ui.Note($"Đã chọn sẵn loại \"{t.Name}\" ở ô Loại {(road ? "đường" : "tuyến")} mới: bấm Vẽ {(road ? "đường" : "tuyến")} mới.");
      return;
    }
    // Tham số hoá: đặt theo gói đặt của loại trong 3D View.
    var lib = PlaceLibOf(t); if (lib is null) return;
    // The placement message is shown only after the bridge confirms placement has started. If it
    // fails, the bridge's error is shown, or a generic message when that is null.
    var (ok, error) = await SiteBridge.PlaceAsync(lib);
    if (!ok) { ui.Warn(error ?? "Không bắt đầu đặt được."); return; }
    SiteLayoutService.Note($"Rê chuột vào 3D View rồi bấm để đặt \"{t.Name}\". R xoay, Space xoay 90°, Esc huỷ.");
  }
}

/// <summary>Family thư viện: đặt trong 3D View bằng gói thư viện của loại.</summary>
public sealed class LibFamilyCmds : FamilyCmds
{
  public static LibFamilyCmds Instance { get; } = new();

  private const string LibTypeTail =
    "Bấm đúp hoặc Enter: Thuộc tính loại. F2 đổi tên, Delete xoá; chuột phải: Nhân bản, Chọn mọi đối tượng, Tạo đối tượng." +
    " Kéo thả vào 3D View hoặc mặt bằng để đặt theo loại này; đổi loại ở ô loại của bảng Properties.";

  private LibFamilyCmds() { }

  public override string Tail(FamilyDef f) => LibTypeTail;
  public override string CreateText(FamilyDef f) => "Tạo đối tượng (đặt trong 3D View)";
  public override string CreateTip(FamilyDef f, bool type) => type
      ? "Bóng thiết bị đi theo chuột trong 3D View, bấm để đặt theo loại này (R xoay, Esc huỷ). Kéo loại thả vào 3D View, mặt bằng cũng được."
      : $"Bóng thiết bị đi theo chuột trong 3D View, bấm để đặt theo loại đầu tiên của {f.Name}.";
  public override string SelectWord(FamilyDef f, bool type) => "đối tượng";

  public override TypeDrag Drag(FamilyDef f) => TypeDrag.Place;
  public override string DropVerb(FamilyDef f) => "đặt";
  public override string? PlaceLib(FamilyDef f, TypeDef? t) => LibTypeSource.PlaceLibOf(t);

  // Id host thuộc family [f], lọc thêm theo loại nếu có.
  // Argument: f — family.
  // typeId — Id loại, null → chọn mọi đối tượng cùng family.
  // Returns: danh sách Id.
  private static List<string> IdsOf(FamilyDef f, string? typeId)
  {
    SiteLayoutDoc doc;
    try { doc = SiteLayoutService.Instance.Doc; } catch { return new(); }
    var src = LibTypeSource.Instance;
    // With no type id, every host of the family matches. Otherwise both the type and the family
    // must match, so a type id from another family matches nothing.
    return LibHost.Of(doc).Where(h => typeId is null
        ? src.FamilyOf(h)?.Id == f.Id
        : h.Item.TypeId == typeId && src.FamilyOf(h)?.Id == f.Id)
        .Select(h => h.Id).ToList();
  }

  public override async Task SelectAllAsync(FamilyDef f, string? typeId, string name, FamilyUi ui)
  {
    var ids = IdsOf(f, typeId);
    if (ids.Count == 0) { ui.Note($"Chưa có đối tượng nào dùng {name}."); return; }
    var r = await SiteBridge.CallAsync($"selectMany({JsonSerializer.Serialize(ids)},\"set\")");
    ui.Note(r is null ? "Chưa chọn được: 3D View chưa sẵn sàng."
                      : $"Đã chọn {ids.Count} đối tượng dùng {name}.");
  }

  // Đặt theo loại bấm trong 3D View; không có loại thì dùng loại đầu tiên của family.
  public override async Task CreateAsync(FamilyDef f, string typeId, string name, FamilyUi ui)
  {
    // Cần dự án đang mở và có DB thì mới đặt được.
    if (!TypeService.Instance.HasProject || AnimSceneStore.TryGetDb() is null)
    { ui.Warn("Chưa mở dự án nên chưa đặt được. Mở hoặc tạo dự án trước."); return; }
    // If typeId is not found, the first type of the family is used, which matches the tip shown
    // when no type is chosen.
    var t = TypeService.Instance.Get(typeId) ?? TypeService.Instance.Of(f.Id).FirstOrDefault();
    if (t is null) { ui.Note($"Family \"{f.Name}\" chưa có loại nào: kéo 1 gói thư viện của Family vào 3D View để đặt."); return; }
    var lib = PlaceLib(f, t);
    if (lib is null) return;
    var (ok, error) = await SiteBridge.PlaceAsync(lib);
    if (!ok) { ui.Warn(error ?? "Không bắt đầu đặt được."); return; }
    SiteLayoutService.Note($"Rê chuột vào 3D View rồi bấm để đặt \"{t.Name}\". R xoay, Space xoay 90°, Esc huỷ.");
  }
}
