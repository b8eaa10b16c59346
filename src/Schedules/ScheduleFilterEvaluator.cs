/*
 * Decides whether a quantity row passes a schedule's saved filter rules and its free-text quick
 * filter. MatchesRules combines the per-rule results from Match, which reads each field both as
 * display text and as raw value and accepts a hit in either form. Ordering and equality checks
 * prefer parsed measures when both the raw value and the rule value parse, and fall back to text
 * otherwise. Quick-filter text is split into terms once by ParseQuickTerms, and MatchesQuick then
 * checks those terms against each row.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalvoFen.Schedules;

public static class ScheduleFilterEvaluator
{
    // True if the quantity row passes the saved filter rules (all rules, or any rule when MatchAny is set)
    public static bool MatchesRules(QuantityRow row, ScheduleFilterSettings filter)
    {
        if (filter == null) return true;

        var valid = filter.ValidRules;
        // This early return matters for MatchAny: Any over an empty list is false and would hide
        // every row, while here an empty rule set shows everything.
        if (valid.Count == 0) return true;

        return filter.MatchAny ? valid.Any(r => Match(row, r)) : valid.All(r => Match(row, r));
    }

    public static bool Match(QuantityRow row, ScheduleFilterRule rule)
    {
        var display = ScheduleViewSettings.GetDisplayValue(row, rule.Field);
        var raw = ScheduleViewSettings.GetRawValue(row, rule.Field);
        // A field counts as empty only when both its display and raw forms are empty, so a field
        // with just one form filled still takes part in the comparisons below.
        var empty = ScheduleViewSettings.IsEmptyValue(display) && ScheduleViewSettings.IsEmptyValue(raw);
        // A null rule value becomes an empty string, so the splitting and normalizing below never
        // receive null.
        var target = rule.Value ?? "";

        switch (rule.Operator)
        {
            case ScheduleFilterOperator.HasValue: return !empty;
            case ScheduleFilterOperator.HasNoValue: return empty;
            case ScheduleFilterOperator.Equals: return !empty && ValueEquals(display, raw, target);
            // The negative operators keep rows that have no value, while their positive
            // counterparts drop them; the text cases below follow the same pattern.
            case ScheduleFilterOperator.NotEquals: return empty || !ValueEquals(display, raw, target);
            case ScheduleFilterOperator.OneOf:
                // The rule value is read as a ';'-separated list, so "A; B" passes a field that
                // equals A or equals B.
                return !empty && SplitList(target).Any(t => ValueEquals(display, raw, t));
            case ScheduleFilterOperator.GreaterThan:
            case ScheduleFilterOperator.GreaterOrEqual:
            case ScheduleFilterOperator.LessThan:
            case ScheduleFilterOperator.LessOrEqual:
            {
                // Empty values fail every ordering operator, in both directions.
                if (empty) return false;

                int cmp;
                // A numeric comparison is used only when the raw value and the rule value both
                // parse; otherwise the trimmed display text is compared with the rule text in
                // natural order.
                if (ScheduleViewSettings.TryParseMeasure(raw, out var value)
                    && ScheduleViewSettings.TryParseUserMeasure(target, out var bound))
                {
                    cmp = value.CompareTo(bound);
                }
                else
                {
                    cmp = ScheduleRowComparer.NaturalCompare(display.Trim(), target.Trim());
                }

                return rule.Operator switch
                {
                    ScheduleFilterOperator.GreaterThan => cmp > 0,
                    ScheduleFilterOperator.GreaterOrEqual => cmp >= 0,
                    ScheduleFilterOperator.LessThan => cmp < 0,
                    _ => cmp <= 0,
                };
            }
            // A text operator passes when either the normalized display form or the normalized raw
            // form satisfies it, and a negated operator needs both forms to fail. Any other
            // operator returns true, so that rule never removes a row.
            default:
            {
                var normalizedTarget = ScheduleViewSettings.NormalizeText(target);
                var normalizedDisplay = ScheduleViewSettings.NormalizeText(display);
                var normalizedRaw = ScheduleViewSettings.NormalizeText(raw);
                return rule.Operator switch
                {
                    ScheduleFilterOperator.Contains => !empty
                                                       && (normalizedDisplay.Contains(normalizedTarget)
                                                           || normalizedRaw.Contains(normalizedTarget)),
                    ScheduleFilterOperator.NotContains => empty
                                                          || (!normalizedDisplay.Contains(normalizedTarget)
                                                              && !normalizedRaw.Contains(normalizedTarget)),
                    ScheduleFilterOperator.BeginsWith => !empty
                                                         && (normalizedDisplay.StartsWith(normalizedTarget)
                                                             || normalizedRaw.StartsWith(normalizedTarget)),
                    ScheduleFilterOperator.NotBeginsWith => empty
                                                            || (!normalizedDisplay.StartsWith(normalizedTarget)
                                                                && !normalizedRaw.StartsWith(normalizedTarget)),
                    ScheduleFilterOperator.EndsWith => !empty
                                                       && (normalizedDisplay.EndsWith(normalizedTarget)
                                                           || normalizedRaw.EndsWith(normalizedTarget)),
                    ScheduleFilterOperator.NotEndsWith => empty
                                                          || (!normalizedDisplay.EndsWith(normalizedTarget)
                                                              && !normalizedRaw.EndsWith(normalizedTarget)),
                    _ => true,
                };
            }
        }
    }

    private static bool ValueEquals(string display, string raw, string target)
    {
        var normalizedTarget = ScheduleViewSettings.NormalizeText(target);
        // Equality first tries an exact match of the normalized text against either form, before
        // trying a numeric match.
        if (ScheduleViewSettings.NormalizeText(display) == normalizedTarget
            || ScheduleViewSettings.NormalizeText(raw) == normalizedTarget)
        {
            return true;
        }

        if (ScheduleViewSettings.TryParseMeasure(raw, out var value)
            && ScheduleViewSettings.TryParseUserMeasure(target, out var bound))
        {
            // The tolerance is relative with a floor of 1: for 1000 and 1000.0000001 the
            // difference is 1e-7, which is within 1e-6, so they are equal; near zero the limit
            // stays at 1e-9.
            return Math.Abs(value - bound) <= 1e-9 * Math.Max(1, Math.Max(Math.Abs(value), Math.Abs(bound)));
        }

        return false;
    }

    // Values joined with ';' inside a single value.
    public static IEnumerable<string> SplitList(string value)
        => (value ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    // AND terms of the quick filter, split on whitespace.
    public static string[] ParseQuickTerms(string text)
        => ScheduleViewSettings.NormalizeText(text).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);

    public static bool MatchesQuick(QuantityRow row, string[] terms)
    {
        // With no terms, every row passes.
        if (terms == null || terms.Length == 0) return true;

        var haystack = row.SearchText;
        foreach (var term in terms)
        {
            // Terms are ANDed as ordinal substrings of SearchText; the terms come normalized from
            // ParseQuickTerms, but SearchText is used exactly as the row holds it.
            if (!haystack.Contains(term)) return false;
        }

        return true;
    }
}
