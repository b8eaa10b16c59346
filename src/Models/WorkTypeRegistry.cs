/*
 * Holds static lookup tables for a three-tier classification: groups, subtypes that each name
 * their group code, and levels. A stored value is a composite string made of a subtype code,
 * optionally followed by "_L" and a level code. EncodeCode builds that string. DecodeCode splits
 * it and recovers the group from the subtype entry. DisplayName and TryNormalizeLegacy both rely
 * on DecodeCode, so the split rules decide what counts as a valid code.
 */
using System.Collections.Generic;
using System.Linq;

namespace GalvoFen.Models;

/// <summary>
/// Hệ thống 3 lớp:
/// 1. Nhóm công trình (5 nhóm)
/// 2. Loại công trình (29 loại)
/// 3. Cấp công trình (5 cấp: Đặc biệt, I, II, III, IV)
///
/// Lưu trữ composite key vào cột WorkType: {SubTypeCode}_L{LevelCode}
/// </summary>
public static class WorkTypeRegistry
{
    public static readonly WorkGroup[] Groups = new[]
    {
        new WorkGroup("DD", "Dân dụng", "🏢"),
        new WorkGroup("CN", "Công nghiệp", "🏭"),
        new WorkGroup("GT", "Giao thông", "🛣"),
        new WorkGroup("NN", "Nông nghiệp & PTNT", "🌾"),
        new WorkGroup("HT", "Hạ tầng kỹ thuật", "🔧"),
    };

    /// <summary>
    /// Codes start with their group's code, but lookups use the separate GroupCode value, not the
    /// prefix.
    /// </summary>
    public static readonly WorkSubType[] SubTypes = new[]
    {
        // Dân dụng
        new WorkSubType("DD", "DD_NHA_THAP",   "Nhà ở dưới 7 tầng"),
        new WorkSubType("DD", "DD_NHA_CAO",    "Nhà ở từ 7 tầng trở lên"),
        new WorkSubType("DD", "DD_TRU_SO",     "Trụ sở, văn phòng cơ quan"),
        new WorkSubType("DD", "DD_GIAO_DUC",   "Công trình giáo dục"),
        new WorkSubType("DD", "DD_Y_TE",       "Công trình y tế"),
        new WorkSubType("DD", "DD_VAN_HOA",    "Công trình văn hóa, thể thao"),
        new WorkSubType("DD", "DD_THUONG_MAI", "Công trình thương mại, dịch vụ"),

        // Công nghiệp
        new WorkSubType("CN", "CN_NHE",          "Công nghiệp nhẹ"),
        new WorkSubType("CN", "CN_NANG",         "Công nghiệp nặng"),
        new WorkSubType("CN", "CN_DAU_KHI",      "Khai thác, chế biến dầu khí"),
        new WorkSubType("CN", "CN_NANG_LUONG",   "Năng lượng (nhiệt điện, thủy điện)"),
        new WorkSubType("CN", "CN_HOA_CHAT",     "Hóa chất"),
        new WorkSubType("CN", "CN_LUYEN_KIM",    "Luyện kim, cơ khí chế tạo"),

        // Giao thông
        new WorkSubType("GT", "GT_DUONG_BO",     "Đường bộ"),
        new WorkSubType("GT", "GT_DUONG_SAT",    "Đường sắt"),
        new WorkSubType("GT", "GT_CAU",          "Cầu"),
        new WorkSubType("GT", "GT_HAM",          "Hầm"),
        new WorkSubType("GT", "GT_CANG_BIEN",    "Cảng biển, cảng sông"),
        new WorkSubType("GT", "GT_HANG_KHONG",   "Sân bay"),

        // Nông nghiệp & PTNT
        new WorkSubType("NN", "NN_THUY_LOI",     "Thủy lợi (hồ, đập, kênh)"),
        new WorkSubType("NN", "NN_DE_DIEU",      "Đê điều, kè"),
        new WorkSubType("NN", "NN_TRAM_BOM",     "Trạm bơm"),
        new WorkSubType("NN", "NN_CAP_NUOC_NN",  "Cấp nước nông thôn"),

        // Hạ tầng kỹ thuật
        new WorkSubType("HT", "HT_CAP_NUOC",     "Cấp nước đô thị"),
        new WorkSubType("HT", "HT_THOAT_NUOC",   "Thoát nước, xử lý nước thải"),
        new WorkSubType("HT", "HT_CHIEU_SANG",   "Chiếu sáng công cộng"),
        new WorkSubType("HT", "HT_CONG_VIEN",    "Công viên, cây xanh"),
        new WorkSubType("HT", "HT_NGHIA_TRANG",  "Nghĩa trang, xử lý chất thải"),
        new WorkSubType("HT", "HT_VIEN_THONG",   "Hạ tầng viễn thông thụ động"),
    };

    public static readonly WorkLevel[] Levels = new[]
    {
        new WorkLevel("DB", "Đặc biệt"),
        new WorkLevel("I",  "Cấp I"),
        new WorkLevel("II", "Cấp II"),
        new WorkLevel("III","Cấp III"),
        new WorkLevel("IV", "Cấp IV"),
    };

    /// <summary>
    /// Both a null/empty group code and an unknown code yield an empty sequence.
    /// </summary>
    public static IEnumerable<WorkSubType> ForGroup(string groupCode)
        => string.IsNullOrEmpty(groupCode)
            ? System.Linq.Enumerable.Empty<WorkSubType>()
            : System.Linq.Enumerable.Where(SubTypes, s => s.GroupCode == groupCode);

    /// <summary>
    /// Each Get method returns null when no entry has that exact, case-sensitive code, including
    /// for a null code.
    /// </summary>
    public static WorkGroup GetGroup(string code)
        => System.Linq.Enumerable.FirstOrDefault(Groups, g => g.Code == code);

    public static WorkSubType GetSubType(string code)
        => System.Linq.Enumerable.FirstOrDefault(SubTypes, s => s.Code == code);

    public static WorkLevel GetLevel(string code)
        => System.Linq.Enumerable.FirstOrDefault(Levels, l => l.Code == code);

    /// <summary>Encode thành 1 chuỗi để lưu vào cột WorkType.</summary>
    public static string EncodeCode(string subTypeCode, string? levelCode)
    {
        // Without a subtype the result is empty, even if a level is given.
        if (string.IsNullOrEmpty(subTypeCode)) return string.Empty;
        if (string.IsNullOrEmpty(levelCode)) return subTypeCode;
        // Example: EncodeCode("DD_NHA_THAP", "III") gives "DD_NHA_THAP_LIII".
        return subTypeCode + "_L" + levelCode;
    }

    public static (string Group, string Type, string Level) DecodeCode(string composite)
    {
        if (string.IsNullOrEmpty(composite)) return (null, null, null);

        string level = null;
        string typeCode = composite;
        // The last "_L" is used because subtype codes can contain "_L" themselves. For example,
        // for "CN_LUYEN_KIM_LII" the last match leaves "II" as the level.
        int idx = composite.LastIndexOf("_L", System.StringComparison.Ordinal);
        // idx > 0 ensures there is text before the marker, so a string starting with "_L" is not
        // split.
        if (idx > 0)
        {
            string levelCandidate = composite.Substring(idx + 2);
            // The suffix counts as a level only if it is a known level code. For "CN_LUYEN_KIM",
            // the last "_L" leaves "UYEN_KIM", which fails this test, so the whole string stays
            // the type code.
            if (System.Linq.Enumerable.Any(Levels, l => l.Code == levelCandidate))
            {
                level = levelCandidate;
                typeCode = composite.Substring(0, idx);
            }
        }

        // An unknown subtype gives null group and type, but a valid suffix still sets level:
        // "XYZ_LII" decodes to (null, null, "II").
        var sub = GetSubType(typeCode);
        return (sub?.GroupCode, sub?.Code, level);
    }

    /// <summary>Hiển thị human-readable: "Dân dụng › Nhà ở dưới 7 tầng › Cấp III"</summary>
    public static string DisplayName(string composite)
    {
        if (string.IsNullOrEmpty(composite)) return string.Empty;

        var (groupCode, typeCode, levelCode) = DecodeCode(composite);
        var group = GetGroup(groupCode);
        var sub = GetSubType(typeCode);
        var level = GetLevel(levelCode);

        // Strings that do not decode to a known subtype come back unchanged, so any unrecognised
        // value still shows as text.
        if (sub == null) return composite;

        var parts = new System.Collections.Generic.List<string>();
        if (group != null) parts.Add(group.Name);
        parts.Add(sub.Name);
        if (level != null) parts.Add(level.Name);

        // Example: "DD_NHA_THAP_LIII" gives "Dân dụng › Nhà ở dưới 7 tầng › Cấp III"; without a
        // level, the last part is left out.
        return string.Join(" › ", parts);
    }

    /// <summary>Tìm SubType theo tên cũ (legacy string) và convert sang code.</summary>
    public static string TryNormalizeLegacy(string legacy)
    {
        // Null, empty or whitespace-only input is returned as is, not turned into an empty string.
        if (string.IsNullOrWhiteSpace(legacy)) return legacy;
        // Input that already decodes to a known subtype is returned unchanged, level suffix
        // included.
        if (DecodeCode(legacy).Type != null) return legacy; // Đã là composite code

        // The match is on the trimmed display name, ignoring case, and the result carries no
        // level. For example, " Cầu " becomes "GT_CAU". A name that matches nothing is returned
        // untouched.
        var sub = System.Linq.Enumerable.FirstOrDefault(SubTypes,
            s => string.Equals(s.Name, legacy.Trim(), System.StringComparison.OrdinalIgnoreCase));
        return sub != null ? EncodeCode(sub.Code, null) : legacy;
    }
}
