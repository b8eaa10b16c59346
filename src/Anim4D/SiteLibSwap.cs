using System.Collections.Generic;
using System.Globalization;

namespace GalvoFen.Anim4D;

/// <summary>Logic đổi loại đối tượng/tuyến. Giá trị ở đây đều ở hệ SiteUnit.</summary>
public static class SiteLibSwap
{
    private static bool Eq(string? a, string? b) => string.Equals(a, b, StringComparison.CurrentCultureIgnoreCase);

    /// <summary>Cắt số nhóm ở cuối: "Cẩu 3" → "Cẩu". Chỉ cắt khi có khoảng trắng trước (Cẩu3 rặt không cắt).</summary>
    private static string CutNo(string s)
    {
        int i = s.LastIndexOf(' ');
        // Cuts only when the text after the last space is plain digits with no sign and the space
        // is not the first character: "Cẩu 3" gives "Cẩu", but "Cẩu3" and " 3" stay unchanged.
        return i > 0 && int.TryParse(s.AsSpan(i + 1), NumberStyles.None, CultureInfo.InvariantCulture, out _) ? s[..i].TrimEnd() : s;
    }

    /// <summary>Tên hiện tại có phải tự sinh từ loại không — bỏ qua hoa/thường, khoảng trắng thừa và số nhóm đắp. Tên khác kiểu thì kệ.</summary>
    public static bool IsAutoName(string? name, string? libName, string? libId = null)
    {
        string n = (name ?? "").Trim();
        if (n.Length == 0) return true;
        foreach (string? c in new[] { libName, libId })
        {
            string x = (c ?? "").Trim();
            if (x.Length == 0) continue;
            // Group numbers are dropped on either side, so "Cẩu 2" matches the library name "Cẩu
            // 5".
            if (Eq(n, x) || Eq(CutNo(n), x) || Eq(n, CutNo(x)) || Eq(CutNo(n), CutNo(x))) return true;
        }
        return false;
    }

    /// <summary>Tên đánh số tiếp theo cho loại: "Cẩu", rồi "Cẩu 2", "Cẩu 3"… — bỏ số trùng đã có trong <paramref name="used"/>.</summary>
    public static string NextName(string baseName, ISet<string> used, ref int k)
    {
        string n;
        do
        {
            // k is carried by ref and only grows, so later calls continue from the last number; k
            // starting at 0 gives the bare base name first.
            k++;
            n = k == 1 ? baseName : baseName + " " + k.ToString(CultureInfo.InvariantCulture);
        } while (used.Contains(n));
        // The chosen name is added to used so the next call skips it.
        used.Add(n);
        return n;
    }

    /// <summary>Kẹp một giá trị tư thế về giới hạn mô hình mới.</summary>
    private static double ClampPose(RigPart p, RigDocument rig, double v)
    {
        switch (p.Joint)
        {
            case "mast":
                return Math.Clamp(Math.Round(v), 0, Math.Max(1, p.Max ?? 20d));
            case "jib":
                // With the defaults -1 and 8, a value of 9.4 rounds to 9 and clamps to 8; the
                // upper bound never drops below the ceiling of the minimum.
                double lo = p.Min ?? -1d, hi = p.Max ?? 8d, step = Math.Ceiling(lo);
                return Math.Clamp(Math.Round(v), step, Math.Max(step, Math.Floor(hi)));
            case "fold":
                return Math.Clamp(v, 0, 100);
            case "slide":
                // With no limits, the range is ± the largest box size rounded to 2 decimals, at
                // least 1, then widened by ExtendSpan.
                double cap = Math.Max(1d, Math.Round(p.Bbox?.MaxSize() ?? rig.Bbox?.MaxSize() ?? 1d, 2));
                double a = p.Min ?? -cap, b = p.Max ?? cap;
                var (g1, g2) = p.ExtendSpan(rig);
                // The upper bound is kept at or above the lower bound even when the extend offsets
                // would cross them.
                return Math.Clamp(v, Math.Min(a, b) + g1, Math.Max(Math.Min(a, b) + g1, Math.Max(a, b) + g2));
            default:
                double lo2 = p.Min ?? -180d, hi2 = p.Max ?? 180d;
                return Math.Clamp(v, Math.Min(lo2, hi2), Math.Max(lo2, hi2));
        }
    }

    /// <summary>Nhảy tư thế sang rig khác — chỉ giữ chi tiết trùng Id và cùng loại khớp; còn lại bỏ. <paramref name="oldRig"/> = rig cũ trong cảnh (chưa đổi); chiều cao tính theo tỉ lệ từ mô hình cũ.</summary>
    public static Dictionary<string, double>? MapPose(Dictionary<string, double>? pose, RigDocument? oldRig, RigDocument? newRig)
    {
        if (pose == null || pose.Count == 0) return null;
        var before = new Dictionary<string, RigPart>(StringComparer.Ordinal);
        foreach (var p in SiteLayoutVM.PoseParts(oldRig)) before.TryAdd(p.Id, p);
        // The height is matched by joint type, not by Id, so it can carry over between rigs whose
        // part Ids differ.
        var oldHeight = before.Values.FirstOrDefault(p => p.Joint == "height");
        var dst = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var p in SiteLayoutVM.PoseParts(newRig))
        {
            if (dst.ContainsKey(p.Id)) continue;
            if (p.Joint == "height")
            {
                if (oldHeight != null && pose.TryGetValue(oldHeight.Id, out double oh) && double.IsFinite(oh))
                {
                    double oh0 = oldHeight.TreeHeightOrBox(), nh0 = p.TreeHeightOrBox();
                    if (oh0 > 1e-6 && nh0 > 1e-6)
                    {
                        double lo = p.Min ?? Math.Round(nh0 * 0.3, 2);
                        double hi = Math.Max(lo, p.Max ?? Math.Round(nh0 * 1.5, 2));
                        // Scales by relative height: 6 of an old 10 becomes 12 on a new 20, then
                        // is clamped to 0.3 to 1.5 times the new height when no limits are set.
                        dst[p.Id] = Math.Round(Math.Clamp(oh / oh0 * nh0, lo, hi), 3);
                    }
                }
            }
            else if (pose.TryGetValue(p.Id, out double v) && double.IsFinite(v)
                                                            && (oldRig == null || (before.TryGetValue(p.Id, out var ob) && ob.Joint == p.Joint)))
                dst[p.Id] = ClampPose(p, newRig!, v);
        }
        // An empty result gives null, the same as having no pose.
        return dst.Count == 0 ? null : dst;
    }

    /// <summary>Chế độ sau khi đổi rig: xe → "exist", máy → "demo", còn lại bỏ.</summary>
    public static string? UseAfter(string? use, RigDocument? newRig)
    {
        // A null mode stays null; any other mode becomes "exist" for a vehicle, "demo" for a
        // machine, or null.
        if (use == null) return null;
        return SiteItemRow.VehicleOf(newRig) ? "exist"
            : SiteItemRow.MachineOf(newRig) ? "demo"
            : null;
    }

    /// <summary>Áp toàn bộ việc đổi thư viện của một đối tượng: tư thế chỉ giữ chi tiết trùng, thông số đèn (công suất/quang thông/góc chiếu/độ nghiêng/mẫu đèn) bỏ theo thư viện cũ.</summary>
    public static void Apply(SiteItem it, RigDocument? oldRig, RigDocument? newRig, string? newLib)
    {
        // Stage poses are mapped with the same rigs, so stages follow the new type as well.
        it.Pose = MapPose(it.Pose, oldRig, newRig);
        if (it.Stages != null)
            foreach (var s in it.Stages)
                if (s?.Pose != null) s.Pose = MapPose(s.Pose, oldRig, newRig);
        if (it.Light is { } L)
        {
            L.W = null; L.Lm = null; L.BeamH = null; L.BeamV = null; L.Tilt = null; L.Model = null;
        }
        // Lib is set last, after every pose has been mapped against the old rig.
        it.Lib = newLib;
    }
}

/// <summary>Một lựa chọn trong hộp "Loại" — đối tượng hoặc tuyến đường.</summary>
public sealed record SiteTypeChoice(string? Id, string Name)
{
    public override string ToString() => Name;
}
