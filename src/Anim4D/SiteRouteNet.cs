using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace GalvoFen.Anim4D;

/// <summary>
/// Loại lưới an toàn công trường (lưới cam, lưới xanh, rào chắn cảnh báo) treo dọc
/// theo một tuyến <see cref="SiteRoute"/>. Mỗi <see cref="SiteRouteNet"/> gồm các đai
/// màu xếp từ chân → đỉnh.
/// </summary>
public sealed class SiteRouteNet
{
    /// <summary>Các lưới hợp lệ (id ổn định trong bộ nhớ).</summary>
    public static IReadOnlyList<SiteRouteNet> All { get; } = new[]
    {
        new SiteRouteNet
        {
            // Ids are the keys Get looks up, so they must stay unique ignoring case.
            Id = "cxc", Name = "Lưới cam - xanh - cam (như rào chắn cảnh báo)",
            Short = "lưới cam - xanh - cam",
            Title = "Lưới chắn cam - xanh - cam",
            Bands = new[] { (0.22, "#ff7a00", "Cam"), (0.56, "#1f6fd8", "Xanh dương"), (0.22, "#ff7a00", "Cam") },
        },
        new SiteRouteNet
        {
            Id = "cam", Name = "Lưới cam", Short = "lưới cam",
            Title = "Lưới chắn cam",
            Bands = new[] { (1.0, "#ff7a00", "Cam") },
        },
        new SiteRouteNet
        {
            Id = "xanh", Name = "Lưới xanh lá (lưới an toàn)", Short = "lưới xanh lá",
            Title = "Lưới chắn xanh lá",
            Bands = new[] { (1.0, "#2e7d32", "Xanh lá") },
        },
    };

    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Short { get; init; } = "";
    public string Title { get; init; } = "";

    /// <summary>Các đai lưới (tỉ lệ chiều cao, màu mặc định, tên) xếp từ chân → đỉnh.</summary>
    public IReadOnlyList<(double Pct, string Color, string Name)> Bands { get; init; }
        = Array.Empty<(double, string, string)>();

    /// <summary>Kích thước mắt lưới (m).</summary>
    public double Cell { get; init; } = 0.04;

    public static SiteRouteNet? Get(string? id)
        => string.IsNullOrWhiteSpace(id)
            ? null
            : All.FirstOrDefault(x => string.Equals(x.Id, id.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>Số thứ tự (bắt đầu từ 1) trong <see cref="All"/>; 0 nếu không có.</summary>
    public static int IndexOf(SiteRouteNet? n)
    {
        if (n == null) return 0;
        // Matching is by reference, so an equal net built outside All returns 0.
        for (int i = 0; i < All.Count; i++) if (ReferenceEquals(All[i], n)) return i + 1;
        return 0;
    }

    /// <summary>
    /// Đoạn công tác hiệu dụng của lưới:
    /// từ <c>Kind.KickH</c> (chân; 0,05 m nếu không dương) →
    /// 3 cm dưới chiều cao tuyến <c>r.H</c>, tối thiểu cao hơn chân 0,1 m.
    /// </summary>
    public static (double B, double T) Span(SiteRoute r)
    {
        double b = r.Kind.KickH > 0 ? r.Kind.KickH : 0.05;
        double t = r.H - 0.03;
        // The top is kept at least 0.1 m above the foot, so a route lower than the foot still
        // gives a positive span. Example: KickH 0, H 0.1 gives (0.05, 0.15).
        return (Math.Round(b, 3), Math.Round(Math.Max(b + 0.1, t), 3));
    }

    /// <summary>
    /// Đặc tả JSON của lưới
    /// <c>{id, name, b, t, cell, bands:[{b,t,color,name}]}</c>.
    /// </summary>
    public JsonObject Spec(SiteRoute r)
    {
        var (b, t) = Span(r);
        var sum = Bands.Sum(x => x.Pct);
        var arr = new JsonArray();
        double lo = b;
        foreach (var (pct, col, nm) in Bands)
        {
            // Each band's height is its share of the total Pct, so bands fill b..t even when the
            // shares do not sum to 1; a zero total falls back to dividing by 1. Example: b=0.1,
            // t=1.1, Pct 0.22/0.56/0.22 gives 0.22, 0.56, 0.22 m.
            double frac = (t - b) * pct / (sum > 0 ? sum : 1);
            arr.Add(new JsonObject
            {
                ["b"] = Math.Round(lo, 3), ["t"] = Math.Round(lo + frac, 3),
                ["color"] = col, ["name"] = nm,
            });
            // The running edge uses the unrounded frac, so rounding does not pile up and the top
            // band ends at t.
            lo += frac;
        }
        return new JsonObject
        {
            ["id"] = Id, ["name"] = Title, ["b"] = b, ["t"] = t,
            ["cell"] = Cell, ["bands"] = arr,
        };
    }
}

/// <summary>
/// Thanh ngang trên lưới.
/// </summary>
/// <param name="Name">Tên thanh (Đai giữa · Đai trên …).</param>
/// <param name="At">Độ cao (m).</param>
/// <param name="H">Chiều dày thanh (m).</param>
/// <param name="D">Chiều sâu ngang cạnh (m).</param>
/// <param name="Kind">Kiểu thanh; mặc định "solid".</param>
/// <param name="Color">Màu; <c>null</c> nếu không đặt.</param>
public sealed record SiteRouteRail(
    string Name, double At, double H, double D, string Kind = "solid", string? Color = null);
