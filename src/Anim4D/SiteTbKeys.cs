using System.Collections.Generic;
using System.Linq;

namespace GalvoFen.Anim4D;

/// <summary>
/// Danh mục khóa gắn (bind) trường văn bản của khung tên vào dữ liệu.
/// Khóa chỉ là định danh (string). Rỗng/null = giữ câu chữ cố định.
/// </summary>
public static class SiteTbKeys
{
    public sealed record Key(string Code, string Name, string Kind); // kind: static|info|fixed|stage|custom

    // Khóa tùy biến: trường viết thẳng một CHỮ sẵn.
    public const string CustomPrefix = "u:";

    /// <summary>
    /// A bare "u:" with no text after it is not custom, so Of treats it as unknown and falls back
    /// to the static entry.
    /// </summary>
    public static bool IsCustom(string? code) =>
        code is not null && code.StartsWith(CustomPrefix, System.StringComparison.Ordinal) && code.Length > CustomPrefix.Length;

    /// <summary>Tạo khóa tùy biến từ CHỮ người nhập.</summary>
    public static string Custom(string name) => CustomPrefix + CleanName(name);

    // Thu gọn khoảng trắng, bỏ ':' và giới hạn 60 ký tự.
    public static string CleanName(string? name)
    {
        // Colons become spaces so the cleaned name cannot itself look like a prefixed key; e.g. "
        // a:b  c " gives "a b c".
        var s = System.Text.RegularExpressions.Regex.Replace((name ?? "").Replace(':', ' '), @"\s+", " ").Trim();
        // Trim again after cutting, since the 60th character may land on a space.
        return s.Length <= 60 ? s : s[..60].Trim();
    }

    /// <summary>
    /// Null and empty both count as valid, meaning fixed wording.
    /// </summary>
    public static bool IsKey(string? code) => string.IsNullOrEmpty(code) || IsCustom(code) || All.Any(k => k.Code == code);

    /// <summary>
    /// A custom code yields a Key whose Name is the text after "u:", built fresh each call; any
    /// unknown code, including null, falls back to All[0], the static entry.
    /// </summary>
    public static Key Of(string? code) => IsCustom(code)
        ? new Key(code!, code![CustomPrefix.Length..], "custom")
        : All.FirstOrDefault(k => k.Code == (code ?? "")) ?? All[0];

    public static string NameOf(string? code) => Of(code).Name;

    /// <summary>Khóa tiến độ (giai đoạn/ngày).</summary>
    public static bool IsStage(string? code) => Of(code).Kind == "stage";
    /// <summary>Khóa thông tin công trình: tên dự án/công trình, đơn vị lập, người vẽ/kiểm tra.</summary>
    public static bool IsInfo(string? code) => Of(code).Kind == "info";

    /// <summary>
    /// The static entry must stay first: Of uses All[0] as its fallback.
    /// </summary>
    public static readonly IReadOnlyList<Key> All = new List<Key>
    {
        new("", "Chữ cố định", "static"),
        new("sheetName", "Tên bản vẽ", "stage"),  new("sheetNo", "Ký hiệu bản vẽ", "stage"),
        new("stage", "Giai đoạn", "stage"),  new("date", "Ngày lập", "stage"),  new("day", "Tiến độ ngày", "stage"),
        new("scale", "Tỉ lệ", "stage"),  new("sheetOf", "Tờ số", "stage"),
        new("project", "Dự án, công trình", "info"),      new("company", "Đơn vị lập", "info"),
        new("drawnBy", "Người vẽ", "info"),               new("checkedBy", "Người kiểm tra", "info"),
        // cố định
        new("owner", "Chủ đầu tư", "fixed"),   new("ownerAddr", "Địa chỉ chủ đầu tư", "fixed"), new("address", "Địa điểm xây dựng", "fixed"),
        new("item", "Hạng mục", "fixed"),      new("designer", "Thiết kế", "fixed"),           new("leader", "Chủ trì", "fixed"),
        new("approvedBy", "Phê duyệt", "fixed"), new("rev", "Lần ban hành", "fixed"),
    };
}
