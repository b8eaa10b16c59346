using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GalvoFen.Find;
using GalvoFen.Models;
using GalvoFen.Services;

namespace GalvoFen.Anim4D;

/// <summary>
/// "Độ cao" của một tầng (Pset GalvoFen_Spatial.Elevation) — đọc thẳng từ lớp dữ liệu IFC của
/// app (FindEngine/PsetsDataService), KHÔNG qua JS/mô hình 3D.
///
/// Danh sách tầng được gộp theo TÊN tầng từ mọi mô hình đã nạp (GetLevelMap), lấy mẫu cấu kiện
/// trong từng nhóm và đọc tên tầng + cao độ từ Pset của chúng.
/// </summary>
public static class AnimLevelService
{
    public const string SpatialPset = "GalvoFen_Spatial";
    private const int SamplePerGroup = 40;
    private const int SamplePerTask = 600;

    public static readonly CultureInfo Vn = CultureInfo.GetCultureInfo("vi-VN");

    private static string? _key;
    private static DateTime _at;
    private static List<AnimLevel> _levels = new();
    private static readonly Dictionary<string, (string Key, string? Level)> _taskLevel = new();

    /// <summary>Hiện +/-; số không luôn +0.00.</summary>
    public static string FormatElevation(double m) =>
        (m >= 0 ? "+" : "-") + Math.Abs(m).ToString("N2", Vn) + " m";

    public static void Invalidate()
    {
        _key = null;
        _taskLevel.Clear();
    }

    private static string DataKey()
    {
        // Any failure to wire the engine is ignored so a key can still be built from whatever
        // models are loaded.
        try { FindEngine.EnsureWired(); } catch { }
        var models = PsetsDataService.Instance.GetLoadedModels();
        // The key joins the data version with the loaded model ids in order, e.g. "7|a,b", so
        // loading, unloading or reordering models forces a rescan.
        return FindEngine.DataVersion.ToString(CultureInfo.InvariantCulture) + "|" +
               string.Join(",", models.Select(m => m.ModelId));
    }

    /// <summary>
    /// Danh sách tầng của cả model, theo thứ tự tăng dần cao độ.
    /// Không cache cờ "đã thử" để khi mô hình chưa nạp xong không bị kẹt là "không có tầng" —
    /// chỉ tái dùng kết quả khi KHÔNG rỗng (kết quả rỗng được đọc lại sau 2 s nên mô hình vừa
    /// nạp xong là thấy tầng ngay, không phải restart app).
    /// </summary>
    public static IReadOnlyList<AnimLevel> GetLevels()
    {
        var key = DataKey();
        // A non-empty list is reused for as long as the data key stays the same; an empty list is
        // reused only within 2 s of the last scan, so a model that finishes loading shows up on
        // the next call after that.
        if (key == _key && (_levels.Count > 0 || (DateTime.UtcNow - _at).TotalSeconds < 2)) return _levels;
        // Task levels cached under an old key cannot be trusted once the loaded models or the data
        // version change.
        if (key != _key) _taskLevel.Clear();
        _key = key;
        _at = DateTime.UtcNow;
        // A failed scan yields an empty list, which the 2 s retry rule above then rescans.
        try { _levels = Scan(); }
        catch (Exception) { _levels = new List<AnimLevel>(); }
        return _levels;
    }

    /// <summary>Cao độ của tầng theo tên. Luôn theo cây không gian của model (đơn giản, không tầng ảo).</summary>
    public static double? ElevationOf(string? name)
    {
        var l = Find(name);
        return l == null ? null : l.Elevation;
    }

    public static AnimLevel? Find(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        var n = name.Trim();
        var all = GetLevels();
        // An exact match wins over a case-insensitive one, so "L1" and "l1" stay distinct when
        // both exist.
        return all.FirstOrDefault(l => l.Name == n) ??
               all.FirstOrDefault(l => string.Equals(l.Name, n, StringComparison.OrdinalIgnoreCase));
    }

    // ------------------------------------------------------------------

    /// <summary>Tên tầng + cao độ (thô) của một cấu kiện, theo Pset GalvoFen_Spatial.</summary>
    private static (string Name, double? Elevation)? SpatialOf(PsetsDataService svc, int globalLocalId)
    {
        var pset = svc.GetPsets(svc.LocalToExpr(globalLocalId));
        if (!pset.TryGetValue(SpatialPset, out var d) || !d.TryGetValue("Storey", out var s)) return null;
        s = (s ?? "").Trim();
        if (s.Length == 0) return null;
        // Elevation is parsed with the invariant culture; an unparsable, NaN or infinite value
        // becomes null while the storey name is still kept.
        double? elev = d.TryGetValue("Elevation", out var e) && double.TryParse(e, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && double.IsFinite(v) ? v : null;
        return (s, elev);
    }

    private static List<AnimLevel> Scan()
    {
        var svc = PsetsDataService.Instance;
        var merged = new Dictionary<string, double?>(StringComparer.Ordinal);
        var order = new List<string>();

        foreach (var m in svc.GetLoadedModels())
        {
            // Lấy tên tầng đọc được đầu tiên; cao độ rỗng được thay bằng cao độ đọc được sau đó.
            var perModel = new Dictionary<string, double?>(StringComparer.Ordinal);
            foreach (var (_, sp) in svc.GetLevelMap(m.ModelId))
            {
                foreach (var (_, ids) in sp)
                {
                    int taken = 0;
                    foreach (var gid in ids)
                    {
                        // Only the first SamplePerGroup ids of each group are read, to bound the
                        // cost on large models.
                        if (taken++ >= SamplePerGroup) break;
                        var s = SpatialOf(svc, gid);
                        if (s is not { } spt) continue;
                        // A name is stored on first sight, and a null elevation is replaced by the
                        // first non-null one read later in the same model.
                        if (!perModel.TryGetValue(spt.Name, out var prev) || (prev == null && spt.Elevation is { } v))
                            perModel[spt.Name] = spt.Elevation;
                    }
                }
            }
            // The unit factor is worked out per model, so one model in mm and another in m can
            // still be merged.
            var unit = UnitScale(perModel.Values.Where(v => v is not null).Select(v => v!.Value));
            foreach (var (name, elev) in perModel)
            {
                // Across models the first model that names a level fixes its elevation; a later
                // model only fills it in if it is still null.
                if (!merged.TryGetValue(name, out var prev) || prev == null)
                {
                    if (!merged.ContainsKey(name)) order.Add(name);
                    // Rounding to 4 decimals, e.g. 3500 mm times 0.001 gives 3.5.
                    merged[name] = elev == null ? null : Math.Round(elev.Value * unit, 4);
                }
            }
        }

        // Levels with an elevation come first in ascending order, levels without one go last, and
        // ties are broken by name.
        return order
            .Select(n => new AnimLevel { Name = n, Elevation = merged[n] })
            .OrderBy(l => l.Elevation == null ? 1 : 0).ThenBy(l => l.Elevation ?? 0)
            .ThenBy(l => l.Name, StringComparer.CurrentCulture)
            .ToList();
    }

    /// <summary>
    /// Nhận diện đơn vị của Pset.Elevation: nếu khoảng cách trung vị giữa hai cao độ liền kề từ 100
    /// trở lên, hoặc giá trị tuyệt đối lớn nhất từ 2 000 trở lên, thì đó là mm. Một hệ số cho mọi
    /// tầng của mô hình. Trả 1 (không đổi) hoặc 0.001 (mm -> m).
    /// </summary>
    public static double UnitScale(IEnumerable<double> rawElevations)
    {
        var raw = rawElevations.Where(double.IsFinite).Distinct().OrderBy(x => x).ToList();
        if (raw.Count == 0) return 1;
        var gaps = new List<double>();
        // Gaps under 1e-6 are dropped so near-duplicate values do not pull the median to zero.
        for (int i = 1; i < raw.Count; i++) if (raw[i] - raw[i - 1] > 1e-6) gaps.Add(raw[i] - raw[i - 1]);
        gaps.Sort();
        // Upper median: for gaps 3000, 3200, 3500 the median is 3200, which counts as mm.
        var med = gaps.Count > 0 ? gaps[gaps.Count / 2] : 0;
        var maxAbs = raw.Max(Math.Abs);
        // Example: elevations 0, 3.2, 6.4 give a median gap of 3.2 and a max of 6.4, so the factor
        // stays 1; a single level at 2500 gives no gaps but a max of 2500, so the factor is 0.001.
        return med >= 100 || maxAbs >= 2000 ? 0.001 : 1;
    }

    /// <summary>
    /// Tầng của một công tác: TẦNG MÀ ĐA SỐ cấu kiện của nó thuộc về. Hoà số: tầng thấp hơn.
    /// Cache theo tập LinkedIfcIds, không theo tiến độ — kéo công tác sang tầng khác thì tính lại.
    /// </summary>
    public static string? LevelOfTask(GanttTask? task)
    {
        if (task == null || task.LinkedIfcIds == null || task.LinkedIfcIds.Count == 0) return null;
        GetLevels(); // nạp tầng nếu cần — cache dưới chỉ hợp lệ khi cây không gian ĐÃ nạp.
        // A task with no Id is keyed by its hash code.
        var taskKey = string.IsNullOrEmpty(task.Id) ? "#" + task.GetHashCode().ToString(CultureInfo.InvariantCulture) : task.Id;
        // The fingerprint uses only the count and the first and last ids plus the data key, so a
        // change in the middle of the id list with the same ends reuses the cached level.
        var ck = task.LinkedIfcIds.Count.ToString(CultureInfo.InvariantCulture) + ":" +
                 task.LinkedIfcIds[0] + ":" + task.LinkedIfcIds[task.LinkedIfcIds.Count - 1] + "|" + _key;
        if (_taskLevel.TryGetValue(taskKey, out var c) && c.Key == ck) return c.Level;
        var svc = PsetsDataService.Instance;
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        // Every step-th id is sampled; for 1800 ids the step is 3, so about 600 are read.
        int step = Math.Max(1, task.LinkedIfcIds.Count / SamplePerTask);
        for (int i = 0; i < task.LinkedIfcIds.Count; i += step)
        {
            // Ids that are not integers are skipped and do not count toward any level.
            if (!int.TryParse(task.LinkedIfcIds[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out var g))
                continue;
            if (SpatialOf(svc, g) is not { } sp) continue;
            counts[sp.Name] = counts.TryGetValue(sp.Name, out var n) ? n + 1 : 1;
        }
        string? pick = null;
        if (counts.Count > 0)
            pick = counts.OrderByDescending(kv => kv.Value)
                         .ThenBy(kv => ElevationOf(kv.Key) ?? double.MaxValue)
                         .First().Key;
        // A null result is cached too, so a task with no resolvable level is not rescanned until
        // its ids or the data key change.
        _taskLevel[taskKey] = (ck, pick);
        return pick;
    }

    /// <summary>
    /// Tính \u0394Z cho MỘT công tác: cao độ tầng neo trừ cao độ tầng dựng cảnh. Chỉ áp khi
    /// anchorType = 1; tầng neo rỗng thì lấy tầng của công tác.
    /// </summary>
    public static AnimLevelResolution Resolve(int anchorType, string? anchorLevel, string? baseLevel,
                                              GanttTask? task)
    {
        // When anchorType is not 1 the result is inactive and Dz keeps its default.
        var r = new AnimLevelResolution { Active = anchorType == 1 };
        if (!r.Active) return r;

        r.BaseLevel = string.IsNullOrWhiteSpace(baseLevel) ? null : baseLevel.Trim();
        if (r.BaseLevel == null)
        {
            r.Problem = "cảnh chưa chọn \"Tầng dựng cảnh\" (cửa sổ Soạn cảnh, dưới ô Thời lượng)";
            return r;
        }

        r.FromTask = string.IsNullOrWhiteSpace(anchorLevel);
        r.AnchorLevel = r.FromTask ? LevelOfTask(task) : anchorLevel!.Trim();
        if (r.AnchorLevel == null)
        {
            // Anchor resolution can fail for the stated reasons only when the anchor came from the
            // task.
            r.Problem = task == null || task.LinkedIfcIds == null || task.LinkedIfcIds.Count == 0
                ? "công tác chưa gắn cấu kiện 3D (Attach) nên chưa biết tầng, chọn tầng neo cụ thể"
                : "cấu kiện của công tác không có tên tầng IFC, chọn tầng neo cụ thể";
            return r;
        }

        // Báo đúng nguyên nhân: chưa nạp mô hình khác với nạp không có tầng.
        if (GetLevels().Count == 0)
        {
            r.Problem = "chưa đọc được tầng của mô hình (mở mô hình ở tab 3D View, nếu vẫn chưa được thì mở lại file IFC)";
            return r;
        }

        r.BaseElevation = ElevationOf(r.BaseLevel);
        r.AnchorElevation = ElevationOf(r.AnchorLevel);
        if (r.BaseElevation == null)
        {
            r.Problem = $"không thấy cao độ của tầng dựng cảnh \"{r.BaseLevel}\" trong mô hình";
            return r;
        }
        if (r.AnchorElevation == null)
        {
            r.Problem = $"không thấy cao độ của tầng neo \"{r.AnchorLevel}\" trong mô hình";
            return r;
        }

        // Example: anchor at +6.40 and base at +3.20 give Dz = 3.2; a negative value moves the
        // scene down.
        r.Dz = Math.Round(r.AnchorElevation.Value - r.BaseElevation.Value, 4);
        return r;
    }
}
