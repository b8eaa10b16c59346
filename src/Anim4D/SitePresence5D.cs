/*
 * Builds machine rental data from a 5D estimate for the items linked to tasks of a 4D schedule,
 * and proposes on-site periods for those machines. Estimate returns the live project from the
 * integration hub, or else loads one from the scene database and keeps it in a short cache.
 * BestDefinition picks the schedule definition whose task ids match the most estimate lines.
 * Machines and Periods both read tasks from that definition id: Machines totals shifts, tasks and
 * date span per machine, and Periods merges the tasks of the machines passed in into runs. Suggest
 * matches a site survey equipment name to an estimate machine through a keyword table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalvoFen.Models;
using GalvoFen.Services;
using GalvoFen.ViewModels;

namespace GalvoFen.Anim4D;

/// <summary>Một mã máy lấy từ định mức 5D gắn vào tổ trọng.</summary>
public sealed class SiteMachineUse : GalvoFen.ViewModels.BaseViewModel
{
    bool _selected;

    /// <summary>
    /// Set from the resource id when one is given, otherwise from the trimmed name, and grouped
    /// case-insensitively in Machines.
    /// </summary>
    public string Key { get; init; } = "";
    public string Name { get; init; } = "";
    public string Unit { get; init; } = "";
    /// <summary>
    /// Sum over linked items of consumption times quantity times machine factor.
    /// </summary>
    public double Shifts { get; set; }
    /// <summary>
    /// Counts estimate items that use this machine, not resource lines: an item that lists the same
    /// machine twice adds one.
    /// </summary>
    public int ItemCount { get; set; }
    public HashSet<string> TaskIds { get; } = new(StringComparer.Ordinal);
    /// <summary>
    /// From and To stay null until a linked task is seen, then hold the earliest start and the
    /// latest finish.
    /// </summary>
    public DateTime? From { get; set; }
    public DateTime? To { get; set; }

    public bool Selected
    {
        get => _selected;
        set => SetProperty(ref _selected, value);
    }

    public int TaskCount => TaskIds.Count;
    /// <summary>
    /// Two decimals in the AnimNumConverter.Vn culture, followed by the unit, or by "ca" when the
    /// unit is blank.
    /// </summary>
    public string ShiftsText => Shifts.ToString("N2", AnimNumConverter.Vn) + " " + (string.IsNullOrWhiteSpace(Unit) ? "ca" : Unit);
    public string FromText => From?.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture) ?? "";
    public string ToText => To?.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture) ?? "";
}

/// <summary>Khoảng có mặt đề xuất cho một mã máy.</summary>
public sealed class SitePresenceSuggestion
{
    public DateTime From { get; init; }
    public DateTime To { get; init; }
    public int Tasks { get; init; }
    public string FirstTaskName { get; init; } = "";
    public string FirstTaskRef { get; init; } = "";
    public string LastTaskName { get; init; } = "";
    public string LastTaskRef { get; init; } = "";
    /// <summary>
    /// Has no default value, and Periods always sets it.
    /// </summary>
    public string Note { get; init; }

    public string FromText => From.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// The day after To, which is the first day the machine is off site; a To on the 10th gives the
    /// 11th.
    /// </summary>
    public string OutText => To.AddDays(1).ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Counts both end days, so From equal to To gives 1, and the 1st to the 5th gives 5.
    /// </summary>
    public int Days => (int)(To - From).TotalDays + 1;
    public string TasksText => Tasks > 1 ? $"{Tasks} công tác: {FirstTaskName} ... {LastTaskName}" : FirstTaskName;
}

/// <summary>Gọi định mức 5D từ lệnh 4D.</summary>
public static class SitePresence5D
{
    /// <summary>
    /// Cache: a weak reference to the database context the pick came from, the pick itself (which
    /// may be null), and the local time it was loaded.
    /// </summary>
    static WeakReference<EstimateDbContext>? _estDb;
    static EstimateProject? _est;
    static DateTime _estAt;

    /// <summary>Định mức đang mở hoặc định mức vừa lưu của dự án.</summary>
    public static EstimateProject? Estimate()
    {
        // An error from the hub is swallowed so that the database fallback still runs.
        try
        {
            var live = Bim5dIntegrationHub.Instance.ActiveEstimateProject;
            if (live != null)
                return live;
        }
        catch
        {
        }
        var db = AnimSceneStore.TryGetDb();
        if (db == null)
            return null;
        // The cache is reused only when the same context instance is still alive and under two
        // minutes old, and a null pick is reused the same way.
        if (_estDb != null && _estDb.TryGetTarget(out var cache) && ReferenceEquals(cache, db))
            if ((DateTime.Now - _estAt).TotalMinutes < 2)
                return _est;
        EstimateProject? pick = null;
        try
        {
            var repo = new EstimateRepository(db);
            // Prefers the first project whose active version has items, and otherwise falls back
            // to the first project that loads.
            foreach (var (id, _) in repo.ListProjects())
            {
                var proj = repo.Load(id);
                if (proj == null)
                    continue;
                pick ??= proj;
                // dự án không có dòng nào ắt là định mức mồ côi
                if (proj.ActiveVersion?.Items is { Count: > 0 })
                {
                    pick = proj;
                    break;
                }
            }
        }
        catch (Exception) { pick = null; }
        // Any exception while listing or loading yields null, which is then cached like a real
        // result.
        _estDb = new WeakReference<EstimateDbContext>(db);
        _est = pick;
        _estAt = DateTime.Now;
        return pick;
    }

    /// <summary>
    /// Gom mã máy từ các dòng đã nối vào tổ trọng. Công định mức đã gồm phần máy cần
    /// dùng, nên lịch thuê máy lấy trực tiếp từ đây, không tự chia thêm công.
    /// </summary>
    public static List<SiteMachineUse> Machines(EstimateProject est, string defId,
        out int linkedItems, out int otherItems)
    {
        // Items with no task id or no resources are counted in neither total; otherItems counts
        // ids that are not in this schedule.
        linkedItems = 0;
        otherItems = 0;
        // Task ids must be unique, because ToDictionary throws on a duplicate key.
        var tasks = SiteTasks.Load(defId).ToDictionary(t => t.Id, t => t, StringComparer.Ordinal);
        var acc = new Dictionary<string, SiteMachineUse>(StringComparer.OrdinalIgnoreCase);
        var items = est.ActiveVersion?.Items;
        if (items == null)
            return new List<SiteMachineUse>();

        foreach (var it in items)
        {
            var taskId = (it.LinkedTaskId ?? "").Trim();
            if (taskId.Length == 0 || it.Resources == null)
                continue;
            if (!tasks.TryGetValue(taskId, out var task))
            {
                otherItems++;
                continue;
            }
            linkedItems++;
            // Tracked per item, so that ItemCount rises once per item even when shifts are added
            // more than once.
            var once = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in it.Resources)
            {
                if (r == null || r.Type != ResourceType.Machine)
                    continue;
                var name = (r.Name ?? "").Trim();
                if (name.Length == 0 || IsPercentLine(name))
                    continue;
                var key = string.IsNullOrWhiteSpace(r.ResourceId) ? name : r.ResourceId.Trim();
                if (!acc.TryGetValue(key, out var u))
                {
                    u = new SiteMachineUse { Key = key, Name = name, Unit = r.Unit ?? "" };
                    acc[key] = u;
                }
                // For example, consumption 0.05, quantity 200 and factor 1 give 10 shifts. Lines
                // with zero consumption or quantity still record the machine, its tasks and its
                // dates.
                if (r.Consumption > 0 && it.Quantity > 0)
                    u.Shifts += r.Consumption * it.Quantity * it.MachineFactor;
                u.TaskIds.Add(task.Id);
                if (once.Add(key))
                    u.ItemCount++;
                if (u.From == null || task.Start < u.From)
                    u.From = task.Start;
                if (u.To == null || task.Finish > u.To)
                    u.To = task.Finish;
            }
        }
        // Largest shift total first, with ties ordered by name.
        return acc.Values
            .OrderByDescending(m => m.Shifts)
            .ThenBy(m => m.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Lines ending in "%" or starting with "Máy khác" are left out of the machine list.
    /// </summary>
    static bool IsPercentLine(string name) =>
        name.EndsWith("%", StringComparison.Ordinal)
        || name.StartsWith("Máy khác", StringComparison.CurrentCultureIgnoreCase);

    /// <summary>Lịch phù hợp nhất theo số dòng trùng mã công tác.</summary>
    public static string? BestDefinition(EstimateProject est, string? prefer)
    {
        var defs = SiteTasks.Definitions();
        if (defs.Count == 0)
            return null;
        var ids = new HashSet<string>(
            (est.ActiveVersion?.Items ?? new System.Collections.ObjectModel.ObservableCollection<EstimateItem>())
                .Select(i => (i.LinkedTaskId ?? "").Trim())
                .Where(s => s.Length > 0),
            StringComparer.Ordinal);
        // When no line is linked, the preferred definition is returned if it exists, otherwise the
        // first one.
        if (ids.Count == 0)
            return defs.FirstOrDefault(d => d.Id == prefer)?.Id ?? defs[0].Id;
        string? best = null;
        // Starting at -1 means the first definition is taken even when it has zero hits.
        int bestN = -1;
        foreach (var d in defs)
        {
            int hit = SiteTasks.Load(d.Id).Count(t => ids.Contains(t.Id));
            // On a tie the preferred definition replaces an earlier one. Any other tie keeps the
            // first definition seen.
            if (hit > bestN || (hit == bestN && d.Id == prefer))
            {
                best = d.Id;
                bestN = hit;
            }
        }
        return best;
    }

    /// <summary>Đợt dựng có tổ trọng nối và máy đã được chọn.</summary>
    public static List<SitePresenceSuggestion> Periods(IEnumerable<SiteMachineUse> machines,
        string defId, int gapDays)
    {
        // Takes the union of the tasks of every machine passed in, so any filtering by Selected
        // has to happen in the caller.
        var ids = new HashSet<string>(machines.SelectMany(m => m.TaskIds), StringComparer.Ordinal);
        // Summary tasks are dropped, and the rest are sorted by start and then by finish, which
        // the merge loop needs.
        var tasks = SiteTasks.Load(defId)
            .Where(t => ids.Contains(t.Id) && !t.IsSummary)
            .OrderBy(t => t.Start)
            .ThenBy(t => t.Finish)
            .ToList();
        var res = new List<SitePresenceSuggestion>();
        int i = 0;
        // A negative gap is treated as zero.
        gapDays = Math.Max(0, gapDays);
        while (i < tasks.Count)
        {
            var first = tasks[i];
            var last = first;
            DateTime to = first.Finish.Date;
            int n = 1;
            int j = i + 1;
            // A task joins the run when it starts at most gapDays+1 days after the run's end. With
            // a gap of 2 and an end on the 10th, a start on the 13th joins and a start on the 14th
            // begins a new run.
            while (j < tasks.Count
                && (tasks[j].Start.Date - to).TotalDays <= gapDays + 1)
            {
                // The end only moves forward, so a task that lies inside the run counts but does
                // not become the last task.
                if (tasks[j].Finish.Date >= to)
                {
                    to = tasks[j].Finish.Date;
                    last = tasks[j];
                }
                n++;
                j++;
            }
            // To is clamped so that it never falls before the first task's start date.
            res.Add(new SitePresenceSuggestion
            {
                From = first.Start.Date,
                To = to < first.Start.Date ? first.Start.Date : to,
                Tasks = n,
                FirstTaskName = SiteTasks.Label(first, "start"),
                FirstTaskRef = SiteTasks.MakeRef(defId, first.Id, "start"),
                LastTaskName = SiteTasks.Label(last, "after"),
                LastTaskRef = SiteTasks.MakeRef(defId, last.Id, "after"),
                Note = n > 1 ? $"Đợt có mặt theo 5D ({n} công tác)" : "Có mặt theo 5D",
            });
            // The next run starts at the first task that did not fit.
            i = j;
        }
        return res;
    }

    // cặp từ khóa: thiết bị trong khảo sát hiện trường gọi một đằng, danh mục
    // máy thuê của định mức gọi một nẻo.
    static readonly (string K, string[] V)[] Hints = new[]
    {
        ("ủi", new[] { "máy ủi" }),
        ("bulldozer", new[] { "máy ủi" }),
        ("cẩu tháp", new[] { "cần trục tháp", "cẩu tháp" }),
        ("cau thap", new[] { "cần trục tháp", "cẩu tháp" }),
        ("xe cẩu", new[] { "cần cẩu", "cần trục ô tô", "cần trục bánh", "ô tô cần cẩu" }),
        ("cẩu bánh", new[] { "cần cẩu", "cần trục ô tô", "cần trục bánh", "ô tô cần cẩu" }),
        ("cẩu xích", new[] { "cần trục bánh xích", "cần cẩu bánh xích" }),
        ("crane", new[] { "cần cẩu", "cần trục" }),
        ("đào", new[] { "máy đào" }),
        ("excavator", new[] { "máy đào" }),
        ("xúc lật", new[] { "máy xúc lật" }),
        ("xúc", new[] { "máy xúc" }),
        ("lu", new[] { "máy lu", "lu rung", "lu bánh" }),
        ("bơm", new[] { "máy bơm bê tông", "bơm bê tông" }),
        ("vận thăng", new[] { "vận thăng" }),
        ("nâng hàng", new[] { "xe nâng" }),
        ("forklift", new[] { "xe nâng" }),
        ("ngoạm", new[] { "gầu ngoạm", "máy đào" }),
    };

    /// <summary>Khớp máy lấy từ khảo sát hiện trường và máy mẫu thuê của định mức.</summary>
    public static bool Suggest(SiteMachineUse m, string siteName, string libName)
    {
        // Hint keys are searched in the combined, lowercased site and library names, and the
        // candidate phrases in the machine name.
        string s = (siteName + " " + libName).ToLowerInvariant();
        string n = (m.Name ?? "").ToLowerInvariant();
        foreach (var (key, hits) in Hints)
        {
            // "lu" dễ khớp nhầm bên trong từ khác nên phải khớp nguyên từ
            if (key == "lu" ? !HasWord(s, "lu") : !s.Contains(key))
                continue;
            // Returns on the first key whose phrases appear in the machine name; a key that
            // matches without any phrase hit lets the search go on.
            if (hits.Any(k => n.Contains(k)))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Splits on spaces, underscores, hyphens, parentheses and commas, then compares whole words
    /// exactly.
    /// </summary>
    static bool HasWord(string s, string w) =>
        s.Split(new[] { ' ', '_', '-', '(', ')', ',' }, StringSplitOptions.RemoveEmptyEntries)
            .Any(x => x == w);
}
