namespace Brarato.Core.Ships;

/// <summary>
/// One module in a ship blueprint. The grid cells a module occupies are
/// derived at build time from its catalog definition, never stored.
/// </summary>
public sealed record PlacedModule
{
    public int Slot { get; init; }

    public string ModuleId { get; init; } = "";

    public Int3 Position { get; init; }

    /// <summary>
    /// This indexes GridRotation's 24 rotations; values of 24 and above are not valid.
    /// </summary>
    public byte Rotation { get; init; }
}
