/*
 * Ships the construction insurance premium rates as a fixed in-code table, together with constants
 * that identify the regulation they come from, so the rates are read from code rather than loaded
 * at run time. Each entry is a Row value holding a dotted class code, a group name, a work-type
 * name, a rate in per mille, a deductible symbol and a note. Below50Rows is built once by the
 * static initializer and exposed through IReadOnlyList. InsuranceConstructionRate records default
 * their RegulationCode to this class's constant. InsuranceConstructionConfig.SelectedClassCode
 * holds codes in the same dotted form as Row.ClassCode. The class holds no mutable state.
 */
using System.Collections.Generic;

namespace GalvoFen.Models;

/// <summary>
/// Bảng mức phí bảo hiểm công trình trong thời gian xây dựng (NĐ 67/2023 - Phụ lục III).
/// Các giá trị là hằng số tích hợp sẵn.
/// </summary>
public static class InsuranceConstructionRegistry
{
    /// <summary>Mã Nghị định áp dụng (= "ND67-2023").</summary>
    public const string RegulationCode = "ND67-2023";

    /// <summary>Tên hiển thị Nghị định.</summary>
    public const string RegulationName = "NĐ 67/2023/NĐ-CP - Phụ lục III";

    /// <summary>URL nguồn hiển thị trên UI cho người dùng tra cứu Nghị định. Không dùng để
    /// tải dữ liệu — <see cref="Below50Rows"/> là dữ liệu offline.</summary>
    public const string SourceUrl = "https://qlda.gxd.vn/van-ban/bao-hiem/nghi-dinh-67-2023.html#\u200Bphu-luc-iii-muc-phi-bao-hiem-muc-khau-tru-bao-hiem-bat-buoc-cong-trinh-trong-thoi-gian-xay-dung";

    /// <summary>
    /// Immutable value for one table entry. Every field is readonly and set only by the
    /// constructor, and the readonly struct modifier makes the compiler reject any later
    /// assignment. The members are public fields rather than properties, so code that discovers
    /// members only through property reflection will not see them. A default(Row), or an element of
    /// a newly allocated Row array, skips the constructor. It therefore has null in all five string
    /// fields and 0 for RatePerMille, unlike rows created through the constructor.
    /// </summary>
    public readonly struct Row
    {
        /// <summary>Mã phân loại: <c>1.1.1</c>, <c>1.2.5.2</c> (dân dụng) hoặc
        /// <c>2.1.1</c>, <c>3.2.5</c> (công nghiệp / hạ tầng).</summary>
        public readonly string ClassCode;
        /// <summary>Tên nhóm hiển thị: "Dân dụng" / "Công nghiệp" / "Hạ tầng kỹ thuật".</summary>
        public readonly string Group;
        /// <summary>Tên loại công trình.</summary>
        public readonly string Name;
        /// <summary>Tỷ lệ phí ‰.</summary>
        public readonly double RatePerMille;
        /// <summary>Ký hiệu mức khấu trừ: <c>"M"</c> hoặc <c>"N"</c>.</summary>
        public readonly string Deductible;
        /// <summary>
        /// Free-text note for the entry. Every entry in the table leaves it empty, either by
        /// omitting the argument or by passing "".
        /// </summary>
        public readonly string Notes;

        /// <summary>
        /// Takes values positionally in table order: code, group, name, rate, deductible, note. A
        /// swapped argument still compiles whenever the types match; for example, group and name
        /// are both strings. Nothing is checked here: the rate is not range-limited, the deductible
        /// is not restricted to "M" or "N", and nothing stops two rows from sharing a class code.
        /// The rate is in per mille, so 1.2 stands for 1.2‰, which
        /// InsuranceConstructionRate.RateFactor turns into 0.0012.
        /// </summary>
        public Row(string cls, string grp, string name, double rate, string ded, string notes = "")
        {
            ClassCode = cls; Group = grp; Name = name; RatePerMille = rate;
            // Deductible and note are copied unchanged. An omitted note becomes the empty string
            // through the parameter default, so civil entries passing five arguments and other
            // entries passing an explicit "" end up alike. Every deductible in the table is "M" or
            // "N", and every civil entry uses "M".
            Deductible = ded; Notes = notes;
        }
    }

    /// <summary>Bảng tỷ lệ phí bảo hiểm công trình tích hợp sẵn theo <see cref="RegulationCode"/>.</summary>
    public static IReadOnlyList<Row> Below50Rows { get; } = new Row[]
    {
        new("1.1.1",  "Dân dụng", "Nhà chung cư/ở tập thể cấp III+ - không tầng hầm",              0.8, "M"),
        new("1.1.2",  "Dân dụng", "Nhà chung cư/ở tập thể cấp III+ - 1 đến 2 tầng hầm",           1.2, "M"),
        new("1.1.3",  "Dân dụng", "Nhà chung cư/ở tập thể cấp III+ - trên 2 tầng hầm",             1.5, "M"),
        new("1.2.1.1","Dân dụng", "CT giáo dục/đào tạo/nghiên cứu cấp III+ - không tầng hầm",      0.8, "M"),
        new("1.2.1.2","Dân dụng", "CT giáo dục/đào tạo/nghiên cứu cấp III+ - 1 đến 2 tầng hầm",    1.2, "M"),
        new("1.2.1.3","Dân dụng", "CT giáo dục/đào tạo/nghiên cứu cấp III+ - trên 2 tầng hầm",     1.5, "M"),
        new("1.2.2.1","Dân dụng", "CT y tế cấp III+ - không tầng hầm",                            0.8, "M"),
        new("1.2.2.2","Dân dụng", "CT y tế cấp III+ - 1 đến 2 tầng hầm",                         1.2, "M"),
        new("1.2.2.3","Dân dụng", "CT y tế cấp III+ - trên 2 tầng hầm",                          1.5, "M"),
        new("1.2.3.1","Dân dụng", "CT thể thao ngoài trời cấp III+",                              1.5, "M"),
        new("1.2.3.2","Dân dụng", "CT thể thao trong nhà cấp III+",                              1.4, "M"),
        new("1.2.3.3","Dân dụng", "CT thể thao khác cấp III+",                                   1.2, "M"),
        new("1.2.4.1","Dân dụng", "CT văn hóa cấp III+ - không tầng hầm",                          0.8, "M"),
        new("1.2.4.2","Dân dụng", "CT văn hóa cấp III+ - 1 đến 2 tầng hầm",                      1.2, "M"),
        new("1.2.4.3","Dân dụng", "CT văn hóa cấp III+ - trên 2 tầng hầm",                       1.5, "M"),
        new("1.2.5.1","Dân dụng", "CT thương mại (TTTM/siêu thị cấp III+; nhà hàng cấp II+) - không tầng hầm", 1.1, "M"),
        new("1.2.5.2","Dân dụng", "CT thương mại - 1 đến 2 tầng hầm",                            1.4, "M"),
        new("1.2.5.3","Dân dụng", "CT thương mại - trên 2 tầng hầm",                             1.7, "M"),
        new("1.2.6.1","Dân dụng", "CT dịch vụ (khách sạn/nghỉ dưỡng/bưu điện) cấp III+ - không tầng hầm", 1.1, "M"),
        new("1.2.6.2","Dân dụng", "CT dịch vụ cấp III+ - 1 đến 2 tầng hầm",                     1.4, "M"),
        new("1.2.6.3","Dân dụng", "CT dịch vụ cấp III+ - trên 2 tầng hầm",                       1.7, "M"),
        new("1.2.7.1","Dân dụng", "CT trụ sở/văn phòng cấp III+ - không tầng hầm",               1.1, "M"),
        new("1.2.7.2","Dân dụng", "CT trụ sở/văn phòng cấp III+ - 1 đến 2 tầng hầm",            1.4, "M"),
        new("1.2.7.3","Dân dụng", "CT trụ sở/văn phòng cấp III+ - trên 2 tầng hầm",              1.7, "M"),
        new("1.2.8.1","Dân dụng", "CT đa năng/hỗn hợp cấp III+ - không tầng hầm",               1.1, "M"),
        new("1.2.8.2","Dân dụng", "CT đa năng/hỗn hợp cấp III+ - 1 đến 2 tầng hầm",            1.4, "M"),
        new("1.2.8.3","Dân dụng", "CT đa năng/hỗn hợp cấp III+ - trên 2 tầng hầm",              1.7, "M"),
        new("1.2.9.1","Dân dụng", "CT phục vụ dân sinh khác cấp II+ - không tầng hầm",           0.8, "M"),
        new("1.2.9.2","Dân dụng", "CT phục vụ dân sinh khác cấp II+ - 1 đến 2 tầng hầm",         1.2, "M"),
        new("1.2.9.3","Dân dụng", "CT phục vụ dân sinh khác cấp II+ - trên 2 tầng hầm",          1.5, "M"),

        new("2.1.1",  "Công nghiệp", "Sản xuất VLXD: xi măng/clinke/gạch ngói/bê tông…",        2.6, "M", ""),
        new("2.1.2",  "Công nghiệp", "Mỏ khai thác vật liệu xây dựng cấp III+",                 2.6, "M", ""),
        new("2.1.3",  "Công nghiệp", "CT sản xuất VLXD cấp III+ khác",                         2.4, "M", ""),

        new("2.2.1",  "Công nghiệp", "Cán, kéo kim loại ≥ 2.000 tấn/năm",                       1.9, "M", ""),
        new("2.2.2",  "Công nghiệp", "Luyện kim dùng phế liệu / ≥ 1.000 tấn/năm",              2.1, "M", ""),
        new("2.2.5",  "Công nghiệp", "Đóng mới/sửa chữa tàu thủy ≥ 1.000 DWT",                  2.1, "N", ""),
        new("2.2.8",  "Công nghiệp", "Sản xuất nhôm, thép định hình ≥ 2.000 tấn/năm",           2.3, "N", ""),
        new("2.2.9",  "Công nghiệp", "Luyện kim & cơ khí chế tạo cấp III+ khác",                 2.3, "N", ""),

        new("2.3.1",  "Công nghiệp", "Khai thác khoáng sản rắn (không hóa chất/nổ)",            2.3, "N", ""),
        new("2.3.4",  "Công nghiệp", "Khai thác nước cấp cho SXKD/sinh hoạt",                    2.5, "N", ""),
        new("2.3.6",  "Công nghiệp", "Khai thác mỏ & chế biến khoáng sản cấp III+ khác",        4.0, "N", ""),

        new("2.4.1",  "Công nghiệp", "Lọc dầu/chế biến khí; đường ống dầu khí ≥ 20km",         5.0, "M", ""),
        new("2.4.2",  "Công nghiệp", "Kho/cửa hàng xăng dầu dung tích ≥ 200 m³",               3.0, "M", ""),

        new("2.5.1",  "Công nghiệp", "Nhà máy nhiệt điện cấp III+",                              3.0, "N", ""),
        new("2.5.2",  "Công nghiệp", "Nhà máy phong điện cấp III+ / ≥ 100 ha",                   3.0, "N", ""),
        new("2.5.3",  "Công nghiệp", "Nhà máy quang điện cấp III+ / ≥ 100 ha",                   2.6, "N", ""),
        new("2.5.4",  "Công nghiệp", "Nhà máy thủy điện cấp III+ / hồ ≥ 100.000 m³ / ≥ 10 MW",   7.5, "M", ""),
        new("2.5.5",  "Công nghiệp", "Đường dây tải điện ≥ 110 kV; trạm 500 kV",                  2.5, "M", ""),
        new("2.5.6",  "Công nghiệp", "Sản xuất thiết bị/linh kiện điện tử ≥ 500.000 SP/năm",     1.5, "M", ""),
        new("2.5.7",  "Công nghiệp", "CT năng lượng cấp III+ khác",                              2.0, "M", ""),

        new("2.6.1.1","Công nghiệp", "Sản xuất phân hóa học ≥ 1.000 tấn/năm",                   1.5, "M", ""),
        new("2.6.2.1","Công nghiệp", "Sản xuất dược phẩm/thuốc thú y ≥ 50 tấn/năm",              2.0, "N", ""),
        new("2.6.2.6","Công nghiệp", "Sản xuất thuốc phóng, thuốc nổ, hỏa cụ",                  3.0, "N", ""),
        new("2.6.3",  "Công nghiệp", "CT hóa chất cấp III+ khác",                                2.0, "N", ""),

        new("2.7.1.1","Công nghiệp", "Sơ chế/chế biến lương thực thực phẩm ≥ 500 tấn/năm",      1.8, "M", ""),
        new("2.7.3.1","Công nghiệp", "Chế biến gỗ/dăm gỗ ≥ 3.000 m³/năm",                       2.0, "M", ""),
        new("2.7.4.1","Công nghiệp", "Sản xuất bột giấy & giấy ≥ 300 tấn/năm",                   2.0, "M", ""),
        new("2.7.5.1","Công nghiệp", "Cơ sở nhuộm, dệt có nhuộm",                                 1.5, "M", ""),
        new("2.7.6.2","Công nghiệp", "Nuôi trồng thủy sản ≥ 10 ha (quảng canh ≥ 50 ha)",         4.0, "M", ""),
        new("2.7.7.6","Công nghiệp", "Sản xuất ắc quy, pin ≥ 50.000 KWh/năm / ≥ 100 tấn/năm",    2.5, "M", ""),
        new("2.7.7.9","Công nghiệp", "Phá dỡ tàu cũ, vệ sinh súc rửa tàu",                       3.0, "M", ""),

        new("3.1.1",  "Hạ tầng kỹ thuật", "Nhà máy nước, công trình xử lý nước sạch",            3.0, "N", ""),
        new("3.1.2",  "Hạ tầng kỹ thuật", "Trạm bơm nước thô/sạch/tăng áp",                      2.0, "N", ""),
        new("3.2.1",  "Hạ tầng kỹ thuật", "Hồ điều hòa",                                         5.0, "N", ""),
        new("3.2.3",  "Hạ tầng kỹ thuật", "Công trình xử lý nước thải",                           3.0, "N", ""),
        new("3.2.5",  "Hạ tầng kỹ thuật", "Công trình xử lý bùn",                                4.0, "N", ""),
        new("3.2.6",  "Hạ tầng kỹ thuật", "Hệ thống thoát nước đô thị/khu dân cư ≥ 10 km",       2.5, "N", ""),
        new("3.3.1",  "Hạ tầng kỹ thuật", "Cơ sở xử lý chất thải rắn thông thường",              2.5, "N", ""),
        new("3.3.2",  "Hạ tầng kỹ thuật", "Tái chế/xử lý chất thải rắn nguy hại ≥ 10 tấn/ngày",   2.5, "N", ""),
    };
}
