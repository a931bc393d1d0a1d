namespace Brarato.Game.Sim;

/// <summary>Per-ship pose flag carried in frames: free flight, docking approach, or docked upright in a bay.</summary>
public enum ShipFlags : byte
{
    Normal,
    DockApproach,
    DockedUpright,
}
