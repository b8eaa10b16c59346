using GalvoFen.Models;

namespace GalvoFen.Services;

/// <summary>Which estimate item changed its task link, and from which task to which.</summary>
public sealed class LinkChangedEventArgs : EventArgs
{
    public LinkChangedEventArgs(string itemId, string? oldTaskId, string? newTaskId)
    { ItemId = itemId; OldTaskId = oldTaskId; NewTaskId = newTaskId; }
    public string ItemId { get; }
    public string? OldTaskId { get; }
    public string? NewTaskId { get; }
}

/// <summary>
/// Meeting point of the 5D parts: the estimate open in the Estimate tab and the schedule open in
/// the TimeLiner, the item ↔ task links between them, and the cost-recomputed signal that the
/// S-curve, histogram and phase views listen to.
/// </summary>
public sealed class Bim5dIntegrationHub
{
    public static Bim5dIntegrationHub Instance { get; } = new();
    private Bim5dIntegrationHub() { }

    public EstimateProject? ActiveEstimateProject { get; private set; }
    public GanttProject? ActiveGanttProject { get; private set; }

    public event EventHandler<GanttProject>? GanttProjectChanged;
    public event EventHandler<EstimateProject>? EstimateProjectChanged;
    public event EventHandler<LinkChangedEventArgs>? LinkChanged;
    public event EventHandler? CostsRecomputed;

    /// <summary>Both projects are open and the estimate has an active version.</summary>
    public bool IsReadyForLink => ActiveGanttProject != null && ActiveEstimateProject?.ActiveVersion != null;

    public void SetGanttProject(GanttProject? project)
    {
        if (ReferenceEquals(ActiveGanttProject, project)) return;
        ActiveGanttProject = project;
        GanttProjectChanged?.Invoke(this, project!);
    }

    public void SetEstimateProject(EstimateProject? project)
    {
        if (ReferenceEquals(ActiveEstimateProject, project)) return;
        ActiveEstimateProject = project;
        EstimateProjectChanged?.Invoke(this, project!);
    }

    public void NotifyCostsRecomputed() => CostsRecomputed?.Invoke(this, EventArgs.Empty);

    /// <summary>The open schedule, else the project's primary TimeLiner loaded from storage (and made active).</summary>
    public GanttProject? GetOrLoadGanttProject()
    {
        if (ActiveGanttProject != null) return ActiveGanttProject;
        var def = TimeLinerService.Instance.PrimaryDefinition;
        if (def == null) return null;
        var project = new GanttProject();
        if (!TimeLinerService.Instance.TryLoadProject(def.Id, project)) return null;
        SetGanttProject(project);
        return project;
    }

    /// <summary>Links an item of the active estimate version to a task of the active schedule.</summary>
    public bool LinkItemToTask(string itemId, string taskId)
    {
        var task = ActiveGanttProject?.Tasks.FirstOrDefault(t => t.Id == taskId);
        return task != null && SetLink(itemId, task);
    }

    public bool UnlinkItem(string itemId) => SetLink(itemId, null);

    private bool SetLink(string itemId, GanttTask? task)
    {
        var item = ActiveEstimateProject?.ActiveVersion?.Items.FirstOrDefault(i => i.Id == itemId);
        if (item == null) return false;
        var old = item.LinkedTaskId;
        if (old == task?.Id) return true;
        item.LinkedTaskId = task?.Id;
        foreach (var t in ActiveGanttProject?.Tasks ?? Enumerable.Empty<GanttTask>())
            t.LinkedEstimateItemIds.Remove(itemId);
        if (task != null && !task.LinkedEstimateItemIds.Contains(itemId)) task.LinkedEstimateItemIds.Add(itemId);
        ProjectContext.Current?.MarkDirty();
        LinkChanged?.Invoke(this, new LinkChangedEventArgs(itemId, old, task?.Id));
        return true;
    }

    /// <summary>Plain-text state of the hub, shown when linking is not possible yet.</summary>
    public string GetReadinessReport()
    {
        var g = ActiveGanttProject;
        var v = ActiveEstimateProject?.ActiveVersion;
        var linked = v?.Items.Count(i => !string.IsNullOrEmpty(i.LinkedTaskId)) ?? 0;
        return (g == null ? "✗ Tiến độ: chưa mở" : $"✓ Tiến độ: {g.Tasks.Count} công tác") + "\n"
             + (ActiveEstimateProject == null ? "✗ Dự toán: chưa mở"
                : v == null ? "✗ Dự toán: chưa có phiên bản" : $"✓ Dự toán: {v.Items.Count} dòng, {linked} dòng đã gắn công tác");
    }
}
