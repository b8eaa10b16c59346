using System.Text.Json;
using GalvoFen.Models;
using GalvoFen.Plan;
using GalvoFen.Terrain;

namespace GalvoFen.Anim4D;

/// <summary>
/// Site layout objects ↔ Gantt tasks, beside Terrain/TerrainTaskLinks.cs and
/// Evnovik/ElementTaskLinks.cs: the site selection of the view that last reported one, the
/// equipment linked to each task through its dated stages (SiteStage.TaskRef "def|task|kind"),
/// and batch link changes from the phase sync. Keys: "site:" item, "route:" route, "road:" road.
/// </summary>
public static class SiteTaskLinks
{
    public const string ItemPrefix = "site:";

    private static WeakReference<LiveViewHost>? _src;

    /// <summary>The plan/section view that reported the site selection; null = the main 3D view.</summary>
    internal static void NoteSource(LiveViewHost? host) =>
        _src = host == null ? null : new WeakReference<LiveViewHost>(host);

    private static LiveViewHost? Source =>
        _src != null && _src.TryGetTarget(out var host) && host.Ready && !host.Disposed ? host : null;

    /// <summary>Runs a script in the view holding the site selection (else the main viewer).</summary>
    public static Task<string?> EvalSelAsync(string script)
    {
        var host = Source;
        return host == null ? SiteBridge.EvalAsync(script) : host.EvalAsync(script);
    }

    public sealed class Selection
    {
        public List<string> Items { get; } = new();
        public List<string> Routes { get; } = new();
        public List<string> Roads { get; } = new();
    }

    /// <summary>
    /// Ids of the selected equipment, routes and roads that the layout still holds. Never throws:
    /// a view that cannot answer gives an empty selection.
    /// </summary>
    public static async Task<Selection> CurrentSelectionAsync()
    {
        var sel = new Selection();
        try
        {
            var r = await EvalSelAsync("(function(){var s=window.bim4d&&window.bim4d.anim&&window.bim4d.anim.site;return s&&s.selIds?JSON.stringify(s.selIds()):null;})()");
            if (string.IsNullOrEmpty(r) || r == "null") return sel;
            // ExecuteScript answers a JSON string holding the JSON text
            var json = r.StartsWith("\"", StringComparison.Ordinal) ? JsonSerializer.Deserialize<string>(r) : r;
            if (string.IsNullOrEmpty(json)) return sel;
            using var doc = JsonDocument.Parse(json);
            var layout = SiteLayoutService.Instance.Doc;
            void Read(string name, List<string> into, ICollection<string> known)
            {
                if (!doc.RootElement.TryGetProperty(name, out var arr) || arr.ValueKind != JsonValueKind.Array) return;
                foreach (var el in arr.EnumerateArray())
                    if (el.ValueKind == JsonValueKind.String && el.GetString() is { Length: > 0 } id
                        && known.Contains(id) && !into.Contains(id))
                        into.Add(id);
            }
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return sel;
            Read("items", sel.Items, layout.Items.Select(i => i.Id).ToHashSet());
            Read("routes", sel.Routes, layout.Routes.Select(i => i.Id).ToHashSet());
            Read("roads", sel.Roads, layout.Roads.Select(i => i.Id).ToHashSet());
        }
        catch (Exception) { /* view not ready or bad answer: nothing selected */ }
        return sel;
    }

    /// <summary>Task id of a stage reference when it belongs to <paramref name="defId"/>.</summary>
    private static string? TaskOf(string? taskRef, string defId)
    {
        var p = (taskRef ?? "").Split('|');
        return p.Length >= 2 && p[0] == defId && p[1].Length > 0 ? p[1] : null;
    }

    /// <summary>"site:" keys of the equipment whose stages refer to each task of one schedule.</summary>
    public static Dictionary<string, HashSet<string>> KeysByTask(string? defId)
    {
        var map = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        if (string.IsNullOrEmpty(defId)) return map;
        try
        {
            foreach (var item in SiteLayoutService.Instance.Doc.Items)
                foreach (var st in item.Stages ?? new List<SiteStage>())
                    if (TaskOf(st.TaskRef, defId) is { } task)
                    {
                        if (!map.TryGetValue(task, out var set)) map[task] = set = new HashSet<string>(StringComparer.Ordinal);
                        set.Add(ItemPrefix + item.Id);
                    }
        }
        catch (Exception) { /* no layout: nothing linked */ }
        return map;
    }

    public sealed record SyncItem(string Key, string? AddTaskId, IReadOnlyCollection<string>? RemoveTaskIds);

    /// <summary>
    /// Applies a batch of link changes in one layout commit: the stages referring to a task in
    /// RemoveTaskIds (other than AddTaskId) are dropped, and an item not yet linked to AddTaskId
    /// gets two stages: shown from the task's start, gone the day after its finish. Only "site:"
    /// keys carry stages. Returns the items changed (0 and no error = nothing to do).
    /// </summary>
    public static (int count, string? error) SyncLinks(string? defId, GanttProject project, IReadOnlyList<SyncItem> plan)
    {
        if (plan is null || plan.Count == 0 || string.IsNullOrEmpty(defId)) return (0, null);
        var svc = SiteLayoutService.Instance;
        var doc = svc.Doc.Clone();
        var tasks = project?.Tasks.Where(t => !string.IsNullOrEmpty(t.Id)).GroupBy(t => t.Id)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal) ?? new();
        int n = 0;
        foreach (var it in plan)
        {
            if (it?.Key is not { } key || !key.StartsWith(ItemPrefix, StringComparison.Ordinal)) continue;
            var item = doc.Items.FirstOrDefault(i => i.Id == key[ItemPrefix.Length..]);
            if (item == null) continue;
            var stages = item.Stages ??= new List<SiteStage>();
            var gone = it.RemoveTaskIds ?? Array.Empty<string>();
            bool hit = stages.RemoveAll(s => TaskOf(s.TaskRef, defId) is { } t && t != it.AddTaskId && gone.Contains(t)) > 0;
            if (!string.IsNullOrEmpty(it.AddTaskId) && tasks.TryGetValue(it.AddTaskId, out var task)
                && !stages.Any(s => TaskOf(s.TaskRef, defId) == it.AddTaskId))
            {
                stages.Add(new SiteStage { DateValue = task.Start.Date, Show = true, TaskName = task.Name,
                                           TaskRef = TerrainTasks.MakeRef(defId, task.Id, "start") });
                stages.Add(new SiteStage { DateValue = task.Finish.Date.AddDays(1), Show = false, TaskName = task.Name,
                                           TaskRef = TerrainTasks.MakeRef(defId, task.Id, "after") });
                hit = true;
            }
            if (hit) n++;
        }
        if (n == 0) return (0, null);
        return svc.CommitEdit(doc)
            ? (n, null)
            : (0, "Không ghi được mặt bằng công trường: đóng cửa sổ bố trí công trường (hoặc mở dự án) rồi đồng bộ lại.");
    }

    /// <summary>Pushes the layout to the viewer again after links changed.</summary>
    public static void RefreshSoon() => SiteLayoutService.Instance.Kick();
}
