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
    /// <summary>Names a raid map picks among for this base; empty keeps <see cref="Name"/>.</summary>
    public IReadOnlyList<string> Names { get; init; } = [];
    /// <summary>Radius of the asteroid the base is built on, metres.</summary>
    public float RockRadius { get; init; } = 40f;
    /// <summary>Asset of that asteroid.</summary>
    public string Rock { get; init; } = "";
    /// <summary>Ore rocks scattered around the base.</summary>
    public int DepositRocks { get; init; }
    /// <summary>Guard ships spawned around the base.</summary>
    public int Guards { get; init; }
    /// <summary>Props placed on the rock, in the base's own frame.</summary>
    public IReadOnlyList<BaseProp> Props { get; init; } = [];
}

/// <summary>One prop on a base's rock: asset, base-local position, pitch and yaw in degrees,
/// uniform scale and an optional collider radius (0 for none).</summary>
public sealed record BaseProp
{
    public required string Asset { get; init; }
    public float X { get; init; }
    public float Y { get; init; }
    public float Z { get; init; }
    public float Pitch { get; init; }
    public float Yaw { get; init; }
    public float Scale { get; init; } = 1f;
    public float Collider { get; init; }
}
