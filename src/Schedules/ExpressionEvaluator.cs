/*
 * Computes a number from a formula string in two stages: the text is first rewritten, with square
 * brackets dropped and each variable name replaced by its value in parentheses, and then a
 * recursive-descent parser reads it. ParseAddSub, ParseMulDiv, ParsePow, ParseUnary and ParseAtom
 * each handle one precedence tier and share a single cursor passed by ref. Parse failures are
 * raised as exceptions, which TryEvaluate turns into a message. Validate runs the same path with
 * every field set to 1.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace GalvoFen.Schedules
{
    /// <summary>
    /// Bộ đánh giá công thức toán học cho cột tính toán bảng kê.
    /// Tự viết theo kiểu recursive descent: không dùng eval, không tải thêm
    /// thư viện, đủ nhu cầu (+ - * / ^ ( ) số thực và biến).
    /// </summary>
    public static class ExpressionEvaluator
    {
        /// <summary>Đánh giá; null nếu công thức sai hoặc chia cho 0.</summary>
        public static double? Evaluate(string expression, Dictionary<string, double> variables)
        {
            return TryEvaluate(expression, variables, out var value, out _) ? value : (double?)null;
        }

        /// <summary>Đánh giá + trả thông báo lỗi dễ hiểu cho người dùng.</summary>
        public static bool TryEvaluate(string expression, Dictionary<string, double> variables,
            out double value, out string error)
        {
            value = 0;
            error = "";
            if (string.IsNullOrWhiteSpace(expression)) { error = "Công thức đang trống."; return false; }
            try
            {
                // Unwraps [Name] to Name, so bracketed and bare field names are replaced alike; a
                // bracket nested inside brackets is not matched.
                var t = Regex.Replace(expression, @"\[([^\[\]]+)\]", "$1"); // bỏ dấu ngoặc vuông bao quanh
                // Longest names go first so a shorter key cannot rewrite part of a longer key that
                // contains a non-word character: with keys Net Area and Area, replacing Area first
                // would leave Net (5) and break the parse.
                foreach (var kv in variables.OrderByDescending(k => k.Key.Length))
                    t = Regex.Replace(t, $@"\b{Regex.Escape(kv.Key)}\b",
                        "(" + kv.Value.ToString("R", CultureInfo.InvariantCulture) + ")");
                int pos = 0;
                double result = ParseAddSub(t, ref pos);
                SkipSpaces(t, ref pos);
                // Anything left after a complete expression is an error; since known names were
                // already replaced, leftover letters are reported as an unknown field.
                if (pos < t.Length) throw new FormatException(UnexpectedAt(t, pos));
                // Catches results the parser does not throw for, such as Math.Pow(-8, 0.5) giving
                // NaN, or an overflow to infinity.
                if (double.IsNaN(result) || double.IsInfinity(result)) { error = "Kết quả không xác định (có thể chia cho 0)."; return false; }
                value = result;
                return true;
            }
            catch (DivideByZeroException) { error = "Công thức chia cho 0."; return false; }
            catch (Exception ex) { error = ex.Message; return false; }
        }

        /// <summary>Kiểm tra công thức hợp lệ (tên trường tham chiếu hợp lệ + cú pháp đúng).</summary>
        public static bool Validate(string expression, IEnumerable<string> fieldNames, out string error)
        {
            var vars = new Dictionary<string, double>();
            var names = fieldNames?.Where(n => !string.IsNullOrWhiteSpace(n)).ToList() ?? new List<string>();
            // With no field list, every identifier found in the formula is treated as a field, so
            // only the syntax is checked.
            if (names.Count == 0 && !string.IsNullOrEmpty(expression))
                foreach (Match m in Regex.Matches(expression, @"[\p{L}_][\p{L}\p{N}_]*"))
                    names.Add(m.Value);
            foreach (var n in names)
            {
                if (string.IsNullOrWhiteSpace(n)) continue;
                // The dummy value 1 keeps a division by a field from tripping the zero check.
                vars[n] = 1;
                // A Prop_ or Qty_ key also registers its bare name, so Prop_Length and Length both
                // pass.
                var strip = n.StartsWith("Prop_") ? n.Substring(5) : n.StartsWith("Qty_") ? n.Substring(4) : null;
                if (strip != null) vars[strip] = 1;
            }
            return TryEvaluate(expression, vars, out _, out error);
        }

        // ---------------- Parser đệ quy: + - | * / | ^ | đơn ngôi | nguyên ----------------
        private static string UnexpectedAt(string s, int pos)
        {
            // A leftover identifier means a name with no matching variable, so the message quotes
            // the whole name, scanning letters, digits, underscores and dots.
            if (pos < s.Length && (char.IsLetter(s[pos]) || s[pos] == '_'))
            {
                int end = pos;
                while (end < s.Length && (char.IsLetterOrDigit(s[end]) || s[end] == '_' || s[end] == '.'))
                    end++;
                return "Không có trường tên \"" + s.Substring(pos, end - pos)
                    + "\" trong bảng (kiểm tra lại chính tả, hoa thường).";
            }
            var rest = s.Substring(pos);
            if (rest.Length > 20) rest = rest.Substring(0, 20) + "...";
            return "Công thức sai cú pháp ở đoạn \"" + rest + "\".";
        }

        private static double ParseAddSub(string s, ref int pos)
        {
            double left = ParseMulDiv(s, ref pos);
            SkipSpaces(s, ref pos);
            while (pos < s.Length && (s[pos] == '+' || s[pos] == '-'))
            {
                char op = s[pos++];
                double right = ParseMulDiv(s, ref pos);
                left = op == '+' ? left + right : left - right;
                SkipSpaces(s, ref pos);
            }
            return left;
        }

        private static double ParseMulDiv(string s, ref int pos)
        {
            double left = ParsePow(s, ref pos);
            SkipSpaces(s, ref pos);
            while (pos < s.Length && (s[pos] == '*' || s[pos] == '/'))
            {
                char op = s[pos++];
                double right = ParsePow(s, ref pos);
                if (op == '*') left *= right;
                else
                {
                    // Checked explicitly because double division would yield infinity instead of
                    // failing; TryEvaluate catches this for its own message.
                    if (right == 0) throw new DivideByZeroException();
                    left /= right;
                }
                SkipSpaces(s, ref pos);
            }
            return left;
        }

        /// <summary>
        /// Takes at most one ^ per operand; a second ^ is not consumed and fails the end check, so
        /// chains need parentheses, e.g. (2^3)^2. The exponent goes through ParseUnary, so 2^-1
        /// gives 0.5.
        /// </summary>
        private static double ParsePow(string s, ref int pos)
        {
            double baseValue = ParseUnary(s, ref pos);
            SkipSpaces(s, ref pos);
            if (pos < s.Length && s[pos] == '^')
            {
                pos++;
                double exponent = ParseUnary(s, ref pos);
                baseValue = Math.Pow(baseValue, exponent);
            }
            return baseValue;
        }

        private static double ParseUnary(string s, ref int pos)
        {
            SkipSpaces(s, ref pos);
            if (pos < s.Length && s[pos] == '-') { pos++; return -ParseAtom(s, ref pos); }
            if (pos < s.Length && s[pos] == '+') pos++;
            return ParseAtom(s, ref pos);
        }

        private static double ParseAtom(string s, ref int pos)
        {
            SkipSpaces(s, ref pos);
            if (pos >= s.Length) throw new FormatException("Công thức bị cụt: thiếu số hoặc tên trường ở cuối.");
            if (s[pos] == '(')
            {
                pos++;
                double v = ParseAddSub(s, ref pos);
                SkipSpaces(s, ref pos);
                if (pos >= s.Length || s[pos] != ')') throw new FormatException("Thiếu dấu đóng ngoặc \")\".");
                pos++;
                return v;
            }
            int start = pos;
            if (pos < s.Length && s[pos] == '-') pos++;
            // Scans a number from digits, dot, comma and E/e, with a sign allowed only right after
            // E/e, so 1e-3 is one token while 1-3 stops before the minus.
            while (pos < s.Length && (char.IsDigit(s[pos]) || s[pos] == '.' || s[pos] == ',' || s[pos] == 'E' || s[pos] == 'e'
                || ((s[pos] == '+' || s[pos] == '-') && pos > start && (s[pos - 1] == 'E' || s[pos - 1] == 'e')))) pos++;
            var text = s.Substring(start, pos - start).Replace(',', '.');
            if (text.Length == 0) throw new FormatException(UnexpectedAt(s, pos));
            // More than one dot is rejected after the comma swap, so 1,234.5, which becomes
            // 1.234.5, fails instead of being misread.
            if (text.Count(c => c == '.') <= 1 && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double v2)) return v2;
            throw new FormatException("Không đọc được số \"" + s.Substring(start, pos - start) + "\".");
        }

        private static void SkipSpaces(string s, ref int pos)
        {
            while (pos < s.Length && char.IsWhiteSpace(s[pos])) pos++;
        }
    }
}
