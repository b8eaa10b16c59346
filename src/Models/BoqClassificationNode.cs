namespace GalvoFen.Models;

/// <summary>
/// Một NODE trong cây phân loại công việc BOQ (Chương → Mục → Tiểu mục → Công việc).
/// Chỉ là dữ liệu mô tả cây (Code/Name/ParentId/Order).
/// </summary>
public sealed class BoqClassificationNode
{
    /// <summary>
    /// Copies made by CreateFromTemplate or CloneForCustomization get new Ids, so ParentId links
    /// are valid only within one tree.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>Định danh template gốc mà node này thuộc về.</summary>
    public string TemplateId { get; set; } = "";

    /// <summary>Node cha; null = node gốc cấp cao nhất của cây.</summary>
    public string? ParentId { get; set; }

    public string Code { get; set; } = "";
    public string Name { get; set; } = "";

    /// <summary>Đơn vị riêng của node (vd "Cây" cho cây giống) nếu khác <see cref="BoqTemplate.DefaultUnit"/>.</summary>
    public string Unit { get; set; } = "";

    /// <summary>Thứ tự hiển thị giữa các node anh em cùng cha (tăng dần).</summary>
    public int Order { get; set; }
}
