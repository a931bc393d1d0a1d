using System.Numerics;
using Brarato.Core.Content;
using Brarato.Core.Flight;

namespace Brarato.Core.Gameplay;

/// <summary>
/// The world value of the <c>Tractor</c> module class (DESIGN-0002.md): the spring coupling between two
/// bodies — range/force are the <i>tower's</i> module stats (a heavier tow is a constraint on the towed's
/// mass, which <see cref="Towing.CanAttach"/> checks, not another force applied to the tower).
/// </summary>
public sealed record TowLink(ulong TowerId, ulong TowedId, float RestLength, float MaxLength, float MaxForce);

public static class Towing
{
    /// <summary>The floor on the attach-time <see cref="TowLink.RestLength"/> — a coupled tug-and-tow doesn't
    /// sit nose-to-nose.</summary>
    public const float MinRestLength = 15f;
    /// <summary>
    /// With MaxLength 100, the link breaks only beyond 125, leaving a stretch band before it snaps.
    /// </summary>
    public const float BreakFactor = 1.25f;  // a separation above MaxLength * BreakFactor breaks the link
    /// <summary>
    /// Spring natural frequency (rad/s). Force is derived as
    /// <c>m_eff * Omega^2 * x + 2 * m_eff * Omega * closingSpeed</c> (Hooke + a damper on the axial
    /// relative velocity), with <c>m_eff</c> the two-body reduced mass — critical damping
    /// (c = 2·√(k·m_eff)) independent of which body is which.
    /// </summary>
    public const float Omega = 1.5f;

    /// <summary>Null if attaching is allowed, else a reason code for the rejected intent.</summary>
    public static string? CanAttach(WeaponDefinition tractor, int operationalTractors,
        float towedMass, float distance, ShipCondition towedCondition)
    {
        if (operationalTractors <= 0) return "no_tractor";
        if (ShipConditions.IsTerminal(towedCondition)) return "invalid_target";
        if (distance > tractor.Range) return "out_of_range";
        // The mass limit scales with the number of working tractors. Two tractors rated for 5000
        // can take a 10000 tow.
        if (towedMass > tractor.TowMassLimit * operationalTractors) return "too_heavy";
        return null;
    }

    /// <summary>
    /// RestLength is the attach distance floored at 15, so a tow grabbed at 8 sits slack until it
    /// is 15 away. MaxLength is the tractor's range.
    /// </summary>
    public static TowLink Attach(ulong tower, ulong towed, WeaponDefinition tractor,
        int operationalTractors, float distance)
        => new(tower, towed, MathF.Max(MinRestLength, distance), tractor.Range,
            tractor.TowMaxForce * operationalTractors);

    /// <summary>
    /// One fixed-step constraint solve: a spring along the link's axis whose force is
    /// <c>m_eff * Omega^2 * x + 2 * m_eff * Omega * closingSpeed</c>, clamped to [0, <see cref="TowLink.MaxForce"/>],
    /// then applied as <c>ApplyImpulse(force * dt, mass)</c> to both bodies in opposite directions. Returns the
    /// tension (N) and whether the separation exceeded <see cref="TowLink.MaxLength"/> * <see cref="BreakFactor"/>
    /// (the caller severs the link when true).
    /// </summary>
    public static (float tension, bool broke) Step(ref FlightState tower, float towerMass,
        ref FlightState towed, float towedMass, TowLink link, float dt)
    {
        var d = towed.Position - tower.Position;
        float dist = d.Length();
        // A broken link applies no impulse on this step.
        if (dist > link.MaxLength * BreakFactor) return (0f, true);
        // A slack link pulls nothing. The tiny-distance test also keeps the division on the next
        // line away from zero.
        if (dist <= link.RestLength || dist < 0.0001f) return (0f, false);
        var axis = d / dist;
        // Reduced mass: 1000 and 3000 give 750. The floor of 1 on the sum keeps two zero masses
        // from dividing by zero.
        float mEff = towerMass * towedMass / MathF.Max(1f, towerMass + towedMass);   // reduced mass of the pair
        float k = mEff * Omega * Omega;
        float c = 2f * mEff * Omega;
        // Relative velocity along the link (+ = pulling apart).
        float closingSpeed = Vector3.Dot(towed.LinearVelocity - tower.LinearVelocity, axis);
        // The lower clamp of 0 makes this a rope that never pushes. Closing speed below zero,
        // meaning the bodies are approaching, lowers the tension.
        float tension = Math.Clamp(k * (dist - link.RestLength) + c * closingSpeed, 0f, link.MaxForce);
        // The tower is pulled toward the towed and the towed toward the tower, with equal and
        // opposite impulses.
        FlightModel.ApplyImpulse(ref tower, axis * (tension * dt), towerMass);
        FlightModel.ApplyImpulse(ref towed, -axis * (tension * dt), towedMass);
        return (tension, false);
    }
}
