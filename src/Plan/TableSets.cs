using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using GalvoFen.Anim4D;

namespace GalvoFen.Plan;

/// <summary>Các bộ Bảng biểu (Mặt bằng thi công, Hệ chống, Đào đất) đang bật. Bộ bật
/// thủ công lưu ở SQL <c>beltarixTblSets@</c> dạng <c>{"v":1,"on":["site",...]}</c>; một bộ
/// cũng được coi là bật khi suy ra từ sheet đã lắp hoặc từ bảng do người dùng tạo
/// hay soạn lại.</summary>
internal static class TableSets
{
    internal const string Rel = "beltarixTblSets@";
    internal const string Site = "site";
    internal const string Shore = "shore";
    internal const string Dig = "dig";
    internal static readonly string[] All = { Site, Shore, Dig };
    internal static string Title(string id) => id switch
    {
        Shore => "Hệ chống Shoring Kingpost",
        Dig => "Biện pháp đào đất",
        _ => "Mặt bằng thi công",
    };

    // Bộ người dùng bật thủ công (lưu trong SQL).
    private static readonly HashSet<string> _on = new(StringComparer.Ordinal);
    // Bộ suy ra từ sheet đã lắp + bảng/khối do người dùng tạo hoặc soạn lại.
    private static HashSet<string> _derived = new(StringComparer.Ordinal);
    /// <summary>
    /// _sig starts as a control character so the first Sync always parses; _effSig starts empty,
    /// matching an empty effective set.
    /// </summary>
    private static string _sig = "\u0001", _effSig = "";

    /// <summary>
    /// A set is on when it was enabled by hand or is implied by sheets or edits.
    /// </summary>
    internal static bool IsOn(string id) => _on.Contains(id) || _derived.Contains(id);
    internal static bool IsDerived(string id) => _derived.Contains(id);
    /// <summary>Chỉ cho xoá khi bộ đã bật thủ công và không bị suy ra.</summary>
    internal static bool CanRemove(string id) => _on.Contains(id) && !_derived.Contains(id);
    /// <summary>Bảng hiện khi có bảng và bộ tương ứng đang bật.</summary>
    internal static bool Shows(string id, SiteTableInfo? t) => t != null && IsOn(id);
    internal static bool AnyOn() => All.Any(IsOn);

    /// <summary>Đọc lại tập bật từ SQL khi đổi, tính lại tập suy ra; chỉ phát
    /// <see cref="Changed"/> khi tập bộ hiệu lực đổi.</summary>
    internal static void Sync()
    {
        try
        {
            var json = PlanStore.Doc(Rel) ?? "";
            if (json != _sig)
            {
                _sig = json;
                _on.Clear();
                foreach (var id in ParseOn(json)) _on.Add(id);
            }
            // Tập suy ra luôn được tính lại.
            _derived = ComputeDerived();
            // Joining in All order gives a stable key, e.g. "site,dig", so Changed fires only on a
            // real difference.
            var eff = string.Join(",", All.Where(IsOn));
            if (eff == _effSig) return;
            _effSig = eff;
            Changed?.Invoke();
        }
        catch (Exception) { }
    }
    /// <summary>Buộc đọc lại SQL và phát lại tập bộ hiệu lực.</summary>
    internal static void Invalidate()
    {
        try
        {
            var app = System.Windows.Application.Current;
            if (app == null) return;
            if (!app.Dispatcher.CheckAccess()) { app.Dispatcher.BeginInvoke(new Action(Invalidate)); return; }
            // Resetting both signatures forces a reparse and one Changed even when nothing
            // differs.
            _sig = _effSig = "\u0001";
            Sync();
        }
        catch (Exception) { }
    }
    /// <summary>Bật bộ; trả false nếu id lạ hoặc đã bật. Lưu rồi phát Changed.</summary>
    internal static bool Create(string id)
    {
        if (!All.Contains(id) || _on.Contains(id)) return false;
        _on.Add(id);
        Save();
        _derived = ComputeDerived();
        // The signature is updated before raising Changed so a later Sync with the same result
        // stays silent.
        _effSig = string.Join(",", All.Where(IsOn));
        Changed?.Invoke();
        return true;
    }
    /// <summary>Tắt bộ đã bật thủ công (bộ suy ra không tắt được).</summary>
    internal static bool Remove(string id)
    {
        // Derived sets cannot be removed, because they would stay on anyway.
        if (!CanRemove(id)) return false;
        _on.Remove(id);
        Save();
        _effSig = string.Join(",", All.Where(IsOn));
        Changed?.Invoke();
        return true;
    }
    /// <summary>Phát khi tập bộ hiệu lực đổi.</summary>
    internal static event Action? Changed;
    // Ghi tập bật; rỗng → ghi null.
    private static void Save()
    {
        var ids = All.Where(_on.Contains).ToList();
        var json = ids.Count == 0 ? null
            : JsonSerializer.Serialize(new Dictionary<string, object> { ["v"] = 1, ["on"] = ids });
        // Recording what was written keeps the next Sync from reparsing this same text; null is
        // stored as "".
        _sig = json ?? "";
        PlanStore.SetDoc(Rel, json);
    }
    private static List<string> ParseOn(string json)
    {
        var l = new List<string>();
        if (string.IsNullOrWhiteSpace(json)) return l;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return l;
            if (doc.RootElement.TryGetProperty("on", out var arr)
                && arr.ValueKind == JsonValueKind.Array)
                foreach (var e in arr.EnumerateArray())
                    if (e.ValueKind == JsonValueKind.String
                        && e.GetString() is { } id && All.Contains(id)) l.Add(id);
        }
        catch (Exception) { }
        return l;
    }
    private static HashSet<string> ComputeDerived()
    {
        var s = new HashSet<string>(StringComparer.Ordinal);
        foreach (var d in PlanViewService.Sheets)
        {
            var st = d.SiteType;
            if (string.IsNullOrEmpty(st)) continue;
            // Shoring is checked before digging, so a type both catalogs know counts only as
            // Shore.
            if (ShoreSheetCatalog.Has(st)) s.Add(Shore);
            else if (DigSheetCatalog.Has(st)) s.Add(Dig);
            else s.Add(Site);
        }
        // Bảng/khối do người dùng tạo hoặc soạn lại cũng bật bộ tương ứng.
        if (SiteSchedUser.Tables.Any(t => t.IsUser || t.IsEdited)) s.Add(Site);
        if (SiteSchedUser.ShoreTables.Any(t => t.IsEdited)) s.Add(Shore);
        if (SiteSchedUser.DigTables.Any(t => t.IsEdited)) s.Add(Dig);
        return s;
    }
}
