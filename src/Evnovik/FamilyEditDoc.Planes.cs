using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalvoFen.Evnovik;

/// Soft edit of a family source — the structure tab's editor.
/// Edits the JSON tree directly, so every field the view doesn't know
/// round-trips untouched. Actions:
///   planes: add a free plane by a signed distance to a reference plane
///   dims:   span value between two planes, equality run across parallel planes
public sealed partial class FamilyEditDoc
{
    /// The source's planes plus the base template's always-on planes (display
    /// only — the editor never writes them into the source).
    public IReadOnlyList<FamilyEditPlane> Planes => [.. TemplatePlanes(), .. Arr("planes").OfType<JsonObject>().Select(p => new FamilyEditPlane(
        S(p["id"]), S(p["name"]), S(p["axis"]), S(p["ref"]), false, false, ""))];

    public FamilyEditPlane Plane(string id) => Planes.FirstOrDefault(p => p.Id == id);
    public List<string> PlanesOn(string axis) =>
        Planes.Where(p => p.Axis == axis).Select(p => p.Id).ToList();

    private JsonObject PlaneObj(string id) => Arr("planes").OfType<JsonObject>().FirstOrDefault(p => S(p["id"]) == id);

    /// Mã mặt: chữ cái không dấu/số/gạch dưới, không trùng. Trả thông báo lỗi.
    public string CheckPlaneId(string id, string except = null)
    {
        // Null is checked as an empty string, and that fails the pattern.
        if (!KeyRe.IsMatch(id ?? ""))
            return $"Mã mặt \"{id}\" không hợp lệ: chữ cái không dấu, chữ số, gạch dưới, bắt đầu bằng chữ cái.";
        if (id != except && Planes.Any(p => p.Id == id))
            return $"Đã có mặt mã \"{id}\".";
        return null;
    }

    /// Formula or length → stored form: a pure number in the source's lenUnit
    /// gains its unit; anything else stays as typed.
    public string Expr(string text)
    {
        var t = (text ?? "").Trim();
        if (t.Length == 0) return "";
        // A pure number gets at most six decimals with the invariant culture and the unit
        // appended, so "12.5" becomes "12.5 mm" when LenUnit is mm. Any text that does not parse
        // as a number is stored exactly as typed.
        return TryNum(t, out var d) ? $"{d.ToString("0.######", CultureInfo.InvariantCulture)} {LenUnit}" : t;
    }

    /// New free plane at a signed distance from a reference plane: a plane plus one dim.
    public string AddPlane(string id, string name, string refPlane, string distance, string refKind = "weak")
    {
        id = (id ?? "").Trim();
        name = (name ?? "").Trim();
        var err = CheckPlaneId(id);
        if (err != null) return err;
        var rp = Plane(refPlane);
        if (rp == null) return $"Không có mặt \"{refPlane}\".";
        if (refKind != "strong" && refKind != "weak") return "Tham chiếu phải là mạnh hoặc yếu.";
        var t = (distance ?? "").Trim();
        if (t.Length == 0) return $"Gõ khoảng cách tới mặt {refPlane} (số theo {LenUnit} hoặc công thức).";
        var from = refPlane; var to = id; var value = Expr(t);
        if (TryNum(t, out var d))
        {
            // A number closer to zero than 1e-9 would place the new plane on its reference plane,
            // so it is refused. Formulas skip this check because their value is not known here.
            if (Math.Abs(d) < 1e-9) return $"Khoảng cách phải khác 0 (mặt mới trùng mặt {refPlane}).";
            // A negative distance is stored as a positive span with the ends swapped, so -300 from
            // A becomes a span from the new plane to A with value "300 <unit>". A formula is never
            // negated and is kept as typed with from = the reference plane.
            if (d < 0) { from = id; to = refPlane; value = Expr(Num0(-d)); }
        }
        return Do(() =>
        {
            Arr("planes").Add(new JsonObject { ["id"] = id, ["name"] = name.Length > 0 ? name : id, ["axis"] = rp.Axis, ["ref"] = refKind });
            Arr("dims").Add(new JsonObject { ["id"] = FreeDimId(), ["from"] = from, ["to"] = to, ["value"] = value });
            return null;
        });
    }

    private static string Num0(double d) => d.ToString("0.######", CultureInfo.InvariantCulture);

    /// Everything that still uses a plane: dims, solids (extrusion faces or
    /// profile) and symbol lines.
    public List<string> PlaneUses(string id)
    {
        var uses = new List<string>();
        foreach (var d in Arr("dims").OfType<JsonObject>())
        {
            // A dim counts as a use if the plane is its from or its to, or if it appears anywhere
            // in its eq run.
            if (S(d["from"]) != id && S(d["to"]) != id
                && (d["eq"] is not JsonArray e || !e.Any(x => S(x) == id))) continue;
            uses.Add($"Kích thước {S(d["id"])}");
        }
        foreach (var s in Arr("solids").OfType<JsonObject>())
        {
            if (S(s["from"]) == id || S(s["to"]) == id) uses.Add($"Khối {S(s["id"])} (mặt đùn)");
            var inLoop = false;
            VisitPoints(s, a => { if (S(a[0]) == id || S(a[1]) == id) inLoop = true; });
            if (inLoop) uses.Add($"Khối {S(s["id"])} (biên dạng)");
        }
        foreach (var l in LineObjs())
        {
            var inPath = false;
            VisitLinePoints(l, a => { if (S(a[0]) == id || S(a[1]) == id) inPath = true; });
            if (inPath) uses.Add($"Nét ký hiệu {S(l["id"])}");
        }
        return uses;
    }

    private IEnumerable<JsonObject> LineObjs() =>
        _root["lines"] is JsonArray a ? a.OfType<JsonObject>() : [];

    /// Visit every point of a line path; for an arc, its centre.
    private static void VisitLinePoints(JsonObject l, Action<JsonArray> f)
    {
        if (l["path"] is not JsonArray path) return;
        foreach (var pt in path)
            if (pt is JsonObject o && o["arc"] is JsonObject arc)
            {
                // An arc has only its centre checked here. A bare [a, b] pair and an { at: [a, b]
                // } object are both accepted.
                if (arc["c"] is JsonArray c && c.Count == 2) f(c);
                else if (arc["c"] is JsonObject o3 && o3["at"] is JsonArray a3 && a3.Count == 2) f(a3);
            }
            else if (pt is JsonArray a2 && a2.Count == 2) f(a2);
            else if (pt is JsonObject o2 && o2["at"] is JsonArray a && a.Count == 2) f(a);
    }

    /// Visit every point of a solid's profile and its holes.
    private static void VisitPoints(JsonObject s, Action<JsonArray> f)
    {
        // Each point of a profile or hole loop is visited when it is a two-element array.
        // Object-form profiles are skipped here.
        void point(JsonNode n) { if (n is JsonArray a && a.Count == 2) f(a); }
        void loop(JsonNode n) { if (n is JsonArray lp) foreach (var pt in lp) point(pt); }
        loop(s["profile"]);
        if (s["holes"] is JsonArray h) foreach (var l in h) loop(l);
    }

    /// Đổi MÃ hiện: mọi tham chiếu (kích thước, khối, ký hiệu) đổi theo.
    public string RenamePlane(string oldId, string newId)
    {
        newId = (newId ?? "").Trim();
        var p = Plane(oldId);
        if (p == null) return $"Không có mặt \"{oldId}\".";
        if (p.Template) return $"Mặt {oldId} là mặt của mẫu: không đổi mã được.";
        // Renaming a plane to its own id does nothing and is not an error.
        if (newId == oldId) return null;
        // The old id is passed as the exception, so the plane's own current id does not count as a
        // clash.
        var err = CheckPlaneId(newId, oldId);
        if (err != null) return err;
        return Do(() =>
        {
            // Template planes are refused above, so this plane object always exists in the source
            // and the lookup is not null.
            PlaneObj(oldId)["id"] = newId;
            foreach (var d in Arr("dims").OfType<JsonObject>())
            {
                if (S(d["from"]) == oldId) d["from"] = newId;
                if (S(d["to"]) == oldId) d["to"] = newId;
                // Every entry in an equality run that matches the old id is replaced, not only the
                // first one.
                if (d["eq"] is JsonArray e) for (var i = 0; i < e.Count; i++)
                        if (S(e[i]) == oldId) e[i] = newId;
            }
            foreach (var s in Arr("solids").OfType<JsonObject>())
            {
                if (S(s["from"]) == oldId) s["from"] = newId;
                if (S(s["to"]) == oldId) s["to"] = newId;
                VisitPoints(s, a => { for (var i = 0; i < 2; i++) if (S(a[i]) == oldId) a[i] = newId; });
            }
            foreach (var l in LineObjs())
                VisitLinePoints(l, a => { for (var i = 0; i < 2; i++) if (S(a[i]) == oldId) a[i] = newId; });
            return null;
        });
    }

    /// Đổi tên hiển thị hoặc tham chiếu mạnh/yếu của mặt nguồn.
    public string SetPlane(string id, string field, string text)
    {
        var p = Plane(id);
        if (p == null) return $"Không có mặt \"{id}\".";
        if (p.Template) return $"Mặt {id} là mặt của mẫu: chỉ xem.";
        text = (text ?? "").Trim();
        if (field == "name" && text.Length == 0) return "Mặt cần có tên hiện.";
        if (field == "ref" && text != "strong" && text != "weak") return "Tham chiếu phải là mạnh hoặc yếu.";
        // This runs after the name and ref checks, so any other field is refused here before
        // anything is written.
        if (field is not ("name" or "ref")) return $"Không có trường \"{field}\".";
        return Do(() => { PlaneObj(id)[field] = text; return null; });
    }

    /// Xoá mặt nguồn: không xoá được khi đang dùng; bỏ kích thước cạnh nó, rút
    /// mặt khỏi chia đều (dưới 3 mặt là bỏ hẳn kích thước đó).
    public string RemovePlane(string id)
    {
        var p = Plane(id);
        if (p == null) return $"Không có mặt \"{id}\".";
        if (p.Template) return $"Mặt {id} là mặt của mẫu: không xoá được.";
        // Dims are left out of this check because removing the plane also removes or trims them
        // below. Only solids and symbol lines block the removal.
        var uses = PlaneUses(id).Where(u => u.StartsWith("Khối ", StringComparison.Ordinal)
            || u.StartsWith("Nét ký hiệu ", StringComparison.Ordinal)).ToList();
        if (uses.Count > 0)
            return $"Mặt {id} đang dùng ở: {string.Join(", ", uses.Take(6))}{(uses.Count > 6 ? "..." : "")}. Sửa các khối, nét đó trước.";
        return Do(() =>
        {
            var dims = Arr("dims");
            // The list is copied before the loop because dims are removed from the array while it
            // is being walked.
            foreach (var d in dims.OfType<JsonObject>().ToList())
            {
                // A span that has this plane at either end cannot survive without it, so the whole
                // dim is removed.
                if (S(d["from"]) == id || S(d["to"]) == id) { dims.Remove(d); continue; }
                if (d["eq"] is not JsonArray e || !e.Any(x => S(x) == id)) continue;
                var keep = e.Select(S).Where(x => x != id).ToList();
                // An equality run still needs three planes after this one is taken out. For
                // example, A,B,C,D without C keeps A,B,D, while A,B,C without B drops the dim.
                if (keep.Count >= 3) d["eq"] = new JsonArray(keep.Select(x => (JsonNode)JsonValue.Create(x)).ToArray());
                else dims.Remove(d);
            }
            // The plane is removed last, after every dim that refers to it has been removed or
            // trimmed.
            Arr("planes").Remove(PlaneObj(id));
            return null;
        });
    }

    private string AxisOfPlane(string id) => Plane(id)?.Axis ?? "";

    /// The source's dims, parallel spans only: from/to/value, or a run of
    /// planes that must be equally spaced (Eq). Each row knows its axis.
    public IReadOnlyList<FamilyEditDim> Dims => Arr("dims").OfType<JsonObject>().Select(d =>
    {
        var eq = d["eq"] is JsonArray a ? a.Select(S).ToList() : null;
        // An equality run takes its axis from its first plane, and a span takes it from its from
        // plane. An unknown plane gives an empty axis.
        var anchor = eq?.FirstOrDefault() ?? S(d["from"]);
        return new FamilyEditDim(S(d["id"]), S(d["from"]), S(d["to"]), ExText(d["value"]), eq, AxisOfPlane(anchor));
    }).ToList();

    private JsonObject DimObj(string id) => Arr("dims").OfType<JsonObject>().FirstOrDefault(d => S(d["id"]) == id);

    /// A dim's value as writable text: a string as is, a number formatted.
    private static string ExText(JsonNode n)
    {
        if (n is not JsonValue v) return "";
        if (v.TryGetValue<string>(out var s)) return s;
        // A numeric value is shown in the same six-decimal form as Expr but without a unit. A
        // value that is neither a string nor a number shows as empty.
        return D(v) is { } d ? Num0(d) : "";
    }

    /// Next free dim id: d1, d2, ...
    public string FreeDimId()
    {
        var taken = Arr("dims").OfType<JsonObject>().Select(d => S(d["id"])).ToHashSet(StringComparer.Ordinal);
        // The search stops at d9999, then falls back to a random six-character suffix so that an
        // id is always returned.
        for (var n = 1; n < 10000; n++) if (!taken.Contains($"d{n}")) return $"d{n}";
        return "d" + Guid.NewGuid().ToString("N")[..6];
    }

    private string CheckPair(string from, string to)
    {
        var pf = Plane(from);
        var pt = Plane(to);
        if (pf == null) return $"Không có mặt \"{from}\".";
        if (pt == null) return $"Không có mặt \"{to}\".";
        // The id checks come before the self-loop check, so a missing plane is reported first.
        if (from == to) return "Kích thước nối 1 mặt với chính nó.";
        if (pf.Axis != pt.Axis)
            return $"Mặt {from} (phương {AxisName(pf.Axis)}) và {to} (phương {AxisName(pt.Axis)}) không song song.";
        return null;
    }

    private string CheckEq(IReadOnlyList<string> ids)
    {
        if (ids.Count < 3) return "Chia đều cần từ 3 mặt.";
        // A repeated plane is refused, because it would take up two slots in the run.
        if (ids.Distinct().Count() != ids.Count) return "Chia đều nhắc 1 mặt 2 lần.";
        foreach (var id in ids)
            if (Plane(id) == null) return $"Không có mặt \"{id}\".";
        var ax = AxisOfPlane(ids[0]);
        if (ids.Any(id => AxisOfPlane(id) != ax)) return "Các mặt của chia đều phải song song.";
        return null;
    }

    /// <summary>
    /// Commas, semicolons, spaces and tabs all separate ids, so "A, B;C" gives A, B and C.
    /// </summary>
    public static List<string> SplitIds(string text) =>
        (text ?? "").Split([',', ';', ' ', '\t'], StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim()).Where(x => x.Length > 0).ToList();

    public string AddDim(string from, string to, string value)
    {
        var err = CheckPair(from, to);
        if (err != null) return err;
        var v = Expr(value);
        if (v.Length == 0) return $"Kích thước cần giá trị (số theo {LenUnit} hoặc công thức).";
        return Do(() =>
        {
            Arr("dims").Add(new JsonObject { ["id"] = FreeDimId(), ["from"] = from, ["to"] = to, ["value"] = v });
            return null;
        });
    }

    public string AddEq(IReadOnlyList<string> ids)
    {
        var err = CheckEq(ids);
        if (err != null) return err;
        return Do(() =>
        {
            Arr("dims").Add(new JsonObject
            {
                ["id"] = FreeDimId(),
                ["eq"] = new JsonArray(ids.Select(x => (JsonNode)JsonValue.Create(x)).ToArray()),
            });
            return null;
        });
    }

    /// Sửa kích thước: from/to/value cho khoảng, eq cho chia đều.
    public string SetDim(string id, string field, string text)
    {
        var d = Dims.FirstOrDefault(x => x.Id == id);
        if (d == null) return $"Không có kích thước \"{id}\".";
        text = (text ?? "").Trim();
        switch (field)
        {
            case "from":
            case "to":
                // An equality run has no from/to pair. Its planes are edited through the "eq"
                // field instead.
                if (d.IsEq) return $"Kích thước {id} là chia đều: sửa danh sách mặt.";
                // Only the changed end is checked against the dim's current other end, so both
                // planes must stay parallel.
                var err = field == "from" ? CheckPair(text, d.To) : CheckPair(d.From, text);
                if (err != null) return err;
                return Do(() => { DimObj(id)[field] = text; return null; });
            case "value":
                if (d.IsEq) return $"Kích thước {id} là chia đều: không có giá trị.";
                var v = Expr(text);
                if (v.Length == 0) return $"Kích thước cần giá trị (số theo {LenUnit} hoặc công thức).";
                return Do(() => { DimObj(id)["value"] = v; return null; });
            case "eq":
                if (!d.IsEq) return $"Kích thước {id} không phải chia đều.";
                var ids = SplitIds(text);
                var e = CheckEq(ids);
                if (e != null) return e;
                return Do(() =>
                {
                    DimObj(id)["eq"] = new JsonArray(ids.Select(x => (JsonNode)JsonValue.Create(x)).ToArray());
                    return null;
                });
            default:
                return $"Không có trường \"{field}\".";
        }
    }

    public string RemoveDim(string id)
    {
        // DimObj is looked up again inside Do, so the same id is resolved both times.
        if (DimObj(id) == null) return $"Không có kích thước \"{id}\".";
        return Do(() => { Arr("dims").Remove(DimObj(id)); return null; });
    }

    // ---- solids -------------------------------------------------------------

    private JsonObject SolidObj(string id) => Arr("solids").OfType<JsonObject>().FirstOrDefault(s => S(s["id"]) == id);

    private FamilyEditSolid ReadSolid(JsonObject s)
    {
        var axis = AxisOfPlane(S(s["from"]));
        // A solid whose from plane is missing takes its axis from its to plane. If neither is
        // found, the axis stays empty.
        if (axis.Length == 0) axis = AxisOfPlane(S(s["to"]));
        var (u1, u2) = PairOf(axis);
        return new FamilyEditSolid(
            S(s["id"]), S(s["name"]), S(s["kind"]) == "void" ? "void" : "solid",
            S(s["cuts"]), S(s["from"]), S(s["to"]), S(s["when"]), S(s["mat"]),
            axis, u1, u2, (s["holes"] as JsonArray)?.Count ?? 0, s["profile"] is JsonObject);
    }

    /// The source's solids, in source order.
    public IReadOnlyList<FamilyEditSolid> Solids => Arr("solids").OfType<JsonObject>().Select(ReadSolid).ToList();

    public FamilyEditSolid Solid(string id) => SolidObj(id) is { } s ? ReadSolid(s) : null;

    /// The source's material parameters.
    public List<string> MaterialParams =>
        Params.Where(p => p.Data == "material").Select(p => p.Key).ToList();

    /// Mã khối: chữ cái không dấu/số/gạch dưới, không trùng. Trả thông báo lỗi.
    public string CheckSolidId(string id, string except = null)
    {
        if (!KeyRe.IsMatch(id ?? ""))
            return $"Mã khối \"{id}\" không hợp lệ: chữ cái không dấu, chữ số, gạch dưới, bắt đầu bằng chữ cái.";
        if (id != except && SolidObj(id) != null)
            return $"Đã có khối mã \"{id}\".";
        return null;
    }

    /// First free id of the form <base><n> — "Khoi" gives Khoi2, Khoi3...
    public string FreeSolidId(string baseId)
    {
        // A base id that is not valid falls back to "Khoi". The bare base id is used first, and
        // numbering starts at 2.
        if (!KeyRe.IsMatch(baseId ?? "")) baseId = "Khoi";
        if (SolidObj(baseId) == null) return baseId;
        for (var n = 2; n < 10000; n++) if (SolidObj($"{baseId}{n}") == null) return $"{baseId}{n}";
        // After Khoi9999 is taken, the id ends with a random four-character suffix instead.
        return baseId + Guid.NewGuid().ToString("N")[..4];
    }
}
