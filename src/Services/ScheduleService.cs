using System.Collections.ObjectModel;
using GalvoFen.Schedules;

namespace GalvoFen.Services;

/// <summary>
/// The quantity schedules of the open project, kept in memory as the browser lists them and
/// stored in data.db through Bim3dRepository. The list reloads when the project changes, not when a
/// save reopens its database, so open schedule tabs keep the instances they edit.
/// </summary>
public sealed class ScheduleService
{
    public static ScheduleService Instance { get; } = new();

    private readonly ObservableCollection<QuantityScheduleDefinition> _definitions = new();
    private ProjectContext? _loadedFor;
    private bool _loadedWithDb;

    private ScheduleService() { }

    private static EstimateDbContext? Db =>
        EstimateContext.Instance.IsInitialized ? EstimateContext.Instance.Db : null;

    /// <summary>The schedules of the current project (the same instances Get returns).</summary>
    public ObservableCollection<QuantityScheduleDefinition> Definitions
    {
        get
        {
            if (!ReferenceEquals(_loadedFor, ProjectContext.Current) || (!_loadedWithDb && Db != null)) Reload();
            return _definitions;
        }
    }

    /// <summary>Reads the schedules again from the project database.</summary>
    public void Reload()
    {
        var db = Db;
        _loadedFor = ProjectContext.Current;
        _loadedWithDb = db != null;
        _definitions.Clear();
        if (db == null) return;
        try
        {
            foreach (var d in new Bim3dRepository(db).LoadAllSchedules()) _definitions.Add(d);
            ScheduleOptsStore.Apply(db, _definitions);
        }
        catch (Exception ex) { App.WriteErrorLog("ScheduleService.Reload", ex); }
    }

    public QuantityScheduleDefinition? Get(string id) =>
        string.IsNullOrEmpty(id) ? null : Definitions.FirstOrDefault(d => d.Id == id);

    public void Add(QuantityScheduleDefinition def)
    {
        if (def == null) return;
        if (string.IsNullOrEmpty(def.Id)) def.Id = Guid.NewGuid().ToString();
        var list = Definitions;
        var i = IndexOf(def.Id);
        if (i >= 0) list[i] = def; else list.Add(def);
        Store(def);
    }

    /// <summary>Stores the definition, replacing the one with the same Id.</summary>
    public void Update(QuantityScheduleDefinition def) => Add(def);

    public void Remove(string id)
    {
        var i = IndexOf(id);
        if (i >= 0) _definitions.RemoveAt(i);
        var db = Db;
        if (db != null)
        {
            new Bim3dRepository(db).DeleteSchedule(id);
            ScheduleOptsStore.Delete(db, id);
        }
        ProjectContext.Current?.MarkDirty();
    }

    private int IndexOf(string id)
    {
        var list = Definitions;
        for (int i = 0; i < list.Count; i++) if (list[i].Id == id) return i;
        return -1;
    }

    private static void Store(QuantityScheduleDefinition def)
    {
        var db = Db;
        if (db == null) return;
        new Bim3dRepository(db).SaveSchedule(def);
        ScheduleOptsStore.Save(db, def);
        ProjectContext.Current?.MarkDirty();
    }
}
