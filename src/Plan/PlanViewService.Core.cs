namespace GalvoFen.Plan;

public static partial class PlanViewService
{
    /// <summary>Mẫu tờ bản vẽ (khung tên) mà trang kiến trúc có.</summary>
    public sealed record SheetTemplate(string Id, string Name, string Group, bool Dwg);

    /// <summary>Góc nhìn lấy từ trang một lần cho cả loạt tờ cần phối cảnh giai đoạn.</summary>
    private sealed class CamCache
    {
        public bool Done;
        public string? Cam;
        public string? Env;
    }
}
