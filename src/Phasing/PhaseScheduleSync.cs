using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Threading;
using GalvoFen.Anim4D;
using GalvoFen.Models;
using GalvoFen.TimeLiner;

namespace GalvoFen.Phasing;

/// <summary>Đồng bộ cây GĐ với cây công tác của tiến độ: mỗi công tác (mốc kết thúc) là một GĐ neo,
/// lồng theo phân cấp tiến độ. Chỉ thêm GĐ cho công tác mới, không sửa/xoá GĐ đã có.</summary>
public static class PhaseScheduleSync
{
    /// <summary>
    /// Signature of the last schedule seen by Auto; an equal signature means nothing changed and
    /// the merge is skipped.
    /// </summary>
    private static string _sig = "";

    /// <summary>Mức đồng bộ khi chưa có GĐ nào: lấy mọi cấp của tiến độ.</summary>
    public const int AllLevels = 99;

    /// <summary>Danh mục neo hiện tại theo thứ tự tiến độ (mốc kết thúc của từng công tác).</summary>
    public static List<PhaseSourceTask> Source(GanttProject project, string defId)
    {
        var list = new List<PhaseSourceTask>();
        foreach (var t in project.Tasks)
        {
            if (PhaseTaskSync.IsAuto(t)) continue;
            var s = new SiteTaskRow { Id = t.Id ?? "", Wbs = t.WbsCode ?? "", Name = t.Name ?? "",
                Start = t.Start.Date, Finish = t.Finish.Date, IsSummary = t.IsSummary, Level = t.Level };
            list.Add(new PhaseSourceTask(s.Id, s.Name, s.Level, t.IsMilestone,
                s.Finish, SiteTasks.MakeRef(defId, s.Id, "finish"), SiteTasks.Label(s, "finish")));
        }
        return list;
    }

    /// <summary>Cây GĐ hiện có có khớp theo cây công tác neo không: mọi GĐ neo mốc kết thúc của tiến độ,
    /// quan hệ cha-con trùng với tiến độ và đủ ≥60% GĐ khớp. Trả mức suy ra, 0 nếu không khớp.</summary>
    public static int InferDepth(List<ProjectPhase> list, List<PhaseSourceTask> src, string defId)
    {
        // Fewer than two phases cannot show a parent-child pattern, so no depth is inferred.
        if (list.Count < 2) return 0;
        var pre = defId + "|";
        // Every phase must anchor to a finish milestone of this definition; a single manual or
        // foreign phase rejects the match.
        if (list.Any(p => string.IsNullOrEmpty(p.AnchorRef) || !p.AnchorRef.StartsWith(pre, StringComparison.Ordinal)
                       || !p.AnchorRef.EndsWith("|finish", StringComparison.Ordinal))) return 0;
        // Depth is the deepest existing level plus one, so a tree with levels 0 and 1 is rebuilt
        // from the schedule at depth 2.
        var depth = list.Max(p => PhaseTree.Level(list, p)) + 1;
        var all = PhaseTree.FromSchedule(src, depth);
        var byRef = all.ToDictionary(g => g.Id, g => g, StringComparer.Ordinal);
        var refParent = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var g in all)
            refParent[g.AnchorRef] = g.ParentId.Length > 0 && byRef.TryGetValue(g.ParentId, out var pr) ? pr.AnchorRef : "";
        var idRef = list.ToDictionary(p => p.Id, p => p, StringComparer.Ordinal);
        int hit = 0;
        foreach (var p in list)
        {
            if (!refParent.TryGetValue(p.AnchorRef, out var gp)) continue;
            var actual = !string.IsNullOrEmpty(p.ParentId) && idRef.TryGetValue(p.ParentId, out var par)
                ? par.AnchorRef : "";
            // One phase whose parent differs from the schedule's parent rejects the whole tree.
            if (!string.Equals(actual, gp, StringComparison.Ordinal)) return 0;
            hit++;
        }
        // At least 60% must match, and never fewer than two: 5 phases need ceil(3.0) = 3 hits.
        return hit >= Math.Max(2, (int)Math.Ceiling(list.Count * 0.6)) ? depth : 0;
    }

    /// <summary>Merge một chiều: chỉ THÊM GĐ cho anchor chưa có; GĐ đã có không bị đụng. Trả số GĐ mới.</summary>
    public static int Merge(List<ProjectPhase> list, List<PhaseSourceTask> src, int depth,
                           List<ProjectPhase>? added = null)
    {
        if (depth <= 0) return 0;
        var skel = PhaseTree.FromSchedule(src, depth); // 1 GĐ / anchor, lồng theo tiến độ
        if (skel.Count == 0) return 0;
        // Normalize puts parents before children, which the insert positions and the numbering
        // walk rely on.
        PhaseTree.Normalize(list); // chuẩn hoá cây: GĐ cha trước GĐ con
        // Checked before inserting, because new phases would break the sequence and always make
        // this false.
        bool numbered = CodesAreAuto(list);
        var byRef = new Dictionary<string, ProjectPhase>(StringComparer.Ordinal);
        foreach (var p in list)
            if (!string.IsNullOrEmpty(p.AnchorRef) && !byRef.ContainsKey(p.AnchorRef)) byRef[p.AnchorRef] = p; // đầu tiên thắng
        var finish = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        foreach (var s in src)
            if (!string.IsNullOrEmpty(s.AnchorRef)) finish[s.AnchorRef] = s.Finish.Date;
        var idMap = new Dictionary<string, string>(StringComparer.Ordinal);
        var fresh = new List<ProjectPhase>();
        foreach (var g in skel)
        {
            // The skeleton comes parents first, so an existing anchor records its real id for
            // children that are added later.
            if (byRef.TryGetValue(g.AnchorRef, out var ex)) { idMap[g.Id] = ex.Id; continue; } // anchor đã có GĐ
            // A parent missing from the map, for example one cut off by depth, leaves the new
            // phase at the root.
            var parent = g.ParentId.Length > 0 && idMap.TryGetValue(g.ParentId, out var np) ? np : "";
            g.ParentId = parent;
            idMap[g.Id] = g.Id;
            // Chèn trước GĐ cùng cha đầu tiên có ngày kết thúc trễ hơn GĐ mới.
            list.Insert(InsertAt(list, parent, p =>
            {
                if (!string.IsNullOrEmpty(p.AnchorRef) && finish.TryGetValue(p.AnchorRef, out var f)) return f;
                // Phases without a schedule anchor fall back to their cached or fixed end date for
                // ordering.
                return p.CachedEnd ?? p.FixedDate;
            }, g.CachedEnd), g);
            byRef[g.AnchorRef] = g;
            fresh.Add(g);
        }
        if (fresh.Count == 0) return 0;
        // Renumbering keeps the sequence continuous only when the old codes were automatic;
        // hand-written codes are kept and new phases get the next free number.
        if (numbered) Renumber(list); // cây GĐ tự đánh: giữ nhãn GĐm.n liên tục
        else foreach (var g in fresh) g.Code = NextCode(list, g);
        added?.AddRange(fresh);
        return fresh.Count;
    }

    /// <summary>Chỗ chèn GĐ mới dưới cha: trước khối của GĐ cùng cha đầu tiên kết thúc trễ hơn; không có
    /// thì sau khối GĐ cùng cha cuối cùng; không có GĐ cùng cha thì cuối khối của cha; không có cha →
    /// cuối danh sách.</summary>
    private static int InsertAt(List<ProjectPhase> list, string parent,
                                Func<ProjectPhase, DateTime?> endOf, DateTime? end)
    {
        var sibs = list.Where(p => (p.ParentId ?? "") == parent).ToList();
        if (end != null)
            foreach (var p in sibs)
            {
                var f = endOf(p);
                // Returns the start of that sibling's block so the new phase lands before its
                // whole subtree, not inside it.
                if (f != null && f.Value.Date > end.Value.Date) return PhaseTree.Block(list, p).Item1; // kết thúc trễ hơn → chèn trước
            }
        if (sibs.Count > 0) { var (s, n) = PhaseTree.Block(list, sibs[^1]); return s + n; } // cuối khối cuối cùng
        if (parent.Length > 0)
        {
            var pr = list.FirstOrDefault(p => p.Id == parent); // cuối khối của cha
            if (pr != null) { var (s, n) = PhaseTree.Block(list, pr); return s + n; }
        }
        // A parent id that is not found also lands here, at the end of the list.
        return list.Count;
    }

    /// <summary>Cây GĐ có đang mang đúng nhãn tự đánh (GĐ1, GĐ1.1, ...) theo thứ tự hiện tại không?</summary>
    private static bool CodesAreAuto(List<ProjectPhase> list)
    {
        bool ok = true;
        Walk(list, (p, code) => { if (!string.Equals((p.Code ?? "").Trim(), code, StringComparison.Ordinal)) ok = false; });
        return ok;
    }

    /// <summary>Đánh lại nhãn GĐm.n cả cây theo thứ tự hiện tại.</summary>
    private static void Renumber(List<ProjectPhase> list)
        => Walk(list, (p, code) => p.Code = code);

    /// <summary>Duyệt cây theo thứ tự list đã qua Normalize, gán nhãn m cấp con tăng từ 1.</summary>
    private static void Walk(List<ProjectPhase> list, Action<ProjectPhase, string> f)
    {
        var kids = list.GroupBy(p => p.ParentId ?? "").ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
        void Go(string parent, string prefix, int guard)
        {
            // The guard stops at 64 levels so a parent cycle cannot recurse without end.
            if (guard > 64 || !kids.TryGetValue(parent, out var ch)) return;
            int n = 1;
            foreach (var k in ch)
            {
                // Example: the second child of GĐ1 becomes GĐ1.2.
                var code = prefix.Length == 0 ? "GĐ" + n.ToString(CultureInfo.InvariantCulture) : prefix + "." + n.ToString(CultureInfo.InvariantCulture);
                f(k, code);
                Go(k.Id, code, guard + 1);
                n++;
            }
        }
        Go("", "", 0);
    }

    /// <summary>Nhãn kế tiếp trong nhóm cùng cha của g: mã cha + "." + (số lớn nhất + 1); không có cha →
    /// "GĐ" + số.</summary>
    private static string NextCode(List<ProjectPhase> list, ProjectPhase g)
    {
        var par = list.FirstOrDefault(p => p.Id == g.ParentId);
        string pfx = par != null ? (par.Code ?? "").Trim() + "." : "GĐ";
        int max = 0;
        foreach (var p in list)
        {
            // The phase being coded is skipped so its own placeholder code is not counted.
            if (p == g || (p.ParentId ?? "") != (g.ParentId ?? "")) continue;
            var k = (p.Code ?? "").Trim();
            // Only codes that are the prefix plus an integer count; GĐ1.3a adds nothing, and an
            // empty group gives number 1.
            if (k.StartsWith(pfx, StringComparison.Ordinal) &&
                int.TryParse(k.AsSpan(pfx.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n > max) max = n;
        }
        return pfx + (max + 1).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Gọi khi lưu tiến độ: nếu đồng bộ đang bật và đã có GĐ, thêm GĐ cho công tác mới (mức đã
    /// lưu hoặc mức suy ra từ cây hiện có), không sửa/xoá gì khác. Trả số GĐ mới (0 = không làm gì).</summary>
    internal static int Auto(PhaseService svc, GanttProject? project)
    {
        var store = svc.Store;
        var set = store.Settings;
        // It never runs with an empty phase tree; the first tree is built only through Now.
        if (project == null || !set.ScheduleSync || store.Phases.Count == 0) return 0;
        var defId = svc.MasterDefinitionId();
        if (string.IsNullOrEmpty(defId)) return 0;
        // The signature covers the definition, depth, every task id with its level, and the phase
        // count.
        var sb = new StringBuilder(defId).Append('#').Append(set.ScheduleDepth).Append('#');
        foreach (var t in project.Tasks) sb.Append(t.Id).Append(':').Append(t.Level).Append(',');
        sb.Append('#').Append(store.Phases.Count);
        var sig = sb.ToString();
        if (sig == _sig) return 0;
        _sig = sig; // tiến độ không đổi thì lần sau bỏ qua
        var src = Source(project, defId);
        int depth = set.ScheduleDepth;
        // An inferred depth is stored, so later runs skip inference even if the tree drifts.
        if (depth <= 0) { depth = InferDepth(store.Phases, src, defId); if (depth <= 0) return 0; set.ScheduleDepth = depth; }
        var added = new List<ProjectPhase>();
        int n = Merge(store.Phases, src, depth, added);
        if (n <= 0) return 0;
        // Cleared because the phase count changed, so the next call computes a new signature
        // instead of matching a stale one.
        _sig = ""; // số GĐ đã đổi: lần sau tính lại
        var names = string.Join(", ", added.Take(4).Select(p => p.Code + " " + p.Name)) + (added.Count > 4 ? "..." : "");
        try
        {
            // Saving and reporting are posted to the UI dispatcher; the count is returned before
            // the save runs, and save errors are dropped.
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    svc.Save();
                    GalvoFen.Services.Bim3dUndoService.Report($"Giai đoạn: thêm {n:N0} giai đoạn theo công tác mới của tiến độ ({names}).");
                }
                catch (Exception) { }
            }));
        }
        catch (Exception) { }
        return n;
    }

    /// <summary>Lệnh tay: bật chế độ đồng bộ và khớp công tác ngay (mức đã lưu, mức suy ra hoặc mức mặc định).</summary>
    public static (int Added, int Depth, List<ProjectPhase> Fresh) Now(PhaseService svc)
    {
        var added = new List<ProjectPhase>();
        var project = svc.MasterProject(out TimeLinerVM _);
        var defId = svc.MasterDefinitionId();
        if (project == null || string.IsNullOrEmpty(defId)) return (0, 0, added);
        var store = svc.Store;
        var src = Source(project, defId);
        int depth = store.Settings.ScheduleDepth;
        if (depth <= 0) depth = InferDepth(store.Phases, src, defId);
        // Không suy ra được: có GĐ → mức sâu nhất hiện có + 1, chưa có GĐ → mọi cấp.
        if (depth <= 0) depth = store.Phases.Count > 0
            ? store.Phases.Max(p => PhaseTree.Level(store.Phases, p)) + 1 : AllLevels;
        // The chosen depth is stored even when nothing is added, so Auto reuses it later.
        store.Settings.ScheduleDepth = depth;
        store.Settings.ScheduleSync = true; // người dùng đã chạm: bật luôn
        int n = Merge(store.Phases, src, depth, added);
        // Reset so the next Auto call redoes its check after this manual run.
        _sig = "";
        return (n, depth, added);
    }
}
