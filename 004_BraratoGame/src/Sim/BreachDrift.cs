using Godot;

namespace Brarato.Game.Sim;

/// Drift velocity toward a hull breach, scaled by breach size and pressure.
/// Nothing below a minimal speed or within 0.6 of the hole.
public static class BreachDrift
{
    public static Vector3 Of(float breachSize, float pressure, Vector3 hole, Vector3 feet)
    {
        // For example, breach size 0.2 at pressure 1 gives a speed of 0.5.
        float speed = 2.5f * breachSize * pressure;
        var toHole = hole - feet;
        toHole.Y = 0;
        // The 0.6 cutoff also keeps a zero vector from being normalized. Y is flattened, so drift
        // stays level.
        return !(speed < 0.05f) && !(toHole.Length() < 0.6f)
            ? toHole.Normalized() * speed : Vector3.Zero;
    }
}
