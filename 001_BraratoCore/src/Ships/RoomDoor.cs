
namespace Brarato.Core.Ships;

/// <summary>
/// A doorway between two rooms.
/// </summary>
/// <param name="Cell">The receiving cell — player-side, where movement continues after the door.</param>
/// <param name="Face">The shared wall's face the doorway is cut through.</param>
/// <param name="RoomA">One of the two rooms joined (the source cell's room).</param>
/// <param name="RoomB">The other room joined (the receiving cell's room).</param>
public readonly record struct RoomDoor(Int3 Cell, Direction Face, int RoomA, int RoomB);
