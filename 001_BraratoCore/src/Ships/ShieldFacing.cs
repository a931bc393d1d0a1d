namespace Brarato.Core.Ships;

/// <summary>A relative hit direction. Front/Right/Rear/Left — relative to the ship's nose.</summary>
public enum ShieldFacing : byte
{
    /// <summary>
    /// Front 0, Right 1, Rear 2, Left 3 run clockwise, so (f + 2) % 4 is opposite.
    /// </summary>
    Front,
    Right,
    Rear,
    Left,
}
