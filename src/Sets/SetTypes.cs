using System.Text.Json.Serialization;

namespace GalvoFen.Sets;

/// <summary>Loại mục trong cây bộ chọn. Lưu dạng int (Bim3dSetItemEntity.ItemType): giữ thứ tự.</summary>
public enum SetType { Folder, Search, Select, Set, Viewpoint, CameraFolder, Animation, Keyframe }

/// <summary>Vị trí thả khi kéo-thả trong cây bộ chọn.</summary>
public enum DropPosition { Before, After, Inside }

/// <summary>Tham số lệnh kéo-thả: mục kéo, mục đích, vị trí thả.</summary>
public sealed class DragDropParameter
{
    public SetItem? DraggedItem { get; set; }
    public SetItem? TargetItem { get; set; }
    public DropPosition DropPosition { get; set; }
}

/// <summary>Góc nhìn camera (vị trí, điểm nhìn, góc mở) cùng ảnh chụp môi trường, đọc từ JSON của viewer.</summary>
public class CameraView
{
    public double Px { get; set; }
    public double Py { get; set; }
    public double Pz { get; set; }
    public double Tx { get; set; }
    public double Ty { get; set; }
    public double Tz { get; set; }
    public double Fov { get; set; }
    public string? Env { get; set; }
    /// <summary>Giai đoạn và bộ lọc giai đoạn đang bật lúc lưu góc nhìn (null: không theo giai đoạn).</summary>
    public string? PhaseId { get; set; }
    public string? PhaseFilterId { get; set; }

    /// <summary>Bản sao nông: undo đổi qua lại giữa hai đối tượng thay vì sửa tại chỗ.</summary>
    public CameraView Clone() => (CameraView)MemberwiseClone();

    /// <summary>Số hữu hạn, góc mở dương và vị trí khác điểm nhìn.</summary>
    [JsonIgnore]
    public bool IsValid =>
        new[] { Px, Py, Pz, Tx, Ty, Tz, Fov }.All(double.IsFinite) && Fov > 0
        && (Px != Tx || Py != Ty || Pz != Tz);
}

/// <summary>Trạng thái camera lưu kèm mục (CameraJson của Bim3dSetItemEntity).</summary>
public sealed class CameraState : CameraView { }
