using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;

namespace GalvoFen.Evnovik;

/// <summary>Sửa một mẫu gia đình bằng tay: nét trên mặt bằng / mặt đứng, đỉnh của nét, mức chi tiết, khối hình học.</summary>
public sealed partial class FamilyEditDoc
{
    private static string LodText(JsonNode? n)
    {
        // A line with no "lod" array shows at every detail level, so every level's text is listed.
        if (n is not JsonArray a) return string.Join(", ", Lods.Select(x => x.Text));
        var keys = a.Select(S).ToHashSet(StringComparer.Ordinal);
        return string.Join(", ", Lods.Where(x => keys.Contains(x.Key)).Select(x => x.Text));
    }

    private FamilyEditLine ReadLine(JsonObject l)
    {
        // Any view value other than "front", including a missing one, is read as plan.
        var view = S(l["view"]) == "front" ? "front" : "plan";
        var sub = S(l["sub"]);
        // A missing subcategory falls back to the first symbol subcategory of the view. If the
        // view has none, it becomes an empty string.
        if (sub.Length == 0) sub = SymbolSubsOf(view).FirstOrDefault()?.Key ?? "";
        return new FamilyEditLine(S(l["id"]), S(l["name"]), view, sub,
            l["closed"] is JsonValue v && v.TryGetValue(out bool b) && b,
            S(l["when"]), LodText(l["lod"]), l["path"] is JsonArray p ? p.Count : 0);
    }

    /// <summary>Các nét của mẫu, giữ thứ tự gốc.</summary>
    public IReadOnlyList<FamilyEditLine> Lines => LineObjs().Select(ReadLine).ToList();
    public FamilyEditLine? Line(string id) => LineObj(id) is { } l ? ReadLine(l) : null;

    /// <summary>Mã nét trong một mẫu phải hợp lệ và duy nhất. Bỏ qua chính nó khi đổi mã thành mã cũ.</summary>
    public string? CheckLineId(string id, string? except = null)
    {
        // A null id is tested as an empty string, so it fails the pattern instead of throwing.
        if (!KeyRe.IsMatch(id ?? ""))
            return $"Mã nét \"{id}\" không hợp lệ: chữ cái không dấu, chữ số, gạch dưới, bắt đầu bằng chữ cái.";
        // The except id lets a rename keep its own id without being reported as a duplicate.
        if (id != except && LineObj(id) != null) return $"Đã có nét mã \"{id}\".";
        return null;
    }

    /// <summary>Mã nét còn trống, tính từ <paramref name="baseId"/> thêm chỉ số.</summary>
    public string FreeLineId(string baseId)
    {
        // An invalid base is replaced by "Net" so the result always matches KeyRe.
        if (!KeyRe.IsMatch(baseId ?? "")) baseId = "Net";
        if (LineObj(baseId) == null) return baseId;
        // Suffixes start at 2, so copying "A" gives "A2", then "A3". After 9998 taken suffixes,
        // four random hex characters are used.
        for (int i = 2; i < 10000; i++)
            if (LineObj(baseId + i) == null) return baseId + i;
        return baseId + Guid.NewGuid().ToString("N")[..4];
    }

    /// <summary>Mặt phẳng gốc của mẫu trên <paramref name="axis"/>. Không có mặt phẳng gốc thì lấy cái đầu.</summary>
    private string OriginPlaneOn(string axis)
    {
        // A plane marked as origin on the axis wins. Otherwise the first plane on that axis is
        // used, and an empty string means there is none.
        var p = TemplatePlanes().FirstOrDefault(p => p.Axis == axis && p.Origin)?.Id;
        return p ?? PlanesOn(axis).FirstOrDefault() ?? "";
    }

    /// <summary>Thêm một nét hai đỉnh ở mặt bằng hoặc mặt đứng, gắn vào mặt gốc, dùng Subcategory ký hiệu đầu tiên của hình chiếu đó.</summary>
    public string? AddLine(string id, string name, string view)
    {
        id = (id ?? "").Trim();
        if (CheckLineId(id) is { } bad) return bad;
        if (view != "plan" && view != "front") return "Hình chiếu của nét phải là mặt bằng hoặc mặt đứng.";
        var subs = SymbolSubsOf(view);
        if (subs.Count == 0)
            return SymbolSubs.Count == 0
                ? $"Mẫu {TemplateId} chưa có Subcategory cho nét ký hiệu: thư viện của mẫu này chưa có nét ký hiệu."
                : $"Mẫu {TemplateId} chưa có Subcategory cho nét ký hiệu trên {LineViewName(view).ToLowerInvariant()}.";
        var u = OriginPlaneOn("x");
        // Plan lines use the x and y planes, front lines use x and z.
        var v = OriginPlaneOn(view == "front" ? "z" : "y");
        // Both vertices are attached to these planes, so a line cannot be placed without them.
        if (u.Length == 0 || v.Length == 0) return "Mẫu chưa có mặt gốc để đặt đỉnh đầu của nét.";
        // The second vertex is offset along u by 0.3 divided by LenK, in the template's length
        // unit. Invariant culture keeps the decimal separator a dot whatever the user's locale.
        var len = (0.3 / LenK).ToString("0.######", CultureInfo.InvariantCulture) + " " + LenUnit;
        name = (name ?? "").Trim();
        return Do(() =>
        {
            Arr("lines").Add(new JsonObject
            {
                ["id"] = id,
                ["name"] = name.Length > 0 ? name : id,
                ["view"] = view,
                ["sub"] = subs[0].Key,
                ["path"] = new JsonArray { WritePt(u, v, "", ""), WritePt(u, v, len, "") },
            });
            return null;
        });
    }

    /// <summary>Nhân đôi một nét, bản sao ngay sau bản gốc, mã đã tìm chỗ trống. Trả mã nét mới qua <paramref name="newId"/>.</summary>
    public string? CopyLine(string id, out string newId)
    {
        newId = "";
        if (LineObj(id) == null) return $"Không có nét \"{id}\".";
        // The id is free-checked here, outside Do, and the same value is returned to the caller
        // and written into the copy.
        var nid = FreeLineId(id);
        newId = nid;
        return Do(() =>
        {
            // The line is fetched again inside Do rather than reusing the earlier lookup.
            var src = LineObj(id)!;
            var cp = (JsonObject)src.DeepClone();
            cp["id"] = nid;
            // An empty name stays empty rather than becoming " (2)".
            if (S(cp["name"]).Length > 0) cp["name"] = S(cp["name"]) + " (2)";
            var lines = Arr("lines");
            // IndexOf compares by reference, so the copy lands right after this exact node.
            lines.Insert(lines.IndexOf(src) + 1, cp);
            return null;
        });
    }

    /// <summary>Đổi mã nét. Mã mới phải hợp lệ và chưa có nét nào dùng.</summary>
    public string? RenameLine(string oldId, string newId)
    {
        newId = (newId ?? "").Trim();
        if (LineObj(oldId) == null) return $"Không có nét \"{oldId}\".";
        // Renaming to the same id does nothing. Without this, CheckLineId would accept it only
        // through the except argument.
        if (newId == oldId) return null;
        if (CheckLineId(newId, oldId) is { } bad) return bad;
        return Do(() =>
        {
            LineObj(oldId)!["id"] = newId;
            return null;
        });
    }

    /// <summary>Xoá hẳn một nét. Hết nét thì bỏ luôn danh sách nét.</summary>
    public string? RemoveLine(string id)
    {
        if (LineObj(id) == null) return $"Không có nét \"{id}\".";
        return Do(() =>
        {
            // The array exists here, because LineObj found the line in it.
            var ls = (JsonArray)_root["lines"]!;
            ls.Remove(LineObj(id)!);
            // An empty "lines" array is dropped so the template stays as if it never had lines.
            if (ls.Count == 0) _root.Remove("lines");
            return null;
        });
    }

    /// <summary>Phân tích mức chi tiết theo dấu phẩy. Không hợp lệ hoặc rỗng thì null; kết quả theo thứ tự của mức chi tiết.</summary>
    private static List<string>? ParseLod(string text)
    {
        var keep = new List<string>();
        // Commas and semicolons both separate entries. Empty entries are skipped.
        foreach (var part in (text ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var t = part.Trim();
            // Each entry matches a level key ignoring case, or its display text in the current
            // culture ignoring case.
            var key = Lods.FirstOrDefault(x => string.Equals(x.Key, t, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(x.Text, t, StringComparison.CurrentCultureIgnoreCase)).Key;
            // One unknown entry rejects the whole text.
            if (key == null) return null;
            if (!keep.Contains(key)) keep.Add(key);
        }
        // The result follows the order of Lods, not input order, with duplicates removed. "Chi
        // tiết, Thô" gives the Thô key first.
        return keep.Count > 0 ? Lods.Select(x => x.Key).Where(keep.Contains).ToList() : null;
    }

    /// <summary>Đổi một trường của nét (name, sub, closed, when, lod) bằng chuỗi.</summary>
    public string? SetLine(string id, string field, string text)
    {
        var l = LineObj(id);
        if (l == null) return $"Không có nét \"{id}\".";
        // The view is read here because a subcategory check depends on it.
        var line = ReadLine(l);
        text = (text ?? "").Trim();
        List<string>? lod = null;
        switch (field)
        {
            case "name":
                if (text.Length == 0) return "Nét cần có tên hiện.";
                break;
            case "sub":
                if (!SymbolSubsOf(line.View).Any(x => x.Key == text))
                    return $"Subcategory \"{text}\" không dùng cho nét trên {LineViewName(line.View).ToLowerInvariant()}.";
                break;
            case "closed":
                if (text is not ("true" or "false")) return "Đường kín phải là có hoặc không.";
                var vs = LineVertices(id);
                // Only ordinary vertices count toward the three, not arc centres.
                if (text == "true" && vs.Count(v => v.Kind == "pt") < 3) return "Đường kín cần ít nhất 3 đỉnh.";
                // An arc centre at either end only makes sense while the path is closed, so it
                // must become a vertex before the line opens.
                if (text == "false" && vs.Count > 0 && (vs[0].Kind != "pt" || vs[^1].Kind != "pt"))
                    return "Tâm cung đang ở đầu hoặc cuối đường (cung khép đường kín): đổi tâm cung đó thành đỉnh trước khi bỏ kín.";
                break;
            case "lod":
                // Empty text means every level, which is stored as null below rather than as a
                // full list.
                lod = text.Length == 0 ? Lods.Select(x => x.Key).ToList() : ParseLod(text);
                if (lod == null) return "Mức chi tiết gồm 1 hoặc nhiều chữ Thô, Vừa, Chi tiết cách nhau dấu phẩy.";
                break;
            case "when":
                break;
            default: return $"Không có trường \"{field}\".";
        }
        return Do(() =>
        {
            // Name and when are stored exactly as trimmed. Closed is already validated as "true"
            // or "false".
            LineObj(id)![field] = field switch
            {
                "closed" => bool.Parse(text),
                "lod" => text.Length == 0 ? null
                    : new JsonArray(lod!.Select(k => (JsonNode?)JsonValue.Create(k)).ToArray()),
                _ => text,
            };
            return null;
        });
    }

    // ---- Đỉnh của nét (các ô sửa) ----

    /// <summary>Các đỉnh của nét theo thứ tự: tâm cung ngược chiều kim đồng hồ có kind "ccw", theo chiều kim đồng hồ "cw", đỉnh thường "pt".</summary>
    public List<FamilyEditVertex> LineVertices(string id)
    {
        var list = new List<FamilyEditVertex>();
        var l = LineObj(id);
        if (l?["path"] is not JsonArray path) return list;
        // Indices are positions in the path, counting arc centres too.
        int i = 0;
        foreach (var n in path)
        {
            // An arc centre is stored as {"arc": {"c": point, "dir": ...}}. Anything other than
            // "cw" reads as counter-clockwise.
            if (n is JsonObject o && o["arc"] is JsonObject arc)
            {
                var (u, v, du, dv) = ReadPt(arc["c"]);
                list.Add(new FamilyEditVertex(i++, S(arc["dir"]) == "cw" ? "cw" : "ccw", u, v, du, dv, ""));
            }
            else
            {
                var (u, v, du, dv) = ReadPt(n);
                list.Add(new FamilyEditVertex(i++, "pt", u, v, du, dv, ""));
            }
        }
        return list;
    }

    private JsonArray BuildPath(IReadOnlyList<FamilyEditVertex> vs)
    {
        var path = new JsonArray();
        foreach (var v in vs)
        {
            var p = WritePt(v.U, v.V, v.DU, v.DV);
            // The ordinary vertex is written bare, and an arc centre is wrapped in the same shape
            // LineVertices reads.
            path.Add(v.Kind is "ccw" or "cw" ? new JsonObject { ["arc"] = new JsonObject { ["c"] = p, ["dir"] = v.Kind } } : p);
        }
        return path;
    }

    private string? EditPath(string id, Func<FamilyEditLine, List<FamilyEditVertex>, string?> f)
    {
        var l = LineObj(id);
        if (l == null) return $"Không có nét \"{id}\".";
        var line = ReadLine(l);
        var vs = LineVertices(id);
        // The callback edits vs in place. When it returns an error, nothing is written and the
        // path stays unchanged.
        var err = f(line, vs);
        if (err != null) return err;
        // The whole path is rebuilt from the list, so edits never patch single nodes.
        return Do(() => { LineObj(id)!["path"] = BuildPath(vs); return null; });
    }

    /// <summary>Sửa một ô của đỉnh: u, v, du, dv theo chuỗi; dir là loại đỉnh (pt, ccw, cw).</summary>
    public string? SetLineVertex(string id, int index, string field, string text)
    {
        text = (text ?? "").Trim();
        return EditPath(id, (_, vs) =>
        {
            if (index < 0 || index >= vs.Count) return "Không có đỉnh này.";
            var v = vs[index];
            if (field == "dir")
            {
                if (text is not ("pt" or "ccw" or "cw")) return "Loại đỉnh phải là pt, ccw hoặc cw.";
                var kind = text == "cw" ? "cw" : text == "ccw" ? "ccw" : "pt";
                // Turning an ordinary vertex into an arc centre must leave at least two ordinary
                // vertices.
                if (kind != "pt" && v.Kind == "pt" && vs.Count(x => x.Kind == "pt") <= 2) return "Nét cần ít nhất 2 đỉnh.";
                vs[index] = v with { Kind = kind };
                return null;
            }
            if (field is not ("u" or "v" or "du" or "dv")) return $"Không sửa được \"{field}\".";
            // Coordinates are stored as given text, without parsing here.
            vs[index] = field switch { "u" => v with { U = text }, "v" => v with { V = text },
                "du" => v with { DU = text }, _ => v with { DV = text } };
            return null;
        });
    }

    /// <summary>Thêm một đỉnh thường ngay sau <paramref name="index"/>, trùng vị trí với đỉnh đó.
    /// Chỉ số ngoài khoảng thì thêm sau đỉnh cuối.</summary>
    public string? AddLineVertex(string id, int index)
    {
        return EditPath(id, (_, vs) =>
        {
            if (vs.Count == 0) return "Đường chưa có đỉnh.";
            // An index out of range inserts after the last vertex.
            int i = index >= 0 && index < vs.Count ? index : vs.Count - 1;
            // The new vertex copies the position and offsets. An arc centre copied this way
            // becomes an ordinary vertex.
            vs.Insert(i + 1, vs[i] with { Kind = "pt" });
            return null;
        });
    }

    /// <summary>Bỏ một đỉnh của nét. Nét hở cần còn ít nhất 2 đỉnh thường, nét kín ít nhất 3. Bỏ một tâm cung thì cung thành đoạn thẳng.</summary>
    public string? RemoveLineVertex(string id, int index)
    {
        return EditPath(id, (l, vs) =>
        {
            if (index < 0 || index >= vs.Count) return "Không có đỉnh này.";
            // The minimum is checked on the list without this vertex, so removing an arc centre
            // never trips it unless the line was already short.
            var rest = vs.Where((_, k) => k != index).ToList();
            if (rest.Count(x => x.Kind == "pt") < (l.Closed ? 3 : 2))
                return l.Closed ? "Đường kín cần ít nhất 3 đỉnh." : "Nét cần ít nhất 2 đỉnh.";
            vs.RemoveAt(index);
            return null;
        });
    }

    /// <summary>Đổi chỗ một đỉnh với đỉnh trước (<paramref name="delta"/> = -1) hoặc sau (+1) trên đường.</summary>
    public string? MoveLineVertex(string id, int index, int delta)
    {
        return EditPath(id, (l, vs) =>
        {
            var j = index + delta;
            // Out-of-range source and target give the same message as moving past an end.
            if (index < 0 || index >= vs.Count || j < 0 || j >= vs.Count) return "Đỉnh đã ở đầu hoặc cuối đường.";
            (vs[index], vs[j]) = (vs[j], vs[index]);
            return null;
        });
    }

    // ---- Khối ----

    /// <summary>Khối có hiện trên mặt bằng không. Không ghi gì thì có.</summary>
    public bool SolidInPlan(string id)
    {
        // A missing "show", missing "plan", or non-boolean value all mean shown.
        if (SolidObj(id)?["show"] is JsonObject show && show["plan"] is JsonValue v && v.TryGetValue(out bool on))
            return on;
        return true;
    }

    /// <summary>Bật hoặc tắt hiện khối đặc trên mặt bằng. Khối rỗng luôn cắt hình nên không tắt được.</summary>
    public string? SetSolidInPlan(string id, bool on)
    {
        var s = SolidObj(id);
        if (s == null) return $"Không có khối \"{id}\".";
        if (S(s["kind"]) == "void") return "Khối rỗng luôn cắt hình: chỉ khối đặc mới bỏ được trên mặt bằng.";
        // Setting the current state again returns early without calling Do.
        if (SolidInPlan(id) == on) return null;
        return Do(() =>
        {
            var o = SolidObj(id)!;
            if (on)
            {
                if (o["show"] is JsonObject show)
                {
                    // Shown is the default, so the key is removed rather than set to true. An
                    // emptied "show" object goes too.
                    show.Remove("plan");
                    if (show.Count == 0) o.Remove("show");
                }
            }
            else
            {
                // Other entries in an existing "show" object are kept.
                if (o["show"] is not JsonObject show)
                {
                    show = new JsonObject();
                    o["show"] = show;
                }
                show["plan"] = false;
            }
            return null;
        });
    }

    /// <summary>Kích thước mặc định của khối mới theo loại mẫu.</summary>
    private static (double, double, double) NewSizes(string tpl)
    {
        var (a, b, c) = tpl switch
        {
            "column" => (400, 400, 500),
            "beam" => (300, 300, 500),
            "footing" => (1500, 1500, 500),
            "wall" => (200, 200, 3000),
            "door" => (900, 200, 2100),
            "window" => (1200, 200, 1200),
            "opening" => (1000, 200, 1000),
            _ => (400, 400, 500),
        };
        return (a, b, c);
    }

    /// <summary>Mã và tên hai mặt phẳng, mã và tên tham số kích thước cho mẫu mới trên một trục. Không có thì null.</summary>
    private static (string, string, string, string, string, string, bool)? NewNames(string tpl, string ax)
    {
        if (tpl == "wall")
        {
            switch (ax)
            {
                case "y": return ("MatPhai", "Mặt phải", "MatTrai", "Mặt trái", "t", "Bề dày tường", false);
                // On z a wall has no first plane, so its id and name are empty.
                case "z": return ("", "", "DinhTuong", "Đỉnh tường", "H", "Chiều cao tường", true);
            }
        }
        // Other templates and axes get no predefined names.
        return null;
    }
}
