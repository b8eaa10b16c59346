using System.Linq;

namespace GalvoFen.Anim4D;

/// <summary>Nội suy keyframe cảnh: vị trí, khớp và hiện/ẩn giữa các khóa. Độ nội suy
/// giữa hai khóa lấy theo <see cref="AnimEase"/>.</summary>
public static class AnimEval
{
    /// <summary>Giá trị pose của 1 thiết bị tại thời điểm t (theo từng khóa độc lập).</summary>
    public static AnimPose Evaluate(AnimSceneObject obj, double t)
    {
        // Null keys and keys with NaN or infinite times are dropped, and the rest are sorted, so
        // every later walk can stop at the first key past t.
        var keys = obj.Keys.Where(k => k != null && double.IsFinite(k.T))
                           .OrderBy(k => k.T).ToList();
        var pose = new AnimPose();

        // hiện/ẩn: nhảy-giữ-theo-khóa — lấy show của khóa gần nhất có T <= t (không nội suy)
        bool show = true;
        foreach (var k in keys)
        {
            // The 1e-9 slack lets a key sitting exactly on t still count despite rounding in t.
            if (k.T > t + 1e-9) break;
            if (k.Show.HasValue) show = k.Show.Value;
        }
        // nếu t nằm trước khóa đầu tiên và khóa đó có show — áp lên; còn lại dùng mặc định true
        if (keys.Count > 0 && t < keys[0].T)
        { if (keys[0].Show.HasValue) show = keys[0].Show.Value; }
        pose.Show = show;

        for (int i = 0; i < 4; i++)
        {
            int idx = i;
            // A key whose Move has fewer than 3 entries does not hold this channel at all; a
            // 3-entry Move reads index 3 as 0, so the fourth value eases toward 0 instead of
            // skipping that key.
            pose.Move[i] = Channel(keys, t, k => k.Move == null || k.Move.Length < 3
                ? (double?)null : (idx < k.Move.Length ? k.Move[idx] : (double?)0)) ?? 0;
        }

        // Each joint id is interpolated over only the keys that set it, so a key missing a joint
        // does not pull that joint to 0; a joint no key sets is left out of J.
        foreach (var id in keys.Where(k => k.J != null)
                               .SelectMany(k => k.J!.Keys).Distinct().ToList())
        {
            var v = Channel(keys, t, k => k.J != null && k.J.TryGetValue(id, out var d) && double.IsFinite(d) ? d : (double?)null);
            if (v.HasValue) pose.J[id] = v.Value;
        }
        return pose;
    }

    /// <summary>Nội suy một kênh giữa 2 khóa bao quanh t (kênh "bỏ qua" giá trị null).</summary>
    private static double? Channel(System.Collections.Generic.List<AnimKey> keys, double t,
                                   System.Func<AnimKey, double?> get)
        => Channel(keys, k => k.T, k => k.Ease, t, get);

    /// <summary>Nội suy một kênh giữa 2 khóa bao quanh t — chung cho khóa thiết bị và khóa camera.
    /// Trước khóa đầu / sau khóa cuối thì giữ giá trị của khóa đó.</summary>
    private static double? Channel<TK>(System.Collections.Generic.List<TK> keys, System.Func<TK, double> timeOf,
                                       System.Func<TK, string> easeOf, double t,
                                       System.Func<TK, double?> get) where TK : class
    {
        TK a = default!, b = default!;
        bool ha = false, hb = false;
        double va = 0, vb = 0;
        // This relies on keys being sorted by time: a is the last key at or before t that has a
        // value, and b is the first one after t.
        foreach (var k in keys)
        {
            var v = get(k);
            if (v == null) continue;
            if (timeOf(k) <= t) { a = k; va = v.Value; ha = true; }
            else { b = k; vb = v.Value; hb = true; break; }
        }
        if (!ha && !hb) return null;
        // Before the first valued key the value is held at that key's value, and after the last
        // one at the last key's value.
        if (!ha) return vb;
        if (!hb) return va;
        var span = timeOf(b) - timeOf(a);
        // When two keys share the same time, b's value is used, so the jump happens exactly at
        // that time.
        if (span <= 0) return vb;
        double u = (t - timeOf(a)) / span;
        // The ease comes from the later key, so it shapes the segment that leads into that key.
        double e = AnimEase.Apply(easeOf(b), u);
        return va + (vb - va) * e;
    }

    /// <summary>Khóa đúng tại t (±10ms), null nếu không có.</summary>
    public static AnimKey? KeyAt(AnimSceneObject obj, double t)
        => obj.Keys.FirstOrDefault(k => System.Math.Abs(k.T - t) < 0.01);

    /// <summary>Pose camera nội suy từ các khóa camera. Trả (eye, target, fov?); null khi không có khóa.</summary>
    public static (double[] eye, double[] target, double? fov)? Camera(AnimSceneDoc doc, double t)
    {
        var cam = doc?.Camera;
        if (cam == null) return null;
        var keys = cam.Keys.Where(k => k != null && double.IsFinite(k.T)
                                       && k.P != null && k.P.Length >= 3
                                       && k.Tgt != null && k.Tgt.Length >= 3)
                           .OrderBy(k => k.T).ToList();

        double[] Vec(System.Func<AnimCamKey, double[]> get)
        {
            var o = new double[3];
            for (int i = 0; i < 3; i++)
            {
                int idx = i;
                // Vec is only called after the empty check below, so every key here has P and Tgt
                // with at least 3 entries.
                o[i] = Channel(keys, k => k.T, k => k.Ease, t, k => get(k)[idx]) ?? 0;
            }
            return o;
        }

        if (keys.Count == 0) return null;
        var eye = Vec(k => k.P);
        var tgt = Vec(k => k.Tgt);
        // fov: khóa thiếu trường → bỏ qua (Channel trả null → giữ giá trị khóa kề)
        var fov = Channel(keys, k => k.T, k => k.Ease, t, k => (k.Fov is double f && double.IsFinite(f)) ? f : (double?)null);
        return (eye, tgt, fov);
    }
}
