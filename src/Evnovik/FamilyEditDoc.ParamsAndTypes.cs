/*
 * Edits a family document held as JSON: its parameters, a type table, validation rules, a
 * read-only geometry listing and the identifiers inside expressions. Each public edit method
 * checks its input first and returns an error message, or null when it succeeds. The change itself
 * runs in a lambda passed to Do, which also returns null or an error. The type table keeps a
 * "cols" list and "rows" arrays, where cell 0 is the type name and column i sits at cell i+1.
 * Parameter edits end with SyncCols, so the columns follow the parameters that are set by type and
 * are not computed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;

namespace GalvoFen.Evnovik;

public sealed partial class FamilyEditDoc
{
    /// <summary>
    /// Checks the field and text against the parameter as currently read (cur), then applies the
    /// change in Do. An unknown key or field returns a message before anything is changed.
    /// </summary>
    public string SetParam(string key, string field, string text)
    {
        var param = ParamObj(key);
        if (param == null) return "Không có tham số \"" + key + "\".";
        var cur = ReadParam(param);
        // A null text is treated as empty, and the text is trimmed, so whitespace-only input
        // clears the optional fields below.
        text = (text ?? "").Trim();

        switch (field)
        {
            case "name":
                if (text.Length == 0) return "Tham số cần có tên hiện.";
                // Shared parameters reject edits to name and data kind here; the other fields stay
                // editable.
                if (cur.Kind == "shared") return "Tên của tham số Shared lấy theo danh mục, không sửa ở đây.";
                break;

            case "by":
                if (text is not ("type" or "instance")) return "Tham số phải theo loại hoặc theo đối tượng.";
                break;

            case "data":
                if (!DataKinds.Contains(text)) return "Kiểu dữ liệu \"" + text + "\" không có.";
                if (cur.Kind == "shared") return "Kiểu dữ liệu của tham số Shared lấy theo danh mục, không sửa ở đây.";
                break;

            case "default":
                {
                    // Only checks that the text parses for the current data kind; the parsed value
                    // is thrown away and parsed again inside Do.
                    var error = ParseValue(cur.Data, text, out _);
                    if (error != null) return error;
                    break;
                }

            case "min" or "max":
                // Empty text is allowed because it removes the bound. Non-empty text must be a
                // number, and only numeric kinds (length, angle, number, integer) may have bounds.
                if (text.Length > 0 && !TryNum(text, out _))
                    return (field == "min" ? "Mức thấp nhất" : "Mức cao nhất") + " phải là số.";
                if (cur.Data is not ("length" or "angle" or "number" or "integer") && text.Length > 0)
                    return "Chỉ tham số số mới có mức thấp nhất, cao nhất.";
                break;

            // These fields are free text and have no check.
            case "when" or "formula" or "tip" or "group":
                break;

            default:
                return "Không có trường \"" + field + "\".";
        }

        return Do(() =>
        {
            // Fetches the parameter object again inside Do instead of reusing the one read above.
            var p = ParamObj(key);
            switch (field)
            {
                case "name":
                    p["name"] = text;
                    break;
                case "when" or "group" or "tip" or "formula":
                    // An empty value removes the key instead of storing an empty string.
                    if (text.Length == 0) p.Remove(field);
                    else p[field] = text;
                    break;
                case "by":
                    p["by"] = text;
                    break;
                case "data":
                    // Picking the same kind returns at once and skips SyncCols.
                    if (text == cur.Data) return null;
                    // A new kind resets the default and drops any options unless the kind is text.
                    // Min and max are dropped too when the kind is not numeric.
                    p["data"] = text; p["default"] = DefaultOf(text);
                    if (text != "text") p.Remove("options");
                    if (text is not ("length" or "angle" or "number" or "integer"))
                    { p.Remove("min"); p.Remove("max"); }
                    // một cột Type chỉ chứa một kiểu: đổi khác thì mọi ô cũ về giá trị mặc định
                    ResetCol(key, DefaultOf(text));
                    break;
                case "default":
                    {
                        // Already checked above, so v is the parsed value for the current kind.
                        ParseValue(cur.Data, text, out var v);
                        p["default"] = v;
                        break;
                    }
                default:
                    {
                        // Reached only for min and max: empty text removes the bound, otherwise it
                        // stores the number TryNum already accepted.
                        if (text.Length == 0) p.Remove(field);
                        else
                        {
                            TryNum(text, out double num);
                            p[field] = num;
                        }
                        // Checks both bounds after the write. For example, min 10 with max 5
                        // returns an error from the lambda.
                        var mn = D(p["min"]); var mx = D(p["max"]);
                        if (mn != null && mx != null && mn > mx)
                            return "Mức thấp nhất lớn hơn mức cao nhất.";
                        break;
                    }
            }
            // Runs after every field, because by, data and formula decide which parameters get a
            // type-table column.
            SyncCols();
            return null;
        });
    }

    // ---------------------------------------------------------------- bảng loại
    public IReadOnlyList<string> TypeCols => Cols.Select(S).ToList();
    /// <summary>
    /// Each row's first cell is its name; an empty row gives "".
    /// </summary>
    public IReadOnlyList<string> TypeNames => Rows.OfType<JsonArray>().Select(r => r.Count > 0 ? S(r[0]) : "").ToList();
    /// <summary>
    /// Uses the stored default only if it is non-empty and names an existing row; otherwise the
    /// first type, or "" when there are none.
    /// </summary>
    public string DefaultType => S(TypesObj()["default"]) is { } d && d.Length > 0 && TypeNames.Contains(d) ? d : TypeNames.FirstOrDefault() ?? "";

    /// <summary>
    /// Returns the first row whose name matches, or null.
    /// </summary>
    private JsonArray Row(string name) =>
        Rows.OfType<JsonArray>().FirstOrDefault(r => r.Count > 0 && S(r[0]) == name);

    /// <summary>Giá trị của một cột trong một hàng; cột thiếu nhận giá trị mặc định tham số (null nếu cột chẳng phải tham số).</summary>
    public JsonNode TypeValue(string type, string key)
    {
        var r = Row(type);
        // The cell index is c + 1 because cell 0 holds the name. For example, with cols [w, h],
        // key h gives c = 1 and reads r[2]. A missing row, missing column or short row falls back
        // to the parameter default, and null when no parameter matches. The result is a clone.
        int c = TypeCols.ToList().IndexOf(key);
        return r != null && c >= 0 && c + 1 < r.Count ? r[c + 1]?.DeepClone()
            : Param(key)?.Default?.DeepClone();
    }

    /// <summary>Giá trị một hàng theo cột dạng Dictionary (số gom Double, còn lại Bool/String), không đổi bảng.</summary>
    public Dictionary<string, object> TypeValues(string type)
    {
        // An unknown type gives an empty dictionary.
        var d = new Dictionary<string, object>(StringComparer.Ordinal);
        var r = Row(type);
        if (r == null) return d;
        var cols = TypeCols;
        // Stops at the shorter of cols and the row's cells, so a short row leaves its trailing
        // keys out.
        for (int i = 0; i < cols.Count && i + 1 < r.Count; i++)
        {
            object o = null;
            if (r[i + 1] is JsonValue v)
            {
                // Numbers are tried first through D, then bool, then string. Any other cell,
                // including a non-value node, maps to null.
                if (D(v) is double dv) o = dv;
                else if (v.TryGetValue(out bool b)) o = b;
                else if (v.TryGetValue(out string s)) o = s;
            }
            d[cols[i]] = o;
        }
        return d;
    }

    /// <summary>Đồng bộ cột bảng loại với tham số: tham số theo loại (không tính bằng công thức), rồi cột dựng sẵn của mẫu thư viện còn trong bảng. Dữ liệu của cột cũ giữ y nguyên, cột mới lấy giá trị mặc định.</summary>
    private void SyncCols()
    {
        // Rebuilds cols and rows only when the wanted column order differs from the current one.
        var typed = Params;
        var alive = typed.Select(p => p.Key).ToHashSet(StringComparer.Ordinal);
        var old = TypeCols.ToList();

        // tham số mới đúng lượt, rồi cột dựng sẵn của mẫu thư viện
        var keep = typed.Where(p => p.IsType && !p.IsComputed).Select(p => p.Key).ToList();
        var builtin = TypeBuiltinCols();
        // Old columns that no parameter owns survive only if they are built-in for the template.
        // When the template is unknown (builtin is null), they all survive.
        keep.AddRange(old.Where(k => !alive.Contains(k) && !keep.Contains(k) && (builtin == null || builtin.Contains(k))));
        // Returns early when nothing changed, so existing rows are left untouched.
        if (keep.SequenceEqual(old)) return;

        var rows = Rows.OfType<JsonArray>().ToList();
        var newRows = new JsonArray();
        foreach (var r in rows)
        {
            // Each new row starts with a copy of the old name, or "" for an empty row.
            var nr = new JsonArray(r.Count > 0 ? r[0]?.DeepClone() : JsonValue.Create(""));
            foreach (var k in keep)
            {
                int i = old.IndexOf(k);
                // A kept column copies its cell from its old position. A new column gets the
                // parameter default, or null when no parameter has that key.
                nr.Add(i >= 0 && i + 1 < r.Count ? r[i + 1]?.DeepClone() : typed.FirstOrDefault(p => p.Key == k)?.Default?.DeepClone());
            }
            newRows.Add(nr);
        }
        var t = TypesObj();
        t["cols"] = new JsonArray(keep.Select(k => (JsonNode)JsonValue.Create(k)).ToArray());
        t["rows"] = newRows;          // tham số bỏ bớt cũng được dọn
    }

    /// <summary>Cột dựng sẵn theo loại của mẫu thư viện, cùng các builtin theo loại của tài liệu; null nếu không rõ mẫu.</summary>
    private HashSet<string> TypeBuiltinCols()
    {
        // An unknown template returns null, which SyncCols reads as keeping every orphan column.
        var tpl = EvnovikTemplates.Get(TemplateId);
        if (tpl == null) return null;
        var names = new HashSet<string>(tpl.TypeBuiltins.Select(b => b.Key), StringComparer.Ordinal);
        // Adds the document's own "builtin" entries whose "by" is "type".
        if (_root["builtin"] is JsonObject bs)
            foreach (var kv in bs)
                if (kv.Value is JsonObject o && S(o["by"]) == "type")
                    names.Add(kv.Key);
        return names;
    }

    /// <summary>Đặt ô của cột trong mọi hàng về một giá trị (kiểu đổi thì giá trị cũ rớt).</summary>
    private void ResetCol(string key, JsonNode v)
    {
        // Does nothing for a key that is not a column; rows too short to hold the cell are
        // skipped.
        int c = TypeCols.ToList().IndexOf(key);
        if (c < 0) return;
        foreach (var r in Rows.OfType<JsonArray>())
            if (c + 1 < r.Count) r[c + 1] = v?.DeepClone();
    }

    /// <summary>Lỗi của tên loại (trống hoặc trùng); null nếu dùng được.</summary>
    public string CheckTypeName(string name, string except = null)
    {
        // Compares names exactly. except lets a rename keep the type's own current name.
        name = (name ?? "").Trim();
        if (name.Length == 0) return "Loại cần có tên.";
        if (name != except && TypeNames.Contains(name)) return "Đã có loại tên \"" + name + "\".";
        return null;
    }

    /// <summary>
    /// Syncs the columns first, so the new row has one cell per current column.
    /// </summary>
    public string AddType(string name, string copyFrom = null)
    {
        name = (name ?? "").Trim();
        if (CheckTypeName(name) is { } err) return err;
        return Do(() =>
        {
            SyncCols();
            // Copies cells from copyFrom, or from the default type when copyFrom is null. If that
            // row does not exist, every cell takes its parameter default.
            var src = Row(copyFrom ?? DefaultType);
            var r = new JsonArray(JsonValue.Create(name));
            var ps = Params;
            var cols = TypeCols;
            for (int i = 0; i < cols.Count; i++)
                r.Add(src != null && i + 1 < src.Count ? src[i + 1]?.DeepClone()
                    : ps.FirstOrDefault(p => p.Key == cols[i])?.Default?.DeepClone());
            Rows.Add(r);
            return null;
        });
    }

    /// <summary>Tên loại chưa có trong bảng, dựa trên baseName.</summary>
    public string FreeTypeName(string baseName)
    {
        var taken = TypeNames.ToHashSet(StringComparer.Ordinal);
        // Tries "base (2)" up to "base (999)"; baseName itself is never returned. After that it
        // falls back to four hex characters from a new Guid.
        for (int i = 2; i < 1000; i++)
        {
            var n = baseName + " (" + i + ")";
            if (!taken.Contains(n)) return n;
        }
        return baseName + " " + Guid.NewGuid().ToString("N")[..4];
    }

    public string RenameType(string oldName, string newName)
    {
        newName = (newName ?? "").Trim();
        if (Row(oldName) == null) return "Không có loại \"" + oldName + "\".";
        // An unchanged name succeeds before the name check runs.
        if (newName == oldName) return null;
        if (CheckTypeName(newName, oldName) is { } err) return err;
        return Do(() =>
        {
            // Rows are found by name, so the stored default is renamed along with the row.
            Row(oldName)[0] = newName;
            if (S(TypesObj()["default"]) == oldName) TypesObj()["default"] = newName;
            return null;
        });
    }

    public string RemoveType(string name)
    {
        if (Row(name) == null) return "Không có loại \"" + name + "\".";
        // Refuses to remove the last type.
        if (TypeNames.Count <= 1) return "Thư viện cần ít nhất 1 loại.";
        return Do(() =>
        {
            Rows.Remove(Row(name));
            // If the removed row was the default, the default moves to the first remaining type.
            if (S(TypesObj()["default"]) == name)
                TypesObj()["default"] = TypeNames.FirstOrDefault() ?? "";
            return null;
        });
    }

    public string SetDefaultType(string name)
    {
        if (Row(name) == null) return "Không có loại \"" + name + "\".";
        return Do(() => { TypesObj()["default"] = name; return null; });
    }

    /// <summary>Ô của một cột trong một loại. Cột của tham số thường (theo đối tượng), công thức và không có thì không đụng.</summary>
    public string SetTypeValue(string type, string key, string text)
    {
        // Only columns in the table can be set; a parameter without a column gets a message that
        // depends on whether it is computed.
        if (Row(type) == null) return "Không có loại \"" + type + "\".";
        var p = Param(key);
        int c = TypeCols.ToList().IndexOf(key);
        if (c < 0)
            return p != null
                ? (p.IsComputed ? "Tham số \"" + p.Name + "\" tính bằng công thức." : "Tham số \"" + p.Name + "\" theo đối tượng, không có ở bảng loại.")
                : "Không có cột \"" + key + "\".";

        // số bị siết theo mức thấp nhất, cao nhất
        var error = ParseValue(p?.Data ?? "text", (text ?? "").Trim(), out var v);
        if (error != null) return error;
        // Bounds allow a 1e-9 tolerance; for example, min 0 accepts -1e-10 but rejects -0.001.
        if (p != null && D(v) is double d)
        {
            if (p.Min is { } mn && d < mn - 1e-9) return p.Name + " nhỏ nhất là " + Num(mn) + ".";
            if (p.Max is { } mx && d > mx + 1e-9) return p.Name + " lớn nhất là " + Num(mx) + ".";
        }
        return Do(() => { Row(type)[c + 1] = v; return null; });
    }

    // ---------------------------------------------------------------- quy tắc hợp lệ
    public IReadOnlyList<FamilyEditRule> Rules =>
        Arr("rules").OfType<JsonObject>()
            .Select(r => new FamilyEditRule(S(r["must"]), S(r["level"]) is { Length: > 0 } lv ? lv : "error", S(r["msg"])))
            .ToList();

    public string AddRule(string must, string level = "error", string msg = "")
    {
        // The condition is stored trimmed.
        if ((must = (must ?? "").Trim()).Length == 0) return "Quy tắc cần có điều kiện.";
        if (level is not ("error" or "warn")) return "Mức phải là lỗi hoặc lưu ý.";
        return Do(() =>
        {
            var r = new JsonObject { ["must"] = must, ["level"] = level };
            // A message is stored only when it is not blank.
            if ((msg ?? "").Trim().Length > 0) r["msg"] = msg.Trim();
            Arr("rules").Add(r);
            return null;
        });
    }

    public string RemoveRule(int index)
    {
        // The index is checked against the count of rules that are objects.
        if (index < 0 || index >= Rules.Count) return "Không có quy tắc này.";
        return Do(() => { Arr("rules").RemoveAt(index); return null; });
    }

    public string SetRule(int index, string field, string text)
    {
        if (index < 0 || index >= Rules.Count) return "Không có quy tắc này.";
        text = (text ?? "").Trim();
        if (field == "must" && text.Length == 0) return "Quy tắc cần có điều kiện.";
        if (field == "level" && text is not ("error" or "warn")) return "Mức phải là lỗi hoặc lưu ý.";
        if (field is not ("must" or "level" or "msg")) return "Không có trường \"" + field + "\".";
        return Do(() =>
        {
            // Clearing the message removes the key; the other fields are stored as text.
            var r = (JsonObject)Arr("rules")[index];
            if (field == "msg" && text.Length == 0) r.Remove("msg");
            else r[field] = text;
            return null;
        });
    }

    // ---------------------------------------------------------------- hiện hình (planes, dims, solids)

    /// <summary>Dòng xem của hình: mặt tham chiếu, kích thước, khối.</summary>
    public List<(string kind, string desc)> GeometryLines()
    {
        // Axes other than x, y and z are shown as written.
        string Ax(string a) => a switch { "x" => "phương X", "y" => "phương Y", "z" => "phương Z (đứng)", _ => a };
        var L = new List<(string, string)>();
        foreach (var p in Arr("planes").OfType<JsonObject>())
            L.Add(("Mặt tham chiếu", S(p["id"]) + ": " + S(p["name"]) + ", " + Ax(S(p["axis"])) + (S(p["ref"]) == "weak" ? ", tham chiếu yếu" : "")));
        foreach (var d in Arr("dims").OfType<JsonObject>())
            L.Add(("Kích thước", S(d["id"]) + ": " + (d["eq"] is JsonArray a ? "EQ " + string.Join(", ", a.Select(S)) : S(d["from"]) + " tới " + S(d["to"]) + " = " + S(d["value"]))));
        foreach (var s in Arr("solids").OfType<JsonObject>())
            L.Add(("Khối", S(s["id"]) + ": " + S(s["name"]) + ", " + (S(s["kind"]) == "void" ? "rỗng" : "đặc") + ", đùn " + S(s["from"]) + " tới " + S(s["to"])
                + (S(s["when"]).Length > 0 ? ", hiện khi " + S(s["when"]) : "")));
        return L;
    }

    /// <summary>Danh tính trong một biểu, bỏ qua quoted literal "…" và số.</summary>
    public static HashSet<string> Idents(string src)
    {
        // The callback returns each word unchanged, so only the collected set matters and Scan's
        // output is thrown away.
        var h = new HashSet<string>(StringComparer.Ordinal);
        Scan(src ?? "", w => { h.Add(w); return w; });
        return h;
    }

    /// <summary>Đổi một danh tính, không đổi literal hoặc quoted...</summary>
    public static string RenameIn(string src, string from, string to)
        => Scan(src ?? "", w => w == from ? to : w);

    /// <summary>
    /// Copies s token by token, sending only identifiers through word and passing quoted text,
    /// numbers and other characters through unchanged.
    /// </summary>
    private static string Scan(string s, Func<string, string> word)
    {
        var sb = new System.Text.StringBuilder(s.Length + 8);
        int i = 0;
        while (i < s.Length)
        {
            char ch = s[i];
            if (ch is '"' or '\'')
            {
                // An unclosed quote copies the rest of the string as it stands.
                int j = s.IndexOf(ch, i + 1); if (j < 0) j = s.Length - 1;
                sb.Append(s, i, j - i + 1); i = j + 1;
            }
            else if (char.IsDigit(ch) || ch == '.' && i + 1 < s.Length && char.IsDigit(s[i + 1]))
            {
                // A number is a run of digits and dots. An exponent is taken only when a digit, or
                // a sign then a digit, follows: "1.5e-3" is one token, but "2e" is "2" followed by
                // the identifier "e".
                int j = i; while (j < s.Length && (char.IsDigit(s[j]) || s[j] == '.')) j++;
                if (j < s.Length && (s[j] == 'e' || s[j] == 'E') && j + 1 < s.Length
                    && (char.IsDigit(s[j + 1]) || ((s[j + 1] == '-' || s[j + 1] == '+') && j + 2 < s.Length && char.IsDigit(s[j + 2]))))
                { j += 2; while (j < s.Length && char.IsDigit(s[j])) j++; }
                sb.Append(s, i, j - i); i = j;
            }
            else if (ch is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or '_')
            {
                // Identifiers are ASCII letters or _ followed by letters, digits or _, so "w2" is
                // one word, while "3w" is the number 3 and then w. Non-ASCII letters are copied
                // one character at a time.
                int j = i + 1; while (j < s.Length && (s[j] is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or (>= '0' and <= '9') or '_')) j++;
                sb.Append(word(s[i..j])); i = j;
            }
            else { sb.Append(ch); i++; }
        }
        return sb.ToString();
    }

    /// <summary>Mỗi biểu của tệp (tham số, kích thước, quy tắc, hình) qua f(src, tên để ghi lỗi), ghi lại chuỗi nào đổi mới.</summary>
    private void VisitExprs(Func<string, string, string> f)
    {
        void In(JsonObject p, string field, string label)
        {
            var src = S(p[field]);
            // A field that reads as null is skipped.
            if (src == null) return;
            var res = f(src, label);
            if (res != src) p[field] = res;
        }

        void InGeom(JsonNode g, string where)
        {
            // Only string coordinates among a point's first three are expressions; numeric ones
            // are left alone. Labels number points from 1 and name the axes X, Y and Z.
            if (g is not JsonArray pts) return;
            for (int i = 0; i < pts.Count; i++)
                if (pts[i] is JsonArray xy)
                    for (int c = 0; c < Math.Min(3, xy.Count); c++)
                        if (xy[c] is JsonValue v && v.TryGetValue(out string src))
                        {
                            var res = f(src, where + ", điểm " + (i + 1) + " " + (char)('X' + c));
                            if (res != src) xy[c] = res;
                        }
        }

        foreach (var p in Arr("params").OfType<JsonObject>())
        {
            In(p, "formula", "Công thức của " + S(p["key"]));
            In(p, "when", "Điều kiện của " + S(p["key"]));
        }
        foreach (var d in Arr("dims").OfType<JsonObject>())
            In(d, "value", "Kích thước " + S(d["id"]));
        // Rules are labelled by their 1-based order among object entries.
        int nr = 0;
        foreach (var r in Arr("rules").OfType<JsonObject>())
            In(r, "must", "Quy tắc " + (++nr));
        foreach (var s in Arr("solids").OfType<JsonObject>())
        {
            string what = "Khối " + S(s["id"]);
            In(s, "when", what + ", điều kiện hiện");
            InGeom(s["profile"], what);
            if (s["holes"] is JsonArray hs) foreach (JsonNode h in hs) InGeom(h, what + ", lỗ");
        }
        // "lines" is optional at the root.
        if (_root["lines"] is JsonArray ls)
            foreach (var l in ls.OfType<JsonObject>())
            { string what = "Nét " + S(l["id"]); In(l, "when", what + ", điều kiện hiện");
              InGeom(l["path"], what); }
    }

    // ---------------------------------------------------------------- giá trị chuỗi
    /// <summary>true nếu text là một số hữu hạn; dấu phẩy hoặc chấm thập phân đều nhận, đọc theo CultureInfo.InvariantCulture.</summary>
    public static bool TryNum(string text, out double d)
    {
        // Spaces and no-break spaces are removed first, so "1 000" reads as 1000.
        d = double.NaN;
        var t = (text ?? "").Trim().Replace(" ", "").Replace("\u00A0", "");
        if (t.Length == 0) return false;
        // When both separators appear, dots are treated as grouping: "1.234,5" becomes 1234.5.
        // Otherwise a comma is the decimal point, so "1,234" reads as 1.234.
        if (t.Contains(',') && t.Contains('.')) t = t.Replace(".", "").Replace(',', '.');
        else t = t.Replace(',', '.');
        // Infinity and NaN are rejected even when they parse.
        return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out d) && double.IsFinite(d);
    }

    /// <summary>
    /// Rounds to six decimals and drops trailing zeros, formatting with Vn.
    /// </summary>
    public static string Num(double v) => Math.Round(v, 6).ToString("0.######", Vn);
    /// <summary>
    /// A bool is shown as a yes/no word, then a number through Num, then a string. Anything else
    /// shows as "".
    /// </summary>
    public static string Text(JsonNode v) => v is JsonValue j
        ? (j.TryGetValue<bool>(out bool b) ? (b ? "Có" : "Không")
            : D(j) is double x ? Num(x)
            : j.TryGetValue<string>(out string s) ? s : "")
        : "";
}
