using System.Globalization;
using GalvoFen.Anim4D;
using GalvoFen.Terrain;

namespace GalvoFen.Phasing;

/// <summary>Đọc lựa chọn hiện tại từ các nguồn (viewer BIM, mặt bằng công trường, cây mô hình, địa hình)
/// để gắn vào GĐ.</summary>
public static class PhaseSelection
{
    public sealed class Result
    {
        public List<string> Ifc { get; } = new();   // id cấu kiện BIM
        public List<string> Site { get; } = new();  // mã "kind:id..." (thiết bị/tuyến/đường/cấu kiện)
        // Vùng chọn trên địa hình.
        public TerrainTaskLinks.Selection Terrain { get; set; } = new();
        public bool HasTerrain => !Terrain.IsEmpty;
        /// <summary>
        /// Pits are tested apart from Terrain.IsEmpty, so a selection holding only pits is still
        /// not empty.
        /// </summary>
        public bool IsEmpty => Ifc.Count == 0 && Site.Count == 0 && Terrain.IsEmpty && Terrain.Pits.Count == 0;

        /// <summary>Mọi khoá đã chọn (BIM, công trường, địa hình, hố đào), bỏ trùng.</summary>
        public List<string> Keys(bool member) => Ifc.Concat(Site).Concat(Terrain.Keys(member))
            .Concat(Terrain.Pits).Distinct().ToList();
        /// <summary>
        /// This counts without removing duplicates, so it can be larger than Keys(member).Count.
        /// </summary>
        public int Count(bool member) => Ifc.Count + Site.Count + Terrain.Keys(member).Count + Terrain.Pits.Count;
    }

    /// <summary>Chế độ gắn theo thành viên; đổi giá trị phát MemberModeChanged.</summary>
    private static bool _memberMode;
    public static bool MemberMode
    {
        get => _memberMode;
        // The event fires only on a real change; setting the same value is silent.
        set { if (_memberMode == value) return; _memberMode = value; MemberModeChanged?.Invoke(); }
    }
    public static event Action? MemberModeChanged;

    public static async Task<Result> ReadAsync(bool browserFallback)
    {
        var r = new Result();
        try
        { // lựa chọn trong viewer; rỗng thì lấy từ cây duyệt (nếu cho phép)
            // Browser ids are used only when the viewer has no selection, never in addition to it.
            var oids = MainWindow.Instance?.GetCurrentSelectionGlobalIds() ?? new List<int>();
            if (oids.Count == 0 && browserFallback)
            {
                var ids = GalvoFen.ViewModels.MainVM.Instance?.browserVM?.SelectedElementIds;
                if (ids != null && ids.Count > 0) oids = ids.ToList();
            }
            // Duplicate viewer ids are removed before being turned into invariant-culture strings.
            r.Ifc.AddRange(oids.Distinct().Select(i => i.ToString(CultureInfo.InvariantCulture)));
        }
        catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[Phases] chọn IFC lỗi: {ex.Message}"); }
        // Each source is read in its own try, so one failing source drops only its own keys.
        try
        { // thiết bị, tuyến rào, đường đang chọn trên mặt bằng công trường
            var s = await SiteTaskLinks.CurrentSelectionAsync();
            // The prefixes here must match the ones KindName checks.
            r.Site.AddRange(s.Items.Select(i => "site:" + i));
            r.Site.AddRange(s.Routes.Select(i => "route:" + i));
            r.Site.AddRange(s.Roads.Select(i => "road:" + i));
        }
        catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[Phases] chọn tiến độ lỗi: {ex.Message}"); }
        try
        { // cấu kiện đang chọn trong cây mô hình
            r.Site.AddRange(GalvoFen.Evnovik.ElementView.Instance.SelectedKeys);
        }
        catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[Phases] chọn mô hình lỗi: {ex.Message}"); }
        try
        { // vùng chọn trên địa hình
            r.Terrain = await TerrainTaskLinks.CurrentSelectionAsync();
        }
        catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[Phases] chọn terrain lỗi: {ex.Message}"); }
        return r;
    }

    /// <summary>Tên loại của cấu kiện theo mẫu của nó; không rõ → "cấu kiện".</summary>
    private static string ElementWord(string key)
    {
        try
        {
            // The key is assumed to begin with "el:"; KindName calls this only for such keys.
            var b = GalvoFen.Evnovik.ElementService.Instance.Doc.Get(key["el:".Length..]);
            var tpl = b == null ? null : GalvoFen.Evnovik.EvnovikLibrary.Instance.Get(b.Fam)?.Template;
            var w = tpl?.Word;
            return string.IsNullOrEmpty(w) ? "cấu kiện" : w;
        }
        catch { return "cấu kiện"; }
    }

    /// <summary>Tên loại hiển thị theo tiền tố của khoá; khoá lạ → "cấu kiện".</summary>
    public static string KindName(string key)
    {
        if (key.StartsWith("sheet:", StringComparison.Ordinal))
        {
            // A key like sheet:x:P... has a third part whose first letter picks the kind; with
            // fewer parts the generic group name is returned.
            var pr = key.Split(':');
            return pr.Length >= 3 ? (pr[2].StartsWith('P') ? "cọc tường"
                : pr[2].StartsWith('T') ? "panel tường vây" : "cừ Larsen") : "cừ, cọc tường, panel tường vây";
        }
        return key.StartsWith("kp:", StringComparison.Ordinal) ? "kingpost"
            : key.StartsWith("shore:", StringComparison.Ordinal) ? "tầng chống"
            : key.StartsWith("pit:", StringComparison.Ordinal) ? "hố đào"
            : key.StartsWith("site:", StringComparison.Ordinal) ? "thiết bị"
            : key.StartsWith("route:", StringComparison.Ordinal) ? "tuyến rào"
            : key.StartsWith("road:", StringComparison.Ordinal) ? "đường"
            : key.StartsWith("el:", StringComparison.Ordinal) ? ElementWord(key) : "cấu kiện";
    }
}
