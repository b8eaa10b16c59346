using System.Windows;
using GalvoFen.Plan;
using GalvoFen.Terrain;
using GalvoFen.Types;

namespace GalvoFen.Browsers
{
    /// <summary>Bàn giao từ cửa sổ Browser sang lệnh của Family: Owner cho cửa sổ mở ra,
    /// Warn/Note để hiện thông báo.</summary>
    public sealed class FamilyUi
    {
        public Window Owner { get; init; }
        /// <summary>
        /// These default to no-ops, so commands can call Warn and Note even when the caller sets
        /// neither.
        /// </summary>
        public System.Action<string> Warn { get; init; } = _ => { };   // thông báo chặn (bị chặn thao tác)
        public System.Action<string> Note { get; init; } = _ => { };   // thông báo thường
    }

    /// <summary>Hành động của một Family trên cây Browser. Lớp gốc là hành vi mặc định;
    /// lớp con chỉ ghi đè những phần cần.
    /// Tail/CreateText/CreateTip/SelectWord/Drag/DropVerb/PlaceLib là nhãn + gợi ý,
    /// SelectAll/Create = hành động.</summary>
    public class FamilyCmds
    {
        public const string BaseTail =
            "Bấm đúp hoặc Enter: Thuộc tính loại. F2 đổi tên, Delete xoá; " +
            "chuột phải: Nhân bản, Chọn mọi đối tượng, Tạo đối tượng.";

        /// <summary>Dòng gợi ý cuối của family.</summary>
        public virtual string Tail(FamilyDef f) => BaseTail;

        /// <summary>Nhãn mục "Tạo đối tượng".</summary>
        public virtual string CreateText(FamilyDef f) => "Tạo đối tượng";

        /// <summary>Gợi ý dưới mục "Tạo đối tượng" — null không hiện.</summary>
        public virtual string CreateTip(FamilyDef f, bool type) => null;

        /// <summary>Tên đối tượng dùng trong gợi ý chọn.</summary>
        public virtual string SelectWord(FamilyDef f, bool type) => "đối tượng";

        /// <summary>Kéo loại sang cửa sổ đã mở.</summary>
        public virtual TypeDrag Drag(FamilyDef f) => TypeDrag.None;

        /// <summary>Động từ trong gợi ý kéo - thả ("... vào cửa sổ <verb>").</summary>
        public virtual string DropVerb(FamilyDef f) => "tạo đối tượng";

        /// <summary>Chỗ đặt loại; mặc định không có.</summary>
        public virtual string PlaceLib(FamilyDef f, TypeDef t) => null;

        /// <summary>Chọn mọi đối tượng dùng family/loại này. Mặc định: chưa chọn được.</summary>
        public virtual System.Threading.Tasks.Task SelectAllAsync(FamilyDef f, string typeId, string name, FamilyUi ui)
        {
            ui.Note("Chưa chọn được đối tượng của " + f.Name + " từ Browser.");
            return System.Threading.Tasks.Task.CompletedTask;
        }

        /// <summary>Tạo đối tượng của family/loại này. Mặc định: chưa tạo được.</summary>
        public virtual System.Threading.Tasks.Task CreateAsync(FamilyDef f, string typeId, string name, FamilyUi ui)
        {
            ui.Note("Chưa tạo được đối tượng của " + f.Name + " từ Browser.");
            return System.Threading.Tasks.Task.CompletedTask;
        }

        /// <summary>
        /// Shared instance for families that have no specialised commands.
        /// </summary>
        public static FamilyCmds Default { get; } = new FamilyCmds();
    }

    /// <summary>Family tường trên địa hình: chọn qua TerrainTaskLinks, tạo bằng cách mở mặt bằng
    /// để vẽ tuyến theo loại đã chọn.</summary>
    public sealed class TerrainFamilyCmds : FamilyCmds
    {
        private const string RetTail =
            BaseTail + " Kéo thả vào 3D View hoặc mặt bằng để vẽ tuyến theo loại này.";

        /// <summary>
        /// The private constructor limits this class to the single Instance.
        /// </summary>
        private TerrainFamilyCmds() { }

        public override string Tail(FamilyDef f) => RetTail;
        public override string CreateText(FamilyDef f) => "Tạo đối tượng (vẽ tuyến trên mặt bằng)";
        public override string CreateTip(FamilyDef f, bool type) => type
            ? "Mở mặt bằng để vẽ tuyến theo loại này (kéo loại thả vào 3D View hoặc mặt bằng cũng được)."
            : "Mở mặt bằng để vẽ tuyến " + f.Name + " theo loại mặc định.";
        public override string SelectWord(FamilyDef f, bool type) => "tường";
        public override TypeDrag Drag(FamilyDef f) => TypeDrag.Create;
        public override string DropVerb(FamilyDef f) => "vẽ tuyến";

        public override async System.Threading.Tasks.Task SelectAllAsync(FamilyDef f, string typeId, string name, FamilyUi ui)
        {
            var doc = TerrainService.Instance.Doc;
            var keys = new System.Collections.Generic.List<string>();
            // With a typeId, only active hosts whose type for this family matches are kept. With a
            // null typeId, every active host is kept.
            foreach (var h in TypeCore.Hosts(doc))
                if (typeId != null ? TypeCore.IsActive(h, f.Id) && TypeCore.GetTypeId(h, f.Id) == typeId
                                   : TypeCore.IsActive(h, f.Id))
                    keys.Add("sheet:" + h.Id);
            if (keys.Count == 0) { ui.Note("Chưa có đối tượng nào dùng " + name + "."); return; }
            // A result of 0 or less is reported as the 3D view not being ready yet. Otherwise the
            // result is the number of parts selected, which can differ from the number of walls.
            int c = await TerrainTaskLinks.SelectAsync(keys);
            ui.Note(c > 0 ? "Đã chọn " + keys.Count + " tường (" + c + " phần) dùng " + name + "."
                          : "Chưa chọn được: 3D View chưa dựng xong địa hình, thử lại sau giây lát.");
        }

        public override async System.Threading.Tasks.Task CreateAsync(FamilyDef f, string typeId, string name, FamilyUi ui)
        {
            // The type falls back in order: the given typeId, then the family's default type, then
            // the family's first type, then an empty id. If none resolves, the method returns with
            // no message.
            var id = typeId
                  ?? TypeService.Instance.Get(f.DefaultTypeId)?.Id
                  ?? System.Linq.Enumerable.FirstOrDefault(TypeService.Instance.Of(f.Id))?.Id
                  ?? "";
            var t = TypeService.Instance.Get(id);
            if (t == null) return;
            if (!TypeService.Instance.HasProject) { ui.Warn("Chưa mở dự án."); return; }
            if (TerrainService.Instance.Doc.Ground == null)
            {
                ui.Warn("Dự án chưa có địa hình: tạo mặt đất ở cửa sổ Địa hình, tab Mặt đất trước (tuyến cắm theo mặt đất).");
                return;
            }
            // Placement is armed before the plan opens. It must be cleared on every failure path
            // so a stale placement doesn't carry over.
            TypePlacement.Begin(f.Id, t.Id);
            (bool ok, string msg) result;
            try
            {
                result = await PlanViewService.OpenAsync(TypePlacement.PlanFamily(f.Id), null, false);
            }
            catch (System.Exception ex)
            {
                // Exceptions from opening the plan are turned into a failed result, so cleanup and
                // the warning still run.
                result = (false, "Không mở được mặt bằng: " + ex.Message);
            }
            var (ok, msg) = result;
            if (!ok)
            {
                TypePlacement.Clear();
                ui.Warn(msg ?? "Không mở được mặt bằng.");
            }
            else ui.Note("Vẽ tuyến " + f.Name + " loại \"" + t.Name + "\" trên mặt bằng bằng "
                       + "Line, Rectangle, Arc, Pick Lines rồi bấm Hoàn thành (hoặc Huỷ).");
        }

        public static TerrainFamilyCmds Instance { get; } = new TerrainFamilyCmds();
    }

    /// <summary>Hệ chống hố đào. Tạo = mở cửa sổ Địa hình đúng tab Hệ chống để người dùng
    /// tự gán loại; chọn = chọn các tầng chống/hệ kingpost dùng family/loại này.</summary>
    public sealed class ShoreFamilyCmds : FamilyCmds
    {
        private const string ShoreTail =
            "Bấm đúp hoặc Enter: Thuộc tính loại. F2 đổi tên, Delete xoá; " +
            "chuột phải: Nhân bản, Chọn mọi đối tượng, Tạo đối tượng (tab Hệ chống của cửa sổ Địa hình). " +
            "Gán loại ở tab Hệ chống hoặc ô loại của bảng Properties.";

        private ShoreFamilyCmds() { }

        public override string Tail(FamilyDef f) => ShoreTail;
        public override string CreateText(FamilyDef f) => "Tạo đối tượng (tab Hệ chống)";
        public override string CreateTip(FamilyDef f, bool type) => type
            ? "Mở cửa sổ Địa hình ở tab Hệ chống để gán loại này cho tầng chống, hệ chống của hố."
            : "Mở cửa sổ Địa hình ở tab Hệ chống để gán loại " + f.Name.ToLowerInvariant()
                + " cho tầng chống, hệ chống của hố.";
        public override string SelectWord(FamilyDef f, bool type) => type ? "phần hệ chống" : f.Name.ToLowerInvariant();

        // Tạo: lấy hố của hệ chống đang dùng loại này (nếu có), không thì hố đầu tiên chống được,
        // rồi mở Địa hình ở tab Hệ chống với bước tương ứng.
        public override async System.Threading.Tasks.Task CreateAsync(FamilyDef f, string typeId, string name, FamilyUi ui)
        {
            if (!TypeService.Instance.HasProject) { ui.Warn("Chưa mở dự án."); return; }
            var doc = TerrainService.Instance.Doc;
            var hosts = System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.OfType<ShoreHost>(TypeCore.AllHosts(doc)));
            // With a typeId, prefer an active host that already uses this type. With no typeId
            // there is no preferred host.
            var gợiÝ = typeId != null
                ? System.Linq.Enumerable.FirstOrDefault(
                      hosts, h => h.Active && TypeCore.GetTypeId(h, f.Id) == typeId)
                : null;
            // Falls back to the first pit that can be shored. If there is none, the window still
            // opens with a null pit after the warning.
            var gợiÝHố = gợiÝ?.Pit
                ?? System.Linq.Enumerable.FirstOrDefault(
                    doc.Pits, hố => hố.CanShore);
            if (gợiÝHố == null)
                ui.Warn("Chưa có hố cừ Larsen, tường vây, tường cọc: chọn vách hố ở tab Hố đào trước rồi thiết lập hệ chống.");
            // "kp" opens at step 3. Every other family opens at step 2.
            TerrainWIN.ShowShore(ui.Owner, gợiÝHố?.Id, f.Id == "kp" ? 3 : 2);
            if (gợiÝHố != null)
                ui.Note((f.Id == "kp" ? "Chọn loại ở ô Loại kingpost (bước 3)"
                              : "Chọn loại ở cột " + (f.Id == "waler" ? "Dầm biên" : f.Id == "brk" ? "Ke đỡ" : "Thanh chống") + " của bảng tầng chống (bước 2)") + " rồi bấm Áp dụng.");
            await System.Threading.Tasks.Task.CompletedTask;
        }

        /// <summary>Chọn mọi hệ chống dùng family/loại này.</summary>
        public override async System.Threading.Tasks.Task SelectAllAsync(FamilyDef f, string typeId, string name, FamilyUi ui)
        {
            var doc = TerrainService.Instance.Doc;
            var keys = new System.Collections.Generic.List<string>();
            foreach (var h in System.Linq.Enumerable.OfType<ShoreHost>(TypeCore.AllHosts(doc)))
            {
                // Hosts where this family is inactive are skipped, so they are never selected.
                if (!TypeCore.IsActive(h, f.Id)) continue;
                if (typeId != null && TypeCore.GetTypeId(h, f.Id) != typeId) continue;
                // Selection keys: "kp" uses the bare host id, "waler" appends ":#w", and every
                // other family appends ":#m". This includes "brk", which is selected through its
                // members.
                keys.Add(f.Id == "kp" ? h.Id : h.Id + (f.Id == "waler" ? ":#w" : ":#m"));
            }
            if (keys.Count == 0) { ui.Note("Chưa có đối tượng nào dùng " + name + "."); return; }
            int c = await TerrainTaskLinks.SelectAsync(keys);
            // The wording counts hosts (keys), while c counts the parts that were actually
            // selected.
            var nhom = f.Id == "kp" ? keys.Count + " hệ kingpost" : keys.Count + " tầng chống";
            // Ke đỡ chưa chọn riêng được: chọn theo thanh.
            ui.Note(c <= 0 ? "Chưa chọn được: 3D View chưa dựng xong hệ chống, thử lại sau giây lát."
                : f.Id == "brk"
                    ? "Đã chọn " + c + " thanh của " + nhom + " dùng " + name + " (ke đỡ đi theo thanh, chưa chọn riêng được)."
                    : "Đã chọn " + c + " phần (" + nhom + ") dùng " + name + ".");
        }

        public static ShoreFamilyCmds Instance { get; } = new ShoreFamilyCmds();
    }
}
