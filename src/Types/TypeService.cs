/*
 * Keeps one in-memory table of type definitions for the open project and stores it as a single
 * JSON row. It also keeps that table consistent with the hosts held by each TypeHostStore. Every
 * public entry point first calls Ensure, which notices when the project's database instance has
 * changed and reloads sources and types. Type-table edits go through ApplyFamilyCore: it clones
 * the store document and the type list, validates, saves the types before committing the document,
 * rolls back on failure and pushes a TypeUndoCmd. Stores call AfterLoad, BeforeCommit and
 * AfterCommit around their own load and commit. _pending carries unsaved changes from the first
 * two into AfterCommit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using GalvoFen.Anim4D;
using GalvoFen.Marks;
using GalvoFen.Services;
using GalvoFen.Terrain;

namespace GalvoFen.Types;

/// <summary>
/// Model "loại" của cả Revit-clone. Xem spec/chi_tiet_chuc_nang/models_loai.md.
/// </summary>
public sealed class TypeService
{
    /// <summary>
    /// The SQL in EnsureTable, Load and Save spells this table name out literally, so a rename must
    /// change those strings as well.
    /// </summary>
    public const string Table = "b3d_Types";
    /// <summary>
    /// Id of the only row; the whole type table lives in its Json column.
    /// </summary>
    public const string MainId = "main";
    public const string UndoTag = "types";

    /// <summary>
    /// The constructor subscribes to TypeSources.FamiliesChanged once, for the lifetime of this
    /// singleton.
    /// </summary>
    public static TypeService Instance { get; } = new();

    /// <summary>
    /// Ensure compares this instance by reference to detect a project switch; null means no project
    /// is open, and most operations then return early.
    /// </summary>
    private EstimateDbContext _db;
    /// <summary>
    /// Set when host loads or commits changed _types without saving them; AfterCommit saves and
    /// clears it, and a project switch discards it.
    /// </summary>
    private bool _pending;
    /// <summary>
    /// True while TypeSources.OpenProject runs, so a FamiliesChanged raised during opening does not
    /// re-enter Ensure.
    /// </summary>
    private bool _opening;

    public event Action<TypeChange> Changed;

    public string LastNotice { get; private set; }

    /// <summary>
    /// Starts as Merge with no stored list, the same value Ensure builds when no project is open.
    /// </summary>
    private List<TypeDef> _types = TypeCore.Merge(null);
    /// <summary>
    /// Version of each type source when last seen; OnFamiliesChanged diffs against it to find the
    /// sources that moved.
    /// </summary>
    private Dictionary<TypeSource, int> _known = new();

    private TypeService()
    {
        TypeSources.FamiliesChanged += OnFamiliesChanged;
    }

    /// <summary>Theo dự án đang mở: đổi dự án thì mở lại nguồn host và nạp bảng loại của nó.</summary>
    private void Ensure()
    {
        EstimateDbContext db;
        // An exception while fetching the database is treated the same as no open project.
        try { db = AnimSceneStore.TryGetDb(); }
        catch { db = null; }
        // Same instance as last time means nothing to reload, which keeps the repeated calls from
        // every accessor cheap.
        if (ReferenceEquals(db, _db)) return;

        _db = db;
        _pending = false;
        _opening = true;
        // A failure while opening sources is swallowed, and types are still loaded from the
        // database.
        try { TypeSources.OpenProject(db); }
        catch (Exception) { }
        finally { _opening = false; }

        // Versions are captured after opening, so OnFamiliesChanged does not treat freshly opened
        // sources as changed.
        _known = Known();
        // Load returns null on any error, so an unreadable row gives the same table as a project
        // with no row.
        _types = TypeCore.Merge(db == null ? null : Load(db));
        Raise(TypeChange.Load);
    }

    private static Dictionary<TypeSource, int> Known()
        => TypeSources.All.ToDictionary(s => s, TypeSources.VersionOf);

    private void OnFamiliesChanged()
    {
        // Events raised by OpenProject inside Ensure are ignored here; Ensure itself refreshes
        // _known and _types afterwards.
        if (_opening) return;
        Ensure();

        // A source counts as touched if it is new or its version differs; for example, one
        // recorded at 3 that now reports 4.
        var touched = TypeSources.All
            .Where(s => !_known.TryGetValue(s, out var v) || v != TypeSources.VersionOf(s))
            .ToList();
        _known = Known();
        _types = TypeCore.Merge(_types);

        // Host fixes are made on each touched source's current document and are not committed
        // here. Only _pending is set, so the next AfterCommit saves the table.
        if (_db != null && touched.Count > 0)
        {
            var lost = new List<ITypeHost>();
            var dirty = false;
            foreach (var src in touched)
            {
                object doc;
                // A store whose Current throws is skipped rather than stopping the other sources.
                try { doc = src.Store?.Current; }
                catch (Exception) { continue; }
                if (doc == null) continue;

                var hosts = src.Hosts(doc).ToList();
                if (src.CreatesTypes && src.EnsureTypes(hosts, _types, lost)) dirty = true;
                if (TypeCore.Reconcile(hosts, _types, Prefer, lost).Count > 0) dirty = true;
                if (AutoMark(hosts, _types)) dirty = true;
            }
            if (dirty) _pending = true;
            ReportLost(lost);
        }
        Raise(TypeChange.Load);
    }

    private void ReportLost(IReadOnlyList<ITypeHost> lost)
    {
        // Lost hosts are counted per source's use word, with a fixed fallback word for hosts that
        // have no source. The message goes both to LastNotice and to the undo service's report.
        if (lost.Count == 0) return;
        var uses = TypeUses.Of(lost
            .GroupBy(h => TypeSources.Of(h)?.UseWord(h) ?? "đối tượng")
            .Select(g => (g.Key, g.Count())));
        var msg = "Đã gán loại mặc định cho " + uses.Text + " (mã loại hỏng hoặc thiếu).";
        LastNotice = msg;
        Bim3dUndoService.Report(msg);
    }

    private void Raise(TypeChange change)
    {
        // Listener exceptions are swallowed so a failing view cannot abort an edit. By normal
        // multicast rules, handlers after the one that threw are not called.
        try { Changed?.Invoke(change); }
        catch (Exception) { }
    }

    public void NotifyHosts() => Raise(TypeChange.Hosts);

    public bool HasProject
    {
        get
        {
            // Reading this property can trigger a full project reload through Ensure.
            Ensure();
            return _db != null;
        }
    }

    public IReadOnlyList<TypeDef> All
    {
        get
        {
            Ensure();
            // Returns the service's own list, not a copy.
            return _types;
        }
    }

    public List<TypeDef> Of(string family)
    {
        Ensure();
        return TypeCore.Sorted(_types, family);
    }

    public TypeDef Get(string id)
    {
        // An empty id returns null before Ensure runs, so it never triggers a reload.
        if (string.IsNullOrEmpty(id)) return null;
        Ensure();
        // Linear scan; the first type with the id wins.
        return _types.FirstOrDefault(t => t.Id == id);
    }

    public TypeUses Uses(string typeId)
        => TypeCore.Uses(TypeSources.Stores.SelectMany(s => TypeSources.HostsIn(s, s.Current)), typeId);

    /// <summary>
    /// Null when the host belongs to no known source.
    /// </summary>
    private static string Prefer(ITypeHost h, FamilyDef f) => TypeSources.Of(h)?.PreferType(h, f);

    private static TypeHostStore StoreOf(FamilyDef f) => TypeSources.StoreOf(f.Id);

    /// <summary>
    /// For each source in the store that creates types, EnsureTypes runs first, then Reconcile and
    /// AutoMark run over all of the store's hosts. Returns true if any step reports a change. A
    /// null doc skips EnsureTypes but still reconciles.
    /// </summary>
    private bool Gather(TypeHostStore store, object doc, ICollection<ITypeHost> lost = null)
    {
        var dirty = false;
        if (doc != null)
        {
            foreach (var src in TypeSources.In(store))
                if (src.CreatesTypes && src.EnsureTypes(src.Hosts(doc).ToList(), _types, lost)) dirty = true;
        }
        if (TypeCore.Reconcile(TypeSources.HostsIn(store, doc), _types, Prefer, lost).Count > 0) dirty = true;
        if (AutoMark(TypeSources.HostsIn(store, doc), _types)) dirty = true;
        return dirty;
    }

    /// <summary>
    /// Lost hosts are reported even when nothing else changed. On a change, saving is deferred to
    /// AfterCommit, and the Edit event is handed to the store to raise once it has finished
    /// loading.
    /// </summary>
    public void AfterLoad(TypeHostStore store, object doc)
    {
        Ensure();
        if (_db == null) return;
        var lost = new List<ITypeHost>();
        var dirty = Gather(store, doc, lost);
        ReportLost(lost);
        if (!dirty) return;
        _pending = true;
        store.NotifyLoaded(() => Raise(TypeChange.Edit));
    }

    /// <summary>
    /// Lost hosts are not reported on commit because no list is passed.
    /// </summary>
    public void BeforeCommit(TypeHostStore store, object doc)
    {
        Ensure();
        if (_db == null) return;
        if (Gather(store, doc)) _pending = true;
    }

    public void AfterCommit()
    {
        // Nothing is saved without a project or without pending changes from AfterLoad or
        // BeforeCommit.
        if (_db == null || !_pending) return;
        try
        {
            Save(_db, _types);
            _pending = false;
        }
        catch (Exception) { return; }
        Raise(TypeChange.Edit);
    }

    /// <summary>
    /// The terrain and site wrappers route their own document types into the generic hooks with the
    /// matching singleton store.
    /// </summary>
    internal void AfterTerrainLoad(TerrainDoc doc) => AfterLoad(TerrainHostStore.Instance, doc);

    internal void BeforeTerrainCommit(TerrainDoc doc) => BeforeCommit(TerrainHostStore.Instance, doc);

    internal void AfterTerrainCommit() => AfterCommit();

    internal void AfterSiteLoad(SiteLayoutDoc doc) => AfterLoad(SiteHostStore.Instance, doc);

    internal void BeforeSiteCommit(SiteLayoutDoc doc) => BeforeCommit(SiteHostStore.Instance, doc);

    internal void AfterSiteCommit() => AfterCommit();

    /// <summary>Chuỗi JSON báo cáo kèm tóm tắt loại của tài liệu; lỗi thì trả nguyên chuỗi cũ.</summary>
    public string WithTypes(string json, TerrainDoc doc)
    {
        try
        {
            Ensure();
            return TypeCore.WithTypes(json, TypeCore.Brief(doc, _types));
        }
        catch (Exception) { return json; }
    }

    /// <summary>Ghi đè bảng loại của một Family (§5.4, §5.7).</summary>
    public string ApplyFamily(string family, IReadOnlyList<TypeDef> work, string label = null)
        => ApplyFamilyCore(family, work, label, null);

    /// <summary>
    /// Resolves the family and its store, then edits a clone of the store document so that a failed
    /// check or commit leaves Current untouched. pre may change hosts in that clone before
    /// validation. Returns null on success or when nothing changed; otherwise it returns a message.
    /// </summary>
    private string ApplyFamilyCore(string family, IReadOnlyList<TypeDef> work, string label,
        Func<FamilyDef, IReadOnlyList<ITypeHost>, List<string>> pre)
    {
        Ensure();
        if (_db == null) return "Chưa mở dự án.";
        var f = TypeFamilies.Get(family);
        var store = f == null ? null : StoreOf(f);
        if (f == null || store == null) return "Không có Family này.";

        var doc = store.CloneForEdit();
        var hosts = TypeSources.HostsIn(store, doc).ToList();
        var oldTypes = _types;
        var viewBefore = store.ViewBrief(doc, oldTypes);
        var hostsBefore = new Dictionary<string, HostTypeState>(StringComparer.Ordinal);
        // TryAdd keeps the first state if two hosts share an id.
        foreach (var host in hosts) hostsBefore.TryAdd(host.Id, TypeCore.StateOf(host));

        // pre runs before CheckFamily, so validation sees the hosts as pre left them. If the check
        // fails, those changes stay in the discarded clone.
        var preChanged = pre?.Invoke(f, hosts) ?? new List<string>();
        var err = TypeCore.CheckFamily(f, _types, work, hosts);
        if (err != null) return err;

        var snapBefore = Snapshot(oldTypes);
        // Edits go to per-item clones, so oldTypes stays intact for the undo snapshot and for
        // rollback.
        var next = oldTypes.Select(t => t.Clone()).ToList();
        var changedIds = TypeCore.ApplyFamily(f, next, work, hosts, out var rebuild);
        var extra = TypeSources.OfFamily(f.Id)?.AfterTypesEdit(f, oldTypes, next, hosts);
        if (extra != null)
        {
            // Host ids reported by the source or by pre are merged without duplicates; any id here
            // forces a document commit.
            foreach (var id in extra)
                if (!changedIds.Contains(id)) changedIds.Add(id);
        }
        AutoMark(hosts, next);
        foreach (var id in preChanged)
            if (!changedIds.Contains(id)) changedIds.Add(id);

        var snapAfter = Snapshot(next);
        // Identical JSON and no host change means a true no-op: nothing is saved and no undo entry
        // is pushed.
        if (snapAfter == snapBefore && changedIds.Count == 0) return null;
        label ??= Label(f, oldTypes, next);

        // Types are saved before the document commits; a save failure restores the in-memory list
        // and leaves the document uncommitted.
        _types = next;
        try
        {
            Save(_db, _types);
            _pending = false;
        }
        catch (Exception ex)
        {
            _types = oldTypes;
            return "Không ghi được loại vào dự án: " + ex.Message;
        }

        if (changedIds.Count > 0)
        {
            // If the commit fails after the save succeeded, the old table is written back, with
            // errors ignored. Edit is raised so views show the reverted table.
            if (!store.Commit(doc, out var cErr))
            {
                _types = oldTypes;
                try { Save(_db, _types); }
                catch (Exception) { }
                Raise(TypeChange.Edit);
                return cErr ?? store.CommitFailText;
            }
        }
        else if (rebuild.Count > 0) store.Rebuild(rebuild);
        else if (store.KickOnTypeEdit(viewBefore, store.ViewBrief(doc, _types))) store.Kick();

        // Before states exist only for hosts present at the start; after states are read from the
        // committed Current, so ids not found there are dropped.
        var statesBefore = changedIds.Where(hostsBefore.ContainsKey).Select(id => hostsBefore[id]).ToList();
        var statesAfter = new List<HostTypeState>();
        var cur = store.Current;
        foreach (var id in changedIds)
        {
            var found = TypeSources.FindIn(store, cur, id);
            if (found != null) statesAfter.Add(TypeCore.StateOf(found));
        }
        Push(new TypeUndoCmd(label, snapBefore, snapAfter, statesBefore, statesAfter));
        Raise(TypeChange.Edit);
        // Hosts is raised in addition to Edit when pre retargeted hosts.
        if (preChanged.Count > 0) Raise(TypeChange.Hosts);
        return null;
    }

    private bool AutoMark(IEnumerable<ITypeHost> hosts, List<TypeDef> types)
    {
        var marks = MarkService.Instance;
        // Before migration, a filter restricts filling to terrain families and those with a
        // non-empty prefix; after migration all families are eligible. Reserved numbers are always
        // excluded.
        return TypeMarkAuto.Fill(hosts, types, marks.ReservedNumbers(),
            marks.Migrated ? null : new Func<string, bool>(f => MarkZones.IsTerrain(f) || TypeMarkAuto.PrefixOf(f).Length > 0));
    }

    private static List<ITypeHost> AllHosts()
        => TypeSources.Stores.SelectMany(s => TypeSources.HostsIn(s, s.Current)).ToList();

    /// <summary>Đánh lại Type Mark của mọi loại theo khu. Một đơn vị Undo.</summary>
    public string RenumberAll(out int changed, string label = null)
    {
        changed = 0;
        Ensure();
        if (_db == null) return "Chưa mở dự án.";
        var marks = MarkService.Instance;
        if (!marks.Migrated) return "Dự án đang chuyển Type Mark sang bảng loại, thử lại sau giây lát.";

        var stores = TypeSources.Stores;
        var old = _types;
        var snapBefore = Snapshot(old);
        var next = old.Select(t => t.Clone()).ToList();
        changed = TypeMarkAuto.Renumber(AllHosts(), next, marks.ReservedNumbers());
        var snapAfter = Snapshot(next);
        if (snapAfter == snapBefore)
        {
            changed = 0;
            return null;
        }

        // Briefs are taken under the old table before the swap; afterwards, each store whose brief
        // differs under the new table is kicked.
        var briefs = stores.Select(s => s.CurrentBrief(old)).ToList();
        _types = next;
        try
        {
            Save(_db, _types);
            _pending = false;
        }
        catch (Exception ex)
        {
            _types = old;
            // changed is reset to 0 when nothing changed or the save fails, so callers can trust
            // it as the count actually applied.
            changed = 0;
            return "Không ghi được loại vào dự án: " + ex.Message;
        }

        for (var i = 0; i < stores.Count; i++)
            if (stores[i].CurrentBrief(_types) != briefs[i]) stores[i].Kick();

        Push(new TypeUndoCmd(label ?? "Đánh lại Type Mark theo khu", snapBefore, snapAfter,
            new List<HostTypeState>(), new List<HostTypeState>()));
        Raise(TypeChange.Edit);
        return null;
    }

    /// <summary>Chuyển Type Mark cũ vào bảng loại (một lần cho mỗi dự án). Trả số loại đã nhận số.</summary>
    public int MigrateTypeMarks(IReadOnlyDictionary<string, string> marks, IReadOnlyDictionary<string, string> keep,
        out string notice, int conflicts = 0)
    {
        notice = "";
        Ensure();
        var markService = MarkService.Instance;
        if (_db == null || markService.Migrated) return 0;

        var next = _types.Select(t => t.Clone()).ToList();
        var moved = 0;
        foreach (var kv in marks)
        {
            var mark = (kv.Value ?? "").Trim();
            if (mark.Length == 0) continue;
            var t = next.FirstOrDefault(x => x.Id == kv.Key);
            if (t != null && string.IsNullOrWhiteSpace(t.TypeMark))
            {
                t.TypeMark = mark;
                moved++;
            }
        }

        var old = _types;
        var stores = TypeSources.Stores;
        var briefs = stores.Select(s => s.CurrentBrief(old)).ToList();
        // Migrated marks are saved before CompleteMigration is asked. If it declines, the table
        // stays saved but no auto-fill, kick or notice happens, and a later call may run again.
        _types = next;
        try
        {
            Save(_db, _types);
            _pending = false;
        }
        catch (Exception)
        {
            _types = old;
            return 0;
        }

        var keepMap = keep == null ? null : new Dictionary<string, string>(keep, StringComparer.Ordinal);
        if (!markService.CompleteMigration(keepMap))
        {
            Raise(TypeChange.Edit);
            return moved;
        }

        // Auto-fill runs only after migration completes; a failed save here is ignored.
        if (AutoMark(AllHosts(), _types))
        {
            try { Save(_db, _types); }
            catch (Exception) { }
        }

        for (var i = 0; i < stores.Count; i++)
            if (stores[i].CurrentBrief(_types) != briefs[i]) stores[i].Kick();

        // Duplicate marks are counted only for the notice, and the notice is built only when at
        // least one mark moved.
        var dups = TypeMarkAuto.Duplicates(_types);
        if (moved > 0)
        {
            notice = "Đã chuyển Type Mark của " + moved.ToString(CultureInfo.InvariantCulture) + " loại vào bảng loại."
                + (conflicts > 0
                    ? " " + conflicts.ToString(CultureInfo.InvariantCulture) + " loại có đối tượng đang mang số khác nhau (vd đường cùng loại, khác bề rộng), nay dùng chung 1 số của loại; muốn số riêng thì nhân bản loại."
                    : "")
                + (dups.Count > 0
                    ? " " + dups.Count.ToString(CultureInfo.InvariantCulture) + " số đang trùng giữa các loại (loại thêm của cùng gói thư viện dùng chung số của gói), nên đổi để bảng thống kê không gộp nhầm."
                    : "");
            LastNotice = notice;
            Bim3dUndoService.Report(notice);
        }
        Raise(TypeChange.Edit);
        return moved;
    }

    /// <summary>
    /// Collects types in the family that were added, had their name, note or values changed, or
    /// were removed. Exactly one such type gives a label naming it; otherwise the family name is
    /// used. A change to TypeMark alone is not counted.
    /// </summary>
    private static string Label(FamilyDef f, IReadOnlyList<TypeDef> old, IReadOnlyList<TypeDef> next)
    {
        var before = old.Where(t => t.Family == f.Id).ToDictionary(t => t.Id, StringComparer.Ordinal);
        var after = next.Where(t => t.Family == f.Id).ToList();
        var names = new List<string>();
        foreach (var t in after)
        {
            if (!before.TryGetValue(t.Id, out var prev) || prev.Name != t.Name || prev.Note != t.Note
                || !f.SameValues(prev.Values, t.Values))
                names.Add(t.Name);
        }
        foreach (var gone in before.Values)
            if (after.All(x => x.Id != gone.Id)) names.Add(gone.Name);

        return names.Count == 1 ? "Sửa loại \"" + names[0] + "\"" : "Sửa loại " + f.Name;
    }

    /// <summary>
    /// Đổi tên loại. Đổi tên không chạm host, host giữ typeId (§5.4); vẫn là một đơn vị Undo.
    /// </summary>
    public string Rename(string typeId, string name)
    {
        var t = Get(typeId);
        if (t == null) return "Không tìm thấy loại.";
        name = (name ?? "").Trim();
        if (name.Length == 0) return "Nhập tên loại.";
        // An unchanged name returns null without creating an undo entry.
        if (name == t.Name) return null;

        // The whole family is resubmitted with one name changed, because ApplyFamily replaces the
        // family's table as a unit.
        var work = Of(t.Family).Select(x => x.Clone()).ToList();
        work.First(x => x.Id == typeId).Name = name;
        return ApplyFamily(t.Family, work, label: "Đổi tên loại \"" + t.Name + "\" thành \"" + name + "\"");
    }

    /// <summary>Nhân bản một loại thành loại mới (§5.4). Loại con luôn là loại người dùng, id mới.</summary>
    public string Duplicate(string typeId, string name, out string newId)
    {
        newId = null;
        var t = Get(typeId);
        if (t == null) return "Không tìm thấy loại.";
        name = (name ?? "").Trim();
        if (name.Length == 0) return "Nhập tên loại.";

        var work = Of(t.Family).Select(x => x.Clone()).ToList();
        var dup = t.Clone();
        dup.Id = TypeCore.NewUserId();
        dup.Name = name;
        dup.IsSystem = false;
        dup.IsEdited = false;
        dup.Src = null;
        // The copy gets a fresh user id and has IsSystem, IsEdited and Src cleared before it is
        // appended to the family.
        work.Add(dup);

        var err = ApplyFamily(t.Family, work, label: "Nhân bản loại \"" + t.Name + "\" thành \"" + name + "\"");
        // newId is set only when ApplyFamily succeeds.
        if (err == null) newId = dup.Id;
        return err;
    }

    /// <summary>Xoá một loại (§5.4).</summary>
    public string Delete(string typeId)
    {
        var t = Get(typeId);
        if (t == null) return "Không tìm thấy loại.";
        // Only the type's removal is submitted; whether it is allowed and what happens to its
        // hosts is decided inside ApplyFamily.
        var work = Of(t.Family).Where(x => x.Id != typeId).Select(x => x.Clone()).ToList();
        return ApplyFamily(t.Family, work, label: "Xoá loại \"" + t.Name + "\"");
    }

    /// <summary>Xoá một loại, host đang giữ nó đổi sang loại thay thế (§5.4). Một đơn vị Undo.</summary>
    public string DeleteReplace(string typeId, string replaceId)
    {
        var t = Get(typeId);
        var r = Get(replaceId);
        if (t == null || r == null) return "Không tìm thấy loại.";
        if (t.Family != r.Family || t.Id == r.Id) return "Loại thay thế phải là loại khác cùng Family.";
        if (t.IsSystem) return "Loại có sẵn \"" + t.Name + "\" không xoá được.";

        var work = Of(t.Family).Where(x => x.Id != typeId).Select(x => x.Clone()).ToList();
        // pre moves every active host of the deleted type onto the replacement, applying values
        // before setting the id. Their ids then force a commit and appear in the undo entry.
        return ApplyFamilyCore(t.Family, work, label: "Xoá loại \"" + t.Name + "\" (đổi sang \"" + r.Name + "\")",
            pre: (f, hosts) =>
            {
                var changed = new List<string>();
                foreach (var h in hosts)
                {
                    if (!TypeCore.IsActive(h, f.Id) || TypeCore.GetTypeId(h, f.Id) != typeId) continue;
                    TypeCore.ApplyTo(h, f, r);
                    TypeCore.SetTypeId(h, f.Id, r.Id);
                    changed.Add(h.Id);
                }
                return changed;
            });
    }

    /// <summary>Gán một loại cho các host nói trên (§5.4). Một đơn vị Undo cho cả đám.</summary>
    public string Assign(string family, IReadOnlyCollection<string> hostIds, string typeId)
    {
        Ensure();
        if (_db == null) return "Chưa mở dự án.";
        var f = TypeFamilies.Get(family);
        var t = Get(typeId);
        var store = f == null ? null : TypeSources.StoreOf(f.Id);
        if (f == null || t == null || t.Family != family || store == null) return "Không tìm thấy loại.";

        var work = store.CloneForEdit();
        var before = new List<HostTypeState>();
        var changed = new List<ITypeHost>();
        foreach (var id in hostIds.Distinct(StringComparer.Ordinal))
        {
            var h = TypeSources.FindIn(store, work, id);
            if (h == null || !TypeCore.IsActive(h, family)) continue;
            // Đúng loại là bỏ qua, trả Ok mà tài liệu không đổi (§5.4).
            if (TypeCore.GetTypeId(h, family) == t.Id && TypeCore.Matches(h, f, t)) continue;
            before.Add(TypeCore.StateOf(h));
            TypeCore.ApplyTo(h, f, t);
            TypeCore.SetTypeId(h, family, t.Id);
            changed.Add(h);
        }

        // Nothing to change returns success with no commit and no undo entry.
        if (before.Count == 0) return null;

        // A failed commit returns before any undo entry is pushed.
        if (!store.Commit(work, out var wErr)) return wErr ?? store.CommitFailText;

        var after = new List<HostTypeState>();
        var cur = store.Current;
        foreach (var b in before)
        {
            var h = TypeSources.FindIn(store, cur, b.Id);
            if (h != null) after.Add(TypeCore.StateOf(h));
        }
        RecordHosts("Gán loại \"" + t.Name + "\" cho " + TypeCore.WhoText(changed), before, after);

        Raise(TypeChange.Hosts);
        return null;
    }

    /// <summary>Ghi một lệnh Undo cho đổi loại. Gọi NGAY SAU KHI đổi xong.</summary>
    public void RecordHosts(string label, IReadOnlyList<HostTypeState> before, IReadOnlyList<HostTypeState> after)
    {
        // Null type snapshots mark a host-only undo entry.
        if (before.Count == 0 && after.Count == 0) return;
        Push(new TypeUndoCmd(label, null, null, before.ToList(), after.ToList()));
    }

    private static void Push(TypeUndoCmd c)
    {
        try
        {
            var svc = Bim3dUndoService.Instance;
            // Skipped while the undo service is applying, so replaying an undo does not push a new
            // entry; errors are swallowed.
            if (!svc.IsApplying) svc.Push(c);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Trả lại trạng thái của một số host. store là bản chụp bảng loại cần khôi phục; null là chỉ
    /// trả host. Thử từng store, store nào thấy host thì áp vào đó, xong commit từng cái.
    /// </summary>
    internal void ApplySnapshot(string store, IReadOnlyList<HostTypeState> hosts)
    {
        // Unlike the other entry points, this one throws on failure.
        Ensure();
        if (_db == null) throw new InvalidOperationException("Chưa mở dự án.");

        var stores = TypeSources.Stores;
        var works = new object[stores.Count];
        var applied = new int[stores.Count];
        var left = hosts.ToList();
        // Each state goes to the first store whose cloned document contains the host. For example,
        // with h2 in store 0 and h1 in store 1, store 0 takes h2 and store 1 takes h1. The loop
        // stops once all states are placed, leaving later works entries null; those have zero
        // applied and are never committed.
        for (var i = 0; i < stores.Count && left.Count > 0; i++)
        {
            var doc = works[i] = stores[i].CloneForEdit();
            var rest = new List<HostTypeState>();
            foreach (var hs in left)
            {
                var h = TypeSources.FindIn(stores[i], doc, hs.Id);
                if (h == null) { rest.Add(hs); continue; }
                TypeCore.Restore(h, hs);
                applied[i]++;
            }
            left = rest;
        }
        // Hosts found in no store are dropped silently unless nothing matched and there is no type
        // snapshot to restore.
        if (store == null && applied.Sum() == 0) throw new InvalidOperationException("Đối tượng không còn trong dự án.");

        if (store != null)
        {
            var briefOld = stores.Select(s => s.CurrentBrief(_types)).ToList();
            var typesOld = _types;
            // The type snapshot is saved before any store commits, so a later commit failure
            // leaves the restored table in place.
            _types = TypeCore.Merge(TypeStore.Parse(store)?.Types);
            Save(_db, _types);
            _pending = false;
            for (var i = 0; i < stores.Count; i++)
            {
                // Stores that received host states are committed below. The others are rebuilt if
                // they hold ids only and ids need rebuilding; otherwise they are kicked if their
                // brief changed.
                if (applied[i] != 0) continue;
                var ids = HasIdOnly(stores[i])
                    ? TypeCore.RebuildIds(TypeSources.HostsIn(stores[i], stores[i].Current), typesOld, _types)
                    : null;
                if (ids is { Count: > 0 }) stores[i].Rebuild(ids);
                else if (stores[i].CurrentBrief(_types) != briefOld[i]) stores[i].Kick();
            }
        }
        // The first failing commit throws, and later stores are not committed.
        for (var i = 0; i < stores.Count; i++)
            if (applied[i] > 0 && !stores[i].Commit(works[i], out var sErr))
                throw new InvalidOperationException(sErr ?? stores[i].CommitFailText);

        Raise(TypeChange.Undo);
    }

    private static bool HasIdOnly(TypeHostStore store)
        => TypeSources.In(store).Any(s => s.Holding == TypeHolding.IdOnly);

    /// <summary>Đặt Type Mark của một loại; chuỗi trống là bỏ số.</summary>
    public string SetTypeMark(string typeId, string mark)
    {
        var t = Get(typeId);
        if (t == null) return "Không thấy loại này trong dự án.";
        // Whitespace-only clears the mark; null and empty count as equal for the no-op check.
        var value = string.IsNullOrWhiteSpace(mark) ? null : mark.Trim();
        if ((t.TypeMark ?? "") == (value ?? "")) return null;

        var work = Of(t.Family).Select(x => x.Clone()).ToList();
        var target = work.FirstOrDefault(x => x.Id == typeId);
        if (target == null) return "Không thấy loại này trong dự án.";
        target.TypeMark = value;
        return ApplyFamily(t.Family, work, label: "Sửa Type Mark loại \"" + t.Name + "\"");
    }

    /// <summary>Chép tài liệu loại hiện tại để đưa vào Undo. Uỷ thác cho đường lưu, một nguồn sự thật.</summary>
    internal string SnapshotNow()
    {
        Ensure();
        return Snapshot(_types);
    }

    /// <summary>
    /// Thay bảng loại của mọi Family tên trong <paramref name="families"/> bằng
    /// <paramref name="types"/>, khôi phục Undo/Redo của cả bảng (§7.5).
    /// </summary>
    internal string ReplaceFamilyTypes(IReadOnlyCollection<string> families, IEnumerable<TypeDef> types)
    {
        // Drops every type in the named families, adds the given ones and merges. Nothing is
        // pushed to undo. Stores holding ids only then rebuild the hosts whose ids need rebuilding
        // after the swap.
        Ensure();
        if (_db == null) return "Chưa mở dự án.";
        var fams = new HashSet<string>(families, StringComparer.Ordinal);
        var oldTypes = _types;
        var merged = TypeCore.Merge(_types.Where(t => !fams.Contains(t.Family)).Concat(types));
        _types = merged;
        try { Save(_db, _types); _pending = false; }
        catch (Exception ex) { _types = oldTypes; return "Không ghi được loại vào dự án: " + ex.Message; }

        foreach (var store in TypeSources.Stores)
        {
            if (!HasIdOnly(store)) continue;
            var bad = TypeCore.RebuildIds(TypeSources.HostsIn(store, store.Current), oldTypes, merged);
            if (bad.Count > 0) store.Rebuild(bad);
        }
        Raise(TypeChange.Edit);
        return null;
    }

    /// <summary>Biểu diễn bền của bảng loại (b3d_Types.Json cũng đúng dạng này, models_loai.md §13.2).</summary>
    private static string Snapshot(IReadOnlyList<TypeDef> types)
        => new TypeStore { Types = types.ToList() }.ToJson();

    private static void EnsureTable(EstimateDbContext db)
    {
        // Runs before every Load and Save, so a project without the table gains it on first
        // access.
        db.Database.ExecuteSqlRaw(@"
                CREATE TABLE IF NOT EXISTS b3d_Types (
                    Id         TEXT NOT NULL PRIMARY KEY,
                    Json       TEXT NOT NULL DEFAULT '',
                    UpdatedAt  TEXT NOT NULL DEFAULT ''
                );");
    }

    private static List<TypeDef> Load(EstimateDbContext db)
    {
        try
        {
            EnsureTable(db);
            // A missing row yields null raw, which is then treated as no stored types.
            var raw = db.Database
                .SqlQueryRaw<string>("SELECT Json AS Value FROM b3d_Types WHERE Id = {0}", MainId)
                .AsEnumerable()
                .FirstOrDefault();
            return TypeStore.Parse(raw)?.Types;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Upserts the single row with a local timestamp. SQL errors propagate so that callers can roll
    /// back _types, while a failure to mark the project dirty is ignored.
    /// </summary>
    private static void Save(EstimateDbContext db, IReadOnlyList<TypeDef> types)
    {
        EnsureTable(db);
        var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        db.Database.ExecuteSqlRaw(
            "INSERT INTO b3d_Types (Id, Json, UpdatedAt) VALUES ({0}, {1}, {2}) ON CONFLICT(Id) DO UPDATE SET Json = excluded.Json, UpdatedAt = excluded.UpdatedAt",
            MainId, Snapshot(types), now);
        try { ProjectContext.Current?.MarkDirty(); }
        catch { }
    }
}
