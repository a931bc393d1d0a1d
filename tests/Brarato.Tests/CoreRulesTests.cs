/*
 * Checks two core rules. DeterministicRng must give the same sequence of rolls for the same seed
 * and stay inside its bounds. CraftingPlanner must come to an end when two recipes each need the
 * other's output.
 */
using Brarato.Core.Content;
using Brarato.Core.Loot;
using Xunit;

namespace Brarato.Tests;

public class CoreRulesTests
{
    [Fact]
    public void LootRollsRepeatForTheSameSeedAndStayInRange()
    {
        var a = new DeterministicRng(42);
        var b = new DeterministicRng(42);
        for (var i = 0; i < 100; i++)
        {
            var roll = a.Range(-5, 5);
            Assert.Equal(roll, b.Range(-5, 5));
            Assert.InRange(roll, -5, 5);
        }
        // When both bounds are equal, the roll must be that bound, whatever the seed.
        Assert.Equal(3, new DeterministicRng(7).Range(3, 3));
    }

    [Fact]
    public void CraftingPlanEndsWhenTwoRecipesFeedEachOther()
    {
        var recipes = new Dictionary<string, RecipeDefinition>
        {
            ["make_x"] = new() { Id = "make_x", OutputItemId = "x", OutputCount = 2, Inputs = [new ItemAmount("y", 1)] },
            ["make_y"] = new() { Id = "make_y", OutputItemId = "y", OutputCount = 2, Inputs = [new ItemAmount("x", 1)] },
        };

        // The third dictionary asks for one x and two y, and every other dictionary is empty.
        // Following inputs naively would loop, because make_x needs y and make_y needs x.
        var plan = CraftingPlanner.Plan(recipes, new Dictionary<string, ItemDefinition>(),
            new Dictionary<string, int> { ["x"] = 1, ["y"] = 2 }, new Dictionary<string, int>());

        // Sorting the ids keeps the check independent of step order. The plan must hold exactly
        // one make_x step and one make_y step.
        Assert.Equal(new[] { "make_x", "make_y" }, plan.Steps.Select(s => s.RecipeId).Order());
    }
}
