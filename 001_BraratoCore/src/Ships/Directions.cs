using System.Numerics;

namespace Brarato.Core.Ships;

/// <summary>Conventions of the ship grid.</summary>
public static class Directions
{
    /// <summary>Local -Z, the direction of travel. A module points here when not rotated.</summary>
    public const Direction Forward = Direction.NegZ;

    /// <summary>No face.</summary>
    public const FaceMask None = FaceMask.None;

    /// <summary>
    /// Every value other than the first five arms maps to (0,0,-1).
    /// </summary>
    public static Int3 ToInt3(this Direction d) => d switch
    {
        Direction.PosX => new Int3(1, 0, 0),
        Direction.NegX => new Int3(-1, 0, 0),
        Direction.PosY => new Int3(0, 1, 0),
        Direction.NegY => new Int3(0, -1, 0),
        Direction.PosZ => new Int3(0, 0, 1),
        _ => new Int3(0, 0, -1),
    };

    public static Vector3 ToVector3(this Direction d) => d.ToInt3().ToVector3();

    /// <summary>
    /// This relies on opposite directions differing only in the lowest bit of their enum value.
    /// </summary>
    public static Direction Opposite(this Direction d) => (Direction)((byte)d ^ 1);

    /// <summary>
    /// Each direction gets one bit, at the direction's enum value.
    /// </summary>
    public static FaceMask ToMask(this Direction d) => (FaceMask)(1 << (byte)d);

    /// <summary>
    /// The direction of an axis-aligned unit vector, checking X, then Y, then Z.
    /// The zero vector gives <see cref="Direction.NegZ"/>.
    /// </summary>
    public static Direction FromInt3(Int3 v) =>
        v.X > 0 ? Direction.PosX : v.X < 0 ? Direction.NegX :
        v.Y > 0 ? Direction.PosY : v.Y < 0 ? Direction.NegY :
        v.Z > 0 ? Direction.PosZ : Direction.NegZ;

    /// <summary>The six directions in <see cref="Direction"/> order.</summary>
    public static readonly Direction[] All =
        { Direction.PosX, Direction.NegX, Direction.PosY, Direction.NegY, Direction.PosZ, Direction.NegZ };
}
