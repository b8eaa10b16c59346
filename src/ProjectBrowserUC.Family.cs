/*
 * Builds the context menus for the Family tree and runs their commands, branching on each node's
 * Src. "ret" types can be edited through TypeService. "lib" and "param" packages are placed in the
 * 3D View through SiteBridge. Any other source is treated as a road or route style drawn in the
 * site layout window. Edits that create or keep a type then call FamReveal, which rebuilds the
 * tree and reselects the node by its key. TypeService reports failures as strings, which are shown
 * with FamWarn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using GalvoFen.Anim4D;
using GalvoFen.Browsers;
using GalvoFen.Panels;
using GalvoFen.Types;

namespace GalvoFen;

public partial class ProjectBrowserUC
{
    /// <summary>Menu nhóm Family (Revit): mỗi loại thiết bị trong cây là 1 node Family.</summary>
    private void BuildFamilyFamMenu(ContextMenu menu, FamNode f)
    {
        int n = f.Count;
        // Only "ret" families get new-type and create commands. Library and parameter families can
        // only select and open the library, and every other source only opens the site layout
        // window.
        switch (f.Src)
        {
            case "ret":
                AddItem(menu, "Loại mới...", null, Run(() => FamNewType(f)), true,
                    "Tạo loại mới của " + f.Name + " (chép từ loại mặc định) rồi sửa ở Thuộc tính loại.", false, true);
                var c = FamCmdsOf(f);
                // The create item is added only when FamCmdsOf yields a family/command pair. The
                // same pair supplies the wording of the select tooltip, which falls back to a
                // generic word otherwise.
                if (c is var (fd, cmds))
                    AddItem(menu, cmds.CreateText(fd), null, () => FamCreateAsync(f), true, cmds.CreateTip(fd, false));
                AddSeparator(menu);
                // Disabled when the family has no objects, because FamSelectAllAsync would find
                // nothing to select.
                AddItem(menu, "Chọn mọi đối tượng (" + n + ")", null, () => FamSelectAllAsync(f), n > 0,
                    n > 0 ? "Chọn trong 3D View mọi " + (c is var (fd2, cmds2) ? cmds2.SelectWord(fd2, false) : "đối tượng")
                          + " dùng " + f.Name + " (cả dự án)." : "Chưa có đối tượng nào.");
                if (IsEvnovikFam(f)) AddEvnovikFamItems(menu, f);
                break;
            case "lib": case "param":
                AddItem(menu, "Chọn mọi đối tượng (" + n + ")", null, () => FamSelectAllAsync(f), n > 0,
                    n > 0 ? "Chọn trong 3D View mọi thiết bị của Family này (cả dự án)." : "Chưa đặt cái nào.", false, true);
                AddItem(menu, "Mở thư viện (Bố trí mặt bằng)", null, Run(FamOpenLibrary));
                break;
            default:
                AddItem(menu, "Mở cửa sổ Bố trí mặt bằng", null,
                    Run(() => SiteLayoutWIN.ShowTab(FamOwner, "", f.Src == "road" ? "road" : "route")), true, null, false, true);
                break;
        }
        AddSeparator(menu);
        AddItem(menu, f.IsExpanded ? "Thu Family" : "Mở Family", null, Run(() => f.IsExpanded = !f.IsExpanded));
    }

    /// <summary>Menu loại (Revit): mở phần thông tin, nhân bản/đổi tên/xoá khi là retaining; đặt/chọn khi là gói thư viện.</summary>
    private void BuildFamilyTypeMenu(ContextMenu menu, FamNode t)
    {
        int n = t.Count;
        // Retaining types are the only editable ones here, so this branch returns early and never
        // reaches the disabled read-only items added below.
        if (t.Src == "ret")
        {
            var td = TypeService.Instance.Get(t.TypeId);
            // A type missing from TypeService counts as non-system, so Delete stays enabled and
            // FamDelete then returns without doing anything.
            bool sys = td?.IsSystem ?? false;
            AddItem(menu, "Thuộc tính loại... (Enter)", null, Run(() => FamOpen(t)), true,
                "Mở cửa sổ Thuộc tính loại: thông số loại, hình minh họa; sửa thì mọi đối tượng cùng loại đổi theo.", false, true);
            AddSeparator(menu);
            AddItem(menu, "Nhân bản...", null, Run(() => FamDuplicate(t)), true, "Tạo loại mới chép từ loại này.");
            AddItem(menu, "Đổi tên (F2)", null, Run(() => FamRename(t)), true);
            // System types are never deletable. For a type in use, the tooltip warns that a
            // replacement will be asked for, which matches the path FamDelete takes.
            AddItem(menu, "Xoá (Delete)", null, Run(() => FamDelete(t)), !sys,
                sys ? "Loại có sẵn không xoá được (sửa rồi muốn trả lại thì dùng Khôi phục mặc định)."
                    : n > 0 ? "Loại đang dùng: xoá thì chọn loại thay thế cho các đối tượng đó." : null, true, false);
            AddSeparator(menu);
            var cmds = FamCmdsOf(t);
            AddItem(menu, "Chọn mọi đối tượng (" + n + ")", null, () => FamSelectAllAsync(t), n > 0,
                n > 0 ? "Chọn trong 3D View mọi " + (cmds is var (fd, cmds2) ? cmds2.SelectWord(fd, true) : "đối tượng")
                      + " dùng loại này (cả dự án)." : "Chưa có đối tượng nào dùng loại này.");
            if (cmds is var (fd2, cmds3))
                AddItem(menu, cmds3.CreateText(fd2), null, () => FamCreateAsync(t), true, cmds3.CreateTip(fd2, true));
            if (sys)
            {
                AddSeparator(menu);
                // Restore is enabled only for an edited system type; a null descriptor counts as
                // unedited.
                AddItem(menu, "Khôi phục mặc định", null, Run(() => FamRestore(t)), td?.IsEdited ?? false,
                    td?.IsEdited == true ? "Trả thông số, tên của loại có sẵn về như ban đầu; mọi đối tượng cùng loại đổi theo." : "Loại chưa sửa.");
            }
            return;
        }
        AddItem(menu, "Thông tin loại (Enter)", null, Run(() => FamOpen(t)), true, null, false, true);
        if (t.Src == "lib" || t.Src == "param")
        {
            // Broken packages cannot be placed; FamCreateAsync repeats this check when it is
            // reached by another route.
            AddItem(menu, "Tạo đối tượng (đặt trong 3D View)", null, () => FamCreateAsync(t), !t.Broken,
                t.Broken ? "Gói còn lỗi: mở thư viện Anim để sửa trước khi đặt." : "Bóng thiết bị đi theo chuột trong 3D View, bấm để đặt (R xoay, Esc huỷ). Kéo thả loại vào 3D View, mặt bằng cũng được.");
            AddItem(menu, "Chọn mọi đối tượng (" + n + ")", null, () => FamSelectAllAsync(t), n > 0,
                n > 0 ? "Chọn trong 3D View mọi thiết bị dùng loại này (cả dự án)." : "Chưa đặt cái nào.");
        }
        else
        {
            AddItem(menu, "Tạo đối tượng (vẽ ở Bố trí mặt bằng)", null, Run(() => FamCreateSite(t)), true,
                "Mở cửa sổ Bố trí mặt bằng ở tab " + (t.Src == "road" ? "Đường" : "Hàng rào") + " để vẽ.");
            // Enabled only for exactly one road or route, because FamSelectAllAsync selects
            // nothing for 0 or for 2 or more. With 3 routes, for example, the tooltip tells the
            // user to click each one.
            AddItem(menu, "Chọn mọi đối tượng (" + n + ")", null, () => FamSelectAllAsync(t), n == 1,
                n == 1 ? "Chọn trong 3D View." : n == 0 ? "Chưa dùng."
                    : "Có " + n + " " + (t.Src == "road" ? "đường" : "tuyến") + ": bấm từng cái trong 3D View hoặc mặt bằng (giữ Ctrl để chọn thêm).");
        }
        AddSeparator(menu);
        // The edit items stay disabled and carry the reason as their tooltip, so the user can see
        // why they are unavailable.
        string ro = FamReadOnlyNote(t);
        AddItem(menu, "Nhân bản...", null, Run(() => FamNote(ro)), false, ro);
        AddItem(menu, "Đổi tên (F2)", null, Run(() => FamNote(ro)), false, ro);
        AddItem(menu, "Xoá (Delete)", null, Run(() => FamNote(ro)), false, ro);
        if (t.Src == "lib" || t.Src == "param")
        {
            AddSeparator(menu);
            AddItem(menu, "Mở thư viện (Bố trí mặt bằng)", null, Run(FamOpenLibrary));
        }
    }

    /// <summary>Vì sao node không thao tác được (hiện ở menu + dòng dưới Properties khi chọn).</summary>
    private static string FamReadOnlyNote(FamNode t) => t.Src switch
    {
        "lib" when !t.Free => "Gói thư viện là loại có sẵn, chỉ xem ở đây: đổi tên, sửa gói ở thư viện Anim.",
        "param" => "Bộ thông số này chỉ xem ở đây: đổi chữ, kích thước ở cửa sổ Bố trí mặt bằng (tab Quảng cáo, Người, an ninh, điện).",
        "lib" => "Gói thư viện chưa dùng trong dự án: đặt 1 cái (kéo thả, Tạo đối tượng) thì tự có loại mang tên gói, đổi tên, nhân bản ở loại đó.",
        _ => "Kiểu có sẵn của GalvoFen, chỉ xem: đổi kiểu, kích thước từng tuyến, đường ở cửa sổ Bố trí mặt bằng.",
    };

    /// <summary>Double-click/Enter Family: mở TypePropertiesWIN, hoặc hộp thông tin cho gói thư viện.</summary>
    private void FamOpen(FamNode n)
    {
        if (n.Src == "ret")
        {
            // The type may have been deleted after the tree was built, so the warning is followed
            // by a queued tree refresh that drops the stale node.
            if (TypeService.Instance.Get(n.TypeId) == null) { FamWarn("Không còn loại này."); _vm.QueueFamilies(); return; }
            TypePropertiesWIN.ShowFor(FamOwner, n.FamilyId, n.TypeId);
        }
        else try { BTMessage.Show(FamOwner, n.Tip, "Thông tin loại: " + n.Name); } catch { }
    }

    /// <summary>Hộp nhập tên (chỉ 1 ô); null khi huỷ.</summary>
    private string FamAskName(string title, string def)
    {
        var d = new SimpleTextInputDialog(title, "Tên loại:", def);
        var ow = FamOwner;
        // The owner is attached only when it exists and is visible; otherwise the dialog opens
        // without an owner.
        if (ow != null && ow.IsVisible) d.Owner = ow;
        // Cancel returns null. OK returns the trimmed text, so a blank entry comes back as an
        // empty string and is passed on as-is.
        return d.ShowDialog() != true ? null : (d.InputText ?? "").Trim();
    }

    private void FamRename(FamNode n)
    {
        // Non-retaining nodes cannot be renamed, so the reason is shown instead.
        if (n.Src != "ret") { FamNote(FamReadOnlyNote(n)); return; }
        var d = TypeService.Instance.Get(n.TypeId);
        if (d == null) return;
        string name = FamAskName("Đổi tên loại", d.Name);
        // The comparison happens after trimming, so retyping the same name with extra spaces
        // counts as no change and Rename is never called.
        if (name == null || name == d.Name) return;
        string e = TypeService.Instance.Rename(d.Id, name);
        // On success the tree is rebuilt and the node is reselected under its unchanged key.
        if (e != null) FamWarn(e); else FamReveal(n.Key);
    }

    private void FamDuplicate(FamNode n)
    {
        var d = TypeService.Instance.Get(n.TypeId);
        if (d == null) return;
        // The suggested name is made unique among the types of the same family, starting from the
        // source name; the user can still edit it.
        string nm = FamAskName("Nhân bản loại", TypeCore.UniqueName(TypeService.Instance.All, d.Family, d.Name, null));
        if (nm == null) return;
        string e = TypeService.Instance.Duplicate(d.Id, nm, out string newId);
        if (e != null) FamWarn(e); else if (newId != null) FamReveal("t:ret:" + newId);   // chọn node loại mới trong cây
    }

    /// <summary>Loại mới cho 1 Family (chép loại mặc định của họ, đổi tên) rồi mở hộp thuộc tính.</summary>
    private void FamNewType(FamNode f)
    {
        var fd = RetainingFamilies.Get(f.FamilyId);
        if (fd == null) return;
        var all = TypeService.Instance.Of(fd.Id);
        // The copy source is the family's default type, or the first type when the default id is
        // not among them.
        var src = all.FirstOrDefault(x => x.Id == fd.DefaultTypeId) ?? all.FirstOrDefault();
        if (src == null) { FamNote("Family \"" + fd.Name + "\" chưa có loại nào: đặt 1 gói của Family (kéo thả, Tạo đối tượng) để có loại đầu tiên."); return; }
        string nm = FamAskName("Loại mới: " + fd.Name, TypeCore.UniqueName(TypeService.Instance.All, fd.Id, src.Name, null));
        if (nm == null) return;
        string e = TypeService.Instance.Duplicate(src.Id, nm, out string newId);
        if (e != null) { FamWarn(e); return; }
        if (newId == null) return;
        FamReveal("t:ret:" + newId);
        // The properties window is opened through FamLater rather than directly, after the reveal
        // has been requested.
        FamLater(() => TypePropertiesWIN.ShowFor(FamOwner, fd.Id, newId));
    }

    private void FamDelete(FamNode n)
    {
        if (n.Src != "ret") { FamNote(FamReadOnlyNote(n)); return; }
        var d = TypeService.Instance.Get(n.TypeId);
        var fd = d == null ? null : RetainingFamilies.Get(d.Family);
        if (d == null || fd == null) return;
        if (d.IsSystem) { FamWarn("Loại có sẵn \"" + d.Name + "\" không xoá được (sửa rồi muốn trả lại thì dùng Khôi phục mặc định)."); return; }
        // A type that is still used is never deleted outright; its objects are moved to a
        // replacement type chosen by the user.
        var use = TypeService.Instance.Uses(d.Id);
        string err;
        if (use.Total > 0)
        {
            string newId = TypePickWIN.PickReplacement(FamOwner, fd, d, use.Text);
            // A null pick means the user cancelled, so nothing is deleted.
            if (newId == null) return;
            err = TypeService.Instance.DeleteReplace(d.Id, newId);
            // The replacement is selected because the deleted node no longer exists in the rebuilt
            // tree.
            if (err == null) FamReveal("t:ret:" + newId);
        }
        else
        {
            // An unused type needs only a confirmation before Delete.
            if (!BTMessage.Confirm("Xoá loại \"" + d.Name + "\"?", FamTitle, FamOwner, MessageInfo.Warning, true)) return;
            err = TypeService.Instance.Delete(d.Id);
        }
        if (err != null) FamWarn(err);
    }

    private void FamRestore(FamNode n)
    {
        var d = TypeService.Instance.Get(n.TypeId);
        var fd = d == null ? null : RetainingFamilies.Get(d.Family);
        var sys = fd?.SystemType(d?.Id);
        // sys is non-null only when fd has a built-in definition for this type id; without one,
        // restore does nothing.
        if (d == null || fd == null || sys == null) return;
        // The changes are made on clones of the whole family and submitted in one ApplyFamily call
        // with a label. The live descriptors are left untouched unless that call accepts the list.
        var all = TypeService.Instance.Of(fd.Id).Select(x => x.Clone()).ToList();
        var mine = all.First(x => x.Id == d.Id);
        mine.Values = fd.Canon(sys.Values);
        // Only the other types are checked (the type's own id is skipped), so a type that already
        // holds its built-in name simply keeps it.
        if (all.All(x => x.Id == d.Id || TypeCore.NameKey(x.Name) != TypeCore.NameKey(sys.Name)))
            mine.Name = sys.Name;                    // trùng tên loại khác → giữ tên đang có
        string e = TypeService.Instance.ApplyFamily(fd.Id, all, "Khôi phục mặc định loại \"" + sys.Name + "\"");
        if (e != null) FamWarn(e);
    }

    /// <summary>Chọn mọi thiết bị dùng loại này (cả dự án) trong 3D View; 1 đường/tuyến thì chọn đúng nó.</summary>
    private async Task FamSelectAllAsync(FamNode n)
    {
        switch (n.Src)
        {
            case "ret":
                if (FamCmdsOf(n) is var (fd, cmds))
                    await cmds.SelectAllAsync(fd, FamTypeIdOf(n), n.Name, FamUi);
                break;
            case "lib": case "param":
                // For a type node the set is its own id. For a family node it holds the ids of all
                // child types, so selecting a family selects the objects of every one of its
                // types.
                var libs = n.Kind == FamKind.Type ? new HashSet<string>(StringComparer.Ordinal) { n.TypeId } : new HashSet<string>(n.Kids.Select(x => x.TypeId), StringComparer.Ordinal);
                // Items with a null Lib are skipped.
                var ids = SiteLayoutService.Instance.Doc.Items.Where(i => i.Lib != null && libs.Contains(i.Lib)).Select(i => i.Id).ToList();
                if (ids.Count == 0) { FamNote("Chưa đặt cái nào."); break; }
                // A null result from CallAsync is read as the 3D View not being ready; any other
                // result reports the number selected.
                FamNote(await SiteBridge.CallAsync("selectMany(" + JsonSerializer.Serialize(ids) + ",\"set\")") != null
                    ? "Đã chọn " + ids.Count + " thiết bị \"" + n.Name + "\"." : "Chưa chọn được: 3D View chưa sẵn sàng.");
                break;
            case "road": case "route":
                var doc = SiteLayoutService.Instance.Doc;
                var sel = n.Src == "road"
                    ? (doc.Roads ?? new List<SiteRoad>()).Where(r => r.Type == n.TypeId).Select(r => r.Id).ToList()
                    : (doc.Routes ?? new List<SiteRoute>()).Where(r => r.Type == n.TypeId).Select(r => r.Id).ToList();
                if (sel.Count != 1) break;                                      // nhiều/chưa dùng: bấm từng cái
                string a = n.Src == "road" ? "Road" : "Route";
                // Select is awaited before focus, and the id is passed through SiteBridge.Js
                // before it goes into the script call.
                await SiteBridge.CallAsync("select" + a + "(" + SiteBridge.Js(sel[0]) + ")");
                await SiteBridge.CallAsync("focus" + a + "(" + SiteBridge.Js(sel[0]) + ")");
                break;
        }
    }

    /// <summary>Tạo đối tượng từ Family: theo đó mà có hình thái/cách đặt (INF, tuyến, đường).</summary>
    private async Task FamCreateAsync(FamNode n)
    {
        // Retaining types delegate creation to their family's commands, library packages start an
        // interactive placement, and road or route styles open the drawing tab.
        if (n.Src == "ret")
        {
            if (FamCmdsOf(n) is var (fd, cmds))
                await cmds.CreateAsync(fd, FamTypeIdOf(n), n.Name, FamUi);
            return;
        }
        if (n.Src == "lib" || n.Src == "param")
        {
            if (n.Broken) { FamWarn("\"" + n.Name + "\" còn lỗi: mở thư viện Anim để sửa trước khi đặt."); return; }
            // Đặt là thao tác sửa: không lưu được (dự án chưa mở) thì đừng bắt rê chuột 3D View rồi mới hụt ở lúc bấm.
            if (AnimSceneStore.TryGetDb() == null) { FamWarn("Chưa mở dự án nên chưa đặt được. Mở hoặc tạo dự án trước."); return; }
            // A failed start that comes without a message gets a generic one.
            var (ok, err) = await SiteBridge.PlaceAsync(n.TypeId);
            if (!ok) FamWarn(err ?? "Không bắt đầu đặt được.");
            else SiteLayoutService.Note("Rê chuột vào 3D View rồi bấm để đặt \"" + n.Name + "\". R xoay, Space xoay 90°, Esc huỷ.");
            return;
        }
        FamCreateSite(n);                                                       // kiểu có sẵn vẽ ở mặt bằng
    }

    private void FamCreateSite(FamNode n) => SiteLayoutWIN.ShowTab(FamOwner, "", n.Src == "road" ? "road" : "route");

    private void FamOpenLibrary() => SiteLayoutWIN.ShowFor(FamOwner);

    /// <summary>Mở cây Family, dẫn & chọn tới node (sau khi đã dựng lại cây).</summary>
    private void FamReveal(string key)
    {
        // The tree is rebuilt synchronously. A failure here is ignored, so the selection attempt
        // still runs against the existing tree.
        try { _vm.RefreshFamiliesNow(); } catch { }
        // The lookup is deferred to ContextIdle so the TreeView can bind the rebuilt roots before
        // any containers are searched.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                var node = FamilyTree.Find(_vm.FamilyRoots, key);
                if (node == null) return;
                var path = new List<FamNode>();
                // Following Parent links and inserting at the front builds the path root first,
                // for example the family and then its type.
                for (FamNode c = node; c != null; c = c.Parent) path.Insert(0, c);
                NodeFamily.IsExpanded = true;
                // Every ancestor is expanded, but the target node itself is not.
                for (int i = 0; i < path.Count - 1; i++) path[i].IsExpanded = true;
                ItemsControl ic = NodeFamily;
                TreeViewItem tvi = null;
                foreach (var fn in path)
                {
                    // Containers are generated lazily, so UpdateLayout at each level makes the
                    // children of the item just expanded exist before ContainerFromItem is called.
                    // A missing container at any level ends the reveal silently.
                    ic.UpdateLayout();
                    tvi = ic.ItemContainerGenerator.ContainerFromItem(fn) as TreeViewItem;
                    if (tvi == null) return;
                    ic = tvi;
                }
                if (tvi == null) return;
                tvi.IsSelected = true;
                tvi.BringIntoView();
                tvi.Focus();
            }
            catch { }
        }), System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    /// <summary>Kéo node ra 3D View / lên mặt bằng của SiteLayoutWIN. Loại RetainingFamilies
    /// kéo lên 3D View = đúng bóng Revit-family (như bấm "Tạo đối tượng"), Family thư viện = đặt
    /// như kéo gói từ thư viện; loại kiểu có sẵn kéo lên mặt bằng = tạo mới như nút vẽ ở đó.</summary>
    private void FamilyDragStart(FamNode n)
    {
        if (!FamilyDraggable(n)) return;
        // Only families whose commands report TypeDrag.Create start a family-type drag with its
        // drop verb. Everything else, including Place families and lib/param nodes, goes through
        // DragPlace.
        if (FamCmdsOf(n) is var (fd, cmds) && cmds.Drag(fd) == TypeDrag.Create) { BeginRetDrag(n, cmds.DropVerb(fd)); return; }
        DragPlace(n);
    }

    /// <summary>libName đặt 3D View: Family đặt được → gói theo loại hiện tại; còn lại là TypeId của node.</summary>
    private static string FamDragLib(FamNode n)
    {
        // For a Place family whose type exists, PlaceLib picks the package for that type and falls
        // back to the node's TypeId when it returns null. Every other node uses TypeId directly.
        if (FamCmdsOf(n) is var (fd, cmds) && cmds.Drag(fd) == TypeDrag.Place && TypeService.Instance.Get(n.TypeId) is { } d)
            return cmds.PlaceLib(fd, d) ?? n.TypeId;
        return n.TypeId;
    }

}
