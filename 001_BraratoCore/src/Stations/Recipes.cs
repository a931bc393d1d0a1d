using Brarato.Core.Items;

namespace Brarato.Core.Stations;

// What a station has to have on hand before it will change a thing. `AnyOf`
// lists the items that count toward the need, so the smelter takes an ore or a
// slag and stops asking which.
public sealed record StationNeed
{
    public required IReadOnlyList<string> AnyOf { get; init; }
    public required double Kg { get; init; }

    /// <summary>
    /// The 1e-6 kg slack keeps float rounding in the summed masses from failing a need that is met.
    /// An item listed twice in AnyOf counts twice.
    /// </summary>
    public static bool AllMet(IEnumerable<StationNeed> needs, Inventory inventory) =>
        needs.All(need => need.AnyOf.Sum(inventory.MassOf) >= need.Kg - 1e-6);

    /// <summary>
    /// Takes the needs out of the inventory, spending what the need names first
    /// in the order it names it.
    /// </summary>
    public static void Take(IEnumerable<StationNeed> needs, Inventory inventory)
    {
        foreach (var need in needs)
        {
            var left = need.Kg;
            // Each item is asked only for what is still missing, and left falls by the mass Remove
            // reports. For a 5 kg need where the ore holds 3, the ore gives 3 and the slag is
            // asked for 2.
            foreach (var item in need.AnyOf)
                left -= inventory.Remove(item, left).MassKg;
        }
    }
}

/// <summary>One station, as the bureau reads it.</summary>
public sealed record StationPlan
{
    public required string Key { get; init; }
    public required string Name { get; init; }
    public required string Block { get; init; }
    public string Description { get; init; } = "";

    /// <summary>
    /// This is worked out on each read, so an unknown key throws here, not when the data loads.
    /// </summary>
    public StationKind Kind => Key switch
    {
        "furnace" => StationKind.Furnace,
        "still" => StationKind.Still,
        "bench" => StationKind.Bench,
        "tools" => StationKind.Tools,
        "tester" => StationKind.Tester,
        "smithy" => StationKind.Smithy,
        "mortar" => StationKind.StoneMortar,
        "sluice" => StationKind.Sluice,
        "washing_table" => StationKind.WashingTable,
        "flue" => StationKind.Flue,
        "chemistry" => StationKind.Chemistry,
        _ => throw new InvalidDataException($"Unknown station '{Key}'."),
    };
}

/// <summary>
/// One thing a station makes: a component, with its own needs.
/// </summary>
public sealed record ComponentPlan
{
    public required string Key { get; init; }
    public required string Name { get; init; }

    /// <summary>What the component is made into.</summary>
    public required string Makes { get; init; }
    public required double Kg { get; init; }
    public required IReadOnlyList<StationNeed> Needs { get; init; }
}

/// <summary>
/// The stations, as data: which block makes a worker go to one, and what it has
/// to have before it changes anything. Like ores.json, the source of which
/// things a foundry actually makes out of is somewhere else (the material side),
/// so this file says only what the bureau reads.
/// </summary>
public sealed class StationPlans
{
    private const string DefaultResourceName = "Brarato.Data.stations.json";

    /// <summary>
    /// CamelCase maps JSON names such as "anyOf" and "kg" onto these properties.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
    };

    private sealed record PlanFile
    {
        public required int Version { get; init; }
        public string? Notes { get; init; }
        public required IReadOnlyList<StationPlan> Stations { get; init; }
        public IReadOnlyList<ComponentPlan>? Components { get; init; }
    }

    private StationPlans(
        IReadOnlyList<StationPlan> plans,
        IReadOnlyList<ComponentPlan> components) =>
        (All, Components) = (plans, components);

    public IReadOnlyList<StationPlan> All { get; }

    /// <summary>
    /// What the stations make. Empty where the data names no components.
    /// </summary>
    public IReadOnlyList<ComponentPlan> Components { get; }

    /// <summary>
    /// The first match wins, so a later plan with the same key or block is never returned.
    /// </summary>
    public StationPlan? ByKey(string key) => All.FirstOrDefault(p => p.Key == key);
    public StationPlan? ByBlock(string blockKey) => All.FirstOrDefault(p => p.Block == blockKey);

    public static StationPlans LoadDefault()
    {
        using var stream = typeof(StationPlans).Assembly
            .GetManifestResourceStream(DefaultResourceName)
            ?? throw new InvalidOperationException($"The embedded resource '{DefaultResourceName}' is missing.");

        // A JSON null body gives null here. A missing required member throws JsonException
        // instead.
        var file = System.Text.Json.JsonSerializer.Deserialize<PlanFile>(stream, JsonOptions)
            ?? throw new InvalidDataException("The station data is empty.");
        // A file without components gives an empty list, so Components is never null.
        return new StationPlans(file.Stations, file.Components ?? []);
    }
}
