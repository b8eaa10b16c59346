/*
 * Describes a reusable BOQ template: a classification tree, an ordered set of column definitions
 * and unit settings, from which project instances and customised copies are built.
 * CreateDefaultSystemColumns supplies seven starter columns, and CloneForCustomization produces an
 * independent user-owned template whose nodes and columns get fresh Ids pointing back to the
 * clone. Built-in status and the standard code decide how the template is titled. Copying never
 * writes to the source template.
 */
namespace GalvoFen.Models;

/// <summary>
/// Hệ đơn vị của template BOQ.
/// </summary>
public enum BoqUnitSystem { TCVN, ISO, Custom }

/// <summary>
/// Bản thiết kế (design template) của một bảng tổng hợp kiểu BOQ.
/// Đây là KHUNG template có sẵn hoặc tạo thủ công bởi user, KHÔNG phải BoqInstance của 1 project cụ thể.
/// </summary>
public sealed class BoqTemplate
{
    /// <summary>
    /// Default is a new Guid in 32-digit "N" form with no hyphens; nodes and columns refer back to
    /// it through TemplateId.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public BoqStandardCode StandardCode { get; set; } = BoqStandardCode.CUSTOM;
    public BoqContractTypeRef ContractTypeRef { get; set; }
    public List<BoqClassificationNode> ClassificationTree { get; set; } = new();
    public List<BoqColumnDefinition> ColumnDefinitions { get; set; } = new();
    public string DefaultUnit { get; set; } = "m³";
    public BoqUnitSystem UnitSystem { get; set; }
    /// <summary>
    /// Decides DisplayTitle: a built-in template named "Nền móng" with StandardCode CUSTOM shows as
    /// "Nền móng (CUSTOM)", but with IsBuiltIn false it shows as plain "Nền móng". Clones are never
    /// built-in.
    /// </summary>
    public bool IsBuiltIn { get; set; }
    public int Version { get; set; } = 1;
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
    public string Notes { get; set; } = "";

    /// <summary>
    /// Định dạng hiển thị chuẩn cho Danh sách Hạng mục & Biểu mẫu: "Tên (Mã tiêu chuẩn)".
    /// Fallback về Name trơn nếu IsBuiltIn là false.
    /// </summary>
    public string DisplayTitle => IsBuiltIn ? $"{Name} ({StandardCode})" : Name;

    /// <summary>
    /// Bộ cột mặc định cho một template mới.
    /// </summary>
    public static List<BoqColumnDefinition> CreateDefaultSystemColumns(string templateId)
    {
        // Post-incremented in each initializer below, so the columns get Order 0 to 6 in list
        // order; inserting a column shifts the Order of every column after it.
        var order = 0;
        // Each call builds new objects with their own Guid Ids, so callers may edit the result
        // freely. The first four columns are system columns fixed at issue, and the last three are
        // open for bidders. The amount formula names the unitPrice and quantity Keys as text, so
        // those Keys must stay in step with it.
        return new List<BoqColumnDefinition>
        {
            new()
            {
                TemplateId = templateId,
                Key = "code",
                Label = "Mã hiệu",
                DataType = BoqColumnDataType.Text,
                IsSystemColumn = true,
                Lifecycle = BoqColumnLifecycle.FixedAtIssue,
                IsRequired = true,
                Order = order++,
            },
            new()
            {
                TemplateId = templateId,
                Key = "description",
                Label = "Mô tả công việc",
                DataType = BoqColumnDataType.Text,
                IsSystemColumn = true,
                Lifecycle = BoqColumnLifecycle.FixedAtIssue,
                IsRequired = true,
                Order = order++,
            },
            new()
            {
                TemplateId = templateId,
                Key = "unit",
                Label = "ĐVT",
                DataType = BoqColumnDataType.Unit,
                IsSystemColumn = true,
                Lifecycle = BoqColumnLifecycle.FixedAtIssue,
                IsRequired = true,
                Order = order++,
            },
            new()
            {
                TemplateId = templateId,
                Key = "quantity",
                Label = "Khối lượng",
                DataType = BoqColumnDataType.Number,
                IsSystemColumn = true,
                Lifecycle = BoqColumnLifecycle.FixedAtIssue,
                IsRequired = true,
                Order = order++,
            },
            new()
            {
                TemplateId = templateId,
                Key = "unitPrice",
                Label = "Đơn giá",
                DataType = BoqColumnDataType.Number,
                IsSystemColumn = false,
                Lifecycle = BoqColumnLifecycle.OpenForBidder,
                IsRequired = true,
                Order = order++,
            },
            new()
            {
                TemplateId = templateId,
                Key = "amount",
                Label = "Thành tiền",
                DataType = BoqColumnDataType.Formula,
                IsSystemColumn = false,
                Lifecycle = BoqColumnLifecycle.OpenForBidder,
                IsRequired = false,
                Formula = "unitPrice*quantity",
                Order = order++,
            },
            new()
            {
                TemplateId = templateId,
                Key = "bidderNote",
                Label = "Ghi chú nhà thầu",
                DataType = BoqColumnDataType.Text,
                IsSystemColumn = false,
                Lifecycle = BoqColumnLifecycle.OpenForBidder,
                IsRequired = false,
                Order = order++,
            },
        };
    }

    /// <summary>
    /// Tạo 1 template MỚI từ template này, KHÔNG sửa template gốc.
    /// Cây phân loại/cột được deep-copy, Id cây được ánh xạ lại giống pattern
    /// <see cref="BoqInstance.CreateFromTemplate"/>.
    /// </summary>
    public BoqTemplate CloneForCustomization(string newName)
    {
        // A null, empty or whitespace newName gives "<source name> (tuỳ biến)". The clone is
        // forced to CUSTOM, non-built-in and Version 1 with fresh timestamps.
        var clone = new BoqTemplate
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = string.IsNullOrWhiteSpace(newName) ? $"{Name} (tuỳ biến)" : newName,
            StandardCode = BoqStandardCode.CUSTOM,
            ContractTypeRef = ContractTypeRef,
            DefaultUnit = DefaultUnit,
            UnitSystem = UnitSystem,
            IsBuiltIn = false,
            Version = 1,
            CreatedAtUtc = DateTime.UtcNow,
            UpdatedAtUtc = DateTime.UtcNow,
            Notes = Notes,
        };

        // Every source node Id is mapped to a new Guid before copying, so parent links can be
        // rewritten in one pass whatever the node order. ToDictionary throws ArgumentException if
        // two nodes share an Id.
        var nodeIdMap = ClassificationTree.ToDictionary(n => n.Id, _ => Guid.NewGuid().ToString("N"));
        // Example: root A and child B with ParentId A map to a' and b', and the copy of B gets
        // ParentId a'. A node whose ParentId is not in the tree becomes a root.
        clone.ClassificationTree = ClassificationTree.Select(n => new BoqClassificationNode
        {
            Id = nodeIdMap[n.Id],
            Code = n.Code,
            Name = n.Name,
            Unit = n.Unit,
            ParentId = !string.IsNullOrEmpty(n.ParentId) && nodeIdMap.TryGetValue(n.ParentId, out var mapped) ? mapped : null,
            TemplateId = clone.Id,
            Order = n.Order,
        }).ToList();

        // Keys stay unchanged, and ChoiceOptions goes into a new list, so editing the clone's
        // options leaves the source untouched.
        clone.ColumnDefinitions = ColumnDefinitions.Select(c => new BoqColumnDefinition
        {
            Id = Guid.NewGuid().ToString("N"),
            TemplateId = clone.Id,
            Key = c.Key,
            Label = c.Label,
            DataType = c.DataType,
            IsSystemColumn = c.IsSystemColumn,
            Lifecycle = c.Lifecycle,
            IsRequired = c.IsRequired,
            Order = c.Order,
            Formula = c.Formula,
            ChoiceOptions = new List<string>(c.ChoiceOptions),
        }).ToList();

        return clone;
    }
}
