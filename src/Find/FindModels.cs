/*
 * Builds saved element searches: a query holds optional quick text, an ordered list of conditions
 * each carrying an And/Or link to the one before, a scope and matching flags. FindQuery
 * round-trips through JSON with one shared set of options, and reading returns null instead of
 * throwing. Only enabled, complete conditions count as active. The Vietnamese description and the
 * suggested name are both built from that active list by FindText, which takes display names for
 * categories and properties from FindEngine. FindOperators says which operators need a value and
 * supplies their symbols and drop-down entries, while NaturalComparer orders strings so that digit
 * runs compare by numeric value.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalvoFen.Find
{
    /// <summary>So sánh tự nhiên — số theo số ("01" và "1" bằng nhau), chữ so sánh không phân biệt hoa thường.</summary>
    public sealed class NaturalComparer : IComparer<string>
    {
        /// <summary>
        /// The comparer holds no state, so this single instance can serve every sort.
        /// </summary>
        public static readonly NaturalComparer Instance = new();

        /// <summary>
        /// Nulls sort before any string. Both strings are walked in step: where both positions
        /// start a digit run, the whole runs are compared as numbers; any other character pair is
        /// compared one at a time, ignoring case.
        /// </summary>
        public int Compare(string? x, string? y)
        {
            if (ReferenceEquals(x, y)) return 0;
            if (x == null) return -1;
            if (y == null) return 1;

            int i = 0, j = 0;
            while (i < x.Length && j < y.Length)
            {
                bool dx = char.IsDigit(x[i]), dy = char.IsDigit(y[j]);
                if (dx && dy)
                {
                    int si = i, sj = j;
                    while (i < x.Length && char.IsDigit(x[i])) i++;
                    while (j < y.Length && char.IsDigit(y[j])) j++;
                    // Stripping leading zeros makes "007" and "7" equal here, and an all-zero run
                    // becomes empty, so "0" equals "00". Runs are never parsed, so long digit runs
                    // cannot overflow.
                    string nx = x.Substring(si, i - si).TrimStart('0');
                    string ny = y.Substring(sj, j - sj).TrimStart('0');
                    // With leading zeros gone, a longer run is the larger number: "12" against "9"
                    // returns 1 on length alone, which puts "a9" before "a10".
                    if (nx.Length != ny.Length) return nx.Length.CompareTo(ny.Length);
                    int c = string.CompareOrdinal(nx, ny);
                    if (c != 0) return c;
                    // Both indices already sit past their digit runs, so the loop resumes on the
                    // next characters.
                    continue;
                }
                // Compares the two single characters as strings, ignoring case, so "A" and "a" tie
                // and the walk moves on.
                int d = string.Compare(x[i].ToString(), y[j].ToString(), System.StringComparison.OrdinalIgnoreCase);
                if (d != 0) return d;
                i++; j++;
            }
            // When every compared part tied, the string with more characters left sorts later: for
            // "a" against "ab", both indices stop at 1, leaving 0 against 1, so the result is -1.
            return (x.Length - i).CompareTo(y.Length - j);
        }
    }
    /// <summary>Một dòng điều kiện: [Và/Hoặc] Hạng mục › Thuộc tính  [★] [không] [toán tử] [giá trị]. ★ = (chung) — tìm ở mọi giá trị cùng tên, kể cả IFC/GalvoFen.</summary>
    public sealed class FindCondition
    {
        /// <summary>
        /// This is the link to the preceding condition; DescribeQuery never reads it on the first
        /// active condition.
        /// </summary>
        public FindLogic Logic { get; set; } = FindLogic.And;

        public string Category { get; set; } = "";
        public string Property { get; set; } = "";
        public FindOperator Operator { get; set; } = FindOperator.Contains;
        public string Value { get; set; } = "";

        /// <summary>Tắt dòng (không xoá) — nhớ vẫn như cũ.</summary>
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// The value is required only for operators that take one, so a HasValue row with an empty
        /// Value still counts as complete. As a derived flag it is not written to JSON.
        /// </summary>
        [JsonIgnore]
        public bool IsComplete => !string.IsNullOrWhiteSpace(Category)
            && !string.IsNullOrWhiteSpace(Property)
            && (!FindOperators.NeedsValue(Operator) || !string.IsNullOrWhiteSpace(Value));

        /// <summary>
        /// A shallow copy is enough because every member is a string, enum or bool.
        /// </summary>
        public FindCondition Clone() => (FindCondition)MemberwiseClone();
    }

    /// <summary>Truy vấn: tìm nhanh + các điều kiện (AND/OR lần lượt) + phạm vi.</summary>
    public sealed class FindQuery
    {
        public int Version { get; set; } = 1;
        public string? QuickText { get; set; }
        public List<FindCondition> Conditions { get; set; } = new();
        /// <summary>Bỏ dấu khi so sánh (Nhôm ≈ Nhom).</summary>
        public bool IgnoreDiacritics { get; set; } = true;

        public FindScopeKind Scope { get; set; } = FindScopeKind.All;
        public string? ScopeModelId { get; set; }
        public string? ScopeLabel { get; set; }
        public List<int>? ScopeIds { get; set; }

        public bool MatchCase { get; set; }
        /// <summary>Mặc định tắt; không lưu vào JSON.</summary>
        [JsonIgnore]
        public bool IncludeGalvoFen { get; set; }

        /// <summary>
        /// Null entries, disabled rows and incomplete rows are filtered out; the query is lazy and
        /// is re-run on each access.
        /// </summary>
        [JsonIgnore]
        public IEnumerable<FindCondition> ActiveConditions =>
            Conditions.Where(c => c != null && c.Enabled && c.IsComplete);
        /// <summary>
        /// A query whose rows are all disabled or half filled counts as empty when its quick text
        /// is blank.
        /// </summary>
        [JsonIgnore]
        public bool IsEmpty => string.IsNullOrWhiteSpace(QuickText) && !ActiveConditions.Any();

        /// <summary>
        /// The clone gets its own copies of each condition and of the id list, so edits to the
        /// clone do not reach the original. Null conditions are dropped.
        /// </summary>
        public FindQuery Clone() => new()
        {
            Version = Version,
            QuickText = QuickText,
            Conditions = Conditions.Where(c => c != null).Select(c => c.Clone()).ToList(),
            IgnoreDiacritics = IgnoreDiacritics,
            Scope = Scope,
            ScopeModelId = ScopeModelId,
            ScopeLabel = ScopeLabel,
            ScopeIds = ScopeIds != null ? new List<int>(ScopeIds) : null,
            MatchCase = MatchCase,
            IncludeGalvoFen = IncludeGalvoFen,
        };

        /// <summary>Tùy chọn JSON dùng chung.</summary>
        public static JsonSerializerOptions SerializerOptions => JsonOpts;

        /// <summary>
        /// Writes camelCase names, omits nulls and writes enums by name; reads names without regard
        /// to case. Properties marked JsonIgnore are not saved, so IncludeGalvoFen comes back false
        /// after a round trip.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Converters = { new JsonStringEnumConverter() },
        };

        public string ToJson() => JsonSerializer.Serialize(this, JsonOpts);

        /// <summary>Đọc truy vấn đã nhớ — lỗi thì null (không làm đổ).</summary>
        public static FindQuery? FromJson(string? json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                var q = JsonSerializer.Deserialize<FindQuery>(json!, JsonOpts);
                if (q == null) return null;
                // Stored JSON can hold a null list or null entries; both are cleaned so callers
                // can iterate Conditions without null checks.
                q.Conditions ??= new();
                q.Conditions.RemoveAll(c => c == null);
                return q;
            }
            catch
            {
                // Any read failure gives the same null as blank input.
                return null;
            }
        }

        public string Describe() => FindText.DescribeQuery(this);

        public string SuggestName() => FindText.SuggestName(this);
    }

    /// <summary>Một mục trong danh sách thả: giá trị, chữ hiển thị và gợi ý.</summary>
    public sealed class FindOption<T>
    {
        public FindOption(T value, string display, string hint = "")
        {
            Value = value;
            Display = display;
            Hint = hint;
        }
        public T Value { get; }
        public string Display { get; }
        public string Hint { get; }

        public override string ToString() => Display;
    }

    /// <summary>Toán tử nào cần giá trị, chữ ngắn cho nhãn, danh sách hiển thị.</summary>
    public static class FindOperators
    {
        /// <summary>
        /// Only HasValue and NoValue work without a value.
        /// </summary>
        public static bool NeedsValue(FindOperator op) => op != FindOperator.HasValue && op != FindOperator.NoValue;

        /// <summary>Toán tử phủ định (Khác, Không chứa).</summary>
        public static bool IsNegative(FindOperator op) => op == FindOperator.NotEquals || op == FindOperator.NotContains;

        public static bool IsNumericCompare(FindOperator op) =>
            op == FindOperator.GreaterThan || op == FindOperator.GreaterOrEqual
            || op == FindOperator.LessThan || op == FindOperator.LessOrEqual;

        /// <summary>
        /// Scans Options in order and falls back to the enum name for any operator the list does
        /// not hold.
        /// </summary>
        public static string Display(FindOperator op)
        {
            foreach (var o in Options)
                if (o.Value == op) return o.Display;
            return op.ToString();
        }

        /// <summary>Ký hiệu ngắn để ghép vào nhãn truy vấn.</summary>
        public static string Symbol(FindOperator op) => op switch
        {
            FindOperator.Contains => "chứa",
            FindOperator.NotContains => "không chứa",
            FindOperator.Equals => "=",
            FindOperator.NotEquals => "≠",
            FindOperator.StartsWith => "bắt đầu bằng",
            FindOperator.EndsWith => "kết thúc bằng",
            FindOperator.Wildcard => "khớp mẫu",
            FindOperator.GreaterThan => ">",
            FindOperator.GreaterOrEqual => "≥",
            FindOperator.LessThan => "<",
            FindOperator.LessOrEqual => "≤",
            FindOperator.HasValue => "có giá trị",
            FindOperator.NoValue => "không có giá trị",
            _ => op.ToString()
        };

        /// <summary>
        /// The array order is the order the drop-down shows.
        /// </summary>
        public static readonly IReadOnlyList<FindOption<FindOperator>> Options = new[]
        {
            new FindOption<FindOperator>(FindOperator.Contains, "Chứa", "Giá trị có chứa đoạn chữ này"),
            new FindOption<FindOperator>(FindOperator.Equals, "= Bằng", "Bằng đúng giá trị (số thì so theo số: 0.20 = 0.2)"),
            new FindOption<FindOperator>(FindOperator.NotEquals, "≠ Khác", "Có thuộc tính này nhưng giá trị khác"),
            new FindOption<FindOperator>(FindOperator.NotContains, "Không chứa", "Có thuộc tính này nhưng không chứa đoạn chữ"),
            new FindOption<FindOperator>(FindOperator.StartsWith, "Bắt đầu bằng"),
            new FindOption<FindOperator>(FindOperator.EndsWith, "Kết thúc bằng"),
            new FindOption<FindOperator>(FindOperator.Wildcard, "Khớp mẫu (* ?)", "* = nhiều ký tự bất kỳ, ? = 1 ký tự. Vd: C?-3*"),
            new FindOption<FindOperator>(FindOperator.GreaterThan, "> Lớn hơn", "So sánh số"),
            new FindOption<FindOperator>(FindOperator.GreaterOrEqual, "≥ Lớn hơn hoặc bằng", "So sánh số"),
            new FindOption<FindOperator>(FindOperator.LessThan, "< Nhỏ hơn", "So sánh số"),
            new FindOption<FindOperator>(FindOperator.LessOrEqual, "≤ Nhỏ hơn hoặc bằng", "So sánh số"),
            new FindOption<FindOperator>(FindOperator.HasValue, "Có giá trị", "Cấu kiện có thuộc tính này (khác rỗng)"),
            new FindOption<FindOperator>(FindOperator.NoValue, "Không có giá trị", "Cấu kiện không có thuộc tính này hoặc để trống"),
        };
    }

    /// <summary>Mô tả truy vấn (tiếng Việt) và tên gợi ý.</summary>
    public static class FindText
    {
        /// <summary>
        /// For the "Item" and "Qto chung" categories only the property is shown. A "*" property
        /// gives "category · property"; otherwise the category follows in parentheses unless it is
        /// "*". Operators that take no value end the text at the symbol; the others append the
        /// value in quotes.
        /// </summary>
        public static string DescribeCondition(FindCondition? c)
        {
            if (c == null) return "";
            string cat = FindEngine.DisplayCategory(c.Category);
            string prop = FindEngine.DisplayProperty(c.Category, c.Property);
            bool fixedProp = c.Category == "Item" || c.Category == "Qto chung";
            string where = fixedProp
                ? prop
                : c.Property == "*"
                    ? cat + " · " + prop
                    : prop + (c.Category == "*" ? "" : " (" + cat + ")");
            string sym = FindOperators.Symbol(c.Operator);
            if (!FindOperators.NeedsValue(c.Operator)) return where + " " + sym;
            return $"{where} {sym} \"{c.Value}\"";
        }

        /// <summary>
        /// Quick text and the condition chain become two parts joined by " VÀ ". Inside the chain,
        /// each condition after the first is prefixed with its own link, which keeps the same
        /// sequence as the condition list.
        /// </summary>
        public static string DescribeQuery(FindQuery? q)
        {
            if (q == null) return "";
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(q.QuickText)) parts.Add("Tìm nhanh \"" + q.QuickText!.Trim() + "\"");
            var conditions = q.ActiveConditions.ToList();
            if (conditions.Count > 0)
            {
                // Giữ đúng thứ tự AND/OR như khi chạy (cùng thứ bậc)
                var sb = new System.Text.StringBuilder();
                for (int i = 0; i < conditions.Count; i++)
                {
                    if (i > 0) sb.Append(conditions[i].Logic == FindLogic.Or ? " HOẶC " : " VÀ ");
                    sb.Append(DescribeCondition(conditions[i]));
                }
                parts.Add(sb.ToString());
            }
            string body = parts.Count == 0 ? "(chưa có điều kiện)" : string.Join(" VÀ ", parts);

            // Model scope shows the label when there is one and the model id otherwise. Ids scope
            // shows the count as a grouped number, and 0 when the list is null.
            if (q.Scope == FindScopeKind.Model)
                body += " (trong mô hình " + (q.ScopeLabel ?? q.ScopeModelId) + ")";
            else if (q.Scope == FindScopeKind.Ids)
                body += $" (trong {q.ScopeIds?.Count ?? 0:N0} cấu kiện đã chọn)";
            return body;
        }

        /// <summary>
        /// Uses the quick text plus at most the first three active conditions, joined by " · ". An
        /// Equals condition on Item's IFC Class, Level or Model contributes only its trimmed value,
        /// and value-less operators contribute property and symbol. With nothing to show, the name
        /// falls back to "Search".
        /// </summary>
        public static string SuggestName(FindQuery? q)
        {
            if (q == null) return "Search";
            var bits = new List<string>();
            if (!string.IsNullOrWhiteSpace(q.QuickText)) bits.Add(q.QuickText!.Trim());
            foreach (var c in q.ActiveConditions.Take(3))
            {
                if (FindOperators.NeedsValue(c.Operator) && !string.IsNullOrWhiteSpace(c.Value))
                {
                    string val = c.Value!.Trim();
                    // Tên theo hạng mục — tên quen thuộc "Nhôm"/"Ống nhôm" thay vì "IFC Class = Ống nhôm"
                    bool catEq = c.Category == "Item" && c.Operator == FindOperator.Equals
                        && (c.Property == "IFC Class" || c.Property == "Level" || c.Property == "Model");
                    bits.Add(catEq ? val
                        : $"{FindEngine.DisplayProperty(c.Category, c.Property)} {FindOperators.Symbol(c.Operator)} {val}");
                }
                else
                    bits.Add(FindEngine.DisplayProperty(c.Category, c.Property) + " " + FindOperators.Symbol(c.Operator));
            }
            string s = bits.Count == 0 ? "Search" : string.Join(" · ", bits);
            // Anything over 48 characters is cut to 45, trimmed and given "...", so a 60-character
            // name ends at no more than 48.
            return s.Length > 48 ? s.Substring(0, 45).TrimEnd() + "..." : s;
        }
    }
}
