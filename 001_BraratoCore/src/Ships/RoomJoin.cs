namespace Brarato.Core.Ships;

/// <summary>A connector's mouth: a position (in the owning module's local grid) and the face
/// it opens through.</summary>
public readonly record struct RoomJoin(Int3 Cell, Direction Face);
