/*
 * Tests the JSON form of FindQuery and the ordering of NaturalComparer. A saved search goes
 * through ToJson and FromJson with enums written as names. Malformed JSON gives null. Partial JSON
 * fills in defaults and drops null conditions. Natural sorting compares runs of digits by value.
 */
using GalvoFen.Find;
using Xunit;

namespace GalvoFen.Tests.Find;

public class FindQueryTests
{
    [Fact]
    public void Saved_search_keeps_groups_operators_and_scope_by_name()
    {
        var q = new FindQuery
        {
            QuickText = "cột",
            Scope = FindScopeKind.Model,
            ScopeModelId = "m1",
            Conditions =
            {
                new FindCondition { Category = "Item", Property = "Level", Operator = FindOperator.Equals, Value = "Tầng 2" },
                new FindCondition { Logic = FindLogic.Or, Category = "Pset", Property = "Fire", Operator = FindOperator.HasValue },
            },
        };
        var json = q.ToJson();
        // Enum values are stored by name rather than by number.
        Assert.Contains("\"Model\"", json);
        Assert.Contains("\"HasValue\"", json);
        var back = FindQuery.FromJson(json)!;
        Assert.Equal(FindScopeKind.Model, back.Scope);
        Assert.Equal("m1", back.ScopeModelId);
        Assert.Equal(new[] { FindLogic.And, FindLogic.Or }, back.Conditions.Select(c => c.Logic));
        // Both conditions count as active, because HasValue needs no Value.
        Assert.Equal(2, back.ActiveConditions.Count());
    }

    [Fact]
    public void Broken_or_partial_json_reads_safely()
    {
        Assert.Null(FindQuery.FromJson("{not json"));
        // The null entry in the conditions array is dropped, which leaves one condition; with no
        // scope given, the scope defaults to AllModels.
        var q = FindQuery.FromJson("{\"conditions\":[null,{\"category\":\"Item\",\"property\":\"Level\",\"operator\":\"Contains\"}]}")!;
        Assert.Single(q.Conditions);
        Assert.Empty(q.ActiveConditions);          // Contains without a value is not complete
        Assert.Equal(FindScopeKind.AllModels, q.Scope);
        Assert.Equal(FindScopeKind.AllModels, FindQuery.FromJson("{\"scope\":\"All\"}")!.Scope);   // a saved search's older scope name
    }

    [Fact]
    public void Natural_order_compares_numbers_by_value()
    {
        var names = new List<string> { "Tầng 10", "Tầng 2", "tầng 01" };
        names.Sort(NaturalComparer.Instance);
        // The names sort 01, 2, 10 by numeric value, and the lower-case "tầng" does not pull the
        // first name out of that order.
        Assert.Equal(new[] { "tầng 01", "Tầng 2", "Tầng 10" }, names);
    }
}
