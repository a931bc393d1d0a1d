namespace Brarato.Game.Sim;

/// <summary>Where a ship door stands: across the boundary between two modules, or outward
/// through a module's own hull.</summary>
public abstract record DoorLoc
{
    /// <summary>A door on the boundary with this ordinal, between two modules.</summary>
    public sealed record CrossDoor(int Boundary) : DoorLoc;

    /// <summary>A door through the hull of the module in this slot.</summary>
    public sealed record OutwardDoor(int Slot) : DoorLoc;
}
