namespace GalvoFen.Models;

/// <summary>Kiểu dữ liệu của một cột trong BOQ.</summary>
public enum BoqColumnDataType { Text, Number, Unit, Formula, ChoiceList }

/// <summary>
/// Key must be unique within one template because it indexes BoqLineItem.CustomFieldValues.
/// </summary>
public sealed class BoqColumnDefinition
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string TemplateId { get; set; } = "";

    /// <summary>
    /// Khoá kỹ thuật, không trùng lặp trong cùng 1 template — dùng để
    /// truy cập giá trị trong BoqLineItem.CustomFieldValues.
    /// </summary>
    public string Key { get; set; } = "";
    public string Label { get; set; } = "";
    public BoqColumnDataType DataType { get; set; } = BoqColumnDataType.Text;

    /// <summary>
    /// true = cột thuộc package gốc (Code/Tên/Đơn vị/Khối lượng...), bắt buộc,
    /// không được xoá qua UI thêm/bớt cột của BOQ.
    /// </summary>
    public bool IsSystemColumn { get; set; }

    /// <summary>
    /// Defaults to open for bidders, so a new column stays editable after issue unless set
    /// otherwise.
    /// </summary>
    public BoqColumnLifecycle Lifecycle { get; set; } = BoqColumnLifecycle.OpenForBidder;

    /// <summary>Cột kiểu bắt buộc phải có giá trị (validate khi export).</summary>
    public bool IsRequired { get; set; }

    /// <summary>
    /// Thứ tự hiển thị của cột. Giá trị nhỏ hơn xếp trước.
    /// </summary>
    public int Order { get; set; }

    /// <summary>Biểu thức cho DataType == Formula, vd "unitPrice*quantity".</summary>
    public string Formula { get; set; } = "";

    /// <summary>Danh sách lựa chọn cho DataType == ChoiceList.</summary>
    public List<string> ChoiceOptions { get; set; } = new();
}
