using System.Linq;

namespace GalvoFen.Services.Estimates;

/// <summary>
/// Tra bảng có nội suy theo ngưỡng — dùng cho các hệ số phụ thuộc độ lớn đại lượng
/// (cửa, lan can, ống, lỗ, đá lát, mái dốc, trần, dán giấy, ván sàn, tường bao...).
/// Hỗ trợ 3 chế độ nội suy:
///   • Linear    — nội suy tuyến tính giữa 2 mốc gần nhất
///   • StepDown  — lấy giá trị của mốc CAO hơn
///   • StepUp    — lấy giá trị của mốc THẤP hơn
/// </summary>
public class BracketLookup
{
    /// <summary>
    /// Thresholds and rates are parallel arrays sorted ascending by threshold, so BinarySearch and
    /// the neighbour indexes are valid; both always hold at least one entry.
    /// </summary>
    private readonly double[] _thresholds;
    private readonly double[] _rates;
    private readonly InterpolationMode _mode;

    /// <summary>Tên bảng — để log / debug / đếm số lần dùng.</summary>
    public string TableName { get; }

    /// <summary>Số lần Lookup đã được gọi kể từ khi construct hoặc ClearCache.</summary>
    public int LookupCount { get; private set; }
    /// <summary>Số lần hit cache.</summary>
    public int CacheHitCount { get; private set; }

    /// <summary>
    /// Returns 0 rather than NaN before the first lookup or right after ClearCache.
    /// </summary>
    public double CacheHitRate => LookupCount > 0 ? (double)CacheHitCount / LookupCount : 0;

    // Cache: key = value (trước nội suy), value = hệ số đã tính.
    private readonly System.Collections.Generic.Dictionary<double, double> _cache = new();

    /// <summary>
    /// Tên văn bản gốc đã quét để lấy bảng tra (vd "Hệ số mềm hóa cát cho vữa trộn máy tại chân công trình (V=50 m³)").
    /// </summary>
    public string SourceDocument { get; set; } = "";

    public BracketLookup(
        string tableName,
        System.Collections.Generic.IEnumerable<(double threshold, double rate)> entries,
        InterpolationMode mode = InterpolationMode.Linear)
    {
        TableName = tableName ?? "";
        _mode = mode;
        // Input order does not matter; duplicate thresholds stay, and which one BinarySearch
        // returns is unspecified.
        var sorted = entries.OrderBy(e => e.threshold).ToArray();
        if (sorted.Length == 0)
            throw new System.ArgumentException("Bảng tra phải có ít nhất 1 mốc.");
        _thresholds = sorted.Select(e => e.threshold).ToArray();
        _rates = sorted.Select(e => e.rate).ToArray();
    }

    /// <summary>
    /// Trả về hệ số tương ứng với giá trị đầu vào (đã nội suy nếu cần). Kết quả cache theo input.
    /// </summary>
    public double Lookup(double value)
    {
        LookupCount++;
        // Cache key is the exact double, so 2.0 and 2.0000001 are separate entries; every call,
        // hit or miss, counts toward LookupCount.
        if (_cache.TryGetValue(value, out var cached)) { CacheHitCount++; return cached; }
        var rate = ComputeRate(value);
        _cache[value] = rate;
        return rate;
    }

    private double ComputeRate(double value)
    {
        // Dưới mốc thấp nhất → trả mốc thấp nhất (mọi mode).
        if (value <= _thresholds[0]) return _rates[0];
        // Trên mốc cao nhất → trả mốc cao nhất (mọi mode).
        if (value >= _thresholds[^1]) return _rates[^1];
        // Exact match
        int idx = System.Array.BinarySearch(_thresholds, value);
        if (idx >= 0) return _rates[idx];
        // Both ends were clamped above, so ~idx is at least 1 and at most Length-1, and i and ip1
        // are always in range.
        int ip1 = ~idx; // index của mốc TIẾP THEO (cao hơn)
        int i = ip1 - 1; // index của mốc HIỆN TẠI (thấp hơn)
        double x1 = _thresholds[i], y1 = _rates[i];
        double x2 = _thresholds[ip1], y2 = _rates[ip1];
        return _mode switch
        {
            InterpolationMode.Linear => InterpolateLinear(value, x1, y1, x2, y2),
            InterpolationMode.StepDown => y2, // mốc cao hơn
            InterpolationMode.StepUp => y1, // mốc thấp hơn
            _ => throw new System.ArgumentOutOfRangeException()
        };
    }

    /// <summary>
    /// Example: x=15 between (10, 1.0) and (20, 1.2) gives 1.0 + 5*0.2/10 = 1.1. x2 equals x1 only
    /// for duplicate thresholds, which the exact-match check catches first.
    /// </summary>
    private static double InterpolateLinear(double x, double x1, double y1, double x2, double y2)
        => y1 + (x - x1) * (y2 - y1) / (x2 - x1);

    /// <summary>Xoá cache — gọi giữa các batch lớn để giải phóng bộ nhớ.</summary>
    public void ClearCache() { _cache.Clear(); LookupCount = 0; CacheHitCount = 0; }

    public int CacheSize => _cache.Count;

    public override string ToString() => $"{TableName} ({_thresholds.Length} entries, {_cache.Count} cached, {CacheHitRate:P0} hit rate)";
}
