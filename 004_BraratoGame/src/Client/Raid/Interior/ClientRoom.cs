using Brarato.Core.Interior;
using Brarato.Core.Ships;
using Godot;

namespace Brarato.Game.Client.Raid.Interior;

/// <summary>One room's damage and atmosphere as the interior feed reports it; fractions are 0..1.</summary>
public struct ClientRoom
{
    public RoomFlags Flags;
    public float Fire;
    public float Smoke;
    public float O2;
    public float Pressure;
    /// <summary>Degrees Celsius.</summary>
    public float Temperature;
    public float Breach;
    public Direction BreachFace;
    public Vector3 BreachPoint;
}
