/*
 * Links terrain parts (sheet piling, shoring systems, shore levels and single members, each named
 * by a prefixed string key) to Gantt tasks as entry and exit refs, and derives day-by-day 4D
 * visibility and colour from those links. Keys are parsed by TryParse into a Key and resolved
 * against a TerrainDoc to a pit, wall, shore level or member link, where the refs are edited.
 * Attach, Detach and SyncLinks work on a clone of TerrainService.Instance.Doc and hand it back
 * only through CommitLinks. Selection reads and writes go to the viewer last passed to NoteSource,
 * or to SiteBridge when that viewer is gone or not ready. RoleLinks, KeysByTask and Sim4D only
 * read the live document.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using GalvoFen.Anim4D;
using GalvoFen.Models;
using GalvoFen.Plan;

namespace GalvoFen.Terrain;

/// <summary>Gắn cừ, hệ chống, tầng chống và từng bộ phận đơn lẻ của địa hình với công tác Gantt (vào/ra), đồng bộ và tính hiển thị mô phỏng 4D theo ngày.</summary>
public static class TerrainTaskLinks
{
    /// <summary>
    /// The four named prefixes are the key kinds this class builds and resolves; IsTerrainKey also
    /// accepts dig: and area: keys, which TryParse and SlotOf do not resolve.
    /// </summary>
    public const string SheetPrefix = "sheet:";
    public const string KpPrefix = "kp:";
    public const string ShorePrefix = "shore:";
    public const string PitPrefix = "pit:";

    /// <summary>
    /// Held weakly so this static class does not keep the viewer alive; Source also rejects a
    /// target that is not Ready or is Disposed.
    /// </summary>
    private static WeakReference<LiveViewHost> _src;

    /// <summary>
    /// Prefix test only: any string starting with one of the six prefixes passes even if TryParse
    /// would reject the rest, e.g. "shore:" alone returns true.
    /// </summary>
    public static bool IsTerrainKey(string k)
    {
        return !string.IsNullOrEmpty(k)
            && (k.StartsWith(SheetPrefix, StringComparison.Ordinal)
                || k.StartsWith(KpPrefix, StringComparison.Ordinal)
                || k.StartsWith(ShorePrefix, StringComparison.Ordinal)
                || k.StartsWith(PitPrefix, StringComparison.Ordinal)
                || k.StartsWith("dig:", StringComparison.Ordinal)
                || k.StartsWith("area:", StringComparison.Ordinal));
    }

    /// <summary>
    /// Narrower than IsTerrainKey: pit:, dig: and area: keys are excluded, so only sheet, kp and
    /// shore keys count as parts that can carry task links.
    /// </summary>
    public static bool IsPartKey(string k)
    {
        return !string.IsNullOrEmpty(k)
            && (k.StartsWith(SheetPrefix, StringComparison.Ordinal)
                || k.StartsWith(KpPrefix, StringComparison.Ordinal)
                || k.StartsWith(ShorePrefix, StringComparison.Ordinal));
    }

    /// <summary>
    /// Accepted shapes are sheet:P, sheet:P:part, kp:P, kp:P:part, shore:P:L and shore:P:L:part,
    /// with P non-empty and L a non-negative invariant integer. Level is -1 for sheet and kp. An
    /// empty trailing part ("kp:A:") gives Part null, so the key acts as the whole group. Example:
    /// "shore:A:2:x" gives Kind shore, Pit A, Level 2, Part x.
    /// </summary>
    public static bool TryParse(string key, out Key k)
    {
        k = default;
        if (string.IsNullOrEmpty(key))
            return false;
        string[] parts = key.Split(':');
        if (parts.Length < 2 || parts[1].Length == 0)
            return false;
        switch (parts[0])
        {
            case "sheet":
            case "kp":
                if (parts.Length > 3)
                    return false;
                k = new Key(parts[0], parts[1], -1, parts.Length == 3 && parts[2].Length > 0 ? parts[2] : null);
                return true;
            case "shore":
                if (parts.Length < 3 || parts.Length > 4
                    || !int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int level)
                    || level < 0)
                    return false;
                k = new Key("shore", parts[1], level, parts.Length == 4 && parts[3].Length > 0 ? parts[3] : null);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Maps a member key back to its group key, e.g. "kp:A:x" to "kp:A" and "shore:A:1:x" to
    /// "shore:A:1"; returns null for keys TryParse rejects, including pit: keys.
    /// </summary>
    public static string GroupOf(string key)
    {
        return TryParse(key, out Key k) ? k.Group : null;
    }

    /// <summary>
    /// Passing null forgets the viewer, so later selection calls go to SiteBridge.
    /// </summary>
    internal static void NoteSource(LiveViewHost host)
    {
        _src = host == null ? null : new WeakReference<LiveViewHost>(host);
    }

    private static LiveViewHost Source
    {
        get
        {
            if (_src == null || !_src.TryGetTarget(out LiveViewHost host) || !host.Ready || host.Disposed)
                return null;
            return host;
        }
    }

    /// <summary>
    /// Runs the script in the noted viewer when Source returns one, otherwise through SiteBridge;
    /// both selection methods below depend on this routing.
    /// </summary>
    public static Task<string> EvalSelAsync(string script)
    {
        LiveViewHost host = Source;
        return host == null ? SiteBridge.EvalAsync(script) : host.EvalAsync(script);
    }

    /// <summary>
    /// Expects the page's shoreSelKeys to return an object with group and member string arrays and
    /// an optional count n. A missing function, empty reply, bad JSON, non-object root or any
    /// exception all yield an empty Selection instead of throwing.
    /// </summary>
    public static async Task<Selection> CurrentSelectionAsync()
    {
        var sel = new Selection();
        try
        {
            string json = await EvalSelAsync("(window.bim4d && window.bim4d.terrain && window.bim4d.terrain.shoreSelKeys) ? window.bim4d.terrain.shoreSelKeys() : null");
            if (string.IsNullOrEmpty(json))
                return sel;
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return sel;

            // Keeps only part keys, skips non-string entries and drops duplicates while keeping
            // first-seen order.
            void ReadKeys(string name, List<string> into)
            {
                if (!root.TryGetProperty(name, out JsonElement arr) || arr.ValueKind != JsonValueKind.Array)
                    return;
                foreach (JsonElement el in arr.EnumerateArray())
                {
                    if (el.ValueKind == JsonValueKind.String && IsPartKey(el.GetString()) && !into.Contains(el.GetString()))
                        into.Add(el.GetString());
                }
            }

            ReadKeys("group", sel.Group);
            ReadKeys("member", sel.Member);

            // The group array is read a second time because pit: keys fail IsPartKey and were
            // dropped by ReadKeys; they are collected in Pits instead.
            if (root.TryGetProperty("group", out JsonElement group) && group.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement el in group.EnumerateArray())
                {
                    if (el.ValueKind != JsonValueKind.String)
                        continue;
                    string s = el.GetString();
                    if ((s ?? "").StartsWith(PitPrefix, StringComparison.Ordinal) && !sel.Pits.Contains(s))
                        sel.Pits.Add(s);
                }
            }

            // The page's own count n wins; without it the number of distinct member keys is used,
            // so a selection of groups only reports 0.
            if (root.TryGetProperty("n", out JsonElement n) && n.ValueKind == JsonValueKind.Number && n.TryGetInt32(out int count))
                sel.Parts = count;
            else
                sel.Parts = sel.Member.Count;
        }
        catch (Exception)
        {
        }
        return sel;
    }

    /// <summary>
    /// Sends the distinct part and pit keys as a JSON array to shoreSelectKeys and returns the
    /// count the page reports. An empty filtered list skips the call; an exception or a non-integer
    /// reply gives 0. Null keys are filtered out by the (k ?? "") guard.
    /// </summary>
    public static async Task<int> SelectAsync(IEnumerable<string> keys)
    {
        List<string> list = keys
            .Where(k => IsPartKey(k) || (k ?? "").StartsWith(PitPrefix, StringComparison.Ordinal))
            .Distinct()
            .ToList();
        if (list.Count == 0)
            return 0;
        try
        {
            string result = await EvalSelAsync("(window.bim4d && window.bim4d.terrain && window.bim4d.terrain.shoreSelectKeys) ? window.bim4d.terrain.shoreSelectKeys("
                + JsonSerializer.Serialize(list) + ") : 0");
            return int.TryParse(result, NumberStyles.Integer, CultureInfo.InvariantCulture, out int count) ? count : 0;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    /// <summary>
    /// A ref is read as '|'-separated fields with the plan id first and the task id second; further
    /// fields are ignored here, so "D|T7|x" refers to plan D, task T7.
    /// </summary>
    private static bool RefersTo(string taskRef, string defId, string taskId)
    {
        if (string.IsNullOrEmpty(taskRef))
            return false;
        string[] parts = taskRef.Split('|');
        return parts.Length >= 2 && parts[0] == defId && parts[1] == taskId;
    }

    /// <summary>
    /// Same split as RefersTo but returns the task id, or null when the ref is empty, belongs to
    /// another plan or has an empty task field; callers treat null as not linked in this plan.
    /// </summary>
    private static string TaskIdOf(string taskRef, string defId)
    {
        if (string.IsNullOrEmpty(taskRef))
            return null;
        string[] parts = taskRef.Split('|');
        if (parts.Length < 2 || parts[0] != defId || parts[1].Length <= 0)
            return null;
        return parts[1];
    }

    /// <summary>
    /// The task's Sim4D type picks the sides it fills: Construct only the entry ref, Demolish only
    /// the exit ref, Temporary both (entry with kind start, exit with kind after), and every other
    /// type, MaintenancePaint included, neither. A null task id becomes empty so refs are still
    /// built.
    /// </summary>
    private static (string In, string Out) RefsFor(string defId, GanttTask task)
    {
        string id = task.Id ?? "";
        switch (task.Sim4DType)
        {
            case Sim4DTaskType.Construct:
                return (TerrainTasks.MakeRef(defId, id, "span"), null);
            case Sim4DTaskType.Temporary:
                return (TerrainTasks.MakeRef(defId, id, "start"), TerrainTasks.MakeRef(defId, id, "after"));
            case Sim4DTaskType.Demolish:
                return (null, TerrainTasks.MakeRef(defId, id, "span"));
            default:
                return (null, null);
        }
    }

    /// <summary>
    /// Clears every pit, shore-level, wall and member ref pointing at taskId in defId on the given
    /// doc and returns how many pits and walls changed. Each changed id is appended to pits once,
    /// so the first entry can serve as the commit focus.
    /// </summary>
    private static int DetachIn(TerrainDoc doc, string defId, string taskId, List<string> pits)
    {
        int count = 0;

        // Nulls matching refs, then drops links whose HasLinks is false; the result reports
        // whether any ref was cleared, not whether a link was removed.
        bool ClearPartLinks(List<TerrainPartLink> links)
        {
            bool changed = false;
            foreach (TerrainPartLink link in links)
            {
                if (RefersTo(link.InRef, defId, taskId))
                {
                    link.InRef = null;
                    changed = true;
                }
                if (RefersTo(link.OutRef, defId, taskId))
                {
                    link.OutRef = null;
                    changed = true;
                }
            }
            links.RemoveAll(l => !l.HasLinks);
            return changed;
        }

        foreach (TerrainPit pit in doc.Pits)
        {
            bool changed = false;
            if (RefersTo(pit.SheetTaskRef, defId, taskId))
            {
                pit.SheetTaskRef = null;
                changed = true;
            }
            if (RefersTo(pit.SheetOutRef, defId, taskId))
            {
                pit.SheetOutRef = null;
                changed = true;
            }
            if (RefersTo(pit.KpTaskRef, defId, taskId))
            {
                pit.KpTaskRef = null;
                changed = true;
            }
            if (RefersTo(pit.KpOutRef, defId, taskId))
            {
                pit.KpOutRef = null;
                changed = true;
            }
            // A pit without shoring iterates an empty list instead of failing.
            foreach (TerrainShoreLevel level in pit.Shoring?.Levels ?? new List<TerrainShoreLevel>())
            {
                if (RefersTo(level.InstallTaskRef, defId, taskId))
                {
                    level.InstallTaskRef = null;
                    changed = true;
                }
                if (RefersTo(level.RemoveTaskRef, defId, taskId))
                {
                    level.RemoveTaskRef = null;
                    changed = true;
                }
            }
            if (pit.PartLinks != null)
            {
                if (ClearPartLinks(pit.PartLinks))
                    changed = true;
                // An emptied list is stored as null; the readers here treat a null PartLinks as no
                // member links.
                if (pit.PartLinks.Count == 0)
                    pit.PartLinks = null;
            }
            if (changed)
            {
                count++;
                if (!pits.Contains(pit.Id))
                    pits.Add(pit.Id);
            }
        }

        foreach (TerrainWall wall in doc.Walls)
        {
            bool changed = false;
            if (RefersTo(wall.SheetTaskRef, defId, taskId))
            {
                wall.SheetTaskRef = null;
                changed = true;
            }
            if (RefersTo(wall.SheetOutRef, defId, taskId))
            {
                wall.SheetOutRef = null;
                changed = true;
            }
            if (wall.PartLinks != null)
            {
                if (ClearPartLinks(wall.PartLinks))
                    changed = true;
                if (wall.PartLinks.Count == 0)
                    wall.PartLinks = null;
            }
            if (changed)
            {
                count++;
                // Wall ids go into the same list as pit ids, so the commit focus may be a wall.
                if (!pits.Contains(wall.Id))
                    pits.Add(wall.Id);
            }
        }
        return count;
    }

    /// <summary>
    /// A null value means the task does not fill that side, so the existing ref is kept.
    /// </summary>
    private static void SetIn(ref string r, string v)
    {
        if (v != null)
            r = v;
    }

    /// <summary>
    /// Without append the task is first detached everywhere, so the given keys become its complete
    /// set; with append its other links stay. Each key is merged into its ref slot; keys whose pit,
    /// wall, sheet parts, shoring or level are missing are skipped and not counted.
    /// </summary>
    private static int AttachIn(TerrainDoc doc, string defId, GanttTask task, IEnumerable<string> keys, bool append, List<string> pits)
    {
        string taskId = task.Id ?? "";
        if (!append)
            DetachIn(doc, defId, taskId, pits);
        (string inRef, string outRef) = RefsFor(defId, task);
        int count = 0;

        (string In, string Out) Merge(string curIn, string curOut)
        {
            SetIn(ref curIn, inRef);
            SetIn(ref curOut, outRef);
            if (inRef != null && outRef == null && RefersTo(curOut, defId, taskId))
                curOut = null;
            if (outRef != null && inRef == null && RefersTo(curIn, defId, taskId))
                curIn = null;
            return (curIn, curOut);
        }

        // Finds or creates the member link for key, so attaching the same member twice updates a
        // single entry.
        void ApplyPart(List<TerrainPartLink> links, string key)
        {
            TerrainPartLink link = links.FirstOrDefault(x => x.Key == key);
            if (link == null)
            {
                link = new TerrainPartLink { Key = key };
                links.Add(link);
            }
            (string newIn, string newOut) = Merge(link.InRef, link.OutRef);
            link.InRef = newIn;
            link.OutRef = newOut;
        }

        foreach (string key in keys.Distinct())
        {
            if (!TryParse(key, out Key k))
                continue;

            // A sheet key whose id matches no pit is tried as a standalone wall; walls carry only
            // sheet refs and member links.
            if (k.Kind == "sheet" && doc.Pits.All(x => x.Id != k.Pit))
            {
                TerrainWall wall = doc.Walls.FirstOrDefault(x => x.Id == k.Pit);
                if (wall != null)
                {
                    if (k.IsMember)
                    {
                        wall.PartLinks ??= new List<TerrainPartLink>();
                        ApplyPart(wall.PartLinks, key);
                    }
                    else
                    {
                        (string newIn, string newOut) = Merge(wall.SheetTaskRef, wall.SheetOutRef);
                        wall.SheetTaskRef = newIn;
                        wall.SheetOutRef = newOut;
                    }
                    if (!pits.Contains(wall.Id))
                        pits.Add(wall.Id);
                    count++;
                    continue;
                }
            }

            TerrainPit pit = doc.Pits.FirstOrDefault(x => x.Id == k.Pit);
            if (pit == null)
                continue;

            if (k.IsMember)
            {
                pit.PartLinks ??= new List<TerrainPartLink>();
                ApplyPart(pit.PartLinks, key);
            }
            else if (k.Kind == "sheet")
            {
                // Group sheet refs are stored only on pits with sheet parts; otherwise the key is
                // skipped and not counted.
                if (!pit.HasSheetParts)
                    continue;
                (string newIn, string newOut) = Merge(pit.SheetTaskRef, pit.SheetOutRef);
                pit.SheetTaskRef = newIn;
                pit.SheetOutRef = newOut;
            }
            else if (k.Kind == "kp")
            {
                if (pit.Shoring == null)
                    continue;
                (string newIn, string newOut) = Merge(pit.KpTaskRef, pit.KpOutRef);
                pit.KpTaskRef = newIn;
                pit.KpOutRef = newOut;
            }
            else
            {
                List<TerrainShoreLevel> levels = pit.Shoring?.Levels;
                // TryParse already rejects negative levels, so only the upper bound is checked.
                if (levels == null || k.Level >= levels.Count)
                    continue;
                TerrainShoreLevel level = levels[k.Level];
                (string newIn, string newOut) = Merge(level.InstallTaskRef, level.RemoveTaskRef);
                level.InstallTaskRef = newIn;
                level.RemoveTaskRef = newOut;
            }
            if (!pits.Contains(pit.Id))
                pits.Add(pit.Id);
            count++;
        }
        return count;
    }

    /// <summary>
    /// Returns (count, null) on success, or (0, message) when no key applies, nothing matched, or
    /// the commit fails. Non-part keys are dropped first, and MaintenancePaint tasks are refused
    /// because RefsFor gives them no refs. The commit is focused on the first pit or wall touched.
    /// </summary>
    public static (int, string) Attach(string defId, GanttTask task, IEnumerable<string> keys, bool append)
    {
        List<string> partKeys = keys.Where(IsPartKey).Distinct().ToList();
        if (partKeys.Count == 0)
            return (0, null);
        if (task.Sim4DType == Sim4DTaskType.MaintenancePaint)
            return (0, "Công tác Bảo trì, sơn không đổi có mặt của cừ, hệ chống nên không gắn. Đổi loại công tác (Xây dựng, Tạm, Phá dỡ) rồi gắn lại.");
        TerrainService service = TerrainService.Instance;
        TerrainDoc doc = service.Doc.Clone();
        var pits = new List<string>();
        int count = AttachIn(doc, defId, task, partKeys, append, pits);
        if (count == 0)
            return (0, "Không tìm thấy cừ, hệ chống đang chọn trong dữ liệu địa hình (vừa xoá hoặc vừa đổi hệ chống?).");
        try
        {
            // A failure in TerrainTasks.Refresh is swallowed so the new links are still committed.
            TerrainTasks.Refresh(doc);
        }
        catch (Exception)
        {
        }
        if (!service.CommitLinks(doc, pits.FirstOrDefault(), out string error))
            return (0, error ?? "Không ghi được địa hình.");
        return (count, null);
    }

    /// <summary>
    /// Returns the number of changed pits and walls, 0 without any commit when nothing referenced
    /// the task, or -1 with error set when the commit fails.
    /// </summary>
    public static int Detach(string defId, string taskId, out string error)
    {
        error = null;
        TerrainService service = TerrainService.Instance;
        TerrainDoc doc = service.Doc.Clone();
        var pits = new List<string>();
        int count = DetachIn(doc, defId, taskId, pits);
        if (count == 0)
            return 0;
        if (!service.CommitLinks(doc, pits.FirstOrDefault(), out string commitError))
        {
            error = commitError ?? "Không ghi được địa hình.";
            return -1;
        }
        return count;
    }

    /// <summary>
    /// Wraps one member link as get/set through accessors so the owner's list can be created or
    /// dropped: setting a value on a missing link creates list and link, setting null on a missing
    /// link does nothing, and a link left with no refs is removed, an emptied list being stored as
    /// null.
    /// </summary>
    private static Slot PartSlot(Func<List<TerrainPartLink>> list, Action<List<TerrainPartLink>> setList, string key, bool o)
    {
        return new Slot
        {
            Get = () =>
            {
                TerrainPartLink link = list()?.FirstOrDefault(x => x.Key == key);
                if (link == null)
                    return null;
                return o ? link.OutRef : link.InRef;
            },
            Set = v =>
            {
                List<TerrainPartLink> links = list();
                TerrainPartLink link = links?.FirstOrDefault(x => x.Key == key);
                if (link == null)
                {
                    if (v == null)
                        return;
                    links ??= new List<TerrainPartLink>();
                    link = new TerrainPartLink { Key = key };
                    links.Add(link);
                    setList(links);
                }
                if (o)
                    link.OutRef = v;
                else
                    link.InRef = v;
                if (!link.HasLinks)
                {
                    links.Remove(link);
                    if (links.Count == 0)
                        setList(null);
                }
            }
        };
    }

    /// <summary>
    /// Resolves a key and side to the one ref field it maps to, or null when the key or its target
    /// is missing. pit: keys map In to TaskRef and Out to FillTaskRef; other keys follow the same
    /// wall-then-pit order as AttachIn, with shore levels mapping In to InstallTaskRef and Out to
    /// RemoveTaskRef.
    /// </summary>
    private static Slot SlotOf(TerrainDoc doc, string key, bool o)
    {
        if (key.StartsWith(PitPrefix, StringComparison.Ordinal))
        {
            string pitId = key.Substring(PitPrefix.Length);
            TerrainPit pitOnly = doc.Pits.FirstOrDefault(x => x.Id == pitId);
            if (pitOnly == null)
                return null;
            if (!o)
                return new Slot { Get = () => pitOnly.TaskRef, Set = v => pitOnly.TaskRef = v };
            return new Slot { Get = () => pitOnly.FillTaskRef, Set = v => pitOnly.FillTaskRef = v };
        }

        if (!TryParse(key, out Key k))
            return null;

        if (k.Kind == "sheet" && doc.Pits.All(x => x.Id != k.Pit))
        {
            TerrainWall wall = doc.Walls.FirstOrDefault(x => x.Id == k.Pit);
            if (wall != null)
            {
                if (k.IsMember)
                    return PartSlot(() => wall.PartLinks, v => wall.PartLinks = v, key, o);
                if (!o)
                    return new Slot { Get = () => wall.SheetTaskRef, Set = v => wall.SheetTaskRef = v };
                return new Slot { Get = () => wall.SheetOutRef, Set = v => wall.SheetOutRef = v };
            }
        }

        TerrainPit pit = doc.Pits.FirstOrDefault(x => x.Id == k.Pit);
        if (pit == null)
            return null;
        if (k.IsMember)
            return PartSlot(() => pit.PartLinks, v => pit.PartLinks = v, key, o);
        if (k.Kind == "sheet")
        {
            if (!pit.HasSheetParts)
                return null;
            if (!o)
                return new Slot { Get = () => pit.SheetTaskRef, Set = v => pit.SheetTaskRef = v };
            return new Slot { Get = () => pit.SheetOutRef, Set = v => pit.SheetOutRef = v };
        }
        if (k.Kind == "kp")
        {
            if (pit.Shoring == null)
                return null;
            if (!o)
                return new Slot { Get = () => pit.KpTaskRef, Set = v => pit.KpTaskRef = v };
            return new Slot { Get = () => pit.KpOutRef, Set = v => pit.KpOutRef = v };
        }

        List<TerrainShoreLevel> levels = pit.Shoring?.Levels;
        if (levels == null || k.Level < 0 || k.Level >= levels.Count)
            return null;
        TerrainShoreLevel level = levels[k.Level];
        if (!o)
            return new Slot { Get = () => level.InstallTaskRef, Set = v => level.InstallTaskRef = v };
        return new Slot { Get = () => level.RemoveTaskRef, Set = v => level.RemoveTaskRef = v };
    }

    /// <summary>
    /// Task id currently held by that slot in this plan, or null when the slot does not exist or
    /// holds another plan's ref.
    /// </summary>
    public static string SlotTask(TerrainDoc doc, string defId, string key, bool o)
    {
        Slot slot = SlotOf(doc, key, o);
        return slot == null ? null : TaskIdOf(slot.Get(), defId);
    }

    /// <summary>
    /// Moves each listed slot toward item.Want on a clone and commits once, returning (changed,
    /// owned slot ids, blocked count, error). A slot is overwritten only when empty or when its
    /// current task is in item.Release; otherwise it counts as blocked. A null Want clears the slot
    /// only when releasable.
    /// </summary>
    public static (int, HashSet<string>, int, string) SyncLinks(string defId, IEnumerable<SyncItem> items)
    {
        var owned = new HashSet<string>(StringComparer.Ordinal);
        TerrainService service = TerrainService.Instance;
        TerrainDoc doc = service.Doc.Clone();
        int changed = 0;
        int blocked = 0;
        string focus = null;

        foreach (SyncItem item in items)
        {
            Slot slot = SlotOf(doc, item.Key, item.Out);
            if (slot == null)
                continue;
            string current = slot.Get();
            string currentTask = TaskIdOf(current, defId);
            // Release only applies to refs of this plan: another plan's ref gives currentTask
            // null, so it is never releasable and blocks any new Want.
            bool releasable = currentTask != null && item.Release.Contains(currentTask);
            // Slot ids are the key plus "|in" or "|out", e.g. "kp:A|out".
            string slotId = item.Key + (item.Out ? "|out" : "|in");

            if (item.Want != null)
            {
                if (currentTask == item.Want)
                {
                    // A slot already holding Want is reported as owned only when WantOwned is set,
                    // and does not count as a change.
                    if (item.WantOwned)
                        owned.Add(slotId);
                    continue;
                }
                if (!string.IsNullOrEmpty(current) && !releasable)
                {
                    blocked++;
                    continue;
                }
                // Every ref written by this method uses kind "span", whatever the task's Sim4D
                // type.
                slot.Set(TerrainTasks.MakeRef(defId, item.Want, "span"));
                owned.Add(slotId);
            }
            else
            {
                if (!releasable)
                    continue;
                slot.Set(null);
            }
            changed++;
            if (focus == null)
                focus = TryParse(item.Key, out Key k) ? k.Pit : item.Key.Substring(item.Key.IndexOf(':') + 1);
        }

        if (changed == 0)
            return (0, owned, blocked, null);
        try
        {
            TerrainTasks.Refresh(doc);
        }
        catch (Exception)
        {
        }
        if (!service.CommitLinks(doc, focus, out string error))
            return (0, new HashSet<string>(StringComparer.Ordinal), blocked, error ?? "Không ghi được địa hình.");
        return (changed, owned, blocked, null);
    }

    /// <summary>
    /// Lists every ref in the live document that belongs to defId as (task, key, side, kind),
    /// building group keys in the shape TryParse reads and using the stored key for member links.
    /// The document is read without cloning; an exception ends the scan and returns what was
    /// collected so far.
    /// </summary>
    public static List<RoleLink> RoleLinks(string defId)
    {
        var res = new List<RoleLink>();

        void Add(string r, string key, bool o)
        {
            string taskId = TaskIdOf(r, defId);
            if (taskId != null)
                res.Add(new RoleLink(taskId, key, o, TerrainTasks.KindOf(r)));
        }

        try
        {
            TerrainDoc doc = TerrainService.Instance.Doc;
            if (doc == null)
                return res;
            foreach (TerrainPit pit in doc.Pits ?? new List<TerrainPit>())
            {
                Add(pit.SheetTaskRef, SheetPrefix + pit.Id, false);
                Add(pit.SheetOutRef, SheetPrefix + pit.Id, true);
                Add(pit.KpTaskRef, KpPrefix + pit.Id, false);
                Add(pit.KpOutRef, KpPrefix + pit.Id, true);
                List<TerrainShoreLevel> levels = pit.Shoring?.Levels;
                if (levels != null)
                {
                    for (int i = 0; i < levels.Count; i++)
                    {
                        string key = ShorePrefix + pit.Id + ":" + i.ToString(CultureInfo.InvariantCulture);
                        Add(levels[i].InstallTaskRef, key, false);
                        Add(levels[i].RemoveTaskRef, key, true);
                    }
                }
                foreach (TerrainPartLink link in pit.PartLinks ?? new List<TerrainPartLink>())
                {
                    Add(link.InRef, link.Key, false);
                    Add(link.OutRef, link.Key, true);
                }
            }
            foreach (TerrainWall wall in doc.Walls ?? new List<TerrainWall>())
            {
                Add(wall.SheetTaskRef, SheetPrefix + wall.Id, false);
                Add(wall.SheetOutRef, SheetPrefix + wall.Id, true);
                foreach (TerrainPartLink link in wall.PartLinks ?? new List<TerrainPartLink>())
                {
                    Add(link.InRef, link.Key, false);
                    Add(link.OutRef, link.Key, true);
                }
            }
        }
        catch (Exception)
        {
        }
        return res;
    }

    /// <summary>
    /// Groups RoleLinks by task id; the entry and exit links of one key collapse into a single set
    /// entry.
    /// </summary>
    public static Dictionary<string, HashSet<string>> KeysByTask(string defId)
    {
        var map = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        foreach (RoleLink link in RoleLinks(defId))
        {
            if (!map.TryGetValue(link.TaskId, out HashSet<string> set))
                map[link.TaskId] = set = new HashSet<string>(StringComparer.Ordinal);
            set.Add(link.Key);
        }
        return map;
    }

    /// <summary>
    /// start collapses to the start day, finish to the end day, after to the day following the end
    /// day, and any other kind keeps the raw times. end is clamped: with start on the 3rd at 10:00
    /// and finish on the 2nd, after gives the 4th at 00:00.
    /// </summary>
    public static (DateTime, DateTime) SpanOf(string kind, DateTime start, DateTime finish)
    {
        DateTime end = finish < start ? start : finish;
        switch (kind)
        {
            case "start":
                return (start.Date, start.Date);
            case "finish":
                return (end.Date, end.Date);
            case "after":
                return (end.Date.AddDays(1d), end.Date.AddDays(1d));
            default:
                return (start, end);
        }
    }

    /// <summary>
    /// First moment a part is shown through its entry ref: start or any other kind uses the exact
    /// start time, finish the finish day, after the day after finish. Unlike SpanOf, finish is not
    /// clamped to start here.
    /// </summary>
    public static DateTime AppearAt(string kind, DateTime start, DateTime finish)
    {
        switch (kind)
        {
            case "finish":
                return finish.Date;
            case "after":
                return finish.Date.AddDays(1d);
            default:
                return start;
        }
    }

    /// <summary>
    /// First day a part is hidden through its exit ref: the day after start for kind start,
    /// otherwise the day after the clamped finish; a finish on the 5th at 17:00 hides it from the
    /// 6th at 00:00.
    /// </summary>
    public static DateTime GoneAt(string kind, DateTime start, DateTime finish)
    {
        DateTime last = kind == "start" ? start : finish < start ? start : finish;
        return last.Date.AddDays(1d);
    }

    /// <summary>
    /// Parses #RRGGBB as hexadecimal and scales each channel to 0..1, e.g. "#102030" gives (16/255,
    /// 32/255, 48/255); a string that is not hex throws.
    /// </summary>
    private static (double, double, double) Rgb(string hex)
    {
        int value = Convert.ToInt32(hex.TrimStart('#'), 16);
        return (((value >> 16) & 255) / 255d, ((value >> 8) & 255) / 255d, (value & 255) / 255d);
    }

    /// <summary>
    /// For day d, sorts member links into hidden and shown keys and colours shown ones whose linked
    /// task runs on d. Only PartLinks are read; summary tasks and other plans' refs are ignored,
    /// and a link with no known task lands in neither list. Missing project, plan or member links
    /// give empty results, and an exception returns whatever was collected.
    /// </summary>
    public static (Dictionary<string, object>, List<string>, List<string>) Sim4D(GanttProject project, string defId, DateTime d)
    {
        var colors = new Dictionary<string, object>(StringComparer.Ordinal);
        var hidden = new List<string>();
        var shown = new List<string>();
        try
        {
            if (project == null || string.IsNullOrEmpty(defId))
                return (colors, hidden, shown);
            TerrainDoc doc = TerrainService.Instance.Doc;
            if (doc == null || !doc.SheetHosts().Any(p => p.PartLinks?.Count > 0))
                return (colors, hidden, shown);

            var tasks = new Dictionary<string, GanttTask>(StringComparer.Ordinal);
            foreach (GanttTask task in project.Tasks)
            {
                if (!string.IsNullOrEmpty(task.Id) && task.TaskType != TaskType.Summary)
                    tasks[task.Id] = task;
            }

            foreach (ITerrainSheetHost host in doc.SheetHosts())
            {
                if (host.PartLinks == null)
                    continue;
                foreach (TerrainPartLink link in host.PartLinks)
                {
                    GanttTask inTask = null;
                    GanttTask outTask = null;
                    string inId = TaskIdOf(link.InRef, defId);
                    string outId = TaskIdOf(link.OutRef, defId);
                    if (inId != null)
                        tasks.TryGetValue(inId, out inTask);
                    if (outId != null)
                        tasks.TryGetValue(outId, out outTask);
                    if (inTask == null && outTask == null)
                        continue;

                    bool visible = true;
                    // Hidden before the entry ref's appear moment and from the exit ref's gone day
                    // onward; an exit task finishing on the 10th with kind span hides the part
                    // from the 11th.
                    if (inTask != null && d < AppearAt(TerrainTasks.KindOf(link.InRef), inTask.Start, inTask.Finish))
                        visible = false;
                    if (outTask != null && d >= GoneAt(TerrainTasks.KindOf(link.OutRef), outTask.Start, outTask.Finish))
                        visible = false;
                    if (!visible)
                    {
                        hidden.Add(link.Key);
                        continue;
                    }

                    shown.Add(link.Key);
                    // The entry task wins when both tasks cover d; a shown part with no task
                    // running on d gets no colour entry.
                    GanttTask active = inTask != null && inTask.Start <= d && d <= inTask.Finish ? inTask
                        : outTask != null && outTask.Start <= d && d <= outTask.Finish ? outTask
                        : null;
                    if (active == null)
                        continue;

                    string hex;
                    // A running exit task, or a running Demolish entry task, takes the first
                    // colour; a running Temporary entry task the second; any other running entry
                    // task the third.
                    if (ReferenceEquals(active, outTask))
                        hex = "#E53935";
                    else if (active.Sim4DType == Sim4DTaskType.Demolish)
                        hex = "#E53935";
                    else if (active.Sim4DType == Sim4DTaskType.Temporary)
                        hex = "#FFB300";
                    else
                        hex = "#4FC3F7";
                    (double r, double g, double b) = Rgb(hex);
                    // Stored as an anonymous object with r, g, b and alpha a fixed at 1.
                    colors[link.Key] = new { r, g, b, a = 1d };
                }
            }
        }
        catch (Exception)
        {
        }
        return (colors, hidden, shown);
    }

    /// <summary>
    /// Level is -1 unless Kind is shore; Part is null for group keys.
    /// </summary>
    public readonly record struct Key(string Kind, string Pit, int Level, string Part)
    {
        public bool IsMember => !string.IsNullOrEmpty(Part);

        /// <summary>
        /// Rebuilds the group key without the member part; for sheet and kp this relies on Kind
        /// equalling the prefix without its colon.
        /// </summary>
        public string Group => Kind == "shore"
            ? ShorePrefix + Pit + ":" + Level.ToString(CultureInfo.InvariantCulture)
            : Kind + ":" + Pit;
    }

    /// <summary>
    /// Group and Member hold part keys from the page, while pit: keys go only to Pits, so IsEmpty
    /// ignores selected pits.
    /// </summary>
    public sealed class Selection
    {
        public int Parts { get; set; }

        public bool IsEmpty => Group.Count == 0 && Member.Count == 0;

        public List<string> Keys(bool member) => member ? Member : Group;

        public List<string> Group { get; } = new List<string>();

        public List<string> Member { get; } = new List<string>();

        public List<string> Pits { get; } = new List<string>();
    }

    /// <summary>
    /// Release lists task ids whose refs in this plan may be replaced or cleared; Out picks the
    /// exit side of the slot.
    /// </summary>
    public readonly record struct SyncItem(string Key, bool Out, string Want, bool WantOwned, IReadOnlyCollection<string> Release);

    /// <summary>
    /// The defaults read null and ignore writes; SlotOf always fills both delegates and returns
    /// null for an unresolved key instead.
    /// </summary>
    private sealed class Slot
    {
        public Func<string> Get = () => null;
        public Action<string> Set = _ => { };
    }

    /// <summary>
    /// Kind is whatever TerrainTasks.KindOf reads from the stored ref.
    /// </summary>
    public readonly record struct RoleLink(string TaskId, string Key, bool Out, string Kind);
}
