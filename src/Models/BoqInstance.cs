using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GalvoFen.Models;

/// <summary>
/// Một bản sao riêng của <see cref="BoqTemplate"/> dành cho 1 dự án cụ thể.
/// Mọi sửa đổi (thêm/bớt/đổi tên hạng mục, thêm cột tuỳ chỉnh...) sẽ chỉ
/// ảnh hưởng bản ghi này, KHÔNG ảnh hưởng template gốc ngoài thư viện.
/// </summary>
public sealed class BoqInstance : INotifyPropertyChanged
{
    /// <summary>
    /// Ids are 32-character lowercase hex GUIDs with no dashes, the same "N" format used for every
    /// copied node and column.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>ProjectId của GalvoFen project chủ.</summary>
    public string ProjectId { get; set; } = "";

    private string _name = "";
    public string Name
    {
        get => _name;
        // A null name is stored as an empty string, so readers never see null; only Name raises
        // PropertyChanged, the other properties change silently.
        set { _name = value ?? ""; OnPropertyChanged(); }
    }

    /// <summary>Template gốc mà instance này được nhân bản từ đó (chỉ để truy vết).</summary>
    public string SourceTemplateId { get; set; } = "";
    public string SourceTemplateName { get; set; } = "";
    public BoqStandardCode StandardCode { get; set; } = BoqStandardCode.CUSTOM;

    /// <summary>
    /// Left unset when an instance is built from a template; only SourceTemplateId is filled there.
    /// </summary>
    public string? LinkedTemplateId { get; set; }

    public List<BoqClassificationNode> ClassificationTree { get; set; } = new();
    public List<BoqColumnDefinition> ColumnDefinitions { get; set; } = new();
    /// <summary>
    /// Getter-only so bindings keep one collection; CreateFromTemplate copies no line items, so a
    /// new instance always starts with none.
    /// </summary>
    public ObservableCollection<BoqLineItem> LineItems { get; } = new();

    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
    public string Notes { get; set; } = "";

    /// <summary>
    /// Dấu thời điểm bóc BOQ được coi là "chốt" (sau khi issue snapshot).
    /// Null = vẫn là bản thảo đang sửa, chưa đóng gói gửi đối tác.
    /// </summary>
    public DateTime? IssuedAtUtc { get; set; }
    /// <summary>
    /// Derived from IssuedAtUtc, so it changes whenever that timestamp is set or cleared.
    /// </summary>
    public bool IsIssued => IssuedAtUtc.HasValue;

    public static BoqInstance CreateFromTemplate(BoqTemplate template, string projectId, string? name = null)
    {
        // Ids are remapped with ToDictionary, so duplicate node Ids in the template throw
        // ArgumentException before anything is copied.
        if (template == null) throw new ArgumentNullException(nameof(template));
        // BoqInstance gắn cứng với ProjectId nên
        // BẮT BUỘC phải có 1 project cụ thể, không cho null/rỗng ở đây.
        if (string.IsNullOrWhiteSpace(projectId))
            throw new ArgumentException("BoqInstance cần gắn với 1 ProjectId cụ thể.", nameof(projectId));

        var instance = new BoqInstance
        {
            ProjectId = projectId,
            Name = string.IsNullOrWhiteSpace(name) ? template.DisplayTitle : name,
            SourceTemplateId = template.Id,
            SourceTemplateName = template.Name,
            StandardCode = template.StandardCode,
            Notes = "",
        };

        // Nhân bản cây phân loại: đổi Id, giữ nguyên ParentId/Code/Name/Unit.
        var nodeIdMap = template.ClassificationTree.ToDictionary(n => n.Id, _ => Guid.NewGuid().ToString("N"));
        // A ParentId not found among the template's nodes becomes null, turning that node into a
        // root instead of leaving a dangling link. Order is kept, so sibling order survives the
        // copy.
        instance.ClassificationTree = template.ClassificationTree.Select(n => new BoqClassificationNode
        {
            Id = nodeIdMap[n.Id],
            Code = n.Code,
            Name = n.Name,
            Unit = n.Unit,
            ParentId = !string.IsNullOrEmpty(n.ParentId) && nodeIdMap.TryGetValue(n.ParentId, out var mapped) ? mapped : null,
            TemplateId = instance.Id,
            Order = n.Order,
        }).ToList();

        // ChoiceOptions gets a new list so editing the instance's choices never changes the
        // template; each column also gets a fresh Id and points at the instance.
        instance.ColumnDefinitions = template.ColumnDefinitions.Select(c => new BoqColumnDefinition
        {
            Id = Guid.NewGuid().ToString("N"),
            TemplateId = instance.Id,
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

        return instance;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
