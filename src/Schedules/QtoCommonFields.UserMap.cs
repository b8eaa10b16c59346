using System.IO;
using System.Text;
using System.Text.Json;

namespace GalvoFen.Schedules;

// Bảng người dùng QtoCommonFieldMap.json: đọc/ghi cho cửa sổ quản lý.
public static partial class QtoCommonFields
{
    // ════════════════════════════════════════════════════════════════════
    //  CỬA SỔ QUẢN LÝ QtoCommonFieldMap.json (đọc/ghi bảng phẳng cho UI)
    // ════════════════════════════════════════════════════════════════════

    /// <summary>Khóa chuẩn hóa của Category trong bảng người dùng (chữ thường, bỏ khoảng trắng và tiền tố Ifc).</summary>
    public static string CategoryKey(string category) => NormalizeCategoryKey(category);

    /// <summary>
    /// True nếu bảng mặc định để trống biến này cho nhóm của Category (và không nối thêm
    /// danh sách chung).
    /// </summary>
    public static bool IsDefaultEmpty(string field, string category)
    {
        // Uses the same category-to-group resolution as BuildChain so the UI agrees with the
        // actual chain.
        string catKey = NormalizeCategoryKey(category);
        string group = (catKey.Length > 0 && _categoryGroup.TryGetValue(catKey, out var g)) ? g : catKey;
        // True only for an explicit empty default list; a missing default entry means generics
        // apply, so it is not "empty".
        return group.Length > 0
               && !_alwaysAppendGeneric.Contains(field)
               && _byGroup.TryGetValue(group, out var gd) && gd.TryGetValue(field, out var fd) && fd.Length == 0;
    }

    /// <summary>Đọc bảng người dùng THÔ ra dòng phẳng cho cửa sổ quản lý (giữ thứ tự file).
    /// <paramref name="error"/> rỗng nếu đọc OK (kể cả khi file chưa có).</summary>
    public static List<QtoUserMapEntry> ReadUserMapEntries(out string error)
    {
        error = "";
        var entries = new List<QtoUserMapEntry>();
        var byKey = new Dictionary<string, QtoUserMapEntry>(StringComparer.OrdinalIgnoreCase);
        try
        {
            string path = EnsureUserMapFile();
            // A missing file is not an error: the result is an empty list with an empty error.
            if (!File.Exists(path)) return entries;
            using var doc = JsonDocument.Parse(File.ReadAllText(path, Encoding.UTF8),
                new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return entries;
            foreach (var cat in doc.RootElement.EnumerateObject())
            {
                if (cat.Value.ValueKind != JsonValueKind.Object) continue;     // bỏ "_ghi_chu"
                // The first spelling of a key is kept for display; later spellings with the same
                // normalized key merge into it.
                string key = cat.Name.Trim();
                string normal = NormalizeCategoryKey(key);
                if (normal.Length == 0) continue;
                if (!byKey.TryGetValue(normal, out var entry))
                {
                    entry = new QtoUserMapEntry { Key = key };
                    byKey[normal] = entry;
                    entries.Add(entry);
                }
                foreach (var f in cat.Value.EnumerateObject())
                {
                    string field = CanonicalFieldName(f.Name);
                    if (field == null) continue;        // khóa lạ: bỏ qua
                    // Values are appended into the entry's list, so repeated keys and fields
                    // accumulate in file order.
                    var names = entry.GetList(field);
                    if (f.Value.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var v in f.Value.EnumerateArray())
                            if (v.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(v.GetString()))
                                names.Add(v.GetString().Trim());
                    }
                    else if (f.Value.ValueKind == JsonValueKind.String)
                    {
                        if (!string.IsNullOrWhiteSpace(f.Value.GetString())) names.Add(f.Value.GetString().Trim());
                    }
                }
            }
        }
        catch (Exception ex)
        {
            error = $"Không đọc được {Path.GetFileName(UserMapPath)}: {ex.Message}";
            // On failure nothing partial is returned, so the window never shows a half-read file.
            entries.Clear();
        }
        return entries;
    }

    /// <summary>
    /// Bảng tra khóa chuẩn hóa → (biến chuẩn → ứng viên) từ các dòng đang sửa, cùng dạng với
    /// bảng đã nạp. Khóa trùng nhau thì nối ứng viên; biến lạ bị bỏ.
    /// </summary>
    public static Dictionary<string, Dictionary<string, string[]>> BuildUserLookup(IEnumerable<QtoUserMapEntry> entries)
    {
        var lookup = new Dictionary<string, Dictionary<string, string[]>>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in entries)
        {
            string normal = entry.NormalizedKey;
            if (normal.Length == 0) continue;
            if (!lookup.TryGetValue(normal, out var fields))
                lookup[normal] = fields = new Dictionary<string, string[]>(StringComparer.Ordinal);
            foreach (var (rawField, names) in entry.Fields)
            {
                string field = CanonicalFieldName(rawField);
                if (field == null) continue;
                // Blank names are dropped and the rest trimmed, matching what ReloadUserMap
                // produces from the file.
                string[] valid = names.Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim()).ToArray();
                if (valid.Length == 0) continue;
                fields[field] = fields.TryGetValue(field, out var existing)
                    ? existing.Concat(valid).ToArray() : valid;
            }
        }
        return lookup;
    }

    /// <summary>
    /// Ghi bảng người dùng (sao lưu file cũ, ghi qua file tạm) rồi nạp lại. Trả về đường dẫn file.
    /// </summary>
    public static string SaveUserMap(IEnumerable<QtoUserMapEntry> entries)
    {
        // Entries whose key normalizes to empty are dropped, since ReloadUserMap would ignore them
        // anyway.
        string json = BuildUserMapJson(entries.Where(e => e.NormalizedKey.Length > 0).ToList());
        // Kiểm tra JSON đọc lại được trước khi ghi đè file.
        using var check = JsonDocument.Parse(json, new JsonDocumentOptions
        {
            CommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        });
        string path = UserMapPath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Backup is taken before the write, so the .bak file holds the last good version if the
        // new content turns out wrong.
        if (File.Exists(path)) File.Copy(path, UserMapBackupPath, overwrite: true);
        string tmp = path + ".tmp";
        // Writing to a temp file and moving it over keeps readers from seeing a half-written map.
        File.WriteAllText(tmp, json, new UTF8Encoding(false));
        File.Move(tmp, path, overwrite: true);
        // Reloading right away makes the saved content active and clears the candidate cache.
        ReloadUserMap();
        return path;
    }

    static readonly JsonSerializerOptions _jsonWriteOptions;

    /// <summary>Chuỗi JSON (có dấu nháy, đã thoát ký tự).</summary>
    static string JsonString(string s) => JsonSerializer.Serialize(s, _jsonWriteOptions);

    static string BuildUserMapJson(List<QtoUserMapEntry> entries)
    {
        var sb = new StringBuilder();
        AppendFileHeader(sb);
        sb.AppendLine($"//  Ghi bởi cửa sổ Ánh xạ biến Qto chung lúc {DateTime.Now:dd/MM/yyyy HH:mm}.");
        sb.AppendLine("{");
        // Only the first "*" entry is written; further entries normalizing to "*" are dropped by
        // the filter below.
        var starEntry = entries.FirstOrDefault(e => e.NormalizedKey == "*");
        var others = entries
            .Where(e => e.NormalizedKey != "*" && !e.IsEmpty)
            .OrderBy(e => e.Key, StringComparer.OrdinalIgnoreCase).ToList();

        // Entry "*" luôn có mặt trong file, liệt kê mọi biến (kể cả rỗng).
        sb.AppendLine("  \"*\": {");
        for (int i = 0; i < All.Count; i++)
        {
            var fields = starEntry != null && starEntry.Fields.TryGetValue(All[i].Name, out var names)
                ? names : new List<string>();
            string comma = i < All.Count - 1 ? "," : "";
            sb.AppendLine($"    \"{All[i].Name}\": {JsonArray(fields)}{comma}   // {All[i].Description}");
        }
        // The closing brace carries a comma only when category objects follow, keeping the output
        // strict JSON.
        sb.AppendLine(others.Count > 0 ? "  }," : "  }");

        // Các Category riêng: chỉ ghi biến có ít nhất một ứng viên.
        for (int e = 0; e < others.Count; e++)
        {
            var entry = others[e];
            var fieldsToWrite = All.Where(f => entry.Fields.TryGetValue(f.Name, out var names)
                && names.Any(n => !string.IsNullOrWhiteSpace(n))).ToList();
            // Category keys are escaped through JsonString; field names come from All and need no
            // escaping.
            sb.AppendLine($"  {JsonString(entry.Key)}: {{");
            for (int i = 0; i < fieldsToWrite.Count; i++)
            {
                string comma = i < fieldsToWrite.Count - 1 ? "," : "";
                // Safe to index: fieldsToWrite only holds fields found in entry.Fields.
                sb.AppendLine($"    \"{fieldsToWrite[i].Name}\": {JsonArray(entry.Fields[fieldsToWrite[i].Name])}{comma}   // {fieldsToWrite[i].Description}");
            }
            sb.AppendLine(e < others.Count - 1 ? "  }," : "  }");
        }
        sb.AppendLine("}");
        sb.AppendLine();
        AppendDefaultReference(sb);
        return sb.ToString();
    }

    /// <summary>Tên thông số → mảng JSON một dòng (rỗng nếu không có).</summary>
    static string JsonArray(IEnumerable<string> names)
    {
        var arr = names.Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => JsonString(n.Trim())).ToList();
        return arr.Count > 0 ? "[ " + string.Join(", ", arr) + " ]" : "[]";
    }
}
