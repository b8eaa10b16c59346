namespace GalvoFen.Models;

// ══════════════════════════════════
// ESTIMATE VERSIONING
// ══════════════════════════════════

/// <summary>
/// Một phiên bản dự toán của dự án.
/// Phiên bản có thể khóa (IsLocked) và ghi nhận thông tin phê duyệt.
/// </summary>
public class EstimateVersionEntity
{
    public string Id { get; set; } = "";
    public string ProjectId { get; set; } = "";
    /// <summary>
    /// Versions form a chain through ParentVersionId; RootVersionId lets a whole chain be found
    /// without walking the parents.
    /// </summary>
    public string? ParentVersionId { get; set; }  // null nếu là phiên bản gốc
    public string RootVersionId { get; set; } = "";  // Phiên bản gốc của chuỗi phiên bản
    public string VersionName { get; set; } = "";
    public string Stage { get; set; } = "";
    public DateTime PricingDate { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// The lock flag is only stored on the entity; nothing shown here stops a locked version from
    /// being edited.
    /// </summary>
    public bool IsLocked { get; set; }
    public DateTime? ApprovedAt { get; set; }
    public string ApprovedBy { get; set; } = "";
    public string Notes { get; set; } = "";
}

/// <summary>
/// Một hạng mục công việc thuộc một phiên bản dự toán.
/// </summary>
public class EstimateItemEntity
{
    public string Id { get; set; } = "";
    /// <summary>
    /// Items belong to a version by plain string id; OrderIndex sets their display order within
    /// that version.
    /// </summary>
    public string VersionId { get; set; } = "";
    public string WbsCode { get; set; } = "";
    public string NormCode { get; set; } = "";
    public string Name { get; set; } = "";
    public string Unit { get; set; } = "";
    public double Quantity { get; set; }
    public string QuantitySource { get; set; } = "Manual";
    public double RegionFactor { get; set; } = 1.0;
    public double AdjustmentFactor { get; set; } = 1.0;
    public DateTime PricingDate { get; set; }
    /// <summary>
    /// A null factor means no per-resource factor is set, which is different from 1.0.
    /// </summary>
    public double? MaterialFactor { get; set; }
    public double? LaborFactor { get; set; }
    public double? MachineFactor { get; set; }
    public string? FactorNote { get; set; }
    public bool FactorReview { get; set; }
    /// <summary>
    /// This holds a JSON array as text; it defaults to "[]" so deserializing an empty list never
    /// meets null.
    /// </summary>
    public string LinkedIfcIdsJson { get; set; } = "[]";
    public string? LinkedTaskId { get; set; }
    public string Notes { get; set; } = "";
    public int OrderIndex { get; set; }
}

/// <summary>
/// Lưu snapshot của mỗi resource (vật tư, nhân công, máy) trong một hạng mục,
/// kèm đơn giá tại thời điểm lập dự toán.
/// </summary>
public class ResourceSnapshotEntity
{
    public long Id { get; set; }
    public string ItemId { get; set; } = "";
    public string Type { get; set; } = "";
    public string ResourceId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Unit { get; set; } = "";
    public double Consumption { get; set; }
    /// <summary>
    /// Consumption can be edited while OriginalConsumption keeps the norm's value, so the two can
    /// be compared.
    /// </summary>
    public double OriginalConsumption { get; set; }
    public bool IsAdded { get; set; }
    public string SourceDocument { get; set; } = "";
    public string LaborGrade { get; set; } = "";
    public string MixDesignCode { get; set; } = "";
    /// <summary>
    /// The price is copied at estimating time, so later price-list changes do not alter this
    /// snapshot; PriceEntryId records which PriceEntry it came from.
    /// </summary>
    public double UnitPriceSnapshot { get; set; }
    public long PriceEntryId { get; set; }
    public string AliasId { get; set; } = "";
    public string PriceSourceLocation { get; set; } = "";
    public string PriceTooltip { get; set; } = "";
    /// <summary>Khi true, đơn giá tính theo phần trăm của nhóm (GroupPercent).</summary>
    public bool IsPercentOfGroup { get; set; }
    /// <summary>Phần trăm của nhóm.</summary>
    public double GroupPercent { get; set; }
}

/// <summary>
/// Lưu phí tư vấn với giá trị cơ sở và tỷ lệ tại thời điểm tính.
/// </summary>
public class ConsultingFeeEntity
{
    public long Id { get; set; }
    public string ProjectId { get; set; } = "";
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";         // Tên hiển thị
    public string Category { get; set; } = "";
    public double BasisValue { get; set; }         // Giá trị cơ sở
    public double Rate { get; set; }               // Tỷ lệ phí
    /// <summary>Số tiền nhập tay thay cho BasisValue × Rate. Null = tính theo tỷ lệ.</summary>
    public double? ManualOverride { get; set; }
    /// <summary>
    /// A neutral default of 1.0 means the fee is unscaled when no adjustment is entered.
    /// </summary>
    public double AdjustmentFactor { get; set; } = 1.0; // Hệ số điều chỉnh
    public string Method { get; set; } = "PercentRate";
    /// <summary>Code của phí cha nếu là phí phụ. Rỗng = khoản phí riêng lẻ.</summary>
    public string BaseFeeCode { get; set; } = "";
    public bool IsActive { get; set; } = true;
    public string Notes { get; set; } = "";
    /// <summary>
    /// The consulting fee VAT default (0.10) differs from the equipment VAT default (0.08) in
    /// EquipmentSubItem.
    /// </summary>
    public double VatRate { get; set; } = 0.10;     // 10% mặc định
    /// <summary>JSON danh sách phí phụ.</summary>
    public string SubItemsJson { get; set; } = "[]";
    /// <summary>Hiển thị phí phụ trong báo cáo (true) hay ẩn (false).</summary>
    public bool ShowSubItemsInReport { get; set; } = true;
}

/// <summary>
/// Vốn giải ngân và tỷ lệ trượt giá theo năm của dự án.
/// </summary>
public class YearlyEscalationEntity
{
    public long Id { get; set; }
    public string ProjectId { get; set; } = "";
    public int Year { get; set; }
    /// <summary>
    /// One row per project and year. CapitalDisbursement and EscalationRate are stored as entered,
    /// with no check here.
    /// </summary>
    public double CapitalDisbursement { get; set; }  // Vốn giải ngân trong năm
    public double EscalationRate { get; set; }       // Tỷ lệ trượt giá trong năm
    public string Source { get; set; } = "";         // Nguồn số liệu
    /// <summary>True = năm dự báo (chưa thực tế).</summary>
    public bool IsForecasted { get; set; }
}
