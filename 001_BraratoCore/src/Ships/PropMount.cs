namespace Brarato.Core.Ships;

/// <summary>What a catalog widget mounts to.</summary>
public enum PropMount
{
    /// <summary>
    /// Floor is zero, so a default mount is the floor.
    /// </summary>
    Floor = 0,
    Wall,
    OnWall = Wall,
}
