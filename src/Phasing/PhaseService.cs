#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using GalvoFen.Anim4D;
using GalvoFen.Evnovik;
using GalvoFen.Models;
using GalvoFen.Services;
using GalvoFen.Terrain;
using GalvoFen.TimeLiner;

namespace GalvoFen.Phasing;

/// <summary>
/// Giai đoạn của dự án đang mở: hồ sơ (PhaseRepository), cửa sổ thời gian (PhaseTree.Compute) theo
/// tiến độ chính, chỉ mục đời cấu kiện (ElementLifecycleIndex) và trạng thái từng cấu kiện.
/// </summary>
public sealed class PhaseService
{
    public static PhaseService Instance { get; } = new();

    /// <summary>Hồ sơ giai đoạn đổi (lưu, đổi dự án).</summary>
    public event Action? Changed;

    private EstimateDbContext? _db;
    private PhaseStore _store = new();
    private bool _unread; // hồ sơ đã lưu đọc lỗi: không ghi đè

    private PhaseService()
    {
        ProjectContext.CurrentChanged += (_, _) => { _db = null; Changed?.Invoke(); };
    }

    private static EstimateDbContext? Db =>
        EstimateContext.Instance.IsInitialized ? EstimateContext.Instance.Db : null;

    public bool HasProject => Db != null;

    /// <summary>Hồ sơ của dự án đang mở; nạp lại khi CSDL dự án đổi.</summary>
    public PhaseStore Store
    {
        get
        {
            var db = Db;
            if (db != null && !ReferenceEquals(db, _db))
            {
                try { _store = new PhaseRepository(db).Load(); _unread = false; }
                catch (Exception) { _store = new PhaseStore(); _unread = true; }
                _db = db;
            }
            return _store;
        }
    }

    public void Save()
    {
        var db = Db ?? throw new InvalidOperationException("Chưa mở dự án.");
        var store = Store;
        if (_unread) throw new InvalidOperationException("Không đọc được hồ sơ giai đoạn đã lưu.");
        new PhaseRepository(db).Save(store);
        Changed?.Invoke();
    }

    /// <summary>Tiến độ chính của giai đoạn: tiến độ chọn trong cài đặt, không có thì tiến độ chính của dự án.</summary>
    public string? MasterDefinitionId()
    {
        var defs = TimeLinerService.Instance.Definitions;
        var id = Store.Settings.TimeLinerId;
        if (!string.IsNullOrEmpty(id) && defs.Any(d => d.Id == id)) return id;
        return TimeLinerService.Instance.PrimaryDefinition?.Id;
    }

    /// <summary>Dự án Gantt của tiến độ chính: bản đang mở (kèm VM) nếu có, không thì nạp từ đĩa.</summary>
    public GanttProject? MasterProject(out TimeLinerVM? vm)
    {
        vm = null;
        var id = MasterDefinitionId();
        if (string.IsNullOrEmpty(id)) return null;
        vm = TimeLinerVM.TryGetLive(id);
        if (vm != null) return vm.Project;
        var p = new GanttProject();
        return TimeLinerService.Instance.TryLoadProject(id, p) ? p : null;
    }

    /// <summary>Cửa sổ thời gian của các giai đoạn; dòng đầu là Hiện trạng.</summary>
    public List<PhaseWindow> Windows(GanttProject? project)
    {
        var tasks = project?.Tasks.Where(t => !string.IsNullOrEmpty(t.Id))
            .GroupBy(t => t.Id).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal)
            ?? new Dictionary<string, GanttTask>();
        var start0 = tasks.Count > 0 ? tasks.Values.Min(t => t.Start).Date
            : project != null && project.ProjectStart > DateTime.MinValue ? project.ProjectStart.Date : DateTime.Today;
        var defId = MasterDefinitionId() ?? "";
        return _lastWindows = PhaseTree.Compute(Store.Phases, start0, p => Resolve(p, defId, tasks));
    }

    /// <summary>The windows computed last; Statuses reads the override phases from them.</summary>
    private List<PhaseWindow> _lastWindows = new();

    /// <summary>Mốc kết thúc của giai đoạn: ngày cố định, hoặc mốc công tác neo + lệch ngày.</summary>
    private static PhaseEnd Resolve(ProjectPhase p, string defId, Dictionary<string, GanttTask> tasks)
    {
        if (p.FixedDate is { } fixedDate)
            return new PhaseEnd(fixedDate.Date, false, "Ngày cố định");
        if (string.IsNullOrEmpty(p.AnchorRef))
            return new PhaseEnd(null, false, "Chưa đặt mốc");
        var seg = p.AnchorRef.Split('|');
        DateTime? at = null;
        if (seg.Length >= 2 && seg[0] == defId && tasks.TryGetValue(seg[1], out var t))
            at = DateTime.FromOADate(TerrainTasks.DatesOf(p.AnchorRef, t.Start, t.Finish).finish);
        else if (seg.Length >= 2 && seg[0] != defId && TerrainTasks.Find(p.AnchorRef) is { } row)
            at = DateTime.FromOADate(TerrainTasks.DatesOf(p.AnchorRef, row.Start, row.Finish).finish);
        var offset = p.OffsetDays != 0 ? $" {p.OffsetDays:+0;-0} ngày" : "";
        if (at is { } d)
        {
            var end = d.AddDays(p.OffsetDays);
            p.CachedEnd = end;
            return new PhaseEnd(end, false, p.AnchorLabel + offset);
        }
        // Công tác neo đã mất: giữ ngày lần cuối tính được.
        return new PhaseEnd(p.CachedEnd, true, "Mất công tác neo: " + p.AnchorLabel);
    }

    /// <summary>Chỉ mục đời cấu kiện từ tiến độ: id hình học của công tác và các khoá liên kết
    /// (thư viện, mặt bằng, địa hình). Null khi không có tiến độ.</summary>
    public ElementLifecycleIndex? BuildIndex(GanttProject? project, TimeLinerVM? vm)
    {
        project = vm?.Project ?? project;
        if (project == null) return null;
        var defId = MasterDefinitionId() ?? "";
        var keyed = new Dictionary<string, List<(string Key, bool Out)>>(StringComparer.Ordinal);
        void AddAll(Func<IEnumerable<(string Task, string Key, bool Out)>> source)
        {
            try
            {
                foreach (var (task, key, isOut) in source())
                {
                    if (!keyed.TryGetValue(task, out var list)) keyed[task] = list = new();
                    list.Add((key, isOut));
                }
            }
            catch (Exception) { /* nguồn liên kết chưa sẵn */ }
        }
        AddAll(() => Flatten(ElementTaskLinks.KeysByTask(defId)));
        AddAll(() => Flatten(SiteTaskLinks.KeysByTask(defId)));
        AddAll(() => TerrainTaskLinks.RoleLinks(defId).Select(l => (l.TaskId, l.Key, l.Out)));
        AddAll(() => PitLinks(defId));

        bool actual = Store.Settings.UseActual;
        var inputs = new List<LifeTaskInput>();
        int i = 0;
        foreach (var t in project.Tasks)
        {
            if (t.TaskType == TaskType.Summary) continue;
            var start = actual && t.HasActualStart ? t.ActualStart : t.Start;
            var finish = actual && t.HasActualFinish ? t.ActualFinish : t.Finish;
            var ids = new List<string>(t.LinkedIfcIds ?? new List<string>());
            keyed.TryGetValue(t.Id ?? "", out var keys);
            if (keys != null) ids.AddRange(keys.Where(k => !k.Out).Select(k => k.Key));
            inputs.Add(new LifeTaskInput(i, t.Sim4DType, start, finish, ids));
            // Keys linked in the "out" role (removal, back-fill) end their life with this task.
            if (keys != null && keys.Any(k => k.Out))
                inputs.Add(new LifeTaskInput(i, Sim4DTaskType.Demolish, start, finish, keys.Where(k => k.Out).Select(k => k.Key).ToList()));
            i++;
        }
        return ElementLifecycleIndex.Build(inputs);
    }

    private static IEnumerable<(string, string, bool)> Flatten(Dictionary<string, HashSet<string>> byTask) =>
        byTask.SelectMany(kv => kv.Value.Select(k => (kv.Key, k, false)));

    /// <summary>Hố đào gắn công tác: đào là vai trò vào, lấp là vai trò ra.</summary>
    private static IEnumerable<(string Task, string Key, bool Out)> PitLinks(string defId)
    {
        foreach (var p in TerrainService.Instance.Doc?.Pits ?? new List<TerrainPit>())
        {
            if (TaskOf(p.TaskRef, defId) is { } dig) yield return (dig, TerrainTaskLinks.PitPrefix + p.Id, false);
            if (TaskOf(p.FillTaskRef, defId) is { } fill) yield return (fill, TerrainTaskLinks.PitPrefix + p.Id, true);
        }
    }

    private static string? TaskOf(string? taskRef, string defId)
    {
        var seg = (taskRef ?? "").Split('|');
        return seg.Length >= 2 && seg[0] == defId && seg[1].Length > 0 ? seg[1] : null;
    }

    /// <summary>Công tác → khoá hố đào gắn vào nó (đào hoặc lấp).</summary>
    public static Dictionary<string, HashSet<string>> TerrainKeysByTask(string defId)
    {
        var map = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        foreach (var (task, key, _) in PitLinks(defId))
        {
            if (!map.TryGetValue(task, out var set)) map[task] = set = new HashSet<string>(StringComparer.Ordinal);
            set.Add(key);
        }
        return map;
    }

    /// <summary>Mọi khoá cấu kiện đang gắn tiến độ.</summary>
    public HashSet<string> ScheduleKeys(GanttProject? project)
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        var idx = BuildIndex(project, null);
        if (idx != null) set.UnionWith(idx.Elements.Keys);
        return set;
    }

    /// <summary>Trạng thái của từng cấu kiện trong cửa sổ <paramref name="w"/>: theo đời cấu kiện trên
    /// tiến độ, rồi theo gán tay (gán tay thắng).</summary>
    public Dictionary<string, PhaseStatus> Statuses(ElementLifecycleIndex? idx, PhaseWindow w)
    {
        var res = new Dictionary<string, PhaseStatus>(StringComparer.Ordinal);
        if (idx != null)
            foreach (var (key, spans) in idx.Elements)
                res[key] = PhaseRules.StatusOf(spans, w.Start, w.End);

        var wins = new Dictionary<string, PhaseWindow>(StringComparer.Ordinal);
        foreach (var x in _lastWindows) wins[x.Id] = x;
        foreach (var o in Store.Overrides)
        {
            if (string.IsNullOrEmpty(o.Key)) continue;
            wins.TryGetValue(o.CreatedPhaseId ?? "", out var made);
            wins.TryGetValue(o.DemolishedPhaseId ?? "", out var gone);
            if (made == null && gone == null) continue;
            res[o.Key] = OverrideStatus(made, gone, o.Temporary, w);
        }
        return res;
    }

    /// <summary>Trạng thái của cấu kiện gán tay: tạo ở <paramref name="made"/>, phá ở <paramref name="gone"/>.</summary>
    internal static PhaseStatus OverrideStatus(PhaseWindow? made, PhaseWindow? gone, bool temporary, PhaseWindow w)
    {
        if (gone != null && gone.End <= w.Start) return PhaseStatus.Gone;
        if (gone != null && gone.Start < w.End && !(made != null && made.Start >= w.End)) return PhaseStatus.Demolished;
        if (made == null || made.IsExisting) return PhaseStatus.ExistingBase;
        if (made.Start >= w.End) return PhaseStatus.Future;
        if (temporary) return PhaseStatus.Temporary;
        return made.End <= w.Start ? PhaseStatus.Existing : PhaseStatus.New;
    }

    /// <summary>Trạng thái coi cho cấu kiện chưa gắn, theo cài đặt dự án.</summary>
    public PhaseStatus UnlinkedStatus(List<PhaseWindow> windows, PhaseWindow w) =>
        PhaseFilters.UnlinkedStatus(Store.Settings.Unlinked, windows, w);

    /// <summary>Số cấu kiện có hoạt động (tạo, tạm, phá) trong cửa sổ.</summary>
    public int Count(ElementLifecycleIndex idx, PhaseWindow w) =>
        idx.Elements.Values.Count(spans => spans.Any(s => s.Start < w.End && s.Finish > w.Start));

    /// <summary>Chi phí công tác rơi vào cửa sổ (chia theo thời gian trùng); null khi tiến độ không có chi phí.</summary>
    public Func<PhaseWindow, double>? CostCalculator(GanttProject? project)
    {
        var leaves = project?.Tasks.Where(t => t.TaskType != TaskType.Summary && t.TotalCost > 0).ToList();
        if (leaves == null || leaves.Count == 0) return null;
        return w =>
        {
            double sum = 0;
            foreach (var t in leaves)
            {
                var span = (t.Finish - t.Start).TotalDays;
                var from = t.Start > w.Start ? t.Start : w.Start;
                var to = t.Finish < w.End ? t.Finish : w.End;
                if (span <= 0) sum += t.Start >= w.Start && t.Start < w.End ? t.TotalCost : 0;
                else if (to > from) sum += t.TotalCost * (to - from).TotalDays / span;
            }
            return sum;
        };
    }

    /// <summary>Xếp giai đoạn trong từng nhóm anh em theo ngày kết thúc.</summary>
    public void SortByDate()
    {
        var ends = Windows(MasterProject(out _)).Where(w => w.Phase != null)
            .GroupBy(w => w.Id).ToDictionary(g => g.Key, g => g.First().EndDate, StringComparer.Ordinal);
        PhaseTree.SortByDate(Store.Phases, p => ends.TryGetValue(p.Id, out var d) ? d : p.FixedDate ?? p.CachedEnd);
    }

    /// <summary>Giai đoạn tạo và phá của cấu kiện theo đời của nó: cửa sổ lá chứa ngày kết thúc.</summary>
    public static (string? Created, string? Demolished) PhasesOf(List<LifeSpan>? spans, List<PhaseWindow>? windows)
    {
        if (spans == null || spans.Count == 0 || windows == null) return (null, null);
        string? At(DateTime d) => windows.FirstOrDefault(w => !w.IsParent && w.Start <= d && d < w.End)?.Id;
        var made = spans.Where(s => s.Type != Sim4DTaskType.Demolish).Select(s => (DateTime?)s.Finish).Min();
        var gone = spans.Where(s => s.Type == Sim4DTaskType.Demolish).Select(s => (DateTime?)s.Finish).Max();
        return (made is { } m ? At(m) : null, gone is { } g ? At(g) : null);
    }

    public static PhaseWindow? LastLeaf(IEnumerable<PhaseWindow> windows) => PhaseFilters.LastLeaf(windows);
}
