using System.Globalization;
using System.Text;

namespace GalvoFen.Services;

/// <summary>
/// Parses Vietnamese / Việt Nam / international money + number formats into a numeric
/// value. Used by the matcher (and by anything else that reads a price off a freeform
/// string) so that one codebase handles every price string that ships from any vendor or
/// region.
///
/// Recognised input shapes
/// ───────────────────────
///   • Bare numerals              "62400000"        → 62400000
///   • VN comma thousands         "62,400,000"      → 62400000
///   • VN dot thousands           "62.400.000"      → 62400000
///   • German/EU thousands        "62.400.000,00"   → 62400000
///   • US/UK thousands            "62,400,000.00"   → 62400000
///   • Decimal point              "6,800.5" / "6.800,5"   → 6800.5
///   • With currency suffix       "62.000 vnđ"      → 62000 (suffix stripped)
///     "VNĐ", "VND", "đồng", "đ", "₫" are all recognised.
///   • With Vietnamese magnitude  "6,8 triệu"       → 6800000
///     "nghìn / ngàn / k"   → 1e3
///     "triệu / tr"         → 1e6
///     "tỷ / tỉ"             → 1e9
///
/// Negative numbers ("-", "−") are honoured.
/// Whitespace is stripped. Anything that doesn't unambiguously resolve
/// to a single number returns false.
/// </summary>
public static class VndNumberParser
{
    /// <summary>
    /// The peel loop takes the first entry that matches, so order matters. "vnđ" comes before "đ"
    /// so the whole currency word is removed at once. Every peeled multiplier is multiplied in, so
    /// "2trk" gives 2 × 1e6 × 1e3.
    /// </summary>
    private static readonly (string Match, double Multiplier)[] Suffixes =
    {
        ("vnđ", 1.0),
        ("vnd", 1.0),
        ("đồng", 1.0),
        ("dong", 1.0),
        ("₫", 1.0),
        ("đ", 1.0),
        ("triệu", 1_000_000.0),
        ("trieu", 1_000_000.0),
        ("tr", 1_000_000.0),
        ("tỷ", 1_000_000_000.0),
        ("tỉ", 1_000_000_000.0),
        ("nghìn", 1_000.0),
        ("ngàn", 1_000.0),
        ("nghin", 1_000.0),
        ("ngan", 1_000.0),
        ("k", 1_000.0),
    };

    /// <summary>
    /// Try to parse a price string into a double. Returns false when the string is empty
    /// or contains un-recognisable content. Negative numbers, thousand-separators and
    /// any currency / magnitude suffix are handled transparently.
    /// </summary>
    public static bool TryParse(string? raw, out double value)
    {
        value = 0d;
        if (string.IsNullOrWhiteSpace(raw)) return false;

        // Normalise: trim whitespace, lowercase, collapse NBSP / regular spaces.
        string s = raw.Normalize(NormalizationForm.FormC).Trim().ToLowerInvariant();

        // Strip product / pack suffixes commonly found on ND giá entries so that values
        // like "62 nghìn / HP" still parse to 62000 (instead of choking on "/").
        int slashIdx = s.IndexOf('/');
        // Only a slash after at least one character cuts the string. A leading '/' survives and
        // later fails digit validation.
        if (slashIdx > 0) s = s[..slashIdx];

        // Pre-strip everything that *isn't* part of a legal price expression: anything
        // left over after we extract digits + suffix is garbage or a unit we don't parse.
        var stripped = new StringBuilder(s.Length);
        foreach (char ch in s)
        {
            if (!char.IsWhiteSpace(ch) && ch != '\u00A0' && ch != '\u2009' && ch != '\u202F')
                stripped.Append(ch);
        }
        s = stripped.ToString();
        if (s.Length == 0) return false;

        // Negative sign handling.
        bool negative = false;
        // Accounting-style "(5)" means negative. The Length > 2 check keeps "()" from becoming
        // empty. Because the minus below toggles the flag, "(-5)" ends up positive.
        if (s.Length > 2 && s[0] == '(' && s[^1] == ')')
        {
            negative = true;
            s = s.Substring(1, s.Length - 2);
        }
        if (s.Length > 1)
        {
            // Both ASCII '-' and U+2212 minus are accepted. The Length > 1 guard leaves a lone
            // sign in place, so it fails in digit validation instead of yielding an empty string.
            if (s[0] == '-' || s[0] == '−') { negative = !negative; s = s.Substring(1); }
        }
        if (s.Length > 1 && s[0] == '+') { s = s.Substring(1); }

        // Magnitude multiplier — chains: "500k" → 0.5e6, "2 tỷ" → 2e9, "1,5 triệu" → 1.5e6
        double magnitude = 1.0;
        bool peeled = true;
        while (peeled && s.Length > 0)
        {
            peeled = false;
            foreach (var (match, multiplier) in Suffixes)
            {
                // Only peel a suffix when something non-trivial remains in front —
                // otherwise "vnđ" alone never appears (no digit prefix).
                if (s.Length > match.Length && s.EndsWith(match, StringComparison.Ordinal))
                {
                    s = s.Substring(0, s.Length - match.Length);
                    magnitude *= multiplier;
                    peeled = true;
                    break;
                }
            }
        }

        // The remaining string should now be one of:
        //   "62400000"         → bare integer
        //   "62,400,000"       → thousands separators (VN, US) or decimal-comma scheme
        //   "62.400.000"       → thousands separators (VN, EU)
        //   "6,8" / "6.8"      → decimal-comma (VN/EU) or decimal-dot (US)
        //   "62.400.000,00"    → combined form; comma is the decimal point in this style
        if (!TryNormalizeDigits(s, out string normalized)) return false;

        // The sign was already removed and TryNormalizeDigits only emits digits and at most one
        // '.', so no sign or exponent style is needed here.
        if (!double.TryParse(normalized, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out double numeric))
            return false;

        // Rounding to 6 places removes floating-point noise from the scaling. For example, 6.8 ×
        // 1e6 comes out near 6800000.000000001 and rounds to 6800000.
        value = System.Math.Round(numeric * magnitude, 6);
        if (negative) value = -value;
        return true;
    }

    /// <summary>
    /// Same as <see cref="TryParse"/> but accepts the pre-formatted strings returned by
    /// downstream tools, which are not always VN-formatted. Tries
    /// <see cref="double.TryParse(string, NumberStyles, IFormatProvider, out double)"/> first
    /// with the InvariantCulture (handles round-trip "%.2f" output) and falls back to
    /// <see cref="TryParse"/> for human-friendly input.
    /// </summary>
    public static bool TryParseStoredOrVn(string? raw, out double value)
    {
        value = 0d;
        if (string.IsNullOrWhiteSpace(raw)) return false;
        string s = raw.Trim();
        // NumberStyles.Float lets signs and exponents through, and this runs before the VN rules.
        // A dot-grouped string like "1.500" therefore returns 1.5 here, whereas TryParse alone
        // would give 1500.
        if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return true;
        return TryParse(s, out value);
    }

    /// <summary>
    /// Take the digit-only string produced after suffix / sign peeling and resolve
    /// whichever separator style it uses:
    ///
    ///   * No separators    "62400000"          → 62400000
    ///   * Comma groups     "62,400,000"         → 62400000   (groups of 3)
    ///   * Dot groups       "62.400.000"         → 62400000   (groups of 3)
    ///   * Combined decimal "62.400,500"         → 62400.5
    ///                      "62,400.500"         → 62400.5
    ///   * Single comma     "6,8"                → 6.8        (decimal)
    ///   * Single dot       "6.8"                → 6.8        (decimal, when not 3 digits after)
    ///   * Single dot group "1.500"              → 1500       (group size 3)
    ///
    /// Returns false on any combination we can't confidently disambiguate.
    /// </summary>
    private static bool TryNormalizeDigits(string s, out string normalized)
    {
        normalized = "";
        if (s.Length == 0) return false;

        int dotCount = 0;
        int commaCount = 0;
        foreach (char c in s)
        {
            if (c == '.') dotCount++;
            else if (c == ',') commaCount++;
            else if (c < '0' || c > '9') return false;
        }

        // No separators → already a clean integer string.
        if (dotCount == 0 && commaCount == 0)
        {
            normalized = s;
            return true;
        }

        // Mixed separators ⇒ one is the thousands group, the other is the decimal point.
        // Convention: the LAST separator is the decimal.
        // Examples:
        //   "62.400.000,50"  → ',' is decimal
        //   "62,400,000.50"  → '.' is decimal
        if (dotCount > 0 && commaCount > 0)
        {
            // The separator that occurs last is the decimal mark. "1.234,5" uses ',' and "1,234.5"
            // uses '.'.
            char decimalSep = s.LastIndexOf('.') > s.LastIndexOf(',') ? '.' : ',';
            char groupSep = decimalSep == '.' ? ',' : '.';

            // The decimal separator may appear only once.
            if ((decimalSep == '.' ? dotCount : commaCount) > 1) return false;

            int decimalIdx = s.LastIndexOf(decimalSep);
            string intPart = s.Substring(0, decimalIdx);
            string fracPart = s.Substring(decimalIdx + 1);
            // A trailing decimal separator in mixed form, such as "1.234,", is rejected.
            if (fracPart.Length == 0) return false; // trailing sep ⇒ ambiguous
            if (!ValidThousandsGroups(intPart, groupSep)) return false;
            // For example, "62.400,500" with group '.' becomes "62400.500".
            normalized = intPart.Replace(groupSep.ToString(), "") + "." + fracPart;
            return true;
        }

        // Single separator type only.
        char only = dotCount > 0 ? '.' : ',';
        // Only one separator type is present here, so the max equals its count.
        int countOfSep = System.Math.Max(dotCount, commaCount);

        if (countOfSep > 1)
        {
            // Multiple groups & any leading group
            if (!ValidThousandsGroups(s, only)) return false;
            // "62.400.000" becomes "62400000" once the group check passes. A string like "6.80.0"
            // fails that check.
            normalized = s.Replace(only.ToString(), "");
            return true;
        }

        // Exactly one occurrence. Decide between "decimal" and "single thousands group".
        int sepIdx = s.IndexOf(only);
        int tailDigits = s.Length - sepIdx - 1;
        // A separator at either end is read as a decimal point. ",5" becomes "0.5" and "5."
        // becomes "5".
        if (sepIdx == 0 || tailDigits == 0)
        {
            normalized = (sepIdx == 0 ? "0" : "") + s.Replace(only, '.').TrimEnd('.');
            return normalized.Length > 0;
        }
        // A single comma is always a decimal point, so "1,500" parses as 1.5, not 1500.
        if (only == ',')
        {
            // Vietnamese / European decimal — always a comma when appearing alone.
            normalized = s.Replace(',', '.');
            return true;
        }
        // Single '.' — VN thousands vs EN decimal.
        // VN thousands: 1-3 digits not starting with 0, the dot, then exactly 3 digits at the end.
        // EN decimal: 1-2 digits, OR more than 3 digits (e.g. 12.5046 quantity, not money).
        if (tailDigits == 3 && sepIdx <= 3 && s[0] != '0')
        {
            normalized = s.Replace(".", "");
            return true;
        }
        normalized = s;
        return true;
    }

    /// <summary>
    /// The first group must have 1–3 digits and every later group exactly 3. "1,234,567" passes,
    /// but "1234,567" and "1,23" fail. An empty group from adjacent separators also fails.
    /// </summary>
    private static bool ValidThousandsGroups(string s, char sep)
    {
        if (s.Length == 0) return false;
        var groups = s.Split(sep);
        // Split always returns at least one element, so groups[0] exists even when no separator is
        // present.
        if (groups[0].Length < 1 || groups[0].Length > 3) return false;
        for (int i = 1; i < groups.Length; i++)
            if (groups[i].Length != 3) return false;
        return true;
    }
}
