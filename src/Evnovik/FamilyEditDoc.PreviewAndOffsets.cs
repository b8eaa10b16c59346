/*
 * Holds part of an in-memory draft library document: it finds the section axis and view from the
 * template, stores a preview image, and keeps lookup tables for data kinds, reserved words, join
 * materials, line views and detail levels. The Rewrite* and Visit* helpers walk profile JSON,
 * which is either an array of loops or an object holding a circle. They pass each offset string or
 * two-element point to a callback carried in an OffsetPass or PointPass struct. The small edit
 * classes each hold a field name and text; Apply returns null on success or a user message on
 * rejection. TemplateBuild.Finish assembles a new document's JSON from the parameters, planes,
 * dimensions and type columns gathered earlier.
 */
namespace GalvoFen.Evnovik;

using System.Text.Json;
using System.Text.Json.Nodes;
using GalvoFen.Types;

/// <summary>Hồ sơ đang soạn thư viện: bản nháp JSON trên bộ nhớ, chưa ghi ra đâu.</summary>
public sealed partial class FamilyEditDoc
{
    /// <summary>
    /// Reads the template named by TemplateId, parses its JSON and returns the non-empty string S
    /// yields for section.axis. A missing template, a missing section object or an empty axis falls
    /// back to "z".
    /// </summary>
    public string SectionAxis()
    {
        // Swallows every exception, so malformed template JSON gives the "z" default instead of
        // failing the caller.
        try
        {
            var tpl = EvnovikTemplates.Get(TemplateId);
            if (tpl != null && JsonNode.Parse(tpl.Json) is JsonObject tt && tt["section"] is JsonObject se)
            {
                string sax = S(se["axis"]);
                if (sax is { Length: > 0 } ) return sax;
            }
        }
        catch { }
        return "z";
    }

    /// <summary>
    /// Maps the section axis to a view name: "x" gives "side", "y" gives "front", and anything
    /// else, including the default "z", gives "plan".
    /// </summary>
    public string SectionView()
    {
        string mk = "plan";
{
            string a = SectionAxis();
            mk = a == "x" ? "side" : a == "y" ? "front" : "plan";
        }
        return mk;
    }

    /// <summary>Ảnh xem thử (png).</summary>
    public void SetPreview(byte[]? png)
    {
        // Stores an empty array as null, so Preview is either null or non-empty.
        Preview = png?.Length > 0 ? png : null;
    }

    /// <summary>Kiểu dữ liệu hợp lệ.</summary>
    public static readonly string[] DataKinds = ["length", "angle", "number", "integer", "bool", "text", "material"];

    /// <summary>
    /// Display names keyed by the same strings as DataKinds; ordinal comparison makes the keys
    /// case-sensitive.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> DataNames = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["length"] = "Chiều dài",
        ["angle"] = "Góc",
        ["number"] = "Số",
        ["integer"] = "Số nguyên",
        ["bool"] = "Có hoặc không",
        ["text"] = "Chữ",
        ["material"] = "Vật liệu",
    };

    /// <summary>Từ khoá, đơn vị và hàm không dùng làm tên biến.</summary>
    public static readonly HashSet<string> Reserved = new(StringComparer.Ordinal)
    {
        "mm", "cm", "m", "deg", "rad", "if", "and", "or", "not", "min", "max", "abs", "sqrt",
        "round", "roundup", "rounddown", "sin", "cos", "tan", "asin", "acos", "atan", "pi",
        "true", "false", "L",
    };

    /// <summary>
    /// ASCII letter first, then letters, digits or underscores; "w1_a" matches, while "1w" and "_w"
    /// do not.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex KeyRe =
        new("^[A-Za-z][A-Za-z0-9_]*$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Exactly 32 lowercase hex digits, the same shape Finish produces with Guid "N" formatting.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex HexId =
        new("^[0-9a-f]{32}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    private static readonly System.Globalization.CultureInfo Vn = System.Globalization.CultureInfo.GetCultureInfo("vi-VN");

    private static readonly JsonSerializerOptions WriteOpt = new()
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public static readonly string[] JoinMats = ["concrete", "masonry", "other"];

    public static readonly IReadOnlyDictionary<string, string> JoinMatNames = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["concrete"] = "Bê tông đổ tại chỗ",
        ["masonry"] = "Khối xây",
        ["other"] = "Khác (không nối)",
    };

    /// <summary>
    /// Group 1 is the signed number with '.' or ',' as decimal mark, group 2 the optional unit. For
    /// example, " 1,5 m " gives "1,5" and "m", while "5." fails because a digit must follow the
    /// mark.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex LenRe =
        new(@"^\s*([-+]?[0-9]*[.,]?[0-9]+)\s*(mm|cm|m)?\s*$",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches zero-valued text such as "0", "-0.00 mm" or ".0"; every part is optional, so an
    /// empty or whitespace-only string matches too.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex ZeroRe =
        new(@"^\s*[-+]?0*(\.0*)?\s*(mm|cm|m)?\s*$",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    public static readonly (string, string)[] LineViews = [("plan", "Mặt bằng"), ("front", "Mặt đứng")];

    /// <summary>
    /// Its length is compared in LineFieldEdit, where a selection covering every level drops the
    /// "lod" key.
    /// </summary>
    public static readonly (string Key, string Text)[] Lods = [("coarse", "Thô"), ("medium", "Vừa"), ("fine", "Chi tiết")];

    /// <summary>Viết lại một trường chữ của đối tượng qua bộ đổi biểu thức.</summary>
    private static void RewriteText(JsonObject o, string k, string where, ref OffsetPass pass)
    {
        // Rewrites only non-empty string values, and assigns only when the callback returns a
        // different string, so unchanged nodes stay as they were.
        if (o[k] is JsonValue v && v.TryGetValue<string>(out var s) && s.Length > 0)
        { var n = pass.Rewrite(where, s); if (n != s) o[k] = n; }
    }

    /// <summary>
    /// Expects an object with a "d" array; each non-empty string element goes through the callback
    /// with ", khoảng dời" appended to the location text. Non-string elements are skipped.
    /// </summary>
    private static void RewriteOffsets(JsonNode? v, string where, ref OffsetPass pass)
    {
        if (v is JsonObject p && p["d"] is JsonArray d)
            for (int j = 0; j < d.Count; j++)
                if (d[j] is JsonValue e && e.TryGetValue<string>(out var x) && x.Length > 0)
                { var n = pass.Rewrite(where + ", khoảng dời", x); if (n != x) d[j] = n; }
    }

    /// <summary>
    /// For a loop array, a loop holding an "arc" object has only the arc centre's offsets
    /// rewritten, not its own "d". For a circle object, the centre offsets and then the radius text
    /// are rewritten. Any other shape is ignored.
    /// </summary>
    private static void RewriteProfile(JsonNode? L, string where, ref OffsetPass pass)
    {
        if (L is JsonArray loops)
        {
            foreach (var loop in loops)
            {
                if (loop is JsonObject l && l["arc"] is JsonObject arc) { RewriteOffsets(arc["c"], where + ", tâm cung", ref pass); continue; }
                RewriteOffsets(loop, where, ref pass);
            }
            return;
        }
        if (L is JsonObject o && o["circle"] is JsonObject cir) { RewriteOffsets(cir["c"], where + ", tâm", ref pass); RewriteText(cir, "r", where + ", bán kính", ref pass); }
    }

    /// <summary>
    /// Accepts either a bare two-element array or an object whose "at" is a two-element array;
    /// arrays of any other length are not visited.
    /// </summary>
    private static void VisitPoint(JsonNode? v, ref PointPass pass)
    {
        if (v is JsonArray p && p.Count == 2) { pass.Visit(p); return; }
        if (v is JsonObject o && o["at"] is JsonArray at && at.Count == 2) pass.Visit(at);
    }

    /// <summary>Duyệt các điểm của viền (các vòng, tâm cung, tâm tròn).</summary>
    private static void VisitProfile(JsonNode? L, ref PointPass pass)
    {
        // Mirrors RewriteProfile's traversal, but hands point arrays to the visitor; for arc loops
        // only the centre point is visited.
        if (L is JsonArray loops)
            foreach (var loop in loops)
            {
                if (loop is JsonObject l && l["arc"] is JsonObject arc) { VisitPoint(arc["c"], ref pass); continue; }
                VisitPoint(loop, ref pass);
            }
        else if (L is JsonObject o && o["circle"] is JsonObject cir) VisitPoint(cir["c"], ref pass);
    }

    /// <summary>Nối thêm một khoảng dời có dấu vào biểu thức cũ.</summary>
    internal static string AddOffset(string baseD, string r, int sign)
    {
        // Parenthesises r so its own operators keep their grouping: AddOffset("a", "b-c", -1)
        // gives "a + -(b-c)". An empty base gives "(b-c)" alone, and a sign of zero counts as
        // positive.
        string t = (sign < 0 ? "-(" : "(") + r + ")";
        return baseD.Length > 0 ? baseD + " + " + t : t;
    }

    /// <summary>Sửa một trường của đỉnh vật rắn trong danh sách.</summary>
    private sealed class SolidVertexEdit
    {
        public int index;
        public string field;
        public FamilyEditDoc doc;
        public string text;
        /// <summary>
        /// Vertices are records replaced with a with-expression in the list. The guarded "kind" and
        /// "r" cases must come before their unguarded twins, which catch the remaining vertex
        /// kinds.
        /// </summary>
        public string Apply(FamilyEditSolid s, List<FamilyEditVertex> vs)
        {
            if (index < 0 || index >= vs.Count) return "Không có đỉnh này.";
            var v = vs[index];
            switch (field)
            {
                case "u" or "v":
                {
                    // The chosen plane must lie on the axis the solid uses for that column, so a
                    // "u" column accepts only planes whose Axis equals s.U.
                    string want = field == "u" ? s.U : s.V;
                    var p = doc.Plane(text);
                    if (p == null) return "Không có mặt \"" + text + "\".";
                    if (p.Axis != want) return "Cột này cần mặt phương " + AxisName(want) + " (mặt " + text + " phương " + AxisName(p.Axis) + ").";
                    vs[index] = field == "u" ? v with { U = text } : v with { V = text };
                    return null;
                }
                // Stores the result of doc.Expr rather than the raw text.
                case "du": vs[index] = v with { DU = doc.Expr(text) }; return null;
                case "dv": vs[index] = v with { DV = doc.Expr(text) }; return null;
                case "kind" when v.Kind != "circle":
                {
                    if (text is not ("pt" or "ccw" or "cw")) return "Kiểu đỉnh phải là đỉnh, tâm cung ngược kim hoặc tâm cung thuận kim.";
                    vs[index] = v with { Kind = text };
                    return null;
                }
                case "kind": return "Hình tròn: đổi thành đa giác trước.";
                case "r" when v.Kind == "circle":
                {
                    string re = doc.Expr(text);
                    // An empty expression is rejected because a circle has no size without a
                    // radius.
                    if (re.Length == 0) return "Hình tròn cần bán kính (số theo " + doc.LenUnit + " hoặc công thức).";
                    vs[index] = v with { R = re };
                    return null;
                }
                case "r": return "Chỉ hình tròn mới có bán kính.";
                default: return "Không có trường \"" + field + "\".";
            }
        }
    }

    /// <summary>Sửa một trường của đường.</summary>
    private sealed class LineFieldEdit
    {
        public string text;
        public FamilyEditDoc doc;
        public string id;
        public string field;
        public List<string> lod;
        /// <summary>
        /// Plain string equality, so the match is case-sensitive.
        /// </summary>
        public bool HasKey(EvnovikSymbolSub s) => s.Key == text;
        /// <summary>
        /// Always returns null, writing straight into the object that doc.LineObj returns for the
        /// id.
        /// </summary>
        public string Apply()
        {
            var o = doc.LineObj(id);
            switch (field)
            {
                // Only the exact text "true" is stored; any other value removes the key, so an
                // absent key means an open line.
                case "closed": if (text == "true") o["closed"] = true; else o.Remove("closed"); break;
                case "when": if (text.Length == 0) o.Remove("when"); else o["when"] = text; break;
                // When the selection count equals the number of levels (three), the key is
                // dropped; a smaller selection is written as an array of its keys.
                case "lod": if (lod.Count == Lods.Length) o.Remove("lod"); else o["lod"] = new JsonArray(lod.Select(x => (JsonNode)JsonValue.Create(x)).ToArray()); break;
                default: o[field] = text; break;
            }
            return null;
        }
    }

    /// <summary>Sửa một trường của đỉnh đường trong danh sách.</summary>
    private sealed class LineVertexEdit
    {
        public int index;
        public string field;
        public FamilyEditDoc doc;
        public string text;
        public string Apply(FamilyEditLine l, List<FamilyEditVertex> vs)
        {
            if (index < 0 || index >= vs.Count) return "Không có đỉnh này.";
            var v = vs[index];
            switch (field)
            {
                case "u" or "v":
                {
                    string want = field == "u" ? l.U : l.V;
                    var p = doc.Plane(text);
                    if (p == null) return "Không có mặt \"" + text + "\".";
                    if (p.Axis != want) return "Cột này cần mặt phương " + AxisName(want) + " (mặt " + text + " phương " + AxisName(p.Axis) + ").";
                    vs[index] = field == "u" ? v with { U = text } : v with { V = text };
                    return null;
                }
                case "du": vs[index] = v with { DU = doc.Expr(text) }; return null;
                case "dv": vs[index] = v with { DV = doc.Expr(text) }; return null;
                case "kind":
                {
                    if (text is not ("pt" or "ccw" or "cw")) return "Kiểu phải là đỉnh, tâm cung ngược kim hoặc tâm cung thuận kim.";
                    if (text != "pt")
                    {
                        // An arc centre needs "pt" vertices on both sides. On a closed line the
                        // neighbours wrap around: with three vertices, index 0 takes vs[2] as
                        // prev. On an open line, index 0 has no prev and is rejected.
                        bool open = !l.Closed; int ne = vs.Count;
                        var prev = index > 0 ? vs[index - 1] : open ? null : vs[ne - 1];
                        var next = index < ne - 1 ? vs[index + 1] : open ? null : vs[0];
                        if (prev == null || next == null || prev.Kind != "pt" || next.Kind != "pt")
                            return "Tâm cung phải nằm giữa 2 đỉnh (cung nối đỉnh trước với đỉnh sau).";
                    }
                    // Switching back to "pt" skips the neighbour check and is always accepted.
                    vs[index] = v with { Kind = text };
                    return null;
                }
                default: return "Không có trường \"" + field + "\".";
            }
        }
    }

    /// <summary>Dựng hồ sơ mới từ mẫu: tham số, mặt, kích thước và một kiểu mặc định.</summary>
    private sealed partial class TemplateBuild
    {
        /// <summary>
        /// Returns the id of the first plane on that axis flagged Origin, or null if there is none.
        /// </summary>
        public string OriginOf(string ax) => tp.FirstOrDefault(p => p.Axis == ax && p.Origin)?.Id;
        /// <summary>
        /// Pre-increments nd, so each call returns a new id one higher than the last.
        /// </summary>
        public string NextDimId() => "d" + (++nd);
        /// <summary>
        /// A type parameter with a minimum of 50; its default also becomes a column of the single
        /// type row built in Finish.
        /// </summary>
        public void AddParam(string pk, string pn, double pv)
        {
            pars.Add(new JsonObject { ["key"] = pk, ["name"] = pn, ["kind"] = "family", ["by"] = "type", ["data"] = "length", ["group"] = "Kích thước", ["default"] = pv, ["min"] = 50 });
            cols.Add((pk, pv));
        }
        /// <summary>
        /// Instance parameters get a minimum of 300 and add no type column.
        /// </summary>
        public void AddInstanceParam(string pk, string pn, double pv)
            => pars.Add(new JsonObject { ["key"] = pk, ["name"] = pn, ["kind"] = "family", ["by"] = "instance", ["data"] = "length", ["group"] = "Kích thước", ["default"] = pv, ["min"] = 300 });
        public void AddPlane(string pid, string pn, string pax)
            => planes.Add(new JsonObject { ["id"] = pid, ["name"] = pn, ["axis"] = pax, ["ref"] = "strong" });
        public bool IsExtPlane(FamilyEditPlane p) => p.Axis == ext && p.Id != driven.Id;
        public FamilyEditDoc Finish(JsonArray sol)
        {
            // Row key joins column values with "x" using at most three decimals in invariant
            // culture; defaults 200 and 2400.5 give "200x2400.5".
            string rk = string.Join("x", cols.Select(c => c.V.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)));
            // A row holds the key first, then one value per column in cols order, matching the
            // "cols" array.
            var row = new JsonArray { rk };
            foreach (var c in cols) row.Add(c.V);
            string wb = t.Word.Length > 0 ? t.Word : t.Name.ToLowerInvariant();
            string idc = EvnovikNaming.LastIdc;
            string code = EvnovikNaming.Compose(idc, "", EvnovikNaming.TypeCode(t, t.LoadBearingDefault), "", "");
            var o = new JsonObject
            {
                ["format"] = "innofamily/3",
                ["id"] = System.Guid.NewGuid().ToString("N"),
                ["rev"] = 1,
                ["name"] = !string.IsNullOrWhiteSpace(name) ? name.Trim() : (code.Length > 0 ? code : "Thư viện " + wb + " mới"),
                ["desc"] = "Soạn từ mẫu " + t.Name + ".",
                ["author"] = EvnovikNaming.LastAuthor,
                ["template"] = new JsonObject { ["id"] = t.Id, ["version"] = t.Version },
                ["units"] = new JsonObject { ["length"] = "mm", ["angle"] = "deg" },
                ["params"] = pars,
                ["planes"] = planes,
                ["dims"] = dims,
                ["rules"] = new JsonArray(),
                ["solids"] = sol,
                ["types"] = new JsonObject
                {
                    ["cols"] = new JsonArray(cols.Select(c => (JsonNode)JsonValue.Create(c.K)).ToArray()),
                    ["rows"] = new JsonArray { row },
                    ["default"] = rk,
                },
            };
            // The naming block is added only when a non-empty idc is known.
            if (idc.Length > 0) o["naming"] = new JsonObject { ["idc"] = idc };
            if (t.LoadBearingMode == "choice") o["loadBearing"] = t.LoadBearingDefault;
            if (t.Layers)
            {
                // Serialises and reparses because CoreCandidates reads a JsonElement; "core" is
                // set only when exactly one candidate is found.
                using var cd = System.Text.Json.JsonDocument.Parse(o.ToJsonString());
                var cc = EvnovikFamily.CoreCandidates(cd.RootElement, t, null);
                if (cc.Count == 1) o["core"] = cc[0];
            }

            // Builds the document from indented JSON and marks it new, with an empty saved
            // snapshot.
            return new FamilyEditDoc(o.ToJsonString(WriteOpt), null, null, null) { _savedJson = "", _isNew = true };
        }
    }

    /// <summary>
    /// Carries the rewrite callback, which receives the location text and the current string and
    /// returns the replacement; it is passed by ref through the profile helpers.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private struct OffsetPass
    {
        public System.Func<string, string, string> Rewrite;
    }

    /// <summary>
    /// The visitor receives the live two-element JsonArray, so it can read or change the
    /// coordinates in place.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private struct PointPass
    {
        public System.Action<JsonArray> Visit;
    }
}
