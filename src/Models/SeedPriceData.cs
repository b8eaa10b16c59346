namespace GalvoFen.Models;

// ══════════════════════════════════
// BẢNG GIÁ VẬT TƯ, NHÂN CÔNG, MÁY
// ══════════════════════════════════

/// <summary>
/// Một mục giá tài nguyên theo nguồn công bố, có thời gian hiệu lực.
/// </summary>
public class PriceEntry
{
    /// <summary>
    /// Prices are versioned by their effective range rather than overwritten; a new price closes
    /// the old one by setting EffectiveTo.
    /// </summary>
    public long Id { get; set; }

    /// <summary>Mã tài nguyên.</summary>
    public string ResourceId { get; set; } = "";

    /// <summary>Tên hiển thị của tài nguyên.</summary>
    public string ResourceName { get; set; } = "";

    public ResourceType Type { get; set; }
    public string Unit { get; set; } = "";

    /// <summary>Mã tỉnh.</summary>
    public string ProvinceCode { get; set; } = "";

    /// <summary>Mã phường/xã (nếu có).</summary>
    public string? WardCode { get; set; }
    public string? Region { get; set; }
    public string? LaborGrade { get; set; }
    public string? SupplierKey { get; set; }
    public string? SupplierName { get; set; }
    public string? AliasId { get; set; }
    public string? TechnicalStandard { get; set; }
    public string? Specification { get; set; }
    public string? Origin { get; set; }
    public string? CommercialTerms { get; set; }
    public string? Transport { get; set; }
    public bool AliasGenerated { get; set; }

    /// <summary>
    /// The ex-VAT and inc-VAT prices are stored separately, and nothing here keeps them consistent.
    /// </summary>
    public double UnitPriceExVat { get; set; }

    /// <summary>Giá đã gồm VAT.</summary>
    public double UnitPriceIncVat { get; set; }

    /// <summary>Thời điểm ghi nhận giá.</summary>
    public DateTime RecordedAt { get; set; } = DateTime.Now;

    /// <summary>Ngày bắt đầu hiệu lực.</summary>
    public DateTime EffectiveFrom { get; set; }

    /// <summary>Đơn vị tiền tệ.</summary>
    public string Currency { get; set; } = "VND";

    /// <summary>Ngày hết hiệu lực. Null = vẫn còn.</summary>
    public DateTime? EffectiveTo { get; set; }

    public string SourceDocument { get; set; } = "";
    public DateTime PublishedDate { get; set; }
    public string? AttachmentPath { get; set; }
    public string? PriceNote { get; set; }
    public string ImportedBy { get; set; } = "";

    /// <summary>Mã lô nhập; các mục giá cùng PackageId được nhập cùng một lần.</summary>
    public string? PackageId { get; set; }

    /// <summary>
    /// Any entry without an end date counts as current, even if EffectiveFrom is still in the
    /// future.
    /// </summary>
    public bool IsCurrent => EffectiveTo == null;
    /// <summary>
    /// An entry ending later than now is neither current nor superseded; both checks use local
    /// time.
    /// </summary>
    public bool IsSuperseded => EffectiveTo != null && EffectiveTo < DateTime.Now;
}

/// <summary>Chỉ số giá xây dựng theo tỉnh và kỳ công bố.</summary>
public class PriceIndexEntry
{
    public long Id { get; set; }

    /// <summary>Mã tỉnh.</summary>
    public string ProvinceCode { get; set; } = "";

    /// <summary>Loại công tác.</summary>
    public string WorkType { get; set; } = "";

    /// <summary>Mã kỳ công bố.</summary>
    public string PeriodCode { get; set; } = "";

    /// <summary>Năm gốc.</summary>
    public string BaseYear { get; set; } = "";

    /// <summary>Văn bản nguồn.</summary>
    public string SourceDocument { get; set; } = "";

    public PriceIndexCategory Category { get; set; }
    public DateTime PeriodStart { get; set; }
    public DateTime PeriodEnd { get; set; }
    /// <summary>
    /// IndexValue is read against BaseYear, which is stored as text rather than a number.
    /// </summary>
    public double IndexValue { get; set; }
    public DateTime PublishedDate { get; set; }
    public string? AttachmentPath { get; set; }
}
