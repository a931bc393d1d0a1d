using Brarato.Core.Contracts;

namespace Brarato.Core.World;

/// <summary>
/// One base archetype of <c>bases.json</c>: who holds it, which layout it is built from, the keycard
/// and hack time that open it, its loot rooms, vault and power rooms and its turret spots.
/// </summary>
public sealed record BaseDefinition
{
    public required string Id { get; init; }
    public string Name { get; init; } = "";
    public required string FactionId { get; init; }
    public required string LayoutId { get; init; }
    public string KeycardItemId { get; init; } = "";
    /// <summary>Seconds to hack the vault while the base is powered.</summary>
    public float HackSeconds { get; init; } = 20f;
    /// <summary>Seconds to sabotage a base section.</summary>
    public float SabotageSeconds { get; init; } = 8f;
    /// <summary>Loot rolls per container; the fraction is the chance of one more.</summary>
    public float LootMultiplier { get; init; } = 1f;
    public IReadOnlyList<BaseLootRoom> LootRooms { get; init; } = [];
    /// <summary>Room code of the vault, or empty for none.</summary>
    public string VaultRoom { get; init; } = "";
    /// <summary>Room code of the power room, or empty for none.</summary>
    public string PowerRoom { get; init; } = "";
    public IReadOnlyList<BaseTurretSpot> Turrets { get; init; } = [];
}
