
namespace Brarato.Core.Ships;

/// <summary>
/// One room: its id, its type, the cells it covers and the slots it touches.
/// </summary>
public sealed record RoomInfo(
    int Id,
    string Type,
    IReadOnlyList<Int3> Cells,
    IReadOnlyList<int> Slots);
