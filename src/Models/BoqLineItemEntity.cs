using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace GalvoFen.Models;

/// <summary>
/// EF Core mirror của <see cref="BoqLineItem"/>. Field phức tạp
/// (<c>QuantitySourceRefsJson</c>, <c>CustomFieldValuesJson</c>) được lưu
/// thành chuỗi JSON.
///
/// FK <c>BoqInstanceId</c> dạng cột thường thay vì navigation property.
/// </summary>
[Table("BoqLineItems")]
public class BoqLineItemEntity
{
    [Key]
    public string Id { get; set; } = "";
    /// <summary>
    /// Plain string foreign key with no navigation, so the link to the instance is not enforced by
    /// this type.
    /// </summary>
    public string BoqInstanceId { get; set; } = "";
    /// <summary>
    /// Not nullable here while BoqLineItem.ClassificationNodeId is, so a null must be mapped to an
    /// empty string when saving.
    /// </summary>
    public string ClassificationNodeId { get; set; } = "";
    public string Code { get; set; } = "";
    public string Description { get; set; } = "";
    public string Unit { get; set; } = "";

    /// <summary>JSON array của List&lt;BoqQuantitySourceRef&gt;.</summary>
    public string QuantitySourceRefsJson { get; set; } = "[]";

    /// <summary>
    /// Stored as is; it is not recomputed from QuantitySourceRefsJson when loaded.
    /// </summary>
    public double Quantity { get; set; }

    /// <summary>JSON object của Dictionary&lt;string,string&gt; (giá trị cột tuỳ chỉnh).</summary>
    public string CustomFieldValuesJson { get; set; } = "{}";

    /// <summary>
    /// Must round-trip so automatic quantity totals do not overwrite a manual value after reload.
    /// </summary>
    public bool IsManuallyOverridden { get; set; }
    public int SortOrder { get; set; }
}
