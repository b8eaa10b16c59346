namespace GalvoFen.Models;

/// <summary>
/// Construction insurance premium rate for a construction work class and installation share.
/// Rate is per mille (‰).
/// </summary>
public class InsuranceConstructionRate
{
    public int Id { get; set; }

    /// <summary>Raw value of <see cref="InstallationShare"/> enum; persisted as int.</summary>
    public int InstallationShareValue { get; set; }

    /// <summary>Typed accessor for the EF column.</summary>
    public InstallationShare Share
    {
        // A stored number with no enum member still casts without error, so readers must tolerate
        // out-of-range shares.
        get => (InstallationShare)InstallationShareValue;
        set => InstallationShareValue = (int)value;
    }

    /// <summary>Premium rate in ‰ (e.g. 1.1, not 0.11%).</summary>
    public double RatePerMille { get; set; }

    /// <summary>Mã Nghị định áp dụng cho bản ghi này, mặc định
    /// <see cref="InsuranceConstructionRegistry.RegulationCode"/>.</summary>
    public string RegulationCode { get; set; } = InsuranceConstructionRegistry.RegulationCode;

    /// <summary>Mã phân loại công trình, VD "1.1.1", "1.2.1.1", "2.1.1".</summary>
    public string ClassCode { get; set; } = "";

    /// <summary>Nhóm công trình: "Dân dụng" / "Công nghiệp" / "Hạ tầng kỹ thuật".</summary>
    public string GroupName { get; set; } = "";

    /// <summary>Tên ngắn của loại công trình.</summary>
    public string WorkTypeName { get; set; } = "";

    /// <summary>Ký hiệu mức khấu trừ "M"/"N".</summary>
    public string DeductibleType { get; set; } = "M";

    /// <summary>Free-text user note.</summary>
    public string Notes { get; set; } = "";

    /// <summary>Rate factor (dimensionless) = ‰ / 1000.</summary>
    public double RateFactor => RatePerMille / 1000.0;

    /// <summary>
    /// Sorts rows for display only and has no effect on rate lookup.
    /// </summary>
    public int SortOrder { get; set; }
}
