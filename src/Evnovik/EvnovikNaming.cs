using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace GalvoFen.Evnovik;

/// <summary>
/// Mã định danh EVNOVIK/DNA (QĐ 348, QCVN 10:2023/BXD khối K) —
/// <c>INB-[LoạiETC]-[MãĐơnVị]-{Loại}-{Xuất xứ}-{Vật liệu}-{Phụ đề}</c> cho kiểu phần tử,
/// và <c>{Tên loại}-{ĐơnVị}-{LoạiETC}-{MãIFA}-{Xuất xứ}-{Vật liệu}-{Phụ đề}</c> khi xuất
/// CSDL/Zone. Hai nguyên tắc của quy định: (1) Loại = <b>mã EVNOVIK của ĐƠN VỊ sản xuất</b>
/// (không phải loại cấu kiện), gắn ngay "cờ tham số" (KC chịu lực / KT không chịu lực);
/// (2) tham số lưu trong dữ liệu (vật liệu ở CP4, phụ đề) <b>không phải cấu thành mã</b>.
/// Mẫu trọn thậm chí không có phụ đề — ngoài danh sách trường bắt buộc thì mọi trường đều
/// nhiệm ý ("tùy theo nhu cầu quản lý"), nên các trường trống đi kèm dấu nối đơn.
/// </summary>
public static class EvnovikNaming
{
    /// <summary>Thứ tự trường của tên — CHUNG cho loại lẫn zone.</summary>
    public static readonly string[] Fields = ["idc", "origin", "mat", "sub"];

    public const string SystemIdc = "INB";

    /// <summary>Ráp <paramref name="parts"/> bằng <c>-</c>, BỎ những đoạn trống — đúng quy tắc
    /// dấu nối của QĐ 348: trường nhiệm ý để trống thì không còn dấu nối dư.</summary>
    public static string Compose(params string[] parts) =>
        string.Join("-", parts.Select(p => (p ?? "").Trim()).Where(p => p.Length > 0));

    /// <summary>Ráp tên từ các trường theo thứ tự Đơn vị, Xuất xứ, Loại, Vật liệu, Phụ đề.</summary>
    public static string Compose(string idc, string origin, string code, string mat, string sub)
        => Compose(new[] { idc, origin, code, mat, sub });

    /// <summary>Loại của đơn vị cho một cấu kiện: mẫu KHÔNG chia cặp → trả thẳng;
    /// CÓ chia cặp → gắn cờ giá trị tham số "Chịu lực" của chính cấu kiện đó (KC/KT).</summary>
    public static string TypeCode(EvnovikTemplate? t, bool loadBearing)
        => t is { NameCode.Length: > 0 }
            ? t.NameCode + (t.LoadBearingMode == "choice" ? (loadBearing ? "KC" : "KT") : "")
            : "";

    /// <summary>Kết luận "Chịu lực có hay không" theo cách mẫu chỉ rõ:
    /// <c>yes</c>/<c>no</c> cố định; <c>choice</c> lưu trong FILE, chưa chỉ rõ thì theo mặc
    /// định của mẫu. <paramref name="file"/>: giá trị trong file, null = chưa chỉ rõ.</summary>
    public static bool LoadBearingOf(EvnovikTemplate? t, bool? file) => t?.LoadBearingMode switch
    {
        "yes" => true,
        "no" => false,
        "choice" => file ?? t.LoadBearingDefault,
        _ => file ?? false,
    };

    /// <summary>Đọc giá trị <c>loadBearing</c> trong JSON tham số: bool = đã chỉ rõ, khác =
    /// chưa chỉ rõ (null) — phân biệt được "chưa biết" với "không chịu lực".</summary>
    public static bool? FileLoadBearing(JsonNode? n) => n is JsonValue v && v.TryGetValue<bool>(out var b) ? b : null;

    /// <summary>Ép trường thành chữ CÁI/SỐ không dấu (loại bỏ dấu tiếng Việt, khoảng trắng...),
    /// giữ ký tự <c>_</c>; CẤM khoảng trắng, dấu TV và dấu <c>-</c> bên trong trường. Một
    /// nguồn cho ô nhập, tên việc và mã zone.</summary>
    public static string Field(string text)
    {
        // 'đ' has no canonical decomposition, so FormD alone would leave it and the filter below
        // would drop it; it is mapped to 'd' first, then FormD splits accents into marks that are
        // skipped.
        var folded = (text ?? "").Trim().Replace('đ', 'd').Replace('Đ', 'D').Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder();
        bool newWord = true; // viết hoa chữ đầu mỗi từ, giữ chữ hoa do người nhập và số
        foreach (var ch in folded)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark) continue;
            // Only ASCII letters, digits and '_' survive; '-' is dropped so a field can never add
            // a segment of its own to the composed name.
            if (!(ch is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '_'))
            {
                newWord = true; // ngoài bộ lọc — cũng là ranh giới từ
                continue;
            }
            // Only a lowercase letter is raised, and only when it starts a word; letters already
            // uppercase and digits pass through unchanged, so "bê tông" becomes "BeTong" and
            // "BTCT" stays "BTCT".
            sb.Append(newWord && ch is >= 'a' and <= 'z' ? char.ToUpperInvariant(ch) : ch);
            newWord = false;
        }
        return sb.ToString();
    }

    /// <summary>Kiểm tra một TÊN CẤU KIỆN do người dùng sửa: chữ CÁI/SỐ ASCII và <c>-</c>
    /// (phân đoạn; <c>_</c> = dấu cách của một đoạn), CẤM khoảng trắng/dấu TV;
    /// Loại đứng ngay sau Đơn vị (hoặc sau Xuất xứ) phải khớp "mã EVNOVIK của đơn vị".
    /// Trả danh sách vi phạm ([] = hợp lệ); đầu vào rỗng/khoảng trắng = chưa đủ, chưa báo.</summary>
    public static List<string> NameIssues(string name, string code)
    {
        var issues = new List<string>();
        name = (name ?? "").Trim();
        // Empty input returns no issues rather than an error, so a box that is still blank is not
        // flagged.
        if (name.Length == 0) return issues;
        if (!NameRe.IsMatch(name))
        {
            issues.Add("tên chỉ dùng chữ không dấu, số, - và _ (không dấu, không khoảng trắng; QĐ 348 mục 3.4.4.1)");
            // Returns early on bad characters, because the segment checks below would only add
            // noise for a name that fails the basic pattern.
            return issues;
        }
        if (name.Contains("--") || name.StartsWith('-') || name.EndsWith('-'))
            issues.Add("có trường trống (2 dấu - liền nhau, hoặc dấu - ở đầu, cuối tên)");
        // RemoveEmptyEntries means "A--B" still yields two segments; the empty field has already
        // been reported above.
        var segs = name.Split('-', StringSplitOptions.RemoveEmptyEntries);
        if (segs.Length < 2)
            issues.Add("thiếu Đơn vị khởi tạo hoặc Loại (tên ít nhất có dạng ĐơnVị-Loại)");
        else if (code.Length > 0 && !segs.Skip(1).Take(2).Contains(code, StringComparer.Ordinal))
            issues.Add("trường Loại phải là " + code + " (đứng sau Đơn vị khởi tạo, hoặc sau Xuất xứ)");
        return issues;
    }

    /// <summary>Giá trị Vật liệu gợi ý — ô vẫn cho gõ tự do.</summary>
    public static readonly IReadOnlyList<(string Code, string Label)> Materials =
        new List<(string, string)>
        {
            ("BTCT", "Bê tông cốt thép"), ("BT", "Bê tông không cốt thép"),
            ("BTUST", "Bê tông ứng suất trước"), ("Thep", "Thép"), ("Gach", "Gạch"),
            ("Da", "Đá"), ("Go", "Gỗ"), ("Nhom", "Nhôm"), ("Nhua", "Nhựa, uPVC"),
            ("Kinh", "Kính"), ("Thach cao", "Thạch cao"), ("Inox", "Thép không gỉ"),
        }.Select(m => (Field(m.Item1), m.Item2)).ToList();

    // ---- Ghi nhớ lần trước: Đơn vị khởi tạo & Người lập ----

    public static string StorePath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "GalvoFen", "evnovik-naming.json");

    private static readonly Regex NameRe = new(@"^[A-Za-z0-9_-]+$", RegexOptions.CultureInvariant);

    /// <summary>
    /// The setter writes only a non-empty value that differs from the stored one, which avoids
    /// rewriting the file on every assignment; the getter refolds with Field so a hand-edited file
    /// still gives a valid field.
    /// </summary>
    public static string LastIdc { get => Field(Stored("idc")); set { var v = Field(value); if (v.Length > 0 && v != LastIdc) Store("idc", v); } }
    public static string LastAuthor { get => Stored("author").Trim(); set { var v = (value ?? "").Trim(); if (v.Length > 0 && v != LastAuthor) Store("author", v); } }

    private static string Stored(string key)
    {
        try
        {
            if (!File.Exists(StorePath)) return "";
            // Any read or parse failure, or a non-string value, gives "", so a missing or damaged
            // file behaves like no memory.
            return JsonNode.Parse(File.ReadAllText(StorePath, Encoding.UTF8))?[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
        }
        catch (Exception) { return ""; }
    }

    private static void Store(string key, string value)
    {
        try
        {
            JsonObject root;
            try
            {
                // The existing keys are kept so that writing "idc" does not erase "author" and the
                // reverse.
                root = File.Exists(StorePath)
                    ? JsonNode.Parse(File.ReadAllText(StorePath, Encoding.UTF8)) as JsonObject ?? new JsonObject() : new JsonObject();
            }
            catch (Exception) { root = new JsonObject(); } // file hỏng thì ghi lại từ đầu
            root[key] = value;
            Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
            // UTF-8 without a BOM, and relaxed escaping so Vietnamese author names stay readable
            // in the file.
            File.WriteAllText(StorePath, root.ToJsonString(new System.Text.Json.JsonSerializerOptions
            { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }), new UTF8Encoding(false));
        }
        catch (Exception) { } // ghi nhớ chỉ là gợi ý — lỗi file không chặn việc
    }
}
