using System.Text.Json;

namespace Brarato.Core.Players;

// These deliberately live with the player rather than in the data catalogue chosen
// for blocks and ores: how fast a body burns its larder, drowns, or breaks its neck has
// nothing to do with building a machine, and the server may not send the client its copy.
//
// Every number here is laid out as an hour, a day, a second a step or a step's height.
// What used to scale them was the simulation step — a tenth of a second before the step
// could take a player more than a blockfall — so a second is now as long as it says here.
//
// Arbitrary for now and cheap to revise: everything is a rate, never a building or a
// milestone, so a world can be made harsher or gentler without touching anything else.
public sealed record SurvivalRules
{
    /// <summary>
    /// Loaded from the assembly's embedded resource under this exact name, so renaming the data
    /// file means changing this constant.
    /// </summary>
    const string DefaultResourceName = "Brarato.Data.survival.json";
    /// <summary>
    /// Camel case maps JSON keys such as "foodReserveKj" onto these properties; a missing required
    /// property makes deserialization throw.
    /// </summary>
    static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>
    /// Multiplies the seconds given to Step and the joules given to Exert: at 2 the body burns food
    /// and water twice as fast as the clock runs. Health rates and breath ignore it.
    /// </summary>
    public required double BodyTimeScale { get; init; }
    public required double FoodReserveKj { get; init; }
    public required double WaterReserveLitres { get; init; }
    // Food and drink are bought with eating one against the other: six times as much water
    // leaves by the kidneys and skin as the food gives when it burns.
    public required double WaterLitresPerKj { get; init; }
    public required ActivityWatts Watts { get; init; }
    // What lifting and carrying a cargo costs (W/kg) — what makes hauling by hand a job and
    // floating a raft worth building.
    public required double CarryWattsPerKg { get; init; }
    public required double MaxHealth { get; init; }
    public required double HealthRegenPerMinute { get; init; }
    public required double StarvingHealthLossPerMinute { get; init; }
    public required double DehydratedHealthLossPerMinute { get; init; }
    public required double BreathSeconds { get; init; }
    public required double DrowningHealthLossPerSecond { get; init; }
    // A fall from SafeFallMetres costs nothing, at LethalFallMetres you're killed;
    // in between the damage grows in step with the speed at the ground.
    public required double SafeFallMetres { get; init; }
    public required double LethalFallMetres { get; init; }
    public required double BiteKg { get; init; }
    public required double SipLitres { get; init; }
    public required double RespawnPointMoveHours { get; init; }

    /// <summary>
    /// Throws if the resource is missing or the JSON is the literal null.
    /// </summary>
    public static SurvivalRules LoadDefault()
    {
        using var stream = typeof(SurvivalRules).Assembly.GetManifestResourceStream(DefaultResourceName)
            ?? throw new InvalidOperationException($"The embedded resource '{DefaultResourceName}' is missing.");
        return JsonSerializer.Deserialize<SurvivalRules>(stream, JsonOptions)
            ?? throw new InvalidDataException("The survival data is empty.");
    }
}
