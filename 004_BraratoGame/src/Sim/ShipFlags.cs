namespace Brarato.Game.Sim;

/// <summary>Per-ship pose flag carried in frames: free flight, docked upright in a bay, or docking approach
/// (the server's hold-state byte: 0 not berthed, 1 docked, 2 berthed but not docked).</summary>
public enum ShipFlags : byte
{
    Normal,
    DockedUpright,
    DockApproach,
}
