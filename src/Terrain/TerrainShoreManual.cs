using System;
using System.Collections.Generic;
using System.Linq;

namespace GalvoFen.Terrain;

/// <summary>Hệ chống sửa tay: thanh, kingpost, dầm biên; From = phương án gốc đã chuyển sang sửa tay.</summary>
public sealed class TerrainShoreManual
{
    public List<TerrainShoreMember> Members { get; set; } = new();
    public List<TerrainShoreKp> Kps { get; set; } = new();
    public List<TerrainShoreWaler> Walers { get; set; } = new();
    public string? From { get; set; }

    public TerrainShoreManual Clone() => new()
    {
        From = From,
        Members = Members.Select(m => new TerrainShoreMember
        {
            Id = m.Id, K = m.K, A = m.A.ToArray(), B = m.B.ToArray(), Lv = m.Lv?.ToList(),
            Layer = m.Layer, Jack = m.Jack, Seg = m.Seg,
        }).ToList(),
        Kps = Kps.Select(k => new TerrainShoreKp { Id = k.Id, P = k.P.ToArray() }).ToList(),
        Walers = Walers.Select(w => new TerrainShoreWaler { P = w.P.ToArray(), On = w.On, Dbl = w.Dbl, Gap = w.Gap, Lv = w.Lv?.ToList() }).ToList(),
    };

    /// <summary>Bỏ thanh, kingpost hỏng; chỉ số tầng ngoài [0, levels) bị bỏ.</summary>
    public void Normalize(int levels)
    {
        static bool P(double[]? p) => p is { Length: >= 2 } && double.IsFinite(p[0]) && double.IsFinite(p[1]);
        List<int>? Lv(List<int>? l)
        {
            var r = l?.Where(i => i >= 0 && i < levels).Distinct().OrderBy(i => i).ToList();
            return r is { Count: > 0 } ? r : null;
        }
        Members = (Members ?? new()).Where(m => m != null && P(m.A) && P(m.B)).ToList();
        int n = 0;
        foreach (var m in Members)
        {
            if (string.IsNullOrEmpty(m.Id)) m.Id = "m" + (++n);
            if (m.K is not ("strut" or "tie" or "corner" or "knee")) m.K = "strut";
            m.Lv = Lv(m.Lv);
            m.Layer = m.Layer == 1 ? 1 : 0;
            if (string.IsNullOrEmpty(m.Jack)) m.Jack = null;
            if (m.Seg is { } s) m.Seg = double.IsFinite(s) ? Math.Clamp(s, 1, 12) : null;
        }
        Kps = (Kps ?? new()).Where(k => k != null && P(k.P)).ToList();
        n = 0;
        foreach (var k in Kps) if (string.IsNullOrEmpty(k.Id)) k.Id = "k" + (++n);
        Walers = (Walers ?? new()).Where(w => w != null && P(w.P)).ToList();
        foreach (var w in Walers)
        {
            w.Lv = Lv(w.Lv);
            if (w.Gap is { } g) w.Gap = double.IsFinite(g) ? Math.Clamp(g, 0, 1) : null;
        }
        if (string.IsNullOrEmpty(From)) From = null;
    }
}

/// <summary>Một thanh: K = strut | tie | corner | knee; A, B hai đầu (x, y); Lv tầng (null = mọi tầng).</summary>
public sealed class TerrainShoreMember
{
    public string Id { get; set; } = "";
    public string K { get; set; } = "strut";
    public double[] A { get; set; } = new double[2];
    public double[] B { get; set; } = new double[2];
    public List<int>? Lv { get; set; }
    /// <summary>Lớp thanh: 0 dưới, 1 trên.</summary>
    public int Layer { get; set; }
    /// <summary>Đầu đặt kích: "a" | "b" | null.</summary>
    public string? Jack { get; set; }
    /// <summary>Đoạn thép dài nhất (m); null = theo bước.</summary>
    public double? Seg { get; set; }
}

public sealed class TerrainShoreKp
{
    public string Id { get; set; } = "";
    public double[] P { get; set; } = new double[2];
}

/// <summary>Dầm biên trên một cạnh (P = điểm giữa cạnh): On = có vẽ, Dbl = ghép đôi, Gap = khe (m).</summary>
public sealed class TerrainShoreWaler
{
    public double[] P { get; set; } = new double[2];
    public bool On { get; set; } = true;
    public bool? Dbl { get; set; }
    public double? Gap { get; set; }
    public List<int>? Lv { get; set; }
}

/// <summary>Danh mục cho giao diện hệ chống.</summary>
public static class TerrainShoreUi
{
    public static readonly List<TerrainOption> Modes = new()
    {
        new("auto", "Tự chọn phương án"), new("1s", "1 phương, chống cạnh ngắn"),
        new("1l", "1 phương, chống cạnh dài"), new("2", "2 phương"),
    };
    /// <summary>Tiết diện thép H (khoá của ShoringFamilies.HSpecs).</summary>
    public static readonly List<string> Secs = new() { "H300", "H350", "H400", "H500" };
    /// <summary>Thép góc cho ke.</summary>
    public static readonly List<string> BrkAngles = new() { "V75", "V100", "V125" };

    public static string ModeShort(string? mode) => mode switch
    {
        "1s" => "1 phương cạnh ngắn", "1l" => "1 phương cạnh dài", "2" => "2 phương",
        "auto" => "tự chọn", null or "" => "", _ => mode,
    };

    public static string ClashKind(string? k) => k switch
    {
        "strut" => "Thanh chống", "tie" => "Thanh giằng", "corner" => "Thanh góc", "knee" => "Thanh chéo",
        "kp" => "Kingpost", "waler" => "Dầm biên", "brk" => "Ke", _ => k ?? "",
    };

    public static string ObsKind(string? k) => k switch
    {
        "col" => "cột", "wall" => "tường", "beam" => "dầm", "pile" => "cọc", "slab" => "sàn", _ => k ?? "",
    };
}
