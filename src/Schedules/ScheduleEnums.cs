namespace GalvoFen.Schedules
{
    /// <summary>Toán tử của một điều kiện lọc bảng thống kê (lưu theo tên).</summary>
    public enum ScheduleFilterOperator
    {
        Equals, NotEquals, OneOf,
        GreaterThan, GreaterOrEqual, LessThan, LessOrEqual,
        Contains, NotContains, BeginsWith, NotBeginsWith, EndsWith, NotEndsWith,
        HasValue, HasNoValue
    }

    /// <summary>Kiểu tham số tự thêm (lưu dạng int).</summary>
    public enum CustomParameterType { Text = 0, NormCode = 1 }

    /// <summary>Nguồn của một tên trong chuỗi ứng viên biến QTO, theo thứ tự ưu tiên.</summary>
    public enum QtoCandidateOrigin { UserCategory, UserGroup, UserAll, DefaultCategory, DefaultGeneric }

    /// <summary>Nguồn tìm mã định mức trong Norm Picker.</summary>
    public enum NormPickerSource { Tcvn, International, Custom }

    /// <summary>Việc sẽ làm với một dòng dự toán khi đồng bộ từ bảng thống kê.</summary>
    public enum SyncAction { Create, Update, NoChange, SkipManualEdit, SkipResolverFailed }
}
