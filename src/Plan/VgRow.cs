using System.Text.Json;
using System.Windows.Media;

namespace GalvoFen.Plan;

/// <summary>
/// Một dòng của bảng Visibility/Graphics, đọc từ <c>rows[]</c> của model trang (bim4d.vg.wpf.model):
/// i (chỉ số), n (tên), c (số đối tượng), on ("on" | "off" | "part"), g (dòng nhóm), gk (khoá nhóm),
/// def {sf|see|cut|pat: màu mặc định}, ov {sf|see|cut|pat: ghi đè}.
/// </summary>
public sealed class VgRow
{
    private Dictionary<string, VgCell> _cells = new(StringComparer.Ordinal);
    private Dictionary<string, string> _defs = new(StringComparer.Ordinal);

    public int I { get; private init; }
    public string Name { get; private init; } = "";
    public string N { get; private init; } = "";
    public string On { get; private init; } = "";
    /// <summary>Ô đánh dấu của dòng: "on" bật, "off" tắt, "part" (bật một phần) lưng chừng.</summary>
    public bool? Checked => On == "on" ? true : On == "off" ? false : null;
    public bool IsGroup { get; private init; }
    public string GKey { get; private init; } = "";
    /// <summary>Khi bảng không bật hết, dòng hiện xám.</summary>
    public Brush Foreground { get; private init; } = Brushes.Black;

    /// <summary>Ô ghi đè của trường <paramref name="fk"/> (sf, see, cut, pat); null nếu không ghi đè.</summary>
    public VgCell? Cell(string fk) => _cells.TryGetValue(fk, out var c) ? c : null;

    /// <summary>Màu mặc định của trường <paramref name="fk"/>; null nếu trang không gửi.</summary>
    public string? DefColor(string fk) => _defs.TryGetValue(fk, out var c) && c.Length > 0 ? c : null;

    public static VgRow From(JsonElement e, bool grey, VgWIN owner)
    {
        string S(string k) => e.TryGetProperty(k, out var v) ? v.ValueKind switch
        {
            JsonValueKind.String => v.GetString() ?? "",
            JsonValueKind.Number => v.GetRawText(),
            _ => ""
        } : "";
        var row = new VgRow
        {
            I = e.TryGetProperty("i", out var i) && i.TryGetInt32(out var n) ? n : -1,
            Name = S("n"),
            N = S("c"),
            On = S("on"),
            IsGroup = e.TryGetProperty("g", out var g) && g.ValueKind == JsonValueKind.True,
            GKey = S("gk"),
            Foreground = grey ? Brushes.Gray : Brushes.Black,
        };
        if (e.TryGetProperty("ov", out var ov) && ov.ValueKind == JsonValueKind.Object)
            foreach (var p in ov.EnumerateObject())
                if (p.Value.ValueKind == JsonValueKind.Object) row._cells[p.Name] = new VgCell(p.Value.Clone());
        if (e.TryGetProperty("def", out var df) && df.ValueKind == JsonValueKind.Object)
            foreach (var p in df.EnumerateObject())
                if (p.Value.ValueKind == JsonValueKind.String) row._defs[p.Name] = p.Value.GetString() ?? "";
        return row;
    }
}

/// <summary>Ghi đè của một ô (JSON gốc của trang: c màu, w nét, p mẫu).</summary>
public sealed record VgCell(JsonElement Raw);

/// <summary>Mẫu mặt cắt chọn được trong popup ghi đè.</summary>
public sealed record VgHatch(string Key, string Name, ImageSource? Img);

/// <summary>Lựa chọn (giá trị, chữ hiện) của ô chọn nét.</summary>
public sealed record VgOpt(string Value, string Text);
