namespace GalvoFen.Models;

/// <summary>4 loại liên kết giữa 2 công tác, đúng như Microsoft Project/Primavera.</summary>
public enum DependencyType { FinishToStart, StartToStart, FinishToFinish, StartToFinish }

/// <summary>Quan hệ phụ thuộc giữa 2 công tác. Mặc định FS = "Bắt đầu sau khi hoàn thành".</summary>
public class TaskDependency
{
    /// <summary>ID công tác tiền nhiệm (phải hoàn thành/bắt đầu trước).</summary>
    public string PredecessorId { get; set; } = "";
    /// <summary>ID công tác hậu nhiệm (chịu ảnh hưởng).</summary>
    public string SuccessorId { get; set; } = "";
    /// <summary>Loại liên kết: FS (Finish-Start), SS (Start-Start), FF (Finish-Finish), SF (Start-Finish).</summary>
    public DependencyType Type { get; set; }
    /// <summary>Độ trễ (ngày). Dương = trễ, âm = sớm, 0 = không trễ.</summary>
    public int LagDays { get; set; }
    /// <summary>Độ trễ dạng elapsed — hiển thị với hậu tố "nl".</summary>
    public bool LagElapsed { get; set; }

    /// <summary>Hiển thị độ trễ dạng chuỗi: "+3nl", "-1", hoặc rỗng nếu = 0.</summary>
    public string LagStr => LagDays != 0 ? $"{(LagDays > 0 ? "+" : "")}{LagDays}{(LagElapsed ? "nl" : "")}" : (LagElapsed ? "+0nl" : "");

    /// <summary>Hiển thị loại liên kết dạng chuỗi.</summary>
    public string TypeStr => Type switch
    {
        DependencyType.FinishToStart => "FS",
        DependencyType.StartToStart => "SS",
        DependencyType.FinishToFinish => "FF",
        DependencyType.StartToFinish => "SF",
        _ => "FS"
    };

    /// <summary>Chuyển chuỗi thành DependencyType.</summary>
    public static DependencyType ParseType(string s) => s.ToUpper().Trim() switch
    {
        "FS" => DependencyType.FinishToStart,
        "SS" => DependencyType.StartToStart,
        "FF" => DependencyType.FinishToFinish,
        "SF" => DependencyType.StartToFinish,
        _ => DependencyType.FinishToStart
    };
}
