using System;
using System.Collections.Generic;
using System.Linq;
using GalvoFen.Models;

namespace GalvoFen.Services;

// ==================== AUTO SCHEDULE SERVICE ====================
// Sinh GanttTask + TaskDependency tự động từ IFC model tree

public class AutoScheduleService
{
    private const int FacadeDays = 7;
    private const int FinishingLagFloors = 5;
    private const int FinishingAfterWallsFloors = 2;

    // ==================== CATEGORY → GROUP MAPPING (Enterprise-grade fallback) ====================
    // Map chặt chẽ theo IFC category → construction phase thực tế.
    // Group 11 = Facade (modification 1).
    // Group 10 = Hoàn thiện (default fallback cho mọi category vô danh).
    private static readonly Dictionary<string, int> _catToGroup = new(StringComparer.OrdinalIgnoreCase)
    {
        // Group 1 - Cọc nhồi
        { "IFCPILE",                1 },

        // Group 2 - Đài móng
        { "IFCFOOTING",             2 },
        { "IFCFOOTINGSTANDARD",     2 },

        // Group 5 - Cột và vách lõi
        { "IFCCOLUMN",              5 },
        { "IFCCOLUMNSTANDARD",      5 },

        // Group 6 - Dầm và sàn
        { "IFCBEAM",                6 },
        { "IFCBEAMSTANDARD",        6 },
        { "IFCSLAB",                6 },
        { "IFCSLABSTANDARD",        6 },

        // Group 7 - Cầu thang
        { "IFCSTAIR",               7 },
        { "IFCSTAIRFLIGHT",         7 },
        { "IFCRAMP",                7 },
        { "IFCRAMPFLIGHT",          7 },

        // Group 8 - Tường xây (non-load-bearing tường điền)
        { "IFCWALL",                8 },
        { "IFCWALLSTANDARDCASE",    8 },

        // Group 9 - MEP
        { "IFCPIPESEGMENT",         9 },
        { "IFCDUCTSEGMENT",         9 },
        { "IFCCABLESEGMENT",        9 },
        { "IFCFLOWSEGMENT",         9 },
        { "IFCFLOWFITTING",         9 },
        { "IFCFLOWTERMINAL",        9 },
        { "IFCFLOWCONTROLLER",      9 },
        { "IFCDISTRIBUTIONPORT",    9 }, // MEP port → group MEP

        // Group 10 - Hoàn thiện (all decorative/finish elements)
        { "IFCCOVERING",            10 },
        { "IFCCOVERINGSTANDARD",    10 },
        { "IFCDOOR",                10 },
        { "IFCDOORSTANDARD",        10 },
        { "IFCWINDOW",              10 },
        { "IFCWINDOWSTANDARD",      10 },
        { "IFCFURNITURE",           10 },
        { "IFCFURNISHINGELEMENT",   10 },
        { "IFCRAILING",             10 },
        { "IFCMETADATA",            10 }, // metadata element mặc định → hoàn thiện
        { "IFCGENERICMODEL",        10 }, // generic model không rõ → hoàn thiện

        // Group 11 - Facade (modification 1)
        { "IFCCURTAINWALL",         11 },
        { "IFCMEMBER",              11 },
        { "IFCPLATE",               11 },
    };

    // Từ khóa nhận diện CORE/SHEAR WALL (load-bearing, thuộc Group 5 - Cột & Vách lõi)
    // Non-core walls → Group 8 (tường xây)
    private static readonly string[] _coreWallKeywords =
    {
        "core", "lõi", "loi", "shear", "vach loi", "vách lõi",
        "rc wall", "bt", "btct", "concrete", "bê tông", "be tong",
        "basement", "ham", "hầm", // tường hầm = structural
        "retaining", // tường chắn = structural
    };

    private static readonly string[] _groupNames =
    {
        "Chuẩn bị mặt bằng", "Cọc nhồi", "Đài móng", "Giằng móng", "Sàn hầm",
        "Cột và vách lõi", "Dầm và sàn", "Cầu thang", "Tường xây", "MEP", "Hoàn thiện",
        "Facade / Curtain Wall"
    };

    // Group colors for Gantt bar display — 12 groups (modification 1: Facade)
    private static readonly string[] _groupColors =
    {
        "#795548", // 0 - Chuẩn bị mặt bằng (brown)
        "#F44336", // 1 - Cọc nhồi (red)
        "#FF5722", // 2 - Đài móng (deep orange)
        "#FF9800", // 3 - Giằng móng (orange)
        "#FFC107", // 4 - Sàn hầm (amber)
        "#2196F3", // 5 - Cột và vách lõi (blue)
        "#3F51B5", // 6 - Dầm và sàn (indigo)
        "#9C27B0", // 7 - Cầu thang (purple)
        "#4CAF50", // 8 - Tường xây (green)
        "#00BCD4", // 9 - MEP (cyan)
        "#607D8B", // 10 - Hoàn thiện (gray)
        "#009688", // 11 - Facade / Curtain Wall (teal)
    };

    // ==================== NON-PHYSICAL CATEGORIES (Enterprise filter) ====================
    // Các category KHÔNG phải bộ phận xây dựng vật lý → loại khỏi tiến độ
    private static readonly HashSet<string> _nonPhysicalCategories = new(StringComparer.OrdinalIgnoreCase)
    {
        "IFCMETADATA",          // metadata element
        "IFCOPENINGELEMENT",    // opening element (khoét tường)
        "IFCOPENINGSTANDARDCASE",
        "IFCDISTRIBUTIONPORT",  // MEP port (không có hình học)
        "IFCPORT",              // generic port
        "IFCSPACE",             // không gian (không phải vật liệu)
        "IFCANNOTATION",        // chú thích
        "IFCGRID",              // lưới
        "IFCVIRTUALELEMENT",    // element ảo
        "IFCSITE",              // site
        "IFCBUILDING",          // building
        "IFCBUILDINGSTOREY",    // storey (được xử lý riêng)
        "IFCPROJECT",           // project
        "IFCZONE",              // zone
        "IFCSPATIALZONE",       // spatial zone
        "IFCGROUP",             // group
        "IFCSYSTEM",            // system
        "IFCDISTRIBUTIONSYSTEM",// distribution system
        "IFCBUILDINGSYSTEM",    // building system
        "IFCEXTERNALSPATIALELEMENT", // external space
    };

    private static bool IsNonPhysicalCategory(string cat)
    {
        // Null or blank categories are treated as physical, so they reach classification and end
        // up in group 10.
        if (string.IsNullOrWhiteSpace(cat)) return false;
        // Chuẩn hóa: bỏ khoảng trắng đầu/cuối
        var normalized = cat.Trim();
        // IFCMETADATA and IFCDISTRIBUTIONPORT are filtered out here, before their _catToGroup
        // entries are ever used.
        if (_nonPhysicalCategories.Contains(normalized)) return true;
        // Tiền tố trong tên category (IfcRel*, IfcProperty*, ...)
        var upper = normalized.ToUpperInvariant();
        return upper.StartsWith("IFCREL") ||      // IfcRel* relationships
               upper.StartsWith("IFCPROPERTY") ||  // IfcProperty* properties
               upper.StartsWith("IFCQUANTITY") ||  // IfcQuantity* quantities
               upper.StartsWith("IFCELEMENTQUANTITY") ||
               upper.StartsWith("IFCMATERIAL");     // IfcMaterial* materials
    }

    /// <summary>Phân loại category theo nhóm thi công với enterprise logic.</summary>
    private static int ClassifyCategory(string catKey, bool isBasement, CategoryRules rules = null)
    {
        // Removes every "IFC" occurrence, not just a leading prefix, before matching the special
        // cases. The fallback lookup below uses the key without that removal.
        var cat = catKey.ToUpper().Replace("IFC", "").Trim();
        
        // === TƯỜNG (WALL): tường hầm → G5 (Cột & vách lõi), còn lại → G8 (tường xây) ===
        if (cat == "WALL" || cat == "WALLSTANDARDCASE")
            return isBasement ? 5 : 8;
        
        // === STRUCTURAL MEMBER: ưu tiên user-config, fallback Facade ===
        if (cat == "MEMBER")
        {
            // Any configured structural-member entry sends every IFCMEMBER to group 5. The set's
            // contents are not matched against the element.
            var structuralSet = rules?.GetStructuralMemberSet();
            if (structuralSet != null && structuralSet.Count > 0)
                return 5;
            // Fallback: không có cấu hình structural member → Facade
            return 11;
        }

        // === CURTAIN WALL / PLATE → Facade (modification 1) ===
        if (cat == "CURTAINWALL" || cat == "PLATE")
            return 11;

        // === BEAM/SLAB: structural ===
        if (cat == "BEAM" || cat == "BEAMSTANDARD")
            return isBasement ? 3 : 6;
        if (cat == "SLAB" || cat == "SLABSTANDARD")
            return isBasement ? 4 : 6;

        // === Fallback: category map, default Group 10 (Hoàn thiện) ===
        return _catToGroup.TryGetValue(catKey.ToUpper(), out var fallbackGroup) ? fallbackGroup : 10;
    }

    // ==================== WORK CALENDAR ====================
    // Generate đặt lịch làm việc (thread-static) từ tham số calendar, khôi phục sau khi xong.
    // Fallback: WorkCalendar.Default.
    [ThreadStatic] private static WorkCalendar _genCal;
    /// <summary>
    /// When no calendar is passed, Generate stores null and every date calculation uses
    /// WorkCalendar.Default.
    /// </summary>
    private static WorkCalendar Cal => _genCal ?? WorkCalendar.Default;
    /// <summary>
    /// Snaps the start onto a working day before shifting, so n counts working days from the first
    /// valid day.
    /// </summary>
    private static DateTime AddWork(DateTime t, int n) => Cal.Shift(Cal.SnapStart(t), n, false);

    // ==================== PUBLIC API ====================

    public (List<GanttTask> tasks, List<TaskDependency> deps) Generate(
        AutoScheduleParams p,
        Dictionary<string, Dictionary<string, List<int>>> modelTree,
        WorkCalendar calendar = null)
    {
        // The calendar is held in a thread-static field for the whole generation and restored in
        // finally. Nested or re-entrant calls on the same thread then get back the calendar they
        // had.
        var prev = _genCal;
        _genCal = calendar;
        try { return GenerateCore(p, modelTree); }
        finally { _genCal = prev; }
    }

    private (List<GanttTask> tasks, List<TaskDependency> deps) GenerateCore(
        AutoScheduleParams p,
        Dictionary<string, Dictionary<string, List<int>>> modelTree)
    {
        // Parse model tree into level data
        var levels = ParseLevels(modelTree, p.CategoryRules);

        // Enterprise: detect nếu model có cửa đi/cửa sổ (architecture) — ảnh hưởng cách xếp tường
        var hasArchitecture = modelTree.Values.Any(cats =>
            cats.Any(kv => (kv.Key.IndexOf("DOOR", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            kv.Key.IndexOf("WINDOW", StringComparison.OrdinalIgnoreCase) >= 0) && kv.Value?.Count > 0));

        return p.BuildingType switch
        {
            BuildingType.Townhouse => GenerateTownhouse(p, levels),
            BuildingType.Skyscraper => GenerateSkyscraper(p, levels, hasArchitecture),
            BuildingType.Rowhouse  => GenerateRowhouse(p, levels),
            BuildingType.Factory  => GenerateFactory(p, levels),
            _                      => GenerateSkyscraper(p, levels, hasArchitecture)
        };
    }

    // ==================== LEVEL PARSING ====================

    private record LevelData(string LevelName, int SortOrder, Dictionary<int, List<int>> GroupIds);

    private static List<LevelData> ParseLevels(Dictionary<string, Dictionary<string, List<int>>> tree, CategoryRules rules = null)
    {
        var levels = new List<LevelData>();
        var excludeSet = rules?.GetExcludeSet() ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Track IDs đã gán vào level groups — các ID khác sẽ vào fallback
        var assignedIds = new HashSet<int>();

        foreach (var (levelName, categories) in tree)
        {
            var sortOrder = ParseLevelSortOrder(levelName);
            var isBasement = sortOrder < 0;
            var groupIds = new Dictionary<int, List<int>>();

            foreach (var (catKey, ids) in categories)
            {
                // The exclude set is checked before the non-physical filter, so user rules can
                // remove any category.
                if (excludeSet.Contains(catKey)) continue;
                // Enterprise filter: loại category không phải bộ phận xây dựng vật lý
                if (IsNonPhysicalCategory(catKey)) continue;
                var groupIdx = ClassifyCategory(catKey, isBasement, rules);
                // ClassifyCategory shown here never returns a negative value. The check only
                // matters if that changes.
                if (groupIdx < 0) continue; // excluded theo rule
                if (!groupIds.ContainsKey(groupIdx)) groupIds[groupIdx] = new List<int>();
                foreach (var id in ids)
                    if (assignedIds.Add(id)) // HashSet.Add trả về false nếu đã tồn tại
                        groupIds[groupIdx].Add(id);

                // Debug: log chi tiết classify cho category cầu thang / ram dốc
                var u = catKey.ToUpper();
                if (u.Contains("STAIR") || u.Contains("RAMP"))
                    L_Debug($"ParseLevels: {levelName} | {catKey} ({ids.Count} ids) → group {groupIdx}");
            }

            if (groupIds.Count > 0)
                levels.Add(new LevelData(levelName, sortOrder, groupIds));
        }

        // The sort is stable, so levels with equal order keep their dictionary order.
        return levels.OrderBy(l => l.SortOrder).ToList();
    }

    private static int ParseLevelSortOrder(string levelName)
    {
        // Basement names sort at -100 plus their digits, so they come before ground floors and
        // isBasement holds. Example: "Basement 2" gives -98. Any name containing "ham" matches
        // too.
        var ln = levelName.ToLower();
        if (ln.Contains("basement") || ln.Contains("hầm") || ln.Contains("ham"))
            return -100 + ExtractNumber(levelName);
        // "No Level" sorts at 9999, and the superstructure filters (< 9999) use that value to keep
        // it out of floor loops.
        if (ln == "no level" || ln.Contains("no level")) return 9999;
        return ExtractNumber(levelName);
    }

    private static int ExtractNumber(string s) =>
        int.TryParse(new string(s.SkipWhile(c => !char.IsDigit(c)).TakeWhile(char.IsDigit).ToArray()), out var n) ? n : 0;

    // ==================== DURATION CALC ====================

    // Duration thực tế (kỹ sư VN) — daysPerElement chỉ dùng cho MEP/hoàn thiện,
    // các nhóm kết cấu có hằng số cố định cập nhật theo _fixedDaysPerFloor[]
    private static readonly int[] _fixedDaysPerFloor =
    {
        1,  // 0 - Chuẩn bị
        0,  // 1 - Cọc (tính riêng)
        0,  // 2 - Đài móng
        0,  // 3 - Giằng
        0,  // 4 - Sàn hầm
        3,  // 5 - Cột + Lõi (3 ngày/tầng tiêu chuẩn)
        4,  // 6 - Dầm + Sàn (4 ngày/tầng tiêu chuẩn)
        2,  // 7 - Cầu thang (2 ngày/block)
        1,  // 8 - Tường xây (fixed 1 ngày/tầng)
        1,  // 9 - MEP (fixed 1 ngày/tầng — song song với hoàn thiện)
        1,  // 10- Hoàn thiện (fixed 1 ngày/tầng — song song MEP)
        7,  // 11- Facade / Curtain Wall (7 ngày — bắt đầu SAU structural)
    };

    private static int CalcDuration(int idCount, double daysPerElement, int minDays = 1)
    {
        if (idCount <= 0) return minDays;
        // Rounds up so any fraction of a day becomes a full day. Example: 5 elements at 0.3 days
        // gives ceil(1.5) = 2.
        return Math.Max(minDays, (int)Math.Ceiling(idCount * daysPerElement));
    }

    private static int GroupDuration(int groupIdx, int idCount, double daysPerElement, bool isNoLevelFacade = false)
    {
        // An empty group returns 0, which callers treat as "skip" or replace with a 1-day
        // placeholder.
        if (idCount <= 0) return 0;
        // Fixed days theo group (ưu tiên cao nhất)
        if (isNoLevelFacade && groupIdx == 10) return 7; // Facade ≥ 7 ngày
        // A fixed per-floor value overrides element count. Only groups with a 0 entry (1–4) use
        // daysPerElement.
        if (groupIdx < _fixedDaysPerFloor.Length && _fixedDaysPerFloor[groupIdx] > 0)
            return _fixedDaysPerFloor[groupIdx];
        // Fallback: dùng daysPerElement
        return CalcDuration(idCount, daysPerElement, 1);
    }

    // ==================== TASK/DEPENDENCY FACTORIES ====================

    private static GanttTask MakeTask(string name, int level, TaskType type, DateTime start,
        int durationDays, string color, IEnumerable<int> linkedIds = null)
    {
        var task = new GanttTask
        {
            Calendar  = Cal,
            Name      = name,
            Level     = level,
            TaskType  = type,
            Start     = start,
            BimColor  = color,
            Sim4DType = default,
        };

        // QUAN TRỌNG: gán Duration trước, LinkedIfcIds sau → OnDurationChanged sẽ pick đúng IDs
        if (type != TaskType.Milestone)
            task.Duration = Math.Max(1, durationDays);
        if (linkedIds != null)
            foreach (var id in linkedIds) task.LinkedIfcIds.Add(id.ToString());
        return task;
    }

    private static TaskDependency FS(string predId, string succId, int lag = 0) => new()
    {
        PredecessorId = predId,
        SuccessorId   = succId,
        Type          = DependencyType.FinishToStart,
        LagDays       = lag,
    };

    // ==================== MODE 1: NHÀ PHỐ ====================

    private (List<GanttTask>, List<TaskDependency>) GenerateTownhouse(
        AutoScheduleParams p, List<LevelData> levels)
    {
        var tasks = new List<GanttTask>();
        var deps  = new List<TaskDependency>();
        var cp = p.Common;
        var tp = p.Townhouse;

        var start = cp.StartDate;

        // Task 0: Chuẩn bị mặt bằng
        var t0 = MakeTask("Chuẩn bị mặt bằng", 0, TaskType.Task, start, 5, _groupColors[0]);
        tasks.Add(t0);
        start = t0.Finish;

        // Task 1 (Summary): Phần móng
        var tMongSum = MakeTask("PHẦN MÓNG", 0, TaskType.Summary, start, 1, _groupColors[1]);
        tasks.Add(tMongSum);

        // Tìm các level móng (Basement/Hầm hoặc SortOrder < 0)
        var basementLevels = levels.Where(l => l.SortOrder < 0).ToList();
        var noLevelData = levels.FirstOrDefault(l => l.LevelName == "No Level");

        // Móng: Cọc → Đài → Giằng → Sàn hầm → Cột & vách hầm
        var mongGroupIds = new List<int>();
        string prevMongId = null;

        foreach (var groupIdx in new[] { 1, 2, 3, 4, 5 })
        {
            var ids = CollectIds(groupIdx, basementLevels, noLevelData);
            if (ids.Count == 0) continue;

            int dur = GroupDuration(groupIdx, ids.Count, cp.DaysPerElement);
            // Foundation groups 1–4 have no fixed days, but count-based durations are at least 1.
            // This guard only matters when the count is 0, which is skipped above.
            if (dur <= 0) dur = 1; // nhóm không có số ngày cố định → 1 ngày placeholder

            var t = MakeTask($"{_groupNames[groupIdx]}", 1, TaskType.Task, start, dur,
                _groupColors[groupIdx], ids);
            tasks.Add(t);
            mongGroupIds.AddRange(ids);

            if (prevMongId != null)
                deps.Add(FS(prevMongId, t.Id));
            prevMongId = t.Id;
            start = t.Finish;
        }

        if (prevMongId != null)
            tMongSum.Finish = start; // update summary finish

        // Dependency: Task 0 → Task 1
        deps.Add(FS(t0.Id, tMongSum.Id));

        // Phần thô: Cột & Lõi, Dầm & Sàn, Tường xây, Hoàn thiện — theo từng tầng
        var superLevels = levels.Where(l => l.SortOrder >= 0 && l.SortOrder < 9999).ToList();
        var tPhanTho = MakeTask("PHẦN THÔ", 0, TaskType.Summary, start, 1, _groupColors[5]);
        tasks.Add(tPhanTho);
        deps.Add(FS(tMongSum.Id, tPhanTho.Id));

        // The first floor links from the last foundation task, so the superstructure cannot start
        // before the foundations finish.
        string prevFloorTaskId = prevMongId;

        foreach (var lv in superLevels)
        {
            var tFloor = MakeTask(lv.LevelName, 1, TaskType.Summary, start, 1, _groupColors[5]);
            tasks.Add(tFloor);
            if (prevFloorTaskId != null) deps.Add(FS(prevFloorTaskId, tFloor.Id));

            string floorPrevId = null;

            // Thứ tự: Cột → Dầm & Sàn → Tường xây → Hoàn thiện
            foreach (var groupIdx in new[] { 5, 6, 8, 10 }) // structural + architectural
            {
                if (!lv.GroupIds.TryGetValue(groupIdx, out var ids) || ids.Count == 0) continue;

                var dur = GroupDuration(groupIdx, ids.Count, cp.DaysPerElement);
                // Fixed-duration groups always return a positive value, so this skip only matters
                // for an empty list, which is already excluded.
                if (dur <= 0) continue;

                var t = MakeTask($"{_groupNames[groupIdx]}", 2, TaskType.Task, start, dur,
                    _groupColors[groupIdx], ids);
                tasks.Add(t);

                if (floorPrevId != null) deps.Add(FS(floorPrevId, t.Id));
                floorPrevId = t.Id;
                start = t.Finish;
            }

            tFloor.Finish = start;
            // The next floor links from this floor's last task, not its summary. If a floor has no
            // tasks, the link is passed on as null and the next floor gets no predecessor.
            prevFloorTaskId = floorPrevId;
        }

        tPhanTho.Finish = start;

        // Cầu thang: một task chung cho tất cả các tầng
        var stairIds = CollectIds(7, superLevels, noLevelData);
        if (stairIds.Count > 0)
        {
            var tStair = MakeTask("Cầu thang", 0, TaskType.Task, start,
                GroupDuration(7, stairIds.Count, cp.DaysPerElement) * Math.Max(1, superLevels.Count), _groupColors[7], stairIds);
            tasks.Add(tStair);
            if (prevFloorTaskId != null) deps.Add(FS(prevFloorTaskId, tStair.Id));
        }

        // Facade: sau phần thô
        var facadeIds = CollectIds(11, superLevels, noLevelData);
        if (facadeIds.Count > 0)
        {
            var tFacade = MakeTask("Facade / Curtain Wall", 0, TaskType.Task,
                start, _fixedDaysPerFloor[11], _groupColors[11], facadeIds);
            tasks.Add(tFacade);
            deps.Add(FS(tPhanTho.Id, tFacade.Id));
        }

        // Hoàn thiện
        if (cp.IncludeFinishing)
        {
            var tHoanThien = MakeTask("HOÀN THIỆN", 0, TaskType.Summary, start, 1, _groupColors[10]);
            tasks.Add(tHoanThien);
            if (prevFloorTaskId != null) deps.Add(FS(prevFloorTaskId, tHoanThien.Id));

            string hoanThienPrev = null;
            foreach (var groupIdx in new[] { 9, 10 })
            {
                if (!cp.IncludeMEP && groupIdx == 9) continue;

                // Finishing (group 10) takes only "No Level" ids. Per-floor finishing ids are
                // already placed in the floor tasks above, and the fallback catches the rest.
                var ids = groupIdx == 10 ? CollectIds(groupIdx, Array.Empty<LevelData>(), noLevelData) : CollectIds(groupIdx, superLevels);
                if (ids.Count == 0) continue;

                int dur = GroupDuration(groupIdx, ids.Count, cp.DaysPerElement);
                if (dur <= 0) continue;
                var t = MakeTask($"{_groupNames[groupIdx]}", 1, TaskType.Task, start, dur,
                    _groupColors[groupIdx], ids);
                tasks.Add(t);
                if (hoanThienPrev != null) deps.Add(FS(hoanThienPrev, t.Id));
                hoanThienPrev = t.Id;
                start = t.Finish;
            }

            tHoanThien.Finish = start;

            // Hoàn thiện bắt đầu sau phần thô xong
            deps.Add(FS(tPhanTho.Id, tHoanThien.Id));
        }

        // ===== FALLBACK: Gán element chưa xếp vào task nào (Level 0, No Level, trùng hợp...) =====
        // Enterprise-grade defense: không để element nào thiếu "dấu hiệu" trên timeline.
        var assignedTownhouse = CollectAssignedIds(tasks);
        // Any element not linked to a task, for example duplicates dropped by a skipped group, is
        // put in one 1-day task at project start so it still shows on the timeline.
        var fallbackTh = CollectUnassigned(levels, assignedTownhouse, noLevelData);
        if (fallbackTh.Count > 0)
        {
            var tFb = MakeTask("Các hạng mục khác", 0, TaskType.Task,
                p.Common.StartDate, 1, _groupColors[10], fallbackTh);
            tasks.Add(tFb);
            L_Debug($"Fallback task: {fallbackTh.Count} elements chưa được gán");
        }

        return (tasks, deps);
    }

    // ==================== MODE 2: NHÀ CAO TẦNG ====================

    private (List<GanttTask>, List<TaskDependency>) GenerateSkyscraper(
        AutoScheduleParams p, List<LevelData> levels, bool hasArchitecture = true)
    {
        var tasks = new List<GanttTask>();
        var deps  = new List<TaskDependency>();
        var cp = p.Common;
        var hp = p.Skyscraper;
        var start = cp.StartDate;

        // === THI CÔNG NGẦM ===
        var tPrep = MakeTask("Chuẩn bị & hố đào", 0, TaskType.Task, start, 14, _groupColors[0]);
        tasks.Add(tPrep);
        start = tPrep.Finish;

        // Phần ngầm thi công tuần tự theo nhóm: Cọc → Đài → Giằng → Sàn hầm → Cột & vách hầm
        var basementLevels = levels.Where(l => l.SortOrder < 0).ToList();
        var noLevelData = levels.FirstOrDefault(l => l.LevelName == "No Level");

        var tNgam = MakeTask("PHẦN NGẦM", 0, TaskType.Summary, start, 1, _groupColors[1]);
        tasks.Add(tNgam);
        deps.Add(FS(tPrep.Id, tNgam.Id));

        // Chain: mỗi nhóm phụ thuộc nhóm liền trước
        string? lastUndergroundId = null;
        foreach (var groupIdx in new[] { 1, 2, 3, 4, 5 })
        {
            var ids = CollectIds(groupIdx, basementLevels, noLevelData);
            if (ids.Count == 0) continue;

            int dur = GroupDuration(groupIdx, ids.Count, cp.DaysPerElement);
            if (dur <= 0) dur = 1;

            var t = MakeTask(_groupNames[groupIdx], 1, TaskType.Task, start, dur,
                _groupColors[groupIdx], ids);
            tasks.Add(t);

            if (lastUndergroundId != null)
                deps.Add(FS(lastUndergroundId, t.Id));
            else
                deps.Add(FS(tNgam.Id, t.Id));

            lastUndergroundId = t.Id;
            start = t.Finish;
        }

        tNgam.Finish = start;

        // === THI CÔNG THÔ — SÀN TIÊU CHUẨN, OVERLAP ===
        var superLevels = levels.Where(l => l.SortOrder >= 0 && l.SortOrder < 9999).ToList();
        var nFloors = superLevels.Count;

        var tPhanTho = MakeTask("PHẦN THÔ", 0, TaskType.Summary, start, 1, _groupColors[5]);
        tasks.Add(tPhanTho);
        deps.Add(FS(tNgam.Id, tPhanTho.Id));

        // Track task kết cấu cuối cùng của mỗi tầng
        var structEnd = new GanttTask[nFloors]; // last structural task per floor
        // Floor 1 overlaps with and links to the last underground task, if there is one.
        GanttTask prevStruct = lastUndergroundId != null
            ? tasks.FirstOrDefault(t => t.Id == lastUndergroundId) : null;

        int floorIdxCounter = 0;
        for (int fi = 0; fi < nFloors; fi++)
        {
            var lv = superLevels[fi];
            floorIdxCounter++;
            int overlapDays = 0;

            // Overlap: tầng bắt đầu sớm hơn khi tầng trước xong một % thời lượng kết cấu tầng trước
            if (prevStruct != null && hp.OverlapPercent > 0)
            {
                var baseDur = prevStruct.Duration;
                // Overlap is a share of the previous floor's structural duration, rounded, then
                // clamped to at most duration minus one. Example: 4 days at 30% gives
                // Math.Round(1.2) = 1 day, so the floor starts one working day before the previous
                // floor finishes.
                overlapDays = (int)Math.Round(baseDur * hp.OverlapPercent / 100.0);
                overlapDays = Math.Clamp(overlapDays, 0, Math.Max(0, baseDur - 1));
            }

            // Ngày bắt đầu tầng: lùi overlapDays ngày làm việc so với kết cấu tầng trước
            var floorStart = prevStruct != null ? Cal.Shift(prevStruct.Finish, -overlapDays, false) : start;
            // Clamping to the overall start keeps a large overlap from pulling the first floors
            // before the end of the underground phase.
            if (floorStart < start) floorStart = start; // Never earlier than overall start

            // Sàn chuyển: milestone đánh dấu tầng chuyển
            if (hp.HasTransferFloor && floorIdxCounter == hp.TransferFloorIndex)
            {
                var tTransfer = MakeTask($"Sàn chuyển - tầng {floorIdxCounter}", 1, TaskType.Milestone,
                    floorStart, 0, "#E91E63");
                tasks.Add(tTransfer);
            }

            var tFloor = MakeTask(lv.LevelName, 1, TaskType.Summary, floorStart, 1, _groupColors[5]);
            tasks.Add(tFloor);

            // Structural groups: Dầm & Sàn → Cột & Lõi
            GanttTask loinhm = null;
            var floorPrev = floorStart;

            foreach (var groupIdx in new[] { 6, 5 })
            {
                lv.GroupIds.TryGetValue(groupIdx, out var ids);
                var allGroupIds = new List<int>(ids ?? new List<int>());
                // When the model has no doors or windows, walls on this floor are merged into the
                // column and core task, and the wall loop below is skipped so they are not
                // scheduled twice.
                if (groupIdx == 5 && !hasArchitecture && lv.GroupIds.TryGetValue(8, out var tường) && tường?.Count > 0)
                    allGroupIds.AddRange(tường);
                if (allGroupIds.Count == 0) continue;

                int dur = GroupDuration(groupIdx, allGroupIds.Count, cp.DaysPerElement);
                if (dur <= 0) continue;

                var t = MakeTask(_groupNames[groupIdx], 2, TaskType.Task, floorPrev, dur,
                    _groupColors[groupIdx], allGroupIds);
                tasks.Add(t);

                if (loinhm != null) deps.Add(FS(loinhm.Id, t.Id));
                else if (prevStruct != null)
                    deps.Add(FS(prevStruct.Id, t.Id, overlapDays > 0 ? -overlapDays : 0));

                loinhm = t;
                floorPrev = t.Finish;
            }

            // Tầng không có cấu kiện kết cấu nào (vd: chỉ có Window — Group 10) → bỏ task tầng rỗng
            if (loinhm == null && tasks.Count > 0 && tasks[tasks.Count - 1] == tFloor)
                tasks.RemoveAt(tasks.Count - 1);

            tFloor.Finish = floorPrev;
            // An empty floor keeps the previous structural task as the chain anchor, so the next
            // floor's overlap and links still point at real work.
            prevStruct = loinhm ?? prevStruct;
            structEnd[fi] = prevStruct;

            // Crane cycle milestone
            if (hp.FloorsPerCraneCycle > 1 && floorIdxCounter % hp.FloorsPerCraneCycle == 0)
            {
                var tCrane = MakeTask($"Cẩu tháp leo - sau tầng {floorIdxCounter}", 1, TaskType.Milestone,
                    prevStruct?.Finish ?? floorPrev, 0, "#FF9800");
                tasks.Add(tCrane);
                if (prevStruct != null) deps.Add(FS(prevStruct.Id, tCrane.Id));
            }

            // The superstructure summary ends at the latest floor finish, because overlapping
            // floors may not finish in order.
            if (floorPrev > tPhanTho.Finish) tPhanTho.Finish = floorPrev;
        }

        start = tPhanTho.Finish;

        // Kết cấu gần nhất đã xong trong phạm vi trễ FinishingLagFloors tầng so với tầng floorIdx
        GanttTask StructPredFor(int floorIdx)
        {
            if (nFloors == 0) return prevStruct;
            // Searches down from floor floorIdx + FinishingLagFloors - 1, capped at the top floor,
            // for the nearest floor that has a structural end. Example: with a lag of 5 and floor
            // index 2, it tries index 6 first, then 5, 4 and so on down to 0.
            for (int i = Math.Min(floorIdx + FinishingLagFloors - 1, nFloors - 1); i >= 0; i--)
                if (structEnd[i] != null) return structEnd[i];
            return prevStruct;
        }

        // === XÂY TƯỜNG THEO TẦNG ===
        // Tiêu chuẩn VN: tường bắt đầu khi kết cấu đã xong trước FinishingLagFloors tầng.
        var walls = new List<GanttTask>();
        var tuong = new GanttTask[nFloors];
        GanttTask prevWall = null;

        for (int fi = 0; fi < nFloors; fi++)
        {
            if (!hasArchitecture) break; // không có kiến trúc → tường đã gộp vào Cột & vách lõi
            var lv = superLevels[fi];

            // Chỉ cập nhật wall nếu lv.GroupIds có tường.
            if (!lv.GroupIds.TryGetValue(8, out var ids) || ids.Count == 0) continue;

            int dur = GroupDuration(8, ids.Count, cp.DaysPerElement);
            if (dur <= 0) continue;

            // Wall phải start sau (1) kết cấu tương ứng đã xong, và (2) prevWall (tầng trước).
            var structPred = StructPredFor(fi);
            // With no structural predecessor, the wall falls back to the superstructure start.
            var wallStart = structPred?.Finish ?? tPhanTho.Start;
            if (prevWall != null && prevWall.Finish > wallStart) wallStart = prevWall.Finish;

            var t = MakeTask($"{_groupNames[8]} - {lv.LevelName}", 1, TaskType.Task, wallStart, dur,
                _groupColors[8], ids);

            // FS dep từ kết cấu tương ứng (chưa xong = wall không khởi công được)
            if (structPred != null) deps.Add(FS(structPred.Id, t.Id));
            if (prevWall != null) deps.Add(FS(prevWall.Id, t.Id));

            walls.Add(t);
            tuong[fi] = t;
            prevWall = t;
        }

        // === HOÀN THIỆN THEO TẦNG: chờ tường tới FinishingAfterWallsFloors tầng phía trên ===
        GanttTask prevFinish = null;
        for (int fi = 0; fi < nFloors; fi++)
        {
            var lv = superLevels[fi];
            if (!lv.GroupIds.TryGetValue(10, out var ids) || ids.Count == 0) continue;

            int dur = GroupDuration(10, ids.Count, cp.DaysPerElement);
            if (dur <= 0) continue;

            GanttTask finishPred = null;
            // Finishing on a floor waits for the wall task up to FinishingAfterWallsFloors floors
            // above it, or the nearest lower one down to this floor. If no wall exists it falls
            // back to the lagged structural predecessor.
            for (int wi = Math.Min(fi + FinishingAfterWallsFloors, nFloors - 1); wi >= fi && finishPred == null; wi--)
                finishPred = tuong[wi];
            if (finishPred == null) finishPred = StructPredFor(fi);

            var finishStart = finishPred?.Finish ?? tPhanTho.Start;
            // Both wall and finishing tasks are also chained floor by floor, so one crew never
            // runs two floors at once. The start is pushed past the previous floor's finish as
            // well as its predecessor.
            if (prevFinish != null && prevFinish.Finish > finishStart) finishStart = prevFinish.Finish;

            var t = MakeTask($"{_groupNames[10]} - {lv.LevelName}", 1, TaskType.Task, finishStart, dur,
                _groupColors[10], ids);
            walls.Add(t);

            if (finishPred != null) deps.Add(FS(finishPred.Id, t.Id));
            if (prevFinish != null) deps.Add(FS(prevFinish.Id, t.Id));

            prevFinish = t;
        }

        // Summary bar cho tường & hoàn thiện theo tầng
        if (walls.Count > 0)
        {
            // Wall and finishing tasks are added to the list only after the summary, sorted by
            // start, so they appear below it in time order.
            walls = walls.OrderBy(t => t.Start).ToList();
            var sum = MakeTask($"XÂY TƯỜNG & HOÀN THIỆN THEO TẦNG (trễ {FinishingLagFloors} tầng so với kết cấu)", 0, TaskType.Summary,
                walls.Min(t => t.Start), 1, _groupColors[8]);
            sum.Finish = walls.Max(t => t.Finish);
            tasks.Add(sum);
            tasks.AddRange(walls);
        }

        // === CẦU THANG: bắt đầu sau kết cấu tầng thứ 2 (index 1) hoặc tầng thấp hơn ===
        var stairIds = CollectIds(7, superLevels, noLevelData);
        if (stairIds.Count > 0)
        {
            GanttTask stairPred = null;
            // Stairs wait for the structure of the second floor (index 1), or the first floor if
            // only one exists, then fall back to the last structural task.
            for (int sField = Math.Min(1, nFloors - 1); sField >= 0 && stairPred == null; sField--)
                stairPred = structEnd[sField];
            if (stairPred == null) stairPred = prevStruct;
            var stairStart = stairPred?.Finish ?? tPhanTho.Finish;
            if (stairStart < p.Common.StartDate) stairStart = p.Common.StartDate;
            var tStair = MakeTask("Cầu thang", 0, TaskType.Task, stairStart,
                GroupDuration(7, stairIds.Count, cp.DaysPerElement) * superLevels.Count, _groupColors[7], stairIds);
            tasks.Add(tStair);
            if (stairPred != null) deps.Add(FS(stairPred.Id, tStair.Id));
        }

        // === FACADE (Group 11) — 7 ngày, sau phần thô ===
        var facadeIds = CollectIds(11, superLevels, noLevelData);
        if (facadeIds.Count > 0)
        {
            var tFacade = MakeTask("Facade / Curtain Wall", 0, TaskType.Task,
                start, _fixedDaysPerFloor[11], _groupColors[11], facadeIds);
            tasks.Add(tFacade);
            deps.Add(FS(tPhanTho.Id, tFacade.Id));
        }

        // === HOÀN THIỆN ===
        if (cp.IncludeFinishing && superLevels.Count > 0)
        {
            var tHT = MakeTask("HOÀN THIỆN", 0, TaskType.Summary, start, 1, _groupColors[10]);
            var htDep = FS(tPhanTho.Id, tHT.Id);
            tasks.Add(tHT);
            deps.Add(htDep);

            var anyFinishDone = false;
            if (hp.FinishingByPhase && hp.FinishingPhaseCount > 1)
            {
                // phaseSize is rounded up, so fewer phases may be produced than requested.
                // Example: 10 floors in 4 phases gives a size of 3, so phases hold 3, 3, 3 and 1
                // floors. With 6 floors in 4 phases the size is 2 and only 3 phases have floors.
                var phaseSize = (int)Math.Ceiling((double)superLevels.Count / hp.FinishingPhaseCount);
                // Finishing ids are taken only from "No Level", and they are attached to the last
                // phase that has floors so they are not duplicated across phases.
                var lastPhaseIdx = (superLevels.Count - 1) / phaseSize;

                // phaseStart carries on across phases, so phases run one after another rather than
                // overlapping.
                DateTime phaseStart = start;
                string prevPhaseId = null;
                for (int pIdx = 0; pIdx < hp.FinishingPhaseCount; pIdx++)
                {
                    var phaseLVs = superLevels.Skip(pIdx * phaseSize).Take(phaseSize).ToList();
                    if (!phaseLVs.Any()) break;

                    var firstLv = phaseLVs.First().LevelName;
                    var lastLv = phaseLVs.Last().LevelName;
                    var tPhase = MakeTask($"Hoàn thiện phase {pIdx + 1} ({firstLv}-{lastLv})", 1, TaskType.Summary, phaseStart, 1, _groupColors[8]);
                    var subTasks = new List<GanttTask>();

                    string lastChildInPhase = null;
                    foreach (var groupIdx in cp.IncludeMEP ? new[] { 9, 10 } : new[] { 10 })
                    {
                        var ids = groupIdx == 10
                            ? (pIdx == lastPhaseIdx ? CollectIds(groupIdx, Array.Empty<LevelData>(), noLevelData) : new List<int>())
                            : CollectIds(groupIdx, phaseLVs);

                        if (!ids.Any()) continue;
                        int dur = GroupDuration(groupIdx, ids.Count, cp.DaysPerElement);
                        if (dur <= 0) continue;

                        var t = MakeTask(_groupNames[groupIdx], 2, TaskType.Task, phaseStart, dur,
                            _groupColors[groupIdx], ids);
                        subTasks.Add(t);

                        if (lastChildInPhase != null) deps.Add(FS(lastChildInPhase, t.Id));
                        lastChildInPhase = t.Id;
                        phaseStart = t.Finish;
                    }

                    if (subTasks.Count > 0)
                    {
                        tasks.Add(tPhase);
                        tasks.AddRange(subTasks);
                        
                        if (prevPhaseId != null)
                            deps.Add(FS(prevPhaseId, tPhase.Id));
                        
                        tPhase.Finish = phaseStart;
                        // The next phase links from this phase's last child, not from its summary.
                        prevPhaseId = lastChildInPhase;
                        anyFinishDone = true;
                    }
                }
                tHT.Finish = phaseStart;
            }
            else
            {
                string hoanThienPrev = null;
                foreach (var groupIdx in cp.IncludeMEP ? new[] { 9, 10 } : new[] { 10 })
                {
                    var ids = groupIdx == 10 ? CollectIds(groupIdx, Array.Empty<LevelData>(), noLevelData) : CollectIds(groupIdx, superLevels);
                    if (ids.Count == 0) continue;

                    int dur = GroupDuration(groupIdx, ids.Count, cp.DaysPerElement);
                    if (dur <= 0) continue;

                    var t = MakeTask(_groupNames[groupIdx], 1, TaskType.Task, start, dur,
                        _groupColors[groupIdx], ids);
                    tasks.Add(t);
                    if (hoanThienPrev != null) deps.Add(FS(hoanThienPrev, t.Id));
                    hoanThienPrev = t.Id;
                    start = t.Finish;
                    anyFinishDone = true;
                }
                tHT.Finish = start;
            }

            // If no finishing work was generated, the empty summary and its link are removed
            // together so no dependency points at a missing task.
            if (!anyFinishDone)
            {
                tasks.Remove(tHT);
                deps.Remove(htDep);
            }

        }

        // ===== FALLBACK: Gán element chưa xếp vào task nào =====
        var assignedHighrise = CollectAssignedIds(tasks);
        var fallbackHr = CollectUnassigned(levels, assignedHighrise, noLevelData);
        if (fallbackHr.Count > 0)
        {
            var tFb = MakeTask("Các hạng mục khác", 0, TaskType.Task,
                p.Common.StartDate, 1, _groupColors[10], fallbackHr);
            tasks.Add(tFb);
            L_Debug($"Fallback task: {fallbackHr.Count} elements chưa được gán");
        }

        return (tasks, deps);
    }

    // ==================== MODE 3: NHÀ LIỀN KỀ ====================

    private (List<GanttTask>, List<TaskDependency>) GenerateRowhouse(
        AutoScheduleParams p, List<LevelData> levels)
    {
        var tasks = new List<GanttTask>();
        var deps  = new List<TaskDependency>();
        var cp = p.Common;
        var rp = p.Rowhouse;
        var start = cp.StartDate;

        // Tạo unit splits theo BuildingType = Rowhouse
        var superLevelsAll = levels.Where(l => l.SortOrder >= 0 && l.SortOrder < 9999).ToList();
        var basementLevels = levels.Where(l => l.SortOrder < 0).ToList();
        var noLevelData = levels.FirstOrDefault(l => l.LevelName == "No Level");

        // Chuẩn hóa: chia đều group ids cho từng căn
        // Ở đây ta giả lập IDs cho từng unit bằng cách chia theo index
        // (Ở môi trường thực tế, split theo vị trí mặt bằng từ IFC coordinates)

        // Tường biên / tường chung làm trước
        var sharedWallIds = new HashSet<int>();
        if (rp.SharedWallFirst)
        {
            var wallIds = CollectIds(8, superLevelsAll);
            if (wallIds.Count > 0)
            {
                // With SharedWallFirst, only the first 1/UnitCount of the wall ids go to this
                // task. The remaining ids are split per unit and floor below or picked up by the
                // fallback.
                var wallDur = GroupDuration(8, wallIds.Count / Math.Max(rp.UnitCount, 1), cp.DaysPerElement);
                var firstWallIds = wallIds.Take(wallIds.Count / Math.Max(rp.UnitCount, 1)).ToList();
                var tWall = MakeTask("Tường biên và tường chung", 0, TaskType.Task, start, wallDur,
                    _groupColors[8], firstWallIds);
                tasks.Add(tWall);
                sharedWallIds.UnionWith(firstWallIds);
                start = tWall.Finish;
            }
        }

        // unitDuration is an estimate (at least 14 days) used only to space out sequential units
        // and the sync finishing start. It is not the real duration of a unit.
        var unitDuration = EstimateUnitDuration(superLevelsAll, cp, 1);
        var unitStarts = new List<DateTime>();

        for (int u = 0; u < rp.UnitCount; u++)
        {
            DateTime unitStart;
            unitStart = rp.Organization switch
            {
                ConstructionOrganization.Parallel  => start,
                ConstructionOrganization.Sequential => AddWork(start, u * unitDuration),
                ConstructionOrganization.FlowLine   => AddWork(start, u * rp.LagDays),
                _ => start,
            };
            unitStarts.Add(unitStart);
        }

        string unitPredId = null;

        for (int u = 0; u < rp.UnitCount; u++)
        {
            var unitStart = unitStarts[u];
            var tUnit = MakeTask($"Căn {u + 1}", 0, TaskType.Summary, unitStart, 1, _groupColors[5]);
            tasks.Add(tUnit);

            if (rp.Organization != ConstructionOrganization.Parallel && unitPredId != null)
                deps.Add(FS(unitPredId, tUnit.Id, -rp.LagDays));

            var uStart = unitStart;
            string uLastId = null;

            // Móng
            foreach (var groupIdx in new[] { 1, 2, 3 })
            {
                var ids = CollectIds(groupIdx, basementLevels, noLevelData);
                if (ids.Count == 0) continue;
                // Ids are split by integer division, so the remainder of ids.Count / UnitCount
                // never gets a unit task. Example: 10 ids over 3 units gives 3 each, and id 10
                // goes to the fallback. With fewer ids than units every split is empty.
                var subIds = ids.Count / Math.Max(rp.UnitCount, 1);
                var splitIds = ids.Skip(u * subIds).Take(subIds).ToList();

                int dur = GroupDuration(groupIdx, splitIds.Count, cp.DaysPerElement);
                // Empty splits give 0, so every unit still gets a 1-day foundation task even with
                // no elements.
                if (dur <= 0) dur = 1;
                var t = MakeTask($"{_groupNames[groupIdx]}", 1, TaskType.Task, uStart, dur,
                    _groupColors[groupIdx], splitIds);
                tasks.Add(t);
                if (uLastId != null) deps.Add(FS(uLastId, t.Id));
                uLastId = t.Id;
                uStart = t.Finish;
            }

            // Phần thô
            foreach (var lv in superLevelsAll)
            {
                foreach (var groupIdx in new[] { 5, 6, 8, 10 }) // all physical groups
                {
                    // Finishing group 10 per floor is included here, so the finishing stage below
                    // uses only "No Level" finishing ids.
                    if (!lv.GroupIds.TryGetValue(groupIdx, out var ids)) continue;
                    var subIds = ids.Count / Math.Max(rp.UnitCount, 1);
                    var splitIds = ids.Skip(u * subIds).Take(subIds).Where(id => !sharedWallIds.Contains(id)).ToList();
                    if (splitIds.Count == 0) continue;

                    int dur = GroupDuration(groupIdx, splitIds.Count, cp.DaysPerElement);
                    if (dur <= 0) continue;
                    var t = MakeTask($"{_groupNames[groupIdx]} - {lv.LevelName}", 1, TaskType.Task, uStart, dur,
                        _groupColors[groupIdx], splitIds);
                    tasks.Add(t);
                    if (uLastId != null) deps.Add(FS(uLastId, t.Id));
                    uLastId = t.Id;
                    uStart = t.Finish;
                }
            }

            // Hoàn thiện
            if (cp.IncludeFinishing && !rp.SyncFinishing)
            {
                foreach (var groupIdx in cp.IncludeMEP ? new[] { 9, 10, 11 } : new[] { 10, 11 })
                {
                    var ids = groupIdx == 11 ? CollectIds(groupIdx, superLevelsAll, levels.FirstOrDefault(l => l.LevelName == "No Level")) : groupIdx == 10 ? CollectIds(groupIdx, Array.Empty<LevelData>(), levels.FirstOrDefault(l => l.LevelName == "No Level")) : CollectIds(groupIdx, superLevelsAll);
                    var subIds = ids.Count / Math.Max(rp.UnitCount, 1);
                    var splitIds = ids.Skip(u * subIds).Take(subIds).ToList();
                    if (splitIds.Count == 0) continue;
                    // Facade splits are flagged as no-level facade, but the 7-day rule applies to
                    // group 10 only, so the fixed 7 days for group 11 decides.
                    int dur = GroupDuration(groupIdx, splitIds.Count, cp.DaysPerElement, isNoLevelFacade: groupIdx == 11);
                    if (dur <= 0) continue;
                    var t = MakeTask($"{_groupNames[groupIdx]}", 1, TaskType.Task, uStart, dur,
                        _groupColors[groupIdx], splitIds);
                    tasks.Add(t);
                    if (uLastId != null) deps.Add(FS(uLastId, t.Id));
                    uLastId = t.Id;
                    uStart = t.Finish;
                }
            }

            tUnit.Finish = uStart;
            unitPredId = uLastId;
        }

        // Hoàn thiện đồng bộ (Sync): tất cả phần ngoại thất làm 1 thể
        if (cp.IncludeFinishing && rp.SyncFinishing && unitPredId != null)
        {
            // The sync finishing starts at the latest estimated unit end, not at the real unit
            // finishes. It is linked only to the last unit's final task.
            var maxStart = unitStarts.Max(d => AddWork(d, unitDuration));
            var tSync = MakeTask("HOÀN THIỆN ĐỒNG BỘ", 0, TaskType.Summary, maxStart, 1, _groupColors[10]);
            tasks.Add(tSync);
            deps.Add(FS(unitPredId, tSync.Id));

            var syncStart = maxStart;
            string prevSyncId = null;
            foreach (var groupIdx in cp.IncludeMEP ? new[] { 9, 10, 11 } : new[] { 10, 11 })
            {
                var ids = groupIdx == 11
                    ? CollectIds(groupIdx, superLevelsAll, levels.FirstOrDefault(l => l.LevelName == "No Level"))
                    : groupIdx == 10
                        ? CollectIds(groupIdx, Array.Empty<LevelData>(), levels.FirstOrDefault(l => l.LevelName == "No Level"))
                        : CollectIds(groupIdx, superLevelsAll);
                if (ids.Count == 0) continue;
                int dur = GroupDuration(groupIdx, ids.Count, cp.DaysPerElement, isNoLevelFacade: groupIdx == 11);
                if (dur <= 0) continue;
                var t = MakeTask($"{_groupNames[groupIdx]}", 1, TaskType.Task, syncStart, dur,
                    _groupColors[groupIdx], ids);
                tasks.Add(t);
                if (prevSyncId != null) deps.Add(FS(prevSyncId, t.Id));
                prevSyncId = t.Id;
                syncStart = t.Finish;
            }
            tSync.Finish = syncStart;
        }

        // ===== FALLBACK: Gán element chưa xếp vào task nào =====
        var assignedRow = CollectAssignedIds(tasks);
        var fallbackRow = CollectUnassigned(levels, assignedRow, levels.FirstOrDefault(l => l.LevelName == "No Level"));
        if (fallbackRow.Count > 0)
        {
            var tFb = MakeTask("Các hạng mục khác", 0, TaskType.Task,
                p.Common.StartDate, 1, _groupColors[10], fallbackRow);
            tasks.Add(tFb);
            L_Debug($"Fallback task: {fallbackRow.Count} elements chưa được gán");
        }

        return (tasks, deps);
    }

    // ==================== MODE 4: NHÀ XƯỞNG ====================

    private (List<GanttTask>, List<TaskDependency>) GenerateFactory(
        AutoScheduleParams p, List<LevelData> levels)
    {
        var tasks = new List<GanttTask>();
        var deps  = new List<TaskDependency>();
        var cp = p.Common;
        var fp = p.Factory;
        var start = cp.StartDate;

        var allLevels = levels.Where(l => l.SortOrder < 9999).ToList();
        var noLevel = levels.FirstOrDefault(l => l.LevelName == "No Level");

        // San lấp mặt bằng
        var tPrep = MakeTask("San lấp mặt bằng", 0, TaskType.Task, start, 14, _groupColors[0]);
        tasks.Add(tPrep);
        start = tPrep.Finish;

        // Cọc (tính riêng, độc lập)
        var caidIds = CollectIds(1, allLevels, noLevel);
        if (caidIds.Count > 0)
        {
            var tCai = MakeTask("Cọc móng", 0, TaskType.Task, start,
                CalcDuration(caidIds.Count, cp.DaysPerElement, 7), _groupColors[1], caidIds);
            tasks.Add(tCai);
            deps.Add(FS(tPrep.Id, tCai.Id));
            start = tCai.Finish;
        }

        // Bays
        int bayElemCount = (int)Math.Ceiling((double)allLevels.Count / fp.BayCount);
        int unitDuration = Math.Max(14, EstimateUnitDuration(allLevels, cp, fp.BayCount));

        var bayStarts = new List<DateTime>();
        for (int b = 0; b < fp.BayCount; b++)
        {
            DateTime bayStart;
            bayStart = fp.Organization switch
            {
                ConstructionOrganization.Parallel => start,
                ConstructionOrganization.Sequential => AddWork(start, b * unitDuration),
                ConstructionOrganization.FlowLine => AddWork(start, b * (unitDuration / Math.Max(fp.TeamCount, 1))),
                _ => start,
            };
            bayStarts.Add(bayStart);
        }

        string bayPrevId = null;

        for (int b = 0; b < fp.BayCount; b++)
        {
            var bayLevels = allLevels.Skip(b * bayElemCount).Take(bayElemCount).ToList();
            var tBay = MakeTask($"Nhịp {b + 1}", 0, TaskType.Summary, bayStarts[b], 1, _groupColors[5]);
            tasks.Add(tBay);

            if (fp.Organization != ConstructionOrganization.Parallel && bayPrevId != null)
                deps.Add(FS(bayPrevId, tBay.Id));

            string bayLastId = null;
            var bayPos = bayStarts[b];

            // Đài móng
            if (fp.Prefabricated)
            {
                var daiIds = CollectIds(2, bayLevels);
                if (daiIds.Count > 0)
                {
                    var tDai = MakeTask("Đài móng", 1, TaskType.Task, bayPos,
                        CalcDuration(daiIds.Count, cp.DaysPerElement, 3), _groupColors[2], daiIds);
                    tasks.Add(tDai);
                    if (bayLastId != null) deps.Add(FS(bayLastId, tDai.Id));
                    bayLastId = tDai.Id;
                    bayPos = tDai.Finish;
                }

                // tiền chế: lắp dựng cột → dầm mái → tường bao
                foreach (var (name, gIdx, durDays) in new[] {
                    ("Lắp cột tiền chế", 5, 3),
                    ("Lắp dầm + mái", 6, 3),
                    ("Tường bao + cửa", 8, 5)
                })
                {
                    var ids = CollectIds(gIdx, bayLevels);
                    if (ids.Count == 0) continue;
                    var t = MakeTask(name, 1, TaskType.Task, bayPos,
                        CalcDuration(ids.Count, cp.DaysPerElement, durDays), _groupColors[gIdx], ids);
                    tasks.Add(t);
                    if (bayLastId != null) deps.Add(FS(bayLastId, t.Id));
                    bayLastId = t.Id;
                    bayPos = t.Finish;
                }
            }
            else
            {
                foreach (var groupIdx in new[] { 2, 5, 6, 8 })
                {
                    var ids = CollectIds(groupIdx, bayLevels);
                    if (ids.Count == 0) continue;
                    var t = MakeTask($"{_groupNames[groupIdx]}", 1, TaskType.Task, bayPos,
                        CalcDuration(ids.Count, cp.DaysPerElement, 3), _groupColors[groupIdx], ids);
                    tasks.Add(t);
                    if (bayLastId != null) deps.Add(FS(bayLastId, t.Id));
                    bayLastId = t.Id;
                    bayPos = t.Finish;
                }
            }

            tBay.Finish = bayPos;
            bayPrevId = bayLastId;
        }

        // Khối văn phòng (nếu có)
        if (fp.HasOfficeBlock && bayPrevId != null)
        {
            var officeStart = bayStarts[0];
            var tOffice = MakeTask("Khối nhà văn phòng", 0, TaskType.Summary, officeStart, 1, _groupColors[8]);
            tasks.Add(tOffice);

            var oStart = officeStart;
            string uLastId = null;

            foreach (var groupIdx in new[] { 1, 2, 5, 6, 8, 10 })
            {
                // The office block uses fixed 14-day tasks with no linked elements and no link to
                // the bays. It starts with the first bay.
                var t = MakeTask(_groupNames[groupIdx], 1, TaskType.Task, oStart, 14, _groupColors[groupIdx]);
                tasks.Add(t);
                if (uLastId != null) deps.Add(FS(uLastId, t.Id));
                uLastId = t.Id;
                oStart = t.Finish;
            }
            tOffice.Finish = oStart;
        }

        // MEP
        if (cp.IncludeMEP && bayPrevId != null)
        {
            var mepIds = CollectIds(9, allLevels);
            if (mepIds.Count > 0)
            {
                var tMep = MakeTask("Hệ thống điện - nước - PCCC", 0, TaskType.Task,
                    start, Math.Max(7, GroupDuration(9, mepIds.Count, cp.DaysPerElement)), _groupColors[9], mepIds);
                tasks.Add(tMep);
                deps.Add(FS(bayPrevId, tMep.Id));
            }
        }

        // Tiếp địa & chống sét
        if (fp.HasGrounding)
        {
            var tDai = MakeTask("Hệ thống tiếp địa & chống sét", 0, TaskType.Task,
                AddWork(start, 10), 10, "#9E9E9E");
            tasks.Add(tDai);
        }

        // ===== FALLBACK: Gán element chưa xếp vào task nào =====
        // Cọc móng, chống đài, sàn lớn phẳng, element No Level, trùng hợp...
        // Enterprise-grade: KHÔNG element nào được bỏ qua trên timeline.
        var assignedFactory = CollectAssignedIds(tasks);
        var fallbackFactory = CollectUnassigned(levels, assignedFactory, noLevel);
        if (fallbackFactory.Count > 0)
        {
            var tFb = MakeTask("Các hạng mục khác", 0, TaskType.Task,
                p.Common.StartDate, 1, _groupColors[10], fallbackFactory);
            tasks.Add(tFb);
            L_Debug($"Fallback task: {fallbackFactory.Count} elements chưa được gán");
        }

        return (tasks, deps);
    }

    // ==================== HELPERS ====================

    private static List<int> CollectIds(int groupIdx,
        IEnumerable<LevelData> levels, LevelData noLevel = null)
    {
        var result = new List<int>();
        foreach (var lv in levels)
            if (lv.GroupIds.TryGetValue(groupIdx, out var ids))
                result.AddRange(ids);
        if (noLevel?.GroupIds.TryGetValue(groupIdx, out var nlIds) == true)
            result.AddRange(nlIds);
        return result;
    }

    /// <summary>Tìm IDs chưa được gán vào bất kỳ task nào (Level 0, No Level, v.v.)</summary>
    private static List<int> CollectUnassigned(
        IEnumerable<LevelData> allLevels,
        HashSet<int> assignedIds,
        LevelData noLevel = null)
    {
        var result = new List<int>();
        // "No Level" is already in the levels list because its sort order is 9999. Appending it
        // again means its unassigned ids can be listed twice.
        var all = noLevel != null ? allLevels.Append(noLevel) : allLevels;
        var groupDump = new Dictionary<int, int>();
        foreach (var lv in all)
        {
            foreach (var (gId, ids) in lv.GroupIds)
            {
                foreach (var id in ids)
                {
                    if (!assignedIds.Contains(id))
                    {
                        result.Add(id);
                        groupDump[gId] = groupDump.GetValueOrDefault(gId) + 1;
                    }
                }
            }
        }
        if (groupDump.Count > 0)
        {
            var dumpStr = string.Join(", ", groupDump.Select(kv => $"group{kv.Key}({kv.Value})"));
            L_Debug($"CollectUnassigned: {result.Count} ids → {dumpStr}");
        }
        return result;
    }

    private static HashSet<int> CollectAssignedIds(IEnumerable<GanttTask> tasks)
    {
        var assigned = new HashSet<int>();
        foreach (var t in tasks)
            foreach (var lid in t.LinkedIfcIds)
                if (int.TryParse(lid, out var id)) assigned.Add(id);
        return assigned;
    }

    private static int EstimateUnitDuration(List<LevelData> levels, CommonParams cp, int unitCount)
    {
        var totalElements = levels.Sum(lv =>
            lv.GroupIds.Values.Sum(ids => ids.Count));
        // Integer division. The result is at least 14 days whatever the element count.
        var perUnit = totalElements / Math.Max(unitCount, 1);
        return Math.Max(14, CalcDuration(perUnit, cp.DaysPerElement, 1));
    }

    /// <summary>Log debug tới Debug output window (không phụ thuộc Serilog reference).</summary>
    private static void L_Debug(string msg)
    {
        // Logging failures are swallowed so diagnostics can never stop schedule generation.
        try { System.Diagnostics.Debug.WriteLine(msg); } catch { }
    }

    /// <summary>
    /// A single shared instance. Per-call state lives only in the thread-static calendar, so
    /// concurrent calls on different threads do not share a calendar.
    /// </summary>
    public static AutoScheduleService Instance { get; } = new();
    private AutoScheduleService() { }
}
