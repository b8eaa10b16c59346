using System.IO;
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using GalvoFen.Services;
namespace GalvoFen.Schedules;
public static partial class QtoCommonFields
{
    /// <summary>
    /// Constant values are the keys of the user JSON file and of the default tables, so renaming
    /// one orphans existing file entries (unknown keys are skipped on load).
    /// </summary>
    public const string Level = "Qto_Level";
    public const string Length = "Qto_Length";
    public const string Width = "Qto_Width";
    public const string Height = "Qto_Height";
    public const string Diameter = "Qto_Diameter";
    public const string Area = "Qto_Area";
    public const string Volume = "Qto_Volume";
    public const string Unit = "Qto_Unit";
    public const string SourceLabel = "Qto chung";

    // Nhãn trên header bảng + mô tả ánh xạ, theo thứ tự cột bảng.
    public static readonly IReadOnlyList<(string Name, string Description)> All = new[]
    {
        (Level,    "Tầng chứa phần tử"),
        (Length,   "Dài / Length"),
        (Width,    "Rộng / b"),
        (Height,   "Cao / h"),
        (Diameter, "Đường kính / D"),
        (Area,     "Diện tích"),
        (Volume,   "Thể tích"),
        (Unit,     "Đơn vị Qto (Length/Area/Volume)")
    };

    /// <summary>
    /// Ordinal set, so IsCommonField is case-sensitive, while file keys are matched
    /// case-insensitively through CanonicalFieldName.
    /// </summary>
    static readonly HashSet<string> _names = new(All.Select(a => a.Name), StringComparer.Ordinal);

    public static bool IsCommonField(string name)      => name != null && _names.Contains(name);
    public static bool IsNumericField(string name)     => IsCommonField(name) && !IsTextField(name);
    /// <summary>
    /// Level and Unit are the only text fields; every other common field counts as numeric.
    /// </summary>
    public static bool IsTextField(string name)        => name == Level || name == Unit;

    /// <summary>Vị trí trong <see cref="All"/>, -1 nếu không có.</summary>
    public static int IndexOf(string name)
    {
        // Returns the column position in All, which fixes the table column order; -1 for unknown
        // or null names.
        for (int i = 0; i < All.Count; i++) if (All[i].Name == name) return i;
        return -1;
    }

    /// <summary>
    /// A missing name yields a default tuple whose Description is null, hence the fallback to "".
    /// </summary>
    public static string GetDescription(string name) => All.FirstOrDefault(a => a.Name == name).Description ?? "";

    /// <summary>Chuỗi sentinel + tên Category được gộp (nối bằng ';').</summary>
    public const string MultiCategory = "<Multi-Category>";
    /// <summary>
    /// Entry format is "&lt;Multi-Category&gt;|A;B;C"; the bare sentinel without '|' means "all
    /// categories".
    /// </summary>
    const char MultiSep  = '|';
    const char ListSep   = ';';

    static readonly HashSet<string> _excludedByDefault;
    static readonly Dictionary<string, string> _categoryGroup;
    static readonly Dictionary<string, string> _groupLabel;
    static readonly Dictionary<string, string[]> _generic;
    static readonly string[] None = Array.Empty<string>();
    static readonly Dictionary<string, Dictionary<string, string[]>> _byGroup;
    static readonly HashSet<string> _alwaysAppendGeneric;

    /// <summary>True nếu <paramref name="category"/> là entry Multi-Category (có hoặc không kèm danh sách).</summary>
    public static bool IsMultiCategory(string category)
        => !string.IsNullOrEmpty(category)
           && category.StartsWith(MultiCategory, StringComparison.Ordinal);

    /// <summary>Các Category mà Multi-Category entry đang quản lý. Rỗng nếu là dạng không xác định.</summary>
    public static List<string> ParseIncludedCategories(string category)
    {
        // Returns an empty list both for non-multi entries and for the bare sentinel or a trailing
        // '|', and callers treat empty as "all".
        if (!IsMultiCategory(category)) return new List<string>();
        int sep = category.IndexOf(MultiSep);
        if (sep < 0 || sep == category.Length - 1) return new List<string>();
        string[] parts = category.Substring(sep + 1)
            .Split(ListSep, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Duplicates differing only by case collapse to the first spelling, e.g. "IfcWall;ifcwall"
        // gives one item.
        return parts.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Tạo entry Multi-Category nối tên Category lại làm một entry riêng. Category
    /// rỗng/null không thêm vào; danh sách rỗng trả về dạng không xác định (sẽ tự biến thành
    /// "tất cả").
    /// </summary>
    public static string BuildMultiCategory(IEnumerable<string> included)
    {
        // Blank names are dropped before joining, so an all-blank input produces the bare sentinel
        // (the "all" form).
        List<string> names = included?
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Select(c => c.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList() ?? new List<string>();
        if (names.Count == 0) return MultiCategory;
        return MultiCategory + MultiSep + string.Join(ListSep, names);
    }

    /// <summary>
    /// Category được coi là "Multi-Category (tất cả)" khi người dùng không khai báo loại nào
    /// tường minh ở <see cref="ResolveIncludedCategories"/>, đồng thời Category đó không
    /// thuộc <see cref="_excludedByDefault"/>.
    /// </summary>
    public static bool IsIncludedByDefault(string category)
        => !string.IsNullOrWhiteSpace(category)
           && !_excludedByDefault.Contains(category)
           && !PsetsDataService.IsBeltarixCategory(category);

    /// <summary>
    /// Trả về danh sách Category mà một ánh xạ biến áp dụng:
    /// - Multi-Category dạng xác định (có danh sách): danh sách đó.
    /// - Còn lại: tất cả Category đang có trong mô hình trừ các Category không phải cấu kiện vật lý.
    /// </summary>
    public static List<string> ResolveIncludedCategories(
        string definitionCategory, IEnumerable<string> available)
    {
        // An explicit list wins outright; only when it is empty is the model's category set
        // filtered by the default exclusions.
        var included = ParseIncludedCategories(definitionCategory);
        return included.Count > 0
            ? included
            : available.Where(IsIncludedByDefault).ToList();
    }

    /// <summary>Chuỗi hiển thị trong ô Category của bảng ánh xạ biến Qto.</summary>
    public static string GetDisplayCategory(string category)
    {
        // Non-multi categories are shown unchanged, null as "".
        if (!IsMultiCategory(category)) return category ?? "";
        int count = ParseIncludedCategories(category).Count;
        return count > 0 ? $"Multi-Category ({count} loại)" : "Multi-Category (tất cả)";
    }

    /// <summary>Tooltip (ToolTip) của ô Category.</summary>
    public static string GetCategoryTooltip(string category)
    {
        if (!IsMultiCategory(category)) return category ?? "";
        var included = ParseIncludedCategories(category);
        return included.Count > 0
            ? "Multi-Category:\n" + string.Join("\n", included.Select(c => "  • " + c))
            : "Multi-Category: mọi Category của mô hình (trừ phòng, lỗ mở, lưới trục...)";
    }

    /// <summary>
    /// Bỏ tiền tố IFC (KHÔNG phân biệt hoa thường) của tên Category: "IfcColumn" → "Column",
    /// "ifcbeam" → "beam".
    /// </summary>
    public static string StripIfcPrefix(string category)
    {
        // Length > 3 keeps a bare "Ifc" unchanged instead of producing an empty name.
        if (string.IsNullOrEmpty(category)) return "";
        return category.Length > 3 && category.StartsWith("Ifc", StringComparison.OrdinalIgnoreCase)
            ? category[3..]
            : category;
    }

    // ════════════════════════════════════════════════════════════════════
    //  NGOẠI LỆ NGƯỜI DÙNG: QtoCommonFieldMap.json (%LocalAppData%\GalvoFen)
    // ════════════════════════════════════════════════════════════════════
    static volatile Dictionary<string, Dictionary<string, string[]>> _userMap = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by normalized category plus field; it must be cleared whenever _userMap is replaced or
    /// it serves stale chains.
    /// </summary>
    static readonly ConcurrentDictionary<string, string[]> _candidateCache = new();
    /// <summary>
    /// Not volatile; a second concurrent first load only repeats the same read.
    /// </summary>
    static bool _userMapLoadedOnce;

    public static string UserMapPath
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "GalvoFen", "QtoCommonFieldMap.json");

    /// <summary>Lỗi đọc file lần gần nhất (rỗng = không lỗi).</summary>
    public static string LastUserMapError { get; private set; }

    /// <summary>Đọc (lại) bảng người dùng. Gọi khi mở bảng thống kê.</summary>
    public static void ReloadUserMap()
    {
        // Thu gọn vào bảng mới rồi gán một lần ở cuối: luồng tính toán (Parallel) đang đọc
        // bảng cũ không bao giờ thấy bảng nửa vời, thay vì Clear() rồi mới Add.
        var map = new Dictionary<string, Dictionary<string, string[]>>(StringComparer.OrdinalIgnoreCase);
        // Empty means the last load succeeded; the UI shows LastUserMapError when it is not empty.
        var error = "";
        try
        {
            // Creates the template on first use, so a fresh install loads an all-empty "*" entry
            // instead of failing.
            string path = EnsureUserMapFile();
            if (File.Exists(path))
            {
                // Comment skipping is required: the template and saved files carry // header and
                // reference blocks.
                using var doc = JsonDocument.Parse(File.ReadAllText(path, Encoding.UTF8),
                    new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
                if (doc.RootElement.ValueKind == JsonValueKind.Object)
                {
                    foreach (var cat in doc.RootElement.EnumerateObject())
                    {
                        if (cat.Value.ValueKind != JsonValueKind.Object) continue;   // bỏ "_ghi_chu"
                        // Keys are normalized, so "IfcColumn", "ifc column" and "Column" all land
                        // under "column".
                        string key = NormalizeCategoryKey(cat.Name);
                        if (key.Length == 0) continue;
                        if (!map.TryGetValue(key, out var fields))
                            map[key] = fields = new Dictionary<string, string[]>(StringComparer.Ordinal);
                        foreach (var f in cat.Value.EnumerateObject())
                        {
                            // Khóa lạ trong file (vd đổi tên hằng) bị bỏ qua, không lẫn vào bảng.
                            string fieldName = CanonicalFieldName(f.Name);
                            // Unknown field keys return null from CanonicalFieldName and are
                            // dropped.
                            if (fieldName == null) continue;
                            var names = new List<string>();
                            if (f.Value.ValueKind == JsonValueKind.Array)
                            {
                                foreach (var v in f.Value.EnumerateArray())
                                    if (v.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(v.GetString()))
                                        names.Add(v.GetString().Trim());
                            }
                            else if (f.Value.ValueKind == JsonValueKind.String)
                            {
                                // A single string is accepted as a one-item list, so "Qto_Width":
                                // "b" works like ["b"].
                                if (!string.IsNullOrWhiteSpace(f.Value.GetString())) names.Add(f.Value.GetString().Trim());
                            }
                            // An empty list adds nothing, so an empty field never shadows later
                            // sources in BuildChain.
                            if (names.Count == 0) continue;
                            // Hai khóa khác cách viết ("IfcColumn" và "ifccolumn") quy về cùng
                            // một khóa: nối ứng viên, giữ thứ tự.
                            fields[fieldName] = fields.TryGetValue(fieldName, out var existing)
                                ? existing.Concat(names).ToArray() : names.ToArray();
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // The message refers to the file name only, not the full path.
            error = $"Không đọc được {Path.GetFileName(UserMapPath)}: {ex.Message}";
            // After a good load, a failed reload keeps the previous map and cache; only the error
            // text changes.
            if (_userMapLoadedOnce)
            {
                // File tạm khoá lúc lưu: giữ bảng đang dùng, không mất ánh xạ.
                LastUserMapError = error;
                return;
            }
            // On the very first load, failure falls back to an empty map so defaults still work.
            map = new Dictionary<string, Dictionary<string, string[]>>(StringComparer.OrdinalIgnoreCase);
        }
        // Publish order matters: the map is swapped before the cache is cleared so rebuilt entries
        // use the new map.
        _userMap = map;
        _candidateCache.Clear();
        _userMapLoadedOnce = true;
        LastUserMapError = error;
    }

    /// <summary>
    /// Lazy load for callers that reach GetCandidates before the schedule opens.
    /// </summary>
    static void EnsureUserMapLoaded() { if (!_userMapLoadedOnce) ReloadUserMap(); }

    /// <summary>Đường dẫn file sao lưu ngay trước khi ghi (chẩn đoán + lối lấy lại).</summary>
    public static string UserMapBackupPath
        => Path.Combine(Path.GetDirectoryName(UserMapPath) ?? "", "QtoCommonFieldMap.bak.json");

    /// <summary>Tạo file mẫu nếu chưa có (ghi chú + ví dụ). Trả về đường dẫn.</summary>
    public static string EnsureUserMapFile()
    {
        string path = UserMapPath;
        try
        {
            if (!File.Exists(path))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // UTF-8 without BOM; errors here are swallowed and the caller's File.Exists check
                // handles a missing file.
                File.WriteAllText(path, BuildTemplateJson(), new UTF8Encoding(false));
            }
        }
        catch { }
        return path;
    }

    static string BuildTemplateJson()
    {
        var sb = new StringBuilder();
        AppendFileHeader(sb);
        sb.AppendLine("{");
        sb.AppendLine("  \"*\": {");                     // áp cho MỌI Category
        for (int i = 0; i < All.Count; i++)
            sb.AppendLine($"    \"{All[i].Name}\": []{(i < All.Count - 1 ? "," : "")}   // {All[i].Description}");
        sb.AppendLine("  },");
        sb.AppendLine("  \"IfcColumn\": {");              // ví dụ tên thông số riêng của dự án
        sb.AppendLine("    \"Qto_Width\": [],");
        sb.AppendLine("    \"Qto_Length\": []");
        sb.AppendLine("  }");
        sb.AppendLine("}");
        sb.AppendLine();
        AppendDefaultReference(sb);
        return sb.ToString();
    }

    /// <summary>Ghi chú đầu file (cả file mẫu lẫn file do cửa sổ quản lý ghi).</summary>
    static void AppendFileHeader(StringBuilder sb)
    {
        sb.AppendLine("// ════════════════════════════════════════════════════════════════════");
        sb.AppendLine("//  GalvoFen - BẢNG ÁNH XẠ BIẾN QTO CHUNG (QtoCommonFieldMap.json)");
        sb.AppendLine("//");
        sb.AppendLine("//  Cách dễ nhất: hộp thoại Schedule > nút bánh răng > cửa sổ");
        sb.AppendLine("//  \"Ánh xạ biến Qto chung\" (chọn thông số trong mô hình, không cần gõ).");
        sb.AppendLine("//");
        sb.AppendLine("//  Dùng khi mô hình đặt tên thông số KHÁC bảng mặc định (xem cuối file).");
        sb.AppendLine("//  Ví dụ cột dùng thông số \"Bề rộng\" thay vì \"b\":");
        sb.AppendLine("//      \"IfcColumn\": { \"Qto_Width\": [ \"Bề rộng\" ] }");
        sb.AppendLine("//");
        sb.AppendLine("//  - Khoá ngoài: tên Category (\"IfcColumn\", \"IfcBeam\", \"IfcWall\"...)");
        sb.AppendLine("//    hoặc \"*\" = áp cho MỌI Category.");
        sb.AppendLine("//  - Khoá trong: Qto_Level, Qto_Length, Qto_Width, Qto_Height,");
        sb.AppendLine("//    Qto_Diameter, Qto_Area, Qto_Volume, Qto_Unit.");
        sb.AppendLine("//  - Giá trị: danh sách tên thông số, thử lần lượt trái → phải, gặp giá");
        sb.AppendLine("//    trị đầu tiên là dùng. Chỉ định rõ Pset: \"TênPset.TênThôngSố\"");
        sb.AppendLine("//    (vd \"Dimensions.Length\"), \"Qto_*.NetVolume\" = mọi Pset bắt đầu Qto_.");
        sb.AppendLine("//  - Tên khai báo ở đây được ƯU TIÊN trước bảng mặc định.");
        sb.AppendLine("//  - Sửa xong: Lưu file → bấm Refresh trên bảng thống kê.");
        sb.AppendLine("//  - Dòng bắt đầu bằng // là ghi chú, không ảnh hưởng.");
        sb.AppendLine("// ════════════════════════════════════════════════════════════════════");
    }

    /// <summary>
    /// Bảng mặc định (để người dùng biết chuỗi fallback mặc định đang chạy thế nào), viết dạng
    /// // ghi chú JSON nên file vẫn đọc lại được.
    /// </summary>
    static void AppendDefaultReference(StringBuilder sb)
    {
        sb.AppendLine("// ── BẢNG MẶC ĐỊNH (chỉ để tham khảo - sửa ở đây không có tác dụng) ──");
        sb.AppendLine("//  Chung (Category không có dòng riêng):");
        foreach (var (f, _) in All)
            sb.AppendLine($"//    {f,-13}: {string.Join(", ", _generic[f])}");
        foreach (var (group, fields) in _byGroup)
        {
            sb.AppendLine($"//  {(_groupLabel.TryGetValue(group, out var label) ? label : group)}:");
            foreach (var (f, _) in All)
            {
                // Fields absent from a group's defaults are not listed, so that group uses the
                // generic list for them.
                if (!fields.TryGetValue(f, out var names)) continue;
                string shown = names.Length == 0 ? "(để trống)" : string.Join(", ", names);
                // Mirrors BuildChain: for these fields the generic list is appended after the
                // group defaults.
                if (_alwaysAppendGeneric.Contains(f)) shown += "  → rồi danh sách chung";
                sb.AppendLine($"//    {f,-13}: {shown}");
            }
        }
        sb.AppendLine("//  Qto_Level không tìm thấy → lấy tầng theo cây mô hình (Level 1, Level 2...).");
        sb.AppendLine("//  Qto_Unit không tìm thấy → để trống (không tự đoán đơn vị).");
    }

    /// <summary>Tên biến chuẩn (so không phân biệt hoa thường) hoặc null nếu không phải biến Qto chung.</summary>
    static string CanonicalFieldName(string raw)
    {
        string n = raw?.Trim() ?? "";
        foreach (var (name, _) in All)
            if (string.Equals(name, n, StringComparison.OrdinalIgnoreCase)) return name;
        return null;
    }

    /// <summary>Chuẩn hoá khoá Category/Group: bỏ khoảng trắng, bỏ tiền tố Ifc, lower.</summary>
    static string NormalizeCategoryKey(string category)
    {
        string c = (category ?? "").Trim();
        // "*" is returned before the lower-casing and prefix stripping so the wildcard key
        // survives.
        if (c == "*") return "*";
        c = c.Replace(" ", "").ToLowerInvariant();
        // Spaces are removed before the prefix check, so "Ifc Beam" becomes "beam"; a bare "ifc"
        // is kept as is.
        if (c.StartsWith("ifc") && c.Length > 3) c = c.Substring(3);
        return c;
    }

    /// <summary>
    /// Danh sách tên thông số ứng viên của một biến Qto chung cho một Category, theo thứ tự
    /// ưu tiên (xem <see cref="BuildChain"/>). Rỗng nếu biến không thuộc Qto chung.
    /// Kết quả được lưu đệm đến lần nạp lại bảng người dùng.
    /// </summary>
    public static string[] GetCandidates(string field, string category)
    {
        // Unknown fields return the shared empty array; callers must not modify returned arrays,
        // which are also cached.
        if (!IsCommonField(field)) return None;
        EnsureUserMapLoaded();
        string catKey = NormalizeCategoryKey(category);
        string cacheKey = catKey + "\u0001" + field;
        if (_candidateCache.TryGetValue(cacheKey, out var hit)) return hit;
        string[] built = BuildChain(field, catKey, _userMap).Select(c => c.Name).ToArray();
        // Concurrent callers may build the same chain twice; last write wins with identical
        // content.
        _candidateCache[cacheKey] = built;
        return built;
    }

    /// <summary>
    /// Chuỗi ứng viên có nhãn nguồn của một biến Qto chung. <paramref name="userMap"/> null ⇒
    /// bảng người dùng đang dùng; truyền bảng đang sửa (hoặc rỗng) để XEM TRƯỚC thay đổi mà
    /// không động vào bảng đang dùng.
    /// </summary>
    public static List<QtoCandidate> GetCandidateChain(string field, string category,
        Dictionary<string, Dictionary<string, string[]>> userMap = null)
    {
        if (!IsCommonField(field)) return new List<QtoCandidate>();
        // Passing a map skips both the cache and the lazy load, so a preview never touches the
        // active state.
        if (userMap == null) { EnsureUserMapLoaded(); userMap = _userMap; }
        return BuildChain(field, NormalizeCategoryKey(category), userMap);
    }

    /// <summary>Thử một ứng viên trên thông số của phần tử (false nếu không có dữ liệu hoặc ứng viên rỗng).</summary>
    public static bool TryMatchCandidate(Dictionary<string, Dictionary<string, string>> psets,
                                         string candidate, out string value)
    {
        value = "";
        // A blank candidate would otherwise match an empty-named property, so it is rejected here.
        if (psets == null || psets.Count == 0 || string.IsNullOrWhiteSpace(candidate)) return false;
        return TryMatch(psets, candidate, out value);
    }

    /// <summary>
    /// Thứ tự: dòng riêng người dùng → nhóm người dùng → "*" người dùng → mặc định theo nhóm →
    /// danh sách chung. Tên trùng chỉ giữ lần đầu.
    /// </summary>
    static List<QtoCandidate> BuildChain(string field, string catKey,
        Dictionary<string, Dictionary<string, string[]>> user)
    {
        // Categories without a group mapping act as their own group, so a user key like "wall"
        // still hits user and default tables.
        string group = (catKey.Length > 0 && _categoryGroup.TryGetValue(catKey, out var g)) ? g : catKey;
        var result = new List<QtoCandidate>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Dòng riêng người dùng luôn thử TRƯỚC mọi nguồn ngầm: tên khai báo riêng
        // KHÔNG bị bảng mặc định lấn.
        if (catKey.Length > 0 && user.TryGetValue(catKey, out var uc) && uc.TryGetValue(field, out var ufc))
            Add(ufc, QtoCandidateOrigin.UserCategory, catKey);
        // Skipped when group equals catKey to avoid adding the same user row twice under a
        // different origin.
        if (group != catKey && group.Length > 0 && user.TryGetValue(group, out var ug) && ug.TryGetValue(field, out var ufg))
            Add(ufg, QtoCandidateOrigin.UserGroup, group);
        if (user.TryGetValue("*", out var ua) && ua.TryGetValue(field, out var ufa))
            Add(ufa, QtoCandidateOrigin.UserAll, "*");
        string[] def = null;
        // def stays null unless both lookups succeed; hasDef guards its use.
        bool hasDef = group.Length > 0 && _byGroup.TryGetValue(group, out var gDef) && gDef.TryGetValue(field, out def);
        if (hasDef) Add(def, QtoCandidateOrigin.DefaultCategory, group);
        // Generic defaults are used when the group has no entry for this field; an explicit empty
        // group entry suppresses them unless the field always appends generics.
        if (!hasDef || _alwaysAppendGeneric.Contains(field)) Add(_generic[field], QtoCandidateOrigin.DefaultGeneric, "");
        return result;

        void Add(IEnumerable<string> names, QtoCandidateOrigin origin, string originKey)
        {
            if (names == null) return;
            foreach (var name in names)
            {
                if (string.IsNullOrWhiteSpace(name)) continue;
                // The first source to list a name keeps it, so a name in both user and default
                // lists keeps the user origin.
                if (seen.Add(name)) result.Add(new QtoCandidate(name, origin, originKey));
            }
        }
    }

    /// <summary>
    /// Giá trị của biến Qto chung cho một phần tử: thử lần lượt chuỗi ứng viên, trả về giá trị
    /// khác rỗng đầu tiên; rỗng nếu không ứng viên nào khớp.
    /// </summary>
    public static string Resolve(
        Dictionary<string, Dictionary<string, string>> psets, string field, string category)
    {
        if (psets == null || psets.Count == 0) return "";
        foreach (var candidate in GetCandidates(field, category))
            if (TryMatch(psets, candidate, out var value)) return value;
        return "";
    }

    /// <summary>
    /// Như Resolve, trả thêm tên Pset và tên thông số đã khớp (rỗng nếu không khớp).
    /// </summary>
    public static string Resolve(
        Dictionary<string, Dictionary<string, string>> psets, string field, string category,
        out string psetName, out string propName)
    {
        psetName = "";
        propName = "";
        if (psets == null || psets.Count == 0) return "";
        foreach (var candidate in GetCandidates(field, category))
            if (TryMatch(psets, candidate, out var value, out psetName, out propName)) return value;
        psetName = "";
        propName = "";
        return "";
    }

    /// <summary>
    /// Ứng viên đầu tiên khớp được (chính ứng viên quyết định giá trị của Resolve), hoặc null
    /// nếu mọi ứng viên đều rỗng.
    /// </summary>
    /// <param name="psets">Thông số của phần tử đó.</param>
    /// <param name="field">Biến Qto chung ("Qto_Width", ...).</param>
    /// <param name="category">Category của phần tử.</param>
    public static string ResolveSource(
        Dictionary<string, Dictionary<string, string>> psets, string field, string category)
    {
        if (psets == null || psets.Count == 0) return null;
        foreach (var candidate in GetCandidates(field, category))
            if (TryMatch(psets, candidate, out _)) return candidate;
        return null;
    }

    static bool TryMatch(Dictionary<string, Dictionary<string, string>> psets,
                         string candidate, out string value)
        => TryMatch(psets, candidate, out value, out _, out _);

    /// <summary>
    /// TryMatch kèm tên Pset và thông số đã khớp. Ứng viên dạng "Pset.Thông số" chỉ tìm trong
    /// các Pset khớp; sau đó thử tên đúng rồi tên không phân biệt hoa thường trên mọi Pset.
    /// </summary>
    static bool TryMatch(Dictionary<string, Dictionary<string, string>> psets,
                         string candidate, out string value,
                         out string matchedPset, out string matchedProp)
    {
        value = "";
        matchedPset = "";
        matchedProp = "";
        int dot = candidate.IndexOf('.');
        // A dot only counts as a Pset separator when it is neither first nor last; ".x" and "x."
        // are plain property names.
        if (dot > 0 && dot < candidate.Length - 1)
        {
            string psetPattern = candidate.Substring(0, dot);
            string prop = candidate.Substring(dot + 1);
            bool anyPset = false;
            foreach (var (name, props) in psets)
            {
                if (!PsetMatches(name, psetPattern)) continue;
                anyPset = true;
                if (TryGetProp(props, prop, out value, out var matchedKey))
                { matchedPset = name; matchedProp = matchedKey; return true; }
            }
            // Không Pset nào khớp và không phải mẫu "*" → thử coi cả chuỗi là tên thông số.
            if (anyPset || psetPattern.EndsWith("*")) return false;
        }
        // Exact-case match across all Psets runs before the case-insensitive pass, so an exact hit
        // in a later Pset beats a case variant in an earlier one.
        foreach (var (name, props) in psets)
        {
            if (props.TryGetValue(candidate, out var v) && !string.IsNullOrWhiteSpace(v))
            { value = v; matchedPset = name; matchedProp = candidate; return true; }
        }
        foreach (var (name, props) in psets)
            foreach (var (k, v) in props)
                if (string.Equals(k, candidate, StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(v))
                { value = v; matchedPset = name; matchedProp = k; return true; }
        return false;
    }

    /// <summary>Tìm thông số: đúng tên trước, rồi không phân biệt hoa thường.</summary>
    static bool TryGetProp(Dictionary<string, string> props, string prop, out string value, out string key)
    {
        // Blank values count as absent, so the search continues to the case-insensitive pass and
        // the next Pset.
        if (props.TryGetValue(prop, out var v) && !string.IsNullOrWhiteSpace(v))
        { value = v; key = prop; return true; }
        foreach (var (k, val) in props)
            if (string.Equals(k, prop, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(val))
            { value = val; key = k; return true; }
        value = "";
        key = "";
        return false;
    }

    public const string TypePsetSuffix = " (Type)";

    /// <summary>So tên Pset đầy đủ + thử bỏ hậu tố type và tiền tố Pset_/Qto_.</summary>
    static bool PsetMatches(string psetName, string spec)
    {
        // A trailing "*" means prefix match, e.g. "Qto_*" matches "Qto_WallBaseQuantities".
        if (spec.EndsWith("*"))
            return psetName.StartsWith(spec.Substring(0, spec.Length - 1), StringComparison.OrdinalIgnoreCase);
        if (string.Equals(psetName, spec, StringComparison.OrdinalIgnoreCase)) return true;
        // Pset type mang hậu tố bỏ qua (vd "Pset_WallCommon (Type)").
        if (string.Equals(psetName, spec + TypePsetSuffix, StringComparison.OrdinalIgnoreCase)) return true;
        // So sánh bỏ Pset_/Qto_ để dùng được cả "WallCommon".
        string a = psetName, b = spec;
        if (a.EndsWith(TypePsetSuffix, StringComparison.OrdinalIgnoreCase))
            a = a.Substring(0, a.Length - TypePsetSuffix.Length);
        // Only the Pset side loses its prefix, so spec "WallCommon" matches "Pset_WallCommon
        // (Type)" but spec "Pset_Wall" does not match "Qto_Wall".
        if (a.StartsWith("Pset_", StringComparison.OrdinalIgnoreCase)) a = a.Substring(5);
        else if (a.StartsWith("Qto_", StringComparison.OrdinalIgnoreCase)) a = a.Substring(4);
        return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }
}
