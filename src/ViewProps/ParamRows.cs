using GalvoFen.Types;

namespace GalvoFen.ViewProps;

/// <summary>
/// Hàng thuộc tính của một thông số họ (<see cref="ParamDef"/>) cho bảng Thuộc tính của cấu kiện:
/// cùng cách dựng hàng với cửa sổ Thuộc tính kiểu, và cách đọc giá trị vừa sửa.
/// </summary>
internal static class ParamRows
{
    /// <summary>Hàng của <paramref name="def"/> với bộ giá trị <paramref name="v"/>; nhóm mặc định là nhóm của thông số.</summary>
    public static ViewPropRow Row(ParamDef def, IReadOnlyDictionary<string, object?> v, string? group)
        => TypePropertiesWIN.MakeRow(def, v, group ?? def.Group);

    /// <summary>
    /// Đọc giá trị hàng gửi lên: số hoặc thông số có cách đọc riêng thì đọc chữ đã gõ (sai thì báo lỗi),
    /// còn lại đưa về dạng chuẩn.
    /// </summary>
    public static bool Read(ParamDef def, object? value, out object? result, out string? error)
    {
        if (def.Kind == ParamKind.Num || def.Read != null)
            return def.TryParse(value as string ?? value?.ToString(), out result, out error);
        result = def.Canon(value);
        error = null;
        return true;
    }
}
