using System.Text.Json.Nodes;

namespace GalvoFen.Evnovik;

/// Phần lõi còn thiếu của FamilyEditDoc: khối chính, đo giữa 2 mặt, trục, đọc chiều dài, mặt của đỉnh.
public sealed partial class FamilyEditDoc
{
    const string ArcMsg = "Đỉnh bo cần độ lệch tâm: nhập du hoặc dv.";

    static readonly List<string> Axes3 = new() { "x", "y", "z" };
    public List<string> PlaneAxes() => new(Axes3);

    /// Khối thân chính: khối "Than" của mẫu, không có thì khối đặc đầu tiên.
    public string? MainSolidId => Solids.FirstOrDefault(s => s.Id == "Than" && !s.IsVoid)?.Id ?? Solids.FirstOrDefault(s => !s.IsVoid)?.Id;

    /// Khoảng cách giữa 2 mặt (đơn vị m) theo hình của loại <paramref name="type"/> (mặc định: loại mặc định).
    public double Measure(string from, string to, string axis, string? type = null)
    {
        var sh = Shape(type ?? DefaultType);
        return sh != null && sh.Pos.TryGetValue(from, out var a) && sh.Pos.TryGetValue(to, out var b) ? System.Math.Abs(b - a) : 0;
    }

    /// Chiều dài gõ tay (số hoặc công thức theo tham số); null khi không đọc được.
    public double? ParseLength(string text) => TryLen(text, out var v) ? v : null;

    /// Mặt <paramref name="id"/> nếu có và cùng phương với các mặt mà các đỉnh của biên dạng đang bám.
    private FamilyEditPlane? VertexPlane(List<FamilyEditVertex> vs, string id)
    {
        var p = Plane(id);
        if (p == null) return null;
        var axes = vs.SelectMany(v => new[] { Plane(v.U)?.Axis, Plane(v.V)?.Axis }).Where(a => a is { Length: > 0 }).ToHashSet();
        return axes.Count == 0 || axes.Contains(p.Axis) ? p : null;
    }

    /// Độ lệch góc hình chữ nhật ngoại tiếp hình tròn: độ lệch tâm ± bán kính.
    private static string hne(string d, string r, int sign) =>
        (d.Length > 0 ? d + (sign > 0 ? " + " : " - ") : sign > 0 ? "" : "-") + r;
}
