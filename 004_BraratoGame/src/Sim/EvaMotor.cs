using Godot;

namespace Brarato.Game.Sim;

/// <summary>
/// EVA motion model: thrust along the SUIT look direction (independent of
/// where the body is pointed — standard space-suit semantics), manual
/// brake, speed clamp.
/// </summary>
public static class EvaMotor
{
    public const float ThrustAccel = 4f;   // m/s²

    /// <summary>Max EVA speed in m/s.</summary>
    public const float MaxSpeed = 600f;

    public static void Step(ref Vector3 pos, ref Vector3 vel, Basis look,
                            Vector3 thrustInput, bool brake, float dt)
    {
        // Braking pushes against the velocity at up to ThrustAccel. Below 4 m/s it pulls by the
        // whole velocity, so a step with dt under 1 only shrinks speed toward zero and never
        // reverses it. Example: at 2 m/s with dt 0.5 the speed drops to 1 m/s.
        Vector3 a = brake
            ? -vel.LimitLength(ThrustAccel)
            : look * thrustInput.LimitLength(1f) * ThrustAccel;
        // The cap applies after integrating, so the stored speed never exceeds MaxSpeed.
        vel = (vel + a * dt).LimitLength(MaxSpeed);
        pos += vel * dt;
    }
}
