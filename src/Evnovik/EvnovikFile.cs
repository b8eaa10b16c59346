using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace GalvoFen.Evnovik;

/// <summary>Một gói thư viện đã mở (nội dung family.json cùng ảnh bìa tuỳ chọn).
/// <para>Các lỗi đọc gói phát ra là <see cref="EvnovikException"/>.</para></summary>
public sealed class EvnovikPackage
{
    /// <summary>Chuỗi JSON của family.json (đã bỏ BOM và nâng cấp khuôn).</summary>
    public string Json { get; init; } = "";
    /// <summary>Ảnh bìa trong gói (tuỳ chọn, có thể rỗng).</summary>
    public byte[]? Preview { get; init; }
    /// <summary>Trường 'id' của gia đình (rỗng nếu thiếu).</summary>
    public string Id { get; init; } = "";
    /// <summary>Trường 'rev' của gia đình (0 nếu thiếu).</summary>
    public int Rev { get; init; }
    /// <summary>Tên của gia đình trong thư viện.</summary>
    public string Name { get; init; } = "";
    /// <summary>Mã tham chiếu của mẫu gốc sinh ra thư viện.</summary>
    public string TemplateId { get; init; } = "";
    /// <summary>Phiên bản mẫu gốc sinh ra thư viện.</summary>
    public int TemplateVersion { get; init; }
    /// <summary>Đường dẫn tệp gốc trên ổ đĩa (rỗng khi đọc từ dữ liệu byte).</summary>
    public string Path { get; init; } = "";
}

/// <summary>Đọc gói thư viện họ (ZIP chứa <c>family.json</c>, tuỳ chọn <c>preview.png</c>).</summary>
public static class EvnovikFile
{
    /// <summary>Kích thước tối đa của family.json trong gói (giới hạn an toàn chống phình bộ nhớ).</summary>
    public const long MaxJson = 8L * 1024 * 1024;
    /// <summary>Kích thước tối đa của ảnh bìa preview.png; lớn hơn thì bỏ qua.</summary>
    public const long MaxPreview = 8L * 1024 * 1024;

    /// <summary>Mở tệp thư viện <c>.evnovik</c> (gói ZIP chứa family.json) thành gói đã sẵn sàng sử dụng.</summary>
    public static EvnovikPackage Read(string path)
    {
        // File read failures are wrapped as TV05 so callers handle one exception type for every
        // unreadable package.
        byte[] bytes;
        try { bytes = File.ReadAllBytes(path); }
        catch (Exception ex) { throw new EvnovikException("TV05", "Không đọc được tệp \"" + Path.GetFileName(path) + "\": " + ex.Message); }
        // Parse the bytes first, then copy the result so Path records the disk location; the byte
        // overload always leaves Path empty.
        EvnovikPackage pkg = Read(bytes);
        return new EvnovikPackage
        {
            Json = pkg.Json, Preview = pkg.Preview, Id = pkg.Id, Rev = pkg.Rev, Name = pkg.Name,
            TemplateId = pkg.TemplateId, TemplateVersion = pkg.TemplateVersion, Path = path
        };
    }

    /// <summary>Đọc gói thư viện ZIP từ khối dữ liệu byte thô (giải nén family.json v.v.).</summary>
    public static EvnovikPackage Read(byte[] bytes)
    {
        // Both stay null until a matching entry is found; a missing preview is allowed, a missing
        // family.json is not.
        string? json = null;
        byte[]? preview = null;
        try
        {
            using MemoryStream ms = new(bytes, false);
            using ZipArchive za = new(ms, ZipArchiveMode.Read);
            // Every entry is scanned, so if the archive holds duplicates of a name, the last one
            // read wins.
            foreach (ZipArchiveEntry e in za.Entries)
            {
                // Backslashes are normalised so archives written with Windows separators still
                // match; names are compared case-insensitively.
                string full = e.FullName.Replace('\\', '/');
                if (string.Equals(full, "family.json", StringComparison.OrdinalIgnoreCase))
                {
                    // The declared uncompressed length is checked before extraction, so an
                    // oversized family.json is rejected without inflating it into memory.
                    if (e.Length > MaxJson) throw new EvnovikException("TV05", "Tệp thư viện quá lớn (family.json)");
                    using StreamReader sr = new(e.Open(), new UTF8Encoding(false), true);
                    // A byte-order mark is stripped after decoding so JSON parsing and the stored
                    // Json string never start with one.
                    json = sr.ReadToEnd().TrimStart('\uFEFF');
                }
                else if (string.Equals(full, "preview.png", StringComparison.OrdinalIgnoreCase) && e.Length <= MaxPreview)
                {
                    using Stream s = e.Open(); using MemoryStream pm = new(); s.CopyTo(pm);
                    // An oversized preview is silently skipped rather than failing the whole
                    // package.
                    preview = pm.ToArray();
                }
            }
        }
        catch (EvnovikException) { throw; }
        catch (Exception ex) { throw new EvnovikException("TV05", "Tệp không phải thư viện .evnovik (gói ZIP hỏng): " + ex.Message); }
        // Raised outside the try so this TV05 message is not rewrapped as a corrupt ZIP.
        if (json == null) throw new EvnovikException("TV05", "Tệp thư viện thiếu family.json");
        return FromJson(json, preview);
    }

    /// <summary>Lập gói trực tiếp từ chuỗi JSON có sẵn và ảnh bìa preview.</summary>
    public static EvnovikPackage FromJson(string json, byte[]? preview)
    {
        // Null input becomes empty, which then fails parsing as TV01 rather than throwing a null
        // reference.
        json = (json ?? "").TrimStart('\uFEFF');
        // Nâng cấp khuôn cũ trước khi đọc các trường.
        json = EvnovikMigrate.Upgrade(json);
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            // A valid JSON array or scalar at the root is still rejected as TV01.
            if (root.ValueKind != JsonValueKind.Object) throw new EvnovikException("TV01", "Tệp thư viện không phải JSON đúng dạng");
            JsonElement tpl = root.TryGetProperty("template", out JsonElement t) ? t : default;
            return new EvnovikPackage
            {
                Json = json, Preview = preview,
                Id = S(root, "id"), Rev = I(root, "rev"), Name = S(root, "name"),
                TemplateId = S(tpl, "id"), TemplateVersion = I(tpl, "version")
            };
        }
        catch (EvnovikException) { throw; }
        catch (Exception ex) { throw new EvnovikException("TV01", "Tệp thư viện không phải JSON đúng dạng: " + ex.Message); }
    }

    /// <summary>
    /// Returns "" when the element is not an object, the property is absent, or its value is not a
    /// string.
    /// </summary>
    private static string S(JsonElement e, string n)
    {
        return e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    }

    private static int I(JsonElement e, string n)
    {
        // Non-integers and numbers outside the Int32 range both yield 0, same as a missing field.
        return e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out JsonElement v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int i) ? i : 0;
    }
}

/// <summary>Lỗi đóng gói/đọc package.</summary>
public sealed class EvnovikException : Exception
{
    /// <summary>
    /// Short code such as TV01 for bad JSON or TV05 for unreadable or malformed packages.
    /// </summary>
    public string Code { get; }

    public EvnovikException(string code, string message) : base(message)
    {
        Code = code;
    }
}
