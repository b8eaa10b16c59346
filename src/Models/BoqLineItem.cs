using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GalvoFen.Models;

/// <summary>
/// Một hàng công việc trong BOQ. Giá trị của CÁC CỘT TUỲ CHỈNH (vd: "Đơn giá"
/// mà nhà thầu tự nhập) được lưu trong Dictionary độc lập, chìa khoá là
/// <see cref="BoqColumnDefinition.Key"/> — đây là cơ chế "thuộc tính động" giúp
/// thêm cột mới mà không phải sửa cấu trúc dữ liệu.
/// </summary>
public sealed class BoqLineItem : INotifyPropertyChanged
{
    private double _quantity;
    private bool _isManuallyOverridden;

    /// <summary>
    /// Each new line gets its own GUID; set Id explicitly when loading from BoqLineItemEntity to
    /// keep identity.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string BoqInstanceId { get; set; } = "";

    /// <summary>Liên kết tới <see cref="BoqClassificationNode"/> (nếu bóc tay).</summary>
    public string? ClassificationNodeId { get; set; }
    public string Code { get; set; } = "";
    public string Description { get; set; } = "";
    public string Unit { get; set; } = "";

    /// <summary>Khối lượng: tổng nhiều nguồn (manual + cấu kiện BIM) hoặc số nhập tay.</summary>
    public List<BoqQuantitySourceRef> QuantitySourceRefs { get; set; } = new();

    /// <summary>
    /// Tổng khối lượng. Có thể được công cụ tính tổng khối lượng tự động
    /// ghi đè (khi <see cref="IsManuallyOverridden"/> == false), hoặc chính
    /// người bóc tay nhập giá trị (<see cref="IsManuallyOverridden"/> == true).
    /// </summary>
    public double Quantity
    {
        get => _quantity;
        // Raises PropertyChanged on every set, even when the value does not change. A set from
        // outside a resolver context is a manual edit.
        set { _quantity = value; OnPropertyChanged(); if (!IsResolverContext) IsManuallyOverridden = true; }
    }

    /// <summary>
    /// true = người dùng đã sửa khối lượng bằng tay (hoặc gộp/tách thủ công),
    /// engine tính tự động KHÔNG ghi đè nữa.
    /// </summary>
    public bool IsManuallyOverridden
    {
        get => _isManuallyOverridden;
        set { _isManuallyOverridden = value; OnPropertyChanged(); }
    }

    /// <summary>Giá trị cột tuỳ chỉnh, chìa khoá = <see cref="BoqColumnDefinition.Key"/>.</summary>
    public Dictionary<string, string?> CustomFieldValues { get; set; } = new();

    /// <summary>Thứ tự hiển thị hiện tại (do người dùng tự sắp xếp / theo code).</summary>
    public int Order { get; set; }

    /// <summary>True while a quantity resolver or loader writes <see cref="Quantity"/>.</summary>
    public bool IsResolverContext { get; set; }

    private string _sourceDisplay = "", _sourceTooltip = "";
    private bool _hasDuplicateSource;
    /// <summary>Text, tooltip and duplicate flag of the "Nguồn khối lượng" column.</summary>
    public string SourceDisplay { get => _sourceDisplay; set { _sourceDisplay = value; OnPropertyChanged(); } }
    public string SourceTooltip { get => _sourceTooltip; set { _sourceTooltip = value; OnPropertyChanged(); } }
    public bool HasDuplicateSource { get => _hasDuplicateSource; set { _hasDuplicateSource = value; OnPropertyChanged(); } }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
