/*
 * Runs FindEngine against property data held by the shared PsetsDataService singleton.
 * LoadModelAsync writes Pset_Wall values for three walls to a temporary JSON file. It registers
 * and loads the model, then attaches a level and class tree that lists elements 1, 2 and 3. Each
 * assertion builds a single-model query from conditions and counts the hits. Because the service
 * instance is shared, the model id gets a random suffix and is removed in finally.
 */
using System.Text.Json;
using GalvoFen.Find;
using GalvoFen.Services;
using Xunit;

namespace GalvoFen.Tests.Find;

public class FindEngineTests
{
    private static async Task<string> LoadModelAsync()
    {
        // Eight hex characters of a new GUID keep this model id apart from any other model
        // registered in the same process.
        var model = "find-" + Guid.NewGuid().ToString("N")[..8];
        var path = Path.Combine(Path.GetTempPath(), model + ".psets.json");
        File.WriteAllText(path, JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["1"] = new { Pset_Wall = new { FireRating = "EI60", Width = 200 } },
            ["2"] = new { Pset_Wall = new { FireRating = "EI120", Width = 110 } },
            ["3"] = new { Pset_Wall = new { Width = 300 } },
        }));
        var svc = PsetsDataService.Instance;
        svc.RegisterModel(model, "KT", 7);
        await svc.LoadAsync(path, model, "KT");
        svc.SetModelTree(new() { ["Tầng 1"] = new() { ["IfcWall"] = new() { 1, 2, 3 } } }, model);
        // The file is deleted right after LoadAsync completes, so the data must be held in memory
        // from then on.
        File.Delete(path);
        return model;
    }

    private static FindQuery Query(string model, params FindCondition[] c) =>
        new() { Scope = FindScopeKind.Model, ScopeModelId = model, Conditions = c.ToList() };

    private static FindCondition C(string prop, FindOperator op, string value = "", FindLogic logic = FindLogic.And) =>
        new() { Category = "Pset_Wall", Property = prop, Operator = op, Value = value, Logic = logic };

    [Fact]
    public async Task Conditions_match_by_text_number_and_presence_in_and_or_groups()
    {
        var model = await LoadModelAsync();
        try
        {
            // In the grouped case below, Logic on each condition joins it to the one before. Wall
            // 1 meets both And conditions and wall 2 meets the Or condition. Wall 3 fails Contains
            // because it has no FireRating, which gives two hits.
            int Count(params FindCondition[] c) => FindEngine.Evaluate(Query(model, c)).Hits.Count;
            // Wall 1 matches "ei60", so text equality ignores case.
            Assert.Equal(1, Count(C("FireRating", FindOperator.Equals, "ei60")));
            Assert.Equal(2, Count(C("FireRating", FindOperator.StartsWith, "EI")));
            // Wall 3 is the only wall without FireRating, so it is the one NoValue hit.
            Assert.Equal(1, Count(C("FireRating", FindOperator.NoValue)));
            // Widths 200 and 300 both pass, so the bound includes its own value.
            Assert.Equal(2, Count(C("Width", FindOperator.GreaterOrEqual, "200")));
            // The comma in "150,5" is read as a decimal separator, and only wall 2, width 110, is
            // below 150.5.
            Assert.Equal(1, Count(C("Width", FindOperator.LessThan, "150,5")));
            Assert.Equal(1, Count(C("FireRating", FindOperator.NotEquals, "EI60")));   // a wall without the value is not "not EI60"
            // '?' stands for exactly one character, so EI120 matches and EI60 does not.
            Assert.Equal(1, Count(C("FireRating", FindOperator.Wildcard, "EI1?0")));
            // (Width ≥ 200 AND EI60) OR Width < 150
            Assert.Equal(2, Count(C("Width", FindOperator.GreaterOrEqual, "200"), C("FireRating", FindOperator.Contains, "60"),
                                  C("Width", FindOperator.LessThan, "150", FindLogic.Or)));
        }
        finally { PsetsDataService.Instance.RemoveModel(model); }
    }
}
