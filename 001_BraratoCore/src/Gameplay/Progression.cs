/*
 * Models a shared research tree whose nodes carry prerequisites, a cost and unlocks, and works out
 * what a player has unlocked from the nodes they have completed. Research.Unlocked folds the base
 * modules and the unlocks of completed nodes into an UnlockSet, then filters the content recipes
 * so shipyard recipes whose output belongs to a locked module are dropped. CanStart returns the
 * first reason a node cannot start, or null. Validate checks a tree against GameContent and reuses
 * Unlocked and LockedModules to test module reachability and starter blueprints.
 */
namespace Brarato.Core.Gameplay;

using Brarato.Core.Content;
using Brarato.Core.Ships;

/// <summary>A research goal (C82): credits + material cost, time, onto the shared tree.</summary>
public sealed record ResearchNode
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public string Description { get; init; } = "";
    public int Tier { get; init; } = 1;
    public IReadOnlyList<string> Prerequisites { get; init; } = [];
    public ResearchCost Cost { get; init; } = new(0, 0, []);
    public IReadOnlyList<ResearchUnlock> Unlocks { get; init; } = [];
}

/// <summary>The shared tree: base content + nodes (C82).</summary>
public sealed record ResearchTree
{
    public IReadOnlyList<string> BaseModules { get; init; } = [];
    /// <summary>
    /// Starting slot count; each BlueprintSlots unlock of a completed node adds its Amount, so two
    /// such nodes of 2 each give 3 + 2 + 2 = 7.
    /// </summary>
    public int BaseBlueprintSlots { get; init; } = 3;
    public IReadOnlyList<ResearchNode> Nodes { get; init; } = [];

    /// <summary>
    /// Linear search in which the first node with a matching id wins; Validate reports duplicate
    /// ids.
    /// </summary>
    public ResearchNode Get(string id) => Nodes.FirstOrDefault(n => n.Id == id)
        ?? throw new KeyNotFoundException($"unknown research '{id}'");

    public static readonly ResearchTree Empty = new();
}

/// <summary>What a player has unlocked (C82).</summary>
public sealed record UnlockSet(
    IReadOnlySet<string> Modules, IReadOnlySet<string> Recipes,
    int BlueprintSlots, IReadOnlySet<string> Cosmetics)
{
    public bool CanBuildModule(string moduleId) => Modules.Contains(moduleId);
}

/// <summary>C82 engine clarifications: unlocked results, prereq/cost gating, locked-module checks.</summary>
public static class Research
{
    /// <summary>The unlocked result for a player given their completed node set (C82).</summary>
    public static UnlockSet Unlocked(ResearchTree tree, GameContent content, IEnumerable<string> completed)
    {
        var modules = new SortedSet<string>(tree.BaseModules, StringComparer.Ordinal);
        var recipes = new SortedSet<string>(StringComparer.Ordinal);
        var cosmetics = new SortedSet<string>(StringComparer.Ordinal);
        int slots = tree.BaseBlueprintSlots;
        // Completed ids that match no tree node are ignored, because only tree nodes are iterated,
        // and repeated ids collapse into one.
        var done = completed.ToHashSet(StringComparer.Ordinal);
        // Prerequisites are not rechecked here, so a completed node's unlocks count even if its
        // prerequisites are not in the completed set.
        foreach (var node in tree.Nodes.Where(n => done.Contains(n.Id)))
        {
            foreach (var unlock in node.Unlocks)
                switch (unlock.Kind)
                {
                    // The sets ignore repeated ids, so two nodes unlocking the same module or
                    // recipe add it once; kinds not listed in the switch have no effect.
                    case UnlockKind.Module: modules.Add(unlock.Id); break;
                    case UnlockKind.Recipe: recipes.Add(unlock.Id); break;
                    case UnlockKind.BlueprintSlots: slots += unlock.Amount; break;
                    case UnlockKind.Cosmetic: cosmetics.Add(unlock.Id); break;
                }
        }
        // C82: shipyard recipes that build a locked module stay unavailable.
        var lockedModuleItems = content.Modules.All
            .Where(m => !modules.Contains(m.Id)).Select(m => m.ItemId).ToHashSet(StringComparer.Ordinal);
        // Every content recipe starts out available except shipyard recipes whose output item
        // belongs to a module not in the unlocked set; recipes at any other station are kept
        // regardless.
        var available = content.Recipes.Values
            .Where(r => r.Station != "shipyard" || !lockedModuleItems.Contains(r.OutputItemId))
            .Select(r => r.Id);
        var recipeSet = new SortedSet<string>(available, StringComparer.Ordinal);
        // Recipe unlocks from completed nodes are added after the filter, so a researched recipe
        // is present even if the shipyard filter would have dropped it.
        recipeSet.UnionWith(recipes);
        return new UnlockSet(modules, recipeSet, slots, cosmetics);
    }

    /// <summary>Can a node be started right now (C82)?</summary>
    public static string? CanStart(
        ResearchTree tree, string nodeId, IReadOnlyCollection<string> completed,
        long credits, IReadOnlyDictionary<string, int> inventory)
    {
        // Checks run in a fixed order and only the first failing reason is returned; null means
        // the node can start.
        var node = tree.Nodes.FirstOrDefault(n => n.Id == nodeId);
        if (node is null) return "unknown";
        if (completed.Contains(nodeId)) return "already_done";
        if (node.Prerequisites.Any(p => !completed.Contains(p))) return "missing_prerequisite";
        if (credits < node.Cost.Credits) return "insufficient_credits";
        // An item absent from the inventory counts as 0, so any positive required count fails.
        if (node.Cost.Items.Any(i => inventory.GetValueOrDefault(i.ItemId, 0) < i.Count)) return "insufficient_items";
        return null;
    }

    /// <summary>Module ids a blueprint uses that the player hasn't unlocked (C82 launch block).</summary>
    public static List<string> LockedModules(Blueprint bp, UnlockSet unlocks) =>
        bp.Modules.Select(m => m.ModuleId).Where(id => !unlocks.Modules.Contains(id))
            .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList();

    /// <summary>Validation: ids exist, DAG acyclic, starters need only released modules (C82).</summary>
    public static List<string> Validate(ResearchTree tree, GameContent content)
    {
        var errors = new List<string>();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var n in tree.Nodes)
        {
            // HashSet.Add returns false on a repeat id, and the same set later resolves
            // prerequisites.
            if (!ids.Add(n.Id)) errors.Add($"duplicate node {n.Id}");
            if (n.Cost.Credits < 0 || n.Cost.Seconds < 0) errors.Add($"{n.Id}: negative cost");
            errors.AddRange(n.Cost.Items.Where(i => !content.Items.ContainsKey(i.ItemId))
                .Select(i => $"{n.Id}: cost item {i.ItemId} missing"));
            foreach (var u in n.Unlocks)
            {
                // A null unlock id is looked up as the empty string.
                if (u.Kind == UnlockKind.Module && !content.Modules.Contains(u.Id ?? ""))
                    errors.Add($"{n.Id}: module {u.Id} missing");
                if (u.Kind == UnlockKind.Module && tree.BaseModules.Contains(u.Id ?? ""))
                    errors.Add($"{n.Id}: module {u.Id} is already a base module");
                if (u.Kind == UnlockKind.Recipe && !content.Recipes.ContainsKey(u.Id ?? ""))
                    errors.Add($"{n.Id}: recipe {u.Id} missing");
                // Rejects zero and negative slot amounts.
                if (u.Kind == UnlockKind.BlueprintSlots && !(u.Amount > 0))
                    errors.Add($"{n.Id}: slot amount must be positive");
                if (u.Kind == UnlockKind.Cosmetic && string.IsNullOrEmpty(u.Id))
                    errors.Add($"{n.Id}: cosmetic id missing");
            }
        }
        // Runs as a second pass after every id is collected, so a prerequisite may name a node
        // listed later.
        foreach (var n in tree.Nodes)
            errors.AddRange(n.Prerequisites.Where(x => !ids.Contains(x)).Select(x => $"{n.Id}: prerequisite {x} missing"));
        errors.AddRange(tree.BaseModules.Where(m => !content.Modules.Contains(m)).Select(m => $"base module {m} missing"));
        // DFS over prerequisite edges for cycles.
        var state = new Dictionary<string, int>(StringComparer.Ordinal);
        // State 1 marks a node on the current DFS path and 2 marks a finished one, so reaching a
        // node still in state 1 means a cycle. Ids with no node are marked finished without
        // recursion.
        bool Cycle(string id)
        {
            if (state.TryGetValue(id, out int s)) return s == 1;
            state[id] = 1;
            var node = tree.Nodes.FirstOrDefault(n => n.Id == id);
            if (node is not null && node.Prerequisites.Any(Cycle)) return true;
            state[id] = 2;
            return false;
        }
        // Nodes are visited in ordinal id order so the report is deterministic, and the loop stops
        // after the first cycle, reporting only one.
        foreach (var n in tree.Nodes.OrderBy(n => n.Id, StringComparer.Ordinal))
            if (Cycle(n.Id)) { errors.Add($"prerequisite cycle through {n.Id}"); break; }
        // C82: every module must be reachable from the base or completed nodes,
        // otherwise it can never be built in-game.
        var all = Unlocked(tree, content, tree.Nodes.Select(n => n.Id));
        // Treats every node as completed, so any module still missing from this set cannot be
        // unlocked by any research.
        errors.AddRange(content.Modules.All.Where(m => !all.Modules.Contains(m.Id))
            .Select(m => $"module {m.Id} can never be unlocked"));
        // Starter blueprints are checked against an empty completed set, so they may use only base
        // modules.
        foreach (var bf in content.StarterBlueprints)
            errors.AddRange(LockedModules(bf.Blueprint, Unlocked(tree, content, []))
                .Select(m => $"starter {bf.Id} uses locked module {m}"));
        return errors;
    }
}
