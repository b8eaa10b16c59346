using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace GalvoFen.Schedules
{
    /// <summary>
    /// Cấu hình hiển thị (Nhóm / Sắp xếp / Lọc) lưu trong các trường văn bản sẵn có của định nghĩa bảng:
    ///  - GroupByField ⇒ "@v2" + JSON [{f,d}] tối đa 6 cấp nhóm;
    ///  - SortByField ⇒ "@v2" + JSON [{f,d}] tối đa 3 cấp;
    ///  - FilterText ⇒ "@v2" + JSON {q,any,r}.
    /// Giá trị cũ (giá trị thô / văn bản tìm kiếm) vẫn đọc được.
    /// </summary>
    public static class ScheduleViewSettings
    {
        public const int MaxGroupLevels = 6;
        public const int MaxSortLevels = 3;
        public const int MaxFilterRules = 6;

        /// <summary>Giá trị nhóm khi element không có dữ liệu ở field đó.</summary>
        public const string EmptyGroupName = "(trống)";

        /// <summary>Phân cách giá trị các cấp trong key nhóm.</summary>
        public const string GroupKeySeparator = "|";

        /// <summary>Chỉ dấu phiên bản ở đầu giá trị lưu (sau đó là JSON bắt đầu bằng '[' hoặc '{').</summary>
        private const string V2 = "@v2";

        /// <summary>Field đặc biệt (đại diện Category).</summary>
        public const string CategoryField = "ExpressType";

        /// <summary>Field đặc biệt (cấp tầng cây mô hình).</summary>
        public const string LevelField = "Level";

        // =================== Nhóm / Sắp xếp: đa cấp lưu trong trường văn bản ===================

        /// <summary>Các cấp nhóm hiệu lực (≤6, đã lọc trùng/trống; rỗng ⇒ không có "Nhóm theo").</summary>
        public static List<ScheduleSortLevel> GetGroupLevels(this QuantityScheduleDefinition def)
        {
            return DecodeLevels(def?.GroupByField, MaxGroupLevels);
        }

        public static void SetGroupLevels(this QuantityScheduleDefinition def, IEnumerable<ScheduleSortLevel> levels)
        {
            def.GroupByField = EncodeLevels(levels, MaxGroupLevels);
        }

        /// <summary>Các cấp sắp xếp hiệu lực (≤3).</summary>
        public static List<ScheduleSortLevel> GetSortLevels(this QuantityScheduleDefinition def)
        {
            return DecodeLevels(def?.SortByField, MaxSortLevels);
        }

        public static void SetSortLevels(this QuantityScheduleDefinition def, IEnumerable<ScheduleSortLevel> levels)
        {
            def.SortByField = EncodeLevels(levels, MaxSortLevels);
        }

        /// <summary>Dọn cấp: bỏ trống/"(None)" và trùng field (giữ cấp đầu tiên của mỗi field), cắt theo trần.</summary>
        public static List<ScheduleSortLevel> CleanLevels(IEnumerable<ScheduleSortLevel> levels, int max)
        {
            var result = new List<ScheduleSortLevel>();
            if (levels == null) return result;
            foreach (ScheduleSortLevel l in levels)
            {
                if (l == null || string.IsNullOrWhiteSpace(l.Field) || l.Field == "(None)") continue;
                // Duplicates are found with ordinal comparison on the untrimmed name, and the
                // first occurrence keeps its direction.
                if (result.Any(r => r.Field == l.Field)) continue;
                result.Add(new ScheduleSortLevel(l.Field.Trim(), l.Descending));
                // The check runs after the add, so the list never holds more than max entries; a
                // max of zero or less still lets one level through.
                if (result.Count >= max) break;
            }
            return result;
        }

        /// <summary>
        /// Mã hoá cấp lên trường văn bản: rỗng ⇒ ""; 1 cấp tăng dần ⇒ CHÍNH TÊN FIELD (tương thích
        /// với cấu hình cũ); còn lại ⇒ "@v2[{f,d}…]".
        /// </summary>
        public static string EncodeLevels(IEnumerable<ScheduleSortLevel> levels, int max)
        {
            List<ScheduleSortLevel> clean = CleanLevels(levels, max);
            if (clean.Count == 0) return "";
            // A single ascending level is written as the bare field name, so older readers that
            // expect a plain field still understand it; for example ["Level" asc] is stored as
            // "Level", while ["Level" desc] becomes "@v2[{"f":"Level","d":true}]".
            if (clean.Count == 1 && !clean[0].Descending) return clean[0].Field;
            var dto = clean.Select(l => new LevelDto { f = l.Field, d = l.Descending }).ToList();
            return V2 + JsonSerializer.Serialize(dto, JsonOpts);
        }

        /// <summary>Giải mã: ""/(None) ⇒ []; "@v2" ⇒ JSON danh sách; còn lại ⇒ 1 cấp tăng dần (giá trị cũ).</summary>
        public static List<ScheduleSortLevel> DecodeLevels(string stored, int max)
        {
            if (string.IsNullOrWhiteSpace(stored) || stored == "(None)")
                return new List<ScheduleSortLevel>();
            // Results are cached per stored string for the whole process, so the decode runs once
            // per distinct value; the cap is applied after the lookup, which lets group and sort
            // share one entry for the same text.
            ScheduleSortLevel[] cached = _levelCache.GetOrAdd(stored, s =>
            {
                // Only "@v2[" counts as the new format; any other text, including JSON that fails
                // to parse, falls through and is read as one old-style ascending field name.
                if (s.StartsWith("@v2[", StringComparison.Ordinal))
                {
                    try
                    {
                        List<LevelDto> dto = JsonSerializer.Deserialize<List<LevelDto>>(s.Substring(V2.Length), JsonOpts);
                        if (dto != null)
                            return CleanLevels(dto.Select(d => new ScheduleSortLevel(d.f, d.d)), int.MaxValue).ToArray();
                    }
                    catch { }
                }
                return new[] { new ScheduleSortLevel(s.Trim(), false) };
            });
            // Each call hands back clones, so a caller that edits a level cannot change the cached
            // array that other callers share.
            return cached.Take(max).Select(l => l.Clone()).ToList();
        }

        // =================== Lọc hàng quantity ===================

        public static ScheduleFilterSettings GetFilter(this QuantityScheduleDefinition def)
        {
            return DecodeFilter(def?.FilterText);
        }

        public static void SetFilter(this QuantityScheduleDefinition def, ScheduleFilterSettings settings)
        {
            def.FilterText = EncodeFilter(settings);
        }

        /// <summary>Mã hoá cấu hình lọc: quy tắc hợp lệ (≤6) ⇒ "@v2{JSON}"; chỉ có ô "Tìm" ⇒ text thuần (cũ); rỗng ⇒ "".</summary>
        public static string EncodeFilter(ScheduleFilterSettings settings)
        {
            if (settings == null) return "";
            // Only ValidRules are stored, trimmed to six; when none remain only the quick-search
            // text is written, which keeps the value readable by the old plain-text format.
            List<ScheduleFilterRule> used = settings.ValidRules.Take(MaxFilterRules).ToList();
            if (used.Count == 0)
                return settings.QuickText ?? "";
            var dto = new FilterDto
            {
                q = settings.QuickText ?? "",
                any = settings.MatchAny,
                r = used.Select(x => new RuleDto { f = x.Field, o = x.Operator.ToString(), v = x.Value ?? "" }).ToList()
            };
            return V2 + JsonSerializer.Serialize(dto, JsonOpts);
        }

        /// <summary>Giải mã cấu hình lọc: "@v2{JSON}" ⇒ đủ; text thuần (hồ sơ cũ) ⇒ chỉ ô "Tìm".</summary>
        public static ScheduleFilterSettings DecodeFilter(string stored)
        {
            var result = new ScheduleFilterSettings();
            if (string.IsNullOrEmpty(stored)) return result;
            // If the JSON parses to null or throws, the whole stored string, "@v2" included,
            // becomes the quick-search text.
            if (stored.StartsWith("@v2{", StringComparison.Ordinal))
            {
                try
                {
                    FilterDto dto = JsonSerializer.Deserialize<FilterDto>(stored.Substring(V2.Length), JsonOpts);
                    if (dto != null)
                    {
                        result.QuickText = dto.q ?? "";
                        result.MatchAny = dto.any;
                        foreach (RuleDto r in dto.r ?? new List<RuleDto>())
                        {
                            ScheduleFilterOperator op;
                            // An unknown operator name is read as Equals instead of dropping the
                            // rule.
                            if (!Enum.TryParse(r.o, out op)) op = ScheduleFilterOperator.Equals;
                            result.Rules.Add(new ScheduleFilterRule { Field = r.f ?? "", Operator = op, Value = r.v ?? "" });
                        }
                        return result;
                    }
                }
                catch { }
            }
            result.QuickText = stored;
            return result;
        }

        // =================== Key nhóm ===================

        /// <summary>
        /// Key nhóm của hàng theo 1..6 cấp:
        /// 1 cấp ⇒ giá trị hoặc "" ; ≥2 cấp ⇒ giá trị các cấp nối "|", thiếu ⇒ "(trống)",
        /// TẤT CẢ cấp đều trống ⇒ "" (không nhóm).
        /// </summary>
        public static string GetGroupKey(this QuantityScheduleDefinition def, QuantityRow row)
        {
            return GetGroupKey(def.GetGroupLevels(), row);
        }

        public static string GetGroupKey(IReadOnlyList<ScheduleSortLevel> levels, QuantityRow row)
        {
            if (levels == null || levels.Count == 0 || row == null) return "";
            // With one level an empty value gives "" (ungrouped); with several, empty levels
            // become "(trống)" and the key is "" only when every level is empty, for example
            // "(trống)|1F".
            if (levels.Count == 1)
            {
                string v = GetGroupValue(row, levels[0].Field);
                return IsEmptyValue(v) ? "" : v;
            }
            string[] parts = new string[levels.Count];
            bool any = false;
            for (int i = 0; i < levels.Count; i++)
            {
                string v = GetGroupValue(row, levels[i].Field);
                if (IsEmptyValue(v)) parts[i] = EmptyGroupName;
                else { parts[i] = v; any = true; }
            }
            return any ? string.Join(GroupKeySeparator, parts) : "";
        }

        /// <summary>Trống = rỗng/khoảng trắng hoặc "-".</summary>
        public static bool IsEmptyValue(string v)
        {
            return string.IsNullOrWhiteSpace(v) || v == "-";
        }

        /// <summary>Giá trị HIỂN THỊ của 1 cột; không có ⇒ Category/Level cho field đặc biệt, còn lại "".</summary>
        public static string GetDisplayValue(QuantityRow row, string field)
        {
            if (row == null || string.IsNullOrEmpty(field)) return "";
            string v;
            // A value stored under the column name takes precedence, so a row holding its own
            // "ExpressType" or "Level" entry overrides Category or SpatialLevel.
            if (row.TryGetValue(field, out v)) return v;
            if (field == CategoryField) return row.Category;
            if (field == LevelField) return row.SpatialLevel;
            return "";
        }

        /// <summary>Giá trị dùng NHÓM: ưu tiên giá trị gốc (legacy); không có ⇒ giá trị hiển thị.</summary>
        public static string GetGroupValue(QuantityRow row, string field)
        {
            string v;
            // Grouping takes the legacy value first, sorting and filtering take the raw value
            // first, and both fall back to the display value.
            if (row != null && !string.IsNullOrEmpty(field) && row.TryGetLegacy(field, out v)) return v;
            return GetDisplayValue(row, field);
        }

        /// <summary>Giá trị THÔ (tính toán, chưa format) — so sánh/lọc dùng; thiếu ⇒ display.</summary>
        public static string GetRawValue(QuantityRow row, string field)
        {
            if (row == null || string.IsNullOrEmpty(field)) return "";
            string v;
            if (row.TryGetRaw(field, out v)) return v;
            return GetDisplayValue(row, field);
        }

        // =================== Số & đo lường ===================

        /// <summary>Số (Invariant): "1.25", "1e-3"; rác cuối chuỗi (đơn vị) được cắt.</summary>
        public static bool TryParseNumber(string s, out double value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(s)) return false;
            string t = s.Trim();
            if (double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return true;
            // Độ dài phần số: lấy tiền tố "[0-9..E±,] " hợp lệ rồi thử lại.
            int i = 0;
            // An 'E' or 'e' is taken only right after a digit, which lets "1e-3m" keep its
            // exponent while stopping a unit such as "m" at once.
            while (i < t.Length && (char.IsDigit(t[i]) || t[i] == '.' || t[i] == ',' || t[i] == '-' || t[i] == '+'
                   || ((t[i] == 'E' || t[i] == 'e') && i > 0 && char.IsDigit(t[i - 1]))))
                i++;
            if (i == 0) return false;
            // Trailing separators and signs are removed so that "12.m" or "5-" still parse as 12
            // and 5.
            string core = t.Substring(0, i).TrimEnd('.', ',', 'E', 'e', '+', '-');
            if (core.Length == 0 || !core.Any(char.IsDigit)) return false;
            // Nhiều dấu phân cách: dấu XUẤT HIỆN SAU là thập phân, dấu trước là hàng nghìn (1.234,56 / 1,234.56).
            int idxDot = core.LastIndexOf('.'), idxComma = core.LastIndexOf(',');
            string normalized;
            // When both separators appear, the later one is the decimal point: "1.234,56" gives
            // 1234.56 and "1,234.56" gives 1234.56.
            if (idxDot >= 0 && idxComma >= 0)
                normalized = idxDot > idxComma ? core.Replace(",", "") : core.Replace(".", "").Replace(',', '.');
            else if (idxComma >= 0)
            {
                // A single comma type is read as thousands only in groups of exactly three digits:
                // "1,234" gives 1234, while "1,5" gives 1.5.
                normalized = IsThousandsPattern(core, ',') ? core.Replace(",", "") : core.Replace(',', '.');
            }
            else normalized = core;
            return double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Số đo lường: số thường hoặc số kèm đơn vị (≤6 ký tự: chữ cái, %, °, ², ³; chữ số 2/3 ở cuối như "m2", "m3").
        /// Cắt đơn vị rồi thử lại.
        /// </summary>
        public static bool TryParseMeasure(string s, out double value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(s)) return false;
            string t = s.Trim();
            if (double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return true;
            int i = 0;
            if (i < t.Length && (t[i] == '-' || t[i] == '+')) i++;
            int digits = i;
            while (i < t.Length && (char.IsDigit(t[i]) || t[i] == '.' || t[i] == ',')) i++;
            if (i == digits) return false;
            string unit = t.Substring(i).Trim();
            // Anything with more than six characters after the number is treated as text, not a
            // measure.
            if (unit.Length > 6) return false;
            for (int k = 0; k < unit.Length; k++)
            {
                char c = unit[k];
                // The digits 2 and 3 are allowed only as the last unit character and never as the
                // first, so "m2" and "m3" pass but a unit of just "2" is rejected.
                if (!char.IsLetter(c) && c != '%' && c != '°' && c != '²' && c != '³'
                    && !(k == unit.Length - 1 && k > 0 && (c == '2' || c == '3')))
                    return false;
            }
            return TryParseNumber(t.Substring(0, i), out value);
        }

        /// <summary>
        /// Số người dùng nhập: nếu phần số (trước dấu phẩy) dùng '.' làm dấu hàng nghìn ("1.000", "1.234.567")
        /// thì bỏ các dấu '.' rồi phân tích như số đo lường.
        /// </summary>
        public static bool TryParseUserMeasure(string s, out double value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(s)) return false;
            string t = s.Trim();
            int i = 0;
            if (i < t.Length && (t[i] == '-' || t[i] == '+')) i++;
            while (i < t.Length && (char.IsDigit(t[i]) || t[i] == '.')) i++;
            string digits = t.Substring(0, i);
            // The dots are removed only when no comma follows the digits and the dots split exact
            // groups of three: "1.000 m" gives 1000, while "1.5" stays 1.5.
            if (!(i < t.Length && t[i] == ',') && digits.Contains('.') && IsThousandsPattern(digits, '.'))
                t = digits.Replace(".", "") + t.Substring(i);
            return TryParseMeasure(t, out value);
        }

        /// <summary>Phần đầu 1–3 chữ số rồi các cụm `sep` + đúng 3 chữ số ⇒ nhóm nghìn.</summary>
        private static bool IsThousandsPattern(string s, char sep)
        {
            string[] parts = s.TrimStart('-', '+').Split(sep);
            if (parts.Length < 2 || parts[0].Length < 1 || parts[0].Length > 3) return false;
            return parts.Skip(1).All(p => p.Length == 3 && p.All(char.IsDigit));
        }

        public static string FormatNumber(double value)
        {
            CultureInfo vi = VnCulture;
            // Whole numbers below 1e12 show without decimals, values under 100 show up to four
            // decimals, and larger fractional values show two, all in vi-VN format.
            if (value == Math.Floor(value) && Math.Abs(value) < 1e12) return value.ToString("N0", vi);
            if (Math.Abs(value) < 100) return Math.Round(value, 4).ToString("0.####", vi);
            return value.ToString("N2", vi);
        }

        /// <summary>Chuẩn hoá chuỗi: bỏ dấu tiếng Việt + đưa về thường (so sánh "Chứa" khử dấu).</summary>
        public static string NormalizeText(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            string norm = s.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder(norm.Length);
            foreach (char c in norm)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
                // The letter đ has no decomposed form, so it is mapped to 'd' by hand after the
                // combining marks are removed.
                sb.Append(c == '\u0111' ? 'd' : c);
            }
            return sb.ToString().Normalize(NormalizationForm.FormC);
        }

        // =================== Field options ===================

        /// <summary>Danh sách key cột (đúng thứ tự hiển thị): ColumnOrder nếu có, nếu không Columns rồi các field fx_/cb_/cp_.</summary>
        public static List<string> GetColumnKeys(QuantityScheduleDefinition def)
        {
            if (def == null) return new List<string>();
            List<string> order = def.ColumnOrder.Count > 0
                ? def.ColumnOrder.ToList()
                : def.Columns
                    .Concat(def.FormulaFields.Select(f => "fx_" + f.Name))
                    .Concat(def.CombineFields.Select(c => "cb_" + c.Name))
                    .Concat(def.CustomParameters.Select(p => "cp_" + p.Name))
                    .ToList();
            // Blank keys are dropped and only the first of any repeated key is kept, so the order
            // shown stays stable.
            return order.Where(k => !string.IsNullOrWhiteSpace(k)).Distinct().ToList();
        }

        /// <summary>
        /// Danh sách field để Nhóm/Sắp xếp/Lọc: đúng thứ tự hiển thị cột, kèm field đang dùng trong
        /// lọc/nhóm/sắp xếp nhưng không có trên bảng (thêm ở cuối, ghi chú); Category/Level thêm cuối nếu bật.
        /// </summary>
        public static List<ScheduleFieldOption> BuildFieldOptions(QuantityScheduleDefinition def, bool includeCategoryAndLevel)
        {
            List<string> columns = GetColumnKeys(def);
            var opts = columns.Select(k => new ScheduleFieldOption { Key = k, Display = GetFieldDisplayName(def, k) }).ToList();
            if (def != null)
            {
                // Category and Level are pre-seeded as seen, so the extra-field loop never adds
                // them; they appear only through the includeCategoryAndLevel branch.
                var seen = new HashSet<string>(columns, StringComparer.Ordinal) { CategoryField, LevelField };
                foreach (string k in def.GetFilter().Rules.Select(r => r.Field)
                    .Concat(def.GetGroupLevels().Select(g => g.Field))
                    .Concat(def.GetSortLevels().Select(x => x.Field)))
                {
                    if (!string.IsNullOrWhiteSpace(k) && seen.Add(k))
                        opts.Add(new ScheduleFieldOption { Key = k, Display = GetFieldDisplayName(def, k) + " (không hiện trên bảng)" });
                }
            }
            if (includeCategoryAndLevel)
            {
                if (!columns.Contains(CategoryField)) opts.Add(new ScheduleFieldOption { Key = CategoryField, Display = "IFC Type (Category)" });
                if (!columns.Contains(LevelField)) opts.Add(new ScheduleFieldOption { Key = LevelField, Display = "Level (cây mô hình)" });
            }
            return opts;
        }

        /// <summary>Nhãn hiển thị của 1 key cột (tên tùy chỉnh nếu có; bỏ tiền tố Prop_/Qty_/fx_/cb_/cp_).</summary>
        public static string GetFieldDisplayName(QuantityScheduleDefinition def, string key)
        {
            if (string.IsNullOrEmpty(key)) return "";
            ColumnFormat fmt;
            if (def != null && def.ColumnFormats.TryGetValue(key, out fmt) && !string.IsNullOrWhiteSpace(fmt.DisplayName))
                return fmt.DisplayName;
            switch (key)
            {
                case "EntityLabel": return "ID";
                case CategoryField: return "IFC Type";
            }
            if (key.StartsWith("Prop_")) return key.Substring("Prop_".Length);
            if (key.StartsWith("Qty_")) return key.Substring("Qty_".Length);
            // All three prefixes are three characters long, which is why a fixed Substring(3)
            // works.
            if (key.StartsWith("fx_") || key.StartsWith("cb_") || key.StartsWith("cp_")) return key.Substring(3);
            return key;
        }

        // =================== UI helpers ===================

        /// <summary>Mô tả chuỗi cấp cho dialog Tóm tắt (VD "IFC Type › Level ↓").</summary>
        public static string DescribeLevels(QuantityScheduleDefinition def, IReadOnlyList<ScheduleSortLevel> levels, bool showAscending)
        {
            if (levels == null || levels.Count == 0) return "";
            return string.Join(" › ", levels.Select(l => GetFieldDisplayName(def, l.Field) + (l.Descending ? " ↓" : (showAscending ? " ↑" : ""))));
        }

        private static ScheduleFilterOperatorOption Op(ScheduleFilterOperator op, string text)
        {
            return new ScheduleFilterOperatorOption { Operator = op, Display = text };
        }

        public static readonly IReadOnlyList<ScheduleFilterOperatorOption> OperatorOptions = new[]
        {
            Op(ScheduleFilterOperator.Equals, "bằng"),
            Op(ScheduleFilterOperator.NotEquals, "khác"),
            Op(ScheduleFilterOperator.OneOf, "là một trong (;)"),
            Op(ScheduleFilterOperator.GreaterThan, "lớn hơn"),
            Op(ScheduleFilterOperator.GreaterOrEqual, "lớn hơn hoặc bằng"),
            Op(ScheduleFilterOperator.LessThan, "nhỏ hơn"),
            Op(ScheduleFilterOperator.LessOrEqual, "nhỏ hơn hoặc bằng"),
            Op(ScheduleFilterOperator.Contains, "chứa"),
            Op(ScheduleFilterOperator.NotContains, "không chứa"),
            Op(ScheduleFilterOperator.BeginsWith, "bắt đầu bằng"),
            Op(ScheduleFilterOperator.NotBeginsWith, "không bắt đầu bằng"),
            Op(ScheduleFilterOperator.EndsWith, "kết thúc bằng"),
            Op(ScheduleFilterOperator.NotEndsWith, "không kết thúc bằng"),
            Op(ScheduleFilterOperator.HasValue, "có giá trị"),
            Op(ScheduleFilterOperator.HasNoValue, "không có giá trị")
        };

        public static string GetOperatorText(ScheduleFilterOperator op)
        {
            ScheduleFilterOperatorOption o = OperatorOptions.FirstOrDefault(x => x.Operator == op);
            return o != null ? o.Display : op.ToString();
        }

        public static bool OperatorNeedsValue(ScheduleFilterOperator op)
        {
            return op != ScheduleFilterOperator.HasValue && op != ScheduleFilterOperator.HasNoValue;
        }

        /// <summary>VD: Level bằng "1F"  VÀ  IFC Type chứa "Wall" — cho dialog Tóm tắt.</summary>
        public static string DescribeFilter(QuantityScheduleDefinition def, ScheduleFilterSettings filter)
        {
            List<ScheduleFilterRule> rules = filter?.ValidRules ?? new List<ScheduleFilterRule>();
            if (rules.Count == 0) return "";
            // filter cannot be null at this point, because a null filter gives an empty rule list
            // and returns above.
            return string.Join(filter.MatchAny ? "  HOẶC  " : "  VÀ  ",
                rules.Select(r => GetFieldDisplayName(def, r.Field) + " " + GetOperatorText(r.Operator)
                    + (OperatorNeedsValue(r.Operator) ? " \"" + r.Value + "\"" : "")));
        }

        // =================== Cache giải mã cấp (JSON hoặc giá trị cũ) ===================
        private static readonly ConcurrentDictionary<string, ScheduleSortLevel[]> _levelCache =
            new ConcurrentDictionary<string, ScheduleSortLevel[]>(StringComparer.Ordinal);

        // Văn hoá vi-VN để định dạng số.
        public static readonly CultureInfo VnCulture = CultureInfo.GetCultureInfo("vi-VN");

        // Giữ nguyên ký tự tiếng Việt trong JSON lưu.
        private static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        // =================== Schema JSON v2 ===================

        // Tên property ngắn: giữ chuỗi lưu gọn.
        private sealed class LevelDto { public string f { get; set; } = ""; public bool d { get; set; } }
        private sealed class FilterDto { public string q { get; set; } = ""; public bool any { get; set; } public List<RuleDto> r { get; set; } = new List<RuleDto>(); }
        private sealed class RuleDto { public string f { get; set; } = ""; public string o { get; set; } = ""; public string v { get; set; } = ""; }
    }
}
