using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using GalvoFen.Browsers;
using GalvoFen.Schedules;
using GalvoFen.Services;
using GalvoFen.ViewModels;

namespace GalvoFen.Find;

/// <summary>
/// Find: tìm kiếm, lọc, đếm, chọn và cách ly cấu kiện theo thuộc tính thông số (giống Find của Revit),
/// nhưng trong mô hình IFC đã nạp trên GalvoFen. Mọi dữ liệu đều lấy từ PsetsDataService.Instance.
///
/// Điều kiện nối bằng AND/OR: mỗi OR mở một nhóm AND mới; cấu kiện khớp khi khớp hết một nhóm.
/// </summary>
public static class FindEngine
{
    /// <summary>Nhóm đặc biệt: thuộc tính chung (mô hình, tầng, loại IFC, ID) của mọi cấu kiện.</summary>
    public const string ItemCategory = "Item";
    /// <summary>Nhóm đặc biệt: biến Qto dùng chung của bảng khối lượng GalvoFen.</summary>
    public const string QtoCategory = "Qto chung";
    /// <summary>Nhóm đặc biệt: mọi nhóm thuộc tính.</summary>
    public const string AnyCategory = "*";
    /// <summary>Thuộc tính đặc biệt: mọi thuộc tính của nhóm đã chọn.</summary>
    public const string AnyProperty = "*";

    // Khóa thuộc tính trong nhóm "Item" — là tên lưu thật đặt bằng mã, không dịch theo ngôn ngữ.
    public const string PropModel = "Model";
    public const string PropLevel = "Level";
    public const string PropIfcClass = "IFC Class";
    public const string PropElementId = "Element ID";
    public const string PropExpressId = "Express ID";

    /// <summary>Lớp phi vật thể (Project / Site / Building): không phải cấu kiện, không nằm trong tầng.</summary>
    public const string NonPhysicalCategory = "IfcMetadata";

    /// <summary>Số cấu kiện mỗi loại IFC lấy mẫu để dựng danh mục — đủ phủ mọi nhóm thuộc tính có trong mô hình.</summary>
    private const int CatalogSamplePerClass = 250;

    private static bool _wired;
    private static bool _beltarixWired;
    private static System.Windows.Threading.DispatcherTimer _debounce;
    private static int _lastBeltarixCount = -1;

    /// <summary>Gộp các lần đổi liên tiếp (một đợt nạp model) thành một lần báo.</summary>
    private const int DebounceMs = 700;

    public const string BeltarixModelName = "GalvoFen";

    private static Boolean IsNonPhysical(String typeName) => String.Equals(typeName, NonPhysicalCategory, StringComparison.OrdinalIgnoreCase);

    public static event Action DataChanged;
    public static Int32 DataVersion { get; private set; }

    /// <summary>
    /// Gắn theo dõi thay đổi dữ liệu cây thuộc tính. Gọi được nhiều lần; chỉ gắn một lần duy nhất.
    /// Đổi do nạp lại model (một đợt nạp bắn nhiều sự kiện) được gộp lại chỉ còn một lần.
    /// </summary>
    public static void EnsureWired()
    {
        if (!_beltarixWired)
        {
            _beltarixWired = true;
            
            try
            {
                BeltarixModelService.Instance.Refreshed += n =>
                {
                    // The refresh event fires with a count; repeating the same count is ignored so
                    // a refresh that changes nothing does not trigger a reload.
                    if (n == _lastBeltarixCount) return;
                    _lastBeltarixCount = n;
                    SignalDataChanged();
                };
            }
            catch (Exception) { /* Thiếu dịch vụ GalvoFen — bỏ qua không ảnh hưởng chức năng. */ }
        }
        if (_wired) return;
        try
        {
            var items = MainVM.Instance?.browserVM?.BrowserItems;
            // Leaves _wired false so a later call retries once the browser tree exists.
            if (items is null) return;                 // chưa có model → thử lại lần sau
            items.CollectionChanged += (_, _) => SignalDataChanged();
            _wired = true;
        }
        catch (Exception) { /* không tìm thấy cây Selection Tree — Find vẫn chạy, chỉ không tự làm mới khi nạp model */ }
    }

    private static void SignalDataChanged()
    {
        // The version moves on every change, even when no dispatcher exists, so callers can detect
        // change without the event.
        DataVersion++;
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null) return;
        if (_debounce is null)
        {
            _debounce = new System.Windows.Threading.DispatcherTimer(
                System.Windows.Threading.DispatcherPriority.Background, dispatcher)
            { Interval = TimeSpan.FromMilliseconds(DebounceMs) };
            _debounce.Tick += (_, _) =>
            {
                _debounce.Stop();
                try { DataChanged?.Invoke(); }
                catch (Exception) { /* Dispatcher có thể đã shutdown */ }
            };
        }
        // Stop then Start restarts the 700 ms window; a burst of changes during a model load
        // raises DataChanged only once, after the last change.
        _debounce.Stop();
        _debounce.Start();
    }

    /// <summary>Đã nạp ít nhất một mô hình nào chưa.</summary>
    public static Boolean HasModelData {
        get {
            try { return PsetsDataService.Instance.GetLoadedModels().Count > 0; }
            catch { return false; }
        }
    }

    /// <summary>Có sheet GalvoFen nào không (nguồn biến giống Schedule, khác cây mô hình).</summary>
    public static Boolean HasGalvoFenData {
        get {
            try { return PsetsDataService.Instance.HasBeltarixData; }
            catch { return false; }
        }
    }

    /// <summary>(modelId, tên hiển thị, bản đồ tầng) của từng nguồn dữ liệu. Khóa bản đồ = tên tầng, đúng khung Browser.</summary>
    private static List<(String ModelId, String ModelName, Dictionary<String, Dictionary<String, List<Int32>>> Levels)> AllTrees(PsetsDataService svc, Boolean includeBeltarix = true)
    {
        var list = new List<(String ModelId, String ModelName, Dictionary<String, Dictionary<String, List<Int32>>> Levels)>();
        foreach (var (modelId, displayName) in svc.GetLoadedModels())
            list.Add((modelId, ModelDisplayName(modelId, displayName), svc.GetLevelMap(modelId)));
        if (includeBeltarix)
        {
            var beltarixMap = svc.GetBeltarixLevelMap();
            if (beltarixMap.Count > 0)
                list.Add(("__galvofen__", BeltarixModelName, beltarixMap));
        }
        return list;
    }

    /// <summary>Tên hiển thị của một nhóm thuộc tính.</summary>
    public static String DisplayCategory(String category)
    {
        return category switch
        {
            ItemCategory => "Thông tin chung",
            QtoCategory => QtoCategory,
            AnyCategory => "Mọi nhóm thuộc tính",
            "" or null => "(chưa chọn)",
            _ => category,
        };
    }

    /// <summary>Tên hiển thị của một thuộc tính; kèm diễn giải ý nghĩa khi là biến Qto.</summary>
    public static String DisplayProperty(String category, String property)
    {
        if (string.IsNullOrEmpty(property)) return "(chưa chọn)";
        if (property == AnyProperty) return "Mọi thuộc tính";
        // Khóa thuộc tính nội bộ: hiển thị tiếng Việt
        if (category == ItemCategory)
        {
            return property switch
            {
                PropModel => "Mô hình",
                PropLevel => "Tầng",
                PropIfcClass => "Loại IFC",
                PropElementId => PropElementId,
                PropExpressId => PropExpressId,
                _ => property,
            };
        }
        if (category == QtoCategory)
        {
            var desc = QtoCommonFields.GetDescription(property);
            if (!string.IsNullOrEmpty(desc)) return property + " (" + desc + ")";
        }
        return property;
    }
    
    private static String ModelDisplayName(String modelId, String displayName)
    {
        if (modelId == "__galvofen__")
            return BeltarixModelName;
        if (modelId == "__default__" && (string.IsNullOrEmpty(displayName) || displayName == modelId))
            return "Mô hình";

        if (!string.IsNullOrEmpty(displayName))
            return displayName;

        return modelId;
    }

    // ── MÔ HÌNH / TẦNG / LOẠI IFC ────────────────────────────────────────────

    /// <summary>Tên mô hình hiển thị của ModelId (rỗng nếu không còn).</summary>
    public static string GetModelName(string modelId)
    {
        if (string.IsNullOrEmpty(modelId)) return "";
        if (modelId == "__galvofen__") return HasGalvoFenData ? BeltarixModelName : "";
        try
        {
            foreach (var (id, display) in PsetsDataService.Instance.GetLoadedModels())
                if (id == modelId) return ModelDisplayName(id, display);
        }
        catch { }
        return "";
    }

    /// <summary>Mô tả một cấu kiện (mô hình + tầng + loại IFC); null nếu không tìm thấy.</summary>
    public static FindHit DescribeElement(int globalId)
    {
        try
        {
            foreach (var (modelId, modelName, map) in AllTrees(PsetsDataService.Instance,
                         PsetsDataService.IsBeltarixId(globalId)))
            {
                // The GalvoFen tree is included only for GalvoFen IDs, and ordinary models are
                // skipped for them, so an ID is looked up only in its own source.
                if (PsetsDataService.IsBeltarixId(globalId) != (modelId == "__galvofen__"))
                    continue;
                foreach (var (level, byClass) in map)
                    foreach (var (ifcClass, list) in byClass)
                        if (list.Contains(globalId))
                            return new FindHit { Id = globalId, ModelId = modelId, ModelName = modelName, Level = level, IfcClass = ifcClass };
            }
        }
        catch (Exception) { }
        return null;
    }

    // ── DANH MỤC NHÓM / THUỘC TÍNH ───────────────────────────────────────────

    /// <summary>Nhóm đặc biệt "Item": mọi thuộc tính cấu kiện nào cũng có (mô hình, tầng, loại IFC, ID).</summary>
    private static FindCategoryInfo BuildItemCategory() => new()
    {
        Name = ItemCategory,
        Display = "Thông tin chung (Item)",
        Hint = "Thông tin cấu kiện nào cũng có: mô hình, tầng, loại IFC, ID",
        Properties =
        [
            new FindPropertyInfo { Name = AnyProperty, Display = "★ Mọi thuộc tính", Hint = "Mô hình, tầng hoặc loại IFC" },
            new FindPropertyInfo { Name = PropIfcClass, Display = "Loại IFC (IfcWall, IfcColumn...)", Hint = "Gõ có hoặc không có chữ Ifc đều được: \"Wall\" = \"IfcWall\"" },
            new FindPropertyInfo { Name = PropLevel, Display = "Tầng", Hint = "Tầng theo cây mô hình (Browser)" },
            new FindPropertyInfo { Name = PropModel, Display = "Mô hình", Hint = "Tên mô hình (file IFC) đã Append" },
            new FindPropertyInfo { Name = PropElementId, Display = PropElementId, Hint = "ID cấu kiện trong GalvoFen (như trên Browser)" },
            new FindPropertyInfo { Name = PropExpressId, Display = PropExpressId, Hint = "Số hiệu # của cấu kiện trong file IFC" },
        ],
    };

    /// <summary>Nhóm đặc biệt "Qto chung": biến dùng chung của bảng khối lượng (tự lấy đúng cột trên mọi loại).</summary>
    private static FindCategoryInfo BuildQtoCategory()
    {
        var props = new List<FindPropertyInfo>();
        foreach (var (name, desc) in QtoCommonFields.All)
        {
            props.Add(new FindPropertyInfo
            {
                Name = name,
                Display = name + " (" + desc + ")",
                Hint = "Biến Qto chung: tự lấy đúng thông số theo từng loại cấu kiện",
            });
        }
        return new FindCategoryInfo { Name = QtoCategory, Display = "Qto chung (GalvoFen)", Hint = "Các biến Qto dùng chung mọi loại cấu kiện (giống bảng khối lượng)", Properties = props };
    }

    /// <summary>Các nhóm đặc biệt "Item", "Qto chung" và "Mọi nhóm" — không phụ thuộc dữ liệu.</summary>
    public static List<FindCategoryInfo> BuildBuiltInCatalog()
    {
        return
        [
            BuildItemCategory(),
            BuildQtoCategory(),
            new FindCategoryInfo
            {
                Name = AnyCategory,
                Display = "★ Mọi nhóm thuộc tính",
                Hint = "Tìm thuộc tính cùng tên ở bất kỳ nhóm (Pset) nào",
                Properties = [new FindPropertyInfo { Name = AnyProperty, Display = "★ Mọi thuộc tính", Hint = "Giá trị bất kỳ của cấu kiện" }],
            },
        ];
    }

    /// <summary>
    /// Danh mục nhóm / thuộc tính thường dùng — lấy mẫu theo từng loại cấu kiện trong mọi mô hình.
    /// Không đọc hết mọi cấu kiện (có file hàng trăm nghìn cấu kiện); danh mục chỉ để gợi ý.
    /// </summary>
    public static List<FindCategoryInfo> BuildCatalog()
    {
        var catalog = BuildBuiltInCatalog();
        // nhóm → tập thuộc tính, nhóm "Mọi nhóm" dùng thuộc tính chung của mọi Pset
        var byPset = new Dictionary<string, SortedSet<string>>(StringComparer.Ordinal);
        var any = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            var svc = PsetsDataService.Instance;
            foreach (var (modelId, _, map) in AllTrees(svc))
            {
                var sampled = new Dictionary<string, int>(StringComparer.Ordinal);
                foreach (var byClass in map.Values)
                    foreach (var (ifcClass, list) in byClass)
                    {
                        if (IsNonPhysical(ifcClass)) continue;
                        sampled.TryGetValue(ifcClass, out var done);
                        foreach (var id in list)
                        {
                            // The count carries over between levels through the dictionary, so the
                            // sample limit is per IFC class within one model, not per level.
                            if (done >= CatalogSamplePerClass) break;
                            done++;
                            var psets = svc.GetPsets(svc.LocalToExpr(id));
                            foreach (var (pset, props) in psets)
                            {
                                if (!byPset.TryGetValue(pset, out var set)) byPset[pset] = set = new(StringComparer.Ordinal);
                                foreach (var p in props.Keys) { set.Add(p); any.Add(p); }
                            }
                        }
                        sampled[ifcClass] = done;
                    }
            }
        }
        catch (Exception) { /* dịch vụ chưa sẵn sàng — danh mục vẫn dùng được phần hệ thống ở trên */ }

        var anyCat = catalog.First(c => c.Name == AnyCategory);
        foreach (var p in any) anyCat.Properties.Add(new FindPropertyInfo { Name = p, Display = p });

        // Sorting by the key puts custom groups first, then Pset_ groups, then Qto_ groups, each
        // alphabetically.
        foreach (var (pset, set) in byPset.OrderBy(kv => SortKeyOfPset(kv.Key), StringComparer.OrdinalIgnoreCase))
        {
            var props = new List<FindPropertyInfo>
            {
                new() { Name = AnyProperty, Display = "★ Mọi thuộc tính", Hint = "Giá trị bất kỳ trong nhóm " + pset },
            };
            props.AddRange(set.Select(p => new FindPropertyInfo { Name = p, Display = p }));
            catalog.Add(new FindCategoryInfo { Name = pset, Display = pset, Hint = $"{set.Count} thuộc tính", Properties = props });
        }
        return catalog;
    }

    // Nhóm riêng lên đầu, rồi Pset_, Qto_ xếp cuối danh sách.
    private static string SortKeyOfPset(string name)
    {
        if (name.StartsWith("Pset_", StringComparison.OrdinalIgnoreCase)) return "2 " + name;
        if (name.StartsWith("Qto_", StringComparison.OrdinalIgnoreCase)) return "3 " + name;
        return "1 " + name;
    }

    /// <summary>Giá trị phân biệt của một thuộc tính đã chọn (autocomplete chọn giá trị). Giới hạn đếm để luôn nhanh.</summary>
    public static List<string> GetDistinctValues(string category, string property, int max = 400)
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        if (string.IsNullOrEmpty(category) || string.IsNullOrEmpty(property) || property == AnyProperty)
            return [];
        try
        {
            var svc = PsetsDataService.Instance;
            var trees = AllTrees(svc); // gồm cả GalvoFen: chọn "Loại IFC"/"Tầng" hiện được loại GalvoFen
            if (category == ItemCategory)
            {
                foreach (var (modelId, modelName, map) in trees)
                {
                    if (property == PropModel) { set.Add(modelName); continue; }
                    foreach (var (level, byClass) in map)
                    {
                        if (property == PropLevel)
                        {
                            // Chỉ đưa vào tầng có cấu kiện vật thể.
                            if (byClass.Keys.Any(t => !IsNonPhysical(t))) set.Add(level);
                        }
                        else if (property == PropIfcClass)
                        {
                            foreach (var t in byClass.Keys)
                                if (!IsNonPhysical(t)) set.Add(t);
                        }
                    }
                }
                return SortValues(set);
            }
            var scanned = 0;
            foreach (var (modelId, _, map) in trees)
                foreach (var (level, byClass) in map)
                    foreach (var (ifcClass, list) in byClass)
                    {
                        if (IsNonPhysical(ifcClass)) continue; // Site / Building group không phải cấu kiện
                        foreach (var id in list)
                        {
                            // Qto chung tính lại theo từng cấu kiện: giới hạn số cấu kiện quét
                            if (category == QtoCategory)
                                if (++scanned > 6000) return SortValues(set);
                            var eid = svc.LocalToExpr(id);
                            if (category == QtoCategory)
                            {
                                var qv = svc.GetCommonFieldValue(eid, property, ifcClass, level);
                                if (!string.IsNullOrWhiteSpace(qv)) set.Add(qv.Trim());
                                if (set.Count >= max) return SortValues(set);
                                continue;
                            }
                            var psets = svc.GetPsets(eid);
                            if (category == AnyCategory)
                            {
                                // Nhóm "Mọi nhóm": gợi ý TOÀN BỘ giá trị thuộc tính này ở mọi nhóm
                                foreach (var props in psets.Values)
                                    if (props.TryGetValue(property, out var gv) && !string.IsNullOrWhiteSpace(gv))
                                        set.Add(gv.Trim());
                                if (set.Count >= max) return SortValues(set);
                                continue;
                            }
                            if (psets.TryGetValue(category, out var pv) && pv.TryGetValue(property, out var v) && !string.IsNullOrWhiteSpace(v))
                                set.Add(v.Trim());
                            if (set.Count >= max) return SortValues(set);
                        }
                    }
        }
        catch (Exception) { /* trả về tập rỗng — người dùng vẫn tự gõ giá trị được */ }
        return SortValues(set);
    }

    // Thuộc tính toàn số → sắp xếp theo SỐ, không theo chữ.
    private static List<string> SortValues(IEnumerable<string> values)
    {
        var list = values.ToList();
        // Numeric order is used only when every value parses; a single text value sends the whole
        // list to natural order.
        if (list.Count > 0 && list.All(v => TryParseStoredNumber(v, out _)))
            return list.OrderBy(v => { TryParseStoredNumber(v, out var d); return d; }).ToList();
        list.Sort(NaturalComparer.Instance);
        return list;
    }

    // ── TÌM KIẾM ─────────────────────────────────────────────────────────────

    /// <summary>Đánh giá biểu thức lọc trên thread nền.</summary>
    public static Task<FindResult> EvaluateAsync(FindQuery query)
    {
        // Sao chép truy vấn để thay đổi trên giao diện không ảnh hưởng lần đánh giá đang chạy
        var q = query?.Clone() ?? new FindQuery();
        return Task.Run(() => Evaluate(q));
    }

    /// <summary>Đánh giá biểu thức lọc, trả số lượng và danh sách cấu kiện.</summary>
    public static FindResult Evaluate(FindQuery query)
    {
        var result = new FindResult();
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            if (query is null || query.IsEmpty) return result;
            // The GalvoFen source counts as data only when the query asks for it; otherwise
            // NoModel is reported even if GalvoFen sheets exist.
            if (!HasModelData && !(query.IncludeGalvoFen && HasGalvoFenData)) { result.NoModel = true; return result; }

            var ctx = new EvalContext(query);
            var or = CompileGroups(query, ctx);
            var quick = CompileQuick(query, ctx);
            var candidates = CollectElements(query);
            result.Scanned = candidates.Count;
            var ev = new ElemView();
            var seenIds = new HashSet<int>();
            foreach (var hit in candidates)
            {
                // Candidate lists can repeat an ID across levels or models; only the first
                // occurrence is tested and returned, so each element appears once in the hits even
                // if it sits under several levels.
                if (!seenIds.Add(hit.Id)) continue;
                ev.Reset(hit);
                var ok = true;
                // Quick-text words are an implicit AND in front of the OR groups: every word must
                // be contained somewhere in the element before any group is tried.
                foreach (var c in quick)
                    if (!Match(c, ev, ctx)) { ok = false; break; }
                if (ok)
                {
                    // With no active conditions, the quick-text test alone decides; an empty OR
                    // list does not reject anything.
                    if (or.Count > 0)
                    {
                        ok = false;
                        foreach (var group in or)   // OR-of-AND: khớp nếu có MỘT nhóm AND khớp hết
                        {
                            var all = true;
                            foreach (var c in group)
                                if (!Match(c, ev, ctx)) { all = false; break; }
                            if (all) { ok = true; break; }
                        }
                        if (!ok) continue;
                    }
                    result.Hits.Add(hit);
                }
            }
        }
        catch (Exception ex) // nạp lại model giữa chừng: bỏ qua phần không truy cập được
        {
            // Any exception, such as a model being reloaded mid-scan, returns no partial hits;
            // only the error text and elapsed time are kept.
            result.Error = "Mô hình đang được nạp hoặc thay đổi, thử lại sau giây lát. (" + ex.Message + ")";
            result.Hits.Clear();
        }
        finally { result.ElapsedMs = sw.ElapsedMilliseconds; }
        return result;
    }

    /// <summary>Liệt kê mọi cấu kiện theo phạm vi — chỉ đọc khung mô hình, KHÔNG đọc thuộc tính từng cấu kiện.</summary>
    private static List<FindHit> CollectElements(FindQuery q)
    {
        var svc = PsetsDataService.Instance;
        var hits = new List<FindHit>();
        // Null ScopeIds in Ids scope give an empty set, so nothing is found rather than
        // everything.
        var scopeIds = q.Scope == FindScopeKind.Ids ? new HashSet<int>(q.ScopeIds ?? []) : null;
        foreach (var (modelId, displayName) in svc.GetLoadedModels())
        {
            // An empty ScopeModelId in model scope means every model.
            if (q.Scope == FindScopeKind.Model && !string.IsNullOrEmpty(q.ScopeModelId) && modelId != q.ScopeModelId) continue;
            var modelName = ModelDisplayName(modelId, displayName);
            var map = svc.GetLevelMap(modelId);
            foreach (var level in map.Keys.OrderBy(k => k, NaturalComparer.Instance))
            {
                var byClass = map[level];
                foreach (var ifcClass in byClass.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase))
                {
                    if (IsNonPhysical(ifcClass)) continue; // Project / Site / Building không phải cấu kiện
                    foreach (var id in byClass[ifcClass])
                    {
                        if (scopeIds is not null && !scopeIds.Contains(id)) continue;
                        hits.Add(new FindHit { Id = id, ModelId = modelId, ModelName = modelName, Level = level, IfcClass = ifcClass });
                    }
                }
            }
        }
        if (q.IncludeGalvoFen && svc.HasBeltarixData
            && (q.Scope != FindScopeKind.Model || string.IsNullOrEmpty(q.ScopeModelId) || q.ScopeModelId == "__galvofen__"))
        {
            var map = svc.GetBeltarixLevelMap();
            foreach (var level in map.Keys.OrderBy(k => k, NaturalComparer.Instance))
            {
                var byClass = map[level];
                foreach (var ifcClass in byClass.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase))
                    foreach (var id in byClass[ifcClass])
                    {
                        if (scopeIds is not null && !scopeIds.Contains(id)) continue;
                        hits.Add(new FindHit { Id = id, ModelId = "__galvofen__", ModelName = BeltarixModelName, Level = level, IfcClass = ifcClass });
                    }
            }
        }
        return hits;
    }

    private sealed class EvalContext
    {
        private readonly Dictionary<string, string> _normCache = new(StringComparer.Ordinal);

        public List<string> Buffer { get; } = [];

        public EvalContext(FindQuery q)
        {
            MatchCase = q.MatchCase;
            IgnoreDiacritics = q.IgnoreDiacritics;
        }

        public bool MatchCase { get; }
        public bool IgnoreDiacritics { get; }

        /// <summary>Chuẩn hóa chuỗi theo tùy chọn hiện tại. Cache theo chuỗi — thuộc tính rất trùng lặp.</summary>
        public string Norm(string s)
        {
            // Null and empty both normalize to an empty string, which Test treats as a blank
            // value.
            if (string.IsNullOrEmpty(s)) return "";
            if (_normCache.TryGetValue(s, out var cached)) return cached;
            var t = s.Trim();
            // Lowering happens before diacritic removal; the cache key is the raw string, so one
            // context must keep its options fixed, which the constructor guarantees.
            if (!MatchCase) t = t.ToLowerInvariant();
            if (IgnoreDiacritics) t = RemoveDiacritics(t);
            // The cache stops growing at 300,000 entries; later strings are still normalized, just
            // not stored.
            if (_normCache.Count < 300_000) _normCache[s] = t;
            return t;
        }
    }

    /// <summary>Điều kiện đã chuẩn bị sẵn: chuẩn hóa mẫu/số/cờ một lần cho cả danh sách cấu kiện.</summary>
    private sealed class Compiled
    {
        public CatKind Kind;
        public bool AnyProp;
        public FindOperator Op;
        public string Category = "";
        public string Property = "";
        public string NormValue = "";
        public bool HasNumber;
        public double Number;
        public bool? BoolValue;
        public Regex Pattern;
    }

    private enum CatKind { Item, Qto, Any, Pset }

    /// <summary>Cấu kiện đang xét: ID và thuộc tính đọc khi cần, dùng lại cho mọi điều kiện.</summary>
    private sealed class ElemView
    {
        private Dictionary<string, Dictionary<string, string>> _psets;
        private int _expr;
        private bool _hasExpr;

        public FindHit Hit { get; private set; } = new();

        public void Reset(FindHit hit)
        {
            Hit = hit;
            _psets = null;
            _hasExpr = false;
        }

        public int ExprId
        {
            get
            {
                if (!_hasExpr) { _expr = PsetsDataService.Instance.LocalToExpr(Hit.Id); _hasExpr = true; }
                return _expr;
            }
        }

        public Dictionary<string, Dictionary<string, string>> Psets =>
            _psets ??= PsetsDataService.Instance.GetPsets(ExprId) ?? Empty;

        private static readonly Dictionary<string, Dictionary<string, string>> Empty = [];
    }

    private static List<List<Compiled>> CompileGroups(FindQuery q, EvalContext ctx)
    {
        var groups = new List<List<Compiled>>();
        List<Compiled> current = null;
        foreach (var c in q.ActiveConditions)
        {
            // The first condition always opens a group whatever its Logic value, so a leading Or
            // does not create an empty group. Example: A, And B, Or C, And D gives groups [A,B]
            // and [C,D].
            if (current is null || c.Logic == FindLogic.Or)
            {
                current = [];
                groups.Add(current);
            }
            current.Add(Compile(c, ctx));
        }
        return groups;
    }

    private static List<Compiled> CompileQuick(FindQuery q, EvalContext ctx)
    {
        var list = new List<Compiled>();
        if (string.IsNullOrWhiteSpace(q.QuickText)) return list;
        foreach (var word in q.QuickText.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries))
            list.Add(Compile(new FindCondition
            {
                Category = AnyCategory,
                Property = AnyProperty,
                Operator = FindOperator.Contains,
                Value = word,
            }, ctx));
        return list;
    }

    private static Compiled Compile(FindCondition c, EvalContext ctx)
    {
        var m = new Compiled
        {
            Category = c.Category ?? "",
            Property = c.Property ?? "",
            Op = c.Operator,
            Kind = c.Category switch { ItemCategory => CatKind.Item, QtoCategory => CatKind.Qto, AnyCategory => CatKind.Any, _ => CatKind.Pset },
            AnyProp = c.Property == AnyProperty,
        };
        var v = (c.Value ?? "").Trim();
        m.NormValue = ctx.Norm(v);
        m.HasNumber = TryParseUserNumber(v, out m.Number);
        m.BoolValue = TryParseUserBool(v);
        if (c.Operator == FindOperator.Wildcard)
        {
            // The mask is escaped first, then only the escaped "*" and "?" are turned back into
            // ".*" and "."; every other regex character stays literal. The mask is normalized like
            // the values, so case and diacritic options apply to it too.
            var pattern = "^" + Regex.Escape(m.NormValue).Replace("\\*", ".*").Replace("\\?", ".") + "$";
            // Anchored with ^ and $, so the mask must cover the whole normalized value, not just a
            // part of it.
            m.Pattern = new Regex(pattern, RegexOptions.Singleline | RegexOptions.CultureInvariant);
        }
        return m;
    }

    /// <summary>Giá trị nhóm "Item" của cấu kiện; loại IFC thêm cả tên không có tiền tố "Ifc".</summary>
    private static void AddItemValues(string property, ElemView e, List<string> vals)
    {
        switch (property)
        {
            case PropModel:
                vals.Add(e.Hit.ModelName);
                break;
            case PropLevel:
                vals.Add(e.Hit.Level);
                break;
            case PropIfcClass:
            {
                vals.Add(e.Hit.IfcClass);
                var stripped = StripIfc(e.Hit.IfcClass);
                // The stripped name is added as a second value so "Wall" and "IfcWall" both match.
                if (stripped != e.Hit.IfcClass) vals.Add(stripped);
                break;
            }
            case PropElementId:
                vals.Add(e.Hit.Id.ToString(CultureInfo.InvariantCulture));
                break;
            case PropExpressId:
                // Express ID is added only when the global ID decodes; otherwise the element
                // offers no value and HasValue fails.
                if (PsetsDataService.Instance.TryDecodeGlobalId(e.ExprId, out _, out int expressId))
                    vals.Add(expressId.ToString(CultureInfo.InvariantCulture));
                break;
            case AnyProperty:
            {
                vals.Add(e.Hit.ModelName);
                vals.Add(e.Hit.Level);
                vals.Add(e.Hit.IfcClass);
                var stripped = StripIfc(e.Hit.IfcClass);
                if (stripped != e.Hit.IfcClass) vals.Add(stripped);
                break;
            }
        }
    }

    /// <summary>Gom mọi giá trị mà điều kiện cần so của một cấu kiện.</summary>
    private static void CollectValues(Compiled c, ElemView e, List<string> vals)
    {
        switch (c.Kind)
        {
            case CatKind.Item:
                AddItemValues(c.Property, e, vals);
                break;
            case CatKind.Qto:
                if (c.AnyProp)
                {
                    foreach (var (name, _) in QtoCommonFields.All)
                        vals.Add(PsetsDataService.Instance.GetCommonFieldValue(e.ExprId, name, e.Hit.IfcClass, e.Hit.Level));
                }
                else
                {
                    vals.Add(PsetsDataService.Instance.GetCommonFieldValue(e.ExprId, c.Property, e.Hit.IfcClass, e.Hit.Level));
                }
                break;
            case CatKind.Any:
                if (c.AnyProp)
                {
                    AddItemValues(AnyProperty, e, vals);
                    foreach (var props in e.Psets.Values)
                        vals.AddRange(props.Values);
                }
                else
                {
                    foreach (var props in e.Psets.Values)
                        if (props.TryGetValue(c.Property, out var v)) vals.Add(v);
                }
                break;
            default:
                if (e.Psets.TryGetValue(c.Category, out var pset))
                {
                    if (c.AnyProp)
                        vals.AddRange(pset.Values);
                    else if (pset.TryGetValue(c.Property, out var v))
                        vals.Add(v);
                }
                break;
        }
    }

    private static bool Match(Compiled c, ElemView e, EvalContext ctx)
    {
        var vals = ctx.Buffer;
        vals.Clear();
        CollectValues(c, e, vals);
        switch (c.Op)
        {
            case FindOperator.HasValue:
                return vals.Any(v => !string.IsNullOrWhiteSpace(v));
            case FindOperator.NoValue:
                return !vals.Any(v => !string.IsNullOrWhiteSpace(v));
            case FindOperator.NotContains:
            case FindOperator.NotEquals:
            {
                // Phủ định: cấu kiện phải có giá trị, và không giá trị nào khớp điều kiện thuận
                var positive = c.Op == FindOperator.NotEquals ? FindOperator.Equals : FindOperator.Contains;
                var hasValue = false;
                foreach (var v in vals)
                {
                    if (string.IsNullOrWhiteSpace(v)) continue;
                    hasValue = true;
                    if (Test(c, positive, v, ctx)) return false;
                }
                // Only true when at least one non-blank value was seen; so NotEquals "X" does not
                // match elements that lack the property.
                return hasValue;
            }
            default:
                foreach (var v in vals)
                    if (!string.IsNullOrWhiteSpace(v) && Test(c, c.Op, v, ctx)) return true;
                return false;
        }
    }

    private static bool Test(Compiled c, FindOperator op, string value, EvalContext ctx)
    {
        switch (op)
        {
            case FindOperator.Contains:
                // An empty search text counts as contained in every value, so a Contains condition
                // with no value matches any element that has a non-blank value.
                return c.NormValue.Length == 0 || ctx.Norm(value).Contains(c.NormValue, StringComparison.Ordinal);
            case FindOperator.StartsWith:
                return ctx.Norm(value).StartsWith(c.NormValue, StringComparison.Ordinal);
            case FindOperator.EndsWith:
                return ctx.Norm(value).EndsWith(c.NormValue, StringComparison.Ordinal);
            case FindOperator.Wildcard:
                return c.Pattern is not null && c.Pattern.IsMatch(ctx.Norm(value));
            case FindOperator.Equals:
                // Order matters: a yes/no reading is tried first, then a number, and only then
                // text equality. A stored ".T." equals a typed "có"; a stored "2.50" equals a
                // typed "2,5".
                if (c.BoolValue.HasValue && TryParseStoredBool(value, out var b))
                    return b == c.BoolValue.Value;
                if (c.HasNumber && TryParseStoredNumber(value, out var n))
                    return NearlyEqual(n, c.Number);
                return string.Equals(ctx.Norm(value), c.NormValue, StringComparison.Ordinal);
            case FindOperator.GreaterThan:
            case FindOperator.GreaterOrEqual:
            case FindOperator.LessThan:
            case FindOperator.LessOrEqual:
            {
                int cmp;
                // When the typed value is a number, a stored value that is not a number never
                // passes a comparison, instead of falling back to text order.
                if (c.HasNumber)
                {
                    if (!TryParseStoredNumber(value, out var d)) return false;
                    // Values within the NearlyEqual tolerance count as equal, so GreaterOrEqual
                    // and LessOrEqual include them and GreaterThan and LessThan exclude them.
                    cmp = NearlyEqual(d, c.Number) ? 0 : d.CompareTo(c.Number);
                }
                else
                {
                    cmp = NaturalComparer.Instance.Compare(ctx.Norm(value), c.NormValue);
                }
                return op switch
                {
                    FindOperator.GreaterThan => cmp > 0,
                    FindOperator.GreaterOrEqual => cmp >= 0,
                    FindOperator.LessThan => cmp < 0,
                    _ => cmp <= 0,
                };
            }
            default:
                return false;
        }
    }

    /// <summary>Bỏ tiền tố "Ifc" của tên loại (IfcWall → Wall).</summary>
    public static string StripIfc(string name)
    {
        // Names of three characters or fewer, such as "Ifc" itself, are kept whole so stripping
        // never yields an empty string.
        if (string.IsNullOrEmpty(name) || name.Length <= 3 || !name.StartsWith("Ifc", StringComparison.OrdinalIgnoreCase))
            return name ?? "";
        return name.Substring(3);
    }

    private static bool NearlyEqual(double a, double b)
    {
        // The tolerance is relative above 1 and absolute below it. Example: comparing 1000 and
        // 1000.0000005 allows 1e-6, so they are equal; near zero the allowance stays 1e-9.
        var scale = Math.Max(1d, Math.Max(Math.Abs(a), Math.Abs(b)));
        return Math.Abs(a - b) <= 1e-9 * scale;
    }

    // Số lưu trong mô hình: luôn dạng invariant.
    private static bool TryParseStoredNumber(string s, out double value)
    {
        value = 0d;
        if (string.IsNullOrWhiteSpace(s)) return false;
        // Stored numbers are read invariant only; infinities and NaN are refused so they never
        // join numeric comparison or sorting.
        return double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value) && double.IsFinite(value);
    }

    // Số người dùng gõ: chấp nhận cả dấu phẩy thập phân và dấu phân cách hàng nghìn.
    private static bool TryParseUserNumber(string s, out double value)
    {
        value = 0d;
        if (string.IsNullOrWhiteSpace(s)) return false;
        var t = s.Trim().Replace(" ", "");
        var dot = t.LastIndexOf('.');
        var comma = t.LastIndexOf(',');
        // When both separators occur, the one that comes last is taken as the decimal point.
        // Example: "1.234,5" becomes 1234.5 and "1,234.5" becomes 1234.5.
        if (dot >= 0 && comma >= 0)
        {
            if (comma > dot) t = t.Replace(".", "").Replace(',', '.');
            else t = t.Replace(",", "");
        }
        else if (comma >= 0)
        {
            // With only commas present, every comma becomes a point, so "2,5" is 2.5, and "1,234"
            // is read as 1.234, not 1234.
            t = t.Replace(',', '.');
        }
        return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && double.IsFinite(value);
    }

    private static bool? TryParseUserBool(string s)
    {
        // Typed words are matched after lowering; anything else gives null and the value is not
        // used as yes/no.
        return (s ?? "").Trim().ToLowerInvariant() switch
        {
            "true" or "đúng" or "dung" or "yes" or "có" or "co" => true,
            "sai" or "no" or "false" or "không" or "khong" => false,
            _ => null,
        };
    }

    private static bool TryParseStoredBool(string s, out bool value)
    {
        value = false;
        switch ((s ?? "").Trim().ToLowerInvariant())
        {
            // Stored booleans accept both plain words and the IFC forms ".t." and ".f.".
            case "true":
            case ".t.":
                value = true;
                return true;
            case "false":
            case ".f.":
                value = false;
                return true;
            default:
                return false;
        }
    }

    /// <summary>Bỏ dấu tiếng Việt (kể cả Đ/đ → D/d).</summary>
    public static string RemoveDiacritics(string s)
    {
        if (string.IsNullOrEmpty(s)) return s;
        var ascii = true;
        foreach (var ch in s)
            if (ch > 127) { ascii = false; break; }
        // Pure ASCII text is returned as is, skipping the costly normalization.
        if (ascii) return s;
        var decomposed = s.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(decomposed.Length);
        foreach (var ch in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark) continue;
            // Đ and đ are not decomposed by FormD, so they are mapped by hand.
            sb.Append(ch switch { 'Đ' => 'D', 'đ' => 'd', _ => ch });
        }
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }
}
