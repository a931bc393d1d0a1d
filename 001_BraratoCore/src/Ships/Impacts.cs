using System.Numerics;
using Brarato.Core.Content;

namespace Brarato.Core.Ships;

/// <summary>
/// One armored module hit.
/// </summary>
/// <param name="Slot">Module that took the bite.</param>
/// <param name="Damage">Damage arriving at the module.</param>
/// <param name="Type">Gun damage type.</param>
/// <param name="Penetration">Gun armor penetration.</param>
/// <param name="LocalPoint">Impact point in grid-local metres.</param>
/// <param name="LocalDir">Unit travel direction, or null when the caller
/// supplies none.</param>
/// <param name="Roll">Deterministic uniform draw in [0,1).</param>
public readonly record struct ImpactRequest(
    int Slot,
    float Damage,
    DamageType Type,
    float Penetration,
    Vector3 LocalPoint,
    Vector3? LocalDir = null,
    double Roll = 0);

/// What an armored impact did.
public sealed class ImpactResult
{
    /// <summary>
    /// Required, so every result carries the damage outcome that ModuleDestroyed reads its events
    /// from.
    /// </summary>
    public required DamageResult Damage
    {
        get;
        init;
    }
    /// <summary>
    /// Settable only inside this assembly. Outside code only reads the resolved values.
    /// </summary>
    public ImpactKind Kind
    {
        get;
        internal set;
    }

    /// <summary>Which armor zone presented to the shot and how the shot was
    /// resolved there.</summary>
    public ArmorImpact? Armor
    {
        get;
        internal set;
    }

    /// <summary>Which shield facing the shot came in on.</summary>
    public ShieldFacing Facing
    {
        get;
        internal set;
    }

    /// <summary>Surface normal at the impact point, grid-local.</summary>
    public Vector3 Normal
    {
        get;
        internal set;
    }

    /// <summary>Residual damage the shot carries on.</summary>
    public float ContinueDamage
    {
        get;
        internal set;
    }

    /// <summary>Residual penetration.</summary>
    public float ContinuePenetration
    {
        get;
        internal set;
    }

    /// <summary>Direction the shot continues in, grid-local.</summary>
    public Vector3 ContinueDir
    {
        get;
        internal set;
    }

    /// Carried forward past this module.
    public bool Continues => ContinueDamage > 0f;

    /// <summary>
    /// Evaluated on every read by scanning all events. Strike logs an extra Overpenetration entry
    /// when this is true.
    /// </summary>
    public bool ModuleDestroyed => Damage.Events.Any(e => e.Kind == DamageEventKind.ModuleDestroyed);
}
