using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace GalvoFen.Models;

/// <summary>
/// Quy định tính chi phí dự phòng cho khối lượng phát sinh (k_ps):
///   G_DP1 = (G_BT,TĐC + G_XD + G_TB + G_QLDA + G_TV + G_K) × k_ps
/// Các cờ Base* chọn thành phần G được cộng vào cơ sở tính; MaxQuantityRate là mức trần k_ps.
/// </summary>
[Table("ContingencyRegulations")]
public class ContingencyRegulation
{
    /// <summary>
    /// Code is the primary key; the Default regulation uses an empty Code, so only one empty-coded
    /// row can exist alongside the built-in entries.
    /// </summary>
    [Key]
    public string Code { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public DateTime EffectiveDate { get; set; }
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;
    public string Notes { get; set; } = "";

    /// <summary>
    /// Diễn giải công thức G_DP1 theo văn bản pháp lý của quy định.
    /// </summary>
    public string LegalSummary { get; set; } = "";

    // Thành phần G được tính vào G_DP1 theo quy định
    public bool BaseIncludesCompensation { get; set; } = true;  // G_BT, TĐC
    /// <summary>
    /// Each Base* flag only adds or drops its symbol in BaseSymbols; G_XD has no flag and is always
    /// part of the base.
    /// </summary>
    public bool BaseIncludesEquipment { get; set; } = true;      // G_TB
    public bool BaseIncludesProjectMgmt { get; set; } = true;    // G_QLDA
    public bool BaseIncludesConsulting { get; set; } = true;     // G_TV
    public bool BaseIncludesOtherCosts { get; set; } = true;     // G_K

    // Giới hạn k_ps theo quy định
    public double MaxQuantityRate { get; set; } = 0.10; // 10%

    /// <summary>
    /// A parameterless constructor lets EF Core and the object initializers below create instances.
    /// </summary>
    public ContingencyRegulation() { }

    /// <summary>
    /// Quy định mặc định (Code rỗng), k_ps ≤ 10%.
    /// </summary>
    public static ContingencyRegulation Default { get; } = new()
    {
        Code = "",
        DisplayName = "Mặc định (TT 11/2021, TT 36/2026 Phụ lục I)",
        MaxQuantityRate = 0.10,
        LegalSummary = "Tổng mức đầu tư: G_DP1 = (G_BT,TĐC + G_XD + G_TB + G_QLDA + G_TV + G_K) × k_ps, k_ps ≤ 10%."
    };

    /// <summary>Danh sách quy định có sẵn: TT 11/2021 và TT 36/2026.</summary>
    public static IReadOnlyList<ContingencyRegulation> BuiltIn { get; } = new[]
    {
        new ContingencyRegulation
        {
            // These codes are the stable keys for the built-in regulations; renaming one breaks
            // stored references that match by Code.
            Code = "TT11-2021",
            DisplayName = "TT 11/2021/TT-BXD",
            EffectiveDate = new DateTime(2021, 10, 15),
            SortOrder = 0,
            IsActive = true,
            Notes = "Ban hành 31/8/2021, hiệu lực 15/10/2021. Hết hiệu lực từ 01/7/2026 (thay bằng TT 36/2026/TT-BXD).",
            LegalSummary = "TT 11/2021/TT-BXD Phụ lục I: G_DP1 = (G_BT,TĐC + G_XD + G_TB + G_QLDA + G_TV + G_K) × k_ps, k_ps ≤ 10%. " +
                           "Dự toán xây dựng công trình (Phụ lục II) không có G_BT, k_ps ≤ 5%.",
            MaxQuantityRate = 0.10,
        },
        new ContingencyRegulation
        {
            Code = "TT36-2026",
            DisplayName = "TT 36/2026/TT-BXD",
            EffectiveDate = new DateTime(2026, 7, 1),
            SortOrder = 1,
            IsActive = true,
            Notes = "Ban hành 26/6/2026, hiệu lực 01/7/2026. Thay TT 11/2021/TT-BXD và TT 14/2023/TT-BXD.",
            LegalSummary = "TT 36/2026/TT-BXD Phụ lục I: G_DP1 = (G_BT,TĐC + G_XD + G_TB + G_QLDA + G_TV + G_K) × k_ps, k_ps ≤ 10%. " +
                           "Dự toán xây dựng công trình (Phụ lục II) không có G_BT, k_ps ≤ 5%.",
            MaxQuantityRate = 0.10,
        },
    };

    /// <summary>
    /// Trả về symbol G được cộng vào G_DP1 (dựa trên cờ Base* đã chọn).
    /// Thứ tự hiển thị cố định: G_BT → G_XD → G_TB → G_QLDA → G_TV → G_K.
    /// </summary>
    /// <param name="includeCompensation">
    /// false = bỏ G_BT khỏi danh sách (dùng cho dự toán xây dựng / Phụ lục II).
    /// </param>
    public IReadOnlyList<string> BaseSymbols(bool includeCompensation = true)
    {
        // Symbols are appended in a fixed order, so FormulaText always reads G_BT, G_XD, G_TB,
        // G_QLDA, G_TV, G_K no matter which flags are off.
        var symbols = new List<string>();
        // Both the caller's switch and the regulation flag must be true; passing false drops G_BT
        // even when the flag is set, as for a construction estimate.
        if (includeCompensation && BaseIncludesCompensation) symbols.Add("G_BT");
        symbols.Add("G_XD");
        if (BaseIncludesEquipment) symbols.Add("G_TB");
        if (BaseIncludesProjectMgmt) symbols.Add("G_QLDA");
        if (BaseIncludesConsulting) symbols.Add("G_TV");
        if (BaseIncludesOtherCosts) symbols.Add("G_K");
        return symbols;
    }

    /// <summary>Hiển thị ngắn gọn dạng công thức, vd: "G_DP1 = (G_BT + G_XD + G_TB + G_QLDA + G_TV + G_K) × k_ps, k_ps ≤ 10%"</summary>
    [NotMapped]
    public string FormulaText
    {
        // Example: MaxQuantityRate 0.10 gives ", k_ps ≤ 10%" and 0.075 gives "7.5%". A rate of
        // zero or below leaves the cap out of the text.
        get
        {
            var cap = MaxQuantityRate > 0 ? $", k_ps ≤ {MaxQuantityRate * 100:0.##}%" : "";
            // BaseSymbols() is called with its default, so G_BT shows whenever
            // BaseIncludesCompensation is true.
            return $"G_DP1 = ({string.Join(" + ", BaseSymbols())}) × k_ps{cap}";
        }
    }

    public override string ToString() => DisplayName;
}
