/*
 * Holds a fixed catalogue of thirty consulting fee items, each with a code, display name, category
 * and basis type, and derives everything else from it. CreateDefault turns the catalogue into
 * editable ConsultingFeeItem objects. It picks a calculation method per code from the
 * SubEstimateCodes set plus two special cases. Per-code helpers translate legacy codes, detect
 * retired ones, and return basis type, category colour and source reference, mostly falling back
 * to a fixed default for unknown codes. GetVisibleFeeCodes combines base codes with
 * regulation-specific extra codes, whose union AllExtraFeeCodes is built once when the class
 * initialises.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalvoFen.Models
{
    /// <summary>
    /// Danh mục các đầu mục chi phí tư vấn theo TT12-2021 (và TT09-2024).
    /// Tạo khi khởi tạo project, user có thể thêm/xóa/sửa.
    /// </summary>
    public static class ConsultingFeeRegistry
    {
        /// <summary>
        /// Pairs the source text with its explanatory note and is returned by GetSourceRef. As a
        /// record struct it compares by value, and an unknown or blank code yields two empty
        /// strings.
        /// </summary>
        public readonly record struct FeeSource(string Source, string Note);

        // Code, Name, Category, BasisType
        public static readonly List<(string Code, string Name, string Category, string BasisType)> DefaultFees = new()
        {
            // ---- Lập dự án ----
            ("TV.01", "Lập báo cáo nghiên cứu tiền khả thi",       "Lập dự án",       "G_XD+TB"),
            ("TV.02", "Lập báo cáo nghiên cứu khả thi",            "Lập dự án",       "G_XD+TB"),
            ("TV.03", "Lập báo cáo kinh tế-kỹ thuật",              "Lập dự án",       "G_XD+TB"),
            // ---- Khảo sát ----
            ("TV.04", "Khảo sát địa hình",                         "Khảo sát",        "G_XD"),
            ("TV.05", "Khảo sát địa chất",                         "Khảo sát",        "G_XD"),
            ("TV.06", "Khảo sát thủy văn",                         "Khảo sát",        "G_XD"),

            // ---- Thiết kế ----
            ("TV.07", "Thiết kế kỹ thuật (TK 3 bước)",             "Thiết kế",        "G_XD"),
            ("TV.08", "Thiết kế bản vẽ thi công (TK 2 bước)",      "Thiết kế",        "G_XD"),

            // ---- Thẩm tra báo cáo ----
            ("TV.09", "Thẩm tra báo cáo nghiên cứu tiền khả thi",  "Thẩm tra",        "G_XD+TB"),
            ("TV.10", "Thẩm tra báo cáo nghiên cứu khả thi",       "Thẩm tra",        "G_XD+TB"),

            // ---- Thẩm tra TK + DT ----
            ("TV.11", "Thẩm tra thiết kế xây dựng",                "Thẩm tra",        "G_XD"),
            ("TV.12", "Thẩm tra dự toán xây dựng",                 "Thẩm tra",        "G_XD"),

            // ---- Đấu thầu ----
            ("TV.13", "Lập HSMT, đánh giá HSDT tư vấn",            "Đấu thầu",        "G_TV"),
            ("TV.14", "Lập HSMT, đánh giá HSDT thi công xây dựng", "Đấu thầu",        "G_XD"),
            ("TV.15", "Lập HSMT, đánh giá HSDT mua sắm VT-TB",     "Đấu thầu",        "G_TB"),

            // ---- Giám sát ----
            ("TV.16", "Giám sát thi công xây dựng",                "Giám sát",        "G_XD"),
            ("TV.17", "Giám sát lắp đặt thiết bị",                 "Giám sát",        "G_TB"),
            ("TV.18", "Giám sát công tác khảo sát xây dựng",       "Giám sát",        "G_KS"),

            // ---- Quản lý chi phí ----
            ("TV.19", "Lập dự toán xây dựng",                      "Quản lý chi phí", "G_XD"),

            // ---- Kiểm định / hoàn công ----
            ("TV.20", "Kiểm định chất lượng vật liệu",             "Kiểm định",       "G_XD"),
            ("TV.21", "Kiểm tra công tác nghiệm thu",              "Kiểm định",       "G_XD"),
            ("TV.22", "Lập hồ sơ hoàn công",                       "Kiểm định",       "G_XD"),

            // ---- Tư vấn khác ----
            ("TV.23", "Đánh giá tác động môi trường (ĐTM)",        "Khác",            "G_XD"),
            ("TV.24", "Tư vấn PCCC",                               "Khác",            "G_XD"),
            ("TV.25", "Tư vấn quản lý dự án (thuê ngoài)",         "Khác",            "G_XD"),
            ("TV.26", "Kiểm toán xây dựng",                        "Khác",            "G_XD"),

            // ---- Quy đổi vốn đầu tư ----
            ("TV.27", "Quy đổi vốn đầu tư",                        "Khác",            "G_TMDT"),

            // ---- Chủ trương đầu tư, BIM (TT09-2024) ----
            ("TV.28", "Lập BC đề xuất chủ trương đầu tư",          "Lập dự án",   "G_XD+TB"),
            ("TV.29", "Thẩm tra BC đề xuất chủ trương đầu tư",     "Thẩm tra",    "G_XD+TB"),
            ("TV.30", "Tư vấn áp dụng BIM",                        "Khác",        "G_XD"),
        };

        // Mã cũ -> mã mới
        // null = mã bị xóa hoàn toàn, không còn thay thế
        // Key: case-insensitive
        private static readonly Dictionary<string, string?> LegacyCodeMap = new(StringComparer.OrdinalIgnoreCase)
        {
            { "TV.01", "TV.01" },
            { "TV.02", "TV.02" },
            { "TV.03", "TV.03" },
            { "TV.04", "TV.04" },
            { "TV.05", "TV.05" },
            { "TV.06", "TV.06" },
            { "TV.07", null },
            { "TV.08", "TV.07" },
            { "TV.09", "TV.08" },
            { "TV.10", "TV.11" },
            { "TV.11", "TV.12" },
            { "TV.12", "TV.16" },
            { "TV.13", "TV.17" },
            { "TV.14", "TV.14" },
            { "TV.15", "TV.14" },
            { "TV.16", "TV.15" },
            { "TV.17", "TV.15" },
            { "TV.18", null },
            { "TV.19", "TV.19" },
            { "TV.20", null },
            { "TV.21", "TV.20" },
            { "TV.22", "TV.21" },
            { "TV.23", "TV.22" },
            { "TV.24", "TV.23" },
            { "TV.25", "TV.24" },
            { "TV.26", "TV.13" },
            { "TV.27", "TV.25" },
            { "TV.28", "TV.26" },
            { "TV.29", null },
            { "TV.30", "TV.27" },
            { "TV.31", "TV.09" },
            { "TV.32", "TV.10" },
        };

        /// <summary>
        /// Map mã cũ sang mã mới khi load dữ liệu cũ.
        /// - Trả về mã như cũ nếu mã đã hợp lệ hoặc không có trong bảng map
        /// - Trả về null nếu điều khoản đã bị bỏ hoàn toàn
        /// </summary>
        public static string? MapLegacyCode(string? oldCode)
        {
            // Null, empty or whitespace input is handed back unchanged, so null in gives null out.
            if (string.IsNullOrWhiteSpace(oldCode))
                return oldCode;

            // Mã đã là code hợp lệ thì giữ nguyên, không dùng bảng map
            if (DefaultFees.Exists(f => string.Equals(f.Code, oldCode, StringComparison.OrdinalIgnoreCase)))
                return oldCode;

            // Only codes absent from DefaultFees reach the map. For example, "TV.31" is not a
            // current code and becomes "TV.09", while "TV.10" is current and stays "TV.10" despite
            // its map entry. A DefaultFees match returns the caller's own casing, so "tv.05" stays
            // "tv.05". Codes found in neither table pass through untouched.
            return LegacyCodeMap.TryGetValue(oldCode, out var newCode) ? newCode : oldCode;
        }

        /// <summary>
        /// Kiểm tra mã có phải điều khoản đã bỏ (map -> null) không.
        /// </summary>
        public static bool IsRetiredLegacyCode(string? oldCode)
        {
            // Consults only LegacyCodeMap, not DefaultFees. It is true just for keys whose value
            // is null (TV.07, TV.18, TV.20, TV.29, in any casing). Unmapped codes and codes with a
            // replacement, such as "TV.31", give false.
            return !string.IsNullOrWhiteSpace(oldCode) && LegacyCodeMap.TryGetValue(oldCode, out var v) && v == null;
        }

        /// <summary>
        /// Builds a fresh list on every call, with one item per DefaultFees entry in catalogue
        /// order, so a project can edit, add or remove items without touching the static table.
        /// </summary>
        public static List<ConsultingFeeItem> CreateDefault()
        {
            var list = new List<ConsultingFeeItem>();
            foreach (var (code, name, cat, basisType) in DefaultFees)
            {
                // Only Code, Name and Category are copied from the tuple. BasisType is not stored
                // on the item and stays retrievable through GetBasisType.
                var item = new ConsultingFeeItem
                {
                    Code = code,
                    Name = name,
                    Category = cat
                };

                // TV.19 (Lập dự toán) mặc định = PercentOfOtherFee so với chi phí TK
                if (string.Equals(code, "TV.19", StringComparison.OrdinalIgnoreCase))
                {
                    // The base is written as the two design codes joined by "+", and the 0.12 rate
                    // matches the roughly 12% share quoted in the TV.19 source note. On a combined
                    // design fee of 100,000,000 that share would be 12,000,000.
                    item.Method = ConsultingFeeMethod.PercentOfOtherFee;
                    item.BaseFeeCode = "TV.07+TV.08";
                    item.Rate = 0.12;
                    // Kept inactive so the fee isn't counted on top of design fees that already
                    // include it, as the note explains.
                    item.IsActive = false;
                    item.Notes = "Đã bao gồm trong chi phí Thiết kế (TT12 mục 3.4). Chỉ bật khi thuê đơn vị lập DT độc lập với TK.";
                }
                else if (string.Equals(code, "TV.30", StringComparison.OrdinalIgnoreCase))
                {
                    // This branch must be tested before IsSubEstimate. TV.30 is also in
                    // SubEstimateCodes, so the later branch would only set the method and skip the
                    // IsActive and Notes settings made here.
                    item.Method = ConsultingFeeMethod.SubEstimate;
                    item.IsActive = false;
                    item.Notes = "Tư vấn BIM theo TT09/2024 - Mục 1 Phần I sửa đổi. Lập dự toán; engine sẽ tự cap nếu vượt 50% × C_TK.";
                }
                else if (IsSubEstimate(code))
                {
                    // Codes in SubEstimateCodes (survey, inspection, acceptance, as-built records,
                    // environmental, fire safety, outsourced management, audit) get a separate
                    // estimate instead of a percentage.
                    item.Method = ConsultingFeeMethod.SubEstimate;
                }
                else
                {
                    // Every remaining code, for example TV.16, is calculated as a percentage rate.
                    // The item's Rate is not set here.
                    item.Method = ConsultingFeeMethod.PercentRate;
                }

                list.Add(item);
            }
            return list;
        }

        // ----- SubEstimate codes -----
        public static readonly HashSet<string> SubEstimateCodes = new(StringComparer.OrdinalIgnoreCase)
        {
            "TV.04", "TV.05", "TV.06",   // Khảo sát xây dựng
            "TV.20", "TV.21", "TV.22",   // Kiểm định, nghiệm thu, hoàn công
            "TV.23", "TV.24", "TV.25",   // ĐTM, PCCC, QLDA thuê ngoài
            "TV.26", "TV.30",            // Kiểm toán, BIM
        };

        /// <summary>
        /// Matches case-insensitively through the set's comparer, and null or empty returns false
        /// before Contains is called.
        /// </summary>
        public static bool IsSubEstimate(string? feeCode)
            => !string.IsNullOrEmpty(feeCode) && SubEstimateCodes.Contains(feeCode);

        /// <summary>
        /// Ghi chú cho các đầu mục phải lập dự toán riêng.
        /// </summary>
        public static string? GetSubEstimateNote(string? feeCode)
        {
            // A C# string switch compares ordinally and case-sensitively. Unlike IsSubEstimate,
            // "tv.04" or null falls through to the generic default note.
            switch (feeCode)
            {
                case "TV.04":
                case "TV.05":
                case "TV.06":
                    return "Khảo sát xây dựng không có bảng định mức % trong TT12-2021. Theo TT 11/2021/TT-BXD, chi phí khảo sát lập bằng dự toán theo khối lượng × đơn giá (m², m³, mũi khoan, ...).";
                case "TV.20":
                    return "Kiểm định chất lượng vật liệu lập theo dự toán: số mẫu × đơn giá thí nghiệm (tham khảo định mức TN-VL).";
                case "TV.21":
                    return "Theo TT12-2021 mục 1.6: Chi phí thuê tư vấn kiểm tra công tác nghiệm thu xác định bằng dự toán phù hợp với phạm vi công việc.";
                case "TV.22":
                    return "Lập hồ sơ hoàn công: dự toán theo số tập hồ sơ × đơn giá công lập hoặc gói thầu trọn gói.";
                case "TV.23":
                    return "ĐTM (Đánh giá tác động môi trường): chi phí lập theo Luật BVMT + hướng dẫn của Bộ TN&MT. Lập dự toán riêng.";
                case "TV.24":
                    return "Tư vấn PCCC: chi phí lập theo dự toán hoặc giá gói thầu với đơn vị TV có chứng nhận đủ điều kiện (NĐ 136/2020).";
                case "TV.25":
                    return "Tư vấn QLDA (thuê ngoài): KHÁC với G_QLDA (do chủ đầu tư tự QLDA dùng định mức Bảng 1.1). Trường hợp thuê tư vấn, lập dự toán theo công + chi phí khác.";
                case "TV.26":
                    return "Kiểm toán xây dựng: thường thỏa thuận theo hợp đồng với công ty kiểm toán độc lập. Lập dự toán hoặc giá trọn gói.";
                case "TV.30":
                    return "Tư vấn áp dụng BIM (TT09/2024 - Mục 1 Phần I sửa đổi). Lập dự toán chi phí nhưng KHÔNG VƯỢT QUÁ 50% tổng chi phí Thiết kế (TV.07 + TV.08). Phân bổ gợi ý: BC NCKT +15%, BC KTKT +15%, TK 3 bước +20%, TK 2 bước +20%.";
                default:
                    // Also returned for codes that are not sub-estimates at all, such as TV.01,
                    // because this method does not consult IsSubEstimate.
                    return "Đầu mục này không có bảng định mức % trong TT12-2021. Cần lập dự toán chi tiết riêng theo công + đơn giá.";
            }
        }

        public static string GetColorByCode(string? code)
        {
            if (string.IsNullOrWhiteSpace(code)) return "#607D8B";
            // Find on a list of value tuples returns the default tuple when nothing matches, and
            // its Code is null, which the next check catches. The == comparison is case-sensitive,
            // so "tv.16" also gets the fallback.
            var d = DefaultFees.Find(f => f.Code == code);
            if (string.IsNullOrWhiteSpace(d.Code)) return "#607D8B";
            // For example, "TV.16" finds category "Giám sát", which maps to "#FF9800". A category
            // missing from CategoryColors gets the same value as "Khác".
            return CategoryColors.TryGetValue(d.Category, out var c) ? c : "#607D8B";
        }

        /// <summary>
        /// A missing or differently cased code yields the default tuple, whose BasisType is null,
        /// so ?? returns "G_XD". By contrast, "TV.13" returns "G_TV".
        /// </summary>
        public static string GetBasisType(string? code)
            => DefaultFees.Find(f => f.Code == code).BasisType ?? "G_XD";

        // ----- WorkType-independent -----
        public static readonly HashSet<string> WorkTypeIndependentCodes = new(StringComparer.OrdinalIgnoreCase)
        {
            "TV.13", "TV.18", "TV.27"
        };

        /// <summary>
        /// Uses the same null/empty guard and case-insensitive lookup as IsSubEstimate, here over
        /// TV.13, TV.18 and TV.27.
        /// </summary>
        public static bool IsWorkTypeIndependent(string? feeCode)
            => !string.IsNullOrEmpty(feeCode) && WorkTypeIndependentCodes.Contains(feeCode);

        // ----- Category colors -----
        public static readonly Dictionary<string, string> CategoryColors = new()
        {
            { "Lập dự án", "#2196F3" },
            { "Khảo sát", "#00BCD4" },
            { "Thiết kế", "#4CAF50" },
            { "Thẩm tra", "#8BC34A" },
            { "Đấu thầu", "#9C27B0" },
            { "Giám sát", "#FF9800" },
            { "Quản lý chi phí", "#E91E63" },
            { "Kiểm định", "#FFC107" },
            { "Khác", "#607D8B" },
        };

        // Các đầu mục bổ sung theo từng văn bản quy định
        public static readonly Dictionary<string, HashSet<string>> RegulationExtraFees = new(StringComparer.OrdinalIgnoreCase)
        {
            ["TT09-2024"] = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "TV.28", "TV.29", "TV.30" },
        };

        /// <summary>
        /// Static field initializers run in textual order, so this field must stay below
        /// RegulationExtraFees. The union is taken once at type initialisation and now holds TV.28,
        /// TV.29 and TV.30, so later changes to RegulationExtraFees are not reflected.
        /// </summary>
        public static readonly HashSet<string> AllExtraFeeCodes =
            new(RegulationExtraFees.Values.SelectMany(s => s), StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A blank code is not a base fee. Any other code, including one absent from the catalogue,
        /// counts as base unless some regulation lists it as extra.
        /// </summary>
        public static bool IsBaseFee(string? feeCode)
            => !string.IsNullOrWhiteSpace(feeCode) && !AllExtraFeeCodes.Contains(feeCode);

        /// <summary>
        /// Các mã hiển thị: mã cơ bản + mã bổ sung của các văn bản có hiệu lực
        /// không muộn hơn văn bản đã chọn.
        /// </summary>
        public static HashSet<string> GetVisibleFeeCodes(IEnumerable<ConsultingRegulation>? allRegulations, string? selectedCode)
        {
            var visible = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Starts from the catalogue codes not claimed by a regulation, i.e. TV.01 to TV.27, so
            // these are visible whatever regulation is selected.
            foreach (var (code, _, _, _) in DefaultFees)
            {
                if (IsBaseFee(code))
                    visible.Add(code);
            }

            // With no selected code, no regulation list, or (below) a selected code not found in
            // the list, only the base codes are returned.
            if (string.IsNullOrWhiteSpace(selectedCode) || allRegulations == null)
                return visible;

            // Materialised once because the sequence is searched here and enumerated again in the
            // loop.
            var regulations = allRegulations.ToList();
            var selected = regulations.FirstOrDefault(r => string.Equals(r.Code, selectedCode, StringComparison.OrdinalIgnoreCase));
            if (selected == null)
                return visible;

            foreach (var reg in regulations)
            {
                // A regulation counts when it took effect earlier, or on the same date with a
                // SortOrder no greater than the selected one's. The selected regulation passes its
                // own test, so choosing "TT09-2024" adds TV.28 to TV.30, while choosing a
                // regulation dated earlier leaves them hidden.
                bool notLater = reg.EffectiveDate < selected.EffectiveDate
                    || (reg.EffectiveDate == selected.EffectiveDate && !(reg.SortOrder > selected.SortOrder));
                // Regulations with no entry in RegulationExtraFees add nothing, and codes added
                // twice collapse in the HashSet.
                if (notLater && RegulationExtraFees.TryGetValue(reg.Code, out var extras))
                {
                    foreach (var extra in extras)
                        visible.Add(extra);
                }
            }
            return visible;
        }

        public static FeeSource GetSourceRef(string? code)
        {
            if (string.IsNullOrWhiteSpace(code)) return new FeeSource("", "");
            // Upper-casing makes the match case-insensitive, so "tv.11" finds the TV.11 entry.
            // Unknown codes fall to the empty pair, as blank input does above.
            return code.ToUpperInvariant() switch
            {
                "TV.01" => new FeeSource("TT12/2021 Bảng 2.1", "Mục 2.1: % × (G_XD+G_TB) ước theo suất vốn đầu tư."),
                "TV.02" => new FeeSource("TT12/2021 Bảng 2.2", "Mục 2.2: % × (G_XD+G_TB) trong sơ bộ TMĐT của NCTKT."),
                "TV.03" => new FeeSource("TT12/2021 Bảng 2.3", "Mục 2.3: % × (G_XD+G_TB); tối thiểu 5.000.000 đồng."),
                "TV.04" or "TV.05" or "TV.06" => new FeeSource("TT11/2021/TT-BXD Phụ lục VI", "Mục 1.5 TT12 - chi phí khảo sát lập bằng dự toán theo KL × ĐG."),
                "TV.07" => new FeeSource("TT12/2021 Bảng 2.4/2.6/2.8/2.10/2.12", "TK kỹ thuật (TK 3 bước) - chọn bảng theo loại CT (DD/CN/GT/NN/HT)."),
                "TV.08" => new FeeSource("TT12/2021 Bảng 2.5/2.7/2.9/2.11/2.13", "TK bản vẽ thi công (TK 2 bước) - chọn bảng theo loại CT."),
                "TV.09" => new FeeSource("TT12/2021 Bảng 2.14", "Thẩm tra BC NC tiền khả thi; phân chia TKsơ bộ 35% / TMĐT 35% / nội dung khác 30%."),
                "TV.10" => new FeeSource("TT12/2021 Bảng 2.15", "Thẩm tra BC NC khả thi; phân chia TKCS 35% / TMĐT 35% / nội dung khác 30%. +20% nếu cần thẩm tra TKCN."),
                "TV.11" => new FeeSource("TT12/2021 Bảng 2.16", "Thẩm tra thiết kế XD; min 2.000.000 đồng. TK 3 bước: BVTC = 40% × TKKT."),
                "TV.12" => new FeeSource("TT12/2021 Bảng 2.17", "Thẩm tra dự toán XD; min 2.000.000 đồng. Hệ số k=1,2 nếu G_TB ≥ 25% (G_XD+G_TB)."),
                "TV.13" => new FeeSource("TT12/2021 Bảng 2.18", "% × chi phí TƯ VẤN trong dự toán gói thầu tư vấn. Phân chia: Lập HSMT 45% / Đánh giá HSDT 55%. HSMQT/HSMST = 30%; HSYC/HSĐX = 60% của chi phí trên."),
                "TV.14" => new FeeSource("TT12/2021 Bảng 2.19", "% × chi phí XÂY DỰNG trong dự toán gói thầu thi công. Phân chia: Lập HSMT 45% / Đánh giá HSDT 55%."),
                "TV.15" => new FeeSource("TT12/2021 Bảng 2.20", "% × chi phí THIẾT BỊ trong dự toán gói thầu mua sắm. Phân chia: Lập HSMT 45% / Đánh giá HSDT 55%."),
                "TV.16" => new FeeSource("TT12/2021 Bảng 2.21", "% × chi phí XD trong dự toán gói thầu thi công. Hệ số k=1,2 cho CT biển/đảo/biên giới/vùng ĐBKK."),
                "TV.17" => new FeeSource("TT12/2021 Bảng 2.22", "% × chi phí thiết bị trong dự toán gói thầu thiết bị."),
                "TV.18" => new FeeSource("TT12/2021 Bảng 2.23", "% × chi phí KHẢO SÁT trong dự toán gói thầu khảo sát XD."),
                "TV.19" => new FeeSource("TT12/2021 Mục 3.4", "Lập dự toán đã chiếm ~12% chi phí Thiết kế (TV.07+TV.08). Mặc định IsActive=false để tránh tính trùng - chỉ bật khi thuê tư vấn lập DT độc lập với đơn vị TK."),
                "TV.20" => new FeeSource("TT06/2021/TT-BXD + TT12 Phụ lục VI", "Kiểm định CLVL: TT12 không có bảng %. Lập dự toán theo số mẫu × đơn giá thí nghiệm (tham khảo ĐM TN-VL)."),
                "TV.21" => new FeeSource("TT12/2021 Mục 1.6 + TT10/2021 Điều 16", "Kiểm tra công tác nghiệm thu: TT12 mục 1.6 - lập dự toán phù hợp phạm vi công việc. Gồm công tác phí + thuê chuyên gia + thuê tổ chức."),
                "TV.22" => new FeeSource("NĐ 06/2021 + TT10/2021", "Lập hồ sơ hoàn công: TT12 không nhắc. Theo NĐ 06/2021 quản lý chất lượng CT - lập DT theo số tập × đơn giá hoặc gói trọn gói."),
                "TV.23" => new FeeSource("Luật BVMT 2020 + NĐ 08/2022", "Đánh giá tác động môi trường (ĐTM): không thuộc phạm vi TT12 (do Bộ TN&MT hướng dẫn). Lập dự toán riêng."),
                "TV.24" => new FeeSource("NĐ 136/2020 + Luật PCCC", "Tư vấn PCCC: không thuộc phạm vi TT12. Đơn vị TV phải có chứng nhận đủ điều kiện theo NĐ 136/2020."),
                "TV.25" => new FeeSource("TT12/2021 Mục 1.6 + NĐ 10/2021 Điều 31", "Tư vấn QLDA thuê ngoài: KHÁC G_QLDA (chủ đầu tư tự QLDA dùng Bảng 1.1). Lập dự toán theo công + chi phí khác."),
                "TV.26" => new FeeSource("Luật Kiểm toán Độc lập + TT64/2018/TT-BTC", "Kiểm toán xây dựng: không thuộc phạm vi TT12. Hợp đồng với công ty kiểm toán độc lập có chứng nhận hành nghề."),
                "TV.27" => new FeeSource("TT12/2021 Bảng 2.24", "Quy đổi vốn đầu tư: % × TMĐT được duyệt (chưa VAT). Hệ số: T_XD > 5-7 năm: k=1,1; > 7 năm: k=1,2."),
                "TV.28" => new FeeSource("TT09/2024 Bảng 2.1a", "Lập BC đề xuất chủ trương đầu tư (dự án nhóm B, C theo Luật Đầu tư công 2024). % × (G_XD+G_TB) ước theo suất vốn. Đơn vị trực thuộc Bộ/UBND lập trực tiếp: ≤ 80% định mức."),
                "TV.29" => new FeeSource("TT09/2024 Mục 4.3a", "Thẩm tra BC đề xuất chủ trương đầu tư: KHÔNG có bảng riêng. Công thức = (định mức Bảng 2.14 thẩm tra BC NCTKT) × k=0,4."),
                "TV.30" => new FeeSource("TT09/2024 Mục 1 Phần I (sửa đổi)", "Tư vấn áp dụng BIM (Mô hình thông tin công trình). Lập dự toán, tổng không quá 50% C_TKXD. Phân bổ: +15% BC NCKT/BCKTKT, +20% TK 3 bước/2 bước."),
                _ => new FeeSource("", ""),
            };
        }

        /// <summary>
        /// Each call rebuilds the pair through GetSourceRef and keeps only Source, which is "" for
        /// blank or unknown codes.
        /// </summary>
        public static string GetSource(string? code)
            => GetSourceRef(code).Source;

        /// <summary>
        /// Same as GetSource but keeps only Note, also "" for blank or unknown codes.
        /// </summary>
        public static string GetSourceNote(string? code)
            => GetSourceRef(code).Note;
    }
}
