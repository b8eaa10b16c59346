/*
 * Supplies the built-in set of other cost lines and the lookup helpers for them. CreateDefault
 * turns the two static entry lists into fresh OtherCostItem objects, with general entries first
 * and site infrastructure entries after. CreateDefaultFrom prefers stored definitions and falls
 * back to those defaults when none arrive. The remaining helpers map a code to its legal source
 * and note, a category to a display colour, and a code back to its static entry.
 */
using System.Collections.Generic;

namespace GalvoFen.Models
{
    /// <summary>
    /// Registry of the default other cost items (insurance, audit, fees, site infrastructure).
    /// </summary>
    public static class OtherCostRegistry
    {
        /// <summary>
        /// Template for one default line. DefaultVatRate is a fraction, and DefaultActive becomes
        /// the new item's IsActive.
        /// </summary>
        public class Entry
        {
            public string Code { get; set; } = "";
            public string Name { get; set; } = "";
            public string Category { get; set; } = "Khác";
            public OtherCostMethod Method { get; set; }
            public string BasisType { get; set; } = "G_XD";
            public double DefaultVatRate { get; set; } = 0.10;
            public string Notes { get; set; } = "";
            public bool DefaultActive { get; set; } = true;
        }

        public static List<OtherCostItem> CreateDefault()
        {
            var list = new List<OtherCostItem>();
            // The first list is copied before the second is appended, so DefaultEntries itself is
            // not changed. The result holds eleven items in list order.
            var allEntries = new List<Entry>(DefaultEntries);
            allEntries.AddRange(InfrastructureEntries);
            foreach (var e in allEntries)
            {
                // Each call builds new item objects. Locking follows the method: only the
                // percent-rate entries (insurance, audit, settlement review) start locked, which
                // limits their method choice to percent rate.
                list.Add(new OtherCostItem
                {
                    Code = e.Code,
                    Name = e.Name,
                    Category = e.Category,
                    Method = e.Method,
                    BasisType = e.BasisType,
                    VatRate = e.DefaultVatRate,
                    IsActive = e.DefaultActive,
                    Notes = e.Notes,
                    IsRateLocked = e.Method == OtherCostMethod.PercentRate
                });
            }
            return list;
        }

        /// <summary>
        /// Builds the items from stored definitions; falls back to CreateDefault() when there are none.
        /// </summary>
        public static List<OtherCostItem> CreateDefaultFrom(IEnumerable<OtherCostDefinition>? definitions)
        {
            // A null sequence and one that yields no items both fall back to the built-in
            // defaults. A non-empty sequence replaces the defaults entirely, with no merging.
            if (definitions == null) return CreateDefault();
            var list = new List<OtherCostItem>();
            foreach (var d in definitions)
            {
                list.Add(d.ToItem());
            }
            return list.Count > 0 ? list : CreateDefault();
        }

        /// <summary>
        /// These are shared mutable static lists, so any change made to them at run time shows up
        /// in every later CreateDefault and FindByCode call.
        /// </summary>
        public static readonly List<Entry> DefaultEntries = new()
        {
            new Entry
            {
                // This is the code that OtherCostItem.IsConstructionInsurance checks.
                Code = "OC.BHCT",
                Name = "Bảo hiểm công trình",
                Category = "Bảo hiểm",
                Method = OtherCostMethod.PercentRate,
                BasisType = "G_XD",
                DefaultVatRate = 0.10,
                DefaultActive = true,
                Notes = "Tỉ lệ phụ thuộc hợp đồng bảo hiểm"
            },
            new Entry
            {
                Code = "OC.KTOAN",
                Name = "Kiểm toán độc lập",
                Category = "Kiểm toán",
                Method = OtherCostMethod.PercentRate,
                BasisType = "TMĐT_TRƯỚC_GK_GDP",
                DefaultVatRate = 0.10,
                DefaultActive = true,
                Notes = "Tính trên TMĐT trước G_K và G_DP để tránh vòng tròn"
            },
            new Entry
            {
                Code = "OC.TTQT",
                Name = "Thẩm tra phê duyệt quyết toán",
                Category = "Kiểm toán",
                Method = OtherCostMethod.PercentRate,
                BasisType = "TMĐT_TRƯỚC_GK_GDP",
                DefaultVatRate = 0.0,
                DefaultActive = true,
                Notes = "Phí nhà nước theo TT 09/2016/TT-BTC, không VAT"
            },
            new Entry
            {
                Code = "OC.PTĐ",
                Name = "Phí thẩm định dự án / thiết kế / dự toán",
                Category = "Phí/Lệ phí",
                Method = OtherCostMethod.Direct,
                DefaultVatRate = 0.0,
                DefaultActive = true,
                Notes = "Tính theo biểu phí riêng (TT 209/2016/TT-BTC)"
            },
            new Entry
            {
                Code = "OC.LPK",
                Name = "Lệ phí, phí khác",
                Category = "Phí/Lệ phí",
                Method = OtherCostMethod.Direct,
                DefaultVatRate = 0.0,
                DefaultActive = false,
                Notes = "Các lệ phí khác nộp nhà nước"
            },
            new Entry
            {
                Code = "OC.RPBM",
                Name = "Rà phá bom mìn, vật nổ",
                Category = "Dự toán riêng",
                Method = OtherCostMethod.SubEstimate,
                DefaultVatRate = 0.10,
                DefaultActive = false,
                Notes = "Lập dự toán riêng theo khối lượng × đơn giá"
            },
        };

        /// <summary>
        /// Keyed by the Category text. Lookups use the dictionary's default, case-sensitive string
        /// comparison.
        /// </summary>
        public static readonly Dictionary<string, string> CategoryColors = new()
        {
            { "Bảo hiểm", "#2196F3" },
            { "Kiểm toán", "#FF9800" },
            { "Phí/Lệ phí", "#9E9E9E" },
            { "Dự toán riêng", "#4CAF50" },
            { "Hạ tầng thi công", "#795548" },
            { "Khác", "#607D8B" }
        };

        /// <summary>
        /// Site infrastructure entries (NBC/NMM/HTHT/TRAM/CAU), inactive by default.
        /// </summary>
        public static readonly List<Entry> InfrastructureEntries = new()
        {
            new Entry
            {
                // All five infrastructure entries use the sub-estimate method and start inactive,
                // so they add nothing to totals until they are switched on.
                Code = "OC.NBC",
                Name = "Nhà bao che cho máy thi công",
                Category = "Hạ tầng thi công",
                Method = OtherCostMethod.SubEstimate,
                BasisType = "G_XD",
                DefaultVatRate = 0.10,
                DefaultActive = false,
                Notes = "TT11/2021 Đ.5.6.b - chỉ tính khi không tính chung cả dự án"
            },
            new Entry
            {
                Code = "OC.NMM",
                Name = "Nền móng cho máy thi công",
                Category = "Hạ tầng thi công",
                Method = OtherCostMethod.SubEstimate,
                BasisType = "G_XD",
                DefaultVatRate = 0.10,
                DefaultActive = false,
                Notes = "TT11/2021 Đ.5.6.b"
            },
            new Entry
            {
                Code = "OC.HTHT",
                Name = "Cấp điện, khí nén, cấp nước tại hiện trường",
                Category = "Hạ tầng thi công",
                Method = OtherCostMethod.SubEstimate,
                BasisType = "G_XD",
                DefaultVatRate = 0.10,
                DefaultActive = false,
                Notes = "TT11/2021 Đ.5.6.b - hệ thống tạm phục vụ thi công"
            },
            new Entry
            {
                Code = "OC.TRAM",
                Name = "Lắp đặt, tháo dỡ trạm trộn bê tông",
                Category = "Hạ tầng thi công",
                Method = OtherCostMethod.SubEstimate,
                BasisType = "G_XD",
                DefaultVatRate = 0.10,
                DefaultActive = false,
                Notes = "TT11/2021 Đ.5.6.b - trạm trộn BT xi măng / BT nhựa"
            },
            new Entry
            {
                Code = "OC.CAU",
                Name = "Lắp đặt, tháo dỡ cần trục chạy trên ray",
                Category = "Hạ tầng thi công",
                Method = OtherCostMethod.SubEstimate,
                BasisType = "G_XD",
                DefaultVatRate = 0.10,
                DefaultActive = false,
                Notes = "TT11/2021 Đ.5.6.b - và thiết bị thi công tương tự"
            }
        };

        /// <summary>
        /// Returns the legal source and explanatory note for an other cost code.
        /// </summary>
        public static ConsultingFeeRegistry.FeeSource GetSourceRef(string? code)
        {
            // Blank or null codes get an empty source and note, and so do unknown codes through
            // the default arm below.
            if (string.IsNullOrWhiteSpace(code)) return new ConsultingFeeRegistry.FeeSource("", "");
            // The code is upper-cased with invariant rules before matching, so this lookup ignores
            // case. The five infrastructure codes share one reference.
            return code.ToUpperInvariant() switch
            {
                "OC.BHCT" => new ConsultingFeeRegistry.FeeSource("NĐ 119/2015 + NĐ 20/2022/NĐ-CP", "Bảo hiểm bắt buộc CT trong thời gian xây dựng. % × G_XD theo hợp đồng bảo hiểm; VAT 10%."),
                "OC.KTOAN" => new ConsultingFeeRegistry.FeeSource("Luật Kiểm toán độc lập + hợp đồng", "Kiểm toán độc lập. Basis 'TMĐT_TRƯỚC_GK_GDP' để tránh vòng tròn G_K ↔ TMĐT. VAT 10%."),
                "OC.TTQT" => new ConsultingFeeRegistry.FeeSource("TT 96/2021/TT-BTC (thẩm tra quyết toán)", "Phí thẩm tra/phê duyệt quyết toán vốn đầu tư. Phí nhà nước → VAT 0. Biểu phí lũy giảm theo TMĐT."),
                "OC.PTĐ" => new ConsultingFeeRegistry.FeeSource("TT 28/2023/TT-BTC (thay TT 209/2016)", "Phí thẩm định DA/TK/dự toán theo biểu phí riêng. Phí nhà nước → VAT 0. Nhập trực tiếp."),
                "OC.LPK"  => new ConsultingFeeRegistry.FeeSource("Luật Phí và lệ phí 2015", "Các lệ phí/phí khác nộp nhà nước → VAT 0. Nhập trực tiếp."),
                "OC.HTHT" or "OC.TRAM" or "OC.NBC" or "OC.NMM" or "OC.CAU"
                  => new ConsultingFeeRegistry.FeeSource("TT 11/2021/TT-BXD Đ.5 K.6 điểm b", "Hạ tầng phục vụ thi công (nhà bao che máy, nền móng máy, cấp điện/khí nén/nước hiện trường, lắp-tháo trạm trộn, cẩu chạy ray…) - đưa vào G_K NẾU không tính chung cho cả dự án. Lập dự toán riêng hoặc nhập trực tiếp."),
                "OC.RPBM" => new ConsultingFeeRegistry.FeeSource("TT của Bộ Quốc phòng về rà phá bom mìn", "Rà phá bom mìn, vật nổ - lập dự toán riêng theo khối lượng × đơn giá. VAT 10%."),
                _ => new ConsultingFeeRegistry.FeeSource("", ""),
            };
        }

        /// <summary>
        /// Each accessor rebuilds the full record and returns one field of it.
        /// </summary>
        public static string GetSource(string? code) => GetSourceRef(code).Source;
        public static string GetSourceNote(string? code) => GetSourceRef(code).Note;

        public static string GetColorByCategory(string? category)
        {
            // Missing or unknown categories fall back to the same colour used for "Khác".
            if (string.IsNullOrWhiteSpace(category)) return "#607D8B";
            return CategoryColors.TryGetValue(category, out var c) ? c : "#607D8B";
        }

        public static Entry? FindByCode(string? code)
        {
            if (string.IsNullOrWhiteSpace(code)) return null;
            // Unlike GetSourceRef, this match is exact and case-sensitive. General entries are
            // searched before infrastructure ones, and a miss in both returns null.
            return DefaultEntries.Find(e => e.Code == code)
                ?? InfrastructureEntries.Find(e => e.Code == code);
        }
    }
}
