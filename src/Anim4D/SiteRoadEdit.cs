/*
 * Turns road edit messages from the WebView into changes on a SiteLayoutDoc, and holds each road's
 * base quantities. SiteRoadBase gets its numbers either from a message's "roads" array through
 * Parse, or from the road's drawn geometry through Estimate, which sets Estimated.
 * SiteRoadEdit.Apply reads the "op" string: "delete" removes roads by id, "set" replaces a road's
 * centreline points and closed flag, and "copy" adds renamed copies whose names come from
 * CopyName. Apply edits the doc's road list in place and returns how many roads it changed,
 * together with a status text and the id to focus.
 */
using System.Globalization;
using System.Text.Json;

namespace GalvoFen.Anim4D;

/// <summary>Số dưới của một đường: do WebView tính lại, hoặc ước tính từ hình học tim.</summary>
public sealed class SiteRoadBase
{
    public string Id { get; init; } = "";
    public double Len { get; init; }
    /// <summary>Mặt đường, trừ rãnh (m²).</summary>
    public double Area { get; init; }
    /// <summary>Ô mở rộng ở nút, phần bêtông (m²).</summary>
    public double JArea { get; init; }
    /// <summary>Phần vuốt nối rãnh vào đường (m).</summary>
    public double Flare { get; init; }
    /// <summary>Vỉa hè + sân, 2 bên (m²).</summary>
    public double Walk { get; init; }
    /// <summary>Mép đường, đo mép ngoài của rãnh (m).</summary>
    public double Edge { get; init; }
    public int Ends { get; init; }
    public int Nodes { get; init; }
    /// <summary>Số ước tính từ hình học tim, chưa có số WebView.</summary>
    public bool Estimated { get; init; }
    public double MedLen { get; init; }
    public double MedArea { get; init; }
    public int MedNoses { get; init; }
    public int MedPosts { get; init; }
    public int MedUnits { get; init; }
    public double MedCurb { get; init; }
    public int MedTrees { get; init; }
    public int MedLamps { get; init; }

    /// <summary>Ước tính nhanh một đường khi WebView chưa kịp gửi số dưới tính lại. Không kể nút giao và phần vuốt nối.</summary>
    public static SiteRoadBase Estimate(SiteRoad r)
    {
        double len = r.DrawnLen;
        double mw = r.MedWEff;
        // A median runs the whole length on a closed road but is 1 m shorter on an open one, and
        // never goes below 0; for example len 10 open gives medLen 9.
        double medLen = r.HasMedian ? Math.Max(0, len - (r.Closed ? 0 : 1)) : 0;
        return new SiteRoadBase
        {
            Id = r.Id, Len = len,
            Area = Math.Round(len * (r.W + mw) - (r.MedianEff == "planter" ? medLen * mw : 0), 3),
            Walk = Math.Round(len * (r.WalkL + r.WalkR), 3),
            Edge = Math.Round(2 * len + (r.Closed ? 0 : 2 * (r.W + mw)), 3),
            Ends = r.Closed ? 0 : 2, Estimated = true,
            MedLen = Math.Round(medLen, 3), MedArea = Math.Round(medLen * mw, 3),
            MedNoses = (r.HasMedian && !r.Closed) ? 2 : 0,
            MedPosts = r.MedianEff == "wbeam" ? (int)Math.Floor(medLen / 2) + 1 : 0,
            MedUnits = r.MedianEff == "barrier" ? (int)Math.Ceiling(medLen / 1.5) : 0,
            MedCurb = r.MedianEff == "planter" ? Math.Round(2 * medLen, 3) : 0,
        };
    }
    public static Dictionary<string, SiteRoadBase> Parse(JsonElement msg)
    {
        // Gives 0 when a field is missing, is not a number, or is not finite, so a bad field never
        // stops the parse.
        double N(JsonElement l, string m) =>
            l.TryGetProperty(m, out var v) && v.ValueKind == JsonValueKind.Number && double.IsFinite(v.GetDouble()) ? v.GetDouble() : 0;
        var r = new Dictionary<string, SiteRoadBase>();
        // Anything other than an object with a "roads" array gives an empty map.
        if (msg.ValueKind != JsonValueKind.Object || !msg.TryGetProperty("roads", out var items) || items.ValueKind != JsonValueKind.Array) return r;
        foreach (var l in items.EnumerateArray())
        {
            // Entries without a non-empty string id are skipped; when an id repeats, the later
            // entry replaces the earlier one.
            if (l.ValueKind != JsonValueKind.Object || !l.TryGetProperty("id", out var iv) || iv.ValueKind != JsonValueKind.String) continue;
            var id = iv.GetString();
            if (string.IsNullOrEmpty(id)) continue;
            // With no "med" object, M returns 0 for every median field.
            var med = l.TryGetProperty("med", out var mv) && mv.ValueKind == JsonValueKind.Object ? mv : default;
            double M(string m) => med.ValueKind == JsonValueKind.Object ? N(med, m) : 0;
            r[id] = new SiteRoadBase
            {
                Id = id, Len = N(l, "len"), Area = N(l, "area"), JArea = N(l, "jArea"), Flare = N(l, "flare"),
                Walk = N(l, "walk"), Edge = N(l, "edge"), Ends = (int)N(l, "ends"), Nodes = (int)N(l, "nodes"),
                MedLen = M("len"), MedArea = M("area"), MedNoses = (int)M("noses"), MedPosts = (int)M("posts"),
                MedUnits = (int)M("units"), MedCurb = M("curb"), MedTrees = (int)M("trees"), MedLamps = (int)M("lamps"),
            };
        }
        return r;
    }
}

public static class SiteRoadEdit
{
    /// <summary>
    /// Gives "" when "op" is missing or is not a string.
    /// </summary>
    public static string Op(JsonElement msg) =>
        msg.ValueKind == JsonValueKind.Object && msg.TryGetProperty("op", out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";
    static List<double[]> PtsOf(JsonElement a)
    {
        var r = new List<double[]>();
        if (!a.TryGetProperty("pts", out var p) || p.ValueKind != JsonValueKind.Array) return r;
        foreach (var q in p.EnumerateArray())
        {
            // Only the first three numbers of each point are read; a point with fewer than three
            // entries, or with any non-numeric or non-finite coordinate, is dropped on its own.
            if (q.ValueKind != JsonValueKind.Array || q.GetArrayLength() < 3) continue;
            var t = new double[3];
            bool ok = true;
            for (int i = 0; i < 3; i++)
            {
                var c = q[i];
                if (c.ValueKind != JsonValueKind.Number || !double.IsFinite(c.GetDouble())) { ok = false; break; }
                t[i] = c.GetDouble();
            }
            if (ok) r.Add(t);
        }
        return r;
    }
    /// <summary>Tên bản sao: bỏ số đếm ở cuối rồi thêm số kế tiếp chưa dùng (QUẢNG TRƯỜNG 1 → QUẢNG TRƯỜNG 2).</summary>
    public static string CopyName(ISet<string> used, string baseName)
    {
        // A blank name falls back to "Đường".
        var b = string.IsNullOrWhiteSpace(baseName) ? "Đường" : baseName.Trim();
        var t = b.Split(' ');
        // A last token that is an integer is removed only when another token comes before it, so a
        // bare "5" stays as the base.
        if (t.Length > 1 && int.TryParse(t[^1], out _)) b = string.Join(" ", t[..^1]);
        // Numbering starts at 2 even when the name had no number: "Đường A" tries "Đường A 2"
        // first.
        for (int i = 2; ; i++)
        {
            var n = b + " " + i.ToString(CultureInfo.InvariantCulture);
            if (!used.Contains(n)) return n;
        }
    }
    /// <summary>Áp thao tác sửa đường từ WebView: delete = xoá các đường theo id; set = gắn lại hình dạng tim cho đường id; copy = tạo bản sao với tên mới.</summary>
    public static int Apply(SiteLayoutDoc doc, JsonElement msg, out string text, out string? focus)
    {
        text = "";
        focus = null;
        // A message that is not an object returns 0, with empty text and a null focus.
        if (msg.ValueKind != JsonValueKind.Object) return 0;
        var op = Op(msg);
        var roads = doc.Roads ?? new List<SiteRoad>();
        int n = 0;
        if (op == "delete")
        {
            var ids = SiteLayoutService.IdsOf(msg);
            // Names are collected before the removal so the message can still name a single
            // deleted road.
            var names = roads.Where(r => ids.Contains(r.Id)).Select(r => r.Name).ToList();
            n = roads.RemoveAll(r => ids.Contains(r.Id));
            if (n > 0) text = n == 1 ? $"Đã xoá \"{names[0]}\"." : $"Đã xoá {n} đường.";
        }
        else if (op == "set" || op == "copy")
        {
            if (msg.TryGetProperty("roads", out var items) && items.ValueKind == JsonValueKind.Array)
            {
                // Names are compared case-insensitively under the current culture, so a copy
                // cannot differ from an existing road only by letter case.
                var used = new HashSet<string>(roads.Select(r => r.Name), StringComparer.CurrentCultureIgnoreCase);
                string? last = null;
                foreach (var it in items.EnumerateArray())
                {
                    if (it.ValueKind != JsonValueKind.Object) continue;
                    // Copy items point to their source road by "src"; set items use "id".
                    var key = op == "copy" ? "src" : "id";
                    var id = it.TryGetProperty(key, out var iv) && iv.ValueKind == JsonValueKind.String ? iv.GetString() : null;
                    var src = id == null ? null : roads.FirstOrDefault(r => r.Id == id);
                    var pts = PtsOf(it);
                    // Items with an unknown road, or with fewer than two valid points, are skipped
                    // and are not counted.
                    if (src == null || pts.Count < 2) continue;
                    if (op == "set")
                    {
                        src.Pts = pts.Select(p => new[] { p[0], p[1], p[2] }).ToList();
                        // The closed flag changes only when the item gives an explicit boolean.
                        if (it.TryGetProperty("closed", out var cv) && cv.ValueKind is JsonValueKind.True or JsonValueKind.False)
                            src.Closed = cv.ValueKind == JsonValueKind.True;
                        // Fewer than three points cannot form a loop, so the road is forced open.
                        if (src.Pts.Count < 3) src.Closed = false;
                        src.Normalize();
                        focus = src.Id;
                        last = src.Name;
                    }
                    else
                    {
                        var name = CopyName(used, src.Name);
                        // Adding the new name at once lets several copies of the same source in
                        // one message get 2, 3 and so on.
                        used.Add(name);
                        var r = src.CopyAs(name, pts);
                        roads.Add(r);
                        focus = r.Id;
                        last = r.Name;
                    }
                    n++;
                }
                if (n > 0) text = op == "copy"
                    ? (n == 1 ? $"Đã chép thành \"{last}\"." : $"Đã chép {n} đường.")
                    : (n == 1 ? $"Đã sửa tim \"{last}\" từ mặt bằng." : $"Đã sửa {n} đường từ mặt bằng.");
            }
        }
        // The list is written back only after a change, and a list left empty is stored as null.
        if (n > 0) doc.Roads = roads.Count > 0 ? roads : null;
        return n;
    }
}
