using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using GalvoFen.Anim4D;

namespace GalvoFen.Plan;

/// <summary>Bảng biểu tự tạo hoặc soạn lại của dự án (SQL <c>beltarixSched@</c>), gộp với
/// catalog bảng gốc.</summary>
internal static class SiteSchedUser
{
    /// <summary>Một định nghĩa bảng: tự tạo (<see cref="Def.Base"/> trỏ id bảng gốc) hoặc
    /// bản soạn lại của bảng gốc (<see cref="Def.Ov"/>).</summary>
    private sealed record Def(string Id, bool Ov, bool Legend,
    string Name, string Title, string Base);

    /// <summary>Đọc lại SQL và cập nhật các danh sách bảng hiển thị.</summary>
    internal static void Refresh()
    {
        try
        {
            var app = System.Windows.Application.Current;
            if (app == null) return;
            // Callers may be on any thread; the work is re-posted to the UI thread because the
            // observable collections feed bound views.
            if (!app.Dispatcher.CheckAccess()) { app.Dispatcher.BeginInvoke(new Action(Refresh)); return; }
            var json = PlanStore.Doc(Rel) ?? "";
            // The raw stored text is the change signature; the initial control-character value
            // never equals stored text, so the first call always builds.
            if (json == _sig) return;          // không đổi → bỏ qua
            _sig = json;
            var defs = Parse(json);
            // Custom tables are appended only here and in Legends; Find never looks at DigTables.
            Apply(Tables, Build(SiteSheetCatalog.Tables, defs, legend: false, user: true));
            Apply(Legends, Build(SiteSheetCatalog.Legends, defs, legend: true, user: true));
            // Bảng gốc Hệ chống/Đào đất: chỉ áp bản soạn lại, không thêm bảng tự tạo.
            Apply(ShoreTables, Build(ShoreSheetCatalog.Tables, defs, legend: false, user: false));
            Apply(DigTables, Build(DigSheetCatalog.Tables, defs, legend: false, user: false));
        }
        catch (Exception) { }
    }
    private static List<Def> Parse(string json)
    {
        var list = new List<Def>();
        if (string.IsNullOrWhiteSpace(json)) return list;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("list", out var arr)
                || arr.ValueKind != JsonValueKind.Array) return list;
            foreach (var e in arr.EnumerateArray())
            {
                if (e.ValueKind != JsonValueKind.Object) continue;
                var id = Str(e, "id");
                // Entries without an id are dropped, since the id is the key for matching a
                // built-in or naming a custom table.
                if (id.Length == 0) continue;
                // Only a literal JSON true marks an edited built-in; a string "true" or 1 counts
                // as a custom table.
                var ov = e.TryGetProperty("ov", out var o) && o.ValueKind == JsonValueKind.True;
                list.Add(new Def(id, ov, Str(e, "type") == "legend",
                    Str(e, "name"), Str(e, "title"), Str(e, "base")));
            }
        }
        catch (Exception) { }
        return list;
    }
    /// <summary>
    /// Numbers are kept as raw text, so an id stored as 12 matches the string "12"; other kinds
    /// become empty.
    /// </summary>
    private static string Str(JsonElement e, string k) =>
        e.TryGetProperty(k, out var v) ? v.ValueKind == JsonValueKind.String
            ? (v.GetString() ?? "").Trim()
            : v.ValueKind == JsonValueKind.Number ? v.GetRawText() : "" : "";
    // Tạo danh sách hiển thị: bảng gốc đã soạn lại được thay (giữ thứ tự catalog);
    // bảng tự tạo (user) thêm vào cuối; phần còn lại giữ bảng gốc.
    private static List<SiteTableInfo> Build(
        IReadOnlyList<SiteTableInfo> builtins, List<Def> defs, bool legend, bool user = true)
    {
        var list = new List<SiteTableInfo>();
        foreach (var b in builtins)
        {
            // When several edited entries share an id, the first one in stored order wins.
            var d = defs.FirstOrDefault(d => d.Ov && d.Id == b.Id);
            if (d == null) { list.Add(b); continue; }
            // An empty stored title falls back to the built-in title; name, hint and legend flag
            // always come from the built-in.
            var title = d.Title.Length > 0 ? d.Title : b.Title;
            list.Add(new SiteTableInfo
            {
                Id = b.Id, Name = b.Name, IsLegend = b.IsLegend, IsEdited = true, Title = title,
                Hint = b.Hint
            });
        }
        // The "u:" prefix on these ids keeps a custom table from colliding with a built-in id.
        foreach (var d in defs.Where(d => user && !d.Ov && d.Legend == legend))
        {
            // The base name falls back to the catalog's TableName when the base id is not among
            // the built-in tables.
            var baseName = legend ? "" : (SiteSheetCatalog.Tables.FirstOrDefault(t => t.Id == d.Base)?.Name ?? SiteSheetCatalog.TableName(d.Base));
            list.Add(new SiteTableInfo
            {
                Id = "u:" + d.Id, Name = d.Name.Length > 0 ? d.Name : (legend ? "Chú thích" : "Bảng thống kê"),
                Title = d.Title.Length > 0 ? d.Title : (legend ? "CHÚ THÍCH" : (SiteSheetCatalog.Tables.FirstOrDefault(t => t.Id == d.Base)?.Title ?? "BẢNG THỐNG KÊ")),
                Hint = legend ? "Chú thích tự tạo của dự án (dòng ký hiệu tự vẽ, khối tự động theo khung nhìn)."
                               : $"Bảng tự tạo của dự án theo bảng gốc: {baseName} (chọn nhóm, cột, tuỳ chọn riêng).",
                IsLegend = legend, IsUser = true,
            });
        }
        return list;
    }
    // Cập nhật tại chỗ vào collection hiện có thay vì thay cả danh sách.
    private static void Apply(ObservableCollection<SiteTableInfo> col, List<SiteTableInfo> list)
    {
        // So khớp toàn bộ chữ ký nội dung (id+tên+tiêu đề+cờ+hint): chỉ cần tên/tiêu đề/hint đổi
        // mà số lượng giữ nguyên cũng phải cập nhật.
        string Sig(SiteTableInfo t) => t.Id + "\u0001" + t.Name + "\u0001" + t.Title + "\u0001"
            + t.IsEdited + "\u0001" + t.IsUser + "\u0001" + t.Hint;
        // Identical content leaves the collection untouched so bound views don't re-render or lose
        // selection.
        if (col.Count == list.Count && col.Select(Sig).SequenceEqual(list.Select(Sig))) return;
        for (int i = 0; i < list.Count; i++)
            if (i >= col.Count || Sig(col[i]) != Sig(list[i])) { if (i < col.Count) col[i] = list[i]; else col.Add(list[i]); }
        while (col.Count > list.Count) col.RemoveAt(col.Count - 1);
    }

    internal static SiteTableInfo? Find(string kind) =>
        Tables.FirstOrDefault(t => t.Id == kind) ??
        Legends.FirstOrDefault(t => t.Id == kind) ??
        ShoreTables.FirstOrDefault(t => t.Id == kind);

    public static ObservableCollection<SiteTableInfo> Tables { get; } =
        new(SiteSheetCatalog.Tables);
    public static ObservableCollection<SiteTableInfo> Legends { get; } =
        new(SiteSheetCatalog.Legends);
    public static ObservableCollection<SiteTableInfo> ShoreTables { get; } =
        new(ShoreSheetCatalog.Tables);
    public static ObservableCollection<SiteTableInfo> DigTables { get; } =
        new(DigSheetCatalog.Tables);
    internal const string Rel = "beltarixSched@";
    private static string _sig = "\u0001";
}
