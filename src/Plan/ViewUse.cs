using System.Text.Json;

namespace GalvoFen.Plan;

/// <summary>
/// Loại sử dụng của view: view triển khai bản vẽ (nhóm "View triển khai bản vẽ" ở Browser) hay
/// view làm việc. Tập key view triển khai lưu trong kho bản vẽ 2D của dự án, trang
/// <c>beltarixViewUse@</c> dạng <c>{"v":1,"doc":["lv:Tầng 1",...]}</c>.
/// </summary>
internal static class ViewUse
{
    internal const string Rel = "beltarixViewUse@";
    private static HashSet<string>? _doc;

    /// <summary>Mọi view trừ tờ bản vẽ đều xếp loại được.</summary>
    internal static bool CanClassify(PlanViewDef? d) => d != null && !d.IsSheet;

    internal static bool IsDoc(PlanViewDef d) => Doc().Contains(d.Key);

    /// <summary>Đặt view là view triển khai (doc) hay view làm việc; ghi vào kho rồi báo cây dựng lại.</summary>
    internal static void Set(PlanViewDef d, bool doc)
    {
        if (!CanClassify(d)) return;
        var s = new HashSet<string>(Doc(), StringComparer.Ordinal);
        if (!(doc ? s.Add(d.Key) : s.Remove(d.Key))) return;
        _doc = s;
        PlanStore.SetDoc(Rel, s.Count == 0 ? null
            : JsonSerializer.Serialize(new Dictionary<string, object> { ["v"] = 1, ["doc"] = s.OrderBy(k => k, StringComparer.Ordinal).ToList() }));
        PlanViewService.RebuildViews();
    }

    /// <summary>Dự án đổi: đọc lại từ kho ở lần hỏi sau.</summary>
    internal static void Invalidate() => _doc = null;

    private static HashSet<string> Doc()
    {
        if (_doc != null) return _doc;
        var s = new HashSet<string>(StringComparer.Ordinal);
        try
        {
            using var j = JsonDocument.Parse(PlanStore.Doc(Rel) ?? "{}");
            if (j.RootElement.ValueKind == JsonValueKind.Object && j.RootElement.TryGetProperty("doc", out var a) && a.ValueKind == JsonValueKind.Array)
                foreach (var e in a.EnumerateArray())
                    if (e.ValueKind == JsonValueKind.String && e.GetString() is { Length: > 0 } k) s.Add(k);
        }
        catch (JsonException) { }
        return _doc = s;
    }
}
