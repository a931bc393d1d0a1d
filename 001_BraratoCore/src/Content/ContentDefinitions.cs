namespace Brarato.Core.Content;

using Brarato.Core.Ships;

/// <summary>
/// Weapon definition. Goes into the content JSON as a <c>weapons.json</c> array:
/// <code>
/// [
///   {
///     "id": "weapon.plasma.pulse_cannon",
///     "name": "Pulse Plasma Cannon",
///     "damageType": "Plasma",
///     "damage": 18,
///     "fireRate": 4.0,
///     "projectileSpeed": 600,
///     "range": 1200,
///     "arcDegrees": 20,
///     "energyPerShot": 2,
///     "heatPerShot": 1.5,
///     "ammoItemId": null,
///     "spreadDegrees": 0.5
///   }
/// ]
/// </code>
/// Note: <c>arcDegrees</c> is the total firing cone (e.g. 20 = ±10°). Turreted
/// weapons still use this cone, giving them a bit of slack for lead.
/// </summary>
public sealed record WeaponDefinition
{
    /// <summary>
    /// Id and Name are required, so deserialization fails for an entry that omits either; every
    /// other property falls back to the default shown on it.
    /// </summary>
    public required string Id { get; init; }
    public required string Name { get; init; }
    /// <summary>
    /// An omitted damageType leaves the enum's zero value.
    /// </summary>
    public DamageType DamageType { get; init; }
    /// <summary>
    /// Damage defaults to 0. For mining-flak, Penetration scales it: 18 damage at 0.5 penetration
    /// sends 9 past the shield.
    /// </summary>
    public float Damage { get; init; }
    /// <summary>
    /// At the sample's 4.0 shots/second, shots are 0.25 s apart.
    /// </summary>
    public float FireRate { get; init; } = 1f;       // shots/second
    /// <summary>
    /// A projectile at 600 reaches the sample's 1200 range in 2 s.
    /// </summary>
    public float ProjectileSpeed { get; init; } = 500f;
    public float Range { get; init; } = 1000f;
    public float ArcDegrees { get; init; } = 20f;    // total cone, ±ArcDegrees/2 off-axis
    /// <summary>
    /// Per-shot costs multiply by FireRate under sustained fire: 2 energy and 1.5 heat at 4 shots/s
    /// come to 8 energy/s and 6 heat/s.
    /// </summary>
    public float EnergyPerShot { get; init; }
    public float HeatPerShot { get; init; }
    public string? AmmoItemId { get; init; }         // null = energy weapon
    public float SpreadDegrees { get; init; }        // random cone on top of arc

    /// <summary>Missile weapons: guidance behaviour.</summary>
    public WeaponGuidance Guidance { get; init; } = WeaponGuidance.None;
    /// <summary>Which fire-group button controls this weapon (default 1).</summary>
    public FireGroup FireGroup { get; init; } = FireGroup.Primary;
    /// <summary>Active-missile seeker acquisition probability (0..1).</summary>
    public float SeekerQuality { get; init; } = 0.7f;
    /// <summary>Countermeasure flare strength; an ActiveMissile target evades if it beats a seeker.</summary>
    public float FlareStrength { get; init; } = 1f;
    /// <summary>Missiles per trigger pull (salvo size).</summary>
    public int SalvoSize { get; init; } = 1;
    /// <summary>Countermeasure flare lifetime in seconds.</summary>
    public float FlareLifetimeSeconds { get; init; }
    /// <summary>Countermeasure jamming strength.</summary>
    public float JamStrength { get; init; }

    /// <summary>
    /// Displaceable-object interactions. <see cref="MagazineSize"/> is a *shared ammunition pool* for
    /// every magazine-fed interaction compiled from this def (each is consumed independently — e.g. a
    /// mining-flak round has <c>MiningRate + HarmFactor</c> sharing one pool). 0 = unlimited.
    /// </summary>
    /// <summary>Mining (plinks asteroids; "mining-flak" when the def also applies damage).</summary>
    public float MiningRate { get; init; }      // max mass removed per shot; 0 = not a mining round
    /// <summary>Tow — magnetic/grapple. Tow is graduated by the *tractor's* mass limit and strength;
    /// "snag" is just Tow with boosted force. Encumbrance lives on the ship/class ("towEncumbrance"),
    /// not the weapon.</summary>
    public float TowMassLimit { get; init; }    // max towable mass
    public float TowMaxForce { get; init; }     // newtons of holding pull
    /// <summary>Area / friendly-fire effects: steer, destroy whole fragments (chain), or damage ships in range.</summary>
    public float BlastRadius { get; init; }     // m; 0 = none
    /// <summary>Penetration 0..1 for mining-flak: the part of the fired Damage that survives the shield
    /// to hit the resident entity/ship. 0 = harmless (mine only), 1 = full. (Tow has no damage path.)</summary>
    public float Penetration { get; init; }     // 0..1

    /// <summary>Turret traverse speed (deg/s): how fast the turret yaws toward the target,
    /// bounded by its Arc. 0 = fixed forward mount.</summary>
    public float TraverseDegPerSec { get; init; }
    /// <summary>Turret elevation rate (deg/s): how fast a turret's pitch slews to track the target. 0 =
    /// fixed. A turret with a 0 <c>TraverseDegPerSec</c> can aim only by swinging the ship (vertically).</summary>
    public float ElevationDegPerSec { get; init; }

    /// <summary>Missile lateral turn rate (deg/s) — slower than the new-snappy-avionics ship (~240 deg/s).</summary>
    public float MissileTurnDegPerSec { get; init; } = 150f;
    /// <summary>Missile fuel (seconds of guided flight); spent on EnginesFull, decreases while coasting.</summary>
    public float MissileFuelSeconds { get; init; } = 8f;

    /// <summary>Magazine size: shots per reload. 0 = unlimited (no reload).
    /// Only magazine-fed weapons reload; energy weapons ignore this.</summary>

    public int MagazineSize { get; init; }
}
/// <summary>
/// Inclusive integer range for randomized container contents.
/// <c>{"min":1,"max":3}</c> means 1, 2, or 3 separate units.
/// </summary>
public sealed record IntRange(int Min, int Max);
/// <summary>
/// Positional record, so equality compares all four values; two entries with the same ItemId but
/// different Weight, Min or Max are distinct.
/// </summary>
public sealed record LootEntry(
    string ItemId,
    int Weight,
    int Min,
    int Max)

{ }
