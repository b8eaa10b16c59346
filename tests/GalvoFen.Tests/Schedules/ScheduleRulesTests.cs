/*
 * Tests the schedule toolkit. ExpressionEvaluator computes formulas from named variables and
 * returns null on any error. ScheduleFilterEvaluator matches QuantityRow cells against rules, and
 * ScheduleRowComparer orders rows by sort levels. TryParseNumber and NormUnitScale read numbers
 * and unit divisors, Bim3dRepository persists schedule definitions, and QuantityResolver maps a
 * bare quantity name to its Qto column. Row builds a row whose cells each have a key, a display
 * text and a raw value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GalvoFen.Schedules;
using GalvoFen.Services;
using Xunit;

namespace GalvoFen.Tests.Schedules;

public class ScheduleRulesTests
{
    /// <summary>
    /// Precedence traces: 2 + 12 = 14; (5) * 4 = 20; 2^3 = 8 and 10/4 = 2.5 give 5.5. A variable
    /// works bare or in brackets, so 2 * 3 / 2 = 3.
    /// </summary>
    [Theory]
    [InlineData("2 + 3 * 4", 14)]
    [InlineData("(2 + 3) * 4", 20)]
    [InlineData("2 ^ 3 - 10 / 4", 5.5)]
    [InlineData("[Length] * Width / 2", 3)]
    public void Formula_evaluates_operators_parentheses_and_variables(string expr, double expected)
    {
        var vars = new Dictionary<string, double> { ["Length"] = 2, ["Width"] = 3 };
        // Values are compared to nine decimal places to allow for floating-point error.
        Assert.Equal(expected, ExpressionEvaluator.Evaluate(expr, vars)!.Value, 9);
    }

    /// <summary>
    /// Errors do not throw: a dangling operator, an unclosed bracket, a zero divisor and an unknown
    /// name each give null.
    /// </summary>
    [Theory]
    [InlineData("2 + * 3")]
    [InlineData("(1 + 2")]
    [InlineData("Length / 0")]
    [InlineData("Unknown + 1")]
    public void Formula_syntax_error_or_division_by_zero_gives_null(string expr)
    {
        Assert.Null(ExpressionEvaluator.Evaluate(expr, new Dictionary<string, double> { ["Length"] = 2 }));
    }

    private static QuantityRow Row(string label, params (string Key, string Display, string Raw)[] cells)
    {
        var r = new QuantityRow { EntityLabel = label };
        // Each cell keeps a display text and a raw text, and the filters below compare by number
        // even when the display carries a unit.
        foreach (var c in cells) r.Set(c.Key, c.Display, c.Raw);
        return r;
    }

    private static bool Match(QuantityRow row, ScheduleFilterOperator op, string value, string field = "Area")
        => ScheduleFilterEvaluator.Match(row, new ScheduleFilterRule { Field = field, Operator = op, Value = value });

    [Fact]
    public void Filter_operator_families()
    {
        var row = Row("1", ("Area", "12,5 m²", "12.5"), ("Name", "Tường gạch 220", "Tường gạch 220"));
        // A blank cell has the display "-" and an empty raw value.
        var blank = Row("2", ("Area", "-", ""));

        // equality on the number behind the unit, and OneOf split on ';'
        Assert.True(Match(row, ScheduleFilterOperator.Equals, "12,5"));
        Assert.False(Match(blank, ScheduleFilterOperator.Equals, "12,5"));
        // NotEquals is true for a blank, the exact opposite of Equals.
        Assert.True(Match(blank, ScheduleFilterOperator.NotEquals, "12,5"));
        // OneOf splits on ';' and trims spaces, and 12.5 equals 12,5 as numbers.
        Assert.True(Match(row, ScheduleFilterOperator.OneOf, "3; 12.5 ;7"));
        Assert.False(Match(row, ScheduleFilterOperator.OneOf, "3;7"));
        // comparisons use the measure, blanks never compare
        Assert.True(Match(row, ScheduleFilterOperator.GreaterThan, "12"));
        Assert.True(Match(row, ScheduleFilterOperator.LessOrEqual, "12,5"));
        Assert.False(Match(blank, ScheduleFilterOperator.LessThan, "100"));
        // text operators ignore accents and case
        Assert.True(Match(row, ScheduleFilterOperator.Contains, "GACH", "Name"));
        Assert.True(Match(row, ScheduleFilterOperator.BeginsWith, "tuong", "Name"));
        // The name ends with 220, so NotEndsWith is false.
        Assert.False(Match(row, ScheduleFilterOperator.NotEndsWith, "220", "Name"));
        Assert.True(Match(blank, ScheduleFilterOperator.HasNoValue, ""));
        Assert.True(Match(row, ScheduleFilterOperator.HasValue, ""));
    }

    [Fact]
    public void Filter_rules_join_by_all_or_any_and_value_free_operators_count()
    {
        var row = Row("1", ("Area", "5", "5"));
        var f = new ScheduleFilterSettings
        {
            Rules =
            {
                new ScheduleFilterRule { Field = "Area", Operator = ScheduleFilterOperator.GreaterThan, Value = "10" },
                new ScheduleFilterRule { Field = "Area", Operator = ScheduleFilterOperator.HasValue },
            },
        };
        // HasValue counts as a valid rule without a Value.
        Assert.Equal(2, f.ValidRules.Count);
        // Area 5 fails GreaterThan 10, so the row is excluded when all rules are required; with
        // MatchAny, HasValue alone admits it.
        Assert.False(ScheduleFilterEvaluator.MatchesRules(row, f));
        f.MatchAny = true;
        Assert.True(ScheduleFilterEvaluator.MatchesRules(row, f));
        // a rule without a field is ignored
        Assert.True(ScheduleFilterEvaluator.MatchesRules(row, new ScheduleFilterSettings { Rules = { new ScheduleFilterRule { Operator = ScheduleFilterOperator.Equals, Value = "x" } } }));
    }

    [Fact]
    public void Row_comparer_sorts_numbers_natural_text_and_blanks_last()
    {
        var rows = new[]
        {
            Row("4", ("L", "Tầng 10", "Tầng 10"), ("Q", "", "")),
            Row("3", ("L", "Tầng 2", "Tầng 2"), ("Q", "100", "100")),
            Row("2", ("L", "Tầng 2", "Tầng 2"), ("Q", "9", "9")),
            Row("1", ("L", "", ""), ("Q", "1", "1")),
        };
        // Sorting by L ascending puts the two "Tầng 2" rows before "Tầng 10" by number, and the
        // blank L goes last. Rows 3 and 2 tie on L but come out as 2 then 3, against their input
        // order.
        var byLevel = rows.OrderBy(r => r, new ScheduleRowComparer(new[] { new ScheduleSortLevel("L", false) })).Select(r => r.EntityLabel);
        Assert.Equal(new[] { "2", "3", "4", "1" }, byLevel);
        var byQtyDesc = rows.OrderBy(r => r, new ScheduleRowComparer(new[] { new ScheduleSortLevel("Q", true) })).Select(r => r.EntityLabel);
        // Sorting by Q descending orders 100, 9, 1 by value rather than as text, and the blank Q
        // still goes last.
        Assert.Equal(new[] { "3", "2", "1", "4" }, byQtyDesc);
    }

    [Theory]
    [InlineData("1.234,5", 1234.5)]
    [InlineData("1,234.5", 1234.5)]
    [InlineData("12,5", 12.5)]
    [InlineData("1,234", 1234)]
    [InlineData("-3,25 m³", -3.25)]
    public void Vietnamese_numbers_parse(string text, double expected)
    {
        // When both separators appear, the last one is decimal. "1,234" reads as 1234, while
        // "12,5" and "-3,25" read as decimals, and a trailing unit is ignored.
        Assert.True(ScheduleViewSettings.TryParseNumber(text, out var v));
        Assert.Equal(expected, v, 9);
    }

    [Fact]
    public void Norm_unit_scale_reads_lead_number_and_kg_to_ton()
    {
        // Lead reads the number at the front of a unit and gives 1 when there is none.
        Assert.Equal(100, NormUnitScale.Lead("100m3"));
        Assert.Equal(1, NormUnitScale.Lead("m2"));
        // A ton unit against a kg quantity divides by 1000, while "10 tấn" against a volume field
        // divides only by its lead number, 10.
        Assert.Equal(1000, NormUnitScale.Divisor("tấn", "Qto_Mass (kg)"));
        Assert.Equal(10, NormUnitScale.Divisor("10 tấn", "Volume"));
    }

    [Fact]
    public void Schedule_definition_saved_and_reloaded()
    {
        var dir = Path.Combine(Path.GetTempPath(), "gf-sched-" + Guid.NewGuid().ToString("N"));
        try
        {
            using var db = EstimateDbContext.CreateNewProjectFile(Path.Combine(dir, "data.db"));
            var repo = new Bim3dRepository(db);
            var def = new QuantityScheduleDefinition { Name = "Tường" };
            def.CustomParameters.Add(new CustomParameter { Name = "Mã ĐM", Type = CustomParameterType.NormCode, QuantityField = "Area", Multiplier = 2 });
            def.FormulaFields.Add(new FormulaField { Name = "V", Expression = "Area * 0.22" });
            repo.SaveSchedule(def);

            // Custom parameters and formula fields are stored with the definition and come back
            // with their type, multiplier and expression intact.
            var back = repo.LoadSchedule(def.Id)!;
            Assert.Equal("Tường", back.Name);
            var p = Assert.Single(back.CustomParameters);
            Assert.Equal(CustomParameterType.NormCode, p.Type);
            Assert.Equal(2, p.Multiplier);
            Assert.Equal("Area * 0.22", Assert.Single(back.FormulaFields).Expression);
            Assert.Contains(repo.LoadAllSchedules(), d => d.Id == def.Id);
        }
        finally { try { Directory.Delete(dir, true); } catch { } }
    }

    [Fact]
    public void Bare_quantity_source_reads_the_Qto_column_of_that_name()
    {
        var def = new QuantityScheduleDefinition { Columns = new() { "Qto_NetSideArea" } };
        var row = new QuantityRow();
        row["Qto_NetSideArea"] = "12.5";

        // The definition's only column is Qto_NetSideArea; asking for NetSideArea resolves to it
        // and parses "12.5".
        var r = QuantityResolver.Instance.Resolve("NetSideArea", row, def);

        Assert.True(r.HasValue);
        Assert.Equal(12.5, r.Value);
    }
}
