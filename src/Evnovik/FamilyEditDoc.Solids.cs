/*
 * Edits solid entries in the `solids` array of the draft's JSON and the profile loops inside them.
 * Each public method first validates against the current JSON and returns the first problem as a
 * message, then changes the document only inside `Do`, returning null on success. Loop edits share
 * one path: `EditLoop` reads a loop into a list of `FamilyEditVertex` through `Vertices`, lets a
 * callback change that list in place, then rebuilds the JSON with `BuildLoop` and swaps it in with
 * `SetLoopNode`. `ReadPt` and `WritePt` convert a point between its compact and offset JSON forms.
 */
using System.Text.Json.Nodes;

namespace GalvoFen.Evnovik;

/// <summary>
/// Bản nháp của thư viện đang sửa, giữ dạng nguyên văn (<see cref="Json"/>).
/// Phần này sửa khối và biên dạng của khối.
///
/// Mọi hàm sửa kiểm tra trước, rồi đổi document qua <c>Do(mutator)</c>;
/// mutator trả <c>null</c>. Lỗi đầu tiên gặp được trả về dạng chuỗi,
/// <c>null</c> là sửa xong.
/// </summary>
public sealed partial class FamilyEditDoc
{
    // ---------- Sửa: khối ----------

    /// <summary>
    /// Tạo khối đùn chữ nhật giữa 2 mặt <paramref name="from"/>, <paramref name="to"/>.
    /// <paramref name="rect"/> là 4 mặt: 2 mặt cho mỗi phương vuông góc với phương đùn.
    /// </summary>
    public string? AddSolid(string id, string name, string from, string to, IReadOnlyList<string> rect)
    {
        // A null id becomes empty and surrounding spaces are dropped before the id is checked and
        // stored.
        id = (id ?? "").Trim();
        var bad = CheckSolidId(id, null);
        if (bad != null) return bad;

        // Both extrusion planes must exist, differ and share an axis, so the `from` axis used next
        // is also the axis of `to`.
        var span = CheckSpan(from, to);
        if (span != null) return span;

        // The profile lies across the extrusion axis, so the four planes are checked against the
        // two directions `PairOf` gives for that axis.
        var bad2 = RectPlanes(AxisOfPlane(from), rect, out var loop);
        if (bad2 != null) return bad2;

        // A blank display name falls back to the id when the entry is written.
        name = (name ?? "").Trim();
        return Do(() =>
        {
            // New solids are appended at the end of the array, always as an extruded solid with no
            // holes.
            Arr("solids").Add(new JsonObject
            {
                ["id"] = id, ["name"] = name.Length > 0 ? name : id,
                ["kind"] = "solid", ["shape"] = "extrude", ["from"] = from, ["to"] = to,
                ["profile"] = loop,
            });
            return null;
        });
    }

    /// <summary>Kiểm 4 mặt rồi dựng biên dạng chữ nhật vuông góc với trục <paramref name="axis"/>.</summary>
    private string? RectPlanes(string axis, IReadOnlyList<string> planes, out JsonArray loop)
    {
        // `loop` is set before any check, so every error return still leaves the out parameter as
        // an empty array.
        loop = [];
        var (u, v) = PairOf(axis);
        if (planes.Count != 4)
            return $"Biên dạng chữ nhật cần 4 mặt: 2 mặt phương {AxisName(u)}, 2 mặt phương {AxisName(v)}.";
        foreach (var p in planes)
            if (Plane(p) == null) return $"Không có mặt \"{p}\".";
        // `Distinct` counts a repeated plane only once, so a list such as a, a, b, c along one
        // direction yields one plane there and is refused; planes on the extrusion axis itself
        // land in neither list.
        var onU = planes.Where(p => AxisOfPlane(p) == u).Distinct().ToList();
        var onV = planes.Where(p => AxisOfPlane(p) == v).Distinct().ToList();
        if (onU.Count != 2 || onV.Count != 2)
            return $"Biên dạng chữ nhật cần 2 mặt phương {AxisName(u)} và 2 mặt phương "
                + $"{AxisName(v)} (khối đùn theo phương {AxisName(axis)}).";
        JsonArray P(string a, string b) => [a, b];
        // Corners run (u0,v0), (u1,v0), (u1,v1), (u0,v1), so neighbouring corners share one plane
        // and the winding follows the order the planes were given; each corner is a bare [u, v]
        // pair, the offset-free form `ReadPt` reads.
        loop =
        [
            P(onU[0], onV[0]), P(onU[1], onV[0]), P(onU[1], onV[1]), P(onU[0], onV[1]),
        ];
        return null;
    }

    /// <summary>Hai mặt đùn phải có, khác nhau và cùng phương.</summary>
    private string? CheckSpan(string from, string to)
    {
        var a = Plane(from); var b = Plane(to);
        if (a == null) return $"Không có mặt \"{from}\".";
        if (b == null) return $"Không có mặt \"{to}\".";
        // The same plane on both ends is refused only after both were found, so a missing name
        // gets the more specific message.
        if (from == to) return "Khối cần 2 mặt đùn khác nhau.";
        if (a.Axis != b.Axis)
            return $"2 mặt đùn phải song song (" +
                   $"{from} phương {AxisName(a.Axis)}, {to} phương {AxisName(b.Axis)}).";
        return null;
    }

    public string? CopySolid(string id, out string newId)
    {
        // `newId` stays empty when the source solid is missing.
        newId = "";
        var s = SolidObj(id);
        if (s == null) return $"Không có khối \"{id}\".";
        var nid = FreeSolidId(id); newId = nid;
        return Do(() =>
        {
            // The deep clone copies profile and holes as well, so later edits to the copy do not
            // touch the original.
            var c = (JsonObject)s.DeepClone();
            c["id"] = nid;
            // The suffix is added only when the source has a non-empty name.
            if (S(c["name"]).Length > 0) c["name"] = S(c["name"]) + " (2)";
            // ngay sau khối gốc
            var arr = Arr("solids");
            // The copy is placed right after the source, found again by its id inside the mutator.
            arr.Insert(arr.IndexOf(SolidObj(id)!) + 1, (JsonNode)c);
            return null;
        });
    }

    public string? RenameSolid(string oldId, string newId)
    {
        // The new id is trimmed before it is compared, so renaming to the same id with extra
        // spaces is a no-op returning success without calling `Do`.
        newId = (newId ?? "").Trim();
        if (SolidObj(oldId) == null) return $"Không có khối \"{oldId}\".";
        if (newId == oldId) return null;
        var bad = CheckSolidId(newId, oldId);
        if (bad != null) return bad;
        return Do(() => { SolidObj(oldId)!["id"] = newId; return null; });
    }

    public string? RemoveSolid(string id)
    {
        var s = SolidObj(id);
        if (s == null) return $"Không có khối \"{id}\".";
        // A void can always be removed; a non-void entry is refused when it is the last entry
        // whose raw `kind` is not "void".
        if (S(s["kind"]) != "void" && Arr("solids").OfType<JsonObject>().Count(x => S(x["kind"]) != "void") <= 1)
            return "Thư viện cần ít nhất 1 khối đặc.";
        return Do(() => { Arr("solids").Remove(SolidObj(id)!); return null; });
    }

    /// <summary>
    /// Ghi 1 trường của khối. <paramref name="field"/> là
    /// <c>name</c>, <c>kind</c> (<c>solid</c>, <c>void:self</c>, <c>void:host</c>), <c>from</c>,
    /// <c>to</c>, <c>mat</c>, <c>when</c>. Rỗng thì xoá trường đó (chỉ <c>when</c>
    /// và <c>mat</c>).
    /// </summary>
    public string? SetSolid(string id, string field, string text)
    {
        var s = SolidObj(id);
        if (s == null) return $"Không có khối \"{id}\".";
        // `ReadSolid` gives the current kind, axis and ends used by the checks below.
        var sv = ReadSolid(s);
        text = (text ?? "").Trim();

        switch (field)
        {
            case "name":
                if (text.Length == 0) return "Khối cần có tên hiện.";
                break;
            case "kind":
                if (text is not ("solid" or "void:self" or "void:host")) return "Loại khối phải là đặc hoặc rỗng.";
                // Only a change away from "solid" is limited, and only when this is the last solid
                // counted in `Solids`.
                if (text != "solid" && sv.Kind == "solid" && Solids.Count(x => x.Kind == "solid") <= 1)
                    return "Thư viện cần ít nhất 1 khối đặc.";
                break;
            case "from": case "to":
                var pl = Plane(text);
                if (pl == null) return $"Không có mặt \"{text}\".";
                // A new end plane must lie along the solid's extrusion axis.
                if (pl.Axis != sv.Axis)
                    return $"Mặt {text} phương {AxisName(pl.Axis)}, khối đùn theo phương {AxisName(sv.Axis)}: chọn mặt phương {AxisName(sv.Axis)}.";
                // The new end is compared with the opposite end so both ends never name the same
                // plane.
                var other = field == "from" ? sv.To : sv.From;
                if (other == text) return "Khối cần 2 mặt đùn khác nhau.";
                break;
            case "mat":
                // An empty material passes here and clears the field below; a non-empty one must
                // be listed in `MaterialParams`.
                if (text.Length > 0 && !MaterialParams.Contains(text)) return "Vật liệu phải là 1 tham số kiểu Vật liệu.";
                break;
            // Any `when` text is accepted as is.
            case "when":
                break;
            default: return $"Không có trường \"{field}\".";
        }

        return Do(() =>
        {
            var o = SolidObj(id)!;
            switch (field)
            {
                // The three kind choices map onto two stored fields: "solid" drops `cuts`,
                // "void:host" stores kind "void" with `cuts` = "host", "void:self" stores kind
                // "void" without `cuts`.
                case "kind" when text == "solid": o["kind"] = "solid"; o.Remove("cuts"); break;
                case "kind":
                    o["kind"] = "void";
                    if (text == "void:host") o["cuts"] = "host"; else o.Remove("cuts");
                    break;
                case "when" or "mat":
                    // Blank `when` or `mat` removes the key instead of storing an empty string;
                    // `name`, `from` and `to` fall to the default branch and are written directly.
                    if (text.Length == 0) o.Remove(field); else o[field] = text;
                    break;
                default: o[field] = text; break;
            }
            return null;
        });
    }

    // ---------- Sửa: biên dạng ----------
    //
    // Vòng 0 là `profile` của khối, vòng k là `holes[k-1]`. Mỗi đỉnh là một điểm,
    // tâm một cung (ccw/cw) hoặc tâm của hình tròn.

    private JsonObject? LineObj(string id) => LineObjs().FirstOrDefault(l => S(l["id"]) == id);

    /// <summary>
    /// A sketch profile counts as no editable loop; otherwise the outer profile plus one per hole,
    /// so a solid without `holes` has 1.
    /// </summary>
    public int LoopCount(string solid)
    {
        var s = SolidObj(solid);
        return s == null || IsSketch(s) ? 0 : 1 + ((s["holes"] as JsonArray)?.Count ?? 0);
    }

    /// <summary>Khối có biên dạng phác (<c>profile</c> = "sketch").</summary>
    private static bool IsSketch(JsonObject s)
        => s["profile"] is JsonValue v && v.TryGetValue<string>(out var t) && t == "sketch";

    public bool SolidIsSketch(string solid)
    {
        var s = SolidObj(solid);
        return s != null && IsSketch(s);
    }

    /// <summary>
    /// Loop 0 is `profile` and loop k is `holes[k-1]`; a k past the end of `holes`, or no `holes`
    /// array, gives null.
    /// </summary>
    private static JsonNode? LoopNode(JsonObject s, int loop)
        => loop == 0 ? s["profile"] : (s["holes"] as JsonArray) is { } h && loop - 1 < h.Count ? h[loop - 1] : null;

    /// <summary>
    /// For k &gt; 0 the `holes` array must already exist; `EditLoop` checks `LoopNode` before it
    /// gets here.
    /// </summary>
    private static void SetLoopNode(JsonObject s, int loop, JsonNode? n)
    {
        if (loop == 0) s["profile"] = n;
        else ((JsonArray)s["holes"]!)[loop - 1] = n;
    }

    /// <summary>
    /// An expression that has a digit and matches `ZeroRe` becomes empty, so an offset judged zero
    /// is treated as no offset.
    /// </summary>
    private static string NoZero(string e) => e.Length > 0 && e.Any(char.IsDigit) && ZeroRe.IsMatch(e) ? "" : e;

    /// <summary>
    /// Accepts a bare [u, v] pair, which has no offsets, or an object with `at` = [u, v] and
    /// optional `d` = [du, dv]; anything else yields four empty strings.
    /// </summary>
    private static (string u, string v, string du, string dv) ReadPt(JsonNode? n)
    {
        if (n is JsonArray pair && pair.Count == 2)
            return (S(pair[0]), S(pair[1]), "", "");
        if (n is JsonObject o && o["at"] is JsonArray at && at.Count == 2)
        {
            var d = o["d"] as JsonArray;
            return (S(at[0]), S(at[1]), d != null && d.Count > 0 ? NoZero(ExText(d[0])) : "",
                    d != null && d.Count > 1 ? NoZero(ExText(d[1])) : "");
        }
        return ("", "", "", "");
    }

    /// <summary>
    /// Inverse of `ReadPt`: with both offsets empty after `NoZero` the compact pair is written;
    /// otherwise an empty side is filled, e.g. du "" and dv "x" give `d` = ["0 " + LenUnit, "x"].
    /// </summary>
    private JsonNode WritePt(string u, string v, string du, string dv)
    {
        du = NoZero(du); dv = NoZero(dv);
        if (du.Length == 0 && dv.Length == 0) return (JsonNode)new JsonArray { u, v };
        var zero = $"0 {LenUnit}";
        return new JsonObject { ["at"] = new JsonArray(u, v), ["d"] = new JsonArray(du.Length > 0 ? du : zero, dv.Length > 0 ? dv : zero) };
    }

    /// <summary>Các đỉnh của vòng <paramref name="loop"/> (0 là biên dạng ngoài, k là lỗ k); rỗng nếu không có.</summary>
    public List<FamilyEditVertex> Vertices(string solid, int loop)
    {
        var verts = new List<FamilyEditVertex>();
        var s = SolidObj(solid);
        if (s == null) return verts;
        var lp = LoopNode(s, loop);
        if (lp is JsonArray arr)
        {
            int i = 0;
            foreach (JsonNode? x in arr)
            {
                if (x is JsonObject o && o["arc"] is JsonObject arc)
                {
                    var (u, v, du, dv) = ReadPt(arc["c"]);
                    verts.Add(new FamilyEditVertex(i++, S(arc["dir"]) == "cw" ? "cw" : "ccw", u, v, du, dv, ""));
                }
                else
                {
                    var (u, v, du, dv) = ReadPt(x);
                    verts.Add(new FamilyEditVertex(i++, "pt", u, v, du, dv, ""));
                }
            }
        }
        else if (lp is JsonObject co && co["circle"] is JsonObject ci)
        {
            var (u, v, du, dv) = ReadPt(ci["c"]);
            verts.Add(new FamilyEditVertex(0, "circle", u, v, du, dv, ExText(ci["r"])));
        }
        return verts;
    }

    /// <summary>
    /// Only a lone "circle" vertex becomes a circle object; otherwise each vertex becomes an array
    /// entry, arcs wrapped as `{arc: {c, dir}}` and every other kind written as a plain point.
    /// </summary>
    private JsonNode BuildLoop(IReadOnlyList<FamilyEditVertex> vs)
    {
        if (vs.Count == 1 && vs[0].Kind == "circle")
            return new JsonObject
            {
                ["circle"] = new JsonObject { ["c"] = WritePt(vs[0].U, vs[0].V, vs[0].DU, vs[0].DV), ["r"] = vs[0].R },
            };
        var arr = new JsonArray();
        foreach (var v in vs)
        {
            var pt = WritePt(v.U, v.V, v.DU, v.DV);
            arr.Add(v.Kind is "ccw" or "cw"
                ? (JsonNode)new JsonObject { ["arc"] = new JsonObject { ["c"] = pt, ["dir"] = v.Kind } }
                : pt);
        }
        return arr;
    }

    /// <summary>
    /// A refusal from the callback returns before `Do`, so the document is left untouched; on
    /// success the whole loop is rebuilt from the edited list and replaces the old node.
    /// </summary>
    private string? EditLoop(string solid, int loop, Func<FamilyEditSolid, List<FamilyEditVertex>, string?> f)
    {
        var s = SolidObj(solid);
        if (s == null) return $"Không có khối \"{solid}\".";
        if (IsSketch(s)) return SketchMsg;
        if (LoopNode(s, loop) == null) return $"Khối {solid} không có vòng này.";
        var sv = ReadSolid(s);
        var verts = Vertices(solid, loop);
        var bad = f(sv, verts);
        if (bad != null) return bad;
        return Do(() => { SetLoopNode(SolidObj(solid)!, loop, BuildLoop(verts)); return null; });
    }

    /// <summary>Ghi 1 trường của 1 đỉnh (<c>U</c>, <c>V</c> là u, v; <c>DU</c>, <c>DV</c> là du, dv; <c>Kind</c> là kiểu; <c>R</c> là r).</summary>
    public string? SetVertex(string solid, int loop, int index, string field, string text)
    {
        // Text is trimmed once, before the callback runs inside `EditLoop`.
        text = (text ?? "").Trim();
        return EditLoop(solid, loop, (_, vs) =>
        {
            // `index` is the position in the loop as numbered by `Vertices`.
            if (index < 0 || index >= vs.Count) return "Không có đỉnh này.";
            var v = vs[index];
            switch (field)
            {
                case "kind":
                    // A circle's kind cannot be changed here; `ToPolygon` handles that.
                    if (v.Kind == "circle" && text != "circle") return "Hình tròn: đổi thành đa giác trước.";
                    switch ((v.Kind, text))
                    {
                        case ("pt", "ccw"): case ("pt", "cw"):
                            // Turning a point into an arc needs `VertexPlane` to find both of its
                            // planes on this loop.
                            if (VertexPlane(vs, v.U) == null || VertexPlane(vs, v.V) == null)
                                return "Đỉnh bo cần gắn vào mặt trên biên dạng.";
                            vs[index] = v with { Kind = text }; break;
                        // Going from arc back to point keeps the vertex planes and offsets.
                        case ("ccw", "pt"): case ("cw", "pt"):
                            vs[index] = v with { Kind = "pt" }; break;
                        case ("ccw", "cw"): case ("cw", "ccw"):
                            vs[index] = v with { Kind = text }; break;
                        case ("ccw", "ccw"): case ("cw", "cw"):
                            break;
                        // Any other pair, including point to point or point to circle, is refused.
                        default: return "Kiểu chưa đổi được.";
                    }
                    break;
                case "u": case "v":
                    if (v.Kind == "circle") return "Chọn lại tâm hình tròn trên đồ thị.";
                    if (VertexPlane(vs, text) == null) return $"Không có mặt \"{text}\" trên biên dạng này.";
                    // The two planes of a vertex must differ, so the new value is compared with
                    // the other coordinate.
                    if ((field == "u" ? v.V : v.U) == text) return "Đỉnh cần 2 mặt khác nhau.";
                    vs[index] = field == "u" ? v with { U = text } : v with { V = text };
                    break;
                case "du" or "dv":
                    if (v.Kind is "ccw" or "cw")
                    {
                        if (field == "du") v = v with { DU = text }; else v = v with { DV = text };
                        // Both offsets of an arc centre are normalised, and the change is refused
                        // when both end up empty.
                        vs[index] = v with { DU = NoZero(v.DU), DV = NoZero(v.DV) };
                        if (vs[index].DU.Length == 0 && vs[index].DV.Length == 0) return ArcMsg;
                        break;
                    }
                    if (v.Kind == "circle")
                        return field == "du" ? "Nhập lại tâm bên dưới đồ thị." : "Sửa bán kính ở ô r.";
                    // A point's offset cannot be blanked here, but a zero expression is still
                    // collapsed by `WritePt` when the loop is rebuilt.
                    if (text.Length == 0) return "Đỉnh đa giác cần có toạ độ; đổi thành hình cung thì xoá được du/dv.";
                    vs[index] = field == "du" ? v with { DU = text } : v with { DV = text };
                    break;
                case "r":
                    if (v.Kind != "circle") return "Đỉnh không phải hình tròn.";
                    // `ParseLength` returning null, meaning unparsed, or a value at or below zero
                    // is refused.
                    if (text.Length == 0 || ParseLength(text) is null or <= 0) return "Bán kính phải là số dương.";
                    vs[index] = v with { R = text };
                    break;
                default: return $"Không có trường \"{field}\".";
            }
            return null;
        });
    }

    public string? AddVertex(string solid, int loop, int index) => EditLoop(solid, loop, (_, vs) =>
    {
        // Adding a point inside a lone circle is refused; `ToPolygon` must run first.
        if (vs.Count == 1 && vs[0].Kind == "circle") return "Hình tròn: đổi thành đa giác trước.";
        if (vs.Count == 0) return "Vòng chưa có đỉnh.";
        // An index out of range falls back to the last vertex: with 4 vertices and index 7, i is 3
        // and a copy of vertex 3 goes in at position 4.
        var i = index >= 0 && index < vs.Count ? index : vs.Count - 1;
        // The new vertex repeats its neighbour's planes and offsets but is always a plain point.
        vs.Insert(i + 1, vs[i] with { Kind = "pt" });
        return null;
    });

    public string? RemoveVertex(string solid, int loop, int index) => EditLoop(solid, loop, (_, vs) =>
    {
        if (vs.Count == 1 && vs[0].Kind == "circle")
            return "Hình tròn chỉ có tâm: xoá lỗ hoặc đổi thành đa giác.";
        if (index < 0 || index >= vs.Count) return "Không có đỉnh này.";
        // Only plain points left after the removal are counted: with 3 points and 1 arc, removing
        // the arc is allowed but removing a point leaves 2 and is refused.
        if (vs.Where((_,k) => k != index).ToList().Count(x => x.Kind == "pt") < 3) return "Biên dạng cần ít nhất 3 đỉnh.";
        vs.RemoveAt(index);
        return null;
    });

    /// <summary>Đổi chỗ đỉnh <paramref name="index"/> với đỉnh kế bên (<c>delta</c> -1/+1).</summary>
    public string? MoveVertex(string solid, int loop, int index, int delta) => EditLoop(solid, loop, (_, vs) =>
    {
        // There is no wrap-around, and any `delta` is accepted as long as index + delta stays in
        // range.
        int j = index + delta;
        if (index < 0 || index >= vs.Count || j < 0 || j >= vs.Count) return "Đỉnh đã ở đầu hoặc cuối vòng.";
        (vs[index], vs[j]) = (vs[j], vs[index]);
        return null;
    });

    /// <summary>
    /// Đổi vòng thành hình tròn, tâm ở mặt gốc theo 2 phương của khối (không có thì
    /// lấy mặt của đỉnh đầu). <paramref name="radius"/> rỗng thì lấy 200 theo đơn vị dài.
    /// </summary>
    public string? ToCircle(string solid, int loop, string radius = "") => EditLoop(solid, loop, (s, vs) =>
    {
        if (vs.Count == 1 && vs[0].Kind == "circle") return "Vòng đã là hình tròn.";
        var planes = TemplatePlanes();
        // Ưu tiên mặt gốc; không có thì lấy mặt của đỉnh đầu.
        var u = planes.FirstOrDefault(p => p.Origin && p.Axis == s.U)?.Id ?? vs.FirstOrDefault()?.U ?? "";
        var v = planes.FirstOrDefault(p => p.Origin && p.Axis == s.V)?.Id ?? vs.FirstOrDefault()?.V ?? "";
        if (u.Length == 0 || v.Length == 0) return "Không tìm được tâm cho hình tròn.";
        // A blank radius after `Expr` falls back to 200 in the length unit.
        var r = Expr(radius);
        vs.Clear();
        vs.Add(new FamilyEditVertex(0, "circle", u, v, "", "", r.Length > 0 ? r : $"200 {LenUnit}"));
        return null;
    });

    /// <summary>Đổi hình tròn thành 4 đỉnh quanh tâm cũ, lệch theo bán kính.</summary>
    public string? ToPolygon(string solid, int loop) => EditLoop(solid, loop, (_, vs) =>
    {
        // Only a loop that is exactly one circle vertex can be expanded.
        if (vs.Count != 1 || vs[0].Kind != "circle") return "Vòng không phải hình tròn.";
        var c = vs[0];
        vs.Clear();
        // All four points keep the circle's centre planes and differ only in their offsets from
        // `hne`; the sign order (-1,-1), (1,-1), (1,1), (-1,1) matches the corner order in
        // `RectPlanes`.
        foreach (var (su, sv) in new[] { (-1, -1), (1, -1), (1, 1), (-1, 1) })
            vs.Add(new FamilyEditVertex(vs.Count, "pt", c.U, c.V, hne(c.DU, c.R, su), hne(c.DV, c.R, sv), ""));
        return null;
    });

    /// <summary>Thêm 1 lỗ rỗng theo hình chữ nhật <paramref name="rect"/> (cách dựng như <see cref="AddSolid"/>).</summary>
    public string? AddHole(string solid, IReadOnlyList<string> rect)
    {
        var s = SolidObj(solid);
        if (s == null) return $"Không có khối \"{solid}\".";
        // Sketch profiles have no editable loops, so holes are refused on them.
        if (IsSketch(s)) return SketchMsg;
        var sv = ReadSolid(s);
        // The hole rectangle uses the solid's extrusion axis, not one taken from the rect planes.
        var bad = RectPlanes(sv.Axis, rect, out var loop);
        if (bad != null) return bad;
        return Do(() =>
        {
            var o = SolidObj(solid)!;
            // The `holes` array is created on the first hole.
            var holes = o["holes"] as JsonArray ?? (JsonArray)(o["holes"] = new JsonArray())!;
            holes.Add(loop);
            return null;
        });
    }

    /// <summary>
    /// `k` is 1-based, the same number as the loop index used by the vertex methods.
    /// </summary>
    public string? RemoveHole(string solid, int k)
    {
        var s = SolidObj(solid);
        if (s == null) return $"Không có khối \"{solid}\".";
        if (s["holes"] is not JsonArray holes || k < 1 || k > holes.Count)
            return $"Khối {solid} không có lỗ {k}.";
        return Do(() =>
        {
            var h = (JsonArray)SolidObj(solid)!["holes"]!;
            h.RemoveAt(k - 1);
            // Removing the last hole drops the `holes` key, so `LoopCount` goes back to 1 and no
            // empty array remains.
            if (h.Count == 0) SolidObj(solid)!.Remove("holes");
            return null;
        });
    }

    /// <summary>Tên hiển thị của 1 hình chiếu (theo <see cref="LineViews"/>).</summary>
    public static string LineViewName(string v)
        => LineViews.FirstOrDefault(x => x.Item1 == v).Item2 ?? v;

    /// <summary>Các ký hiệu đã vẽ của mẫu này.</summary>
    public IReadOnlyList<EvnovikSymbolSub> SymbolSubs
        => EvnovikTemplates.Get(TemplateId)?.Symbols.Where(s => s.Drawn).ToList() ?? [];

    /// <summary>Các ký hiệu đã vẽ trên hình chiếu <paramref name="view"/>.</summary>
    public List<EvnovikSymbolSub> SymbolSubsOf(string view)
        => SymbolSubs.Where(s => s.View == view).ToList();
}
