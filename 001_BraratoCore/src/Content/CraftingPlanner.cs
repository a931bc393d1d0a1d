using Brarato.Core.Crafting;
using Brarato.Core.Ships;

namespace Brarato.Core.Content;

/// <summary>
/// Ett ämne som behövs, saknas i lagret och som inget tillåtet recept kan
/// tillverka. Med <see cref="Acquisition"/> berättas också hur det skaffas.
/// </summary>
public sealed record MissingItem(string ItemId, int Count, IReadOnlyList<string> Acquisition);

public sealed record CraftingPlan(
    IReadOnlyList<PlanStep> Steps,
    IReadOnlyList<ItemAmount> FromStock,
    IReadOnlyList<MissingItem> Missing,
    IReadOnlyList<ItemAmount> Surplus,
    float TotalSeconds,
    int TotalFees)
{
    /// <summary>
    /// True only when every demanded item could come from stock, leftovers or a recipe.
    /// </summary>
    public bool Complete => Missing.Count == 0;
}

/// <summary>
/// Vad som ska byggas, i vilken ordning, och vad som tas ur lagret.
/// </summary>
public static class CraftingPlanner
{
    /// <summary>
    /// Planerar tillverkningen av <paramref name="targets"/> givet vad lagret
    /// redan innehåller. Varje recept blir ett enda steg, hur många gånger det
    /// än behöver köras.
    /// </summary>
    public static CraftingPlan Plan(
        GameContent content,
        IReadOnlyDictionary<string, int> targets,
        IReadOnlyDictionary<string, int> inventory,
        PlannerOptions? options = null)
        => Plan(content.Recipes, content.Items, targets, inventory, options);

    /// <summary>
    /// Planerar bygget av ett fartyg: dess
    /// <see cref="Blueprint.BillOfMaterials"/> i stället för en handgjord
    /// önskelista. Det som inte går att få fram hamnar i
    /// <see cref="CraftingPlan.Missing"/> med hur det skaffas.
    /// </summary>
    public static CraftingPlan PlanBlueprint(
        GameContent content,
        Blueprint blueprint,
        IReadOnlyDictionary<string, int> inventory,
        PlannerOptions? options = null)
        => Plan(content,
                ShipStatsCalculator.Compute(blueprint, content.Modules).BillOfMaterials,
                inventory, options);

    public static CraftingPlan Plan(
        IReadOnlyDictionary<string, RecipeDefinition> recipes,
        IReadOnlyDictionary<string, ItemDefinition> items,
        IReadOnlyDictionary<string, int> targets,
        IReadOnlyDictionary<string, int> inventory,
        PlannerOptions? options = null)
    {
        options ??= PlannerOptions.Default;

        // Recepten per vad de gör — sorterade efter id, så valet alltid
        // blir detsamma.
        var byOutput = recipes.Values
            .Where(r => options.ExcludedRecipes == null || !options.ExcludedRecipes.Contains(r.Id))
            .GroupBy(r => r.OutputItemId, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.OrderBy(r => r.Id, StringComparer.Ordinal).ToList(),
                StringComparer.Ordinal);

        var stock = new Dictionary<string, int>(StringComparer.Ordinal);
        // Non-positive quantities are dropped, so they are never taken from stock.
        foreach (var (item, qty) in inventory)
            if (qty > 0) stock[item] = qty;

        // Valet låses första gången ett ämne behövs och gäller sedan hela
        // planen igenom.
        var choice = new Dictionary<string, RecipeDefinition?>(StringComparer.Ordinal);
        RecipeDefinition? Choose(string item)
        {
            if (choice.TryGetValue(item, out var locked))
                return locked;
            if (!byOutput.TryGetValue(item, out var candidates) || candidates.Count == 0)
            {
                // A null result is locked too, so an item without recipes stays missing for the
                // rest of the plan.
                choice[item] = null;
                return null;
            }

            // Ett föredraget recept används om det finns bland kandidaterna.
            if (options.PreferredRecipes != null
                && options.PreferredRecipes.TryGetValue(item, out var pid))
            {
                var pinned = candidates.FirstOrDefault(r => r.Id == pid);
                if (pinned != null)
                {
                    choice[item] = pinned;
                    return pinned;
                }
            }

            // Annars det första recept vars alla insatser redan finns i
            // lagret, och finns inget sådant det första.
            var chosen = candidates.FirstOrDefault(r => r.Inputs.All(i => stock.GetValueOrDefault(i.ItemId) >= i.Count))
                ?? candidates[0];
            choice[item] = chosen;
            return chosen;
        }

        // Kanter från ett recept till de recept som matar det, för stegens djup.
        var edges = new Dictionary<string, SortedSet<string>>(StringComparer.Ordinal);
        void AddEdge(string? consumer, string producer)
        {
            if (consumer == null) return;
            if (!edges.TryGetValue(consumer, out var set)) edges[consumer] = set = new(StringComparer.Ordinal);
            set.Add(producer);
        }

        var fromStock = new SortedDictionary<string, int>(StringComparer.Ordinal);
        var produced = new Dictionary<string, int>(StringComparer.Ordinal);
        var visiting = new HashSet<string>(StringComparer.Ordinal);
        var missing = new SortedDictionary<string, int>(StringComparer.Ordinal);
        var runs = new Dictionary<string, int>(StringComparer.Ordinal);
        var firstSeen = new Dictionary<string, int>(StringComparer.Ordinal);

        void Demand(string item, int qty, string? consumer, bool isTarget)
        {
            // Zero or negative demands add nothing.
            if (qty <= 0) return;

            // Slutvarorna tas bara ur lagret om UseStockForTargets är satt.
            if (!isTarget || options.UseStockForTargets)
            {
                // Stock taken here is removed from the shared pool, so later demands see less.
                var taken = Math.Min(stock.GetValueOrDefault(item), qty);
                if (taken > 0)
                {
                    stock[item] -= taken;
                    fromStock[item] = fromStock.GetValueOrDefault(item) + taken;
                    qty -= taken;
                }
            }

            // Leftovers from earlier runs are used after stock and before crafting more. The reuse
            // still records a dependency edge, so the step order respects it.
            var reused = Math.Min(produced.GetValueOrDefault(item), qty);
            if (reused > 0)
            {
                produced[item] -= reused;
                qty -= reused;
                // Items only enter produced after a non-null recipe was chosen for them, so the
                // lock exists here.
                AddEdge(consumer, choice[item]!.Id);
            }
            if (qty == 0) return;

            // Ett ämne utan recept, eller som redan tillverkas längre upp i
            // samma gren (en cykel i receptgrafen), räknas som saknat.
            var recipe = visiting.Contains(item) ? null : Choose(item);
            if (recipe == null || recipe.OutputCount <= 0)
            {
                missing[item] = missing.GetValueOrDefault(item) + qty;
                return;
            }

            // Round up to whole runs. For example, 7 wanted from a recipe making 3 per run gives 3
            // runs, and the 2 spare go into produced.
            var runCount = (qty + recipe.OutputCount - 1) / recipe.OutputCount;
            visiting.Add(item);
            foreach (var input in recipe.Inputs.OrderBy(i => i.ItemId, StringComparer.Ordinal))
                Demand(input.ItemId, input.Count * runCount, recipe.Id, false);
            // Removed after the inputs are demanded, so a sibling branch may still craft the same
            // item.
            visiting.Remove(item);

            runs[recipe.Id] = runs.GetValueOrDefault(recipe.Id) + runCount;
            // Recorded after the inputs recurse, so feeding recipes get earlier indices. This
            // index breaks ties between steps of equal depth.
            firstSeen.TryAdd(recipe.Id, firstSeen.Count);
            AddEdge(consumer, recipe.Id);

            // Only the excess over this demand is kept for reuse. It is reported as surplus if
            // unused.
            var spare = runCount * recipe.OutputCount - qty;
            if (spare > 0)
                produced[item] = produced.GetValueOrDefault(item) + spare;
        }

        // Slutvarorna i ordning efter id, så planen blir densamma varje gång.
        foreach (var target in targets.Where(t => t.Value > 0).OrderBy(t => t.Key, StringComparer.Ordinal))
            Demand(target.Key, target.Value, null, true);

        // Ett stegs djup: ett mer än det djupaste recept som matar det.
        var depth = new Dictionary<string, int>(StringComparer.Ordinal);
        int DepthOf(string recipeId)
        {
            if (depth.TryGetValue(recipeId, out var known)) return known;
            // A recipe still being resolved counts as depth 0, so a cycle of edges ends here.
            depth[recipeId] = 0;
            // A recipe with no feeding recipes gets depth 1.
            var d = 0;
            if (edges.TryGetValue(recipeId, out var producers))
                foreach (var p in producers)
                    d = Math.Max(d, DepthOf(p));
            return depth[recipeId] = d + 1;
        }

        // Stegen sorteras efter djup och sedan efter när receptet först behövdes.
        var ordered = runs.Keys
            .OrderBy(id => DepthOf(id))
            .ThenBy(id => firstSeen[id])
            .ToList();
        var steps = new List<PlanStep>(ordered.Count);
        // Starts from the full inventory, because stock has already been drained by Demand. Only
        // non-positive entries are dropped.
        var projected = new Dictionary<string, int>(inventory.Where(kv => kv.Value > 0)
            .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal));
        var totalSeconds = 0f;
        var totalFees = 0;
        foreach (var id in ordered)
        {
            var recipe = recipes[id];
            var runCount = runs[id];

            // Hur många körningar som går att göra direkt, med det som
            // förväntas finnas när steget kommer i tur.
            var batch = runCount;
            // A zero-count input places no limit. For example, 5 runs needing 2 each with 7
            // projected gives a batch of 3.
            foreach (var input in recipe.Inputs)
                batch = Math.Min(batch, input.Count > 0
                    ? projected.GetValueOrDefault(input.ItemId) / input.Count
                    : batch);
            foreach (var input in recipe.Inputs)
                projected[input.ItemId] = projected.GetValueOrDefault(input.ItemId) - input.Count * batch;
            projected[recipe.OutputItemId] = projected.GetValueOrDefault(recipe.OutputItemId) + recipe.OutputCount * batch;

            steps.Add(new PlanStep(
                id,
                recipe.OutputItemId,
                runCount,
                runCount * recipe.OutputCount,
                recipe.Inputs.Select(i => new ItemAmount(i.ItemId, i.Count * runCount)).ToList(),
                recipe.CraftSeconds * runCount,
                recipe.Fee * runCount,
                DepthOf(id),
                batch));

            totalSeconds += recipe.CraftSeconds * runCount;
            totalFees += recipe.Fee * runCount;
        }

        var surplus = produced
            .Where(kv => kv.Value > 0)
            .OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => new ItemAmount(kv.Key, kv.Value))
            .ToList();

        return new CraftingPlan(
            steps,
            fromStock.Select(kv => new ItemAmount(kv.Key, kv.Value)).ToList(),
            missing.Select(kv => Missing(kv, items)).ToList(),
            surplus,
            totalSeconds,
            totalFees);
    }

    private static MissingItem Missing(KeyValuePair<string, int> kv, IReadOnlyDictionary<string, ItemDefinition> items)
    {
        // An unknown item is still reported, with an empty acquisition list.
        var acquisition = items.TryGetValue(kv.Key, out var def)
            ? def.Acquisition : (IReadOnlyList<string>)Array.Empty<string>();
        return new MissingItem(kv.Key, kv.Value, acquisition);
    }
}
